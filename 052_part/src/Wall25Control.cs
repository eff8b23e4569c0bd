/*
 * Runs the frame-share check for dual systems. It skips when no direction is dual or no shear wall
 * exists, saves the model as a work copy, and has Frame25Model prepare the frame-only model. It
 * then repeats analysis, concrete design, CSV export and member upgrades until nothing changes or
 * the iteration cap is reached. After that it can run one check-only pass, unifies beam families,
 * saves a stamped copy and carries upgraded sections to the main model. Finish turns the shared
 * Wall25CheckResponse into the ControlResult. If an exception follows the work copy, RestoreMain
 * reopens the main model.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل ۲۵٪ قاب در سیستم دوگانه: مدل در فایلِ جدا بی‌سختیِ دیوار و با زلزلهٔ مقیاس‌شده تحلیل و طراحی می‌شود
/// و ستون‌ها و تیرهای ردشده تا سقفِ تکرار ارتقا می‌یابند.
/// </summary>
public class Wall25Control : IControl
{
    /// <summary>
    /// Static and only incremented in RunAnalysis, so AnalysesRun reports a total shared by every
    /// instance that Run itself does not reset.
    /// </summary>
    public static int Analyses;

    public ControlResult Run(ControlContext ctx)
    {
        Wall25Settings settings = Wall25Settings.FromForm(ctx);
        // Edition 4 cites clause 1-8-4 and edition 5 cites clause 3-4-1-4; this text goes into
        // every message below.
        string clause = ctx.Is2800Edition4 ? "۱-۸-۴" : "۳-۴-۱-۴";

        /*
         * ۲۵٪ فقط وقتی معنا دارد که سیستم دوگانه باشد.
         */
        if (!settings.DualX && !settings.DualY)
        {
            return ShearWalls.NotApplicable(ctx,
                "سیستمِ لرزه‌بر در هیچ امتدادی دوگانه نیست (X: «" + settings.SystemX + "»، Y: «" + settings.SystemY
                + "»)؛ بندِ " + clause + " لازم نیست.");
        }
        // A failure while counting walls does not skip the check; it is logged and the control
        // carries on.
        try
        {
            if (ShearWalls.Areas((cSapModel)ctx.Etabs.SapModel).Count == 0)
            {
                return ShearWalls.NotApplicable(ctx,
                    "سازه دیوارِ برشی ندارد؛ کنترلِ ۲۵٪ ِ قابِ خمشی (بندِ " + clause + ") لازم نیست.");
            }
        }
        catch (Exception ex)
        {
            ctx.Log("ℹ وجودِ دیوار سنجیده نشد (" + ex.Message + ") — کنترل اجرا می‌شود.");
        }
        if (settings.DualX != settings.DualY)
        {
            // The note only informs; nothing in this method changes the non-dual direction itself.
            string along = settings.DualX ? "X" : "Y";
            ctx.Log("ℹ فقط امتدادِ " + along + " دوگانه است؛ زلزلهٔ امتدادِ " + (settings.DualX ? "Y" : "X")
                    + " در مدلِ ۲۵٪ عملاً برداشته می‌شود (بندِ " + clause + " آنجا شرطی ندارد).");
        }
        // Success starts false and becomes true only at the end of the try block, so any exception
        // leaves a failed result for Finish.
        Wall25CheckResponse response = new Wall25CheckResponse { Success = false };
        string outputFolder = ctx.OutputFolder;
        int iteration = 0;

        /* مدلِ ۲۵٪ در فایلِ جدا ساخته می‌شود تا مدلِ اصلی دست‌نخورده باقی بماند. */
        string mainPath = null;
        // True from the moment the work copy is saved until sections are carried back; only in
        // that window must a failure reopen the main model.
        bool detached = false;

        try
        {
            ctx.Log("=== شروع کنترل 25% دیوار ===");
            ctx.Log("تعداد تکرارهای مجاز: " + settings.MaxIterations);
            ctx.Log("📊 حد مجاز Rebar%: " + settings.RebarPercentageLimit.ToString("P"));
            ctx.Log("📊 حد مجاز Torsion: " + settings.TorsionReinforcingLimit.ToString("F2"));

            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            LoadCaseSelection.SelectAllForOutput(ctx, sap);
            SectionInfoExtractor helper = new SectionInfoExtractor(ctx, sap, outputFolder);
            ctx.Log("✅ سیستم استخراج اطلاعات سکشن آماده شد");

            // The model is unlocked before element identification and section edits, and locked
            // again just before the final save.
            sap.SetModelIsLocked(false);
            WallElements elements = WallElements.Identify(ctx, sap, outputFolder);
            response.WallColumnsCount = elements.Columns.Count;
            response.WallBeamsCount = elements.Beams.Count;
            ctx.Log("شناسایی المان‌ها: " + elements.Columns.Count + " ستون، " + elements.Beams.Count + " تیر");

            BeamFamilies families = BeamFamilies.Build(ctx, sap, outputFolder, elements.BeamCsvPath);
            IgnoredBeams ignored = IgnoredBeams.Build(ctx, sap, outputFolder, settings);
            response.AutoIgnoredBeams = ignored.AutoBeams;
            // An empty model path skips the work copy, so all later edits act on whichever file is
            // open and no restore is attempted on failure.
            mainPath = ctx.ModelPath;

            /* مدلِ ۲۵٪ در فایلِ جدا؛ مدلِ اصلی کاملاً دست‌نخورده می‌ماند. */
            if (!string.IsNullOrEmpty(mainPath))
            {
                string workPath = System.IO.Path.Combine(outputFolder,
                    System.IO.Path.GetFileNameWithoutExtension(mainPath) + "_25PERCENT_work.EDB");
                // Saving under the new name makes the work file the open ETABS model, so every
                // later change is written there rather than into mainPath.
                sap.File.Save(workPath);
                detached = true;
                ctx.Log("مدلِ ۲۵٪ در فایلِ جدا: " + System.IO.Path.GetFileName(workPath) + " — مدلِ اصلی دست نمی‌خورد");
            }

            ctx.Log("=== ساخت مدل ۲۵٪: حذف سختی دیوار و مقیاس زلزله به ۲۵٪ برش پایهٔ دوگانه ===");
            Func<double> edition4Fraction = null;
            if (ctx.Is2800Edition4)
            {
                // The delegate is handed to Prepare instead of a number, so DualSystem4.Resolve
                // runs only if Prepare calls it. As a side effect it stores the rule in
                // response.Rule, which Finish reads. An eligible simplified request yields 0.30;
                // otherwise it yields 0.25.
                edition4Fraction = delegate { response.Rule = DualSystem4.Resolve(ctx, sap); return response.Rule.FrameShare; };
            }
            response.Frame25 = Frame25Model.Prepare(ctx, sap, outputFolder, settings.DualX, settings.DualY, edition4Fraction);
            foreach (string note in response.Frame25.Notes)
            {
                ctx.Log("   " + note);
            }
            foreach (Frame25Row row in response.Frame25.Rows)
            {
                ctx.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "   {0} ({1}، {2}): V قاب {3:0} → هدف {4:0} ← ×{5:0.0000}",
                    row.Case, row.Direction, row.Kind, row.FrameShearBefore, row.Target, row.Factor));
            }
            // Frame members are taken from the connectivity tables, and only these sets are passed
            // to the upgrade checks.
            HashSet<string> frameColumns = Frame25Model.Members(sap, "Column Object Connectivity");
            HashSet<string> frameBeams = Frame25Model.Members(sap, "Beam Object Connectivity");
            ctx.Log("اعضای قاب برای کنترل: " + frameColumns.Count + " ستون، " + frameBeams.Count + " تیر");

            if (settings.MaxIterations > 0)
            {
                // Beam lines are unified once before the loop, and only when at least one
                // iteration is allowed.
                BeamLines.Unify(ctx, sap, null, null);
            }

            bool needsIteration = true;
            // Each pass analyses, designs, reads the results and upgrades failing members. With
            // MaxIterations 3, changes in passes 1 and 2 and none in pass 3, the loop stops after
            // pass 3 with needsIteration false.
            while (iteration < settings.MaxIterations && needsIteration)
            {
                iteration++;
                ctx.Log("=== تکرار شماره " + iteration + " از " + settings.MaxIterations + " ===");
                RunAnalysis(ctx, sap);
                RunConcreteDesign(ctx, sap);

                // Files are named by iteration, so each pass leaves its own Column_PMM_IterN and
                // Beam_Design_IterN record in the output folder.
                string columnPmm = CsvReader.ExportTable(sap, DesignData.ColumnPmmTable,
                    System.IO.Path.Combine(outputFolder, "Column_PMM_Iter" + iteration + ".csv"));
                string beamDesign = CsvReader.ExportTable(sap, DesignData.BeamDesignTable,
                    System.IO.Path.Combine(outputFolder, "Beam_Design_Iter" + iteration + ".csv"));
                List<ColumnData> allColumns = DesignData.ReadColumns(ctx, sap, columnPmm);
                List<BeamData> allBeams = DesignData.ReadBeams(ctx, sap, beamDesign);

                // The last argument is false here and true in the check-only pass below, whose
                // return values are ignored.
                bool columnChanged = ColumnChainUpgrade.CheckAndUpgrade(ctx, sap, allColumns, frameColumns, iteration, response, false);
                bool beamChanged = BeamGroupUpgrade.CheckAndUpgrade(ctx, sap, allBeams, frameBeams, ignored, iteration, response, helper, false);
                needsIteration = columnChanged || beamChanged;

                if (beamChanged)
                {
                    /* تیرهای ارتقایافتهٔ همین تکرار یکسان‌سازی می‌شوند. */
                    List<string> changedBeams = new List<string>();
                    // Only beams upgraded in this pass are unified, found by matching the
                    // Iteration stamp on each BeamUpgradeInfo.
                    foreach (BeamUpgradeInfo info in response.BeamUpgrades)
                    {
                        if (info.Iteration == iteration)
                        {
                            changedBeams.Add(info.UniqueName);
                        }
                    }
                    BeamLines.Unify(ctx, sap, changedBeams, null);
                }

                if (!needsIteration)
                {
                    ctx.Log("✅ در تکرار " + iteration + " هیچ ارتقایی نیاز نبود.");
                    // Breaking here skips the backup, so Iteration_N_Backup files exist only for
                    // passes that changed a member.
                    break;
                }
                SaveIterationBackup(ctx, sap, iteration, outputFolder);
            }
            // The check-only pass runs only when the fail rule is on and the loop stopped at the
            // cap with changes still pending. It re-analyses the last upgraded model, and setting
            // needsIteration false afterwards means FrameUnverified stays false in that case.
            if (settings.FailRule && needsIteration)
            {
                ctx.Log("=== وارسیِ پایانیِ مدلِ ۲۵٪ (بی ارتقا) ===");
                RunAnalysis(ctx, sap);
                RunConcreteDesign(ctx, sap);
                List<ColumnData> allColumns = DesignData.ReadColumns(ctx, sap,
                    CsvReader.ExportTable(sap, DesignData.ColumnPmmTable, System.IO.Path.Combine(outputFolder, "Column_PMM_FinalCheck.csv")));
                List<BeamData> allBeams = DesignData.ReadBeams(ctx, sap,
                    CsvReader.ExportTable(sap, DesignData.BeamDesignTable, System.IO.Path.Combine(outputFolder, "Beam_Design_FinalCheck.csv")));
                ColumnChainUpgrade.CheckAndUpgrade(ctx, sap, allColumns, frameColumns, iteration, response, true);
                BeamGroupUpgrade.CheckAndUpgrade(ctx, sap, allBeams, frameBeams, ignored, iteration, response, helper, true);
                response.FinalCheckRun = true;
                needsIteration = false;
            }
            // FrameUnverified is therefore true only with the fail rule off and changes still
            // pending, which includes MaxIterations 0, where the loop never runs.
            response.FrameUnverified = needsIteration;
            // The members still failing are those in LastBadColumns and LastBadBeams as left by
            // the upgrade checks; with the fail rule off, ResidualFail is always false.
            response.ResidualFail = settings.FailRule
                && response.LastBadColumns.Count + response.LastBadBeams.Count > 0;
            if (response.ResidualFail)
            {
                ctx.Log("✖ ۳-۴-۱-۴-۳: " + response.LastBadColumns.Count + " ستون و "
                        + response.LastBadBeams.Count + " تیرِ قاب در مدلِ ۲۵٪ هنوز رد است ← قاب شرط را اقناع نمی‌کند.");
            }
            else if (!settings.FailRule)
            {
                ctx.Log("ℹ حکمِ ۳-۴-۱-۴-۳ خاموش (Wall25FailRule / PACK_WALL25_FAIL=0) — رفتارِ پیش از ۲۳ آبان ۱۴۰۵");
            }

            // Family unification is skipped when no iterations are allowed, matching the beam-line
            // unification before the loop.
            if (settings.MaxIterations > 0)
            {
                /* گروه‌های همجوار به یک مقطع می رسند */
                families.Unify(ctx, sap, helper, response);
            }
            sap.SetModelIsLocked(true);
            SaveWithNewName(ctx, sap, outputFolder);
            if (!string.IsNullOrEmpty(mainPath))
            {
                System.Text.StringBuilder diff = new System.Text.StringBuilder();
                // SyncSections returns a negative count when the main model could not be used. Any
                // non-negative count clears detached, so a later exception no longer reopens the
                // main model. The difference text is written to a file either way.
                int carried = ColumnSizing.SyncSections(sap, mainPath, System.IO.Path.Combine(outputFolder, "Model_Wall25.EDB"), diff);
                if (carried >= 0)
                {
                    detached = false;
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(outputFolder, "Wall25_SectionsToMainModel.txt"), diff.ToString(), System.Text.Encoding.UTF8);
                ctx.Log(carried < 0 ? "⚠ مدلِ اصلی برای بردنِ مقطع‌ها باز نشد" : "✅ " + carried + " مقطعِ ارتقایافته به مدلِ اصلی رفت (Model_Wall25.EDB)");
            }
            // Reached only if nothing threw; TotalIterations is the number of passes actually run,
            // including the one that found no change.
            response.ReportUrl = TextReport.Save(ctx, outputFolder, settings, response, iteration);
            response.Success = true;
            response.TotalIterations = iteration;
            response.Message = "کنترل 25% با موفقیت انجام شد. تعداد تکرارها: " + iteration;
            ctx.Log("✅ کنترل 25% تکمیل شد");
        }
        catch (Exception ex)
        {
            response.Message = "خطا: " + ex.Message;
            response.TotalIterations = iteration;
            ctx.Log("❌ خطا در کنترل 25%: " + ex.Message);
            // Only a work copy that has not yet been synced back triggers the restore; otherwise
            // the open ETABS model is left as it is.
            if (detached)
            {
                RestoreMain(ctx, mainPath, response);
            }
        }
        return Finish(response, settings);
    }

    /// <summary>
    /// پس از خطا، مدلِ ۲۵٪ نباید به‌عنوانِ فایلِ فعالِ ایتبس و منبعِ مرحلهٔ بعد باقی بماند.
    /// مدلِ اصلی دوباره باز و ذخیره می‌شود تا مرحلهٔ بعد، مدلِ دست‌نخورده را بگیرد.
    /// </summary>
    private static void RestoreMain(ControlContext ctx, string mainPath, Wall25CheckResponse response)
    {
        // failed stays null only when both OpenFile and Save return 0; a nonzero code or an
        // exception supplies the reason used in the log and appended to response.Message.
        string failed = null;
        try
        {
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
            if (sap.File.OpenFile(mainPath) != 0)
            {
                failed = "باز نشد";
            }
            else if (sap.File.Save(mainPath) != 0)
            {
                failed = "ذخیره نشد";
            }
        }
        catch (Exception ex)
        {
            failed = ex.Message;
        }
        if (failed == null)
        {
            ctx.Log("↩ مدلِ اصلی (" + System.IO.Path.GetFileName(mainPath) + ") دوباره باز و ذخیره شد — مرحلهٔ بعد مدلِ دست‌نخورده را می‌گیرد، نه نسخهٔ ۲۵٪.");
            response.Message = response.Message + " — مدلِ اصلی دست‌نخورده بازگردانده شد.";
            return;
        }
        ctx.Log("❌❌ مدلِ اصلی بازگردانده نشد (" + failed + "): ایتبس هنوز نسخهٔ ۲۵٪ (دیوارِ بی‌سختی، زلزلهٔ مقیاس‌شده) را دارد؛ مرحلهٔ بعدِ پک را روی این مدل اجرا نکنید — مدلِ اصلی را خودتان باز کنید: " + mainPath);
        response.Message = response.Message + " — ⚠ مدلِ اصلی بازگردانده نشد (" + failed + ")؛ مدلِ بازِ ایتبس نسخهٔ ۲۵٪ ِ بی‌دیوار است و نباید به مرحلهٔ بعد برود.";
    }

    private static void RunAnalysis(ControlContext ctx, cSapModel sap)
    {
        int ret = sap.Analyze.RunAnalysis();
        // The counter rises before the return code is checked, so a failed analysis is counted
        // too.
        Analyses++;
        if (ret != 0)
        {
            // The exception is caught in Run, which records the message and may restore the main
            // model.
            throw new Exception("خطا در اجرای تحلیل");
        }
        ctx.Log("✅ تحلیل انجام شد");
    }

    private static void RunConcreteDesign(ControlContext ctx, cSapModel sap)
    {
        int ret = sap.DesignConcrete.StartDesign();
        if (ret != 0)
        {
            throw new Exception("خطا در طراحی بتن");
        }
        ctx.Log("✅ طراحی بتن انجام شد");
    }

    /// <summary>
    /// A failed backup is only logged and does not stop the iterations.
    /// </summary>
    private static void SaveIterationBackup(ControlContext ctx, cSapModel sap, int iteration, string outputFolder)
    {
        try
        {
            string backupPath = System.IO.Path.Combine(outputFolder, "Iteration_" + iteration + "_Backup.EDB");
            sap.File.Save(backupPath);
            ctx.Log("✅ پشتیبان تکرار " + iteration + " ذخیره شد");
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در ذخیره پشتیبان: " + ex.Message);
        }
    }

    private static void SaveWithNewName(ControlContext ctx, cSapModel sap, string outputFolder)
    {
        try
        {
            string currentPath = sap.GetModelFilename(true);
            // An unnamed model is first saved as TempModel.EDB so that a base name exists.
            if (string.IsNullOrEmpty(currentPath))
            {
                string tempPath = System.IO.Path.Combine(outputFolder, "TempModel.EDB");
                sap.File.Save(tempPath);
                currentPath = tempPath;
            }
            string fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(currentPath);
            string extension = System.IO.Path.GetExtension(currentPath);
            // The name is the current name plus _25PERCENT_ plus the local time as yyyyMMdd_HHmm,
            // so two saves within one minute write the same file; saving also makes this copy the
            // open model.
            string newFileName = fileNameWithoutExt + "_25PERCENT_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + extension;
            string newPath = System.IO.Path.Combine(outputFolder, newFileName);
            sap.File.Save(newPath);
            ctx.Log("✅ مدل با نام جدید ذخیره شد: " + newFileName);
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در ذخیره مدل: " + ex.Message);
        }
    }

    private static ControlResult Finish(Wall25CheckResponse response, Wall25Settings settings)
    {
        // Success decides between Ok and Failed; the checks below can still set Passed false on a
        // successful run.
        ControlResult result = response.Success
            ? ControlResult.Ok(response.Message)
            : ControlResult.Failed(response.Message);
        // Under edition 4, an unproven frame condition fails the result even though the run itself
        // succeeded.
        if (response.Success && settings.Edition4 && response.FrameUnverified)
        {
            result.Passed = false;
            result.Messages.Add("⚠ ۲۸۰۰ ویرایش ۴، تبصرهٔ ۲ ِ بند ۱-۸-۴: اقناعِ شرطِ قاب ثابت نشد؛ تا اقناع، سیستم جزءِ قاب ساختمانی است.");
        }
        if (response.Success && response.ResidualFail)
        {
            result.Passed = false;
            int bad = response.LastBadColumns.Count + response.LastBadBeams.Count;
            if (settings.Edition4)
            {
                result.Messages.Add("✖ ۲۸۰۰ ویرایش ۴، تبصرهٔ ۲ ِ بند ۱-۸-۴: " + bad + " عضوِ قاب در مدلِ قاب‌به‌تنهایی هنوز جواب نمی‌دهد؛ تا اقناع، سیستم جزءِ قاب ساختمانی است.");
            }
            else
            {
                result.Messages.Add("✖ بند ۳-۴-۱-۴-۳ ِ ۲۸۰۰: " + bad + " عضوِ قاب زیرِ ۲۵٪ ِ برشِ پایه هنوز جواب نمی‌دهد (مقطعِ بزرگ‌تر نبود، تیرِ مستثنا، یا سقفِ تکرار). قاب شرطِ ۲۵٪ را اقناع نمی‌کند ← سیستم «دوگانه» محسوب نمی‌شود و ضوابطِ ترکیبِ سیستم‌ها در یک امتداد (بند ۳-۱۱-۱-۲) باید رعایت شود؛ یا این اعضا را بزرگ کنید، یا سیستمِ لرزه‌بر را در فرم بازبینی کنید.");
            }
            List<string> members = new List<string>(response.LastBadColumns);
            members.AddRange(response.LastBadBeams);
            // At most 30 members are listed, followed by one line counting the rest; chain
            // failures below are capped at 20 in the same way.
            for (int i = 0; i < members.Count && i < 30; i++)
            {
                result.Messages.Add("   ✖ " + members[i]);
            }
            if (members.Count > 30)
            {
                result.Messages.Add("   … و " + (members.Count - 30) + " عضوِ دیگر (لاگ)");
            }
        }
        for (int i = 0; i < response.ChainFailures.Count && i < 20; i++)
        {
            result.Messages.Add("⚠ " + response.ChainFailures[i]);
        }
        if (response.ChainFailures.Count > 20)
        {
            result.Messages.Add("… و " + (response.ChainFailures.Count - 20) + " ستونِ دیگر (ColumnSizing_Iter)");
        }

        ResultTable columns = new ResultTable("ستون‌های ارتقاءیافته",
            new[] { "ردیف", "ستون", "Label", "طبقه", "مقطع قدیم", "مقطع جدید", "PMM", "تکرار" });
        // Rows are numbered from 1 in upgrade order, separately for each table.
        int row = 1;
        foreach (ColumnUpgradeInfo info in response.ColumnUpgrades)
        {
            columns.AddRow(new object[] { row.ToString(), info.UniqueName ?? "", info.Label ?? "", info.Story ?? "",
                info.OldSection ?? "", info.NewSection ?? "", info.PMMRatio.ToString("F3"), info.Iteration.ToString() });
            row++;
        }
        result.AddTable(columns);
        ResultTable beams = new ResultTable("تیرهای ارتقاءیافته",
            new[] { "ردیف", "تیر", "Label", "طبقه", "مقطع قدیم", "مقطع جدید", "دلیل", "تکرار" });
        row = 1;
        foreach (BeamUpgradeInfo info in response.BeamUpgrades)
        {
            beams.AddRow(new object[] { row.ToString(), info.UniqueName ?? "", info.Label ?? "", info.Story ?? "",
                info.OldSection ?? "", info.NewSection ?? "", info.ErrorMessage ?? "", info.Iteration.ToString() });
            row++;
        }
        result.AddTable(beams);
        result.Set("TotalIterations", response.TotalIterations);
        result.Set("WallColumnsCount", response.WallColumnsCount);
        result.Set("WallBeamsCount", response.WallBeamsCount);
        result.Set("ColumnUpgrades", response.ColumnUpgrades.Count);
        result.Set("BeamUpgrades", response.UpgradedBeamCount);
        result.Set("AnalysesRun", Analyses);
        // Edition-4 figures are added only when Resolve ran for edition 4 and stored its rule.
        if (response.Rule != null && response.Rule.IsEdition4)
        {
            result.Set("FrameShare", response.Rule.FrameShare);
            result.Set("DualSimplified", response.Rule.Simplified);
            result.Set("FrameUnverified", response.FrameUnverified);
        }
        result.Set("ResidualFailures", response.LastBadColumns.Count + response.LastBadBeams.Count);
        result.Set("FinalCheckRun", response.FinalCheckRun);
        Wall25Report.Build(result, response, settings);
        return result;
    }
}
