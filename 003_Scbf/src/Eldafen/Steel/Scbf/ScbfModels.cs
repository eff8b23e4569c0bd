/*
 * Holds the data passed between the engine, the upgrade step and the report: form parameters,
 * section and member data, one result record per check, and the evaluation snapshot. FromForm
 * reads and bounds the user inputs. The engine fills SteelSectionInfo and FrameMember, and the
 * checks read them. Each result record works out its own pass flag from stored ratios. The
 * snapshot counts failures and gives AllPassed, which drives the iteration loop and the report
 * status. ScbfReport.Build appends a narrative report to an existing ControlResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

namespace Eldafen.Steel.Scbf
{
    public class ScbfParameters
    {
        public string BraceSystem { get; set; }
        public bool IsSpecial { get; set; }
        public double RyFactor { get; set; }
        public bool AutoUpgrade { get; set; }
        public int MaxIterations { get; set; }
        public bool AllowNewSections { get; set; }

        /// <summary>
        /// Any text without OCBF or the other marker counts as a special system. Ry below 1 resets
        /// to 1.2. MaxIterations is rounded and kept to 1..10, so 12.4 becomes 10. It is forced to
        /// 1 when AutoUpgrade is off.
        /// </summary>
        public static ScbfParameters FromForm(ControlContext ctx)
        {
            string raw = ctx.GetText("BraceSystem", "همگرا ویژه (SCBF)").Trim();
            bool isSpecial = !raw.Contains("OCBF") && !raw.Contains("معمولی");
            double ry = ctx.GetNumber("RyFactor", 1.2);
            if (ry < 1.0) ry = 1.2;
            bool auto = ctx.GetBool("AutoUpgrade", true);
            int maxIter = (int)Math.Round(ctx.GetNumber("MaxIterations", 3));
            if (maxIter < 1) maxIter = 1;
            if (maxIter > 10) maxIter = 10;
            bool allowNew = ctx.GetBool("AllowNewSections", true);

            return new ScbfParameters
            {
                BraceSystem = isSpecial ? "همگرا ویژه (SCBF)" : "همگرا معمولی (OCBF)",
                IsSpecial = isSpecial,
                RyFactor = ry,
                AutoUpgrade = auto,
                MaxIterations = auto ? maxIter : 1,
                AllowNewSections = allowNew
            };
        }
    }

    public class SteelSectionInfo
    {
        public string Name { get; set; }
        public eFramePropType PropType { get; set; }
        public string Material { get; set; }
        public double Fy { get; set; }
        public double Fu { get; set; }
        public double E { get; set; }
        public double Area { get; set; }
        public double I33 { get; set; }
        public double I22 { get; set; }
        public double Z33 { get; set; }
        public double Z22 { get; set; }
        public double S33 { get; set; }
        public double R33 { get; set; }
        public double R22 { get; set; }
        /// <summary>
        /// Ignores a radius that is not positive. For example, R22 = 0 and R33 = 50 give 50. It is
        /// 0 only when both are 0, and callers then fall back to 10.
        /// </summary>
        public double RMin { get { return Math.Min(R22 > 0 ? R22 : R33, R33 > 0 ? R33 : R22); } }
        public double Depth { get; set; }
        public double Width { get; set; }
        public double Tf { get; set; }
        public double Tw { get; set; }
        /// <summary>
        /// Set by ComputeSlendernessRatios. A ratio stays 0 when the shape or thicknesses do not
        /// allow it.
        /// </summary>
        public double FlangeWidthRatio { get; set; }
        public double WebDepthRatio { get; set; }
        public bool IsSteel { get; set; }
    }

    /// <summary>
    /// UniqueName is the model name, used as the key for results, classification and pass tracking.
    /// Label is only displayed. Coordinates are global, in mm.
    /// </summary>
    public class FrameMember
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string SectionName { get; set; }
        public string Point1 { get; set; }
        public string Point2 { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
        public double Length { get; set; }
        public double AngleRad { get; set; }
        public FrameRole Role { get; set; }
        public BraceConfig Config { get; set; }
        /// <summary>
        /// Braces with equal Story and LineId form one group in the balance check and can be paired
        /// during classification.
        /// </summary>
        public string LineId { get; set; }
        public string DirectionAxis { get; set; }

        public double MidX { get { return 0.5 * (X1 + X2); } }
        public double MidY { get { return 0.5 * (Y1 + Y2); } }
        public double MidZ { get { return 0.5 * (Z1 + Z2); } }
    }

    public class BraceCheckResult
    {
        public FrameMember Member { get; set; }
        public SteelSectionInfo Section { get; set; }
        public double KFactor { get; set; }
        public double KLOverR { get; set; }
        public double KLOverRLimit { get; set; }
        public bool SlendernessPassed { get; set; }
        public double CompactnessRatio { get; set; }
        public double CompactnessLimit { get; set; }
        public string CompactnessElement { get; set; }
        public bool CompactnessPassed { get; set; }
        /// <summary>
        /// Pyt is Ry·Fy·A. Pnc is the capped compression strength. Both are read by the chevron
        /// checks.
        /// </summary>
        public double Pyt { get; set; }
        public double Pnc { get; set; }
        public bool Passed { get { return SlendernessPassed && CompactnessPassed; } }
        public string FailureReason { get; set; }
    }

    /// <summary>
    /// One row per story, line and seismic case, or one geometric row when no case gave forces.
    /// </summary>
    public class BalanceCheckResult
    {
        public string Story { get; set; }
        public string LineId { get; set; }
        public string DirectionAxis { get; set; }
        public string LoadCase { get; set; }
        public int BraceCount { get; set; }
        public double TensionShearKN { get; set; }
        public double CompressionShearKN { get; set; }
        public double TensionPercent { get; set; }
        public double CompressionPercent { get; set; }
        public bool Passed { get; set; }
        public string Note { get; set; }
    }

    public class ChevronBeamCheckResult
    {
        public FrameMember Beam { get; set; }
        public SteelSectionInfo BeamSection { get; set; }
        public string ConfigType { get; set; }
        public string Brace1Name { get; set; }
        public string Brace2Name { get; set; }
        public double FunbKN { get; set; }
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
        /// Both ratios must be at most 1. A NaN ratio fails because every comparison with NaN is
        /// false.
        /// </summary>
        public bool Passed { get { return InteractionRatio <= 1.0 && ShearRatio <= 1.0; } }
    }

    public class ChevronColumnCheckResult
    {
        public FrameMember Column { get; set; }
        public SteelSectionInfo ColumnSection { get; set; }
        public double GravityAxialKN { get; set; }
        public double ExpectedBraceVerticalKN { get; set; }
        public double TotalAxialDemandKN { get; set; }
        public double PhiPnKN { get; set; }
        public double AxialRatio { get; set; }
        public bool Passed { get { return AxialRatio <= 1.0; } }
    }

    public class UpgradedMemberRecord
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string RolePersian { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public string Reason { get; set; }
        public int Iteration { get; set; }
    }

    /// <summary>
    /// The constructor creates every list, so they are never null. Failure counts are recounted
    /// each time they are read.
    /// </summary>
    public class ScbfEvaluationSnapshot
    {
        public List<BraceCheckResult> BraceChecks { get; set; }
        public List<BalanceCheckResult> BalanceChecks { get; set; }
        public List<ChevronBeamCheckResult> ChevronBeamChecks { get; set; }
        public List<ChevronColumnCheckResult> ChevronColumnChecks { get; set; }
        public int TotalBraces { get; set; }
        public int XBraceCount { get; set; }
        public int SingleDiagonalCount { get; set; }
        public int ChevronCount { get; set; }

        public ScbfEvaluationSnapshot()
        {
            BraceChecks = new List<BraceCheckResult>();
            BalanceChecks = new List<BalanceCheckResult>();
            ChevronBeamChecks = new List<ChevronBeamCheckResult>();
            ChevronColumnChecks = new List<ChevronColumnCheckResult>();
        }

        public int FailedBraceCount
        {
            get
            {
                int c = 0;
                foreach (var b in BraceChecks) { if (!b.Passed) c++; }
                return c;
            }
        }

        public int FailedBalanceCount
        {
            get
            {
                int c = 0;
                foreach (var b in BalanceChecks) { if (!b.Passed) c++; }
                return c;
            }
        }

        public int FailedChevronBeamCount
        {
            get
            {
                int c = 0;
                foreach (var b in ChevronBeamChecks) { if (!b.Passed) c++; }
                return c;
            }
        }

        public int FailedChevronColumnCount
        {
            get
            {
                int c = 0;
                foreach (var b in ChevronColumnChecks) { if (!b.Passed) c++; }
                return c;
            }
        }

        /// <summary>
        /// This is also true when every list is empty. Callers therefore check TotalBraces before
        /// treating it as a pass.
        /// </summary>
        public bool AllPassed
        {
            get
            {
                return FailedBraceCount == 0 && FailedBalanceCount == 0 && FailedChevronBeamCount == 0 && FailedChevronColumnCount == 0;
            }
        }
    }

    public static class ScbfReport
    {
        /// <summary>
        /// The status is pass only when the run succeeded, a snapshot exists and AllPassed is true.
        /// The headline checks in order: error, no braces, full pass, then failure counts. With
        /// zero braces the status is pass, because AllPassed is true on empty lists.
        /// </summary>
        public static void Build(
            ControlResult output,
            ScbfParameters parameters,
            ScbfEvaluationSnapshot snap,
            List<UpgradedMemberRecord> upgrades,
            int completedIterations,
            bool runSucceeded,
            string errorMessage)
        {
            var report = output.BeginReport();

            bool overall = runSucceeded && snap != null && snap.AllPassed;
            string status = overall ? "pass" : "fail";

            string headline;
            if (!runSucceeded)
            {
                headline = "خطا در اجرای کنترل قاب مهاربندی همگرا — " + errorMessage;
            }
            else if (snap == null || snap.TotalBraces == 0)
            {
                headline = "هیچ مهاربند فولادی موربی در مدل شناسایی نشد.";
            }
            else if (overall)
            {
                headline = "تمامی ضوابط قاب مهاربندی " + parameters.BraceSystem + " (لاغری، فشردگی، تعادل ۳۰-۷۰٪ و طراحی ظرفیتی شورون) تأمین است.";
            }
            else
            {
                headline = string.Format(CultureInfo.InvariantCulture, "عدم تأمین ضوابط {0}: {1} مهاربند ردشده، {2} خط نامتعادل ۳۰-۷۰٪، {3} تیر شورون ردشده، {4} ستون شورون ردشده.",
                    parameters.BraceSystem, snap.FailedBraceCount, snap.FailedBalanceCount, snap.FailedChevronBeamCount, snap.FailedChevronColumnCount);
            }

            report.SetSubtitle("کنترل قاب مهاربندی همگرا — مبحث دهم مقررات ملی ساختمان (بند ۱۰-۳-۴-۲ و ۱۰-۳-۴-۳)");
            report.SetHeadline(headline, status);

            report.SummaryParagraph("در این کنترل، تمامی مهاربندهای فولادی مورب مدل به‌صورت خودکار شناسایی و به پیکربندی‌های ضربدری (X)، تک‌قطری و شورون (V و V معکوس) دسته‌بندی شده‌اند. لاغری کلی (KL/r)، فشردگی لرزه‌ای مقطع (λhd / λmd)، قانون تعادل ۳۰٪ تا ۷۰٪ سهم کشش و فشار در هر خط مهاربندی، و طراحی ظرفیتی تیر و ستون‌های شورون تحت نیروی قائم نامتعادل مهاربندها کنترل شده است.");

            report.Indicator("سیستم مهاربندی", parameters.BraceSystem);
            report.Indicator("ضریب Ry", parameters.RyFactor.ToString("F2", CultureInfo.InvariantCulture));
            // When there is no snapshot, the indicators show 0 and pass.
            report.Indicator("تعداد کل مهاربندها", snap != null ? snap.TotalBraces.ToString() : "0");
            report.Indicator("مهاربندهای ردشده", snap != null ? snap.FailedBraceCount.ToString() : "0",
                snap != null && snap.FailedBraceCount > 0 ? "fail" : "pass");
            report.Indicator("خطوط نامتعادل ۳۰-۷۰٪", snap != null ? snap.FailedBalanceCount.ToString() : "0",
                snap != null && snap.FailedBalanceCount > 0 ? "fail" : "pass");
            report.Indicator("تیر/ستون شورون ردشده", snap != null ? (snap.FailedChevronBeamCount + snap.FailedChevronColumnCount).ToString() : "0",
                snap != null && (snap.FailedChevronBeamCount + snap.FailedChevronColumnCount) > 0 ? "fail" : "pass");
            report.Indicator("تعداد اعضای ارتقایافته", upgrades != null ? upgrades.Count.ToString() : "0");
            report.Indicator("تعداد تکرارهای انجام‌شده", completedIterations.ToString());

            // Opens a level 1 section. EndSection below closes it.
            report.Section("۱. مبانی آیین‌نامه‌ای", 1);
            report.Paragraph("مطابق بند ۱۰-۳-۴-۲ مبحث دهم (SCBF)، لاغری مهاربندها باید کمتر از ۲۰۰ و فشردگی اجزای مقطع از حد شکل‌پذیری زیاد (λhd) تجاوز نکند. در سیستم معمولی (OCBF — بند ۱۰-۳-۴-۳)، حد لاغری 4√(E/Fy) و فشردگی λmd ملاک است.");
            report.Formula("F_unb = (P_yt - 0.3 P_nc) sin(θ)  ,  P_yt = R_y F_y A_g  ,  P_nc = 1.14 F_cre A_g");
            report.Paragraph("در هر خط مهاربندی در هر طبقه، سهم مهاربندهای کششی و فشاری از برش لرزه‌ای آن خط باید بین ۳۰٪ تا ۷۰٪ باشد تا هیچ‌یک از دو حالت کشش یا فشار به تنهایی بیش از ۷۰٪ برش طبقه را تحمل نکند.");
            report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۱)، بندهای ۱۰-۳-۴-۲ و ۱۰-۳-۴-۳؛ AISC 341-16 Sections F1 & F2.");
            report.EndSection();
        }
    }
}
