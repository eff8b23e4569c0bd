using System.Collections.Generic;

/// <summary>A code check: where, clause, item, limit, value and whether it holds.</summary>
public class WCheck
{
    public string Where = "", Clause = "", Item = "", Limit = "", Value = "";
    public bool Ok;
}

/// <summary>A waffle mould: its centre, its size along the panel's local axes and the angle of those axes (degrees).</summary>
public class WMould
{
    public string Panel = "", Mark = "";
    public double X, Y, A, B, Angle;
}

/// <summary>A grid cell that the panel's edge cuts: a closure (cut mould) between the last moulds and the edge.</summary>
public class WPanelGap
{
    public string Panel = "";
    /// <summary>Corners of the cut cell, [x, y] pairs.</summary>
    public double[] Corners;
}

/// <summary>A waffle bar: added bottom bars over a span ("SPAN") or top bars over a support ("SUPPORT").</summary>
public class WBar
{
    public string Strip = "", Where = "SPAN";
    public bool Top, AlongX;
    public int Count;
    public double Diameter, X1, Y1, X2, Y2;
    public string Label { get { return Count + "T" + (int)Diameter + (Top ? " TOP" : " BOT"); } }
}

public class WaffleRebarOptions
{
    /// <summary>Topping mesh bar and spacing, one bottom bar per rib, the bar added where the strip design asks more.</summary>
    public double TopBar = 10, TopSpacing = 300, BottomBar = 12, ExtraBar = 12;
    public double Fy = 400, Fc = 25;
    /// <summary>Strips over solid (non-waffle) panels are left to the solid slab design.</summary>
    public bool SkipSolids = true;
}

public class WaffleRebarResult
{
    public double TopBar, TopSpacing, BottomBar, ExtraBar;
    public readonly List<WBar> Bars = new List<WBar>();
    public readonly List<WCheck> Checks = new List<WCheck>();
    public readonly List<string> Warnings = new List<string>();
}
