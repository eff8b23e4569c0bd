/*
 * Checks the buckling-restrained braces of an ETABS model and their adjacent beams and columns,
 * and can resize failing members and check again. Run drives the loop: each pass analyzes the
 * model through RunAnalysisSafe, loads steel sections, evaluates a snapshot with BrbfEngine and,
 * if allowed, passes the failures to BrbfUpgrade, which appends to a shared list of upgrade
 * records. The loop stops when all checks pass, no braces are found, nothing more can be upgraded
 * or the iteration limit is reached. Once the model object has been obtained, it is locked and
 * saved before BuildResult turns the last snapshot and the upgrade list into summary values,
 * tables and a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using ETABSv1;
using Eldafen.Steel.Brbf;

public class SteelBRBFControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        BrbfParameters p = BrbfParameters.FromForm(ctx);
        string outDir = ctx.OutputFolder;

        List<UpgradedMemberRecord> upgrades = new List<UpgradedMemberRecord>();
        // Stays null if an exception occurs before the first evaluation, and BuildResult handles
        // that case.
        BrbfEvaluationSnapshot finalSnap = null;
        // Records the iteration that was entered, not one that finished: an exception during
        // iteration 2 still reports 2 completed iterations.
        int completed = 0;
        bool ok = false;
        string errMsg = "";
        DateTime start = DateTime.Now;
        // Declared outside the try block so the finally block can lock and save the model even
        // after a failure.
        cSapModel sap = null;

        try
        {
            ctx.Log("شروع کنترل قاب مهاربندی کمانش‌تاب (BRBF) — مبحث دهم بند ۱۰-۳-۴-۵");
            ctx.Log(string.Format(CultureInfo.InvariantCulture,
                "ω={0:F2} | β={1:F2} | Ry={2:F2} | Cd={3:F1} | ارتقای خودکار: {4} | حداکثر تکرار: {5}",
                p.OmegaFactor, p.BetaFactor, p.RyFactor, p.CdFactor,
                p.AutoUpgrade ? "فعال" : "غیرفعال", p.MaxIterations));

            sap = (cSapModel)ctx.Etabs.SapModel;
            // Newtons, millimetres and degrees Celsius are set before any analysis or result
            // reading.
            sap.SetPresentUnits(eUnits.N_mm_C);

            for (int iter = 1; iter <= p.MaxIterations; iter++)
            {
                completed = iter;
                ctx.Log("دور " + iter + " از " + p.MaxIterations + ": تحلیل و ارزیابی مهاربندهای BRB…");

                RunAnalysisSafe(ctx, sap);
                // Units are set again after each analysis, before sections and results are read.
                sap.SetPresentUnits(eUnits.N_mm_C);

                // Sections are reloaded after every analysis rather than once before the loop.
                Dictionary<string, SteelSectionInfo> steelSections = BrbfEngine.LoadSteelSections(sap);
                finalSnap = BrbfEngine.Evaluate(ctx, sap, p, steelSections);

                ctx.Log(string.Format(CultureInfo.InvariantCulture,
                    "   مهاربندهای BRB: {0} (شورون={1}، X={2}، تک‌قطری={3}) | ردشده: هسته={4}، دریفت/Δbm={5}، تیر={6}، ستون={7}",
                    finalSnap.TotalBrbs, finalSnap.ChevronCount, finalSnap.XBraceCount, finalSnap.SingleDiagonalCount,
                    finalSnap.FailedCoreCount, finalSnap.FailedDriftCount, finalSnap.FailedBeamCount, finalSnap.FailedColumnCount));

                // With no braces found, BuildResult reports a failure with its own message rather
                // than a pass.
                if (finalSnap.TotalBrbs == 0)
                {
                    ctx.Log("⚠ هیچ مهاربند فولادی موربی در مدل یافت نشد.");
                    break;
                }

                if (finalSnap.AllPassed)
                {
                    ctx.Log("✅ تمامی ضوابط قاب مهاربندی کمانش‌تاب (BRBF) تأمین شد.");
                    break;
                }

                // No upgrade is made on the last iteration because no later analysis would verify
                // it; with MaxIterations = 3, upgrades can only follow iterations 1 and 2.
                if (!p.AutoUpgrade || iter == p.MaxIterations)
                    break;

                // Adds one record to upgrades for each member it changes and returns how many
                // changed.
                int changed = BrbfUpgrade.UpgradeFailingMembers(ctx, sap, finalSnap, steelSections, p, iter, upgrades);
                if (changed == 0)
                {
                    ctx.Log("⚠ عضو قابل ارتقایی باقی نماند.");
                    break;
                }
                ctx.Log("   " + changed + " عضو در دور " + iter + " ارتقا یافت؛ اجرای دور بعدی برای تأیید…");
            }
            // Means only that no exception was thrown; whether the checks passed is decided in
            // BuildResult.
            ok = true;

            ctx.Log("⏱️ مدت زمان اجرا: " + (DateTime.Now - start).TotalMinutes.ToString("F2", CultureInfo.InvariantCulture) + " دقیقه");
        }
        catch (Exception ex)
        {
            ok = false;
            errMsg = ex.Message;
            ctx.Log("❌ خطا در کنترل BRBF: " + ex.Message);
        }
        finally
        {
            // A nested try keeps a lock or save failure from escaping the finally block; it is
            // only logged, and the result is still built.
            try
            {
                if (sap != null)
                {
                    sap.SetModelIsLocked(true);
                    // The file name is fixed, so each run writes to the same path inside the
                    // output folder.
                    string path = Path.Combine(outDir, "Model_SteelBRBF.EDB");
                    sap.File.Save(path);
                    ctx.Log("💾 مدل ذخیره شد: " + path);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("⚠ خطا در قفل/ذخیره مدل: " + ex.Message);
            }
        }

        return BuildResult(p, finalSnap, upgrades, completed, ok, errMsg);
    }

    /// <summary>
    /// Runs the analysis and steel design only when the model is unlocked; a locked model is left
    /// as it is, and its existing results are read.
    /// </summary>
    private static void RunAnalysisSafe(ControlContext ctx, cSapModel sap)
    {
        try
        {
            if (!sap.GetModelIsLocked())
            {
                sap.Analyze.RunAnalysis();
                // Design errors are ignored without a log entry, while analysis errors are logged
                // and stop the run.
                try { sap.DesignSteel.StartDesign(); } catch { }
            }
        }
        catch (Exception ex) { ctx.Log("⚠ هشدار در اجرای تحلیل/طراحی: " + ex.Message); throw; }
    }

    private static ControlResult BuildResult(BrbfParameters parameters, BrbfEvaluationSnapshot snap,
        List<UpgradedMemberRecord> upgrades, int completedIterations, bool runSucceeded, string errorMessage)
    {
        // A run passes only if it finished without an exception, produced a snapshot, found at
        // least one brace and every check passed.
        bool pass = runSucceeded && snap != null && snap.TotalBrbs > 0 && snap.AllPassed;
        string message;
        // Messages are chosen in order: a run error first, then no braces, then a full pass, and
        // otherwise the failure counts.
        if (!runSucceeded)
            message = "خطا در اجرای کنترل BRBF: " + errorMessage;
        else if (snap == null || snap.TotalBrbs == 0)
            message = "هیچ مهاربند کمانش‌تاب (BRB) موربی در مدل شناسایی نشد.";
        else if (pass)
            message = "تمامی ضوابط قاب مهاربندی کمانش‌تاب (BRBF) برای " + snap.TotalBrbs + " مهاربند تأمین است.";
        else
            message = string.Format(CultureInfo.InvariantCulture,
                "BRBF: {0} هسته ردشده، {1} ردشده در دریفت/Δbm، {2} تیر مجاور ردشده، {3} ستون مجاور ردشده.",
                snap.FailedCoreCount, snap.FailedDriftCount, snap.FailedBeamCount, snap.FailedColumnCount);

        ControlResult result = pass ? ControlResult.Ok(message) : ControlResult.Failed(message);
        result.Set("Status", pass ? "pass" : "fail");
        // Counts default to zero when no snapshot exists, so the summary keys are always set.
        result.Set("TotalBrbs", snap != null ? snap.TotalBrbs : 0);
        result.Set("FailedCores", snap != null ? snap.FailedCoreCount : 0);
        result.Set("FailedDrifts", snap != null ? snap.FailedDriftCount : 0);
        result.Set("FailedBeams", snap != null ? snap.FailedBeamCount : 0);
        result.Set("FailedColumns", snap != null ? snap.FailedColumnCount : 0);
        result.Set("UpgradedCount", upgrades.Count);
        result.Set("CompletedIterations", completedIterations);

        if (snap != null)
        {
            ResultTable coreTable = new ResultTable("کنترل ظرفیت هسته و تغییرشکل غیرارتجاعی مهاربندهای BRB",
                new string[] { "ردیف", "نام", "طبقه", "مقطع", "Pysc (kN)", "Tmax (kN)", "Cmax (kN)", "Pu (kN)",
                               "DCR", "Δbm (mm)", "کرنش (%)", "وضعیت" });
            // Row numbers start at 1 and follow the snapshot's order of core checks.
            int idx = 1;
            foreach (BrbCoreCheckResult cc in snap.CoreChecks)
            {
                coreTable.AddRow(new object[] {
                    (idx++).ToString(), cc.Member.Label, cc.Member.Story, cc.Member.SectionName,
                    cc.PyscKN.ToString("F1", CultureInfo.InvariantCulture),
                    cc.TmaxKN.ToString("F1", CultureInfo.InvariantCulture),
                    cc.CmaxKN.ToString("F1", CultureInfo.InvariantCulture),
                    cc.PuDemandKN.ToString("F1", CultureInfo.InvariantCulture),
                    cc.CoreDCR.ToString("F2", CultureInfo.InvariantCulture),
                    cc.DeltaBmMm.ToString("F1", CultureInfo.InvariantCulture),
                    cc.CoreStrainPercent.ToString("F2", CultureInfo.InvariantCulture) + "%",
                    cc.Passed ? "قبول" : "رد: " + cc.FailureReason });
            }
            result.AddTable(coreTable);

            // Beam and column tables are added only when checks of that kind exist, while the core
            // table is added whenever a snapshot exists.
            if (snap.BeamChecks.Count > 0)
            {
                ResultTable beamTable = new ResultTable("طراحی ظرفیتی تیرهای مجاور مهاربندهای BRB",
                    new string[] { "ردیف", "تیر", "طبقه", "نوع", "مقطع", "Funb (kN)", "Mu/φMn", "Pu/φPn", "اندرکنش H1", "برش", "وضعیت" });
                idx = 1;
                foreach (BrbfBeamCheckResult bc in snap.BeamChecks)
                {
                    // A zero or negative capacity shows the ratio as 9.99 instead of dividing by
                    // it.
                    double muRatio = bc.PhiMnKNm > 0 ? bc.MuDemandKNm / bc.PhiMnKNm : 9.99;
                    double puRatio = bc.PhiPnKN > 0 ? bc.PuDemandKN / bc.PhiPnKN : 9.99;
                    beamTable.AddRow(new object[] {
                        (idx++).ToString(), bc.Beam.Label, bc.Beam.Story, bc.ConfigType, bc.Beam.SectionName,
                        bc.FunbKN.ToString("F1", CultureInfo.InvariantCulture),
                        muRatio.ToString("F2", CultureInfo.InvariantCulture),
                        puRatio.ToString("F2", CultureInfo.InvariantCulture),
                        bc.InteractionRatio.ToString("F2", CultureInfo.InvariantCulture),
                        bc.ShearRatio.ToString("F2", CultureInfo.InvariantCulture),
                        bc.Passed ? "قبول" : "رد" });
                }
                result.AddTable(beamTable);
            }

            if (snap.ColumnChecks.Count > 0)
            {
                ResultTable colTable = new ResultTable("طراحی ظرفیتی ستون‌های مجاور مهاربندهای BRB",
                    new string[] { "ردیف", "ستون", "طبقه", "مقطع", "محوری ثقلی (kN)", "مؤلفه قائم BRB (kN)", "جمع تقاضا (kN)", "φPn (kN)", "نسبت", "وضعیت" });
                idx = 1;
                foreach (BrbfColumnCheckResult cc in snap.ColumnChecks)
                {
                    colTable.AddRow(new object[] {
                        (idx++).ToString(), cc.Column.Label, cc.Column.Story, cc.Column.SectionName,
                        cc.GravityAxialKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.AdjustedBraceVerticalKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.TotalAxialDemandKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.PhiPnKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.AxialRatio.ToString("F2", CultureInfo.InvariantCulture),
                        cc.Passed ? "قبول" : "رد" });
                }
                result.AddTable(colTable);
            }
        }

        // The upgrade table lists every change from all iterations, each with the iteration that
        // made it.
        if (upgrades.Count > 0)
        {
            ResultTable upTable = new ResultTable("اعضای ارتقایافته",
                new string[] { "ردیف", "نام", "طبقه", "نقش", "مقطع قبل", "مقطع بعد", "علت", "تکرار" });
            int idx2 = 1;
            foreach (UpgradedMemberRecord r in upgrades)
            {
                upTable.AddRow(new object[] {
                    (idx2++).ToString(), r.Label, r.Story, r.RolePersian, r.OldSection, r.NewSection, r.Reason, r.Iteration.ToString() });
            }
            result.AddTable(upTable);
        }

        // Called last, after all summary values and tables are set, with the same inputs as
        // BuildResult.
        BrbfReport.Build(result, parameters, snap, upgrades, completedIterations, runSucceeded, errorMessage);
        return result;
    }
}
