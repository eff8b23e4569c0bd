/*
 * Builds a plain-text summary of one check run and writes it to SCWB_Report.txt in the given
 * folder, overwriting any earlier file. The lines hold the start and end times, the settings and
 * totals, then one line per upgraded column, ignored column and chain failure. The file path is
 * logged and returned.
 */
using System;
using System.IO;
using System.Text;
using Etabs.Sdk;

/// <summary>گزارشِ متنیِ کنترلِ SCWB: SCWB_Report.txt</summary>
public static class TextReport
{
    public static string Save(ControlContext ctx, string folder, SCWBCheckResponse r, SCWBSettings s, DateTime start)
    {
        var sb = new StringBuilder();
        sb.AppendLine("گزارش کنترل ستون قوی - تیر ضعیف (SCWB)");
        // The end time is read at save time from the local clock.
        sb.AppendLine("شروع: " + start.ToString("yyyy-MM-dd HH:mm:ss") + "  پایان: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("حد B/C: " + s.BCRatioLimit + "  ترکیب PUSH: " + s.PushLoadComboName + "  f'c: " + s.ConcreteStrength + "  حداکثر تکرار: " + s.MaxIterations);
        sb.AppendLine("مشکل‌دار: " + r.TotalProblematic + "  ارتقا: " + r.TotalUpgraded + "  Ignore: " + r.TotalIgnored + "  مفصلی: " + r.TotalArticulated + "  باقیمانده: " + r.Remaining);
        sb.AppendLine();
        foreach (var u in r.UpgradedColumns)
            sb.AppendLine("ارتقا (دور " + u.Iteration + "): " + (u.Label ?? u.UniqueName) + "/" + u.Story + " " + u.OldSection + " → " + u.NewSection);
        foreach (var i in r.IgnoredColumns)
            sb.AppendLine("Ignore: " + i.UniqueName + "/" + i.Story + " — " + i.Reason);
        foreach (var f in r.ChainFailures)
            sb.AppendLine("⚠ " + f);
        string path = Path.Combine(folder, "SCWB_Report.txt");
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        ctx.Log("💾 گزارش: " + path);
        return path;
    }
}
