/*
 * Runs a drift-analysis job: it launches ETABS, opens the model, and prepares a per-job folder
 * with a Logs subfolder. It then runs DriftAnalysisService with parameters parsed from JSON, saves
 * the analysed model into the job folder, builds Word/PDF reports and zips the whole job folder.
 * Each stage calls UpdateJobStatus, which opens its own short-lived database context, and
 * ReportProgressOnly with the same percentage and message. Any exception marks the job Failed and
 * is rethrown to the caller. The finally block releases the COM objects and exits ETABS,
 * swallowing any cleanup errors.
 */
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using ETABS.Core.Services;
using ETABSv1;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;

namespace ETABS.Controller
{
    public class DriftWorker
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null base directory and progress mean the hard-coded default folders are used and no
        /// progress is reported.
        /// </summary>
        public static void ProcessDriftStatic(string jobId, string filePath, string parametersJson)
        {
            ProcessDriftStatic(jobId, filePath, parametersJson, null, null);
        }

        public static void ProcessDriftStatic(string jobId, string filePath, string parametersJson, string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            cOAPI etabs = null;
            cSapModel sapModel = null;
            
            try
            {
                // The status is written before the parameters are parsed, so even bad input leaves
                // a record that the catch then moves to Failed.
                UpdateJobStatus(jobId, "Processing", 5, "در حال باز کردن ETABS...");
                ReportProgressOnly(progress, 5, "در حال باز کردن ETABS...");
                
                // Deserialize parameters
                var parameters = JsonConvert.DeserializeObject<DriftAnalysisParameters>(parametersJson);
                
                // DeserializeObject returns null for the JSON literal null, and throws for
                // malformed text; both end in the catch below.
                if (parameters == null)
                {
                    throw new Exception("پارامترهای ورودی نامعتبر است");
                }
                
                // ETABS is started only after the parameters are valid, so bad input never
                // launches it.
                var _h = new Helper();
                etabs = _h.CreateObject(ETABS.Core.Services.EtabsPath.Resolve());
                EtabsLaunch.Start(etabs);
                sapModel = etabs.SapModel;
                
                // Wait a bit for ETABS to start
                Thread.Sleep(2000);
                
                // Initialize model with US units
                sapModel.InitializeNewModel(eUnits.kip_in_F);

                UpdateJobStatus(jobId, "Processing", 15, "در حال بارگذاری فایل...");
                ReportProgressOnly(progress, 15, "در حال بارگذاری فایل...");
                
                // A non-zero code from OpenFile is thrown; the finally still exits ETABS.
                int result = sapModel.File.OpenFile(filePath);
                
                if (result != 0)
                {
                    throw new Exception($"خطا در باز کردن فایل ETABS. کد خطا: {result}");
                }

                // مسیر پایه پروژه
                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) ? customBaseDirectory : @"C:\ETABS-Project\API\App_Data\Uploads\drift";

                // When customBaseDirectory is null or empty, the fixed default drift folder is
                // used.
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }

                string jobDirectory = Path.Combine(baseDirectory, jobId);
                // CreateDirectory does nothing if the folder exists, so a rerun of the same job id
                // reuses and adds to its folder.
                Directory.CreateDirectory(jobDirectory);
                
                // Create logs subfolder
                string logsDirectory = Path.Combine(jobDirectory, "Logs");
                Directory.CreateDirectory(logsDirectory);
                // The log name is timestamped to the second, so repeated runs of one job get
                // separate log files unless they start in the same second.
                string logFilePath = Path.Combine(logsDirectory, $"Drift_{DateTime.Now:yyyyMMdd_HHmmss}.log");

                // Update parameters with job directory
                parameters.OutputFolder = jobDirectory;
                
                UpdateJobStatus(jobId, "Processing", 25, "در حال شروع تحلیل Drift...");
                ReportProgressOnly(progress, 25, "در حال شروع تحلیل Drift...");

                // Create logger
                var fileLogger = new FileLogger(logFilePath);
                
                // Initialize service with logger
                var service = new DriftAnalysisService(sapModel, fileLogger);

                UpdateJobStatus(jobId, "Processing", 40, "در حال کنترل نرمی، نامنظمی، AJ و Drift...");
                ReportProgressOnly(progress, 40, "در حال کنترل نرمی، نامنظمی، AJ و Drift...");

                // Execute analysis
                var analysisResult = service.Execute(parameters);
                
                // A null result is treated like any other error: the job is marked Failed and
                // ETABS is closed.
                if (analysisResult == null)
                {
                    throw new Exception("نتیجه تحلیل Drift null بازگشت");
                }

                UpdateJobStatus(jobId, "Processing", 75, "در حال ذخیره فایل...");
                ReportProgressOnly(progress, 75, "در حال ذخیره فایل...");
                
                // Save analyzed file
                try
                {
                    // The analysed model is saved under the input's file name inside the job
                    // folder, so it is included in the ZIP; a failed save is ignored.
                    var analyzedFilePath = Path.Combine(jobDirectory, Path.GetFileName(filePath));
                    sapModel.File.Save(analyzedFilePath);
                }
                catch { /* ignore save errors */ }

                // ── خانواده گزارش واحد (Word/PDF) ───────────────────────────
                ReportPaths drReports = null;
                try
                {
                    UpdateJobStatus(jobId, "Processing", 80, "در حال تولید گزارش Word/PDF...");
                    ReportProgressOnly(progress, 80, "در حال تولید گزارش Word/PDF...");
                    // Reports go to the service's WorkingDirectory when it is set, otherwise to
                    // the job folder.
                    string reportDir = !string.IsNullOrEmpty(analysisResult.WorkingDirectory)
                        ? analysisResult.WorkingDirectory : jobDirectory;
                    var report = DriftReportTemplate.Build(
                        analysisResult, parameters,
                        System.IO.Path.GetFileNameWithoutExtension(filePath),
                        System.IO.Path.GetFileName(filePath));
                    drReports = new ReportRouter().GenerateAll(report, reportDir, generatePdf: true);
                }
                catch (Exception reEx)
                {
                    // On a report failure the message is kept in WordError, and wordFile below
                    // falls back to analysisResult.ReportFilePath.
                    drReports = new ReportPaths { WordError = reEx.Message };
                }

                // CreateZipFile rethrows on failure, so a ZIP error fails the whole job, unlike a
                // report error.
                UpdateJobStatus(jobId, "Processing", 85, "در حال ایجاد ZIP...");
                ReportProgressOnly(progress, 85, "در حال ایجاد ZIP...");
                
                // Create ZIP file with all results
                string zipFilePath = CreateZipFile(jobDirectory, jobId, customBaseDirectory);

                // Combine results
                var combinedResult = new
                {
                    success = analysisResult.Success,
                    message = analysisResult.Message,
                    // گزارش حرفه‌ای واحد—همان فایل‌هایی که صفحه نتایج نمایش می‌دهد
                    wordFile = (drReports != null && !string.IsNullOrEmpty(drReports.WordPath))
                                ? drReports.WordPath : analysisResult.ReportFilePath,
                    wordUrl  = drReports?.WordPath,
                    pdfUrl   = drReports?.PdfPath,
                    reportFile = analysisResult.ReportFilePath,
                    workingDirectory = analysisResult.WorkingDirectory ?? jobDirectory,
                    zipFile = zipFilePath,
                    staticProblematicStories = analysisResult.StaticReport != null ? analysisResult.StaticReport.ProblematicStories.Count : 0,
                    dynamicProblematicStories = analysisResult.DynamicReport != null ? analysisResult.DynamicReport.ProblematicStories.Count : 0,
                    timestamp = DateTime.Now
                };

                // Reaching this point always sets Completed; the analysis's own Success flag is
                // recorded only inside the result JSON.
                UpdateJobStatus(jobId, "Completed", 100, "تحلیل Drift با موفقیت انجام شد", 
                    JsonConvert.SerializeObject(combinedResult));
                ReportProgressOnly(progress, 100, "تحلیل Drift با موفقیت انجام شد", "Completed");
            }
            catch (Exception ex)
            {
                // Unlike the deflection job, the exception is rethrown after the row is updated,
                // so callers receive it.
                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}", 
                    JsonConvert.SerializeObject(new { error = ex.Message, details = (string)null }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
                throw;
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot replace the exception being
                    // rethrown from the catch.
                    if (sapModel != null)
                    {
                        Marshal.ReleaseComObject(sapModel);
                        sapModel = null;
                    }
                    if (etabs != null)
                    {
                        etabs.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabs);
                        etabs = null;
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch { }
            }
        }

        /// <summary>
        /// ایجاد فایل ZIP از تمام فایل‌های خروجی پروژه (شامل لاگ‌ها)
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId, string customBaseDirectory)
        {
            // Example: with customBaseDirectory "D:\drift" and jobId "7", "D:\drift\7" is zipped
            // into "D:\drift\Drift_Report_7.zip", which lies outside the folder being zipped.
            try
            {
                string zipFileName = $"Drift_Report_{jobId}.zip";
                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) ? customBaseDirectory : @"C:\ETABS-Project\API\App_Data\Uploads\driftoutput";
                string baseDir = Path.Combine(baseDirectory, zipFileName);

                // Ensure parent directory exists
                string parentDir = Path.GetDirectoryName(baseDir);
                if (!Directory.Exists(parentDir))
                {
                    // Needed only for the default output folder, which ProcessDriftStatic never
                    // creates.
                    Directory.CreateDirectory(parentDir);
                }

                // Delete existing zip if exists
                if (File.Exists(baseDir))
                {
                    File.Delete(baseDir);
                }

                // Create zip file (includes Logs folder)
                ZipFile.CreateFromDirectory(sourceDirectory, baseDir, CompressionLevel.Optimal, false);

                return baseDir;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged with its stack trace, so
                // ProcessDriftStatic's catch records it.
                throw;
            }
        }

        /// <summary>
        /// Opens a fresh context per call. Result is overwritten only when a value is given, so
        /// intermediate updates keep the previous one, and CompletedAt is stamped only for
        /// Completed or Failed. A missing job or any database error is silently ignored.
        /// </summary>
        private static void UpdateJobStatus(string jobId, string status, int progress, string message, string result = null)
        {
            try
            {
                using (var context = new ApplicationDbContext())
                {
                    var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = status;
                        if (result != null)
                        {
                            job.Result = result;
                        }
                        if (status == "Completed" || status == "Failed")
                        {
                            job.CompletedAt = DateTime.Now;
                        }
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception)
            {
                // ignore errors
            }
        }

        /// <summary>
        /// A null sink is skipped and any exception from Report is swallowed, so progress reporting
        /// can never fail the job.
        /// </summary>
        private static void ReportProgressOnly(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try
            {
                if (progress != null)
                {
                    progress.Report(new ProgressInfo(percentage, message, status));
                }
            }
            catch
            {
                // ignore progress-report failures
            }
        }
    }
}
