/*
 * Draws a preview of a Building through ICad before any model is made. Preview lays out the
 * stories side by side along X and puts the parking plan below them. Each story is drawn as
 * architectural background, slab zones with their load labels, openings, beams, line loads,
 * columns, shear walls, numbered warnings and a title block. A layer is set before each group of
 * entities, so everything drawn next lands on that layer. Poly and Line add the story's offset to
 * every point, so all plans share one coordinate space.
 */
using System.Linq;
using Etabs.Sdk;

public static class Drawing
{
    /// <summary>
    /// Uses the invariant culture so decimals always print with a dot whatever the machine locale;
    /// with the default format, 3.456 gives "3.46".
    /// </summary>
    static string F(double v, string f = "0.00") =>
        v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    // ===================== اسکلت نقشه‌های صفحه ای: پیش‌نمایش پیش از ساخت مدل =====================
    static void Poly(ICad cad, System.Collections.Generic.IList<P> pts, bool closed, P off)
    {
        // Nothing is drawn for a null list or fewer than two points. Otherwise the points are
        // flattened to interleaved x,y with the offset added, so (0,0),(1,2) with offset (10,0)
        // becomes [10,0,11,2].
        if (pts == null || pts.Count < 2) return;
        var o = new double[pts.Count * 2];
        for (var i = 0; i < pts.Count; i++) { o[2 * i] = pts[i].X + off.X; o[2 * i + 1] = pts[i].Y + off.Y; }
        cad.Polyline(o, closed);
    }
    static void Line(ICad cad, P a, P b, P off) => cad.Line(a.X + off.X, a.Y + off.Y, b.X + off.X, b.Y + off.Y);

    /// <summary>
    /// Story width sw is grid cells times resolution, and the gap is at least 8 or 30% of sw. With
    /// sw=20 the gap is 8, so story index 2 starts at x=56. Parking sits below at y = -(grid height
    /// × resolution + gap), and ZoomExtents runs last so the view fits everything drawn.
    /// </summary>
    public static void Preview(ICad cad, Building b, Template tpl)
    {
        cad.TextStyle("FORG_TXT", "romans.shx");
        var sw = b.Grid.W * b.Grid.Res;
        double gap = System.Math.Max(8, sw * 0.3);
        int i = 0;
        foreach (var sm in b.Stories)
        {
            var off = new P(i++ * (sw + gap), 0);
            DrawStory(cad, sm, off, tpl);
        }
        if (b.Parking != null) DrawParking(cad, b, new P(0, -(b.Grid.H * b.Grid.Res + gap)));
        cad.ZoomExtents();
    }

    static void DrawStory(ICad cad, StoryModel sm, P off, Template tpl)
    {
        cad.Layer("PRV-ARCH", 8);
        foreach (var s in sm.Sheet.Segs) Line(cad, s.A, s.B, off);     // زمینه معماری (نمایش)

        cad.Layer("PRV-SLAB", 4);
        foreach (var z in sm.Zones)
        {
            Poly(cad, z.Poly, true, off);
            // The label goes at the plain average of the vertices, not the area centroid, so for a
            // concave zone it can fall outside the outline.
            var c = new P(z.Poly.Average(p => p.X), z.Poly.Average(p => p.Y));
            cad.Layer("PRV-ZONE-TEXT", z.Kind.Contains("onsole") ? 6 : 4);
            var txt = z.Kind.ToUpperInvariant() + ": " + string.Join("  ",
                z.Loads.Select(kv => kv.Key + "=" + F(kv.Value)));
            cad.Text(txt, c.X + off.X, c.Y + off.Y, 0.25);
            cad.Layer("PRV-SLAB", 4);
        }
        cad.Layer("PRV-OPENING", 2);
        // Corners 0–3 are indexed directly, so each opening needs at least four points; the two
        // diagonals form the cross.
        foreach (var op in sm.Openings) { Poly(cad, op, true, off); Line(cad, op[0], op[2], off); Line(cad, op[1], op[3], off); }   // بازشو ضربدر

        cad.Layer("PRV-BEAM", 5);
        foreach (var bm in sm.Beams.Where(x => !x.IsNone))
        {
            Line(cad, bm.A, bm.B, off);
            var mid = new P((bm.A.X + bm.B.X) / 2, (bm.A.Y + bm.B.Y) / 2);
            cad.Text(bm.Label + " " + (bm.Section ?? "?"), mid.X + off.X, mid.Y + off.Y + 0.1, 0.18);
        }
        cad.Layer("PRV-NONE", 6);
        foreach (var bm in sm.Beams.Where(x => x.IsNone)) Line(cad, bm.A, bm.B, off);

        // پشتِ تیرها: بارهای خطیِ هدف‌گذاری‌شده (Targets) روی آن تیر
        cad.Layer("PRV-LINELOAD", 1);
        // One label per target beam, set 0.3 below the midpoint so it clears the beam label at
        // +0.1. For each role, the value is the sum over load kinds of the largest value of that
        // kind: kind A at 2.0 and 3.0 plus kind B at 1.0 gives 3.0+1.0 = "4.0".
        foreach (var grp in sm.Lines.GroupBy(l => l.Target))
        {
            var bm = grp.Key;
            var mid = new P((bm.A.X + bm.B.X) / 2, (bm.A.Y + bm.B.Y) / 2);
            cad.Text(string.Join(" ", grp.GroupBy(l => l.Role).Select(
                        r => r.Key + "=" + F(r.GroupBy(x => x.Kind).Sum(kg => kg.Max(x => x.Value)), "0.0"))),
                     mid.X + off.X, mid.Y + off.Y - 0.3, 0.18);
        }
        cad.Layer("PRV-COLUMN", 7);
        foreach (var c in sm.Columns)
        {
            // Sizes are floored at 0.3 so thin columns stay visible. The rectangle is built around
            // the origin, rotated by Ang and moved to C; B=0.2, H=0.5 gives half-sizes 0.15 and
            // 0.25.
            double hb = System.Math.Max(c.B, 0.3) / 2, hh = System.Math.Max(c.H, 0.3) / 2;
            var raw = new[] { new P(-hb,-hh), new P(hb,-hh), new P(hb,hh), new P(-hb,hh) };
            var square = raw.Select(p => c.C + Geo.Rotate(p, c.Ang)).ToList();
            Poly(cad, square, true, off);
            cad.Text(c.Label + " " + (c.Section ?? "?"), c.C.X + off.X + hb + 0.1, c.C.Y + off.Y + hh + 0.1, 0.2);
        }
        cad.Layer("PRV-SHEARWALL", 5);
        foreach (var w in sm.Walls)
        {
            // Zero-length walls are skipped to avoid dividing by zero. n is the left unit normal
            // scaled by T/2: A(0,0), B(4,0), T=0.2 gives n=(0,0.1) and a band from y=-0.1 to
            // y=0.1.
            var d = (w.B - w.A); var len = d.Len; if (len < 1e-6) continue;
            var n = new P(-d.Y / len, d.X / len) * (w.T / 2);
            Poly(cad, new[] { w.A + n, w.B + n, w.B - n, w.A - n }, true, off);
            cad.Text(w.Label + " " + (w.Prop ?? "?"), w.A.X + off.X, w.A.Y + off.Y + 0.2, 0.2);
        }
        cad.Layer("PRV-WARNING", 1);
        // Markers are numbered from 1 in list order, so "!3" is the story's third warning.
        int k = 1;
        foreach (var wa in sm.Warnings)
        {
            cad.Circle(wa.At.X + off.X, wa.At.Y + off.Y, 0.6);
            cad.Text("!" + (k++), wa.At.X + off.X + 0.6, wa.At.Y + off.Y + 0.6, 0.35);
        }
        cad.Layer("PRV-INFO", 7);
        // The title sits at the top of the story frame (core grid height × resolution), and the
        // counts line sits 0.8 below it.
        var maxY = sm.Core.H * sm.Core.Res;
        cad.Text(sm.Def.Name + "  (sheet " + sm.Sheet.Number + ", z=" + F(sm.Def.Elev) + " m" +
            (sm.Def.Roof ? ", ROOF" : "") + ")", off.X, off.Y + maxY, 0.6);
        cad.Text("columns " + sm.Columns.Count + ", beams " + sm.Beams.Count(x => !x.IsNone) + ", None " +
            sm.Beams.Count(x => x.IsNone) + ", warnings " + sm.Warnings.Count, off.X, off.Y + maxY - 0.8, 0.35);
    }

    /// <summary>
    /// Parking uses ground-floor rings, stairs and shafts as background, with a diagonal across
    /// each obstacle. Stalls are numbered from 1 at their vertex average. Columns come from the
    /// building-level list, not a story.
    /// </summary>
    static void DrawParking(ICad cad, Building b, P off)
    {
        var p = b.Parking;
        cad.Layer("PRV-PARK-LAND", 8);
        foreach (var r in b.Ground.CoreRings) Poly(cad, r.Points, true, off);
        cad.Layer("PRV-PARK-OBSTACLE", 2);
        foreach (var s in b.Ground.Stairs) { Poly(cad, s.Box, true, off); Line(cad, s.Box[0], s.Box[2], off); }
        foreach (var sh in b.Ground.Shafts) { Poly(cad, sh, true, off); Line(cad, sh[0], sh[2], off); }
        cad.Layer("PRV-PARK-AISLE", 9);
        foreach (var a in p.Aisles) Poly(cad, a, true, off);
        cad.Layer("PRV-PARK-STALL", 3);
        int n = 1;
        foreach (var st in p.Stalls)
        {
            Poly(cad, st, true, off);
            var c = new P(st.Average(q => q.X), st.Average(q => q.Y));
            cad.Text((n++).ToString(System.Globalization.CultureInfo.InvariantCulture), c.X + off.X - 0.15, c.Y + off.Y, 0.3);
        }
        cad.Layer("PRV-PARK-COLUMN", 7);
        foreach (var c in b.Columns)
        {
            double hb = System.Math.Max(c.B, 0.3) / 2, hh = System.Math.Max(c.H, 0.3) / 2;
            Poly(cad, new[] { new P(-hb,-hh), new P(hb,-hh), new P(hb,hh), new P(-hb,hh) }
                .Select(q => c.C + Geo.Rotate(q, c.Ang)).ToList(), true, off);
        }
        cad.Layer("PRV-INFO", 7);
        cad.Text("PARKING (ground footprint): " + p.Cars + " cars, entrances detected " + p.Entrances +
                 ", aisle angle " + F(p.AngleDeg, "0"), off.X, off.Y + b.Grid.H * b.Grid.Res + 0.5, 0.5);
    }
}
