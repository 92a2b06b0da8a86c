/*
 * Represents a terminal database whose sync schema points at the terminalsync and terminal tables,
 * with 0 as the main database id. Its validator lets All tables sync in any direction. MainToSub
 * tables sync only from 0 to a non-zero id, SubToMain tables only from a non-zero id to 0, and
 * MainToSubAndSubToMain tables either way. GetDbIdFromRowId reads a terminal number out of long
 * row ids.
 */
using AutoSync.Factories;
using System.Collections.Generic;

namespace AutoSync.Entities
{
    public class Terminal : Database
    {
        private static TableValidator _tableValidator = (Table table, int fromDbId, int toDbId) =>
            {
                if (table.SyncType != SyncType.All)
                {
                    if ((!(table.SyncType == SyncType.MainToSub) && !(table.SyncType == SyncType.MainToSubAndSubToMain) || toDbId == 0 || fromDbId != 0) && (!(table.SyncType == SyncType.SubToMain) && !(table.SyncType == SyncType.MainToSubAndSubToMain) || toDbId != 0 || fromDbId == 0))
                    {
                        return false;
                    }
                }
                return true;
            };
        private static SyncSchema _syncSchema = new SyncSchema { SyncTableName = "terminalsync", SyncDbIdColumnName = "terminalno", SyncReferenceIdColumnName = "wid", SyncTableNameColumnName = "tablename", DbIdColumnName = "terminalno", DbTableName = "terminal", MainDbId = 0 };

        /// <summary>
        /// This constructor creates a terminal with Wid and BranchId of -1 and no tables.
        /// </summary>
        public Terminal()
            : this(-1, -1, new Table[] {}) { }
        public Terminal(int id, int branchId)
            : this(id, branchId, new Table[] { }) { }
        public Terminal(int id, int branchId, IEnumerable<Table> tables)
            : base(id, _tableValidator, tables, _syncSchema)
        {
            BranchId = branchId;
        }
        public Terminal(int id, int branchId, IDbTablesFactory tableFactory)
            : base(id, _tableValidator, tableFactory.CreateDbTables(), _syncSchema)
        {
            BranchId = branchId;
        }

        public int BranchId { get; private set; }

        public override long GetDbIdFromRowId(long rowId)
        {
            return GetDbIdFromRowId(rowId.ToString());
        }

        public override long GetDbIdFromRowId(string rowId)
        {
            if (rowId.Length >= 8 && rowId.Length <= 10)
                return 0L; // If in range, _id contains _id and _ac which means this value is for branch
            // For ids of 14 to 17 characters, the two characters starting 13 from the end are
            // parsed. A 15-character id gives Substring(2, 2), so 123456789012345 gives 34. Any
            // other length gives 0.
            if (rowId.Length >= 14 && rowId.Length <= 17)
                return long.Parse(rowId.Substring(rowId.Length - 13, 2));

            return 0L;
        }
    }
}
