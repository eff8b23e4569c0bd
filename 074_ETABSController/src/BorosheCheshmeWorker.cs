/*
 * Runs one beam-column joint shear control job from start to finish. It reads the parameters from
 * JSON, or uses defaults. It makes a timestamped working folder, launches ETABS, opens the model
 * and runs the BorosheCheshme optimization. It then saves the changed model, builds the reports,
 * zips the folder and records the outcome on the job's database row. Each stage is announced
 * twice: once to UpdateJobStatus, which writes only Status, Result and CompletedAt, and once to an
 * optional IProgress, which also receives the percentage and message. The finally block always
 * releases the COM objects and exits ETABS, whether the job succeeded or failed.
 */
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using ETABS.Reporting;
using ETABSv1;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Exception = System.Exception;

namespace ETABS.Controller
{
    /// <summary>
    /// Worker برای پردازش بلندمرتبه
    /// این فایل باید در پروژه API قرار گیرد
    /// فایل: FullCode/API/Services/BorosheCheshmeWorker.cs
    /// </summary>
    public class BorosheCheshmeWorker
    {
        /// <summary>
        /// One logger shared by every call, because all the entry points are static.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// پردازش بلندمرتبه (استاتیک)
        /// </summary>
        public static void ProcessBorosheCheshmeStatic(string jobId, string filePath, string parametersJson) =>
            ProcessBorosheCheshmeStatic(jobId, filePath, parametersJson, null, null);

        /// <summary>
        /// Main entry point. A null or empty customBaseDirectory selects the default output root
        /// and also lets the input EDB be deleted at the end. The progress argument may be null.
        /// </summary>
        public static void ProcessBorosheCheshmeStatic(string jobId, string filePath, string parametersJson, string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            _logger.Info($"🔵 شروع پردازش Job {jobId}");

            // These are declared outside the try so that the finally block can release whatever
            // was created before a failure.
            cOAPI etabsApp = null;
            cSapModel sapModel = null;
            string workingDir = null;

            try
            {
                // 1️⃣ بارگذاری پارامترها از JSON
                BorosheCheshmeParameters parameters = null;
                // An empty string skips deserialization. Both that case and a JSON "null" leave
                // parameters null, which selects the defaults below.
                if (!string.IsNullOrEmpty(parametersJson))
                {
                    _logger.Info($"📥 دریافت JSON پارامترها: {parametersJson}");
                    parameters = JsonConvert.DeserializeObject<BorosheCheshmeParameters>(parametersJson);
                }

                // در صورت null بودن، استفاده از مقادیر پیش‌فرض
                if (parameters == null)
                {
                    _logger.Warn("⚠️ پارامترها null بود - استفاده از مقادیر پیش‌فرض");
                    // Defaults used when no parameters arrive. FramingType "2" is logged as
                    // Special; any other value is logged as Intermediate.
                    parameters = new BorosheCheshmeParameters
                    {
                        FramingType = "2",
                        PhiJointShear = 0.85,
                        MaxIterations = 5,
                        MajorRatioLimit = 1.0,
                        MinorRatioLimit = 1.0
                    };
                }

                _logger.Info($"📋 پارامترهای نهایی:");
                _logger.Info($"   - نوع قاب: {(parameters.FramingType == "2" ? "Special (ویژه)" : "Intermediate (متوسط)")}");
                _logger.Info($"   - Phi Joint Shear: {parameters.PhiJointShear}");
                _logger.Info($"   - حد مجاز Major: {parameters.MajorRatioLimit}");
                _logger.Info($"   - حد مجاز Minor: {parameters.MinorRatioLimit}");
                _logger.Info($"   - حداکثر تکرار: {parameters.MaxIterations}");

                _logger.Info("✅ پارامترها با موفقیت بارگذاری شد");

                // 2️⃣ ایجاد فولدر کاری
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The folder name has one-second resolution, so two runs of the same jobId in the
                // same second share a folder. CreateDirectory does not fail if the folder already
                // exists.
                workingDir = Path.Combine(
                    !string.IsNullOrEmpty(customBaseDirectory) ? customBaseDirectory : @"C:\ETABS-Project\API\App_Data\Uploads\borosheoutput",
                    $"Boroshe_{jobId}_{timestamp}"
                );
                Directory.CreateDirectory(workingDir);
                // Records the folder on the parameters object, which is later handed to the report
                // template.
                parameters.OutputFolder = workingDir;
                _logger.Info($"📁 پوشه کاری: {workingDir}");

                // 3️⃣ باز کردن ETABS
                UpdateJobStatus(jobId, "Processing", 20, "در حال باز کردن ETABS...");
                ReportProgressOnly(progress, 20, "در حال باز کردن ETABS...", "Processing");

                etabsApp = new Helper().CreateObject(EtabsPath.Resolve());

                // A null COM object is turned into an exception, so the catch marks the job Failed
                // instead of failing on a null reference further on.
                if (etabsApp == null)
                    throw new Exception("Failed to create ETABS object");

                EtabsLaunch.Start(etabsApp);
                sapModel = etabsApp.SapModel;
                _logger.Info("✅ ETABS باز شد");

                // 4️⃣ باز کردن فایل EDB
                UpdateJobStatus(jobId, "Processing", 30, "در حال بارگذاری فایل...");
                ReportProgressOnly(progress, 30, "در حال بارگذاری فایل...", "Processing");

                // ETABS API calls return 0 on success. Any other code aborts the job through the
                // catch, and the finally still closes ETABS.
                int ret = sapModel.File.OpenFile(filePath);
                if (ret != 0)
                    throw new Exception($"Failed to open file: {filePath}. Error code: {ret}");

                _logger.Info($"✅ فایل باز شد: {filePath}");

                // 5️⃣ اجرای کنترل برش چشمه
                UpdateJobStatus(jobId, "Processing", 40, "در حال اجرای کنترل برش چشمه...");
                ReportProgressOnly(progress, 40, "در حال اجرای کنترل برش چشمه...", "Processing");



                // Only MaxIterations goes into the settings object. The framing type, phi and
                // ratio limits are passed directly to the optimization call.
                var loadCaseSettings = new BorosheCheshme.LoadCaseSettings
                {
                    MaxShearUpgradeIterations = parameters.MaxIterations
                };

                // sapModel is passed by ref, so after this call the local may refer to whatever
                // the service left there. The finally releases that reference.
                var boroshe = new BorosheCheshme(ref sapModel, loadCaseSettings, workingDir);

                // اجرای عملیات کنترل برش
                var startControl = DateTime.Now;

                var optimResult = boroshe.StartETABSBeamColumnOptimization(
                    parameters.FramingType,
                    parameters.PhiJointShear,
                    parameters.MajorRatioLimit,
                    parameters.MinorRatioLimit
                );

                // Elapsed time in fractional minutes; 90 seconds gives 1.5. This value is stored
                // both in the report and in the result JSON.
                var controlDuration = (DateTime.Now - startControl).TotalMinutes;
                _logger.Info($"✅ کنترل برش چشمه کامل شد");
                _logger.Info($"📊 نتایج: کل={optimResult.TotalColumns}, ارتقا={optimResult.UpgradedColumns}, ناموفق={optimResult.FailedColumns}");

                // 7️⃣ ذخیره فایل نهایی
                UpdateJobStatus(jobId, "Processing", 70, "در حال ذخیره فایل...");
                ReportProgressOnly(progress, 70, "در حال ذخیره فایل...", "Processing");

                // A fresh timestamp is taken here, so it can differ from the one in the folder
                // name. The file lands inside workingDir and is therefore included in the ZIP.
                var outputFileName = $"Boroshe_{jobId}_{DateTime.Now:yyyyMMdd_HHmmss}.EDB";
                var outputPath = Path.Combine(workingDir, outputFileName);

                ret = sapModel.File.Save(outputPath);
                // A nonzero save code is only logged, and the job carries on to reporting.
                if (ret != 0)
                {
                    _logger.Warn($"خطا در ذخیره فایل نهایی - کد: {ret}");
                    // ادامه می‌دهیم حتی اگر ذخیره فایل با خطا باشد
                }

                _logger.Info($"✅ فایل نهایی ذخیره شد: {outputFileName}");

                // 8️⃣ تولید گزارش و فایل ZIP
                UpdateJobStatus(jobId, "Processing", 80, "در حال ایجاد فایل ZIP...");
                ReportProgressOnly(progress, 80, "در حال ایجاد فایل ZIP...", "Processing");

                // Stays null only if the report step is skipped. A report failure replaces it with
                // an object that carries just WordError.
                ReportPaths reportPaths = null;
                // گزارش φ اعمال‌شده را چاپ کند، نه مقدار ورودی
                parameters.PhiJointShear = boroshe.AppliedPhiJointShear;
                // Report errors are caught here so that the ZIP, the file cleanup and the
                // Completed status still happen.
                try
                {
                    var structuralReport = BorosheCheshmeReportTemplate.Build(
                        new BorosheCheshmeResult
                        {
                            Success = true,
                            Message = "کنترل برش چشمه با موفقیت انجام شد",
                            TotalColumns = optimResult.TotalColumns,
                            UpgradedColumns = optimResult.UpgradedColumns,
                            FailedColumns = optimResult.FailedColumns,
                            TotalIterations = optimResult.TotalIterations,
                            DurationMinutes = controlDuration,
                            FailedReasons = optimResult.FailedReasons,
                            WorkingDirectory = workingDir
                        },
                        parameters,
                        Path.GetFileNameWithoutExtension(filePath),
                        Path.GetFileName(filePath));

                    // Reports are written into workingDir, so they are part of the folder zipped
                    // next.
                    reportPaths = new ReportRouter().GenerateAll(structuralReport, workingDir, null);
                }
                catch (Exception reportEx)
                {
                    reportPaths = new ReportPaths { WordError = reportEx.Message };
                }

                // ایجاد فایل ZIP برای دانلود
                var zipPath = CreateZipFile(workingDir, jobId, customBaseDirectory);
                // The ZIP is written to the base directory, outside workingDir, so it never
                // contains itself. CreateZipFile rethrows its errors, and a failed ZIP therefore
                // fails the whole job.
                _logger.Info($"📦 فایل ZIP ایجاد شد: {zipPath}");

                // 9️⃣ حذف فایل EDB موقت (البته فقط اگر از مسیر پیش‌فرض باشه)
                if (string.IsNullOrEmpty(customBaseDirectory))
                {
                    try
                    {
                        // Runs only for the default root. With a custom root the input file is
                        // left in place. A delete failure is logged and does not affect the job.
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

                // 🔟 ثبت نتایج و پایان
                var result = new
                {
                    success = true,
                    message = "کنترل برش چشمه با موفقیت انجام شد",
                    totalColumns = optimResult.TotalColumns,
                    upgradedColumns = optimResult.UpgradedColumns,
                    failedColumns = optimResult.FailedColumns,
                    totalIterations = optimResult.TotalIterations,
                    durationMinutes = controlDuration,
                    zipPath = zipPath,
                    wordPath = reportPaths?.WordPath,
                    pdfPath  = reportPaths?.PdfPath,
                    outputDir = workingDir
                };

                // The result JSON is stored with the Completed status. wordPath and pdfPath are
                // null whenever the report step threw.
                UpdateJobStatus(jobId, "Completed", 100, "تحلیل با موفقیت انجام شد", JsonConvert.SerializeObject(result));
                ReportProgressOnly(progress, 100, "تحلیل با موفقیت انجام شد", "Completed");
                _logger.Info($"✅ Job {jobId} با موفقیت تکمیل شد");
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here. The job is marked Failed with
                // progress 0, and "details" is always serialized as null.
                _logger.Error($"❌ خطا در Job {jobId}: {ex.Message}");
                _logger.Error($"📍 Stack Trace: {ex.StackTrace}");

                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}", 
                    JsonConvert.SerializeObject(new { error = ex.Message, details = (string)null }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                // بستن ETABS و رهایی از حافظه
                try
                {
                    // The model is released before the application, and each step has its own try,
                    // so a failure releasing one still lets the other close.
                    if (sapModel != null)
                    {
                        Marshal.ReleaseComObject(sapModel);
                        sapModel = null;
                    }
                }
                catch (Exception releaseEx)
                {
                    _logger.Error($"خطا در بستن SapModel: {releaseEx.Message}");
                }

                try
                {
                    if (etabsApp != null)
                    {
                        // The false argument exits ETABS without saving, which leaves the
                        // separately saved output EDB as the only copy of the changes.
                        etabsApp.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabsApp);
                        etabsApp = null;
                    }
                }
                catch (Exception exitEx)
                {
                    _logger.Error($"خطا در بستن ETABS: {exitEx.Message}");
                }

                // Forces the runtime wrappers of the released COM objects to be finalized now
                // rather than at some later collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// ایجاد فایل ZIP از فولدر خروجی
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId)
        {
            // Overload that always targets the default output root.
            return CreateZipFile(sourceDirectory, jobId, null);
        }

        /// <summary>
        /// ایجاد فایل ZIP از فولدر خروجی با دایرکتوری سفارشی
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId, string customBaseDirectory)
        {
            try
            {
                // The name depends only on jobId, so a rerun of the same job replaces the earlier
                // archive, which is deleted below.
                var fileName = $"BorosheCheshme_Report_{jobId}.zip";

                var baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) 
                    ? customBaseDirectory 
                    : @"C:\ETABS-Project\API\App_Data\Uploads\borosheoutput";
                var targetPath = Path.Combine(baseDirectory, fileName);

                // اطمینان از وجود فولدر هدف
                if (!Directory.Exists(baseDirectory))
                    Directory.CreateDirectory(baseDirectory);

                // حذف فایل قبلی در صورت وجود
                if (File.Exists(targetPath))
                    File.Delete(targetPath);

                // ایجاد فایل ZIP
                ZipFile.CreateFromDirectory(sourceDirectory, targetPath, 
                    CompressionLevel.Optimal, false);

                // Passing false for includeBaseDirectory stores the entries relative to the
                // working folder, without the folder's own name as a prefix.
                return targetPath;
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown, so the caller's catch decides the job
                // outcome.
                _logger.Error($"خطا در ایجاد ZIP: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// به‌روزرسانی وضعیت و نتایج Job در Database
        /// </summary>
        private static void UpdateJobStatus(string jobId, string status, int progress, string message, string result = null)
        {
            // Database errors are logged and swallowed, so a failed status write never stops the
            // job itself.
            try
            {
                using (var db = new ApplicationDbContext())
                {
                    // An unknown jobId writes nothing; the job continues and only IProgress hears
                    // about it.
                    var job = db.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = status;
                        // A null result keeps whatever Result the row already held. Progress
                        // updates therefore do not erase earlier data.
                        if (result != null)
                            job.Result = result;
                        // Only the two final states stamp CompletedAt. With "Processing", only
                        // Status changes.
                        if (status == "Completed" || status == "Failed")
                            job.CompletedAt = DateTime.Now;

                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در به‌روزرسانی وضعیت Job: {ex.Message}");
            }
        }

        /// <summary>
        /// گزارش دادن پیشرفت به internal progress
        /// </summary>
        private static void ReportProgressOnly(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            // Exceptions thrown by the progress handler are swallowed, so a faulty listener cannot
            // fail the job.
            try
            {
                if (progress != null)
                {
                    progress.Report(new ProgressInfo(percentage, message, status));
                }
            }
            catch { }
        }
    }
}
