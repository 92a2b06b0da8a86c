using System;
using System.Text.Json.Serialization;

namespace AutoSync.Models;

/// <summary>
/// A project directory paired with the repo folder its history lives in.
/// </summary>
public sealed class RepoProfile
{
    /// <summary>
    /// Fields missing from stored JSON keep the initializer defaults shown here.
    /// </summary>
    public string RepoId { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string ProjectRoot { get; set; } = "";

    public string RepoRoot { get; set; } = "";

    public int MaxParallelTransfers { get; set; } = 16;

    public bool ArchiveOnPull { get; set; } = true;

    public int RateLimitMbps { get; set; }

    public bool SkipHashOnSync { get; set; }

    /// <summary>Seq of the last sync from this machine to the repo.</summary>
    public long LastSyncedSeq { get; set; } = -1;

    /// <summary>
    /// DateTime.MinValue until it is assigned.
    /// </summary>
    public DateTime LastSyncUtc { get; set; }

    /// <summary>True iff both the repo and the project path are set.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(RepoRoot) && !string.IsNullOrWhiteSpace(ProjectRoot);
}
