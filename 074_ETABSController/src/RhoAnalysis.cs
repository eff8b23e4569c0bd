/*
 * Decides a Rho coefficient of 1.2 or 1.0 for an ETABS model through its API. ExecuteRhoControl
 * analyses the model, picks the story with the largest diaphragm drift ratio and that story's beam
 * with the largest shear, releases the beam's end moments and analyses again. A drift ratio of at
 * least 1.4 ends the run at 1.2. Otherwise it designs, saves the weakened model, reopens the
 * original file and designs again. Extract methods pass their values to the calculation methods
 * through text files in the report folder, and CheckRhoCondition reads the results to set RO.
 * reportContent and reasons collect text for RHO_Final_Report.txt, which is written on every
 * return path.
 */
using ETABS.Models;
using ETABSv1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using ETABS.Core.Services;

namespace ETABS.Controller
{
    /// <summary>
    /// کلاس مدیریت کنترل عدم قطعیت (Rho)
    /// </summary>
    public class RhoAnalysis
    {
        /// <summary>
        /// One logger is shared by all instances, and every step of the run logs through it.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The model handle is used for every analysis, design, release and table export call, and
        /// it is still used after step 10 reopens a different file through it.
        /// </summary>
        private cSapModel SapModel;
        /// <summary>
        /// The settings supply the load case names that the drift and shear filters match rows
        /// against.
        /// </summary>
        private LoadCaseSettings settings;
        /// <summary>
        /// The parameters are read for TrussFloorName while the report is written, and the
        /// constructor copies IsIrregular and NeedCheck from them.
        /// </summary>
        private RhoParameters parameters;
        /// <summary>
        /// Every CSV export, intermediate text file, saved weakened model and the final report go
        /// into this folder.
        /// </summary>
        private string reportFolder;
        /// <summary>
        /// ExecuteRhoControl sets this to 1.2 on its early exits, and CheckRhoCondition sets it to
        /// 1.0 or 1.2 on the full path. The catch block in ExecuteRhoControl does not read it and
        /// puts 1.2 in the result directly.
        /// </summary>
        private double RO = 1.2; // پیش‌فرض ایمن
        /// <summary>
        /// This is copied once in the constructor and is only echoed into the result and the
        /// report.
        /// </summary>
        private bool IsIrregular;
        /// <summary>
        /// When false, ExecuteRhoControl returns before any analysis, with Rho at 1.2.
        /// </summary>
        private bool NeedCheck;
        /// <summary>
        /// IdentifyCriticalStory, IdentifyCriticalMember_InCriticalStory, SetPartialFixity,
        /// CheckRatio and CheckRhoCondition append to this text, and CreateFinalReport writes all
        /// of it into the final report.
        /// </summary>
        private StringBuilder reportContent;
        /// <summary>
        /// On the success paths this same list object is assigned to result.Reasons, so reasons
        /// added later would also appear there. The error path does not assign it.
        /// </summary>
        private List<string> reasons;

        // متغیرهای ذخیره نتایج
        private string CriticalStory = "";
        /// <summary>
        /// Step 3 sets this member. Steps 4 and 10 then change and restore that frame's releases
        /// through it.
        /// </summary>
        private string CriticalMember = "";


        /// <summary>
        /// The constructor keeps the references and copies two flags. A null rhoParameters throws
        /// at the IsIrregular read, because nothing is validated before it.
        /// </summary>
        public RhoAnalysis(ref cSapModel sapModel, LoadCaseSettings loadCaseSettings,
                          RhoParameters rhoParameters, string outputFolder)
        {
            // The ref parameter is only read. The caller's variable is never reassigned by this
            // class.
            SapModel = sapModel;
            settings = loadCaseSettings;
            parameters = rhoParameters;
            reportFolder = outputFolder;
            IsIrregular = rhoParameters.IsIrregular;
            NeedCheck = rhoParameters.NeedCheck;
            reportContent = new StringBuilder();
            reasons = new List<string>();
        }

        /// <summary>
        /// اجرای کامل کنترل عدم قطعیت (Rho)
        /// </summary>
        public RhoResult ExecuteRhoControl()
        {
            // These two fields are filled before the try, so the report written on the error path
            // still shows them.
            var result = new RhoResult
            {
                IsIrregular = IsIrregular,
                WorkingDirectory = reportFolder
            };

            // Each return path subtracts this value to fill DurationMinutes.
            DateTime startTime = DateTime.Now;

            // Exceptions thrown by the steps below, including the ones this method throws itself,
            // end in the catch block. There the result gets Success=false and Rho 1.2.
            try
            {
                _logger.Info("🔵 شروع کنترل عدم قطعیت (Rho)");
                OutputSelectionHelper.SelectAllCasesAndCombosForOutput(SapModel);
                // ایجاد گزارش اولیه
                reportContent.AppendLine("=".PadRight(60, '='));
                reportContent.AppendLine("گزارش کنترل عدم قطعیت (Rho)");
                reportContent.AppendLine("=".PadRight(60, '='));
                reportContent.AppendLine($"تاریخ: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
                reportContent.AppendLine($"سازه نامنظم: {(IsIrregular ? "بله" : "خیر")}");
                reportContent.AppendLine($"طبقه خرپشته: {parameters.TrussFloorName}");
                reportContent.AppendLine($"نیاز به کنترل: {(NeedCheck ? "بله" : "خیر")}");
                reportContent.AppendLine();

                // With no check needed, the run returns before the model is touched, so no CSV or
                // model file is produced. Only the final report is written.
                if (!NeedCheck)
                {
                    RO = 1.2;
                    reasons.Add("بر اساس تنظیمات، نیاز به کنترل نیست - Rho=1.2");
                    _logger.Info("✅ نیاز به کنترل نیست - Rho=1.2");

                    result.Success = true;
                    result.RhoCoefficient = RO;
                    result.Message = "Rho=1.2 (بدون نیاز به کنترل)";
                    result.Reasons = reasons;
                    result.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;

                    CreateFinalReport(result);
                    return result;
                }

                // ===========================================
                // 1. بررسی اتصال به ETABS
                // ===========================================
                if (SapModel == null)
                {
                    // A null model becomes an exception handled by the catch below, not a crash.
                    throw new Exception("خطا در اتصال به ETABS");
                }

                _logger.Info("مرحله 1: تحلیل مدل...");
                // A non-zero return code from RunAnalysis stops the run through the catch block.
                // The later RunAnalysis calls do not check their codes.
                int ret = SapModel.Analyze.RunAnalysis();
                if (ret != 0)
                {
                    throw new Exception($"خطا در تحلیل - کد: {ret}");
                }
                _logger.Info("✅ تحلیل با موفقیت انجام شد");

                // ===========================================
                // 2. شناسایی طبقه بحرانی
                // ===========================================
                _logger.Info("مرحله 2: شناسایی طبقه بحرانی...");
                // An empty name means the table export or the parse failed, or no row qualified.
                // In every such case the run stops with an error result.
                CriticalStory = IdentifyCriticalStory(parameters.TrussFloorName);
                if (string.IsNullOrEmpty(CriticalStory))
                {
                    throw new Exception("خطا در شناسایی طبقه بحرانی");
                }
                _logger.Info($"✅ طبقه بحرانی: {CriticalStory}");

                // ===========================================
                // 3. شناسایی عضو بحرانی در طبقه بحرانی
                // ===========================================
                _logger.Info("مرحله 3: شناسایی عضو بحرانی...");
                // The member is searched only within the story found in step 2, and an empty
                // result stops the run.
                CriticalMember = IdentifyCriticalMember_InCriticalStory(CriticalStory);
                if (string.IsNullOrEmpty(CriticalMember))
                {
                    throw new Exception("خطا در شناسایی عضو بحرانی");
                }
                _logger.Info($"✅ عضو بحرانی: {CriticalMember}");

                // ===========================================
                // 4. فعال‌سازی Partial Fixity
                // ===========================================
                _logger.Info("مرحله 4: فعال‌سازی Partial Fixity...");
                // The model is unlocked before the releases are read and changed, because it was
                // locked by the step 1 analysis.
                ret = SapModel.SetModelIsLocked(false);
                // The member's own releases, put back on the reopened model in step 10.
                bool[] ownI = null, ownJ = null; double[] ownSI = null, ownSJ = null;
                // The member's release flags and spring values are taken before SetPartialFixity
                // overwrites all six flags at both ends. If this call leaves ownI null, step 10
                // restores nothing.
                ret = SapModel.FrameObj.GetReleases(CriticalMember, ref ownI, ref ownJ, ref ownSI, ref ownSJ);
                // SetPartialFixity rethrows its failures, so a failed selection or release setting
                // ends the run here through the catch block.
                SetPartialFixity(CriticalMember, true);
                _logger.Info("✅ Partial Fixity فعال شد");

                // ===========================================
                // 5. تحلیل مجدد با Partial Fixity
                // ===========================================
                _logger.Info("مرحله 5: تحلیل مجدد...");
                // This analysis runs with the moment releases in place, so the drift table read
                // next reflects the weakened member.
                ret = SapModel.Analyze.RunAnalysis();
                _logger.Info("✅ تحلیل مجدد انجام شد");

                // ===========================================
                // 6. بررسی نسبت
                // ===========================================
                _logger.Info("مرحله 6: بررسی نسبت...");
                // The first matching row with a ratio of at least 1.4 returns Rho 1.2 with
                // ConditionMet true. The weakened model is left open as it is, and none of the
                // design or restore steps run.
                if (CheckRatio(parameters.TrussFloorName))
                {
                    RO = 1.2;
                    reasons.Add("نسبت Drift >= 1.4 - Rho=1.2");
                    _logger.Info("✅ RATIO >= 1.4 - Rho=1.2");

                    result.Success = true;
                    result.RhoCoefficient = RO;
                    result.CriticalStory = CriticalStory;
                    result.CriticalMember = CriticalMember;
                    result.ConditionMet = true;
                    result.Message = "Rho=1.2 (نسبت >= 1.4)";
                    result.Reasons = reasons;
                    result.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;

                    CreateFinalReport(result);
                    return result;
                }

                // ===========================================
                // 7. طراحی بتن
                // ===========================================
                _logger.Info("مرحله 7: طراحی بتن...");
                // The weakened model is designed so that the envelope tables exported in steps 8
                // and 9 hold its design values.
                ret = SapModel.DesignConcrete.StartDesign();

                // ===========================================
                // 8. خواندن لنگر و برش ستون‌های ضعیف شده
                // ===========================================
                _logger.Info("مرحله 8: استخراج نتایج ستون‌های ضعیف شده...");
                // This writes column_weakened_results.txt. The write happens only if at least one
                // bottom-location row of the critical story is found.
                ExtractColumnResults_Weakened(CriticalStory);

                // ===========================================
                // 9. خواندن لنگر تیرهای ضعیف شده
                // ===========================================
                _logger.Info("مرحله 9: استخراج نتایج تیرهای ضعیف شده...");
                // This writes the two weakened beam moment files from the flexure envelope rows of
                // the critical story.
                ExtractBeamResults_Weakened(CriticalStory);

                // ===========================================
                // 10. ذخیره مدل و باز کردن دوباره
                // ===========================================
                // مسیر مدل اصلی پیش از Save As گرفته می‌شود تا همان (بدون آزادسازی) دوباره باز شود
                string currentFilePath = SapModel.GetModelFilename(true);
                // The timestamp has one-second resolution, so two runs started within the same
                // second share a file name and the second Save overwrites the first.
                string tempModelPath = Path.Combine(reportFolder,
                    $"Model_Weakened_{DateTime.Now:yyyyMMdd_HHmmss}.EDB");
                // The weakened state is kept as its own EDB file in the report folder before the
                // original path is reopened.
                ret = SapModel.File.Save(tempModelPath);

                // Steps 11 and 12 analyse, design and read the original model reopened here.
                ret = SapModel.File.OpenFile(currentFilePath);
                // ETABS saves the model before each analysis, so the reopened file can carry the
                // release of step 4; the member's own releases are then put back.
                bool[] nowI = null, nowJ = null; double[] nowSI = null, nowSJ = null;
                // The member's releases are read on the reopened file so they can be compared with
                // the ones captured in step 4.
                ret = SapModel.FrameObj.GetReleases(CriticalMember, ref nowI, ref nowJ, ref nowSI, ref nowSJ);
                // Only the boolean flags of both ends are compared. Restoring happens only when
                // both reads produced arrays and the flags differ, so equal flags with different
                // spring values are left as they are.
                if (ownI != null && nowI != null && !(ownI.SequenceEqual(nowI) && ownJ.SequenceEqual(nowJ)))
                {
                    // The reopened model is unlocked before its releases are edited.
                    ret = SapModel.SetModelIsLocked(false);
                    // The arrays captured in step 4 are written back, spring values included, for
                    // this single object.
                    ret = SapModel.FrameObj.SetReleases(CriticalMember, ref ownI, ref ownJ, ref ownSI, ref ownSJ, eItemType.Objects);
                }

                // ===========================================
                // 11. تحلیل و طراحی مجدد
                // ===========================================
                ret = SapModel.Analyze.RunAnalysis();
                // The original model is designed again so that the envelope tables read in step 12
                // hold its values, not those of the weakened model.
                ret = SapModel.DesignConcrete.StartDesign();

                // ===========================================
                // 12. خواندن نتایج مدل اصلی
                // ===========================================
                _logger.Info("مرحله 10: استخراج نتایج ستون‌های اصلی...");
                // The original column values are written before CalculateColumnRatios runs,
                // because that method reads both text files and pairs them line by line.
                ExtractColumnResults_Original(CriticalStory);
                // This writes column_ratios.txt, which CheckRhoCondition reads in the next step.
                CalculateColumnRatios();

                _logger.Info("مرحله 11: استخراج نتایج تیرهای اصلی...");
                // The original beam moments for the same CriticalStory are extracted so they pair
                // up with the weakened ones from step 9.
                ExtractBeamResults_Original(CriticalStory);
                // The percentages are written to beam_negative_reductions.txt and
                // beam_positive_reductions.txt for CheckRhoCondition.
                CalculateBeamReductionPercentages();

                // ===========================================
                // 13. بررسی شرایط نهایی
                // ===========================================
                _logger.Info("مرحله 12: بررسی شرایط نهایی Rho...");
                // This sets RO to 1.0 or 1.2 and adds the deciding reason to the shared reasons
                // list.
                CheckRhoCondition();

                result.Success = true;
                result.RhoCoefficient = RO;
                result.CriticalStory = CriticalStory;
                result.CriticalMember = CriticalMember;
                // This is true whenever CheckRhoCondition left RO at 1.2, and that includes its
                // own error fallback.
                result.ConditionMet = (RO == 1.2);
                // The default double formatting gives "Rho=1" when RO is 1.0 and "Rho=1.2" when RO
                // is 1.2.
                result.Message = $"Rho={RO}";
                result.Reasons = reasons;
                result.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;

                CreateFinalReport(result);

                _logger.Info($"✅ کنترل Rho تکمیل شد - Rho={RO}");
                return result;
            }
            catch (Exception ex)
            {
                // Only the message is logged here, without the stack trace.
                _logger.Error($"❌ خطا در کنترل Rho: {ex.Message}");

                // On this path CriticalStory, CriticalMember and Reasons are not copied into the
                // result, even when the steps before the failure found them.
                result.Success = false;
                result.Message = $"خطا: {ex.Message}";
                // RhoCoefficient is forced to 1.2 whatever RO currently holds.
                result.RhoCoefficient = 1.2;
                result.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;

                // The report is still written, so the folder gets a final report even for a failed
                // run.
                CreateFinalReport(result);
                return result;
            }
        }

        // ===========================================
        // متدهای کمکی
        // ===========================================

        /// <summary>
        /// شناسایی طبقه بحرانی
        /// </summary>
        private string IdentifyCriticalStory(string trussFloorName)
        {
            // This is the same table that CheckRatio exports again after the re-analysis, into a
            // different CSV file.
            const string TABLE_NAME = "Diaphragm Max Over Avg Drifts";
            string csvPath = Path.Combine(reportFolder, "01_diaphragm_drifts.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            // The comma passed as the last export argument matches the Split(',') used on every
            // row below.
            string tableVersion = ",";

            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            // A failed export returns an empty name, which ExecuteRhoControl turns into an
            // exception.
            if (ret != 0)
            {
                _logger.Error($"خطا در استخراج جدول Diaphragm Drifts - کد: {ret}");
                return "";
            }

            try
            {
                // A read or parse exception, including a NullReferenceException from a null
                // trussFloorName in the filter, is caught below and returns an empty name.
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                // The best value starts at 0.0, so only rows with a positive parsed value can be
                // picked. If none qualify, the empty name is returned.
                double maxRatio = 0.0;
                string criticalStory = "";

                // Row 0 is the header. Each data row needs at least 8 fields: the story is at
                // index 0, the case at index 1 and the ratio at index 7.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 8)
                    {
                        string story = parts[0].Trim();
                        string loadCase = parts[1].Trim().ToUpper();
                        string maxDrift = parts[7].Trim();

                        // The case only has to contain one of the four eccentric case names as a
                        // substring, ignoring case, so longer case names that include one also
                        // match. Stories whose name contains the truss floor name are skipped.
                        if ((loadCase.Contains(settings.EXNName.ToUpper()) ||
                             loadCase.Contains(settings.EXPName.ToUpper()) ||
                             loadCase.Contains(settings.EYNName.ToUpper()) ||
                             loadCase.Contains(settings.EYPName.ToUpper())) &&
                            !story.ToUpper().Contains(trussFloorName.ToUpper()))
                        {
                            if (double.TryParse(maxDrift, out double drift))
                            {
                                // A strictly greater test means that on ties the earlier row keeps
                                // the pick. For example, rows Story3 1.18, Story2 1.25 and Story1
                                // 1.25 yield Story2.
                                if (drift > maxRatio)
                                {
                                    maxRatio = drift;
                                    criticalStory = story;
                                }
                            }
                        }
                    }
                }

                // The report gets the chosen story and its ratio with three decimals.
                reportContent.AppendLine($"طبقه بحرانی: {criticalStory} (نسبت: {maxRatio:F3})");
                return criticalStory;
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در تحلیل فایل CSV: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// شناسایی عضو بحرانی در طبقه بحرانی
        /// </summary>
        private string IdentifyCriticalMember_InCriticalStory(string criticalStory)
        {
            const string TABLE_NAME = "Element Forces - Beams";
            string csvPath = Path.Combine(reportFolder, "02_beam_forces.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            // The beam force table is exported from the model as it was analysed in step 1, before
            // any release is set.
            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            if (ret != 0)
            {
                _logger.Error($"خطا در استخراج Beam Forces - کد: {ret}");
                return "";
            }

            try
            {
                // Any parse or I/O exception is caught below and gives an empty name, which stops
                // the run.
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                double maxShear = 0.0;
                string criticalMember = "";
                string criticalLoadCase = "";

                // The header line is skipped, as for the other tables in this class.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    // A row needs at least 10 fields. The story is at index 0, the member name at
                    // index 2, the case at index 3, and the two shear values at indices 8 and 9.
                    if (parts.Length >= 10)
                    {
                        string story = parts[0].Trim().ToUpper();
                        string loadCase = parts[3].Trim().ToUpper();
                        string member = parts[2].Trim();

                        // Unlike the drift filters, the story here must equal the critical story
                        // exactly, ignoring case.
                        if (story == criticalStory.ToUpper())
                        {
                            double v2i = 0.0, v2j = 0.0;

                            // Both values are compared as absolute magnitudes. An unparsable field
                            // counts as 0, so the row can still be picked through the other value.
                            if (double.TryParse(parts[8], out double v2i1))
                                v2i = Math.Abs(v2i1);

                            if (double.TryParse(parts[9], out double v2j1))
                                v2j = Math.Abs(v2j1);

                            // For example, values of -35.2 and 12.0 give a maxVal of 35.2.
                            double maxVal = Math.Max(v2i, v2j);

                            // The case must equal one of the six configured seismic case names
                            // exactly, ignoring case. Unlike the drift tables, a substring match
                            // is not enough here.
                            if ((loadCase == settings.ExName.ToUpper() ||
                                 loadCase == settings.EyName.ToUpper() ||
                                 loadCase == settings.EXNName.ToUpper() ||
                                 loadCase == settings.EXPName.ToUpper() ||
                                 loadCase == settings.EYNName.ToUpper() ||
                                 loadCase == settings.EYPName.ToUpper()))
                            {
                                // The member of the first row holding the strictly largest
                                // magnitude wins, and its case is kept for the report.
                                if (maxVal > maxShear)
                                {
                                    maxShear = maxVal;
                                    criticalMember = member;
                                    criticalLoadCase = loadCase;
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(criticalMember))
                {
                    reportContent.AppendLine($"عضو بحرانی: {criticalMember}");
                    reportContent.AppendLine($"بار بحرانی: {criticalLoadCase}");
                    // The shear is rounded to two decimals and labelled kN. The value is not
                    // converted.
                    reportContent.AppendLine($"ماکزیمم برش: {Math.Round(maxShear, 2)} kN");

                    return criticalMember;
                }

                // An empty name, returned when no row matched, makes ExecuteRhoControl throw and
                // end the run.
                return "";
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در تحلیل Beam Forces: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// فعال‌سازی Partial Fixity
        /// </summary>
        private void SetPartialFixity(string memberName, bool enable)
        {
            try
            {
                bool ret1 = true;
                eItemType Item = eItemType.Objects;

                // If selection fails, the method throws before any release is changed.
                int ret = SapModel.FrameObj.SetSelected(memberName, ret1, Item);
                if (ret != 0)
                {
                    _logger.Warn($"خطا در انتخاب عضو: {memberName}");
                    throw new Exception($"خطا در انتخاب عضو: {memberName}");
                }

                // All six flags at each end are set explicitly, so any release the member had
                // before is replaced. That is why ExecuteRhoControl captures the releases first.
                bool[] Release_PartFix_i = new bool[6];
                bool[] Release_PartFix_j = new bool[6];
                double[] StartValue = new double[6];
                double[] EndValue = new double[6];

                for (int i = 0; i < 6; i++)
                {
                    Release_PartFix_i[i] = false;
                    Release_PartFix_j[i] = false;
                    StartValue[i] = 0.0;
                    EndValue[i] = 0.0;
                }

                // When enabled, indices 4 and 5 are released at both ends. In the ETABS release
                // order these are M2 and M3. When disabled, every release is cleared.
                if (enable)
                {
                    Release_PartFix_i[4] = true;
                    Release_PartFix_i[5] = true;
                    Release_PartFix_j[4] = true;
                    Release_PartFix_j[5] = true;
                }

                // A non-zero return code of SetReleases throws before the report line below.
                ret = SapModel.FrameObj.SetReleases(memberName,
                    ref Release_PartFix_i, ref Release_PartFix_j,
                    ref StartValue, ref EndValue, Item);
                if (ret != 0)
                {
                    throw new Exception($"خطا در تنظیم آزادسازی عضو: {memberName} - کد: {ret}");
                }

                // انتخاب را لغو کن
                ret1 = false;
                // The member is deselected after the release is set. This return code is not
                // checked.
                SapModel.FrameObj.SetSelected(memberName, ret1, Item);

                // The report gets one line per call, stating whether the fixity was enabled or
                // disabled.
                reportContent.AppendLine($"Partial Fixity {(enable ? "فعال" : "غیرفعال")} شد برای: {memberName}");
            }
            catch (Exception ex)
            {
                // Errors are logged here and passed on to the caller.
                _logger.Error($"خطا در SetPartialFixity: {ex.Message}");
                // After logging, the exception is rethrown, so ExecuteRhoControl's catch turns it
                // into a failed result.
                throw;
            }
        }

        /// <summary>
        /// بررسی نسبت دریفت
        /// </summary>
        private bool CheckRatio(string trussFloorName)
        {
            const string TABLE_NAME = "Diaphragm Max Over Avg Drifts";
            // A separate CSV keeps the post-release drifts apart from the step 2 export in
            // 01_diaphragm_drifts.csv.
            string csvPath = Path.Combine(reportFolder, "03_drift_check.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            // The return code is not examined. Whether the parse runs on fresh data depends on
            // what file is found at csvPath.
            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            try
            {
                // If the file cannot be read or a row causes an exception, the error is logged and
                // the method returns false, which lets the run continue to the design steps.
                string[] lines = System.IO.File.ReadAllLines(csvPath);

                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 8)
                    {
                        string story = parts[0].Trim().ToUpper();
                        string loadCase = parts[1].Trim().ToUpper();
                        string maxDrift = parts[7].Trim();

                        // The same eccentric case substring filter and truss floor exclusion are
                        // used as in IdentifyCriticalStory, so the same rows are considered after
                        // the re-analysis.
                        if ((loadCase.Contains(settings.EXNName.ToUpper()) ||
                             loadCase.Contains(settings.EXPName.ToUpper()) ||
                             loadCase.Contains(settings.EYNName.ToUpper()) ||
                             loadCase.Contains(settings.EYPName.ToUpper())) &&
                            !story.Contains(trussFloorName.ToUpper()))
                        {
                            if (double.TryParse(maxDrift, out double drift))
                            {
                                // The boundary is inclusive. A row of 1.41 or exactly 1.4 returns
                                // true at once, while 1.38 does not.
                                if (drift >= 1.4)
                                {
                                    reportContent.AppendLine($"نسبت >= 1.4 یافت شد: {drift:F3}");
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در CheckRatio: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// استخراج نتایج ستون‌های ضعیف شده
        /// </summary>
        private void ExtractColumnResults_Weakened(string criticalStory)
        {
            // The table is exported after the weakened design in step 7, so it holds the design
            // values for the released member.
            const string TABLE_NAME = "Concrete Column PMM Envelope - ACI 318-14";
            string csvPath = Path.Combine(reportFolder, "04_column_weakened.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            if (ret != 0)
            {
                _logger.Warn("خطا در استخراج Column Results Weakened");
                return;
            }

            try
            {
                // فقط مقادیر PMM Combo برای محاسبات
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                var pmmCombos = new List<string>();

                // Rows must have at least 10 fields. The story at index 0 must equal the critical
                // story exactly and case-sensitively, and the location at index 4 must be BOTTOM.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 10)
                    {
                        string story = parts[0].Trim();
                        string location = parts[4].Trim().ToUpper();

                        if (story == criticalStory && location == "BOTTOM")
                        {
                            // The field at index 9 is kept as raw text and is only parsed later,
                            // in CalculateColumnRatios.
                            string pmmCombo = parts[9].Trim();
                            pmmCombos.Add(pmmCombo);
                        }
                    }
                }

                // ذخیره به صورت فایل متنی ساده
                if (pmmCombos.Count > 0)
                {
                    // Values keep the table's row order, one per line. CalculateColumnRatios pairs
                    // line i of this file with line i of the original file, so both tables must
                    // list the rows in the same order.
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "column_weakened_results.txt"), pmmCombos);
                    _logger.Info($"✅ {pmmCombos.Count} نتیجه ستون ضعیف شده ذخیره شد");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ExtractColumnResults_Weakened: {ex.Message}");
            }
        }

        /// <summary>
        /// استخراج نتایج تیرهای ضعیف شده
        /// </summary>
        private void ExtractBeamResults_Weakened(string criticalStory)
        {
            // The flexure envelope is exported from the weakened design, and its rows for the
            // critical story are kept.
            const string TABLE_NAME = "Concrete Beam Flexure Envelope - ACI 318-14";
            string csvPath = Path.Combine(reportFolder, "05_beam_weakened.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            if (ret != 0)
            {
                _logger.Warn("خطا در استخراج Beam Results Weakened");
                return;
            }

            try
            {
                // فقط مقادیر لنگر منفی و مثبت برای محاسبات
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                var negativeCombos = new List<string>();
                var positiveCombos = new List<string>();

                // Beam rows are filtered only by an exact, case-sensitive story match, with no
                // location filter, so every station row of the story is kept.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 10)
                    {
                        string story = parts[0].Trim();

                        if (story == criticalStory)
                        {
                            // Negative Moment (ستون 7 - index 6)
                            // Positive Moment (ستون 10 - index 9)
                            string negCombo = parts[6].Trim();
                            string posCombo = parts[9].Trim();

                            // Both lists get one entry per kept row, so they always have equal
                            // length.
                            negativeCombos.Add(negCombo);
                            positiveCombos.Add(posCombo);
                        }
                    }
                }

                // ذخیره به صورت فایل متنی ساده
                if (negativeCombos.Count > 0)
                {
                    // The positive file is written under the negative count test. This is enough
                    // because both lists grow together.
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "beam_weakened_negative.txt"), negativeCombos);
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "beam_weakened_positive.txt"), positiveCombos);
                    _logger.Info($"✅ {negativeCombos.Count} نتیجه تیر ضعیف شده ذخیره شد");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ExtractBeamResults_Weakened: {ex.Message}");
            }
        }

        /// <summary>
        /// استخراج نتایج ستون‌های اصلی
        /// </summary>
        private void ExtractColumnResults_Original(string criticalStory)
        {
            // The same table is exported as in the weakened step, but from the reopened and
            // redesigned original model, and into 06_column_original.csv.
            const string TABLE_NAME = "Concrete Column PMM Envelope - ACI 318-14";
            string csvPath = Path.Combine(reportFolder, "06_column_original.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            if (ret != 0)
            {
                _logger.Warn("خطا در استخراج Column Results Original");
                return;
            }

            try
            {
                // فقط مقادیر PMM Combo برای محاسبات
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                var pmmCombos = new List<string>();

                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 10)
                    {
                        string story = parts[0].Trim();
                        string location = parts[4].Trim().ToUpper();

                        // The same story and BOTTOM filter as the weakened extraction is used, so
                        // the two files line up by position when the tables list the rows in the
                        // same order.
                        if (story == criticalStory && location == "BOTTOM")
                        {
                            string pmmCombo = parts[9].Trim();
                            pmmCombos.Add(pmmCombo);
                        }
                    }
                }

                // ذخیره به صورت فایل متنی ساده
                if (pmmCombos.Count > 0)
                {
                    // CalculateColumnRatios reads this file together with
                    // column_weakened_results.txt.
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "column_original_results.txt"), pmmCombos);
                    _logger.Info($"✅ {pmmCombos.Count} نتیجه ستون اصلی ذخیره شد");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ExtractColumnResults_Original: {ex.Message}");
            }
        }

        /// <summary>
        /// استخراج نتایج تیرهای اصلی
        /// </summary>
        private void ExtractBeamResults_Original(string criticalStory)
        {
            // This export reads the original model's flexure envelope after the step 11 design.
            const string TABLE_NAME = "Concrete Beam Flexure Envelope - ACI 318-14";
            string csvPath = Path.Combine(reportFolder, "07_beam_original.csv");
            string[] fieldKeys = new string[0];
            string groupName = "";
            int numRecords = 0;
            string tableVersion = ",";

            int ret = SapModel.DatabaseTables.GetTableForDisplayCSVFile(
                TABLE_NAME, ref fieldKeys, groupName, ref numRecords, csvPath, tableVersion);

            if (ret != 0)
            {
                _logger.Warn("خطا در استخراج Beam Results Original");
                return;
            }

            try
            {
                // فقط مقادیر لنگر منفی و مثبت برای محاسبات
                string[] lines = System.IO.File.ReadAllLines(csvPath);
                var negativeCombos = new List<string>();
                var positiveCombos = new List<string>();

                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(',');
                    if (parts.Length >= 10)
                    {
                        string story = parts[0].Trim();

                        // The same exact story filter as the weakened beam extraction is used, so
                        // the rows line up by position.
                        if (story == criticalStory)
                        {
                            // Negative Moment (ستون 7 - index 6)
                            // Positive Moment (ستون 10 - index 9)
                            string negCombo = parts[6].Trim();
                            string posCombo = parts[9].Trim();

                            negativeCombos.Add(negCombo);
                            positiveCombos.Add(posCombo);
                        }
                    }
                }

                // ذخیره به صورت فایل متنی ساده
                if (negativeCombos.Count > 0)
                {
                    // These two files are paired line by line with the weakened beam files in
                    // CalculateBeamReductionPercentages.
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "beam_original_negative.txt"), negativeCombos);
                    System.IO.File.WriteAllLines(Path.Combine(reportFolder, "beam_original_positive.txt"), positiveCombos);
                    _logger.Info($"✅ {negativeCombos.Count} نتیجه تیر اصلی ذخیره شد");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در ExtractBeamResults_Original: {ex.Message}");
            }
        }

        /// <summary>
        /// محاسبه نسبت ستون
        /// </summary>
        private void CalculateColumnRatios()
        {
            try
            {
                // If either input file is missing, the method returns before writing
                // column_ratios.txt, and CheckRhoCondition then skips the column test.
                if (!System.IO.File.Exists(Path.Combine(reportFolder, "column_weakened_results.txt")) ||
                    !System.IO.File.Exists(Path.Combine(reportFolder, "column_original_results.txt")))
                {
                    return;
                }

                // خواندن نتایج
                string[] weakenedResults = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "column_weakened_results.txt"));
                string[] originalResults = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "column_original_results.txt"));

                var ratios = new List<double>();
                // Only the shorter length is paired. For example, 12 weakened lines and 10
                // original lines give 10 pairs.
                int count = Math.Min(weakenedResults.Length, originalResults.Length);

                for (int i = 0; i < count; i++)
                {
                    // A pair where either side fails to parse adds nothing, so later ratios move
                    // up one place relative to the line numbers.
                    if (double.TryParse(weakenedResults[i], out double weakenedMu2) &&
                        double.TryParse(originalResults[i], out double originalMu2))
                    {
                        // A zero original value records 0.0 so the division below never divides by
                        // zero.
                        if (originalMu2 == 0)
                        {
                            ratios.Add(0.0);
                            continue;
                        }

                        // The result is the absolute percentage change in magnitude. For example,
                        // a weakened value of -130 against an original of 100 gives
                        // |(130-100)/100*100| = 30.
                        double ratio = Math.Abs((Math.Abs(weakenedMu2) - Math.Abs(originalMu2)) / Math.Abs(originalMu2) * 100);
                        ratios.Add(ratio);
                    }
                }

                // ذخیره نسبت‌ها
                System.IO.File.WriteAllLines(Path.Combine(reportFolder, "column_ratios.txt"),
                    ratios.Select(r => r.ToString()));

                _logger.Info($"✅ {ratios.Count} نسبت ستون محاسبه شد");
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در CalculateColumnRatios: {ex.Message}");
            }
        }

        /// <summary>
        /// محاسبه درصد کاهش لنگر تیرها
        /// </summary>
        private void CalculateBeamReductionPercentages()
        {
            try
            {
                // All four beam files must exist, or nothing is computed and no reduction file is
                // written.
                if (!System.IO.File.Exists(Path.Combine(reportFolder, "beam_weakened_negative.txt")) ||
                    !System.IO.File.Exists(Path.Combine(reportFolder, "beam_original_negative.txt")) ||
                    !System.IO.File.Exists(Path.Combine(reportFolder, "beam_weakened_positive.txt")) ||
                    !System.IO.File.Exists(Path.Combine(reportFolder, "beam_original_positive.txt")))
                {
                    return;
                }

                // خواندن نتایج
                string[] negWeakened = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_weakened_negative.txt"));
                string[] negOriginal = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_original_negative.txt"));
                string[] posWeakened = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_weakened_positive.txt"));
                string[] posOriginal = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_original_positive.txt"));

                var negReductions = new List<double>();
                var posReductions = new List<double>();
                // The loop runs over the shortest of the four lists.
                int count = Math.Min(Math.Min(negWeakened.Length, negOriginal.Length),
                                    Math.Min(posWeakened.Length, posOriginal.Length));

                for (int i = 0; i < count; i++)
                {
                    // منفی
                    if (double.TryParse(negWeakened[i], out double negW) &&
                        double.TryParse(negOriginal[i], out double negO))
                    {
                        if (negO == 0)
                        {
                            negReductions.Add(0.0);
                        }
                        else
                        {
                            // For example, a weakened moment of 40 against an original of 100
                            // gives |(40-100)/100*100| = 60, a 60 percent drop.
                            double reduction = Math.Abs((Math.Abs(negW) - Math.Abs(negO)) / Math.Abs(negO) * 100);
                            negReductions.Add(reduction);
                        }
                    }

                    // مثبت
                    if (double.TryParse(posWeakened[i], out double posW) &&
                        double.TryParse(posOriginal[i], out double posO))
                    {
                        // A zero original moment records 0.0 in place of dividing. The continue
                        // only skips the rest of an iteration that has nothing left to do.
                        if (posO == 0)
                        {
                            posReductions.Add(0.0);
                            continue;
                        }
                        double reduction = Math.Abs((Math.Abs(posW) - Math.Abs(posO)) / Math.Abs(posO) * 100);
                        posReductions.Add(reduction);
                    }
                }

                // ذخیره درصدها
                System.IO.File.WriteAllLines(
                    Path.Combine(reportFolder, "beam_negative_reductions.txt"),
                    negReductions.Select(r => r.ToString()));

                System.IO.File.WriteAllLines(
                    Path.Combine(reportFolder, "beam_positive_reductions.txt"),
                    posReductions.Select(r => r.ToString()));

                // Only the count of negative reductions is logged.
                _logger.Info($"✅ {negReductions.Count} درصد کاهش تیر محاسبه شد");
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در CalculateBeamReductionPercentages: {ex.Message}");
            }
        }

        /// <summary>
        /// بررسی شرایط نهایی Rho
        /// </summary>
        private void CheckRhoCondition()
        {
            try
            {
                // The tests run in order: columns, negative beam moments, positive beam moments.
                // Each later test runs only when the earlier ones did not meet the condition, and
                // only the first value found adds a reason.
                bool conditionMet = false;

                // بررسی ستون‌ها - نسبت > 1.4
                if (System.IO.File.Exists(Path.Combine(reportFolder, "column_ratios.txt")))
                {
                    string[] colRatios = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "column_ratios.txt"));
                    foreach (string ratioStr in colRatios)
                    {
                        // The stored values are percentages from CalculateColumnRatios, so a
                        // stored 2.3 (2.3 percent) passes this test and 0.8 does not.
                        if (double.TryParse(ratioStr, out double ratio) && ratio > 1.4)
                        {
                            conditionMet = true;
                            reasons.Add($"نسبت ستون > 1.4 یافت شد: {ratio:F2}%");
                            break;
                        }
                    }
                }

                // بررسی تیرها - درصد کاهش منفی > 50%
                if (!conditionMet && System.IO.File.Exists(Path.Combine(reportFolder, "beam_negative_reductions.txt")))
                {
                    string[] negReds = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_negative_reductions.txt"));
                    foreach (string redStr in negReds)
                    {
                        // A negative moment reduction above 50, such as the 60 from a drop of 100
                        // to 40, meets the condition.
                        if (double.TryParse(redStr, out double red) && red > 50.0)
                        {
                            conditionMet = true;
                            reasons.Add($"کاهش لنگر منفی > 50% یافت شد: {red:F2}%");
                            break;
                        }
                    }
                }

                // بررسی تیرها - درصد کاهش مثبت > 50%
                if (!conditionMet && System.IO.File.Exists(Path.Combine(reportFolder, "beam_positive_reductions.txt")))
                {
                    string[] posReds = System.IO.File.ReadAllLines(Path.Combine(reportFolder, "beam_positive_reductions.txt"));
                    foreach (string redStr in posReds)
                    {
                        if (double.TryParse(redStr, out double red) && red > 50.0)
                        {
                            conditionMet = true;
                            reasons.Add($"کاهش لنگر مثبت > 50% یافت شد: {red:F2}%");
                            break;
                        }
                    }
                }

                // When no file exists or no value passes, the result is 1.0, so missing
                // intermediate files lead to Rho 1.0.
                RO = conditionMet ? 1.2 : 1.0;

                if (!conditionMet)
                {
                    reasons.Add("هیچ شرطی برقرار نشد - Rho=1.0");
                }

                reportContent.AppendLine();
                reportContent.AppendLine($"شرایط برقرار: {(conditionMet ? "بله" : "خیر")}");
                reportContent.AppendLine($"ضریب Rho نهایی: {RO}");
            }
            catch (Exception ex)
            {
                _logger.Error($"خطا در CheckRhoCondition: {ex.Message}");
                // Any exception while reading the files sets Rho to 1.2 and adds a reason. The
                // exception is not passed on.
                RO = 1.2; // پیش‌فرض ایمن
                reasons.Add("خطا در بررسی - Rho=1.2 (ایمن)");
            }
        }

        /// <summary>
        /// This writes the summary from the result, the reasons, the collected reportContent and a
        /// listing of the folder. It is called once on each return path of ExecuteRhoControl.
        /// </summary>
        private void CreateFinalReport(RhoResult result)
        {
            try
            {
                string reportPath = Path.Combine(reportFolder, "RHO_Final_Report.txt");

                // The writer is opened with append set to false, so each run overwrites the
                // previous RHO_Final_Report.txt.
                using (var sw = new StreamWriter(reportPath, false, Encoding.UTF8))
                {
                    sw.WriteLine("📊 گزارش نهایی تحلیل عدم قطعیت (Rho)");
                    sw.WriteLine("==========================================");
                    sw.WriteLine($"تاریخ و ساعت: {DateTime.Now:yyyy/MM/dd HH:mm:ss}");
                    sw.WriteLine($"پوشه گزارش: {reportFolder}");
                    sw.WriteLine();
                    sw.WriteLine("📋 اطلاعات تحلیل:");
                    sw.WriteLine($"- طبقه بحرانی: {result.CriticalStory ?? "-"}");
                    sw.WriteLine($"- عضو بحرانی: {result.CriticalMember ?? "-"}");
                    sw.WriteLine($"- سازه نامنظم: {(result.IsIrregular ? "بله" : "خیر")}");
                    sw.WriteLine($"- طبقه خرپشته: {parameters.TrussFloorName}");
                    sw.WriteLine();
                    sw.WriteLine("🎯 نتایج نهایی:");
                    sw.WriteLine($"- ضریب Rho نهایی: {result.RhoCoefficient}");
                    // The status line depends only on whether the coefficient equals 1.2 exactly.
                    // Any other value prints the 1.0 wording.
                    sw.WriteLine($"- وضعیت: {(result.RhoCoefficient == 1.2 ? "نیاز به ضریب 1.2" : "ضریب 1.0 کافی است")}");
                    sw.WriteLine($"- مدت زمان: {result.DurationMinutes:F2} دقیقه");
                    sw.WriteLine();

                    // On the error path Reasons was never assigned by ExecuteRhoControl, so this
                    // section prints only if the result already held reasons.
                    if (result.Reasons != null && result.Reasons.Count > 0)
                    {
                        sw.WriteLine("📝 دلایل:");
                        foreach (var reason in result.Reasons)
                        {
                            sw.WriteLine($"  - {reason}");
                        }
                        sw.WriteLine();
                    }

                    sw.WriteLine(reportContent.ToString());

                    sw.WriteLine();
                    sw.WriteLine("📁 فایل‌های تولید شده:");
                    // The listing includes the report file itself, which the open writer has
                    // already created, along with every CSV, text and EDB file in the folder.
                    var files = Directory.GetFiles(reportFolder);
                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        // Integer division truncates the size, so 1500 bytes prints as 1 KB and
                        // files under 1024 bytes print as 0 KB.
                        sw.WriteLine($"- {fileInfo.Name} ({fileInfo.Length / 1024} KB)");
                    }
                }

                // ReportFilePath is set only when the report was fully written.
                result.ReportFilePath = reportPath;
                _logger.Info($"✅ گزارش نهایی ذخیره شد: {reportPath}");
            }
            catch (Exception ex)
            {
                // A failure here is logged and swallowed, so the result that ExecuteRhoControl
                // returns is unchanged apart from the missing path.
                _logger.Error($"خطا در ایجاد گزارش نهایی: {ex.Message}");
            }
        }
    }
}
