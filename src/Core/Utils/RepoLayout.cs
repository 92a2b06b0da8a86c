/*
 * Names the tool's own files and folders at the remote root and builds forward-slashed relative
 * paths into them, such as a file's place under _live or inside a change set's files folder.
 * IsReserved checks a path's first segment against those names so project content cannot collide
 * with them.
 */
namespace AutoSync.Core.Utils;

/// <summary>The tool-owned files at a network-folder root.</summary>
public static class RepoLayout
{
    public const int CurrentLayoutVersion = 1;

    public const string RepoConfigFile = "repo.json";
    public const string StateFile = "state.json";
    public const string ManifestFile = "manifest.json.gz";
    public const string LockFile = ".rhglock";             // hidden marker
    public const string HistoryFile = "_history.jsonl";
    public const string LiveDir = "_live";
    public const string IncomingDir = "_incoming";
    public const string ChangesDir = "_changes";
    public const string CommitJournalFile = "commit.journal.json";

    // Older location of the commit journal.
    public const string LegacyCommitJournalFile = "_incoming/commit.journal.json";
    public const string ChangeSetFile = "changeset.json";
    public const string ChangeSetFilesDir = "files";

    public static string Live(string relPath) => Join(LiveDir, relPath);
    public static string Incoming(string relPath) => Join(IncomingDir, relPath);

    public static string ChangeSetRoot(string id) => Join(ChangesDir, id);
    public static string ChangeSetManifest(string id) => Join(ChangeSetRoot(id), ChangeSetFile);
    /// <summary>
    /// E.g. id "abc" and "Docs/a.txt" give "_changes/abc/files/Docs/a.txt".
    /// </summary>
    public static string ChangeSetFilePath(string id, string relPath) => Join(Join(ChangeSetRoot(id), ChangeSetFilesDir), relPath);

    /// <summary>The project may not carry any of the machinery's own names.</summary>
    public static readonly string[] ReservedNames =
    [
        LiveDir,
        IncomingDir,
        ChangesDir,
        RepoConfigFile,
        StateFile,
        ManifestFile,
        LockFile,
        HistoryFile,
        "commit.journal.json",
    ];

    public static bool IsReserved(string relPath)
    {
        // Only the first segment counts: "_live" or "repo.json" at the root is reserved, but
        // "Docs/repo.json" is not; the comparison ignores case.
        var first = relPath.Split('/')[0];
        return ReservedNames.Any(r => string.Equals(r, first, StringComparison.OrdinalIgnoreCase));
    }

    private static string Join(string a, string b)
    {
        // An empty second part returns the first unchanged, so Live("") names the _live folder
        // itself.
        return string.IsNullOrEmpty(b) ? a : a.TrimEnd('/') + "/" + b.TrimStart('/');
    }
}
