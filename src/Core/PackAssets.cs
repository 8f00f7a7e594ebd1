/*
 * Maps asset paths under the per-user RiskOfInvincible folder in LocalApplicationData onto folders
 * shipped beside plugin assemblies. Register reads asset-map.json next to an assembly, checks each
 * mount and adds it to a shared table. Resolve then rewrites a path using the longest matching
 * mount, and the AssetFiles wrappers resolve a path before calling File. Paths that match no mount
 * are returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RiskOfInvincible.Core;

public static class PackAssets
{
    static readonly Dictionary<string, string> mounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ends with a separator so that the prefix test cannot match a sibling folder whose name
    /// starts the same way.
    /// </summary>
    static readonly string LegacyRoot = Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RiskOfInvincible")) + Path.DirectorySeparatorChar;

    [Serializable]
    sealed class Mount { public string logical = ""; public string relative = ""; }

    [Serializable]
    sealed class Index { public Mount[] mounts = Array.Empty<Mount>(); }

    public static void Register(Assembly assembly)
    {
        var directory = Path.GetDirectoryName(assembly.Location);
        var indexPath = Path.Combine(directory, "asset-map.json");
        // An assembly without an index registers nothing.
        if (!File.Exists(indexPath))
            return;
        var index = JsonUtility.FromJson<Index>(File.ReadAllText(indexPath));
        if (index?.mounts == null)
            throw new InvalidDataException("Invalid packaged asset index: " + indexPath);
        foreach (var mount in index.mounts)
        {
            var logical = mount.logical.Replace('\\', '/').Trim('/');
            // Logical roots must start with PrivateAssets/ or PrivateAudio/ and must contain no .
            // or .. segment.
            if ((!logical.StartsWith("PrivateAssets/", StringComparison.Ordinal) &&
                 !logical.StartsWith("PrivateAudio/", StringComparison.Ordinal)) ||
                logical.Split('/').Any(part => part is "." or ".."))
                throw new InvalidDataException("Invalid asset mount root: " + logical);
            var actual = Path.GetFullPath(Path.Combine(directory, mount.relative));
            // Appending the separator rejects the package folder itself, as well as sibling
            // folders such as pkg2 next to pkg.
            if (!actual.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Asset mount escapes its package.");
            // Registering the same mapping again is allowed. The same logical root pointing
            // somewhere else throws.
            if (mounts.TryGetValue(logical, out var existing) &&
                !string.Equals(existing, actual, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Duplicate asset owner: " + logical);
            mounts[logical] = actual;
        }
    }

    public static string Resolve(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        // Relative paths are made absolute against the current directory before the prefix check.
        var fullPath = Path.GetFullPath(path);
        // Only paths under the legacy root are redirected; any other path is
        // returned unchanged.
        if (!fullPath.StartsWith(LegacyRoot, StringComparison.OrdinalIgnoreCase))
            return path;
        var relativePath = fullPath.Substring(LegacyRoot.Length).Replace('\\', '/');
        string best = null;
        // The longest match wins, and a match needs a / after the mount name. With mounts
        // PrivateAssets/A and PrivateAssets/A/B, the path PrivateAssets/A/B/c.png resolves under
        // the second with remainder c.png, while PrivateAssets/AB/x matches neither.
        foreach (var logical in mounts.Keys)
        {
            if ((relativePath.Equals(logical, StringComparison.OrdinalIgnoreCase) ||
                 relativePath.StartsWith(logical + "/", StringComparison.OrdinalIgnoreCase)) &&
                (best == null || logical.Length > best.Length))
                best = logical;
        }
        if (best == null)
            return path;
        // An exact match leaves an empty remainder, so the mount folder itself is returned.
        var remainder = relativePath.Length == best.Length ? "" :
            relativePath.Substring(best.Length + 1).Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(mounts[best], remainder);
    }

    public static bool DirectoryExists(string path) => Directory.Exists(Resolve(path));

    public static void Clear() => mounts.Clear();
}

public static class AssetFiles
{
    public static bool Exists(string path) => File.Exists(PackAssets.Resolve(path));
    public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(PackAssets.Resolve(path));
    public static string ReadAllText(string path) => File.ReadAllText(PackAssets.Resolve(path));
    public static string ReadAllText(string path, System.Text.Encoding encoding) =>
        File.ReadAllText(PackAssets.Resolve(path), encoding);
    public static IEnumerable<string> ReadLines(string path) => File.ReadLines(PackAssets.Resolve(path));
    public static FileStream OpenRead(string path) => File.OpenRead(PackAssets.Resolve(path));
}
