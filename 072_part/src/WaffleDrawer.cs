using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// The waffle part of the floor sheets: moulds with their marks, closures and the waffle bars;
/// and the stamp of each floor sheet, numbered on from SheetBase through the run.
/// </summary>
public static class WaffleDrawer
{
    public static ControlContext Ctx;
    public static string Version = "";
    /// <summary>Sheets drawn before this story's.</summary>
    public static int SheetBase;

    public static SheetStamp Stamp(string title, int n)
    {
        return TitleBlock.From(Ctx, title, TitleBlock.Code(Ctx, "S-", SheetBase + n), "1:100", "floorplan", Version);
    }

    static double[] Rect(double x, double y, double a, double b, double angleDeg)
    {
        double c = Math.Cos(angleDeg * Math.PI / 180), s = Math.Sin(angleDeg * Math.PI / 180);
        var xy = new double[8];
        double[][] k = { new[] { -a / 2, -b / 2 }, new[] { a / 2, -b / 2 }, new[] { a / 2, b / 2 }, new[] { -a / 2, b / 2 } };
        for (int i = 0; i < 4; i++) { xy[2 * i] = x + k[i][0] * c - k[i][1] * s; xy[2 * i + 1] = y + k[i][0] * s + k[i][1] * c; }
        return xy;
    }

    /// <summary>Moulds (outline and mark) and closures, shifted by (dx, dy).</summary>
    public static void Moulds(WPen pen, List<WMould> moulds, List<WPanelGap> closures, double dx, double dy)
    {
        pen.Layer("FORG_MOULD", 5);
        foreach (WMould w in moulds)
        {
            pen.Pl(Rect(w.X + dx, w.Y + dy, w.A, w.B, w.Angle), true);
            pen.Tx(w.Mark, w.X + dx, w.Y + dy, Math.Min(80, w.A / 6), WPen.MiddleCentre, w.Angle);
        }
        pen.Layer("FORG_CLOSURE", 6);
        foreach (WPanelGap g in closures)
        {
            var c = g.Corners;
            pen.Pl(new[] { c[0] + dx, c[1] + dy, c[2] + dx, c[3] + dy, c[4] + dx, c[5] + dy, c[6] + dx, c[7] + dy }, true);
            pen.Line(c[0] + dx, c[1] + dy, c[4] + dx, c[5] + dy);
        }
    }

    /// <summary>The waffle's added bars: bottom over the spans, top over the supports, with count, diameter and length (cm).</summary>
    public static void Bars(WPen pen, WaffleRebarResult wr, double dx, double dy)
    {
        foreach (WBar b in wr.Bars)
        {
            pen.Layer(b.Top ? "FORG_BAR_TOP_LINE" : "FORG_BAR_BOT_LINE", b.Top ? 4 : 3);
            double len = Math.Sqrt((b.X2 - b.X1) * (b.X2 - b.X1) + (b.Y2 - b.Y1) * (b.Y2 - b.Y1));
            // top and bottom bars of one strip side by side
            double off = b.Top ? 150 : -150, nx = b.AlongX ? 0 : off, ny = b.AlongX ? off : 0;
            pen.Line(b.X1 + dx + nx, b.Y1 + dy + ny, b.X2 + dx + nx, b.Y2 + dy + ny);
            pen.Tx(b.Label + " L=" + Math.Ceiling(len / 10).ToString(CultureInfo.InvariantCulture) + " (" + b.Strip + ")",
                (b.X1 + b.X2) / 2 + dx + nx, (b.Y1 + b.Y2) / 2 + dy + ny + (b.AlongX ? 60 : 0), 120, WPen.BottomCentre, b.AlongX ? 0 : 90);
        }
        pen.Layer("FORG_TEXT", 7);
    }
}
