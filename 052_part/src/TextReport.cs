/*
 * Builds the plain-text report of the frame's 25% check in a StringBuilder, with settings and
 * iterations first. The frame-share rows follow, then column and beam upgrades, then members still
 * rejected. The report is written to Wall25_Report.txt in the given folder, its path is logged
 * through ctx, and the path is returned.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Etabs.Sdk;

/// <summary>گزارشِ متنیِ کنترلِ ۲۵٪ ِ قاب: Wall25_Report.txt</summary>
public static class TextReport
{
    public static string Save(ControlContext ctx, string folder, Wall25Settings s, Wall25CheckResponse r, int iterations)
    {
        // Invariant culture keeps the decimal point a dot whatever the machine's regional
        // settings.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("گزارش کنترل ۲۵٪ قاب در سیستم دوگانه");
        sb.AppendLine("سیستم X: " + s.SystemX + "  سیستم Y: " + s.SystemY);
        sb.AppendLine("تکرارها: " + iterations + " از " + s.MaxIterations + "  ستون/تیر متصل به دیوار: " + r.WallColumnsCount + "/" + r.WallBeamsCount);
        // The base-shear and share section is left out when Frame25 is null.
        if (r.Frame25 != null)
        {
            sb.AppendLine(string.Format(inv, "برش پایهٔ دوگانه X/Y: {0:0}/{1:0}  سهم قاب: {2:0.00}  دیوارهای نرم‌شده: {3}",
                r.Frame25.DualX, r.Frame25.DualY, r.Frame25.Share, r.Frame25.WallsSoftened));
            foreach (Frame25Row row in r.Frame25.Rows)
                sb.AppendLine(string.Format(inv, "{0} ({1}): V قاب {2:0} → هدف {3:0} ← ×{4:0.0000}",
                    row.Case, row.Direction, row.FrameShearBefore, row.Target, row.Factor));
        }
        sb.AppendLine();
        foreach (ColumnUpgradeInfo c in r.ColumnUpgrades)
            sb.AppendLine("ستون (دور " + c.Iteration + "): " + c.Label + "/" + c.Story + " " + c.OldSection + " → " + c.NewSection
                + " PMM=" + c.PMMRatio.ToString("F3", inv));
        foreach (BeamUpgradeInfo b in r.BeamUpgrades)
            sb.AppendLine("تیر (دور " + b.Iteration + "): " + b.Label + "/" + b.Story + " " + b.OldSection + " → " + b.NewSection + " (" + b.ErrorMessage + ")");
        foreach (string bad in r.LastBadColumns) sb.AppendLine("رد: " + bad);
        foreach (string bad in r.LastBadBeams) sb.AppendLine("رد: " + bad);
        string path = Path.Combine(folder, "Wall25_Report.txt");
        // The encoding writes a byte-order mark so editors read the Persian text as UTF-8. Any
        // earlier report in the folder is overwritten.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        ctx.Log("💾 گزارش: " + path);
        return path;
    }
}
