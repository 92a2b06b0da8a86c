using AutoSync.Models;

namespace AutoSync.Core;

/// <summary>
/// Everything a repository-level sync needs, resolved: direction, both sides, and the scan.
/// </summary>
public sealed class PreparedSync
{
    /// <summary>
    /// Defaults to an empty plan, so an unset plan means nothing to add, change or delete.
    /// </summary>
    public SyncPlan Plan { get; init; } = new();

    public Manifest LocalManifest { get; init; } = new();

    public Manifest RemoteManifest { get; init; } = new();

    public RepoConfig Config { get; init; } = new();

    public RepoState RemoteState { get; init; } = new();

    public ScanResult Scan { get; init; } = new();

    /// <summary>Name of this computer, for the write lock and the journal.</summary>
    public string MachineName { get; init; } = "";

    /// <summary>
    /// Any blocking issue in the scan marks the whole prepared sync as blocked, whatever the plan
    /// holds.
    /// </summary>
    public bool IsBlocked => Scan.HasBlockingIssues;

    /// <summary>The profile this plan serves.</summary>
    public RepoProfile Profile { get; init; } = new();
}
