namespace RiftCS2;

/// <summary>The manifest names and product ids of the older installer, whose folders Install takes over.</summary>
public static class LegacyCompatibility
{
    public static readonly string[] Manifests = [".calmelio-install.json"];
    public static readonly string[] Products = ["CALMELIO"];
}
