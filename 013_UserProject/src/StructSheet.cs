using System;
using System.Collections.Generic;

/// <summary>تیرِ خوانده‌شده از لایهٔ S-BEAM-*؛ Kind یکی از int، ext، wall، none.</summary>
public class LayerBeam
{
    public P A, B;
    public string Kind;
}

/// <summary>چشمهٔ سقف از لایهٔ S-SLAB-*: کاربری، سیستمِ سقف (null = فرم) و جهتِ تیرچه.</summary>
public class LayerSlab
{
    public List<P> Poly;
    public string Use;
    public string System;
    public double JoistDeg = double.NaN;
}

/// <summary>
/// یک شیتِ نقشهٔ لایه‌بندی‌شده (برچسبِ S-STORY): ترازها و اجزای سازه، نسبت به مبدأِ شیت.
/// </summary>
public class StructSheet
{
    public P Origin;
    public string Label = "";
    public int From, To;
    public double Height = double.NaN;      // H= of the label, else NaN
    public bool Roof, Penthouse, Basement;
    public List<Column> Columns = new List<Column>();
    public List<ShearWall> Walls = new List<ShearWall>();
    public List<LayerBeam> Beams = new List<LayerBeam>();
    public List<LayerSlab> Slabs = new List<LayerSlab>();
    public List<List<P>> Openings = new List<List<P>>();
    public List<List<P>> Stairs = new List<List<P>>();
    public List<List<P>> Elevators = new List<List<P>>();
    public List<List<P>> Ramps = new List<List<P>>();
    public List<List<P>> RampDirs = new List<List<P>>();
    public List<Seg> WallsOnSlab = new List<Seg>();
    public List<Seg> BasementWalls = new List<Seg>();
    public List<Tuple<P, string>> LoadTexts = new List<Tuple<P, string>>();
    public List<Tuple<P, string>> SectionTexts = new List<Tuple<P, string>>();
    public List<Tuple<Seg, string>> Grids = new List<Tuple<Seg, string>>();

    public string Describe()
    {
        string levels = Roof ? "بام" : Penthouse ? "خرپشته " + From : (Basement ? "زیرزمین " : "طبقهٔ ") + (From == To ? From.ToString() : From + " تا " + To);
        return "«" + Label + "» (" + levels + "): " + Columns.Count + " ستون، " + Walls.Count + " دیوارِ برشی، " + Beams.Count + " تیر، " + Slabs.Count + " چشمه";
    }
}
