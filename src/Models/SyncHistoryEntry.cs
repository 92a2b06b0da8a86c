/*
 * Defines a history record with a sequence number, change-set id, UTC time, machine, kind and file
 * counts, plus a wrapper marking its source and whether details exist.
 */
using System;
namespace AutoSync.Models;

public sealed class HistoryEntry
{
    public long Seq { get; set; }
    public string ChangeSetId { get; set; } = "";
    /// <summary>
    /// Defaults to the object's creation time when not set.
    /// </summary>
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Machine { get; set; } = "";
    public HistoryKind Kind { get; set; }
    public int Added { get; set; }
    public int Modified { get; set; }
    public int Deleted { get; set; }
    public long BytesTransferred { get; set; }
}

public sealed class HistoryItem
{
    public HistoryEntry Entry { get; set; } = new();
    /// True only for log-derived items.
    public bool FromLog { get; set; }
    public bool HasDetails { get; set; }
}
