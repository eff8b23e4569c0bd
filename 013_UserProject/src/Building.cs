/*
 * Builds the structural model from per-story plan sheets and derives each story's gravity loads.
 * Assemble proposes or snaps beams once on the reference sheet and sizes columns, beams and walls
 * from the template. It fixes one joist direction for all stories, then walks the story
 * definitions in order. Each story is clipped to its own footprint, split into floor and
 * cantilever zones against the story before it, and given IsNone beams on unsupported edges. It is
 * then checked and loaded through Loads, which fills zone area loads and adds beam line loads
 * through Apply and the drift code. Stories is built in the same order as the definitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// «ساختمان»: همهٔ طبقات با عرصه، ستون، دیوار، تیر و بارهای هر طبقه.
/// </summary>
public partial class Building
{
    /// <summary>
    /// Columns and Walls hold the input lists themselves, so per-story filtering shares these same
    /// objects.
    /// </summary>
    public List<Column> Columns;
    public List<ShearWall> Walls;
    public List<Beam> GridBeams;          // beams proposed on the reference story
    public Raster Grid;
    public SheetPlan Ground;              // ground-story sheet, else the reference sheet
    public ParkingResult Parking;
    /// <summary>
    /// The joist angle is in degrees: 0 runs along X and 90 along Y.
    /// </summary>
    public double JoistAngleDeg, JoistSpan, RampSD = 1.5;
    public P JoistSpanAt;
    public string BaseStoryName;
    public List<StoryModel> Stories = new List<StoryModel>();
    public SoilDesign Soil;
    public string RoofStoryName;
    public List<string> Notes = new List<string>();
    public List<Warning> Warnings = new List<Warning>();
    public List<string> PenthouseStoryNames = new List<string>();
    // شبکه‌های محور
    public List<Tuple<Seg, string>> Grids = new List<Tuple<Seg, string>>();

    // ---- helpers ----
    /// <summary>عرصهٔ طبقه را از روی شیت طبقه می‌سازد؛ نبودِ شیت ← عرصهٔ خالی.</summary>
    public Raster Resample(SheetPlan s)
    {
        // A grid cell is set to 1 when the sheet core is nonzero at the cell's world point; a null
        // sheet or core gives the blank raster.
        var rr = Grid.Blank();
        if (s == null || s.Core == null) return rr;
        for (int yy = 0; yy < Grid.H; yy++) for (int xx = 0; xx < Grid.W; xx++) if (s.Core.At(Grid.World(xx, yy)) != 0) rr.Px[yy * Grid.W + xx] = 1;
        return rr;
    }

    /// <summary>ساختمان را از روی همهٔ طبقه‌ها می‌سازد و بارها و امتحان را برحسبِ طبقه ثبت می‌کند.</summary>
    public static Building Assemble(Dictionary<int, SheetPlan> sheets, int refSheet, int groundSheet,
        List<StoryDef> defs, List<Column> cols, List<ShearWall> walls, List<Seg> userBeams,
        double maxSpan, LoadInputs li, Template tpl, string joistMode, string defaultColumn, Action<string> log)
    {
        var B = new Building { Columns = cols, Walls = walls };
        // The raster spans every sheet from −2 to width+2 and height+2 in 0.10 m cells, so all
        // story rasters share one index layout.
        double gw = sheets.Values.Max(s => s.Width), gh = sheets.Values.Max(s => s.Height);
        B.Grid = new Raster(-2, -2, gw + 2, gh + 2, 0.10);
        SheetPlan refSp; sheets.TryGetValue(refSheet, out refSp);
        SheetPlan groundSp; sheets.TryGetValue(groundSheet, out groundSp);
        // A missing ground sheet falls back to the reference sheet; if that is also missing,
        // Resample gives an empty core.
        B.Ground = groundSp ?? refSp;
        var refCore = B.Resample(refSp);
        // === تیرها؛ پیشنهاد همسایگیِ ستون‌ها، یا لایهٔ دستیِ FORG-BEAM اگر کاربر کشیده باشد ===
        B.GridBeams = (userBeams != null && userBeams.Count > 0)
            ? Framing.SnapUserBeams(userBeams, cols, walls) : Framing.ProposeBeams(cols, walls, refCore, maxSpan);
        log(userBeams != null && userBeams.Count > 0
            ? "تیرها از لایهٔ FORG-BEAM ِ کاربر: " + B.GridBeams.Count : "تیرهای پیشنهادی بینِ ستون‌های همسایه: " + B.GridBeams.Count);
        // Continuity is marked before sizing because BeamMinDepth reads ContinuousEnds.
        Framing.MarkContinuity(B.GridBeams);
        foreach (var col in cols)
        {
            // Columns are sized before beams because the beam pick uses the smaller side of the
            // columns at either end; columns already Sized keep their dimensions.
            FrameSec sc = tpl != null ? tpl.PickColumn(col, defaultColumn, B.Notes) : null;
            col.Section = sc != null ? sc.Name : null;
            if (sc != null && !col.Sized) { col.B = sc.Width; col.H = sc.Depth; }
        }
        foreach (var bm in B.GridBeams)
        {
            // The minimum depth from span, end continuity and Fy, with pc as 0 when no column sits
            // at either end, feeds the template's beam pick.
            double need = Codes.BeamMinDepth(bm.Span, bm.ContinuousEnds, false, li.Fy);
            double pc = cols.Where(c => Geo.Dist(c.C, bm.A) < 0.05 || Geo.Dist(c.C, bm.B) < 0.05)
                            .Select(c => Math.Min(c.B, c.H)).DefaultIfEmpty(0).Min();
            FrameSec sb = tpl != null ? tpl.PickBeam(bm, need, pc, B.Notes) : null;
            bm.Section = sb != null ? sb.Name : null;
        }
        // عمقِ تیر از همان مقطع (پیش‌فرض ۰٫۵۰)
        Func<Beam, double> depthOf = bm => { var fb = tpl == null ? null : tpl.Frames.FirstOrDefault(f => f.Name == bm.Section); return fb != null ? fb.Depth : 0.50; };
        // Wall properties are picked from the template by thickness alone.
        foreach (var wl in walls) { var ap = tpl != null ? tpl.PickWall(wl.T) : null; wl.Prop = ap != null ? ap.Name : null; }

        // The joist angle and its largest span come from the reference-story beams only.
        B.JoistAngleDeg = JoistAngle(B.GridBeams, joistMode);
        B.JoistSpan = Framing.JoistSpan(B.GridBeams, walls, refCore, B.JoistAngleDeg, out P joistPt); B.JoistSpanAt = joistPt;
        log(string.Format(CultureInfo.InvariantCulture, "تیرچه در راستای {0:0}°؛ بزرگ‌ترین دهانهٔ تیرچه {1:0.00} متر (نزدیکِ {2:0.0}، {3:0.0}).",
            B.JoistAngleDeg, B.JoistSpan, joistPt.X, joistPt.Y));

        // === هر طبقه: استخراج از شیت، فیلتر به درونِ عرصهٔ خود ===
        var gridRaster = B.Resample(B.Ground);
        // pairId numbers the IsNone edge beams and moves past each story's count, so numbers are
        // not reused between stories.
        int pairId = 1000;
        // Definitions must run bottom to top. gridRaster starts as the ground core and, after each
        // story, becomes that story's core, serving as Below for the next.
        for (int k = 0; k < defs.Count; k++)
        {
            var def = defs[k];
            SheetPlan sp; sheets.TryGetValue(def.Sheet, out sp);
            // A missing sheet reuses the reference sheet and leaves a note.
            if (sp == null) { sp = refSp; B.Notes.Add(def.Name + ": شیتِ " + def.Sheet + " پیدا نشد — شیتِ مرجع به کار رفت."); }
            var sm = new StoryModel { Def = def, Sheet = sp, Core = B.Resample(sp), Below = gridRaster };
            // Columns and walls are kept inside the core dilated by 4 cells (0.4 m). Beams need
            // both ends within 5 cm of a kept node and their midpoint in that dilated core.
            var coreDil = sm.Core.Dilate(4);
            sm.Columns = cols.Where(c => coreDil.At(c.C) != 0).ToList();
            sm.Walls = walls.Where(w => coreDil.At(w.A) != 0 && coreDil.At(w.B) != 0).ToList();
            var nodes = sm.Columns.Select(c => c.C).Concat(sm.Walls.SelectMany(w => new[] { w.A, w.B })).ToList();
            sm.Beams = B.GridBeams.Where(x => nodes.Any(n => Geo.Dist(n, x.A) < 0.05) && nodes.Any(n => Geo.Dist(n, x.B) < 0.05)
                                              && coreDil.At(new P((x.A.X + x.B.X) / 2, (x.A.Y + x.B.Y) / 2)) != 0).ToList();
            // دالِ روی طبقهٔ زیرین = کف یا بام؛ بیرون‌زدگی از طبقهٔ زیرین = کنسول.
            Raster slabRast = sm.Core.And(gridRaster.Dilate(3));
            // Slab is core over the story below dilated by 3 cells. The rest, after erode 2 then
            // dilate 2 removes slivers, is cantilever; rings under 2 m² (slab) or 1 m²
            // (cantilever) are ignored.
            Raster conRast = sm.Core.AndNot(gridRaster.Dilate(3)).Erode(2).Dilate(2);
            foreach (var rg in slabRast.Rings(0.12).Where(r => !r.IsHole && r.Area >= 2.0))
                sm.Zones.Add(new SlabZone { Poly = Geo.MakeSimple(rg.Points, 0.03), Kind = def.Roof ? "roof" : "floor" });
            foreach (var rg in conRast.Rings(0.12).Where(r => !r.IsHole && r.Area >= 1.0))
                sm.Zones.Add(new SlabZone { Poly = Geo.MakeSimple(rg.Points, 0.03), Kind = def.Roof ? "roofConsole" : "console" });
            // Stair boxes and shafts become openings of the story.
            foreach (var stp in sp.Stairs) sm.Openings.Add(stp.Box);
            foreach (var sh in sp.Shafts) sm.Openings.Add(sh);
            // لبه‌های دال و بازشوها که تیر ندارند: تیرِ مجازیِ بی‌تیر.
            var voidEdges = Framing.NoneEdges(sm.Core.Rings(0.12).Where(r => !r.IsHole).ToList(), sm.Beams, sm.Walls, pairId,
                "لبهٔ دالِ بی‌تیر");
            // Opening edges are checked against the real beams plus the slab-edge IsNone beams
            // just made.
            var openRings = sm.Openings.Select(o => new Ring { Points = o }).ToList();
            voidEdges.AddRange(Framing.NoneEdges(openRings, sm.Beams.Concat(voidEdges).ToList(), sm.Walls, pairId + voidEdges.Count,
                "لبهٔ بازشو"));
            pairId += voidEdges.Count + 1;
            sm.Beams.AddRange(voidEdges);
            var uncovered = new List<P>();
            // Points sampled every 5 cells (0.5 m) inside the core and outside all openings are
            // handed to Framing.Check.
            for (int yy = 0; yy < B.Grid.H; yy += 5)
                for (int xx = 0; xx < B.Grid.W; xx += 5)
                    if (sm.Core.Px[yy * B.Grid.W + xx] != 0) { var p = B.Grid.World(xx, yy); if (!sm.Openings.Any(o => Geo.InPolygon(o, p))) uncovered.Add(p); }
            sm.Warnings.AddRange(Framing.Check(sm.Columns, sm.Walls, sm.Beams, sm.Core.Dilate(1), maxSpan, uncovered));
            // Loads runs before the story is added, so inside it b.Stories[k−1] is the previous
            // story.
            Loads(B, sm, k, defs, sheets, li, depthOf, log);
            B.Stories.Add(sm);
            gridRaster = sm.Core;
        }
        // ستونی که در طبقهٔ پایین نیست: هشدارِ ستونِ منقطع
        for (int k = 1; k < B.Stories.Count; k++)
            foreach (var col in B.Stories[k].Columns)
                if (!B.Stories[k - 1].Columns.Contains(col))
                    B.Stories[k].Warnings.Add(new Warning(col.C, col.Label + ": ستون در طبقهٔ پایین نیست (ستونِ منقطع — تیرِ انتقالی لازم)"));

        return B;
    }

    /// <summary>زاویهٔ تیرچه: X یا Y از کاربر؛ وگرنه از دو راستای پرشمارِ تیرها، راستایی که میانهٔ دهانه‌اش کوتاه‌تر است.</summary>
    private static double JoistAngle(List<Beam> beams, string mode)
    {
        // An explicit X or Y mode wins. Otherwise real beams are binned to the nearest 5° modulo
        // 180 (92° falls in 90), and of the two largest bins the one with the shorter median span
        // is chosen. With no real beams the angle is 0.
        if (mode == "X") return 0; if (mode == "Y") return 90;
        var al = beams.Where(x => !x.IsNone).ToList();
        if (al.Count == 0) return 0;
        var grp = al.GroupBy(x => (int)(Math.Round(new Seg(x.A, x.B).Angle * 180 / Math.PI / 5) * 5 % 180))
            .OrderByDescending(g => g.Count()).Take(2).ToList();
        if (grp.Count < 2) return grp[0].Key;
        double m0 = Median(grp[0].Select(x => x.Span)), m1 = Median(grp[1].Select(x => x.Span));
        return m0 <= m1 ? grp[0].Key : grp[1].Key;
    }
    /// <summary>
    /// Upper median for even counts; an empty set gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> v) { var s = v.OrderBy(x => x).ToList(); return s.Count == 0 ? 0 : s[s.Count / 2]; }

    /// <summary>بارهای یک طبقه: دیوارها، عرصه‌ها، جان‌پناه و برفِ بام، پله.</summary>
    private static void Loads(Building b, StoryModel sm, int k, List<StoryDef> defs,
        Dictionary<int, SheetPlan> sheets, LoadInputs li, Func<Beam, double> depthOf, Action<string> log)
    {
        var ci = CultureInfo.InvariantCulture;
        var def = sm.Def;
        // A positive live-load override replaces the occupancy value.
        var live = li.LiveOverride > 0 ? new CodeValue(li.LiveOverride, "ورودی کاربر") : Codes.LiveFor(li.Occupancy);
        // below is the next definition's height, and 0 on the last story, so no wall or partition
        // loads are placed there.
        double below = k + 1 < defs.Count ? defs[k + 1].Height : 0;   // ارتفاع به کف طبقهٔ بالا
        // Wall heights subtract the deepest real beam on the story, or 0.5 m when there is none.
        double depth = sm.Beams.Where(x => !x.IsNone).Select(depthOf).DefaultIfEmpty(0.5).Max();
        var e = sm.Sheet;
        // وزنِ واحدِ سطحِ دیوارِ بیرونی
        double wExt = Codes.WallWeight(ExtThickness(e), li.ExtMaterial, li.PlasterCm, li.StoneCm, li.StoneMortarCm, li.Stone);
        // Edges of every outer ring of the story core feed the wall, parapet and drift loads.
        var edges = sm.Core.Rings(0.12).Where(r => !r.IsHole).SelectMany(r => Edges(r.Points)).ToList();
        double partition = 0;
        if (!def.Roof && below > 0)
        {
            // --- دیوارِ بیرونی ---
            double hLow = Math.Max(0, below - depth);
            foreach (var ed in edges)
            {
                double L = Geo.Dist(ed.A, ed.B); if (L < 0.30) continue;
                // Window length sums windows with both ends within 0.5 m of the edge.
                double winL = e.Walls.Where(w => w.IsWindow && Geo.SegDist(w.A, ed.A, ed.B) < 0.5 && Geo.SegDist(w.B, ed.A, ed.B) < 0.5).Sum(w => w.Length);
                // لبهٔ بی‌دیوار و بی‌پنجره: اگر لبهٔ کنسول باشد، لبهٔ آزادِ بالکن است.
                bool gap = !e.Walls.Any(w => !w.IsWindow && w.T >= 0.12 && Geo.SegDist(new P((w.A.X + w.B.X) / 2, (w.A.Y + w.B.Y) / 2), ed.A, ed.B) < 0.5) && winL <= 0;
                // An edge with no wall of at least 0.12 m and no window near it is open. It takes
                // balcony loads only when a cantilever zone edge lies within 0.3 m of its
                // midpoint, and it never takes the wall load.
                if (gap)
                {
                    var mmp = new P((ed.A.X + ed.B.X) / 2, (ed.A.Y + ed.B.Y) / 2);
                    if (sm.Zones.Any(z => z.Kind == "console" && Edges(z.Poly).Any(ze => Geo.SegDist(mmp, ze.A, ze.B) < 0.3))) BalconyEdge(b, sm, ed, li, wExt);
                    continue;
                }
                // alone is the window share of the wall area, capped at 1. A 5 m edge with a 2.8 m
                // height and 2 m of windows 1.4 m high gives 2.8/14 = 0.2, so 80 % of the wall
                // weight is applied.
                double alone = hLow > 0 ? Math.Min(1.0, winL * li.WindowHeight / (L * hLow)) : 0;
                double knee = wExt * hLow * (1 - alone);
                Apply(b, sm, ed, "D", knee, string.Format(ci, "دیوارِ بیرونی {0:0.00}kN/m²×{1:0.00}m×(۱−{2:0.00} پنجره) — {3}",
                    wExt, hLow, alone, "مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات)"), "ext");
            }
            // --- دیوارِ داخلی ---
            double sum = 0;
            foreach (var w in e.Walls.Where(x => !x.IsWindow))
            {
                var mid = new P((w.A.X + w.B.X) / 2, (w.A.Y + w.B.Y) / 2);
                // Walls with a midpoint within 0.5 m of a story edge count as exterior and are
                // skipped, as are walls outside the core.
                if (edges.Any(ed => Geo.SegDist(mid, ed.A, ed.B) < 0.5)) continue;
                if (sm.Core.At(mid) == 0) continue;
                double wt = Codes.WallWeight(w.T, li.IntMaterial, li.PlasterCm, 0, 0, null);
                // Walls up to the heavy limit are pooled into a uniform partition load; heavier
                // walls load beams directly as line loads.
                if (wt <= Codes.HeavyWallLimit.Value) sum += wt * hLow * w.Length;
                else Apply(b, sm, new Seg(w.A, w.B), "D", wt * hLow, string.Format(ci, "دیوارِ داخلیِ سنگین {0:0.00}kN/m² > ۲ — {1}", wt, Codes.HeavyWallLimit.Ref), "int");
            }
            double reachable = sm.Zones.Sum(z => z.Area);
            // The pooled weight is spread over the total zone area, with the code minimum as a
            // floor.
            if (reachable > 0) partition = Math.Max(Codes.PartitionMin.Value, sum / reachable);
        }
        foreach (var z in sm.Zones)
            switch (z.Kind)
            {
                case "floor":
                    z.Loads["SD"] = li.FloorSD;
                    z.Refs.Add("کف‌سازی: " + li.FloorSD.ToString("0.00", ci) + " kN/m² (مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات))");
                    // Live load is stored under LR or L depending on whether Codes marks it
                    // reducible.
                    z.Loads[Codes.Reducible(live.Value, false) ? "LR" : "L"] = live.Value;
                    z.Refs.Add("زنده " + live.Value.ToString("0.0", ci) + " — " + live.Ref);
                    // The partition load is added only to floors whose live load is at most 4.
                    if (partition > 0 && live.Value <= 4)
                    { z.Loads["PART"] = partition; z.Refs.Add("تیغه " + partition.ToString("0.00", ci) + " — " + Codes.PartitionMin.Ref); }
                    break;
                case "console":
                    z.Loads["SD"] = li.FloorSD;
                    double balL = Codes.BalconyLive(live.Value);
                    z.Loads["L"] = balL; z.Refs.Add("زندهٔ بالکن " + balL.ToString("0.0", ci) + " — مبحث ۶ جدول ۶-۵-۱ ردیف ۳-۶ (بالکن: ۱٫۵ برابر اتاق مجاور، حداکثر ۵)");
                    break;
                case "roof": case "roofConsole":
                {
                    z.Loads["SD"] = li.RoofSD; z.Refs.Add("بام: " + li.RoofSD.ToString("0.00", ci) + " kN/m² (مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات))");
                    double liveR = Codes.LiveRoof.Value;
                    // Roof cantilevers take 1.5 times roof live load only when the user chooses
                    // it.
                    if (z.Kind == "roofConsole" && li.RoofConsoleAsBalcony) { liveR *= 1.5; z.Refs.Add("کنسولِ بام ۱٫۵ برابر — ورودی کاربر"); }
                    z.Loads["LROOF"] = liveR; z.Refs.Add("زندهٔ بام " + liveR.ToString("0.00", ci) + " — " + Codes.LiveRoof.Ref);
                    double snow = RoofSnow(li);
                    if (snow > 0) { z.Loads["S"] = snow; z.Refs.Add("برف " + snow.ToString("0.00", ci) + " (منطقهٔ " + li.SnowZone + ") — مبحث ۶ رابطهٔ ۶-۷-۱ (Pr = Is·Cn·Ch·Cs·Ps) و بند ۶-۷-۳"); }
                    break;
                }
            }
        if (def.Roof)
        {
            // Window lengths for the wall under the roof come from the previous story's sheet, or
            // from the roof's own sheet when it is the first story.
            var belowSheet = k > 0 ? b.Stories[k - 1].Sheet : e;
            // hUp is the wall height under the roof. Half its weight, net of windows, is stored
            // under the MASS role only.
            double hUp = Math.Max(0, def.Height - depth);
            foreach (var ed in edges)
            {
                double L = Geo.Dist(ed.A, ed.B); if (L < 0.30) continue;
                // The parapet dead load is placed on every roof edge of at least 0.30 m.
                Apply(b, sm, ed, "D", wExt * li.ParapetHeight, string.Format(ci, "جان‌پناه {0:0.00}m × {1:0.00}kN/m²", li.ParapetHeight, wExt), "parapet");
                double winL = belowSheet.Walls.Where(w => w.IsWindow && Geo.SegDist(w.A, ed.A, ed.B) < 0.5).Sum(w => w.Length);
                double alone = hUp > 0 ? Math.Min(1.0, winL * li.WindowHeight / (L * hUp)) : 0;
                Apply(b, sm, ed, "MASS", 0.5 * wExt * hUp * (1 - alone), "نصفِ دیوارِ زیرِ بام (فقط جرمِ لرزه‌ای، الگوی MASS)", "mass");
            }
            // Drift is called here without penthouse walls, so only the parapet pass can place
            // loads.
            SnowDriftAtParapet(b, sm, edges, li, log);
        }
        // پله: مرده (ورودی کاربر) و زنده روی لبه‌های تکیه‌گاه
        foreach (var st in e.Stairs)
        {
            var box = st.Box; double area = Geo.Area(box);
            // Supporting sides are box edges within 20° of the tread angle; a stair with none gets
            // no load.
            var sides = Edges(box).Where(se => PlanReader.AngDiff(new Seg(se.A, se.B).Angle, st.TreadAngle) < 20 * Math.PI / 180).ToList();
            if (sides.Count == 0) continue;
            foreach (var sd in sides)
            {
                double len = Geo.Dist(sd.A, sd.B);
                // Each side gets intensity × area ÷ sides ÷ side length. For example, 6 m² on two
                // 3 m sides gives each side one unit of intensity per metre.
                if (li.StairDead > 0) Apply(b, sm, sd, "D", li.StairDead * area / sides.Count / len, "مردهٔ پله (ورودی کاربر) × سطح ÷ لبه‌های تکیه‌گاه", "stair");
                Apply(b, sm, sd, "L", Codes.LiveStair.Value * area / sides.Count / len, "زندهٔ پله — " + Codes.LiveStair.Ref, "stair");
            }
        }
    }
    /// <summary>برفِ بام: Is·Cn·Ch·Cs·Ps به‌اضافهٔ بارِ باران روی برف.</summary>
    public static double RoofSnow(LoadInputs li) { double cn = li.SnowZone <= 3 ? 1.0 : li.SnowCn; return li.SnowIs * cn * li.SnowCh * 1.0 * Codes.SnowPs(li.SnowZone) + Codes.RainOnSnow(li.SnowZone); }
}
