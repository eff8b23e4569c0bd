/*
 * Combines the static and dynamic drift summaries into one text file at state.ReportFilePath,
 * overwriting it, under a banner and a local timestamp. A null report leaves out its section, and
 * any write error is only logged.
 */
using System;
using ETABSv1;
using Etabs.Sdk;

public static class TextReport
{
    /// <summary>
    /// تولید گزارش نهایی ترکیبی
    /// </summary>
    /// <param name="ctx">محدودهٔ عمر قرارداد Etabs.Sdk</param>
    /// <param name="state">وضعیت مشترک افزونه</param>
    /// <param name="staticReport">گزارش استاتیکی</param>
    /// <param name="dynamicReport">گزارش دینامیکی</param>
    public static void WriteFinal(ControlContext ctx, DriftState state, DriftReport staticReport, DriftReport dynamicReport)
    {
        string filePath = state.ReportFilePath;

        try
        {
            // The using block closes the writer before the success message is logged, so that
            // message appears only after the file is fully written.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filePath, false, System.Text.Encoding.UTF8))
            {
                writer.WriteLine("═══════════════════════════════════════════");
                writer.WriteLine("      گزارش جامع تحلیل Drift ساختمان");
                writer.WriteLine("═══════════════════════════════════════════");
                writer.WriteLine("تاریخ: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
                writer.WriteLine();

                // Only the Summary text is written; a report without a summary leaves an empty
                // line under its heading.
                if (staticReport != null)
                {
                    writer.WriteLine("📊 تحلیل استاتیکی:");
                    writer.WriteLine("───────────────────────────────────────────");
                    writer.WriteLine(staticReport.Summary);
                    writer.WriteLine();
                }

                if (dynamicReport != null)
                {
                    writer.WriteLine("📊 تحلیل دینامیکی:");
                    writer.WriteLine("───────────────────────────────────────────");
                    writer.WriteLine(dynamicReport.Summary);
                    writer.WriteLine();
                }

                writer.WriteLine("═══════════════════════════════════════════");
            }

            ctx.Log("گزارش نهایی ذخیره شد: " + filePath);
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در تولید گزارش نهایی: " + ex.Message);
        }
    }
}
