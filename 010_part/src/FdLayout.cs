/*
 * Lays out foundations for a set of supports. Supports are bucketed into rows along X and Y and
 * the rows are sized as strips. If at least one row exists and a mat is forced, the required area
 * exceeds half the footprint, or neighbouring strips crowd each other, the rows become bands of
 * one mat; otherwise Connect builds a network of row strips, bent or skewed link strips and
 * isolated pads. Connect works per direction: row edges become FdLine strips through Components,
 * and open edges are chained by Paths and split into FdLink strips. Make sets the plan limits
 * first, so every later Fit of line, pad and mat extents uses them. Thickness then sets one depth
 * for the whole result from a punching check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// چیدمان پی: تسمه روی ردیف ستون ها، یا پیِ گسترده، و تسمهٔ مورب برای ستون های با افست.
/// تک تکیه گاه => پی منفرد. 
/// </summary>
public static class FdLayout
{
    /// <summary>
    /// Coordinate tolerance: a support whose row coordinate lies within it of a bucket's first
    /// member joins that row, and the cone search in Connect ignores neighbours closer than it
    /// along the axis.
    /// </summary>
    const double Tol = 0.3;
    /// <summary>
    /// Step that Up rounds every width and depth up to.
    /// </summary>
    const double Round = 0.05;
    /// <summary>
    /// Slope of the search cone: a support qualifies when its lateral offset is at most this times
    /// its axial distance.
    /// </summary>
    const double ConeTan = 0.577; // tan30
    /// <summary>
    /// Largest distance an inner support may lie off the straight line between a run's ends and
    /// still be merged into one link.
    /// </summary>
    const double LinkMerge = 0.1;

    /// <summary>
    /// Connection between two supports in one direction; Group is the index of the row it came
    /// from, or -1 for an open edge (a bend, cone or nearest-neighbour tie) that later becomes part
    /// of a link.
    /// </summary>
    class Edge
    {
        public FdSupport A, B;
        public int Group = -1;
    }

    /// <summary>خطوطِ تسمه از ردیف ستون های همتراز</summary>
    static List<FdLine> Rows(List<FdSupport> sup)
    {
        // Rows along X group by NY and rows along Y by NX; sorting first lets each support be
        // compared only with each bucket's first member, e.g. NY 0, 0.2, 0.4 gives {0, 0.2} and
        // {0.4} because 0.4 is more than Tol from 0. A bucket with one support forms no line.
        var L = new List<FdLine>();
        foreach (bool along in new[] { true, false })
        {
            var buckets = new List<List<FdSupport>>();
            foreach (var s in sup.OrderBy(q => along ? q.NY : q.NX))
            {
                double c = along ? s.NY : s.NX;
                var b = buckets.FirstOrDefault(q => Math.Abs((along ? q[0].NY : q[0].NX) - c) <= Tol);
                if (b == null) buckets.Add(b = new List<FdSupport>());
                b.Add(s);
            }
            foreach (var g in buckets.Where(q => q.Count >= 2))
                L.Add(NewLine(along, g));
        }
        return L;
    }

    /// <summary>
    /// Coord is the mean Y (or X) of the members, Pts are sorted along the line, and A0..A1 runs
    /// from the first to the last support centre.
    /// </summary>
    static FdLine NewLine(bool along, List<FdSupport> g) => new FdLine
    {
        AlongX = along, Coord = g.Average(q => along ? q.Y : q.X),
        Pts = g.OrderBy(q => along ? q.X : q.Y).ToList(),
        A0 = g.Min(q => along ? q.X : q.Y), A1 = g.Max(q => along ? q.X : q.Y),
    };

    // share: بار و سهم یک ستون روی یک تسمه
    static void SizeLines(FdLayoutResult r, List<FdLine> lines, double qa, double overhang,
                          Func<FdSupport, FdLine, double> share, Dictionary<string, double> widen)
    {
        // Width is the larger of the bearing demand P/(qa*span) and the widest column across the
        // line plus 0.2 plus twice the largest member offset from Coord; e.g. P = 300, qa = 150
        // and span = 4 + 2*0.5 = 5 give 0.4, but a 0.4 column on the line gives 0.6, so B = 0.6.
        foreach (var l in lines)
        {
            double P = l.Pts.Sum(s => share(s, l));
            double span = l.A1 - l.A0 + 2 * overhang;
            var foundApp = l.Pts.Max(s => Math.Abs((l.AlongX ? s.Y : s.X) - l.Coord));
            double w = P / (qa * span);
            w = Math.Max(w, l.Pts.Max(s => l.AlongX ? s.Cy : s.Cx) + 0.2 + 2 * foundApp); // روی ستون بزرگ تر
            // The widen key is the direction letter plus Coord with two decimals, e.g. "X3.46" for
            // a line along X at 3.456; its value can only increase the width.
            if (widen != null && widen.TryGetValue((l.AlongX ? "X" : "Y") + l.Coord.ToString("0.00", CultureInfo.InvariantCulture), out var wnA)) w = Math.Max(w, wnA);
            l.B = Up(w);
            // ستون های مقید به این جهت، مرزِ تسمه را معین می کنند
            var near = l.Pts.Where(s => s.IsColumn && (l.AlongX ? s.FixYm : s.FixXm)).ToList();
            var far = l.Pts.Where(s => s.IsColumn && (l.AlongX ? s.FixYp : s.FixXp)).ToList();
            // When columns are fixed on the low side and they are at least as many as those fixed
            // on the high side, the strip's low edge sits at the lowest low face and extends up by
            // B; the high-side case mirrors this, and with no fixed column the strip is centred on
            // Coord.
            if (near.Count > 0 && near.Count >= far.Count)
            {
                l.Lo = near.Min(s => l.AlongX ? s.Y - s.Cy / 2 : s.X - s.Cx / 2);
                l.Hi = l.Lo + l.B;
            }
            else if (far.Count > 0)
            {
                l.Hi = far.Max(s => l.AlongX ? s.Y + s.Cy / 2 : s.X + s.Cx / 2);
                l.Lo = l.Hi - l.B;
            }
            else
            {
                l.Lo = l.Coord - l.B / 2; l.Hi = l.Lo + l.B;
            }
            // Fits the across-line extent into the plan limits of the other axis, sliding the
            // strip back inside while its width fits.
            r.Fit(!l.AlongX, ref l.Lo, ref l.Hi, true);
        }
    }

    /// <summary>
    /// Splits each support's service load equally among the lines counted for it, a count of zero
    /// treated as one.
    /// </summary>
    static void SizeLines(FdLayoutResult r, List<FdLine> lines, double qa, double overhang, Func<FdSupport, double> pService, Dictionary<string, double> widen, Func<FdSupport, int> count) =>
        SizeLines(r, lines, qa, overhang, (s, l) => pService(s) / Math.Max(1, count(s)), widen);

    static FdPad Pad(FdLayoutResult r, FdSupport s, double qa, double overhang, Func<FdSupport, double> pService, Dictionary<string, double> widen)
    {
        // Square pad side from bearing area, at least the largest column dimension plus two
        // overhangs; e.g. 200 / 200 gives 1.0, but a 0.4 column with 0.5 overhang needs 1.4. A
        // "P"+Id widen entry can enlarge it further.
        double a = Math.Sqrt(pService(s) / qa);
        a = Math.Max(a, Math.Max(s.Cx, s.Cy) + 2 * overhang);
        if (widen != null && widen.TryGetValue("P" + s.Id, out var wnP)) a = Math.Max(a, wnP);
        var f = new FdPad { S = s, Bx = Up(a), By = Up(a) };
        // A fixed low face puts the pad's low edge at the column face, a fixed high face puts its
        // high edge there, otherwise the pad is centred; the pad is then fitted into the plan on
        // both axes.
        f.X0 = s.FixXm ? s.X - s.Cx / 2 : s.FixXp ? s.X + s.Cx / 2 - f.Bx : s.X - f.Bx / 2;
        f.X1 = f.X0 + f.Bx;
        f.Y0 = s.FixYm ? s.Y - s.Cy / 2 : s.FixYp ? s.Y + s.Cy / 2 - f.By : s.Y - f.By / 2;
        f.Y1 = f.Y0 + f.By;
        r.Fit(true, ref f.X0, ref f.X1, true);
        r.Fit(false, ref f.Y0, ref f.Y1, true);
        return f;
    }

    /// <summary>تسمهٔ دوطرفه روی ردیف ستون ها، و ستون های با افست با تسمهٔ مورب به نزدیک ترین تکیه گاه وصل می شوند.</summary>
    static void Connect(FdLayoutResult r, List<FdSupport> sup, double qa, double ov, Func<FdSupport, double> pService, Dictionary<string, double> widen)
    {
        // Edge sets are built per direction first; all lines, links and pads in the rest of the
        // method come from them.
        var rows = Rows(sup);
        var edges = new Dictionary<bool, List<Edge>> { [true] = new List<Edge>(), [false] = new List<Edge>() };
        foreach (bool bw in new[] { true, false })
        {
            var E = edges[bw];
            Func<FdSupport, double> A = q => bw ? q.X : q.Y;
            int gi = 0;
            // Each row contributes edges between neighbouring members, all tagged with that row's
            // index.
            foreach (var k in rows.Where(l => l.AlongX == bw))
            { for (int i = 0; i + 1 < k.Pts.Count; i++) E.Add(new Edge { A = k.Pts[i], B = k.Pts[i + 1], Group = gi }); gi++; }
            // ستون های افست
            foreach (var s in sup.Where(q => !Has(E, q)).OrderBy(A).ToList())
            {
                // اگر خطِ ردیف از کنار این ستون بگذرد، همان تکّه با یک خم از روی ستون می رود
                var thru = E.Where(e => e.Group >= 0 && Math.Min(A(e.A), A(e.B)) < A(s) - 1e-6 && Math.Max(A(e.A), A(e.B)) > A(s) + 1e-6)
                            .Select(e => new { e, d = DistToSeg(s, e.A, e.B), drop = Math.Min(Math.Abs(A(s) - A(e.A)), Math.Abs(A(e.B) - A(s))) })
                            .Where(q => q.d <= ConeTan * q.drop)
                            .OrderBy(q => q.d).FirstOrDefault();
                // An edge qualifies when it spans the support strictly along the axis and the
                // support lies inside the cone from the nearer end; the nearest such edge is
                // replaced by two open edges through the support, so that span becomes a bent link
                // and, having Group -1, cannot be split again.
                if (thru != null)
                {
                    E.Remove(thru.e);
                    E.Add(new Edge { A = thru.e.A, B = s }); E.Add(new Edge { A = s, B = thru.e.B });
                }
            }
            // ستونِ هنوز بی تسمه: در هر سو به نزدیک ترین تکیه گاهِ درونِ مخروط وصل می شود
            foreach (var s in sup.Where(q => !Has(E, q)).ToList())
            {
                // On each side (-1, then +1) the nearest support more than Tol away along the axis
                // and inside the cone is tied in, unless that pair is already joined.
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    var u = sup.Where(q => q != s && sg * (A(q) - A(s)) > Tol && Lateral(bw, s, q) <= ConeTan * Math.Abs(A(q) - A(s))).OrderBy(q => Dist(s, q)).FirstOrDefault();
                    if (u != null && !E.Any(e => (e.A == s && e.B == u) || (e.A == u && e.B == s)))
                        E.Add(new Edge { A = s, B = u });
                }
            }
        }
        // تکیه گاهِ تنها: به نزدیک ترین همسایه، در جهتِ غالب
        foreach (var s in sup.Where(q => !Has(edges[true], q) && !Has(edges[false], q)).ToList())
        {
            // A support with no edge in either direction joins its nearest neighbour, filed under
            // X when the X gap is at least the Y gap; a lone support finds none and later gets a
            // pad.
            var near = sup.Where(q => q != s).OrderBy(q => Dist(s, q)).FirstOrDefault();
            if (near == null) continue;
            bool ax = Math.Abs(near.X - s.X) >= Math.Abs(near.Y - s.Y);
            edges[ax].Add(new Edge { A = s, B = near });
        }
        // تکّه های هر ردیف، تسمهٔ خطی می شوند
        foreach (bool along in new[] { true, false })
            foreach (var g in edges[along].Where(e => e.Group >= 0).GroupBy(e => e.Group))
                foreach (var comp in Components(g.ToList()))
                    r.Lines.Add(NewLine(along, comp));
        // تکه های باز: مسیر ترسیمی می شود تا هر جا که هم مسیرشد چند تسمه یک تسمهٔ مشترک بسازند
        foreach (bool bw in new[] { true, false })
            foreach (var path in Paths(edges[bw].Where(e => e.Group < 0).ToList()))
            {
                // Each chain is split greedily: a run from path[i] grows while every support
                // between stays within LinkMerge of the line to the next candidate end; e.g. A, B,
                // C with B 0.05 off line AC gives one link A-B-C, with B 0.3 off it gives A-B and
                // B-C. Consecutive runs share their end support.
                for (int i = 0; i + 1 < path.Count;)
                {
                    int j = i + 1;
                    while (j + 1 < path.Count && Enumerable.Range(i + 1, j - i).All(m => DistToLine(path[m], path[i], path[j + 1]) <= LinkMerge)) j++;
                    r.Links.Add(new FdLink { AlongX = bw, Pts = path.GetRange(i, j - i + 1) });
                    i = j;
                }
            }
        // تسمه ها بار می گیرند و بعد قد می گیرند
        Func<FdSupport, bool, int> nIn = (s, al) => r.Lines.Count(l => l.AlongX == al && l.Pts.Contains(s)) + r.Links.Count(k => k.AlongX == al && k.Pts.Contains(s));
        // A support's load is divided first by the number of directions it is connected in, then
        // among its members in that direction; e.g. 120 on one X line and two Y links gives 60 to
        // the line and 30 to each link.
        Func<FdSupport, bool, double> share = (s, al) => pService(s) / Math.Max(1, (nIn(s, true) > 0 ? 1 : 0) + (nIn(s, false) > 0 ? 1 : 0)) / Math.Max(1, nIn(s, al));
        SizeLines(r, r.Lines, qa, ov, (s, l) => share(s, l.AlongX), widen);
        foreach (var k in r.Links)
        {
            // A link's load is the sum of its members' shares; a member counts as shared when it
            // also belongs to another line or link in the same direction.
            SizeLink(r, k, share(k.Pts[0], k.AlongX) + share(k.Pts[k.Pts.Count - 1], k.AlongX) + k.Pts.Skip(1).Take(k.Pts.Count - 2).Sum(s => share(s, k.AlongX)),
                     qa, ov, widen, s => nIn(s, k.AlongX) > 1);
        }
        // Only supports with no line or link in either direction get a pad.
        foreach (var s in sup.Where(q => nIn(q, true) + nIn(q, false) == 0))
            r.Pads.Add(Pad(r, s, qa, ov, pService, widen));
        // One counter numbers X lines, then X links, then continues into Y, so two X lines and one
        // X link make the first Y strip SY4.
        int n = 0;
        foreach (bool bw in new[] { true, false })
        {
            foreach (var l in r.Lines.Where(l => l.AlongX == bw).OrderBy(l => l.Coord).ThenBy(l => l.A0)) l.Name = (bw ? "SX" : "SY") + (++n);
            foreach (var k in r.Links.Where(q => q.AlongX == bw).OrderBy(q => bw ? q.Pts.Average(p => p.Y) : q.Pts.Average(p => p.X))) k.Name = (bw ? "SX" : "SY") + (++n);
        }
        // Each link adds a note of name, member ids, skew, length and width separated by '|'.
        foreach (var k in r.Links) r.Notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.0}|{3:0.00}|{4:0.00}", k.Name, string.Join("-", k.Pts.Select(p => p.Id).ToArray()), k.SkewDeg, k.Length, k.B));
    }

    /// <summary>تسمهٔ مورب: بر از بار و فشارِ مجاز، و دست کم به اندازهٔ ستون ها و خروج از محور.</summary>
    static void SizeLink(FdLayoutResult r, FdLink k, double load, double qa, double ov, Dictionary<string, double> widen, Func<FdSupport, bool> shared)
    {
        // The axis runs from the first to the last member; L is floored at 1e-6 so coincident ends
        // do not divide by zero.
        var s0 = k.Pts[0]; var s1 = k.Pts[k.Pts.Count - 1];
        double dx = s1.X - s0.X, dy = s1.Y - s0.Y, L = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / L, uy = dy / L;
        // The normal is the unit axis turned a quarter turn counterclockwise; along and norm give
        // a column's projected size on the axis and across it.
        double nx = -uy, ny = ux; // قائم بر محور
        Func<FdSupport, double> along = s => Math.Abs(s.Cx * ux) + Math.Abs(s.Cy * uy); // ضخامت روی محور
        Func<FdSupport, double> norm = s => Math.Abs(s.Cx * nx) + Math.Abs(s.Cy * ny);
        // Reads the fix flag on the outward face of an end along the dominant axis: at the start
        // (sg = -1) of a link running toward +X this is FixXm.
        Func<FdSupport, int, bool> fixed1 = (s, sg) => Math.Abs(ux) >= Math.Abs(uy) ? (sg * ux < 0 ? s.FixXm : s.FixXp) : (sg * uy < 0 ? s.FixYm : s.FixYp);
        // An end on a support shared with another strip gets no extension; otherwise it extends
        // half the column plus the overhang, the overhang dropped on a fixed face.
        double extA = shared(s0) ? 0 : along(s0) / 2 + (fixed1(s0, -1) ? 0 : ov);
        double extB = shared(s1) ? 0 : along(s1) / 2 + (fixed1(s1, 1) ? 0 : ov);
        double w = load / (qa * (L + extA + extB));
        var foundApp = k.Pts.Max(s => DistToLine(s, s0, s1)); // محل اعمال بار، فاصله تا محور
        // As for lines, the width is at least the widest column across the axis plus 0.2 plus
        // twice the largest member offset from the axis.
        w = Math.Max(w, k.Pts.Max(norm) + 0.2 + 2 * foundApp);
        k.Key = "L" + string.Join("-", k.Pts.Select(p => p.Id).ToArray());
        if (widen != null && widen.TryGetValue(k.Key, out var wnL)) w = Math.Max(w, wnL);
        k.B = Up(w);
        // امتدادِ انتها: روی تکیه گاهِ مشترک تا نیمِ بر
        double endA = shared(s0) ? k.B / 2 : extA;
        double endB = shared(s1) ? k.B / 2 : extB;
        // جابجایی قائم بر محور، به طرفِ بیرونی ترین پیِ تکیهگاه
        double kx = 0, ky = 0;
        bool useX = Math.Abs(ux) >= Math.Abs(uy);
        // When every member is fixed on the same side across the dominant axis, the strip is
        // pushed away from that side; e.g. B = 1.0 and a widest column of 0.4 across give a shift
        // of 0.3, its sign taken from the normal.
        if (useX && k.Pts.All(s => s.FixYm)) ky = 1;
        else if (useX && k.Pts.All(s => s.FixYp)) ky = -1;
        else if (!useX && k.Pts.All(s => s.FixXm)) kx = 1;
        else if (!useX && k.Pts.All(s => s.FixXp)) kx = -1;
        double side = nx * kx + ny * ky;
        k.Shift = Math.Abs(side) > 1e-9 ? Math.Sign(side) * Math.Max(0, (k.B - k.Pts.Max(norm)) / 2) : 0;
        // Stored ends are the end member centres extended by the end lengths and moved across by
        // the shift.
        k.X0 = s0.X - ux * endA + nx * k.Shift; k.Y0 = s0.Y - uy * endA + ny * k.Shift;
        k.X1 = s1.X + ux * endB + nx * k.Shift; k.Y1 = s1.Y + uy * endB + ny * k.Shift;
    }

    static bool Has(List<Edge> E, FdSupport s) => E.Any(e => e.A == s || e.B == s);
    static double Dist(FdSupport a, FdSupport b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    static double Lateral(bool along, FdSupport s, FdSupport q) => Math.Abs(along ? q.Y - s.Y : q.X - s.X);
    /// <summary>
    /// فاصلهٔ تکیه گاه تا پاره خطِ بین دو تکیه گاه.
    /// </summary>
    static double DistToSeg(FdSupport s, FdSupport a, FdSupport b)
    {
        // Projects s onto the segment with t clamped to 0..1, so past an end the distance is to
        // that end; a zero-length segment measures to a.
        double dx = b.X - a.X, dy = b.Y - a.Y, L2 = dx * dx + dy * dy;
        double t = L2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((s.X - a.X) * dx + (s.Y - a.Y) * dy) / L2));
        double px = a.X + t * dx - s.X, py = a.Y + t * dy - s.Y;
        return Math.Sqrt(px * px + py * py);
    }
    static double DistToLine(FdSupport s, FdSupport a, FdSupport b)
    {
        // Distance to the infinite line through a and b by the cross product; coincident a and b
        // fall back to the distance to a.
        double dx = b.X - a.X, dy = b.Y - a.Y, L = Math.Sqrt(dx * dx + dy * dy);
        if (L < 1e-9) return Dist(s, a);
        return Math.Abs((s.X - a.X) * dy - (s.Y - a.Y) * dx) / L;
    }

    static List<List<FdSupport>> Components(List<Edge> E)
    {
        // Flood fill: each component starts from the first remaining edge and absorbs every edge
        // touching it until a pass adds nothing, so supports are listed in discovery order, not
        // along the line.
        var comps = new List<List<FdSupport>>();
        var rest = E.ToList();
        while (rest.Count > 0)
        {
            var c = new List<FdSupport> { rest[0].A, rest[0].B };
            rest.RemoveAt(0);
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var e in rest.ToList())
                    if (c.Contains(e.A) || c.Contains(e.B))
                    {
                        if (!c.Contains(e.A)) c.Add(e.A);
                        if (!c.Contains(e.B)) c.Add(e.B);
                        rest.Remove(e); grew = true;
                    }
            }
            comps.Add(c);
        }
        return comps;
    }

    /// <summary>مسیر از روی تکیه گاهِ درجه ۲</summary>
    static List<List<FdSupport>> Paths(List<Edge> E)
    {
        var paths = new List<List<FdSupport>>();
        var used = new HashSet<Edge>();
        Func<FdSupport, int> deg = s => E.Count(e => e.A == s || e.B == s);
        // Ends and junctions (degree other than 2) are tried first so chains start there; all
        // supports follow so closed loops, which have neither, are still walked.
        foreach (var start in E.SelectMany(e => new[] { e.A, e.B }).Distinct().Where(s => deg(s) != 2).Concat(E.SelectMany(e => new[] { e.A, e.B }).Distinct()))
        {
            foreach (var seed in E.Where(e => !used.Contains(e) && (e.A == start || e.B == start)).ToList())
            {
                if (used.Contains(seed)) continue;
                var path = new List<FdSupport> { start };
                var cur = start; var e = seed;
                // Walks through degree-2 supports until an end, a junction or the start is
                // reached; a loop ends with its start repeated, and each edge joins one path only.
                while (e != null)
                {
                    used.Add(e);
                    cur = e.A == cur ? e.B : e.A;
                    path.Add(cur);
                    if (deg(cur) != 2 || cur == start) break;
                    var c = cur;
                    e = E.FirstOrDefault(q => !used.Contains(q) && (q.A == c || q.B == c));
                }
                paths.Add(path);
            }
        }
        return paths;
    }

    /// <summary>ضخامت پی از برشِ منگنه ای دورِ ستون هایی که روی دیوار نیستند</summary>
    public static double Thickness(FdInput d, double hMin, Func<FdSupport, double> pStrength)
    {
        // Only columns not on a wall are checked, and the root of Fc is capped at 8.3.
        double sqrtFc = Math.Min(Math.Sqrt(d.Fc), 8.3);
        double h = 0;
        foreach (var s in d.Supports.Where(q => q.IsColumn && !q.OnWall))
        {
            double v = pStrength(s) * 1000;
            bool ok = false;
            // Tries depths from 0.150 in steps of 0.025 up to 1.5 and keeps the first whose
            // capacity on perimeter b0, taken t/2 outside each face, meets the demand; the deepest
            // over all columns wins.
            for (double t = 0.150; t <= 1.5; t += 0.025)
            {
                double b0 = 2 * (s.Cx + t) + 2 * (s.Cy + t);
                if (0.2475 * sqrtFc * b0 * 1000 * t * 1000 >= v) { h = Math.Max(h, t); ok = true; break; }
            }
            if (!ok)
            {
                // Beyond the stepped range, the depth comes from 4t² + 2(Cx + Cy)t = demand / unit capacity.
                double p = 2 * (s.Cx + s.Cy), k = v / (0.2475 * sqrtFc * 1000 * 1000);
                // Positive root of 4t² + p·t - k = 0.
                h = Math.Max(h, (-p + Math.Sqrt(p * p + 16 * k)) / 8);
            }
        }
        // With no checked column h stays 0, so the result is the larger of hMin and Up(0.095) =
        // 0.1.
        return Math.Max(hMin, Up(h + 0.075 + 0.02));
    }

    /// <summary>
    /// The 1e-9 keeps exact multiples such as 0.6 from rising through floating error, while 0.61
    /// becomes 0.65.
    /// </summary>
    public static double Up(double v) => Math.Ceiling(v / Round - 1e-9) * Round;

    /// <summary>
    /// چیدمانِ پی
    /// <para>ستون ها را ردیف می کند و هر ردیف یک تسمه است. اگر نوارهای موازی به هم برسند یا سطحِ لازم بیش از نیمِ ردپا باشد، پیِ گسترده می شود؛ وگرنه <see cref="Connect"/> صدا زده می شود.</para>
    /// <para>ستون های با افست با تسمهٔ مورب (<see cref="SizeLink"/>) وصل می شوند و تکیه گاهِ بی تسمه پیِ منفرد می گیرد.</para>
    /// </summary>
    public static FdLayoutResult Make(FdInput d, double qa, double hMin, double overhang, Func<FdSupport, double> pService, Func<FdSupport, double> pStrength, bool forceMat = false, Dictionary<string, double> widen = null)
    {
        var r = new FdLayoutResult { Overhang = overhang };
        var sup = d.Supports;
        var cols = sup.Where(s => s.IsColumn).ToList();
        // Each plan limit is the outermost face among columns fixed on that side; sides with no
        // fixed column stay unbounded. They must exist before SizeLines and Pad, which fit against
        // them.
        if (cols.Any(s => s.FixXm)) r.PX0 = cols.Where(s => s.FixXm).Min(s => s.X - s.Cx / 2);
        if (cols.Any(s => s.FixXp)) r.PX1 = cols.Where(s => s.FixXp).Max(s => s.X + s.Cx / 2);
        if (cols.Any(s => s.FixYm)) r.PY0 = cols.Where(s => s.FixYm).Min(s => s.Y - s.Cy / 2);
        if (cols.Any(s => s.FixYp)) r.PY1 = cols.Where(s => s.FixYp).Max(s => s.Y + s.Cy / 2);
        r.Areq = sup.Sum(s => pService(s)) / qa;
        // The footprint is the bounding box of support centres grown by 1 on each axis and at
        // least 1; the Min and Max calls need at least one support.
        double wX0 = sup.Min(s => s.X), wX1 = sup.Max(s => s.X), wY0 = sup.Min(s => s.Y), wY1 = sup.Max(s => s.Y);
        r.Afoot = Math.Max(1, (wX1 - wX0 + 1) * (wY1 - wY0 + 1));
        // هندسى نوار
        var lines = Rows(sup);
        // Trial sizing splits each support's load equally among all rows containing it, in either
        // direction.
        SizeLines(r, lines, qa, overhang, pService, widen, s => lines.Count(o => o.Pts.Contains(s)));
        bool crossed = false;
        foreach (var g in lines.GroupBy(l => l.AlongX))
        {
            var L = g.OrderBy(l => l.Coord).ToList();
            for (int i = 0; i + 1 < L.Count; i++)
                if ((L[i].B + L[i + 1].B) / 2 >= 2.0 / 3 * (L[i + 1].Coord - L[i].Coord)) crossed = true;
        }
        // Without any row the strip path is taken even when a mat is forced or the area test
        // fails.
        r.Mat = lines.Count > 0 && (forceMat || r.Areq > 0.5 * r.Afoot || crossed);
        if (r.Mat)
        {
            r.Lines = lines;
            // Supports on no row get pads; X rows are named before Y rows.
            foreach (var s in sup.Where(q => !r.Lines.Any(l => l.Pts.Contains(q)))) r.Pads.Add(Pad(r, s, qa, overhang, pService, widen));
            int n = 0;
            foreach (var l in r.Lines.OrderBy(q => q.AlongX ? 0 : 1).ThenBy(q => q.Coord)) l.Name = (l.AlongX ? "SX" : "SY") + (++n);
            r.Why = forceMat && !crossed && r.Areq <= .5 * r.Afoot ? "نوارها برای فشارِ مجازِ خاک به هم رسیدند"
                  : crossed ? "نوارهای موازی به هم می‌رسند (عرض ≥ ⅔ فاصله)"
                  : string.Format(CultureInfo.InvariantCulture, "سطحِ لازم {0:0} m² بیش از نیمِ ردپا ({1:0} m²)", r.Areq, r.Afoot);
            // کلِ پیِ گسترده = کرانِ تکیه گاه ها + پیش آمدگی
            double pad = overhang + sup.Max(s => Math.Max(s.Cx, s.Cy)) / 2;
            // The outline extends the support bounds by the overhang plus half the largest column
            // dimension and is clamped to the plan without sliding.
            r.MatX0 = wX0 - pad; r.MatX1 = wX1 + pad; r.MatY0 = wY0 - pad; r.MatY1 = wY1 + pad;
            r.Fit(true, ref r.MatX0, ref r.MatX1, false); r.Fit(false, ref r.MatY0, ref r.MatY1, false);
            // بازه های مجاورت: تقسیم دقیق بین نوارهای پهلوبه پهلو
            foreach (var g in r.Lines.GroupBy(l => l.AlongX))
            {
                var L = g.OrderBy(l => l.Coord).ToList();
                var pos = L.Select(l => l.Coord).ToArray();
                for (int i = 0; i < L.Count; i++)
                {
                    // Each row takes the band between midpoints to its neighbours, outer rows
                    // reaching the mat edge, replacing the trial width; e.g. rows at Y = 0, 6, 12
                    // on a mat from -1 to 13 get bands -1..3, 3..9, 9..13, widths 4, 6, 4 and
                    // centres 1, 6, 11.
                    double plo = i == 0 ? (L[i].AlongX ? r.MatY0 : r.MatX0) : (pos[i - 1] + pos[i]) / 2;
                    double phi = i == L.Count - 1 ? (L[i].AlongX ? r.MatY1 : r.MatX1) : (pos[i] + pos[i + 1]) / 2;
                    L[i].B = phi - plo;
                    // Lengthwise the row grows by the same margin at both ends and is clamped to
                    // the plan.
                    L[i].A0 -= pad; L[i].A1 += pad;
                    r.Fit(L[i].AlongX, ref L[i].A0, ref L[i].A1, false);
                    L[i].Coord = (plo + phi) / 2;
                    L[i].Lo = plo; L[i].Hi = phi;
                }
            }
        }
        else
        {
            Connect(r, sup, qa, overhang, pService, widen);
            r.Why = r.Lines.Count + r.Links.Count == 0 ? "تکیه‌گاهِ تنها — پیِ منفرد"
                  : r.Links.Count == 0 ? "نوارِ دوطرفه روی ردیف‌های ستون"
                  : "نوارِ دوطرفه روی ردیف‌های ستون؛ ستون‌های با افست با نوارِ مورب";
        }
        // One thickness applies to the whole layout in both branches.
        r.H = Thickness(d, hMin, pStrength);
        return r;
    }
}
