/*
 * Reads a SAFE foundation model (the WaffleModel plus tables fetched through ctx.Etabs) into a
 * FoundationModel of panels, columns and grade beams. Read decides which panels are foundation
 * from their section type or soil-spring assignment, finds rotated rectangles and drops panels
 * nested inside larger matching ones. It then splits panels that contain null-area openings,
 * either along SAFE design strips (StripBands, Clip) or into axis-aligned rectangles (Subtract).
 * Columns come from the first source that yields any: column objects, sized point loads, small
 * stiff zones, then punching points. Every polygon is a list of two-element [x, y] arrays, and
 * messages for the user are appended to notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs;
using Etabs.Sdk;

/// <summary>
/// خواندن پی از SAFE:
/// پانل‌هایِ Footing/Mat یا پانل‌هایی که فنرِ خاک دارند پی هستند؛ پانل‌هایِ Stiff جدا
/// نگه داشته می‌شوند و پانل‌هایِ Opening/Wall رد می‌شوند.
/// پانلِ بازشودار با نوارهایِ طراحی یا به مستطیل‌ها شکسته می‌شود.
/// </summary>
public static class SafeFoundation
{
    /// <summary>
    /// Used in the Mat promotion after the columns are read: a panel becomes Mat only if its short
    /// side is at least this long.
    /// </summary>
    private const double MatMinSide = 3000.0;   // مم — پانلِ فونداسیونِ کوچک‌تر رادیه نیست

    public static FoundationModel Read(ControlContext ctx, WaffleModel safe, List<string> notes)
    {
        // Panels, columns and beams are added to m step by step; later steps read and change what
        // earlier steps put there.
        var m = new FoundationModel { Safe = safe, Source = "SAFE" };

        // تکه‌هایی که فنرِ خاکِ خودشان را دارند
        var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A panel named in any of these tables counts as foundation even when its section type is
        // neither Footing nor Mat. Names are matched case-insensitively, and the first non-empty
        // header among the candidates is used.
        foreach (string name in new[] {
            "Area Assignments - Area Springs",             // پی‌های نواری هم اینجا نشسته‌اند
            "Area Assignments - Soil Supports",
            "Soil Property Assignments" })
        {
            Table t = null;
            // A table that throws or is missing is treated as absent, so the read goes on with
            // fewer sources.
            try { t = ctx.Etabs.GetTable(name); } catch (Exception) { }
            if (t == null) continue;
            for (int r = 0; r < t.RowCount; r++)
            {
                string an = Cell(t, r, "UniqueName", "Unique Name", "Area");
                if (!string.IsNullOrEmpty(an)) loaded.Add(an);
            }
        }

        // 1) پانل‌ها — فونداسیون یا دیوارِ سخت؟
        var stiff = new List<WPanel>();
        foreach (WPanel wp in safe.Panels)
        {
            // Fewer than three corners cannot bound an area, so such panels are skipped without
            // being counted.
            if (wp.Poly.Count < 3) continue;
            WSection sec = safe.SectionOf(wp);
            // The section's type wins over the panel's own PropertyType; if both are empty the
            // type is "", which matches none of the checks below.
            string stype = sec != null && !string.IsNullOrEmpty(sec.Type) ? sec.Type : (wp.PropertyType ?? "");
            if (Is(stype, "Stiff")) { stiff.Add(wp); continue; }         // دیوارِ سختِ پانچ — نقشهٔ مجزا
            if (Is(stype, "Opening")  || Is(wp.PropertyType, "Opening") ||
                Is(wp.PropertyType, "Wall")) continue;                    // بازشو را بعداً از هندسه می‌گیریم
            bool isFound = Is(stype, "Footing") || Is(stype, "Mat");
            // A panel that is neither typed as foundation nor spring-supported is counted as a
            // skipped slab and dropped.
            if (!isFound && !loaded.Contains(wp.Name)) { m.SlabPanelsSkipped++; continue; }

            // Only an explicit Mat type gives Mat; Footing types and spring-only panels start as
            // Footing and may be promoted later.
            m.Panels.Add(new FoundationPanel
            {
                UniqueName = wp.Name,
                Story = wp.Story ?? "",
                Section = wp.Section ?? "",
                Kind = Is(stype, "Mat") ? FoundationKind.Mat : FoundationKind.Footing,
                Thickness = sec != null ? sec.Thickness : 0.0,
                Corners = wp.Poly.Select(c => new[] { c[0], c[1] }).ToList(),
                Z = 0.0,
            });
        }

        // 1ب) مستطیلِ مورب ← زاویهٔ پانل
        foreach (FoundationPanel p in m.Panels.Where(q => q.Kind != FoundationKind.Mat && q.Angle == 0.0 && q.Corners.Count == 4))
        {
            // A four-corner non-Mat panel counts as a rectangle when every edge is at least 1 long
            // and each pair of consecutive edges has an absolute cosine of at most 0.01.
            var c = p.Corners;
            bool rect = true;
            for (int i = 0; i < 4 && rect; i++)
            {
                double[] a = c[i], b = c[(i + 1) % 4], d = c[(i + 2) % 4];
                double ax = b[0] - a[0], ay = b[1] - a[1], bx = d[0] - b[0], by = d[1] - b[1];
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la < 1 || lb < 1 || Math.Abs(ax * bx + ay * by) / (la * lb) > 0.01) rect = false;
            }
            if (!rect) continue;
            // s is 0 when edge c0→c1 is at least as long as c1→c2, else 1, so the angle follows
            // the longer side.
            int s = Math.Sqrt(Math.Pow(c[1][0] - c[0][0], 2) + Math.Pow(c[1][1] - c[0][1], 2)) >=
                    Math.Sqrt(Math.Pow(c[2][0] - c[1][0], 2) + Math.Pow(c[2][1] - c[1][1], 2)) ? 0 : 1;
            // The angle is folded into (-45°, 45°] by quarter turns, e.g. 100° becomes 10°. It is
            // stored only above 0.5°, so near-axis rectangles keep angle zero.
            double ang = Math.Atan2(c[s + 1][1] - c[s][1], c[s + 1][0] - c[s][0]);
            while (ang > Math.PI / 4) ang -= Math.PI / 2;
            while (ang <= -Math.PI / 4) ang += Math.PI / 2;
            if (Math.Abs(ang) > 0.5 * Math.PI / 180) p.Angle = ang;
        }

        // 1ج) پانلِ هم‌ضخامت و هم‌نوع که کاملاً داخلِ پانلی بزرگ‌تر است
        var dup = m.Panels.Where(p => m.Panels.Any(q => q != p
            && Math.Abs(q.Thickness - p.Thickness) < 1.0 && q.Kind == p.Kind
            && Math.Abs(PolyArea(q.Corners)) > Math.Abs(PolyArea(p.Corners)) + 1.0
            && Within(Box(p.Corners), Box(q.Corners))
            && InPoly(p.Corners.Average(c => c[0]), p.Corners.Average(c => c[1]), q.Corners))).ToList();
        // dup holds each panel that has another panel of the same kind, thickness within 1 and
        // area larger by over 1, whose bounding box holds it (tolerance 1) and whose outline holds
        // its vertex average. All are found before any is removed, so removal cannot change the
        // search.
        if (dup.Count > 0)
        {
            foreach (FoundationPanel d in dup) m.Panels.Remove(d);
            notes.Add(dup.Count + " پانلِ هم‌پوشانِ هم‌ضخامت داخلِ پانلی دیگر کنار رفت (مثلاً نوارِ لبهٔ گسترده با ks ِ متفاوت) — بتنِ جدا نیست.");
        }

        // 2) هر پانل را با بازشوهایش می‌خوانیم
        List<List<double[]>> nulls = NullAreas(ctx);
        if (nulls.Count > 0)
        {
            var newPanels = new List<FoundationPanel>();
            // The loop runs over a snapshot because p may be removed from m.Panels inside it;
            // replacement pieces wait in newPanels so they are not revisited.
            foreach (FoundationPanel p in m.Panels.ToList())
            {
                // An opening belongs to this panel when the average of its vertices lies inside
                // the panel outline.
                var holes = nulls.Where(h => SafeFoundation.InPoly(h.Average(q => q[0]), h.Average(q => q[1]), p.Corners)).ToList();
                if (holes.Count == 0) continue;

                // بُرش با نوارهای طراحیِ SAFE
                List<Piece> strips = StripBands(safe, p);

                // اگر نوارهای طراحی از رویِ بازشوها می‌گذرند، پانل یک‌تکه (رادیه با بازشو) می‌ماند
                if (strips != null)
                {
                    // Each opening's box is sampled on a 200 grid starting 100 in from its min
                    // corner. before counts samples inside the opening and hits counts those also
                    // inside a strip. For example, 4 hits out of 20 gives 0.2 > 0.15, so the panel
                    // stays whole. An opening under 100 across gives no samples and never keeps
                    // the panel whole this way.
                    int hits = 0, before = 0;
                    foreach (List<double[]> h in holes)
                    {
                        double[] hb = Box(h);
                        for (double x = hb[0] + 100; x < hb[2]; x += 200)
                            for (double y = hb[1] + 100; y < hb[3]; y += 200)
                                if (SafeFoundation.InPoly(x, y, h))
                                {
                                    before++;
                                    if (strips.Any(r => SafeFoundation.InPoly(x, y, r.Corners))) hits++;
                                }
                    }
                    if (before > 0 && (double)hits / before > 0.15)
                    {
                        m.Outlines.AddRange(holes);
                        notes.Add("پانلِ " + p.UniqueName + " رادیه با " + holes.Count + " بازشو است (نوارهای طراحی از رویِ بازشو می‌گذرند).");
                        continue;
                    }
                }
                // fromStrips is true only when StripBands returned two or more pieces; otherwise
                // the rectangular split is tried.
                bool fromStrips = strips != null;

                List<Piece> sub = strips;
                if (!fromStrips)
                {
                    // Subtract returns null unless the outline and every opening have only
                    // horizontal or vertical edges.
                    List<double[]> cells = Subtract(p.Corners, holes);
                    if (cells != null)
                        sub = cells.Select(c => new Piece { Corners = Quad(c[0], c[1], c[2], c[3]), Angle = 0 }).ToList();
                }
                // With neither strips nor rectangles, the panel stays as it is and only its
                // openings are added for drawing.
                if (sub == null)
                {
                    m.Outlines.AddRange(holes);
                    notes.Add("⚠ پانلِ " + p.UniqueName + " با " + holes.Count + " بازشو (نوار یا محیطِ مورب) به نوارها شکسته نشد — یک‌تکه کشیده شد و بازشوها روی پلان آمده‌اند. خطِ میلگردِ سراسری از رویِ بازشو رد می‌شود؛ در اجرا لبهٔ بازشو قطع و قلاب شود.");
                    continue;
                }

                // The original outline and its openings go to Outlines for drawing. The pieces are
                // hidden and named with suffixes -1, -2 and so on, in the order they were
                // produced.
                m.Panels.Remove(p);
                m.Outlines.Add(p.Corners);
                m.Outlines.AddRange(holes);
                int ord = 1;
                foreach (Piece nx in sub)
                    newPanels.Add(new FoundationPanel
                    {
                        UniqueName = p.UniqueName + "-" + ord++,
                        Story = p.Story, Section = p.Section, Kind = p.Kind,
                        Thickness = p.Thickness, Z = p.Z, Hidden = true,
                        ForceStrip = fromStrips && p.Kind != FoundationKind.Mat,   // نوار-نوار
                        Corners = nx.Corners, Angle = nx.Angle,
                    });
                notes.Add("پانلِ " + p.UniqueName + " با " + holes.Count + " بازشو ← " + sub.Count + (fromStrips ? " نوارِ پی (از نوارهای طراحیِ SAFE)." : " تکهٔ مستطیلی."));
            }
            m.Panels.AddRange(newPanels);
        }

        // 3) ستون / تکیه‌گاه
        List<BaseColumn> cols = new List<BaseColumn>();
        // AddColumn ignores a column within 50 of an existing one, so Round is set only when the
        // last column added really is this one.
        foreach (WColumn c in safe.Columns)
        {
            AddColumn(cols, c.Name, c.Section, c.X, c.Y, c.Width, c.Depth, c.Angle);
            if (c.Round && cols.Count > 0 && cols[cols.Count - 1].UniqueName == c.Name)
                cols[cols.Count - 1].Round = true;
        }
        // colFrom records which source produced the columns; each later fallback runs only while
        // cols is still empty.
        string colFrom = cols.Count > 0 ? "column objects" : "";

        // First fallback: point loads with positive X and Y dimensions, placed at their point's
        // coordinates. The first table that yields any column ends the search.
        if (cols.Count == 0)
        {
            // ۱) بارِ نقطه‌ای که ابعادِ ستون را دارد
            Dictionary<string, double[]> xy = PointXY(ctx);
            foreach (string pt in new[] { "Joint Loads Assignments - Force", "Load Assignments - Point Loads", "Point Load Assignments" })
            {
                Table pl = null;
                try { pl = ctx.Etabs.GetTable(pt); } catch (Exception) { }
                if (pl == null) continue;
                for (int r = 0; r < pl.RowCount; r++)
                {
                    double dx = Num(pl, r, "XDim", "X Dimension", "SizeX");
                    double dy = Num(pl, r, "YDim", "Y Dimension", "SizeY");
                    if (dx <= 0 || dy <= 0) continue;
                    double[] pos;
                    string unq = Cell(pl, r, "UniqueName", "Unique Name", "Point", "Joint");
                    // Points not found in Point Object Connectivity are skipped.
                    if (!xy.TryGetValue(unq, out pos)) continue;
                    AddColumn(cols, unq, "", pos[0], pos[1], dx, dy, 0);
                }
                if (cols.Count > 0) { colFrom = "point loads with column size (" + pt + ")"; break; }
            }
        }

        // Second fallback: each stiff panel whose bounding box is at most 2500 in both directions
        // becomes a column at the box centre, sized by the box.
        if (cols.Count == 0 && stiff.Count > 0)
        {
            // ۲) زون‌های سختِ پانچ — هر کدام یک ستون (اندازه از محیطِ خودش)
            foreach (WPanel sp in stiff)
            {
                double minX = sp.Poly.Min(q => q[0]), maxX = sp.Poly.Max(q => q[0]);
                double minY = sp.Poly.Min(q => q[1]), maxY = sp.Poly.Max(q => q[1]);
                if (maxX - minX > 2500 || maxY - minY > 2500) continue;     // زون سختِ بزرگ (هانچ/ورق)، ستون نیست
                AddColumn(cols, sp.Name, sp.Section, (minX + maxX) / 2, (minY + maxY) / 2, maxX - minX, maxY - minY, 0);
            }
            if (cols.Count > 0) colFrom = "stiff zones";
        }

        // Last fallback: every punching point becomes a 400x400 column.
        if (cols.Count == 0 && safe.Punching.Count > 0)
        {
            foreach (WPunch pn in safe.Punching)
                AddColumn(cols, pn.Point, "", pn.X, pn.Y, 400, 400, 0);
            if (cols.Count > 0) { colFrom = "punching points (size unknown, 400x400 assumed)"; notes.Add("⚠ ابعادِ ستون در مدلِ SAFE نبود — جای ستون‌ها از نقاطِ پانچ است و ۴۰×۴۰ فرض شد."); }
        }
        m.Columns.AddRange(cols);
        // The Mat promotion that follows counts columns from cols. For example, a 6000x12000
        // non-Mat panel holding two columns becomes Mat (6000 ≥ MatMinSide, ratio 2 ≤ 3), while a
        // 6000x20000 panel (ratio about 3.3) stays as it is.
        if (!string.IsNullOrEmpty(colFrom)) notes.Add("ستون‌ها از SAFE: " + colFrom + " — " + cols.Count + " ستون.");

        // 3ب) رادیه ← Mat (دست‌کم دو ستون، ضلعِ کوتاه ≥ MatMinSide و کشیدگی ≤ ۳)
        foreach (FoundationPanel p in m.Panels)
            if (p.Kind != FoundationKind.Mat && cols.Count(c => InPoly(c.X, c.Y, p.Corners)) >= 2
                && p.ShortSide >= MatMinSide && p.LongSide / Math.Max(1, p.ShortSide) <= 3)
                p.Kind = FoundationKind.Mat;

        // 3د) پیِ منفردِ دوطرفه که با پانلِ دیگری هم‌پوشان است ← نواری
        foreach (FoundationPanel p in m.Panels.Where(q => q.Kind == FoundationKind.Footing && q.IsTwoWay))
        {
            // A two-way Footing whose bounds come within 50 of any other panel's bounds, or
            // overlap them, is drawn as a strip.
            double[] b = p.Bounds;
            if (m.Panels.Any(o => !object.ReferenceEquals(o, p) && SafeFoundation.Overlap(b, o.Bounds, 50))) p.ForceStrip = true;
        }

        // 4) تیرهای پی
        foreach (WBeam b in safe.Beams)
            m.GradeBeams.Add(new GradeBeam
            {
                UniqueName = b.Name, Label = b.Name, Section = b.Section ?? "",
                X1 = b.X1, Y1 = b.Y1, X2 = b.X2, Y2 = b.Y2,
                Width = b.Width, Depth = b.Depth, Z = 0.0,
            });

        // BaseZ and every Z are fixed at zero; no elevation is read from the tables.
        m.BaseZ = 0.0;
        return m;
    }

    /// <summary>
    /// The first column wins: a new one within 50 in both X and Y of an existing one is dropped. A
    /// non-positive width or depth becomes 400. angleDeg is in degrees; Axis2 points along the
    /// angle and Axis3 is it turned 90° counterclockwise.
    /// </summary>
    private static void AddColumn(List<BaseColumn> cols, string name, string section,
                                  double x, double y, double w, double d, double angleDeg)
    {
        if (cols.Any(c => Math.Abs(c.X - x) < 50 && Math.Abs(c.Y - y) < 50)) return;
        double a = angleDeg * Math.PI / 180;
        cols.Add(new BaseColumn {
            UniqueName = name, Label = name, Section = section ?? "",
            X = x, Y = y, T3 = w > 0 ? w : 400, T2 = d > 0 ? d : 400,
            Axis2 = new[] { Math.Cos(a), Math.Sin(a) },
            Axis3 = new[] { -Math.Sin(a), Math.Cos(a) },
            BaseZ = 0.0,
        });
    }

    /// <summary>
    /// The corners run counterclockwise when x0 &lt; x1 and y0 &lt; y1, which Clip relies on
    /// through the sign of PolyArea.
    /// </summary>
    private static List<double[]> Quad(double x0, double y0, double x1, double y1)
    {
        var l = new List<double[]>();
        l.Add(new[] { x0, y0 }); l.Add(new[] { x1, y0 });
        l.Add(new[] { x1, y1 }); l.Add(new[] { x0, y1 });
        return l;
    }

    /// <summary>
    /// پانلی که نوارهای طراحیِ SAFE رویش هستند: هر نوار با WidthLeft/WidthRight
    /// خودش ساخته و با محیطِ پانل بریده می‌شود. کمتر از دو تکه ← null.
    /// </summary>
    private static List<Piece> StripBands(WaffleModel safe, FoundationPanel p)
    {
        // Strips shorter than 1 or narrower than 100 are skipped. After normalising, (nx, ny) is
        // the left-hand normal of the strip direction.
        double[] box = p.Bounds;
        var pieces = new List<Piece>();
        foreach (WStrip s in safe.Strips)
        {
            double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1 || s.Width < 100) continue;
            dx /= len; dy /= len;
            double nx = -dy, ny = dx;                           // عمود
            // نوارِ مورب
            if (Math.Min(Math.Abs(dx), Math.Abs(dy)) > 0.02)
            {
                // A strip is inclined when both direction components exceed 0.02. It is kept only
                // if its midpoint lies inside the panel, as a band offset WidthLeft to the left
                // and WidthRight to the right, clipped to the outline, with its angle folded into
                // (-45°, 45°].
                if (SafeFoundation.InPoly((s.X1 + s.X2) / 2, (s.Y1 + s.Y2) / 2, p.Corners))
                {
                    var band = new List<double[]> {
                        new[] { s.X1 + nx * s.WidthLeft,  s.Y1 + ny * s.WidthLeft },
                        new[] { s.X2 + nx * s.WidthLeft,  s.Y2 + ny * s.WidthLeft },
                        new[] { s.X2 - nx * s.WidthRight, s.Y2 - ny * s.WidthRight },
                        new[] { s.X1 - nx * s.WidthRight, s.Y1 - ny * s.WidthRight } };
                    double a = Math.Atan2(dy, dx);
                    while (a > Math.PI / 4) a -= Math.PI / 2;
                    while (a <= -Math.PI / 4) a += Math.PI / 2;
                    List<double[]> clip = Clip(p.Corners, band);
                    // Pieces of area 100000 or less (e.g. 100x1000) are dropped.
                    if (clip.Count >= 3 && Math.Abs(PolyArea(clip)) > 100000)
                        pieces.Add(new Piece { Corners = clip, Angle = a });
                }
                continue;
            }
            double x0, x1, y0, y1;
            // For axis-aligned strips, AlongX decides the orientation. The offsets are taken at
            // the first endpoint, and Min/Max handle either running direction. Example: Y1 = 5000,
            // WidthLeft 600, WidthRight 400 running in +X (ny = 1) gives y from 4600 to 5600;
            // running in -X it gives 4400 to 5400.
            if (s.AlongX)
            {
                x0 = Math.Min(s.X1, s.X2); x1 = Math.Max(s.X1, s.X2);
                double a = s.Y1 + ny * s.WidthLeft, b = s.Y1 - ny * s.WidthRight;   // WidthLeft سمت ny مثبت
                y0 = Math.Min(a, b); y1 = Math.Max(a, b);
            }
            else
            {
                y0 = Math.Min(s.Y1, s.Y2); y1 = Math.Max(s.Y1, s.Y2);
                double a = s.X1 + nx * s.WidthLeft, b = s.X1 - nx * s.WidthRight;   // WidthRight سمت نگاتیو
                x0 = Math.Min(a, b); x1 = Math.Max(a, b);
            }
            // The rectangle is first trimmed to the panel's bounding box and dropped if under 100
            // across. It must have its centre inside the panel, and is then clipped to the real
            // outline so non-rectangular panels are respected.
            x0 = Math.Max(x0, box[0]); x1 = Math.Min(x1, box[2]);
            y0 = Math.Max(y0, box[1]); y1 = Math.Min(y1, box[3]);
            if (x1 - x0 < 100 || y1 - y0 < 100) continue;
            // وسطِ نوار داخلِ پانل باشد
            if (!InPoly((x0 + x1) / 2, (y0 + y1) / 2, p.Corners)) continue;
            // بُرش با محیطِ پانل
            List<double[]> cl = Clip(p.Corners, Quad(x0, y0, x1, y1));
            if (cl.Count >= 3 && Math.Abs(PolyArea(cl)) > 100000)            // حذفِ تکهٔ ریز
                pieces.Add(new Piece { Corners = cl, Angle = 0 });
        }
        // Fewer than two pieces returns null, so the caller falls back to Subtract.
        return pieces.Count >= 2 ? pieces : null;
    }

    /// <summary>برش با چندضلعی — سوترلند-هاجمن؛ هر دو محدب</summary>
    private static List<double[]> Clip(List<double[]> subject, List<double[]> clip)
    {
        // چندضلعیِ بُرش باید CCW باشد وگرنه پیرایش برعکس می‌شود
        if (PolyArea(clip) < 0) clip = clip.AsEnumerable().Reverse().ToList();
        // Sutherland–Hodgman: for each clip edge a→b, side > 0 means left of the edge, which is
        // inside once the clip polygon is counterclockwise. Points exactly on the edge count as
        // inside. The clip polygon must be convex; the loop stops early once nothing is left.
        List<double[]> outp = new List<double[]>(subject);
        for (int i = 0; i < clip.Count && outp.Count > 0; i++)
        {
            double[] a = clip[i], b = clip[(i + 1) % clip.Count];
            Func<double[], double> side = q => (b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]);
            var inner = outp; outp = new List<double[]>();
            for (int j = 0; j < inner.Count; j++)
            {
                double[] cur = inner[j], pre = inner[(j + inner.Count - 1) % inner.Count];
                double sc = side(cur), sp = side(pre);
                if (sc >= 0)
                { if (sp < 0) outp.Add(Cross(pre, cur, sp, sc)); outp.Add(cur); }
                else if (sp >= 0) outp.Add(Cross(pre, cur, sp, sc));
            }
        }
        // نقاطِ تکراری (وقتی بُرش از یک رأس رد شده)
        var clean = new List<double[]>();
        // Consecutive vertices within 1 (sum of |dx| and |dy|) are merged, and a last vertex that
        // repeats the first is removed.
        foreach (double[] q in outp)
            if (clean.Count == 0 || Math.Abs(clean[clean.Count - 1][0] - q[0]) + Math.Abs(clean[clean.Count - 1][1] - q[1]) > 1)
                clean.Add(q);
        if (clean.Count > 1 && Math.Abs(clean[0][0] - clean[clean.Count - 1][0]) + Math.Abs(clean[0][1] - clean[clean.Count - 1][1]) <= 1)
            clean.RemoveAt(clean.Count - 1);
        return clean;
    }
    /// <summary>
    /// The side value changes linearly along the edge, so t is where it reaches zero; e.g. sp = -2
    /// and sq = 6 give t = 0.25. Clip calls this only when the signs differ, so sp - sq is never
    /// zero.
    /// </summary>
    private static double[] Cross(double[] p, double[] q, double sp, double sq)
    {
        double t = sp / (sp - sq);
        return new[] { p[0] + (q[0] - p[0]) * t, p[1] + (q[1] - p[1]) * t };
    }

    /// <summary>
    /// Shoelace formula: positive for counterclockwise order, e.g. the unit square
    /// (0,0),(1,0),(1,1),(0,1) gives 1. Clip uses the sign and other callers use the absolute
    /// value.
    /// </summary>
    private static double PolyArea(List<double[]> pl)
    {
        double a = 0;
        for (int i = 0; i < pl.Count; i++)
        {
            double[] p = pl[i], q = pl[(i + 1) % pl.Count];
            a += p[0] * q[1] - q[0] * p[1];
        }
        return a / 2;
    }

    /// <summary>
    /// Returns [minX, minY, maxX, maxY].
    /// </summary>
    private static double[] Box(List<double[]> pl)
    {
        return new[] { pl.Min(q => q[0]), pl.Min(q => q[1]), pl.Max(q => q[0]), pl.Max(q => q[1]) };
    }

    private static double BoxArea(double[] b) { return Math.Max(0, b[2] - b[0]) * Math.Max(0, b[3] - b[1]); }

    /// <summary>
    /// True when box a lies inside box b, allowing 1 of slack on every side.
    /// </summary>
    private static bool Within(double[] a, double[] b)
    {
        return a[0] >= b[0] - 1 && a[1] >= b[1] - 1 && a[2] <= b[2] + 1 && a[3] <= b[3] + 1;
    }

    private static double Inter(double[] a, double[] b)
    {
        return BoxArea(new[] {
            Math.Max(a[0], b[0]), Math.Max(a[1], b[1]),
            Math.Min(a[2], b[2]), Math.Min(a[3], b[3]) });
    }

    /// <summary>
    /// بازشوها از جدولِ Null Area Object Connectivity (تا ۱۲ نقطه برای هر بازشو).
    /// </summary>
    private static List<List<double[]>> NullAreas(ControlContext ctx)
    {
        // Each row's corners are read from UniquePt1..12 (or Point1..12) and stop at the first
        // empty or unknown point, so an opening keeps only the points before that gap. Rows with
        // fewer than three points are dropped.
        var res = new List<List<double[]>>();
        Table nt = null;
        try { nt = ctx.Etabs.GetTable("Null Area Object Connectivity"); } catch (Exception) { }
        if (nt == null || nt.RowCount == 0) return res;

        Dictionary<string, double[]> xy = PointXY(ctx);
        for (int r = 0; r < nt.RowCount; r++)
        {
            var pl = new List<double[]>();
            for (int k = 1; k <= 12; k++)
            {
                string pid = Cell(nt, r, "UniquePt" + k, "Point" + k);
                double[] p;
                if (string.IsNullOrEmpty(pid) || !xy.TryGetValue(pid, out p)) break;
                pl.Add(p);
            }
            if (pl.Count >= 3) res.Add(pl);
        }
        return res;
    }

    /// <summary>
    /// A piece of a split panel: its outline and its angle in radians (zero for axis-aligned
    /// pieces).
    /// </summary>
    private class Piece
    {
        public List<double[]> Corners;
        public double Angle;
    }

    /// <summary>
    /// محیط منهایِ بازشوها ← مستطیل‌ها (x0, y0, x1, y1)؛ فقط برای محیط و بازشوهای
    /// راست‌گوشه، وگرنه null.
    /// </summary>
    private static List<double[]> Subtract(List<double[]> poly, List<List<double[]>> holes)
    {
        // فقط ضلع‌های افقی/قائم
        Func<List<double[]>, bool> ortho = pl => pl.Select((q, i) => new { a = q, b = pl[(i + 1) % pl.Count] })
            .All(e => Math.Abs(e.a[0] - e.b[0]) < 1 || Math.Abs(e.a[1] - e.b[1]) < 1);
        // Edges count as horizontal or vertical when one coordinate differs by less than 1;
        // anything else makes the split impossible.
        if (!ortho(poly) || holes.Any(h => !ortho(h))) return null;

        // مرزهایِ محیط و بازشوها
        var all = new List<List<double[]>> { poly };
        all.AddRange(holes);
        // Gives the sorted distinct x (or y) values of the outline and all openings; a value
        // within 1 of the last kept value is merged into it.
        Func<Func<double[], double>, List<double>> breaks = f =>
        {
            var raw = all.SelectMany(pl => pl.Select(f)).OrderBy(q => q).ToList();
            var u = new List<double>();
            foreach (double v in raw) if (u.Count == 0 || v - u[u.Count - 1] > 1) u.Add(v);
            return u;
        };
        List<double> xs = breaks(q => q[0]), ys = breaks(q => q[1]);
        var cells = new List<double[]>();
        // نوارهای هم‌عرض در ردیف‌های پیاپی به هم می‌پیوندند
        var pend = new Dictionary<string, double[]>();
        // Sweeps the grid row by row. Cells whose centre is inside the outline and outside every
        // opening are joined into runs of consecutive columns. A run with the same column span as
        // a pending rectangle from the row below extends it upward; pending rectangles that are
        // not continued are emitted. Example: a 0..10000 square with a 4000..6000 opening gives
        // four rectangles: a full-width bottom, two sides and a full-width top.
        for (int j = 0; j + 1 < ys.Count; j++)
        {
            double yc = (ys[j] + ys[j + 1]) / 2;
            var runs = new List<int[]>();
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                double xc = (xs[i] + xs[i + 1]) / 2;
                if (!InPoly(xc, yc, poly) || holes.Any(h => InPoly(xc, yc, h))) continue;
                if (runs.Count > 0 && runs[runs.Count - 1][1] == i) runs[runs.Count - 1][1] = i + 1;
                else runs.Add(new[] { i, i + 1 });
            }
            var now = new Dictionary<string, double[]>();
            foreach (int[] rn in runs)
            {
                string k = rn[0] + "," + rn[1];
                double[] cl;
                // The pending array is extended in place by raising its top edge (index 3).
                if (pend.TryGetValue(k, out cl)) { cl[3] = ys[j + 1]; pend.Remove(k); }
                else cl = new[] { xs[rn[0]], ys[j], xs[rn[1]], ys[j + 1] };
                now[k] = cl;
            }
            cells.AddRange(pend.Values);
            pend = now;
        }
        cells.AddRange(pend.Values);

        return cells;
    }

    /// <summary>
    /// Maps each point's unique name (case-insensitive) to its X and Y. A later duplicate row
    /// overwrites an earlier one, and an unparsable coordinate reads as 0.
    /// </summary>
    private static Dictionary<string, double[]> PointXY(ControlContext ctx)
    {
        var xy = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        Table pc = null;
        try { pc = ctx.Etabs.GetTable("Point Object Connectivity"); } catch (Exception) { }
        if (pc == null) return xy;
        for (int r = 0; r < pc.RowCount; r++)
            xy[Cell(pc, r, "UniqueName", "Unique Name")] = new[] { Num(pc, r, "X"), Num(pc, r, "Y") };
        return xy;
    }

    /// <summary>
    /// Even-odd ray casting toward +x: each crossed edge flips inside. A point exactly on an edge
    /// may fall either way.
    /// </summary>
    public static bool InPoly(double x, double y, List<double[]> poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            double xi = poly[i][0], yi = poly[i][1];
            double xj = poly[j][0], yj = poly[j][1];
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Case-insensitive equality; a null only equals another null.
    /// </summary>
    private static bool Is(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the boxes intersect or the gap between them is at most tol on both axes.
    /// </summary>
    private static bool Overlap(double[] a, double[] b, double tol)
    {
        return a[0] <= b[2] + tol && b[0] <= a[2] + tol && a[1] <= b[3] + tol && b[1] <= a[3] + tol;
    }

    /// <summary>
    /// Returns the trimmed value from the first listed column that exists and is non-empty in row
    /// r, or "" if none is.
    /// </summary>
    private static string Cell(Table t, int r, params string[] cols)
    {
        foreach (string c in cols)
            if (t.Has(c))
            {
                string v = t.Get(r, c);
                if (!string.IsNullOrEmpty(v)) return v.Trim();
            }
        return "";
    }

    /// <summary>
    /// Parsing uses the invariant culture, and any failure yields 0, which the callers treat as
    /// missing (e.g. a dimension ≤ 0 is skipped).
    /// </summary>
    private static double Num(Table t, int r, params string[] cols)
    {
        double d;
        return double.TryParse(Cell(t, r, cols), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0.0;
    }
}
