/*
 * Finds cache files under a directory tree that have gone unwritten for longer than a given number
 * of days, and either deletes them or totals their size. Both public paths apply the same filter:
 * files matching the pattern at any depth whose last write time is before a cutoff. The cutoff is
 * computed fresh on every call, so a size check and a later clear can select different files.
 */
using System;
using System.IO;
using System.Linq;

namespace AutoSync.Services
{
    public static class CacheDataManager
    {
        public static void ClearExpiredCache(string path, long maxDaysToKeepCache, string fileSearchPattern)
        {
            // Swallows every deletion failure, so the caller learns nothing about files that could
            // not be removed.
            ClearExpiredCache(path, maxDaysToKeepCache, fileSearchPattern, (exception) => { });
        }

        /// <summary>
        /// A missing directory makes GetFiles throw before any file is examined; that exception is
        /// not routed to the handler.
        /// </summary>
        public static void ClearExpiredCache(string path, long maxDaysToKeepCache, string fileSearchPattern, Action<Exception> exceptionHandler)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            FileInfo[] files = directoryInfo.GetFiles(fileSearchPattern, SearchOption.AllDirectories);

            // Cutoff is local now minus the days, converted to UTC to compare with
            // LastWriteTimeUtc; with 7 days, a file last written 8 days ago is selected and one
            // written 6 days ago is kept.
            var timestamp = DateTime.Now.AddDays(-1 * maxDaysToKeepCache).ToUniversalTime();
            FileInfo[] expiredCacheFiles = files.Where(file => file.LastWriteTimeUtc < timestamp).ToArray();
            foreach (var file in expiredCacheFiles)
            {
                // Each file is deleted on its own, so one failure is reported and the loop moves
                // on to the next file.
                try
                {
                    file.Delete();
                }
                catch (Exception e)
                {
                    exceptionHandler(e);
                }
            }
        }

        public static long GetExpiredCacheSize(string path, long maxDaysToKeepCache, string fileSearchPattern)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            FileInfo[] files = directoryInfo.GetFiles(fileSearchPattern, SearchOption.AllDirectories);

            var timestamp = DateTime.Now.AddDays(-1 * maxDaysToKeepCache).ToUniversalTime();
            FileInfo[] expiredCacheFiles = files.Where(file => file.LastWriteTimeUtc < timestamp).ToArray();
            // Sums sizes in bytes without deleting anything; an empty match gives 0.
            return expiredCacheFiles.Sum(x => x.Length);
        }
    }
}
