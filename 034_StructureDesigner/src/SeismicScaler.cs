using System.Collections.Generic;
using ETABSv1;

/// <summary>
/// Holds one story's X and Y ratios. AjX and AjY stay 1.0 until they are set.
/// </summary>
public class AjStory
{
    public string Story;
    public double RatioX, RatioY;
    public double AjX = 1.0, AjY = 1.0;
    public AjStory() { }
}

public class SeismicScalingResult
{
    public bool Ok;
    public double MaxRatioX, MaxRatioY;
    public double Vx, Vy;             // برش پایهٔ طراحی ETABS [kN]
    public double VdX, VdY;           // برش پایهٔ مورد نیاز ویرایش ۵ [kN]
    public double VxD, VyD;           // برش پایهٔ ETABS در ویرایش چهارم [kN]
    public double VdXD, VdYD;         // برش پایهٔ مورد نیاز ویرایش چهارم [kN]
    public double SDS, SD1;           // طیف طرح [g]
    public double VdX2, VdY2;         // همان قدر برای مقایسهٔ مستقل
    public double A;
    public string Message = "";

    public double AjX = 1.0, AjY = 1.0;
    public string AjStoryX = "", AjStoryY = "";
    public List<AjStory> Stories = new List<AjStory>();

    /// <summary>
    /// Left at 1.0, these factors leave the shear unchanged.
    /// </summary>
    public double FactorX = 1.0, FactorY = 1.0;  // ضریب مقیاس
    /// <summary>
    /// NaN means the drift factor was not computed, unlike the other factors, which start at 1.0.
    /// </summary>
    public double DriftFactorX = double.NaN, DriftFactorY = double.NaN;
    public double CurX = 1.0, CurY = 1.0;

    // سرفصل‌هایی که طیف در آن‌ها جایگزین شد؛ تهی = طیفی جایگزین نشده.
    public List<string> SpectrumReplaced = new List<string>();

    // یادداشت‌های اجرا.
    public List<string> Notes = new List<string>();

    // ---- ویرایش چهارم (ρ=1.2 ، بند ۶-۴-۹) ----
    public int Edition = 5;                        // 4 یا 5 — همان حالتی که تحلیل ساخته شده است
    /// <summary>
    /// Starts at the full 1.0, not the regular 0.85, until a coefficient is assigned.
    /// </summary>
    public double Coefficient = 1.0;               // C — یکی از: ۰٫۸۵ / ۰٫۹ / ۱٫۰
    public string CoefficientWhy = "";             // چرا این C؛ برای گزارش
    /// <summary>
    /// NaN matches OfTorsion's handling of unmeasured torsion.
    /// </summary>
    public double Tir = double.NaN;                // نسبت نامنظمی پیچشی
    public string TirStory = "";                   // طبقهٔ بحرانی TIR
}
