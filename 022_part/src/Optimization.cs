using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>نتیجهٔ کنترل و ارتقای برش چشمه</summary>
public class OptimizationResult
{
    public int TotalColumns { get; set; }
    public int UpgradedColumns { get; set; }
    public int FailedColumns { get; set; }
    public int TotalIterations { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration => EndTime - StartTime;
    public List<string> FailedReasons { get; set; } = new List<string>();
    /// <summary>خطایی که کنترل را نیمه‌کاره گذاشت؛ خالی یعنی کامل.</summary>
    public string Error { get; set; }
    /// <summary>ستون‌هایی که پس از آخرین تحلیل هنوز JS بیش از حد دارند.</summary>
    public int Remaining { get; set; }
    public List<string> ExemptColumns { get; set; } = new List<string>();
}

/// <summary>
/// روندِ کنترلِ برش چشمه: φ و کدِ طراحی، نوعِ قابِ ستون‌ها، تحلیل و طراحی، نسبت‌های JS،
/// ارتقای ستون‌های ناکافی و تحلیلِ دوباره تا رفعِ همه یا سقفِ تکرار.
/// </summary>
public static class Optimization
{
    public static OptimizationResult Start(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, BorosheCheshmeSettings settings)
    {
        var result = new OptimizationResult { StartTime = DateTime.Now };
        try
        {
            // مقاطع برای ارتقای از روی نام (ستونی که کاتالوگِ ColumnSizing ندارد)
            var beamSections = new List<SectionInfo>();
            var columnSections = new List<SectionInfo>();
            SectionCatalog.LoadBeams(ctx, sap, state, beamSections);
            SectionCatalog.LoadColumns(ctx, sap, state, columnSections);

            if (sap.SetModelIsLocked(false) != 0)
                throw new Exception("عدم توانایی در باز کردن قفل مدل");
            DesignPreferences.Apply(ctx, sap, state, DesignPreferences.ResolvePhiByFramingType(ctx, state, settings));
            ColumnFrameType.IdentifyAndSet(ctx, sap, state, settings);

            // ستون‌های داخلِ دیوار کنترل و ارتقا نمی‌شوند.
            var inWall = InWallColumns.On(ctx) ? InWallColumns.Find(ctx, sap) : new Dictionary<string, string>();
            foreach (var w in inWall)
            {
                string label = "", story = "";
                sap.FrameObj.GetLabelFromName(w.Key, ref label, ref story);
                result.ExemptColumns.Add(label + "/" + story + ": " + InWallColumns.Note(w.Value));
            }

            AnalysisRun.Run(ctx, sap, state);
            var columns = Problems(ctx, sap, state, settings, inWall, "Initial");
            result.TotalColumns = columns.Count;
            for (int iteration = 1; columns.Count > 0 && iteration <= settings.MaxIterations; iteration++)
            {
                result.TotalIterations = iteration;
                state.Report.Line("مرحله " + iteration + ": " + columns.Count + " ستون مشکل‌دار");
                var step = Upgrade(ctx, sap, state, settings, columns, columnSections);
                result.UpgradedColumns += step.UpgradedColumns;
                // شکست‌ها همان دورِ آخرند تا ستونی دو بار شمرده نشود.
                result.FailedColumns = step.FailedColumns;
                result.FailedReasons = step.FailedReasons;
                if (step.UpgradedColumns == 0) break;   // ارتقایی ممکن نیست

                AnalysisRun.Run(ctx, sap, state);
                columns = Problems(ctx, sap, state, settings, inWall, "Iteration" + iteration);
            }
            result.Remaining = columns.Count;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ " + ex.Message);
            result.Error = ex.Message;
            result.FailedReasons.Add("خطا: " + ex.Message);
        }
        result.EndTime = DateTime.Now;
        state.Report.SaveFinal(ctx, result);
        return result;
    }

    // خروجیِ Concrete Joint Envelope و ستون‌هایی که JS آن‌ها از حد بیشتر است (بی ستون‌های داخلِ دیوار).
    private static List<ColumnInfo> Problems(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
        BorosheCheshmeSettings settings, Dictionary<string, string> inWall, string tag)
    {
        string csv = state.FilePath("ConcreteJointEnvelope_" + tag + "_" + BorosheCheshmeState.TimeStamp() + ".csv");
        JointEnvelope.Export(ctx, sap, state, csv);
        var columns = new List<ColumnInfo>();
        // کلید: Story|Label|UniqueName|major|minor
        foreach (string key in JointEnvelope.AnalyzeJSRatios(ctx, csv, settings.MajorRatioLimit, settings.MinorRatioLimit))
        {
            string[] p = key.Split('|');
            if (inWall.ContainsKey(p[2])) continue;
            columns.Add(new ColumnInfo
            {
                Story = p[0], Label = p[1], UniqueName = p[2],
                JsMajorRatio = double.Parse(p[3], CultureInfo.InvariantCulture),
                JsMinorRatio = double.Parse(p[4], CultureInfo.InvariantCulture),
                Section = SectionCatalog.ForColumn(ctx, sap, state, p[2])
            });
        }
        ctx.Log("ستون‌های با JS بیش از حد (" + tag + "): " + columns.Count);
        return columns;
    }

    // ستونی که مقطعش در کاتالوگِ ColumnSizing است با JointSizing، بقیه با ارتقای از روی نامِ مقطع.
    private static OptimizationResult Upgrade(ControlContext ctx, cSapModel sap, BorosheCheshmeState state,
        BorosheCheshmeSettings settings, List<ColumnInfo> columns, List<SectionInfo> sections)
    {
        var held = ColumnSizing.Catalog(sap);
        var byName = columns.Where(c => c.Section == null || !held.ContainsKey(c.Section.Name)).ToList();
        var step = JointSizing.Upgrade(ctx, sap, state, settings, columns.Except(byName).ToList());
        if (byName.Count == 0) return step;

        // ستون‌های هم‌برچسبِ طبقاتِ دیگر برای ارتقای زنجیره‌ای
        var all = new List<ColumnInfo>(byName);
        ColumnSiblings.Enrich(ctx, sap, state, all);
        int count = 0;
        foreach (var c in byName)
        {
            if (ColumnUpgrade.WithFullValidation(ctx, sap, state, c, all, sections, ref count))
            {
                step.UpgradedColumns++;
            }
            else
            {
                step.FailedColumns++;
                step.FailedReasons.Add("ستون " + c.Label + " در " + c.Story + ": سکشن مناسب یافت نشد");
            }
        }
        return step;
    }
}
