using System;
using System.Collections.Generic;
using System.Linq;

// The foundation as the drawings read it, from ETABS (FoundationLayout) or from SAFE
// (SafeFoundation): lengths in mm, angles in radians.

/// <summary>Footing: strip or combined footing; Isolated: one column's two-way pad; Mat: raft.</summary>
public enum FoundationKind { Footing, Isolated, Mat }

/// <summary>
/// What became of a SAFE design strip on the sheets. The lower value wins when a strip crosses
/// several footings; up to Cont the strip is drawn (at least by the CONT mesh).
/// </summary>
public enum StripFate { Add, Mesh, Isolated, Transverse, Clipped, OffFooting, Narrow, NoDesign, NotRead, Cont = Transverse }

/// <summary>One footing slab (area object) with its outline.</summary>
public class FoundationPanel
{
    public string UniqueName = "", Story = "", Section = "";
    public FoundationKind Kind;
    public double Thickness, Z;
    /// <summary>The footing's own axes turned from X by this angle (radians).</summary>
    public double Angle;
    /// <summary>A piece of a panel split at its openings: the parent's outline is drawn instead.</summary>
    public bool Hidden;
    /// <summary>Taken as a one-way strip footing whatever its sides.</summary>
    public bool ForceStrip;
    public List<double[]> Corners = new List<double[]>();

    /// <summary>{minX, minY, maxX, maxY} of the corners.</summary>
    public double[] Bounds { get { return Box(Corners); } }

    /// <summary>The bounds in the footing's own axes (corners turned by −Angle).</summary>
    public double[] LocalBounds
    {
        get
        {
            double c = Math.Cos(-Angle), s = Math.Sin(-Angle);
            return Box(Corners.Select(q => new[] { q[0] * c - q[1] * s, q[0] * s + q[1] * c }).ToList());
        }
    }

    public double LongSide { get { double[] b = LocalBounds; return Math.Max(b[2] - b[0], b[3] - b[1]); } }
    public double ShortSide { get { double[] b = LocalBounds; return Math.Min(b[2] - b[0], b[3] - b[1]); } }

    /// <summary>A mat, or a footing whose long side is at most twice its short side (one-way beyond that).</summary>
    public bool IsTwoWay { get { return Kind == FoundationKind.Mat || !ForceStrip && LongSide <= 2 * ShortSide; } }

    static double[] Box(List<double[]> pts)
    {
        if (pts.Count == 0) return new double[4];
        return new[] { pts.Min(q => q[0]), pts.Min(q => q[1]), pts.Max(q => q[0]), pts.Max(q => q[1]) };
    }
}

/// <summary>A column standing on the foundation: T3 along Axis2, T2 along Axis3 (plan unit vectors).</summary>
public class BaseColumn
{
    public string UniqueName = "", Label = "", Section = "";
    public double X, Y, T2, T3, BaseZ;
    public double[] Axis2, Axis3;
    public bool Round;
}

/// <summary>A tie beam at the base level.</summary>
public class GradeBeam
{
    public string UniqueName = "", Label = "", Section = "";
    public double X1, Y1, X2, Y2, Width, Depth, Z;

    public double Length { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
}

public class FoundationModel
{
    public readonly List<FoundationPanel> Panels = new List<FoundationPanel>();
    public readonly List<BaseColumn> Columns = new List<BaseColumn>();
    public readonly List<GradeBeam> GradeBeams = new List<GradeBeam>();
    /// <summary>Outlines drawn as they are: the perimeter of a split panel and its openings.</summary>
    public readonly List<List<double[]>> Outlines = new List<List<double[]>>();
    /// <summary>The SAFE model it was read from; null for an ETABS model.</summary>
    public WaffleModel Safe;
    public string Source = "";
    public double BaseZ;
    /// <summary>Area objects at the base that are no footing.</summary>
    public int SlabPanelsSkipped;

    public bool IsEmpty { get { return Panels.Count == 0 && Columns.Count == 0 && GradeBeams.Count == 0; } }
}

/// <summary>Footings of one section, kind and size; Tag is F1, F2, …</summary>
public class FoundationType
{
    public string Tag = "", Section = "";
    public FoundationKind Kind;
    public double LongSide, ShortSide, Thickness;
    public bool TwoWay;
    public int PanelCount;

    public string KindLabel
    {
        get { return Kind == FoundationKind.Mat ? "MAT" : Kind == FoundationKind.Isolated ? "ISOLATED FOOTING" : TwoWay ? "FOOTING" : "STRIP FOOTING"; }
    }
}

/// <summary>The form's drawing options; sizes in mm, Fc and Fy in MPa.</summary>
public class FoundationOptions
{
    public double PlanScale, SectionScale, DetailScale, TextHeightPaperMm, GapMm;
    public bool DrawGrid, DrawColumns, DrawGradeBeams;
    public double CoverBottom, CoverTop, BarDiameter, BarSpacing, StirrupDiameter, DowelDiameter, LeanConcrete;
    public double Fc, Fy;

    /// <summary>Text height in drawing mm at 1:scale.</summary>
    public double TextAt(double scale) { return TextHeightPaperMm * scale; }
}

/// <summary>What a drawing block took: how many items it drew and its lowest edge.</summary>
public class FoundationExtent
{
    public int Drawn;
    public double Bottom;
}
