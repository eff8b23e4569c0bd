using System;
using System.Collections.Generic;
using System.Globalization;

// مقیاس‌سازی برش پایهٔ لرزه‌ای در ویرایش چهارم استاندارد ۲۸۰۰ — بند ۶-۴-۹.
//
//   سازهٔ منظم                       → 0.85
//   سازهٔ نامنظم یا TIR > 1.2        → 0.90
//   TIR > 1.4 (پیچشیِ شدید)          → 1.00
//   طبقهٔ نرم                        → 0.90
//   طبقهٔ خیلی نرم                   → 1.00
//
// ضریب C = بیشینهٔ موارد بالا.
// ضریب نهایی = Max(C × V / Vd0 , 1.0).
public static class Ed4Scaling
{
    public const double Regular = 0.85;
    public const double Irregular = 0.90;
    public const double Full = 1.00;

    // آستانه‌های TIR در ویرایش چهارم: > 1.2 نامنظم ← 0.9 ، > 1.4 پیچشیِ شدید ← 1.0
    public const double TirModerate = 1.20;
    public const double TirSevere = 1.40;

    // ضریب پیچش در ویرایش چهارم.
    public static double OfTorsion(double tir)
    {
        // Unmeasured torsion (NaN) counts as regular, so it never raises C.
        if (double.IsNaN(tir)) return Regular;
        // Both thresholds are strict: TIR of exactly 1.4 gives 0.90, and exactly 1.2 gives 0.85.
        if (tir > TirSevere) return Full;
        if (tir > TirModerate) return Irregular;
        return Regular;
    }

    // ضریب طبقهٔ نرم: ۱ = طبقهٔ نرم، ۲ یا بیشتر = طبقهٔ خیلی نرم.
    public static double OfSoftStory(int level)
    {
        // A negative level, reported as not assessed, gives the regular 0.85.
        if (level >= 2) return Full;
        if (level == 1) return Irregular;
        return Regular;
    }

    // C = بیشینهٔ ضرایب فرم، پیچش و طبقهٔ نرم؛ why شرح آن برای گزارش است.
    public static double Coefficient(bool irregularFlag, double tir, int softLevel, out string why)
    {
        // Invariant culture keeps the TIR decimal point the same on every machine locale.
        var inv = CultureInfo.InvariantCulture;
        double f = irregularFlag ? Irregular : Regular;
        double ft = OfTorsion(tir);
        double fs = OfSoftStory(softLevel);
        // Example: regular form, TIR 1.3 and soft level 0 give max(0.85, 0.90, 0.85) = 0.90.
        double c = Math.Max(f, Math.Max(ft, fs));

        var parts = new List<string>();
        parts.Add(irregularFlag
            ? "فرم: «ساختمان نامنظم است» ← ۹۰٪"
            : "فرم: منظم ← ۸۵٪");
        // This text repeats the OfTorsion thresholds, so change both together.
        parts.Add(double.IsNaN(tir) ? "پیچش سنجیده نشد" : string.Format(inv,
            "TIR = {0:0.000}{1}", tir,
            tir > TirSevere ? " > ۱٫۴ (پیچشیِ شدید) ← ۱۰۰٪"
            : tir > TirModerate ? " > ۱٫۲ (نامنظمِ پیچشی) ← ۹۰٪"
            : " ≤ ۱٫۲"));
        parts.Add(softLevel < 0 ? "نرمی سنجیده نشد"
            : softLevel >= 2 ? "طبقهٔ خیلی نرم ← ۱۰۰٪"
            : softLevel == 1 ? "طبقهٔ نرم ← ۹۰٪"
            : "نرمی ندارد");
        parts.Add("«طبقهٔ خیلی ضعیف» سنجیده نمی‌شود");
        why = string.Join("؛ ", parts);
        return c;
    }

    // ضریب نهایی مقیاس: Max(C×V/Vd0, 1.0)
    public static double Factor(double c, double v, double vd0)
    {
        // For finite inputs the result is at least 1.0. Example: C=0.9, V=1000, Vd0=1200 gives
        // 0.75, raised to 1.0; with Vd0=800 it gives 1.125.
        return Math.Max(1.0, c * v / vd0);
    }
}
