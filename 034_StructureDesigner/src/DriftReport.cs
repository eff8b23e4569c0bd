using System.Collections.Generic;

/// <summary>
/// Drift result of one analysis type. The constructor creates every list so callers can add to them
/// without null checks.
/// </summary>
public class DriftReport
{
    public string AnalysisType { get; set; }
    public List<StoryDriftData> StoryDrifts { get; set; }
    /// <summary>
    /// Tells nothing when NoData is true. Check NoData first.
    /// </summary>
    public bool HasProblems { get; set; }
    /// <summary>
    /// جدولِ نتایجِ این حالتِ تحلیل وجود نداشت/خالی بود — نه این که مشکلی پیدا نشده باشد.
    /// </summary>
    public bool NoData { get; set; }
    public List<string> ProblematicStories { get; set; }
    public int UpgradedColumnsCount { get; set; }
    public string Summary { get; set; }
    public List<string> StoriesNeedingSuggestions { get; set; }
    public List<string> UpgradeLog { get; set; }

    public DriftReport()
    {
        StoryDrifts = new List<StoryDriftData>();
        ProblematicStories = new List<string>();
        StoriesNeedingSuggestions = new List<string>();
        UpgradeLog = new List<string>();
    }
}
