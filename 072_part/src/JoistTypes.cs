using System;
using System.Collections.Generic;
using System.Linq;

// The joist (and solid slab) model of one story and the results of JoistDesign; lengths in mm,
// loads in N/mm² (N-mm units).

/// <summary>A joist or solid slab section as the floor is built.</summary>
public class JSection
{
    public string Name = "";
    /// <summary>"Joist" or "Solid".</summary>
    public string Kind = "Solid";
    /// <summary>Ribbed section of the model: joists cast in U moulds, sizes from the model.</summary>
    public bool Moulded;
    /// <summary>A plain slab of the model named as a joist floor: joist and block sizes from the form.</summary>
    public bool Assumed;
    /// <summary>The model gives no joist direction: the joists span the panel's short side.</summary>
    public bool ShortSpan;
    /// <summary>Total depth (thickness of a solid slab), topping, rib widths and joist spacing.</summary>
    public double Depth, Topping, RibTop, RibBottom, Spacing;
    /// <summary>The slab thickness the model carries (the equivalent slab of an assumed joist floor).</summary>
    public double ModelThickness;

    public bool IsJoist { get { return Kind == "Joist"; } }
    /// <summary>The narrower of the two rib widths.</summary>
    public double RibMin { get { return RibTop > 0 && RibBottom > 0 ? Math.Min(RibTop, RibBottom) : Math.Max(RibTop, RibBottom); } }
}

/// <summary>A joist or solid slab panel: its joists run along (Ux, Uy).</summary>
public class JPanel
{
    public WPanel P;
    public JSection Sec;
    public double Ux = 1, Uy, Angle;
    /// <summary>Superimposed dead and live load of the model (N/mm²).</summary>
    public double Dead, Live;
    public string Name { get { return P != null ? P.Name : ""; } }
}

public class JoistModel
{
    public WaffleModel M;
    public readonly List<JPanel> Panels = new List<JPanel>();
    /// <summary>Concrete strength of the slab material in the model; 0 when not found.</summary>
    public double Fc;
    /// <summary>The model carries area loads on the joist panels.</summary>
    public bool LoadsFound;
    /// <summary>Self weight multiplier of the model's dead load patterns.</summary>
    public double SelfWeightFactor = 1;

    public IEnumerable<JPanel> Joists { get { return Panels.Where(p => p.Sec.IsJoist); } }
    public IEnumerable<JPanel> Solids { get { return Panels.Where(p => p.Sec.Kind == "Solid"); } }
}

public class JoistOptions
{
    public double Fy = 400, Fc = 25;
    public double MeshBar = 8, MeshSpacing = 250, TopBar = 10, HeelThickness = 50, WebBar = 6, WebPitch = 200, SlabBar = 10;
    /// <summary>Loads from the form (N/mm²); 0 keeps the model's.</summary>
    public double DeadOverride, LiveOverride;
    public double PartitionMonths = 3, SustainedLive;
    public double JoistDepth, JoistTopping = 50, JoistWidth = 100, JoistSpacing = 500;
    public double CoverBottom = 20, CoverTop = 20;
    /// <summary>Unit weight of concrete, N/mm³ (25 kN/m³).</summary>
    public double UnitWeight = 25e-6;
}

/// <summary>One end of a panel along its joists.</summary>
public class JEnd
{
    /// <summary>Position along the joists.</summary>
    public double A;
    /// <summary>Width of the beam or wall across this end; 0 when none.</summary>
    public double Support;
    public bool HasSupport, Continuous;
    public JPanel Neighbour;
    public string NeighbourSystem = "";
}

/// <summary>A panel in its own axes: a along the joists, b across them.</summary>
public class JLayout
{
    public JPanel Panel;
    public double AMin, AMax, BMin, BMax, SideL, SideR;
    public JEnd Start, End;
    /// <summary>Positions (b) of the joists.</summary>
    public readonly List<double> JoistB = new List<double>();

    /// <summary>Centre-line span and clear span between the supports' faces.</summary>
    public double Span { get { return AMax - AMin; } }
    public double Clear { get { return Span - Start.Support / 2 - End.Support / 2; } }
}

/// <summary>A joist type: the joists of one section, span class, continuity and load.</summary>
public class JType
{
    public string Name = "";
    public JSection Sec;
    public double Ln, L, Dead, Live, Wu;
    public int ContEnds, Panels, Joists;
    public readonly List<JLayout> Layouts = new List<JLayout>();
    public readonly List<JCheck> Checks = new List<JCheck>();
    public bool Double;
    public double Mpos, MnegCont, MnegEdge, AsPos, AsNegCont, AsNegEdge, Vu, SolidBand, DeflLive, DeflLong;
    public int BotN, TopContN, TopEdgeN, Ties, TieBotN;
    public double BotDia, TopContDia, TopEdgeDia, ChordDia, WebDia, WebPitch, TieDia;

    public string BottomLabel { get { return BotN + "T" + (int)BotDia; } }
}

/// <summary>A designed solid slab; bar arrays are X start, X end, Y start, Y end.</summary>
public class JSolid
{
    public string Name = "", Label = "";
    /// <summary>"PLUGIN" (designed here), "MODEL" (from the model's strips) or "MODEL+PLUGIN".</summary>
    public string Source = "PLUGIN";
    public JLayout X, Y;
    public double H, Wu, Dead, Live, SustainedLive, Fc, PartitionMonths, DOuter, DInner, PosFracX, PosFracY, CornerLen;
    public bool XShort;
    public double BotXDia, BotXS, BotYDia, BotYS;
    public readonly double[] TopDia = new double[4], TopS = new double[4], TopExt = new double[4];
    public readonly List<JCheck> Checks = new List<JCheck>();
}

/// <summary>Bars of a moulded joist by clear span: rows of [from, to (m), top n, top dia, bottom n, bottom dia, ok].</summary>
public class JSpanTable
{
    public JSection Sec;
    public double Dead, Live;
    public readonly List<double[]> Rows = new List<double[]>();
}

/// <summary>A code check of the joist floor; the same shape as the waffle's.</summary>
public class JCheck : WCheck { }

public class JoistResult
{
    public double MeshBar, MeshSpacing;
    public readonly List<JLayout> Layouts = new List<JLayout>();
    public readonly List<JType> Types = new List<JType>();
    public readonly List<JSpanTable> SpanTables = new List<JSpanTable>();
    public readonly List<JSolid> Solids = new List<JSolid>();
    public readonly List<JCheck> Checks = new List<JCheck>();
    public readonly List<string> Warnings = new List<string>();
}
