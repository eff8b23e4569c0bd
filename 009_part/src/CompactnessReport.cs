/*
 * Turns the final per-member compactness and slenderness results, plus any recorded section
 * upgrades, into the plugin's output. The output has a results table, an optional upgrades table,
 * and then a narrative report with a headline, indicators and numbered sections. The report's
 * upgrade section re-reads the upgrades table from output.Tables, so the tables must be added
 * before the report begins. The headline uses output.Summary and output.Passed, which Build reads
 * but never sets, so the caller fills them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;

/// <summary>ارائه یکپارچهٔ نتایج کنترل فشردگی (فاز ۱ و ۲) در خروجی استاندارد پلاگین.</summary>
public static class CompactnessReport
{
    public static void Build(ControlResult output, CompactnessParameters p,
        List<MemberCompactnessResult> finalResults, List<UpgradedMemberRecord> upgrades)
    {
        // Invariant culture keeps the decimal separator a dot in every formatted number, whatever
        // the machine's locale.
        var inv = CultureInfo.InvariantCulture;

        var results = new ResultTable("نتایج کنترل فشردگی موضعی و لاغری اعضای فولادی",
            new[] { "ردیف", "عضو", "طبقه", "نوع", "مقطع", "Ca", "جزئیات فشردگی (نسبت / حد)", "KL/r", "وضعیت" });

        // Failed members sort first because OverallPassed maps fail to 0 and pass to 1. Ties are
        // then ordered by story and then by label, both compared as strings.
        var sorted = finalResults
            .OrderBy(r => r.OverallPassed ? 1 : 0)
            .ThenBy(r => r.Member.Story)
            .ThenBy(r => r.Member.Label)
            .ToList();

        int row = 1;
        foreach (var r in sorted)
        {
            // Each check becomes element: ratio/limit with one decimal, and the checks are joined
            // by a semicolon. A member with no checks gets an empty cell.
            string detail = string.Join(" ؛ ", r.Checks.Select(c =>
                string.Format(inv, "{0}: {1:F1}/{2:F1}", c.Element, c.Ratio, c.ActiveLimit)));
            // Slenderness shows as value/limit, with the limit rounded to a whole number. Members
            // where slenderness does not apply get a dash.
            string slend = r.SlendernessApplicable
                ? r.Slenderness.ToString("F1", inv) + "/" + r.SlendernessLimit.ToString("F0", inv)
                : "—";
            results.AddRow(new object[]
            {
                row.ToString(), r.Member.Label, r.Member.Story,
                CompactnessAutoUpgrader.RoleLabel(r.Member.Role),
                r.Section.Name, r.Ca.ToString("F3", inv), detail, slend,
                r.OverallPassed ? "قبول" : "مردود"
            });
            row++;
        }
        output.AddTable(results);

        // Upgrades may be null or empty, and in either case neither this table nor report section
        // 3 is produced.
        if (upgrades != null && upgrades.Count > 0)
        {
            var up = new ResultTable("اعضای فولادی ارتقایافته (فاز ۲ و سلسله‌مراتب ستون)",
                new[] { "ردیف", "عضو", "طبقه", "نوع", "مقطع قبل", "مقطع بعد", "علت ارتقا" });
            int k = 1;
            foreach (var u in upgrades)
            {
                up.AddRow(new object[] { k.ToString(), u.Label, u.Story, u.RoleText, u.OldSection, u.NewSection, u.Reason });
                k++;
            }
            output.AddTable(up);
        }

        var rep = output.BeginReport();
        rep.SetSubtitle("کنترل فشردگی موضعی و لاغری کلی اعضای فولادی — مبحث دهم (۱۴۰۲)");
        rep.SetHeadline(output.Summary, output.Passed ? "pass" : "fail");

        int total = finalResults.Count;
        // Compactness and slenderness failures are counted separately, so a member failing both
        // appears in both counts. The slenderness count includes only members where the check
        // applies.
        int failComp = finalResults.Count(r => !r.CompactnessPassed);
        int failSlend = finalResults.Count(r => r.SlendernessApplicable && !r.SlendernessPassed);
        int upCount = upgrades != null ? upgrades.Count : 0;

        rep.Indicator("سطح شکل‌پذیری", p.DuctilityText, null);
        rep.Indicator("حداکثر لاغری مجاز (KL/r)", p.MaxBraceSlenderness.ToString("F0", inv), null);
        rep.Indicator("تعداد کل اعضای کنترل‌شده", total, null);
        rep.Indicator("اعضای مردود فشردگی", failComp, failComp == 0 ? "pass" : "fail");
        rep.Indicator("اعضای مردود لاغری", failSlend, failSlend == 0 ? "pass" : "fail");
        rep.Indicator("تعداد ارتقا در فاز ۲", upCount, upCount > 0 ? "warning" : "pass");

        rep.Section("۱. مبانی آیین‌نامه‌ای کنترل فشردگی و لاغری", 1)
           .Reference("مبحث دهم مقررات ملی ساختمان (۱۴۰۲) — بندهای ۱۰-۲-۲، ۱۰-۲-۴، ۱۰-۳-۲ (جدول ۱۰-۳-۲-۴) و ۱۰-۳-۴")
           .Formula(string.Format(inv,
                "Ca = Pu / (φc · Ry · Fy · Ag)     |     KL / rmin ≤ {0}",
                p.MaxBraceSlenderness.ToString("F0", inv)),
                "نسبت‌های عرض به ضخامت بال و جان (b/t و h/tw) برای همهٔ مقاطع فولادی (I، قوطی، ناودانی و لوله) با حدود غیرلرزه‌ای (λp، λr) و لرزه‌ای (λhd، λmd) کنترل می‌شوند.")
           .EndSection();

        rep.Section("۲. خلاصه نتایج کنترل اعضا", 1);
        // The OverallPassed flag that ordered the main table decides here between a success note
        // and a table of the remaining failures with their governing reason.
        var fails = finalResults.Where(r => !r.OverallPassed).ToList();
        if (fails.Count == 0)
            rep.Note("تمامی اعضای فولادی مدل از نظر فشردگی موضعی و لاغری کلی تأیید شدند.", "success", "نتیجه نهایی: قبول");
        else
        {
            var t = new ReportTable("اعضای مردود باقی‌مانده", new[] { "عضو", "طبقه", "نوع", "مقطع", "Ca", "علت مردودی" });
            foreach (var f in fails)
                t.AddRow(new object[]
                {
                    f.Member.Label, f.Member.Story, CompactnessAutoUpgrader.RoleLabel(f.Member.Role),
                    f.Section.Name, f.Ca.ToString("F3", inv), ReportCell.Fail(f.GoverningReason)
                });
            rep.Table(t);
        }
        rep.EndSection();

        if (upgrades != null && upgrades.Count > 0)
        {
            rep.Section("۳. ارتقای خودکار مقاطع (فاز ۲)", 1)
               .Paragraph("اعضای غیرفشرده یا لاغر با رعایت سلسله‌مراتب ستون‌ها تا تراز پایه به مقاطع فشرده ارتقا یافتند.", false)
               .Table(ReportTable.From(output.Tables.Last()))
               .EndSection();
        }
    }
}
