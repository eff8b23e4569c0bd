/*
 * Shapes for the 25% moment frame check. Settings give limits for rebar percentage and torsion
 * reinforcing, an iteration cap and an L-beam ignore switch. The response counts wall columns,
 * beams and ignored beams and lists one upgrade record per column or beam change.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل ۲۵٪ قاب خمشی.</summary>
    public class Wall25CheckResponse
    {
        public string ReportUrl { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalIterations { get; set; }
        public int WallColumnsCount { get; set; }
        public int WallBeamsCount { get; set; }
        public int IgnoredBeamsCount { get; set; }
        public List<ColumnUpgradeInfo> ColumnUpgrades { get; set; } = new List<ColumnUpgradeInfo>();
        public List<BeamUpgradeInfo> BeamUpgrades { get; set; } = new List<BeamUpgradeInfo>();
        /// <summary>
        /// Labels only. BeamUpgrades entries carry their own WasIgnored flag, so ignored beams can
        /// be reported in either place.
        /// </summary>
        public List<string> IgnoredBeamLabels { get; set; } = new List<string>();
    }

    public class ColumnUpgradeInfo
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public double PMMRatio { get; set; }
        /// <summary>
        /// Iteration records the pass that produced the change.
        /// </summary>
        public int Iteration { get; set; }
    }

    public class BeamUpgradeInfo
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public double RebarPercentage { get; set; }
        public double TorsionReinforcing { get; set; }
        public bool WasIgnored { get; set; }
        public int Iteration { get; set; }
    }

    public class Wall25Settings
    {
        public double RebarPercentageLimit { get; set; }
        public double TorsionReinforcingLimit { get; set; }
        public int MaxIterations { get; set; }
        public bool AutoIgnoreLBeams { get; set; }
    }
}
