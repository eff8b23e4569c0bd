using System.Collections.Generic;
using ETABSv1;

public class StiffnessModifierSummary
{
    public int Columns;
    public int Beams;
    public int Walls;
    public int NonConcrete;
    public bool Written;
    // lowest / highest value actually applied, so the log states the real range
    public double ColumnMax;
    public double BeamMax;
    /// <summary>
    /// Min fields start at double.MaxValue and Max fields at zero, so they work as neutral starting
    /// points for a running range.
    /// </summary>
    public double ColumnMin = double.MaxValue;
    public double BeamMin = double.MaxValue;
    public List<string> Warnings = new List<string>();
}
