/*
 * Shapes for the column PMM ratio check. Parameters give a ratio limit, an iteration cap and a
 * single dimension-caps string, and CSVRowData carries one design-table row keyed by UniqueName.
 * The result totals iterations, problem columns and upgrades, with one UpgradedColumnInfo per
 * section change.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل نسبت PMM ستون‌ها.</summary>
    public class PMMRatioResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalIterations { get; set; }
        public int TotalProblematicColumns { get; set; }
        public int TotalUpgradedColumns { get; set; }
        public List<UpgradedColumnInfo> UpgradedColumnsDetail { get; set; } = new List<UpgradedColumnInfo>();
    }

    public class PMMRatioParameters
    {
        public string ColumnDimensionCaps { get; set; }
        public double PMMRatioLimit { get; set; }
        public int MaxIterations { get; set; }
    }

    /// <summary>یک ردیف از جدول طراحی ستون‌ها.</summary>
    public class CSVRowData
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string DesignSect { get; set; }
        /// <summary>
        /// Station is kept as text, while PMMRatio is numeric.
        /// </summary>
        public string Station { get; set; }
        public double PMMRatio { get; set; }
    }

    public class UpgradedColumnInfo
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public string Reason { get; set; }
        public int Iteration { get; set; }
    }
}
