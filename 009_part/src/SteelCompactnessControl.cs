/*
 * Runs the steel compactness and slenderness control as one pipeline. It reads the form settings,
 * switches the model to N and mm units, and runs an analysis when a seismic level needs axial
 * forces. It then loads the steel sections and members and evaluates each member through
 * CompactnessEngine. When enabled and some member fails, it hands the results to the auto-upgrader
 * and evaluates every member again. A finally block restores the units and, when the model was
 * changed, locks and saves it to the output folder. Finish then turns the final results into
 * counts, a message and a report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل فشردگی و لاغری اعضای فولادی (مبحث دهم مقررات ملی ساختمان):
///   • بند ۱۰-۲-۲: سازه/اعضای غیرلرزه‌ای  → λp (مقطع فشرده)
///   • بند ۱۰-۳-۲: سازه/اعضای لرزه‌ای     → حدود لرزه‌ای (λhd / λmd)
///   • بند ۱۰-۲-۴: حداکثر لاغری اعضای ستون/مهاربندی KL/r
/// </summary>
public class SteelCompactnessControl : IControl
{
    /// <summary>
    /// Every path returns a ControlResult carrying the same count keys, and the finally block runs
    /// on early returns and errors as well.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        var p = CompactnessParameters.FromForm(ctx);

        int analysesRun = 0;
        bool modelModified = false;
        var previousResults = new List<MemberCompactnessResult>();
        var upgrades = new List<UpgradedMemberRecord>();

        cSapModel sap = null;
        eUnits savedUnits = eUnits.kN_m_C;
        bool unitsChanged = false;

        try
        {
            ctx.Log("📏 شروع کنترل فشردگی و لاغری اعضای فولادی (مبحث دهم بندهای ۱۰-۲-۲، ۱۰-۳-۲ و ۱۰-۲-۴)");
            ctx.Log("   - سطح شکل\u200cپذیری: " + p.DuctilityText);
            ctx.Log("   - حداکثر لاغری (KL/r): " + p.MaxBraceSlenderness);
            ctx.Log("   - ارتقای خودکار: " + (p.AutoUpgrade ? "فعال" : "غیرفعال") +
                    (p.AutoUpgrade ? " | ساخت مقطع جدید: " + (p.AllowNewSections ? "مجاز" : "غیرمجاز") : ""));

            sap = (cSapModel)ctx.Etabs.SapModel;
            savedUnits = sap.GetPresentUnits();

            // N and mm are set before any geometry or force is read, so member lengths and PuN
            // match the mm-based slenderness and stress units. The previous units are saved first
            // and restored in finally.
            sap.SetPresentUnits(eUnits.N_mm_C);
            unitsChanged = true;

            // A locked model is taken to mean analysis results are available.
            bool hasAnalysisResults = sap.GetModelIsLocked();

            // در سطوح شکل‌پذیری ویژه/متوسط، نیروی محوری واقعی (برای Ca در بند ۱۰-۳-۲) لازم است.
            if (!hasAnalysisResults && p.DuctilityMode != CompactnessDuctilityMode.Ordinary)
            {
                ctx.Log("🔄 مدل قفل/تحلیل نیست — اجرای تحلیل ETABS برای استخراج نیروی محوری Pu (محاسبهٔ Ca)...");
                // A non-zero return ends the control with a failure, because Pu cannot be read and
                // Ca would be computed as 0.
                int runRet = sap.Analyze.RunAnalysis();
                if (runRet == 0)
                {
                    analysesRun++;
                    hasAnalysisResults = true;
                }
                else
                {
                    ctx.Log("❌ تحلیل ETABS ناموفق بود (کد خطا: " + runRet + ") — نیروی محوری Pu در دسترس نیست.");
                    var failRun = ControlResult.Failed("تحلیل ETABS ناموفق بود (کد خطا: " + runRet + ")؛ محاسبهٔ Ca برای حدود لرزه\u200cای ممکن نیست.");
                    failRun.Set("TotalChecked", 0);
                    failRun.Set("CompactnessFailures", 0);
                    failRun.Set("SlendernessFailures", 0);
                    failRun.Set("UpgradedCount", 0);
                    failRun.Set("AnalysesRun", analysesRun);
                    return failRun;
                }
            }

            var sections = SteelSectionReader.LoadAll(sap);
            ctx.Log("✅ تعداد مقاطع فولادی خوانده\u200cشده از مدل: " + sections.Count);

            if (sections.Count == 0)
            {
                var fail0 = ControlResult.Failed("هیچ مقطع فولادی در مدل پیدا نشد.");
                fail0.Set("TotalChecked", 0);
                fail0.Set("CompactnessFailures", 0);
                fail0.Set("SlendernessFailures", 0);
                fail0.Set("UpgradedCount", 0);
                fail0.Set("AnalysesRun", analysesRun);
                return fail0;
            }

            // Axial forces are read only when results exist, either from the start or from the
            // analysis just run.
            var members = CompactnessEngine.ReadSteelMembers(ctx, sap, sections, hasAnalysisResults);
            ctx.Log("✅ تعداد اعضای قابی فولادی شناسایی\u200cشده: " + members.Count);

            if (members.Count == 0)
            {
                var fail1 = ControlResult.Failed("هیچ عضو قابی با مقطع فولادی در مدل پیدا نشد.");
                fail1.Set("TotalChecked", 0);
                fail1.Set("CompactnessFailures", 0);
                fail1.Set("SlendernessFailures", 0);
                fail1.Set("UpgradedCount", 0);
                fail1.Set("AnalysesRun", analysesRun);
                return fail1;
            }

            // ---------- فاز ۱: کنترل مدل اولیه ----------
            var phase1Results = new List<MemberCompactnessResult>();
            foreach (var m in members)
            {
                SteelSectionInfo sec;
                // A member whose section name is no longer in the map is left out of the results
                // and the counts.
                if (!sections.TryGetValue(m.SectionName, out sec)) continue;
                phase1Results.Add(CompactnessEngine.Evaluate(m, sec, p));
            }

            int compFails = phase1Results.Count(r => !r.CompactnessPassed);
            int slendFails = phase1Results.Count(r => r.SlendernessApplicable && !r.SlendernessPassed);
            ctx.Log("🔹 نتیجه فاز ۱ — مردود فشردگی: " + compFails + " عضو | مردود لاغری: " + slendFails + " عضو");

            // The upgrader runs only when auto-upgrade is on and at least one member fails. Its
            // mutated flag decides whether the model is saved in finally.
            if (p.AutoUpgrade && (compFails > 0 || slendFails > 0))
            {
                bool mutated;
                upgrades = CompactnessAutoUpgrader.Run(ctx, sap, phase1Results, sections, p, out mutated);
                modelModified = mutated;
                ctx.Log("✅ فاز ۲ تکمیل شد — تعداد کل ارتقاها (شامل سلسله\u200cمراتب ستون): " + upgrades.Count);

                // Every member is evaluated again from the same member list and section map after
                // the upgrader runs, and these results replace the phase-1 results in the report.
                var finalResults = new List<MemberCompactnessResult>();
                foreach (var m in members)
                {
                    SteelSectionInfo sec;
                    if (sections.TryGetValue(m.SectionName, out sec))
                        finalResults.Add(CompactnessEngine.Evaluate(m, sec, p));
                }
                previousResults = finalResults;
            }
            else
            {
                previousResults = phase1Results;
            }
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل فشردگی و لاغری: " + ex.Message);
            var fail = ControlResult.Failed("خطا در کنترل فشردگی و لاغری: " + ex.Message);
            // On an exception the failure counts are reported as 0, and the checked count is that
            // of any results stored before the error.
            fail.Set("TotalChecked", previousResults.Count);
            fail.Set("CompactnessFailures", 0);
            fail.Set("SlendernessFailures", 0);
            fail.Set("UpgradedCount", upgrades.Count);
            fail.Set("AnalysesRun", analysesRun);
            return fail;
        }
        finally
        {
            if (sap != null)
            {
                if (unitsChanged)
                {
                    try { sap.SetPresentUnits(savedUnits); } catch { }
                }
                // A changed model is locked and then saved as a separate file in the output
                // folder. A save error is only logged, so the control result is unchanged.
                if (modelModified)
                {
                    try
                    {
                        sap.SetModelIsLocked(true);
                        string outPath = Path.Combine(ctx.OutputFolder, "Model_SteelCompactness.EDB");
                        sap.File.Save(outPath);
                        ctx.Log("💾 مدل ارتقایافته ذخیره شد: " + outPath);
                    }
                    catch (Exception sexi)
                    {
                        ctx.Log("⚠\uFE0F خطا در ذخیرهٔ مدل: " + sexi.Message);
                    }
                }
            }
        }

        // Finish runs only when the try block completes normally; the early failure returns skip
        // it.
        return Finish(p, previousResults, upgrades, analysesRun, modelModified);
    }

    private static ControlResult Finish(
        CompactnessParameters p,
        List<MemberCompactnessResult> finalResults,
        List<UpgradedMemberRecord> upgrades,
        int analysesRun,
        bool modelModified)
    {
        // A member counts as failing overall when OverallPassed is false. Only the compactness and
        // slenderness counts are computed here directly.
        int finalCompFails = finalResults.Count(r => !r.CompactnessPassed);
        int finalSlendFails = finalResults.Count(r => r.SlendernessApplicable && !r.SlendernessPassed);
        int finalOverallFails = finalResults.Count(r => !r.OverallPassed);
        bool finalPass = finalOverallFails == 0;

        string message;
        if (finalPass)
        {
            message = upgrades.Count > 0
                ? "تمامی " + finalResults.Count + " عضو فولادی پس از ارتقای " + upgrades.Count + " عضو در حد مجاز فشردگی و لاغری قرار گرفتند"
                : "تمامی " + finalResults.Count + " عضو فولادی در حد مجاز فشردگی (" + p.DuctilityText + ") و لاغری (KL/r ≤ " + p.MaxBraceSlenderness + ") هستند";
        }
        else
        {
            // The message names at most six failing members as label/story and adds an ellipsis
            // when more remain.
            var failedSummary = string.Join("، ",
                finalResults.Where(r => !r.OverallPassed).Take(6)
                    .Select(r => r.Member.Label + "/" + r.Member.Story));
            message = finalOverallFails + " عضو فولادی هنوز مردود است (فشردگی: " + finalCompFails + "، لاغری: " + finalSlendFails + "): " + failedSummary + (finalOverallFails > 6 ? " …" : "");
        }

        // Status, counts, ductility text, the modified flag and the analysis count are stored on
        // the result before the report is built from the same final results.
        var result = finalPass ? ControlResult.Ok(message) : ControlResult.Failed(message);
        result.Set("Status", finalPass ? "pass" : "fail");
        result.Set("TotalChecked", finalResults.Count);
        result.Set("CompactnessFailures", finalCompFails);
        result.Set("SlendernessFailures", finalSlendFails);
        result.Set("UpgradedCount", upgrades.Count);
        result.Set("DuctilityLevel", p.DuctilityText);
        result.Set("ModelModified", modelModified);
        result.Set("AnalysesRun", analysesRun);

        if (upgrades.Count > 0)
        {
            result.AddMessage("🔧 تعداد " + upgrades.Count + " عضو فولادی در فاز ۲ ارتقا یافت (مدل اصلاح\u200cشده در Model_SteelCompactness.EDB ذخیره شد).");
        }

        CompactnessReport.Build(result, p, finalResults, upgrades);
        return result;
    }
}

/// <summary>
/// Holds the settings read from the form for one run. The ductility level, slenderness limit and
/// both upgrade switches have defaults when the form leaves them out.
/// </summary>
public class CompactnessParameters
{
    public string DuctilityText { get; set; }
    public CompactnessDuctilityMode DuctilityMode { get; set; }
    public double MaxBraceSlenderness { get; set; }
    public bool AutoUpgrade { get; set; }
    public bool AllowNewSections { get; set; }

    public static CompactnessParameters FromForm(ControlContext ctx)
    {
        string raw = ctx.GetText("DuctilityLevel", "ویژه (λhd)").Trim();

        CompactnessDuctilityMode mode = CompactnessDuctilityMode.High;
        // Moderate is tested first, so any text containing "md" in any case, or the Moderate word,
        // gives Moderate even if it also names another level. Ordinary needs one of its words, and
        // anything else, including the default text, gives High.
        if (raw.Contains("متوسط") || raw.IndexOf("md", StringComparison.OrdinalIgnoreCase) >= 0)
            mode = CompactnessDuctilityMode.Moderate;
        else if (raw.Contains("معمولی") || raw.Contains("غیرلرزه"))
            mode = CompactnessDuctilityMode.Ordinary;
        else
            mode = CompactnessDuctilityMode.High;

        double maxSlender = ctx.GetNumber("MaxBraceSlenderness", 200);
        // A zero or negative limit falls back to 200.
        if (maxSlender <= 0) maxSlender = 200;

        return new CompactnessParameters
        {
            DuctilityText = string.IsNullOrEmpty(raw) ? "ویژه (λhd)" : raw,
            DuctilityMode = mode,
            MaxBraceSlenderness = maxSlender,
            AutoUpgrade = ctx.GetBool("AutoUpgrade", true),
            AllowNewSections = ctx.GetBool("AllowNewSections", true)
        };
    }
}
