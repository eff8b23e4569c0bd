/*
 * Produces the strong-column weak-beam check report from an SCWBCheckResponse and the SCWBSettings
 * used for the run. The number of joints still failing is derived as problematic minus upgraded,
 * and that figure selects the status, the headline and the conclusion. The settings feed both the
 * code-basis text, which shows the B/C limit and the push load combination, and a parameter table.
 * Tables of upgraded and ignored columns are added only when those lists hold entries; rows are
 * numbered from 1 and missing text is shown as a dash.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class SCWBReportTemplate
    {
        public static StructuralReport Build(
            SCWBCheckResponse result,
            SCWBSettings settings,
            string projectName = null,
            string etabsFileName = null)
        {
            // For example, 10 problematic and 7 upgraded leave 3 critical joints, giving
            // PartialSuccess. 10 and 0 leave 10, giving NeedsReview, and 10 and 10 leave 0, giving
            // Success.
            var criticalCount = result.TotalProblematic - result.TotalUpgraded;
            var status = criticalCount == 0 ? ReportStatus.Success
                : result.TotalUpgraded > 0 ? ReportStatus.PartialSuccess
                : ReportStatus.NeedsReview;
            // The headline and the conclusion both test the same criticalCount, so they agree with
            // the status.
            var headline = criticalCount == 0
                ? "تمامی اتصالات تیر-ستون اصول طراحی ستون قوی-تیر ضعیف را برآورده می‌کنند."
                : $"{criticalCount} اتصال همچنان نیاز به اصلاح دارد.";

            // The problematic indicator shows Warning above zero and Success at zero, and upgrades
            // show Warning above zero. Ignored, articulated and duration carry no status.
            var builder = ReportBuilder.Create("کنترل ستون قوی - تیر ضعیف (SCWB)", "SCWBControl")
                .SetSubtitle("مطابق بند ۲۱-۶-۲ آیین‌نامه ACI 318")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(
                    "اصل ستون قوی - تیر ضعیف یکی از مبانی اصلی طراحی سازه‌های مقاوم در برابر زلزله است. " +
                    "این اصل تضمین می‌کند که در زمان زلزله، مفصل پلاستیک ابتدا در تیر تشکیل شود، نه در ستون.")
                .AddIndicator("کل ستون‌های مشکل‌دار", result.TotalProblematic.ToString(),
                             result.TotalProblematic > 0 ? CellStatus.Warning : CellStatus.Success)
                .AddIndicator("ستون‌های ارتقا یافته", result.TotalUpgraded.ToString(),
                             result.TotalUpgraded > 0 ? CellStatus.Warning : CellStatus.None)
                .AddIndicator("ستون‌های Ignore شده", result.TotalIgnored.ToString(), CellStatus.None)
                .AddIndicator("ستون‌های مفصلی", result.TotalArticulated.ToString(), CellStatus.None)
                .AddIndicator("مدت زمان", $"{result.DurationMinutes:F2} دقیقه", CellStatus.None);

            // The B/C limit is formatted with F2 inside the formula text, so a limit of 1 reads as
            // ≤ 1.00. The push combination name is concatenated directly into the note, and a null
            // name leaves empty quotes.
            builder.Section("مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph(
                    "مطابق بند ۲۱-۶-۲ ACI 318 و بند ۹-۲۰-۴ مبحث نهم، در قاب‌های خمشی ویژه، مجموع لنگرهای مقاوم " +
                    "ستون‌ها در یک اتصال باید حداقل ۱٫۲ برابر مجموع لنگرهای مقاوم تیرها باشد:")
                .Formula("ΣMnc ≥ 1.2 × ΣMnb",
                         "مجموع لنگرهای ستون‌ها ≥ ۱٫۲ × مجموع لنگرهای تیرها")
                .Formula("BC Ratio = ΣMnb / ΣMnc ≤ " + settings.BCRatioLimit.ToString("F2"),
                         "نسبت طراحی — اگر کمتر از این حد باشد، اتصال قبول است")
                .Reference("منبع: ACI 318-19 بند ۲۱-۶-۲ و مبحث نهم بند ۹-۲۰-۴")
                .Note("این کنترل با استفاده از تحلیل Pushover (بار افزاینده) و ترکیب بار «" +
                      settings.PushLoadComboName + "» انجام شده است.",
                      NoteType.Info, "نکته")
                .EndSection();

            // The three headers match three width ratios and three cells per row. Concrete
            // strength is printed to one decimal with MPa appended, so 30 becomes 30.0 MPa.
            builder.Section("پارامترهای ورودی", level: 1)
                .Table("پارامترهای کنترل SCWB", t => t
                    .Headers("پارامتر", "مقدار", "توضیحات")
                    .ColumnWidthRatios(3, 2, 5)
                    .Row("حد B/C Ratio", settings.BCRatioLimit.ToString("F2"),
                         "حد بالای نسبت B/C برای قبول اتصال")
                    .Row("ترکیب بار PUSH", settings.PushLoadComboName,
                         "ترکیب تحلیل بار افزاینده")
                    .Row("مقاومت بتن (f'c)", settings.ConcreteStrength.ToString("F1") + " MPa", "—")
                    .Row("حداکثر تکرار", settings.MaxIterations.ToString(),
                         "تعداد دور ارتقای خودکار ستون‌ها"))
                .EndSection();

            // When the list is null or empty the whole section is skipped, so no empty heading or
            // table is written.
            if (result.UpgradedColumns != null && result.UpgradedColumns.Count > 0)
            {
                builder.Section("ستون‌های ارتقا یافته", level: 1)
                    .Paragraph("جدول زیر ستون‌هایی را نشان می‌دهد که در طی فرآیند ارتقا، " +
                               "سکشن آن‌ها تغییر کرده است.")
                    .Table("ستون‌های ارتقا یافته", t =>
                    {
                        // The eight headers pair with eight width ratios and the eight values
                        // passed per row below.
                        t.Headers("ردیف", "ستون", "طبقه", "سکشن قدیم", "سکشن جدید",
                                   "B/C Major", "B/C Minor", "تکرار")
                         .ColumnWidthRatios(1, 2, 2, 3, 3, 2, 2, 1);

                        int i = 1;
                        foreach (var col in result.UpgradedColumns)
                        {
                            // The column cell falls back from Label to UniqueName and then to a
                            // dash. B/C ratios print to three decimals, so 0.8567 shows as 0.857.
                            t.Row(i++.ToString(),
                                  col.Label ?? col.UniqueName ?? "—",
                                  col.Story ?? "—",
                                  col.OldSection ?? "—",
                                  col.NewSection ?? "—",
                                  col.BCMajorRatio.ToString("F3"),
                                  col.BCMinorRatio.ToString("F3"),
                                  col.Iteration.ToString());
                        }
                    })
                    .EndSection();
            }

            // This follows the same pattern as the upgraded table with four columns, but the
            // column cell uses UniqueName alone before falling back to a dash.
            if (result.IgnoredColumns != null && result.IgnoredColumns.Count > 0)
            {
                builder.Section("ستون‌های نادیده‌گرفته‌شده", level: 1)
                    .Paragraph("ستون‌های زیر در فرآیند کنترل نادیده گرفته شدند:")
                    .Table("ستون‌های Ignore شده", t =>
                    {
                        t.Headers("ردیف", "ستون", "طبقه", "دلیل")
                         .ColumnWidthRatios(1, 2, 2, 5);

                        int i = 1;
                        foreach (var col in result.IgnoredColumns)
                        {
                            t.Row(i++.ToString(),
                                  col.UniqueName ?? "—",
                                  col.Story ?? "—",
                                  col.Reason ?? "—");
                        }
                    })
                    .EndSection();
            }

            // The section is opened unchained so that either branch can add its content before the
            // shared EndSection.
            builder.Section("نتیجه‌گیری", level: 1);
            if (criticalCount == 0)
            {
                builder.Note("کنترل ستون قوی - تیر ضعیف با موفقیت انجام شد. سازه از این نظر مورد تایید است.",
                             NoteType.Success);
            }
            else
            {
                builder.Paragraph(
                    $"تعداد {criticalCount} اتصال همچنان نیاز به اصلاح دارد. " +
                    "توصیه می‌شود سکشن این ستون‌ها به‌صورت دستی بازنگری شود.")
                    .Note("بازبینی دستی توسط مهندس محاسب لازم است.", NoteType.Warning);
            }
            builder.EndSection();

            return builder.Build();
        }
    }
}
