using System;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نردبانِ همپایه‌سازی: اگر دوره‌های مدال پس از تغییر مدل بیش از ۳٪ جابه‌جا شوند،
/// الگوهای دریفت و همپایه‌سازیِ طیف از نو انجام می‌شوند.
/// </summary>
public static class LadderCalibration
{
    // آستانهٔ تغییر نسبیِ دوره برای همپایه‌سازیِ دوباره
    public const double PeriodShift = 0.03;

    /// <summary>
    /// دوره‌های مبنا را پس از همپایه‌سازی ثبت می‌کند.
    /// </summary>
    public static void Baseline(ControlContext ctx, cSapModel sap, DriftState state)
    {
        // If the periods cannot be read, the previous baseline is kept.
        ModalPeriodResult m = Measure(ctx, sap, state);
        if (m == null) return;
        state.CalibratedPeriodX = m.PeriodX;
        state.CalibratedPeriodY = m.PeriodY;
        ctx.Log($"   ⏱ دوره‌های مبنای نردبان: T(X) = {F(m.PeriodX)} s، T(Y) = {F(m.PeriodY)} s");
    }

    /// <summary>
    /// اگر مدل پس از همپایه‌سازی تغییر کرده و دوره‌ها بیش از ۳٪ جابه‌جا شده باشند (یا force)، همپایه‌سازی را دوباره انجام می‌دهد.
    /// </summary>
    public static bool MaybeRun(ControlContext ctx, cSapModel sap, DriftState state, string where, bool force = false)
    {
        // Without a model change, nothing is measured or rerun, even when force is set.
        if (!state.ChangedSinceCalibration) return false;

        ModalPeriodResult m = Measure(ctx, sap, state);
        // Shift is 0 when either period is not positive, so an unreadable measurement never counts
        // as a shift; only force triggers a rerun then. For example, 1.000 to 1.035 s gives 0.035,
        // which triggers, while 1.030 s gives exactly 0.03, which does not.
        double dx = Shift(m == null ? 0 : m.PeriodX, state.CalibratedPeriodX);
        double dy = Shift(m == null ? 0 : m.PeriodY, state.CalibratedPeriodY);
        bool shifted = dx > PeriodShift || dy > PeriodShift;

        string why = m == null ? "دوره خوانده نشد"
            : $"T(X) {F(state.CalibratedPeriodX)} ← {F(m.PeriodX)} s ({P(dx)})، T(Y) {F(state.CalibratedPeriodY)} ← {F(m.PeriodY)} s ({P(dy)})";

        if (!shifted && !force)
        {
            ctx.Log($"      ⏱ {where}: {why} — کمتر از ۳٪، همپایه‌سازی همان می‌ماند.");
            return false;
        }

        // The log reports how many analyses the recalibration took.
        int before = DriftCounter.Analyses;
        ctx.Log($"      ⏱ {where}: {why}{(shifted ? " — بیش از ۳٪" : " — پیش از گزارشِ نهایی")} ← C و K ِ الگوهای دریفت و همپایه‌سازیِ طیف از نو.");

        Run(ctx, sap, state, m);
        state.Recalibrations++;
        ctx.Log($"      ⏱ همپایه‌سازیِ دوباره: {DriftCounter.Analyses - before} تحلیل.");
        return true;
    }

    private static void Run(ControlContext ctx, cSapModel sap, DriftState state, ModalPeriodResult m)
    {
        DriftSettings s = state.Settings;
        bool analyzed = false;
        bool driftRedone = false;

        // الگوهای دریفت با ۲۸۰۰ به‌روز می‌شوند
        bool patternsChanged = false;
        if (s.UpdateDriftPatterns2800)
        {
            var before = ModalPeriods.LastWarnings;
            patternsChanged = DriftPatterns.UpdateFrom2800(ctx, sap, state, false);
            ModalPeriods.LastWarnings = System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(before ?? new System.Collections.Generic.List<string>(), ModalPeriods.LastWarnings ?? new System.Collections.Generic.List<string>())).ToList();
        }

        // همپایه‌سازی زلزلهٔ ۲۸۰۰
        if (s.LoadCases.Detected != null)
        {
            SeismicScalingResult r = SeismicScaling.Run(
                ctx, sap, s.LoadCases.Detected, state.WorkingDirectory,
                SeismicScaling.ParamsFrom(ctx), state.SoftLevel, state.CountedStories);
            DriftCounter.Analyses += 2;
            ctx.Log("      ✅ " + r.Message);
            state.ScalingNote = r.Message +
                (ctx.Is2800Edition4 && r.CoefficientWhy.Length > 0 ? " (" + r.CoefficientWhy + ")" : "") +
                " — پس از ارتقا از نو حساب شد";

            // ScaleDriftSpectra reads ScaleCoefficient for edition 4, so it must be updated before
            // the spectra are rescaled.
            state.ScaleCoefficient = r.Coefficient;
            driftRedone = analyzed = true;
        }

        // در تحلیل دینامیکی طیف‌های SPX و SPY هم از نو همپایه می‌شوند
        if (driftRedone && s.AnalysisType == 1)
        {
            DynamicDriftAnalysis.ScaleDriftSpectra(ctx, sap, state);
            analyzed = true;
        }

        // اگر فقط الگوها عوض شده‌اند، یک تحلیل تازه لازم است
        if (patternsChanged && !analyzed)
        {
            sap.SetModelIsLocked(false);
            int reAnaRet = sap.Analyze.RunAnalysis();
            DriftCounter.Analyses++;
            // A failure here is only logged, unlike in ScaleDriftSpectra, which throws.
            if (reAnaRet != 0) ctx.Log($"      ⚠️ تحلیل پس از C و K ِ تازه کد {reAnaRet} برگرداند.");
        }

        // If the periods could not be read, the old baseline stays. The flag is still cleared, so
        // the next MaybeRun does nothing until the model changes again.
        if (m != null)
        {
            state.CalibratedPeriodX = m.PeriodX;
            state.CalibratedPeriodY = m.PeriodY;
        }
        state.ChangedSinceCalibration = false;
    }

    // ===== helpers =====

    // دوره‌های مدال را پس از تحلیل می‌خواند؛ هشدارهای ModalPeriods دست نمی‌خورند
    private static ModalPeriodResult Measure(ControlContext ctx, cSapModel sap, DriftState state)
    {
        // The finally block restores the warnings even when the measurement throws. Any failure
        // yields null.
        var before = ModalPeriods.LastWarnings;
        try
        {
            StoryDrifts.EnsureAnalyzed(ctx, sap);
            ModalPeriodResult m = ModalPeriods.AnalyzeFromModel(ctx, sap, state.WorkingDirectory);
            // An unsuccessful result or a non-positive period counts as unreadable.
            return (m != null && m.Success && m.PeriodX > 0 && m.PeriodY > 0) ? m : null;
        }
        catch { return null; }
        finally { ModalPeriods.LastWarnings = before; }
    }

    private static double Shift(double now, double was)
    {
        // The shift is relative to the calibrated period.
        return (now > 0 && was > 0) ? Math.Abs(now - was) / was : 0;
    }

    private static string F(double v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
    private static string P(double v) { return (v * 100).ToString("0.0", CultureInfo.InvariantCulture) + "٪"; }
}
