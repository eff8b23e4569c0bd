using ETABSv1;
using Etabs.Sdk;

/// <summary>شمارندهٔ تحلیل‌هایی که این ابزار در حلقه اجرا می‌کند.</summary>
public static class AnalysisCounter
{
    /// <summary>
    /// Shared count; Run adds one on each reanalysis, alongside outcome.Analyses.
    /// </summary>
    public static int Analyses;
}
