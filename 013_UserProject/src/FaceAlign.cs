using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// لبهٔ ثابتِ مرزِ ساختمان: وجهِ بیرونیِ ستونِ لبه و تیرِ نما روی لبهٔ سقف می‌ماند و عضو با ارتقای مقطع
/// به داخل بزرگ می‌شود. گره جابه‌جا نمی‌شود؛ نقطهٔ درج و انحراف (offset) آن را نگه می‌دارد.
/// </summary>
public static class FaceAlign
{
    /// <summary>Offset (global) from a column's centre to the middle of its outer faces; zero inside the slab.</summary>
    public static P ColumnOffset(Column c, Func<P, bool> hasSlab)
    {
        P u = new P(Math.Cos(c.Ang), Math.Sin(c.Ang)), v = new P(-u.Y, u.X), off = new P(0, 0);
        foreach (var ax in new[] { Tuple.Create(u, c.B / 2), Tuple.Create(v, c.H / 2) })
        {
            bool plus = hasSlab(c.C + ax.Item1 * (ax.Item2 + 0.2)), minus = hasSlab(c.C - ax.Item1 * (ax.Item2 + 0.2));
            if (plus != minus) off = off + ax.Item1 * (plus ? -ax.Item2 : ax.Item2);
        }
        return off;
    }

    /// <summary>Offset of an edge beam so that its outer face is flush with the outer faces of its
    /// shifted end columns; zero for a beam inside the slab or between unshifted columns.</summary>
    public static P BeamOffset(Beam bm, Func<P, bool> hasSlab, List<Tuple<Column, P>> shifted)
    {
        double L = bm.Span; if (L < 1e-6) return new P(0, 0);
        P u = (bm.B - bm.A) * (1 / L), n = new P(-u.Y, u.X), mid = (bm.A + bm.B) * 0.5;
        bool plus = hasSlab(mid + n * 0.3), minus = hasSlab(mid - n * 0.3);
        if (plus == minus) return new P(0, 0);
        P outward = plus ? n * -1 : n;
        // The outer face of the end columns along the outward normal; the beam's face goes there.
        var faces = shifted.Where(t => Geo.Dist(t.Item1.C, bm.A) < 0.05 || Geo.Dist(t.Item1.C, bm.B) < 0.05)
                           .Select(t => t.Item2.X * outward.X + t.Item2.Y * outward.Y).Where(d => d > 1e-4).ToList();
        return faces.Count == 0 ? new P(0, 0) : outward * faces.Max();
    }

    /// <summary>Sets the cardinal point on the offset side (top of the section for a beam) and the
    /// offset itself at both ends; 1 when set, 0 otherwise.</summary>
    public static int Apply(cSapModel sap, string frame, P offset, bool beam)
    {
        double len = offset.Len; if (len < 1e-4) return 0;
        double ang = 0; bool adv = false;
        sap.FrameObj.GetLocalAxes(frame, ref ang, ref adv);
        string p1 = "", p2 = ""; double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
        sap.FrameObj.GetPoints(frame, ref p1, ref p2);
        sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
        sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
        // Local 2 and 3 in plan: for a column 2 is along the angle and 3 across it; for a beam 2 is
        // vertical and 3 lies across the beam in plan.
        P ax2, ax3;
        if (beam) { double l = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)); ax2 = new P(0, 0); ax3 = new P((y2 - y1) / l, -(x2 - x1) / l); }
        else { double a = ang * Math.PI / 180; ax2 = new P(Math.Cos(a), Math.Sin(a)); ax3 = new P(-ax2.Y, ax2.X); }
        double d2 = offset.X * ax2.X + offset.Y * ax2.Y, d3 = offset.X * ax3.X + offset.Y * ax3.Y;
        int row = beam ? 2 : (d2 > 1e-4 ? 2 : d2 < -1e-4 ? 0 : 1);          // bottom, middle, top along 2
        int col = d3 > 1e-4 ? 2 : d3 < -1e-4 ? 0 : 1;                     // left, centre, right along 3
        double[] o1 = { offset.X, offset.Y, 0 }, o2 = { offset.X, offset.Y, 0 };
        return sap.FrameObj.SetInsertionPoint(frame, row * 3 + col + 1, false, true, ref o1, ref o2, "Global") == 0 ? 1 : 0;
    }
}
