/*
 * Runs an eccentrically braced frame (EBF) check on an ETABS model through the SAP API, repeating
 * analyse, evaluate and upgrade passes up to a configured count. Each pass in Run calls
 * RunAnalysisSafe, reloads steel sections and evaluates through EbfEngine. When auto-upgrade is
 * on, it asks EbfUpgrade to change failing members, and those changes are recorded in one list
 * shared across passes. The finally block locks and saves the model whenever a model handle was
 * obtained, even after an exception. BuildResult then turns the last snapshot, the upgrade list
 * and the pass count into the pass/fail result with its fields and tables.
 */
using Etabs.Sdk;
using Eldafen.Steel.Ebf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;

public class SteelEBFControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Parameters are read outside the try block, so a failure here propagates out of Run
        // instead of producing a failed result.
        EbfParameters p = EbfParameters.FromForm(ctx);
        string folder = ctx.OutputFolder;

        // This list fills across all passes through UpgradeFailingMembers and is reported in full
        // by BuildResult.
        List<UpgradedMemberRecord> upgrades = new List<UpgradedMemberRecord>();
        // The snapshot stays null if an exception occurs before the first evaluation; BuildResult
        // checks for that case.
        EbfEvaluationSnapshot snap = null;
        // This holds the last pass started. For example, with MaxIterations 3 and all checks
        // passing on pass 2, the value is 2.
        int iterations = 0;
        bool ok = false;
        string error = "";
        DateTime start = DateTime.Now;
        cSapModel sap = null;

        try
        {
            ctx.Log("شروع کنترل قاب مهاربندی واگرا (EBF) — مبحث دهم بند ۱۰-۳-۴-۴");
            ctx.Log(string.Format(CultureInfo.InvariantCulture, "ضریب Ry: {0:F2} | ضریب Cd: {1:F2} | ارتقای خودکار: {2}",
                p.RyFactor, p.CdFactor, p.AutoUpgrade ? "فعال" : "غیرفعال"));

            sap = (cSapModel)ctx.Etabs.SapModel;
            // Units are set to newtons and millimetres so that the values read afterwards are in
            // those units.
            sap.SetPresentUnits(eUnits.N_mm_C);

            // If MaxIterations is zero or less, no pass runs. The snapshot stays null, and the
            // result reports that no link beam was found.
            for (int iter = 1; iter <= p.MaxIterations; iter++)
            {
                iterations = iter;
                ctx.Log("دور " + iter + " از " + p.MaxIterations + ": تحلیل و ارزیابی تیرهای پیوند و طراحی ظرفیتی…");

                RunAnalysisSafe(ctx, sap);

                // Units are set again after analysis, so section loading and evaluation always
                // work in N-mm.
                sap.SetPresentUnits(eUnits.N_mm_C);
                // Sections are reloaded on every pass so that changes made by the previous pass's
                // upgrade are seen.
                Dictionary<string, SteelSectionInfo> sections = EbfEngine.LoadSteelSections(sap);
                snap = EbfEngine.Evaluate(ctx, sap, p, sections);

                ctx.Log(string.Format(CultureInfo.InvariantCulture, "   تیرهای پیوند شناسایی\u200Cشده: {0} (ردشده: {1}) | اعضای ظرفیتی کنترل\u200Cشده: {2} (ردشده: {3})",
                    snap.LinkChecks.Count, snap.FailedLinkCount, snap.CapacityChecks.Count, snap.FailedCapacityCount));

                // With no link beams there is nothing to check or upgrade, so the loop stops.
                // BuildResult then reports a failure.
                if (snap.LinkChecks.Count == 0)
                {
                    ctx.Log("⚠ هیچ تیر پیوندی (Link Beam) در مدل یافت نشد.");
                    break;
                }
                if (snap.AllPassed)
                {
                    ctx.Log("✅ تمامی ضوابط قاب مهاربندی واگرا (EBF) تأمین شد.");
                    break;
                }
                // On the final pass the model is only evaluated and never upgraded. An upgrade
                // there would leave changes that no later pass verifies.
                if (!p.AutoUpgrade || iter == p.MaxIterations) break;

                int upgradedNow = EbfUpgrade.UpgradeFailingMembers(ctx, sap, snap, sections, iter, upgrades);
                // A count of zero means no further progress is possible, so the loop stops instead
                // of repeating an identical analysis.
                if (upgradedNow == 0)
                {
                    ctx.Log("⚠ عضو قابل ارتقایی باقی نماند.");
                    break;
                }
                ctx.Log("   " + upgradedNow + " عضو در دور " + iter + " ارتقا یافت؛ اجرای دور بعدی برای تأیید…");
            }

            // ok means only that no exception occurred; failed checks still leave it true.
            ok = true;
            ctx.Log("⏱\uFE0F مدت زمان اجرا: " + (DateTime.Now - start).TotalMinutes.ToString("F2", CultureInfo.InvariantCulture) + " دقیقه");
        }
        catch (Exception ex)
        {
            ok = false;
            error = ex.Message;
            ctx.Log("❌ خطا در کنترل EBF: " + ex.Message);
        }
        finally
        {
            // Saving has its own try block, so a lock or save error is only logged and does not
            // change ok, error or the returned result.
            try
            {
                if (sap != null)
                {
                    // Once locked, later calls to RunAnalysisSafe on this model skip analysis and
                    // design.
                    sap.SetModelIsLocked(true);
                    string path = Path.Combine(folder, "Model_SteelEBF.EDB");
                    sap.File.Save(path);
                    ctx.Log("💾 مدل ذخیره شد: " + path);
                }
            }
            catch (Exception ex)
            {
                ctx.Log("⚠ خطا در قفل/ذخیره مدل: " + ex.Message);
            }
        }

        return BuildResult(p, snap, upgrades, iterations, ok, error);
    }

    private static void RunAnalysisSafe(ControlContext ctx, cSapModel sap)
    {
        try
        {
            // On a locked model neither analysis nor design runs, and evaluation reads whatever
            // results the model already holds.
            if (!sap.GetModelIsLocked())
            {
                sap.Analyze.RunAnalysis();
                // Steel design errors are swallowed here, so only analysis failures reach the
                // outer catch and stop the run.
                try { sap.DesignSteel.StartDesign(); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Analysis errors are logged and rethrown, so the run stops instead of evaluating
            // stale or missing results.
            ctx.Log("⚠ هشدار در اجرای تحلیل/طراحی: " + ex.Message);
            throw;
        }
    }

    private static ControlResult BuildResult(EbfParameters parameters, EbfEvaluationSnapshot snap,
        List<UpgradedMemberRecord> upgrades, int completedIterations, bool runSucceeded, string errorMessage)
    {
        // A pass needs a successful run, a snapshot, at least one link beam and all checks
        // passing, so a model without link beams fails.
        bool passed = runSucceeded && snap != null && snap.LinkChecks.Count > 0 && snap.AllPassed;

        string summary;
        // The branches are ordered so that a run error takes precedence over the no-link case,
        // which in turn comes before pass and fail.
        if (!runSucceeded) summary = "خطا در اجرای کنترل EBF: " + errorMessage;
        else if (snap == null || snap.LinkChecks.Count == 0) summary = "هیچ تیر پیوندی (Link Beam) در مدل شناسایی نشد.";
        else if (passed) summary = "تمامی ضوابط قاب مهاربندی واگرا برای " + snap.LinkChecks.Count + " تیر پیوند و اعضای مجاور تأمین است.";
        else summary = string.Format(CultureInfo.InvariantCulture, "EBF: {0} تیر پیوند ردشده و {1} عضو خارج پیوند ردشده در طراحی ظرفیتی.", snap.FailedLinkCount, snap.FailedCapacityCount);

        ControlResult result = passed ? ControlResult.Ok(summary) : ControlResult.Failed(summary);
        result.Set("Status", passed ? "pass" : "fail");
        // Counts fall back to zero when no evaluation completed.
        result.Set("TotalLinks", snap != null ? snap.LinkChecks.Count : 0);
        result.Set("FailedLinks", snap != null ? snap.FailedLinkCount : 0);
        result.Set("FailedCapacityMembers", snap != null ? snap.FailedCapacityCount : 0);
        result.Set("UpgradedCount", upgrades.Count);
        result.Set("CompletedIterations", completedIterations);

        if (snap != null)
        {
            // The compactness column shows ratio and limit together, for example "7.5/9.2", each
            // rounded to one decimal.
            ResultTable links = new ResultTable("کنترل تیرهای پیوند (Link Beams)",
                new string[] { "ردیف", "تیر پیوند", "طبقه", "مقطع", "طول e (mm)", "e/(Mp/Vp)", "رده پیوند", "فشردگی λhd", "Vu/φVn", "γp (rad)", "حد γp", "سخت\u200Cکننده جان", "وضعیت" });
            int idx = 1;
            foreach (LinkCheckResult link in snap.LinkChecks)
                links.AddRow(new object[]
                {
                    (idx++).ToString(), link.Detected.LinkBeam.Label, link.Detected.LinkBeam.Story, link.Detected.LinkBeam.SectionName,
                    link.LengthMm.ToString("F0", CultureInfo.InvariantCulture), link.LengthRatio.ToString("F2", CultureInfo.InvariantCulture),
                    LinkClassToPersian(link.Classification),
                    link.CompactnessRatio.ToString("F1", CultureInfo.InvariantCulture) + "/" + link.CompactnessLimit.ToString("F1", CultureInfo.InvariantCulture),
                    link.ShearRatio.ToString("F2", CultureInfo.InvariantCulture), link.GammaP.ToString("F3", CultureInfo.InvariantCulture), link.GammaPLimit.ToString("F3", CultureInfo.InvariantCulture),
                    link.StiffenerNote, link.Passed ? "قبول" : "رد: " + link.FailureReason
                });
            result.AddTable(links);

            ResultTable capacity = new ResultTable("طراحی ظرفیتی مهاربندها، تیر خارج پیوند و ستون\u200Cها",
                new string[] { "ردیف", "عضو", "نقش", "طبقه", "تیر پیوند مرتبط", "مقطع", "ضریب تشدید", "Pu (kN)", "φPn (kN)", "نسبت ظرفیتی", "وضعیت" });
            // The counter is reset so capacity-table rows are numbered from 1 again.
            idx = 1;
            foreach (CapacityDesignCheckResult check in snap.CapacityChecks)
                capacity.AddRow(new object[]
                {
                    (idx++).ToString(), check.Member.Label, check.MemberRolePersian, check.Member.Story,
                    check.LinkLabel, check.Member.SectionName, check.AmplifiedFactor.ToString("F2", CultureInfo.InvariantCulture),
                    check.AxialDemandKN.ToString("F1", CultureInfo.InvariantCulture), check.AxialCapacityKN.ToString("F1", CultureInfo.InvariantCulture),
                    check.InteractionRatio.ToString("F2", CultureInfo.InvariantCulture), check.Passed ? "قبول" : "رد"
                });
            result.AddTable(capacity);
        }

        // The upgrade table is added only when at least one member was changed.
        if (upgrades.Count > 0)
        {
            ResultTable table = new ResultTable("اعضای ارتقایافته", new string[] { "ردیف", "نام", "طبقه", "نقش", "مقطع قبل", "مقطع بعد", "علت", "تکرار" });
            int idx = 1;
            foreach (UpgradedMemberRecord rec in upgrades)
                table.AddRow(new object[] { (idx++).ToString(), rec.Label, rec.Story, rec.RolePersian, rec.OldSection, rec.NewSection, rec.Reason, rec.Iteration.ToString() });
            result.AddTable(table);
        }

        // The report receives the result after all of its tables have been added.
        EbfReport.Build(result, parameters, snap, upgrades, completedIterations, runSucceeded, errorMessage);
        return result;
    }

    private static string LinkClassToPersian(LinkClass cls)
    {
        // Every value other than Shear and Intermediate falls to the default flexural label.
        switch (cls)
        {
            case LinkClass.Shear: return "برشی (e ≤ 1.6Mp/Vp)";
            case LinkClass.Intermediate: return "میانی (1.6–2.6)";
            default: return "خمشی (e > 2.6Mp/Vp)";
        }
    }
}
