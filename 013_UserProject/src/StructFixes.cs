using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// اصلاحاتِ فرم پیش از ساختِ مدل، مثلِ «BeamSnap=0.4»: سرِ تیری که تا این فاصله (متر) از ستون
/// یا محورِ دیوارِ برشی مانده، به آن می‌رسد (خودِ برنامه فقط تا ۱۰ سانت می‌چسباند).
/// </summary>
public static class StructFixes
{
    public static List<string> Apply(List<StructSheet> sheets, string text, Action<string> log)
    {
        var done = new List<string>();
        foreach (var part in (text ?? "").Split(new[] { ';', '\n', '،' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=');
            double d;
            if (kv.Length != 2 || !string.Equals(kv[0].Trim(), "BeamSnap", StringComparison.OrdinalIgnoreCase)
                || !double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d <= 0)
            { log("اصلاحِ فرم شناخته نشد: " + part.Trim()); continue; }
            int moved = 0;
            foreach (var s in sheets)
                foreach (var bm in s.Beams)
                {
                    P a = Reach(bm.A, s, d), c = Reach(bm.B, s, d);
                    if (Geo.Dist(a, bm.A) > 1e-9 || Geo.Dist(c, bm.B) > 1e-9) moved++;
                    bm.A = a; bm.B = c;
                }
            done.Add(string.Format(CultureInfo.InvariantCulture, "اصلاحِ فرم: سرِ {0} تیر تا {1:0.##} m به ستون یا دیوار رسانده شد.", moved, d));
        }
        return done;
    }

    /// <summary>The nearest column centre, or the nearest point of a wall axis, within d of p; else p.</summary>
    static P Reach(P p, StructSheet s, double d)
    {
        var col = s.Columns.OrderBy(c => Geo.Dist(c.C, p)).FirstOrDefault();
        if (col != null && Geo.Dist(col.C, p) <= d) return col.C;
        var w = s.Walls.OrderBy(x => Geo.SegDist(p, x.A, x.B)).FirstOrDefault();
        if (w == null || Geo.SegDist(p, w.A, w.B) > d) return p;
        double l2 = Math.Pow(Geo.Dist(w.A, w.B), 2);
        double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - w.A.X) * (w.B.X - w.A.X) + (p.Y - w.A.Y) * (w.B.Y - w.A.Y)) / l2));
        return w.A + (w.B - w.A) * t;
    }
}
