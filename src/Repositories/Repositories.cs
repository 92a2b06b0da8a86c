using System;
using System.Collections.Generic;
using AutoSync.Entities;
namespace AutoSync.Repositories {
    public interface ISyncReader
    {
        DataPack GetData();
        List<Int64> GetWidsFromSyncTable();
        /// <summary>
        /// The last sync table id is passed along with the wids.
        /// </summary>
        void DeleteFromSyncTable(List<Int64> wids, Int64 lastIdFromSyncTable);
        int GetWidCountFromSyncTable();
       
        Database ToDatabase { get; set; }
        TableNode TableNode { get; set; }
    }
 
    ///<summary>
    ///Contains build queries, execute and fetch. Factories that implements this class are called "Writers".
    ///</summary>
    public interface ISyncWriter
    {
        void PutData(DataPack dataPack);
        /// <summary>
        /// The propagator, when given, receives the data so it can be passed on to its destination
        /// tables.
        /// </summary>
        void PutData(DataPack dataPack, IDataPropagator dataPropagator);

        Database FromDatabase { get; set; }
        TableNode TableNode { get; set; }
    }
}
