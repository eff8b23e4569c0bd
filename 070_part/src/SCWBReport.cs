/*
 * Turns a check response into the structured report. It sets a status level and headline, five
 * summary indicators, a section with the design rule and the PUSH combination name, and then
 * optional tables of upgraded and ignored columns.
 */
using Etabs.Sdk;

/// <summary>گزارشِ کنترلِ ستون قوی - تیر ضعیف</summary>
public static class SCWBReport
{
    public static void Build(ControlResult output, SCWBCheckResponse response, SCWBSettings settings)
    {
        Report report = output.BeginReport();
        // Failure outranks leftovers: Success true with Remaining = 3 gives "warning", and Success
        // false always gives "fail".
        string level = !response.Success ? "fail" : response.Remaining > 0 ? "warning" : "pass";
        string headline = !response.Success
            ? "خطا در اجرای کنترل SCWB — " + response.Message
            : response.Remaining > 0
                ? $"{response.Remaining} ستون همچنان نیاز به اصلاح دارد."
                : "تمامی اتصالات تیر-ستون اصول طراحی ستون قوی-تیر ضعیف را برآورده می‌کنند.";
        report.SetSubtitle("ستون قوی - تیر ضعیف — مبحث نهم بند ۹-۲۰-۶-۴");
        report.SetHeadline(headline, level);
        // Only the problematic count carries its own status: "warning" when above zero, otherwise
        // "pass".
        report.Indicator("کل ستون‌های مشکل‌دار", response.TotalProblematic.ToString(), response.TotalProblematic > 0 ? "warning" : "pass");
        report.Indicator("ستون‌های ارتقا یافته", response.TotalUpgraded.ToString());
        report.Indicator("ستون‌های Ignore شده", response.TotalIgnored.ToString());
        report.Indicator("ستون‌های مفصلی", response.TotalArticulated.ToString());
        report.Indicator("مدت زمان", response.DurationMinutes.ToString("F2") + " دقیقه");

        report.Section("مبانی آیین‌نامه‌ای", 1);
        report.Formula("ΣMnc ≥ 1.2 × ΣMnb");
        // The limit is printed with two decimals, so 1.0 shows as "1.00". The 1.2 factor in the
        // line above is fixed text.
        report.Formula("BC Ratio = ΣMnb / ΣMnc ≤ " + settings.BCRatioLimit.ToString("F2"));
        report.Note("نیروی محوری از ترکیب بار «" + settings.PushLoadComboName + "».");
        report.EndSection();

        // Each table is added only when its list has entries. Missing fields print as a dash, and
        // the column name falls back from Label to UniqueName.
        if (response.UpgradedColumns.Count > 0)
        {
            var t = new ReportTable("ستون‌های ارتقا یافته", "ردیف", "ستون", "طبقه", "سکشن قدیم", "سکشن جدید", "تکرار");
            // Rows are numbered from 1 in list order.
            int i = 1;
            foreach (var c in response.UpgradedColumns)
                t.AddRow(i++.ToString(), c.Label ?? c.UniqueName ?? "—", c.Story ?? "—", c.OldSection ?? "—", c.NewSection ?? "—", c.Iteration.ToString());
            report.Section("ستون‌های ارتقا یافته", 1).Table(t).EndSection();
        }
        if (response.IgnoredColumns.Count > 0)
        {
            var t = new ReportTable("ستون‌های Ignore شده", "ردیف", "ستون", "طبقه", "دلیل");
            int i = 1;
            foreach (var c in response.IgnoredColumns)
                t.AddRow(i++.ToString(), c.UniqueName ?? "—", c.Story ?? "—", c.Reason ?? "—");
            report.Section("ستون‌های نادیده‌گرفته‌شده", 1).Table(t).EndSection();
        }
    }
}
