/*
 * Latest repo checkpoint: its sequence number, the machine and change set that produced it, and
 * the file and byte counts transferred.
 */
using System;
namespace AutoSync.Models;

/// <summary>
/// Latest checkpoint of a repo.
/// </summary>
public sealed class RepoState
{
    public long Seq { get; set; }
    public string Machine { get; set; } = "";
    public DateTime UtcTimestamp { get; set; } = DateTime.UtcNow;
    public string LastChangeSetId { get; set; } = "";
    public int FilesChanged { get; set; }
    public long BytesTransferred { get; set; }
}
