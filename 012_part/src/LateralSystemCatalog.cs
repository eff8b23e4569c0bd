/*
 * Holds two fixed tables of lateral-load systems: one for edition 5 written as a literal, and one
 * for edition 4 built by BuildEd4. Each row carries Ru, Omega0, Cd and the period-formula group,
 * and Hm is filled only in the edition-4 rows. TableOf returns the edition-4 table only for
 * edition 4 and the edition-5 table for any other number, and Get, ByName and AllFor all go
 * through it. Get resolves a type to its row, and when an edition-5 lookup misses a type that
 * exists only in edition 4 it throws a message saying so. ByName turns a Persian form label back
 * into a type by exact name match, falling back to a given default. The overloads without an
 * edition always read the edition-5 table.
 */
using System.Collections.Generic;

/// <summary>
/// کاتالوگ سیستم‌های باربر جانبی استاندارد ۲۸۰۰: جدول ویرایش پنجم و جدول ۳-۴ ویرایش چهارم.
/// شامل مهاربند واگرا، مهاربند کمانش‌ناپذیر و سیستم‌های دوگانه.
/// </summary>
public static class LateralSystemCatalog
{
    /// <summary>
    /// Edition-5 rows, each stored under the same value as its own Type. None of them set Hm or
    /// Edition, so every row keeps the property defaults NaN and 5. ConcreteIntermediateShearWall,
    /// DualIntermediateMomentFrameIntermediateShearWall and BearingWallConcreteIntermediate have no
    /// entry here, which is what sends those types to the edition-4 message in Get.
    /// </summary>
    static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systems =
        new Dictionary<LateralSystemType, LateralSystemInfo>
    {
        // ========== قاب‌های خمشی بتنی ==========
        {
            LateralSystemType.ConcreteSpecialMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.ConcreteSpecialMomentFrame,
                PersianName = "قاب خمشی بتنی ویژه", Ru = 6.5, Omega0 = 3.0, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },
        {
            LateralSystemType.ConcreteIntermediateMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.ConcreteIntermediateMomentFrame,
                PersianName = "قاب خمشی بتنی متوسط", Ru = 4.5, Omega0 = 3.0, Cd = 4.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },
        {
            LateralSystemType.ConcreteOrdinaryMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.ConcreteOrdinaryMomentFrame,
                PersianName = "قاب خمشی بتنی معمولی", Ru = 3.0, Omega0 = 3.0, Cd = 2.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },

        // ========== قاب‌های خمشی فولادی ==========
        {
            LateralSystemType.SteelSpecialMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelSpecialMomentFrame,
                PersianName = "قاب خمشی فولادی ویژه", Ru = 6.5, Omega0 = 3.0, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },
        {
            LateralSystemType.SteelIntermediateMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelIntermediateMomentFrame,
                PersianName = "قاب خمشی فولادی متوسط", Ru = 4.5, Omega0 = 3.0, Cd = 4.5,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },
        {
            LateralSystemType.SteelOrdinaryMomentFrame, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelOrdinaryMomentFrame,
                PersianName = "قاب خمشی فولادی معمولی", Ru = 3.5, Omega0 = 3.0, Cd = 3.0,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },

        // ========== مهاربندهای فولادی ==========
        {
            LateralSystemType.SteelConcentricBraced, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelConcentricBraced,
                PersianName = "مهاربند همگرا معمولی (CBF)", Ru = 3.5, Omega0 = 2.0, Cd = 3.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.SteelSpecialConcentricBraced, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelSpecialConcentricBraced,
                PersianName = "مهاربند همگرا ویژه (SCBF)", Ru = 6.0, Omega0 = 2.0, Cd = 5.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.SteelEccentricBraced, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelEccentricBraced,
                PersianName = "مهاربند واگرا (EBF)", Ru = 6.5, Omega0 = 2.0, Cd = 4.0,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },
        {
            LateralSystemType.SteelBucklingRestrainedBraced, new LateralSystemInfo
            {
                Type = LateralSystemType.SteelBucklingRestrainedBraced,
                PersianName = "مهاربند کمانش‌ناپذیر (BRBF)", Ru = 6.5, Omega0 = 2.5, Cd = 5.0,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },

        // ========== دیوارهای برشی بتنی ==========
        {
            LateralSystemType.ConcreteSpecialShearWall, new LateralSystemInfo
            {
                Type = LateralSystemType.ConcreteSpecialShearWall,
                PersianName = "دیوار برشی بتنی ویژه", Ru = 6.0, Omega0 = 2.5, Cd = 5.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.ConcreteOrdinaryShearWall, new LateralSystemInfo
            {
                Type = LateralSystemType.ConcreteOrdinaryShearWall,
                PersianName = "دیوار برشی بتنی معمولی", Ru = 4.5, Omega0 = 2.5, Cd = 4.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },

        // ========== سیستم‌های دوگانه ==========
        {
            LateralSystemType.DualSpecialMomentFrameSpecialShearWall, new LateralSystemInfo
            {
                Type = LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
                PersianName = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",
                Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualIntermediateMomentFrameSpecialShearWall, new LateralSystemInfo
            {
                Type = LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
                PersianName = "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
                Ru = 6.0, Omega0 = 2.5, Cd = 5.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualSpecialMomentFrameSCBF, new LateralSystemInfo
            {
                Type = LateralSystemType.DualSpecialMomentFrameSCBF,
                PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه",
                Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualSpecialMomentFrameEBF, new LateralSystemInfo
            {
                Type = LateralSystemType.DualSpecialMomentFrameEBF,
                PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",
                Ru = 7.5, Omega0 = 2.5, Cd = 4.0,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },

        // ========== دیوار باربر + دیوار برشی ==========
        {
            LateralSystemType.BearingWallConcreteSpecial, new LateralSystemInfo
            {
                Type = LateralSystemType.BearingWallConcreteSpecial,
                PersianName = "دیوار باربر - دیوار برشی بتنی ویژه",
                Ru = 5.0, Omega0 = 2.5, Cd = 5.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.BearingWallConcreteOrdinary, new LateralSystemInfo
            {
                Type = LateralSystemType.BearingWallConcreteOrdinary,
                PersianName = "دیوار باربر - دیوار برشی بتنی معمولی",
                Ru = 4.0, Omega0 = 2.5, Cd = 4.0,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },

        // ========== سایر موارد ==========
        {
            LateralSystemType.Other, new LateralSystemInfo
            {
                Type = LateralSystemType.Other,
                PersianName = "سایر موارد", Ru = 3.0, Omega0 = 3.0, Cd = 2.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
    };

    // ================= جدول ۳-۴ ویرایش ۴ =================
    static LateralSystemInfo Ed4(LateralSystemType type, string name, double ru, double omega0, double cd,
        double hm, PeriodFormulaGroup group)
        => new LateralSystemInfo { Type = type, PersianName = name, Ru = ru, Omega0 = omega0, Cd = cd, Hm = hm, FormulaGroup = group, Edition = 4 };

    /// <summary>
    /// Builds the edition-4 table from rows made by Ed4, which stamps each row with Edition = 4 and
    /// a height limit Hm. The Other row passes NaN for Hm, the same value the property holds by
    /// default.
    /// </summary>
    static Dictionary<LateralSystemType, LateralSystemInfo> BuildEd4()
    {
        // A type present in both editions can differ here in Ru, Hm or FormulaGroup. For example,
        // the eccentric brace uses EccentricBraced in this table but EccentricOrBuckling in the
        // edition-5 table, so period results depend on which edition is selected.
        var list = new[]
        {
            Ed4(LateralSystemType.ConcreteSpecialMomentFrame, "قاب خمشی بتنی ویژه", 7.5, 3.0, 5.5, 200.0, PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteIntermediateMomentFrame, "قاب خمشی بتنی متوسط", 5.0, 3.0, 4.5, 35.0, PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteOrdinaryMomentFrame, "قاب خمشی بتنی معمولی", 3.0, 3.0, 2.5, 0.0, PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.SteelSpecialMomentFrame, "قاب خمشی فولادی ویژه", 7.5, 3.0, 5.5, 200.0, PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelIntermediateMomentFrame, "قاب خمشی فولادی متوسط", 5.0, 3.0, 4.0, 50.0, PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelOrdinaryMomentFrame, "قاب خمشی فولادی معمولی", 3.5, 3.0, 3.0, 0.0, PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelConcentricBraced, "مهاربند همگرا معمولی (CBF)", 3.5, 2.0, 3.5, 15.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelSpecialConcentricBraced, "مهاربند همگرا ویژه (SCBF)", 5.5, 2.0, 5.0, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelEccentricBraced, "مهاربند واگرا (EBF)", 7.0, 2.0, 4.0, 50.0, PeriodFormulaGroup.EccentricBraced),
            Ed4(LateralSystemType.SteelBucklingRestrainedBraced, "مهاربند کمانش‌ناپذیر (BRBF)", 7.0, 2.5, 5.0, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteSpecialShearWall, "دیوار برشی بتنی ویژه", 6.0, 2.5, 5.0, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteIntermediateShearWall, "دیوار برشی بتنی متوسط", 5.0, 2.5, 4.0, 35.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteOrdinaryShearWall, "دیوار برشی بتنی معمولی", 4.0, 2.5, 3.0, 0.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSpecialShearWall, "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", 7.5, 2.5, 5.5, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameSpecialShearWall, "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه", 6.5, 2.5, 5.0, 70.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameIntermediateShearWall, "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط", 6.0, 2.5, 4.5, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSCBF, "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", 7.0, 2.5, 5.5, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameEBF, "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", 7.5, 2.5, 4.0, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteSpecial, "دیوار باربر - دیوار برشی بتنی ویژه", 5.0, 2.5, 5.0, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteIntermediate, "دیوار باربر - دیوار برشی بتنی متوسط", 4.0, 2.5, 4.0, 50.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteOrdinary, "دیوار باربر - دیوار برشی بتنی معمولی", 3.5, 2.5, 3.5, 0.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.Other, "سایر موارد", 4.0, 3.0, 2.5, double.NaN, PeriodFormulaGroup.Other),
        };
        var dict = new Dictionary<LateralSystemType, LateralSystemInfo>();
        // Dictionary.Add throws on a repeated key, so listing one type twice would fail while the
        // static field below is initialized, leaving the class unusable. The key is taken from
        // each row's own Type, so the key and the row always agree.
        foreach (var info in list) dict.Add(info.Type, info);
        return dict;
    }

    /// <summary>
    /// Built once, when the class is first used. BuildEd4 does not read _systems, so placing this
    /// field after it has no effect on the result.
    /// </summary>
    static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systemsEd4 = BuildEd4();

    /// <summary>کاتالوگ انتخاب‌شده بر اساس شماره ویرایش (پیش‌فرض ویرایش ۵)</summary>
    static Dictionary<LateralSystemType, LateralSystemInfo> TableOf(int edition)
        => edition == 4 ? _systemsEd4 : _systems;

    /// <summary>
    /// دریافت اطلاعات کاملِ یک سیستم از جدول ویرایش پنجم (پیش‌فرض) یا از جدول ۳-۴ ویرایش ۴
    /// </summary>
    public static LateralSystemInfo Get(LateralSystemType type, int edition)
    {
        // A hit returns the stored LateralSystemInfo instance itself. It is a mutable class, so
        // setting its properties changes the catalog for every later caller.
        if (TableOf(edition).TryGetValue(type, out var info)) return info;
        // Applies only when edition is not 4. A type missing from the edition-5 table but present
        // in edition 4 gets a message that names the system and tells the user to pick another or
        // switch to edition 4. BuildingParameters.SystemInfoX/Y call this, so the exception
        // surfaces there.
        if (edition != 4 && _systemsEd4.TryGetValue(type, out var ed4))
            throw new System.ArgumentException(
                $"سیستمِ «{ed4.PersianName}» فقط در ۲۸۰۰ ویرایش ۴ (جدول ۳-۴) هست؛ جدول ۳-۱ ویرایش ۵ آن را ندارد. سیستمِ دیگری انتخاب کنید یا ویرایش ۴ را بزنید.");
        // Every type in the edition-5 table also has an edition-4 row, so this line is reached
        // only for a type found in neither table.
        throw new System.ArgumentException("سیستم سازه‌ای ناشناخته: " + type);
    }

    /// <summary>
    /// Maps form text back to a type for the chosen edition. BuildingParameters.FromForm passes the
    /// same default dual system for both directions.
    /// </summary>
    public static LateralSystemType ByName(string persianName, LateralSystemType fallback, int edition)
    {
        // Null, empty or blank text returns the fallback without searching.
        if (string.IsNullOrWhiteSpace(persianName)) return fallback;
        // Only outer whitespace is removed. The comparison below is an exact ordinal match, so any
        // other difference in spacing or characters falls through to the fallback.
        var clean = persianName.Trim();
        // A linear scan over at most 22 rows. Names are distinct within each table, so at most one
        // row can match. A name that exists only in the other edition's table is not found and
        // yields the fallback.
        foreach (var kv in TableOf(edition))
            if (kv.Value.PersianName == clean) return kv.Key;
        // Unmatched text, such as a label spelled differently from any PersianName, returns the
        // caller's fallback instead of failing.
        return fallback;
    }

    /// <summary>سیستم‌های ویرایش مورد نظر (برای فرم UI)</summary>
    public static IEnumerable<LateralSystemInfo> AllFor(int edition) => TableOf(edition).Values;

    /// <summary>
    /// Edition-less lookup that reads only the edition-5 table. Unlike the three-argument Get, it
    /// gives the generic unknown-system message even for types that exist in edition 4.
    /// </summary>
    public static LateralSystemInfo Get(LateralSystemType type)
    {
        if (_systems.TryGetValue(type, out var info)) return info;
        throw new System.ArgumentException("سیستم سازه‌ای ناشناخته: " + type);
    }

    /// <summary>
    /// دریافت از روی نام فارسی — برای تبدیل مقادیر فرم UI
    /// </summary>
    public static LateralSystemType ByName(string persianName, LateralSystemType fallback)
        => ByName(persianName, fallback, 5);

    /// <summary>تمام سیستم‌های ویرایش پنجم — برای ساخت UI خودکار</summary>
    public static IEnumerable<LateralSystemInfo> All => _systems.Values;
}

/// <summary>
/// مشخصات یک سیستم سازه‌ای
/// </summary>
public class LateralSystemInfo
{
    /// <summary>
    /// Equals the dictionary key the row is stored under. ByName returns that key, not this
    /// property.
    /// </summary>
    public LateralSystemType Type { get; set; }
    /// <summary>
    /// Serves as the display label and also as the lookup key for ByName, which compares it exactly
    /// with the form's text. Changing a name here changes which form values are recognized.
    /// </summary>
    public string PersianName { get; set; }

    /// <summary>ضریب رفتار سازه</summary>
    public double Ru { get; set; }

    /// <summary>ضریب اضافه مقاومت سازه‌ای Ω۰</summary>
    public double Omega0 { get; set; }

    /// <summary>ضریب بزرگ‌نمایی تغییرمکان Cd</summary>
    public double Cd { get; set; }

    /// <summary>گروه فرمول پریود تجربی</summary>
    public PeriodFormulaGroup FormulaGroup { get; set; }

    /// <summary>
    /// ویرایش چهارم: حداکثر ارتفاع سیستم (متر) طبق جدول ۳-۴ ویرایش ۴. NaN = «سایر موارد».
    /// </summary>
    public double Hm { get; set; } = double.NaN;

    /// <summary>ویرایشی که این ردیف از آن آمده (۴ یا ۵)</summary>
    public int Edition { get; set; } = 5;
}
