/*
 * Plain data holders for column resizing. SizingSection carries a proposed section's millimetre
 * geometry, bars, ties and materials, with derived gross area, steel area, minimum inertia and a
 * dimension label. SizingColumn links a frame to its section. SizingDemand holds demand rows and
 * ETABS ratios, which start as NaN.
 */
using System;

/// <summary>مقطعِ پیشنهادیِ یک ستون + دادهٔ تسلیح</summary>
public class SizingSection
{
    public string Name;
    public double B, H;                                  // میلی‌متر | در مقطع گرد B = قطر
    public bool Round;                                   // مقطع گرد؟
    public double Cover, Edge;
    public int N3, N2, NBars;
    public string BarName;
    public double BarDia, BarArea;
    public string CornerBarName;
    public double CornerDia, CornerArea;
    public bool Designed;
    public double Fc, Fy;
    public string Mat, MatLong, MatTie;
    public double Ag { get { return Round ? Math.PI * B * B / 4.0 : B * H; } }
    /// <summary>
    /// On a rectangular section with at least four bars and a CornerArea set, four bars are taken
    /// at the corner area. For example, 8 bars of 201 with corners of 314 give 4×201+4×314=2060.
    /// Otherwise the result is NBars×BarArea.
    /// </summary>
    public double As { get { return (Round || !(CornerArea > 0) || NBars < 4) ? NBars * BarArea : (NBars - 4) * BarArea + 4.0 * CornerArea; } }
    public double MaxDia { get { return System.Math.Max(BarDia, CornerDia); } }
    public string TieName; public double TieDia, TieArea, TieSpacing; public int Legs2, Legs3; public bool Virtual;
    public double Imin { get { return Round ? Math.PI * Math.Pow(B, 4) / 64.0 : Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12.0; } }
    /// <summary>
    /// Sizes are converted to centimetres, so B=400 and H=600 give 40×60.
    /// </summary>
    public string Dims { get { return Round ? "Ø" + (B / 10.0).ToString("0") : (B / 10.0).ToString("0") + "×" + (H / 10.0).ToString("0"); } }
    public SizingSection Clone() { return (SizingSection)MemberwiseClone(); }
    public int ConfineType = 1;
    public override string ToString() { return Name + " (" + Dims + (Designed ? "، طراحی" : "، " + NBars + "Φ" + BarDia.ToString("0")) + ")"; }
}
public class SizingColumn
{
    public string Name, Section, Label, Story;
    public double Z;
}

public class SizingDemand
{
    public bool Failed;
    public bool ShearError;
    public System.Collections.Generic.List<double[]> Rows = new System.Collections.Generic.List<double[]>();
    public double EtabsRatio = double.NaN, EtabsRho = double.NaN;
}
