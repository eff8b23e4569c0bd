/*
 * Runs one batch job that opens an ETABS model through its COM API, then repeatedly analyses and
 * designs it and enlarges concrete column sections whose PMM ratio is above a limit. After that it
 * saves the model, writes Word/PDF reports and zips the job folder. ProcessPMMRatioStatic drives
 * the job: it resets the static state, opens the model, runs ProcessPMMRatioOptimization, and
 * records progress in the Jobs table and an optional IProgress. Each iteration exports the column
 * design summary to CSV and collects the unique names whose ratio exceeds the limit. It moves each
 * of those columns to the next larger section from the model's own section list, then walks down
 * the stories so no lower column stays smaller than the one above it. Per-column width/depth caps
 * limit the candidates, and the upgraded and capped-and-locked lists feed the report. All working
 * data sits in static fields, so every call shares one set of values and resets them at its start.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ETABSv1;
using ETABS.Models;
using ETABS.Core.Services;
using ETABS.Core.Interfaces;
using Newtonsoft.Json;

namespace ETABS.Controller
{
    public class PMMRatioWorker
    {
        /// <summary>
        /// Replaced from the job parameters on every run; the configured value is also what the
        /// result and report show as the iteration count.
        /// </summary>
        private static int MAX_ITERATIONS = 3;
        /// <summary>
        /// DebugPrint appends Debug.log here, and GetAllColumnsSortedByStory writes
        /// AllFrameNames.txt here. Once the model opens, this is switched to the job's working
        /// directory, so messages logged before that point go to this default folder instead of
        /// into the job's ZIP.
        /// </summary>
        private static string tempDrivePath = @"C:\ETABS-Project\API\App_Data\Uploads\pmmratio";
        /// <summary>
        /// Set after an iteration applies at least one upgrade. PerformPMMRatioDesignOptimization
        /// reruns analysis and design only on the first iteration or when this is set.
        /// </summary>
        private static bool modelModified = false;
        /// <summary>
        /// A column is flagged only when its ratio is strictly greater than this value: with a
        /// limit of 1.0, a ratio of 1.0 passes and 1.01 is flagged.
        /// </summary>
        private static double _pmmRatioLimit = 1.0;
        /// <summary>
        /// Rows of the most recent design-table export. FindLowerColumn uses them to pair columns
        /// by label across stories, and MapProblematicToRows uses them to build report rows. It
        /// stays null until the first export has been parsed.
        /// </summary>
        private static List<CSVRowData> cachedCSVData = null;
        private static ImprovedSectionInfoExtractor _sectionExtractor = null;
        private static ILogger _logger = null;
        /// <summary>
        /// Story name to rank, where rank 1 is the highest story. It is rebuilt after every export,
        /// and FindLowerColumnFromCSV reads rank + 1 as "the story directly below".
        /// </summary>
        private static Dictionary<string, int> storyOrderMapping = null;

        // حد سقفِ ابعادی ستون‌ها (سانتی‌متر) از فیلد ColumnDimensionCaps
        private static Dictionary<string, double[]> _columnDimCapsCm = null;

        // نام ستون‌هایی که واقعاً ارتقا یافته‌اند + جزئیات (برای گزارش شفاف)
        private static HashSet<string> _upgradedNames = null;
        /// <summary>
        /// Gets one entry for every successful SetSection. A column changed in two iterations
        /// appears twice here but only once in _upgradedNames, which supplies the upgraded-column
        /// count.
        /// </summary>
        private static List<UpgradedColumnInfo> _upgradedDetails = null;
        /// <summary>
        /// Set at the start of each upgrade pass so the nested upgrade helpers can stamp their
        /// UpgradedColumnInfo entries without taking an extra parameter.
        /// </summary>
        private static int _currentIteration = 0;

        // ستون‌های مشکل‌دار نهایی برای گزارش (اولاً)
        private static List<CSVRowData> _finalProblematic = null;

        // ستون‌های «محدود به سقف + قفل‌شده» (Capped & Locked) — جداگانه (ثانیاً)
        private static List<CSVRowData> _cappedLockedProblematic = null;

        /// <summary>
        /// Convenience overload: uses the default upload folder and reports no progress beyond the
        /// Jobs table.
        /// </summary>
        public static void ProcessPMMRatioStatic(string jobId, string filePath, string parametersJson)
        {
            ProcessPMMRatioStatic(jobId, filePath, parametersJson, null, null);
        }

        /// <summary>
        /// Never lets an exception escape. Any failure in opening, optimising, saving or zipping is
        /// caught and written to the job as Failed with the message. The finally block releases the
        /// COM objects and closes ETABS on both success and failure.
        /// </summary>
        public static void ProcessPMMRatioStatic(string jobId, string filePath, string parametersJson,
                                                 string customBaseDirectory, IProgress<ProgressInfo> progress)
        {
            cOAPI myAPIHelper = null;
            cSapModel mySapModel = null;

            try
            {
                UpdateJobStatus(jobId, "Processing", 5, "در حال شروع...");
                ReportProgressOnly(progress, 5, "در حال شروع...", "Processing");

                // The values read here replace the static limit, iteration count and caps for the
                // whole run, because the helper methods read those fields rather than this object.
                var PMMRatioParameters = JsonConvert.DeserializeObject<PMMRatioParameters>(parametersJson);
                MAX_ITERATIONS = PMMRatioParameters.MaxIterations;
                _pmmRatioLimit = PMMRatioParameters.PMMRatioLimit;
                _columnDimCapsCm = ParseColumnDimCaps(PMMRatioParameters.ColumnDimensionCaps);
                // Fresh collections are created before any ETABS work starts, so a failed or
                // earlier job cannot leave names or rows in this job's report.
                _upgradedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _upgradedDetails = new List<UpgradedColumnInfo>();
                _finalProblematic = new List<CSVRowData>();
                _cappedLockedProblematic = new List<CSVRowData>();

                // Caches from a previous call are cleared. FindLowerColumn falls back to
                // label/story-number matching until the first export of this run fills them again.
                cachedCSVData = null;
                storyOrderMapping = null;
                modelModified = false;

                // With no custom base directory the job folder goes under the same default folder
                // that tempDrivePath starts with.
                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) ? customBaseDirectory :
                                       @"C:\ETABS-Project\API\App_Data\Uploads\pmmratio";

                UpdateJobStatus(jobId, "Processing", 10, "در حال باز کردن ETABS...");
                ReportProgressOnly(progress, 10, "در حال باز کردن ETABS...", "Processing");

                var helper = new Helper();
                // The API object is created from the resolved installation path and started before
                // SapModel is read; everything after this talks to that running instance.
                myAPIHelper = helper.CreateObject(ETABS.Core.Services.EtabsPath.Resolve());

                UpdateJobStatus(jobId, "Processing", 15, "در حال بارگذاری فایل...");
                EtabsLaunch.Start(myAPIHelper);
                mySapModel = myAPIHelper.SapModel;

                // OpenFile returns 0 on success. Any other code is turned into an exception, which
                // ends up as a Failed job status.
                int ret = mySapModel.File.OpenFile(filePath);
                if (ret != 0)
                {
                    throw new Exception($"خطا در باز کردن فایل ETABS! کد خطا: {ret}");
                }

                // Each job gets its own folder named by jobId. CreateDirectory does nothing if the
                // folder already exists, and all intermediate logs, CSV exports, reports and the
                // saved model are written here.
                string workingDirectory = Path.Combine(baseDirectory, jobId);
                Directory.CreateDirectory(workingDirectory);
                tempDrivePath = workingDirectory;

                UpdateJobStatus(jobId, "Processing", 20, "در حال بهینه‌سازی ستون‌ها...");
                ReportProgressOnly(progress, 20, "در حال بهینه‌سازی ستون‌ها...", "Processing");

                // Only the optimisation loop is timed; opening, saving, reporting and zipping are
                // excluded, and the result is in minutes.
                var startTime = DateTime.Now;
                ProcessPMMRatioOptimization(mySapModel, workingDirectory);
                var endTime = DateTime.Now;
                double timeRequired = (endTime - startTime).TotalMinutes;

                UpdateJobStatus(jobId, "Processing", 80, "در حال ذخیره فایل...");
                ReportProgressOnly(progress, 80, "در حال ذخیره فایل...", "Processing");

                // The modified model is saved under its original file name inside the working
                // directory, so it ends up in the ZIP together with the logs.
                string savePath = Path.Combine(workingDirectory, Path.GetFileName(filePath));
                mySapModel.File.Save(savePath);

                UpdateJobStatus(jobId, "Processing", 90, "در حال ایجاد ZIP...");
                ReportProgressOnly(progress, 90, "در حال ایجاد ZIP...", "Processing");

                // گزارش‌گیری Word/PDF با همان ساختار سایر ماژول‌های بهینه‌سازی
                ETABS.Reporting.ReportPaths reportPaths = null;
                // Report generation has its own try block, so a reporting failure does not fail
                // the job. The error message is kept in WordError, and the report paths in the
                // result stay null.
                try
                {
                    // The counts come from the static lists filled during optimisation: final
                    // problematic rows, and distinct upgraded names rather than the number of
                    // upgrade entries.
                    var rptResult = new PMMRatioResult
                    {
                        Success = true,
                        Message = "بهینه‌سازی PMM با موفقیت انجام شد",
                        TotalIterations = MAX_ITERATIONS,
                        TotalProblematicColumns = _finalProblematic != null ? _finalProblematic.Count : 0,
                        TotalUpgradedColumns = _upgradedNames != null ? _upgradedNames.Count : 0,
                        UpgradedColumnsDetail = _upgradedDetails
                    };
                    var rptParams = new PMMRatioParameters
                    {
                        PMMRatioLimit = _pmmRatioLimit,
                        MaxIterations = MAX_ITERATIONS,
                        ColumnDimensionCaps = PMMRatioParameters.ColumnDimensionCaps
                    };
                    // The template gets the final problematic rows, the capped-and-locked subset
                    // and every upgrade entry, so these lists must be complete before this point.
                    var model = ETABS.Reporting.ReportTemplates.PMMRatioReportTemplate.Build(
                        rptResult, rptParams, _finalProblematic,
                        Path.GetFileNameWithoutExtension(filePath),
                        Path.GetFileName(filePath), _cappedLockedProblematic,
                        _upgradedDetails);
                    var router = new ETABS.Reporting.ReportRouter();
                    reportPaths = router.GenerateAll(model, workingDirectory);
                }
                catch (Exception reportEx)
                {
                    reportPaths = new ETABS.Reporting.ReportPaths { WordError = reportEx.Message };
                }

                // Zipped after the reports so the Word and PDF files are included. Without a
                // custom base directory the ZIP goes to a separate output folder; with one, it
                // sits beside the job folder rather than inside it.
                string zipPath = CreateZipFile(workingDirectory, jobId, customBaseDirectory);

                // Serialised into the job's Result column. licenseKey is read from the Result
                // stored before this call and is carried into the new JSON, because the overwrite
                // below would otherwise drop it.
                var result = new
                {
                    licenseKey = GetLicenseKeyFromJob(jobId),
                    success = true,
                    message = "بهینه‌سازی با موفقیت انجام شد",
                    totalIterations = MAX_ITERATIONS,
                    totalProblematicColumns = _finalProblematic != null ? _finalProblematic.Count : 0,
                    totalUpgradedColumns = _upgradedNames != null ? _upgradedNames.Count : 0,
                    resultsDirectory = workingDirectory,
                    reportWordPath = reportPaths != null ? reportPaths.WordPath : null,
                    reportPdfPath = reportPaths != null ? reportPaths.PdfPath : null,
                    timeRequired = timeRequired,
                    zipFullPath = zipPath,
                    workingDirectory = workingDirectory,
                    completedAt = DateTime.Now
                };

                UpdateJobStatus(jobId, "Completed", 100, "بهینه‌سازی با موفقیت انجام شد",
                              JsonConvert.SerializeObject(result));
                ReportProgressOnly(progress, 100, "بهینه‌سازی با موفقیت انجام شد", "Completed");
            }
            catch (Exception ex)
            {
                // The failure result keeps only the message, with details set to null. The job
                // still gets CompletedAt, because UpdateJobStatus treats Failed as a final status.
                UpdateJobStatus(jobId, "Failed", 0, $"خطا: {ex.Message}",
                    JsonConvert.SerializeObject(new { error = ex.Message, details = (string)null }));
                ReportProgressOnly(progress, 0, $"خطا: {ex.Message}", "Failed");
            }
            finally
            {
                // Each release sits in its own try, so an error releasing SapModel still lets
                // ETABS be closed.
                try
                {
                    if (mySapModel != null)
                    {
                        Marshal.ReleaseComObject(mySapModel);
                        mySapModel = null;
                    }
                }
                catch (Exception ex)
                {
                    DebugPrint($"خطا در بستن SapModel: {ex.Message}");
                }

                try
                {
                    if (myAPIHelper != null)
                    {
                        // The false argument closes ETABS without saving on exit; the modified
                        // copy was already saved explicitly above.
                        myAPIHelper.ApplicationExit(false);
                        Marshal.ReleaseComObject(myAPIHelper);
                        myAPIHelper = null;
                    }
                }
                catch (Exception ex)
                {
                    DebugPrint($"خطا در بستن ETABS: {ex.Message}");
                }

                // Collecting and waiting for finalizers lets the released COM wrappers finish, so
                // the ETABS process is not kept alive by pending finalizers.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Order matters: unlock, read frames, read and sort sections, log validation, then run the
        /// iterative optimisation. Any error is rethrown with only its message. The finally block
        /// re-locks the model before the caller saves it, on both success and failure.
        /// </summary>
        private static void ProcessPMMRatioOptimization(cSapModel SapModel, string workingDirectory)
        {
            try
            {
                UnlockModel(SapModel);

                // Includes every frame object whose section can be read; beams are not filtered
                // out here. Only columns named in the design table are later upgraded.
                var allColumns = GetAllColumnsSortedByStory(SapModel);
                SaveToFile(workingDirectory, "AllColumns.txt", "همه ستون‌های ETABS:\n" + FormatColumnsList(allColumns));

                if (allColumns.Count == 0)
                {
                    throw new Exception("هیچ ستونی پیدا نشد!");
                }

                // Filled with every frame property except names treated as beams, then sorted
                // ascending by CompareSections; later searches depend on that ascending order.
                var availableSections = new List<ColumnSectionData>();
                LoadExistingColumnSections(SapModel, availableSections);
                SaveToFile(workingDirectory, "AvailableSections.txt", "مقاطع موجود:\n" + FormatSectionsList(availableSections));

                if (availableSections.Count == 0)
                {
                    throw new Exception("هیچ مقطع ستونی پیدا نشد!");
                }

                // Only writes SectionValidation.txt and the debug log; no section is removed from
                // the list.
                ValidateAvailableSections(SapModel, availableSections, workingDirectory);
                PerformPMMRatioDesignOptimization(SapModel, allColumns, availableSections, workingDirectory);
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در پردازش بهینه‌سازی: {ex.Message}");
            }
            finally
            {
                LockModel(SapModel);
            }
        }

        /// <summary>
        /// Failures are logged, not thrown. ETABS locks a model once it has been analysed, so this
        /// is called again before each analysis and each upgrade pass that changes sections.
        /// </summary>
        private static void UnlockModel(cSapModel SapModel)
        {
            try
            {
                int ret = SapModel.SetModelIsLocked(false);
                if (ret != 0)
                {
                    DebugPrint($"⚠️ هشدار: باز کردن قفل مدل با مشکل مواجه شد، اما ادامه می‌دهیم");
                }
                else
                {
                    DebugPrint("✅ قفل مدل باز شد");
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"⚠️ خطا در باز کردن قفل مدل: {ex.Message}");
            }
        }

        /// <summary>
        /// Only a successful lock is logged; a non-zero return code is ignored.
        /// </summary>
        private static void LockModel(cSapModel SapModel)
        {
            try
            {
                int ret = SapModel.SetModelIsLocked(true);
                if (ret == 0)
                {
                    DebugPrint("✅ قفل مدل فعال شد");
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"⚠️ خطا در قفل کردن مدل: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns frames ordered from highest StoryNumber to lowest. Frames whose GetSection call
        /// fails are skipped. An exception part-way returns the frames gathered so far, unsorted if
        /// it happened before the sort.
        /// </summary>
        private static List<ColumnInfoData> GetAllColumnsSortedByStory(cSapModel SapModel)
        {
            var columns = new List<ColumnInfoData>();

            try
            {
                int count = 0;
                string[] names = null;
                int ret = SapModel.FrameObj.GetNameList(ref count, ref names);

                // Writes the raw name list before any filtering, into tempDrivePath, which by this
                // point is the job folder.
                SaveToFile(tempDrivePath, "AllFrameNames.txt",
                  $"تعداد المان‌های قابی: {count}\n\nاسامی:\n{string.Join("\n", names ?? new string[0])}");

                if (ret == 0 && names != null)
                {
                    foreach (string name in names)
                    {
                        string sectionName = "";
                        string sectionAutoGenerate = "";
                        int sectionRet = SapModel.FrameObj.GetSection(name, ref sectionName, ref sectionAutoGenerate);

                        if (sectionRet == 0)
                        {
                            string label = "";
                            string story = "";
                            SapModel.FrameObj.GetLabelFromName(name, ref label, ref story);

                            // StoryNumber is only a number derived from the story name.
                            // FindLowerColumnOldMethod uses it when CSV-based story ranking is not
                            // available.
                            int storyNumber = ExtractStoryNumber(story);

                            columns.Add(new ColumnInfoData
                            {
                                Name = name,
                                Section = sectionName,
                                Story = story,
                                StoryNumber = storyNumber,
                                Label = label
                            });
                        }
                    }

                    // List.Sort is not stable, so frames on the same story can come out in any
                    // order relative to each other.
                    columns.Sort((a, b) => b.StoryNumber.CompareTo(a.StoryNumber));
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در دریافت ستون‌ها: {ex.Message}");
            }

            DebugPrint($"تعداد {columns.Count} ستون بارگذاری و مرتب شد");
            return columns;
        }

        /// <summary>
        /// Joins every digit in the name, in order, into one number. "Story12" gives 12, and
        /// "L2-Story3" gives 23. A name with no digits, or with a digit string too long for int,
        /// gives 0, which FindLowerColumnOldMethod treats as a base story.
        /// </summary>
        private static int ExtractStoryNumber(string storyName)
        {
            try
            {
                if (string.IsNullOrEmpty(storyName))
                    return 0;

                string numbers = "";
                foreach (char c in storyName)
                {
                    if (char.IsDigit(c))
                        numbers += c;
                }

                if (numbers.Length > 0 && int.TryParse(numbers, out int num))
                    return num;

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Loads every frame property name from ETABS, skips names IsBeamSection rejects, and reads
        /// dimensions and rebar for the rest. Names are trimmed here, and later lookups compare
        /// against the trimmed names.
        /// </summary>
        private static void LoadExistingColumnSections(cSapModel SapModel, List<ColumnSectionData> columnSections)
        {
            try
            {
                int count = 0;
                string[] names = null;
                int ret = SapModel.PropFrame.GetNameList(ref count, ref names);

                if (ret == 0 && count > 0 && names != null)
                {
                    foreach (string sectionName in names)
                    {
                        if (!string.IsNullOrEmpty(sectionName))
                        {
                            var sectionNameTrimmed = sectionName.Trim();

                            if (IsBeamSection(sectionNameTrimmed))
                            {
                                DebugPrint($"⚠️ سکشن تیر نادیده گرفته شد: {sectionNameTrimmed}");
                                continue;
                            }

                            var sectionData = GetSectionProperties(SapModel, sectionNameTrimmed);
                            if (sectionData != null)
                            {
                                columnSections.Add(sectionData);
                            }
                        }
                    }
                }

                // Sorted ascending: by area, then by bar size × bar count, then by name.
                // FindNextLargerSection and FindAppropriateSectionForLowerColumn scan this order
                // from the small end.
                columnSections.Sort(CompareSections);

                DebugPrint($"تعداد {columnSections.Count} مقطع ستون بارگذاری شد.");
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در بارگذاری مقاطع: {ex.Message}");
            }
        }

        /// <summary>
        /// Case-insensitive: any name beginning with B, or containing BEAM anywhere, is treated as
        /// a beam section. For example, "b40x60" and "C-BEAM1" are both excluded from every column
        /// search.
        /// </summary>
        private static bool IsBeamSection(string sectionName)
        {
            if (string.IsNullOrEmpty(sectionName)) return false;

            string upperName = sectionName.ToUpper().Trim();
            if (upperName.StartsWith("B")) return true;
            if (upperName.Contains("BEAM")) return true;

            return false;
        }

        /// <summary>
        /// Prefers the rectangle dimensions stored in ETABS. When the section is not rectangular,
        /// or the call throws, width and depth are parsed from the name instead. Rebar size and
        /// count always come from the name's digits.
        /// </summary>
        private static ColumnSectionData GetSectionProperties(cSapModel SapModel, string sectionName)
        {
            try
            {
                var sectionData = new ColumnSectionData { Name = sectionName };

                try
                {
                    string fileName = "", materialProp = "";
                    double depth = 0, width = 0;
                    int color = 0;
                    string notes = "", guid = "";

                    int ret = SapModel.PropFrame.GetRectangle(sectionName, ref fileName, ref materialProp,
                                                              ref depth, ref width, ref color, ref notes, ref guid);

                    if (ret == 0)
                    {
                        // The factor of 100 turns a value in metres into centimetres: 0.4 × 0.6
                        // becomes 40 × 60. Caps and the 0.05 tolerances are compared in these
                        // units.
                        sectionData.Depth = depth * 100;
                        sectionData.Width = width * 100;

                        DebugPrint($"سکشن {sectionName}: {width}x{depth} متر -> {sectionData.Width}x{sectionData.Depth} سانتی‌متر");
                    }
                    else
                    {
                        sectionData.Depth = ExtractDimensionFromName(sectionName, true);
                        sectionData.Width = ExtractDimensionFromName(sectionName, false);
                        DebugPrint($"استفاده از استخراج از نام برای {sectionName}: {sectionData.Width}x{sectionData.Depth}");
                    }
                }
                catch (Exception ex)
                {
                    DebugPrint($"خطا در دریافت مشخصات سکشن {sectionName}: {ex.Message}");
                    sectionData.Depth = ExtractDimensionFromName(sectionName, true);
                    sectionData.Width = ExtractDimensionFromName(sectionName, false);
                }

                sectionData.RebarSize = ExtractRebarSizeFromName(sectionName);
                sectionData.RebarCount = ExtractRebarCountFromName(sectionName);

                return sectionData;
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در دریافت اطلاعات سکشن {sectionName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Checks each loaded section against the live ETABS name list and writes the result to
        /// SectionValidation.txt. Nothing else reads the outcome.
        /// </summary>
        private static void ValidateAvailableSections(cSapModel SapModel, List<ColumnSectionData> availableSections, string workingDirectory)
        {
            var validationLog = new StringBuilder();
            validationLog.AppendLine("بررسی مقاطع موجود در ETABS:");

            int validCount = 0;
            foreach (var section in availableSections)
            {
                bool isValid = IsSectionValidInETABS(SapModel, section.Name);
                validationLog.AppendLine($"{section.Name} - {(isValid ? "معتبر" : "نامعتبر")}");
                if (isValid) validCount++;
            }

            validationLog.AppendLine($"\nتعداد مقاطع معتبر: {validCount} از {availableSections.Count}");
            SaveToFile(workingDirectory, "SectionValidation.txt", validationLog.ToString());

            DebugPrint($"تعداد {validCount} مقطع معتبر در ETABS شناسایی شد.");
        }

        /// <summary>
        /// Refetches the full property name list on every call. The first loop is an exact
        /// case-insensitive match after trimming, so names taken from LoadExistingColumnSections
        /// match there. The second loop strips spaces, hyphens and underscores and accepts an equal
        /// name or a substring match in either direction.
        /// </summary>
        private static bool IsSectionValidInETABS(cSapModel SapModel, string sectionName)
        {
            try
            {
                if (string.IsNullOrEmpty(sectionName))
                    return false;

                int count = 0;
                string[] names = null;
                int ret = SapModel.PropFrame.GetNameList(ref count, ref names);

                if (ret == 0 && names != null)
                {
                    string cleanSectionName = sectionName.Trim();
                    foreach (string name in names)
                    {
                        if (name.Trim().Equals(cleanSectionName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }

                    foreach (string name in names)
                    {
                        string normalizedName = name.Trim();
                        string normalizedSection = cleanSectionName;

                        normalizedName = normalizedName.Replace(" ", "").Replace("-", "").Replace("_", "");
                        normalizedSection = normalizedSection.Replace(" ", "").Replace("-", "").Replace("_", "");

                        if (normalizedName.Equals(normalizedSection, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                        // For example, "C40-40" and "C4040_16" normalise to "C4040" and "C404016",
                        // and the first is contained in the second, so a merely similar name also
                        // counts as present.
                        if (normalizedName.Contains(normalizedSection) || normalizedSection.Contains(normalizedName))
                        {
                            DebugPrint($"سکشن مشابه پیدا شد: {name} برای {cleanSectionName}");
                            return true;
                        }
                    }
                }

                DebugPrint($"سکشن {sectionName} در ETABS پیدا نشد. تعداد سکشن‌های موجود: {count}");
                return false;
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در بررسی سکشن {sectionName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Keeps only the digits, in order: "C40-50_16" gives "405016". Null or empty input gives
        /// "".
        /// </summary>
        private static string ExtractNumbers(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";

            var numbers = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsDigit(c))
                    numbers.Append(c);
            }

            return numbers.ToString();
        }

        /// <summary>
        /// Confirms the name exists in ETABS by exact trimmed comparison, then fills width and
        /// depth by parsing the name, not from the ETABS section data.
        /// </summary>
        private static bool TryGetSectionDimensions(cSapModel SapModel, string sectionName, ref double width, ref double depth)
        {
            try
            {
                int count = 0;
                string[] names = null;
                int ret = SapModel.PropFrame.GetNameList(ref count, ref names);

                if (ret == 0 && names != null)
                {
                    foreach (string name in names)
                    {
                        if (name.Trim().Equals(sectionName.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            width = ExtractDimensionFromName(sectionName, false);
                            depth = ExtractDimensionFromName(sectionName, true);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first pattern that matches wins, and group 1 becomes width and group 2 depth.
        /// "C4050" matches four consecutive digits and gives 40 × 50, while "C40x50" needs the
        /// second pattern and gives the same. Otherwise the first four digits of the digit string
        /// are split 2 + 2. Names with fewer than four digits fall through to the default of 50.
        /// </summary>
        private static double ExtractDimensionFromName(string sectionName, bool isDepth)
        {
            try
            {
                string[] patterns = { @"(\d{2})(\d{2})", @"(\d{2})x(\d{2})", @"B(\d+)x(\d+)" };

                foreach (var pattern in patterns)
                {
                    var match = Regex.Match(sectionName, pattern);
                    if (match.Success && match.Groups.Count >= 3)
                    {
                        if (double.TryParse(match.Groups[1].Value, out double val1) &&
                            double.TryParse(match.Groups[2].Value, out double val2))
                        {
                            return isDepth ? val2 : val1;
                        }
                    }
                }

                string numbers = ExtractNumbers(sectionName);
                if (numbers.Length >= 4)
                {
                    string part1 = numbers.Substring(0, 2);
                    string part2 = numbers.Substring(2, 2);

                    if (double.TryParse(part1, out double num1) && double.TryParse(part2, out double num2))
                    {
                        return isDepth ? num2 : num1;
                    }
                }

                return isDepth ? 50.0 : 50.0;
            }
            catch
            {
                return isDepth ? 50.0 : 50.0;
            }
        }

        /// <summary>
        /// Checks that the section exists and the frame can be read, then assigns the section to
        /// this single frame object; each outcome is written to the log.
        /// </summary>
        private static bool SetFrameSection(cSapModel SapModel, string frameName, string sectionName, StringBuilder log)
        {
            try
            {
                if (!IsSectionValidInETABS(SapModel, sectionName))
                {
                    log.AppendLine($"❌ سکشن {sectionName} در ETABS وجود ندارد");
                    return false;
                }

                string currentSection = "";
                string autoGenerate = "";
                int getRet = SapModel.FrameObj.GetSection(frameName, ref currentSection, ref autoGenerate);

                if (getRet != 0)
                {
                    log.AppendLine($"❌ فریم {frameName} پیدا نشد");
                    return false;
                }

                int ret = SapModel.FrameObj.SetSection(frameName, sectionName, eItemType.Objects, 0.0, 0.0);

                if (ret == 0)
                {
                    log.AppendLine($"✅ سکشن {sectionName} با موفقیت اعمال شد");
                    return true;
                }
                else
                {
                    log.AppendLine($"❌ خطا در اعمال سکشن. کد خطا: {ret}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"❌ خطا در SetFrameSection: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reads digits 5–6 of the name's digit string. For "C40501608", the digit string
        /// "40501608" gives bar size 16. With fewer than six digits the default 16 is used.
        /// </summary>
        private static int ExtractRebarSizeFromName(string sectionName)
        {
            try
            {
                string numbers = ExtractNumbers(sectionName);
                if (numbers.Length >= 6)
                {
                    string part = numbers.Substring(4, 2);
                    if (int.TryParse(part, out int rebarSize))
                        return rebarSize;
                }
                return 16;
            }
            catch
            {
                return 16;
            }
        }

        /// <summary>
        /// Reads digits 7–8 of the same digit string: "40501608" gives a bar count of 8. With fewer
        /// than eight digits the default 8 is used.
        /// </summary>
        private static int ExtractRebarCountFromName(string sectionName)
        {
            try
            {
                string numbers = ExtractNumbers(sectionName);
                if (numbers.Length >= 8)
                {
                    string part = numbers.Substring(6, 2);
                    if (int.TryParse(part, out int rebarCount))
                        return rebarCount;
                }
                return 8;
            }
            catch
            {
                return 8;
            }
        }

        /// <summary>
        /// Orders by area first, treating areas within 0.001 as equal, then by bar size × bar
        /// count, then by culture-sensitive name. For example, 40×40 with 16×8 (1600, 128) comes
        /// before 40×40 with 20×8 (1600, 160), which comes before 40×50 (2000).
        /// </summary>
        private static int CompareSections(ColumnSectionData a, ColumnSectionData b)
        {
            double aArea = a.Width * a.Depth;
            double bArea = b.Width * b.Depth;

            if (Math.Abs(aArea - bArea) < 0.001)
            {
                double aRebar = a.RebarSize * a.RebarCount;
                double bRebar = b.RebarSize * b.RebarCount;

                if (Math.Abs(aRebar - bRebar) < 0.001)
                {
                    return string.Compare(a.Name, b.Name);
                }
                else
                {
                    return aRebar.CompareTo(bRebar);
                }
            }
            else
            {
                return aArea.CompareTo(bArea);
            }
        }

        /// <summary>
        /// سقف‌های ابعادی ستون‌ها: هر ورودی «نام ستون : Width × Depth» (سانتی‌متر).
        /// </summary>
        private static Dictionary<string, double[]> ParseColumnDimCaps(string text)
        {
            // Entries are separated by comma, Arabic comma, semicolon or newline, and each is
            // "name:WxD" or "name=WxD". "C12: 40x60; C15 = -x50" gives C12 → [40, 60] and C15 →
            // [1000000, 50]. Entries without exactly one name and two sizes, or with a size that
            // does not parse or is not positive, are dropped silently, and a repeated name keeps
            // its last value.
            var map = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return map;
            var entries = text.Split(new[] { ',', '،', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                var parts = entry.Split(new[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2) continue;
                var name = parts[0].Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The multiplication sign and * are accepted as separators along with x and X.
                // Decimal points parse with the invariant culture, and a decimal comma cannot be
                // used because the comma already separates entries.
                var dims = parts[1].Split(new[] { 'x', 'X', '×', '*' });
                if (dims.Length != 2) continue;
                // اگر عدد وارد نشده (خالی، خط تیره، یا فقط فاصله)، بی‌کران تعبیر شود
                if (string.IsNullOrWhiteSpace(dims[0]) || dims[0].Trim().Trim('-').Length == 0) dims[0] = "1000000";
                if (string.IsNullOrWhiteSpace(dims[1]) || dims[1].Trim().Trim('-').Length == 0) dims[1] = "1000000";
                if (double.TryParse(dims[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double w)
                    && double.TryParse(dims[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double h)
                    && w > 0 && h > 0)
                {
                    map[name] = new[] { w, h };
                }
            }
            return map;
        }

        /// <summary>
        /// A column with no cap entry, or a null name, is never restricted. Otherwise each
        /// dimension may exceed its cap by up to 0.05: with a cap of 40 × 60, a 40.04 × 60
        /// candidate passes and 45 × 60 fails.
        /// </summary>
        private static bool WithinColumnCap(string columnUniqueName, double candidateWidthCm, double candidateDepthCm)
        {
            if (_columnDimCapsCm == null || string.IsNullOrEmpty(columnUniqueName)) return true;
            double[] caps;
            if (!_columnDimCapsCm.TryGetValue(columnUniqueName, out caps)) return true;
            return candidateWidthCm <= caps[0] + 0.05 && candidateDepthCm <= caps[1] + 0.05;
        }

        private static bool HasCap(string columnUniqueName)
        {
            return _columnDimCapsCm != null && !string.IsNullOrEmpty(columnUniqueName)
                && _columnDimCapsCm.ContainsKey(columnUniqueName);
        }

        /// <summary>
        /// Resolves the section's width and depth from the loaded list before testing them against
        /// the column's cap.
        /// </summary>
        private static bool SectionWithinCap(string columnUniqueName, string sectionName,
                                             List<ColumnSectionData> availableSections)
        {
            if (!HasCap(columnUniqueName)) return true; // ستون بدون سقف: همیشه مجاز
            var sec = FindSectionData(sectionName, availableSections);
            if (sec == null) return true; // سکشن ناشناس: مسدود نشود (محافظه‌کاری)
            return WithinColumnCap(columnUniqueName, sec.Width, sec.Depth);
        }

        /// <summary>
        /// For each name it takes the first cached CSV row with that unique name, which is the
        /// first station or combination in table order, not necessarily the worst ratio. Names
        /// missing from the cache get a row holding only the name. The cache at this point is the
        /// export from the same iteration.
        /// </summary>
        private static List<CSVRowData> MapProblematicToRows(List<string> problematicUniqueNames)
        {
            var rows = new List<CSVRowData>();
            if (problematicUniqueNames == null) return rows;
            foreach (var name in problematicUniqueNames)
            {
                CSVRowData row = null;
                if (cachedCSVData != null)
                    row = cachedCSVData.FirstOrDefault(r => r.UniqueName == name);
                if (row == null)
                    row = new CSVRowData { UniqueName = name };
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// A final problematic column is listed here only when it has a cap, the capped search
        /// finds nothing larger than its current section, and an uncapped search would find one.
        /// For example, a 40×40 column capped at 40×40 with a 40×50 section available is listed.
        /// Sections are read from the in-memory column data, so upgrades made during the run are
        /// taken into account.
        /// </summary>
        private static void BuildCappedLockedList(List<ColumnInfoData> allColumns,
                                                  List<ColumnSectionData> availableSections)
        {
            _cappedLockedProblematic = new List<CSVRowData>();
            if (_finalProblematic == null || _finalProblematic.Count == 0) return;
            foreach (var row in _finalProblematic)
            {
                if (row == null || string.IsNullOrEmpty(row.UniqueName)) continue;
                if (!HasCap(row.UniqueName)) continue; // فقط ستون‌های دارای سقف
                var col = allColumns.FirstOrDefault(c => c.Name == row.UniqueName);
                if (col == null) continue;
                var nextAnyCap = FindNextLargerSection(col.Section, availableSections, col.Name);
                var nextUncapped = FindNextLargerSection(col.Section, availableSections, null);
                bool blockedByCap = string.IsNullOrEmpty(nextAnyCap) || nextAnyCap == col.Section;
                bool existsLargerUncapped = !string.IsNullOrEmpty(nextUncapped) && nextUncapped != col.Section;
                if (blockedByCap && existsLargerUncapped)
                    _cappedLockedProblematic.Add(row);
            }
        }

        /// <summary>
        /// Each iteration analyses (on the first pass, or once any upgrade has been applied),
        /// exports the design table, and upgrades the columns over the limit. The loop stops when
        /// nothing is over the limit, when nothing could be upgraded, or at MaxIterations. A
        /// MaxIterations of 0 skips analysis entirely and leaves the problematic list empty.
        /// </summary>
        private static void PerformPMMRatioDesignOptimization(cSapModel SapModel, List<ColumnInfoData> allColumns, List<ColumnSectionData> availableSections, string workingDirectory)
        {
            modelModified = false;

            DebugPrint($"شروع بهینه‌سازی PMM Ratio با {MAX_ITERATIONS} مرحله");

            for (int iteration = 1; iteration <= MAX_ITERATIONS; iteration++)
            {
                DebugPrint($"شروع مرحله {iteration} از {MAX_ITERATIONS} بهینه‌سازی ستون‌ها...");

                // modelModified is not reset between iterations, so after the first upgrade every
                // later iteration reruns analysis and design.
                if (modelModified || iteration == 1)
                {
                    RunAnalysisAndDesign(SapModel);
                }

                var problematicColumns = ExportAndAnalyzePMMRatioResults(SapModel, iteration, workingDirectory);

                if (problematicColumns.Count > 0)
                {
                    // _finalProblematic holds the rows found at the start of the last iteration
                    // that ran. Upgrades applied in the final iteration change the model but are
                    // not re-checked by another design run.
                    _finalProblematic = MapProblematicToRows(problematicColumns);
                    SaveToFile(workingDirectory, $"ProblematicColumns_Iteration_{iteration}.txt",
                      $"ستون‌های مشکل‌دار (تعداد: {problematicColumns.Count}):\n{string.Join("\n", problematicColumns)}");

                    bool hasUpgrades = UpgradePMMRatioColumns(SapModel, problematicColumns, allColumns, availableSections, iteration, workingDirectory);

                    if (hasUpgrades)
                    {
                        modelModified = true;
                        DebugPrint($"تغییرات در مرحله {iteration} اعمال شد. آنالیز مجدد در مرحله بعدی انجام می‌شود.");
                    }

                    // On the last iteration the loop ends even after upgrades. For example, with
                    // MaxIterations 3 and upgrades in every pass, the design runs three times and
                    // the third pass's changes are saved without being re-checked.
                    if (iteration == MAX_ITERATIONS)
                    {
                        DebugPrint($"پس از {MAX_ITERATIONS} مرحله، {problematicColumns.Count} ستون مشکل‌دار باقی مانده است.");
                        break;
                    }

                    if (!hasUpgrades)
                    {
                        DebugPrint($"هیچ ستونی قابل ارتقا نیست. فرآیند متوقف شد.");
                        break;
                    }
                }
                else
                {
                    _finalProblematic = new List<CSVRowData>();
                    DebugPrint($"✅ همه ستون‌ها در مرحله {iteration} شرایط طراحی را رعایت می‌کنند.");
                    break;
                }
            }

            // محاسبهٔ فهرست «قفل‌شده» بر اساس همان‌های مشکل‌دار نهایی
            BuildCappedLockedList(allColumns, availableSections);
        }

        /// <summary>
        /// Selects every load case and combination for output, runs the analysis, then starts
        /// concrete design. Any non-zero return code becomes an exception that propagates up and
        /// fails the job.
        /// </summary>
        private static void RunAnalysisAndDesign(cSapModel SapModel)
        {
            try
            {
                DebugPrint("در حال اجرای آنالیز سازه...");
                UnlockModel(SapModel);

                // انتخاب همه حالات و ترکیب‌ها برای خروجی قبل از آنالیز
                ETABS.Core.Services.OutputSelectionHelper.SelectAllCasesAndCombosForOutput(SapModel);

                int ret = SapModel.Analyze.RunAnalysis();
                if (ret != 0)
                {
                    throw new Exception($"خطا در اجرای آنالیز. کد خطا: {ret}");
                }

                DebugPrint("آنالیز با موفقیت انجام شد. شروع طراحی...");

                ret = SapModel.DesignConcrete.StartDesign();
                if (ret != 0)
                {
                    throw new Exception($"خطا در اجرای طراحی. کد خطا: {ret}");
                }

                DebugPrint("طراحی با موفقیت انجام شد.");
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در اجرای آنالیز و طراحی: {ex.Message}");
            }
        }

        /// <summary>
        /// Exports the concrete column design summary table to a CSV with a timestamp in its name,
        /// so every export is a separate file in the job folder. The file is read three times: once
        /// to save a raw copy, once to find columns over the limit, and once to refresh the row
        /// cache and story ranking.
        /// </summary>
        private static List<string> ExportAndAnalyzePMMRatioResults(cSapModel SapModel, int iteration, string workingDirectory)
        {
            var problematicColumns = new List<string>();

            try
            {
                string[] fieldsKeysIncluded = null;
                int numberRecords = 0;
                string filePath = Path.Combine(workingDirectory, $"Column_Design_Iteration_{iteration}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");


                int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                  "Concrete Column Design Summary - ACI 318-14",
                  ref fieldsKeysIncluded,
                  "",
                  ref numberRecords,
                  filePath,
                  ","
                    );

                SaveToFile(workingDirectory, $"TableFields_Iteration_{iteration}.txt",
                  $"فیلدهای جدول: {string.Join(", ", fieldsKeysIncluded ?? new string[0])}\nکد بازگشت: {ret}");

                if (ret == 0 && File.Exists(filePath))
                {
                    var originalCsvContent = File.ReadAllText(filePath, Encoding.UTF8);
                    SaveToFile(workingDirectory, $"OriginalCSV_Iteration_{iteration}.txt", originalCsvContent);

                    // The problematic names are computed before the cache is refreshed. The cache
                    // assignment that follows feeds the lower-column lookups in the upgrade pass
                    // of this same iteration.
                    problematicColumns = AnalyzePMMRatios(filePath, iteration, workingDirectory);

                    cachedCSVData = ParseCSVData(filePath);
                    storyOrderMapping = CreateStoryOrderMapping(cachedCSVData);

                    DebugPrint($"تعداد ستون‌های مشکل‌دار شناسایی شده: {problematicColumns.Count}");
                }
                else
                {
                    DebugPrint("خطا در استخراج نتایج طراحی ستون‌ها");
                    throw new Exception($"خطا در استخراج نتایج طراحی ستون‌ها - کد: {ret}");
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در استخراج نتایج ستون‌ها: {ex.Message}");
                throw new Exception($"خطا در استخراج نتایج ستون‌ها: {ex.Message}");
            }

            // An empty list is what the caller reads as "every column passes"; a failed table
            // export or CSV read throws instead, and the job fails.
            return problematicColumns;
        }

        /// <summary>
        /// Ranks stories from the top down. Sort keys are: names containing PEN → 1, ROOF → 2,
        /// STORY followed by digits N → 100 − N, anything else → 1000, and empty → 9999. The keys
        /// are then replaced by consecutive ranks starting at 1. For example, Story3, Story2,
        /// Story1, Roof and Base get keys 97, 98, 99, 2 and 1000, which gives Roof 1, Story3 2,
        /// Story2 3, Story1 4, Base 5.
        /// </summary>
        private static Dictionary<string, int> CreateStoryOrderMapping(List<CSVRowData> allColumnData)
        {
            var storyOrder = new Dictionary<string, int>();

            try
            {
                if (allColumnData == null || !allColumnData.Any())
                    return storyOrder;

                var uniqueStories = allColumnData.Select(c => c.Story).Distinct().ToList();

                var storyMapping = new List<Tuple<string, int>>();

                foreach (var story in uniqueStories)
                {
                    if (string.IsNullOrEmpty(story))
                    {
                        storyMapping.Add(new Tuple<string, int>(story, 9999));
                        continue;
                    }

                    string storyUpper = story.ToUpper();
                    int sortOrder;

                    if (storyUpper.Contains("PEN") || storyUpper.Contains("PENTHOUSE"))
                    {
                        sortOrder = 1;
                    }
                    else if (storyUpper.Contains("ROOF"))
                    {
                        sortOrder = 2;
                    }
                    else if (storyUpper.Contains("STORY"))
                    {
                        // All digits in the name are joined before parsing, so "Story1A2" counts
                        // as 12. A number of 100 or more gives a key of 0 or less, which sorts
                        // that story above PEN and ROOF.
                        if (int.TryParse(ExtractNumbers(story), out int storyNum))
                        {
                            sortOrder = 100 - storyNum;
                        }
                        else
                        {
                            sortOrder = 1000;
                        }
                    }
                    else
                    {
                        sortOrder = 1000;
                    }

                    storyMapping.Add(new Tuple<string, int>(story, sortOrder));
                }

                // OrderBy is stable, so stories that share a key, such as several with key 1000,
                // keep the order in which they first appear in the CSV.
                var sortedStories = storyMapping.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();

                for (int i = 0; i < sortedStories.Count; i++)
                {
                    storyOrder[sortedStories[i]] = i + 1;

                    DebugPrint($"ترتیب طبقه {i + 1}: {sortedStories[i]}");
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در ایجاد ترتیب طبقات: {ex.Message}");
            }

            return storyOrder;
        }

        /// <summary>
        /// Finds this column's row, takes its story's rank, looks for the story ranked one lower,
        /// and returns the first row there with the same label. It returns null when the story is
        /// missing from the ranking, when there is no story below, or when that story has no row
        /// with this label. The caller then falls back to FindLowerColumnOldMethod.
        /// </summary>
        private static string FindLowerColumnFromCSV(string currentUniqueName, string currentStory, List<CSVRowData> allColumnData)
        {
            try
            {
                if (allColumnData == null || !allColumnData.Any())
                {
                    DebugPrint("داده‌های CSV موجود نیست");
                    return null;
                }

                var currentColumn = allColumnData.FirstOrDefault(c =>
                    c.UniqueName == currentUniqueName && c.Story == currentStory);

                if (currentColumn == null)
                {
                    DebugPrint($"ستون {currentUniqueName} در طبقه {currentStory} پیدا نشد");
                    return null;
                }

                string currentLabel = currentColumn.Label;

                DebugPrint($"جستجوی ستون زیرین برای: {currentUniqueName} (لیبل: {currentLabel}, طبقه: {currentStory})");

                if (storyOrderMapping == null || !storyOrderMapping.Any())
                {
                    storyOrderMapping = CreateStoryOrderMapping(allColumnData);
                }

                if (!storyOrderMapping.ContainsKey(currentStory))
                {
                    DebugPrint($"طبقه {currentStory} در مپینگ ترتیب یافت نشد");
                    return null;
                }

                int currentStoryOrder = storyOrderMapping[currentStory];

                string lowerStory = null;
                foreach (var kvp in storyOrderMapping)
                {
                    if (kvp.Value == currentStoryOrder + 1)
                    {
                        lowerStory = kvp.Key;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(lowerStory))
                {
                    DebugPrint($"ستون {currentUniqueName} در پایین‌ترین طبقه است");
                    return null;
                }

                DebugPrint($"طبقه زیرین برای {currentStory}: {lowerStory}");

                var lowerColumn = allColumnData.FirstOrDefault(c =>
                    c.Story == lowerStory && c.Label == currentLabel);

                if (lowerColumn != null)
                {
                    DebugPrint($"ستون زیرین پیدا شد: {lowerColumn.UniqueName} (لیبل: {lowerColumn.Label}, طبقه: {lowerColumn.Story})");
                    return lowerColumn.UniqueName;
                }
                else
                {
                    DebugPrint($"ستون زیرین با لیبل {currentLabel} در طبقه {lowerStory} پیدا نشد");
                    return null;
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در پیدا کردن ستون زیرین برای {currentUniqueName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Locates columns by header text, trims quotes and spaces from each field, and keeps every
        /// non-empty row long enough to hold the story, label and unique-name fields. The table has
        /// one row per station or combination, so a column appears many times. If a ratio fails to
        /// parse, PMMRatio is left at its default.
        /// </summary>
        private static List<CSVRowData> ParseCSVData(string csvFilePath)
        {
            var columnData = new List<CSVRowData>();

            try
            {
                var lines = File.ReadAllLines(csvFilePath);
                if (lines.Length < 2) return columnData;

                var headers = lines[0].Split(',');

                int storyIndex = -1;
                int labelIndex = -1;
                int uniqueNameIndex = -1;
                int designSectIndex = -1;
                int pmmRatioIndex = -1;
                int stationIndex = -1;

                for (int i = 0; i < headers.Length; i++)
                {
                    // The checks form an else-if chain, so each header fills at most one role,
                    // with STORY checked first. A later header that matches the same role replaces
                    // the earlier index, so the last matching header wins.
                    string header = headers[i].ToUpper().Trim(new[] { '"', ' ' });

                    if (header.Contains("STORY"))
                        storyIndex = i;
                    else if (header.Contains("LABEL"))
                        labelIndex = i;
                    else if (header.Contains("UNIQUENAME"))
                        uniqueNameIndex = i;
                    else if (header.Contains("DESIGNSECT"))
                        designSectIndex = i;
                    else if (header.Contains("PMMRATIO") || header.Contains("RATIO"))
                        pmmRatioIndex = i;
                    else if (header.Contains("STATION"))
                        stationIndex = i;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrEmpty(lines[i])) continue;

                    var values = lines[i].Split(',');
                    if (values.Length > Math.Max(storyIndex, Math.Max(labelIndex, uniqueNameIndex)))
                    {
                        var rowData = new CSVRowData
                        {
                            Story = storyIndex >= 0 ? values[storyIndex].Trim(new[] { '"', ' ' }) : "",
                            Label = labelIndex >= 0 ? values[labelIndex].Trim(new[] { '"', ' ' }) : "",
                            UniqueName = uniqueNameIndex >= 0 ? values[uniqueNameIndex].Trim(new[] { '"', ' ' }) : "",
                            DesignSect = designSectIndex >= 0 ? values[designSectIndex].Trim(new[] { '"', ' ' }) : "",
                            Station = stationIndex >= 0 ? values[stationIndex].Trim(new[] { '"', ' ' }) : ""
                        };

                        if (pmmRatioIndex >= 0 && pmmRatioIndex < values.Length)
                        {
                            if (double.TryParse(values[pmmRatioIndex].Trim(new[] { '"', ' ' }), out double ratio))
                                rowData.PMMRatio = ratio;
                        }

                        columnData.Add(rowData);
                    }
                }

                DebugPrint($"تعداد {columnData.Count} ردیف از CSV بارگذاری شد");
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در تحلیل فایل CSV: {ex.Message}");
            }

            return columnData;
        }

        /// <summary>
        /// Collects each unique name with at least one row whose ratio is over the limit, in CSV
        /// order; that order becomes the upgrade order. If either the ratio or the name header is
        /// missing, it writes the log and returns an empty list, which the caller treats the same
        /// as every column passing.
        /// </summary>
        private static List<string> AnalyzePMMRatios(string csvFilePath, int iteration, string workingDirectory)
        {
            var problematicColumns = new List<string>();

            try
            {
                var lines = File.ReadAllLines(csvFilePath);
                if (lines.Length < 2) return problematicColumns;

                var headers = lines[0].Split(',');
                int ratioIndex = -1;
                int uniqueNameIndex = -1;

                StringBuilder analysisLog = new StringBuilder();
                analysisLog.AppendLine("تحلیل فایل CSV:");
                analysisLog.AppendLine($"تعداد خطوط: {lines.Length}");
                analysisLog.AppendLine($"هدرها: {string.Join(" | ", headers)}");

                for (int i = 0; i < headers.Length; i++)
                {
                    string header = headers[i].ToUpper().Trim(new[] { '"', ' ' });
                    analysisLog.AppendLine($"هدر {i}: '{header}'");

                    // RATIO is tested before NAME, and any later header containing NAME replaces
                    // the index. A table with several name-like headers therefore uses the last
                    // one.
                    if (header.Contains("PMMRATIO") || header.Contains("RATIO"))
                        ratioIndex = i;
                    else if (header.Contains("UNIQUENAME") || header.Contains("NAME"))
                        uniqueNameIndex = i;
                }

                analysisLog.AppendLine($"ایندکس UniqueName: {uniqueNameIndex}");
                analysisLog.AppendLine($"ایندکس PMMRatio: {ratioIndex}");

                if (ratioIndex == -1 || uniqueNameIndex == -1)
                {
                    analysisLog.AppendLine("❌ ایندکس‌ها پیدا نشدند");
                    SaveToFile(workingDirectory, $"AnalysisLog_Iteration_{iteration}.txt", analysisLog.ToString());
                    return problematicColumns;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrEmpty(lines[i])) continue;

                    var values = lines[i].Split(',');
                    if (values.Length > Math.Max(ratioIndex, uniqueNameIndex))
                    {
                        string uniqueName = values[uniqueNameIndex].Trim(new[] { '"', ' ' });
                        string ratioStr = values[ratioIndex].Trim(new[] { '"', ' ' });

                        if (double.TryParse(ratioStr, out double ratio))
                        {
                            analysisLog.AppendLine($"ردیف {i}: {uniqueName} = {ratio}");

                            // The comparison is strict: a ratio exactly at the limit is not
                            // flagged.
                            if (ratio > _pmmRatioLimit)
                            {
                                // The table has one row per column per station or combination, so
                                // each unique name is added once.
                                if (!problematicColumns.Contains(uniqueName))
                                    problematicColumns.Add(uniqueName);
                                analysisLog.AppendLine($"🚨 مشکل دار: {uniqueName} - Ratio: {ratio} (حد مجاز: {_pmmRatioLimit})");
                            }
                        }
                        else
                        {
                            analysisLog.AppendLine($"⚠️ خطا در تبدیل: {uniqueName} = '{ratioStr}'");
                        }
                    }
                }

                analysisLog.AppendLine($"تعداد ستون‌های مشکل‌دار: {problematicColumns.Count}");
                SaveToFile(workingDirectory, $"AnalysisLog_Iteration_{iteration}.txt", analysisLog.ToString());
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در تحلیل ستون‌ها: {ex.Message}");
            }

            return problematicColumns;
        }

        /// <summary>
        /// Unlocks the model, then tries each problematic column in its own try block, so one
        /// failure does not stop the rest. Returns true when at least one column got a direct
        /// upgrade. Upgrades of lower columns made during a refused attempt stay applied but do not
        /// set the flag. The per-iteration log is written to UpgradeLog_Iteration_N.txt.
        /// </summary>
        private static bool UpgradePMMRatioColumns(cSapModel SapModel, List<string> problematicColumns, List<ColumnInfoData> allColumns, List<ColumnSectionData> availableSections, int iteration, string workingDirectory)
        {
            bool hasUpgrades = false;

            _currentIteration = iteration;
            StringBuilder upgradeLog = new StringBuilder();
            upgradeLog.AppendLine($"لاگ ارتقاء ستون‌ها:");
            upgradeLog.AppendLine($"تعداد ستون‌های مشکل‌دار: {problematicColumns.Count}");

            try
            {
                DebugPrint($"در حال ارتقاء {problematicColumns.Count} ستون مشکل‌دار...");
                UnlockModel(SapModel);

                foreach (string columnName in problematicColumns)
                {
                    try
                    {
                        if (UpgradeSinglePMMRatioColumn(SapModel, columnName, allColumns, availableSections, upgradeLog))
                        {
                            hasUpgrades = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        upgradeLog.AppendLine($"❌ خطا در ارتقاء {columnName}: {ex.Message}");
                        DebugPrint($"خطا در ارتقاء ستون {columnName}: {ex.Message}");
                    }
                }

                upgradeLog.AppendLine($"نتیجه نهایی: {hasUpgrades} (ارتقا داده شد: {hasUpgrades})");
                SaveToFile(workingDirectory, $"UpgradeLog_Iteration_{iteration}.txt", upgradeLog.ToString());

                if (hasUpgrades)
                {
                    DebugPrint($"ارتقاء ستون‌ها با موفقیت انجام شد.");
                }
                else
                {
                    DebugPrint("هیچ ستونی ارتقا نیافت.");
                }
            }
            catch (Exception ex)
            {
                upgradeLog.AppendLine($"❌ خطای کلی: {ex.Message}");
                SaveToFile(workingDirectory, $"UpgradeLog_Iteration_{iteration}.txt", upgradeLog.ToString());
                DebugPrint($"خطا در ارتقاء ستون‌ها: {ex.Message}");
            }

            return hasUpgrades;
        }

        /// <summary>
        /// Uses the CSV label/story ranking when a cache exists and the lower unique name is also
        /// among the known frames. Otherwise it falls back to StoryNumber and label matching on the
        /// frame list.
        /// </summary>
        private static ColumnInfoData FindLowerColumn(ColumnInfoData currentColumn, List<ColumnInfoData> allColumns)
        {
            try
            {
                if (cachedCSVData != null && cachedCSVData.Count > 0)
                {
                    string lowerUniqueName = FindLowerColumnFromCSV(currentColumn.Name, currentColumn.Story, cachedCSVData);

                    if (!string.IsNullOrEmpty(lowerUniqueName))
                    {
                        var lowerColumn = allColumns.FirstOrDefault(c => c.Name == lowerUniqueName);
                        if (lowerColumn != null)
                        {
                            DebugPrint($"✅ ستون زیرین برای {currentColumn.Name}: {lowerColumn.Name} (طبقه {lowerColumn.Story})");
                            return lowerColumn;
                        }
                    }
                }

                DebugPrint($"استفاده از روش قدیمی برای پیدا کردن ستون زیرین {currentColumn.Name}");
                return FindLowerColumnOldMethod(currentColumn, allColumns);
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در FindLowerColumn: {ex.Message}");
                return FindLowerColumnOldMethod(currentColumn, allColumns);
            }
        }

        /// <summary>
        /// First picks the frame with the same label and the highest StoryNumber below the current
        /// one. With label C5 on stories 4, 3 and 1 and the current frame on story 4, it returns
        /// the story-3 frame. Without a label match, StoryNumber 1 or less counts as the base.
        /// Otherwise it takes the first frame on StoryNumber − 1 with the same base name.
        /// </summary>
        private static ColumnInfoData FindLowerColumnOldMethod(ColumnInfoData currentColumn, List<ColumnInfoData> allColumns)
        {
            if (currentColumn == null) return null;

            if (!string.IsNullOrEmpty(currentColumn.Label))
            {
                ColumnInfoData bestMatch = null;

                foreach (var col in allColumns)
                {
                    if (col == currentColumn) continue;

                    if (col.StoryNumber < currentColumn.StoryNumber &&
                        string.Equals(col.Label, currentColumn.Label, StringComparison.OrdinalIgnoreCase))
                    {
                        if (bestMatch == null || col.StoryNumber > bestMatch.StoryNumber)
                        {
                            bestMatch = col;
                        }
                    }
                }

                if (bestMatch != null)
                {
                    DebugPrint($"ستون زیرین (بر اساس Label) برای {currentColumn.Name}: {bestMatch.Name} (طبقه {bestMatch.Story})");
                    return bestMatch;
                }
            }

            if (currentColumn.StoryNumber <= 1)
            {
                DebugPrint($"ستون {currentColumn.Name} در طبقه {currentColumn.StoryNumber} - ستون پایه است");
                return null;
            }

            int targetStory = currentColumn.StoryNumber - 1;

            foreach (var col in allColumns)
            {
                if (col.StoryNumber == targetStory && IsSameColumnInLowerStory(currentColumn.Name, col.Name))
                {
                    DebugPrint($"ستون زیرین برای {currentColumn.Name}: {col.Name} (طبقه {col.StoryNumber})");
                    return col;
                }
            }

            DebugPrint($"ستون زیرین برای {currentColumn.Name} پیدا نشد");
            return null;
        }

        /// <summary>
        /// The steps are: find the frame, take the next larger section within the cap, make sure
        /// ETABS knows it (or substitute the closest valid one), check the column below (which may
        /// upgrade it), re-check the cap, assign, record, and cascade downward. Returns true only
        /// after SetSection succeeds for this column. A lower column upgraded during the hierarchy
        /// check stays changed even if this column is then refused.
        /// </summary>
        private static bool UpgradeSinglePMMRatioColumn(cSapModel SapModel, string columnName, List<ColumnInfoData> allColumns, List<ColumnSectionData> availableSections, StringBuilder log)
        {
            try
            {
                log.AppendLine($"\n--- پردازش ستون: {columnName} ---");

                var currentColumn = FindColumnInfo(columnName, allColumns);
                if (currentColumn == null)
                {
                    log.AppendLine($"❌ ستون در لیست پیدا نشد");
                    return false;
                }

                log.AppendLine($"ستون فعلی: سکشن={currentColumn.Section}, طبقه={currentColumn.Story}");

                string oldSection = currentColumn.Section;
                // Passing the column name applies its cap during the search. The later cap check
                // matters mainly for a substitute from FindClosestValidSection, which ignores
                // caps.
                string proposedSection = FindNextLargerSection(oldSection, availableSections, columnName);

                log.AppendLine($"سکشن جدید پیشنهادی: {proposedSection}");

                // FindNextLargerSection returns the current name when nothing qualifies or the
                // current section is unknown, so both cases stop the upgrade here.
                if (string.IsNullOrEmpty(proposedSection) || proposedSection == oldSection)
                {
                    log.AppendLine($"❌ ستون در حداکثر سایز است");
                    return false;
                }

                if (!IsSectionValidInETABS(SapModel, proposedSection))
                {
                    log.AppendLine($"❌ سکشن {proposedSection} در ETABS وجود ندارد");

                    string alternativeSection = FindClosestValidSection(SapModel, proposedSection, availableSections);
                    // The substitute is used only when it differs from both the old and the
                    // proposed section; otherwise this column is left unchanged.
                    if (alternativeSection != oldSection && alternativeSection != proposedSection)
                    {
                        log.AppendLine($"\U0001F525 سکشن جایگزین معتبر: {alternativeSection}");
                        proposedSection = alternativeSection;
                    }
                    else
                    {
                        return false;
                    }
                }

                var lowerColumn = FindLowerColumn(currentColumn, allColumns);
                log.AppendLine($"ستون زیرین: {(lowerColumn == null ? "ندارد" : lowerColumn.Name + " - " + lowerColumn.Section)}");

                if (CheckHierarchyConditions(SapModel, currentColumn, proposedSection, lowerColumn, availableSections, allColumns, log))
                {
                    // سقف ابعادی: اگر سکشنِ پیشنهادی از سقف ستون عبور کند، اصلاً اعمال نشود
                    if (!SectionWithinCap(columnName, proposedSection, availableSections))
                    {
                        log.AppendLine($"⛔ سقفِ ابعادیِ {columnName} مانع از اعمالِ {proposedSection} شد");
                        return false;
                    }
                    int ret = SapModel.FrameObj.SetSection(columnName, proposedSection, eItemType.Objects, 0.0, 0.0);

                    if (ret == 0)
                    {
                        log.AppendLine($"✅ ارتقاء موفق: {oldSection} -> {proposedSection}");

                        // Updating the in-memory frame data lets later lookups in this run see the
                        // new section without asking ETABS. This includes FindNextLargerSection in
                        // later iterations and BuildCappedLockedList.
                        currentColumn.Section = proposedSection;
                        if (_upgradedNames != null) _upgradedNames.Add(columnName);
                        if (_upgradedDetails != null)
                            _upgradedDetails.Add(new UpgradedColumnInfo
                            {
                                UniqueName = columnName,
                                Label = currentColumn.Label,
                                Story = currentColumn.Story,
                                OldSection = oldSection,
                                NewSection = proposedSection,
                                Iteration = _currentIteration,
                                Reason = "مستقیم"
                            });

                        log.AppendLine($"\n🔄 شروع بررسی و ارتقای تمام ستون‌های زیرین...");
                        // Runs after the direct upgrade so each frame below is compared against
                        // the new section, not the old one.
                        UpgradeAllLowerColumnsRecursively(SapModel, currentColumn, proposedSection, availableSections, allColumns, log);

                        return true;
                    }
                    else
                    {
                        log.AppendLine($"❌ خطا در SetSection: کد {ret}");
                        string debugInfo = GetFrameDebugInfo(SapModel, columnName);
                        log.AppendLine($"اطلاعات دیباگ: {debugInfo}");
                    }
                }
                else
                {
                    log.AppendLine($"❌ شرایط سلسله مراتب برقرار نیست");
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"❌ خطا: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Restricts the candidates to non-beam sections found in ETABS that are at least the
        /// target's width and depth, minus 0.05. It then picks the one closest in area, then in bar
        /// size, then in bar count. For a 40×50 target with 45×50 and 50×50 available, 45×50 wins.
        /// Caps are not considered. If the target is unknown, the smallest valid section is
        /// returned.
        /// </summary>
        private static string FindClosestValidSection(cSapModel SapModel, string targetSection, List<ColumnSectionData> availableSections)
        {
            try
            {
                // IsSectionValidInETABS refetches the whole name list for every section, so this
                // filter makes one ETABS call per loaded section.
                var validSections = availableSections
                    .Where(s => IsSectionValidInETABS(SapModel, s.Name) && !IsBeamSection(s.Name))
                    .ToList();

                if (validSections.Count == 0)
                    return targetSection;

                var targetData = FindSectionData(targetSection, availableSections);
                if (targetData == null)
                    return validSections[0].Name;

                var closest = validSections
                    .Where(s => s.Width >= targetData.Width - 0.05 && s.Depth >= targetData.Depth - 0.05)
                    .OrderBy(s => Math.Abs(s.Width * s.Depth - targetData.Width * targetData.Depth))
                    .ThenBy(s => Math.Abs(s.RebarSize - targetData.RebarSize))
                    .ThenBy(s => Math.Abs(s.RebarCount - targetData.RebarCount))
                    .FirstOrDefault();

                return closest?.Name ?? targetSection;
            }
            catch
            {
                return targetSection;
            }
        }

        /// <summary>
        /// Gathers the frame's current section, the GetSection return code and the story, so a
        /// failed SetSection can be logged with context.
        /// </summary>
        private static string GetFrameDebugInfo(cSapModel SapModel, string frameName)
        {
            try
            {
                string sectionName = "";
                string autoGenerate = "";
                int sectionRet = SapModel.FrameObj.GetSection(frameName, ref sectionName, ref autoGenerate);

                string label = "";
                string story = "";
                SapModel.FrameObj.GetLabelFromName(frameName, ref label, ref story);

                return $"سکشن فعلی: {sectionName}, وضعیت: {sectionRet}, طبقه: {story}";
            }
            catch (Exception ex)
            {
                return $"خطا در دریافت اطلاعات: {ex.Message}";
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the frame's unique name, as taken from the CSV.
        /// </summary>
        private static ColumnInfoData FindColumnInfo(string columnName, List<ColumnInfoData> allColumns)
        {
            foreach (var col in allColumns)
            {
                if (col.Name == columnName)
                    return col;
            }
            return null;
        }

        /// <summary>
        /// Scans sections from the smallest and returns the first non-beam section within the
        /// column's cap that has a larger area, or the same area with more rebar (bar size × bar
        /// count). Width and depth need not each grow: 30×70 (2100) follows 40×50 (2000). A null
        /// cap name means no cap. When nothing qualifies, or the current section is unknown, it
        /// returns the current name.
        /// </summary>
        private static string FindNextLargerSection(string currentSection, List<ColumnSectionData> availableSections, string columnUniqueNameForCap)
        {
            var currentData = FindSectionData(currentSection, availableSections);
            if (currentData == null) return currentSection;

            var candidates = new List<ColumnSectionData>(availableSections);
            candidates.Sort(CompareSections);

            double curArea = currentData.Width * currentData.Depth;
            double curRebar = currentData.RebarSize * currentData.RebarCount;
            foreach (var candidate in candidates)
            {
                if (IsBeamSection(candidate.Name)) { DebugPrint($"⚠️ سکشن تیر نادیده گرفته شد در FindNextLargerSection: {candidate.Name}"); continue; }
                if (!WithinColumnCap(columnUniqueNameForCap, candidate.Width, candidate.Depth)) continue; // سقف ابعادی (Width×Depth)
                double candidateArea = candidate.Width * candidate.Depth;
                double candidateRebar = candidate.RebarSize * candidate.RebarCount;
                bool areaIncreased = candidateArea > curArea;
                bool sameAreaMoreRebar = Math.Abs(candidateArea - curArea) < 0.001 && candidateRebar > curRebar;
                if (areaIncreased || sameAreaMoreRebar)
                {
                    return candidate.Name;
                }
            }
            return currentSection;
        }

        /// <summary>
        /// Two frames count as the same column stack when their base names are equal.
        /// </summary>
        private static bool IsSameColumnInLowerStory(string currentColumnName, string potentialLowerName)
        {
            string baseName1 = GetColumnBaseName(currentColumnName);
            string baseName2 = GetColumnBaseName(potentialLowerName);

            return baseName1 == baseName2;
        }

        /// <summary>
        /// Takes the text before the first underscore: "C12_3" gives "C12". Without an underscore
        /// it strips trailing digits: "COL105" gives "COL". A name made only of digits is returned
        /// unchanged.
        /// </summary>
        private static string GetColumnBaseName(string columnName)
        {
            string[] parts = columnName.Split('_');
            if (parts.Length > 1)
            {
                return parts[0];
            }

            for (int i = columnName.Length - 1; i >= 0; i--)
            {
                if (!char.IsDigit(columnName[i]))
                {
                    return columnName.Substring(0, i + 1);
                }
            }

            return columnName;
        }

        /// <summary>
        /// Passes when there is no column below, or when the proposed upper section fits within the
        /// lower one (width and depth within 0.05, bar size and bar count no larger). Otherwise it
        /// tries to upgrade the lower column, which in turn checks the column below that, so the
        /// recursion ends at the bottom of the stack or at the first failure. Unknown section data
        /// blocks the upgrade.
        /// </summary>
        private static bool CheckHierarchyConditions(cSapModel SapModel, ColumnInfoData currentColumn, string proposedSection, ColumnInfoData lowerColumn, List<ColumnSectionData> availableSections, List<ColumnInfoData> allColumns, StringBuilder log)
        {
            if (lowerColumn == null)
            {
                log.AppendLine($"✅ بدون ستون زیرین - ارتقا مجاز");
                return true;
            }

            try
            {
                var proposedSectionData = FindSectionData(proposedSection, availableSections);
                var lowerSectionData = FindSectionData(lowerColumn.Section, availableSections);

                if (proposedSectionData == null || lowerSectionData == null)
                {
                    log.AppendLine($"❌ اطلاعات سکشن پیدا نشد");
                    return false;
                }

                // For example, a proposed 45×50 over a lower 40×50 fails on width (45 > 40.05), so
                // the lower column must be upgraded before the upper one may change.
                bool widthCondition = proposedSectionData.Width <= lowerSectionData.Width + 0.05;
                bool depthCondition = proposedSectionData.Depth <= lowerSectionData.Depth + 0.05;
                bool dimsCondition = widthCondition && depthCondition;
                bool rebarSizeCondition = proposedSectionData.RebarSize <= lowerSectionData.RebarSize;
                bool rebarCountCondition = proposedSectionData.RebarCount <= lowerSectionData.RebarCount;

                log.AppendLine($"مقایسه ابعادی — بالایی: {proposedSectionData.Width}×{proposedSectionData.Depth} | " + $"پایینی: {lowerSectionData.Width}×{lowerSectionData.Depth}");
                log.AppendLine($"شرایط: عرض={widthCondition}, ارتفاع={depthCondition}, ابعاد={dimsCondition}, میلگرد={rebarSizeCondition}, تعداد={rebarCountCondition}");

                if (!dimsCondition || !rebarSizeCondition || !rebarCountCondition)
                {
                    log.AppendLine($"❌ نیاز به ارتقاء ستون زیرین: {lowerColumn.Name}");
                    return UpgradeLowerColumnWithHierarchy(SapModel, lowerColumn, proposedSectionData, availableSections, allColumns, log);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.AppendLine($"❌ خطا در بررسی شرایط: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Picks a lower section that can carry the upper one, checks the column beneath it
        /// recursively, applies the lower column's cap, then assigns the section. Returns false if
        /// no larger section fits, the check below fails, the cap blocks it, or SetSection returns
        /// non-zero.
        /// </summary>
        private static bool UpgradeLowerColumnWithHierarchy(cSapModel SapModel, ColumnInfoData lowerColumn, ColumnSectionData targetSectionData, List<ColumnSectionData> availableSections, List<ColumnInfoData> allColumns, StringBuilder log)
        {
            try
            {
                string lowerSection = lowerColumn.Section;
                // The candidate must be at least as wide and deep as the upper section (within
                // 0.05 cm) and match its rebar.
                string appropriateSection = FindAppropriateSectionForLowerColumn(lowerSection, targetSectionData, availableSections, lowerColumn.Name);

                if (string.IsNullOrEmpty(appropriateSection) || appropriateSection == lowerSection)
                {
                    log.AppendLine($"❌ ستون زیرین نمی‌تواند ارتقا یابد");
                    return false;
                }

                // The column beneath is checked and possibly upgraded before this lower column
                // changes, so the stack is adjusted from the bottom up.
                var lowerLowerColumn = FindLowerColumn(lowerColumn, allColumns);
                if (CheckHierarchyConditions(SapModel, lowerColumn, appropriateSection, lowerLowerColumn, availableSections, allColumns, log))
                {
                    // سقف ابعادی: همچنین برای ستون‌های زیرینِ اصلاح‌پذیر (فرزند) محدودیت عرض/عمق رعایت شود
                    if (!SectionWithinCap(lowerColumn.Name, appropriateSection, availableSections))
                    {
                        log.AppendLine($"⛔ سقفِ ابعادیِ ستونِ زیرین {lowerColumn.Name} مانع از اعمالِ {appropriateSection} شد");
                        return false;
                    }
                    int ret = SapModel.FrameObj.SetSection(lowerColumn.Name, appropriateSection, eItemType.Objects, 0.0, 0.0);

                    if (ret == 0)
                    {
                        log.AppendLine($"✅ ستون زیرین ارتقا یافت: {lowerSection} -> {appropriateSection}");
                        lowerColumn.Section = appropriateSection;
                        if (_upgradedNames != null) _upgradedNames.Add(lowerColumn.Name);
                        if (_upgradedDetails != null)
                            _upgradedDetails.Add(new UpgradedColumnInfo
                            {
                                UniqueName = lowerColumn.Name,
                                Label = lowerColumn.Label,
                                Story = lowerColumn.Story,
                                OldSection = lowerSection,
                                NewSection = appropriateSection,
                                Iteration = _currentIteration,
                                Reason = "زیرین"
                            });
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                log.AppendLine($"❌ خطا در ارتقاء ستون زیرین: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Despite the name, it is a loop that walks down the stack one frame at a time, up to 50
        /// levels. Each frame is compared with the section directly above it, whether newly
        /// upgraded or left unchanged. Unlike CheckHierarchyConditions, the comparison has no 0.05
        /// tolerance. The walk stops at the bottom, at the first cap block or SetSection failure,
        /// or when no suitable section exists.
        /// </summary>
        private static void UpgradeAllLowerColumnsRecursively(cSapModel SapModel, ColumnInfoData currentColumn, string newUpperSection, List<ColumnSectionData> availableSections, List<ColumnInfoData> allColumns, StringBuilder log)
        {
            try
            {
                var upperSectionData = FindSectionData(newUpperSection, availableSections);
                if (upperSectionData == null)
                {
                    log.AppendLine($"⚠️ Section Data برای {newUpperSection} پیدا نشد");
                    return;
                }

                var currentLower = FindLowerColumn(currentColumn, allColumns);
                var currentSectionData = upperSectionData;

                int maxDepth = 50;
                int depth = 0;

                while (currentLower != null && depth < maxDepth)
                {
                    depth++;
                    log.AppendLine($"\n🔍 بررسی ستون زیرین در عمق {depth}: {currentLower.Name} (طبقه {currentLower.Story})");

                    var lowerSectionData = FindSectionData(currentLower.Section, availableSections);
                    if (lowerSectionData == null)
                    {
                        log.AppendLine($"⚠️ Section Data برای ستون زیرین پیدا نشد");
                        break;
                    }

                    bool needsUpgrade = false;

                    // For example, after the upper column becomes 45×50 with 16×8 bars, a lower
                    // 40×50 with 16×8 bars is flagged for width alone.
                    if (lowerSectionData.Width < currentSectionData.Width || lowerSectionData.Depth < currentSectionData.Depth)
                    {
                        log.AppendLine($"⚠️ ابعاد ستون زیرین کوچکتر است: {lowerSectionData.Width}x{lowerSectionData.Depth} < {currentSectionData.Width}x{currentSectionData.Depth}");
                        needsUpgrade = true;
                    }

                    if (lowerSectionData.RebarSize < currentSectionData.RebarSize)
                    {
                        log.AppendLine($"⚠️ سایز میلگرد ستون زیرین کوچکتر است: {lowerSectionData.RebarSize} < {currentSectionData.RebarSize}");
                        needsUpgrade = true;
                    }

                    if (lowerSectionData.RebarCount < currentSectionData.RebarCount)
                    {
                        log.AppendLine($"⚠️ تعداد میلگرد ستون زیرین کمتر است: {lowerSectionData.RebarCount} < {currentSectionData.RebarCount}");
                        needsUpgrade = true;
                    }

                    if (needsUpgrade)
                    {
                        string appropriateSection = FindAppropriateSectionForLowerColumn(currentLower.Section, currentSectionData, availableSections, currentLower.Name);

                        if (!string.IsNullOrEmpty(appropriateSection) && appropriateSection != currentLower.Section)
                        {
                            // سقف ابعادی: اگر سکشنِ زیرینِ پیشنهادی از سقف فرزند عبور کند، اعمال نشود
                            if (!SectionWithinCap(currentLower.Name, appropriateSection, availableSections))
                            {
                                log.AppendLine($"⛔ سقفِ ابعادیِ ستونِ زیرین {currentLower.Name} مانع از اعمالِ {appropriateSection} شد");
                                break;
                            }
                            int ret = SapModel.FrameObj.SetSection(currentLower.Name, appropriateSection, eItemType.Objects, 0.0, 0.0);

                            if (ret == 0)
                            {
                                log.AppendLine($"✅ ستون زیرین ارتقا یافت: {currentLower.Section} -> {appropriateSection} (عمق {depth})");
                                // The entry is recorded before Section is overwritten, so
                                // OldSection holds the section the frame had before this step.
                                if (_upgradedDetails != null)
                                    _upgradedDetails.Add(new UpgradedColumnInfo
                                    {
                                        UniqueName = currentLower.Name,
                                        Label = currentLower.Label,
                                        Story = currentLower.Story,
                                        OldSection = currentLower.Section,
                                        NewSection = appropriateSection,
                                        Iteration = _currentIteration,
                                        Reason = "زیرین"
                                    });
                                currentLower.Section = appropriateSection;
                                if (_upgradedNames != null) _upgradedNames.Add(currentLower.Name);

                                // The next frame down is then compared against this frame's new
                                // section, so the requirement carries downward.
                                currentSectionData = FindSectionData(appropriateSection, availableSections);
                            }
                            else
                            {
                                log.AppendLine($"❌ خطا در ارتقای ستون زیرین: کد {ret}");
                                break;
                            }
                        }
                        else
                        {
                            log.AppendLine($"⚠️ Section مناسب برای ارتقا پیدا نشد");
                            break;
                        }
                    }
                    else
                    {
                        log.AppendLine($"✅ ستون زیرین شرایط Hierarchy را دارد - نیازی به ارتقا نیست");
                        // A lower column that already fits becomes the reference for the frames
                        // below it, even when it is larger than required.
                        currentSectionData = lowerSectionData;
                    }

                    currentLower = FindLowerColumn(currentLower, allColumns);
                }

                if (depth >= maxDepth)
                {
                    log.AppendLine($"⚠️ محدودیت عمق ({maxDepth}) رسیده شد");
                }
                else if (currentLower == null)
                {
                    log.AppendLine($"✅ به پایین‌ترین طبقه رسیدیم");
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"❌ خطا در UpgradeAllLowerColumnsRecursively: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first section, in ascending order and within the cap, whose area, width,
        /// depth (within 0.05 cm), bar size and bar count are all at least the target's. It returns
        /// currentSection when none qualifies or the current section is unknown, and callers treat
        /// that as "cannot upgrade".
        /// </summary>
        private static string FindAppropriateSectionForLowerColumn(string currentSection, ColumnSectionData targetSectionData, List<ColumnSectionData> availableSections, string columnUniqueNameForCap)
        {
            // An unknown current section returns unchanged, which the callers treat as "cannot
            // upgrade".
            var currentData = FindSectionData(currentSection, availableSections);
            if (currentData == null) return currentSection;

            var candidates = new List<ColumnSectionData>(availableSections);
            candidates.Sort(CompareSections);

            double targetArea = targetSectionData.Width * targetSectionData.Depth;

            // The scan starts from the smallest section, not from the current one, so the result
            // is the smallest qualifying section whatever the lower column's present size. For a
            // 45×50 target with 16×8 bars, 40×60 fails on width and 45×50 with 16×8 bars
            // qualifies.
            foreach (var candidate in candidates)
            {
                if (IsBeamSection(candidate.Name)) { DebugPrint($"⚠️ سکشن تیر نادیده گرفته شد در FindAppropriateSectionForLowerColumn: {candidate.Name}"); continue; }
                if (!WithinColumnCap(columnUniqueNameForCap, candidate.Width, candidate.Depth)) continue; // سقف ابعادی
                if (candidate.Width * candidate.Depth >= targetArea &&
                    candidate.Width >= targetSectionData.Width - 0.05 && candidate.Depth >= targetSectionData.Depth - 0.05 &&
                    candidate.RebarSize >= targetSectionData.RebarSize &&
                    candidate.RebarCount >= targetSectionData.RebarCount)
                {
                    return candidate.Name;
                }
            }

            return currentSection;
        }

        /// <summary>
        /// Exact, case-sensitive name match. Returns null for sections that were skipped as beams
        /// or never loaded, and callers treat that as missing data.
        /// </summary>
        private static ColumnSectionData FindSectionData(string sectionName, List<ColumnSectionData> availableSections)
        {
            foreach (var section in availableSections)
            {
                if (section.Name == sectionName)
                    return section;
            }
            return null;
        }

        /// <summary>
        /// One line per frame, in the order given; this writes AllColumns.txt.
        /// </summary>
        private static string FormatColumnsList(List<ColumnInfoData> columns)
        {
            var sb = new StringBuilder();
            sb.AppendLine("نام ستون | سکشن | طبقه | شماره طبقه");
            sb.AppendLine("----------------------------------------");

            foreach (var column in columns)
            {
                sb.AppendLine($"{column.Name} | {column.Section} | {column.Story} | {column.StoryNumber}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// One line per section, in the list's sorted order; this writes AvailableSections.txt.
        /// </summary>
        private static string FormatSectionsList(List<ColumnSectionData> sections)
        {
            var sb = new StringBuilder();
            sb.AppendLine("نام مقطع | عرض | عمق | سایز میلگرد | تعداد میلگرد");
            sb.AppendLine("--------------------------------------------------");

            foreach (var section in sections)
            {
                sb.AppendLine($"{section.Name} | {section.Width} | {section.Depth} | {section.RebarSize} | {section.RebarCount}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Overwrites any file of the same name in UTF-8. Write errors are only logged, so a
        /// missing log file never stops the job.
        /// </summary>
        private static void SaveToFile(string directory, string fileName, string content)
        {
            try
            {
                string path = Path.Combine(directory, fileName);
                File.WriteAllText(path, content, Encoding.UTF8);
                DebugPrint($"فایل ذخیره شد: {path}");
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در ذخیره فایل {fileName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each line gets a millisecond timestamp and is appended to Debug.log in tempDrivePath.
        /// Any failure to write is ignored.
        /// </summary>
        private static void DebugPrint(string message)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            string debugMessage = $"[PMMRatio] {timestamp} - {message}";

            try
            {
                string logPath = Path.Combine(tempDrivePath, "Debug.log");
                File.AppendAllText(logPath, debugMessage + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Two-argument overload: the ZIP goes to the default output folder.
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId)
        {
            return CreateZipFile(sourceDirectory, jobId, null);
        }

        /// <summary>
        /// An existing ZIP for the same jobId is deleted first, because CreateFromDirectory throws
        /// when the target file already exists. Passing false stores the folder's files at the ZIP
        /// root. Any error is rethrown, which fails the whole job.
        /// </summary>
        private static string CreateZipFile(string sourceDirectory, string jobId, string customBaseDirectory)
        {
            try
            {
                var zipFileName = $"PMMRatio_Report_{jobId}.zip";

                string baseDirectory = !string.IsNullOrEmpty(customBaseDirectory) ? customBaseDirectory :
                                       @"C:\ETABS-Project\API\App_Data\Uploads\pmmratiooutput";

                var zipPath = Path.Combine(baseDirectory, zipFileName);

                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }

                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }

                System.IO.Compression.ZipFile.CreateFromDirectory(
                  sourceDirectory,
                  zipPath,
                  System.IO.Compression.CompressionLevel.Optimal,
                  false);

                return zipPath;
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در ایجاد ZIP: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends progress to the caller's IProgress when one is supplied; exceptions from the
        /// handler are ignored so they cannot interrupt the job.
        /// </summary>
        private static void ReportProgressOnly(IProgress<ProgressInfo> progress, int percentage, string message, string status = "Processing")
        {
            try
            {
                progress?.Report(new ProgressInfo(percentage, message, status));
            }
            catch { }
        }

        /// <summary>
        /// Reads licenseKey from the JSON already stored in the job's Result, before the final
        /// result replaces it. Returns null when the job, its Result or the key is missing, or when
        /// the JSON cannot be read.
        /// </summary>
        private static string GetLicenseKeyFromJob(string jobId)
        {
            try
            {
                using (var db = new ApplicationDbContext())
                {
                    var job = db.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null && !string.IsNullOrEmpty(job.Result))
                    {
                        try
                        {
                            dynamic resultObj = JsonConvert.DeserializeObject<dynamic>(job.Result);
                            return resultObj?.licenseKey;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در خواندن LicenseKey: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Opens a new context for each update and does nothing if the job does not exist. Result
        /// is replaced only when one is passed, so progress updates keep the stored JSON. Completed
        /// and Failed also stamp CompletedAt. Database errors are logged and swallowed.
        /// </summary>
        private static void UpdateJobStatus(string jobId, string status, int progress, string message, string result = null)
        {
            try
            {
                using (var db = new ApplicationDbContext())
                {
                    var job = db.Jobs.FirstOrDefault(j => j.JobId == jobId);
                    if (job != null)
                    {
                        job.Status = status;
                        if (result != null)
                        {
                            job.Result = result;
                        }
                        if (status == "Completed" || status == "Failed")
                        {
                            job.CompletedAt = DateTime.Now;
                        }
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugPrint($"خطا در به‌روزرسانی وضعیت Job: {ex.Message}");
            }
        }
    }
}
