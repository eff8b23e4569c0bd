/*
 * Holds fixed design values used for loads and sizing, each paired with the text of its clause
 * reference so callers can report where a number came from. Lookup methods map an occupancy, snow
 * zone, slab type or elevator capacity to a value and fall back to a default when the key is
 * unknown. WallWeight and BeamMinDepth compute values from their inputs and the density tables.
 * Nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Code-derived values and their clause references.
/// Pure logic (no COM).
/// </summary>
public class CodeValue
{
    /// <summary>
    /// A numeric value paired with its reference text; the two fields stay mutable after
    /// construction.
    /// </summary>
    public double Value;
    public string Ref;
    public CodeValue(double v, string r) { Value = v; Ref = r; }
}

public static class Codes
{
    /// <summary>
    /// Standard gravity, used to turn kilograms into newtons; WallWeight multiplies by it and
    /// divides by 1000 to get kN.
    /// </summary>
    public const double G = 9.80665;

    // Elevators --------------------------------------------------------------
    public const double ElevatorImpactFactor = 2.0;
    public const string ElevatorImpactRef = "مبحث ۶ بند ۶-۵-۶-۱ (بار ضربه‌ای آسانسور: افزایش ۱۰۰٪ بار زنده)";

    // Uniform-load references --------------------------------------------------
    public const string BalconyRef = "مبحث ۶ جدول ۶-۵-۱ ردیف ۳-۶ (بالکن: ۱٫۵ برابر اتاق مجاور، حداکثر ۵)";
    public const string SnowRef = "مبحث ۶ رابطهٔ ۶-۷-۱ (Pr = Is·Cn·Ch·Cs·Ps) و بند ۶-۷-۳";

    // Wall weight --------------------------------------------------------------
    public const double MortarCement = 2100.0;
    public const double PlasterGypsum = 1300.0;
    public const string DensityRef = "مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات)";

    /// <summary>
    /// Very-small-capacity parking dimensions, مبحث ۴ ویرایش ۱۳۹۶ بند ۴-۵-۱۰-۲, exact values.
    /// </summary>
    public const double StallW = 2.5, StallL = 5.0;
    public const double AisleMedium = 5.0, AisleSmall = 3.0;
    public const double ClearTwoCars = 4.5, ClearPerCar = 2.5;
    public const double ClearHeightSmall = 2.2, ClearHeightMedium = 2.4;
    public const string ParkingRef = "مبحث ۴ ویرایش ۱۳۹۶ بند ۴-۵-۱۰-۲";

    // Beam depths --------------------------------------------------------------
    public const string BeamDepthRef = "مبحث ۹ جدول ۹-۱۱-۱ و بند ۹-۱۱-۲-۶-۲";

    // Column grid and cantilevers ----------------------------------------------
    public const double MinColumnSpacing = 2.0;
    public const double CantileverMax = 2.0;
    public const string CantileverRef = "۲۸۰۰ ویرایش ۵ بند ۱-۶-۳ (طره‌ی بزرگ‌تر از ۲ متر) و ۳-۹-۵-۲ پ";

    /// <summary>
    /// Matching is exact and case-sensitive, so null or any other string falls to the residential
    /// default of 2.0.
    /// </summary>
    public static CodeValue LiveFor(string occupancy)
    {
        switch (occupancy)
        {
            case "office":     return new CodeValue(2.5, "مبحث ۶ جدول ۶-۵-۱ ردیف ۷-۱ (دفتر کار معمولی)");
            case "medical":    return new CodeValue(3.0, "مبحث ۶ جدول ۶-۵-۱ ردیف ۱۰-۲ (اتاق عمل، آزمایشگاه) — اتاق بیمار ۲٫۰ در ردیف ۱۰-۱");
            case "retail":     return new CodeValue(3.5, "مبحث ۶ جدول ۶-۵-۱ ردیف ۵-۳ (فروشگاه کوچک — کف سایر طبقات)");
            case "retailGround": return new CodeValue(5.0, "مبحث ۶ جدول ۶-۵-۱ ردیف ۵-۲ (فروشگاه کوچک — طبقه همکف)");
            default:           return new CodeValue(2.0, "مبحث ۶ جدول ۶-۵-۱ ردیف ۴-۱ (مسکونی)");
        }
    }

    /// <summary>Live load may be reduced unless it is parking or exceeds 5 kN/m².</summary>
    public static bool Reducible(double live, bool parking) { return !parking && live <= 5.0; }

    /// <summary>
    /// These are single shared instances, so every caller reads the same objects.
    /// </summary>
    public static readonly CodeValue LiveStair = new CodeValue(5.0, "مبحث ۶ جدول ۶-۵-۱ ردیف ۳-۳ (راه‌پله و راهروی منتهی به خروج)");
    public static readonly CodeValue LiveParking = new CodeValue(3.0, "مبحث ۶ جدول ۶-۵-۱ ردیف ۱۱-۱ (خودروی سواری تا ۴۰ kN) — کاهش‌ناپذیر");
    public static readonly CodeValue LiveRoof = new CodeValue(1.5, "مبحث ۶ جدول ۶-۵-۱ ردیف ۱-۱ (بام معمولی)");
    public static readonly CodeValue RailingLive = new CodeValue(0.75, "مبحث ۶ بند ۶-۵-۷-۱ (نرده و جان‌پناه: ۰٫۷۵ kN/m در هر امتداد)");
    public static readonly CodeValue PartitionMin = new CodeValue(1.0, "مبحث ۶ بند ۶-۳-۳ و ۶-۵-۲-۲ (حداقل بار گستردهٔ تیغه)");
    public static readonly CodeValue HeavyWallLimit = new CodeValue(2.0, "مبحث ۶ بند ۶-۳-۳ (دیوارِ بیش از ۲ kN/m² در محلِ واقعی)");

    /// <summary>برآورد کنترلی بار مرده و زنده برای بازشوی آسانسور (زنده × ضریب ضربه).</summary>
    public static void ElevatorLoads(string capacity, double deadOverride, double liveOverride,
                                     out double dead, out double live, out string note)
    {
        // Defaults for the six-person case: dead 35 and a live base of 4.5 (the value of
        // ClearTwoCars), which is doubled below.
        double dd = 35.0, ll = ClearTwoCars;
        string name = "۶ نفره (۴۵۰ kg)";
        // Only the first character is tested, so "4", "۴" or "40" all pick the four-person row,
        // and null or empty input keeps the default.
        string c = (capacity ?? "").Trim();
        if (c.StartsWith("۴") || c.StartsWith("4")) { dd = 25; ll = 3.0; name = "۴ نفره (۳۰۰ kg)"; }
        else if (c.StartsWith("۸") || c.StartsWith("8")) { dd = 45; ll = 6.3; name = "۸ نفره (۶۳۰ kg)"; }
        // An override counts only when it is positive; zero or negative falls back to the
        // estimate, e.g. capacity "8" with no overrides gives dead 45 and live 6.3 × 2 = 12.6.
        dead = deadOverride > 0 ? deadOverride : dd;
        live = liveOverride > 0 ? liveOverride : ll * ElevatorImpactFactor;
        // Either positive override switches to the user-input note, even if the other value is
        // still estimated.
        note = (deadOverride > 0 || liveOverride > 0)
            ? "بار محوری آسانسور (ورودی کاربر)"
            : "برآورد آسانسور " + name + " (مرده + زنده×۲ ضربه — " + ElevatorImpactRef + ")";
    }

    /// <summary>بالکن: ۱٫۵ برابر اتاق مجاور، حداکثر ۵.</summary>
    public static double BalconyLive(double room) { return Math.Min(5.0, 1.5 * room); }

    /// <summary>ps از جدول ۶-۷-۱.</summary>
    public static double SnowPs(int zone)
    {
        switch (zone)
        {
            case 1: return 0.25;
            case 2: return 0.5;
            case 3: return 1.0;
            case 4: return 1.5;
            case 5: return 2.0;
            case 6: return 3.0;
            // Any zone outside 1 to 6, negatives included, yields no snow load.
            default: return 0.0;   // zone 0: no snow
        }
    }
    /// <summary>ro مبحث ۶ بند ۶-۷-۳.</summary>
    public static double RainOnSnow(int zone) { return (zone == 2 || zone == 3) ? 0.25 : 0.0; }

    /// <summary>Wall weight per square metre of wall face, kN/m²
    /// (مبحث۶ پ۶-۲, rule 70% unit + 30% mortar).</summary>
    public static double WallWeight(double thickness, string material, double plasterEachSideCm,
                                    double stoneCm, double stoneMortarCm, string stone)
    {
        double dens;
        // An unknown or null material falls back to the gypsum plaster density of 1300.
        if (!Density.TryGetValue(material ?? "", out dens)) dens = PlasterGypsum;
        // Thickness times density gives kg per square metre of wall face. For example, 0.2 m of
        // 1100 block gives 0.2 × (770 + 630) = 280.
        double masonry = thickness * (0.7 * dens + MortarCement * 0.3);   // units + mortar
        // Plaster is counted on both faces: 2 cm a side adds 2 × 0.02 × 1300 = 52.
        double plaster = 2.0 * plasterEachSideCm / 100.0 * PlasterGypsum;
        double st;
        if (!Stone.TryGetValue(stone ?? "", out st)) st = 2500.0;
        // A zero stone thickness gives no stone weight, whatever stone name is passed.
        double facade = (stoneCm / 100.0) * st + (stoneMortarCm / 100.0) * MortarCement;
        // Continuing the example with no stone, (280 + 52) × 9.80665 / 1000 ≈ 3.26 kN/m².
        return (masonry + plaster + facade) * G / 1000.0;
    }

    public static readonly Dictionary<string, double> Density = new Dictionary<string, double>{
        {"آجر فشاری (توپر رسی)", 1700}, {"آجر سفال (سوراخ‌دار رسی)", 1300}, {"بلوک سیمانی", 1100},
        {"آجر ماسه‌آهکی توپر", 1800}, {"آجر ماسه‌آهکی متخلخل", 1450}, {"بتن سبک هوادار (گازی)", 600}};
    public static readonly Dictionary<string, double> Stone = new Dictionary<string, double>{
        {"تراورتن", 2500}, {"گرانیت", 2800}, {"مرمر", 2700}, {"سنگ آهک سخت", 2700}};

    /// <summary>Minimum beam depth from the table 9-11-1 span ratios times the 0.4+fy/700
    /// factor (fy = 420 → factor 1). `continuousEnds` = number of continuous ends.</summary>
    public static double BeamMinDepth(double span, int continuousEnds, bool cantilever, double fy)
    {
        // The cantilever flag wins over continuousEnds, and a negative count uses the simply
        // supported ratio of 16.
        double ratio = cantilever ? 8.0 :
            (continuousEnds >= 2 ? 21.0 : continuousEnds == 1 ? 18.5 : 16.0);
        // Within 1 MPa of 420 the factor is set to exactly 1. Otherwise fy 400 gives 0.4 + 400/700
        // ≈ 0.971, so a 6 m span with one continuous end needs 6 / 18.5 × 0.971 ≈ 0.315.
        double factor = Math.Abs(fy - 420.0) < 1.0 ? 1.0 : (0.4 + fy / 700.0);   // fy is MPa in the model
        return span / ratio * factor;
    }

    /// <summary>Max span for the given slab type.</summary>
    public static double MaxSpan(string slab)
    {
        // Null or an unrecognized slab name gets the 7.0 default.
        switch (slab)
        {
            case "joistDouble": return 8.0;
            case "waffle1Way":  return 9.0;
            case "waffle":      return 10.0;
            case "solid":       return 8.0;
            default:            return 7.0;
        }
    }
}
