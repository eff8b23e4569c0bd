/*
 * Reads a template model's loading into lookups: load patterns with their type and self-weight
 * multiplier, each auto-seismic pattern's direction and eccentricity, load cases with the patterns
 * they apply, and response combinations with their terms. The steps must run in this order because
 * each uses earlier results. Case seismic flags need the quake directions, combination use counts
 * need the cases, roles need those counts and the mass multipliers, and combination kinds need the
 * roles. Live patterns in ultimate quake combinations are then re-roled by their factor, and each
 * override is recorded as a finding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ETABSv1;
using Etabs.Sdk;

/// <summary>الگوی بار و نقشی که از محتوای قالب برایش شناخته شد (dead، superDead، liveHalf، …).</summary>
public class PatternInfo
{
    public string Name;
    public eLoadPatternType Type;
    public string Role;
    public double SelfWeight;
    /// <summary>
    /// Counts combinations with a direct (non-combination) term whose case applies this pattern; a
    /// combination counts once however many such terms it has.
    /// </summary>
    public int ComboUses;        // combinations of the template that use its case
}

/// <summary>حالتِ بار: نوع، الگوهایش و برای طیف امتداد و برون‌محوری.</summary>
public class CaseInfo
{
    public string Name;
    public eLoadCaseType Type;
    public bool IsSpectral, IsSeismic;
    /// <summary>
    /// Only the first letter of the auto-seismic direction is kept, so "XP" and "XN" both become
    /// "X".
    /// </summary>
    public string Dir = "";      // X or Y for seismic cases
    public double Ecc;
    public List<Tuple<string, double>> Patterns = new List<Tuple<string, double>>();
}

/// <summary>ترکیبِ بارِ قالب: نوعِ شناخته‌شده و اجزا (نام، ضریب، ترکیب است؟).</summary>
public class ComboInfo
{
    public string Name;
    public string Kind;
    /// <summary>
    /// Each term is (case or combination name, scale factor, true when the name is a combination).
    /// </summary>
    public List<Tuple<string, double, bool>> Terms = new List<Tuple<string, double, bool>>();
}

/// <summary>
/// نقشِ هر الگوی بار از محتوای قالب شناخته می‌شود: از ضریبش در ترکیب‌های زلزله (۰٫۵ یا ۱ برای زنده)،
/// از منبعِ جرم (الگوی فقط‌جرم)، از تعریفِ زلزلهٔ استاتیکی و حالت‌ها؛ نوعِ الگو و نامش فقط پشتیبان‌اند.
/// </summary>
public class TemplateSemantics
{
    /// <summary>
    /// Keys compare case-insensitively, so names from the API and from tables match regardless of
    /// letter case.
    /// </summary>
    public Dictionary<string, PatternInfo> Patterns = new Dictionary<string, PatternInfo>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, CaseInfo> Cases = new Dictionary<string, CaseInfo>(StringComparer.OrdinalIgnoreCase);
    public List<ComboInfo> Combos = new List<ComboInfo>();
    /// <summary>Auto-seismic pattern → (X, XP, XN, Y, YP or YN; eccentricity ratio).</summary>
    public Dictionary<string, Tuple<string, double>> QuakeDir = new Dictionary<string, Tuple<string, double>>(StringComparer.OrdinalIgnoreCase);
    public List<string> Findings = new List<string>();

    /// <summary>
    /// These labels are both the Kind given to combinations and the key used to select the
    /// combinations whose live factors set live roles.
    /// </summary>
    public const string QuakeUp = "زلزلهٔ نهایی (1.2D+E)", QuakeDown = "زلزلهٔ نهایی (0.9D+E)";

    /// <summary>
    /// Role is compared exactly, and results are sorted by pattern name.
    /// </summary>
    public IEnumerable<PatternInfo> WithRole(string role) { return Patterns.Values.Where(p => p.Role == role).OrderBy(p => p.Name); }

    public static TemplateSemantics Read(cSapModel sap, IEtabs etabs, Action<string> log)
    {
        var s = new TemplateSemantics();
        int n = 0; string[] names = null;
        sap.LoadPatterns.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            eLoadPatternType t = eLoadPatternType.Other; double sw = 0;
            sap.LoadPatterns.GetLoadType(names[i], ref t);
            sap.LoadPatterns.GetSelfWTMultiplier(names[i], ref sw);
            s.Patterns[names[i]] = new PatternInfo { Name = names[i], Type = t, SelfWeight = sw };
        }
        // Auto-seismic directions.
        var q = TryTable(etabs, "Load Pattern Definitions - Auto Seismic - User Coefficient");
        for (int r = 0; q != null && r < q.RowCount; r++)
        {
            string nm = q.Get(r, "Name"); if (nm.Length == 0) continue;
            // Flags are tested in a fixed order and the first "Yes" wins; a row with no direction
            // flag set falls through to "Y".
            string dir = Yes(q.Get(r, "X Dir Plus Ecc?")) ? "XP" : Yes(q.Get(r, "X Dir Minus Ecc?")) ? "XN" : Yes(q.Get(r, "X Dir?")) ? "X"
                       : Yes(q.Get(r, "Y Dir Plus Ecc?")) ? "YP" : Yes(q.Get(r, "Y Dir Minus Ecc?")) ? "YN" : "Y";
            // A missing eccentricity ratio is stored as 0.
            s.QuakeDir[nm] = Tuple.Create(dir, q.GetNumber(r, "Ecc Ratio", 0));
        }
        // Cases.
        n = 0; names = null;
        sap.LoadCases.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            eLoadCaseType ct = eLoadCaseType.LinearStatic; int sub = 0;
            sap.LoadCases.GetTypeOAPI(names[i], ref ct, ref sub);
            var ci = new CaseInfo { Name = names[i], Type = ct };
            if (ct == eLoadCaseType.LinearStatic)
            {
                int nl = 0; string[] lt = null, ln = null; double[] sf = null;
                if (sap.LoadCases.StaticLinear.GetLoads(names[i], ref nl, ref lt, ref ln, ref sf) == 0)
                    for (int k = 0; k < nl; k++) ci.Patterns.Add(Tuple.Create(ln[k], sf[k]));
                // The first applied pattern with an auto-seismic entry supplies the case's
                // direction and eccentricity.
                var quake = ci.Patterns.Select(p => p.Item1).FirstOrDefault(p => s.QuakeDir.ContainsKey(p));
                // A static case is seismic only when an applied pattern is of type Quake or
                // QuakeDrift and also has an auto-seismic row.
                ci.IsSeismic = ci.Patterns.Any(p => s.Patterns.ContainsKey(p.Item1) && (s.Patterns[p.Item1].Type == eLoadPatternType.Quake || s.Patterns[p.Item1].Type == eLoadPatternType.QuakeDrift) && s.QuakeDir.ContainsKey(p.Item1));
                if (quake != null) { ci.Dir = s.QuakeDir[quake].Item1.Substring(0, 1); ci.Ecc = s.QuakeDir[quake].Item2; }
            }
            else if (ct == eLoadCaseType.ResponseSpectrum)
            {
                ci.IsSpectral = ci.IsSeismic = true;
                int nl = 0; string[] ln = null, fn = null, cs = null; double[] sf = null, ang = null;
                if (sap.LoadCases.ResponseSpectrum.GetLoads(names[i], ref nl, ref ln, ref fn, ref sf, ref cs, ref ang) == 0 && nl > 0)
                    ci.Dir = ln[0] == "U1" ? "X" : ln[0] == "U2" ? "Y" : "";
                double ecc = 0; sap.LoadCases.ResponseSpectrum.GetEccentricity(names[i], ref ecc); ci.Ecc = ecc;
            }
            s.Cases[names[i]] = ci;
        }
        // Combinations, with the case names resolved.
        n = 0; names = null;
        sap.RespCombo.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            int nc = 0; eCNameType[] types = null; string[] items = null; double[] sf = null;
            // A combination whose case list cannot be read is left out entirely, so it never
            // appears in use counts or kinds.
            if (sap.RespCombo.GetCaseList(names[i], ref nc, ref types, ref items, ref sf) != 0) continue;
            var c = new ComboInfo { Name = names[i] };
            for (int k = 0; k < nc; k++) c.Terms.Add(Tuple.Create(items[k], sf[k], types[k] == eCNameType.LoadCombo));
            s.Combos.Add(c);
        }
        // Must run after cases and combinations are read, because RoleOf's mass-only rule tests
        // ComboUses.
        foreach (var p in s.Patterns.Values) p.ComboUses = s.Combos.Count(c => c.Terms.Any(x => !x.Item3 && PatternOf(s, x.Item1).Contains(p.Name)));
        var massMult = MassMultipliers(etabs);
        foreach (var p in s.Patterns.Values) p.Role = s.RoleOf(p, massMult);
        foreach (var c in s.Combos) c.Kind = s.KindOf(c);
        // In each 1.2D+E combination, a live factor of 0.5 gives liveHalf, and a factor of 1 gives
        // liveNonReducible for Live or liveFull for ReduceLive. Any other factor keeps the current
        // role, and partition roles are never overwritten. For example, a ReduceLive pattern at
        // 0.5 becomes liveHalf.
        foreach (var c in s.Combos.Where(x => x.Kind == QuakeUp))
            foreach (var x in c.Terms.Where(t => !t.Item3))
                foreach (var pn in PatternOf(s, x.Item1))
                {
                    var p = s.Patterns[pn];
                    if (p.Type == eLoadPatternType.Live || p.Type == eLoadPatternType.ReduceLive)
                    {
                        string role = Math.Abs(x.Item2 - 0.5) < 0.01 ? "liveHalf" : Math.Abs(x.Item2 - 1) < 0.01 ? (p.Type == eLoadPatternType.Live ? "liveNonReducible" : "liveFull") : p.Role;
                        if (p.Role != role && p.Role != "partition") { s.Findings.Add("الگوی «" + p.Name + "» با ضریبِ " + x.Item2.ToString("0.##", CultureInfo.InvariantCulture) + " در ترکیبِ «" + c.Name + "» ← نقشِ " + role); p.Role = role; }
                    }
                }
        // Only a Dead pattern with self-weight above zero gets the dead role, so this flags
        // templates without one.
        if (!s.Patterns.Values.Any(p => p.Role == "dead")) s.Findings.Add("⚠ الگوی مرده (با وزنِ خود) در قالب شناخته نشد.");
        log("شناختِ قالب: " + s.Patterns.Count + " الگو، " + s.Cases.Count + " حالت، " + s.Combos.Count + " ترکیب — " +
            string.Join("، ", s.Patterns.Values.GroupBy(p => p.Role).Select(g => g.Key + ": " + string.Join("/", g.Select(p => p.Name)))));
        return s;
    }

    static Table TryTable(IEtabs etabs, string name)
    {
        // Returns null when there is no table source or reading throws; every caller's loop tests
        // for null before using the table.
        try { return etabs == null ? null : etabs.GetTable(name); } catch { return null; }
    }

    /// <summary>
    /// Accepts "Yes", "True" (any case) or "1", after trimming; null counts as no.
    /// </summary>
    static bool Yes(string v) { v = (v ?? "").Trim(); return v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("True", StringComparison.OrdinalIgnoreCase); }

    /// <summary>Multipliers of the default mass source, by pattern.</summary>
    static Dictionary<string, double> MassMultipliers(IEtabs etabs)
    {
        var m = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var t = TryTable(etabs, "Mass Source Definition");
        for (int r = 0; t != null && r < t.RowCount; r++)
        {
            string p = t.Get(r, "Load Pattern");
            // Rows without a pattern name are skipped; a repeated pattern keeps its last
            // multiplier.
            if (p.Length > 0) m[p] = t.GetNumber(r, "Multiplier", 0);
        }
        return m;
    }

    /// <summary>Patterns a case applies (a case of the same name as its pattern is that pattern).</summary>
    static IEnumerable<string> PatternOf(TemplateSemantics s, string caseName)
    {
        CaseInfo ci;
        // A case that applies patterns maps to those that exist as patterns. Otherwise the name
        // itself counts when it is a pattern, so a spectral case maps to nothing unless a pattern
        // shares its name.
        if (s.Cases.TryGetValue(caseName, out ci) && ci.Patterns.Count > 0) return ci.Patterns.Select(p => p.Item1).Where(s.Patterns.ContainsKey);
        return s.Patterns.ContainsKey(caseName) ? new[] { caseName } : new string[0];
    }

    static readonly Regex PartName = new Regex(@"PART|تیغه", RegexOptions.IgnoreCase);
    static readonly Regex RainName = new Regex(@"^R$|RAIN|باران", RegexOptions.IgnoreCase);
    static readonly Regex VerticalName = new Regex(@"^EV|^EZ|QV", RegexOptions.IgnoreCase);
    static readonly Regex SoilName = new Regex(@"^H$|^HE|SOIL|خاک", RegexOptions.IgnoreCase);

    string RoleOf(PatternInfo p, Dictionary<string, double> mass)
    {
        // A pattern counts as in the mass source only with a multiplier above zero.
        double mm; bool inMass = mass.TryGetValue(p.Name, out mm) && mm > 0;
        switch (p.Type)
        {
            case eLoadPatternType.Dead: return p.SelfWeight > 0 ? "dead" : "superDead";
            case eLoadPatternType.SuperDead: return PartName.IsMatch(p.Name) ? "partition" : "superDead";
            case eLoadPatternType.Live: return PartName.IsMatch(p.Name) ? "partition" : "liveNonReducible";
            case eLoadPatternType.ReduceLive: return "liveFull";
            case eLoadPatternType.Rooflive: return "roofLive";
            case eLoadPatternType.Snow: return "snow";
            case eLoadPatternType.Wind: return "wind";
            case eLoadPatternType.HorizontalEarthPressure: return "earthPressure";
            case eLoadPatternType.QuakeDrift: return "quakeDrift";
            case eLoadPatternType.Quake:
                // An auto-seismic pattern is always a horizontal quake, even if its name looks
                // vertical.
                if (QuakeDir.ContainsKey(p.Name)) return "quake";
                return VerticalName.IsMatch(p.Name) || UsedAsVertical(p.Name) ? "quakeVertical" : "quake";
        }
        // Other types: from use, then from the name.
        if (inMass && p.ComboUses == 0) return "mass";
        if (VerticalName.IsMatch(p.Name) || UsedAsVertical(p.Name)) return "quakeVertical";
        if (RainName.IsMatch(p.Name)) return "rain";
        if (SoilName.IsMatch(p.Name)) return "earthPressure";
        return "other";
    }

    /// <summary>A case that the template's quake combinations add with opposite signs as dead-scaled terms (±Ev).</summary>
    bool UsedAsVertical(string pattern)
    {
        // Collects the signs of this pattern's factors across direct terms of combinations that
        // hold a quake term. Seeing both +1 and −1, as in +Ev and −Ev variants, marks it vertical;
        // a zero factor adds sign 0 and does not count.
        var signs = Combos.SelectMany(c => c.Terms.Where(t => !t.Item3 && PatternOf(this, t.Item1).Contains(pattern) && HasQuake(c)).Select(t => Math.Sign(t.Item2))).Distinct().ToList();
        return signs.Contains(1) && signs.Contains(-1);
    }

    /// <summary>
    /// A direct term is a quake term when its case is seismic or its name is itself an auto-seismic
    /// pattern.
    /// </summary>
    bool HasQuake(ComboInfo c) { return c.Terms.Any(t => !t.Item3 && (Cases.ContainsKey(t.Item1) && Cases[t.Item1].IsSeismic || QuakeDir.ContainsKey(t.Item1))); }

    string KindOf(ComboInfo c)
    {
        // Any term that is itself a combination stops classification and gives the envelope kind.
        if (c.Terms.Any(t => t.Item3)) return "پوش یا ترکیبِ ترکیب‌ها";
        // Returns the largest factor among terms applying a pattern of the given role, or 0 when
        // none do.
        Func<string, double> factor = role => c.Terms.Where(t => PatternOf(this, t.Item1).Any(p => Patterns[p].Role == role)).Select(t => t.Item2).DefaultIfEmpty(0).Max();
        double d = Math.Max(factor("dead"), factor("superDead"));
        double e = c.Terms.Where(t => Cases.ContainsKey(t.Item1) && Cases[t.Item1].IsSeismic || QuakeDir.ContainsKey(t.Item1)).Select(t => Math.Abs(t.Item2)).DefaultIfEmpty(0).Max();
        bool wind = c.Terms.Any(t => PatternOf(this, t.Item1).Any(p => Patterns[p].Role == "wind"));
        // With E = 1.0, D = 1.2 gives QuakeUp and D = 0.9 gives QuakeDown; E = 0.7 gives the
        // allowable-stress quake kind.
        if (e > 0) return e >= 0.99 ? (d >= 1.05 ? QuakeUp : QuakeDown) : "زلزلهٔ تنش مجاز";
        // && binds tighter than ||, so ultimate wind means D ≥ 1.05 or 0.7 < D < 0.95. For
        // example, 0.9D+W is ultimate, while 1.0D+W is allowable-stress.
        if (wind) return d >= 1.05 || d < 0.95 && d > 0.7 ? "باد نهایی" : "باد تنش مجاز";
        if (d > 1.05) return "ثقلی نهایی";
        return d > 0 ? "ثقلی بهره‌برداری یا تنش مجاز" : "دیگر";
    }

    public ResultTable PatternTable()
    {
        var t = new ResultTable("شناختِ الگوهای بار", "الگو", "نوع", "نقش", "ترکیب‌های دارای آن");
        foreach (var p in Patterns.Values.OrderBy(x => x.Name)) t.AddRow(p.Name, p.Type.ToString(), p.Role, p.ComboUses);
        return t;
    }

    public ResultTable ComboTable()
    {
        var t = new ResultTable("شناختِ ترکیب‌ها", "ترکیب", "نوع", "اجزا");
        foreach (var c in Combos)
            t.AddRow(c.Name, c.Kind, string.Join(" + ", c.Terms.Select(x => x.Item2.ToString("0.##", CultureInfo.InvariantCulture) + "·" + x.Item1)));
        return t;
    }
}
