/*
 * Builds the list of Table entries that a terminal agent synchronizes, in the same label, id
 * source, date column, direction and name form as the branch list. Most entries are fixed, and
 * DbVersion decides whether posreceiptsettings and approval_log are included. Every name returned
 * has a case in TerminalTableNodeFactory.CreateTableNode.
 */
using AutoSync.Entities;
using System.Collections.Generic;

namespace AutoSync.Factories
{
    /// <summary>
    /// A factory class to create the list of tables to be synchronized by this agent.
    /// </summary>
    public class TerminalDbTablesFactory : IDbTablesFactory
    {
        /// <summary>
        /// Compared against 3.1 and 3.8 in CreateDbTables to include the version-dependent tables.
        /// </summary>
        public decimal DbVersion { get; private set; }
        public ProductSyncMode ProductSyncMode { get; private set; }

        /// <summary>
        /// Creates the instance of the factory.
        /// </summary>
        /// <param name="dbVersion">The database index</param>
        public TerminalDbTablesFactory(decimal dbVersion, ProductSyncMode productSyncMode)
        {
            this.DbVersion = dbVersion;
            this.ProductSyncMode = productSyncMode;
        }

        /// <summary>
        /// Creates the list of the database tables.
        /// </summary>
        /// <returns>The tables to synchronize.</returns>
        public IEnumerable<Table> CreateDbTables()
        {
            var tables = new List<Table>();

            // Not configurable
            tables.Add(new Table(Language.SyncProduct, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "product"));
            tables.Add(new Table(Language.SyncDepartment, DatabaseIdSource.None, "", SyncType.MainToSub, "department"));
            tables.Add(new Table(Language.SyncCategory, DatabaseIdSource.None, "", SyncType.MainToSub, "category"));
            // Unlike the branch list, customer, member and user here use DatabaseIdSource.None and
            // flow MainToSub only.
            tables.Add(new Table(Language.SyncCustomer, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "customer"));
            tables.Add(new Table(Language.SyncMember, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "member"));
            tables.Add(new Table(Language.SyncMemberRate, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "memberratehead"));
            tables.Add(new Table(Language.SyncMemberPointTransactions, DatabaseIdSource.None, "lastmodifieddate", SyncType.SubToMain, "memberpointtrans"));
            tables.Add(new Table(Language.SyncUser, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "user"));
            // Each transactional table here is paired with a _posd twin that uses the same id
            // source, date column and direction.
            tables.Add(new Table(Language.SyncSales, DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "saleshead"));
            tables.Add(new Table(Language.SyncSalesPosd, DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "saleshead_posd"));
            tables.Add(new Table(Language.SyncCollectionHead, DatabaseIdSource.BranchIdColumn, "collectiondate", SyncType.SubToMain, "collectionhead"));
            tables.Add(new Table(Language.SyncCollectionHeadPosd, DatabaseIdSource.BranchIdColumn, "collectiondate", SyncType.SubToMain, "collectionhead_posd"));
            tables.Add(new Table(Language.SyncPromoQty, DatabaseIdSource.BranchIdAndForBranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "promoqty"));
            tables.Add(new Table(Language.SyncPOSPromotion, DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "pospromotion"));
            tables.Add(new Table(Language.SyncProductDiscount, DatabaseIdSource.BranchIdAndToBranchIdColumn, "lastmodifieddate", SyncType.MainToSub, "productdiscount"));
            // discounttype, poscashdenomination, posreceiptsettings and terminal are the only
            // two-way tables in this list.
            tables.Add(new Table(Language.SyncDiscountType, DatabaseIdSource.BranchIdColumn, "", SyncType.MainToSubAndSubToMain, "discounttype"));
            tables.Add(new Table(Language.SyncPOSCashDenomination, DatabaseIdSource.Wid, "datecreated", SyncType.MainToSubAndSubToMain, "poscashdenomination"));
            tables.Add(new Table(Language.SyncPOSReadings, DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "posxyzread"));
            tables.Add(new Table(Language.SyncPOSReadingsPosd, DatabaseIdSource.TerminalNoColumn, "date", SyncType.SubToMain, "posxyzread_posd"));

            // The test is strictly below 3.1, so DbVersion 3.0 includes posreceiptsettings and 3.1
            // or above does not.
            if (DbVersion < new decimal(3.1))
            {
                tables.Add(new Table(Language.SyncPOSReceiptSettings, DatabaseIdSource.TerminalNoColumn, "", SyncType.MainToSubAndSubToMain, "posreceiptsettings"));
            }

            tables.Add(new Table(Language.SyncTerminalNo, DatabaseIdSource.TerminalNoColumn, "", SyncType.MainToSubAndSubToMain, "terminal"));
            tables.Add(new Table(Language.SyncBranch, DatabaseIdSource.None, "", SyncType.MainToSub, "branch"));

            // At 3.8 or above, approval_log is added as SubToMain. For example, 3.5 gets neither
            // version-dependent table and 4.0 gets only approval_log.
            if (DbVersion >= new decimal(3.8))
            {
                tables.Add(new Table(Language.SyncApprovalLogs, DatabaseIdSource.None, "", SyncType.SubToMain, "approval_log"));
            }


            // ToArray hands the caller a new array holding the entries in the order they were
            // added.
            return tables.ToArray();
        }
    }
}
