/*
 * Reads a boundary-element table exported as CSV, merges rows per story and pier, and writes a
 * sorted summary. FromCsv calls Read and then WriteCsv. Read finds the four needed columns by
 * header name and skips short rows, rows with an empty story or pier, and piers whose label starts
 * with RW. When a story and pier repeat, it keeps the larger left and right values.
 * BoundaryWidth.Run consumes the returned list through NeedsBoundary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;

// ─────────────────────────────────────────────────────────────────────────────
// ۹-۲۰-۷  جدولِ جزءِ مرزی
//   طولِ جزءِ مرزیِ چپ و راستِ هر پایه از CSV خوانده می‌شود، ردیف‌های تکراری
//   با بیشینه ادغام می‌شوند و خلاصه در BoundaryZone_Results.csv نوشته می‌شود.
// ─────────────────────────────────────────────────────────────────────────────
public class PierBoundary
{
    public string Story;
    public string PierLabel;
    public double Left;     // بازوی چپ — صفر یعنی این سمتِ مقطع بازو ندارد
    public double Right;    // بازوی راست — صفر یعنی این سمتِ مقطع بازو ندارد
    /// <summary>
    /// True when either side is positive; zero, negative or unparsable lengths all mean no boundary
    /// on that side.
    /// </summary>
    public bool NeedsBoundary { get { return Left > 0 || Right > 0; } }
}

public static class BoundaryZoneRows
{
    // سرستون‌های جدولِ ورودی
    private const string ColStory = "Story";
    private const string ColPier = "Pier Label";
    private const string ColLeft = "Boundary Zone Left";
    private const string ColRight = "Boundary Zone Right";

    /// <summary>
    /// خواندنِ جدول و نوشتنِ خلاصهٔ آن
    /// </summary>
    public static List<PierBoundary> FromCsv(ControlContext ctx, string csvPath, string lengthUnit)
    {
        List<PierBoundary> rows = Read(ctx, csvPath);
        WriteCsv(ctx, rows, lengthUnit);
        return rows;
    }

    private static List<PierBoundary> Read(ControlContext ctx, string csvPath)
    {
        // Merges duplicates by "Story|Pier" with the default case-sensitive comparer, so "P1" and
        // "p1" stay separate rows.
        var index = new Dictionary<string, PierBoundary>();
        var rows = new List<PierBoundary>();
        string[] lines;
        try
        {
            // A read failure is logged and yields an empty list rather than an exception.
            lines = File.ReadAllLines(csvPath);
        }
        catch (Exception ex)
        {
            ctx.Log("فایل جدول خوانده نشد: " + ex.Message);
            return rows;
        }
        if (lines.Length < 2)
        {
            ctx.Log("جدول خالی است یا فقط سرستون دارد.");
            return rows;
        }

        // Cells are split on every comma, with no handling of quoted values.
        string[] headers = lines[0].Split(',');
        int iStory = IndexOf(headers, ColStory);
        int iPier = IndexOf(headers, ColPier);
        int iLeft = IndexOf(headers, ColLeft);
        int iRight = IndexOf(headers, ColRight);
        if (iStory < 0 || iPier < 0 || iLeft < 0 || iRight < 0)
        {
            ctx.Log("ستون\u200Cهای لازم در جدول نبود.");
            ctx.Log("ستون\u200Cهای موجود: " + string.Join(" | ", headers));
            return rows;
        }

        // Highest column index needed; rows with fewer cells are skipped.
        int need = Math.Max(iStory, Math.Max(iPier, Math.Max(iLeft, iRight)));
        int read = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            string[] cells = lines[i].Split(',');
            if (cells.Length <= need)
                continue;
            string story = cells[iStory].Trim();
            string pier = cells[iPier].Trim();
            if (story.Length == 0 || pier.Length == 0)
                continue;
            // پایه‌های RW کنار گذاشته می‌شوند
            if (pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                continue;

            double left = Number(cells[iLeft]);
            double right = Number(cells[iRight]);
            string id = story + "|" + pier;
            PierBoundary row;
            if (!index.TryGetValue(id, out row))
            {
                row = new PierBoundary { Story = story, PierLabel = pier, Left = left, Right = right };
                index[id] = row;
                rows.Add(row);
            }
            else
            {
                if (left > row.Left)
                    row.Left = left;
                if (right > row.Right)
                    row.Right = right;
            }
            // Counts accepted lines, including ones merged into an earlier pier, so it can exceed
            // the unique count logged below.
            read++;
        }
        ctx.Log(read + " ردیف خوانده شد، " + rows.Count + " پایهٔ یکتا.");

        // Story and pier are compared ordinally as text, so "Story10" sorts before "Story2".
        rows.Sort(delegate (PierBoundary a, PierBoundary b)
        {
            int c = string.CompareOrdinal(a.Story, b.Story);
            return c != 0 ? c : string.CompareOrdinal(a.PierLabel, b.PierLabel);
        });
        return rows;
    }

    /// <summary>نوشتنِ خلاصه در BoundaryZone_Results.csv</summary>
    internal static void WriteCsv(ControlContext ctx, List<PierBoundary> piers, string lengthUnit)
    {
        try
        {
            string outPath = Path.Combine(ctx.OutputFolder, "BoundaryZone_Results.csv");
            using (var w = new StreamWriter(outPath, false, System.Text.Encoding.UTF8))
            {
                // The unit appears only in the header; values are written with two decimals in
                // invariant format.
                w.WriteLine("Story,Pier Label,Boundary Zone Left (" + lengthUnit + "),Boundary Zone Right (" + lengthUnit + ")");
                foreach (var p in piers)
                    w.WriteLine(p.Story + "," + p.PierLabel + "," + p.Left.ToString("F2", CultureInfo.InvariantCulture) + "," + p.Right.ToString("F2", CultureInfo.InvariantCulture));
            }
            ctx.Log("نتیجه در فایل ذخیره شد: " + outPath);
        }
        catch (Exception ex)
        {
            ctx.Log("ذخیرهٔ فایل نتیجه انجام نشد: " + ex.Message);
        }
    }

    /// <summary>
    /// Header names are trimmed and matched case-insensitively; the first match wins, and -1 means
    /// the column is absent.
    /// </summary>
    private static int IndexOf(string[] headers, string name)
    {
        for (int i = 0; i < headers.Length; i++)
            if (string.Equals(headers[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    // خالی یا نامعتبر → صفر
    private static double Number(string text)
    {
        // Unparsable text yields 0, which NeedsBoundary reads as no boundary on that side.
        string s = (text ?? "").Trim();
        if (s.Length == 0)
            return 0;
        double v;
        return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : 0;
    }
}
