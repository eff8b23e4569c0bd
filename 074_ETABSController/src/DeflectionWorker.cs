/*
 * Runs one deflection-check job from start to finish against a freshly launched ETABS instance. It
 * marks the job record Processing and opens the model file. It runs DeflectionCheckService with
 * settings parsed from JSON, then builds Word/PDF reports and, on success, a ZIP of the outputs,
 * and writes the final status and a JSON result back to the job record. Progress goes through an
 * optional IProgress at fixed steps (5, 15, 40, 85, 100). An inner finally saves the model only
 * after a successful check and exits ETABS, an outer catch records Failed with the exception
 * message, and the database context is disposed last.
 */
using ETABS.Core.Interfaces;
using ETABS.Core.Logging;
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using ETABSv1;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ETABS.Controller
{
    public class DeflectionWorker
    {
        /// <summary>
        /// These fields are set only by the constructor; the static job method builds its own
        /// logger and context instead of reading them.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Creating a worker also creates both folders under the user's Personal folder when
        /// missing, so later file writes there find their parent directories.
        /// </summary>
        public DeflectionWorker()
        {
            _logger = new FileLogger();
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
        /// Both paths are static and computed once per process from
        /// Environment.SpecialFolder.Personal, so every worker instance shares them.
        /// </summary>
        private static readonly string UploadsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "Permanent");

        private static readonly string OutputsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "ETABS-Tools", "App_Data", "Uploads", "DeflectionOutputs");

        /// <summary>
        /// Passes a null progress sink, which ReportProgress treats as "report nothing".
        /// </summary>
        public static void ExecuteDeflectionCheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson)
        {
            ExecuteDeflectionCheckJob(jobId, filePath, outputFolder, licenseKey, settingsJson, null);
        }

        public static void ExecuteDeflectionCheckJob(string jobId, string filePath, string outputFolder, string licenseKey, string settingsJson, IProgress<ProgressInfo> progress)
        {
            // Each job call gets its own logger and database context, so two jobs never share one
            // context; the outer finally disposes it.
            ILogger logger = new FileLogger();
            ApplicationDbContext context = new ApplicationDbContext();

            try
            {
                logger.LogInfo($"🚀 شروع پردازش Deflection Check برای JobId: {jobId}");
                ReportProgress(progress, 5, "در حال شروع...");

                // When no row matches the id, the method logs and returns before launching ETABS;
                // the outer finally still disposes the context.
                var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                if (job == null)
                {
                    logger.LogError($"❌ Job با ID {jobId} یافت نشد");
                    return;
                }

                // The Processing status is committed before ETABS is launched, so the record
                // already shows it during the long open and check steps.
                job.Status = "Processing";
                context.SaveChanges();
                ReportProgress(progress, 15, "در حال باز کردن ETABS...");

                logger.LogInfo($"✅ وضعیت تغییر کرد به Processing");

                ETABSv1.cOAPI myEtabs = null;
                ETABSv1.cSapModel mySapModel = null;
                // saveModel turns true only when the check succeeds, and the inner finally reads
                // it to decide whether to save the model.
                bool saveModel = false;

                try
                {
                    logger.LogInfo("📂 در حال باز کردن ETABS...");
                    ETABSv1.Helper helper = new ETABSv1.Helper();
                    // EtabsLaunch.Start shows or hides the ETABS window according to
                    // EtabsLaunch.Visible; SapModel is read only after the start.
                    myEtabs = helper.CreateObject(ETABS.Core.Services.EtabsPath.Resolve());
                    EtabsLaunch.Start(myEtabs);
                    mySapModel = myEtabs.SapModel;
                    logger.LogInfo("✅ ETABS باز شد");

                    logger.LogInfo($"📂 در حال باز کردن فایل: {filePath}");
                    int result = mySapModel.File.OpenFile(filePath);

                    // Any non-zero code from OpenFile is thrown, so control passes through the
                    // inner finally (ETABS exits) and then the outer catch marks the job Failed.
                    if (result != 0)
                    {
                        throw new Exception($"خطا در باز کردن فایل ETABS. کد خطا: {result}");
                    }

                    logger.LogInfo($"✅ فایل ETABS با موفقیت باز شد");

                    // Malformed JSON makes this throw, which lands in the outer catch and fails
                    // the job.
                    var settings = JsonConvert.DeserializeObject<DeflectionSettings>(settingsJson);

                    logger.LogInfo("🔍 شروع کنترل خیز...");
                    var service = new DeflectionCheckService(mySapModel, logger, settings);
                    ReportProgress(progress, 40, "در حال اجرای کنترل خیز...");
                    var result2 = service.Execute(@outputFolder, jobId);
                    saveModel = result2.Success;
                    logger.LogInfo($"✅ کنترل خیز تمام شد - Success: {result2.Success}");

                    // ── خانواده گزارش واحد (Word/PDF) ───────────────────────────
                    ReportPaths reports = null;
                    // A report failure is caught here and kept only as WordError, so it never
                    // changes the job's status, which depends on result2.Success alone.
                    try
                    {
                        var report = DeflectionReportTemplate.Build(
                            result2, settings,
                            System.IO.Path.GetFileNameWithoutExtension(filePath),
                            System.IO.Path.GetFileName(filePath));
                        reports = new ReportRouter().GenerateAll(report, outputFolder, generatePdf: true);
                        logger.LogInfo($"📄 Word: {reports.WordPath}");
                    }
                    catch (Exception reEx)
                    {
                        reports = new ReportPaths { WordError = reEx.Message };
                        logger.LogError($"⚠️ خطا در گزارش: {reEx.Message}");
                    }

                    // zipFilePath stays null when the check failed or the ZIP step threw, and is
                    // stored as null in the job result.
                    string zipFilePath = null;
                    if (result2.Success)
                    {
                        ReportProgress(progress, 85, "در حال ایجاد ZIP...");
                        try
                        {
                            // Example: with outputFolder "D:\out" and jobId "42", "D:\out\42" is
                            // zipped if it exists, otherwise all of "D:\out"; either way the
                            // archive ends up at "D:\out\Deflection_Report_42.zip".
                            string jobOutputFolder = Path.Combine(outputFolder, jobId);
                            if (!Directory.Exists(jobOutputFolder)) jobOutputFolder = outputFolder;

                            zipFilePath = Path.Combine(outputFolder, $"Deflection_Report_{jobId}.zip");

                            // The old archive is removed first because File.Move throws when the
                            // destination file already exists.
                            if (File.Exists(zipFilePath))
                                File.Delete(zipFilePath);

                            // false keeps the folder's contents at the archive root, with no
                            // top-level folder entry.
                            // The archive is built outside the folder being zipped and then moved
                            // into place.
                            string tempZipPath = Path.Combine(Path.GetTempPath(), $"Deflection_Report_{jobId}_{Guid.NewGuid():N}.zip");
                            ZipFile.CreateFromDirectory(jobOutputFolder, tempZipPath, CompressionLevel.Optimal, false);
                            File.Move(tempZipPath, zipFilePath);
                            logger.LogInfo($"📦 ZIP ساخته شد: {zipFilePath}");
                        }
                        catch (Exception zEx)
                        {
                            zipFilePath = null;
                            logger.LogError($"⚠️ خطا در ساخت ZIP: {zEx.Message}");
                        }
                    }

                    // Report errors are not reflected in the status; they show only as a missing
                    // wordFile/pdfFile in the result JSON.
                    job.Status = result2.Success ? "Completed" : "Failed";
                    job.Result = JsonConvert.SerializeObject(new
                    {
                        success = result2.Success,
                        message = result2.Message,
                        processedBeams = result2.ProcessedBeams,
                        checkedBeams = result2.CheckedBeams,
                        zipFile = zipFilePath,
                        reportUrl = result2.ReportUrl,
                        wordFile = reports?.WordPath,
                        pdfFile = reports?.PdfPath
                    });
                    job.CompletedAt = DateTime.Now;
                    context.SaveChanges();

                    logger.LogInfo($"✅ وضعیت Job به‌روز شد: {job.Status}");
                    logger.LogInfo($"📄 ReportUrl: {result2.ReportUrl}");
                    // The status passed with the final progress report matches the one just saved
                    // to the job row.
                    ReportProgress(progress, 100, result2.Success ? "تحلیل با موفقیت انجام شد" : "تحلیل ناموفق", result2.Success ? "Completed" : "Failed");
                }
                finally
                {
                    logger.LogInfo("🔒 در حال بستن ETABS...");

                    if (mySapModel != null && saveModel)
                    {
                        try
                        {
                            // Only a successful check is saved. Save and exit each have their own
                            // catch, so a failed save still lets ETABS exit.
                            mySapModel.File.Save("");
                            mySapModel = null;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"خطا در Save: {ex.Message}");
                        }
                    }

                    if (myEtabs != null)
                    {
                        try
                        {
                            myEtabs.ApplicationExit(false);
                            myEtabs = null;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"خطا در Exit: {ex.Message}");
                        }
                    }

                    // The references were set to null above, and this forced collection lets the
                    // finalizers of the dropped COM wrappers run before the method goes on.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    logger.LogInfo("🔒 ETABS بسته شد");
                }
            }
            catch (Exception ex)
            {
                // This catches errors from anywhere in the outer try, including ETABS launch and
                // file open; the job is re-read by id because the earlier variable is out of scope
                // here.
                logger.LogError($"❌ خطا در پردازش Deflection Check: {ex.Message}");
                logger.LogError($"StackTrace: {ex.StackTrace}");

                try
                {
                    var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = "Failed";
                        // The earlier Result is replaced with only a success=false flag and the
                        // error message.
                        job.Result = JsonConvert.SerializeObject(new
                        {
                            success = false,
                            error = ex.Message
                        });
                        job.CompletedAt = DateTime.Now;
                        context.SaveChanges();
                        logger.LogInfo("❌ وضعیت Job تغییر کرد به Failed");
                        // The failure is reported to the progress sink only when the job row
                        // exists.
                        ReportProgress(progress, 0, $"خطا: {ex.Message}", "Failed");
                    }
                }
                catch (Exception saveEx)
                {
                    // A database error while recording the failure is only logged; the method
                    // never rethrows, so callers see no exception from a failed job.
                    logger.LogError($"❌ خطا در ذخیره خطا در Database: {saveEx.Message}");
                }
            }
            finally
            {
                context?.Dispose();
            }
        }

        /// <summary>
        /// A null sink is skipped and any exception thrown by Report is swallowed, so a faulty
        /// progress handler cannot fail the job.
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
            catch
            {
                // ignore progress-report failures
            }
        }
    }
}
