/*
 * Runs one boundary zone analysis job against a Job row that must already exist. It marks the row
 * Processing, launches ETABS, opens the model and runs BoundaryZoneService into the given output
 * folder. After that it builds the reports, zips the outputs only when the analysis succeeded, and
 * writes the final status and result JSON back to the row. An inner finally saves the model and
 * exits ETABS before any exception reaches the outer catch, which records the failure. The outer
 * finally disposes the per-call DbContext.
 */
using System;
using System.IO;
using System.Linq;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABSv1;

namespace ETABS.Controller
{
    public class BoundaryZoneWorker
    {
        /// <summary>
        /// Input folder under the user's Personal folder. It is created by the constructor and is
        /// not touched by the static entry points.
        /// </summary>
        private static readonly string UploadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "Permanent");

        /// <summary>
        /// Output folder under the same root, also created only by the constructor.
        /// </summary>
        private static readonly string OutputsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "BoundaryZoneOutputs");
        
        /// <summary>
        /// Instance logger and context set by the constructor. The static entry point declares its
        /// own locals with the same names and works only with those.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Creating an instance opens a DbContext and ensures both folders exist.
        /// </summary>
        public BoundaryZoneWorker()
        {
            _logger = new FileLogger();
            _context = new ApplicationDbContext();
            
            if (!Directory.Exists(UploadsFolder))
                Directory.CreateDirectory(UploadsFolder);
            if (!Directory.Exists(OutputsFolder))
                Directory.CreateDirectory(OutputsFolder);
        }

        /// <summary>
        /// Overload without progress reporting.
        /// </summary>
        public static void ExecuteBoundaryZoneAnalysisJob(string jobId, string filePath, string outputFolder, string licenseKey)
            => ExecuteBoundaryZoneAnalysisJob(jobId, filePath, outputFolder, licenseKey, null);

        public static void ExecuteBoundaryZoneAnalysisJob(string jobId, string filePath, string outputFolder, string licenseKey, IProgress<ProgressInfo> progress)
        {
            // A fresh logger and context are created for each call. The context is disposed in the
            // outer finally.
            ILogger _logger = new FileLogger();
            ApplicationDbContext _context = new ApplicationDbContext();
            
            try
            {
                _logger.LogInfo("🚀 شروع پردازش Boundary Zone Analysis برای JobId: " + jobId);
                
                // خواندن Job از Database
                var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // A missing row ends the call before ETABS starts, and no progress is reported at
                // all.
                if (job == null)
                {
                    _logger.LogError("❌ Job با ID " + jobId + " یافت نشد", null);
                    return;
                }
                
                // تغییر وضعیت به Processing
                job.Status = "Processing";
                // The Processing status is committed before ETABS is launched, so the row reflects
                // the running job during the long COM work.
                _context.SaveChanges();
                ReportProgress(progress, 15, "در حال باز کردن ETABS...", "Processing");
                _logger.LogInfo("✅ وضعیت تغییر کرد به Processing");

                // ━━━ اول باز کردن ETABS و بعد تولید خروجی ━━━
                cOAPI EtabsObj = null;
                // Declared outside the inner try so that its finally can close ETABS after any
                // failure.
                cSapModel SapModel = null;
                
                try {
                    _logger.LogInfo("📂 در حال باز کردن ETABS...");
                    EtabsObj = new Helper().CreateObject(EtabsPath.Resolve());
                    EtabsLaunch.Start(EtabsObj);
                    SapModel = EtabsObj.SapModel;
                    _logger.LogInfo("✅ ETABS باز شد");
                    
                    // باز کردن فایل ETABS
                    _logger.LogInfo("📂 در حال باز کردن فایل: " + filePath);
                    // A nonzero code throws. The inner finally closes ETABS first, and then the
                    // outer catch marks the job Failed.
                    int ret = SapModel.File.OpenFile(filePath);
                    if (ret != 0)
                        throw new Exception("خطا در باز کردن فایل ETABS. کد خطا: " + ret);
                    _logger.LogInfo("✅ فایل ETABS با موفقیت باز شد");
                    
                    // شروع تحلیل
                    _logger.LogInfo("🔍 شروع تحلیل Boundary Zone...");
                    ReportProgress(progress, 40, "در حال تحلیل المان مرزی...", "Processing");
                    var service = new BoundaryZoneService(SapModel, _logger);
                    // result.Success decides the ZIP step and the final status. A false result is
                    // recorded as Failed without throwing.
                    var result = service.Execute(outputFolder, jobId);
                    _logger.LogInfo("✅ تحلیل تمام شد - Success: " + result.Success);

                    // تولید گزارش
                    ReportPaths reportPaths = null;
                    // Report errors are caught and logged, so the ZIP and the status write still
                    // run.
                    try
                    {
                        var structuralReport = BoundaryZoneReportTemplate.Build(result, Path.GetFileNameWithoutExtension(filePath), Path.GetFileName(filePath));
                        reportPaths = new ReportRouter().GenerateAll(structuralReport, outputFolder, null);
                        _logger.LogInfo("📄 Word: " + reportPaths.WordPath);
                    }
                    catch (Exception reportEx)
                    {
                        reportPaths = new ReportPaths { WordError = reportEx.Message };
                        _logger.LogError("⚠️ خطا در گزارش: " + reportEx.Message, null);
                    }
                    
                    // ساخت ZIP
                    string zipFilePath = null;
                    // The ZIP is built only for a successful analysis; otherwise zipPath stays
                    // null in the result.
                    if (result.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...", "Processing");
                        try
                        {
                            // Prefers an outputFolder/jobId subfolder. If none exists, the whole
                            // outputFolder is zipped.
                            var sourceDir = Path.Combine(outputFolder, jobId);
                            if (!Directory.Exists(sourceDir))
                                sourceDir = outputFolder;

                            zipFilePath = Path.Combine(outputFolder, "BoundaryZone_Report_" + jobId + ".zip");

                            if (File.Exists(zipFilePath))
                                File.Delete(zipFilePath);

                            // The archive is built in the temp folder and then moved. Since the
                            // source may be outputFolder itself, this keeps the archive being
                            // written out of the directory that is being read.
                            var tempZipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
                            System.IO.Compression.ZipFile.CreateFromDirectory(sourceDir, tempZipPath, System.IO.Compression.CompressionLevel.Optimal, false);
                            File.Move(tempZipPath, zipFilePath);
                            _logger.LogInfo("📦 ZIP ساخته شد: " + zipFilePath);
                        }
                        catch (Exception zipEx)
                        {
                            // A ZIP failure only clears zipPath, and the job can still complete.
                            zipFilePath = null;
                            _logger.LogError("⚠️ خطا در ساخت ZIP: " + zipEx.Message, null);
                        }
                    }
                    
                    // ذخیره نتیجه در Database
                    job.Status = result.Success ? "Completed" : "Failed";
                    job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        success = result.Success,
                        message = result.Message,
                        totalPiers = result.TotalPiers,
                        zipPath = zipFilePath,
                        reportUrl = result.ReportUrl,
                        wordPath = reportPaths?.WordPath,
                        pdfPath = reportPaths?.PdfPath
                    });
                    // The timestamp is set for both Completed and Failed results.
                    job.CompletedAt = DateTime.Now;
                    
                    _context.SaveChanges();
                    _logger.LogInfo("✅ وضعیت Job به‌روز شد: " + job.Status);
                    _logger.LogInfo("📄 ReportUrl: " + result.ReportUrl);
                    ReportProgress(progress, 100, result.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق", result.Success ? "Completed" : "Failed");
                }
                finally
                {
                    // بستن ETABS
                    _logger.LogInfo("🔒 در حال بستن ETABS...");
                    if (SapModel != null)
                    {
                        // An empty file name saves the model to the file that is currently open,
                        // which is the input filePath.
                        try { SapModel.File.Save(""); SapModel = null; }
                        catch (Exception ex) { _logger.LogError("خطا در Save: " + ex.Message, null); }
                    }
                    if (EtabsObj != null)
                    {
                        // Exits without a save prompt; the model was already saved just above.
                        try { EtabsObj.ApplicationExit(false); EtabsObj = null; }
                        catch (Exception ex) { _logger.LogError("خطا در Exit: " + ex.Message, null); }
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    _logger.LogInfo("🔒 ETABS بسته شد");
                }
            }
            catch (Exception ex)
            {
                // Runs after the inner finally has closed ETABS. The row is re-read, and the
                // Failed progress is reported only if the row is found.
                _logger.LogError("❌ خطا در پردازش Boundary Zone: " + ex.Message, null);
                _logger.LogError("StackTrace: " + ex.StackTrace, null);
                
                try
                {
                    var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = "Failed";
                        job.Result = Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = ex.Message
                        });
                        job.CompletedAt = DateTime.Now;
                        _context.SaveChanges();
                        _logger.LogInfo("❌ وضعیت Job تغییر کرد به Failed");
                        ReportProgress(progress, 0, "خطا: " + ex.Message, "Failed");
                    }
                }
                catch (Exception dbEx)
                {
                    // Errors while recording the failure are only logged, so the method never
                    // throws to its caller.
                    _logger.LogError("❌ خطا در ذخیره خطا در Database: " + dbEx.Message, null);
                }
            }
            finally
            {
                // ⚠️ مهم: DbContext باید در finally dispose شود
                _context?.Dispose();
            }
        }

        /// <summary>
        /// Forwards to IProgress when one is given and swallows any exception the handler throws.
        /// </summary>
        private static void ReportProgress(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try { if (progress != null) progress.Report(new ProgressInfo(percentage, message, status)); } catch { }
        }
    }
}
