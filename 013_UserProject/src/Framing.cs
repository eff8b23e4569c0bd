using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public static class Framing
{
    static P Mid(P a, P b) { return new P((a.X + b.X) / 2, (a.Y + b.Y) / 2); }
    /// <summary>
    /// تیر در امتدادِ محورهای شبکه (θ و θ+۹۰). در هر جهت نزدیک\u200Cترین نقطهٔ هم\u200Cراستا
    /// با نقطهٔ فعلی جفت می\u200Cشود = تیر. تیرهای متقاطع یا گذرنده از روی ستونِ دیگر حذف می\u200Cشوند.
    /// </summary>
    public static List<Beam> ProposeBeams(List<Column> cols, List<ShearWall> walls, Raster land, double maxSpan)
    {
        // نقطه\u200Cهایِ تکیه = ستون\u200Cها (تیر از ستون می\u200Cآید، به ستون می\u200Cرود)
        // دو سرِ دیوارها هم تکیه\u200Cگاه هستند
        var nodes = cols.Select(c => c.C).ToList();
        foreach (var w in walls) { nodes.Add(w.A); nodes.Add(w.B); }
        double ax = GridAxis(nodes);
        var pairs = new HashSet<long>();
        for (int i = 0; i < nodes.Count; i++)
        {
            for (int r = 0; r < 4; r++)
            {
                // r = 0..3 gives four directions: the grid axis, then 90°, 180° and 270° from it.
                double th = ax + r * Math.PI / 2, ct = Math.Cos(th), st = Math.Sin(th);
                int best = -1; double bestKey = double.MaxValue;
                for (int j = 0; j < nodes.Count; j++)
                {
                    if (j == i) continue;
                    P d = nodes[j] - nodes[i];
                    double along = d.X * ct + d.Y * st;
                    double perp = Math.Abs(-d.X * st + d.Y * ct);
                    // 0.30 m also skips nodes that coincide with node i.
                    if (along <= 0.30) continue;       // پشت سر یا روی خودش
                    // perp > along means the node is outside the ±45° cone, so it belongs to a
                    // neighbouring direction.
                    if (perp > along) continue;        // اِج برای آن دسته است
                    if (d.Len > maxSpan + 0.5) continue;
                    // نزدیک\u200Cترین موردِ هم\u200Cراستا — در این دسته فقط همسایهٔ اول می\u200Cنشیند
                    double key = along + 2 * perp;
                    if (key < bestKey) { bestKey = key; best = j; }
                }
                if (best >= 0)
                {
                    int lo = Math.Min(i, best), hi = Math.Max(i, best);
                    // The key is order-independent, so a pair found from both ends counts once.
                    // This requires fewer than 100000 nodes.
                    pairs.Add(lo * 100000L + hi);
                }
            }
        }
        var beams = new List<Beam>();
        // Shorter pairs are accepted first, so where two candidates cross, the shorter one wins.
        foreach (long k in pairs.OrderBy(k => Geo.Dist(nodes[(int)(k / 100000)], nodes[(int)(k % 100000)])))
        {
            P a = nodes[(int)(k / 100000)], b = nodes[(int)(k % 100000)];
            // روی زمین باشد
            if (!OnLand(land, a, b)) continue;
            // با تیرهای پذیرفته\u200Cشده وسط تقاطع نداشته باشد و از روی ستونِ دیگری نگذرد
            if (beams.Any(x => Geo.Crosses(x.A, x.B, a, b) && Geo.Dist(x.A,a)>0.05 && Geo.Dist(x.A,b)>0.05 && Geo.Dist(x.B,a)>0.05 && Geo.Dist(x.B,b)>0.05)) continue;
            // Rejects a beam passing within 25 cm of any node other than its own ends.
            if (nodes.Any(n => Geo.Dist(n, a) > 0.05 && Geo.Dist(n, b) > 0.05 && Geo.SegDist(n, a, b) < 0.25)) continue;
            beams.Add(new Beam { A = a, B = b });
        }
        // Ids are 1-based, in acceptance order.
        for (int i = 0; i < beams.Count; i++) beams[i].Id = i + 1;
        return beams;
    }

    /// <summary>
    /// محورِ شبکهٔ ستون\u200Cها: زاویهٔ هر نقطه تا نزدیک\u200Cترین نقطهٔ دیگرش (دورتر از ۳۰ سانتی\u200Cمتر)
    /// به بازهٔ ۴۵- تا ۴۵+ درجه برده می\u200Cشود. میانه = محور.
    /// </summary>
    public static double GridAxis(List<P> nodes)
    {
        List<double> ang = new List<double>();
        for (int i = 0; i < nodes.Count; i++)
        {
            int best = -1; double bestD = double.MaxValue;
            // Neighbours closer than 0.30 m are ignored. A node with no farther neighbour
            // contributes no angle.
            for (int j = 0; j < nodes.Count; j++) if (j != i && Geo.Dist(nodes[i], nodes[j]) < bestD && Geo.Dist(nodes[i], nodes[j]) > 0.30) { bestD = Geo.Dist(nodes[i], nodes[j]); best = j; }
            if (best < 0) continue;
            P d = nodes[best] - nodes[i];
            double a = Math.Atan2(d.Y, d.X) % (Math.PI / 2);
            if (a < 0) a += Math.PI / 2;
            // Folds into [-45°, 45°]. For example, 100° becomes 10° and 80° becomes -10°. The
            // median then resists outliers.
            if (a > Math.PI / 4) a -= Math.PI / 2;
            ang.Add(a);
        }
        // With no usable pair, the axis is 0.
        if (ang.Count == 0) return 0;
        ang.Sort();
        return ang[ang.Count / 2];
    }

    /// <summary>
    /// تیرهای کشیدهٔ کاربر — دو سرِ هر تیر روی ستون/دیوار می\u200Cنشیند و تیرهای کوتاه\u200Cتر
    /// از ۲۰ سانتی\u200Cمتر حذف می\u200Cشوند (دهانه و زمین در Check).
    /// </summary>
    public static List<Beam> SnapUserBeams(List<Seg> segs, List<Column> cols, List<ShearWall> walls)
    {
        StructSheet shadow = new StructSheet { Columns = cols, Walls = walls };
        Func<P,P> snap = p => LayeredBuilding.Snap(p, shadow);
        // The 0.2 filter applies after snapping, so a segment whose ends snap together is dropped.
        var beams = segs.Select(s => new Beam { A = snap(s.A), B = snap(s.B) }).Where(b => b.Span > 0.2).ToList();
        for (int i = 0; i < beams.Count; i++) beams[i].Id = i + 1;
        return beams;
    }
    static bool OnLand(Raster land, P a, P b)
    {
        double len = Geo.Dist(a, b);
        // Samples every 20 cm, with at least 3 samples. At least 90% must be on land. A 5 m beam
        // gives 26 samples and needs 24.
        int n = Math.Max(2, (int)(len / 0.2));
        int ok = 0;
        for (int k = 0; k <= n; k++)
        {
            P p = a + (b - a) * ((double)k / n);
            if (land.At(p) != 0) ok++;
        }
        return ok >= 0.9 * (n + 1);
    }

    /// <summary>پیوستگیِ تیر: تعداد سرهایی که تیرِ هم\u200Cراستای دیگری به آن می\u200Cرسد.</summary>
    public static void MarkContinuity(List<Beam> beams)
    {
        foreach (Beam b in beams)
        {
            if (b.IsNone) continue;
            int c = 0;
            // Counted per end, so the result is 0 to 2. The other beam must share that end within
            // 5 cm and lie within 10°. N-beams neither receive nor give continuity.
            foreach (P end in new[] { b.A, b.B })
                if (beams.Any(o => !object.ReferenceEquals(o, b) && !o.IsNone && (Geo.Dist(o.A, end) < 0.05 || Geo.Dist(o.B, end) < 0.05) && PlanReader.AngDiff(new Seg(o.A,o.B).Angle, new Seg(b.A,b.B).Angle) < 10 * Math.PI / 180))
                    c++;
            b.ContinuousEnds = c; // (۰ تا ۲)
        }
    }

    /// <summary>تیرِ N (N-Beam = بدون تیر) — در هر بخش از لب‌های حلقه که در عمل تیر/دیوار ندارند، وقتی طول معتبر باشد.</summary>
    public static List<Beam> NoneEdges(List<Ring> rings, List<Beam> beams, List<ShearWall> walls, int startId, string reason)
    {
        var outNones = new List<Beam>();
        foreach (var ring in rings)
        {
            var pts = ring.Points;
            for (int i = 0; i < pts.Count; i++)
            {
                P a = pts[i], b = pts[(i+1)%pts.Count];
                double len = Geo.Dist(a,b);
                // Edges shorter than 0.30 m are skipped. The others are sampled every 10 cm.
                if (len < 0.30) continue;
                int n = Math.Max(2, (int)(len/0.10));
                int runS = -1;
                for (int k = 0; k <= n; k++)
                {
                    P p = a + (b-a)*((double)k/n);
                    // Coverage uses 0.40 m. Run ends are then moved back or forward until a member
                    // is within 5 cm, so the N-beam reaches the covering member instead of
                    // stopping 40 cm short.
                    bool cov = Near(p, beams, walls, 0.40);
                    if (!cov && runS<0) { runS=k; while(runS>0 && !Near(a+(b-a)*((double)runS/n), beams, walls, 0.05)) runS--; }
                    if (cov || k==n)
                    {
                        if (runS>=0)
                        {
                            // A run still open at k == n includes the last sample.
                            int runE = cov ? k-1 : k;
                            // انتها را تا رسیدن به تیر/دیوارِ پوشاننده جلو می‌بریم
                            if (cov) while(runE<n && !Near(a+(b-a)*((double)runE/n), beams, walls, 0.05)) runE++;
                            P s = a + (b-a)*((double)runS/n);
                            P e = a + (b-a)*((double)runE/n);
                            if (Geo.Dist(s, e) >= 0.30)
                                outNones.Add(new Beam { Id = startId + outNones.Count, A = s, B = e, IsNone = true, NoneReason = reason });
                            runS = -1;
                        }
                    }
                }
            }
        }
        return outNones;
    }
    static bool Near(P p, List<Beam> beams, List<ShearWall> walls, double tol)
    {
        // N-beams never count as cover.
        return beams.Any(x => !x.IsNone && Geo.SegDist(p, x.A, x.B) < tol) ||
               walls.Any(w => Geo.SegDist(p, w.A, w.B) < tol);
    }

    // ---------------------------------------------------------------
    // بازبینی و دانشِ بارگذاری
    // ---------------------------------------------------------------
    /// <summary>
    /// هشدارهای همراه با نقطه. همهٔ آستانه\u200Cها تعیین\u200Cکنندهٔ ساختاری نیستند:
    /// «بررسی شود» هستند تا کاربر لحظه\u200Cای در نقشه محل دقیق را ببیند.
    /// </summary>
    public static List<Warning> Check(List<Column> cols, List<ShearWall> walls, List<Beam> beams,
        Raster land, double maxSpan, List<P> coverPoints)
    {
        var w = new List<Warning>();
        // ستون چسبیده به خط زمین / زمین بیرون
        for (int i = 0; i < cols.Count; i++)
        {
            Column c = cols[i];
            // Checks 9 points of the body (corners, edge midpoints, centre), rotated by Ang, with
            // each side at least 0.3 m. Any point off land gives one warning.
            double hb = Math.Max(c.B, 0.3)/2, hh = Math.Max(c.H, 0.3)/2;
            bool off = false;
            foreach (int sx in new[] { -1, 0, 1 }) foreach (int sy in new[] { -1, 0, 1 })
                if (land.At(c.C + Geo.Rotate(new P(sx*hb, sy*hh), c.Ang)) == 0) off = true;
            if (off) w.Add(new Warning(c.C, c.Label + ": بدنهٔ ستون بیرونِ زمین/ردپاست"));
            // Each pair is checked once (j > i). A column close to k others gets k warnings at its
            // own centre.
            for (int j = i + 1; j < cols.Count; j++)
            {
                double d = Geo.Dist(c.C, cols[j].C);
                if (d < 2.0) w.Add(new Warning(c.C, string.Format(CultureInfo.InvariantCulture,
                    "{0} و {1}: فاصلهٔ محور {2:0.00} متر — کمتر از حداقلِ {3:0.0} متر", c.Label, cols[j].Label, d, 2.0)));
            }
        }
        // دهانهٔ بزرگ
        foreach (var b in beams)
        {
            if (b.IsNone) continue;
            // The 1e-6 tolerance keeps a span exactly equal to maxSpan from being flagged.
            if (b.Span > maxSpan + 1e-6)
                w.Add(new Warning(Mid(b.A,b.B),
                    string.Format(CultureInfo.InvariantCulture,
                    "{0}: دهانهٔ {1:0.00} متر بیشتر از حداکثرِ {2:0.0} متر برای این سیستمِ سقف", b.Label, b.Span, maxSpan)));
        }
        // تیرِ مورب: ستون\u200Cهای دو سرش هم\u200Cمحور نیستند (معمولاً از نقشهٔ نوار کشیده شده است)
        {
            // The axis here comes from columns only. Wall ends are not included, unlike
            // ProposeBeams.
            double ax = GridAxis(cols.Select(c => c.C).ToList());
            foreach (var b in beams) {
                if (b.IsNone) continue;
                double da = new Seg(b.A, b.B).Angle - ax;
                // Deviation from the nearest multiple of 90°. For example, 30° off the axis stays
                // 30° (flagged), and 80° becomes 10°.
                double dev = Math.Abs(da - Math.Round(da / (Math.PI/2)) * (Math.PI/2));
                if (dev > 20*Math.PI/180) // حدود ۲۰ درجه
                    w.Add(new Warning(Mid(b.A, b.B), string.Format(CultureInfo.InvariantCulture, "{0}: تیرِ مورب ({1:0}° از محورِ شبکه) — ستون\u200Cهای دو سرش هم\u200Cمحور نیستند. اگر عمدی نیست، دو سرِ تیر را در نقشه روی مرکزِ ستون\u200Cهای درست بکشید", b.Label, dev * 180 / Math.PI)));
            }
        }
        // پوششِ سقف: نقاطی که تکیه\u200Cگاه ندارند (کنسولِ بزرگ)
        var segs = beams.Where(x => !x.IsNone).Select(x => new Seg(x.A, x.B)).ToList();
        foreach (var v in walls) segs.Add(new Seg(v.A, v.B));
        int uncovered = 0; P firstUncovered = new P();
        foreach (var q in coverPoints)
            if (!Supported(q, segs)) { if (uncovered == 0) firstUncovered = q; uncovered++; }
        if (uncovered > 0)
            w.Add(new Warning(firstUncovered,
                string.Format(CultureInfo.InvariantCulture, "کنسولِ بیش از {0:0.0} متر در حدودِ {1:0.0} مترمربع از سقف — {2}",
                2.0, uncovered*0.25, "۲۸۰۰ ویرایش ۵ بند ۱-۶-۳ (طره\u200Cی بزرگ\u200Cتر از ۲ متر) و ۳-۹-۵-۲ پ")));
        return w;
    }

    /// <summary>
    /// بیشترین دهانهٔ جوئه: از نقاطِ دال در امتدادِ جوئه تا نزدیک‌ترین تکیه‌گاه
    /// (تیر/دیواری که بیش از ۳۰ درجه با جوئه زاویه دارد) در دو سو.
    /// </summary>
    public static double JoistSpan(List<Beam> beams, List<ShearWall> walls, Raster slab, double joistDeg, out P at)
    {
        at = new P();
        double ang = joistDeg * Math.PI / 180;
        P d = new P(Math.Cos(ang), Math.Sin(ang));
        // Supports must be more than 30° off the joist. ang % π folds the joist direction into the
        // same half-turn as Seg.Angle.
        var supports = beams.Where(x => !x.IsNone && PlanReader.AngDiff(new Seg(x.A, x.B).Angle, ang % Math.PI) > Math.PI / 6)
            .Select(x => new Seg(x.A, x.B)).ToList();
        supports.AddRange(walls.Where(w => PlanReader.AngDiff(new Seg(w.A, w.B).Angle, ang % Math.PI) > Math.PI / 6)
            .Select(w => new Seg(w.A, w.B)));
        if (supports.Count == 0) return 0;
        double best = 0;
        // Checks every 5th pixel in both directions.
        for (int y = 0; y < slab.H; y += 5) for (int x = 0; x < slab.W; x += 5)
        {
            if (slab.Px[y * slab.W + x] == 0) continue;
            P p = slab.World(x, y);
            double a = Ray(p, d, supports), b = Ray(p, d * -1, supports);
            // A point open on either side gives no span, so free overhangs never count here.
            if (double.IsInfinity(a) || double.IsInfinity(b)) continue;
            if (a + b > best) { best = a + b; at = p; }
        }
        return best;
    }
    static double Ray(P p, P d, List<Seg> segs)
    {
        double best = double.PositiveInfinity;
        foreach (var s in segs)
        {
            P u = s.B - s.A;
            // Parallel segments are skipped. t is the distance along d, since d is unit length,
            // and q is the position on the segment. The tolerance lets segment ends count. t >
            // 1e-6 ignores a support passing through p.
            double den = d.X * u.Y - d.Y * u.X;
            if (Math.Abs(den) < 1e-9) continue;
            P ao = s.A - p;
            double t = (ao.X * u.Y - ao.Y * u.X) / den;
            double q = (ao.X * d.Y - ao.Y * d.X) / den;
            if (t > 1e-6 && q >= -1e-6 && q <= 1 + 1e-6 && t < best) best = t;
        }
        return best;
    }

    /// <summary>آیا نقطهٔ سقف تکیه\u200Cگاه دارد — نزدیکِ تیر/دیوار یا میانِ دو تکیه\u200Cگاه در یک امتداد</summary>
    public static bool Supported(P q, List<Seg> beams)
    {
        if (beams.Count == 0) return false;
        // Anything within 2.0 m of a member counts as supported, the same figure as the cantilever
        // warning.
        if (beams.Min(b => Geo.SegDist(q, b.A, b.B)) <= 2.0) return true;
        // گرفته شدن از دو سو (دوطرفه) — محور شبکه نسبت به دادهٔ کاربر
        foreach (double ang in new[] { 0, Math.PI / 2, DominantAngle(beams), DominantAngle(beams) + Math.PI / 2 })
        {
            P d = new P(Math.Cos(ang), Math.Sin(ang));
            bool ahead = false, back = false;
            foreach (var s in beams)
            {
                double t;
                if (RayHit(q, d, s, out t))
                {
                    // t is unbounded here. A hit at t == 0 counts as behind.
                    if (t > 0) ahead = true; else back = true;
                }
                if (ahead && back) return true;
            }
        }
        return false;
    }
    static double DominantAngle(List<Seg> segs)
    {
        var bins = new Dictionary<int, double>();
        foreach (var s in segs)
        {
            // Rounds to whole degrees modulo 90, so perpendicular members share a bin. Bins are
            // weighted by length. For example, 92° goes into bin 2.
            int k = (int)Math.Round(s.Angle * 180 / Math.PI) % 90;
            double old; bins.TryGetValue(k, out old); bins[k] = old + s.Length;
        }
        // With no segments, the angle is 0.
        return bins.Count == 0 ? 0 : bins.OrderByDescending(kv => kv.Value).First().Key * Math.PI / 180;
    }
    static bool RayHit(P q, P d, Seg s, out double t)
    {
        t = 0;
        P u = s.B - s.A;
        double den = d.X * u.Y - d.Y * u.X;
        if (Math.Abs(den) < 1e-9) return false;
        P ao = s.A - q;
        t = (ao.X * u.Y - ao.Y * u.X) / den;
        double p = (ao.X * d.Y - ao.Y * d.X) / den;
        return p >= -1e-6 && p <= 1 + 1e-6;
    }
}
