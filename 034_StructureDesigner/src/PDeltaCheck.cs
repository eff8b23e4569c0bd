/*
 * Checks ETABS's P-Delta settings under the 2800 code and builds the report text and tables. Run
 * handles the option table. For edition 5 it first sets each live pattern's minimum
 * (LiveMinimums), then writes any missing minima into the model through Ensure, and only then
 * exports the table so that ReadRows sees the result. Theta is a separate pass that needs analysis
 * results: it deselects all output cases, reads Story Forces and Story Drifts as CSV and computes
 * θ per storey, and a finally block restores the output selection. Every finding goes into one
 * PDeltaOutcome, which Report, ThetaTable, Table and Summary then turn into log lines, tables and
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// P-Δ settings of the model, checked against the 2800 code.
/// Edition 5 (Section 3-12-1): the gravity patterns must be in the
/// "P-Delta Option Definition" table with at least 1.0 (dead) and 0.5 or 0.4
/// (live), method "Iterative Based on Loads"; missing minima are written into
/// the model copy through the editable table.
/// Edition 4 (Section 3-6): the stability coefficient θ = Pu·Δeu/(Vu·h) is
/// computed per storey and compared with 0.1 and θmax = 0.65/Cd ≤ 0.25.
/// </summary>
public static class PDeltaCheck
{
    /// <summary>
    /// Name of the ETABS database table, used both for the CSV export and for the editable round
    /// trip.
    /// </summary>
    public const string TableName = "P-Delta Option Definition";

    // Minimum P-Δ scale factors, 2800 5th edition, Section 3-12-1.
    public const double MinDead = 1.0;
    /// <summary>
    /// The live factor required by default; LiveLight replaces it for light live loads.
    /// </summary>
    public const double MinLive = 0.5;

    // Edition 4, Section 3-6: at or below this θ the P-Δ effect is negligible.
    public const double ThetaNegligible = 0.1;

    // Pu = 1.2D + 1.0L.
    public const double PuDead = 1.2;
    /// <summary>
    /// Live factor in Pu; it multiplies |P| of the live cases in Theta.
    /// </summary>
    public const double PuLive = 1.0;

    // Live factor allowed where the live load is lighter than LiveHeavyKpa (kN/m²).
    public const double LiveLight = 0.4;
    /// <summary>
    /// A pattern whose largest area load is below this value, and above zero, gets LiveLight;
    /// everything else gets MinLive.
    /// </summary>
    public const double LiveHeavyKpa = 5.0;

    /// <summary>θmax = 0.65/Cd, capped at 0.25; 0.25 when Cd is not positive.</summary>
    public static double ThetaMax4(double cd)
    {
        // The negated test also sends NaN to 0.25. For example, Cd=4 gives 0.1625, and Cd=2 gives
        // 0.325, which is capped at 0.25.
        if (!(cd > 0)) return 0.25;
        return System.Math.Min(0.65 / cd, 0.25);
    }

    public static double Theta4(double pu, double driftRatio, double vu)
    {
        // NaN marks a storey with no shear; such a value is left out of MaxTheta and shown as "—".
        // For example, Pu=20000, drift ratio 0.004 and Vu=1000 give θ=0.08.
        if (!(vu > 0)) return double.NaN;
        return pu * driftRatio / vu;
    }

    /// <summary>
    /// θ = Pu·Δeu/(V·h) per storey, Pu = 1.2×(Σ|P| over the dead cases)
    /// + 1.0×(Σ|P| over the live cases) from the Story Forces table; the
    /// shears and the storey drifts come from the given X and Y drift cases.
    /// </summary>
    public static void Theta(ControlContext ctx, cSapModel sap, string workFolder,
        PDeltaOutcome outcome, string exDrift, string eyDrift,
        double cdX, double cdY, Func<string, bool> skip)
    {
        // θmax is set before anything can fail, so the tables show the limits even when θ is not
        // computed.
        outcome.ThetaMaxX = ThetaMax4(cdX);
        outcome.ThetaMaxY = ThetaMax4(cdY);
        try
        {
            // Dead and live cases are recognised by their patterns' load types, not by name.
            var gravity = GravityPatterns(sap);
            var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int nLc = 0;
            string[] lcNames = null;
            sap.LoadCases.GetNameList(ref nLc, ref lcNames);
            foreach (string c in lcNames ?? new string[0])
            {
                int nL = 0;
                string[] type = null;
                string[] pat = null;
                double[] sfL = null;
                // Cases whose linear static load list cannot be read, or is empty, are skipped.
                if (sap.LoadCases.StaticLinear.GetLoads(c, ref nL, ref type, ref pat, ref sfL) != 0 || nL == 0)
                    continue;
                // Only cases made purely of one kind of gravity pattern count.
                var set = new HashSet<string>();
                for (int j = 0; j < nL; j++)
                {
                    string g;
                    // Each entry is labelled with its pattern's gravity label; an entry that is
                    // not a "Load" type, or whose pattern is not a gravity pattern, is labelled
                    // "?".
                    set.Add(type[j] == "Load" && gravity.TryGetValue(pat[j], out g) ? g : "?");
                }
                // A case counts only if all its entries share one label. Dead plus SuperDead
                // counts as dead, dead plus live is skipped, and a snow-only case is neither dead
                // nor live.
                if (set.Count != 1) continue;
                if (set.Contains("مرده")) dead.Add(c);
                else if (set.Contains("زنده")) live.Add(c);
            }
            if (dead.Count == 0)
            {
                outcome.ThetaProblem = "حالتِ بارِ مرده در مدل شناخته نشد";
                return;
            }
            // Select the cases for output, then read both tables as CSV.
            var sel = dead.Concat(live).Concat(new[] { exDrift, eyDrift })
                .Where(x => !string.IsNullOrEmpty(x)).ToArray();
            // Only the gravity cases and the two drift cases are selected, so the exported tables
            // hold just those rows.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string c in sel)
                sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            // Any failure of the display selection is ignored.
            try { sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref sel); } catch { /* selection only */ }

            var forcesTable = Table(sap, "Story Forces",
                Path.Combine(workFolder, "PDelta_StoryForces.csv"));
            var driftsTable = Table(sap, "Story Drifts",
                Path.Combine(workFolder, "PDelta_StoryDrifts.csv"));
            if (forcesTable == null || driftsTable == null)
            {
                outcome.ThetaProblem = "جدولِ Story Forces یا Story Drifts گرفته نشد";
                return;
            }

            var rows = new Dictionary<string, ThetaRow>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            // Creates each storey row on first sight and remembers that order, so storeys come out
            // in table order.
            Func<string, ThetaRow> row = s =>
            {
                ThetaRow rr;
                if (!rows.TryGetValue(s, out rr))
                {
                    rows[s] = rr = new ThetaRow { Story = s };
                    order.Add(s);
                }
                return rr;
            };

            int iStory = Idx(forcesTable.Item1, "Story"), iCase = Idx(forcesTable.Item1, "Output Case"),
                iLoc = Idx(forcesTable.Item1, "Location"), iP = Idx(forcesTable.Item1, "P"),
                iVx = Idx(forcesTable.Item1, "VX"), iVy = Idx(forcesTable.Item1, "VY");
            foreach (var r in forcesTable.Item2)
            {
                // Only the rows at a storey's bottom are used for P and shear.
                if (!string.Equals(Cell(r, iLoc), "Bottom", StringComparison.OrdinalIgnoreCase)) continue;
                string storyName = Cell(r, iStory), c = Cell(r, iCase);
                if (skip != null && skip(storyName)) continue;
                double p = Num(r, iP), vx = Num(r, iVx), vy = Num(r, iVy);
                if (!double.IsNaN(p))
                {
                    // Pu is the sum over all dead and live cases. For example, a dead P of -5000
                    // and a live P of -1500 give Pu = 1.2×5000 + 1.0×1500 = 7500.
                    if (dead.Contains(c)) row(storyName).Pu += PuDead * Math.Abs(p);
                    else if (live.Contains(c)) row(storyName).Pu += PuLive * Math.Abs(p);
                }
                // The largest absolute shear of the X drift case over all bottom rows of the
                // storey is kept.
                if (!double.IsNaN(vx) && string.Equals(c, exDrift, StringComparison.OrdinalIgnoreCase)) row(storyName).Vx = Math.Max(row(storyName).Vx, Math.Abs(vx));
                if (!double.IsNaN(vy) && string.Equals(c, eyDrift, StringComparison.OrdinalIgnoreCase)) row(storyName).Vy = Math.Max(row(storyName).Vy, Math.Abs(vy));
            }
            int iS = Idx(driftsTable.Item1, "Story"), iC = Idx(driftsTable.Item1, "Output Case"),
                iDir = Idx(driftsTable.Item1, "Direction"), iD = Idx(driftsTable.Item1, "Drift");
            foreach (var r in driftsTable.Item2)
            {
                string storyName = Cell(r, iS), c = Cell(r, iC), dir = Cell(r, iDir).ToUpperInvariant();
                if (skip != null && skip(storyName)) continue;
                // A cell that does not parse stays NaN after Math.Abs and is skipped.
                double d = Math.Abs(Num(r, iD));
                if (double.IsNaN(d)) continue;
                // Only the drift case's own direction is used: Direction X for the X case and Y
                // for the Y case.
                if (string.Equals(c, exDrift, StringComparison.OrdinalIgnoreCase) && dir == "X") row(storyName).DriftX = Math.Max(row(storyName).DriftX, d);
                if (string.Equals(c, eyDrift, StringComparison.OrdinalIgnoreCase) && dir == "Y") row(storyName).DriftY = Math.Max(row(storyName).DriftY, d);
            }

            // A storey found only in the drift table still gets a row, but without shear its θ is
            // NaN.
            foreach (string s in order)
            {
                ThetaRow r = rows[s];
                r.ThetaX = Theta4(r.Pu, r.DriftX, r.Vx);
                r.ThetaY = Theta4(r.Pu, r.DriftY, r.Vy);
                // Storeys where both θ values are NaN are left out of the outcome.
                if (!double.IsNaN(r.ThetaX) || !double.IsNaN(r.ThetaY)) outcome.Theta.Add(r);
            }
            outcome.ThetaRead = outcome.Theta.Count > 0;
            if (!outcome.ThetaRead)
                outcome.ThetaProblem = "ردیفی برای " + exDrift + "/" + eyDrift + " و بارِ ثقلی پیدا نشد";
            else
                ctx.Log(string.Format(CultureInfo.InvariantCulture,
                    "🔹 ویرایش ۴ بند ۳-۶: بیشینهٔ θ = {0:0.000} ({1}) — θmax: X {2:0.000}، Y {3:0.000}{4}",
                    outcome.MaxTheta,
                    outcome.MaxTheta > ThetaNegligible ? "> ۰٫۱ ← P-Δ لازم" : "≤ ۰٫۱ ← P-Δ ناچیز",
                    outcome.ThetaMaxX, outcome.ThetaMaxY,
                    outcome.Unstable.Count > 0 ? " — θ > θmax در " + string.Join("، ", outcome.Unstable) : ""));
        }
        catch (Exception ex) { outcome.ThetaProblem = ex.Message; }
        finally { LoadCaseSelection.SelectAllForOutput(ctx, sap); }
        if (outcome.ThetaProblem != null)
            ctx.Log("⚠ θ (بند ۳-۶ ِ ویرایش ۴) حساب نشد: " + outcome.ThetaProblem);
    }

    /// <summary>A display table exported to CSV and read back as header and rows;
    /// null when the export or the read fails.</summary>
    private static Tuple<List<string>, List<List<string>>> Table(cSapModel sap, string key, string path)
    {
        try
        {
            string[] none = new string[0];
            int setInfo = 0;
            if (sap.DatabaseTables.GetTableForDisplayCSVFile(key, ref none, "", ref setInfo, path, ",") != 0
                || !File.Exists(path)) return null;
            // Blank lines are dropped before a header and at least one row are required.
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count < 2) return null;
            return Tuple.Create(SeismicScaling.Split(lines[0]),
                lines.Skip(1).Select(l => SeismicScaling.Split(l)).ToList());
        }
        catch { return null; }
    }

    private static int Idx(List<string> h, string name) { return SeismicScaling.Idx(h, name); }
    /// <summary>
    /// An index out of range, including -1 for a missing column, gives an empty cell, which Num
    /// turns into NaN.
    /// </summary>
    private static string Cell(List<string> r, int i) { return i < 0 || i >= r.Count ? "" : r[i].Trim(); }
    private static double Num(List<string> r, int i)
    {
        double d;
        return double.TryParse(Cell(r, i), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
    }

    public static PDeltaOutcome Run(ControlContext ctx, cSapModel sap, string workFolder)
    {
        PDeltaOutcome outcome = new PDeltaOutcome();
        // The edition is taken from the control context, and every later check and summary
        // branches on it.
        outcome.Edition = ctx.Is2800Edition4 ? 4 : 5;
        if (outcome.Edition == 5)
        {
            // The live-load intensity decides each live pattern's minimum factor.
            outcome.LiveMinimum = LiveMinimums(sap, outcome.LiveIntensity);
            // Ensure runs before the export, so the rows read below already hold any minima it
            // wrote.
            Ensure(ctx, sap, outcome);
        }
        string csv = Path.Combine(workFolder, "PDelta_Options.csv");
        string path = Export(sap, csv);
        // A failed export is reported as a model with no P-Delta option defined.
        if (path == null)
        {
            outcome.Defined = false;
            outcome.Problem = "جدول «P-Delta Option Definition» از مدل گرفته نشد "
                            + "— یعنی برای این مدل گزینهٔ P-Δ تعریف نشده است.";
            ctx.Log("⚠⚠ " + outcome.Problem);
            ctx.Log(outcome.Edition == 4
                ? "   ویرایش ۴ بند ۳-۶: P-Δ فقط اگر θ > ۰٫۱ لازم است — θ بعد از تحلیل سنجیده می‌شود."
                : "   بند ۳-۱۲-۱ محاسبهٔ دریفت را با اثر P-Δ الزامی می‌کند.");
            ctx.Log("   در ایتبس: Analyze ← P-Delta Options");
            return outcome;
        }
        // Pattern types, not names, decide which minimum applies to a pattern.
        Dictionary<string, string> gravity = GravityPatterns(sap);
        ReadRows(ctx, outcome, path, gravity);
        // The method is checked only for edition 5; a table with no method column leaves Method
        // null, which is not flagged.
        if (outcome.Edition == 5 && outcome.Method != null && !IsLoadBased(outcome.Method))
            outcome.Problem = "روشِ P-Δ «" + outcome.Method + "» است، نه «Iterative Based on Loads»";
        // Every gravity pattern must appear in the P-Delta option definition.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in outcome.Rows) present.Add(r.LoadPattern ?? "");
        // Snow patterns are also listed as missing when absent, although they carry no minimum.
        foreach (var kv in gravity)
            if (!present.Contains(kv.Key)) outcome.Missing.Add(kv.Key + " (" + kv.Value + ")");
        Report(ctx, outcome);
        return outcome;
    }

    private static string Export(cSapModel sap, string filePath)
    {
        try
        {
            string[] fields = null;
            int fieldsKeyListCount = 0;
            int ret = sap.DatabaseTables.GetTableForDisplayCSVFile(TableName, ref fields, "", ref fieldsKeyListCount, filePath, ",");
            // The path is returned only when the call succeeds and the file actually exists; null
            // otherwise.
            return ret == 0 && File.Exists(filePath) ? filePath : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Every dead, live or snow load pattern of the model, labelled from its
    /// load type as ETABS reports it. Empty when the call fails.
    /// </summary>
    private static Dictionary<string, string> GravityPatterns(cSapModel sap)
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            // A failed name list yields an empty dictionary, so callers see no gravity patterns at
            // all.
            if (sap.LoadPatterns.GetNameList(ref count, ref names) != 0 || names == null) return found;
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                eLoadPatternType type = eLoadPatternType.Dead;
                // A pattern whose type cannot be read is left out.
                if (sap.LoadPatterns.GetLoadType(name, ref type) != 0) continue;
                string label = LabelOf(type);
                // Names are trimmed before use as keys, and the dictionary ignores letter case.
                if (label != null) found[name.Trim()] = label;
            }
        }
        catch (Exception) { }
        return found;
    }

    private static string LabelOf(eLoadPatternType type)
    {
        // SuperDead counts as dead; Live, ReduceLive, Rooflive and PatternLive count as live; Snow
        // gets its own label; all other types get null.
        switch (type)
        {
            case eLoadPatternType.Dead:
            case eLoadPatternType.SuperDead: return "مرده";
            case eLoadPatternType.Live:
            case eLoadPatternType.ReduceLive:
            case eLoadPatternType.Rooflive:
            case eLoadPatternType.PatternLive: return "زنده";
            case eLoadPatternType.Snow: return "برف";
            default: return null;
        }
    }

    private static double RequiredFor(string label, string pattern, Dictionary<string, double> liveMin)
    {
        if (label == "زنده" && liveMin != null)
        {
            double r;
            // A live pattern found in liveMin uses its own minimum, which may be 0.4; otherwise
            // the fixed minimum for the label applies.
            if (liveMin.TryGetValue(pattern ?? "", out r)) return r;
        }
        return RequiredFor(label);
    }

    /// <summary>True when the P-Delta method is "Iterative Based on Loads".</summary>
    public static bool IsLoadBased(string method)
    {
        // Matches on the prefix, so any method text that starts with these words counts.
        return method != null && method.Trim()
            .StartsWith("Iterative Based on Loads", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The largest uniform area load of each live pattern, read in kN/m into
    /// <paramref name="intensity"/> (NaN where none was found), and from it the
    /// minimum factor per pattern: 0.4 below 5 kN/m², otherwise 0.5. The present
    /// units are switched to kN-m for the read and restored afterwards.
    /// </summary>
    private static Dictionary<string, double> LiveMinimums(cSapModel sap,
        Dictionary<string, double> intensity)
    {
        var wide = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in GravityPatterns(sap))
            if (kv.Value == "زنده") intensity[kv.Key] = double.NaN;
        // Without live patterns, nothing is read and no minimum is set.
        if (intensity.Count == 0) return wide;
        var units = sap.GetPresentUnits();
        try
        {
            sap.SetPresentUnits(eUnits.kN_m_C);
            int n = 0;
            string[] story = null, lp = null, dir = null;
            int[] id = null;
            double[] mag = null;
            // Reads the uniform loads of every area object in the group "All".
            if (sap.AreaObj.GetLoadUniform("All", ref n, ref story, ref lp, ref dir, ref id, ref mag,
                    eItemType.Group) == 0)
                for (int i = 0; i < n; i++)
                {
                    double v;
                    if (lp[i] == null || !intensity.TryGetValue(lp[i], out v)) continue;
                    double a = Math.Abs(mag[i]);
                    // Each pattern keeps the largest absolute magnitude among its loads.
                    intensity[lp[i]] = double.IsNaN(v) ? a : Math.Max(v, a);
                }
        }
        catch { }
        finally
        {
            // The caller's units are restored even when the read throws.
            sap.SetPresentUnits(units);
        }
        foreach (var kv in intensity)
            wide[kv.Key] = !double.IsNaN(kv.Value) && kv.Value > 0
                           && kv.Value < LiveHeavyKpa ? LiveLight : MinLive;
        return wide;
    }

    /// <summary>Write the minima into the copy's own P-Delta option definition
    /// through the editable table; nothing is written when it already complies.</summary>
    private static void Ensure(ControlContext ctx, cSapModel sap, PDeltaOutcome outcome)
    {
        // Pattern name ← required factor, from the patterns' own load types.
        // Snow and other patterns have no minimum and are left out.
        var required = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in GravityPatterns(sap))
        {
            double r = RequiredFor(kv.Value, kv.Key, outcome.LiveMinimum);
            // A required value of zero, as for snow, leaves the pattern out.
            if (r > 0) required[kv.Key] = r;
        }
        if (required.Count == 0)
        {
            Fail(ctx, outcome, "الگوی بارِ مرده یا زنده در مدل پیدا نشد"); return;
        }

        // The whole table is read, edited and written back.
        var log = new List<string>();
        try
        {
            int tableVersion = 0;
            string text = "";
            // tableVersion comes back from this call and is passed to SetTableForEditingCSVString.
            int csv = sap.DatabaseTables.GetTableForEditingCSVString(TableName, "", ref tableVersion, ref text, ",");
            if (csv != 0 || string.IsNullOrEmpty(text)) { Fail(ctx, outcome,
                "جدولِ «P-Delta Option Definition» برای ویرایش گرفته نشد (کد " + csv + ")"); return; }
            var lines = text.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
            var hdr = SeismicScaling.Split(lines[0]);
            var rows = lines.Skip(1).Select(l => SeismicScaling.Split(l))
                            .Select(r => { while (r.Count < hdr.Count) r.Add(""); return r; }).ToList();
            // Columns are found by a substring of the upper-cased header.
            int iPat = hdr.FindIndex(h => h.ToUpperInvariant().Contains("PATTERN"));
            int iSf  = hdr.FindIndex(h => h.ToUpperInvariant().Contains("SCALE"));
            int iConv = hdr.FindIndex(h => h.ToUpperInvariant().Contains("CONVERGENCE"));
            int iM   = hdr.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));
            if (iPat < 0 || iSf < 0) { Fail(ctx, outcome, "ستونِ Load Pattern یا ScaleFactor در جدولِ P-Δ نیست"); return; }

            // The convergence and the method are read from the first row that has them, before
            // rows without a pattern are dropped.
            string convergence = iConv < 0 ? null
                : rows.Select(r => r[iConv].Trim()).FirstOrDefault(x => x.Length > 0);
            string method = iM < 0 ? null
                : rows.Select(r => r[iM].Trim()).FirstOrDefault(x => x.Length > 0);
            rows = rows.Where(r => r[iPat].Trim().Length > 0).ToList();

            // A wrong or missing method counts as a change on its own, so the table is rewritten
            // even when every factor is high enough.
            if (!IsLoadBased(method))
                log.Add("روشِ P-Δ: «" + (string.IsNullOrEmpty(method) ? "None" : method)
                        + "» ← «Iterative Based on Loads»");

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                string name = r[iPat].Trim();
                seen.Add(name);
                double req;
                if (!required.TryGetValue(name, out req)) continue;
                double cur;
                if (!double.TryParse(r[iSf].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out cur)) cur = double.NaN;
                // Factors already at or above the minimum are kept, so a factor is never lowered.
                // For example, live 0.3 with 0.5 required becomes "0.5".
                if (!double.IsNaN(cur) && cur >= req - 1e-9) continue;
                r[iSf] = req.ToString("0.###", CultureInfo.InvariantCulture);
                log.Add(name + ": ضریب " + (double.IsNaN(cur) ? "—" : cur.ToString("0.###", CultureInfo.InvariantCulture)) + " ← " + r[iSf]);
            }
            // Gravity patterns the table does not list are added with their minimum.
            foreach (var kv in required.Where(kv => !seen.Contains(kv.Key)))
            {
                var r = Enumerable.Repeat("", hdr.Count).ToList();
                r[iPat] = kv.Key;
                r[iSf] = kv.Value.ToString("0.###", CultureInfo.InvariantCulture);
                rows.Add(r);
                log.Add(kv.Key + ": افزوده شد با ضریب " + r[iSf]);
            }

            // When nothing needs changing, the model is not written to at all.
            if (log.Count == 0)
            {
                ctx.Log("✅ P-Δ از پیش با حداقلِ بند ۳-۱۲-۱ می‌خواند — دست نخورد.");
                return;
            }

            // The first row carries the method and the convergence; the others leave them empty.
            if (rows.Count > 0)
            {
                if (iM >= 0) rows[0][iM] = "Iterative Based on Loads";
                // An existing convergence value is kept; without one, 0.001 is written.
                if (iConv >= 0) rows[0][iConv] = string.IsNullOrEmpty(convergence)
                    ? "0.001" : convergence;
                for (int i = 1; i < rows.Count; i++)
                {
                    if (iM >= 0) rows[i][iM] = "";
                    if (iConv >= 0) rows[i][iConv] = "";
                }
            }

            var sb = new System.Text.StringBuilder();
            // Every header cell and value is passed through SeismicScaling.Q before joining.
            sb.Append(string.Join(",", hdr.Select(SeismicScaling.Q))).Append("\r\n");
            foreach (var r in rows) sb.Append(string.Join(",", r.Select(SeismicScaling.Q))).Append("\r\n");
            string body = sb.ToString();
            int rc = sap.DatabaseTables.SetTableForEditingCSVString(TableName, ref tableVersion, ref body, ",");
            if (rc != 0) { Fail(ctx, outcome, "جدولِ P-Δ پس داده نشد (کد " + rc + ")"); return; }
            int n5 = 0, n6 = 0, n7 = 0, n8 = 0;
            string errs = "";
            // The edited table is applied with the first argument true, and the four counts and
            // any error text come back by ref.
            rc = sap.DatabaseTables.ApplyEditedTables(true, ref n5, ref n6, ref n7, ref n8, ref errs);
            // A nonzero code or any count in the first two counters fails the write; the other two
            // counters are not tested.
            if (rc != 0 || n5 > 0 || n6 > 0)
            {
                Fail(ctx, outcome, "اعمالِ جدولِ P-Δ خطا داد (کد " + rc + "، " + n5 + " خطای جدی، " + n6 + " خطا): "
                    + (errs ?? "").Replace("\r", " ").Replace("\n", " ").Trim());
                return;
            }
            // Changes are recorded only after the table has been applied.
            outcome.Changes.AddRange(log);
            ctx.Log("🔧 P-Δ روی کپیِ مدل با حداقلِ بند ۳-۱۲-۱ نشانده شد:");
            foreach (string s in log) ctx.Log("   • " + s);
        }
        catch (Exception ex) { Fail(ctx, outcome, ex.Message); }
    }

    private static void Fail(ControlContext ctx, PDeltaOutcome outcome, string why)
    {
        // A write failure goes into WriteProblem, apart from Problem, which Run sets when the
        // table cannot be read.
        outcome.WriteProblem = why;
        ctx.Log("⚠ P-Δ روی کپیِ مدل نوشته نشد: " + why);
    }

    /// <summary>Section 3-12-1: a dead-load pattern at least 1.0, a live-load
    /// pattern at least 0.5.</summary>
    private static double RequiredFor(string label)
    {
        // The fixed minimum without any live-load intensity; edition 4 rows use only this.
        if (label == "مرده") return MinDead;
        if (label == "زنده") return MinLive;
        return 0;   // snow and others: no minimum
    }

    private static void ReadRows(ControlContext ctx, PDeltaOutcome outcome, string path, Dictionary<string, string> gravity)
    {
        // Each line is split on commas in the same way as the header.
        string[] lines = File.ReadAllLines(path);
        if (lines.Length <= 1) return;
        string[] header = lines[0].Split(',');
        int iPattern = -1, iScale = -1, iMethod = -1;
        for (int i = 0; i < header.Length; i++)
        {
            string h = header[i].Trim().ToUpperInvariant();
            // The pattern column needs both LOAD and PATTERN; the else-if order keeps that column
            // from being taken as the scale column as well.
            if (h.Contains("LOAD") && h.Contains("PATTERN")) iPattern = i;
            else if (h.Contains("SCALE")) iScale = i;
            else if (h.Contains("AUTOMATION") || h.Contains("METHOD")) iMethod = i;
        }
        if (iPattern < 0 || iScale < 0) { outcome.Defined = false;
            outcome.Problem = "ستون‌های لازم در جدول P-Δ نبودند. ستون‌های موجود: " + string.Join(" · ", header); return; }
        outcome.Defined = true;
        int last = Math.Max(iPattern, iScale);
        for (int i = 1; i < lines.Length; i++)
        {
            string[] f = lines[i].Split(',');
            // Rows too short to hold both columns are skipped, as are rows with an empty pattern
            // or a scale that does not parse.
            if (f.Length <= last) continue;
            string pattern = f[iPattern].Trim();
            double scale;
            if (pattern.Length == 0 || !double.TryParse(f[iScale].Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out scale)) continue;
            string type;
            // A non-gravity pattern gets the type "—" and a minimum of 0, so it is never short.
            if (!gravity.TryGetValue(pattern, out type)) type = "—";   // not a gravity pattern
            outcome.Rows.Add(new PDeltaRow { LoadPattern = pattern, ScaleFactor = scale, PatternType = type,
                Required = outcome.Edition == 4 ? RequiredFor(type) : RequiredFor(type, pattern, outcome.LiveMinimum) });
            // Only the first row with a method sets it.
            if (iMethod >= 0 && f.Length > iMethod && outcome.Method == null)
            {
                string m = f[iMethod].Trim();
                if (m.Length > 0)
                {
                    outcome.Method = m;
                }
            }
        }
    }

    private static void Report(ControlContext ctx, PDeltaOutcome outcome)
    {
        if (!outcome.Defined) { ctx.Log("⚠⚠ " + outcome.Problem); return; }
        ctx.Log("P-Δ تعریف شده — " + outcome.Rows.Count + " الگوی بار"
            + (outcome.Method == null ? "" : "  ·  روش: " + outcome.Method));
        // When the outcome is Ok, one line is logged and none of the shortfall detail below is
        // written.
        if (outcome.Ok) { ctx.Log("✅ ضرایب P-Δ با حداقلِ بند ۳-۱۲-۱ می‌خوانند."); return; }
        foreach (var r in outcome.Short)
            ctx.Log("⚠ " + r.LoadPattern + " (" + r.PatternType + "): ضریب " + r.ScaleFactor.ToString("0.###")
                + " — حداقلِ بند ۳-۱۲-۱: " + r.Required.ToString("0.###"));
        foreach (string m in outcome.Missing)
            ctx.Log("⚠ الگوی ثقلیِ " + m + " در تعریف P-Δ نیست.");
        ctx.Log("⚠⚠ اثرش روی نتیجه: بارِ ثقلیِ کمتر یعنی اثر P-Δ کمتر، یعنی");
        ctx.Log("   تغییرمکان‌ها کمتر از واقعی. پس ممکن است طبقه‌ای که در جدولِ");
        ctx.Log("   زیر «قبول» شده، با ضرایبِ درست مردود شود.");
        ctx.Log("   مدلِ شما عوض نشد — تصمیم با خودتان است.");
    }

    /// <summary>θ per storey — edition 4 only; null when θ was not read.</summary>
    public static ResultTable ThetaTable(PDeltaOutcome o)
    {
        if (o == null || o.Edition != 4 || !o.ThetaRead) return null;
        var t = new ResultTable(string.Format(CultureInfo.InvariantCulture,
            "شاخصِ پایداری θ — ۲۸۰۰ ویرایش ۴ بند ۳-۶ (θmax: X {0:0.000}، Y {1:0.000}؛ Pu = 1.2D + 1.0L)",
            o.ThetaMaxX, o.ThetaMaxY),
            "طبقه", "Pu", "Δeu/h X", "Vu X", "θ X", "Δeu/h Y", "Vu Y", "θ Y", "وضعیت");
        foreach (var r in o.Theta)
        {
            // A NaN θ counts as 0 in the status value.
            double m = Math.Max(double.IsNaN(r.ThetaX) ? 0 : r.ThetaX,
                                double.IsNaN(r.ThetaY) ? 0 : r.ThetaY);
            // A comparison with NaN is false, so a missing θ never marks a storey over θmax.
            bool over = r.ThetaX > o.ThetaMaxX || r.ThetaY > o.ThetaMaxY;
            t.AddRow(r.Story, r.Pu.ToString("0", CultureInfo.InvariantCulture),
                r.DriftX.ToString("0.000000", CultureInfo.InvariantCulture),
                r.Vx.ToString("0", CultureInfo.InvariantCulture), F(r.ThetaX),
                r.DriftY.ToString("0.000000", CultureInfo.InvariantCulture),
                r.Vy.ToString("0", CultureInfo.InvariantCulture), F(r.ThetaY),
                over ? "θ > θmax" : (m > ThetaNegligible ? "P-Δ لازم" : "ناچیز"));
        }
        return t;
    }
    private static string F(double v) { return double.IsNaN(v) ? "—" : v.ToString("0.0000", CultureInfo.InvariantCulture); }

    public static ResultTable Table(PDeltaOutcome outcome)
    {
        // Edition 4 has no 1D+0.5L minimum, so its table only reports.
        var t = new ResultTable(outcome != null && outcome.Edition == 4
            ? "تنظیمات P-Δ (ویرایش ۴: حداقلِ 1D+0.5L ندارد — فقط گزارش)" : "تنظیمات P-Δ — بند ۳-۱۲-۱",
            "الگوی بار", "نوع", "ضریب فعلی", "حداقل آیین‌نامه", "وضعیت");
        if (outcome == null || !outcome.Defined)
        {
            t.AddRow("—", "—", "—", "—", "تعریف نشده");
            return t;
        }
        foreach (var r in outcome.Rows)
            t.AddRow(r.LoadPattern ?? "—", r.PatternType ?? "—", r.ScaleFactor.ToString("0.###"),
                r.Required > 0 ? r.Required.ToString("0.###") : "—",
                r.IsShort ? "کمتر از حداقل" : "قبول");
        foreach (string m in outcome.Missing)
            t.AddRow(m, "ثقلی", "—", "—", "در تعریف P-Δ نیست");
        return t;
    }

    /// <summary>
    /// What to tell the engineer: the θ summary for edition 4; for edition 5
    /// what was written into the copy, why it could not be written, or what
    /// is still short.
    /// </summary>
    public static string Summary(PDeltaOutcome outcome)
    {
        if (outcome == null) return "";
        if (outcome.Edition == 4) return Summary4(outcome);
        // This text is used only when the minima were written and the outcome now passes.
        if (outcome.Changes.Count > 0 && outcome.Ok)
            return "ℹ اثر P-Δ (بند ۳-۱۲-۱) روی کپیِ مدل نشانده شد و دریفت با آن محاسبه شد: "
                + string.Join("؛ ", outcome.Changes)
                + (outcome.LiveMinimum.Values.Any(v => v < 0.5)
                   ? " (بارِ زندهٔ کمتر از ۵ kN/m² با 0.4L، کاهشِ مجازِ همان بند)" : "")
                + ". فایلِ اصلیِ شما دست نخورد؛ مدلِ ذخیره‌شدهٔ این کنترل همین تنظیم را دارد.";
        // The write failed and the model still falls short, so the reason is given before the
        // shortfall list.
        if (outcome.WriteProblem != null && !outcome.Ok)
            return "⚠ برنامه نتوانست P-Δ را روی کپیِ مدل بنشاند ("
                   + outcome.WriteProblem + ").\n" + Unwritten(outcome);
        return Unwritten(outcome);
    }

    /// <summary>The text for a model whose P-Δ definition is missing or short.</summary>
    private static string Unwritten(PDeltaOutcome outcome)
    {
        if (!outcome.Defined)
        {
            return "⚠ اثر P-Δ در این مدل تعریف نشده است."
                + "\nبند ۳-۱۲-۱ محاسبهٔ دریفت را با اثر P-Δ الزامی می‌کند."
                + "\nاثرش روی نتیجه: بدون P-Δ، تغییرمکان‌ها کمتر از واقعی درمی‌آیند" +
                   " — پس طبقه‌ای که در جدولِ زیر «قبول» شده، ممکن است در واقع مردود باشد."
                + "\nکنترل انجام شد و جدولِ زیر معتبر است، ولی روی مدلی بدون P-Δ."
                + "\nچه کنید: در ایتبس Analyze ← P-Delta Options را تنظیم کنید و"
                + " کنترل را دوباره بگیرید."
                + " مدلِ شما اینجا عوض نشد.";
        }
        // A defined table that passes gives an empty text.
        if (outcome.Ok) return "";
        var b = new StringBuilder();
        b.Append("⚠ ضرایبِ بارِ ثقلیِ P-Δ کمتر از حداقلِ بند ۳-۱۲-۱ است");
        b.Append(" (بارِ مرده دست‌کم ").Append(MinDead.ToString("0.0"));
        b.Append(" و بارِ زنده دست‌کم ").Append(MinLive.ToString("0.0")).Append(").\n");
        foreach (var r in outcome.Short)
            b.Append("   • ").Append(r.LoadPattern).Append(" (").Append(r.PatternType).Append("): ")
             .Append(r.ScaleFactor.ToString("0.###")).Append(" به‌جای ").Append(r.Required.ToString("0.###")).Append("\n");
        foreach (string m in outcome.Missing)
            b.Append("   • ").Append(m).Append(": اصلاً در تعریف P-Δ نیست\n");
        b.Append("اثرش روی نتیجه: بارِ ثقلیِ کمتر یعنی اثر P-Δ کمتر، یعنی ");
        b.Append("تغییرمکان‌ها کمتر از واقعی — پس طبقه‌ای که «قبول» شده ممکن است ");
        b.Append("با ضرایبِ درست مردود شود.\n");
        b.Append("جدولِ دریفتِ زیر با همین ضرایبِ فعلی محاسبه شده. مدلِ شما عوض نشد.");
        return b.ToString();
    }

    /// <summary>The edition 4 summary: the largest θ against θmax (0.65/Cd, capped
    /// at 0.25) and against 0.1, and whether the model carries P-Δ.</summary>
    private static string Summary4(PDeltaOutcome o)
    {
        var inv = CultureInfo.InvariantCulture;
        // Without θ, the text still says whether the model defines P-Delta.
        if (!o.ThetaRead)
            return "ℹ شاخصِ پایداری θ (۲۸۰۰ ویرایش ۴ بند ۳-۶) حساب نشد"
                 + (o.ThetaProblem == null ? "" : ": " + o.ThetaProblem)
                 + (o.Defined ? " — مدل P-Δ دارد." : " — مدل P-Δ ندارد؛ اگر θ > ۰٫۱ باشد لازم است.");
        string head = string.Format(inv, "شاخصِ پایداری (۲۸۰۰ ویرایش ۴ بند ۳-۶، θ = Pu·Δeu/(Vu·h)، Pu = 1.2D + 1.0L): بیشینهٔ θ = {0:0.000}", o.MaxTheta);
        var b = new StringBuilder();
        // A storey over θmax outweighs the 0.1 test, and the text asks for the design to be
        // revised.
        if (o.Unstable.Count > 0)
            b.Append("✖ ").Append(head)
             .Append(string.Format(inv, " — در {0} از θmax = 0.65/Cd (X {1:0.000}، Y {2:0.000}، رابطهٔ ۳-۱۳) بیشتر است: احتمالِ ناپایداری؛ طرح باید بازنگری شود. ",
                    string.Join("، ", o.Unstable), o.ThetaMaxX, o.ThetaMaxY));
        else
            b.Append(o.Required ? "⚠ " : "✅ ").Append(head)
             .Append(string.Format(inv, " ≤ θmax (X {0:0.000}، Y {1:0.000}). ", o.ThetaMaxX, o.ThetaMaxY));
        // Below 0.1, P-Delta is not needed; above it, the model must define P-Delta.
        if (!o.Required) b.Append("θ ≤ ۰٫۱ ← اثرِ P-Δ ناچیز است و لازم نیست" + (o.Defined ? " (مدل P-Δ دارد؛ دریفت با آن حساب شد)." : "."));
        else if (o.Defined) b.Append("θ > ۰٫۱ ← اثرِ P-Δ لازم است و در مدل تعریف شده.");
        else b.Append("θ > ۰٫۱ ← اثرِ P-Δ لازم است ولی در مدل تعریف نشده — دریفت‌ها کمتر از واقعی‌اند. در ایتبس Analyze ← P-Delta Options. مدلِ شما عوض نشد.");
        return b.ToString();
    }
}
