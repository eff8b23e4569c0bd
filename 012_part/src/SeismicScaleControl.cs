/*
 * Runs spectral scaling and the accidental-torsion amplification Aj on an ETABS model and turns
 * the outcome into a ControlResult. Run switches the model to kN-m-C units, selects cases for
 * output, detects the seismic cases and hands them to SeismicScaling.Run. A finally block restores
 * the previous units, and then the model is saved. Run then adds messages, an Aj table and a
 * scaling table, judges torsional irregularity from TIR for edition 4 or from the largest
 * δmax/δavg ratio otherwise, and sets Status to warning or pass. Any exception produces a Failed
 * result instead.
 */
using System;
using System.IO;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// همپایه‌سازی زلزله طیفی + ضریب تشدید پیچشی اتفاقی Aj.
///
/// ۱) حالت‌های زلزله از خودِ مدل شناسایی می‌شوند.
/// ۲) همپایه‌سازی طیف و Aj طبقه‌به‌طبقه محاسبه می‌شوند.
/// ۳) مدل ذخیره می‌شود.
/// ۴) جدول‌ها و هشدارهای نامنظمی پیچشی برگردانده می‌شوند.
/// </summary>
public class SeismicScaleControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        try
        {
            var sap = (cSapModel)ctx.Etabs.SapModel;
            var outputFolder = ctx.OutputFolder;
            // Each run writes to its own folder, stamped to the second in local time.
            // Directory.CreateDirectory does not fail when the folder already exists, so two runs
            // in the same second share one folder.
            var dir = Path.Combine(outputFolder, "Scale_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);

            // واحد کار: kN,m,C
            eUnits oldUnits = sap.GetPresentUnits();
            // Values read while these units are set come back in kN and m, matching the kN label
            // on the scaling table.
            sap.SetPresentUnits(eUnits.kN_m_C);

            // Declared outside the try so they stay in scope after the finally block.
            SeismicScalingResult r;
            SeismicCases cases;
            try
            {
                LoadCaseSelection.SelectAllForOutput(ctx, sap);
                cases = SeismicCases.Detect(ctx, sap);
                r = SeismicScaling.Run(
                    ctx, sap, cases, dir, SeismicScaling.ParamsFrom(ctx), SoftLevelFromStore(ctx));
            }
            finally
            {
                // Runs even when detection or scaling throws, so the user's units are restored
                // before the exception reaches the outer catch.
                sap.SetPresentUnits(oldUnits);
            }

            // ذخیرهٔ مدل
            int ws = sap.File.Save("");
            // A nonzero return code does not stop the run. It becomes a note starting with ⚠, and
            // that prefix later turns Status into warning.
            if (ws != 0)
                r.Notes.Add($"⚠ ذخیرهٔ مدل ناموفق بود — کد {ws}");

            // --- ساخت نتیجه و جدول‌ها ---
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            var result = ControlResult.Ok(r.Message);
            result.AddMessage("حالت‌های زلزله از خودِ مدل: " + cases.Describe());
            foreach (var note in cases.Notes) result.AddMessage(note);
            foreach (var n in r.Notes) result.AddMessage(n);

            var ed4 = r.Edition == 4;
            var tAj = new ResultTable(
                ed4 ? "ضریبِ تشدیدِ پیچشِ اتفاقی — ۲۸۰۰ ویرایش ۴ بند ۳-۳-۷-۳، رابطهٔ ۳-۹" : "ضریبِ تشدیدِ پیچشِ اتفاقی — ۲۸۰۰ بند ۳-۹-۴-۳، رابطهٔ ۳-۱۴",
                "طبقه", "δmax/δavg (X)", "Aj (X)", "δmax/δavg (Y)", "Aj (Y)");
            foreach (var s in r.Stories)
            {
                tAj.AddRow(s.Story,
                    s.RatioX.ToString("0.000", inv), s.AjX.ToString("0.000", inv),
                    s.RatioY.ToString("0.000", inv), s.AjY.ToString("0.000", inv));
            }
            // Extra row showing 0.05 times the governing Aj in each direction; for example, Aj =
            // 1.2 gives 0.06.
            tAj.AddRow("خروج‌ازمرکز", "", (0.05 * r.AjX).ToString("0.####", inv), "", (0.05 * r.AjY).ToString("0.####", inv));
            result.AddTable(tAj);

            var tScale = new ResultTable(
                ed4 ? string.Format(inv, "همپایه‌سازیِ طیف — ۲۸۰۰ ویرایش ۴ بند ۳-۴-۱-۴، c = {0:0.00} (kN)", r.Coefficient) : "همپایه‌سازیِ طیف — بند ۳-۱۰-۱-۴ (kN)",
                "امتداد", "V استاتیکی", "Vd طیفی", "ضریب", "Vd پس از همپایه‌سازی");
            tScale.AddRow($"X ({cases.EX} / {cases.SPX})", r.Vx.ToString("0", inv), r.VdX.ToString("0", inv),
                r.FactorX.ToString("0.0000", inv), r.VdX2.ToString("0", inv));
            tScale.AddRow($"Y ({cases.EY} / {cases.SPY})", r.Vy.ToString("0", inv), r.VdY.ToString("0", inv),
                r.FactorY.ToString("0.0000", inv), r.VdY2.ToString("0", inv));
            result.AddTable(tScale);

            // Only the edition-5 branch reads this value; edition 4 judges irregularity from TIR
            // instead.
            double maxRatio = Math.Max(r.MaxRatioX, r.MaxRatioY);

            if (ed4) // ویرایش ۴: ارزیابی نامنظمی پیچشی بر پایهٔ TIR
            {
                bool edWarn = r.Notes.Any(n => n.StartsWith("⚠")) || cases.Missing.Count > 0;
                // A NaN TIR skips both messages. Above 1.4 forces a warning, while a value between
                // 1.2 and 1.4 adds only an information message and leaves Status unchanged.
                if (!double.IsNaN(r.Tir) && r.Tir > 1.4)
                {
                    edWarn = true;
                    result.AddMessage(string.Format(inv,
                        "⚠ نامنظمیِ پیچشیِ شدید (TIR = {0:0.00} > 1.4، {1}) — ۲۸۰۰ ویرایش ۴ بند ۱-۷-۱-ب: همپایه‌سازی ۱۰۰٪؛ در پهنهٔ خطرِ متوسط و بالاتر فقط روی زمینِ نوعِ I تا III مجاز است (بند ۱-۷-۳-ب).",
                        r.Tir, r.TirStory));
                }
                else if (!double.IsNaN(r.Tir) && r.Tir > 1.2)
                    result.AddMessage(string.Format(inv,
                        "ℹ سازه نامنظمِ پیچشی است (TIR = {0:0.00}، {1}) — ۲۸۰۰ ویرایش ۴ بند ۱-۷-۱-ب؛ Aj اعمال شد و همپایه‌سازی دست‌کم ۹۰٪.",
                        r.Tir, r.TirStory));

                result.Set("Status", edWarn ? "warning" : "pass");
                result.Set("AjX", r.AjX);
                result.Set("AjY", r.AjY);
                result.Set("SpectrumScaleX", r.FactorX);
                result.Set("SpectrumScaleY", r.FactorY);
                result.Set("ScaleCoefficient", r.Coefficient);
                result.Set("AnalysesRun", 1);
                ctx.Log("✅ " + r.Message);
                return result;
            }

            // SDC defaults to 0 when absent, and a 0 is shown as "1 or 2" in the message below.
            int sdc = (int)Math.Round(ctx.InputNumber("SDC", 0));
            bool irregular = false;

            if (maxRatio > 1.4 && sdc == 3)
            {
                irregular = true;
                result.AddMessage(string.Format(inv,
                    "⚠ نامنظمیِ پیچشیِ شدید (δmax/δavg = {0:0.00} > 1.4) در گروهِ طراحیِ لرزه‌ای ۳ مجاز نیست — ۲۸۰۰ بند ۳-۳-۳-ب. چیدمانِ دیوارها یا قاب‌ها را طوری عوض کنید که سختی دورِ مرکزِ جرم متقارن‌تر شود.",
                    maxRatio));
            }
            else if (maxRatio > 1.4)
            {
                irregular = true;
                // When the two ratios are equal, X is reported.
                string worse = r.MaxRatioX >= r.MaxRatioY ? "X" : "Y";
                // The last placeholder adds a sentence only above 2.08, where (ratio/1.2)² exceeds
                // 3; for example, 2.1 gives 1.75² = 3.06.
                result.AddMessage(string.Format(inv,
                    "⚠ نامنظمیِ پیچشیِ شدید در امتدادِ {0} (δmax/δavg = {1:0.00} > 1.4) — ۲۸۰۰ بند ۳-۳-۱-ب. در گروهِ طراحیِ لرزه‌ای {2} مجاز است، ولی: ρ ِ این امتداد ۱٫۲ (بند ۳-۵ تبصرهٔ ۴ — کنترلِ ρ اعمال می‌کند)، ۳۰٪ ِ زلزلهٔ عمود (۳-۶-۲-الف — در ترکیب‌ها هست)، افزایشِ ارتفاعِ ۵۰ به ۷۰ m ممنوع، و بیش از ۱۵ طبقه یا ۵۰ m تحلیلِ غیرخطی هم لازم (۳-۸ تبصره-پ).{3} بهتر است سختی را دورِ مرکزِ جرم متقارن‌تر کنید (دیوار یا قابِ لرزه‌برِ طرفِ کم‌سخت، یا جابه‌جاییِ دیوارِ برشیِ تنها).",
                    worse, maxRatio, sdc == 0 ? "۱ یا ۲" : sdc.ToString(inv),
                    maxRatio > 2.08 ? string.Format(inv, " ⚠ نسبت از 2.08 بیشتر است و Aj به سقفِ ۳ رسید — تشدیدِ واقعی ({0:0.00} = (δmax/1.2δavg)²) بیش از آن است که Aj جبران کند.", Math.Pow(maxRatio / 1.2, 2)) : ""));
            }
            else if (maxRatio > 1.2)
            {
                // Between 1.2 and 1.4 only an information message is added, and irregular stays
                // false.
                result.AddMessage(string.Format(inv,
                    "ℹ سازه نامنظمیِ پیچشیِ زیاد دارد (δmax/δavg = {0:0.00}) — ۲۸۰۰ بند ۳-۳-۱-ب؛ اثرش با Aj اعمال شد.",
                    maxRatio));
            }

            // Status is also warning when any note starts with ⚠ or when a seismic case was not
            // found in the model.
            bool warn = irregular || r.Notes.Any(n => n.StartsWith("⚠")) || cases.Missing.Count > 0;
            result.Set("Status", warn ? "warning" : "pass");
            result.Set("AjX", r.AjX);
            result.Set("AjY", r.AjY);
            result.Set("SpectrumScaleX", r.FactorX);
            result.Set("SpectrumScaleY", r.FactorY);
            result.Set("AnalysesRun", 1);
            ctx.Log("✅ " + r.Message);
            return result;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ " + ex.Message);
            return ControlResult.Failed("همپایه‌سازی و Aj انجام نشد: " + ex.Message);
        }
    }

    /// <summary>
    /// تشخیصِ طبقهٔ نرم/خیلی نرم از متن انتخاب‌شدهٔ فرم: ۲ = خیلی نرم، ۱ = نرم، ۰ = هیچ‌کدام، ‎-1 = خالی.
    /// </summary>
    static int SoftLevelFromStore(ControlContext ctx)
    {
        // A null from InputText is treated as empty and returns -1.
        string t = (ctx.InputText("SoftStoryLevel", "") ?? "").Trim();
        if (t.Length == 0) return -1;
        // Checked before the plain word because «خیلی نرم» contains «نرم»; reversing the order
        // would report very soft as 1.
        if (t.Contains("خیلی نرم")) return 2;
        if (t.Contains("نرم")) return 1;
        // Any other non-blank text counts as neither.
        return 0;
    }
}
