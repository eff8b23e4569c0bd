/// <summary>
/// Exposes one mutable static integer, Analyses, that every caller in the process shares.
/// </summary>
public static class AnalysisCounter
{
    public static int Analyses;
}
