/*
 * Designs ribbed (joist) floor panels and solid slab panels, collecting designed types, code
 * checks, warnings, span tables and solid slab details in one JoistResult. Design fills the
 * assumed sections, builds a JLayout per panel (span extents, end continuity from EndOf and
 * support widths from SupportAt), searches the smallest block depth by trial runs of DesignJoist,
 * and then groups layouts into types and designs each type with FlexT/Flex, Pick, shear, minimum
 * depth and Deflection. It then adds span tables for moulded sections, section-level checks and
 * solid slabs from DesignSolid, and ApplyStripDesign can afterwards replace slab meshes with a
 * model strip design. JSection objects are shared and mutated: setting Depth changes self weight
 * and so every later Dead value, so the depth search must finish before types are grouped. Lengths
 * are in mm and area loads in N/mm², so a per-joist line load is a load times a spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class JoistDesign
{
    /// <summary>
    /// Bottom bar diameters in mm; DesignJoist keeps only 8–16 unless the section is moulded or the
    /// heel is at least 55 mm thick.
    /// </summary>
    static readonly double[] BottomDias = { 8, 10, 12, 14, 16, 18, 20 };
    /// <summary>
    /// Top bar diameters in mm, offered to Pick for the negative moments at continuous and end
    /// supports.
    /// </summary>
    static readonly double[] TopDias = { 8, 10, 12, 14, 16 };

    /// <summary>
    /// Cross-sectional area of one bar of diameter d; for example d = 12 gives π·144/4 ≈ 113.1 mm².
    /// </summary>
    public static double Area(double d) { return Math.PI * d * d / 4.0; }

    public static JoistResult Design(JoistModel jm, JoistOptions o)
    {
        // Mesh bar and spacing start from the options; SectionChecks may later replace MeshSpacing
        // when the topping mesh fails 9-19-4.
        var r = new JoistResult { MeshBar = o.MeshBar, MeshSpacing = o.MeshSpacing };
        double fc = o.Fc;

        // fill the assumed joist sections per the options
        foreach (var s in jm.Joists.Select(p => p.Sec).Distinct().Where(q => q.Assumed)) {
            // Both rib widths are set to JoistWidth, so an assumed section is modelled with a
            // uniform rib; Distinct keeps a section shared by several panels from being filled
            // more than once.
            s.Topping = o.JoistTopping; s.RibTop = s.RibBottom = o.JoistWidth; s.Spacing = o.JoistSpacing;
            // When the options give no depth, 300 mm is used only so that self weight has a value;
            // the block search below replaces it.
            s.Depth = o.JoistDepth > 0 ? o.JoistDepth : 300; // provisional for deflection until blocks chosen
        }
        foreach (var p in jm.Joists)
        {
            // Layouts are built with joist positions, and their Start/End continuity feeds Cont,
            // the grouping key and every later design step.
            var L = Layout(jm, p, true);
            r.Layouts.Add(L);
        }
        // joist block: smallest standard block (200/250/300/350) at which EVERY panel
        // of the section passes flexure and deflection together (9-19-2)
        if (o.JoistDepth <= 0)
            foreach (var sec in jm.Joists.Select(p => p.Sec).Distinct().Where(q => q.Assumed))
            {
                // All layouts of panels that use this section; the chosen block must satisfy every
                // one of them.
                var ls = r.Layouts.Where(l => l.Panel.Sec == sec).ToList();
                double need = ls.Select(l =>
                {
                    // Table 9-11-1 divisor by continuous ends: 16 with none, 18.5 with one, 21
                    // with two. For example, a 6000 mm span with one continuous end and fy 420
                    // needs 6000/18.5 × (0.4 + 420/700) ≈ 324.3 mm, reported as 325.
                    int nc = Cont(l); double div = nc == 0 ? 16.0 : nc == 1 ? 18.5 : 21.0;
                    // This table depth goes only into the summary warning; the block choice rests
                    // on the trial designs below.
                    return l.Span / div * (0.4 + o.Fy / 700);
                }).DefaultIfEmpty(0).Max();
                // Candidate block heights in mm; the total depth is the block plus the topping.
                double[] opts = { 200, 250, 300, 350 };
                double chosen = 0; string why = "";
                foreach (var b in opts)
                {
                    // Setting Depth before each trial also changes SelfWeight, so Dead computed
                    // inside the trial carries the weight of that block.
                    sec.Depth = b + sec.Topping;
                    var fail = ls.Select(l =>
                    {
                        // Each panel is tried on its own clear span and centre-line span, not on
                        // the rounded type span, and a throwaway JoistResult keeps trial warnings
                        // out of r.
                        var t0 = new JType { Name = "A", Sec = sec, Ln = l.Clear, L = l.Span, ContEnds = Cont(l),
                                             Dead = Dead(jm, l.Panel, o), Live = Live(l.Panel, o) };
                        DesignJoist(t0, o, fc, new JoistResult { MeshBar = o.MeshBar, MeshSpacing = o.MeshSpacing });
                        // A trial fails only on flexure (clauses starting 9-7), computed
                        // deflection (9-19-2) or the bottom-bar check; shear and detailing checks
                        // do not affect the block choice.
                        return t0.Checks.FirstOrDefault(q => !q.Ok && (q.Clause.StartsWith("9-7") || q.Clause.StartsWith("9-19-2") || q.Item == "Bottom bars"));
                    }).FirstOrDefault(q => q != null);
                    // Blocks are tried from smallest to largest, so the first one where no panel
                    // fails is the smallest adequate block.
                    if (fail == null) { chosen = b; break; }
                    // why holds the last failure, which the warning below reports if even 350
                    // fails.
                    why = fail.Item + ": " + fail.Value;
                }
                // With no passing block the deepest one is kept and a warning advises a double
                // joist or a solid slab.
                if (chosen == 0) { chosen = 350; r.Warnings.Add(sec.Name + ": even 35 cm block does not satisfy flexure/deflection (" + why + ") - double joist or solid slab"); }
                // Final depth is written back to the shared section, so every type and table built
                // later uses it.
                sec.Depth = chosen + sec.Topping;
                // Summary warning: it records the model's equivalent slab thickness, the rib width
                // and spacing, the block plus topping, and the table-only depth for comparison.
                r.Warnings.Add(sec.Name + " (model: equivalent slab " + (int)sec.ModelThickness + " mm" + (sec.ShortSpan ? ", no direction in model - short span used" : ", one-way, local axis 1") +
                               "): joist " + (int)sec.RibBottom + " @ " + (int)sec.Spacing +
                               ", block " + (int)chosen + " + topping " + (int)sec.Topping + " = " + (int)sec.Depth +
                               " mm (smallest standard block with flexure and deflection OK; Table 9-11-1 alone would need " + (int)Math.Ceiling(need) + ")");
            }
        // type grouping: same section, clear span class, continuity class and loads
        var groups = r.Layouts.GroupBy(l => l.Panel.Sec.Name + "|" + Math.Ceiling(l.Clear / 100.0)
                       + "|" + Cont(l)
                       + "|" + Math.Round(Dead(jm, l.Panel, o) * 1e5) + "|" + Math.Round(Live(l.Panel, o) * 1e5))
                      .Select(g => g.ToList()).OrderBy(g => g[0].Panel.Sec.Name).ThenByDescending(g => g.Max(l => l.Clear)).ToList();
        // Running number for type names J1, J2, … in the sorted group order (section name, then
        // longest clear span first).
        int ti = 1;
        foreach (var g in groups)
        {
            // The layout with the longest clear span governs the group; its clear span is rounded
            // up to the next 100 mm, so 4230 becomes 4300, the same class the grouping key uses.
            var wch = g.OrderByDescending(l => l.Clear).First();
            // Loads are rounded to 1e-5 N/mm² (0.01 kN/m²) in the key, so layouts in one group
            // share section, span class, continuity count and loads, and the governing layout's
            // values stand for all of them.
            var t = new JType { Name = "J" + ti++, Sec = wch.Panel.Sec,
                                Ln = Math.Ceiling(wch.Clear / 100.0) * 100.0, L = g.Max(l => l.Span),
                                ContEnds = Cont(wch), Dead = Dead(jm, wch.Panel, o), Live = Live(wch.Panel, o),
                                Panels = g.Count, Joists = g.Sum(l => l.JoistB.Count) };
            // The grouped layouts are kept on the type so Deflection can take the largest actual
            // clear span, not the rounded one.
            t.Layouts.AddRange(g);
            // Warnings from the real types go straight into r, unlike the depth trials.
            DesignJoist(t, o, fc, r);
            r.Types.Add(t);
        }
        // publication 543 span tables (moulded): one per section/load group
        foreach (var g in r.Types.Where(x => x.Sec.Moulded).GroupBy(
                     x => x.Sec.Name + "|" + Math.Round(x.Dead * 1e5) + "|" + Math.Round(x.Live * 1e5)))
        {
            // All types in a group share section and rounded loads, so the first one stands for
            // the whole table.
            var rep = g.First();
            var tab = new JSpanTable { Sec = rep.Sec, Dead = rep.Dead, Live = rep.Live };
            // Clear spans in metres; the leading 0 only gives the lower bound of the first row, so
            // row i covers lns[i-1] to lns[i].
            double[] lns = { 0, 3.0, 3.5, 4.0, 4.5, 5.0, 5.5, 6.0, 6.5, 7.0, 7.5, 8.0 };
            for (int i = 1; i < lns.Length; i++)
            {
                // Each table row is designed at the upper clear span of the row, with the
                // centre-line span 300 mm longer and one continuous end assumed.
                var t = new JType { Name = "T", Sec = rep.Sec, Ln = lns[i] * 1000, L = lns[i] * 1000 + 300, ContEnds = 1,
                                    Dead = rep.Dead, Live = rep.Live };
                var r2 = new JoistResult { MeshBar = o.MeshBar, MeshSpacing = o.MeshSpacing };
                DesignJoist(t, o, fc, r2);
                // The row flag comes from the flexure checks (clauses starting 9-7) and is stored
                // as 1 or 0.
                bool ok = t.Checks.Where(c => c.Clause.StartsWith("9-7")).All(c => c.Ok) && t.BotN * Area(t.BotDia) + 1e-6 >= 0;
                // Row layout: span from, span to, top bar count, top diameter, bottom bar count,
                // bottom diameter, flag.
                tab.Rows.Add(new[] { lns[i - 1], lns[i], t.TopContN, t.TopContDia, t.BotN, t.BotDia, ok ? 1 : 0 });
            }
            r.SpanTables.Add(tab);
        }
        // per-section publication checks (width/depth/clear spacing/topping/mesh)
        foreach (var sec in r.Types.Select(t => t.Sec).Distinct()) SectionChecks(sec, o, r);
        // solid slabs
        int si = 1;
        // Solid panels are designed only after every joist type, so they come after the joist
        // checks in r.
        foreach (var p in jm.Solids)
        {
            var s = DesignSolid(jm, p, o, fc, r);
            // DesignSolid returns null when either direction has no clear span; such panels get no
            // name, so numbering stays consecutive.
            if (s != null) { s.Name = "S" + si++; r.Solids.Add(s); }
        }
        // equal solid slabs across the floor share one name so the detail draws once
        foreach (var g in r.Solids.GroupBy(x => x.Label).ToList())
        {
            // Solids with the same label (thickness and all meshes) take the first one's name; for
            // example, if S3 equals S1 it is renamed S1, so S3 no longer appears.
            string nm = g.First().Name;
            foreach (var s in g) s.Name = nm;
        }
        return r;
    }
    /// <summary>
    /// Count of continuous ends, 0 to 2, used as continuity class and for the moment and depth
    /// coefficients.
    /// </summary>
    static int Cont(JLayout l) { return (l.Start.Continuous ? 1 : 0) + (l.End.Continuous ? 1 : 0); }

    // ---- the real joist cross-section weight (topping slab plus the tapered ribs averaged over one spacing)
    public static double SelfWeight(JSection sec, double gamma)
    {
        // A non-joist section weighs as a full slab of its depth.
        if (!sec.IsJoist) return gamma * sec.Depth;
        // Spacing falls back to 500 mm when none is set, the same default used in Layout and
        // DesignJoist.
        double b2 = sec.Spacing > 0 ? sec.Spacing : 500; double d = sec.Depth, d2 = sec.Topping;
        // Topping plus rib concrete spread over one spacing; for example, depth 300, topping 50,
        // ribs 100/100 at 500 gives an equivalent 50 + 250 × 100/500 = 100 mm of concrete.
        return gamma * (d2 + (d - d2) * (sec.RibTop + sec.RibBottom) / 2.0 / b2);
    }
    public static double Dead(JoistModel jm, JPanel p, JoistOptions o)
    {
        // A positive override replaces every panel's superimposed dead load; self weight is then
        // added, scaled by the model's SelfWeightFactor.
        double d = o.DeadOverride > 0 ? o.DeadOverride : p.Dead;
        return d + jm.SelfWeightFactor * SelfWeight(p.Sec, o.UnitWeight);
    }
    /// <summary>
    /// A positive live override likewise replaces every panel's live load.
    /// </summary>
    public static double Live(JPanel p, JoistOptions o) { return o.LiveOverride > 0 ? o.LiveOverride : p.Live; }
    /// <summary>
    /// Governing factored load of the two combinations; for example, D = 5 and L = 2 gives max(7.0,
    /// 9.2) = 9.2.
    /// </summary>
    public static double Wu(double d, double l) { return Math.Max(1.4 * d, 1.2 * d + 1.6 * l); }

    // ---------------- geometry of a panel: ribs direction (=span), ends, joists ----------------
    public static JLayout Layout(JoistModel jm, JPanel p, bool joists)
    {
        var L = new JLayout { Panel = p };
        // Vertex coordinates projected onto the joist direction (Ux, Uy): a runs along the span
        // and b across it.
        var a = p.P.Poly.Select(q => q[0] * p.Ux + q[1] * p.Uy).ToList();
        var b = p.P.Poly.Select(q => -q[0] * p.Uy + q[1] * p.Ux).ToList();
        L.AMin = a.Min(); L.AMax = a.Max(); L.BMin = b.Min(); L.BMax = b.Max();
        // Start is the end at minimum a, searched on the side before it (-1); End is at maximum a,
        // searched after it (+1).
        L.Start = EndOf(jm, p, L, L.AMin, -1);
        L.End = EndOf(jm, p, L, L.AMax, 1);
        // Side supports are beams or walls running along the joists at the two b edges; across =
        // false makes SupportAt test the other projection.
        L.SideL = SupportAt(jm, p, L.BMin, L.AMin, L.AMax, false);
        L.SideR = SupportAt(jm, p, L.BMax, L.AMin, L.AMax, false);
        if (joists)
        {
            double b2 = p.Sec.Spacing > 0 ? p.Sec.Spacing : 500;
            // Usable width is the panel width minus half of each side support, since ribs start at
            // the support centre lines.
            double w = L.BMax - L.BMin - L.SideL / 2 - L.SideR / 2;
            // Number of ribs fitting the width at the spacing, with a small tolerance and at least
            // one; for example, 2050 mm at 500 gives floor(4.1) = 4.
            int n = Math.Max(1, (int)Math.Floor(w / b2 + 1e-6));
            // Centre of the usable width; ribs are placed symmetrically about it.
            double c = ((L.BMin + L.SideL / 2) + (L.BMax - L.SideR / 2)) / 2.0;
            // Offsets are (i - (n-1)/2) spacings, so four ribs sit at -1.5, -0.5, 0.5 and 1.5
            // spacings from the centre.
            for (int i = 0; i < n; i++) L.JoistB.Add(c + (i - (n - 1) / 2.0) * b2);
        }
        return L;
    }

    static JEnd EndOf(JoistModel jm, JPanel p, JLayout l, double edge, int side)
    {
        var e = new JEnd { A = edge };
        // Width of the widest beam or wall crossing this end; zero means no support was found.
        e.Support = SupportAt(jm, p, edge, l.BMin, l.BMax, true); // beam/wall across this end
        e.HasSupport = e.Support > 0;
        // Every model panel is a possible neighbour; the loop stops at the first one giving
        // continuity.
        foreach (var q in jm.M.Panels)
        {
            // The panel's own polygon is skipped by reference.
            if (ReferenceEquals(q, p.P)) continue;
            // Degenerate polygons and openings cannot carry continuity.
            if (q.Poly.Count < 3 || string.Equals(q.PropertyType, "Opening", StringComparison.OrdinalIgnoreCase)) continue;
            // Panels whose section is "None" are ignored as neighbours.
            if (string.Equals(q.Section, "None", StringComparison.OrdinalIgnoreCase)) continue;
            var a = q.Poly.Select(z => z[0] * p.Ux + z[1] * p.Uy).ToList();
            var b = q.Poly.Select(z => -z[0] * p.Uy + z[1] * p.Ux).ToList();
            // Before the start the neighbour's largest a faces this edge; after the end it is its
            // smallest a.
            double qEdge = side < 0 ? a.Max() : a.Min();          // facing edge of that panel
            // The facing edges must lie within 60 mm of each other along the span.
            if (Math.Abs(qEdge - edge) >= 60) continue;           // facing edges must coincide
            double ov = Math.Min(b.Max(), l.BMax) - Math.Max(b.Min(), l.BMin);
            // The shared width must be at least 30% of the narrower of the two panels, so a corner
            // touch does not count.
            if (ov < 0.3 * Math.Min(b.Max() - b.Min(), l.BMax - l.BMin)) continue;
            // The neighbour is matched to a designed panel by its polygon reference.
            var jp = jm.Panels.FirstOrDefault(x => ReferenceEquals(x.P, q));
            if (jp == null)
            {
                // not designed here: a waffle neighbour counts as continuity
                var w = jm.M.SectionOf(q);
                // A waffle neighbour that is not designed here gives continuity and ends the
                // search; any other undesigned panel is passed over.
                if (w != null && w.IsWaffle) { e.Continuous = true; e.NeighbourSystem = "WAFFLE"; break; }
                continue;
            }
            // The neighbour is recorded even when it gives no continuity, so the last such one
            // remains if nothing continuous follows.
            e.Neighbour = jp;
            // a ribbed neighbour running the other way is no continuity for this joist
            bool sameDir = jp.Sec.Kind == "Solid"
                || (jp.Sec.IsJoist && Math.Abs(jp.Ux * p.Ux + jp.Uy * p.Uy) > 0.99);
            // A solid neighbour gives continuity; a joist neighbour only when its ribs are
            // parallel or antiparallel within about 8° (|cos| > 0.99).
            e.Continuous = sameDir;
            e.NeighbourSystem = jp.Sec.Kind == "Solid" ? "SOLID" : "JOIST";
            // Only a continuous neighbour stops the search; otherwise a later panel may still
            // overwrite these fields.
            if (e.Continuous) break;
        }
        return e;
    }

    // widest beam or wall lying along 'edge' and covering at least 30% of lo..hi
    static double SupportAt(JoistModel jm, JPanel p, double edge, double lo, double hi, bool across)
    {
        // Zero is returned when no beam or wall qualifies.
        double best = 0;
        // Projection along this panel's joists; B below is the projection across them.
        Func<double, double, double> A = (x, y) => x * p.Ux + y * p.Uy;    // along this panel's joists
        Func<double, double, double> B = (x, y) => -x * p.Uy + y * p.Ux;   // across this panel's joists
        Action<double, double, double, double, double> consider = (x1, y1, x2, y2, w) =>
        {
            // With across set, both member ends must lie near the edge in the along-joist
            // coordinate, so the member runs across the joists; otherwise the roles swap.
            double al = across ? A(x1, y1) : B(x1, y1), ah = across ? A(x2, y2) : B(x2, y2);
            double bl = across ? B(x1, y1) : A(x1, y1), bh = across ? B(x2, y2) : A(x2, y2);
            // Tolerance is the larger of 60 mm and half the member width, so a 300 mm beam may sit
            // up to 150 mm off the edge line.
            if (Math.Abs(al - edge) > Math.Max(60, w / 2) || Math.Abs(ah - edge) > Math.Max(60, w / 2)) return;
            double ov = Math.Min(Math.Max(bl, bh), hi) - Math.Max(Math.Min(bl, bh), lo);
            // The member must cover at least 30% of the lo..hi range; shorter pieces are ignored.
            if (ov < 0.3 * (hi - lo)) return;
            // Of all qualifying members the widest width is kept.
            best = Math.Max(best, w);
        };
        // Beams use their width and walls their thickness as the support width.
        foreach (var b in jm.M.Beams) consider(b.X1, b.Y1, b.X2, b.Y2, b.Width);
        foreach (var w in jm.M.Walls) consider(w.X1, w.Y1, w.X2, w.Y2, w.Thickness);
        return best;
    }

    // ===================== the individual joist design =====================
    static void DesignJoist(JType t, JoistOptions o, double fc, JoistResult r)
    {
        var sec = t.Sec;
        // Spacing defaults to 500 mm here as in Layout.
        double b2 = sec.Spacing > 0 ? sec.Spacing : 500;   // c/c spacing
        double h = sec.Depth;                               // total depth incl topping
        double d2 = sec.Topping;
        double bwMin = sec.RibMin;                          // minimum web width
        // Heel width falls back to the minimum web width.
        double bwBot = sec.RibBottom > 0 ? sec.RibBottom : bwMin; // bottom width (heel)
        // A heel of 180 mm or more is treated as a double joist, doubling the required bottom bars
        // and allowing up to four top bars.
        t.Double = bwBot >= 180;                            // a double joist is two ribs side by side
        t.Wu = Wu(t.Dead, t.Live);
        // Example: wu 9.2 kN/m² = 0.0092 N/mm² at 500 mm gives w = 4.6 N/mm.
        double w = t.Wu * b2;                               // N/mm per joist
        double ln = t.Ln;
        // Positive moment is taken as wl²/8 whatever the continuity; with w = 4.6 N/mm and ln =
        // 5000 that is 14.4 kN·m.
        t.Mpos = w * ln * ln / 8.0;
        // A continuous end carries wl²/9 (12.8 kN·m in the same example); with no continuous end
        // this stays zero.
        t.MnegCont = t.ContEnds > 0 ? w * ln * ln / 9.0 : 0;
        // A discontinuous end on a beam carries wl²/24 (4.8 kN·m in the example); with both ends
        // continuous this stays zero.
        t.MnegEdge = t.ContEnds < 2 ? w * ln * ln / 24.0 : 0;
        // End shear is wl/2, raised by 15% when exactly one end is continuous.
        double vu = (t.ContEnds == 1 ? 1.15 : 1.0) * w * ln / 2.0;
        string where = t.Name;

        double sqrtfc = Math.Sqrt(fc);
        // Minimum steel ratio max(0.25√fc, 1.4)/fy; for fc 25 and fy 420, 1.4 governs and gives
        // about 0.00333.
        double asMinRatio = Math.Max(0.25 * sqrtfc, 1.4) / o.Fy;
        // bottom steel: effective depth to 6 mm above the cover
        double dBot = h - o.CoverBottom - 6;
        // positive moment: effective flange width (8 t each side, half the clear spacing, ln/8)
        double bf = Math.Min(b2, sec.RibTop + 2 * Math.Min(8 * d2, Math.Min((b2 - sec.RibTop) / 2, ln / 8)));
        bool ratioOut;
        // ratioOut receives FlexT's flag: true when strength is reached and the section is
        // tension-controlled.
        t.AsPos = FlexT(t.Mpos, bf, bwMin, d2, dBot, fc, o.Fy, out ratioOut);
        // Minimum steel is based on the narrowest web width.
        double asMinJ = asMinRatio * bwMin * dBot;
        double asPos = Math.Max(t.AsPos, asMinJ);
        double[] outSet = sec.Moulded || o.HeelThickness >= 55 ? BottomDias : BottomDias.Where(d => d <= 16).ToArray();
        // At least two bottom bars for a single rib and four for a double joist.
        int needN = t.Double ? 4 : 2;
        // A single rib takes three bars only when its heel is at least 120 mm wide.
        int maxN = t.Double ? 4 : bwBot >= 120 ? 3 : 2;
        // Pick gives the least area meeting the need with the fewest bars, or maxN of the largest
        // diameter when nothing reaches it, so posOk must be checked next.
        Pick(asPos, outSet, needN, maxN, out t.BotN, out t.BotDia);
        bool posOk = t.BotN * Area(t.BotDia) >= asPos - 1e-6;
        // The flexure check passes only when the section is tension-controlled and the chosen bars
        // cover the required area.
        Add(t, "9-7 / 9-8", "Positive Mu = wu ln2/8", "phiMn >= Mu",
            $"{Kn(t.Mpos)} kN.m -> As {Math.Ceiling(asPos)} mm2", ratioOut && posOk, where);
        Add(t, sec.Moulded ? "9-11-7-2-3" : "543", "Bottom bars", $">= 2 bars, dia 8-{(sec.Moulded || o.HeelThickness >= 55 ? 20 : 16)}",
            $"{t.BottomLabel} ({(int)(t.BotN * Area(t.BotDia))} mm2)", posOk, where);
        if (!posOk) r.Warnings.Add($"{t.Name}: bottom bars not enough ({(int)asPos} mm2) - use double joist or deeper section");
        // Top-bar depth sits below the top cover, the mesh bar and half a top bar, since the mesh
        // lies above the top bars.
        double dTop = h - o.CoverTop - o.MeshBar - o.TopBar / 2.0;      // top-bar centroid depth (mesh sits above the bars)
        // Top bars are limited to two per rib, so four for a double joist.
        int cdiv = t.Double ? 4 : 2;                                   // the two ribs are separate members
        if (t.MnegCont > 0)
        {
            bool ok;
            // Negative moment puts compression at the bottom, so a rectangle of heel width is
            // designed.
            t.AsNegCont = Flex(t.MnegCont, bwBot, dTop, fc, o.Fy, out ok);
            // Minimum steel applies at continuous supports; the edge moment below is designed
            // without it.
            double asReq = Math.Max(t.AsNegCont, asMinRatio * bwBot * dTop);
            // Top bars may start from a single bar.
            Pick(asReq, TopDias, 1, cdiv, out t.TopContN, out t.TopContDia);
            bool negOk = ok && t.TopContN * Area(t.TopContDia) >= asReq - 1e-6;
            Add(t, "9-7 / 9-8", "Negative Mu (continuous) = wu ln2/9", "phiMn >= Mu",
                $"{Kn(t.MnegCont)} kN.m -> {t.TopContN}T{(int)t.TopContDia}", negOk, where);
            if (!negOk) r.Warnings.Add($"{t.Name}: negative moment at continuous support needs more than {cdiv} bars - check section");
        }
        if (t.MnegEdge > 0)
        {
            bool ok;
            // The end-on-beam top steel is sized for its moment alone, without a minimum.
            t.AsNegEdge = Flex(t.MnegEdge, bwBot, dTop, fc, o.Fy, out ok);
            Pick(t.AsNegEdge, TopDias, 1, cdiv, out t.TopEdgeN, out t.TopEdgeDia);
            Add(t, "9-7 / 9-8", "Negative Mu (end on beam) = wu ln2/24", "phiMn >= Mu",
                $"{Kn(t.MnegEdge)} kN.m -> {t.TopEdgeN}T{(int)t.TopEdgeDia}", ok, where);
        }
        // shear at d from support face
        double phiVcQ = 0.14025 * sqrtfc * bwMin * dBot;
        // Factored shear is reduced to a section at dBot from the support face.
        t.Vu = vu - w * dBot;
        if (t.Vu > phiVcQ)
        {
            // solid band from the support face that carries resisting area >= Vu
            double band = (vu - phiVcQ) / w;
            // The band is rounded up to 50 mm, so 701 becomes 750.
            t.SolidBand = Math.Ceiling(band / 50.0) * 50.0;
            // In the solid zone the full spacing acts as web, without the 1.1 factor (0.1275 =
            // 0.75 × 0.17).
            double phiVcS = 0.1275 * sqrtfc * b2 * dBot;
            // The shear check passes only if the fully solid width can take the shear at d; the
            // warning is added either way.
            bool cap = t.Vu <= phiVcS;
            Add(t, "9-11-7-2-2", "Shear at d (joist)", "phiVc = 1.1x0.75x0.17 sqrt(fc) bw d = " + Kn1(phiVcQ) + " kN",
                $"{Kn1(t.Vu)} kN -> SOLID {(int)(t.SolidBand / 10)} cm FROM FACE", cap, where);
            r.Warnings.Add($"{t.Name}: shear {Kn1(t.Vu)} kN > {Kn1(phiVcQ)} kN - solid concrete {(int)(t.SolidBand / 10)} cm from support face (remove blocks)"
                + (cap ? "" : " - EVEN SOLID ZONE NOT ENOUGH: deepen section or add stirrups"));
        }
        else
            Add(t, "9-11-7-2-2", "Shear at d (joist)", "phiVc = 1.1x0.75x0.17 sqrt(fc) bw d = " + Kn1(phiVcQ) + " kN", Kn1(t.Vu) + " kN", true, where);
        // minimum depth: table 9-11-1, otherwise deflection is computed (9-19-2)
        double denRatio = t.ContEnds == 0 ? 16.0 : t.ContEnds == 1 ? 18.5 : 21.0;
        double hMin = t.L / denRatio * (0.4 + o.Fy / 700.0);
        // The table check itself is marked OK in both branches; a shallow section leads to a
        // computed deflection whose checks decide.
        if (h >= hMin - 1e-6)
            Add(t, "Table 9-11-1", "Min depth (no deflection calc)", $">= L/{denRatio.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} x (0.4+fy/700) = {(int)Math.Ceiling(hMin)} mm",
                $"{(int)h} mm", true, where);
        else
        {
            Add(t, "Table 9-11-1", "Min depth (no deflection calc)", $">= L/{denRatio.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} x (0.4+fy/700) = {(int)Math.Ceiling(hMin)} mm",
                $"{(int)h} mm < table -> deflection computed (9-19-2)", true, where);
            // Rib top width falls back to the minimum web width for the tapered web in the
            // deflection section.
            Deflection(t, o, fc, b2, bf, d2, h, sec.RibTop > 0 ? sec.RibTop : bwMin, bwBot, dBot, r, where);
        }
        // joist detailing (publication 543)
        if (sec.Moulded)
        {
            // Moulded sections report no chord, web or tie bars, and skip the span-limit and tie
            // checks.
            t.ChordDia = 0; t.WebDia = 0; t.Ties = 0; // moulds: no chord, web or tie rebar
        }
        else
        {
            // Chord diameter by span: 8 up to 4 m, 10 up to 5.5 m, 12 beyond.
            t.ChordDia = t.L <= 4000 ? 8 : t.L <= 5500 ? 10 : 12;
            t.WebDia = o.WebBar; t.WebPitch = o.WebPitch;
            // Span limit is 8 m for a double joist and 7 m for a single one.
            Add(t, "543", "Joist span", t.Double ? "<= 8 m" : "<= 7 m single (7-8 m double)",
                (t.L / 1000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m", t.L <= (t.Double ? 8000 : 7000) + 1e-6, where);
            if (t.L > 7000 && !t.Double) r.Warnings.Add($"{t.Name}: span > 7 m - publication 543 requires double joists");
            // Live load converted to kN/m²; 3.43 is the limit shown as 350 kg/m² in the check
            // text.
            bool heavyLive = t.Live * 1000 >= 3.43;
            // Cross ties: heavy live gives 1 below 4 m, 2 up to 7 m, 3 beyond; light live gives 1
            // only above 4 m.
            t.Ties = heavyLive ? (t.L < 4000 ? 1 : t.L <= 7000 ? 2 : 3) : (t.L > 4000 ? 1 : 0);
            // Tie bottom bars use the bottom diameter, all bottom bars under heavy live and half
            // rounded up otherwise, at least one; for example, 3 bars under light live gives 2.
            t.TieDia = t.BotDia; t.TieBotN = Math.Max(1, (int)Math.Ceiling((heavyLive ? 1 : 0.5) * t.BotN));
            if (t.Ties > 0) Add(t, "543", "Cross ties", (heavyLive ? "LL >= 350 kg/m2" : "LL < 350 kg/m2") + ", span " + (t.L / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m",
                $"{t.Ties} x (B {t.TieBotN}T{(int)t.TieDia} + T 1T{(int)t.TieDia})", true, where);
        }
    }

    static void Deflection(JType t, JoistOptions o, double fc, double s, double bf, double tf, double h, double bwTop, double bwBot, double d, JoistResult r, string where)
    {
        // Concrete modulus 4700√fc in MPa, with fr the modulus of rupture used for the cracking
        // moment.
        double ec = 4700 * Math.Sqrt(fc);
        double fr = 0.62 * Math.Sqrt(fc);
        double bwMean = (bwTop + bwBot) / 2;                                // ribs taper: mean web width
        // Flange at the top; centroids are measured from the bottom face, so yc is the distance to
        // the tension fibre.
        double bs = h - tf; double As = bf * tf; double yf = h - tf / 2;    // flange area and centroid
        double Aw = bwMean * bs; double ys = bs / 2;                        // web area and centroid
        double yc = (As * yf + Aw * ys) / (As + Aw);                        // gross T-section centroid
        // Gross moment of inertia of the T section by the parallel-axis rule for flange and
        // mean-width web.
        double ig = bf * tf * tf * tf / 12 + As * (yf - yc) * (yf - yc)
                  + bwMean * bs * bs * bs / 12 + Aw * (ys - yc) * (ys - yc);
        // Cracking moment with the bottom fibre at yc from the centroid.
        double mcr = fr * ig / yc;
        // Transformed steel area n·As with Es = 200000 MPa.
        double av = 200000 / ec * t.BotN * Area(t.BotDia);
        // Cracked neutral axis depth from the top, first assuming it lies in the flange: bf·p²/2 =
        // av(d - p).
        double p = (-av + Math.Sqrt(av * av + 2 * bf * av * d)) / bf;
        var icr = 0.0;
        // Neutral axis inside the flange: the cracked section is a rectangle of width bf.
        if (p <= tf) icr = bf * p * p * p / 3 + av * (d - p) * (d - p);
        else
        {
            // Neutral axis in the web: (bw/2)p² + ((bf - bw)tf + av)p - ((bf - bw)tf²/2 + av·d) =
            // 0, solved for its positive root.
            double q = bwMean / 2;
            double q1 = (bf - bwMean) * tf + av;
            double q0 = -((bf - bwMean) * tf * tf / 2 + av * d);
            p = (-q1 + Math.Sqrt(q1 * q1 - 4 * q * q0)) / (2 * q);
            icr = bwMean * p * p * p / 3 + (bf - bwMean) * tf * tf * tf / 12
                + (bf - bwMean) * tf * (p - tf / 2) * (p - tf / 2) + av * (d - p) * (d - p);
        }
        // Effective inertia: Ig up to 2/3 of Mcr, then Icr / (1 - (⅔Mcr/Ma)²(1 - Icr/Ig)), never
        // above Ig.
        Func<double, double> ief = ma => ma <= 2.0 / 3 * mcr ? ig
            : Math.Min(ig, icr / (1 - Math.Pow(2.0 / 3 * mcr / ma, 2) * (1 - icr / ig)));
        // effective span: largest clear span plus the depth, capped at the centre-line span
        double l = Math.Min(t.L, (t.Layouts.Count > 0 ? t.Layouts.Max(x => x.Clear) : t.Ln) + h);
        // Deflection is taken as the simply supported 5wl⁴/384EI with no credit for continuity.
        Func<double, double, double> defl = (w, i) => 5.0 * w * Math.Pow(l, 4) / (384 * ec * i); // w in N/mm per joist

        // Loads become line loads per joist by the spacing.
        double wD = t.Dead * s, wL = t.Live * s;
        // Sustained load is full dead load plus the SustainedLive fraction of live load.
        double wLu = wD + o.SustainedLive * wL;                             // long-term: full DL + sustained LL
        // Each deflection uses the effective inertia at its own moment, so the live deflection is
        // total minus dead, not live alone.
        double iLive = ief((wD + wL) * l * l / 8), iD = ief(wD * l * l / 8);
        double dDead = defl(wD, iD), dTot = defl(wD + wL, iLive);
        double dL = Math.Max(0, dTot - dDead);
        double iLong = ief(wLu * l * l / 8);
        double dLong = defl(wLu, iLong);
        double ls = 2.0;
        // Compression steel ratio counts the chord bars of non-moulded sections (two for a double
        // joist), sized by span as in DesignJoist.
        double rhoPrime = (t.Sec.Moulded ? 0 : (t.Double ? 2 : 1) * Area(t.L <= 4000 ? 8 : t.L <= 5500 ? 10 : 12)) / (bf * d);
        double xiT = XiAt(o.PartitionMonths);
        // Multiplier for creep after partitions: (2.0 - ξ at install time)/(1 + 50ρ′); with 3
        // months and no chords this is 1.0, with 12 months 0.6.
        double ls2 = Math.Max(0, (ls - xiT) / (1 + 50 * rhoPrime));        // xi-lambda factor (compression reinforcement effect)
        // Checked deflection is that multiplier times the sustained deflection plus the immediate
        // live deflection.
        double long_ = ls2 * dLong + dL;
        t.DeflLive = dL; t.DeflLong = long_;
        string Fmm(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        // For a 5000 mm span the limits are 13.9 mm and 20.8 mm.
        double limL = l / 360, lim2 = l / 240;                              // table 9-19-3
        string g = "Ig " + (ig / 1e6).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "e6, Icr "
                 + (icr / 1e6).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "e6, Ie(D+L) "
                 + (iLive / 1e6).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "e6 mm4";
        // Both limits have a small tolerance; failing either adds the warning below.
        bool okL = dL <= limL + 1e-6, ok2 = long_ <= lim2 + 1e-6;
        Add(t, "9-19-2 / Table 9-19-3 (2)", "Immediate live-load deflection", $"<= L/360 = {Fmm(limL)}", $"{Fmm(dL)} ({g})", okL, where);
        Add(t, "9-19-2 / Table 9-19-3 (4)", $"Long-term after partitions ({(int)o.PartitionMonths} months: xi {ls.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} - {xiT.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, rho' {rhoPrime.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}) + live", $"<= L/240 = {Fmm(lim2)}", $"{Fmm(long_)} ({ls2.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} x {Fmm(dLong)} + {Fmm(dL)})", ok2, where);
        if (!okL || !ok2) r.Warnings.Add($"{t.Name}: deflection {Fmm(dL)} live / {Fmm(long_)} long-term > L/360 or L/240 (9-19-2, Table 9-19-3) - double joist, more bottom bars or deeper block");
    }

    // time-dependent factor xi vs months of sustained load
    public static double XiAt(double months)
    {
        // Step function: months between thresholds take the lower value, so 9 months gives 1.2.
        if (months >= 60) return 2.0;   // 5 years or more
        if (months >= 12) return 1.4;
        if (months >= 6) return 1.2;
        return 1.0;                             // 3 months and under
    }

    // publication 543 rules for the section (not flexure-related)
    static void SectionChecks(JSection sec, JoistOptions o, JoistResult r)
    {
        // Spacing defaults to 500 mm as in the joist design.
        double b = sec.Spacing > 0 ? sec.Spacing : 500; // c/c spacing
        double bw = sec.RibMin;
        // Clear spacing is measured at the rib top.
        double cs = b - sec.RibTop;                     // clear joist spacing at the top
        double d2 = sec.Topping;
        string name = sec.Name;
        // Width limit is compared with a small tolerance below 100 mm.
        Add(r, "9-11-7-2-1", "Joist width", ">= 100 mm", $"{(int)bw} mm", bw >= 99.999999, name);
        // Max(1, bw) only keeps the displayed ratio finite for a zero width; the pass test
        // compares depth with 3.5 times the width.
        Add(r, "9-11-7-2-1", "Depth / min width", "<= 3.5", (sec.Depth / Math.Max(1, bw)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), sec.Depth <= 3.5 * bw + 1e-6, name);
        Add(r, "9-11-7-2-1", "Clear spacing", "<= 750 mm", $"{(int)cs} mm", cs <= 750.000001, name);
        // topping: 4 cm with permanent blocks, 5 cm with moulds
        double d2Min = Math.Max(cs / 12.0, sec.Moulded ? 50 : 40);
        Add(r, sec.Moulded ? "9-11-7-2-7" : "9-11-7-2-6", sec.Moulded ? "Topping (moulds)" : "Topping (permanent blocks)", $">= max(clear/12, {(sec.Moulded ? 50 : 40)}) = {(int)Math.Ceiling(d2Min)} mm", $"{(int)d2} mm", d2 >= d2Min - 1e-6, name);
        // Mesh steel per metre width; for example, T8@200 gives 50.3 × 1000/200 ≈ 251 mm²/m.
        double mesh = Area(r.MeshBar) * 1000 / r.MeshSpacing;
        // For a 50 mm topping, minimum steel is 90 mm²/m and maximum spacing min(250, 350) = 250
        // mm.
        double meshMin = 0.0018 * d2 * 1000, smax = Math.Min(5 * d2, 350);
        if (mesh < meshMin - 1e-6 || r.MeshSpacing > smax + 1e-6)
        {
            // New spacing is the smaller of the maximum and the spacing giving minimum area,
            // rounded down to 25 mm; T8 with 90 mm²/m needed gives min(250, 558) = 250.
            double sFix = Math.Floor(Math.Min(smax, Area(r.MeshBar) * 1000 / meshMin) / 25) * 25;
            r.Warnings.Add($"Topping mesh T{(int)r.MeshBar}@{(int)r.MeshSpacing} does not satisfy 9-19-4 - changed to @{(int)sFix}");
            // The change is written to the shared result, so later sections are checked, and the
            // drawings use, the new spacing.
            r.MeshSpacing = sFix;
        }
        // Area is recomputed so the checks below report the spacing actually used.
        mesh = Area(r.MeshBar) * 1000 / r.MeshSpacing;
        Add(r, "9-19-4-3", "Topping mesh As/m", $">= 0.0018 t = {(int)Math.Ceiling(meshMin)} mm2", $"{(int)mesh} mm2 (T{(int)r.MeshBar}@{(int)r.MeshSpacing})", mesh >= meshMin - 1e-6, name);
        Add(r, "9-19-4-5", "Topping mesh spacing", $"<= min(5t, 350) = {(int)smax} mm", $"{(int)r.MeshSpacing} mm", r.MeshSpacing <= smax + 1e-6, name);
        // joist heel (publication 543)
        if (!sec.Moulded)
            Add(r, "543", "Heel (joist) width", ">= 100 and >= h/3.5", $"{(int)sec.RibBottom} mm", sec.RibBottom >= Math.Max(100, sec.Depth / 3.5) - 1e-6, name);
        // Informational entry; it is always marked OK.
        Add(r, "9-11-7-2-3", "Continuous bottom bar", ">= 1 per joist, anchored for fy", "YES (see details)", true, name);
    }

    // deflection coefficient by end continuity: 5 simply supported, 2 one end continuous, 1 both
    static double Coef(JLayout l)
    {
        // Also used as the numerator over 384 in the solid slab deflection and as the stiffness
        // weight in the load split.
        int n = (l.Start.Continuous ? 1 : 0) + (l.End.Continuous ? 1 : 0);
        return n == 0 ? 5 : n == 1 ? 2 : 1;
    }

    // ===================== solid slab =====================
    static JSolid DesignSolid(JoistModel jm, JPanel p, JoistOptions o, double fc, JoistResult r)
    {
        // Two copies of the panel with fixed X and Y directions let Layout find spans, continuity
        // and supports in both directions.
        var pX = new JPanel { P = p.P, Sec = p.Sec, Ux = 1, Uy = 0, Dead = p.Dead, Live = p.Live };
        var pY = new JPanel { P = p.P, Sec = p.Sec, Ux = 0, Uy = 1, Dead = p.Dead, Live = p.Live };
        // No joist positions are needed for a solid slab.
        var lx = Layout(jm, pX, false);
        var ly = Layout(jm, pY, false);
        if (lx.Clear <= 0 || ly.Clear <= 0) return null;
        double h = p.Sec.Depth;
        var sd = new JSolid { X = lx, Y = ly, H = h };
        sd.Wu = Wu(Dead(jm, p, o), Live(p, o));
        // load split between the two directions by their stiffness (c L^4)
        double kx = Coef(lx) * Math.Pow(lx.Clear, 4), ky = Coef(ly) * Math.Pow(ly.Clear, 4);
        double shareX = ky / (kx + ky);
        // Load on a 1000 mm wide strip in N/mm.
        double qx = shareX * sd.Wu * 1000;                   // N/mm per metre strip
        double qy = (1 - shareX) * sd.Wu * 1000;
        // Maximum bar spacing min(2h, 350) and minimum steel 0.0018h per metre.
        double smax = Math.Min(2 * h, 350);                  // max bar spacing
        double asMin = 0.0018 * h * 1000;                    // minimum As per metre
        string where = "slab " + p.Name;

        double[] negX, negY;
        // Moments splits the simple-span moment into positive and start/end negative moments by
        // continuity.
        double mPosX = Moments(qx * lx.Clear * lx.Clear / 8, lx, out negX);
        double mPosY = Moments(qy * ly.Clear * ly.Clear / 8, ly, out negY);
        // Bars in the short direction go in the outer layer with the larger effective depth; the
        // long direction sits one bar diameter higher.
        bool xShort = lx.Clear <= ly.Clear;                  // short direction bars in the outer layer
        double dOuter = h - o.CoverBottom - o.SlabBar / 2;
        double dInner = dOuter - o.SlabBar;
        sd.Dead = Dead(jm, p, o);
        sd.Live = Live(p, o);
        sd.SustainedLive = o.SustainedLive;
        sd.Fc = fc;
        sd.PartitionMonths = o.PartitionMonths;
        sd.DOuter = dOuter;
        sd.DInner = dInner;
        sd.XShort = xShort;
        // Ratio of the positive moment to the simple moment, kept for SolidDeflection; 1 when the
        // share is zero.
        sd.PosFracX = qx > 0 ? mPosX / (qx * lx.Clear * lx.Clear / 8) : 1;
        sd.PosFracY = qy > 0 ? mPosY / (qy * ly.Clear * ly.Clear / 8) : 1;
        bool okX, okY;
        // Each direction uses the effective depth of its layer.
        MeshFor(mPosX, xShort ? dOuter : dInner, fc, o, asMin, smax, out sd.BotXDia, out sd.BotXS, out okX);
        MeshFor(mPosY, xShort ? dInner : dOuter, fc, o, asMin, smax, out sd.BotYDia, out sd.BotYS, out okY);
        // top bars over the four edges: X start, X end, Y start, Y end
        double dTop = h - o.CoverTop - o.SlabBar / 2;
        // Order of the four edges is X start, X end, Y start, Y end, the same order used by
        // TopDia, TopS, TopExt and ApplyStripDesign.
        double[] mNeg = { negX[0], negX[1], negY[0], negY[1] };
        double[] spans = { lx.Clear, lx.Clear, ly.Clear, ly.Clear };
        bool[] cont = { lx.Start.Continuous, lx.End.Continuous, ly.Start.Continuous, ly.End.Continuous };
        bool okTop = true;
        for (int k = 0; k < 4; k++)
        {
            bool ok;
            MeshFor(mNeg[k], dTop, fc, o, asMin, smax, out sd.TopDia[k], out sd.TopS[k], out ok);
            okTop &= ok;
            // Top bar extension is 0.3 span over a continuous edge and 0.2 otherwise, rounded up
            // to 50 mm; a 4000 mm continuous edge gives 1200.
            sd.TopExt[k] = Math.Ceiling((cont[k] ? 0.3 : 0.2) * spans[k] / 50) * 50;
        }
        bool allOk = okX && okY && okTop;
        sd.Checks.Add(new JCheck { Clause = "9-19-4 / 9-10-7", Item = "Slab " + p.Name + " min As, spacing",
            Limit = $">= {(int)asMin} mm2/m, <= {(int)smax} mm",
            Value = "B " + Mesh(sd.BotXDia, sd.BotXS) + " X, " + Mesh(sd.BotYDia, sd.BotYS) + " Y", Ok = allOk, Where = where });
        // The label joins thickness, bottom meshes and each top mesh with its extension; Design
        // gives slabs with equal labels one name.
        sd.Label = "h" + (int)h + "|" + Mesh(sd.BotXDia, sd.BotXS) + "|" + Mesh(sd.BotYDia, sd.BotYS) + "|" + string.Join(",", Enumerable.Range(0, 4).Select(i => Mesh(sd.TopDia[i], sd.TopS[i]) + ":" + sd.TopExt[i]).ToArray());
        // The one-way entry is informational; bars are still designed in both directions.
        bool oneWay = Math.Max(lx.Clear, ly.Clear) / Math.Min(lx.Clear, ly.Clear) > 2;
        if (!allOk) r.Warnings.Add("Solid slab " + p.Name + ": thickness " + (int)h + " not enough for moment - increase h");
        if (oneWay)
            sd.Checks.Add(new JCheck { Clause = "9-9", Item = "Slab " + p.Name + " one-way (Ly/Lx > 2)", Limit = "-", Value = "one-way", Ok = true, Where = where });
        // exterior corner: discontinuous in both directions
        bool discX = !lx.Start.Continuous || !lx.End.Continuous;
        bool discY = !ly.Start.Continuous || !ly.End.Continuous;
        if (discX && discY && (lx.Start.HasSupport || lx.End.HasSupport))
        {
            // Corner bar length is the longer clear span over five, rounded up to 50 mm; 6000
            // gives 1200.
            sd.CornerLen = Math.Ceiling(Math.Max(lx.Clear, ly.Clear) / 5 / 50) * 50;
            sd.Checks.Add(new JCheck { Clause = "9-10-7-3-4", Item = "Slab " + p.Name + " exterior corner bars (top & bottom)",
                Limit = "length >= Lmax/5, capacity = max M+", Value = "L = " + (int)sd.CornerLen + " mm, as bottom mesh", Ok = true, Where = where });
        }
        // Thickness and deflection checks are added to sd.Checks before they are copied to r.
        SolidThickness(jm.M, sd, o.Fy, r, where);
        r.Checks.AddRange(sd.Checks);
        return sd;
    }

    // replace the solid slab meshes by the model's strip design where strips cross the slab
    public static void ApplyStripDesign(WaffleModel m, JoistResult r, JoistOptions o)
    {
        // Without a model strip design the plugin meshes stay as they are.
        if (!m.HasDesign) return;
        foreach (var sd in r.Solids)
        {
            var poly = sd.X.Panel.P.Poly;
            double h = sd.H;
            double asMin = 0.0018 * h * 1000;
            double smax = Math.Min(2 * h, 350);
            // Centroid by vertex average; it only decides which edge a strip end belongs to.
            double cx = poly.Average(q => q[0]), cy = poly.Average(q => q[1]);
            // Per-metre maxima: two bottom values by direction and four top values by edge, each
            // with a flag for whether any strip supplied it.
            double[] bot = new double[2];
            double[] top = new double[4];
            bool[] hasBot = new bool[2];
            bool[] hasTop = new bool[4];
            foreach (var st in m.Strips.Where(q => q.Width > 0))
            {
                int dir = st.AlongX ? 0 : 1;
                double ux = st.X2 - st.X1, uy = st.Y2 - st.Y1;
                double len = Math.Sqrt(ux * ux + uy * uy);
                // Strips shorter than 1 mm have no direction and are skipped.
                if (len < 1) continue;
                ux /= len; uy /= len;
                // Unit normal across the strip, used to sample across its width.
                double nx = -uy, ny = ux;                    // across the strip
                foreach (var sp in st.OwnSpans(m.Spans))
                {
                    bool inStart = false, inMid = false, inEnd = false;
                    // Nineteen points along each span, each tested at the centre line and at ±0.4
                    // strip widths; fractions below 0.25 mark the start zone and above 0.75 the
                    // end zone.
                    for (int k = 1; k < 20; k++)
                    {
                        double f = k / 20.0;
                        double px = sp.X1 + (sp.X2 - sp.X1) * f;
                        double py = sp.Y1 + (sp.Y2 - sp.Y1) * f;
                        foreach (double off in new[] { -0.4, 0.0, 0.4 })
                            if (Geo.Inside(new[] { px + nx * off * st.Width, py + ny * off * st.Width }, poly))
                            {
                                if (f < 0.25) inStart = true;
                                else if (f > 0.75) inEnd = true;
                                else inMid = true;
                            }
                    }
                    // Spans that do not cross the slab add nothing.
                    if (!(inStart || inMid || inEnd)) continue;
                    // Strip design areas are totals over the strip width, converted to mm²/m; for
                    // example, 1200 mm² over a 2000 mm strip gives 600 mm²/m.
                    Func<double, double> perM = a => a / st.Width * 1000;
                    // Bottom steel is the largest of the zones that lie over the slab.
                    double b = Math.Max(inMid ? sp.BotMiddle : 0, Math.Max(inStart ? sp.BotStart : 0, inEnd ? sp.BotEnd : 0));
                    bot[dir] = Math.Max(bot[dir], perM(b));
                    hasBot[dir] = true;
                    foreach (var e in new[] { new { X = sp.X1, Y = sp.Y1, A = sp.TopStart, In = inStart },
                                              new { X = sp.X2, Y = sp.Y2, A = sp.TopEnd, In = inEnd } })
                    {
                        // An end's top steel counts when its zone lies over the slab or the span
                        // end point is within 800 mm of the polygon.
                        if (!e.In && Geo.PolyDist(new[] { e.X, e.Y }, poly) > 800) continue;
                        // The end is assigned to an edge by its side of the centroid: left/right
                        // for X strips (0/1), below/above for Y strips (2/3).
                        int side = dir == 0 ? (e.X < cx ? 0 : 1) : (e.Y < cy ? 2 : 3);
                        top[side] = Math.Max(top[side], perM(e.A));
                        hasTop[side] = true;
                    }
                }
            }
            // Slabs with no bottom steel from any strip keep their plugin design and checks.
            if (!hasBot[0] && !hasBot[1]) continue;
            bool allOk = true, ok;
            // Each supplied area is raised to the minimum before picking bars; edges and
            // directions without strip data keep the plugin bars.
            if (hasBot[0]) { AsToMesh(Math.Max(bot[0], asMin), o, smax, out sd.BotXDia, out sd.BotXS, out ok); allOk &= ok; }
            if (hasBot[1]) { AsToMesh(Math.Max(bot[1], asMin), o, smax, out sd.BotYDia, out sd.BotYS, out ok); allOk &= ok; }
            for (int k = 0; k < 4; k++)
                if (hasTop[k]) { AsToMesh(Math.Max(top[k], asMin), o, smax, out sd.TopDia[k], out sd.TopS[k], out ok); allOk &= ok; }
            // MODEL when both directions came from strips, MODEL+PLUGIN when one direction kept
            // the plugin mesh.
            sd.Source = hasBot[0] && hasBot[1] ? "MODEL" : "MODEL+PLUGIN";
            string where = "slab " + sd.X.Panel.Name;
            // Earlier checks for this slab are removed from the result and rebuilt from the strip
            // design.
            r.Checks.RemoveAll(c => c.Where == where);
            sd.Checks.Clear();
            // Captured copy of the loop variable for use inside the add lambda and the label.
            var cur = sd;
            Action<string, string, string, string, bool> add = (cl, item, lim, val, good) =>
                cur.Checks.Add(new JCheck { Clause = cl, Item = item, Limit = lim, Value = val, Ok = good, Where = where });
            add("9-10-7-1-1", "Required As from " + m.Source + " strip design (per m)", "max of strips over slab",
                "B " + (int)bot[0] + "/" + (int)bot[1] + " mm2, T " + string.Join("/", top.Select(v => ((int)v).ToString()).ToArray()) + " mm2", true);
            add("9-10-7-1-2", "Min As = 0.0018 Ag", ">= " + (int)asMin + " mm2/m",
                "B " + Mesh(sd.BotXDia, sd.BotXS) + " X, " + Mesh(sd.BotYDia, sd.BotYS) + " Y", true);
            add("9-10-7-3-2", "Bar spacing (critical sections)", "<= min(2h, 350) = " + (int)smax + " mm",
                (int)Math.Max(Math.Max(sd.BotXS, sd.BotYS), sd.TopS.Max()) + " mm", true);
            // AsToMesh tops out at T32@100, about 8042 mm²/m; beyond that the bars fall back to it
            // and the check fails.
            add("9-10-7-1-1", "Provided As >= required As", "T32@100 = 8042 mm2/m max", allOk ? "OK" : "required > T32@100", allOk);
            if (!allOk) r.Warnings.Add("Solid slab " + sd.X.Panel.Name + ": required As from " + m.Source + " exceeds T32@100 - thicken slab");
            // Thickness and deflection are checked again with the new bottom bars.
            SolidThickness(m, sd, o.Fy, r, where);
            r.Checks.AddRange(sd.Checks);
            // Label rebuilt from the new meshes and the existing top extensions.
            sd.Label = "h" + (int)h + "|" + Mesh(sd.BotXDia, sd.BotXS) + "|" + Mesh(sd.BotYDia, sd.BotYS) + "|" + string.Join(",", Enumerable.Range(0, 4).Select(i => Mesh(cur.TopDia[i], cur.TopS[i]) + ":" + cur.TopExt[i]).ToArray());
        }
    }

    // thickness check for a solid panel: table 9-9-1 (one-way) or 9-10-1/9-10-2 (two-way, by the
    // mean edge-beam stiffness ratio afm); below the table the deflection is computed (9-19-2)
    static void SolidThickness(WaffleModel wm, JSolid sd, double fy, JoistResult r, string where)
    {
        // Long and short clear spans of the two directions.
        double span = Math.Max(sd.X.Clear, sd.Y.Clear), sh = Math.Min(sd.X.Clear, sd.Y.Clear), h = sd.H;
        // A slab with no short clear span gets no thickness check.
        if (sh <= 0) return;
        double ratio = span / sh;
        double minth;
        string cl, basis;
        if (ratio > 2)
        {
            // one-way: l/20 simply supported, l/24 one end continuous, l/28 both
            var ls = sd.X.Clear <= sd.Y.Clear ? sd.X : sd.Y;
            // One-way slabs are judged on the short-direction span and its continuity.
            int ends = (ls.Start.Continuous ? 1 : 0) + (ls.End.Continuous ? 1 : 0);
            double div = ends == 2 ? 28 : ends == 1 ? 24 : 20;
            // For example, a 3000 mm short span continuous both ends with fy 420 needs 3000/28 ×
            // 1.0 ≈ 107.1, rounded up to 108 mm.
            minth = ls.Clear / div * (0.4 + fy / 700);
            cl = "Table 9-9-1";
            basis = "one-way, l/" + (int)div;
        }
        else
        {
            // Two-way: each polygon edge of at least 600 mm is rated by the stiffness ratio of the
            // beam along it.
            var poly = sd.X.Panel.P.Poly;
            WPanel own = sd.X.Panel.P;
            double sumAlpha = 0;
            int nEdges = 0;
            bool hasEdge = false, weakEdge = false;
            for (int k = 0; k < poly.Count; k++)
            {
                var p1 = poly[k];
                var p2 = poly[(k + 1) % poly.Count];
                double dx = p2[0] - p1[0], dy = p2[1] - p1[1];
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 600) continue;
                double[] mid = { (p1[0] + p2[0]) / 2, (p1[1] + p2[1]) / 2 };
                // The unit normal is flipped if a point 50 mm along it falls outside, so it points
                // into the panel.
                double nx = -dy / len, ny = dx / len;        // inward normal
                if (!Geo.Inside(new[] { mid[0] + nx * 50, mid[1] + ny * 50 }, poly)) { nx = -nx; ny = -ny; }
                // Panel width measured along that normal, used as the slab strip the beam carries.
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var pt in poly)
                {
                    double v = pt[0] * nx + pt[1] * ny;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
                double width = hi - lo;
                // The deepest beam whose centre line passes within half its width plus 80 mm of
                // the edge midpoint.
                WBeam beam = null;
                foreach (var bm in wm.Beams)
                    if (Geo.SegDist(mid, bm.X1, bm.Y1, bm.X2, bm.Y2) < bm.Width / 2 + 80 && (beam == null || bm.Depth > beam.Depth))
                        beam = bm;
                // Test point 300 mm beyond the beam's far face; if no other non-opening panel
                // contains it, the edge is exterior.
                double off = (beam != null ? beam.Width / 2 : 0) + 300;
                var outPt = new[] { mid[0] - nx * off, mid[1] - ny * off };
                // exterior edge: no other panel beyond the beam
                bool edge = !wm.Panels.Any(q => !ReferenceEquals(q, own) && q.Poly.Count >= 3
                    && !string.Equals(q.PropertyType, "Opening", StringComparison.OrdinalIgnoreCase) && Geo.Inside(outPt, q.Poly));
                double alpha = 0;
                // Only beams deeper than the slab give stiffness; otherwise alpha stays zero.
                if (beam != null && beam.Depth > h)
                {
                    // beam with its slab flange (one side on an exterior edge) against the slab strip it carries
                    double hb = beam.Depth, bw = beam.Width;
                    // Flange projection is min(hb - h, 4h), on one side for an exterior edge and
                    // on both sides otherwise.
                    double flange = Math.Min(hb - h, 4 * h) * (edge ? 1 : 2);
                    double aw = bw * hb, yw = hb / 2;
                    double af = flange * h, yf = h / 2;
                    double yc = (aw * yw + af * yf) / (aw + af);
                    // Gross inertia of the beam and flange about their combined centroid, taken
                    // from the top.
                    double ib = bw * hb * hb * hb / 12 + aw * (yw - yc) * (yw - yc) + flange * h * h * h / 12 + af * (yf - yc) * (yf - yc);
                    // An exterior beam is compared with half the panel width of slab, an interior
                    // one with the full width.
                    double islab = (edge ? width / 2 : width) * h * h * h / 12;
                    alpha = ib / islab;
                }
                if (edge)
                {
                    hasEdge = true;
                    // An exterior edge with alpha below 0.8 marks the panel as having a weak edge.
                    if (alpha < 0.8) weakEdge = true;
                }
                sumAlpha += alpha;
                nEdges++;
            }
            // afm is the mean over the edges counted; short edges are left out of both sum and
            // count.
            double afm = nEdges > 0 ? sumAlpha / nEdges : 0;
            // table 9-10-1 denominators interpolated between fy 280, 420 and 550
            Func<double[], double> byFy = den =>
            {
                // fy is clamped to 280–550 and interpolated linearly; for fy 350 the divisor lies
                // halfway between the 280 and 420 values.
                double f = Math.Max(280, Math.Min(550, fy));
                if (!(f <= 420)) return den[1] + (den[2] - den[1]) * (f - 420) / 130;
                return den[0] + (den[1] - den[0]) * (f - 280) / 140;
            };
            if (afm > 2)
            {
                // Stiff edge beams: divisor 36 + 9β with a 90 mm floor.
                minth = Math.Max(span * (0.8 + fy / 1400) / (36 + 9 * ratio), 90);
                cl = "Table 9-10-2";
            }
            else if (afm > 0.2)
            {
                // Intermediate stiffness: divisor 36 + 5β(afm - 0.2) with a 125 mm floor.
                minth = Math.Max(span * (0.8 + fy / 1400) / (36 + 5 * ratio * (afm - 0.2)), 125);
                cl = "Table 9-10-2";
            }
            else
            {
                // Without stiff beams the divisors are 33/30/27 when a weak exterior edge exists,
                // else 36/33/30; for example, 6000 mm at fy 420 with no weak edge gives 6000/33 ≈
                // 182 mm.
                double[] den = hasEdge && weakEdge ? new double[] { 33, 30, 27 } : new double[] { 36, 33, 30 };
                minth = Math.Max(span / byFy(den), 125);
                cl = "Table 9-10-1";
            }
            // A weak exterior edge with afm above 0.2 raises the minimum by 10%.
            if (afm > 0.2 && weakEdge) { minth *= 1.1; cl += ", 9-10-6-1-3"; }
            basis = "two-way, afm=" + afm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                  + ", beta=" + ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
        minth = Math.Ceiling(minth);
        // Thickness passes within 0.5 mm of the rounded minimum.
        bool thickOk = h >= minth - 0.5;
        // This entry is always marked OK; a thin slab is judged by the deflection checks added
        // next.
        sd.Checks.Add(new JCheck { Clause = cl, Item = "Slab " + sd.X.Panel.Name + " min thickness (no deflection calc)",
            Limit = ">= " + (int)minth + " mm (" + basis + ")",
            Value = "h = " + (int)h + " mm" + (thickOk ? "" : " < table -> deflection computed (9-19-2)"),
            Ok = true, Where = where });
        if (!thickOk) SolidDeflection(sd, fy, r, where);
    }

    // crossing-strip deflection of a solid slab: each direction takes its stiffness share of the load
    static void SolidDeflection(JSolid sd, double fy, JoistResult r, string where)
    {
        // No concrete strength or no load leaves no deflection check.
        if (sd.Fc <= 0 || sd.Dead + sd.Live <= 0) return;
        double h = sd.H;
        double ec = 4700 * Math.Sqrt(sd.Fc);
        double fr = 0.62 * Math.Sqrt(sd.Fc);
        // Modular ratio with Es = 200000 MPa.
        double nMod = 200000 / ec;
        // Gross inertia and cracking moment of a 1000 mm wide strip, tension fibre at h/2.
        double ig = 1000 * h * h * h / 12;
        double mcr = fr * ig / (h / 2);
        // Same stiffness split as DesignSolid, so each direction carries its share of load.
        double kx = Coef(sd.X) * Math.Pow(sd.X.Clear, 4), ky = Coef(sd.Y) * Math.Pow(sd.Y.Clear, 4);
        double shareX = ky / (kx + ky);
        double dL = 0, dLong = 0, limL = 0, limLong = 0;
        string basis = "";
        foreach (int dir in new[] { 0, 1 })
        {
            var l = dir == 0 ? sd.X : sd.Y;
            double share = dir == 0 ? shareX : 1 - shareX;
            double dia = dir == 0 ? sd.BotXDia : sd.BotYDia;
            double s = dir == 0 ? sd.BotXS : sd.BotYS;
            // A direction without bottom bars is skipped.
            if (dia <= 0 || s <= 0) continue;
            // The direction that is short in plan uses the outer layer depth.
            double d = (dir == 0) == sd.XShort ? sd.DOuter : sd.DInner;
            double av = nMod * Area(dia) * 1000 / s;
            // Cracked neutral axis of a 1000 mm rectangle from 1000c²/2 = av(d - c).
            double c = (-av + Math.Sqrt(av * av + 2000 * av * d)) / 1000;
            double icr = 1000 * c * c * c / 3 + av * (d - c) * (d - c);
            Func<double, double> ie = ma => ma <= 2.0 / 3 * mcr ? ig
                : Math.Min(ig, icr / (1 - Math.Pow(2.0 / 3 * mcr / ma, 2) * (1 - icr / ig)));
            // Moments are scaled by the positive-moment fraction stored by DesignSolid, so
            // continuity lowers the moment used for the effective inertia.
            double pos = dir == 0 ? sd.PosFracX : sd.PosFracY;
            double L = l.Clear;
            double cc = Coef(l);
            double wD = share * sd.Dead * 1000, wL = share * sd.Live * 1000;
            double wS = wD + sd.SustainedLive * wL;
            Func<double, double> mpos = w => pos * w * L * L / 8;
            // Deflection coefficient from Coef over 384: 5 simply supported, 2 or 1 with
            // continuous ends.
            Func<double, double, double> defl = (w, i) => cc * w * Math.Pow(L, 4) / (384 * ec * i);
            double dDead = defl(wD, ie(mpos(wD)));
            double dTot = defl(wD + wL, ie(mpos(wD + wL)));
            double live = Math.Max(0, dTot - dDead);
            // Long-term part uses (2 - ξ at install) with no compression steel term, plus the live
            // deflection.
            double lng = (2 - XiAt(sd.PartitionMonths)) * defl(wS, ie(mpos(wS))) + live;
            // Utilisation is the worse of the live and long-term ratios to their limits.
            double util = Math.Max(live / (L / 360), lng / (L / 240));
            // The first direction is taken unconditionally; the second replaces it only if its
            // utilisation is higher.
            if (limL == 0 || util > Math.Max(dL / limL, dLong / limLong))
            {
                dL = live; limL = L / 360;
                dLong = lng; limLong = L / 240;
                basis = (dir == 0 ? "X" : "Y") + ", L = " + (int)L + " mm, c = " + cc + ", share " + share.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        // No direction had bars, so nothing is reported.
        if (limL <= 0) return;
        Func<double, string> fmm = v => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
        bool okL = dL <= limL + 1e-6, okLong = dLong <= limLong + 1e-6;
        sd.Checks.Add(new JCheck { Clause = "9-19-2 / Table 9-19-3 (2)", Item = "Slab " + sd.X.Panel.Name + " immediate live deflection (crossing strips)",
            Limit = "<= L/360 = " + fmm(limL), Value = fmm(dL) + " (" + basis + ")", Ok = okL, Where = where });
        sd.Checks.Add(new JCheck { Clause = "9-19-2 / Table 9-19-3 (4)",
            Item = "Slab " + sd.X.Panel.Name + " long-term after partitions (" + (int)sd.PartitionMonths + " months: xi 2.0 - "
                 + XiAt(sd.PartitionMonths).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ") + live",
            Limit = "<= L/240 = " + fmm(limLong), Value = fmm(dLong), Ok = okLong, Where = where });
        if (!okL || !okLong)
            r.Warnings.Add("Solid slab " + sd.X.Panel.Name + ": deflection " + fmm(dL) + " live / " + fmm(dLong) + " long-term > L/360 or L/240 (9-19-2) - thicken slab");
    }

    // mesh for a required As per metre: smallest bar from the slab bar up giving spacing >= 100 (multiple of 50)
    static void AsToMesh(double As, JoistOptions o, double sMax, out double dia, out double s, out bool ok)
    {
        // ok stays true unless no bar size gives at least 100 mm spacing.
        ok = true;
        // Candidates start at the slab bar; Distinct drops a repeat when the slab bar is itself a
        // listed size.
        foreach (double d in new double[] { o.SlabBar, 12, 14, 16, 18, 20, 22, 25, 28, 32 }.Where(x => x >= o.SlabBar).Distinct())
        {
            // Spacing is the bar area per metre over the required area, capped at the maximum and
            // rounded down to 50; with a 10 mm slab bar, 900 mm²/m gives T10 at 50 (rejected) and
            // T12 at 100.
            double sp = Math.Floor(Math.Min(sMax, Area(d) * 1000.0 / As) / 50.0) * 50.0;
            if (sp >= 100) { dia = d; s = sp; return; }
        }
        // When even 32 mm bars need less than 100 mm, T32@100 is returned with ok false.
        dia = 32; s = 100; ok = false;
    }
    // moment coefficients by end continuity: returns M+, neg holds the start/end M-
    static double Moments(double m0, JLayout l, out double[] neg)
    {
        // m0 is the simple-span moment; neg[0] is the start and neg[1] the end.
        bool a = l.Start.Continuous, b = l.End.Continuous;
        neg = new double[2];
        // Both ends continuous: 0.65 m0 at each support and 0.35 m0 positive.
        if (a && b) { neg[0] = neg[1] = 0.65 * m0; return 0.35 * m0; }
        // One continuous end: 0.7 m0 there, 0.16 m0 at the other end, 0.57 m0 positive; m0 = 20
        // kN·m continuous at the start gives 14, 3.2 and 11.4.
        if (a || b) { neg[a ? 0 : 1] = 0.7 * m0; neg[a ? 1 : 0] = 0.16 * m0; return 0.57 * m0; }
        // No continuous end: 0.16 m0 at each end and 0.84 m0 positive.
        neg[0] = neg[1] = 0.16 * m0; return 0.84 * m0;
    }
    // mesh for a moment on a 1 m strip: As from flexure, at least asMin, bars from the slab bar up to 16
    static void MeshFor(double mu, double d, double fc, JoistOptions o, double asMin, double sMax, out double dia, out double s, out bool ok)
    {
        // ok comes from the flexure design and is kept on a successful bar choice, so a
        // compression-controlled strip still reports false.
        double As = Flex(mu, 1000, d, fc, o.Fy, out ok);
        As = Math.Max(As, asMin);
        // Bar sizes run only up to 16 mm here, unlike AsToMesh which goes to 32.
        foreach (double bar in new double[] { o.SlabBar, 12, 14, 16 }.Where(x => x >= o.SlabBar).Distinct())
        {
            double sp = Math.Floor(Math.Min(sMax, Area(bar) * 1000.0 / As) / 50.0) * 50.0;
            if (sp >= 100) { dia = bar; s = sp; return; }
        }
        // When even 16 mm bars need less than 100 mm, T16@100 is returned with ok false.
        dia = 16; s = 100; ok = false;
    }
    /// <summary>
    /// Spacing is shown in centimetres: T10 at 150 mm reads "T10@15".
    /// </summary>
    static string Mesh(double d, double s) { return "T" + (int)d + "@" + (int)(s / 10); }
    /// <summary>
    /// β1 is 0.85 up to 28 MPa, then 0.05 less per 7 MPa, at least 0.65; fc 35 gives 0.80.
    /// </summary>
    static double Beta1(double fc) { return fc <= 28 ? 0.85 : Math.Max(0.65, 0.85 - 0.05 * (fc - 28) / 7); }

    // singly reinforced rectangle, returns mm2, ok = strength reached and tension-controlled
    public static double Flex(double mu, double b, double d, double fc, double fy, out bool ok)
    {
        // Zero or negative moment needs no steel and passes.
        ok = true;
        if (mu <= 0) return 0;
        // Flexural resistance factor with φ = 0.9.
        double rr = mu / (0.9 * b * d * d);
        double disc = 1 - 2 * rr / (0.85 * fc);
        // A negative discriminant means the rectangle cannot reach the moment; steel is then taken
        // at disc = 0 and ok is false.
        if (disc < 0) { ok = false; disc = 0; }
        // For Mu 14.375e6 N·mm, b 500, d 294, fc 25, fy 420 this gives about 130.5 mm².
        double asn = 0.85 * fc * b * d / fy * (1 - Math.Sqrt(disc));
        // Stress block depth a; a/β1 is the neutral axis depth, which must stay within 0.375d for
        // a tension-controlled section.
        double c = asn * fy / (0.85 * fc * b);
        if (c / Beta1(fc) > 0.375 * d) ok = false;
        return asn;
    }
    // T section: rectangle while the block stays in the flange, else flange overhang block plus web block for the remainder
    public static double FlexT(double mu, double bf, double bw, double tf, double d, double fc, double fy, out bool ok)
    {
        // First tried as a rectangle of flange width; ok from this call stands when the block fits
        // in the flange.
        double asRect = Flex(mu, bf, d, fc, fy, out ok);
        double cRect = asRect * fy / (0.85 * fc * bf);
        // Stress block within the topping: the rectangle result is correct.
        if (cRect <= tf) return asRect;
        // Compression force of the flange overhangs beyond the web over the full topping.
        double cFlange = 0.85 * fc * (bf - bw) * tf;
        // Moment left for the web after the overhang force acting at tf/2, with φ = 0.9.
        double rem = mu - 0.9 * cFlange * (d - tf / 2);
        // Steel balancing the overhang plus the web rectangle for the remainder; ok now reflects
        // the web design.
        return cFlange / fy + Flex(rem, bw, d, fc, fy, out ok);
    }
    static void Pick(double req, double[] dias, int minN, int maxN, out int n, out double dia)
    {
        // Fallback when no combination reaches the requirement: maxN bars of the largest diameter.
        n = maxN; dia = dias[dias.Length - 1];
        double best = double.MaxValue;
        foreach (double d in dias)
            for (int i = minN; i <= maxN; i++)
            {
                double aps = i * Area(d);
                if (aps < req - 1e-6) continue;
                // Least provided area wins, ties go to fewer bars; needing 300 mm² from 2–3 bars
                // gives 2T14 (308) over 3T12 (339).
                if (aps < best - 1e-6 || (Math.Abs(aps - best) < 1e-6 && i < n)) { best = aps; n = i; dia = d; }
            }
    }
    /// <summary>
    /// N·mm to kN·m with one decimal.
    /// </summary>
    static string Kn(double nmm) { return (nmm / 1e6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// N to kN with one decimal.
    /// </summary>
    static string Kn1(double n) { return (n / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Records a check on the joist type; the overload below records it on the whole result.
    /// </summary>
    static void Add(JType t, string c, string item, string lim, string val, bool ok, string where)
    { t.Checks.Add(new JCheck { Clause = c, Item = item, Limit = lim, Value = val, Ok = ok, Where = where }); }
    static void Add(JoistResult r, string c, string item, string lim, string val, bool ok, string where)
    { r.Checks.Add(new JCheck { Clause = c, Item = item, Limit = lim, Value = val, Ok = ok, Where = where }); }
}
