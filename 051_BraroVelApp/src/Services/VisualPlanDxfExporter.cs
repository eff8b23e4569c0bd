/*
 * Builds a layered DXF drawing of a VisualPlan in one StringBuilder and writes it to disk as UTF-8
 * without a byte-order mark. BeginDxf must run first: it writes a metadata comment, the header,
 * the layer table and opens the ENTITIES section, which EndDxf later closes. Between them, Export
 * places one sheet per story or run of like stories side by side along x, each shifted by a fixed
 * step. Each sheet is drawn by WriteSheet or WritePenthouseSheet through the low-level Write*
 * helpers. ResolveBeamLayer, ClassifyBeam, OnShearWall and ClusterCoords are public helpers for
 * beam layers, wall tests and grid coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BraroVel.App.Services
{
    public static class VisualPlanDxfExporter
    {
        /// <summary>
        /// Sheet order is the typical stories from 1 up, then roof, then penthouse if any, then
        /// basement if any. Only the first sheet carries the grid.
        /// </summary>
        public static void Export(VisualPlan plan, string dxfPath)
        {
            var sb = new StringBuilder();
            BeginDxf(sb, plan);

            double offset = 0;
            // Horizontal spacing between sheet origins, at least 25 units. Example: Width 10 gives
            // max(25, 22) = 25; Width 20 gives 32.
            double step = Math.Max(25.0, plan.Width + 12.0);
            bool originWritten = false;

            // Highest typical story; the top story is drawn as the roof sheet. StoryCount 5 gives
            // 4, and StoryCount 1 or 0 still gives 1.
            int typMax = Math.Max(1, plan.StoryCount - 1);
            // طبقات استثنایی: فقط طبقات تیپ — بام جداگانه نوشته می‌شود
            List<int> specials = plan.SpecialStories
                .Where(n => n >= 1 && n <= typMax)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // اگر همکف اختصاصی باشد، طبقهٔ اول (با ارتفاع همکف) یک شیت مستقل می‌گیرد.
            bool hasGroundScoped = plan.BalconyFromStory > 1 && plan.Boxes.Any(b => b.Kind == PlanBoxKind.Balcony)
                                || plan.Boxes.Any(b => b.StoryScope == "ground")
                                || System.Math.Abs(plan.GroundHeight - plan.StoryHeight) > 0.05;
            // Story 1 goes first so the sorted order still holds.
            if (hasGroundScoped && !specials.Contains(1)) specials.Insert(0, 1);

            // No special stories: all typical stories share one sheet. The label formats height
            // with "0.##", so 3.0 prints as "3" and 3.25 as "3.25".
            if (specials.Count == 0)
            {
                string sl = typMax > 1 ? $"STORY 1-{typMax} H={plan.StoryHeight.ToString("0.##", CultureInfo.InvariantCulture)}"
                                       : $"STORY 1 H={plan.StoryHeight.ToString("0.##", CultureInfo.InvariantCulture)}";
                WriteSheet(sb, plan, offset, sl, "all", 1, false, false, !originWritten);
                originWritten = true; offset += step;
            }
            else
            {
                // Example with typMax 5, specials [1] and balconies from story 3: i=1 writes
                // "STORY 1"; i=2 stops at j=2 because 3 starts the balconies; i=3 runs j up to 5,
                // giving "STORY 3-5".
                for (int i = 1; i <= typMax; i++)
                {
                    // A special story gets its own sheet. Story 1 uses the ground height and scope
                    // "ground", so boxes scoped to the ground floor appear only there.
                    if (specials.Contains(i))
                    {
                        // طبقهٔ خاص: شیت مستقل
                        double h = (i == 1) ? plan.GroundHeight : plan.StoryHeight;
                        string scope = (i == 1) ? "ground" : i.ToString(CultureInfo.InvariantCulture);
                        WriteSheet(sb, plan, offset, $"STORY {i} H={h.ToString("0.##", CultureInfo.InvariantCulture)}", scope, i, false, false, !originWritten);
                        originWritten = true; offset += step;
                        continue;
                    }

                    // ادغام طبقات متوالی غیرخاص در یک شیت همشکل "X-Y"
                    int j = i;
                    while (j + 1 <= typMax && !specials.Contains(j + 1) && !(j + 1 == plan.BalconyFromStory && plan.Boxes.Any(b => b.Kind == PlanBoxKind.Balcony))) j++;
                    string storyLabel = j > i ? $"STORY {i}-{j} H={plan.StoryHeight.ToString("0.##", CultureInfo.InvariantCulture)}"
                                               : $"STORY {i} H={plan.StoryHeight.ToString("0.##", CultureInfo.InvariantCulture)}";
                    // A merged sheet is filtered with its first story number, and runs are split
                    // at the first balcony story, so every story in a run has the same balconies.
                    WriteSheet(sb, plan, offset, storyLabel, "all", i, false, false, !originWritten);
                    originWritten = true; offset += step;
                    // After the outer i++, the next pass starts at j+1, which is a special story,
                    // the first balcony story, or past typMax.
                    i = j; // ادامه از طبقهٔ بعدی (خاص)، حلقهٔ بیرونی i++ آن را می‌پوشاند
                }
            }

            // The roof sheet is filtered as story StoryCount with scope "roof". It gets no grid,
            // and voided bays become solid slab there.
            WriteSheet(sb, plan, offset, $"ROOF H={plan.StoryHeight.ToString("0.##", CultureInfo.InvariantCulture)}", "roof", plan.StoryCount, true, false, false);
            offset += step;

            if (plan.HasPenthouse)
            {
                // The offset advances even if WritePenthouseSheet draws nothing.
                WritePenthouseSheet(sb, plan, offset);
                offset += step;
            }

            if (plan.HasBasement)
            {
                string baseLabel = $"BASEMENT 1 H={plan.BasementHeight.ToString("0.##", CultureInfo.InvariantCulture)}";
                // Story number 0 and isBasement true: balconies are dropped, ramps are drawn, and
                // the perimeter wall is added.
                WriteSheet(sb, plan, offset, baseLabel, "basement", 0, false, true, false);
            }

            EndDxf(sb);

            // Missing folders in the target path are created before writing. A bare file name has
            // an empty directory and skips this step.
            string dir = Path.GetDirectoryName(dxfPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(dxfPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Decides whether a box is drawn on a sheet. Balconies scoped "all" apply from balconyFrom
        /// upward, so a merged sheet filtered with its first story sees them. Ramps always apply in
        /// the basement. Other boxes scoped "all" appear on every sheet. Any other scope must match
        /// the sheet's scope string exactly.
        /// </summary>
        private static bool BoxApplies(VisualBox b, string scope, int storyNum, bool isBasement, int balconyFrom)
        {
            if (b.Kind == PlanBoxKind.Balcony)
            {
                if (isBasement) return false;
                // «از طبقات فوقانی»: all = از BalconyFrom به بعد، non-all = فقط همان طبقه
                if (b.StoryScope == "all") return storyNum >= balconyFrom;
                return b.StoryScope == scope;
            }
            // رمپ در زیرزمین همیشه، در سایر طبقات با StoryScope تفکیک می‌شود
            if (b.Kind == PlanBoxKind.Ramp) return isBasement || b.StoryScope == scope;
            if (b.StoryScope == "all") return true;
            return b.StoryScope == scope;
        }

        /// <summary>
        /// Draws one plan sheet with every x shifted by ox, in this order: origin, label, grid,
        /// columns, walls, beams, unsupported slab edges, slab bays, balconies, boxes and basement
        /// perimeter. Later geometry is drawn over earlier geometry.
        /// </summary>
        private static void WriteSheet(StringBuilder sb, VisualPlan plan, double ox, string storyLabel, string scope, int storyNum, bool isRoof, bool isBasement, bool includeGrids)
        {
            WriteOrigin(sb, ox, 0);
            WriteText(sb, "S-STORY", ox, -2.0, 0.6, storyLabel);

            // The plan edges 0 and Width (and 0 and Length) are added so the outer frame always
            // gets grid lines. Columns within 0.25 of each other share one grid line.
            var xCoords = ClusterCoords(plan.Columns.Select(c => c.X).Concat(new[] { 0, plan.Width }), 0.25);
            var yCoords = ClusterCoords(plan.Columns.Select(c => c.Y).Concat(new[] { 0, plan.Length }), 0.25);

            if (includeGrids)
            {
                for (int i = 0; i < xCoords.Count; i++)
                {
                    double x = xCoords[i];
                    WriteLine(sb, "S-GRID", ox + x, -1.0, ox + x, plan.Length + 1.0);
                    // Grid lines are lettered along x and numbered along y, starting at A and 1.
                    string label = ((char)('A' + (i % 26))).ToString();
                    WriteText(sb, "S-GRID", ox + x - 0.15, plan.Length + 1.4, 0.45, label);
                }
                for (int i = 0; i < yCoords.Count; i++)
                {
                    double y = yCoords[i];
                    WriteLine(sb, "S-GRID", ox - 1.0, y, ox + plan.Width + 1.0, y);
                    WriteText(sb, "S-GRID", ox - 1.6, y - 0.15, 0.45, (i + 1).ToString(CultureInfo.InvariantCulture));
                }
            }

            foreach (var c in plan.Columns)
            {
                // Round columns use B as the diameter. Rectangular columns are centred on (X, Y)
                // with size B by H.
                if (c.Round)
                    WriteCircle(sb, "S-COLUMN", ox + c.X, c.Y, c.B / 2.0);
                else
                    WriteRect(sb, "S-COLUMN", ox + c.X - c.B / 2.0, c.Y - c.H / 2.0, c.B, c.H);
            }

            foreach (var w in plan.Walls)
            {
                double dx = w.X2 - w.X1;
                double dy = w.Y2 - w.Y1;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Walls shorter than 0.2 are skipped, which also avoids dividing by a zero length.
                if (len < 0.2) continue;
                // (nx, ny) is the unit normal scaled to half the thickness. Example: wall
                // (0,0)-(4,0), T 0.3 gives nx 0, ny 0.15, so the outline spans y -0.15 to 0.15.
                double nx = -dy / len * (w.T / 2.0);
                double ny = dx / len * (w.T / 2.0);
                WritePoly(sb, "S-SHEARWALL",
                    new[]
                    {
                        new[] { ox + w.X1 + nx, w.Y1 + ny },
                        new[] { ox + w.X2 + nx, w.Y2 + ny },
                        new[] { ox + w.X2 - nx, w.Y2 - ny },
                        new[] { ox + w.X1 - nx, w.Y1 - ny }
                    }, true);
                // The wall axis is also drawn on the S-BEAM-NONE layer.
                WriteLine(sb, "S-BEAM-NONE", ox + w.X1, w.Y1, ox + w.X2, w.Y2);
            }

            // Only boxes that apply to this sheet take part. Setbacks shape the slabs, and stair
            // and elevator boxes act as cores for beam generation.
            var boxes = plan.Boxes.Where(b => BoxApplies(b, scope, storyNum, isBasement, plan.BalconyFromStory)).ToList();
            var setbacks = boxes.Where(b => b.Kind == PlanBoxKind.Setback).ToList();
            var cores = boxes.Where(b => b.Kind == PlanBoxKind.Residential || b.Kind == PlanBoxKind.Elevator).ToList();
            var beams = VisualPlanGeometry.BuildBeams(plan, cores);
            foreach (var bm in beams)
            {
                // A beam with a null layer is not drawn.
                if (bm.Layer != null)
                {
                    // Bulges above 0.02 are drawn as a chain of straight segments through the
                    // generated curve points. Smaller bulges are drawn as one straight line.
                    if (Math.Abs(bm.ArcBulge) > 0.02)
                    {
                        var curvePts = VisualPlanGeometry.BuildBeamCurvePoints(bm.X1, bm.Y1, bm.X2, bm.Y2, bm.ArcBulge, 10);
                        for (int ci = 0; ci < curvePts.Count - 1; ci++)
                            WriteLine(sb, bm.Layer, ox + curvePts[ci].X, curvePts[ci].Y, ox + curvePts[ci + 1].X, curvePts[ci + 1].Y);
                    }
                    else
                    {
                        WriteLine(sb, bm.Layer, ox + bm.X1, bm.Y1, ox + bm.X2, bm.Y2);
                    }
                }
            }

            var slabs = VisualPlanGeometry.BuildSlabs(plan, setbacks);
            foreach (var sl in slabs)
            {
                // Each slab edge is tested at its midpoint. If no beam, beam curve point or wall
                // lies within 0.35, the edge is drawn as S-BEAM-NONE to mark it as unsupported.
                for (int k = 0; k < sl.Poly.Count; k++)
                {
                    var a = sl.Poly[k];
                    var b = sl.Poly[(k + 1) % sl.Poly.Count];
                    double mx = (a.X + b.X) / 2.0;
                    double my = (a.Y + b.Y) / 2.0;
                    bool covered = beams.Any(bm => VisualPlan.DistToSeg(mx, my, bm.X1, bm.Y1, bm.X2, bm.Y2) < 0.35
                        || (Math.Abs(bm.ArcBulge) > 0.02 &&
                            VisualPlanGeometry.BuildBeamCurvePoints(bm.X1, bm.Y1, bm.X2, bm.Y2, bm.ArcBulge, 8)
                                .Any(cp => Math.Sqrt((cp.X - mx) * (cp.X - mx) + (cp.Y - my) * (cp.Y - my)) < 0.35)));
                    bool onWall = plan.Walls.Any(w => VisualPlan.DistToSeg(mx, my, w.X1, w.Y1, w.X2, w.Y2) < 0.35);
                    if (!covered && !onWall) WriteLine(sb, "S-BEAM-NONE", ox + a.X, a.Y, ox + b.X, b.Y);
                }
            }

            var slabVoids = boxes.Where(b => b.Kind == PlanBoxKind.Residential || b.Kind == PlanBoxKind.Elevator || b.Kind == PlanBoxKind.Opening).ToList();
            foreach (var sl in slabs)
            {
                // A bay is voided when its centre lies inside a stair, elevator or opening box.
                // Boxes with a custom polygon use a point-in-polygon test; others use their
                // axis-aligned rectangle, edges included.
                bool inVoid = slabVoids.Any(v => (v.CustomPoly != null && v.CustomPoly.Count >= 3
                    ? VisualPlanAutoLayout.PointInPoly(sl.Cx, sl.Cy, v.CustomPoly, 0.02)
                    : sl.Cx >= v.X && sl.Cx <= v.X + v.W && sl.Cy >= v.Y && sl.Cy <= v.Y + v.H));

            if (!inVoid || isRoof)
            {
                // The bay's slab system maps to a layer name. Any system not listed, including
                // "joist", falls through to S-SLAB-TIRCHE.
                string bayLayer = (inVoid && isRoof) ? "solid" : VisualPlanGeometry.ResolveBaySlabSystem(plan, sl, isBasement);
                string layerName = bayLayer == "joistDouble" ? "S-SLAB-TIRCHE-DOBL"
                    : bayLayer == "waffle1Way" ? "S-SLAB-WAFFLE-1WAY"
                    : bayLayer == "waffle" ? "S-SLAB-WAFFLE"
                    : bayLayer == "solid" ? "S-SLAB-DAL"
                    : "S-SLAB-TIRCHE";
                double[][] bayPolyDxf = sl.Poly.Select(p => new[] { ox + p.X, p.Y }).ToArray();
                WritePoly(sb, layerName, bayPolyDxf, true);
                if (bayLayer == "joist" || bayLayer == "joistDouble" || bayLayer == "waffle1Way")
                {
                    bool horiz = sl.DefaultHoriz;
                    // A per-bay override, looked up by the bay centre key, replaces the default
                    // joist direction.
                    if (plan.JoistHorizOverrides.TryGetValue(VisualPlan.BayKey(sl.Cx, sl.Cy), out bool hOv)) horiz = hOv;
                    // Direction mark half-length is 0.35 × MinSpan, kept within 0.4 to 1.2.
                    // Example: MinSpan 2 gives 0.7; MinSpan 5 gives 1.2; MinSpan 1 gives 0.4.
                    double dirLen = Math.Max(0.4, Math.Min(1.2, sl.MinSpan * 0.35));
                    if (horiz)
                        WriteLine(sb, "S-JOIST-DIR", ox + sl.Cx - dirLen, sl.Cy, ox + sl.Cx + dirLen, sl.Cy);
                    else
                        WriteLine(sb, "S-JOIST-DIR", ox + sl.Cx, sl.Cy - dirLen, ox + sl.Cx, sl.Cy + dirLen);
                }
                // Every basement bay also outlines a parking zone on top of its slab.
                if (isBasement)
                {
                    WritePoly(sb, "S-ZONE-PARKING", bayPolyDxf, true);
                }
            }
            }

            // Balcony outline vertices are snapped onto nearby columns and thinned before drawing,
            // so edges meet column centres exactly.
            foreach (var bl in boxes.Where(b => b.Kind == PlanBoxKind.Balcony))
            {
                var one = VisualPlanAutoLayout.BuildBalconyPolygon(bl);
                var snapped = new List<PlanPt>();
                foreach (var pt in one)
                {
                    double px = pt.X, py = pt.Y;
                    foreach (var c in plan.Columns)
                    {
                        // Only the first column within 0.22 captures the vertex.
                        if (Math.Sqrt((c.X - px) * (c.X - px) + (c.Y - py) * (c.Y - py)) <= 0.22)
                        {
                            px = c.X; py = c.Y; break;
                        }
                    }
                    // A point is dropped if it lies within 0.15 of the last kept point. This
                    // removes duplicates created by snapping two vertices to one column.
                    if (snapped.Count == 0 || Math.Sqrt((px - snapped[snapped.Count - 1].X) * (px - snapped[snapped.Count - 1].X) + (py - snapped[snapped.Count - 1].Y) * (py - snapped[snapped.Count - 1].Y)) >= 0.15)
                        snapped.Add(new PlanPt(px, py));
                }

                // The polygon is closed by the flag, so a last point that repeats the first within
                // 0.15 is removed.
                if (snapped.Count >= 3 && Math.Sqrt((snapped[0].X - snapped[snapped.Count - 1].X) * (snapped[0].X - snapped[snapped.Count - 1].X) + (snapped[0].Y - snapped[snapped.Count - 1].Y) * (snapped[0].Y - snapped[snapped.Count - 1].Y)) < 0.15)
                    snapped.RemoveAt(snapped.Count - 1);

                // A balcony that collapses below three points is skipped. Otherwise it is drawn
                // twice, as solid slab and as balcony zone.
                if (snapped.Count < 3) continue;
                var dx = snapped.Select(p => new[] { ox + p.X, p.Y }).ToArray();
                WritePoly(sb, "S-SLAB-DAL", dx, true);
                WritePoly(sb, "S-ZONE-BALKON", dx, true);
            }

            foreach (var b in boxes)
            {
                if (b.Kind == PlanBoxKind.Residential)
                    Emit(sb, "S-STAIR", b, ox);
                else if (b.Kind == PlanBoxKind.Elevator)
                    Emit(sb, "S-ELEVATOR", b, ox);
                else if (b.Kind == PlanBoxKind.Opening)
                    Emit(sb, "S-OPENING", b, ox);
                else if (b.Kind == PlanBoxKind.Storage)
                    Emit(sb, "S-ZONE-ANBARI", b, ox);
                else if (b.Kind == PlanBoxKind.Ramp && isBasement)
                    {
                        // Curved ramps, or ramps rotated more than 0.5 degrees, use the generated
                        // geometry: a closed outer outline and an open inner line. Straight ramps
                        // get a rectangle plus a centre line inset 0.3 from each end.
                        if (b.RampIsCurved || Math.Abs(b.RotationDeg) > 0.5)
                        {
                            VisualPlanAutoLayout.BuildCurvedRampGeometry(b, out var outer, out var inner);
                            WritePoly(sb, "S-RAMP", outer.Select(p => new[] { ox + p.X, p.Y }).ToArray(), true);
                            WritePoly(sb, "S-RAMP", inner.Select(p => new[] { ox + p.X, p.Y }).ToArray(), false);
                        }
                        else
                        {
                            WriteRect(sb, "S-RAMP", ox + b.X, b.Y, b.W, b.H);
                            double midX = ox + b.X + b.W / 2.0;
                            // Line order encodes the ramp direction: it runs from the low end to
                            // the high end, south to north when RampUpNorth is set.
                            if (b.RampUpNorth) WriteLine(sb, "S-RAMP", midX, b.Y + 0.3, midX, b.Y + b.H - 0.3);
                            else WriteLine(sb, "S-RAMP", midX, b.Y + b.H - 0.3, midX, b.Y + 0.3);
                        }
                    }
            }

            if (isBasement)
            {
                // محیط زیرزمین = محدودهٔ زمین در صورت وجود، وگرنه قاب کل طرح
                if (plan.LotPolygon != null && plan.LotPolygon.Count >= 3)
                {
                    // The modulo closes the lot outline by joining the last vertex back to the
                    // first.
                    for (int k = 0; k < plan.LotPolygon.Count; k++)
                    {
                        var p0 = plan.LotPolygon[k];
                        var p1 = plan.LotPolygon[(k + 1) % plan.LotPolygon.Count];
                        WriteLine(sb, "S-WALL-BASEMENT", ox + p0.X, p0.Y, ox + p1.X, p1.Y);
                    }
                }
                else
                {
                    WriteLine(sb, "S-WALL-BASEMENT", ox, 0, ox + plan.Width, 0);
                    WriteLine(sb, "S-WALL-BASEMENT", ox + plan.Width, 0, ox + plan.Width, plan.Length);
                    WriteLine(sb, "S-WALL-BASEMENT", ox + plan.Width, plan.Length, ox, plan.Length);
                    WriteLine(sb, "S-WALL-BASEMENT", ox, plan.Length, ox, 0);
                }
            }
        }

        /// <summary>
        /// A custom polygon of three or more points replaces the box rectangle.
        /// </summary>
        private static void Emit(StringBuilder sb, string layer, VisualBox b, double ox)
        {
            if (b.CustomPoly != null && b.CustomPoly.Count >= 3)
            {
                WritePoly(sb, layer, b.CustomPoly.Select(p => new[] { ox + p.X, p.Y }).ToArray(), true);
                return;
            }
            WriteRect(sb, layer, ox + b.X, b.Y, b.W, b.H);
        }

        /// <summary>
        /// An override stored under the beam's key wins over geometric classification. "del"
        /// returns null, meaning no layer. Any override value not listed maps to S-BEAM-INT.
        /// </summary>
        public static string ResolveBeamLayer(VisualPlan plan, double x1, double y1, double x2, double y2, List<VisualBox> cores)
        {
            string key = VisualPlan.BeamKey(x1, y1, x2, y2);
            if (plan.BeamOverrides.TryGetValue(key, out string ov))
            {
                if (ov == "del") return null;
                if (ov == "ext") return "S-BEAM-EXT";
                if (ov == "wall") return "S-BEAM-WALL";
                if (ov == "none") return "S-BEAM-NONE";
                return "S-BEAM-INT";
            }
            return ClassifyBeam(x1, y1, x2, y2, plan.Width, plan.Length, cores);
        }

        /// <summary>
        /// Draws a single-bay penthouse that covers all stair and elevator boxes. It draws nothing
        /// when there are no such boxes, or when the bay would be narrower than 1.5 in either
        /// direction.
        /// </summary>
        private static void WritePenthouseSheet(StringBuilder sb, VisualPlan plan, double ox)
        {
            var boxes = plan.Boxes.Where(b => b.Kind == PlanBoxKind.Residential || b.Kind == PlanBoxKind.Elevator).ToList();
            if (boxes.Count == 0) return;

            double minX = boxes.Min(b => b.X), maxX = boxes.Max(b => b.X + b.W);
            double minY = boxes.Min(b => b.Y), maxY = boxes.Max(b => b.Y + b.H);
            var xCoords = ClusterCoords(plan.Columns.Select(c => c.X), 0.25);
            var yCoords = ClusterCoords(plan.Columns.Select(c => c.Y), 0.25);
            // Each side of the box bounds is pushed outward to the nearest column line, allowing
            // 0.3 of slack; with no such line the bound itself is kept. Example: column x {0,4,8}
            // and boxes from 4.1 to 6.5 give px1 4 and px2 8.
            double px1 = xCoords.Where(x => x <= minX + 0.3).DefaultIfEmpty(minX).Max();
            double px2 = xCoords.Where(x => x >= maxX - 0.3).DefaultIfEmpty(maxX).Min();
            double py1 = yCoords.Where(y => y <= minY + 0.3).DefaultIfEmpty(minY).Max();
            double py2 = yCoords.Where(y => y >= maxY - 0.3).DefaultIfEmpty(maxY).Min();
            if (px2 - px1 < 1.5 || py2 - py1 < 1.5) return;

            WriteOrigin(sb, ox, 0);
            WriteText(sb, "S-STORY", ox, -2.0, 0.6, "PENTHOUSE");
            // Four 0.45 square columns are placed at the bay corners.
            foreach (double cx in new[] { px1, px2 })
                foreach (double cy in new[] { py1, py2 })
                    WriteRect(sb, "S-COLUMN", ox + cx - 0.225, cy - 0.225, 0.45, 0.45);
            WriteLine(sb, "S-BEAM-EXT", ox + px1, py1, ox + px2, py1);
            WriteLine(sb, "S-BEAM-EXT", ox + px2, py1, ox + px2, py2);
            WriteLine(sb, "S-BEAM-EXT", ox + px2, py2, ox + px1, py2);
            WriteLine(sb, "S-BEAM-EXT", ox + px1, py2, ox + px1, py1);
            WriteRect(sb, "S-SLAB-DAL", ox + px1, py1, px2 - px1, py2 - py1);
            // The motor-room zone, inset 0.05 on each side, is added only when the plan has any
            // elevator box.
            if (plan.Boxes.Any(b => b.Kind == PlanBoxKind.Elevator))
                WriteRect(sb, "S-ZONE-MOTORKHANEH", ox + px1 + 0.05, py1 + 0.05, px2 - px1 - 0.1, py2 - py1 - 0.1);
        }

        /// <summary>
        /// A beam is exterior when both ends lie within 0.2 of the same plan edge. Example: W 12,
        /// beam (12,0)-(12,5) gives S-BEAM-EXT. Otherwise its midpoint inside any core grown by 0.4
        /// gives S-BEAM-WALL, and every other beam is S-BEAM-INT.
        /// </summary>
        public static string ClassifyBeam(double x1, double y1, double x2, double y2, double W, double L, List<VisualBox> cores)
        {
            bool onPerimeter = Math.Abs(x1) < 0.2 && Math.Abs(x2) < 0.2
                || Math.Abs(x1 - W) < 0.2 && Math.Abs(x2 - W) < 0.2
                || Math.Abs(y1) < 0.2 && Math.Abs(y2) < 0.2
                || Math.Abs(y1 - L) < 0.2 && Math.Abs(y2 - L) < 0.2;
            if (onPerimeter) return "S-BEAM-EXT";
            double mx = (x1 + x2) / 2.0, my = (y1 + y2) / 2.0;
            foreach (var c in cores)
            {
                if (mx >= c.X - 0.4 && mx <= c.X + c.W + 0.4 && my >= c.Y - 0.4 && my <= c.Y + c.H + 0.4)
                    return "S-BEAM-WALL";
            }
            return "S-BEAM-INT";
        }

        /// <summary>
        /// True when the beam midpoint lies in a wall's bounding box grown by 0.15 and both run the
        /// same way. A line is treated as horizontal when its y change is under 0.15, so any other
        /// wall or beam counts as vertical.
        /// </summary>
        public static bool OnShearWall(List<VisualWall> walls, double x1, double y1, double x2, double y2)
        {
            double mx = (x1 + x2) / 2.0, my = (y1 + y2) / 2.0;
            foreach (var w in walls)
            {
                double minX = Math.Min(w.X1, w.X2) - 0.15, maxX = Math.Max(w.X1, w.X2) + 0.15;
                double minY = Math.Min(w.Y1, w.Y2) - 0.15, maxY = Math.Max(w.Y1, w.Y2) + 0.15;
                if (mx < minX || mx > maxX || my < minY || my > maxY) continue;
                bool wallHoriz = Math.Abs(w.Y2 - w.Y1) < 0.15;
                bool beamHoriz = Math.Abs(y2 - y1) < 0.15;
                if (wallHoriz == beamHoriz) return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts the values and keeps one when it is more than tol above the last kept value,
        /// rounded to 3 decimals. Example: {0, 0.1, 0.3, 4} with tol 0.25 gives [0, 0.3, 4]. Empty
        /// input gives an empty list.
        /// </summary>
        public static List<double> ClusterCoords(IEnumerable<double> vals, double tol)
        {
            var sorted = vals.OrderBy(v => v).ToList();
            var res = new List<double>();
            foreach (var v in sorted)
            {
                if (res.Count == 0 || v - res[res.Count - 1] > tol) res.Add(Math.Round(v, 3));
            }
            return res;
        }

        private static void BeginDxf(StringBuilder sb, VisualPlan plan)
        {
            // The 999 comment line carries plan metadata ahead of the HEADER section. A null plan
            // skips it, and a null slab system is written as "joist".
            if (plan != null)
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "999\r\nBRAROVEL_META|SlabSystem={0}|Stories={1}|Basements={2}|StoryH={3:0.##}|GroundH={4:0.##}|BasementH={5:0.##}|Walls={6}\r\n",
                    plan.SlabSystem ?? "joist", plan.StoryCount, plan.HasBasement ? 1 : 0,
                    plan.StoryHeight, plan.GroundHeight, plan.BasementHeight,
                    plan.Walls == null ? 0 : plan.Walls.Count);
            sb.AppendLine("0\r\nSECTION\r\n2\r\nHEADER");
            // The header values, including the drawing extents, are fixed and do not depend on the
            // plan.
            sb.AppendLine("9\r\n$ACADVER\r\n1\r\nAC1009");
            sb.AppendLine("9\r\n$INSUNITS\r\n70\r\n6");
            sb.AppendLine("9\r\n$EXTMIN\r\n10\r\n-5.0\r\n20\r\n-5.0\r\n30\r\n0.0");
            sb.AppendLine("9\r\n$EXTMAX\r\n10\r\n120.0\r\n20\r\n30.0\r\n30\r\n0.0");
            sb.AppendLine("0\r\nENDSEC");
            var layers = new[] {
                Tuple.Create("0", 7),
                Tuple.Create("S-ORIGIN", 1), Tuple.Create("S-STORY", 7), Tuple.Create("S-GRID", 8),
                Tuple.Create("S-COLUMN", 4), Tuple.Create("S-SHEARWALL", 1),
                Tuple.Create("S-BEAM-EXT", 5), Tuple.Create("S-BEAM-INT", 3), Tuple.Create("S-BEAM-WALL", 2), Tuple.Create("S-BEAM-NONE", 8),
                Tuple.Create("S-SLAB-TIRCHE", 140), Tuple.Create("S-SLAB-TIRCHE-DOBL", 150), Tuple.Create("S-SLAB-WAFFLE-1WAY", 170), Tuple.Create("S-SLAB-WAFFLE", 180), Tuple.Create("S-SLAB-DAL", 130), Tuple.Create("S-JOIST-DIR", 9),
                Tuple.Create("S-STAIR", 6), Tuple.Create("S-ELEVATOR", 30), Tuple.Create("S-OPENING", 9),
                Tuple.Create("S-ZONE-BALKON", 110), Tuple.Create("S-ZONE-PARKING", 82), Tuple.Create("S-ZONE-ANBARI", 34), Tuple.Create("S-ZONE-MOTORKHANEH", 40),
                Tuple.Create("S-WALL-BASEMENT", 12),
                Tuple.Create("S-RAMP", 160)
            };
            sb.AppendLine("0\r\nSECTION\r\n2\r\nTABLES");
            // The table's entry count comes from layers.Length, so adding a layer only needs a new
            // tuple. Each layer gets its colour number and a continuous linetype.
            sb.AppendFormat(CultureInfo.InvariantCulture, "0\r\nTABLE\r\n2\r\nLAYER\r\n70\r\n{0}\r\n", layers.Length);
            foreach (var l in layers)
                sb.AppendFormat(CultureInfo.InvariantCulture, "0\r\nLAYER\r\n2\r\n{0}\r\n70\r\n0\r\n62\r\n{1}\r\n6\r\nCONTINUOUS\r\n", l.Item1, l.Item2);
            sb.AppendLine("0\r\nENDTAB\r\n0\r\nENDSEC");
            // The ENTITIES section is left open for the Write* calls; EndDxf must close it.
            sb.AppendLine("0\r\nSECTION\r\n2\r\nENTITIES");
        }

        private static void EndDxf(StringBuilder sb) => sb.AppendLine("0\r\nENDSEC\r\n0\r\nEOF");

        /// <summary>
        /// Marks a sheet origin with a 0.8-long cross, a 0.4 square and a caption.
        /// </summary>
        private static void WriteOrigin(StringBuilder sb, double x, double y)
        {
            WriteLine(sb, "S-ORIGIN", x - 0.4, y, x + 0.4, y);
            WriteLine(sb, "S-ORIGIN", x, y - 0.4, x, y + 0.4);
            WriteRect(sb, "S-ORIGIN", x - 0.2, y - 0.2, 0.4, 0.4);
            WriteText(sb, "S-ORIGIN", x + 0.3, y - 0.6, 0.3, "ORIGIN (0,0)");
        }

        /// <summary>
        /// Coordinates are written with invariant culture and at most three decimals, all at z 0.
        /// </summary>
        private static void WriteLine(StringBuilder sb, string layer, double x1, double y1, double x2, double y2)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "0\r\nLINE\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0.0\r\n11\r\n{3:0.###}\r\n21\r\n{4:0.###}\r\n31\r\n0.0\r\n",
                layer, x1, y1, x2, y2);
        }

        private static void WriteCircle(StringBuilder sb, string layer, double cx, double cy, double r)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "0\r\nCIRCLE\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0.0\r\n40\r\n{3:0.###}\r\n",
                layer, cx, cy, r);
        }

        private static void WriteText(StringBuilder sb, string layer, double x, double y, double h, string text)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "0\r\nTEXT\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0.0\r\n40\r\n{3:0.###}\r\n1\r\n{4}\r\n",
                layer, x, y, h, text);
        }

        private static void WriteRect(StringBuilder sb, string layer, double x, double y, double w, double h)
        {
            WritePoly(sb, layer, new[]
            {
                new[] { x, y }, new[] { x + w, y }, new[] { x + w, y + h }, new[] { x, y + h }
            }, true);
        }

        /// <summary>
        /// Writes a POLYLINE header with the vertices-follow flag, then one VERTEX per point, then
        /// SEQEND. Group 70 is 1 for closed and 0 for open outlines.
        /// </summary>
        private static void WritePoly(StringBuilder sb, string layer, double[][] pts, bool closed)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "0\r\nPOLYLINE\r\n8\r\n{0}\r\n66\r\n1\r\n10\r\n0.0\r\n20\r\n0.0\r\n30\r\n0.0\r\n70\r\n{1}\r\n",
                layer, closed ? 1 : 0);
            foreach (var p in pts)
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "0\r\nVERTEX\r\n8\r\n{0}\r\n10\r\n{1:0.###}\r\n20\r\n{2:0.###}\r\n30\r\n0.0\r\n", layer, p[0], p[1]);
            sb.AppendFormat(CultureInfo.InvariantCulture, "0\r\nSEQEND\r\n8\r\n{0}\r\n", layer);
        }
    }
}
