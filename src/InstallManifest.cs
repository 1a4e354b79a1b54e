namespace RiftCS2;

public class InstallManifest
{
    // A new manifest carries this product's id, the one Install accepts as its own.
    public string Product { get; set; } = "RIFT-CS2-6c09f657";
    public Dictionary<string, string> Files { get; set; } = [];
}
