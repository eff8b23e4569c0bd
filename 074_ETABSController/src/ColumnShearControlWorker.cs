/*
 * Runs one column shear control job. The output folder is customBaseDirectory/jobId, or a jobId
 * folder under the user's Personal ColumnShearOutputs. The settings JSON is deserialized into
 * ColumnShearSettings, both the ETABS executable and the input file are checked for existence, and
 * ColumnShearService runs into that folder. Reports are built next, and a ZIP is made only when
 * the analysis succeeded and a custom base directory was given; the outcome then goes to the Job
 * row if one exists. The finally saves the model, releases the COM objects and exits ETABS,
 * swallowing any error in those steps.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Exception = System.Exception;
using System.IO;
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting;
using ETABSv1;
using Newtonsoft.Json;

namespace ETABS.Controller
{
    public class ColumnShearControlWorker
    {
        /// <summary>
        /// Folder created by the constructor. The static job method does not use it.
        /// </summary>
        private static readonly string UploadsFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "Permanent");

        /// <summary>
        /// Default outputs root; the static method rebuilds the same path with jobId appended when
        /// no custom base is given.
        /// </summary>
        private static readonly string OutputsFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "ColumnShearOutputs");
        
        /// <summary>
        /// Instance logger and context used only by the constructor. The static method shadows them
        /// with its own locals.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Creating an instance opens a DbContext and ensures both folders exist.
        /// </summary>
        public ColumnShearControlWorker()
        {
            _logger = new FileLogger();
            _context = new ApplicationDbContext();
            
            if (!Directory.Exists(UploadsFolder))
                Directory.CreateDirectory(UploadsFolder);
            if (!Directory.Exists(OutputsFolder))
                Directory.CreateDirectory(OutputsFolder);
        }

        /// <summary>
        /// Overload that uses the default output folder and no progress.
        /// </summary>
        public static void ProcessColumnShear(string jobId, string filePath, string settingsJson)
            => ProcessColumnShear(jobId, filePath, settingsJson, null, null);

        /// <summary>
        /// Main entry point. The progress argument may be null, and a missing Job row does not stop
        /// processing.
        /// </summary>
        public static void ProcessColumnShear(string jobId, string filePath, string settingsJson, string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            ILogger _logger = new FileLogger();
            ApplicationDbContext _context = new ApplicationDbContext();

            // استفاده از customBaseDirectory برای ویندوز فارسی
        var outputDir = !string.IsNullOrEmpty(customBaseDirectory)
            ? Path.Combine(customBaseDirectory, jobId)
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "ETABS-Tools", "App_Data", "Uploads", "ColumnShearOutputs", jobId);
                
            // Declared outside the try so that the finally can save, release and exit whatever was
            // created.
            ETABSv1.cOAPI EtabsObj = null;
            ETABSv1.cSapModel SapModel = null;
            
            try
            {
                _logger.LogInfo("Starting ColumnShear processing - JobId: " + jobId);
                _logger.LogInfo("File: " + filePath);
                ReportProgress(progress, 5, "در حال شروع...", "Processing");
                
                // ایجاد فولدر خروجی
                if (!Directory.Exists(outputDir))
                {
                    // Created per job. Everything the service and the reports write goes here, and
                    // this folder is what gets zipped.
                    Directory.CreateDirectory(outputDir);
                }
                
                // بارگذاری تنظیمات
                var settings = JsonConvert.DeserializeObject<ColumnShearSettings>(settingsJson);
                // A JSON "null" gives a null settings object, and this line then throws. Like any
                // deserialization error, that fails the job through the catch.
                _logger.LogInfo("Omega0: " + settings.Omega0);
                
                // تغییر وضعیت به Processing
                var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                // Without a row the job still runs; only the status writes are skipped.
                if (job != null)
                {
                    job.Status = "Processing";
                    _context.SaveChanges();
                }
                ReportProgress(progress, 15, "در حال باز کردن ETABS...", "Processing");
                
                _logger.LogInfo("Opening ETABS...");
                
                var helper = new Helper();
                var etabsPath = EtabsPath.Resolve();
                _logger.LogInfo("ETABS path: " + etabsPath);
                
                // The executable's existence is checked before CreateObject, so a bad path gives a
                // clear message in the Failed result.
                if (!File.Exists(etabsPath))
                {
                    throw new Exception("ETABS not found at: " + etabsPath);
                }
                
                EtabsObj = helper.CreateObject(etabsPath);
                _logger.LogInfo("ETABS Object created");
                EtabsLaunch.Start(EtabsObj);
                _logger.LogInfo("ETABS Application started");
                
                SapModel = EtabsObj.SapModel;
                _logger.LogInfo("SapModel obtained");
                
                // باز کردن فایل
                if (!File.Exists(filePath))
                {
                    // This check runs after ETABS has started, so a missing input file still
                    // passes through the finally, which closes ETABS.
                    throw new Exception("File not found: " + filePath);
                }
                ReportProgress(progress, 30, "در حال بارگذاری فایل...", "Processing");
                
                _logger.LogInfo("Opening file: " + filePath);
                int ret = SapModel.File.OpenFile(filePath);
                
                // ETABS returns 0 on success. Any other code aborts the job with that code in the
                // message.
                if (ret != 0)
                {
                    throw new Exception("Error opening file - code: " + ret);
                }
                _logger.LogInfo("File opened successfully");
                ReportProgress(progress, 40, "در حال اجرای کنترل برش ستون...", "Processing");
                
                // ━━━ اول باز کردن ETABS و بعد تولید خروجی ━━━
                _logger.LogInfo("Executing ColumnShear service...");
                
                // اجرای ماژول
                var service2 = new ColumnShearService(SapModel, _logger, settings, outputDir);
                
                // The returned Success flag drives the ZIP decision and the final status. A false
                // result does not throw.
                var result = service2.Execute(jobId);
                
                // تولید گزارش (same ReportRouter as BorosheCheshme)
                ReportPaths csReportPaths = null;
                // Report errors are caught so that the ZIP and the database write still run.
                try
                {
                    var csReport = ETABS.Reporting.ReportTemplates.ColumnShearReportTemplate.Build(result, settings,
                        Path.GetFileNameWithoutExtension(filePath), Path.GetFileName(filePath));
                    csReportPaths = new ReportRouter().GenerateAll(csReport, outputDir, null);
                    _logger.LogInfo("Word: " + csReportPaths.WordPath);
                }
                catch (Exception reportEx)
                {
                    csReportPaths = new ReportPaths { WordError = reportEx.Message };
                    _logger.LogError("Report error: " + reportEx.Message, null);
                }
                
                // ساخت ZIP
                string zipFilePath = null;
                // Both conditions are required. With the default output folder, or after a failed
                // analysis, zipPath stays null.
                if (result.Success && !string.IsNullOrEmpty(customBaseDirectory))
                {
                    ReportProgress(progress, 85, "در حال ایجاد ZIP...", "Processing");
                    try
                    {
                        // The archive goes into customBaseDirectory, the parent of outputDir, so
                        // it is not inside the folder being zipped.
                        zipFilePath = Path.Combine(customBaseDirectory, "ColumnShear_Report_" + jobId + ".zip");
                        
                        if (File.Exists(zipFilePath))
                            File.Delete(zipFilePath);
                        
                        System.IO.Compression.ZipFile.CreateFromDirectory(outputDir, zipFilePath, 
                            System.IO.Compression.CompressionLevel.Optimal, false);
                        _logger.LogInfo("ZIP created: " + zipFilePath);
                    }
                    catch (Exception zipEx)
                    {
                        _logger.LogError("ZIP error: " + zipEx.Message, null);
                    }
                }
                
                // ذخیره نتیجه در Database
                if (job != null)
                {
                    // Success maps to Completed and failure to Failed; both stamp CompletedAt.
                    job.Status = result.Success ? "Completed" : "Failed";
                    job.CompletedAt = DateTime.Now;
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        success = result.Success,
                        message = result.Message,
                        zipPath = zipFilePath,
                        outputDir = outputDir,
                        wordPath = csReportPaths?.WordPath,
                        pdfPath  = csReportPaths?.PdfPath
                    });
                    
                    _context.SaveChanges();
                }
                
                _logger.LogInfo("Processing complete - Success: " + result.Success);
                ReportProgress(progress, 100, result.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق", result.Success ? "Completed" : "Failed");
            }
            catch (Exception ex)
            {
                _logger.LogError("Error: " + ex.Message, null);
                _logger.LogError("Stack: " + ex.StackTrace, null);
                
                // The row is re-read in the catch. It gets the error message as its result only if
                // it exists.
                var job = _context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                if (job != null)
                {
                    job.Status = "Failed";
                    job.CompletedAt = DateTime.Now;
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        error = ex.Message
                    });
                    _context.SaveChanges();
                }
                // Reported whether or not a row exists, so an IProgress listener always receives
                // the failure.
                ReportProgress(progress, 0, "خطا: " + ex.Message, "Failed");
            }
            finally
            {
                try
                {
                    // An empty file name saves to the currently open file, so the input EDB holds
                    // the service's changes. The model is saved and released before ETABS exits.
                    if (SapModel != null)
                    {
                        SapModel.File.Save("");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(SapModel);
                        SapModel = null;
                        _logger.LogInfo("File saved, SapModel released");
                    }
                }
                catch
                {
                }

                try
                {
                    if (EtabsObj != null)
                    {
                        // The false argument exits without saving again, since the model was
                        // already saved just above.
                        EtabsObj.ApplicationExit(false);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(EtabsObj);
                        EtabsObj = null;
                        _logger.LogInfo("ETABS closed");
                    }
                }
                catch
                {
                }
                
                // Forces the runtime wrappers of the released COM objects to be finalized before
                // the method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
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
