/*
 * Sets the model's P-Delta method to None by editing the P-Delta option table as CSV text. Apply
 * reads the table and finds the method column; if the first non-empty method is already None it
 * returns at once. Otherwise it writes two candidates in turn: the current rows with every
 * non-empty method set to None, then one row holding only None. After each accepted write it
 * re-reads the table and returns true once the first non-empty method reads None. Read and Write
 * rely on the small CSV helpers Split and Q.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// P-Delta مدل را از راهِ جدولِ ویرایشیِ ETABS به None می‌برد
/// و پس از اعمال، جدول را دوباره می‌خواند تا نتیجه سنجیده شود.
/// </summary>
public static class PDeltaNone
{
    private const string Key = "P-Delta Option Definition";

    public static bool Apply(ControlContext ctx, cSapModel sap)
    {
        try
        {
            List<string> fields; List<List<string>> rows; int ver;
            if (!Read(sap, out fields, out rows, out ver))
            {
                ctx.Log("⚠ جدولِ P-Delta خوانده نشد — P-Δ دست نخورد.");
                return false;
            }
            // The first header containing METHOD in any case is taken as the method column.
            int mc = fields.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));
            if (mc < 0)
            {
                ctx.Log("⚠ ستونِ روشِ P-Delta پیدا نشد — P-Δ دست نخورد.");
                return false;
            }
            // The first non-empty method cell serves both the early exit and the log message.
            string before = rows.Select(r => r[mc]).FirstOrDefault(s => s.Length > 0) ?? "";
            if (before.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Log("P-Δ از قبل None بود.");
                return true;
            }
            List<List<string>> next = rows.Select(r =>
            {
                List<string> nr = new List<string>(r);
                // Only non-empty cells are replaced, so blank continuation rows stay blank.
                if (nr[mc].Length > 0) nr[mc] = "None";
                return nr;
            }).ToList();
            // اگر هیچ ردیفی روشِ None نگرفت، یک ردیفِ None کافی است.
            if (next.Count == 0 || !next.Any(r => r[mc] == "None"))
            {
                // Covers a table with no data rows, or with no method set in any row, by sending
                // one row that carries only None.
                List<string> row = Enumerable.Repeat("", fields.Count).ToList();
                row[mc] = "None";
                next = new List<List<string>> { row };
            }
            // اول جدولِ ویرایش‌شده، بعد فقط یک ردیفِ None؛ موفقیت با خواندنِ دوباره سنجیده می‌شود.
            List<string> row2 = Enumerable.Repeat("", fields.Count).ToList();
            row2[mc] = "None";
            foreach (List<List<string>> candidate in new[] { next, new List<List<string>> { row2 } })
            {
                // A rejected write skips straight to the next candidate.
                if (!Write(sap, fields, candidate, ver)) continue;
                List<string> f2; List<List<string>> r2; int v2;
                if (Read(sap, out f2, out r2, out v2))
                {
                    int c2 = f2.FindIndex(h => h.ToUpperInvariant().Contains("METHOD"));
                    // A missing method column after the write gives "", which counts as not
                    // accepted.
                    string m = c2 < 0 ? "" : r2.Select(r => r[c2]).FirstOrDefault(s => s.Length > 0) ?? "";
                    if (m.Equals("None", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Log("P-Δ ِ مدلِ ۵۰٪: " + before + " ← None (فقط در همین فایل)");
                        return true;
                    }
                }
                // Refreshes fields and ver after a write that didn't take, so the next Write sends
                // the table's current version.
                Read(sap, out fields, out rows, out ver);
            }
            ctx.Log("⚠ ایتبس P-Δ = None را نپذیرفت — P-Δ همان «" + before + "» ماند.");
            return false;
        }
        catch (Exception ex)
        {
            ctx.Log("⚠ P-Δ عوض نشد: " + ex.Message);
            return false;
        }
    }

    private static bool Read(cSapModel sap, out List<string> hdr, out List<List<string>> rows, out int ver)
    {
        hdr = null; rows = null; ver = 0;
        string csv = "";
        if (sap.DatabaseTables.GetTableForEditingCSVString(Key, "", ref ver, ref csv, ",") != 0
            || string.IsNullOrEmpty(csv)) return false;
        // Carriage returns are stripped and blank lines dropped before the first remaining line is
        // taken as the header.
        List<string> lines = csv.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) return false;
        List<string> h = Split(lines[0]);
        hdr = h;
        // Short rows are padded to the header's width so that r[mc] can be indexed; a row "A"
        // under three headers becomes A,"","".
        rows = lines.Skip(1).Select(Split)
            .Select(r => { while (r.Count < h.Count) r.Add(""); return r; }).ToList();
        return true;
    }

    private static bool Write(cSapModel sap, List<string> hdr, List<List<string>> rows, int ver)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(string.Join(",", hdr.Select(Q))).Append("\r\n");
        foreach (List<string> r in rows) sb.Append(string.Join(",", r.Select(Q))).Append("\r\n");
        string csv = sb.ToString();
        // The edit is staged and then applied; success needs a zero return and zero in the first
        // two counts the apply call fills.
        if (sap.DatabaseTables.SetTableForEditingCSVString(Key, ref ver, ref csv, ",") != 0) return false;
        int f = 0, w = 0, e = 0, rm = 0; string log = "";
        return sap.DatabaseTables.ApplyEditedTables(true, ref f, ref w, ref e, ref rm, ref log) == 0
            && f == 0 && w == 0;
    }

    private static string Q(string s)
    {
        // Quotes a cell only if it holds a comma or a quote, and doubles quotes inside it: a"b
        // becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Splits one CSV line, with commas inside quotes kept and doubled quotes read as one;
    /// x,"1,2","say ""hi""" gives x, 1,2 and say "hi".
    /// </summary>
    private static List<string> Split(string line)
    {
        List<string> cells = new List<string>();
        StringBuilder sb = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (q)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else q = false;
                }
                else sb.Append(ch);
            }
            else if (ch == '"') q = true;
            else if (ch == ',') { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last cell is added after the loop, so "a,," gives three cells and an empty line
        // gives one empty cell.
        cells.Add(sb.ToString());
        return cells;
    }
}
