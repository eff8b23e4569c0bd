/*
 * Appends timestamped, level-tagged lines to one text file. The default path is fixed at
 * construction, so a run that passes midnight keeps the day it started in. A lock shared by every
 * instance keeps writes from different threads of the process from interleaving.
 */
using System;
using System.IO;
using ETABS.Core.Interfaces;

namespace ETABS.Core.Logging
{
    /// <summary>لاگ در یک فایل متنی؛ بدون مسیر: Logs/ETABS_yyyyMMdd.log کنار برنامه.</summary>
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Static, so two loggers in the process that write to the same file still take turns.
        /// </summary>
        static readonly object _lock = new object();

        public string FilePath { get; private set; }

        public FileLogger()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ETABS_" + DateTime.Now.ToString("yyyyMMdd") + ".log")) { }

        public FileLogger(string filePath)
        {
            FilePath = filePath;
            // The directory is created once, at construction. GetFullPath resolves a relative path
            // against the current directory.
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        public void LogInfo(string message) { Write("INFO", message); }

        public void LogWarning(string message) { Write("WARN", message); }

        public void LogError(string message, Exception ex = null)
        {
            // The whole exception, including its stack trace, is written, unlike the console
            // logger, which writes only the message.
            Write("ERROR", ex == null ? message : message + " | " + ex);
        }

        void Write(string level, string message)
        {
            lock (_lock)
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
        }
    }
}
