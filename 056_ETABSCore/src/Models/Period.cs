/*
 * Shapes for the fundamental period check. Parameters carry the height in metres and per-direction
 * seismic building data. The result pairs analysed periods with limit periods, keeps one
 * comparison per direction, and reports the C, K and Ru coefficients for X and Y with a flag
 * saying whether they were updated.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل دورهٔ تناوب (کلیدهای مقایسه: "X" و "Y").</summary>
    public class PeriodControlResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportFilePath { get; set; }
        public string WorkingDirectory { get; set; }
        public double BuildingHeight { get; set; }
        /// <summary>
        /// Periods and LimitPeriods have no initializer and stay null until set, unlike
        /// ComparisonResults, which starts empty.
        /// </summary>
        public PeriodData Periods { get; set; }
        public PeriodData LimitPeriods { get; set; }
        public Dictionary<string, ComparisonResult> ComparisonResults { get; set; } = new Dictionary<string, ComparisonResult>();
        public bool CoefficientsUpdated { get; set; }
        public double CX { get; set; }
        public double CY { get; set; }
        public double KX { get; set; }
        public double KY { get; set; }
        public double RuX { get; set; }
        public double RuY { get; set; }
    }

    public class PeriodData
    {
        public double Tx { get; set; }
        public double Ty { get; set; }
    }

    public class ComparisonResult
    {
        public double DifferencePercent { get; set; }
        public bool IsPassed { get; set; }
    }

    public class PeriodControlParameters
    {
        public string OutputFolder { get; set; }
        public double BuildingHeightMeters { get; set; }
        /// <summary>
        /// BuildingParameters also defaults to null, so readers must check it before use.
        /// </summary>
        public BuildingParameters BuildingParameters { get; set; }
    }

    public class BuildingParameters
    {
        public double ImportanceFactor { get; set; }
        public double DesignAcceleration { get; set; }
        /// <summary>نوع خاک ۱ تا ۴.</summary>
        public int SoilType { get; set; }
        public LateralSystemType LateralSystemX { get; set; }
        public LateralSystemType LateralSystemY { get; set; }
        public bool HasPlanIrregularityX { get; set; }
        public bool HasPlanIrregularityY { get; set; }
    }

    /// <summary>سیستم باربر جانبی.</summary>
    public enum LateralSystemType
    {
        /// <summary>
        /// Values are explicit and not contiguous, and StructuralSteelDual (52) is declared before
        /// the wall members. Code should therefore compare by value, not by declaration order or a
        /// numeric range.
        /// </summary>
        ConcreteSpecialMomentFrame = 1,
        ConcreteIntermediateMomentFrame = 2,
        ConcreteOrdinaryMomentFrame = 3,
        SteelSpecialMomentFrame = 10,
        SteelIntermediateMomentFrame = 11,
        SteelOrdinaryMomentFrame = 12,
        SteelConcentricBraced = 20,
        SteelEccentricBraced = 22,
        /// <summary>سیستم دوگانهٔ فولادی (قاب خمشی با مهاربند).</summary>
        StructuralSteelDual = 52,
        ConcreteSpecialShearWall = 30,
        ConcreteIntermediateShearWall = 32,
        Other = 99
    }
}
