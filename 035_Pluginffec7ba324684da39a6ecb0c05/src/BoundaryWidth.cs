/*
 * Checks the wall thickness at each pier that the boundary-zone table marks as needing a boundary
 * element, and thickens failing walls in the open ETABS model. Run switches the model to N-mm
 * units and reads pier geometry from the "Pier Section Properties" table. It then builds one Row
 * per qualifying story and pier with its required minimum thickness, and returns early if none
 * fails. Failing rows are handled pier by pier from the top story down: WallProps and PierAreas
 * gather wall sections and area objects once, Current picks a pier's thickest section, and Make
 * creates a new section when no existing one of the same material is thick enough. Changed models
 * are saved under a new name, and the caller's units are restored on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

// ─────────────────────────────────────────────────────────────────────────────
// PACK_BZ_WIDTH — ۹-۲۰-۴-۴: پهنای جزءِ مرزی و ضخامتِ جدارِش
//
//   lw = طولِ دیوار، hw = ارتفاعِ کلِ دیوار، hu = ارتفاعِ طبقه، c = طولِ جزءِ مرزی
//   t_min = max(hu/16 ، 300)  اگر hw/lw ≥ 2 و c/lw ≥ 0.375
//   t_min = hu/16             در غیرِ این صورت
//   حد به بالا تا مضربِ ۵۰ میلی‌متر گرد می‌شود.
// ─────────────────────────────────────────────────────────────────────────────
public static class BoundaryWidth
{
    public const string Key = "BoundaryWidthCheck";

    /// <summary>روشن/خاموش. PACK_BZ_WIDTH=0 ؛ گزینهٔ Control همان Key.</summary>
    public static bool On(ControlContext ctx)
    {
        // The environment variable is checked first, and only the exact string "0" disables the
        // check. Any other value, or none, falls through to the control option, which defaults to
        // on.
        if (Environment.GetEnvironmentVariable("PACK_BZ_WIDTH") == "0")
            return false;
        return ctx.GetBool(Key, true);
    }

    /// <summary>
    /// One result per story and pier that needs a boundary element, with lengths in millimetres
    /// because Run works in N-mm units. From and To hold the section names before and after
    /// upgrading; both stay empty when nothing was assigned.
    /// </summary>
    public class Row
    {
        public string Story, Pier;
        public double T, Hu, Lw, Hw, C;
        /// <summary>حداقلِ ضخامتِ لازمِ جدار (میلی‌متر).</summary>
        public double TMin;
        public bool Rule300, Fail;
        public bool Upgraded, OverCap;
        public string From = "", To = "";
    }

    /// <summary>
    /// Snapshot of a Specified-type wall section, with thickness in millimetres as read. Make
    /// copies the material and shell type to any new section.
    /// </summary>
    public class WallProp
    {
        public string Name;
        public string Mat;
        public double T;
        public eShellType Shell;
    }

    /// <param name="ctx">Control</param>
    /// <param name="sap">ETABS</param>
    /// <param name="piers">جدولِ دیوارها با NeedsBoundary</param>
    /// <param name="unit">واحدِ طولِ جدول</param>
    /// <param name="saved">اگر ضخامتی عوض شده باشد ذخیره</param>
    public static List<Row> Run(ControlContext ctx, cSapModel sap, List<PierBoundary> piers, string unit, out bool saved)
    {
        saved = false;
        var rows = new List<Row>();

        // The current units are captured so the finally block can restore them after an exception
        // or an early return.
        eUnits old = sap.GetPresentUnits();
        try
        {
            // The 300 and 50 limits, the 0.5 tolerances and the centimetre cap below all assume
            // millimetres, so units must be set before any table or section is read.
            sap.SetPresentUnits(eUnits.N_mm_C);

            // ── هندسه از «مشخصاتِ حساب‌شده» ─────────────────────────────
            var raw = StressMethod.Rows(sap, ctx.OutputFolder, "Pier Section Properties");
            // Keyed "Story|Pier" case-insensitively, with values [lw, thickness, bottom z, top z].
            // Width and thickness take the larger of the bottom and top values, and a repeated key
            // keeps the last row.
            var geo = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in raw)
            {
                string key = StressMethod.Get(r, "Story") + "|" + StressMethod.Get(r, "Pier");
                geo[key] = new[]
                {
                    Math.Max(StressMethod.Num(StressMethod.Get(r, "Width Bottom")),
                             StressMethod.Num(StressMethod.Get(r, "Width Top"))),       // lw
                    Math.Max(StressMethod.Num(StressMethod.Get(r, "Thickness Bottom")),
                             StressMethod.Num(StressMethod.Get(r, "Thickness Top"))),   // t−
                    StressMethod.Num(StressMethod.Get(r, "CG Bottom Z")),              // z پایین
                    StressMethod.Num(StressMethod.Get(r, "CG Top Z"))                  // z سقف
                };
            }
            // Total wall height per pier label across all stories: the highest top z minus the
            // lowest bottom z. For example, stories spanning z 0–3200 and 3200–6400 give hw =
            // 6400.
            Dictionary<string, double> hw = geo.GroupBy(kv => kv.Key.Split('|')[1], StringComparer.OrdinalIgnoreCase)
                                               .ToDictionary(grp => grp.Key,
                                                             grp => grp.Max(kv => kv.Value[3]) - grp.Min(kv => kv.Value[2]),
                                                             StringComparer.OrdinalIgnoreCase);   // ارتفاعِ کلِ دیوار
            // Scale for the CSV length unit; boundary lengths from the table are divided by it
            // before being compared with model lengths.
            double mul = StressMethod.Scale(unit);

            // ── ۱. ترازِ CSV با ۹-۲۰-۷ ──────────────────────────────────
            foreach (var p in piers.Where(p => p.NeedsBoundary))
            {
                // Piers with no matching geometry, or with zero width or thickness, are skipped;
                // this also keeps h/lw and b/lw from dividing by zero.
                if (!geo.TryGetValue(p.Story + "|" + p.PierLabel, out var g) || g[0] <= 0 || g[1] <= 0)
                    continue;
                double lw = g[0], tMinus = g[1], hu = g[3] - g[2];
                double half = Math.Max(p.Left, p.Right) / mul;          // نصفِ جزءِ مرز از CSV — ترازِ بیشینه
                // Only the larger side counts. If it reaches a tenth of lw, c = half + 0.1·lw,
                // otherwise 2·half. With lw = 4000, half = 600 gives c = 1000, while half = 300
                // gives c = 600.
                double b = half >= 0.1 * lw ? half + 0.1 * lw : 2 * half;   // طولِ جزءِ مرزی
                double h = hw[p.PierLabel];
                // Rule300 needs both hw/lw ≥ 2 and c/lw ≥ 0.375, with a 1e-9 slack so ratios that
                // fall just short through rounding still qualify.
                var row = new Row
                {
                    Story = p.Story, Pier = p.PierLabel, T = tMinus,
                    Hu = hu, Lw = lw, Hw = h, C = b,
                    Rule300 = h / lw >= 2 - 1e-9 && b / lw >= 0.375 - 1e-9
                };
                // need is hu/16, raised to 300 when Rule300 holds; hu = 3200 gives 200, or 300
                // under Rule300.
                double need = Math.Max(hu / 16.0, row.Rule300 ? 300 : 0);
                // Subtracting 1e-9 keeps an exact multiple from being bumped up: need 300 stays
                // 300, while need 212.5 becomes 250.
                row.TMin = Math.Ceiling(need / 50 - 1e-9) * 50;         // گرد به بالا تا مضربِ ۵۰
                // Fail compares against the unrounded need with 0.5 mm slack. With hu = 3400 (need
                // 212.5), a 220 mm wall passes even though TMin is 250.
                row.Fail = tMinus < need - 0.5;
                rows.Add(row);
            }

            var fails = rows.Where(r => r.Fail).ToList();
            // With no failures the model is left locked and untouched.
            if (fails.Count == 0)
                return rows;

            // ── ۲. ارتقا ────────────────────────────────────────────────
            double cap = ctx.GetNumber("WallMaxCm", 35);
            // WallMaxCm is in centimetres (default 35, i.e. 350 mm); zero or a negative value
            // effectively lifts the cap to 1000 mm.
            double capMm = cap > 0 ? cap * 10 : 1000;

            Dictionary<string, List<string>> areas = PierAreas(sap);
            List<WallProp> walls = WallProps(sap);
            // Section and area assignments below modify the model, so it is unlocked first.
            sap.SetModelIsLocked(false);

            int changed = 0;
            // Section names are recorded before any reassignment, because an upper story's pass
            // can change lower stories' areas. Rows already thick enough when reached take their
            // From from here.
            var from = new Dictionary<Row, string>();
            foreach (var r in fails)
                if (areas.TryGetValue(r.Story + "|" + r.Pier, out var on))
                    if (Current(sap, walls, on) is var c && c != null)
                        from[r] = c.Name;

            // به ترتیبِ دیوار، از طبقهٔ بالا به پایین
            foreach (var r in fails.OrderBy(f => f.Pier).ThenByDescending(f => geo[f.Story + "|" + f.Pier][2]))
            {
                // Rows run grouped by pier, highest bottom z first, so an upper story's upgrade
                // reaches the stories below before they are visited. Requirements above the cap
                // are only flagged, never applied.
                if (r.TMin > capMm + 0.5)
                {
                    r.OverCap = true;
                    continue;
                }
                if (!areas.TryGetValue(r.Story + "|" + r.Pier, out var on) || on.Count == 0)
                    continue;
                WallProp cur = Current(sap, walls, on);
                if (cur == null)
                    continue;

                // Already thick enough, usually because an upper story's pass reassigned this
                // story, so the row counts as upgraded without further change.
                if (cur.T >= r.TMin - 0.5)
                {
                    // ضخامتِ فعلیِ مدل از پیش کافی است
                    r.Upgraded = true;
                    r.From = from.TryGetValue(r, out var f) ? f : "";
                    r.To = cur.Name;
                    continue;
                }
                // همان مصالح، نازک‌ترین ضخامتِ کافی؛ وگرنه ضخامتِ تازه ساخته می‌شود
                WallProp use = walls.Where(w => string.Equals(w.Mat, cur.Mat, StringComparison.OrdinalIgnoreCase) && w.T >= r.TMin - 0.5)
                                    .OrderBy(w => w.T).ThenBy(w => w.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                             ?? Make(sap, walls, cur, r.TMin);
                // The thinnest same-material section meeting TMin is preferred, with ties broken
                // by name. Make runs only when none exists, and a null from it leaves the row
                // unchanged.
                if (use == null)
                    continue;

                r.From = cur.Name;
                r.To = use.Name;

                // همان دیوار در این طبقه و طبقاتِ پایین‌تر
                double z = geo[r.Story + "|" + r.Pier][2];
                // Every area of this pier whose story bottom is at or below this story's bottom (1
                // mm slack) gets the new section, so the thickness carries down the wall.
                foreach (var kv in areas)
                {
                    if (!string.Equals(kv.Key.Split('|')[1], r.Pier, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!geo.TryGetValue(kv.Key, out var g2) || g2[2] > z + 1)
                        continue;
                    foreach (var name in kv.Value)
                    {
                        string prop = "";
                        if (sap.AreaObj.GetProperty(name, ref prop) != 0)
                            continue;
                        WallProp existing = walls.FirstOrDefault(x => string.Equals(x.Name, prop, StringComparison.OrdinalIgnoreCase));
                        // Areas whose section is not a known Specified wall (existing is null) are
                        // still reassigned.
                        if (existing != null && existing.T >= use.T - 0.5)
                            continue;   // بدنهٔ ضخیم‌تر را نازک نمی\u200Cکند
                        if (sap.AreaObj.SetProperty(name, use.Name, eItemType.Objectwise) == 0)
                        {
                            changed++;
                            r.Upgraded = true;
                        }
                    }
                }
            }

            // The model is saved as a separate file in the output folder only when at least one
            // area changed; saved reports whether that save returned success.
            if (changed > 0)
            {
                string path = System.IO.Path.Combine(ctx.OutputFolder, "Model_BoundaryZone.edb");
                saved = sap.File.Save(path) == 0;
                ctx.Log((saved ? "✅ " : "⚠ ذخیره نشد: ") + changed
                      + " سطحِ دیوار ضخیم\u200Cتر شد (ضخامتِ جزءِ مرزی، ۹-۲۰-۷-۴-۴) — "
                      + System.IO.Path.GetFileName(path));
            }
        }
        finally
        {
            sap.SetPresentUnits(old);
        }
        return rows;
    }

    /// <summary>
    /// Lists all area sections, keeping only Specified wall sections with positive thickness; any
    /// section GetWall can't read is skipped.
    /// </summary>
    private static List<WallProp> WallProps(cSapModel sap)
    {
        var list = new List<WallProp>();
        int n = 0; string[] names = null;
        sap.PropArea.GetNameList(ref n, ref names, 0);
        for (int i = 0; i < n; i++)
        {
            eWallPropType ptype = eWallPropType.Specified;
            eShellType stype = eShellType.ShellThin;
            string mat = "", notes = "", guid = "";
            double t = 0;
            int color = 0;
            int ret = sap.PropArea.GetWall(names[i], ref ptype, ref stype, ref mat, ref t, ref color, ref notes, ref guid);
            if (ret == 0 && ptype == eWallPropType.Specified && t > 0)
                list.Add(new WallProp { Name = names[i], Mat = mat ?? "", T = t, Shell = stype });
        }
        return list;
    }

    /// <summary>
    /// Returns the thickest known wall section among the given areas. Areas whose section is not in
    /// walls are ignored, and the result is null when none match.
    /// </summary>
    private static WallProp Current(cSapModel sap, List<WallProp> walls, List<string> areas)
    {
        WallProp pick = null;
        foreach (var name in areas)
        {
            string prop = "";
            if (sap.AreaObj.GetProperty(name, ref prop) != 0)
                continue;
            WallProp w = walls.FirstOrDefault(x => string.Equals(x.Name, prop, StringComparison.OrdinalIgnoreCase));
            if (w != null && (pick == null || w.T > pick.T))
                pick = w;
        }
        return pick;
    }

    /// <summary>ضخامتِ ترازِ مجاز را هم\u200Cجنسِ ضخامتِ فعلی می\u200Cسازد.</summary>
    private static WallProp Make(cSapModel sap, List<WallProp> walls, WallProp from, double tmm)
    {
        // Name is W plus the thickness in centimetres, e.g. 350 mm gives W35. If that is taken,
        // the material name is appended, and if that is also taken no section is made.
        string name = "W" + Math.Round(tmm / 10.0).ToString("0", CultureInfo.InvariantCulture);
        if (walls.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            name += "_" + from.Mat;
        if (walls.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            return null;    // نامِ آزادی پیدا نشد
        int ret = sap.PropArea.SetWall(name, eWallPropType.Specified, from.Shell, from.Mat, tmm, -1, "", "");
        if (ret != 0)
            return null;
        // ضرایبِ اصلاحِ مقطعِ قبلی
        double[] mods = null;
        // The source section's stiffness modifiers are copied so the new section behaves like the
        // one it replaces.
        if (sap.PropArea.GetModifiers(from.Name, ref mods) == 0 && mods != null)
            sap.PropArea.SetModifiers(name, ref mods);
        var np = new WallProp { Name = name, Mat = from.Mat, T = tmm, Shell = from.Shell };
        // Added to the shared list so later rows can reuse it and later name checks see it.
        walls.Add(np);
        return np;
    }

    /// <summary>طبقه|Pier → سطوح، فقط یک بار همهٔ سطوح را می\u200Cخواند.</summary>
    private static Dictionary<string, List<string>> PierAreas(cSapModel sap)
    {
        // Keyed "Story|Pier" case-insensitively; areas with no pier, a blank pier or the pier
        // "None", or whose label lookup fails, are left out.
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string[] names = ShearWalls.Areas(sap).ToArray();
        for (int i = 0; i < names.Length; i++)
        {
            string pier = "", label = "", story = "";
            if (sap.AreaObj.GetPier(names[i], ref pier) != 0 || string.IsNullOrWhiteSpace(pier))
                continue;
            pier = pier.Trim();
            if (pier.Equals("None", StringComparison.OrdinalIgnoreCase))
                continue;
            if (sap.AreaObj.GetLabelFromName(names[i], ref label, ref story) != 0)
                continue;
            string key = story + "|" + pier;
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<string>();
            list.Add(names[i]);
        }
        return map;
    }
}
