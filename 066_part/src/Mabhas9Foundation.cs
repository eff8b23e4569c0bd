using System;
using System.Collections.Generic;

/// <summary>
/// ضوابطِ عددیِ شالوده از مبحثِ نهم (۹-۱۵ و بندهایی که به آن‌ها ارجاع می‌دهد). طول‌ها mm.
/// </summary>
public static class Mabhas9Foundation
{
    /// <summary>کمترین ضخامتِ شالودهٔ سطحی (۹-۱۵-۳-۱-۲).</summary>
    public const double MinThickness = 300;
    /// <summary>سقفِ فاصلهٔ میلگردها.</summary>
    public const double SpacingCap = 350;

    /// <summary>حداقلِ فولادِ خمشی در هر وجه، 0.0018Ag در عرضِ یک متر (۹-۹-۶-۱-۱، ۹-۱۰-۷-۱-۲، ۹-۱۹-۴).</summary>
    public static double MinFlexuralAreaPerMetre(double h) { return 0.0018 * 1000 * h; }

    /// <summary>
    /// بیشترین فاصلهٔ میلگرد: خمشیِ دوطرفه min(2h, 350)، یک‌طرفه min(3h, 350)؛
    /// حرارتی و جمع‌شدگی min(5h, 350).
    /// </summary>
    public static double MaxFlexuralSpacing(double h, bool twoWay, bool flexural)
    {
        return Math.Min((flexural ? (twoWay ? 2 : 3) : 5) * h, SpacingCap);
    }

    /// <summary>شالودهٔ مستطیلیِ دوطرفه: فولادِ جهتِ کوتاه نواری است (۹-۱۵-۳-۳-۳-ب).</summary>
    public static bool NeedsBandDistribution(double longSide, double shortSide)
    {
        return shortSide > 0 && longSide - shortSide > 1;
    }

    /// <summary>سهمِ نوارِ میانی به عرضِ ضلعِ کوتاه: γs = 2/(β+1)، β = طول/عرض.</summary>
    public static double GammaS(double longSide, double shortSide)
    {
        return 2.0 / (longSide / shortSide + 1);
    }

    /// <summary>ایرادهای یک تیپ: ضخامت و فاصلهٔ میلگرد.</summary>
    public static string[] Warnings(double thickness, double spacing, bool twoWay)
    {
        var w = new List<string>();
        if (thickness <= 0) w.Add("ضخامت در مدل نیست");
        else if (thickness < MinThickness) w.Add("ضخامت " + Math.Round(thickness) + " < " + MinThickness + " mm (۹-۱۵-۳-۱-۲)");
        double cap = MaxFlexuralSpacing(thickness > 0 ? thickness : MinThickness, twoWay, true);
        if (spacing > cap) w.Add("فاصلهٔ میلگرد " + Math.Round(spacing) + " > " + Math.Round(cap) + " mm");
        return w.ToArray();
    }
}

/// <summary>
/// ضوابطِ لرزه‌ایِ شالوده (۹-۲۰-۹) از سیستمِ لرزه‌برِ سازه؛ System را Control در آغازِ هر اجرا می‌گذارد.
/// </summary>
public static class FoundationSeismic
{
    public static SeismicSystem System;

    /// <summary>بندِ محصورشدگیِ ۳۰۰ میلی‌متریِ میلگردِ ستون در شالوده؛ null وقتی ستون‌ها ویژه نیستند.</summary>
    public static string DowelClause
    {
        get { return System != null && SeismicSystem.SpecialDetailing(System.Column) ? "۹-۲۰-۹-۲-۳" : null; }
    }

    /// <summary>یادداشت‌های برگه؛ برای سازهٔ کم‌شکل‌پذیر هیچ (۹-۲۰-۹-۲-۱).</summary>
    public static List<string> Notes(bool footings, bool gradeBeams)
    {
        var n = new List<string>();
        if (System == null || !System.Ductile) return n;
        if (footings)
        {
            n.Add("SEISMIC: COLUMN BARS DEVELOPED FOR fy IN THE FOOTING, 90 DEG HOOKS TURNED TOWARD THE FOOTING CENTRE (9-20-9-2)");
            if (DowelClause != null) n.Add("SEISMIC: COLUMN HOOPS CONTINUED 300 mm INTO THE FOOTING (9-20-9-2-3)");
            n.Add("SEISMIC: TOP BARS OVER THE FULL FOOTING WHERE UPLIFT ACTS (9-20-9-2)");
        }
        n.Add("SEISMIC: FOOTINGS TIED BY TIE BEAMS, CONTINUOUS BARS DEVELOPED IN THE END COLUMNS, TIES AT <= MIN(b/2, 300 mm) (9-20-9-4)");
        if (gradeBeams) n.Add("SEISMIC: TIE BEAM SIDE >= CLEAR SPAN / 20 AND >= 300 mm (9-20-9-4)");
        return n;
    }
}
