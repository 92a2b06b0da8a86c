using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ApplicationUpdater.Config;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSync.Tests
{
    /// <summary>
    /// MariaDB databases loaded from src/schema.sql and src/sample-branch.sql, and Settings.xml
    /// files. The program reads the Settings.xml beside the test assembly once per process, so
    /// in-process tests all run as branch 10 on the database named here.
    /// </summary>
    public static class TestEnvironment
    {
        /// <summary>AUTOSYNC_TEST_DB names another database, so that two checkouts can test at once.</summary>
        public static readonly string Database = Environment.GetEnvironmentVariable("AUTOSYNC_TEST_DB") ?? "autosync_test";
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        static TestEnvironment()
        {
            CreateDatabase(Database, 10);
            WriteSettings(BaseDirectory, Database, 10, new Dictionary<string, string>
            {
                { "SyncMode", "1" },
                { "DataDirectory", Path.Combine(Path.GetTempPath(), "autosync-test", "data") },
                { "BackupDirectory", Path.Combine(Path.GetTempPath(), "autosync-test", "backup") }
            });
        }

        /// <summary>Makes sure the database and Settings.xml exist before the program is used.</summary>
        public static void Init() { }

        public static void CreateDatabase(string name, int branchId)
        {
            Sql(null, "DROP DATABASE IF EXISTS `" + name + "`; CREATE DATABASE `" + name + "`;");
            Sql(name, File.ReadAllText(Path.Combine(BaseDirectory, "schema.sql")));
            Sql(name, "SET @branchid := " + branchId + ";\n" + File.ReadAllText(Path.Combine(BaseDirectory, "sample-branch.sql")));
        }

        /// <summary>Runs SQL through the mysql client and returns its tab-separated output.</summary>
        public static string Sql(string database, string sql)
        {
            var info = new ProcessStartInfo("mysql", "-h127.0.0.1 -uautosync -pautosync -N -B " + (database ?? ""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(sql);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(error);
                return output.Trim();
            }
        }

        public static long Count(string database, string table, string where = "1")
        {
            return long.Parse(Sql(database, "SELECT COUNT(*) FROM `" + table + "` WHERE " + where));
        }

        /// <summary>
        /// Writes a Settings.xml for a branch (or one of its terminals) on the local MariaDB, with
        /// its secrets encrypted as the program stores them; values overrides or adds elements.
        /// </summary>
        public static void WriteSettings(string folder, string database, int branchId, IDictionary<string, string> values = null)
        {
            var settings = new Dictionary<string, string>
            {
                { "ClientNetworkId", "1" },
                { "BranchId", branchId.ToString() },
                { "Server", "127.0.0.1" },
                { "Port", "3306" },
                { "Database", database },
                { "Username", "autosync" },
                { "Password", "autosync" },
                { "AutoBackup", "0" },
                { "FileServerUsername", "autosync" },
                { "FileServerPassword", "autosync" },
                { "FileServerRoot", "files" },
                { "TerminalFileServerUsername", "autosync" },
                { "TerminalFileServerPassword", "autosync" },
                { "TerminalFileServerRoot", "files" },
                { "MasterKey", "admin" },
                { "BackupKey", "backup" },
                { "ManualResyncKey", "resync" }
            };
            foreach (var pair in values ?? new Dictionary<string, string>())
                settings[pair.Key] = pair.Value;
            var encrypted = new[] { "Password", "FileServerPassword", "TerminalFileServerPassword", "MasterKey", "BackupKey", "ManualResyncKey" };
            Directory.CreateDirectory(folder);
            new XDocument(new XElement("Setting", new XElement("Application",
                    settings.Select(x => new XElement(x.Key, encrypted.Contains(x.Key) ? EncryptionHelper.Encrypt(x.Value) : x.Value)))))
                .Save(Path.Combine(folder, "Settings.xml"));
        }
    }
}
