/*
 * Loads every frame from the model API (cSapModel) into Member records, with end coordinates,
 * section sizes and column or brace flags, and indexes each member under both of its end points;
 * it also collects the nodes of wall areas. Anchor then re-analyzes beams until no new beam is
 * found supported at both ends, because such anchored beams can themselves support other beams.
 * For(frame) calls Analyze, which uses Walk to follow collinear segments from each end through
 * unsupported nodes, and Probe to judge each end by columns, anchored crossing beams, point
 * restraints and walls. The supported and continuous ends then select divisor 8, 16, 18.5 or 21,
 * and each result is cached per frame name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// تشخیص خودکار نوع اتکای تیر و مقسوم‌علیهِ l
/// هر تیر تا گرهٔ تکیه‌گاه‌دار در امتداد خودش دنبال می‌شود. هر سر آن‌گاه تکیه‌گاه دارد که
/// ستونی زیر آن باشد، تیری مقیّد و غیرهم‌امتداد به آن برسد، گره مقید باشد یا روی دیوار باشد.
/// </summary>
public class AutoSupports
{
    /// <summary>
    /// Used as the distance limit for point-on-member tests, as the minimum distance from a member
    /// end in Passes, and as the Z slack for column tops and wall heights.
    /// </summary>
    public const double Tol = 0.02;                               // m

    // دو تیر تا ۱۰ درجه اختلاف امتداد هنوز هم‌امتداد شمرده می‌شوند
    private static readonly double ParallelCos = Math.Cos(10.0 * Math.PI / 180.0);

    private readonly cSapModel _sap;
    /// <summary>
    /// Receives the unused projection parameter from SegDist calls.
    /// </summary>
    private double _t;
    private readonly Dictionary<string, Member> _m = new Dictionary<string, Member>();
    private readonly Dictionary<string, List<Member>> _atPoint = new Dictionary<string, List<Member>>();
    private readonly Dictionary<string, double[]> _xyz = new Dictionary<string, double[]>();
    private readonly Dictionary<string, bool> _restrained = new Dictionary<string, bool>();
    private readonly List<double[][]> _walls = new List<double[][]>();
    /// <summary>
    /// Holds the names of beams whose whole chain was found supported at both ends. In Probe, only
    /// these beams can support another beam.
    /// </summary>
    private readonly HashSet<string> _anchored = new HashSet<string>();
    /// <summary>
    /// Also stores null for frames that are not analyzable beams.
    /// </summary>
    private readonly Dictionary<string, Result> _cache = new Dictionary<string, Result>();

    public class Member
    {
        public string Name, Label, I, J, Section;
        public double[] A, B;                                     // I و J
        public bool Column, Brace;
        public double T3, T2;                                     // بعد در صفحه و عمود بر آن (m)
        public double Angle;                                      // زاویهٔ محلی بر حسب درجه
        public bool Round;
        public double PlanLength
        {
            get { return Math.Sqrt(Sq(B[0] - A[0]) + Sq(B[1] - A[1])); }
        }
        public bool TopIs(string p) { return (A[2] >= B[2] ? I : J) == p; }
        public double[] Top { get { return A[2] >= B[2] ? A : B; } }
        public string Other(string p) { return p == I ? J : I; }
        public double[] At(string p) { return p == I ? A : B; }

        // گسترهٔ ستون در امتداد داده‌شده
        public double ExtentAlong(double ux, double uy)
        {
            if (Round) return T3;                                 // دایره فقط یک قطر دارد
            // Projects the direction onto the rotated local axes. With Angle 0, direction (1,0)
            // gives ex=1 and ey=0, so the result is T3, while (0,1) gives T2.
            double a = Angle * Math.PI / 180.0;
            double ex = Math.Abs(ux * Math.Cos(a) + uy * Math.Sin(a));
            double ey = Math.Abs(-ux * Math.Sin(a) + uy * Math.Cos(a));
            return ex >= ey ? T3 : T2;
        }
        public string Tag { get { return Name + (string.IsNullOrEmpty(Label) ? "" : " (" + Label + ")"); } }
    }

    /// <summary>
    /// Result of probing one beam end. Why collects the human-readable reasons that Describe joins.
    /// </summary>
    public class End
    {
        public string Point;
        public double[] P;
        public bool Supported;
        public bool Continuous;
        public double Reach;                                      // دستِ اهرم آنچه رد می‌شود، تا مرکز آن (m)
        public List<Member> ColumnsBelow = new List<Member>();
        public List<Member> ColumnsAbove = new List<Member>();
        public List<Member> Beams = new List<Member>();
        public List<string> Why = new List<string>();
    }

    public class Result
    {
        public double Divisor;                                    // 21، 18.5، 16 یا 8
        public string Type = "";
        public double SpanM;
        /// <summary>
        /// Equals SpanM, except for cantilevers, where For subtracts the supported end's Reach.
        /// </summary>
        public double LengthM;
        public string Note = "";
        public End EndA, EndB;
        public Member Beam;
        public List<Member> Chain = new List<Member>();           // همهٔ پاره‌هایی که دهانهٔ اسمی را می‌سازند
    }

    /// <summary>
    /// Every member must be indexed before Anchor runs, since Anchor probes neighbours through _m
    /// and _atPoint.
    /// </summary>
    public AutoSupports(cSapModel sap)
    {
        _sap = sap;
        Dictionary<string, double[]> dimsCache = new Dictionary<string, double[]>();
        int n = 0;
        string[] names = null;
        sap.FrameObj.GetNameList(ref n, ref names);
        foreach (string fr in names ?? new string[0])
        {
            string i = "", j = "";
            // A frame whose points cannot be read is skipped entirely and never appears in any
            // index.
            if (sap.FrameObj.GetPoints(fr, ref i, ref j) != 0) continue;
            Member m = new Member { Name = fr, I = i, J = j, A = P(i), B = P(j) };
            string p = "", l = "";
            if (sap.FrameObj.GetLabelFromName(fr, ref p, ref l) == 0) m.Label = p;
            eFrameDesignOrientation o = eFrameDesignOrientation.Null;
            sap.FrameObj.GetDesignOrientation(fr, ref o);
            double dz = Math.Abs(m.B[2] - m.A[2]);
            // Besides the model's own column orientation, any member that is vertical in plan but
            // has height counts as a column.
            m.Column = o == eFrameDesignOrientation.Column
                       || (m.PlanLength < 1e-6 && dz > 1e-6);
            // A non-column rising more than a tenth of its plan length is a brace. A 5 m plan with
            // a 0.6 m rise is a brace, but a 0.4 m rise is not.
            m.Brace = !m.Column && dz > 0.1 * m.PlanLength;   // مورب
            string sec = "", sa = "";
            sap.FrameObj.GetSection(fr, ref sec, ref sa);
            m.Section = sec;
            double[] d;
            // Dimensions are cached per section name, so each section is queried only once.
            if (!dimsCache.TryGetValue(sec, out d)) dimsCache[sec] = d = Dims(sec);
            m.T3 = d[0];
            m.T2 = d[1];
            m.Round = d[2] > 0;
            if (m.Column)
            {
                double ang = 0;
                bool adv = false;
                // The local angle is read only for columns, because ExtentAlong is only applied to
                // columns.
                sap.FrameObj.GetLocalAxes(fr, ref ang, ref adv);
                m.Angle = ang;
            }
            _m[fr] = m;
            Add(i, m);
            Add(j, m);
        }
        ReadWalls();
        Anchor();
    }

    private void Add(string p, Member m)
    {
        List<Member> l;
        if (!_atPoint.TryGetValue(p, out l)) _atPoint[p] = l = new List<Member>();
        l.Add(m);
    }
    private double[] P(string p)
    {
        double[] v;
        if (_xyz.TryGetValue(p, out v)) return v;
        double x = 0, y = 0, z = 0;
        _sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z);
        return _xyz[p] = new[] { x, y, z };
    }

    // ابعاد مقطع از تعریف آن
    private double[] Dims(string sec)
    {
        string m = "", rb = "", col = "", nc = "";
        double t3 = 0, t2 = 0;
        int rnd = 0;
        if (_sap.PropFrame.GetRectangle(sec, ref m, ref rb, ref t3, ref t2, ref rnd, ref col, ref nc) == 0)
            return new[] { t3, t2, 0.0 };
        if (_sap.PropFrame.GetCircle(sec, ref m, ref rb, ref t3, ref rnd, ref col, ref nc) == 0)
            return new[] { t3, t3, 1.0 };                     // دایره را مربع از t3 فرض کن
        return new double[3];
    }

    // دیوارها: گره‌های ناحیه‌هایی که طراحیِ آن‌ها دیوار است
    private void ReadWalls()
    {
        int n = 0;
        string[] names = null;
        if (_sap.AreaObj.GetNameList(ref n, ref names) != 0) return;
        foreach (string a in names ?? new string[0])
        {
            eAreaDesignOrientation o = eAreaDesignOrientation.Null;
            if (_sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
            int np = 0;
            string[] pts = null;
            if (_sap.AreaObj.GetPoints(a, ref np, ref pts) != 0 || pts == null) continue;
            _walls.Add(pts.Select(P).ToArray());
        }
    }

    private static double Sq(double v) { return v * v; }

    // فاصلهٔ نقطه از پاره‌خط در فضا
    private static double SegDist(double[] p, double[] a, double[] b, out double t)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        double l2 = dx * dx + dy * dy + dz * dz;
        t = l2 > 0 ? ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy + (p[2] - a[2]) * dz) / l2 : 0;
        double tc = Math.Max(0, Math.Min(1, t));
        return Math.Sqrt(Sq(p[0] - a[0] - tc * dx) + Sq(p[1] - a[1] - tc * dy) + Sq(p[2] - a[2] - tc * dz));
    }

    // نقطه را رد می‌کند اگر روی عضو و نه در سر آن باشد
    private static bool Passes(Member g, double[] p)
    {
        double t;
        double d = SegDist(p, g.A, g.B, out t);
        double len = Math.Sqrt(Sq(g.B[0] - g.A[0]) + Sq(g.B[1] - g.A[1]) + Sq(g.B[2] - g.A[2]));
        // For a 10 m member with t=0.001, t·len is 0.01 ≤ Tol, so the point counts as at the end
        // rather than passing through.
        return d <= Tol && t * len > Tol && (1 - t) * len > Tol;
    }

    // آیا دو عضو در پلان تقریباً هم‌امتدادند
    private static bool Collinear(Member a, Member b)
    {
        double ax = a.B[0] - a.A[0], ay = a.B[1] - a.A[1], bx = b.B[0] - b.A[0], by = b.B[1] - b.A[1];
        double ax2 = Math.Sqrt(ax * ax + ay * ay), bx2 = Math.Sqrt(bx * bx + by * by);
        // Only plan directions are compared, and the absolute cosine lets opposite directions
        // match. A member with zero plan length never matches.
        return ax2 > 1e-6 && bx2 > 1e-6 && Math.Abs(ax * bx + ay * by) / (ax2 * bx2) >= ParallelCos;
    }

    private bool Restrained(string p)
    {
        bool v;
        if (_restrained.TryGetValue(p, out v)) return v;
        bool[] r = new bool[6];
        // Only the three translational restraints count. A failing call counts as unrestrained.
        v = _sap.PointObj.GetRestraint(p, ref r) == 0 && (r[0] || r[1] || r[2]);
        return _restrained[p] = v;
    }

    // آیا گره روی یک دیوار قرار دارد
    private bool OnWall(double[] p)
    {
        foreach (double[][] w in _walls)
        {
            double z0 = w.Min(q => q[2]), z1 = w.Max(q => q[2]);
            // Walls outside the point's height range, widened by Tol, are skipped.
            if (p[2] < z0 - Tol || p[2] > z1 + Tol) continue;
            // دو سرِ دیوار در پلان: دورترین جفت نقاط
            double[] a = w[0], b = w[0];
            double best = -1;
            // Takes the pair of nodes farthest apart in plan as the wall line, comparing every
            // pair.
            foreach (double[] u in w)
                foreach (double[] v in w)
                {
                    double d = Sq(u[0] - v[0]) + Sq(u[1] - v[1]);
                    if (d > best) { best = d; a = u; b = v; }
                }
            double t;
            double d2 = SegDist(new[] { p[0], p[1], 0.0 }, new[] { a[0], a[1], 0.0 }, new[] { b[0], b[1], 0.0 }, out t);
            // best > 0 excludes walls whose nodes coincide in plan. The distance is measured in
            // plan with Z dropped.
            if (best > 0 && d2 <= 0.05) return true;          // 5 سانتی‌متر از خط دیوار
        }
        return false;
    }

    // یک سرِ تیر را بررسی می‌کند: ستون‌ها، تیرها، گرهٔ مقید و دیوار
    private End Probe(Member beam, string p, HashSet<string> chain)
    {
        End e = new End { Point = p, P = P(p) };
        // This is the plan unit direction of the original beam, used for column extents. Callers
        // filter out beams with zero plan length before reaching here.
        double ux = beam.B[0] - beam.A[0], uy = beam.B[1] - beam.A[1];
        double l = Math.Sqrt(ux * ux + uy * uy);
        ux /= l;
        uy /= l;

        bool collinear = false;
        HashSet<string> seen = new HashSet<string>();

        Action<Member, bool> add = delegate(Member g, bool through)
        {
            // The chain excludes the beam's own collinear segments, and seen stops any member from
            // being counted twice.
            if (chain.Contains(g.Name) || g.Brace || !seen.Add(g.Name)) return;

            if (g.Column)
            {
                // A column is below when it passes through the point, when its top is this point,
                // or when its top lies within Tol of this height. Otherwise it sits above and only
                // loads the beam.
                bool below = through || g.TopIs(p) || (!g.TopIs(p) && Math.Abs(g.Top[2] - e.P[2]) <= Tol);
                // A column that passes through the point counts as both below and above.
                bool above = through || !below;
                if (below)
                {
                    e.ColumnsBelow.Add(g);
                    e.Supported = true;
                    e.Why.Add("ستونِ " + g.Tag + (through ? " — از این نقطه رد می‌شود" : ""));
                    e.Reach = Math.Max(e.Reach, g.ExtentAlong(ux, uy) / 2);
                }
                if (above) e.ColumnsAbove.Add(g);
                return;
            }

            e.Beams.Add(g);
            bool col = Collinear(beam, g);
            if (col) collinear = true;
            // Only anchored, non-collinear beams give support. A collinear beam only marks
            // continuity.
            if (_anchored.Contains(g.Name) && !col)
            {
                e.Supported = true;
                e.Reach = Math.Max(e.Reach, g.T2 / 2);
                e.Why.Add("تیرِ " + g.Tag + (through ? " — از این نقطه رد می‌شود و آنجا تقسیم نشده" : ""));
            }
        };

        // تیرهایی که دقیقاً در همین گره تقسیم شده‌اند
        List<Member> here;
        // First come the members that end exactly at p.
        if (_atPoint.TryGetValue(p, out here))
            foreach (Member g in here)
                if (!ReferenceEquals(g, beam)) add(g, false);

        // و تیرهایی که تقسیم نشده از این گره گذشته‌اند
        foreach (Member g in _m.Values)
            if (!ReferenceEquals(g, beam)
                && !chain.Contains(g.Name) && !seen.Contains(g.Name)
                && g.I != p && g.J != p)
            {
                // Passes means p lies inside g. Otherwise p is merely within Tol of g, for example
                // near one of its ends, and is treated as not passing through.
                if (Passes(g, e.P)) add(g, true);
                else if (SegDist(e.P, g.A, g.B, out _t) <= Tol) add(g, false);
            }

        if (e.ColumnsBelow.Count == 0)
        {
            foreach (Member g in e.ColumnsAbove)
                e.Why.Add("ستونِ رو‌تیریِ " + g.Tag + " (بار، نه تکیه‌گاه)");
        }
        if (Restrained(p))
        {
            e.Supported = true;
            e.Why.Add("گرهٔ مقید");
        }
        if (OnWall(e.P))
        {
            e.Supported = true;
            e.Why.Add("دیوار");
        }
        // Continuity needs both support and a collinear beam. An unsupported collinear end is
        // walked past instead.
        e.Continuous = e.Supported && collinear;
        return e;
    }

    // از یک سر در امتداد تیر پیش می‌رود تا به گرهٔ تکیه‌گاه‌دار برسد
    private End Walk(Member beam, Member cur, string p, List<Member> chain, HashSet<string> names)
    {
        for (int g = 0; g < 100; g++)
        {
            End w = Probe(beam, p, names);
            if (w.Supported) return w;
            Member next = null;
            List<Member> here;
            if (_atPoint.TryGetValue(p, out here))
                next = here.FirstOrDefault(m => !ReferenceEquals(m, cur) && !m.Column && !m.Brace
                                                && !names.Contains(m.Name) && Collinear(beam,m));
            if (next == null) return w;
            chain.Add(next);
            names.Add(next.Name);
            cur = next;
            p = next.Other(p);
        }
        return Probe(beam, p, names);
    }

    private Result Analyze(Member b)
    {
        Result r = new Result { Beam = b };
        r.Chain.Add(b);
        HashSet<string> names = new HashSet<string>();
        names.Add(b.Name);
        // Both walks share chain and names. The ends are therefore probed again afterwards, so
        // that each end is judged with the complete chain excluded, including segments added by
        // the other walk.
        r.EndA = Walk(b, b, b.I, r.Chain, names);
        r.EndB = Walk(b, b, b.J, r.Chain, names);
        r.EndA = Probe(b, r.EndA.Point, names);
        r.EndB = Probe(b, r.EndB.Point, names);
        // Two 3 m segments joined at an unsupported node give a span of 6 m.
        r.SpanM = r.Chain.Sum(m => m.PlanLength);
        r.LengthM = r.SpanM;
        return r;
    }

    // تیرهایی که هر دو سرشان تکیه‌گاه دارند، تا وقتی چیزی عوض می‌شود، مقید علامت می‌خورند
    private void Anchor()
    {
        bool changed = true;
        // A beam can become supported by beams anchored earlier in the same pass or in an earlier
        // pass. Passes stop when nothing changes, or after 50.
        for (int pass = 0; changed && pass < 50; pass++)
        {
            changed = false;
            foreach (Member m in _m.Values)
            {
                if (m.Column || m.Brace || m.PlanLength < 1e-6 || _anchored.Contains(m.Name)) continue;
                Result r = Analyze(m);
                if (r.EndA.Supported && r.EndB.Supported)
                {
                    // Every segment of the chain is anchored, not just the analyzed beam.
                    foreach (Member g in r.Chain) _anchored.Add(g.Name);
                    changed = true;
                }
            }
        }
    }

    public Result For(string frame)
    {
        Result hit;
        if (_cache.TryGetValue(frame, out hit)) return hit;
        Member b;
        if (!_m.TryGetValue(frame, out b) || b.Column || b.Brace || b.PlanLength < 1e-6)
            return _cache[frame] = null;

        Result r = Analyze(b);
        // Counts the continuous ends, from 0 to 2.
        int cont = (r.EndA.Continuous ? 1 : 0) + (r.EndB.Continuous ? 1 : 0);
        bool A = r.EndA.Supported, B = r.EndB.Supported;

        // When exactly one end is supported, divisor 8 applies. With a span of 3 m and a supported
        // Reach of 0.2 m, LengthM is 2.8 m, never below 0.01.
        if (A != B)
        {
            End free = A ? r.EndA : r.EndB;
            r.Divisor = 8;
            r.Type = "طره (خودکار)";
            // دهانهٔ آزاد تا مرکز تکیه‌گاهِ سر مقیّد
            r.LengthM = Math.Max(r.SpanM - free.Reach, 0.01);
        }
        else if (!A)
        {
            // When neither end is supported, divisor 16 is used and a note asks for a check.
            r.Divisor = 16;
            r.Type = "ساده (خودکار)";
            r.Note = "هیچ سرِ این تیر روی تکیه‌گاهِ قطعی نیست (مثلاً تیرِ لبهٔ بالکن) — ساده فرض شد؛ بررسی کنید";
        }
        else if (cont == 2) { r.Divisor = 21;   r.Type = "پیوسته دوطرفه (خودکار)"; }
        else if (cont == 1) { r.Divisor = 18.5; r.Type = "پیوسته یکطرفه (خودکار)"; }
        else                { r.Divisor = 16;  r.Type = "ساده (خودکار)"; }

        // The note lists all segment names when the span is built from several collinear pieces.
        if (r.Chain.Count > 1)
            r.Note = (r.Note.Length > 0 ? r.Note + "؛ " : "")
                     + "دهانه از " + r.Chain.Count + " قطعهٔ هم‌امتداد است ("
                     + string.Join("+", r.Chain.Select(m => m.Name).ToArray()) + ") که در گرهِ بی‌تکیه‌گاه به هم رسیده‌اند";
        return _cache[frame] = r;
    }

    public double DivisorFor(string frame, out string type)
    {
        Result r = For(frame);
        type = r == null ? "" : r.Type;
        // Returns 0 and an empty type when the frame is not an analyzable beam.
        return r == null ? 0 : r.Divisor;
    }

    public Member Get(string frame)
    {
        Member m;
        return _m.TryGetValue(frame, out m) ? m : null;
    }


    public static string Describe(End e)
    {
        // Plan coordinates are shown to at most two decimals.
        string pos = "(" + e.P[0].ToString("0.##") + ", " + e.P[1].ToString("0.##") + ")";
        if (!e.Supported)
            return "سرِ " + e.Point + " " + pos + ": آزاد"
                   + (e.Why.Count > 0 ? "؛ " + string.Join("، ", e.Why.ToArray()) : "")
                   + (e.Beams.Count > 0 ? " (تیرِ " + string.Join("، ", e.Beams.Select(b => b.Tag).ToArray()) + " خودش تکیه‌گاهِ قطعی ندارد)" : "");
        return "سرِ " + e.Point + " " + pos + ": "
               + (e.Continuous ? "پیوسته، " : "") + string.Join("، ", e.Why.ToArray());
    }
}
