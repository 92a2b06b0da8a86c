/*
 * Backs up the local MySQL schema by running mysqldump once per table, plus once for routines and
 * events, into a timestamped folder. It then zips that folder into an archive of the same name and
 * deletes the folder. The DoWork handler drives the whole run: it clears leftover dump folders and
 * .tmp files, dumps, zips, optionally copies the archive to a second directory, and then prunes
 * both directories to the configured archive count. Cleanup, pruning and GetLastBackupDate all
 * find backups through the shared name pattern and read the timestamp back out of the name. The
 * result is true only when every step, pruning included, finished without an exception.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using AutoSync.Entities;
using System.IO;
using System.Collections.Generic;
using AutoSync.Helpers;
using System.Linq;
using Ionic.Zip;
using AutoSync.Views;
using System.Globalization;
using System.Diagnostics;
using AutoSync.Factories;

namespace AutoSync.BackgroundWorkers
{
    public class BackupBackgroundWorker : BackgroundWorker
    {
        /// <summary>
        /// Fixed-width, zero-padded and most significant field first, so names that share a prefix
        /// sort by name in time order; GetLastBackupDate and LimitDatedFiles depend on that.
        /// </summary>
        private const string DateFormat = "yyyyMMddHHmmss";
        /// <summary>
        /// Pattern for finished backup archives of this schema, branch and terminal; the terminal
        /// part is left out when the terminal number is 0. The capture group holds the 14-digit
        /// timestamp written with DateFormat. Built at each use, so it follows changed settings.
        /// </summary>
        private static string BackupFileRegex => "AutosyncBackup_" + WelrinexDbHelper.LocalDatabase.SchemaName + "_" + UserSettings.Instance.BranchId + (UserSettings.Instance.TerminalNumber == 0 ? "" : "_" + UserSettings.Instance.TerminalNumber) + "_(\\d{14})\\.zip";
        /// <summary>
        /// Drops the last four characters (the dot and "zip") and appends ".*", which leaves an
        /// optional run of dots after the timestamp. Because IsMatch is not anchored, any name
        /// holding the prefix and a 14-digit timestamp matches, and that includes the unzipped dump
        /// folders created below.
        /// </summary>
        private static string BackupFolderFileRegex => BackupFileRegex.Substring(0, BackupFileRegex.Length - 4) + ".*";
        /// <summary>
        /// Payload passed to ReportProgress as UserState; it carries only the text of the current
        /// step.
        /// </summary>
        private class Progress : IProgress
        {
            public Progress(string task)
            {
                this.Task = task;
            }

            public string Task { get; private set; }
        }

        public BackupBackgroundWorker()
            : base()
        {
            this.DoWork += BackupBackgroundWorker_DoWork;
            // ReportProgress throws InvalidOperationException unless this is set, so it must be on
            // before the worker starts.
            this.WorkerReportsProgress = true;
        }

        void BackupBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SyncLogger.Instance.Write("[BACKUP] Backup Started");
            try
            {
                string baseFolder = UserSettings.Instance.InitialBackupDirectory;
                string username = WelrinexDbHelper.LocalDatabase.Username;
                string password = WelrinexDbHelper.LocalDatabase.Password;
                string ipAddress = WelrinexDbHelper.LocalDatabase.IpAddress;
                string port = WelrinexDbHelper.LocalDatabase.Port;
                string schema = WelrinexDbHelper.LocalDatabase.SchemaName;
                string branchId = UserSettings.Instance.BranchId.ToString();
                string terminal = UserSettings.Instance.TerminalNumber.ToString();

                // Example: branch 3 and terminal 2 give "AutosyncBackup_<schema>_3_2_<14
                // digits>/", while terminal 0 drops the "_2" part. The trailing slash makes the
                // folder path end in a separator, so each dump file name can be appended straight
                // onto it.
                string bfn = "AutosyncBackup_" + schema + "_" + branchId +
                    (UserSettings.Instance.TerminalNumber == 0 ? "" : "_" + terminal) +
                    "_" + DateTime.Now.ToString(DateFormat) + "/";
                // The same name without the slash; adding ".zip" gives the archive name that
                // BackupFileRegex matches.
                string backupFolderName = bfn.Substring(0, bfn.Length - 1);
                string backupFile = backupFolderName + ".zip";
                // mysqldump gets this path as it stands, so the backslashes of the settings are
                // turned into this system's separator (a no-op on Windows).
                string backupFolderPath = (baseFolder + (baseFolder.EndsWith("/") || baseFolder.EndsWith("\\") ? "" : "/") + bfn).Replace('\\', Path.DirectorySeparatorChar);
                // The archive is written beside the dump folder, directly in baseFolder.
                string backupFilePath = baseFolder + (baseFolder.EndsWith("/") || baseFolder.EndsWith("\\") ? "" : "/") + backupFile;

                // Must run before the new dump folder is created, because the folder pattern would
                // match that folder too and delete the dump in progress. What it removes are
                // unzipped folders from earlier runs, including ones whose delete failed, plus
                // every top-level .tmp file.
                foreach (string name in this.DeleteUnnecessaryBackupFolder(baseFolder, BackupFolderFileRegex))
                {
                    SyncLogger.Instance.Write("[BACKUP] Deleted Unnecessary Folder Backup in " + baseFolder + (baseFolder.EndsWith("/") || baseFolder.EndsWith("\\") ? "" : "/") + name);
                }

                Directory.CreateDirectory(backupFolderPath);

                // The first column of each SHOW TABLES row is the table name.
                var tableNames = new SqlQuery("SHOW TABLES").ExecuteReader().AsEnumerable()
                   .Select(row => row[0].ToString());

                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                }

                // Progress is the share of tables done. With 4 tables it reports 0, 25, 50 and 75,
                // then 99 for routines and 100 at the end. With no tables the loop body never
                // runs, so tableCount is never used as a divisor.
                int i = 0;
                int tableCount = tableNames.Count();
                foreach (var tableName in tableNames)
                {
                    ReportProgress(i * 100 / tableCount, new Progress("Table: " + tableName));
                    // Each table goes to its own <table>.sql inside the dump folder, and every
                    // value except the output path passes through QuoteArgument.
                    // --single-transaction reads each table from one consistent snapshot for
                    // transactional tables, and --quick streams rows instead of buffering whole
                    // tables.
                    runProcess("mysqldump", String.Format(@"-r ""{0}"" -u{1} -p{2} -h{3} -P {4} {5} {6} --max_allowed_packet=1G --default-character-set=utf8 --single-transaction --quick",
                                 backupFolderPath + tableName + ".sql", QuoteArgument(username), QuoteArgument(password), QuoteArgument(ipAddress), QuoteArgument(port), QuoteArgument(schema), QuoteArgument(tableName)
                                ));
                    i++;
                }

                ReportProgress(99, new Progress("Routines and Events"));
                // -n, -d and -t leave out CREATE DATABASE, table definitions and row data, so this
                // file holds only stored routines and events. Triggers are skipped here because
                // mysqldump includes them with each table's dump by default.
                runProcess("mysqldump", String.Format(@"-r ""{0}"" -u{1} -p{2} -h{3} -P{4} {5} -n -d -t --routines --events --skip-triggers --max_allowed_packet=1G --default-character-set=utf8 --single-transaction --quick",
                                backupFolderPath + "_routines_and_events.sql", QuoteArgument(username), QuoteArgument(password), QuoteArgument(ipAddress), QuoteArgument(port), QuoteArgument(schema)));

                // ZipFolder places the .sql files at the archive root.
                ZipFolder(backupFolderPath, backupFilePath);
                SyncLogger.Instance.Write("[BACKUP] Backup created in " + backupFilePath);
                // A failed delete is ignored; the folder still matches the folder pattern, so the
                // next run's cleanup removes it.
                try
                {
                    Directory.Delete(backupFolderPath, true);
                }
                catch { }

                // An empty BackupDirectory turns off both the second copy and the pruning of that
                // directory.
                if (UserSettings.Instance.BackupDirectory != "")
                {
                    string backupDirectory = UserSettings.Instance.BackupDirectory;
                    // The copy lands inside BackupDirectory, with or without its trailing slash.
                    if (CopyFile(baseFolder, backupDirectory, backupFile))
                    {
                        SyncLogger.Instance.Write("[BACKUP] Backup created in " + backupDirectory + (backupDirectory.EndsWith("/") || backupDirectory.EndsWith("\\") ? "" : "/") + backupFile);
                    }
                    else
                    {
                        SyncLogger.Instance.Write("[BACKUP] Backup not successful: " + backupDirectory + (backupDirectory.EndsWith("/") || backupDirectory.EndsWith("\\") ? "" : "/") + backupFile);
                    }
                }

                // Pruning runs after the copy, so the new archive counts toward the limit in both
                // directories; MaxBackupCount 0 keeps every archive.
                foreach (string name in this.LimitDatedFiles(baseFolder, BackupFileRegex, UserSettings.Instance.MaxBackupCount))
                {
                    SyncLogger.Instance.Write("[BACKUP] Deleted Backup in " + baseFolder + (baseFolder.EndsWith("/") || baseFolder.EndsWith("\\") ? "" : "/") + name);
                }

                if (UserSettings.Instance.BackupDirectory != "")
                {
                    foreach (string name in this.LimitDatedFiles(UserSettings.Instance.BackupDirectory, BackupFileRegex, UserSettings.Instance.MaxBackupCount))
                    {
                        SyncLogger.Instance.Write("[BACKUP] Deleted Backup in " + UserSettings.Instance.BackupDirectory + (UserSettings.Instance.BackupDirectory.EndsWith("/") || UserSettings.Instance.BackupDirectory.EndsWith("\\") ? "" : "/") + name);
                    }
                }
                // Set only after every step has passed. Any exception above, including a nonzero
                // mysqldump exit, jumps to the catch instead.
                e.Result = true;
                ReportProgress(100);

            }
            catch (Exception ex)
            {
                // An archive or copy written before the failure stays on disk.
                e.Result = false;
                SyncLogger.Instance.Write("[BACKUP] Backup Database Not Successful " + ex.ToString());
            }
        }

        /// <summary>
        /// Picks the later of the two folders' newest backups by comparing ticks, and returns null
        /// only when neither folder has a matching archive. An empty or missing BackupDirectory
        /// gives null from the folder overload, so only the initial folder counts then.
        /// </summary>
        static public DateTime? GetLastBackupDate()
        {
            var date1 = GetLastBackupDate(UserSettings.Instance.InitialBackupDirectory);
            var date2 = GetLastBackupDate(UserSettings.Instance.BackupDirectory);

            if (date1 == null)
            {
                return date2;
            }
            if (date2 == null)
            {
                return date1;
            }

            return date1.Value.Ticks > date2.Value.Ticks ? date1 : date2;
        }

        /// <summary>
        /// Returns null for a missing folder or when no file matches. Names are sorted in reverse,
        /// so the first match is the newest archive. The last 18 characters of a match are the 14
        /// timestamp digits plus ".zip", so Substring(length - 18, 14) takes exactly the digits
        /// that ParseExact reads with DateFormat.
        /// </summary>
        static public DateTime? GetLastBackupDate(string folderpath)
        {
            string latestFileName = "";
            if (!Directory.Exists(folderpath))
            {
                return null;
            }
            string[] files = Directory.GetFiles(folderpath, "*.*");
            Array.Sort(files);
            Array.Reverse(files);
            foreach (var filepath in files)
            {
                string name = Path.GetFileName(filepath);
                if (Regex.IsMatch(name, BackupFileRegex))
                {
                    latestFileName = name;
                    break;
                }
            }
            if (latestFileName.Equals(""))
            {
                return null;
            }

            latestFileName = latestFileName.Substring(latestFileName.Count() - 18, 14);

            return DateTime.ParseExact(latestFileName, DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds a slash to each directory only when one is missing and overwrites an existing copy.
        /// Any exception becomes false, which DoWork only logs.
        /// </summary>
        private static bool CopyFile(string sourceDirectoryPath, string destinationDirectoryPath, string filename)
        {
            try
            {
                File.Copy(sourceDirectoryPath + (sourceDirectoryPath.EndsWith("/") || sourceDirectoryPath.EndsWith("\\") ? "" : "/") + filename,
                            destinationDirectoryPath + (destinationDirectoryPath.EndsWith("/") || destinationDirectoryPath.EndsWith("\\") ? "" : "/") + filename,
                            true);
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Zip64 is forced so large dumps still save. The empty archive path puts the folder's
        /// files at the root rather than under the folder's own name.
        /// </summary>
        private static void ZipFolder(string fullSourceFolderPath, string fullDestinationFilePath)
        {
            var zip = new ZipFile();
            zip.UseZip64WhenSaving = Zip64Option.Always;
            zip.AddDirectory(fullSourceFolderPath, "");
            zip.Save(fullDestinationFilePath);
        }

        private static void ZipFile(string fullSourceFilePath, string fullDestinationFilePath)
        {
            var zip = new ZipFile();
            zip.UseZip64WhenSaving = Zip64Option.Always;
            zip.AddItem(fullSourceFilePath, "");
            zip.Save(fullDestinationFilePath);
        }

        /// <summary>
        /// Deletes the oldest matching files so that at most maxCount remain, and returns the
        /// deleted names. Sorting by name orders them by timestamp, so the newest maxCount sit at
        /// the end. Example: with 7 matches and maxCount 5, RemoveRange(2, 5) keeps only the 2
        /// oldest in the list, and those 2 are deleted. A missing folder or maxCount 0 deletes
        /// nothing.
        /// </summary>
        private List<string> LimitDatedFiles(string folderpath, string regex, int maxCount)
        {
            List<string> latestFileNames = new List<string>();
            if (!Directory.Exists(folderpath) || maxCount == 0)
            {
                return latestFileNames;
            }
            var files = Directory.GetFiles(folderpath, "*.*");
            Array.Sort(files);
            foreach (var filepath in files)
            {
                string name = Path.GetFileName(filepath);
                if (Regex.IsMatch(name, regex))
                {
                    latestFileNames.Add(name);
                }
            }
            latestFileNames.Sort();
            if (latestFileNames.Count > maxCount)
            {

                latestFileNames.RemoveRange(latestFileNames.Count - maxCount, maxCount);
                foreach (var name in latestFileNames)
                {
                    File.Delete(folderpath + (folderpath.EndsWith("/") || folderpath.EndsWith("\\") ? "" : "/") + name);
                }
                return latestFileNames;
            }
            return new List<string>();
        }

        /// <summary>
        /// Collects top-level subfolders whose names match the pattern and do not end in .zip, adds
        /// every top-level .tmp file, deletes them all and returns their names. Each entry is first
        /// tried as a folder. When Directory.Delete throws, as it does for a file path, File.Delete
        /// is used instead. An exception from File.Delete propagates to the caller.
        /// </summary>
        public List<string> DeleteUnnecessaryBackupFolder(string folderpath, string regex)
        {
            List<string> foldersToDelete = new List<string>();
            if (!Directory.Exists(folderpath))
            {
                return foldersToDelete;
            }
            string[] directories = Directory.GetDirectories(folderpath, "*", SearchOption.TopDirectoryOnly);
            var files = Directory.GetFiles(folderpath, "*.tmp", SearchOption.TopDirectoryOnly);
            foreach (var directory in directories)
            {
                string name = Path.GetFileName(directory);
                if (!Path.GetExtension(directory).Equals(".zip") && Regex.IsMatch(name, regex))
                {
                    foldersToDelete.Add(name);
                }
            }
            foreach (var file in files)
            {
                foldersToDelete.Add(Path.GetFileName(file));
            }
            if (foldersToDelete.Count > 0)
            {

                foreach (var name in foldersToDelete)
                {
                    try
                    {
                        Directory.Delete(folderpath + (folderpath.EndsWith("/") || folderpath.EndsWith("\\") ? "" : "/") + name, true);
                    }
                    catch
                    {
                        File.Delete(folderpath + (folderpath.EndsWith("/") || folderpath.EndsWith("\\") ? "" : "/") + name);
                    }
                }
                return foldersToDelete;
            }
            return new List<string>();
        }

        /// <summary>
        /// Quotes a value for a Windows-style command line. Backslashes just before a quote are
        /// doubled and the quote is escaped, and trailing backslashes are doubled because the
        /// closing quote follows them. Example: a\"b becomes "a\\\"b", and C:\ becomes "C:\\". Null
        /// gives an empty quoted string.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Always starts "mysqldump", whatever processName holds. A nonzero exit code throws, so a
        /// failed dump fails the backup; the content of its redirected output is not checked.
        /// </summary>
        private void runProcess(string processName, string arguments)
        {
            // The dump itself is written to the file named by -r, not to standard output.
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = "mysqldump",
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = arguments,
                UseShellExecute = false
            });
            // Blocks the worker thread until mysqldump exits. The exit code is read before Close
            // releases the process.
            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Close();
            if (exitCode != 0)
            {
                throw new Exception(processName + " exited with code " + exitCode);
            }
        }


    }
}
