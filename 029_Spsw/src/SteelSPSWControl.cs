/*
 * Runs the special steel plate shear wall check on the open ETABS model as an analyze, evaluate
 * and upgrade loop. Run reads the clamped settings and sets units to N and mm. In each pass it
 * analyzes the model, reloads section and plate data, and gets a snapshot from
 * SpswEngine.Evaluate. Failing members go to SpswUpgrade, which appends records to a shared
 * upgrade list, and the next pass confirms the changes. Whatever happens, the finally block locks
 * and saves the model, and BuildResult turns the last snapshot and the upgrade list into a pass or
 * fail result with tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;
using Eldafen.Steel.Spsw;

/// <summary>
/// کنترل دیوار برشی فولادی ویژه (SPSW) بر اساس مبحث دهم مقررات ملی ساختمان، بند ۱۰-۳-۴-۶.
/// </summary>
public class SteelSPSWControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var parameters = SpswParameters.FromForm(ctx);
        string folder = ctx.OutputFolder;
        var upgrades = new List<UpgradedMemberRecord>();
        SpswEvaluationSnapshot finalSnapshot = null;
        int completedIterations = 0;
        bool runSucceeded = false;
        string errMsg = "";
        var startTime = DateTime.Now;

        // Declared outside the try so the finally block can tell whether the model was ever
        // obtained, and skip locking and saving if it was not.
        cSapModel sap = null;

        try
        {
            ctx.Log("شروع کنترل دیوار برشی فولادی ویژه (SPSW) — مبحث دهم بند ۱۰-۳-۴-۶");
            ctx.Log(string.Format(CultureInfo.InvariantCulture, "Ry={0:F2} | L/h=[{1:F1}..{2:F1}] | ارتقای خودکار: {3} | حداکثر تکرار: {4}",
                parameters.RyFactor, parameters.MinAspectRatio, parameters.MaxAspectRatio, parameters.AutoUpgrade ? "فعال" : "غیرفعال", parameters.MaxIterations));

            sap = (cSapModel)ctx.Etabs.SapModel;
            // Every later read, and the mm, mm4 and MPa fields of the data models, assume this N
            // and mm unit system.
            sap.SetPresentUnits(eUnits.N_mm_C);

            // Each pass analyzes, reloads properties and evaluates; upgrades made at the end of
            // one pass are confirmed by the next pass's evaluation.
            for (int iter = 1; iter <= parameters.MaxIterations; iter++)
            {
                completedIterations = iter;
                ctx.Log($"دور {iter} از {parameters.MaxIterations}: تحلیل و ارزیابی پنل‌های دیوار برشی فولادی…");

                RunAnalysisSafe(ctx, sap);
                // Units are set again so the reads below use N and mm, whatever state the analysis
                // step left.
                sap.SetPresentUnits(eUnits.N_mm_C);
                // These are reloaded every pass because the previous pass's upgrades may have
                // changed the model's sections and plates.
                var sections = SpswEngine.LoadSteelSections(sap);
                var plateProps = SpswEngine.LoadSteelPlateProps(sap);

                var snap = SpswEngine.Evaluate(ctx, sap, parameters, sections, plateProps);
                // Only the latest snapshot is kept; in a run that ends without error, the last
                // pass never upgrades, so this snapshot matches the model that gets saved.
                finalSnapshot = snap;

                ctx.Log(string.Format(CultureInfo.InvariantCulture, "   پنل‌های SPSW: {0} | ردشده: ورق جان={1}، VBE={2}، HBE={3}، SCWB={4}",
                    snap.TotalPanels, snap.FailedPanelCount, snap.FailedVbeCount, snap.FailedHbeCount, snap.FailedScwbCount));

                // With no panels there is nothing to check or upgrade; BuildResult then reports a
                // failure saying no panels were found.
                if (snap.TotalPanels == 0)
                {
                    ctx.Log("⚠ هیچ پنل ورق جان فولادی قائمی در مدل یافت نشد.");
                    break;
                }

                if (snap.AllPassed)
                {
                    ctx.Log("✅ تمامی ضوابط دیوار برشی فولادی ویژه (SPSW) تأمین شد.");
                    break;
                }

                // No upgrade is made on the final pass, because no later pass would verify it.
                // Example: MaxIterations = 3 evaluates in passes 1, 2 and 3 and upgrades only
                // after passes 1 and 2; with AutoUpgrade off, MaxIterations is 1, so only one
                // evaluation runs.
                if (!parameters.AutoUpgrade || iter == parameters.MaxIterations)
                    break;

                // The shared upgrades list grows across passes; the returned count is the number
                // of members changed in this pass.
                int upgraded = SpswUpgrade.UpgradeFailingMembers(ctx, sap, snap, sections, plateProps, parameters, iter, upgrades);
                // Zero changes means another pass would repeat the same evaluation, so the loop
                // stops.
                if (upgraded == 0)
                {
                    ctx.Log("⚠ عضو قابل ارتقایی باقی نماند.");
                    break;
                }
                ctx.Log($"   {upgraded} عضو در دور {iter} ارتقا یافت؛ اجرای دور بعدی برای تأیید…");
            }

            // This only means that no exception escaped; failed checks still leave it true.
            runSucceeded = true;
            double elapsed = (DateTime.Now - startTime).TotalMinutes;
            ctx.Log("⏱️ مدت زمان اجرا: " + elapsed.ToString("F2", CultureInfo.InvariantCulture) + " دقیقه");
        }
        catch (Exception ex)
        {
            runSucceeded = false;
            errMsg = ex.Message;
            ctx.Log("❌ خطا در کنترل SPSW: " + ex.Message);
        }
        finally
        {
            try
            {
                // The finally block runs after success or error, so a model obtained before an
                // exception is still locked and saved to Model_SteelSPSW.EDB in the output folder.
                if (sap != null)
                {
                    sap.SetModelIsLocked(true);
                    string path = Path.Combine(folder, "Model_SteelSPSW.EDB");
                    sap.File.Save(path);
                    ctx.Log("💾 مدل ذخیره شد: " + path);
                }
            }
            catch (Exception ex)
            {
                // Lock or save errors are only logged, so they cannot replace the result built
                // below.
                ctx.Log("⚠ خطا در قفل/ذخیره مدل: " + ex.Message);
            }
        }

        return BuildResult(parameters, finalSnapshot, upgrades, completedIterations, runSucceeded, errMsg);
    }

    /// <summary>
    /// Analysis runs only on an unlocked model. Steel design errors are swallowed silently, and
    /// analysis errors are logged and rethrown, so the run stops.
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
        catch (Exception ex) { ctx.Log("⚠ هشدار در اجرای تحلیل/طراحی: " + ex.Message); throw; }
    }

    /// <summary>
    /// Builds the outcome from whatever the loop reached; the message priority is run error, then
    /// no snapshot or zero panels, then all passed, then the failure counts.
    /// </summary>
    private static ControlResult BuildResult(SpswParameters parameters, SpswEvaluationSnapshot snap, List<UpgradedMemberRecord> upgrades, int completedIterations, bool runSucceeded, string errorMessage)
    {
        // Example: if pass 1 failed and the upgrade step then threw, runSucceeded is false, so the
        // result fails with the error text while the tables still show pass 1's snapshot.
        bool allPass = runSucceeded && snap != null && snap.TotalPanels > 0 && snap.AllPassed;
        string message;
        if (!runSucceeded)
            message = "خطا در اجرای کنترل SPSW: " + errorMessage;
        else if (snap == null || snap.TotalPanels == 0)
            message = "هیچ پنل ورق جان فولادی (SPSW) در مدل شناسایی نشد.";
        else if (allPass)
            message = "تمامی ضوابط دیوار برشی فولادی ویژه (SPSW) برای " + snap.TotalPanels + " پنل تأمین است.";
        else
            message = $"SPSW: {snap.FailedPanelCount} ورق جان ردشده، {snap.FailedVbeCount} ستون مرزی VBE ردشده، {snap.FailedHbeCount} تیر مرزی HBE ردشده، {snap.FailedScwbCount} گره SCWB ردشده.";

        ControlResult res = allPass ? ControlResult.Ok(message) : ControlResult.Failed(message);
        res.Set("Status", allPass ? "pass" : "fail");
        // Counts fall back to 0 when the run failed before the first snapshot.
        res.Set("TotalPanels", snap != null ? snap.TotalPanels : 0);
        res.Set("FailedPanels", snap != null ? snap.FailedPanelCount : 0);
        res.Set("FailedVbes", snap != null ? snap.FailedVbeCount : 0);
        res.Set("FailedHbes", snap != null ? snap.FailedHbeCount : 0);
        res.Set("FailedScwb", snap != null ? snap.FailedScwbCount : 0);
        res.Set("UpgradedCount", upgrades.Count);
        res.Set("CompletedIterations", completedIterations);

        if (snap != null)
        {
            // The panel table is added whenever a snapshot exists, even with no rows; the VBE, HBE
            // and SCWB tables below are added only when they have rows.
            var wsTable = new ResultTable("کنترل پنل‌های ورق جان دیوار برشی فولادی (SPSW)",
                new[] { "ردیف", "نام", "طبقه", "مقطع ورق", "tw (mm)", "L/h", "زاویه α (°)", "Vu (kN)", "φVn (kN)", "DCR", "وضعیت" });
            // Row numbers start at 1, and rn is reset before each table.
            int rn = 1;
            foreach (var c in snap.PanelChecks)
            {
                wsTable.AddRow(new object[] {
                    (rn++).ToString(), c.Panel.Label, c.Panel.Story, c.Panel.PropertyName,
                    c.Panel.PlateProp.ThicknessMm.ToString("F1", CultureInfo.InvariantCulture),
                    c.AspectRatio.ToString("F2", CultureInfo.InvariantCulture),
                    c.AlphaDeg.ToString("F1", CultureInfo.InvariantCulture),
                    c.VuDemandKN.ToString("F1", CultureInfo.InvariantCulture),
                    c.PhiVnKN.ToString("F1", CultureInfo.InvariantCulture),
                    c.ShearDCR.ToString("F2", CultureInfo.InvariantCulture),
                    c.Passed ? "قبول" : "رد: " + c.FailureReason
                });
            }
            res.AddTable(wsTable);

            if (snap.VbeChecks.Count > 0)
            {
                var vbeTable = new ResultTable("کنترل اعضای مرزی قائم (VBE) — سختی، فشردگی λhd و طراحی ظرفیتی",
                    new[] { "ردیف", "ستون", "طبقه", "مقطع", "Ic,min / Ic", "فشردگی", "حد λhd", "اندرکنش H1", "برش", "وضعیت" });
                rn = 1;
                foreach (var c in snap.VbeChecks)
                {
                    vbeTable.AddRow(new object[] {
                        (rn++).ToString(), c.Column.Label, c.Column.Story, c.Column.SectionName,
                        c.StiffnessRatio.ToString("F2", CultureInfo.InvariantCulture),
                        c.CompactnessRatio.ToString("F1", CultureInfo.InvariantCulture) + " (" + c.CompactnessElement + ")",
                        c.CompactnessLimit.ToString("F1", CultureInfo.InvariantCulture),
                        c.InteractionRatio.ToString("F2", CultureInfo.InvariantCulture),
                        c.ShearRatio.ToString("F2", CultureInfo.InvariantCulture),
                        c.Passed ? "قبول" : "رد: " + c.FailureReason
                    });
                }
                res.AddTable(vbeTable);
            }

            if (snap.HbeChecks.Count > 0)
            {
                var hbeTable = new ResultTable("کنترل اعضای مرزی افقی (HBE) — فشردگی λhd و طراحی ظرفیتی",
                    new[] { "ردیف", "تیر", "طبقه", "مقطع", "فشردگی", "حد λhd", "اندرکنش H1", "برش", "وضعیت" });
                rn = 1;
                foreach (var c in snap.HbeChecks)
                {
                    hbeTable.AddRow(new object[] {
                        (rn++).ToString(), c.Beam.Label, c.Beam.Story, c.Beam.SectionName,
                        c.CompactnessRatio.ToString("F1", CultureInfo.InvariantCulture) + " (" + c.CompactnessElement + ")",
                        c.CompactnessLimit.ToString("F1", CultureInfo.InvariantCulture),
                        c.InteractionRatio.ToString("F2", CultureInfo.InvariantCulture),
                        c.ShearRatio.ToString("F2", CultureInfo.InvariantCulture),
                        c.Passed ? "قبول" : "رد: " + c.FailureReason
                    });
                }
                res.AddTable(hbeTable);
            }

            if (snap.ScwbChecks.Count > 0)
            {
                var scwbTable = new ResultTable("کنترل ستون قوی–تیر ضعیف (SCWB) در گره‌های HBE-VBE",
                    new[] { "ردیف", "گره", "طبقه", "ستون‌های VBE", "تیرهای HBE", "ΣM*pc (kN.m)", "ΣM*pb (kN.m)", "نسبت", "وضعیت" });
                rn = 1;
                foreach (var c in snap.ScwbChecks)
                {
                    // SCWB rows show only a pass or fail mark because the joint result carries no
                    // failure reason; a joint passes when its ratio is at least 1 minus 1e-6.
                    scwbTable.AddRow(new object[] {
                        (rn++).ToString(), c.JointId, c.Story, c.VbeLabels, c.HbeLabels,
                        c.SumMpcKNm.ToString("F1", CultureInfo.InvariantCulture),
                        c.SumMpbKNm.ToString("F1", CultureInfo.InvariantCulture),
                        c.Ratio.ToString("F2", CultureInfo.InvariantCulture),
                        c.Passed ? "قبول" : "رد"
                    });
                }
                res.AddTable(scwbTable);
            }
        }

        // Lists upgrades from all passes in list order, with the pass number in the last column.
        if (upgrades.Count > 0)
        {
            var upTable = new ResultTable("اعضای ارتقایافته",
                new[] { "ردیف", "نام", "طبقه", "نقش", "مقطع قبل", "مقطع بعد", "علت", "تکرار" });
            int rn = 1;
            foreach (var u in upgrades)
            {
                upTable.AddRow(new object[] {
                    (rn++).ToString(), u.Label, u.Story, u.RolePersian, u.OldSection, u.NewSection, u.Reason, u.Iteration.ToString()
                });
            }
            res.AddTable(upTable);
        }

        // Called last, after every table and value has been set on res.
        SpswReport.Build(res, parameters, snap, upgrades, completedIterations, runSucceeded, errorMessage);
        return res;
    }
}
