/*
 * Plain result objects of a period check. PeriodControlResult collects status, notes, periods,
 * limits, per-key comparisons and the coefficients used. PeriodData holds an X and Y period pair,
 * and ComparisonResult holds one actual-versus-limit check.
 */
using System.Collections.Generic;

public class PeriodControlResult
{
    public bool Success { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// These lists and the PeriodData properties start null; the constructor creates only
    /// ComparisonResults.
    /// </summary>
    public List<string> StiffnessWarnings { get; set; }
    public List<string> BaseLevelNotes { get; set; }
    public List<string> CminRhoNotes { get; set; }

    public double BuildingHeight { get; set; }
    public PeriodData Periods { get; set; }
    public PeriodData LimitPeriods { get; set; }
    /// <summary>
    /// Keys are chosen by the caller; Dictionary.Add rejects a repeated key, while the indexer
    /// overwrites it.
    /// </summary>
    public Dictionary<string, ComparisonResult> ComparisonResults { get; set; }

    public string ReportFilePath { get; set; }
    public string WorkingDirectory { get; set; }

    public bool CoefficientsUpdated { get; set; }
    public double CX { get; set; }
    public double CY { get; set; }
    public double KX { get; set; }
    public double KY { get; set; }
    public double RuX { get; set; }
    public double RuY { get; set; }
    public double CdX { get; set; }
    public double CdY { get; set; }
    public double Fs { get; set; }
    public double F1 { get; set; }
    public double SDS { get; set; }
    public double SD1 { get; set; }
    public double T0 { get; set; }
    public double Ts { get; set; }
    public double SaX { get; set; }
    public double SaY { get; set; }

    // 2800 edition used for this run, and its period cap when it imposes one
    public int Edition { get; set; }
    public double PeriodCap { get; set; }
    /// <summary>
    /// Derived from Edition, so it is true only when Edition is exactly 4; the default of 0 gives
    /// false.
    /// </summary>
    public bool IsEdition4 { get { return Edition == 4; } }
    public PeriodData FinalPeriods { get; set; }
    public double A { get; set; }
    public int HazardZone { get; set; }
    public double S0 { get; set; }
    public double S { get; set; }
    public double BX { get; set; }
    public double BY { get; set; }

    public PeriodControlResult()
    {
        ComparisonResults = new Dictionary<string, ComparisonResult>();
    }
}

public class PeriodData
{
    public double Tx { get; set; }
    public double Ty { get; set; }
}

public class ComparisonResult
{
    public double ActualValue { get; set; }
    public double LimitValue { get; set; }
    public double DifferencePercent { get; set; }
    public bool IsPassed { get; set; }
    public bool AtFloor { get; set; }
}
