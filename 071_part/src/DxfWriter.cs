/*
 * Builds an ASCII DXF drawing in memory and writes it to a file. Each Add method appends
 * group-code/value pairs for LINE, POLYLINE, CIRCLE, ARC, SOLID or TEXT entities to one shared
 * buffer and widens a running bounding box of the points it draws. The dimension, leader, hatch,
 * table, grid-bubble and border helpers produce output only by calling those primitives, mostly on
 * fixed layer names. Save comes last: it wraps the buffered entities in a header section that
 * carries the tracked extents and a tables section that defines the linetypes, layers and text
 * style the entities refer to. The border and title block method reads the tracked extents, so it
 * belongs after all other geometry and before Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// Minimal, dependency-free ASCII DXF writer.
// Coordinates are plain model units (mm). No DXF scale factor is applied, so geometry
// stays literal and remains measurable.
// Units note: INSUNITS=4 declares millimetres.
public class DxfWriter
{
    /// <summary>
    /// Holds only the entity pairs. Save places them inside the ENTITIES section, so nothing in
    /// this buffer may open or close a section itself.
    /// </summary>
    private readonly StringBuilder _entities = new StringBuilder(64 * 1024);
    /// <summary>
    /// The extents start inverted so that the first tracked point sets both min and max. While
    /// _minX &gt; _maxX, nothing has been tracked yet, and Save and the border method both test for
    /// that.
    /// </summary>
    private double _minX = double.MaxValue, _minY = double.MaxValue, _maxX = double.MinValue, _maxY = double.MinValue;

    /// <summary>
    /// Formats with at most three decimals and a '.' separator in every culture, so 12.34567
    /// becomes "12.346" and 5.0 becomes "5". NaN and infinity are written as 0 so that a bad value
    /// cannot produce an unparsable line.
    /// </summary>
    private static string F(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Points with NaN or infinite coordinates are skipped here, even though the entity itself is
    /// still written with those coordinates turned into 0 by F.
    /// </summary>
    private void Track(double x, double y)
    {
        if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) return;
        if (x < _minX) _minX = x;
        if (x > _maxX) _maxX = x;
        if (y < _minY) _minY = y;
        if (y > _maxY) _maxY = y;
    }

    /// <summary>
    /// Every DXF value is two lines: the group code, then the value, each ended by CRLF. A null
    /// value becomes an empty line so the pairing stays intact.
    /// </summary>
    private void Pair(int code, string val)
    {
        _entities.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        _entities.Append(val ?? "").Append("\r\n");
    }

    private void Pair(int code, double val) { Pair(code, F(val)); }
    private void Pair(int code, int val) { Pair(code, val.ToString(CultureInfo.InvariantCulture)); }

    // Replace common math/unit symbols with DXF escape codes or ASCII equivalents so
    // TEXT values stay readable in DXF readers.
    public static string SanitizeDxfText(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        StringBuilder sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\r' || ch == '\n') { sb.Append(' '); continue; } // line breaks are illegal in a single text pair
            if (ch == '\u03A6' || ch == '\u00D8' || ch == '\u03C6') { sb.Append("%%c"); continue; } // diameter sign -> %%c
            if (ch == '\u00B0') { sb.Append("%%d"); continue; }                                      // degree -> %%d
            if (ch == '\u00B1') { sb.Append("%%p"); continue; }                                      // plus-minus -> %%p
            if (ch == '\u00D7') { sb.Append('x'); continue; }                                        // multiply -> x
            if (ch == '\u00B2') { sb.Append("2"); continue; }
            if (ch == '\u00B3') { sb.Append("3"); continue; }
            if (ch < 128) { sb.Append(ch); continue; }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Applies no validation, and both end points widen the extents. The linetype pair is written
    /// only when a name is given; otherwise the entity uses its layer's linetype.
    /// </summary>
    public void AddLine(string layer, double x1, double y1, double x2, double y2, string linetype = null)
    {
        Track(x1, y1); Track(x2, y2);
        Pair(0, "LINE");
        Pair(8, layer);
        if (!string.IsNullOrEmpty(linetype)) Pair(6, linetype);
        Pair(10, x1); Pair(20, y1); Pair(30, 0);
        Pair(11, x2); Pair(21, y2); Pair(31, 0);
    }

    public void AddPolyline(string layer, IList<double[]> pts, bool closed, double width = 0, string linetype = null)
    {
        // Null input or fewer than two points writes nothing at all. Each point array must hold at
        // least X and Y.
        if (pts == null || pts.Count < 2) return;
        Pair(0, "POLYLINE");
        Pair(8, layer);
        if (!string.IsNullOrEmpty(linetype)) Pair(6, linetype);
        // Group 66 set to 1 announces that VERTEX entities follow, and the SEQEND written after
        // the loop closes that sequence. The 0,0,0 location written next is the polyline header's
        // own point, not a vertex.
        Pair(66, 1);
        Pair(10, 0); Pair(20, 0); Pair(30, 0);
        Pair(70, closed ? 1 : 0);
        // Start and end width are set only when positive, which makes the outline a thick
        // polyline. Zero leaves the default thin line.
        if (width > 0) { Pair(40, width); Pair(41, width); }
        for (int i = 0; i < pts.Count; i++)
        {
            double px = pts[i][0], py = pts[i][1];
            Track(px, py);
            Pair(0, "VERTEX");
            Pair(8, layer);
            Pair(10, px); Pair(20, py); Pair(30, 0);
        }
        Pair(0, "SEQEND");
        Pair(8, layer);
    }

    public void AddRect(string layer, double x, double y, double w, double h, double lineWidth = 0, string linetype = null)
    {
        // With positive w and h, the corners run counter-clockwise from (x,y). The closed flag
        // draws the fourth edge, so the first corner is not repeated.
        List<double[]> p = new List<double[]>();
        p.Add(new double[] { x, y });
        p.Add(new double[] { x + w, y });
        p.Add(new double[] { x + w, y + h });
        p.Add(new double[] { x, y + h });
        AddPolyline(layer, p, true, lineWidth, linetype);
    }

    public void AddRectCentered(string layer, double cx, double cy, double w, double h, double lineWidth = 0, string linetype = null)
    {
        AddRect(layer, cx - w * 0.5, cy - h * 0.5, w, h, lineWidth, linetype);
    }

    public void AddCircle(string layer, double cx, double cy, double r, string linetype = null)
    {
        // A zero or negative radius writes nothing. The extents take the circle's full bounding
        // square.
        if (r <= 0) return;
        Track(cx - r, cy - r); Track(cx + r, cy + r);
        Pair(0, "CIRCLE");
        Pair(8, layer);
        if (!string.IsNullOrEmpty(linetype)) Pair(6, linetype);
        Pair(10, cx); Pair(20, cy); Pair(30, 0);
        Pair(40, r);
    }

    public void AddArc(string layer, double cx, double cy, double r, double startDeg, double endDeg)
    {
        // The extents cover the whole circle's square even when the arc spans only part of it. The
        // angles are written unchanged in degrees, so the arc runs counter-clockwise from startDeg
        // to endDeg.
        if (r <= 0) return;
        Track(cx - r, cy - r); Track(cx + r, cy + r);
        Pair(0, "ARC");
        Pair(8, layer);
        Pair(10, cx); Pair(20, cy); Pair(30, 0);
        Pair(40, r);
        Pair(50, startDeg);
        Pair(51, endDeg);
    }

    // Filled triangle via SOLID entity. Vertex 3 is repeated for triangular solid convention.
    public void AddSolidTriangle(string layer, double x1, double y1, double x2, double y2, double x3, double y3)
    {
        Track(x1, y1); Track(x2, y2); Track(x3, y3);
        Pair(0, "SOLID");
        Pair(8, layer);
        Pair(10, x1); Pair(20, y1); Pair(30, 0);
        Pair(11, x2); Pair(21, y2); Pair(31, 0);
        Pair(12, x3); Pair(22, y3); Pair(32, 0);
        Pair(13, x3); Pair(23, y3); Pair(33, 0);
    }

    public void AddSolidRect(string layer, double x, double y, double w, double h)
    {
        // The corners are given in zig-zag order (bottom-left, bottom-right, top-left, top-right),
        // because a SOLID fills its third and fourth points crosswise. Listing them around the
        // perimeter would produce a bow-tie instead of a filled rectangle.
        Track(x, y); Track(x + w, y + h);
        Pair(0, "SOLID");
        Pair(8, layer);
        Pair(10, x); Pair(20, y); Pair(30, 0);
        Pair(11, x + w); Pair(21, y); Pair(31, 0);
        Pair(12, x); Pair(22, y + h); Pair(32, 0);
        Pair(13, x + w); Pair(23, y + h); Pair(33, 0);
    }

    public void AddHatchRect(string layer, double x, double y, double w, double h, double spacing)
    {
        // Lines rise to the right. Example: x=0, y=0, w=10, h=4, spacing=5 gives offsets -4, 1 and
        // 6. The first clips to the single point (0,4), the second gives (1,0)-(5,4), and the
        // third gives (6,0)-(10,4).
        if (w <= 0 || h <= 0 || spacing <= 0) return;
        double x2 = x + w, y2 = y + h;
        // 45-degree parallel lines clipped to the rectangle.
        for (double off = -h; off < w; off += spacing)
        {
            double ax = x + off, ay = y;
            double bx = ax + h, by = y2;
            // A start left of the rectangle is slid up the 45-degree line to the left edge. An end
            // past the right edge is slid down to the right edge.
            if (ax < x) { ay += (x - ax); ax = x; }
            if (bx > x2) { by -= (bx - x2); bx = x2; }
            if (ax <= x2 && bx >= x && ay <= y2 && by >= y) AddLine(layer, ax, ay, bx, by);
        }
    }

    // halign: 0 left,1 center,2 right. valign: 0 baseline,1 bottom,2 middle,3 top.
    public void AddText(string layer, double x, double y, double height, string text, int hAlign = 0, int vAlign = 0, double rotationDeg = 0)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A zero or negative height falls back to 100 model units. Only the insertion point is
        // tracked, so the text's own width is not included in the extents.
        if (height <= 0) height = 100;
        string body = SanitizeDxfText(text);
        Track(x, y);
        Pair(0, "TEXT");
        Pair(8, layer);
        Pair(7, "STANDARD"); // Text style (STANDARD table entry is always written below).
        Pair(10, x); Pair(20, y); Pair(30, 0);
        Pair(40, height);
        Pair(1, body);
        // Rotation is written only when it is beyond 0.0001 degrees from zero.
        if (Math.Abs(rotationDeg) > 0.0001) Pair(50, rotationDeg);
        // With non-default alignment, DXF positions text by the second alignment point (11/21), so
        // that point is set equal to the insertion point. Left/baseline text omits these codes and
        // uses 10/20.
        if (hAlign != 0 || vAlign != 0)
        {
            Pair(72, hAlign);
            Pair(73, vAlign);
            Pair(11, x); Pair(21, y); Pair(31, 0);
        }
    }

    // Linear dimension drawn as explicit line geometry with a numeric text label (mm, rounded to whole units).
    // Orientation-agnostic: (x1,y1)-(x2,y2) is the real distance being measured.
    // offset: signed perpendicular distance from that real distance to the dimension line (mm).
    // The dimension text is placed above the dimension line using the actual direction normal.
    public void AddDimLinear(double x1, double y1, double x2, double y2, double offset, double textHeight, string overrideText = null)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Measured points closer than 0.001 produce no dimension at all.
        if (len < 0.001) return;
        double nx = dx / len, ny = dy / len;   // direction along the measured distance
        double px = -ny, py = nx;              // normal
        double dlx1 = x1 + px * offset, dly1 = y1 + py * offset;
        double dlx2 = x2 + px * offset, dly2 = y2 + py * offset;
        double extGap = textHeight * 0.45;
        double extSign = (offset >= 0) ? 1.0 : -1.0;
        // Both extension lines start half a gap off the measured point and run one gap past the
        // dimension line, on whichever side offset points to. Example: (0,0)-(1000,0), offset 500,
        // text height 100 gives gap 45, extension line (0,22.5)-(0,545), and dimension line
        // (-22.5,500)-(1022.5,500).
        AddLine("S-DIM", x1 + px * (extSign * extGap * 0.5), y1 + py * (extSign * extGap * 0.5), dlx1 + px * (extSign * extGap), dly1 + py * (extSign * extGap));
        AddLine("S-DIM", x2 + px * (extSign * extGap * 0.5), y2 + py * (extSign * extGap * 0.5), dlx2 + px * (extSign * extGap), dly2 + py * (extSign * extGap));
        AddLine("S-DIM", dlx1 - nx * extGap * 0.5, dly1 - ny * extGap * 0.5, dlx2 + nx * extGap * 0.5, dly2 + ny * extGap * 0.5);
        double tickHalf = textHeight * 0.35;
        // Tick marks are 45-degree slashes, positioned along the real measured axis direction (nx,ny).
        double tickX = (nx + px) * 0.7071 * tickHalf, tickY = (ny + py) * 0.7071 * tickHalf;
        AddLine("S-DIM", dlx1 - tickX, dly1 - tickY, dlx1 + tickX, dly1 + tickY);
        AddLine("S-DIM", dlx2 - tickX, dly2 - tickY, dlx2 + tickX, dly2 + tickY);
        double textAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        // Folding the angle into (-90, 90] keeps the label from reading upside down. For example,
        // measuring right to left gives atan2 = 180, which becomes 0.
        if (textAngle > 90) textAngle -= 180;
        else if (textAngle <= -90) textAngle += 180;
        // The label sits 0.65 text heights along the normal, which comes from the measuring
        // direction, so swapping the two points moves the label to the other side. In the example
        // it lands at (500,565).
        double mx = 0.5 * (dlx1 + dlx2) + px * (textHeight * 0.65);
        double my = 0.5 * (dly1 + dly2) + py * (textHeight * 0.65);
        // The rounded length uses Math.Round's default midpoint rule, so 2.5 becomes 2 and 3.5
        // becomes 4. Override text replaces the number entirely.
        string label = (!string.IsNullOrEmpty(overrideText)) ? overrideText : Math.Round(len).ToString("0", CultureInfo.InvariantCulture);
        AddText("S-DIM", mx, my, textHeight, label, 1, 2, textAngle);
    }

    // Leader: from target point, a knee, then a horizontal segment to end, with text at the end.
    public void AddLeader(double targetX, double targetY, double kneeX, double kneeY, double endX, string text, double textHeight)
    {
        AddLine("S-DIM", targetX, targetY, kneeX, kneeY);
        AddLine("S-DIM", kneeX, kneeY, endX, kneeY);
        // small filled arrowhead toward the target
        double dx = kneeX - targetX, dy = kneeY - targetY;
        double d = Math.Sqrt(dx * dx + dy * dy);
        // The arrowhead's apex is at the target and its base lies toward the knee. With text
        // height 100 it is 70 long and 50 wide. If target and knee coincide, only the lines and
        // text are drawn.
        if (d > 0.001)
        {
            double ux = dx / d, uy = dy / d;
            double nx = -uy, ny = ux;
            double hh = textHeight * 0.7, hw = textHeight * 0.25;
            AddSolidTriangle("S-DIM",
                targetX, targetY,
                targetX + ux * hh + nx * hw, targetY + uy * hh + ny * hw,
                targetX + ux * hh - nx * hw, targetY + uy * hh - ny * hw);
        }
        // Text is left-aligned just past the end when the tail runs rightward, and right-aligned
        // just before it when the tail runs leftward. In both cases it is vertically centred on
        // the knee's Y.
        int align = (endX >= kneeX) ? 0 : 2;
        double tx = (endX >= kneeX) ? endX + textHeight * 0.3 : endX - textHeight * 0.3;
        AddText("S-TEXT", tx, kneeY, textHeight, text, align, 2, 0);
    }

    // Grid bubble: circle with centered text.
    public void AddGridBubble(double cx, double cy, double radius, string label)
    {
        AddCircle("S-GRID-BUB", cx, cy, radius);
        // With a zero or negative radius, the circle is skipped, and the resulting non-positive
        // height makes AddText fall back to 100.
        AddText("S-GRID-BUB", cx, cy, radius * 0.95, label, 1, 2, 0);
    }

    // Left-top origin table: header row then data rows. Returns nothing; geometry only.
    public void AddTable(double xLeft, double yTop, double[] colWidths, string[] headers, List<string[]> rows, double textHeight, double rowHeight, string title)
    {
        // colWidths, headers and rows are dereferenced without null checks. The table grows
        // downward from yTop: an optional title band of 1.35 row heights, a header band of 1.15
        // row heights, then one row height per data row.
        double totalW = 0;
        for (int i = 0; i < colWidths.Length; i++) totalW += colWidths[i];
        double y = yTop;
        if (!string.IsNullOrEmpty(title))
        {
            double titleH = rowHeight * 1.35;
            AddRect("S-TABLE", xLeft, y - titleH, totalW, titleH);
            AddText("S-TITLE", xLeft + totalW * 0.5, y - titleH * 0.5, textHeight * 1.15, title, 1, 2, 0);
            y -= titleH;
        }
        double hdrH = rowHeight * 1.15;
        AddRect("S-TABLE", xLeft, y - hdrH, totalW, hdrH);
        double cx = xLeft;
        for (int c = 0; c < colWidths.Length; c++)
        {
            if (c > 0) AddLine("S-TABLE", cx, y, cx, y - hdrH);
            // Missing headers and null or short rows or cells become empty strings. AddText then
            // writes nothing for them, but the cell borders are still drawn.
            string h = (c < headers.Length) ? headers[c] : "";
            AddText("S-TITLE", cx + colWidths[c] * 0.5, y - hdrH * 0.5, textHeight * 0.95, h, 1, 2, 0);
            cx += colWidths[c];
        }
        y -= hdrH;
        for (int r = 0; r < rows.Count; r++)
        {
            string[] row = rows[r];
            // Each row is its own closed rectangle, so edges shared with the band above are drawn
            // twice. Column dividers skip the first column because the rectangle already gives the
            // left edge.
            AddRect("S-TABLE", xLeft, y - rowHeight, totalW, rowHeight);
            cx = xLeft;
            for (int c = 0; c < colWidths.Length; c++)
            {
                if (c > 0) AddLine("S-TABLE", cx, y, cx, y - rowHeight);
                string v = (row != null && c < row.Length && row[c] != null) ? row[c] : "";
                AddText("S-TEXT", cx + colWidths[c] * 0.5, y - rowHeight * 0.5, textHeight * 0.88, v, 1, 2, 0);
                cx += colWidths[c];
            }
            y -= rowHeight;
        }
    }

    // Double border around the drawn extents plus a title block in the bottom-right corner.
    // Coordinates: drawing model space (mm).
    public void AddSheetBorderAndTitleBlock(string sheetCode, string sheetTitle, string projectTitle, string scaleText, double padding)
    {
        // If nothing has been drawn yet, a fixed frame is substituted so the border still has a
        // size. The extents are read at this moment; the border rectangles then widen them through
        // Track, which puts the frame in Save's header extents.
        if (_minX > _maxX) { _minX = 0; _maxX = 20000; _minY = 0; _maxY = 14000; }
        // The bottom margin is 1.4 times the padding, which leaves extra room where the title
        // block sits. Example: extents 0..10000 by 0..5000 with padding 500 give a frame from
        // (-500,-700) to (10500,5500), that is 11000 by 6200.
        double left = _minX - padding, bottom = _minY - padding * 1.4;
        double right = _maxX + padding, top = _maxY + padding;
        double frameW = right - left, frameH = top - bottom;
        // The gap is the larger of 1.2% of the smaller frame side and 0.15 of the padding. In the
        // example that is max(74.4, 75) = 75.
        double gap = Math.Max(Math.Min(frameW, frameH) * 0.012, padding * 0.15);

        AddRect("S-BORDER", left - gap, bottom - gap, frameW + 2 * gap, frameH + 2 * gap);
        // The inner frame is a polyline 0.15 gaps wide, which draws it heavier than the thin outer
        // frame.
        AddRect("S-BORDER", left, bottom, frameW, frameH, gap * 0.15);

        // --- TITLE BLOCK ---
        double tbW = Math.Min(frameW * 0.36, Math.Max(frameW * 0.24, padding * 4.5));
        double tbH = tbW * 0.24;
        double tbx = right - tbW, tby = bottom;
        AddRect("S-BORDER", tbx, tby, tbW, tbH);
        // Horizontal rules at 32% and 68% of the height make three rows. The vertical split at 72%
        // of the width runs through all rows, while the divider at 36% cuts only the bottom row.
        double row1 = tbH * 0.32, row2 = tbH * 0.68;
        AddLine("S-BORDER", tbx, tby + row1, tbx + tbW, tby + row1);
        AddLine("S-BORDER", tbx, tby + row2, tbx + tbW, tby + row2);
        double splitX = tbx + tbW * 0.72;
        AddLine("S-BORDER", splitX, tby, splitX, tby + tbH);
        double scaleX = tbx + tbW * 0.36;
        AddLine("S-BORDER", scaleX, tby, scaleX, tby + row1);

        // All title block text heights are fractions of the block height, so the text scales with
        // the frame.
        double titleH = tbH * 0.13, projectH = tbH * 0.1, smallH = tbH * 0.085;
        double rightMidX = splitX + (tbx + tbW - splitX) * 0.5;
        double topRowY = tby + row2 + (tbH - row2) * 0.5;
        double midRowY = tby + row1 + (row2 - row1) * 0.5;
        double lowRowY = tby + row1 * 0.5;

        // Top row: project and maker
        AddText("S-TITLE", tbx + tbW * 0.02, topRowY, projectH, "PROJECT: " + (string.IsNullOrEmpty(projectTitle) ? "STEEL STRUCTURE" : projectTitle), 0, 2, 0);
        AddText("S-TITLE", rightMidX, topRowY, projectH, "ELDAFEN", 1, 2, 0);

        // Middle row: sheet title and sheet number
        AddText("S-TITLE", tbx + tbW * 0.02, midRowY, titleH, sheetTitle, 0, 2, 0);
        AddText("S-TITLE", rightMidX, midRowY, titleH * 1.15, sheetCode, 1, 2, 0);

        // Bottom row: code, scale and date
        AddText("S-TEXT", tbx + tbW * 0.02, lowRowY, smallH, "CODE: MABHAS 10 / STD 2800", 0, 2, 0);
        AddText("S-TEXT", scaleX + tbW * 0.02, lowRowY, smallH, "SCALE: " + scaleText, 0, 2, 0);
        // The date is taken from the local clock when this method runs, not when Save runs.
        AddText("S-TEXT", rightMidX, lowRowY, smallH, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 1, 2, 0);
    }

    /// <summary>
    /// Save does not clear the entity buffer or the extents, so calling it again rewrites the same
    /// content plus anything added since. An existing file is overwritten.
    /// </summary>
    public void Save(string filePath)
    {
        StringBuilder sb = new StringBuilder(_entities.Length + 8192);
        sb.Append("0\r\nSECTION\r\n2\r\nHEADER\r\n");
        sb.Append("9\r\n$ACADVER\r\n1\r\nAC1009\r\n");
        sb.Append("9\r\n$INSUNITS\r\n70\r\n4\r\n");
        sb.Append("9\r\n$LTSCALE\r\n40\r\n50.0\r\n");
        // Header extents are written only once at least one valid point has been tracked.
        if (_minX <= _maxX)
        {
            sb.Append("9\r\n$EXTMIN\r\n10\r\n"); sb.Append(F(_minX)); sb.Append("\r\n20\r\n"); sb.Append(F(_minY)); sb.Append("\r\n30\r\n0.0\r\n");
            sb.Append("9\r\n$EXTMAX\r\n10\r\n"); sb.Append(F(_maxX)); sb.Append("\r\n20\r\n"); sb.Append(F(_maxY)); sb.Append("\r\n30\r\n0.0\r\n");
        }
        sb.Append("0\r\nENDSEC\r\n");

        sb.Append("0\r\nSECTION\r\n2\r\nTABLES\r\n");
        // LTYPE
        sb.Append("0\r\nTABLE\r\n2\r\nLTYPE\r\n70\r\n4\r\n");
        AppendLType(sb, "CONTINUOUS", "Solid line", new double[0]);
        AppendLType(sb, "DASHED", "Dashed __ __ __", new double[] { 12.0, -6.0 });
        AppendLType(sb, "CENTER", "Center ____ _ ____ _", new double[] { 30.0, -6.0, 6.0, -6.0 });
        AppendLType(sb, "HIDDEN", "Hidden _ _ _ _", new double[] { 6.0, -4.0 });
        sb.Append("0\r\nENDTAB\r\n");

        // LAYER (ACI colors: 1=red 2=yellow 3=green 4=cyan 5=blue 6=magenta 7=white 8=gray)
        string[][] layers = new string[][] {
            new string[]{"0","7","CONTINUOUS"}, new string[]{"S-GRID","8","CENTER"}, new string[]{"S-GRID-BUB","1","CONTINUOUS"},
            new string[]{"S-COL","2","CONTINUOUS"}, new string[]{"S-COL-TAG","7","CONTINUOUS"}, new string[]{"S-BASEPLATE","3","CONTINUOUS"},
            new string[]{"S-ANCHOR","1","CONTINUOUS"}, new string[]{"S-BEAM-MAIN","4","CONTINUOUS"}, new string[]{"S-BEAM-SEC","6","DASHED"},
            new string[]{"S-BRACE","1","CONTINUOUS"}, new string[]{"S-CONN-SYM","3","CONTINUOUS"},
            new string[]{"S-DECK","8","CONTINUOUS"}, new string[]{"S-SLAB","8","DASHED"}, new string[]{"S-DETAIL","7","CONTINUOUS"}, new string[]{"S-PLATE","3","CONTINUOUS"}, new string[]{"S-WELD","1","CONTINUOUS"},
            new string[]{"S-BOLT","5","CONTINUOUS"}, new string[]{"S-DIM","3","CONTINUOUS"}, new string[]{"S-TEXT","7","CONTINUOUS"},
            new string[]{"S-HATCH","8","CONTINUOUS"}, new string[]{"S-TITLE","7","CONTINUOUS"}, new string[]{"S-BORDER","2","CONTINUOUS"},
            new string[]{"S-TABLE","7","CONTINUOUS"}
        };
        // The layer count comes from the array. Each row is name, colour number and linetype, and
        // every linetype named there must be one defined in the LTYPE table above.
        sb.Append("0\r\nTABLE\r\n2\r\nLAYER\r\n70\r\n").Append(layers.Length).Append("\r\n");
        for (int i = 0; i < layers.Length; i++)
        {
            sb.Append("0\r\nLAYER\r\n2\r\n"); sb.Append(layers[i][0]);
            sb.Append("\r\n70\r\n0\r\n62\r\n"); sb.Append(layers[i][1]);
            sb.Append("\r\n6\r\n"); sb.Append(layers[i][2]); sb.Append("\r\n");
        }
        sb.Append("0\r\nENDTAB\r\n");

        // STYLE
        sb.Append("0\r\nTABLE\r\n2\r\nSTYLE\r\n70\r\n1\r\n");
        // This defines the STANDARD style that every TEXT entity references through group 7.
        sb.Append("0\r\nSTYLE\r\n2\r\nSTANDARD\r\n70\r\n0\r\n40\r\n0.0\r\n41\r\n0.85\r\n50\r\n0.0\r\n71\r\n0\r\n42\r\n200.0\r\n3\r\nromans.shx\r\n4\r\n\r\n");
        sb.Append("0\r\nENDTAB\r\n");
        sb.Append("0\r\nENDSEC\r\n");

        sb.Append("0\r\nSECTION\r\n2\r\nENTITIES\r\n");
        sb.Append(_entities.ToString());
        sb.Append("0\r\nENDSEC\r\n");
        sb.Append("0\r\nEOF\r\n");

        string dir = Path.GetDirectoryName(filePath);
        // The target directory is created when missing. The text is written as UTF-8 without a
        // byte-order mark, so characters that SanitizeDxfText leaves unmapped reach the file as
        // UTF-8.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
    }

    private static void AppendLType(StringBuilder sb, string name, string desc, double[] pattern)
    {
        // The pattern length is the sum of absolute element lengths: positive values are dashes
        // and negative values are gaps. CENTER gives 30+6+6+6 = 48, and the empty CONTINUOUS
        // pattern gives length 0 with zero elements.
        double len = 0;
        for (int i = 0; i < pattern.Length; i++) len += Math.Abs(pattern[i]);
        sb.Append("0\r\nLTYPE\r\n2\r\n"); sb.Append(name);
        sb.Append("\r\n70\r\n0\r\n3\r\n").Append(desc);
        sb.Append("\r\n72\r\n"); sb.Append(65);
        sb.Append("\r\n73\r\n").Append(pattern.Length);
        sb.Append("\r\n40\r\n").Append(F(len)).Append("\r\n");
        for (int i = 0; i < pattern.Length; i++)
        {
            sb.Append("49\r\n").Append(F(pattern[i])).Append("\r\n");
        }
    }
}
