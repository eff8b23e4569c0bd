/*
 * Builds the report for the 25% moment frame check from a Wall25CheckResponse and Wall25Settings.
 * A three-level status (Fail, Warning, Pass) and a claim sentence are computed from Success and
 * the two upgrade lists. The builder then receives the header, seven indicators and a fixed
 * standards section with a table of settings limits. Up to three tables follow for upgraded
 * columns, upgraded beams and ignored beam labels, and a conclusion closes the report. Each of
 * these tables is added only when its list is non-null and non-empty, and section numbers stay
 * fixed, so a report can go from section 1 straight to section 5.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    /// <summary>
    /// تمپلیت گزارش کنترل ۲۵٪ قاب خمشی.
    /// بناشده روی ReportBuilder — سازگار با StructuralReport خروجی.
    /// </summary>
    public static class Wall25ReportTemplate
    {
        /// <summary>
        /// گزارش کنترل ۲۵٪ قاب خمشی — فارسی، ساختار ثابت برای هر پروژه.
        /// </summary>
        public static StructuralReport Build(
            Wall25CheckResponse response,
            Wall25Settings settings,
            string projectName = null,
            string etabsFileName = null)
        {
            // ── خلاصه ادعا ──
            ReportStatus status = !response.Success
                ? ReportStatus.Fail
                : (response.ColumnUpgrades?.Count > 0 || response.BeamUpgrades?.Count > 0)
                    ? ReportStatus.Warning
                    : ReportStatus.Pass;

            // The status above is Fail for a failed run, otherwise Warning when either list holds
            // an upgrade and Pass when neither does; a null list makes ?.Count > 0 false rather
            // than throwing, so null and empty both count as no upgrades. The sum treats a null
            // list as zero, so 3 column upgrades and a null beam list give 3.
            int totalUpgrades = (response.ColumnUpgrades?.Count ?? 0)
                              + (response.BeamUpgrades?.Count ?? 0);

            // The claim is shared by the summary headline and the conclusion paragraph; on success
            // it quotes totalUpgrades, so 3 columns plus 2 beams reads "تعداد 5 عضو ...".
            string claim = !response.Success
                ? "خطا در اجرای کنترل ۲۵٪ قاب — " + response.Message
                : totalUpgrades > 0
                    ? "تعداد " + totalUpgrades + " عضو (ستون و تیر) قاب جهت برآورده‌سازی الزام ۲۵٪ بار جانبی ارتقاء یافت."
                    : "قاب خمشی به‌تنهایی قادر به تحمل ۲۵٪ بار جانبی است — سیستم دوگانه برقرار.";

            // The two upgrade indicators are flagged Warning when their count is above zero and
            // None otherwise, in line with the Warning status. In section 1, the criteria table
            // multiplies RebarPercentageLimit by 100 and shows two decimals, so 0.025 reads "2.50
            // ٪". TorsionReinforcingLimit is shown as stored, and all of its rows come from
            // settings rather than from the run.
            var b = ReportBuilder.Create(
                    controlName: "کنترل ۲۵٪ قاب خمشی",
                    controlNameEnglish: "Wall25Check"
                )
                .SetSubtitle("کنترل سیستم دوگانه — قاب خمشی قادر به تحمل حداقل ۲۵٪ بار جانبی")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(claim, status)
                .SummaryParagraph(
                    "در سیستم‌های دوگانه (قاب خمشی + دیوار برشی)، قاب خمشی باید مستقل از "
                    + "دیوارها، قادر به تحمل حداقل ۲۵٪ بار جانبی زلزله باشد. این کنترل با "
                    + "تحلیل مدل بدون حضور دیوارها انجام می‌شود و در صورت ناکفایت بودن "
                    + "مقاطع، اعضاء قاب به‌صورت خودکار ارتقاء می‌یابند.")
                .AddIndicator("کل تکرارها", response.TotalIterations.ToString())
                .AddIndicator("ستون‌های قاب", response.WallColumnsCount.ToString())
                .AddIndicator("تیرهای قاب", response.WallBeamsCount.ToString())
                .AddIndicator("تیرهای نادیده‌گرفته‌شده", response.IgnoredBeamsCount.ToString())
                .AddIndicator("ستون‌های ارتقاءیافته",
                              (response.ColumnUpgrades?.Count ?? 0).ToString(),
                              ((response.ColumnUpgrades?.Count ?? 0) > 0) ? CellStatus.Warning : CellStatus.None)
                .AddIndicator("تیرهای ارتقاءیافته",
                              (response.BeamUpgrades?.Count ?? 0).ToString(),
                              ((response.BeamUpgrades?.Count ?? 0) > 0) ? CellStatus.Warning : CellStatus.None);

            // ── فصل: مبانی آیین‌نامه‌ای ──
            b.Section("۱. مبانی آیین‌نامه‌ای", level: 1)
             .Paragraph(
                "بر اساس بند ۳-۳-۱-۴ آیین‌نامه ۲۸۰۰ ویرایش ۴، در سیستم دوگانه، قاب خمشی "
                + "باید بتواند مستقل از دیوارهای برشی، حداقل ۲۵٪ نیروی برشی پایه را تحمل کند. "
                + "این الزام تضمین می‌کند که در صورت تخریب جزئی دیوارها، قاب به‌عنوان خط "
                + "دفاعی دوم عمل کند.")
             .Formula("V_frame ≥ 0.25 × V_total", description: null)
             .Paragraph("معیارهای پذیرش در این کنترل عبارتند از:")
             .Table("جدول ۱: معیارهای پذیرش مقاطع قاب", t => t
                .Headers("معیار", "حد مجاز")
                .Row("درصد آرماتور تیر",               (settings.RebarPercentageLimit * 100).ToString("F2") + " ٪")
                .Row("نسبت آرماتور پیچشی",             settings.TorsionReinforcingLimit.ToString("F2"))
                .Row("حداکثر تکرار",                   settings.MaxIterations.ToString())
                .Row("نادیده‌گیری خودکار L-Beam",      settings.AutoIgnoreLBeams ? "بله" : "خیر")
                .DescribeAbove(
                    "جدول ۱ پارامترهای ورودی این کنترل را نمایش می‌دهد."))
             .Reference(
                "منبع: آیین‌نامه ۲۸۰۰ ویرایش ۴، بند ۳-۳-۱-۴.")
             .EndSection();

            // ── فصل: ستون‌های ارتقاءیافته ──
            if (response.ColumnUpgrades != null && response.ColumnUpgrades.Count > 0)
            {
                // Columns are listed in the order of ColumnUpgrades, numbered from 1.
                b.Section("۲. ستون‌های ارتقاءیافته قاب", level: 1)
                 .Paragraph(
                    "جزئیات ستون‌هایی که به‌دلیل ناکفایت بودن نسبت PMM ارتقاء یافتند در "
                    + "جدول ۲ ارائه شده است.")
                 .Table("جدول ۲: ستون‌های قاب — ارتقاء مقاطع", t =>
                 {
                     // Eight headers; each row below must supply eight values in the same order.
                     t.Headers("ردیف", "ستون", "Label", "طبقه", "مقطع قدیم", "مقطع جدید", "PMM", "تکرار");
                     int i = 1;
                     foreach (var c in response.ColumnUpgrades)
                     {
                         // A null text field becomes an empty cell, PMMRatio uses three decimals
                         // so 1.0472 shows "1.047", and Iteration is printed as an integer.
                         t.Row(
                             i.ToString(),
                             c.UniqueName ?? "",
                             c.Label ?? "",
                             c.Story ?? "",
                             c.OldSection ?? "",
                             c.NewSection ?? "",
                             c.PMMRatio.ToString("F3"),
                             c.Iteration.ToString());
                         i++;
                     }
                     t.DescribeBelow(
                          "جدول ۲ ارتقاء مقاطع ستون‌ها برای حصول الزام ۲۵٪ را نمایش می‌دهد.");
                 })
                 .EndSection();
            }

            // ── فصل: تیرهای ارتقاءیافته ──
            if (response.BeamUpgrades != null && response.BeamUpgrades.Count > 0)
            {
                // Beams come only from BeamUpgrades, in list order, and are numbered from 1
                // independently of the column table.
                b.Section("۳. تیرهای ارتقاءیافته قاب", level: 1)
                 .Paragraph(
                    "جزئیات تیرهایی که به‌دلیل تجاوز از حدود درصد آرماتور یا نسبت پیچشی "
                    + "ارتقاء یافتند در جدول ۳ ارائه شده است.")
                 .Table("جدول ۳: تیرهای قاب — ارتقاء مقاطع", t =>
                 {
                     // Ten headers; each row below must supply ten values in the same order.
                     t.Headers(
                         "ردیف", "تیر", "Label", "طبقه", "مقطع قدیم", "مقطع جدید",
                         "ρ (٪)", "نسبت پیچش", "نادیده‌گرفته", "تکرار");
                     int i = 1;
                     foreach (var r in response.BeamUpgrades)
                     {
                         // RebarPercentage is scaled by 100 like the limit in table 1 but shown
                         // with three decimals, so 0.0184 reads "1.840", while TorsionReinforcing
                         // is printed unscaled and WasIgnored becomes a yes/no word.
                         t.Row(
                             i.ToString(),
                             r.UniqueName ?? "",
                             r.Label ?? "",
                             r.Story ?? "",
                             r.OldSection ?? "",
                             r.NewSection ?? "",
                             (r.RebarPercentage * 100).ToString("F3"),
                             r.TorsionReinforcing.ToString("F3"),
                             r.WasIgnored ? "بله" : "خیر",
                             r.Iteration.ToString());
                         i++;
                     }
                     t.DescribeBelow(
                          "جدول ۳ ارتقاء مقاطع تیرها برای حصول الزام ۲۵٪ را نمایش می‌دهد.");
                 })
                 .EndSection();
            }

            // ── فصل: تیرهای نادیده‌گرفته‌شده ──
            if (response.IgnoredBeamLabels != null && response.IgnoredBeamLabels.Count > 0)
            {
                // This table reads IgnoredBeamLabels, which is a different field from the
                // IgnoredBeamsCount shown among the indicators, so the row count here and that
                // indicator are not tied together by this code.
                b.Section("۴. تیرهای نادیده‌گرفته‌شده", level: 1)
                 .Paragraph(
                    "Labelهای زیر طبق تنظیمات کاربر یا به‌علت بودن L-Beam، از کنترل خارج شدند:")
                 .Table("جدول ۴: تیرهای نادیده‌گرفته‌شده", t =>
                 {
                     t.Headers("ردیف", "Label");
                     int i = 1;
                     foreach (var lbl in response.IgnoredBeamLabels)
                     {
                         // A null label becomes an empty cell rather than being skipped, so it
                         // still takes a row number.
                         t.Row(i.ToString(), lbl ?? "");
                         i++;
                     }
                 })
                 .EndSection();
            }

            // ── فصل: نتیجه‌گیری ──
            b.Section("۵. نتیجه‌گیری", level: 1)
             .Paragraph(claim, false)
             .Note(
                status == ReportStatus.Pass ? NoteType.Success : NoteType.Info,
                !response.Success
                    ? "کنترل ۲۵٪ قاب کامل نشد؛ سیستم دوگانه تأیید نشده است و پس از رفع خطا باید دوباره اجرا شود."
                    : totalUpgrades > 0
                        ? "پس از ارتقاء اعضاء قاب، الزام تحمل ۲۵٪ بار جانبی توسط قاب خمشی "
                          + "مستقل از دیوارها برقرار است."
                        : "سازه از منظر سیستم دوگانه (قاب + دیوار) مطلوب است.")
             .EndSection();

            // The conclusion note above uses Success styling only when status is Pass, with
            // Warning and Fail both shown as Info. Its text is chosen first by Success and then by
            // totalUpgrades, which gives three wordings: rerun after the error, requirement met
            // after the upgrades, or the dual system satisfactory as it stands.
            return b.Build();
        }
    }
}
