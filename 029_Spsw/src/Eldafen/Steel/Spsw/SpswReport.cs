/*
 * Builds one check report into the report object obtained from the output. The report gets a
 * headline with a pass or fail status, a subtitle and summary, a row of indicator tiles, and a
 * code-basis section with formulas and a reference. The verdict needs all three: a successful run,
 * a non-null snapshot with at least one panel, and every check passed. A null snapshot or upgrade
 * list is shown as zero counts rather than rejected.
 */
using System.Collections.Generic;
using Etabs.Sdk;

namespace Eldafen.Steel.Spsw
{
    /// <summary>
    /// Turns a SPSW run into the engineering report users read at the end of a check.
    /// </summary>
    public static class SpswReport
    {
        /// <summary>
        /// Only snap and upgrades are null-checked; parameters is read unconditionally.
        /// errorMessage appears only when runSucceeded is false.
        /// </summary>
        public static void Build(ControlResult output,
                                 SpswParameters parameters,
                                 SpswEvaluationSnapshot snap,
                                 List<UpgradedMemberRecord> upgrades,
                                 int completedIterations,
                                 bool runSucceeded,
                                 string errorMessage)
        {
            var report = output.BeginReport();

            // Zero panels count as a fail even if AllPassed is true, so an empty model never
            // reports a pass.
            bool pass = runSucceeded
                && snap != null
                && snap.TotalPanels > 0
                && snap.AllPassed;
            string status = pass ? "pass" : "fail";

            string headline;
            // The headline is chosen in priority order: run error, then no panels, then pass, then
            // the failure counts. A failed run with a 10-panel snapshot still shows the error
            // text.
            if (!runSucceeded)
            {
                headline = "خطا در اجرای کنترل دیوار برشی فولادی ویژه (SPSW) — " + errorMessage;
            }
            else if (snap == null || snap.TotalPanels == 0)
            {
                headline = "هیچ پنل ورق جان فولادی (SPSW) در مدل شناسایی نشد.";
            }
            else if (pass)
            {
                headline = "تمامی ضوابط دیوار برشی فولادی ویژه (SPSW) برای " + snap.TotalPanels
                         + " پنل و اعضای مرزی HBE/VBE تأمین است.";
            }
            else
            {
                // With 2 failed panels, 0 VBE, 1 HBE and 0 SCWB joints, the placeholders read 2,
                // 0, 1, 0 in that order.
                headline = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "عدم تأمین ضوابط SPSW: {0} پنل ورق جان ردشده، {1} ستون مرزی VBE ردشده، {2} تیر مرزی HBE ردشده، {3} گره SCWB ردشده.",
                    snap.FailedPanelCount, snap.FailedVbeCount, snap.FailedHbeCount, snap.FailedScwbCount);
            }

            report.SetSubtitle("کنترل دیوار برشی فولادی ویژه (SPSW) — مبحث دهم مقررات ملی ساختمان (بند ۱۰-۳-۴-۶)");
            // The status string is the same pass/fail value that drives the headline branch above.
            report.SetHeadline(headline, status);
            report.SummaryParagraph(
                "در این کنترل، تمامی ورق\u200Cهای جان فولادی قائم (SPSW) به همراه اعضای مرزی قائم (VBE) و افقی (HBE) مجاور آن\u200Cها شناسایی شده و زاویه میدان کششی (α بین ۳۸° تا ۵۲°)، نسبت ابعاد پنل (L/h)، مقاومت برشی ورق جان (φVn ≥ Vu)، حداقل سختی VBE، فشردگی لرزه\u200Cای λhd، طراحی ظرفیتی تحت تسلیم کامل میدان کششی (Ry Fy tw) و نسبت SCWB کنترل شده است.");

            // With invariant culture, an Ry of 1.1 prints as "1.10" with a dot in any locale.
            report.Indicator(
                "ضریب Ry",
                parameters.RyFactor.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                null);
            // F1 formatting turns bounds of 0.8 and 2.5 into "0.8" and "2.5".
            report.Indicator(
                "محدوده L/h",
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F1} تا {1:F1}",
                    parameters.MinAspectRatio, parameters.MaxAspectRatio),
                null);
            // Tiles given a null status are informational; only the failure-count tiles carry pass
            // or fail.
            report.Indicator(
                "تعداد پنل\u200Cهای SPSW",
                snap != null ? snap.TotalPanels.ToString() : "0",
                null);
            report.Indicator(
                "پنل\u200Cهای ورق جان ردشده",
                snap != null ? snap.FailedPanelCount.ToString() : "0",
                snap != null && snap.FailedPanelCount > 0 ? "fail" : "pass");
            // VBE and HBE failures share one tile. For example, 1 VBE plus 2 HBE gives 3, marked
            // fail.
            report.Indicator(
                "VBE / HBE ردشده",
                snap != null ? (snap.FailedVbeCount + snap.FailedHbeCount).ToString() : "0",
                (snap != null && (snap.FailedVbeCount + snap.FailedHbeCount) > 0) ? "fail" : "pass");
            report.Indicator(
                "گره\u200Cهای SCWB ردشده",
                snap != null ? snap.FailedScwbCount.ToString() : "0",
                snap != null && snap.FailedScwbCount > 0 ? "fail" : "pass");
            report.Indicator(
                "تعداد اعضای ارتقایافته",
                upgrades != null ? upgrades.Count.ToString() : "0",
                null);
            // The iteration count is printed as given, with no range check.
            report.Indicator(
                "تعداد تکرارهای انجام\u200Cشده",
                completedIterations.ToString(),
                null);

            // Everything until EndSection belongs to this level-1 section.
            report.Section("۱. مبانی آیین\u200Cنامه\u200Cای (مبحث دهم بند ۱۰-۳-۴-۶)", 1);
            report.Paragraph(
                "در دیوارهای برشی فولادی ویژه (SPSW)، ورق جان نازک فولادی در میدان کششی مورب با زاویه α نسبت به محور قائم تسلیم می\u200Cشود. اعضای مرزی قائم (VBE) باید سختی کافی برای مهار میدان کششی داشته باشند و کلیه HBEها و VBEها با فشردگی λhd و طراحی ظرفیتی کنترل شوند.",
                false);
            // These formulas are fixed text and are not filled in with values from the run.
            report.Formula(@"φ V_n = 0.90 × 0.42 F_y t_w L_cf sin(2α)  ,  38° ≤ α ≤ 52°", null);
            report.Formula(@"I_c ≥ 0.00307 t_w h⁴ / L  ,  0.8 ≤ L/h ≤ 2.5", null);
            report.Formula("Σ M*_pc / Σ M*_pb ≥ 1.0  (SCWB در گره\u200Cهای اتصال HBE به VBE)", null);
            report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۱)، بند ۱۰-۳-۴-۶؛ AISC 341-16 Section F5.");
            report.EndSection();
        }
    }
}
