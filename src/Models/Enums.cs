/*
 * Shared enumerations: sync direction, the change kind of a plan entry, sync phases, history entry
 * kinds and retention units.
 */
namespace AutoSync.Models;

public enum SyncDirection
{
    Push,
    Pull,
}

public enum ChangeType
{
    Add,
    Modify,
    Delete,
}

public enum SyncPhase
{
    Idle,
    Scanning,
    Hashing,
    ReadingRemote,
    Diffing,
    Transferring,
    Committing,
    Retention,
    Done,
    Failed,
}

public enum HistoryKind
{
    Push,
    Recovered,
    Adopt,
}

public enum RetentionUnit
{
    Hours,
    Days,
    Months,
}
