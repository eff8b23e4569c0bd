/*
 * Upgrades columns that fail the capacity-ratio check in repeated passes. Each pass reads current
 * frame sections and top elevations in N-mm and walks the failing columns from highest to lowest.
 * For each column it either assigns a larger catalog section, cascading the change to columns
 * below, or releases the column's top end when no larger section exists. After a pass that changed
 * something, it reruns design, rereads the failing columns minus the ignored set, and loops up to
 * MaxIterations. Units are restored in finally, and the method returns how many columns still
 * fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// مرحلهٔ ۲ — به‌کارگیری.
///
/// ستون‌ها از بالا به پایین مرتّب می‌شوند؛ اثرِ هر مقطع بر B/C از نسبتِ ظرفیتِ خمشی
/// پیش‌بینی می‌شود؛ هیچ مقطعِ کوچک‌تری به‌کار نمی‌رود؛ اگر مقطعِ بزرگ‌تری نباشد،
/// ستون مفصلی می‌شود.
/// </summary>
public static class ColumnUpgrade
{
    /// <summary>یک دسته مقطع‌کردن و چرخه. تعدادِ ستون‌های باقیمانده را برمی‌گرداند.</summary>
    public static int Batch(ControlContext ctx, cSapModel sap, string workingDirectory,
                            SCWBSettings settings, List<ProblematicColumn> columns,
                            HashSet<string> ignored, SCWBCheckResponse response)
    {
        // Math.Max guarantees at least one pass even when MaxIterations is zero or negative.
        int maxIter = Math.Max(1, settings.MaxIterations);
        int iter = 1;
        while (iter <= maxIter && columns.Count > 0)
        {
            ctx.Log($"🔁 دورِ {iter} — {columns.Count} ستون (پله‌پله)");
            // Saved so the finally block can restore it; catalog values, coordinates and the
            // numeric tolerances below all assume N and mm.
            eUnits prev = sap.GetPresentUnits();
            int upgraded = 0;
            try
            {
                sap.SetModelIsLocked(false);
                sap.SetPresentUnits(eUnits.N_mm_C); // N, mm, °C

                // ── وضعیت فعلی مدل ──
                // کاتالوگِ مقاطع (گسترش‌یافته).
                var catalog      = ColumnSizing.Expand(
                    sap, ColumnSizing.Catalog(sap),
                    ColumnSizing.RhoCap(ctx), ColumnSizing.HxCap(ctx));
                // Only frames whose GetSection succeeds and whose section is in the catalog enter
                // secOf and z; failing columns outside this set are skipped by the Where below.
                var secOf        = new Dictionary<string, string>();
                var z            = new Dictionary<string, double>();
                int n = 0; string[] names = null;
                sap.FrameObj.GetNameList(ref n, ref names);
                foreach (string name in names ?? new string[0])
                {
                    string s = "", mat = "";
                    if (sap.FrameObj.GetSection(name, ref s, ref mat) == 0 && catalog.ContainsKey(s))
                    {
                        secOf[name] = s;
                        string pi = "", pj = ""; double x = 0, y = 0, zi = 0, zj = 0;
                        sap.FrameObj.GetPoints(name, ref pi, ref pj);
                        sap.PointObj.GetCoordCartesian(pi, ref x, ref y, ref zi, "Global");
                        sap.PointObj.GetCoordCartesian(pj, ref x, ref y, ref zj, "Global");
                        z[name] = Math.Max(zi, zj);
                    }
                }
                // These maps link each column to its neighbour below and above, as built by
                // ColumnSizing, and are used for facing, chain-blocking and cascading.
                var lower = ColumnSizing.LowerMap(sap, secOf.Keys);
                var upper = ColumnSizing.UpperMap(lower);

                // بالاترین طبقه اول.
                var cmp = Comparer<SizingSection>.Create(ColumnSizing.Smaller);
                // Top story first; each pick is followed by CascadeDown, so lower columns already
                // reflect upper changes when their turn comes in this pass.
                foreach (var col in columns.Where(c => secOf.ContainsKey(c.UniqueName))
                                           .OrderByDescending(c => z[c.UniqueName]))
                {
                    var cur = catalog[secOf[col.UniqueName]];
                    var above = ColumnSizing.Facing(
                        upper.TryGetValue(col.UniqueName, out var up) && secOf.ContainsKey(up)
                            ? catalog[secOf[up]] : null,
                        col.UniqueName);

                    // بارِ محوریِ مرجع از مقاومتِ خودِ مقطع.
                    double P  = 0.1 * cur.Fc * cur.Ag;
                    // The reference load P is 0.1·f'c·Ag of the current section and is held fixed
                    // for every candidate, so capacities compare at one load. For example, 30 MPa
                    // × 250000 mm² gives 750000 N. Designed sections are credited with 1% of Ag as
                    // steel; the others use their actual As.
                    double MinMc(SizingSection sec, bool major)
                    {
                        double steel = sec.Designed ? 0.01 * sec.Ag : sec.As;
                        return ColumnSizing.MnAxis(sec, steel, P, major);
                    }
                    double m3 = MinMc(cur, true), m2 = MinMc(cur, false);
                    // A non-positive capacity would make the ratio divisions meaningless, so the
                    // column is left for this pass.
                    if (m3 <= 0 || m2 <= 0) continue;
                    // پیش‌بینیِ B/C پس از تغییرِ مقطع: با ستونِ بالایی نسبت بر میانگینِ
                    // ظرفیت‌ها تقسیم می‌شود، وگرنه بر نسبتِ ظرفیتِ همین ستون.
                    double after(double bc, double k) =>
                        above != null ? bc * 2 / (1 + k) : bc / k;
                    // Takes the worse axis. With a column above, ratio 1.6 and capacity gain 1.2
                    // give 1.6·2/2.2 ≈ 1.45; without one, 1.6/1.2 ≈ 1.33.
                    Func<SizingSection, double> predict = s =>
                        Math.Max(after(col.BCMajorRatio, MinMc(s, true)  / m3),
                                 after(col.BCMinorRatio, MinMc(s, false) / m2));

                    // A candidate must share the Designed flag, differ by name, and pass NoShrink
                    // and Supports. It must also be strictly larger: Ag more than 1 mm² bigger, or
                    // else no fewer bars, bar diameter not smaller (0.01 tolerance) and As more
                    // than 1 mm² bigger. The list is sorted smallest first by
                    // ColumnSizing.Smaller.
                    var candidates = catalog.Values
                        .Where(s => s.Designed == cur.Designed && s.Name != cur.Name
                                    && ColumnSizing.NoShrink(s, cur)
                                    && ColumnSizing.Supports(s, above)
                                    && (cur.Designed ? s.Ag > cur.Ag + 1
                                        : (s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01
                                           && s.As > cur.As + 1)))
                        .OrderBy(s => s, cmp)
                        .ToList();
                    if (candidates.Count == 0)
                    {
                        // An already-articulated column is not released or counted again, so it no
                        // longer adds to upgraded.
                        if (response.UpgradedColumns.Any(u => u.UniqueName == col.UniqueName && u.WasArticulated))
                            continue;
                        ctx.Log($"   ⚠️ {col.Label}/{col.Story}: مقطعِ بزرگ\u200Cتری نیست → مفصلی کردن");
                        Articulate(ctx, sap, col.UniqueName);
                        response.TotalArticulated++;
                        response.UpgradedColumns.Add(new SCWBColumnUpgradeInfo {
                            UniqueName = col.UniqueName, Label = col.Label, Story = col.Story,
                            OldSection = cur.Name, NewSection = "ARTICULATED", WasArticulated = true, Iteration = iter });
                        // Counting articulation as a change makes the pass rerun design instead of
                        // stopping.
                        upgraded++;
                        continue;
                    }

                    // فقط مقاطعی که زنجیرِ ستون‌های پایینی را مسدود نمی‌کنند؛
                    // اگر همه مسدودند، شکستِ زنجیر گزارش می‌شود.
                    var unblocked = candidates.Where(s =>
                        ColumnSizing.ChainBlocker(col.UniqueName, s, secOf, lower,
                                                  catalog) == null).ToList();
                    // When every candidate blocks the chain below, the reason is taken from the
                    // smallest candidate's blocker, stored once, and the column is left unchanged.
                    if (unblocked.Count == 0)
                    {
                        string reason = $"ستون {col.Label}/{col.Story}: " +
                            ColumnSizing.ChainFailure(sap,
                                ColumnSizing.ChainBlocker(col.UniqueName, candidates[0], secOf,
                                                          lower, catalog), secOf);
                        ctx.Log($"   ✖ {reason} — ستون دست نخورد");
                        if (!response.ChainFailures.Contains(reason)) response.ChainFailures.Add(reason);
                        continue;
                    }
                    // The smallest unblocked section whose predicted ratio beats the current one
                    // by more than 1e-6 is chosen; if none does, the smallest unblocked one is
                    // used so the column still steps up.
                    var pick = unblocked.FirstOrDefault(s => predict(s) < predict(cur) - 1e-6)
                               ?? unblocked[0];
                    // A nonzero return leaves secOf, the catalog and the response untouched for
                    // this column.
                    if (ColumnSizing.Assign(sap, col.UniqueName, pick) != 0)
                    { ctx.Log($"   ✖ SetSection {col.UniqueName}"); continue; }
                    // مقطعِ تازه به کاتالوگ افزوده می‌شود تا در ادامه شناخته شود.
                    if (!catalog.ContainsKey(pick.Name)) catalog[pick.Name] = pick;
                    ctx.Log($"   ↗ پله: {col.Label}/{col.Story} {cur.Name} → {pick.Name} ← B/C ≈ {predict(pick):F2}");
                    response.UpgradedColumns.Add(new SCWBColumnUpgradeInfo {
                        UniqueName = col.UniqueName, Label = col.Label, Story = col.Story,
                        OldSection = cur.Name, NewSection = pick.Name, Iteration = iter });
                    // Updated before CascadeDown so the cascade and later columns in this pass see
                    // the new section.
                    secOf[col.UniqueName] = pick.Name;
                    upgraded++;
                    // The returned count of columns changed below is added to this pass's total.
                    // Each change is reported through the first callback and each chain failure,
                    // stored once, through the second.
                    upgraded += ColumnSizing.CascadeDown(sap, col.UniqueName, secOf, lower, catalog, null,
                        (f, a, b) =>
                        {
                            string lb = "", st = ""; sap.FrameObj.GetLabelFromName(f, ref lb, ref st);
                            ctx.Log($"   ↓ سلسله‌مراتب: {lb}/{st} {a} → {b}");
                            response.UpgradedColumns.Add(new SCWBColumnUpgradeInfo {
                                UniqueName = f, Label = lb, Story = st, OldSection = a, NewSection = b,
                                Iteration = iter });
                        },
                        (f, why) =>
                        {
                            ctx.Log($"   ✖ سلسله‌مراتب: {why}");
                            if (!response.ChainFailures.Contains(why)) response.ChainFailures.Add(why);
                        });
                }
            }
            finally { sap.SetPresentUnits(prev); }

            // With nothing changed, rerunning design would give the same list, so the loop ends.
            if (upgraded == 0) { ctx.Log("   هیچ ستونی تغییر نکرد."); break; }

            response.TotalUpgraded += upgraded;
            DesignRun.Run(ctx, sap);
            // Ignored columns are filtered out so exempted ones never re-enter the upgrade list.
            columns = JointDesignSummary.GetProblematicColumns(ctx, sap, workingDirectory, settings)
                .Where(c => !ignored.Contains(c.UniqueName)).ToList();
            ctx.Log(columns.Count == 0
                ? "✅✅ همهٔ ستون‌ها جوابگو شدند"
                : $"   ⚠ هنوز {columns.Count} ستون");
            iter++;
        }
        // Zero means every remaining column passed the last design run.
        return columns.Count;
    }

    /// <summary>
    /// مفصلی‌کردن: آزادسازیِ T، M22 و M33 در سرِ بالاییِ ستون (J)؛ سرِ پایین گیردار می‌ماند.
    /// ایتبس ستونِ رهاشده را از کنترلِ B/C معاف نمی‌کند.
    /// </summary>
    public static void Articulate(ControlContext ctx, cSapModel sap, string uniqueName)
    {
        try
        {
            // F1=T و M2/M3 در سرِ J رها می‌شوند؛ I مقیّد می‌ماند.
            bool[] startReleases = { false, false, false, false, false, false };
            bool[] releases = { false, false, false, true, true, true };
            // Zero partial-fixity springs at both ends mean the released DOFs are fully free.
            double[] start = { 0, 0, 0, 0, 0, 0 };
            double[] end = { 0, 0, 0, 0, 0, 0 };
            // A nonzero return writes no log line; exceptions are logged and not rethrown.
            int ret = sap.FrameObj.SetReleases(uniqueName, ref startReleases, ref releases, ref start, ref end, eItemType.Objects);
            if (ret == 0)
                ctx.Log("   🔗 مفصلی شد: سرِ بالا (J) — T، M22 و M33 آزاد؛ سرِ پایین گیردار. ⚠ ایتبس ستونِ رهاشده را از B/C معاف نمی‌کند");
        }
        catch (Exception ex) { ctx.Log($"خطا در ArticulateColumn: {ex.Message}"); }
    }
}
