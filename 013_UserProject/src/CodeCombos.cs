/*
 * Rebuilds all of an ETABS model's load combinations from scratch. Write takes the load case
 * names, sorts them by role through TemplateSemantics, and builds Combo lists in memory: strength
 * combos always, allowable-stress and service combos when the options ask for them. Seismic sets
 * come from Seismic, either spectral or static, optionally with a 30% orthogonal term.
 * SoilQuakeTerms pairs each set with soil-quake terms, and the soil option then doubles combos
 * with H factors. After DeleteAll clears the existing combos, each combo is merged and written
 * through RespCombo, the strength combos that succeeded go to the design tables, and a summary row
 * and warnings are reported; Write also switches off ComboOptions.Soil and, through Seismic,
 * Spectral when it cannot honour them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

/// <summary>
/// ترکیب‌های بارِ مبحث ۶ و ۲۸۰۰ — ترکیب‌های قبلیِ مدل پاک و از نو نوشته می‌شود (با خاک و زلزلهٔ خاک).
/// </summary>
public static class CodeCombos
{
    /// <summary>
    /// Invariant culture makes F print a dot decimal separator whatever the machine locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One load case with its scale factor; a Combo may hold the same case more than once, and
    /// those entries are summed when it is written.
    /// </summary>
    private class Term
    {
        public string Case;
        public double F;
        public Term(string c, double f) { Case = c; F = f; }
    }

    private class Combo
    {
        public string Name;
        public string Kind; // Strength | ASD | Service
        public List<Term> Terms = new List<Term>();
        /// <summary>
        /// Appends one term per case, all with the same factor, and returns this so calls can
        /// chain; an empty case list adds nothing.
        /// </summary>
        public Combo Add(IEnumerable<string> cases, double f) { foreach (var c in cases) Terms.Add(new Term(c, f)); return this; }
        /// <summary>
        /// Copies every term into new objects, so adding soil terms to the copy leaves the source
        /// combo untouched.
        /// </summary>
        public Combo Copy(string name)
        {
            var c = new Combo { Name = name, Kind = Kind };
            c.Terms.AddRange(Terms.Select(t => new Term(t.Case, t.F)));
            return c;
        }
    }

    public static void Write(cSapModel sap, TemplateSemantics sem, ComboOptions o, Etabs.Sdk.ResultTable t, Etabs.Sdk.ControlResult rep)
    {
        int n = 0; string[] nm = null;
        sap.LoadCases.GetNameList(ref n, ref nm);
        // Case-insensitive set of the model's load cases; a null name list gives an empty set, so
        // every role comes back empty and Write stops at the dead-load check.
        var cases = new HashSet<string>(nm ?? new string[0], StringComparer.OrdinalIgnoreCase);

        // Keeps only patterns of the role that also exist as load cases, sorted by name so term
        // order is repeatable from run to run.
        Func<string, IEnumerable<string>> role = r => sem.WithRole(r).Select(p => p.Name).Where(cases.Contains).OrderBy(x => x).ToList();
        var dead = role("dead").Concat(role("superDead")).ToList();
        var lHalf = role("liveHalf").ToList();              // L1 (0.5)
        // Full live cases take factor 1.0 where the half-live cases take 0.5 in U3, U4, U5 and U7.
        var lFull = role("liveFull").Concat(role("liveNonReducible")).Concat(role("partition")).ToList(); // L (1.0)
        var lAll = lHalf.Concat(lFull).ToList();
        var roof = role("roofLive").ToList();
        var snow = role("snow").ToList();
        var rain = role("rain").ToList();
        // When vertical quake is switched off this list stays empty, so every Add(qv, ...) below
        // contributes nothing.
        var qv = o.VerticalInCombos ? role("quakeVertical").ToList() : new List<string>();
        var soil = role("earthPressure").ToList();
        var wind = WindCases(sap, cases);

        // Both early returns come before DeleteAll, so the model's existing combos stay as they
        // were.
        if (dead.Count == 0) { rep.AddMessage("⚠ ترکیب‌ها نوشته نشد: الگوی مرده شناخته نشد."); return; }
        var quakeNotes = new List<string>();
        if (qv.Count == 0 && o.VerticalInCombos) quakeNotes.Add(o.Edition4 ? "الگوی زلزلهٔ قائم (EV) شناخته نشد — Ev در ترکیب‌ها نیامد (۲۸۰۰ ویرایش ۴ ۳-۳-۹-۱-الف آن را در پهنهٔ خیلی زیاد می‌خواهد)" : "الگوی زلزلهٔ قائم (EV) شناخته نشد — Ev در ترکیب‌ها نیامد (۲۸۰۰ ۳-۹-۵-۱ آن را برای همهٔ ساختمان‌ها می‌خواهد)");
        // Clearing o.Soil here also turns off the H doubling below and the H note in the summary.
        if (o.Soil && soil.Count == 0) { quakeNotes.Add("مدل دیوارِ حائل دارد ولی الگوی H شناخته نشد — ترکیبِ خاک نیامد"); o.Soil = false; }

        var eSets = Seismic(sem, cases, o, quakeNotes);
        if (eSets.Count == 0) { rep.AddMessage("⚠ ترکیب‌ها نوشته نشد: حالتِ زلزله‌ای برای طراحی پیدا نشد."); return; }

        // Each roof-type load that exists (Lr, S, R) becomes its own combo variant, and its label
        // is used as a name suffix.
        var roofSets = new List<Tuple<string, List<string>>>();
        if (roof.Count > 0) roofSets.Add(Tuple.Create("Lr", roof));
        if (snow.Count > 0) roofSets.Add(Tuple.Create("S", snow));
        if (rain.Count > 0) roofSets.Add(Tuple.Create("R", rain));

        var list = new List<Combo>();
        // Creates a strength combo and registers it in list at once, so list keeps the order of
        // creation.
        Func<string, Combo> add = name => { var c = new Combo { Name = name, Kind = "Strength" }; list.Add(c); return c; };

        // ---------- مبحث ۶/۶-۲-۳-۲ ----------
        add("U1").Add(dead, 1.4);
        // With both Lr and S present this gives U2-Lr and U2-S; plain U2 is written only when no
        // roof-type load exists.
        foreach (var rl in roofSets)
            add("U2-" + rl.Item1).Add(dead, 1.2).Add(lAll, 1.6).Add(rl.Item2, 0.5);
        if (roofSets.Count == 0) add("U2").Add(dead, 1.2).Add(lAll, 1.6);
        foreach (var rl in roofSets)
        {
            add("U3-" + rl.Item1).Add(dead, 1.2).Add(rl.Item2, 1.6).Add(lFull, 1.0).Add(lHalf, 0.5);
            // Each wind case is used with both signs: wind WX gives U3-Lr+WX at 0.8 and U3-Lr-WX
            // at -0.8.
            foreach (var w in wind) foreach (int sg in new[] { 1, -1 })
                add("U3-" + rl.Item1 + Sign(sg) + w).Add(dead, 1.2).Add(rl.Item2, 1.6).Add(new[] { w }, 0.8 * sg);
        }
        foreach (var w in wind) foreach (int sg in new[] { 1, -1 })
        {
            foreach (var rl in roofSets)
                add("U4-" + rl.Item1 + Sign(sg) + w).Add(dead, 1.2).Add(new[] { w }, 1.6 * sg).Add(lFull, 1.0).Add(lHalf, 0.5).Add(rl.Item2, 0.5);
            if (roofSets.Count == 0)
                add("U4" + Sign(sg) + w).Add(dead, 1.2).Add(new[] { w }, 1.6 * sg).Add(lFull, 1.0).Add(lHalf, 0.5);
        }
        // ---------- ۶-۲-۳-۳ و ۶-۲-۵-۱ ----------
        foreach (var e in eSets)
        {
            // SoilQuakeTerms always returns at least one entry, an empty suffix with no terms, so
            // each seismic set yields one U5 and one U7.
            foreach (var sq in SoilQuakeTerms(sem, cases, o, e))
            {
                var u5 = add("U5" + Sep(e.Name) + sq.Item1).Add(dead, 1.2).Add(lFull, 1.0).Add(lHalf, 0.5).Add(snow, 0.2).Add(qv, 1.0);
                // Only the seismic terms are scaled by Rho; the soil-quake terms from sq.Item2 go
                // in unscaled. With Rho 1.2 an orthogonal 0.3 term becomes 0.36.
                foreach (var et in e.Terms) u5.Terms.Add(new Term(et.Case, et.F * o.Rho));
                u5.Terms.AddRange(sq.Item2);
                var u7 = add("U7" + Sep(e.Name) + sq.Item1).Add(dead, 0.9).Add(qv, -1.0);
                foreach (var et in e.Terms) u7.Terms.Add(new Term(et.Case, et.F * o.Rho));
                u7.Terms.AddRange(sq.Item2);
            }
        }
        foreach (var w in wind) foreach (int sg in new[] { 1, -1 })
            add("U6" + Sign(sg) + w).Add(dead, 0.9).Add(new[] { w }, 1.6 * sg);
        // Negative factors on dead and all live loads make this a single upward combo.
        if (o.Cantilever) add("U8-EVup").Add(dead, -o.CantileverUpD).Add(lAll, -o.CantileverUpL);

        // ترکیب‌های خاک ۲۸۰۰: هر ترکیب × (1.6 یا 0.9) H
        if (o.Soil)
        {
            // Replaces every strength combo built so far, U8 included, with a +1.6H copy and a
            // +0.9H copy, so the count doubles and the unsuffixed originals are dropped.
            var all = list.ToList(); list.Clear();
            foreach (var c in all)
            {
                list.Add(c.Copy(c.Name + "+1.6H").Add(soil, 1.6));
                list.Add(c.Copy(c.Name + "+0.9H").Add(soil, 0.9));
            }
        }

        // ---------- مبحث ۶/۹-۲، ۹-۳ ----------
        if (o.Asd)
        {
            var a = new List<Combo>();
            // ASD combos are gathered apart from list so the ASD soil doubling applies only to
            // them; they are appended afterwards.
            Func<string, Combo> addA = name => { var c = new Combo { Name = name, Kind = "ASD" }; a.Add(c); return c; };
            addA("A1").Add(dead, 1.0);
            addA("A2").Add(dead, 1.0).Add(lAll, 1.0);
            foreach (var rl in roofSets) addA("A3-" + rl.Item1).Add(dead, 1.0).Add(rl.Item2, 1.0);
            foreach (var rl in roofSets) addA("A4-" + rl.Item1).Add(dead, 1.0).Add(lAll, 0.75).Add(rl.Item2, 0.75);
            foreach (var w in wind) foreach (int sg in new[] { 1, -1 })
            {
                addA("A5" + Sign(sg) + w).Add(dead, 1.0).Add(new[] { w }, sg);
                foreach (var rl in roofSets)
                    addA("A6-" + rl.Item1 + Sign(sg) + w).Add(dead, 1.0).Add(lAll, 0.75).Add(new[] { w }, 0.75 * sg).Add(rl.Item2, 0.75);
                addA("A9" + Sign(sg) + w).Add(dead, 0.6).Add(new[] { w }, sg);
            }
            foreach (var e in eSets)
                foreach (var sq in SoilQuakeTerms(sem, cases, o, e))
                {
                    var c = addA("A7" + Sep(e.Name) + sq.Item1).Add(dead, 1.0).Add(qv, 0.7);
                    // The 0.7 factor multiplies Rho as well; for example 0.7 × 1.0 × 1.2 gives
                    // 0.84 on the primary case.
                    foreach (var et in e.Terms) c.Terms.Add(new Term(et.Case, 0.7 * et.F * o.Rho));
                    foreach (var st in sq.Item2) c.Terms.Add(new Term(st.Case, 0.7 * st.F));
                    // A8 scales the seismic part by 0.75 × 0.7 = 0.525; an orthogonal 0.3 term
                    // with Rho 1.0 becomes 0.1575.
                    var c2 = addA("A8" + Sep(e.Name) + sq.Item1).Add(dead, 1.0).Add(lAll, 0.75).Add(snow, 0.75).Add(qv, 0.75 * 0.7);
                    foreach (var et in e.Terms) c2.Terms.Add(new Term(et.Case, 0.75 * 0.7 * et.F * o.Rho));
                    foreach (var st in sq.Item2) c2.Terms.Add(new Term(st.Case, 0.75 * 0.7 * st.F));
                    var c3 = addA("A10" + Sep(e.Name) + sq.Item1).Add(dead, 0.6).Add(qv, -0.7);
                    foreach (var et in e.Terms) c3.Terms.Add(new Term(et.Case, 0.7 * et.F * o.Rho));
                    foreach (var st in sq.Item2) c3.Terms.Add(new Term(st.Case, 0.7 * st.F));
                }
            // تنش مجاز (ASD) + H و 0.6H
            if (o.Soil)
            {
                var all = a.ToList(); a.Clear();
                foreach (var c in all) { a.Add(c.Copy(c.Name + "+H").Add(soil, 1.0)); a.Add(c.Copy(c.Name + "+0.6H").Add(soil, 0.6)); }
            }
            list.AddRange(a);
        }

        // ---------- بهره‌برداری (خیز) ----------
        if (o.Service)
        {
            // Service combos go straight into list after both soil doublings, so they never
            // receive H terms.
            Func<string, Combo> addS = name => { var c = new Combo { Name = name, Kind = "Service" }; list.Add(c); return c; };
            addS("S1-D").Add(dead, 1.0);
            if (lAll.Count > 0) addS("S2-L").Add(lAll, 1.0);
            addS("S3-D+L").Add(dead, 1.0).Add(lAll, 1.0);
            if (roof.Count > 0) addS("S4-D+Lr").Add(dead, 1.0).Add(roof, 1.0);
            if (snow.Count > 0) addS("S4-D+0.5S").Add(dead, 1.0).Add(snow, 0.5);
        }

        // ---------- نوشتن در مدل ----------
        int old = DeleteAll(sap);
        int ok = 0; var failed = new List<string>();
        foreach (var c in list)
        {
            // Drops near-zero factors and sums entries of the same case; a case reached through
            // two roles at 1.2 and 0.5 is written once at 1.7.
            var terms = c.Terms.Where(x => Math.Abs(x.F) > 1e-9).GroupBy(x => x.Case, StringComparer.OrdinalIgnoreCase)
                .Select(g => new Term(g.Key, g.Sum(x => x.F))).ToList();
            // An empty term list counts as a failure without calling Add, because of the
            // short-circuit.
            if (terms.Count == 0 || sap.RespCombo.Add(c.Name, 0) != 0) { failed.Add(c.Name); continue; }
            bool alright = true;
            foreach (var tm in terms)
            {
                eCNameType ct = eCNameType.LoadCase;
                // Factors are rounded to four decimals; a failing term marks the combo failed, but
                // the combo and its other terms stay in the model.
                if (sap.RespCombo.SetCaseList(c.Name, ref ct, tm.Case, Math.Round(tm.F, 4)) != 0) alright = false;
            }
            if (alright) ok++; else failed.Add(c.Name);
        }
        // ترکیب‌های نهایی در جدول‌های طراحیِ قاب بتنی و دیوار برشی
        var designCombos = list.Where(c => c.Kind == "Strength" && !failed.Contains(c.Name)).Select(c => c.Name).ToList();
        foreach (var tb in new[] { "Concrete Frame Design Load Combination Data", "Shear Wall Design Load Combination Data" })
            AnalysisPrep.ReplaceDesignCombos(sap, tb, designCombos, rep);

        // These counts include failed combos, while ok counts only those written fully.
        int nS = list.Count(c => c.Kind == "Strength"), nA = list.Count(c => c.Kind == "ASD"), nSv = list.Count(c => c.Kind == "Service");
        t.AddRow("ترکیب‌های بار", $"{old} ترکیبِ قبلی پاک و {ok} ترکیب از نو نوشته شد: {nS} نهایی (برای طراحی)"
            + (nA > 0 ? $"، {nA} تنش مجاز (پی)" : "") + (nSv > 0 ? $"، {nSv} خیز" : "")
            + $" — E: {(o.Spectral ? "طیفی" : "استاتیکی")}{(o.Orthogonal ? "، ۱۰۰٪+۳۰٪" : "")}، ρ = {F(o.Rho)}"
            + (qv.Count > 0 ? "، ±Ev" : (o.VerticalInCombos ? "" : "، بی Ev (پهنهٔ غیرِ خیلی زیاد)")) + (o.Soil ? "، H (۱٫۶ و ۰٫۹)" : "") + (o.Cantilever ? (o.Edition4 ? "، طره " + F(o.CantileverUpD) + "·(D+L) رو به بالا" : "، طره 0.2W_D رو به بالا") : "") + (wind.Count > 0 ? "، باد: " + string.Join("، ", wind) : "") + (rain.Count > 0 ? "، باران" : ""),
            o.Edition4 ? "مبحث ۶ ۶-۲-۳-۲، ۶-۲-۳-۳، ۶-۲-۵-۱؛ ۲۸۰۰ ویرایش ۴ ۳-۱-۴، ۳-۳-۲، ۳-۳-۹" : "مبحث ۶ ۶-۲-۳-۲، ۶-۲-۳-۳، ۶-۲-۵-۱؛ ۲۸۰۰ ۳-۵، ۳-۶-۲، ۳-۹-۵-۱، ۳-۹-۵-۳");
        foreach (var q in quakeNotes) rep.AddMessage("⚠ ترکیب‌ها: " + q + ".");
        // The message gives the full failure count but names only the first 15 combos.
        if (failed.Count > 0) rep.AddMessage("⚠ " + failed.Count + " ترکیب نوشته نشد: " + string.Join("، ", failed.Take(15)));
    }

    /// <summary>
    /// A named seismic set; Name becomes part of the combo names through Sep.
    /// </summary>
    private class ESet
    {
        public string Name;
        public List<Term> Terms = new List<Term>();
    }

    /// <summary>
    /// Builds the seismic sets, spectral first; if no spectral case is found for X or Y it notes
    /// this, sets o.Spectral false and falls through to static patterns.
    /// </summary>
    static List<ESet> Seismic(TemplateSemantics sem, HashSet<string> cases, ComboOptions o, List<string> notes)
    {
        var sets = new List<ESet>();
        if (o.Spectral)
        {
            // طیفی: حالت‌های طیفیِ به‌کاررفته در ترکیب‌های زلزلهٔ نهاییِ نمونه.
            var used = new HashSet<string>(sem.Combos.Where(c => c.Kind.StartsWith("زلزلهٔ نهایی")).SelectMany(c => c.Terms.Select(x => x.Item1)), StringComparer.OrdinalIgnoreCase);
            var spc = sem.Cases.Values.Where(c => c.IsSpectral && cases.Contains(c.Name) && (c.Dir == "X" || c.Dir == "Y")).ToList();
            var design = spc.Where(c => used.Contains(c.Name)).ToList();
            // If no spectral case is referenced by the template's ultimate seismic combos, every
            // spectral X/Y case is a candidate.
            if (design.Count == 0) design = spc;
            // حالتِ غالب: ترجیحاً با برون‌محوری، سپس کوتاه‌ترین نام.
            Func<string, CaseInfo> pick = d => design.Where(c => c.Dir == d).OrderByDescending(c => c.Ecc > 0).ThenBy(c => c.Name.Length).FirstOrDefault();
            var cx = pick("X"); var cy = pick("Y");
            if (cx == null || cy == null) { notes.Add("حالتِ طیفیِ هر دو امتداد پیدا نشد — ترکیب‌ها با الگوهای استاتیکی نوشته شد"); o.Spectral = false; }
            else
            {
                // Two unsigned sets, X-primary and Y-primary, named like EX+0.3EY when orthogonal
                // is on; spectral results carry no sign, so no ± variants are made.
                foreach (var p in new[] { Tuple.Create(cx, cy), Tuple.Create(cy, cx) })
                {
                    var s = new ESet { Name = p.Item1.Name + (o.Orthogonal ? "+0.3" + p.Item2.Name : "") };
                    s.Terms.Add(new Term(p.Item1.Name, 1.0));
                    if (o.Orthogonal) s.Terms.Add(new Term(p.Item2.Name, 0.3));
                    sets.Add(s);
                }
                return sets;
            }
        }
        // ایستا: الگوهای Quake مصرف‌شده ترجیح دارند؛ دو جهتِ هر امتداد
        var quake = sem.QuakeDir.Where(kv => cases.Contains(kv.Key) && sem.Patterns.ContainsKey(kv.Key) && sem.Patterns[kv.Key].Type == ETABSv1.eLoadPatternType.Quake)
            .OrderBy(kv => sem.Patterns[kv.Key].ComboUses > 0 ? 0 : 1).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var dir in new[] { "X", "Y" })
        {
            var axis = quake.Where(kv => kv.Value.Item1.StartsWith(dir)).ToList();
            // Directions longer than one letter win: if any exist, the plain one-letter patterns
            // of that axis are not used.
            var secondary = axis.Where(kv => kv.Value.Item1.Length > 1).Select(kv => kv.Key).OrderBy(x => x).ToList();
            var ps = secondary.Count > 0 ? secondary : axis.Select(kv => kv.Key).ToList();
            string other = dir == "X" ? "Y" : "X";
            // The orthogonal partner is the first pattern whose direction is exactly the other
            // letter, otherwise the first that starts with it.
            string secOther = quake.Where(kv => kv.Value.Item1 == other).Select(kv => kv.Key).FirstOrDefault() ?? quake.Where(kv => kv.Value.Item1.StartsWith(other)).Select(kv => kv.Key).FirstOrDefault();
            // A missing axis only adds a note; if both are missing the empty result makes Write
            // stop.
            if (ps.Count == 0) { notes.Add("الگوی زلزلهٔ استاتیکیِ امتدادِ " + dir + " پیدا نشد"); continue; }
            // Pattern EX with partner EY and orthogonal on gives four sets: +EX+0.3EY, +EX-0.3EY,
            // -EX+0.3EY and -EX-0.3EY; without orthogonal only +EX and -EX.
            foreach (var p in ps) foreach (int sg in new[] { 1, -1 })
                {
                    if (o.Orthogonal && secOther != null)
                        foreach (int s2 in new[] { 1, -1 })
                        {
                            var s = new ESet { Name = Sign(sg) + p + Sign(s2) + "0.3" + secOther };
                            s.Terms.Add(new Term(p, sg)); s.Terms.Add(new Term(secOther, 0.3 * s2));
                            sets.Add(s);
                        }
                    else { var s = new ESet { Name = Sign(sg) + p }; s.Terms.Add(new Term(p, sg)); sets.Add(s); }
                }
        }
        return sets;
    }

    // زلزلهٔ خاک: الگوهای HE همبسته با جهتِ زلزله، بی ρ.
    static List<Tuple<string, List<Term>>> SoilQuakeTerms(TemplateSemantics sem, HashSet<string> cases, ComboOptions o, ESet e)
    {
        // Returned whenever no soil-quake terms apply, so callers still build one combo per
        // seismic set.
        var none = new List<Tuple<string, List<Term>>> { Tuple.Create("", new List<Term>()) };
        if (!o.SoilQuake || e.Terms.Count == 0) return none;
        // Gives X or Y from the case info, otherwise the first letter of the QuakeDir direction,
        // or null when neither is known.
        Func<string, string> dirOf = c =>
        {
            CaseInfo ci;
            if (sem.Cases.TryGetValue(c, out ci) && (ci.Dir == "X" || ci.Dir == "Y")) return ci.Dir;
            Tuple<string, double> d;
            return sem.QuakeDir.TryGetValue(c, out d) && d.Item1.Length > 0 ? d.Item1.Substring(0, 1) : null;
        };
        // Builds a name such as HEXP or HEYN and returns it only if a load case of that name
        // exists.
        Func<string, bool, string> heFor = (d, pos) => { string n = "HE" + d + (pos ? "P" : "N"); return cases.Contains(n) ? n : null; };

        // The first term is the primary direction; if it cannot be resolved no soil-quake terms
        // are added.
        var g = e.Terms[0];
        string dd = dirOf(g.Case); if (dd == null) return none;
        bool spectral = sem.Cases.ContainsKey(g.Case) && sem.Cases[g.Case].IsSpectral;
        var sets = new List<Tuple<string, List<Term>>>();
        // Spectral sets are unsigned, so the P and N patterns each become a separate variant with
        // a suffix like +HEXP.
        if (spectral)
        {
            foreach (bool pos in new[] { true, false })
            {
                var n = heFor(dd, pos); if (n != null) sets.Add(Tuple.Create("+" + n, new List<Term> { new Term(n, 1.0) }));
            }
        }
        else
        {
            var heTerms = new List<Term>();
            foreach (var t in e.Terms)
            {
                var d = dirOf(t.Case); if (d == null) continue;
                // The sign of each seismic term picks P or N and its size becomes the factor:
                // +EX-0.3EY gives HEXP at 1.0 and HEYN at 0.3.
                var n = heFor(d, t.F > 0); if (n != null) heTerms.Add(new Term(n, Math.Abs(t.F)));
            }
            if (heTerms.Count > 0) sets.Add(Tuple.Create("+HE", heTerms));
        }
        return sets.Count > 0 ? sets : none;
    }

    // ---------------- کمک ----------------
    static List<string> WindCases(cSapModel sap, HashSet<string> cases)
    {
        int n = 0; string[] nm = null;
        // Wind-type patterns that also exist as load cases; patterns whose type query fails are
        // skipped.
        sap.LoadPatterns.GetNameList(ref n, ref nm);
        var w = new List<string>();
        for (int i = 0; i < n; i++)
        {
            eLoadPatternType ty = eLoadPatternType.Other;
            if (sap.LoadPatterns.GetLoadType(nm[i], ref ty) == 0 && ty == eLoadPatternType.Wind && cases.Contains(nm[i])) w.Add(nm[i]);
        }
        return w.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Re-reads the combo list on each of up to six passes, so a combo whose delete failed is tried
    /// again; stops early once none remain and returns the number of successful deletes.
    /// </summary>
    static int DeleteAll(cSapModel sap)
    {
        int done = 0;
        for (int pass = 0; pass < 6; pass++)
        {
            int n = 0; string[] nm = null;
            sap.RespCombo.GetNameList(ref n, ref nm);
            if (n == 0) break;
            for (int i = 0; i < n; i++) if (sap.RespCombo.Delete(nm[i]) == 0) done++;
        }
        return done;
    }

    /// <summary>
    /// Keeps a leading sign and otherwise inserts a hyphen: +EX gives U5+EX, while EX+0.3EY gives
    /// U5-EX+0.3EY.
    /// </summary>
    static string Sep(string e) => e.StartsWith("+") || e.StartsWith("-") ? e : "-" + e;
    static string Sign(int s) => s > 0 ? "+" : "-";
    /// <summary>
    /// Up to two decimals with no trailing zeros: 1.2 prints as 1.2 and 1.0 as 1.
    /// </summary>
    static string F(double v) => v.ToString("0.##", Inv);
}
