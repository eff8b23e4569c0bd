/*
 * Checks the wall-attached columns against their demands in N-mm-C units and, unless only
 * checking, enlarges failing sections along their chain toward the base through ColumnSizing.
 * CheckAndUpgrade reads the catalog, the column map and the demands before unlocking the model,
 * lists the failing columns in the response, then calls ResizeChains with a callback that records
 * each upgrade. It also writes a report for each iteration. The finally block restores the
 * caller's units and locks the model on every exit. SizingSection, SizingColumn and SizingDemand
 * are the data shapes that ColumnSizing passes between these steps.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>بررسیِ ستون‌های متصل به دیوار در حلقهٔ بهینه‌سازی و بزرگ‌کردنِ مقطعِ ستون‌های رد
/// در طولِ زنجیرهٔ ستون تا پایه.</summary>
public static class ColumnChainUpgrade
{
    public const double PmmThreshold = 1.0;

    /// <summary>
    /// Upper bound on the longitudinal reinforcement ratio; the context cap may lower it, so a cap
    /// of 0.03 means 0.03 is used.
    /// </summary>
    public const double RhoMax = 0.04;

    /// <summary>ستون‌های متصل به دیوار را می‌سنجد و در صورتِ تجاوز، مقاطع را تغییر می‌دهد؛
    /// اگر تغییری انجام شود true برمی‌گرداند.</summary>
    public static bool CheckAndUpgrade(Etabs.Sdk.ControlContext ctx, cSapModel sap,
        List<ColumnData> allColumns, HashSet<string> wallColumns, int iteration, Wall25CheckResponse response, bool checkOnly = false)
    {
        // Saved so the finally block can put back the caller's units after switching to N-mm-C.
        eUnits oldUnits = sap.GetPresentUnits();
        try
        {
            sap.SetPresentUnits(eUnits.N_mm_C);
            var rhoMax = Math.Min(RhoMax, ColumnSizing.RhoCap(ctx));
            var catalog = ColumnSizing.Expand(sap, ColumnSizing.Catalog(sap), rhoMax,
                ColumnSizing.HxCap(ctx), false, null);
            var columns = ColumnSizing.Columns(sap, catalog);
            var demands = ColumnSizing.ReadDemands(sap, ctx.OutputFolder, catalog,
                uq => columns.TryGetValue(uq, out var c) ? c.Section : null);
            // Unlocked only after the demands are read (unlocking discards the results) so sections
            // can be changed. The finally block always re-locks it, whatever its lock state on entry.
            if (!checkOnly) sap.SetModelIsLocked(false);

            // Only wall columns that have demands are tested, and 1.000001 keeps ratios equal to
            // 1.0 within rounding from counting as failures.
            var bad = new HashSet<string>(columns.Values.Where(c =>
                wallColumns.Contains(c.Name) && demands.ContainsKey(c.Name)
                && ColumnSizing.Level(catalog[c.Section], demands[c.Name], 1.0, rhoMax) > 1.000001)
                    .Select(c => c.Name));
            // Cleared on every call so the list shows only the latest check.
            response.LastBadColumns.Clear();
            foreach (var c in columns.Values.Where(c => bad.Contains(c.Name)).OrderBy(c => c.Story).ThenBy(c => c.Label))
                response.LastBadColumns.Add($"ستون {c.Label}/{c.Story} ({c.Section}، نسبت "
                    + $"{ColumnSizing.Level(catalog[c.Section], demands[c.Name], 1.0, rhoMax):0.00})");
            // In check-only mode the failing list is filled but no section is changed and the
            // result is always false.
            if (checkOnly)
            {
                ctx.Log($"وارسیِ پایانی — ستون\u200Cهای رد: {bad.Count}");
                return false;
            }
            // With nothing failing, chain failures from an earlier iteration are cleared too.
            if (bad.Count == 0) { ctx.Log("ستون\u200Cهای متصل به دیوار همه در حد مجازند."); response.ChainFailures.Clear(); return false; }
            // A unique name may appear more than once in allColumns; the largest PMM ratio among
            // those entries is kept.
            var pmmOf = allColumns.GroupBy(c => c.UniqueName).ToDictionary(g => g.Key, g => g.Max(c => c.PMMRatio));
            var txt = new StringBuilder();
            var failures = new List<string>();
            int n = ColumnSizing.ResizeChains(sap, columns, catalog, demands, bad, 1.0, rhoMax,
                null, (c, from, to, why) => {
                    // If there is no positive ETABS ratio, the level of the old section is
                    // recomputed; if its section or demand is missing, 0 is recorded.
                    if (!pmmOf.TryGetValue(c.Name, out double ratio) || ratio <= 0)
                        ratio = catalog.TryGetValue(from, out var old) && demands.TryGetValue(c.Name, out var dd)
                            ? ColumnSizing.Level(old, dd, 1.0, rhoMax) * 1.0 : 0.0;
                    response.ColumnUpgrades.Add(new ColumnUpgradeInfo { UniqueName = c.Name, Label = c.Label, Story = c.Story,
                        OldSection = from, NewSection = to, PMMRatio = ratio, Iteration = iteration });
                    ctx.Log($"تکرار {iteration}: {c.Label}/{c.Story} {from} → {to} ({why})");
                }, null, txt, failures);
            // One file per iteration, e.g. ColumnSizing_Iter3.txt; an existing file with that name
            // is overwritten.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, $"ColumnSizing_Iter{iteration}.txt"), txt.ToString(), Encoding.UTF8);
            response.ChainFailures.Clear();
            foreach (var f in failures) { ctx.Log("   ✖ " + f); response.ChainFailures.Add(f); }
            ctx.Log($"ستون\u200Cها: {bad.Count} متجاوز، {n} تغییر (با سلسله\u200Cمراتب تا پایه)");
            // True only when at least one section was changed, which tells the caller to run
            // another iteration.
            return n > 0;
        }
        catch (Exception ex) { ctx.Log("خطا در بررسی ستون\u200Cها: " + ex.Message); return false; }
        finally { sap.SetPresentUnits(oldUnits); sap.SetModelIsLocked(true); }
    }
}
/// <summary>مقطعِ جایگزینِ ستون؛ مستطیل یا دایره.</summary>
public class SizingSection
{
    public string Name; public double B, H;          // عرض، قد (دایره: قطر در B)
    public bool Round;                                 // دایره؟
    public double Cover, Edge;
    public int N3, N2, NBars;
    public string BarName; public double BarDia, BarArea;
    public string CornerBarName; public double CornerDia, CornerArea;  // آرماتور گوشه
    public bool Designed;
    public double Fc;
    public double Fy;
    public string Mat, MatLong, MatTie;
    public string TieName; public double TieDia, TieArea;
    public double TieSpacing;
    public int Legs2, Legs3; public bool Virtual;
    public int ConfineType = 1;
    /// <summary>مساحت کل.</summary>
    public double Ag => Round ? Math.PI * B * B / 4.0 : B * H;
    /// <summary>مساحتِ آرماتورِ طولی؛ در مقطعِ مستطیلی با آرماتورِ گوشه، چهار میلگردِ گوشه
    /// با مساحتِ خودشان حساب می‌شوند.</summary>
    public double As => (!Round && CornerArea > 0 && NBars >= 4) ? (NBars - 4) * BarArea + 4 * CornerArea : NBars * BarArea;
    /// <summary>
    /// Larger of the body and corner bar diameters; with no corner bar (0) this is BarDia.
    /// </summary>
    public double MaxDia => Math.Max(BarDia, CornerDia);
    /// <summary>کوچک\u200Cترین لنگر اینرسی.</summary>
    public double Imin => Round ? Math.PI * Math.Pow(B, 4) / 64 : Math.Min(B * Math.Pow(H, 3), H * Math.Pow(B, 3)) / 12;
    /// <summary>بعد.</summary>
    public string Dims => Round ? "Ø" + (B / 10).ToString("0") : (B / 10).ToString("0") + "×" + (H / 10).ToString("0");
    /// <summary>کلون.</summary>
    public SizingSection Clone() { return (SizingSection)MemberwiseClone(); }
    /// <summary>
    /// Designed sections show a marker instead of a bar count and diameter.
    /// </summary>
    public override string ToString() { return $"{Name} ({Dims}" + (Designed ? "، طراحی" : $"، {NBars}Φ{BarDia:0}") + ")"; }
}
public class SizingColumn { public string Name; public string Section; public string Label, Story; public double Z; }
/// <summary>
/// NaN defaults keep ETABS values that were never read apart from a real zero.
/// </summary>
public class SizingDemand { public List<double[]> Rows = new List<double[]>(); public double EtabsRatio = double.NaN, EtabsRho = double.NaN; public bool Failed, ShearError;
    public SizingDemand() { Failed = false; ShearError = false; } }
