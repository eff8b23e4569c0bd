using System;
using ETABS.Models;
using ETABS.Controller;

namespace ETABS.Controller
{
    /// <summary>
    /// توابع کمکی برای اجرای Workerهای Static در حالت دسکتاپ
    /// </summary>
    public static class DesktopWorkerWrappers
    {
        /// <summary>
        /// اجرای کنترل ستون قوی - تیر ضعیف
        /// </summary>
        public static void RunSCWB(string jobId, string filePath, string customBaseDirectory, string settingsJson, System.IProgress<ProgressInfo> progress)
        {
            // Maps the common wrapper signature onto this worker's own parameter order, passing an
            // empty string as the fourth argument.
            SCWBWorker.ExecuteSCWBCheckJob(jobId, filePath, customBaseDirectory, "", settingsJson, progress);
        }

        /// <summary>
        /// اجرای کنترل خیز
        /// </summary>
        public static void RunDeflection(string jobId, string filePath, string customBaseDirectory, string settingsJson, System.IProgress<ProgressInfo> progress)
        {
            // customBaseDirectory becomes outputFolder, so reports and the ZIP land directly under
            // it. licenseKey is passed empty.
            DeflectionWorker.ExecuteDeflectionCheckJob(jobId, filePath, customBaseDirectory, "", settingsJson, progress);
        }

        /// <summary>
        /// اجرای درصد آرماتور تیر
        /// </summary>
        public static void RunBeamRebar(string jobId, string filePath, string customBaseDirectory, string settingsJson, System.IProgress<ProgressInfo> progress)
        {
            // Here settings come before the base directory; argument order differs between
            // workers.
            BeamRebarPercentageWorker.ProcessBeamRebarStatic(jobId, filePath, settingsJson, customBaseDirectory, progress);
        }

        /// <summary>
        /// اجرای کنترل برش چشمه اتصال
        /// </summary>
        public static void RunBorosheCheshme(string jobId, string filePath, string customBaseDirectory, string parametersJson, System.IProgress<ProgressInfo> progress)
        {
            // Parameters JSON comes before the base directory for this worker.
            BorosheCheshmeWorker.ProcessBorosheCheshmeStatic(jobId, filePath, parametersJson, customBaseDirectory, progress);
        }

        /// <summary>
        /// اجرای تحلیل المان مرزی
        /// </summary>
        public static void RunBoundaryZone(string jobId, string filePath, string customBaseDirectory, System.IProgress<ProgressInfo> progress)
        {
            // This job takes no settings, and an empty string goes in the fourth argument.
            BoundaryZoneWorker.ExecuteBoundaryZoneAnalysisJob(jobId, filePath, customBaseDirectory, "", progress);
        }

        /// <summary>
        /// اجرای کنترل برش ستون‌ها
        /// </summary>
        public static void RunColumnShear(string jobId, string filePath, string customBaseDirectory, string settingsJson, System.IProgress<ProgressInfo> progress)
        {
            // Settings come before the base directory here.
            ColumnShearControlWorker.ProcessColumnShear(jobId, filePath, settingsJson, customBaseDirectory, progress);
        }
    }
}
