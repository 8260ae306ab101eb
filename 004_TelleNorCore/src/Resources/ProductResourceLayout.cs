/*
 * Finds resource files such as the seed model, families and icons under one or more candidate
 * Resources roots. When a year is set, a per-year copy under versions\R<year> is preferred. A copy
 * is used when its ".source-sha256" record matches the SHA-256 of the original. A copy that has a
 * record is also used when the original is absent. The product roots are searched first, then the
 * user cache, which accepts only copies whose record matches. Every path goes through Inside,
 * which rejects any path that leaves its root. File hashes are cached in a static dictionary that
 * all instances share under one lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace TelleNor.Core.Resources;

/// <summary>Shared seed / family / icon layout, including Revit-year copies under <c>Resources\versions\R&lt;year&gt;</c>.</summary>
public sealed class ProductResourceLayout
{
    public const string FolderName = "Resources";
    public const string VersionsFolder = "versions";
    public const string SourceHashSuffix = ".source-sha256";

    public static readonly string SeedRelative = Path.Combine("seeds", "GA_LegendPreview_Seed.rvt");
    public static readonly string CardFamilyRelative = Path.Combine("families", "card", "FL - Card Base.rfa");
    public static readonly string MarkerFamilyRelative = Path.Combine("families", "marker", "FL - Marker Base.rfa");
    public static readonly string IconsRelative = "icons";

    public static string VersionFolderName(string year) => "R" + year;

    public ProductResourceLayout(string assemblyFolder, string revitYear, string userCacheRoot)
        : this(assemblyFolder, revitYear)
    {
        // A blank cache root becomes null, which turns off the user-cache lookup in UserCachePath.
        UserCacheRoot = string.IsNullOrWhiteSpace(userCacheRoot) ? null : Path.GetFullPath(userCacheRoot);
    }

    public ProductResourceLayout(string assemblyFolder, string revitYear)
    {
        var full = Path.GetFullPath(assemblyFolder);
        // Distinct keeps the first occurrence, so the inner folder is searched first. When the
        // assembly folder has no parent, both candidates are the same path and only one root
        // remains.
        Roots = new[]
        {
            // A Resources folder inside the assembly folder.
            Path.Combine(full, FolderName),
            // A Resources folder beside the assembly folder.
            Path.Combine(Path.GetDirectoryName(full) ?? full, FolderName)
        }.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A blank year becomes null, which makes Locate return the original resource only.
        RevitYear = string.IsNullOrWhiteSpace(revitYear) ? null : revitYear.Trim();
    }

    public IReadOnlyList<string> Roots { get; }

    /// <summary>Target Revit year. Null uses the original resources only.</summary>
    public string? RevitYear { get; }

    public string? UserCacheRoot { get; }

    /// <summary>The first existing root, or the first candidate.</summary>
    public string Root
    {
        // Falls back to the first candidate when neither root exists, so it always returns a path.
        get { return Roots.FirstOrDefault(Directory.Exists) ?? Roots[0]; }
    }

    public string Resolve(string relativePath)
    {
        return Locate(relativePath).Path;
    }

    /// <summary>
    /// WasResolved is true only when a version copy is chosen. Otherwise the original path is
    /// returned, even if that file does not exist.
    /// </summary>
    public (string Path, bool WasResolved) Locate(string relativePath)
    {
        var original = Original(relativePath);
        if (RevitYear != null)
        {
            // Prefer any current version copy over the original resource.
            foreach (var productRoot in Roots.Where(Directory.Exists))
            {
                var path = Inside(productRoot,
                    Path.Combine(VersionsFolder, VersionFolderName(RevitYear), relativePath));
                // Roots are tried in order, and the first copy that qualifies wins.
                if (IsCurrentCopy(path, original) || IsShippedAlone(path, original))
                    return (path, true);
            }

            var userPath = UserCachePath(relativePath);
            if (userPath != null && IsCurrentCopy(userPath, original)) return (userPath, true);
        }

        return (original, false);
    }

    public string Original(string relativePath)
    {
        foreach (var productRoot in Roots.Where(Directory.Exists))
        {
            var path = Inside(productRoot, relativePath);
            if (File.Exists(path)) return path;
        }

        // When no root holds the file, the path under Root is returned anyway. Callers must check
        // that it exists.
        return Inside(Root, relativePath);
    }

    public string? UserCachePath(string relativePath)
    {
        return RevitYear == null || UserCacheRoot == null
            ? null
            : Inside(UserCacheRoot,
                Path.Combine(VersionsFolder, VersionFolderName(RevitYear), relativePath));
    }

    public static bool IsShippedAlone(string copyPath, string originalPath)
    {
        // A version copy with its hash record is used when the original is not deployed.
        return File.Exists(copyPath)
               && File.Exists(copyPath + SourceHashSuffix)
               && !File.Exists(originalPath);
    }

    public static bool IsCurrentCopy(string copyPath, string originalPath)
    {
        try
        {
            if (!File.Exists(copyPath) || !File.Exists(originalPath)
                || !File.Exists(copyPath + SourceHashSuffix)) return false;
            // The record is trimmed and compared without regard to case against the lowercase hex
            // hash.
            var recorded = File.ReadAllText(copyPath + SourceHashSuffix).Trim();
            return string.Equals(recorded, Sha256(originalPath), StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // Cache file hashes keyed by path, modification time and size, so unchanged files are not re-hashed.
    private static readonly Dictionary<string, (DateTime Mtime, long Size, string Hash)> HashCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static string Sha256(string path)
    {
        var info = new FileInfo(path);
        lock (HashCache)
        {
            // A cached hash is reused only while the file's last write time and length are
            // unchanged. Because the lock is held while hashing, one large file holds up other
            // callers.
            if (HashCache.TryGetValue(path, out var entry) && entry.Mtime == info.LastWriteTimeUtc
                                                          && entry.Size == info.Length)
                return entry.Hash;
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(path);
            // Two lowercase hex digits per byte give a 64-character string.
            var hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
            HashCache[path] = (info.LastWriteTimeUtc, info.Length, hash);
            return hash;
        }
    }

    public string VersionFolder(string year)
    {
        return Inside(Root, Path.Combine(VersionsFolder, VersionFolderName(year)));
    }

    /// <summary>
    /// Resolves the combined path and requires it to start with the root plus a separator, ignoring
    /// case. A relative path such as "..\x", or an absolute path elsewhere, throws
    /// InvalidOperationException.
    /// </summary>
    private static string Inside(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, relative));
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                     + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Resource outside product folder.");
        return path;
    }
}
