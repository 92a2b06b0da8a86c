/*
 * Carries one batch of synced rows: the main table name, a row count, the row ids (WidList) and
 * the row data in a DataSet. OutputPath and LastIdFromSyncTable are left out of JSON serialization
 * and start as an empty string and 0.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;

namespace AutoSync.Entities
{
    public struct DataPack
    {
        public string MainTable;
        public long RowCount;
        /// <summary>
        /// A copy of the struct shares this list and the DataSet with the original.
        /// </summary>
        public List<long> WidList;
        public DataSet DataSet;
        [JsonIgnore]
        public string OutputPath;
        [JsonIgnore]
        public long LastIdFromSyncTable;

        public DataPack(string mainTable, long rowCount, List<long> widList, DataSet dataSet)
        {
            MainTable = mainTable;
            RowCount = rowCount;
            WidList = widList;
            DataSet = dataSet;
            OutputPath = "";
            LastIdFromSyncTable = 0L;
        }
    }
}
