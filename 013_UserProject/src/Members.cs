using System;
using System.Collections.Generic;

/// <summary>تیر: دو سر در پلان، مقطع، یا «بی‌تیر» (None) برای لبه‌ای که تیر ندارد.</summary>
public class Beam
{
    public int Id;
    public P A, B;
    public bool IsNone;
    public string NoneReason = "";
    public string Section;
    public int ContinuousEnds;      // 0..2, from Framing.MarkContinuity
    public double Span { get { return Geo.Dist(A, B); } }
    public string Label { get { return (IsNone ? "N" : "B") + Id; } }
}

/// <summary>ستون: مرکز، ابعاد (B در راستای Ang)، زاویه به رادیان.</summary>
public class Column
{
    public int Id;
    public P C;
    public double B, H, Ang;
    public bool Round;              // B is the diameter
    public bool Sized;              // drawn with its size, not as a point
    public string Section;
    public string Label { get { return "C" + Id; } }
}

/// <summary>دیوارِ برشی: محور از A تا B با ضخامتِ T.</summary>
public class ShearWall
{
    public int Id;
    public P A, B;
    public double T;
    public string Prop;             // wall property of the template
    public string Label { get { return "W" + Id; } }
}

/// <summary>یک ترازِ ایتبس: نام، ارتفاع، رقومِ بالا و شیتِ پلانش.</summary>
public class StoryDef
{
    public string Name;
    public double Height, Elev;
    public int Sheet;
    public bool Roof;
}

/// <summary>هشدارِ یک نقطه از پلان.</summary>
public class Warning
{
    public P At;
    public string Text;
    public Warning(P at, string text) { At = at; Text = text; }
}
