/*
 * Provides one shared Logger, created on first access to Instance, that writes to a folder named
 * after the product under the user's Personal folder. File names start with the configured
 * database, branch id and terminal number, followed by the date. Each line shows the date, the
 * time and the process id.
 */
using AutoSync.Helpers;
using System;
using System.Windows.Forms;

namespace AutoSync.Entities
{
    public class SyncLogger : Logger
    {
        private static SyncLogger _syncLogger;

        public static SyncLogger Instance
        {
            get {
                if (_syncLogger == null)
                    _syncLogger = new SyncLogger();
                return _syncLogger;
            }
        }

        private SyncLogger() : base(
            // Log folder
            Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + Application.ProductName + "\\",
            // Log file
            UserSettings.Instance.Database + "_" + UserSettings.Instance.BranchId + "_" + UserSettings.Instance.TerminalNumber + "_")
        {
            AppendDateToFileName = true;
            ShowDateTime = true;
            ShowProcessId = true;
        }
    }
}
