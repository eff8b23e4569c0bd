/*
 * Reads a building model's story, grid, point, wall and column tables into a PlanModelData, then
 * draws plan sheets in a CAD document through ICad. ReadAll fills the point-coordinate map first,
 * because walls and columns both look their positions up in it. Joints then adjusts wall ends at
 * corners before anything is drawn. StorySheet sizes a frame from the grid, wall and column
 * extents, then draws the title block, grids, dimensions, DrawWall and DrawColumn geometry and
 * labels. ToCm can later shrink the finished drawing by 0.1 and switch its unit variables. A
 * missing table leaves its collection empty; unresolved items go to Skipped, some with a fallback
 * size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// دیوارها، ستون‌ها و محورهای پلانِ هر تراز را از جدول‌های مدل می‌خواند و
/// برگِ پلان را با همان مختصات و ابعاد در CAD می‌کشد.
/// </summary>
public static class PlanWalls
{
    /// <summary>
    /// Any exception inside ReadAll is only logged, so the caller still gets whatever was added
    /// before the failure, plus a summary count.
    /// </summary>
    public static PlanModelData Read(ControlContext ctx)
    {
        var m = new PlanModelData();
        try { ReadAll(ctx, m); }
        catch (Exception ex) { ctx.Log("دیوار و ستونِ پلان خوانده نشد: " + ex.Message); }
        ctx.Log("پلان: " + m.Walls.Count + " تکه‌دیوار (" + m.Walls.Count(w => w.Retaining) + " حائل)، " + m.Columns.Count + " ستون، " + m.Grids.Count + " محور");
        return m;
    }
    /// <summary>
    /// Layer names shared by the wall, column and label drawing methods below.
    /// </summary>
    public const string WallLayer = "FORG_WALL", SolidLayer = "FORG_SOLID", ColumnLayer = "FORG_COLUMN";

    /// <summary>
    /// The order of steps matters: points must be read before walls and columns, and walls must be
    /// complete before Joints runs on them.
    /// </summary>
    static void ReadAll(ControlContext ctx, PlanModelData m)
    {
        // ---- ترازها ----
        var ss = Try(ctx, "Story Definitions");
        var base2 = Try(ctx, "Tower and Base Story Definitions");
        // The base elevation comes from the first row of the base-story table; without that table
        // the stack starts at 0.
        double bottom = (base2 != null && base2.RowCount > 0) ? N(base2, 0, "BSElev") : 0;
        if (ss != null)
            for (int q = ss.RowCount - 1; q >= 0; q--)
            {
                double h = N(ss, q, "Height");
                m.Stories.Add(new PlanStory { Name = S(ss, q, "Story"), Bottom = bottom, Top = bottom + h });
                bottom += h;
            }

        // ---- محورها ----
        var gl = Try(ctx, "Grid Definitions - Grid Lines");
        if (gl != null)
            for (int q = 0; q < gl.RowCount; q++)
            {
                string kind = S(gl, q, "Grid Line Type");
                // Hidden grid lines are dropped, as are any types starting with neither X nor Y.
                // For an X line, Ordinate is an x value, drawn later as a vertical line.
                if (S(gl, q, "Visible").Equals("No", StringComparison.OrdinalIgnoreCase)) continue;
                bool xx = kind.StartsWith("X", StringComparison.OrdinalIgnoreCase), yy = kind.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
                if (!xx && !yy) continue;
                m.Grids.Add(new PlanGrid { Id = S(gl, q, "ID"), AlongX = xx, Ordinate = N(gl, q, "Ordinate") });
            }

        // ---- مختصات نقاط ----
        var pt = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        // Point coordinates are keyed by unique name, ignoring case; a repeated name keeps its
        // last row.
        var con = Try(ctx, "Point Object Connectivity");
        if (con != null)
            for (int q = 0; q < con.RowCount; q++) pt[Un(con, q)] = new[] { N(con, q, "X"), N(con, q, "Y"), N(con, q, "Z") };

        // ---- ضخامت دیوارها و مقطع هر تکه‌دیوار ----
        var thick = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A wall's thickness is found in two hops: area name to section name (sec), then section
        // name to thickness (thick).
        var wp = Try(ctx, "Wall Property Definitions - Specified");
        if (wp != null)
            for (int q = 0; q < wp.RowCount; q++) thick[S(wp, q, "Name")] = N(wp, q, "Wall Thickness");
        var sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var wa = Try(ctx, "Area Assignments - Section Properties");
        if (wa != null)
            for (int q = 0; q < wa.RowCount; q++) sec[Un(wa, q)] = S(wa, q, "Section Property");
        var piers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A pier label of "None" is treated as no pier when walls are built.
        var pa = Try(ctx, "Area Assignments - Pier Labels");
        if (pa != null)
            for (int q = 0; q < pa.RowCount; q++) piers[Un(pa, q)] = S(pa, q, "Pier Name");

        // ---- دیوارها: طول پلان = دورترین دو گره ----
        var wc = Try(ctx, "Wall Object Connectivity");
        if (wc != null)
            for (int q = 0; q < wc.RowCount; q++)
            {
                string soft = Un(wc, q);
                var nodes = new List<double[]>();
                // Up to four corner points are kept, dropping any within 1 unit in plan of one
                // already kept. For example, corners (0,0,0), (5000,0,0), (5000,0,3000) and
                // (0,0,3000) reduce to the plan ends (0,0) and (5000,0).
                for (int k = 1; k <= 4; k++)
                    if (pt.TryGetValue(S(wc, q, "UniquePt" + k), out var p) && !nodes.Any(o => Math.Abs(o[0] - p[0]) < 1 && Math.Abs(o[1] - p[1]) < 1)) nodes.Add(p);
                // A wall with fewer than two distinct plan points, for example because its points
                // are missing from the map, has no plan line and is recorded as skipped.
                if (nodes.Count < 2) { m.Skipped.Add("wall " + soft + " (" + S(wc, q, "Story") + "): no plan length"); continue; }
                // The plan line is the pair of kept nodes farthest apart, compared by squared
                // distance. Starting best at -1 guarantees that the first pair is taken.
                double[] a = nodes[0], b = nodes[1]; double best = -1;
                for (int i = 0; i < nodes.Count; i++)
                    for (int j = i + 1; j < nodes.Count; j++)
                    {
                        double d2 = Math.Pow(nodes[j][0] - nodes[i][0], 2) + Math.Pow(nodes[j][1] - nodes[i][1], 2);
                        if (d2 > best) { best = d2; a = nodes[i]; b = nodes[j]; }
                    }
                // Thickness falls back to 0 when either lookup hop fails; the next check turns
                // that into a 200 default.
                double th = sec.TryGetValue(soft, out var s1) && thick.TryGetValue(s1, out var t1) ? t1 : 0;
                string pier = piers.TryGetValue(soft, out var p1) && !p1.Equals("None", StringComparison.OrdinalIgnoreCase) ? p1 : "";
                var wall = new PlanWall
                {
                    Id = soft, Story = S(wc, q, "Story"), Bay = S(wc, q, "WallBay"),
                    X1 = a[0], Y1 = a[1], X2 = b[0], Y2 = b[1], T = th, Pier = pier
                };
                // The wall is still added with the default thickness; Skipped only records the
                // substitution.
                if (wall.T <= 0) { m.Skipped.Add("wall " + soft + " (" + wall.Story + "): thickness unknown - drawn 200"); wall.T = 200; }
                m.Walls.Add(wall);
            }

        // ---- اتصال لبِ دیوارها در گوشه‌ها ----
        Joints(m);

        // ---- جابه‌جاییِ درجِ ستون‌ها ----
        ETABSv1.cSapModel sap = null;
        // If the model object cannot be obtained or cast, sap stays null and columns are placed
        // without an insertion shift.
        try { sap = ctx.Etabs.SapModel as ETABSv1.cSapModel; } catch { }

        // ---- ستون‌ها ----
        var colCon = Try(ctx, "Column Object Connectivity");
        // Without a column table, reading stops here; walls and joints are already complete.
        if (colCon == null) return;
        var colSec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fa = Try(ctx, "Frame Assignments - Section Properties");
        if (fa != null)
            for (int q = 0; q < fa.RowCount; q++)
            {
                string s1 = S(fa, q, "Section Property");
                // An empty "Section Property" cell falls back to the "Analysis Section" column.
                if (s1 == "") s1 = S(fa, q, "Analysis Section");
                colSec[Un(fa, q)] = s1;
            }
        var ang = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var la = Try(ctx, "Frame Assignments - Local Axes");
        if (la != null)
            for (int q = 0; q < la.RowCount; q++) ang[Un(la, q)] = N(la, q, "Angle");
        var rect = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var rs = Try(ctx, "Frame Section Property Definitions - Concrete Rectangular");
        if (rs != null)
            for (int q = 0; q < rs.RowCount; q++) rect[S(rs, q, "Name")] = new[] { N(rs, q, "Depth"), N(rs, q, "Width") };
        var circ = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var cs = Try(ctx, "Frame Section Property Definitions - Concrete Circle");
        if (cs != null)
            for (int q = 0; q < cs.RowCount; q++) circ[S(cs, q, "Name")] = N(cs, q, "Diameter");
        for (int q = 0; q < colCon.RowCount; q++)
        {
            string soft = Un(colCon, q);
            // The I-end point is preferred and the J-end is the fallback; a column whose two ends
            // are both unknown is skipped.
            if (!pt.TryGetValue(S(colCon, q, "UniquePtI"), out var pi) && !pt.TryGetValue(S(colCon, q, "UniquePtJ"), out pi))
            { m.Skipped.Add("column " + soft + ": no joint"); continue; }
            var c = new PlanCol { Id = soft, Label = S(colCon, q, "ColumnBay"), Story = S(colCon, q, "Story"), X = pi[0], Y = pi[1] };
            if (sap != null)
                try { var sh = Insertion.PlanShift(sap, soft); c.X += sh[0]; c.Y += sh[1]; } catch { }
            if (colSec.TryGetValue(soft, out var sn1)) c.Section = sn1;
            if (ang.TryGetValue(soft, out var an1)) c.Angle = an1;
            // Rectangular sections are checked before circular ones. A section found in neither
            // table is drawn as a 400 by 400 square and logged.
            if (rect.TryGetValue(c.Section, out var rr))
            {
                c.B = rr[0]; c.H = rr[1];
            }
            else if (circ.TryGetValue(c.Section, out var dd))
            {
                c.Dia = dd;
            }
            else
            {
                m.Skipped.Add("column " + c.Label + " (" + c.Story + "): section " + c.Section + " not rectangular/circular - drawn 400x400");
                c.B = c.H = 400;
            }
            m.Columns.Add(c);
        }
    }

    /// <summary>
    /// Walls are processed per story, ignoring case, and only walls longer than 1 unit take part.
    /// off keeps a snapshot of the original end points, so moving one wall's end never affects the
    /// tests for the others.
    /// </summary>
    static void Joints(PlanModelData m)
    {
        foreach (var grp in m.Walls.GroupBy(w => w.Story, StringComparer.OrdinalIgnoreCase))
        {
            var ws = grp.Where(w => w.Length > 1).ToList();
            var off = ws.ToDictionary(w => w, w => new[] { w.X1, w.Y1, w.X2, w.Y2 });
            foreach (var w in ws)
            {
                var o = off[w];
                double len = Math.Sqrt(Math.Pow(o[2] - o[0], 2) + Math.Pow(o[3] - o[1], 2));
                // (ux, uy) is the unit direction of this wall, taken from its original end points.
                double ux = (o[2] - o[0]) / len, uy = (o[3] - o[1]) / len;
                for (int end2 = 0; end2 < 2; end2++)
                {
                    double ex = end2 == 0 ? o[0] : o[2], ey = end2 == 0 ? o[1] : o[3];
                    foreach (var o2 in ws)
                    {
                        if (o2 == w) continue;
                        var p2 = off[o2];
                        double l2 = Math.Sqrt(Math.Pow(p2[2] - p2[0], 2) + Math.Pow(p2[3] - p2[1], 2));
                        double ux2 = (p2[2] - p2[0]) / l2, uy2 = (p2[3] - p2[1]) / l2;
                        // A cross product below 0.2 means the walls are within about 11.5 degrees
                        // of each other; these are treated as parallel and never joined.
                        if (Math.Abs(ux * uy2 - uy * ux2) < 0.2) continue; // موازی
                        // s2 is the distance along the other wall to the foot of this end; the
                        // next test rejects ends lying more than 1 unit off that wall's line.
                        double s2 = (ex - p2[0]) * ux2 + (ey - p2[1]) * uy2;
                        if (Math.Abs(-(ex - p2[0]) * uy2 + (ey - p2[1]) * ux2) > 1) continue; // روی خط نیست
                        // The end must fall within the other wall's length, with 1 unit of
                        // tolerance.
                        if (s2 < -1 || s2 > l2 + 1) continue;
                        bool atEnd = s2 < 1 || s2 > l2 - 1;
                        bool same = Math.Abs(ux) > Math.Abs(uy);
                        // For a mostly horizontal wall meeting another wall's end (an L corner),
                        // the inset is negative, so the end is pushed outward by half the other
                        // wall's thickness. In every other case the end is pulled back to the
                        // other wall's face. Example: horizontal wall (0,0)–(5000,0) meets
                        // vertical wall (0,0)–(0,4000) with T=300. X1 becomes -150, while the
                        // vertical wall's Y1 moves up by half the horizontal wall's thickness.
                        double inset = (atEnd && same) ? -o2.T / 2 : o2.T / 2;
                        if (end2 == 0) { w.X1 = o[0] + ux * inset; w.Y1 = o[1] + uy * inset; }
                        else { w.X2 = o[2] - ux * inset; w.Y2 = o[3] - uy * inset; }
                        // Only the first matching wall adjusts each end.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>طبقهٔ پایه = پایین‌ترین طبقه‌ای که ستون یا دیوار دارد.</summary>
    public static PlanStory LowestStory(PlanModelData m)
    {
        // Stories are ordered bottom-up, so the first one with any column or wall is the lowest
        // occupied story. If none has either, the first story is used, or null when the list is
        // empty.
        foreach (var s in m.Stories)
            if (m.Columns.Any(c => c.Story.Equals(s.Name, StringComparison.OrdinalIgnoreCase)) ||
                m.Walls.Any(w => w.Story.Equals(s.Name, StringComparison.OrdinalIgnoreCase))) return s;
        return m.Stories.FirstOrDefault();
    }

    /// <summary>
    /// یک تکه‌دیوار را می‌کشد: نوارِ پر به پهنای ضخامت روی خطِ مرکزی و
    /// پوستهٔ چهارگوشِ دورِ آن، در اندازهٔ واقعیِ مدل.
    /// </summary>
    public static void DrawWall(ICad cad, PlanWall w, double k, double dx, double dy)
    {
        // k scales model units to drawing units and dx, dy shift the result; walls under 1 unit
        // long are not drawn.
        double len = w.Length;
        if (len < 1) return;
        double ux = (w.X2 - w.X1) / len, uy = (w.Y2 - w.Y1) / len, half = w.T / 2;
        double ex1 = w.X1 * k + dx, ey1 = w.Y1 * k + dy, ex2 = w.X2 * k + dx, ey2 = w.Y2 * k + dy, eh = half * k;
        cad.Layer(SolidLayer, 8);   // خطِ مرکزی
        // A centerline polyline with width T*k renders as the filled band.
        Pl(cad, new[] { ex1, ey1, ex2, ey2 }, false, w.T * k);
        cad.Layer(WallLayer, 2);    // پوسته
        // The outline offsets both ends by half the thickness along the normal (-uy, ux). With
        // k=0.1, wall (0,0)–(1000,0) and T=200, the corners are (0,10), (100,10), (100,-10) and
        // (0,-10) before dx, dy are added.
        Pl(cad, new[] { ex1 - uy * eh, ey1 + ux * eh, ex2 - uy * eh, ey2 + ux * eh, ex2 + uy * eh, ey2 - ux * eh, ex1 + uy * eh, ey1 - ux * eh }, true, 0);
    }

    /// <summary>ستون چهارضلعی یا دایره طبق مقطع.</summary>
    public static void DrawColumn(ICad cad, PlanCol c, double k, double dx, double dy)
    {
        double cx = c.X * k + dx, cy = c.Y * k + dy;
        if (c.Dia > 0)
        {
            cad.Layer(SolidLayer, 8);
            // The fill is a closed two-vertex polyline whose two segments both get bulge 1, which
            // makes them semicircles. The centerline circle has radius Dia*k/4 and width Dia*k/2,
            // so it fills from the center out to the outline radius Dia*k/2.
            double gap = c.Dia * k / 4;
            var bar = Pl(cad, new[] { cx - gap, cy, cx + gap, cy }, true, c.Dia * k / 2);
            if (bar != null) try { cad.Call(bar, "SetBulge", 0, 1.0); cad.Call(bar, "SetBulge", 1, 1.0); } catch { }
            cad.Layer(ColumnLayer, 2);
            cad.Circle(cx, cy, c.Dia * k / 2);
            return;
        }
        // Angle is in degrees. The fill runs along the rotated B direction with width H*k, and the
        // outline uses the four (±1, ±1) corners rotated by the same angle.
        double a = c.Angle * Math.PI / 180;
        double ca = Math.Cos(a), sa = Math.Sin(a);
        double hb = c.B * k / 2, hh = c.H * k / 2;
        cad.Layer(SolidLayer, 8);
        Pl(cad, new[] { cx - hb * ca, cy - hb * sa, cx + hb * ca, cy + hb * sa }, false, c.H * k);
        cad.Layer(ColumnLayer, 2);
        var s = new[] { new[] { -1.0, -1 }, new[] { 1.0, -1 }, new[] { 1.0, 1 }, new[] { -1.0, 1 } }
            .SelectMany(v => new[] { cx + v[0] * hb * ca - v[1] * hh * sa, cy + v[0] * hb * sa + v[1] * hh * ca }).ToArray();
        Pl(cad, s, true, 0);
    }

    /// <summary>
    /// Returns the number of walls and columns drawn; the column count is 0 when columns is false.
    /// </summary>
    public static int[] DrawStory(ICad cad, PlanModelData m, string story, double k, double dx, double dy, bool columns)
    {
        var ws = m.WallsOf(story);
        foreach (var w in ws) DrawWall(cad, w, k, dx, dy);
        var cs = columns ? m.ColumnsOf(story) : new List<PlanCol>();
        foreach (var c in cs) DrawColumn(cad, c, k, dx, dy);
        return new[] { ws.Count, cs.Count };
    }

    /// <summary>
    /// Walls marked Retaining use the bare pier name. Other walls get "WALL." followed by the pier
    /// name, or by the bay when there is no pier.
    /// </summary>
    public static string Label(PlanWall w) => (w.Retaining) ? w.Pier : "WALL." + (w.Pier != "" ? w.Pier : w.Bay);

    /// <summary>
    /// Walls are labeled longest first. Each label covers every still-unlabeled wall with the same
    /// label that lies collinear with it, so a run split into pieces gets a single label.
    /// </summary>
    public static void DrawLabels(ICad cad, PlanModelData m, string story, double k, double dx, double dy, double textH, string style)
    {
        var ws = m.WallsOf(story);
        var done = new HashSet<PlanWall>();
        var placed = new List<double[]>(); // جعبه‌ی متن‌های گذاشته‌شده، برای پرهیز از برخورد

        foreach (var w in ws.OrderByDescending(q => q.Length))
        {
            if (done.Contains(w)) continue;
            double ux = (w.X2 - w.X1) / w.Length, uy = (w.Y2 - w.Y1) / w.Length;
            var col = ws.Where(q => !done.Contains(q) && Label(q) == Label(w) && Collinear(w, q, ux, uy)).ToList();
            // The endpoints of the grouped walls are projected onto this wall's axis, measured
            // from X1. The label spans from the smallest to the largest projection.
            var ends = col.SelectMany(q => new double[] { (q.X1 - w.X1) * ux + (q.Y1 - w.Y1) * uy, (q.X2 - w.X1) * ux + (q.Y2 - w.Y1) * uy }).ToList();
            foreach (var q in col) done.Add(q);

            // Walls closer to the Y direction get 90-degree text. Other angles are folded into −90
            // to 90 degrees so the text never reads upside down.
            bool alongY = Math.Abs(uy) > Math.Abs(ux);
            double angDeg = alongY ? 90 : Math.Atan2(uy, ux) * 180 / Math.PI;
            if (angDeg > 90) angDeg -= 180;
            if (angDeg < -90) angDeg += 180;
            // Text width is estimated at 0.8 of the text height per character.
            double width = Label(w).Length * textH * 0.8;
            double half = w.T / 2 * k;

            // جا: چند نقطهٔ روی دیوار و از دو طرف؛ هرجا برخوردی نبود پذیرفته می‌شود
            double[] pos = null, box = null;
            // Candidates are tried at the middle, then at 30% and 70% along the run, each on both
            // sides of the wall, 1.58 text heights beyond its face. The first box that overlaps
            // nothing is kept, and all later candidates are then skipped.
            foreach (double along in new[] { 0.5, 0.3, 0.7 })
            {
                foreach (int side in new[] { 1, -1 })
                {
                    if (pos != null) break;
                    double s = ends.Min() + (ends.Max() - ends.Min()) * along;
                    double sx = (w.X1 + ux * s) * k + dx, sy = (w.Y1 + uy * s) * k + dy;
                    double px, py;
                    double[] b;
                    if (alongY)
                    {
                        // On the negative side of a Y-direction wall the anchor moves one extra
                        // text height outward, because the box extends from px to px+textH.
                        px = side > 0 ? sx + half + textH * 1.58 : sx - half - textH * 1.58 - textH;
                        py = sy;
                        b = new[] { px, sy - width / 2, px + textH, sy + width / 2 };
                    }
                    else
                    {
                        px = sx;
                        py = side > 0 ? sy - half - textH * 1.58 : sy + half + textH * 1.58 + textH;
                        b = new[] { sx - width / 2, py - textH, sx + width / 2, py };
                    }
                    if (!Hit(b, m, story, k, dx, dy, placed)) { pos = new[] { px, py }; box = b; }
                }
            }
            if (pos == null)
            {
                // If every candidate collides, the label is still placed at the midpoint on the
                // first side, without a further check.
                double s = (ends.Min() + ends.Max()) / 2;
                double sx = (w.X1 + ux * s) * k + dx, sy = (w.Y1 + uy * s) * k + dy;
                pos = alongY ? new[] { sx + half + textH * 1.58, sy } : new[] { sx, sy - half - textH * 1.58 };
                box = alongY ? new[] { pos[0], sy - width / 2, pos[0] + textH, sy + width / 2 } : new[] { sx - width / 2, pos[1] - textH, sx + width / 2, pos[1] };
            }
            // Every placed box is remembered, so later labels avoid it.
            placed.Add(box);
            cad.Layer("FORG_TEXT", 6);
            Tx(cad, Label(w), pos[0], pos[1], textH, 7, angDeg, style);
        }
    }

    /// <summary>جعبهٔ متن با متنِ دیگر، دیوار یا ستون برخورد دارد؟</summary>
    static bool Hit(double[] b, PlanModelData m, string story, double k, double dx, double dy, List<double[]> placed)
    {
        // Boxes are [minX, minY, maxX, maxY]; the strict comparisons mean boxes that only touch do
        // not count as hits.
        Func<double, double, double, double, bool> cross = (x0, y0, x1, y1) =>
            b[0] < x1 && b[2] > x0 && b[1] < y1 && b[3] > y0;
        foreach (var p in placed) if (cross(p[0], p[1], p[2], p[3])) return true;
        foreach (var w in m.WallsOf(story))
        {
            double half = w.T / 2 * k;
            // A wall is tested by the bounding box of its centerline, padded by half its
            // thickness.
            if (cross(Math.Min(w.X1, w.X2) * k + dx - half, Math.Min(w.Y1, w.Y2) * k + dy - half,
                      Math.Max(w.X1, w.X2) * k + dx + half, Math.Max(w.Y1, w.Y2) * k + dy + half)) return true;
        }
        foreach (var c in m.ColumnsOf(story))
        {
            // A column occupies a square of its largest dimension. The test also reserves a region
            // to the right and above it, growing with the label length, where StorySheet draws
            // column labels.
            double half = Math.Max(Math.Max(c.B, c.H), c.Dia) / 2 * k;
            double width = ((c.Label ?? "").Length * 24 * k) * 10;
            if (cross(c.X * k + dx - half, c.Y * k + dy - half, c.X * k + dx + half + width, c.Y * k + dy + half + 30 * k * 10)) return true;
        }
        return false;
    }

    static bool Collinear(PlanWall a, PlanWall b, double ux, double uy)
    {
        double len = b.Length;
        if (len < 1) return false;
        double bux = (b.X2 - b.X1) / len, buy = (b.Y2 - b.Y1) / len;
        double par = Math.Abs(ux * buy - uy * bux);
        // par is the sine of the angle between the walls; perp is how far b's start lies from a's
        // line. Below 0.02 and 50 units respectively, the walls count as collinear.
        double perp = Math.Abs(-((b.X1 - a.X1) * uy) + ((b.Y1 - a.Y1) * ux));
        return par < 0.02 && perp < 50;
    }

    /// <summary>
    /// متغیرهای واحدِ نقشه را متریک می‌گذارد (INSUNITS، LUNITS، LUPREC، MEASUREMENT و ...).
    /// </summary>
    /// <param name="ins">5 = سانتی‌متر، 4 = میلی‌متر.</param>
    public static void Metric(ICad cad, int ins)
    {
        // All variables are set inside one try, so the first failure silently skips the rest.
        try
        {
            object d = cad.Document;
            cad.Call(d, "SetVariable", "INSUNITS", (short)ins);
            cad.Call(d, "SetVariable", "LUNITS", (short)2);
            cad.Call(d, "SetVariable", "LUPREC", (short)0);
            cad.Call(d, "SetVariable", "MEASUREMENT", (short)1);
            cad.Call(d, "SetVariable", "MSLTSCALE", (short)0);
            cad.Call(d, "SetVariable", "INSUNITSDEFSOURCE", (short)ins);
            cad.Call(d, "SetVariable", "INSUNITSDEFTARGET", (short)ins);
        }
        catch { }
    }

    /// <summary>
    /// همهٔ نقشه را با ضریب ۰٫۱ حول مبدأ مقیاس می‌کند تا از میلی‌متر به سانتی‌متر برسد؛
    /// اگر فرمانِ SCALE به نتیجه نرسید، تک‌تکِ اجزای modelspace مقیاس می‌شوند.
    /// </summary>
    public static void ToCm(ICad cad, System.Action<string> log)
    {
        // The guard is a point at (10000,10000); scaling by 0.1 about the origin should bring it
        // to (1000,1000). Because SCALE is only sent as command text, completion is detected by
        // checking where the guard point now lies.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool done = false;
        // نقطهٔ نگهبان: پس از مقیاس باید به (1000,1000) رسیده باشد.
        object guard = null;
        try { cad.Layer("DEFPOINTS", 7); guard = cad.Point(10000d, 10000d); } catch { }
        System.Func<bool> converted = () =>
        {
            try
            {
                double[] xy = (double[])cad.Get(guard, "Coordinates");
                return System.Math.Abs(xy[0] - 1000d) < 0.001 && System.Math.Abs(xy[1] - 1000d) < 0.001;
            }
            catch { return false; }
        };
        try
        {
            if (guard != null)
            {
                cad.Command("_.SCALE _ALL  0,0 0.1");
                // The guard is checked every 100 ms for up to 3000 rounds, about five minutes in
                // total.
                for (int k = 0; k < 3000 && !done; k++)
                {
                    System.Threading.Thread.Sleep(100);
                    done = converted();
                }
            }
        }
        catch (System.Exception ex) { log("SCALE ِ دستوری نشد: " + ex.Message); }
        // One last check catches a scale that finished right after polling ended, or after the
        // command call threw.
        if (!done && guard != null && converted()) done = true;
        // When the command path cannot be used, including when the guard point could not be
        // created, each model-space entity is scaled by 0.1 about the origin. Entities that fail
        // are skipped, and the pass still counts as done.
        if (!done)
        {
            try
            {
                object ms = cad.ModelSpace;
                int n = System.Convert.ToInt32(cad.Get(ms, "Count"), CultureInfo.InvariantCulture);
                var origin = new[] { 0d, 0d, 0d };
                for (int i = 0; i < n; i++)
                {
                        try { cad.Call(cad.Call(ms, "Item", i), "ScaleEntity", origin, 0.1); } catch { }
                }
                done = true;
            }
            catch (System.Exception ex) { log("⚠ تبدیل به سانتی\u200Cمتر نشد: " + ex.Message); }
        }
        // The guard point is removed and the units are set to centimetres even if neither scaling
        // path succeeded.
        if (guard != null) try { cad.Call(guard, "Delete"); } catch { }
        Metric(cad, 5);
        log("نقشه به سانتی\u200Cمتر برده شد (×۰٫۱، INSUNITS=5) در " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " ثانیه");
    }

    static string Elev(PlanStory s)
    {
        // Bottom is divided by 10 and rounded. For example, 3000 gives "+300", while anything
        // rounding to zero prints the CAD plus-minus code followed by 0.00.
        double cm = s == null ? 0 : System.Math.Round(s.Bottom / 10);
        return System.Math.Abs(cm) < 0.5 ? "%%p0.00" : (cm > 0 ? "+" : "") + cm.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// برگِ جانماییِ ستون و دیوارِ برشی برای طبقهٔ پایه.
    /// </summary>
    public static double[] LocationSheet(ICad cad, PlanModelData m, double sx, double topY, string brand, string footer1, string footer2)
    {
        // The lowest occupied story is drawn at sheet scale 1, with both label kinds and no extra
        // geometry.
        var low = LowestStory(m);
        return StorySheet(cad, m, low, "BASE", sx, topY, 1, brand, footer1, footer2,
            "COLUMN AND SHEAR WALL LOCATION PLAN", true, true, null);
    }

    /// <summary>
    /// برگِ پلانِ یک تراز: قاب و جدول عنوان، محورها با اندازه، دیوارها و ستون‌ها و برچسب‌ها.
    /// u مقیاسِ برگ است؛ خروجی چهارگوشِ قاب است.
    /// </summary>
    public static double[] StorySheet(ICad cad, PlanModelData m, PlanStory story, string levelName,
        double sx, double topY, double u, string brand, string footer1, string footer2,
        string title, bool wallLabels, bool columnLabels, System.Action<double, double, double> extra,
        System.Collections.Generic.IList<double[]> extraExtent = null)
    {
        // BASE scales model coordinates onto the sheet, so u=1 draws one tenth of model size.
        double BASE = 0.1 * u;    // مقیاسِ هندسه
        string name = story == null ? "" : story.Name;
        var ws = m.WallsOf(name);
        var cs = m.ColumnsOf(name);
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        Action<double, double> add = (x, y) =>
        {
            if (x < minx) minx = x; if (x > maxx) maxx = x;
            if (y < miny) miny = y; if (y > maxy) maxy = y;
        };
        // قلم پروژه
        try { cad.TextStyle("FORG_TITLE", "romanc.shx"); } catch { }
        foreach (var g in m.Grids)
        {
            // Grid ordinates widen only their own axis; walls, columns and extraExtent points
            // widen both axes.
            if (g.AlongX) { if (g.Ordinate < minx) minx = g.Ordinate; if (g.Ordinate > maxx) maxx = g.Ordinate; }
            else { if (g.Ordinate < miny) miny = g.Ordinate; if (g.Ordinate > maxy) maxy = g.Ordinate; }
        }
        foreach (var c in cs) add(c.X, c.Y);
        foreach (var w in ws) { add(w.X1, w.Y1); add(w.X2, w.Y2); }
        if (extraExtent != null)
            foreach (var ex in extraExtent) add(ex[0], ex[1]);
        // With nothing to measure, a 0–10000 square is assumed. If only one axis received values,
        // the other collapses to 0.
        if (minx == double.MaxValue) { minx = miny = 0; maxx = maxy = 10000; }
        if (maxy < miny) maxy = miny = 0;
        if (maxx < minx) maxx = minx = 0;

        double W = (maxx - minx) * BASE, H = (maxy - miny) * BASE;
        // The frame is at least 4584u by 3241u, or the plan plus fixed margins if that is larger.
        // ox leaves 458u on the left, and oy centers the plan vertically above a 608u bottom band.
        // Example with u=1 and a 20000 by 15000 plan: W=2000, H=1500, X=4584, Y=3241, and the
        // vertical centering adds (3241−1216−1500)/2 = 262.5.
        double X = System.Math.Max(4584 * u, W + 1544 * u), Y = System.Math.Max(3241 * u, H + 1216 * u);
        double bottom = topY - Y;
        double ox = sx + 458 * u - minx * BASE;
        double oy = bottom + 608 * u + System.Math.Max(0, (Y - 1216 * u - H) / 2) - miny * BASE;

        double bx = sx;
        double by = bottom;
        string level = levelName ?? name.ToUpperInvariant();
        // The base sheet shows its story's bottom elevation; every other sheet shows the top,
        // passed through a copy whose Bottom equals Top.
        string elev = Elev(levelName == "BASE" ? story : (story == null ? null : new PlanStory { Name = story.Name, Bottom = story.Top, Top = story.Top }));

        // قاب و جدول عنوان
        cad.Layer("FORG_BEAM", 2);
        Pl(cad, new[] { bx, by, bx + X, by, bx + X, by + Y, bx, by + Y }, true);
        cad.Layer("FORG_TEXT", 6);
        double p1 = bx + 8 * u, p2 = bx + X - 8.3 * u;
        // These three closed boxes split the frame into the main area, a header band along the top
        // edge and a footer band along the bottom.
        Pl(cad, new[] { p1, by + 158 * u, p2, by + 158 * u, p2, by + Y - 258 * u, p1, by + Y - 258 * u }, true);
        Pl(cad, new[] { p1, by + Y - 258 * u, p2, by + Y - 258 * u, p2, by + Y - 8 * u, p1, by + Y - 8 * u }, true);
        Pl(cad, new[] { p1, by + 158 * u, p2, by + 158 * u, p2, by + 8 * u, p1, by + 8 * u }, true);
        cad.Layer("FORG_BEAM", 2);
        Tx(cad, brand, bx + 58 * u, by + Y - 48 * u, 48 * u, 6, 0, "FORG_TITLE");
        Tx(cad, "PLAN LEVEL: " + level + "   Elevation: " + elev + " cm", bx + 58 * u, by + Y - 128 * u, 30 * u, 6, 0, "FORG_TITLE");
        Tx(cad, "DESCRIPTION: " + title, bx + 58 * u, by + Y - 188 * u, 30 * u, 6, 0, "FORG_TITLE");
        cad.Layer("FORG_TEXT", 6);
        if (!string.IsNullOrEmpty(footer1)) Tx(cad, footer1, bx + 58 * u, by + 88 * u, 20 * u, 0, 0, "FORG_TITLE");
        if (!string.IsNullOrEmpty(footer2)) Tx(cad, footer2, bx + 58 * u, by + 38 * u, 20 * u, 0, 0, "FORG_TITLE");

        // محورها
        GridLayer(cad);
        // Grid lines extend 50u beyond the extents, and 100u on the left, where the Y bulbs sit.
        double gy1 = miny * BASE + oy - 50 * u, gy2 = maxy * BASE + oy + 50 * u;
        double gx1 = minx * BASE + ox - 100 * u, gx2 = maxx * BASE + ox + 50 * u;
        var gxs = m.Grids.Where(g => g.AlongX).OrderBy(g => g.Ordinate).ToList();
        var gys = m.Grids.Where(g => !g.AlongX).OrderBy(g => g.Ordinate).ToList();
        foreach (var g in gxs) { double x = g.Ordinate * BASE + ox; cad.Layer("FORG_GRID", 8); GridLt(cad, cad.Line(x, gy1, x, gy2)); }
        foreach (var g in gys) { double y = g.Ordinate * BASE + oy; cad.Layer("FORG_GRID", 8); GridLt(cad, cad.Line(gx1, y, gx2, y)); }
        foreach (var g in gxs) { double x = g.Ordinate * BASE + ox; Bulb(cad, g.Id, x, gy2 + 133.7 * u, u); cad.Layer("FORG_GRID_BULB", 1); cad.Line(x, gy2, x, gy2 + 100 * u); }
        foreach (var g in gys) { double y = g.Ordinate * BASE + oy; Bulb(cad, g.Id, gx1 - 133.8 * u, y, u); cad.Layer("FORG_GRID_BULB", 1); cad.Line(gx1 - 100 * u, y, gx1, y); }

        // اندازه‌ها
        cad.Layer("FORG_DIM", 1);
        double ol = gy2 + 40 * u, cad_ = minx * BASE + ox - 140 * u;
        for (int q = 0; q < gxs.Count; q++)
        {
            double x1 = gxs[q].Ordinate * BASE + ox;
            Tick(cad, x1, ol, u);
            // Spacings between neighbouring grids are divided by 10 and rounded. For example,
            // ordinates 0 and 6000 are labeled "600".
            if (q + 1 < gxs.Count) { double x2 = gxs[q + 1].Ordinate * BASE + ox; cad.Line(x1, ol, x2, ol); Tx(cad, " " + F((gxs[q + 1].Ordinate - gxs[q].Ordinate) / 10) + " ", (x1 + x2) / 2, ol + 15 * u, 20 * u, 10, 0, "FORG_TITLE"); }
        }
        for (int q = 0; q < gys.Count; q++)
        {
            double y1 = gys[q].Ordinate * BASE + oy;
            Tick(cad, cad_, y1, u);
            if (q + 1 < gys.Count) { double y2 = gys[q + 1].Ordinate * BASE + oy; cad.Line(cad_, y1, cad_, y2); Tx(cad, " " + F((gys[q + 1].Ordinate - gys[q].Ordinate) / 10) + " ", cad_ - 15 * u, (y1 + y2) / 2, 20 * u, 10, 90, "FORG_TITLE"); }
        }

        // دیوارها و ستون‌ها
        foreach (var w in ws) DrawWall(cad, w, BASE, ox, oy);
        foreach (var c in cs) DrawColumn(cad, c, BASE, ox, oy);
        if (extra != null) extra(BASE, ox, oy);

        if (columnLabels)
        {
            cad.Layer("FORG_TEXT", 6);
            foreach (var c in cs)
            {
                double a = c.Angle * Math.PI / 180.0;
                // For a rectangle, these are the half extents of the rotated B×H box. For example,
                // B=400, H=600 at 90 degrees gives halfx 300 and halfy 200. The label sits at that
                // box's upper-right corner.
                double halfx = c.Dia > 0 ? c.Dia / 2.0 : (Math.Abs(c.B * Math.Cos(a)) + Math.Abs(c.H * Math.Sin(a))) / 2.0;
                double halfy = c.Dia > 0 ? c.Dia / 2.0 : (Math.Abs(c.B * Math.Sin(a)) + Math.Abs(c.H * Math.Cos(a))) / 2.0;
                Tx(cad, c.Label, (c.X + halfx) * BASE + ox, (c.Y + halfy) * BASE + oy, 30 * u, 0, 0, "FORG_TITLE");
            }
        }
        if (wallLabels) DrawLabels(cad, m, name, BASE, ox, oy, 30 * u, "FORG_TITLE");

        // عنوانِ زیرِ پلان
        double sx1 = minx * BASE + ox, sx2 = System.Math.Max(maxx * BASE + ox, sx1 + 3040 * u);
        cad.Layer(ColumnLayer, 2);
        Pl(cad, new[] { sx1, by + 358 * u, sx2, by + 358 * u }, false, 10 * u);
        Pl(cad, new[] { sx1, by + 400.5 * u, sx1 + 50 * u, by + 400.5 * u }, false, 50 * u);
        cad.Layer("FORG_DIM", 1);
        Pl(cad, new[] { sx1, by + 344.6 * u, sx2, by + 344.6 * u }, false);
        foreach (double yy in new[] { 375.5, 400.5, 425.5 }) Pl(cad, new[] { sx2 - 1180 * u, by + yy * u, sx2, by + yy * u }, false);
        cad.Layer("FORG_BEAM", 2);
        Tx(cad, title, sx1 + 75 * u, by + 400.5 * u, 50 * u, 9, 0, "FORG_TITLE");
        cad.Layer("FORG_DIM", 1);
        Tx(cad, level + "   Elevation: " + elev + " cm", sx1, by + 331.5 * u, 30 * u, 6, 0, "FORG_TITLE");

        // Returns the frame as [minX, minY, maxX, maxY] in drawing units.
        return new[] { bx, by, bx + X, by + Y };
    }

    /// <summary>دایرهٔ سرِ محور با شناسهٔ آن.</summary>
    static void Bulb(ICad cad, string id, double x, double y, double u = 1)
    {
        cad.Layer("FORG_GRID_BULB", 1);
        cad.Circle(x, y, 31.8 * u);
        // The two arcs from 225 to 45 degrees thicken one half of the bulb ring; failures there
        // still leave the circle and the text.
        try { cad.Arc(x, y, 32.8 * u, 225, 45); cad.Arc(x, y, 33.8 * u, 225, 45); } catch { }
        Tx(cad, id, x, y, 25 * u, 10, 0, "FORG_TITLE");
    }
    /// <summary>نشانِ دایره‌ایِ پر روی خطِ اندازه.</summary>
    static void Tick(ICad cad, double x, double y, double u = 1)
    {
        // The same two-bulge trick as the round column gives a filled dot: centerline radius 2u
        // with width 4u fills out to radius 4u.
        var t = Pl(cad, new[] { x - 2 * u, y, x + 2 * u, y }, true, 4 * u);
        if (t != null) { try { cad.Call(t, "SetBulge", 0, 1.0); cad.Call(t, "SetBulge", 1, 1.0); } catch { } }
    }
    static void GridLt(ICad cad, object line)
    {
        if (line == null) return;
        // DASHDOT only takes effect if GridLayer managed to load it; a failure leaves the line
        // with default settings.
        try { cad.Set(line, "Linetype", "DASHDOT"); cad.Set(line, "LinetypeScale", 2.3); } catch { }
    }
    static void GridLayer(ICad cad)
    {
        cad.Layer("FORG_GRID", 8);
        // نوع خطِ DASHDOT اگر نبود بارگذاری و به لایهٔ محور داده می‌شود
        try
        {
            // Item throws when the linetype is absent. In that case the two .lin files are tried
            // in turn, and the layer is changed only if one of the steps succeeded.
            object lts = cad.Get(cad.Document, "Linetypes");
            bool made = false;
            try { cad.Call(lts, "Item", "DASHDOT"); made = true; } catch { }
            foreach (string f in new[] { "acadiso.lin", "acad.lin" })
            {
                if (made) break;
                try { cad.Call(lts, "Load", "DASHDOT", f); made = true; } catch { }
            }
            if (made) cad.Set(cad.Call(cad.Get(cad.Document, "Layers"), "Item", "FORG_GRID"), "Linetype", "DASHDOT");
        }
        catch { }
    }
    /// <summary>
    /// Rounds to a whole number and formats it with no decimals, independent of culture.
    /// </summary>
    static string F(double v) => System.Math.Round(v).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// یک Polyline می‌سازد و اگر پهنا داده شد آن را با ConstantWidth ست می‌کند.
    /// </summary>
    static object Pl(ICad cad, double[] xy, bool closed, double width = 0)
    {
        var p = cad.Polyline(xy, closed);
        // A width of 0 leaves the polyline thin.
        if (p != null && width > 0) { try { cad.Set(p, "ConstantWidth", width); } catch { } }
        return p;
    }

    /// <summary>
    /// متن با قلم، ترازبندی و چرخشِ داده‌شده.
    /// </summary>
    static object Tx(ICad cad, string text, double x, double y, double h, int align, double rot, string style)
    {
        var t = cad.Text(text, x, y, h);
        if (t == null) return null;
        try { cad.Set(t, "StyleName", style); } catch { }
        // A nonzero alignment also sets the alignment point, so the text is anchored at (x, y) and
        // not at its left baseline.
        if (align != 0) { try { cad.Set(t, "Alignment", align); cad.Set(t, "TextAlignmentPoint", new[] { x, y, 0.0 }); } catch { } }
        // Rotation is taken in degrees and stored in radians.
        if (System.Math.Abs(rot) > 1e-9) { try { cad.Set(t, "Rotation", rot * Math.PI / 180.0); } catch { } }
        return t;
    }

    /// <summary>
    /// A table that cannot be fetched yields null, which every caller treats as absent.
    /// </summary>
    static Table Try(ControlContext ctx, string name) { try { return ctx.Etabs.GetTable(name); } catch { return null; } }
    /// <summary>
    /// A missing column or null cell reads as an empty string.
    /// </summary>
    static string S(Table t, int r, string col) { if (!t.Has(col)) return ""; string v = t.Get(r, col); return v == null ? "" : v.Trim(); }
    /// <summary>
    /// The unique name is looked up under either column spelling.
    /// </summary>
    static string Un(Table t, int r) { string v = S(t, r, "UniqueName"); return v != "" ? v : S(t, r, "Unique Name"); }
    /// <summary>
    /// Numbers are parsed with the invariant culture; blank or unparseable cells become 0, so a
    /// missing story height adds nothing.
    /// </summary>
    static double N(Table t, int r, string col) { double v; return double.TryParse(S(t, r, col), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }
}
