/*
 * Declares service contracts: downloading a table's data from a branch into a directory, measuring
 * and clearing a cache given a count of days, and packaging data read through an ISyncReader.
 */
using System;
using AutoSync.Entities;
using AutoSync.Repositories;

namespace AutoSync.Services {
    public interface IDataDownloader
    {
        String DownloadFrom(Int32 fromBranchId, String tableName);
        Int64 GetStatus(Int32 fromBranchId, String tableName);
        String DownloadedDirectory { get; }
    }

    public interface IHasCache
    {
        void ClearCache(Int64 days);
        Int64 GetCacheSize(Int64 days);
        Int64 GetTotalCacheSize();
    }

    public interface IDataFetcher
    {
        DataPack CreatePackage(ISyncReader syncReader);
        Int32 GetStatus(ISyncReader syncReader);

        String FetchedDirectory { get; }
    }
}
