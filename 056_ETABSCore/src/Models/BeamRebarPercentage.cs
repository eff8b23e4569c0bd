/*
 * Data shapes for the beam rebar-percentage check. BeamRebarPercentageService fills a response
 * with one BeamRebarDetail per story and label from its latest pass and one BeamRebarUpgradeInfo
 * per section change, and it writes its effective defaults back into the settings it was given.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل درصد آرماتور تیرها (درصدها کسری‌اند، مثلاً 0.025).</summary>
    public class BeamRebarPercentageResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TotalBeams { get; set; }
        public int ViolatingBeams { get; set; }
        public int UpgradedBeams { get; set; }
        public double DurationMinutes { get; set; }
        /// <summary>
        /// Reassigned on every pass, so after a run it describes only the final analysis. Areas are
        /// in mm², and RebarPercentage is a fraction.
        /// </summary>
        public List<BeamRebarDetail> BeamDetails { get; set; } = new List<BeamRebarDetail>();
        /// <summary>
        /// Grows across passes, so a beam changed twice has two entries. UpgradedBeams therefore
        /// counts distinct story and label pairs instead.
        /// </summary>
        public List<BeamRebarUpgradeInfo> Upgrades { get; set; } = new List<BeamRebarUpgradeInfo>();
    }

    public class BeamRebarDetail
    {
        public string Label { get; set; }
        public string Story { get; set; }
        public string DesignSection { get; set; }
        public string Direction { get; set; }
        public double AsTop { get; set; }
        public double AsBot { get; set; }
        public string RebarTop { get; set; }
        public string RebarBot { get; set; }
        public double TotalRebar { get; set; }
        public double SectionArea { get; set; }
        public double RebarPercentage { get; set; }
        public bool Violates { get; set; }
    }

    public class BeamRebarUpgradeInfo
    {
        public string Label { get; set; }
        public string Story { get; set; }
        public string OldSection { get; set; }
        public string NewSection { get; set; }
        public double OldPercentage { get; set; }
        public double NewPercentage { get; set; }
        public int Iteration { get; set; }
    }

    public class BeamRebarPercentageSettings
    {
        public int MaxIterations { get; set; }
        public double MaxRebarPercentage { get; set; }
    }
}
