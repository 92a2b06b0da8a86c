/*
 * Runs table-by-table data transfer jobs on a background thread and reports their progress.
 * Callers fill DatabaseTablesToSync. The worker asks the subclass which tables have pending work
 * and how much, sums that into an overall size, then calls DataTask repeatedly for each pending
 * table and adds every returned amount to the table and overall counters. Four subclasses supply
 * the work: downloading files, fetching packages, patching, and downloading then patching, each
 * with its own pending-size source and table filter. Per-table SUCCESS or FAILED lines are joined
 * into e.Result, and exceptions also go to a shared error log.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using AutoSync.Entities;
using System.IO;
using System.Collections.Generic;
using AutoSync.Services;
using AutoSync.Views;
using System.Threading;

namespace AutoSync.BackgroundWorkers
{
    /// <summary>
    /// Holds the databases and tables to process, the per-table operation limit and the error log
    /// shared by all workers, and turns on progress reporting.
    /// </summary>
    public abstract class BaseDataBackgroundWorker : BackgroundWorker
    {
        public struct ObjectState
        {
            public Table Table { get; set; }
            public int Progress { get; set; }
            public long RemainingSizeInKb { get; set; }
            public bool InProgress { get; set; }
        }

        public BaseDataBackgroundWorker()
            : this(10)
        {
        }

        /// <summary>
        /// maximumOperations caps how many DataTask calls one table gets in a run, and 0 means no
        /// cap. The parameterless constructors use 10, while each subclass below defaults to 0.
        /// </summary>
        public BaseDataBackgroundWorker(int maximumOperations)
        {
            this.DatabaseTablesToSync = new Dictionary<Database, IList<Table>>();
            this.MaximumOperations = maximumOperations;
            this.WorkerReportsProgress = true;
        }

        public Dictionary<Database, IList<Table>> DatabaseTablesToSync { get; set; }
        public int MaximumOperations { get; private set; }

        /// <summary>
        /// When true, the loops pause 100 ms between steps; each subclass sets it from its
        /// constructor argument.
        /// </summary>
        protected bool RunIndefinitely = true;

        #region Logging
        static readonly string _logDirectory;
        /// <summary>
        /// One writer serves every instance of every subclass. Log locks on it so that lines from
        /// workers running at the same time are written one at a time.
        /// </summary>
        static readonly StreamWriter _streamWriter;
        /// <summary>
        /// Recreates the logs folder if it is missing, then writes the line with a local-time
        /// prefix. AutoFlush pushes each line to the file at once.
        /// </summary>
        protected void Log(string message)
        {
            lock (_streamWriter)
            {
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }
                _streamWriter.WriteLine("[" + DateTime.Now + "]: " + message);
            }
        }

        /// <summary>
        /// Logs the message and stack trace plus one level of inner exception; deeper inner
        /// exceptions are not written.
        /// </summary>
        protected void ExceptionHandler(Exception exception)
        {
            var log = "ERROR: \n" + exception.Message + "\nStack Trace: " + exception.StackTrace + "\n";
            if (exception.InnerException != null)
                log += "Inner Exception: \n" + exception.InnerException.Message + "\nStack Trace: " + exception.InnerException.StackTrace + "\n";
            log += "\n";
            Log(log);
        }

        /// <summary>
        /// Runs once before the type is first used and opens logs/error.txt under the application
        /// base folder for appending.
        /// </summary>
        static BaseDataBackgroundWorker()
        {
            _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(_logDirectory);
            _streamWriter = new StreamWriter(Path.Combine(_logDirectory, "error.txt"), true) { AutoFlush = true };
        }
        #endregion
    }

    public abstract class BaseDataProcessBackgroundWorker : BaseDataBackgroundWorker
    {
        /// <summary>
        /// Processes one batch of the table and returns how much it handled, in the units
        /// GetDbPendingTables reports. A return of 0 ends that table's loop in OnDoWork.
        /// </summary>
        abstract public long DataTask(Database database, Table table);

        /// <summary>
        /// Maps table name to pending amount for one database. An empty result leaves the database
        /// out of the pending map, so OnDoWork skips it.
        /// </summary>
        abstract public Dictionary<string, long> GetDbPendingTables(Database db);

        /// <summary>
        /// Only tables that pass this check and also appear in the pending map are processed.
        /// </summary>
        abstract public bool DatabaseTableFilter(Database database, Table table);

        public BaseDataProcessBackgroundWorker()
            : this(10)
        {
        }

        public BaseDataProcessBackgroundWorker(int maximumOperations)
            : base(maximumOperations)
        {
            this.WorkerSupportsCancellation = true;
        }



        /// <summary>
        /// Integer percentage capped at 100, and 0 when total is 0. Example: 250 of 1000 gives 25,
        /// and 1200 of 1000 gives 100. The multiplication is done in long, so large counts do not
        /// overflow before the division.
        /// </summary>
        int getPercentage(long progress, long total)
        {
            if (total == 0)
            {
                return 0;
            }
            return Math.Min((int)((100 * progress) / total), 100);
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            List<string> results = new List<string>();
            string task = "Calculating Size";
            ReportProgress(0, new Progress { InProgress = true, Task = task });
            var tablesToSync = this.DatabaseTablesToSync;
            long overallSize = 0;
            long overallProgressSize = 0;
            Dictionary<int, Dictionary<string, long>> allBranchTableSizeDictionary;
            try
            {
                // A cancel during sizing, or any error such as a failing pending query, lands in
                // the catch. overallSize is then 0, so the run ends in the "No data to process"
                // branch after a FAILED line.
                allBranchTableSizeDictionary = GetAllBranchPendingTables();
                // Only tables that are both selected and pending count toward the total; a
                // database missing from the pending map adds 0.
                overallSize = DatabaseTablesToSync.Sum(syncPair =>
                                                {
                                                    if (CancellationPending)
                                                    {
                                                        e.Cancel = true;
                                                        throw new Exception("User cancelled operation");
                                                    }
                                                    if (!allBranchTableSizeDictionary.ContainsKey(syncPair.Key.Wid))
                                                    {
                                                        return 0;
                                                    }
                                                    var sizeDictionary = allBranchTableSizeDictionary[syncPair.Key.Wid];
                                                    var tableNames = syncPair.Value.Select(table => table.TableName);
                                                    return sizeDictionary.Where(sizePair => tableNames.Contains(sizePair.Key)).Sum(sizePair => sizePair.Value);
                                                });
            }
            catch (Exception ex)
            {
                allBranchTableSizeDictionary = new Dictionary<int, Dictionary<string, long>>();
                overallSize = 0;
                results.Add(task + " FAILED" + Environment.NewLine + ex.Message);
                ExceptionHandler(ex);
            }

            if (overallSize != 0)
            {
                // Once cancelled, every later table of every later database fails at once.
                bool killed = false;
                foreach (var databaseTables in tablesToSync)
                {
                    var database = databaseTables.Key;
                    var tables = databaseTables.Value;

                    string databaseTypeName = database.GetType().Name + " " + database.Wid;

                    // A database with nothing pending is skipped, with only the pause.
                    if (!allBranchTableSizeDictionary.ContainsKey(database.Wid))
                    {
                        if (RunIndefinitely)
                            Thread.Sleep(100);
                        continue;
                    }

                    try
                    {
                        task = "Checking Pending Tables for: " + databaseTypeName;
                        ReportProgress(getPercentage(overallProgressSize, overallSize), new Progress { InProgress = true, OverallProgressSize = overallProgressSize, OverallSize = overallSize, Task = killed ? "Cancelling" : task });

                        var tableSizeDictionary = allBranchTableSizeDictionary[database.Wid];
                        // ToArray fixes the list once, so the filter runs a single time per table.
                        var pendingTables = tables.Where(table => DatabaseTableFilter(database, table) && tableSizeDictionary.ContainsKey(table.TableName)).ToArray();

                        if (pendingTables.Length == 0)
                        {
                            if (RunIndefinitely)
                                Thread.Sleep(100);
                            continue;
                        }

                        foreach (Table table in pendingTables)
                        {
                            task = databaseTypeName + ": " + table.DisplayName;
                            // One Progress instance is reused for the whole table and changed
                            // after each report, so a ProgressChanged handler that keeps a
                            // reference also sees later values.
                            Progress progress = new Progress { InProgress = true, OverallSize = overallSize, OverallProgressSize = overallProgressSize, TableSize = tableSizeDictionary == null ? 0 : tableSizeDictionary[table.TableName], TableProgressSize = 0, Table = table, Task = killed ? "Cancelling" : task };
                            ReportProgress(getPercentage(overallProgressSize, overallSize), progress);
                            try
                            {
                                if (killed)
                                {
                                    throw new Exception("User cancelled operation");
                                }
                                // Repeats DataTask up to MaximumOperations times, or until one of
                                // the breaks when MaximumOperations is 0.
                                for (int i = 0; (i < this.MaximumOperations) || this.MaximumOperations == 0; i++)
                                {
                                    long tableProgressSize = DataTask(database, table);
                                    overallProgressSize += tableProgressSize;
                                    progress.TableProgressSize += tableProgressSize;
                                    progress.OverallProgressSize = overallProgressSize;
                                    ReportProgress(getPercentage(overallProgressSize, overallSize), progress);
                                    // Cancellation is checked after each batch. A table that is
                                    // not finished fails with the cancel message, while one that
                                    // has reached its size, for example 500 of 500, is allowed to
                                    // end normally. From then on killed makes every later table
                                    // fail at once.
                                    if (CancellationPending)
                                    {
                                        killed = true;
                                        e.Cancel = true;
                                        if (progress.TableProgressSize < progress.TableSize)
                                        {
                                            throw new Exception("User cancelled operation");
                                        }
                                    }
                                    if (RunIndefinitely)
                                        Thread.Sleep(100);
                                    // Ends the table when a batch returns 0. It also ends when the
                                    // table's pending size is exactly 100000, the row cap of the
                                    // fetcher's count query, and that many units have been
                                    // processed.
                                    if ((progress.TableSize == 100000 && progress.TableProgressSize == progress.TableSize) || tableProgressSize == 0)
                                    {
                                        break;
                                    }
                                }
                                results.Add(task + " SUCCESS");
                            }
                            catch (Exception ex)
                            {
                                results.Add(task + " FAILED" + Environment.NewLine + ex.Message);
                                ExceptionHandler(ex);
                            }
                            // Sends the table's final report with InProgress false, whether it
                            // succeeded or failed.
                            progress.InProgress = false;
                            progress.Task = killed ? "Cancelling" : task;
                            ReportProgress(getPercentage(overallProgressSize, overallSize), progress);
                            if (RunIndefinitely)
                                Thread.Sleep(100);
                        }
                        if (RunIndefinitely)
                            Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        // An error outside a single table's handling, such as in the filter, adds
                        // one FAILED line and moves on to the next database.
                        results.Add(task + " FAILED" + Environment.NewLine + ex.Message);
                        ExceptionHandler(ex);
                    }
                }
            }
            else
            {
                //There is no pending data to process
                results.Add("No data to process.");
                // With nothing to do the bar jumps to 100 while keeping the sizing task text.
                ReportProgress(100, new Progress { InProgress = true, Task = task });
            }
            // One line per processed table, in order, preceded by any sizing failure.
            e.Result = string.Join(Environment.NewLine, results.ToArray());

            if (RunIndefinitely)
                Thread.Sleep(100);
            // BackgroundWorker.OnDoWork raises the DoWork event, so any DoWork handler attached by
            // a caller runs only after this loop, with e.Result already set.
            base.OnDoWork(e);
        }

        /// <summary>
        /// UserState for ReportProgress. Its size and task setters are internal, so only this
        /// assembly fills them.
        /// </summary>
        public class Progress : IProgress
        {
            public Table Table { get; set; }
            public bool InProgress { get; set; }
            public long OverallSize { get; internal set; }
            public long OverallProgressSize { get; internal set; }
            public long TableSize { get; internal set; }
            public long TableProgressSize { get; internal set; }
            public string Task { get; internal set; }
        }

        /// <summary>
        /// Returns dictionary of dictionary containing branch ids and table size for each branch
        /// </summary>
        public Dictionary<int, Dictionary<string, long>> GetAllBranchPendingTables()
        {
            var tableSizeDictionary = new Dictionary<int, Dictionary<string, long>>();
            foreach (var pair in this.DatabaseTablesToSync)
            {
                var singleDictionary = this.GetDbPendingTables(pair.Key);
                if (singleDictionary.Count != 0)
                {
                    // Add throws if two listed databases share a Wid, which makes the sizing phase
                    // fail.
                    tableSizeDictionary.Add(pair.Key.Wid, singleDictionary);
                }
            }
            return tableSizeDictionary;
        }
    }

    /// <summary>
    /// Downloads each table's pending file from the listed database; a batch's amount is the
    /// downloaded file's length in bytes.
    /// </summary>
    public class DataDownloaderBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataDownloaderBackgroundWorker(DataDownloader downloader, Database toDatabase, bool runIndefinitely, int maximumOperations = 0) :
            base(maximumOperations)
        {
            DataDownloader = downloader;
            this.ToDatabase = toDatabase;
            this.RunIndefinitely = runIndefinitely;
        }

        public DataDownloader DataDownloader { get; private set; }
        public Database ToDatabase { get; private set; }

        override public bool DatabaseTableFilter(Database database, Table table)
        {
            // The listed database is checked as the source and ToDatabase as the target.
            return table.IsValid(database.Wid, ToDatabase.Wid);
        }

        public override long DataTask(Database database, Table table)
        {
            var fileDownloaded = this.DataDownloader.DownloadFrom(database.Wid, table.TableName);
            if (fileDownloaded == null)
            {
                // No file means nothing was left, and returning 0 ends the table's loop.
                return 0;
            }
            return (new FileInfo(fileDownloaded).Length);
        }

        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            return this.DataDownloader.GetDbPendingTables(db.Wid);
        }
    }

    /// <summary>
    /// Builds outgoing packages from FromDatabase for each listed database; a batch's amount is the
    /// package's row count.
    /// </summary>
    public class DataFetcherBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataFetcherBackgroundWorker(DataFetcher fetcher, Database fromDatabase, Factories.ITableNodeFactory tableNodeFactory, bool runIndefinitely, int maximumOperations = 0) :
            base(maximumOperations)
        {
            DataFetcher = fetcher;
            this.FromDatabase = fromDatabase;
            TableNodeFactory = tableNodeFactory;
            RunIndefinitely = runIndefinitely;
        }

        public DataFetcher DataFetcher { get; private set; }
        public Database FromDatabase { get; private set; }
        public Factories.ITableNodeFactory TableNodeFactory { get; private set; }

        public override long DataTask(Database database, Table table)
        {
            // The table node is keyed by FromDatabase's id, while the reader's ToDatabase is the
            // listed database.
            var syncReader = new Repositories.SyncReader(database, this.TableNodeFactory.CreateTableNode(table.TableName, FromDatabase.Wid))
            {
                ToDatabase = database
            };
            return this.DataFetcher.CreatePackage(syncReader).RowCount;
        }

        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            // Counts rows in FromDatabase's sync table that carry the listed database's id and
            // this table's name. The inner query takes at most 100000 rows, so no count exceeds
            // that. Only tables with a count above 0 are added.
            var dictionary = new Dictionary<string, long>();
            var tables = db.Tables.Where(table => (DatabaseTableFilter(db, table))).ToList();

            var syncSchema = this.FromDatabase.SyncSchema;
            foreach (var table in tables)
            {
                var query = (new Helpers.QueryBuilder(syncSchema.SyncTableName))
                   .Where(new string[] { syncSchema.SyncDbIdColumnName }, new object[][] { new object[] { db.Wid } })
                   .AndWhere(new string[] { syncSchema.SyncTableNameColumnName + " = '" + (table.TableName ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'" })
                   .Take(100000)
                   .GenerateQuery();
                var result = (new Helpers.QueryBuilder("(" + query + ")A")).SelectRaw("COUNT(*)").Execute();
                if (long.Parse(result.Rows[0][0].ToString()) > 0)
                {
                    dictionary.Add(table.TableName, long.Parse(result.Rows[0][0].ToString()));
                }
            }
            return dictionary;
        }

        override public bool DatabaseTableFilter(Database database, Table table)
        {
            // The argument order is reversed from the other subclasses: FromDatabase is the source
            // and the listed database is the target.
            return table.IsValid(FromDatabase.Wid, database.Wid);
        }
    }

    /// <summary>
    /// Applies pending data to each listed database with one PatchOnce call per batch, through a
    /// table node keyed by that database's id.
    /// </summary>
    public class DataPatcherBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataPatcherBackgroundWorker(DataPatcher patcher, Database toDatabase, Factories.ITableNodeFactory tableNodeFactory, bool runIndefinitely, int maximumOperations = 0) :
            base(maximumOperations)
        {
            DataPatcher = patcher;
            TableNodeFactory = tableNodeFactory;
            ToDatabase = toDatabase;
            RunIndefinitely = runIndefinitely;
        }

        public Factories.ITableNodeFactory TableNodeFactory { get; private set; }
        public DataPatcher DataPatcher { get; private set; }
        public Database ToDatabase { get; private set; }

        public override long DataTask(Database database, Table table)
        {
            var syncWriter = new Repositories.SyncWriter(database, this.TableNodeFactory.CreateTableNode(table.TableName, database.Wid));
            return this.DataPatcher.PatchOnce(syncWriter);

        }

        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            return this.DataPatcher.GetDbPendingTables(db.Wid);
        }

        override public bool DatabaseTableFilter(Database database, Table table)
        {
            return table.IsValid(database.Wid, ToDatabase.Wid);
        }
    }

    /// <summary>
    /// Downloads and applies pending data for each listed database in one call per batch; the
    /// amount is whatever DownloadAndPatch returns.
    /// </summary>
    public class DataReceiverBackgroundWorker : BaseDataProcessBackgroundWorker
    {
        public DataReceiver DataReceiver { get; private set; }
        public Database ToDatabase { get; private set; }
        public Factories.ITableNodeFactory TableNodeFactory { get; private set; }

        public DataReceiverBackgroundWorker(DataReceiver receiver, Database toDatabase, Factories.ITableNodeFactory tableNodeFactory, bool runIndefinitely, int maximumOperations = 0) :
            base(maximumOperations)
        {
            this.DataReceiver = receiver;
            this.ToDatabase = toDatabase;
            this.TableNodeFactory = tableNodeFactory;
            this.RunIndefinitely = runIndefinitely;
        }

        override public bool DatabaseTableFilter(Database database, Table table)
        {
            // The listed database is checked as the source and ToDatabase as the target.
            return table.IsValid(database.Wid, ToDatabase.Wid);
        }

        public override long DataTask(Database database, Table table)
        {
            var syncWriter = new Repositories.SyncWriter(database, this.TableNodeFactory.CreateTableNode(table.TableName, database.Wid));
            return this.DataReceiver.DownloadAndPatch(syncWriter, database.Wid, table.TableName);
        }

        public override Dictionary<string, long> GetDbPendingTables(Database db)
        {
            return this.DataReceiver.GetDbPendingTables(db.Wid);
        }
    }
}
