using System.Collections.Generic;
using Etabs.Sdk;

/// <summary>A ruled table of a drawing sheet: a heading row, then the rows.</summary>
public static class SheetTable
{
    /// <summary>
    /// Draws the table with its top left corner at (x, top), column widths in text heights h;
    /// a row that bad picks is written on the red layer FORG_CHECK_FAIL. Returns the table's bottom.
    /// </summary>
    public static double Draw(ICad cad, string[] heads, double[] widths, List<string[]> rows, double x, double top, double h,
        System.Func<string[], bool> bad = null)
    {
        double row = h * 2.2;
        double[] lefts = new double[heads.Length + 1];
        lefts[0] = x;
        for (int c = 0; c < heads.Length; c++) lefts[c + 1] = lefts[c] + widths[c] * h;
        double bottom = top - row * (rows.Count + 1);
        cad.Layer("FORG_TABLE", 8);
        for (int r = 0; r <= rows.Count + 1; r++) cad.Line(x, top - r * row, lefts[heads.Length], top - r * row);
        foreach (double l in lefts) cad.Line(l, top, l, bottom);
        cad.Layer("FORG_TEXT", 7);
        for (int c = 0; c < heads.Length; c++) cad.Text(heads[c], lefts[c] + h * 0.4, top - row + h * 0.6, h);
        for (int r = 0; r < rows.Count; r++)
        {
            bool red = bad != null && bad(rows[r]);
            cad.Layer(red ? "FORG_CHECK_FAIL" : "FORG_TEXT", red ? 1 : 7);
            for (int c = 0; c < heads.Length; c++)
                if (!string.IsNullOrEmpty(rows[r][c])) cad.Text(rows[r][c], lefts[c] + h * 0.4, top - (r + 2) * row + h * 0.6, h);
        }
        return bottom;
    }
}
