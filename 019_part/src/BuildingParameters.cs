/*
 * Holds the user's seismic design inputs: edition, hazard zone with its design acceleration,
 * irregularity, importance group and factor, Ss, S1, site class, lateral system and infill for
 * each direction. The constructor sets fixed defaults. FromForm instead reads form values through
 * the context and turns text labels into numbers. ToInput copies the values needed for the
 * calculation into a Standard2800Input, together with the building height and the ETABS periods.
 * The lateral system info properties are looked up from the catalog on every read.
 */
using System;
using Etabs.Sdk;

/// <summary>پارامترهای کاربر برای محاسبه نواحی لرزه‌ای و نسبت T_max/T_A.</summary>
public class BuildingParameters
{
    /// <summary>
    /// Recomputed on each access from the current system and edition, so changing either one
    /// changes the result.
    /// </summary>
    public LateralSystemInfo SystemInfoX => LateralSystemCatalog.Get(LateralSystemX, Edition);
    public LateralSystemInfo SystemInfoY => LateralSystemCatalog.Get(LateralSystemY, Edition);
    /// <summary>
    /// Any edition other than 4, such as 5, counts as not edition 4.
    /// </summary>
    public bool IsEdition4 => Edition == 4;

    /// <summary>ضریب اهمیت I — پیش‌فرض 1.0 (گروه 3).</summary>
    public double ImportanceFactor { get; set; }

    /// <summary>گروه اهمیت — پیش‌فرض 3 (عادی).</summary>
    public int ImportanceGroup { get; set; }

    /// <summary>پهنهٔ لرزه‌خیزی و شتاب مبنای طرح A — پیش‌فرض پهنهٔ ۱ و ۰٫۳۵.</summary>
    public int HazardZone { get; set; }
    public double DesignAcceleration { get; set; }

    /// <summary>ساختمان نامنظم است یا نه — پیش‌فرض نامنظم.</summary>
    public bool IrregularBuilding { get; set; }

    public bool HasInfillX { get; set; }
    public bool HasInfillY { get; set; }
    public double Ss { get; set; }
    public double S1 { get; set; }
    public int SiteClass { get; set; }
    public LateralSystemType LateralSystemX { get; set; }
    public LateralSystemType LateralSystemY { get; set; }
    /// <summary>ویرایش استاندارد ۲۸۰۰ — ۴ یا ۵.</summary>
    public int Edition { get; set; }

    public BuildingParameters()
    {
        // These defaults apply only to objects built with new. FromForm uses its own fallbacks,
        // for example Ss 1.0 and S1 0.4 instead of 0.0.
        ImportanceFactor  = 1.0;   // گروه ۳ عادی
        ImportanceGroup   = 3;
        Ss = 0.0;
        S1 = 0.0;
        SiteClass         = 3;     // خاک نوع III پیش‌فرض
        LateralSystemX    = LateralSystemType.DualSpecialMomentFrameSpecialShearWall;
        LateralSystemY    = LateralSystemType.DualSpecialMomentFrameSpecialShearWall;
        HasInfillX        = false;
        HasInfillY        = false;
        Edition = 5;
        HazardZone = 1;
        DesignAcceleration = 0.35;   // پهنهٔ ۱
        IrregularBuilding  = true;   // فقط در حالتِ یقینِ منظم «نه» می‌شود
    }

    public static BuildingParameters FromForm(ControlContext ctx)
    {
        // The importance factor below is derived from this same parsed group, so the two values
        // always agree.
        int group  = GroupFromLabel(ctx.GetText("ImportanceGroup", ""));
        int edition = ctx.Code2800Edition;
        // The design acceleration is derived from the parsed zone through Code2800Ed4, not read
        // from the form.
        int zone = Code2800Ed4.ZoneFromLabel(ctx.GetText("HazardZone", ""));
        return new BuildingParameters
        {
            Edition            = edition,
            HazardZone = zone,
            DesignAcceleration = Code2800Ed4.DesignAccelerationOfZone(zone),
            IrregularBuilding  = ctx.GetBool("IrregularBuilding", true),
            ImportanceGroup    = group,
            ImportanceFactor   = ImportanceFactorOf(group),
            Ss                 = ctx.GetNumber("Ss", 1.0),
            S1                 = ctx.GetNumber("S1", 0.4),
            SiteClass          = SiteClassFromLabel(ctx.GetText("SiteClass", "")),
            LateralSystemX     = LateralSystemCatalog.ByName(ctx.GetText("LateralSystemX", ""), LateralSystemType.DualSpecialMomentFrameSpecialShearWall, edition),
            LateralSystemY     = LateralSystemCatalog.ByName(ctx.GetText("LateralSystemY", ""), LateralSystemType.DualSpecialMomentFrameSpecialShearWall, edition),
            HasInfillX         = ctx.GetBool("HasInfillX", false),
            HasInfillY         = ctx.GetBool("HasInfillY", false),
        };
    }

    /// <summary>
    /// Only the importance factor and the design acceleration are copied; the group number, hazard
    /// zone and irregularity flag are not part of the input.
    /// </summary>
    public Standard2800Input ToInput(double buildingHeight, double etabsPeriodX, double etabsPeriodY)
    {
        return new Standard2800Input
        {
            Edition = Edition,
            DesignAcceleration = DesignAcceleration,
            BuildingHeight   = buildingHeight,
            ImportanceFactor = ImportanceFactor,
            Ss               = Ss,
            S1               = S1,
            SiteClass        = SiteClass,
            SystemX          = LateralSystemX,
            SystemY          = LateralSystemY,
            HasInfillX       = HasInfillX,
            HasInfillY       = HasInfillY,
            EtabsPeriodX     = etabsPeriodX,
            EtabsPeriodY     = etabsPeriodY,
        };
    }


    /// <summary>ضریب اهمیت I برای هر گروه — جدول ۲-۳</summary>
    public static double ImportanceFactorOf(int group)
    {
        // Group 3 and any unrecognised group number both give 1.0.
        switch (group)
        {
            case 1:  return 1.4;   // گروه ۱
            case 2:  return 1.2;   // گروه ۲
            case 4:  return 0.8;   // گروه ۴
            default: return 1.0;   // گروه ۳
        }
    }
    /// <summary>
    /// Cuts the label at the first em dash or '(' that is not at the start, then looks for a
    /// Persian or ASCII digit, checking 1, then 2, then 4. Example: "گروه ۲ — ..." becomes "گروه ۲
    /// " and gives 2. Text with no 1, 2 or 4, including a 3, falls through to group 3.
    /// </summary>
    private static int GroupFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        int dash = s.IndexOfAny(new[] { '—', '(' });
        if (dash > 0) s = s.Substring(0, dash);
        if (s.Contains("۱") || s.Contains("1")) return 1;
        if (s.Contains("۲") || s.Contains("2")) return 2;
        if (s.Contains("۴") || s.Contains("4")) return 4;
        return 3;
    }

    private static int SiteClassFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        int dash = s.IndexOf('—');
        if (dash > 0) s = s.Substring(0, dash).Trim();
        if (s == "VI") return 6;
        if (s == "IV") return 4;
        if (s == "V")  return 5;
        if (s == "III") return 3;
        if (s == "II")  return 2;
        if (s == "I")   return 1;
        int n;
        // NumberStyles.Any accepts signs and separators, so the range check is what limits the
        // result to 1 through 6.
        if (int.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 6)
            return n;
        return 3;
    }
}
