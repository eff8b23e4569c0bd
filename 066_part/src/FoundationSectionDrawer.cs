using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// One section per footing type across its short side, at 1:SectionScale on the 1:PlanScale
/// sheet: concrete, lean concrete, the minimum mesh top and bottom with its hooks, the column
/// stub with dowels, sizes and bar texts marked MIN.
/// </summary>
public static class FoundationSectionDrawer
{
    const int PerRow = 4;

    public static FoundationExtent Draw(ControlContext ctx, IList<FoundationType> types, double topY, FoundationOptions o)
    {
        ICad cad = ctx.Cad;
        double k = o.PlanScale / o.SectionScale, th = o.TextAt(o.PlanScale);
        double x = 0, y = topY - 3 * th, rowH = 0;
        for (int i = 0; i < types.Count; i++)
        {
            FoundationType t = types[i];
            // A mat shows 3 m of its width, cut by break lines.
            double b = (t.Kind == FoundationKind.Mat ? Math.Min(t.ShortSide, 3000) : t.ShortSide) * k;
            double h = (t.Thickness > 0 ? t.Thickness : Mabhas9Foundation.MinThickness) * k;
            double lean = o.LeanConcrete * k, cb = o.CoverBottom * k, ct = o.CoverTop * k, hook = FoundationListofer.HookTail * o.BarDiameter * k;
            double bot = y - 4 * th - 600 * k - h;   // underside of the footing; the column stub stands 600 mm above it
            double s = FoundationListofer.MeshSpacing(t, o);

            cad.Layer("FORG_FOUNDATION", 5);
            cad.Polyline(new[] { x, bot, x + b, bot, x + b, bot + h, x, bot + h }, true);
            if (lean > 0) { cad.Layer("FORG_HATCH", 8); cad.Rectangle(x - 100 * k, bot - lean, x + b + 100 * k, bot); }

            // Mesh: the bar across the section with hooks into the concrete, dots for the bars along it.
            cad.Layer("FORG_BAR_BOT_LINE", 3);
            cad.Polyline(new[] { x + cb, bot + cb + hook, x + cb, bot + cb, x + b - cb, bot + cb, x + b - cb, bot + cb + hook }, false);
            cad.Layer("FORG_BAR_TOP_LINE", 4);
            cad.Polyline(new[] { x + cb, bot + h - ct - hook, x + cb, bot + h - ct, x + b - cb, bot + h - ct, x + b - cb, bot + h - ct - hook }, false);
            int n = Math.Min(FoundationListofer.Count(b / k, o.CoverBottom, s), 40);
            double r = Math.Max(o.BarDiameter * k / 2, th / 8);
            for (int j = 0; j < n && n > 1; j++)
            {
                double bx = x + cb + (b - 2 * cb) * j / (n - 1);
                cad.Circle(bx, bot + cb + 2 * r, r);
                cad.Circle(bx, bot + h - ct - 2 * r, r);
            }

            // Column stub and its dowels, hooked on the bottom mesh.
            double cw = Math.Min(400 * k, b / 2), cx = x + b / 2;
            cad.Layer("FORG_COLUMN", 2);
            cad.Line(cx - cw / 2, bot + h, cx - cw / 2, bot + h + 600 * k);
            cad.Line(cx + cw / 2, bot + h, cx + cw / 2, bot + h + 600 * k);
            cad.Layer("FORG_BAR_VER", 4);
            foreach (int side in new[] { -1, 1 })
            {
                double dx = cx + side * (cw / 2 - 50 * k);
                cad.Polyline(new[] { dx, bot + h + 550 * k, dx, bot + cb + 2 * r, dx - side * 12 * o.DowelDiameter * k, bot + cb + 2 * r }, false);
            }

            cad.Layer("FORG_TEXT", 7);
            string mesh = "%%c" + Math.Round(o.BarDiameter) + "@" + FoundationPlanDrawer.Cm(s) + " (MIN)";
            cad.Text(t.Tag + " - " + t.KindLabel + " (" + t.PanelCount + " No.)", x, y - th, th);
            cad.Text("B=" + FoundationPlanDrawer.Cm(t.ShortSide) + (t.Kind == FoundationKind.Mat ? " (PART)" : "") + "  H=" + FoundationPlanDrawer.Cm(t.Thickness) + "  1:" + Math.Round(o.SectionScale), x, y - 2.4 * th, 0.8 * th);
            cad.Text("TOP " + mesh + " BOTH WAYS", x, bot - lean - 1.5 * th, 0.8 * th);
            cad.Text("BOT " + mesh + " BOTH WAYS", x, bot - lean - 2.8 * th, 0.8 * th);
            cad.Text("DOWELS %%c" + Math.Round(o.DowelDiameter) + " = COLUMN BARS", x, bot - lean - 4.1 * th, 0.8 * th);

            double w = Math.Max(b + 200 * k, 24 * th * 0.8);
            rowH = Math.Max(rowH, y - (bot - lean - 5 * th));
            x += w + 3 * th;
            if ((i + 1) % PerRow == 0 && i + 1 < types.Count) { x = 0; y -= rowH + 2 * th; rowH = 0; }
        }
        cad.Text("FOUNDATION SECTIONS  1:" + Math.Round(o.SectionScale), 0, topY, 1.6 * th);
        return new FoundationExtent { Drawn = types.Count, Bottom = y - rowH };
    }
}
