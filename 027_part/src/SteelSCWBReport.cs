/*
 * Writes the strong-column/weak-beam results into the controller's report: headline and counts,
 * the code formulas with the settings' minimum ratio, a per-joint table and a table of upgraded
 * columns. Roof-exempt joints are counted separately and are left out of the pass/fail figures and
 * the joint table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

public static class SteelSCWBReport
{
    public static void Build(ControlResult output, SteelSCWBSettings settings, List<JointSCWBResult> joints, List<UpgradedColumnRecord> upgrades, int iterationsRun)
    {
        Report report = output.BeginReport();

        // Only non-exempt joints count as designed; failures are taken from them alone.
        var designed = joints.Where(j => !j.IsRoofExempt).ToList();
        var failing = designed.Where(j => !j.Passed).ToList();
        int exempt = joints.Count(j => j.IsRoofExempt);

        // Failures remaining after some upgrades give "warning"; failures with no upgrades at all
        // give "fail".
        string tone = failing.Count == 0 ? "pass" : (upgrades.Count > 0 ? "warning" : "fail");
        string headline = failing.Count == 0
            ? "تمامی اتصالات تیر-ستون فولادی ضابطه ستون قوی-تیر ضعیف را برآورده می‌کنند."
            : failing.Count + " اتصال تیر-ستون فولادی همچنان کمتر از حد مجاز است.";

        report.SetSubtitle("مطابق بند ۱۰-۳-۳-۲-۴ مبحث دهم مقررات ملی ساختمان");
        report.SetHeadline(headline, tone);
        report.SummaryParagraph("کنترل نسبت مجموع ظرفیت خمشی ستون‌ها به مجموع لنگر خمشی مورد انتظار تیرها (ΣM*pc / ΣM*pb) در تمامی گره‌های اتصال تیر به ستون قاب خمشی فولادی در دو جهت X و Y انجام شد.");

        report.Indicator("نوع قاب", settings.FrameType);
        report.Indicator("اتصالات بررسی‌شده", designed.Count.ToString());
        report.Indicator("اتصالات بام (معاف)", exempt.ToString());
        report.Indicator("اتصالات ناموفق", failing.Count.ToString(), failing.Count == 0 ? "pass" : "fail");
        report.Indicator("ستون‌های ارتقایافته", upgrades.Count.ToString(), upgrades.Count > 0 ? "warning" : null);
        report.Indicator("تکرار اجراشده", iterationsRun.ToString());

        // The first formula prints MinRatio with two decimals, so the stated limit follows the
        // settings.
        report.Section("مبانی آیین‌نامه‌ای", level: 1);
        report.Formula(
            "ΣM*pc / ΣM*pb > " + settings.MinRatio.ToString("F2"),
            "شرط ستون قوی - تیر ضعیف در هر دو جهت اصلی X و Y (مبحث دهم بند ۱۰-۳-۳-۲-۴)");
        report.Formula(
            "M*pc = Zc × (Fyc - Puc / Ag)",
            "لنگر پلاستیک کاهیده‌یافته ستون با در نظر گرفتن نیروی محوری فشاری Puc");
        report.Formula(
            "M*pb = 1.1 × Ry × Fyb × Zb + Muv",
            "لنگر خمشی مورد انتظار تیر منتقل‌شده به بر/مرکز ستون");
        report.Reference("منبع: مبحث دهم مقررات ملی ساختمان (ویرایش ۱۴۰۲)، بند ۱۰-۳-۳-۲-۴ و AISC 341-16 §E3.4a.");
        report.EndSection();

        // The joint table and its section are omitted entirely when every joint is roof-exempt.
        if (designed.Count > 0)
        {
            report.Section("نتایج کنترل اتصالات تیر به ستون", level: 1);
            var t = new ReportTable(
                "خلاصه اتصالات SCWB فولادی",
                new[] { "طبقه", "گره", "ستون پایین", "ستون بالا", "نسبت X", "نسبت Y", "وضعیت" });
            t.SetWidths(new[] { 2, 2, 3, 3, 2, 2, 2 });

            // At most the first 80 designed joints are listed; the indicators above still count
            // all of them.
            foreach (var j in designed.Take(80))
            {
                // Infinite ratios print as a dash instead of "∞".
                var rx = double.IsInfinity(j.RatioX) ? "—" : j.RatioX.ToString("F2");
                var ry = double.IsInfinity(j.RatioY) ? "—" : j.RatioY.ToString("F2");
                t.AddRow(new object[]
                {
                    j.Story ?? "—",
                    j.JointId ?? "—",
                    j.LowerColumn != null ? j.LowerColumn.SectionName : "—",
                    j.UpperColumn != null ? j.UpperColumn.SectionName : "—",
                    rx,
                    ry,
                    j.Passed ? "قبول" : "مردود"
                });
            }
            report.Table(t);
            report.EndSection();
        }

        if (upgrades.Count > 0)
        {
            report.Section("ستون‌های ارتقایافته", level: 1);
            var u = new ReportTable(
                "ستون‌های ارتقایافته در کنترل SCWB",
                new[] { "ردیف", "ستون", "طبقه", "مقطع قدیم", "مقطع جدید", "تکرار", "علت" });
            u.SetWidths(new[] { 1, 2, 2, 3, 3, 1, 4 });

            // Rows are numbered from 1 in the order the upgrades were recorded.
            int i = 1;
            foreach (var r in upgrades)
            {
                u.AddRow(new object[]
                {
                    i.ToString(),
                    r.UniqueName,
                    r.Story ?? "—",
                    r.OldSection,
                    r.NewSection,
                    r.Iteration.ToString(),
                    r.Reason ?? "—"
                });
                i++;
            }
            report.Table(u);
            report.EndSection();
        }
    }
}
