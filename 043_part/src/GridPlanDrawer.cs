using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Grid lines as a STORY-PLAN drawing over the grid bounding box: the lines with their bubbles, a
/// dimension chain for each direction with its overall dimension, and a title.
///
/// Geometry is in source millimetres; text height is given in paper mm and multiplied by the scale.
/// Nothing here touches the model.
/// </summary>
public static class GridPlanDrawer
{
    /// <summary>Sizes as multiples of the text height, so they stay proportional at any scale.</summary>
    private const double BulbRadiusRatio = 1.6;
    private const double OverhangRatio = 8.0;
    private const double DimOffsetRatio = 4.0;
    private const double TickRatio = 0.7;

    /// <summary>
    /// Draws whatever the model offers. A model with grids in only one direction still gets that set.
    /// Returns the lowest y the grid drawing reached.
    /// </summary>
    public static double Draw(ControlContext ctx, IList<GridLine> grid, double x, double topY, double scale, double textHeightPaperMm)
    {
        if (grid == null || grid.Count == 0) return topY;
        ICad cad = ctx.Cad;
        double h = textHeightPaperMm * scale;
        // A non-positive text height falls back to 1 paper mm.
        if (h <= 0) h = scale;

        var xs = grid.Where(g => g.AlongX).OrderBy(g => g.Ordinate).ToList(); // vertical lines at these ordinates
        var ys = grid.Where(g => !g.AlongX).OrderBy(g => g.Ordinate).ToList(); // horizontal lines at these
        if (xs.Count == 0 && ys.Count == 0) return topY;

        double x0 = xs.Count > 0 ? xs.First().Ordinate : 0, x1 = xs.Count > 0 ? xs.Last().Ordinate : 0,
               y0 = ys.Count > 0 ? ys.First().Ordinate : 0, y1 = ys.Count > 0 ? ys.Last().Ordinate : 0;
        // With grids in only one direction, that direction's range is borrowed so the band still
        // has extent. For example, x-grids at 0 and 6000 give a y range of 0..6000.
        if (xs.Count == 0) { x0 = y0; x1 = y1; }
        if (ys.Count == 0) { y0 = x0; y1 = x1; }
        double spanX = x1 - x0, spanY = y1 - y0;
        // A single line per direction, or all lines coincident, leaves nothing to draw.
        if (spanX <= 0 && spanY <= 0) return topY;

        double overhang = h * OverhangRatio;
        // The leftmost vertical line sits overhang plus dim offset to the right of x, which leaves
        // room for the y bubbles. With h = 250: overhang 2000, offset 1000, line at x+3000, bubble
        // centre at x+600.
        double shiftX = x + overhang + h * DimOffsetRatio - x0;
        // Vertical lines end exactly at topY, so their bubbles are drawn above it.
        double topEdgeY = topY - overhang - y1;          // the top of the grid band sits this far below topY
        double minX = x0 + shiftX, maxX = x1 + shiftX;
        double minY = y0 + topEdgeY, maxY = y1 + topEdgeY;

        double bubbleR = h * BulbRadiusRatio;

        // the lines, each with its bubble at the band's outer end
        foreach (var g in xs)
        {
            double gx = g.Ordinate + shiftX;
            cad.Layer("FORG_GRID", 8);
            cad.Line(gx, minY - overhang, gx, maxY + overhang);
            Bulb(cad, g.Id, gx, maxY + overhang + bubbleR, bubbleR, h);
        }
        foreach (var g in ys)
        {
            double gy = g.Ordinate + topEdgeY;
            cad.Layer("FORG_GRID", 8);
            cad.Line(minX - overhang, gy, maxX + overhang, gy);
            Bulb(cad, g.Id, minX - overhang - bubbleR, gy, bubbleR, h);
        }

        // two dimension chains, below the x-set / right of the y-set, each with its total
        double xChainY = minY - overhang - h * DimOffsetRatio;
        DrawChain(cad, xs.Select(g => g.Ordinate + shiftX).ToList(), xChainY, h, horizontal: true);
        double yChainX = maxX + overhang + h * DimOffsetRatio;
        DrawChain(cad, ys.Select(g => g.Ordinate + topEdgeY).ToList(), yChainX, h, horizontal: false);

        cad.Layer("FORG_TEXT", 7);
        double titleY = xChainY - h * 3 - h * DimOffsetRatio;
        // The scale is truncated for the title, so 100 prints "1:100".
        cad.Text("GRID PLAN   Scale 1:" + (int)scale, minX, titleY, h * BulbRadiusRatio);
        titleY -= h * 2.2;
        cad.Text("GRID SPACINGS IN MILLIMETRES, CENTRE TO CENTRE", minX, titleY, h * 0.9);
        return titleY - h * 2;
    }

    /// <summary>A grid bubble: a circle with the grid's id inside.</summary>
    private static void Bulb(ICad cad, string id, double cx, double cy, double radius, double h)
    {
        cad.Layer("FORG_GRID_BULB", 1);
        cad.Circle(cx, cy, radius);
        if (string.IsNullOrWhiteSpace(id)) return;
        // 0.31·h per character is roughly half a character width. For example, "A1" at h = 250
        // shifts 155 left.
        cad.Text(id, cx - id.Length * h * 0.31, cy - h * 0.5, h);   // approximate centring by character count
    }

    /// <summary>A chain of dimensions over consecutive ordinates, plus one overall dimension.</summary>
    private static void DrawChain(ICad cad, IList<double> ordinates, double at, double h, bool horizontal)
    {
        // A direction with a single grid gets no chain.
        if (ordinates == null || ordinates.Count < 2) return;
        double tick = h * TickRatio;
        cad.Layer("FORG_DIM", 1);
        for (int i = 0; i < ordinates.Count - 1; i++)
        {
            double a = ordinates[i], b = ordinates[i + 1];
            double span = b - a;
            // Ordinates arrive sorted, so this only skips coincident grids.
            if (span <= 0) continue;
            if (horizontal)
            {
                cad.Line(a, at, b, at);
                // Ticks are 45° slashes through each end point.
                cad.Line(a - tick, at - tick, a + tick, at + tick);
                cad.Line(b - tick, at - tick, b + tick, at + tick);
                // Spans are rounded to whole source units (millimetres).
                string label = ((int)System.Math.Round(span)).ToString();
                cad.Text(label, (a + b) / 2 - label.Length * h * 0.31, at + h * 0.4, h * 0.9);
            }
            else
            {
                cad.Line(at, a, at, b);
                cad.Line(at - tick, a - tick, at + tick, a + tick);
                cad.Line(at - tick, b - tick, at + tick, b + tick);
                string label = ((int)System.Math.Round(span)).ToString();
                cad.Text(label, at + h * 0.5, (a + b) / 2 - h * 0.45, h * 0.9);
            }
        }
        // the overall dimension, 3 text-heights beyond the chain on its outer side
        double first = ordinates.First(), last = ordinates.Last();
        string total = ((int)System.Math.Round(last - first)).ToString();
        // The overall dimension goes below a horizontal chain and to the right of a vertical one.
        double far = h * 3;
        if (horizontal)
        {
            cad.Line(first, at - far, last, at - far);
            cad.Line(first - tick, at - far - tick, first + tick, at - far + tick);
            cad.Line(last - tick, at - far - tick, last + tick, at - far + tick);
            cad.Text(total, (first + last) / 2 - total.Length * h * 0.31, at - far + h * 0.4, h * 0.9);
        }
        else
        {
            cad.Line(at + far, first, at + far, last);
            cad.Line(at + far - tick, first - tick, at + far + tick, first + tick);
            cad.Line(at + far - tick, last - tick, at + far + tick, last + tick);
            cad.Text(total, at + far + h * 0.5, (first + last) / 2 - h * 0.45, h * 0.9);
        }
    }
}
