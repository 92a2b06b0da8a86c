namespace AutoSync.Core.Utils;

public static class PathRules
{
    /// <summary>
    /// Every path comparison goes through this ignore-case comparer, matching Windows file-name
    /// rules.
    /// </summary>
    public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>Relative paths inside state.json always use forward slashes, no leading slash.</summary>
    public static string Normalize(string relPath)
    {
        // Example: "\Docs\a.txt\" becomes "Docs/a.txt".
        return relPath.Replace('\\', '/').Trim('/');
    }

    public static string ToRelative(string root, string fullPath)
    {
        return Normalize(Path.GetRelativePath(root, fullPath));
    }

    public static string ToLocal(string root, string relPath)
    {
        return Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Rejects anything that could escape the root: rooted paths, "..",
    /// drive roots, embedded NULs. Paths in a manifest come from another machine, so this
    /// is checked at every trust boundary (manifest entries, journal entries, move/delete commands).
    /// </summary>
    public static bool IsSafeRelative(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath)) return false;
        if (relPath.IndexOf('\0') >= 0) return false;
        var normalized = relPath.Replace('\\', '/');
        // Any colon is refused, which also rules out drive letters and alternate data streams such
        // as "a.txt:x".
        if (normalized.StartsWith('/') || Path.IsPathRooted(normalized) || normalized.Contains(':')) return false;
        foreach (var segment in normalized.Split('/'))
        {
            // An empty segment means a doubled slash or a leading or trailing slash.
            if (segment.Length == 0) return false;
            if (segment == "." || segment == "..") return false;
            // Segments made only of dots and spaces, such as "...", are refused because Windows
            // trims trailing dots and spaces, so they would resolve to the parent.
            if (segment.TrimEnd('.', ' ').Length == 0) return false;
        }
        return true;
    }

    /// <summary>ToLocal plus a containment check: the result must end up inside the root folder.</summary>
    public static string ToLocalSafe(string root, string relPath)
    {
        if (!IsSafeRelative(relPath))
            throw new InvalidDataException($"Unsafe path in repository data: \"{relPath}\"");
        // A trailing separator is added so that a sibling like "C:\Proj2" does not pass the prefix
        // check for "C:\Proj".
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(ToLocal(root, relPath));
        // The containment check runs on fully resolved paths, after the syntax check.
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Path escapes the project folder: \"{relPath}\"");
        return full;
    }

    /// <summary>Parent folder of a root-relative path ("" for files directly in the root).</summary>
    public static string ParentOf(string relPath)
    {
        var index = relPath.LastIndexOf('/');
        // An index of 0 (a leading slash) also yields "", the same as a file in the root.
        return index > 0 ? relPath[..index] : "";
    }

    /// <summary>All folder ancestors of a path (shallowest first), then the path itself.</summary>
    public static IEnumerable<string> AncestorsAndSelf(string relPath)
    {
        // Example: "a/b/c" yields "a", "a/b", then "a/b/c".
        var idx = -1;
        while ((idx = relPath.IndexOf('/', idx + 1)) >= 0)
        {
            yield return relPath[..idx];
        }

        if (relPath.Length > 0)
        {
            yield return relPath;
        }
    }
}
