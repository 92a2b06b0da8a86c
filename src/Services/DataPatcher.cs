/*
 * Applies downloaded data packs, stored on disk as "*.bin" files, to a database one file at a
 * time, and reports how much data is still waiting. Files sit under the downloader's
 * DownloadedDirectory, in a folder per source branch id and then a subfolder per table name.
 * PatchOnce takes the earliest file for one branch and table, deserializes it, hands it to the
 * sync writer and deletes it only after the write succeeds. The other methods only read the same
 * folder layout to report pending bytes per table, per branch or in total.
 */
using AutoSync.Entities;
using AutoSync.Exceptions;
using AutoSync.Extensions;
using AutoSync.Repositories;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoSync.Services
{
    public class DataPatcher
    {
        /// <summary>
        /// Supplies DownloadedDirectory, the root under which all pending files are looked up.
        /// </summary>
        protected IDataDownloader _dataDownloader;
        /// <summary>
        /// Passed through to ISyncWriter.PutData on every patch; it is null when the
        /// single-argument constructor is used.
        /// </summary>
        protected IDataPropagator _dataPropagator;
        public static readonly string PATCHED_SUBDIRECTORY = "patched";

        public DataPatcher(IDataDownloader dataDownloader) : this(dataDownloader, null)
        {
            // Do nothing
        }

        public DataPatcher(IDataDownloader dataDownloader, IDataPropagator dataPropagator)
        {
            _dataDownloader = dataDownloader;
            _dataPropagator = dataPropagator;
        }

        /**
         * Get the first pending file for the specified fromBranchId and tableName and write that data.
         * 
         * Return: total size of the file patched/written to the database
         */
        public long PatchOnce(ISyncWriter syncWriter)
        {
            long totalFileSize = 0;

            // The branch id and table name come from the writer, so a writer only ever patches
            // files from its own table folder.
            string[] pendingUpdates = RetrievePendingUpdates(syncWriter.FromDatabase.Wid, syncWriter.TableNode.TableName);
            if (pendingUpdates.Length == 0)
            {
                return totalFileSize;
            }

            // Only the first file in ordinal order is applied; call again to apply the next one.
            string file = pendingUpdates[0];
            using (FileStream fileStream = File.Open(file, FileMode.Open))
            {
                try
                {
                    // The size is the compressed file length on disk, not the size of the
                    // deserialized data.
                    totalFileSize = fileStream.Length;

                    DataPack dataPack = Transport.Deserialize(fileStream);
                    // If Deserialize or PutData throws, the file is never deleted, so the same
                    // file is first in line on the next call.
                    syncWriter.PutData(dataPack, _dataPropagator);
                }
                catch (ZlibException e)
                {
                    // This ZlibException message is mapped to a corrupted-download explanation;
                    // any other zlib error keeps its own message and gains the file path.
                    if (e.Message.Equals("Bad state (invalid stored block lengths)"))
                    {
                        throw new ExtendedZlibException("Corrupted file after download. This can be caused by the following reasons:\n1. Computer is shut down while in the middle of a process.\n2. Intermittent connection.\n\nPlease download and patch the file again.", e);
                    }
                    else
                    {
                        throw new ExtendedZlibException(e.Message + " when decompressing " + file, e);
                    }
                }
            }

            try
            {
                // Deletion happens after the stream is closed, because the open handle would block
                // removing the file.
                File.Delete(file);
            }
            catch (IOException e)
            {
                // The delete fails after the data was already written, so the caller must not
                // retry blindly, or the same pack is applied twice.
                throw new ExtendedIOException(e.Message + " File is located in " + file, e);
            }            

            return totalFileSize;
        }

        public string[] RetrievePendingUpdates(int fromBranchId, string tableName)
        {
            // For branch 3 and table "Orders" this resolves to DownloadedDirectory\3\Orders.
            string directoryPath = Path.Combine(_dataDownloader.DownloadedDirectory, fromBranchId + "\\" + tableName);
            if (!Directory.Exists(directoryPath))
            {
                // A branch or table with no folder yet is treated as having nothing pending, not
                // as an error.
                return new string[] { };
            }

            // Names carry the time they were made, so ordinal order is the order to patch them in.
            return Directory.GetFiles(directoryPath, "*.bin").OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        public long GetTableStatus(int fromBranchId, string tableName)
        {
            // Total pending bytes for one table; 0 when the folder is missing or holds no "*.bin"
            // files.
            return RetrievePendingUpdates(fromBranchId, tableName).Sum(file => new FileInfo(file).Length);
        }

        public Dictionary<string, long> GetDbPendingTables(int fromBranchId)
        {            
            // Builds a map from table name to pending bytes for one branch, using the same layout
            // as RetrievePendingUpdates.
            string path = Path.Combine(_dataDownloader.DownloadedDirectory, fromBranchId.ToString());

            DirectoryInfo[] directories;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                directories = directoryInfo.GetDirectories();
            }
            catch
            {
                // An unreadable or missing branch folder yields an empty map instead of an
                // exception.
                directories = new DirectoryInfo[] { };
            }

            Dictionary<string, long> pendingTables = new Dictionary<string, long>();
            foreach (DirectoryInfo directory in directories)
            {
                // Calculate the size of a table
                long totalSize = 0L;
                // Only "*.bin" files directly inside the table folder count; nested folders are
                // ignored.
                foreach (FileInfo file in directory.GetFiles("*.bin", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        totalSize += file.Length;
                    }
                    catch
                    {
                        continue; // Skipping to next file if any listed file raises an exception while counting
                    }
                }

                // Tables whose files total 0 bytes, including empty folders, are left out; a table
                // with files of 100 and 250 bytes is added as 350.
                if (totalSize != 0)
                {
                    pendingTables.Add(directory.Name, totalSize);
                }
            }

            return pendingTables;
        }
                
        public long GetTotalPendingSize()
        {
            try
            {
                // Sums "*.bin" files found directly in every subfolder at any depth; files lying
                // in DownloadedDirectory itself are not counted.
                return new DirectoryInfo(_dataDownloader.DownloadedDirectory).GetDirectories("*", SearchOption.AllDirectories).Sum(directory =>
                {
                    return directory.GetFiles("*.bin", SearchOption.TopDirectoryOnly).Sum(file => file.Length);
                });
            }
            catch
            {
                // Any failure, such as the root not existing, is reported as nothing pending.
                return 0L;
            }
        }

        /// <summary>
        /// Builds a map from branch id to that branch's table-to-bytes map across the whole
        /// download root.
        /// </summary>
        public Dictionary<int, Dictionary<string, long>> GetAllDbPendingTables()
        {
            Dictionary<int, Dictionary<string, long>> database = new Dictionary<int, Dictionary<string, long>>();
            string path = _dataDownloader.DownloadedDirectory;

            DirectoryInfo[] directories;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(path);
                directories = directoryInfo.GetDirectories();
            }
            catch
            {
                directories = new DirectoryInfo[] { };
            }

            foreach (DirectoryInfo directory in directories)
            {
                Dictionary<string, long> pendingTables = new Dictionary<string, long>();
                foreach (DirectoryInfo table in directory.GetDirectories("*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        long totalSize = table.GetFiles("*.bin", SearchOption.TopDirectoryOnly).Sum(file => file.Length);
                        if (totalSize != 0)
                        {
                            // As in GetDbPendingTables, only tables with a non-zero total are
                            // added.
                            pendingTables.Add(table.Name, totalSize);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        continue; // Skip files that vanish while being counted
                    }
                }

                // Every branch folder gets an entry, even one whose map is empty, and its name
                // must parse as an int or int.Parse throws FormatException.
                database.Add(int.Parse(directory.Name), pendingTables);
            }

            return database;
        }
    }
}
