/*
 * Builds the story drift control report from a drift analysis result and its input parameters,
 * using the fluent ReportBuilder. Build first totals the problematic stories across the static and
 * dynamic sub-reports, and that total picks the overall status and headline. It then adds summary
 * indicators, a code-basis section and an input-parameter table. After that it calls
 * BuildAnalysisSection once for each non-null sub-report and ends with BuildConclusionSection.
 * Every Section call is paired with an EndSection, so each helper closes the section it opens
 * before the next one starts, and ToFa renders integers with Persian digits.
 */
using System;
using System.IO;
using System.Linq;
using ETABS.Models;

namespace ETABS.Reporting.ReportTemplates
{
    /// <summary>
    /// قالب آماده گزارش کنترل دریفت (بند ۳-۵-۱ آیین‌نامه ۲۸۰۰)
    /// </summary>
    public static class DriftReportTemplate
    {
        public static StructuralReport Build(
            DriftAnalysisResult result,
            DriftAnalysisParameters parameters,
            string projectName = null,
            string etabsFileName = null)
        {
            // A missing sub-report or a null story list counts as zero. For example, 2 static and
            // 1 dynamic problematic stories give 3, so a story that fails in both analyses is
            // counted twice.
            int problematicCount =
                (result.StaticReport?.ProblematicStories?.Count ?? 0) +
                (result.DynamicReport?.ProblematicStories?.Count ?? 0);

            // The overall status has only two levels: any problematic story gives Danger, and
            // upgraded columns alone never lower it to Warning.
            ReportStatus status = problematicCount == 0 ? ReportStatus.Success : ReportStatus.Danger;
            string headline = problematicCount == 0
                ? "تمامی طبقات از نظر تغییرمکان جانبی نسبی در محدوده مجاز قرار دارند."
                : $"در مجموع {problematicCount} طبقه از حد مجاز دریفت تجاوز کرده‌اند و نیاز به اصلاح دارند.";

            // projectName and etabsFileName may be null here and are passed through unchanged.
            var builder = ReportBuilder.Create("کنترل دریفت", "DriftControl")
                .SetSubtitle("مطابق بند ۳-۵-۱ آیین‌نامه ۲۸۰۰ ویرایش ۴")
                .SetProject(projectName)
                .SetEtabsFile(etabsFileName)
                .SummaryHeadline(headline, status)
                .SummaryParagraph(
                    "این گزارش به منظور بررسی تغییرمکان جانبی نسبی طبقات (دریفت) تحت اثر زلزله‌های استاتیکی و دینامیکی تهیه شده است. " +
                    "مقادیر دریفت هر طبقه با حد مجاز آیین‌نامه ۲۸۰۰ مقایسه و وضعیت آن مشخص شده است.")
                .AddIndicator("تعداد طبقات تحلیل‌شده", parameters.FloorCount.ToString())
                .AddIndicator("نوع تحلیل",
                    parameters.AnalysisType == 1 ? "دینامیکی" :
                    parameters.AnalysisType == 2 ? "استاتیکی" : "هر دو")
                .AddIndicator("طبقات مشکل‌دار (استاتیکی)",
                    (result.StaticReport?.ProblematicStories?.Count ?? 0).ToString(),
                    (result.StaticReport?.ProblematicStories?.Count ?? 0) > 0 ? CellStatus.Fail : CellStatus.Pass)
                .AddIndicator("طبقات مشکل‌دار (دینامیکی)",
                    (result.DynamicReport?.ProblematicStories?.Count ?? 0).ToString(),
                    (result.DynamicReport?.ProblematicStories?.Count ?? 0) > 0 ? CellStatus.Fail : CellStatus.Pass);

            // This indicator appears only when at least one sub-report upgraded columns. Its value
            // is the sum of both counts (for example 4 static plus 0 dynamic shows 4), and it is
            // always marked Warning.
            if ((result.StaticReport?.UpgradedColumnsCount ?? 0) > 0 ||
                (result.DynamicReport?.UpgradedColumnsCount ?? 0) > 0)
            {
                builder.AddIndicator("ستون‌های ارتقا یافته",
                    ((result.StaticReport?.UpgradedColumnsCount ?? 0) +
                     (result.DynamicReport?.UpgradedColumnsCount ?? 0)).ToString(),
                    CellStatus.Warning);
            }

            // The code-basis section is fixed text and does not depend on the result. Its two
            // formulas give the drift ratio limit for periods below and at or above 0.7 s.
            builder.Section("مبانی آیین‌نامه‌ای", level: 1)
                .Paragraph("مطابق بند ۳-۵-۱ آیین‌نامه ۲۸۰۰ ویرایش چهارم، تغییرمکان جانبی نسبی واقعی هر طبقه که اختلاف بین تغییرمکان‌های جانبی واقعی مراکز جرم کف‌های بالا و پایین آن طبقه است، نباید از مقادیر زیر تجاوز نماید:", bold: false)
                .Formula("Δa / h ≤ 0.025      (T < 0.7 s)", "برای ساختمان‌هایی با دوره تناوب اصلی کمتر از ۰٫۷ ثانیه")
                .Formula("Δa / h ≤ 0.020      (T ≥ 0.7 s)", "برای ساختمان‌هایی با دوره تناوب اصلی بزرگ‌تر یا مساوی ۰٫۷ ثانیه")
                .Reference("منبع: آیین‌نامه طراحی ساختمان‌ها در برابر زلزله (استاندارد ۲۸۰۰)، ویرایش چهارم، بند ۳-۵-۱")
                .Note("تغییرمکان جانبی واقعی Δ = Cd × Δe / I می‌باشد، که Δe تغییرمکان جانبی الاستیک حاصل از تحلیل، Cd ضریب بزرگ‌نمایی تغییرمکان، و I ضریب اهمیت ساختمان است.", NoteType.Info, "نکته آیین‌نامه‌ای")
                .EndSection();

            // In the input table a null IgnoreStory is shown as a dash, a null BaseStoryName is
            // shown as Story1, and the soft-story coefficient is formatted to two decimals.
            builder.Section("پارامترهای ورودی تحلیل", level: 1)
                .Paragraph("جدول ۱ پارامترهای ورودی استفاده شده در این تحلیل را نشان می‌دهد.", bold: false)
                .Table("پارامترهای ورودی تحلیل دریفت", t => t
                    .DescribeAbove("پارامترهای زیر بر اساس تنظیمات کاربر و آیین‌نامه ۲۸۰۰ تعیین شده‌اند.")
                    .Headers("پارامتر", "مقدار", "واحد", "توضیحات")
                    .ColumnWidthRatios(3, 2, 1, 4)
                    .Row("تعداد طبقات", parameters.FloorCount, "—", "تعداد طبقات بالای تراز پایه")
                    .Row("طبقه نادیده‌گرفته", parameters.IgnoreStory ?? "—", "—", "معمولاً خرپشته (Pen)")
                    .Row("تراز پایه", parameters.BaseStoryName ?? "Story1", "—", "نام طبقه‌ای که به‌عنوان پایه در نظر گرفته شده")
                    .Row("نرمی طبقه", parameters.EnableSoftStory ? "فعال" : "غیرفعال", "—", "کنترل سختی جانبی")
                    .Row("ضریب نرمی", parameters.SoftStoryCoefficient.ToString("F2"), "—", "حد آستانه شناسایی طبقه نرم")
                    .Row("ارتقای خودکار", parameters.AutoUpgrade ? "فعال" : "غیرفعال", "—", "ارتقای خودکار سکشن ستون‌ها در صورت تجاوز")
                    .DescribeBelow("ارتقای خودکار: در صورت فعال بودن، در طبقاتی که دریفت بیش از حد مجاز است، سکشن ستون‌ها به ابعاد بزرگ‌تر ارتقا یافته و تحلیل تکرار می‌شود."))
                .EndSection();

            // The static section is always written before the dynamic one, and either section is
            // omitted when its sub-report is null.
            if (result.StaticReport != null)
                BuildAnalysisSection(builder, result.StaticReport, "استاتیکی");

            if (result.DynamicReport != null)
                BuildAnalysisSection(builder, result.DynamicReport, "دینامیکی");

            // The conclusion receives the same combined count used for the headline, so the
            // summary and the conclusion agree.
            BuildConclusionSection(builder, result, problematicCount);

            return builder.Build();
        }

        /// <summary>
        /// Writes one level-1 section for a single sub-report: a headline, an optional upgrade
        /// note, the per-row drift table, and a list of failing stories. It closes its own section
        /// at the end.
        /// </summary>
        private static void BuildAnalysisSection(ReportBuilder builder, DriftReport rep, string typeName)
        {
            int stories = rep.ProblematicStories?.Count ?? 0;
            // Stories are counted by distinct name because StoryDrifts has one row per load case
            // and direction. For example, 5 stories checked in X and Y give 10 rows but a total of
            // 5.
            int totalStories = rep.StoryDrifts?.Select(s => s.StoryName).Distinct().Count() ?? 0;

            builder.Section($"نتایج تحلیل {typeName}", level: 1);

            string headline = stories == 0
                ? $"در تحلیل {typeName}، تمامی {ToFa(totalStories)} طبقه بررسی‌شده در محدوده مجاز دریفت قرار دارند."
                : $"در تحلیل {typeName}، از مجموع {ToFa(totalStories)} طبقه بررسی‌شده، {ToFa(stories)} طبقه از حد مجاز دریفت تجاوز کرده است.";

            builder.Paragraph(headline, bold: false);

            // The upgrade note is written only when this sub-report upgraded at least one column.
            if (rep.UpgradedColumnsCount > 0)
            {
                builder.Note(
                    $"در طی فرآیند ارتقای خودکار، تعداد {ToFa(rep.UpgradedColumnsCount)} ستون " +
                    $"در تحلیل {typeName} ارتقا یافته‌اند تا دریفت طبقات به مقدار مجاز برسد.",
                    NoteType.Warning, "ارتقای خودکار");
            }

            // When StoryDrifts is null or empty the table is skipped, but the headline above is
            // still written, with a story total of zero.
            if (rep.StoryDrifts != null && rep.StoryDrifts.Count > 0)
            {
                builder.Table($"نتایج دریفت طبقات — تحلیل {typeName}", t =>
                {
                    t.DescribeAbove(
                        $"جدول زیر مقادیر حداکثر دریفت هر طبقه تحت زلزله‌های جهت X و Y را در تحلیل {typeName} نمایش می‌دهد. " +
                        "ستون «وضعیت» مقایسه با حد مجاز ۰٫۰۲۵ را نشان می‌دهد.")
                     .Headers("ردیف", "طبقه", "ترکیب بار", "جهت", "دریفت بیشینه", "نسبت دریفت", "وضعیت")
                     .ColumnWidthRatios(1, 2, 3, 1, 2, 2, 2);

                    // Row numbers start at 1 and are shown in Persian digits; the post-increment
                    // numbers each drift entry in list order.
                    int row = 1;
                    foreach (var item in rep.StoryDrifts)
                    {
                        // The OK / NOT OK cell comes from the entry's HasProblem flag and is not
                        // recomputed from DriftRatio. MaxDrift is shown to six decimals and the
                        // ratio to four.
                        var status = item.HasProblem ? RptCell.Fail("NOT OK") : RptCell.Pass("OK");
                        t.Row(ToFa(row++), item.StoryName ?? "—", item.LoadCase ?? "—", item.Direction ?? "—",
                              item.MaxDrift.ToString("F6"), item.DriftRatio.ToString("F4"), status);
                    }

                    t.DescribeBelow("نسبت دریفت = حداکثر دریفت / ارتفاع طبقه. حد مجاز مطابق آیین‌نامه ۲۸۰۰ برابر ۰٫۰۲۵ است. در صورتی که نسبت دریفت بیش از این مقدار باشد، طبقه به‌عنوان «مشکل‌دار» علامت‌گذاری می‌شود.");
                });
            }

            // A positive count here implies ProblematicStories is non-null, so the names can be
            // joined below.
            if (stories > 0)
            {
                builder.Paragraph(
                    $"طبقات زیر در تحلیل {typeName} از حد مجاز دریفت تجاوز کرده‌اند:", bold: true);

                // Story names are joined with the Persian comma to match the right-to-left text.
                string list = string.Join("، ", rep.ProblematicStories);
                builder.Note(
                    $"طبقات مشکل‌دار: {list}\n\n" +
                    "برای رفع این مشکل، می‌توان از روش‌های زیر استفاده کرد:\n" +
                    "• افزایش ابعاد ستون‌ها در طبقات مشکل‌دار\n" +
                    "• افزایش سختی جانبی با اضافه کردن دیوار برشی یا بادبند\n" +
                    "• کاهش وزن سازه در طبقات بالاتر",
                    NoteType.Danger, "اقدامات توصیه‌شده");
            }

            builder.EndSection();
        }

        /// <summary>
        /// Writes the closing section. It branches on the combined problematic count and then adds
        /// the automatic upgrade log and the unresolved stories from a single sub-report.
        /// </summary>
        private static void BuildConclusionSection(ReportBuilder builder, DriftAnalysisResult result, int totalProblematic)
        {
            builder.Section("نتیجه‌گیری و توصیه‌ها", level: 1);

            if (totalProblematic == 0)
            {
                builder.Paragraph(
                    "بر اساس تحلیل‌های انجام‌شده، تمامی طبقات سازه از نظر تغییرمکان جانبی نسبی در محدوده مجاز آیین‌نامه ۲۸۰۰ قرار دارند و نیاز به اصلاح ندارند.",
                    bold: false);
                builder.Note("سازه از نظر بند ۳-۵-۱ آیین‌نامه ۲۸۰۰ مورد تایید است.", NoteType.Success, "تایید نهایی");
            }
            else
            {
                builder.Paragraph(
                    $"بر اساس نتایج این گزارش، تعداد {ToFa(totalProblematic)} مورد از طبقات سازه " +
                    "از حد مجاز دریفت تجاوز کرده‌اند. لازم است اقدامات اصلاحی زیر بررسی گردد:",
                    bold: false);

                builder.Paragraph("• بازنگری در ابعاد سکشن ستون‌ها و افزایش آن‌ها در طبقات مشکل‌دار", bold: false);
                builder.Paragraph("• بررسی امکان اضافه کردن دیوارهای برشی یا بادبند برای افزایش سختی جانبی", bold: false);
                builder.Paragraph("• کاهش بار جانبی با کاهش جرم طبقات بالاتر در صورت امکان", bold: false);
                builder.Paragraph("• اجرای مجدد تحلیل پس از اعمال تغییرات و اطمینان از قبول کنترل", bold: false);

                builder.Note("تا رفع موارد مذکور، سازه از نظر کنترل دریفت تایید نمی‌شود.", NoteType.Danger, "وضعیت نهایی");
            }

            // پیام صادقانه درباره آنچه واقعاً اعمال شد + پیشنهاد برای طبقات بحرانی
            var refRep = result.DynamicReport ?? result.StaticReport;
            // The dynamic report is preferred when present, otherwise the static one. The upgrade
            // log and unresolved-story list come from that one report only and are not merged from
            // both.
            if (refRep != null)
            {
                // Each upgrade log entry becomes its own bulleted paragraph, in log order.
                if (refRep.UpgradeLog != null && refRep.UpgradeLog.Count > 0)
                {
                    builder.Paragraph("اقدامات خودکارِ انجام‌شده (ارتقای مقاطع):", bold: true);
                    foreach (var line in refRep.UpgradeLog)
                        builder.Paragraph("• " + line, bold: false);
                }

                // The unresolved-story note is written only when the chosen report lists at least
                // one story that upgrading did not fix.
                if (refRep.StoriesNeedingSuggestions != null && refRep.StoriesNeedingSuggestions.Count > 0)
                {
                    string stories = string.Join("، ", refRep.StoriesNeedingSuggestions);
                    builder.Note(
                        $"در طبقاتِ زیر، ارتقای خودکارِ تیر/ستون برای رفعِ دریفت کافی نبود: {stories}\n\n" +
                        "راهکارهای پیشنهادی (نیازمندِ تصمیمِ مهندس، به‌صورت خودکار اعمال نشد):\n" +
                        "• استفاده از دیوار برشی برای افزایش سختی جانبی\n" +
                        "• استفاده از ستون کتیبه‌ای (کتابی)\n" +
                        "• کاهش ارتفاع طبقه\n" +
                        "• افزایش مقاومت فشاری بتن (f'c)",
                        NoteType.Danger, "پیشنهاد برای طبقاتِ حل‌نشده");
                }
            }

            builder.EndSection();
        }

        /// <summary>
        /// Converts each ASCII digit of n.ToString() to its Persian digit, and any other character,
        /// such as a minus sign, passes through unchanged. For example, 12 becomes ۱۲ and -3
        /// becomes -۳. The lookup table is rebuilt on every call.
        /// </summary>
        private static string ToFa(int n)
        {
            var map = new System.Collections.Generic.Dictionary<char, char>
            {
                {'0','۰'},{'1','۱'},{'2','۲'},{'3','۳'},{'4','۴'},
                {'5','۵'},{'6','۶'},{'7','۷'},{'8','۸'},{'9','۹'}
            };
            string s = n.ToString();
            var sb = new System.Text.StringBuilder();
            foreach (char c in s) sb.Append(map.ContainsKey(c) ? map[c] : c);
            return sb.ToString();
        }
    }
}
