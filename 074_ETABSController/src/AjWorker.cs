/*
 * Runs one AJ analysis job on an ETABS model file and records its status in the Jobs table.
 * ProcessAjAnalysis starts ETABS over COM and opens the uploaded model. It then lays JSON
 * parameters over built-in defaults, creates a per-job output folder and runs AjControlService on
 * the live SapModel. On success it zips that folder together with a copy of the model file,
 * deletes the uploaded file and marks the job Completed; any exception on that path marks it
 * Failed instead. The finally block tries to save and release the SapModel, exits ETABS and forces
 * a garbage collection, while NLogAdapter passes the service's ILogger calls on to NLog.
 */
using Newtonsoft.Json;
using NLog;
using ETABS.Core.Services;
using ETABS.Core.Interfaces;
using ETABS.Models;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Compression;          // برای ZipFile
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using ETABS.Controller;


namespace ETABS.Controller
{
    public class AjWorker
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static entry point for background callers; it builds a new worker for each call and
        /// hands the three arguments straight through.
        /// </summary>
        public static void ProcessAjAnalysisStatic(string jobId, string filePath, string parametersJson)
        {
            AjWorker worker = new AjWorker();
            worker.ProcessAjAnalysis(jobId, filePath, parametersJson);

        }

        /// <summary>
        /// Status calls pass progress values 10, 20, 30 and 80, then 100 with Completed on success;
        /// any exception reaching the outer catch passes 0 with Failed.
        /// </summary>
        public void ProcessAjAnalysis(string jobId, string filePath, string parametersJson)
        {
            // Declared before the try so the finally block can release whichever COM objects were
            // obtained before a failure.
            cOAPI etabsModel = null;           // ETABS Application
            cSapModel sapModel = null;          // SapModel برای کار با ETABS
            string outputPath = null;

            try
            {
                _logger.Info($"🔵 شروع پردازش Job {jobId}");
                UpdateJobStatus(jobId, "Processing", 10, "در حال اتصال به ETABS...");

                // ساخت شیء ETABS (مستقیماً، بدون پشت\u200cصحنه)
                cHelper helper = new Helper();
                // CreateObject is given the resolved ETABS executable path; a null result throws
                // before any COM call is made and the job ends as Failed.
                etabsModel = helper.CreateObject(EtabsPath.Resolve());
                if (etabsModel == null)
                {
                    throw new Exception("ETABS API یافت نشد");
                }

                // unify display state with web/console launches
                EtabsLaunch.Start(etabsModel);
                // Fixed two-second pause after launch before SapModel is read from the application
                // object.
                System.Threading.Thread.Sleep(2000); // Wait for ETABS to start

                // ✅ گرفتن SapModel
                sapModel = etabsModel.SapModel;

                // 🔥 حل خطای RPC - تنظیم واحدها قبل از باز کردن فایل
                sapModel.InitializeNewModel(eUnits.kN_m_C);  // تنظیم واحد هسته

                // باز کردن مدل
                UpdateJobStatus(jobId, "Processing", 20, "در حال باز کردن فایل...");
                // OpenFile returns 0 on success; any other code becomes an exception carrying that
                // code, which the outer catch turns into a Failed status.
                int ret = sapModel.File.OpenFile(filePath);
                if (ret != 0)
                {
                    throw new Exception($"خطا در باز کردن فایل: {ret}");
                }

                // دریافت پارامترها از Dashboard
                var parameters = new AjAnalysisParameters
                {
                    HasRoofTruss = false,
                    RoofStoryName = "pen",
                    IsDynamic = false,
                    LoadCaseSettings = new LoadCaseSettings
                    {
                        ExName = "EX", EyName = "EY",
                        EXPName = "EXP", EYPName = "EYP",
                        EXNName = "EXN", EYNName = "EYN",
                        SPXName = "SPX", SPYName = "SPY"
                    }
                };

                // پارس کردن پارامترها اگر وجود داشته باشند
                if (!string.IsNullOrEmpty(parametersJson))
                {
                    // A parse error is only logged as a warning and the defaults built above are
                    // kept, so malformed JSON never fails the job.
                    try
                    {
                        var parsedParams = JsonConvert.DeserializeObject<AjAnalysisParameters>(parametersJson);
                        if (parsedParams != null)
                        {
                            // Merge با مقادیر پیش\u200cفرض
                            parameters.HasRoofTruss = parsedParams.HasRoofTruss;
                            // RoofStoryName falls back to "pen" when the JSON leaves it out or
                            // sets it to null, while the two booleans are copied as they are, so a
                            // missing HasRoofTruss or IsDynamic ends up false.
                            parameters.RoofStoryName = parsedParams.RoofStoryName ?? "pen";
                            parameters.IsDynamic = parsedParams.IsDynamic;
                            
                            // A supplied LoadCaseSettings replaces the whole default block; the
                            // eight names are not merged one by one.
                            if (parsedParams.LoadCaseSettings != null)
                            {
                                parameters.LoadCaseSettings = parsedParams.LoadCaseSettings;
                            }
                        }
                        _logger.Info($"✅ پارامترها با موفقیت بارگذاری شد");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"⚠️ خطا در Parse پارامترها، استفاده از مقادیر پیش\u200cفرض: {ex.Message}");
                    }
                }

                // 🔥 ایجاد پوشه مشخص در Root و ix
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string baseOutputDir = @"C:\ETABS-Project\API\App_Data\Uploads\ajoutput";
                // With jobId "42" the folder is named AJ_42_ followed by the yyyyMMdd_HHmmss
                // stamp, so reruns of the same job id go to separate folders as long as they start
                // in different seconds.
                outputPath = Path.Combine(baseOutputDir, $"AJ_{jobId}_{timestamp}");

                // ایجاد پوشه اصلی و پوشه job
                if (!Directory.Exists(baseOutputDir))
                    Directory.CreateDirectory(baseOutputDir);
                
                // This per-job folder becomes parameters.OutputFolder, which the service writes
                // into and CreateZipFile later compresses.
                Directory.CreateDirectory(outputPath);

                // تنظیم OutputFolder در parameters
                parameters.OutputFolder = outputPath;
                
                _logger.Info($"📁 پوشه کاری: {outputPath}");

                UpdateJobStatus(jobId, "Processing", 30, "در حال تحلیل AJ...");

                // اجرای سرویس AJ با اتصال به sapModel موجود
                // 🔥 اضافه کردن Try-Catch جداگانه برای تشخیص دقیق خطا
                try
                {
                    _logger.Info("📌 ایجاد Logger...");
                    // The adapter gives AjControlService an ILogger whose messages go to NLog
                    // under the NLogAdapter class name.
                    NLogAdapter logger = new NLogAdapter();
                    
                    _logger.Info("📌 ایجاد AjControlService...");
                    
                    if (sapModel == null)
                    {
                        throw new Exception("❌ sapModel is NULL!");
                    }
                    
                    var ajService = new AjControlService(sapModel, logger);
                    
                    _logger.Info("📌 اجرای Execute...");
                    
                    // A result with Success false is turned into an exception so it follows the
                    // same Failed path as a thrown error.
                    AjAnalysisResult result = ajService.Execute(parameters);
                    
                    if (!result.Success)
                    {
                        throw new Exception(result.Message);
                    }
                    
                    _logger.Info("✅ تحلیل AJ کامل شد");
                }
                catch (Exception ex)
                {
                    _logger.Error($"❌ خطا در اجرای AJ Service: {ex.Message}");
                    _logger.Error($"📍 Stack Trace: {ex.StackTrace}");
                    // Rethrows after logging here; the outer catch logs the message again and
                    // writes the Failed status.
                    throw;
                }

                UpdateJobStatus(jobId, "Processing", 80, "در حال ایجاد فایل ZIP...");

                // ایجاد ZIP
                string zipPath = CreateZipFile(outputPath, jobId, filePath);
                _logger.Info($"📦 فایل ZIP ایجاد شد: {zipPath}");

                // 🔥 حذف فایل EDB موقت بعد از ایجاد ZIP
                try
                {
                    // The uploaded model is deleted only after CreateZipFile has copied it into
                    // the output folder and zipped it; a failed delete is only a warning and the
                    // job still completes.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        _logger.Info("🗑️ فایل EDB موقت حذف شد");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn($"⚠️ خطا در حذف فایل EDB: {ex.Message}");
                }

                // The zip path goes in as outputPath, so only this final update stores a path in
                // the job's Result JSON.
                UpdateJobStatus(jobId, "Completed", 100, "تحلیل با موفقیت انجام شد", zipPath);
                _logger.Info($"✅ Job {jobId} با موفقیت تکمیل شد");
            }
            catch (Exception ex)
            {
                _logger.Error($"❌ خطا در Job {jobId}: {ex.Message}");
                _logger.Error($"📍 Stack Trace: {ex.StackTrace}");
                // Every earlier failure, including a non-zero OpenFile code, a failed service
                // result or a zip error, ends here with the exception message stored as the Result
                // message.
                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}");
            }
            finally
            {
                // بستن ETABS با ترتیب صحیح
                try
                {
                    // SapModel is saved and released before the application exits, and each step
                    // has its own try so a failure closing one does not skip the other.
                    if (sapModel != null)
                    {
                        sapModel.File.Save("");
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
                    if (etabsModel != null)
                    {
                        // Exits ETABS after the model save above, then releases the application's
                        // COM wrapper.
                        etabsModel.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabsModel);
                        etabsModel = null;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"خطا در بستن ETABS: {ex.Message}");
                }

                // Forces a collection and waits for finalizers so the released COM wrappers are
                // cleaned up before the method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// ایجاد فایل ZIP شامل فایل EDB تغییر یافته و فایل‌های خروجی
        /// توجه: فایل‌های Excel شامل شده اند
        /// </summary>
        private string CreateZipFile(string sourceDirectory, string jobId, string edbFilePath)
        {
            try
            {
                // The archive is named by job id only, for example AJ_Report_42.zip, and sits in
                // the shared base folder beside the per-job folders rather than inside the folder
                // being compressed.
                string zipFileName = $"AJ_Report_{jobId}.zip";
                // استفاده از مسیر ثابت در Root از پوشه پروژه API
                string baseOutputDir = @"C:\ETABS-Project\API\App_Data\Uploads\ajoutput";
                string zipPath = Path.Combine(baseOutputDir, zipFileName);

                // ایجاد پوشه output در root
                if (!Directory.Exists(baseOutputDir))
                {
                    Directory.CreateDirectory(baseOutputDir);
                }

                // حذف ZIP قدیمی اگر وجود دارد
                if (File.Exists(zipPath))
                {
                    // An older zip for the same job id is removed first, because
                    // ZipFile.CreateFromDirectory throws when the destination file already exists.
                    File.Delete(zipPath);
                }

                // کپی فایل EDB تغییر یافته به پوشه موقت قبل از فشرده\u200cسازی
                if (File.Exists(edbFilePath))
                {
                    string edbFileName = Path.GetFileName(edbFilePath);
                    string tempEdbPath = Path.Combine(sourceDirectory, edbFileName);
                    // Copying with overwrite into the source folder puts the model file into the
                    // archive; if the file is missing, the zip is still built from the outputs
                    // alone.
                    File.Copy(edbFilePath, tempEdbPath, true);
                    _logger.Info($"✅ فایل EDB کپی شد: {edbFileName}");
                }
                else
                {
                    _logger.Warn($"⚠️ فایل EDB یافت نشد: {edbFilePath}");
                }

                // فشرده\u200cسازی تمام فایل‌ها شامل Excel
                ZipFile.CreateFromDirectory(sourceDirectory, zipPath, CompressionLevel.Optimal, false);

                return zipPath;
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ایجاد ZIP: {ex.Message}");
                // Rethrows so ProcessAjAnalysis marks the job Failed rather than Completed.
                throw;
            }
        }

        /// <summary>
        /// به‌روزرسانی وضعیت در Database
        /// </summary>
        private void UpdateJobStatus(string jobId, string status, int progress, string message, string outputPath = null)
        {
            try
            {
                // Each call opens its own context. An unknown jobId changes nothing, and Result is
                // overwritten each time with JSON holding message and outputPath. CompletedAt is
                // set only for Completed, and any database error is logged and swallowed so a
                // status write cannot abort the job.
                using (var db = new ApplicationDbContext())
                {
                    var job = db.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = status;
                        job.Result = JsonConvert.SerializeObject(new
                        {
                            message,
                            outputPath
                        });
                        
                        if (status == "Completed")
                        {
                            job.CompletedAt = DateTime.Now;
                        }

                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در به‌روزرسانی وضعیت: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Adapter جهت تبدیل NLog به ILogger
    /// </summary>
    public class NLogAdapter : ETABS.Core.Interfaces.ILogger
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public void LogInfo(string message)
        {
            _logger.Info(message);
        }

        public void LogWarning(string message)
        {
            _logger.Warn(message);
        }

        public void LogError(string message)
        {
            _logger.Error(message);
        }

        public void LogError(string message, Exception ex)
        {
            // The exception goes in as the first argument so NLog records it together with the
            // message.
            _logger.Error(ex, message);
        }
    }
}
