/*
 * Runs one torsion job end to end against an ETABS instance driven over COM, recording each stage
 * on the job row and mirroring it to an optional progress sink. ProcessTorsionStatic opens the
 * model and prepares a per-job output folder. It then hands the model to TorsionAnalysis, saves
 * the changed model into that folder, builds Word/PDF reports, zips the folder and writes a JSON
 * result onto the job row. Database and progress writes swallow their own errors. Parameter,
 * ETABS, analysis, save and zip failures reach the outer catch that marks the job Failed, and the
 * finally block tears down the COM objects.
 */
using ETABS.Core.Services;
using ETABS.Models;
using ETABS.Reporting;
using ETABS.Reporting.ReportTemplates;
using Newtonsoft.Json;
using NLog;
using System;
using System.Data.Entity;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace ETABS.Controller
{
    public class TorsionWorker
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Passes null for customBaseDirectory, so both the job folder and the zip fall back to
        /// their fixed default locations, and null for the sink, so only the database sees
        /// progress.
        /// </summary>
        public static void ProcessTorsionStatic(string jobId, string filePath, string parametersJson)
        {
            ProcessTorsionStatic(jobId, filePath, parametersJson, null, null);
        }

        /// <summary>
        /// Stages are reported as 10, 20, 30, 70 and 80, then 100 on success or 0 on failure. Each
        /// stage is written to the database first and then to the sink.
        /// </summary>
        public static void ProcessTorsionStatic(string jobId, string filePath, string parametersJson, string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            // Declared outside the try so the finally block can release whatever was created
            // before a failure; either may still be null if the failure came early.
            ETABSv1.cOAPI EtabsObject = null;
            ETABSv1.cSapModel SapModel = null;

            try
            {
                UpdateJobStatus(jobId, "Processing", 10, "در حال باز کردن ETABS...");
                ReportProgressOnly(progress, 10, "در حال باز کردن ETABS...");

                // A malformed parametersJson throws here, before ETABS is started, and ends in the
                // outer catch as a Failed job.
                var parameters = JsonConvert.DeserializeObject<TorsionParameters>(parametersJson);
                ETABSv1.cHelper helper = new ETABSv1.Helper();
                EtabsObject = helper.CreateObject(ETABS.Core.Services.EtabsPath.Resolve());
                
                UpdateJobStatus(jobId, "Processing", 20, "در حال بارگذاری فایل...");
                ReportProgressOnly(progress, 20, "در حال بارگذاری فایل...");

                EtabsLaunch.Start(EtabsObject);
                SapModel = EtabsObject.SapModel;
                // Any nonzero return is turned into an exception, so the job is marked Failed and
                // the finally block still shuts ETABS down.
                int ret = SapModel.File.OpenFile(filePath);

                if (ret != 0) throw new Exception($"خطا در باز کردن فایل ETABS! کد خطا: {ret}");

                // استفاده از مسیر سفارشی یا مسیر پیش‌فرض
                string baseDir = !string.IsNullOrEmpty(customBaseDirectory) 
                    ? customBaseDirectory 
                    : @"C:\ETABS-Project\API\App_Data\Uploads\torsion";

                // ایجاد پوشه اصلی اگر وجود ندارد
                if (!Directory.Exists(baseDir)) 
                    Directory.CreateDirectory(baseDir);

                // ایجاد پوشه‌ی اختصاصی کاربر در زیر پوشه اصلی
                string outputDir = Path.Combine(baseDir, jobId);
                // CreateDirectory does nothing if the folder exists, so rerunning the same jobId
                // reuses its folder.
                Directory.CreateDirectory(outputDir);

                UpdateJobStatus(jobId, "Processing", 30, "در حال تحلیل پیچش...");
                ReportProgressOnly(progress, 30, "در حال تحلیل پیچش...");

                // SapModel is passed by ref; if TorsionAnalysis reassigns it, the finally block
                // releases the new reference.
                var torsionAnalysis = new TorsionAnalysis(ref SapModel, parameters, outputDir);
                var startTime = DateTime.Now;
                var result = torsionAnalysis.ExecuteTorsionAnalysis();
                // Wall-clock minutes as a double, e.g. a 90-second analysis gives 1.5.
                var duration = (DateTime.Now - startTime).TotalMinutes;

                UpdateJobStatus(jobId, "Processing", 70, "در حال ذخیره فایل...");
                ReportProgressOnly(progress, 70, "در حال ذخیره فایل...");
                
                // The changed model keeps its original file name inside the job folder, e.g.
                // model.EDB becomes outputDir\model.EDB, so nothing is written back to filePath.
                string savedModelPath = Path.Combine(outputDir, Path.GetFileName(filePath));
                SapModel.File.Save(savedModelPath);

                UpdateJobStatus(jobId, "Processing", 80, "در حال ایجاد ZIP...");
                ReportProgressOnly(progress, 80, "در حال ایجاد ZIP...");

                ReportPaths reports = null;
                try
                {
                    // Reports go to the folder the analysis returned, or to the job folder if it
                    // returned none.
                    string reportFolder = !string.IsNullOrEmpty(result.ReportFolderPath) ? result.ReportFolderPath : outputDir;
                    var template = TorsionReportTemplate.Build(
                        result,
                        parameters,
                        null,
                        null,
                        Path.GetFileNameWithoutExtension(filePath),
                        Path.GetFileName(filePath));
                    reports = new ReportRouter().GenerateAll(template, reportFolder);
                }
                catch (Exception repEx)
                {
                    // A report failure is kept as WordError instead of failing the job, so the
                    // saved model is still zipped and the result still recorded.
                    reports = new ReportPaths { WordError = repEx.Message };
                }

                // Runs after the save and the reports so they are inside outputDir when it is
                // archived. The archive goes to customBaseDirectory when given, otherwise to a
                // default folder separate from the job folders.
                string zipFilePath = CreateZipFile(outputDir, jobId, customBaseDirectory);

                // licenseKey is read from the Result JSON the row held before this call overwrites
                // it, carrying that earlier value into the new result.
                var resultObj = new
                {
                    licenseKey = GetLicenseKeyFromJob(jobId),
                    Success = true,
                    Message = result.Message,
                    FirstScanBeamsCount = result.Iteration1ProblematicBeamsCount,
                    SecondScanBeamsCount = result.Iteration2ProblematicBeamsCount,
                    reportFolder = result.ReportFolderPath,
                    WordReportUrl = reports?.WordPath,
                    PdfReportUrl = reports?.PdfPath,
                    ProcessingDuration = duration,
                    PackageFileName = zipFilePath,
                    PackageFilesUrl = outputDir,
                    PackageCreatedDate = result.CompletedAt
                };

                // The only write of Result on success; UpdateJobStatus also stamps CompletedAt for
                // both Completed and Failed.
                UpdateJobStatus(jobId, "Completed", 100, "تحلیل با موفقیت انجام شد", JsonConvert.SerializeObject(resultObj));
                ReportProgressOnly(progress, 100, "تحلیل با موفقیت انجام شد", "Completed");
            }
            catch (Exception ex)
            {
                // The sink gets 0 and the message, while the row gets Failed, an error JSON and a
                // completion time.
                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}", JsonConvert.SerializeObject(new { ErrorMessage = ex.Message, Details = (string)null }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                 // Each release has its own try, so a failure releasing SapModel does not skip
                 // shutting down ETABS.
                 try
                 {
                     if (SapModel != null)
                     {
                         System.Runtime.InteropServices.Marshal.ReleaseComObject(SapModel);
                         SapModel = null;
                     }
                 }
                 catch (Exception )
                 {
                     // Silent catch for COM cleanup issues
                 }
                 
                 try
                 {
                     if (EtabsObject != null)
                     {
                         // The model to keep was already saved explicitly above, so the exit is
                         // asked not to save.
                         EtabsObject.ApplicationExit(false);
                         System.Runtime.InteropServices.Marshal.ReleaseComObject(EtabsObject);
                         EtabsObject = null;
                     }
                 }
                 catch (Exception )
                 {
                     // Silent catch for COM cleanup issues
                 }
                 
                 // Forcing a collection and waiting for finalizers lets remaining COM wrappers
                 // drop their references before the method returns.
                 GC.Collect();
                 GC.WaitForPendingFinalizers();
            }
        }

        private static string CreateZipFile(string sourceDirectory, string jobId)
        {
            return CreateZipFile(sourceDirectory, jobId, null);
        }

        /// <summary>
        /// For job abc the archive is Torsion_Report_abc.zip. An existing one is deleted first
        /// because CreateFromDirectory throws when the destination exists, and passing false puts
        /// the folder's contents at the archive root.
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId, string customBaseDirectory)
        {
            try
            {
                string zipFileName = $"Torsion_Report_{jobId}.zip";
                string baseDir = !string.IsNullOrEmpty(customBaseDirectory)
                    ? customBaseDirectory
                    : @"C:\ETABS-Project\API\App_Data\Uploads\torsionoutput";
                    
                string zipFilePath = Path.Combine(baseDir, zipFileName);

                // ایجاد پوشه‌ی اصلی اگر وجود ندارد
                if (!Directory.Exists(baseDir))
                    Directory.CreateDirectory(baseDir);

                // حذف زیپ قبلی اگر وجود داشته باشد
                if (File.Exists(zipFilePath))
                    File.Delete(zipFilePath);

                ZipFile.CreateFromDirectory(sourceDirectory, zipFilePath, CompressionLevel.Optimal, false);
                return zipFilePath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null when the row is missing, has no Result, the JSON does not parse, or it has
        /// no licenseKey property; database errors also give null.
        /// </summary>
        private static string GetLicenseKeyFromJob(string jobId)
        {
            try
            {
                using (var context = new ApplicationDbContext())
                {
                    var job = context.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null && !string.IsNullOrEmpty(job.Result))
                    {
                        try
                        {
                            dynamic parsedResult = JsonConvert.DeserializeObject<object>(job.Result);
                            return parsedResult?.licenseKey;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Does nothing if the row is absent, and save errors are swallowed. A null result leaves
        /// the stored Result unchanged.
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
                        if (result != null) job.Result = result;
                        if (status == "Completed" || status == "Failed") job.CompletedAt = DateTime.Now;
                        context.SaveChanges();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// گزارش پیشرفت، بدون به‌روزرسانی DB
        /// </summary>
        private static void ReportProgressOnly(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            // A null sink is skipped and exceptions from the sink's handler are swallowed, so
            // progress reporting cannot fail the job.
            try
            {
                progress?.Report(new ProgressInfo(percentage, message, status));
            }
            catch { }
        }
    }
}
