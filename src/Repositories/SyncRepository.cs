/*
 * Copies records queued for this installation from a remote MySQL database (the Terminal or Branch
 * held in Database) into the local database, then deletes the served entries from the remote sync
 * or terminalsync queue. Each sync call opens one transaction per side through
 * initializeTransactions and reads a batch of queued wids. It then fetches the matching head and
 * child rows remotely and replaces local copies by inserting fresh rows and deleting older rows
 * whose id is at or below the MAX(id) read before the insert. When the terminal number is 0,
 * insertWidsToSyncTable also queues the same wids locally for other branches or terminals.
 * endTransactions commits local then remote; any exception goes to exceptionHandler, which rolls
 * both sides back and logs, and the call returns 0. Connections, commands, readers and checkpoints
 * live in shared fields, so an instance must run one sync call at a time.
 */
using AutoSync.Entities;
using AutoSync.Helpers;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.Types;

namespace AutoSync.Repositories
{
    /// <summary>
    /// Public sync methods return the number of remote queue rows removed by deleteFromSyncTable,
    /// not the number of records copied. A wid queued several times counts once per queue row, and
    /// any failure in a pass yields 0 for that pass.
    /// </summary>
    public class SyncRepository
    {
        /// <summary>
        /// Name of the step in progress and the last SQL text built. Each helper sets them before
        /// it touches a database, so exceptionHandler can report where a failure happened. The SQL
        /// is only written to the log for a MySqlException.
        /// </summary>
        private string _checkPointMethodLog, _checkPointQueryLog;

        /// <summary>
        /// Local side: connection, transaction, command and reader are replaced on every
        /// initializeTransactions call and then shared by all helper methods during that call.
        /// Inserts, MAX(id) reads, old-row deletes and forwarding to the local queue go through
        /// these.
        /// </summary>
        private MySqlConnection _localSqlConnection;
        private MySqlTransaction _localSqlTransaction;
        private MySqlCommand _localSqlCommand;
        private MySqlDataReader _localSqlDataReader;

        /// <summary>
        /// Remote side, opened for Database: queued wids, source rows and the deletion of served
        /// queue entries all go through these handles.
        /// </summary>
        private MySqlConnection _remoteSqlConnection;
        private MySqlTransaction _remoteSqlTransaction;
        private MySqlCommand _remoteSqlCommand;
        private MySqlDataReader _remoteSqlDataReader;

        /// <summary>
        /// Default number of queued wids taken per pass, so each single pass handles at most 50
        /// head records.
        /// </summary>
        public const int MainTableSyncRate = 50;
        /// <summary>
        /// Upper bound for rows per INSERT statement, rows per DELETE pass and the LIMIT of the wid
        /// fetch.
        /// </summary>
        public const int MaxRowLimit = 500;

        //properties
        public Database Database
        {
            get
            {
                return _database;
            }

            set
            {
                // Assigning the same object again skips the version lookup and the BranchId
                // refresh.
                if (_database == value)
                    return;

                _database = value;
                // A Terminal supplies its BranchId while a Branch supplies its own Wid. For any
                // other Database subtype, DbVersion and BranchId keep their previous values.
                if (Database is Terminal)
                {
                    // DbVersion gates schema-dependent steps: forwarding to the local queue from
                    // 3.0, sales discounts from 3, memos, senior/PWD details and cutoffs from 3.4,
                    // and mobile payments from 4.0.
                    DbVersion = DatabaseRepository.GetDatabaseVersion(Database);
					BranchId = ((Terminal)_database).BranchId;
                }
                else if (Database is Branch)
                {
                    DbVersion = DatabaseRepository.GetDatabaseVersion(Database);
                    BranchId = ((Branch)_database).Wid;
                }
            }
        }

        /// <summary>
        /// Backing field for Database. The setter compares against it before deriving DbVersion and
        /// BranchId.
        /// </summary>
        private Database _database;

		/// <summary>
		/// Branch id of the remote database as derived in the Database setter. Several rules
		/// compare it with 10, the same value insertWidsToSyncTable assigns to centralBranchId.
		/// </summary>
		public int BranchId { get; private set; }

		public decimal DbVersion { get; set; }

        //constructors
        public SyncRepository()
        {
            _checkPointMethodLog = "";
        }

        //public methods
        public long GetWidCountToSync(AutoSync.Entities.Table table)
        {
            try
            {
                // Both transactions are opened only to read counts. endTransactions then commits
                // them with nothing changed.
                initializeTransactions();
                _checkPointMethodLog = "GetWidCountToSync `" + table.TableName + "`";

                string branchTable, branchClause;

                // Chooses the remote queue addressed to this installation. A branch reading a
                // terminal, or a terminal reading a branch, uses terminalsync rows for our
                // terminal number. A branch reading a branch uses sync rows for our branch id.
                if ((UserSettings.Instance.TerminalNumber == 0 && Database is Terminal) ||
                    (UserSettings.Instance.TerminalNumber != 0 && Database is Branch))
                {
                    branchTable = "terminalsync";
                    branchClause = " AND `terminalno` = " + UserSettings.Instance.TerminalNumber;
                }
                else if (UserSettings.Instance.TerminalNumber == 0 && Database is Branch)
                {
                    branchTable = "sync";
                    branchClause = " AND `branchid` = " + UserSettings.Instance.BranchId;
                }
                else
                {
                    // The remaining pairing, a terminal reading a terminal, is rejected here; the
                    // catch below logs it and the method reports 0 pending.
                    throw new Exception();
                }

                _remoteSqlCommand.CommandText = @"
                    SELECT
                        COUNT(DISTINCT `wid`)
                    FROM
                        `" + branchTable + @"`
                    WHERE
                        `tablename` = '" + table.TableName + @"'
                            " + branchClause;
                _checkPointQueryLog = _remoteSqlCommand.CommandText;

                // COUNT(DISTINCT) comes back from MySQL as BIGINT, which unboxes directly to long.
                var wids = (long)_remoteSqlCommand.ExecuteScalar();
                // The _posd twin is queued under its own table name, so its distinct wids are
                // counted separately and added. For example, 12 plain wids plus 3 _posd wids give
                // 15.
                if (table.HasPosd)
                {
                    _remoteSqlCommand.CommandText = @"
                        SELECT
                            COUNT(DISTINCT `wid`)
                        FROM
                            `" + branchTable + @"`
                        WHERE
                            `tablename` = '" + table.TableName + @"_posd'
                                " + branchClause;
                    _checkPointQueryLog = _remoteSqlCommand.CommandText;
                    wids += (long)_remoteSqlCommand.ExecuteScalar();
                }

                endTransactions();
                return wids;
            }
            catch (Exception e)
            {
                // Failures are logged under the label GetWidsToSync and reported as zero pending
                // rows.
                exceptionHandler("GetWidsToSync", e);
                return 0;
            }
        }

        public long SyncCollection(AutoSync.Entities.Table table)
        {
            // Only HasPosd is read from the table, because the collection tables are fixed names
            // inside the private overload. The _posd pass runs in its own transaction, so a
            // failure there returns 0 for that pass without undoing the plain pass.
            var count = SyncCollection(false);
            if (table.HasPosd)
                count += SyncCollection(true);

            return count;
        }

        public long SyncDouble(AutoSync.Entities.Table table, string detailTableName, string linkColumnName)
        {
            // Runs the plain head/detail pair and, when the table has a _posd twin, the suffixed
            // pair in a separate transaction. The two pass counts are added together.
            var count = SyncDouble(table.TableName, detailTableName, linkColumnName, false);
            if (table.HasPosd)
                count += SyncDouble(table.TableName, detailTableName, linkColumnName, true);

            return count;
        }

        public long SyncSingle(AutoSync.Entities.Table table)
        {
            // Same two-pass pattern for tables synced on their own; the _posd pass is independent
            // of the plain one.
            var count = SyncSingle(table.TableName, false);
            if (table.HasPosd)
                count += SyncSingle(table.TableName, true);

            return count;
        }

        //private methods
        private long SyncCollection(bool isPosd)
        {
            try
            {
                initializeTransactions();
                // Only the head, detail, sales, check and card tables receive the _posd suffix.
                // The gift, gift-payment and mobile tables are used only in the plain pass.
                string localHeadTableName = "collectionhead",
                    localDetailTableName = "collectiondetail",
                    localSalesTableName = "collectionsales",
                    localCheckTableName = "receivecheck",
                    localCardTableName = "poscardpayment",
                    localGiftTableName = "posgiftcheque",
                    localGiftPaymentTableName = "posgiftchequepayment",
                    localMobileTableName = "posmobilepayments";

                if (isPosd)
                {
                    localHeadTableName += "_posd";
                    localDetailTableName += "_posd";
                    localSalesTableName += "_posd";
                    localCheckTableName += "_posd";
                    localCardTableName += "_posd";
                }

                // Every MAX(id) is read before any insert. Rows inserted in this call therefore
                // get larger ids and survive the id-bounded deletes that follow.
                var lastLocalHeadId = getLastId(localHeadTableName);
                var lastLocalDetailId = getLastId(localDetailTableName);
                var lastLocalSalesId = getLastId(localSalesTableName);
                var lastLocalCheckId = getLastId(localCheckTableName);
                var lastLocalCardId = getLastId(localCardTableName);
                // In the _posd pass these stay 0 because the gift tables are neither read nor
                // cleaned.
                var lastGiftId = isPosd ? 0 : getLastId(localGiftTableName);
                var lastGPId = isPosd ? 0 : getLastId(localGiftPaymentTableName);

                // Fetches up to 50 collection head wids. An empty list turns every fetch into
                // WHERE false, every insert and delete into a no-op, and makes the method return
                // 0.
                var wids = getWidsFromSyncTable(localHeadTableName);
                var headData = getDataByWids(localHeadTableName, wids);
                // Detail lines and sales lines hang off the head through headid, which holds the
                // head's wid.
                var detailData = getDataByColumns(localDetailTableName, new KeyValuePair<string, List<string>>("headid", wids));
                var salesData = getDataByColumns(localSalesTableName, new KeyValuePair<string, List<string>>("headid", wids));

                var detailWids = convertDataTableColumnToList(detailData, "wid");
                // Received checks are linked to a collection detail wid through referenceno, with
                // reference = 1 marking that kind of link.
                var checkData = getDataByColumns(localCheckTableName, new KeyValuePair<string, List<string>>("referenceno", detailWids),
                     new KeyValuePair<string, List<string>>("reference", new List<string> { "1" }));

                // Card payments are linked to detail wids through collectiondetailid.
                var cardData = getDataByColumns(localCardTableName, new KeyValuePair<string, List<string>>("collectiondetailid", detailWids));

                // An empty DataTable stands in for the _posd pass so the unconditional inserts
                // below simply return 0.
                var giftData = isPosd ? new DataTable() : getDataByColumns(localGiftTableName, new KeyValuePair<string, List<string>>("collectiondetailid", detailWids));
                var giftPaymentData = isPosd ? new DataTable() : getDataByColumns(localGiftPaymentTableName, new KeyValuePair<string, List<string>>("collectiondetailid", detailWids));

                // Parent rows are inserted before their children. The old copies are removed
                // afterwards in the reverse order, children first and head last.
                insertDataTable(headData);
                insertDataTable(detailData);
                insertDataTable(salesData);
                insertDataTable(checkData);
                insertDataTable(cardData);
                insertDataTable(giftData);
                insertDataTable(giftPaymentData);

                // Mobile payments exist from schema 4.0 and only for the plain pass.
                // lastLocalMobileId is still read before their insert, so the same id bound holds.
                if (DbVersion >= 4.0M)
                {
                    var lastLocalMobileId = isPosd ? 0 : getLastId(localMobileTableName);
                    var mobileData = isPosd ? new DataTable() : getDataByColumns(localMobileTableName, new KeyValuePair<string, List<string>>("detailid", detailWids));
                    insertDataTable(mobileData);

                    if (!isPosd)
                    {
                        deleteOldDataByColumns(localMobileTableName, lastLocalMobileId, new[] { "detailid" },
                            detailWids.Select(x => new[] { x }).ToArray());
                    }
                }

                // Old gift payments and gift cheques are matched by detail wid, with one
                // single-column condition per wid.
                if (!isPosd)
                {
                    deleteOldDataByColumns(localGiftPaymentTableName, lastGPId, new[] { "collectiondetailid" },
                                            detailWids.Select(x => new[] { x }).ToArray());

                    deleteOldDataByColumns(localGiftTableName, lastGiftId, new[] { "collectiondetailid" },
                                            detailWids.Select(x => new[] { x }).ToArray());
                }

                deleteOldDataByColumns(localCardTableName, lastLocalCardId, new[] { "collectiondetailid" },
                                            detailWids.Select(x => new [] { x }).ToArray());

                // Old checks are matched on both columns. For example, detail wid 88 gives
                // referenceno = '88' AND reference = '1'.
                deleteOldDataByColumns(localCheckTableName, lastLocalCheckId, new[] { "referenceno", "reference" },
                   detailWids.Select(x => new[] { x, "1" }).ToArray());

                deleteOldDataByColumns(localSalesTableName, lastLocalSalesId, new[] { "headid" },
                                            wids.Select(x => new[] { x }).ToArray());

                deleteOldDataByColumns(localDetailTableName, lastLocalDetailId, new[] { "headid" },
                                                                            wids.Select(x => new[] { x }).ToArray());

                // Removes local heads whose id is at or below lastLocalHeadId and whose wid is in
                // this batch, which leaves the copies just inserted.
                deleteOldDataByWids(localHeadTableName, lastLocalHeadId, wids);

                // Forwards the batch into this installation's own queue before the remote entries
                // are cleared, inside the same local transaction.
                insertWidsToSyncTable(localHeadTableName, wids);

                // The returned count is the number of remote queue rows removed for these head
                // wids.
                var count = deleteFromSyncTable(localHeadTableName, wids);
                endTransactions();
                return count;
            }
            catch (Exception e)
            {
                exceptionHandler("SyncCollection", e);
                return 0;
            }
        }

		/// <summary>
		/// Syncs a head table with one detail table linked by linkColumnName. Tables such as
		/// product, stockdeliveryhead, saleshead, otherpayment and otherreceive get special
		/// filtering, ordering and cleanup rules.
		/// </summary>
		private long SyncDouble(string headTableName, string detailTableName, string linkColumnName, bool isPosd)
        {
            try
            {
            	// The unsuffixed name selects the table-specific rules below, while headTableName
            	// and detailTableName may carry _posd.
            	var origHeadTableName = headTableName;
                if (isPosd)
                {
                    headTableName += "_posd";
                    detailTableName += "_posd";
                }

                initializeTransactions();

                var outletIds = new List<string>();
                // When the remote has branch id 10, is a Branch, outlet product sync is on and
                // product sync mode is Branch, this collects the wids of branches flagged
                // IsRemote. Their product detail rows are kept and replaced alongside branch 10's.
                if (BranchId == 10 && Database is Branch && UserSettings.Instance.SyncOutletProducts && UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch)
                {
                    outletIds = BranchRepository.GetAll().Where(x => x.IsRemote).Select(x => x.Wid.ToString()).ToList();
                }

                // Takes at most 50 head wids per pass.
                var wids = getWidsFromSyncTable(headTableName, MainTableSyncRate);
                // Keeps the full fetched list. wids may later be replaced by a filtered list for
                // stock deliveries, but every fetched queue entry is still cleared at the end.
                var syncedWids = wids;
                if (wids.Equals(""))
                    return 0;
                var headData = getDataByWids(headTableName, wids);
                // Stock deliveries are filtered first by the remote branch, then by which side
                // modified the record last.
                if (origHeadTableName.Equals("stockdeliveryhead"))
                {
                    var branch = Database as Branch;
                    // Treats the remote as a Branch. Its Wid is the id a delivery must come from
                    // or go to in order to be kept.
                    var remoteBranchId = branch.Wid;

                    // Only deliveries that the remote branch sends or receives are kept.
                    // Loaded into an empty copy, since CopyToDataTable() throws when none match.
                    var newHeadData = headData.Clone();
                    headData.AsEnumerable().Where(
                            r => r.Field<int>("frombranchid") == remoteBranchId || r.Field<int>("tobranchid") == remoteBranchId)
                        .CopyToDataTable(newHeadData, LoadOption.OverwriteChanges);
                    // wids becomes a new list holding only the kept deliveries, which leaves
                    // syncedWids intact.
                    wids = newHeadData.AsEnumerable().Select(x => x.Field<long>("wid").ToString()).ToList();
                        
                    // Reads the local copies of the kept deliveries so modification times can be
                    // compared.
                    var localHeadData = getLocalDataByColumns(headTableName, new KeyValuePair<string, List<string>>("wid", wids));
                    if (localHeadData.Rows.Count > 0)
                    {
                        var localWids = localHeadData.AsEnumerable().Select(row => row.Field<long>("wid").ToString()).ToList();
                        // This table is never empty here, because every local row was selected by
                        // a wid taken from newHeadData.
                        var matchedHeadData = newHeadData.Rows.Cast<DataRow>().Where(r => localWids.Contains(r.Field<long>("wid").ToString()))
                            .CopyToDataTable();

                        foreach (var pair in (localHeadData.AsEnumerable().Join(matchedHeadData.AsEnumerable(), dt1Rows => dt1Rows.Field<long>("wid"),
                            dt2Rows => dt2Rows.Field<long>("wid"), (dt1Rows, dt2Rows) => new { dt1Rows, dt2Rows })).ToList())
                        {
                            DateTime incomingDate;
                            DateTime localDate;
                            // A date that fails to parse stays DateTime.MinValue. An unparsable
                            // local date therefore never wins, and an unparsable incoming date
                            // loses to any valid local one.
                            DateTime.TryParse(pair.dt1Rows["lastmodifieddate"].ToString(), out localDate);
                            DateTime.TryParse(pair.dt2Rows["lastmodifieddate"].ToString(), out incomingDate);
                            // The local copy wins only when it is strictly newer. Local at 10:05
                            // against incoming at 10:00 drops the incoming delivery from both wids
                            // and newHeadData; equal times keep the incoming one.
                            if (localDate > incomingDate)
                            {
                                wids.Remove(pair.dt1Rows["wid"].ToString());
                                var dataRow = newHeadData.AsEnumerable().FirstOrDefault(x => x.Field<long>("wid") == pair.dt2Rows.Field<long>("wid"));
                                newHeadData.Rows.Remove(dataRow);
                            }
                        }   
                    }

                    // The filtered copy replaces headData and is named after the unsuffixed table,
                    // because insertDataTable writes to the DataTable's TableName.
                    headData = newHeadData;
                    headData.TableName = origHeadTableName;
                }

           
                DataTable detailData;
                // Detail rows of other payments and receipts are limited to reference = 2. The
                // same pair of columns is used later when their old copies are deleted.
                if (origHeadTableName.Equals("otherpayment") || origHeadTableName.Equals("otherreceive"))
                {
                    detailData = getDataByColumns(detailTableName, new KeyValuePair<string, List<string>>(linkColumnName, wids), new KeyValuePair<string, List<string>>("reference", new List<string> { "2" }));
                }
                else if (origHeadTableName.Equals("stockdeliveryhead"))
                {
                    // Uses the filtered wids, so details of dropped deliveries are neither fetched
                    // nor replaced.
                    detailData = getDataByColumns(detailTableName, new KeyValuePair<string, List<string>>(linkColumnName, wids));
                }
                else if (origHeadTableName.Equals("product") && UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch && Database is Branch && BranchId == 10)
                {
                    var preferredBranchIds = new string[0];
                    var dataTable = new DataTable();
                    // Reads the local product rows for this batch, which shows which products
                    // already exist locally. The header table name is not wrapped in backticks
                    // here.
                    _localSqlCommand.CommandText = @"
                        SELECT
                            *
                        FROM
                            " + headTableName + @"
                        WHERE
                            `wid` IN (" + stringListToCommaSeparatedValues(wids) + ")";
                    _localSqlDataReader = _localSqlCommand.ExecuteReader();
                    dataTable.Load(_localSqlDataReader);
                    _localSqlDataReader.Close();

                    // Holds the wids of products already present locally. The loop below compares
                    // each detail row's link column against these.
                    preferredBranchIds = dataTable.AsEnumerable().Select(x => x["wid"].ToString()).ToArray();

                    detailData = getDataByColumns(detailTableName, new KeyValuePair<string, List<string>>(linkColumnName, wids));
                    // The index advances only when a row is kept, because Rows.Remove shifts later
                    // rows down. For a product already local, only rows of branch 10 or an outlet
                    // survive: branch ids 10, 3 and 7 with outletIds [7] keep 10 and 7 and drop 3.
                    // Products not yet local keep every detail row.
                    for (int i = 0; i < detailData.Rows.Count;)
                    {
                        var row = detailData.Rows[i];

                        if (preferredBranchIds.Contains(row[linkColumnName].ToString()))
                        {
                            if (!(BranchId.ToString().Equals(row["branchid"].ToString()) || outletIds.Contains(row["branchid"].ToString())))
                            {
                                detailData.Rows.Remove(row);
                                continue;
                            }
                        }
                        ++i;
                    }
                }
                else
                {
                    // In superadmin mode, on a terminal, or in branch product mode reading a
                    // Branch, only the detail rows carrying the remote's own branch id are taken.
                    if (origHeadTableName.Equals("product") && (UserSettings.Instance.SuperadminMode || UserSettings.Instance.TerminalNumber != 0 || (UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch && Database is Branch)))
                    {
                        detailData = getDataByColumns(detailTableName, new KeyValuePair<string, List<string>>(linkColumnName, wids), new KeyValuePair<string, List<string>>("branchid", new List<string>{BranchId.ToString()}));
                    }
                    else
                    {
                        detailData = getDataByColumns(detailTableName, new KeyValuePair<string, List<string>>(linkColumnName, wids));
                    }
                    
                }

                // These stay empty unless the sales block fills them, so their later inserts
                // return 0.
                var saleheadDiscountsData = new DataTable();
                var salesdetailDiscountsData = new DataTable();
                var salesmemoData = new DataTable();
                var seniorpwdDetailsData = new DataTable();
                var transactioncutoffsData = new DataTable();

                const string localSaleheadDiscountsTableName = "salesheaddiscounts",
                    localSalesdetailDiscountsTableName = "salesdetaildiscounts",
                    localSalesmemoTableName = "salesdetailmemo",
                    localSeniorDetailreceiptTableName = "seniorpwd_details",
                    localTransactioncutoffTableName = "transactioncutoffs";
                var detailWids = new List<string>();

                // Sales discounts, memos, senior/PWD details and cutoffs exist only from schema 3
                // (and 3.4 for the last three). They are never synced for _posd tables. detailWids
                // holds the detail wids they hang off.
                if (!isPosd && origHeadTableName.Equals("saleshead") && DbVersion >= 3)
                {
                    detailWids = convertDataTableColumnToList(detailData, "wid");
                    saleheadDiscountsData = getDataByColumns(localSaleheadDiscountsTableName, new KeyValuePair<string, List<string>>("salesheadwid", wids));
                    salesdetailDiscountsData = getDataByColumns(localSalesdetailDiscountsTableName, new KeyValuePair<string, List<string>>("salesdetailwid", detailWids));
                    if (DbVersion >= 3.4M)
                    {
                        seniorpwdDetailsData = getDataByColumns(localSeniorDetailreceiptTableName, new KeyValuePair<string, List<string>>("salesheadwid", wids));
                        transactioncutoffsData = getDataByColumns(localTransactioncutoffTableName, new KeyValuePair<string, List<string>>("salesheadwid", wids));
                        salesmemoData = getDataByColumns(localSalesmemoTableName, new KeyValuePair<string, List<string>>("salesdetailwid", detailWids));
                    }
                }

                // Read before any insert so that the id-bounded deletes below spare the rows this
                // call adds.
                var lastHeadId = getLastId(headTableName);
                var lastDetailId = getLastId(detailTableName);

                // These stay 0 unless the sales block runs, and they are only used under the same
                // conditions.
                var lastSaleheadDiscountId = 0L;
                var lastSalesdetailDiscountId = 0L;
                var lastTransactioncutoffsId = 0L;
                var lastSeniorpwdDetailsId = 0L;
                var lastSalesmemoId = 0L;

                if (!isPosd && origHeadTableName.Equals("saleshead") && DbVersion >= 3)
                {
                    lastSaleheadDiscountId = getLastId(localSaleheadDiscountsTableName);
                    lastSalesdetailDiscountId = getLastId(localSalesdetailDiscountsTableName);

                    if (DbVersion >= 3.4M)
                    {
                        lastTransactioncutoffsId = getLastId(localTransactioncutoffTableName);
                        lastSeniorpwdDetailsId = getLastId(localSeniorDetailreceiptTableName);
                        lastSalesmemoId = getLastId(localSalesmemoTableName);
                    }
                }

                // Product heads are not written when this installation (terminal number 0) reads a
                // Branch other than 10 outside superadmin mode, although their detail rows still
                // are. Stock deliveries insert their details here and their heads only later.
                if (!(origHeadTableName.Equals("product") && !UserSettings.Instance.SuperadminMode && UserSettings.Instance.TerminalNumber == 0 && Database is Branch && BranchId != 10))
                {
                    if (origHeadTableName.Equals("stockdeliveryhead"))
                    {
                        insertDataTable(detailData);
                    }
                    else
                    {
                        insertDataTable(headData);
                    }
                }

                // Stock deliveries replace their old details immediately after inserting the new
                // ones. Every other table inserts its details here and deletes the old ones
                // further down.
                if (origHeadTableName.Equals("stockdeliveryhead"))
                {
                    deleteOldDataByColumns(detailTableName, lastDetailId, new[] { linkColumnName }, wids.Select(x => new[] { x }).ToArray());
                }
                else
                {
                    insertDataTable(detailData);
                }
                
                // Sales extras go in after the head and detail rows, under the same version gates
                // that filled them.
                if (!isPosd && origHeadTableName.Equals("saleshead") && DbVersion >= 3)
                {
                    insertDataTable(saleheadDiscountsData);
                    insertDataTable(salesdetailDiscountsData);

                    if (DbVersion >= 3.4M)
                    {
                        insertDataTable(salesmemoData);
                        insertDataTable(seniorpwdDetailsData);
                        insertDataTable(transactioncutoffsData);
                    }
                }

                // Old discount, cutoff, senior/PWD and memo rows are matched on the same head or
                // detail wid they were fetched by, each bounded by its own pre-insert MAX(id).
                if (!isPosd && origHeadTableName.Equals("saleshead") && DbVersion >= 3)
                {
                    deleteOldDataByColumns(localSaleheadDiscountsTableName, lastSaleheadDiscountId,
                                        new[] { "salesheadwid" }, wids.Select(x => new[] { x }).ToArray());

                    deleteOldDataByColumns(localSalesdetailDiscountsTableName, lastSalesdetailDiscountId,
                                        new[] { "salesdetailwid" }, detailWids.Select(x => new[] { x }).ToArray());

                    if (DbVersion >= 3.4M)
                    {
                        deleteOldDataByColumns(localTransactioncutoffTableName, lastTransactioncutoffsId,
                                            new[] { "salesheadwid" }, wids.Select(x => new[] { x }).ToArray());

                        deleteOldDataByColumns(localSeniorDetailreceiptTableName, lastSeniorpwdDetailsId,
                                            new[] { "salesheadwid" }, wids.Select(x => new[] { x }).ToArray());

                        deleteOldDataByColumns(localSalesmemoTableName, lastSalesmemoId,
                                            new[] { "salesdetailwid" }, detailWids.Select(x => new[] { x }).ToArray());
                    }
                }

                if (origHeadTableName.Equals("otherpayment") || origHeadTableName.Equals("otherreceive"))
                {
                    // Old details are matched on reference and the head link together. For
                    // example, head 41 gives reference = '2' AND the link column = '41'.
                    deleteOldDataByColumns(detailTableName, lastDetailId, new[] { "reference", linkColumnName }, wids.Select(x => new[] { "2", x }).ToArray());
                }
                else if (origHeadTableName.Equals("product") && (UserSettings.Instance.SuperadminMode || UserSettings.Instance.TerminalNumber != 0 || (UserSettings.Instance.ProductSyncMode == ProductSyncMode.Branch && Database is Branch)))
                {
                    // The remote's own branch id joins the outlet ids, and old details are deleted
                    // once per branch. With BranchId 10 and outletIds [7], rows for branches 7 and
                    // 10 are replaced while other branches' rows stay. When outletIds is empty,
                    // only the remote's branch is cleaned.
                    outletIds.Add(BranchId.ToString());
                    foreach (var wid in outletIds)
                    {
                        deleteOldDataByColumns(detailTableName, lastDetailId, new[] { linkColumnName, "branchid" }, wids.Select(x => new[] { x, wid }).ToArray());
                    }
                }
                else
                {
                    // Stock delivery heads are inserted only now, after their details were
                    // replaced.
                    if (origHeadTableName.Equals("stockdeliveryhead"))
                    {
                        insertDataTable(headData);
                    }
                    else
                    {
                        deleteOldDataByColumns(detailTableName, lastDetailId, new[] { linkColumnName }, wids.Select(x => new[] { x }).ToArray());
                    }
                }

                // Old head rows are removed under the same rule that allowed the insert, so
                // product heads that were skipped keep their local copies.
                if (!(origHeadTableName.Equals("product") && !UserSettings.Instance.SuperadminMode && UserSettings.Instance.TerminalNumber == 0 && Database is Branch && BranchId != 10))
                {
                    if(origHeadTableName.Equals("stockdeliveryhead"))
                    {
                        deleteOldDataByWids(headTableName, lastHeadId, wids);
                    }
                    else
                    {
                        deleteOldDataByWids(headTableName, lastHeadId, wids);
                    }
                }

                // Queues the possibly filtered wids onward, so deliveries dropped above are not
                // forwarded.
                insertWidsToSyncTable(headTableName, wids);

                // Clears every fetched queue entry, including deliveries dropped by the filters,
                // so they are not fetched again.
                var count = deleteFromSyncTable(headTableName, syncedWids);
                endTransactions();
                return count;
            }
            catch (Exception e)
            {
                exceptionHandler("SyncDouble", e);
                return 0;
            }
        }

        /// <summary>
        /// Syncs a table that has no detail table. For most tables the old copies are replaced by
        /// wid; a few use other keys or an upsert.
        /// </summary>
        private long SyncSingle(string tableName, bool isPosd)
        {
            try
            {
            	// The unsuffixed name selects the key rules in the switches below.
            	var originalTableName = tableName;
                if (isPosd)
                {
                    tableName += "_posd";
                }

                initializeTransactions();

                // Takes at most 50 queued keys per pass.
                var wids = getWidsFromSyncTable(tableName, MainTableSyncRate);
                if (wids.Equals(""))
                    return 0;
                DataTable data;

                // Chooses the column the queued values are matched on. Branch inventory uses
                // productid plus the remote branch; summaries and XYZ reads use id; receipt
                // settings use terminalno plus branch; terminals use terminalno; all others use
                // wid.
                switch (originalTableName)
                {
                    case "productbranchinventory":
                        data = getDataByColumns(tableName, new KeyValuePair<string, List<string>>("productid", wids),
                            new KeyValuePair<string, List<string>>("branchid", new List<string> { BranchId.ToString() }));
                        break;
                    case "producttransactionsummary":
                    case "posxyzread":
                        data = getDataByColumns(tableName, new KeyValuePair<string, List<string>>("id", wids));
                        break;
                    case "posreceiptsettings":
                        data = getDataByColumns(tableName, new KeyValuePair<string, List<string>>("terminalno", wids),
                            new KeyValuePair<string, List<string>>("branchid", new List<string> { BranchId.ToString() }));
                        break;
                    case "terminal":
                        data = getDataByColumns(tableName,
                            new KeyValuePair<string, List<string>>("terminalno", wids));
                        break;
                    default:
                        data = getDataByWids(tableName, wids);
                        break;
                }

                // Upsert tables need no MAX(id) because they are never cleaned up by id. This
                // check uses the suffixed name, so their _posd variants still read one.
                var lastID = 0L;
                if (tableName.Equals("productbranchinventory") || tableName.Equals("posreceiptsettings") || tableName.Equals("terminal"))
                {
                    lastID = -1;
                }
                else
                {
                    lastID = getLastId(tableName);
                }

                switch (originalTableName)
                {
                    case "posreceiptsettings":
                    case "productbranchinventory":
                    case "terminal":
                        // These tables are written with ON DUPLICATE KEY UPDATE. An existing row
                        // with the same key is overwritten in place instead of being deleted
                        // afterwards.
                        insertDataTable(data, true);
                        break;
                    default:
                        insertDataTable(data);
                        break;
                }

                switch (originalTableName)
                {
                    case "posreceiptsettings":
                    case "productbranchinventory":
                    case "terminal":
                        break;
                    // Old summaries are matched by product, calendar day and branch rather than by
                    // id. For example, a row for product 42 at branch 3 yields the key ['42', its
                    // day as yyyy-MM-dd, '3'].
                    case "producttransactionsummary":
                        var uniquePTSData = new List<string[]>();
                        foreach (DataRow row in data.Rows)
                        {
                            DateTime date;
                            // An unparsable date falls back to default(DateTime), so its key uses
                            // the earliest representable day.
                            if (!DateTime.TryParse(row["date"].ToString(), out date))
                                date = new DateTime();

                            uniquePTSData.Add(new[] { row["productid"].ToString(), date.Date.ToString("yyyy-MM-dd"), row["branchid"].ToString()});
                        }
                        deleteOldDataByColumns(tableName, lastID, new[] { "productid", "date", "branchid" },
                            uniquePTSData.ToArray());
                        break;
                    case "posxyzread":
                        var uniqueXYZData = new List<string[]>();
                        foreach (DataRow row in data.Rows)
                        {
                            DateTime date;
                            if (!DateTime.TryParse(row["date"].ToString(), out date))
                                date = new DateTime();

                            uniqueXYZData.Add(new[] { row["terminalno"].ToString(), row["readtype"].ToString(), date.Date.ToString("yyyy-MM-dd"), row["branchid"].ToString() });
                        }
                        // DATE(date) works because column names are placed into the WHERE clause
                        // unquoted, so the stored timestamp's day is compared with the yyyy-MM-dd
                        // text.
                        deleteOldDataByColumns(tableName, lastID, new[] { "terminalno", "readtype", "DATE(date)", "branchid" },
                            uniqueXYZData.ToArray());
                        break;
                    default:
                        deleteOldDataByWids(tableName, lastID, wids);
                        break;
                }

                // Forwards the same queued values that were used as keys above.
                insertWidsToSyncTable(tableName, wids);

                var count = deleteFromSyncTable(tableName, wids);
                endTransactions();
                return count;
            }
            catch (Exception e)
            {
                exceptionHandler("SyncSingle", e);
                return 0;
            }
        }

        public long SyncPayment()
        {
            try
            {
                initializeTransactions();
                // Payment sync has no _posd pass and always works on these four tables.
                const string localHeadTableName = "paymenthead",
                    localDetailTableName = "paymentdetail",
                    localDrTableName = "paymentdr",
                    localCheckTableName = "issuecheck";

                var lastLocalHeadId = getLastId(localHeadTableName);
                var lastLocalDetailId = getLastId(localDetailTableName);
                var lastLocalDrId = getLastId(localDrTableName);
                var lastLocalCheckId = getLastId(localCheckTableName);

                // The one-argument overload takes at most 50 head wids. An empty list makes every
                // later step a no-op and the method return 0.
                var headWids = getWidsFromSyncTable(localHeadTableName);
                var headData = getDataByWids(localHeadTableName, headWids);
                var detailData = getDataByColumns(localDetailTableName,
                                        new KeyValuePair<string, List<string>>("headid", headWids));
                var drData = getDataByColumns(localDrTableName,
                                        new KeyValuePair<string, List<string>>("headid", headWids));

                var detailWids = convertDataTableColumnToList(detailData, "wid");
                // Issued checks are tied to payment detail wids through referenceno, with
                // reference = 1.
                var checkData = getDataByColumns(localCheckTableName,
                    new KeyValuePair<string, List<string>>("referenceno", detailWids),
                    new KeyValuePair<string, List<string>>("reference", new List<string> { "1" }));

                insertDataTable(headData);
                insertDataTable(detailData);
                insertDataTable(drData);
                insertDataTable(checkData);

                // Old rows are removed children first: checks, then DR rows, then details, then
                // heads. Each delete is bounded by the MAX(id) read before the inserts.
                deleteOldDataByColumns(localCheckTableName, lastLocalCheckId, new[] { "referenceno", "reference" },
                        detailWids.Select(x => new[] { x, "1" }).ToArray());

                deleteOldDataByColumns(localDrTableName, lastLocalDrId,
                                    new[] { "headid" }, headWids.Select(x => new[] { x }).ToArray());

                deleteOldDataByColumns(localDetailTableName, lastLocalDetailId,
                                    new[] { "headid" }, headWids.Select(x => new[] { x }).ToArray());

                deleteOldDataByWids(localHeadTableName, lastLocalHeadId, headWids);

                insertWidsToSyncTable(localHeadTableName, headWids);

                var count = deleteFromSyncTable(localHeadTableName, headWids);

                endTransactions();
                return count;
            }
            catch (Exception e)
            {
                exceptionHandler("SyncPayment", e);
                return 0;
            }
        }

        public long SyncUser()
        {
            try
            {
                initializeTransactions();
                const string localTableName = "user",
                            localPermTableName = "userpermission",
                            localBranchTable = "userbranch",
                            column = "userid";

                // Takes at most 50 user wids per pass.
                var wids = getWidsFromSyncTable(localTableName, MainTableSyncRate);
                if (wids.Equals(""))
                    return 0;
                var userData = getDataByWids(localTableName, wids);
                // Permissions and branch assignments are keyed by userid, which holds the user's
                // wid.
                var userpermData = getDataByColumns(localPermTableName, new KeyValuePair<string, List<string>>(column, wids));
                var userbranchData = getDataByColumns(localBranchTable, new KeyValuePair<string, List<string>>(column, wids));

                var lastUserId = getLastId(localTableName);
                var lastUserpermId = getLastId(localPermTableName);
                var lastUserbranchId = getLastId(localBranchTable);

                insertDataTable(userData);
                insertDataTable(userpermData);
                insertDataTable(userbranchData);

                deleteOldDataByColumns(localBranchTable, lastUserbranchId, new[] { column }, wids.Select(x => new[] { x }).ToArray());

                deleteOldDataByColumns(localPermTableName, lastUserpermId, new[] { column }, wids.Select(x => new[] { x }).ToArray());

                // The user rows are cleaned last, after both child tables.
                deleteOldDataByWids(localTableName, lastUserId, wids);

                insertWidsToSyncTable(localTableName, wids);

                var count = deleteFromSyncTable(localTableName, wids);
                endTransactions();
                return count;
            }
            catch (Exception e)
            {
                // Failures here are logged under the SyncDouble label.
                exceptionHandler("SyncDouble", e);
                return 0;
            }
        }

        /// <summary>
        /// Each value goes through ToString, so a DBNull becomes an empty string in the list.
        /// </summary>
        private List<string> convertDataTableColumnToList(DataTable table, string columnName)
        {
            _checkPointMethodLog = "convertDataTableColumnToWids `" + table.TableName + "`";
            var result = new List<string>();
            foreach (DataRow dataRow in table.Rows)
            {
                result.Add(dataRow[columnName].ToString());
            }
            return result;
        }

        /// <summary>
        /// Deletes local rows of tableName that match any one key row of whereArgs on all of the
        /// where columns. Rows with id above lastId, such as those just inserted, are kept. Returns
        /// the total number of rows deleted.
        /// </summary>
        private long deleteOldDataByColumns(string tableName, long lastId, string[] where, string[][] whereArgs)
        {
            _checkPointMethodLog = "deleteOldDataByColumns `" + tableName + "`";

            var rowsAffected = 0;
            long totalRowsAffected = 0;
            var clause = "";

            // Nothing is deleted when there are no columns, no key rows, or a key row whose length
            // differs from where. An empty batch therefore leaves the table untouched.
            if (where.Count() == 0 || whereArgs.Count() == 0 || whereArgs.Count(x => x.Count() != where.Count()) != 0)
                return 0;

            // For where [referenceno, reference] and keys [5,1] and [6,1], each pass builds
            // "referenceno = '5' AND reference = '1'" after Substring(5) drops the leading " AND
            // ". The clause grows to ") OR (r1) OR (r2", and Substring(5) plus ")" gives "(r1) OR
            // (r2)".
            for (var i = 0; i < whereArgs.Count(); i++)
            {
                var rowClause = "";
                for (var j = 0; j < where.Count(); j++)
                {
                    // Values are escaped and quoted, while column names go in as written, so an
                    // expression such as DATE(date) can act as a column.
                    rowClause += " AND " + where[j] + " = '" + MySqlHelper.EscapeString(whereArgs[i][j] ?? "") + "'";
                }
                clause += ") OR (" + rowClause.Substring(5);
            }
            clause = clause.Substring(5) + ")";

            // With lastId 120 the statement becomes DELETE ... WHERE `id` <= 120 AND ((r1) OR
            // (r2)) LIMIT 500.
            _localSqlCommand.CommandText = @"
                DELETE FROM
                    `" + tableName + @"`
                WHERE
                    " + (lastId != -1 ? "`id` <= " + lastId + " AND (" + clause : clause) + @"
                )
                LIMIT " + MaxRowLimit;
            _checkPointQueryLog = _localSqlCommand.CommandText;
            // LIMIT caps each DELETE at MaxRowLimit rows, so the statement is repeated until a
            // pass removes nothing; every pass is counted.
            while ((rowsAffected = _localSqlCommand.ExecuteNonQuery()) != 0)
            {
                totalRowsAffected += rowsAffected;
            }

            do
            {
                rowsAffected = _localSqlCommand.ExecuteNonQuery();
                totalRowsAffected += rowsAffected;
            } while (rowsAffected != 0);

            return totalRowsAffected;
        }

        /// <summary>
        /// Single-column form of deleteOldDataByColumns, keyed on wid.
        /// </summary>
        private long deleteOldDataByWids(string tableName, long lastId, List<string> wids)
        {
            return deleteOldDataByColumns(tableName, lastId, new[] { "wid" }, wids.Select(x => new[] { x }).ToArray());
        }

        /// <summary>
        /// Removes served entries from the remote queue, choosing the table the same way
        /// getWidsFromSyncTable does. It deletes in passes of at most 500 rows until a pass deletes
        /// nothing, then returns the total. An empty list or an unsupported pairing returns 0
        /// without running a query.
        /// </summary>
        private long deleteFromSyncTable(string tableName, List<string> wids)
        {
            if (wids.Count == 0)
                return 0;

            _checkPointMethodLog = "deleteFromSyncTable `" + tableName + "`";
            var rowsAffected = 0;
            long totalRowsAffected = 0;
            string branchTable, branchClause;

            if ((UserSettings.Instance.TerminalNumber == 0 && Database is Terminal) ||
                    (UserSettings.Instance.TerminalNumber != 0 && Database is Branch))
            {
                branchTable = "terminalsync";
                branchClause = "`terminalno` = " + UserSettings.Instance.TerminalNumber;
            }
            else if (UserSettings.Instance.TerminalNumber == 0 && Database is Branch)
            {
                branchTable = "`sync`";
                branchClause = "`branchid` = " + UserSettings.Instance.BranchId;
            }
            else
            {
                return 0;
            }

            _remoteSqlCommand.CommandText = @"
                DELETE FROM
                    " + branchTable + @"
                WHERE
                    `tablename` = '" + tableName + @"'
                        AND " + branchClause + " AND `wid` IN (" + stringListToCommaSeparatedValues(wids) + @")
                LIMIT " + MaxRowLimit;
            _checkPointQueryLog = _remoteSqlCommand.CommandText;
            do
            {
                rowsAffected = _remoteSqlCommand.ExecuteNonQuery();
                totalRowsAffected += rowsAffected;
            } while (rowsAffected != 0);

            return totalRowsAffected;
        }

        /// <summary>
        /// Commits local before remote. If the remote commit fails, the local rows stay and the
        /// queue entries remain to be fetched again; the delete-older-copies step then replaces
        /// those data rows rather than duplicating them.
        /// </summary>
        private void endTransactions()
        {
            _checkPointMethodLog = "endTransactions";
            _localSqlTransaction.Commit();
            _remoteSqlTransaction.Commit();
            _localSqlConnection.Close();
            _remoteSqlConnection.Close();
        }

        /// <summary>
        /// Cleans up the remote side first, then the local side. Each block closes the reader,
        /// rolls back and closes the connection, and swallows its own errors so a broken remote
        /// side cannot prevent the local rollback.
        /// </summary>
        private void exceptionHandler(string methodName, Exception e)
        {
            var senderName = "";
            try
            {
                if (_remoteSqlDataReader != null)
                    _remoteSqlDataReader.Close();
                if (_remoteSqlTransaction != null)
                    _remoteSqlTransaction.Rollback();
                if (_remoteSqlConnection != null)
                    _remoteSqlConnection.Close();
            }
            catch
            {
            }
            try
            {
                if (_localSqlDataReader != null)
                    _localSqlDataReader.Close();
                if (_localSqlTransaction != null)
                    _localSqlTransaction.Rollback();
                if (_localSqlConnection != null)
                    _localSqlConnection.Close();
            }
            catch
            {
            }

            if (Database is Terminal)
            {
                senderName = "Terminal";
            }
            else if (Database is Branch)
            {
                senderName = "Branch";
            }

            // The log entry carries the sender kind, the caller's label and the last checkpoint,
            // then the message and stack trace. The last SQL is appended only for a
            // MySqlException.
            SyncLogger.Instance.Write("[" + senderName + "][" + methodName + "]" + _checkPointMethodLog + "\n" + e.Message + "\n" + e.StackTrace.ToString()
                                    + "\n" + (e is MySqlException ? _checkPointQueryLog : ""));
            _checkPointMethodLog = "";
        }

        /// <summary>
        /// Builds an AND of IN lists, one per column, and reads the matching rows from the remote
        /// database.
        /// </summary>
        private DataTable getDataByColumns(string tableName, params KeyValuePair<string, List<string>>[] columnToValues)
        {
            _checkPointMethodLog = "getDataByColumns `" + tableName + "`";

            var table = new DataTable();

            var sql = "";
            // If any value list is empty, the filter becomes false and an empty table comes back.
            // For example, no detail wids gives no check rows.
            if (columnToValues.ToList().Count(x => x.Value.Count() == 0) == 0)
            {
                foreach (var columnAndValue in columnToValues)
                {
                    // Each piece starts with " AND", which Substring(4) strips from the first one.
                    // The fallback "    false" is padded with four spaces so the same cut leaves
                    // "false".
                    sql += @" AND
                    (" + columnAndValue.Key + ") IN (" + stringListToCommaSeparatedValues(columnAndValue.Value) + ")";
                }
            }
            else
            {
                sql = "    false";
            }

            try
            {
                // GROUP BY wid returns one row per wid when the table holds duplicates.
                _remoteSqlCommand.CommandText = @"
                    SELECT
                        *
                    FROM
                        `" + tableName + @"`
                    WHERE " + sql.Substring(4) + @"
                    GROUP BY
                        `wid`";
                _checkPointQueryLog = _remoteSqlCommand.CommandText;
                _remoteSqlDataReader = _remoteSqlCommand.ExecuteReader();
                table.Load(_remoteSqlDataReader);
                _remoteSqlDataReader.Close();
            }
            catch (MySqlException e)
            {
                // Tables without a wid column fail the grouped query with exactly this server
                // message. The query is then run again without grouping, and Reset clears any
                // partial schema before loading again.
                if (e.Message.Equals("Unknown column 'wid' in 'group statement'"))
                {
                    _remoteSqlCommand.CommandText = @"
                        SELECT
                            *
                        FROM
                            `" + tableName + @"`
                        WHERE " + sql.Substring(4);
                    _remoteSqlDataReader = _remoteSqlCommand.ExecuteReader();
                    table.Reset();
                    table.Load(_remoteSqlDataReader);
                    _remoteSqlDataReader.Close();
                }
                else
                {
                    throw e;
                }
            }

            return table;
        }

        /// <summary>
        /// Uses the same filter and fallback as getDataByColumns but runs against the local
        /// connection and transaction. Its checkpoint keeps the getDataByColumns label.
        /// </summary>
        private DataTable getLocalDataByColumns(string tableName, params KeyValuePair<string, List<string>>[] columnToValues)
        {
            _checkPointMethodLog = "getDataByColumns `" + tableName + "`";

            var table = new DataTable();

            var sql = "";
            if (columnToValues.ToList().Count(x => x.Value.Count() == 0) == 0)
            {
                foreach (var columnAndValue in columnToValues)
                {
                    sql += @" AND
                    (" + columnAndValue.Key + ") IN (" + stringListToCommaSeparatedValues(columnAndValue.Value) + ")";
                }
            }
            else
            {
                sql = "    false";
            }

            try
            {
                _localSqlCommand.CommandText = @"
                    SELECT
                        *
                    FROM
                        `" + tableName + @"`
                    WHERE " + sql.Substring(4) + @"
                    GROUP BY
                        `wid`";
                _checkPointQueryLog = _localSqlCommand.CommandText;
                _localSqlDataReader = _localSqlCommand.ExecuteReader();
                table.Load(_localSqlDataReader);
                _localSqlDataReader.Close();
            }
            catch (MySqlException e)
            {
                if (e.Message.Equals("Unknown column 'wid' in 'group statement'"))
                {
                    _localSqlCommand.CommandText = @"
                        SELECT
                            *
                        FROM
                            `" + tableName + @"`
                        WHERE " + sql.Substring(4);
                    _localSqlDataReader = _localSqlCommand.ExecuteReader();
                    table.Reset();
                    table.Load(_localSqlDataReader);
                    _localSqlDataReader.Close();
                }
                else
                {
                    throw e;
                }
            }

            return table;
        }

        private DataTable getDataByWids(string tableName, List<string> wids)
        {
            return getDataByColumns(tableName, new KeyValuePair<string, List<string>>("wid", wids));
        }

        /// <summary>
        /// Returns MAX(id) of a local table, read inside the local transaction.
        /// </summary>
        private long getLastId(string tableName)
        {
            _checkPointMethodLog = "getLastId `" + tableName + "`";

            _localSqlCommand.CommandText = @"
                SELECT
                    MAX(`id`)
                FROM
                    `" + tableName + @"`";
            _checkPointQueryLog = _localSqlCommand.CommandText;
            var lastId = 0L;
            // An empty table yields NULL, whose text does not parse, so 0 is returned; a later id
            // <= 0 delete then removes nothing.
            if (!long.TryParse(_localSqlCommand.ExecuteScalar().ToString(), out lastId))
            {
                return 0;
            }
            return lastId;
        }

        /// <summary>
        /// Default batch size of MainTableSyncRate wids.
        /// </summary>
        private List<string> getWidsFromSyncTable(string tableName)
        {
            return getWidsFromSyncTable(tableName, MainTableSyncRate);
        }

        /// <summary>
        /// Reads the distinct wids queued for this installation under tableName in the remote
        /// queue. The LIMIT is min(limit, 500), which is 50 for the default.
        /// </summary>
        private List<string> getWidsFromSyncTable(string tableName, int limit)
        {
            _checkPointMethodLog = "getWidsFromSyncTable `" + tableName + "`";

            var dataTable = new DataTable();
            string branchTable;
            string branchClause;

            // Uses the same queue choice as GetWidCountToSync and deleteFromSyncTable:
            // terminalsync by our terminal number when one side is a terminal, sync by our branch
            // id when a branch reads a branch.
            if ((UserSettings.Instance.TerminalNumber == 0 && Database is Terminal) ||
                (UserSettings.Instance.TerminalNumber != 0 && Database is Branch))
            {
                branchTable = "terminalsync";
                branchClause = " AND `terminalno` = " + UserSettings.Instance.TerminalNumber;
            }
            else if (UserSettings.Instance.TerminalNumber == 0 && Database is Branch)
            {
                branchTable = "sync";
                branchClause = " AND `branchid` = " + UserSettings.Instance.BranchId;
            }
            else
                branchTable = branchClause = "";
            _remoteSqlCommand.CommandText = @"
                SELECT
                    `wid`
                FROM
                    `" + branchTable + @"`
                WHERE
                    `tablename` = '" + tableName + @"'
                        " + branchClause + @"
                GROUP BY
                    `wid`
                LIMIT " + Math.Min(limit, MaxRowLimit);
            _checkPointQueryLog = _remoteSqlCommand.CommandText;
            _remoteSqlDataReader = _remoteSqlCommand.ExecuteReader();
            dataTable.Load(_remoteSqlDataReader);
            _remoteSqlDataReader.Close();
            return convertDataTableColumnToList(dataTable, "wid");
        }

        /// <summary>
        /// Replaces all shared handles with fresh ones: a local connection from the default
        /// connection string and a remote one built for Database. Each gets its own open
        /// transaction and a command bound to that transaction. Database must be set before any
        /// sync call.
        /// </summary>
        private void initializeTransactions()
        {
            _checkPointMethodLog = "initializeTransactions";
            //create mysql connections and mysql commands
            _localSqlConnection = null;
            // Handles are cleared first, so if opening fails, exceptionHandler sees null for
            // handles not yet created instead of the handles from an earlier call.
            _localSqlTransaction = null;
            _localSqlCommand = null;
            _localSqlDataReader = null;
            _remoteSqlConnection = null;
            _remoteSqlTransaction = null;
            _remoteSqlCommand = null;
            _remoteSqlDataReader = null;

            _localSqlConnection = new MySqlConnection();
            _localSqlConnection.ConnectionString = WelrinexDbHelper.GenerateConnectionString();
            _localSqlConnection.Open();
            _localSqlTransaction = _localSqlConnection.BeginTransaction();
            _localSqlCommand = new MySqlCommand("", _localSqlConnection);
            _localSqlCommand.Transaction = _localSqlTransaction;
            _localSqlCommand.Connection = _localSqlConnection;

            _remoteSqlConnection = new MySqlConnection();
            _remoteSqlConnection.ConnectionString = WelrinexDbHelper.GenerateConnectionStringByDatabase(Database);
            _remoteSqlConnection.Open();
            _remoteSqlTransaction = _remoteSqlConnection.BeginTransaction();
            _remoteSqlCommand = new MySqlCommand("", _remoteSqlConnection);
            _remoteSqlCommand.Transaction = _remoteSqlTransaction;
            _remoteSqlCommand.Connection = _remoteSqlConnection;

        }
        /// <summary>
        /// Plain insert without upsert.
        /// </summary>
        private long insertDataTable(DataTable table)
        {
            return insertDataTable(table, false);
        }
        /// <summary>
        /// Inserts the rows into the local table named by table.TableName and leaves out the id
        /// column, so the local database assigns new ids above the MAX(id) read earlier. Returns
        /// the summed affected-row count.
        /// </summary>
        private long insertDataTable(DataTable table, bool updateOnKeyDuplicate)
        {
            long rowsAffected = 0;
            _checkPointMethodLog = "insertDataTable `" + table.TableName + "`";
            string updateQuery = null,
                    columnsQuery = null,
                    valuesQuery = null,
                    rowQuery = null,
                    value = null;
            // An empty table does nothing, which makes the empty DataTable placeholders used by
            // the sync methods harmless.
            if (table.Rows.Count == 0)
                return 0;

            columnsQuery = "";
            updateQuery = "";
            foreach (DataColumn column in table.Columns)
            {
                if (!column.ColumnName.Equals("id"))
                {
                    columnsQuery += ", `" + column.ColumnName + "`";
                    // With upsert, every non-id column is overwritten from the incoming row. MySQL
                    // counts such an updated row as 2 affected rows.
                    if (updateOnKeyDuplicate)
                        updateQuery += ", `" + column.ColumnName + "` = VALUES(`" + column.ColumnName + "`)";
                }
            }
            // Rows go in batches of 500 per INSERT. For example, 1,234 rows give three statements
            // covering rows 0–499, 500–999 and 1000–1233.
            for (var i = 0; i < table.Rows.Count; i += MaxRowLimit)
            {
                valuesQuery = "";
                for (var j = i; j < (i + MaxRowLimit) && j < table.Rows.Count; j++)
                {
                    rowQuery = "";
                    DataRow row = table.Rows[j];
                    foreach (DataColumn column in table.Columns)
                    {
                        if (!column.ColumnName.Equals("id"))
                        {
                            // DateTime columns are written in MySQL's yyyy-MM-dd HH:mm:ss form.
                            // MySqlDateTime values that fail to parse, such as zero dates, are
                            // written as the zero date.
                            if (column.DataType == typeof(DateTime))
                            {
                                value = string.Format("{0:yyyy-MM-dd HH:mm:ss}", row[column.ColumnName]);
                            }
                            else if (column.DataType == typeof(MySqlDateTime))
                            {
                                DateTime date;
                                if (DateTime.TryParse(row[column.ColumnName].ToString(), out date))
                                {
                                    value = string.Format("{0:yyyy-MM-dd HH:mm:ss}", date);
                                }
                                else
                                    value = "0000-00-00 00:00:00";
                            }
                            else
                            {
                                // Every other value is escaped and quoted, so numbers go in as
                                // quoted text and DBNull as an empty string.
                                value = MySqlHelper.EscapeString(row[column.ColumnName].ToString());
                            }
                            rowQuery += ", '" + value + "'";
                        }
                    }
                    valuesQuery += @",
                    (" + rowQuery.Substring(2) + ")";

                }



                // Each batch statement has the form INSERT INTO `t` (`a`, `b`) VALUES ('1', 'x'),
                // ('2', 'y'). The Substring calls strip the leading separators.
                _localSqlCommand.CommandText = @"
                INSERT INTO
                    `" + table.TableName + @"`
                (" + columnsQuery.Substring(2) + @")
                VALUES" + valuesQuery.Substring(1) + (updateOnKeyDuplicate ? @"
                ON DUPLICATE KEY UPDATE " + updateQuery.Substring(2) : "");
                _checkPointQueryLog = _localSqlCommand.CommandText;
                rowsAffected += _localSqlCommand.ExecuteNonQuery();
            }

            return rowsAffected;
        }

        /// <summary>
        /// Queues the just-synced wids in the local sync or terminalsync table so they are passed
        /// on to other branches or terminals. Receivers are chosen by the table's SyncType and, for
        /// one-way tables, by the branch or terminal each record belongs to. Returns the number of
        /// queue rows inserted.
        /// </summary>
        private long insertWidsToSyncTable(string tableName, List<string> wids)
        {
            // Schemas before 3.0 get no forwarding. The copy lets wids be removed below without
            // changing the caller's list.
            if (DbVersion < 3.0M)
                return 0;
			var widsCopy = new List<string>(wids);
            _checkPointMethodLog = "insertWidsToSyncTable `" + tableName + "`";
            var idsToSync = new DataTable();
            var exemptions = new List<KeyValuePair<string, string>>();
            var centralBranchId = 0;
            string syncTable = "", receiverTable = "", syncIdColumn = "", receiverIdColumn = "";
            var givenId = 0;
            string query = "";
            AutoSync.Entities.Table searchedTable = null, searchedTable2 = null;

            if (widsCopy.Count == 0)
                return 0;

            // A terminal never forwards.
            if (UserSettings.Instance.TerminalNumber != 0)
                return 0;

            // Records read from a terminal are forwarded to other branches through sync, with
            // central id 10 and our own branch id as givenId. Records read from a branch are
            // forwarded to local terminals through terminalsync, with central id 0 and givenId set
            // to our terminal number, which is 0 here. A table missing from the matching list
            // forwards nothing.
            if (Database is Terminal &&
                BranchSyncTableList.Instance.Count(x => x.TableName.Equals(tableName)) != 0)
            {
                searchedTable = BranchSyncTableList.Instance.Single(x => x.TableName.Equals(tableName));
                syncTable = "sync";
                receiverTable = "branch";
                syncIdColumn = "branchid";
                receiverIdColumn = "wid";
                centralBranchId = 10;
                givenId = UserSettings.Instance.BranchId;
            }
            else if (Database is Branch &&
                TerminalSyncTableList.Instance.Count(x => x.TableName.Equals(tableName)) != 0)
            {
                searchedTable = TerminalSyncTableList.Instance.Single(x => x.TableName.Equals(tableName));
                syncTable = "terminalsync";
                receiverTable = "terminal";
                syncIdColumn = "terminalno";
                receiverIdColumn = "terminalno";
                centralBranchId = 0;
                givenId = UserSettings.Instance.TerminalNumber;
                // Single requires the table to appear exactly once in BranchSyncTableList as well;
                // otherwise it throws and the caller's catch rolls the pass back.
                searchedTable2 = BranchSyncTableList.Instance.Single(x => x.TableName.Equals(tableName));
            }
            else
            {
                return 0;
            }

            // Receivers are every local branch wid or terminal number except givenId. For example,
            // branches 10, 3 and 7 with givenId 3 give [10, 7].
            _localSqlCommand.CommandText = @"
                    SELECT
                        `" + receiverIdColumn + @"`
                    FROM
                        `" + receiverTable + @"`
                    WHERE
                        `" + receiverIdColumn + @"` <> " + givenId;
            _checkPointQueryLog = _localSqlCommand.CommandText;
            _localSqlDataReader = _localSqlCommand.ExecuteReader();
            idsToSync.Load(_localSqlDataReader);
            _localSqlDataReader.Close();
            var receiverIds = convertDataTableColumnToList(idsToSync, receiverIdColumn);

            // SyncType.All sends every wid to every receiver, so 2 wids and 3 receivers give 6
            // queue rows.
            if (searchedTable.SyncType == SyncType.All)
            {
                foreach (var wid in widsCopy)
                {
                    foreach (var id in receiverIds)
                    {
                        query += @",
                        ('" + tableName + @"', " + toSqlValue(wid) + ", " + toSqlValue(id) + ")";
                    }
                }
            }
            else if ((givenId != centralBranchId && (searchedTable.SyncType == SyncType.SubToMain || searchedTable.SyncType == SyncType.MainToSubAndSubToMain)) ||
                    (givenId == centralBranchId && (searchedTable.SyncType == SyncType.MainToSub || searchedTable.SyncType == SyncType.MainToSubAndSubToMain))
                    )
            {
                // A non-central sender with SubToMain or two-way sync sends each wid only to the
                // central id.
                if (givenId != centralBranchId &&
                    (searchedTable.SyncType == SyncType.SubToMain || searchedTable.SyncType == SyncType.MainToSubAndSubToMain))
                {
                    foreach (var wid in widsCopy)
                    {
                        exemptions.Add(new KeyValuePair<string, string>(wid, centralBranchId.ToString()));
                    }
                }
                else if (givenId == centralBranchId &&
                    (searchedTable.SyncType == SyncType.MainToSub || searchedTable.SyncType == SyncType.MainToSubAndSubToMain))
                {
                    // When reading a Branch, wids whose records do not involve our own branch id
                    // are dropped first. This uses the branch columns named by the table's
                    // BranchSyncTableList entry, so only records that concern this branch reach
                    // its terminals.
                    if (Database is Branch && searchedTable2 != null)
                    {
                        switch (searchedTable2.DatabaseIdSource)
                        {
                            case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                                _localSqlCommand.CommandText = @"
                                    SELECT
                                        `wid`
                                    FROM
                                        `" + tableName + @"`
                                    WHERE
                                        `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")
                                            AND `frombranchid` <> " + UserSettings.Instance.BranchId + @"
                                            AND `tobranchid` <> " + UserSettings.Instance.BranchId;
                                _checkPointQueryLog = _localSqlCommand.CommandText;
                                _localSqlDataReader = _localSqlCommand.ExecuteReader();
                                idsToSync.Reset();
                                idsToSync.Load(_localSqlDataReader);
                                _localSqlDataReader.Close();
                                // Drops each wid the query returned from the copy, leaving only
                                // records that involve our branch.
                                convertDataTableColumnToList(idsToSync, "wid").ForEach(x =>
                                                        {
                                                            widsCopy.Remove(x);
                                                        });
                                break;
                            case DatabaseIdSource.BranchIdColumn:
                                _localSqlCommand.CommandText = @"
                                    SELECT
                                        `wid`
                                    FROM
                                        `" + tableName + @"`
                                    WHERE
                                        `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")
                                            AND `branchid` <> " + UserSettings.Instance.BranchId;
                                _checkPointQueryLog = _localSqlCommand.CommandText;
                                _localSqlDataReader = _localSqlCommand.ExecuteReader();
                                idsToSync.Reset();
                                idsToSync.Load(_localSqlDataReader);
                                _localSqlDataReader.Close();
                                convertDataTableColumnToList(idsToSync, "wid").ForEach(x =>
                                                {
                                                    widsCopy.Remove(x);
                                                });
                                break;
                            case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                            case DatabaseIdSource.BranchIdAndForBranchColumn:
                            case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                                var branchField = "";
                                switch(searchedTable.DatabaseIdSource)
                                {
                                    case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                                        branchField = "forbranchid";
                                        break;
                                    case DatabaseIdSource.BranchIdAndForBranchColumn:
                                        branchField = "forbranch";
                                        break;
                                    case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                                        branchField = "tobranchid";
                                        break;
                                }
                                _localSqlCommand.CommandText = @"
                                    SELECT
                                        `wid`
                                    FROM
                                        `" + tableName + @"`
                                    WHERE
                                        `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")
                                            AND `" + branchField + @"` <> " + UserSettings.Instance.BranchId;
                                _checkPointQueryLog = _localSqlCommand.CommandText;
                                _localSqlDataReader = _localSqlCommand.ExecuteReader();
                                idsToSync.Reset();
                                idsToSync.Load(_localSqlDataReader);
                                _localSqlDataReader.Close();
                                convertDataTableColumnToList(idsToSync, "wid").ForEach(x =>
                                        {
                                            widsCopy.Remove(x);
                                        });
                                break;
                        }
                    }

                    // If every wid was dropped, nothing is forwarded.
                    if (widsCopy.Count == 0)
                        return 0;

                    // The central sender now decides receivers record by record from the table's
                    // ownership column.
                    switch(searchedTable.DatabaseIdSource)
                    {
                        case DatabaseIdSource.BranchIdColumn:
                            _localSqlCommand.CommandText = @"
                                SELECT
                                    `wid`, `branchid`
                                FROM
                                    `" + tableName + @"`
                                WHERE
                                    `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")";
                            _checkPointQueryLog = _localSqlCommand.CommandText;
                            _localSqlDataReader = _localSqlCommand.ExecuteReader();
                            idsToSync.Reset();
                            idsToSync.Load(_localSqlDataReader);
                            _localSqlDataReader.Close();

                            // In terminalsync every wid goes to every terminal. In sync each
                            // record goes only to the branch in its branchid, unless that branch
                            // is our own.
                            if (syncTable.Equals("terminalsync"))
                            {
                                foreach (var wid in widsCopy)
                                {
                                    foreach (var id in receiverIds)
                                    {
                                        query += @",
                                    ('" + tableName + @"', " + toSqlValue(wid) + ", " + toSqlValue(id) + ")";
                                    }
                                }
                            }
                            else if (syncTable.Equals("sync"))
                            {
                                foreach (DataRow dataRow in idsToSync.Rows)
                                {
                                    if (!dataRow[("branchid")].ToString().Equals(UserSettings.Instance.BranchId.ToString()))
                                    {
                                        exemptions.Add(new KeyValuePair<string,string>(dataRow["wid"].ToString(), dataRow[("branchid")].ToString()));
                                    }
                                }
                            }
                            break;
                        // Each record is queued for the value found in its syncIdColumn.
                        case DatabaseIdSource.TerminalNoColumn:
                            _localSqlCommand.CommandText = @"
                                SELECT
                                    `wid`, `terminalno`
                                FROM
                                    `" + tableName + @"`
                                WHERE
                                    `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")";
                            _checkPointQueryLog = _localSqlCommand.CommandText;
                            _localSqlDataReader = _localSqlCommand.ExecuteReader();
                            idsToSync.Reset();
                            idsToSync.Load(_localSqlDataReader);
                            _localSqlDataReader.Close();
                            foreach (DataRow dataRow in idsToSync.Rows)
                            {
                                exemptions.Add(new KeyValuePair<string, string>(dataRow["wid"].ToString(), dataRow[syncIdColumn].ToString()));
                            }
                            break;
                        // Deliveries carry both ends, so each record can go to two branches.
                        case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                            _localSqlCommand.CommandText = @"
                                SELECT
                                    `wid`, `frombranchid`, `tobranchid`
                                FROM
                                    `" + tableName + @"`
                                WHERE
                                    `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")";
                            _checkPointQueryLog = _localSqlCommand.CommandText;
                            _localSqlDataReader = _localSqlCommand.ExecuteReader();
                            idsToSync.Reset();
                            idsToSync.Load(_localSqlDataReader);
                            _localSqlDataReader.Close();
                            if (syncTable.Equals("terminalsync"))
                            {
                                foreach (var wid in widsCopy)
                                {
                                    foreach (var id in receiverIds)
                                    {
                                        query += @",
                                    ('" + tableName + @"', " + toSqlValue(wid) + ", " + toSqlValue(id) + ")";
                                    }
                                }
                            }
                            else if (syncTable.Equals("sync"))
                            {
                                // A record from 3 to 7 goes to both 3 and 7, a record from 3 to 3
                                // goes only to 3, and a record from 10 to 5 goes only to 5. The
                                // central id and our own branch are never receivers here.
                                foreach (DataRow dataRow in idsToSync.Rows)
                                {
                                    var fromBranchId = dataRow["frombranchid"].ToString();
                                    var toBranchId = dataRow["tobranchid"].ToString();
                                    if (!fromBranchId.Equals(centralBranchId.ToString()))
                                    {
                                        if (!fromBranchId.Equals(UserSettings.Instance.BranchId.ToString()))
                                        {
                                            exemptions.Add(new KeyValuePair<string, string>(dataRow["wid"].ToString(), fromBranchId));
                                        }
                                    }

                                    if (!toBranchId.Equals(fromBranchId) && !toBranchId.Equals(centralBranchId.ToString()))
                                    {
                                        if (!toBranchId.Equals(UserSettings.Instance.BranchId.ToString()))
                                        {
                                            exemptions.Add(new KeyValuePair<string, string>(dataRow["wid"].ToString(), toBranchId));
                                        }
                                    }
                                }
                            }
                            break;
                        case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                        case DatabaseIdSource.BranchIdAndForBranchColumn:
                        case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                            // branchField names the one column that holds the target branch. A
                            // value equal to the central id or to our own branch id adds no
                            // receiver.
                            var branchField = "";
                            switch(searchedTable.DatabaseIdSource)
                            {
                                case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                                    branchField = "forbranchid";
                                    break;
                                case DatabaseIdSource.BranchIdAndForBranchColumn:
                                    branchField = "forbranch";
                                    break;
                                case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                                    branchField = "tobranchid";
                                    break;
                            }
                            _localSqlCommand.CommandText = @"
                                SELECT
                                    `wid`, `" + branchField + @"`
                                FROM
                                    `" + tableName + @"`
                                WHERE
                                    `wid` IN ("+ stringListToCommaSeparatedValues(widsCopy) +@")";
                            _checkPointQueryLog = _localSqlCommand.CommandText;
                            _localSqlDataReader = _localSqlCommand.ExecuteReader();
                            idsToSync.Reset();
                            idsToSync.Load(_localSqlDataReader);
                            _localSqlDataReader.Close();

                            if (syncTable.Equals("terminalsync"))
                            {
                                foreach (var wid in widsCopy)
                                {
                                    foreach (var id in receiverIds)
                                    {
                                        query += @",
                                ('" + tableName + @"', " + toSqlValue(wid) + ", " + toSqlValue(id) + ")";
                                    }
                                }
                            }
                            else if (syncTable.Equals("sync"))
                            {
                                foreach (DataRow dataRow in idsToSync.Rows)
                                {
                                    var branchId = dataRow[branchField].ToString();
                                    if (!branchId.Equals(centralBranchId.ToString()))
                                    {
                                        if (!branchId.Equals(UserSettings.Instance.BranchId.ToString()))
                                        {
                                            exemptions.Add(new KeyValuePair<string, string>(dataRow["wid"].ToString(), branchId));
                                        }
                                    }

                                    
                                }
                            }
                            break;
                        // Ownership is encoded in the wid. On a branch, a wid with terminal number
                        // 0 goes to every terminal and any other wid only to its own terminal.
                        // When reading a terminal, each wid goes to the branch id read from it.
                        case DatabaseIdSource.Wid:
                            foreach (var wid in widsCopy)
                            {
                                if (Database is Branch)
                                {
                                    var terminalNumber = WelrinexDbHelper.GetTerminalNumberFromWid(wid);
                                    if (terminalNumber == 0)
                                    {
                                        foreach (var id in receiverIds)
                                        {
                                            exemptions.Add(new KeyValuePair<string, string>(wid, id));
                                        }
                                        continue;
                                    }
                                    exemptions.Add(new KeyValuePair<string, string>(wid, terminalNumber.ToString()));
                                }
                                else if (Database is Terminal)
                                {
                                    exemptions.Add(new KeyValuePair<string, string>(wid, WelrinexDbHelper.GetBranchIdFromWid(wid).ToString()));
                                }
                            }
                            break;
                        // Any other source sends every wid to every receiver.
                        default:
                            foreach (var wid in widsCopy)
                            {
                                foreach (var id in receiverIds)
                                {
                                    query += @",
                                ('" + tableName + @"', " + toSqlValue(wid) + ", " + toSqlValue(id) + ")";
                                }
                            }
                            break;
                    }
                }
                else
                    return 0;

                // The collected pairs are appended after any all-receiver rows, so both kinds go
                // in the same INSERT.
                foreach (var exemption in exemptions)
                {
                    query += @",
                    ('" + tableName + @"', " + toSqlValue(exemption.Key) + ", " + toSqlValue(exemption.Value) + ")";
                }
            }
            else
                return 0;

            // No rows at all means no insert. For example, a BranchIdColumn table in sync whose
            // records all carry our own branch id queues nothing.
            if (query.Equals(""))
                return 0;

            // query begins with a comma, which Substring(1) removes. Each row is (tablename, wid,
            // receiver id).
            _localSqlCommand.CommandText = @"
            INSERT INTO
                `" + syncTable + @"`
            (`tablename`, `wid`, `" + syncIdColumn + @"`)
            VALUES" + query.Substring(1);
            _checkPointQueryLog = _localSqlCommand.CommandText;
            return _localSqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Joins values for an IN list, so ["12", "ab"] gives 12, 'ab'. An empty list returns an
        /// empty string, which is why callers turn empty lists into a false filter or return early.
        /// </summary>
        private string stringListToCommaSeparatedValues(List<string> stringList)
        {
            var result = "";
            if (stringList.Count == 0)
                return "";
            foreach(var stringObject in stringList)
            {
                result += ", " + toSqlValue(stringObject);
            }
            return result.Substring(2);
        }

        /// <summary>
        /// Integer text is written bare in invariant form, so "007" becomes 7 and "-5" stays -5.
        /// Anything else, including null, is escaped and quoted, with null treated as empty text.
        /// </summary>
        private string toSqlValue(string value)
        {
            long number;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number.ToString(CultureInfo.InvariantCulture);
            return "'" + MySqlHelper.EscapeString(value ?? "") + "'";
        }
    }
}
