/*
 * Runs a Rho control job on an ETABS model in a new ETABS instance and records the outcome on the
 * job's database row. ProcessRhoStatic works in a fixed order: it parses the parameters, creates a
 * timestamped work folder, starts ETABS and opens the file, runs RhoAnalysis, saves a copy of the
 * model, builds Word/PDF reports, zips the work folder and writes the final JSON result. Each
 * stage is reported through UpdateJobStatus to the database and through ReportProgressOnly to an
 * optional IProgress callback. Any exception marks the job Failed, and the finally block releases
 * the COM objects and exits ETABS whether or not the job succeeded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ETABSv1;
using ETABS.Core.Services;
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using NLog;
using ETABS.Reporting;

namespace ETABS.Controller
{
    /// <summary>
    /// Every member is static, so concurrent calls share only the logger field and each call keeps
    /// its own state in locals.
    /// </summary>
    public class RhoWorker
    {
        /// <summary>
        /// One NLog logger, named after this class, is shared by all calls.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Convenience overload with no custom base directory and no progress callback. The default
        /// output root is used, and the input file is deleted once the ZIP exists.
        /// </summary>
        public static void ProcessRhoStatic(string jobId, string filePath, string parametersJson)
        {
            ProcessRhoStatic(jobId, filePath, parametersJson, null, null);
        }

        /// <summary>
        /// customBaseDirectory replaces the default output root for both the work folder and the
        /// ZIP, and when it is set the input file is kept. progress may be null, in which case
        /// ReportProgressOnly reports nothing.
        /// </summary>
        public static void ProcessRhoStatic(string jobId, string filePath, string parametersJson,
            string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            _logger.Info($"🔵 شروع پردازش Rho Job {jobId}");

            // These are declared outside the try so the finally block can release whatever was
            // created before a failure, and can skip whatever stayed null.
            cOAPI etabsObject = null;
            cSapModel sapModel = null;
            string folderPath = null;

            try
            {
                // ========== 1. پارس پارامترها ==========
                RhoParameters parameters = null;
                // Null or empty JSON skips deserialization. The JSON literal null also yields null
                // and is caught by the next check.
                if (!string.IsNullOrEmpty(parametersJson))
                {
                    parameters = JsonConvert.DeserializeObject<RhoParameters>(parametersJson);
                }

                // These are the fallback parameters when none were supplied: not irregular, truss
                // floor name "pen", and the check enabled.
                if (parameters == null)
                {
                    parameters = new RhoParameters
                    {
                        IsIrregular = false,
                        TrussFloorName = "pen",
                        NeedCheck = true
                    };
                }

                _logger.Info($"✅ پارامترها بارگذاری شد");

                // ========== 2. ایجاد پوشه کاری ==========
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The folder is named Rho_<jobId>_<yyyyMMdd_HHmmss> under the chosen root, so
                // reruns of the same job in different seconds get separate folders. For example,
                // job 42 with no custom root gets rhooutput\Rho_42_<stamp>.
                folderPath = Path.Combine(
                    !string.IsNullOrEmpty(customBaseDirectory)
                        ? customBaseDirectory
                        : @"C:\ETABS-Project\API\App_Data\Uploads\rhooutput",
                    $"Rho_{jobId}_{timestamp}");
                // CreateDirectory also creates any missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(folderPath);

                // The work folder is stored on the parameters object, which is later handed to
                // RhoAnalysis and to the report template.
                parameters.OutputFolder = folderPath;

                _logger.Info($"📁 پوشه کاری: {folderPath}");
                // The database row and the progress callback receive the same percentage and
                // message at each stage.
                UpdateJobStatus(jobId, "Processing", 20, "در حال باز کردن ETABS...");
                ReportProgressOnly(progress, 20, "در حال باز کردن ETABS...");

                // ========== 3. ایجاد شیء ETABS ==========
                cHelper helper = new Helper();
                // The executable path comes from EtabsPath.Resolve. A null object is turned into
                // an exception so the catch below marks the job Failed.
                etabsObject = helper.CreateObject(EtabsPath.Resolve());
                if (etabsObject == null)
                {
                    throw new Exception("Failed to create ETABS object");
                }

                // SapModel is read only after the application has been started.
                EtabsLaunch.Start(etabsObject);

                sapModel = etabsObject.SapModel;

                _logger.Info($"✅ ETABS باز شد");
                UpdateJobStatus(jobId, "Processing", 30, "در حال بارگذاری فایل...");
                ReportProgressOnly(progress, 30, "در حال بارگذاری فایل...");

                // ========== 4. باز کردن فایل ==========
                int openFileResult = sapModel.File.OpenFile(filePath);
                // OpenFile returns 0 on success. Any other code fails the job, and the code is
                // carried in the exception message.
                if (openFileResult != 0)
                {
                    throw new Exception($"Failed to open file: {filePath}. Error code: {openFileResult}");
                }

                _logger.Info($"✅ فایل باز شد: {filePath}");
                UpdateJobStatus(jobId, "Processing", 40, "در حال اجرای کنترل Rho...");
                ReportProgressOnly(progress, 40, "در حال اجرای کنترل Rho...");

                // ========== 5. تشخیص نام‌های بارها (از پارامتر یا پیش‌فرض) ==========
                LoadCaseSettings loadCaseSettings = parameters.LoadCaseSettings;
                // Load case names taken from the parameters JSON win. Otherwise the fixed names
                // from GetLoadCaseSettings are used.
                if (loadCaseSettings == null)
                {
                    loadCaseSettings = GetLoadCaseSettings();
                }

                // ========== 6. اجرای تحلیل Rho ==========
                RhoAnalysis analysis = new RhoAnalysis(ref sapModel, loadCaseSettings, parameters, folderPath);

                // The timing covers only ExecuteRhoControl, not ETABS start-up, saving or zipping.
                // It is stored as durationMinutes in the result JSON.
                DateTime startTime = DateTime.Now;
                RhoResult result = analysis.ExecuteRhoControl();
                double durationMinutes = (DateTime.Now - startTime).TotalMinutes;

                _logger.Info($"✅ کنترل Rho کامل شد");
                _logger.Info($"📊 نتیجه: Rho={result.RhoCoefficient}, طبقه بحرانی={result.CriticalStory}");

                UpdateJobStatus(jobId, "Processing", 70, "در حال ذخیره فایل...");
                ReportProgressOnly(progress, 70, "در حال ذخیره فایل...");

                // ========== 7. ذخیره فایل نهایی ==========
                string outputFileName = $"Rho_{jobId}_{DateTime.Now:yyyyMMdd_HHmmss}.EDB";
                // The model is saved as a new .EDB inside the work folder, so it ends up in the
                // ZIP, and this save does not write to filePath.
                string outputPath = Path.Combine(folderPath, outputFileName);

                // A non-zero save code only produces a warning, and the job carries on to reports
                // and zipping.
                openFileResult = sapModel.File.Save(outputPath);
                if (openFileResult != 0)
                {
                    _logger.Warn($"خطا در ذخیره فایل نهایی - کد: {openFileResult}");
                }

                _logger.Info($"✅ فایل نهایی ذخیره شد: {outputFileName}");
                UpdateJobStatus(jobId, "Processing", 80, "در حال ایجاد فایل ZIP...");
                ReportProgressOnly(progress, 80, "در حال ایجاد فایل ZIP...");

                // ========== 8. تولید گزارش Word/PDF ==========
                ReportPaths reportPaths = null;
                // Report failures are contained here: the exception text goes into WordError, and
                // the job still completes, with null Word/PDF paths in the result.
                try
                {
                    string fileDisplayName = Path.GetFileNameWithoutExtension(filePath);
                    string fileName = Path.GetFileName(filePath);
                    var report = Reporting.ReportTemplates.RhoReportTemplate.Build(result, parameters, fileDisplayName, fileName);
                    var router = new ReportRouter();
                    reportPaths = router.GenerateAll(report, folderPath);
                }
                catch (Exception reportEx)
                {
                    reportPaths = new ReportPaths { WordError = reportEx.Message };
                }

                // ========== 9. ایجاد فایل ZIP ==========
                string zipFilePath = CreateZipFile(folderPath, jobId, customBaseDirectory);

                // CreateZipFile rethrows its own errors, so a failed ZIP reaches the outer catch
                // and marks the whole job Failed.
                _logger.Info($"📦 فایل ZIP ایجاد شد: {zipFilePath}");

                // ========== 9. پاکسازی فایل EDB موقت ==========
                if (string.IsNullOrEmpty(customBaseDirectory))
                {
                    // فقط اگر مسیر سفارشی نداریم، فایل موقت را حذف کن
                    try
                    {
                        // The delete runs only when the default root is in use, which treats the
                        // input as a temporary upload. A failed delete is logged and does not fail
                        // the job.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            _logger.Info($"🗑️ فایل EDB موقت حذف شد");
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.Warn($"⚠️ خطا در حذف فایل EDB: {deleteEx.Message}");
                    }
                }

                // ========== 10. به‌روزرسانی وضعیت Job ==========
                var resultData = new
                {
                    licenseKey = GetLicenseKeyFromJob(jobId),
                    success = true,
                    message = "کنترل عدم قطعیت با موفقیت انجام شد",
                    rhoCoefficient = result.RhoCoefficient,
                    criticalStory = result.CriticalStory,
                    criticalMember = result.CriticalMember,
                    isIrregular = result.IsIrregular,
                    conditionMet = result.ConditionMet,
                    durationMinutes = durationMinutes,
                    zipFilePath = zipFilePath,            // مسیر کامل فایل ZIP
                    wordReportPath = reportPaths?.WordPath, // ⭐⭐ مسیر کامل فایل Word ⭐⭐
                    pdfReportPath = reportPaths?.PdfPath,   // ⭐⭐ مسیر کامل فایل PDF ⭐⭐
                    filePath = folderPath,                 // ⭐⭐ مسیر کامل پوشه ⭐⭐
                    reasons = result.Reasons
                };

                // licenseKey was read from the job's existing Result JSON just before this call
                // overwrites Result. The earlier status updates passed no result, so that stored
                // value survives until here.
                UpdateJobStatus(jobId, "Completed", 100, "تحلیل با موفقیت انجام شد",
                    JsonConvert.SerializeObject(resultData));

                ReportProgressOnly(progress, 100, "تحلیل با موفقیت انجام شد", "Completed");
                _logger.Info($"✅ Job {jobId} با موفقیت تکمیل شد");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here, including model open failures and
                // ZIP errors. The job is stored as Failed at progress 0, with the message as JSON.
                _logger.Error($"❌ خطا در Job {jobId}: {ex.Message}");
                _logger.Error($"📍 Stack Trace: {ex.StackTrace}");

                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}",
                    JsonConvert.SerializeObject(new { error = ex.Message }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                // ========== 11. بستن اتصالات ==========
                try
                {
                    // Each release has its own try, so a failure releasing SapModel still lets
                    // ETABS be exited below.
                    if (sapModel != null)
                    {
                        Marshal.ReleaseComObject(sapModel);
                        sapModel = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"خطا در بستن SapModel: {ex.Message}");
                }

                try
                {
                    if (etabsObject != null)
                    {
                        // Passing false exits without saving again; the copy was already written
                        // to the work folder.
                        etabsObject.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabsObject);
                        etabsObject = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"خطا در بستن ETABS: {ex.Message}");
                }

                // پاکسازی حافظه
                GC.Collect();
                // The collect-then-wait pair lets finalizers of the released COM wrappers run
                // before the method returns.
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Returns fixed default case names. The catch can only be reached if the initializer
        /// throws, and it then returns settings with their default property values.
        /// </summary>
        private static LoadCaseSettings GetLoadCaseSettings()
        {
            try
            {
                return new LoadCaseSettings
                {
                    ExName = "EX",
                    EyName = "EY",
                    EXNName = "EXN",
                    EXPName = "EXP",
                    EYNName = "EYN",
                    EYPName = "EYP"
                };
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در دریافت LoadCaseSettings: {ex.Message}");
                return new LoadCaseSettings();
            }
        }

        /// <summary>
        /// Overload that passes a null base directory, so the default output root is used.
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId)
        {
            return CreateZipFile(sourceDirectory, jobId, null);
        }

        /// <summary>
        /// Zips the contents of sourceDirectory, without the folder itself as a root entry, into
        /// Rho_Report_&lt;jobId&gt;.zip under the base directory. For job 42 on the default root,
        /// this gives rhooutput\Rho_Report_42.zip beside the Rho_42_&lt;stamp&gt; folder, so the
        /// archive lies outside the folder it reads.
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId, string customBaseDirectory)
        {
            try
            {
                string zipFileName = $"Rho_Report_{jobId}.zip";

                // ⭐⭐ استفاده از مسیر سفارشی یا پیش‌فرض ⭐⭐
                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory)
                    ? customBaseDirectory
                    : @"C:\ETABS-Project\API\App_Data\Uploads\rhooutput";

                string zipPath = Path.Combine(baseDirectory, zipFileName);

                // اطمینان از وجود پوشه
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }

                // حذف ZIP قبلی
                if (File.Exists(zipPath))
                {
                    // Any earlier archive for the same job is removed first, because
                    // CreateFromDirectory throws when the destination already exists. A rerun
                    // therefore replaces the previous ZIP.
                    File.Delete(zipPath);
                }

                // ایجاد ZIP
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    sourceDirectory,
                    zipPath,
                    System.IO.Compression.CompressionLevel.Optimal,
                    false);

                return zipPath;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the caller's catch marks the job Failed.
                _logger.Error($"خطا در ایجاد ZIP: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Any exception from the callback is swallowed, so a failing progress listener never fails
        /// the job. A null progress is skipped.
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
                // خطای گزارش پیشرفت را نادیده می‌گیریم
            }
        }

        // متد کمکی برای دریافت LicenseKey از Job
        private static string GetLicenseKeyFromJob(string jobId)
        {
            try
            {
                // Each call opens and disposes its own context. A database error is logged and the
                // method returns null.
                using (var context = new ApplicationDbContext())
                {
                    var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null && !string.IsNullOrEmpty(job.Result))
                    {
                        try
                        {
                            // Result is parsed as dynamic JSON. Malformed JSON returns null
                            // through the inner catch.
                            dynamic data = JsonConvert.DeserializeObject<object>(job.Result);
                            return data?.licenseKey;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در خواندن LicenseKey: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Finds the job by JobId and sets Status, and also Result when one is given. The terminal
        /// statuses Completed and Failed also stamp CompletedAt. An unknown jobId changes nothing,
        /// and a database error is only logged.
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

                        // A null result keeps the stored Result, which is how the license key from
                        // the original job row stays readable until the final update.
                        if (result != null)
                            job.Result = result;

                        if (status == "Completed" || status == "Failed")
                            job.CompletedAt = DateTime.Now;

                        context.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در به‌روزرسانی وضعیت Job: {ex.Message}");
            }
        }
    }
}
