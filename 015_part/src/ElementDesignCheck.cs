/*
 * Holds steel lateral-system data and the seismic rules for editions 3 and 4 that turn user text
 * and analysis results into design numbers. ResolveSystem maps a system name to Ru, Omega0, Cd and
 * flags. ParseImportanceGroup and ParseSiteClass turn free text into a group and a class number,
 * and ComputeSdc uses the site factors to derive SDS, SD1 and a category. AllowableDriftRatio,
 * InelasticDrift and SeparationJointMm give the drift limit and the amplified displacements;
 * DriftAnalyzer.EvaluateDrifts also calls InelasticDrift. SteelSectionDef and SteelMember carry
 * section and frame-member data, with a ranking score and geometry helpers.
 */
using System;
using System.Linq;

/// <summary>نتیجهٔ کشف نام سیستم فولادی.</summary>
public class SteelLateralSystemInfo
{
    public string Name { get; set; }
    public double Ru { get; set; }
    public double Omega0 { get; set; }
    /// <summary>ضریب تشدید تغییر مکان جانبی الاستیک Cd.</summary>
    public double Cd { get; set; }
    public bool IsPureMomentFrame { get; set; }   // فقط قاب خمشی (ρ)
    /// <summary>
    /// AllowableDriftRatio reads this flag to tighten the edition 3 limit.
    /// </summary>
    public bool IsIntermediateOrOrdinary { get; set; }
    public bool IsBraced { get; set; }
    public bool IsDual { get; set; }
}

/// <summary>
/// مرجع ضوابط استاندارد ۲۸۰۰ ایران — ویرایش ۳ و ویرایش ۴.
/// </summary>
public static class Standard2800Steel
{
    /// <summary>اصطلاح دقیق فولادی → Ru، Ω₀، Cd پایه.</summary>
    public static SteelLateralSystemInfo ResolveSystem(string name, int edition)
    {
        // A null name becomes empty, which falls through to the special moment frame default at
        // the end.
        string n = (name ?? "").Trim();
        bool ed4 = edition == 4;

        // Dual checks come first, because dual names also contain the eccentric or concentric
        // words tested below.
        if (n.Contains("دوگانه") && n.Contains("واگرا"))
            return new SteelLateralSystemInfo { Name = n, Ru = 7.5, Omega0 = 2.5, Cd = 4.0, IsBraced = true, IsDual = true };
        if (n.Contains("دوگانه") && (n.Contains("همگرا") || n.Contains("بادبند") || n.Contains("SCBF")))
            return new SteelLateralSystemInfo { Name = n, Ru = 7.0, Omega0 = 2.5, Cd = 5.5, IsBraced = true, IsDual = true };

        if (n.Contains("کمانش") || n.Contains("BRBF"))
            return new SteelLateralSystemInfo { Name = n, Ru = ed4 ? 7.0 : 6.5, Omega0 = 2.5, Cd = 5.0, IsBraced = true };
        if (n.Contains("واگرا") || n.Contains("EBF"))
            return new SteelLateralSystemInfo { Name = n, Ru = ed4 ? 7.0 : 6.5, Omega0 = 2.0, Cd = 4.0, IsBraced = true };
        // "SCBF" is tested before the "CBF" line because "CBF" is a substring of "SCBF".
        if (n.Contains("همگرا ویژه") || n.Contains("SCBF"))
            return new SteelLateralSystemInfo { Name = n, Ru = ed4 ? 5.5 : 6.0, Omega0 = 2.0, Cd = 5.0, IsBraced = true };
        if (n.Contains("همگرا معمولی") || n.Contains("CBF"))
            return new SteelLateralSystemInfo { Name = n, Ru = 3.5, Omega0 = 2.0, Cd = 3.5, IsBraced = true, IsIntermediateOrOrdinary = true };

        // Intermediate and ordinary moment frames are matched before the bare moment keyword,
        // which would otherwise catch them as special frames.
        if (n.Contains("خمشی") && n.Contains("متوسط"))
            return new SteelLateralSystemInfo { Name = n, Ru = ed4 ? 5.0 : 4.5, Omega0 = 3.0, Cd = ed4 ? 4.0 : 4.5,
                IsPureMomentFrame = true, IsIntermediateOrOrdinary = true };
        if (n.Contains("خمشی") && n.Contains("معمولی"))
            return new SteelLateralSystemInfo { Name = n, Ru = 3.5, Omega0 = 3.0, Cd = 3.0,
                IsPureMomentFrame = true, IsIntermediateOrOrdinary = true };
        if (n.Contains("خمشی"))
        {
            return new SteelLateralSystemInfo
            {
                Name = n,
                Ru = ed4 ? 7.5 : 6.5,
                Omega0 = 3.0,
                Cd = 5.5,
                IsPureMomentFrame = true
            };
        }

        // Any name matching no keyword gets special moment frame values. An empty name also gets a
        // default display name.
        return new SteelLateralSystemInfo
        {
            Name = string.IsNullOrEmpty(n) ? "قاب خمشی فولادی ویژه" : n,
            Ru = ed4 ? 7.5 : 6.5,
            Omega0 = 3.0,
            Cd = 5.5,
            IsPureMomentFrame = true
        };
    }

    public static int ParseImportanceGroup(string text, out double ie)
    {
        string t = (text ?? "").Trim();
        // Test order matters: "خیلی زیاد" contains "زیاد", so it must be caught by group 1 before
        // the group 2 test. Text that matches nothing gives group 3 with ie = 1.0.
        if (t.Contains("۱") || t.Contains("1.4") || t.Contains("خیلی زیاد")) { ie = 1.4; return 1; }
        if (t.Contains("۲") || t.Contains("1.2") || t.Contains("زیاد")) { ie = 1.2; return 2; }
        if (t.Contains("۴") || t.Contains("0.8") || t.Contains("کم")) { ie = 0.8; return 4; }
        ie = 1.0; return 3;
    }

    public static int ParseSiteClass(string text)
    {
        // The trailing space lets a numeral at the end of the text match the "numeral + space"
        // tests.
        string t = (text ?? "").Trim().ToUpperInvariant() + " ";
        // Longer numerals are tested first because shorter ones are prefixes or substrings of
        // them. For example, "TYPE III " also contains "II " and "I ", but returns 3 here.
        // Unmatched text gives class 3.
        if (t.StartsWith("VI") || t.Contains("VI ")) return 6;
        if (t.StartsWith("IV") || t.Contains("IV ")) return 4;
        if (t.StartsWith("III") || t.Contains("III ")) return 3;
        if (t.StartsWith("II") || t.Contains("II ")) return 2;
        if (t.StartsWith("V") || t.Contains("V ")) return 5;
        if (t.StartsWith("I") || t.Contains("I ")) return 1;
        return 3;
    }

    /// <summary>
    /// Class 6, and any number other than 1–5, uses the default row, which equals the class 3 row.
    /// </summary>
    public static double SiteFactorFs(int siteClass, double ss)
    {
        var sg = new[] { 0.25, 0.5, 0.75, 1.0, 1.25 };
        double[] vals;
        switch (siteClass)
        {
            case 1: vals = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: vals = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: vals = new[] { 1.2, 1.2, 1.1, 1.0, 1.0 }; break;
            case 4: vals = new[] { 1.6, 1.4, 1.2, 1.1, 1.0 }; break;
            case 5: vals = new[] { 2.5, 1.7, 1.2, 0.9, 0.9 }; break;
            default: vals = new[] { 1.2, 1.2, 1.1, 1.0, 1.0 }; break;
        }
        return Interp(sg, vals, ss);
    }

    public static double SiteFactorF1(int siteClass, double s1)
    {
        var sg = new[] { 0.1, 0.2, 0.3, 0.4, 0.5 };
        double[] vals;
        switch (siteClass)
        {
            case 1: vals = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: vals = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: vals = new[] { 1.7, 1.6, 1.5, 1.4, 1.3 }; break;
            case 4: vals = new[] { 2.4, 2.0, 1.8, 1.6, 1.5 }; break;
            case 5: vals = new[] { 3.5, 3.2, 2.8, 2.4, 2.4 }; break;
            default: vals = new[] { 1.7, 1.6, 1.5, 1.4, 1.3 }; break;
        }
        return Interp(sg, vals, s1);
    }

    /// <summary>
    /// Linear interpolation over ascending xs, clamped to the end values outside the range. For
    /// example, class 4 with ss = 0.6 lies between 0.5 (1.4) and 0.75 (1.2): t = 0.4, giving 1.32.
    /// </summary>
    private static double Interp(double[] xs, double[] ys, double x)
    {
        if (x <= xs[0]) return ys[0];
        if (x >= xs[xs.Length - 1]) return ys[ys.Length - 1];
        for (int i = 0; i < xs.Length - 1; i++)
        {
            if (x >= xs[i] && x <= xs[i + 1])
            {
                double t = (x - xs[i]) / (xs[i + 1] - xs[i]);
                return ys[i] + t * (ys[i + 1] - ys[i]);
            }
        }
        return ys[ys.Length - 1];
    }

    /// <summary>
    /// ردهٔ طراحی لرزه‌ای S.D.C.
    /// گروه ۱ یا IE·S1>۰٫۶ → SDC-3؛ گروه ۲ → SDC-2؛ IE·SDS>۰٫۷۵ یا IE·SD1>۰٫۴ → SDC-2.
    /// </summary>
    public static string ComputeSdc(int importanceGroup, double ie, double ss, double s1, int siteClass,
                                    out double sds, out double sd1)
    {
        double fs = SiteFactorFs(siteClass, ss);
        double f1 = SiteFactorF1(siteClass, s1);
        // For example, class 2 with ss = 1.2 gives fs = 1.0 and sds = 0.8. With group 3 and ie =
        // 1.0, 0.8 > 0.75 gives "SDC-2".
        sds = (2.0 / 3.0) * fs * ss;
        sd1 = (2.0 / 3.0) * f1 * s1;

        // Group 1 or a high ie·s1 is checked first and wins. Group 2 is then at least SDC-2
        // regardless of the spectral values.
        if (ie * s1 > 0.6 || importanceGroup == 1)
            return "SDC-3";
        if (importanceGroup == 2)
            return "SDC-2";
        if (ie * sds > 0.75 || ie * sd1 > 0.4)
            return "SDC-2";
        return "SDC-1";
    }

    public static double AllowableDriftRatio(int edition, int storyCount, int importanceGroup, SteelLateralSystemInfo sys, double rho)
    {
        // Edition 4 depends only on story count: more than five stories gives 0.02, otherwise
        // 0.025. The system and rho are ignored.
        if (edition == 4)
        {
            return storyCount > 5 ? 0.02 : 0.025;
        }

        double limit;
        switch (importanceGroup)
        {
            case 1: limit = 0.01; break;
            case 2: limit = 0.015; break;
            case 4: limit = 0.025; break;
            default: limit = 0.02; break;
        }
        // Intermediate and ordinary systems cap the group-based limit. For example, group 3 gives
        // min(0.02, 0.015) = 0.015. Group 1 is not changed.
        if (sys != null && sys.IsIntermediateOrOrdinary)
        {
            if (importanceGroup == 2) limit = Math.Min(limit, 0.0125);
            else if (importanceGroup == 3 || importanceGroup == 4) limit = Math.Min(limit, 0.015);
        }
        // For pure moment frames, rho above 1 divides the limit. For example, 0.015 / 1.2 =
        // 0.0125.
        if (sys != null && sys.IsPureMomentFrame && rho > 1.0)
            limit = limit / rho;
        return limit;
    }

    public static double InelasticDrift(double elasticDrift, double cd, double ie, int edition)
    {
        // Edition 4, or a non-positive ie, multiplies by Cd only. Otherwise the result is also
        // divided by ie, for example 0.004·5.5/1.2 ≈ 0.0183.
        if (edition == 4 || ie <= 0) return elasticDrift * cd;
        return elasticDrift * cd / ie;
    }

    public static double SeparationJointMm(double maxElasticRoofDispMm, double cd, double ie, double buildingHeightMm, int edition)
    {
        double inelastic = InelasticDrift(maxElasticRoofDispMm, cd, ie, edition);
        // The gap is the larger of the amplified roof displacement and 0.5% of building height.
        // For a 30000 mm building the minimum is 150 mm.
        double check2 = 0.005 * buildingHeightMm;
        return Math.Max(inelastic, check2);
    }
}

public class SteelSectionDef
{
    public string Name { get; set; }
    public SteelFamily Family { get; set; }
    public string Material { get; set; }
    public bool ExistsInModel { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public double Tf { get; set; }
    public double Tw { get; set; }
    public double Spacing { get; set; }
    public double Area { get; set; }
    public double I33 { get; set; }
    public double I22 { get; set; }
    public double Z33 { get; set; }

    /// <summary>
    /// Gives a role-dependent size measure; larger means a heavier section. Beams use I33, or
    /// Area·Depth² when I33 is not positive. Braces use area alone.
    /// </summary>
    public double Score(SteelRole role)
    {
        if (role == SteelRole.Beam)
            return I33 > 0 ? I33 : Area * Depth * Depth;
        if (role == SteelRole.Brace)
            return Area;
        // Columns and any other role add both inertias to a heavily weighted area.
        return I33 + I22 + Area * 10000.0;
    }
}

public class SteelMember
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public SteelRole Role { get; set; }
    public string Point1 { get; set; }
    public string Point2 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double Z1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double Z2 { get; set; }

    public double ZBottom { get { return Math.Min(Z1, Z2); } }
    public double ZTop { get { return Math.Max(Z1, Z2); } }
    /// <summary>
    /// Equal X and Y extents, including a vertical member with no plan extent, count as along X.
    /// </summary>
    public bool IsAlongX { get { return Math.Abs(X2 - X1) >= Math.Abs(Y2 - Y1); } }
}
