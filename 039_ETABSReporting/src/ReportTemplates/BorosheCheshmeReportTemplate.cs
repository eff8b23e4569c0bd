/*
 * Assembles the joint shear check report from a BorosheCheshmeResult and its parameters with the
 * fluent ReportBuilder. Build first derives a status and a headline from the failed and upgraded
 * column counts and fills the summary indicators. It then adds a code-basis section, with the
 * formulas and the phi and ratio limits from the parameters, and a conclusion section whose
 * content depends on the same counts. Each Section call is closed by EndSection before the next
 * one opens, and builder.Build produces the returned StructuralReport.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class BorosheCheshmeReportTemplate
    {
        /// <summary>
        /// projectName and etabsFileName default to null and are handed to SetProject and
        /// SetEtabsFile unchanged.
        /// </summary>
        public static StructuralReport Build(
            BorosheCheshmeResult result,
            BorosheCheshmeParameters parameters,
            string projectName = null,
            string etabsFileName = null)
        {
            var failedCount = result.FailedColumns;
            // There are three outcomes. No failures gives Success, failures with at least one
            // upgraded column give PartialSuccess, and failures with no upgrades give NeedsReview.
            // For example, 2 failed and 5 upgraded gives PartialSuccess, while 2 failed and 0
            // upgraded gives NeedsReview.
            var status = failedCount == 0 ? ReportStatus.Success
                : result.UpgradedColumns > 0 ? ReportStatus.PartialSuccess
                : ReportStatus.NeedsReview;
            // The headline uses the same zero-failure test as the status, so the summary text and
            // the status agree, and the failure variant embeds the count.
            var headline = failedCount == 0
                ? ETABS.Models.Loc.T("تمامی اتصالات از نظر برش چشمه در محدوده مجاز قرار دارند.")
                : $"تعداد {failedCount} اتصال نیاز به بازبینی دستی دارد.";

            // Only the exact string "2" selects the first framing label; any other value,
            // including null, selects the second. The chosen label is reused in the subtitle and
            // in the frame-type indicator.
            var framingType = parameters.FramingType == "2" ? ETABS.Models.Loc.T("ویژه") : ETABS.Models.Loc.T("متوسط");

            // Indicator colours follow the counts: upgrades show Warning above zero, and failures
            // show Critical above zero and Success at zero. The total, iteration, duration and
            // frame-type indicators carry no status.
            var builder = ReportBuilder.Create(ETABS.Models.Loc.T("کنترل برش چشمه اتصال"), "JointShearControl")
                .SetSubtitle($"قاب خمشی {framingType} — مطابق ACI 318 و مبحث نهم")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(
                    ETABS.Models.Loc.T("کنترل برش در ناحیه چشمه اتصال تیر-ستون یکی از کنترل‌های حیاتی در طراحی قاب‌های خمشی است. مقاومت برشی چشمه باید قادر به انتقال نیروهای ناشی از تشکیل مفصل پلاستیک در تیرها باشد."))
                .AddIndicator(ETABS.Models.Loc.T("کل ستون‌های بررسی‌شده"), result.TotalColumns.ToString(), CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("ستون‌های ارتقا یافته"), result.UpgradedColumns.ToString(),
                             result.UpgradedColumns > 0 ? CellStatus.Warning : CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("ستون‌های ناموفق"), result.FailedColumns.ToString(),
                             result.FailedColumns > 0 ? CellStatus.Critical : CellStatus.Success)
                .AddIndicator(ETABS.Models.Loc.T("تعداد تکرارها"), result.TotalIterations.ToString(), CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("مدت زمان"), $"{result.DurationMinutes:F2}" + ETABS.Models.Loc.T(" دقیقه"), CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("نوع قاب"), ETABS.Models.Loc.T("خمشی ") + framingType, CellStatus.None);

            // The parameter note formats phi and the major and minor ratio limits to two decimals,
            // so a limit of 1 prints as 1.00.
            builder.Section(ETABS.Models.Loc.T("مبانی آیین‌نامه‌ای"), level: 1)
                .Paragraph(
                    ETABS.Models.Loc.T("مطابق آیین‌نامه ACI 318 و بند ۹-۲۰-۹ مبحث نهم، مقاومت برشی چشمه اتصال تیر-ستون باید با ضریب اطمینان مناسب طراحی شود. نیروی برشی طراحی Vu از تحلیل لرزه‌ای استخراج می‌شود و مقاومت برشی φVn از فرمول‌های آیین‌نامه محاسبه می‌گردد."))
                .Formula("φVn = φ × γ × √f'c × Aj", ETABS.Models.Loc.T("مقاومت برشی چشمه اتصال — γ به محصور بودن اتصال بستگی دارد"))
                .Formula("Vu / φVn ≤ 1.0", ETABS.Models.Loc.T("نسبت JS باید کمتر یا مساوی ۱ باشد (یا کمتر از حد تعیین‌شده توسط کاربر)"))
                .Reference(ETABS.Models.Loc.T("منبع: ACI 318-19 فصل ۲۱ و مبحث نهم بند ۹-۲۰-۹"))
                .Note(
                    $"ضریب φ برای برش چشمه: {parameters.PhiJointShear:F2}\n" +
                    $"حد مجاز JS Major: {parameters.MajorRatioLimit:F2}\n" +
                    $"حد مجاز JS Minor: {parameters.MinorRatioLimit:F2}",
                    NoteType.Info, ETABS.Models.Loc.T("پارامترهای کنترل"))
                .EndSection();

            // The section is opened without chaining so that the branches below can append to it;
            // the EndSection after the branches closes it in every case.
            builder.Section(ETABS.Models.Loc.T("نتیجه‌گیری"), level: 1);
            if (failedCount == 0)
            {
                // With no failures, the note separates two cases: nothing needed upgrading, or the
                // upgrades resolved everything, in which case the upgraded count is quoted.
                if (result.UpgradedColumns == 0)
                {
                    builder.Note(ETABS.Models.Loc.T("تمامی اتصالات از نظر برش چشمه در محدوده مجاز قرار دارند و نیازی به ارتقای سکشن نبود."), NoteType.Success);
                }
                else
                {
                    builder.Note($"پس از ارتقای {result.UpgradedColumns} ستون، تمامی اتصالات از نظر " +
                                 "برش چشمه قبول هستند.",
                                 NoteType.Success);
                }
            }
            else
            {
                builder.Paragraph(
                    $"تعداد {failedCount} اتصال همچنان نیاز به بازبینی دستی توسط مهندس محاسب دارد.");

                // When the reasons list is null or empty, its heading paragraph is skipped as
                // well, leaving only the count paragraph and the recommendation note.
                if (result.FailedReasons != null && result.FailedReasons.Count > 0)
                {
                    builder.Paragraph(ETABS.Models.Loc.T("دلایل اصلی ناموفق بودن:"), true);
                    foreach (var reason in result.FailedReasons)
                    {
                        // Each reason becomes its own bullet paragraph, in list order.
                        builder.Paragraph("• " + reason);
                    }
                }

                builder.Note(
                    ETABS.Models.Loc.T("توصیه: افزایش ابعاد ستون، استفاده از بتن با مقاومت بالاتر، یا کاهش نیروی برشی طراحی از طریق کاهش لنگر تیرها."),
                    NoteType.Warning, ETABS.Models.Loc.T("اقدامات توصیه‌شده"));
            }
            builder.EndSection();

            return builder.Build();
        }
    }
}
