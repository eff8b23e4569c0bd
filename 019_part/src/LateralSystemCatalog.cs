/*
 * Holds two read-only tables of lateral system rows keyed by LateralSystemType and answers lookups
 * against them. The edition 5 table is built inline and the edition 4 table is built by BuildEd4.
 * Every edition-aware member goes through TableOf, which sends edition 4 to the edition 4 table
 * and any other number to the edition 5 table. Get resolves a type to its row. When an edition 5
 * lookup misses a type that only edition 4 lists, Get throws a message saying so instead of the
 * generic unknown-system error. ByName does the reverse lookup by Persian display name, and the
 * edition-less overloads and All read only the edition 5 table.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Lookups hand out the catalog's own LateralSystemInfo instances, and their properties have public
/// setters, so a caller that changes a returned row changes it for every later lookup in the
/// process.
/// </summary>
public static class LateralSystemCatalog
{
    /// <summary>
    /// Edition 5 table with 19 rows. Its rows set neither Hm nor Edition, so the LateralSystemInfo
    /// constructor leaves Hm as NaN and Edition as 5 on each. It has no row for
    /// ConcreteIntermediateShearWall, DualIntermediateMomentFrameIntermediateShearWall or
    /// BearingWallConcreteIntermediate, and those misses are what trigger the edition-specific
    /// error in Get. SteelEccentricBraced, SteelBucklingRestrainedBraced and
    /// DualSpecialMomentFrameEBF use the EccentricOrBuckling group here.
    /// </summary>
    private static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systems =
        new Dictionary<LateralSystemType, LateralSystemInfo>
    {
        {
            LateralSystemType.ConcreteSpecialMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.ConcreteSpecialMomentFrame,
                PersianName = "قاب خمشی بتنی ویژه",
                Ru = 6.5, Omega0 = 3, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },
        {
            LateralSystemType.ConcreteIntermediateMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.ConcreteIntermediateMomentFrame,
                PersianName = "قاب خمشی بتنی متوسط",
                Ru = 4.5, Omega0 = 3, Cd = 4.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },
        {
            LateralSystemType.ConcreteOrdinaryMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.ConcreteOrdinaryMomentFrame,
                PersianName = "قاب خمشی بتنی معمولی",
                Ru = 3.0, Omega0 = 3, Cd = 2.5,
                FormulaGroup = PeriodFormulaGroup.ConcreteMomentFrame
            }
        },
        {
            LateralSystemType.SteelSpecialMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelSpecialMomentFrame,
                PersianName = "قاب خمشی فولادی ویژه",
                Ru = 6.5, Omega0 = 3, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },
        {
            LateralSystemType.SteelIntermediateMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelIntermediateMomentFrame,
                PersianName = "قاب خمشی فولادی متوسط",
                Ru = 4.5, Omega0 = 3, Cd = 4.5,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },
        {
            LateralSystemType.SteelOrdinaryMomentFrame,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelOrdinaryMomentFrame,
                PersianName = "قاب خمشی فولادی معمولی",
                Ru = 3.5, Omega0 = 3, Cd = 3,
                FormulaGroup = PeriodFormulaGroup.SteelMomentFrame
            }
        },
        {
            LateralSystemType.SteelConcentricBraced,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelConcentricBraced,
                PersianName = "مهاربند همگرا معمولی (CBF)",
                Ru = 3.5, Omega0 = 2, Cd = 3.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.SteelSpecialConcentricBraced,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelSpecialConcentricBraced,
                PersianName = "مهاربند همگرا ویژه (SCBF)",
                Ru = 6.0, Omega0 = 2, Cd = 5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.SteelEccentricBraced,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelEccentricBraced,
                PersianName = "مهاربند واگرا (EBF)",
                Ru = 6.5, Omega0 = 2, Cd = 4,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },
        {
            LateralSystemType.SteelBucklingRestrainedBraced,
            new LateralSystemInfo {
                Type = LateralSystemType.SteelBucklingRestrainedBraced,
                PersianName = "مهاربند کمانش‌ناپذیر (BRBF)",
                Ru = 6.5, Omega0 = 2.5, Cd = 5,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },
        {
            LateralSystemType.ConcreteSpecialShearWall,
            new LateralSystemInfo {
                Type = LateralSystemType.ConcreteSpecialShearWall,
                PersianName = "دیوار برشی بتنی ویژه",
                Ru = 6.0, Omega0 = 2.5, Cd = 5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.ConcreteOrdinaryShearWall,
            new LateralSystemInfo {
                Type = LateralSystemType.ConcreteOrdinaryShearWall,
                PersianName = "دیوار برشی بتنی معمولی",
                Ru = 4.5, Omega0 = 2.5, Cd = 4,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
            new LateralSystemInfo {
                Type = LateralSystemType.DualSpecialMomentFrameSpecialShearWall,
                PersianName = "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه",
                Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
            new LateralSystemInfo {
                Type = LateralSystemType.DualIntermediateMomentFrameSpecialShearWall,
                PersianName = "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه",
                Ru = 6.0, Omega0 = 2.5, Cd = 5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualSpecialMomentFrameSCBF,
            new LateralSystemInfo {
                Type = LateralSystemType.DualSpecialMomentFrameSCBF,
                PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه",
                Ru = 7.0, Omega0 = 2.5, Cd = 5.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.DualSpecialMomentFrameEBF,
            new LateralSystemInfo {
                Type = LateralSystemType.DualSpecialMomentFrameEBF,
                PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا",
                Ru = 7.5, Omega0 = 2.5, Cd = 4,
                FormulaGroup = PeriodFormulaGroup.EccentricOrBuckling
            }
        },
        {
            LateralSystemType.BearingWallConcreteSpecial,
            new LateralSystemInfo {
                Type = LateralSystemType.BearingWallConcreteSpecial,
                PersianName = "دیوار باربر - دیوار برشی بتنی ویژه",
                Ru = 5.0, Omega0 = 2.5, Cd = 5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.BearingWallConcreteOrdinary,
            new LateralSystemInfo {
                Type = LateralSystemType.BearingWallConcreteOrdinary,
                PersianName = "دیوار باربر - دیوار برشی بتنی معمولی",
                Ru = 4.0, Omega0 = 2.5, Cd = 4,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        },
        {
            LateralSystemType.Other,
            new LateralSystemInfo {
                Type = LateralSystemType.Other,
                PersianName = "سایر موارد",
                Ru = 3.0, Omega0 = 3.0, Cd = 2.5,
                FormulaGroup = PeriodFormulaGroup.Other
            }
        }
    };

    /// <summary>
    /// Filled by BuildEd4 during static initialisation; BuildEd4 reads neither table, so its order
    /// relative to _systems does not matter.
    /// </summary>
    private static readonly Dictionary<LateralSystemType, LateralSystemInfo> _systemsEd4 = BuildEd4();

    // Edition 4 rows also carry the structural height limit Hm (m).
    private static LateralSystemInfo Ed4(LateralSystemType type, string name,
                                         double ru, double omega0, double cd,
                                         double hm, PeriodFormulaGroup group)
    {
        // Unlike the edition 5 rows, these rows set Edition to 4 explicitly, overriding the
        // constructor default of 5, and take Hm from the caller.
        return new LateralSystemInfo
        {
            Type = type, PersianName = name, Ru = ru, Omega0 = omega0, Cd = cd,
            Hm = hm, FormulaGroup = group, Edition = 4
        };
    }

    private static Dictionary<LateralSystemType, LateralSystemInfo> BuildEd4()
    {
        // This list has 22 rows: the 19 types of the edition 5 table plus the three intermediate
        // shear wall, dual and bearing wall types. Values differ from edition 5 for several types;
        // for example, ConcreteSpecialMomentFrame has Ru 7.5 here against 6.5 there. Here
        // SteelEccentricBraced uses EccentricBraced, while BRBF and DualSpecialMomentFrameEBF use
        // Other. Hm is 0.0 for the ordinary frame and wall rows and NaN only for Other, so NaN and
        // 0.0 are distinct stored values.
        var list = new[]
        {
            Ed4(LateralSystemType.ConcreteSpecialMomentFrame,  "قاب خمشی بتنی ویژه", 7.5, 3.0, 5.5, 200.0, PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteIntermediateMomentFrame, "قاب خمشی بتنی متوسط", 5.0, 3.0, 4.5, 35.0,  PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.ConcreteOrdinaryMomentFrame,    "قاب خمشی بتنی معمولی", 3.0, 3.0, 2.5, 0.0,   PeriodFormulaGroup.ConcreteMomentFrame),
            Ed4(LateralSystemType.SteelSpecialMomentFrame,          "قاب خمشی فولادی ویژه", 7.5, 3.0, 5.5, 200.0, PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelIntermediateMomentFrame,     "قاب خمشی فولادی متوسط", 5.0, 3.0, 4.0, 50.0,  PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelOrdinaryMomentFrame,         "قاب خمشی فولادی معمولی", 3.5, 3.0, 3.0, 0.0,   PeriodFormulaGroup.SteelMomentFrame),
            Ed4(LateralSystemType.SteelConcentricBraced,            "مهاربند همگرا معمولی (CBF)", 3.5, 2.0, 3.5, 15.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelSpecialConcentricBraced,     "مهاربند همگرا ویژه (SCBF)", 5.5, 2.0, 5.0, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.SteelEccentricBraced,             "مهاربند واگرا (EBF)", 7.0, 2.0, 4.0, 50.0,  PeriodFormulaGroup.EccentricBraced),
            Ed4(LateralSystemType.SteelBucklingRestrainedBraced,    "مهاربند کمانش‌ناپذیر (BRBF)", 7.0, 2.5, 5.0, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteSpecialShearWall,    "دیوار برشی بتنی ویژه", 6.0, 2.5, 5.0, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteIntermediateShearWall, "دیوار برشی بتنی متوسط", 5.0, 2.5, 4.0, 35.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.ConcreteOrdinaryShearWall,    "دیوار برشی بتنی معمولی", 4.0, 2.5, 3.0, 0.0,   PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSpecialShearWall, "دوگانه: قاب خمشی ویژه + دیوار برشی ویژه", 7.5, 2.5, 5.5, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameSpecialShearWall, "دوگانه: قاب خمشی متوسط + دیوار برشی ویژه", 6.5, 2.5, 5.0, 70.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualIntermediateMomentFrameIntermediateShearWall, "دوگانه: قاب خمشی متوسط + دیوار برشی متوسط", 6.0, 2.5, 4.5, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameSCBF,                "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", 7.0, 2.5, 5.5, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.DualSpecialMomentFrameEBF,                 "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", 7.5, 2.5, 4.0, 200.0, PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteSpecial,    "دیوار باربر - دیوار برشی بتنی ویژه", 5.0, 2.5, 5.0, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteIntermediate, "دیوار باربر - دیوار برشی بتنی متوسط", 4.0, 2.5, 4.0, 50.0,  PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.BearingWallConcreteOrdinary,    "دیوار باربر - دیوار برشی بتنی معمولی", 3.5, 2.5, 3.5, 0.0,   PeriodFormulaGroup.Other),
            Ed4(LateralSystemType.Other,                         "سایر موارد", 4.0, 3.0, 2.5, double.NaN, PeriodFormulaGroup.Other)
        };
        var dictionary = new Dictionary<LateralSystemType, LateralSystemInfo>();
        // Dictionary.Add throws ArgumentException on a repeated key, so a type listed twice above
        // would make the type initialiser throw and leave the whole class unusable.
        foreach (var info in list) dictionary.Add(info.Type, info);
        return dictionary;
    }

    private static Dictionary<LateralSystemType, LateralSystemInfo> TableOf(int edition)
    {
        // Any edition other than 4, such as 5, 3 or 0, falls through to the edition 5 table; no
        // edition number is rejected here.
        return edition == 4 ? _systemsEd4 : _systems;
    }

    /// <summary>One edition's row of the system table. Every consumer names the
    /// edition whose values it reports; there is no default.</summary>
    public static LateralSystemInfo Get(LateralSystemType type, int edition)
    {
        LateralSystemInfo info;
        if (TableOf(edition).TryGetValue(type, out info))
            return info;
        // Reached only on a miss. For edition 5 and a type present only in edition 4, such as
        // ConcreteIntermediateShearWall, the message carries that row's Persian name from the
        // edition 4 table. The edition != 4 check keeps an edition 4 miss from searching the same
        // table a second time.
        if (edition != 4 && _systemsEd4.TryGetValue(type, out info))
            throw new ArgumentException(
                "سیستمِ «" + info.PersianName + "» فقط در ۲۸۰۰ ویرایش ۴ (جدول ۳-۴) هست؛ جدول ۳-۱ ویرایش ۵ آن را ندارد. سیستمِ دیگری انتخاب کنید یا ویرایش ۴ را بزنید.");
        // Types absent from both tables, and every edition 4 miss, end here with the enum value in
        // the message.
        throw new ArgumentException("سیستم سازه‌ای ناشناخته: " + type);
    }

    /// <summary>Reverse lookup by Persian name. Unknown text returns the fallback.</summary>
    public static LateralSystemType ByName(string persianName, LateralSystemType fallback,
                                           int edition)
    {
        // Null, empty or whitespace-only text returns fallback without scanning.
        if (string.IsNullOrWhiteSpace(persianName)) return fallback;
        // Only the input is trimmed; the comparison below is ordinal string equality, so a name
        // that differs in case or inner spacing does not match.
        string wanted = persianName.Trim();
        // Scans only the chosen edition's table, so an edition 4-only name looked up with edition
        // 5 yields fallback. The first row whose name matches wins.
        foreach (var info in TableOf(edition).Values)
            if (info.PersianName == wanted) return info.Type;
        return fallback;
    }

    public static IEnumerable<LateralSystemInfo> AllFor(int edition)
    {
        // Dictionary.Values is a live view of the table, not a copy.
        return TableOf(edition).Values;
    }

    // Original one-edition surface; Edition 5 remains the default.
    public static LateralSystemInfo Get(LateralSystemType type)
    {
        LateralSystemInfo info;
        // Reads only the edition 5 table, so the three edition 4-only types get the generic
        // unknown-system message here, not the edition-specific one from the two-argument Get.
        if (_systems.TryGetValue(type, out info))
            return info;

        throw new ArgumentException("سیستم سازه‌ای ناشناخته: " + type.ToString());
    }

    public static LateralSystemType ByName(string persianName, LateralSystemType fallback)
    {
        // Fixes edition 5, matching the other edition-less members.
        return ByName(persianName, fallback, 5);
    }

    public static IEnumerable<LateralSystemInfo> All
    {
        // Edition 5 rows only.
        get { return _systems.Values; }
    }
}

/// <summary>
/// One settable row of a system table; a type listed in both editions exists as two separate
/// instances with their own values.
/// </summary>
public class LateralSystemInfo
{
    public LateralSystemType Type { get; set; }
    public string PersianName { get; set; }
    public double Ru { get; set; }
    public double Omega0 { get; set; }
    public double Cd { get; set; }
    public PeriodFormulaGroup FormulaGroup { get; set; }
    /// <summary>Edition 4 structural height limit Hm (m). NaN when the row
    /// gives none.</summary>
    public double Hm { get; set; }
    /// <summary>Which edition's table this row belongs to.</summary>
    public int Edition { get; set; }
    /// <summary>
    /// These defaults suit the edition 5 initialisers, which set neither property; Ed4 overwrites
    /// both.
    /// </summary>
    public LateralSystemInfo() { Hm = double.NaN; Edition = 5; }
}
