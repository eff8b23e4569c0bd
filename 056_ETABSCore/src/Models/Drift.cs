/*
 * Input and output shapes for the story drift check. DriftAnalysisParameters selects the analysis
 * type, the stories to skip or use as base, and optional soft-story and automatic upgrade steps.
 * DriftAnalysisResult returns one DriftReport per analysis, holding story rows, problem stories
 * and upgrade log lines.
 */
using System.Collections.Generic;

namespace ETABS.Models
{
    /// <summary>نتیجهٔ کنترل دریفت: گزارش تحلیل استاتیکی و دینامیکی (هرکدام ممکن است null باشد).</summary>
    public class DriftAnalysisResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReportFilePath { get; set; }
        public string WorkingDirectory { get; set; }
        public DriftReport StaticReport { get; set; }
        public DriftReport DynamicReport { get; set; }
    }

    public class DriftReport
    {
        public List<StoryDriftData> StoryDrifts { get; set; } = new List<StoryDriftData>();
        public List<string> ProblematicStories { get; set; } = new List<string>();
        /// <summary>
        /// A count kept apart from UpgradeLog, whose entries are free text and need not match it
        /// one to one.
        /// </summary>
        public int UpgradedColumnsCount { get; set; }
        public List<string> StoriesNeedingSuggestions { get; set; } = new List<string>();
        public List<string> UpgradeLog { get; set; } = new List<string>();
    }

    /// <summary>
    /// One row per story, load case and direction. HasProblem is a stored flag and is not computed
    /// here from MaxDrift or DriftRatio.
    /// </summary>
    public class StoryDriftData
    {
        public string StoryName { get; set; }
        public string LoadCase { get; set; }
        public string Direction { get; set; }
        public double MaxDrift { get; set; }
        public double DriftRatio { get; set; }
        public bool HasProblem { get; set; }
    }

    public class DriftAnalysisParameters
    {
        public string OutputFolder { get; set; }
        public int FloorCount { get; set; }
        /// <summary>1 دینامیکی، 2 استاتیکی، غیر از آن هر دو.</summary>
        public int AnalysisType { get; set; }
        public string IgnoreStory { get; set; }
        public string BaseStoryName { get; set; }
        public bool EnableSoftStory { get; set; }
        public double SoftStoryCoefficient { get; set; }
        public bool AutoUpgrade { get; set; }
    }
}
