/*
 * Finds the model's own seismic loads. Static quake patterns are sorted by direction, eccentricity
 * sign and drift, using the auto-seismic table or, without a row, the pattern name.
 * Response-spectrum cases are sorted by their applied acceleration direction and eccentricity
 * ratio. For each slot, the first match in the model's order is chosen, and missing main slots are
 * noted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// حالت‌های زلزلهٔ خودِ مدل: الگوهای استاتیکی (X/Y، با خروج‌ازمرکزِ + و −، و الگوی دریفت) از جدولِ الگوهای زلزلهٔ
/// خودکار و نوعِ الگو، و حالت‌های طیفی از امتدادِ شتابِ اعمال‌شده (U1 → X، U2 → Y). نامی که «DRIFT» دارد دریفت است.
/// </summary>
public class SeismicCases
{
    public const string AutoSeismicTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";
    public const string SpectrumTable = "Load Case Definitions - Response Spectrum";

    // استاتیکی: بی خروج‌ازمرکز، با خروج‌ازمرکزِ مثبت و منفی، و دریفت
    public string EX, EY, EXP, EXN, EYP, EYN, EXD, EYD;
    // طیفی: اصلی، دریفت، و با خروج‌ازمرکز
    public string SPX, SPY, SPXD, SPYD, SPXE, SPYE;

    public List<string> SpectralX = new List<string>();
    public List<string> SpectralY = new List<string>();
    public List<string> EccSpectralX = new List<string>();
    public List<string> EccSpectralY = new List<string>();
    /// <summary>
    /// All eccentric static patterns per direction, drift ones included.
    /// </summary>
    public List<string> EccPatternsX = new List<string>();
    public List<string> EccPatternsY = new List<string>();

    /// <summary>برچسب‌هایی (EX، EY، SPX، SPY) که در مدل پیدا نشد.</summary>
    public List<string> Missing = new List<string>();
    public List<string> Notes = new List<string>();

    private class Pattern { public string Name; public bool X, Y, Ecc, Plus, Minus, Drift; }

    public static SeismicCases Detect(ControlContext ctx, cSapModel sap)
    {
        var sc = new SeismicCases();
        var patterns = Patterns(sap);
        // Main slots exclude drift patterns, which fill only EXD and EYD.
        Func<Pattern, bool> main = p => !p.Drift;
        sc.EX = Pick(patterns.Where(p => p.X && !p.Ecc && main(p)));
        sc.EXP = Pick(patterns.Where(p => p.X && p.Plus && main(p)));
        sc.EXN = Pick(patterns.Where(p => p.X && p.Minus && main(p)));
        sc.EY = Pick(patterns.Where(p => p.Y && !p.Ecc && main(p)));
        sc.EYP = Pick(patterns.Where(p => p.Y && p.Plus && main(p)));
        sc.EYN = Pick(patterns.Where(p => p.Y && p.Minus && main(p)));
        // دریفت: ترجیحاً بی خروج‌ازمرکز
        sc.EXD = Pick(patterns.Where(p => p.X && p.Drift).OrderBy(p => p.Ecc));
        sc.EYD = Pick(patterns.Where(p => p.Y && p.Drift).OrderBy(p => p.Ecc));
        sc.EccPatternsX = patterns.Where(p => p.X && p.Ecc).Select(p => p.Name).ToList();
        sc.EccPatternsY = patterns.Where(p => p.Y && p.Ecc).Select(p => p.Name).ToList();

        var ecc = SpectrumEcc(sap);
        int n = 0; string[] names = null;
        // Only response-spectrum cases are listed; a null name list is treated as empty.
        sap.LoadCases.GetNameList(ref n, ref names, eLoadCaseType.ResponseSpectrum);
        foreach (var c in names ?? new string[0])
        {
            int nl = 0; string[] ln = null, fn = null, cs = null; double[] sf = null, ang = null;
            if (sap.LoadCases.ResponseSpectrum.GetLoads(c, ref nl, ref ln, ref fn, ref sf, ref cs, ref ang) != 0) continue;
            bool x = false, y = false;
            for (int i = 0; i < nl; i++)
            {
                string d = (ln[i] ?? "").Trim().ToUpperInvariant();
                if (d == "U1" || d == "UX") x = true;
                if (d == "U2" || d == "UY") y = true;
            }
            // A case applying both U1 and U2 is given one direction by name. Only a name that
            // reads as Y gives Y; an ambiguous name falls to X.
            if (x && y) { x = NameDir(c) != "Y"; y = !x; }
            double e;
            // Eccentricity counts only above 1e-9; a case missing from the table has none.
            bool hasEcc = ecc.TryGetValue(c, out e) && e > 1e-9;
            if (x) { sc.SpectralX.Add(c); if (hasEcc) sc.EccSpectralX.Add(c); }
            if (y) { sc.SpectralY.Add(c); if (hasEcc) sc.EccSpectralY.Add(c); }
        }
        // Non-eccentric cases sort first, so the main spectral slot prefers a case without
        // eccentricity.
        sc.SPX = Pick(sc.SpectralX.Where(c => !IsDrift(c)).OrderBy(c => sc.EccSpectralX.Contains(c)));
        sc.SPY = Pick(sc.SpectralY.Where(c => !IsDrift(c)).OrderBy(c => sc.EccSpectralY.Contains(c)));
        sc.SPXD = Pick(sc.SpectralX.Where(IsDrift));
        sc.SPYD = Pick(sc.SpectralY.Where(IsDrift));
        // The eccentric slot skips drift cases and whichever case already filled SPX.
        sc.SPXE = Pick(sc.EccSpectralX.Where(c => !IsDrift(c) && c != sc.SPX));
        sc.SPYE = Pick(sc.EccSpectralY.Where(c => !IsDrift(c) && c != sc.SPY));

        // Only EX, EY, SPX and SPY are reported as missing; eccentric and drift slots may stay
        // empty silently.
        foreach (var m in new[] { Tuple.Create("EX", sc.EX), Tuple.Create("EY", sc.EY), Tuple.Create("SPX", sc.SPX), Tuple.Create("SPY", sc.SPY) })
            if (string.IsNullOrEmpty(m.Item2))
            {
                sc.Missing.Add(m.Item1);
                sc.Notes.Add("⚠ حالتِ زلزلهٔ " + m.Item1 + " در مدل پیدا نشد.");
            }
        if (ctx != null) ctx.Log("حالت‌های زلزله: " + sc.Describe());
        return sc;
    }

    public string Describe()
    {
        Func<string, string> v = s => string.IsNullOrEmpty(s) ? "—" : s;
        return "EX=" + v(EX) + "، EY=" + v(EY) + "، EXP/EXN=" + v(EXP) + "/" + v(EXN) + "، EYP/EYN=" + v(EYP) + "/" + v(EYN)
             + "، SPX=" + v(SPX) + "، SPY=" + v(SPY) + "، دریفت: " + v(EXD) + "/" + v(EYD) + "/" + v(SPXD) + "/" + v(SPYD);
    }

    private static string Pick(IEnumerable<string> names) { return names.FirstOrDefault(); }
    /// <summary>
    /// Returns the first name in the given order, or null when there is none.
    /// </summary>
    private static string Pick(IEnumerable<Pattern> ps) { return ps.Select(p => p.Name).FirstOrDefault(); }

    private static bool IsDrift(string name) { return (name ?? "").IndexOf("DRIFT", StringComparison.OrdinalIgnoreCase) >= 0; }

    // امتداد از نام وقتی جدول چیزی نمی‌گوید: EX… یا …X
    private static string NameDir(string name)
    {
        string u = (name ?? "").ToUpperInvariant();
        bool x = u.Contains("X"), y = u.Contains("Y");
        // A name containing only X gives "X", only Y gives "Y"; one with both or neither gives "".
        // For example, "EXP" gives X.
        return x && !y ? "X" : y && !x ? "Y" : "";
    }

    private static List<Pattern> Patterns(cSapModel sap)
    {
        var list = new List<Pattern>();
        var auto = Rows(sap, AutoSeismicTable);
        int n = 0; string[] names = null;
        sap.LoadPatterns.GetNameList(ref n, ref names);
        foreach (var name in names ?? new string[0])
        {
            eLoadPatternType t = eLoadPatternType.Other;
            sap.LoadPatterns.GetLoadType(name, ref t);
            // Only Quake and QuakeDrift patterns are considered; a name containing DRIFT also
            // marks the pattern as drift.
            if (t != eLoadPatternType.Quake && t != eLoadPatternType.QuakeDrift) continue;
            var p = new Pattern { Name = name, Drift = t == eLoadPatternType.QuakeDrift || IsDrift(name) };
            var row = auto.FirstOrDefault(r => string.Equals(Get(r, "Name"), name, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                bool x = Yes(Get(row, "X Dir?")), xp = Yes(Get(row, "X Dir Plus Ecc?")), xn = Yes(Get(row, "X Dir Minus Ecc?"));
                bool y = Yes(Get(row, "Y Dir?")), yp = Yes(Get(row, "Y Dir Plus Ecc?")), yn = Yes(Get(row, "Y Dir Minus Ecc?"));
                // X wins when both direction groups are flagged, so a pattern is never both X and
                // Y.
                p.X = x || xp || xn; p.Y = !p.X && (y || yp || yn);
                p.Plus = p.X ? xp : yp; p.Minus = p.X ? xn : yn;
                // A pattern flagged for both the plain direction and a plus or minus eccentricity
                // is not treated as eccentric.
                p.Ecc = (p.Plus || p.Minus) && !(p.X ? x : y);
            }
            else
            {
                string d = NameDir(name);
                p.X = d == "X"; p.Y = d == "Y";
                // DRIFT is removed first, so "EXPDRIFT" still ends in P and reads as positive
                // eccentricity.
                string u = name.ToUpperInvariant().Replace("DRIFT", "");
                p.Plus = u.EndsWith("P") || u.EndsWith("+");
                p.Minus = u.EndsWith("N") || u.EndsWith("-");
                p.Ecc = p.Plus || p.Minus;
            }
            // Patterns whose direction cannot be found are dropped.
            if (p.X || p.Y) list.Add(p);
        }
        return list;
    }

    private static Dictionary<string, double> SpectrumEcc(cSapModel sap)
    {
        var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Rows(sap, SpectrumTable))
        {
            string name = Get(r, "Name"), e = Get(r, "EccenRatio");
            // Falls back to a second column name when the first is empty or absent.
            if (e == "") e = Get(r, "Eccentricity Ratio");
            double v;
            if (name != "" && double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                d[name] = Math.Max(v, d.ContainsKey(name) ? d[name] : 0);
        }
        return d;
    }

    private static bool Yes(string s) { s = (s ?? "").Trim(); return s.Equals("Yes", StringComparison.OrdinalIgnoreCase) || s == "1" || s.Equals("True", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// A missing field or a null cell both read as an empty string.
    /// </summary>
    private static string Get(Dictionary<string, string> row, string field) { string v; return row.TryGetValue(field, out v) ? v ?? "" : ""; }

    private static List<Dictionary<string, string>> Rows(cSapModel sap, string table)
    {
        var rows = new List<Dictionary<string, string>>();
        string[] keys = null, fields = null, data = null; int ver = 0, nr = 0;
        // A failed call or a null array gives an empty list, so callers simply find no rows.
        if (sap.DatabaseTables.GetTableForDisplayArray(table, ref keys, "", ref ver, ref fields, ref nr, ref data) != 0 || fields == null || data == null)
            return rows;
        int nf = fields.Length;
        // The data array is row-major with nf cells per row; reading stops early if the array is
        // shorter than nr full rows.
        for (int i = 0; i < nr && (i + 1) * nf <= data.Length; i++)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < nf; j++) r[fields[j]] = data[i * nf + j];
            rows.Add(r);
        }
        return rows;
    }
}
