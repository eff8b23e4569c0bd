/*
 * Turns a VisualPlan's columns, beams, walls and lot outline into derived geometry for preview and
 * slab assignment. RebuildAutoBeams replaces the plan's beams. It chains columns along each lot
 * edge, then links each interior column to its nearest neighbour in +X and in +Y. BuildBeams turns
 * plan beams into deduplicated draw definitions with a layer. BuildSlabs first traces closed faces
 * of the graph formed by beams and walls. If that yields nothing, it merges cells of a coordinate
 * grid clipped to the lot, so both slab builders depend on beams being built first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroVel.App.Services
{
    public static class VisualPlanGeometry
    {
        /// <summary>
        /// Emits one definition per unordered column pair. Beams with a missing endpoint column or
        /// with the same column at both ends are skipped, as are beams that OnShearWall reports for
        /// the plan walls. A non-empty Layer on the beam is kept as is; otherwise perimeter beams
        /// get S-BEAM-EXT and other beams are classified by the core boxes.
        /// </summary>
        public static List<VisualBeamDef> BuildBeams(VisualPlan plan, List<VisualBox> coreBoxes)
        {
            var lines = new List<VisualBeamDef>();
            var seen = new HashSet<string>();
            foreach (var b in plan.Beams)
            {
                var ca = plan.FindColumn(b.ColAId);
                var cb = plan.FindColumn(b.ColBId);
                if (ca == null || cb == null || ca == cb) continue;
                // Ordering the ids makes the key direction-free: beams 7→3 and 3→7 both give
                // "3:7", so the second one is dropped.
                int ia = Math.Min(ca.Id, cb.Id), ib = Math.Max(ca.Id, cb.Id);
                if (!seen.Add(ia + ":" + ib)) continue;
                if (VisualPlanDxfExporter.OnShearWall(plan.Walls, ca.X, ca.Y, cb.X, cb.Y)) continue;

                string layer = b.Layer;
                if (string.IsNullOrEmpty(layer))
                {
                    if (b.IsPerimeter) layer = "S-BEAM-EXT";
                    else
                    {
                        double midX = (ca.X + cb.X) / 2, midY = (ca.Y + cb.Y) / 2;
                        // The beam midpoint is tested against each core or elevator box grown by
                        // 0.4 on every side; a box with X=10 and W=3 accepts midX from 9.6 to
                        // 13.4.
                        bool wall = coreBoxes.Any(c => midX >= c.X - 0.4 && midX <= c.X + c.W + 0.4 && midY >= c.Y - 0.4 && midY <= c.Y + c.H + 0.4);
                        layer = wall ? "S-BEAM-WALL" : "S-BEAM-INT";
                    }
                }

                // Ref keeps the source beam so callers can map a drawn line back to the plan beam
                // it came from.
                lines.Add(new VisualBeamDef
                {
                    X1 = ca.X, Y1 = ca.Y, X2 = cb.X, Y2 = cb.Y,
                    Layer = layer, IsPerimeter = b.IsPerimeter, ArcBulge = b.ArcBulge, Ref = b,
                });
            }
            return lines;
        }

        /// <summary>Discretize a beam as straight or curved chain for preview.</summary>
        public static List<PlanPt> BuildBeamCurvePoints(double x1, double y1, double x2, double y2,
            double bulge, int segs = 12)
        {
            var pts = new List<PlanPt>();
            // A bulge below 0.02 in magnitude counts as straight and returns just the two
            // endpoints.
            if (Math.Abs(bulge) < 0.02)
            {
                pts.Add(new PlanPt(x1, y1));
                pts.Add(new PlanPt(x2, y2));
                return pts;
            }
            double dx = x2 - x1, dy = y2 - y1;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            // A chord under 0.1 also stays straight, which avoids dividing by a near-zero length
            // when building the normal.
            if (chord < 0.1)
            {
                pts.Add(new PlanPt(x1, y1));
                pts.Add(new PlanPt(x2, y2));
                return pts;
            }
            // Unit normal rotated +90° from the travel direction, so a positive bulge pushes
            // points to the left of the path from (x1,y1) to (x2,y2).
            double nx = -dy / chord, ny = dx / chord;
            for (int i = 0; i <= segs; i++)
            {
                double t = (double)i / segs;
                // The offset follows a sine half-wave: zero at both ends and equal to the bulge at
                // t=0.5. With segs=12 there are 13 points, and point 6 sits exactly bulge units
                // off the chord midpoint.
                double off = Math.Sin(Math.PI * t) * bulge;
                pts.Add(new PlanPt(x1 + dx * t + nx * off, y1 + dy * t + ny * off));
            }
            return pts;
        }

        /// <summary>
        /// All existing beams are cleared first. Because addBay rejects pairs that already have a
        /// beam, links made in the perimeter pass keep their EXT layer when the interior pass meets
        /// the same pair.
        /// </summary>
        public static void RebuildAutoBeams(VisualPlan plan)
        {
            plan.Beams.Clear();
            var poly = plan.EffectiveLotPolygon();
            var coreBoxes = plan.Boxes
                .Where(b => b.Kind == PlanBoxKind.Core || b.Kind == PlanBoxKind.Elevator).ToList();

            // A bay is rejected if its span is outside 0.3–10.5, or if any other column lies
            // within 0.25 of the segment, so beams never jump over a column. With columns at x=0,
            // 5 and 10, the 0–10 link is blocked by the column at 5.
            Action<VisualColumn, VisualColumn, bool> addBay = (a, b, isPerim) =>
            {
                if (a == null || b == null || a.Id == b.Id) return;
                if (plan.HasBeamBetween(a.Id, b.Id)) return;
                double span = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (span < 0.3 || span > 10.5) return;
                foreach (var c in plan.Columns)
                {
                    if (c.Id == a.Id || c.Id == b.Id) continue;
                    if (VisualPlan.DistToSeg(c.X, c.Y, a.X, a.Y, b.X, b.Y) < 0.25) return;
                }
                string layer;
                if (isPerim) layer = "S-BEAM-EXT";
                else
                {
                    double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
                    bool wall = coreBoxes.Any(c => mx >= c.X - 0.4 && mx <= c.X + c.W + 0.4 && my >= c.Y - 0.4 && my <= c.Y + c.H + 0.4);
                    layer = wall ? "S-BEAM-WALL" : "S-BEAM-INT";
                }
                plan.AddBeamBetween(a.Id, b.Id, layer, isPerim);
            };

            // The modulo makes the last vertex pair with the first, closing the lot outline; edges
            // shorter than 0.2 are skipped.
            for (int i = 0; i < poly.Count; i++)
            {
                var pA = poly[i];
                var pB = poly[(i + 1) % poly.Count];
                double dx = pB.X - pA.X, dy = pB.Y - pA.Y;
                double L = Math.Sqrt(dx * dx + dy * dy);
                if (L < 0.2) continue;
                // Columns within 0.3 of the edge are sorted by their projected distance from pA
                // along the edge, and consecutive pairs become perimeter beams. A corner column
                // near two edges takes part in both chains.
                var onEdge = plan.Columns
                    .Where(c => VisualPlan.DistToSeg(c.X, c.Y, pA.X, pA.Y, pB.X, pB.Y) < 0.3)
                    .OrderBy(c => ((c.X - pA.X) * dx + (c.Y - pA.Y) * dy) / L).ToList();
                for (int k = 0; k < onEdge.Count - 1; k++)
                    addBay(onEdge[k], onEdge[k + 1], true);
            }

            var interior = plan.Columns.Where(c => plan.PointInLot(c.X, c.Y, 0.25)).ToList();
            foreach (var c in interior)
            {
                // Nearest column to the right: it must be more than 0.4 further in X and within
                // 0.35 in Y, and the smallest X gap wins. Only +X and +Y are searched, so each
                // pair is proposed once, from its left or lower column.
                var po = interior.Where(o => o.Id != c.Id && o.X > c.X + 0.4 && Math.Abs(o.Y - c.Y) < 0.35)
                    .OrderBy(o => o.X - c.X).FirstOrDefault();
                // The midpoint must also lie in the lot, which stops links across a notch in the
                // outline. A link whose midpoint is within 0.3 of the lot boundary is treated as
                // perimeter.
                if (po != null && plan.PointInLot((c.X + po.X) / 2, (c.Y + po.Y) / 2, 0.2))
                {
                    bool nearEdge = plan.DistToLotBoundary((c.X + po.X) / 2, (c.Y + po.Y) / 2) < 0.3;
                    addBay(c, po, nearEdge);
                }
                var pn = interior.Where(o => o.Id != c.Id && o.Y > c.Y + 0.4 && Math.Abs(o.X - c.X) < 0.35)
                    .OrderBy(o => o.Y - c.Y).FirstOrDefault();
                if (pn != null && plan.PointInLot((c.X + pn.X) / 2, (c.Y + pn.Y) / 2, 0.2))
                {
                    bool nearEdge = plan.DistToLotBoundary((c.X + pn.X) / 2, (c.Y + pn.Y) / 2) < 0.3;
                    addBay(c, pn, nearEdge);
                }
            }
        }

        /// <summary>
        /// Priority runs in this order: a non-empty per-bay override keyed by the slab centroid,
        /// then "solid" for basements, then the plan system (defaulting to "joist"). Only plain
        /// joist is upgraded: MinSpan 7 gives joistDouble, while 6.5 stays joist. Overrides are
        /// never upgraded.
        /// </summary>
        public static string ResolveBaySlabSystem(VisualPlan plan, VisualSlabDef sl, bool isBasement)
        {
            if (plan.BaySlabOverrides.TryGetValue(VisualPlan.BayKey(sl.Cx, sl.Cy), out var ov)
                && !string.IsNullOrEmpty(ov))
                return ov;
            if (isBasement) return "solid";
            var sys = string.IsNullOrEmpty(plan.SlabSystem) ? "joist" : plan.SlabSystem;
            if (sys == "joist" && sl.MinSpan > 6.5)
                return "joistDouble";
            return sys;
        }

        /// <summary>
        /// Any value not matched above, including "joist", null and unknown names, gets the last
        /// label.
        /// </summary>
        public static string SlabShortLabel(string sys)
        {
            if (sys == "joistDouble") return "دوبل";
            if (sys == "waffle1Way") return "وافل۱";
            if (sys == "waffle") return "وافل۲";
            if (sys == "solid") return "دال";
            return "تک\u200Cتیرچه";
        }

        /// <summary>Cycle: joist → joistDouble → waffle1Way → waffle → solid → joist.</summary>
        public static string NextSlabSystem(string sys)
        {
            // Unknown or null values restart the cycle at joist, as "solid" does.
            if (sys == "joist") return "joistDouble";
            if (sys == "joistDouble") return "waffle1Way";
            if (sys == "waffle1Way") return "waffle";
            if (sys == "waffle") return "solid";
            return "joist";
        }

        /// <summary>
        /// The graph result is used whenever it finds at least one slab; the grid fallback runs
        /// only when it finds none.
        /// </summary>
        public static List<VisualSlabDef> BuildSlabs(VisualPlan plan, List<VisualBox> setbacks)
        {
            var full = BuildSlabsFromBeamGraph(plan, setbacks);
            if (full.Count > 0) return full;
            return BuildSlabsGridFallback(plan, setbacks);
        }

        private static List<VisualSlabDef> BuildSlabsFromBeamGraph(VisualPlan plan, List<VisualBox> setbacks)
        {
            var result = new List<VisualSlabDef>();
            // Face tracing needs at least three columns and at least three beam or wall segments
            // combined.
            if (plan.Columns.Count < 3 || plan.Beams.Count + plan.Walls.Count < 3) return result;

            var verts = new List<PlanPt>();
            var colVert = new Dictionary<int, int>();
            // Points within 0.2 of an existing vertex reuse it; the first match wins. This snaps
            // wall endpoints onto nearby column vertices so walls and beams share graph nodes.
            Func<double, double, int> vertexFor = (x, y) =>
            {
                for (int vi = 0; vi < verts.Count; vi++)
                    if (Math.Sqrt((verts[vi].X - x) * (verts[vi].X - x) + (verts[vi].Y - y) * (verts[vi].Y - y)) < 0.2)
                        return vi;
                verts.Add(new PlanPt(x, y));
                return verts.Count - 1;
            };
            foreach (var c in plan.Columns)
                colVert[c.Id] = vertexFor(c.X, c.Y);

            var adj = new Dictionary<int, List<int>>();
            var edgeBulge = new Dictionary<long, double>();
            // Adjacency is undirected without duplicate neighbours. Bulge is stored per direction
            // and negated for the reverse edge, so a curve bows to the same physical side
            // whichever way a face walks it.
            Action<int, int, double> addAdj = (u, v, bulge) =>
            {
                if (u == v) return;
                if (!adj.ContainsKey(u)) adj[u] = new List<int>();
                if (!adj.ContainsKey(v)) adj[v] = new List<int>();
                if (!adj[u].Contains(v)) adj[u].Add(v);
                if (!adj[v].Contains(u)) adj[v].Add(u);
                if (Math.Abs(bulge) > 0.02)
                {
                    // The key packs the first vertex above bit 20 and the second below it, so keys
                    // stay distinct only while vertex indices are below 2^20.
                    edgeBulge[((long)u << 20) | (uint)v] = bulge;
                    edgeBulge[((long)v << 20) | (uint)u] = -bulge;
                }
            };
            foreach (var b in plan.Beams)
            {
                if (!colVert.TryGetValue(b.ColAId, out int va) || !colVert.TryGetValue(b.ColBId, out int vb)) continue;
                addAdj(va, vb, b.ArcBulge);
            }

            foreach (var w in plan.Walls)
            {
                int va = vertexFor(w.X1, w.Y1), vb = vertexFor(w.X2, w.Y2);
                addAdj(va, vb, 0);
            }

            // Neighbours are sorted counterclockwise by angle, from -π to π, around each vertex;
            // the face walk depends on this order.
            foreach (var kv in adj)
            {
                int u = kv.Key;
                kv.Value.Sort((a, b) =>
                {
                    double aa = Math.Atan2(verts[a].Y - verts[u].Y, verts[a].X - verts[u].X);
                    double ab = Math.Atan2(verts[b].Y - verts[u].Y, verts[b].X - verts[u].X);
                    return aa.CompareTo(ab);
                });
            }

            // Each directed edge is walked at most once. From u→v, the walk continues to the
            // neighbour of v just before u in counterclockwise order, keeping the face on its
            // left. Bounded faces come out counterclockwise, and the outer boundary comes out with
            // negative area. Walks longer than 32 edges are abandoned, but their edges stay marked
            // used.
            var usedEdges = new HashSet<long>();
            const int maxVerts = 32;
            foreach (var kv in adj)
            {
                int u = kv.Key;
                foreach (int v0 in kv.Value)
                {
                    long startKey = ((long)u << 20) | (uint)v0;
                    if (usedEdges.Contains(startKey)) continue;

                    var face = new List<int>();
                    int curU = u, curV = v0;
                    bool closed = false;
                    for (int step = 0; step < maxVerts; step++)
                    {
                        long ek = ((long)curU << 20) | (uint)curV;
                        if (usedEdges.Contains(ek)) break;
                        usedEdges.Add(ek);
                        face.Add(curU);

                        var nbrs = adj[curV];
                        int ix = nbrs.IndexOf(curU);
                        if (ix < 0) break;
                        int prev = nbrs[(ix - 1 + nbrs.Count) % nbrs.Count];
                        curU = curV;
                        curV = prev;
                        // A face counts as closed only when the walk returns to its exact starting
                        // directed edge.
                        if (curU == u && curV == v0) { closed = true; break; }
                    }
                    if (!closed || face.Count < 3) continue;

                    var pts = new List<PlanPt>();
                    for (int k = 0; k < face.Count; k++)
                    {
                        int a = face[k], b = face[(k + 1) % face.Count];
                        // A curved edge is expanded into 8 segments. Its last point is dropped
                        // because the next edge adds that vertex itself.
                        if (edgeBulge.TryGetValue(((long)a << 20) | (uint)b, out double bulge) && Math.Abs(bulge) > 0.02)
                        {
                            var arc = BuildBeamCurvePoints(verts[a].X, verts[a].Y, verts[b].X, verts[b].Y, bulge, 8);
                            for (int ai = 0; ai < arc.Count - 1; ai++) pts.Add(arc[ai]);
                        }
                        else
                            pts.Add(new PlanPt(verts[a].X, verts[a].Y));
                    }

                    // Shoelace signed area: counterclockwise faces are positive, so the outer
                    // boundary and slivers under 0.5 are dropped.
                    double area = 0;
                    for (int k = 0; k < pts.Count; k++)
                    {
                        var p0 = pts[k]; var p1 = pts[(k + 1) % pts.Count];
                        area += p0.X * p1.Y - p1.X * p0.Y;
                    }
                    area *= 0.5;
                    if (area < 0.5) continue;

                    // The centroid is the plain vertex average, not the area centroid. It drives
                    // the setback test and the bay key.
                    double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y);
                    if (setbacks.Any(s => cx >= s.X && cx <= s.X + s.W && cy >= s.Y && cy <= s.Y + s.H)) continue;
                    string bayKey = VisualPlan.BayKey(cx, cy);
                    // A stored custom polygon replaces the traced shape and centroid, but the
                    // setback test above already used the traced centroid.
                    if (plan.CustomBayPolys != null && plan.CustomBayPolys.TryGetValue(bayKey, out var customPoly) && customPoly.Count >= 3)
                    {
                        pts = customPoly.Select(p => new PlanPt(p.X, p.Y)).ToList();
                        cx = pts.Average(p => p.X);
                        cy = pts.Average(p => p.Y);
                    }

                    // Spans come from the bounding box: a 4×6 bay gives MinSpan 4, and
                    // DefaultHoriz is true because the width is not larger than the height.
                    double spanX = pts.Max(p => p.X) - pts.Min(p => p.X);
                    double spanY = pts.Max(p => p.Y) - pts.Min(p => p.Y);
                    result.Add(new VisualSlabDef
                    {
                        Poly = pts, Cx = cx, Cy = cy,
                        MinSpan = Math.Min(spanX, spanY),
                        DefaultHoriz = spanX <= spanY,
                    });
                }
            }
            return result;
        }

        private static List<VisualSlabDef> BuildSlabsGridFallback(VisualPlan plan, List<VisualBox> setbacks)
        {
            var result = new List<VisualSlabDef>();
            var lotPoly = EnsureCCW(plan.EffectiveLotPolygon());
            var cols = plan.Columns.Where(c => plan.PointInLot(c.X, c.Y, 0.25)).ToList();
            var xsRaw = cols.Select(c => c.X).Concat(lotPoly.Select(p => p.X)).ToList();
            var ysRaw = cols.Select(c => c.Y).Concat(lotPoly.Select(p => p.Y)).ToList();
            // Column and lot-vertex coordinates are merged by ClusterCoords with a 0.35 tolerance,
            // and consecutive values bound the grid cells.
            var X = VisualPlanDxfExporter.ClusterCoords(xsRaw, 0.35);
            var Y = VisualPlanDxfExporter.ClusterCoords(ysRaw, 0.35);
            int gxN = X.Count - 1, gyN = Y.Count - 1;
            // With fewer than two grid lines in either axis there are no cells, so the result is
            // empty.
            if (gxN <= 0 || gyN <= 0) return result;

            var separators = new List<Tuple<double, double, double, double>>();
            foreach (var b in plan.Beams)
            {
                var ca = plan.FindColumn(b.ColAId);
                var cb = plan.FindColumn(b.ColBId);
                if (ca != null && cb != null)
                    separators.Add(Tuple.Create(ca.X, ca.Y, cb.X, cb.Y));
            }
            foreach (var w in plan.Walls)
                separators.Add(Tuple.Create(w.X1, w.Y1, w.X2, w.Y2));

            // A cell border is blocked when a beam or wall of the same orientation (within 0.35
            // tolerance) passes within 0.35 of the border midpoint. Diagonal separators block
            // nothing, and borders shorter than 0.2 never block.
            Func<double, double, double, double, bool> splitBlocked = (ax, ay, bx, by) =>
            {
                double mx = (ax + bx) / 2, my = (ay + by) / 2;
                if (Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) < 0.2) return false;
                bool edgeH = Math.Abs(by - ay) < 0.25;
                foreach (var s in separators)
                {
                    bool sH = Math.Abs(s.Item4 - s.Item2) < 0.35, sV = Math.Abs(s.Item3 - s.Item1) < 0.35;
                    if (edgeH && !sH) continue;
                    if (!edgeH && !sV) continue;
                    if (VisualPlan.DistToSeg(mx, my, s.Item1, s.Item2, s.Item3, s.Item4) < 0.35) return true;
                }
                return false;
            };

            // A cell is valid when both sides are at least 0.35, its centre is inside the lot, and
            // it is outside every setback box.
            var cellValid = new bool[gxN, gyN];
            for (int ix = 0; ix < gxN; ix++)
            {
                for (int iy = 0; iy < gyN; iy++)
                {
                    if (X[ix + 1] - X[ix] < 0.35 || Y[iy + 1] - Y[iy] < 0.35) continue;
                    double cx = (X[ix] + X[ix + 1]) / 2, cy = (Y[iy] + Y[iy + 1]) / 2;
                    if (!plan.PointInLot(cx, cy, 0.05)) continue;
                    if (setbacks.Any(s => cx >= s.X && cx <= s.X + s.W && cy >= s.Y && cy <= s.Y + s.H)) continue;
                    cellValid[ix, iy] = true;
                }
            }

            // Greedy merge from each unused valid cell. It first grows in +Y while the horizontal
            // border ahead is unblocked. It then grows in +X one column strip at a time: every
            // cell must be valid and unused, every vertical border open, and no horizontal border
            // inside the new strip may be blocked.
            var used = new bool[gxN, gyN];
            for (int ix = 0; ix < gxN; ix++)
            {
                for (int iy = 0; iy < gyN; iy++)
                {
                    if (!cellValid[ix, iy] || used[ix, iy]) continue;
                    int iy2 = iy;
                    while (iy2 + 1 < gyN && cellValid[ix, iy2 + 1] && !used[ix, iy2 + 1]
                           && !splitBlocked(X[ix], Y[iy2 + 1], X[ix + 1], Y[iy2 + 1]))
                        iy2++;
                    int ix2 = ix;
                    while (ix2 + 1 < gxN)
                    {
                        bool ok = true;
                        for (int jy = iy; jy <= iy2; jy++)
                        {
                            if (!cellValid[ix2 + 1, jy] || used[ix2 + 1, jy]
                                || splitBlocked(X[ix2 + 1], Y[jy], X[ix2 + 1], Y[jy + 1])) { ok = false; break; }
                            // X[ix2 + 2] is in range because ix2 + 1 < gxN implies ix2 + 2 ≤
                            // X.Count - 1.
                            if (jy < iy2 && splitBlocked(X[ix2 + 1], Y[jy + 1], X[ix2 + 2], Y[jy + 1])) { ok = false; break; }
                        }
                        if (!ok) break;
                        ix2++;
                    }
                    for (int jx = ix; jx <= ix2; jx++)
                        for (int jy = iy; jy <= iy2; jy++)
                            used[jx, jy] = true;

                    double x1 = X[ix], x2 = X[ix2 + 1], y1 = Y[iy], y2 = Y[iy2 + 1];
                    var rect = new List<PlanPt>
                    {
                        new PlanPt(x1, y1), new PlanPt(x2, y1), new PlanPt(x2, y2), new PlanPt(x1, y2),
                    };
                    // The merged rectangle is clipped to the lot outline; against a non-convex lot
                    // it comes back unclipped.
                    var clipped = ClipPolygonToConvexOrGeneral(rect, lotPoly);
                    if (clipped.Count < 3 || PolyArea(clipped) < 0.5) continue;
                    double cx = clipped.Average(p => p.X), cy = clipped.Average(p => p.Y);
                    // The clipped shape's vertex-average centroid must still lie in the lot,
                    // otherwise the block is dropped.
                    if (!plan.PointInLot(cx, cy, 0.05)) continue;
                    result.Add(new VisualSlabDef
                    {
                        Poly = clipped, Cx = cx, Cy = cy,
                        MinSpan = Math.Min(x2 - x1, y2 - y1),
                        DefaultHoriz = (x2 - x1) <= (y2 - y1),
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a copy, reversed when the signed area is negative (clockwise), so the clipper
        /// can treat the left side of each edge as inside.
        /// </summary>
        private static List<PlanPt> EnsureCCW(List<PlanPt> pts)
        {
            double area2 = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                area2 += a.X * b.Y - b.X * a.Y;
            }
            var outp = pts.Select(p => new PlanPt(p.X, p.Y)).ToList();
            if (area2 < 0) outp.Reverse();
            return outp;
        }

        private static double PolyArea(List<PlanPt> pts)
        {
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a) * 0.5;
        }

        /// <summary>
        /// Every turn must be a left turn within -1e-6, with collinear runs allowed. A clockwise
        /// polygon fails even when it is convex, and fewer than three points is never convex.
        /// </summary>
        private static bool IsConvex(List<PlanPt> poly)
        {
            int n = poly.Count;
            if (n < 3) return false;
            for (int i = 0; i < n; i++)
            {
                var A = poly[i]; var B = poly[(i + 1) % n]; var C = poly[(i + 2) % n];
                double cross = (B.X - A.X) * (C.Y - B.Y) - (B.Y - A.Y) * (C.X - B.X);
                if (cross < -1e-6) return false;
            }
            return true;
        }

        /// <summary>
        /// Sutherland–Hodgman clipping: for each clip edge, points on its left are kept and a
        /// crossing point is added wherever the subject crosses the edge. A non-convex clip returns
        /// the subject list itself.
        /// </summary>
        private static List<PlanPt> ClipPolygonToConvexOrGeneral(List<PlanPt> subject, List<PlanPt> clip)
        {
            if (!IsConvex(clip)) return subject;
            var output = subject;
            int cn = clip.Count;
            for (int i = 0; i < cn; i++)
            {
                var A = clip[i]; var B = clip[(i + 1) % cn];
                var input = output;
                output = new List<PlanPt>();
                if (input.Count == 0) break;
                var S = input[input.Count - 1];
                foreach (var E in input)
                {
                    bool ein = Cross(A, B, E) >= -1e-6;
                    bool sin = Cross(A, B, S) >= -1e-6;
                    if (ein)
                    {
                        if (!sin) output.Add(Intersect(S, E, A, B));
                        output.Add(E);
                    }
                    else if (sin)
                        output.Add(Intersect(S, E, A, B));
                    S = E;
                }
            }
            return output;
        }

        /// <summary>
        /// Positive when p lies to the left of the directed line a→b; zero when p is collinear with
        /// it.
        /// </summary>
        private static double Cross(PlanPt a, PlanPt b, PlanPt p)
            => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

        /// <summary>
        /// Intersects the infinite lines through a–b and s–e using the determinant form.
        /// Near-parallel lines, with a determinant under 1e-9, return e unchanged.
        /// </summary>
        private static PlanPt Intersect(PlanPt s, PlanPt e, PlanPt a, PlanPt b)
        {
            double x1 = a.X - b.X, y1 = a.Y - b.Y, x2 = s.X - e.X, y2 = s.Y - e.Y;
            double x3 = a.X * b.Y - a.Y * b.X, x4 = s.X * e.Y - s.Y * e.X;
            double den = x1 * y2 - y1 * x2;
            if (Math.Abs(den) < 1e-9) return e;
            return new PlanPt((x3 * x2 - x4 * x1) / den, (x3 * y2 - x4 * y1) / den);
        }
    }
}
