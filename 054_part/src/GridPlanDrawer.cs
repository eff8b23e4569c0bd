/*
 * Reads plan grid lines from the model's tables and draws them as a grid plan with labelled bulbs
 * and dimension chains. GridData.Read finds the grid table and its columns by trying lists of
 * known names, and keeps only X and Y lines as GridLine records. GridPlanDrawer.Draw sorts those
 * lines into vertical and horizontal sets and places the plan so its lines end at a given top y.
 * It then draws the lines, bulbs, spacing chains and a title, and returns the y below everything
 * drawn. PlanExtent carries the size of the framing sheet rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// اندازهٔ برگه‌های کشیده‌شده
/// </summary>
public class PlanExtent {
    /// <summary>طبقات پرتیری که در برگه‌های مشترک جای گرفتند.</summary>
    public int Drawn { get; set; }
    /// <summary>پهنای کل ردیف‌های برگه.</summary>
    public double Width { get; set; }
    /// <summary>
    /// Lowest y reached by the sheet rows.
    /// </summary>
    public double Bottom { get; set; }
}
/// <summary>
/// یک محورِ پلان — مختصات آن در دستگاه کل ساختمان، نه بُریدهٔ محوربندی.
/// </summary>
public class GridLine {
    public string Id { get; set; }
    /// <summary>اگر true باشد، مختصات محور در راستای X است و خط آن در نقشه قائم کشیده می‌شود.</summary>
    public bool AlongX { get; set; }
    /// <summary>
    /// Coordinate of the line on the axis named by AlongX; Read stores 0 when the value cannot be
    /// read as a number.
    /// </summary>
    public double Ordinate { get; set; }
}

/// <summary>
/// خواندن موقعیت محورها از مدل
/// </summary>
public static class GridData {
    /// <summary>
    /// Each list is tried in order and the first name found wins.
    /// </summary>
    private static readonly string[] TableCandidates = { "Grid Definitions - Grid Lines", "Grid Lines" };
    private static readonly string[] IdColumns = { "GridID", "Grid ID", "ID", "Name" };
    private static readonly string[] TypeColumns = { "Grid Line Type", "LineType", "Line Type", "AxisDir", "Axis" };
    private static readonly string[] OrdinateColumns = { "Ordinate", "XRYZOrd", "Coordinate", "X Ord", "Ordinate1" };
    public static List<GridLine> Read(ControlContext ctx) {
        List<GridLine> lines = new List<GridLine>();
        // A missing table, a read failure, an empty table or unrecognised columns each log the
        // reason and return an empty list.
        string name = PickTable(ctx);
        if (name == null) { ctx.Log("جدول محورها در این مدل نبود — پلان بدون محور کشیده می\u200Cشود."); return lines; }
        Table table;
        try { table = ctx.Etabs.GetTable(name); }
        catch (Exception error) { ctx.Log("جدول محورها خوانده نشد (" + name + "): " + error.Message); return lines; }
        if (table == null || table.RowCount == 0) { ctx.Log("جدول محورها خالی بود."); return lines; }
        // The Id column is optional; without it every line gets an empty Id and no bulb text.
        string idCol = FirstPresent(table, IdColumns), typeCol = FirstPresent(table, TypeColumns), ordCol = FirstPresent(table, OrdinateColumns);
        if (typeCol == null || ordCol == null) { ctx.Log("ستون\u200Cهای جدول محورها شناسایی نشد. ستون\u200Cهای موجود: " + string.Join("، ", table.Columns.ToArray())); return lines; }
        for (int row = 0; row < table.RowCount; row++) {
            string type = table.Get(row, typeCol).Trim();
            // Blank types are skipped, and only the type's first letter is checked,
            // case-insensitively.
            if (type.Length == 0) continue;
            char first = char.ToUpperInvariant(type[0]);
            if (first != 'X' && first != 'Y') continue;   // محورِ دایره‌ای یا عمودی نشان داده نمی‌شود
            lines.Add(new GridLine {
                Id = idCol == null ? "" : table.Get(row, idCol).Trim(),
                AlongX = first == 'X',   // X Grid Line در نقشه قائم است
                Ordinate = table.GetNumber(row, ordCol, 0)
            });
        }
        ctx.Log("محورهای خوانده\u200Cشده: " + lines.Count);
        return lines;
    }
    private static string PickTable(ControlContext ctx) {
        System.Collections.Generic.IList<string> names;
        try { names = ctx.Etabs.GetTableNames(); }
        catch (Exception error) { ctx.Log("فهرست جدول\u200Cهای مدل خوانده نشد: " + error.Message); return null; }
        if (names == null) return null;
        // Candidates are tried in their own order, not the model's, and the model's spelling of
        // the match is returned.
        foreach (string candidate in TableCandidates)
            foreach (string name in names)
                if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase)) return name;
        return null;
    }
    private static string FirstPresent(Table table, string[] candidates) {
        foreach (string candidate in candidates)
            if (table.Has(candidate)) return candidate;
        return null;
    }
}

/// <summary>
/// نقشه محورها
/// </summary>
public static class GridPlanDrawer {
    private const double BulbRadiusRatio = 1.6;
    private const double OverhangRatio = 8.0;
    private const double DimOffsetRatio = 4.0;
    private const double TickRatio = 0.7;
    public static double Draw(ControlContext ctx, IList<GridLine> grid, double x, double topY, double scale, double textHeightPaperMm) {
        if (grid == null || grid.Count == 0) return topY;
        ICad cad = ctx.Cad;
        // Text height in drawing units is the paper height times the scale; a non-positive result
        // falls back to the scale itself.
        double h = textHeightPaperMm * scale;
        if (h <= 0) h = scale;

        // AlongX lines are drawn vertical; sorting puts the outermost ordinates at the ends of
        // each list.
        List<GridLine> vert = grid.Where(g => g.AlongX).OrderBy(g => g.Ordinate).ToList();
        List<GridLine> horz = grid.Where(g => !g.AlongX).OrderBy(g => g.Ordinate).ToList();
        if (vert.Count == 0 && horz.Count == 0) return topY;

        double vMin = vert.Count > 0 ? vert.First().Ordinate : 0, vMax = vert.Count > 0 ? vert.Last().Ordinate : 0;
        double hMin = horz.Count > 0 ? horz.First().Ordinate : 0, hMax = horz.Count > 0 ? horz.Last().Ordinate : 0;
        // A direction with no lines borrows the other's range so the plan still has extents. If
        // both ranges are zero, for example with a single line, nothing is drawn and topY is
        // returned.
        if (vert.Count == 0) { vMin = hMin; vMax = hMax; }
        if (horz.Count == 0) { hMin = vMin; hMax = vMax; }
        double width = vMax - vMin, height = hMax - hMin;
        if (width <= 0 && height <= 0) return topY;

        double overhang = h * OverhangRatio;
        // Example with h = 250: the overhang is 2000, so the leftmost vertical line lands at x +
        // 3000. The left bulbs are centred 2400 left of it and, with radius 400, reach x + 200.
        double dx = x + overhang + h * DimOffsetRatio - vMin;   // جابه‌جایی مختصات سازه به مختصات نقشه در راستای X
        // Vertical lines end exactly at topY, so their bulbs are drawn above topY.
        double dy = topY - overhang - hMax;                     // بالاترین محور افقی زیر topY قرار می‌گیرد
        double left = vMin + dx, right = vMax + dx;
        double bottom = hMin + dy, top = hMax + dy;
        double bulbRadius = h * BulbRadiusRatio;

        foreach (GridLine g in vert) {
            double xx = g.Ordinate + dx;
            cad.Layer("FORG_GRID", 8);
            cad.Line(xx, bottom - overhang, xx, top + overhang);
            Bulb(cad, g.Id, xx, top + overhang + bulbRadius, bulbRadius, h);
        }
        foreach (GridLine g in horz) {
            double yy = g.Ordinate + dy;
            cad.Layer("FORG_GRID", 8);
            cad.Line(left - overhang, yy, right + overhang, yy);
            Bulb(cad, g.Id, left - overhang - bulbRadius, yy, bulbRadius, h);
        }

        // Vertical-line spacings run below the plan and horizontal ones to its right, each 4 text
        // heights beyond the line overhang.
        double chainY = bottom - overhang - h * DimOffsetRatio;   // زنجیرهٔ اندازه‌های محورهای قائم در زیر پلان
        DrawChain(cad, vert.Select(g => g.Ordinate + dx).ToList(), chainY, h, true);
        double chainX = right + overhang + h * DimOffsetRatio;    // زنجیرهٔ اندازه‌های محورهای افقی در راست پلان
        DrawChain(cad, horz.Select(g => g.Ordinate + dy).ToList(), chainX, h, false);

        cad.Layer("FORG_TEXT", 7);
        // The title clears the total chain, which sits 3 text heights beyond the spacing chain.
        double titleY = chainY - h * 3.0 - h * DimOffsetRatio;
        cad.Text("GRID PLAN   Scale 1:" + (int)scale, left, titleY, h * BulbRadiusRatio);
        titleY -= h * 2.2;
        cad.Text("GRID SPACINGS IN MILLIMETRES, CENTRE TO CENTRE", left, titleY, h * 0.9);
        // Returns a y 2 text heights below the note, where the next drawing can start.
        return titleY - h * 2.0;
    }
    private static void Bulb(ICad cad, string id, double cx, double cy, double radius, double h) {
        cad.Layer("FORG_GRID_BULB", 1);
        cad.Circle(cx, cy, radius);
        // The circle is drawn even for a blank id.
        if (string.IsNullOrWhiteSpace(id)) return;
        // The text is roughly centred using 0.31 text heights per character.
        cad.Text(id, cx - id.Length * h * 0.31, cy - h * 0.5, h);
    }
    /// <summary>
    /// زنجیرهٔ اندازه‌گذاری یک ردیف از محورها: فاصلهٔ محورهای پیاپی و اندازهٔ کل.
    /// </summary>
    private static void DrawChain(ICad cad, IList<double> ordinates, double at, double h, bool horizontal) {
        // Fewer than two ordinates leave nothing to dimension.
        if (ordinates == null || ordinates.Count < 2) return;
        double tick = h * TickRatio;
        cad.Layer("FORG_DIM", 1);
        for (int i = 0; i < ordinates.Count - 1; i++) {
            double a = ordinates[i], b = ordinates[i + 1], span = b - a;
            // Equal ordinates are skipped so no zero-length dimension is drawn.
            if (span <= 0) continue;
            if (horizontal) {
                cad.Line(a, at, b, at);
                // Ticks are 45° strokes through each end, reaching 0.7 text heights along each
                // axis.
                cad.Line(a - tick, at - tick, a + tick, at + tick);
                cad.Line(b - tick, at - tick, b + tick, at + tick);
                // Spacings are rounded to whole units. Example: ordinates 0, 4000 and 9500 give
                // 4000 and 5500, with a total of 9500.
                string text = ((int)Math.Round(span)).ToString();
                cad.Text(text, (a + b) / 2 - text.Length * h * 0.31, at + h * 0.4, h * 0.9);
            } else {
                cad.Line(at, a, at, b);
                cad.Line(at - tick, a - tick, at + tick, a + tick);
                cad.Line(at - tick, b - tick, at + tick, b + tick);
                string text = ((int)Math.Round(span)).ToString();
                cad.Text(text, at + h * 0.5, (a + b) / 2 - h * 0.45, h * 0.9);
            }
        }
        // مجموع جهت را در ردیفی دورتر می‌کشد.
        double first = ordinates.First(), last = ordinates.Last();
        string total = ((int)Math.Round(last - first)).ToString();
        double offset = h * 3.0;
        // The total goes 3 text heights below a horizontal chain or to the right of a vertical
        // one.
        if (horizontal) {
            cad.Line(first, at - offset, last, at - offset);
            cad.Line(first - tick, at - offset - tick, first + tick, at - offset + tick);
            cad.Line(last - tick, at - offset - tick, last + tick, at - offset + tick);
            cad.Text(total, (first + last) / 2 - total.Length * h * 0.31, at - offset + h * 0.4, h * 0.9);
        } else {
            cad.Line(at + offset, first, at + offset, last);
            cad.Line(at + offset - tick, first - tick, at + offset + tick, first + tick);
            cad.Line(at + offset - tick, last - tick, at + offset + tick, last + tick);
            cad.Text(total, at + offset + h * 0.5, (first + last) / 2 - h * 0.45, h * 0.9);
        }
    }
}
