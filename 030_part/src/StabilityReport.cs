/*
 * Turns a stability outcome and a direct-analysis outcome into two result tables and a formatted
 * report on the ControlResult. Each part appears only when its input is present: the story θ
 * tables need a checked stability outcome, and the direct-analysis table and notes need a non-null
 * direct-analysis outcome. The headline, indicators and per-story status cells reuse
 * StabilityCheck's thresholds, with ThetaNegligible separating pass from warning and the
 * per-direction limits from p separating warning from fail.
 */
using System;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

public static class StabilityReport
{
    /// <summary>
    /// output must already hold its pass state and summary, since the headline is built from them.
    /// </summary>
    public static void Build(
        ControlResult output,
        StabilityParameters p,
        StabilityCheckOutcome stab,
        DirectAnalysisOutcome dam)
    {
        var inv = CultureInfo.InvariantCulture;

        if (stab != null && stab.Checked)
        {
            // This result table shows drift ratios as well as θ; the report table further down
            // leaves them out.
            var t1 = new ResultTable(
                "کنترل ضریب پایداری P-Δ طبقات (استاندارد ۲۸۰۰ بند ۳-۱۲-۶)",
                new[] { "طبقه", "hsx (m)", "Px (kN)", "Vx (kN)", "Δe,x/h", "θx", "Vy (kN)", "Δe,y/h", "θy", "وضعیت" });
            foreach (var s in stab.Stories)
            {
                t1.AddRow(new object[] {
                    s.Story,
                    s.HeightM.ToString("F2", inv),
                    s.Px.ToString("F1", inv),
                    s.Vx.ToString("F1", inv),
                    s.DriftRatioX.ToString("F5", inv),
                    s.ThetaX.ToString("F4", inv),
                    s.Vy.ToString("F1", inv),
                    s.DriftRatioY.ToString("F5", inv),
                    s.ThetaY.ToString("F4", inv),
                    s.OverallStatus
                });
            }
            output.AddTable(t1);
        }

        if (dam != null)
        {
            var t2 = new ResultTable(
                "بررسی الزامات روش تحلیل مستقیم (مبحث دهم بند ۱۰-۲-۱)",
                new[] { "الزام آیین‌نامه‌ای", "وضعیت فعلی در مدل", "نتیجه" });

            // The P-Δ requirement passes only when P-Δ is both defined and load based.
            t2.AddRow(new object[] { "اثر P-Δ تکراری مبتنی بر بار (Iterative Based on Loads)", dam.PDeltaMethod, dam.PDeltaDefined && dam.PDeltaLoadBased ? "تأیید" : "نیازمند اصلاح" });
            // Both notional-load rows list every notional pattern, not only the ones for their own
            // direction.
            t2.AddRow(new object[] { "بار فرضی جهت X (Ni = 0.002 Yi)", dam.HasNotionalX ? "تعریف شده (" + string.Join("، ", dam.NotionalPatterns) + ")" : "تعریف نشده", dam.HasNotionalX ? "تأیید" : "نیازمند تعریف" });
            t2.AddRow(new object[] { "بار فرضی جهت Y (Ni = 0.002 Yi)", dam.HasNotionalY ? "تعریف شده (" + string.Join("، ", dam.NotionalPatterns) + ")" : "تعریف نشده", dam.HasNotionalY ? "تأیید" : "نیازمند تعریف" });
            t2.AddRow(new object[] { "تنظیمات Direct Analysis و کاهش سختی (0.8τbEI و 0.8EA)", dam.AnalysisMethodText + " — " + dam.StiffnessReductionNote, dam.DirectAnalysisPrefEnabled ? "تأیید" : "نیازمند تنظیم" });

            output.AddTable(t2);
        }

        var r = output.BeginReport();
        r.SetSubtitle("کنترل پایداری سازه فولادی — استاندارد ۲۸۰۰ بند ۳-۱۲-۶ و مبحث دهم بند ۱۰-۲-۱");
        // A passing control is shown as a warning when some story needs P-Δ, so that case differs
        // from a plain pass.
        string head = output.Passed ? "pass" : "fail";
        if (output.Passed && stab != null && stab.StabilityStatus == "pdelta_required") head = "warning";
        r.SetHeadline(output.Summary, head);

        r.Indicator("ضریب اهمیت (Ie)", p.ImportanceFactor.ToString("F2", inv));
        r.Indicator("Cd,x / Cd,y", p.CdX.ToString("F2", inv) + " / " + p.CdY.ToString("F2", inv));
        r.Indicator("نسبت β", p.BetaRatio.ToString("F2", inv));
        r.Indicator("θmax (X / Y)", p.ThetaMaxX.ToString("F3", inv) + " / " + p.ThetaMaxY.ToString("F3", inv));

        if (stab != null && stab.Checked)
        {
            // Same three bands as Classify: above the direction limit fails, above 0.10 warns,
            // otherwise passes.
            r.Indicator("بیشینهٔ θx", stab.MaxThetaX.ToString("F4", inv), stab.MaxThetaX > p.ThetaMaxX ? "fail" : (stab.MaxThetaX > StabilityCheck.ThetaNegligible ? "warning" : "pass"));
            r.Indicator("بیشینهٔ θy", stab.MaxThetaY.ToString("F4", inv), stab.MaxThetaY > p.ThetaMaxY ? "fail" : (stab.MaxThetaY > StabilityCheck.ThetaNegligible ? "warning" : "pass"));
        }

        if (dam != null)
        {
            r.Indicator("روش تحلیل مستقیم (مبحث ۱۰)", dam.AllRequirementsMet ? "کامل" : "ناقص", dam.AllRequirementsMet ? "pass" : "warning");
        }

        // The θmax formula is printed for reference only; the limits used in the comparisons come
        // from p.
        r.Section("۱. ضریب پایداری P-Δ طبقات (استاندارد ۲۸۰۰ بند ۳-۱۲-۶)", 1)
         .Reference("استاندارد ۲۸۰۰ — بند ۳-۱۲-۶ (کنترل اثر P-Δ و پایداری کلی سازه)")
         .Formula(
             "θ = (Px · Δ · Ie) / (Vx · hsx · Cd)     |     θmax = min(0.5 / (β · Cd), 0.25)",
             "اگر θ ≤ 0.10 باشد اثر P-Δ ناچیز است؛ اگر 0.10 < θ ≤ θmax باشد لحاظ اثر P-Δ الزامی است؛ اگر θ > θmax باشد سازه ناپایدار است.");

        if (stab != null && stab.Checked)
        {
            var tt = new ReportTable("نتایج کنترل ضریب پایداری θ طبقات",
                new[] { "طبقه", "hsx (m)", "Px (kN)", "Vx (kN)", "θx", "Vy (kN)", "θy", "وضعیت" });
            foreach (var s in stab.Stories)
            {
                // The status colour comes from searching the status text set by
                // StabilityCheck.Run: the unstable text is tested before the P-Δ text, and
                // anything else is a pass.
                ReportCell statusCell = s.OverallStatus.Contains("ناپایدار") ? ReportCell.Fail(s.OverallStatus) :
                                        s.OverallStatus.Contains("نیازمند") ? ReportCell.Warn(s.OverallStatus) :
                                        ReportCell.Pass(s.OverallStatus);

                // Each θ cell is judged against its own direction's limit.
                tt.AddRow(
                    s.Story,
                    s.HeightM.ToString("F2", inv),
                    s.Px.ToString("F1", inv),
                    s.Vx.ToString("F1", inv),
                    ReportCell.If(s.ThetaX <= p.ThetaMaxX, s.ThetaX.ToString("F4", inv)),
                    s.Vy.ToString("F1", inv),
                    ReportCell.If(s.ThetaY <= p.ThetaMaxY, s.ThetaY.ToString("F4", inv)),
                    statusCell);
            }
            r.Table(tt);
        }
        else if (stab != null && !string.IsNullOrEmpty(stab.Problem))
        {
            // When θ could not be computed, Run's Problem message is shown instead of the table;
            // with neither, the section holds only its reference and formula.
            r.Note(stab.Problem, "warning", "عدم امکان محاسبهٔ θ");
        }

        r.EndSection();

        r.Section("۲. روش تحلیل مستقیم (مبحث دهم بند ۱۰-۲-۱)", 1)
         .Reference("مبحث دهم مقررات ملی ساختمان (۱۴۰۲) — بند ۱۰-۲-۱ (روش تحلیل مستقیم)")
         .Paragraph("در روش تحلیل مستقیم، آثار مرتبه دوم (P-Δ و P-δ)، ناکاملی‌های هندسی با بارهای فرضی جانبی Ni = 0.002 Yi و کاهش سختی اعضا (0.8 τb EI و 0.8 EA) باید در تحلیل لحاظ شوند.", false);

        // Applied changes and warnings from the direct-analysis step are shown as bullet notes,
        // one line each, only when there are any.
        if (dam != null && dam.Changes.Count > 0)
        {
            r.Note(string.Join("\n", dam.Changes.Select(c => "• " + c)), "success", "تغییرات اعمال‌شده روی کپی مدل");
        }
        if (dam != null && dam.Warnings.Count > 0)
        {
            r.Note(string.Join("\n", dam.Warnings.Select(w => "• " + w)), "warning", "هشدارهای تحلیل مستقیم");
        }

        r.EndSection();
    }
}
