using System;
using System.Collections.Generic;
using System.Linq;

// The slab model as WaffleData reads it from the ETABS / SAFE tables (lengths in mm): sections,
// panels, frames, walls, grids, design strips and the slab design results. Shared by the floor
// drawings (072) and the foundation drawings (066).

/// <summary>A slab property definition.</summary>
public class WSection
{
    public string Name = "", Type = "", Material = "";
    public double Depth, Thickness, RibTop, RibBottom, Spacing1, Spacing2;

    public bool IsWaffle { get { return string.Equals(Type, "Waffle", StringComparison.OrdinalIgnoreCase); } }
}

/// <summary>A floor (slab) object: its outline in plan and its section.</summary>
public class WPanel
{
    public string Name = "", Story = "", Section = "", PropertyType = "";
    public readonly List<double[]> Poly = new List<double[]>();
    /// <summary>Rib origin (Slab Rib Locations) and local axis angle in degrees.</summary>
    public double RibX, RibY, Angle;
    public bool HasRibOrigin;
}

public class WBeam
{
    public string Name = "", Story = "", Section = "";
    public double X1, Y1, X2, Y2, Width, Depth;
}

public class WColumn
{
    public string Name = "", Story = "", Section = "";
    public double X, Y, Width, Depth, Angle;
    public bool Round;
}

public class WWall
{
    public string Name = "", Story = "";
    public double X1, Y1, X2, Y2;
    /// <summary>Kept when the wall's section gives no thickness.</summary>
    public double Thickness = 200;
}

public class WGrid
{
    public string Label = "";
    /// <summary>'X' or 'Y'.</summary>
    public char Dir;
    public double Ordinate;
}

/// <summary>One segment of a design strip.</summary>
public class WStrip
{
    public string Name = "", Layer = "";
    /// <summary>The segment's place in its strip, and how many segments of the strip were read.</summary>
    public int Segment, Segments;
    public double X1, Y1, X2, Y2, WidthLeft, WidthRight;

    public double Width { get { return WidthLeft + WidthRight; } }
    public bool AlongX { get { return Math.Abs(X2 - X1) >= Math.Abs(Y2 - Y1); } }

    /// <summary>The design spans of this strip; for a strip of several segments, those whose
    /// middle lies on this segment.</summary>
    public IEnumerable<WSpan> OwnSpans(IEnumerable<WSpan> spans)
    {
        double dx = X2 - X1, dy = Y2 - Y1, len = Math.Sqrt(dx * dx + dy * dy);
        foreach (WSpan s in spans)
        {
            if (!string.Equals(s.Strip, Name, StringComparison.OrdinalIgnoreCase)) continue;
            if (Segments > 1 && len >= 1)
            {
                double mx = (s.X1 + s.X2) / 2 - X1, my = (s.Y1 + s.Y2) / 2 - Y1;
                double along = (mx * dx + my * dy) / len, across = (-mx * dy + my * dx) / len;
                if (along < -1 || along > len + 1 || Math.Abs(across) > Math.Max(Width, 1)) continue;
            }
            yield return s;
        }
    }
}

/// <summary>A design span of a strip with the required steel (areas over the strip width) at
/// its Start, Middle and End.</summary>
public class WSpan
{
    public string Strip = "", SpanId = "", Status = "";
    public double Length, X1, Y1, X2, Y2;
    public double TopStart, TopMiddle, TopEnd, BotStart, BotMiddle, BotEnd, TopMin, BotMin;
    public double VStart, VMiddle, VEnd;
}

/// <summary>A punching shear check at a column, with the foundation design's remedy when it
/// comes from its -punching.csv ("None", "Stirrups" or "Cap").</summary>
public class WPunch
{
    public string Point = "", Status = "", Location = "", Remedy = "", RemedyText = "", Tag = "";
    public double X, Y, Ratio;
    /// <summary>The ratio with concrete alone; NaN when unknown.</summary>
    public double PlainRatio = double.NaN;
    /// <summary>Column size, and how far the stirrup zone reaches past the column face.</summary>
    public double Cx, Cy, StirZone;
    /// <summary>Shear cap box [x0, y0, x1, y1], or null.</summary>
    public double[] Cap;
}

/// <summary>A one-way shear remedy over a reach of a strip (from the foundation design's
/// -shear.csv): extra longitudinal steel ("As") or stirrups ("Stirrups").</summary>
public class WShearFix
{
    public string Strip = "", Remedy = "", Text = "", Tag = "";
    public bool AlongX, Top;
    /// <summary>Reach along the strip (A0..A1), the strip's centre line across it and its width.</summary>
    public double A0, A1, Coord, Width, AsReq;
}

/// <summary>The slab model of one story (or of the whole SAFE model).</summary>
public class WaffleModel
{
    /// <summary>"ETABS" or "SAFE".</summary>
    public string Source = "ETABS";
    public readonly List<WSection> Sections = new List<WSection>();
    public readonly List<WPanel> Panels = new List<WPanel>();
    public readonly List<WBeam> Beams = new List<WBeam>();
    public readonly List<WColumn> Columns = new List<WColumn>();
    public readonly List<WWall> Walls = new List<WWall>();
    public readonly List<WGrid> Grids = new List<WGrid>();
    public readonly List<WStrip> Strips = new List<WStrip>();
    public readonly List<string> StripNames = new List<string>();
    /// <summary>Strip name → why it was not read in full.</summary>
    public readonly Dictionary<string, string> StripIssues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool StripTableFound;
    public readonly List<WSpan> Spans = new List<WSpan>();
    public readonly List<WPunch> Punching = new List<WPunch>();
    public readonly List<WShearFix> ShearFix = new List<WShearFix>();
    /// <summary>Openings found in the plan: [x0, y0, x1, y1].</summary>
    public readonly List<double[]> Holes = new List<double[]>();
    /// <summary>Sloped ramp panels, drawn but not designed as floor slab.</summary>
    public readonly List<WPanel> Ramps = new List<WPanel>();
    public readonly List<string> Notes = new List<string>();
    /// <summary>Slab design covers (mm) and the design bar size.</summary>
    public double CoverTop = 25, CoverBottom = 25, DesignBarSize;

    /// <summary>The model holds slab design results (the strips' design spans).</summary>
    public bool HasDesign { get { return Spans.Count > 0; } }

    public WSection SectionOf(WPanel p)
    {
        return p == null ? null : Sections.FirstOrDefault(s => string.Equals(s.Name, p.Section, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Panels with a waffle section.</summary>
    public IEnumerable<WPanel> WafflePanels
    {
        get { return Panels.Where(p => p.Poly.Count >= 3 && SectionOf(p) != null && SectionOf(p).IsWaffle); }
    }
}
