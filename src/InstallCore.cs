/*
 * Installs a zip package into a local folder by extracting every entry into a hidden staging
 * folder beside the target, checking that files already in the target still match the SHA-256
 * hashes recorded by the previous install, then moving staged files in while displaced ones go to
 * a sibling rollback folder. A JSON manifest mapping relative paths to hex hashes is written last,
 * and replacing it is the commit point. If anything fails before that, placed files are deleted
 * and displaced ones moved back. Both scratch folders are then removed, stale scratch folders from
 * earlier runs are cleaned before each install, and deletion at reboot is the fallback for
 * whatever cannot be removed at once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RiftCS2;

/// <summary>
/// Holds no state of its own; the manifest, the scratch folders and the rollback marker on disk are
/// what link one install run to the next.
/// </summary>
public static class InstallCore
{
    /// <summary>
    /// Install refuses package entries with this name or a legacy manifest name, so a package
    /// cannot supply its own manifest.
    /// </summary>
    public const string ManifestName = ".rift-install.json";
    /// <summary>
    /// Scratch and RemoveLeftovers accept folders with either prefix, though Install itself only
    /// creates ".rift-" folders.
    /// </summary>
    private static readonly string[] ScratchNames = ["rift", "calmelio"];
    /// <summary>
    /// SafePath refuses this name as a first path segment, so a package can never place a file that
    /// looks like a commit marker.
    /// </summary>
    internal const string RollbackCommitName = ".rift-rollback-committed";
    public const string ChangedOutsideSetup = "An installed file was changed outside setup. Uninstall Rift CS2 Beta in Installed apps first, then install it into a new folder.";

    /// <summary>
    /// Every call below passes a null replacement and flag 0x4, which the comments in RemoveScratch
    /// treat as scheduling removal at reboot.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);

    /// <summary>
    /// Putting the target path in the text ties a marker to one install folder, so
    /// CommittedRollback matches it only for that target.
    /// </summary>
    private static string RollbackCommitText(string target) => $"RIFT-CS2-6c09f657\n{target}\n";

    /// <summary>
    /// Best effort: IO and access errors are swallowed, CreateNew included when a marker already
    /// exists, so failure just leaves the folder unmarked and RemoveLeftovers will not clean it
    /// later.
    /// </summary>
    private static void MarkRollbackCommitted(string rollback, string target)
    {
        try
        {
            var marker = Path.Combine(rollback, RollbackCommitName);
            // Checks the rollback folder itself, not the marker, because the marker does not exist
            // yet and RegularScratchPath returns false for missing paths.
            if (!RegularScratchPath(rollback, rollback)) return;
            using var stream = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(System.Text.Encoding.UTF8.GetBytes(RollbackCommitText(target)));
            // Flushing to disk lets the marker outlast a crash, so a later run can still see the
            // install was committed.
            stream.Flush(flushToDisk: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// True only when the marker is a regular file inside the folder, at most 8192 bytes, and its
    /// text equals exactly what MarkRollbackCommitted writes for this target; any IO error counts
    /// as not committed.
    /// </summary>
    private static bool CommittedRollback(string rollback, string target)
    {
        try
        {
            var marker = Path.Combine(rollback, RollbackCommitName);
            // The size check runs before ReadAllText, so an oversized file is never read into
            // memory.
            return RegularScratchPath(rollback, marker) && new FileInfo(marker).Length <= 8192
                && File.ReadAllText(marker) == RollbackCommitText(target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Falls back to the first legacy manifest that exists, else the last legacy name, so a path is
    /// returned even when no manifest exists and callers must still check File.Exists.
    /// </summary>
    public static string ExistingManifest(string target)
    {
        var current = Path.Combine(target, ManifestName);
        if (File.Exists(current)) return current;
        var legacy = LegacyCompatibility.Manifests.Select(name => Path.Combine(target, name)).ToArray();
        return legacy.FirstOrDefault(File.Exists) ?? legacy[^1];
    }

    /// <summary>
    /// Rejects UNC paths, network drives, a bare drive root, and any existing component between the
    /// target and its root that is a reparse point. Components that do not exist are skipped, so a
    /// new folder under a regular parent passes, while D:\Apps\Rift fails when D:\Apps is a
    /// junction.
    /// </summary>
    public static void ValidateTarget(string target)
    {
        var full = Path.GetFullPath(target);
        var root = Path.GetPathRoot(full)!;
        if (full.StartsWith(@"\\") || new DriveInfo(root).DriveType == DriveType.Network)
            throw new IOException("Choose a local folder. Setup cannot install onto a server or network share.");
        // Both sides are trimmed so "C:\" as the full path equals the root "C:\".
        if (full.TrimEnd('\\') == root.TrimEnd('\\'))
            throw new IOException("Choose a dedicated application folder.");
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked installation paths are not supported. Choose a regular local folder.");
        }
    }

    /// <summary>
    /// Turns a package-relative path into a full path under root. Empty, rooted, colon-bearing, "."
    /// or ".." segments and segments ending in a space or dot are refused, as are paths starting
    /// with "Profiles" or the marker name. For example "bin\app.dll" under C:\Rift yields
    /// C:\Rift\bin\app.dll, while "bin\..\x" throws.
    /// </summary>
    public static string SafePath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') ||
            relative.Split(['/', '\\']).Any(p => p is ".." or "." || p.EndsWith(' ') || p.EndsWith('.')) ||
            relative.Split(['/', '\\'])[0].Equals("Profiles", StringComparison.OrdinalIgnoreCase) ||
            relative.Split(['/', '\\'])[0].Equals(RollbackCommitName, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid package path.");
        var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative));
        // The trailing separator keeps C:\Rift2\x from counting as inside C:\Rift.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Package path escapes the installation folder.");
        // The walk stops once the path is shorter than the prefix, so the root itself is never
        // reached here and is checked separately below.
        for (var current = full; current is not null && current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked paths are not supported for installation.");
        }
        if (Directory.Exists(root) && (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Choose a regular installation folder.");
        return full;
    }

    /// <summary>
    /// Returns uppercase hex, the same form Extract produces, so manifest hashes compare by plain
    /// string equality.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Hashes exactly the bytes written, so the manifest describes the staged file without reading
    /// it again; CreateNew makes an existing file an error instead of overwriting it.
    /// </summary>
    private static string Extract(ZipArchiveEntry entry, string file)
    {
        using var input = entry.Open();
        using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        int count;
        while ((count = input.Read(buffer)) > 0) { hasher.AppendData(buffer, 0, count); output.Write(buffer, 0, count); }
        var hash = Convert.ToHexString(hasher.GetHashAndReset());
        // Closed before the timestamp is set so no later write follows it; the using disposal
        // after this does nothing more.
        output.Dispose();
        File.SetLastWriteTime(file, entry.LastWriteTime.DateTime);
        return hash;
    }

    /// <summary>
    /// Guid "N" format gives 32 lowercase hex digits, e.g. ".rift-stage-" plus 32 hex characters;
    /// anything else, including uppercase, is not treated as scratch.
    /// </summary>
    private static bool Scratch(string name) =>
        Regex.IsMatch(name, $@"^\.(?:{string.Join("|", ScratchNames)})-(stage|rollback)-[0-9a-f]{{32}}$");

    /// <summary>
    /// True only when path is root or lies under it, passes ValidateTarget, and is not itself a
    /// reparse point. Root is compared as given, so callers pass a full path; a missing path throws
    /// inside GetAttributes and yields false.
    /// </summary>
    private static bool RegularScratchPath(string root, string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;
        try { ValidateTarget(full); return (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Depth-first listing of every file and directory under root, root included. It gives up on
    /// depth over 32, more than 8192 entries, any entry that fails RegularScratchPath, or any IO
    /// error, and callers then leave the folder alone. A linked child is refused before its
    /// directory flag is read, so it is never descended.
    /// </summary>
    private static bool ScratchContents(string root, out List<string> files, out List<string> directories)
    {
        files = []; directories = [];
        var pending = new Stack<(string Path, int Depth)>(); pending.Push((root, 0));
        var count = 0;
        try
        {
            while (pending.TryPop(out var item))
            {
                if (item.Depth > 32 || !RegularScratchPath(root, item.Path)) return false;
                directories.Add(item.Path);
                foreach (var entry in Directory.EnumerateFileSystemEntries(item.Path, "*", SearchOption.TopDirectoryOnly))
                {
                    if (++count > 8192 || !RegularScratchPath(root, entry)) return false;
                    if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) pending.Push((entry, item.Depth + 1));
                    else files.Add(entry);
                }
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Removes one scratch folder, but only a direct child of parent with a scratch name whose
    /// listing succeeds. Files go first, then directories, then for a committed rollback folder the
    /// marker and the folder last; anything left is scheduled for deletion at reboot. A failed
    /// recheck returns at once and leaves the rest in place.
    /// </summary>
    private static void RemoveScratch(string parent, string scratch)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(scratch));
        if (!string.Equals(Path.GetDirectoryName(full), parent, StringComparison.OrdinalIgnoreCase) ||
            !Scratch(Path.GetFileName(full)) || !Directory.Exists(full)) return;
        if (!ScratchContents(full, out var files, out var directories)) return;
        // A child path is always longer than its parent's, so longest-first ordering empties
        // children before the non-recursive Directory.Delete reaches their parents.
        var deepest = directories.OrderByDescending(d => d.Length).ToArray();
        var marker = Path.Combine(full, RollbackCommitName);
        // Only a rollback folder holding its marker keeps the marker back from the first pass, so
        // it outlives every other entry.
        var committedMarker = Path.GetFileName(full).Contains("-rollback-", StringComparison.Ordinal)
            && files.Contains(marker, StringComparer.OrdinalIgnoreCase);
        try
        {
            // Prove reparse status again immediately before each mutation; Windows has no
            // handle-relative "unlink child" operation in BCL APIs, so this bounds the race.
            foreach (var file in files)
            {
                if (committedMarker && file.Equals(marker, StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(file)) continue;
                if (!RegularScratchPath(full, file)) return;
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            foreach (var dir in deepest)
            {
                if (Directory.Exists(dir))
                {
                    if (!RegularScratchPath(full, dir)) return;
                    try { Directory.Delete(dir, false); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            if (committedMarker && !files.Where(file => !file.Equals(marker, StringComparison.OrdinalIgnoreCase)).Any(File.Exists)
                && !deepest.Where(dir => !dir.Equals(full, StringComparison.OrdinalIgnoreCase)).Any(Directory.Exists))
            {
                // Keep a valid rollback marker if Windows retries or cannot schedule removal
                // on an elevated binary. The next retained-path check commits deletion safely.
                if (!RegularScratchPath(full, marker)) return;
                try { File.Delete(marker); Directory.Delete(full, false); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            // Anything still present after the direct deletes falls through to reboot scheduling.
            if (!Directory.Exists(full)) return;
            // Stays true only if every MoveFileEx call for the remaining children succeeded.
            var scheduled = true;
            foreach (var entry in files.Where(file => !committedMarker || !file.Equals(marker, StringComparison.OrdinalIgnoreCase))
                .Concat(deepest.Where(dir => !dir.Equals(full, StringComparison.OrdinalIgnoreCase))))
                if (File.Exists(entry) || Directory.Exists(entry))
                {
                    if (!RegularScratchPath(full, entry)) return;
                    scheduled &= MoveFileEx(entry, null, 0x4);
                }
            if (committedMarker && File.Exists(marker))
            {
                // Retain the marker when either a child reboot deletion or the final directory
                // deletion could not be scheduled; otherwise reboot recovery loses commit state.
                if (!RegularScratchPath(full, marker)) return;
                if (scheduled) scheduled = MoveFileEx(marker, null, 0x4);
            }
            // Always offer the best reboot fallback. If some child was scheduled but another
            // could not be, the parent fallback still cleans up once the scheduled child is gone.
            if (scheduled && RegularScratchPath(full, full)) MoveFileEx(full, null, 0x4);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Cleans scratch folders beside the target that are more than 10 minutes old and are either
    /// stage folders or rollback folders whose marker names this target. Newer folders and unmarked
    /// rollback folders are left, since the latter may hold the only copy of displaced files.
    /// </summary>
    private static void RemoveLeftovers(string parent, string target)
    {
        try
        {
            foreach (var directory in ScratchNames.SelectMany(name => Directory.EnumerateDirectories(parent, "." + name + "-*")))
            {
                if (Scratch(Path.GetFileName(directory)) && Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddMinutes(-10)
                    && (Path.GetFileName(directory).Contains("-stage-", StringComparison.Ordinal) || CommittedRollback(directory, target)))
                    RemoveScratch(parent, directory);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An empty directory gives true because All holds on no entries; any file, or any linked
    /// directory, at any depth gives false.
    /// </summary>
    private static bool EmptyFolders(string path) =>
        Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0 &&
        Directory.EnumerateFileSystemEntries(path).All(EmptyFolders);

    /// <summary>
    /// progress receives 0 to 100 and a file name; protect is handed the stage, rollback and target
    /// folders after creating them; beforeMove runs after every check passes, just before the
    /// target is first changed.
    /// </summary>
    public static void Install(Stream package, string target, Action<int, string>? progress = null, Action<string>? protect = null, Action? beforeMove = null)
    {
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        ValidateTarget(target);
        var manifest = Path.Combine(target, ManifestName);
        var old = ExistingManifest(target);
        InstallManifest? previous = null;
        if (File.Exists(old))
        {
            previous = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(old))!;
            // A manifest from a product that is neither this one nor a listed legacy product stops
            // the install before anything is written.
            if (previous?.Product != "RIFT-CS2-6c09f657" &&
                !LegacyCompatibility.Products.Contains(previous?.Product))
                throw new IOException("This folder belongs to a different application.");
        }
        else if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any(p =>
            (!Path.GetFileName(p).Equals("Profiles", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(p)) && !EmptyFolders(p)))
            throw new IOException("Choose an empty folder, or an existing installed Rift CS2 Beta folder.");

        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        RemoveLeftovers(parent, target);
        // Scratch folders sit beside the target on the same volume, so the moves into and out of
        // the target are renames.
        var stage = Path.Combine(parent, $".rift-stage-{Guid.NewGuid():N}");
        var rollback = Path.Combine(parent, $".rift-rollback-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage); Directory.CreateDirectory(rollback);
        protect?.Invoke(stage); protect?.Invoke(rollback);
        var moved = new List<string>();   // A package replacement exists and may need rollback.
        var placed = new List<string>();  // A package copy exists; empty folders are not enough.
        var committed = false;
        try
        {
            // leaveOpen leaves the caller's stream undisposed.
            using var archive = new ZipArchive(package, ZipArchiveMode.Read, leaveOpen: true);
            var next = new InstallManifest();
            var total = archive.Entries.Sum(e => e.Length);
            // Uses the uncompressed lengths the archive declares, so an oversized package is
            // refused before extraction starts.
            if (total > 2L * 1024 * 1024 * 1024) throw new IOException("Installation package is too large.");
            long completed = 0;
            // Directory entries end in "/" and are skipped; folders come from the file paths.
            foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')))
            {
                var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var file = SafePath(stage, relative);
                // Each path is also checked against the target now, so nothing is staged that
                // could not be moved in later.
                _ = SafePath(target, relative);
                if (relative == ManifestName || LegacyCompatibility.Manifests.Contains(relative) ||
                    next.Files.ContainsKey(relative)) throw new IOException("Duplicate package entry.");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                next.Files.Add(relative, Extract(entry, file));
                completed += entry.Length;
                // Extraction covers 0 to 75 by bytes; 30 MB done of 120 MB gives 30*75/120 = 18.
                progress?.Invoke(total == 0 ? 0 : (int)(completed * 75 / total), Path.GetFileName(file));
            }
            if (!next.Files.ContainsKey("Rift CS2 Optimizer.exe"))
                throw new IOException("The application is missing from the package.");
            var currentHash = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var existingPaths = next.Files.Keys.Concat(previous?.Files.Keys ?? Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(r => (Relative: r, Path: SafePath(target, r)))
                .Where(f => File.Exists(f.Path)).ToArray();
            // At most four hashing threads; the first inner exception is rethrown so callers see
            // the IOException, not an AggregateException.
            try { Parallel.ForEach(existingPaths, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, 4) }, f => currentHash[f.Relative] = Hash(f.Path)); }
            catch (AggregateException ex) { throw ex.InnerExceptions[0]; }
            // A new path already in the target must be in the previous manifest with an unchanged
            // hash; a user-edited file throws here, before the target is touched.
            foreach (var entry in next.Files.Keys)
            {
                var path = SafePath(target, entry);
                if (File.Exists(path) && (previous is null || !previous.Files.TryGetValue(entry, out var original) ||
                    currentHash.GetValueOrDefault(entry) != original))
                    throw new IOException(ChangedOutsideSetup);
            }

            beforeMove?.Invoke();
            Directory.CreateDirectory(target);
            protect?.Invoke(target);
            // Each old file goes to rollback and into moved before its staged copy comes in and
            // joins placed, which is the order the unwind relies on.
            foreach (var (relative, hash) in next.Files)
            {
                var file = SafePath(target, relative);
                if (File.Exists(file))
                {
                    var preserve = SafePath(rollback, relative); Directory.CreateDirectory(Path.GetDirectoryName(preserve)!);
                    File.Move(file, preserve); moved.Add(relative);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.Move(SafePath(stage, relative), file); placed.Add(relative);
                // Placement covers 75 to 95; with 10 files, after 3 it reports 75 + 60/10 = 81.
                progress?.Invoke(75 + placed.Count * 20 / next.Files.Count, Path.GetFileName(file));
            }

            // A previous hash only preserves files whose current bytes are unchanged.
            if (previous is not null)
                foreach (var (relative, hash) in previous.Files)
                {
                    // Paths kept by the new package were already handled in the loop above.
                    if (next.Files.ContainsKey(relative)) continue;
                    var file = SafePath(target, relative);
                    if (File.Exists(file) && currentHash.GetValueOrDefault(relative) == hash)
                    {
                        var preserve = SafePath(rollback, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(preserve)!);
                        File.Move(file, preserve); moved.Add(relative);
                    }
                }

            // Writing a temporary file and moving it over the manifest leaves either the old or
            // the new manifest whole; that move is the commit.
            var pending = Path.Combine(target, ManifestName + ".tmp");
            File.WriteAllText(pending, JsonSerializer.Serialize(next));
            File.Move(pending, manifest, overwrite: true);
            // Set straight after the move, so a failed marker write or legacy cleanup no longer
            // rolls anything back.
            committed = true;
            // Lets a later run's RemoveLeftovers delete this rollback folder if RemoveScratch
            // below cannot.
            MarkRollbackCommitted(rollback, target);
            if (old != manifest && File.Exists(old)) File.Delete(old);
            progress?.Invoke(100, "Ready");
        }
        finally
        {
            // Placed files are deleted first, in reverse, so each original can move back to a free
            // path; for a replaced file the new copy goes, then the old returns.
            if (!committed)
            {
                foreach (var relative in placed.AsEnumerable().Reverse()) File.Delete(SafePath(target, relative));
                foreach (var relative in moved.AsEnumerable().Reverse()) File.Move(SafePath(rollback, relative), SafePath(target, relative));
            }
            // Runs after a commit or a completed unwind alike; after an unwind the rollback folder
            // has given its files back.
            foreach (var directory in new[] { stage, rollback })
            {
                RemoveScratch(parent, directory);
            }
        }
    }
}
