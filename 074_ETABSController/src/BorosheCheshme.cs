/*
 * Drives an ETABS model through an automated column upgrade loop for concrete joint shear ratios.
 * The constructor reads the section tables and story elevations. A run then sets the ACI 318-14
 * design code, the joint-shear phi and per-column framing overwrites, runs analysis and concrete
 * design, and exports the joint envelope table to CSV. Rows whose major or minor ratio exceeds the
 * given limits become pipe-separated records, which are parsed into ColumnInfo objects and grouped
 * by story. Each iteration moves every flagged column to the smallest larger section that its
 * same-label columns below can be raised to match, saves the model, reruns analysis and design and
 * re-reads the ratios. This repeats until nothing is flagged, nothing could be upgraded or
 * MaxShearUpgradeIterations is reached, and a report built up over every step is written into the
 * output folder beside the exported CSVs.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ETABSv1;
using ETABS.Core.Services;
using Newtonsoft.Json.Linq;
using NLog;
using ETABS.Core;
namespace ETABS.Controller
{
    /// <summary>
    /// Callers construct it with a live cSapModel and then call StartETABSBeamColumnOptimization.
    /// Every other member is private and relies on state the constructor prepares: the output
    /// folder, the section reader, the story elevation map and the report file path.
    /// </summary>
    public class BorosheCheshme
    {
        /// <summary>
        /// The model handle that every API call goes through. EnsureETABSConnection only checks
        /// that it is not null; it does not test whether the ETABS session still answers.
        /// </summary>
        private cSapModel _sapModel;
        private string _folderPath;
        /// <summary>
        /// Keyed by frame unique name. Each list holds sections whose SetSection call returned a
        /// non-zero code or threw for that frame. RememberFailedUpgrade only adds entries and
        /// nothing removes them, so a failed section stays recorded for the life of the instance.
        /// </summary>
        private Dictionary<string, List<SectionInfo>> _failedUpgrades;
        private LoadCaseSettings _settings;
        /// <summary>
        /// One buffer for the whole instance. SaveReport writes its full content each time, so each
        /// save replaces the file with everything appended so far rather than adding a fragment.
        /// </summary>
        private StringBuilder _report;
        /// <summary>
        /// Fixed once in the constructor with a timestamp, so every save made by the same instance
        /// goes to the same file.
        /// </summary>
        private string _reportFilePath;

        private ETABS.Core.Services.ImprovedSectionInfoExtractor _sectionExtractor;
        /// <summary>
        /// Set to null only when ReadAll throws. When ReadAll merely returns false the reader stays
        /// non-null, possibly with empty tables, which is why the loaders check ColumnReinforcement
        /// or BeamSectionNames counts before preferring it over name parsing.
        /// </summary>
        private EtabsSectionReader _sectionReader;   // khandexe tabl EtabsSectionReader

        private const double PHI_JOINT_SHEAR_SPECIAL = 0.85;
        private const double PHI_JOINT_SHEAR_INTERMEDIATE = 0.75;

        /// <summary>φ برش چشمه‌ای که طبق نوع قاب اعمال شد (برای گزارش).</summary>
        public double AppliedPhiJointShear { get; private set; }

        #region nesfbandi chashmne
        private double _majorRatioLimit = 1.0;
        private double _minorRatioLimit = 1.0;
        #endregion

        /// <summary>
        /// The model is passed by ref but only the reference it holds is stored, so a later
        /// reassignment of the caller's variable is not seen here. Setup order matters: folder
        /// path, section reader, story elevations, folder creation, then the report path. Failures
        /// in the reader and elevation steps are caught and logged, while a failure to create the
        /// folder propagates out of the constructor.
        /// </summary>
        public BorosheCheshme(ref cSapModel sapModel, LoadCaseSettings settings, string outputFolder = null)
        {
            _sapModel = sapModel;
            _settings = settings;

            // A null or empty outputFolder falls back to a new folder under C:\Temp whose name
            // carries the current local time in yyyyMMdd_HHmmss form, so two instances created in
            // the same second share a folder.
            if (!string.IsNullOrEmpty(outputFolder))
            {
                _folderPath = outputFolder;
            }
            else
            {
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                _folderPath = Path.Combine(@"C:\Temp", $"BorosheCheshme_{timestamp}");
            }
            _failedUpgrades = new Dictionary<string, List<SectionInfo>>();
            _report = new StringBuilder();

            try
            {
                // ReadAll loads the section property tables once. GetColumnSectionInfo, the two
                // section loaders and IsColumnBySection all read from this reader later.
                _sectionReader = new EtabsSectionReader(_sapModel);
                bool sectionReadOk = _sectionReader.ReadAll();
                if (sectionReadOk)
                    _logger.Info($"جدول‌های سکشن خوانده شد: {_sectionReader.RectGeometry.Count} هندسه، {_sectionReader.ColumnReinforcement.Count} آرماتور ستون");
                else
                    _logger.Info("هشدار: جدول‌های Section Properties به‌طور کامل خوانده نشد — به parse از روی نام fallback می‌شود.");
            }
            catch (Exception rx)
            {
                _logger.Warn($"خطا در خواندن جدول‌های Section Properties: {rx.Message} — fallback به parse از روی نام.");
                // With the reader cleared, every later section lookup uses the regex name parsers
                // and column detection falls back to labels and story names.
                _sectionReader = null;
            }

            // ـــ Khandan Ertefah Tabaghat Az ETABS
            _storyElevations = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // GetStories_2 fills parallel arrays. Only the names and elevations are kept; base
            // height, similarity, splice and colour data are discarded. The map uses a
            // case-insensitive comparer, so GetStoryLevel finds a story even when the CSV spells
            // it in different case.
            try
            {
                double bh = 0;
                int cnt = 0;
                string[] storyNames = null;
                double[] elev = null;
                double[] ch = null;
                bool[] masterFlag = null;
                string[] similarTo = null;
                bool[] spliceAbove = null;
                double[] spliceHt = null;
                int[] color = null;
                // The map is filled only when the call returns 0 with a positive count and both
                // arrays present. Otherwise it stays empty and GetStoryLevel estimates levels from
                // story names instead.
                if (_sapModel.Story.GetStories_2(ref bh, ref cnt, ref storyNames, ref elev, ref ch, ref masterFlag, ref similarTo, ref spliceAbove, ref spliceHt, ref color) == 0 && cnt > 0 && storyNames != null && elev != null)
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        // Empty story names are skipped. A repeated name keeps the elevation of
                        // its last occurrence.
                        if (!string.IsNullOrEmpty(storyNames[i])) _storyElevations[storyNames[i]] = elev[i];
                    }
                    _logger.Info($"ارتفاع {cnt} طبقه خوانده شد");
                }
            }
            catch (Exception sx) { _logger.Warn($"خطا در خواندن ارتفاع طبقات: {sx.Message}"); }

            // The folder must exist before any CSV export or report save writes into it.
            // Directory.CreateDirectory also creates missing parent folders.
            if (!Directory.Exists(_folderPath))
            {
                Directory.CreateDirectory(_folderPath);
            }

            // The timestamp is taken at construction, not when the run starts, so the report file
            // name records when the instance was made.
            _reportFilePath = GetFilePath($"OptimizationReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        }

        /// <summary>
        /// Every exported CSV and the report land in _folderPath, and SaveFinalReport lists
        /// whatever files it finds there.
        /// </summary>
        private string GetFilePath(string fileName)
        {
            return Path.Combine(_folderPath, fileName);
        }
        /// <summary>
        /// شروع بهینه‌سازی ستونها برای نیازهای لرزه‌ای
        /// </summary>
        public OptimizationResult StartETABSBeamColumnOptimization(string framingType, double phiJointShear, double majorRatioLimit = 1.0, double minorRatioLimit = 1.0)
        {
            // framingType "2" selects Special and any other string, including null, selects
            // Intermediate. The phiJointShear argument never reaches the model; only the value
            // returned by ResolvePhiJointShearByFramingType is used. On a failure here the caller
            // gets a result with zero counts and equal start and end times.
            try
            {
                // عنوان نوع قاب
                string frameTypeTitle = framingType == "2" ? "Special" : "Intermediate";

                // فاکتور مقاومت چشمه‌اتصال همیشه طبق نوع قاب تعیین می‌شود
                // (ویژه=0.85 / متوسط=0.75) و مقدار ورودی در این مسیر نادیده گرفته می‌شود؛
                // ولی در خروجی و گزارش همان مقدار واقعاً اعمال‌شده چاپ می‌شود.
                double effectivePhi = AppliedPhiJointShear = ResolvePhiJointShearByFramingType(framingType, phiJointShear);

                _report.AppendLine("=".PadRight(60, '='));
                _report.AppendLine("گزارش بهینه‌سازی تیر-ستون");
                _report.AppendLine("=".PadRight(60, '='));
                _report.AppendLine($"تاریخ و زمان شروع: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
                _report.AppendLine($"نوع قاب: {frameTypeTitle}");
                _report.AppendLine($"Phi Joint Shear: {effectivePhi}");
                _report.AppendLine($"حد مجاز JS Major Ratio: {majorRatioLimit}");
                _report.AppendLine($"حد مجاز JS Minor Ratio: {minorRatioLimit}");
                _report.AppendLine($"پوشه خروجی: {_folderPath}");
                _report.AppendLine();

                _logger.Info($"شروع بهینه‌سازی - نوع قاب: {frameTypeTitle}, Phi: {effectivePhi}, Major≤{majorRatioLimit}, Minor≤{minorRatioLimit}");

                // ProcessETABSBeamColumnOptimization catches its own exceptions. The catch below
                // therefore sees only failures from building the report header and resolving phi.
                return ProcessETABSBeamColumnOptimization(framingType, effectivePhi, majorRatioLimit, minorRatioLimit);
            }
            catch (Exception ex)
            {
                _report.AppendLine($"خطا در شروع بهینه‌سازی: {ex.Message}");
                SaveReport();
                _logger.Error($"خطا در شروع بهینه‌سازی: {ex.Message}");

                return new OptimizationResult
                {
                    TotalColumns = 0,
                    UpgradedColumns = 0,
                    FailedColumns = 0,
                    TotalIterations = 0,
                    StartTime = DateTime.Now,
                    EndTime = DateTime.Now
                };
            }
        }
        /// <summary>
        /// پردازش بهینه‌سازی ستونها برای نیازهای لرزه‌ای
        /// </summary>
        private OptimizationResult ProcessETABSBeamColumnOptimization(string framingType, double phiJointShear, double majorRatioLimit, double minorRatioLimit)
        {
            // The run follows a fixed order: connection check, section lists, model unlock, design
            // preferences, column framing overwrites, analysis and design, initial export, ratio
            // check, then iterative upgrades. Each step depends on the model state left by the one
            // before.
            var result = new OptimizationResult
            {
                StartTime = DateTime.Now
            };

            try
            {
                // Only guards against a null model; any failure in the steps that follow jumps to
                // the catch at the end, which still writes the report.
                EnsureETABSConnection();

                // بارگذاری تمام مقاطع موجود در ETABS
                var availableBeamSections = new List<SectionInfo>();
                var availableColumnSections = new List<SectionInfo>();

                // Both loaders wrap any error in a new exception, so a failure while reading
                // section names stops the run before the model is unlocked.
                LoadAvailableBeamSections(availableBeamSections);
                LoadAvailableColumnSections(availableColumnSections);

                // The model must be unlocked before design settings and overwrites can be changed.
                // A non-zero return aborts the run through the catch below.
                if (_sapModel.SetModelIsLocked(false) != 0)
                {
                    throw new Exception("عدم توانایی در باز کردن قفل مدل");
                }

                // تنظیمات طراحی
                SetGlobalDesignPreferences(phiJointShear);

                // شناسایی ستون‌ها و تنظیم Frame Type
                IdentifyAndSetColumnFrameType(framingType);

                // Analysis and design run after the framing overwrites, so the joint envelope
                // exported next reflects them and the current sections.
                RunAnalysisAndConcreteDesign();

                // استخراج نتایج اولیه
                string initialJSFile = GetFilePath($"ConcreteJointEnvelope_Initial_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                // The initial export gets its own timestamped name, keeping it apart from the
                // per-iteration files written later.
                ExportConcreteJointEnvelopeResults(initialJSFile);

                // تحلیل نسبت‌های برش چشمه اتصال
                var problematicColumns = AnalyzeJSRatios(initialJSFile, majorRatioLimit, minorRatioLimit);

                // A non-empty list triggers the iterative upgrade. An empty list only records that
                // every joint is within the limits and saves the report.
                if (problematicColumns.Count > 0)
                {
                    _report.AppendLine($"تعداد ستون‌های مشکل‌دار شناسایی شده: {problematicColumns.Count}");
                    _logger.Info($"{problematicColumns.Count} ستون مشکل‌دار شناسایی شد");

                    // بهینه‌سازی سیستماتیک با سلسله مراتب مقاطع و جاروب زنجیره‌ای
                    result = PerformSystematicColumnOptimization(problematicColumns, availableColumnSections, phiJointShear, majorRatioLimit, minorRatioLimit);
                    // The result returned by PerformSystematicColumnOptimization replaces the
                    // local one and carries its own StartTime set inside that method. The reported
                    // duration therefore starts at the optimisation phase, not when this method
                    // began.
                    result.EndTime = DateTime.Now;

                    // ShowOptimizationResult only writes to the log; nothing is shown in a dialog.
                    ShowOptimizationResult(result);
                    SaveFinalReport(result);
                }
                else
                {
                    result.EndTime = DateTime.Now;
                    _report.AppendLine("همه ستون‌ها شرایط طراحی را ارضا می‌کنند!");
                    SaveFinalReport(result);
                    _logger.Info("همه ستون‌ها شرایط طراحی را ارضا می‌کنند");
                }

                return result;
            }
            catch (Exception ex)
            {
                // If the failure happened before the upgrade phase returned, this is still the
                // initial result, with all counts at zero.
                result.EndTime = DateTime.Now;
                _report.AppendLine($"خطا در پردازش بهینه‌سازی: {ex.Message}");
                SaveFinalReport(result);
                _logger.Error($"خطا در پردازش: {ex.Message}");
                return result;
            }
        }

        /// <summary>
        /// بهینه‌سازی کامل ستون‌ها برای نیازهای لرزه‌ای
        /// </summary>
        private OptimizationResult PerformSystematicColumnOptimization(List<string> problematicColumns, List<SectionInfo> availableColumnSections, double phiJointShear, double majorRatioLimit, double minorRatioLimit)
        {
            // Runs up to MaxShearUpgradeIterations passes. Each pass upgrades the currently
            // flagged columns, then saves, reanalyses, redesigns, re-exports and re-reads the
            // ratios. The counts in the result are summed over all passes, and the model is saved
            // a final time even when the loop ends early.
            var result = new OptimizationResult
            {
                StartTime = DateTime.Now
            };

            try
            {
                // With a value of 0 or less the loop body never runs: TotalIterations stays 0, no
                // upgrade is attempted and the model is still saved once at the end.
                int maxIterations = _settings.MaxShearUpgradeIterations;

                _report.AppendLine($"شروع بهینه‌سازی سیستماتیک برای {problematicColumns.Count} ستون");
                _report.AppendLine($"حداکثر تعداد مراحل: {maxIterations}");
                _logger.Info($"شروع بهینه‌سازی سیستماتیک - {problematicColumns.Count} ستون, {maxIterations} مرحله");

                // ایجاد ساختار داده برای ستون‌های مشکل‌دار
                var columnInfos = CreateColumnInfoList(problematicColumns);
                // The dictionary is keyed by the exact story string of each record and becomes the
                // input to OptimizeColumnsIndividually.
                var columnGroups = GroupColumnsByStory(columnInfos);

                // TotalColumns is the count of records flagged in the initial export. Later passes
                // do not change it, even when their flagged set grows or shrinks.
                result.TotalColumns = columnInfos.Count;
                _report.AppendLine($"تعداد طبقات با ستون مشکل‌دار: {columnGroups.Count}");

                // TotalIterations is set at the start of each pass, so after an early break it
                // shows the pass that broke.
                for (int iteration = 1; iteration <= maxIterations; iteration++)
                {
                    result.TotalIterations = iteration;

                    _report.AppendLine();
                    _report.AppendLine($"مرحله {iteration}:");
                    _logger.Info($"مرحله {iteration} از {maxIterations}");

                    // بهینه‌سازی ستون به ستون با سایر ستون‌ها
                    var iterationResult = OptimizeColumnsIndividually(columnGroups, availableColumnSections, iteration);

                    // Counts add up across passes. A column that fails in two passes counts twice
                    // in FailedColumns, and one upgraded in two passes counts twice in
                    // UpgradedColumns.
                    result.UpgradedColumns += iterationResult.UpgradedColumns;
                    result.FailedColumns += iterationResult.FailedColumns;
                    result.FailedReasons.AddRange(iterationResult.FailedReasons);

                    _report.AppendLine($"  - ستون‌های ارتقا یافته: {iterationResult.UpgradedColumns}");
                    _report.AppendLine($"  - ستون‌های ناموفق: {iterationResult.FailedColumns}");

                    // اگر هیچ ستونی ارتقا نیافت، توقف
                    if (iterationResult.UpgradedColumns == 0)
                    {
                        // A pass with no successful upgrade means a rerun would reproduce the same
                        // ratios, so the loop ends without reanalysing.
                        _report.AppendLine("  - هیچ ارتقایی ممکن نیست - توقف");
                        _logger.Info("هیچ ارتقایی ممکن نیست");
                        break;
                    }

                    // ذخیره مدل و اجرای مجدد
                    _sapModel.File.Save("");
                    // The section changes made by ApplySectionUpgrade are saved first, and the
                    // model is then analysed and designed again so the next export reflects the
                    // new sections.
                    RunAnalysisAndConcreteDesign();

                    // خواندن نتایج جدید
                    string iterationFile = GetFilePath($"ConcreteJointEnvelope_Iteration{iteration}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                    ExportConcreteJointEnvelopeResults(iterationFile);

                    // The same limits are applied as in the initial check, so a joint passes only
                    // when both of its ratios are at or below them.
                    var stillProblematic = AnalyzeJSRatios(iterationFile, majorRatioLimit, minorRatioLimit);

                    if (stillProblematic.Count == 0)
                    {
                        _report.AppendLine($"  - بهینه‌سازی در مرحله {iteration} تکمیل شد");
                        _logger.Info($"بهینه‌سازی در مرحله {iteration} تکمیل شد");
                        break;
                    }

                    // به‌روزرسانی برای مرحله بعد
                    columnInfos = CreateColumnInfoList(stillProblematic);
                    // The next pass is built only from the freshly flagged records, with ratios
                    // from the new CSV and sections read again from the model. It can include
                    // columns that were not flagged in the previous pass.
                    columnGroups = GroupColumnsByStory(columnInfos);

                    _report.AppendLine($"  - ستون‌های مشکل‌دار باقی‌مانده: {stillProblematic.Count}");

                    // Only logs reaching the cap; the loop then ends naturally, and the remaining
                    // flagged columns are neither reported as failures nor retried.
                    if (iteration == maxIterations && stillProblematic.Count > 0)
                    {
                        _report.AppendLine($"  - به حداکثر تکرار رسیدیم ({maxIterations})");
                        _logger.Warn($"به حداکثر تکرار رسیدیم - {stillProblematic.Count} ستون مشکل‌دار");
                    }
                }

                // ذخیره نهایی مدل
                _logger.Info("ذخیره نهایی فایل ETABS...");
                // Runs after either break as well as after the last pass, so the model file always
                // holds the final section assignments when no exception occurred.
                _sapModel.File.Save("");
            }
            catch (Exception ex)
            {
                // Counts accumulated before the exception are kept, and the reason is added to the
                // same list that receives per-column failures.
                result.FailedReasons.Add($"خطا در بهینه‌سازی: {ex.Message}");
                _report.AppendLine($"خطا در بهینه‌سازی: {ex.Message}");
                _logger.Error($"خطا در بهینه‌سازی: {ex.Message}");
            }

            // EndTime is set on both the normal and the exception path, so Duration is always
            // defined for the caller.
            result.EndTime = DateTime.Now;
            return result;
        }

        /// <summary>
        /// بهینه‌سازی تمام گروه‌های ستون
        /// </summary>
        private OptimizationResult OptimizeAllColumnGroups(List<ColumnGroup> columnGroups, List<SectionInfo> availableColumnSections, int iteration)
        {
            var result = new OptimizationResult();

            foreach (var group in columnGroups)
            {
                try
                {
                    _report.AppendLine($"  - پردازش گروه {group.BaseLabel}");

                    var groupResult = OptimizeColumnGroup(group, availableColumnSections, iteration);

                    result.UpgradedColumns += groupResult.UpgradedColumns;
                    result.FailedColumns += groupResult.FailedColumns;
                    result.FailedReasons.AddRange(groupResult.FailedReasons);

                    if (groupResult.UpgradedColumns > 0)
                    {
                        _report.AppendLine($"    * {groupResult.UpgradedColumns} ستون ارتقا یافت");
                    }
                }
                catch (Exception ex)
                {
                    result.FailedColumns++;
                    var reason = $"خطا در بهینه‌سازی گروه {group.BaseLabel}: {ex.Message}";
                    result.FailedReasons.Add(reason);
                    _report.AppendLine($"    * خطا: {reason}");
                }
            }

            return result;
        }

        /// <summary>
        /// بهینه‌سازی یک گروه ستون
        /// </summary>
        private OptimizationResult OptimizeColumnGroup(ColumnGroup group, List<SectionInfo> availableColumnSections, int iteration)
        {
            var result = new OptimizationResult();
            var columns = group.GetSortedColumns();

            if (columns.Count == 0) return result;

            // پیدا کردن ستون‌های مشکل‌دار از پایین
            var problematicIndices = new List<int>();
            for (int i = 0; i < columns.Count; i++)
            {
                if (NeedsUpgrade(columns[i]))
                {
                    problematicIndices.Add(i);
                }
            }

            if (problematicIndices.Count == 0) return result; // هیچ ستون مشکل‌داری وجود ندارد

            int upgradeCount = 0;

            // ارتقای هر ستون مشکل‌دار همراه با ستون‌های هم‌نام پایینی
            foreach (int problematicIndex in problematicIndices)
            {
                var column = columns[problematicIndex];

                if (NeedsUpgrade(column))
                {
                    try
                    {
                        _report.AppendLine($"    بررسی ستون {column.Label} در {column.Story}");

                        if (UpgradeColumnWithFullValidation(column, columns, availableColumnSections, ref upgradeCount))
                        {
                            result.UpgradedColumns++;
                            _report.AppendLine($"    ✅ ارتقا موفق: {column.Label} در {column.Story}");
                        }
                        else
                        {
                            result.FailedColumns++;
                            var reason = $"ستون {column.Label} در {column.Story}: سکشن مناسب یافت نشد";
                            result.FailedReasons.Add(reason);
                            _report.AppendLine($"    ❌ {reason}");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.FailedColumns++;
                        var reason = $"خطا در ارتقای {column.Label}: {ex.Message}";
                        result.FailedReasons.Add(reason);
                        _report.AppendLine($"    ❌ {reason}");
                    }
                }
            }

            return result;
        }

        private OptimizationResult OptimizeColumnGroup_OBSOLETE(ColumnGroup group, List<SectionInfo> availableColumnSections, int iteration)
        {
            var result = new OptimizationResult();
            var columns = group.GetSortedColumns();

            if (columns.Count == 0) return result;

            // پیدا کردن اولین ستون مشکل‌دار از پایین
            var problematicIndices = new List<int>();
            for (int i = 0; i < columns.Count; i++)
            {
                if (NeedsUpgrade(columns[i]))
                {
                    problematicIndices.Add(i);
                }
            }

            if (problematicIndices.Count == 0) return result; // هیچ ستون مشکل‌داری وجود ندارد

            foreach (int problematicIndex in problematicIndices)
            {
                // بهینه‌سازی تمام ستون‌ها از پایین تا ستون مشکل‌دار فعلی
                for (int i = 0; i <= problematicIndex; i++)
                {
                    var column = columns[i];

                    if (NeedsUpgrade(column) || i < problematicIndex) // ستون مشکل‌دار یا ستون‌های پایینی
                    {
                        // پیدا کردن سکشن بهینه برای این ستون
                        var optimalSection = FindOptimalSectionWithHierarchy(column, columns, i, availableColumnSections, iteration);

                        if (optimalSection != null)
                        {
                            // اعمال قطعی سکشن
                            if (ApplySectionUpgrade(column, optimalSection))
                            {
                                result.UpgradedColumns++;
                                _report.AppendLine($"    * ستون {column.Label}: ارتقا به {optimalSection}");
                            }
                            else
                            {
                                result.FailedColumns++;
                                var reason = $"ستون {column.Label}: خطا در اعمال {optimalSection}";
                                result.FailedReasons.Add(reason);
                                _report.AppendLine($"    * {reason}");
                            }
                        }
                        else
                        {
                            result.FailedColumns++;
                            var reason = $"ستون {column.Label}: سکشن مناسب یافت نشد";
                            result.FailedReasons.Add(reason);
                            _report.AppendLine($"    * {reason}");
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// پیدا کردن سکشن بهینه با سلسله مراتب و قوانین خاص
        /// </summary>
        private SectionInfo FindOptimalSectionWithHierarchy(ColumnInfo currentColumn, List<ColumnInfo> allColumns, int currentIndex,
            List<SectionInfo> availableColumnSections, int iteration)
        {
            var currentSection = currentColumn.Section;
            var failedSections = GetFailedUpgrades(currentColumn.UniqueName);

            // پیدا کردن سکشن‌های مناسب
            var candidateSections = availableColumnSections
                .Where(s => !failedSections.Contains(s) && s.IsBetterThan(currentSection))
                .ToList();

            if (candidateSections.Count == 0) return null;

            // مرحله 1: در تکرار اول فقط یک واحد افزایش

            if (iteration == 1)
            {
                // پیدا کردن سکشن با یک قدم بزرگتر از ارتفاع
                var singleHeightStep = candidateSections
                    .Where(s => s.Width == currentSection.Width && s.Height > currentSection.Height)
                    .OrderBy(s => s.Height)
                    .FirstOrDefault();

                if (singleHeightStep != null)
                    return singleHeightStep;

                // پیدا کردن سکشن با یک قدم بزرگتر از عرض
                var singleWidthStep = candidateSections
                    .Where(s => s.Height == currentSection.Height && s.Width > currentSection.Width)
                    .OrderBy(s => s.Width)
                    .FirstOrDefault();

                if (singleWidthStep != null)
                    return singleWidthStep;
            }

            // مرحله 2: رفتار عمومی - کمترین سطح مقطع
            return candidateSections
                .OrderBy(s => s.Area)                           // کمترین مساحت
                .ThenBy(s => Math.Abs(s.Width - currentSection.Width))     // کمترین تغییر در عرض
                .ThenBy(s => Math.Abs(s.Height - currentSection.Height))   // کمترین تغییر در ارتفاع
                .FirstOrDefault();
        }

        /// <summary>
        /// دریافت لیست سکشن‌هایی که قبلاً در این ستون شکست خورده‌اند
        /// </summary>
        private List<SectionInfo> GetFailedUpgrades(string columnUniqueName)
        {
            if (_failedUpgrades.ContainsKey(columnUniqueName))
            {
                return _failedUpgrades[columnUniqueName];
            }
            return new List<SectionInfo>();
        }

        /// <summary>
        /// ثبت سکشن شکست خورده برای جلوگیری از تلاش مجدد
        /// </summary>
        private void RememberFailedUpgrade(ColumnInfo column, SectionInfo failedSection)
        {
            // The key is the frame unique name, the same key GetColumnSectionInfo and SetSection
            // use, so labels shared across stories do not mix entries.
            string key = column.UniqueName;

            if (!_failedUpgrades.ContainsKey(key))
            {
                _failedUpgrades[key] = new List<SectionInfo>();
            }

            // List.Contains relies on SectionInfo.Equals, which compares name, width and height
            // only. Two sections that differ only in rebar count as one entry here.
            if (!_failedUpgrades[key].Contains(failedSection))
            {
                _failedUpgrades[key].Add(failedSection);
            }
        }

        /// <summary>
        /// اعمال ارتقای سکشن روی ستون
        /// </summary>
        private bool ApplySectionUpgrade(ColumnInfo column, SectionInfo newSection)
        {
            // The model is unlocked on every call because each analysis run locks it again.
            // SetSection with eItemType.Objects applies the new property to the single frame named
            // by UniqueName, not to a group or a selection.
            try
            {
                if (_sapModel.SetModelIsLocked(false) != 0)
                {
                    _logger.Error("خطا در باز کردن قفل ETABS");
                    return false;
                }

                _logger.Info($"ارتقای ستون {column.Label} از {column.Section} به {newSection}");

                // تنظیم سکشن جدید
                int ret = _sapModel.FrameObj.SetSection(column.UniqueName, newSection.Name, eItemType.Objects);

                // On success the in-memory ColumnInfo is updated at once. Later chain checks in
                // the same pass then compare against the new section without re-reading the model.
                if (ret == 0)
                {
                    // به‌روزرسانی اطلاعات ستون
                    column.Section = newSection;
                    return true;
                }
                else
                {
                    // A non-zero return code and an exception both record the section as failed
                    // for this frame and return false, leaving the in-memory section unchanged.
                    RememberFailedUpgrade(column, newSection);
                    _logger.Error($"خطا در اعمال سکشن {newSection.Name} - کد: {ret}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                RememberFailedUpgrade(column, newSection);
                _logger.Error($"خطا در ارتقای ستون {column.Label}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ایجاد گروه‌های ستون بر اساس پایه لیبل
        /// </summary>
        private List<ColumnGroup> CreateColumnGroups(List<ColumnInfo> columnInfos)
        {
            var groups = new Dictionary<string, ColumnGroup>();

            foreach (var column in columnInfos)
            {
                // استخراج پایه لیبل (بدون شماره طبقه)
                string baseLabel = ExtractBaseLabel(column.Label);

                if (!groups.ContainsKey(baseLabel))
                {
                    groups[baseLabel] = new ColumnGroup { BaseLabel = baseLabel };
                }

                groups[baseLabel].Columns.Add(column);
            }

            return groups.Values.ToList();
        }

        /// <summary>
        /// استخراج پایه لیبل - بهبود یافته
        /// </summary>
        private string ExtractBaseLabel(string label)
        {
            // الگوهای رایج لیبل ستون: C1, C2, C101, C102, C201, C202, C1-1, C2-1, C5-1

            // الگو: حروف + عدد در ابتدای لیبل (C1, C101, C1-1 → C1)
            var pattern1 = Regex.Match(label, @"^([A-Za-z]+\d+)");
            if (pattern1.Success)
            {
                return pattern1.Groups[1].Value;
            }

            // Fallback: برگرداندن خود لیبل
            return label;
        }

        /// <summary>
        /// ایجاد لیست ستون‌ها از لیست CSV
        /// </summary>
        private List<ColumnInfo> CreateColumnInfoList(List<string> problematicColumns)
        {
            // Records come from AnalyzeJSRatios in the form story|label|unique name|major|minor.
            // For example "Story3|C12|45|1.12|0.80" gives story Story3, label C12, unique name 45
            // and ratios 1.12 and 0.80. Records with fewer than five parts are skipped.
            // double.Parse throws on text it cannot read, and that exception leaves this method.
            var columnInfos = new List<ColumnInfo>();

            foreach (string columnData in problematicColumns)
            {
                var parts = columnData.Split('|');
                if (parts.Length >= 5)
                {
                    var columnInfo = new ColumnInfo
                    {
                        Story = parts[0],
                        Label = parts[1],
                        UniqueName = parts[2],
                        JsMajorRatio = double.Parse(parts[3]),
                        JsMinorRatio = double.Parse(parts[4])
                    };

                    // دریافت اطلاعات سکشن فعلی ستون
                    columnInfo.Section = GetColumnSectionInfo(columnInfo.UniqueName);
                    // The current section is fetched from the model for each record, so it
                    // reflects any upgrade saved in an earlier pass.
                    columnInfos.Add(columnInfo);
                }
            }

            return columnInfos;
        }

        /// <summary>
        /// دریافت اطلاعات سکشن فعلی ستون - بهبود یافته
        /// </summary>
        private SectionInfo GetColumnSectionInfo(string columnUniqueName)
        {
            // The section name comes from the model. Detailed data from the section reader is
            // preferred, and the name parser is used otherwise. When the parser matches no pattern
            // the result is null, which makes UpgradeColumnWithFullValidation skip the column. The
            // 30x30, 8#16 placeholder named UNKNOWN is returned only when GetSection fails or
            // throws.
            try
            {
                string sectionName = "";
                string autoSectionName = "";

                if (_sapModel.FrameObj.GetSection(columnUniqueName, ref sectionName, ref autoSectionName) == 0)
                {
                    // اولویت: اطلاعات دقیق از جدول‌های سکشن
                    if (_sectionReader != null)
                    {
                        var xmlInfo = _sectionReader.GetColumnSection(sectionName);
                        if (xmlInfo != null) return xmlInfo;
                    }
                    // fallback: parse از روی نام
                    return ParseColumnSectionName(sectionName);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"خطا در دریافت سکشن ستون {columnUniqueName}: {ex.Message}");
            }

            return new SectionInfo { Name = "UNKNOWN", Width = 30, Height = 30, RebarCount = 8, RebarSize = 16 };
        }

        /// <summary>
        /// بارگذاری مقاطع تیر موجود در ETABS
        /// </summary>
        private void LoadAvailableBeamSections(List<SectionInfo> availableBeamSections)
        {
            // Reads every frame property name in the model and keeps those that resolve to a beam
            // section, through the section reader when it has beam names and through
            // ParseBeamSectionName otherwise. Names that resolve to null are dropped, and the
            // result is sorted by area ascending.
            try
            {
                // دریافت لیست تمام سکشن‌های قاب
                int num = 0;
                string[] names = null;
                int ret = _sapModel.PropFrame.GetNameList(ref num, ref names);

                // اولویت: اطلاعات دقیق از جدول‌های سکشن — fallback: parse از روی نام
                bool useXml = _sectionReader != null && _sectionReader.BeamSectionNames.Count > 0;

                // A failing GetNameList or an empty model leaves the list empty, which triggers
                // the built-in default list below.
                if (ret == 0 && num > 0)
                {
                    foreach (string name in names)
                    {
                        string cleanName = name.Trim();
                        SectionInfo section = null;

                        if (useXml) section = _sectionReader.GetBeamSection(cleanName);
                        else section = ParseBeamSectionName(cleanName);

                        if (section != null) availableBeamSections.Add(section);
                    }
                }

                // اگر سکشنی یافت نشد، از مقاطع پیش‌فرض استفاده کن
                if (availableBeamSections.Count == 0)
                {
                    // Defaults are used only when no model section resolved, so a model with even
                    // one recognised beam section never receives them.
                    LoadDefaultBeamSections(availableBeamSections);
                }

                // مرتب‌سازی بر اساس مساحت
                availableBeamSections.Sort((x, y) => x.Area.CompareTo(y.Area));

                _report.AppendLine($"تعداد مقاطع تیر: {availableBeamSections.Count}");
                _logger.Info($"{availableBeamSections.Count} مقطع تیر بارگذاری شد");
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception. Rethrowing aborts
                // ProcessETABSBeamColumnOptimization before the model is unlocked.
                throw new Exception($"خطا در بارگذاری مقاطع تیر: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// تجزیه نام مقطع تیر
        /// </summary>
        private SectionInfo ParseBeamSectionName(string sectionName)
        {
            // The input is upper-cased and trimmed for matching while Name keeps the original
            // text, so SetSection later receives the name exactly as the model lists it. Names
            // matching none of the three patterns return null.
            if (string.IsNullOrEmpty(sectionName)) return null;

            var name = sectionName.ToUpper().Trim();
            var section = new SectionInfo { Name = sectionName };

            // الگوهای مختلف برای تیر:

            // الگوی 1: B + عدد تک (B30, B50, B80) - مقطع مربعی
            var pattern1 = Regex.Match(name, @"^B(?!\d{4}$)(\d+)$");
            // The lookahead rejects exactly four digits after B, so B3040 is left to the next
            // pattern instead of becoming a 3040 square. B305, with three digits, still reads as a
            // 305 by 305 square.
            if (pattern1.Success)
            {
                var width = double.Parse(pattern1.Groups[1].Value);
                section.Width = width;
                section.Height = width; // مربعی
                return section;
            }

            // الگوی 2: B + دو عدد چسبیده (B3040, B5050, B6080)
            var pattern2 = Regex.Match(name, @"^B(\d{2})(\d{2})$");
            // Exactly two digits then two digits: B6080 gives width 60 and height 80, while B60100
            // matches neither this pattern nor the first square one as two dimensions.
            if (pattern2.Success)
            {
                section.Width = double.Parse(pattern2.Groups[1].Value);
                section.Height = double.Parse(pattern2.Groups[2].Value);
                return section;
            }

            // الگوی 3: B + دو عدد جدا با علامت (B30X40, B50x50)
            var pattern3 = Regex.Match(name, @"^B(\d+)[Xx](\d+)$");
            // Width comes before height here, unlike the C...X... column names where height comes
            // first. Because the name was upper-cased, a lowercase x has already become X.
            if (pattern3.Success)
            {
                section.Width = double.Parse(pattern3.Groups[1].Value);
                section.Height = double.Parse(pattern3.Groups[2].Value);
                return section;
            }

            return null;
        }

        /// <summary>
        /// بارگذاری مقاطع تیر پیش‌فرض
        /// </summary>
        private void LoadDefaultBeamSections(List<SectionInfo> availableBeamSections)
        {
            // مقاطع مربعی رایج تیر
            string[] defaultSections = {
        "B30", "B35", "B40", "B45", "B50",
        "B55", "B60", "B65", "B70", "B75", "B80"
    };

            // Every default is a square from 30 to 80 in steps of 5, parsed through the same
            // routine as model names, so each one yields width equal to height.
            foreach (string sectionName in defaultSections)
            {
                var section = ParseBeamSectionName(sectionName);
                if (section != null)
                {
                    availableBeamSections.Add(section);
                }
            }
        }

        /// <summary>
        /// بارگذاری مقاطع ستون موجود در ETABS
        /// </summary>
        private void LoadAvailableColumnSections(List<SectionInfo> availableColumnSections)
        {
            // Same flow as the beam loader, except that the section reader is preferred when its
            // column reinforcement table has entries, and entries for which it returns null are
            // dropped.
            try
            {
                // دریافت لیست تمام سکشن‌های قاب
                int num = 0;
                string[] names = null;
                int ret = _sapModel.PropFrame.GetNameList(ref num, ref names);

                // اولویت: اطلاعات دقیق از جدول‌های سکشن — fallback: parse از روی نام
                bool useXml = _sectionReader != null && _sectionReader.ColumnReinforcement.Count > 0;

                // A failing GetNameList or an empty model leaves the list empty and falls through
                // to the built-in default sections.
                if (ret == 0 && num > 0)
                {
                    foreach (string name in names)
                    {
                        string cleanName = name.Trim();
                        SectionInfo section = null;

                        if (useXml) section = _sectionReader.GetColumnSection(cleanName);
                        else section = ParseColumnSectionName(cleanName);

                        if (section != null) availableColumnSections.Add(section);
                    }
                }

                // اگر سکشنی یافت نشد، از مقاطع پیش‌فرض استفاده کن
                if (availableColumnSections.Count == 0)
                {
                    // Defaults are used only when nothing in the model resolved to a column
                    // section.
                    LoadDefaultColumnSections(availableColumnSections);
                }

                // مرتب‌سازی
                availableColumnSections = availableColumnSections
                    .OrderBy(s => s.Width).ThenBy(s => s.Height)
                    .ThenBy(s => s.RebarCount).ThenBy(s => s.RebarSize).ToList();

                // The count reported here is the number of resolved sections, defaults included
                // when they were used.
                _report.AppendLine($"تعداد مقاطع ستون: {availableColumnSections.Count}");
                _logger.Info($"{availableColumnSections.Count} مقطع ستون بارگذاری شد");
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در بارگذاری مقاطع ستون: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// تجزیه نام مقطع ستون
        /// </summary>
        private SectionInfo ParseColumnSectionName(string sectionName)
        {
            // Four name patterns are tried in order and the first match wins. Patterns without
            // rebar data set 8 bars of size 16, so such sections tie with each other on rebar when
            // candidates are compared.
            if (string.IsNullOrEmpty(sectionName)) return null;

            var name = sectionName.ToUpper().Trim();
            var section = new SectionInfo { Name = sectionName };

            // الگوهای مختلف برای مقاطع ستون:

            // الگوی 1: عدد + عدد + عدد + عدد (40401216, 50501620, 60602025)
            var pattern1 = Regex.Match(name, @"^(\d{2})(\d{2})(\d{2})(\d{2})$");
            // Exactly eight digits, read as two-digit width, height, bar count and bar size:
            // 40401216 gives 40 by 40 with 12 bars of size 16. A seven- or nine-digit name fails
            // here and, lacking a C prefix, fails every other pattern too.
            if (pattern1.Success)
            {
                section.Width = double.Parse(pattern1.Groups[1].Value);
                section.Height = double.Parse(pattern1.Groups[2].Value);
                section.RebarCount = int.Parse(pattern1.Groups[3].Value);
                section.RebarSize = int.Parse(pattern1.Groups[4].Value);
                return section;
            }

            // الگوی 2: C + عدد تک (C30, C40, C60) - مربعی
            var pattern2 = Regex.Match(name, @"^C(\d+)$");
            // C followed only by digits gives a square: C45 becomes 45 by 45 with the default 8
            // bars of size 16. Names with an X do not match here because the pattern ends after
            // the digits.
            if (pattern2.Success)
            {
                double size = double.Parse(pattern2.Groups[1].Value);
                section.Width = size;
                section.Height = size;
                section.RebarCount = 8; // پیش‌فرض
                section.RebarSize = 16;  // پیش‌فرض
                return section;
            }

            // الگوی 3: C + ارتفاع + X + عرض + - + تعداد + # + سایز (C60X40-24#25)
            var pattern3 = Regex.Match(name, @"^C(\d+)[Xx](\d+)-(\d+)#(\d+)$");
            // Height is read before width: C60X40-24#25 gives height 60, width 40, 24 bars and bar
            // size 25.
            if (pattern3.Success)
            {
                section.Height = double.Parse(pattern3.Groups[1].Value);
                section.Width = double.Parse(pattern3.Groups[2].Value);
                section.RebarCount = int.Parse(pattern3.Groups[3].Value);
                section.RebarSize = int.Parse(pattern3.Groups[4].Value);
                return section;
            }

            // الگوی 4: C + ارتفاع + X + عرض بدون مشخصات آرماتور (C60X60, C80X80)
            var pattern4 = Regex.Match(name, @"^C(\d+)[Xx](\d+)$");
            // Same order as the previous pattern: C80X60 gives height 80 and width 60, with the
            // default rebar values.
            if (pattern4.Success)
            {
                section.Height = double.Parse(pattern4.Groups[1].Value);
                section.Width = double.Parse(pattern4.Groups[2].Value);
                section.RebarCount = 8; // پیش‌فرض
                section.RebarSize = 16;  // پیش‌فرض
                return section;
            }

            return null;
        }

        /// <summary>
        /// بارگذاری مقاطع ستون پیش‌فرض
        /// </summary>
        private void LoadDefaultColumnSections(List<SectionInfo> availableColumnSections)
        {
            // مقاطع مربعی رایج
            string[] defaultSections = {
        "C30", "C35", "C40", "C45", "C50",
        "C55", "C60", "C65", "C70", "C75", "C80",
        "40401216", "50501620", "60602025"
    };

            // The list holds eleven squares from 30 to 80 in steps of 5 plus three eight-digit
            // names, fourteen sections in all, all resolved through ParseColumnSectionName.
            foreach (string sectionName in defaultSections)
            {
                var section = ParseColumnSectionName(sectionName);
                if (section != null)
                {
                    availableColumnSections.Add(section);
                }
            }
        }

        /// <summary>
        /// Only a null model is treated as a lost connection. The catch wraps the thrown message
        /// once more, so the final message carries both prefixes.
        /// </summary>
        private void EnsureETABSConnection()
        {
            try
            {
                if (_sapModel == null)
                {
                    throw new Exception("اتصال به ETABS برقرار نیست");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در اتصال به ETABS: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A failure to set the design code is only logged, and the run continues with whatever
        /// code the model already uses. Preference item 15 receives the phi value. A non-zero
        /// return there is silent, and only success is written to the report.
        /// </summary>
        private void SetGlobalDesignPreferences(double phiJointShear)
        {
            try
            {
                // تنظیم کد طراحی
                if (_sapModel.DesignConcrete.SetCode("ACI 318-14") != 0)
                {
                    _logger.Warn("خطا در تنظیم کد ACI 318-14");
                }

                // تنظیم فاکتور برش چشمه اتصال
                if (_sapModel.DesignConcrete.ACI318_14.SetPreference(15, phiJointShear) == 0)
                {
                    _report.AppendLine($"Phi Joint Shear: {phiJointShear}");
                    _logger.Info($"Phi Joint Shear تنظیم شد: {phiJointShear}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در تنظیمات طراحی: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// تعیین و اعمال φ چشمه‌اتصال ACI 318-14 بر اساس نوع قاب:
        ///   ویژه (Special, framingType="2")   → φ = 0.85
        ///   متوسط (Intermediate, framingType="1") → φ = 0.75
        /// مقدار ورودی هرچه باشد، در این مسیر بی‌اثر است.
        /// </summary>
        private double ResolvePhiJointShearByFramingType(string framingType, double requestedPhi)
        {
            // Values within 1e-9 of the chosen constant count as equal. A requested 0.75 with
            // Intermediate framing leaves no note, while a requested 0.9 with Special framing logs
            // and reports the override and returns 0.85.
            bool isSpecial = framingType == "2";
            double phi = isSpecial ? PHI_JOINT_SHEAR_SPECIAL : PHI_JOINT_SHEAR_INTERMEDIATE;
            // اگر مقدار ورودی با مقدار اعمال‌شده متفاوت بود، در لاگ و گزارش ثبت شود
            if (Math.Abs(requestedPhi - phi) > 1e-9)
            {
                _logger.Info($"φ برش چشمه از روی نوع قاب تعیین شد: {phi} ({(isSpecial ? "ویژه" : "متوسط")}) — مقدار ورودی {requestedPhi} نادیده گرفته شد.");
                _report.AppendLine($"توجه: φ برش چشمه طبق نوع قاب برابر {phi} اعمال شد (مقدار ورودی {requestedPhi} نادیده گرفته شد).");
            }
            return phi;
        }

        /// <summary>
        /// The frame assignment table is exported only to obtain Label, UniqueName and Story for
        /// every frame. Its offset values are never read. When no column is found the method
        /// returns after a warning and the run goes on without framing overwrites. A non-zero
        /// export code stops the run.
        /// </summary>
        private void IdentifyAndSetColumnFrameType(string framingType)
        {
            try
            {
                _logger.Info("شناسایی ستون‌ها و تنظیم Frame Type...");
                string csvFilePath = GetFilePath($"FrameAssignments_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                // استخراج Frame Assignments
                string[] fieldsKeysIncluded = null;
                int numRecords = 0;

                int ret = _sapModel.DatabaseTables.GetTableForDisplayCSVFile(
                    "Frame Assignments - End Length Offsets",
                    ref fieldsKeysIncluded,
                    "",
                    ref numRecords,
                    csvFilePath);

                if (ret != 0)
                {
                    throw new Exception($"خطا در استخراج Frame Assignments - کد: {ret}");
                }

                // شناسایی ستون‌ها
                var columnUniqueNames = IdentifyColumnsFromFrameAssignments(csvFilePath);

                if (columnUniqueNames.Count == 0)
                {
                    _logger.Warn("هیچ ستونی شناسایی نشد!");
                    return;
                }

                // تنظیم نوع قاب برای ستون‌ها
                SetFrameTypeForColumns(columnUniqueNames, framingType);

                _report.AppendLine($"تعداد ستون‌های تنظیم شده: {columnUniqueNames.Count}");
                _logger.Info($"{columnUniqueNames.Count} ستون تنظیم شد");
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در شناسایی ستون‌ها: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// شناسایی ستون‌ها از Frame Assignments CSV - بهبود یافته
        /// </summary>
        private List<string> IdentifyColumnsFromFrameAssignments(string csvFilePath)
        {
            // Returns an empty list when the file is missing or holds only a header. Any exception
            // is logged and the names collected so far are returned. Each line is split on every
            // comma, and CleanCSVField only strips an outer pair of quotes.
            var columnUniqueNames = new List<string>();

            try
            {
                if (!File.Exists(csvFilePath))
                {
                    _logger.Error($"فایل CSV یافت نشد: {csvFilePath}");
                    return columnUniqueNames;
                }

                string[] lines = File.ReadAllLines(csvFilePath);
                if (lines.Length < 2) return columnUniqueNames;

                var headers = lines[0].Split(',');

                int labelIndex = -1;
                int uniqueNameIndex = -1;
                int storyIndex = -1;

                // پیدا کردن ایندکس‌های ستون‌های مورد نیاز
                for (int i = 0; i < headers.Length; i++)
                {
                    var header = CleanCSVField(headers[i]);

                    // Headers must match exactly, case included, after cleaning. A repeated header
                    // keeps the index of its last occurrence.
                    if (header == "Label") labelIndex = i;
                    else if (header == "UniqueName") uniqueNameIndex = i;
                    else if (header == "Story") storyIndex = i;
                }

                // پردازش داده‌ها
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;

                    var values = lines[i].Split(',');

                    // Rows shorter than the label or unique name index are skipped rather than
                    // padded.
                    if (values.Length > Math.Max(labelIndex, uniqueNameIndex))
                    {
                        var label = CleanCSVField(values[labelIndex]);
                        var uniqueName = CleanCSVField(values[uniqueNameIndex]);
                        var story = CleanCSVField(values[storyIndex]);

                        // تشخیص ستون بر اساس مقطع (نوع مقطع در فایل مدل) — با fallback به لیبل/story
                        if (IsColumnBySection(uniqueName, label, story))
                        {
                            if (!columnUniqueNames.Contains(uniqueName))
                            {
                                columnUniqueNames.Add(uniqueName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در شناسایی ستون‌ها از CSV: {ex.Message}");
            }

            return columnUniqueNames;
        }

        /// <summary>
        /// تشخیص اینکه یک فریم «ستون» است — بر اساس نوع مقطع (منبع اصلی، پایدار)
        /// با fallback به لیبل و story برای مدل‌های خاص.
        /// </summary>
        private bool IsColumnBySection(string uniqueName, string fallbackLabel, string fallbackStory)
        {
            // Detection tries several sources in order. The DesignType in the rectangle geometry
            // table decides first: Column means true, Beam and Brace mean false. Then comes
            // presence in the column reinforcement data (true), then presence in the beam section
            // names (false). When none of these applies, or the reader is missing, IsColumnLabel
            // decides from the label and story.
            try
            {
                if (!string.IsNullOrEmpty(uniqueName) && _sapModel != null && _sectionReader != null)
                {
                    string propName = "";
                    string autoProp = "";
                    if (_sapModel.FrameObj.GetSection(uniqueName, ref propName, ref autoProp) == 0 && !string.IsNullOrEmpty(propName))
                    {
                        string clean = propName.Trim();

                        // اگر هندسه این مقطع در جدول‌های خوانده‌شده وجود داشت
                        EtabsSectionReader.RectSectionGeometry rectGeo;
                        // The lookup uses the trimmed property name. A section missing from the
                        // geometry table, or one whose DesignType is empty or has another value,
                        // goes on to the table checks below.
                        if (_sectionReader.RectGeometry.TryGetValue(clean, out rectGeo))
                        {
                            // مهمترین شاخص: نوع طراحی در فایل مدل
                            if (!string.IsNullOrEmpty(rectGeo.DesignType))
                            {
                                string designType = rectGeo.DesignType.Trim();
                                if (designType.Equals("Column", StringComparison.OrdinalIgnoreCase))
                                    return true;
                                if (designType.Equals("Beam", StringComparison.OrdinalIgnoreCase))
                                    return false;
                                if (designType.Equals("Brace", StringComparison.OrdinalIgnoreCase))
                                    return false; // بادبند ستون نیست
                            }
                        }

                        // به صورت fallback: وجود مقطع در جدول آرماتور ستون
                        if (_sectionReader.GetColumnSection(clean) != null)
                            return true;

                        // Being in the column reinforcement data wins over being listed as a beam,
                        // because the column check runs first. A known beam section returns false
                        // without reaching the label fallback.
                        if (_sectionReader.BeamSectionNames.Contains(clean))
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any API or lookup error is only logged, and the decision falls through to the
                // label and story check.
                _logger.Warn($"تشخیص نوع مقطع از روی سکشن ناموفق بود ({uniqueName}): {ex.Message} — fallback به نام.");
            }

            // fallback — لیبل و story (روش قبلی، برای مدل‌های خاص یا داده‌های پایه ناقص)
            return IsColumnLabel(fallbackLabel, fallbackStory);
        }
        
        /// <summary>
        /// تشخیص اینکه آیا لیبل متعلق به ستون است
        /// </summary>
        private bool IsColumnLabel(string label, string story)
        {
            // The label is trimmed and upper-cased before the prefix test, so "c12" and " C5" both
            // count as columns. A label such as B5 still counts when its story name contains COL
            // in any case, for example "col-zone".
            if (string.IsNullOrEmpty(label)) return false;

            // ستون‌ها معمولاً با C شروع می‌شوند
            if (label.ToUpper().Trim().StartsWith("C"))
            {
                return true;
            }

            // یا در طبقه‌ای با نام COL یا Column باشند
            if (!string.IsNullOrEmpty(story) && story.ToUpper().Contains("COL"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Trims, then removes one pair of surrounding double quotes: "\"C1\"" becomes C1, while
        /// quotes inside the value and a quote on only one side are kept.
        /// </summary>
        private string CleanCSVField(string field)
        {
            var cleaned = field.Trim();
            if (cleaned.StartsWith("\"") && cleaned.EndsWith("\""))
            {
                cleaned = cleaned.Substring(1, cleaned.Length - 2);
            }
            return cleaned;
        }

        /// <summary>
        /// Writes the same overwrite value to item 1 for every column, whatever framingType is.
        /// framingType changes only the text in the log and report. A failure or exception for one
        /// column is counted and the loop continues with the rest.
        /// </summary>
        private void SetFrameTypeForColumns(List<string> columnUniqueNames, string framingType)
        {
            try
            {
                int successCount = 0;
                int errorCount = 0;

                _logger.Info($"تنظیم Design Settings برای {columnUniqueNames.Count} ستون...");

                // framingType: 1=Intermediate, 2=Special
                // در طراحی همیشه Framing Type (Item=1) برابر 1 = Sway Special تنظیم می‌شود
                int framingValue = 1;

                string typeName = framingType == "2" ? "Special" : "Intermediate";
                _logger.Info($"نوع قاب: {typeName} (در طراحی: Sway Special)");

                foreach (string uniqueName in columnUniqueNames)
                {
                    try
                    {
                        if (_sapModel.DesignConcrete.ACI318_14.SetOverwrite(uniqueName, 1, (double)framingValue, eItemType.Objects) == 0)
                        {
                            successCount++;
                        }
                        else
                        {
                            errorCount++;
                        }
                    }
                    catch (Exception)
                    {
                        errorCount++;
                    }

                }

                _report.AppendLine($"تنظیمات قاب: نمایش={typeName}, طراحی=Sway Special");
                _report.AppendLine($"موفق={successCount}, خطا={errorCount}");
                _logger.Info($"تنظیم ستون‌ها: موفق={successCount}, خطا={errorCount}");

            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در تنظیم نوع قاب: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// All load cases and combinations are selected for output before analysis, so the design
        /// and the exported envelope cover every case. Analysis must finish with code 0 before
        /// design starts, and any non-zero code throws and ends the current run or pass.
        /// </summary>
        private void RunAnalysisAndConcreteDesign()
        {
            try
            {
                _logger.Info("در حال اجرای تحلیل...");

                // انتخاب تمام حالات بارگذاری و ترکیبات برای خروجی
                ETABS.Core.Services.OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, null);

                int ret = _sapModel.Analyze.RunAnalysis();
                if (ret != 0)
                {
                    throw new Exception($"خطا در اجرای تحلیل - کد: {ret}");
                }

                _logger.Info("تحلیل تکمیل شد - شروع طراحی...");

                ret = _sapModel.DesignConcrete.StartDesign();
                if (ret != 0)
                {
                    throw new Exception($"خطا در اجرای طراحی - کد: {ret}");
                }

                _report.AppendLine("تحلیل و طراحی انجام شد");
                _logger.Info("طراحی تکمیل شد");
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در تحلیل/طراحی: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Writes the joint envelope table straight to csvFilePath. A non-zero return throws, so a
        /// failed export ends the run or the current pass before any ratios are read.
        /// </summary>
        private void ExportConcreteJointEnvelopeResults(string csvFilePath)
        {
            try
            {
                _logger.Info("استخراج نتایج Concrete Joint Envelope...");

                string[] fieldsKeysIncluded = null;
                int numRecords = 0;

                int ret = _sapModel.DatabaseTables.GetTableForDisplayCSVFile(
                    "Concrete Joint Envelope - ACI 318-14",
                    ref fieldsKeysIncluded,
                    "",
                    ref numRecords,
                    csvFilePath);

                if (ret == 0)
                {
                    _report.AppendLine($"نتایج استخراج شد: {Path.GetFileName(csvFilePath)}");
                    _logger.Info($"نتایج استخراج شد: {csvFilePath}");
                }
                else
                {
                    throw new Exception($"خطا در استخراج نتایج - کد: {ret}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خطا در استخراج نتایج: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// تحلیل نسبت‌های برش چشمه اتصال - بهبود یافته
        /// </summary>
        private List<string> AnalyzeJSRatios(string csvFilePath, double majorRatioLimit, double minorRatioLimit)
        {
            // Returns pipe-separated records for every row whose major or minor ratio exceeds its
            // limit. A missing file, a header-only file or missing key columns give an empty list,
            // and any exception is logged and returns the records collected so far.
            var problematicColumns = new List<string>();

            try
            {
                if (!File.Exists(csvFilePath))
                {
                    _logger.Error($"فایل CSV یافت نشد: {csvFilePath}");
                    return problematicColumns;
                }

                string[] lines = File.ReadAllLines(csvFilePath);
                if (lines.Length < 2) return problematicColumns;

                var headers = lines[0].Split(',');

                int jsMajorIndex = -1;
                int jsMinorIndex = -1;
                int uniqueNameIndex = -1;
                int storyIndex = -1;
                int labelIndex = -1;

                // پیدا کردن ایندکس‌های ستون‌های مورد نیاز
                for (int i = 0; i < headers.Length; i++)
                {
                    var header = CleanCSVField(headers[i]);

                    // Several header spellings are accepted, with spaces ignored and case ignored
                    // for two of them. The first matching column wins, because the index is taken
                    // only while still -1. The else-if chain means one header can fill only one
                    // index.
                    if (jsMajorIndex == -1 && (header == "JS Major Ratio" ||
                                                header == "JtShrRatioMajor" ||
                                                header == "JointShearMajor" ||
                                                header.Replace(" ", "").Equals("JSMajorRatio", StringComparison.OrdinalIgnoreCase) ||
                                                header.Replace(" ", "").Equals("JtShrRatioMajor", StringComparison.OrdinalIgnoreCase)))
                    {
                        jsMajorIndex = i;
                    }
                    else if (jsMinorIndex == -1 && (header == "JS Minor Ratio" ||
                                                    header == "JtShrRatioMinor" ||
                                                    header == "JointShearMinor" ||
                                                    header.Replace(" ", "").Equals("JSMinorRatio", StringComparison.OrdinalIgnoreCase) ||
                                                    header.Replace(" ", "").Equals("JtShrRatioMinor", StringComparison.OrdinalIgnoreCase)))
                    {
                        jsMinorIndex = i;
                    }
                    else if (header == "UniqueName")
                    {
                        uniqueNameIndex = i;
                    }
                    else if (header == "Story")
                    {
                        storyIndex = i;
                    }
                    else if (header == "Label")
                    {
                        labelIndex = i;
                    }
                }

                // Only the two ratio columns and UniqueName are checked here; Story and Label are
                // read further down by their stored indexes.
                if (jsMajorIndex == -1 || jsMinorIndex == -1 || uniqueNameIndex == -1)
                {
                    _logger.Error("ستون‌های مورد نیاز در CSV یافت نشد");
                    return problematicColumns;
                }

                // پردازش داده‌ها
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;

                    var values = lines[i].Split(',');

                    // The length test covers the ratio indexes only; rows with too few fields for
                    // them are skipped.
                    if (values.Length > Math.Max(jsMajorIndex, jsMinorIndex))
                    {
                        var story = CleanCSVField(values[storyIndex]);
                        var uniqueName = CleanCSVField(values[uniqueNameIndex]);
                        var label = CleanCSVField(values[labelIndex]);
                        var jsMajorStr = CleanCSVField(values[jsMajorIndex]);
                        var jsMinorStr = CleanCSVField(values[jsMinorIndex]);

                        // Parsing uses the current culture. A row whose ratio cell is blank or not
                        // numeric is skipped rather than flagged.
                        if (double.TryParse(jsMajorStr, out double jsMajor) &&
                            double.TryParse(jsMinorStr, out double jsMinor))
                        {
                            // The comparison is strict: with limits of 1.0, a row with 1.02 and
                            // 0.80 is flagged, while a row with 1.00 and 1.00 passes.
                            if (jsMajor > majorRatioLimit || jsMinor > minorRatioLimit)
                            {
                                // Field order and the pipe separator must stay in step with the
                                // split in CreateColumnInfoList, which reads the same five
                                // positions.
                                string columnData = $"{story}|{label}|{uniqueName}|{jsMajor}|{jsMinor}";
                                problematicColumns.Add(columnData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در تحلیل JS Ratios: {ex.Message}");
            }

            return problematicColumns;
        }

        /// <summary>
        /// The summary goes only to the log. At most ten reasons are listed, so thirteen reasons
        /// show ten lines plus a note that three more exist.
        /// </summary>
        private void ShowOptimizationResult(OptimizationResult result)
        {
            string message = "نتایج بهینه‌سازی:\n\n" +
                           $"تعداد کل ستون‌ها: {result.TotalColumns}\n" +
                           $"ستون‌های ارتقا یافته: {result.UpgradedColumns}\n" +
                           $"ستون‌های ناموفق: {result.FailedColumns}\n" +
                           $"تعداد مراحل: {result.TotalIterations}\n" +
                           $"زمان اجرا: {result.Duration.TotalMinutes:F2} دقیقه";

            if (result.FailedReasons.Count > 0)
            {
                message += "\n\nدلایل عدم ارتقا:\n";
                message += string.Join("\n", result.FailedReasons.Take(10));

                if (result.FailedReasons.Count > 10)
                {
                    message += $"\n... و {result.FailedReasons.Count - 10} دلیل دیگر";
                }
            }

            _logger.Info(message);
        }

        /// <summary>
        /// Appends a summary, at most twenty failure reasons and a list of the files in the output
        /// folder, then writes the whole buffer. Any exception is only logged, so a failed save
        /// never breaks the run's return value.
        /// </summary>
        private void SaveFinalReport(OptimizationResult result)
        {
            try
            {
                _report.AppendLine();
                _report.AppendLine("=".PadRight(60, '='));
                _report.AppendLine("خلاصه نهایی");
                _report.AppendLine("=".PadRight(60, '='));
                _report.AppendLine($"تاریخ پایان: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
                _report.AppendLine($"مدت زمان: {result.Duration.TotalMinutes:F2} دقیقه");
                _report.AppendLine($"تعداد کل ستون‌ها: {result.TotalColumns}");
                _report.AppendLine($"ستون‌های ارتقا یافته: {result.UpgradedColumns}");
                _report.AppendLine($"ستون‌های ناموفق: {result.FailedColumns}");
                _report.AppendLine($"تعداد مراحل: {result.TotalIterations}");

                if (result.FailedReasons.Count > 0)
                {
                    _report.AppendLine();
                    _report.AppendLine("دلایل عدم ارتقا:");
                    foreach (var reason in result.FailedReasons.Take(20))
                    {
                        _report.AppendLine($"  - {reason}");
                    }
                    if (result.FailedReasons.Count > 20)
                    {
                        _report.AppendLine($"  - و {result.FailedReasons.Count - 20} دلیل دیگر...");
                    }
                }

                _report.AppendLine();
                _report.AppendLine("فایل‌های خروجی:");

                // Lists only the top level of the output folder. Sizes use integer division, so a
                // 1500-byte file shows 1 KB and anything under 1024 bytes shows 0 KB. The report
                // file itself appears only when an earlier save has already created it.
                var files = Directory.GetFiles(_folderPath, "*.*", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    _report.AppendLine($"  - {fileInfo.Name} ({fileInfo.Length / 1024} KB)");
                }

                SaveReport();
                _logger.Info($"گزارش ذخیره شد: {_reportFilePath}");
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ذخیره گزارش: {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites the report file with the full buffer in UTF-8. A write failure is logged and
        /// otherwise ignored.
        /// </summary>
        private void SaveReport()
        {
            try
            {
                File.WriteAllText(_reportFilePath, _report.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ذخیره فایل گزارش: {ex.Message}");
            }
        }

        /// <summary>
        /// بررسی نیاز ستون به ارتقا بر اساس حدود مجاز نسبت برش چشمه
        /// </summary>
        private bool NeedsUpgrade(ColumnInfo column)
        {
            return column.JsMajorRatio > _majorRatioLimit || column.JsMinorRatio > _minorRatioLimit;
        }

        #region Classes

        /// <summary>
        /// Describes one frame section. The upgrade search compares width, height, bar count and
        /// bar size to rank sections and tell whether one is larger than another.
        /// </summary>
        public class SectionInfo
        {
            public string Name { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public int RebarCount { get; set; }
            public int RebarSize { get; set; }

            /// <summary>
            /// Area ignores rebar, so sections with the same dimensions tie on area and are then
            /// ordered by bar count and bar size in the candidate searches.
            /// </summary>
            public double Area => Width * Height;

            /// <summary>
            /// Equality uses name, width and height only. Rebar does not count, which matters for
            /// the List.Contains checks on failed sections.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is SectionInfo other)) return false;
                return Name == other.Name && Width == other.Width && Height == other.Height;
            }

            public override int GetHashCode()
            {
                // Combines the same three fields as Equals, so equal sections always produce equal
                // hash codes.
                return ((17 * 23 + (Name?.GetHashCode() ?? 0)) * 23 + Width.GetHashCode()) * 23 + Height.GetHashCode();
            }

            public override string ToString()
            {
                return $"{Name} ({Width}×{Height}) - {RebarCount}#{RebarSize}";
            }

            /// <summary>
            /// Larger in one dimension and no smaller in the other is better: from 40x40, both
            /// 40x50 and 50x40 qualify, while 50x35 does not. At equal dimensions, more bars wins
            /// regardless of size, so 12#14 beats 8#16, and at equal dimensions and count, a larger
            /// bar size wins.
            /// </summary>
            public bool IsBetterThan(SectionInfo current)
            {
                // بهتر = عرض و ارتفاع بزرگتر و آرماتور بیشتر
                if (Width >= current.Width && Height >= current.Height)
                {
                    if (Width > current.Width || Height > current.Height)
                    {
                        return true;
                    }
                }

                if (Width == current.Width && Height == current.Height && RebarCount > current.RebarCount)
                    return true;

                if (Width == current.Width && Height == current.Height &&
                    RebarCount == current.RebarCount && RebarSize > current.RebarSize)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Holds one frame's story, label, unique name, current section and joint shear ratios.
        /// Columns added by EnrichColumnsWithAllSiblings carry ratios of 0, because they come from
        /// the model rather than from the envelope CSV.
        /// </summary>
        public class ColumnInfo
        {
            public string UniqueName { get; set; }
            public string Story { get; set; }
            public string Label { get; set; }
            public SectionInfo Section { get; set; }
            public double JsMajorRatio { get; set; }
            public double JsMinorRatio { get; set; }

            public override string ToString()
            {
                return $"{Story}-{Label} (JS Major: {JsMajorRatio:F2}, Minor: {JsMinorRatio:F2})";
            }
        }

        public class ColumnGroup
        {
            public string BaseLabel { get; set; }
            public List<ColumnInfo> Columns { get; set; } = new List<ColumnInfo>();

            public List<ColumnInfo> GetSortedColumns()
            {
                return Columns.OrderBy(c => GetStoryLevel(c.Story)).ToList();
            }

            private int GetStoryLevel(string storyName)
            {
                var match = Regex.Match(storyName, @"\d+");
                return match.Success ? int.Parse(match.Value) : 0;
            }
        }

        /// <summary>
        /// Counts and timing for a run or a pass. Duration is simply EndTime minus StartTime, so it
        /// is zero when neither is set, and FailedReasons starts as an empty list.
        /// </summary>
        public class OptimizationResult
        {
            public int TotalColumns { get; set; }
            public int UpgradedColumns { get; set; }
            public int FailedColumns { get; set; }
            public int TotalIterations { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
            public TimeSpan Duration => EndTime - StartTime;
            public List<string> FailedReasons { get; set; } = new List<string>();
        }

        /// <summary>
        /// With the default of 1, a run makes a single upgrade pass followed by one rerun that
        /// reports how many columns are still flagged.
        /// </summary>
        public class LoadCaseSettings
        {
            public int MaxShearUpgradeIterations { get; set; } = 1;
        }

        #endregion

        #region Private Methods - Enhanced

        /// <summary>
        /// بهینه‌سازی ستون به ستون با در نظر گیری سایر ستون‌ها و بررسی اتصال طبقات - بهبود یافته
        /// </summary>
        private OptimizationResult OptimizeColumnsIndividually(
            Dictionary<string, List<ColumnInfo>> columnsByStory,
            List<SectionInfo> availableColumnSections,
            int iteration)
        {
            // Only columns from the flagged dictionary are upgraded. Same-label frames found
            // elsewhere in the model are added so they can serve as lower columns in the chain
            // check. Section objects are updated in place, so an upgrade made early in the pass
            // changes what later columns are compared against.
            var result = new OptimizationResult();

            try
            {
                // شناسایی تمام ستون‌ها
                var sortedStories = SortStoriesFromBottomToTop(columnsByStory.Keys.ToList());
                // Stories are ordered by the first number in their names, and columns within a
                // story keep their record order. Siblings added by enrichment are appended after
                // all of them.
                var allColumns = new List<ColumnInfo>();

                foreach (var storyName in sortedStories)
                {
                    allColumns.AddRange(columnsByStory[storyName]);
                }

                // تکمیل لیست با ستون‌های هم‌نام در طبقات دیگر
                EnrichColumnsWithAllSiblings(allColumns);

                // This count includes the siblings appended by enrichment, so it can exceed the
                // number of flagged columns.
                _report.AppendLine($"  تعداد کل ستون‌ها (شامل پایینی‌ها): {allColumns.Count}");

                // پردازش هر ستون به صورت مجزا
                int upgradeCount = 0;

                // فقط ستون‌های موجود در dict بهینه‌سازی می‌شوند؛
                // ستون‌های افزوده‌شده فقط برای ارتقای زنجیره‌ای به کار می‌روند
                var dictColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The set is case-insensitive, matching the unique-name set used during
                // enrichment, and skips empty names.
                foreach (var storyEntry in columnsByStory)
                {
                    foreach (var col in storyEntry.Value)
                    {
                        if (!string.IsNullOrEmpty(col.UniqueName))
                            dictColumns.Add(col.UniqueName);
                    }
                }

                // Flagged columns are visited in the bottom-to-top story order built above. A
                // lower flagged column is therefore usually processed before an upper one with the
                // same label, and the upper one's chain check then sees its new section.
                for (int i = 0; i < allColumns.Count; i++)
                {
                    var currentColumn = allColumns[i];

                    // فقط ستون‌های موجود در dict را بهینه‌سازی کن
                    if (!dictColumns.Contains(currentColumn.UniqueName)) continue;

                    try
                    {
                        _report.AppendLine($"    بررسی ستون {currentColumn.Label} در {currentColumn.Story}");

                        var upgraded = UpgradeColumnWithFullValidation(currentColumn, allColumns,
                                                                     availableColumnSections, ref upgradeCount);

                        // A false result counts as a failed column even when chain upgrades of
                        // lower columns were already applied while trying candidates.
                        if (upgraded)
                        {
                            result.UpgradedColumns++;
                            _report.AppendLine($"    ✅ ارتقا موفق: {currentColumn.Label}");
                        }
                        else
                        {
                            result.FailedColumns++;
                            var reason = $"ستون {currentColumn.Label} در {currentColumn.Story}: سکشن مناسب یافت نشد";
                            result.FailedReasons.Add(reason);
                            _report.AppendLine($"    ❌ {reason}");
                        }
                    }
                    catch (Exception ex)
                    {
                        result.FailedColumns++;
                        var reason = $"ستون {currentColumn.Label}: خطا - {ex.Message}";
                        result.FailedReasons.Add(reason);
                        _report.AppendLine($"    ❌ {reason}");
                    }
                }

                // upgradeCount includes chain upgrades of lower columns as well as the flagged
                // columns themselves, so it can exceed UpgradedColumns.
                _report.AppendLine($"  تعداد کل ارتقاها (شامل زنجیره‌ای): {upgradeCount}");

            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ارتقای ستون‌ها: {ex.Message}");
                result.FailedReasons.Add($"خطا کلی: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// ارتقای ستون با بررسی کامل تمام ستون‌های هم‌راستا
        /// </summary>
        private bool UpgradeColumnWithFullValidation(ColumnInfo currentColumn, List<ColumnInfo> allColumns,
                                                   List<SectionInfo> availableSections, ref int upgradeCount)
        {
            // Candidates are all sections better than the current one, tried from smallest area
            // up, then by bar count and size. From 40x40 8#16, a 40x40 12#16 section (area 1600)
            // is tried before any 40x45 section. The first candidate whose lower chain can be
            // satisfied is applied to the column.
            try
            {
                var currentSection = currentColumn.Section;
                // A null section comes from a name no parser pattern matched, and such a column
                // cannot be ranked against candidates.
                if (currentSection == null) return false;

                // سکشن‌های بزرگتر از سکشن فعلی، از کوچک به بزرگ
                var upwardSections = availableSections
                    .Where(s => s.IsBetterThan(currentSection))
                    .OrderBy(s => s.Area)
                    .ThenBy(s => s.RebarCount)
                    .ThenBy(s => s.RebarSize)
                    .ToList();

                // No better section exists when the column already holds the largest one
                // available, so there is nothing to try.
                if (upwardSections.Count == 0)
                {
                    _logger.Warn($"هیچ سکشن بزرگتری برای {currentColumn.Label} در {currentColumn.Story} یافت نشد");
                    return false;
                }

                // بررسی هر سکشن کاندید همراه با ستون‌های پایینی
                foreach (var candidateSection in upwardSections)
                {
                    // Each lower upgrade inside the chain check is written to the model
                    // immediately. If a candidate's chain fails partway, or the final apply fails,
                    // the columns already changed keep their new sections while the next candidate
                    // is tried.
                    if (CheckAndUpgradeAllLowerColumns(currentColumn, candidateSection, allColumns, availableSections, ref upgradeCount))
                    {
                        // اگر ارتقای ستون‌های پایینی موفق بود، ستون فعلی ارتقا می‌یابد
                        if (ApplySectionUpgrade(currentColumn, candidateSection))
                        {
                            // Counted on top of the chain upgrades made inside
                            // CheckAndUpgradeAllLowerColumns.
                            upgradeCount++;
                            _logger.Info($"✅ ارتقای {currentColumn.Label} در {currentColumn.Story} به {candidateSection.Name}");
                            return true;
                        }
                    }
                }

                _logger.Warn($"❌ سکشن مناسب برای {currentColumn.Label} در {currentColumn.Story} یافت نشد");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ارتقا {currentColumn.Label}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// بررسی و ارتقای تمام ستون‌های پایینی - روش جدید زنجیره ای
        /// </summary>
        private bool CheckAndUpgradeAllLowerColumns(ColumnInfo currentColumn, SectionInfo candidateSection,
                                                  List<ColumnInfo> allColumns, List<SectionInfo> availableSections,
                                                  ref int upgradeCount)
        {
            // پیدا کردن تمام ستون‌های هم‌نام در طبقات پایین‌تر
            var lowerColumnsToBase = FindAllLowerColumnsToBase(currentColumn, allColumns);

            // A column with no same-label column on a lower level, such as one on the lowest
            // story, accepts any candidate.
            if (lowerColumnsToBase.Count == 0) return true;

            // مرتب‌سازی بر اساس نزدیکی به ستون فعلی (طبقات بالاتر اول)
            lowerColumnsToBase = lowerColumnsToBase
                .OrderByDescending(c => GetStoryLevel(c.Story))
                .ToList();

            // بررسی زنجیره ای از بالا به پایین
            for (int i = 0; i < lowerColumnsToBase.Count; i++)
            {
                // Lower columns are walked from the highest level down. Each one must match the
                // section of the column directly above it, which may have just been upgraded.
                var lowerColumn = lowerColumnsToBase[i];
                var lowerCurrentSection = lowerColumn.Section;

                 // تعیین حداقل سکشن مورد نیاز برای این ستون
                 SectionInfo requiredMinSection;

                 // For example, with C1 at Story3 trying 45x45 over C1 at Story2 at 40x40 and
                 // Story1 at 50x50: Story2 fails against 45x45 and is raised to the smallest valid
                 // section, say 45x45. Story1 is then checked against Story2's new 45x45 and
                 // passes unchanged.
                 if (i == 0)
                 {
                     // اولین ستون (بالاترین): باید حداقل از کاندید بهتر باشد
                     requiredMinSection = candidateSection;
                 }
                 else
                 {
                     // ستون‌های میانی و پایین: باید حداقل از ستون بالاتر بعد از ارتقا بهتر باشد
                     requiredMinSection = lowerColumnsToBase[i - 1].Section;
                 }

                // بررسی اتصال زنجیره ای
                if (!IsSectionValidForLower(lowerCurrentSection, requiredMinSection))
                {
                    _logger.Info($"ستون {lowerColumn.Label} در {lowerColumn.Story} نیاز به ارتقا دارد");

                    // پیدا کردن حداقل سکشن لازم
                    var minRequiredSection = FindMinimumValidSection(lowerCurrentSection, requiredMinSection, availableSections);

                    // When no available section is both better than this column's current one and
                    // at least as large as the requirement, the whole candidate is rejected.
                    if (minRequiredSection != null)
                    {
                        // ارتقای ستون پایینی
                        if (ApplySectionUpgrade(lowerColumn, minRequiredSection))
                        {
                            upgradeCount++;
                            _logger.Info($"✅ ارتقای زنجیره‌ای: {lowerColumn.Label} در {lowerColumn.Story} به {minRequiredSection.Name}");

                            // به‌روزرسانی سکشن در لیست
                            lowerColumn.Section = minRequiredSection;
                        }
                        else
                        {
                            _logger.Error($"❌ خطا در ارتقای {lowerColumn.Label} در {lowerColumn.Story}");
                            // Returning false here does not undo upgrades made higher up the chain
                            // in this same call.
                            return false;
                        }
                    }
                    else
                    {
                        _logger.Error($"❌ سکشن مناسب برای {lowerColumn.Label} در {lowerColumn.Story} یافت نشد");
                        return false;
                    }
                }
            }

            // Reaching here means every lower column already met, or was raised to meet, the
            // section directly above it.
            return true;
        }

        /// <summary>
        /// پیدا کردن تمام ستون‌های هم‌نام در طبقات پایین‌تر
        /// </summary>
        private List<ColumnInfo> FindAllLowerColumnsToBase(ColumnInfo currentColumn, List<ColumnInfo> allColumns)
        {
            // Levels come from GetStoryLevel, which uses the elevations read in the constructor
            // when available. Only columns present in allColumns are searched, so the chain covers
            // flagged columns plus the siblings added by enrichment.
            var lowerColumns = new List<ColumnInfo>();
            int currentLevel = GetStoryLevel(currentColumn.Story);

            foreach (var column in allColumns)
            {
                // Lower means a strictly smaller level; a column on the same level is never
                // included. Labels match ignoring case, as in the set used during enrichment.
                if (string.Equals(column.Label, currentColumn.Label, StringComparison.OrdinalIgnoreCase) &&
                    GetStoryLevel(column.Story) < currentLevel)
                {
                    lowerColumns.Add(column);
                }
            }

            return lowerColumns;
        }

        /// <summary>
        /// بررسی معتبر بودن سکشن برای ستون پایینی
        /// </summary>
        private bool IsSectionValidForLower(SectionInfo lowerSection, SectionInfo upperSection)
        {
            // بررسی ابعاد - سکشن پایینی باید حداقل همان ابعاد را داشته باشد
            if (lowerSection.Width < upperSection.Width) return false;
            // The lower section must be at least as wide and as tall: a 40x40 lower section is not
            // valid under 40x50. Width and height are checked independently, so a 50x40 section is
            // also rejected under 40x50.
            if (lowerSection.Height < upperSection.Height) return false;

            // بررسی آرماتور - حداقل همان تعداد و سایز
            if (upperSection.RebarCount > 0 && lowerSection.RebarCount > 0 && lowerSection.RebarCount < upperSection.RebarCount) return false;
            // The rebar checks apply only when both sides have a positive bar count or size. A
            // value of 0 on either side skips that check, so sections without rebar data pass on
            // dimensions alone.
            if (upperSection.RebarSize > 0 && lowerSection.RebarSize > 0 && lowerSection.RebarSize < upperSection.RebarSize) return false;

            // Meeting both dimension checks and the applicable rebar checks is enough; a larger
            // area alone is not required.
            return true;
        }

        /// <summary>
        /// پیدا کردن حداقل سکشن معتبر برای ستون پایینی
        /// </summary>
        private SectionInfo FindMinimumValidSection(SectionInfo currentSection, SectionInfo requiredMinSection,
                                                   List<SectionInfo> availableSections)
        {
            // سکشن‌هایی که هم بهتر از فعلی باشند و هم حداقل نیاز را برآورده کنند
            var validSections = availableSections
                .Where(s => s.IsBetterThan(currentSection) && IsSectionValidForLower(s, requiredMinSection))
                .OrderBy(s => s.Area) // کمترین مساحت
                .ThenBy(s => s.RebarCount) // کمترین تعداد آرماتور
                .ThenBy(s => s.RebarSize) // کمترین سایز آرماتور
                .ToList();

            // The smallest-area section wins, with ties broken by bar count and then bar size. For
            // example, from 40x40 under a required 45x45, the valid choices 45x45 and 50x50
            // resolve to 45x45.
            return validSections.FirstOrDefault();
        }

        #endregion

        #region محاسبه سطح طبقات

        /// <summary>
        /// محاسبه سطح طبقه — بر اساس ارتفاع واقعی که از ETABS خوانده شده، با fallback به نام طبقه
        /// </summary>
        private int GetStoryLevel(string storyName)
        {
            // An empty name maps to level 0.
            if (string.IsNullOrEmpty(storyName)) return 0;

            // روش دقیق: ارتفاع واقعی طبقات که در سازنده از ETABS خوانده‌ایم
            double elev;
            // Elevations are multiplied by 1000 and truncated to int, so stories less than 0.001
            // elevation units apart can share a level. Stories read from the model are compared on
            // real height, not by name.
            if (_storyElevations != null && _storyElevations.Count > 0 && _storyElevations.TryGetValue(storyName, out elev))
                return (int)(elev * 1000);

            // Fallback: حدس از نام (برای سازگاری عقب‌رو)
            string upper = storyName.ToUpperInvariant();
            // Without an elevation, names containing ROOF, BAM, PENT or their Persian equivalents
            // map to int.MaxValue / 2, placing them above every numbered story.
            if (upper.Contains("ROOF") || upper.Contains("BAM") || upper.Contains("PENT")
                || upper.Contains("بام") || upper.Contains("روف")) return int.MaxValue / 2;

            // Otherwise the first run of digits is the level: Story12 gives 12, and a name without
            // digits gives 0.
            var match = Regex.Match(storyName, @"\d+");
            return match.Success ? int.Parse(match.Value) : 0;
        }

        /// <summary>
        /// گروه‌بندی ستون‌ها بر اساس طبقه
        /// </summary>
        private Dictionary<string, List<ColumnInfo>> GroupColumnsByStory(List<ColumnInfo> columnInfos)
        {
            // Keys use the default case-sensitive comparer, so stories spelled with different case
            // form separate groups here.
            var columnsByStory = new Dictionary<string, List<ColumnInfo>>();

            foreach (var column in columnInfos)
            {
                if (!columnsByStory.ContainsKey(column.Story))
                {
                    columnsByStory[column.Story] = new List<ColumnInfo>();
                }
                columnsByStory[column.Story].Add(column);
            }

            return columnsByStory;
        }

        /// <summary>
        /// مرتب‌سازی نام طبقات از پایین به بالا
        /// </summary>
        private List<string> SortStoriesFromBottomToTop(List<string> storyNames)
        {
            // Ordering uses the first number in each name: Story9 comes before Story10, and names
            // without digits, such as Base, sort first as 0. OrderBy is stable, so ties keep their
            // input order.
            return storyNames
                .OrderBy(story =>
                {
                    // This ordering looks only at names and ignores the elevations that
                    // GetStoryLevel uses, so the two can disagree for stories named without
                    // numbers.
                    var numMatch = Regex.Match(story, @"\d+");
                    if (!numMatch.Success) return 0;
                    return int.Parse(numMatch.Value);
                })
                .ToList();
        }

        /// <summary>
        /// Filled in the constructor with a case-insensitive comparer. It is empty when story
        /// reading failed, which makes GetStoryLevel fall back to names.
        /// </summary>
        private Dictionary<string, double> _storyElevations;
        private Dictionary<string, double> _localAxisAngles;

        /// <summary>
        /// تکمیل لیست ستون‌ها با ستون‌های هم‌نام در طبقات دیگر که در dict نیستند
        /// تا همه نمونه‌های هر ستون پیش از بهینه‌سازی شناسایی شوند
        /// </summary>
        private void EnrichColumnsWithAllSiblings(List<ColumnInfo> allColumns)
        {
            // Scans every frame in the model and appends those whose label matches a listed column
            // but whose unique name is not already present. Each added frame gets ratios of 0 and
            // its current section, so it can serve as a lower link in the chain check. Per-frame
            // errors are ignored, and any other error only logs a warning.
            try
            {
                // مجموعه لیبل‌ها و نام‌های یکتای ستون‌های موجود
                var allLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var addedUniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var col in allColumns)
                {
                    if (!string.IsNullOrEmpty(col.Label)) allLabels.Add(col.Label);
                    if (!string.IsNullOrEmpty(col.UniqueName)) addedUniqueNames.Add(col.UniqueName);
                }

                // With no labels, no frame could match, so the model-wide scan is skipped.
                if (allLabels.Count == 0) return;

                // جستجوی همه فریم‌ها در مدل و افزودن ستون‌های هم‌لیبل
                int count = 0;
                string[] frameNames = null;
                // A failing name list or an empty model leaves allColumns unchanged.
                if (_sapModel.FrameObj.GetNameList(ref count, ref frameNames) != 0 || count <= 0 || frameNames == null) return;

                int added = 0;
                foreach (string fn in frameNames)
                {
                    if (string.IsNullOrEmpty(fn) || addedUniqueNames.Contains(fn)) continue;

                    try
                    {
                        int designProc = 0;
                        _sapModel.FrameObj.GetDesignProcedure(fn, ref designProc);
                        // نگاه به label و story

                        string label = "";
                        string story = "";
                        // Label and story come from the model's own label lookup. Frames whose
                        // lookup returns a non-zero code are skipped.
                        if (_sapModel.FrameObj.GetLabelFromName(fn, ref label, ref story) != 0) continue;

                        // Label matching ignores case, consistent with FindAllLowerColumnsToBase.
                        if (string.IsNullOrEmpty(label) || !allLabels.Contains(label)) continue;

                        var col = new ColumnInfo
                        {
                            UniqueName = fn,
                            Label = label,
                            Story = story,
                            JsMajorRatio = 0,
                            JsMinorRatio = 0
                        };

                        // دریافت سکشن ستون
                        col.Section = GetColumnSectionInfo(fn);

                        allColumns.Add(col);
                        // Recording the name prevents the same frame from being added twice if it
                        // appears again in the list.
                        addedUniqueNames.Add(fn);
                        added++;
                    }
                    catch { /* فریم نامعتبر نادیده گرفته می‌شود */ }
                }

                if (added > 0) _logger.Info($"تعداد {added} ستون هم‌نام در طبقات دیگر اضافه شد");
            }
            catch (Exception ex) { _logger.Warn($"خطا در غنی‌سازی لیست ستون‌ها: {ex.Message}"); }
        }
        #endregion
        /// <summary>
        /// Static, so it is ready before the constructor runs and shared by every instance of the
        /// class.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
