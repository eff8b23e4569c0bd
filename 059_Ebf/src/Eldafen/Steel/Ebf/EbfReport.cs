/*
 * Writes the summary report for an EBF run. It chooses one headline from four cases (run error, no
 * links found, all passed, failures with counts) and sets a pass/fail class. It then adds
 * indicator rows for the factors and result counts, and a first section stating the basis and the
 * formulas. Only the snapshot counts and the length of the upgrade log are read; individual check
 * rows are not written here. A null snapshot or a null upgrade list is shown as zero rather than
 * causing an error.
 */
using System.Collections.Generic;
using System.Globalization;
using Etabs.Sdk;

namespace Eldafen.Steel.Ebf
{
    public static class EbfReport
    {
        /// <summary>
        /// Pass runSucceeded=false together with errorMessage to report an aborted run; the
        /// snapshot may then be null.
        /// </summary>
        public static void Build(ControlResult output,
            EbfParameters parameters, EbfEvaluationSnapshot snap,
            List<UpgradedMemberRecord> upgrades, int completedIterations,
            bool runSucceeded, string errorMessage)
        {
            Report r = output.BeginReport();

            // Success needs a completed run, a snapshot and at least one link check, because
            // AllPassed alone is true for an empty snapshot.
            bool summaryPassed = runSucceeded && snap != null
                && snap.LinkChecks.Count > 0 && snap.AllPassed;
            string summaryClass = summaryPassed ? "pass" : "fail";

            string headline;
            // The order of tests matters: an error takes priority, then an empty result, so the
            // count-formatting branch runs only with a non-null snapshot.
            if (!runSucceeded)
                headline = "خطا در اجرای کنترل قاب مهاربندی واگرا (EBF) — " + errorMessage;
            else if (snap == null || snap.LinkChecks.Count == 0)
                headline = "هیچ تیر پیوند (Link Beam) در مدل شناسایی نشد.";
            else if (summaryPassed)
                headline = "تمامی ضوابط قاب مهاربندی واگرا (تیر پیوند، دوران γp، فشردگی λhd و طراحی ظرفیتی) تأمین است.";
            else
                headline = string.Format(CultureInfo.InvariantCulture,
                    "عدم تأمین ضوابط EBF: {0} تیر پیوند ردشده و {1} عضو خارج از پیوند ردشده در طراحی ظرفیتی.",
                    snap.FailedLinkCount, snap.FailedCapacityCount);

            r.SetSubtitle("کنترل قاب مهاربندی واگرا (EBF) — مبحث دهم مقررات ملی ساختمان (بند ۱۰-۳-۴-۴)");
            r.SetHeadline(headline, summaryClass);
            // States the e/(Mp/Vp) bounds of 1.6 and 2.6 that separate shear, intermediate and
            // flexural links.
            r.SummaryParagraph("در این کنترل، تیرهای پیوند (Link Beams) بین اتصالات مهاربندهای واگرا یا مجاور ستون‌ها شناسایی و بر اساس نسبت e/(Mp/Vp) به سه رده برشی (≤1.6)، میانی (1.6 تا 2.6) و خمشی (>2.6) دسته‌بندی شده‌اند. فشردگی لرزه‌ای λhd، ظرفیت برشی و خمشی، زاویه دوران غیرارتجاعی γp از دریفت طبقه، فاصله حداکثر سخت‌کننده‌های جان و طراحی ظرفیتی مهاربندها، تیر خارج از پیوند (1.25RyVn) و ستون‌ها (1.1RyVn) کنترل شده است.");

            // Factors are shown with two decimals in invariant culture, so the decimal separator
            // is a dot whatever the system locale.
            r.Indicator("ضریب Ry", parameters.RyFactor.ToString("F2", CultureInfo.InvariantCulture));
            r.Indicator("ضریب Cd", parameters.CdFactor.ToString("F2", CultureInfo.InvariantCulture));
            r.Indicator("تعداد تیرهای پیوند", snap != null ? snap.LinkChecks.Count.ToString() : "0");
            // The third argument sets the row style; a null snapshot is shown as 0 and styled as
            // pass.
            r.Indicator("تیرهای پیوند ردشده", snap != null ? snap.FailedLinkCount.ToString() : "0",
                snap != null && snap.FailedLinkCount > 0 ? "fail" : "pass");
            r.Indicator("اعضای ظرفیتی ردشده", snap != null ? snap.FailedCapacityCount.ToString() : "0",
                snap != null && snap.FailedCapacityCount > 0 ? "fail" : "pass");
            r.Indicator("اعضای ارتقایافته", upgrades != null ? upgrades.Count.ToString() : "0");
            // Shown exactly as given; it is not compared with MaxIterations here.
            r.Indicator("تکرارهای انجام‌شده", completedIterations.ToString());

            // Opens a level-1 section that stays open until EndSection is called below.
            r.Section("۱. مبانی آیین‌نامه‌ای", 1);
            r.Paragraph("مطابق بند ۱۰-۳-۴-۴ مبحث دهم، تیر پیوند به‌عنوان فیوز شکل‌پذیر سیستم عمل می‌کند و سایر اعضای قاب (مهاربند قطری، تیر خارج از پیوند و ستون‌ها) باید برای مقاومت مورد انتظار تیر پیوند طراحی شوند تا در محدوده ارتجاعی باقی بمانند.");
            // Display text only; the values in LinkCheckResult are not computed from or checked
            // against these strings.
            r.Formula("V_p = 0.6 F_y (d - 2 t_f) t_w  ,  M_p = F_y Z_x  ,  V_n = min(V_p , 2 M_p / e)");
            r.Formula("γ_p = (L / e) · C_d · θ_e  ≤  0.08 rad (برشی)  |  0.02 rad (خمشی)");
            r.Paragraph("فاصله سخت‌کننده‌های جان تیر پیوند برای تیرهای پیوند برشی در γp=0.08 برابر 30tw - d/5 و در γp≤0.02 برابر 52tw - d/5 با درون‌یابی خطی در بازه میانی محاسبه می‌شود.");
            r.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۱)، بند ۱۰-۳-۴-۴؛ AISC 341-16 Section F3.");
            r.EndSection();
        }
    }
}
