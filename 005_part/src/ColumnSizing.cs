/*
 * Plain data types for column sizing: a section's concrete size, rebar and tie layout with derived
 * area properties, a column placed in the model, and a design-demand record. Tie variants of a
 * section are made by copying it with Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

public class SizingSection
{
    public string Name;
    public double B, H;               // mm
    public bool Round;
    public double Cover, Edge;
    public int N3, N2, NBars;
    public string BarName; public double BarDia, BarArea;
    public string CornerBarName; public double CornerDia, CornerArea;
    public bool Designed; public double Fc, Fy; public string Mat;
    public string MatLong, MatTie;
    public string TieName; public double TieDia, TieArea, TieSpacing; public int Legs2, Legs3;
    public bool Virtual; // ساخته‌شده در برنامه (نه خوانده از ایتبس)

    /// <summary>
    /// For a round section B is the diameter. For example, B = 500 gives π·500²/4 ≈ 196350 mm².
    /// </summary>
    public double Ag => Round ? Math.PI * B * B / 4 : B * H;
    /// <summary>
    /// With at least 4 bars and a corner bar area set, 4 bars count as corner bars. For example, 12
    /// bars give 8·BarArea + 4·CornerArea.
    /// </summary>
    public double As => Round ? NBars * BarArea
                              : (NBars >= 4 && CornerArea > 0 ? (NBars - 4) * BarArea + 4 * CornerArea : NBars * BarArea);
    public double MaxDia => Math.Max(BarDia, CornerDia);
    /// <summary>
    /// Rectangles take the smaller of the two axis inertias. Round sections use B as the diameter.
    /// </summary>
    public double Imin => Round ? Math.PI * Math.Pow(B, 4) / 64 : Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12;
    /// <summary>
    /// Millimetres are divided by 10 and shown in centimetres, so B = 400 and H = 600 gives
    /// "40×60".
    /// </summary>
    public string Dims => Round ? "Ø" + (B / 10).ToString("0")
                                : (B / 10).ToString("0") + "×" + (H / 10).ToString("0");

    /// <summary>
    /// Every field is a value type or a string, so the shallow copy shares no mutable state with
    /// the original.
    /// </summary>
    public SizingSection Clone() => (SizingSection)MemberwiseClone();
    public override string ToString() => Name + " (" + Dims + (Designed ? "، طراحی" : "، " + NBars + "Φ" + BarDia.ToString("0")) + ")";
    public int ConfineType = 1;
}

public class SizingColumn
{
    public string Name;      // UniqueName
    public string Section;
    public string Label;     // B1، A1، …
    public string Story;
    public double Z;         // ترازِ ستون — برای ترتیب
}

public class SizingDemand
{
    public bool Failed;
    public bool ShearError;    // خطای برش در خروجیِ ایتبس ← کنترلِ خاموت ناقص می\u200Cماند
    public List<double[]> Rows = new List<double[]>();
    public double EtabsRatio = double.NaN, EtabsRho = double.NaN;
}
