/*
 * Runs a Wall25 check job against ETABS over COM and records its outcome on the job row.
 * ExecuteWall25CheckJob builds a per-job file logger, marks the job Processing, opens the model
 * and hands it, with the deserialized settings, to Wall25Service. It then builds Word/PDF reports,
 * zips the output only when the check succeeded, and writes a JSON result and completion time. An
 * inner finally shuts ETABS down on every path past its creation. The outer catch turns any
 * exception into a Failed row and a 0% progress report. The constructor only prepares two folders;
 * the static path uses its own logger and context.
 */
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ETABS.Controller
{
    /// <summary>
    /// Worker برای اجرای Job بررسی دیوار برشی 25%
    /// </summary>
    public class Wall25Worker
    {
        /// <summary>
        /// Set only by the constructor; the static job method creates its own logger and context
        /// instead.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Static fields are initialized before this constructor runs, so both folder paths are
        /// ready. CreateDirectory builds any missing parent folders too.
        /// </summary>
        public Wall25Worker()
        {
            _logger = new FileLogger();
            _context = new ApplicationDbContext();
            
            // اطمینان از وجود پوشه‌ها
            if (!Directory.Exists(UploadsFolder))
            {
                Directory.CreateDirectory(UploadsFolder);
            }
            if (!Directory.Exists(OutputsFolder))
            {
                Directory.CreateDirectory(OutputsFolder);
            }
        }

        /// <summary>
        /// Without a sink, every ReportProgress call becomes a no-op.
        /// </summary>
        public static void ExecuteWall25CheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson)
        {
            ExecuteWall25CheckJob(jobId, filePath, outputFolder, licenseKey, settingsJson, null);
        }

        /// <summary>
        /// Progress steps are 5, 15, 30, 40, then 85 only when zipping, then 100, or 0 on failure.
        /// </summary>
        public static void ExecuteWall25CheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson, IProgress<ProgressInfo> progress)
        {
            // اطمینان از وجود پوشه قبل از هر چیز
            try
            {
                // An empty outputFolder skips creation and also selects the logger's default
                // location below.
                if (!string.IsNullOrEmpty(outputFolder) && !Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
            }
            catch
            {
                // اگر نتوانستیم پوشه را بسازیم، ادامه می‌دهیم با مسیر پیش‌فرض
            }
            
            // ایجاد logger جدید با مسیر لاگ در همان پوشه خروجی
            string logFolderPath = !string.IsNullOrEmpty(outputFolder) 
                ? Path.Combine(outputFolder, $"Wall25_Log_{jobId}.txt")
                : null;
            // E.g. outputFolder D:\out and jobId 42 give the log file D:\out\Wall25_Log_42.txt;
            // with no outputFolder the parameterless FileLogger is used.
            ILogger logger = !string.IsNullOrEmpty(logFolderPath)
                ? new ETABS.Core.Logging.FileLogger(logFolderPath) 
                : new ETABS.Core.Logging.FileLogger();
            
            // Owned by this call and disposed in the outer finally, so separate calls never share
            // tracked entities.
            var _context = new ApplicationDbContext();
            
            try
            {
                logger.LogInfo($"🚀 شروع Wall25 Check - JobId: {jobId}");
                logger.LogInfo($"📁 outputFolder: {outputFolder}");
                logger.LogInfo($"📄 filePath: {filePath}");
                ReportProgress(progress, 5, "در حال شروع...", "Processing");
                
                // بروزرسانی وضعیت Job به Processing
                var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // An unknown jobId ends the call before ETABS starts: no status is written and
                // progress stays at 5%.
                if (job == null)
                {
                    return;
                }

                job.Status = "Processing";
                _context.SaveChanges();

                // ایجاد شیء ETABS
                ReportProgress(progress, 15, "در حال باز کردن ETABS...", "Processing");
                // Declared before the inner try so its finally can shut down an instance created
                // before a failure.
                ETABSv1.cOAPI EtabsObject = null;
                ETABSv1.cSapModel SapModel = null;
                try
                {
                    ETABSv1.cHelper helper = new ETABSv1.Helper();
                    EtabsObject = helper.CreateObject(ETABS.Core.Services.EtabsPath.Resolve());

                    EtabsLaunch.Start(EtabsObject);
                    SapModel = EtabsObject.SapModel;

                    // باز کردن فایل
                    ReportProgress(progress, 30, "در حال بارگذاری فایل...", "Processing");
                    // A nonzero return throws, passes through the inner finally that closes ETABS,
                    // and reaches the outer catch.
                    int ret = SapModel.File.OpenFile(filePath);
                    if (ret != 0)
                    {
                        throw new Exception("خطا در باز کردن فایل");
                    }
                    logger.LogInfo("✅ فایل ETABS باز شد");

                    // پارس کردن تنظیمات
                    ETABS.Models.Wall25Settings settings = JsonConvert.DeserializeObject<ETABS.Models.Wall25Settings>(settingsJson);

                    // ایجاد سرویس Wall25
                    logger.LogInfo("🔍 شروع کنترل 25%...");
                    ReportProgress(progress, 40, "در حال اجرای کنترل دیوار ۲۵٪...", "Processing");
                    // Execute's response drives the rest: Success decides whether to zip and which
                    // final status is written.
                    var wall25Service = new Wall25Service(SapModel, logger, settings, outputFolder);

                    // اجرای بررسی کامل
                    var response = wall25Service.Execute(jobId);
                    logger.LogInfo($"✅ کنترل 25% تمام شد - Success: {response.Success}");

                    // تولید گزارش Word و PDF
                    ETABS.Reporting.ReportPaths reports = null;
                    try
                    {
                        var template = ETABS.Reporting.ReportTemplates.Wall25ReportTemplate.Build(
                            response,
                            settings,
                            System.IO.Path.GetFileNameWithoutExtension(filePath),
                            System.IO.Path.GetFileName(filePath));
                        // Reports go under outputFolder\jobId, the subfolder the zip step prefers;
                        // a report failure is kept as WordError and does not fail the job.
                        reports = new ReportRouter().GenerateAll(template, Path.Combine(outputFolder, jobId));
                        logger.LogInfo($"📄 Word: {reports.WordPath}");
                    }
                    catch (Exception repEx)
                    {
                        reports = new ETABS.Reporting.ReportPaths { WordError = repEx.Message };
                        logger.LogError($"⚠️ خطا در گزارش: {repEx.Message}");
                    }

                    // تولید ZIP و بروزرسانی Job
                    string zipUrl = null;
                    if (response.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...", "Processing");
                        try
                        {
                            // بررسی آیا outputFolder زیرپوشه jobId دارد یا نه
                            string folderForZip = Path.Combine(outputFolder, jobId);
                            // If nothing was written under outputFolder\jobId, the whole
                            // outputFolder is archived instead.
                            if (!Directory.Exists(folderForZip))
                            {
                                folderForZip = outputFolder; // fallback
                            }
                            
                            zipUrl = Path.Combine(outputFolder, $"Wall25_Report_{jobId}.zip");
                            // The old archive is removed first because File.Move does not
                            // overwrite an existing file.
                            if (File.Exists(zipUrl))
                                File.Delete(zipUrl);
                            
                            // The archive is built outside the source folder and then moved into place.
                            string tempZip = Path.Combine(Path.GetTempPath(), $"Wall25_Report_{jobId}_{Guid.NewGuid():N}.zip");
                            // The target zip lives in outputFolder, which in the fallback case is
                            // the folder being archived, so building it in the temp folder keeps
                            // the archive from including itself; the Guid keeps temp names from
                            // colliding.
                            ZipFile.CreateFromDirectory(folderForZip, tempZip, CompressionLevel.Optimal, false);
                            File.Move(tempZip, zipUrl);
                            logger.LogInfo($"📦 ZIP ساخته شد: {zipUrl}");
                        }
                        catch (Exception zipEx)
                        {
                            // Log but don't fail the job
                            zipUrl = null;
                            logger.LogError($"⚠️ خطا در ساخت ZIP: {zipEx.Message}");
                        }
                    }

                    // بروزرسانی Job
                    job.Status = response.Success ? "Completed" : "Failed";
                    // Result is replaced whole; a failed check still writes one here, with ZipUrl
                    // null since zipping runs only on success.
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        Success = response.Success,
                        Message = response.Message,
                        ZipUrl = zipUrl,
                        ReportUrl = response.ReportUrl,
                        WordReportUrl = reports?.WordPath,
                        PdfReportUrl = reports?.PdfPath
                    });
                    job.CompletedAt = DateTime.Now;
                    _context.SaveChanges();

                    logger.LogInfo($"✅ وضعیت Job به‌روز شد: {job.Status}");
                    logger.LogInfo($"📄 ReportUrl: {response.ReportUrl}");
                    
                    // گزارش تکمیل
                    ReportProgress(progress, 100, response.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق", response.Success ? "Completed" : "Failed");
                }
                finally
                {
                    // ۱) SapModel — فقط null کردن
                    if (SapModel != null)
                    {
                        // Cleared before ApplicationExit below; the wrapper itself is left to the
                        // forced collection.
                        SapModel = null;
                    }
                    
                    // ۲) ApplicationExit — بعد از SapModel
                    if (EtabsObject != null)
                    {
                        try
                        {
                            // Exit errors are swallowed so a cleanup failure cannot overwrite the
                            // job's recorded outcome.
                            EtabsObject.ApplicationExit(false);
                            EtabsObject = null;
                        }
                        catch (Exception) { }
                    }
                    
                    // Collecting and waiting for finalizers lets the dropped COM wrappers let go
                    // of ETABS before the method returns.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"❌ خطا: {ex.Message}");
                try
                {
                    // Looked up again because the try block's job variable is out of scope. Write
                    // errors are swallowed so the failure report below still runs.
                    var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = "Failed";
                        job.Result = JsonConvert.SerializeObject(new
                        {
                            Success = false,
                            ErrorMessage = ex.Message
                        });
                        job.CompletedAt = DateTime.Now;
                        _context.SaveChanges();
                    }
                }
                catch { }

                // گزارش شکست
                ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                // Runs on every path, including the early return for an unknown jobId.
                _context?.Dispose();
            }
        }

        private static void ReportProgress(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try
            {
                // A null sink is skipped and exceptions from its handler are swallowed, so
                // progress reporting never fails the job.
                progress?.Report(new ProgressInfo(percentage, message, status));
            }
            catch { }
        }

        /// <summary>
        /// Built from the current user's Personal folder, i.e. Documents on Windows; only the
        /// constructor uses these two paths.
        /// </summary>
        private static readonly string UploadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ETABS-Tools", "App_Data", "Uploads", "Permanent");
        private static readonly string OutputsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ETABS-Tools", "App_Data", "Uploads", "Wall25Outputs");
    }
}
