using System;
using System.Collections.Generic;

/// <summary>
/// What FdData reads from ETABS for the foundation: supports with their reactions per load key, the load keys,
/// walls at the base, grid lines and the base floor loads. Units: kN, m.
/// </summary>
public class FdInput
{
    public List<FdSupport> Supports = new List<FdSupport>();
    public List<FdLoadKey> Keys = new List<FdLoadKey>();
    public List<FdWall> WallList = new List<FdWall>();
    public List<double[]> Walls = new List<double[]>();                  // x1, y1, x2, y2, t
    public List<Tuple<bool, string, double>> Grids = new List<Tuple<bool, string, double>>();   // along X?, label, ordinate
    // key → Σ FX, FY, FZ, MX, MY, MZ of the supports, moments about the origin in plan
    public Dictionary<string, double[]> EtabsSum = new Dictionary<string, double[]>();
    // key → [Σ FZ, FZ of Base Reactions, largest relative difference], Σ forces, Σ moments about the origin
    public Dictionary<string, double[]> EtabsCheck = new Dictionary<string, double[]>();
    public List<string> Notes = new List<string>();
    public double Fc = 25;
    public string FcSource = "پیش‌فرض";
    // NaN until the model's lowest floor is read
    public double BaseFloorDead = double.NaN, BaseFloorLive = double.NaN;
    public string BaseFloorSource = "";
    public double BaseZ, FirstStoryH;
    public int ShiftedColumns;
    public double MaxShift;
    public string StrengthSource = "", ServiceSource = "";
}

/// <summary>
/// One support joint. X, Y is the column centre (NX, NY the joint); Cx, Cy the column's plan size; R the
/// reaction FX, FY, FZ, MX, MY, MZ per load key. A Fix flag marks the column face that the footing must not pass.
/// </summary>
public class FdSupport
{
    public string Id;
    public double X, Y, NX, NY, Cx, Cy;
    public bool IsColumn, Circular;
    public string Section = "";
    public int WallCount;
    public bool FixXm, FixXp, FixYm, FixYp;
    public Dictionary<string, double[]> R = new Dictionary<string, double[]>();

    /// <summary>The support is the end of a wall, so its load goes along the wall.</summary>
    public bool OnWall { get { return WallCount > 0; } }
}

/// <summary>
/// One combination (and step) of the reactions. SafeName is its load case in SAFE ("R001", ...).
/// </summary>
public class FdLoadKey
{
    public string Key, Combo, Step = "", SafeName;
    public bool Strength, Service, Lateral, LateralUnreduced;
    public double DeadFactor, LiveFactor, LateralFactor;

    public string Label { get { return string.IsNullOrEmpty(Step) ? Combo : Combo + " " + Step; } }
}

/// <summary>
/// A wall piece at the base: centre line X1,Y1 → X2,Y2, thickness T, height H of the first story, the supports at
/// its ends (S1, S2; null when not a support), E of its material (kN/m², 0 when unread) and its stiffness modifier.
/// </summary>
public class FdWall
{
    public string Name = "", Pier = "";
    public double X1, Y1, X2, Y2, T, H, E;
    public double Mod = 1;
    public FdSupport S1, S2;

    public double Length { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
}
