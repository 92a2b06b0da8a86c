/*
 * Declares the shared enums, flags, delegate and data-propagation interface of the sync model.
 * DatabaseIdSource chooses which id filter the manual resync builds, and the Description
 * attributes give display text for connection and table status.
 */
using System;
using System.ComponentModel;
using AutoSync.Factories;

namespace AutoSync {
    public enum SyncMode
    {
        Auto,
        Manual
    }

    public enum ManualSyncMode
    {
        Separate,
        Combined
    }

    public enum ProductSyncMode
    {
        /// <summary>
        /// Explicit values start at 1, so this enum's default value 0 matches no named member.
        /// </summary>
        MainOnly = 1,
        Branch = 2
    }
}

namespace AutoSync.Entities
{
    /// <summary>
    /// Specifies the bitwise options for a Node.
    /// </summary>
    [Flags]
    public enum TableNodeOptions
    {
        /// <summary>
        /// Values are powers of two, so options combine with |. For example, SkipNode | ForUpdate
        /// is 18, and single options are tested with HasFlag or &amp;.
        /// </summary>
        None = 0,
        HasNoBranchInvariantId = 1,
        SkipNode = 2,
        SkipOutletData = 4, // outlet data should not sync to subs
        BranchPriceFilter = 8,
        ForUpdate = 16
    }

    public delegate Boolean TableValidator(Table table, Int32 fromDbId, Int32 toDbId);

    public interface IDataPropagator
    {
        Database SourceDatabase { get; }
        IDbTablesFactory DestinationDbTablesFactory { get; }

        void PropagateData(DataPack dataPack, TableNode tableNode);
    }

    public enum SyncType
    {
        None,
        MainToSub,
        SubToMain,
        MainToSubAndSubToMain,
        All
    }

    public enum ConnectionStatus
    {
        /// <summary>
        /// Display text comes from the Description attribute rather than the member name.
        /// </summary>
        [Description("Offline")]
        Offline,
        [Description("Version mismatch")]
        DbVersionMismatch,
        [Description("Invalid config")]
        InvalidConfig,
        [Description("Online")]
        Online
    }

    public enum DatabaseIdSource
    {
        /// <summary>
        /// Each member selects one filter shape in the manual resync. None adds no id filter,
        /// leaving only the date filter if the table has one.
        /// </summary>
        None,
        FromBranchAndToBranchIdColumn,
        BranchIdAndForBranchIdColumn,
        BranchIdAndForBranchColumn,
        BranchIdAndToBranchIdColumn,
        BranchIdColumn,
        TerminalNoColumn,
        Wid
    }

    public enum TableSyncStatus {
        [Description("")]
        None,
        [Description("Syncing")]
        Syncing,
        [Description("Done")]
        Done,
        [Description("Queued")]
        Queued,
        [Description("Skipped")]
        Skipped
    }
}
