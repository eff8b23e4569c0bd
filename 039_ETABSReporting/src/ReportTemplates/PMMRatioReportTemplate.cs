/*
 * Builds a Persian StructuralReport for the column PMM interaction-ratio check from a
 * PMMRatioResult and its parameters, plus optional lists of over-limit, size-capped and upgraded
 * columns. The status and headline come from Success and TotalProblematicColumns and feed both the
 * summary and the conclusion. Sections are numbered by a running counter converted to Persian
 * digits. A list that is absent or empty drops its section without leaving a gap in the numbering.
 * The conclusion is always added last, and then Build produces the report.
 */
using System.Collections.Generic;
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class PMMRatioReportTemplate
    {
        // every section number goes through this - int.ToString() renders ASCII digits,
        // not the Persian numerals used in the rest of the report
        private static readonly string[] PersianDigits = { "۰", "۱", "۲", "۳", "۴", "۵", "۶", "۷", "۸", "۹" };
        /// <summary>
        /// Maps each ASCII digit of n to the PersianDigits entry at its offset from '0', taking the
        /// single character of that entry. Example: 12 becomes the Persian one followed by the
        /// Persian two. n must be non-negative, because a minus sign gives a negative index and the
        /// array access throws.
        /// </summary>
        private static string ToPersianNumber(int n)
        {
            var ascii = n.ToString();
            var chars = new char[ascii.Length];
            for (int i = 0; i < ascii.Length; i++) chars[i] = PersianDigits[ascii[i] - '0'][0];
            return new string(chars);
        }

        /// <summary>
        /// Only result and parameters are required. Each list argument may be null or empty, which
        /// simply leaves out its section. For the upgrade list, a null value first falls back to
        /// result.UpgradedColumnsDetail.
        /// </summary>
        public static StructuralReport Build(PMMRatioResult result, PMMRatioParameters parameters,
            List<CSVRowData> problematicColumns = null, string projectName = null, string etabsFileName = null,
            List<CSVRowData> cappedLockedColumns = null, List<UpgradedColumnInfo> upgradedColumns = null)
        {
            // without an explicit list, fall back to the upgrade details the run recorded itself
            if (upgradedColumns == null)
                upgradedColumns = result.UpgradedColumnsDetail;

            // A failed run is Error. Otherwise the status is Warning when any column exceeded the
            // limit, even if all of them were upgraded, and Success when there were none.
            ReportStatus status = result.Success
                ? (result.TotalProblematicColumns > 0 ? ReportStatus.Warning : ReportStatus.Success)
                : ReportStatus.Error;
            // The limit is shown with two decimals, so 0.95 prints as 0.95 and 1 as 1.00. A failed
            // run's headline appends result.Message.
            string headline = result.Success
                ? (result.TotalProblematicColumns > 0
                    ? $"تعداد {result.TotalProblematicColumns} ستون دارای PMM > {parameters.PMMRatioLimit.ToString("F2")} بود؛ {result.TotalUpgradedColumns} ستون ارتقاء یافت."
                    : "نسبت PMM تمامی ستون‌ها در محدودهٔ مجاز قرار دارد.")
                : "خطا در اجرای کنترل نسبت PMM — " + result.Message;

            // Only the problematic-columns indicator carries a status: Modified when the count is
            // non-zero and Good at zero.
            var b = ReportBuilder.Create("کنترل نسبت PMM ستون‌ها", "PMMRatioControl")
                .SetSubtitle("کنترل ظرفیت دومحوری ستون‌ها — ACI 318 و مبحث نهم")
                .SetProject(projectName).SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph("نسبت PMM معیاری از نسبت ظرفیت طراحی به ظرفیت ستون تحت اثر همزمان نیروی محوری و لنگرهای دومحوری است. " +
                    "ستون‌هایی که نسبت PMM آنها از حد مجاز تجاوز کند، نیازمند ارتقاء مقطع یا تقویت آرماتور هستند.")
                .AddIndicator("حد مجاز PMM", parameters.PMMRatioLimit.ToString("F2"), CellStatus.None)
                .AddIndicator("کل تکرارها", result.TotalIterations.ToString(), CellStatus.None)
                .AddIndicator("حداکثر تکرار", parameters.MaxIterations.ToString(), CellStatus.None)
                .AddIndicator("ستون‌های متجاوز", result.TotalProblematicColumns.ToString(),
                    result.TotalProblematicColumns > 0 ? CellStatus.Modified : CellStatus.Good)
                .AddIndicator("ستون‌های ارتقاءیافته", result.TotalUpgradedColumns.ToString(), CellStatus.None);

            // ── Section 1: Design basis ───────────────────────────────────
            int __pmmSec = 1;
            // __pmmSec starts at 1 and is post-incremented by every heading. Each section takes
            // the current number and leaves the next one for whichever section follows.
            b.Section(ToPersianNumber(__pmmSec++) + ". مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("نسبت PMM (P-M-M Interaction Ratio) معیار اندرکنش نیروی محوری P و لنگرهای خمشی دومحوری M_x و M_y در ستون است. " +
                    "مطابق ACI 318 و مبحث نهم، این نسبت نباید از مقدار مجاز تجاوز کند:")
                .Formula("PMM Ratio = D / C ≤ " + parameters.PMMRatioLimit.ToString("F2"), null)
                .Paragraph("که در آن D ترکیب اندرکنش طراحی و C ظرفیت اندرکنش مقطع است. در صورت تجاوز، مقطع ستون در حداکثر " +
                    parameters.MaxIterations + " تکرار، به‌صورت خودکار ارتقاء داده می‌شود.")
                .Reference("منبع: ACI 318-19 بند 10 و مبحث نهم مقررات ملی ساختمان، بند ۹-۱۵.")
                .EndSection();

            // ── Section 2: Problematic columns ───────────────────────────────
            if (problematicColumns != null && problematicColumns.Count > 0)
            {
                // Rows keep the caller's list order. The heading repeats the limit with two
                // decimals, and PMM values are printed with three.
                b.Section(ToPersianNumber(__pmmSec++) + ". ستون‌های دارای PMM > " + parameters.PMMRatioLimit.ToString("F2"), level: 1)
                    .Paragraph("فهرست ستون‌های متجاوز در جدول ۱ ارائه شده است.")
                    .Table("جدول ۱: ستون‌های متجاوز از حد مجاز PMM", t =>
                    {
                        t.Headers("ردیف", "ستون", "Label", "طبقه", "مقطع طراحی", "ایستگاه", "PMM");
                        int n = 1;
                        foreach (var r in problematicColumns)
                        {
                            t.Row(n.ToString(), r.UniqueName ?? "", r.Label ?? "", r.Story ?? "",
                                  r.DesignSect ?? "", r.Station ?? "", r.PMMRatio.ToString("F3"));
                            n++;
                        }
                        t.DescribeBelow("جدول ۱ ستون‌هایی را که نسبت PMM آن‌ها از حد مجاز تجاوز کرده نمایش می‌دهد.");
                    })
                    .EndSection();
            }

            // ── Section 3: Upgraded columns ───────────────────────────────
            if (upgradedColumns != null && upgradedColumns.Count > 0)
            {
                // Numbering example: with no problematic list but with upgrades present, this
                // section is numbered 2 rather than 3. Rows keep the list's order, and null text
                // prints as empty.
                b.Section(ToPersianNumber(__pmmSec++) + ". ستون‌های اصلاح‌شده", level: 1)
                    .Paragraph("در جدول ۲، مقطعِ ستون‌هایی که به‌صورت خودکار ارتقاء داده شدند به‌همراه مقطعِ قبل و بعد از اصلاح آورده شده است تا امکانِ کنترلِ مجدد و ردیابیِ تغییرات فراهم باشد. " +
                        "ستون‌هایی با علتِ «زیرین» به‌دلیلِ هماهنگیِ سلسله‌مراتبی (Hierarchy) با ستونِ بالادستِ خود ارتقا یافته‌اند، نه به‌این‌دلیل که خودشان مستقیماً از حد مجاز PMM تجاوز کرده باشند.")
                    .Table("جدول ۲: ستون‌های اصلاح‌شده (ارتقاءیافته)", t =>
                    {
                        t.Headers("ردیف", "ستون", "Label", "طبقه", "مقطع قبل", "مقطع بعد", "علت اصلاح", "تکرار");
                        int n = 1;
                        foreach (var u in upgradedColumns)
                        {
                            t.Row(n.ToString(), u.UniqueName ?? "", u.Label ?? "", u.Story ?? "", u.OldSection ?? "", u.NewSection ?? "", u.Reason ?? "", u.Iteration.ToString());
                            n++;
                        }
                        t.DescribeBelow("جدول ۲ فهرستِ کاملِ ستون‌هایی را که در طیِ فرآیندِ بهینه‌سازی اصلاح شده‌اند نشان می‌دهد؛ این فهرست برای بازبینیِ مهندسی و مستندسازیِ تغییراتِ اعمال‌شده در مدل کاربرد دارد.");
                    })
                    .EndSection();
            }

            // ── Section 4: Columns blocked by the size ceiling ─────────────
            if (cappedLockedColumns != null && cappedLockedColumns.Count > 0)
            {
                // When all three optional lists are present this section is number 4 and the
                // conclusion is 5. With none of them, the conclusion follows section 1 as number
                // 2.
                b.Section(ToPersianNumber(__pmmSec++) + ". ستون‌های محدودشده با سقفِ ابعادی", level: 1)
                    .Paragraph("ستون‌های زیر به‌دلیلِ سقفِ ابعادیِ تعیین‌شده قابلِ ارتقای بیشتر نبودند و نسبت PMM آن‌ها همچنان از حد مجاز بیشتر است. " +
                        "برای این ستون‌ها باید سقفِ ابعادی بازنگری شود، یا راهکارِ دیگری (مانندِ افزودنِ دیوار برشی، تغییرِ سیستمِ باربر یا افزایشِ 'fc) در نظر گرفته شود.")
                    .Table("جدول: ستون‌های محدودشده با سقفِ ابعادی (PMM همچنان بیش از حد)", t =>
                    {
                        t.Headers("ردیف", "ستون", "Label", "طبقه", "مقطع طراحی", "PMM");
                        int n = 1;
                        foreach (var s in cappedLockedColumns)
                        {
                            t.Row(n.ToString(), s.UniqueName ?? "", s.Label ?? "", s.Story ?? "",
                                  s.DesignSect ?? "", s.PMMRatio.ToString("F3"));
                            n++;
                        }
                        t.DescribeBelow("این ستون‌ها با قیدِ ابعادیِ واردشده قابلِ اصلاحِ خودکار نیستند و نیازمندِ تصمیمِ مهندسی‌اند.");
                    })
                    .EndSection();
            }

            // ── Conclusion ──────────────────────────────────────
            ReportBuilder tf = b.Section(ToPersianNumber(__pmmSec++) + ". نتیجه‌گیری", level: 1)
                .Paragraph(headline)
                .Note(status != ReportStatus.Success || (cappedLockedColumns != null && cappedLockedColumns.Count > 0) ? NoteType.Warning : NoteType.Info,
                       !result.Success
                           ? "کنترل نسبت PMM با خطا متوقف شد و نتایج آن قابل استناد نیست."
                           : (cappedLockedColumns != null && cappedLockedColumns.Count > 0)
                           ? "برخی ستون‌ها به‌دلیل سقف ابعادی همچنان از حد مجاز PMM تجاوز می‌کنند و نیازمند تصمیم مهندسی‌اند."
                           : result.TotalUpgradedColumns > 0
                           ? "پس از ارتقاء مقاطع، نسبت PMM تمامی ستون‌ها به محدودهٔ مجاز رسیده است."
                           : result.TotalProblematicColumns > 0
                           ? "ستون‌های متجاوز از حد مجاز PMM ارتقاء نیافتند و نیازمند بازنگری مهندسی‌اند."
                           : "سازه از منظر کنترل PMM ستون‌ها مطلوب است.");
            // The conclusion note is Warning for any status other than Success, and also whenever
            // capped columns exist, so a successful run with capped columns still warns. Its text
            // checks failure first, then capped columns, then upgrades, then columns still over
            // the limit, and finally the all-clear.
            tf.EndSection();
            // Build runs only after the conclusion section is closed on the line above.
            return b.Build();
        }
    }
}
