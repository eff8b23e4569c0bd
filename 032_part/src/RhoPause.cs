using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// پرسیدنِ ρ ِ اولیه از کاربر: پرسش به شکل «⏸PAUSE {json}» در گزارش نوشته می‌شود و ابزار منتظر
/// می‌ماند تا پاسخ در فایلِ «reply» نوشته شود.
/// </summary>
public static class RhoPause
{
    public const string Marker = "⏸PAUSE ";

    /// پاسخ کاربر را برمی‌گرداند؛ اگر عدد نبود یا بیرون از [۰٫۹، ۱٫۵] بود، null
    public static double? Ask(ControlContext ctx, double rhoX, double rhoY, string seen)
    {
        // The reply file goes in the parent of the output folder. The tick-stamped name gives each
        // question its own reply file. At a root path, the output folder itself is used.
        string reply = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ctx.OutputFolder)) ?? ctx.OutputFolder,
                                   "rho-reply-" + DateTime.Now.Ticks + ".txt");
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("{\"kind\":\"rho\"");
        sb.Append(",\"reply\":").Append(Q(reply));
        sb.Append(",\"model\":").Append(Q(Path.GetFileName(ctx.ModelPath ?? "")));
        sb.Append(",\"rhoX\":").Append(rhoX.ToString("0.###", inv));
        sb.Append(",\"rhoY\":").Append(rhoY.ToString("0.###", inv));
        sb.Append(",\"seen\":").Append(Q(seen));
        sb.Append("}");
        ctx.Log(Marker + sb.ToString());

        // Blocks the calling thread with no timeout until a non-empty reply appears.
        string s = WaitForReply(reply);          // ← ⚠ تا رسیدن پاسخ مسدود می‌ماند
        double v;
        // The reply has already been trimmed and lowercased. Anything that does not parse, or that
        // falls outside [0.9, 1.5], gives null.
        return (double.TryParse(s, NumberStyles.Float, inv, out v) && v >= 0.9 && v <= 1.5) ? (double?)v : (double?)null;
    }

    /// تا وقتی فایل پاسخ با متنِ غیرخالی پیدا شود صبر می‌کند
    static string WaitForReply(string path)
    {
        for (;;)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Read errors, for example while the file is still being written, are
                    // swallowed and retried after 700 ms.
                    string s = File.ReadAllText(path).Trim().ToLowerInvariant();
                    if (s.Length > 0) return s;
                }
            }
            catch {}
            Thread.Sleep(700);
        }
    }

    static string Q(string s)
    {
        var b = new StringBuilder("\""); s = s ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Control characters become spaces rather than escapes, so the JSON stays on one log
            // line.
            if (c == '\\' || c == '"') b.Append('\\').Append(c);
            else if (c < 0x20) b.Append(' ');
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
