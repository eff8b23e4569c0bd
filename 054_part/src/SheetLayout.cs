using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>What goes on a sheet beside the drawing: title, stamp, materials and notes.</summary>
public class SheetInfo
{
    public string Title { get; set; }
    public string Plugin { get; set; }
    public string Version { get; set; }
    /// <summary>Sheet code prefix, e.g. "B-" numbers the sheet B-1.</summary>
    public string Prefix { get; set; }
    public string Project { get; set; }
    public string Designer { get; set; }
    public string Date { get; set; }
    /// <summary>A0 to A4; empty picks the smallest that holds the drawing.</summary>
    public string Paper { get; set; }
    /// <summary>The drawing scale asked for (1 : value).</summary>
    public double Scale { get; set; }

    public readonly List<string[]> Materials = new List<string[]>();
    public readonly List<string> Notes = new List<string>();

    public void Material(string key, string value) { Materials.Add(new[] { key, value ?? "" }); }
    public void Note(string text) { if (!string.IsNullOrWhiteSpace(text)) Notes.Add(text); }
}

/// <summary>The sheet a drawing landed on.</summary>
public class SheetResult
{
    /// <summary>Paper name, e.g. "A1".</summary>
    public string Label { get; set; }
    /// <summary>Whether the drawing lies inside the frame.</summary>
    public bool Fits { get; set; }
    /// <summary>The scale at which the drawing would fit the chosen paper.</summary>
    public double SuggestedScale { get; set; }
    /// <summary>The scale the frame was drawn at.</summary>
    public double UsedScale { get; set; }
}

/// <summary>
/// Draws a landscape ISO sheet frame around what is drawn, with a column on its right for
/// the materials, the notes and the title stamp. Sizes are paper millimetres times the scale.
/// </summary>
public static class SheetLayout
{
    static readonly string[] Papers = { "A4", "A3", "A2", "A1", "A0" };
    static readonly double[][] Sizes = { new[] { 297.0, 210 }, new[] { 420.0, 297 }, new[] { 594.0, 420 }, new[] { 841.0, 594 }, new[] { 1189.0, 841 } };
    static readonly double[] Scales = { 1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500, 750, 1000, 2000, 5000 };

    const double Margin = 10;       // paper mm around the frame and between its parts
    const double Column = 170;      // paper mm: width of the materials, notes and stamp column
    const double Text = 2.5;        // paper mm
    const double Row = 5;           // paper mm per line in the column
    const int NoteChars = 62;       // characters per note line in the column
    const double Stamp = 8 * Row;   // paper mm: height of the title stamp

    public static SheetInfo FromForm(ControlContext ctx, string title, double scale)
    {
        return new SheetInfo
        {
            Title = title,
            Scale = scale,
            Project = TitleBlock.ProjectOf(ctx),
            Designer = TitleBlock.DesignerOf(ctx),
            Date = TitleBlock.DateOf(ctx),
            Paper = (ctx.GetText("PaperSize", "") ?? "").Trim().ToUpperInvariant(),
        };
    }

    public static void AddCommonMaterials(SheetInfo info, double fc, double fy, double cover)
    {
        info.Material("CONCRETE", "fc = " + Num(fc) + " MPa");
        info.Material("REBAR", "fy = " + Num(fy) + " MPa");
        info.Material("COVER", Num(cover) + " mm");
    }

    /// <summary>
    /// The drawing's extents { minX, minY, maxX, maxY } from EXTMIN and EXTMAX, or the fallback
    /// when they cannot be read.
    /// </summary>
    public static double[] Extents(ControlContext ctx, double[] fallback)
    {
        try
        {
            var min = (double[])ctx.Cad.Call(ctx.Cad.Document, "GetVariable", "EXTMIN");
            var max = (double[])ctx.Cad.Call(ctx.Cad.Document, "GetVariable", "EXTMAX");
            if (min[0] < max[0] && min[1] < max[1]) return new[] { min[0], min[1], max[0], max[1] };
        }
        catch (Exception e) { ctx.Log("محدودهٔ نقشه خوانده نشد، محدودهٔ برآوردی به کار رفت: " + e.Message); }
        return fallback;
    }

    /// <summary>
    /// Picks the paper and scale and draws the frame: the drawing at the top left, the column on
    /// the right. A paper from the form is kept even when the drawing overflows it; otherwise the
    /// smallest of A3 to A0 that holds it is taken, and the scale grows if even A0 does not.
    /// </summary>
    public static SheetResult Draw(ControlContext ctx, SheetInfo info, double[] bounds)
    {
        double width = bounds[2] - bounds[0], height = bounds[3] - bounds[1];
        var notes = new List<string>();
        for (int i = 0; i < info.Notes.Count; i++) notes.AddRange(Wrap((i + 1) + ". " + info.Notes[i]));
        // The column: stamp, materials and notes with a heading each.
        double columnHeight = Stamp + Row * (info.Materials.Count + notes.Count + 4) + Margin;

        int paper = Array.IndexOf(Papers, info.Paper);
        double scale = info.Scale > 0 ? info.Scale : 50;
        var result = new SheetResult();
        if (paper < 0)
        {
            paper = Enumerable.Range(1, 4).FirstOrDefault(p => Needed(p, width, height, columnHeight) <= scale);
            if (paper == 0) { paper = 4; scale = Math.Max(scale, Scales.FirstOrDefault(s => s >= Needed(4, width, height, columnHeight))); }
        }
        result.Label = Papers[paper];
        result.SuggestedScale = Needed(paper, width, height, columnHeight);
        result.Fits = result.SuggestedScale <= scale;
        result.UsedScale = scale;

        ICad cad = ctx.Cad;
        double k = scale, w = Sizes[paper][0] * k, h = Sizes[paper][1] * k;
        double left = bounds[0] - 2 * Margin * k, top = bounds[3] + 2 * Margin * k;
        double right = left + w, bottom = top - h;
        cad.Layer("FORG_SHEET", 7);
        cad.Rectangle(left, bottom, right, top);
        cad.Rectangle(left + Margin * k, bottom + Margin * k, right - Margin * k, top - Margin * k);
        double cx = right - Margin * k - Column * k;
        cad.Line(cx, bottom + Margin * k, cx, top - Margin * k);

        // Title stamp at the foot of the column.
        double x = cx + Margin * k / 2, y = bottom + Margin * k;
        string code = (info.Prefix ?? "") + "1";
        string[] stamp =
        {
            "DRAWN BY " + TitleBlock.Brand + " " + (info.Plugin ?? "") + " v" + (info.Version ?? ""),
            "SHEET: " + code + "    PAPER: " + result.Label,
            "SCALE: 1:" + Num(scale),
            "DATE: " + Blank(info.Date),
            "DESIGNER: " + Blank(info.Designer),
            "PROJECT: " + Blank(info.Project),
            info.Title ?? "",
        };
        cad.Layer("FORG_SHEET_TEXT", 7);
        for (int i = 0; i < stamp.Length; i++)
            cad.Text(stamp[i], x, y + (i + 0.6) * Row * k, Text * k * (i == stamp.Length - 1 ? 1.4 : 1));
        cad.Text(TitleBlock.Logo, x, y + (stamp.Length + 0.6) * Row * k, Text * k * 2);
        cad.Layer("FORG_SHEET", 7);
        cad.Line(cx, y + Stamp * k, right - Margin * k, y + Stamp * k);

        // Materials, then notes, from the top of the column down.
        y = top - Margin * k - Row * k;
        cad.Layer("FORG_SHEET_TEXT", 7);
        cad.Text("MATERIALS AND ASSUMPTIONS", x, y, Text * k * 1.2);
        foreach (var m in info.Materials) { y -= Row * k; cad.Text(m[0] + ": " + m[1], x, y, Text * k); }
        y -= Row * k * 2;
        cad.Text("NOTES", x, y, Text * k * 1.2);
        foreach (string line in notes) { y -= Row * k; cad.Text(line, x, y, Text * k); }

        TitleBlock.Drawn.Add(info.Title);
        ctx.Log("کادر " + result.Label + " در مقیاس ۱:" + Num(scale) + (result.Fits ? "" : " — نقشه در آن جا نشد"));
        return result;
    }

    /// <summary>The smallest scale at which the drawing and the column fit the paper.</summary>
    static double Needed(int paper, double width, double height, double columnHeight)
    {
        double roomW = Sizes[paper][0] - Column - 4 * Margin, roomH = Sizes[paper][1] - 4 * Margin;
        // The column is fixed in paper millimetres, so a column taller than the paper never fits.
        if (columnHeight > Sizes[paper][1] - 2 * Margin || roomW <= 0) return double.MaxValue;
        return Math.Max(width / roomW, height / roomH);
    }

    /// <summary>Breaks a note into lines of the column's width, at spaces.</summary>
    static List<string> Wrap(string text)
    {
        var lines = new List<string>();
        string line = "";
        foreach (string word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > NoteChars) { lines.Add(line); line = "   "; }
            line += (line.Trim().Length > 0 ? " " : "") + word;
        }
        if (line.Trim().Length > 0) lines.Add(line);
        return lines;
    }

    static string Blank(string s) { return string.IsNullOrEmpty(s) ? "-" : s; }
    static string Num(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
}
