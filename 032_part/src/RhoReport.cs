/*
 * Turns a finished redundancy-factor result into a Persian report through the SDK report builder,
 * with one of two layouts chosen by code edition. Build opens the report and works out the
 * pass/warning state and formatted ρ strings once. It then either passes them to Edition4 and
 * returns, or writes the Edition 5 header, code basis, per-axis records, method, reasons and
 * conclusion in that order. Both layouts call Direction for each non-null axis, X before Y, to add
 * that axis's story, removal and torsion tables. Section and EndSection calls come in strict
 * pairs, so any new block must keep that pairing.
 */
using System;
using Etabs.Sdk;

/// <summary>
/// Report of the redundancy factor ρ of Standard 2800 (Edition 5 clause 3-5,
/// Edition 4 clause 3-3-2).
/// </summary>
public static class RhoReport
{
    /// <summary>
    /// Writes into the report obtained from output and computes nothing beyond thresholds, products
    /// and formatting, so every number comes from result. result.Limits is enumerated without a
    /// null check and must be non-null. Reasons, X, Y and the critical story and member names may
    /// be null.
    /// </summary>
    public static void Build(ControlResult output, RhoResult result)
    {
        // All later calls, including those inside Edition4 and Direction, write into this one
        // report object.
        var report = output.BeginReport();

        // The 1.01 threshold lets a computed factor of 1.0 pass, while 1.2 or 1.3 sets over to
        // true. over then drives the warning status, the headline wording and the conclusion.
        bool over = result.RhoCoefficient > 1.01;
        string status = over ? "warning" : "pass";
        // One decimal matches the values the factor takes: 1.0, 1.2 and 1.3 print as "1.0", "1.2"
        // and "1.3".
        string rho = result.RhoCoefficient.ToString("F1");
        string required = result.RequiredRho.ToString("F1");
        // The passing headline prints a fixed ۱٫۰ rather than rho, so on a pass the required value
        // appears only in its own indicator and in the conclusion.
        string headline = over
            ? "ضریب نامعینی ρ = " + rho + " تعیین شد — سازه باید با این ضریب طراحی شود."
            : "ضریب نامعینی ρ = ۱٫۰ تعیین شد — سازه از این نظر مطلوب است.";

        // Edition 4 reuses the headline, status and formatted ρ computed above and then returns,
        // so nothing below this line is written for an Edition 4 result.
        if (result.IsEdition4) { Edition4(report, result, over, status, headline, rho); return; }

        /* ------------------------------------------------------------ header */

        report.SetSubtitle("مطابق بند ۳-۵ آیین‌نامه ۲۸۰۰ ویرایش ۵");
        report.SetHeadline(headline, status);
        report.SummaryParagraph(
            "ضریب نامعینی (ρ) معیاری از قابلیت سازه برای توزیع مجدد بارها در صورت خرابی یک " +
            "عضو است. ساختمان‌هایی که سیستم مقاوم لرزه‌ای آن‌ها نامعینی کافی ندارد باید برای " +
            "نیروی جانبی بیشتری طراحی شوند؛ نیروی زلزلهٔ آن امتداد در ضریب ρ ضرب می‌شود. " +
            "مقدار این ضریب در ویرایش پنجم به گروه طراحی لرزه‌ای ساختمان بستگی دارد (جدول ۳-۲).");
        // The overall factor gets its status from over, independently of the per-axis indicators.
        report.Indicator("ضریب نامعینی (ρ)", rho, over ? "warning" : "pass");
        // Per-axis factors are shown only when both axes were evaluated. If either axis is null,
        // neither indicator appears, although Direction still writes the axis that exists.
        if (result.X != null && result.Y != null)
        {
            // Each axis uses the same 1.01 threshold, so one axis can warn while the other passes.
            report.Indicator("ρ امتداد X", result.X.Rho.ToString("F1"), result.X.Rho > 1.01 ? "warning" : "pass");
            report.Indicator("ρ امتداد Y", result.Y.Rho.ToString("F1"), result.Y.Rho > 1.01 ? "warning" : "pass");
        }
        report.Indicator("گروه طراحی لرزه‌ای", RedundancyFactor.Label(result.DesignCategory));
        // required is the Table 3-2 value for the design category. It is shown even when the
        // structure passes, so the reader sees what would apply on failure.
        report.Indicator("ρ لازم طبق جدول ۳-۲", required);
        // Irregularity gets a warning status when set and no status (null) otherwise, unlike the
        // pass/warning pair used for ρ.
        report.Indicator("سازه نامنظم", result.IsIrregular ? "بله" : "خیر", result.IsIrregular ? "warning" : null);
        report.Indicator("شرایط اعمال ضریب برقرار", result.ConditionMet ? "بله" : "خیر");
        report.Indicator("مدت زمان تحلیل", result.DurationMinutes.ToString("F2") + " دقیقه");
        // Critical story and member rows are skipped when null, empty or whitespace, so a run with
        // no governing element shows no blank row.
        if (!string.IsNullOrWhiteSpace(result.CriticalStory))
            report.Indicator("طبقه بحرانی", result.CriticalStory);
        if (!string.IsNullOrWhiteSpace(result.CriticalMember))
            report.Indicator("عضو بحرانی", result.CriticalMember);

        /* ------------------------------------------------------------- basis */

        report.Section("مبانی آیین‌نامه‌ای", 1);
        report.Paragraph(
            "مطابق بند ۳-۵-۱ آیین‌نامه ۲۸۰۰ ویرایش پنجم، ساختمان‌هایی که سیستم مقاوم لرزه‌ای آن‌ها " +
            "نامعینی کافی ندارد باید برای نیروی جانبی بیشتری طراحی شوند. برای این منظور، نیروی " +
            "زلزلهٔ هر یک از دو امتداد متعامد ساختمان که فاقد نامعینی کافی است باید در ضریب ρ ضرب " +
            "شود. این ضریب می‌تواند در دو امتداد متفاوت باشد.");
        report.Formula("E = ρ × QE",
            "نیروی زلزلهٔ امتدادِ فاقدِ نامعینیِ کافی در ضریب ρ ضرب می‌شود — بند ۳-۵-۱");
        report.Paragraph(
            "مقدار ρ از جدول ۳-۲ و بر حسب گروه طراحی لرزه‌ای تعیین می‌شود: برای گروه‌های طراحی " +
            "لرزه‌ای ۱ و ۲ برابر ۱٫۲ و برای گروه طراحی لرزه‌ای ۳ برابر ۱٫۳. در ویرایش چهارم این " +
            "عدد همیشه ۱٫۲ بود.");

        // Table 3-2 is fixed text: one row with the two factor values, independent of result.
        var table = new ReportTable("جدول ۳-۲ — مقدار ضریب ρ برای گروه‌های طراحی لرزه‌ای",
            "گروه‌های طراحی لرزه‌ای ۱ و ۲", "گروه طراحی لرزه‌ای ۳");
        table.SetWidths(1, 1);
        table.AddRow("۱٫۲", "۱٫۳");
        report.Table(table);

        report.Paragraph("گروه طراحی لرزه‌ای این ساختمان طبق جدول ۲-۶ (بند ۲-۷) و از روی گروه " +
                         "اهمیت ساختمان و پارامترهای طیف طرح تعیین شده است:", true);
        // The Ie products are computed here rather than read from result. For example, Ie = 1.2
        // and SDS = 0.5 print Ie · SDS as 0.600.
        var detail = new ReportTable("پارامترهای تعیین گروه طراحی لرزه‌ای", "پارامتر", "مقدار", "مرجع");
        detail.SetWidths(3, 2, 3);
        detail.AddRow("SDS", result.SDS.ToString("F3"), "بند ۲-۴");
        detail.AddRow("SD1", result.SD1.ToString("F3"), "بند ۲-۴");
        detail.AddRow("Ie · SDS", (result.ImportanceFactor * result.SDS).ToString("F3"), "جدول ۲-۶");
        detail.AddRow("Ie · SD1", (result.ImportanceFactor * result.SD1).ToString("F3"), "جدول ۲-۶");
        detail.AddRow("Ie · S1", (result.ImportanceFactor * result.S1).ToString("F3"), "جدول ۲-۶");
        detail.AddRow("گروه اهمیت ساختمان", result.ImportanceGroup.ToString(), "بند ۱-۴-۱");
        detail.AddRow("گروه طراحی لرزه‌ای", RedundancyFactor.Label(result.DesignCategory), "جدول ۲-۶");
        detail.DescribeBelow(
            "مرزهای جدول ۲-۶: اگر Ie·S1 بزرگ‌تر از ۰٫۶ باشد، ساختمان در هر گروه اهمیتی در گروه " +
            "طراحی لرزه‌ای ۳ قرار می‌گیرد. در غیر این صورت، ساختمان‌های با اهمیت «خیلی زیاد» در " +
            "گروه ۳، «زیاد» در گروه ۲، و «متوسط و کم» بر حسب Ie·SDS و Ie·SD1 در گروه ۱ یا ۲ " +
            "قرار می‌گیرند.");
        report.Table(detail);

        // These notes restate the clause text for the reader; they do not report whether the
        // conditions held for this model.
        report.Note(
            "بند ۳-۵-۲-الف: ρ در هر امتداد ۱٫۰ است اگر در همهٔ طبقه‌هایی که برششان بیش از ۳۵٪ " +
            "برش پایه است، اولاً دست‌کم دو دهانهٔ مقاوم جانبی در هر طرف مرکز جرم باشد، و ثانیاً " +
            "حذف هر عضو مطابق جدول ۳-۳ (۱) مقاومت جانبی طبقه را بیش از ۳۵٪ کم نکند و (۲) بر پایهٔ " +
            "تحلیل استاتیکی معادل با پیچش اتفاقی، نامنظمی پیچشی شدید (TIR > ۱٫۴) نسازد. این کنترل " +
            "هر سه را در هر امتداد جدا می‌سنجد؛ مقاومت جانبی طبقه با روش مکانیزم طبقه‌ای (بند ۳-۳-۱-ت) " +
            "حساب می‌شود.", "info", "بند ۳-۵-۲ — شرایط ρ = ۱٫۰");
        report.Note(
            "تبصرهٔ ۴ بند ۳-۵-۲: در ساختمان‌های دارای نامنظمی پیچشی شدید، هر امتدادی که موجب این " +
            "نامنظمی شده باشد مشمول اعمال ضریب ρ مطابق جدول ۳-۲ است.", "warning",
            "نامنظمی پیچشی شدید");
        report.Note(
            "بند ۳-۵-۳: در این موارد ρ را می‌توان برابر ۱٫۰ گرفت — محاسبهٔ تغییرمکان جانبی " +
            "(بند ۳-۱۲)، آثار مرتبهٔ دوم P-Δ و P-δ، نیروی جانبی طراحی دیافراگم (بند ۳-۱۳-۳)، " +
            "طراحی جمع‌کننده‌ها و وصله‌ها و اتصالاتی که نیرویشان با ضریب اضافه‌مقاومت Ωo " +
            "تشدید می‌شود، طراحی اعضا و اتصالات تشدیدشده با Ωo، طراحی دیوارهای سازه‌ای تحت نیروی " +
            "عمود بر صفحه و اجزاء مهارکنندهٔ آن‌ها، و نیروی قائم ناشی از زلزله (بند ۳-۹-۵). پس " +
            "عددِ این گزارش را در آن محاسبات اعمال نکنید.", "info", "بند ۳-۵-۳ — موارد معاف");
        report.Reference("منبع: آیین‌نامه طراحی ساختمان‌ها در برابر زلزله (استاندارد ۲۸۰۰)، " +
                         "ویرایش پنجم، بند ۳-۵ و جدول ۳-۲؛ گروه طراحی لرزه‌ای: بند ۲-۷ و جدول ۲-۶");
        report.EndSection();

        /* ------------------------------------------------------------ per axis */

        foreach (var outcome in new[] { result.X, result.Y })
        {
            // Axes are written X then Y, and a null axis is skipped, so a one-axis run yields a
            // single axis section.
            if (outcome != null) Direction(report, outcome);
        }

        /* ---------------------------------------------------------- method */

        if (result.X != null)
        {
            // The method section is written only when the X axis was evaluated, so a result with
            // only Y gets no method section.
            report.Section("روش محاسبه و فرض‌ها", 1);
            report.Formula("V_طبقه = Σ (C_بالا + C_پایین) / h + Σ Vn_دیوار",
                           "مقاومت جانبی طبقه با مکانیزم طبقه‌ای — بند ۳-۳-۱-ت");
            report.Paragraph("C در هر سر ستون = کمینهٔ Mn ستون و سهمِ ستون از Σ Mn تیرهای آن " +
                             "گره (نصف، اگر ستون از آن سوی گره ادامه دارد). پای ستون گیردار: " +
                             "Mn ستون؛ مفصلی: صفر. هر دو جهتِ تاب خوردن حساب می‌شوند و بیشترین کاهش ملاک است.", false);
            report.Paragraph("• تیر: Mn = As·fy·(d − a/2) از آرماتور طراحی‌شدهٔ ایتبس در هر سر؛ " +
                             "بال تیر T و آرماتور فشاری نادیده.", false);
            report.Paragraph("• ستون: سازگاری کرنش (εcu = ۰٫۰۰۳، بلوک ویتنی) در بار محوری " +
                             "1.0D + 0.5L، با چیدمان میلگرد مقطع و مساحت طراحی‌شده.", false);
            report.Paragraph("• دیوار: Vn = Acv(αc√f'c + ρt·fy) ≤ 0.66Acv√f'c طبق ACI 318-14 " +
                             "بند ۱۸-۱۰-۴، با ρt = ۰٫۰۰۲۵ (حداقل) چون API ایتبس طراحی دیوار ندارد؛ " +
                             "محدودیت خمشی دیوار نادیده.", false);
            report.Paragraph("• همهٔ ظرفیت‌ها اسمی‌اند (بدون φ). چون معیار «درصد کاهش» است، " +
                             "فرض‌های یکسان تا حد زیادی از صورت و مخرج حذف می‌شوند.", false);
            report.Paragraph("• حذف برای پیچش: تیر با رهاسازی M2 و M3 در دو سر؛ دیوار با ضریب " +
                             "سختی ۰٫۰۰۱ (جرم و وزن دست‌نخورده).", false);
            report.Paragraph("• بند ۳-۵-۲-ب (ساختمان منظم با دو دهانه در قاب‌های پیرامونی) " +
                             "سنجیده نمی‌شود؛ فقط راهِ دیگری به ρ = ۱ است و نبودنش حکم را محافظه‌کارانه نگه می‌دارد.", false);
            // Model-specific limitations from result.Limits follow the fixed assumptions as bullet
            // paragraphs; an empty list adds nothing.
            foreach (string limit in result.Limits) report.Paragraph("• " + limit, false);
            report.EndSection();
        }

        /* ----------------------------------------------------------- reasons */

        if (result.Reasons != null && result.Reasons.Count > 0)
        {
            // The section appears only when Reasons has at least one entry, and reasonNo numbers
            // the entries from 1 in list order.
            report.Section("دلایل تعیین ضریب", 1);
            report.Paragraph("دلایل زیر در تعیین ضریب ρ نقش داشتند:", false);
            int reasonNo = 1;
            foreach (string reason in result.Reasons)
            {
                report.Paragraph(reasonNo + ". " + reason, false);
                reasonNo++;
            }
            report.EndSection();
        }

        /* ------------------------------------------------------ conclusion */

        report.Section("نتیجه‌گیری", 1);
        // over selects the conclusion: either a warning note requiring the load combinations to
        // carry rho, or a success note.
        if (over)
        {
            // The running sentence uses LabelFa for the design category, while the indicators and
            // the detail table use Label.
            report.Paragraph(
                "بر اساس شرایط سازه و آیین‌نامه ۲۸۰۰ ویرایش ۵، ضریب نامعینی ρ = " + rho +
                " تعیین شد (" + RedundancyFactor.LabelFa(result.DesignCategory) + "، جدول ۳-۲). این ضریب " +
                "در ترکیبات بارگذاری زلزلهٔ سازه اعمال می‌شود.", false);
            report.Note("ترکیبات بار باید با ضریب ρ = " + rho + " اصلاح شوند، جز در موارد معافِ " +
                        "بند ۳-۵-۳ که در بخش مبانی فهرست شده‌اند.", "warning", "اقدام لازم");
        }
        else
        {
            // On a pass the paragraph still quotes required, so the reader sees which factor a
            // failing structure would carry.
            report.Paragraph(
                "سازه از نظر نامعینی مطلوب است و ضریب ρ = ۱٫۰ پذیرفته می‌شود. اگر شرایط سازه " +
                "رد می‌شد، ضریب لازم " + required + " می‌بود.", false);
            report.Note("کنترل ضریب نامعینی با موفقیت انجام شد.", "success");
        }
        // Closes the conclusion. Every Section above has a matching EndSection, including those
        // inside the conditional blocks.
        report.EndSection();
    }

    /* ------------------------------------------------------------ Edition 4 */
    /*
     * Edition 4 has no design categories and a single factor: ρ = 1.2 unless the
     * building satisfies clause 3-3-2-2 in BOTH axes.
     */

    private static void Edition4(Etabs.Sdk.Report report, RhoResult result, bool applied,
                                string status, string headline, string rhoText)
    {
        // applied is Build's over flag, and status, headline and rhoText are the strings Build
        // prepared, so Build's 1.01 threshold governs this layout too.
        report.SetSubtitle("مطابق بند ۳-۳-۲ آیین‌نامه ۲۸۰۰ ویرایش ۴");
        report.SetHeadline(headline, status);
        report.SummaryParagraph(
            "ضریب نامعینی (ρ) معیاری از قابلیت سازه برای توزیع مجدد بارها در صورت خرابی یک " +
            "عضو است. در ویرایش چهارم، بار جانبیِ ساختمانی که سیستم مقاوم جانبی آن در دو " +
            "جهت عمود بر هم نامعینی کافی ندارد با ضریب ثابتِ ρ = ۱٫۲ افزایش داده می‌شود " +
            "(بند ۳-۳-۲-۱).");
        // The overall indicator follows applied with the same pass/warning pair as the Edition 5
        // header.
        report.Indicator("ضریب نامعینی (ρ)", rhoText, applied ? "warning" : "pass");
        if (result.X != null && result.Y != null)
        {
            report.Indicator("ρ امتداد X", result.X.Rho.ToString("F1"),
                             result.X.Rho > 1.01 ? "warning" : "pass");
            report.Indicator("ρ امتداد Y", result.Y.Rho.ToString("F1"),
                             result.Y.Rho > 1.01 ? "warning" : "pass");
            // The route shown follows PlanRegular: a plan-regular building is reported under route
            // الف (bay counting), and any other building under route ب (member removal).
            report.Indicator("راهِ بند ۳-۳-۲-۲",
                result.PlanRegular ? "الف — منظم در پلان" : "ب — سایر ساختمان‌ها");
        }
        report.Indicator("ρ لازم طبق بند ۳-۳-۲-۱", result.RequiredRho.ToString("F1"));
        // A negative StoryCount hides this row. Otherwise the story count and the height above
        // base level appear together, marked pass when Exempt is set and with no status otherwise.
        if (result.StoryCount >= 0)
        {
            report.Indicator("طبقه‌ها / ارتفاع از تراز پایه",
                            result.StoryCount + " / " + result.Height.ToString("F2") + " m",
                            result.Exempt ? "pass" : null);
        }
        report.Indicator("سازه نامنظم (فرم)", result.IsIrregular ? "بله" : "خیر", result.IsIrregular ? "warning" : null);
        report.Indicator("شرایط اعمال ضریب برقرار", result.ConditionMet ? "بله" : "خیر");
        report.Indicator("مدت زمان تحلیل", result.DurationMinutes.ToString("F2") + " دقیقه");
        if (!string.IsNullOrWhiteSpace(result.CriticalStory))
            report.Indicator("طبقه بحرانی", result.CriticalStory);
        if (!string.IsNullOrWhiteSpace(result.CriticalMember))
            report.Indicator("عضو بحرانی", result.CriticalMember);

        report.Section("مبانی آیین‌نامه‌ای", 1);
        report.Paragraph(
            "مطابق بند ۳-۳-۲-۱ آیین‌نامه ۲۸۰۰ ویرایش چهارم، ساختمان‌هایی که سیستم مقاوم جانبی " +
            "آن‌ها در دو جهت عمود بر هم دارای نامعینی کافی نیستند باید برای بار جانبی بیشتری " +
            "طراحی شوند؛ بار جانبی با ضریب ρ برابر ۱٫۲ افزایش داده می‌شود. ویرایش چهارم گروه " +
            "طراحی لرزه‌ای ندارد و این ضریب برای همهٔ ساختمان‌ها یکی است؛ این برنامه یک ضریب " +
            "برای ساختمان می‌دهد (اگر یک امتداد رد شود، هر دو ۱٫۲).");
        report.Formula("E = ρ × QE ،  ρ = ۱٫۲", "بند ۳-۳-۲-۱ ویرایش ۴");
        report.Note(
            "بند ۳-۳-۲-۲: ρ = ۱٫۰ است اگر — الف) در ساختمان‌های منظم در پلان، در طبقه‌هایی که " +
            "برش آن‌ها از ۳۵٪ برش پایه تجاوز می‌کند، دست‌کم دو دهانهٔ سیستم مقاوم جانبی در هر " +
            "سمت مرکز جرم، در هر دو امتداد عمود بر هم، موجود باشد (در دیوار برشی تعداد دهانه = " +
            "طول دیوار ÷ ارتفاع آن در طبقه)؛ ب) در سایر ساختمان‌ها، در همان طبقه‌ها، حذف جزئی " +
            "از سیستم مقاوم جانبی مطابق جدول ۳-۲ مقاومت جانبی طبقه را بیش از ۳۳٪ کم نکند و " +
            "نامنظمی شدید پیچشی (بند ۱-۷-۱) ایجاد نکند.",
            "info", "بند ۳-۳-۲-۲ — شرایط ρ = ۱٫۰");
        // The plan-regularity explanation is printed only when PlanRegularWhy is non-empty. The
        // same paragraph says which plan irregularities come from the form checkbox instead.
        if (!string.IsNullOrEmpty(result.PlanRegularWhy))
        {
            report.Paragraph("منظم بودن در پلان: " + (result.PlanRegular ? "بله" : "خیر") +
                " — " + result.PlanRegularWhy +
                ". نامنظمی‌های پلانیِ هندسی، دیافراگم، خارج از صفحه و غیرموازی را برنامه نمی‌سنجد؛ " +
                "از کادرِ «سازه نامنظم است» ِ فرم.", true);
        }
        // Edition 4 Table 3-2 lists the removal to check for each lateral system type; it is fixed
        // text.
        var limits = new ReportTable(
            "جدول ۳-۲ ویرایش ۴ — محدودیت‌های مربوط به ρ = ۱٫۰",
            "نوع سیستم مقاوم جانبی", "الزامات");
        limits.SetWidths(1, 1);
        limits.AddRow("مهاربندی‌شده", "حذف یک مهاربند یا اتصال آن");
        limits.AddRow("دیوار برشی عادی یا همبسته با نسبت ارتفاع به طولِ پایه > ۱", "حذف یک دیوار یا پایه یا اتصالات جمع‌کنندهٔ آن‌ها");
        limits.AddRow("قاب خمشی", "حذف مقاومت خمشی اتصالات دو انتهای یک تیر");
        limits.AddRow("کنسولی", "حذف مقاومت خمشی در اتصال پایهٔ یکی از ستون‌ها");
        report.Table(limits);
        // The exempt cases come from RedundancyFactor.Edition4UnityCases joined with the Persian
        // semicolon. Adding an entry there extends this note without changing this method.
        report.Note(
            "بند ۳-۳-۲-۳: ساختمان‌های با کمتر از ۳ طبقه یا کوتاه‌تر از ۱۰ متر از تراز پایه " +
            "مشمول محدودیت‌های ضریب نامعینی نیستند و ρ = ۱٫۰ است. همچنین در این موارد " +
            "ρ = ۱٫۰ منظور می‌شود: " +
            string.Join("؛ ", RedundancyFactor.Edition4UnityCases) +
            ". پس عددِ این گزارش را در آن محاسبات اعمال نکنید.", "info", "بند ۳-۳-۲-۳ — موارد معاف");
        report.Reference("منبع: آیین‌نامه طراحی ساختمان‌ها در برابر زلزله (استاندارد ۲۸۰۰)، ویرایش " +
                         "چهارم، بند ۳-۳-۲ و جدول ۳-۲");
        report.EndSection();

        // Same per-axis pass as Edition 5: X then Y, with null axes skipped.
        foreach (var outcome in new[] { result.X, result.Y })
        {
            if (outcome != null) Direction(report, outcome);
        }

        if (result.X != null)
        {
            report.Section("روش محاسبه و فرض‌ها", 1);
            // The method text follows the route. Route ب gets the story-mechanism strength formula
            // and removal assumptions; route الف gets the bay-counting rule.
            if (!result.PlanRegular)
            {
                report.Formula("V_طبقه = Σ (C_بالا + C_پایین) / h + Σ Vn_دیوار",
                               "مقاومت جانبی طبقه با مکانیزم طبقه‌ای (همان روشِ ویرایش ۵)");
                report.Paragraph("C در هر سر ستون = کمینهٔ Mn ستون و سهمِ ستون از Σ Mn تیرهای " +
                                 "آن گره (نصف، اگر ستون از آن سوی گره ادامه دارد). پای ستون " +
                                 "گیردار: Mn ستون؛ مفصلی: صفر.", false);
                report.Paragraph("• ظرفیت‌ها اسمی‌اند (بدون φ): تیر As·fy·(d − a/2)؛ ستون با " +
                                 "سازگاری کرنش در 1.0D + 0.5L؛ دیوار ACI 318-14 بند ۱۸-۱۰-۴ با " +
                                 "ρt = ۰٫۰۰۲۵.", false);
                report.Paragraph("• حذف برای پیچش: تیر با رهاسازی M2 و M3 در دو سر؛ دیوار با " +
                                 "ضریب سختی ۰٫۰۰۱.", false);
            }
            else
            {
                report.Paragraph("• راهِ «الف»: دهانه‌ها = تیرهای گیردار میان دو ستونِ هم‌امتداد + " +
                                 "دیوارها با طول ÷ ارتفاع طبقه (بی گردکردن، چون متنِ ویرایش ۴ " +
                                 "گردکردن نمی‌گوید).", false);
            }
            // The light-penthouse rule is printed for both routes.
            report.Paragraph("• خرپشتهٔ سبک (≤ ۲۵٪ وزن بام، تبصرهٔ ۳-۳-۶ ویرایش ۴) بخشی از بام " +
                             "است و طبقهٔ جدا شمرده نمی‌شود.", false);
            foreach (string limit in result.Limits) report.Paragraph("• " + limit, false);
            report.EndSection();
        }
        else if (result.Limits.Count > 0)
        {
            // With no X axis but a non-empty Limits list, the limits still get a short assumptions
            // section. With neither, no section is written.
            report.Section("فرض‌ها", 1);
            foreach (string limit in result.Limits) report.Paragraph("• " + limit, false);
            report.EndSection();
        }

        if (result.Reasons != null && result.Reasons.Count > 0)
        {
            report.Section("دلایل تعیین ضریب", 1);
            int n = 1;
            // n++ yields the current number before incrementing, so reasons read "1. ", "2. " and
            // so on.
            foreach (string reason in result.Reasons) report.Paragraph(n++ + ". " + reason, false);
            report.EndSection();
        }

        report.Section("نتیجه‌گیری", 1);
        // applied is Build's over flag, so this warning conclusion appears exactly when the factor
        // exceeds 1.01.
        if (applied)
        {
            report.Paragraph("بر اساس شرایط سازه و آیین‌نامه ۲۸۰۰ ویرایش ۴، ضریب نامعینی ρ = " +
                rhoText + " تعیین شد (بند ۳-۳-۲-۱). این ضریب در ترکیبات بارگذاری زلزلهٔ سازه اعمال می‌شود.", false);
            report.Note("ترکیبات بار باید با ضریب ρ = " + rhoText + " اصلاح شوند، جز در موارد معافِ " +
                        "بند ۳-۳-۲-۳.", "warning", "اقدام لازم");
        }
        else
        {
            // A passing result is worded by Exempt. An exempt building gets the short or low
            // building exemption text; any other gets the normal pass text, which quotes 1.2 as
            // the failing value.
            report.Paragraph((result.Exempt
                ? "ساختمان کمتر از ۳ طبقه یا کوتاه‌تر از ۱۰ متر از تراز پایه است و مشمول ضریب نامعینی " +
                  "نیست؛ ρ = ۱٫۰ (بند ۳-۳-۲-۳-الف)."
                : "سازه از نظر نامعینی مطلوب است و ضریب ρ = ۱٫۰ پذیرفته می‌شود. اگر شرایط رد می‌شد، " +
                  "ضریب لازم ۱٫۲ می‌بود."), false);
            report.Note("کنترل ضریب نامعینی با موفقیت انجام شد.", "success");
        }
        report.EndSection();
    }

    /// <summary>The record for one axis: per-story shear shares, TIR before removal and
    /// bays, then the worst removals and the torsion after removal.</summary>
    private static void Direction(Etabs.Sdk.Report report, DirectionOutcome o)
    {
        // Opens one axis section titled with the axis name and its factor. The story table below
        // is keyed by the story names in o.ShearShare.
        string axis = AxisExt.Name(o.Axis);
        report.Section("امتداد " + axis + " — ρ = " + o.Rho.ToString("F1"), 1);

        var table = new ReportTable(
            "طبقه‌ها در امتداد " + axis, "طبقه", "برش / برش پایه", "مشمول", "TIR پیش از حذف", "دهانه (− / +)");
        table.SetWidths(2, 2, 1, 2, 2);
        // Rows follow the key order of ShearShare. A story absent from TirBefore or Bays shows "-"
        // in that column.
        foreach (var story in o.ShearShare.Keys)
        {
            bool q = o.Qualifying.Contains(story);
            // The shear share prints as a whole percent: 0.423 becomes "42٪". The (object) casts
            // let each conditional mix a ReportCell.If value with the plain "-" string. The bay
            // cell's condition needs at least two bays on both sides (minus, plus), so counts 3
            // and 1 fail it.
            table.AddRow(
                story,
                (o.ShearShare[story] * 100).ToString("F0") + "٪",
                q ? "بله" : "خیر",
                o.TirBefore.TryGetValue(story, out var tir)
                    ? ReportCell.If(tir.Tir <= 1.4, tir.Tir.ToString("F3"))
                    : (object)"-",
                o.Bays.TryGetValue(story, out var bays)
                    ? ReportCell.If(bays[0] >= 2 && bays[1] >= 2,
                        RedundancyCheck.BaysText(bays[0]) + " / " + RedundancyCheck.BaysText(bays[1]))
                    : (object)"-"
            );
        }
        // The caption follows the edition and, for Edition 4, the route. The Edition 5 caption
        // counts wall bays as the floor of length over story height.
        table.DescribeBelow(
            o.Edition4
                ? "طبقهٔ مشمول: برش بیش از ۳۵٪ برش پایه (خرپشتهٔ سبک کنار است). TIR از حالت‌های پیچش اتفاقی. " +
                  (o.Route == "الف"
                    ? "دهانه‌ها در دو سمت مرکز جرم؛ دیوار طول/ارتفاع طبقه دهانه — بند ۳-۳-۲-۲-الف ویرایش ۴."
                    : "راهِ «ب» — بند ۳-۳-۲-۲-ب ویرایش ۴.")
                : "طبقهٔ مشمول: برش بیش از ۳۵٪ برش پایه. TIR از حالت‌های پیچش اتفاقی و ردیف " +
                  "دیافراگمِ هم‌امتداد. دهانه‌ها در دو طرف مرکز جرم؛ دیوار ⌊طول/ارتفاع طبقه⌋ دهانه (تبصرهٔ ۱).");
        report.Table(table);

        // The removal table is omitted when no removals were recorded.
        if (o.Removals.Count > 0)
        {
            var removals = new ReportTable(
                "بیشترین کاهش مقاومت جانبی با حذف یک عضو — امتداد " + axis,
                "عضو", "طبقهٔ عضو", "طبقهٔ اثر", "V پیش (kN)", "V پس (kN)", "کاهش");
            removals.SetWidths(2, 2, 2, 2, 2, 2);
            // Only the first eight removals are listed. The caption calls them the eight worst, so
            // o.Removals is expected in worst-first order, while the count in the caption covers
            // every entry.
            foreach (RemovalResult r in System.Linq.Enumerable.Take(o.Removals, 8))
            {
                // V0 and V1 are divided by 1000 for the kN columns, so 250000 prints as 250. The
                // reduction cell's condition is Reduction ≤ o.StrengthLimit: 0.284 against 0.35
                // passes and prints as 28.4٪.
                removals.AddRow(
                    r.Kind + " " + r.Element, r.ElementStory, r.AffectedStory,
                    (r.V0 / 1000.0).ToString("F0"),
                    (r.V1 / 1000.0).ToString("F0"),
                    ReportCell.If(r.Reduction <= o.StrengthLimit,
                        (r.Reduction * 100).ToString("F1") + "٪")
                );
            }
            // The allowed limit in the caption is fixed text per edition (33% or 35%) and is not
            // read from StrengthLimit.
            removals.DescribeBelow(
                (o.Edition4 ? "مجاز: ۳۳٪ — بند ۳-۳-۲-۲-ب ویرایش ۴. "
                            : "مجاز: ۳۵٪ — بند ۳-۵-۲-الف (۱). ") +
                "همهٔ " + o.Removals.Count + " حذفِ ممکن سنجیده شد؛ هشت‌تای بدتر آمده‌اند.");
            report.Table(removals);
        }

        // Torsion rows arrive as preformatted strings: removed element, story, maximum TIR and
        // load case.
        if (o.TorsionRows.Count > 0)
        {
            var torsion = new ReportTable(
                "نامنظمی پیچشی پس از حذف — امتداد " + axis, "عضو حذف‌شده", "طبقه", "بیشترین TIR", "حالت");
            torsion.SetWidths(3, 2, 2, 2);
            foreach (string[] row in o.TorsionRows)
            {
                // The TIR text is parsed with the invariant culture, so a dot decimal parses
                // whatever the machine locale. Text that fails to parse, such as "-", counts as
                // acceptable rather than as exceeding 1.4.
                bool bad = double.TryParse(row[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 1.4;
                torsion.AddRow(row[0], row[1],
                    ReportCell.If(!bad, row[2]),
                    row[3]);
            }
            torsion.DescribeBelow(o.Edition4
                ? "مجاز: TIR ≤ ۱٫۴ (نامنظمی شدید پیچشی، بند ۱-۷-۱ ویرایش ۴) — بند ۳-۳-۲-۲-ب."
                : "مجاز: TIR ≤ ۱٫۴ — بند ۳-۵-۲-الف (۲)، تحلیل استاتیکی معادل با پیچش اتفاقی.");
            report.Table(torsion);
        }

        // The axis's own reasons follow all of its tables as standalone paragraphs, before the
        // section closes.
        foreach (string reason in o.Reasons)
        {
            report.Paragraph(reason, true);
        }

        report.EndSection();
    }
}
