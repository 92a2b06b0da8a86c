using System.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace AutoSync.Models;

/// <summary>
/// A diff between the local vault and the repository, split by change kind; the confirmation and
/// size figures below are derived from these lists and never stored.
/// </summary>
public sealed class SyncPlan
{
    public List<ChangeEntry> Adds      { get; set; } = new();
    public List<ChangeEntry> Modifies  { get; set; } = new();
    public List<ChangeEntry> Deletes   { get; set; } = new();

    public SyncDirection Direction     { get; set; }
    public string        RemoteMachine { get; set; } = "";
    public long          LocalSeq      { get; set; }
    public long          RemoteSeq     { get; set; }

    // True when the repo has established changesets the local vault hasn't
    // applied yet (LocalSeq is the sequence this project's files reflect;
    // -1 = never synced).
    public bool RemoteAhead => LocalSeq >= 0 && RemoteSeq > LocalSeq;

    // True when local data changed since the last completed sync.
    public bool LocalDirty { get; set; }

    // True when an older commit for this local vault was left un-finished
    // and no newer commit has been made since.
    public bool InterruptedCommitDetected { get; set; }

    // Transfers = everything that needs content copied (adds + modifies).
    public IEnumerable<ChangeEntry> Transfers => Adds.Concat(Modifies);
    public IEnumerable<ChangeEntry> All       => Adds.Concat(Modifies).Concat(Deletes);

    /// <summary>
    /// Counts all three lists, so a plan with only deletes still reports HasChanges and moves zero
    /// bytes.
    /// </summary>
    public int  FileCount      => Adds.Count + Modifies.Count + Deletes.Count;
    public bool HasChanges     => FileCount > 0;
    public long BytesToTransfer => Transfers.Sum(e => e.TransferBytes);
    // Bytes of destinations the apply phase must move aside before
    // overwriting/removing them.
    public long PreImageBytes  => (Modifies.Concat(Deletes)).Sum(e => e.PreviousSize);

    /// <summary>
    /// Any one of these conditions forces a prompt; a local-dirty state blocks silently only on
    /// Pull, since a push would carry those edits rather than overwrite them.
    /// </summary>
    public bool RequiresConfirmation =>
        RemoteAhead || InterruptedCommitDetected ||
        (Direction == SyncDirection.Pull && LocalDirty) ||
        Deletes.Count > 0;
}

public sealed class TransferError
{
    public string Path    { get; set; } = "";
    public string Message { get; set; } = "";
}

// The full end-state of one direction's batch, reported once after the whole
// batch has completed or failed.
public sealed class SyncResult
{
    public bool   Success          { get; set; }
    public bool   Cancelled        { get; set; }
    public string Message          { get; set; } = "";
    public long   BytesTransferred { get; set; }
    public int    FilesTransferred { get; set; }
    public long   NewSeq           { get; set; }
    public List<TransferError> Errors { get; set; } = new();
    public string ChangeSetId      { get; set; } = "";
}

public sealed class SyncProgressData
{
    public SyncPhase Phase        { get; set; }
    public long      BytesDone    { get; set; }
    public long      BytesTotal   { get; set; }
    public int       FilesDone    { get; set; }
    public int       FilesTotal   { get; set; }
    public string    CurrentFile  { get; set; } = "";
    public bool      IsComplete   { get; set; }

    public List<string> RecentFiles { get; set; } = new();

    /// <summary>
    /// Byte progress wins when a byte total is known; otherwise it falls back to a file count, and
    /// with neither it shows 0. For example, 3 of 8 files gives 300/8 = 37. Min caps at 100 if done
    /// overshoots total.
    /// </summary>
    public int Percentage => BytesTotal > 0
        ? (int)Math.Min(100, BytesDone * 100 / BytesTotal)
        : FilesTotal > 0 ? (int)Math.Min(100L, FilesDone * 100L / FilesTotal) : 0;

    /// <summary>
    /// Unlisted phases show an empty label rather than throwing.
    /// </summary>
    public string PhaseLabel => Phase switch
    {
        SyncPhase.Scanning     => "Scanning project...",
        SyncPhase.Hashing      => "Hashing files...",
        SyncPhase.ReadingRemote=> "Reading repository...",
        SyncPhase.Diffing      => "Comparing...",
        SyncPhase.Transferring => "Transferring...",
        SyncPhase.Committing   => "Committing...",
        SyncPhase.Retention    => "Cleaning up changesets...",
        SyncPhase.Done         => "Done",
        SyncPhase.Failed       => "Failed",
        _                      => "",
    };
}
