/*
 * Turns a finished beam rebar-percentage check into a formatted report. The outcome level is
 * worked out first, from the success flag and the count of violating beams. That level and the
 * headline built alongside it are reused for the title, the indicator colour, the closing
 * paragraph and the closing note. Sections are opened and closed in matched Section/EndSection
 * pairs. The upgrades section appears only when upgrade rows exist, and the number of the
 * conclusion section shifts to match.
 */
using System.Linq;
using Etabs.Sdk;

public static class BeamRebarReport
{
    /// <summary>
    /// Reads only the response and the settings, and writes everything through the one Report
    /// obtained from output.BeginReport.
    /// </summary>
    public static void Build(
        ControlResult output,
        BeamRebarPercentageResponse response,
        BeamRebarPercentageSettings settings)
    {
        Report report = output.BeginReport();

        // Three-way outcome: a failed run is "fail" whatever the counts, a successful run with any
        // violating beam is "warning", and otherwise "pass"; for example Success=true with
        // ViolatingBeams=3 gives "warning".
        var level = response.Success
            ? (response.ViolatingBeams > 0 ? "warning" : "pass")
            : "fail";

        // The headline follows the same branches as the level, so the two always agree; on failure
        // the response message is appended.
        string headline = response.Success
            ? (response.ViolatingBeams > 0
                ? $"تعداد {response.ViolatingBeams} تیر دارای درصد آرماتور بیش از حد مجاز بود؛ {response.UpgradedBeams} مقطع ارتقاء یافت."
                : "درصد آرماتور تمامی تیرها در محدودهٔ مجاز قرار دارد.")
            : "خطا در اجرای کنترل درصد آرماتور — " + response.Message;

        // The limit is stored as a fraction and shown as a percentage with two decimals, e.g.
        // 0.025 becomes "2.50 ٪"; the same text feeds both the indicator and the formula.
        string maxPercentageText = (settings.MaxRebarPercentage * 100).ToString("F2") + " ٪";

        report.SetSubtitle("کنترل ρ_max — ACI 318 و مبحث نهم");
        report.SetHeadline(headline, level);

        report.SummaryParagraph(
            "حداکثر درصد آرماتور تیرها برای جلوگیری از خرابی ترد بتن (compression failure) و تضمین شکل‌پذیری عضو، توسط آیین‌نامه محدود می‌شود. در این کنترل، تیرهای مدل بررسی شده و در صورت تجاوز، مقطع تیر در حداکثر " +
            settings.MaxIterations + " تکرار، به‌صورت خودکار ارتقاء می‌یابد.");

        report.Indicator("حداکثر درصد مجاز", maxPercentageText);
        report.Indicator("کل تیرها", response.TotalBeams.ToString());
        // Only this indicator carries a status, coloured warning when any beam violates.
        report.Indicator("تیرهای متجاوز", response.ViolatingBeams.ToString(),
            response.ViolatingBeams > 0 ? "warning" : "pass");
        report.Indicator("تیرهای ارتقاءیافته", response.UpgradedBeams.ToString());
        report.Indicator("حداکثر تکرار", settings.MaxIterations.ToString());
        report.Indicator("مدت زمان", response.DurationMinutes.ToString("F2") + " دقیقه");

        report.Section("۱. مبانی آیین‌نامه‌ای", 1);
        report.Paragraph(
            "بر اساس بند ۹-۲۰-۲ مبحث نهم و ACI 318، حداکثر درصد آرماتور کششی تیرهای بتنی محدود می‌شود تا اطمینان حاصل شود گسیختگی به‌صورت کششی (شکل‌پذیر) و نه فشاری (ترد) رخ دهد:");
        report.Formula("ρ = A_s / (b × d) ≤ ρ_max = " + maxPercentageText);
        report.Paragraph(
            "که در آن A_s سطح مقطع آرماتور کششی، b عرض و d ارتفاع مؤثر تیر است. در صورت تجاوز، مقطع تیر افزایش یافته تا درصد آرماتور به محدودهٔ مجاز برسد.");
        report.Reference("منبع: مبحث نهم مقررات ملی ساختمان، بند ۹-۲۰-۲ و ACI 318-19 بند 9.6.");
        report.EndSection();

        report.Section("۲. درصد آرماتور همه‌ی تیرها", 1);
        // The table is built only when beam details exist; a null or empty list falls through to a
        // success-styled note instead.
        if (response.BeamDetails != null && response.BeamDetails.Count > 0)
        {
            report.Paragraph(
                "درصد آرماتور همه‌ی تیرها با تفکیک آرماتور بالا/پایین، مساحت مقطع و وضعیت (مجاز/متجاوز) در جدول ۱ ارائه شده است. تیرهای متجاوز در ابتدای جدول آمده‌اند.");

            var table = new ReportTable(
                "جدول ۱: درصد آرماتور همه‌ی تیرها",
                "ردیف", "تیر", "طبقه", "مقطع طراحی", "جهت",
                "A_s بالا (mm²)", "A_s پایین (mm²)",
                "میلگرد بالا", "میلگرد پایین",
                "کل آرماتور (mm²)", "مساحت مقطع (mm²)",
                "ρ (٪)", "وضعیت");

            int idx = 1;
            // Ordering by the boolean descending puts violating beams (true) first, then sorts by
            // story and label, treating null as empty so the sort never meets a null key.
            var ordered = response.BeamDetails
                .OrderByDescending(b => b.Violates)
                .ThenBy(b => b.Story ?? "")
                .ThenBy(b => b.Label ?? "");

            foreach (var beam in ordered)
            {
                // Cells are fixed-decimal text; missing bar descriptions show "-", and ρ is
                // multiplied by 100 so 0.0185 appears as "1.850".
                table.AddRow(
                    idx.ToString(),
                    beam.Label ?? "",
                    beam.Story ?? "",
                    beam.DesignSection ?? "",
                    beam.Direction ?? "",
                    beam.AsTop.ToString("F2"),
                    beam.AsBot.ToString("F2"),
                    string.IsNullOrEmpty(beam.RebarTop) ? "-" : beam.RebarTop,
                    string.IsNullOrEmpty(beam.RebarBot) ? "-" : beam.RebarBot,
                    beam.TotalRebar.ToString("F2"),
                    beam.SectionArea.ToString("F0"),
                    (beam.RebarPercentage * 100).ToString("F3"),
                    beam.Violates ? "متجاوز ✗" : "مجاز ✓");
                idx++;
            }

            table.DescribeBelow(
                "جدول ۱ آرماتور بالا و پایین، کل آرماتور، مساحت مقطع و درصد آرماتور هر تیر را به‌همراه وضعیت آن نسبت به حد مجاز نمایش می‌دهد. واحدها: سطح آرماتور و مساحت مقطع بر حسب میلی‌متر مربع (mm²) و ρ بر حسب درصد (٪) است. مقادیر در واحد N-mm-C از مدل استخراج شده‌اند.");
            report.Table(table);
        }
        else
        {
            report.Note("هیچ تیری از حد مجاز درصد آرماتور تجاوز نکرد.", "success");
        }
        report.EndSection();

        // Computed once because it decides both whether section 3 is emitted and how the
        // conclusion is numbered.
        bool hasUpgrades = response.Upgrades != null && response.Upgrades.Count > 0;

        if (hasUpgrades)
        {
            report.Section("۳. ارتقاء مقاطع تیرها", 1);
            report.Paragraph("نتایج ارتقاء مقطع تیرها در جدول ۲ ارائه شده است.");

            var table = new ReportTable(
                "جدول ۲: مقاطع تیرهای ارتقاءیافته",
                "ردیف", "تیر", "طبقه", "مقطع قدیم", "مقطع جدید",
                "ρ قدیم (٪)", "ρ جدید (٪)", "تکرار");

            int idx = 1;
            foreach (var up in response.Upgrades)
            {
                table.AddRow(
                    idx.ToString(),
                    up.Label ?? "",
                    up.Story ?? "",
                    up.OldSection ?? "",
                    up.NewSection ?? "",
                    (up.OldPercentage * 100).ToString("F3"),
                    (up.NewPercentage * 100).ToString("F3"),
                    up.Iteration.ToString());
                idx++;
            }

            table.DescribeBelow(
                "جدول ۲ مقاطع قدیم و جدید تیرها به‌همراه شماره تکرار را نمایش می‌دهد.");
            report.Table(table);
            report.EndSection();
        }

        // Keeps section numbering contiguous: the conclusion is 4 after an upgrades section and 3
        // without one.
        report.Section(hasUpgrades ? "۴. نتیجه‌گیری" : "۳. نتیجه‌گیری", 1);
        report.Paragraph(headline);
        // The note text is chosen in order: any upgrades on a successful run win, then a pass,
        // otherwise a caution text; the style is "success" only for pass and "info" for every
        // other case.
        report.Note(
            response.Success && response.UpgradedBeams > 0
                ? "پس از ارتقاء مقاطع، درصد آرماتور تمامی تیرها در محدودهٔ مجاز قرار گرفته است."
                : level == "pass"
                    ? "سازه از منظر درصد آرماتور تیرها مطلوب است."
                    : "درصد آرماتور تمامی تیرها در محدودهٔ مجاز تأیید نشده است؛ بررسی بیشتر لازم است.",
            level == "pass" ? "success" : "info");
        report.EndSection();
    }
}
