/*
 * Appends a final-results block to Process_Report.txt in a given working directory. WriteFinal
 * formats the experimental and analytical periods, Ru, C and K for both directions, the cap
 * condition and an optional note that the experimental floor was used, then appends the block to
 * the file. Any exception is caught and logged, so a reporting failure does not stop the caller.
 */
using System;
using System.IO;
using Context = Etabs.Sdk.ControlContext;

/// <summary>
/// گزارش متنی فرایند در پوشهٔ پروژه.
/// </summary>
public static class TextReport
{
    public const string FileName = "Process_Report.txt";

    /// <summary>
    /// Plain Path.Combine, so a relative working directory yields a relative path.
    /// </summary>
    public static string Path_(string workingDirectory)
    {
        return System.IO.Path.Combine(workingDirectory, FileName);
    }

    public static void WriteFinal(Context ctx, string workingDirectory,
        double expPeriodX, double expPeriodY,
        double analysisPeriodX, double analysisPeriodY,
        double CX, double CY, double KX, double KY, double RuX, double RuY,
        bool conditionMet, double cap, bool floorUsed)
    {
        try
        {
            // The "F" formats use the current culture's decimal separator, while cap uses the
            // invariant culture, e.g. 1.25 → "1.25" and 1.5 → "1.5".
            string report = "\n\n";
            report += new string('=', 60) + "\n";
            report += "نتایج نهایی تحلیل\n";
            report += new string('=', 60) + "\n";
            report += "دوره تناوب تجربی X: " + expPeriodX.ToString("F3") + " ثانیه\n";
            report += "دوره تناوب تجربی Y: " + expPeriodY.ToString("F3") + " ثانیه\n";
            report += "دوره تناوب محاسباتی X: " + analysisPeriodX.ToString("F3") + " ثانیه\n";
            report += "دوره تناوب محاسباتی Y: " + analysisPeriodY.ToString("F3") + " ثانیه\n";
            report += "ضریب رفتار Ru در X: " + RuX.ToString("F2") + "\n";
            report += "ضریب رفتار Ru در Y: " + RuY.ToString("F2") + "\n";
            report += "ضریب C جهت X: " + CX.ToString("F4") + "\n";
            report += "ضریب C جهت Y: " + CY.ToString("F4") + "\n";
            report += "ضریب K جهت X: " + KX.ToString("F3") + "\n";
            report += "ضریب K جهت Y: " + KY.ToString("F3") + "\n";
            report += "شرط " + cap.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture)
                + "*T_experimental: " + (conditionMet ? "✓ برقرار است" : "✗ برقرار نیست") + "\n";
            if (floorUsed)
                report += "کف T تجربی (۲۸۰۰ ویرایش ۴، تبصرهٔ ۳-۳-۳-۱): T تحلیلی کمتر از T تجربی بود و T تجربی به کار رفت\n";
            // DateTime.Now is formatted under the current culture, so its calendar and date
            // separator follow the machine settings.
            report += "تاریخ پایان: " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\n";
            report += new string('=', 60) + "\n";
            // AppendAllText creates the file if it is missing; otherwise each run adds another
            // block after the existing text.
            File.AppendAllText(Path_(workingDirectory), report);
            ctx.Log("گزارش نهایی تولید شد");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در تولید گزارش نهایی: " + ex.Message);
        }
    }
}
