/*
 * Entry point of the control. It reads the parameters, then repeats analysis and evaluation,
 * upgrading failing members with ScbfUpgrade. It stops at a full pass, when there are no braces,
 * when auto-upgrade is off, when nothing can be upgraded, or at the iteration limit. In all cases
 * the finally block locks the model and saves a copy to the output folder. Result tables and the
 * report are then built from the last snapshot. Units are set to N and mm before each evaluation,
 * matching the engine's units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;
using Eldafen.Steel.Scbf;
using ETABSv1;

public class SteelSCBFControl : IControl
{
    /// <summary>
    /// Errors are caught here, so Run always returns a result. runSucceeded and errorMessage tell a
    /// failed run apart from failed checks.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var parameters = ScbfParameters.FromForm(ctx);
        string outputFolder = ctx.OutputFolder;

        var upgradedMembers = new List<UpgradedMemberRecord>();
        ScbfEvaluationSnapshot lastSnapshot = null;
        int completedIterations = 0;
        bool runSucceeded = false;
        string errorMessage = "";
        var startTime = DateTime.Now;
        cSapModel model = null;

        try
        {
            ctx.Log("شروع کنترل قاب مهاربندی همگرا: " + parameters.BraceSystem);
            ctx.Log("ضریب Ry: " + parameters.RyFactor.ToString("F2", CultureInfo.InvariantCulture) +
                " | ارتقای خودکار: " + (parameters.AutoUpgrade ? "فعال" : "غیرفعال") +
                " | حداکثر تکرار: " + parameters.MaxIterations);

            model = (cSapModel)ctx.Etabs.SapModel;
            model.SetPresentUnits(eUnits.N_mm_C);

            for (int iter = 1; iter <= parameters.MaxIterations; iter++)
            {
                // Set before the work starts, so an exception still reports the iteration it
                // reached.
                completedIterations = iter;
                ctx.Log(string.Format("دور {0} از {1}: تحلیل و ارزیابی مهاربندها…", iter, parameters.MaxIterations));

                RunAnalysisSafe(ctx, model);
                // Units are set again after analysis so the engine reads lengths in mm and forces
                // in N.
                model.SetPresentUnits(eUnits.N_mm_C);

                // Sections are reloaded every pass so each evaluation reads the section data
                // present at that time.
                var dict = ScbfEngine.LoadSteelSections(model);
                lastSnapshot = ScbfEngine.Evaluate(ctx, model, parameters, dict);

                ctx.Log(string.Format(CultureInfo.InvariantCulture, "   مهاربندها: {0} (X={1}، تک‌قطری={2}، شورون={3}) | ردشده: مهاربند={4}، تعادل={5}، تیر شورون={6}، ستون شورون={7}",
                    lastSnapshot.TotalBraces, lastSnapshot.XBraceCount, lastSnapshot.SingleDiagonalCount, lastSnapshot.ChevronCount,
                    lastSnapshot.FailedBraceCount, lastSnapshot.FailedBalanceCount, lastSnapshot.FailedChevronBeamCount, lastSnapshot.FailedChevronColumnCount));

                // Checked before AllPassed, because a model with no braces would otherwise count
                // as a full pass.
                if (lastSnapshot.TotalBraces == 0)
                {
                    ctx.Log("⚠ هیچ مهاربند فولادی موربی در مدل یافت نشد.");
                    break;
                }

                if (lastSnapshot.AllPassed)
                {
                    ctx.Log("✅ تمامی ضوابط قاب مهاربندی همگرا تأمین شد.");
                    break;
                }

                // No upgrade runs on the last pass, so the last snapshot always matches the model
                // that is saved.
                if (!parameters.AutoUpgrade || iter == parameters.MaxIterations)
                {
                    break;
                }

                int upgradedThisIter = ScbfUpgrade.UpgradeFailingMembers(ctx, model, lastSnapshot, dict, parameters, iter, upgradedMembers);
                // When nothing was changed, another pass would analyse the same model and give the
                // same failures.
                if (upgradedThisIter == 0)
                {
                    ctx.Log("⚠ عضو قابل ارتقایی باقی نماند (مقطع بزرگ‌تر یافت نشد یا خطا مربوط به هندسه تعادل ۳۰-۷۰٪ است).");
                    break;
                }

                ctx.Log(string.Format("   {0} عضو در دور {1} ارتقا یافت؛ اجرای دور بعدی برای تأیید…", upgradedThisIter, iter));
            }

            runSucceeded = true;
            var elapsed = DateTime.Now - startTime;
            ctx.Log("⏱️ مدت زمان اجرا: " + elapsed.TotalMinutes.ToString("F2", CultureInfo.InvariantCulture) + " دقیقه");
        }
        catch (Exception ex)
        {
            runSucceeded = false;
            errorMessage = ex.Message;
            ctx.Log("❌ خطا در کنترل SCBF/OCBF: " + ex.Message);
        }
        finally
        {
            try
            {
                if (model != null)
                {
                    // Runs even after an error, as long as the model was obtained. A failure here
                    // is only logged, so the result is still built.
                    model.SetModelIsLocked(true);
                    string outFile = Path.Combine(outputFolder, "Model_SteelSCBF.EDB");
                    model.File.Save(outFile);
                    ctx.Log("💾 مدل ذخیره شد: " + outFile);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("⚠ خطا در قفل/ذخیره مدل: " + ex.Message);
            }
        }

        return BuildResult(parameters, lastSnapshot, upgradedMembers, completedIterations, runSucceeded, errorMessage);
    }

    /// <summary>
    /// Analysis and design run only on an unlocked model; a locked model is evaluated against its
    /// existing results. A failure in steel design is ignored. Other errors are logged and
    /// rethrown, so the run stops instead of evaluating stale results.
    /// </summary>
    private static void RunAnalysisSafe(ControlContext ctx, cSapModel sap)
    {
        try
        {
            if (!sap.GetModelIsLocked())
            {
                sap.Analyze.RunAnalysis();
                try { sap.DesignSteel.StartDesign(); } catch { }
            }
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ هشدار در اجرای تحلیل/طراحی: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Needs TotalBraces &gt; 0 in addition to AllPassed for an overall pass. It adds key values
    /// and tables for the snapshot's checks, adds the chevron and upgrade tables only when they
    /// have rows, and then appends the report.
    /// </summary>
    private static ControlResult BuildResult(
        ScbfParameters parameters,
        ScbfEvaluationSnapshot snap,
        List<UpgradedMemberRecord> upgrades,
        int completedIterations,
        bool runSucceeded,
        string errorMessage)
    {
        bool overall = runSucceeded && snap != null && snap.TotalBraces > 0 && snap.AllPassed;

        string headline;
        if (!runSucceeded)
        {
            headline = "خطا در اجرای کنترل SCBF/OCBF: " + errorMessage;
        }
        else if (snap == null || snap.TotalBraces == 0)
        {
            headline = "هیچ مهاربند فولادی موربی در مدل شناسایی نشد.";
        }
        else if (overall)
        {
            headline = "تمامی ضوابط " + parameters.BraceSystem + " برای " + snap.TotalBraces + " مهاربند تأمین است.";
        }
        else
        {
            headline = string.Format(CultureInfo.InvariantCulture,
                "{0}: {1} مهاربند ردشده، {2} خط نامتعادل ۳۰-۷۰٪، {3} تیر شورون ردشده، {4} ستون شورون ردشده.",
                parameters.BraceSystem, snap.FailedBraceCount, snap.FailedBalanceCount, snap.FailedChevronBeamCount, snap.FailedChevronColumnCount);
        }

        var output = overall
            ? ControlResult.Ok(headline)
            : ControlResult.Failed(headline);

        // When there is no snapshot, every count is written as 0.
        output.Set("Status", overall ? "pass" : "fail");
        output.Set("BraceSystem", parameters.BraceSystem);
        output.Set("TotalBraces", snap != null ? snap.TotalBraces : 0);
        output.Set("FailedBraces", snap != null ? snap.FailedBraceCount : 0);
        output.Set("FailedBalanceLines", snap != null ? snap.FailedBalanceCount : 0);
        output.Set("FailedChevronBeams", snap != null ? snap.FailedChevronBeamCount : 0);
        output.Set("FailedChevronColumns", snap != null ? snap.FailedChevronColumnCount : 0);
        // upgrades is never null here, because Run always creates the list.
        output.Set("UpgradedCount", upgrades.Count);
        output.Set("CompletedIterations", completedIterations);

        if (snap != null)
        {
            var tBraces = new ResultTable(
                "کنترل لاغری و فشردگی مهاربندها",
                "ردیف", "نام", "طبقه", "پیکربندی", "مقطع", "KL/r", "حد KL/r", "فشردگی", "حد فشردگی", "وضعیت");
            int idx = 1;
            foreach (var bc in snap.BraceChecks)
            {
                tBraces.AddRow(
                    (idx++).ToString(),
                    bc.Member.Label,
                    bc.Member.Story,
                    ConfigToPersian(bc.Member.Config),
                    bc.Member.SectionName,
                    bc.KLOverR.ToString("F1", CultureInfo.InvariantCulture),
                    bc.KLOverRLimit.ToString("F1", CultureInfo.InvariantCulture),
                    bc.CompactnessRatio.ToString("F1", CultureInfo.InvariantCulture) + " (" + bc.CompactnessElement + ")",
                    bc.CompactnessLimit.ToString("F1", CultureInfo.InvariantCulture),
                    bc.Passed ? "قبول" : "رد: " + bc.FailureReason);
            }
            output.AddTable(tBraces);

            var tBalance = new ResultTable(
                "کنترل قانون تعادل ۳۰٪ تا ۷۰٪ کشش و فشار",
                "ردیف", "طبقه", "خط مهاربندی", "ترکیب/بار", "تعداد", "برش کششی (kN)", "برش فشاری (kN)", "سهم کشش (%)", "سهم فشار (%)", "وضعیت");
            idx = 1;
            foreach (var bl in snap.BalanceChecks)
            {
                tBalance.AddRow(
                    (idx++).ToString(),
                    bl.Story,
                    bl.LineId,
                    bl.LoadCase,
                    bl.BraceCount.ToString(),
                    bl.TensionShearKN.ToString("F1", CultureInfo.InvariantCulture),
                    bl.CompressionShearKN.ToString("F1", CultureInfo.InvariantCulture),
                    bl.TensionPercent.ToString("F1", CultureInfo.InvariantCulture) + "%",
                    bl.CompressionPercent.ToString("F1", CultureInfo.InvariantCulture) + "%",
                    bl.Passed ? "قبول" : "رد");
            }
            output.AddTable(tBalance);

            if (snap.ChevronBeamChecks.Count > 0)
            {
                var tChevronBeam = new ResultTable(
                    "طراحی ظرفیتی تیرهای شورون (V و V معکوس)",
                    "ردیف", "تیر", "طبقه", "نوع شورون", "مقطع", "Funb (kN)", "Mu/φMn", "Pu/φPn", "اندرکنش H1", "برش", "وضعیت");
                idx = 1;
                foreach (var cb in snap.ChevronBeamChecks)
                {
                    // Both values are in the same kN scale, so this ratio equals the N·mm ratio.
                    // 9.99 is shown when the capacity is 0.
                    double muRatio = cb.PhiMnKNm > 0 ? cb.MuDemandKNm / cb.PhiMnKNm : 9.99;
                    double puRatio = cb.PhiPnKN > 0 ? cb.PuDemandKN / cb.PhiPnKN : 9.99;
                    tChevronBeam.AddRow(
                        (idx++).ToString(),
                        cb.Beam.Label,
                        cb.Beam.Story,
                        cb.ConfigType,
                        cb.Beam.SectionName,
                        cb.FunbKN.ToString("F1", CultureInfo.InvariantCulture),
                        muRatio.ToString("F2", CultureInfo.InvariantCulture),
                        puRatio.ToString("F2", CultureInfo.InvariantCulture),
                        cb.InteractionRatio.ToString("F2", CultureInfo.InvariantCulture),
                        cb.ShearRatio.ToString("F2", CultureInfo.InvariantCulture),
                        cb.Passed ? "قبول" : "رد");
                }
                output.AddTable(tChevronBeam);
            }

            if (snap.ChevronColumnChecks.Count > 0)
            {
                var tChevronCol = new ResultTable(
                    "طراحی ظرفیتی ستون‌های مجاور شورون",
                    "ردیف", "ستون", "طبقه", "مقطع", "محوری ثقلی (kN)", "مؤلفه قائم مهاربند (kN)", "جمع تقاضا (kN)", "φPn (kN)", "نسبت", "وضعیت");
                idx = 1;
                foreach (var cc in snap.ChevronColumnChecks)
                {
                    tChevronCol.AddRow(
                        (idx++).ToString(),
                        cc.Column.Label,
                        cc.Column.Story,
                        cc.Column.SectionName,
                        cc.GravityAxialKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.ExpectedBraceVerticalKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.TotalAxialDemandKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.PhiPnKN.ToString("F1", CultureInfo.InvariantCulture),
                        cc.AxialRatio.ToString("F2", CultureInfo.InvariantCulture),
                        cc.Passed ? "قبول" : "رد");
                }
                output.AddTable(tChevronCol);
            }
        }

        if (upgrades.Count > 0)
        {
            var tUpg = new ResultTable(
                "اعضای ارتقایافته",
                "ردیف", "نام", "طبقه", "نقش", "مقطع قبل", "مقطع بعد", "علت", "تکرار");
            int i = 1;
            foreach (var u in upgrades)
            {
                tUpg.AddRow(
                    (i++).ToString(),
                    u.Label,
                    u.Story,
                    u.RolePersian,
                    u.OldSection,
                    u.NewSection,
                    u.Reason,
                    u.Iteration.ToString());
            }
            output.AddTable(tUpg);
        }

        ScbfReport.Build(output, parameters, snap, upgrades, completedIterations, runSucceeded, errorMessage);
        return output;
    }

    /// <summary>
    /// Any value other than the three named cases, including SingleDiagonal, shows the
    /// single-diagonal label.
    /// </summary>
    private static string ConfigToPersian(BraceConfig cfg)
    {
        switch (cfg)
        {
            case BraceConfig.XBrace: return "ضربدری (X)";
            case BraceConfig.ChevronV: return "شورون V";
            case BraceConfig.ChevronInvertedV: return "شورون V معکوس";
            default: return "تک‌قطری";
        }
    }
}
