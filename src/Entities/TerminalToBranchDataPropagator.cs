/*
 * Records which branches must receive the rows of a data pack coming up from a terminal.
 * PropagateData takes the terminal's own branch as the destination, reads the ids of the other
 * branches and pairs row ids with branch ids by the destination table's sync type. All fans out to
 * every other branch, upward types target the main branch, and downward types fan out when the
 * destination is the main branch. The pairs are inserted into the branch sync table when there are
 * any. Unlike the branch-to-terminal path, no transaction or version check wraps this work.
 */
using AutoSync.Helpers;
using AutoSync.Factories;
using AutoSync.Repositories;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AutoSync.Entities
{
    public class TerminalToBranchDataPropagator : IDataPropagator
    {
        public TerminalToBranchDataPropagator(Terminal sourceDatabase, IDbTablesFactory destinationDbTablesFactory)
        {
            DestinationDbTablesFactory = destinationDbTablesFactory;
            SourceDatabase = sourceDatabase;
        }

        public void PropagateData(DataPack dataPack, TableNode tableNode)
        {
            // The constructor takes a Terminal, so this cast holds; the terminal's BranchId
            // becomes the destination Wid.
            var destinationDb = new Branch(((Terminal)SourceDatabase).BranchId, DestinationDbTablesFactory);
            // The ids are copied so the caller's WidList stays unchanged.
            var referenceIds = new List<long>();
            dataPack.WidList.ForEach(x => referenceIds.Add(x));
            var syncTable = new DataTable(destinationDb.SyncSchema.SyncTableName);
            syncTable.Columns.Add(destinationDb.SyncSchema.SyncTableNameColumnName);
            syncTable.Columns.Add(destinationDb.SyncSchema.SyncReferenceIdColumnName);
            syncTable.Columns.Add(destinationDb.SyncSchema.SyncDbIdColumnName);

            var sourceTable = SourceDatabase.Tables.SingleOrDefault(x => x.TableName == dataPack.MainTable);
            var destinationTable = destinationDb.Tables.SingleOrDefault(x => x.TableName == dataPack.MainTable);
            if (sourceTable == null || destinationTable == null)
                return;

            // Every branch except the destination branch itself.
            var destinationdbIds = (from DataRow row in new QueryBuilder(destinationDb.SyncSchema.DbTableName)
                                    .Select(destinationDb.SyncSchema.DbIdColumnName)
                                    .AndWhere(destinationDb.SyncSchema.DbIdColumnName + " <> " + destinationDb.Wid)
                                    .Execute().AsEnumerable()
                                    select long.Parse(row[destinationDb.SyncSchema.DbIdColumnName].ToString())).ToArray();

            // With All, every row id goes to every other branch.
            if (destinationTable.SyncType == SyncType.All)
            {
                foreach (var destinationdbId in destinationdbIds)
                {
                    foreach (var referenceId in referenceIds)
                    {
                        syncTable.Rows.Add(tableNode.TableName, referenceId, destinationdbId);
                    }
                }
            }
            else
            {
                if (destinationTable.SyncType == SyncType.SubToMain || destinationTable.SyncType == SyncType.MainToSubAndSubToMain)
                {
                    // For upward types, a destination branch that is not the main branch passes
                    // the ids on to the main branch id.
                    if (destinationDb.SyncSchema.MainDbId != destinationDb.Wid)
                    {
                        foreach (var referenceId in referenceIds)
                        {
                            syncTable.Rows.Add(tableNode.TableName, referenceId, destinationDb.SyncSchema.MainDbId);
                        }
                    }
                }
                if (destinationTable.SyncType == SyncType.MainToSub || destinationTable.SyncType == SyncType.MainToSubAndSubToMain)
                {
                    // For downward types, ids fan out to every other branch only when the
                    // destination is the main branch. For MainToSubAndSubToMain exactly one of the
                    // two blocks runs, because one tests equality and the other inequality of the
                    // same two values.
                    if (destinationDb.SyncSchema.MainDbId == destinationDb.Wid)
                    {
                        foreach (var destinationdbId in destinationdbIds)
                        {
                            foreach (var referenceId in referenceIds)
                            {
                                syncTable.Rows.Add(tableNode.TableName, referenceId, destinationdbId);
                            }
                        }
                    }
                }
            }

            if (syncTable.Rows.Count != 0)
                TableRepository.InsertDataTable(syncTable);
        }

        /// <summary>
        /// The destination branch's table list is built from this factory on each call.
        /// </summary>
        public AutoSync.Factories.IDbTablesFactory DestinationDbTablesFactory { get; private set; }

        /// <summary>
        /// This holds the source terminal, always a Terminal because of the constructor's parameter
        /// type.
        /// </summary>
        public AutoSync.Entities.Database SourceDatabase { get; private set; }
    }
}
