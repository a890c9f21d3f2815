/*
 * Compares a Workshop item folder on disk with its depot manifest for depot 221100. Inspect
 * resolves a missing manifest ID from an appworkshop ACF record, finds the manifest in a
 * depotcache directory, validates it, and passes its file list to InspectFiles. InspectFiles
 * counts expected, missing, wrong-size and .pbo files, sums present file sizes and keeps up to
 * five example names. A false first value means no comparison was possible, while oversized or
 * malformed data throws InvalidDataException.
 */
using SteamKit2;

namespace DravoTor.Core;

public static class WorkshopContentVerifier
{
    public static WorkshopContentCheck Inspect(
        string folder,
        ulong manifestId,
        IEnumerable<string> steamRoots,
        CancellationToken token)
    {
        // A missing folder gives an unchecked, all-zero result instead of an exception.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return new WorkshopContentCheck(false, 0, 0, 0, 0, 0, Array.Empty<string>());

        var libraries = new List<string>(steamRoots.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Every ancestor of the folder, up to its root, is searched after the supplied Steam
        // roots.
        for (var dir = new DirectoryInfo(folder); dir != null; dir = dir.Parent!)
            libraries.Add(dir.FullName);

        // Zero and ulong.MaxValue both mean the ID is unknown, so the folder name is used as the
        // item key.
        if (manifestId is 0 or ulong.MaxValue)
        {
            var id = new DirectoryInfo(folder).Name;
            foreach (var library in libraries)
            {
                var acf = Path.Combine(library, "appworkshop_221100.acf");
                if (!File.Exists(acf))
                    continue;
                var info = new FileInfo(acf);
                if (info.Length > 16 * 1024 * 1024)
                    throw new InvalidDataException("Steam Workshop item record is too large.");
                var root = KeyValue.LoadAsText(acf);
                if (root != null)
                {
                    // latest_manifest is preferred and the installed manifest is the fallback when
                    // it reads as zero; the first library with a parseable ACF ends the search,
                    // even if both read zero.
                    manifestId = root["WorkshopItemDetails"][id]["latest_manifest"].AsUnsignedLong();
                    if (manifestId == 0)
                        manifestId = root["WorkshopItemsInstalled"][id]["manifest"].AsUnsignedLong();
                    break;
                }
            }
        }

        var manifestName = $"221100_{manifestId}.manifest";
        // Each distinct root is tried as depotcache and then steamapps/depotcache, and the first
        // existing file wins.
        var manifestPath = libraries
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(root => new[]
            {
                Path.Combine(root, "depotcache", manifestName),
                Path.Combine(root, "steamapps", "depotcache", manifestName)
            })
            .FirstOrDefault(File.Exists);

        token.ThrowIfCancellationRequested();
        if (manifestId is 0 or ulong.MaxValue || manifestPath == null)
            return new WorkshopContentCheck(false, 0, 0, 0, 0, 0, Array.Empty<string>());

        var manifestFile = new FileInfo(manifestPath);
        if (manifestFile.Length > 64 * 1024 * 1024)
            throw new InvalidDataException("Steam Workshop manifest is too large.");

        var manifest = DepotManifest.LoadFromFile(manifestPath);
        // Encrypted filenames cannot be mapped to disk paths, so they are rejected along with a
        // mismatched GID or depot.
        if (manifest == null || manifest.ManifestGID != manifestId || manifest.DepotID != 221100 ||
            manifest.FilenamesEncrypted || manifest.Files == null)
        {
            throw new InvalidDataException("Steam Workshop manifest is unavailable or invalid.");
        }

        // InspectFiles leaves ManifestId unset, so the validated GID is copied into its result
        // here.
        return InspectFiles(folder, manifest.Files, token) with { ManifestId = manifest.ManifestGID };
    }

    public static WorkshopContentCheck InspectFiles(
        string folder, IReadOnlyList<DepotManifest.FileData> files, CancellationToken token)
    {
        // A single trailing separator stops the prefix check from accepting a sibling such as
        // "mods\1234" under root "mods\123".
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var expected = 0;
        var missing = 0;
        var wrongSize = 0;
        var pbo = 0;
        ulong totalBytes = 0;
        var examples = new List<string>();

        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            if ((file.Flags & EDepotFileFlag.Directory) != 0)
                continue;
            var relative = file.FileName.Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // Rooted paths, or paths that ".." lifts out of the folder, abort the whole
            // inspection.
            if (Path.IsPathRooted(relative) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Steam Workshop manifest contains an invalid path.");
            expected++;
            // A .pbo is counted whether or not it exists on disk.
            if (Path.GetExtension(full).Equals(".pbo", StringComparison.OrdinalIgnoreCase))
                pbo++;
            var info = new FileInfo(full);
            if (!info.Exists)
            {
                missing++;
                // Missing and wrong-size files share one cap of five examples, kept in manifest
                // order.
                if (examples.Count < 5)
                    examples.Add(file.FileName);
                continue;
            }
            // Overflow throws; wrong-size files still add their actual length.
            checked { totalBytes += (ulong)info.Length; }
            // For example, 100 bytes on disk against a manifest TotalSize of 120 counts as wrong
            // size.
            if (info.Length != (long)file.TotalSize)
            {
                wrongSize++;
                if (examples.Count < 5)
                    examples.Add(file.FileName);
            }
        }

        return new WorkshopContentCheck(true, expected, missing, wrongSize, pbo, totalBytes, examples);
    }
}
