/*
 * Computes the line loads that roof edges, balcony edges, drifting snow and stairs place on a
 * story's beams. SnowDriftAtParapet finds roof edges and optional penthouse walls that have roof
 * on their inner side. DriftFrom sizes a triangular drift for each one. The drift then goes either
 * to AlongPerpendicularBeams, when joists run along the edge, or is split between the edge and the
 * interior beam rows parallel to it through Apply. Apply places a uniform load on the beams lying
 * along an edge, loads each stretch only once, and makes IsNone beams for the rest; Subtract does
 * the interval arithmetic behind that bookkeeping. Every result is appended to the shared sm.Lines
 * and sm.Beams, so successive calls add up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>انباشتِ برف، بارِ خطیِ لبه‌ها و بالکن؛ ادامهٔ Building.</summary>
public partial class Building
{
    /// <summary>انباشتِ برف پشتِ جان‌پناهِ بام و کنارِ خرپشته؛ فقط در منطقه‌های ۴ به بالا.</summary>
    internal static void SnowDriftAtParapet(Building b, StoryModel sm, List<Seg> edges, LoadInputs li, Action<string> log,
        List<Seg> pentWalls = null, List<List<P>> pentFoot = null, double pentRise = 0)
    {
        // Drift is computed only for snow zones 4 and above; otherwise, or with no edges, nothing
        // is logged or added.
        if (li.SnowZone < 4 || edges.Count == 0) return;
        var ci = CultureInfo.InvariantCulture;
        double ps = Codes.SnowPs(li.SnowZone);
        // The snow unit weight grows with ground snow. Dividing roof snow by it gives the balanced
        // depth hb: with ps 1.0 the weight is 2.63, and a roof snow of 1.0 gives hb ≈ 0.38 m.
        double swing = 0.43 * ps + 2.2;                     // وزنِ مخصوصِ برف (kN/m³)
        double unit = RoofSnow(li) / swing;                 // ارتفاعِ برفِ متوازن hb (m)
        // Null penthouse lists become empty so the penthouse pass and the onRoof test can use them
        // without null checks.
        pentWalls ??= new List<Seg>(); pentFoot ??= new List<List<P>>();
        // Endpoints of all edges; their projections on an edge's inward normal measure how much
        // roof lies behind that edge.
        var nodes = edges.SelectMany<Seg, P>(e => new[] { e.A, e.B }).ToList();
        var roofZones = sm.Zones.Where(z => z.Kind == "roof" || z.Kind == "roofConsole").ToList();
        // A point counts as roof inside a roof or roof-console zone but outside every penthouse
        // footprint, so drift never reaches under a penthouse.
        Func<P, bool> onRoof = p => roofZones.Any(z => Geo.InPolygon(z.Poly, p)) && !pentFoot.Any(f => Geo.InPolygon(f, p));
        int nJ = 0, nP = 0; int nDrift = 0;
        Func<double, string> f2 = v => v.ToString("0.00", ci);
        // hc is the parapet height left above balanced snow; DriftFrom later caps the drift height
        // at it.
        double hc = li.ParapetHeight - unit;
        // With a parapet of 0 or less neither branch runs and nothing is logged. When hc is under
        // 20 % of hb, the whole parapet pass is skipped with a log line; for example, a 0.4 m
        // parapet with hb 0.38 m gives hc/hb ≈ 0.05.
        if (li.ParapetHeight > 0 && (hc <= 0 || hc / unit < 0.2)) { log("انباشتِ برف پشتِ جان‌پناه لازم نیست: hc/hb = " + f2(hc / unit) + " < 0.2 (بند ۶-۷-۹-۱)."); }
        else if (li.ParapetHeight > 0)
        foreach (var ed in edges)
        {
            // The counter advances before any skip, so each edge's kind tag stays distinct even
            // when earlier edges placed nothing.
            nDrift++;
            // Edges under 0.3 m are ignored, as are edges at least 90 % covered by parallel
            // penthouse walls, which are left to the penthouse pass.
            if (Geo.Dist(ed.A, ed.B) < 0.3) continue;
            if (CoveredBy(ed, pentWalls) >= 0.9) continue;
            // Edges with roof on neither side yield no drift; otherwise n points into the roof.
            if (!Inward(ed, onRoof, out P n)) continue;
            // dn0 and dn1 are the nearest and farthest roof points along n. The fetch passed on is
            // their full spread, at least 6 m, and lu, the roof depth in front of the edge, limits
            // how far the drift may reach.
            double dn0 = nodes.Min(p => Dot(p - ed.A, n)), dn1 = nodes.Max(p => Dot(p - ed.A, n));
            double lu = dn1 - Math.Max(0, dn0);
            if (DriftFrom(b, sm, li, ed, n, Math.Max(6, dn1 - dn0), hc, lu, swing, ps, "پشتِ جان‌پناه", "snowdrift" + nDrift)) nJ++;
        }
        // کنارِ خرپشته: انباشتِ برف پشتِ دیوارِ بلندتر
        double hd = pentRise - unit;
        // The penthouse pass needs walls, a positive rise, and a clear height above hb of at least
        // 20 % of hb.
        if (pentWalls.Count > 0 && pentRise > 0 && hd > 0 && hd / unit >= 0.2)
        {
            var pwNodes = pentWalls.SelectMany(w => new[] { w.A, w.B }).ToList();
            foreach (var w in pentWalls)
            {
                nDrift++;
                // Penthouse walls shorter than 4.5 m produce no drift.
                if (Geo.Dist(w.A, w.B) < 4.5) continue;
                if (!Inward(w, onRoof, out P n)) continue;
                // The fetch is the larger of foot1 and wall0 − foot0, at least 6 m; foot1, the
                // roof depth in front of the wall, limits the drift reach.
                double wall0 = pwNodes.Min(p => Dot(p - w.A, n)), foot0 = nodes.Min(p => Dot(p - w.A, n)), foot1 = nodes.Max(p => Dot(p - w.A, n));
                double lu = Math.Max(6, Math.Max(foot1, wall0 - foot0));
                // Walls with less than 0.3 m of roof in front of them are skipped.
                if (foot1 < 0.3) continue;
                if (DriftFrom(b, sm, li, w, n, lu, hd, foot1, swing, ps, "کنارِ خرپشته", "snowdrift" + nDrift)) nP++;
            }
        }
        // A summary line is logged only when at least one drift was handed on.
        if (nJ + nP > 0) log(string.Format(ci, "انباشتِ برف (مبحث ۶ بند ۶-۷-۱۰): {0} لبهٔ جان‌پناه و {1} وجهِ خرپشته؛ مثلثِ انباشت مثلِ خودِ سقف به تیرها رسید.", nJ, nP));
    }

    /// <summary>مثلثِ انباشتِ برف از لبهٔ e به سوی n؛ بار بینِ لبه و تیرهای موازیِ درونی پخش می‌شود.</summary>
    private static bool DriftFrom(Building b, StoryModel sm, LoadInputs li, Seg e, P n, double lu, double hc, double lr,
        double gamma, double ps, string where, string kind)
    {
        var ci = CultureInfo.InvariantCulture;
        // The drift height comes from fetch lu and ground snow ps, scaled by 0.75, and a
        // non-positive result means no drift. Example: lu 8 m and ps 1.0 give
        // 0.75·(0.12·2·150^0.25 − 0.5) ≈ 0.25 m.
        double hd = 0.75 * (0.12 * Math.Pow(lu, 1.0 / 3.0) * Math.Pow(100 * ps + 50, 0.25) - 0.5);
        if (hd <= 0) return false;
        double w;
        // If the drift fits under hc, its width is 4·hd; otherwise the width becomes 4·hd²/hc and
        // the height is clipped to hc. The width is always capped at 8·hc, so hd 1 and hc 0.5 give
        // 8, capped to 4, with hd 0.5.
        if (hd <= hc) w = 4 * hd;
        else { w = 4 * hd * hd / hc; hd = hc; }
        w = Math.Min(w, 8 * hc);
        // Peak pressure at the edge is unit weight times drift height; q falls linearly to zero at
        // distance w.
        double pd = gamma * hd;
        // reach cuts the triangle where the roof ends, leaving a trapezoid; below 5 cm nothing is
        // placed.
        double reach = Math.Min(w, lr);
        if (reach < 0.05) return false;
        Func<double, double> q = x => pd * (1 - x / w);
        string why = string.Format(ci, "انباشتِ برف {0}: hd {1:0.00} m، w {2:0.00} m، Pd {3:0.00} kN/m² (lu {4:0.0} m{5}) — مبحث ۶ بند ۶-۷-۱۰ و ۶-۷-۹-۱",
            where, hd, w, pd, lu, reach < w ? string.Format(ci, "، ذوزنقه تا {0:0.0} m", reach) : "");
        double L = Geo.Dist(e.A, e.B);
        P u = (e.B - e.A) * (1 / L);
        // The slab system and joist angle are read from the zone 0.3 m inside the edge midpoint,
        // falling back to the input slab system and the building's joist angle.
        P mid = e.A + u * (L / 2) + n * 0.3;
        var zone = sm.Zones.FirstOrDefault(z => Geo.InPolygon(z.Poly, mid));
        string system = zone != null ? (zone.System ?? li.SlabSystem) : li.SlabSystem;
        double joistDeg = zone == null || double.IsNaN(zone.JoistDeg) ? b.JoistAngleDeg : zone.JoistDeg;
        bool joists = system == "joist" || system == "joistDouble";
        // When joists run within 45° of the edge, the drift goes onto perpendicular beams if any
        // exist; otherwise control falls through to the row split below.
        P dir = new P(Math.Cos(joistDeg * Math.PI / 180), Math.Sin(joistDeg * Math.PI / 180));
        // تیرچه موازیِ لبه: بار به تیرهای عمود بر لبه می‌رود
        if (joists && Math.Abs(Dot(dir, u)) > Math.Cos(Math.PI / 4) && AlongPerpendicularBeams(sm, e, u, n, L, reach, q, why, kind)) return true;

        // ردیف‌های تیرِ موازیِ لبه که بیشترِ طولِ لبه را می‌پوشانند
        var rows = new List<double> { 0 };
        // Interior rows are beams within 8° of the edge, where D is the mean distance of their
        // ends along n and O their overlap with the edge. Beams nearer than 0.3 m or with no
        // overlap are dropped. The rest are binned by 0.2 m of distance, and a bin counts as a row
        // only when its overlaps add up to at least 90 % of the edge length.
        var rowDists = sm.Beams
            .Where(x => !x.IsNone && PlanReader.AngDiff(new Seg(x.A, x.B).Angle, e.Angle) < 8 * Math.PI / 180)
            .Select(x => new { D = (Dot(x.A - e.A, n) + Dot(x.B - e.A, n)) / 2, O = Overlap(x, e, u, L) })
            .Where(x => x.D > 0.3 && x.O > 0).ToList()
            .GroupBy(x => Math.Round(x.D / 0.2))
            .Where(g => g.Sum(x => x.O) >= 0.9 * L)
            .Select(g => g.Average(x => x.D))
            .OrderBy(d => d);
        foreach (double dist in rowDists)
        {
            // Row 0 is the edge itself. Rows within 0.3 m of the previous row are dropped, and the
            // first row at or past the reach ends the list because later rows would get no load.
            if (dist - rows.Last() < 0.3) continue;
            rows.Add(dist);
            if (dist >= reach) break;
        }
        // سهمِ هر ردیف از نیروی هر باریکه، بر پایهٔ مرکزِ ثقلِ ذوزنقه
        var share = new double[rows.Count];
        // Each strip from row r to the next carries the trapezoid area of q over it and is split
        // between the two rows by the lever rule on its centroid; the last row keeps everything
        // beyond it. Example: rows at 0 and 2 m, w 4, Pd 2, reach 3: strip 0–2 has force 3 with
        // centroid 0.89, giving 1.67 to the edge and 1.33 to row 2, which also takes the 0.75
        // beyond it.
        for (int r = 0; r < rows.Count; r++)
        {
            double s = rows[r];
            double t = r + 1 < rows.Count ? rows[r + 1] : double.PositiveInfinity;
            double a0 = Math.Min(s, reach), a1 = Math.Min(t, reach);
            // Strips lying wholly past the reach carry nothing.
            if (a1 - a0 < 1e-6) continue;
            double qa = q(a0), qb = q(a1);
            double force = 0.5 * (qa + qb) * (a1 - a0);
            // Centroid of a trapezoid with end heights qa and qb; the tiny term keeps the division
            // finite when both are zero.
            double centroid = a0 + (a1 - a0) * (qa + 2 * qb) / (3 * (qa + qb) + 1e-12);
            if (double.IsInfinity(t)) share[r] += force;
            else
            {
                double toNext = force * (centroid - s) / (t - s);
                share[r] += force - toNext;
                share[r + 1] += toNext;
            }
        }
        for (int i = 0; i < rows.Count; i++)
        {
            // Each row's share is placed as a uniform load along a copy of the edge shifted
            // inward. Only the edge row may create IsNone beams; interior rows load only existing
            // parallel beams.
            if (share[i] <= 1e-6) continue;
            var line = new Seg(e.A + n * rows[i], e.B + n * rows[i]);
            Apply(b, sm, line, "S", share[i], why + (i == 0 ? "" : string.Format(ci, " — سهمِ تیرِ داخلیِ {0:0.0} m", rows[i])), kind, i == 0);
        }
        // A drift was sized and passed to Apply, so the caller counts it.
        return true;
    }

    /// <summary>تیرچه موازیِ لبه: برفِ انباشت روی تیرهای عمود بر لبه پخش می‌شود؛ بی چنین تیری false.</summary>
    private static bool AlongPerpendicularBeams(StoryModel sm, Seg e, P u, P n, double L, double reach,
        Func<double, double> q, string why, string kind)
    {
        // Kept beams lie within 8° of the edge normal. S is each beam's mean position along the
        // edge, and T0..T1 its extent along n. A beam counts only when S is within 0.45 m of the
        // edge's span, the beam reaches past 0.3 m, and it starts before the reach.
        var ci = CultureInfo.InvariantCulture;
        // فقط تیرهای عمود بر لبه
        var perps = sm.Beams
            .Where(x => !x.IsNone && Math.Abs(Dot((x.B - x.A) * (1 / Math.Max(1e-9, x.Span)), u)) < Math.Sin(8 * Math.PI / 180))
            .Select(x => new { Beam = x, S = (Dot(x.A - e.A, u) + Dot(x.B - e.A, u)) / 2.0,
                               T0 = Math.Min(Dot(x.A - e.A, n), Dot(x.B - e.A, n)), T1 = Math.Max(Dot(x.A - e.A, n), Dot(x.B - e.A, n)) })
            .Where(x => x.S > -0.45 && x.S < L + 0.45 && x.T1 > 0.3 && x.T0 < reach)
            .OrderBy(x => x.S).ToList();
        // With no such beam, the caller falls back to the parallel-row split.
        if (perps.Count == 0) return false;
        // تیرهای هم‌ردیف (گامِ ۰٫۲ متر) یک ردیف‌اند
        var rows = perps.GroupBy(x => Math.Round(x.S / 0.2)).Select(g => g.ToList()).OrderBy(g => g[0].S).ToList();
        for (int ri = 0; ri < rows.Count; ri++)
        {
            // Each row loads a tributary width running to the midpoints with its neighbours, with
            // the first and last rows extended to the edge ends and clipped to the edge. Rows at
            // 0, 3 and 6 on a 6 m edge get 1.5, 3 and 1.5 m.
            double s = rows[ri][0].S;
            double lo = ri == 0 ? Math.Min(0, s) : (rows[ri - 1][0].S + s) / 2;
            double hi = ri == rows.Count - 1 ? Math.Max(L, s) : (s + rows[ri + 1][0].S) / 2;
            double width = Math.Max(0, Math.Min(hi, L) - Math.Max(lo, 0)); if (width < 0.05) continue;
            foreach (var pr in rows[ri])
                for (int j = 0; j < 4; j++)   // چهار پاره در راستای انباشت
                {
                    var perp = pr.Beam;
                    // The reach is cut into four equal pieces. Each piece clipped to the beam
                    // becomes its mean q times the width, placed between fractions along the beam
                    // that are clamped to 0..1.
                    double t0 = Math.Max(pr.T0, reach * j / 4), t1 = Math.Min(pr.T1, reach * (j + 1) / 4);
                    if (t1 - t0 < 0.05) continue;
                    Func<double, double> frac = t => Math.Max(0, Math.Min(1, (t - Dot(perp.A - e.A, n)) / (Dot(perp.B - e.A, n) - Dot(perp.A - e.A, n))));
                    double a = frac(t0), b = frac(t1);
                    sm.Lines.Add(new LineLoad { Target = perp, Role = "S", Value = 0.5 * (q(t0) + q(t1)) * width,
                        RelA = Math.Min(a, b), RelB = Math.Max(a, b), Kind = kind,
                        Why = why + string.Format(ci, " — تیرچه موازیِ لبه، بارگیر {0:0.0} m", width) });
                }
        }
        // Returns true even when every piece was too short to add a load.
        return true;
    }
    private static double Dot(P a, P b) { return a.X * b.X + a.Y * b.Y; }

    /// <summary>خط (لبهٔ جان‌پناه یا دیوارِ بالاتر) در کدام سوی روی سقف است.</summary>
    private static bool Inward(Seg e, Func<P, bool> onRoof, out P n)
    {
        // n starts as the left-hand unit normal; the side with roof 0.5 m from the midpoint wins,
        // testing the left side first.
        double L = Geo.Dist(e.A, e.B); P mid = e.A + (e.B - e.A) * 0.5;
        n = new P(-(e.B.Y - e.A.Y) / L, (e.B.X - e.A.X) / L);
        if (onRoof(mid + n * 0.5)) return true;
        n = n * -1; return onRoof(mid + n * 0.5);
    }

    /// <summary>طولِ همپوشان تیر و لبه.</summary>
    private static double Overlap(Beam x, Seg e, P u, double L)
    { double a = Dot(x.A - e.A, u), b = Dot(x.B - e.A, u); return Math.Max(0, Math.Min(L, Math.Max(a, b)) - Math.Max(0, Math.Min(a, b))); }

    /// <summary>سهمی از طولِ لبه که دیوارهای موازی و نزدیک پوشانده‌اند.</summary>
    private static double CoveredBy(Seg e, List<Seg> walls)
    {
        // Zero-length edges or an empty wall list give 0.
        double L = Geo.Dist(e.A, e.B); if (L < 1e-6 || walls.Count == 0) return 0;
        P u = (e.B - e.A) * (1 / L); double hit = 0;
        foreach (var w in walls)
        {
            // Only walls within 8° of the edge with both ends within 0.45 m of its line count.
            // Their projected overlaps are summed and the resulting fraction is capped at 1.
            if (PlanReader.AngDiff(w.Angle, e.Angle) > 8 * Math.PI / 180) continue;
            Func<P, double> off = p => Math.Abs(-(p.X - e.A.X) * u.Y + (p.Y - e.A.Y) * u.X);
            if (off(w.A) > 0.45 || off(w.B) > 0.45) continue;
            double wa = Dot(w.A - e.A, u), wb = Dot(w.B - e.A, u);
            hit += Math.Max(0, Math.Min(L, Math.Max(wa, wb)) - Math.Max(0, Math.Min(wa, wb)));
        }
        return Math.Min(1, hit / L);
    }
}
public partial class Building
{
    /// <summary>ستبرای میانهٔ دیوارهای بیرونی (۰٫۱۸ متر به بالا)؛ پیش‌فرض ۰٫۲۵.</summary>
    private static double ExtThickness(SheetPlan sp)
    {
        // Windows and walls thinner than 0.18 m are ignored. For even counts the upper middle is
        // taken: 0.20, 0.25, 0.30, 0.35 gives 0.30.
        var th = sp.Walls.Where(w => !w.IsWindow && w.T >= 0.18).Select(w => w.T).OrderBy(x => x).ToList();
        return th.Count == 0 ? 0.25 : th[th.Count / 2];
    }
}
public partial class Building
{
    /// <summary>لبه‌های یک چندضلعیِ بسته.</summary>
    private static IEnumerable<Seg> Edges(List<P> poly)
    {
        // The modulo closes the ring, so n points yield n edges and an empty list yields none.
        for (int i = 0; i < poly.Count; i++) yield return new Seg(poly[i], poly[(i + 1) % poly.Count]);
    }
    /// <summary>لبهٔ آزادِ بالکن: دیوارِ بالکن یا وزنِ نرده، و زندهٔ نرده.</summary>
    internal static void BalconyEdge(Building b, StoryModel sm, Seg e, LoadInputs li, double wExt)
    {
        var ci = CultureInfo.InvariantCulture;
        // A balcony wall replaces the railing weight (wall unit weight times wall height);
        // otherwise the user's railing weight is used. The railing live load is added in both
        // cases.
        if (li.BalconyWall) Apply(b, sm, e, "D", wExt * li.BalconyWallHeight,
            string.Format(ci, "دیوارِ بالکن {0:0.00}kN/m²×{1:0.00}m (لبهٔ آزادِ بالکن) — {2}", wExt, li.BalconyWallHeight,
                "مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات)"), "balcony");
        else Apply(b, sm, e, "D", li.RailingDead, string.Format(ci, "وزنِ نرده {0:0.00} kN/m (لبهٔ آزادِ بالکن) — ورودیِ کاربر؛ مبحث ۶ برای وزنِ نرده عددی ندارد", li.RailingDead), "balcony");
        Apply(b, sm, e, "L", Codes.RailingLive.Value, "زندهٔ نرده " + Codes.RailingLive.Value.ToString("0.00", ci) + " kN/m — " + Codes.RailingLive.Ref, "balcony");
    }
    /// <summary>بارِ خطیِ q روی لبهٔ e: تیرهای موازی و نزدیکِ لبه بار می‌گیرند؛ بقیهٔ لبه (اگر makeNone) تیرِ مجازیِ بی‌تیر می‌شود.</summary>
    internal static void Apply(Building b, StoryModel sm, Seg e, string role, double q, string why, string kind, bool makeNone = true)
    {
        // Loads of 1e-6 or less and edges shorter than 5 cm are dropped.
        if (q <= 1e-6) return;
        double L = Geo.Dist(e.A, e.B); if (L < 0.05) return;
        P u = (e.B - e.A) * (1 / L);
        Func<P, double> par = p => (p.X - e.A.X) * u.X + (p.Y - e.A.Y) * u.Y;     // position along the edge
        Func<P, double> off = p => Math.Abs(-(p.X - e.A.X) * u.Y + (p.Y - e.A.Y) * u.X); // distance from the edge
        // Carrying beams lie within 8° of the edge with both ends within 0.45 m of its line. They
        // are sorted nearest first, so the closest beam claims a stretch before farther ones.
        var lay = sm.Beams.Where(x => PlanReader.AngDiff(new Seg(x.A, x.B).Angle, e.Angle) < 8 * Math.PI / 180 && off(x.A) < 0.45 && off(x.B) < 0.45)
                          .OrderBy(x => off(x.A) + off(x.B)).ToList();
        // Stretches already given to a beam are excluded from later beams, so two parallel beams
        // never carry the same stretch.
        var painted = new List<double[]>();                   // [t0,t1] already assigned along the edge
        foreach (var bm in lay)
        {
            // The beam is projected onto the edge and clipped to 0..L.
            double t0 = Math.Max(0, Math.Min(par(bm.A), par(bm.B))), t1 = Math.Min(L, Math.Max(par(bm.A), par(bm.B)));
            foreach (var rng in Subtract(new[] { t0, t1 }, painted))
            {
                if (rng[1] - rng[0] < 0.05) continue;
                painted.Add(rng);
                var bL = Geo.Dist(bm.A, bm.B); var bu = (bm.B - bm.A) * (1 / bL);
                // f turns an edge position into a fraction along the beam, clamped to 0..1, which
                // becomes RelA and RelB.
                Func<double, double> f = t => { P p = e.A + u * t; return Math.Max(0, Math.Min(1, ((p.X - bm.A.X) * bu.X + (p.Y - bm.A.Y) * bu.Y) / bL)); };
                double a = Math.Min(f(rng[0]), f(rng[1])), c2 = Math.Max(f(rng[0]), f(rng[1]));
                // Parts of the beam already loaded with the same kind and role are subtracted, so
                // two edges sharing a beam do not load it twice.
                var taken = sm.Lines.Where(lin => lin.Target == bm && lin.Kind == kind && lin.Role == role).Select(lin => new[] { lin.RelA, lin.RelB }).ToList();
                foreach (var t in Subtract(new[] { a, c2 }, taken))
                {
                    if ((t[1] - t[0]) * bL < 0.05) continue;
                    sm.Lines.Add(new LineLoad { Target = bm, Role = role, Value = q, Why = why, RelA = t[0], RelB = t[1], Kind = kind });
                }
            }
        }
        // Interior drift rows pass makeNone false and stop here, loading only real beams.
        if (!makeNone) return;
        // بخشی از لبه که زیرش تیری نیست: تیرِ مجازیِ بی‌تیر
        foreach (var rng in Subtract(new[] { 0, L }, painted))
        {
            // Uncovered stretches of at least 0.30 m become IsNone beams carrying the full load.
            // They join sm.Beams, so later Apply calls on the same edge treat them as parallel
            // beams.
            if (rng[1] - rng[0] < 0.30) continue;
            var beam = new Beam { Id = 5000 + sm.Beams.Count, A = e.A + u * rng[0], B = e.A + u * rng[1], IsNone = true, NoneReason = "دیوار روی دالِ بی‌تیر" };
            sm.Beams.Add(beam);
            sm.Lines.Add(new LineLoad { Target = beam, Role = role, Value = q, Why = why, Kind = kind });
        }
    }
    /// <summary>بازهٔ ab منهای بازه‌های cut.</summary>
    internal static List<double[]> Subtract(double[] ab, List<double[]> cut)
    {
        // Each cut splits every remaining interval, and cuts that only touch an end leave it
        // whole. Example: [0,10] minus [2,4] and [8,12] gives [0,2] and [4,8].
        var res = new List<double[]> { ab };
        foreach (var c in cut)
        {
            var nx = new List<double[]>();
            foreach (var r in res)
            {
                if (c[1] <= r[0] || c[0] >= r[1]) { nx.Add(r); continue; }
                if (c[0] > r[0]) nx.Add(new[] { r[0], c[0] });
                if (c[1] < r[1]) nx.Add(new[] { c[1], r[1] });
            }
            res = nx;
        }
        return res;
    }
}
