/*
 * Runs the steel member check and optimization and turns its outcome into a ControlResult. Run
 * reads the parameters, builds a SteelPMMState, logs the chosen options, unlocks the model and
 * hands parameters, state and output folder to Optimization.Run. After that it fills a
 * SteelPMMResult. In a finally block it relocks the model and saves it, whether the run succeeded
 * or threw. Finish then reads the final lists on that same state object to build the tables, the
 * summary, the Status flag and the numeric metrics, so the state is the only channel between the
 * optimization and the report.
 */
global using Plugin_76ce203c199d40f1bf8771bfa90602cf; // گزارش و نتایج طراحی در این فضای نام‌اند
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل و بهینه‌سازی اعضای فولادی بر اساس مبحث دهم مقررات ملی ۱۴۰۲ ایران (AISC 360-16)
/// </summary>
public class SteelPMMControl : IControl
{
    /// <summary>
    /// Parameters and state are built before the try block. An exception there leaves Run without
    /// reaching the catch, the finally or Finish.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // ---------------------------------------------------------
        // ۱) دریافت پارامترها
        // ---------------------------------------------------------
        var p = SteelPMMParameters.FromForm(ctx);
        // The state is created outside the try so the catch block can still read its counters
        // after a failure part way through.
        var state = new SteelPMMState(p.ColumnDimensionCaps);

        string folder = ctx.OutputFolder;
        // Success starts false and is set true only after Optimization.Run returns, so any
        // exception leaves it false.
        var result = new SteelPMMResult { Success = false };
        var t0 = DateTime.Now;
        // sap stays null until the model is taken from ctx.Etabs, and the finally block uses that
        // to skip lock and save when nothing was obtained.
        cSapModel sap = null;

        try
        {
            ctx.Log("شروع کنترل و بهینه‌سازی اعضای فولادی (مبحث دهم ۱۴۰۲ / AISC 360-16)");
            // The limit is formatted with InvariantCulture and two decimals, so a limit of 1 is
            // logged as "1.00" whatever the machine culture is.
            ctx.Log($"حد مجاز D/C: {p.DCRatioLimit.ToString("F2", CultureInfo.InvariantCulture)} · حداکثر تکرار: {p.MaxIterations} · ارتقای خودکار: {(p.AutoUpgrade ? "روشن" : "خاموش")} · ساخت مقطع تازه: {(p.AllowNewSections ? "روشن" : "خاموش")} · خانواده ترجیحی: {p.SectionFamilyPreference}");
            if (p.CheckOmega0Columns)
                ctx.Log("کنترل نیروی محوری اضافه مقاومت ستون‌ها فعال است (Ω0 = " + p.Omega0.ToString("0.#", CultureInfo.InvariantCulture) + ")");
            if (p.UseAlignmentChartK)
                ctx.Log("محاسبهٔ مستقل ضریب K از نمودار هم‌خطی (پیوست ۲ مبحث دهم) فعال است (" + p.FrameSwayType + " · " + p.BaseSupportFixity + ").");
            if (p.CheckCastellatedBeams)
                ctx.Log("کنترل تیرهای لانه‌زنبوری (پیوست ۵ مبحث دهم) فعال است (پیشوند: " + p.CastellatedPrefix + ").");
            // Caps counts the columns given dimension limits. They are logged only when at least
            // one exists.
            if (state.Caps.Count > 0)
            {
                ctx.Log($"سقف ابعادی برای {state.Caps.Count} ستون تعریف شده است.");
            }

            // ---------------------------------------------------------
            // ۲) اتصال به ETABS و کنترل اعضا + بهینه‌سازی
            // ---------------------------------------------------------
            sap = (cSapModel)ctx.Etabs.SapModel;

            // Modify steel member properties requires an unlocked model
            sap.SetModelIsLocked(false);

            var optimizationTotalIterations = 0;
            // The total iteration count comes back through the out parameter. Everything else the
            // run produces is read later from state.
            Optimization.Run(ctx, sap, folder, p, state, out optimizationTotalIterations);

            // اعضای دارای سقف ابعادی که همچنان ردّ مانده‌اند
            state.CappedLocked = state.FinalFailed.Where(r => state.CapBlocked.Contains(r.UniqueName)).ToList();

            // Success here means the run completed. It does not mean every member passed;
            // remaining failures show in Message and later in Status.
            result.Success = true;
            result.Message = state.FinalFailed.Count == 0
                ? ("کنترل اعضای فولادی با موفقیت انجام شد — همهٔ اعضا در حد مجازند.")
                : ("تعداد " + state.FinalFailed.Count + " عضو فولادی همچنان رد است.");

            result.TotalIterations = optimizationTotalIterations;
            result.TotalSteelMembers = state.TotalSteelMembers;
            result.FailedMembers = state.FinalFailed.Count;
            result.UpgradedMembers = state.UpgradedNames.Count;
            result.ActiveDesignCode = state.ActiveDesignCode;
            result.ReportFolderPath = folder;
            result.CompletedAt = DateTime.Now;

            ctx.Log($"✅ کنترل فولادی تکمیل شد — اعضا: {result.TotalSteelMembers} · ردشده: {result.FailedMembers} · ارتقایافته: {result.UpgradedMembers}");
            // Elapsed time is shown in minutes with two decimals, so a 90-second run logs "1.50".
            ctx.Log("⏱️ مدت زمان: " + (DateTime.Now - t0).TotalMinutes.ToString("F2", CultureInfo.InvariantCulture) + " دقیقه");

        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل اعضای فولادی: " + ex.Message);
            result.Success = false;
            result.Message = ex.Message;
            // Counts are copied from the state as they stood when the exception hit, so partial
            // progress is still reported.
            result.TotalSteelMembers = state.TotalSteelMembers;
            result.FailedMembers = state.FinalFailed.Count;
            result.UpgradedMembers = state.UpgradedNames.Count;
            result.ActiveDesignCode = state.ActiveDesignCode;
        }
        finally
        {
            // The lock and save sit in their own try so a save error is only logged and cannot
            // replace the result or the exception already handled.
            try
            {
                if (sap != null)
                {
                    // The model was unlocked before optimization. It is locked again before the
                    // file is saved.
                    sap.SetModelIsLocked(true);
                    // The saved copy goes into the output folder under a fixed file name, separate
                    // from the file the model was opened from.
                    string saveFile = Path.Combine(folder, "Model_SteelPMM.EDB");
                    sap.File.Save(saveFile);
                    ctx.Log("💾 مدل ذخیره شد: " + saveFile);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("⚠️ خطا در قفل/ذخیرهٔ مدل: " + ex.Message);
            }
        }

        // Finish runs for both successful and failed runs. It always receives a result.
        return Finish(result, p, state);
    }

    // ============================================================
    // تبدیل نتیجه به ControlResult (جدول اعضای ردشده، ارتقایی و خلاصه)
    // ============================================================
    static ControlResult Finish(SteelPMMResult result, SteelPMMParameters parameters, SteelPMMState state)
    {
        // The ControlResult starts as Ok or Failed from Success alone. Member failures only adjust
        // Passed and Status further down.
        var mr = result.Success ? ControlResult.Ok(result.Message) : ControlResult.Failed(result.Message);

        // جدول اعضای رد شده (آخرین ارزیابی)
        var tFail = new ResultTable("اعضای فولادی ردشده", "ردیف", "عضو", "Label", "طبقه", "نوع", "مقطع", "معیار", "نسبت D/C");
        // idx is the 1-based row number. It is reset before each table.
        int idx = 1;
        foreach (var r in state.FinalFailed)
        {
            // Null text fields are written as empty strings so every row keeps the same column
            // count.
            tFail.AddRow(idx.ToString(CultureInfo.InvariantCulture), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "", r.RolePersian, r.DesignSection ?? "", r.Criterion ?? "", r.ValueText);
            idx++;
        }
        mr.AddTable(tFail);

        // جدول ارتقایافته‌ها
        var tUp = new ResultTable("اعضای فولادی اصلاح‌شده", "ردیف", "عضو", "طبقه", "نوع", "مقطع قبل", "مقطع بعد", "علت", "دور");
        idx = 1;
        foreach (var u in state.UpgradedDetails)
        {
            tUp.AddRow(idx.ToString(CultureInfo.InvariantCulture), u.UniqueName ?? "", u.Story ?? "", u.RolePersian, u.OldSection ?? "", u.NewSection ?? "", u.Reason ?? "", u.Iteration.ToString(CultureInfo.InvariantCulture));
            idx++;
        }
        mr.AddTable(tUp);

        // کنترل نیروی محوری اضافه مقاومت ستون‌ها
        if (parameters.CheckOmega0Columns && state.FinalOmega0Rows.Count > 0)
        {
            var tO = new ResultTable("کنترل محوری Ω0 ستون‌ها", "ردیف", "ستون", "Label", "طبقه", "مقطع", "Pu,Ω (kN)", "φPn (kN)", "نسبت", "وضعیت");
            idx = 1;
            // At most the first 50 Ω0 rows are shown. The failure counts set at the end still use
            // all rows.
            foreach (var r in state.FinalOmega0Rows.Take(50))
            {
                tO.AddRow(idx.ToString(CultureInfo.InvariantCulture), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "", r.Section ?? "",
                    r.PuOmegaKn.ToString("F1", CultureInfo.InvariantCulture), r.PhiPnKn.ToString("F1", CultureInfo.InvariantCulture),
                    r.Ratio.ToString("F3", CultureInfo.InvariantCulture), r.Passed ? "قبول" : "رد");
                idx++;
            }
            mr.AddTable(tO);
        }

        // کنترل ضریب طول مؤثر K از نمودار هم‌خطی (پیوست دو مبحث دهم)
        if (parameters.UseAlignmentChartK && state.FinalAlignmentKRows.Count > 0)
        {
            // This table is added only when the alignment-chart option is on and rows exist. Like
            // the others, it lists at most 50 rows.
            var tK = new ResultTable("کنترل ضریب طول مؤثر K (نمودار هم‌خطی — پیوست ۲)",
                "ردیف", "ستون", "Label", "طبقه", "مقطع", "GAx/GBx", "Kx", "GAy/GBy", "Ky", "KL/r", "Pu (kN)", "φPn (kN)", "نسبت", "وضعیت");
            idx = 1;
            foreach (var r in state.FinalAlignmentKRows.Take(50))
            {
                tK.AddRow(idx.ToString(CultureInfo.InvariantCulture), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "", r.Section ?? "",
                    r.GAx.ToString("F2", CultureInfo.InvariantCulture) + "/" + r.GBx.ToString("F2", CultureInfo.InvariantCulture),
                    r.Kx.ToString("F2", CultureInfo.InvariantCulture),
                    r.GAy.ToString("F2", CultureInfo.InvariantCulture) + "/" + r.GBy.ToString("F2", CultureInfo.InvariantCulture),
                    r.Ky.ToString("F2", CultureInfo.InvariantCulture),
                    r.MaxKLr.ToString("F1", CultureInfo.InvariantCulture),
                    r.PuKn.ToString("F1", CultureInfo.InvariantCulture),
                    r.PhiPnKn.ToString("F1", CultureInfo.InvariantCulture),
                    r.Ratio.ToString("F3", CultureInfo.InvariantCulture),
                    r.Passed ? "قبول" : "رد");
                idx++;
            }
            mr.AddTable(tK);
        }

        // کنترل تیرهای لانه‌زنبوری (پیوست پنج مبحث دهم)
        if (parameters.CheckCastellatedBeams && state.FinalCastellatedRows.Count > 0)
        {
            // The castellated table appears only when the option is on and at least one beam was
            // evaluated.
            var tCs = new ResultTable("کنترل تیرهای لانه‌زنبوری (پیوست ۵ مبحث دهم)",
                "ردیف", "تیر", "Label", "طبقه", "مقطع", "ویرندیل", "برش افقی", "کمانش جان", "خمش خالص", "ضریب خیز", "نسبت حاکم", "وضعیت");
            idx = 1;
            foreach (var r in state.FinalCastellatedRows.Take(50))
            {
                tCs.AddRow(idx.ToString(CultureInfo.InvariantCulture), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "", r.Section ?? "",
                    r.VierendeelRatio.ToString("F3", CultureInfo.InvariantCulture),
                    r.WebPostShearRatio.ToString("F3", CultureInfo.InvariantCulture),
                    r.WebPostBucklingRatio.ToString("F3", CultureInfo.InvariantCulture),
                    r.NetFlexureRatio.ToString("F3", CultureInfo.InvariantCulture),
                    r.DeflectionMagFactor.ToString("F2", CultureInfo.InvariantCulture) + "×",
                    r.GoverningRatio.ToString("F3", CultureInfo.InvariantCulture),
                    r.Passed ? "قبول" : "رد");
                idx++;
            }
            mr.AddTable(tCs);
        }

        // جدول خلاصه‌ها
        int ak = state.FinalAlignmentKRows.Count(r => !r.Passed);
        // The largest K over all rows is rounded to three decimals. It is 0 when there are no
        // rows, which avoids calling Max on an empty sequence.
        double maxK = state.FinalAlignmentKRows.Count > 0 ? Math.Round(state.FinalAlignmentKRows.Max(r => r.MaxK), 3) : 0;
        int csp = state.FinalCastellatedRows.Count;
        int csf = state.FinalCastellatedRows.Count(r => !r.Passed);
        // Only K and castellated failures feed anyFailed. Ω0 failures are counted in the metrics
        // but never change Passed or Status.
        bool anyFailed = (ak > 0 || csf > 0);

        // A completed run with remaining failures is marked not passed. For example, 3 failed
        // members and 1 failed castellated beam give two summary parts joined by " · ".
        if (result.Success && (state.FinalFailed.Count > 0 || anyFailed))
        {
            // نتیجه موفق ولی برخی اعضا ردّ
            mr.Passed = false;
            var summaryParts = new List<string>();
            if (state.FinalFailed.Count > 0)
            {
                // At most 8 Label/Story pairs are listed, and an ellipsis is added when more than
                // 8 members failed.
                string failSample = string.Join("، ", state.FinalFailed.Take(8).Select(r => r.Label + "/" + r.Story)) + (state.FinalFailed.Count > 8 ? " …" : "");
                // The cap-locked note is added only when some still-failing columns were held back
                // by their dimension caps.
                summaryParts.Add(state.FinalFailed.Count + " عضو فولادی از حد مجاز رد است: " + failSample + (state.CappedLocked.Count > 0 ? " — " + state.CappedLocked.Count + " ستون با سقف ابعادی محدود شده" : ""));
            }
            if (ak > 0) summaryParts.Add(ak + " ستون در کنترل ضریب طول مؤثر K (پیوست ۲) رد است");
            if (csf > 0) summaryParts.Add(csf + " تیر لانه‌زنبوری (پیوست ۵) رد است");
            mr.Summary = string.Join(" · ", summaryParts);
            mr.Set("Status", "fail");
        }
        else if (result.Success)
        {
            // "pass" requires both a completed run and no failures of any counted kind.
            mr.Set("Status", "pass");
        }
        else
        {
            // A run that threw is always "fail", whatever the member lists hold.
            mr.Set("Status", "fail");
        }

        // پیام‌های شکست زنجیره‌ای
        foreach (var f in state.ChainFailures.Take(20))
            mr.AddMessage("⚠ " + f);
        // At most 20 chain-failure messages are listed, plus one line for the rest. With 25
        // failures, 20 are shown and the extra line reports 5 more.
        if (state.ChainFailures.Count > 20)
            mr.AddMessage("… و " + (state.ChainFailures.Count - 20) + " مورد سلسله‌مراتب دیگر");

        // The analysis count is read from Optimization rather than from the result or the state.
        mr.Set("AnalysesRun", Optimization.Analyses);
        mr.Set("FailedMembers", result.FailedMembers);
        mr.Set("UpgradedMembers", result.UpgradedMembers);
        mr.Set("TotalIterations", result.TotalIterations);
        mr.Set("TotalSteelMembers", result.TotalSteelMembers);
        // Failures are split by member role. Members with any other role appear in FailedMembers
        // but in none of these three counts.
        mr.Set("FailedColumns", state.FinalFailed.Count(r => r.Role == SteelMemberRole.Column));
        mr.Set("FailedBeams", state.FinalFailed.Count(r => r.Role == SteelMemberRole.Beam));
        mr.Set("FailedBraces", state.FinalFailed.Count(r => r.Role == SteelMemberRole.Brace));
        mr.Set("Omega0FailedColumns", state.FinalOmega0Rows.Count(r => !r.Passed));
        mr.Set("MaxAlignmentK", maxK);
        mr.Set("AlignmentKFailedColumns", ak);
        mr.Set("CastellatedChecked", csp);
        mr.Set("CastellatedFailed", csf);

        // گزارش متنی
        SteelPMMReport.Build(mr, result, parameters, state);

        return mr;
    }
}
