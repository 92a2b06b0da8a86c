/*
 * Describes one synced table: its names, how its rows map to a database id, its sync direction and
 * its progress counters. The Database setter and the owning database's table list keep each other
 * in step, so changing either side moves the table between lists. Validation is delegated to the
 * TableValidator that the owning database assigns.
 */
using System.ComponentModel;
using AutoSync.Helpers;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace AutoSync.Entities
{
    public class Table
    {
        private Database _database;

        public Database Database
        {
            get { return _database; }
            // Setting a new database first removes the table from the old database's list, then
            // adds it to the new list unless that list already holds it. Setting null detaches the
            // table.
            set
            {
                if (_database == value)
                    return;
                var old = _database;
                _database = value;
                if(old != null)
                    old.Tables.Remove(this);
                if(_database != null && !_database.Tables.Contains(this))
                    _database.Tables.Add(this);
            }
        }
        public string DisplayName { get; set; }
        public DatabaseIdSource DatabaseIdSource { get; set; }
        public string ManualSyncDateSource { get; set; }
        public SyncType SyncType { get; set; }
        public string TableName { get; set; }
        public TableValidator Validator { get; set; }
        public bool HasPosd { get; set; }
        public bool IsChecked { get; set; }
        public long TotalCount { get; set; }
        public long SyncedCount { get; set; }
        public TableSyncStatus SyncStatus { get; set; }

        public Table(
            string displayName,
            DatabaseIdSource manualSyncBranchIdSource,
            string manualSyncDateSource,
            SyncType syncType,
            string tableName)
        {
            DisplayName = displayName;
            DatabaseIdSource = manualSyncBranchIdSource;
            ManualSyncDateSource = manualSyncDateSource;
            SyncType = syncType;
            TableName = tableName;
        }

        public Table(string displayName, DatabaseIdSource manualSyncBranchIdSource, string manualSyncDateSource,
            SyncType syncType, string tableName, bool hasPosd)
            : this(displayName, manualSyncBranchIdSource, manualSyncDateSource, syncType, tableName)
        {
            HasPosd = hasPosd;
        }

        /// <summary>
        /// Validator stays null until the table is added to a database, and calling a null
        /// Validator throws a NullReferenceException.
        /// </summary>
        public bool IsValid(int fromDbId, int toDbId)
        {
            return Validator(this, fromDbId, toDbId);
        }

        /// <summary>
        /// The copy keeps the five constructor values and the same Validator but gets no Database.
        /// HasPosd, IsChecked, the counts and SyncStatus keep their default values.
        /// </summary>
        public Table DeepCopy()
        {
            return new Table(DisplayName = DisplayName,
                DatabaseIdSource = DatabaseIdSource,
                ManualSyncDateSource = ManualSyncDateSource,
                SyncType = SyncType,
                TableName = TableName) { Validator = Validator };
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
