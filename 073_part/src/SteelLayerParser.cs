/*
 * Reads a DXF drawing whose structural parts sit on layers named S-*, and turns it into one
 * analysis plan sheet per structural block. Parse first flattens block inserts into world-space
 * entities. It then converts units to metres, groups nearby parts into clusters and attaches each
 * cluster to its nearest S-ORIGIN mark. Geometry is re-expressed relative to that origin and
 * sorted by layer into columns, beams, braces, slabs, voids, shear walls and grids. Missing beams
 * and slabs are inferred from the column grid, and each sheet's story label, range and height come
 * from the nearest S-STORY text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// قرائت نقشه استاندارد لایه-محور:
///  S-ORIGIN  : حداقل یک مبدأ مختصات برای هر بلوک ساختاری
///  S-COL     : ستون
///  S-BEAM(-INT/-EXT/-WALL) : تیر (با جهت‌گیری درونی/بیرونی/دیوار عضو)
///  S-BRACE   : مهار
///  S-SLAB(-FLOOR/-ROOF)    : دال
///  S-VOID / S-OPENING / S-STAIR : بازشو و چاله
///  S-SHEARWALL : دیوار برشی
///  S-GRID    : دستک محور روی پلان
///  S-STORY   : عنوان طبقه بام/عادی/خرپشته
/// هر بلوک ستون \u200Cها/تیرهای سازه‌ای با مبدأ(های) خود به یک شیت پلان تحلیلی تبدیل می‌شوند.
/// </summary>
public static class SteelLayerParser
{
    /// <summary>
    /// Checks only the layers of the top-level entity list, not entities nested inside block
    /// definitions, and compares layer names after trimming and upper-casing.
    /// </summary>
    public static bool HasStructuralLayers(DxfFile dxf)
    {
        return dxf.Entities.Any(e =>
        {
            string l = Norm(e.Layer);
            return l == "S-COL" || l == "S-COLUMN" || l.StartsWith("S-BEAM") || l == "S-BRACE" || l.StartsWith("S-SLAB") || l == "S-SHEARWALL";
        });
    }

    /// <summary>
    /// The order of steps matters. Flattening and unit detection read raw drawing units, and every
    /// later tolerance (2.5, 3, 12, 0.25 and so on) assumes metres.
    /// </summary>
    public static List<SteelStructSheet> Parse(DxfFile dxf, Action<string> log)
    {
        var ents = Flatten(dxf);
        double scale = DetectUnitScale(ents, dxf, log);
        foreach (var e in ents)
        {
            // Scaling is done in place on the flattened entities, so origins, story texts and
            // parts all share the same metre coordinates from here on.
            for (int i = 0; i < e.Pts.Count; i++) e.Pts[i] = e.Pts[i] * scale;
            if (e.ArcPts != null) for (int i = 0; i < e.ArcPts.Count; i++) e.ArcPts[i] = e.ArcPts[i] * scale;
            e.Radius *= scale;
        }
        var origins = ExtractOrigins(ents.Where(e => Norm(e.Layer) == "S-ORIGIN").ToList());
        var storyTexts = ents.Where(e => Norm(e.Layer) == "S-STORY" && !string.IsNullOrWhiteSpace(e.Text) && e.Pts.Count > 0).ToList();
        // Parts are every S-* entity except origin and story marks, and only ones that have
        // points. This matters because the FlatEnt bounds properties need at least one point.
        var parts = ents.Where(e => { string l = Norm(e.Layer); return l.StartsWith("S-") && l != "S-ORIGIN" && l != "S-STORY" && e.Pts.Count > 0; }).ToList();
        if (parts.Count == 0) return new List<SteelStructSheet>();

        if (origins.Count == 0)
        {
            // Without any origin mark, one origin is placed at the lower-left corner of all parts'
            // bounds, so every cluster ends up on a single sheet.
            log("نشان S-ORIGIN در نقشه یافت نشد — مبدأ گوشه پایین-چپ اجزای سازه در نظر گرفته شد.");
            origins.Add(new P(parts.Min(e => e.X0), parts.Min(e => e.Y0)));
        }

        var clusters = Cluster(parts, 2.5);
        var buckets = new Dictionary<int, List<FlatEnt>>();
        foreach (var cl in clusters)
        {
            // Each cluster's box is padded by 3 before measuring. An origin lying inside or within
            // 3 of the parts counts as distance 0.
            double bx0 = cl.Min(e => e.X0) - 3, bx1 = cl.Max(e => e.X1) + 3;
            double by0 = cl.Min(e => e.Y0) - 3, by1 = cl.Max(e => e.Y1) + 3;
            int best = 0; double bestDist = double.MaxValue;
            for (int i = 0; i < origins.Count; i++)
            {
                P o = origins[i];
                // This is the point-to-box distance, zero inside the box. Example: origin (0,0)
                // and box x 2..10, y -1..5 give dx = max(0, max(2, -10)) = 2 and dy = 0, so the
                // distance is 2. Ties keep the lower origin index.
                double dx = Math.Max(0, Math.Max(bx0 - o.X, o.X - bx1));
                double dy = Math.Max(0, Math.Max(by0 - o.Y, o.Y - by1));
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            List<FlatEnt> bucket;
            if (!buckets.TryGetValue(best, out bucket)) buckets[best] = bucket = new List<FlatEnt>();
            bucket.AddRange(cl);
        }

        var result = new List<SteelStructSheet>();
        // Sheets come out ordered by origin X ascending, and for equal X by origin Y descending.
        foreach (var kv in buckets.OrderBy(k => origins[k.Key].X).ThenByDescending(k => origins[k.Key].Y))
        {
            P orig = origins[kv.Key];
            List<FlatEnt> bp = kv.Value;
            // Buckets holding only braces, voids, walls or grids produce no sheet.
            if (!bp.Any(e => { string l = Norm(e.Layer); return l == "S-COL" || l == "S-COLUMN" || l.StartsWith("S-BEAM") || l.StartsWith("S-SLAB"); })) continue;

            var sh = new SteelStructSheet { Origin = orig };
            // The label search box includes the origin itself as well as the parts' extent.
            double bx0 = Math.Min(orig.X, bp.Min(e => e.X0)), bx1 = Math.Max(orig.X, bp.Max(e => e.X1));
            double by0 = Math.Min(orig.Y, bp.Min(e => e.Y0)), by1 = Math.Max(orig.Y, bp.Max(e => e.Y1));
            var story = storyTexts.OrderBy(t => BoxDist(t.Pts[0], bx0, by0, bx1, by1)).FirstOrDefault();
            // Only the closest story text counts, and only if it lies within 12 of the box.
            // Otherwise the label defaults to "STORY 1" and the story range is left unset.
            if (story != null && BoxDist(story.Pts[0], bx0, by0, bx1, by1) < 12) ParseStoryLabel(story.Text, sh);
            else sh.Label = "STORY 1";

            // All sheet geometry is stored relative to the sheet origin.
            Func<P, P> rel = p => new P(p.X - orig.X, p.Y - orig.Y);

            // Column ids restart at 1 for every sheet.
            int cid = 1;
            foreach (var e in bp)
            {
                string l = Norm(e.Layer);
                var pts = e.Pts.Select(rel).ToList();
                // Slab and void outlines use ArcPts when the entity has them (only LWPOLYLINE does
                // here), otherwise the plain vertices.
                var arcPts = (e.ArcPts ?? e.Pts).Select(rel).ToList();
                if (l == "S-COL" || l == "S-COLUMN")
                {
                    if (e.Type == "CIRCLE" && pts.Count > 0)
                    {
                        // A circle becomes a square column whose width and depth equal the
                        // diameter, with a floor of 0.15.
                        double diam = Math.Max(0.15, e.Radius * 2);
                        sh.Columns.Add(new PlanColumn { Id = cid++, Center = pts[0], Width = diam, Depth = diam });
                    }
                    else if (pts.Count >= 4)
                    {
                        P c; double w, h, ang;
                        // When the outline forms a rectangle, its size and rotation are used, with
                        // the angle converted from radians to degrees. Otherwise a 0.3 × 0.3
                        // column is placed at the polygon centroid.
                        if (GeoUtil.TryExtractRect(pts, out c, out w, out h, out ang)) sh.Columns.Add(new PlanColumn { Id = cid++, Center = c, Width = w, Depth = h, AngleDeg = ang * 180 / Math.PI });
                        else sh.Columns.Add(new PlanColumn { Id = cid++, Center = GeoUtil.PolyCentroid(pts), Width = 0.3, Depth = 0.3 });
                    }
                    else if (pts.Count == 1) sh.Columns.Add(new PlanColumn { Id = cid++, Center = pts[0], Width = 0.3, Depth = 0.3 });
                }
                else if (l == "S-BEAM" || l == "S-BEAM-INT" || l == "S-BEAM-EXT" || l == "S-BEAM-WALL")
                {
                    // Plain S-BEAM is treated as "int". Other S-BEAM-* suffixes not listed fall
                    // through every branch and are ignored here, although they still count for
                    // unit detection.
                    string kind = l == "S-BEAM-EXT" ? "ext" : (l == "S-BEAM-WALL" ? "wall" : "int");
                    // Each polyline edge becomes its own beam. Edges of 0.25 or shorter are
                    // dropped.
                    AddSegmentsFromPoly(pts, e.Closed, (a, b) => { if (a.Dist(b) > 0.25) sh.Beams.Add(new PlanBeam { A = a, B = b, Kind = kind }); });
                }
                else if (l == "S-BRACE")
                {
                    AddSegmentsFromPoly(pts, e.Closed, (a, b) => { if (a.Dist(b) > 0.4) sh.BraceBays.Add(new PlanBraceBay { A = a, B = b }); });
                }
                else if (l == "S-SLAB" || l.StartsWith("S-SLAB-"))
                {
                    // Use relies on IsRoof, which ParseStoryLabel has already set above, so the
                    // label must be parsed before slabs are read.
                    if (arcPts.Count >= 3 && GeoUtil.PolyArea(arcPts) > 0.2)
                        sh.Slabs.Add(new PlanSlab { Poly = CleanPoly(arcPts), Use = sh.IsRoof ? "roof" : "floor" });
                }
                else if (l == "S-VOID" || l == "S-OPENING" || l == "S-STAIR")
                {
                    if (arcPts.Count >= 3 && GeoUtil.PolyArea(arcPts) > 0.1) sh.Voids.Add(CleanPoly(arcPts));
                }
                else if (l == "S-SHEARWALL")
                {
                    // Shear walls get a fixed thickness of 0.25 and ignore edges of 0.4 or
                    // shorter.
                    AddSegmentsFromPoly(pts, e.Closed, (a, b) => { if (a.Dist(b) > 0.4) sh.ShearWalls.Add(new PlanWall { A = a, B = b, Thickness = 0.25 }); });
                }
                else if (l == "S-GRID" && pts.Count >= 2)
                {
                    // Only the first two points of a grid entity form its line. Any further
                    // vertices are ignored.
                    sh.Grids.Add(Tuple.Create(new Seg(pts[0], pts[1]), e.Text ?? ""));
                }
            }
            // Beams are inferred only when no beam entity produced a segment.
            if (sh.Beams.Count == 0 && sh.Columns.Count >= 2) AutoInferMainBeamsFromColumns(sh, log);
            if (sh.Slabs.Count == 0 && sh.Columns.Count >= 3)
            {
                double sx0 = sh.Columns.Min(c => c.Center.X), sx1 = sh.Columns.Max(c => c.Center.X);
                double sy0 = sh.Columns.Min(c => c.Center.Y), sy1 = sh.Columns.Max(c => c.Center.Y);
                if (sx1 - sx0 > 1 && sy1 - sy0 > 1)
                {
                    // The fallback slab is the axis-aligned rectangle through the outermost column
                    // centres. It is added only when it spans more than 1 in both directions.
                    sh.Slabs.Add(new PlanSlab { Poly = new List<P> { new P(sx0, sy0), new P(sx1, sy0), new P(sx1, sy1), new P(sx0, sy1) }, Use = sh.IsRoof ? "roof" : "floor" });
                    log("لایه S-SLAB در شیت " + sh.Label + " نبود؛ محدوده پیرامونی ستون\u200Cها به\u200Cعنوان دال در نظر گرفته شد.");
                }
            }
            result.Add(sh);
        }
        return result;
    }

    /// <summary>
    /// شبکه تیر اصلی از روی مختصات تکرارشونده ستون\u200Cها تولید می\u200Cشود.
    /// </summary>
    private static void AutoInferMainBeamsFromColumns(SteelStructSheet sh, Action<string> log)
    {
        // Columns are grouped into rows by Y and lines by X, with a tolerance of 0.25. Consecutive
        // columns in each group are joined, so a row of n columns yields n-1 beams.
        var cols = sh.Columns;
        double minX = cols.Min(c => c.Center.X), maxX = cols.Max(c => c.Center.X), minY = cols.Min(c => c.Center.Y), maxY = cols.Max(c => c.Center.Y);
        foreach (double y in GroupCoords(cols.Select(c => c.Center.Y).ToList(), 0.25))
        {
            var row = cols.Where(c => Math.Abs(c.Center.Y - y) <= 0.25).OrderBy(c => c.Center.X).ToList();
            // A row or line is "ext" when it lies within 0.25 of the outermost column coordinate
            // on that axis.
            bool ext = (Math.Abs(y - minY) <= 0.25 || Math.Abs(y - maxY) <= 0.25);
            for (int i = 0; i < row.Count - 1; i++) sh.Beams.Add(new PlanBeam { A = row[i].Center, B = row[i + 1].Center, Kind = ext ? "ext" : "int" });
        }
        foreach (double x in GroupCoords(cols.Select(c => c.Center.X).ToList(), 0.25))
        {
            var col = cols.Where(c => Math.Abs(c.Center.X - x) <= 0.25).OrderBy(c => c.Center.Y).ToList();
            bool ext = (Math.Abs(x - minX) <= 0.25 || Math.Abs(x - maxX) <= 0.25);
            for (int i = 0; i < col.Count - 1; i++) sh.Beams.Add(new PlanBeam { A = col[i].Center, B = col[i + 1].Center, Kind = ext ? "ext" : "int" });
        }
        // The count logged is the sheet's total beam count, which here equals the inferred beams
        // since the sheet had none before.
        log("تیرهای اصلی شیت " + sh.Label + " از روی شبکه ستون\u200Cها تولید شد (" + sh.Beams.Count + " تیر).");
    }

    /// <summary>
    /// Sorts the list in place, then keeps a value only if it is more than tol from the last kept
    /// value. Example with tol 0.25: [0, 0.1, 0.3, 6] becomes [0, 0.3, 6], because 0.3 is compared
    /// with 0, not with 0.1.
    /// </summary>
    private static List<double> GroupCoords(List<double> vals, double tol)
    {
        vals.Sort();
        var outp = new List<double>();
        foreach (double v in vals)
            if (outp.Count == 0 || Math.Abs(v - outp[outp.Count - 1]) > tol) outp.Add(v);
        return outp;
    }

    /// <summary>
    /// Emits each consecutive vertex pair, plus the closing edge for closed outlines of three or
    /// more points. Fewer than two points emit nothing.
    /// </summary>
    private static void AddSegmentsFromPoly(List<P> pts, bool closed, Action<P, P> onSeg)
    {
        if (pts == null || pts.Count < 2) return;
        for (int i = 0; i < pts.Count - 1; i++) onSeg(pts[i], pts[i + 1]);
        if (closed && pts.Count > 2) onSeg(pts[pts.Count - 1], pts[0]);
    }

    /// <summary>
    /// Drops any vertex within 0.02 of the previously kept one. It also drops a last vertex that
    /// repeats the first, so closed outlines are stored without a duplicate closing point.
    /// </summary>
    private static List<P> CleanPoly(List<P> pts)
    {
        var outp = new List<P>();
        foreach (var p in pts) { if (outp.Count == 0 || outp[outp.Count - 1].Dist(p) > 0.02) outp.Add(p); }
        if (outp.Count > 1 && outp[0].Dist(outp[outp.Count - 1]) < 0.02) outp.RemoveAt(outp.Count - 1);
        return outp;
    }

    private static void ParseStoryLabel(string text, SteelStructSheet sh)
    {
        // The label keeps the original trimmed text. Only the upper-cased copy u is used for
        // matching.
        string t = (text ?? "").Trim();
        sh.Label = t;
        string u = t.ToUpperInvariant();
        // Any Unicode decimal digit, such as Persian or Arabic-Indic digits, is rewritten as its
        // ASCII digit so the regexes below can read it.
        u = new string(u.Select(ch => char.IsDigit(ch) ? (char)('0' + (int)char.GetNumericValue(ch)) : ch).ToArray());
        var mH = Regex.Match(u, @"H\s*=\s*([0-9]+(?:\.[0-9]+)?)");
        double h;
        // A height written as H=value is accepted only between 1.8 and 10. Example: "STORY 2-4
        // H=3.2" sets HeightOverride to 3.2.
        if (mH.Success && double.TryParse(mH.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h >= 1.8 && h <= 10) sh.HeightOverride = h;
        // Penthouse is tested before roof, and each returns before the number parsing. Penthouse
        // maps to story 1 and roof to story 0.
        if (u.Contains("PENTHOUSE") || u.Contains("خرپشته")) { sh.IsPenthouse = true; sh.From = sh.To = 1; return; }
        if (u.Contains("ROOF") || u.Contains("بام")) { sh.IsRoof = true; sh.From = sh.To = 0; return; }
        // Takes the first two numbers joined by a hyphen or en dash as the range. For "STORY 2-4
        // H=3.2" this gives From 2 and To 4. Without a range, the first number found becomes a
        // single story.
        var m = Regex.Match(u, @"(\d+)\s*[-–]\s*(\d+)");
        if (m.Success) { sh.From = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); sh.To = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); return; }
        var m2 = Regex.Match(u, @"(\d+)");
        if (m2.Success) { int n = int.Parse(m2.Groups[1].Value, CultureInfo.InvariantCulture); sh.From = sh.To = n; }
    }

    // ---------------------------- تخت‌سازی DXF ----------------------------
    private class FlatEnt
    {
        /// <summary>
        /// Holds one drawing entity already transformed into world coordinates, keeping only the
        /// fields the parser reads.
        /// </summary>
        public string Type;
        public string Layer;
        public List<P> Pts = new List<P>();
        public List<P> ArcPts;
        public bool Closed;
        public double Radius;
        public string Text = "";
        /// <summary>
        /// The bounds are recomputed on every access and throw on an empty Pts list, so callers
        /// only use them on entities with points.
        /// </summary>
        public double X0 { get { return Pts.Min(p => p.X); } }
        public double X1 { get { return Pts.Max(p => p.X); } }
        public double Y0 { get { return Pts.Min(p => p.Y); } }
        public double Y1 { get { return Pts.Max(p => p.Y); } }
    }

    private static List<FlatEnt> Flatten(DxfFile dxf)
    {
        var list = new List<FlatEnt>();
        // Starts with the identity transform: no translation, unit scale, no rotation, depth 0.
        FlattenList(dxf.Entities, dxf, null, 0, 0, 1, 1, 0, 0, list);
        return list;
    }

    private static void FlattenList(List<DxfEntity> src, DxfFile dxf, string parentLayer, double tx, double ty, double sx, double sy, double rotRad, int depth, List<FlatEnt> dst)
    {
        // Nesting deeper than 8 block levels is silently cut off, which also stops a block that
        // inserts itself from recursing forever.
        if (depth > 8) return;
        double cosR = Math.Cos(rotRad), sinR = Math.Sin(rotRad);
        // A local point is scaled, then rotated, then translated into the parent's space.
        Func<P, P> T = p => { double x = p.X * sx, y = p.Y * sy; return new P(tx + x * cosR - y * sinR, ty + x * sinR + y * cosR); };

        for (int i = 0; i < src.Count; i++)
        {
            var e = src[i];
            // Entities on layer "0" or with no layer take the layer of the insert that placed
            // them.
            string layer = string.IsNullOrEmpty(e.Layer) || e.Layer == "0" ? (parentLayer ?? "0") : e.Layer;
            if (e.Type == "INSERT")
            {
                // DXF group codes are used: 2 is the block name, 10/20 the insert point, 41/42 the
                // scale factors (default 1) and 50 the rotation in degrees.
                string name = e.Txt(2, 0, "");
                List<DxfEntity> blk;
                if (!string.IsNullOrEmpty(name) && dxf.Blocks.TryGetValue(name, out blk))
                {
                    double ix = e.Num(10, 0, 0), iy = e.Num(20, 0, 0);
                    double isx = e.Num(41, 0, 1), isy = e.Num(42, 0, 1);
                    double rotDeg = e.Num(50, 0, 0), rad = rotDeg * Math.PI / 180.0;
                    // The insert point is mapped through the parent transform. Scales multiply and
                    // rotations add, so nested inserts compose.
                    P origin = T(new P(ix, iy));
                    FlattenList(blk, dxf, layer, origin.X, origin.Y, sx * isx, sy * isy, rotRad + rad, depth + 1, dst);
                }
            }
            else if (e.Type == "LINE")
            {
                // NaN defaults mark missing coordinates, so a line lacking any endpoint is
                // skipped.
                double x1 = e.Num(10, 0, double.NaN), y1 = e.Num(20, 0, double.NaN), x2 = e.Num(11, 0, double.NaN), y2 = e.Num(21, 0, double.NaN);
                if (!double.IsNaN(x1) && !double.IsNaN(y1) && !double.IsNaN(x2) && !double.IsNaN(y2))
                    dst.Add(new FlatEnt { Type = "LINE", Layer = layer, Pts = new List<P> { T(new P(x1, y1)), T(new P(x2, y2)) } });
            }
            else if (e.Type == "LWPOLYLINE")
            {
                var verts = e.Vertices();
                if (verts.Count >= 2)
                {
                    var arcs = e.ArcVertices(0.3);
                    dst.Add(new FlatEnt { Type = "LWPOLYLINE", Layer = layer, Closed = e.Closed, Pts = verts.Select(T).ToList(), ArcPts = arcs.Select(T).ToList() });
                }
            }
            else if (e.Type == "POLYLINE")
            {
                var verts = new List<P>();
                bool closed = e.Closed;
                // Consumes the following VERTEX entities up to SEQEND by advancing the shared
                // index i, so the outer loop does not revisit them. The SEQEND itself matches no
                // branch.
                while (i + 1 < src.Count && src[i + 1].Type != "SEQEND")
                {
                    i++;
                    var v = src[i];
                    if (v.Type != "VERTEX") continue;
                    double vx = v.Num(10, 0, double.NaN), vy = v.Num(20, 0, double.NaN);
                    if (!double.IsNaN(vx) && !double.IsNaN(vy)) verts.Add(T(new P(vx, vy)));
                }
                if (verts.Count >= 2) dst.Add(new FlatEnt { Type = "POLYLINE", Layer = layer, Closed = closed, Pts = verts });
            }
            else if (e.Type == "CIRCLE")
            {
                // The radius defaults to 0.2 when code 40 is missing, and it is scaled by the X
                // scale only.
                double cx = e.Num(10, 0, double.NaN), cy = e.Num(20, 0, double.NaN), r = e.Num(40, 0, 0.2);
                if (!double.IsNaN(cx) && !double.IsNaN(cy))
                    dst.Add(new FlatEnt { Type = "CIRCLE", Layer = layer, Pts = new List<P> { T(new P(cx, cy)) }, Radius = r * Math.Abs(sx) });
            }
            else if (e.Type == "POINT")
            {
                double x = e.Num(10, 0, double.NaN), y = e.Num(20, 0, double.NaN);
                if (!double.IsNaN(x) && !double.IsNaN(y)) dst.Add(new FlatEnt { Type = "POINT", Layer = layer, Pts = new List<P> { T(new P(x, y)) } });
            }
            else if (e.Type == "TEXT" || e.Type == "MTEXT")
            {
                double x = e.Num(10, 0, double.NaN), y = e.Num(20, 0, double.NaN);
                // MTEXT formatting is stripped before the blank-text check, so text made only of
                // formatting codes is dropped.
                string text = CleanMText(e.Txt(1, 0, ""));
                if (!double.IsNaN(x) && !double.IsNaN(y) && !string.IsNullOrWhiteSpace(text))
                    dst.Add(new FlatEnt { Type = e.Type, Layer = layer, Pts = new List<P> { T(new P(x, y)) }, Text = text });
            }
        }
    }

    private static string CleanMText(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Paragraph breaks become spaces, and backslash codes ending in a semicolon are removed.
        // Braces are removed and runs of whitespace collapse to single spaces.
        s = s.Replace("\\P", " ");
        s = Regex.Replace(s, @"\\[A-Za-z][^;]*;", " ");
        s = s.Replace("{", "").Replace("}", "").Replace("\\P", " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    private static double DetectUnitScale(List<FlatEnt> ents, DxfFile dxf, Action<string> log)
    {
        string ins;
        // DXF $INSUNITS codes 4, 5 and 6 mean millimetres, centimetres and metres. Other codes
        // fall through to the beam-length guess.
        if (dxf.Header.TryGetValue("$INSUNITS", out ins))
        {
            int code;
            if (int.TryParse(ins.Trim(), out code))
            {
                if (code == 4) { log("واحد نقشه DXF: میلی\u200Cمتر (تبدیل به متر × 0.001)"); return 0.001; }
                if (code == 5) { log("واحد نقشه DXF: سانتی\u200Cمتر (تبدیل به متر × 0.01)"); return 0.01; }
                if (code == 6) { log("واحد نقشه DXF: متر"); return 1.0; }
            }
        }
        // Only the distance between the first two points of each beam entity is sampled.
        var spans = ents.Where(e => Norm(e.Layer).StartsWith("S-BEAM") && e.Pts.Count >= 2).Select(e => e.Pts[0].Dist(e.Pts[1])).Where(d => d > 0).ToList();
        if (spans.Count > 0)
        {
            spans.Sort();
            // Uses the upper median. Example: spans [3000, 4500, 6000] give 4500, which is over
            // 1000, so millimetres and a scale of 0.001. A median over 80 means centimetres, and
            // anything else is kept as metres.
            double med = spans[spans.Count / 2];
            if (med > 1000) { log("واحد نقشه بر اساس طول تیرها میلی\u200Cمتر تشخیص داده شد."); return 0.001; }
            if (med > 80) { log("واحد نقشه بر اساس طول تیرها سانتی\u200Cمتر تشخیص داده شد."); return 0.01; }
        }
        return 1.0;
    }

    private static List<P> ExtractOrigins(List<FlatEnt> ents)
    {
        var origins = new List<P>();
        foreach (var e in ents)
        {
            if (e.Pts.Count == 0) continue;
            // Each origin mark counts by its centroid. Marks within 1.0 of an origin already found
            // are merged into it.
            P c = GeoUtil.PolyCentroid(e.Pts);
            if (!origins.Any(p => p.Dist(c) < 1.0)) origins.Add(c);
        }
        return origins;
    }

    /// <summary>
    /// Grows each cluster from the first unused part. Any part whose box comes within pad of the
    /// growing box joins, and the scan repeats until a full pass adds nothing. The box only
    /// expands, so the result does not depend on how close parts are to each other, only on the
    /// overall box.
    /// </summary>
    private static List<List<FlatEnt>> Cluster(List<FlatEnt> parts, double pad)
    {
        var clusters = new List<List<FlatEnt>>();
        var used = new bool[parts.Count];
        for (int i = 0; i < parts.Count; i++)
        {
            if (used[i]) continue;
            var cluster = new List<FlatEnt> { parts[i] };
            used[i] = true;
            double bx0 = parts[i].X0, bx1 = parts[i].X1, by0 = parts[i].Y0, by1 = parts[i].Y1;
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int j = 0; j < parts.Count; j++)
                {
                    if (used[j]) continue;
                    var p = parts[j];
                    if (p.X1 < bx0 - pad || p.X0 > bx1 + pad || p.Y1 < by0 - pad || p.Y0 > by1 + pad) continue;
                    used[j] = true;
                    cluster.Add(p);
                    if (p.X0 < bx0) bx0 = p.X0;
                    if (p.X1 > bx1) bx1 = p.X1;
                    if (p.Y0 < by0) by0 = p.Y0;
                    if (p.Y1 > by1) by1 = p.Y1;
                    grew = true;
                }
            }
            clusters.Add(cluster);
        }
        return clusters;
    }

    private static double BoxDist(P p, double x0, double y0, double x1, double y1)
    {
        // Returns 0 for points inside the box, otherwise the Euclidean distance to the nearest box
        // edge or corner.
        double dx = Math.Max(0, Math.Max(x0 - p.X, p.X - x1));
        double dy = Math.Max(0, Math.Max(y0 - p.Y, p.Y - y1));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Null layers normalise to an empty string, so prefix checks on it simply fail.
    /// </summary>
    private static string Norm(string s) { return (s ?? "").Trim().ToUpperInvariant(); }
}
