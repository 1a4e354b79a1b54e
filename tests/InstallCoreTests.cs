/*
 * Tests drive InstallCore.Install against a fresh temporary parent folder per test instance,
 * building zip packages in memory and judging results by the files on disk, the written manifest
 * and whole-tree snapshots. The constructor creates the parent and Dispose deletes it recursively.
 * Target is a child "App" folder that each test either prepares or leaves absent. Failure tests
 * compare snapshots taken before and after a refused install. Tests also count the parent's
 * entries to show that no stage or rollback folder was left behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RiftCS2.Tests;

public class InstallCoreTests : IDisposable
{
    private const string App = "Rift CS2 Optimizer.exe";
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
    /// parent folder.
    /// </summary>
    private readonly string parent = Path.Combine(Path.GetTempPath(), $"rift-tests-{Guid.NewGuid():N}");
    private string Target => Path.Combine(parent, "App");

    public InstallCoreTests() => Directory.CreateDirectory(parent);
    public void Dispose() => Directory.Delete(parent, true);

    private static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when the
        // central directory gets written.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        // Rewinds so Install reads the package from its first byte.
        stream.Position = 0;
        return stream;
    }

    private static void Write(string folder, string relative, string text)
    {
        // Creates any intermediate folders, so "Profiles/user.json" first makes Target/Profiles.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, relative))!);
        File.WriteAllText(Path.Combine(folder, relative), text);
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the manifest's hashes are compared as exactly
    /// this string form.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static InstallManifest Manifest(string target) =>
        JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(Path.Combine(target, InstallCore.ManifestName)))!;

    /// <summary>
    /// Paths are sorted so enumeration order doesn't matter, and folders appear by path alone, so
    /// an added or removed empty folder still changes the snapshot.
    /// </summary>
    private static string Snapshot(string folder) => string.Join("\n", Directory
        .EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories).Order()
        .Select(p => File.Exists(p) ? $"{p}={File.ReadAllText(p)}" : p));

    [Fact]
    public void Fresh_install_records_hashes_reports_progress_and_leaves_no_scratch()
    {
        // An empty folder tree and a Profiles file already in the target do not stop a fresh
        // install.
        Directory.CreateDirectory(Path.Combine(Target, "Empty", "Sub"));
        Write(Target, "Profiles/user.json", "{}");
        var reports = new List<(int, string)>();
        InstallCore.Install(Zip((App, "v1"), ("data/d.txt", "d")), Target, (percent, name) => reports.Add((percent, name)));
        // Reports carry only the file name ("d.txt", not "data/d.txt"): one report per entry at 50
        // and 75, another per entry at 85 and 95, then 100 with "Ready".
        Assert.Equal([(50, App), (75, "d.txt"), (85, App), (95, "d.txt"), (100, "Ready")], reports);
        Assert.Equal("d", File.ReadAllText(Path.Combine(Target, "data", "d.txt")));
        var manifest = Manifest(Target);
        Assert.Equal("RIFT-CS2-6c09f657", manifest.Product);
        Assert.Equal(new Dictionary<string, string> { [App] = Sha256("v1"), ["data/d.txt"] = Sha256("d") }, manifest.Files);
        // Only Target remains in the parent, so no scratch folder outlived the install.
        Assert.Equal([Target], Directory.GetFileSystemEntries(parent));
    }

    [Fact]
    public void Update_replaces_files_and_removes_dropped_ones_unless_the_user_edited_them()
    {
        InstallCore.Install(Zip((App, "v1"), ("gone.txt", "g"), ("edited.txt", "e")), Target);
        // The new content no longer matches the recorded hash, so the update keeps the file but
        // drops it from the manifest.
        File.WriteAllText(Path.Combine(Target, "edited.txt"), "mine");
        InstallCore.Install(Zip((App, "v2")), Target);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(Target, App)));
        Assert.False(File.Exists(Path.Combine(Target, "gone.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Target, "edited.txt")));
        Assert.Equal([App], Manifest(Target).Files.Keys);
    }

    [Fact]
    public void Install_takes_over_a_legacy_folder()
    {
        var legacy = Path.Combine(Target, LegacyCompatibility.Manifests[0]);
        Write(Target, App, "v0");
        // The legacy manifest records the old product id and a hash that matches the v0 file now
        // on disk.
        Write(Target, LegacyCompatibility.Manifests[0], JsonSerializer.Serialize(new InstallManifest { Product = LegacyCompatibility.Products[0], Files = { [App] = Sha256("v0") } }));
        Assert.Equal(legacy, InstallCore.ExistingManifest(Target));
        InstallCore.Install(Zip((App, "v1")), Target);
        Assert.False(File.Exists(legacy));
        Assert.Equal(Path.Combine(Target, InstallCore.ManifestName), InstallCore.ExistingManifest(Target));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(Target, App)));
    }

    [Theory]
    [InlineData("link")]
    [InlineData("other product")]
    [InlineData("other files")]
    [InlineData("changed")]
    public void Install_refuses_an_unsuitable_folder_and_leaves_it_as_it_was(string kind)
    {
        switch (kind)
        {
            // Target is a symbolic link to a real folder rather than a folder itself.
            case "link": Directory.CreateSymbolicLink(Target, Directory.CreateDirectory(Path.Combine(parent, "Real")).FullName); break;
            case "other product": Write(Target, InstallCore.ManifestName, """{"Product":"OTHER","Files":{}}"""); break;
            case "other files": Write(Target, "notes.txt", "x"); break;
            // "patched" no longer matches the hash recorded for v1, which is what
            // ChangedOutsideSetup reports.
            case "changed": InstallCore.Install(Zip((App, "v1")), Target); Write(Target, App, "patched"); break;
        }
        // Snapshotting the parent, not just Target, also catches any stage or rollback folder left
        // behind.
        var before = Snapshot(parent);
        var error = Assert.Throws<IOException>(() => InstallCore.Install(Zip((App, "v2")), Target));
        Assert.Equal(before, Snapshot(parent));
        if (kind == "changed") Assert.Equal(InstallCore.ChangedOutsideSetup, error.Message);
    }

    [Fact]
    public void ValidateTarget_refuses_a_drive_root() => Assert.Throws<IOException>(() => InstallCore.ValidateTarget("/"));

    [Theory]
    [InlineData("/rooted.txt")]
    [InlineData("../up.txt")]
    [InlineData("./here.txt")]
    [InlineData("a:b.txt")]
    [InlineData("dot.")]
    [InlineData("space ")]
    [InlineData("Profiles/p.json")]
    [InlineData(".rift-rollback-committed")]
    [InlineData(".rift-install.json")]
    [InlineData(".calmelio-install.json")]
    [InlineData("twice.txt", "twice.txt")]
    [InlineData("no-application.txt", null, false)]
    public void Install_refuses_an_unsafe_package_and_leaves_no_scratch(string name, string? second = null, bool withApp = true)
    {
        // The application entry goes first and the unsafe name second; a repeated name adds a
        // duplicate entry, and withApp false leaves the package without the application.
        var entries = new List<(string, string)> { (name, "x") };
        if (second is not null) entries.Add((second, "y"));
        if (withApp) entries.Insert(0, (App, "v1"));
        Assert.Throws<IOException>(() => InstallCore.Install(Zip([.. entries]), Target));
        Assert.Empty(Directory.GetFileSystemEntries(parent));
    }

    [Fact]
    public void Install_refuses_a_package_declaring_over_two_gigabytes()
    {
        var zip = Zip((App, "v1")).ToArray();
        // The central directory's uncompressed size is what Install sums before it extracts.
        var central = zip.AsSpan().IndexOf("PK\u0001\u0002"u8);
        // The central directory header has 24 bytes before its uncompressed size field; 0xF0000000
        // is 4,026,531,840 bytes, above two gigabytes, while the actual data is two bytes.
        BitConverter.TryWriteBytes(zip.AsSpan(central + 24, 4), 0xF0000000u);
        Assert.Throws<IOException>(() => InstallCore.Install(new MemoryStream(zip), Target));
        Assert.Empty(Directory.GetFileSystemEntries(parent));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_failed_update_puts_every_original_back(bool failBeforeMove)
    {
        InstallCore.Install(Zip((App, "v1"), ("a.txt", "a")), Target);
        var before = Snapshot(parent);
        // Either beforeMove throws, or "a.txt/x" cannot be placed while a.txt is a file, after the application was replaced.
        Assert.ThrowsAny<Exception>(() => InstallCore.Install(Zip((App, "v2"), ("a.txt/x", "x")), Target,
            beforeMove: failBeforeMove ? () => throw new InvalidOperationException() : null));
        // An equal snapshot shows that v1 of the application and the file a.txt are back and that
        // no scratch folder remains.
        Assert.Equal(before, Snapshot(parent));
    }

    [Fact]
    public void Install_clears_old_stage_folders_and_committed_rollbacks_of_this_target()
    {
        // Makes a prefix-GUID folder in the parent holding one file, optionally a committed marker
        // naming the product and a target path, and optionally backdated 11 minutes.
        string Scratch(string prefix, bool old, string? marker = null)
        {
            var folder = Path.Combine(parent, $"{prefix}-{Guid.NewGuid():N}");
            Write(folder, "file.txt", "x");
            if (marker is not null) Write(folder, ".rift-rollback-committed", $"RIFT-CS2-6c09f657\n{marker}\n");
            if (old) Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddMinutes(-11));
            return folder;
        }
        // These old stage folders of both prefixes and this old rollback committed for Target
        // should be removed.
        Scratch(".rift-stage", old: true); Scratch(".calmelio-stage", old: true);
        Scratch(".rift-rollback", old: true, marker: Target);
        // A recent stage folder, an old rollback without a marker, one committed for another path,
        // and Target itself must survive.
        var kept = new[] { Scratch(".rift-stage", old: false), Scratch(".rift-rollback", old: true),
            Scratch(".rift-rollback", old: true, marker: Path.Combine(parent, "Other")), Target };
        InstallCore.Install(Zip((App, "v1")), Target);
        Assert.Equal(kept.Order(), Directory.GetFileSystemEntries(parent).Order());
    }
}
