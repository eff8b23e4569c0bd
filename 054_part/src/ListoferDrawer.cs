using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Draws the bar schedule (listofer) as a table: one row per bar mark, then the weight of
/// each diameter and the total.
/// </summary>
public static class ListoferDrawer
{
    static readonly string[] Heads = { "MARK", "POS", "STORY", "MEMBER", "SHAPE", "%%c", "L (cm)", "NO.", "TOTAL (m)", "WEIGHT (kg)", "NOTE" };
    // Column widths in text heights.
    static readonly double[] Widths = { 5, 5, 8, 14, 10, 4, 7, 5, 9, 10, 60 };
    const double RowHeight = 2.2;   // text heights

    /// <summary>
    /// Draws the table with its top left corner at (x, top); the text is textHeightPaperMm on
    /// paper at 1:scale. Returns the bottom of the table.
    /// </summary>
    public static double Draw(ControlContext ctx, BarSchedule schedule, double x, double top, double scale, double textHeightPaperMm)
    {
        ICad cad = ctx.Cad;
        double h = textHeightPaperMm * scale, row = h * RowHeight;

        cad.Layer("FORG_TEXT", 7);
        cad.Text(TitleBlock.Brand.ToUpperInvariant() + " >> " + schedule.Title + " (LISTOFER)", x, top + h, h * 1.6);

        var rows = schedule.Rows().Select(r => new[]
        {
            r.Mark.ToString(CultureInfo.InvariantCulture), r.Position, r.Story, r.Member, r.ShapeLabel,
            N(r.Diameter, "0"), N(r.Length / 10.0, "0"), r.Count.ToString(CultureInfo.InvariantCulture),
            N(r.TotalLength, "0.0"), N(r.TotalWeight, "0.0"), r.Note
        }).ToList();
        double y = SheetTable.Draw(cad, Heads, Widths, rows, x, top, h);

        // Weight of each diameter, then the total.
        double total = schedule.TotalWeight;
        var sums = schedule.WeightByDiameter().Select(kv => new[] { "%%c" + N(kv.Key, "0"), N(kv.Value, "0.0") }).ToList();
        sums.Add(new[] { "TOTAL", N(total, "0.0") });
        y = SheetTable.Draw(cad, new[] { "DIAMETER", "WEIGHT (kg)" }, new[] { 9.0, 10 }, sums, x, y - row, h);

        cad.Layer("FORG_TEXT", 7);
        y -= row;
        cad.Text(BarSchedule.LengthConvention, x, y, h * 0.85);
        foreach (string note in schedule.Unknowns) { y -= row * 0.7; cad.Text(note, x, y, h * 0.85); }
        
        return y - row;
    }

    static string N(double v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }
}
