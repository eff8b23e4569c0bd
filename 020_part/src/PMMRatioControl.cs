/*
 * Runs the PMM-ratio column optimisation against the open model and turns its outcome into a tool
 * result. Run reads parameters from the form, unlocks the model, and hands a shared state object
 * to Optimization.Run, which fills in the remaining violators, upgraded columns, cap blocks and
 * chain failures. Whether the run succeeds or throws, the model is relocked and saved under the
 * output folder, and Finish then builds the tables, a failure summary and the report from that
 * same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// کنترلِ ابزارِ بهینه\u200Cسازی PMM Ratio: بهینه\u200Cسازیِ ستون\u200Cها بر پایهٔ نسبتِ PMM.
/// </summary>
public class PMMRatioControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        PMMRatioParameters p = PMMRatioParameters.FromForm(ctx);
        // The state starts with the dimension caps from the parameters, so the optimisation can
        // check each upgrade against them.
        PMMRatioState state = new PMMRatioState(p.ColumnDimensionCaps);
        string reportPath = ctx.OutputFolder;
        PMMRatioResult result = new PMMRatioResult { Success = false };
        DateTime start = DateTime.Now;
        cSapModel sap = null;

        try
        {
            ctx.Log("شروع بهینه\u200Cسازی PMM Ratio");
            ctx.Log("حد مجاز PMM Ratio: " + p.PMMRatioLimit);
            ctx.Log("حداکثر تکرار: " + p.MaxIterations);
            if (state.Caps.Count > 0) ctx.Log("سقفِ ابعادی برای " + state.Caps.Count + " ستون تعریف شده");

            sap = (cSapModel)ctx.Etabs.SapModel;

            // باز کردن قفل مدل برای امکان اصلاح مقاطع
            sap.SetModelIsLocked(false);
            ctx.Log("✅ قفل مدل باز شد");

            ctx.Log("روشِ ارتقا: پله\u200Cپله");
            ctx.Log("سقفِ آرماتورِ مقطع\u200Cهای حالتِ Design: " + (p.RhoMax * 100).ToString("0.#") + "٪");

            int totalIterations;
            Optimization.Run(ctx, sap, reportPath, p, state, out totalIterations);

            // هر ستونی که در مرحلهٔ ارتقا به سقفِ ابعادی برخورده — جداگانه نگه می‌داریم (در response و جدول)
            state.CappedLocked = state.FinalProblematic.FindAll(delegate(CSVRowData r) { return state.CapBlocked.Contains(r.UniqueName); });
            result.Success = true;
            result.Message = "بهینه\u200Cسازی PMM با موفقیت انجام شد";
            result.TotalIterations = totalIterations;
            result.TotalProblematicColumns = state.FinalProblematic.Count;
            // Counts distinct upgraded names, so a column upgraded in several iterations counts
            // once.
            result.TotalUpgradedColumns = state.UpgradedNames.Count;  // تعداد واقعیِ ارتقایافته (نه مجموعِ تکرارها)
            result.UpgradedColumnsDetail = state.UpgradedDetails;
            result.ReportFolderPath = reportPath;
            result.CompletedAt = DateTime.Now;

            ctx.Log("✅ بهینه\u200Cسازی تکمیل شد — " + result.TotalUpgradedColumns + " ستون ارتقا یافت");
            ctx.Log("⏱️ مدت زمان: " + (DateTime.Now - start).TotalMinutes.ToString("F2") + " دقیقه");
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در بهینه\u200Cسازی PMM: " + ex.Message);
            result.Success = false;
            result.Message = ex.Message;
            // After a failure, whatever the state collected before the exception is still
            // reported.
            result.TotalProblematicColumns = state.FinalProblematic.Count;
            result.TotalUpgradedColumns = state.UpgradedNames.Count;
            result.UpgradedColumnsDetail = state.UpgradedDetails;
        }
        finally
        {
            // قفل مدل با موفقیت یا شکست
            try
            {
                // Remains null if the failure happened before the model handle was taken, in which
                // case there is nothing to lock or save.
                if (sap != null)
                {
                    sap.SetModelIsLocked(true);
                    ctx.Log("✅ قفل مدل فعال شد");
                    // The modified model is written to its own file in the report folder.
                    string savePath = Path.Combine(reportPath, "Model_PMMRatio.EDB");
                    sap.File.Save(savePath);
                    ctx.Log("💾 مدل ذخیره شد: " + savePath);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("⚠️ خطا در قفل/ذخیرهٔ مدل: " + ex.Message);
            }
        }

        // Reached on both success and failure, so tables and the report are always produced.
        return Finish(result, p, state);
    }

    /// <summary>گزارشِ ابزار: نتیجهٔ نهایی + پارامترها + جداولِ ستون‌های متجاوزِ باقی‌مانده/اصلاح‌شده.</summary>
    private static ControlResult Finish(PMMRatioResult result, PMMRatioParameters parameters, PMMRatioState state)
    {
        var final_ = state.FinalProblematic;
        ControlResult cr = result.Success ? ControlResult.Ok(result.Message) : ControlResult.Failed(result.Message);

        var problematicTable = new ResultTable("ستون\u200Cهای متجاوز", new[] { "ردیف", "ستون", "Label", "طبقه", "مقطع طراحی", "معیار", "مقدار" });
        int row = 1;
        foreach (var r in final_)
        {
            // The Station field is shown in the criterion column; it also carries the hierarchy
            // and shear-error labels that Finish groups by.
            problematicTable.AddRow(new object[] { row.ToString(), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "", r.DesignSect ?? "", r.Station ?? "", r.ValueText });
            row++;
        }
        cr.AddTable(problematicTable);

        var upgradedTable = new ResultTable("ستون\u200Cهای اصلاح\u200Cشده", new[] { "ردیف", "ستون", "طبقه", "مقطع قبل", "مقطع بعد", "علت", "تکرار" });
        row = 1;
        foreach (var d in state.UpgradedDetails)
        {
            upgradedTable.AddRow(new object[] { row.ToString(), d.UniqueName ?? "", d.Story ?? "", d.OldSection ?? "", d.NewSection ?? "", d.Reason ?? "", d.Iteration.ToString() });
            row++;
        }
        cr.AddTable(upgradedTable);

        // مدل پس از اصلاحِ PMM هنوز متجاوز است — ابزار نباید «موفق» نشان بدهد.
        // علت: سقفِ ابعادی، زنجیرهٔ سلسله\u200Cمراتبی، یا خطای برشِ ایتبس.
        if (result.Success && final_.Count > 0)
        {
            cr.Passed = false;
            // A row counts as a PMM violation unless its Station is one of the two special labels.
            var pmmLeft = final_.Where(r => r.Station != "خطای برشِ ایتبس" && r.Station != "سلسله\u200Cمراتب").ToList();
            var hierLeft = final_.Where(r => r.Station == "سلسله\u200Cمراتب").ToList();
            var shearLeft = final_.Where(r => r.Station == "خطای برشِ ایتبس").ToList();
            // Lists up to eight columns as Label/Story, with an ellipsis when the list is longer.
            Func<List<CSVRowData>, string> ex = l =>
                string.Join("، ", l.Take(8).Select(r => (r.Label + "/" + r.Story))) + (l.Count > 8 ? " …" : "");
            var parts = new List<string>();
            if (pmmLeft.Count > 0) parts.Add(pmmLeft.Count + " ستون هنوز از حدِ PMM بیشتر است: " + ex(pmmLeft));
            if (hierLeft.Count > 0) parts.Add(hierLeft.Count + " ستونِ زیرین از بالایی\u200Cاش کوچک\u200Cتر است (سلسله\u200Cمراتب؛ مقطعِ پشتیبان در فهرست یا سقفِ ابعادی نیست): " + ex(hierLeft));
            if (shearLeft.Count > 0) parts.Add(shearLeft.Count + " ستون خطای برشِ ایتبس دارد (تنشِ برشی بیش از سقفِ مجاز؛ PMM در حد): " + ex(shearLeft));
            // When any violators remain, the summary also states how many of them the dimension
            // cap kept from being upgraded.
            cr.Summary = string.Join(" — ", parts) + (state.CappedLocked.Count > 0 ? " — " + state.CappedLocked.Count + " تا را سقفِ ابعادی از ارتقا بازداشته است" : "");
            cr.Set("Status", "fail");
        }
        // Only the first 20 chain-failure messages are added; the rest appear as a single count.
        foreach (string msg in state.ChainFailures.Take(20))
            cr.AddMessage("⚠ " + msg);
        if (state.ChainFailures.Count > 20)
            cr.AddMessage("… و " + (state.ChainFailures.Count - 20) + " ستونِ دیگر (Sizing_Iteration)");

        cr.Set("TotalIterations", result.TotalIterations);
        cr.Set("TotalProblematicColumns", result.TotalProblematicColumns);
        cr.Set("TotalUpgradedColumns", result.TotalUpgradedColumns);
        // The analysis count is read from a static member of Optimization, not from the state.
        cr.Set("AnalysesRun", Optimization.Analyses);
        PMMRatioReport.Build(cr, result, parameters, state.FinalProblematic, state.CappedLocked, state.UpgradedDetails);
        return cr;
    }
}
