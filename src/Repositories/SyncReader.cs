/*
 * Gathers a batch of rows queued for one target database in a sync table, together with the
 * related rows from a tree of tables, and later deletes the handled queue entries. GetData reads
 * up to MAIN_TABLE_SYNC_RATE distinct reference ids for the root table, records the sync table's
 * highest id, and then walks the TableNode tree. Each level's reference values select the next
 * level's rows by foreign key, and every table goes into one shared DataSet. The resulting
 * DataPack carries the ids and that highest id, which DeleteFromSyncTable needs so that only
 * entries at or below it are removed.
 */
using AutoSync.Entities;
using AutoSync.Helpers;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AutoSync.Repositories
{
    public class SyncReader : ISyncReader
    {
        /// <summary>
        /// Caps how many distinct reference ids one GetData call reads, through Take on the grouped
        /// sync query.
        /// </summary>
        public const int MAIN_TABLE_SYNC_RATE = 100;
        public Database ToDatabase { get; set; }
        public TableNode TableNode { get; set; }

        public SyncReader(Database toDatabase, TableNode tableNode)
        {
            ToDatabase = toDatabase;
            TableNode = tableNode;
        }

        public DataPack GetData()
        {
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                var wids = GetWidsFromSyncTable();
                // Read after the ids, so entries queued after this point get higher ids and
                // survive the bounded delete for the next run.
                var lastIdFromSyncTable = GetLastIdFromSyncTable();

                // Passing null is fine because the root branch below always creates the DataSet
                // that every child level then fills.
                var dataSet = GetDataRecursive(null, TableNode, wids);
                return new DataPack(TableNode.TableName, wids.Count, wids, dataSet)
                {
                    LastIdFromSyncTable = lastIdFromSyncTable,
                };
            });
        }

        /// <summary>
        /// Get all data from the tables of the sync nodes and add
        /// a table for each one of them to the dataset.
        /// </summary>
        private DataSet GetDataRecursive(DataSet dataSet, TableNode tableNode, List<long> referenceKeys)
        {
            return MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                // By default rows are matched on ForeignKey against the parent's values, with one
                // single-value argument array per value, e.g. ids 5 and 9 give {5} and {9}.
                string[] whereKey = {tableNode.ForeignKey};
                object[][] whereArgs = referenceKeys.Select(x => new object[] {x}).ToArray();

                // If the TableNode has no parent, then this is the root node
                // and those ids that are gathered are the exported ones
                if (tableNode.Parent == null)
                {
                    dataSet = new DataSet();
                    // The root matches its own ReferenceKey instead, since the ids came from the
                    // sync table rather than a parent table.
                    whereKey = new[] {tableNode.ReferenceKey};
                }

                // Check if the table of this TableNode exists.
                if (!CheckTable(tableNode.ToString())) return dataSet;

                #region BranchPriceFilter handling
                // When the target lacks full branch prices, rows are matched on the composite key
                // instead, one (branch Wid, reference value) pair per allowed branch and value;
                // for example, 2 branches and 3 values give 6 argument arrays. Allowed branches
                // are those with full prices, the local database and the target.
                if ((tableNode.NodeOptions & TableNodeOptions.BranchPriceFilter) ==
                    TableNodeOptions.BranchPriceFilter && !ToDatabase.FullBranchPrice)
                {
                    var list = new List<object[]>();
                    var filtered = BranchRepository
                        .GetAll()
                        .Where(b => b.FullBranchPrice || b.Wid == WelrinexDbHelper.LocalDatabase.Wid || (b.Wid == ToDatabase.Wid));
                    whereKey = tableNode.CompositeUniqueKey.ToArray();
                    foreach (var branch in filtered)
                    {
                        referenceKeys.ForEach(r =>
                        {
                            list.Add(new object[] { branch.Wid, r });
                        });
                    }
                    whereArgs = list.ToArray();
                }
                #endregion

                // Build the query
                var table = new QueryBuilder(tableNode.ToString())
                    .Where(whereKey, whereArgs)
                    .AndWhere(tableNode.WhereArgs.ToArray())
                    .GroupBy(tableNode.CompositeUniqueKey.ToArray())
                    .Execute();

                // Only the root table is actually narrowed here, because FilterDataTables returns
                // child tables unchanged.
                if ((tableNode.NodeOptions & TableNodeOptions.ForUpdate) == TableNodeOptions.ForUpdate)
                {
                    table = FilterDataTables(table, tableNode);
                }

                // Add the table to the node
                dataSet.Tables.Add(table);

                // If node has children, iterate recursively and add them as well
                if (tableNode.Children.Count != 0)
                {
                    // The child level is keyed by this table's ReferenceKey values, read as text
                    // and parsed to long.
                    var wids = table
                        .AsEnumerable()
                        .Select(row => long.Parse(row[tableNode.ReferenceKey].ToString()))
                        .ToList();
                    foreach (var childTableNode in tableNode.Children)
                    {
                        // The return value is ignored because each child adds its table to the
                        // same DataSet instance.
                        GetDataRecursive(dataSet, childTableNode, wids);
                    }
                }
                return dataSet;
            });
        }

        /// <summary>
        /// Get the WIDs of the rows, which must be exported, from sync table.
        /// </summary>
        /// <returns>WIDs</returns>
        public List<long> GetWidsFromSyncTable()
        {
            var schema = ToDatabase.SyncSchema;
            // Grouping on the reference id makes the ids distinct, so several queued entries for
            // one row count once toward the limit of 100.
            var sqlQuery = new QueryBuilder(schema.SyncTableName)
                .Select(new[] { schema.SyncReferenceIdColumnName })
                .Where(
                    new[] { schema.SyncTableNameColumnName, schema.SyncDbIdColumnName },
                    new[] { new object[] { TableNode.TableName, ToDatabase.Wid } })
                .GroupBy(new[] { schema.SyncReferenceIdColumnName })
                .Take(MAIN_TABLE_SYNC_RATE);

            var table = sqlQuery.Execute();

            var wids = table
                .AsEnumerable()
                .Select(row => long.Parse(row[schema.SyncReferenceIdColumnName].ToString()))
                .ToList();

            return wids;
        }

        public void DeleteFromSyncTable(List<long> wids, long lastIdFromSyncTable)
        {
            // An empty batch issues no delete at all.
            if (wids.Count == 0)
            {
                return;
            }

            var schema = ToDatabase.SyncSchema;
            var val = "`" + schema.SyncDbIdColumnName + "` = " + ToDatabase.Wid;
            // Entries are removed only when they match a listed reference id, this root table, the
            // target database and an id at or below the recorded maximum.
            TableRepository.DeleteTableEntries(schema.SyncTableName, 
                new [] {schema.SyncReferenceIdColumnName},
                wids.Select(wid => new object[] { wid }).ToArray(),
                new[]
                {
                    "`" + schema.SyncTableNameColumnName + "` = '" + MySqlHelper.EscapeString(TableNode.TableName) + "'",
                    val,
                    "`id` <= " + lastIdFromSyncTable
                });
        }

        /// <summary>
        /// Find the count of rows in the sync table, which
        /// are not exported yet.
        /// </summary>
        /// <returns>The count of rows</returns>
        public int GetWidCountFromSyncTable()
        {
            var schema = ToDatabase.SyncSchema;
            // This counts queue entries rather than distinct ids, so duplicates for one row each
            // add to the total.
            var table = new QueryBuilder(ToDatabase.SyncSchema.SyncTableName)
                .SelectRaw("COUNT(*)")
                .Where
                    (
                        new[] { schema.SyncTableNameColumnName, schema.SyncDbIdColumnName },
                        new[] { new object[] { TableNode.TableName, ToDatabase.Wid } }
                    )
                .Execute();
            return int.Parse(table.Rows[0][0].ToString());
        }

        private long GetLastIdFromSyncTable()
        {
            var table = new QueryBuilder(ToDatabase.SyncSchema.SyncTableName)
                .SelectRaw("MAX(`id`)")
                .Execute();

            var maxId = table.Rows[0][0];
            // MAX over an empty table yields NULL; long.MaxValue then makes the later `id <=`
            // bound exclude nothing.
            if (maxId is DBNull)
            {
                return long.MaxValue;
            }
            return long.Parse(maxId.ToString());
        }

        private bool CheckTable(string tableName)
        {
            // Returns true when SHOW TABLES lists at least one match for the escaped name.
            var table = new SqlQuery("SHOW TABLES LIKE '" + MySqlHelper.EscapeString(tableName) + "'")
                .ExecuteReader();
            return table.Rows.Count > 0;
        }

        public DataTable FilterDataTables(DataTable dataTable, TableNode tableNode)
        {
            if (tableNode.Parent == null)
            {
                // Only rows where the local database is the sending or receiving branch are kept;
                // both columns are read as int.
                var filtered = dataTable
                    .AsEnumerable()
                    .Where((r => r.Field<int>("frombranchid") == WelrinexDbHelper.LocalDatabase.Wid || r.Field<int>("tobranchid") == WelrinexDbHelper.LocalDatabase.Wid));

                // Clone copies the schema without rows, so the result keeps the same columns but
                // holds only the filtered rows.
                var clone = dataTable.Clone();
                filtered.CopyToDataTable(clone, LoadOption.OverwriteChanges);

                return clone;
            }
            return dataTable;
        }
    }
}
