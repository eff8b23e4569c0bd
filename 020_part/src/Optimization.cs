using Etabs.Sdk;
using ETABSv1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Optimization loop for column PMM ratio control:
/// Analyses the model, controls every column, enlarges the failing ones and re-analyses — until every
/// column is within the allowed PMM ratio or the iteration count is reached.
/// </summary>
public static class Optimization
{
    /// <summary>The upgrade reason written into the report for columns replaced because their EXISTING
    /// section is not a concrete rectangular/circular column (and "allow creating new column sections"
    /// was on).</summary>
    public const string NewSectionReason = "مقطعِ ستونیِ تازه";

    /// <summary>How many times the model has been analysed in this run (every iteration analyses once).</summary>
    public static int Analyses;

    /// <summary>Shown in the Station column for a column whose design failed with an ETABS shear error.</summary>
    public const string ShearErrorTag = "خطای برشِ ایتبس";

    /// <summary>Shown in the Station column for a column whose section is SMALLER than the
    /// one above it — column-hierarchy (strong-column) violation, fixed by upgrading this column.</summary>
    public const string HierarchyTag = "سلسله‌مراتب";

    public static void Run(ControlContext ctx, cSapModel sap, string workingDirectory, PMMRatioParameters parameters, PMMRatioState state, out int completedIterations)
    {
        completedIterations = 0;
        // Raised to at least one so the loop always analyses and checks once. This changes the
        // caller's parameters object.
        if (parameters.MaxIterations < 1) parameters.MaxIterations = 1;

        // Runs once, before any analysis. It can throw, and it can swap sections, so the catalog
        // is read again at the top of each iteration.
        PrepareColumns(ctx, sap, workingDirectory, parameters, state);

        for (int iteration = 1; iteration <= parameters.MaxIterations; iteration++)
        {
            // Set before the work, so after an early return this holds the iteration that ended
            // the run.
            completedIterations = iteration;
            state.CurrentIteration = iteration;
            ctx.Log("دورِ " + iteration + " از " + parameters.MaxIterations + ": تحلیل و طراحی…");

            RunAnalysisAndDesign(ctx, sap);
            // The sizing reads below take section sizes in N-mm units. Setting them here means
            // they do not depend on what the analysis or design left active.
            sap.SetPresentUnits(eUnits.N_mm_C);

            var catalog = ColumnSizing.Expand(sap, ColumnSizing.Catalog(sap), parameters.RhoMax, ColumnSizing.HxCap(ctx), parameters.AllowNewColumnSections, null);
            var columns = ColumnSizing.Columns(sap, catalog);
            var demands = ColumnSizing.ReadDemands(sap, workingDirectory, catalog,
                                                   n => columns.ContainsKey(n) ? columns[n].Section : null);
            // A missing demand makes Problematic skip that column. With no demands at all every
            // column would look passing, so this stops the run instead of reporting a false pass.
            if (columns.Count > 0 && demands.Count == 0)
                throw new Exception("جدول‌های طراحیِ ستونِ ایتبس خوانده نشد — PMM کنترل نشد.");
            var problematic = Problematic(columns, catalog, demands, parameters);
            // Rebuilt every iteration, so after the loop it holds only the last analysis's
            // failures.
            state.FinalProblematic = problematic.Select(n => Row(columns[n], catalog, demands, parameters)).ToList();
            ctx.Log(problematic.Count == 0
                ? "✅ همهٔ ستون‌ها در حد مجازند."
                : "   " + problematic.Count + " ستون از " + columns.Count + " بیش از حد: " +
                  string.Join("، ", problematic.Take(12).Select(u => columns[u].Label + "/" + columns[u].Story)) +
                  (problematic.Count > 12 ? " …" : ""));

            // Column hierarchy (strong-column / weak-beam): a column can never be SMALLER than the one
            // above it.
            var breaks = HierarchyBreaks(sap, columns, catalog, new HashSet<string>(problematic));
            if (breaks.Count > 0)
            {
                state.FinalProblematic.AddRange(breaks);
                ctx.Log("   ⚠ سلسله‌مراتب: " + breaks.Count + " ستونِ زیرین بالایی‌اش را پشتیبانی نمی‌کند: " +
                    string.Join("، ", breaks.Take(12).Select(r => r.Label + "/" + r.Story + " (" + r.DesignSect + ")")));
            }

            if (problematic.Count == 0 && breaks.Count == 0)
            {
                // Cleared so failures from an earlier resize do not appear on a passing result.
                state.ChainFailures.Clear();
                return; // Every column is within the allowed ratio and hierarchy holds.
            }
            // No resize happens on the last iteration, because no later analysis would confirm it.
            // The rows from this analysis stay as the final result.
            if (iteration == parameters.MaxIterations)
            {
                ctx.Log("⚠ به سقفِ " + parameters.MaxIterations + " دور رسید؛ " + state.FinalProblematic.Count + " ستون مانده است.");
                return;
            }

            var report = new StringBuilder();
            // Cleared so it lists only this iteration's chain failures.
            state.ChainFailures.Clear();
            // B and H are in mm here, so dividing by 10 passes centimetres to the caps (450 mm →
            // 45).
            int changed = ColumnSizing.ResizeChains(sap, columns, catalog, demands, new HashSet<string>(problematic), parameters.PMMRatioLimit, parameters.RhoMax,
                (frame, sec) => state.Caps.Within(frame, sec.B / 10, sec.H / 10),
                (c, from, to, why) => state.RecordUpgrade(c.Name, c.Label, c.Story, from, to, why),
                state.CapBlocked, report, state.ChainFailures);
            // One file per iteration, numbered by iteration, so earlier reports are not
            // overwritten.
            TextFiles.Save(ctx, workingDirectory, "Sizing_Iteration_" + iteration + ".txt", report.ToString());
            foreach (string failure in state.ChainFailures)
                ctx.Log("   ✖ " + failure);
            // Nothing changed, so another analysis would give the same result; the run stops
            // early.
            if (changed == 0) { ctx.Log("هیچ ستونی قابلِ ارتقا نبود — مقطعِ بزرگ‌تری در مدل تعریف نشده یا سقفِ ابعادی مانع است" + (parameters.AllowNewColumnSections ? "." : " (گزینهٔ «اجازهٔ ساختِ مقطعِ ستونِ تازه» خاموش است).")); return; }
            ctx.Log("   " + changed + " ستون تغییر کرد (با سلسله‌مراتب تا پایه)؛ دورِ بعد برای تأیید.");
        }
    }

    /// <summary>One-time column preparation before the optimization loop: concrete columns whose section
    /// is not in the catalog are only reported when the model already has known column sections; otherwise,
    /// when new column sections are allowed, they get newly created sections (C{b}X{h}-{n}T{d}) in the most
    /// used material of their current sections, and the run stops when none could be created.</summary>
    static void PrepareColumns(ControlContext ctx, cSapModel sap, string workingDirectory, PMMRatioParameters parameters, PMMRatioState state)
    {
        sap.SetPresentUnits(eUnits.N_mm_C);
        var catalog = ColumnSizing.Catalog(sap);
        var unlisted = ColumnSizing.UnlistedConcreteColumns(sap, catalog);
        if (unlisted.Count == 0) return;
        string list = string.Join("، ", unlisted.Take(8).Select(kv => Label(sap, kv.Key) + " (" + kv.Value + ")")) + (unlisted.Count > 8 ? " …" : "");
        // New sections are only created when the model has no known column at all. If any known
        // column exists, unlisted ones are just logged and left unchecked.
        if (ColumnSizing.Columns(sap, catalog).Count > 0)
        {
            ctx.Log("⚠ " + unlisted.Count + " ستونِ بتنی مقطعِ ستونیِ شناخته‌شده ندارند و کنترل نمی‌شوند: " + list);
            return;
        }
        if (!parameters.AllowNewColumnSections)
            throw new Exception("مدل " + unlisted.Count + " ستونِ بتنی دارد ولی هیچ مقطعِ ستونیِ شناخته‌شده‌ای ندارد (مستطیلی یا دایره‌ای با آرماتورِ ستونی و نامی که با B شروع نشود): " + list + " — PMM کنترل نشد. مقطع‌های ستون را تعریف کنید یا گزینهٔ «اجازهٔ ساختِ مقطعِ ستونِ تازه» را روشن کنید.");

        // The material most used by the unlisted sections is chosen. Failed lookups give "" and
        // are dropped, so primary is null when none could be read.
        var materials = unlisted
            .Select(kv => { string m = ""; return sap.PropFrame.GetMaterial(kv.Value, ref m) == 0 ? m : ""; })
            .Where(m => m != "").GroupBy(m => m).OrderByDescending(g => g.Count()).Select(g => g.Key);
        string primary = materials.FirstOrDefault();
        // New sections are always allowed here because the option was already checked above.
        var expanded = ColumnSizing.Expand(sap, catalog, parameters.RhoMax, ColumnSizing.HxCap(ctx), true, primary);
        var add = new StringBuilder();
        int adopted = ColumnSizing.AdoptUnlisted(sap, unlisted, expanded,
            (f, from, to) => { string label = "", story = ""; sap.FrameObj.GetLabelFromName(f, ref label, ref story); state.RecordUpgrade(f, label, story, from, to, NewSectionReason); },
            add);
        TextFiles.Save(ctx, workingDirectory, "Sizing_NewSections.txt", add.ToString());
        if (adopted == 0)
            throw new Exception("مدل " + unlisted.Count + " ستونِ بتنی بی‌مقطعِ ستونی دارد و مقطعِ ستونیِ تازه‌ای ساخته نشد (بتن یا میلگردِ مدل، یا ابعادِ ۳۵ تا ۱۰۰ سانت — Sizing_NewSections.txt): " + list + " — PMM کنترل نشد.");
        ctx.Log("   " + adopted + " ستونِ بتنی مقطعِ ستونیِ تازه گرفت (C{b}X{h}-{n}T{d}، کم‌فولادترین چیدمان).");
    }

    static string Label(cSapModel sap, string frame)
    {
        string story = "", label = "";
        // Falls back to the frame's own name when the label lookup fails.
        return sap.FrameObj.GetLabelFromName(frame, ref label, ref story) == 0 ? label + "/" + story : frame;
    }

    public static void RunAnalysisAndDesign(ControlContext ctx, cSapModel sap)
    {
        // Unlocked so the analysis can rerun after section changes.
        sap.SetModelIsLocked(false);
        LoadCaseSelection.SelectAllForOutput(ctx, sap);
        int ret = sap.Analyze.RunAnalysis();
        if (ret != 0) throw new Exception("خطا در اجرای آنالیز. کد خطا: " + ret);
        // Counted only after a successful analysis, before design is attempted.
        Analyses++;
        ret = sap.DesignConcrete.StartDesign();
        if (ret != 0) throw new Exception("خطا در اجرای طراحی. کد خطا: " + ret);
    }

    /// <summary>Columns whose check level (PMM ratio against the PMM limit, or steel ratio against RhoMax for
    /// ρ-designed sections) exceeds 1, ordered from the highest column down.</summary>
    static List<string> Problematic(Dictionary<string, SizingColumn> columns, Dictionary<string, SizingSection> catalog, Dictionary<string, SizingDemand> demands, PMMRatioParameters p)
    {
        var bad = new List<string>();
        foreach (var c in columns.Values)
        {
            SizingDemand d;
            if (!demands.TryGetValue(c.Name, out d)) continue;
            // The small tolerance keeps a level sitting exactly at the limit from failing through
            // rounding. Columns without a demand are skipped and never count as failing.
            if (ColumnSizing.Level(catalog[c.Section], d, p.PMMRatioLimit, p.RhoMax) > 1.000001) bad.Add(c.Name);
        }
        // Highest column first, so chains are handled top-down.
        return bad.OrderByDescending(u => columns[u].Z).ToList();
    }

    /// <summary>Report rows for columns whose section is smaller than the one above (hierarchy
    /// violations) — minimal rows so the status counts them and they can show in table 1. Skipped:
    /// columns already flagged for sizing (skip).</summary>
    static List<CSVRowData> HierarchyBreaks(cSapModel sap, Dictionary<string, SizingColumn> columns, Dictionary<string, SizingSection> catalog, HashSet<string> skip)
    {
        var rows = new List<CSVRowData>();
        foreach (var link in ColumnSizing.LowerMap(sap, columns.Keys))
        {
            SizingColumn upper, lower;
            // Links where either end is not a known column are ignored, as are lower columns
            // already being resized.
            if (!columns.TryGetValue(link.Key, out upper) || !columns.TryGetValue(link.Value, out lower) || skip.Contains(lower.Name)) continue;
            if (!ColumnSizing.Supports(catalog[lower.Section], ColumnSizing.Facing(catalog[upper.Section], lower.Name)))
                rows.Add(new CSVRowData { UniqueName = lower.Name, Label = lower.Label, Story = lower.Story, DesignSect = lower.Section, Station = HierarchyTag, PMMRatio = 0 });
        }
        return rows;
    }

    /// <summary>One report row; PMM is the ratio for PMM columns, the steel ratio for ρ columns; the Station
    /// column tells which ("PMM" or "ρ٪").</summary>
    static CSVRowData Row(SizingColumn c, Dictionary<string, SizingSection> catalog, Dictionary<string, SizingDemand> demands, PMMRatioParameters p)
    {
        var s = catalog[c.Section]; var d = demands[c.Name];
        // Counts as a shear failure only when the design both failed and reported the shear error.
        bool failed = d.Failed && d.ShearError;
        return new CSVRowData
        {
            UniqueName = c.Name, Label = c.Label, Story = c.Story, DesignSect = c.Section,
            PMMRatio = failed && !s.Designed && !double.IsNaN(d.EtabsRatio) ? d.EtabsRatio : ColumnSizing.Level(s, d, p.PMMRatioLimit, p.RhoMax) * (s.Designed ? p.RhoMax * 100 : p.PMMRatioLimit),
            Station = failed ? ShearErrorTag : (s.Designed ? (d.Failed ? "O/S — ρ٪" : "ρ٪") : (d.Failed ? "خطای طراحی" : "PMM")),
            NoValue = d.Failed && double.IsNaN(s.Designed ? d.EtabsRho : d.EtabsRatio)
        };
    }
}
