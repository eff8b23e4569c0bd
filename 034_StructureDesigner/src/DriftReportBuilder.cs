/*
 * Builds the structured drift report inside a ControlResult from the settings and the final static
 * and dynamic drift reports. Build opens the report and writes the headline and indicators, a
 * code-basis section and an input table, with text that follows edition 4 or 5. It then adds one
 * results section per non-null report through BuildAnalysisSection and a closing section through
 * BuildConclusionSection. The edition is decided by the X drift limit, and roof detection comes
 * from the static RoofStories.Last outcome. ToFa turns integers into Persian digits for the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Etabs.Sdk;

/// <summary>
/// سازنده گزارش کنترل دریفت سازه
/// </summary>
public static class DriftReportBuilder
{
    /// <summary>
    /// Called by DriftControl.Finish as its last step, so the reports it gets are the final ones
    /// used for the tables.
    /// </summary>
    public static void Build(ControlResult output, DriftSettings settings, DriftReport staticReport, DriftReport dynamicReport)
    {
        var report = output.BeginReport();

        // A null report or a null story list counts as zero problems.
        int staticProblems = staticReport != null && staticReport.ProblematicStories != null ? staticReport.ProblematicStories.Count : 0;
        int dynamicProblems = dynamicReport != null && dynamicReport.ProblematicStories != null ? dynamicReport.ProblematicStories.Count : 0;
        // Counts are added per report, so one story failing in both static and dynamic adds 1 + 1
        // = 2. Any non-zero total gives fail status.
        int totalProblematic = staticProblems + dynamicProblems;

        string status = totalProblematic == 0 ? "pass" : "fail";
        string headline = totalProblematic == 0
            ? "تمامی طبقات از نظر تغییرمکان جانبی نسبی در محدوده مجاز قرار دارند."
            : "در مجموع " + totalProblematic + " طبقه از حد مجاز دریفت تجاوز کرده‌اند و نیاز به اصلاح دارند.";

        // چون در یک ساختمان امکان دارد دو امتداد یک حد مجاز موثر با دو مقدار متفاوت داشته باشند، نمایش فقط یک عدد دیگر درست نیست
        var limitX = DriftLimit.ForX(settings);
        var limitY = DriftLimit.ForY(settings);
        // Only the X limit decides the edition used for every text choice in the report.
        bool e4 = limitX.IsEdition4;
        string edLabel = e4 ? "ویرایش ۴" : "ویرایش ۵";

        report.SetSubtitle(e4 ? "مطابق بند ۳-۵ آیین‌نامه ۲۸۰۰ ویرایش ۴" : "مطابق بند ۳-۱۲ آیین‌نامه ۲۸۰۰ ویرایش ۵");
        report.SetHeadline(headline, status);
        report.SummaryParagraph("این گزارش به منظور بررسی تغییرمکان جانبی نسبی طبقات (دریفت) تحت اثر زلزله‌های استاتیکی و دینامیکی تهیه شده است. مقادیر دریفت هر طبقه با حد مجاز آیین‌نامه ۲۸۰۰ " + edLabel + " مقایسه و وضعیت آن مشخص شده است.");

        report.Indicator("تعداد طبقات تحلیل‌شده", settings.FloorCount.ToString(), null);
        // Type 1 is shown as dynamic and 2 as static; any other value is shown as both.
        report.Indicator("نوع تحلیل", settings.AnalysisType == 1 ? "دینامیکی" : (settings.AnalysisType == 2 ? "استاتیکی" : "هر دو"), null);
        report.Indicator("طبقات مشکل‌دار (استاتیکی)", staticProblems.ToString(), staticProblems > 0 ? "fail" : "pass");
        report.Indicator("طبقات مشکل‌دار (دینامیکی)", dynamicProblems.ToString(), dynamicProblems > 0 ? "fail" : "pass");

        int staticUpgrades = (staticReport != null) ? staticReport.UpgradedColumnsCount : 0;
        int dynUpgrades = (dynamicReport != null) ? dynamicReport.UpgradedColumnsCount : 0;
        // Upgraded columns appear only when either report has some, as one summed warning
        // indicator.
        if (staticUpgrades > 0 || dynUpgrades > 0)
        {
            report.Indicator("ستون‌های ارتقا یافته", (staticUpgrades + dynUpgrades).ToString(), "warning");
        }

        // ---- بخش مبانی آیین‌نامه‌ای ----
        report.Section("مبانی آیین‌نامه‌ای", level: 1);
        if (e4)
        {
            report.Paragraph("مطابق بند ۳-۵ آیین‌نامه ۲۸۰۰ ویرایش چهارم، تغییرمکان جانبی نسبی غیرخطی هر طبقه از رابطهٔ ۳-۱۱ به دست می‌آید و نباید از حد مجاز بند ۳-۵-۲ تجاوز نماید:");
            report.Formula("Δ_M = Cd × Δ_eu", "رابطهٔ ۳-۱۱ — Cd از جدول ۳-۴؛ بی تقسیم بر ضریب اهمیت");
            report.Formula("Δ_M / h ≤ Δa / h", "بند ۳-۵-۲ — ساختمان‌های تا ۵ طبقه \u200F۰٫۰۲۵h؛ سایر ساختمان‌ها \u200F۰٫۰۲۰h");
            report.Reference("منبع: آیین‌نامه طراحی ساختمان‌ها در برابر زلزله (استاندارد ۲۸۰۰)، ویرایش چهارم، بند ۳-۵، رابطهٔ ۳-۱۱");
            report.Note("تعداد طبقات از تراز پایه تا بام شمرده شده و خرپشته فقط وقتی طبقه است که وزنش از ۲۵٪ وزن بام بیشتر باشد (تبصرهٔ بند ۳-۳-۶)؛ خرپشتهٔ سبک بخشی از بام است و دریفتش جدا کنترل نشده. برای دریفت، برش پایه بی سقف ۱٫۲۵ زمان تناوب حساب شده (بند ۳-۵-۳) جز در ساختمان‌های با اهمیت خیلی زیاد، و برش پایهٔ حداقل رعایت شده است. همپایه‌سازی طیف با ۸۵٪ / ۹۰٪ / ۱۰۰٪ برش استاتیکی انجام شده (بند ۳-۴-۱-۴). ترکیب ۳۰٪ دو امتداد در دریفت و تبصره‌های جدول ۳-۵ ویرایش پنجم در ویرایش چهارم نیستند.", "info", "نکته آیین‌نامه‌ای");
            report.Note("حد مجاز این ساختمان — امتداد X: " + limitX.Describe() + " | امتداد Y: " + limitY.Describe(), "info", "حد مجاز محاسبه‌شده");
            report.EndSection();
        }
        else
        {
            report.Paragraph("مطابق بند ۳-۱۲ آیین‌نامه ۲۸۰۰ ویرایش پنجم، تغییرمکان جانبی نسبی طرح هر طبقه، که اختلاف بین تغییرمکان‌های جانبی مراکز جرم کف‌های بالا و پایین آن طبقه است، از رابطهٔ ۳-۱۹ به دست می‌آید و نباید از حد مجاز جدول ۳-۵ تجاوز نماید:");
            report.Formula("Δ_M = Cd × Δ_eu / Ie", "رابطهٔ ۳-۱۹ — تغییرمکان جانبی نسبی طرح از تغییرمکان ارتجاعی تحلیل");
            report.Formula("Δ_M / h ≤ Δa / h", "جدول ۳-۵ — حد مجاز بر حسب گروه اهمیت: گروه۱ \u200F۰٫۰۱۰h، گروه۲ \u200F۰٫۰۱۵h، گروه۳ \u200F۰٫۰۲۰h، گروه۴ \u200F۰٫۰۲۵h");
            report.Reference("منبع: آیین‌نامه طراحی ساختمان‌ها در برابر زلزله (استاندارد ۲۸۰۰)، ویرایش پنجم، بند ۳-۱۲، رابطهٔ ۳-۱۹ و جدول ۳-۵");
            report.Note("در ویرایش پنجم حد مجاز دریفت به دوره تناوب یا تعداد طبقات وابسته نیست، بلکه از گروه اهمیت ساختمان می‌آید. بزرگ‌نمایی تغییرمکان هم با ضریب Cd جدول ۳-۱ انجام می‌شود (در ویرایش چهارم ۰٫۷Ru بود). دو تبصرهٔ جدول ۳-۵ نیز اعمال شده‌اند: تقسیم حد بر ضریب نامعینی ρ در سیستم‌های تنها قاب خمشی (تبصرهٔ ۱)، و محدودسازی حد به ۰٫۰۱۲۵h و ۰٫۰۱۵h در حضور قاب خمشی متوسط یا معمولی (تبصرهٔ ۳).", "info", "نکته آیین‌نامه‌ای");
            report.Note("حد مجاز این ساختمان — امتداد X: " + limitX.Describe() + " | امتداد Y: " + limitY.Describe(), "info", "حد مجاز محاسبه‌شده");
            report.EndSection();
        }

        // ---- جدول پارامترهای ورودی ----
        report.Section("پارامترهای ورودی تحلیل", level: 1);
        report.Paragraph("جدول ۱ پارامترهای ورودی استفاده شده در این تحلیل را نشان می‌دهد.");
        var inputTable = new ReportTable("پارامترهای ورودی تحلیل دریفت", new[] { "پارامتر", "مقدار", "واحد", "توضیحات" });
        inputTable.SetWidths(new[] { 3, 2, 1, 4 });
        inputTable.DescribeAbove("پارامترهای زیر بر اساس تنظیمات کاربر و آیین‌نامه ۲۸۰۰ " + edLabel + " تعیین شده‌اند.");
        // A missing parameter set falls back to a new BuildingParameters, so the importance rows
        // still print.
        var bp = settings.BuildingParameters ?? new BuildingParameters();
        if (e4)
        {
            inputTable.AddRow("تعداد طبقات (بند ۳-۵-۲)", limitX.StoryCount, "—", "از تراز پایه تا بام، خرپشته فقط اگر > ۲۵٪ وزن بام");
            inputTable.AddRow("ضریب Cd امتداد X", limitX.Cd.ToString("F2"), "—", "جدول ۳-۴ — بزرگ‌نمایی تغییرمکان سیستم امتداد X (رابطهٔ ۳-۱۱)");
            inputTable.AddRow("ضریب Cd امتداد Y", limitY.Cd.ToString("F2"), "—", "جدول ۳-۴ — بزرگ‌نمایی تغییرمکان سیستم امتداد Y (رابطهٔ ۳-۱۱)");
            // Edition 4 shows a single allowable ratio, taken from the X limit.
            inputTable.AddRow("حد مجاز", limitX.AllowableRatio().ToString("F4"), "×h", "بند ۳-۵-۲ — تا ۵ طبقه ۰٫۰۲۵، بقیه ۰٫۰۲۰");
            inputTable.AddRow("گروه اهمیت ساختمان", ToFa(bp.ImportanceGroup), "—", "گروه ۱: سقف ۱٫۲۵ زمان تناوب در دریفت برقرار (بند ۳-۵-۳)");
        }
        else
        {
            inputTable.AddRow("گروه اهمیت ساختمان", ToFa(bp.ImportanceGroup), "—", "جدول ۳-۵ — تعیین‌کنندهٔ حد مجاز دریفت");
            inputTable.AddRow("ضریب اهمیت Ie", bp.ImportanceFactor.ToString("F1"), "—", "جدول ۱-۱ — مخرج رابطهٔ ۳-۱۹");
            inputTable.AddRow("ضریب Cd امتداد X", limitX.Cd.ToString("F2"), "—", "جدول ۳-۱ — بزرگ‌نمایی تغییرمکان سیستم امتداد X");
            inputTable.AddRow("ضریب Cd امتداد Y", limitY.Cd.ToString("F2"), "—", "جدول ۳-۱ — بزرگ‌نمایی تغییرمکان سیستم امتداد Y");
            // Each direction's ρ is shown with two decimals in one cell.
            inputTable.AddRow("ضریب نامعینی ρ", "X: " + settings.RhoX.ToString("F2") + "، Y: " + settings.RhoY.ToString("F2"), "—", "تبصرهٔ ۱ جدول ۳-۵ — هر امتداد با ρ ِ خودش؛ یک یعنی بی‌اثر");
            inputTable.AddRow("حد مجاز امتداد X", limitX.AllowableRatio().ToString("F4"), "×h", "Δa/h پس از اعمال تبصره‌ها");
            inputTable.AddRow("حد مجاز امتداد Y", limitY.AllowableRatio().ToString("F4"), "×h", "Δa/h پس از اعمال تبصره‌ها");
            inputTable.AddRow("تعداد طبقات", settings.FloorCount, "—", "از مدل: طبقه‌های بالای تراز پایه، خرپشته هم — در ویرایش ۵ در حد مجاز نقشی ندارد");
        }
        // Whether roof detection was read decides the note on the ignored story. Without it the
        // note is a plain hint; with it the note states, per edition, that the form value was not
        // used.
        bool roofOutcome = RoofStories.Last != null && RoofStories.Last.Read;
        inputTable.AddRow("طبقه نادیده‌گرفته", string.IsNullOrEmpty(settings.IgnoreStory) ? "—" : settings.IgnoreStory, "—",
            !roofOutcome ? "معمولاً خرپشته (Pen)"
            : e4 ? "به کار نرفت — خرپشتهٔ سبک (≤ ۲۵٪) از مدل شناخته و کنار گذاشته شد"
            : "در دریفت و نرمی به کار نرفت — ۲۸۰۰ ویرایش ۵ برای خرپشته معافیتی ندارد");
        // An empty base story name is displayed as Story1.
        inputTable.AddRow("تراز پایه", string.IsNullOrEmpty(settings.BaseStoryName) ? "Story1" : settings.BaseStoryName, "—", "نام طبقه‌ای که به‌عنوان پایه در نظر گرفته شده");
        inputTable.AddRow("نرمی طبقه", settings.EnableSoftStory ? "فعال" : "غیرفعال", "—",
            (e4 ? "ویرایش ۴ بند ۱-۷-۲-ث" : "بند ۳-۳-۲-ث") + " — ۷۰٪ ِ طبقهٔ روی خود / ۸۰٪ ِ میانگینِ سه طبقه");
        // The upgrade iteration limit is appended only when auto upgrade is on.
        inputTable.AddRow("ارتقای خودکار", settings.AutoUpgrade ? "فعال" : "غیرفعال", "—",
            "اول تیرها، سپس " + (settings.UpgradeColumns ? "ستون‌ها" : "بدون ستون") + (settings.AutoUpgrade ? "؛ هر مرحله حداکثر " + ToFa(settings.MaxUpgradeIterations) + " گام" : ""));
        inputTable.DescribeBelow("ارتقای خودکار: در صورت فعال بودن، در طبقاتی که دریفت بیش از حد مجاز است، مقطع تیرها و سپس ستون‌ها پله‌پله بزرگ شده و پس از هر پله تحلیل تکرار می‌شود. عرض تیر از عرض ستون تکیه‌گاه بیشتر نمی‌شود. هر دو جدول استاتیکی و دینامیکی این گزارش از تحلیل پس از آخرین ارتقا ساخته شده‌اند.");
        report.Table(inputTable);

        // جدول طبقه بام/خرپشته (وضعیت تشخیص و تصمیم‌های نرمی/ایزولیشن)
        var rso = RoofStories.Last;
        // The roof summary, table and notes are written inside the input section, which closes
        // only after them.
        if (rso != null && rso.Read)
        {
            report.Paragraph(RoofStories.Summary(rso));
            report.Table(RoofStories.Table(rso));
            foreach (var ch in rso.Changes) report.Note(ch, "info", "اصلاحِ مدل");
            foreach (var wmsg in rso.Warnings) report.Note(wmsg, "warning", "بام و خرپشته");
        }
        report.EndSection();

        // ---- بخش‌های تحلیل استاتیکی ----
        if (staticReport != null)
        {
            BuildAnalysisSection(report, staticReport, "استاتیکی", e4);
        }

        // ---- بخش‌های تحلیل دینامیکی ----
        if (dynamicReport != null)
        {
            BuildAnalysisSection(report, dynamicReport, "دینامیکی", e4);
        }

        // ---- نتیجه‌گیری و توصیه‌ها ----
        BuildConclusionSection(report, staticReport, dynamicReport, totalProblematic, e4);
    }

    /// <summary>
    /// Writes one results section for a single report. Build calls it only for non-null reports.
    /// </summary>
    private static void BuildAnalysisSection(Report report, DriftReport rep, string typeName, bool e4)
    {
        int problematicCount = (rep.ProblematicStories != null) ? rep.ProblematicStories.Count : 0;
        // Drift rows repeat per load case and direction, so stories are counted by distinct name;
        // 4 stories in two directions give 8 rows but 4 stories.
        int totalStoriesAnalyzed = (rep.StoryDrifts != null) ? rep.StoryDrifts.Select(s => s.StoryName).Distinct().Count() : 0;

        report.Section("نتایج تحلیل " + typeName, level: 1);
        string stMsg = problematicCount == 0
            ? "در تحلیل " + typeName + "، تمامی " + ToFa(totalStoriesAnalyzed) + " طبقه بررسی‌شده در محدوده مجاز دریفت قرار دارند."
            : "در تحلیل " + typeName + "، از مجموع " + ToFa(totalStoriesAnalyzed) + " طبقه بررسی‌شده، " + ToFa(problematicCount) + " طبقه از حد مجاز دریفت تجاوز کرده است.";
        report.Paragraph(stMsg);

        if (rep.UpgradedColumnsCount > 0)
        {
            report.Note("در طی فرآیند ارتقای خودکار، تعداد " + ToFa(rep.UpgradedColumnsCount) + " ستون در تحلیل " + typeName + " ارتقا یافته‌اند تا دریفت طبقات به مقدار مجاز برسد.", "warning", "ارتقای خودکار");
        }

        // جدول دریفت طبقات
        if (rep.StoryDrifts != null && rep.StoryDrifts.Count > 0)
        {
            var driftTable = new ReportTable("نتایج دریفت طبقات — تحلیل " + typeName, new[] { "ردیف", "طبقه", "ترکیب بار", "جهت", "دریفت ارتجاعی Δeu/h", "تغییرمکان طرح ΔM/h", "حد مجاز Δa/h", "وضعیت" });
            driftTable.SetWidths(new[] { 1, 2, 3, 1, 2, 2, 2, 2 });
            driftTable.DescribeAbove("جدول زیر مقادیر حداکثر دریفت هر طبقه تحت زلزله‌های جهت X و Y را در تحلیل " + typeName + " نمایش می‌دهد. ستون «تغییرمکان طرح» از " + (e4 ? "رابطهٔ ۳-۱۱ ویرایش ۴ (Cd·Δeu)" : "رابطهٔ ۳-۱۹ (Cd·Δeu/Ie)") + " به دست آمده و ستون «وضعیت» مقایسهٔ آن با حد مجاز " + (e4 ? "بند ۳-۵-۲" : "جدول ۳-۵ همان امتداد") + " است.");
            // Row numbers start at 1 and are shown in Persian digits. The status cell comes from
            // HasProblem, not from comparing the printed ratios.
            int rowId = 1;
            foreach (var item in rep.StoryDrifts)
            {
                var statusCell = item.HasProblem ? ReportCell.Fail("NOT OK") : ReportCell.Pass("OK");
                driftTable.AddRow(ToFa(rowId++), item.StoryName ?? "—", item.LoadCase ?? "—", item.Direction ?? "—", item.MaxDrift.ToString("F6"), item.DriftRatio.ToString("F6"), item.AllowableRatio.ToString("F4"), statusCell);
            }
            driftTable.DescribeBelow("هر سه ستون عددی بی‌بعدند: «دریفت ارتجاعی» همان ستون Drift ایتبس (Δeu/h) است، " + (e4 ? "«تغییرمکان طرح» حاصل رابطهٔ ۳-۱۱ ویرایش ۴، و «حد مجاز» مقدار بند ۳-۵-۲ (تعداد طبقات) برای " : "«تغییرمکان طرح» حاصل رابطهٔ ۳-۱۹ ویرایش ۵، و «حد مجاز» مقدار جدول ۳-۵ برای ") + "گروه اهمیت همین ساختمان در همان امتداد. اگر تغییرمکان طرح از حد مجاز بیشتر شود، طبقه به‌عنوان «مشکل‌دار» علامت‌گذاری می‌شود.");
            report.Table(driftTable);
        }

        // فهرست طبقات مشکل‌دار
        if (problematicCount > 0)
        {
            // The problem list and its remedies appear only when at least one story failed in this
            // report.
            report.Paragraph("طبقات زیر در تحلیل " + typeName + " از حد مجاز دریفت تجاوز کرده‌اند:", true);
            string storiesList = string.Join("، ", rep.ProblematicStories.ToArray());
            report.Note("طبقات مشکل‌دار: " + storiesList + "\n\nبرای رفع این مشکل، می‌توان از روش‌های زیر استفاده کرد:\n• افزایش ابعاد ستون‌ها در طبقات مشکل‌دار\n• افزایش سختی جانبی با اضافه کردن دیوار برشی یا بادبند\n• کاهش وزن سازه در طبقات بالاتر", "danger", "اقدامات توصیه‌شده");
        }
        report.EndSection();
    }

    private static void BuildConclusionSection(Report report, DriftReport staticReport, DriftReport dynamicReport, int totalProblematic, bool e4)
    {
        report.Section("نتیجه‌گیری و توصیه‌ها", level: 1);

        // The verdict uses the summed count from Build, so any failing entry in either report
        // gives the not-approved text.
        if (totalProblematic == 0)
        {
            report.Paragraph("بر اساس تحلیل‌های انجام‌شده، تمامی طبقات سازه از نظر تغییرمکان جانبی نسبی در محدوده مجاز آیین‌نامه ۲۸۰۰ " + (e4 ? "ویرایش ۴" : "ویرایش ۵") + " قرار دارند و نیاز به اصلاح ندارند.");
            report.Note(e4 ? "سازه از نظر بند ۳-۵ آیین‌نامه ۲۸۰۰ ویرایش ۴ مورد تایید است." : "سازه از نظر بند ۳-۱۲ آیین‌نامه ۲۸۰۰ ویرایش ۵ مورد تایید است.", "success", "تایید نهایی");
        }
        else
        {
            report.Paragraph("بر اساس نتایج این گزارش، تعداد " + ToFa(totalProblematic) + " مورد از طبقات سازه از حد مجاز دریفت تجاوز کرده‌اند. لازم است اقدامات اصلاحی زیر بررسی گردد:");
            report.Paragraph("• بازنگری در ابعاد سکشن ستون‌ها و افزایش آن‌ها در طبقات مشکل‌دار");
            report.Paragraph("• بررسی امکان اضافه کردن دیوارهای برشی یا بادبند برای افزایش سختی جانبی");
            report.Paragraph("• کاهش بار جانبی با کاهش جرم طبقات بالاتر در صورت امکان");
            report.Paragraph("• اجرای مجدد تحلیل پس از اعمال تغییرات و اطمینان از قبول کنترل");
            report.Note("تا رفع موارد مذکور، سازه از نظر کنترل دریفت تایید نمی‌شود.", "danger", "وضعیت نهایی");
        }

        // خلاصهٔ اقدام‌های خودکار و پیشنهادهای دست‌نیاز مهندس
        var repForLog = (dynamicReport != null) ? dynamicReport : staticReport;
        // The dynamic report is preferred, matching RebuildAfterLadder, which copies the upgrade
        // log onto the dynamic report first. With neither report, the automatic-actions part is
        // skipped.
        if (repForLog != null)
        {
            if (repForLog.UpgradeLog != null && repForLog.UpgradeLog.Count > 0)
            {
                report.Paragraph("اقدامات خودکارِ انجام‌شده (ارتقای مقاطع):", true);
                foreach (string line in repForLog.UpgradeLog) report.Paragraph("• " + line);
            }
            // Listed stories get a danger note with remedies that are left for the engineer.
            if (repForLog.StoriesNeedingSuggestions != null && repForLog.StoriesNeedingSuggestions.Count > 0)
            {
                string nSugg = string.Join("، ", repForLog.StoriesNeedingSuggestions.ToArray());
                report.Note("در طبقاتِ زیر، ارتقای خودکارِ تیر/ستون برای رفعِ دریفت کافی نبود: " + nSugg +
                    "\n\nراهکارهای پیشنهادی (نیازمندِ تصمیمِ مهندس، به‌صورت خودکار اعمال نشد):\n" +
                    "• استفاده از دیوار برشی برای افزایش سختی جانبی\n" +
                    "• استفاده از ستون کتیبه‌ای (کتابی)\n" +
                    "• کاهش ارتفاع طبقه\n" +
                    "• افزایش مقاومت فشاری بتن (f'c)", "danger", "پیشنهاد برای طبقاتِ حل‌نشده");
            }
        }
        report.EndSection();
    }

    /// <summary>
    /// Replaces ASCII digits with Persian digits and keeps any other character, so -12 becomes -۱۲.
    /// The map is rebuilt on every call.
    /// </summary>
    private static string ToFa(int n)
    {
        var map = new Dictionary<char, char> { { '0', '۰' }, { '1', '۱' }, { '2', '۲' }, { '3', '۳' }, { '4', '۴' }, { '5', '۵' }, { '6', '۶' }, { '7', '۷' }, { '8', '۸' }, { '9', '۹' } };
        string s = n.ToString();
        StringBuilder sb = new StringBuilder();
        foreach (char c in s) sb.Append(map.ContainsKey(c) ? map[c] : c);
        return sb.ToString();
    }
}
