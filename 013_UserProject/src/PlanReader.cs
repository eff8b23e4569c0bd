/*
 * Reads a raw architectural DXF into sheet plans. ReadSheets converts to metres, groups all
 * segments into separate clusters, numbers the clusters from left to right, and drops small
 * clusters and crossed-out sheets. For each sheet it shifts segments to the sheet origin, sorts
 * them by layer name, pairs parallel plain lines into walls, and builds the footprint raster and
 * its outer rings. PlanLayout separately parses the columns, walls and beams the user typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>دیوار یا پنجرهٔ پلانِ معماری: محور از A تا B، ضخامت T.</summary>
public class SheetWall : Seg
{
    /// <summary>
    /// T is the distance between the two paired lines, and it is 0 for windows.
    /// </summary>
    public double T;
    public bool IsWindow;
    public SheetWall(P a, P b, double t, bool window) : base(a, b) { T = t; IsWindow = window; }
}

/// <summary>پله: کادرِ چهارگوش و راستای کف‌پله‌ها (رادیان).</summary>
public class SheetStair
{
    public List<P> Box;
    public double TreadAngle;
}

/// <summary>یک پلانِ معماری (شیت): خطوط، دیوارها، پله، داکت و عرصهٔ ساختمان، نسبت به Origin.</summary>
public class SheetPlan
{
    public int Number;
    /// <summary>
    /// Origin is the lower-left corner of the sheet's extent in metres, and every other coordinate
    /// of the sheet is relative to it.
    /// </summary>
    public P Origin;
    public double Width, Height;
    /// <summary>
    /// Core is the footprint raster, with 0.10 m cells.
    /// </summary>
    public Raster Core;
    public List<Ring> CoreRings = new List<Ring>();
    public List<Seg> Segs = new List<Seg>();
    public List<SheetWall> Walls = new List<SheetWall>();
    public List<SheetStair> Stairs = new List<SheetStair>();
    public List<List<P>> Shafts = new List<List<P>>();
    public List<List<P>> OutsideZones = new List<List<P>>();   // yard / street outlines
}

/// <summary>
/// پلانِ معماریِ خام را می‌خواند: هر دستهٔ جدا از خطوط یک شیت است (از چپ به راست شماره می‌خورد)؛
/// شیتی که دو قطرِ سراسری دارد (ضربدری) کنار می‌رود.
/// </summary>
public static class PlanReader
{
    /// <summary>
    /// A layer is tested for windows first, so a name that matches several patterns counts as a
    /// window.
    /// </summary>
    static readonly Regex WindowLayer = new Regex(@"WIN|PENJ|GLAZ|پنجره", RegexOptions.IgnoreCase);
    static readonly Regex StairLayer = new Regex(@"STAIR|PELE|پله", RegexOptions.IgnoreCase);
    static readonly Regex ShaftLayer = new Regex(@"ELEV|ASANS|SHAFT|DUCT|آسانسور|داکت", RegexOptions.IgnoreCase);
    static readonly Regex OutsideLayer = new Regex(@"YARD|HAYAT|STREET|KOOCHE|حیاط|کوچه|خیابان", RegexOptions.IgnoreCase);

    /// <summary>Difference of two undirected line angles (radians), 0..π/2.</summary>
    public static double AngDiff(double a, double b)
    {
        // For example, 10° and 175° differ by 165°, which mod 180° is 165°, so the result is
        // min(165°, 15°) = 15°.
        double d = Math.Abs(a - b) % Math.PI;
        return Math.Min(d, Math.PI - d);
    }

    public static List<SheetPlan> ReadSheets(DxfFile dxf, List<int> skipped, Action<string> log)
    {
        // Drawing unit to metres: $INSUNITS (4 mm, 5 cm), else judged from the extent.
        double k = 1;
        string u;
        // In DXF, $INSUNITS 4 means millimetres and 5 means centimetres; any other value keeps 1
        // and falls through to the extent test.
        if (dxf.Header.TryGetValue("$INSUNITS", out u)) k = u == "4" ? 1e-3 : u == "5" ? 1e-2 : 1;
        var items = new List<Tuple<Seg, string, DxfEntity>>();
        foreach (var e in dxf.Entities)
            foreach (var s in DxfFile.Segments(new[] { e }, double.MaxValue, true))
                items.Add(Tuple.Create(s, (e.Layer ?? "").Trim(), e));
        // A drawing with no segments gives no sheets and adds nothing to skipped.
        if (items.Count == 0) return new List<SheetPlan>();
        if (k == 1)
        {
            double ext = Math.Max(items.Max(t => Math.Max(t.Item1.A.X, t.Item1.B.X)) - items.Min(t => Math.Min(t.Item1.A.X, t.Item1.B.X)),
                                  items.Max(t => Math.Max(t.Item1.A.Y, t.Item1.B.Y)) - items.Min(t => Math.Min(t.Item1.A.Y, t.Item1.B.Y)));
            // An extent above 20000 is treated as millimetres and one above 2000 as centimetres,
            // otherwise as metres; a 15000-wide plan becomes 15 m.
            k = ext > 20000 ? 1e-3 : ext > 2000 ? 1e-2 : 1;
        }
        if (k != 1) items = items.Select(t => Tuple.Create(new Seg(t.Item1.A * k, t.Item1.B * k), t.Item2, t.Item3)).ToList();

        var sheets = new List<SheetPlan>();
        int number = 0;
        // The gap is 3 m after scaling, and clusters are ordered by their left edge.
        foreach (var cl in Cluster(items, 3.0).OrderBy(c => c.Min(t => Math.Min(t.Item1.A.X, t.Item1.B.X))))
        {
            double x0 = cl.Min(t => Math.Min(t.Item1.A.X, t.Item1.B.X)), x1 = cl.Max(t => Math.Max(t.Item1.A.X, t.Item1.B.X));
            double y0 = cl.Min(t => Math.Min(t.Item1.A.Y, t.Item1.B.Y)), y1 = cl.Max(t => Math.Max(t.Item1.A.Y, t.Item1.B.Y));
            // Such clusters are skipped before numbering, so they take no sheet number.
            if (x1 - x0 < 2 || y1 - y0 < 2) continue;          // a title or a note, not a plan
            // Crossed-out sheets still take a number, which is what goes into skipped.
            number++;
            // Crossed out: two lines that span the sheet corner to corner.
            if (cl.Count(t => Math.Abs(t.Item1.B.X - t.Item1.A.X) > 0.8 * (x1 - x0) && Math.Abs(t.Item1.B.Y - t.Item1.A.Y) > 0.8 * (y1 - y0)) >= 2) { skipped.Add(number); continue; }
            var org = new P(x0, y0);
            var sp = new SheetPlan { Number = number, Origin = org, Width = x1 - x0, Height = y1 - y0 };
            foreach (var t in cl) sp.Segs.Add(new Seg(t.Item1.A - org, t.Item1.B - org));
            var plain = new List<Seg>();
            // Segs index i matches cl index i because Segs was filled in cluster order.
            for (int i = 0; i < cl.Count; i++)
            {
                var s = sp.Segs[i]; string layer = cl[i].Item2;
                // Windows shorter than 0.3 m are dropped; stair, shaft and outside lines stay out
                // of wall pairing but remain in Segs and so in the footprint.
                if (WindowLayer.IsMatch(layer)) { if (s.Length >= 0.3) sp.Walls.Add(new SheetWall(s.A, s.B, 0, true)); }
                else if (!StairLayer.IsMatch(layer) && !ShaftLayer.IsMatch(layer) && !OutsideLayer.IsMatch(layer)) plain.Add(s);
            }
            sp.Walls.AddRange(PairWalls(plain));
            // Distinct makes an entity that produced several segments be processed once, and its
            // raw vertices need the same scale and shift as the segments.
            foreach (var e in cl.Select(t => t.Item3).Distinct().Where(x => x.Type == "LWPOLYLINE" && x.Closed))
            {
                var poly = e.Vertices().Select(p => p * k - org).ToList();
                if (poly.Count < 3) continue;
                string layer = e.Layer ?? "";
                if (StairLayer.IsMatch(layer))
                {
                    var box = Box(poly);
                    // Treads: the most common direction of the stair lines inside the box.
                    var inside = sp.Segs.Where(s => Geo.InPolygon(box, s.Mid) && s.Length > 0.5).ToList();
                    // Segments longer than 0.5 m with their midpoint in the box are grouped into
                    // 5° bins, and the first segment of the fullest bin gives the angle; with no
                    // such lines, the box's bottom edge is used, which gives 0.
                    double ang = inside.Count > 0 ? inside.GroupBy(s => Math.Round(s.Angle * 180 / Math.PI / 5)).OrderByDescending(g => g.Count()).First().First().Angle
                        : new Seg(box[0], box[1]).Angle;
                    sp.Stairs.Add(new SheetStair { Box = box, TreadAngle = ang });
                }
                else if (ShaftLayer.IsMatch(layer)) sp.Shafts.Add(Box(poly));
                else if (OutsideLayer.IsMatch(layer)) sp.OutsideZones.Add(poly);
            }
            sp.Core = Footprint(sp);
            // Only rings that are not holes are kept.
            sp.CoreRings = sp.Core.Rings(0.12).Where(r => !r.IsHole).ToList();
            sheets.Add(sp);
            log("شیتِ " + number + ": " + sp.Walls.Count(w => !w.IsWindow) + " دیوار، " + sp.Walls.Count(w => w.IsWindow) + " پنجره، " + sp.Stairs.Count + " پله، " + sp.Shafts.Count + " داکت.");
        }
        return sheets;
    }

    /// <summary>Parallel lines 8–45 cm apart that overlap along at least 30 cm make one wall.</summary>
    static List<SheetWall> PairWalls(List<Seg> segs)
    {
        // Pairing is greedy: each unused segment of at least 0.3 m takes the closest unused
        // segment within 2° of parallel that is 0.08–0.45 m away and overlaps it by at least 0.3
        // m.
        var walls = new List<SheetWall>();
        var used = new HashSet<int>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used.Contains(i) || segs[i].Length < 0.3) continue;
            var a = segs[i]; P u = (a.B - a.A) * (1 / a.Length), n = new P(-u.Y, u.X);
            int best = -1; double bestT = double.MaxValue; double s0 = 0, s1 = 0;
            for (int j = 0; j < segs.Count; j++)
            {
                if (j == i || used.Contains(j) || AngDiff(a.Angle, segs[j].Angle) > 2 * Math.PI / 180) continue;
                var b = segs[j];
                // t is the perpendicular distance from the candidate's midpoint to the line of a.
                double t = Math.Abs((b.Mid.X - a.A.X) * n.X + (b.Mid.Y - a.A.Y) * n.Y);
                if (t < 0.08 || t > 0.45 || t >= bestT) continue;
                double pa = (b.A.X - a.A.X) * u.X + (b.A.Y - a.A.Y) * u.Y, pb = (b.B.X - a.A.X) * u.X + (b.B.Y - a.A.Y) * u.Y;
                // The candidate's ends are projected onto a, and the overlap is clamped to a's own
                // length.
                double lo = Math.Max(0, Math.Min(pa, pb)), hi = Math.Min(a.Length, Math.Max(pa, pb));
                if (hi - lo < 0.3) continue;
                best = j; bestT = t; s0 = lo; s1 = hi;
            }
            if (best < 0) continue;
            used.Add(i); used.Add(best);
            // For lines on y = 0 and y = 0.2 that overlap from x = 0 to 4, the wall axis runs
            // along y = 0.1 from x = 0 to 4, with T = 0.2.
            double side = Math.Sign((segs[best].Mid.X - a.A.X) * n.X + (segs[best].Mid.Y - a.A.Y) * n.Y);
            P shift = n * (side * bestT / 2);
            walls.Add(new SheetWall(a.A + u * s0 + shift, a.A + u * s1 + shift, bestT, false));
        }
        return walls;
    }

    /// <summary>The building's footprint: everything the outside cannot reach through the drawn lines
    /// once gaps up to about 1.2 m (doors) are closed.</summary>
    static Raster Footprint(SheetPlan sp)
    {
        // The raster reaches 1 m past the sheet on every side, so the flood fill has a clear
        // outside border.
        var r = new Raster(-1, -1, sp.Width + 1, sp.Height + 1, 0.10);
        foreach (var s in sp.Segs)
        {
            // Sampling every half cell means no cell crossed by a segment is missed.
            int n = Math.Max(1, (int)Math.Ceiling(s.Length / (r.Res / 2)));
            for (int i = 0; i <= n; i++)
            {
                P p = s.A + (s.B - s.A) * ((double)i / n);
                int x = (int)Math.Floor((p.X - r.X0) / r.Res), y = (int)Math.Floor((p.Y - r.Y0) / r.Res);
                if (x >= 0 && y >= 0 && x < r.W && y < r.H) r.Px[y * r.W + x] = 1;
            }
        }
        // Lines are thickened before the flood so that narrow openings block it, and Erode(6) at
        // the end takes the same margin back off the footprint.
        var wall = r.Dilate(6);
        var outside = new bool[r.W * r.H];
        var stack = new Stack<int>();
        // The flood starts from every border cell and spreads to the four neighbours, using an
        // explicit stack instead of recursion.
        for (int x = 0; x < r.W; x++) { stack.Push(x); stack.Push((r.H - 1) * r.W + x); }
        for (int y = 0; y < r.H; y++) { stack.Push(y * r.W); stack.Push(y * r.W + r.W - 1); }
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            if (outside[i] || wall.Px[i] != 0) continue;
            outside[i] = true;
            int x = i % r.W, y = i / r.W;
            if (x > 0) stack.Push(i - 1); if (x < r.W - 1) stack.Push(i + 1);
            if (y > 0) stack.Push(i - r.W); if (y < r.H - 1) stack.Push(i + r.W);
        }
        var core = r.Blank();
        // Whatever the flood did not reach becomes the footprint.
        for (int i = 0; i < core.Px.Length; i++) core.Px[i] = outside[i] ? 0 : 1;
        return core.Erode(6);
    }

    static List<P> Box(List<P> poly)
    {
        double x0 = poly.Min(p => p.X), x1 = poly.Max(p => p.X), y0 = poly.Min(p => p.Y), y1 = poly.Max(p => p.Y);
        return new List<P> { new P(x0, y0), new P(x1, y0), new P(x1, y1), new P(x0, y1) };
    }

    /// <summary>
    /// Uses union-find over segment bounding boxes, each grown by gap on every side, so segments up
    /// to 2 × gap apart join the same cluster.
    /// </summary>
    static List<List<Tuple<Seg, string, DxfEntity>>> Cluster(List<Tuple<Seg, string, DxfEntity>> items, double gap)
    {
        int n = items.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        Func<int, int> find = null;
        find = i => parent[i] == i ? i : parent[i] = find(parent[i]);
        var box = items.Select(t => new[] { Math.Min(t.Item1.A.X, t.Item1.B.X) - gap, Math.Min(t.Item1.A.Y, t.Item1.B.Y) - gap,
                                            Math.Max(t.Item1.A.X, t.Item1.B.X) + gap, Math.Max(t.Item1.A.Y, t.Item1.B.Y) + gap }).ToArray();
        var order = Enumerable.Range(0, n).OrderBy(i => box[i][0]).ToArray();
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n && box[order[b]][0] <= box[order[a]][2]; b++)
            {
                int i = order[a], j = order[b];
                if (box[i][1] > box[j][3] || box[j][1] > box[i][3]) continue;
                int ri = find(i), rj = find(j);
                // Union by attaching one root to the other, with path compression in find.
                if (ri != rj) parent[ri] = rj;
            }
        return Enumerable.Range(0, n).GroupBy(find).Select(g => g.Select(i => items[i]).ToList()).ToList();
    }
}

/// <summary>
/// ستون‌ها، دیوارها و تیرهایی که کاربر روی پلان کشیده، از متنِ فرم:
/// «S=شیت;C=x,y,b,h,زاویه|…;W=x1,y1,x2,y2,t|…;B=x1,y1,x2,y2|…» (متر و درجه).
/// </summary>
public class PlanLayout
{
    public class Col { public double X, Y, B, H, AngDeg; }
    public class Line { public double X1, Y1, X2, Y2, T; }
    public int Sheet = 1;
    public List<Col> Columns = new List<Col>();
    public List<Line> Walls = new List<Line>();
    public List<Line> Beams = new List<Line>();

    /// <summary>
    /// Parts are split on ';', the key comes before '=', items are split on '|' and numbers on ','
    /// using the invariant culture. For example, "S=2;C=1,2,0.4,0.4,0|3,2" gives sheet 2 and two
    /// columns, the second with B, H and angle all 0. An unparseable number is dropped, which moves
    /// the later values one place left.
    /// </summary>
    public static PlanLayout Parse(string text)
    {
        var pl = new PlanLayout();
        foreach (var part in (text ?? "").Split(';'))
        {
            int eq = part.IndexOf('=');
            // A part with no '=' or one that starts with '=' is ignored, as are unknown keys.
            if (eq < 1) continue;
            string key = part.Substring(0, eq).Trim().ToUpperInvariant(), body = part.Substring(eq + 1);
            // An invalid sheet number leaves the default of 1.
            if (key == "S") { int s; if (int.TryParse(body.Trim(), out s)) pl.Sheet = s; continue; }
            foreach (var item in body.Split('|'))
            {
                var v = new List<double>();
                foreach (var f in item.Split(','))
                {
                    double d;
                    if (double.TryParse(f.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) v.Add(d);
                }
                if (key == "C" && v.Count >= 2) pl.Columns.Add(new Col { X = v[0], Y = v[1], B = v.Count > 2 ? v[2] : 0, H = v.Count > 3 ? v[3] : 0, AngDeg = v.Count > 4 ? v[4] : 0 });
                else if ((key == "W" || key == "B") && v.Count >= 4)
                    (key == "W" ? pl.Walls : pl.Beams).Add(new Line { X1 = v[0], Y1 = v[1], X2 = v[2], Y2 = v[3], T = v.Count > 4 ? v[4] : 0 });
            }
        }
        return pl;
    }
}
