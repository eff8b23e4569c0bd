/*
 * Holds the editable model of a building plot and its structure: lot size and outline, the kind of
 * each facade (street, yard, neighbour), parking entrances and stalls, columns, walls, beams,
 * boxes, story settings and a line underlay read from a DXF file. Rectangle sides can be split
 * into segments whose stored lengths are refitted to the side length on each read, while a
 * non-rectangular lot keeps one kind per polygon edge in a list parallel to LotPolygon. Columns
 * get increasing ids from NextColId, and beams refer to columns by those ids. Clone gives an
 * independent copy for undo/redo, except for the underlay list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BraroVel.App.Services
{
    // ─── Visual Plan model : نقشه بصری جایگزین جدول اعداد ──────────────
    // کاربر روی یک بوم نقشه، مشخصات سازه را بصری طراحی می‌کند.
    //
    //   • هر ضلع زمین می‌تواند به چند سکشن (خیابان / حیاط / همسایه) تقسیم شود.
    //   • ورودی‌های پارکینگ، ستون‌ها، دیوارها، تیرها و کادر فضاها.
    //
    // Under-plan imagery : خطوط یک فایل DXF می‌تواند زیر بوم بارگذاری شود.

    public class VisualPlan
    {
        /// <summary>
        /// Default lot of 14 by 18; Width runs along the south and north sides and Length along the
        /// east and west sides.
        /// </summary>
        public double Width = 14, Length = 18;
        /// <summary>
        /// South has no initializer, so it starts at the enum's default value, while the other
        /// three sides are set explicitly.
        /// </summary>
        public SideKind South, North = SideKind.Yard, East = SideKind.Neighbor, West = SideKind.Neighbor;
        /// <summary>
        /// Empty segment lists mean the side is one piece of its default kind; GetSideSegments
        /// refits any stored lengths so they fill the side.
        /// </summary>
        public List<SideSegment> SouthSegs = new List<SideSegment>();
        public List<SideSegment> NorthSegs = new List<SideSegment>();
        public List<SideSegment> EastSegs = new List<SideSegment>();
        public List<SideSegment> WestSegs = new List<SideSegment>();
        /// <summary>
        /// Entry i is the kind of the edge from LotPolygon[i] to LotPolygon[i + 1], wrapping to
        /// vertex 0; EnsurePolygonEdgeKinds keeps the count equal to the vertex count.
        /// </summary>
        public List<SideKind> PolygonEdgeKinds = new List<SideKind>();
        /// <summary>
        /// Fewer than three points means the lot is treated as the plain Width by Length rectangle
        /// (see EffectiveLotPolygon).
        /// </summary>
        public List<PlanPt> LotPolygon = new List<PlanPt>();
        // ورودی پارکینگ می‌تواند چند در باشد و هر در جهت دلخواه دارد.
        public bool HasEntrance = true;
        public double EntranceX = 1.5; public double EntranceWidth = 3.5; // ← legacy
        /// <summary>
        /// The list starts with one south entrance, so a fresh plan has an entrance; Clone clears
        /// this default before copying.
        /// </summary>
        public List<ParkingEntrance> Entrances = new List<ParkingEntrance>
        {
            new ParkingEntrance { Side = "south", Pos = 1.5, Width = 3.5, Label = "ورودی ۱" }
        };
        public bool ShowAutoParking = true;
        /// <summary>
        /// Hidden automatic stalls can be recorded both by integer and by string key; Clone copies
        /// both sets.
        /// </summary>
        public HashSet<int>    HiddenAutoStalls    = new HashSet<int>();
        public HashSet<string> HiddenAutoStallKeys = new HashSet<string>();
        public int StoryCount = 5;
        public double StoryHeight = 3.2, GroundHeight = 3.2;
        public bool HasBasement = true; public double BasementHeight = 2.8;
        public bool HasPenthouse = true;
        public string SlabSystem = "joist";
        public int BalconyFromStory = 2;
        public List<int> SpecialStories = new List<int>();
        /// <summary>
        /// Next id handed out by AddColumn; it only increases, so ids of deleted columns are not
        /// reused.
        /// </summary>
        public int NextColId = 1;
        public List<VisualColumn> Columns = new List<VisualColumn>();
        public List<VisualWall> Walls = new List<VisualWall>();
        public List<VisualBeam> Beams = new List<VisualBeam>();
        public List<VisualBox> Boxes = new List<VisualBox>();
        public List<ParkingStallRect> ManualStalls = new List<ParkingStallRect>();
        /// <summary>
        /// These override maps are keyed by strings; Clone copies their entries one by one and
        /// copies each custom bay polygon point by point.
        /// </summary>
        public Dictionary<string, string> BeamOverrides = new Dictionary<string, string>();
        public Dictionary<string, bool> JoistHorizOverrides = new Dictionary<string, bool>();
        public Dictionary<string, string> BaySlabOverrides = new Dictionary<string, string>();
        public Dictionary<string, List<PlanPt>> CustomBayPolys = new Dictionary<string, List<PlanPt>>();
        public List<UnderlaySeg> Underlay = new List<UnderlaySeg>();
        public string UnderlayName = "";

        /// <summary>
        /// Returns the segments of one side with lengths adjusted so they add up to the side
        /// length. A side name that is not south, north or east is treated as west.
        /// </summary>
        public List<SideSegment> GetSideSegments(string side)
        {
            // The raw list is the stored one. Only the returned list holds fitted lengths, so the
            // stored lengths stay as the user entered them.
            var raw = side == "south" ? SouthSegs : side == "north" ? NorthSegs : side == "east" ? EastSegs : WestSegs;
            // South and north span Width; east and west span Length.
            double target = (side == "south" || side == "north") ? Width : Length;
            var defK = side == "south" ? South : side == "north" ? North : side == "east" ? East : West;
            // No split: a single segment covering the whole side with the side's default kind.
            if (raw == null || raw.Count == 0)
                return new List<SideSegment> { new SideSegment(target, defK) };
            var result = new List<SideSegment>();
            double acc = 0;
            for (int i = 0; i < raw.Count; i++)
            {
                double seg;
                // The last segment takes whatever is left, with a floor of 0.5, so the parts sum
                // to the side length whenever the earlier parts leave at least 0.5.
                if (i == raw.Count - 1) seg = Math.Max(0.5, target - acc);
                else
                {
                    double req = Math.Max(0.5, raw[i].Length);
                    // Caps each earlier segment so every segment after it can still get 0.5.
                    // Example: Width 14 with stored lengths 5, 5, 5 gives 5 (cap 13), then 5 (cap
                    // 8.5), then the rest, 4.
                    seg = Math.Min(req, target - acc - 0.5 * (raw.Count - 1 - i));
                    seg = Math.Max(0.5, seg);
                }
                // The length is rounded only for output; acc adds the unrounded value, so rounding
                // does not build up along the side.
                result.Add(new SideSegment(Math.Round(seg, 2), raw[i].Kind));
                acc += seg;
            }
            return result;
        }

        /// <summary>
        /// Returns the stored list itself, so callers such as SplitSide and RemoveSideSplit change
        /// the plan through it.
        /// </summary>
        public List<SideSegment> RawSideSegments(string side) =>
            side == "south" ? SouthSegs : side == "north" ? NorthSegs : side == "east" ? EastSegs : WestSegs;

        /// <summary>
        /// Sets the kind used when the side has no split; any name other than south, north or east
        /// sets West.
        /// </summary>
        public void SetDefaultSideKind(string side, SideKind k)
        {
            if (side == "south") South = k;
            else if (side == "north") North = k;
            else if (side == "east") East = k;
            else West = k;
        }

        /// <summary>Kind for a position along a rect side (0..sideLength), from split segments.</summary>
        public SideKind GetSideKindAt(string side, double posAlongSide)
        {
            // Walks the fitted segments and adds up their lengths until the position falls inside
            // one.
            var segs = GetSideSegments(side);
            double acc = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                acc += segs[i].Length;
                // A tolerance of 0.01 puts a point on a boundary into the earlier segment, and
                // positions past the end go to the last segment.
                if (posAlongSide <= acc + 0.01 || i == segs.Count - 1)
                    return segs[i].Kind;
            }
            return segs[0].Kind;
        }

        /// <summary>Split a rect side into two segments (50/50 of first when no split exists).</summary>
        public void SplitSide(string side)
        {
            // Changes the stored segments directly; GetSideSegments later fits them to the side.
            var raw = RawSideSegments(side);
            double target = (side == "south" || side == "north") ? Width : Length;
            // First split: two halves, e.g. 14 becomes 7 and 7, with the second half given the
            // next kind in the Street, Yard, Neighbor cycle.
            if (raw.Count == 0)
            {
                var k = side == "south" ? South : side == "north" ? North : side == "east" ? East : West;
                double h = Math.Round(target / 2.0, 2);
                raw.Add(new SideSegment(h, k));
                raw.Add(new SideSegment(Math.Round(target - h, 2), NextSide(k)));
                return;
            }
            // Stops at five segments; further splits do nothing.
            if (raw.Count >= 5) return;
            var last = raw[raw.Count - 1];
            // Halves the last segment with a floor of 1.0, e.g. 6 becomes 3. The new segment
            // copies the shortened length, so it is also 3.
            double cut = Math.Round(Math.Max(1.0, last.Length / 2.0), 2);
            last.Length = cut;
            raw.Add(new SideSegment(Math.Round(Math.Max(1.0, last.Length), 2), NextSide(last.Kind)));
        }

        /// <summary>Remove a split boundary (merge segment idx with idx+1).</summary>
        public void RemoveSideSplit(string side, int idx)
        {
            // Removes the stored segment at idx. The remaining lengths are refitted on the next
            // read, where the last segment takes the remainder.
            var raw = RawSideSegments(side);
            if (idx < 0 || idx >= raw.Count) return;
            raw.RemoveAt(idx);
            // When only one segment is left, its kind becomes the side default and the list is
            // emptied, so the side is again one unsplit piece.
            if (raw.Count == 1)
            {
                SetDefaultSideKind(side, raw[0].Kind);
                raw.Clear();
            }
        }

        /// <summary>Kind for polygon edge i (edge from LotPolygon[i] to [i+1]).</summary>
        public SideKind GetPolygonEdgeKind(int edgeIndex)
        {
            // A stored kind wins; otherwise the kind is inferred from where the edge lies.
            if (PolygonEdgeKinds != null && edgeIndex >= 0 && edgeIndex < PolygonEdgeKinds.Count)
                return PolygonEdgeKinds[edgeIndex];
            var poly = EffectiveLotPolygon();
            // Indexes outside the polygon count as Neighbor.
            if (edgeIndex < 0 || edgeIndex >= poly.Count) return SideKind.Neighbor;
            var a = poly[edgeIndex];
            var b = poly[(edgeIndex + 1) % poly.Count];
            // Uses the edge midpoint. Within 0.5 of y = 0 it is the south side, then north, east
            // and west are checked in that order. Example: edge (14,0)-(14,18) has midpoint
            // (14,9), which gives East. An edge inside the lot gives Yard.
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            const double tol = 0.5;
            if (my <= tol) return South;
            if (my >= Length - tol) return North;
            if (mx >= Width - tol) return East;
            if (mx <= tol) return West;
            return SideKind.Yard;
        }

        /// <summary>Ensure edge kind list matches polygon size.</summary>
        public void EnsurePolygonEdgeKinds()
        {
            // A lot with fewer than three vertices is the rectangle fallback, which has no
            // per-edge kinds.
            if (LotPolygon == null || LotPolygon.Count < 3) { PolygonEdgeKinds.Clear(); return; }
            // Missing entries are filled by position. Their index is at or past the list count, so
            // GetPolygonEdgeKind infers them from the edge midpoint.
            while (PolygonEdgeKinds.Count < LotPolygon.Count)
                PolygonEdgeKinds.Add(GetPolygonEdgeKind(PolygonEdgeKinds.Count));
            // Extra entries left after vertices were removed are cut from the end.
            if (PolygonEdgeKinds.Count > LotPolygon.Count)
                PolygonEdgeKinds.RemoveRange(LotPolygon.Count, PolygonEdgeKinds.Count - LotPolygon.Count);
        }

        /// <summary>Insert one vertex on edge edgeIdx and split lot into two facades.</summary>
        public bool SplitPolygonEdge(int edgeIdx, double distFromStart)
        {
            if (LotPolygon == null || LotPolygon.Count < 3 || edgeIdx < 0 || edgeIdx >= LotPolygon.Count)
                return false;
            // Edge kinds must line up with the vertices before inserting, because both lists get
            // an entry at the same index.
            EnsurePolygonEdgeKinds();
            var a = LotPolygon[edgeIdx];
            var b = LotPolygon[(edgeIdx + 1) % LotPolygon.Count];
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double len = Math.Sqrt(vx * vx + vy * vy);
            // Edges shorter than 0.4 are not split.
            if (len < 0.4) return false;
            // A distance within 0.2 of either end falls back to the midpoint. Example: on an edge
            // of length 10, distance 3 gives t = 0.3 and distance 0.1 gives t = 0.5.
            double t = distFromStart > 0.2 && distFromStart < len - 0.2
                ? distFromStart / len
                : 0.5;
            var np = new PlanPt(Math.Round(a.X + vx * t, 2), Math.Round(a.Y + vy * t, 2));
            var parentKind = PolygonEdgeKinds[edgeIdx];
            // The new vertex goes after edgeIdx. The original edge, now from a to the new point,
            // keeps the parent kind, and the new edge from the new point to b gets the next kind
            // in the cycle.
            LotPolygon.Insert(edgeIdx + 1, np);
            PolygonEdgeKinds.Insert(edgeIdx + 1, NextSide(parentKind));
            return true;
        }

        // ── افزودن ستون / تیر ──
        public VisualColumn AddColumn(double x, double y, double b = 0.45, double h = 0.45, bool round = false)
        {
            // Each call takes the current NextColId and increments it, so ids stay unique within
            // the plan.
            var c = new VisualColumn { Id = NextColId++, X = x, Y = y, B = b, H = h, Round = round };
            Columns.Add(c); return c;
        }
        /// <summary>
        /// Linear search by id; returns null when no column has that id.
        /// </summary>
        public VisualColumn FindColumn(int id) { for (int i = 0; i < Columns.Count; i++) if (Columns[i].Id == id) return Columns[i]; return null; }
        /// <summary>
        /// The order of the two ids does not matter: A–B and B–A count as the same beam.
        /// </summary>
        public bool HasBeamBetween(int idA, int idB)
        {
            for (int i = 0; i < Beams.Count; i++) { var b = Beams[i]; if ((b.ColAId == idA && b.ColBId == idB) || (b.ColAId == idB && b.ColBId == idA)) return true; }
            return false;
        }
        public VisualBeam AddBeamBetween(int idA, int idB, string layer, bool isPerim)
        {
            // Returns null, and adds nothing, for a beam from a column to itself or for a pair
            // that already has a beam.
            if (idA == idB || HasBeamBetween(idA, idB)) return null;
            var b = new VisualBeam { ColAId = idA, ColBId = idB, Layer = layer, IsPerimeter = isPerim };
            Beams.Add(b); return b;
        }

        /// <summary>Polygon used for wall/lot bounds; falls back to Width×Length rect.</summary>
        public List<PlanPt> EffectiveLotPolygon()
        {
            // Returns the stored list itself when it is usable, so changes made to it change the
            // plan. The rectangle fallback is a new list on each call.
            if (LotPolygon != null && LotPolygon.Count >= 3) return LotPolygon;
            return new List<PlanPt>
            {
                new PlanPt(0, 0), new PlanPt(Width, 0),
                new PlanPt(Width, Length), new PlanPt(0, Length)
            };
        }

        // کلون ژرف برای زنجیرهٔ بازگشت/جلو (undo/redo).  Deep clone for undo/redo.
        public VisualPlan Clone()
        {
            // Plain value fields are set in the initializer. Lists and dictionaries are then
            // filled with new element objects, so editing the copy leaves this plan unchanged.
            var c = new VisualPlan {
                Width = Width, Length = Length,
                South = South, North = North, East = East, West = West,
                HasEntrance = HasEntrance, EntranceX = EntranceX, EntranceWidth = EntranceWidth,
                StoryCount = StoryCount, StoryHeight = StoryHeight, GroundHeight = GroundHeight,
                HasBasement = HasBasement, BasementHeight = BasementHeight, HasPenthouse = HasPenthouse,
                SlabSystem = SlabSystem, BalconyFromStory = BalconyFromStory,
                UnderlayName = UnderlayName };
            foreach (var p in LotPolygon) c.LotPolygon.Add(new PlanPt(p.X, p.Y));
            foreach (var s in SouthSegs) c.SouthSegs.Add(new SideSegment(s.Length, s.Kind));
            foreach (var s in NorthSegs) c.NorthSegs.Add(new SideSegment(s.Length, s.Kind));
            foreach (var s in EastSegs) c.EastSegs.Add(new SideSegment(s.Length, s.Kind));
            foreach (var s in WestSegs) c.WestSegs.Add(new SideSegment(s.Length, s.Kind));
            foreach (var k in PolygonEdgeKinds) c.PolygonEdgeKinds.Add(k);
            foreach (var s in SpecialStories) c.SpecialStories.Add(s);
            // Copying the id counter lets the clone keep numbering columns without reusing ids.
            c.NextColId = NextColId;
            foreach (var col in Columns) c.Columns.Add(new VisualColumn { Id = col.Id, X = col.X, Y = col.Y, B = col.B, H = col.H, Round = col.Round });
            foreach (var wl in Walls) c.Walls.Add(new VisualWall { X1 = wl.X1, Y1 = wl.Y1, X2 = wl.X2, Y2 = wl.Y2, T = wl.T });
            foreach (var be in Beams) c.Beams.Add(new VisualBeam { ColAId = be.ColAId, ColBId = be.ColBId, Layer = be.Layer, IsPerimeter = be.IsPerimeter, ArcBulge = be.ArcBulge });
            foreach (var b in Boxes)
            {
                var nb = new VisualBox {
                    Kind = b.Kind, X = b.X, Y = b.Y, W = b.W, H = b.H, Label = b.Label,
                    ElevatorType = b.ElevatorType, ElevatorCap = b.ElevatorCap,
                    RampUpNorth = b.RampUpNorth, RampIsCurved = b.RampIsCurved,
                    RampInnerRadius = b.RampInnerRadius, RampWidth = b.RampWidth,
                    RampArcDeg = b.RampArcDeg, RotationDeg = b.RotationDeg,
                    BalconyShape = b.BalconyShape, BalconyArcDepth = b.BalconyArcDepth,
                    StoryScope = b.StoryScope };
                foreach (var pt in b.CustomPoly) nb.CustomPoly.Add(new PlanPt(pt.X, pt.Y));
                c.Boxes.Add(nb);
            }
            // The constructor already adds one default entrance, so it is cleared before the
            // entrances are copied.
            c.Entrances.Clear(); foreach (var e in Entrances) c.Entrances.Add(new ParkingEntrance { Side = e.Side, Pos = e.Pos, Width = e.Width, AngleDeg = e.AngleDeg, UseCustomPts = e.UseCustomPts, X1 = e.X1, Y1 = e.Y1, X2 = e.X2, Y2 = e.Y2, Label = e.Label });
            c.ShowAutoParking = ShowAutoParking;
            foreach (int sid in HiddenAutoStalls) c.HiddenAutoStalls.Add(sid);
            foreach (string k in HiddenAutoStallKeys) c.HiddenAutoStallKeys.Add(k);
            // Copied stalls are always marked IsManual = true, whatever the source flag was.
            foreach (var m in ManualStalls) { var nm = new ParkingStallRect { X = m.X, Y = m.Y, W = m.W, H = m.H, AngleDeg = m.AngleDeg, Number = m.Number, IsManual = true }; foreach (var pt in m.CustomPath) nm.CustomPath.Add(new PlanPt(pt.X, pt.Y)); c.ManualStalls.Add(nm); }
            foreach (var kv in BeamOverrides) c.BeamOverrides[kv.Key] = kv.Value;
            foreach (var kv in JoistHorizOverrides) c.JoistHorizOverrides[kv.Key] = kv.Value;
            foreach (var kv in BaySlabOverrides) c.BaySlabOverrides[kv.Key] = kv.Value;
            foreach (var kv in CustomBayPolys) c.CustomBayPolys[kv.Key] = kv.Value.Select(pt => new PlanPt(pt.X, pt.Y)).ToList();
            c.Underlay = Underlay; // shared, not copied
            return c;
        }

        // تنظیم پولیگون به شکل مستطیل کامل با اندازه فعلی
        public void ResetLotPolygonToRect()
        {
            // Counter-clockwise corners with y pointing up, the same order as the fallback in
            // EffectiveLotPolygon. Edge kinds are left as they are.
            LotPolygon.Clear();
            LotPolygon.Add(new PlanPt(0, 0));
            LotPolygon.Add(new PlanPt(Width, 0));
            LotPolygon.Add(new PlanPt(Width, Length));
            LotPolygon.Add(new PlanPt(0, Length));
        }

        /// <summary>Rebuild the lot boundary as the convex hull of all column centres (monotone chain).</summary>
        public void SyncLotBoundaryToColumns()
        {
            // Fewer than three columns cannot form an outline, so the lot is left unchanged.
            if (Columns == null || Columns.Count < 3) return;
            // 1) round column centres and sort them by X, then Y
            var pts = Columns
                .Select(c => new PlanPt(Math.Round(c.X, 2), Math.Round(c.Y, 2)))
                .OrderBy(p => p.X).ThenBy(p => p.Y)
                .ToList();
            // 2) monotone-chain convex hull
            var lower = new List<PlanPt>();
            // Lower hull: points are scanned from left to right, and the last point is dropped
            // while the turn is not clearly counter-clockwise. Using <= 1e-06 also drops collinear
            // points, so only corners remain.
            foreach (var p in pts)
            {
                while (lower.Count >= 2 && Cross2(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 1e-06)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            var upper = new List<PlanPt>();
            // Upper hull: the same scan from right to left.
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                var p = pts[i];
                while (upper.Count >= 2 && Cross2(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 1e-06)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }
            // last point of each half is the first point of the other half — drop the duplicates
            lower.RemoveAt(lower.Count - 1);
            // Removing one end of each half avoids repeating the two extreme points; the joined
            // list goes counter-clockwise.
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);

            // If all columns lie on one line the hull has only two points and the lot is kept.
            // Example: three collinear columns leave [p0] plus [p2].
            if (lower.Count >= 3)
            {
                // Replaces the list object rather than refilling it. Existing edge kinds are kept
                // by index, then the list is padded or trimmed.
                LotPolygon = lower;
                EnsurePolygonEdgeKinds();
            }
        }

        /// <summary>
        /// Twice the signed area of the triangle o, a, b; it is positive when o→a→b turns
        /// counter-clockwise.
        /// </summary>
        private static double Cross2(PlanPt o, PlanPt a, PlanPt b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        // تنظیم پولیگون به شکل L
        public void SetLShapePreset()
        {
            // The notch is 35% of the width and 30% of the length. Example: 14 by 18 gives 4.9 and
            // 5.4, so the notch corners are (14,12.6), (9.1,12.6) and (9.1,18).
            double cutW = Math.Round(Width * 0.35, 2);
            double cutD = Math.Round(Length * 0.30, 2);
            // The six points go counter-clockwise with the notch at the north-east corner. Edge
            // kinds are not resized here.
            LotPolygon.Clear();
            LotPolygon.Add(new PlanPt(0, 0));
            LotPolygon.Add(new PlanPt(Width, 0));
            LotPolygon.Add(new PlanPt(Width, Length - cutD));
            LotPolygon.Add(new PlanPt(Width - cutW, Length - cutD));
            LotPolygon.Add(new PlanPt(Width - cutW, Length));
            LotPolygon.Add(new PlanPt(0, Length));
        }

        /// <summary>Ray-casting point-in-polygon.  Points within <paramref name="edgeTol"/> of an edge count as inside.</summary>
        public bool PointInLot(double x, double y, double edgeTol = 0.08)
        {
            var poly = EffectiveLotPolygon();
            bool inside = false;
            // Even-odd test: j trails i by one vertex, so each pass checks the edge from vertex j
            // to vertex i, starting with the closing edge.
            int n = poly.Count, j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;
                // Treat near-edge points as inside (on-boundary tolerance)
                if (edgeTol > 0 && DistToSeg(x, y, xi, yi, xj, yj) <= edgeTol) return true;
                // Flips the inside flag when a ray from the point toward +x crosses this edge. The
                // edge must straddle the point's y, and the point must lie left of the crossing x.
                if (((yi > y) != (yj > y)) && (x < (xj - xi) * (y - yi) / (yj - yi + 1e-12) + xi))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Minimum distance from (x,y) to any lot boundary edge.</summary>
        public double DistToLotBoundary(double x, double y)
        {
            // Checks every edge including the closing one. The polygon always has at least three
            // points, so the result is finite.
            var poly = EffectiveLotPolygon();
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                double d = DistToSeg(x, y, a.X, a.Y, b.X, b.Y);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Projects the point onto the segment with t limited to 0..1, so points beyond an end are
        /// measured to that endpoint.
        /// </summary>
        public static double DistToSeg(double px, double py, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            double len2 = dx * dx + dy * dy;
            // A segment shorter than about 3e-5 is treated as a point.
            if (len2 < 1e-9) return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));
            double t = ((px - x1) * dx + (py - y1) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double qx = x1 + t * dx, qy = y1 + t * dy;
            return Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy));
        }

        /// <summary>Canonical string key for a beam by its coordinates (order-independent).</summary>
        public static string BeamKey(double x1, double y1, double x2, double y2)
        {
            // Normalise direction: always left-to-right, top-to-bottom
            if (x1 > x2 || (Math.Abs(x1 - x2) < 0.001 && y1 > y2))
                { double tx = x1; x1 = x2; x2 = tx; double ty = y1; y1 = y2; y2 = ty; }
            // Endpoints are ordered by X, then by Y when X differs by less than 0.001, so
            // (5,3)-(1,2) and (1,2)-(5,3) both give "1,2-5,3". Values are rounded to two decimals
            // with a dot separator.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##}-{2:0.##},{3:0.##}", x1, y1, x2, y2);
        }

        /// <summary>Canonical key for a bay centre (for joist orientation overrides).</summary>
        public static string BayKey(double cx, double cy)
            => string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##}", cx, cy);

        // نقشه پیش‌فرض: کادر پله، آسانسور و داکت، سپس اولین پیشنهاد چیدمان خودکار.
        public static VisualPlan CreateDefault()
        {
            // The boxes are added before the layout is generated, so the suggestions are computed
            // with the stair, elevator and opening already in place.
            var v = new VisualPlan();
            v.Boxes.Add(new VisualBox { Kind = PlanBoxKind.Stair, X = 9.5, Y = 8.5, W = 4.5, H = 3.5, Label = "پله" });
            v.Boxes.Add(new VisualBox { Kind = PlanBoxKind.Elevator, X = 9.5, Y = 6.5, W = 2.0, H = 2.0, Label = "آسانسور" });
            v.Boxes.Add(new VisualBox { Kind = PlanBoxKind.Opening, X = .5, Y = 8, W = 1.5, H = 1.5, Label = "داکت" });
            var sugs = VisualPlanAutoLayout.GenerateSuggestions(v);
            // Applies the first suggestion only if any were produced; otherwise only the boxes are
            // placed.
            if (sugs.Count > 0) VisualPlanAutoLayout.ApplySuggestion(v, sugs[0]);
            return v;
        }

        public static string SideTitle(SideKind k) => k == SideKind.Street ? "خیابان (نما)" : (k == SideKind.Yard ? "حیاط (نورگیر)" : "همسایه");
        /// <summary>
        /// Street goes to Yard, Yard to Neighbor, and any other value to Street.
        /// </summary>
        public static SideKind NextSide(SideKind k) => k == SideKind.Street ? SideKind.Yard : (k == SideKind.Yard ? SideKind.Neighbor : SideKind.Street);

        /// <summary>
        /// Load a DXF file and return its LINE/LWPOLYLINE/POLYLINE entities as UnderlaySeg list,
        /// shifted to the origin and scaled to metres.
        /// </summary>
        public static List<UnderlaySeg> LoadDxfUnderlay(string dxfPath)
        {
            // DXF text comes as pairs of lines, a group code then its value. File.ReadAllLines
            // throws if the file cannot be read.
            var segs = new List<UnderlaySeg>();
            var lines = System.IO.File.ReadAllLines(dxfPath);
            bool inEntities = false;
            string curType = null;
            double x1 = double.NaN, y1 = double.NaN, x2 = double.NaN, y2 = double.NaN;
            var polyPts = new List<PlanPt>();
            bool closed = false;
            bool inVertex = false;

            // Turns the geometry gathered for the current entity into segments, then resets all
            // gathering state for the next entity.
            void Flush()
            {
                // A LINE is kept only when all four coordinates were read.
                if (curType == "LINE" && !double.IsNaN(x1) && !double.IsNaN(y1) && !double.IsNaN(x2) && !double.IsNaN(y2))
                    segs.Add(new UnderlaySeg { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
                else if ((curType == "LWPOLYLINE" || curType == "POLYLINE") && polyPts.Count >= 2)
                {
                    for (int i = 0; i < polyPts.Count - 1; i++)
                        segs.Add(new UnderlaySeg { X1 = polyPts[i].X, Y1 = polyPts[i].Y, X2 = polyPts[i + 1].X, Y2 = polyPts[i + 1].Y });
                    // Group code 70 bit 1 marks a closed polyline, which adds a segment from the
                    // last point back to the first; this needs at least three points.
                    if (closed && polyPts.Count >= 3)
                        segs.Add(new UnderlaySeg { X1 = polyPts[polyPts.Count - 1].X, Y1 = polyPts[polyPts.Count - 1].Y, X2 = polyPts[0].X, Y2 = polyPts[0].Y });
                }
                x1 = y1 = x2 = y2 = double.NaN; polyPts.Clear(); closed = false; inVertex = false;
            }

            // Steps two lines at a time; an odd trailing line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim(), val = lines[i + 1].Trim();
                // Everything before the ENTITIES section name is skipped; once found, the flag
                // stays set.
                if (code == "2" && val == "ENTITIES") { inEntities = true; continue; }
                if (!inEntities) continue;
                if (code == "0")
                {
                    // VERTEX records do not flush, so POLYLINE points build up until SEQEND ends
                    // the sequence.
                    if (val == "VERTEX") { inVertex = true; continue; }
                    if (val == "SEQEND") { Flush(); curType = null; continue; }
                    // Any other code-0 record starts a new entity, so the previous one is flushed
                    // first.
                    Flush();
                    if (val == "ENDSEC") break;
                    curType = val;
                }
                else
                {
                    // Non-numeric values such as layer names are skipped.
                    if (!double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) continue;
                    if (curType == "LINE")
                    {
                        if (code == "10") x1 = d;
                        else if (code == "20") y1 = d;
                        else if (code == "11") x2 = d;
                        else if (code == "21") y2 = d;
                    }
                    else if (curType == "LWPOLYLINE" || curType == "POLYLINE")
                    {
                        // Code 10 starts a new point with Y 0, which the following code 20 fills
                        // in. For POLYLINE only coordinates inside VERTEX records count, so the
                        // header's own 10/20 values are ignored.
                        if (code == "70" && ((int)d & 1) != 0) closed = true;
                        else if (code == "10" && (curType == "LWPOLYLINE" || inVertex)) polyPts.Add(new PlanPt(d, 0));
                        else if (code == "20" && polyPts.Count > 0) polyPts[polyPts.Count - 1].Y = d;
                    }
                }
            }
            // Flushes the last entity when the file ends without ENDSEC.
            Flush();

            // With no segments there is nothing to scale, and an empty list is returned.
            if (segs.Count == 0) return segs;

            // Normalise: shift to origin and scale to metres
            double minX = segs.Min(s => Math.Min(s.X1, s.X2));
            double maxX = segs.Max(s => Math.Max(s.X1, s.X2));
            double minY = segs.Min(s => Math.Min(s.Y1, s.Y2));
            double maxY = segs.Max(s => Math.Max(s.Y1, s.Y2));
            // Uses the larger of the two spans to choose the unit.
            double extent = Math.Max(maxX - minX, maxY - minY);
            // Scale factor: aim for reasonable metre values
            double scale = extent > 5000 ? 0.001   // mm drawing → m
                         : extent > 200  ? 0.01    // cm drawing → m
                         : 1.0;

            // Pre-decimate
            int skipN = Math.Max(1, segs.Count / 2500);
            var result = new List<UnderlaySeg>();
            for (int i = 0; i < segs.Count; i += skipN)
            {
                var s = segs[i];
                result.Add(new UnderlaySeg
                {
                    // No Y-flip
                    X1 = (s.X1 - minX) * scale,
                    Y1 = (s.Y1 - minY) * scale,
                    X2 = (s.X2 - minX) * scale,
                    Y2 = (s.Y2 - minY) * scale
                });
            }
            return result;
        }
    }
}
