/*
 * Computes the plan extent from panel corners, column points, tie beam ends and, when drawn, the
 * grid ordinates. It shifts everything by one offset (ox, oy) so the leftmost grid bubble and the
 * top bubbles land near the origin, with the plan extending downward. It then draws, in order, the
 * grid, the footing outlines with their labels, the columns, the tie beams, and a title line under
 * the plan. It returns a Bottom ordinate a little below that title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Foundation plan from an ETABS model at 1:PlanScale, drawn in model mm with its top left
/// corner at (0, 0): grid with bubbles, footings with their type tag and size, columns and tie
/// beams.
/// </summary>
public static class FoundationPlanDrawer
{
    public static FoundationExtent Draw(ControlContext ctx, FoundationModel m, IList<FoundationType> types, List<GridLine> grid, FoundationOptions o)
    {
        ICad cad = ctx.Cad;
        double th = o.TextAt(o.PlanScale);
        // Every panel corner, column point and beam end adds one value to xs and one to ys, so
        // both lists grow together until grid ordinates are added.
        var xs = m.Panels.SelectMany(p => p.Corners.Select(c => c[0])).Concat(m.Columns.Select(c => c.X))
            .Concat(m.GradeBeams.SelectMany(b => new[] { b.X1, b.X2 })).ToList();
        var ys = m.Panels.SelectMany(p => p.Corners.Select(c => c[1])).Concat(m.Columns.Select(c => c.Y))
            .Concat(m.GradeBeams.SelectMany(b => new[] { b.Y1, b.Y2 })).ToList();
        if (o.DrawGrid)
        {
            // Grid ordinates join the extent only when the grid is drawn, so the lines and bubbles
            // reach past the outermost grid line as well as past the footings.
            xs.AddRange(grid.Where(g => g.AlongX).Select(g => g.Ordinate));
            ys.AddRange(grid.Where(g => !g.AlongX).Select(g => g.Ordinate));
        }
        // When no x ordinate was gathered, nothing is drawn and the extent has only Bottom = 0.
        if (xs.Count == 0) return new FoundationExtent { Bottom = 0 };
        // With th = 250 and minX = 3000, ox = 1750 - 3000 = -1250, so the leftmost content lands
        // at x = 1750 and a left bubble centre at minX - 5 th lands at x = 500. oy likewise puts
        // maxY at y = -1750.
        double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
        // The grid bubbles stand 5 text heights beyond the plan, above and to the left.
        double ox = 7 * th - minX, oy = -7 * th - maxY;

        if (o.DrawGrid)
            foreach (GridLine g in grid)
            {
                // The layer is set again on every pass because drawing the bubble switches to the
                // bubble layer.
                cad.Layer("FORG_GRID", 8);
                // A line with AlongX stands at x = Ordinate and gets its bubble above the plan
                // (maxY + 5 th). Any other grid line gets its bubble left of the plan (minX - 5
                // th).
                double bx = g.AlongX ? g.Ordinate + ox : minX - 5 * th + ox, by = g.AlongX ? maxY + 5 * th + oy : g.Ordinate + oy;
                // Each line runs from 2 th past the plan on the far side and stops at the edge of
                // its bubble, which is one th (the radius) short of the centre.
                if (g.AlongX) cad.Line(bx, minY - 2 * th + oy, bx, by - th);
                else cad.Line(bx + th, by, maxX + 2 * th + ox, by);
                cad.Layer("FORG_GRID_BULB", 1);
                cad.Circle(bx, by, th);
                // The label is placed 0.4 th left of and below the bubble centre, at 0.8 th high.
                // A null Id is written as an empty label.
                cad.Text(g.Id ?? "", bx - 0.4 * th, by - 0.4 * th, 0.8 * th);
            }

        cad.Layer("FORG_FOUNDATION", 5);
        foreach (FoundationPanel p in m.Panels)
            cad.Polyline(p.Corners.SelectMany(c => new[] { c[0] + ox, c[1] + oy }).ToArray(), true);
        cad.Layer("FORG_TEXT", 7);
        foreach (FoundationPanel p in m.Panels)
        {
            FoundationType t = FoundationLayout.TypeOf(types, p);
            double[] b = p.Bounds;
            // The label anchor is the middle of the panel's Bounds, using entries 0 and 2 for x
            // and 1 and 3 for y.
            double cx = (b[0] + b[2]) / 2 + ox, cy = (b[1] + b[3]) / 2 + oy;
            // For a 1500 x 2000 mm panel 600 thick, this gives "150x200 H=60".
            string size = Cm(p.ShortSide) + "x" + Cm(p.LongSide) + " H=" + Cm(p.Thickness);
            // If no foundation type matches the panel, its UniqueName is shown in place of a type
            // tag.
            cad.Text(t != null ? t.Tag : p.UniqueName, cx - th, cy - 2.5 * th, th);
            // The size text is shifted left by 0.35 th per character, so "150x200 H=60" (12
            // characters) moves 4.2 th.
            cad.Text(size, cx - size.Length * th * 0.35, cy - 4 * th, 0.7 * th);
        }

        if (o.DrawColumns)
        {
            cad.Layer("FORG_COLUMN", 2);
            foreach (BaseColumn c in m.Columns)
            {
                // A round column is drawn as a circle of diameter T2.
                if (c.Round) { cad.Circle(c.X + ox, c.Y + oy, c.T2 / 2); continue; }
                // Missing local axes fall back to global X and Y.
                double[] u = c.Axis2 ?? new[] { 1.0, 0 }, v = c.Axis3 ?? new[] { 0, 1.0 };
                var xy = new List<double>();
                // The sign pairs visit the corners in turn, with T3 along Axis2 and T2 along
                // Axis3. With default axes, T3 = 400 and T2 = 600 at (0, 0), the corners are
                // (-200,-300), (200,-300), (200,300), (-200,300).
                foreach (int[] s in new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } })
                {
                    xy.Add(c.X + s[0] * c.T3 / 2 * u[0] + s[1] * c.T2 / 2 * v[0] + ox);
                    xy.Add(c.Y + s[0] * c.T3 / 2 * u[1] + s[1] * c.T2 / 2 * v[1] + oy);
                }
                cad.Polyline(xy.ToArray(), true);
            }
        }

        if (o.DrawGradeBeams)
            foreach (GradeBeam b in m.GradeBeams)
            {
                double len = b.Length;
                // Beams shorter than 1 mm are skipped, which also keeps len away from zero in the
                // division below.
                if (len < 1) continue;
                // (nx, ny) is the beam's left-hand unit normal scaled to half the width. A beam
                // from (0,0) to (4000,0) with Width 300 gives (0, 150), so its edges lie at y =
                // ±150.
                double nx = -(b.Y2 - b.Y1) / len * b.Width / 2, ny = (b.X2 - b.X1) / len * b.Width / 2;
                cad.Layer("FORG_BEAM", 2);
                cad.Line(b.X1 + nx + ox, b.Y1 + ny + oy, b.X2 + nx + ox, b.Y2 + ny + oy);
                cad.Line(b.X1 - nx + ox, b.Y1 - ny + oy, b.X2 - nx + ox, b.Y2 - ny + oy);
                cad.Layer("FORG_TEXT", 7);
                // The label sits at the midpoint on the +normal edge, lifted by 0.3 th.
                cad.Text(b.Label + " " + Cm(b.Width) + "x" + Cm(b.Depth), (b.X1 + b.X2) / 2 + nx + ox, (b.Y1 + b.Y2) / 2 + ny + oy + 0.3 * th, 0.7 * th);
            }

        // The title goes 4 th below the lowest content. The returned Bottom leaves a further 2 th
        // below the title.
        double bottom = minY + oy - 4 * th;
        cad.Layer("FORG_TEXT", 7);
        // The scale is rounded to a whole number, so a PlanScale of 50 prints "1:50".
        cad.Text("FOUNDATION PLAN  1:" + Math.Round(o.PlanScale) + "  (DIMENSIONS IN cm)", 0, bottom, 1.6 * th);
        return new FoundationExtent { Drawn = m.Panels.Count, Bottom = bottom - 2 * th };
    }

    /// <summary>mm as whole cm (or one decimal): 2000 gives "200", 1234 gives "123.4".</summary>
    public static string Cm(double mm)
    {
        // The value is rounded to 0.1 cm and "0.#" drops a trailing ".0". For example, 1234.6 mm
        // becomes 123.46, which rounds to "123.5". Invariant culture keeps the decimal point a
        // dot.
        return Math.Round(mm / 10.0, 1).ToString("0.#", CultureInfo.InvariantCulture);
    }
}
