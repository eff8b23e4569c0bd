/*
 * Runs the two background stages of a shear-wall job against a single ETABS instance. Each stage
 * opens a model file through the ETABS COM API and runs phase 1 or phase 2 of ShearWall50Service.
 * It then builds Word/PDF reports under outputFolder\jobId, zips that folder on success, and
 * stores the status and a result JSON on the job's database row. Progress goes to an optional
 * listener. Both stages share one static semaphore, so only one job at a time kills, launches and
 * drives ETABS. The semaphore is always taken before the job row is marked Processing, and a
 * finally block closes ETABS and releases it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ETABSv1;
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;

namespace ETABS.Controller
{
    /// <summary>
    /// Worker برای عملیات ETABSv1 ShearWall50
    /// </summary>
    public class ShearWall50Worker
    {
        /// <summary>
        /// Instance logger. The static job methods never touch it and create their own per-job
        /// FileLogger instead.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Fixed folders that the constructor creates if absent. The static job methods work only
        /// from the outputFolder they are passed, not from these.
        /// </summary>
        private readonly string UploadsFolder = @"C:\ETABS_Uploads";
        private readonly string OutputsFolder = @"C:\ETABS_Outputs";

        /// <summary>
        /// Creating a worker makes sure both fixed folders exist. A CreateDirectory failure here
        /// reaches the caller, unlike the swallowed folder creation inside the job methods.
        /// </summary>
        public ShearWall50Worker()
        {
            _logger = new FileLogger();
            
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
        /// اجرای فاز 1 ShearWall50 در Background
        /// </summary>
        public static void ExecuteShearWall50Phase1Job(
            string jobId, 
            string filePath,
            string outputFolder,
            string licenseKey,
            string settingsJson,
            string loadSettingsJson)
        {
            // Overload without progress. It passes null, which ReportProgress turns into a no-op,
            // so every progress step is skipped.
            ExecuteShearWall50Phase1Job(jobId, filePath, outputFolder, licenseKey, 
                settingsJson, loadSettingsJson, null);
        }
        
        /// <summary>
        /// اجرای فاز 1 ShearWall50 در Background (با Progress)
        /// </summary>
        public static void ExecuteShearWall50Phase1Job(
            string jobId, 
            string filePath,
            string outputFolder,
            string licenseKey,
            string settingsJson,
            string loadSettingsJson,
            IProgress<ProgressInfo> progress)
        {
            // تضمین وجود پوشه خروجی
            try
            {
                // Folder creation errors are swallowed and the job still runs. Later uses of
                // outputFolder then fail inside their own try blocks. An empty outputFolder skips
                // creation entirely.
                if (!string.IsNullOrEmpty(outputFolder) && !Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
            }
            catch { }

            // With no output folder, the log goes to FileLogger's default location. Otherwise each
            // job gets its own file; for example, jobId "42" logs to ShearWall50_Phase1_Log_42.txt
            // in outputFolder.
            var logPath = string.IsNullOrEmpty(outputFolder)
                ? null
                : Path.Combine(outputFolder, $"ShearWall50_Phase1_Log_{jobId}.txt");
            var logger = string.IsNullOrEmpty(logPath) ? new FileLogger() : new FileLogger(logPath);
            // One context serves the whole job, including both failure paths, and the outer
            // finally disposes it.
            var dbContext = new ApplicationDbContext();
            // Tells the outer catch whether it must release the semaphore. It is true only between
            // Wait and the first SaveChanges; after that the inner finally owns the release, so no
            // path releases twice.
            var etabsHeld = false;
            
            try
            {
                logger.LogInfo($"🚀 شروع فاز 1 ShearWall50 - JobId: {jobId}");
                logger.LogInfo($"📂 مسیر فایل: {filePath}");
                logger.LogInfo($"📁 outputFolder: {outputFolder}");
                
                // ارسال progress اولیه
                ReportProgress(progress, 5, "در حال شروع فاز ۱...", "Processing");
                
                logger.LogInfo("⏳ در صف برای دسترسی به ETABS...");
                // Blocks with no timeout until any other phase 1 or phase 2 job in this process
                // has let go of ETABS.
                _etabsSemaphore.Wait();
                etabsHeld = true;
                logger.LogInfo("✅ دسترسی به ETABS گرفته شد");
                
                // آپدیت وضعیت در Database
                var job = dbContext.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // A missing job row ends the run with no exception and no progress past 5%.
                // Neither catch runs on this path, so the semaphore has to be released right here.
                if (job == null)
                {
                    logger.LogError($"❌ Job با ID {jobId} پیدا نشد!", null);
                    _etabsSemaphore.Release();
                    return;
                }
                
                job.Status = "Processing";
                // If this save throws, etabsHeld is still true, so the outer catch does the
                // release.
                dbContext.SaveChanges();
                // From here on, the inner finally is responsible for releasing the semaphore.
                etabsHeld = false;
                
                cOAPI ETABSObject = null;
                cSapModel SapModel = null;
                // Becomes true only when phase 1 reports success. It gates the model save in the
                // inner finally.
                bool saveModel = false;
                
                try
                {
                    logger.LogInfo("🔧 شروع باز کردن ETABS...");
                    
                    // Any process named ETABS is killed before a new instance is created, so the
                    // COM object below is the only instance running.
                    KillExistingETABSProcesses(logger);
                    
                    Helper helper = new Helper();
                    
                    string etabsPath = EtabsPath.Resolve();
                    
                    // Phase 1 checks that the resolved executable exists before creating the COM
                    // object; phase 2 does not make this check.
                    if (!File.Exists(etabsPath))
                    {
                        throw new Exception(string.Format("فایل ETABS در مسیر {0} یافت نشد!", etabsPath));
                    }

                    ETABSObject = helper.CreateObject(etabsPath);
                    logger.LogInfo("✅ ETABS Object ایجاد شد");
                    EtabsLaunch.Start(ETABSObject);
                    logger.LogInfo("✅ ETABS شروع شد");
                    
                    SapModel = ETABSObject.SapModel;
                    logger.LogInfo("✅ SapModel دریافت شد");
                    
                    logger.LogInfo($"🔓 باز کردن فایل: {filePath}");
                    
                    ReportProgress(progress, 30, "در حال بارگذاری فایل...", "Processing");
                        
                    // A return code of 0 means the file opened. Any other code throws, which the
                    // inner catch turns into a Failed job.
                    int ret = SapModel.File.OpenFile(filePath);
                    
                    if (ret != 0)
                    {
                        throw new Exception(string.Format("خطا در باز کردن فایل - کد: {0}", ret));
                    }
                    
                    logger.LogInfo("✅ فایل باز شد");
                    
                    // تبدیل Settings از JSON به Object
                    var settings = JsonConvert.DeserializeObject<ShearWall50Settings>(settingsJson);
                    // An empty or null loadSettingsJson falls back to default load case settings.
                    // settingsJson gets no such fallback.
                    var loadSettings = string.IsNullOrEmpty(loadSettingsJson)
                        ? new LoadCaseSettings()
                        : JsonConvert.DeserializeObject<LoadCaseSettings>(loadSettingsJson);

                    logger.LogInfo($"⚙️ تنظیمات: CalculateCrack={settings.CalculateCrack}, WallShearCapacity={settings.WallShearCapacity}");

                    ReportProgress(progress, 40, "در حال اجرای تحلیل فاز ۱ (ممکن است چند دقیقه طول بکشد)...", "Processing");

                    var service = new ShearWall50Service(SapModel, logger, settings, loadSettings, outputFolder);
                    // The response's Success flag drives three things: saving the model, creating
                    // the zip, and the final job status.
                    var phase1Response = service.ExecutePhase1(jobId, filePath);
                    saveModel = phase1Response.Success;
                    
                    logger.LogInfo($"✅ فاز 1 تمام شد - Success: {phase1Response.Success}");

                    // گزارش Word
                    ReportPaths phase1Paths = null;
                    // A failed report does not fail the job. Only WordError is set on the
                    // ReportPaths, and the result JSON takes its Word/PDF paths from that object.
                    try
                    {
                        var phase1Report = ShearWall50ReportTemplate.BuildPhase1(phase1Response, settings,
                            Path.GetFileNameWithoutExtension(filePath), Path.GetFileName(filePath));
                        // Reports go into outputFolder\jobId, the same folder zipped below. A null
                        // outputFolder makes Path.Combine throw, and that exception lands in this
                        // catch.
                        phase1Paths = new ReportRouter().GenerateAll(phase1Report, Path.Combine(outputFolder, jobId));
                        logger.LogInfo($"📄 Word فاز ۱: {phase1Paths.WordPath}");
                    }
                    catch (Exception rex)
                    {
                        phase1Paths = new ReportPaths { WordError = rex.Message };
                        logger.LogError($"⚠️ خطا در گزارش فاز ۱: {rex.Message}", null);
                    }

                    // ایجاد ZIP فایل (شامل Word/PDF)
                    string zipFilePath = null;
                    // A zip is made only on success; a failed phase leaves zipPath null in the
                    // result.
                    if (phase1Response.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...", "Processing");
                        try
                        {
                            string phase1ZipDir = Path.Combine(outputFolder, jobId);
                            // zipFilePath is assigned before the directory check. Result.zipPath
                            // is therefore non-null whenever Success is true, even when the folder
                            // is missing and no archive exists; a failed zip sets it back to null.
                            zipFilePath = Path.Combine(outputFolder, $"ShearWall50_Phase1_Report_{jobId}.zip");
                            // An archive left by an earlier run with the same jobId is deleted
                            // first, because CreateFromDirectory throws when the destination
                            // already exists.
                            if (File.Exists(zipFilePath))
                                File.Delete(zipFilePath);
                            if (Directory.Exists(phase1ZipDir))
                            {
                                // The zip is written to outputFolder, outside the folder being
                                // archived, so it never contains itself. includeBaseDirectory
                                // false puts the report files at the archive root.
                                System.IO.Compression.ZipFile.CreateFromDirectory(
                                    phase1ZipDir, zipFilePath,
                                    System.IO.Compression.CompressionLevel.Optimal,
                                    includeBaseDirectory: false);
                                logger.LogInfo($"📦 ZIP ساخته شد: {zipFilePath}");
                            }
                        }
                        catch (Exception zipEx)
                        {
                            zipFilePath = null;
                            logger.LogError($"⚠️ خطا در ساخت ZIP: {zipEx.Message}", null);
                        }
                    }
                    
                    // Success is judged only by the service response. A report or zip failure
                    // still yields Completed, with null paths in the JSON.
                    job.Status = phase1Response.Success ? "Completed" : "Failed";
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        success = phase1Response.Success,
                        message = phase1Response.Message,
                        isWallCracked = phase1Response.IsWallCracked,
                        wallColumnsCount = phase1Response.WallColumnsCount,
                        reportPath = phase1Response.SavedFilePath,
                        reportUrl = phase1Response.ReportUrl,
                        zipPath = zipFilePath,
                        wordReport = phase1Paths?.WordPath,
                        pdfReport = phase1Paths?.PdfPath
                    });
                    job.CompletedAt = DateTime.Now;
                    dbContext.SaveChanges();
                    
                    ReportProgress(progress, 100, 
                        phase1Response.Success ? "فاز ۱ با موفقیت انجام شد" : "فاز ۱ ناموفق",
                        phase1Response.Success ? "Completed" : "Failed");
                }
                catch (Exception ex)
                {
                    // Marks the job Failed and rethrows. The inner finally runs first (model saved
                    // if phase 1 succeeded, ETABS closed, semaphore released). Then the outer
                    // catch writes the failure again and reports 0% Failed.
                    logger.LogError($"❌ خطا در بلوک داخلی: {ex.Message}", null);
                    logger.LogError($"❌ StackTrace: {ex.StackTrace}", null);
                    
                    var failedJob = dbContext.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (failedJob != null)
                    {
                        failedJob.Status = "Failed";
                        failedJob.Result = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
                        failedJob.CompletedAt = DateTime.Now;
                        dbContext.SaveChanges();
                    }
                    
                    throw;
                }
                finally
                {
                    logger.LogInfo("🧹 شروع Cleanup...");
                    
                    // The model is saved whenever phase 1 succeeded, even if a later step such as
                    // the report, the zip or the database update threw.
                    if (SapModel != null && saveModel)
                    {
                        try
                        {
                            logger.LogInfo("💾 ذخیره فایل...");
                            // With an empty name the model is saved under its current name. This
                            // runs in finally, but only after a successful phase 1.
                            SapModel.File.Save("");
                            SapModel = null;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"❌ خطا در ذخیره: {ex.Message}", null);
                        }
                    }
                    
                    if (ETABSObject != null)
                    {
                        try
                        {
                            logger.LogInfo("🚪 بستن ETABS...");
                            // false asks ETABS to exit without saving the model itself; any save
                            // has already happened just above.
                            ETABSObject.ApplicationExit(false);
                            ETABSObject = null;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"❌ خطا در بستن: {ex.Message}", null);
                        }
                    }
                    
                    logger.LogInfo("✅ آزاد کردن دسترسی به ETABS");
                    // Released unconditionally here. etabsHeld is already false, so the outer
                    // catch will not release again.
                    _etabsSemaphore.Release();
                    
                    // Runs after the release, so a waiting job may already be launching ETABS
                    // while this collection and finalizer wait go on.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    
                    logger.LogInfo("✅ Cleanup تکمیل شد");
                }
            }
            catch (Exception ex)
            {
                // True only if the failure happened between Wait and the first SaveChanges; on
                // every later path the semaphore is already released.
                if (etabsHeld) _etabsSemaphore.Release();
                logger.LogError($"❌ خطای کلی: {ex.Message}", null);
                logger.LogError($"❌ StackTrace: {ex.StackTrace}", null);
                
                // The failure update is best effort. A database error here is swallowed so it
                // cannot replace the original exception.
                try
                {
                    var job = dbContext.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = "Failed";
                        job.Result = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
                        job.CompletedAt = DateTime.Now;
                        dbContext.SaveChanges();
                    }
                }
                catch { }

                // The method returns normally after a failure. Callers learn of it only from this
                // 0% Failed progress or from the job row.
                ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                logger.LogInfo("🏁 پایان فاز 1");
                // Dispose runs on every path, including the early return for a missing job.
                dbContext?.Dispose();
            }
        }
        
        /// <summary>
        /// اجرای فاز 2 ShearWall50 در Background
        /// </summary>
        public static void ExecuteShearWall50Phase2Job(
            string jobId, 
            string filePath,
            string outputFolder,
            string licenseKey)
        {
            // Overload without progress; null makes every ReportProgress call a no-op.
            ExecuteShearWall50Phase2Job(jobId, filePath, outputFolder, licenseKey, null);
        }
        
        /// <summary>
        /// اجرای فاز 2 ShearWall50 در Background (با Progress)
        /// </summary>
        public static void ExecuteShearWall50Phase2Job(
            string jobId, 
            string filePath,
            string outputFolder,
            string licenseKey,
            IProgress<ProgressInfo> progress)
        {
            try
            {
                // Same best-effort folder creation as in phase 1. Its log file name uses Phase2
                // instead of Phase1.
                if (!string.IsNullOrEmpty(outputFolder) && !Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
            }
            catch { }

            var logPath = string.IsNullOrEmpty(outputFolder)
                ? null
                : Path.Combine(outputFolder, $"ShearWall50_Phase2_Log_{jobId}.txt");
            var logger = string.IsNullOrEmpty(logPath) ? new FileLogger() : new FileLogger(logPath);
            var dbContext = new ApplicationDbContext();
            // Same semaphore handoff as in phase 1: the outer catch releases only while etabsHeld
            // is true.
            var etabsHeld = false;
            
            try
            {
                logger.LogInfo($"🚀 شروع فاز 2 ShearWall50 - JobId: {jobId}");
                logger.LogInfo($"📂 مسیر فایل طراحی شده: {filePath}");
                logger.LogInfo($"📁 outputFolder: {outputFolder}");
                
                // ارسال progress اولیه
                ReportProgress(progress, 5, "در حال شروع فاز ۲...", "Processing");
                
                logger.LogInfo("⏳ در صف برای دسترسی به ETABS...");
                _etabsSemaphore.Wait();
                etabsHeld = true;
                logger.LogInfo("✅ دسترسی به ETABS گرفته شد");
                
                var job = dbContext.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // As in phase 1, the semaphore is released here directly because no catch will run
                // on this return.
                if (job == null)
                {
                    logger.LogError($"❌ Job با ID {jobId} پیدا نشد!", null);
                    _etabsSemaphore.Release();
                    return;
                }
                
                job.Status = "Processing";
                dbContext.SaveChanges();
                // From here the inner finally owns the release.
                etabsHeld = false;
                
                cOAPI ETABSObject = null;
                cSapModel SapModel = null;
                
                // There is no inner catch. Exceptions pass through the finally, which closes ETABS
                // and releases the semaphore, and go straight to the outer catch, which marks the
                // job Failed.
                try
                {
                    logger.LogInfo("🔧 شروع باز کردن ETABS...");
                    
                    KillExistingETABSProcesses(logger);
                    
                    Helper helper = new Helper();
                    
                    string etabsPath = EtabsPath.Resolve();
                    
                    // Unlike phase 1, the executable path is not checked first, so a missing ETABS
                    // shows up as whatever CreateObject throws.
                    ETABSObject = helper.CreateObject(etabsPath);
                    EtabsLaunch.Start(ETABSObject);
                    SapModel = ETABSObject.SapModel;
                    
                    logger.LogInfo($"🔓 باز کردن فایل طراحی شده: {filePath}");
                    
                    ReportProgress(progress, 30, "در حال بارگذاری فایل...", "Processing");
                    
                    // A nonzero return code throws, and the finally and the outer catch then
                    // handle cleanup and the Failed status.
                    int ret = SapModel.File.OpenFile(filePath);
                    
                    if (ret != 0)
                    {
                        throw new Exception(string.Format("خطا در باز کردن فایل - کد: {0}", ret));
                    }
                    
                    logger.LogInfo("✅ فایل باز شد");

                    ReportProgress(progress, 50, "در حال اجرای فاز ۲ - بررسی D/C Ratio دیوارها...", "Processing");

                    // Phase 2 ignores caller settings and always uses defaults. The report below
                    // is built with the same instance, which then holds the D/C limit used.
                    var settings = new ShearWall50Settings();
                    var loadSettings = new LoadCaseSettings();
                    var service = new ShearWall50Service(SapModel, logger, settings, loadSettings, outputFolder);
                    // ExecutePhase2 gets only the jobId. filePath is used here only to open the
                    // model and to name the report.
                    var result = service.ExecutePhase2(jobId);
                    
                    logger.LogInfo($"✅ فاز 2 تمام شد - Success: {result.Success}");

                    // گزارش Word
                    ReportPaths phase2Paths = null;
                    try
                    {
                        // The report is built from the same default settings instance the service
                        // used.
                        var phase2Report = ShearWall50ReportTemplate.BuildPhase2(result, settings,
                            Path.GetFileNameWithoutExtension(filePath), Path.GetFileName(filePath));
                        phase2Paths = new ReportRouter().GenerateAll(phase2Report, Path.Combine(outputFolder, jobId));
                        logger.LogInfo($"📄 Word فاز ۲: {phase2Paths.WordPath}");
                    }
                    catch (Exception rex)
                    {
                        phase2Paths = new ReportPaths { WordError = rex.Message };
                        logger.LogError($"⚠️ خطا در گزارش فاز ۲: {rex.Message}", null);
                    }
                    
                    // ایجاد ZIP فایل بعد از اتمام (شامل Word/PDF)
                    string zipFilePath = null;
                    // As in phase 1, a zip is made only on success, from the outputFolder\jobId
                    // report folder.
                    if (result.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...", "Processing");
                        
                        try
                        {
                            string phase2ZipDir = Path.Combine(outputFolder, jobId);
                            zipFilePath = Path.Combine(outputFolder, 
                                $"ShearWall50_Phase2_Report_{jobId}.zip");
                            
                            // Removes an earlier archive for the same jobId, since
                            // CreateFromDirectory will not overwrite.
                            if (File.Exists(zipFilePath))
                                File.Delete(zipFilePath);
                            
                            if (Directory.Exists(phase2ZipDir))
                            {
                                System.IO.Compression.ZipFile.CreateFromDirectory(
                                    phase2ZipDir, zipFilePath, 
                                    System.IO.Compression.CompressionLevel.Optimal, 
                                    includeBaseDirectory: false);
                                logger.LogInfo($"📦 ZIP ساخته شد: {zipFilePath}");
                            }
                        }
                        catch (Exception ex)
                        {
                            zipFilePath = null;
                            logger.LogError($"⚠️ خطا در ساخت ZIP: {ex.Message}", null);
                        }
                    }
                    
                    job.Status = result.Success ? "Completed" : "Failed";
                    // crackedWalls is the number of DCRatioResults entries, and designErrors the
                    // number of DesignErrors; a null list counts as 0.
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        success = result.Success,
                        message = result.Message,
                        allWallsOK = result.AllWallsOK,
                        crackedWalls = result.DCRatioResults?.Count ?? 0,
                        designErrors = result.DesignErrors?.Count ?? 0,
                        reportUrl = result.ReportUrl,
                        zipPath = zipFilePath,
                        wordReport = phase2Paths?.WordPath,
                        pdfReport = phase2Paths?.PdfPath
                    });
                    job.CompletedAt = DateTime.Now;
                    dbContext.SaveChanges();
                    
                    ReportProgress(progress, 100, 
                        result.Success ? "فاز ۲ با موفقیت انجام شد" : "فاز ۲ ناموفق",
                        result.Success ? "Completed" : "Failed");
                }
                finally
                {
                    // Phase 2 never saves the model; the reference is only dropped before ETABS
                    // exits.
                    if (SapModel != null)
                    {
                        SapModel = null;
                    }
                    
                    if (ETABSObject != null)
                    {
                        // Exit errors are swallowed without logging here, unlike phase 1.
                        try
                        {
                            ETABSObject.ApplicationExit(false);
                            ETABSObject = null;
                        }
                        catch { }
                    }
                    
                    logger.LogInfo("✅ آزاد کردن دسترسی به ETABS");
                    // Released on every path past the first SaveChanges, whether the phase
                    // succeeded or threw.
                    _etabsSemaphore.Release();
                    
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            catch (Exception ex)
            {
                // As in phase 1, true only if the failure came before the first SaveChanges.
                if (etabsHeld) _etabsSemaphore.Release();
                logger.LogError($"❌ خطا: {ex.Message}", null);
                
                // A failure while updating the database is ignored so it cannot hide the original
                // error.
                try
                {
                    var job = dbContext.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = "Failed";
                        job.Result = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
                        job.CompletedAt = DateTime.Now;
                        dbContext.SaveChanges();
                    }
                }
                catch { }

                // Callers see the failure only through this progress message and the job row; the
                // method does not rethrow.
                ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                logger.LogInfo("🏁 پایان فاز 2");
                dbContext?.Dispose();
            }
        }
        
        /// <summary>
        /// A null listener makes this a no-op, and any exception the listener throws is swallowed,
        /// so progress reporting never stops a job. The jobs send 5, 30, 40 or 50, 85 and 100, or 0
        /// with status Failed.
        /// </summary>
        private static void ReportProgress(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try
            {
                if (progress != null)
                {
                    progress.Report(new ProgressInfo(percentage, message, status));
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Kills every process named ETABS on the machine, not only ones this worker started. Each
        /// gets up to 5000 ms to exit, and a failure on one is logged while the loop goes on. The
        /// 2000 ms pause runs only when at least one process was found.
        /// </summary>
        private static void KillExistingETABSProcesses(ILogger logger)
        {
            try
            {
                var etabsProcesses = Process.GetProcessesByName("ETABS");
                
                if (etabsProcesses.Length > 0)
                {
                    logger.LogInfo($"🔪 پیدا شد {etabsProcesses.Length} process ETABS در حال اجرا");
                    
                    foreach (var process in etabsProcesses)
                    {
                        try
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                            logger.LogInfo($"✅ Process ETABS با ID {process.Id} کشته شد");
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"❌ خطا در کشتن process: {ex.Message}", null);
                        }
                    }
                    
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"❌ خطا در KillExistingETABSProcesses: {ex.Message}", null);
            }
        }
        
        /// <summary>
        /// Zips folderPath into zipFilePath with tar.exe and, if tar exits nonzero, falls back to
        /// PowerShell's Compress-Archive. Any exception is logged and swallowed.
        /// </summary>
        private static void CreateZipFile(string folderPath, string zipFilePath, ILogger logger)
        {
            try
            {
                // An existing archive is removed so tar starts fresh.
                if (File.Exists(zipFilePath))
                    File.Delete(zipFilePath);

                // -a picks the format from the .zip suffix, -c creates, -f names the output, and
                // -C switches into folderPath so entries are stored relative to it.
                var processInfo = new ProcessStartInfo("tar.exe")
                {
                    Arguments = $"-a -c -f \"{zipFilePath}\" -C \"{folderPath}\" *",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                
                using (var process = Process.Start(processInfo))
                {
                    process.WaitForExit();
                    
                    // The fallback runs only when tar exits with a nonzero code. An exception from
                    // starting tar skips the fallback and goes to the catch.
                    if (process.ExitCode != 0)
                    {
                        // Single quotes are doubled for PowerShell single-quoted strings; for
                        // example, a folder a'b becomes 'a''b\*'. A null path becomes an empty
                        // string.
                        var psFolder = (folderPath ?? string.Empty).Replace("'", "''");
                        var psZip = (zipFilePath ?? string.Empty).Replace("'", "''");
                        var psInfo = new ProcessStartInfo("powershell.exe")
                        {
                            Arguments = $"-Command \"Compress-Archive -Path '{psFolder}\\*' -DestinationPath '{psZip}' -Force\"",
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };
                        
                        using (var psProcess = Process.Start(psInfo))
                        {
                            psProcess.WaitForExit();
                        }
                    }
                }
                
                // Success is logged only if the archive exists. If neither tool produced it,
                // nothing is logged.
                if (File.Exists(zipFilePath))
                {
                    logger.LogInfo($"✅ فایل ZIP ایجاد شد: {zipFilePath}");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"❌ خطا در ایجاد ZIP: {ex.Message}", null);
            }
        }
        
        /// <summary>
        /// Static and limited to one slot, so phase 1 and phase 2 jobs on any thread in this
        /// process take turns with ETABS.
        /// </summary>
        private static SemaphoreSlim _etabsSemaphore = new SemaphoreSlim(1, 1);
    }
}
