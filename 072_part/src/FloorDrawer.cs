/*
 * Lays out one story as three equal sheets in a row: formwork, rebar, and schedules. The sheet
 * width and row height come from the plan extent returned by Bounds. Each plan sheet gets its own
 * offset (dx, dy) that places the extent's low corner inside the margin above the stamp band. Both
 * plan sheets share Background; the formwork sheet adds moulds and joist lines, the rebar sheet
 * adds bar notes, and both get solid slab labels. The third sheet is only text rows. RowHeight
 * lets the caller stack stories by yOffset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Draws the sheets of one story side by side in a row at 1:100 (drawing units mm): the
/// formwork plan (moulds, closures, joists, solid slabs, openings, ramps), the rebar plan
/// (waffle bars, joist types, solid slab meshes) and the schedules with the code checks.
/// </summary>
public static class FloorDrawer
{
    /// <summary>
    /// All values are in mm: Pad is the margin around the plan, StampH is the band kept for the
    /// sheet stamp at the bottom, Gap is the space between sheets, and Th is the text height.
    /// </summary>
    const double Pad = 2000, StampH = 5000, Gap = 2000, Th = 250;

    /// <summary>Plan extent: x0, y0, x1, y1.</summary>
    static double[] Bounds(WaffleModel m)
    {
        var xs = new List<double>(); var ys = new List<double>();
        foreach (WPanel p in m.Panels) foreach (double[] q in p.Poly) { xs.Add(q[0]); ys.Add(q[1]); }
        foreach (WColumn c in m.Columns) { xs.Add(c.X); ys.Add(c.Y); }
        foreach (WBeam b in m.Beams) { xs.Add(b.X1); xs.Add(b.X2); ys.Add(b.Y1); ys.Add(b.Y2); }
        foreach (WWall w in m.Walls) { xs.Add(w.X1); xs.Add(w.X2); ys.Add(w.Y1); ys.Add(w.Y2); }
        // An empty model gets a 10 m square.
        if (xs.Count == 0) return new double[] { 0, 0, 10000, 10000 };
        // The extent is at least 10000 mm each way, so xs spanning 0..6000 gives x1 = 10000.
        return new[] { xs.Min(), ys.Min(), Math.Max(xs.Max(), xs.Min() + 10000), Math.Max(ys.Max(), ys.Min() + 10000) };
    }

    /// <summary>Height of a story's row of sheets.</summary>
    public static double RowHeight(WaffleModel m, JoistModel jm)
    {
        double[] b = Bounds(m);
        // A plan 12000 mm tall gives 12000 + 2 × 2000 + 5000 = 21000.
        return b[3] - b[1] + 2 * Pad + StampH;
    }

    /// <summary>Draws the story's sheets with their lower edge at -yOffset; returns how many.</summary>
    public static int Draw(ICad cad, WaffleModel m, JoistModel jm, List<WMould> moulds, List<WPanelGap> closures, WaffleRebarResult wr,
        JoistResult jr, List<FInterface> interfaces, FloorDrawOptions o, double yOffset)
    {
        var pen = new WPen(cad);
        double[] b = Bounds(m);
        // Sheets are at least 16000 wide: a 10000 plan gives 14000, which is raised to 16000.
        double w = Math.Max(b[2] - b[0] + 2 * Pad, 16000), h = RowHeight(m, jm);
        // The story name is used when set; otherwise Source labels the sheets.
        string label = string.IsNullOrEmpty(o.Story) ? o.Source : o.Story;
        string[] titles = { "FLOOR FORMWORK PLAN " + label, "FLOOR REBAR PLAN " + label, "FLOOR SCHEDULES AND CHECKS " + label };
        for (int n = 0; n < titles.Length; n++)
        {
            // With w = 16000 and b[0] = 0, sheet n = 1 starts at x0 = 18000 and gets dx = 20000.
            // dy lifts the plan's lowest point Pad above the stamp band.
            double x0 = n * (w + Gap), y0 = -yOffset, dx = x0 + Pad - b[0], dy = y0 + Pad + StampH - b[1];
            // Sheets are numbered 1 to 3. Only non-empty option values replace the stamp's
            // project, designer and date.
            SheetStamp st = WaffleDrawer.Stamp(titles[n], n + 1);
            if (!string.IsNullOrEmpty(o.ProjectName)) st.Project = o.ProjectName;
            if (!string.IsNullOrEmpty(o.Designer)) st.Designer = o.Designer;
            if (!string.IsNullOrEmpty(o.SheetDate)) st.Date = o.SheetDate;
            pen.Sheet(x0, y0, w, h, st);
            // The schedules sheet has no plan background. Its rows start Pad below the sheet top
            // and may use the height of the plan area.
            if (n == 2) { Schedules(pen, x0 + Pad, y0 + h - Pad, h - 2 * Pad - StampH, wr, jr, interfaces, o); continue; }
            Background(pen, m, dx, dy);
            if (n == 0)
            {
                WaffleDrawer.Moulds(pen, moulds, closures, dx, dy);
                Joists(pen, jr, dx, dy);
            }
            else
            {
                WaffleDrawer.Bars(pen, wr, dx, dy);
                JoistBars(pen, jr, dx, dy);
            }
            // Solid slab names appear on both plan sheets. Their meshes appear only on the rebar
            // sheet (n == 1).
            Solids(pen, jr, n == 1, dx, dy);
        }
        return titles.Length;
    }

    static void Background(WPen pen, WaffleModel m, double dx, double dy)
    {
        double[] b = Bounds(m);
        pen.Layer("FORG_GRID", 8);
        foreach (WGrid g in m.Grids)
        {
            // Grid lines run 1000 past the extent. The 400-radius bubble centred 1400 out just
            // touches the line's end.
            if (g.Dir == 'X') pen.Line(g.Ordinate + dx, b[1] - 1000 + dy, g.Ordinate + dx, b[3] + 1000 + dy);
            else pen.Line(b[0] - 1000 + dx, g.Ordinate + dy, b[2] + 1000 + dx, g.Ordinate + dy);
            double cx = g.Dir == 'X' ? g.Ordinate + dx : b[0] - 1400 + dx, cy = g.Dir == 'X' ? b[3] + 1400 + dy : g.Ordinate + dy;
            pen.Circle(cx, cy, 400);
            pen.Tx(g.Label, cx, cy, Th, WPen.MiddleCentre);
        }
        pen.Layer("FORG_SLAB", 7);
        // Panels listed as ramps are left out here and drawn later on the ramp layer. Polygons
        // with fewer than three points are skipped.
        foreach (WPanel p in m.Panels.Where(q => q.Poly.Count >= 3 && !m.Ramps.Contains(q)))
            pen.Pl(p.Poly.SelectMany(q => new[] { q[0] + dx, q[1] + dy }).ToArray(), true);
        pen.Layer("FORG_BEAM", 2);
        foreach (WBeam bm in m.Beams)
        {
            double len = Math.Sqrt((bm.X2 - bm.X1) * (bm.X2 - bm.X1) + (bm.Y2 - bm.Y1) * (bm.Y2 - bm.Y1));
            if (len < 1) continue;
            // Beams are closed outlines offset ±Width/2 along the left normal. A beam from (0,0)
            // to (0,5000) with Width 400 gives nx = -200, ny = 0.
            double nx = -(bm.Y2 - bm.Y1) / len * bm.Width / 2, ny = (bm.X2 - bm.X1) / len * bm.Width / 2;
            pen.Pl(new[] { bm.X1 + nx + dx, bm.Y1 + ny + dy, bm.X2 + nx + dx, bm.Y2 + ny + dy, bm.X2 - nx + dx, bm.Y2 - ny + dy, bm.X1 - nx + dx, bm.Y1 - ny + dy }, true);
        }
        pen.Layer("FORG_WALL", 1);
        foreach (WWall wl in m.Walls) pen.Pl(new[] { wl.X1 + dx, wl.Y1 + dy, wl.X2 + dx, wl.Y2 + dy }, false, wl.Thickness);
        pen.Layer("FORG_COLUMN", 1);
        foreach (WColumn c in m.Columns)
        {
            // Rectangular columns use Width along X and Depth along Y, with no rotation.
            if (c.Round) pen.Circle(c.X + dx, c.Y + dy, c.Width / 2);
            else pen.Rect(c.X - c.Width / 2 + dx, c.Y - c.Depth / 2 + dy, c.X + c.Width / 2 + dx, c.Y + c.Depth / 2 + dy);
        }
        pen.Layer("FORG_HOLE", 1);
        // Each hole is read as x0, y0, x1, y1 and drawn as a box with both diagonals.
        foreach (double[] hl in m.Holes)
        {
            pen.Rect(hl[0] + dx, hl[1] + dy, hl[2] + dx, hl[3] + dy);
            pen.Line(hl[0] + dx, hl[1] + dy, hl[2] + dx, hl[3] + dy);
            pen.Line(hl[0] + dx, hl[3] + dy, hl[2] + dx, hl[1] + dy);
        }
        pen.Layer("FORG_RAMP", 3);
        foreach (WPanel r in m.Ramps.Where(q => q.Poly.Count >= 3))
        {
            pen.Pl(r.Poly.SelectMany(q => new[] { q[0] + dx, q[1] + dy }).ToArray(), true);
            // The ramp note sits at the average of the polygon's vertices.
            double cx = r.Poly.Average(q => q[0]) + dx, cy = r.Poly.Average(q => q[1]) + dy;
            pen.Tx("UP - SEE RAMP DESIGN", cx, cy, Th, WPen.MiddleCentre);
        }
    }

    /// <summary>
    /// Rotates panel coordinates (a along, b across) by the direction (Ux, Uy) about the plan
    /// origin. With Ux = 0, Uy = 1, the point a = 1000, b = 200 maps to (-200, 1000).
    /// </summary>
    static double[] Xy(JPanel p, double a, double b) { return new[] { a * p.Ux - b * p.Uy, a * p.Uy + b * p.Ux }; }

    /// <summary>
    /// Returns the first type whose layouts include l, or null when none does.
    /// </summary>
    static JType TypeOf(JoistResult jr, JLayout l) { return jr.Types.FirstOrDefault(t => t.Layouts.Contains(l)); }

    /// <summary>Every joist from face to face of its supports, and the type of each panel.</summary>
    static void Joists(WPen pen, JoistResult jr, double dx, double dy)
    {
        foreach (JLayout l in jr.Layouts)
        {
            pen.Layer("FORG_JOIST", 4);
            // Joists stop at the support faces. With AMin = 0, AMax = 6000 and supports of 400 and
            // 300, a joist runs from 200 to 5850.
            double a0 = l.AMin + l.Start.Support / 2, a1 = l.AMax - l.End.Support / 2;
            foreach (double bj in l.JoistB)
            {
                double[] p0 = Xy(l.Panel, a0, bj), p1 = Xy(l.Panel, a1, bj);
                pen.Line(p0[0] + dx, p0[1] + dy, p1[0] + dx, p1[1] + dy);
            }
            JType t = TypeOf(jr, l);
            double[] c = Xy(l.Panel, (l.AMin + l.AMax) / 2, (l.BMin + l.BMax) / 2);
            pen.Layer("FORG_TEXT", 7);
            // The label is rotated to the panel direction in degrees. An untyped layout shows "J",
            // and the bracket holds the joist count.
            pen.Tx((t != null ? t.Name : "J") + " " + l.Panel.Sec.Name + " (" + l.JoistB.Count + ")", c[0] + dx, c[1] + dy, Th, WPen.MiddleCentre,
                Math.Atan2(l.Panel.Uy, l.Panel.Ux) * 180 / Math.PI);
        }
    }

    /// <summary>Bars of each joist type at its panels.</summary>
    static void JoistBars(WPen pen, JoistResult jr, double dx, double dy)
    {
        pen.Layer("FORG_TEXT", 7);
        foreach (JLayout l in jr.Layouts)
        {
            JType t = TypeOf(jr, l);
            // Layouts with no type get no bar note.
            if (t == null) continue;
            double[] c = Xy(l.Panel, (l.AMin + l.AMax) / 2, (l.BMin + l.BMax) / 2);
            // Top continuous and end bars are listed only when their counts are above zero.
            // Diameters are truncated to whole mm.
            string txt = t.Name + ": B " + t.BottomLabel + (t.TopContN > 0 ? ", T " + t.TopContN + "T" + (int)t.TopContDia : "")
                + (t.TopEdgeN > 0 ? ", END T " + t.TopEdgeN + "T" + (int)t.TopEdgeDia : "");
            pen.Tx(txt, c[0] + dx, c[1] + dy, Th, WPen.MiddleCentre, Math.Atan2(l.Panel.Uy, l.Panel.Ux) * 180 / Math.PI);
        }
    }

    /// <summary>
    /// Bar diameter in mm and spacing in cm: d = 12, s = 150 gives "T12@15".
    /// </summary>
    static string Mesh(double d, double s) { return "T" + (int)d + "@" + (s / 10).ToString("0.#", CultureInfo.InvariantCulture); }

    /// <summary>Solid slabs: name and thickness, and with bars their bottom and top meshes.</summary>
    static void Solids(WPen pen, JoistResult jr, bool bars, double dx, double dy)
    {
        foreach (JSolid s in jr.Solids)
        {
            // The label centre is the average of the panel polygon's vertices.
            var poly = s.X.Panel.P.Poly;
            double cx = poly.Average(q => q[0]) + dx, cy = poly.Average(q => q[1]) + dy;
            pen.Layer("FORG_SOLID", 30);
            pen.Tx(s.Name + " h=" + (s.H / 10).ToString("0.#", CultureInfo.InvariantCulture), cx, cy + Th * 1.5, Th, WPen.MiddleCentre);
            if (!bars) continue;
            pen.Layer("FORG_BAR_BOT_LINE", 3);
            pen.Tx("B " + Mesh(s.BotXDia, s.BotXS) + " X, " + Mesh(s.BotYDia, s.BotYS) + " Y (" + s.Source + ")", cx, cy, Th * 0.8, WPen.MiddleCentre);
            pen.Layer("FORG_BAR_TOP_LINE", 4);
            string[] side = { "X START", "X END", "Y START", "Y END" };
            // The four top meshes are indexed X start, X end, Y start, Y end and stacked 1.5 Th
            // apart below the bottom mesh. L is TopExt in cm.
            for (int k = 0; k < 4; k++)
                pen.Tx("T " + side[k] + " " + Mesh(s.TopDia[k], s.TopS[k]) + " L=" + (s.TopExt[k] / 10), cx, cy - Th * 1.5 * (k + 1), Th * 0.8, WPen.MiddleCentre);
        }
    }

    /// <summary>Joist types, span tables, solid slabs, interfaces and the code checks as rows of text from (x, top) down.</summary>
    static void Schedules(WPen pen, double x, double top, double room, WaffleRebarResult wr, JoistResult jr, List<FInterface> interfaces, FloorDrawOptions o)
    {
        // Converts mm to metres with two decimals, so 4250 gives "4.25".
        Func<double, string> m = v => (v / 1000).ToString("0.00", CultureInfo.InvariantCulture);
        var rows = new List<string>();
        rows.Add("JOIST TYPES: TYPE | SECTION | Ln (m) | JOISTS | BOTTOM | TOP CONT | TOP END | TIES | SOLID FROM FACE (cm)");
        foreach (JType t in jr.Types)
            rows.Add(t.Name + " | " + t.Sec.Name + (t.Double ? " DOUBLE" : "") + " | " + m(t.Ln) + " | " + t.Joists + " | " + t.BottomLabel + " | "
                + (t.TopContN > 0 ? t.TopContN + "T" + (int)t.TopContDia : "-") + " | " + (t.TopEdgeN > 0 ? t.TopEdgeN + "T" + (int)t.TopEdgeDia : "-") + " | "
                + (t.Ties > 0 ? t.Ties + " x B " + t.TieBotN + "T" + (int)t.TieDia : "-") + " | " + (t.SolidBand > 0 ? (t.SolidBand / 10).ToString(CultureInfo.InvariantCulture) : "-"));
        rows.Add("TOPPING MESH T" + (int)jr.MeshBar + "@" + (jr.MeshSpacing / 10).ToString(CultureInfo.InvariantCulture) + ", WAFFLE TOPPING T" + (int)wr.TopBar + "@"
            + (wr.TopSpacing / 10).ToString(CultureInfo.InvariantCulture) + ", ONE T" + (int)wr.BottomBar + " IN EVERY RIB, HEEL " + o.HeelThickness + " mm, MOULD CLEARANCE " + o.Clearance + " mm");
        foreach (JSpanTable st in jr.SpanTables)
        {
            rows.Add("SPAN TABLE (PUBLICATION 543) " + st.Sec.Name + ": Ln (m) | TOP | BOTTOM");
            foreach (double[] r in st.Rows)
                rows.Add(r[0].ToString("0.0", CultureInfo.InvariantCulture) + "-" + r[1].ToString("0.0", CultureInfo.InvariantCulture) + " | " + r[2] + "T" + r[3] + " | " + r[4] + "T" + r[5] + (r[6] > 0 ? "" : " NOT OK"));
        }
        rows.Add("SOLID SLABS: NAME | PANEL | h (cm) | BOTTOM X | BOTTOM Y | SOURCE");
        foreach (JSolid s in jr.Solids)
            rows.Add(s.Name + " | " + s.X.Panel.Name + " | " + (s.H / 10).ToString(CultureInfo.InvariantCulture) + " | " + Mesh(s.BotXDia, s.BotXS) + " | " + Mesh(s.BotYDia, s.BotYS) + " | " + s.Source);
        rows.Add("INTERFACES: MARK | A | B | LENGTH (m) | NOTE");
        int ni = 1;
        // Interfaces are numbered I1, I2 and so on in list order.
        foreach (FInterface f in interfaces) rows.Add("I" + (ni++) + " | " + f.SysA + " " + f.A + " | " + f.SysB + " " + f.B + " | " + m(f.Length) + " | " + f.Note);
        rows.Add("CODE CHECKS (MABHAS 9): WHERE | CLAUSE | ITEM | LIMIT | VALUE | STATUS");
        // Checks are listed waffle first, then joist, then each joist type's own checks.
        foreach (WCheck c in wr.Checks.Concat(jr.Checks).Concat(jr.Types.SelectMany(t => t.Checks)))
            rows.Add(c.Where + " | " + c.Clause + " | " + c.Item + " | " + c.Limit + " | " + c.Value + " | " + (c.Ok ? "OK" : "NOT OK"));
        // Row spacing shrinks so every row fits in room, capped at 500. For example, room 12000
        // with 40 rows gives 300 spacing and 180 text height. Math.Max keeps an empty list from
        // dividing by zero.
        double rh = Math.Min(500, room / Math.Max(1, rows.Count));
        pen.Layer("FORG_TEXT", 7);
        for (int i = 0; i < rows.Count; i++) pen.Tx(rows[i], x, top - rh * (i + 1), rh * 0.6, WPen.Baseline);
    }
}
