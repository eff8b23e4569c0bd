/*
 * Writes the plain-text ρ check report into the output folder and returns its path. It copies the
 * text already collected in the builder, then appends a dashed separator and the result fields.
 * These are the 2800 edition, irregularity, the outcome with its message, the found and required
 * ρ, each reason, and the duration.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Etabs.Sdk;

/// <summary>گزارش متنیِ کنترل ρ در پوشهٔ خروجی.</summary>
public static class TextReport
{
    public const string FileName = "Rho_Report.txt";

    /// <summary>متنِ جمع‌شده و نتیجه را می‌نویسد و مسیر فایل را برمی‌گرداند.</summary>
    public static string Save(ControlContext ctx, RhoResult result, RhoParameters parameters, string folder, StringBuilder report)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(report.ToString());
        sb.AppendLine("".PadRight(60, '-'));
        sb.AppendLine("ویرایش ۲۸۰۰: " + result.Edition + " ، سازه نامنظم: " + (parameters.IsIrregular ? "بله" : "خیر"));
        sb.AppendLine("نتیجه: " + (result.Success ? "موفق" : "ناموفق") + " — " + result.Message);
        sb.AppendLine("ρ = " + result.RhoCoefficient.ToString("0.0#", inv) + " (لازم در صورت رد: " + result.RequiredRho.ToString("0.0#", inv) + ")");
        foreach (string reason in result.Reasons) sb.AppendLine("  • " + reason);
        sb.AppendLine("مدت: " + result.DurationMinutes.ToString("F2", inv) + " دقیقه");
        // Creates the folder in case it does not exist yet; File.WriteAllText replaces any earlier
        // report of the same name.
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, FileName);
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        ctx.Log("📄 گزارش متنی: " + path);
        return path;
    }
}
