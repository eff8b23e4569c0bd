/*
 * Runs a steel-structure stability control on an ETABS model. It reads parameters from the
 * context, then inspects the model's direct-analysis settings and applies them if the form asks
 * for it. When the P-Δ check is enabled, it reruns the analysis if needed and evaluates the story
 * stability coefficients θ. Run keeps its counters and outcomes in locals that its catch and
 * finally blocks also read. The finally block saves the model only when the direct-analysis step
 * changed it. Finish turns both outcomes into a pass/fail result with keyed values and passes that
 * result to StabilityReport.Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل پایداری سازه فولادی بر اساس استاندارد ۲۸۰۰ ایران نسخه ۴ (بند ۳-۱۲-۶))
/// و مبحث دهم مقررات ملی ساختمان (بند ۱۰-۲-۱)
/// </summary>
public class SteelStabilityControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        var p = StabilityParameters.FromForm(ctx);
        // Counts RunAnalysis calls; it is reported in both the error result and the normal result.
        int analysesRun = 0;
        bool modelModified = false;
        StabilityCheckOutcome stab = null;
        DirectAnalysisOutcome dam = null;
        cSapModel SapModel = null;

        try
        {
            ctx.Log("⚖️ شروع کنترل پایداری سازه فولادی (استاندارد ۲۸۰۰ بند ۳-۱۲-۶ و مبحث ۱۰ بند ۱۰-۲-۱)");
            ctx.Log(string.Format(CultureInfo.InvariantCulture,
                "   - Ie = {0:F2} | Cd,x = {1:F2} | Cd,y = {2:F2} | β = {3:F2} | θmax,x = {4:F3} | θmax,y = {5:F3}",
                p.ImportanceFactor, p.CdX, p.CdY, p.BetaRatio, p.ThetaMaxX, p.ThetaMaxY));

            SapModel = (cSapModel)ctx.Etabs.SapModel;

            // بخش ۱: بررسی و اعمال خودکار تنظیمات تحلیل مستقیم (مبحث ۱۰ بند ۱۰-۲-۱)
            dam = DirectAnalysisHelper.InspectAndApply(
                ctx, SapModel, p.ApplyDirectAnalysis);
            // This flag drives two later steps: a forced reanalysis before the θ check, and the
            // save in the finally block.
            if (dam.ModifiedModel) modelModified = true;

            // بخش ۲: بررسی و کنترل ضریب پایداری (P-Δ) طبقات (استاندارد ۲۸۰۰ بند ۳-۱۲-۶)
            if (p.CheckPDelta)
            {
                ctx.Log("🔹 اجرای کنترل ضریب پایداری P-Δ طبقات (θ)...");
                // A locked, unchanged model reuses its existing results. A modified or unlocked
                // model is analysed again so that story forces and drifts reflect the current
                // settings.
                if (modelModified || !SapModel.GetModelIsLocked())
                {
                    ctx.Log("🔄 اجرای تحلیل ETABS برای استخراج نیروهای طبقه و دریفت‌ها...");
                    int ret = SapModel.Analyze.RunAnalysis();
                    analysesRun++;
                    // A nonzero return code jumps to the catch block; the analysis has already
                    // been counted by then.
                    if (ret != 0) throw new Exception($"خطا در اجرای تحلیل ETABS (کد {ret})");
                }

                // The outcome may come back unchecked, with a Problem text instead of θ values;
                // both cases are handled below.
                stab = StabilityCheck.Run(ctx, SapModel, p);
                if (stab.Checked)
                {
                    ctx.Log(string.Format(CultureInfo.InvariantCulture,
                        "✅ بیشینهٔ θx = {0:F4} (حد {1:F3}) | بیشینهٔ θy = {2:F4} (حد {3:F3}) | وضعیت: {4}",
                        stab.MaxThetaX, stab.ThetaMaxX, stab.MaxThetaY, stab.ThetaMaxY, stab.StabilityStatus));
                }
                else if (!string.IsNullOrEmpty(stab.Problem))
                {
                    ctx.Log($"⚠ کنترل θ انجام نشد: {stab.Problem}");
                }
            }
            else
            {
                ctx.Log("🔸 کنترل ضریب پایداری P-Δ در فرم غیرفعال است.");
            }
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در کنترل پایداری: " + ex.Message);
            // The error result carries zero θ values and the status "error". Finish and the report
            // are skipped, but the finally block still runs before this return, so a modified
            // model is still saved.
            var err = ControlResult.Failed("خطا در کنترل پایداری: " + ex.Message);
            err.Set("MaxThetaX", 0.0);
            err.Set("MaxThetaY", 0.0);
            err.Set("StabilityStatus", "error");
            err.Set("AnalysesRun", analysesRun);
            return err;
        }
        finally
        {
            if (SapModel != null && modelModified)
            {
                try
                {
                    // The model is locked, then saved under a fixed name in the output folder. A
                    // save failure is only logged and does not change the returned result.
                    SapModel.SetModelIsLocked(true);
                    string savePath = System.IO.Path.Combine(ctx.OutputFolder, "Model_SteelStability.EDB");
                    SapModel.File.Save(savePath);
                    ctx.Log("💾 مدل اصلاح‌شده ذخیره شد: " + savePath);
                }
                catch (Exception ex) { ctx.Log("⚠️ خطا در ذخیرهٔ مدل: " + ex.Message); }
            }
        }

        return Finish(p, stab, dam, analysesRun, modelModified);
    }

    /// <summary>
    /// تدوین مقادیر نهایی و تعیین موفقیت/شکست کنترل
    /// </summary>
    static ControlResult Finish(StabilityParameters p, StabilityCheckOutcome stab, DirectAnalysisOutcome dam, int analysesRun, bool modelModified)
    {
        bool passed = true;
        string message;

        // A null outcome means the P-Δ check never ran, either because it was disabled or because
        // it failed before producing a result.
        string stabilityStatus = stab != null ? stab.StabilityStatus : "not_checked";

        if (p.CheckPDelta)
        {
            // The branches are checked in priority order: an unchecked result fails, any unstable
            // story fails, and stories needing P-Δ are judged next. Only when none of these apply
            // does the check pass.
            if (stab == null || !stab.Checked)
            {
                passed = false;
                message = "کنترل پایداری P-Δ انجام نشد: " + (stab != null ? stab.Problem : "خطای نامشخص");
            }
            else if (stab.UnstableStories.Count > 0)
            {
                passed = false;
                message = "سازه ناپایدار است — ضریب θ از θmax بیشتر است در: " + string.Join("، ", stab.UnstableStories);
            }
            else if (stab.PDeltaRequiredStories.Count > 0)
            {
                // مواردی که θ بین ۰/۱ و θmax است: طبق بند ۳-۱۲-۶ اثر P-Δ باید
                // در تحلیل لحاظ شود؛ قابل قبول است اگر P-Δ بر پایهٔ بار در مدل تعریف شده باشد.
                bool pDeltaConsidered = dam != null && dam.PDeltaDefined && dam.PDeltaLoadBased;
                // For example, θ = 0.12 under a θmax of 0.15 passes only when the outcome shows
                // P-Δ defined and load-based; otherwise it fails.
                passed = pDeltaConsidered;
                message = pDeltaConsidered
                    ? "ضریب θ در برخی طبقات بیش از ۰٫۱۰ و کمتر از θmax است (اثر P-Δ در مدل فعال است — قابل قبول)"
                    : "ضریب θ بیش از ۰٫۱۰ است (" + string.Join("، ", stab.PDeltaRequiredStories) + ") ولی اثر P-Δ تکراری در مدل فعال نیست";
            }
            else
            {
                passed = true;
                message = "پایداری کلی همهٔ طبقات تأیید شد (θ ≤ 0.10 در هر دو جهت X و Y)";
            }
        }
        else
        {
            // With the P-Δ check off, success rests on the direct-analysis outcome alone: every
            // requirement already met, or the settings applied.
            passed = dam != null && (dam.AllRequirementsMet || dam.Applied);
            message = dam != null && dam.Applied
                ? "تنظیمات روش تحلیل مستقیم (مبحث ۱۰ بند ۱۰-۲-۱) بررسی و روی کپی مدل اعمال شد"
                : "وضعیت روش تحلیل مستقیم (مبحث ۱۰ بند ۱۰-۲-۱) بررسی شد";
        }

        var r = passed ? ControlResult.Ok(message) : ControlResult.Failed(message);

        if (dam != null)
        {
            foreach (var ch in dam.Changes) r.AddMessage("✅ " + ch);
            foreach (var w in dam.Warnings) r.AddMessage("⚠ " + w);
            // The hint is added only when requirements are incomplete and automatic application
            // was turned off.
            if (!dam.AllRequirementsMet && !p.ApplyDirectAnalysis)
                r.AddMessage("ℹ برخی الزامات روش تحلیل مستقیم (مبحث ۱۰ بند ۱۰-۲-۱) در مدل کامل نیست؛ " +
                             "برای اعمال خودکار گزینهٔ «اعمال خودکار تنظیمات روش تحلیل مستقیم» را روشن کنید.");
        }

        // Status is "warning" when P-Δ-required stories exist, none are unstable, and the check
        // still passed. The same situation without load-based P-Δ gives "fail".
        if (stab != null && stab.PDeltaRequiredStories.Count > 0 && stab.UnstableStories.Count == 0)
            r.Set("Status", passed ? "warning" : "fail");
        else
            r.Set("Status", passed ? "pass" : "fail");
        // θ values are rounded to five decimals and the limits to four, for the reported keys
        // only; pass/fail was decided on the unrounded values.
        r.Set("MaxThetaX", stab != null ? Math.Round(stab.MaxThetaX, 5) : 0.0);
        r.Set("MaxThetaY", stab != null ? Math.Round(stab.MaxThetaY, 5) : 0.0);
        r.Set("StabilityStatus", stabilityStatus);
        r.Set("AnalysesRun", analysesRun);
        r.Set("ThetaMaxX", Math.Round(p.ThetaMaxX, 4));
        r.Set("ThetaMaxY", Math.Round(p.ThetaMaxY, 4));
        r.Set("DirectAnalysisApplied", dam != null && dam.Applied);
        r.Set("ModelModified", modelModified);

        // The report is built after every key is set, so it sees the final status and values.
        StabilityReport.Build(r, p, stab, dam);

        return r;
    }
}

/// <summary>نتیجهٔ ارزیابی روش تحلیل مستقیم مبحث ۱۰ (بند ۱۰-۲-۱)</summary>
public class DirectAnalysisOutcome
{
    // روش تحلیل (محاسبه‌گر P-Δ)
    public bool PDeltaDefined { get; set; }
    public bool PDeltaLoadBased { get; set; }
    public string PDeltaMethod { get; set; }

    // بارهای فرضی در مدل
    public bool HasNotionalX { get; set; }
    public bool HasNotionalY { get; set; }
    public List<string> NotionalPatterns { get; set; }

    public bool DirectAnalysisPrefEnabled { get; set; }
    public string AnalysisMethodText { get; set; }

    public bool StiffnessReductionVerified { get; set; }
    public string StiffnessReductionNote { get; set; }

    // حالت اعمال و مدل
    public bool Applied { get; set; }
    /// <summary>
    /// Set from the inspection step; Run uses it to force reanalysis and to save the model.
    /// </summary>
    public bool ModifiedModel { get; set; }
    public List<string> Changes { get; set; }
    public List<string> Warnings { get; set; }

    /// <summary>
    /// The lists start empty so Finish can iterate Changes and Warnings without null checks.
    /// </summary>
    public DirectAnalysisOutcome()
    {
        NotionalPatterns = new List<string>();
        Changes = new List<string>();
        Warnings = new List<string>();
        PDeltaMethod = "تعریف‌نشده";
        AnalysisMethodText = "نامشخص";
        StiffnessReductionNote = "";
    }

    /// <summary>همهٔ الزامات مبحث ۱۰ (۱۰-۲-۱) در مدل تأمین شده</summary>
    public bool AllRequirementsMet
    {
        get
        {
            // Stiffness-reduction verification is not part of this condition; only the P-Δ method,
            // notional loads in X and Y, and the direct-analysis preference are required.
            return PDeltaDefined && PDeltaLoadBased && HasNotionalX && HasNotionalY && DirectAnalysisPrefEnabled;
        }
    }
}
