/*
 * Defines a branch database whose sync rules treat database id 10 as the main one. A static
 * validator decides, for each table and sync direction, whether rows may flow. A shared schema
 * names the sync table and its columns, and row ids are decoded into their owning branch by digit
 * count.
 */
using System.Collections.Generic;
using AutoSync.Factories;
using AutoSync.Helpers;

namespace AutoSync.Entities
{
    public class Branch : Database
    {
        /// <summary>
        /// Accepts every table marked All. MainToSub tables pass only from 10 to a non-main target,
        /// and SubToMain tables pass only from a non-main source to 10; the two-way type passes in
        /// both cases. For example, MainToSub from 10 to 12 passes, but from 12 to 10 it fails.
        /// </summary>
        private static TableValidator _tableValidator = new TableValidator((table, fromDbId, toDbId) =>
        {
            if (table.SyncType == SyncType.All)
            {
                return true;
            }
            if (table.SyncType == SyncType.MainToSub || table.SyncType == SyncType.MainToSubAndSubToMain)
            {
                if (toDbId != 10 && fromDbId == 10)
                {
                    return true;
                }
            }
            return (table.SyncType == SyncType.SubToMain || table.SyncType == SyncType.MainToSubAndSubToMain) &&
                   toDbId == 10 &&
                   fromDbId != 10;
        });

        private static SyncSchema _syncSchema = new SyncSchema()
        {
            SyncTableName = "sync",
            SyncDbIdColumnName = "branchid",
            SyncReferenceIdColumnName = "wid",
            SyncTableNameColumnName = "tablename",
            DbIdColumnName = "wid",
            DbTableName = "branch",
            MainDbId = 10
        };

        /// <summary>
        /// The parameterless form gives id -1 and no tables.
        /// </summary>
        public Branch() : this(-1) { }
        public Branch(int id) : this(id, new Table[] { }) { }
        public Branch(int id, IEnumerable<Table> tables)
            : base(id, _tableValidator, tables, _syncSchema)
        { }

        public Branch(int id, IDbTablesFactory tableFactory)
            : base(id, _tableValidator, tableFactory.CreateDbTables(), _syncSchema)
        { }

        public bool IsRemote { get; set; }

        public override long GetDbIdFromRowId(long rowId)
        {
            return GetDbIdFromRowId(rowId.ToString());
        }

        /// <summary>
        /// Same rule as WelrinexDbHelper.GetBranchIdFromWid: for example, 1231234567 gives branch
        /// 123, and lengths outside both ranges give 0.
        /// </summary>
        public override long GetDbIdFromRowId(string rowId)
        {
            // Lengths 11 to 13 and the empty string give 0. A 14-digit id such as 71234567890123
            // keeps all but the last thirteen digits and gives 7. A non-digit prefix makes
            // long.Parse throw.
            if (rowId.Length >= 8 && rowId.Length <= 10)
            {
                return long.Parse(rowId.Substring(0, rowId.Length - 7));
            }
            else if (rowId.Length >= 14 && rowId.Length <= 17)
            {
                return long.Parse(rowId.Substring(0, rowId.Length - 13));
            }
            else
            {
                return 0;
            }
        }
    }
}
