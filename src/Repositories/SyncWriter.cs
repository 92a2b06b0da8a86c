using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AutoSync.Helpers;
using AutoSync.Entities;
using MySql.Data.MySqlClient;
using System.Windows.Forms;

namespace AutoSync.Repositories
{
    public class SyncWriter : ISyncWriter
    {
        /// <summary>
        /// Used two ways: as the Wid that marks the main database when compared with
        /// FromDatabase.Wid, and as the row rate for delete and insert on head tables.
        /// </summary>
        public const int MAIN_TABLE_INSERT_DELETE_RATE = 10;
        
        //The database where we will get the data for syncing
        public Database FromDatabase { get; set; }
        public TableNode TableNode { get; set; }

        public SyncWriter(Database fromDatabase, TableNode tableNode)
        {
            this.FromDatabase = fromDatabase;
            this.TableNode = tableNode;
        }

        public void PutData(DataPack dataPack)
        {
            PutData(dataPack, null);
        }

        public void PutData(DataPack dataPack, IDataPropagator dataPropagator)
        {
            // The recursive calls open their own ExecuteTransaction scopes inside this one, so
            // propagation runs after every table in the tree has been written.
            MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                PutDataRecursive(dataPack.DataSet, TableNode, dataPack.WidList);

                if (dataPropagator != null)
                    dataPropagator.PropagateData(dataPack, TableNode);
                
            });
        }

        private void PutDataRecursive(DataSet dataSet, TableNode tableNode, List<long> referenceKeys)
        {
            MySqlTransactionScope.ExecuteTransaction(connection =>
            {
                DataTable dataTable = dataSet.Tables[tableNode.TableName];

                if (dataTable == null)
                    return;

                string[] keys;
                object[][] whereArgs;
                List<long> childrenReferenceKeys = new List<long>();

                //Determine first the keys of child tables before deleting where they
                //are referenced
                if (tableNode.Children.Count > 0)
                {
                    // A head table's children are keyed by the incoming keys themselves. A child
                    // table's children need their keys read from the database before the delete
                    // below removes the rows holding them. The copy also keeps the clear at line
                    // 98 from emptying the children's keys.
                    if (tableNode.Parent == null)
                        childrenReferenceKeys = new List<long>(referenceKeys);
                    else
                        childrenReferenceKeys = new QueryBuilder(tableNode.TableName)
                                              .Select(tableNode.ReferenceKey)
                                              .Where(new string[] { tableNode.ForeignKey }, referenceKeys.Select(x => new object[] { x }).ToArray())
                                              .Execute().AsEnumerable().Select(x => long.Parse(x[tableNode.ReferenceKey].ToString())).ToList();
                }

                String tableName = tableNode.TableName;
                List<long> skipBranchid = new List<long>();
                List<long> skipNodeKeys = new List<long>();

                //Cases where an Outlet DB will ignore certain data coming from the main DB
                if ((this.FromDatabase.Wid == SyncWriter.MAIN_TABLE_INSERT_DELETE_RATE && (tableNode.NodeOptions & TableNodeOptions.SkipOutletData) == TableNodeOptions.SkipOutletData)
                    || this.FromDatabase.Wid != SyncWriter.MAIN_TABLE_INSERT_DELETE_RATE)
                {
                    // This applies when an outlet writes, or when main writes a SkipOutletData
                    // node. Rows of every remote branch then become candidates for skipping.
                    skipBranchid = BranchRepository.GetAll().Where(x => x.IsRemote).Select(x => Convert.ToInt64(x.Wid)).ToList();
                }


                //For these nodes only branch is allowed to sync data to main
                if ((tableNode.NodeOptions & TableNodeOptions.SkipNode) == TableNodeOptions.SkipNode)
                {
                    // For SkipNode tables, rows of every other non-remote branch are skipped as
                    // well, so only the source branch's own rows get through.
                    skipBranchid.AddRange(
                        BranchRepository.GetAll().Where(x => x.Wid != this.FromDatabase.Wid && !x.IsRemote).Select(x => Convert.ToInt64(x.Wid)).ToList()
                        );
                }


                //Special case for Head tables, the rows were not deleted 
                if (tableNode.Parent == null && this.FromDatabase.Wid != SyncWriter.MAIN_TABLE_INSERT_DELETE_RATE && (tableNode.NodeOptions & TableNodeOptions.SkipNode) == TableNodeOptions.SkipNode)
                {
                    // An outlet neither deletes nor inserts SkipNode head rows. referenceKeys is
                    // the caller's list, so clearing it also empties dataPack.WidList.
                    dataTable.Rows.Clear();
                    referenceKeys.Clear();
                }


                //Delete references owned by the branch
                if (tableNode.Parent != null)
                {
                    //For child tables
                    //Check child skipping
                    if((tableNode.NodeOptions & (TableNodeOptions.SkipNode | TableNodeOptions.SkipOutletData)) != TableNodeOptions.None)
                    {
                        //Delete this branch (ownership) only if the the Database to which we want to put the data is the main or central database.
                        //An Outlet will always override its data with the one on the main database
                        if (this.FromDatabase.Wid == SyncWriter.MAIN_TABLE_INSERT_DELETE_RATE)
                        {

                            
                            //Determine where the data came from to ignore it in deletion
                            skipNodeKeys = new QueryBuilder(tableNode.Parent.TableName)
                                    .Select(tableNode.Parent.ReferenceKey)
                                    .Where(new string[] { tableNode.Parent.ReferenceKey }, referenceKeys.Select(x => new object[] { x }).ToArray())
                                    .Execute().AsEnumerable().Select(x => long.Parse(x[tableNode.Parent.ReferenceKey].ToString())).ToList();

                            // branchid is read as int here but as long from the incoming rows. The
                            // value is converted so the comparison at line 133 matches.
                            var nodeReferences = new QueryBuilder(tableNode.TableName)
                                    .Where(new string[] { tableNode.ForeignKey }, referenceKeys.Select(x => new object[] { x }).ToArray())
                                    .Execute().AsEnumerable().Select(row => new { 
                                        Row = Convert.ToInt64(row.Field<int>("branchid")), 
                                        Reference = row.Field<long>(tableNode.ForeignKey) }).ToList();



                            //For this nodes (special case) delete data from main's branch
                            //since we don't want to copy data from the main database whenever a child row is deleted
                            foreach(var row in nodeReferences)
                            {
                                // An incoming row is dropped when the database already has a row
                                // with the same branch and parent, unless the row belongs to the
                                // source database.
                                dataTable.Rows.Cast<DataRow>().Where(r => row.Row == r.Field<long>("branchid") && row.Reference == r.Field<long>(tableNode.ForeignKey) 
                                    && !(this.FromDatabase.Wid == r.Field<long>("branchid"))).ToList().ForEach(r => r.Delete());
                            }

                        }
                        else
                        {
                            //This way we won't touch the data that came from the main database
                            skipNodeKeys = new List<long>(referenceKeys);
                        }
                    }


                    //Delete this parent's data including the children
                    foreach(long reference in skipNodeKeys)
                    {
                        // Removing from referenceKeys changes the parent's childrenReferenceKeys
                        // list. That key then leaves the delete's where args, so existing rows
                        // under it are kept, all but the source's own, deleted below.
                        dataTable.Rows.Cast<DataRow>().Where(r => skipBranchid.Contains(r.Field<long>("branchid")) &&  r.Field<long>(tableNode.ForeignKey) == reference).ToList().ForEach(r => r.Delete());
                        referenceKeys.Remove(reference);
                    }
                    // The source's own rows under these parents are replaced by the ones it sends.
                    TableRepository.DeleteTableEntries(tableNode.TableName, new[] { "branchid", tableNode.ForeignKey }, skipNodeKeys.Select(x => new object[] { this.FromDatabase.Wid, x }).ToArray());
                }



                //Handle not null data modifications
                if((tableNode.NodeOptions & TableNodeOptions.HasNoBranchInvariantId) == TableNodeOptions.HasNoBranchInvariantId)
                {
                    // Each row gives one where-arg made of its CompositeUniqueKey values in key
                    // order, so the delete matches rows one by one instead of by parent.
                    List<object[]> compositeCollection = new List<object[]>();
                    keys = tableNode.CompositeUniqueKey.ToArray();
                    foreach(DataRow row in dataTable.Rows)
                    {
                        compositeCollection.Add(keys.Select(x => row[x]).ToArray());
                    }
                    whereArgs = compositeCollection.ToArray();
                }
                else
                {
                    if (tableNode.Parent == null)
                        keys = new string[] { tableNode.ReferenceKey };
                    else
                        keys = new string[] { tableNode.ForeignKey };

                    // This is built after the removals above, so skipped parents are never
                    // deleted.
                    whereArgs = referenceKeys.Select(x => new object[] { x }).ToArray();
                }

                //Note tht update should be always placed before calling deleting or doing
                //some data manipulation on the data table and so I put it first before calling 
                //the children recursion
                if ((tableNode.NodeOptions & TableNodeOptions.ForUpdate) == TableNodeOptions.ForUpdate)
                    dataTable = UpdateTableByDate(ref whereArgs, tableNode, dataTable, FromDatabase, ref childrenReferenceKeys);


                //Call recursion of children/childnren tables
                foreach (TableNode child in tableNode.Children)
                {
                    // Each child gets its own copy of childrenReferenceKeys, so keys one child
                    // removes for its skipped parents stay in the list its later siblings see.
                    PutDataRecursive(dataSet, child, new List<long>(childrenReferenceKeys));
                }

                //Do delete/insert query
                TableRepository.DeleteTableEntries(tableNode.TableName, keys, whereArgs, tableNode.WhereArgs.ToArray(),
                    tableNode.Parent == null ? MAIN_TABLE_INSERT_DELETE_RATE : TableRepository.BulkRowRate);

                TableRepository.InsertDataTable(dataTable, tableNode.Parent == null ? MAIN_TABLE_INSERT_DELETE_RATE : TableRepository.BulkRowRate);
            
            });

        }

        
        /// <summary>
        /// Compare each row of this data table to the one In the Database
        /// and compare their last modified date
        /// </summary>
        public DataTable UpdateTableByDate(ref object[][] whereArgs, TableNode tableNode, DataTable dataTable, Database fromDatabase, ref List<long> newReferenceKeys)
        {

            // With no incoming rows, whereArgs and newReferenceKeys are left as they are.
            if (dataTable.Rows.Count == 0)
                return dataTable;

            // Child tables get an empty field name. Columns.Contains("") is false for them, so
            // only head tables are compared by date.
            string DateField = tableNode.Parent == null ? "lastmodifieddate" : "";
            string headRefKey = tableNode.Parent == null ? tableNode.ReferenceKey : tableNode.Parent.ReferenceKey;
            string nodeReference = tableNode.Parent == null ? tableNode.TableName : tableNode.Parent.TableName;
            string foreignKeyField = tableNode.Parent == null ? tableNode.ReferenceKey : tableNode.ForeignKey;

            DataTable table = dataTable;
            // Only the first element of each where-arg is used, so a composite key is filtered by
            // its first column alone.
            List<object> whereArgsCopy = whereArgs.ToList().Select(x => x[0]).ToList();
            // The rows are loaded into an empty copy, since CopyToDataTable() throws when none match.
            if (whereArgsCopy.Count > 0)
            {
                table = dataTable.Clone();
                dataTable.Rows.Cast<DataRow>().Where(r => (whereArgsCopy).Contains(r.Field<long>(foreignKeyField))).CopyToDataTable(table, LoadOption.OverwriteChanges);
            }
            else
                table.Rows.Clear();
            table.TableName = tableNode.TableName;


            //wids is the referenceKeys to Update that have their dates updated; otherwise no need for this 
            List<long> WidsForUpdate = new QueryBuilder(nodeReference).Select(headRefKey).Where(new string[] { headRefKey }, whereArgs).Execute().AsEnumerable().Select(row => long.Parse(row[headRefKey].ToString())).ToList();

            if (WidsForUpdate.Count > 0)
            {
                DataTable dt1 = table.Clone();
                table.Rows.Cast<DataRow>().Where(r => WidsForUpdate.Contains(r.Field<long>(foreignKeyField))).CopyToDataTable(dt1, LoadOption.OverwriteChanges);
                DataTable dt2 = new QueryBuilder(tableNode.TableName).Where(new string[] { foreignKeyField }, WidsForUpdate.Select(x => new object[] { x }).ToArray()).Execute();


                // Database rows and incoming rows are paired by ReferenceKey. A row present on
                // only one side takes no part in the comparison.
                foreach (var i in dt2.AsEnumerable().Join(dt1.AsEnumerable(), dt2Rows => dt2Rows[tableNode.ReferenceKey], dt1Rows => dt1Rows[tableNode.ReferenceKey], (dt2Rows, dt1Rows) => new { dt2Rows, dt1Rows }).ToList())
                {
                    //Compare dates and overwrite those data whose date is earlier than the other
                    if (i.dt1Rows.Table.Columns.Contains(DateField))
                    {
                        DateTime dt1Date = default(DateTime);
                        DateTime dt2Date = default(DateTime);
                        // A date that fails to parse stays default(DateTime). An unparsable
                        // database date therefore never wins, and an unparsable incoming date
                        // loses to any valid database date.
                        DateTime.TryParse(i.dt2Rows[DateField].ToString(), out dt2Date);
                        DateTime.TryParse(i.dt1Rows[DateField].ToString(), out dt1Date);

                        // On equal dates the incoming row is kept.
                        if (dt2Date > dt1Date)
                        {
                            // Dropping the key keeps the children of this row from being replaced.
                            newReferenceKeys.Remove(Convert.ToInt64(i.dt2Rows[headRefKey]));
                            //Remove the item from the datatable if it is present in the table
                            DataRow row = table.AsEnumerable().FirstOrDefault(x => x.Field<long>(headRefKey) == i.dt1Rows.Field<long>(headRefKey));
                            table.Rows.Remove(row);
                        }
                    }

                }
                Dictionary<object, DataRow> references = table.AsEnumerable().ToDictionary(p => p[tableNode.ReferenceKey]);
            }



            // whereArgs is rebuilt from the surviving rows, one entry per row. Several rows
            // sharing a key give repeated entries.
            whereArgs = table.AsEnumerable().Select(row => long.Parse(row[foreignKeyField].ToString())).ToList().Select(x => new object[] { x }).ToArray();

            return table;
        }


        public DataTable UpdateTable(ref object[][] whereArgs, TableNode tableNode, DataTable dataTable, Database fromDatabase, ref List<long> newReferenceKeys)
        {
            // Only these columns are copied from the incoming row onto the database row: the dates
            // and branch for head tables, recvqty for child tables.
            string[] KEYS = tableNode.Parent == null ? new string[] { "lastmodifieddate", "datereceived","currentbranch" } : new string[] { "recvqty"};

            string headRefKey = tableNode.Parent == null ? tableNode.ReferenceKey : tableNode.Parent.ReferenceKey;
            string nodeReference = tableNode.Parent == null ? tableNode.TableName : tableNode.Parent.TableName;
            string foreignKeyField = tableNode.Parent == null ? tableNode.ReferenceKey : tableNode.ForeignKey;
            string DateField = tableNode.Parent == null ? "lastmodifieddate" : "";


            // The database is queried for which head keys already exist, the same way as in
            // UpdateTableByDate.
            List<long> WidsForUpdate = new QueryBuilder(nodeReference).Select(headRefKey).Where(new string[] { headRefKey }, whereArgs).Execute().AsEnumerable().Select(row => long.Parse(row[headRefKey].ToString())).ToList();

            DataTable table = dataTable;

            if (WidsForUpdate.Count > 0)
            {

                DataTable dt1 = dataTable.Clone();
                dataTable.Rows.Cast<DataRow>().Where(r => WidsForUpdate.Contains(r.Field<long>(foreignKeyField))).CopyToDataTable(dt1, LoadOption.OverwriteChanges);


                // From here on, table holds the database rows, so matched rows carry database
                // values except for the KEYS columns.
                table = new QueryBuilder(tableNode.TableName).Where(new string[] { foreignKeyField }, WidsForUpdate.Select(x => new object[] { x }).ToArray()).Execute();

                foreach (var i in table.AsEnumerable().Join(dt1.AsEnumerable(), dt2Rows => dt2Rows[tableNode.ReferenceKey], dt1Rows => dt1Rows[tableNode.ReferenceKey], (dt2Rows, dt1Rows) => new { dt2Rows, dt1Rows }).ToList())
                {
                    //Compare dates and overwrite those data whose date is earlier than the other
                    if (i.dt1Rows.Table.Columns.Contains(DateField))
                    {
                        DateTime dt2Date, dt1Date;


                        //If there is no date presence, meaning either the node opted for an exclusion or the node refers to lower nodes
                        if (!(DateTime.TryParse(i.dt2Rows[DateField].ToString(), out dt2Date) && DateTime.TryParse(i.dt1Rows[DateField].ToString(), out dt1Date)))
                        {
                            newReferenceKeys.Remove(Convert.ToInt64(i.dt2Rows[headRefKey]));
                            continue;
                        }
                        else
                        {                            
                            //If date in Database is updated
                            if (Convert.ToDateTime(i.dt2Rows[DateField].ToString()) > Convert.ToDateTime(i.dt1Rows[DateField].ToString()))
                            {
                                newReferenceKeys.Remove(Convert.ToInt64(i.dt2Rows[headRefKey]));
                                continue;
                            }   
                        }
                    }


                    //Compare only receivables, freight cost
                    foreach (string key in KEYS)
                    {
                        DataColumn dc = dt1.Columns[key];

                        // Only string, int, double, decimal and long columns are handled. Any
                        // other column type throws InvalidCastException.
                        if (dc.DataType == typeof(string))
                        {
                            i.dt2Rows.SetField(key, i.dt1Rows.Field<string>(key));
                        }
                        else if (dc.DataType == typeof(int))
                        {
                            i.dt2Rows.SetField(key, i.dt1Rows.Field<int>(key));
                        }
                        else if (dc.DataType == typeof(double))
                        {
                            i.dt2Rows.SetField(key, i.dt1Rows.Field<double>(key));
                        }
                        else if (dc.DataType == typeof(decimal))
                        {
                            i.dt2Rows.SetField(key, i.dt1Rows.Field<decimal>(key));
                        }
                        else if (dc.DataType == typeof(long))
                        {
                            i.dt2Rows.SetField(key, i.dt1Rows.Field<long>(key));
                        }
                        else
                            throw new InvalidCastException();
                    }

                }

                // ToDictionary throws if two database rows share a ReferenceKey.
                Dictionary<object ,DataRow> references = table.AsEnumerable().ToDictionary( p => p[tableNode.ReferenceKey] );                

                //override current data with the updated one
                //only change columns where the data from the current row with the same referencekey mismatches
                dataTable.AsEnumerable().Where(r => !references.ContainsKey(r[tableNode.ReferenceKey])).CopyToDataTable(table, LoadOption.OverwriteChanges);

            }


            whereArgs = table.AsEnumerable().Select(row => long.Parse(row[foreignKeyField].ToString())).ToList().Select(x => new object[] { x }).ToArray();


            return table;
        }

    }
}
