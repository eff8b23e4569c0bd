using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace Eldafen.Steel.Spsw
{
    /// <summary>مشخصات مقطع فولادی استخراج‌شده از ETABS</summary>
    public class SteelSectionInfo
    {
        public string Name { get; set; }
        public eFramePropType PropType { get; set; }
        public string Material { get; set; }
        /// <summary>
        /// These values are in MPa only because N_mm_C units are active when sections are loaded.
        /// </summary>
        public double Fy { get; set; }         // MPa
        public double Fu { get; set; }         // MPa
        public double E { get; set; }          // MPa
        // خواص هندسی مقطع — mm, mm4, mm3
        public double Area { get; set; }
        public double I33 { get; set; }
        public double I22 { get; set; }
        public double Z33 { get; set; }
        public double Z22 { get; set; }
        public double S33 { get; set; }
        public double R33 { get; set; }
        public double R22 { get; set; }
        // کمترین شعاع ژیراسیون (در صورت صفر بودن یکی، مقدار دیگری)
        public double RMin
        {
            // A zero radius is replaced by the other one. For example, R22 = 0 and R33 = 50 give
            // 50. If both are zero, the result is 0.
            get { return Math.Min(R22 > 0 ? R22 : R33, R33 > 0 ? R33 : R22); }
        }
        // ابعاد هندسی مقطع
        public double Depth { get; set; }   // d — mm
        public double Width { get; set; }   // bf — mm
        public double Tf { get; set; }      // tf — mm
        public double Tw { get; set; }      // tw — mm
        // نسبت‌های لاغری بال و جان
        public double FlangeWidthRatio { get; set; }
        public double WebDepthRatio { get; set; }
        public bool IsSteel { get; set; }
    }

    /// <summary>مشخصات ورق جان فولادی استخراج‌شده از ETABS</summary>
    public class SteelPlatePropInfo
    {
        public string Name { get; set; }
        public string Material { get; set; }
        public double ThicknessMm { get; set; }
        public double Fy { get; set; }
        public double Fu { get; set; }
        public double E { get; set; }
        public eShellType ShellType { get; set; }
        public eWallPropType WallPropType { get; set; }
        public bool IsWallProp { get; set; }
    }

    /// <summary>عضو قاب فولادی (تیر یا ستون) استخراج‌شده از ETABS</summary>
    public class FrameMember
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string SectionName { get; set; }
        public string Point1 { get; set; }
        public string Point2 { get; set; }
        /// <summary>
        /// Endpoint coordinates are in mm under the N_mm_C units set before reading.
        /// </summary>
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double Z1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Z2 { get; set; }
        public double Length { get; set; }   // mm
        public FrameRole Role { get; set; }

        /// <summary>
        /// These are midpoints of the two end coordinates.
        /// </summary>
        public double MidX { get { return 0.5 * (X1 + X2); } }
        public double MidY { get { return 0.5 * (Y1 + Y2); } }
        public double MidZ { get { return 0.5 * (Z1 + Z2); } }
        public double MinZ { get { return Math.Min(Z1, Z2); } }
        public double MaxZ { get { return Math.Max(Z1, Z2); } }
    }

    /// <summary>پنل ورق جان فولادی محدود بین ستون‌های مرزی قائم (VBE) و تیرهای مرزی افقی (HBE)</summary>
    public class WebPlatePanel
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string PierName { get; set; }
        public string PropertyName { get; set; }
        public SteelPlatePropInfo PlateProp { get; set; }

        // دو انتهای افقی پنل و تراز پایین و بالای آن — mm
        public double XA { get; set; }
        public double YA { get; set; }
        public double XB { get; set; }
        public double YB { get; set; }
        public double MinZ { get; set; }
        public double MaxZ { get; set; }

        public double LengthMm { get; set; }  // L
        public double HeightMm { get; set; }  // h
        public double ClearWidthMm { get; set; } // فاصله آزاد بین VBEها

        public double MidX { get { return 0.5 * (XA + XB); } }
        public double MidY { get { return 0.5 * (YA + YB); } }
        public double MidZ { get { return 0.5 * (MinZ + MaxZ); } }

        public List<FrameMember> AdjacentVbes { get; set; } // ستون‌های مرزی قائم
        public List<FrameMember> AdjacentHbes { get; set; } // تیرهای مرزی افقی

        /// <summary>
        /// Both boundary lists start empty and never null, so callers can iterate them without a
        /// null check.
        /// </summary>
        public WebPlatePanel()
        {
            AdjacentVbes = new List<FrameMember>();
            AdjacentHbes = new List<FrameMember>();
        }
    }

    /// <summary>نتیجه کنترل یک پنل ورق جان SPSW</summary>
    public class WebPlateCheckResult
    {
        public WebPlatePanel Panel { get; set; }
        public double AspectRatio { get; set; }     // L/h
        public bool AspectRatioPassed { get; set; }
        public double AlphaDeg { get; set; }        // زاویه میدان کشش قطری α
        public bool AlphaPassed { get; set; }
        public double PhiVnKN { get; set; }         // φVn (kN)
        public double VuDemandKN { get; set; }      // Vu (kN)
        /// <summary>
        /// For example, Vu = 450 kN and φVn = 500 kN give a DCR of 0.90.
        /// </summary>
        public double ShearDCR { get; set; }        // Vu/(φVn)
        public bool ShearPassed { get; set; }
        /// <summary>
        /// A panel passes only when its aspect ratio, angle α and shear all pass. FailureReason is
        /// shown only for panels that fail.
        /// </summary>
        public bool Passed
        {
            get { return AspectRatioPassed && AlphaPassed && ShearPassed; }
        }
        public string FailureReason { get; set; }
    }

    /// <summary>نتیجه کنترل VBE — ستون مرزی قائم</summary>
    public class VbeCheckResult
    {
        public FrameMember Column { get; set; }
        public SteelSectionInfo Section { get; set; }
        // سختی خمشی ستون
        public double IcProvidedMm4 { get; set; }
        public double IcMinRequiredMm4 { get; set; }
        public double StiffnessRatio { get; set; }
        public bool StiffnessPassed { get; set; }
        // فشردگی لرزه‌ای زیاد (λhd)
        public double CompactnessRatio { get; set; }
        public double CompactnessLimit { get; set; }
        public string CompactnessElement { get; set; }
        public bool CompactnessPassed { get; set; }
        // طراحی ظرفیتی (اندرکنش و برش)
        public double InteractionRatio { get; set; }
        public double ShearRatio { get; set; }
        public bool CapacityPassed { get; set; }
        /// <summary>
        /// A failure in stiffness, compactness or capacity fails the column.
        /// </summary>
        public bool Passed
        {
            get { return StiffnessPassed && CompactnessPassed && CapacityPassed; }
        }
        public string FailureReason { get; set; }
    }

    /// <summary>نتیجه کنترل HBE — تیر مرزی افقی</summary>
    public class HbeCheckResult
    {
        public FrameMember Beam { get; set; }
        public SteelSectionInfo Section { get; set; }
        public double CompactnessRatio { get; set; }
        public double CompactnessLimit { get; set; }
        public string CompactnessElement { get; set; }
        public bool CompactnessPassed { get; set; }
        // طراحی ظرفیتی (اندرکنش و برش)
        public double InteractionRatio { get; set; }
        public double ShearRatio { get; set; }
        public bool CapacityPassed { get; set; }
        public bool Passed
        {
            get { return CompactnessPassed && CapacityPassed; }
        }
        public string FailureReason { get; set; }
    }

    /// <summary>نتیجه کنترل ستون قوی–تیر ضعیف (SCWB) در گره مشترک VBE-HBE</summary>
    public class ScwbJointCheckResult
    {
        public string JointId { get; set; }
        public string Story { get; set; }
        public string VbeLabels { get; set; } // ستون‌های مرزی قائم متصل
        public string HbeLabels { get; set; } // تیرهای مرزی افقی متصل
        public List<FrameMember> VbeMembers { get; set; }
        public double SumMpcKNm { get; set; } // ΣM*pc
        public double SumMpbKNm { get; set; } // ΣM*pb
        /// <summary>
        /// For example, ΣM*pc = 1200 kN·m and ΣM*pb = 1000 kN·m give a ratio of 1.2, which passes.
        /// </summary>
        public double Ratio { get; set; }     // ΣM*pc / ΣM*pb
        public bool Passed
        {
            // The 1e-6 tolerance lets a ratio that should be exactly 1.0 pass despite rounding;
            // for example, 0.9999995 passes.
            get { return Ratio >= 1.0 - 1e-6; }
        }
        public ScwbJointCheckResult()
        {
            VbeMembers = new List<FrameMember>();
        }
    }

    /// <summary>رکورد ارتقای یک عضو فولادی در مدل</summary>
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
        public bool IsCascade { get; set; }
    }

    /// <summary>تصویر ارزیابی کامل مدل در یک مرحله از اجرا</summary>
    public class SpswEvaluationSnapshot
    {
        public List<FrameMember> AllColumns { get; set; }
        public List<WebPlateCheckResult> PanelChecks { get; set; }
        public List<VbeCheckResult> VbeChecks { get; set; }
        public List<HbeCheckResult> HbeChecks { get; set; }
        public List<ScwbJointCheckResult> ScwbChecks { get; set; }
        /// <summary>
        /// TotalPanels is set separately and is not tied to PanelChecks.Count here.
        /// </summary>
        public int TotalPanels { get; set; }

        public SpswEvaluationSnapshot()
        {
            AllColumns = new List<FrameMember>();
            PanelChecks = new List<WebPlateCheckResult>();
            VbeChecks = new List<VbeCheckResult>();
            HbeChecks = new List<HbeCheckResult>();
            ScwbChecks = new List<ScwbJointCheckResult>();
        }

        /// <summary>
        /// Each failure count rescans its list on every access, so the counts always reflect the
        /// lists as they are now.
        /// </summary>
        public int FailedPanelCount
        {
            get { int c = 0; foreach (var r in PanelChecks) { if (!r.Passed) c++; } return c; }
        }
        public int FailedVbeCount
        {
            get { int c = 0; foreach (var r in VbeChecks) { if (!r.Passed) c++; } return c; }
        }
        public int FailedHbeCount
        {
            get { int c = 0; foreach (var r in HbeChecks) { if (!r.Passed) c++; } return c; }
        }
        public int FailedScwbCount
        {
            get { int c = 0; foreach (var r in ScwbChecks) { if (!r.Passed) c++; } return c; }
        }
        /// <summary>
        /// With all four lists empty, this is true. That is why callers also require TotalPanels
        /// &gt; 0 before treating a run as a pass.
        /// </summary>
        public bool AllPassed
        {
            get { return FailedPanelCount == 0 && FailedVbeCount == 0 && FailedHbeCount == 0 && FailedScwbCount == 0; }
        }
    }
}
