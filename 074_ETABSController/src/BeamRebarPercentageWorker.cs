/*
 * Runs a beam rebar percentage check on an ETABS model and reports back through the Jobs table and
 * an optional IProgress. ProcessBeamRebarStatic picks a per-job output folder, launches ETABS over
 * COM, opens the model and saves a _Modified copy into that folder. It then runs
 * BeamRebarPercentageService, builds Word and PDF reports, zips the folder when a custom base
 * directory was given, and writes the outcome into the job row. Any exception marks the job
 * Failed. The finally block saves and releases the SapModel, exits ETABS and forces a garbage
 * collection.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using ETABSv1;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABS.Core.Logging;
using ETABS.Core.Services;

namespace ETABS.Controller
{
    /// <summary>
    /// Worker برای پردازش بررسی درصد میلگردها
    /// </summary>
    public class BeamRebarPercentageWorker
    {
        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        // مسیر استاندارد آپلود مستقیم برای ETABS - مسیر ثابت و قابل‌اعتماد
        private static readonly string UploadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools",
            "App_Data",
            "Uploads",
            "Permanent"
        );

        /// <summary>
        /// Same location that ProcessBeamRebarStatic builds as its default base when no custom
        /// directory is passed.
        /// </summary>
        private static readonly string OutputsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools",
            "App_Data",
            "Uploads",
            "BeamRebarOutputs"
        );

        /// <summary>
        /// The constructor only sets up a file logger and a context and creates both default
        /// folders if they are absent; the static processing path creates its own logger and
        /// context.
        /// </summary>
        public BeamRebarPercentageWorker()
        {
            _logger = new FileLogger();
            _context = new ApplicationDbContext();
            
            if (!Directory.Exists(UploadsFolder)) Directory.CreateDirectory(UploadsFolder);
            if (!Directory.Exists(OutputsFolder)) Directory.CreateDirectory(OutputsFolder);
        }

        /// <summary>
        /// پردازش تحلیل بررسی درصد میلگرد - Static برای Background Process
        /// </summary>
        public static void ProcessBeamRebarStatic(string jobId, string filePath, string settingsJson)
        {
            // Without a custom directory or progress sink, outputs go under the default
            // BeamRebarOutputs folder, progress calls do nothing, and no zip is made, since
            // zipping needs a custom base directory.
            ProcessBeamRebarStatic(jobId, filePath, settingsJson, null, null);
        }

        /// <summary>
        /// پردازش تحلیل بررسی درصد میلگرد با پشتیبانی از مسیر دلخواه
        /// </summary>
        public static void ProcessBeamRebarStatic(
            string jobId,
            string filePath,
            string settingsJson,
            string customBaseDirectory,
            IProgress<ProgressInfo> progress)
        {
            // Logger بسیار ساده برای شروع
            ILogger logger = new FileLogger();
            // One context serves the whole run, so the job row loaded at the start is the same
            // tracked entity saved with the final status.
            ApplicationDbContext context = new ApplicationDbContext();
            
            // استفاده از مسیر دلخواه یا پیپش‌فرض
            string outputBaseDir = !string.IsNullOrEmpty(customBaseDirectory)
                ? Path.Combine(customBaseDirectory, jobId)
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "ETABS-Tools",
                    "App_Data",
                    "Uploads",
                    "BeamRebarOutputs",
                    jobId
                );
            
            // Declared before the try so the finally block can close whatever was opened before a
            // failure.
            cOAPI etabsApp = null;
            cSapModel sapModel = null;
            
            try
            {
                logger.LogInfo($"Starting BeamRebarPercentage - JobId: {jobId}");
                logger.LogInfo($"File: {filePath}");

                // گزارش شروع
                ReportProgress(progress, 5, "در حال شروع...");
                
                // ایجاد پوشه خروجی
                if (!Directory.Exists(outputBaseDir))
                    Directory.CreateDirectory(outputBaseDir);
                
                // Settings
                var settings = JsonConvert.DeserializeObject<BeamRebarPercentageSettings>(settingsJson);
                // If settingsJson is null or deserializes to null, this point throws and the job
                // takes the Failed path before ETABS is started.
                logger.LogInfo($"Max Rebar %: {settings.MaxRebarPercentage}, Max Iterations: {settings.MaxIterations}");

                // The row is marked Processing before ETABS starts; if no row matches jobId, the
                // success path writes nothing to the database.
                var jobAtStart = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                if (jobAtStart != null)
                {
                    jobAtStart.Status = "Processing";
                    context.SaveChanges();
                }

                // گزارش آماده شدن
                ReportProgress(progress, 15, "در حال باز کردن ETABS...");
                
                // باز کردن ETABS
                logger.LogInfo("Opening ETABS...");
                var helper = new Helper();
                var etabsPath = EtabsPath.Resolve();
                logger.LogInfo($"ETABS path: {etabsPath}");
                // The executable's existence is checked first so a wrong path fails with a clear
                // message instead of a COM error.
                if (!File.Exists(etabsPath))
                {
                    throw new Exception($"ETABS not found at: {etabsPath}");
                }
                
                etabsApp = helper.CreateObject(etabsPath);
                logger.LogInfo("ETABS Object created");
                EtabsLaunch.Start(etabsApp);
                logger.LogInfo("ETABS Application started");
                sapModel = etabsApp.SapModel;
                logger.LogInfo("SapModel obtained");
                
                // باز کردن فایل
                if (!File.Exists(filePath))
                {
                    throw new Exception($"File not found: {filePath}");
                }

                // گزارش باز کردن فایل
                ReportProgress(progress, 30, "در حال بارگذاری فایل...");
                
                logger.LogInfo($"Opening file: {filePath}");
                // OpenFile returns 0 on success; any other code is thrown and ends the job as
                // Failed.
                int openRet = sapModel.File.OpenFile(filePath);
                if (openRet != 0)
                {
                    throw new Exception($"Error opening file - code: {openRet}");
                }
                logger.LogInfo("File opened successfully");

                // -------------------------------------------------------
                //  ساخت نسخه‌ی کاری در پوشه‌ی خروجی تا فایل اصلی دست‌نخورده بماند
                // -------------------------------------------------------
                try
                {
                    // For input C:\in\Tower.EDB the copy is Tower_Modified.EDB in the output
                    // folder; a failed or throwing save only logs a warning and work goes on with
                    // the model as opened.
                    string workingFileName = Path.GetFileNameWithoutExtension(filePath) + "_Modified.EDB";
                    string workingFilePath = Path.Combine(outputBaseDir, workingFileName);
                    int saveRet = sapModel.File.Save(workingFilePath);
                    if (saveRet == 0)
                    {
                        logger.LogInfo($"نسخه\u200Cی کاری ساخته شد (فایل اصلی دست\u200Cنخورده): {workingFilePath}");
                    }
                    else
                    {
                        logger.LogWarning($"SaveAs نسخه\u200Cی کاری ناموفق بود - کد: {saveRet} (کار روی فایلِ بازشده ادامه می\u200Cیابد)");
                    }
                }
                catch (Exception saveEx)
                {
                    logger.LogWarning($"خطا در ساختِ نسخه\u200Cی کاری: {saveEx.Message}");
                }

                // گزارش شروع تحلیل
                ReportProgress(progress, 40, "در حال بررسی درصد میلگرد تیرها...");
                // The service receives outputBaseDir, so its files land in the same folder that
                // the reports and the zip draw from.
                logger.LogInfo("Executing BeamRebarPercentage service...");

                // -------------------------------------------------------
                //  اجرای تحلیل اصلی
                // -------------------------------------------------------
                var response = new ETABS.Core.Services.BeamRebarPercentageService(
                    sapModel, logger, settings, outputBaseDir).Execute(jobId);

                // -------------------------------------------------------
                //  گزارش ویرایش‌شده در ریشه پوشه‌ی خروجی یکپارچه
                // -------------------------------------------------------
                ETABS.Reporting.ReportPaths reportPaths = null;
                try
                {
                    // Reports are built from the response and settings and named after the input
                    // file; any failure is stored in WordError and logged, but does not fail the
                    // job.
                    var rc = ETABS.Reporting.ReportTemplates.BeamRebarPercentageReportTemplate.Build(
                        response,
                        settings,
                        Path.GetFileNameWithoutExtension(filePath),
                        Path.GetFileName(filePath));
                    reportPaths = new ETABS.Reporting.ReportRouter()
                        .GenerateAll(rc, outputBaseDir, null, true);
                    logger.LogInfo($"Word: {reportPaths.WordPath}");
                }
                catch (Exception repEx)
                {
                    reportPaths = new ETABS.Reporting.ReportPaths { WordError = repEx.Message };
                    logger.LogError($"Report error: {repEx.Message}");
                }

                // ایجاد ZIP
                string zipPath = null;
                // A zip is made only when the analysis succeeded and a custom base directory was
                // given. For D:\out with job 42 the folder D:\out\42 is compressed to
                // D:\out\BeamRebar_Report_42.zip, outside the folder itself. An existing zip is
                // deleted first, and a zip error is only logged.
                if (response.Success && !string.IsNullOrEmpty(customBaseDirectory))
                {
                    ReportProgress(progress, 85, "در حال ایجاد ZIP...");
                    try
                    {
                        zipPath = Path.Combine(customBaseDirectory, $"BeamRebar_Report_{jobId}.zip");
                        if (File.Exists(zipPath))
                            File.Delete(zipPath);
                        ZipFile.CreateFromDirectory(outputBaseDir, zipPath, CompressionLevel.Optimal, false);
                        logger.LogInfo($"ZIP created: {zipPath}");
                    }
                    catch (Exception zipEx)
                    {
                        logger.LogError($"ZIP error: {zipEx.Message}");
                    }
                }

                // Update job status
                if (jobAtStart != null)
                {
                    // Here the final status comes from response.Success, so a failed analysis that
                    // threw nothing is still recorded as Failed, along with the folder and report
                    // paths.
                    jobAtStart.Status = response.Success ? "Completed" : "Failed";
                    jobAtStart.CompletedAt = DateTime.Now;
                    jobAtStart.Result = JsonConvert.SerializeObject(new
                    {
                        success = response.Success,
                        message = response.Message,
                        zipReportPath = zipPath,
                        engineOutputPath = outputBaseDir,  // Root directory for all outputs
                        wordPath = reportPaths?.WordPath,
                        pdfPath = reportPaths?.PdfPath
                    });
                    context.SaveChanges();
                }

                logger.LogInfo($"Processing complete - Success: {response.Success}");

                // گزارش نهایی
                ReportProgress(progress, 100, response.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق", response.Success ? "Completed" : "Failed");
            }
            catch (Exception ex)
            {
                logger.LogError($"Error: {ex.Message}");
                logger.LogError($"Stack: {ex.StackTrace}");

                // Update job status
                var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                if (job != null)
                {
                    job.Status = "Failed";
                    job.CompletedAt = DateTime.Now;
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        error = ex.Message
                    });
                    context.SaveChanges();
                }

                // گزارش خطا
                ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                // بستن ETABS
                try
                {
                    // Same close order as the AJ worker: save and release the SapModel, then exit
                    // ETABS. Errors here are silently ignored so cleanup always reaches the
                    // garbage collection.
                    if (sapModel != null)
                    {
                        sapModel.File.Save("");
                        Marshal.ReleaseComObject(sapModel);
                        sapModel = null;
                        logger.LogInfo("File saved, SapModel released");
                    }
                }
                catch { }
                
                try
                {
                    if (etabsApp != null)
                    {
                        etabsApp.ApplicationExit(false);
                        Marshal.ReleaseComObject(etabsApp);
                        etabsApp = null;
                        logger.LogInfo("ETABS closed");
                    }
                }
                catch { }
                
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// ارسال گزارش پیشرفت
        /// </summary>
        private static void ReportProgress(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            // A null sink makes this a no-op, and errors thrown by the consumer are swallowed so
            // progress reporting can never stop the job.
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
