/*
 * Turns form input into seismic design values for a steel building in either of two code editions.
 * FromForm reads labels and numbers from a ControlContext and parses them into a
 * SteelSeismicParams. Calculate takes those params with the building height and story count. It
 * looks up per-system factors in the static _specs table and derives an empirical period for each
 * direction. Edition 4 then builds from the zone acceleration and ResponseFactorV4, and any other
 * edition uses site factors interpolated from Ss and S1. Both branches fill the same result
 * object, including a sampled spectrum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

public static class SteelStandard2800
{
    /// <summary>
    /// Long-period transition (seconds) used by the edition-5 spectrum and copied into every
    /// result.
    /// </summary>
    public const double TL = 6.0;

    /// <summary>
    /// Throws KeyNotFoundException for a key missing from _specs, but all nine enum values have
    /// entries.
    /// </summary>
    public static SteelSystemSpec GetSpec(SteelLateralSystem sys) => _specs[sys];

    /// <summary>
    /// Tries an exact case-insensitive match on each PersianName first, then keyword tests in a
    /// fixed order; blank or unrecognised labels give SMF.
    /// </summary>
    public static SteelLateralSystem ParseSystem(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return SteelLateralSystem.SMF;
        string lbl = label.Trim();
        
        foreach (var kv in _specs)
            if (string.Equals(kv.Value.PersianName, lbl, StringComparison.OrdinalIgnoreCase))
                return kv.Key;

        // Latin tokens are tested on the invariant upper-case copy so case does not matter, while
        // Persian tests use the trimmed label.
        string u = lbl.ToUpperInvariant();
        if (lbl.Contains("دوگانه"))
        {
            if (lbl.Contains("واگرا") || u.Contains("EBF")) return SteelLateralSystem.Dual_SMF_EBF;
        }
        if (lbl.Contains("دوگانه") || u.Contains("DUAL") && u.Contains("SCBF")) return SteelLateralSystem.Dual_SMF_SCBF;
        if (lbl.Contains("کمانش") || u.Contains("BRBF")) return SteelLateralSystem.BRBF;
        if (lbl.Contains("واگرا") || u.Contains("EBF")) return SteelLateralSystem.EBF;
        // This test precedes the OCBF test because "SCBF" also contains "CBF"; swapped, every SCBF
        // label would become OCBF.
        if (lbl.Contains("همگرا") && lbl.Contains("ویژه") || u.Contains("SCBF")) return SteelLateralSystem.SCBF;
        if (lbl.Contains("همگرا") || u.Contains("OCBF") || u.Contains("CBF")) return SteelLateralSystem.OCBF;
        if (lbl.Contains("متوسط") || u.Contains("IMF")) return SteelLateralSystem.IMF;
        if (lbl.Contains("معمولی") || u.Contains("OMF")) return SteelLateralSystem.OMF;
        return SteelLateralSystem.SMF;
    }

    /// <summary>
    /// Defaults: blank group gives 3, blank site class 3, blank zone 1, non-positive Ss or S1
    /// becomes 1.0 or 0.4; Ie and DesignA are derived from the parsed group and zone.
    /// </summary>
    public static SteelSeismicParams FromForm(ControlContext ctx)
    {
        int ed = ctx.Code2800Edition;
        int grp = ParseImportanceGroup(ctx.GetText("ImportanceGroup", ""));
        int sc = ParseSiteClass(ctx.GetText("SiteClass", ""));
        int zone = ParseHazardZone(ctx.GetText("HazardZone", ""));
        double ss = ctx.GetNumber("Ss", 1.0); if (ss <= 0) ss = 1.0;
        double s1 = ctx.GetNumber("S1", 0.4); if (s1 <= 0) s1 = 0.4;

        return new SteelSeismicParams
        {
            Edition = ed, ImportanceGroup = grp, Ie = ImportanceFactorOf(grp),
            Ss = ss, S1 = s1, SiteClass = sc, HazardZone = zone, DesignA = DesignAOfZone(zone),
            IrregularBuilding = ctx.GetBool("IrregularBuilding", true),
            SystemX = ParseSystem(ctx.GetText("LateralSystemX", "")),
            SystemY = ParseSystem(ctx.GetText("LateralSystemY", "")),
            HasInfillX = ctx.GetBool("HasInfillX", false),
            HasInfillY = ctx.GetBool("HasInfillY", false)
        };
    }

    public static SteelSeismicResult Calculate(SteelSeismicParams p, double heightM, int storyCount)
    {
        var sX = GetSpec(p.SystemX); var sY = GetSpec(p.SystemY);
        // Only an exact 4 selects edition 4; any other value is computed as edition 5.
        int ed = p.Edition == 4 ? 4 : 5;
        var r = new SteelSeismicResult { Edition = ed, RuX = sX.Ru(ed), RuY = sY.Ru(ed), Omega0X = sX.Omega0(ed), Omega0Y = sY.Omega0(ed), CdX = sX.Cd(ed), CdY = sY.Cd(ed), TL = TL };

        r.TaX = EmpiricalPeriod(p.SystemX, heightM, p.HasInfillX, ed);
        r.TaY = EmpiricalPeriod(p.SystemY, heightM, p.HasInfillY, ed);
        r.KX = KExponent(r.TaX); r.KY = KExponent(r.TaY);

        // Edition 4: with A=0.35, Ie=1, Ru=7.5, site class 3, T=0.5 the factor is 2.75, so
        // C=0.35·2.75/7.5≈0.128, above the floor 0.042.
        if (ed == 4)
        {
            r.SDS = 2.5 * p.DesignA; r.SD1 = p.DesignA;
            double cX = ResponseFactorV4(r.TaX, p.SiteClass, p.DesignA);
            double cY = ResponseFactorV4(r.TaY, p.SiteClass, p.DesignA);
            double floorX = 0.12 * p.DesignA * p.Ie;
            double floorY = 0.12 * p.DesignA * p.Ie;
            
            r.CX = Math.Max(p.DesignA * cX * p.Ie / r.RuX, floorX);
            r.CY = Math.Max(p.DesignA * cY * p.Ie / r.RuY, floorY);
            // Drift coefficients repeat the strength formula without the minimum floor.
            r.CDriftX = p.DesignA * cX * p.Ie / r.RuX;
            r.CDriftY = p.DesignA * cY * p.Ie / r.RuY;
            r.EvFactor = p.HazardZone == 1 ? 0.6 * p.DesignA * p.Ie : 0.0;
            // Rho is 1.2 only when there are at least three stories and the height is at least 10
            // m.
            r.RhoX = storyCount >= 3 && heightM >= 10.0 ? 1.2 : 1.0; r.RhoY = r.RhoX;
            BuildSpectrumV4(p.SiteClass, p.DesignA, out r.SpecT, out r.SpecSa);
        }
        else
        {
            // Site class is clamped to 1..5, so class 6 reads the same table rows as class 5.
            int scClamp = Math.Max(1, Math.Min(5, p.SiteClass));
            r.Fs = SiteFactorShort(scClamp, p.Ss); r.F1 = SiteFactorLong(scClamp, p.S1);
            r.SMS = r.Fs * p.Ss; r.SM1 = r.F1 * p.S1;
            r.SDS = 2.0 / 3.0 * r.SMS; r.SD1 = 2.0 / 3.0 * r.SM1;
            // The 0.5 fallback avoids dividing by a near-zero SDS. Example: Ss=1.0, S1=0.4, class
            // 3 gives Fs=1.0, F1=1.5, SDS≈0.667, SD1=0.4, Ts=0.6, T0=0.12.
            r.Ts = r.SDS > 1e-6 ? r.SD1 / r.SDS : 0.5; r.T0 = 0.2 * r.Ts;

            double saX = DesignSpectrumV5(r.TaX, r.SDS, r.SD1, r.T0, r.Ts, TL);
            double saY = DesignSpectrumV5(r.TaY, r.SDS, r.SD1, r.T0, r.Ts, TL);
            
            double floor = Math.Max(0.044 * r.SDS * p.Ie, 0.01);
            // The extra S1 term applies only when S1≥0.6 and is computed per direction because Ru
            // differs.
            double floorS1 = p.S1 >= 0.6 ? Math.Max(floor, 0.5 * p.S1 / (r.RuX / p.Ie)) : floor;
            double floorS1Y = p.S1 >= 0.6 ? Math.Max(floor, 0.5 * p.S1 / (r.RuY / p.Ie)) : floor;

            // Continuing the example for SMF at 20 m: Ta≈0.791 lies between Ts and TL, so Sa≈0.506
            // and C≈0.506/6.5≈0.078, above the 0.029 floor.
            r.CX = Math.Max(saX / (r.RuX / p.Ie), floorS1);
            r.CY = Math.Max(saY / (r.RuY / p.Ie), floorS1Y);
            r.CDriftX = saX / (r.RuX / p.Ie);
            r.CDriftY = saY / (r.RuY / p.Ie);
            r.EvFactor = 0.2 * r.SDS;
            // Rho becomes 1.3 if either SDS≥0.5 or SD1≥0.2.
            r.RhoX = (r.SDS >= 0.5 || r.SD1 >= 0.2) ? 1.3 : 1.0; r.RhoY = r.RhoX;
            BuildSpectrumV5(r.SDS, r.SD1, r.T0, r.Ts, TL, out r.SpecT, out r.SpecSa);
        }
        return r;
    }

    /// <summary>
    /// A non-positive height is replaced by 3.2. In edition 4 infill scales moment frames by 0.8,
    /// and EBF shares the moment-frame coefficient without that factor. In edition 5 infill
    /// overrides the system choice.
    /// </summary>
    public static double EmpiricalPeriod(SteelLateralSystem sys, double H, bool hasInfill, int ed)
    {
        if (H <= 0) H = 3.2;
        if (ed == 4)
        {
            if (sys == SteelLateralSystem.SMF || sys == SteelLateralSystem.IMF || sys == SteelLateralSystem.OMF)
                return (hasInfill ? 0.8 : 1.0) * 0.08 * Math.Pow(H, 0.75);
            if (sys == SteelLateralSystem.EBF) return 0.08 * Math.Pow(H, 0.75);
            return 0.05 * Math.Pow(H, 0.75);
        }
        else
        {
            if (hasInfill) return 0.049 * Math.Pow(H, 0.75);
            if (sys == SteelLateralSystem.SMF || sys == SteelLateralSystem.IMF || sys == SteelLateralSystem.OMF)
                return 0.072 * Math.Pow(H, 0.8);
            if (sys == SteelLateralSystem.EBF || sys == SteelLateralSystem.BRBF || sys == SteelLateralSystem.Dual_SMF_EBF)
                return 0.073 * Math.Pow(H, 0.75);
            return 0.049 * Math.Pow(H, 0.75);
        }
    }

    /// <summary>
    /// Linear between 1.0 at 0.5 s and 2.0 at 2.5 s; for example T=1.0 gives 1.25.
    /// </summary>
    public static double KExponent(double T) { if (T <= 0.5) return 1.0; if (T >= 2.5) return 2.0; return 0.5 * T + 0.75; }
    /// <summary>
    /// Four segments: a ramp from 0.4·sds at T=0 up to sds at t0, a plateau to ts, then 1/T decay
    /// to tl and 1/T² beyond it. The Math.Max guards avoid division by zero.
    /// </summary>
    public static double DesignSpectrumV5(double T, double sds, double sd1, double t0, double ts, double tl)
    {
        if (T < t0) return sds * (0.4 + 0.6 * T / Math.Max(t0, 1e-6));
        if (T <= ts) return sds;
        if (T <= tl) return sd1 / Math.Max(T, 1e-6);
        return sd1 * tl / Math.Max(T * T, 1e-6);
    }

    private static void BuildSpectrumV5(double sds, double sd1, double t0, double ts, double tl, out double[] tsArr, out double[] saArr)
    {
        // Mixes the computed corner periods with fixed sample periods so the plotted curve passes
        // through each corner.
        var raw = new List<double>{0.0, t0, ts, ts + 0.1, 0.6, 0.8, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, tl, 8.0};
        var u = new SortedSet<double>();
        // Rounding to 4 decimals lets the SortedSet merge a corner that equals a fixed point
        // (ts=0.6 and 0.6) and returns the periods in ascending order.
        foreach (var v in raw) if (v >= 0) u.Add(Math.Round(v, 4));
        tsArr = new double[u.Count]; saArr = new double[u.Count];
        int i = 0; foreach (double T in u) { tsArr[i] = T; saArr[i] = DesignSpectrumV5(T, sds, sd1, t0, ts, tl); i++; }
    }

    /// <summary>
    /// Site classes 1, 2 and 4 have their own corners; any other class, including 3, uses the
    /// default row. Example: T=1.4, class 3, A=0.35 gives a base of 2.75·0.7/1.4=1.375, multiplied
    /// by 0.7/3.3·0.7+1≈1.148, so ≈1.58.
    /// </summary>
    private static double ResponseFactorV4(double T, int siteClass, double A)
    {
        double T0, T1, C, K;
        switch (siteClass)
        {
            case 1: T0 = 0.1; T1 = 0.4; C = 1.5; K = 1.0; break;
            case 2: T0 = 0.1; T1 = 0.5; C = 1.5; K = 1.0; break;
            case 4: T0 = 0.15; T1 = 1.0; C = (A >= 0.3) ? 1.75 : 2.25; K = (A >= 0.3) ? 1.2 : 1.3; break;
            default: T0 = 0.15; T1 = 0.7; C = 1.75; K = 1.1; break;
        }
        double csm;
        if (T < T0) csm = K + (C - K + 1.0) * (T / T0);
        else if (T <= T1) csm = C + 1.0;
        else csm = (C + 1.0) * Math.Pow(T1 / T, 1.0);

        double effort = 1.0;
        // Beyond T1 the multiplier rises linearly to 1.7 (A≥0.3) or 1.4 at 4 s and stays constant
        // after that.
        if (A >= 0.3 && T > T1) effort = (T < 4.0) ? (0.7 / (4.0 - T1)) * (T - T1) + 1.0 : 1.7;
        else if (A < 0.3 && T > T1) effort = (T < 4.0) ? (0.4 / (4.0 - T1)) * (T - T1) + 1.0 : 1.4;
        return csm * effort;
    }

    private static void BuildSpectrumV4(int siteClass, double A, out double[] tsArr, out double[] saArr)
    {
        double[] t = { 0, 0.1, 0.15, 0.4, 0.5, 0.7, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0 };
        // The fixed period array itself is handed back as tsArr, and each ordinate is A times the
        // response factor.
        tsArr = t; saArr = new double[t.Length];
        for (int i = 0; i < t.Length; i++) saArr[i] = A * ResponseFactorV4(t[i], siteClass, A);
    }

    /// <summary>
    /// Ss outside 0.25..1.25 takes the end value. Example: class 4 with Ss=0.6 gives
    /// 1.4+0.4·(1.2−1.4)=1.32.
    /// </summary>
    private static double SiteFactorShort(int sc, double ss)
    {
        double[] bp = { 0.25, 0.50, 0.75, 1.00, 1.25 }; double[] fs;
        switch (sc) {
            case 1: fs = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: fs = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: fs = new[] { 1.3, 1.2, 1.1, 1.0, 1.0 }; break;
            case 4: fs = new[] { 1.6, 1.4, 1.2, 1.1, 1.0 }; break;
            default: fs = new[] { 2.4, 1.7, 1.3, 1.1, 0.9 }; break;
        }
        return Interp(bp, fs, ss);
    }

    /// <summary>
    /// Same scheme over S1 from 0.1 to 0.5. Example: class 5 with S1=0.35 gives
    /// 2.8+0.5·(2.4−2.8)=2.6.
    /// </summary>
    private static double SiteFactorLong(int sc, double s1)
    {
        double[] bp = { 0.1, 0.2, 0.3, 0.4, 0.5 }; double[] f;
        switch (sc) {
            case 1: f = new[] { 0.8, 0.8, 0.8, 0.8, 0.8 }; break;
            case 2: f = new[] { 1.0, 1.0, 1.0, 1.0, 1.0 }; break;
            case 3: f = new[] { 1.5, 1.5, 1.5, 1.5, 1.5 }; break;
            case 4: f = new[] { 2.4, 2.2, 2.0, 1.9, 1.8 }; break;
            default: f = new[] { 4.2, 3.3, 2.8, 2.4, 2.2 }; break;
        }
        return Interp(bp, f, s1);
    }

    /// <summary>
    /// Expects ascending x of the same length as y and clamps outside the range; the final return
    /// is reached only if no segment matched, for example with NaN input.
    /// </summary>
    private static double Interp(double[] x, double[] y, double val)
    {
        if (val <= x[0]) return y[0];
        if (val >= x[x.Length - 1]) return y[y.Length - 1];
        for (int i = 0; i < x.Length - 1; i++)
            if (val >= x[i] && val <= x[i + 1]) return y[i] + (val - x[i]) / (x[i + 1] - x[i]) * (y[i + 1] - y[i]);
        return y[y.Length - 1];
    }

    /// <summary>
    /// Group 3 and any unknown group give 1.0.
    /// </summary>
    public static double ImportanceFactorOf(int grp) { switch (grp) { case 1: return 1.4; case 2: return 1.2; case 4: return 0.8; default: return 1.0; } }

    public static int ParseImportanceGroup(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        // Cutting at an em dash or an opening parenthesis drops trailing description text, so its
        // digits cannot be misread. A cut at position 0 is ignored.
        int cut = s.IndexOfAny(new[] { '—', '(' });
        if (cut > 0) s = s.Substring(0, cut);
        // Persian and ASCII digits are checked in the order 1, 2, 4; "2 (x)" becomes "2 " and
        // returns 2, and anything else is group 3.
        if (s.Contains("۱") || s.Contains("1")) return 1;
        if (s.Contains("۲") || s.Contains("2")) return 2;
        if (s.Contains("۴") || s.Contains("4")) return 4;
        return 3;
    }

    public static int ParseSiteClass(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 3;
        string s = label.Trim();
        int cut = s.IndexOf('—');
        if (cut > 0) s = s.Substring(0, cut).Trim();
        // Roman numerals are compared exactly and case-sensitively after the em-dash cut, so "IV —
        // x" gives 4. Otherwise an integer from 1 to 6 is accepted, and everything else falls back
        // to 3.
        if (s == "VI") return 6; if (s == "IV") return 4; if (s == "V") return 5;
        if (s == "III") return 3; if (s == "II") return 2; if (s == "I") return 1;
        if (!int.TryParse(s, out int sc) || sc < 1 || sc > 6) return 3;
        return sc;
    }

    public static int ParseHazardZone(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 1;
        // The zone-1 phrase contains the zone-2 phrase, so it must be tested first. Unmatched
        // labels also give zone 1.
        if (label.Contains("خیلی زیاد") || label.Contains("0.35")) return 1;
        if (label.Contains("زیاد") || label.Contains("0.30")) return 2;
        if (label.Contains("متوسط") || label.Contains("0.25")) return 3;
        if (label.Contains("کم") || label.Contains("0.20")) return 4;
        return 1;
    }

    /// <summary>
    /// Zone 4 and any unrecognised zone map to 0.20.
    /// </summary>
    public static double DesignAOfZone(int zone) { switch (zone) { case 1: return 0.35; case 2: return 0.30; case 3: return 0.25; default: return 0.20; } }

    /// <summary>
    /// Per-system factors for both editions plus behaviour flags. PersianName is also the exact
    /// label ParseSystem matches first.
    /// </summary>
    private static readonly Dictionary<SteelLateralSystem, SteelSystemSpec> _specs = new Dictionary<SteelLateralSystem, SteelSystemSpec>
    {
        { SteelLateralSystem.SMF, new SteelSystemSpec { Type = SteelLateralSystem.SMF, PersianName = "قاب خمشی فولادی ویژه", RuV5 = 6.5, Omega0V5 = 3.0, CdV5 = 5.5, RuV4 = 7.5, Omega0V4 = 3.0, CdV4 = 5.5, IsMomentResisting = true } },
        { SteelLateralSystem.IMF, new SteelSystemSpec { Type = SteelLateralSystem.IMF, PersianName = "قاب خمشی فولادی متوسط", RuV5 = 4.5, Omega0V5 = 3.0, CdV5 = 4.5, RuV4 = 5.0, Omega0V4 = 3.0, CdV4 = 4.0, IsMomentResisting = true } },
        { SteelLateralSystem.OMF, new SteelSystemSpec { Type = SteelLateralSystem.OMF, PersianName = "قاب خمشی فولادی معمولی", RuV5 = 3.5, Omega0V5 = 3.0, CdV5 = 3.0, RuV4 = 3.5, Omega0V4 = 3.0, CdV4 = 3.0, IsMomentResisting = true } },
        { SteelLateralSystem.SCBF, new SteelSystemSpec { Type = SteelLateralSystem.SCBF, PersianName = "مهاربند همگرا ویژه (SCBF)", RuV5 = 6.0, Omega0V5 = 2.0, CdV5 = 5.0, RuV4 = 5.5, Omega0V4 = 2.0, CdV4 = 5.0, HasBracing = true, IsScbfOrOcbf = true } },
        { SteelLateralSystem.OCBF, new SteelSystemSpec { Type = SteelLateralSystem.OCBF, PersianName = "مهاربند همگرا معمولی (CBF)", RuV5 = 3.5, Omega0V5 = 2.0, CdV5 = 3.5, RuV4 = 3.5, Omega0V4 = 2.0, CdV4 = 3.5, HasBracing = true, IsScbfOrOcbf = true } },
        { SteelLateralSystem.EBF, new SteelSystemSpec { Type = SteelLateralSystem.EBF, PersianName = "مهاربند واگرا (EBF)", RuV5 = 6.5, Omega0V5 = 2.0, CdV5 = 4.0, RuV4 = 7.0, Omega0V4 = 2.0, CdV4 = 4.0, HasBracing = true, IsEbf = true } },
        { SteelLateralSystem.BRBF, new SteelSystemSpec { Type = SteelLateralSystem.BRBF, PersianName = "مهاربند کمانش\u200Cناپذیر (BRBF)", RuV5 = 6.5, Omega0V5 = 2.5, CdV5 = 5.0, RuV4 = 7.0, Omega0V4 = 2.5, CdV4 = 5.0, HasBracing = true } },
        { SteelLateralSystem.Dual_SMF_SCBF, new SteelSystemSpec { Type = SteelLateralSystem.Dual_SMF_SCBF, PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه", RuV5 = 7.0, Omega0V5 = 2.5, CdV5 = 5.5, RuV4 = 7.0, Omega0V4 = 2.5, CdV4 = 5.5, IsMomentResisting = true, HasBracing = true, IsDual = true, IsScbfOrOcbf = true } },
        { SteelLateralSystem.Dual_SMF_EBF, new SteelSystemSpec { Type = SteelLateralSystem.Dual_SMF_EBF, PersianName = "دوگانه: قاب خمشی فولادی ویژه + بادبند واگرا", RuV5 = 7.5, Omega0V5 = 2.5, CdV5 = 4.0, RuV4 = 7.5, Omega0V4 = 2.5, CdV4 = 4.0, IsMomentResisting = true, HasBracing = true, IsDual = true, IsEbf = true } }
    };
}

public enum SteelLateralSystem
{
    SMF = 0,
    IMF = 1,
    OMF = 2,
    SCBF = 3,
    OCBF = 4,
    EBF = 5,
    BRBF = 6,
    Dual_SMF_SCBF = 7,
    Dual_SMF_EBF = 8
}
