/*
 * Builds the fundamental period control report from a period control result and its parameters. It
 * derives a pass flag for each direction from ComparisonResults, then combines the two flags with
 * CoefficientsUpdated into a three-level status and headline. Indicators and sections are written
 * in a fixed order: code basis, building parameters, the period comparison table, final seismic
 * coefficients, and conclusion. Missing periods, limits or comparison entries become zero or a
 * failing status instead of stopping the report.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    /// <summary>
    /// قالب آماده گزارش کنترل دوره تناوب (بند ۲-۴-۳ آیین‌نامه ۲۸۰۰)
    /// </summary>
    public static class PeriodReportTemplate
    {
        public static StructuralReport Build(
            PeriodControlResult result,
            PeriodControlParameters parameters,
            string projectName = null,
            string etabsFileName = null)
        {
            // A direction passes only if the dictionary exists, holds its key and reports
            // IsPassed. A null dictionary or a missing key counts as a failure.
            bool conditionX = result.ComparisonResults != null &&
                              result.ComparisonResults.ContainsKey("X") &&
                              result.ComparisonResults["X"].IsPassed;
            bool conditionY = result.ComparisonResults != null &&
                              result.ComparisonResults.ContainsKey("Y") &&
                              result.ComparisonResults["Y"].IsPassed;

            bool bothPassed = conditionX && conditionY;
            bool updated = result.CoefficientsUpdated;

            // Both directions passing gives Success. Otherwise the status is Warning if the
            // coefficients were updated and Danger if not; for example, X passing, Y failing and
            // updated gives Warning.
            ReportStatus status = bothPassed ? ReportStatus.Success :
                                    updated ? ReportStatus.Warning : ReportStatus.Danger;

            string headline = bothPassed
                ? "دوره تناوب تحلیلی در محدوده مجاز قرار دارد و نیازی به تغییر ضرایب زلزله نیست."
                : updated
                    ? "دوره تناوب تحلیلی از حد مجاز فراتر رفته و ضرایب C و K مطابق آیین‌نامه ۲۸۰۰ به‌روزرسانی شد."
                    : "دوره تناوب تحلیلی نیاز به بازبینی دارد.";

            // Null Periods or LimitPeriods give zero values, which then show as 0.000 in the
            // indicators and the table.
            double tx = result.Periods?.Tx ?? 0;
            double ty = result.Periods?.Ty ?? 0;
            double limitX = result.LimitPeriods?.Tx ?? 0;
            double limitY = result.LimitPeriods?.Ty ?? 0;
            // The empirical period is recovered by dividing the limit by 1.25, since the limit is
            // 1.25 × T_exp. For example, a limit of 0.875 s gives 0.700 s, and a limit of zero or
            // less shows 0.
            double exX = limitX > 0 ? limitX / 1.25 : 0;
            double exY = limitY > 0 ? limitY / 1.25 : 0;

            // Each analytical period indicator is colored by its own direction's pass flag, and
            // the update indicator shows Warning when coefficients were changed.
            var builder = ReportBuilder.Create("کنترل دوره تناوب", "PeriodControl")
                .SetSubtitle("مطابق بند ۲-۴-۳ آیین‌نامه ۲۸۰۰ ویرایش ۴")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(
                    "این گزارش به منظور کنترل دوره تناوب اصلی سازه و مقایسه آن با دوره تناوب تجربی آیین‌نامه ۲۸۰۰ تهیه شده است. " +
                    "مطابق این آیین‌نامه، دوره تناوب تحلیلی نباید از ۱٫۲۵ برابر دوره تناوب تجربی فراتر رود.")
                .AddIndicator("ارتفاع ساختمان", result.BuildingHeight.ToString("F2") + " متر")
                .AddIndicator("T تحلیلی (X)", tx.ToString("F3") + " s", conditionX ? CellStatus.Pass : CellStatus.Fail)
                .AddIndicator("T تحلیلی (Y)", ty.ToString("F3") + " s", conditionY ? CellStatus.Pass : CellStatus.Fail)
                .AddIndicator("ضریب Ru در X", result.RuX.ToString("F2"))
                .AddIndicator("ضریب Ru در Y", result.RuY.ToString("F2"))
                .AddIndicator("به‌روزرسانی ضرایب", updated ? "بله" : "خیر", updated ? CellStatus.Warning : CellStatus.Pass);

            builder.Section("مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("مطابق بند ۲-۴-۳ آیین‌نامه ۲۸۰۰ ویرایش چهارم، دوره تناوب اصلی نوسان ساختمان T می‌تواند از طریق تحلیل دینامیکی محاسبه شود، با این شرط که از ۱٫۲۵ برابر دوره تناوب تجربی T_exp فراتر نرود.", bold: false)
                .Formula("T ≤ 1.25 × T_exp", "شرط آیین‌نامه ۲۸۰۰ — اگر T_تحلیلی بیشتر از این مقدار باشد، باید از همان 1.25 × T_exp استفاده شود.")
                .Formula("T_exp = Ct × H^x", "دوره تناوب تجربی بر اساس ارتفاع ساختمان و نوع سیستم سازه‌ای (Ct، x)")
                .Reference("منبع: آیین‌نامه ۲۸۰۰ ویرایش ۴، بند ۲-۴-۳ و جدول ۲-۴")
                .Note("ضرایب C (ضریب زلزله) و K (ضریب توزیع) بر اساس دوره تناوب نهایی محاسبه شده و در صورت لزوم به الگوهای بار زلزله اعمال می‌شوند.", NoteType.Info, "نکته")
                .EndSection();

            // The section is always opened and closed, but the table is written only when
            // BuildingParameters is set, so the heading can stand empty. The height here comes
            // from parameters, while the summary indicator uses result.BuildingHeight.
            builder.Section("پارامترهای ساختمان", level: 1);
            if (parameters.BuildingParameters != null)
            {
                var bp = parameters.BuildingParameters;
                builder.Table("پارامترهای ساختمان", t => t
                    .DescribeAbove("پارامترهای زیر برای محاسبه دوره تناوب تجربی و ضرایب زلزله استفاده شده‌اند.")
                    .Headers("پارامتر", "مقدار", "توضیحات")
                    .ColumnWidthRatios(3, 2, 5)
                    .Row("ارتفاع ساختمان", parameters.BuildingHeightMeters.ToString("F2") + " m", "ارتفاع از تراز پایه تا بام")
                    .Row("ضریب اهمیت (I)", bp.ImportanceFactor.ToString("F2"), "بر اساس گروه‌بندی ساختمان")
                    .Row("شتاب طرح (A)", bp.DesignAcceleration.ToString("F2") + " g", "شتاب طرح مبنا مطابق نقشه پهنه‌بندی")
                    .Row("نوع خاک", "خاک نوع " + bp.SoilType, "تیپ‌بندی خاک از ۱ (سنگ) تا ۴ (نرم)")
                    .Row("سیستم باربر X", bp.LateralSystemX.ToString(), "سیستم سازه‌ای در راستای X")
                    .Row("سیستم باربر Y", bp.LateralSystemY.ToString(), "سیستم سازه‌ای در راستای Y")
                    .Row("میانقاب در X", bp.HasPlanIrregularityX ? "دارد" : "ندارد", "تأثیر بر فرمول دوره تناوب تجربی")
                    .Row("میانقاب در Y", bp.HasPlanIrregularityY ? "دارد" : "ندارد", "—"));
            }
            builder.EndSection();

            builder.Section("نتایج محاسبه دوره تناوب", level: 1);

            // The comparison table has one row for X and one for Y. Its status cells reuse the
            // pass flags computed at the top rather than comparing the periods again.
            builder.Table("مقایسه دوره تناوب تحلیلی با حد مجاز آیین‌نامه", t => t
                .DescribeAbove("جدول زیر مقادیر دوره تناوب تحلیلی به‌دست‌آمده از ETABS را با حد مجاز ۱٫۲۵ برابر دوره تناوب تجربی مقایسه می‌کند.")
                .Headers("جهت", "T تحلیلی (s)", "T تجربی (s)", "حد ۱.۲۵ × T_exp", "اختلاف %", "وضعیت")
                .ColumnWidthRatios(1, 2, 2, 2, 2, 2)
                .Row("X", tx.ToString("F3"), exX.ToString("F3"), limitX.ToString("F3"),
                     ((result.ComparisonResults != null && result.ComparisonResults.ContainsKey("X") ? result.ComparisonResults["X"].DifferencePercent.ToString("F1") : null) + "%"),
                     conditionX ? RptCell.Pass("OK") : RptCell.Fail("NOT OK"))
                .Row("Y", ty.ToString("F3"), exY.ToString("F3"), limitY.ToString("F3"),
                     ((result.ComparisonResults != null && result.ComparisonResults.ContainsKey("Y") ? result.ComparisonResults["Y"].DifferencePercent.ToString("F1") : null) + "%"),
                     conditionY ? RptCell.Pass("OK") : RptCell.Fail("NOT OK"))
                .DescribeBelow("اگر T_تحلیلی بزرگ‌تر یا مساوی ۱٫۲۵ × T_exp باشد، وضعیت «قبول» است و می‌توان از T تحلیلی استفاده کرد. در غیر این صورت، باید از همان T تجربی استفاده شود و ضرایب C و K بر این مبنا محاسبه گردند."));

            builder.EndSection();

            // The final coefficients are formatted as C to four decimals, K to three and Ru to
            // two.
            builder.Section("ضرایب نهایی زلزله", level: 1)
                .Paragraph("ضرایب نهایی C و K بر اساس دوره تناوب پذیرفته‌شده محاسبه و در فایل ETABS اعمال شدند.", bold: false)
                .Table("ضرایب نهایی زلزله", t => t
                    .Headers("ضریب", "جهت X", "جهت Y", "توضیحات")
                    .ColumnWidthRatios(2, 2, 2, 4)
                    .Row("C (ضریب زلزله)", result.CX.ToString("F4"), result.CY.ToString("F4"), "ضریب برش پایه")
                    .Row("K (ضریب توزیع)", result.KX.ToString("F3"), result.KY.ToString("F3"), "ضریب توزیع نیروی جانبی در ارتفاع")
                    .Row("Ru (ضریب رفتار)", result.RuX.ToString("F2"), result.RuY.ToString("F2"), "ضریب رفتار سیستم سازه‌ای")
                    .DescribeBelow("ضرایب فوق در الگوهای بار زلزله EX و EY سازه به‌روزرسانی شده‌اند."));

            // The automatic update note is added only when the result reports that the
            // coefficients were updated.
            if (updated)
            {
                builder.Note(
                    "ضرایب C و K بر اساس دوره تناوب تجربی به‌روزرسانی شدند چون شرط ۱٫۲۵ × T_exp برقرار نبود. " +
                    "فایل ETABS با مقادیر جدید در پوشه خروجی ذخیره شده است.",
                    NoteType.Warning, "به‌روزرسانی خودکار");
            }

            builder.EndSection();

            builder.Section("نتیجه‌گیری", level: 1);

            // The conclusion repeats the bothPassed decision. In the failing branch the paragraph
            // wording depends on whether the coefficients were already updated.
            if (bothPassed)
            {
                builder.Paragraph(
                    "دوره تناوب تحلیلی سازه در هر دو راستای X و Y در محدوده مجاز قرار دارد و نیازی به به‌روزرسانی ضرایب زلزله نیست.",
                    bold: false);
                builder.Note("کنترل دوره تناوب با موفقیت انجام شد و سازه از این نظر مورد تایید است.", NoteType.Success);
            }
            else
            {
                builder.Paragraph(
                    "دوره تناوب تحلیلی در یک یا هر دو راستا از حد ۱٫۲۵ × T_exp فراتر رفته است. " +
                    (updated
                        ? "بر این اساس، ضرایب C و K مطابق آیین‌نامه ۲۸۰۰ مجدداً محاسبه و در فایل اعمال شدند."
                        : "لازم است ضرایب زلزله مجدداً محاسبه و در سازه اعمال گردند."),
                    bold: false);

                // The advice to rerun the analysis and repeat the drift control is given whenever
                // either direction fails, whether or not an update happened.
                builder.Note(
                    "توصیه می‌شود پس از به‌روزرسانی ضرایب، تحلیل سازه مجدداً اجرا شده و کنترل دریفت تکرار شود.",
                    NoteType.Warning, "توصیه");
            }

            builder.EndSection();

            // Build is called only after the last EndSection, so every opened section is closed
            // before the report is produced.
            return builder.Build();
        }
    }
}
