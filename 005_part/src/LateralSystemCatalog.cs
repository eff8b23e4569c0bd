/*
 * Holds the seismic system tables with Ru, Omega0, Cd and period formula group for each
 * LateralSystemType, in two editions, and answers lookups by type or by Persian name. The edition
 * 5 table is a literal dictionary. The edition 4 table is built once by BuildEd4 from Ed4 rows,
 * which also carry the Hm height limit. Lookups choose a table through TableOf, and the overloads
 * without an edition argument, plus All, always use edition 5. Some types exist only in the
 * edition 4 table, so the same type can resolve under one edition and throw or fall back under the
 * other.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// کاتالوگ سیستم‌های سازه‌ای مطابق استاندارد ۲۸۰۰ ایران — مقادیرِ Ru، Ω0 و Cd
/// برای سامانه‌های مختلفِ لرزه‌بر، در ویرایش‌های ۴ و ۵.
/// </summary>
public class LateralSystemInfo
{
    public LateralSystemType Type { get; set; }
    public string PersianName { get; set; }
    public double Ru { get; set; }
    /// <summary>
    /// The Omega0 value here is what the control compares a manual entry against and reports as
    /// Omega0FromTable.
    /// </summary>
    public double Omega0 { get; set; }      // ستون «Ω0»
    public double Cd { get; set; }
    public PeriodFormulaGroup FormulaGroup { get; set; }
    /// <summary>
    /// Edition 5 rows never set Hm, so they keep the NaN from the constructor, while every edition
    /// 4 row sets it from the Ed4 argument.
    /// </summary>
    public double Hm { get; set; }          // حداکثر ارتفاعِ امکانِ استفاده؛ NaN = بدونِ سقف

    /// <summary>
    /// ویرایشِ استانداردِ این مشخصات (پیش‌فرض ۵).
    /// </summary>
    public int Edition { get; set; }

    /// <summary>
    /// Defaults applied before any object initializer runs, so an initializer that omits Hm or
    /// Edition keeps NaN and 5.
    /// </summary>
    public LateralSystemInfo()
    {
        Hm = double.NaN;
        Edition = 5;
    }
}

public static class LateralSystemCatalog
{
    // ─────── جدولِ سیستم‌ها در استانداردِ ۲۸۰۰ ویرایش ۴ ───────
    private static LateralSystemInfo Ed4(LateralSystemType type, string name,
        double ru, double omega0, double cd, double hm,
        PeriodFormulaGroup group)
    {
        // Edition is set to 4 after the defaults, so rows built here are distinguishable from
        // edition 5 rows.
        return new LateralSystemInfo
        {
            Type = type,
            PersianName = name,
            Ru = ru,
            Omega0 = omega0,
            Cd = cd,
            Hm = hm,
            FormulaGroup = group,
            Edition = 4
        };
    }

    private static Dictionary<LateralSystemType, LateralSystemInfo> BuildEd4()
    {
        // The same type can carry different values across editions, for example
        // ConcreteSpecialMomentFrame has Ru 7.5 here and 6.5 in the edition 5 table, with Omega0
        // 3.0 in both.
        LateralSystemInfo[] rows = new LateralSystemInfo[]
        {
            Ed4(LateralSystemType.ConcreteSpecialMomentFrame,
                "قاب خمشی بتنی ویژه", 7.5, 3.0, 5.5, 200,
                PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteIntermediateMomentFrame,
                "قاب خمشی بتنی متوسط", 5.0, 3.0, 4.5, 35,
                PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteOrdinaryMomentFrame,
                "قاب خمشی بتنی معمولی", 3.0, 3.0, 2.5, 0,
                PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.SteelSpecialMomentFrame,
                "قاب خمشی فولادی ویژه", 7.5, 3.0, 5.5, 200,
                PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelIntermediateMomentFrame,
                "قاب خمشی فولادی متوسط", 5.0, 3.0, 4.0, 50,
                PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelOrdinaryMomentFrame,
                "قاب خمشی فولادی معمولی", 3.5, 3.0, 3.0, 0,
                PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelConcentricBraced,
                "مهاربند همگرا معمولی (CBF)", 3.5, 2.0, 3.5, 15,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelSpecialConcentricBraced,
                "مهاربند همگرا ویژه (SCBF)", 5.5, 2.0, 5.0, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelEccentricBraced,
                "مهاربند واگرا (EBF)", 7.0, 2.0, 4.0, 50,
                PeriodFormulaGroup.EccentricBraced),
            Ed4(LateralSystemType.SteelBucklingRestrainedBraced,
                "مهاربند کمانش‌ناپذیر (BRBF)", 7.0, 2.5, 5.0, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteSpecialShearWall,
                "دیوار برشی بتنی ویژه", 6.0, 2.5, 5.0, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteIntermediateShearWall,
                "دیوار برشی بتنی متوسط", 5.0, 2.5, 4.0, 35,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteOrdinaryShearWall,
                "دیوار برشی بتنی معمولی", 4.0, 2.5, 3.0, 0,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
                "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", 7.5, 2.5, 5.5, 200,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
                "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه", 6.5, 2.5, 5.0, 70,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameIntermediateShearWall,
                "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط", 6.0, 2.5, 4.5, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSCBF,
                "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", 7.0, 2.5, 5.5, 200,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameEBF,
                "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", 7.5, 2.5, 4.0, 200,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteSpecial,
                "دیوار باربر - دیوار برشی بتنی ویژه", 5.0, 2.5, 5.0, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteIntermediate,
                "دیوار باربر - دیوار برشی بتنی متوسط", 4.0, 2.5, 4.0, 50,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteOrdinary,
                "دیوار باربر - دیوار برشی بتنی معمولی", 3.5, 2.5, 3.5, 0,
                PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.Other,
                "سایر موارد", 4.0, 3.0, 2.5, double.NaN,
                PeriodFormulaGroup.Other)
        };

        var d = new Dictionary<LateralSystemType, LateralSystemInfo>();
        // Add throws on a repeated type, so a duplicate row would fail the static initialization
        // of the whole class instead of silently replacing a row.
        foreach (LateralSystemInfo row in rows) { d.Add(row.Type, row); }
        return d;
    }

    // ─────── جدولِ ۳-۱ استاندارد ۲۸۰۰ ویرایش ۵ ───────
    private static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systems =
        new Dictionary<LateralSystemType, LateralSystemInfo>
    {
        { LateralSystemType.ConcreteSpecialMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.ConcreteSpecialMomentFrame,
              PersianName = "قاب خمشی بتنی ویژه",
              Ru = 6.5, Omega0 = 3.0, Cd = 5.5,
              FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame } },
        { LateralSystemType.ConcreteIntermediateMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.ConcreteIntermediateMomentFrame,
              PersianName = "قاب خمشی بتنی متوسط",
              Ru = 4.5, Omega0 = 3.0, Cd = 4.5,
              FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame } },
        { LateralSystemType.ConcreteOrdinaryMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.ConcreteOrdinaryMomentFrame,
              PersianName = "قاب خمشی بتنی معمولی",
              Ru = 3.0, Omega0 = 3.0, Cd = 2.5,
              FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame } },
        { LateralSystemType.SteelSpecialMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelSpecialMomentFrame,
              PersianName = "قاب خمشی فولادی ویژه",
              Ru = 6.5, Omega0 = 3.0, Cd = 5.5,
              FormulaGroup = PeriodFormulaGroup.SteelMomentFrame } },
        { LateralSystemType.SteelIntermediateMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelIntermediateMomentFrame,
              PersianName = "قاب خمشی فولادی متوسط",
              Ru = 4.5, Omega0 = 3.0, Cd = 4.5,
              FormulaGroup = PeriodFormulaGroup.SteelMomentFrame } },
        { LateralSystemType.SteelOrdinaryMomentFrame,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelOrdinaryMomentFrame,
              PersianName = "قاب خمشی فولادی معمولی",
              Ru = 3.5, Omega0 = 3.0, Cd = 3.0,
              FormulaGroup = PeriodFormulaGroup.SteelMomentFrame } },
        { LateralSystemType.SteelConcentricBraced,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelConcentricBraced,
              PersianName = "مهاربند همگرا معمولی (CBF)",
              Ru = 3.5, Omega0 = 2.0, Cd = 3.5,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.SteelSpecialConcentricBraced,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelSpecialConcentricBraced,
              PersianName = "مهاربند همگرا ویژه (SCBF)",
              Ru = 6.0, Omega0 = 2.0, Cd = 5.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.SteelEccentricBraced,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelEccentricBraced,
              PersianName = "مهاربند واگرا (EBF)",
              Ru = 6.5, Omega0 = 2.0, Cd = 4.0,
              FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling } },
        { LateralSystemType.SteelBucklingRestrainedBraced,
          new LateralSystemInfo {
              Type = LateralSystemType.SteelBucklingRestrainedBraced,
              PersianName = "مهاربند کمانش‌ناپذیر (BRBF)",
              Ru = 6.5, Omega0 = 2.5, Cd = 5.0,
              FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling } },
        { LateralSystemType.ConcreteSpecialShearWall,
          new LateralSystemInfo {
              Type = LateralSystemType.ConcreteSpecialShearWall,
              PersianName = "دیوار برشی بتنی ویژه",
              Ru = 6.0, Omega0 = 2.5, Cd = 5.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.ConcreteOrdinaryShearWall,
          new LateralSystemInfo {
              Type = LateralSystemType.ConcreteOrdinaryShearWall,
              PersianName = "دیوار برشی بتنی معمولی",
              Ru = 4.5, Omega0 = 2.5, Cd = 4.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
          new LateralSystemInfo {
              Type = LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
              PersianName = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",
              Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
          new LateralSystemInfo {
              Type = LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
              PersianName = "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
              Ru = 6.0, Omega0 = 2.5, Cd = 5.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.DualSpecialMomentFrameSCBF,
          new LateralSystemInfo {
              Type = LateralSystemType.DualSpecialMomentFrameSCBF,
              PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه",
              Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.DualSpecialMomentFrameEBF,
          new LateralSystemInfo {
              Type = LateralSystemType.DualSpecialMomentFrameEBF,
              PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",
              Ru = 7.5, Omega0 = 2.5, Cd = 4.0,
              FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling } },
        { LateralSystemType.BearingWallConcreteSpecial,
          new LateralSystemInfo {
              Type = LateralSystemType.BearingWallConcreteSpecial,
              PersianName = "دیوار باربر - دیوار برشی بتنی ویژه",
              Ru = 5.0, Omega0 = 2.5, Cd = 5.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.BearingWallConcreteOrdinary,
          new LateralSystemInfo {
              Type = LateralSystemType.BearingWallConcreteOrdinary,
              PersianName = "دیوار باربر - دیوار برشی بتنی معمولی",
              Ru = 4.0, Omega0 = 2.5, Cd = 4.0,
              FormulaGroup = PeriodFormulaGroup.Other } },
        { LateralSystemType.Other,
          new LateralSystemInfo {
              Type = LateralSystemType.Other,
              PersianName = "سایر موارد",
              Ru = 3.0, Omega0 = 3.0, Cd = 2.5,
              FormulaGroup = PeriodFormulaGroup.Other } }
    };

    // ردیف‌های ویرایشِ ۴؛ ۵ پیش‌فرض می‌ماند.
    private static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systemsEd4 =
        BuildEd4();

    /// <summary>
    /// Only edition 4 selects the older table; any other number, such as 3 or 6, gets edition 5.
    /// </summary>
    private static Dictionary<LateralSystemType, LateralSystemInfo> TableOf(int edition)
    {
        return edition == 4 ? _systemsEd4 : _systems;
    }

    public static LateralSystemInfo Get(LateralSystemType type, int edition)
    {
        LateralSystemInfo info;
        // The returned object is the shared table instance, and its properties have public
        // setters, so a caller changing one changes it for every later lookup.
        if (TableOf(edition).TryGetValue(type, out info)) { return info; }
        // سیستمی که فقط در ویرایش ۴ هست، با پیامِ روشن رد می‌شود.
        if (edition != 4 && _systemsEd4.TryGetValue(type, out info))
        {
            throw new ArgumentException(
                "سیستمِ «" + info.PersianName + "» فقط در ۲۸۰۰ ویرایش ۴ (جدول ۳-۴) هست؛ "
                + "جدول ۳-۱ ویرایش ۵ آن را ندارد. سیستمِ دیگری انتخاب کنید یا ویرایش ۴ را بزنید.");
        }
        // This message is reached only when the type appears in neither table, or when it is
        // absent from the edition 4 table while edition 4 was asked for.
        throw new ArgumentException("سیستم سازه‌ای ناشناخته: " + type);
    }

    public static LateralSystemType ByName(string persianName, LateralSystemType fallback, int edition)
    {
        // Null, empty or whitespace names return the fallback without searching.
        if (string.IsNullOrWhiteSpace(persianName)) { return fallback; }
        string trimmed = persianName.Trim();
        foreach (LateralSystemInfo row in TableOf(edition).Values)
        {
            // Only the input is trimmed, and the comparison is an exact ordinal match, so any
            // spelling or spacing difference from the stored name falls through to the fallback.
            if (row.PersianName == trimmed) { return row.Type; }
        }
        // An edition 4-only name passed with edition 5, for example "دیوار برشی بتنی متوسط", is
        // not found and returns the fallback.
        return fallback;
    }

    public static System.Collections.Generic.IEnumerable<LateralSystemInfo> AllFor(int edition)
    {
        // The dictionary's value collection is returned directly rather than copied.
        return TableOf(edition).Values;
    }

    public static LateralSystemInfo Get(LateralSystemType type)
    {
        LateralSystemInfo info;
        // Only the edition 5 table is searched, so an edition 4-only type gets the general
        // unknown-system message without the edition hint.
        if (_systems.TryGetValue(type, out info)) { return info; }
        throw new ArgumentException("سیستم سازه‌ای ناشناخته: " + type);
    }

    /// <summary>
    /// تعیین سیستم سازه‌ای بر اساس متن دقیق فرم گرافیکی (LateralSystemX / LateralSystemY)
    /// از جدول ویرایش ۵.
    /// </summary>
    public static LateralSystemType ByName(string persianName, LateralSystemType fallback)
    { return ByName(persianName, fallback, 5); }

    /// <summary>
    /// Lists only the edition 5 rows; AllFor(4) is the way to list the edition 4 table.
    /// </summary>
    public static IEnumerable<LateralSystemInfo> All { get { return _systems.Values; } }
}
