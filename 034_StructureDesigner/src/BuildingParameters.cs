using System;
using System.Globalization;

/// <summary>
/// شرایطِ ساختمان که طراحیِ مقطع به آن نیاز دارد: ضریبِ اهمیت، سیستمِ
/// باربر و پارامترهای لرزه‌ای. همه ورودیِ کاربرند.
/// </summary>
public class BuildingParameters
{
    // ضریبِ اهمیت و گروه
    public double ImportanceFactor { get; set; }      // I
    /// <summary>
    /// Only groups 1, 2 and 4 change the factor. Anything else maps to 1.0.
    /// </summary>
    public int ImportanceGroup { get; set; }          // 1..4

    // لرزه‌ای
    public double Ss { get; set; }                    // %g
    public double S1 { get; set; }                    // %g
    /// <summary>
    /// 1..6 matches roman classes I..VI.
    /// </summary>
    public int SiteClass { get; set; }                // 1..6

    // سیستمِ باربر به تفکیکِ امتداد.
    public LateralSystemType LateralSystemX { get; set; }
    public LateralSystemType LateralSystemY { get; set; }

    // میان‌قاب در هر امتداد
    public bool HasInfillX { get; set; }
    public bool HasInfillY { get; set; }

    // منطقِ لرزه‌ای
    public int Edition { get; set; }                  // 4 یا 5
    public int HazardZone { get; set; }               // پهنهٔ خطرِ نسبی (ویرایشِ ۴)
    public double DesignAcceleration { get; set; }    // A، g — از روی پهنه
    public bool IrregularBuilding { get; set; }       // نامنظم (پیش‌فرض) / منظم

    public bool IsEdition4
    {
        get { return Edition == 4; }
    }

    public LateralSystemInfo SystemInfoX
    {
        get { return LateralSystemCatalog.Get(LateralSystemX, Edition); }
    }

    public LateralSystemInfo SystemInfoY
    {
        get { return LateralSystemCatalog.Get(LateralSystemY, Edition); }
    }

    public BuildingParameters()
    {
        // پیش‌فرض‌ها همه توجیهی دارند، نه تصادفی:
        //   ImportanceFactor/Group = گروهِ ۳ — ساختمانِ مسکونی (بندِ ۳-۵)
        //   SystemX/Y = قاب خمشیِ ویژه + دیوار برشی ویژه
        ImportanceFactor = 1.0;
        ImportanceGroup = 3;
        // Ss and S1 start at 0 here. FromForm uses 1.0 and 0.4 instead when the form fields are
        // absent.
        Ss = 0.0;
        S1 = 0.0;
        SiteClass = 3;
        LateralSystemX = LateralSystemType.DualSpecialMomentFrameSpecialShearWall;
        LateralSystemY = LateralSystemType.DualSpecialMomentFrameSpecialShearWall;
        HasInfillX = false;
        HasInfillY = false;
        Edition = 5;
        HazardZone = 1;
        DesignAcceleration = 0.35;
        IrregularBuilding = true;   // پیش‌فرض نامنظم (محافظه‌کارانه‌تر)
    }

    /// <summary>
    /// ورودیِ فرم — منبعِ واحد.
    /// </summary>
    public static BuildingParameters FromForm(Etabs.Sdk.ControlContext ctx)
    {
        int group = GroupFromLabel(ctx.GetText("ImportanceGroup", ""));
        int edition = ctx.Code2800Edition;
        // The acceleration is always derived from the zone, whatever the edition.
        int zone = Code2800Ed4.ZoneFromLabel(ctx.GetText("HazardZone", ""));
        return new BuildingParameters
        {
            Edition = edition,
            HazardZone = zone,
            DesignAcceleration = Code2800Ed4.DesignAccelerationOfZone(zone),
            IrregularBuilding = ctx.GetBool("IrregularBuilding", true),
            ImportanceGroup = group,
            ImportanceFactor = ImportanceFactorOf(group),
            Ss = ctx.GetNumber("Ss", 1.0),
            S1 = ctx.GetNumber("S1", 0.4),
            SiteClass = SiteClassFromLabel(ctx.GetText("SiteClass", "")),
            LateralSystemX = LateralSystemCatalog.ByName(ctx.GetText("LateralSystemX", ""), LateralSystemType.DualSpecialMomentFrameSpecialShearWall, edition),
            LateralSystemY = LateralSystemCatalog.ByName(ctx.GetText("LateralSystemY", ""), LateralSystemType.DualSpecialMomentFrameSpecialShearWall, edition),
            HasInfillX = ctx.GetBool("HasInfillX", false),
            HasInfillY = ctx.GetBool("HasInfillY", false)
        };
    }

    public Standard2800Input ToInput(double buildingHeight, double etabsPeriodX, double etabsPeriodY)
    {
        return new Standard2800Input
        {
            Edition = Edition,
            DesignAcceleration = DesignAcceleration,
            BuildingHeight = buildingHeight,
            ImportanceFactor = ImportanceFactor,
            Ss = Ss,
            S1 = S1,
            SiteClass = SiteClass,
            SystemX = LateralSystemX,
            SystemY = LateralSystemY,
            HasInfillX = HasInfillX,
            HasInfillY = HasInfillY,
            EtabsPeriodX = etabsPeriodX,
            EtabsPeriodY = etabsPeriodY
        };
    }

    /// <summary>ضریبِ اهمیت از روی گروه — بند ۳-۵.</summary>
    public static double ImportanceFactorOf(int group)
    {
        switch (group)
        {
            case 1: return 1.4;
            case 2: return 1.2;
            case 4: return 0.8;
            default: return 1.0;
        }
    }

    /// <summary>
    /// گروهِ اهمیت از روی متنِ کُشویی: رقمِ فارسی یا لاتین پذیرفته می‌شود؛
    /// هر متنِ دیگر به گروهِ ۳ (عادی، ۱٫۰) می‌رسد.
    /// </summary>
    private static int GroupFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        // Text after '—' or '(' is cut off, so digits in the description cannot decide the group.
        // A separator at position 0 leaves the label whole.
        int sep = s.IndexOfAny(new char[] { '—', '(' });   // — یا (
        if (sep > 0) s = s.Substring(0, sep);

        // اهمیتِ خیلی زیاد
        if (s.IndexOf('۱') >= 0 || s.IndexOf('1') >= 0) return 1;
        // اهمیتِ زیاد
        if (s.IndexOf('۲') >= 0 || s.IndexOf('2') >= 0) return 2;
        // اهمیتِ کم
        if (s.IndexOf('۴') >= 0 || s.IndexOf('4') >= 0) return 4;
        // عادی
        return 3;
    }

    /// <summary>
    /// ردهٔ خاک از روی نشانه — بند ۲-۲-۵. کُشوی فرم رشتهٔ فارسی می‌دهد
    /// («I — سنگ سخت یا خاک بسیار سفت»)؛ عددِ خارج از ۱ تا ۶ ردهٔ ۳ می‌شود.
    /// </summary>
    private static int SiteClassFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        int sep = s.IndexOf('—');
        if (sep > 0) s = s.Substring(0, sep).Trim();
        // Roman numerals must match exactly and are case-sensitive. Example: "II — …" gives 2
        // after trimming, and "ii" falls through to the number parse.
        if (s == "VI") return 6;
        if (s == "IV") return 4;
        if (s == "V") return 5;
        if (s == "III") return 3;
        if (s == "II") return 2;
        if (s == "I") return 1;
        int n;
        // Numeric text outside 1..6, or text that does not parse, gives class 3.
        if (int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 6) return n;
        return 3;
    }
}
