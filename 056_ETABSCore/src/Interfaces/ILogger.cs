/*
 * Declares a logging contract with three severity levels; only the error level can also carry an
 * exception.
 */
using System;

namespace ETABS.Core.Interfaces
{
    /// <summary>
    /// Logging abstraction.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message);
        void LogWarning(string message);
        /// <summary>
        /// The exception parameter defaults to null, so callers can log an error message alone.
        /// </summary>
        void LogError(string message, System.Exception ex = null);
    }
}
