using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using ETABSv1;

// Data extracted from the open model for the drawing exporter.
public class SteelGridLine
{
    public string Id;
    public bool AlongX;     // true: GridLineX (varying X); false: GridLineY
    public double Ordinate; // Y for X-gridlines, X for Y-gridlines
}

public class SteelStoryInfo
{
    public string Name;
    public double ElevationMm;
    public double HeightMm;
}

public class SteelSectionInfo
{
    public string Name;
    public string Material;
    public bool IsSteel;
    public string Family;
    public double DepthMm;
    public double WidthMm;
    public double TfMm;
    public double TwMm;
    public double AreaMm2;
    /// <summary>
    /// This is a mass per metre of length.
    /// </summary>
    public double WeightPerMeterKg;
}

public class SteelFrameInfo
{
    public string UniqueName;
    public string SectionName;
    public string Family;
    public string Story;
    public string Point1;
    public string Point2;
    /// <summary>
    /// These are the coordinates of Point1 and Point2, in that order.
    /// </summary>
    public double X1, Y1, Z1, X2, Y2, Z2;
    public double LengthMm;
    public double AngleDeg;
    /// <summary>
    /// Nothing in this class keeps these role flags exclusive of each other.
    /// </summary>
    public bool IsColumn;
    public bool IsBeam;
    public bool IsSecondaryBeam;
    public bool IsBrace;
    public bool StartPinned, EndPinned;
    public double WeightKg;
}

// A single in-plane column that runs through its base and upper portions.
public class ColumnStack
{
    public string Tag;           // TYPE tag shown on the plan (e.g. HEA240)
    public string TypeTag;       // Same tag, kept separately for grouping/diagnostics
    public double X, Y;          // Plan position (mm)
    public string GridLabel;     // Grid line intersection label, e.g. E/4
    public SteelFrameInfo BaseColumn;                 // Story whose section drives the connection/base design
    /// <summary>
    /// One frame per story name, compared without regard to case. Dictionary.Add throws on a second
    /// entry for the same story.
    /// </summary>
    public Dictionary<string, SteelFrameInfo> ByStory = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);
}

// Group of column stacks sharing one type tag.
public class ColumnTypeGroup
{
    public string TypeTag;
    public List<ColumnStack> Stacks = new List<ColumnStack>();
    /// <summary>
    /// Maps story name to section name, with case-insensitive keys.
    /// </summary>
    public Dictionary<string, string> SectionByStory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public class BracedAxisInfo
{
    public string AxisId;
    public bool IsXAxis;        // true: gridline runs along X (a plan row of bracing bays)
    public double Ordinate;     // the Y of an X-direction axis, or the X of a Y-direction axis
    public string BraceSystemLabel; // e.g. X-TYPE (GH80:GH80)
    public List<SteelFrameInfo> Columns = new List<SteelFrameInfo>();
    public List<SteelFrameInfo> Beams = new List<SteelFrameInfo>();
    public List<SteelFrameInfo> Braces = new List<SteelFrameInfo>();
}

public class SteelModelData
{
    /// <summary>
    /// Overall model bounds, alongside the grid, story and member lists below.
    /// </summary>
    public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
    public List<SteelGridLine> XGrids = new List<SteelGridLine>();
    public List<SteelGridLine> YGrids = new List<SteelGridLine>();
    public List<SteelStoryInfo> Stories = new List<SteelStoryInfo>();
    /// <summary>
    /// Section names are compared without regard to case, so a SectionName lookup matches whatever
    /// case the frame uses.
    /// </summary>
    public Dictionary<string, SteelSectionInfo> Sections = new Dictionary<string, SteelSectionInfo>(StringComparer.OrdinalIgnoreCase);
    public double TotalFloorAreaM2 = 0;
    /// <summary>
    /// All collections start empty rather than null, so code reading an empty model can iterate
    /// them directly.
    /// </summary>
    public List<SteelFrameInfo> AllFrames = new List<SteelFrameInfo>();
    public List<SteelFrameInfo> Columns = new List<SteelFrameInfo>();
    public List<SteelFrameInfo> Beams = new List<SteelFrameInfo>();
    public List<SteelFrameInfo> Braces = new List<SteelFrameInfo>();
    public List<ColumnStack> ColumnStacks = new List<ColumnStack>();
    public List<ColumnTypeGroup> ColumnTypes = new List<ColumnTypeGroup>();
    public List<BracedAxisInfo> BracedAxes = new List<BracedAxisInfo>();
}
