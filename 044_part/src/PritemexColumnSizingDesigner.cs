using System;
using System.Linq;

/// <summary>
/// مقطعِ ستون برای تعیینِ ابعاد و میلگرد.
/// </summary>
public class SizingSection
{
    public string Name;
    /// <summary>عرض یا قطرِ مقطع (mm)</summary>
    public double B;
    /// <summary>ارتفاعِ مقطع (mm)</summary>
    public double H;
    /// <summary>true برای مقطع دایره‌ای</summary>
    public bool Round;
    public double Cover;
    public double Edge;
    public int N3;
    public int N2;
    /// <summary>تعداد کلِ میلگردها</summary>
    public int NBars;
    /// <summary>نامِ میلگرد</summary>
    public string BarName;
    /// <summary>قطر و مساحتِ میلگرد</summary>
    public double BarDia, BarArea;
    /// <summary>نامِ میلگردِ گوشه</summary>
    public string CornerBarName;
    /// <summary>قطر و مساحتِ میلگردِ گوشه</summary>
    public double CornerDia, CornerArea;
    public bool Designed;

    public double Fc;
    public double Fy;
    public string Mat, MatLong, MatTie;

    /// <summary>نامِ تنگ</summary>
    public string TieName;
    /// <summary>قطر و مساحتِ تنگ</summary>
    public double TieDia, TieArea;
    /// <summary>فاصلهٔ تنگ‌ها</summary>
    public double TieSpacing;
    /// <summary>تعداد شاخه‌های تنگ</summary>
    public int Legs2, Legs3;
    public bool Virtual;

    /// <summary>مساحتِ ناخالصِ مقطع.</summary>
    public double Ag { get { return Round ? Math.PI * B * B / 4 : B * H; } }
    /// <summary>مساحتِ کلِ میلگرد.</summary>
    public double As { get { return (!Round && CornerArea > 0 && NBars >= 4) ? ((NBars - 4) * BarArea + 4 * CornerArea) : (NBars * BarArea); } }
    /// <summary>بیشترین قطرِ میلگرد.</summary>
    public double MaxDia { get { return Math.Max(BarDia, CornerDia); } }
    /// <summary>کمترین ممانِ اینرسی.</summary>
    public double Imin { get { return Round ? Math.PI * Math.Pow(B, 4) / 64 : Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12; } }
    /// <summary>ابعاد به سانتیمتر برای نمایش.</summary>
    public string Dims { get { return Round ? ("Ø" + (B / 10).ToString("0")) : ((B / 10).ToString("0") + "×" + (H / 10).ToString("0")); } }

    /// <summary>
    /// Every field is a value type or a string, so the memberwise copy shares no mutable state with
    /// the original.
    /// </summary>
    public SizingSection Clone() { return (SizingSection)MemberwiseClone(); }
    /// <summary>
    /// Dims converts mm to cm, so B 400 and H 600 print as "40×60". A designed section omits the
    /// bar count.
    /// </summary>
    public override string ToString() { return Name + " (" + Dims + (Designed ? "، طراحی" : ("، " + NBars + "Φ" + BarDia.ToString("0"))) + ")"; }

    public int ConfineType = 1;
}

public class SizingColumn
{
    public string Name;
    /// <summary>نامِ مقطع.</summary>
    public string Section;
    public string Label;
    public string Story;
    public double Z;
}
