using System;

/// <summary>
/// Chooses the seismic design category and the redundancy factor ρ from building data, for edition
/// 4 or edition 5.
/// </summary>
public static class RedundancyFactor
{
    public const double RhoSdc12 = 1.2;
    public const double RhoSdc3 = 1.3;
    public const double RhoAdequate = 1.0;

    // ویرایش چهارم: برای ساختمان کوتاه (کمتر از ۳ طبقه یا کمتر از ۱۰ متر) ρ=۱٫۰
    public const double RhoEdition4 = 1.2;
    public const int Edition4MinStories = 3;
    public const double Edition4MinHeight = 10.0;

    // آیا ساختمان در بند ۶-۱-۷ ویرایش چهار «کوتاه» تلقی می‌شود؟
    public static bool Edition4ShortExempt(int stories, double heightM)
    {
        // Either test alone is enough, so 12 stories at 9.5 m counts as short.
        return stories < Edition4MinStories || heightM < Edition4MinHeight;
    }

    // ضریب نامعینی بر اساس ویرایش و گروه طراحی لرزه‌ای.
    // وقتی ویرایش چهار انتخاب شده باشد SDC=Sdc2 است و ρ بر ۱٫۲ ثابت است.
    public static double Required(BuildingParameters bp, out SeismicDesignCategory category,
                                  out bool known, out double sds, out double sd1)
    {
        // The edition 4 path skips categorization. known=false marks the category, SDS and SD1 as
        // fixed values, not computed ones. A null bp goes on to Categorize, which throws
        // ArgumentException.
        if (bp != null && bp.IsEdition4)
        {
            category = SeismicDesignCategory.Sdc2;
            known = false; sds = 0; sd1 = 0;
            return RhoEdition4;
        }

        category = Categorize(bp, out sds, out sd1);
        known = true;
        return For(category);
    }

    // ضریب نامعینی بر اساس گروه طراحی لرزه‌ای ویرایش پنجم —
    // گروه ۳ ← ۱٫۳ ، بقیه ← ۱٫۲
    public static double For(SeismicDesignCategory category)
    {
        // Only Sdc3 gives 1.3. Sdc1 and Sdc2 both give 1.2.
        return category == SeismicDesignCategory.Sdc3 ? RhoSdc3 : RhoSdc12;
    }

    // گروه‌بندی ساختمان‌ها در طراحی لرزه‌ای
    // I×S1 ، I×SDS و I×SD1 به صورت مطلق بررسی می‌شوند
    public static SeismicDesignCategory Categorize(int importanceGroup, double sds, double sd1,
                                                   double s1, double importanceFactor)
    {
        // Any importance group other than 1 or 2 is sorted only by the I×SDS and I×SD1 thresholds.
        bool group1 = importanceGroup == 1;
        bool group2 = importanceGroup == 2;

        // I × S1 > ۰٫۶ → SDC-3 فارغ از گروه ساختمان
        if (importanceFactor * s1 > 0.6) return SeismicDesignCategory.Sdc3;

        // گروه ۱ → حداقل SDC-3
        if (group1) return SeismicDesignCategory.Sdc3;

        // گروه ۲ → حداقل SDC-2
        if (group2) return SeismicDesignCategory.Sdc2;

        // سایر گروه‌ها
        if (importanceFactor * sds > 0.75 || importanceFactor * sd1 > 0.4)
            return SeismicDesignCategory.Sdc2;

        return SeismicDesignCategory.Sdc1;
    }

    // از داده‌های ساختمان و نقشه‌های شتاب طیفی
    public static SeismicDesignCategory Categorize(BuildingParameters bp,
        out double sds, out double sd1)
    {
        if (bp == null) throw new ArgumentException("پارامترهای ساختمان داده نشده است");
        if (bp.Ss <= 0) throw new ArgumentException(
            "Ss باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        if (bp.S1 <= 0) throw new ArgumentException(
            "S1 باید مثبت باشد — از نقشه‌های شتاب طیفی آیین‌نامه بخوانید");
        if (bp.SiteClass < 1 || bp.SiteClass > 6) throw new ArgumentException(
            "نوع زمین باید بین ۱ (I) تا ۶ (VI) باشد");
        // Class VI passes the range check but is rejected on its own, because it has no standard
        // design spectrum.
        if (bp.SiteClass == 6)
        {
            throw new ArgumentException(
                "زمین نوع VI طیف طرح استاندارد ندارد — بند ۲-۸ مطالعهٔ ویژهٔ ساختگاه را الزامی می‌کند");
        }

        double fa = Standard2800Calculator.SiteFactorShort(bp.SiteClass, bp.Ss);
        double fv = Standard2800Calculator.SiteFactorLong(bp.SiteClass, bp.S1);
        // SDS = 2/3 × Fa × Ss. Example: Fa=1.2, Ss=1.0 gives SDS=0.8.
        sds = 2.0 / 3.0 * (fa * bp.Ss);
        sd1 = 2.0 / 3.0 * (fv * bp.S1);

        // The raw S1, not SD1, goes to the I×S1 test.
        return Categorize(bp.ImportanceGroup, sds, sd1, bp.S1, bp.ImportanceFactor);
    }

    // نام‌گذاری گروه برای گزارش
    public static string Label(SeismicDesignCategory category)
    {
        return "SDC-" + (int)category;
    }

    public static string LabelFa(SeismicDesignCategory category)
    {
        switch (category)
        {
            case SeismicDesignCategory.Sdc1: return "گروه طراحی لرزه‌ای ۱";
            case SeismicDesignCategory.Sdc2: return "گروه طراحی لرزه‌ای ۲";
            // The default branch covers Sdc3 and any other enum value.
            default: return "گروه طراحی لرزه‌ای ۳";
        }
    }

    // حالت‌های ویژه‌ای که در ویرایش چهارم ضریب آن‌ها ۱٫۰ است
    public static readonly string[] Edition4UnityCases =
    {
        "محاسبهٔ تغییرمکان جانبی ساختمان",
        "محاسبهٔ اثر P-Δ",
        "تعیین نیروی جانبی در اجزای غیرسازه‌ای",
        "تعیین نیروی جانبی در سازه‌های غیرساختمانیِ غیرمشابهِ ساختمان",
        "تعیین نیروها در دیافراگم‌ها، رابطهٔ ۳-۱۵",
        "اعضایی که برای زلزلهٔ تشدیدیافته (ضریب Ω0) طراحی می‌شوند"
    };
}
