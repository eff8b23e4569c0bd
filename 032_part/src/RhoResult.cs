/*
 * Holds the result of the ρ check as a plain property bag: overall success and message, the
 * seismic inputs used, the X and Y direction outcomes, and lists of reasons and limits. The
 * constructor seeds both lists and sensible defaults, so a partly filled result still reads
 * cleanly.
 */
using System.Collections.Generic;
/// <summary>
/// نتیجهٔ ابزار بازنگری ρ.
/// </summary>
public class RhoResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public double RhoCoefficient { get; set; }
    public double RequiredRho { get; set; }
    public SeismicDesignCategory DesignCategory { get; set; }
    public double SDS { get; set; }
    public double SD1 { get; set; }
    public double S1 { get; set; }
    public double ImportanceFactor { get; set; }
    public int ImportanceGroup { get; set; }
    public string CriticalStory { get; set; }
    public string CriticalMember { get; set; }
    public bool IsIrregular { get; set; }
    public bool ConditionMet { get; set; }
    public double DurationMinutes { get; set; }
    public string ReportFilePath { get; set; }
    public List<string> Reasons { get; set; }
    public string WorkingDirectory { get; set; }
    public DirectionOutcome X { get; set; }
    public DirectionOutcome Y { get; set; }
    public List<string> Limits { get; set; }
    public int Edition { get; set; }
    /// <summary>
    /// True only when Edition is set to 4. With the constructor's default of 5, it reads false.
    /// </summary>
    public bool IsEdition4 { get { return Edition == 4; } }
    public bool Exempt { get; set; }
    public int StoryCount { get; set; }
    public double Height { get; set; }
    public bool PlanRegular { get; set; }
    public string PlanRegularWhy { get; set; }

    public RhoResult()
    {
        Reasons = new List<string>();
        Limits = new List<string>();
        DesignCategory = SeismicDesignCategory.Sdc2;
        RequiredRho = 1.2;
        ImportanceFactor = 1.0;
        ImportanceGroup = 3;
        Edition = 5;
        // StoryCount -1 and Height NaN mark values that are not yet set. Test Height with
        // double.IsNaN, because NaN never compares equal, even to itself.
        StoryCount = -1;
        Height = double.NaN;
        PlanRegularWhy = "";
    }
}
