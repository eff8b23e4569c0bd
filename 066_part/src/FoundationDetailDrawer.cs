/*
 * Draws the typical foundation details from left to right, starting at x = 0 below topY. Each
 * detail advances x by its own width or an estimate of its text width, plus a gap. Model
 * dimensions in millimeters are multiplied by k so they appear at the detail scale within the
 * plan's drawing units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Typical details at 1:DetailScale, side by side from (0, topY): the column dowels in the
/// footing, the band of short-direction bars of rectangular isolated footings (9-15-3-3-3) and the
/// tie beam section. Returns how many details were drawn.
/// </summary>
public static class FoundationDetailDrawer
{
    public static int Draw(ControlContext ctx, IList<FoundationType> types, FoundationModel m, double topY, FoundationOptions o)
    {
        ICad cad = ctx.Cad;
        // k = PlanScale/DetailScale enlarges millimeters to the detail scale; th is the plan text
        // height, and y sits three text heights below topY.
        double k = o.PlanScale / o.DetailScale, th = o.TextAt(o.PlanScale), x = 0, y = topY - 3 * th;
        int count = 0;

        if (m.Columns.Count > 0 && types.Count > 0)
        {
            // Dowel: down to the bottom mesh and a 90 deg hook of 12 db on it.
            double h = types.Max(t => t.Thickness > 0 ? t.Thickness : Mabhas9Foundation.MinThickness) * k, w = 1200 * k;
            // The column stub is 1000 mm tall and 400 mm wide (±200 about the center); bot puts
            // the footing bottom below the title and stub.
            double bot = y - 2 * th - 1000 * k - h, cb = o.CoverBottom * k, tail = 12 * o.DowelDiameter * k;
            cad.Layer("FORG_FOUNDATION", 5);
            cad.Polyline(new[] { x, bot, x + w, bot, x + w, bot + h, x, bot + h }, true);
            cad.Layer("FORG_COLUMN", 2);
            cad.Line(x + w / 2 - 200 * k, bot + h, x + w / 2 - 200 * k, bot + h + 1000 * k);
            cad.Line(x + w / 2 + 200 * k, bot + h, x + w / 2 + 200 * k, bot + h + 1000 * k);
            cad.Layer("FORG_BAR_VER", 4);
            // The dowel runs from 900 mm up the stub down to the bottom cover, then turns 12 bar
            // diameters sideways as the hook.
            cad.Polyline(new[] { x + w / 2 + 150 * k, bot + h + 900 * k, x + w / 2 + 150 * k, bot + cb, x + w / 2 + 150 * k + tail, bot + cb }, false);
            cad.Layer("FORG_TEXT", 7);
            cad.Text("DETAIL " + (++count) + ": COLUMN DOWELS", x, y - th, th);
            // "%%c" is the CAD control code for the diameter symbol.
            cad.Text("%%c" + Math.Round(o.DowelDiameter) + " MIN, SAME SIZE AND NUMBER AS COLUMN BARS", x, bot - 1.5 * th, 0.8 * th);
            cad.Text("90 DEG HOOK 12db = " + FoundationPlanDrawer.Cm(12 * o.DowelDiameter) + " cm ON THE BOTTOM MESH", x, bot - 2.7 * th, 0.8 * th);
            if (FoundationSeismic.DowelClause != null)
                cad.Text("COLUMN HOOPS CONTINUED 300 mm INTO THE FOOTING (9-20-9-2-3)", x, bot - 3.9 * th, 0.8 * th);
            // x moves past whichever is wider: the drawing, or about 30 characters at 0.8·th.
            x += Math.Max(w, 30 * th * 0.8) + 3 * th;
        }

        // Only rectangular two-way isolated footings that need the band rule get a detail, one per
        // type.
        foreach (FoundationType t in types.Where(q => q.Kind == FoundationKind.Isolated && q.TwoWay
                 && Mabhas9Foundation.NeedsBandDistribution(q.LongSide, q.ShortSide)))
        {
            // Plan of the footing at the detail scale with the central band as wide as the short side.
            double s = FoundationListofer.MeshSpacing(t, o), gamma = Mabhas9Foundation.GammaS(t.LongSide, t.ShortSide);
            // For beta = 1.5, gamma = 2/2.5 = 0.8; with 10 bars across, ceil(8.0) = 8 go in the
            // central band and 2 outside it.
            int all = FoundationListofer.Count(t.LongSide, o.CoverBottom, s), band = (int)Math.Ceiling(gamma * all);
            // Both sides are halved, so the footing plan is drawn at half the detail scale.
            double l = t.LongSide * k / 2, b = t.ShortSide * k / 2, top = y - 2 * th;
            cad.Layer("FORG_FOUNDATION", 5);
            cad.Rectangle(x, top - b, x + l, top);
            cad.Layer("FORG_BAR_BOT_LINE", 3);
            // The central band is a square as wide as the short side, centered along the long
            // side.
            cad.Rectangle(x + (l - b) / 2, top - b, x + (l + b) / 2, top);
            cad.Layer("FORG_TEXT", 7);
            cad.Text("DETAIL " + (++count) + ": " + t.Tag + " SHORT-DIRECTION BARS (9-15-3-3-3)", x, y - th, th);
            cad.Text("gamma_s = 2/(beta+1) = " + gamma.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                + ": " + band + " OF " + all + " BARS IN THE CENTRAL BAND " + FoundationPlanDrawer.Cm(t.ShortSide) + " cm", x, top - b - 1.5 * th, 0.8 * th);
            cad.Text("THE OTHER " + (all - band) + " BARS SPREAD EVENLY OUTSIDE IT", x, top - b - 2.7 * th, 0.8 * th);
            x += Math.Max(l, 40 * th * 0.8) + 3 * th;
        }

        if (m.GradeBeams.Count > 0)
        {
            // Only the deepest grade beam is drawn, as the typical section.
            GradeBeam g = m.GradeBeams.OrderByDescending(q => q.Depth).First();
            double bw = g.Width * k, d = g.Depth * k, c = 50 * k, top = y - 2 * th;
            // Tie spacing is half the beam width, but never more than 300 mm.
            double s = Math.Min(g.Width / 2, 300);
            cad.Layer("FORG_BEAM", 2);
            cad.Rectangle(x, top - d, x + bw, top);
            cad.Layer("FORG_TIE", 8);
            cad.Rectangle(x + c, top - d + c, x + bw - c, top - c);
            cad.Layer("FORG_TEXT", 7);
            cad.Text("DETAIL " + (++count) + ": TIE BEAM " + g.Section + " " + FoundationPlanDrawer.Cm(g.Width) + "x" + FoundationPlanDrawer.Cm(g.Depth), x, y - th, th);
            cad.Text("TIES %%c" + Math.Round(o.StirrupDiameter) + "@" + FoundationPlanDrawer.Cm(s) + " MAX = MIN(b/2, 30 cm) (9-20-9-4)", x, top - d - 1.5 * th, 0.8 * th);
        }
        // The count includes only the details actually drawn, from zero to two plus the number of
        // band footings.
        return count;
    }
}
