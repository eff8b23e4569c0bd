/// <summary>
/// ورودی‌های محاسبه طبق ویرایش استاندارد (۴ یا ۵).
/// </summary>
public class Standard2800Input
{
    /// <summary>ویرایش استاندارد ۲۸۰۰: <c>4</c> یا <c>5</c>.</summary>
    public int Edition { get; set; } = 5;

    /// <summary>شتاب مبنای طرح A</summary>
    public double DesignAcceleration { get; set; }

    /// <summary>ارتفاع ساختمان بالاترین تراز بام نسبت به تراز پایه</summary>
    public double BuildingHeight { get; set; }

    /// <summary>ضریب اهمیت Importance</summary>
    public double ImportanceFactor { get; set; }

    /// <summary>شتاب طیفی پاسخ در بازه کوتاه Ss برای پریود ۰٫۲ ثانیه</summary>
    public double Ss { get; set; }

    /// <summary>شتاب طیفی پاسخ در بازه بلند S1 برای پریود ۱ ثانیه</summary>
    public double S1 { get; set; }

    /// <summary>نوع ساختگاه: ۱=I ، ۲=II ، ۳=III ، ۴=IV ، ۵=V ، ۶=VI</summary>
    public int SiteClass { get; set; }

    /// <summary>سیستم باربر جانبی جهت x</summary>
    public LateralSystemType SystemX { get; set; }

    /// <summary>سیستم باربر جانبی جهت y</summary>
    public LateralSystemType SystemY { get; set; }

    /// <summary>آیا دیوارهای میانقاب بر تغییر‌شکل‌های جانبی اثر دارند — در x؟</summary>
    public bool HasInfillX { get; set; }

    /// <summary>آیا دیوارهای میانقاب بر تغییر‌شکل‌های جانبی اثر دارند — در y؟</summary>
    public bool HasInfillY { get; set; }

    /// <summary>زمان تناوب نوسان TX از تحلیل مودال ETABS</summary>
    public double EtabsPeriodX { get; set; }

    /// <summary>زمان تناوب نوسان TY از تحلیل مودال ETABS</summary>
    public double EtabsPeriodY { get; set; }
}
