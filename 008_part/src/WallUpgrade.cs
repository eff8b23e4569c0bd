/*
 * Thickens failing shear-wall piers step by step on the model that is loaded. Run sets units to N
 * and mm, reads every specified wall section and groups the shear-wall areas by story|pier. It
 * then loops: it checks each pier from exported ETABS tables, moves each failing pier's areas to
 * the next thicker section of the same material, saves, and analyses again. The loop stops when
 * nothing fails, nothing can grow, or the iteration cap is reached. A rows dictionary keeps each
 * pier's first and latest section across rounds. ApplyToModel then opens another model file and
 * writes the new sections of upgraded piers that passed the last check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/*
 * ارتقای مقطعِ دیوارِ برشی روی مدلِ ۵۰٪.
 *
 * هر Pier/طبقه‌ای که در سنجش رد شود، یک پلهٔ ضخیم‌تر از *همان جنسِ بتن* می‌گیرد،
 * مدل ذخیره و دوباره تحلیل می‌شود، تا همه پاس شوند یا به سقفِ تکرار برسیم.
 */
public static class WallUpgrade
{
    /// <summary>
    /// The cap is tested only after a check, so the loop runs at most six checks and five analyses:
    /// rounds 1 to 5 each upgrade and analyse, and round 6 only checks and then sets HitLimit.
    /// </summary>
    public const int MaxIterations = 5;

    // حداقل/حداکثرِ نسبتِ میلگردِ دیوار: 0.25٪ تا 4٪.
    public const double RhoMin = 0.0025;
    public const double RhoMax = 0.04;

    /// <summary>
    /// Any exception ends in Note and a log line instead of escaping, and the finally block
    /// restores the caller's units on every path, the early return included.
    /// </summary>
    public static WallUpgradeOutcome Run(ControlContext ctx, cSapModel sap, string savedPath)
    {
        var outcome = new WallUpgradeOutcome();
        var u0 = sap.GetPresentUnits();
        try
        {
            // N_mm_C makes section thickness T and the fc and fy read from materials N and mm
            // values, and the default fy of 400 in RebarFy assumes the same units.
            sap.SetPresentUnits(eUnits.N_mm_C);
            // Read once, so this list is the fixed ladder of sections that Next can choose from in
            // every round.
            var props = WallProps(sap);
            var groups = PierAreas(sap);
            if (groups.Count == 0) { outcome.Note = "Pier ِ دیوارِ برشی پیدا نشد."; return outcome; }

            ctx.Log("=== ارتقای مقطعِ دیوار روی مدلِ ۵۰٪ ===");
            ctx.Log("مقطع‌های دیوارِ مدل: " + string.Join("، ",
                props.OrderBy(p => p.Mat).ThenBy(p => p.T).Select(p => p.Name + " ("
                    + p.T.ToString("0", CultureInfo.InvariantCulture) + " mm، " + p.Mat + ")")));

            // Lives across rounds, so OldSection stays the section the pier had when it first
            // failed, while NewSection and Steps build up.
            var rows = new Dictionary<string, WallUpgradeRow>(StringComparer.OrdinalIgnoreCase);
            int iter = 1;
            while (true)
            {
                // Replaced every round, so after the loop Checks always holds the result of the
                // most recent analysis.
                outcome.Checks = Check(ctx, sap, groups);
                outcome.Iterations = iter;
                var failing = outcome.Checks.Where(c => !c.Ok).ToList();
                ctx.Log("سنجشِ " + iter + ": " + outcome.Checks.Count + " Pier/طبقه، " + failing.Count + " رد");
                if (failing.Count == 0) break;
                if (iter > MaxIterations) { outcome.HitLimit = true; break; }

                int grown = 0;
                // The model is unlocked before section assignments change, because a model that
                // has been analysed cannot be edited while locked.
                sap.SetModelIsLocked(false);
                foreach (var f in failing)
                {
                    string key = f.Story + "|" + f.Pier;
                    List<string> areas;
                    if (!groups.TryGetValue(key, out areas)) continue;
                    WallUpgradeRow row;
                    if (!rows.TryGetValue(key, out row))
                    {
                        row = new WallUpgradeRow { Story = f.Story, Pier = f.Pier,
                            OldSection = f.Section, NewSection = f.Section, Reason = f.Reason };
                        row.Areas.AddRange(areas);
                        rows[key] = row; outcome.Rows.Add(row);
                    }
                    // Sections are read again from the model, so a pier that stepped last round
                    // steps on from its new section and not its original one.
                    var cur = CurrentProps(sap, areas);
                    // Example: if the pier's areas use 250 mm and 300 mm C30 sections, Next starts
                    // from the 300 mm one, and from 350 and 400 mm C30 sections it returns 350.
                    WallProp next = Next(props, cur);
                    if (next == null)
                    {
                        // NoBigger makes the warning appear only once per pier, even if the pier
                        // keeps failing in later rounds.
                        if (!row.NoBigger) ctx.Log("⚠ " + f.Pier + " / " + f.Story + ": مقطعِ بزرگ‌تری از "
                            + f.Section + " در مدل نیست (" + f.Reason + ")");
                        row.NoBigger = true;
                        continue;
                    }
                    // Count runs the lambda on every area, so each area gets the new section, and
                    // only calls that return 0 are counted.
                    int set = areas.Count(a =>
                        { int r = sap.AreaObj.SetProperty(a, MaterialGuard.Area(sap, a, next.Name), eItemType.Objects); return r == 0; });
                    // Steps and NewSection change only when at least one area really took the new
                    // section.
                    if (set > 0)
                    {
                        ctx.Log("↑ " + f.Pier + " / " + f.Story + ": " + f.Section + " → " + next.Name + " (" + f.Reason + ")");
                        row.NewSection = next.Name; row.Steps++; grown++;
                    }
                }
                // If no pier can grow, the loop ends with failing Checks but HitLimit stays false.
                if (grown == 0) break;  // هیچ چیز قابل عوض کردن نماند

                // Saves to savedPath when one is given, otherwise over the open file, and a save
                // error is only logged before analysis goes on.
                int sRet = string.IsNullOrEmpty(savedPath) ? sap.File.Save()
                                           : sap.File.Save(savedPath);
                if (sRet != 0) ctx.Log("⚠ ذخیرهٔ مدل کد " + sRet + " داد.");
                ctx.Log("اجرای تحلیل ...");
                // A failed analysis throws into the outer catch, which leaves Rows partly filled
                // and the Failed flags unset.
                if (sap.Analyze.RunAnalysis() != 0) throw new Exception("تحلیل بعد از ارتقای دیوار انجام نشد");
                AnalysisCounter.Analyses++;
                outcome.Analyses++;
                iter++;
            }

            // آخرین سنجش را بر اساسِ وضعیتِ فعلی علامت بزن
            foreach (var row in outcome.Rows)
                row.Failed = outcome.Checks.Any(c => !c.Ok
                    && string.Equals(c.Story, row.Story, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Pier, row.Pier, StringComparison.OrdinalIgnoreCase));

            ctx.Log(outcome.Upgraded == 0 ? "✅ هیچ دیواری ارتقا لازم نداشت."
                : "✅ " + outcome.Upgraded + " Pier/طبقه ارتقا یافت؛ " + outcome.Failing + " مورد هنوز رد"
                  + (outcome.HitLimit ? " (سقفِ تکرار)" : ""));
        }
        catch (Exception ex) { outcome.Note = "ارتقای دیوار کامل نشد: " + ex.Message; ctx.Log("⚠ " + outcome.Note); }
        finally { sap.SetPresentUnits(u0); }
        return outcome;
    }

    /// <summary>مقطعِ ارتقایافتهٔ دیوار را روی مدلِ اصلی می‌نشاند.</summary>
    public static int ApplyToModel(ControlContext ctx, cSapModel sap, string modelPath, WallUpgradeOutcome o)
    {
        // فقط دیوارهایی که سنجشِ آخرشان پاس شد روی مدلِ اصلی می‌نشینند.
        var failing = new HashSet<string>(o.Checks.Where(c => !c.Ok).Select(c => c.Story + "|" + c.Pier),
            StringComparer.OrdinalIgnoreCase);
        // Rows with Steps of zero are left out, including piers that had no bigger section from
        // the start.
        var solved = o.Rows.Where(r => r.Steps > 0 && !failing.Contains(r.Story + "|" + r.Pier)).ToList();
        // Returns 0 when there is nothing to apply or no file, −1 when opening fails or an
        // exception occurs, and otherwise the number of areas that took a section.
        if (solved.Count == 0 || string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath)) return 0;
        try
        {
            // Opening the file replaces the model held by sap, and area names from the upgraded
            // model are used unchanged on it.
            if (sap.File.OpenFile(modelPath) != 0) return -1;
            sap.SetModelIsLocked(false);
            int n = 0;
            foreach (var r in solved)
                foreach (var a in r.Areas)
                    if (sap.AreaObj.SetProperty(a, MaterialGuard.Area(sap, a, r.NewSection), eItemType.Objects) == 0) n++;
            // A save error is only logged, and n is still recorded and returned.
            if (sap.File.Save(modelPath) != 0)
                ctx.Log("⚠ ذخیرهٔ مدلِ اصلی بعد از ارتقای دیوار کد خطا داد.");
            ctx.Log("✅ مقطعِ " + n + " سطحِ دیوار روی مدلِ اصلی نشست: " + Path.GetFileName(modelPath));
            o.AppliedToModel = n;
            return n;
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ مقطع‌های دیوار روی مدلِ اصلی ننشست: " + ex.Message);
            return -1;
        }
    }

    // ---------- سنجش ----------

    /// <summary>نیازیِ طولی و نسبتِ برش را از جدول‌های ETABS می‌سازد.</summary>
    private static List<WallCheck> Check(ControlContext ctx, cSapModel sap, Dictionary<string, List<string>> groups)
    {
        var out1 = new List<WallCheck>();
        LoadCaseSelection.SelectAllForOutput(ctx, sap);   // باید واقعاً لود‌کیسِ کامل را دید
        var folder = ctx.OutputFolder;

        // ترکیب‌های طراحیِ دیوار: فقط همین‌ها را ملاک می‌گیریم.
        var combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The combo name is looked up under three column names in turn, and rows with none of them
        // are ignored.
        foreach (var c in Rows(sap, folder, "Shear Wall Design Load Combination Data"))
        {
            string nm = Get(c, "Combo Name"); if (nm == "") nm = Get(c, "Combo"); if (nm == "") nm = Get(c, "Name");
            if (nm != "") combos.Add(nm);
        }
        var sections = Rows(sap, folder, "Pier Section Properties");
        var pForces = Rows(sap, folder, "Pier Forces");
        // The exception reaches Run's catch, which ends the whole upgrade with a Note.
        if (sections.Count == 0 || pForces.Count == 0)
            throw new Exception("جدولِ Pier Forces یا Pier Section Properties خالی بود");

        // اگر جدولِ ترکیب‌ها نیامد، ردیف‌هایی که نوعِ حالتشان ترکیب است ملاک‌اند.
        Func<Dictionary<string, string>, bool> isDesign = r =>
            combos.Count > 0 ? combos.Contains(Get(r, "Output Case"))
                             : Get(r, "Case Type").IndexOf("Comb", StringComparison.OrdinalIgnoreCase) >= 0;
        if (combos.Count == 0) ctx.Log("ℹ جدولِ ترکیب\u200Cهای طراحیِ دیوار نیامد — همهٔ ترکیب\u200Cها به کار رفت.");

        // fy میلگردِ دیوار (پیش‌فرض: 400)
        double fy = RebarFy(sap);

        // بتنِ هر مقطع از خودِ مدل
        var fcOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Forces are grouped by the same story|pier key that PierAreas builds, so a table pier
        // with no matching shear-wall areas is dropped.
        foreach (var g in pForces.Where(isDesign).GroupBy(r => Get(r, "Story") + "|" + Get(r, "Pier"), StringComparer.OrdinalIgnoreCase))
        {
            List<string> ag;
            if (!groups.TryGetValue(g.Key, out ag)) continue;   // Pier محاسباتیِ این مدل نیست
            var parts = g.Key.Split('|');
            // هندسهٔ Pier از Pier Section Properties: بیشینهٔ بالا و پایین
            var prop = sections.FirstOrDefault(r => string.Equals(Get(r, "Story"), parts[0], StringComparison.OrdinalIgnoreCase)
                && string.Equals(Get(r, "Pier"), parts[1], StringComparison.OrdinalIgnoreCase));
            if (prop == null) continue;
            // For a tapered pier, the larger of the bottom and top width and thickness is used.
            double lw = Math.Max(Num(Get(prop, "Width Bottom")), Num(Get(prop, "Width Top")));
            double tw = Math.Max(Num(Get(prop, "Thickness Bottom")), Num(Get(prop, "Thickness Top")));
            string mat = Get(prop, "Material");
            double fc;
            // fc is cached per material for one Check call, and a material that Fc cannot read
            // gives 0, which skips the pier on the next line.
            if (!fcOf.TryGetValue(mat, out fc)) fcOf[mat] = fc = Fc(sap, mat);
            if (lw <= 0 || tw <= 0 || fc <= 0) continue;

            // Each combination row becomes a triple for WallPmm.RequiredRho: P with its sign
            // flipped, and the absolute values of M3 and M2.
            var pmm = g.Select(r => new[] { -Num(Get(r, "P")), Math.Abs(Num(Get(r, "M3"))), Math.Abs(Num(Get(r, "M2"))) }).ToList();
            // The largest absolute V2 over all design combinations is compared with one fixed
            // capacity.
            double v2 = g.Max(r => Math.Abs(Num(Get(r, "V2"))));
            // Example: fc 30, lw 3000 and tw 250 give 0.75 × 0.83 × 5.477 × 0.8 × 750000 ≈ 2.05 ×
            // 10⁶, so a V2 of 1.0 × 10⁶ gives VRatio ≈ 0.49.
            double vRd = 0.75 * 0.83 * Math.Sqrt(fc) * 0.8 * lw * tw;
            out1.Add(new WallCheck
            {
                Story = parts[0], Pier = parts[1],
                Section = string.Join("/", CurrentProps(sap, ag).Select(p => p.Name).Distinct()),
                L = lw, T = tw,
                RhoReq = WallPmm.RequiredRho(lw, tw, fc, fy, pmm, RhoMin, RhoMax),
                VRatio = vRd > 0 ? v2 / vRd : 9.99
            });
        }
        // The sort is by pier name only, so stories of the same pier stay in grouping order.
        return out1.OrderBy(c => c.Pier).ToList();
    }

    // ---------- مقطع و بتن از خودِ مدل ----------

    private sealed class WallProp { public string Name; public string Mat; public double T; }

    /// <summary>
    /// Keeps only area properties that GetWall can read, that are of Specified type and that have a
    /// positive thickness, so slab and deck properties drop out.
    /// </summary>
    private static List<WallProp> WallProps(cSapModel sap)
    {
        var list = new List<WallProp>();
        int n = 0; string[] names = null;
        sap.PropArea.GetNameList(ref n, ref names, 0);
        for (int i = 0; i < n; i++)
        {
            eWallPropType t = eWallPropType.Specified; eShellType sh = eShellType.ShellThin;
            string mat = "", notes = "", guid = ""; double T = 0; int col = 0;
            if (sap.PropArea.GetWall(names[i], ref t, ref sh, ref mat, ref T, ref col, ref notes, ref guid) != 0) continue;
            if (t != eWallPropType.Specified || T <= 0) continue;
            list.Add(new WallProp { Name = names[i], Mat = mat ?? "", T = T });
        }
        return list;
    }

    /// <summary>
    /// Builds a fresh WallProp list on each call and returns distinct sections, which can be empty
    /// when the areas use no specified wall section.
    /// </summary>
    private static List<WallProp> CurrentProps(cSapModel sap, List<string> areas)
    {
        var byName = WallProps(sap).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var cur = new List<WallProp>();
        foreach (var a in areas)
        {
            string p = "";
            if (sap.AreaObj.GetProperty(a, ref p) != 0) continue;
            WallProp wp;
            if (byName.TryGetValue(p ?? "", out wp) && !cur.Contains(wp)) cur.Add(wp);
        }
        return cur;
    }

    /// <summary>پلهٔ بعدیِ ضخامت از خودِ مدل، برای همان جنسِ بتن.</summary>
    private static WallProp Next(List<WallProp> props, List<WallProp> current)
    {
        // With no known current section there is no step to take, so Run marks the pier as having
        // no bigger section.
        if (current.Count == 0) return null;
        var top = current.OrderByDescending(p => p.T).First();   // بزرگ‌ترین مقطعِ این دیوار
        // A section must be more than 0.5 mm thicker to count as a step, and when thicknesses tie
        // the lower name in case-insensitive order wins.
        return props.Where(p => string.Equals(p.Mat, top.Mat, StringComparison.OrdinalIgnoreCase) && p.T > top.T + 0.5)
                    .OrderBy(p => p.T).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }

    /// <summary>Pier‌های دیوارهای برشیِ مدل، به تفکیکِ طبقه و نام.</summary>
    private static Dictionary<string, List<string>> PierAreas(cSapModel sap)
    {
        // The key uses the story from the area label and the trimmed pier name, so it matches
        // Check only when these agree with the Story and Pier columns of the tables.
        var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in ShearWalls.Areas(sap))
        {
            string pier = "", label = "", story = "";
            if (sap.AreaObj.GetPier(a, ref pier) != 0 || string.IsNullOrWhiteSpace(pier)) continue;
            pier = pier.Trim();
            // Areas whose pier label is None are left out.
            if (pier.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;
            if (sap.AreaObj.GetLabelFromName(a, ref label, ref story) != 0) continue;
            string key = story + "|" + pier;
            List<string> ag;
            if (!dict.TryGetValue(key, out ag)) dict[key] = ag = new List<string>();
            ag.Add(a);
        }
        return dict;
    }

    // ---------- مصالح از خودِ مدل ----------

    private static double Fc(cSapModel sap, string mat)
    {
        // Returns the material's fc, or 0 when GetOConcrete_1 fails.
        double fc = 0, e = 0, U = 0, A = 0, fcsFactor = 0, sLimit = 0, eFactor = 0;
        int fcsType = 0, lunits = 0; bool light = false;
        return sap.PropMaterial.GetOConcrete_1(mat, ref fc, ref light, ref fcsFactor, ref fcsType,
            ref lunits, ref sLimit, ref e, ref U, ref A, ref eFactor, 0) == 0 ? fc : 0;
    }

    /// <summary>
    /// Takes the highest fy among all rebar materials, and falls back to 400 when there are none or
    /// none can be read.
    /// </summary>
    private static double RebarFy(cSapModel sap)
    {
        double best = 0; int n = 0; string[] names = null;
        sap.PropMaterial.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            eMatType t = eMatType.Concrete; int ign = 0; string c = "", n2 = "";
            if (sap.PropMaterial.GetMaterial(names[i], ref t, ref ign, ref c, ref n2) != 0 || t != eMatType.Rebar) continue;
            double fy = 0, fu = 0, efy = 0, efu = 0, strainHard = 0, strainUlt = 0, finalSlope = 0;
            int ssType = 0, ssHysType = 0; bool caltrans = false;
            if (sap.PropMaterial.GetORebar_1(names[i], ref fy, ref fu, ref efy, ref efu, ref ssType, ref ssHysType,
                ref strainHard, ref strainUlt, ref finalSlope, ref caltrans, 0) != 0) continue;
            best = Math.Max(best, fy);
        }
        return best > 0 ? best : 400;
    }

    /// <summary>
    /// Each table is exported to a CSV in the output folder, so "Pier Forces" becomes
    /// _wallup_Pier_Forces.csv, and every later row becomes a case-insensitive header-to-cell
    /// dictionary.
    /// </summary>
    private static List<Dictionary<string, string>> Rows(cSapModel sap, string folder, string key)
    {
        var list = new List<Dictionary<string, string>>();
        string csv = CsvReader.ExportTable(sap, key, Path.Combine(folder, "_wallup_" + key.Replace(" ", "_") + ".csv"));
        if (csv == null) return list;
        // A missing export or a file with only a header gives an empty list, which Check treats as
        // no data.
        var data = CsvReader.Read(csv); if (data.Count < 2) return list;
        var header = data[0].Select(h => h.Trim()).ToArray();
        for (int i = 1; i < data.Count; i++)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Cells are trimmed, and a short row simply has fewer keys, which Get then reads as
            // empty strings.
            for (int j = 0; j < header.Length && j < data[i].Length; j++) d[header[j]] = data[i][j].Trim();
            list.Add(d);
        }
        return list;
    }
    private static string Get(Dictionary<string, string> r, string k) { string v; return r.TryGetValue(k, out v) ? v : ""; }
    /// <summary>
    /// Text that cannot be parsed as an invariant-culture number becomes 0, which makes zero widths
    /// and thicknesses skip the pier.
    /// </summary>
    private static double Num(string s) { double d; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; }
}
