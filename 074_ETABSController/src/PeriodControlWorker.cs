/*
 * Runs analysis jobs against structural model files: each entry point starts an ETABS instance
 * through its COM API, opens the model file, runs the period-control or drift service, and records
 * a status and a JSON result on the matching database job row. The desktop path also reports
 * staged progress through IProgress, builds Word/PDF reports and zips the working folder. Its
 * database writes swallow all errors, so a database problem never interrupts progress reporting.
 * The background paths load the job row once, save it as Processing, then store the final state
 * through SaveJobWithRetry, or through HandleJobError if any exception escapes. Each path closes
 * the application instance after the analysis or on failure.
 */
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using Newtonsoft.Json;
using NLog;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ETABS.Controller
{
    /// <summary>
    /// Has no instance fields, so each worker created by the static entry points starts empty and
    /// nothing carries over from one job to the next.
    /// </summary>
    public class PeriodControlWorker
    {
        /// <summary>
        /// Shared by static and instance methods; in the background paths each message also carries
        /// the JobId value set in the NLog logical context.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// متد استاتیک برای فراخوانی از Desktop App
        /// </summary>
        public static void ProcessPeriodControlJobStatic(string jobId, string filePath)
        {
            // A fresh worker per call keeps the static entry point a thin wrapper around the
            // instance method.
            var worker = new PeriodControlWorker();
            worker.ProcessPeriodControlJob(jobId, filePath);
        }

        /// <summary>
        /// متد برای Desktop App با پارامترهای کامل و گزارش پیشرفت
        /// </summary>
        public static void ProcessPeriodControlStatic(
            string jobId, 
            string filePath, 
            string parametersJson, 
            string customBaseDirectory, 
            IProgress<ProgressInfo> progress)
        {
            // Declared outside the try so the finally block can close and release the instance
            // wherever a failure happens; it stays null if creation throws, and the finally then
            // skips it.
            ETABSv1.cOAPI etabsObject = null;
            
            try
            {
                // Update status
                UpdateJobStatusDesktop(jobId, "Processing", 10, "در حال باز کردن ETABS...");
                // Percentages are fixed stage markers (10, 20, 40, 75, 80, 100, and 0 on failure),
                // not measured fractions; the database call stores only the status string, while
                // the percentage and message reach only the progress callback.
                ReportProgressOnly(progress, 10, "در حال باز کردن ETABS...", "Processing");
                
                // Deserialize input parameters from JSON if provided
                PeriodControlParameters inputParams = null;
                if (!string.IsNullOrEmpty(parametersJson))
                {
                    // Malformed JSON throws here and lands in the outer catch, failing the job;
                    // the JSON literal null deserializes to null and falls through to the default
                    // below.
                    inputParams = JsonConvert.DeserializeObject<PeriodControlParameters>(parametersJson);
                }
                
                // Create fallback instance if deserialization failed or was skipped
                inputParams = inputParams ?? new PeriodControlParameters();
                
                // ✅ استفاده از مسیر customBaseDirectory که داده شده (مثل DriftAnalysis)
                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) 
                    ? customBaseDirectory 
                    : @"C:\ETABS-Project\API\App_Data\Uploads\period";
                
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }
                
                // One subfolder per job under the base directory, for example job "42" gives
                // base\42; CreateDirectory does nothing if it already exists, so files from an
                // earlier run with the same id stay.
                string outputFolder = Path.Combine(baseDirectory, jobId);
                Directory.CreateDirectory(outputFolder);
                
                // تنظیم OutputFolder در پارامترها
                inputParams.OutputFolder = outputFolder;

                var helper = new ETABSv1.Helper();
                string etabsPath = Core.Services.EtabsPath.Resolve();
                // The executable path is resolved first so the helper can create the application
                // object from that installation.
                etabsObject = helper.CreateObject(etabsPath);

                EtabsLaunch.Start(etabsObject);
                // Waits a fixed two seconds after start before touching SapModel; there is no
                // readiness check.
                Thread.Sleep(2000);

                var sapModel = etabsObject.SapModel;
                // A blank model in kip, inch and Fahrenheit units is initialized before the file
                // is opened.
                sapModel.InitializeNewModel(ETABSv1.eUnits.kip_in_F);

                UpdateJobStatusDesktop(jobId, "Processing", 20, "در حال بارگذاری فایل...");
                ReportProgressOnly(progress, 20, "در حال بارگذاری فایل...", "Processing");
                
                int ret = sapModel.File.OpenFile(filePath);

                // OpenFile reports success as 0; any other code is placed in the message and
                // thrown, so the outer catch marks the job Failed.
                if (ret != 0)
                {
                    throw new Exception($"خطا در باز کردن فایل: {ret}");
                }

                UpdateJobStatusDesktop(jobId, "Processing", 40, "در حال اجرای کنترل زمان تناوب...");
                ReportProgressOnly(progress, 40, "در حال اجرای کنترل زمان تناوب...", "Processing");

                // The service's log goes to period_log.txt inside outputFolder rather than to the
                // console.
                var fileLogger = new FileLogger(Path.Combine(outputFolder, "period_log.txt"));
                var periodService = new PeriodControlService(sapModel, fileLogger);
                var parameters = inputParams;

                // The parameters carry the OutputFolder assigned above, so the service writes its
                // output for this job there.
                var result = periodService.Execute(parameters);
                
                // A null result is turned into an exception so it follows the same Failed path as
                // other errors.
                if (result == null)
                {
                    throw new Exception("نتیجه تحلیل null بازگشت");
                }

                // تولید گزارش Word + PDF داخل همان WorkingDirectory
                ReportPaths reportPaths = null;
                string zipPath;
                // Holds an anonymous object serialized once into job.Result; when Periods is null
                // both periods become 0.0, and ReportFilePath prefers the generated Word path,
                // falling back to the service's own ReportFilePath, which is also exposed
                // separately as CsvBoundaryFilePath.
                object completeResult;
                
                // Report generation has its own try so a report failure does not fail the job; the
                // error is kept in WordError and the ZIP and final status still follow.
                try
                {
                    UpdateJobStatusDesktop(jobId, "Processing", 75, "در حال تولید گزارش Word/PDF...");
                    ReportProgressOnly(progress, 75, "در حال تولید گزارش Word/PDF...", "Processing");

                    // The service's WorkingDirectory wins when present, otherwise the job's
                    // outputFolder; the ZIP step below picks the folder the same way, so the
                    // generated reports are included in the archive.
                    var outputDirectory = !string.IsNullOrEmpty(result.WorkingDirectory)
                        ? result.WorkingDirectory
                        : outputFolder;

                    var data = PeriodReportTemplate.Build(
                        result,
                        parameters,
                        Path.GetFileNameWithoutExtension(filePath),
                        Path.GetFileName(filePath));

                    var report = new ReportRouter();
                    reportPaths = report.GenerateAll(data, outputDirectory, null, true);

                    logger.Info($"گزارش Word: {reportPaths.WordPath}");

                    // The PDF path can be empty while the Word path exists; PDF and Word failures
                    // are only logged as warnings.
                    if (!string.IsNullOrEmpty(reportPaths.PdfPath))
                    {
                        logger.Info($"گزارش PDF: {reportPaths.PdfPath}");
                    }

                    if (!string.IsNullOrEmpty(reportPaths.WordError))
                    {
                        logger.Warn($"خطای تولید Word: {reportPaths.WordError}");
                    }

                    if (!string.IsNullOrEmpty(reportPaths.PdfError))
                    {
                        logger.Warn($"خطای تولید PDF: {reportPaths.PdfError}");
                    }
                }
                catch (Exception reportEx)
                {
                    logger.Error(reportEx, "خطا در تولید گزارش Word/PDF");
                    // Replaces any partial paths so later code sees a non-null object whose only
                    // content is the error message.
                    reportPaths = new ReportPaths
                    {
                        WordError = reportEx.Message
                    };
                }

                // بسته‌بندی تمام فایل‌های WorkingDirectory در ZIP جداگانه
                UpdateJobStatusDesktop(jobId, "Processing", 80, "در حال ایجاد ZIP...");
                ReportProgressOnly(progress, 80, "در حال ایجاد ZIP...", "Processing");

                var folderForZip = !string.IsNullOrEmpty(result.WorkingDirectory)
                    ? result.WorkingDirectory
                    : outputFolder;

                var zipFile = $"PeriodControl_Report_{jobId}.zip";
                // The archive is written into the base directory, outside the folder being
                // archived, so it does not end up inside its own source; job "42" gives
                // PeriodControl_Report_42.zip there.
                zipPath = Path.Combine(baseDirectory, zipFile);

                // ZipFile.CreateFromDirectory throws if the destination file already exists, so a
                // leftover archive from a rerun of the same job is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                // Passing false for the base directory puts the folder's contents at the archive
                // root instead of nesting them under the folder's name.
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    folderForZip,
                    zipPath,
                    System.IO.Compression.CompressionLevel.Optimal,
                    false);

                // Store result as single JSON directly (no double-encoding)
                completeResult = new
                {
                    result.Success,
                    result.Message,
                    result.BuildingHeight,
                    TxPeriod = result.Periods != null ? result.Periods.Tx : 0.0,
                    TyPeriod = result.Periods != null ? result.Periods.Ty : 0.0,
                    ReportFilePath = reportPaths != null && !string.IsNullOrEmpty(reportPaths.WordPath)
                        ? reportPaths.WordPath
                        : result.ReportFilePath,
                    WordReportPath = reportPaths != null ? reportPaths.WordPath : null,
                    PdfReportPath = reportPaths != null ? reportPaths.PdfPath : null,
                    CsvBoundaryFilePath = result.ReportFilePath,
                    result.WorkingDirectory,
                    ZipFilePath = zipPath,
                    result.CoefficientsUpdated,
                    result.CX,
                    result.CY
                };
                
                // A result with Success false still runs to 100 and is stored as Failed together
                // with the full result JSON; CompletedAt is stamped because the status is
                // terminal.
                UpdateJobStatusDesktop(jobId, 
                    result.Success ? "Completed" : "Failed",
                    100,
                    result.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق",
                    JsonConvert.SerializeObject(completeResult)
                );

                ReportProgressOnly(progress, 100, 
                    result.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق",
                    result.Success ? "Completed" : "Failed");
            }
            catch (Exception ex)
            {
                // Reached for failures in parsing, launch, file opening, analysis or zipping;
                // report failures never get here. The stored result holds only the message and a
                // null details field.
                UpdateJobStatusDesktop(jobId, "Failed", 0, $"خطا: {ex.Message}", 
                    JsonConvert.SerializeObject(new { error = ex.Message, details = (string)null }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                try
                {
                    // Exit is called before the COM reference is released; errors here are
                    // swallowed so cleanup cannot hide the outcome already recorded.
                    if (etabsObject != null)
                    {
                        etabsObject.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabsObject);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Update job status in database (Desktop version)
        /// </summary>
        private static void UpdateJobStatusDesktop(string jobId, string status, int progress, string message, string result = null)
        {
            // Every error, including a failed connection, is swallowed, so a failed write leaves
            // the job row as it was and processing continues.
            try
            {
                using (var context = new ApplicationDbContext())
                {
                    var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    // An unknown jobId makes the update a no-op.
                    if (job != null)
                    {
                        job.Status = status;
                        // A null result leaves any previously stored Result untouched, so progress
                        // updates never clear it.
                        if (result != null)
                            job.Result = result;
                        
                        // Only terminal statuses stamp CompletedAt, in local time.
                        if (status == "Completed" || status == "Failed")
                            job.CompletedAt = DateTime.Now;
                        
                        context.SaveChanges();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Report progress, ignoring any errors raised while reporting
        /// </summary>
        private static void ReportProgressOnly(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try
            {
                // A null progress callback is allowed, and exceptions thrown by the callback are
                // swallowed so they cannot abort the analysis.
                if (progress != null)
                {
                    progress.Report(new ProgressInfo(percentage, message, status));
                }
            }
            catch { }
        }

        /// <summary>
        /// پردازش Period Control Job از Background Worker
        /// </summary>
        public void ProcessPeriodControlJob(string jobId, string filePath)
        {
            var startTime = DateTime.Now;
            // Declared outside the try so the finally disposes it even when the method returns
            // early because the job is missing.
            ApplicationDbContext context = null;
            
            try
            {
                // The JobId set just after this becomes part of every later log message until the
                // finally removes it.
                context = new ApplicationDbContext();
                
                // Set JobId for logging
                NLog.MappedDiagnosticsLogicalContext.Set("JobId", jobId);
                logger.Info($"شروع پردازش Period Control Job: {jobId}");

                // ✅ واکشی Job
                var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // A missing job row ends the method before any application instance starts; the
                // finally still runs.
                if (job == null)
                {
                    logger.Error($"Job یافت نشد: {jobId}");
                    return;
                }

                // Declared before the inner try so the catch can close an instance that was
                // started before the failure.
                ETABSv1.cOAPI etabsInstance = null;

                try
                {
                    // ✅ تغییر Status به Processing
                    job.Status = "Processing";
                    // Processing is saved before the application launches, so the row shows the
                    // job as running while the analysis runs.
                    context.SaveChanges();
                    logger.Info("وضعیت: Processing");

                    etabsInstance = new ETABSv1.Helper().CreateObject(EtabsPath.Resolve());

                    // A null instance is turned into an exception so HandleJobError records it as
                    // a failure.
                    if (etabsInstance == null)
                    {
                        throw new Exception("ETABS API یافت نشد");
                    }

                    EtabsLaunch.Start(etabsInstance);
                    Thread.Sleep(2000);

                    ETABSv1.cSapModel sapModel = etabsInstance.SapModel;
                    sapModel.InitializeNewModel(ETABSv1.eUnits.kip_in_F);

                    logger.Info("ETABS باز شد");
                    
                    int ret = sapModel.File.OpenFile(filePath);

                    if (ret != 0)
                    {
                        throw new Exception($"خطا در باز کردن فایل: {ret}");
                    }

                    logger.Info($"فایل باز شد: {filePath}");

                    // ایجاد Service و اجرا
                    var consoleLogger = new Core.Logging.ConsoleLogger();
                    // Service output goes to the console here instead of a per-job log file.
                    var periodService = new Core.Services.PeriodControlService(sapModel, consoleLogger);

                    BuildingParameters buildingParameters = null;
                    
                    // The job's parameter JSON is read as BuildingParameters only; an empty value
                    // falls back to the fixed defaults that follow.
                    if (!string.IsNullOrEmpty(job.Parameters))
                    {
                        buildingParameters = Newtonsoft.Json.JsonConvert.DeserializeObject<BuildingParameters>(job.Parameters);
                    }
                    else
                    {
                        buildingParameters = new BuildingParameters
                        {
                            ImportanceFactor = 1.0,
                            DesignAcceleration = 0.35,
                            SoilType = 3,
                            LateralSystemX = LateralSystemType.StructuralSteelDual,
                            LateralSystemY = LateralSystemType.StructuralSteelDual,
                            HasPlanIrregularityX = false,
                            HasPlanIrregularityY = false
                        };
                    }

                    // Output goes to the folder of the model file itself, not to a per-job folder.
                    var parameters = new PeriodControlParameters
                    {
                        OutputFolder = Path.GetDirectoryName(filePath),
                        BuildingParameters = buildingParameters
                    };

                    logger.Info("اجرای کنترل Period...");
                    
                    var result = periodService.Execute(parameters);

                    // The application is closed right after the analysis, before the database save
                    // and its retries.
                    etabsInstance.ApplicationExit(false);
                    logger.Info("ETABS بسته شد");

                    // ذخیره نتایج
                    job.Status = result.Success ? "Completed" : "Failed";
                    // The whole service result is serialized as the job result, unlike the desktop
                    // path, which stores a selected set of fields.
                    job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                    job.CompletedAt = DateTime.Now;
                    
                    // ✅ Save با Retry logic
                    SaveJobWithRetry(context, job);
                }
                catch (Exception ex)
                {
                    // The failure is recorded first, then the instance is closed and released;
                    // errors while closing are ignored.
                    HandleJobError(context, job, ex);
                    try
                    {
                        if (etabsInstance != null)
                        {
                            etabsInstance.ApplicationExit(false);
                            Marshal.ReleaseComObject(etabsInstance);
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                // Clear JobId context
                NLog.MappedDiagnosticsLogicalContext.Remove("JobId");
                // Runs on every exit, including the early return, so the JobId context never stays
                // attached to the next job logged on this flow.
                context?.Dispose();
            }
        }

        /// <summary>
        /// Static method برای Drift Analysis
        /// چون Hangfire نمیتواند instance method صدا بزند
        /// </summary>
        public static void ProcessDriftAnalysisJobStatic(string jobId, string filePath)
        {
            // Same thin wrapper as the period entry point, but for the drift job.
            var worker = new PeriodControlWorker();
            worker.ProcessDriftAnalysisJob(jobId, filePath);
        }

        /// <summary>
        /// پردازش Drift Analysis Job از Background Worker
        /// </summary>
        public void ProcessDriftAnalysisJob(string jobId, string filePath)
        {
            var startTime = DateTime.Now;
            ApplicationDbContext context = null;
            
            try
            {
                context = new ApplicationDbContext();
                
                // Set JobId for logging
                NLog.MappedDiagnosticsLogicalContext.Set("JobId", jobId);
                logger.Info($"شروع پردازش Drift Analysis Job: {jobId}");

                // ✅ واکشی Job
                var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                if (job == null)
                {
                    logger.Error($"Job یافت نشد: {jobId}");
                    return;
                }

                ETABSv1.cOAPI etabsInstance = null;

                try
                {
                    // ✅ تغییر Status به Processing
                    job.Status = "Processing";
                    context.SaveChanges();
                    logger.Info("وضعیت: Processing");

                    etabsInstance = new ETABSv1.Helper().CreateObject(EtabsPath.Resolve());

                    if (etabsInstance == null)
                    {
                        throw new Exception("ETABS API یافت نشد");
                    }

                    EtabsLaunch.Start(etabsInstance);
                    Thread.Sleep(2000);

                    ETABSv1.cSapModel sapModel = etabsInstance.SapModel;
                    sapModel.InitializeNewModel(ETABSv1.eUnits.kip_in_F);

                    logger.Info("ETABS باز شد");
                    
                    int ret = sapModel.File.OpenFile(filePath);

                    if (ret != 0)
                    {
                        throw new Exception($"خطا در باز کردن فایل: {ret}");
                    }

                    logger.Info($"فایل باز شد: {filePath}");

                    // پارامترها از Job یا default
                    DriftAnalysisParameters parameters = null;
                    // Deserialized parameters take OutputFolder only from the JSON; the defaults
                    // below set it to the model file's folder.
                    if (!string.IsNullOrEmpty(job.Parameters))
                    {
                        parameters = Newtonsoft.Json.JsonConvert.DeserializeObject<DriftAnalysisParameters>(job.Parameters);
                    }
                    else
                    {
                        // Default parameters
                        parameters = new DriftAnalysisParameters
                        {
                            OutputFolder = Path.GetDirectoryName(filePath),
                            FloorCount = 5,
                            AnalysisType = 1,
                            IgnoreStory = "Pen",
                            EnableSoftStory = true,
                            AutoUpgrade = false
                        };
                    }

                    // ایجاد Service و اجرا
                    var consoleLogger = new Core.Logging.ConsoleLogger();
                    // Same launch and open sequence as the period job; only the service and its
                    // parameters differ.
                    var driftService = new Core.Services.DriftAnalysisService(sapModel, consoleLogger);

                    logger.Info("اجرای تحلیل Drift...");
                    var result = driftService.Execute(parameters);

                    // Closed before saving, as in the period job.
                    etabsInstance.ApplicationExit(false);
                    logger.Info("ETABS بسته شد");

                    // ذخیره نتایج
                    job.Status = result.Success ? "Completed" : "Failed";
                    job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(result);
                    job.CompletedAt = DateTime.Now;
                    
                    // ✅ Save با Retry logic
                    SaveJobWithRetry(context, job);
                }
                catch (Exception ex)
                {
                    HandleJobError(context, job, ex);
                    try
                    {
                        if (etabsInstance != null)
                        {
                            etabsInstance.ApplicationExit(false);
                            Marshal.ReleaseComObject(etabsInstance);
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                // Clear JobId context
                NLog.MappedDiagnosticsLogicalContext.Remove("JobId");
                context?.Dispose();
            }
        }

        private void DeductCredit(JobEntity job, DateTime startTime)
        {
        }

        /// <summary>
        /// Makes up to three save attempts; after a failure, success on the third try means about
        /// two seconds of waiting, while three failures mean about three seconds and only an error
        /// log. No exception reaches the caller, so a row that never saves keeps its last stored
        /// state.
        /// </summary>
        private void SaveJobWithRetry(ApplicationDbContext context, JobEntity job)
        {
            int retryCount = 0;
            int maxRetries = 3;
            bool saved = false;
            
            while (!saved && retryCount < maxRetries)
            {
                try
                {
                    // ✅ صریحاً Entry را Modified کن قبل از Save
                    context.Entry(job).State = System.Data.Entity.EntityState.Modified;
                    
                    int recordsAffected = context.SaveChanges();
                    logger.Info($"✓ SaveChanges موفق - Records: {recordsAffected}");
                    saved = true;
                }
                catch (Exception saveEx)
                {
                    retryCount++;
                    logger.Error($"SaveChanges ناموفق (تلاش {retryCount}/{maxRetries}): {saveEx.Message}");
                    // The pause also runs after the last failed attempt, just before the loop
                    // ends.
                    System.Threading.Thread.Sleep(1000);
                }
            }
            
            if (!saved)
            {
                logger.Error("نتوانستیم Status را در Database ذخیره کنیم!");
            }
        }

        /// <summary>
        /// Marks the job Failed with a JSON object holding only the exception message, and stamps
        /// CompletedAt. It makes a single save attempt, and a failure there is logged, not
        /// rethrown.
        /// </summary>
        private void HandleJobError(ApplicationDbContext context, JobEntity job, Exception ex)
        {
            logger.Error(ex, "خطا در پردازش Job");

            // ثبت خطا
            job.Status = "Failed";
            job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new { error = ex.Message });
            job.CompletedAt = DateTime.Now;
            
            try
            {
                context.SaveChanges();
            }
            catch (Exception saveEx)
            {
                logger.Error(saveEx, "خطا در ذخیره Failed Status");
            }
        }

        /// <summary>
        /// متد استاتیک برای Cleanup (Hangfire می‌تواند صدا بزند)
        /// </summary>
        public static void CleanupJobFilesStatic(string uploadedFilePath, string workingDirectory)
        {
            // The local ConsoleLogger is scoped to the try block; inside the catch, logger refers
            // to the class's static NLog logger, so cleanup errors are logged there and never
            // rethrown.
            try
            {
                var logger = new Core.Logging.ConsoleLogger();
                var cleanupService = new Core.Services.CleanupService(logger);
                cleanupService.CleanupJobFiles(uploadedFilePath, workingDirectory);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "خطا در Cleanup");
            }
        }
    }
}
