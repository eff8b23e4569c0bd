/*
 * Shapes for the strong column, weak beam check. Settings give the BC ratio limit, concrete
 * strength, an iteration cap and a push load combination name. The response counts problem,
 * upgraded, ignored and articulated columns and lists the upgraded and ignored ones.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل ستون قوی - تیر ضعیف.</summary>
    public class SCWBCheckResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportFilePath { get; set; }
        public int TotalProblematic { get; set; }
        public int TotalUpgraded { get; set; }
        public int TotalIgnored { get; set; }
        public int TotalArticulated { get; set; }
        public double DurationMinutes { get; set; }
        public List<SCWBColumnUpgradeInfo> UpgradedColumns { get; set; } = new List<SCWBColumnUpgradeInfo>();
        /// <summary>
        /// Ignored columns share the upgrade record type, whose Reason field can hold why each was
        /// left.
        /// </summary>
        public List<SCWBColumnUpgradeInfo> IgnoredColumns { get; set; } = new List<SCWBColumnUpgradeInfo>();
    }

    public class SCWBColumnUpgradeInfo
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public double BCMajorRatio { get; set; }
        public double BCMinorRatio { get; set; }
        public int Iteration { get; set; }
        public string Reason { get; set; }
    }

    public class SCWBSettings
    {
        public double BCRatioLimit { get; set; }
        public double ConcreteStrength { get; set; }
        public int MaxIterations { get; set; }
        public string PushLoadComboName { get; set; }
    }
}
