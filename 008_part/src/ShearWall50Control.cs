/*
 * Runs the 50% shear wall control as a two-phase workflow. Run ends with a not-applicable result
 * when the model has no shear walls, when the edition is not 4, or when only dual systems are
 * wanted and neither direction is dual; otherwise it dispatches by phase. Phase 1 saves a
 * _50Percent copy, edits and analyzes it, and may upgrade walls and pause for wall design. It then
 * either applies the upgrades to the original model or, if walls were designed during the pause,
 * reads the design through phase 2 and merges both results. Phase 2 turns wall D/C ratios and
 * design errors into tables and a verdict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;

public class ShearWall50Control : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // تنظیماتِ این اجرا از روی فرمِ داشبورد خوانده می‌شود
        ShearWall50Settings settings = ShearWall50Settings.FromForm(ctx);

        try
        {
            // The model object is cast to cSapModel, which every helper call below takes.
            ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;

            // بدونِ دیوارِ برشی، کنترلِ ۵۰٪ ِ دیوار موضوعیت ندارد
            if (ShearWalls.Areas(sap).Count == 0)
            {
                // Each not-applicable exit sets ShearWallPiers to 0, so this key is present
                // however the run ends early.
                var skip = ShearWalls.NotApplicable(ctx, "مدل دیوارِ برشی ندارد؛ کنترلِ ۵۰٪ ِ دیوار موضوعیت ندارد.");
                skip.Set("ShearWallPiers", 0);
                return skip;
            }

            // ── ۲۸۰۰ ویرایش ۵: دیگر هیچ شرطِ ۵۰٪ِ مستقلی برای دیوار نیست (بند ۳-۴-۱-۴) ──
            if (!settings.Edition4)
            {
                var skip = ShearWalls.NotApplicable(
                    ctx,
                    "در استاندارد ۲۸۰۰ ویرایش ۵ (بند ۳-۴-۱-۴)، شرط ۵۰٪ مستقل دیوار برشی حذف شده است؛ این کنترل فقط برای ویرایش ۴ موضوعیت دارد.");
                skip.Set("ShearWallPiers", 0);
                return skip;
            }

            // ── «فقط سیستم‌های دوگانه»: اگر سیستم در هیچ امتدادی دوگانه نیست، چیزی نیست ──
            if (Fix50.DualOnly(ctx))
            {
                // Entries 0 and 1 tell whether each of the two directions is dual; the control is
                // skipped only when both are false.
                bool[] dual = Fix50.Dual(ctx);
                if (!dual[0] && !dual[1])
                {
                    var skip = ShearWalls.NotApplicable(
                        ctx,
                        "سیستمِ لرزه‌بر در هیچ امتدادی دوگانه نیست؛ کنترلِ ۵۰٪ ِ دیوار (سیستمِ دوگانه) موضوعیت ندارد.");
                    skip.Set("ShearWallPiers", 0);
                    return skip;
                }
            }

            // Phase 2 on its own only reads an existing wall design, while phase 1 rebuilds the
            // 50% model and may go on into phase 2 itself.
            return settings.IsPhase2
                ? RunPhase2(ctx, sap, settings)
                : RunPhase1(ctx, sap, settings);
        }
        catch (Exception exc)
        {
            // Any exception from either phase, including a failed analysis, ends here and turns
            // the whole run into a failed result carrying the message.
            ctx.Log("❌ خطا: " + exc.Message);
            return ControlResult.Failed("خطا در کنترل ۵۰٪ دیوار برشی: " + exc.Message);
        }
    }

    // ════════════ مرحلهٔ ۱ ════════════
    private static ControlResult RunPhase1(
        ControlContext ctx, ETABSv1.cSapModel sap,
        ShearWall50Settings settings)
    {
        ctx.Log("=== مرحلهٔ ۱ کنترل ۵۰٪ دیوار برشی ===");
        ctx.Log("حالت ترک‌خوردگی: " + settings.CrackModeText);
        // This logs the factor taken from the form; in edition 4 it is replaced below by the share
        // from the dual-system rule.
        ctx.Log("ضریب کاهش بار زلزله: " + (settings.Wall50Percent * 100.0).ToString("F0") + "٪");

        // The output folder receives the _50Percent model and is handed to the crack, wall-column
        // and seismic-load helpers.
        string work = ctx.OutputFolder;

        // همهٔ حالات و ترکیب‌های بار برای خروجی انتخاب می‌شوند
        LoadCaseSelection.SelectAllForOutput(ctx, sap);

        // The model is unlocked before the save-as and the edits. P-Delta is changed only when the
        // save returned a path, because the && below skips PDeltaNone.Apply on an empty one.
        sap.SetModelIsLocked(false);

        // مدلِ ۵۰٪ با نامِ تازه در پوشهٔ خروجی ذخیره می‌شود تا فایلِ اصلی دست نخورد
        string savedModel = SaveAs50Percent(ctx, sap, work);

        // ── P-Delta فقط روی فایلِ ۵۰٪ None می‌شود ──
        bool pDeltaNone = !string.IsNullOrEmpty(savedModel) && PDeltaNone.Apply(ctx, sap);

        // وضعیتِ ترک‌خوردگیِ دیوار تعیین می‌شود
        bool isCracked = WallCrack.Decide(ctx, sap, settings, work);

        // Run returns before this point unless edition 4 is set, so the dual rule always sets the
        // wall share. It is 0.50 by stiffness distribution, or 1.00 when the simplified route is
        // asked and the building has fewer than 8 stories or is under 30 m, for example 6 stories
        // and 21 m.
        if (settings.Edition4)
        {
            settings.Rule = DualSystem4.Resolve(ctx, sap);
            settings.Wall50Percent = settings.Rule.WallShare;
            ctx.Log("سهمِ دیوار (۲۸۰۰ ویرایش ۴): " + (settings.Wall50Percent * 100.0).ToString("F0") + "٪");
        }

        // The model is unlocked again right before the member and load edits, so they do not
        // depend on the lock state left by the crack and dual-rule steps.
        sap.SetModelIsLocked(false);

        // released counts the beams made pinned; beams the helper skipped are reported from
        // BeamReleases.Ignored in the summary table.
        int released = BeamReleases.ReleaseNonNoun(ctx, sap);

        // The same wall-column list drives the stiffness factors, the optional column-base pins
        // and the tables, so it is found once here.
        List<string> wallColumns = WallColumns.Find(ctx, sap, work);
        StiffnessFactors.Apply(ctx, sap, isCracked, wallColumns);
        // Seismic loads are scaled by the share chosen above, and reduced is the number of loads
        // changed.
        int reduced = SeismicFactors.Reduce(ctx, sap, settings.Wall50Percent, work);

        // تکیه‌گاهِ ستون‌ها و صفر کردنِ امتدادهای غیردوگانه روی همین فایلِ ۵۰٪
        if (Fix50.Columns(ctx))
            Fix50.PinColumnBases(ctx, sap, wallColumns);
        // Non-dual directions are zeroed only in this 50% copy, after the seismic reduction.
        if (Fix50.DualOnly(ctx))
            Fix50.ZeroNonDual(sap, Fix50.Dual(ctx), msg => ctx.Log(msg));

        // Saving before the analysis writes every edit into the 50% file; with an empty path, as
        // after a failed save-as, Save is called with an empty name instead.
        Save(ctx, sap, savedModel);

        // A nonzero analysis code throws into Run's catch and ends phase 1 with a failed result;
        // the counter has already been incremented by then.
        RunAnalysis(ctx, sap);

        // ── ارتقای دیوارها پیش از توقف برای طراحیِ دیوار ──
        WallUpgradeOutcome upgrade = Fix50.EtabsVerdict(ctx)
            ? new WallUpgradeOutcome()
            : WallUpgrade.Run(ctx, sap, savedModel);

        // pass stays NoWindow unless the run waits for wall design, which happens when the form
        // asks for it or ETABS-verdict mode is on; in that mode the program's wall upgrade above
        // was replaced by an empty outcome.
        PauseOutcome pass = PauseOutcome.NoWindow;
        List<string> wallPiers = new List<string>();
        if (settings.WaitForWallDesign || Fix50.EtabsVerdict(ctx))
        {
            // Piers are counted first so Wait knows how many walls need design, and the count is
            // later stored as ShearWallPiers.
            wallPiers = WallDesignPause.ShearPiers(ctx, sap);
            pass = WallDesignPause.Wait(ctx, sap, savedModel, wallPiers.Count);
            if (pass == PauseOutcome.NoWalls)
                ctx.Log("ℹ این مدل دیوارِ برشی (Pier) ندارد — طراحیِ دیوار و مرحلهٔ ۲ لازم نیست.");
        }

        // The phase 1 result passes even when the pause found no piers; only the summary text
        // changes.
        ControlResult result = ControlResult.Ok(
            pass == PauseOutcome.NoWalls
                ? "مدل دیوارِ برشی ندارد؛ کنترلِ ۵۰٪ ِ دیوار موضوعیت ندارد."
                : "مرحلهٔ ۱ انجام شد. فایل ذخیره‌شده را در ایتبس باز کنید، دیوار برشی را طراحی کنید (Design ← Shear Wall Design ← Start Design)، ذخیره کنید و بعد همین کنترل را با «مرحله ۲» اجرا کنید.");
        result.Passed = true;

        // The summary rows show the same counts that are stored later with Set.
        var t = new ResultTable("خلاصهٔ مرحلهٔ ۱", new[] { "مورد", "مقدار" });
        t.AddRow("وضعیت دیوار", isCracked ? "ترک‌خورده" : "سالم");
        t.AddRow("روش تعیین", settings.CrackModeText);
        t.AddRow("اعضای مفصلی‌شده", released.ToString("#,0"));
        t.AddRow("تیرهای نادیده (داخلِ دیوار / NONE / B1) — مفصلی نشد",
                 BeamReleases.Ignored.ToString("#,0"));
        t.AddRow("ستون‌های متصل به دیوار", wallColumns.Count.ToString("#,0"));
        t.AddRow("بارهای زلزلهٔ کاهش‌یافته", reduced.ToString("#,0"));
        t.AddRow("ضریب کاهش", (settings.Wall50Percent * 100.0).ToString("F0") + "٪");
        t.AddRow("P-Δ در مدلِ ۵۰٪", pDeltaNone ? "None (فقط همین فایل)" : "دست نخورد");
        t.AddRow("فایل ساخته‌شده",
                 string.IsNullOrEmpty(savedModel) ? "—" : Path.GetFileName(savedModel));
        result.AddTable(t);

        var t2 = new ResultTable("ستون‌های متصل به دیوار",
            new[] { "ردیف", "Unique Name" });
        int i = 1;
        foreach (string n in wallColumns)
        {
            t2.AddRow(i.ToString(), n);
            i++;
        }
        result.AddTable(t2);

        var tup = new ResultTable("دیوارهای ارتقایافته",
            new[] { "ردیف", "طبقه", "Pier", "مقطع قدیم", "مقطع جدید", "دلیل" });
        i = 1;
        // An upgrade row notes when the model holds no larger section to move to.
        foreach (WallUpgradeRow u in upgrade.Rows)
        {
            tup.AddRow(i.ToString(), u.Story, u.Pier, u.OldSection, u.NewText,
                       u.Reason + (u.NoBigger ? " — مقطعِ بزرگ‌تری در مدل نیست" : ""));
            i++;
        }
        result.AddTable(tup);

        var tck = new ResultTable("سنجشِ دیوارها روی مدلِ ۵۰٪ (برنامه)",
            new[] { "ردیف", "طبقه", "Pier", "مقطع", "ρ لازم", "V/Vmax", "وضعیت" });
        i = 1;
        // These checks come from the program's own assessment of walls on the 50% model; V/Vmax
        // uses invariant culture, so the decimal point does not depend on machine settings.
        foreach (WallCheck c in upgrade.Checks)
        {
            tck.AddRow(i.ToString(), c.Story, c.Pier, c.Section, c.RhoText,
                       c.VRatio.ToString("0.00", CultureInfo.InvariantCulture),
                       c.Ok ? "قبول" : "رد");
            i++;
        }
        result.AddTable(tck);

        // ProducedModelPath is set only when the save-as succeeded; WallShare and DualSimplified
        // come from the rule chosen above.
        if (!string.IsNullOrEmpty(savedModel)) result.Set("ProducedModelPath", savedModel);
        result.Set("IsWallCracked", isCracked);
        result.Set("WallColumnsCount", wallColumns.Count);
        result.Set("ReleasedMembers", released);
        result.Set("ReducedSeismicLoads", reduced);
        result.Set("AnalysesRun", AnalysisCounter.Analyses);
        result.Set("ShearWallPiers", wallPiers.Count);
        result.Set("WallsUpgraded", upgrade.Upgraded);
        result.Set("WallsFailingAfterUpgrade", upgrade.Failing);
        if (settings.Rule != null)
        {
            result.Set("WallShare", settings.Rule.WallShare);
            result.Set("DualSimplified", settings.Rule.Simplified);
        }

        // The phase 1 report and text file are built before any phase 2 reading, and BuildPhase1
        // is told whether the pause ended with a finished design.
        ShearWall50Report.BuildPhase1(result, settings, isCracked, released,
            wallColumns, reduced, savedModel, pass == PauseOutcome.Designed, upgrade);
        TextReport.SavePhase1(ctx, settings, isCracked, released,
                              wallColumns, reduced, savedModel, upgrade);

        ctx.Log("✅ مرحلهٔ ۱ تکمیل شد");

        // Without a finished design, phase 1 ends here, but the upgrades are still copied to the
        // original model.
        if (pass != PauseOutcome.Designed)
        {
            // دیوارها طراحی نشده‌اند؛ فقط مقطع‌های ارتقایافته گذاشته می‌شوند
            ApplyUpgrades(ctx, sap, savedModel, upgrade, result);
            return result;
        }

        // دیوارها روی همین فایلِ ۵۰٪ طراحی شده‌اند؛ نتیجه همین‌جا خوانده و ذخیره می‌شود
        result = RunPhase2(ctx, sap, settings, result);
        // The designed 50% model is saved only after phase 2 has read the design; the merged
        // result keeps the phase 1 tables in front.
        WallDesignPause.SaveDesigned(ctx, sap, savedModel);
        result.Summary = "دیوارها روی مدلِ ۵۰٪ طراحی شد. " + result.Summary;
        // Upgrades are applied last, after the designed file is saved, and add their values to the
        // merged result.
        ApplyUpgrades(ctx, sap, savedModel, upgrade, result);
        return result;
    }

    // مقطع‌های ارتقایافته روی مدلِ اصلی گذاشته می‌شوند؛ اگر مدلِ اصلی همان فایلِ ۵۰٪ باشد
    // کاری انجام نمی‌شود.
    private static void ApplyUpgrades(ControlContext ctx, ETABSv1.cSapModel sap,
                                      string savedPath, WallUpgradeOutcome upgrade,
                                      ControlResult result)
    {
        // Nothing is written when no wall was upgraded or the 50% copy was never saved.
        if (upgrade.Upgraded == 0 || string.IsNullOrEmpty(savedPath)) return;
        // Full paths are compared without regard to case. A null ModelPath falls back to
        // savedPath, so Tower_50Percent.EDB is compared with itself and nothing is written.
        if (string.Equals(Path.GetFullPath(savedPath),
                          Path.GetFullPath(ctx.ModelPath ?? savedPath),
                          StringComparison.OrdinalIgnoreCase)) return;

        // wrote is the number of wall areas changed, or negative when the original model could not
        // be opened; a value of 0 records only the count.
        int wrote = WallUpgrade.ApplyToModel(ctx, sap, ctx.ModelPath, upgrade);
        result.Set("WallAreasUpdatedInModel", wrote);
        if (wrote > 0)
            result.Set("WallUpgradedModelPath", ctx.ModelPath);
        if (wrote < 0)
            result.Messages.Add("⚠ مدلِ اصلی برای گذاشتنِ ضخامت‌های تازهٔ دیوار باز نشد؛"
                + " مقطع‌های جدولِ «دیوارهای ارتقایافته» را دستی بدهید.");
    }

    // ════════════ مرحلهٔ ۲ ════════════
    // نتیجهٔ طراحیِ دیوار خوانده می‌شود؛ اگر از مرحلهٔ ۱ آمده باشد، جدول‌ها، پیام‌ها و
    // مقادیرِ آن هم حفظ می‌شوند.
    private static ControlResult RunPhase2(ControlContext ctx, ETABSv1.cSapModel sap,
                                            ShearWall50Settings settings,
                                            ControlResult phase1 = null)
    {
        // The phase 1 report, when there is one, is carried into phase 2 so that one combined
        // report results.
        ControlResult result = Phase2Result(ctx, sap, phase1?.Report, settings);
        if (phase1 == null)
        {
            return result;
        }

        // جدول‌ها و پیام‌های مرحلهٔ ۱ جلوتر می‌آیند؛ مقادیرِ مرحلهٔ ۲ بر آن‌ها مقدم‌اند.
        result.Tables.InsertRange(0, phase1.Tables);
        result.Messages.InsertRange(0, phase1.Messages);
        foreach (KeyValuePair<string, object> value in phase1.Values)
        {
            if (!result.Values.ContainsKey(value.Key))
            {
                result.Values[value.Key] = value.Value;
            }
        }

        return result;
    }

    private static ControlResult Phase2Result(ControlContext ctx,
                                              ETABSv1.cSapModel sap,
                                              Report carry,
                                              ShearWall50Settings settings)
    {
        ctx.Log("=== مرحلهٔ ۲ کنترل ۵۰٪ دیوار برشی ===");
        LoadCaseSelection.SelectAllForOutput(ctx, sap);

        // تحلیل را دست نزن — هر تغییر نتیجهٔ طراحی را بی‌اعتبار می‌کند
        WallDesignOutcome outcome = WallDesignCheck.Run(ctx, sap, ctx.OutputFolder);

        string message;
        // The message covers four cases in order: design not read, read with an empty table, every
        // wall passing, or some failing with counts of D/C failures and design errors.
        if (!outcome.Read)
        {
            message = "نتیجهٔ طراحی دیوار خوانده نشد. اول در ایتبس Design ← Shear Wall Design"
                    + " ← Start Design را اجرا کنید، فایل را ذخیره کنید و ایتبس را ببندید.";
        }
        else if (outcome.Ratios.Count == 0)
        {
            message = "هیچ دیواری در جدول طراحی نبود. این «قبول» نیست — چیزی بررسی نشده.";
        }
        else if (outcome.AllOk)
        {
            message = "همهٔ " + outcome.Ratios.Count
                    + " دیوار قبول: نسبت ظرفیت همه ≤ ۱٫۰ و هیچ خطای طراحی‌ای نبود.";
        }
        else
        {
            message = outcome.Failed + " دیوار از نظر D/C مردود و "
                    + outcome.Errors.Count + " خطای طراحی پیدا شد.";
        }

        ControlResult result = outcome.AllOk
            ? ControlResult.Ok(message)
            : ControlResult.Failed(message);

        // مردود بودن دیوار خطای فرایند نیست؛ رأی تحلیل و جدول نتیجه در همان خروجی می‌ماند.
        if (!outcome.AllOk)
        {
            // The Failed result from above is replaced by Ok with Passed set to false, which keeps
            // a completed run apart from a failing wall verdict.
            result = ControlResult.Ok(message);
            result.Passed = false;
            // تبصرهٔ ۲ ِ بند ۱-۸-۴ (ویرایش ۴) — فقط وقتی دیواری خوانده و بررسی شده باشد
            if (settings.Edition4 && outcome.Read && outcome.Ratios.Count > 0)
                result.Messages.Add(
                    "⚠ ۲۸۰۰ ویرایش ۴، تبصرهٔ ۲ ِ بند ۱-۸-۴: تا دیوارها الزامِ سهمِ دیوار را"
                  + " اقناع نکنند، ضریبِ رفتار R برابرِ R ِ سیستمِ قاب خمشی با شکل‌پذیریِ متناظر است.");
        }

        var t = new ResultTable("نسبت ظرفیت دیوارها",
            new[] { "ردیف", "طبقه", "Pier", "D/C Ratio", "وضعیت" });
        int i = 1;
        foreach (WallRatio r in outcome.Ratios)
        {
            // Null story, pier or message texts become empty cells, and ratios print with three
            // decimals, for example 0.874.
            t.AddRow(i.ToString(), r.Story ?? "", r.Pier ?? "",
                     r.Ratio.ToString("F3"), r.Ok ? "قبول" : "مردود");
            i++;
        }
        result.AddTable(t);

        var t2 = new ResultTable("خطاهای طراحی",
            new[] { "ردیف", "طبقه", "Pier", "پیام" });
        i = 1;
        foreach (WallDesignError e in outcome.Errors)
        {
            t2.AddRow(i.ToString(), e.Story ?? "", e.Pier ?? "", e.Message ?? "");
            i++;
        }
        result.AddTable(t2);

        // These keys are set on the phase 2 result itself, so after a merge they override any
        // phase 1 key with the same name.
        result.Set("WallsChecked", outcome.Ratios.Count);
        result.Set("WallsFailed", outcome.Failed);
        result.Set("DesignErrors", outcome.Errors.Count);
        result.Set("AllWallsOK", outcome.AllOk);

        // گزارشِ ترکیبیِ مرحلهٔ ۱ با نتیجهٔ طراحیِ ۵۰٪
        if (carry != null) result.Report = carry;
        ShearWall50Report.BuildPhase2(result, outcome,
                                      settings.Edition4, settings.Rule);
        TextReport.SavePhase2(ctx, outcome);

        ctx.Log(outcome.AllOk ? "✅ مرحلهٔ ۲ — همه قبول" : "⚠ مرحلهٔ ۲ — مورد مردود هست");
        return result;
    }

    // ════════════ کمک‌ها ════════════

    // مدل را با پسوندِ _50Percent در پوشهٔ خروجی ذخیره می‌کند؛ اگر نشد رشتهٔ خالی برمی‌گرداند.
    private static string SaveAs50Percent(ControlContext ctx, ETABSv1.cSapModel sap, string work)
    {
        try
        {
            // The name comes from the open ETABS file, else from the context's model path, else
            // "EtabsModel"; for example, Tower.EDB gives Tower_50Percent.EDB in the output folder.
            string baseName = "EtabsModel";
            string modelName = sap.GetModelFilename(true);
            if (!string.IsNullOrEmpty(modelName))
            {
                baseName = Path.GetFileNameWithoutExtension(modelName);
            }
            else if (!string.IsNullOrEmpty(ctx.ModelPath))
            {
                baseName = Path.GetFileNameWithoutExtension(ctx.ModelPath);
            }

            string modelPath = Path.Combine(work, baseName + "_50Percent.EDB");
            int ret = sap.File.Save(modelPath);
            // A nonzero code is thrown into the local catch, which logs it and returns an empty
            // path; that empty path then leaves P-Delta untouched and stops ApplyUpgrades.
            if (ret != 0) throw new Exception("کد " + ret);

            ctx.Log("فایل ذخیره شد: " + Path.GetFileName(modelPath));
            return modelPath;
        }
        catch (Exception exc)
        {
            ctx.Log("⚠ ذخیرهٔ فایل با نام تازه نشد: " + exc.Message);
            return "";
        }
    }

    private static void Save(ControlContext ctx, ETABSv1.cSapModel sap, string path)
    {
        try
        {
            // Failures here are only logged, so phase 1 goes on to the analysis even after a
            // failed save.
            int ret = string.IsNullOrEmpty(path) ? sap.File.Save("") : sap.File.Save(path);
            if (ret != 0) ctx.Log("⚠ ذخیرهٔ مدل کد " + ret + " داد.");
            else ctx.Log("مدل ذخیره شد.");
        }
        catch (Exception exc)
        {
            ctx.Log("⚠ خطا در ذخیرهٔ مدل: " + exc.Message);
        }
    }

    private static void RunAnalysis(ControlContext ctx, ETABSv1.cSapModel sap)
    {
        ctx.Log("اجرای تحلیل ...");
        int ret = sap.Analyze.RunAnalysis();
        // The counter counts attempts, including a run that returns an error code, and its total
        // is reported as AnalysesRun.
        AnalysisCounter.Analyses++;
        if (ret != 0) throw new Exception("تحلیل انجام نشد — کد " + ret);
        ctx.Log("تحلیل انجام شد.");
    }
}
