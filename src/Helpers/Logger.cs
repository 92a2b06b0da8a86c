/*
 * Each Write builds one output line and appends it to a file inside the configured folder. The
 * three flags choose the format: a dated file name, a bracketed timestamp and a bracketed process
 * id, in that order, before the message. The folder is created on every write, so deleting it
 * while the program runs does no harm.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AutoSync.Helpers
{
    /// <summary>
    /// Appends lines to a text file in a folder, which is created when missing. Writes from
    /// several threads are serialised.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// The lock is static, so it serialises writes across all Logger instances, including two
        /// that point at the same file.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _folder;
        private readonly string _fileName;

        public bool AppendDateToFileName { get; set; }
        public bool ShowDateTime { get; set; }
        public bool ShowProcessId { get; set; }

        public Logger(string folder, string fileName)
        {
            _folder = folder;
            _fileName = fileName;
        }

        public void Write(string message)
        {
            // The date goes between the base name and the extension with no separator: "sync.log"
            // becomes "sync" plus the yyyy-MM-dd date plus ".log".
            var fileName = AppendDateToFileName
                ? Path.GetFileNameWithoutExtension(_fileName) + DateTime.Now.ToString("yyyy-MM-dd") + Path.GetExtension(_fileName)
                : _fileName;
            var line = (ShowDateTime ? "[" + DateTime.Now + "] " : "")
                       + (ShowProcessId ? "[" + Process.GetCurrentProcess().Id + "] " : "") + message;
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                File.AppendAllText(Path.Combine(_folder, fileName), line + Environment.NewLine);
            }
        }
    }
}
