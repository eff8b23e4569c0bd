/*
 * Runs the joint shear check on the open ETABS model. It reads the form settings, loads the
 * section tables and story levels into a fresh state, and passes them to Optimization.Start for
 * the column upgrades. Afterwards it restores the concrete design code. In the non-special case it
 * also sets an overwrite on each frame it finds vertical, using the active code. It then saves the
 * model under a timestamped name in the output folder. An exception is logged, leads to a
 * best-effort restore once optimization has begun, and makes the run a failure; Finish builds the
 * ControlResult from whatever OptimizationResult exists, so counts may be zero after an early
 * error.
 */
using System;
using System.IO;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نقطه شروع
/// </summary>
public class BorosheCheshmeControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var settings = BorosheCheshmeSettings.FromForm(ctx);
        var state = new BorosheCheshmeState(ctx.OutputFolder);
        // Both times start as now, so Duration is zero if an exception occurs before
        // Optimization.Start returns a real result.
        var res = new OptimizationResult { StartTime = DateTime.Now, EndTime = DateTime.Now };
        bool success = false;
        bool restorePending = false;
        string message = "";
        // OriginalPhi is static and outlives a run. Resetting it to NaN lets ReadOriginalPhi read
        // the model's value again, and Finish reports it only if that read succeeded.
        DesignPreferences.OriginalPhi = double.NaN;   // اندازه‌گیری مقدار مبنا در این اجرا

        try
        {
            ctx.Log("🔵 شروع کنترل برش چشمه");
            
            ctx.Log("📋 پارامترهای نهایی:");
            ctx.Log($"   - نوع قاب: {(settings.IsSpecial ? "Special (ویژه)" : "Intermediate (متوسط)")} ← φ برش چشمه {(settings.IsSpecial ? DesignPreferences.PhiJointShearSpecial : DesignPreferences.PhiJointShearIntermediate)}");
            ctx.Log($"   - منبع نوع قاب: {settings.FramingSource}");
            ctx.Log("   - Phi Joint Shear: " + settings.PhiJointShear);
            ctx.Log("   - حد مجاز Major: " + settings.MajorRatioLimit);
            ctx.Log("   - حد مجاز Minor: " + settings.MinorRatioLimit);
            ctx.Log("   - حداکثر تکرار: " + settings.MaxIterations);
            ctx.Log("✅ پارامترها با موفقیت بارگذاری شد");

            var sap = (cSapModel)ctx.Etabs.SapModel;
            // TryRead returns null only when reading throws; a reader whose tables were read
            // incompletely is still stored.
            state.Sections = EtabsSectionReader.TryRead(ctx, sap);
            state.Stories = StoryLevels.Load(ctx, sap);

            // ========== شروع بهینه‌سازی ==========
            restorePending = true;
            // restorePending is set just before this call, so from here on a thrown exception
            // makes the catch block run DesignPreferences.Restore.
            res = Optimization.Start(ctx, sap, state, settings);

            ctx.Log("✅ کنترل برش چشمه کامل شد");
            ctx.Log($"📊 نتایج: کل={res.TotalColumns}, ارتقا={res.UpgradedColumns}, ناموفق={res.FailedColumns}");

            // ذخیره فایل نهایی
            ctx.Log("💾 در حال ذخیره فایل...");
            // Restore runs before the save, so the saved file carries the code that was set before
            // the run. Clearing restorePending right after keeps the catch block from restoring a
            // second time.
            DesignPreferences.Restore(ctx, sap);
            restorePending = false;

            // در حالت غیرویژه، نوع قاب ستون‌های قائم به Sway Intermediate برگردانده می‌شود.
            if (!settings.IsSpecial)
            {
                // Failures in this block are swallowed so that the save below still happens.
                try
                {
                    int n = 0; string[] names = null;
                    string code = "";
                    // The code is read after Restore, so the overwrite goes to whichever ACI code
                    // is now set; any code other than Code19 goes through the ACI318_14 interface.
                    sap.DesignConcrete.GetCode(ref code);
                    sap.FrameObj.GetNameList(ref n, ref names);
                    foreach (var nm in names ?? new string[0])
                    {
                        string pi = "", pj = "";
                        // Frames whose end points cannot be read are skipped.
                        if (sap.FrameObj.GetPoints(nm, ref pi, ref pj) == 0)
                        {
                            double xi=0, yi=0, zi=0, xj=0, yj=0, zj=0;
                            sap.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global");
                            sap.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global");
                            // A frame with both ends at the same elevation is horizontal and is
                            // skipped, which also keeps the tolerance on the next line from being
                            // zero.
                            if (Math.Abs(zi - zj) < 1e-6) continue;
                            // Each plan offset may be at most 0.1% of the height: a column 3000
                            // units tall may be off by 3 units in X and in Y, and anything more
                            // inclined is skipped.
                            if (Math.Abs(xi - xj) > 1e-3*Math.Abs(zi-zj) || Math.Abs(yi - yj) > 1e-3*Math.Abs(zi-zj)) continue;

                            // نوع قاب = Sway Intermediate، در آیین‌نامهٔ فعال
                            if (code == DesignPreferences.Code19)
                                sap.DesignConcrete.ACI318_19.SetOverwrite(nm, 1, 2.0, eItemType.Objects);
                            else
                                sap.DesignConcrete.ACI318_14.SetOverwrite(nm, 1, 2.0, eItemType.Objects);
                        }
                    }
                    ctx.Log("↩ نوع قاب ستون‌ها پس از کنترل برش چشمه به Sway Intermediate برگردانده شد.");
                }
                catch { }
            }

            string fileName = "Boroshe_" + BorosheCheshmeState.TimeStamp() + ".EDB";
            string filePath = Path.Combine(ctx.OutputFolder, fileName);
            // A non-zero return from Save is only logged and does not change success.
            int ret = sap.File.Save(filePath);

            if (ret != 0)
                ctx.Log($"خطا در ذخیره فایل نهایی - کد: {ret}");
            else
                ctx.Log("✅ فایل نهایی ذخیره شد: " + fileName);

            // Success depends only on res.Error; columns still over the limit are handled later in
            // Finish.
            bool optimizationFailed = !string.IsNullOrEmpty(res.Error);
            
            if (optimizationFailed)
            {
                success = false;
                message = "برش چشمه کامل کنترل نشد: " + res.Error;
            }
            else
            {
                success = true;
                message = "کنترل برش چشمه با موفقیت انجام شد";
            }
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا: " + ex.Message);
            success = false;
            message = "خطا: " + ex.Message;
            // Restore is attempted only once optimization has started, and its own failure is
            // ignored so the original error message is kept.
            if (restorePending)
            {
                try { DesignPreferences.Restore(ctx, (cSapModel)ctx.Etabs.SapModel); }
                catch { }
            }
        }

        return Finish(res, settings, success, message);
    }

    private static ControlResult Finish(
        OptimizationResult result,
        BorosheCheshmeSettings settings,
        bool success,
        string message)
    {
        // Ok or Failed sets the starting state, but Passed may still be turned off further down.
        var cr = success ? ControlResult.Ok(message) : ControlResult.Failed(message);
        cr.AddMessage("تعداد کل ستون‌ها: " + result.TotalColumns);
        cr.AddMessage("ستون‌های ارتقا یافته: " + result.UpgradedColumns);
        cr.AddMessage("ستون‌های ناموفق: " + result.FailedColumns);
        cr.AddMessage("تعداد مراحل: " + result.TotalIterations);
        cr.AddMessage("زمان اجرا: " + result.Duration.TotalMinutes.ToString("F2") + " دقیقه");
        
        // Failure reasons go into a two-column table, numbered from 1 in list order.
        if (result.FailedReasons != null && result.FailedReasons.Count > 0)
        {
            var rt = new Etabs.Sdk.ResultTable("دلایل عدم ارتقا", new string[] { "ردیف", "دلیل" });
            int i = 1;
            foreach (var r in result.FailedReasons)
            {
                rt.AddRow(new object[] { i.ToString(), r });
                i++;
            }
            cr.AddTable(rt);
        }
        
        cr.Set("TotalColumns", result.TotalColumns);
        cr.Set("UpgradedColumns", result.UpgradedColumns);
        cr.Set("FailedColumns", result.FailedColumns);
        cr.Set("TotalIterations", result.TotalIterations);
        // AnalysesRun comes from the static JointSizing.Analyses counter, not from the result
        // object.
        cr.Set("AnalysesRun", JointSizing.Analyses);

        // مقدار Phi Joint Shear پیش از اجرا هم در نتایج گزارش می‌شود.
        if (!double.IsNaN(DesignPreferences.OriginalPhi))
        {
            cr.Set("OriginalPhiJointShear", DesignPreferences.OriginalPhi);
            cr.Set("OriginalPhiJointShearCode", DesignPreferences.OriginalPhiCode);
        }

        BorosheCheshmeReport.Build(cr, result, settings);

        // اگر هنوز ستونی با برش چشمهٔ بیش از حد باقی مانده باشد، نتیجه شکست است.
        if (success && result.Remaining > 0)
        {
            cr.Passed = false;
            cr.Summary = result.Remaining + " ستون هنوز برشِ چشمهٔ بیش از حد دارد";
            cr.Set("Status", "fail");
        }

        return cr;
    }
}
