/*
 * Fills a report for the column shear check. The headline status is fail when the control did not
 * pass, warning when it passed but some columns were modified, and pass otherwise. Next come the
 * indicators, a code-basis section with the Ω₀ formula and its source, and a results section with
 * numbered tables of modified columns and process errors. The response's Beam-named counts and
 * lists are used as the column figures. Every Section call is paired with EndSection.
 */
using Etabs.Sdk;

/// <summary>گزارشِ کنترلِ برشِ ستون‌ها با ضریبِ اضافه‌مقاومت Ω₀</summary>
public static class ColumnShearReport
{
    public static void Build(ControlResult output, ColumnShearSettings settings, ColumnShearResponse response)
    {
        Report report = output.BeginReport();
        // For example, Passed with ModifiedBeams 3 gives "warning", while a Passed value of false
        // gives "fail" whatever the count.
        string status = !output.Passed ? "fail" : response.ModifiedBeams > 0 ? "warning" : "pass";
        // When the run failed, the headline shows the response message instead of the summary, but
        // the status still follows Passed.
        string headline = !response.Success
            ? "خطا در اجرای کنترل برش ستون‌ها — " + response.Message
            : output.Summary;
        report.SetSubtitle("بر اساس ضریب اضافه‌مقاومت Ω₀ — قاب خمشی متوسط");
        report.SetHeadline(headline, status);
        report.Indicator("ضریب اضافه‌مقاومت Ω₀", settings.Omega0.ToString("F1"));
        report.Indicator("کل ستون‌ها", response.TotalBeams.ToString());
        report.Indicator("ستون‌های اصلاح‌شده", response.ModifiedBeams.ToString(), response.ModifiedBeams > 0 ? "warning" : "pass");
        report.Indicator("اعمال Ω₀", response.Omega0Applied ? "بله" : "خیر");
        report.Indicator("مدت زمان", response.DurationMinutes.ToString("F2") + " دقیقه");
        report.Indicator("تغییر در مدل کاربر", response.BeamsWereModified ? "روی نسخهٔ کاری" : "بدون تغییر");

        report.Section("مبانی آیین‌نامه‌ای", 1);
        report.Formula("Vu = max( Ω₀ × V_seismic ,  V_(Mpr,top + Mpr,bot)/L )");
        report.Paragraph("ضریب Ω₀ = " + settings.Omega0.ToString("F1") + " — " + settings.Omega0Source());
        report.Reference("منبع: ACI 318-19 بند 18.4.3 و مبحث نهم مقررات ملی ساختمان، بند ۹-۲۰-۵.");
        report.EndSection();

        report.Section("نتایج کنترل برش", 1);
        if (response.ModifiedBeamNames.Count > 0)
        {
            var t = new ReportTable("ستون‌های اصلاح‌شده", "ردیف", "نام ستون");
            int i = 1;
            // Rows are numbered from 1, and a null name becomes an empty cell.
            foreach (string name in response.ModifiedBeamNames) t.AddRow(i++.ToString(), name ?? "");
            report.Table(t);
        }
        else
        {
            // When no column was modified, a success note replaces the table.
            report.Note("هیچ ستونی نیاز به اصلاح برشی نداشت.", "success");
        }
        if (response.Errors.Count > 0)
        {
            var t = new ReportTable("خطاهای فرآیند کنترل", "ردیف", "شرح خطا");
            int i = 1;
            foreach (string e in response.Errors) t.AddRow(i++.ToString(), e ?? "");
            report.Table(t);
        }
        report.EndSection();
    }
}
