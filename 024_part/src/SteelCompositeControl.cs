/*
 * Checks composite I-shaped steel floor beams in an open ETABS model against the options read from
 * the context, and can automatically deepen the sections of beams that fail. It loads a section
 * catalog and the floor beams, analyzes the model if it is unlocked, and evaluates every beam
 * through CompositeEngine.EvaluateAll. When beams fail and auto-upgrade is on, each pass assigns a
 * deeper catalog section to the failed beams, reanalyzes and re-evaluates, for up to the iteration
 * limit. The beam list is the shared state: each successful upgrade rewrites that beam's Section,
 * so the next evaluation and the next choice of a deeper section see the change. The last set of
 * results feeds summary counts, a table, a UTF-8 text report and a dashboard report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// طراحی و اعضاسنجی تیرچه کامپوزیت (Composite Joist) با عرشه فولادی (Steel Deck) +
/// گل‌میخ برشی (Shear Stud Connector) مطابق مبحث دهم مقررات ملی ساختمان ایران — بند ۱۰-۲-۸.
///
/// - تیرهای فولادی I-شکل کف مدل ETABS شناسایی، تحلیل و برای مرحله اجرا،
///   خمش کامپوزیت و خیز زنده کنترل می‌شوند.
/// - در صورت رد، مقطع فولادی تیر به مقطع عمیق‌تر موجود در کاتالوگ
///   ارتقا داده می‌شود و تحلیل تکرار می‌شود.
/// - نتایج به صورت جدول، گزارش متنی و گزارش داشبوردی ارائه می‌شود.
/// </summary>
public class SteelCompositeControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var floorType = ctx.GetText("FloorType", "عرشه فولادی (Steel Deck)");
        // Any floor-type text containing تخت turns the steel-deck mode off. The default text does
        // not contain it, so the default is steel deck.
        var isSteelDeck = !floorType.Contains("تخت");

        var slabT = ctx.GetNumber("SlabThicknessMm", 120.0);
        // A thickness below 60 mm is not rejected but replaced by the default; for example, 50
        // becomes 120. The f'c input below is handled the same way: anything under 15 becomes 25.
        if (slabT < 60.0) slabT = 120.0;
        var fc = ctx.GetNumber("ConcreteFcMPa", 25.0);
        if (fc < 15.0) fc = 25.0;
        var deckHr = ctx.GetNumber("DeckRibHeightMm", 50.0);
        var deckWr = ctx.GetNumber("DeckRibWidthMm", 120.0);
        // The deck counts as perpendicular unless the orientation text contains موازی. The default
        // text does not contain it.
        var deckPerp = !ctx.GetText("DeckOrientation", "عمود بر تیر").Contains("موازی");
        var studD = ctx.GetNumber("StudDiameterMm", 19.0);
        var studH = ctx.GetNumber("StudHeightMm", 100.0);
        var studFu = ctx.GetNumber("StudFuMPa", 450.0);
        var frac = ctx.GetNumber("MinCompositePercent", 50.0);
        var constLive = ctx.GetNumber("ConstructionLiveKnM2", 1.0);
        var autoUpgrade = ctx.GetBool("AutoUpgrade", true);
        // The iteration count is rounded and floored at 1. For example, 0.4 gives 0 and then 1.
        // Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
        var maxIter = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxIterations", 3.0)));
        var allowNew = ctx.GetBool("AllowNewSections", true);

        // These options are built once and reused unchanged by every evaluation, including those
        // after upgrades.
        var opts = new CompositeDesignOptions
        {
            IsSteelDeck = isSteelDeck,
            SlabThicknessMm = slabT,
            ConcreteFcMPa = fc,
            DeckRibHeightMm = deckHr,
            DeckRibWidthMm = deckWr,
            DeckPerpendicular = deckPerp,
            StudDiameterMm = studD,
            StudHeightMm = studH,
            StudFuMPa = studFu,
            MinCompositePercent = frac,
            ConstructionLiveKnM2 = constLive
        };

        // Counts RunAnalysis calls and is reported as AnalysesRun.
        int analyses = 0;
        int upgradeCount = 0;
        var upgrades = new List<string>();
        try
        {
            cSapModel model = (cSapModel)ctx.Etabs.SapModel;
            ctx.Log("⊞ شروع طراحی تیرچه کامپوزیت، عرشه فولادی و گل‌میخ برشی (مبحث ۱۰ بند ۱۰-۲-۸)");

            // ── کاتالوگ مقاطع و تیرهای کف ────────────────────────────────────
            string catalogPath;
            // catalogPath is kept for EnsureSection, which is called later when an upgrade needs a
            // section.
            var catalog = CompositeCatalog.Load(model, out catalogPath);
            var beams = CompositeCatalog.ReadFloorBeams(model, catalog);
            // With no beams, this returns early before any analysis, with an empty Values set and
            // no tables.
            if (beams.Count == 0)
            {
                return new ControlResult
                {
                    Passed = false,
                    Summary = "هیچ تیر فولادی I-شکل در کف‌های مدل شناسایی نشد."
                };
            }

            // Load case names are detected once and reused across all upgrade passes.
            CompositeEngine.DetectGravityCases(model, out var liveNames, out var deadNames);
            ctx.Log($"📋 تیرهای I-شکل کف: {beams.Count} | سقف: {floorType} | t={slabT.ToString("F0", CultureInfo.InvariantCulture)}mm | f'c={fc.ToString("F0", CultureInfo.InvariantCulture)}MPa");

            // تحلیل اولیه مدل
            if (!model.GetModelIsLocked())
            {
                // A locked model is not reanalyzed here, and analyses stays at 0.
                model.Analyze.RunAnalysis();
                analyses++;
            }

            var results = CompositeEngine.EvaluateAll(model, beams, catalog, liveNames, deadNames, opts);

            // ── حلقه ارتقا در صورت رد تیرها ─────────────────────────────────
            if (autoUpgrade && results.Any(r => !r.Passed))
            {
                // Each pass works only on the failures from the most recent evaluation.
                for (int iter = 1; iter <= maxIter; iter++)
                {
                    var failed = results.Where(r => !r.Passed).ToList();
                    if (failed.Count == 0) break;
                    ctx.Log($"🔄 تکرار ارتقای {iter}/{maxIter}: {failed.Count} تیر مردود — ارتقا به مقطع عمیق‌تر...");

                    // Sections can be reassigned only after the model is unlocked. The RunAnalysis
                    // call later in this pass locks it again.
                    model.SetModelIsLocked(false);
                    int upgraded = 0;
                    // Rebuilt on every pass with case-insensitive keys. ToDictionary throws if two
                    // beams share a name ignoring case, and the outer catch then ends the run.
                    var byName = beams.ToDictionary(b => b.UniqueName, b => b,
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var r in failed)
                    {
                        // A failed beam is skipped if it is unknown, its section is not in the
                        // catalog, no deeper section exists, or the section cannot be provided in
                        // the model.
                        if (!byName.TryGetValue(r.UniqueName, out var bInfo)) continue;
                        if (!catalog.TryGetValue(bInfo.Section, out var curSec)) continue;
                        var deeper = CompositeCatalog.PickDeeper(curSec, catalog, allowNew);
                        if (deeper == null) continue;
                        if (!CompositeCatalog.EnsureSection(model, deeper, catalogPath, allowNew)) continue;
                        // The ETABS API returns 0 on success. Only then is the change recorded and
                        // counted.
                        var r1 = model.FrameObj.SetSection(bInfo.UniqueName, deeper.Name,
                            eItemType.Objects, 0, 0);
                        if (r1 == 0)
                        {
                            // The logged ratios and deflection come from the evaluation that
                            // triggered this upgrade, not from the new section.
                            upgrades.Add(string.Format(CultureInfo.InvariantCulture,
                                "دور {0} | {1} ({2}): {3} ← {4} (اجرا={5:F2}، کامپوزیت={6:F2}، ΔL={7:F1}mm)",
                                iter, bInfo.Label, bInfo.Story, bInfo.Section, deeper.Name,
                                r.ConstFlexRatio, r.CompFlexRatio, r.DeltaLiveCompMm));
                            // Updating the shared beam entry lets the next PickDeeper start from
                            // the new section. A beam can therefore move up one step per pass.
                            bInfo.Section = deeper.Name;
                            upgraded++;
                            upgradeCount++;
                        }
                    }
                    // If nothing changed, reanalysis would repeat the same results, so the loop
                    // stops.
                    if (upgraded == 0)
                    {
                        ctx.Log("⚠ مقطع عمیق‌تری در کاتالوگ یافت نشد — پایان ارتقا.");
                        break;
                    }
                    model.Analyze.RunAnalysis();
                    analyses++;
                    results = CompositeEngine.EvaluateAll(model, beams, catalog,
                        liveNames, deadNames, opts);
                }

                if (upgrades.Count > 0)
                {
                    // A copy of the model is saved only when at least one section changed, under a
                    // fixed name in the output folder.
                    string newModel = Path.Combine(ctx.OutputFolder, "Model_SteelComposite.EDB");
                    model.File.Save(newModel);
                    ctx.Log($"💾 مدل ارتقایافته کامپوزیت ذخیره شد: {newModel}");
                }
            }

            // ── خلاصه و جدول نهایی ───────────────────────────────────────────
            int failConstruction = results.Count(r => !r.ConstFlexOk || !r.ConstDeflOk);
            // These counts overlap. A beam that fails both construction and composite checks is
            // counted in each, while failedTotal counts it once.
            int failComposite = results.Count(r => !r.CompFlexOk);
            int failDeflLive = results.Count(r => !r.CompDeflOk);
            int failedTotal = results.Count(r => !r.Passed);
            // Stud totals assume both half spans are equal. For example, 12 studs per half span
            // give 24 for the beam.
            int totalStuds = results.Sum(r => r.StudsPerHalfSpan * 2);
            // The guard matters because Max throws on an empty sequence.
            double maxComposite = results.Count > 0 ? results.Max(r => r.CompFlexRatio) : 0.0;

            // With empty results, no beam fails, so the run is reported as passed.
            var passed = failedTotal == 0;
            var summary = string.Format(CultureInfo.InvariantCulture,
                "طراحی تیرچه کامپوزیت و گل‌میخ برشی {0} — {1} تیر کنترل شد | مردود کل: {2} (اجرا: {3}، خمش کامپوزیت: {4}، خیز زنده: {5}) | حداکثر DCR={6:F2} | کل گل‌میخ‌ها: {7} | ارتقا: {8}",
                passed ? "قبول" : "مردود", results.Count, failedTotal, failConstruction, failComposite,
                failDeflLive, maxComposite, totalStuds, upgradeCount);

            var result = new ControlResult { Passed = passed, Summary = summary };
            result.Values["AnalysesRun"] = analyses;
            result.Values["CheckedBeams"] = results.Count;
            result.Values["FailedBeams"] = failedTotal;
            result.Values["FailedConstructionBeams"] = failConstruction;
            result.Values["FailedCompositeFlexBeams"] = failComposite;
            result.Values["FailedCompositeDeflBeams"] = failDeflLive;
            result.Values["MaxCompositeRatio"] = maxComposite;
            result.Values["TotalShearStuds"] = totalStuds;
            result.Values["UpgradedMembers"] = upgradeCount;

            var table = new ResultTable
            {
                Title = "نتایج طراحی تیرچه کامپوزیت، عرشه فولادی و گل‌میخ برشی (مبحث ۱۰ بند ۱۰-۲-۸)"
            };
            // The column order must match the row values added below, one by one.
            table.Columns.AddRange(new[]
            {
                "تیر", "طبقه", "مقطع", "دهانه (m)", "b_eff (mm)", "نسبت اجرا",
                "خیز بتن خیس (mm)", "نسبت کامپوزیت", "مختلط (%)", "گل‌میخ نیم‌دهانه",
                "فاصله گل‌میخ (mm)", "خیز زنده (mm)", "وضعیت"
            });
            // false sorts before true, so failing beams come first, then higher governing flexure
            // ratios. Only the first 150 rows are shown, but every count covers all beams.
            foreach (var r in results
                         .OrderBy(x => x.Passed)
                         .ThenByDescending(x => Math.Max(x.CompFlexRatio, x.ConstFlexRatio))
                         .Take(150))
            {
                // More than one stud per row adds a pair marker to the half-span count.
                string studText = r.StudsPerRow > 1
                    ? string.Format(CultureInfo.InvariantCulture, "{0} (۲تایی)", r.StudsPerHalfSpan)
                    : r.StudsPerHalfSpan.ToString(CultureInfo.InvariantCulture);
                // Deflection cells show actual over allowable. For example, 12.3/20.0 means 12.3
                // mm against a 20.0 mm limit.
                table.Rows.Add(new List<string>
                {
                    r.Label, r.Story, r.Section,
                    (r.LengthMm / 1000.0).ToString("F2", CultureInfo.InvariantCulture),
                    r.BeffMm.ToString("F0", CultureInfo.InvariantCulture),
                    r.ConstFlexRatio.ToString("F2", CultureInfo.InvariantCulture),
                    string.Format(CultureInfo.InvariantCulture, "{0:F1}/{1:F1}", r.DeltaWetMm, r.AllowWetMm),
                    r.CompFlexRatio.ToString("F2", CultureInfo.InvariantCulture),
                    r.CompositePercent.ToString("F0", CultureInfo.InvariantCulture) + "%",
                    studText,
                    r.StudSpacingMm.ToString("F0", CultureInfo.InvariantCulture),
                    string.Format(CultureInfo.InvariantCulture, "{0:F1}/{1:F1}", r.DeltaLiveCompMm, r.AllowLiveCompMm),
                    r.FailReason
                });
            }
            result.Tables.Add(table);

            // گزارش متنی تکمیلی
            var report = new StringBuilder();
            report.AppendLine("=== گزارش طراحی تیرچه کامپوزیت و عرشه فولادی و گل‌میخ برشی (مبحث ۱۰ بند ۱۰-۲-۸) ===");
            report.AppendLine(summary);
            if (results.Count > 0)
            {
                // The stud capacity line is taken from the first result only, using the input
                // diameter and Fu.
                var sample = results[0];
                report.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "ظرفیت اسمی هر گل‌میخ برشی: Qn = {0:F1} kN (Rg={1:F2}, Rp={2:F2}, d={3:F0}mm, Fu={4:F0}MPa)",
                    sample.StudQnKn, sample.RgFactor, sample.RpFactor, studD, studFu));
            }
            if (upgrades.Count > 0)
            {
                report.AppendLine("\n--- تغییرات مقاطع تیرها ---");
                foreach (var u in upgrades) report.AppendLine(u);
            }
            // The report file is overwritten on every run.
            File.WriteAllText(Path.Combine(ctx.OutputFolder, "SteelComposite_Report.txt"),
                report.ToString(), System.Text.Encoding.UTF8);

            // ── گزارش غنی داشبوردی ────────────────────────────────────────────
            result.BeginReport()
                .SetSubtitle("طراحی تیرچه کامپوزیت، عرشه فولادی و گل‌میخ برشی — مبحث دهم بند ۱۰-۲-۸")
                .SetHeadline(summary, passed ? "pass" : "fail")
                .Indicator("تیرهای کنترل‌شده", results.Count.ToString(), null)
                .Indicator("مردود مرحله اجرا", failConstruction.ToString(),
                    failConstruction == 0 ? "pass" : "fail")
                .Indicator("مردود خمش کامپوزیت", failComposite.ToString(),
                    failComposite == 0 ? "pass" : "fail")
                .Indicator("مردود خیز زنده", failDeflLive.ToString(),
                    failDeflLive == 0 ? "pass" : "fail")
                .Indicator("حداکثر نسبت کامپوزیت", maxComposite.ToString("F2", CultureInfo.InvariantCulture),
                    maxComposite <= 1.0 ? "pass" : "fail")
                .Indicator("تعداد کل گل‌میخ برشی", totalStuds.ToString(), null)
                .Indicator("تیرهای ارتقایافته", upgradeCount.ToString(), null)
                .Section("جدول نتایج طراحی تیرهای کامپوزیت و گل‌میخ برشی", 1)
                .Table(table);

            // The same table object is attached both to Tables and to the dashboard report.
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including one from an ETABS call, ends in a failed result that
            // carries only the message. Counts and tables gathered so far are dropped, although a
            // model copy saved earlier in the run remains on disk.
            ctx.Log("❌ خطا در طراحی تیرچه کامپوزیت: " + ex.Message);
            return new ControlResult { Passed = false, Summary = "خطا در طراحی تیرچه کامپوزیت: " + ex.Message };
        }
    }
}
