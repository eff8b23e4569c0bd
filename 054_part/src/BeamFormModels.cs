using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Settings the beam reinforcement drawing is built from.
/// </summary>
public class BeamRebarSettings
{
    /// <summary>Beam depths at the joints.</summary>
    public BeamSupportDepths SupportDepth { get; set; }
    public double Cover { get; set; }
    public double StirrupDiameter { get; set; }
    public double AggregateSize { get; set; }
    public double Fy { get; set; }

    public double MinContinuousBar { get; set; }
    public double MinAddedBar { get; set; }
    public double[] ContinuousSizes { get; set; }
    public double[] AddedSizes { get; set; }
    public double MinAddedBarLength { get; set; }
    public int MaxBarsPerFace { get; set; }
    public double SpacingRounding { get; set; }

    public int MaxTypesPerStory { get; set; }

    public double Fc { get; set; }
    public double StockBarLength { get; set; }

    public DrawingUnits Units { get; set; }

    /// <summary>Frame classes and the minimum transverse reinforcement they require.</summary>
    public SeismicSystem Seismic { get; set; }

    /// <summary>Gravity shear the analysis put on each beam, by beam name.</summary>
    public Dictionary<string, double> GravityShear { get; set; }

    /// <summary>Support width for the beam design (0 when not set).</summary>
    public double SupportWidth { get; set; }

    public BeamRebarSettings()
    {
        Units = new DrawingUnits();
    }
}

/// <summary>A beam as projected onto plan: an X line, a Y line, or a D diagonal.</summary>
public class PlanBeam
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }

    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }

    /// <summary>Elevation of the beam, in model units.</summary>
    public double Z { get; set; }

    public double T2 { get; set; }
    public double T3 { get; set; }

    /// <summary>Plan width of the section across the beam axis.</summary>
    public double PlanWidth { get; set; }

    /// <summary>
    /// "X" and "Y" beams form frame lines, "D" beams are attached as skew spans, and any other
    /// value is skipped.
    /// </summary>
    public string Direction { get; set; }

    /// <summary>
    /// This is the plan length only, and Z is not used.
    /// </summary>
    public double Length
    {
        get
        {
            double dx = X2 - X1, dy = Y2 - Y1;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// The angle follows point 1 to point 2, between -180 and 180. A reversed beam differs by 180,
    /// which Turn and SkewOf fold away.
    /// </summary>
    public double AngleDeg
    {
        get { return System.Math.Atan2(Y2 - Y1, X2 - X1) * 180.0 / System.Math.PI; }
    }

    /// <summary>Section size in cm, for example "35x60".</summary>
    public string SizeLabel
    {
        // For example, T2 = 350 and T3 = 600 give "35x60". Math.Round rounds halves to even, so
        // 345 shows as 34.
        get { return (System.Math.Round(T2 / 10.0)) + "x" + (System.Math.Round(T3 / 10.0)); }
    }
}
