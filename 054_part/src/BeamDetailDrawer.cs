using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Standard details under the beam sections, one group per stirrup diameter: the hoop with
/// its 135° hooks, the crosstie, and the top bar hooked into the end column with its Ldh.
/// Lengths are drawn full size; only the text follows the detail scale.
/// </summary>
public static class BeamDetailDrawer
{
    public static int Draw(ControlContext ctx, List<BeamSectionType> types, double originX, double originY, BeamDetailOptions options)
    {
        if (types.Count == 0) return 0;
        ICad cad = ctx.Cad;
        double h = options.TextHeight;

        cad.Layer("FORG_TEXT", 7);
        DrawingStyle.Use(ctx, true);
        cad.Text("BEAM DETAILS   Scale 1:" + (int)options.Scale, originX, originY + h * 2, h * 1.6);
        DrawingStyle.Use(ctx, false);

        double x = originX;
        int drawn = 0;
        // Types come largest first, so the first of each group is its largest section.
        foreach (var group in types.GroupBy(t => (int)t.StirrupDiameter).OrderBy(g => g.Key))
        {
            BeamSectionType big = group.First();
            double ds = group.Key > 0 ? group.Key : options.StirrupDiameter;
            double db = group.Max(t => Math.Max(t.SupportTop.Continuous.Diameter, t.SupportTop.Added.Diameter));
            double y = originY - h * 3;
            y = Hoop(cad, big, ds, x, y, h);
            if (group.Any(t => t.Crossties > 0)) y = Crosstie(cad, big, ds, x, y - h * 2, h);
            if (db > 0) Anchorage(cad, big, ds, db, x, y - h * 2, h, options);
            x += Math.Max(big.Width, options.ColumnWidth + 2 * big.Depth) + h * 40 + options.GapMm;
            drawn++;
        }
        ctx.Log("گروه‌های دیتیل تیر: " + drawn);
        return drawn;
    }

    /// <summary>The closed hoop with both 135° hooks at its top left corner; returns its bottom.</summary>
    static double Hoop(ICad cad, BeamSectionType type, double ds, double left, double top, double h)
    {
        double a = type.Width - 2 * type.Cover - ds, b = type.Depth - 2 * type.Cover - ds;
        double tail = SeismicTail(ds), d = tail / Math.Sqrt(2);
        cad.Layer("FORG_TIE", 8);
        cad.Rectangle(left, top - b, left + a, top);
        cad.Line(left, top, left + d, top - d);
        cad.Line(left + ds, top, left + ds + d, top - d);
        cad.Layer("FORG_TEXT", 7);
        double x = left + a + h * 3;
        cad.Text("HOOP %%c" + F(ds) + "  " + F(a) + "x" + F(b) + " (" + type.SizeLabel + ")", x, top - h, h);
        cad.Text("135 DEG HOOKS, TAIL 6db >= 75 = " + F(tail), x, top - h * 2.6, h * 0.85);
        cad.Text("CUT LENGTH 2(a+b) + 2x12db = " + F(2 * (a + b) + 2 * Mabhas9Hook.StraightTail(ds)), x, top - h * 4.2, h * 0.85);
        return top - Math.Max(b, h * 5);
    }

    /// <summary>A crosstie over the depth, 135° at the top and 90° at the bottom; returns its bottom.</summary>
    static double Crosstie(ICad cad, BeamSectionType type, double ds, double left, double top, double h)
    {
        double clear = type.Depth - 2 * type.Cover - ds;
        double tail = SeismicTail(ds), d = tail / Math.Sqrt(2), x0 = left + h * 2;
        cad.Layer("FORG_TIE", 8);
        cad.Polyline(new[] { x0 + d, top - d, x0, top, x0, top - clear, x0 + Mabhas9Hook.StraightTail(ds), top - clear }, false);
        cad.Layer("FORG_TEXT", 7);
        double x = x0 + Math.Max(d, Mabhas9Hook.StraightTail(ds)) + h * 3;
        cad.Text("CROSSTIE %%c" + F(ds) + ": 135 DEG / 90 DEG HOOKS - 9-21-6-2-4", x, top - h, h);
        cad.Text("CUT LENGTH " + F(clear) + " + 2x12db = " + F(clear + 2 * Mabhas9Hook.StraightTail(ds)), x, top - h * 2.6, h * 0.85);
        return top - Math.Max(clear, h * 4);
    }

    /// <summary>The top bar run into the end column and turned down with a 90° hook.</summary>
    static void Anchorage(ICad cad, BeamSectionType type, double ds, double db, double left, double top, double h, BeamDetailOptions options)
    {
        double column = options.ColumnWidth > 0 ? options.ColumnWidth : 400;
        double depth = type.Depth, beamEnd = left + column + 2 * depth;
        double ldh = Mabhas9Hook.DevelopmentLength(false, db, options.Fy, options.Fc);
        double tail = Mabhas9Hook.StraightTail(db);
        double room = column - type.Cover - ds;
        cad.Layer("FORG_BEAM", 2);
        cad.Rectangle(left, top - depth * 2, left + column, top + depth * 0.5);
        cad.Line(left + column, top, beamEnd, top);
        cad.Line(left + column, top - depth, beamEnd, top - depth);
        double barY = top - type.Cover - ds - db / 2, hookX = left + column - room + db / 2;
        cad.Layer("FORG_BAR_TOP_LINE", 4);
        cad.Polyline(new[] { beamEnd, barY, hookX, barY, hookX, barY - tail - db }, false);
        cad.Layer("FORG_TEXT", 7);
        double x = beamEnd + h * 2;
        cad.Text("TOP %%c" + F(db) + " INTO END COLUMN " + F(column) + ": Ldh = " + F(ldh) + " - 9-21-3-3-1", x, barY, h);
        cad.Text("90 DEG HOOK, TAIL 12db = " + F(tail) + "; ROOM IN COLUMN " + F(room), x, barY - h * 1.6, h * 0.85);
        cad.Text("fc = " + F(options.Fc) + " MPa, fy = " + F(options.Fy) + " MPa", x, barY - h * 3.2, h * 0.85);
    }

    /// <summary>135° seismic hook tail: 6db, at least 75 mm.</summary>
    static double SeismicTail(double ds) { return Math.Max(6 * ds, 75); }

    static string F(double v) { return Math.Round(v).ToString("0", CultureInfo.InvariantCulture); }
}
