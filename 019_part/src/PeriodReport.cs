/*
 * Builds a Persian period-control report from a finished PeriodControlResult, covering the period
 * check against the seismic code's empirical-period limit and the resulting C and K coefficients.
 * Build opens one report from the ControlResult and fills it in a fixed order: subtitle and
 * headline, summary, indicators, then five sections, each opened with Section and closed with
 * EndSection. The edition (4 or 5) is chosen once at the start and drives every wording, table
 * column and formula that differs between editions. The private helpers look up each direction's
 * comparison entry ("X" or "Y") and turn its pass and floor flags into labels and table cells.
 */
using Etabs.Sdk;

/// <summary>
/// گزارشِ کنترلِ دوره تناوب: خلاصهٔ جهت‌دار (X و Y) برای هر امتداد، مبانی آیین‌نامه‌ای،
/// پارامترهای ساختمان، جدولِ مقایسهٔ T ِ تحلیلی با حدِ مجاز و ستونِ «T ِ مبنای C»،
/// ضرایب نهایی زلزله، پارامترهای طیف طرح و نتیجه‌گیری.
/// </summary>
public static class PeriodReport
{
    /// <summary>
    /// result is dereferenced without a null check, so it must be non-null; parameters may be null,
    /// in which case only the building-parameters table is left out.
    /// </summary>
    public static void Build(ControlResult output, PeriodControlResult result, PeriodControlParameters parameters)
    {
        Report report = output.BeginReport();

        // Edition 4 is used when the result says so, or when the result's Edition is 0 (unset) and
        // the building parameters are flagged edition 4. Every other case, including Edition 0
        // with no parameters, falls through to edition 5.
        bool edition4 = result.IsEdition4
            || (result.Edition == 0 && parameters != null && parameters.BuildingParameters != null && parameters.BuildingParameters.IsEdition4);

        string edition = edition4 ? "۴" : "۵";
        // This text only appears in the report; the multiplier actually used to recover the
        // empirical period comes from result.PeriodCap further down.
        string capFa = edition4 ? "۱٫۲۵" : "۱٫۴";
        string rule = edition4 ? "تبصرهٔ بند ۳-۳-۳-۱" : "بند ۳-۹-۲";

        // A direction missing from ComparisonResults gives false for both the passed and floor
        // flags, so that direction is labelled as using the analytic period.
        bool xPassed = Passed(result, "X");
        bool yPassed = Passed(result, "Y");
        bool xAtFloor = Floor(result, "X");
        bool yAtFloor = Floor(result, "Y");

        bool wrote = result.CoefficientsUpdated;
        // The status goes to fail whenever Success is false, whatever was written; pass needs both
        // success and CoefficientsUpdated; a success without writing gives warning.
        string status = !result.Success ? "fail" : (wrote ? "pass" : "warning");

        string denom = edition4 ? "T = max(min(T ِ تحلیلی، ۱٫۲۵ T ِ تجربی)، T ِ تجربی)" : "T = min(T ِ تحلیلی، ۱٫۴ T ِ تجربی)";
        // The headline has three forms: a failure line, a line naming the governing formula with
        // each direction's basis label, or a line saying the coefficients were not written to the
        // model.
        string headline = !result.Success
            ? "کنترل دوره تناوب انجام نشد."
            : (wrote
                ? "ضرایب C و K با " + denom + " مطابق " + rule + " آیین‌نامه ۲۸۰۰" + (edition4 ? " ویرایش ۴" : "") + " در مدل نوشته شد (X: " + Basis(xPassed, xAtFloor, capFa) + "، Y: " + Basis(yPassed, yAtFloor, capFa) + ")."
                : "ضرایب C و K در مدل نوشته نشد — فایلِ اصلی باز نشد.");

        // A missing Periods or LimitPeriods object becomes 0, so the report shows 0.000 rather
        // than throwing.
        double tx = result.Periods == null ? 0 : result.Periods.Tx;
        double ty = result.Periods == null ? 0 : result.Periods.Ty;
        double limX = result.LimitPeriods == null ? 0 : result.LimitPeriods.Tx;
        double limY = result.LimitPeriods == null ? 0 : result.LimitPeriods.Ty;

        report.SetSubtitle("مطابق " + rule + " آیین‌نامه ۲۸۰۰ ویرایش " + edition);
        report.SetHeadline(headline, status);
        report.SummaryParagraph(
            "این گزارش به منظور کنترل دوره تناوب اصلی سازه و مقایسه آن با دوره تناوب تجربی آیین‌نامه ۲۸۰۰ ویرایش " + (edition4 ? "چهارم" : "پنجم") + " تهیه شده است. "
            + "مطابق این آیین‌نامه، دوره تناوب تحلیلی نباید از " + capFa + " برابر دوره تناوب تجربی فراتر رود."
            + (edition4 ? " استفاده از خودِ دوره تناوب تجربی همیشه مجاز است؛ اگر T ِ تحلیلی کمتر بود، T ِ تجربی ملاک شد." : ""));

        // شاخص‌ها؛ برای هر جهت: T ِ تحلیلی / سقفِ capFa×T / (ویرایش ۴) T ِ تجربی
        report.Indicator("ارتفاع ساختمان", result.BuildingHeight.ToString("F2") + " متر");
        // Suffix adds the reason to the number, e.g. 0.912 s followed by the cap note when the
        // capped flag is set.
        report.Indicator("T تحلیلی (X)", tx.ToString("F3") + " s" + Suffix(xPassed, xAtFloor, capFa));
        report.Indicator("T تحلیلی (Y)", ty.ToString("F3") + " s" + Suffix(yPassed, yAtFloor, capFa));
        report.Indicator("ضریب Ru در X", result.RuX.ToString("F2"));
        report.Indicator("ضریب Ru در Y", result.RuY.ToString("F2"));
        // The third argument colours the indicator: pass when the coefficients were written,
        // warning otherwise.
        report.Indicator("نوشتنِ C و K در مدل", wrote ? "بله" : "خیر", wrote ? "pass" : "warning");

        // مبانی آیین‌نامه‌ای
        report.Section("مبانی آیین‌نامه‌ای", 1);
        // The two branches describe different code editions; edition 4 adds the floor rule (T not
        // below T_exp) that edition 5 lacks.
        if (edition4)
        {
            report.Paragraph(
                "مطابق تبصرهٔ بند ۳-۳-۳-۱ آیین‌نامه ۲۸۰۰ ویرایش چهارم، زمان تناوب اصلی نوسان را می‌توان با تحلیل دینامیکی "
                + "تعیین کرد، ولی مقدار آن نباید از ۱٫۲۵ برابر مقدار تجربی بیشتر در نظر گرفته شود. به‌کار بردنِ خودِ زمان تناوب "
                + "تجربی همیشه مجاز است؛ پس اگر T ِ تحلیلی کمتر از T ِ تجربی باشد، T ِ تجربی ملاک است.", false);

            report.Formula("T_exp ≤ T ≤ 1.25 × T_exp",
                "تبصرهٔ بند ۳-۳-۳-۱ آیین‌نامه ۲۸۰۰ ویرایش ۴ — T ِ تحلیلیِ بیشتر از سقف با 1.25 × T_exp، و T ِ تحلیلیِ کمتر از T_exp با خودِ T_exp جایگزین می‌شود.");
            report.Formula("C = A·B·I / Ru  ≥  0.12·A·I",
                "روابط ۳-۲ و ۳-۳ ویرایش ۴ — ضریب زلزله از شتاب مبنای طرح A و ضریب بازتاب B.");
            report.Formula("B = B1 · N",
                "بند ۲-۳ — B1 از روابط ۲-۱ و ۲-۲ و جدول ۲-۲، N ضریب اصلاح طیف از روابط ۲-۳ و ۲-۴");
            report.Paragraph(
                "بند ۳-۳-۳-۳: در محاسبهٔ زمان تناوب، سختیِ خمشیِ مؤثرِ تیرهای بتن‌آرمه 0.5Ig و ستون‌ها و دیوارهای "
                + "بتن‌آرمه Ig در نظر گرفته شد — روی کپیِ مدل (PERIOD.edb)؛ مدلِ اصلی دست نخورد.", false);
            report.Reference("منبع: آیین‌نامه ۲۸۰۰ ویرایش ۴، بندهای ۲-۲، ۲-۳، ۳-۳-۱، ۳-۳-۳ و جدول‌های ۲-۱، ۲-۲ و ۳-۴");
        }
        else
        {
            report.Paragraph(
                "مطابق بند ۳-۹-۲ آیین‌نامه ۲۸۰۰ ویرایش پنجم، دوره تناوب اصلی نوسان جانبی سازه باید از تحلیل مدل سازه تعیین شود، "
                + "با این شرط که از ۱٫۴ برابر دوره تناوب تجربی فراتر نرود. همچنین طبق تبصرهٔ ۲ بند ۳-۹-۲-۱، اگر دوره تناوب تجربی "
                + "از دوره تناوب تحلیلی بیشتر شود، مبنای محاسبه همان دوره تناوب تحلیلی است.", false);

            report.Formula("T ≤ 1.4 × T_exp",
                "شرط بند ۳-۹-۲ آیین‌نامه ۲۸۰۰ ویرایش ۵ — اگر T تحلیلی بیشتر از این مقدار باشد، باید از همان 1.4 × T_exp استفاده شود. (در ویرایش ۴ این ضریب ۱٫۲۵ بود.)");
            report.Formula("C = Sa / (Ru / Ie)",
                "رابطهٔ ۳-۲ ویرایش ۵ — ضریب زلزله از شتاب طیفی طیف طرح می‌آید. رابطهٔ C = ABI/Ru ویرایش ۴ دیگر کاربرد ندارد.");
            report.Formula("SDS = ⅔ Fs·Ss     ,     SD1 = ⅔ F1·S1",
                "بندهای ۲-۳ و ۲-۴ — پارامترهای طیف طرح از نقشه‌های شتاب طیفی و نوع زمین");
            report.Reference("منبع: آیین‌نامه ۲۸۰۰ ویرایش ۵، بندهای ۲-۵، ۳-۹-۱ و ۳-۹-۲ و جدول ۳-۱");
        }

        report.Note("ضرایب C (ضریب زلزله) و K (ضریب توزیع) بر اساس دوره تناوب نهایی محاسبه شده و در صورت لزوم به الگوهای بار زلزله اعمال می‌شوند.",
            "info", "نکته");
        report.EndSection();

        // پارامترهای ساختمان
        report.Section("پارامترهای ساختمان", 1);
        // The section heading is still emitted and closed when parameters are missing, so it
        // appears empty instead of being skipped.
        if (parameters != null && parameters.BuildingParameters != null)
        {
            BuildingParameters p = parameters.BuildingParameters;
            ReportTable building = new ReportTable("پارامترهای ساختمان", "پارامتر", "مقدار", "توضیحات");
            building.DescribeAbove("پارامترهای زیر برای محاسبه دوره تناوب تجربی و ضرایب زلزله استفاده شده‌اند.");
            building.SetWidths(3, 2, 5);
            building.AddRow("ارتفاع ساختمان", result.BuildingHeight.ToString("F2") + " m", "ارتفاع از تراز پایه تا بام");
            // The importance-factor symbol and table reference switch with the edition; the group
            // is printed as stored.
            building.AddRow("ضریب اهمیت (" + (edition4 ? "I" : "Ie") + ")", p.ImportanceFactor.ToString("F2"),
                (edition4 ? "جدول ۳-۳" : "جدول ۱-۱") + " — گروه اهمیت " + p.ImportanceGroup);
            if (edition4)
            {
                // Hazard zone and site class go through the lookup helpers below, which map any
                // unlisted value to a default label.
                building.AddRow("پهنهٔ خطر نسبی", ZoneName(p.HazardZone), "بند ۲-۲ و پیوست ۱ ویرایش ۴");
                building.AddRow("شتاب مبنای طرح A", p.DesignAcceleration.ToString("F2"), "جدول ۲-۱ ویرایش ۴");
                building.AddRow("نوع زمین", "نوع " + SiteClassRoman(p.SiteClass), "جدول ۲-۳ — چهار نوع I تا IV در ویرایش ۴");
            }
            else
            {
                building.AddRow("Ss", p.Ss.ToString("F3") + " g", "شتاب طیفی تناوب کوتاه روی سنگ بستر (بند ۲-۲)");
                building.AddRow("S1", p.S1.ToString("F3") + " g", "شتاب طیفی تناوب یک ثانیه روی سنگ بستر (بند ۲-۲)");
                building.AddRow("نوع زمین", "نوع " + SiteClassRoman(p.SiteClass), "جدول ۲-۵ — شش نوع I تا VI در ویرایش ۵");
            }
            building.AddRow("سیستم باربر X", p.SystemInfoX.PersianName, "سیستم سازه‌ای در راستای X");
            building.AddRow("سیستم باربر Y", p.SystemInfoY.PersianName, "سیستم سازه‌ای در راستای Y");
            building.AddRow("میانقاب در X", p.HasInfillX ? "دارد" : "ندارد",
                "مانع حرکت جانبی قاب — تأثیر بر فرمول دوره تناوب تجربی" + (edition4 ? " (۸۰٪ برای قاب خمشی، بند ۳-۳-۳-۱)" : ""));
            building.AddRow("میانقاب در Y", p.HasInfillY ? "دارد" : "ندارد", "—");
            report.Table(building);
        }
        report.EndSection();

        // نتایج محاسبه دوره تناوب
        report.Section("نتایج محاسبه دوره تناوب", 1);

        // A non-positive PeriodCap falls back to 1.4 for both directions, whatever the edition.
        double multX = result.PeriodCap > 0 ? result.PeriodCap : 1.4;
        // The empirical period is recovered by dividing the limit by the cap. For example, limX
        // 0.700 with cap 1.4 gives 0.500, and limX 0.625 with cap 1.25 also gives 0.500. A zero
        // limit yields 0 rather than dividing.
        double limitExpX = limX > 0 ? limX / multX : 0;      // 1.4 یا 1.25
        double limitExpY = limY > 0 ? limY / multX : 0;

        // The difference percent is shown to one decimal with a percent sign, or as a dash when
        // the direction has no comparison entry.
        string diffX = result.ComparisonResults != null && result.ComparisonResults.ContainsKey("X")
            ? result.ComparisonResults["X"].DifferencePercent.ToString("F1") + "%" : "—";
        string diffY = result.ComparisonResults != null && result.ComparisonResults.ContainsKey("Y")
            ? result.ComparisonResults["Y"].DifferencePercent.ToString("F1") + "%" : "—";

        // There are six columns, matching the six widths and the six values in each AddRow; the
        // limit column header follows the edition.
        ReportTable vs = new ReportTable("مقایسه دوره تناوب تحلیلی با حد مجاز آیین‌نامه", "جهت", "T تحلیلی (s)", "T تجربی (s)", edition4 ? "حد ۱.۲۵ × T_exp" : "حد ۱.۴ × T_exp", "اختلاف %", "T ِ مبنای C");
        vs.DescribeAbove("جدول زیر مقادیر دوره تناوب تحلیلی به‌دست‌آمده از ETABS را با حد مجاز " + capFa + " برابر دوره تناوب تجربی مقایسه می‌کند.");
        vs.SetWidths(1, 2, 2, 2, 2, 2);
        // The cells run in header order: analytic T, recovered empirical T, limit, difference, and
        // then the governing-period cell built by BasisCell.
        vs.AddRow("X", tx.ToString("F3"), limitExpX.ToString("F3"), limX.ToString("F3"), diffX, BasisCell(xPassed, xAtFloor, capFa, tx, limitExpX, limX));
        vs.AddRow("Y", ty.ToString("F3"), limitExpY.ToString("F3"), limY.ToString("F3"), diffY, BasisCell(yPassed, yAtFloor, capFa, ty, limitExpY, limY));
        vs.DescribeBelow(edition4
            ? "تبصرهٔ بند ۳-۳-۳-۱ ویرایش ۴: T ِ مبنای C و K کوچک‌ترِ T ِ تحلیلی و ۱٫۲۵ × T_exp است، ولی نه کمتر از T_exp (به‌کار بردنِ T ِ تجربی همیشه مجاز است)."
            : "بند ۳-۹-۲: T ِ مبنای C و K کوچک‌ترِ T ِ تحلیلی و ۱٫۴ × T_exp است. هر دو حالت مجازند؛ T ِ تحلیلیِ بزرگ‌تر از سقف فقط یعنی سازه از فرضِ تجربی نرم‌تر است و سقف به کار می‌رود.");
        report.Table(vs);
        report.EndSection();

        // ضرایب نهایی زلزله
        report.Section("ضرایب نهایی زلزله", 1);
        report.Paragraph("ضرایب نهایی C و K بر اساس دوره تناوب پذیرفته‌شده محاسبه و در فایل ETABS اعمال شدند.", false);

        ReportTable coef = new ReportTable("ضرایب نهایی زلزله", "ضریب", "جهت X", "جهت Y", "توضیحات");
        coef.SetWidths(2, 2, 2, 4);
        // Only the description text changes with the edition; the C values printed are the stored
        // CX and CY.
        coef.AddRow("C (ضریب زلزله)", result.CX.ToString("F4"), result.CY.ToString("F4"), edition4 ? "ضریب برش پایه — C = ABI/Ru، نه کمتر از 0.12AI" : "ضریب برش پایه");
        coef.AddRow("K (ضریب توزیع)", result.KX.ToString("F3"), result.KY.ToString("F3"), "ضریب توزیع نیروی جانبی در ارتفاع");
        coef.AddRow("Ru (ضریب رفتار)", result.RuX.ToString("F2"), result.RuY.ToString("F2"), "ضریب رفتار سیستم سازه‌ای — " + (edition4 ? "جدول ۳-۴" : "جدول ۳-۱"));
        coef.AddRow("Cd (بزرگنمایی تغییرمکان)", result.CdX.ToString("F2"), result.CdY.ToString("F2"),
            edition4 ? "برای محاسبهٔ تغییرمکان غیرارتجاعی — جدول ۳-۴" : "برای محاسبهٔ تغییرمکان غیرارتجاعی — جدول ۳-۱ (تازه در ویرایش ۵)");
        // Edition 4 shows the reflection factor B, while edition 5 shows the spectral acceleration
        // Sa, so the table always has five rows.
        if (edition4)
        {
            coef.AddRow("B (ضریب بازتاب)", result.BX.ToString("F4"), result.BY.ToString("F4"), "B = B1·N با T ِ مبنای C، بند ۲-۳");
        }
        else
        {
            coef.AddRow("Sa (شتاب طیفی)", result.SaX.ToString("F4"), result.SaY.ToString("F4"), "از طیف طرح استاندارد، بند ۲-۵");
        }
        coef.DescribeBelow("ضرایب فوق در الگوهای بار زلزله EX و EY سازه به‌روزرسانی شده‌اند.");
        report.Table(coef);

        // طیف طرح استاندارد
        ReportTable param = new ReportTable(edition4 ? "پارامترهای طیف بازتاب طرح" : "پارامترهای طیف طرح استاندارد", "پارامتر", "مقدار", "مرجع");
        param.SetWidths(3, 2, 4);
        if (edition4)
        {
            param.DescribeAbove("طیف ویرایش ۴ از شتاب مبنای طرح A (پهنهٔ خطر نسبی) و پارامترهای نوع زمین (جدول ۲-۲) ساخته می‌شود.");
            param.AddRow("A", result.A.ToString("F2"), "جدول ۲-۱ — " + ZoneName(result.HazardZone));
            param.AddRow("T0", result.T0.ToString("F2") + " s", "جدول ۲-۲");
            param.AddRow("Ts", result.Ts.ToString("F2") + " s", "جدول ۲-۲");
            param.AddRow("S0", result.S0.ToString("F2"), "جدول ۲-۲");
            param.AddRow("S", result.S.ToString("F2"), "جدول ۲-۲");
            // The N description uses the threshold A > 0.25. For example, A = 0.30 prints the 1.7
            // growth limit with the high and very-high hazard wording; A = 0.25 prints 1.4 with
            // the low and moderate wording.
            param.AddRow("N", "۱ تا Ts، سپس تا " + (result.A > 0.25 ? "۱٫۷" : "۱٫۴") + " در ۴ ثانیه",
                "روابط ۲-۳ و ۲-۴ — خطر " + (result.A > 0.25 ? "زیاد و خیلی زیاد" : "کم و متوسط"));
        }
        else
        {
            param.DescribeAbove("طیف طرح ویرایش ۵ از دو پارامتر نقشه‌های شتاب طیفی (Ss و S1) و ضرایب نوع زمین ساخته می‌شود.");
            param.AddRow("Fs", result.Fs.ToString("F2"), "جدول ۲-۱ — ضریب ساختگاه در تناوب کوتاه");
            param.AddRow("F1", result.F1.ToString("F2"), "جدول ۲-۲ — ضریب ساختگاه در تناوب یک ثانیه");
            param.AddRow("SDS", result.SDS.ToString("F3") + " g", "بند ۲-۴ — ⅔ × Fs × Ss");
            param.AddRow("SD1", result.SD1.ToString("F3") + " g", "بند ۲-۴ — ⅔ × F1 × S1");
            param.AddRow("T0", result.T0.ToString("F3") + " s", "بند ۲-۵ — 0.2 × SD1/SDS");
            param.AddRow("Ts", result.Ts.ToString("F3") + " s", "بند ۲-۵ — SD1/SDS");
            // TL is a fixed constant here, formatted as "6.0 s", not read from the result.
            param.AddRow("TL", 6.0.ToString("F1") + " s", "بند ۲-۵ — ثابت، مستقل از ساختگاه");
        }
        report.Table(param);
        report.EndSection();

        // نتیجه‌گیری
        report.Section("نتیجه‌گیری", 1);
        // The conclusion branches only on CoefficientsUpdated, independent of Success.
        if (wrote)
        {
            report.Paragraph(
                "ضرایب C و K با T ِ مبنای هر امتداد (" + (edition4 ? "کوچک‌ترِ T ِ تحلیلی و ۱٫۲۵ × T_exp، نه کمتر از T_exp" : "کوچک‌ترِ T ِ تحلیلی و ۱٫۴ × T_exp") + ") محاسبه و در الگوهای بار زلزلهٔ مدل نوشته شد. "
                + "بعد از این، همپایه‌سازیِ طیف با همین برشِ استاتیکی انجام می‌شود.", false);
            report.Note("کنترل دوره تناوب انجام شد.", "success");
        }
        else
        {
            report.Paragraph("ضرایب C و K محاسبه شد ولی در مدل نوشته نشد (فایلِ اصلی باز نشد).", false);
            report.Note("ضرایب جدول «ضرایب نهایی زلزله» را دستی در الگوهای بار زلزله وارد کنید.", "warning", "توصیه");
        }
        report.EndSection();
    }

    // ---- کمک‌های فارسی‌نویسی ----

    // وضعیتِ IsPassed در مقایسهٔ این جهت
    private static bool Passed(PeriodControlResult r, string direction)
    {
        // The checks short-circuit, so a null dictionary or an absent key returns false instead of
        // throwing.
        return r.ComparisonResults != null && r.ComparisonResults.ContainsKey(direction) && r.ComparisonResults[direction].IsPassed;
    }

    // ملاکِ این جهت T ِ تجربی شد؟ (AtFloor)
    private static bool Floor(PeriodControlResult r, string direction)
    {
        return r.ComparisonResults != null && r.ComparisonResults.ContainsKey(direction) && r.ComparisonResults[direction].AtFloor;
    }

    // نقشِ ملاک: T ِ تحلیلی، سقفِ capFa×T یا T ِ تجربی
    private static string Basis(bool capped, bool floor, string capFa)
    {
        // The floor flag wins over the capped flag; if both are set, the label says the empirical
        // period governed.
        if (floor)
        {
            return "T ِ تجربی";
        }
        return capped ? ("سقفِ " + capFa + "T") : "T ِ تحلیلی";
    }

    // پسوندِ شاخص‌های بالا («…— سقفِ capFa×T به کار رفت»)
    private static string Suffix(bool capped, bool floor, string capFa)
    {
        // When the analytic period governs, an empty string is returned, so the indicator shows
        // only the number and unit.
        if (floor)
        {
            return " — T ِ تجربی به کار رفت";
        }
        return capped ? (" — سقفِ " + capFa + "T به کار رفت") : "";
    }

    // سلولِ ستونِ «T ِ مبنای C» در جدول مقایسه: نام‌نویسیِ کلیدی + مقدار
    private static string BasisCell(bool capped, bool floor, string capFa, double t, double tExp, double limit)
    {
        if (floor)
        {
            // Each case prints the value it names. Floor prints tExp; capped prints the limit,
            // e.g. t 0.900 with limit 0.700 gives the cap label followed by "= 0.700"; otherwise
            // the analytic t is printed.
            return "T_exp = " + tExp.ToString("F3");
        }
        return (capped ? (capFa + " × T_exp") : "T تحلیلی") + " = " + (capped ? limit : t).ToString("F3");
    }

    private static string ZoneName(int zone)
    {
        // Zone 1 and any value other than 2–4 map to the very-high label.
        switch (zone)
        {
            case 2: return "زیاد";
            case 3: return "متوسط";
            case 4: return "کم";
            default: return "خیلی زیاد";
        }
    }

    private static string SiteClassRoman(int siteClass)
    {
        // Site class 3 and any value not listed, including 0, map to "III".
        switch (siteClass)
        {
            case 1: return "I";
            case 2: return "II";
            case 4: return "IV";
            case 5: return "V";
            case 6: return "VI";
            default: return "III";
        }
    }
}
