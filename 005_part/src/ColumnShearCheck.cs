using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// برشِ ستون — مرحلهٔ کنترل/طراحی.
///   • خواندنِ نیازِ برشیِ خاموت (VMajRebar/VMinRebar) از جدول «Concrete Column Design Summary».
///   • اگر خاموتِ موجود کافی نباشد، ابتدا آرایشِ خاموت (قطر، گام، تعدادِ ساق) با همان مقطع تقویت می‌شود.
///   • اگر هیچ آرایشی کافی نباشد، مقطعِ بزرگ‌تری از کاتالوگ در محدودهٔ سقفِ ابعادیِ کاربر انتخاب
///     و ستون‌های زیرین هم به‌ترتیب بزرگ می‌شوند.
///   • پس از هر تغییرِ ابعاد، تحلیل و طراحی دوباره اجرا و کنترل تکرار می‌شود.
/// </summary>
public class ShearRow
{
    public string Name;
    public string Label;   // مرجعِ چیدمان
    public string Story;
    public string Section; // مقطعِ فعلیِ ستون
    public string Action;  // Ø14@80 × 3×4 / ابعاد b×h → b'×h' / مقطعِ بزرگ‌تری نیست …
    public double ReqMaj, ReqMin; // Av/s (mm²/mm)
    public double ProvMaj, ProvMin;
    public bool Error;     // خطای برش در خروجیِ ایتبس — کنترل ناقص
}

public static class ColumnShearCheck
{
    /// <summary>
    /// Counts every re-analysis across calls. It is never reset here.
    /// </summary>
    public static int Analyses;
    /// <param name="maxIterations">تعدادِ دورهای ارتقا</param>
    public static int Run(ControlContext ctx, cSapModel sap, bool special, int maxIterations,
                          DimensionCaps caps, List<ShearRow> rows,
                          out int tiesChanged, out int dimsChanged)
    {
        tiesChanged = 0; dimsChanged = 0;
        int remaining = 0;
        // At least one upgrade round runs even when maxIterations is zero or negative.
        int iterations = Math.Max(1, maxIterations);
        // سقفِ ابعادیِ کاربر برای هر ستون
        Func<string, SizingSection, bool> capOk = caps == null || caps.Count == 0 ? null :
            ((Func<string, SizingSection, bool>)((col, s) => caps.Within(col, s.B / 10.0, s.H / 10.0)));
        // One extra round re-checks the result. In that round ties may still change, but
        // dimensions never do.
        for (int iter = 1; iter <= iterations + 1; iter++) // آخرین دور فقط وارسی
        {
            bool watch = iter > iterations;
            // rows keeps only the last round's results.
            rows.Clear();
            eUnits units = sap.GetPresentUnits();
        // Only a dimension change sets this. A round with only tie changes ends the loop without
        // re-analysis.
        bool changed = false;
        remaining = 0;
        try
        {
            // Demand (Av/s) then comes in mm²/mm, matching section sizes in mm.
            sap.SetPresentUnits(eUnits.N_mm_C);
                var demand = ReadDemand(sap, ctx.OutputFolder);
            // The finally block restores the caller's units even on this throw.
            if (demand.Count == 0)
                throw new Exception("جدولِ «Concrete Column Design Summary» ِ ایتبس خوانده نشد یا VMajRebar/VMinRebar ندارد — برشِ ستون کنترل نشد.");

            sap.SetModelIsLocked(false);
            var catalog = ColumnSizing.Expand(sap, ColumnSizing.Catalog(sap), ColumnSizing.RhoCap(ctx), ColumnSizing.HxCap(ctx), false);
            var columns = ColumnSizing.Columns(sap, catalog);
            var secOf = columns.ToDictionary(c => c.Key, c => c.Value.Section);
            var lower = ColumnSizing.LowerMap(sap, secOf.Keys);
            var inOrder = Comparer<SizingSection>.Create(ColumnSizing.Smaller);

            // Columns are handled from the top down, so an upper column's cascade sizes the lower
            // ones before they are visited.
            foreach (var col in columns.Values.OrderByDescending(cx => cx.Z))
            {
                // Columns missing from the design summary are skipped and not reported.
                if (!demand.TryGetValue(col.Name, out ShearRow r)) continue;
                var cur = catalog[secOf[col.Name]];
                if (cur.Round) continue; // مقطعِ دایره‌ای کنترل نمی‌شود
                r.Label = col.Label; r.Story = col.Story; r.Section = cur.Name;
                r.ProvMaj = Provided(cur, true); r.ProvMin = Provided(cur, false);
                // A shear error in the output fails the check whatever the numbers say. The 1e-6
                // margin absorbs rounding.
                bool demandOk = !r.Error && r.ProvMaj >= r.ReqMaj - 1e-6 && r.ProvMin >= r.ReqMin - 1e-6;
                rows.Add(r);
                // Sections in design mode are never upgraded here. A failing one only counts as
                // remaining.
                if (demandOk || cur.Designed) { if (!demandOk) { r.Action = "حالتِ Design — اول چیدمانِ میلگرد"; remaining++; } continue; }

                // گام‌۱: خاموت
                var better = r.Error ? null : PickTies(cur, r.ReqMaj, r.ReqMin, special);
                if (better != null)
                {
                    if (!catalog.ContainsKey(better.Name)) catalog[better.Name] = better;
                    // If Assign fails, the column keeps its old ties and no larger section is
                    // tried.
                    if (ColumnSizing.Assign(sap, col.Name, catalog[better.Name]) == 0)
                    {
                        tiesChanged++;
                        r.Action = "خاموت: Ø" + better.TieDia.ToString("0") + "@" + better.TieSpacing.ToString("0") + " ساق " + better.Legs2 + "×" + better.Legs3;
                        r.ProvMaj = Provided(better, true); r.ProvMin = Provided(better, false);
                        secOf[col.Name] = better.Name;
                    }
                    continue;
                }
                if (watch) { r.Action = "ابعادِ بزرگ\u200Cتر لازم است — سقفِ " + iterations + " دورِ ارتقا پر شد"; remaining++; continue; }

                // گام‌۲: مقطعِ بزرگ‌تر
                var ups = catalog.Values.Where(s => !s.Designed && s.Ag > cur.Ag + 1&&ColumnSizing.NoShrink(s,cur) && s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01)
                                 .OrderBy(s => s, inOrder).ToList();
                if (ups.Count == 0) { r.Action = "مقطعِ بزرگ\u200Cتری نیست"; remaining++; continue; }
                var cuppedUps = capOk == null ? ups : ups.Where(s => capOk(col.Name, s)).ToList();
                if (cuppedUps.Count == 0) { r.Action = "سقفِ ابعادیِ کاربر — مقطعِ بزرگ\u200Cترِ مجاز نیست"; remaining++; continue; }
                // The smallest allowed section whose change can be carried down the lower columns.
                var chosen = cuppedUps.FirstOrDefault(s => ColumnSizing.ChainBlocker(col.Name, s, secOf, lower, catalog, capOk) == null); // نخستین مقطعی که زنجیرهٔ ستون‌های زیرین را نمی‌شکند
                if (chosen == null)
                {
                    // The reported reason comes from the smallest capped candidate.
                    r.Action = ColumnSizing.ChainFailure(sap, ColumnSizing.ChainBlocker(col.Name, cuppedUps[0], secOf, lower, catalog, capOk), secOf); // ستون دست نمی‌خورد
                    ctx.Log("   ✖ " + col.Label + "/" + col.Story + ": " + r.Action + " — ستون دست نخورد");
                    remaining++; continue;
                }
                if (ColumnSizing.Assign(sap, col.Name, chosen) != 0) { r.Action = "SetSection نشد"; remaining++; continue; }
                if (!catalog.ContainsKey(chosen.Name)) catalog[chosen.Name] = chosen;
                // Setting changed forces re-analysis and design before the next round.
                secOf[col.Name] = chosen.Name; dimsChanged++; changed = true;
                r.Action = "ابعاد: " + cur.Name + " → " + chosen.Name + " (پله)";
                // ستون‌های زیرین هم به‌ترتیب بزرگ می‌شوند
                dimsChanged += ColumnSizing.CascadeDown(sap, col.Name, secOf, lower, catalog, capOk, (f, a, b) => ctx.Log("   ↓ سلسله\u200Cمراتب: " + f + " " + a + " → " + b), (f, why) => { ctx.Log("   ✖ سلسله\u200Cمراتب: " + why); r.Action += " — ✖ " + why; remaining++; });
            }
        }
        finally { sap.SetPresentUnits(units); }
        ctx.Log("برشِ ستون — " + (watch ? "دورِ وارسی" : "دورِ " + iter) + ": " + rows.Count + " ستون، خاموتِ تازه " + tiesChanged + "، ابعادِ تازه " + dimsChanged + (remaining > 0 ? "، مانده " + remaining : ""));
            if (!changed) break; // همگرا شد — دورِ پایانی
            // The model is re-analysed and redesigned so the next ReadDemand sees demand for the
            // new sections.
            sap.SetModelIsLocked(false);
            sap.Analyze.RunAnalysis();
            Analyses++;
            sap.DesignConcrete.StartDesign();
        }
        return remaining;
    }

    /// <summary>قطرهای خاموت و گام‌های خاموت (mm)</summary>
    public static readonly double[] TieSizes = { 10, 12, 14 };
    /// <summary>
    /// Kept widest first. PickTies stops at the first spacing that passes.
    /// </summary>
    public static readonly double[] Spacings = { 150, 125, 100, 90, 80, 75 };

    /// <summary>ظرفیتِ خاموت در واحدِ طول: تعدادِ ساق × سطحِ خاموت / گام</summary>
    public static double Provided(SizingSection s, bool major)
    {
        // A missing spacing or tie area gives zero capacity, so any positive demand fails.
        if (s.TieSpacing <= 0 || s.TieArea <= 0) return 0;
        // Example: 4 legs of Ø12 (113.1 mm²) at 100 mm give 4.52 mm²/mm.
        return (major ? s.Legs2 : s.Legs3) * s.TieArea / s.TieSpacing;
    }

    /// <summary>سقفِ گامِ خاموت</summary>
    private static double S0(SizingSection s, bool special)
    {
        double a = Math.Min(s.B, s.H);
        // Ordinary case: min(8·db, 200, a/2). For db 20 and a 400 column this gives 160.
        if (!special) return Math.Min(Math.Min(8 * s.BarDia, 200), a / 2);
        double bc = Math.Max(0, s.B - 2 * s.Edge), hc = Math.Max(0, s.H - 2 * s.Edge);
        double hx = Math.Max(s.Legs2 > 1 ? bc / (s.Legs2 - 1) : bc, s.Legs3 > 1 ? hc / (s.Legs3 - 1) : hc);
        // Held between 100 and 150. hx 200 gives 150, and hx 350 or more gives 100.
        double ssup = Math.Max(100, Math.Min(150, 100 + (350 - hx) / 3));
        // Example: db 20, a 400, ssup 150 give min(120, 100, 150) = 100.
        return Math.Min(Math.Min(6 * s.BarDia, a / 4), ssup);
    }

    /// <summary>کم‌مصرف‌ترین آرایشِ خاموت با همان مقطعِ بتن و همان میلگرد که هر دو راستا را تأمین کند؛
    /// اگر همان خاموتِ فعلی باشد null</summary>
    public static SizingSection PickTies(SizingSection cur, double reqMaj, double reqMin, bool special)
    {
        double s0 = S0(cur, special);
        // Bars of 34 mm or more need ties of at least 12 mm.
        double minDia = cur.BarDia >= 34 ? 12 : 10;
        SizingSection best = null; double bestL = double.MaxValue;
        foreach (var d in TieSizes.Where(x => x >= minDia - 0.01))
        {
            double a = Math.PI * d * d / 4;
            // Legs run from just over half the bars on a face up to all of them: N3 = 5 tries 3 to
            // 5.
            for (int l3 = cur.N3 / 2 + 1; l3 <= cur.N3; l3++)
                for (int l2 = cur.N2 / 2 + 1; l2 <= cur.N2; l2++)
                    foreach (double s in Spacings.Where(x => x <= s0 + 1e-6))
                    {
                        if (l3 * a / s < reqMaj - 1e-6 || l2 * a / s < reqMin - 1e-6) continue; // Ash/s در هر راستا
                        // Tie volume per length, used as the cost to minimise.
                        double L = (l3 * cur.H + l2 * cur.B) * a / s;
                        // A strict comparison keeps the earliest tie at equal cost: smaller
                        // diameter, then fewer legs.
                        if (L < bestL - 1e-9) { bestL = L; best = Variant(cur, d, a, s, l3, l2); }
                        // Spacings run widest first, so the first that passes gives the lowest L
                        // for these legs.
                        break; // گامِ ریزتر L بزرگ‌تری می‌دهد
                    }
        }
        // Returning null for the current ties sends the caller on to a larger section.
        if (best != null && best.TieDia == cur.TieDia && Math.Abs(best.TieSpacing - cur.TieSpacing) < .5
            && best.Legs2 == cur.Legs2 && best.Legs3 == cur.Legs3)
            return null; // همان خاموتی که داریم
        return best;
    }

    /// <summary>همان مقطع با آرایشِ خاموتِ تازه</summary>
    private static SizingSection Variant(SizingSection cur, double d, double a, double s, int l2, int l3)
    {
        string mem = ColumnSizing.LayoutName(cur.B, cur.H, cur.NBars, cur.BarDia);
        // A shallow copy keeps bars, cover and materials. Only the tie fields below are replaced.
        var c = cur.Clone();
        c.Name = mem + "-S" + d.ToString("0") + "@" + s.ToString("0") + "-" + l2 + "x" + l3;
        c.TieName = d.ToString("0"); c.TieDia = d; c.TieArea = a; c.TieSpacing = s;
        // Edge is the distance to the bar centre: cover + tie + half bar. S0 uses it for the core
        // size.
        c.Legs2 = l2; c.Legs3 = l3; c.Edge = cur.Cover + d + cur.BarDia / 2; c.Virtual = true;
        return c;
    }

    /// <summary>
    /// نیازِ طراحیِ خاموت از جدولِ «Concrete Column Design Summary» ایتبس:
    /// بیشینهٔ VMajRebar و VMinRebar هر ستون و پرچمِ خطای برش.
    /// </summary>
    private static Dictionary<string, ShearRow> ReadDemand(cSapModel sap, string folder)
    {
        var rows = new Dictionary<string, ShearRow>();
        string code = ""; sap.DesignConcrete.GetCode(ref code);
        // An empty code falls back to this name so the table lookup still has a suffix.
        if (string.IsNullOrEmpty(code)) code = "ACI 318-14";
        string name = "Concrete Column Design Summary - " + code;
        string tmp = Path.Combine(folder, "_colshear_summary.csv");
        string[] fields = new string[0];
        int ver = 0;
        // Any failure returns an empty set, and Run then throws.
        if (sap.DatabaseTables.GetTableForDisplayCSVFile(name, ref fields, "", ref ver, tmp, ",") != 0 || !File.Exists(tmp))
            return rows;
        var lines = File.ReadAllLines(tmp);
        if (lines.Length < 2) return rows;
        var head = lines[0].Split(',').Select(x => x.Trim('"', ' ')).ToList();
        int iName = head.IndexOf("UniqueName"), iVm = head.IndexOf("VMajRebar"), iVn = head.IndexOf("VMinRebar");
        int iErr = head.IndexOf("ErrMsg"), iSta = head.IndexOf("Status");
        if (iName < 0 || iVm < 0 || iVn < 0) return rows;
        for (int i = 1; i < lines.Length; i++)
        {
            var p = lines[i].Split(',');
            if (p.Length <= Math.Max(iName, Math.Max(iVm, iVn))) continue;
            string key = p[iName].Trim('"', ' ');
            // A column appears once per station and combination. Only the largest demand is kept.
            if (!rows.TryGetValue(key, out var r)) rows[key] = r = new ShearRow { Name = key };
            r.ReqMaj = Math.Max(r.ReqMaj, Num(p[iVm]));
            r.ReqMin = Math.Max(r.ReqMin, Num(p[iVn]));
            // پیامِ خطای برش در ErrMsg یا Status
            string em = (iErr < p.Length && iErr >= 0 ? p[iErr] : "") + " " + (iSta >= 0 && iSta < p.Length ? p[iSta] : "");
            // Any text mentioning shear, other than "No Message", flags the column.
            if (em.IndexOf("shear", StringComparison.OrdinalIgnoreCase) >= 0 &&
                em.IndexOf("No Message", StringComparison.OrdinalIgnoreCase) < 0) r.Error = true;
        }
        return rows;
    }

    /// <summary>
    /// Blank or unparsable cells read as 0, parsed with invariant culture.
    /// </summary>
    private static double Num(string s)
        => double.TryParse((s ?? "").Trim('"', ' '), System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out var v) ? v : 0;
}
