/*
 * Lays out and checks a basement parking and structural plan held in a VisualPlan. Geometry
 * helpers build stall, balcony, ramp and entrance shapes. CountParking tries several stall
 * arrangements and keeps the one with the most automatic stalls, and ComputeVehiclePath runs a
 * grid breadth-first search from a stall to an entrance. PreFlightCheckDetailed combines these
 * with column, beam, wall, balcony and ramp rules into HealthIssue warnings. GenerateSuggestions
 * builds six column grids and scores each by counting parking on a cloned plan; ApplySuggestion
 * writes the chosen grid back. CountParking also renumbers manual stalls and sets their conflict
 * fields, which later checks read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BraroVel.App.Services
{
    public static class VisualPlanAutoLayout
    {
        /// <summary>
        /// Footprint of an automatic stall, 2.5 across by 5.0 long. The searches step 0.25 along a
        /// row and jump a further 2.25 after each placement, so stalls in a row sit exactly StallW
        /// apart.
        /// </summary>
        private const double StallW = 2.5;
        private const double StallL = 5.0;
        /// <summary>
        /// Aisle widths tried by CountParking, larger first. Results found with AisleSmall are cut
        /// to three stalls there.
        /// </summary>
        private const double AisleMed = 5.0;
        private const double AisleSmall = 3.0;

        /// <summary>
        /// Builds a list of failed rules and returns it as one warning line, or a pass line when
        /// the list is empty. slopePct is always set, and isOk is true only when no rule failed.
        /// </summary>
        public static string EvaluateRampMabhas4(VisualBox r, double storyHeight, out double slopePct, out bool isOk)
        {
            double innerL, innerW;
            List<string> err = new List<string>();
            // For a curved ramp, the length is measured along the arc at mid-width. Example: inner
            // radius 5, width 4 and arc 180 give midRadius 7, so the length is π·7 ≈ 22.0.
            if (r.RampIsCurved)
            {
                // Width is floored at StallW and radius at 2.0 before both the length and the
                // limit checks, so a stored value below a floor is judged as the floor.
                innerW = Math.Max(StallW, r.RampWidth);
                double innerRadius = Math.Max(2.0, r.RampInnerRadius);
                double midRadius = innerRadius + innerW / 2.0;
                innerL = Math.PI * midRadius * (r.RampArcDeg / 180.0);
                if (innerW < 3.64) err.Add("عرض رمپ قوسی کمتر از ۳٫۶۵m (مبحث ۴)");
                if (innerRadius < 4.56) err.Add("شعاع داخلی کمتر از ۴٫۵۷m (مبحث ۴)");
            }
            else
            {
                // For a straight ramp, the shorter side of the box is the width and the longer
                // side is the run, whatever RotationDeg is.
                innerW = Math.Min(r.W, r.H);
                innerL = Math.Max(r.W, r.H);
                if (innerW < 2.99) err.Add("عرض رمپ مستقیم کمتر از ۳٫۰m (مبحث ۴)");
            }

            // The run used for the slope is the length less 0.67, floored at 1.0 so a very short
            // box cannot give a zero or negative divisor. Example: length 20 and story height 3
            // give 3/19.33 ≈ 15.5%. That is over 15.05, so a message is added quoting a minimum
            // length of 3/0.15 + 0.67 = 20.67.
            double rise = Math.Max(1.0, innerL - 0.67);
            slopePct = (storyHeight / rise) * 100.0;
            if (slopePct > 15.05)
                err.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "شیب {0:0.#}٪ > ۱۵٪ مجاز (حداقل طول {1:0.#}m)", slopePct, storyHeight / 0.15 + 0.67));

            isOk = err.Count == 0;
            // Both outcomes are formatted with invariant culture, so the decimal point does not
            // follow the user's locale. Failures are joined with a middle-dot separator after a
            // warning sign.
            return !isOk ? "⚠ " + string.Join(" · ", err) : string.Format(System.Globalization.CultureInfo.InvariantCulture, "✓ مجاز (مبحث ۴) — طول {0:0.#}m، شیب {1:0.#}٪", innerL, slopePct);
        }

        /// <summary>
        /// Uses even-odd ray casting. For each edge from vertex j (the previous vertex, wrapping
        /// from the last) to vertex i, inside is toggled when a ray going right from (x,y) crosses
        /// it. Null or fewer than three vertices counts as outside.
        /// </summary>
        public static bool PointInPoly(double x, double y, List<PlanPt> poly, double edgeTol = 0.05)
        {
            if (poly == null || poly.Count < 3) return false;
            bool inside = false;
            int n = poly.Count, j = n - 1;
            for (int i = 0; i < n; j = i, i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                // A point within edgeTol of any edge counts as inside at once, so callers grow a
                // polygon by passing a larger tolerance. Passing 0 or less turns this off and
                // leaves pure ray casting.
                if (edgeTol > 0 && VisualPlan.DistToSeg(x, y, xi, yi, xj, yj) <= edgeTol) return true;
                // The half-open test (yi > y) != (yj > y) counts a vertex shared by two edges only
                // once. Horizontal edges never pass that test, and the 1e-12 keeps the division
                // finite for near-horizontal ones.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi + 1e-12) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// X,Y is the lower-left corner of the unrotated box, so the rotation is about the box
        /// center and the center stays fixed. Corners come out in the order bottom-left,
        /// bottom-right, top-right, top-left of the unrotated box. At 90 degrees, a 2.5 by 5 stall
        /// occupies 5 by 2.5 around the same center.
        /// </summary>
        public static List<PlanPt> GetStallCorners(ParkingStallRect s)
        {
            double cx = s.X + s.W / 2.0, cy = s.Y + s.H / 2.0, hw = s.W / 2.0, hh = s.H / 2.0;
            // Positive AngleDeg turns the stall counter-clockwise in the usual math convention;
            // the standard 2D rotation is applied to each local corner.
            double ang = s.AngleDeg * Math.PI / 180.0, c = Math.Cos(ang), si = Math.Sin(ang);
            var pts = new double[][] { new[] { -hw, -hh }, new[] { hw, -hh }, new[] { hw, hh }, new[] { -hw, hh } };
            var result = new List<PlanPt>();
            foreach (var p in pts)
                result.Add(new PlanPt(cx + p[0] * c - p[1] * si, cy + p[0] * si + p[1] * c));
            return result;
        }

        /// <summary>
        /// Returns a fresh list of points for the balcony outline. A custom polygon with three or
        /// more points wins; otherwise a circle, arc or rotated rectangle is built from X, Y, W, H
        /// and RotationDeg.
        /// </summary>
        public static List<PlanPt> BuildBalconyPolygon(VisualBox b)
        {
            if (b.CustomPoly != null && b.CustomPoly.Count >= 3)
            {
                // For an arc with a custom polygon, the first two points form the chord. A third
                // point only chooses which side the bulge goes.
                if (b.BalconyShape == "arc" && b.CustomPoly.Count >= 2)
                {
                    var p0 = b.CustomPoly[0]; var p1 = b.CustomPoly[1];
                    double bx = p1.X - p0.X, by = p1.Y - p0.Y, len = Math.Sqrt(bx * bx + by * by);
                    // Chords of 0.2 or less skip the bulge and fall through to a plain copy of the
                    // custom polygon.
                    if (len > 0.2)
                    {
                        // (ux,uy) is the chord direction turned clockwise. It is negated when
                        // point 2 lies on the other side, so the bow leans toward the rest of the
                        // custom polygon.
                        double ux = by / len, uy = -bx / len;
                        if (b.CustomPoly.Count >= 3)
                        {
                            double vx = b.CustomPoly[2].X - p1.X, vy = b.CustomPoly[2].Y - p1.Y;
                            if (vx * ux + vy * uy < 0) { ux = -ux; uy = -uy; }
                        }
                        // Depth is BalconyArcDepth when it is over 0.1, otherwise the box height,
                        // with a floor of 0.4 either way.
                        double depth = Math.Max(0.4, b.BalconyArcDepth > 0.1 ? b.BalconyArcDepth : b.H);
                        var path = new List<PlanPt> { new PlanPt(p0.X, p0.Y) };
                        // Samples 15 points of a half-sine bow. At t = 0.5 the offset is the full
                        // depth; at t = 0 and t = 1 it is zero. With p0 in front and p1 at the
                        // end, the list holds 17 points.
                        int n = 14;
                        for (int i = 0; i <= n; i++)
                        {
                            double t = (double)i / n;
                            double bow = Math.Sin(Math.PI * t) * depth;
                            path.Add(new PlanPt(p0.X + bx * t + ux * bow, p0.Y + by * t + uy * bow));
                        }
                        path.Add(new PlanPt(p1.X, p1.Y));
                        return path;
                    }
                }
                // Any other shape with a custom polygon gets a point-by-point copy, so callers
                // cannot change CustomPoly through the result.
                return b.CustomPoly.Select(p => new PlanPt(p.X, p.Y)).ToList();
            }

            // The box-based shapes work in local coordinates about the box center. rotP maps a
            // local (lx,ly) through RotationDeg to plan coordinates.
            double cx = b.X + b.W / 2.0, cy = b.Y + b.H / 2.0, hw = b.W / 2.0, hh = b.H / 2.0;
            double ang = b.RotationDeg * Math.PI / 180.0, c = Math.Cos(ang), s = Math.Sin(ang);
            Func<double, double, PlanPt> rotP = (lx, ly) => new PlanPt(cx + lx * c - ly * s, cy + lx * s + ly * c);

            // The circle ignores rotation. Its radius is the larger half-side, floored at 0.5, and
            // it is sampled at 20 points; for example, a 3 by 1.2 box gives radius 1.5.
            if (b.BalconyShape == "circle")
            {
                double r = Math.Max(0.5, Math.Max(hw, hh));
                var path = new List<PlanPt>();
                int n = 20;
                for (int i = 0; i < n; i++)
                {
                    double t = 2.0 * Math.PI * i / n;
                    path.Add(new PlanPt(cx + r * Math.Cos(t), cy + r * Math.Sin(t)));
                }
                return path;
            }
            // The arc outline starts with the top edge's left and right corners. It then sweeps
            // from right back to left, sinking up to dep below the top edge, so the shape hangs
            // from that edge toward local -y.
            if (b.BalconyShape == "arc")
            {
                double dep = Math.Max(0.4, b.BalconyArcDepth > 0.1 ? b.BalconyArcDepth : b.H);
                var path = new List<PlanPt> { rotP(-hw, hh), rotP(hw, hh) };
                int n = 14;
                for (int i = 0; i <= n; i++)
                {
                    double t = (double)i / n;
                    double lx = hw - 2.0 * hw * t, ly = hh - Math.Sin(Math.PI * t) * dep;
                    path.Add(rotP(lx, ly));
                }
                return path;
            }
            // The default is the rotated rectangle, with corners in the same order as
            // GetStallCorners.
            return new List<PlanPt> { rotP(-hw, -hh), rotP(hw, -hh), rotP(hw, hh), rotP(-hw, hh) };
        }

        /// <summary>
        /// Rebuilds the balcony as a four-point CustomPoly standing on the lot edge nearest the
        /// balcony center and reaching away from the lot. It mutates the box: CustomPoly,
        /// BalconyArcDepth, possibly BalconyShape, and X and Y.
        /// </summary>
        public static void SnapBalconyToNearestEdge(VisualPlan plan, VisualBox b)
        {
            var lot = plan.EffectiveLotPolygon();
            double cx = b.X + b.W / 2.0, cy = b.Y + b.H / 2.0;
            // The nearest edge is chosen by distance from the box center to each edge segment; the
            // first edge wins a tie.
            int bestEi = 0; double bestD = double.MaxValue;
            for (int i = 0; i < lot.Count; i++)
            {
                var A = lot[i]; var B = lot[(i + 1) % lot.Count];
                double d = VisualPlan.DistToSeg(cx, cy, A.X, A.Y, B.X, B.Y);
                if (d < bestD) { bestD = d; bestEi = i; }
            }
            var A0 = lot[bestEi]; var B0 = lot[(bestEi + 1) % lot.Count];
            double ex = B0.X - A0.X, ey = B0.Y - A0.Y, el = Math.Sqrt(ex * ex + ey * ey);
            // Edges shorter than 0.3 leave the balcony unchanged.
            if (el < 0.3) return;
            double ux = ex / el, uy = ey / el;
            // t is the center's projection onto the edge as a fraction of its length, clamped to
            // 0.05..0.95.
            double t = Math.Max(0.05, Math.Min(0.95, ((cx - A0.X) * ex + (cy - A0.Y) * ey) / (el * el)));
            // Half the balcony width is laid along the edge, capped at 48% of the edge. Example: W
            // 4 on a 6-long edge gives 2, so with t 0.5 the span runs from 0.167 to 0.833, which
            // is 4 long.
            double halfAlong = Math.Min(b.W / 2.0, el * 0.48);
            double tL = Math.Max(0.0, t - halfAlong / el), tR = Math.Min(1.0, t + halfAlong / el);
            double ax = A0.X + ex * tL, ay = A0.Y + ey * tL, bx = A0.X + ex * tR, by = A0.Y + ey * tR;
            // (nx,ny) is the edge direction turned clockwise. A probe 0.25 out from the span
            // midpoint is tested, and the normal is negated when the probe lands inside the lot,
            // so the polygon projects outward.
            double nx = uy, ny = -ux;
            double midX = (ax + bx) / 2.0, midY = (ay + by) / 2.0;
            if (plan.PointInLot(midX + nx * 0.25, midY + ny * 0.25, 0.01)) { nx = -nx; ny = -ny; }
            // The outward reach is the box height, floored at 0.6.
            double reach = Math.Max(0.6, b.H);
            b.CustomPoly = new List<PlanPt>
            {
                new PlanPt(Math.Round(ax, 2), Math.Round(ay, 2)),
                new PlanPt(Math.Round(bx, 2), Math.Round(by, 2)),
                new PlanPt(Math.Round(bx + nx * reach, 2), Math.Round(by + ny * reach, 2)),
                new PlanPt(Math.Round(ax + nx * reach, 2), Math.Round(ay + ny * reach, 2))
            };
            // Storing the reach as the arc depth makes an arc-shaped balcony, built later from
            // this CustomPoly, bulge as far as the rectangle reaches.
            b.BalconyArcDepth = reach;
            // Only 'rect' is relabelled to 'skew'. 'circle' and 'arc' keep their value, so
            // BuildBalconyPolygon still takes its custom-polygon path for them.
            if (b.BalconyShape == "rect") b.BalconyShape = "skew";
            // X and Y become the polygon's minimum corner, each rounded to two decimals; W and H
            // keep their old values.
            b.X = Math.Round(b.CustomPoly.Min(p => p.X), 2);
            b.Y = Math.Round(b.CustomPoly.Min(p => p.Y), 2);
        }

        /// <summary>
        /// Turns an entrance into the segment p1→p2. Custom points are used when enabled and more
        /// than 0.5 apart. Otherwise a span of en.Width starting at en.Pos is laid on the lot edge
        /// matching en.Side. Either way, the segment is then rotated about its midpoint by
        /// AngleDeg.
        /// </summary>
        public static void GetEntranceSegment(VisualPlan plan, ParkingEntrance en, out PlanPt p1, out PlanPt p2)
        {
            if (en.UseCustomPts && Math.Sqrt((en.X2 - en.X1) * (en.X2 - en.X1) + (en.Y2 - en.Y1) * (en.Y2 - en.Y1)) > 0.5)
            {
                p1 = new PlanPt(en.X1, en.Y1); p2 = new PlanPt(en.X2, en.Y2); return;
            }
            PlanPt s1, s2;
            if (plan.LotPolygon != null && plan.LotPolygon.Count >= 3)
            {
                var lot = plan.LotPolygon;
                int bestEi = 0; double bestD = double.MaxValue;
                // The target is the midpoint of the named side of the Width×Length rectangle; for
                // example, east gives (Width, Length/2). An unrecognised side targets the center.
                // The lot edge whose midpoint is nearest the target is chosen.
                double targetX = en.Side == "east" ? plan.Width : (en.Side == "west" ? 0 : plan.Width / 2.0);
                double targetY = en.Side == "north" ? plan.Length : (en.Side == "south" ? 0 : plan.Length / 2.0);
                for (int i = 0; i < lot.Count; i++)
                {
                    var A = lot[i]; var B = lot[(i + 1) % lot.Count];
                    double mx = (A.X + B.X) / 2, my = (A.Y + B.Y) / 2;
                    double d = (mx - targetX) * (mx - targetX) + (my - targetY) * (my - targetY);
                    if (d < bestD) { bestD = d; bestEi = i; }
                }
                var P1 = lot[bestEi]; var P2 = lot[(bestEi + 1) % lot.Count];
                bool horiz = en.Side == "south" || en.Side == "north";
                // The edge's ends are ordered so Pos is measured from the west end on north and
                // south sides, and from the south end on east and west sides.
                if (horiz && P1.X > P2.X || !horiz && P1.Y > P2.Y) { var swap = P1; P1 = P2; P2 = swap; }
                double dx = P2.X - P1.X, dy = P2.Y - P1.Y, edgeLen = Math.Max(0.5, Math.Sqrt(dx * dx + dy * dy));
                // tA is Pos as a fraction of the edge, clamped so the whole width fits. Example:
                // edge 10, Width 3 and Pos 8 give tA = min(0.7, 0.8) = 0.7 and tB = 1.0, so the
                // segment is pulled back to end at the corner.
                double tA = Math.Max(0.0, Math.Min(1.0 - en.Width / edgeLen, en.Pos / edgeLen));
                double tB = Math.Min(1.0, tA + en.Width / edgeLen);
                s1 = new PlanPt(P1.X + dx * tA, P1.Y + dy * tA); s2 = new PlanPt(P1.X + dx * tB, P1.Y + dy * tB);
            }
            else
            {
                // Without a usable lot polygon, the segment lies on the plain rectangle sides; any
                // side other than north, east or west is treated as south.
                if (en.Side == "north") { s1 = new PlanPt(en.Pos, plan.Length); s2 = new PlanPt(en.Pos + en.Width, plan.Length); }
                else if (en.Side == "east") { s1 = new PlanPt(plan.Width, en.Pos); s2 = new PlanPt(plan.Width, en.Pos + en.Width); }
                else if (en.Side == "west") { s1 = new PlanPt(0, en.Pos); s2 = new PlanPt(0, en.Pos + en.Width); }
                else { s1 = new PlanPt(en.Pos, 0); s2 = new PlanPt(en.Pos + en.Width, 0); }
            }
            // Angles within ±0.5 degree are ignored. Larger ones rotate both ends about the
            // segment midpoint, so the center does not move.
            if (Math.Abs(en.AngleDeg) > 0.5)
            {
                double mx = (s1.X + s2.X) / 2.0, my = (s1.Y + s2.Y) / 2.0;
                double a = en.AngleDeg * Math.PI / 180.0, cs = Math.Cos(a), sn = Math.Sin(a);
                Func<PlanPt, PlanPt> rotP = (p) => new PlanPt(mx + (p.X - mx) * cs - (p.Y - my) * sn, my + (p.X - mx) * sn + (p.Y - my) * cs);
                s1 = rotP(s1); s2 = rotP(s2);
            }
            p1 = s1; p2 = s2;
        }

        /// <summary>
        /// The result does not depend on AngleDeg, because GetEntranceSegment rotates about this
        /// same midpoint.
        /// </summary>
        public static PlanPt GetEntranceCenter(VisualPlan plan, ParkingEntrance en)
        {
            GetEntranceSegment(plan, en, out var s1, out var s2);
            return new PlanPt((s1.X + s2.X) / 2.0, (s1.Y + s2.Y) / 2.0);
        }

        /// <summary>
        /// Returns an empty list when HasEntrance is off. Otherwise it returns the plan's own
        /// Entrances list rather than a copy; when that list is empty, it builds a single south
        /// entrance from EntranceX and EntranceWidth.
        /// </summary>
        public static List<ParkingEntrance> EffectiveEntrances(VisualPlan plan)
        {
            if (!plan.HasEntrance) return new List<ParkingEntrance>();
            if (plan.Entrances != null && plan.Entrances.Count > 0) return plan.Entrances;
            return new List<ParkingEntrance> { new ParkingEntrance { Side = "south", Pos = plan.EntranceX, Width = plan.EntranceWidth, Label = "ورودی ۱" } };
        }

        /// <summary>
        /// Fills the ramp footprint polygon and a driving centerline whose first point is where the
        /// ramp starts. Straight ramps are handled here too, as rotated rectangles.
        /// </summary>
        public static void BuildCurvedRampGeometry(VisualBox r, out List<PlanPt> outerPoly, out List<PlanPt> midPath)
        {
            outerPoly = new List<PlanPt>(); midPath = new List<PlanPt>();
            if (!r.RampIsCurved)
            {
                double cx = r.X + r.W / 2.0, cy = r.Y + r.H / 2.0, hw = r.W / 2.0, hh = r.H / 2.0;
                double Ang = r.RotationDeg * Math.PI / 180.0, C = Math.Cos(Ang), S = Math.Sin(Ang);
                foreach (double[] pt in new[] { new[] { -hw, -hh }, new[] { hw, -hh }, new[] { hw, hh }, new[] { -hw, hh } })
                    outerPoly.Add(new PlanPt(cx + pt[0] * C - pt[1] * S, cy + pt[0] * S + pt[1] * C));
                // On a straight ramp, the centerline runs along the box's local y axis, inset 0.30
                // from each end. It starts at the low-y end when RampUpNorth is set and at the
                // high-y end otherwise.
                double offA = r.RampUpNorth ? -hh + 0.30 : hh - 0.30;
                double offB = r.RampUpNorth ? hh - 0.30 : -hh + 0.30;
                midPath.Add(new PlanPt(cx - offA * S, cy + offA * C));
                midPath.Add(new PlanPt(cx - offB * S, cy + offB * C));
                return;
            }
            // Inner radius is floored at 2.0 and width at StallW. The arc center sits rO to the
            // right of X at height Y, so at RotationDeg 0 the start angle of 180 puts the outer
            // edge's start at (X, Y).
            double rI = Math.Max(2.0, r.RampInnerRadius), W = Math.Max(StallW, r.RampWidth), rO = rI + W;
            double rMid = (rI + rO) / 2.0, cx2 = r.X + rO, cy2 = r.Y, segs = 16;
            // The sweep runs clockwise from a0, through an arc clamped to 45..180 degrees.
            double a0 = 180.0 + r.RotationDeg, a1 = a0 - Math.Max(45.0, Math.Min(180.0, r.RampArcDeg));
            // Without RampUpNorth, the ends are swapped, so midPath[0] becomes the other end of
            // the arc.
            if (!r.RampUpNorth) { double tmp = a0; a0 = a1; a1 = tmp; }
            // Takes 17 samples along the outer radius and the midline, then walks the inner radius
            // back the other way, closing a ring sector. Example: rI 5 and width 4 give rO 9 and a
            // midline radius of 7.
            for (int i = 0; i <= segs; i++)
            {
                double ang = (a0 + (a1 - a0) * i / segs) * Math.PI / 180.0;
                outerPoly.Add(new PlanPt(cx2 + rO * Math.Cos(ang), cy2 + rO * Math.Sin(ang)));
                midPath.Add(new PlanPt(cx2 + rMid * Math.Cos(ang), cy2 + rMid * Math.Sin(ang)));
            }
            for (int i = (int)segs; i >= 0; i--)
            {
                double ang = (a0 + (a1 - a0) * i / segs) * Math.PI / 180.0;
                outerPoly.Add(new PlanPt(cx2 + rI * Math.Cos(ang), cy2 + rI * Math.Sin(ang)));
            }
        }

        /// <summary>
        /// A column counts as colliding when its center is inside the ramp footprint or within half
        /// its larger side plus 0.07 of the outline. PointInPoly's edge tolerance supplies that
        /// padding, so a 0.5 column is flagged up to 0.32 outside the edge.
        /// </summary>
        public static List<VisualColumn> GetRampCollidingColumns(VisualPlan plan, VisualBox ramp)
        {
            var result = new List<VisualColumn>();
            BuildCurvedRampGeometry(ramp, out var rPoly, out var _);
            foreach (var col in plan.Columns)
                if (PointInPoly(col.X, col.Y, rPoly, Math.Max(col.B, col.H) / 2.0 + 0.07)) result.Add(col);
            return result;
        }

        /// <summary>
        /// Points are separated by ';' or line breaks, and each holds x and y split by comma, space
        /// or tab. Parsing uses invariant culture, so '.' is the decimal point. Entries with fewer
        /// than two fields or unparseable numbers are dropped, extra fields are ignored, and values
        /// are rounded to two decimals. Example: '0,0; 4.5 0;4.5,3' gives three points.
        /// </summary>
        public static List<PlanPt> ParsePolyXY(string text)
        {
            var list = new List<PlanPt>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (string part in text.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = part.Trim().Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 2 && double.TryParse(fields[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vx) && double.TryParse(fields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vy))
                    list.Add(new PlanPt(Math.Round(vx, 2), Math.Round(vy, 2)));
            }
            return list;
        }

        public static string FormatPolyXY(List<PlanPt> pts)
        {
            // Writes the format ParsePolyXY reads: at most two decimals, a comma inside each point
            // and ' ; ' between points. Null or empty input gives an empty string, which parses
            // back to an empty list.
            if (pts == null || pts.Count == 0) return "";
            return string.Join(" ; ", pts.Select(p => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##},{1:0.##}", p.X, p.Y)));
        }

        /// <summary>
        /// Translates the ramp so the start of its centerline lands on the nearest beam line or
        /// column center. Only X and Y change, so the shape and rotation are kept.
        /// </summary>
        public static void SnapRampStartToBeamOrColumn(VisualPlan plan, VisualBox r)
        {
            BuildCurvedRampGeometry(r, out var _, out var midPath);
            if (midPath.Count < 2) return;
            var startPt = midPath[0];
            double bestSnapDist = double.MaxValue;
            double targetX = startPt.X, targetY = startPt.Y;

            foreach (var bm in plan.Beams)
            {
                var ca = plan.FindColumn(bm.ColAId); var cb = plan.FindColumn(bm.ColBId);
                if (ca == null || cb == null) continue;
                double dx = cb.X - ca.X, dy = cb.Y - ca.Y, len2 = dx * dx + dy * dy;
                // Beams whose columns coincide (squared length under 1e-6) are skipped, because
                // the projection would divide by about zero.
                if (len2 < 1e-6) continue;
                // The start point is projected onto the segment between the beam's two columns,
                // with clamping so the target stays between them.
                double t = Math.Max(0.0, Math.Min(1.0, ((startPt.X - ca.X) * dx + (startPt.Y - ca.Y) * dy) / len2));
                double px = ca.X + t * dx, py = ca.Y + t * dy;
                double d = Math.Sqrt((startPt.X - px) * (startPt.X - px) + (startPt.Y - py) * (startPt.Y - py));
                if (d < bestSnapDist) { bestSnapDist = d; targetX = px; targetY = py; }
            }
            foreach (var col in plan.Columns)
            {
                double d = Math.Sqrt((startPt.X - col.X) * (startPt.X - col.X) + (startPt.Y - col.Y) * (startPt.Y - col.Y));
                // A column replaces the current target only when it is more than 0.15 closer. Beam
                // lines therefore win near-ties, and later columns must beat earlier ones by the
                // same margin.
                if (d < bestSnapDist - 0.15) { bestSnapDist = d; targetX = col.X; targetY = col.Y; }
            }
            // The ramp only snaps when the target is under 10 away. Both axes shift by the same
            // offset, rounded to two decimals.
            if (bestSnapDist < 10.0) { r.X = Math.Round(r.X + (targetX - startPt.X), 2); r.Y = Math.Round(r.Y + (targetY - startPt.Y), 2); }
        }

        public static VehiclePathInfo ComputeVehiclePath(VisualPlan plan, VisualParkingInfo park, ParkingStallRect stall)
        {
            // Collects every other stall, automatic or manual, and excludes this one by reference.
            var allOther = park.Stalls.Concat(plan.ManualStalls).Where(o => o != stall).ToList();

            // @acfix27 WYSIWYG: if user manually edited the path, use it as-is
            // (validate each segment against columns/walls, never insert waypoints)
            if (stall.CustomPath != null && stall.CustomPath.Count >= 2)
            {
                // The custom path's points are copied. Each segment is sampled at most 0.4 apart,
                // with at least two steps, and only interior samples are tested with a 0.9 square.
                // Example: a 2.0 segment gives 5 steps, with samples at 0.4, 0.8, 1.2 and 1.6. The
                // first hit returns at once with HasObstacle set.
                var vpi = new VehiclePathInfo { Points = stall.CustomPath.Select(p => new PlanPt(p.X, p.Y)).ToList() };
                for (int si = 0; si < vpi.Points.Count - 1; si++)
                {
                    var a = vpi.Points[si]; var b = vpi.Points[si + 1];
                    double seg2 = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    int steps = Math.Max(2, (int)Math.Ceiling(seg2 / 0.4));
                    for (int ss = 1; ss < steps; ss++)
                    {
                        double t = (double)ss / steps;
                        double px = a.X + (b.X - a.X) * t, py = a.Y + (b.Y - a.Y) * t;
                        if (!IsStripClear(plan, px - 0.45, py - 0.45, 0.9, 0.9, true))
                        { vpi.HasObstacle = true; vpi.ObstacleAt = new PlanPt(px, py); vpi.Note = "برخورد مستقیم با ستون/مانع"; return vpi; }
                    }
                }
                return vpi;
            }

            // With no entrances, a 3.5-wide south entrance centered on the plan width is assumed.
            // EffectiveEntrances returns a new list in that case, so the plan is not changed.
            var entrances = EffectiveEntrances(plan);
            if (entrances.Count == 0) entrances.Add(new ParkingEntrance { Side = "south", Pos = plan.Width / 2.0 - 1.75, Width = 3.5 });

            // Pass 1: other cars are obstacles too (free path if possible)
            var bfsRelaxed = FindPathBfs(plan, stall, entrances, allOther, false);
            if (bfsRelaxed != null) return bfsRelaxed;

            // Pass 2: obstacles are walls/columns only; find the route and report a BLOCKING car
            var bfsCar = FindPathBfs(plan, stall, entrances, allOther, true);
            if (bfsCar != null) return bfsCar;

            // Reached when both searches return null, either because no route exists or because
            // the grid is over the size limit. The result is a straight two-point line from the
            // stall center to the first entrance, marked blocked at the stall.
            var firstEnt = GetEntranceCenter(plan, entrances[0]);
            return new VehiclePathInfo
            {
                Points = new List<PlanPt> { new PlanPt(stall.X + stall.W / 2.0, stall.Y + stall.H / 2.0), firstEnt },
                HasObstacle = true, ObstacleAt = new PlanPt(stall.X + stall.W / 2.0, stall.Y + stall.H / 2.0),
                Note = "مسیر خروج توسط ستون/دیوار مسدود شده است"
            };
        }

        /// <summary>
        /// Breadth-first search on a 0.5 grid, from the stall center to any cell near an entrance.
        /// Cells set to true in the array named blocked are the ones the search may enter.
        /// </summary>
        private static VehiclePathInfo FindPathBfs(VisualPlan plan, ParkingStallRect stall, List<ParkingEntrance> ents, List<ParkingStallRect> allOther, bool allowCars)
        {
            // Grid size example: a 12 by 20 plan gives 25 by 41 = 1025 cells. Above 12000 cells,
            // the method returns null without searching.
            int nx = Math.Max(4, (int)Math.Ceiling(plan.Width / 0.5) + 1); int ny = Math.Max(4, (int)Math.Ceiling(plan.Length / 0.5) + 1);
            if (nx * ny > 12000) return null;

            double cx = stall.X + stall.W / 2.0; double cy = stall.Y + stall.H / 2.0;
            var stallC = GetStallCorners(stall);
            var otherCorners = allOther.Select(o => Tuple.Create(o, GetStallCorners(o))).ToList();
            var blocked = new bool[nx, ny];

            for (int x = 0; x < nx; x++)
            {
                for (int y = 0; y < ny; y++)
                {
                    double wx = x * 0.5; double wy = y * 0.5;
                    // Cells outside the lot stay false, so the search cannot enter them.
                    if (!plan.PointInLot(wx, wy, 0.2)) continue;
                    // Cells within 0.35 of the stall's own outline are opened before the clearance
                    // test, so they skip it.
                    if (PointInPoly(wx, wy, stallC, 0.35)) { blocked[x, y] = true; continue; }
                    // Every other cell needs a 2.1 square around it that is clear of columns,
                    // walls and boxes.
                    if (!IsStripClear(plan, wx - 1.05, wy - 1.05, 2.1, 2.1, true)) continue;
                    // allowCars=true: cars pass through each other
                    if (!allowCars && otherCorners.Any(op => PointInPoly(wx, wy, op.Item2, 1.25))) continue;
                    blocked[x, y] = true;
                }
            }

            // The start cell is clamped to the grid and forced open, even if it failed the tests
            // above.
            int startX = Math.Max(0, Math.Min(nx - 1, (int)Math.Round(cx / 0.5))); int startY = Math.Max(0, Math.Min(ny - 1, (int)Math.Round(cy / 0.5)));
            blocked[startX, startY] = true;

            // Each entrance center's cell and its eight neighbours become goals and are forced
            // open, so a route can finish even at the lot edge.
            var goalSet = new bool[nx, ny]; var entCenters = new List<PlanPt>();
            foreach (var en in ents)
            {
                var fc = GetEntranceCenter(plan, en); entCenters.Add(fc);
                int egx = Math.Max(0, Math.Min(nx - 1, (int)Math.Round(fc.X / 0.5))); int egy = Math.Max(0, Math.Min(ny - 1, (int)Math.Round(fc.Y / 0.5)));
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
                    {
                        int gx = egx + dx, gy = egy + dy;
                        if (gx >= 0 && gx < nx && gy >= 0 && gy < ny) { goalSet[gx, gy] = true; blocked[gx, gy] = true; }
                    }
            }

            // prev holds each cell's parent as x*ny + y, and -1 marks the start.
            var vis = new bool[nx, ny]; var prev = new int[nx * ny]; for (int q = 0; q < prev.Length; q++) prev[q] = -1;
            var qbfs = new Queue<int>();
            vis[startX, startY] = true; qbfs.Enqueue(startX * ny + startY);
            int[] dx4 = { 1, -1, 0, 0 }; int[] dy4 = { 0, 0, 1, -1};
            int goalIdx = -1;

            while (qbfs.Count > 0)
            {
                int cur = qbfs.Dequeue(); int curX = cur / ny; int curY = cur % ny;
                // The first goal dequeued gives a shortest route measured in 4-neighbour steps.
                if (goalSet[curX, curY]) { goalIdx = cur; break; }
                for (int dd = 0; dd < 4; dd++)
                {
                    int nxx = curX + dx4[dd]; int nyy = curY + dy4[dd];
                    if (nxx >= 0 && nxx < nx && nyy >= 0 && nyy < ny && !vis[nxx, nyy] && blocked[nxx, nyy])
                    { vis[nxx, nyy] = true; prev[nxx * ny + nyy] = cur; qbfs.Enqueue(nxx * ny + nyy); }
                }
            }
            if (goalIdx < 0) return null;

            var full = new List<PlanPt>(); int t2 = goalIdx;
            // Walks the parents back from the goal to the start, then reverses the list into
            // start-to-goal order.
            while (t2 >= 0) { full.Add(new PlanPt((t2 / ny) * 0.5, (t2 % ny) * 0.5)); t2 = prev[t2]; }
            full.Reverse();

            // Keeps only the points where the step direction changes, plus both ends. Example:
            // (0,0),(0.5,0),(1,0),(1,0.5) becomes (0,0),(1,0),(1,0.5).
            var simpl = new List<PlanPt> { full[0] };
            for (int k2 = 1; k2 < full.Count - 1; k2++)
            {
                double dx1 = full[k2].X - full[k2 - 1].X, dy1 = full[k2].Y - full[k2 - 1].Y;
                double dx2 = full[k2 + 1].X - full[k2].X, dy2 = full[k2 + 1].Y - full[k2].Y;
                if (Math.Abs(dx1 - dx2) > 0.01 || Math.Abs(dy1 - dy2) > 0.01) simpl.Add(full[k2]);
            }
            simpl.Add(full[full.Count - 1]);

            var res = new VehiclePathInfo { Points = simpl };
            if (allowCars)
            {
                // Report the first car that narrows the route
                foreach (var pt in full)
                {
                    // Path points within 0.2 of the moving stall itself are skipped, so its own
                    // outline is never reported. The first other stall found within 1.25 of a path
                    // point is named, with an M or P prefix and its number.
                    if (PointInPoly(pt.X, pt.Y, stallC, 0.2)) continue;
                    var crowder = otherCorners.FirstOrDefault(op => PointInPoly(pt.X, pt.Y, op.Item2, 1.25));
                    if (crowder != null)
                    { res.HasObstacle = true; res.ObstacleAt = pt; res.Note = $"پارکینگ مزاحم: عرض عبور کمتر از ۲٫۵m به دلیل {(crowder.Item1.IsManual ? "M" : "P")}{crowder.Item1.Number}"; break; }
                }
            }
            return res;
        }

        // @acfix31 شناسایی هوشمند تداخلات و مسائل نازک‌کاری مشاور-محور
        public static List<HealthIssue> PreFlightCheckDetailed(VisualPlan plan)
        {
            // Runs nine checks in order and collects their issues. Issues with HasPoint or HasLine
            // carry coordinates for highlighting. The parking checks call CountParking, which
            // renumbers manual stalls and refreshes their conflict fields before they are read.
            var issues = new List<HealthIssue>();

            // 1) ستون سرگردان: ستونی که به هیچ تیری وصل نیست = ستون رها
            foreach (var col in plan.Columns)
            {
                // A beam counts toward a column when either of its end ids matches. Zero and one
                // connections produce different messages.
                int connect = plan.Beams.Count(bm => bm.ColAId == col.Id || bm.ColBId == col.Id);
                if (connect == 0)
                    issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ ستون در ({0:0.#}، {1:0.#}) به هیچ تیری وصل نیست (ستون رها).", col.X, col.Y), HasPoint = true, Px = col.X, Py = col.Y });
                else if (connect == 1)
                    issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ ستون در ({0:0.#}، {1:0.#}) فقط به ۱ تیر وصل است (در جهت عمود مهار نشده).", col.X, col.Y), HasPoint = true, Px = col.X, Py = col.Y });
            }

            // 2) فاصله ستون به ستون زیر حداقل عملی/فضای پارکینگ
            for (int i = 0; i < plan.Columns.Count; i++)
            {
                // Each pair of columns is tested once, with j after i. Any pair closer than 1.8 is
                // reported as a line between them.
                for (int j2 = i + 1; j2 < plan.Columns.Count; j2++)
                {
                    var c1 = plan.Columns[i]; var c2 = plan.Columns[j2];
                    double d = Math.Sqrt((c2.X - c1.X) * (c2.X - c1.X) + (c2.Y - c1.Y) * (c2.Y - c1.Y));
                    if (d < 1.8)
                        issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ فاصلهٔ دو ستون در ({0:0.#}،{1:0.#}) و ({2:0.#}،{3:0.#}) فقط {4:0.#}m است (حداقل توصیه‌شده ۲m).", c1.X, c1.Y, c2.X, c2.Y, d), HasLine = true, X1 = c1.X, Y1 = c1.Y, X2 = c2.X, Y2 = c2.Y });
                }
            }

            // 3) دهانهٔ بیش از حد سقف
            double maxSpan = plan.SlabSystem == "waffle" ? 10.0 : (plan.SlabSystem == "waffle1Way" ? 9.0 : (plan.SlabSystem == "joistDouble" ? 8.0 : 7.0));
            // The span limit depends on SlabSystem: waffle 10, waffle1Way 9, joistDouble 8,
            // anything else 7. Beams on layer S-BEAM-NONE or with a missing end column are
            // skipped, and spans more than 0.05 over the limit are flagged.
            foreach (var bm in plan.Beams)
            {
                if (bm.Layer == "S-BEAM-NONE") continue;
                var ca = plan.FindColumn(bm.ColAId); var cb = plan.FindColumn(bm.ColBId);
                if (ca == null || cb == null) continue;
                double len = Math.Sqrt((cb.X - ca.X) * (cb.X - ca.X) + (cb.Y - ca.Y) * (cb.Y - ca.Y));
                if (len > maxSpan + 0.05)
                    issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ دهانهٔ تیر ({0:0.#}،{1:0.#})→({2:0.#}،{3:0.#}) برابر {4:0.#}m است که بیش از حد مجاز سقف ({5:0.#}m) است.", ca.X, ca.Y, cb.X, cb.Y, len, maxSpan), HasLine = true, X1 = ca.X, Y1 = ca.Y, X2 = cb.X, Y2 = cb.Y });
            }

            // 4) نبود دیوار برشی در ساختمانهای بلند + عدم تقارن دیوار مهم
            if (plan.Walls.Count == 0 && plan.StoryCount >= 5)
                issues.Add(new HealthIssue { Message = $"⚠ ساختمان ۵ طبقه یا بیشتر است ولی هیچ دیوار برشی تعریف نشده است (کنترل قاب خمشی یا افزودن دیوار برشی)." });
            else if (plan.Walls.Count > 0)
            {
                // Each wall is classed by its longer projection, and walls at exactly 45 degrees
                // count as Y. When one direction has no walls, the message names the direction
                // that does exist.
                bool hasX = plan.Walls.Any(w => Math.Abs(w.X2 - w.X1) > Math.Abs(w.Y2 - w.Y1));
                bool hasY = plan.Walls.Any(w => Math.Abs(w.Y2 - w.Y1) >= Math.Abs(w.X2 - w.X1));
                if (!hasX || !hasY) issues.Add(new HealthIssue { Message = $"⚠ دیوار برشی فقط در یک امتداد ({(hasX ? "X" : "Y")}) قرار دارد — برای کنترل پیچش ۲۸۰۰ بهتر است در هر دو راستا متعادل باشد." });
            }

            // 5) عمق بالکن بیش از ۲ متر (۲۸۰۰ بند ۱-۶-۳)
            foreach (var b in plan.Boxes.Where(b => b.Kind == PlanBoxKind.Balcony))
            {
                // Depth is the smaller side of the box; anything over 2.05 is flagged.
                double depth = Math.Min(b.W, b.H);
                double mid_x = b.X + b.W / 2.0, mid_y = b.Y + b.H / 2.0;
                if (depth > 2.05) issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ عمق بالکن/کنسول ({0:0.#}m) بیش از ۲ متر است (۲۸۰۰ بند ۱-۶-۳: نیاز به بررسی ویژه).", depth), HasPoint = true, Px = mid_x, Py = mid_y });
                // At most one overhang message per balcony, tried in the order south, north, west,
                // east. Each side's kind is looked up at the balcony center's coordinate along
                // that side.
                if (b.Y < -0.05 && plan.GetSideKindAt("south", mid_x) == SideKind.Neighbor) issues.Add(new HealthIssue { Message = $"⚠ بالکن در سمت جنوب وارد محدودهٔ «همسایه» شده است.", HasPoint = true, Px = mid_x, Py = mid_y });
                else if (b.Y + b.H > plan.Length + 0.05 && plan.GetSideKindAt("north", mid_x) == SideKind.Neighbor) issues.Add(new HealthIssue { Message = $"⚠ بالکن در سمت شمال وارد محدودهٔ «همسایه» شده است.", HasPoint = true, Px = mid_x, Py = mid_y });
                else if (b.X < -0.05 && plan.GetSideKindAt("west", mid_y) == SideKind.Neighbor) issues.Add(new HealthIssue { Message = $"⚠ بالکن در سمت غرب وارد محدودهٔ «همسایه» شده است.", HasPoint = true, Px = mid_x, Py = mid_y });
                else if (b.X + b.W > plan.Width + 0.05 && plan.GetSideKindAt("east", mid_y) == SideKind.Neighbor) issues.Add(new HealthIssue { Message = $"⚠ بالکن در سمت شرق وارد محدودهٔ «همسایه» شده است.", HasPoint = true, Px = mid_x, Py = mid_y });
            }

            // 6) ورودی‌هایی که وارد همسایه شدند
            foreach (var en in EffectiveEntrances(plan))
            {
                // The side's kind is read at the middle of the entrance span, Pos plus half the
                // Width, along en.Side.
                if (plan.GetSideKindAt(en.Side, en.Pos + en.Width / 2.0) == SideKind.Neighbor)
                {
                    var p = GetEntranceCenter(plan, en);
                    issues.Add(new HealthIssue { Message = $"⚠ {en.Label} روی بخش «همسایه» قرار گرفته است (باید روی بخش خیابان باشد).", HasPoint = true, Px = p.X, Py = p.Y });
                }
            }

            // 7) رمپ مبحث ۴ + برخورد ستون با رمپ
            foreach (var r in plan.Boxes.Where(x => x.Kind == PlanBoxKind.Ramp))
            {
                // Ramps are evaluated with BasementHeight as the story height. The center of the
                // ramp box marks the failure point.
                var evalRes = EvaluateRampMabhas4(r, plan.BasementHeight, out double slope, out bool ok);
                if (!ok) issues.Add(new HealthIssue { Message = evalRes, HasPoint = true, Px = r.X + r.W / 2.0, Py = r.Y + r.H / 2.0 });
                var cols = GetRampCollidingColumns(plan, r);
                foreach (var c in cols) issues.Add(new HealthIssue { Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ برخورد رمپ با ستون در ({0:0.#}، {1:0.#}) — ستون باید جابجا شود یا رمپ بچرخد/جابجا شود.", c.X, c.Y), HasPoint = true, Px = c.X, Py = c.Y });
            }

            // 8) جای پارک دستی که نامعتبر یا دسترسی بسته است
            var info = CountParking(plan);
            // info came from CountParking just above, which refreshed HasConflict on manual
            // stalls. Conflicting manual stalls are reported with their stored reason.
            foreach (var m in plan.ManualStalls.Where(o => o.HasConflict))
                issues.Add(new HealthIssue { Message = $"⚠ جای پارک دستی M{m.Number}: {m.ConflictReason}", HasPoint = true, Px = m.X + m.W / 2.0, Py = m.Y + m.H / 2.0 });
            // Each automatic stall and each valid manual stall is routed. Only notes containing
            // the blocking-car wording from FindPathBfs become issues, so wall-only blockages and
            // custom-path hits are not listed here. When no point is given, the stall center is
            // used.
            foreach (var s in info.Stalls.Concat(plan.ManualStalls.Where(o => !o.HasConflict)))
            {
                var path = ComputeVehiclePath(plan, info, s);
                if (path.HasObstacle && path.Note.Contains("مزاحم"))
                    issues.Add(new HealthIssue { Message = $"⚠ {(s.IsManual ? "M" : "P")}{s.Number}: {path.Note}", HasPoint = path.ObstacleAt != null, Px = path.ObstacleAt != null ? path.ObstacleAt.X : s.X + s.W / 2.0, Py = path.ObstacleAt != null ? path.ObstacleAt.Y : s.Y + s.H / 2.0 });
            }

            // 9) مغایرت کششی موتورخانه با پنت‌هاوس
            if (!plan.HasPenthouse && plan.Boxes.Any(b => b.Kind == PlanBoxKind.Elevator && b.ElevatorType == "mr"))
                issues.Add(new HealthIssue { Message = "⚠ آسانسور کششی با موتورخانه (MR) دارید ولی تیک «خرپشته / موتورخانه» در مرحله ۴ خاموش است." });

            return issues;
        }

        public static List<string> PreFlightCheck(VisualPlan plan)
        {
            // Same checks, keeping only the message text.
            return PreFlightCheckDetailed(plan).Select(x => x.Message).ToList();
        }

        // ══════════ پیشنهاد خودکار چینش ستون‌ ══════════
        public static List<VisualPlanSuggestion> GenerateSuggestions(VisualPlan plan)
        {
            // Builds six fixed options, each with target spacings, a wall mode and an axis mode,
            // then sorts them by car count. OrderByDescending is stable, so equal counts keep
            // their listed order.
            return new List<VisualPlanSuggestion>
            {
                BuildOption(plan, "۱. راهروی افقی میانی (دو ردیف پارکینگ)", "ستون‌گذاری روی ۵m + راهرو ۵٫۵m برای حداکثر پارکینگ افقی", 5.0, 5.2, "east", "parkingH"),
                BuildOption(plan, "۲. راهروی عمودی میانی (شرقی/غربی)", "آزادسازی محور میانی عمودی برای پارکینگ دوطرفه", 5.2, 5.0, "north", "parkingV"),
                BuildOption(plan, "۳. دهانه بلند (حذف ستون وسط — دوبل/وافل)", "دهانه ۶٫۵ تا ۷٫۵m برای حذف یک ردیف ستون و آزادسازی جای پارک", 6.8, 5.5, "core", "longSpan"),
                BuildOption(plan, "۴. دیوار برشی کنار پله/آسانسور", "انتقال دیوار برشی کنار هسته تا جلوی پارکینگ‌ها باز شود", 5.0, 5.2, "core", "parkingH"),
                BuildOption(plan, "۵. اقتصادی (دهانه‌های کوتاه‌تر)", "دهانه‌های کوتاه‌تر (~۴٫۲m) برای کاهش ارتفاع تیر و آرماتور", 4.2, 4.4, "east", "normal"),
                BuildOption(plan, "۶. متقارن با دیوار برشی دوجهته", "سختی متقارن در هر دو امتداد X و Y برای کمترین پیچش", 4.8, 5.0, "dual", "normal")
            }.OrderByDescending(x => x.Cars).ToList();
        }

        public static void ApplySuggestion(VisualPlan plan, VisualPlanSuggestion opt)
        {
            // Replaces all columns and walls. NextColId is reset before AddColumn so new ids start
            // at 1.
            plan.Columns.Clear();
            plan.Walls.Clear();
            plan.NextColId = 1;
            foreach (var c in opt.Columns) plan.AddColumn(c.X, c.Y, c.B, c.H, c.Round);
            // Walls are copied into new VisualWall objects, so the plan does not share them with
            // the option.
            foreach (var w in opt.Walls) plan.Walls.Add(new VisualWall { X1 = w.X1, Y1 = w.Y1, X2 = w.X2, Y2 = w.Y2, T = w.T });
            // Beams are regenerated from the new columns after all of them are in place.
            VisualPlanGeometry.RebuildAutoBeams(plan);
        }

        public static void RefitColumnsToLot(VisualPlan plan)
        {
            // Applies the first option, which after sorting has the most cars. Nothing changes
            // when no options come back.
            var opts = GenerateSuggestions(plan);
            if (opts.Count > 0) ApplySuggestion(plan, opts[0]);
        }

        /// <summary>
        /// Places columns at lot vertices, then where grid axes cross lot edges, then at grid
        /// crossings inside the lot. It adds shear walls according to wallMode and scores the
        /// layout by counting parking on a clone with these columns and walls.
        /// </summary>
        private static VisualPlanSuggestion BuildOption(VisualPlan plan, string title, string sub, double targetDx, double targetDy, string wallMode, string axisMode)
        {
            var lot = plan.EffectiveLotPolygon();
            var cols = new List<VisualColumn>();

            double minX = lot.Min(p => p.X), maxX = lot.Max(p => p.X);
            double minY = lot.Min(p => p.Y), maxY = lot.Max(p => p.Y);

            // Rounds the point to two decimals, then drops it if it is within 1.1 of a column
            // already placed. It also drops points inside any core, elevator, opening or setback
            // box shrunk by 0.15. Kept columns are 0.45 square.
            Action<double, double> addCol = (cx, cy) =>
            {
                cx = Math.Round(cx, 2); cy = Math.Round(cy, 2);
                if (cols.Any(c => Math.Sqrt((c.X - cx) * (c.X - cx) + (c.Y - cy) * (c.Y - cy)) < 1.1)) return;
                if (plan.Boxes.Any(b => (b.Kind == PlanBoxKind.Core || b.Kind == PlanBoxKind.Elevator || b.Kind == PlanBoxKind.Opening || b.Kind == PlanBoxKind.Setback)
                    && cx > b.X + 0.15 && cx < b.X + b.W - 0.15 && cy > b.Y + 0.15 && cy < b.Y + b.H - 0.15)) return;
                cols.Add(new VisualColumn { X = cx, Y = cy, B = 0.45, H = 0.45 });
            };

            // cMin caps the bay size passed to MakeAxes: 7.6 for longSpan and 6.4 otherwise.
            double cMin = (axisMode == "longSpan" ? 7.6 : 6.4);
            List<double> axesX = axisMode == "parkingV" ? MakeParkingAxes(minX, maxX) : MakeAxes(minX, maxX, targetDx, cMin);
            List<double> axesY = axisMode == "parkingH" ? MakeParkingAxes(minY, maxY) : MakeAxes(minY, maxY, targetDy, cMin);

            // Interior axes are pulled onto the edges of core and elevator boxes when within 0.7.
            // The axis list built by MakeParkingAxes is left alone.
            foreach (var bx in plan.Boxes.Where(b => b.Kind == PlanBoxKind.Core || b.Kind == PlanBoxKind.Elevator))
            {
                if (axisMode != "parkingV") { SnapAxis(axesX, bx.X, 0.7); SnapAxis(axesX, bx.X + bx.W, 0.7); }
                if (axisMode != "parkingH") { SnapAxis(axesY, bx.Y, 0.7); SnapAxis(axesY, bx.Y + bx.H, 0.7); }
            }

            // Vertices go first, so under the 1.1 spacing rule the corners win over nearby axis
            // points.
            foreach (var p in lot) addCol(p.X, p.Y);

            for (int i = 0; i < lot.Count; i++)
            {
                var P1 = lot[i]; var P2 = lot[(i + 1) % lot.Count];
                double dx = P2.X - P1.X, dy = P2.Y - P1.Y;
                // Mostly horizontal edges get a column where each X axis crosses them, and mostly
                // vertical ones where each Y axis does. Crossings within 2% of either end are
                // skipped, and edges no longer than 0.2 in both directions get none.
                if (Math.Abs(dx) >= Math.Abs(dy) && Math.Abs(dx) > 0.2)
                {
                    foreach (double gx in axesX)
                    {
                        double t = (gx - P1.X) / dx;
                        if (t > 0.02 && t < 0.98) addCol(gx, P1.Y + t * dy);
                    }
                }
                else if (Math.Abs(dy) > 0.2)
                {
                    foreach (double gy in axesY)
                    {
                        double t = (gy - P1.Y) / dy;
                        if (t > 0.02 && t < 0.98) addCol(P1.X + t * dx, gy);
                    }
                }
            }

            // Inner grid crossings are added only when inside the lot, with a 0.05 tolerance.
            foreach (double gx in axesX) foreach (double gy in axesY)
                    if (plan.PointInLot(gx, gy, 0.05)) addCol(gx, gy);

            var wallsOut = new List<VisualWall>();
            // In core mode, the first core or elevator box is used. The columns within 0.6 of its
            // X are sorted by Y, and a 0.25 wall links the second of them to the third.
            if (wallMode == "core")
            {
                var core = plan.Boxes.FirstOrDefault(b => b.Kind == PlanBoxKind.Core || b.Kind == PlanBoxKind.Elevator);
                if (core != null)
                {
                    var near = cols.Where(c => Math.Abs(c.X - core.X) < 0.6).OrderBy(c => c.Y).ToList();
                    if (near.Count >= 2)
                    {
                        wallsOut.Add(new VisualWall { X1 = near[1].X, Y1 = near[1].Y, X2 = near[Math.Min(2, near.Count - 1)].X, Y2 = near[Math.Min(2, near.Count - 1)].Y, T = 0.25 });
                    }
                }
            }
            // If no core wall was made, the east, dual and core modes add a wall between the
            // second and third columns (by Y) within 1.5 of the east bound, when there are at
            // least three.
            if (wallsOut.Count == 0)
            {
                if (wallMode == "east" || wallMode == "dual" || wallMode == "core")
                {
                    var eastVert = cols.Where(c => Math.Abs(c.X - maxX) < 1.5).OrderBy(c => c.Y).ToList();
                    if (eastVert.Count >= 3) wallsOut.Add(new VisualWall { X1 = eastVert[1].X, Y1 = eastVert[1].Y, X2 = eastVert[2].X, Y2 = eastVert[2].Y, T = 0.25 });
                }
            }
            // The north and dual modes add a wall between the second and third columns (by X)
            // within 1.5 of the north bound.
            if (wallMode == "north" || wallMode == "dual")
            {
                var northHoriz = cols.Where(c => Math.Abs(c.Y - maxY) < 1.5).OrderBy(c => c.X).ToList();
                if (northHoriz.Count >= 3) wallsOut.Add(new VisualWall { X1 = northHoriz[1].X, Y1 = northHoriz[1].Y, X2 = northHoriz[2].X, Y2 = northHoriz[2].Y, T = 0.25 });
            }

            // Scoring runs on plan.Clone(). Its columns are replaced with these through AddColumn,
            // its walls with wallsOut, and beams are rebuilt before CountParking.
            var testPlan = plan.Clone(); testPlan.Columns.Clear(); testPlan.NextColId = 1;
            foreach (var c in cols) testPlan.AddColumn(c.X, c.Y, c.B, c.H, c.Round);
            testPlan.Walls = wallsOut;
            VisualPlanGeometry.RebuildAutoBeams(testPlan);
            var pinfo = CountParking(testPlan);
            // MaxSpan is the largest gap between adjacent axes in either direction.
            double maxSpan = Math.Max(MaxGap(axesX), MaxGap(axesY));
            return new VisualPlanSuggestion { Title = title, Subtitle = sub, Cars = pinfo.Cars, MaxSpan = maxSpan, Columns = cols, Walls = wallsOut };
        }

        /// <summary>
        /// For spans of 15 to 22, axes go at min, +5 and +10.5. A midpoint axis is added in the
        /// rest of the span when that rest exceeds 6.5, and the last axis sits at max. Example:
        /// span 20 gives 0, 5, 10.5, 15.25, 20. Other spans fall back to even bays with step 5.2
        /// and limit 6.4.
        /// </summary>
        private static List<double> MakeParkingAxes(double minV, double maxV)
        {
            double span = maxV - minV;
            if (span >= 15.0 && span <= 22.0)
            {
                var list = new List<double> { Math.Round(minV, 2), Math.Round(minV + 5.0, 2), Math.Round(minV + 10.5, 2) };
                if (span - 10.5 > 6.5) list.Add(Math.Round(minV + (10.5 + span) / 2.0, 2));
                list.Add(Math.Round(maxV, 2));
                return list;
            }
            return MakeAxes(minV, maxV, 5.2, 6.4);
        }

        /// <summary>
        /// Splits the span into n equal bays. n starts as the rounded span/targetStep, at least 2,
        /// and grows until each bay is at most maxLim or n reaches 12. Example: span 14 and step 5
        /// give n = 3, bays of 4.67, which is under 6.4, so they are kept.
        /// </summary>
        private static List<double> MakeAxes(double minV, double maxV, double targetStep, double maxLim = 6.5)
        {
            double sp = Math.Max(2.0, maxV - minV);
            int n = Math.Max(2, (int)Math.Round(sp / targetStep));
            while (sp / n > maxLim && n < 12) n++;
            var list = new List<double>();
            for (int i = 0; i <= n; i++) list.Add(Math.Round(minV + sp * i / n, 2));
            return list;
        }

        private static void SnapAxis(List<double> axes, double val, double tol)
        {
            // Only the first interior axis within tol moves. The two end axes never move, so the
            // grid still spans the bounds.
            for (int i = 1; i < axes.Count - 1; i++) if (Math.Abs(axes[i] - val) <= tol) { axes[i] = Math.Round(val, 2); return; }
        }

        private static double MaxGap(List<double> axes)
        {
            // Assumes ascending axes; fewer than two axes gives 0.
            double m = 0; for (int k = 1; k < axes.Count; k++) m = Math.Max(m, axes[k] - axes[k - 1]); return m;
        }

        /// <summary>
        /// Numbers manual stalls 1 onward in list order, marks them manual and validates each one.
        /// It then tries horizontal and vertical aisles at both widths and three mixed searches. A
        /// result replaces the best only with strictly more automatic stalls, so ties keep the
        /// earlier result.
        /// </summary>
        public static VisualParkingInfo CountParking(VisualPlan plan)
        {
            var manualObs = new List<ParkingStallRect>();
            int mnum = 1;
            foreach (var m in plan.ManualStalls)
            {
                m.Number = mnum++; m.IsManual = true;
                m.HasConflict = !IsStallValidMabhas4(plan, m.X, m.Y, m.W, m.H, out string conflictReason, m.AngleDeg);
                m.ConflictReason = conflictReason;
                manualObs.Add(m);
            }

            VisualParkingInfo best = new VisualParkingInfo();
            foreach (double aisle in new[] { AisleMed, AisleSmall })
            {
                var h = SearchHorizontal(plan, aisle, manualObs);
                // With the small aisle, at most the first three stalls placed are kept.
                if (aisle < AisleMed && h.AutoCars > 3) { h.Stalls = h.Stalls.Take(3).ToList(); h.AutoCars = h.Stalls.Count; }
                if (h.AutoCars > best.AutoCars) best = h;

                var v = SearchVertical(plan, aisle, manualObs);
                if (aisle < AisleMed && v.AutoCars > 3) { v.Stalls = v.Stalls.Take(3).ToList(); v.AutoCars = v.Stalls.Count; }
                if (v.AutoCars > best.AutoCars) best = v;
            }

            // The first mixed search is seeded with the best stalls so far. The other two start
            // empty, one with each preferred orientation first.
            var mixedH = SearchMixedBfs(plan, manualObs, best.Stalls, true);
            if (mixedH.AutoCars > best.AutoCars) best = mixedH;
            var mixedV = SearchMixedBfs(plan, manualObs, new List<ParkingStallRect>(), false);
            if (mixedV.AutoCars > best.AutoCars) best = mixedV;
            var mixedHF = SearchMixedBfs(plan, manualObs, new List<ParkingStallRect>(), true);
            if (mixedHF.AutoCars > best.AutoCars) best = mixedHF;

            // ManualCars counts only manual stalls without a conflict.
            best.ManualCars = manualObs.Count(m => !m.HasConflict);
            // With auto parking off, all automatic stalls are dropped. Otherwise, stalls hidden by
            // number or by Key() are filtered out and AutoCars is recounted.
            if (!plan.ShowAutoParking) { best.Stalls.Clear(); best.AutoCars = 0; }
            else if (plan.HiddenAutoStalls.Count > 0 || plan.HiddenAutoStallKeys.Count > 0)
            {
                best.Stalls = best.Stalls.Where(s => !plan.HiddenAutoStalls.Contains(s.Number) && !plan.HiddenAutoStallKeys.Contains(s.Key())).ToList();
                best.AutoCars = best.Stalls.Count;
            }
            best.Cars = best.AutoCars + best.ManualCars;
            return best;
        }

        /// <summary>
        /// Slides a horizontal aisle band up the lot in 0.5 steps. For each position, it fills
        /// stalls below and above the band and keeps the position with the most stalls.
        /// </summary>
        private static VisualParkingInfo SearchHorizontal(VisualPlan plan, double aisle, List<ParkingStallRect> manual)
        {
            var lot = plan.EffectiveLotPolygon();
            double minX = lot.Min(p => p.X), maxX = lot.Max(p => p.X);
            double minY = lot.Min(p => p.Y), maxY = lot.Max(p => p.Y);

            var best = new VisualParkingInfo { HorizontalAisle = true };
            for (double yr = minY; yr <= maxY - aisle + 0.01; yr += 0.5)
            {
                // runLen adds 0.5 for each 2.5-wide sample of the band clear of obstacles. A band
                // with less than StallW clear is skipped.
                double runLen = 0;
                for (double xt = minX; xt + StallW <= maxX + 0.01; xt += 0.5)
                    if (IsStripClear(plan, xt, yr, StallW, aisle, true)) runLen += 0.5;
                if (runLen < StallW) continue;

                // A south entrance asks for a driveway of at least 3 wide from the lot bottom up
                // to the aisle, and it must be clear. Driveways of 0.3 or less are not tested.
                var ents = EffectiveEntrances(plan);
                var southEn = ents.FirstOrDefault(e => e.Side == "south");
                bool hasDrive = southEn != null && yr > minY + 0.1;
                double driveX = southEn != null ? southEn.Pos : plan.EntranceX;
                double driveW = Math.Max(3.0, southEn != null ? southEn.Width : plan.EntranceWidth);
                double driveY = minY, driveH = Math.Max(0.0, yr - minY);
                if (hasDrive && driveH > 0.3 && !IsStripClear(plan, driveX, driveY, driveW, driveH, true)) continue;

                // Reports whether a rectangle overlaps the zone kept free in front of any
                // entrance. For south, the zone runs from the bottom up past the aisle, at least
                // 4.5 deep; for north, it runs from the aisle top. West and east zones are 4.5
                // deep. The -0.05 pad lets overlaps up to 0.05 pass.
                Func<double, double, double, double, bool> isEntBlockRect = (rx, ry, rw, rh) =>
                {
                    foreach (var en in ents)
                    {
                        double w = Math.Max(3.0, en.Width);
                        if (en.Side == "south" && RectsOverlap(rx, ry, rw, rh, en.Pos, minY, w, Math.Max(4.5, yr - minY + 0.5), -0.05)) return true;
                        if (en.Side == "north" && RectsOverlap(rx, ry, rw, rh, en.Pos, Math.Min(maxY - 4.5, yr + aisle), w, Math.Max(4.5, maxY - (yr + aisle) + 0.5), -0.05)) return true;
                        if (en.Side == "west" && RectsOverlap(rx, ry, rw, rh, minX, en.Pos, 4.5, w, -0.05)) return true;
                        if (en.Side == "east" && RectsOverlap(rx, ry, rw, rh, maxX - 4.5, en.Pos, 4.5, w, -0.05)) return true;
                    }
                    return false;
                };

                var stalls = new List<ParkingStallRect>();
                int num = 1;

                // The lower row needs a full StallL below the aisle, with 0.05 slack.
                if (yr >= minY + StallL - 0.05)
                {
                    double yBot = yr - StallL;
                    // x moves in steps of 0.25. After a placement it jumps a further 2.25, so the
                    // next try starts a stall width further on. The aisle in front must also be
                    // clear at that x.
                    for (double x = minX + 0.05; x + StallW <= maxX - 0.04; x += 0.25)
                        if (!isEntBlockRect(x, yBot, StallW, StallL) && IsStripClear(plan, x, yr, StallW, aisle, true) && StallFits(plan, x, yBot, StallW, StallL, stalls, manual))
                        { stalls.Add(new ParkingStallRect { X = x, Y = yBot, W = StallW, H = StallL, Number = num++ }); x += 2.25; }
                }
                // The upper row needs the aisle plus StallL to fit below the top bound.
                if (yr + aisle + StallL <= maxY + 0.05)
                {
                    double yTop = yr + aisle;
                    for (double x = minX + 0.05; x + StallW <= maxX - 0.04; x += 0.25)
                        if (!isEntBlockRect(x, yTop, StallW, StallL) && IsStripClear(plan, x, yr, StallW, aisle, true) && StallFits(plan, x, yTop, StallW, StallL, stalls, manual))
                        { stalls.Add(new ParkingStallRect { X = x, Y = yTop, W = StallW, H = StallL, Number = num++ }); x += 2.25; }
                }

                if (stalls.Count > best.AutoCars)
                    best = new VisualParkingInfo { AutoCars = stalls.Count, HorizontalAisle = true, AisleY0 = yr, AisleY1 = yr + aisle, HasDriveway = hasDrive, DriveX0 = driveX, DriveY0 = driveY, DriveW = driveW, DriveH = driveH, Stalls = stalls };
            }
            return best;
        }

        /// <summary>
        /// Mirrors SearchHorizontal with a vertical aisle band. Stalls lie across it, StallL wide
        /// and StallW tall, and there is no driveway or entrance-zone test.
        /// </summary>
        private static VisualParkingInfo SearchVertical(VisualPlan plan, double aisle, List<ParkingStallRect> manual)
        {
            var lot = plan.EffectiveLotPolygon();
            double minX = lot.Min(p => p.X), maxX = lot.Max(p => p.X);
            double minY = lot.Min(p => p.Y), maxY = lot.Max(p => p.Y);

            var best = new VisualParkingInfo { HorizontalAisle = false };
            for (double xr = minX; xr <= maxX - aisle + 0.01; xr += 0.5)
            {
                var ents = EffectiveEntrances(plan);
                // Skips aisle positions that do not fit at least StallW inside a north or south
                // opening. Example: Pos 4, Width 6 and aisle 5 allow xr from 1.5 to 7.5. Any east
                // or west entrance makes every position eligible.
                if (ents.Count > 0 && !ents.Any(en => (en.Side == "south" || en.Side == "north") && (xr + aisle >= en.Pos + StallW && xr <= en.Pos + en.Width - StallW) || en.Side == "east" || en.Side == "west")) continue;

                double runLen = 0;
                for (double yt = minY; yt + StallW <= maxY + 0.01; yt += 0.5)
                    if (IsStripClear(plan, xr, yt, aisle, StallW, true)) runLen += 0.5;
                if (runLen < StallW) continue;

                var stalls = new List<ParkingStallRect>(); int num = 1;
                if (xr >= minX + StallL - 0.05)
                {
                    double xL = xr - StallL;
                    for (double y = minY + 0.05; y + StallW <= maxY - 0.04; y += 0.25)
                        if (IsStripClear(plan, xr, y, aisle, StallW, true) && StallFits(plan, xL, y, StallL, StallW, stalls, manual))
                        { stalls.Add(new ParkingStallRect { X = xL, Y = y, W = StallL, H = StallW, Number = num++ }); y += 2.25; }
                }
                if (xr + aisle + StallL <= maxX + 0.05)
                {
                    double xR = xr + aisle;
                    for (double y = minY + 0.05; y + StallW <= maxY - 0.04; y += 0.25)
                        if (IsStripClear(plan, xr, y, aisle, StallW, true) && StallFits(plan, xR, y, StallL, StallW, stalls, manual))
                        { stalls.Add(new ParkingStallRect { X = xR, Y = y, W = StallL, H = StallW, Number = num++ }); y += 2.25; }
                }
                if (stalls.Count > best.AutoCars)
                    best = new VisualParkingInfo { AutoCars = stalls.Count, HorizontalAisle = false, AisleY0 = xr, AisleY1 = xr + aisle, Stalls = stalls };
            }
            return best;
        }

        /// <summary>
        /// Greedily places up to 16 stalls of either orientation in score order. A stall is kept
        /// only if every placed stall still reaches an entrance through the grid.
        /// </summary>
        private static VisualParkingInfo SearchMixedBfs(VisualPlan plan, List<ParkingStallRect> manual, List<ParkingStallRect> seed, bool preferVert)
        {
            var lot = plan.EffectiveLotPolygon();
            double minX = lot.Min(p => p.X), maxX = lot.Max(p => p.X), minY = lot.Min(p => p.Y), maxY = lot.Max(p => p.Y);
            var ents = EffectiveEntrances(plan);
            if (ents.Count == 0) ents.Add(new ParkingEntrance { Side = "south", Pos = plan.Width / 2.0 - 1.75, Width = 3.5 });

            int nx = Math.Max(4, (int)Math.Ceiling(plan.Width / 0.5) + 1); int ny = Math.Max(4, (int)Math.Ceiling(plan.Length / 0.5) + 1);
            // Grids over 10000 cells return an empty result.
            if (nx * ny > 10000) return new VisualParkingInfo();

            // baseClear marks cells inside the lot (tolerance 0.15) whose 2.1 square is clear of
            // columns, walls and boxes.
            var baseClear = new bool[nx, ny];
            for (int ci = 0; ci < nx; ci++)
                for (int cj = 0; cj < ny; cj++)
                {
                    double wx = ci * 0.5, wy = cj * 0.5;
                    if (plan.PointInLot(wx, wy, 0.15) && IsStripClear(plan, wx - 1.05, wy - 1.05, 2.1, 2.1, true)) baseClear[ci, cj] = true;
                }

            var current = new List<ParkingStallRect>();
            // Seed stalls are copied and renumbered from 1.
            foreach (var initr in seed) current.Add(new ParkingStallRect { X = initr.X, Y = initr.Y, W = initr.W, H = initr.H, Number = current.Count + 1 });

            // Closes every cell within 1.15 of a placed or manual stall, then floods outward from
            // the 3×3 cells around each entrance center. The entrance cells need only be free of
            // stalls; later cells must also be in baseClear.
            Func<List<ParkingStallRect>, bool> isConnected = (list) =>
            {
                var cBlk = new bool[nx, ny];
                foreach (var s in list.Concat(manual))
                {
                    int bxIdx = Math.Max(0, (int)Math.Floor((s.X - 1.15) / 0.5)); int bxEnd = Math.Min(nx - 1, (int)Math.Ceiling((s.X + s.W + 1.15) / 0.5));
                    int byIdx = Math.Max(0, (int)Math.Floor((s.Y - 1.15) / 0.5)); int byEnd = Math.Min(ny - 1, (int)Math.Ceiling((s.Y + s.H + 1.15) / 0.5));
                    for (int i = bxIdx; i <= bxEnd; i++) for (int j = byIdx; j <= byEnd; j++) cBlk[i, j] = true;
                }

                var vis = new bool[nx, ny]; var enQ = new Queue<int>();
                foreach (var en in ents)
                {
                    var c = GetEntranceCenter(plan, en);
                    int egIdx = Math.Max(0, Math.Min(nx - 1, (int)Math.Round(c.X / 0.5))); int egyIdx = Math.Max(0, Math.Min(ny - 1, (int)Math.Round(c.Y / 0.5)));
                    for (int eo = -1; eo <= 1; eo++) for (int et = -1; et <= 1; et++)
                        {
                            int ax = egIdx + eo, ay = egyIdx + et;
                            if (ax >= 0 && ax < nx && ay >= 0 && ay < ny && !vis[ax, ay] && !cBlk[ax, ay]) { vis[ax, ay] = true; enQ.Enqueue(ax * ny + ay); }
                        }
                }

                int[] dx4 = { 1, -1, 0, 0 }; int[] dy4 = { 0, 0, 1, -1 };
                while (enQ.Count > 0)
                {
                    int cur = enQ.Dequeue(); int cx = cur / ny; int cy = cur % ny;
                    for (int d = 0; d < 4; d++)
                    {
                        int nxx = cx + dx4[d]; int nyy = cy + dy4[d];
                        if (nxx >= 0 && nxx < nx && nyy >= 0 && nyy < ny && !vis[nxx, nyy] && baseClear[nxx, nyy] && !cBlk[nxx, nyy])
                        { vis[nxx, nyy] = true; enQ.Enqueue(nxx * ny + nyy); }
                    }
                }

                // Every stall needs a reached cell about 1.35 beyond one of its short ends, on its
                // center line. Tall stalls probe above and below, wide stalls left and right. A
                // probe outside the grid counts as unreached.
                foreach (var s in list)
                {
                    bool isV = s.H >= s.W; bool mb = false;
                    if (isV)
                    {
                        double mx = s.X + s.W / 2.0; int mi = Math.Max(0, Math.Min(nx - 1, (int)Math.Round(mx / 0.5)));
                        int ti = (int)Math.Floor((s.Y - 1.35) / 0.5); int bi = (int)Math.Ceiling((s.Y + s.H + 1.35) / 0.5);
                        if (ti >= 0 && ti < ny && vis[mi, ti]) mb = true;
                        if (bi >= 0 && bi < ny && vis[mi, bi]) mb = true;
                    }
                    else
                    {
                        double my = s.Y + s.H / 2.0; int mj = Math.Max(0, Math.Min(ny - 1, (int)Math.Round(my / 0.5)));
                        int le = (int)Math.Floor((s.X - 1.35) / 0.5); int ri = (int)Math.Ceiling((s.X + s.W + 1.35) / 0.5);
                        if (le >= 0 && le < nx && vis[le, mj]) mb = true;
                        if (ri >= 0 && ri < nx && vis[ri, mj]) mb = true;
                    }
                    if (!mb) return false;
                }
                return true;
            };

            // Pass 0 collects the preferred orientation and pass 1 the other, on a 0.5 lattice,
            // keeping only positions that pass IsStallValidMabhas4.
            var candidates = new List<Tuple<double, double, double, double, double>>();
            for (int pass = 0; pass < 2; pass++)
            {
                bool prefVert = (pass == 0) ? preferVert : !preferVert;
                double swNorm = prefVert ? StallW : StallL;
                double shNorm = prefVert ? StallL : StallW;

                for (double y = minY + 0.05; y + shNorm <= maxY - 0.04; y += 0.5)
                {
                    for (double x = minX + 0.05; x + swNorm <= maxX - 0.04; x += 0.5)
                    {
                        string sc;
                        if (!IsStallValidMabhas4(plan, x, y, swNorm, shNorm, out sc, 0.0)) continue;
                        // dist is the gap to the nearest side of the lot's bounding box.
                        double dist = Math.Min(Math.Min(x - minX, maxX - (x + swNorm)), Math.Min(y - minY, maxY - (y + shNorm)));
                        double dEn = ents.Min(en => { var c2 = GetEntranceCenter(plan, en); return Math.Sqrt((x + swNorm / 2.0 - c2.X) * (x + swNorm / 2.0 - c2.X) + (y + shNorm / 2.0 - c2.Y) * (y + shNorm / 2.0 - c2.Y)); });
                        // Candidates whose center is within 3.2 of any entrance center are
                        // dropped.
                        if (dEn < 3.2) continue;
                        // Lower scores are placed first, favouring stalls near the bounds, the
                        // preferred orientation and far from entrances. Example: 0.05 from an
                        // edge, pass 0 and 10 from an entrance gives 0.1 − 0.5 = −0.4.
                        double score = dist * 2.0 + pass * 0.4 - dEn * 0.05;
                        candidates.Add(Tuple.Create(score, x, y, swNorm, shNorm));
                    }
                }
            }
            candidates.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            foreach (var te in candidates)
            {
                if (current.Count >= 16) break;
                double tx = te.Item2, ty = te.Item3, tw = te.Item4, th = te.Item5;
                if (!StallFits(plan, tx, ty, tw, th, current, manual)) continue;
                var r = new ParkingStallRect { X = tx, Y = ty, W = tw, H = th, Number = current.Count + 1 };
                current.Add(r);
                // The whole list is rechecked, because a new stall can cut off an earlier one. A
                // failing stall is removed again.
                if (!isConnected(current)) current.RemoveAt(current.Count - 1);
            }
            return new VisualParkingInfo { AutoCars = current.Count, HorizontalAisle = true, Stalls = current };
        }

        /// <summary>
        /// Rejects overlap with placed or manual stalls deeper than 0.02, so stalls sharing an edge
        /// still fit. It then runs the full validity rules with no angle.
        /// </summary>
        private static bool StallFits(VisualPlan plan, double x, double y, double w, double h, List<ParkingStallRect> existing, List<ParkingStallRect> manual)
        {
            string reason;
            foreach (var e in existing) if (RectsOverlap(x, y, w, h, e.X, e.Y, e.W, e.H, -0.02)) return false;
            foreach (var m in manual) if (RectsOverlap(x, y, w, h, m.X, m.Y, m.W, m.H, -0.02)) return false;
            return IsStallValidMabhas4(plan, x, y, w, h, out reason, 0.0);
        }

        /// <summary>
        /// Checks, in order: all corners inside the lot, side gaps to neighbour sides for stalls
        /// with no angle, boxes and ramps, walls, then columns. It returns at the first failure
        /// with reason set; on success reason is empty.
        /// </summary>
        public static bool IsStallValidMabhas4(VisualPlan plan, double x, double y, double w, double h, out string reason, double angleDeg = 0.0)
        {
            reason = "";
            var corners = GetStallCorners(new ParkingStallRect { X = x, Y = y, W = w, H = h, AngleDeg = angleDeg });
            foreach (var p in corners) if (!plan.PointInLot(p.X, p.Y, 0.04)) { reason = "بیرون از مرز زمین"; return false; }

            // hasAngle is true unless the angle is within 1 degree of a multiple of 90.
            bool hasAngle = Math.Abs(angleDeg % 90.0) > 1.0;
            bool isCarVert;
            // Near 90 or 270 degrees (within 10), the car's length runs along the stored width;
            // otherwise it runs along the stored height. isCarVert is true when that length ends
            // up along plan y.
            if (Math.Abs((angleDeg % 180.0 + 180.0) % 180.0 - 90.0) < 10.0) isCarVert = w >= h;
            else isCarVert = h >= w;

            double scx = x + w / 2.0, scy = y + h / 2.0, hw = w / 2.0, hh = h / 2.0;
            double ang = -angleDeg * Math.PI / 180.0, cs = Math.Cos(ang), sn = Math.Sin(ang);
            Func<double, double, PlanPt> toLocal = (px, py) => new PlanPt((px - scx) * cs - (py - scy) * sn, (px - scx) * sn + (py - scy) * cs);
            // These bounds come from the rotated corners, so they are plan coordinates.
            double minLX = corners.Min(p => p.X), maxLX = corners.Max(p => p.X), minLY = corners.Min(p => p.Y), maxLY = corners.Max(p => p.Y);

            // Only stalls with no angle get this check. A vertical car closer than 0.23 to x = 0
            // on a neighbour west side, or past Width − 0.23 on a neighbour east side, fails;
            // horizontal cars are checked the same way against south and north.
            if (!hasAngle)
            {
                if (isCarVert)
                {
                    if ((minLX < 0.23 && plan.GetSideKindAt("west", scy) == SideKind.Neighbor) ||
                        (maxLX > plan.Width - 0.25 + 0.02 && plan.GetSideKindAt("east", scy) == SideKind.Neighbor))
                    { reason = "فاصله جانبی کمتر از ۲۵ سانت تا دیوار همسایه (مبحث ۴ بند ۴-۵-۱۰-۲)"; return false; }
                }
                else
                {
                    if ((minLY < 0.23 && plan.GetSideKindAt("south", scx) == SideKind.Neighbor) ||
                        (maxLY > plan.Length - 0.25 + 0.02 && plan.GetSideKindAt("north", scx) == SideKind.Neighbor))
                    { reason = "فاصله جانبی کمتر از ۲۵ سانت تا دیوار همسایه (مبحث ۴ بند ۴-۵-۱۰-۲)"; return false; }
                }
            }

            foreach (var b in plan.Boxes)
            {
                if (b.Kind == PlanBoxKind.Balcony) continue;
                // Balconies are ignored. Curved or rotated ramps use their polygon: a failure is a
                // stall center within 0.15 of it or any corner within 0.10.
                if (b.Kind == PlanBoxKind.Ramp && (b.RampIsCurved || Math.Abs(b.RotationDeg) > 0.5))
                {
                    BuildCurvedRampGeometry(b, out var rPoly, out var _);
                    if (PointInPoly(scx, scy, rPoly, 0.15) || corners.Any(p => PointInPoly(p.X, p.Y, rPoly, 0.10)))
                    { reason = "تداخل با " + b.Label; return false; }
                    continue;
                }
                // A box's corners are mapped into the stall's local frame and bounded there. The
                // stall is grown by 0.25 across its width and by 0.02 at its ends before the
                // overlap test.
                double bL = b.X, bB = b.Y, bR = b.X + b.W, bT = b.Y + b.H;
                var bCorners = new[] { toLocal(bL, bB), toLocal(bR, bB), toLocal(bR, bT), toLocal(bL, bT) };
                double lminX = bCorners.Min(p => p.X), lmaxX = bCorners.Max(p => p.X), lminY = bCorners.Min(p => p.Y), lmaxY = bCorners.Max(p => p.Y);
                double pby = (h >= w) ? 0.25 : 0.02, pbx = (h >= w) ? 0.02 : 0.25;
                if (RectsOverlap(-hw - pby, -hh - pbx, w + 2.0 * pby, h + 2.0 * pbx, lminX, lminY, lmaxX - lminX, lmaxY - lminY, -0.02))
                { reason = "تداخل یا فاصله ناکافی با " + b.Label; return false; }
            }

            foreach (var wl in plan.Walls)
            {
                // A wall is treated as the axis-aligned box around its endpoints, grown by half
                // its thickness plus 0.07, and mapped into the stall frame like a box.
                double wL = Math.Min(wl.X1, wl.X2) - wl.T / 2.0 - 0.07, wB = Math.Min(wl.Y1, wl.Y2) - wl.T / 2.0 - 0.07;
                double wR = Math.Max(wl.X1, wl.X2) + wl.T / 2.0 + 0.07, wT = Math.Max(wl.Y1, wl.Y2) + wl.T / 2.0 + 0.07;
                var wCorners = new[] { toLocal(wL, wB), toLocal(wR, wB), toLocal(wR, wT), toLocal(wL, wT) };
                double lminX = wCorners.Min(p => p.X), lmaxX = wCorners.Max(p => p.X), lminY = wCorners.Min(p => p.Y), lmaxY = wCorners.Max(p => p.Y);
                double pwy = (h >= w) ? 0.25 : 0.02, pwx = (h >= w) ? 0.02 : 0.25;
                if (RectsOverlap(-hw - pwy, -hh - pwx, w + 2.0 * pwy, h + 2.0 * pwx, lminX, lminY, lmaxX - lminX, lmaxY - lminY, -0.02))
                { reason = "تداخل یا فاصله کمتر از ۲۵ سانت با دیوار برشی"; return false; }
            }

            foreach (var c in plan.Columns)
            {
                // A column footprint grown by 0.07 on each side first has to touch the stall at
                // all.
                double cp = (c.B / 2.0) + 0.07, ch = (c.H / 2.0) + 0.07;
                var cl = toLocal(c.X, c.Y); double x1c = cl.X - cp, y1c = cl.Y - ch, w2c = 2.0 * cp, h2c = 2.0 * ch;
                if (RectsOverlap(-hw, -hh, w, h, x1c, y1c, w2c, h2c, -0.01))
                {
                    bool horizontalOverlap, verticalOverlap;
                    // A touching column fails the stall only if it reaches the stall narrowed by
                    // 0.25 on each long side, or the middle 60% of its length. For a 2.5 by 5
                    // stall, corner strips 0.25 wide and 1.0 long therefore tolerate a column.
                    if (h >= w)
                    {
                        horizontalOverlap = RectsOverlap(-hw + 0.25, -hh, Math.Max(0.1, w - 0.5), h, x1c, y1c, w2c, h2c, -0.01);
                        verticalOverlap = RectsOverlap(-hw, -hh + 0.2 * h, w, 0.6 * h, x1c, y1c, w2c, h2c, -0.01);
                        if (horizontalOverlap || verticalOverlap) { reason = "تداخل با ستون (مبحث ۴ بند ۴-۵-۱۰-۲)"; return false; }
                    }
                    else
                    {
                        horizontalOverlap = RectsOverlap(-hw, -hh + 0.25, w, Math.Max(0.1, h - 0.5), x1c, y1c, w2c, h2c, -0.01);
                        verticalOverlap = RectsOverlap(-hw + 0.2 * w, -hh, 0.6 * w, h, x1c, y1c, w2c, h2c, -0.01);
                        if (horizontalOverlap || verticalOverlap) { reason = "تداخل با ستون (مبحث ۴ بند ۴-۵-۱۰-۲)"; return false; }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Tests an axis-aligned rectangle against column footprints grown by 0.07, wall bounding
        /// boxes grown by half thickness plus 0.07, and all boxes except balconies. Any hit returns
        /// false.
        /// </summary>
        public static bool IsStripClear(VisualPlan plan, double x, double y, double w, double h, bool isAisle)
        {
            foreach (var c in plan.Columns)
            {
                double cp = (c.B / 2.0) + 0.07, ch = (c.H / 2.0) + 0.07;
                if (RectsOverlap(x, y, w, h, c.X - cp, c.Y - ch, 2.0 * cp, 2.0 * ch, -0.02)) return false;
            }
            foreach (var wl in plan.Walls)
            {
                double wx = Math.Min(wl.X1, wl.X2) - wl.T / 2.0 - 0.07, wy = Math.Min(wl.Y1, wl.Y2) - wl.T / 2.0 - 0.07;
                double ww = Math.Abs(wl.X2 - wl.X1) + wl.T + 0.14, wh = Math.Abs(wl.Y2 - wl.Y1) + wl.T + 0.14;
                if (RectsOverlap(x, y, w, h, wx, wy, ww, wh, -0.02)) return false;
            }
            foreach (var b in plan.Boxes)
            {
                if (b.Kind == PlanBoxKind.Balcony) continue;
                // Curved or rotated ramps block only when the rectangle's center lies within 0.15
                // of their polygon; other boxes use plain rectangle overlap.
                if (b.Kind == PlanBoxKind.Ramp && (b.RampIsCurved || Math.Abs(b.RotationDeg) > 0.5))
                {
                    BuildCurvedRampGeometry(b, out var rPoly, out var _);
                    if (PointInPoly(x + w / 2.0, y + h / 2.0, rPoly, 0.15)) return false;
                    continue;
                }
                if (RectsOverlap(x, y, w, h, b.X, b.Y, b.W, b.H, -0.02)) return false;
            }
            return true;
        }

        /// <summary>
        /// This is an open-interval overlap test with pad added to both far edges. A negative pad
        /// needs an overlap deeper than the pad, so with −0.02, [0, 2.5] and [2.49, 5] do not
        /// overlap. A positive pad would also count near misses.
        /// </summary>
        private static bool RectsOverlap(double x1, double y1, double w1, double h1, double x2, double y2, double w2, double h2, double pad)
        {
            return x1 < x2 + w2 + pad && x1 + w1 + pad > x2 && y1 < y2 + h2 + pad && y1 + h1 + pad > y2;
        }
    }
}
