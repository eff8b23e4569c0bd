/*
 * Builds a Persian StructuralReport for a column shear check that applies the overstrength factor
 * Ω₀, from a ColumnShearResponse and its settings. The status and headline are computed once from
 * Success and ModifiedBeams and reused in the summary and the conclusion. The results section
 * always exists. It can hold two tables, one for modified member names and one for errors, and
 * each appears only when its list is non-empty. The three sections are opened and closed in
 * sequence before Build produces the report.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class ColumnShearReportTemplate
    {
        /// <summary>
        /// response and settings are read with no null checks. The two name arguments are optional
        /// and forwarded unchanged to the builder.
        /// </summary>
        public static StructuralReport Build(ColumnShearResponse response, ColumnShearSettings settings,
            string projectName = null, string etabsFileName = null)
        {
            // A failed run is Error. A successful run is Warning when at least one member was
            // modified, and Success when the count is zero.
            ReportStatus status = response.Success
                ? (response.ModifiedBeams > 0 ? ReportStatus.Warning : ReportStatus.Success)
                : ReportStatus.Error;
            // The failure headline appends response.Message, and a null message leaves just the
            // prefix.
            string headline = response.Success
                ? (response.ModifiedBeams > 0
                    ? $"تعداد {response.ModifiedBeams} ستون با اعمال ضریب اضافه‌مقاومت Ω₀ بازطراحی شد."
                    : "تمامی ستون‌ها بدون نیاز به اصلاح، الزامات برش قاب خمشی متوسط را برآورده می‌کنند.")
                : "خطا در اجرای کنترل برش ستون‌ها — " + response.Message;

            // Ω₀ is shown with one decimal, so 2.5 prints as 2.5; section 1's text uses the same
            // formatting. The model-change indicator reads BeamsWereModified, independently of the
            // ModifiedBeams count, and is marked Modified or Good accordingly.
            var b = ReportBuilder.Create("کنترل برش ستون‌ها", "ColumnShearControl")
                .SetSubtitle("بر اساس ضریب اضافه‌مقاومت Ω₀ — قاب خمشی متوسط")
                .SetProject(projectName).SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph("در قاب‌های خمشی متوسط بتنی، برای جلوگیری از خرابی برشی پیش از خمشی، نیروی " +
                    "برشی طراحی ستون‌ها با اعمال ضریب اضافه‌مقاومت Ω₀ افزایش می‌یابد. این کنترل، ستون‌هایی را که " +
                    "ظرفیت برشی آن‌ها کفایت نمی‌کند شناسایی و مقطع آن‌ها را اصلاح می‌نماید.")
                .AddIndicator("ضریب اضافه‌مقاومت Ω₀", settings.Omega0.ToString("F1"), CellStatus.None)
                .AddIndicator("کل ستون‌ها", response.TotalBeams.ToString(), CellStatus.None)
                .AddIndicator("ستون‌های اصلاح‌شده", response.ModifiedBeams.ToString(),
                    response.ModifiedBeams > 0 ? CellStatus.Modified : CellStatus.Good)
                .AddIndicator("اعمال Ω₀", response.Omega0Applied ? "بله" : "خیر", CellStatus.None)
                .AddIndicator("مدت زمان", response.DurationMinutes.ToString("F2") + " دقیقه", CellStatus.None)
                .AddIndicator("تغییر در مدل کاربر", response.BeamsWereModified ? "روی نسخهٔ کاری" : "بدون تغییر",
                    response.BeamsWereModified ? CellStatus.Modified : CellStatus.Good);

            // ── Section 1: Design basis ───────────────────────────────────
            b.Section("۱. مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("مطابق ACI 318 و بند ۹-۲۰-۵ مبحث نهم، در قاب‌های خمشی متوسط، نیروی برشی طراحی Vu " +
                    "ستون باید برابر با حداکثر مقدار از دو حالت زیر در نظر گرفته شود:")
                .Formula("Vu = max( Ω₀ × V_seismic ,  V_(Mpr,top + Mpr,bot)/L )", null)
                .Paragraph($"که در آن Ω₀ ضریب اضافه‌مقاومت سیستم باربر جانبی، V_seismic نیروی برشی ناشی از زلزله، و " +
                    $"Mpr لنگر محتمل ستون است. در این کنترل، ضریب Ω₀ = {settings.Omega0.ToString("F1")} اعمال شده است.")
                .Reference("منبع: ACI 318-19 بند 18.4.3 و مبحث نهم مقررات ملی ساختمان، بند ۹-۲۰-۵.")
                .EndSection();

            // ── Section 2: Control results ─────────────────────────────────
            var s2 = b.Section("۲. نتایج کنترل برش", level: 1)
                .Paragraph($"از مجموع {response.TotalBeams} ستون مدل، تعداد {response.ModifiedBeams} ستون با اعمال ضریب Ω₀ نیازمند بازطراحی برشی شدند.");
            // Names are listed in the response's order with 1-based row numbers, and a null name
            // prints as an empty cell. The table is skipped for a null or empty list.
            if (response.ModifiedBeamNames != null && response.ModifiedBeamNames.Count > 0)
            {
                s2.Paragraph("فهرست ستون‌های اصلاح‌شده در جدول ۱ ارائه شده است.")
                  .Table("جدول ۱: ستون‌های اصلاح‌شده پس از اعمال ضریب Ω₀", t =>
                  {
                      t.Headers("ردیف", "نام ستون");
                      int n = 1;
                      foreach (var name in response.ModifiedBeamNames) { t.Row(n.ToString(), name ?? ""); n++; }
                      t.DescribeBelow("جدول ۱ تمامی ستون‌هایی را که نیروی برشی طراحی آن‌ها با اعمال ضریب Ω₀ افزایش یافته نمایش می‌دهد.");
                  });
            }
            else
            {
                s2.Note(NoteType.Success, "هیچ ستونی نیاز به اصلاح برشی نداشت.");
            }
            // This depends only on the Errors list, not on Success, so a successful run with
            // recorded errors still shows the error table. Unlike table 1, it has no description
            // line below it.
            if (response.Errors != null && response.Errors.Count > 0)
            {
                s2.Paragraph("خطاهای رخ‌داده طی فرآیند کنترل در جدول ۲ ثبت شده‌اند.")
                  .Table("جدول ۲: خطاهای فرآیند کنترل", t =>
                  {
                      t.Headers("ردیف", "شرح خطا");
                      int n = 1;
                      foreach (var err in response.Errors) { t.Row(n.ToString(), err ?? ""); n++; }
                  });
            }
            s2.EndSection();

            // ── Section 3: Conclusion ──────────────────────────────────────
            b.Section("۳. نتیجه‌گیری", level: 1)
                .Paragraph(headline)
                .Note(status != ReportStatus.Success ? NoteType.Warning : NoteType.Info,
                       !response.Success
                           ? "به دلیل خطا در اجرای کنترل، کفایت برشی ستون‌ها قابل تأیید نیست."
                           : response.ModifiedBeams > 0
                           ? "پس از اعمال ضریب اضافه‌مقاومت، ظرفیت برشی کلیه ستون‌ها کفایت می‌کند."
                           : "سازه از منظر برش ستون‌ها مطلوب است.")
                .EndSection();

            // The conclusion note above checks failure first and then the modified count. Its
            // Warning type covers both the Error and the Warning status.
            return b.Build();
        }
    }
}
