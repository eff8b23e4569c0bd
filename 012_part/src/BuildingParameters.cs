using System;
using System.Globalization;
using Etabs.Sdk;

/// <summary>
/// پارامترهای عمومی برای محاسبه زلزله طبق ۲۸۰۰ ویرایش پنجم (قسمت ۱: طراحی لرزه‌ای ساختمان‌ها).
/// سیستم سازه‌ای و وجود پرکننده برای هر دو امتداد جداگانه تعریف می‌شوند
/// چون در برخی سازه‌ها متفاوت‌اند.
/// </summary>
public class BuildingParameters
{
    /// <summary>گروه اهمیت سازه (۳-۴-۱) — ۱ تا ۴</summary>
    public int ImportanceGroup { get; set; }

    /// <summary>ضریب اهمیت بر اساس گروه اهمیت (محاسبه‌شده در FromForm)</summary>
    public double ImportanceFactor { get; set; }

    /// <summary>Ss — حداکثر شتاب جنبش نقطه‌ای لرزه‌ای در تراز سنگ پایه</summary>
    public double Ss { get; set; }

    /// <summary>S1 — همین مقدار در پریودهای ۱ ثانیه</summary>
    public double S1 { get; set; }

    /// <summary>رده زمین — ۱ تا ۶</summary>
    public int SiteClass { get; set; }

    /// <summary>سیستم سازه‌ای امتداد X</summary>
    public LateralSystemType LateralSystemX { get; set; }

    /// <summary>سیستم سازه‌ای امتداد Y — همین معنی در جهت Y</summary>
    public LateralSystemType LateralSystemY { get; set; }

    /// <summary>آیا در امتداد X از تیغه/پرکننده‌های بنایی مسلح یا بتنی استفاده شده؟</summary>
    public bool HasInfillX { get; set; }

    /// <summary>آیا در امتداد Y از تیغه/پرکننده‌های بنایی مسلح یا بتنی استفاده شده؟</summary>
    public bool HasInfillY { get; set; }

    /// <summary>
    /// ویرایش جدول پارامترها — 4 یا 5 (پیش‌فرض 5: ویرایش جاری).
    /// </summary>
    public int Edition { get; set; }

    /// <summary>پهنه خطر نسبی — ۲۸۰۰ ویرایش ۴</summary>
    public int HazardZone { get; set; }

    /// <summary>میزان شتاب طراحی (a) — وابستهٔ پهنهٔ خطر</summary>
    public double DesignAcceleration { get; set; }

    /// <summary>آیا ساختمان نامنظم است؛ پیش‌فرض بله</summary>
    public bool IrregularBuilding { get; set; }

    /// <summary>ویرایش ۴ است؟</summary>
    public bool IsEdition4 => Edition == 4;

    /// <summary>مشخصات کاملِ سیستم سازه‌ای در امتداد X (شامل R، Ω۰، Cd و گروه پریود)</summary>
    public LateralSystemInfo SystemInfoX => LateralSystemCatalog.Get(LateralSystemX, Edition);

    /// <summary>مشخصات کاملِ سیستم سازه‌ای در امتداد Y</summary>
    public LateralSystemInfo SystemInfoY => LateralSystemCatalog.Get(LateralSystemY, Edition);

    /// <summary>
    /// A default-constructed instance has Ss and S1 at zero. FromForm instead falls back to 1.0 and
    /// 0.4 when the form leaves them empty.
    /// </summary>
    public BuildingParameters()
    {
        ImportanceFactor = 1.0;
        ImportanceGroup = 3;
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
        IrregularBuilding = true;
    }

    /// <summary>
    /// ساخت از فرمِ کاربر.
    /// </summary>
    public static BuildingParameters FromForm(ControlContext ctx)
    {
        int group = GroupFromLabel(ctx.GetText("ImportanceGroup", ""));
        // The edition is read first because ByName searches only that edition's table. A system
        // name found only in the other edition's table falls back to the dual special frame plus
        // special wall system.
        int edition = ctx.Code2800Edition;
        // Zone and design acceleration are filled for every edition, so an edition 5 run still
        // carries them into ToInput.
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
            HasInfillY = ctx.GetBool("HasInfillY", false),
        };
    }

    /// <summary>تبدیل به ورودیِ هستهٔ محاسباتی مشترک</summary>
    public Standard2800Input ToInput(double buildingHeight, double etabsPeriodX, double etabsPeriodY)
    {
        // HazardZone and IrregularBuilding are not passed on. The building height and both ETABS
        // periods come from the caller.
        return new Standard2800Input
        {
            Edition = Edition,
            DesignAcceleration = DesignAcceleration,
            BuildingHeight = buildingHeight,
            ImportanceFactor = ImportanceFactor,
            Ss = Ss, S1 = S1, SiteClass = SiteClass,
            SystemX = LateralSystemX, SystemY = LateralSystemY,
            HasInfillX = HasInfillX, HasInfillY = HasInfillY,
            EtabsPeriodX = etabsPeriodX, EtabsPeriodY = etabsPeriodY,
        };
    }

    /// <summary>
    /// نگاشت گروه اهمیت به ضریب اهمیت — جدول ۳-۴-۱
    /// </summary>
    public static double ImportanceFactorOf(int group)
    {
        // Any group other than 1, 2 or 4, including out-of-range values, gets 1.00, the factor of
        // group 3.
        switch (group)
        {
            case 1: return 1.40; // گروه ۱: بیمارستان و ...
            case 2: return 1.20; // گروه ۲: مدارس و ...
            case 4: return 0.80; // گروه ۴: موقت
            default: return 1.00; // گروه ۳: معمولی
        }
    }

    /// <summary>
    /// استخراج عدد گروه از متن گزینه فرم (مثلاً «گروه ۲ — مدارس و گروهی مانند آن» → 2)
    /// </summary>
    static int GroupFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return 3;
        var clean = label.Trim();
        // Only the text before the first em dash or opening parenthesis is searched, so digits in
        // the description are ignored. A marker at index 0 is not cut. Example: "گروه ۲ — مدارس
        // ..." leaves "گروه ۲ " and gives 2.
        var dash = clean.IndexOfAny(new[] { '—', '(' });
        if (dash > 0)
            clean = clean.Substring(0, dash);
        // Persian and Latin digits are both accepted. 1 is tested before 2 and 4, so a prefix
        // holding several digits resolves to the first match in that order. Anything else,
        // including "۳", is group 3.
        if (clean.Contains("۱") || clean.Contains("1")) return 1;
        if (clean.Contains("۲") || clean.Contains("2")) return 2;
        if (clean.Contains("۴") || clean.Contains("4")) return 4;
        return 3;
    }

    /// <summary>
    /// استخراج شمارهٔ رده زمین از متن گزینه فرم — رده‌های I..VI به عدد رومی در ابتدای متن
    /// </summary>
    static int SiteClassFromLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return 3;
        var clean = label.Trim();
        // Only an em dash ends the class token here; a parenthesis does not, unlike the group
        // label.
        int dash = clean.IndexOf('—');
        if (dash > 0)
            clean = clean.Substring(0, dash).Trim();
        // Matches are exact and case-sensitive after trimming. A label such as "iv" falls through
        // to the numeric parse and then to class 3.
        if (clean == "VI") return 6;
        if (clean == "IV") return 4;
        if (clean == "V") return 5;
        if (clean == "III") return 3;
        if (clean == "II") return 2;
        if (clean == "I") return 1;
        // عدد معمولی هم پشتیبانی شود
        if (int.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= 6)
            return n;
        return 3;
    }
}
