/*
 * Runs an SCWB check job. It loads the job row, opens the model in a new ETABS instance, passes
 * the model to SCWBService, builds Word/PDF reports and a ZIP of the outputs, and writes the
 * outcome as JSON into the job row. An inner try/catch/finally owns ETABS: after a successful
 * check the model is saved over the opened file, and ETABS is exited whether the check succeeded
 * or threw. Exceptions in the inner block mark the job Failed and are rethrown. The outer catch
 * then records Failed again with inner-exception detail, and the outer finally disposes the
 * database context.
 */
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABSv1;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ETABS.Controller
{
    /// <summary>
    /// The constructor only prepares the two folders under the Personal folder. ExecuteSCWBCheckJob
    /// is static and creates its own logger and context for each call.
    /// </summary>
    public class SCWBWorker
    {
        /// <summary>
        /// Both paths are computed once per process, from the current user's Personal special
        /// folder.
        /// </summary>
        private static readonly string UploadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "Permanent");

        private static readonly string OutputsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "SCWBOutputs");

        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Creates both folders if they are missing. CreateDirectory also builds any missing parent
        /// folders.
        /// </summary>
        public SCWBWorker()
        {
            _logger = new ConsoleLogger();
            _context = new ApplicationDbContext();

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
        /// اجرای کنترل SCWB
        /// </summary>
        public static void ExecuteSCWBCheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson)
        {
            ExecuteSCWBCheckJob(jobId, filePath, outputFolder, licenseKey, settingsJson, null);
        }

        /// <summary>
        /// Per-job report files go to outputFolder\jobId, and the ZIP goes directly into
        /// outputFolder. progress may be null.
        /// </summary>
        public static void ExecuteSCWBCheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson,
            System.IProgress<ProgressInfo> progress)
        {
            ILogger logger = new ConsoleLogger();
            // One context serves the whole job. The job entity loaded from it is modified in
            // place, and the context is disposed in the outer finally.
            var context = new ApplicationDbContext();

            try
            {
                logger.LogInfo($"🚀 شروع SCWB Check - JobId: {jobId}");
                logger.LogInfo($"📂 مسیر فایل: {filePath}");
                logger.LogInfo($"📁 مسیر خروجی: {outputFolder}");
                ReportProgress(progress, 5, "در حال شروع...");

                // پیدا کردن Job
                var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // An unknown jobId is logged and the method returns before ETABS is started,
                // leaving every job row untouched.
                if (job == null)
                {
                    logger.LogError($"❌ Job با ID {jobId} پیدا نشد!", null);
                    return;
                }

                logger.LogInfo($"✅ Job پیدا شد: {job.JobId}");

                // تغییر وضعیت به Processing
                job.Status = "Processing";
                // Processing is persisted before ETABS is launched, so the stored status changes
                // even if the launch fails later.
                context.SaveChanges();

                logger.LogInfo($"✅ وضعیت Job به Processing تغییر کرد");
                ReportProgress(progress, 15, "در حال باز کردن ETABS...");

                // باز کردن ETABS
                cOAPI etabsObject = null;
                cSapModel sapModel = null;
                // saveModel becomes true only when result.Success is true, which means a check
                // that throws or returns before then leaves the opened file on disk unchanged.
                bool saveModel = false;

                try
                {
                    logger.LogInfo($"🔧 شروع باز کردن ETABS...");
                    cHelper helper = new Helper();
                    string etabsPath = EtabsPath.Resolve();

                    logger.LogInfo($"📍 مسیر ETABS: {etabsPath}");

                    // Fails early, with the path in the message, when the resolved executable does
                    // not exist.
                    if (!File.Exists(etabsPath))
                    {
                        throw new Exception($"فایل ETABS در مسیر {etabsPath} یافت نشد!");
                    }

                    etabsObject = helper.CreateObject(etabsPath);
                    logger.LogInfo($"✅ ETABS Object ایجاد شد");

                    EtabsLaunch.Start(etabsObject);
                    logger.LogInfo($"✅ ETABS Application شروع شد");

                    sapModel = etabsObject.SapModel;
                    logger.LogInfo($"✅ SapModel دریافت شد");

                    // باز کردن فایل
                    logger.LogInfo($"🔓 باز کردن فایل: {filePath}");
                    int ret = sapModel.File.OpenFile(filePath);
                    logger.LogInfo($"📊 نتیجه OpenFile: {ret}");

                    // OpenFile returns 0 on success, and any other code aborts through the inner
                    // catch.
                    if (ret != 0)
                    {
                        throw new Exception($"خطا در باز کردن فایل - کد خطا: {ret}");
                    }

                    logger.LogInfo($"✅ فایل ETABS با موفقیت باز شد");

                    // تبدیل تنظیمات
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<SCWBSettings>(settingsJson);
                    // Settings are read from settingsJson, and BCRatioLimit and MaxIterations are
                    // logged for the run.
                    logger.LogInfo($"⚙️ تنظیمات: BCRatioLimit={settings.BCRatioLimit}, MaxIterations={settings.MaxIterations}");

                    // اجرای کنترل SCWB
                    logger.LogInfo($"🔍 شروع کنترل SCWB...");
                    ReportProgress(progress, 40, "در حال اجرای کنترل SCWB...");
                    // The service works on the open model and writes its files under outputFolder,
                    // and Execute receives the jobId.
                    var scwbService = new SCWBService(sapModel, logger, settings, outputFolder);
                    logger.LogInfo($"🚀 فراخوانی Execute...");
                    var result = scwbService.Execute(jobId);
                    saveModel = result.Success;

                    logger.LogInfo($"✅ کنترل SCWB تمام شد - Success: {result.Success}");
                    logger.LogInfo($"📊 نتایج: Problematic={result.TotalProblematic}, Upgraded={result.TotalUpgraded}, Ignored={result.TotalIgnored}");

                    // تولید گزارش Word/PDF
                    ReportPaths reportPaths = null;
                    try
                    {
                        var report = Reporting.ReportTemplates.SCWBReportTemplate.Build(
                            result, settings,
                            Path.GetFileNameWithoutExtension(filePath),
                            Path.GetFileName(filePath));
                        var router = new ReportRouter();
                        // Reports are written into outputFolder\jobId, the same folder that is
                        // zipped below, so they end up in the archive. A report failure is
                        // recorded in WordError and does not fail the job.
                        reportPaths = router.GenerateAll(report, Path.Combine(outputFolder, jobId));
                        logger.LogInfo($"📄 Word: {reportPaths.WordPath}");
                        if (!string.IsNullOrEmpty(reportPaths.PdfPath))
                            logger.LogInfo($"📄 PDF: {reportPaths.PdfPath}");
                    }
                    catch (Exception reportEx)
                    {
                        reportPaths = new ReportPaths { WordError = reportEx.Message };
                        logger.LogError($"⚠️ خطا در گزارش: {reportEx.Message}");
                    }

                    // ساخت ZIP از خروجی
                    string zipPath = null;
                    // The ZIP is built only after a successful check. A ZIP error leaves
                    // zipFilePath null instead of failing the job.
                    if (result.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...");
                        try
                        {
                            // When no per-job subfolder exists, the whole outputFolder is zipped
                            // instead.
                            string outputFilesDir = Path.Combine(outputFolder, jobId);
                            if (!Directory.Exists(outputFilesDir))
                                outputFilesDir = outputFolder;

                            zipPath = Path.Combine(outputFolder, $"SCWB_Report_{jobId}.zip");
                            if (File.Exists(zipPath))
                                File.Delete(zipPath);
                            // The archive is built outside the folder being archived and then moved in.
                            string tempZipPath = Path.Combine(Path.GetTempPath(), $"SCWB_Report_{jobId}_{Guid.NewGuid():N}.zip");
                            System.IO.Compression.ZipFile.CreateFromDirectory(
                                outputFilesDir, tempZipPath, System.IO.Compression.CompressionLevel.Optimal, false);
                            // The temporary name carries a GUID so two runs for the same jobId do
                            // not collide in the temp folder. The destination was cleared above
                            // because File.Move fails when the target file exists.
                            File.Move(tempZipPath, zipPath);

                            logger.LogInfo($"📦 ZIP ساخته شد: {zipPath}");
                        }
                        catch (Exception zipEx)
                        {
                            zipPath = null;
                            logger.LogError($"⚠️ خطا در ساخت ZIP: {zipEx.Message}");
                        }
                    }

                    // ذخیره نتیجه در Database
                    job.Status = result.Success ? "Completed" : "Failed";
                    // The result is written to the tracked job entity together with CompletedAt.
                    // reportFilePath comes from the service and the Word/PDF paths from the
                    // router, and any of them may be null.
                    job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        success = result.Success,
                        message = result.Message,
                        totalProblematic = result.TotalProblematic,
                        totalUpgraded = result.TotalUpgraded,
                        totalIgnored = result.TotalIgnored,
                        durationMinutes = result.DurationMinutes,
                        zipFilePath = zipPath,
                        reportFilePath = result.ReportFilePath,
                        wordReportPath = reportPaths?.WordPath,
                        pdfReportPath = reportPaths?.PdfPath
                    });
                    job.CompletedAt = DateTime.Now;
                    context.SaveChanges();

                    logger.LogInfo($"✅ وضعیت Job به‌روز شد: {job.Status}");
                    ReportProgress(progress, 100, result.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق",
                        result.Success ? "Completed" : "Failed");
                }
                catch (Exception ex)
                {
                    logger.LogError($"❌ خطا در بلوک داخلی: {ex.Message}");
                    logger.LogError($"❌ StackTrace: {ex.StackTrace}");

                    // ذخیره خطا در Database
                    try
                    {
                        // The job is looked up again through the same context. A database failure
                        // here is logged, and the original exception is still rethrown below.
                        var failedJob = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                        if (failedJob != null)
                        {
                            failedJob.Status = "Failed";
                            failedJob.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new
                            {
                                success = false,
                                message = ex.Message,
                                stackTrace = ex.StackTrace
                            });
                            failedJob.CompletedAt = DateTime.Now;
                            context.SaveChanges();
                            logger.LogInfo($"✅ وضعیت Job به Failed تغییر کرد");
                            ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
                        }
                    }
                    catch (Exception dbEx)
                    {
                        logger.LogError($"❌ خطا در ذخیره Failed: {dbEx.Message}");
                    }

                    throw; // دوباره throw کن تا در catch بیرونی گرفته بشه
                }
                finally
                {
                    // Cleanup ETABS - ALWAYS ALWAYS ALWAYS
                    logger.LogInfo($"🧹 شروع Cleanup...");

                    // The save runs in finally, but only after a successful check. An
                    // empty name saves over the file that was opened at filePath.
                    if (sapModel != null && saveModel)
                    {
                        try
                        {
                            logger.LogInfo($"💾 ذخیره فایل...");
                            sapModel.File.Save("");
                            logger.LogInfo($"✅ فایل ذخیره شد");
                            sapModel = null;
                        }
                        catch (Exception saveEx)
                        {
                            logger.LogError($"❌ خطا در ذخیره فایل: {saveEx.Message}");
                        }
                    }

                    // ETABS is exited even when the check threw, and each cleanup step has its own
                    // try, so a save failure does not stop the exit.
                    if (etabsObject != null)
                    {
                        try
                        {
                            logger.LogInfo($"🚪 بستن ETABS...");
                            // Passing false exits without another save; the model was saved
                            // just above when the check succeeded.
                            etabsObject.ApplicationExit(false);
                            logger.LogInfo($"✅ ETABS بسته شد");
                            etabsObject = null;
                        }
                        catch (Exception exitEx)
                        {
                            logger.LogError($"❌ خطا در بستن ETABS: {exitEx.Message}");
                        }
                    }

                    // پاکسازی حافظه
                    logger.LogInfo($"♻️ اجرای GC...");
                    GC.Collect();
                    // The collect-then-wait pair lets finalizers of the dropped COM wrappers run
                    // before cleanup is reported as finished.
                    GC.WaitForPendingFinalizers();
                    logger.LogInfo($"✅ Cleanup تکمیل شد");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"❌ خطای کلی: {ex.Message}");
                logger.LogError($"❌ StackTrace: {ex.StackTrace}");

                // The inner exception, if there is one, is logged here and also stored in the
                // failure JSON below.
                if (ex.InnerException != null)
                {
                    logger.LogError($"❌ InnerException: {ex.InnerException.Message}");
                    logger.LogError($"❌ Inner StackTrace: {ex.InnerException.StackTrace}");
                }

                // ذخیره خطا در Database
                try
                {
                    // This overwrites the Failed result already written by the inner catch, and
                    // adds innerException. It also covers failures before the inner block, such as
                    // the job lookup or the first SaveChanges.
                    var failedJob = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (failedJob != null)
                    {
                        failedJob.Status = "Failed";
                        failedJob.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            success = false,
                            message = ex.Message,
                            stackTrace = ex.StackTrace,
                            innerException = ex.InnerException?.Message
                        });
                        failedJob.CompletedAt = DateTime.Now;
                        context.SaveChanges();
                    }
                }
                catch (Exception dbEx)
                {
                    logger.LogError($"❌ خطا در ذخیره نهایی: {dbEx.Message}");
                }
            }
            finally
            {
                logger.LogInfo($"🏁 پایان ExecuteSCWBCheckJob");
                // The context is disposed on every exit path, including the early return for a
                // missing job.
                context?.Dispose();
            }
        }

        /// <summary>
        /// گزارش پیشرفت
        /// </summary>
        private static void ReportProgress(System.IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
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
    }
}
