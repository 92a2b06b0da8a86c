using System.Text.RegularExpressions;

namespace AutoSync.Core.Utils;

/// <summary>
/// The tool's "glob" exclusion dialect:
/// segment-only patterns ("bin", "*.tmp") match any path segment at any depth; anchored
/// patterns ("Build/*.bak") match from the project root; "*" never crosses a separator.
/// </summary>
public sealed class ExclusionMatcher
{
    private readonly List<Regex> _anchored = new();
    private readonly List<Regex> _segment = new();

    public ExclusionMatcher(IEnumerable<string> patterns)
    {
        if (patterns == null)
        {
            return;
        }

        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var pattern = PathRules.Normalize(raw);
            // Patterns made only of slashes normalize to nothing and are skipped.
            if (pattern.Length == 0) continue;

            var regex = new Regex(
                "^" + GlobToRegex(pattern) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // A pattern with a slash, or written with a leading one, is anchored at the root; one
            // without is tried against each segment on its own.
            if (pattern.Contains('/') || raw.Replace('\\', '/').StartsWith('/'))
            {
                _anchored.Add(regex);
            }
            else
            {
                _segment.Add(regex);
            }
        }
    }

    public bool HasPatterns => _anchored.Count > 0 || _segment.Count > 0;

    public bool IsExcluded(string relPath)
    {
        // An empty path, the root itself, is never excluded.
        if (relPath.Length == 0 || !HasPatterns) return false;

        if (_segment.Count > 0)
        {
            // Example: "bin" excludes "src/bin/x.dll" because one segment equals "bin".
            foreach (var segment in relPath.Split('/'))
            {
                foreach (var rx in _segment)
                {
                    if (rx.IsMatch(segment)) return true;
                }
            }
        }

        if (_anchored.Count > 0)
        {
            // Anchored patterns are tried on every ancestor, so "Build/out" also excludes
            // everything below "Build/out".
            foreach (var ancestor in PathRules.AncestorsAndSelf(relPath))
            {
                foreach (var rx in _anchored)
                {
                    if (rx.IsMatch(ancestor)) return true;
                }
            }
        }

        return false;
    }

    private static string GlobToRegex(string glob)
    {
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            if (c == '*')
            {
                // "**" may cross separators; a single "*" stays within one segment.
                if (i + 1 < glob.Length && glob[i + 1] == '*')
                {
                    sb.Append(".*");
                    i++;
                }
                else
                {
                    sb.Append("[^/]*");
                }
            }
            else if (c == '?')
            {
                sb.Append("[^/]");
            }
            else
            {
                // Every other character is matched literally, so "." in "*.tmp" is not a regex
                // wildcard.
                sb.Append(Regex.Escape(c.ToString()));
            }
        }

        return sb.ToString();
    }
}
