/*
 * Shapes for the redundancy factor ρ check. RhoParameters supplies the irregularity flag, a truss
 * floor name, a check switch, load case names and an output folder, and its LoadCaseSettings has
 * no initializer and may be null. RhoResult returns the factor, the critical story and member, and
 * the reasons behind the outcome.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل ضریب نامعینی ρ.</summary>
    public class RhoResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportFilePath { get; set; }
        public string WorkingDirectory { get; set; }
        public double RhoCoefficient { get; set; }
        public bool IsIrregular { get; set; }
        public bool ConditionMet { get; set; }
        public double DurationMinutes { get; set; }
        public string CriticalStory { get; set; }
        public string CriticalMember { get; set; }
        public List<string> Reasons { get; set; } = new List<string>();
    }

    public class RhoParameters
    {
        public bool IsIrregular { get; set; }
        public string TrussFloorName { get; set; }
        public bool NeedCheck { get; set; }
        public LoadCaseSettings LoadCaseSettings { get; set; }
        public string OutputFolder { get; set; }
    }
}
