/*
 * Builds the list of Table entries that a branch agent synchronizes. Each entry pairs a Language
 * label with a DatabaseIdSource, a date column name, a SyncType direction and a table name. The
 * constructor captures the DB version and the ProductSyncMode. CreateDbTables reads only the mode,
 * to decide whether product flows in all directions or only main to sub. Every table name returned
 * here has a matching case in BranchTableNodeFactory.CreateTableNode, which throws for names it
 * lacks, so a name added here without a case there would make that method throw for it.
 */
using AutoSync.Entities;
using System.Collections.Generic;

namespace AutoSync.Factories
{
    /// <summary>
    /// A factory class to create the list of tables to be synchronized by this agent.
    /// </summary>
    public class BranchDbTablesFactory : IDbTablesFactory
    {
        public decimal DbVersion { get; private set; }
        /// <summary>
        /// Read by CreateDbTables to pick the product table's SyncType. The private setter means it
        /// stays fixed after construction.
        /// </summary>
        public ProductSyncMode ProductSyncMode { get; private set; }

        /// <summary>
        /// Creates the instance of the factory.
        /// </summary>
        /// <param name="dbVersion">The database index</param>
        public BranchDbTablesFactory(decimal dbVersion, ProductSyncMode productSyncMode)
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
            // Entries are appended in a fixed order, and the returned array keeps that order, with
            // product first and branch last.
            var tables = new List<Table>();

            // Not configurable
            if (this.ProductSyncMode == ProductSyncMode.Branch) // Sync each product to different branch.
            {
                tables.Add(new Table(Language.SyncProduct, DatabaseIdSource.None, "lastmodifieddate", SyncType.All, "product"));
            }
            else
            {
                // Any mode other than Branch, MainOnly included, syncs product MainToSub only.
                // This entry differs from the Branch one only in its SyncType.
                tables.Add(new Table(Language.SyncProduct, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "product"));
            }

            // Brand, department and category pass an empty string where most other entries name a
            // date column such as lastmodifieddate.
            tables.Add(new Table(Language.SyncBrand, DatabaseIdSource.None, "", SyncType.MainToSub, "brand"));
            tables.Add(new Table(Language.SyncDepartment, DatabaseIdSource.None, "", SyncType.MainToSub, "department"));
            tables.Add(new Table(Language.SyncCategory, DatabaseIdSource.None, "", SyncType.MainToSub, "category"));
            tables.Add(new Table(Language.SyncSupplier, DatabaseIdSource.None, "lastmodifieddate", SyncType.MainToSub, "supplier"));
            // Customer, member and user take their id source from Wid and sync in all directions.
            // Master data such as brand or supplier flows MainToSub with DatabaseIdSource.None.
            tables.Add(new Table(Language.SyncCustomer, DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "customer"));
            tables.Add(new Table(Language.SyncMember, DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "member"));
            tables.Add(new Table(Language.SyncMemberRate, DatabaseIdSource.None, "lastmodifieddate", SyncType.All, "memberratehead"));
            // Member point transactions use the branch id column as their id source and flow
            // SubToMain only.
            tables.Add(new Table(Language.SyncMemberPointTransactions, DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.SubToMain, "memberpointtrans"));


            tables.Add(new Table(Language.SyncUser, DatabaseIdSource.Wid, "lastmodifieddate", SyncType.All, "user"));
            tables.Add(new Table(Language.SyncBankAccount, DatabaseIdSource.None, "", SyncType.MainToSub, "bankaccount"));
            // Document tables name the column that dates each record, for example orderdate here
            // and receivedate for purchase receipts, instead of lastmodifieddate.
            tables.Add(new Table(Language.SyncPurchaseOrder, DatabaseIdSource.BranchIdAndForBranchColumn, "orderdate", SyncType.All, "purchasehead"));
            tables.Add(new Table(Language.SyncPurchaseReceive, DatabaseIdSource.BranchIdColumn, "receivedate", SyncType.All, "purchasereceivehead"));
            // Payments, collections and price adjustments are the only entries in this list that
            // use MainToSubAndSubToMain.
            tables.Add(new Table(Language.SyncPayment, DatabaseIdSource.BranchIdColumn, "paymentdate", SyncType.MainToSubAndSubToMain, "paymenthead"));
            tables.Add(new Table(Language.SyncPurchaseReturn, DatabaseIdSource.BranchIdAndForBranchColumn, "orderdate", SyncType.SubToMain, "purchasereturnhead"));
            tables.Add(new Table(Language.SyncOtherPayment, DatabaseIdSource.BranchIdColumn, "paymentdate", SyncType.SubToMain, "otherpayment"));
            tables.Add(new Table(Language.SyncDamagedProduct, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "damagehead"));
            // Transaction tables such as sales, sales orders, damages and counters use the branch
            // id column and flow SubToMain only.
            tables.Add(new Table(Language.SyncSales, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "saleshead"));
            tables.Add(new Table(Language.SyncSalesOrder, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "salesorderhead"));

            tables.Add(new Table(Language.SyncCounter, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "counterhead"));
            tables.Add(new Table(Language.SyncCollectionHead, DatabaseIdSource.BranchIdColumn, "collectiondate", SyncType.MainToSubAndSubToMain, "collectionhead"));
            tables.Add(new Table(Language.SyncOtherReceive, DatabaseIdSource.BranchIdColumn, "receivedate", SyncType.SubToMain, "otherreceive"));
            tables.Add(new Table(Language.SyncPOSCashDenomination, DatabaseIdSource.BranchIdColumn, "datecreated", SyncType.SubToMain, "poscashdenomination"));
            // Stock requests and deliveries use the from/to branch id source and sync in all
            // directions.
            tables.Add(new Table(Language.SyncStockRequest, DatabaseIdSource.FromBranchAndToBranchIdColumn, "orderdate", SyncType.All, "requesthead"));
            tables.Add(new Table(Language.SyncStockDelivery, DatabaseIdSource.FromBranchAndToBranchIdColumn, "deliverydate", SyncType.All, "stockdeliveryhead"));
            tables.Add(new Table(Language.SyncProductInventoryAdjustment, DatabaseIdSource.BranchIdColumn, "datecreated", SyncType.SubToMain, "productinventoryadjust"));
            tables.Add(new Table(Language.SyncBankTransaction, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "banktransaction"));
            tables.Add(new Table(Language.SyncProductPrice, DatabaseIdSource.BranchIdColumn, "requestdate", SyncType.MainToSubAndSubToMain, "priceadjust"));

            tables.Add(new Table(Language.SyncPromoQty, DatabaseIdSource.BranchIdAndForBranchIdColumn, "lastmodifieddate", SyncType.All, "promoqty"));
            tables.Add(new Table(Language.SyncPOSPromotion, DatabaseIdSource.BranchIdColumn, "lastmodifieddate", SyncType.SubToMain, "pospromotion"));
            tables.Add(new Table(Language.SyncProductDiscount, DatabaseIdSource.BranchIdAndToBranchIdColumn, "lastmodifieddate", SyncType.All, "productdiscount"));
            tables.Add(new Table(Language.SyncProductBranchInventory, DatabaseIdSource.BranchIdColumn, "", SyncType.All, "productbranchinventory"));
            tables.Add(new Table(Language.SyncProductTransactionSummary, DatabaseIdSource.BranchIdColumn, "date", SyncType.SubToMain, "producttransactionsummary"));


            tables.Add(new Table(Language.SyncBranch, DatabaseIdSource.None, "", SyncType.MainToSub, "branch"));


            // ToArray copies the list into a new array, so the caller gets a snapshot that does
            // not share storage with the local list.
            return tables.ToArray();
        }
    }
}
