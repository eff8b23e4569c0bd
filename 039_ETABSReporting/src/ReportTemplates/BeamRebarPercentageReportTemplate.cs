/*
 * Turns a beam rebar-percentage check result and its settings into a Persian StructuralReport
 * through the fluent ReportBuilder chain. A status and a headline are worked out once, from
 * Success and ViolatingBeams, and reused in both the summary and the conclusion so the two always
 * agree. Sections are added in a fixed order, and each is opened with Section and closed with
 * EndSection before the next one starts. The upgrades section appears only when upgrade rows
 * exist, and the conclusion's number moves from 3 to 4 so the numbering stays consecutive.
 */
using System.Linq;
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    public static class BeamRebarPercentageReportTemplate
    {
        /// <summary>
        /// Reads response and settings without null checks, so both must be supplied. projectName
        /// and etabsFileName may be null and are passed straight to the builder. The method returns
        /// whatever the final Build call produces.
        /// </summary>
        public static StructuralReport Build(BeamRebarPercentageResponse response, BeamRebarPercentageSettings settings,
            string projectName = null, string etabsFileName = null)
        {
            // Three-way status. A failed run is Error whatever its counts. A successful run with
            // at least one violating beam is Warning, even when every violator was upgraded. Any
            // other run is Success. Example: Success true with ViolatingBeams 3 gives Warning.
            ReportStatus status = response.Success
                ? (response.ViolatingBeams > 0 ? ReportStatus.Warning : ReportStatus.Success)
                : ReportStatus.Error;
            // The headline follows the same branches as the status. On failure it appends
            // response.Message; a null message leaves just the prefix, because string
            // concatenation treats null as empty.
            string headline = response.Success
                ? (response.ViolatingBeams > 0
                    ? $"تعداد {response.ViolatingBeams} تیر دارای درصد آرماتور بیش از حد مجاز بود؛ {response.UpgradedBeams} مقطع ارتقاء یافت."
                    : "درصد آرماتور تمامی تیرها در محدودهٔ مجاز قرار دارد.")
                : "خطا در اجرای کنترل درصد آرماتور — " + response.Message;

            // MaxRebarPercentage is multiplied by 100 for display, so 0.025 shows as 2.50. The
            // violating-beams indicator is marked Modified when any beam violates and Good when
            // none does. The other indicators carry no status.
            var b = ReportBuilder.Create("کنترل درصد آرماتور تیرها", "BeamRebarPercentage")
                .SetSubtitle("کنترل ρ_max — ACI 318 و مبحث نهم")
                .SetProject(projectName).SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph("حداکثر درصد آرماتور تیرها برای جلوگیری از خرابی ترد بتن (compression failure) و تضمین " +
                    "شکل‌پذیری عضو، توسط آیین‌نامه محدود می‌شود. در این کنترل، تیرهای مدل بررسی شده و در صورت تجاوز، " +
                    $"مقطع تیر در حداکثر {settings.MaxIterations} تکرار، به‌صورت خودکار ارتقاء می‌یابد.")
                .AddIndicator("حداکثر درصد مجاز", (settings.MaxRebarPercentage * 100.0).ToString("F2") + " ٪", CellStatus.None)
                .AddIndicator("کل تیرها", response.TotalBeams.ToString(), CellStatus.None)
                .AddIndicator("تیرهای متجاوز", response.ViolatingBeams.ToString(),
                    response.ViolatingBeams > 0 ? CellStatus.Modified : CellStatus.Good)
                .AddIndicator("تیرهای ارتقاءیافته", response.UpgradedBeams.ToString(), CellStatus.None)
                .AddIndicator("حداکثر تکرار", settings.MaxIterations.ToString(), CellStatus.None)
                .AddIndicator("مدت زمان", response.DurationMinutes.ToString("F2") + " دقیقه", CellStatus.None);

            // ── Section 1: Design basis ───────────────────────────────────
            b.Section("۱. مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("بر اساس بند ۹-۲۰-۲ مبحث نهم و ACI 318، حداکثر درصد آرماتور کششی تیرهای بتنی محدود می‌شود " +
                    "تا اطمینان حاصل شود گسیختگی به‌صورت کششی (شکل‌پذیر) و نه فشاری (ترد) رخ دهد:")
                .Formula("ρ = A_s / (b × d) ≤ ρ_max = " + (settings.MaxRebarPercentage * 100.0).ToString("F2") + " ٪", null)
                .Paragraph("که در آن A_s سطح مقطع آرماتور کششی، b عرض و d ارتفاع مؤثر تیر است. در صورت تجاوز، مقطع " +
                    "تیر افزایش یافته تا درصد آرماتور به محدودهٔ مجاز برسد.")
                .Reference("منبع: مبحث نهم مقررات ملی ساختمان، بند ۹-۲۰-۲ و ACI 318-19 بند 9.6.")
                .EndSection();

            // ── Section 2: All beams' percentages ──────────────────────────
            var s2 = b.Section("۲. درصد آرماتور همه‌ی تیرها", level: 1);
            // A null detail list and an empty one are treated alike: both get the note instead of
            // the table.
            if (response.BeamDetails != null && response.BeamDetails.Count > 0)
            {
                s2.Paragraph("درصد آرماتور همه‌ی تیرها با تفکیک آرماتور بالا/پایین، مساحت مقطع و وضعیت (مجاز/متجاوز) در جدول ۱ ارائه شده است. تیرهای متجاوز در ابتدای جدول آمده‌اند.")
                  .Table("جدول ۱: درصد آرماتور همه‌ی تیرها", t =>
                  {
                      // There are 13 headers. The Row call below supplies 13 cells in this same
                      // order, so adding or removing a column means changing both places.
                      t.Headers("ردیف", "تیر", "طبقه", "مقطع طراحی", "جهت",
                                "A_s بالا (mm²)", "A_s پایین (mm²)", "میلگرد بالا",
                                "میلگرد پایین", "کل آرماتور (mm²)", "مساحت مقطع (mm²)",
                                "ρ (٪)", "وضعیت");
                      // OrderByDescending on a bool puts true first, so violating beams lead the
                      // table. Ties are broken by story and then by label, with null keys sorted
                      // as empty strings.
                      var sortedBeams = response.BeamDetails.OrderByDescending(x => x.Violates)
                        .ThenBy(x => x.Story ?? "").ThenBy(x => x.Label ?? "");
                      // Row numbers count from 1 in the sorted order, not in the response's
                      // original order.
                      int n = 1;
                      foreach (var r in sortedBeams)
                      {
                          // Null text becomes an empty cell, and a missing bar description becomes
                          // a dash. The ratio is printed as a percentage with three decimals, so
                          // 0.01234 shows as 1.234. Section area is rounded to a whole number.
                          t.Row(n.ToString(), r.Label ?? "", r.Story ?? "", r.DesignSection ?? "", r.Direction ?? "",
                                r.AsTop.ToString("F2"), r.AsBot.ToString("F2"),
                                string.IsNullOrEmpty(r.RebarTop) ? "-" : r.RebarTop,
                                string.IsNullOrEmpty(r.RebarBot) ? "-" : r.RebarBot,
                                r.TotalRebar.ToString("F2"), r.SectionArea.ToString("F0"),
                                (r.RebarPercentage * 100.0).ToString("F3"),
                                r.Violates ? "متجاوز ✗" : "مجاز ✓");
                          n++;
                      }
                      t.DescribeBelow("جدول ۱ آرماتور بالا و پایین، کل آرماتور، مساحت مقطع و درصد آرماتور هر تیر را به‌همراه وضعیت آن نسبت به حد مجاز نمایش می‌دهد. واحدها: سطح آرماتور و مساحت مقطع بر حسب میلی‌متر مربع (mm²) و ρ بر حسب درصد (٪) است. مقادیر در واحد N-mm-C از مدل استخراج شده‌اند.");
                  });
            }
            else
            {
                s2.Note(NoteType.Success, "هیچ تیری از حد مجاز درصد آرماتور تجاوز نکرد.");
            }
            s2.EndSection();

            // ── Section 3: Upgrades ─────────────────────────────────────
            if (response.Upgrades != null && response.Upgrades.Count > 0)
            {
                // Upgrade rows keep the order of response.Upgrades with no sorting. The old and
                // new ratios use the same ×100, three-decimal formatting as table 1.
                b.Section("۳. ارتقاء مقاطع تیرها", level: 1)
                    .Paragraph("نتایج ارتقاء مقطع تیرها در جدول ۲ ارائه شده است.")
                    .Table("جدول ۲: مقاطع تیرهای ارتقاءیافته", t =>
                    {
                        t.Headers("ردیف", "تیر", "طبقه", "مقطع قدیم", "مقطع جدید", "ρ قدیم (٪)", "ρ جدید (٪)", "تکرار");
                        int n = 1;
                        foreach (var up in response.Upgrades)
                        {
                            t.Row(n.ToString(), up.Label ?? "", up.Story ?? "", up.OldSection ?? "", up.NewSection ?? "",
                                  (up.OldPercentage * 100.0).ToString("F3"), (up.NewPercentage * 100.0).ToString("F3"), up.Iteration.ToString());
                            n++;
                        }
                        t.DescribeBelow("جدول ۲ مقاطع قدیم و جدید تیرها به‌همراه شماره تکرار را نمایش می‌دهد.");
                    })
                    .EndSection();
            }

            // ── Section 3/4: Conclusion ──────────────────────────────────────
            b.Section((response.Upgrades != null && response.Upgrades.Count > 0 ? "۴" : "۳") + ". نتیجه‌گیری", level: 1)
                .Paragraph(headline)
                .Note(status != ReportStatus.Success ? NoteType.Warning : NoteType.Info,
                       !response.Success
                           ? "به دلیل خطا در اجرا، درصد آرماتور تیرها به‌طور کامل کنترل نشد."
                           : response.ViolatingBeams > 0
                           ? "تعدادی از تیرها همچنان دارای درصد آرماتور بیش از حد مجاز هستند و نیاز به بازبینی دارند."
                           : response.UpgradedBeams > 0
                           ? "پس از ارتقاء مقاطع، درصد آرماتور تمامی تیرها در محدودهٔ مجاز قرار گرفته است."
                           : "سازه از منظر درصد آرماتور تیرها مطلوب است.")
                .EndSection();

            // The conclusion added just above picks its note text in priority order: run failure,
            // then beams still violating, then upgrades, then the all-clear. Its note type is
            // Warning for any status other than Success.
            return b.Build();
        }
    }
}
