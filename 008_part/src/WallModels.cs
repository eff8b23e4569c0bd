using System.Collections.Generic;
using System.Linq;

/// <summary>نتیجهٔ بررسی یک دیوار: نسبتِ فولاد طراحی + نسبتِ برشِ موجود.</summary>
public class WallCheck
{
    public string Story, Pier, Section;
    public double L, T;
    /// <summary>نسبتِ فولادِ طولی لازم برای ارضای الزام ۸۰٪؛ بی‌نهایت یعنی بیش از ۴٪.</summary>
    public double RhoReq;
    /// <summary>max V/Vmax روی همهٔ ترکیبها.</summary>
    public double VRatio;
    /// <summary>
    /// Infinite RhoReq or V/Vmax above 1 fails the wall.
    /// </summary>
    public bool Ok => !double.IsInfinity(RhoReq) && VRatio <= 1.0;
    public string Reason
    {
        get
        {
            var parts = new List<string>();
            if (double.IsInfinity(RhoReq)) parts.Add("PMM: ρ لازم > " + (4.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "٪");
            if (VRatio > 1.0) parts.Add("برش: V/Vmax = " + VRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            // Empty when Ok; otherwise the PMM and shear reasons joined with an Arabic comma.
            return string.Join("، ", parts);
        }
    }
    /// <summary>متنِ نمایشی برای جدول.</summary>
    public string RhoText
        => double.IsInfinity(RhoReq)
            ? "> " + (4.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "٪"
            : (RhoReq * 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "٪";
}

/// <summary>ردیف «اصلاحِ دیوار» در گزارش.</summary>
public class WallUpgradeRow
{
    public string Story, Pier, OldSection, NewSection, Reason;
    public List<string> Areas = new List<string>();
    public int Steps;
    /// <summary>در بزرگ‌ترین ضخامتِ موجود هم تأمین نشد.</summary>
    public bool NoBigger;
    /// <summary>بزرگ‌تر شده ولی روی مدلِ اصلی ننشست.</summary>
    public bool Failed;
    /// <summary>
    /// Steps == 0 means the section is unchanged, shown as a dash.
    /// </summary>
    public string NewText => Steps == 0 ? "—" : (Failed ? NewSection + " (جواب نگرفت — روی مدلِ اصلی ننشست)" : NewSection);
}

public class WallUpgradeOutcome
{
    public int Iterations, Analyses;
    public bool HitLimit;
    /// <summary>شمارهٔ مدلی که طرحِ پذیرفته‌شده روی آن اعمال شده (اندیسِ لیست مدل‌ها).</summary>
    public int AppliedToModel = -1;
    public string Note = "";
    /// <summary>
    /// Counts only rows that were thickened at least one step.
    /// </summary>
    public int Upgraded => Rows.Count(r => r.Steps > 0);
    public int Failing => Checks.Count(c => !c.Ok);
    public List<WallUpgradeRow> Rows = new List<WallUpgradeRow>();
    public List<WallCheck> Checks = new List<WallCheck>();
}
