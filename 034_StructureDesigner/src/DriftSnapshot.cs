/*
 * Turns story drift results into a verdict per story and direction. DriftVerdict.Take exports the
 * drift table to a CSV in the run's working directory and refreshes the torsional irregularity. It
 * builds a static report and, for dynamic analysis, a dynamic one from the same CSV. Both are then
 * folded into a DriftSnapshot. Folding ORs the failure flags and keeps the largest
 * drift-to-allowable ratio for each story and direction, so a problem in either analysis marks the
 * story as failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// خلاصهٔ داوریِ دریفت: برای هر طبقه، جهت‌های دارای مشکل و نسبتِ دریفت به حدِّ مجاز.
/// </summary>
public class DriftSnapshot
{
    public DriftReport Static;
    public DriftReport Dynamic;
    /// <summary>هیچ‌کدام از حالت‌ها داده‌ای نداشتند — داوری معنی ندارد.</summary>
    public bool NoData;
    /// <summary>
    /// The outer key is the story name, ignoring case; the inner key is "X" or "Y".
    /// </summary>
    public Dictionary<string, Dictionary<string, bool>> Fails = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>نسبتِ دریفتِ هر طبقه/جهت به کرانِ مجاز (بیش از 1 یعنی تجاوز از حد).</summary>
    public Dictionary<string, double> Ratios = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yields only the reports that were built; Dynamic stays null for static analysis.
    /// </summary>
    public IEnumerable<DriftReport> Reports
    {
        get { return new[] { Static, Dynamic }.Where(r => r != null); }
    }

    /// <summary>
    /// With no data, every story counts as failing. A story with no entry passes. Null or empty
    /// dirs means a failure in any direction counts.
    /// </summary>
    public bool IsFailing(string story, ICollection<string> dirs)
    {
        if (NoData) return true;
        Dictionary<string, bool> d;
        if (!Fails.TryGetValue(story, out d)) return false;
        if (dirs == null || dirs.Count == 0) return d.Values.Any(v => v);
        return dirs.Any(dir => d.TryGetValue(dir, out bool f) && f);
    }

    /// <summary>
    /// Returns a new set on every call, and an empty one for an unknown story, so callers can
    /// change it freely.
    /// </summary>
    public HashSet<string> FailingDirs(string story)
    {
        Dictionary<string, bool> d;
        if (!Fails.TryGetValue(story, out d)) return new HashSet<string>();
        return new HashSet<string>(d.Where(kv => kv.Value).Select(kv => kv.Key));
    }

    /// <summary>
    /// Lists the stories with at least one failing direction, ordered through
    /// StoryList.BottomToTop.
    /// </summary>
    public List<string> FailingStories()
    {
        return StoryList.BottomToTop(Fails.Where(kv => kv.Value.Values.Any(v => v)).Select(kv => kv.Key).ToList());
    }
}

public static class DriftVerdict
{
    public static DriftSnapshot Take(ControlContext ctx, cSapModel sap, DriftState state, int floorCount, string fileName = "FinalStoryDrifts.csv", bool quiet = true)
    {
        var snap = new DriftSnapshot();
        var csv = state.FilePath(fileName);
        StoryDrifts.Export(ctx, sap, csv);
        RefreshPlan(ctx, sap, state, quiet);
        snap.Static = StoryDrifts.BuildReport(ctx, state, csv, floorCount, "استاتیکی", quiet);
        if (state.Settings.AnalysisType == DriftSettings.DynamicCode)
            snap.Dynamic = StoryDrifts.BuildReport(ctx, state, csv, floorCount, "دینامیکی", quiet);

        // NoData is true unless at least one report has data and a non-empty story list.
        snap.NoData = !snap.Reports.Any(r => !r.NoData && r.StoryDrifts.Count > 0);

        foreach (var r in snap.Reports)
            foreach (var s in r.StoryDrifts)
            {
                if (string.IsNullOrEmpty(s.StoryName)) continue;
                // Any direction other than "Y" is filed under X.
                string dir = (s.Direction == "Y") ? "Y" : "X";

                if (!snap.Fails.TryGetValue(s.StoryName, out Dictionary<string, bool> byDir))
                    snap.Fails[s.StoryName] = byDir = new Dictionary<string, bool>();

                // Once a direction fails in any report, it stays failed.
                byDir[dir] = (byDir.TryGetValue(dir, out bool prev) && prev) || s.HasProblem;

                string key = s.StoryName + "|" + dir;
                // For example, a drift of 0.006 against an allowable 0.005 gives 1.2. An allowable
                // of zero or less gives 0.
                double ratio = (s.AllowableRatio > 0d) ? s.DriftRatio / s.AllowableRatio : 0d;
                snap.Ratios[key] = snap.Ratios.TryGetValue(key, out double prev2) ? Math.Max(prev2, ratio) : ratio;
            }
        return snap;
    }

    /// <summary>
    /// نامنظمیِ پیچشی را پس از هر تغییرِ سختی از مدلِ به‌روز دوباره می‌خواند و در
    /// <c>state.PlanIrregularity</c> می‌گذارد.
    /// </summary>
    public static void RefreshPlan(ControlContext ctx, cSapModel sap, DriftState state, bool quiet)
    {
        // The previous result is replaced only when the fresh read succeeded, and a change of
        // level is logged.
        var before = state.PlanIrregularity;
        var fresh = PlanIrregularity.Run(ctx, sap, ctx.OutputFolder, state.Settings.LoadCases, quiet);

        if (fresh != null && fresh.Read)
        {
            if (before != null && before.Read && before.Level != fresh.Level)
                ctx.Log("      ↻ نامنظمیِ پیچشی پس از تغییرِ سختی: " + before.LevelText
                        + " ← " + fresh.LevelText + " (TIR = " + fresh.MaxTIR.ToString("0.000") + ")");
            state.PlanIrregularity = fresh;
        }
        else if (before != null && before.Read)
        {
            // خواندنِ تازه شکست خورد ولی نتیجهٔ قبلی در دست است — همان می‌ماند.
            ctx.Log("      ⚠ جدولِ نامنظمیِ پیچشی این بار خوانده نشد — نتیجهٔ قبلی (TIR = " + before.MaxTIR.ToString("0.000") + ") ماند.");
        }
        else
        {
            // Neither read succeeded, so the fresh result is stored as returned, even if it is
            // null.
            state.PlanIrregularity = fresh;
        }
    }
}
