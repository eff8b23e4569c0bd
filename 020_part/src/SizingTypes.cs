using System;
using System.Collections.Generic;

/// <summary>
/// مقطع ستون طراحی‌شونده: مستطیلی یا دایره‌ای، با ابعاد، آرماتور طولی،
/// میلگرد گوشه، خاموت و نتایج طراحی.
/// </summary>
public class SizingSection
{
    public string Name;
    public double B, H;
    public bool Round;           // دایره؛ B همان قطر
    public double Cover;         // روکش بتن
    public double Edge;
    public int N3, N2;           // تعداد میلگرد در هر جهت
    public int NBars;            // تعداد کل میلگردها
    public string BarName;       // نام میلگرد طولی
    public double BarDia;        // قطر اسمی
    public double BarArea;       // سطح اسمی

    // میلگرد گوشه (چهار گوشه)؛ 0 = همانند بقیه
    public string CornerBarName;
    public double CornerDia;     // قطر اسمی
    public double CornerArea;    // سطح اسمی تک گوشه

    public bool Designed;        // طراحی شده است
    // نتایج طراحی:
    public double Fc, Fy;        // مقاومت بتن و فولاد
    public string Mat, MatLong, MatTie;
    public string TieName;       // نام خاموت
    public double TieDia;        // قطر اسمی خاموت
    public double TieArea;       // سطح اسمی یک شاخه
    public double TieSpacing;     // فاصلهٔ خاموت
    public int Legs2, Legs3;     // شاخه‌های خاموت در دو جهت

    public int ConfineType = 1;
    public bool Virtual;         // مقطع مجازی
    public double Ag => Round ? Math.PI * B * B / 4.0 : B * H;
    /// <summary>سطح کل آرماتور: چهار گوشه با میلگرد گوشه، بقیه با میلگرد عادی.</summary>
    public double As
    {
        get
        {
            // Round sections, a missing corner bar area (zero or less) or fewer than four bars
            // count every bar as a normal bar. Otherwise four corners use CornerArea, e.g. 12
            // bars, BarArea 314, CornerArea 491: 8×314 + 4×491 = 4476.
            if (Round || CornerArea <= 0 || NBars < 4) return NBars * BarArea;
            return (NBars - 4) * BarArea + 4 * CornerArea;
        }
    }
    public double MaxDia => Math.Max(BarDia, CornerDia);
    /// <summary>
    /// Takes the smaller of the two axis inertias; round sections use B as the diameter and ignore
    /// H.
    /// </summary>
    public double Imin => Round ? Math.PI * Math.Pow(B, 4) / 64.0
        : Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12.0;   // کمینه (کمانش)
    /// <summary>
    /// Divides by 10 and rounds to whole numbers, e.g. B=400, H=600 gives "40×60".
    /// </summary>
    public string Dims => Round ? "Ø" + (B / 10).ToString("0") : (B / 10).ToString("0") + "×" + (H / 10).ToString("0");

    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    public SizingSection Clone() => (SizingSection)MemberwiseClone();
    public override string ToString()
        => Name + " (" + Dims + (Designed ? "، طراحی" : "، " + NBars + "Φ" + BarDia.ToString("0")) + ")";
}

/// <summary>عضو ستون: مقطع و طبقه.</summary>
public class SizingColumn
{
    public string Name;          // نام عضو در ETABS
    public string Section;        // نام مقطع
    public string Label;          // برچسب عضو
    public string Story;          // نام طبقه
    public double Z;              // ارتفاع طبقه
}

/// <summary>نیروهای طراحی عضو، خوانده‌شده از ETABS.</summary>
public class SizingDemand
{
    public bool Failed;          // طراحی عضو ناموفق
    public bool ShearError;      // خطای برشی
    public System.Collections.Generic.List<double[]> Rows = new System.Collections.Generic.List<double[]>();   // ردیف‌های نیرو
    /// <summary>
    /// NaN means no value was read from ETABS.
    /// </summary>
    public double EtabsRatio = double.NaN;  // نسبت P-M از ETABS
    public double EtabsRho = double.NaN;  // درصد آرماتور از ETABS
}
