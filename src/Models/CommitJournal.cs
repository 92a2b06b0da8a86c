using System.Collections.Generic;
using System;
namespace AutoSync.Models;

/// <summary>
/// Record of a commit in progress.
/// </summary>
public sealed class CommitJournal
{
    /// <summary>
    /// Holds the ChangeSet fields known before the commit ends; no SeqAfter is kept.
    /// </summary>
    public string ChangeSetId { get; set; } = "";
    public string Machine { get; set; } = "";
    public long SeqBefore { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public List<ChangeEntry> Entries { get; set; } = new();
}
