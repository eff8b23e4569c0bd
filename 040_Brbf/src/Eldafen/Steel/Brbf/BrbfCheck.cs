/*
 * Holds the result records of the buckling-restrained brace checks and gathers them into a
 * snapshot whose failure counters set the report headline and the overall pass status.
 * BrbfReport.Build turns a snapshot, the parameters, the upgrade log and the run outcome into a
 * report with a headline, indicators and a code-basis section. BrbfUpgrade.UpgradeFailingMembers
 * works through failed brace cores, then failed adjacent beams, then failed adjacent columns. It
 * gives each member at most one new section per call, either an existing larger one from the
 * section dictionary or, where allowed, one newly created in the model. If any column changed, it
 * then pushes sections down each vertical column stack. Every successful assignment is added to
 * the caller's log with the iteration number, and the model is unlocked before any assignment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

namespace Eldafen.Steel.Brbf
{
    /// <summary>
    /// نتیجه چک مهاربند کمانش‌تاب (BRB) مطابق مبحث دهم (بند ۱۰-۳-۴-۵)
    /// هم برای مقاومت و هم برای تغییرشکل غیرارتجاعی Δ-bm.
    /// </summary>
    public class BrbCoreCheckResult
    {
        /// <summary>
        /// Brace being checked; its UniqueName is the key used when the upgrade reassigns a
        /// section, and its SectionName is logged as the old section.
        /// </summary>
        public FrameMember Member { get; set; }
        /// <summary>
        /// Section of the brace; the upgrade looks for a larger section of the same PropType by
        /// comparing against its Area.
        /// </summary>
        public SteelSectionInfo Section { get; set; }

        public double AscMm2 { get; set; }          // سطح مقطع هسته (mm²)

        // ظرفیت و تقاضا
        public double PyscKN { get; set; }          // ظرفیت تسلیم هسته
        public double PhiPyscKN { get; set; }       // ظرفیت طراحی هسته
        public double TmaxKN { get; set; }          // ظرفیت کششی تعدیل‌شده (ω Ry Pysc)
        public double CmaxKN { get; set; }          // ظرفیت فشاری تعدیل‌شده (β ω Ry Pysc)
        public double PuDemandKN { get; set; }      // تقاضای طراحی
        public double CoreDCR { get; set; }         // نسبت ظرفیت هسته
        public bool CoreStrengthPassed { get; set; }

        // ژئومتری و پاسخ سازه‌ای
        public double DesignDriftRatio { get; set; }   // drift_design/H
        public double DeltaDesignMm { get; set; }      // Δdesign
        public double DeltaBmMm { get; set; }          // Δbm = max(2.0 Δdesign, 0.01 h)
        public double CoreAxialDeformMm { get; set; }  // PL/(E Asc)
        public double CoreStrainPercent { get; set; }  // Δbm/L
        public bool DriftDeformPassed { get; set; }

        /// <summary>
        /// Both checks must pass. The upgrade selects braces by this flag, while the snapshot
        /// counts each flag separately, so a brace failing both checks adds one to FailedCoreCount
        /// and one to FailedDriftCount.
        /// </summary>
        public bool Passed => CoreStrengthPassed && DriftDeformPassed;
        /// <summary>
        /// Copied as-is into the upgrade log's Reason when this brace gets a new section.
        /// </summary>
        public string FailureReason { get; set; }
    }

    /// <summary>
    /// نتیجه چک تیر مجاور مهاربند BRBF (بر اساس T_max و C_max تعدیل‌شده)
    /// </summary>
    public class BrbfBeamCheckResult
    {
        public FrameMember Beam { get; set; }
        public SteelSectionInfo BeamSection { get; set; }
        /// <summary>
        /// Logged as the role text of the upgrade record when this beam is resized.
        /// </summary>
        public string ConfigType { get; set; }

        public double FunbKN { get; set; }          // F_unb = (β-1) ω Ry Pysc sin(θ)
        public double HunbKN { get; set; }
        public double MuDemandKNm { get; set; }
        public double PhiMnKNm { get; set; }
        public double PuDemandKN { get; set; }
        public double PhiPnKN { get; set; }
        public double VuDemandKN { get; set; }
        public double PhiVnKN { get; set; }

        public double InteractionRatio { get; set; }
        public double ShearRatio { get; set; }

        /// <summary>
        /// The limits are inclusive, so a ratio of exactly 1.0 passes; a NaN ratio fails, because
        /// comparisons with NaN are false.
        /// </summary>
        public bool Passed => InteractionRatio <= 1.0 && ShearRatio <= 1.0;
    }

    /// <summary>
    /// نتیجه چک ستون مجاور مهاربند BRBF
    /// </summary>
    public class BrbfColumnCheckResult
    {
        public FrameMember Column { get; set; }
        public SteelSectionInfo ColumnSection { get; set; }

        public double GravityAxialKN { get; set; }
        public double AdjustedBraceVerticalKN { get; set; }
        public double TotalAxialDemandKN { get; set; }
        public double PhiPnKN { get; set; }
        public double AxialRatio { get; set; }

        /// <summary>
        /// Inclusive limit: an AxialRatio of 1.00 passes; anything above fails and makes the column
        /// a candidate for upgrade.
        /// </summary>
        public bool Passed => AxialRatio <= 1.0;
    }

    /// <summary>
    /// رکورد عضوی که در چرخه ارتقاء تغییر مقطع داده (شامل آبشاری ستون‌ها)
    /// </summary>
    public class UpgradedMemberRecord
    {
        /// <summary>
        /// ETABS object name; every SetSection call and every duplicate check in the upgrade is
        /// keyed on it.
        /// </summary>
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string RolePersian { get; set; }       // مهاربند BRB / تیر مجاور / ستون مجاور / ستون (سلسله‌مراتب)
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Iteration number supplied by the caller of the upgrade, so records from successive
        /// passes can be told apart.
        /// </summary>
        public int Iteration { get; set; }
        public bool IsCascade { get; set; }           // رعایت سلسله‌مراتب ستون
    }

    /// <summary>
    /// اسنپ‌شات کنترل قاب BRBF
    /// </summary>
    public class BrbfEvaluationSnapshot
    {
        /// <summary>
        /// Columns that seed the section map and are grouped into vertical stacks by the hierarchy
        /// cascade; the cascade overwrites SectionName on these objects.
        /// </summary>
        public List<FrameMember> AllColumns { get; set; }
        public List<BrbCoreCheckResult> CoreChecks { get; set; }
        public List<BrbfBeamCheckResult> BeamChecks { get; set; }
        public List<BrbfColumnCheckResult> ColumnChecks { get; set; }

        /// <summary>
        /// Build treats zero as "no braces found" and reports fail, even though AllPassed is true
        /// for empty lists.
        /// </summary>
        public int TotalBrbs { get; set; }
        public int ChevronCount { get; set; }
        public int XBraceCount { get; set; }
        public int SingleDiagonalCount { get; set; }

        public BrbfEvaluationSnapshot()
        {
            AllColumns = new List<FrameMember>();
            CoreChecks = new List<BrbCoreCheckResult>();
            BeamChecks = new List<BrbfBeamCheckResult>();
            ColumnChecks = new List<BrbfColumnCheckResult>();
        }

        /// <summary>
        /// Each counter rescans its list on every read, so AllPassed makes four full passes; the
        /// counts always match the current list contents.
        /// </summary>
        public int FailedCoreCount
        {
            get
            {
                int c = 0;
                foreach (var cc in CoreChecks) if (!cc.CoreStrengthPassed) c++;
                return c;
            }
        }

        public int FailedDriftCount
        {
            get
            {
                int c = 0;
                foreach (var cc in CoreChecks) if (!cc.DriftDeformPassed) c++;
                return c;
            }
        }

        public int FailedBeamCount
        {
            get
            {
                int c = 0;
                foreach (var bc in BeamChecks) if (!bc.Passed) c++;
                return c;
            }
        }

        public int FailedColumnCount
        {
            get
            {
                int c = 0;
                foreach (var cc in ColumnChecks) if (!cc.Passed) c++;
                return c;
            }
        }

        /// <summary>
        /// True when every list is empty, which is why Build also requires TotalBrbs &gt; 0 before
        /// reporting a pass.
        /// </summary>
        public bool AllPassed => FailedCoreCount == 0 && FailedDriftCount == 0 &&
                                 FailedBeamCount == 0 && FailedColumnCount == 0;
    }

    public static class BrbfReport
    {
        /// <summary>
        /// گزارش روندی از نحوه محاسبات کنترل و احوال اصلاح/چرخه کنترل قاب کمانش‌تاب (BRBF)
        /// </summary>
        public static void Build(
            Etabs.Sdk.ControlResult output,
            BrbfParameters parameters,
            BrbfEvaluationSnapshot snap,
            List<UpgradedMemberRecord> upgrades,
            int completedIterations,
            bool runSucceeded,
            string errorMessage)
        {
            // Every following call writes into this one report object.
            var report = output.BeginReport();

            // A pass needs all four conditions: the run succeeded, a snapshot exists, at least one
            // brace was found, and no check of any kind failed.
            bool isPassed = runSucceeded && snap != null && snap.TotalBrbs > 0 && snap.AllPassed;
            string status = isPassed ? "pass" : "fail";
            string headline;
            // The headline is chosen in priority order: run error first, then no braces or no
            // snapshot, then full pass, then a count of each failure kind.
            if (!runSucceeded)
                headline = "خطا در اجرای کنترل قاب مهاربندی کمانش‌تاب (BRBF) — " + errorMessage;
            else if (snap == null || snap.TotalBrbs == 0)
                headline = "هیچ مهاربند کمانش‌تاب (BRB) موربی در مدل شناسایی نشد.";
            else if (isPassed)
                headline = "تمامی ضوابط قاب مهاربندی کمانش‌تاب (BRBF) برای " + snap.TotalBrbs + " مهاربند و اعضای مجاور تأمین است.";
            else
                headline = string.Format(CultureInfo.InvariantCulture,
                    "عدم تأمین ضوابط BRBF: {0} هسته ردشده در مقاومت، {1} مورد ردشده در دریفت/کرنش Δbm، {2} تیر ردشده، {3} ستون ردشده.",
                    snap.FailedCoreCount, snap.FailedDriftCount, snap.FailedBeamCount, snap.FailedColumnCount);

            report.SetSubtitle("کنترل قاب مهاربندی کمانش‌تاب (BRBF) — مبحث دهم مقررات ملی ساختمان (بند ۱۰-۳-۴-۵)");
            report.SetHeadline(headline, status);
            report.SummaryParagraph("در این کنترل، تمامی مهاربندهای مورب مدل به عنوان اعضای کمانش‌تاب (BRB) شناسایی شده و ظرفیت تسلیم هسته (Pysc)، ظرفیت کششی تعدیل‌شده (Tmax = ω Ry Pysc)، ظرفیت فشاری تعدیل‌شده (Cmax = β ω Ry Pysc)، نسبت تقاضا به ظرفیت هسته (φPysc ≥ Pu)، تغییرشکل غیرارتجاعی Δbm = max(2.0 Δdesign, 0.01 h) و طراحی ظرفیتی تیرها و ستون‌های مجاور کنترل شده است.");

            // Invariant culture keeps '.' as the decimal separator, so the defaults render as
            // "1.35 / 1.10 / 1.15".
            report.Indicator("ضریب ω / β / Ry", string.Format(CultureInfo.InvariantCulture, "{0:F2} / {1:F2} / {2:F2}", parameters.OmegaFactor, parameters.BetaFactor, parameters.RyFactor));
            report.Indicator("ضریب Cd", parameters.CdFactor.ToString("F1", CultureInfo.InvariantCulture));
            // When the snapshot is null, the counters show "0" and the status-bearing indicators
            // show pass, although the headline still reports failure.
            report.Indicator("تعداد مهاربندهای BRB", snap != null ? snap.TotalBrbs.ToString() : "0");
            report.Indicator("هسته‌های ردشده (مقاومت)", snap != null ? snap.FailedCoreCount.ToString() : "0", snap != null && snap.FailedCoreCount > 0 ? "fail" : "pass");
            report.Indicator("ردشده در دریفت / Δbm", snap != null ? snap.FailedDriftCount.ToString() : "0", snap != null && snap.FailedDriftCount > 0 ? "fail" : "pass");
            // Beam and column failures are merged into one indicator; it shows fail if either
            // count is non-zero.
            report.Indicator("تیر/ستون مجاور ردشده", snap != null ? (snap.FailedBeamCount + snap.FailedColumnCount).ToString() : "0", snap != null && (snap.FailedBeamCount + snap.FailedColumnCount) > 0 ? "fail" : "pass");
            report.Indicator("تعداد اعضای ارتقایافته", upgrades != null ? upgrades.Count.ToString() : "0");
            report.Indicator("تعداد تکرارهای انجام‌شده", completedIterations.ToString());

            // Level-1 section; it must be closed by the matching EndSection below.
            report.Section("۱. مبانی آیین‌نامه‌ای (مبحث دهم بند ۱۰-۳-۴-۵)", 1);
            report.Paragraph("در قاب‌های مهاربندی کمانش‌تاب (BRBF)، هسته فولادی در کشش و فشار بدون کمانش تسلیم می‌شود. تیرها، ستون‌ها و اتصالات باید برای نیروهای تعدیل‌شده مهاربندها (Tmax و Cmax) با روش طراحی ظرفیتی کنترل شوند.", false);
            report.Formula("P_ysc = F_ysc A_sc  ,  φ P_ysc ≥ P_u (φ = 0.90)", null);
            report.Formula("T_max = ω R_y P_ysc  ,  C_max = β ω R_y P_ysc", null);
            report.Formula("Δ_bm ≥ max(2.0 Δ_design , 0.01 h)  ,  F_unb = (β - 1) ω R_y P_ysc sin(θ)", null);
            report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۱)، بند ۱۰-۳-۴-۵؛ AISC 341-16 Section F4.");
            report.EndSection();
        }
    }

    /// <summary>
    /// گردش اصلاح و جایگزینی مقطع برای مهاربندها، تیرها و ستون‌های ناپایدار
    /// </summary>
    public static class BrbfUpgrade
    {
        /// <summary>
        /// ارتقای هسته‌های مهاربند، تیر مجاور و ستون مجاور ناپایدار.
        /// </summary>
        public static int UpgradeFailingMembers(Etabs.Sdk.ControlContext ctx,
            ETABSv1.cSapModel sap,
            BrbfEvaluationSnapshot snap,
            Dictionary<string, SteelSectionInfo> sections,
            BrbfParameters parameters,
            int iteration,
            List<UpgradedMemberRecord> log)
        {
            // Counts successful assignments, including cascade changes; the caller receives this
            // total.
            int count = 0;
            // Members already resized in this call are skipped, so a member appearing in more than
            // one failed list moves up only one size per iteration. Name matching ignores case.
            var upgradedThisIter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts with every column's current section and is updated on each column change, so
            // the cascade compares against the new sections and not the ones at check time.
            var assignedSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in snap.AllColumns)
                assignedSection[c.UniqueName] = c.SectionName;

            // The ETABS model must be unlocked before sections can be reassigned or new properties
            // defined.
            sap.SetModelIsLocked(false);

            // ۱) ارتقای مهاربندهای BRB ناپایدار (مقاومت هسته یا تغییرشکل Δbm)
            foreach (var r in snap.CoreChecks.Where(c => !c.Passed))
            {
                // Repeated entries for the same brace within one iteration are ignored.
                if (upgradedThisIter.Contains(r.Member.UniqueName)) continue;
                // false selects ranking by Area, so braces grow by cross-section.
                string nextSec = PickNextSection(sap, r.Section, sections, parameters, false);
                // No larger section exists and none could be created, so the brace keeps its
                // section and is neither counted nor logged.
                if (string.IsNullOrEmpty(nextSec)) continue;
                // The ETABS API returns 0 on success; only then is the member counted and logged.
                // eItemType.Objects limits the change to this single frame object.
                if (sap.FrameObj.SetSection(r.Member.UniqueName, nextSec, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    upgradedThisIter.Add(r.Member.UniqueName);
                    count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = r.Member.UniqueName,
                        Label = r.Member.Label,
                        Story = r.Member.Story,
                        RolePersian = "مهاربند BRB",
                        OldSection = r.Member.SectionName,
                        NewSection = nextSec,
                        Reason = r.FailureReason,
                        Iteration = iteration,
                        IsCascade = false
                    });
                }
            }

            // ۲) ارتقای تیرهای مجاور ناپایدار
            foreach (var r in snap.BeamChecks.Where(b => !b.Passed))
            {
                if (upgradedThisIter.Contains(r.Beam.UniqueName)) continue;
                // true selects ranking by plastic modulus Z33, because beams are sized for
                // flexure.
                string nextSec = PickNextSection(sap, r.BeamSection, sections, parameters, true);
                if (string.IsNullOrEmpty(nextSec)) continue;
                if (sap.FrameObj.SetSection(r.Beam.UniqueName, nextSec, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    upgradedThisIter.Add(r.Beam.UniqueName);
                    count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = r.Beam.UniqueName,
                        Label = r.Beam.Label,
                        Story = r.Beam.Story,
                        RolePersian = r.ConfigType,
                        OldSection = r.Beam.SectionName,
                        NewSection = nextSec,
                        Reason = string.Format(CultureInfo.InvariantCulture, "اندرکنش={0:F2}، برش={1:F2}", r.InteractionRatio, r.ShearRatio),
                        Iteration = iteration,
                        IsCascade = false
                    });
                }
            }

            // ۳) ارتقای ستون‌های مجاور مهاربند که ناپایدار هستند
            bool anyColumnUpgraded = false;
            // Adjacent columns are ranked by Area, as the braces are.
            foreach (var r in snap.ColumnChecks.Where(c => !c.Passed))
            {
                if (upgradedThisIter.Contains(r.Column.UniqueName)) continue;
                string nextSec = PickNextSection(sap, r.ColumnSection, sections, parameters, false);
                if (string.IsNullOrEmpty(nextSec)) continue;
                if (sap.FrameObj.SetSection(r.Column.UniqueName, nextSec, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    upgradedThisIter.Add(r.Column.UniqueName);
                    // Recording the new section here lets the cascade treat this column as the
                    // upper member of the pair below it.
                    assignedSection[r.Column.UniqueName] = nextSec;
                    // The member's SectionName is overwritten, so the log takes OldSection from
                    // ColumnSection.Name to keep the name the column had before.
                    r.Column.SectionName = nextSec;
                    anyColumnUpgraded = true;
                    count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = r.Column.UniqueName,
                        Label = r.Column.Label,
                        Story = r.Column.Story,
                        RolePersian = "ستون مجاور BRB",
                        OldSection = r.ColumnSection.Name,
                        NewSection = nextSec,
                        Reason = string.Format(CultureInfo.InvariantCulture, "ظرفیت محوری={0:F2}", r.AxialRatio),
                        Iteration = iteration,
                        IsCascade = false
                    });
                }
            }

            // ۴) رعایت سلسله‌مراتب ستون‌ها (Column Hierarchy)
            if (anyColumnUpgraded)
                count += ApplyColumnHierarchyCascade(ctx, sap, snap.AllColumns, sections, assignedSection, iteration, log);

            // Includes columns changed by the cascade, not only those that failed a check.
            return count;
        }

        /// <summary>
        /// Makes each lower column at least as large as the column above it, and returns how many
        /// columns it reassigned.
        /// </summary>
        private static int ApplyColumnHierarchyCascade(Etabs.Sdk.ControlContext ctx,
            ETABSv1.cSapModel sap,
            List<FrameMember> columns,
            Dictionary<string, SteelSectionInfo> sections,
            Dictionary<string, string> assignedSection,
            int iteration,
            List<UpgradedMemberRecord> log)
        {
            // With fewer than two columns there is no upper/lower pair to compare.
            if (columns.Count < 2) return 0;
            int count = 0;

            // Each column joins the first stack whose first member lies within 150 in both X and
            // Y. For example, midpoints at x = 0, 100, 240 give stacks {0, 100} and {240}: 240 is
            // measured against 0, not against 100.
            var stacks = new List<List<FrameMember>>();
            foreach (var c in columns)
            {
                List<FrameMember> stack = null;
                foreach (var s in stacks)
                {
                    var first = s[0];
                    if (Math.Abs(first.MidX - c.MidX) <= 150.0 && Math.Abs(first.MidY - c.MidY) <= 150.0)
                    {
                        stack = s; break;
                    }
                }
                if (stack == null) { stack = new List<FrameMember>(); stacks.Add(stack); }
                stack.Add(c);
            }

            foreach (var stack in stacks)
            {
                // Sorting by descending MidZ puts the top column at index 0, so each pair (i, i+1)
                // is an upper column and the one directly below it.
                stack.Sort((a, b) => b.MidZ.CompareTo(a.MidZ));
                for (int i = 0; i < stack.Count - 1; i++)
                {
                    var upper = stack[i];
                    var lower = stack[i + 1];
                    // A pair is skipped when either column has no recorded section or its section
                    // name is not in the dictionary.
                    if (!assignedSection.TryGetValue(upper.UniqueName, out string upperSecName)) continue;
                    if (!assignedSection.TryGetValue(lower.UniqueName, out string lowerSecName)) continue;
                    if (!sections.TryGetValue(upperSecName, out var upperSec)) continue;
                    if (!sections.TryGetValue(lowerSecName, out var lowerSec)) continue;

                    // The lower column keeps its section only if area, depth and width are all at
                    // least the upper's, with a 0.001 tolerance. If any one of them falls short,
                    // it takes the upper column's exact section, unless that would reduce its area.
                    bool isLarger = (lowerSec.Area >= upperSec.Area - 0.001)
                                 && (lowerSec.Depth >= upperSec.Depth - 0.001)
                                 && (lowerSec.Width >= upperSec.Width - 0.001);
                    // Example: upper area 5000; lower area 6000 but shallower. isLarger is false,
                    // but 5000 < 5999, so nothing changes. With a lower area of 4000, the lower
                    // column takes the upper section.
                    if (!isLarger && upperSec.Area >= lowerSec.Area - 0.001)
                    {
                        if (sap.FrameObj.SetSection(lower.UniqueName, upperSec.Name, eItemType.Objects, 0.0, 0.0) == 0)
                        {
                            // Updating the map right away means the next pair compares against
                            // this new section, so a change at the top can flow down the whole
                            // stack in one pass.
                            assignedSection[lower.UniqueName] = upperSec.Name;
                            lower.SectionName = upperSec.Name;
                            count++;
                            log.Add(new UpgradedMemberRecord
                            {
                                UniqueName = lower.UniqueName,
                                Label = lower.Label,
                                Story = lower.Story,
                                RolePersian = "ستون (سلسله‌مراتب)",
                                OldSection = lowerSec.Name,
                                NewSection = upperSec.Name,
                                Reason = "رعایت سلسله‌مراتب ستون (تبعیت از طبقه " + upper.Story + ")",
                                Iteration = iteration,
                                IsCascade = true
                            });
                            // Console trace of the change, in addition to the log record.
                            ctx.Log("   ⬇️ سلسله‌مراتب ستون " + lower.Label + "/" + lower.Story + ": " + lowerSec.Name + " ← " + upperSec.Name);
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the smallest existing section of the same PropType that is more than 5% larger.
        /// Example with Area: current 4000 sets a threshold of 4200; candidates 4100, 4300 and 5000
        /// give 4300.
        /// </summary>
        private static string PickNextSection(ETABSv1.cSapModel sap,
            SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections,
            BrbfParameters parameters,
            bool isBeam)
        {
            var candidates = sections.Values
                .Where(s => s.PropType == cur.PropType &&
                            (isBeam ? s.Z33 > cur.Z33 * 1.05 : s.Area > cur.Area * 1.05))
                .OrderBy(s => isBeam ? s.Z33 : s.Area)
                .ToList();
            if (candidates.Count > 0)
                return candidates[0].Name;

            // With no candidate and new sections disallowed, null tells the caller to leave the
            // member unchanged.
            if (!parameters.AllowNewSections) return null;
            return CreateLargerSection(sap, cur, sections);
        }

        /// <summary>
        /// ساخت مقطع بزرگ‌تر به صورت مستقیم و به کمک متدهای PropFrame
        /// </summary>
        private static string CreateLargerSection(ETABSv1.cSapModel sap,
            SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections)
        {
            // For each supported shape, the size is enlarged and rounded up and a name is built
            // from the dimensions. An existing name is returned without calling ETABS. Unsupported
            // shapes, or a failed ETABS call, fall through to null.
            if (cur.PropType == ETABSv1.eFramePropType.Box)
            {
                // Adds 20 and rounds up to a multiple of 20, with a minimum of 100. For example,
                // depth 150 gives ceil(170/20)·20 = 180; wall Tw 8 gives ceil(10/2)·2 = 10, with a
                // minimum of 6.
                double newDepth = Math.Max(100.0, Math.Ceiling((cur.Depth + 20.0) / 20.0) * 20.0);
                double newWidth = Math.Max(100.0, Math.Ceiling((cur.Width + 20.0) / 20.0) * 20.0);
                double t = Math.Max(6.0, Math.Ceiling((cur.Tw + 2.0) / 2.0) * 2.0);

                string newName = string.Format(CultureInfo.InvariantCulture, "BOX{0:0}X{1:0}X{2:0}", newDepth, newWidth, t);
                if (!sections.ContainsKey(newName))
                {
                    // The same t is used for flange and web. -1 leaves the display color to ETABS,
                    // and the empty strings are notes and GUID.
                    if (sap.PropFrame.SetTube(newName, cur.Material, newDepth, newWidth, t, t, -1, "", "") == 0)
                    {
                        // The new section is added to the shared dictionary when it can be read
                        // back, so later picks in this run can choose it. The name is returned
                        // whether or not the read succeeds.
                        var info = BrbfEngine.ReadSingleSection(sap, newName);
                        if (info != null) sections[newName] = info;
                        return newName;
                    }
                }
                else return newName;
            }
            else if (cur.PropType == ETABSv1.eFramePropType.Pipe)
            {
                // Diameter 168.3 gives ceil(188.3/10)·10 = 190, with a minimum of 114. Wall 7.1
                // gives ceil(9.1) = 10, with a minimum of 6.
                double newDia = Math.Max(114.0, Math.Ceiling((cur.Depth + 20.0) / 10.0) * 10.0);
                double t = Math.Max(6.0, Math.Ceiling(cur.Tw + 2.0));

                string newName = string.Format(CultureInfo.InvariantCulture, "PIPE{0:0}X{1:0}", newDia, t);
                if (!sections.ContainsKey(newName))
                {
                    if (sap.PropFrame.SetPipe(newName, cur.Material, newDia, t, -1, "", "") == 0)
                    {
                        var info = BrbfEngine.ReadSingleSection(sap, newName);
                        if (info != null) sections[newName] = info;
                        return newName;
                    }
                }
                else return newName;
            }
            else if (cur.PropType == ETABSv1.eFramePropType.Rectangular)
            {
                // برای مهاربندهای مستطیل‌شکل افزایش ابعاد
                double newDepth = Math.Max(40.0, Math.Ceiling((cur.Depth + 20.0) / 10.0) * 10.0);
                // Width steps by 5 and depth by 10 after adding 20. For example, 100×30 becomes
                // 120×35, with minimums of 40 and 20.
                double newWidth = Math.Max(20.0, Math.Ceiling((cur.Width + 5.0) / 5.0) * 5.0);

                string newName = string.Format(CultureInfo.InvariantCulture, "BRB_{0:0}X{1:0}", newDepth, newWidth);
                if (!sections.ContainsKey(newName))
                {
                    if (sap.PropFrame.SetRectangle(newName, cur.Material, newDepth, newWidth, -1, "", "") == 0)
                    {
                        var info = BrbfEngine.ReadSingleSection(sap, newName);
                        if (info != null) sections[newName] = info;
                        return newName;
                    }
                }
                else return newName;
            }
            else if (cur.PropType == ETABSv1.eFramePropType.I)
            {
                // برای مقاطع I افزایش ابعاد بال و جان
                double newDepth = Math.Max(200.0, Math.Ceiling((cur.Depth + 40.0) / 20.0) * 20.0);
                // Depth 300 gives 340 and width 150 gives 170. Tf and Tw are only increased, not
                // rounded, and the name rounds them to whole numbers (a Tf of 12.7 shows as "13").
                double newWidth = Math.Max(120.0, Math.Ceiling((cur.Width + 20.0) / 10.0) * 10.0);
                double newTf = Math.Max(10.0, cur.Tf + 2.0);
                double newTw = Math.Max(8.0, cur.Tw + 1.5);

                string newName = string.Format(CultureInfo.InvariantCulture, "PG{0:0}X{1:0}X{2:0}X{3:0}", newDepth, newWidth, newTf, newTw);
                if (!sections.ContainsKey(newName))
                {
                    // Top and bottom flanges get the same width and thickness.
                    if (sap.PropFrame.SetISection(newName, cur.Material, newDepth, newWidth, newTf, newTw, newWidth, newTf, -1, "", "") == 0)
                    {
                        var info = BrbfEngine.ReadSingleSection(sap, newName);
                        if (info != null) sections[newName] = info;
                        return newName;
                    }
                }
                else return newName;
            }
            // Reached for unsupported section types or a failed creation call, so the caller
            // leaves the member unchanged.
            return null;
        }
    }
}
