/*
 * Writes a UTF-8 text summary of a column shear check into the context's output folder and returns
 * the file path, or null if anything throws while writing. It logs progress through ctx, prints
 * the settings and response figures, then lists only the column rows that need attention, followed
 * by the modified beam names and the collected errors.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class TextReport
{
    /// <summary>
    /// The shear list may be null and is then reported as empty; tiesChanged, dimsChanged and
    /// remaining are only printed, and remaining above zero marks the whole check as failed.
    /// </summary>
    public static string Save(Etabs.Sdk.ControlContext ctx,
        ColumnShearSettings settings, ColumnShearResponse response,
        List<ShearRow> shear, int tiesChanged, int dimsChanged, int remaining)
    {
        ctx.Log("📄 مرحله 8: تولید گزارش...");
        // The file name is fixed, and the writer opens with append set to false, so each run
        // overwrites the previous report.
        string reportPath = Path.Combine(ctx.OutputFolder, "ColumnShear_Report.txt");
        try
        {
            using (StreamWriter writer = new StreamWriter(reportPath, false, System.Text.Encoding.UTF8))
            {
                writer.WriteLine("═══════════════════════════════════════════════════");
                writer.WriteLine("       گزارش کنترل برش ستون - قاب خمشی متوسط");
                writer.WriteLine("═══════════════════════════════════════════════════");
                writer.WriteLine("تاریخ: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                writer.WriteLine("مدت زمان: " + response.DurationMinutes.ToString("F2") + " دقیقه");
                writer.WriteLine();
                writer.WriteLine("📊 تنظیمات:");
                writer.WriteLine("   سیستم مقاوم لرزه\u200Cای: " + settings.LateralSystemName);
                writer.WriteLine("   Omega0: " + settings.Omega0);
                writer.WriteLine("   منبع Omega0: " + settings.Omega0Source());
                writer.WriteLine();
                writer.WriteLine("📈 نتایج:");
                writer.WriteLine("   Omega0 اعمال شد: " + (response.Omega0Applied ? "✅ بله" : "❌ خیر"));
                // Beam totals are printed only when beams were modified.
                if (response.BeamsWereModified)
                {
                    writer.WriteLine("   تعداد کل تیرها: " + response.TotalBeams);
                    writer.WriteLine("   تیرهای تغییر یافته: " + response.ModifiedBeams);
                }
                writer.WriteLine();
                // A null list becomes an empty one, so the count prints 0 and no rows are listed.
                List<ShearRow> rows = shear ?? new List<ShearRow>();
                writer.WriteLine("🧮 برش ستون\u200Cها (Av/s، mm²/mm):");
                writer.WriteLine("   ستون\u200Cهای سنجیده: " + rows.Count);
                writer.WriteLine("   خاموت تازه: " + tiesChanged + "   ابعاد تازه: " + dimsChanged);
                writer.WriteLine("   مانده: " + remaining + (remaining > 0 ? "   ❌ رد" : "   ✅ قبول"));
                writer.WriteLine();
                // The table header is written lazily before the first listed row, so no header
                // appears when no row qualifies; the blank line after the loop depends on the same
                // flag.
                bool headerDone = false;
                foreach (ShearRow r in rows)
                {
                    // A row passes only if provided Av/s reaches the required value in both
                    // directions; for example, ReqMaj 0.50 with ProvMaj 0.45 fails even when the
                    // minor direction is fine.
                    bool meets = r.ProvMaj >= r.ReqMaj && r.ProvMin >= r.ReqMin;
                    if (r.Action != null || r.Error || !meets)
                    {
                        if (!headerDone)
                        {
                            writer.WriteLine("   ستون | طبقه | مقطع | لازم عمده | موجود عمده | لازم فرعی | موجود فرعی | اقدام");
                            headerDone = true;
                        }
                        // The last column shows the Action text if set, otherwise an error label
                        // for errored rows, otherwise nothing.
                        writer.WriteLine("   " + r.Label + " | " + r.Story + " | " + r.Section + " | " +
                            r.ReqMaj.ToString("0.00") + " | " + r.ProvMaj.ToString("0.00") + " | " +
                            r.ReqMin.ToString("0.00") + " | " + r.ProvMin.ToString("0.00") + " | " +
                            (r.Action ?? (r.Error ? "خطای برشِ ایتبس" : "")));
                    }
                }
                if (headerDone) writer.WriteLine();
                // The beam list and error sections appear only when they have entries.
                if (response.ModifiedBeamNames.Count > 0)
                {
                    writer.WriteLine("📋 تیرهای تغییر یافته:");
                    foreach (string n in response.ModifiedBeamNames)
                        writer.WriteLine("   • " + n);
                    writer.WriteLine();
                }
                if (response.Errors.Count > 0)
                {
                    writer.WriteLine("⚠\uFE0F خطاها:");
                    foreach (string e in response.Errors)
                        writer.WriteLine("   • " + e);
                    writer.WriteLine();
                }
                writer.WriteLine("═══════════════════════════════════════════════════");
            }
            ctx.Log("✅ گزارش ذخیره شد: " + reportPath);
            return reportPath;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در ذخیره گزارش: " + ex.Message);
            return null;
        }
    }
}
