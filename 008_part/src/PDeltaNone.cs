/*
 * Sets the P-Delta method in the ETABS "P-Delta Option Definition" database table to None, then
 * reads the table back to confirm the change. Apply reads the table as CSV through Read and finds
 * the first column whose header contains METHOD. If the first non-empty method value is already
 * None, it returns at once. Otherwise it tries two row sets in order: the existing rows with every
 * non-empty method cell replaced, then a single row holding only None. Each set goes through Write
 * and a re-read, and the first one that reads back as None wins. Failures and exceptions are
 * logged to the context and return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// روشِ P-Delta را در جدولِ «P-Delta Option Definition» به None برمی‌گرداند
/// و نتیجه را با خواندنِ دوبارهٔ جدول می‌سنجد. فقط ستونِ Method عوض می‌شود.
/// </summary>
public static class PDeltaNone
{
    /// <summary>
    /// Table key shared by Read and Write, so both calls address the same table.
    /// </summary>
    private const string Key = "P-Delta Option Definition";

    /// <summary>True اگر P-Delta از قبل None بود یا اکنون None شد.
    /// هر تلاشِ ناموفق را در گزارش می‌نویسد.</summary>
    public static bool Apply(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        try
        {
            List<string> header; List<List<string>> rows; int version;
            if (!Read(sap, out header, out rows, out version))
            {
                ctx.Log("⚠ جدولِ P-Delta خوانده نشد — P-Δ دست نخورد.");
                return false;
            }
            int methodCol = header.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));
            if (methodCol < 0) { ctx.Log("⚠ ستونِ روشِ P-Delta پیدا نشد — P-Δ دست نخورد."); return false; }

            // Reads the current method from the first non-empty Method cell. For example, rows
            // with "" then "Iterative" give "Iterative". If every cell is blank, the result is "",
            // which is not None, so writing proceeds.
            string current = rows.Select(r => r[methodCol]).FirstOrDefault(s => s.Length > 0) ?? "";
            if (current.Equals("None", StringComparison.OrdinalIgnoreCase)) { ctx.Log("P-Δ از قبل None بود."); return true; }

            // Builds new row lists so the rows read from the table are left as they were. Only
            // non-empty method cells are replaced, so blank cells stay blank.
            List<List<string>> keepLocal = rows.Select(r =>
            {
                var n = new List<string>(r); if (n[methodCol].Length > 0) n[methodCol] = "None"; return n;
            }).ToList();
            // If the table had no data rows, or none had a method value, the replacement produced
            // no None. In that case a single row with None in the method column and blanks
            // elsewhere is used.
            if (keepLocal.Count == 0 || !keepLocal.Any(r => r[methodCol] == "None"))
            {
                var fresh = Enumerable.Repeat("", header.Count).ToList();
                fresh[methodCol] = "None";
                keepLocal = new List<List<string>> { fresh };
            }
            // Second attempt: one row with every column except the method column left empty.
            var noneGlobal = Enumerable.Repeat("", header.Count).ToList(); noneGlobal[methodCol] = "None";

            foreach (var variant in new[] { keepLocal, new List<List<string>> { noneGlobal } })
            {
                // A rejected write moves straight to the next variant without re-reading, so that
                // Write uses the current header and version.
                if (!Write(sap, header, variant, version)) continue;
                // Searches for the method column again in the re-read header rather than reusing
                // methodCol.
                bool ok = Read(sap, out var h2, out var r2, out var v2);
                int mc2 = ok ? h2.FindIndex(h => h.ToUpperInvariant().Contains("METHOD")) : -1;
                string after = mc2 >= 0 ? (r2.Select(r => r[mc2]).FirstOrDefault(s => s.Length > 0) ?? "") : null;
                // If the re-read fails or has no method column, after stays null and is compared
                // as "". That counts as not None, so the loop goes on.
                if (ok && (after ?? "").Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Log("P-Δ ِ مدلِ ۵۰٪: " + current + " ← None (فقط در همین فایل)");
                    return true;
                }
                // Refreshes header and version after an accepted write that did not end as None;
                // the next Write uses them.
                Read(sap, out header, out rows, out version);   // برای تلاشِ بعدی با داده تازه
            }
            ctx.Log("⚠ ایتبس P-Δ = None را نپذیرفت — P-Δ همان «" + current + "» ماند.");
            return false;
        }
        catch (Exception ex) { ctx.Log("⚠ P-Δ عوض نشد: " + ex.Message); return false; }
    }

    /// <summary>
    /// Returns false when the API call gives a non-zero code or an empty string. Carriage returns
    /// are stripped and empty lines dropped, and the first remaining line becomes the header. Short
    /// rows are padded with "" up to the header length, so indexing by a header position cannot run
    /// past a row. For example, a 3-field header and a row "A" give ["A","",""]. Longer rows are
    /// kept as they are.
    /// </summary>
    private static bool Read(ETABSv1.cSapModel sap, out List<string> hdr, out List<List<string>> rows, out int ver)
    {
        hdr = null; rows = null; ver = 0;
        const string None = "";
        string t = None;
        if (sap.DatabaseTables.GetTableForEditingCSVString(Key, None, ref ver, ref t, ",") != 0 || string.IsNullOrEmpty(t))
            return false;
        var lines = t.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return false;
        var h = Split(lines[0]);
        hdr = h;
        rows = lines.Skip(1).Select(Split).Select(r => { while (r.Count < h.Count) r.Add(""); return r; }).ToList();
        return true;
    }

    /// <summary>
    /// Serialises the header and rows as CRLF-terminated CSV, quoting fields through Q. It then
    /// sets the table and applies the edits. It succeeds only if both calls return 0 and the first
    /// two counters returned by ApplyEditedTables are zero. The other two counters and the log are
    /// ignored.
    /// </summary>
    private static bool Write(ETABSv1.cSapModel sap, List<string> hdr, List<List<string>> rows, int ver)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", hdr.Select(Q))).Append("\r\n");
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(Q))).Append("\r\n");
        string csv = sb.ToString();
        if (sap.DatabaseTables.SetTableForEditingCSVString(Key, ref ver, ref csv, ",") != 0) return false;
        int a = 0, b = 0, c = 0, d = 0; string log = "";
        return sap.DatabaseTables.ApplyEditedTables(true, ref a, ref b, ref c, ref d, ref log) == 0 && a == 0 && b == 0;
    }

    /// <summary>
    /// Quotes a field only when it contains a comma or a double quote, doubling the inner quotes.
    /// For example, a"b becomes "a""b" and plain text is left unchanged.
    /// </summary>
    private static string Q(string s) { return s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\""; }

    /// <summary>
    /// Reverses Q: commas inside quotes stay part of the field, and a doubled quote inside quotes
    /// yields one quote character. For example, a,"b,c","""" splits into a | b,c | ". The final
    /// field is always added, so an empty line gives one empty field and a trailing comma gives an
    /// empty last field.
    /// </summary>
    private static List<string> Split(string line)
    {
        var f = new List<string>(); var sb = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (q) { if (ch == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else q = false; } else sb.Append(ch); }
            else if (ch == '"') q = true;
            else if (ch == ',') { f.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        f.Add(sb.ToString()); return f;
    }
}
