/*
 * Builds the redundancy coefficient (ρ) report from a RhoResult with ReportBuilder. The
 * coefficient is treated as one of two outcomes, 1.2 or 1.0, and that single test drives the
 * status, the headline, the ρ indicator colour and the conclusion. Indicators for the critical
 * story and member, and a numbered reasons section, appear only when the result supplies them.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class RhoReportTemplate
    {
        public static StructuralReport Build(
            RhoResult result,
            RhoParameters parameters,
            string projectName = null,
            string etabsFileName = null)
        {
            // A threshold of 1.19, rather than an equality test against 1.2, still counts a stored
            // 1.2 that is slightly off in floating point as the higher case. For example, 1.2 and
            // 1.195 select it and 1.0 does not.
            var isRho12 = result.RhoCoefficient >= 1.19;
            // This check has no failing outcome, so ρ = 1.2 is reported as PartialSuccess and
            // never as NeedsReview.
            var status = isRho12 ? ReportStatus.PartialSuccess : ReportStatus.Success;
            var headline = isRho12
                ? ETABS.Models.Loc.T("ضریب نامعینی ρ = ۱٫۲ تعیین شد — سازه باید با این ضریب طراحی شود.")
                : ETABS.Models.Loc.T("ضریب نامعینی ρ = ۱٫۰ تعیین شد — سازه از این نظر مطلوب است.");

            // The ρ value is formatted with F1, so a stored 1.2 displays as 1.2 and matches the
            // headline. The irregularity flag shows Warning only when true, and the condition flag
            // carries no status.
            var builder = ReportBuilder.Create(ETABS.Models.Loc.T("کنترل ضریب نامعینی (ρ)"), "RhoControl")
                .SetSubtitle(ETABS.Models.Loc.T("مطابق بند ۳-۳-۳ آیین‌نامه ۲۸۰۰ ویرایش ۴"))
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(ETABS.Models.Loc.T("ضریب نامعینی (ρ) معیاری از قابلیت سازه برای توزیع مجدد بارها در صورت خرابی یک عضو است. سازه‌های با تعداد عناصر باربر جانبی محدود، نیاز به اعمال ضریب ρ = ۱٫۲ دارند."))
                .AddIndicator(ETABS.Models.Loc.T("ضریب نامعینی (ρ)"), result.RhoCoefficient.ToString("F1"),
                              isRho12 ? CellStatus.Warning : CellStatus.Success)
                .AddIndicator(ETABS.Models.Loc.T("سازه نامنظم"),
                              result.IsIrregular ? ETABS.Models.Loc.T("بله") : ETABS.Models.Loc.T("خیر"),
                              result.IsIrregular ? CellStatus.Warning : CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("شرایط ρ=1.2 برقرار"),
                              result.ConditionMet ? ETABS.Models.Loc.T("بله") : ETABS.Models.Loc.T("خیر"), CellStatus.None)
                .AddIndicator(ETABS.Models.Loc.T("مدت زمان تحلیل"),
                              result.DurationMinutes.ToString("F2") + ETABS.Models.Loc.T(" دقیقه"), CellStatus.None);

            // The critical story and member indicators are added only for non-blank text; a null,
            // empty or whitespace-only value counts as absent.
            if (!string.IsNullOrWhiteSpace(result.CriticalStory))
            {
                builder.AddIndicator(ETABS.Models.Loc.T("طبقه بحرانی"), result.CriticalStory, CellStatus.None);
            }

            if (!string.IsNullOrWhiteSpace(result.CriticalMember))
            {
                builder.AddIndicator(ETABS.Models.Loc.T("عضو بحرانی"), result.CriticalMember, CellStatus.None);
            }

            builder.Section(ETABS.Models.Loc.T("مبانی آیین‌نامه‌ای"), level: 1)
                .Paragraph(ETABS.Models.Loc.T("مطابق بند ۳-۳-۳ آیین‌نامه ۲۸۰۰ ویرایش چهارم، در ساختمان‌های با تعداد محدود عناصر باربر جانبی، باید ضریب نامعینی ρ معادل ۱٫۲ در محاسبات منظور شود. این ضریب در محاسبه نیروهای زلزله سازه اعمال می‌شود."))
                .Formula("E = ρ × QE + 0.2 × SDS × D", ETABS.Models.Loc.T("اثر زلزله طراحی شامل ضریب نامعینی است"))
                .Reference(ETABS.Models.Loc.T("منبع: آیین‌نامه ۲۸۰۰ ویرایش ۴، بند ۳-۳-۳"))
                .EndSection();

            // The reasons section appears only when the list is non-null and non-empty, so no
            // empty heading is written.
            if (result.Reasons != null && result.Reasons.Count > 0)
            {
                builder.Section(ETABS.Models.Loc.T("دلایل تعیین ضریب"), level: 1)
                    .Paragraph(ETABS.Models.Loc.T("دلایل زیر در تعیین ضریب ρ نقش داشتند:"));

                // Reasons are numbered from 1 in list order. Because i++ yields the value before
                // incrementing, three reasons print as 1., 2. and 3.
                int i = 1;
                foreach (var reason in result.Reasons)
                {
                    builder.Paragraph($"{i++}. {reason}");
                }
                builder.EndSection();
            }

            // The section is opened unchained so that either branch can add its paragraph and note
            // before the shared EndSection.
            builder.Section(ETABS.Models.Loc.T("نتیجه‌گیری"), level: 1);
            if (isRho12)
            {
                builder.Paragraph(ETABS.Models.Loc.T("بر اساس شرایط سازه و آیین‌نامه ۲۸۰۰، ضریب نامعینی ρ = ۱٫۲ تعیین شد. این ضریب در ترکیبات بارگذاری زلزله سازه اعمال می‌شود."))
                    .Note(ETABS.Models.Loc.T("تمامی ترکیبات بار باید با ضریب ρ = ۱٫۲ اصلاح شوند. این تغییر در فایل ETABS اعمال شده است."), NoteType.Warning, ETABS.Models.Loc.T("اقدام لازم"));
            }
            else
            {
                builder.Paragraph(ETABS.Models.Loc.T("سازه از نظر نامعینی مطلوب است و ضریب ρ = ۱٫۰ پذیرفته می‌شود."))
                    .Note(ETABS.Models.Loc.T("کنترل ضریب نامعینی با موفقیت انجام شد."), NoteType.Success);
            }
            builder.EndSection();

            return builder.Build();
        }
    }
}
