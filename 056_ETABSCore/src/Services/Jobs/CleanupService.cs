/*
 * Deletes a job's uploaded file and then its working directory, each only when the path is
 * non-empty and exists. Any exception is logged rather than thrown, so a failure on the file also
 * skips the directory and callers never see an error.
 */
using System;
using System.IO;
using ETABS.Core.Interfaces;

namespace ETABS.Core.Services
{
    /// <summary>پاک کردن فایل بارگذاری‌شده و پوشهٔ کاری یک Job پس از پایان آن.</summary>
    public class CleanupService
    {
        private readonly ILogger _logger;

        public CleanupService(ILogger logger) { _logger = logger; }

        public void CleanupJobFiles(string uploadedFilePath, string workingDirectory)
        {
            try
            {
                if (!string.IsNullOrEmpty(uploadedFilePath) && File.Exists(uploadedFilePath))
                {
                    File.Delete(uploadedFilePath);
                    _logger.LogInfo("فایل حذف شد: " + uploadedFilePath);
                }
                if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                {
                    // Passing true deletes recursively, removing every file and subfolder inside.
                    Directory.Delete(workingDirectory, true);
                    _logger.LogInfo("پوشه حذف شد: " + workingDirectory);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("خطا در پاک‌سازی فایل‌های Job", ex);
            }
        }
    }
}
