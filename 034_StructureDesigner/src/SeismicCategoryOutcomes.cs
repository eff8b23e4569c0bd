using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>نتیجهٔ گروهِ طراحیِ لرزه‌ای (بند ۲-۷) یا، در ویرایش ۴، محدودیتِ بند ۱-۷-۳.</summary>
public class SdcOutcome
{
    public int Edition = 5;
    public bool Known;
    public string Problem = "";
    public SeismicDesignCategory Category;
    public double Sds, Sd1, S1, Ie = 1.0;
    public int ImportanceGroup, HazardZone, SiteClass;
    public List<string> Forbidden = new List<string>();

    public string Label { get { return Edition == 4 ? "ویرایش ۴" : RedundancyFactor.Label(Category); } }
    public string Clause { get { return Edition == 4 ? "بند ۱-۷-۳" : "بند ۳-۳-۳-ب"; } }

    /// <summary>پهنهٔ خطرِ نسبی: ۱ خیلی زیاد تا ۴ کم.</summary>
    public string Zone4Label
    {
        get
        {
            switch (HazardZone)
            {
                case 1: return "خطرِ نسبیِ خیلی زیاد";
                case 2: return "خطرِ نسبیِ زیاد";
                case 3: return "خطرِ نسبیِ متوسط";
                default: return "خطرِ نسبیِ کم";
            }
        }
    }
}

/// <summary>یک طبقه در درزِ انقطاع: ارتفاع از ترازِ پایه، δeu و δM (m).</summary>
public class SeparationRow
{
    public string Story;
    public double H, DeuX, DeuY, DmX, DmY;
}

/// <summary>نتیجهٔ درزِ انقطاع (بند ۳-۱۲-۷؛ ویرایش ۴ بند ۳-۵-۶).</summary>
public class SeparationOutcome
{
    public int Edition = 5, Stories;
    public bool Required, Read;
    public string Why = "", Problem = "";
    public double Ie = 1.0, CdX, CdY, Height;
    public List<SeparationRow> Rows = new List<SeparationRow>();

    public double MaxDmX { get { return Rows.Count == 0 ? 0 : Rows.Max(r => r.DmX); } }
    public double MaxDmY { get { return Rows.Count == 0 ? 0 : Rows.Max(r => r.DmY); } }
}
