/*
 * Records which terminals must receive the rows of a data pack that flows from a branch down to
 * its terminals. PropagateData copies the pack's row ids and reads the target terminal numbers
 * from the terminal table. It then pairs each row id with one or more terminal numbers, choosing
 * by the destination table's sync type and by the source and destination DatabaseIdSource values.
 * The pairs are written as rows of the terminal sync table inside one MySQL transaction, and
 * nothing is written when no pair results. The two properties are set once in the constructor and
 * read on every call.
 */
using AutoSync.Factories;
using AutoSync.Helpers;
using AutoSync.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AutoSync.Entities
{
    public class BranchToTerminalDataPropagator : IDataPropagator
    {
        public BranchToTerminalDataPropagator(Branch sourceDatabase, IDbTablesFactory destinationDbTablesFactory)
        {
            DestinationDbTablesFactory = destinationDbTablesFactory;
            SourceDatabase = sourceDatabase;
        }

        /// <summary>
        /// The work runs inside MySqlTransactionScope.ExecuteTransaction, so each early return
        /// leaves the delegate without inserting anything. The connection argument is not used
        /// here; queries go through QueryBuilder and TableRepository.
        /// </summary>
        public void PropagateData(DataPack dataPack, TableNode tableNode)
        {
            MySqlTransactionScope.ExecuteTransaction(delegate (MySql.Data.MySqlClient.MySqlConnection connection)
            {
                // A local database version below 3 skips propagation entirely.
                if (WelrinexDbHelper.LocalDatabaseVersion < 3) return;
                // This Terminal, with Wid and BranchId of -1, only supplies the terminal sync
                // schema, the destination table list from the factory and the row-id mapping.
                var destinationDb = new Terminal(-1, -1, DestinationDbTablesFactory);
                // The ids are copied so the removals below do not change the caller's WidList,
                // which every copy of the DataPack struct shares.
                var referenceIds = new List<long>();
                dataPack.WidList.ForEach(x => referenceIds.Add(x));
                // The column order is table name, reference id, terminal number, and every
                // Rows.Add call below follows it.
                var syncTable = new DataTable(destinationDb.SyncSchema.SyncTableName);
                syncTable.Columns.Add(destinationDb.SyncSchema.SyncTableNameColumnName);
                syncTable.Columns.Add(destinationDb.SyncSchema.SyncReferenceIdColumnName);
                syncTable.Columns.Add(destinationDb.SyncSchema.SyncDbIdColumnName);
                // Terminal numbers come from the terminal table; the filter against Wid -1 keeps
                // every row whose number is not -1.
                var destinationdbIds = (from DataRow row in new QueryBuilder(destinationDb.SyncSchema.DbTableName)
                                        .Select(destinationDb.SyncSchema.DbIdColumnName)
                                        .AndWhere(destinationDb.SyncSchema.DbIdColumnName + " <> " + destinationDb.Wid)
                                        .Execute().AsEnumerable()
                                        select long.Parse(row[destinationDb.SyncSchema.DbIdColumnName].ToString())).ToArray();

                // SingleOrDefault throws if a database lists two tables with the same name; a
                // table missing on either side ends the call with no rows.
                var sourceTable = SourceDatabase.Tables.SingleOrDefault(x => x.TableName == dataPack.MainTable);
                var destinationTable = destinationDb.Tables.SingleOrDefault(x => x.TableName == dataPack.MainTable);
                if (sourceTable == null || destinationTable == null)
                    return;
                // SyncType All sends every row id to every terminal, so 3 ids and 4 terminals give
                // 12 rows.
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
                else if (destinationTable.SyncType == SyncType.MainToSub || destinationTable.SyncType == SyncType.MainToSubAndSubToMain)
                {

                    // Remove existing rows
                    switch (sourceTable.DatabaseIdSource)
                    {
                        // Only MainToSub and MainToSubAndSubToMain reach this switch; SubToMain
                        // and any other sync type add no rows. This first switch prunes the ids by
                        // the source table's DatabaseIdSource before any target is chosen.
                        case DatabaseIdSource.TerminalNoColumn:
                            throw new Exception("A branch table should not contain DatabaseIdSource.TerminalColumn");
                        // None keeps every id.
                        case DatabaseIdSource.None:
                            break;
                        case DatabaseIdSource.Wid:
                            // Only ids that GetDbIdFromRowId maps to 0 are kept, such as ids of 8
                            // to 10 characters; an id that maps to a terminal number is dropped.
                            referenceIds.RemoveAll(x => destinationDb.GetDbIdFromRowId(x) != 0);
                            break;
                        default:
                            // For the branch-column sources, the query below finds ids whose rows
                            // carry branch columns not equal to this branch's Wid, and those ids
                            // are removed. Any other source value throws.
                            var whereConditions = new List<string>();
                            whereConditions.Add(tableNode.ReferenceKey + " IN (" + string.Join(", ", referenceIds.Select(x => x.ToString()).ToArray()) + ")");

                            switch (sourceTable.DatabaseIdSource)
                            {
                                case DatabaseIdSource.BranchIdColumn:
                                    whereConditions.Add("branchid <> " + SourceDatabase.Wid);
                                    break;
                                case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                                    whereConditions.Add("frombranchid <> " + SourceDatabase.Wid);
                                    whereConditions.Add("tobranchid <> " + SourceDatabase.Wid);
                                    break;
                                case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                                    whereConditions.Add("branchid <> " + SourceDatabase.Wid);
                                    whereConditions.Add("forbranchid <> " + SourceDatabase.Wid);
                                    break;
                                case DatabaseIdSource.BranchIdAndForBranchColumn:
                                    whereConditions.Add("branchid <> " + SourceDatabase.Wid);
                                    whereConditions.Add("forbranch <> " + SourceDatabase.Wid);
                                    break;
                                case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                                    whereConditions.Add("branchid <> " + SourceDatabase.Wid);
                                    whereConditions.Add("tobranchid <>" + SourceDatabase.Wid);
                                    break;
                                default:
                                    throw new Exception("DatabaseIdSource set to Table is not supported.");
                            }
                            (from DataRow row in new QueryBuilder(tableNode.TableName)
                             .Select(tableNode.ReferenceKey)
                             .Where(new[] { tableNode.ReferenceKey }, referenceIds.Select(x => new object[] { x }).ToArray())
                             .AndWhere(whereConditions.ToArray())
                             .Execute().AsEnumerable()
                             select long.Parse(row[tableNode.ReferenceKey].ToString())).ToList().ForEach(wid => referenceIds.Remove(wid));
                            break;
                    }
                    // If every id was removed, the delegate returns here and nothing is inserted.
                    if (referenceIds.Count == 0) return;
                    switch (destinationTable.DatabaseIdSource)
                    {
                        // Each row's own terminalno column picks its terminal; the comment below
                        // covers the value 0.
                        case DatabaseIdSource.TerminalNoColumn:
                            (from DataRow row in new QueryBuilder(tableNode.TableName)
                             .Select(tableNode.ReferenceKey, "terminalno")
                             .AndWhere(tableNode.ReferenceKey + " IN (" + string.Join(", ", referenceIds.Select(x => x.ToString()).ToArray()) + ")")
                             .Execute().AsEnumerable()
                             select row).ToList().ForEach(delegate (DataRow row)
                             {
                                 // A terminal number of 0 marks a row with no owning terminal, so
                                 // that row goes to every terminal, as an unmapped row id does.
                                 if (row["terminalno"].ToString() != "0")
                                     syncTable.Rows.Add(tableNode.TableName, row[tableNode.ReferenceKey], row["terminalno"].ToString());
                                 else
                                     foreach (var destinationdbId in destinationdbIds)
                                         syncTable.Rows.Add(tableNode.TableName, row[tableNode.ReferenceKey], destinationdbId);
                             });
                            break;
                        // An id mapped to a terminal number goes to that terminal only, and an id
                        // mapped to 0 goes to every terminal. For a 15-character id, the number is
                        // parsed from its third and fourth characters.
                        case DatabaseIdSource.Wid:
                            foreach (var referenceId in referenceIds)
                            {
                                var databaseId = destinationDb.GetDbIdFromRowId(referenceId);
                                if (databaseId == 0L)
                                {
                                    foreach (var destinationdbId in destinationdbIds)
                                    {
                                        syncTable.Rows.Add(tableNode.TableName, referenceId, destinationdbId);
                                    }
                                }
                                else
                                {
                                    syncTable.Rows.Add(tableNode.TableName, referenceId, databaseId);
                                }
                            }
                            break;
                        // These sources carry no terminal column, so every remaining id goes to
                        // every terminal.
                        case DatabaseIdSource.None:
                        case DatabaseIdSource.FromBranchAndToBranchIdColumn:
                        case DatabaseIdSource.BranchIdAndForBranchIdColumn:
                        case DatabaseIdSource.BranchIdAndForBranchColumn:
                        case DatabaseIdSource.BranchIdAndToBranchIdColumn:
                        case DatabaseIdSource.BranchIdColumn:
                            foreach (var destinationdbId in destinationdbIds)
                            {
                                foreach (var referenceId in referenceIds)
                                {
                                    syncTable.Rows.Add(tableNode.TableName, referenceId, destinationdbId);
                                }
                            }
                            break;

                        default:
                            throw new Exception("DatabaseIdSource set to Table is not supported.");
                    }
                }


                // An empty table means no insert, so a pack with no targets leaves the sync table
                // untouched.
                if (syncTable.Rows.Count != 0)
                    TableRepository.InsertDataTable(syncTable);
            });
        }

        /// <summary>
        /// The destination terminal's table list is built from this factory on each PropagateData
        /// call.
        /// </summary>
        public AutoSync.Factories.IDbTablesFactory DestinationDbTablesFactory { get; private set; }

        /// <summary>
        /// This is the branch the data comes from; its Wid fills the branch-column filters, and its
        /// table list gives the source DatabaseIdSource.
        /// </summary>
        public AutoSync.Entities.Database SourceDatabase { get; private set; }
    }
}
