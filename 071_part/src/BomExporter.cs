/*
 * Holds steel bill-of-materials data: one summary row per section with its count, unit weight,
 * total length and weight, plus frame, plate and grand totals and a steel intensity figure.
 */
using System.Collections.Generic;

/// <summary>
/// Steel bill of materials summary row and totals
/// </summary>
public class BomSummaryRow
{
    public string Family;
    public string SectionName;
    public int Count = 0;
    public double UnitWeightKgPerM = 0.0;
    public double TotalLengthM = 0.0;
    public double TotalWeightKg = 0.0;
}

public class BomResult
{
    public List<BomSummaryRow> Rows = new List<BomSummaryRow>();
    public double FrameWeightKg = 0.0;
    public double PlatesWeightKg = 0.0;
    public double GrandTotalKg = 0.0;
    public double SteelIntensityKgPerM2 = 0.0;

    /// <summary>
    /// Computed from GrandTotalKg on each read rather than stored, so it follows later changes; for
    /// example, 12500 kg reads as 12.5.
    /// </summary>
    public double GrandTotalTon { get { return GrandTotalKg / 1000.0; } }
}
