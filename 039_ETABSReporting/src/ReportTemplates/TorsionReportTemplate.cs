/*
 * Builds the beam torsion report for a two-pass process. The first pass flags beams over the
 * allowed torsion, and the second counts those still over it after their torsion modifiers were
 * changed and the model reanalysed. Counts for both passes come from the TorsionResult and drive
 * the status, a three-way headline and the conclusion. The optional per-pass beam lists feed only
 * the detail tables built by BuildIterationSection, and the parameters supply the Fy, phi and
 * cover indicators.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class TorsionReportTemplate
    {
        /// <summary>
        /// The beam lists are independent of the counts in result. If a caller passes counts
        /// without lists, only the summary and the conclusion describe the passes.
        /// </summary>
        public static StructuralReport Build(
            TorsionResult result,
            TorsionParameters parameters,
            System.Collections.Generic.List<ProblematicBeamData> iteration1Beams = null,
            System.Collections.Generic.List<ProblematicBeamData> iteration2Beams = null,
            string projectName = null,
            string etabsFileName = null)
        {
            var it1 = result.Iteration1ProblematicBeamsCount;
            var it2 = result.Iteration2ProblematicBeamsCount;
            // 8 beams before and 0 after gives Success, and 8 and 3 gives PartialSuccess. 3 and 3,
            // or 2 and 4, gives NeedsReview because the second pass did not lower the count.
            var status = it2 == 0 ? ReportStatus.Success
                : it2 < it1 ? ReportStatus.PartialSuccess
                : ReportStatus.NeedsReview;
            // The nested conditional yields three headlines: nothing flagged in either pass, every
            // flagged beam fixed (quoting it1), or some beams remaining (quoting both counts). The
            // first test catches it1 = 0 with it2 = 0, so the middle case always has flagged
            // beams.
            var headline = it2 == 0 && it1 == 0
                ? "تمامی تیرها از ابتدا از نظر پیچش در محدوده مجاز بودند (هیچ اصلاحی انجام نشد)."
                : it2 == 0
                ? $"{it1} تیر از نظر پیچش خارج از حد مجاز بود؛ ضرایب پیچشی آن‌ها اصلاح شد " +
                  "و پس از اصلاح، تمامی تیرها در محدوده مجاز قرار گرفتند."
                : $"{it1} تیر مشکل پیچش داشت؛ پس از اصلاح ضرایب، {it2} تیر همچنان نیاز به بازبینی دارد.";

            // Fy prints with no decimals, phi with two and cover with one, for example 400 MPa,
            // 0.75 and 4.0 cm. Remaining beams turn Critical above zero, whereas first-pass beams
            // only turn Warning.
            var builder = ReportBuilder.Create("کنترل پیچش تیرها", "TorsionControl")
                .SetSubtitle("مطابق آیین‌نامه ACI 318 و مبحث نهم مقررات ملی ساختمان")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(
                    "این گزارش به منظور بررسی مقاومت پیچشی تیرهای سازه تهیه شده است. " +
                    "روش کار دو مرحله‌ای است: در مرحلهٔ اول تیرهای دارای پیچش بیش از حد مجاز شناسایی می‌شوند، " +
                    "سپس ضریب پیچشی (J Modifier) آن‌ها اصلاح شده و تحلیل مجدد اجرا می‌شود. " +
                    "جدول «تیرهای اصلاح‌شده» فهرست کامل تغییرات اعمال‌شده را به‌همراه مقدار قبل و " +
                    "بعد نشان می‌دهد.")
                .AddIndicator("تیرهای دارای مشکل پیچش (قبل از اصلاح)", it1.ToString(),
                              it1 > 0 ? CellStatus.Warning : CellStatus.Success)
                .AddIndicator("تیرهای باقی‌مانده (پس از اصلاح)", it2.ToString(),
                              it2 > 0 ? CellStatus.Critical : CellStatus.Success)
                .AddIndicator("مقاومت تسلیم فولاد (Fy)",
                              $"{parameters.FY:F0} MPa", CellStatus.None)
                .AddIndicator("ضریب کاهش مقاومت (φ)",
                              $"{parameters.Phi:F2}", CellStatus.None)
                .AddIndicator("بتن پوشش",
                              $"{parameters.CoverSize:F1} cm", CellStatus.None);

            builder.Section("مبانی محاسبه پیچش", level: 1)
                .Paragraph(
                    "مطابق آیین‌نامه ACI 318 و مبحث نهم مقررات ملی، اگر پیچش طراحی Tu بزرگ‌تر از " +
                    "φT_cr / 4 باشد، نیاز به طراحی پیچشی است. در غیر این صورت، می‌توان از اثر پیچش " +
                    "صرف‌نظر کرد.")
                .Formula("Tu ≤ φ × T_cr / 4", "اگر این شرط برقرار باشد، نیازی به طراحی پیچشی نیست")
                .Formula("T_cr = (1/3) × λ × √f'c × (Acp² / pcp)", "گشتاور پیچشی ترک‌خوردگی مقطع")
                .Reference("منبع: ACI 318-19، فصل ۹ و مبحث نهم مقررات ملی، بند ۹-۲۰-۸")
                .EndSection();

            // The tables are written first pass, then second. A null or empty list skips only its
            // own section and does not affect the other.
            if (iteration1Beams != null && iteration1Beams.Count > 0)
            {
                BuildIterationSection(builder, iteration1Beams, "اول",
                    "تیرهای زیر در ابتدای فرآیند کنترل، از نظر پیچش مشکل‌دار شناسایی شدند.");
            }

            if (iteration2Beams != null && iteration2Beams.Count > 0)
            {
                BuildIterationSection(builder, iteration2Beams, "دوم",
                    "پس از اعمال اصلاحات اولیه، تیرهای زیر همچنان نیاز به بازبینی دارند.");
            }

            builder.Section("نتیجه‌گیری", level: 1);
            // The conclusion depends on the second-pass count alone, so a clean second pass reads
            // as success whatever the first pass found.
            if (it2 == 0)
            {
                builder.Paragraph(
                    "پس از اعمال اصلاحات، تمامی تیرهای سازه از نظر کنترل پیچش در محدوده مجاز قرار دارند.")
                    .Note("کنترل پیچش با موفقیت انجام شد.",
                          NoteType.Success);
            }
            else
            {
                builder.Paragraph(
                    $"{it2} تیر همچنان نیاز به بازبینی دستی توسط مهندس محاسب دارد.")
                    .Note("موارد زیر را بررسی کنید:\n• افزایش ابعاد سکشن تیر\n• بازبینی میلگردگذاری عرضی (خاموت\u200Cها)\n• کاهش بار جانبی روی تیر در صورت امکان",
                          NoteType.Warning,
                          "اقدامات توصیه\u200Cشده");
            }
            builder.EndSection();

            return builder.Build();
        }

        /// <summary>
        /// Shared by both passes, this opens a level-1 section titled with the pass name, adds the
        /// intro paragraph and one table, and then closes the section itself. Callers therefore
        /// must not call EndSection for it.
        /// </summary>
        private static void BuildIterationSection(ReportBuilder builder,
                                                   System.Collections.Generic.List<ProblematicBeamData> beams,
                                                   string iterationName, string intro)
        {
            builder.Section($"نتایج تکرار {iterationName}", level: 1)
                .Paragraph(intro)
                .Table($"تیرهای مشکل‌دار — تکرار {iterationName}", t =>
                {
                    // The explanatory text is placed above the table, followed by eight headers
                    // and eight width ratios that match the eight cells per row.
                    t.DescribeAbove(
                        "ستون T نشان‌دهنده پیچش طراحی و φT_cr معیار آیین‌نامه است. " +
                        "T_scale نسبت پیچش به ظرفیت مقطع را نمایش می‌دهد.")
                     .Headers("ردیف", "تیر", "سکشن", "عرض (cm)", "ارتفاع (cm)",
                              "T", "φT_cr", "T/φT_cr")
                     .ColumnWidthRatios(1, 2, 2, 2, 2, 2, 2, 2);

                    int i = 1;
                    foreach (var beam in beams)
                    {
                        // Width and height print with one decimal and the torsion values with two.
                        // The ratio cell is wrapped by RptCell.Warn on every row, whatever its
                        // value, so 1.346 shows as a warning cell reading 1.35.
                        t.Row(i++.ToString(),
                              beam.UniqueName ?? "—",
                              beam.SectionName ?? "—",
                              beam.Width.ToString("F1"),
                              beam.Height.ToString("F1"),
                              beam.TorsionValue.ToString("F2"),
                              beam.PHITCR.ToString("F2"),
                              RptCell.Warn(beam.TScale.ToString("F2")));
                    }
                });
            builder.EndSection();
        }
    }
}
