/*
 * Names the sync table and its columns, plus the table and column that list database ids. MainDbId
 * is the id of the main database, which is 0 for terminals.
 */
namespace AutoSync.Entities
{
    public class SyncSchema
    {
        public string SyncTableName { get; set; }
        public string SyncReferenceIdColumnName { get; set; }
        public string SyncTableNameColumnName { get; set; }
        public string SyncDbIdColumnName { get; set; }
        public string DbTableName { get; set; }
        public string DbIdColumnName { get; set; }
        public long MainDbId { get; set; }
    }
}
