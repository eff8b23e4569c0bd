/*
 * Produces the two reports of the 50% shear wall check: BuildPhase1 summarises the wall cracking
 * state chosen in the first phase, and BuildPhase2 reports the per-wall demand to capacity ratios
 * and design errors. Both methods follow the same order. They derive a status and a claim sentence
 * from the response, build the header and indicators, and add a fixed standards section. Tables
 * follow only when their lists are non-empty, and a conclusion repeats the claim. Response and
 * settings are dereferenced without null checks, so both must be supplied.
 */
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    /// <summary>
    /// تمپلیت گزارش کنترل ۵۰٪ دیوار برشی (فاز اول و دوم).
    /// </summary>
    public static class ShearWall50ReportTemplate
    {
        /// <summary>
        /// گزارش فاز اول — ذخیرهٔ وضعیت ترک‌خوردگی دیوارها.
        /// </summary>
        public static StructuralReport BuildPhase1(
            ShearWall50Phase1Response response,
            ShearWall50Settings settings,
            string projectName = null,
            string etabsFileName = null)
        {
            // Phase 1 is Pass whenever the run succeeded, whether the walls were treated as
            // cracked or not.
            var status = response.Success ? ReportStatus.Pass : ReportStatus.Fail;
            // On success the wording depends on IsWallCracked and ends with WallColumnsCount, so a
            // count of 24 yields "... تعداد 24 ستون دیوار."
            string claim = !response.Success
                ? "خطا در فاز اول — " + response.Message
                : (response.IsWallCracked ? "حالت ترک‌خوردگی دیوارها در نظر گرفته شد — تعداد " : "حالت دیوارهای ترک‌نخورده در نظر گرفته شد — تعداد ")
                  + response.WallColumnsCount + " ستون دیوار.";

            // The crack calculation indicator reads settings.CalculateCrack, while the
            // cracked-wall indicator reads response.IsWallCracked, so the two yes/no values come
            // from different sources and are shown side by side.
            var b = ReportBuilder.Create(
                    controlName: "کنترل ۵۰٪ دیوار برشی — فاز ۱",
                    controlNameEnglish: "ShearWall50_Phase1"
                )
                .SetSubtitle("ذخیره وضعیت ترک‌خوردگی دیوارها")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(claim, status)
                .SummaryParagraph(
                    "در فاز اول کنترل دیوار برشی، وضعیت ترک‌خوردگی دیوارها (Cracked/Uncracked) "
                    + "مشخص شده و ضریب ترک‌خوردگی متناسب اعمال می‌گردد. این مرحله مقدمه‌ای برای "
                    + "فاز دوم (محاسبه نسبت D/C) است.")
                .AddIndicator("محاسبه ترک‌خوردگی", settings.CalculateCrack ? "بله" : "خیر")
                .AddIndicator("دیوار ترک‌خورده", response.IsWallCracked ? "بله" : "خیر")
                .AddIndicator("ستون‌های دیوار", response.WallColumnsCount.ToString());

            // This standards section is fixed text and is added even when the run failed.
            b.Section("۱. مبانی", level: 1)
             .Paragraph(
                "ضریب ترک‌خوردگی دیوارهای برشی بتنی متناسب با وضعیت ترک‌خوردگی، در سختی "
                + "خمشی I و سختی برشی Ag اعمال می‌شود. در حالت ترک‌خورده، ضرایب کوچک‌تری "
                + "برای I و Ag اعمال می‌گردد که توزیع نیروهای جانبی بین قاب و دیوار را تحت "
                + "تأثیر قرار می‌دهد.")
             .Reference(
                "منبع: ACI 318 جدول 6.6.3.1.1(a) و آیین‌نامه ۲۸۰۰ ویرایش ۴.")
             .EndSection();

            // The result section has no table; it restates the claim and adds a fixed
            // informational note.
            b.Section("۲. نتیجه فاز اول", level: 1)
             .Paragraph(claim, false)
             .Note(NoteType.Info,
                "فایل دیتابیس وضعیت دیوارها در مسیر مدل ذخیره شده و در فاز دوم استفاده می‌شود.")
             .EndSection();

            return b.Build();
        }

        /// <summary>
        /// گزارش فاز دوم — محاسبه نسبت D/C دیوارها.
        /// </summary>
        public static StructuralReport BuildPhase2(
            ShearWall50Phase2Response response,
            ShearWall50Settings settings,
            string projectName = null,
            string etabsFileName = null)
        {
            // Phase 2 is Pass only when the run succeeded and AllWallsOK is true; every other
            // combination is Fail, independent of how many result rows exist.
            ReportStatus status = !response.Success ? ReportStatus.Fail
                                : response.AllWallsOK ? ReportStatus.Pass : ReportStatus.Fail;

            // The limit in the success claim is Wall50Percent with two decimals, so 0.5 reads
            // "0.50".
            string claim = !response.Success
                ? "خطا در اجرای فاز دوم — " + response.Message
                : response.AllWallsOK
                    ? "تمامی دیوارهای برشی الزام D/C ≤ " + settings.Wall50Percent.ToString("F2") + " را برآورده می‌کنند."
                    : "برخی دیوارهای برشی الزام ۵۰٪ ظرفیت برشی را برآورده نمی‌کنند.";

            // The totals come from DCRatioResults, not from AllWallsOK: with 12 entries of which 2
            // have IsOK false, total is 12 and failed is 2, while a null list gives 0 and 0 and
            // skips the loop.
            int total = response.DCRatioResults?.Count ?? 0;
            int failed = 0;
            if (response.DCRatioResults != null)
                foreach (var d in response.DCRatioResults) if (!d.IsOK) failed++;

            // Only the failed-walls indicator carries a status, Fail when failed is above zero and
            // OK otherwise; WallShearCapacity is labelled MPa and printed as stored, with two
            // decimals.
            var b = ReportBuilder.Create(
                    controlName: "کنترل ۵۰٪ دیوار برشی — فاز ۲",
                    controlNameEnglish: "ShearWall50_Phase2"
                )
                .SetSubtitle("کنترل نسبت D/C دیوارهای برشی")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(claim, status)
                .SummaryParagraph(
                    "در سیستم دوگانه، دیوارهای برشی باید توانایی تحمل حداقل ۵۰٪ نیروی برشی پایه را داشته باشند. "
                    + "این کنترل با محاسبه نسبت D/C برای هر دیوار انجام می‌شود.")
                .AddIndicator("کل دیوارها", total.ToString())
                .AddIndicator("دیوارهای ناکفایت", failed.ToString(),
                             failed > 0 ? CellStatus.Fail : CellStatus.OK)
                .AddIndicator("حد مجاز D/C", settings.Wall50Percent.ToString("F2"))
                .AddIndicator("ظرفیت برشی دیوار (MPa)", settings.WallShearCapacity.ToString("F2"));

            // The displayed formula embeds the same Wall50Percent text as the claim, so both show
            // the same limit.
            b.Section("۱. مبانی آیین‌نامه‌ای", level: 1)
             .Paragraph(
                "نسبت D/C (Demand to Capacity) برای دیوارهای برشی بیانگر نسبت نیروی برشی طراحی "
                + "به ظرفیت برشی دیوار است:")
             .Formula("D/C = V_u / (φ × V_n) ≤ " + settings.Wall50Percent.ToString("F2"), description: null)
             .Paragraph(
                "که در آن V_u نیروی برشی طراحی، V_n ظرفیت برشی اسمی، و φ ضریب کاهش مقاومت است.")
             .Reference("منبع: ACI 318-19 بند 18.10 و آیین‌نامه ۲۸۰۰ ویرایش ۴.")
             .EndSection();

            // جدول نتایج
            if (response.DCRatioResults != null && response.DCRatioResults.Count > 0)
            {
                // This section appears only for a non-empty DCRatioResults; without it the
                // numbering goes from 1 to 3 or 4.
                b.Section("۲. نتایج محاسبه نسبت D/C", level: 1)
                 .Paragraph("نتایج تفصیلی نسبت D/C برای تمام دیوارها در جدول ۱ ارائه شده است.")
                 .Table("جدول ۱: نسبت D/C دیوارهای برشی", t =>
                 {
                     // Five headers, matching the five cells added per row below.
                     t.Headers("ردیف", "طبقه", "Pier Label", "D/C", "وضعیت");
                     int i = 1;
                     foreach (var d in response.DCRatioResults)
                     {
                         // RowWithCells is used instead of Row so that the status cell carries
                         // CellStatus OK or Fail along with its text; ratios use three decimals,
                         // so 0.4567 shows "0.457".
                         t.RowWithCells(
                             new TableCell { Text = i.ToString() },
                             new TableCell { Text = d.Story ?? "" },
                             new TableCell { Text = d.PierLabel ?? "" },
                             new TableCell { Text = d.DCRatio.ToString("F3") },
                             new TableCell { Text = d.IsOK ? "OK ✓" : "ناکفایت ✗", Status = d.IsOK ? CellStatus.OK : CellStatus.Fail }
                         );
                         i++;
                     }
                     t.DescribeBelow(
                         "جدول ۱ نسبت D/C تمام دیوارها به‌همراه وضعیت پذیرش را نشان می‌دهد.");
                 })
                 .EndSection();
            }

            // جدول خطاها
            if (response.DesignErrors != null && response.DesignErrors.Count > 0)
            {
                // Design errors form their own table, independent of the ratio table, so a report
                // can show errors with or without ratios; null text fields become empty cells.
                b.Section("۳. خطاهای طراحی", level: 1)
                 .Paragraph("خطاهای رخ‌داده در طراحی دیوارها در جدول ۲ ثبت شده‌اند.")
                 .Table("جدول ۲: خطاهای طراحی دیوار", t =>
                 {
                     t.Headers("ردیف", "طبقه", "Pier Label", "شرح خطا");
                     int i = 1;
                     foreach (var de in response.DesignErrors)
                     {
                         t.Row(i.ToString(), de.Story ?? "", de.PierLabel ?? "", de.ErrorMessage ?? "");
                         // Numbering restarts at 1 for this table, separate from the ratio table's
                         // counter.
                         i++;
                     }
                 })
                 .EndSection();
            }

            // نتیجه‌گیری
            b.Section("۴. نتیجه‌گیری", level: 1)
             .Paragraph(claim, false)
             .Note(status == ReportStatus.Pass ? NoteType.Success : NoteType.Danger,
                response.AllWallsOK
                    ? "سیستم دوگانه قاب + دیوار از منظر کنترل ۵۰٪ مطلوب است."
                    : "بازنگری در طراحی دیوارهای ناکفایت ضروری است.")
             .EndSection();

            // The report is returned after the conclusion, whose note uses Success styling only
            // when status is Pass and Danger otherwise, while the note text is picked by
            // AllWallsOK alone.
            return b.Build();
        }
    }
}
