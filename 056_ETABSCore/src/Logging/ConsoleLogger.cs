/*
 * Writes info and warning lines to standard output and errors to standard error, each prefixed
 * with its level; an exception adds only its message.
 */
using System;
using ETABS.Core.Interfaces;

namespace ETABS.Core.Logging
{
    /// <summary>لاگ روی کنسول (stdout؛ خطاها روی stderr).</summary>
    public class ConsoleLogger : ILogger
    {
        public void LogInfo(string message) { Console.WriteLine("[INFO] " + message); }

        public void LogWarning(string message) { Console.WriteLine("[WARN] " + message); }

        public void LogError(string message, Exception ex = null)
        {
            Console.Error.WriteLine("[ERROR] " + message + (ex != null ? " | " + ex.Message : ""));
        }
    }
}
