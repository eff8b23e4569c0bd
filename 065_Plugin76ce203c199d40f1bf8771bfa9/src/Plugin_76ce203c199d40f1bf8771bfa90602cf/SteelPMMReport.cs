/*
 * Builds a Persian-language steel-member check report from the run's result, its parameters and
 * the final state lists, through the report object that output.BeginReport returns. The failure
 * counts from the alignment-chart K rows and the castellated rows are computed first, because they
 * feed the overall status, the headline, the indicators and the closing note. Sections are then
 * appended in a fixed order. The optional sections appear only when their parameter flag is set
 * and their state list has rows, and every section that is opened is closed with EndSection before
 * the next one starts. Section numbers come from one running counter, so skipped sections leave no
 * gaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Plugin_76ce203c199d40f1bf8771bfa90602cf
{
    public static class SteelPMMReport
    {
        /// <summary>
        /// Turns the invariant-culture digits of n into Persian digits by using each character's
        /// distance from '0' as an index into PersianDigits. For example, 12 gives "12" and then
        /// "۱۲". Every character must be a digit, so n is expected to be non-negative.
        /// </summary>
        private static string ToPersianNumber(int n)
        {
            // The invariant culture keeps the intermediate text to plain ASCII digits, so the
            // subtraction from '0' always yields 0–9 for non-negative input.
            var latin = n.ToString(CultureInfo.InvariantCulture);
            var sb = new char[latin.Length];
            for (int i = 0; i < latin.Length; i++)
                sb[i] = PersianDigits[latin[i] - '0'][0];
            return new string(sb);
        }

        /// <summary>
        /// This is a static readonly field, so it is initialised before any static method of the
        /// class runs, even though it is declared after ToPersianNumber.
        /// </summary>
        private static readonly string[] PersianDigits = new[]
        {
            "۰","۱","۲","۳","۴","۵","۶","۷","۸","۹"
        };

        /// <summary>
        /// Reads result, parameters and state without changing them. The only output goes through
        /// the report object. The state collections may be null and are checked before use; result,
        /// parameters and state themselves are dereferenced directly.
        /// </summary>
        public static void Build(
            Etabs.Sdk.ControlResult output,
            SteelPMMResult result,
            SteelPMMParameters parameters,
            SteelPMMState state)
        {
            // All later calls write to this single report in order. Sections are opened with
            // Section and closed with EndSection, with tables and paragraphs added in between.
            var report = output.BeginReport();

            // Summary metrics
            int alignFail = state.FinalAlignmentKRows != null
                ? state.FinalAlignmentKRows.Count(r => !r.Passed)
                : 0;
            // A null list counts as zero failures, the same way alignFail treats a null alignment
            // list, so a disabled check cannot turn the status into a fail.
            int castellatedFail = state.FinalCastellatedRows != null
                ? state.FinalCastellatedRows.Count(r => !r.Passed)
                : 0;

            // Overall pass when no demand check failed and both extended design checks are clean.
            var overallStatus = result.Success && result.FailedMembers == 0 && alignFail == 0 && castellatedFail == 0
                ? "pass"
                : "fail";

            // The headline is chosen from four cases in priority order: run error, any failure,
            // all passing after upgrades, and all passing with no changes. The same text is
            // repeated in the conclusion.
            string headline;
            if (!result.Success)
            {
                // When the run itself failed, its message is appended to the error text and no
                // counts are reported.
                headline = "خطا در اجرای کنترل اعضای فولادی — " + result.Message;
            }
            else if (result.FailedMembers > 0 || alignFail > 0 || castellatedFail > 0)
            {
                // Collects one phrase for each failing check, and only for checks with a non-zero
                // count.
                var parts = new System.Collections.Generic.List<string>();
                if (result.FailedMembers > 0)
                {
                    parts.Add(string.Concat(
                        "تعداد ", result.FailedMembers,
                        " عضو فولادی از حد مجاز (D/C ≤ ",
                        parameters.DCRatioLimit.ToString("F2", CultureInfo.InvariantCulture),
                        ") یا کنترل Ω0/سلسله‌مراتب رد است"));
                }
                if (alignFail > 0) parts.Add(alignFail + " ستون در کنترل ضریب طول مؤثر K (پیوست ۲ مبحث دهم) رد است");
                if (castellatedFail > 0) parts.Add(castellatedFail + " تیر لانه‌زنبوری (پیوست ۵ مبحث دهم) رد است");

                // The phrases are joined with the Persian semicolon. For example, with 3 failed
                // members, 2 failed K columns, no castellated failures and 5 upgrades, there are
                // two phrases, followed by the upgrade count in parentheses and a closing period.
                // With no upgrades, only a period is added.
                headline = string.Join("؛ ", parts)
                    + (result.UpgradedMembers > 0 ? " (" + result.UpgradedMembers + " عضو ارتقا یافت)." : ".");
            }
            else if (result.UpgradedMembers > 0)
            {
                // This branch is reached only when every count is zero but some members were
                // upgraded along the way.
                headline = "پس از ارتقای پله‌پلهٔ " + result.UpgradedMembers
                    + " عضو فولادی، تمامی اعضای سازه در محدودهٔ مجاز قرار گرفتند.";
            }
            else
            {
                headline = "تمامی اعضای فولادی سازه از نظر اندرکنش PMM، برش و کنترل محوری Ω0 در محدودهٔ مجاز قرار دارند.";
            }

            // When no active design code was reported, the subtitle falls back to the AISC 360-16
            // text.
            report.SetSubtitle("کنترل و بهینه‌سازی اعضای فولادی — مبحث دهم (۱۴۰۲)، استاندارد ۲۸۰۰ و " + (result.ActiveDesignCode ?? "AISC 360-16"));
            // The headline is tagged with the "pass"/"fail" status, which also includes the K and
            // castellated checks.
            report.SetHeadline(headline, overallStatus);

            // The Omega0 sentence is added only when the Omega0 column check is enabled. The "0.#"
            // format prints 3 as "3" and 2.5 as "2.5".
            report.SummaryParagraph(
                "در این کنترل، نسبت نیاز به ظرفیت (D/C) تمامی ستون‌ها، تیرها و مهاربندهای فولادی مطابق " +
                "مبحث دهم مقررات ملی ساختمان (۱۴۰۲) و آیین‌نامه AISC 360-16 بررسی شده است. " +
                (parameters.CheckOmega0Columns
                    ? "همچنین ظرفیت محوری ستون‌های لرزه‌بر تحت ترکیبات بار اضافه مقاومت (Ω0 = " + parameters.Omega0.ToString("0.#", CultureInfo.InvariantCulture) + ") کنترل گردید."
                    : ""));

            report.Indicator("حد مجاز D/C", parameters.DCRatioLimit.ToString("F2", CultureInfo.InvariantCulture));
            report.Indicator("کل اعضای فولادی", result.TotalSteelMembers.ToString(CultureInfo.InvariantCulture));
            report.Indicator("تکرارهای انجام‌شده", result.TotalIterations.ToString(CultureInfo.InvariantCulture));
            // Among these indicators, only the failed-member count carries a pass/fail status; the
            // others are shown as plain values.
            report.Indicator("اعضای ردشده", result.FailedMembers.ToString(CultureInfo.InvariantCulture), result.FailedMembers > 0 ? "fail" : "pass");
            report.Indicator("اعضای ارتقاءیافته", result.UpgradedMembers.ToString(CultureInfo.InvariantCulture));

            // The Count > 0 guard is needed because Max throws on an empty sequence. The K
            // indicator is shown only when the alignment-chart option is on and at least one row
            // exists.
            if (parameters.UseAlignmentChartK && state.FinalAlignmentKRows != null && state.FinalAlignmentKRows.Count > 0)
            {
                var maxK = state.FinalAlignmentKRows.Max(r => r.MaxK);
                report.Indicator("بیشینه ضریب K (پیوست ۲)", maxK.ToString("F2", CultureInfo.InvariantCulture), alignFail > 0 ? "fail" : "pass");
            }

            // Unlike the K indicator, this one appears whenever the list is not null, even when it
            // is empty. In that case it shows a zero count and zero failures.
            if (parameters.CheckCastellatedBeams && state.FinalCastellatedRows != null)
            {
                report.Indicator("تیرهای لانه‌زنبوری (پیوست ۵)",
                    state.FinalCastellatedRows.Count.ToString(CultureInfo.InvariantCulture) + " (رد: " + castellatedFail + ")",
                    castellatedFail > 0 ? "fail" : "pass");
            }

            // Post-increment gives the first section 1, and each emitted section advances the
            // counter. For example, if neither the failed nor the upgraded section is emitted, the
            // Omega0 section becomes number 2.
            int secIndex = 1;

            // Section 1 — Method
            report.Section(ToPersianNumber(secIndex++) + ". مبانی آیین‌نامه‌ای", 1);
            report.Paragraph(
                "کنترل اعضای فولادی تحت اثر همزمان نیروی محوری و لنگرهای خمشی دومحوری مطابق فصل H آیین‌نامه AISC 360-16 " +
                "(معادلات H1-1a و H1-1b) و فصل ۱۰-۲ مبحث دهم انجام می‌شود:");
            report.Formula("D/C = P_r/P_c + (8/9)(M_rx/M_cx + M_ry/M_cy) ≤ " + parameters.DCRatioLimit.ToString("F2", CultureInfo.InvariantCulture));
            // The overstrength text and its compression/tension formulas are shown only when the
            // Omega0 check is enabled, matching the Omega0 sentence in the summary.
            if (parameters.CheckOmega0Columns)
            {
                report.Paragraph(
                    "مطابق بند ۱۰-۳-۲-۵-۳ مبحث دهم و استاندارد ۲۸۰۰، ستون‌های سیستم لرزه‌بر باید علاوه بر " +
                    "ترکیبات متعارف، ظرفیت تحمل نیروی محوری ناشی از ترکیبات اضافه مقاومت را با ضریب Ω0 = " + parameters.Omega0.ToString("0.#", CultureInfo.InvariantCulture) + " داشته باشند:");
                report.Formula("P_u,Ω = 1.2 P_D + 0.5 P_L + Ω0·P_E ≤ φ_c P_n  ,   P_t,Ω = Ω0·P_E − 0.9 P_D ≤ φ_t P_n");
            }
            // The stepwise-upgrade description appears only when automatic upgrading is enabled.
            if (parameters.AutoUpgrade)
            {
                report.Paragraph(
                    "ارتقای مقاطع به‌صورت پله‌پله از کاتالوگ مقاطع فولادی استاندارد ایران " +
                    "(IPE، IPB/HEB، BOX، تیرورق PG و 2UNP/2IPE) انجام می‌شود. هیچ مقطعی کوچک‌تر نمی‌شود " +
                    "و سلسله‌مراتب ستون‌ها تا تراز پایه از طریق گره‌های مشترک حفظ می‌گردد.");
            }
            report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲)، استاندارد ۲۸۰۰ (ویرایش چهارم) و AISC 360-16 فصل‌های D، E، F، G، H.");
            report.EndSection();

            // Section 2 — Failed members
            if (state.FinalFailed != null && state.FinalFailed.Count > 0)
            {
                // This section is emitted only for a non-empty FinalFailed list, so an all-pass
                // run has no table of failed members.
                report.Section(ToPersianNumber(secIndex++) + ". اعضای فولادی ردشده", 1);
                report.Paragraph("فهرست اعضای فولادی که در آخرین دور تحلیل و طراحی از حد مجاز فراتر رفته‌اند در جدول زیر ارائه شده است.");

                // The eight headers must line up one-to-one with the eight values added per row
                // below.
                var failTbl = new Etabs.Sdk.ReportTable("جدول اعضای فولادی ردشده",
                    new[] { "ردیف", "عضو", "Label", "طبقه", "نوع", "مقطع", "معیار حاکم", "نسبت D/C" });

                // The row index is written with invariant Latin digits, unlike the Persian digits
                // used for section numbers.
                int idx = 1;
                foreach (var f in state.FinalFailed)
                {
                    // Null text fields become empty strings. RolePersian and ValueText are passed
                    // through unchanged.
                    failTbl.AddRow(new object[]
                    {
                        idx.ToString(CultureInfo.InvariantCulture),
                        f.UniqueName ?? "",
                        f.Label ?? "",
                        f.Story ?? "",
                        f.RolePersian,
                        f.DesignSection ?? "",
                        f.Criterion ?? "",
                        f.ValueText
                    });
                    idx++;
                }
                failTbl.DescribeBelow("اعضای جدول فوق نیازمند بازنگری مقطع، افزایش تعداد دورهای بهینه‌سازی یا اصلاح سقف ابعادی هستند.");
                report.Table(failTbl);
                report.EndSection();
            }

            // Section 3 — Upgraded members
            if (state.UpgradedDetails != null && state.UpgradedDetails.Count > 0)
            {
                // Lists every recorded section change, not just the last one per member. The
                // iteration column tells apart repeated upgrades of the same member.
                report.Section(ToPersianNumber(secIndex++) + ". اعضای فولادی ارتقاءیافته", 1);
                report.Paragraph("فهرست کامل تغییرات مقاطع اعمال‌شده در طول فرآیند بهینه‌سازی پله‌پله در جدول زیر ثبت شده است.");

                // Nine headers, matched by the nine values in each AddRow below, ending with the
                // iteration number.
                var upTbl = new Etabs.Sdk.ReportTable("جدول اعضای اصلاح‌شده",
                    new[] { "ردیف", "عضو", "Label", "طبقه", "نوع", "مقطع قبل", "مقطع بعد", "علت", "دور" });

                int idx = 1;
                foreach (var u in state.UpgradedDetails)
                {
                    upTbl.AddRow(new object[]
                    {
                        idx.ToString(CultureInfo.InvariantCulture),
                        u.UniqueName ?? "",
                        u.Label ?? "",
                        u.Story ?? "",
                        u.RolePersian,
                        u.OldSection ?? "",
                        u.NewSection ?? "",
                        u.Reason ?? "",
                        u.Iteration.ToString(CultureInfo.InvariantCulture)
                    });
                    idx++;
                }
                // The note explains rows whose reason is the column-hierarchy upgrade that runs
                // down to the base level.
                upTbl.DescribeBelow("ستون‌هایی با علت «سلسله‌مراتب» جهت هماهنگی با ستون بالایی تا تراز پایه ارتقا یافته‌اند.");
                report.Table(upTbl);
                report.EndSection();
            }

            // Section 4 — Omega0 column compression
            if (parameters.CheckOmega0Columns && state.FinalOmega0Rows != null && state.FinalOmega0Rows.Count > 0)
            {
                // Only the first 25 rows are shown, in the order the state list supplies them; the
                // remaining rows are not reported.
                var worst = state.FinalOmega0Rows.Take(25).ToList();
                report.Section(ToPersianNumber(secIndex++) + ". کنترل نیروی محوری اضافه مقاومت ستون‌ها (Ω0)", 1);
                report.Paragraph("بحرانی‌ترین ستون‌های لرزه‌بر تحت ترکیب اضافه مقاومت (Ω0 = " + parameters.Omega0.ToString("0.#", CultureInfo.InvariantCulture) + ") در جدول زیر آورده شده است.");

                // The forces are printed in kN with one decimal and the ratio with three decimals,
                // as formatted in each row below.
                var omTbl = new Etabs.Sdk.ReportTable("جدول کنترل محوری Ω0 ستون‌ها",
                    new[] { "ردیف", "ستون", "Label", "طبقه", "مقطع", "Pu,Ω (kN)", "φPn (kN)", "نسبت", "وضعیت" });

                int idx = 1;
                foreach (var o in worst)
                {
                    omTbl.AddRow(new object[]
                    {
                        idx.ToString(CultureInfo.InvariantCulture),
                        o.UniqueName ?? "",
                        o.Label ?? "",
                        o.Story ?? "",
                        o.Section ?? "",
                        o.PuOmegaKn.ToString("F1", CultureInfo.InvariantCulture),
                        o.PhiPnKn.ToString("F1", CultureInfo.InvariantCulture),
                        o.Ratio.ToString("F3", CultureInfo.InvariantCulture),
                        o.Passed ? "قبول" : "رد"
                    });
                    idx++;
                }
                report.Table(omTbl);
                report.EndSection();
            }

            // Section 5 — K-factor alignment chart
            if (parameters.UseAlignmentChartK && state.FinalAlignmentKRows != null && state.FinalAlignmentKRows.Count > 0)
            {
                // BaseSupportFixity and FrameSwayType are inserted into the paragraph through
                // string concatenation, so they appear as their ToString text.
                report.Section(ToPersianNumber(secIndex++) + ". ضریب طول مؤثر K ستون‌ها از نمودار هم‌خطی (پیوست ۲ مبحث دهم)", 1);
                report.Paragraph(
                    "ضریب سختی نسبی گره‌های ابتدا و انتهای هر ستون (GA و GB) در دو محور قوی (3-3) و ضعیف (2-2) با اعمال ضریب اصلاح انتهای دور تیر (γ) و شرایط تکیه‌گاهی پایه (" + parameters.BaseSupportFixity + ") برای قاب " + parameters.FrameSwayType +
                    " محاسبه و معادلهٔ دقیق نمودار هم‌خطی پیوست ۲ مبحث دهم به‌روش عددی حل شده است:");
                report.Formula("G = Σ(I_c / L_c) / Σ(γ · I_b / L_b)   ,   φ_c P_n = 0.90 · F_cr(KL/r) · A_g");

                var kTbl = new Etabs.Sdk.ReportTable("جدول ضریب طول مؤثر K و ظرفیت فشاری ستون‌ها (پیوست ۲)",
                    new[] { "ردیف", "ستون", "Label", "طبقه", "مقطع", "GAx/GBx", "Kx", "GAy/GBy", "Ky", "KL/r", "Pu (kN)", "φPn (kN)", "نسبت", "وضعیت" });

                // The table is capped at the first 30 rows, but alignFail in the note below counts
                // failures across all rows, so it can be larger than the number of failed rows
                // shown.
                var worstK = state.FinalAlignmentKRows.Take(30).ToList();
                int idx = 1;
                foreach (var r in worstK)
                {
                    kTbl.AddRow(new object[]
                    {
                        idx.ToString(CultureInfo.InvariantCulture),
                        r.UniqueName ?? "",
                        r.Label ?? "",
                        r.Story ?? "",
                        r.Section ?? "",
                        r.GAx.ToString("F2", CultureInfo.InvariantCulture) + "/" + r.GBx.ToString("F2", CultureInfo.InvariantCulture),
                        r.Kx.ToString("F2", CultureInfo.InvariantCulture),
                        r.GAy.ToString("F2", CultureInfo.InvariantCulture) + "/" + r.GBy.ToString("F2", CultureInfo.InvariantCulture),
                        r.Ky.ToString("F2", CultureInfo.InvariantCulture),
                        r.MaxKLr.ToString("F1", CultureInfo.InvariantCulture),
                        r.PuKn.ToString("F1", CultureInfo.InvariantCulture),
                        r.PhiPnKn.ToString("F1", CultureInfo.InvariantCulture),
                        r.Ratio.ToString("F3", CultureInfo.InvariantCulture),
                        r.Passed ? "قبول" : "رد"
                    });
                    idx++;
                }

                // The closing note states either the failure count with the slenderness limit KL/r
                // ≤ 200, or a message that all columns passed.
                kTbl.DescribeBelow(alignFail > 0
                    ? "تعداد " + alignFail + " ستون با ضریب طول مؤثر K نمودار هم‌خطی از حد مجاز ظرفیت فشاری یا لاغری (KL/r ≤ 200) تجاوز کرده است."
                    : "تمامی ستون‌های بررسی‌شده تحت ضریب طول مؤثر K نمودار هم‌خطی در محدودهٔ مجاز قرار دارند.");
                report.Table(kTbl);
                report.EndSection();
            }

            // Section 6 — Castellated beams
            if (parameters.CheckCastellatedBeams)
            {
                // Unlike the other optional sections, this one is opened whenever the castellated
                // check is enabled, even if no beams were found.
                report.Section(ToPersianNumber(secIndex++) + ". کنترل تیرهای لانه‌زنبوری با سوراخ شش‌ضلعی (پیوست ۵ مبحث دهم)", 1);

                // When the list is empty or null, the section holds only a paragraph naming the
                // configured prefix and has no table.
                if (state.FinalCastellatedRows == null || state.FinalCastellatedRows.Count == 0)
                {
                    report.Paragraph(
                        "هیچ تیر لانه‌زنبوری با پیشوندهای «" + parameters.CastellatedPrefix + "» " +
                        "یا نسبت عمق بسط‌یافته در مدل شناسایی نشد.");
                }
                else
                {
                    report.Paragraph(
                        "تیرهای لانه‌زنبوری شناسایی‌شده مطابق پیوست ۵ مبحث دهم از نظر چهار حالت حدی اصلی کنترل شدند: " +
                        "(۱) خمش ویرندیل و اندرکنش محوری-خمشی مقاطع T بالا و پایین، (۲) برش افقی پایهٔ جان (Vh ≤ φVnh)، " +
                        "(۳) کمانش پایهٔ جان (Mpost ≤ φMcr)، و (۴) ظرفیت خمشی مقطع خالص به‌همراه ضریب بزرگنمایی خیز (αΔ):");
                    report.Formula("V_h = V_u·S / d_eff ≤ φV_nh   ,   M_post = V_h·(h_o/2) ≤ φM_cr   ,   M_u ≤ φM_n,net");

                    var cbTbl = new Etabs.Sdk.ReportTable("جدول کنترل تیرهای لانه‌زنبوری (پیوست ۵)",
                        new[] { "ردیف", "تیر", "Label", "طبقه", "مقطع", "ویرندیل", "برش افقی", "کمانش جان", "خمش خالص", "ضریب خیز", "نسبت حاکم", "وضعیت" });

                    // Shows at most the first 30 beams, while castellatedFail below counts
                    // failures over the whole list.
                    var topCb = state.FinalCastellatedRows.Take(30).ToList();
                    int idx = 1;
                    foreach (var c in topCb)
                    {
                        // Ratios are printed with three decimals. The deflection factor uses two
                        // decimals followed by a multiplication sign.
                        cbTbl.AddRow(new object[]
                        {
                            idx.ToString(CultureInfo.InvariantCulture),
                            c.UniqueName ?? "",
                            c.Label ?? "",
                            c.Story ?? "",
                            c.Section ?? "",
                            c.VierendeelRatio.ToString("F3", CultureInfo.InvariantCulture),
                            c.WebPostShearRatio.ToString("F3", CultureInfo.InvariantCulture),
                            c.WebPostBucklingRatio.ToString("F3", CultureInfo.InvariantCulture),
                            c.NetFlexureRatio.ToString("F3", CultureInfo.InvariantCulture),
                            c.DeflectionMagFactor.ToString("F2", CultureInfo.InvariantCulture) + "×",
                            c.GoverningRatio.ToString("F3", CultureInfo.InvariantCulture),
                            c.Passed ? "قبول" : "رد"
                        });
                        idx++;
                    }

                    // The note reports the total failure count and a strengthening suggestion, or
                    // a message that all four limit states passed.
                    cbTbl.DescribeBelow(castellatedFail > 0
                        ? "تعداد " + castellatedFail + " تیر لانه‌زنبوری در یک یا چند حالت حدی پیوست ۵ رد شده است؛ تقویت ورق جان در ناحیهٔ برش بالا یا افزایش مقطع پایه توصیه می‌شود."
                        : "تمامی تیرهای لانه‌زنبوری بررسی‌شده در هر چهار حالت حدی پیوست ۵ مبحث دهم پذیرفته شدند.");
                    report.Table(cbTbl);
                }

                // This sits outside the if/else so the section is closed in both the empty and the
                // table branches.
                report.EndSection();
            }

            // Section 7 — Conclusion
            report.Section(ToPersianNumber(secIndex++) + ". نتیجه‌گیری", 1);
            // The conclusion section is always emitted last and repeats the headline chosen above.
            report.Paragraph(headline);
            // The note text is chosen from FailedMembers, overallStatus and UpgradedMembers. Its colour
            // follows overallStatus, which also reflects the K and castellated checks.
            report.Note(result.FailedMembers > 0
                ? "تعداد " + result.FailedMembers + " عضو فولادی همچنان رد است. تعداد دورها را افزایش دهید، گزینهٔ «اجازهٔ ساخت مقطع فولادی تازه» را فعال کنید یا سقف ابعادی ستون‌ها را بازنگری نمایید."
                : overallStatus != "pass"
                    ? "کنترل اعضای فولادی به‌طور کامل پذیرفته نشد؛ جزئیات در عنوان گزارش و بندهای فوق آمده است."
                : result.UpgradedMembers > 0
                    ? "تمامی اعضای فولادی پس از ارتقای پله‌پله و تحلیل تأیید نهایی در حد مجاز قرار گرفتند."
                    : "تمامی اعضای فولادی سازه بدون نیاز به تغییر مقطع در محدودهٔ مجاز هستند.",
                overallStatus == "pass" ? "success" : "danger");
            // Closes the conclusion. No further content is added after this section.
            report.EndSection();
        }
    }
}
