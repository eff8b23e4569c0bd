/*
 * Builds a complete ETABS steel model from plan sheets and option settings in one pass. It resets
 * the model to kN-m units, creates materials, sections and gravity load patterns, and defines the
 * stories. It then walks the stories from the bottom up, adding columns, main beams, brace bays,
 * shear walls, and slabs with their secondary beams and openings at each level. Each story uses
 * the sheet chosen by MapSheetsToStories, and the running elevation zPrev links one story's top to
 * the next story's bottom. Base joints are fixed only after all objects exist, and the counts
 * gathered in SteelBuildStats feed the closing log line and a warning when a braced system
 * produced no braces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

/// <summary>
/// ساخت اسکلت فولادی در ETABS:
///   ستون‌ها، تیر اصلی صلب/مفصلی، تیر فرعی، مهاربند
///   (ضربدری/تک قطری/هفت/واگرا با پیوند میانی)، دیوار برشی، بازشو،
///   دال و بارهای ثقلی خودکار (ساختمان اداری/درمانی/تجاری).
/// </summary>
public static class SteelModelBuilder
{
    /// <summary>
    /// Order matters here: load patterns must exist before any frame or area load is assigned, and
    /// stories must be set before objects are placed at their elevations. Returns the stats object
    /// filled with counts, heights and story names.
    /// </summary>
    public static SteelBuildStats Build(cSapModel sap, List<SteelStructSheet> sheets, SteelModelOptions opt, Action<string> log)
    {
        var stats = new SteelBuildStats { StoryCount = opt.StoryCount };

        // Unlocking and reinitializing discards whatever model was open; all later coordinates and
        // loads are in kN, m and degrees Celsius.
        sap.SetModelIsLocked(false);
        sap.InitializeNewModel(eUnits.kN_m_C);
        sap.File.NewBlank();
        sap.SetPresentUnits(eUnits.kN_m_C);

        SteelMaterialsAndSections.CreateAll(sap, opt.SteelGradeColumns, opt.SteelGradeBeams, log);
        EnsureGravityPatterns(sap);

        // ---- طبقات ----
        int ns = Math.Max(1, opt.StoryCount);
        // Parallel arrays in the shape SetStories_2 expects, one entry per story from the bottom
        // up.
        string[] names = new string[ns];
        double[] heights = new double[ns];
        bool[] master = new bool[ns];
        string[] similarTo = new string[ns];
        bool[] splice = new bool[ns];
        double[] spliceH = new double[ns];
        int[] colour = new int[ns];
        List<SteelStructSheet> mapped = MapSheetsToStories(sheets, ns);
        double total = 0;
        for (int i = 0; i < ns; i++)
        {
            names[i] = "Story" + (i + 1);
            // An explicit height is used only if it exceeds 1.5 m, otherwise 3.2 m is used; for
            // example a StoryHeights entry of 1.2 falls back to 3.2.
            double h = opt.StoryHeights != null && i < opt.StoryHeights.Length && opt.StoryHeights[i] > 1.5 ? opt.StoryHeights[i] : 3.2;
            // A sheet's own height replaces that value only when StoryHeights has no entry for
            // this index, so any array entry, even one that fell back to 3.2, wins over the sheet.
            if (!double.IsNaN(mapped[i].HeightOverride) && (opt.StoryHeights == null || i >= opt.StoryHeights.Length)) h = mapped[i].HeightOverride;
            heights[i] = h;
            total += h;
            // Only the first story is a master story and none is marked similar, so each story
            // keeps its own objects.
            master[i] = (i == 0);
            similarTo[i] = "None";
            splice[i] = false; spliceH[i] = 0; colour[i] = 0;
        }
        // Stories start at base elevation 0, which FixBaseJoints relies on when it looks for
        // joints near z = 0.
        sap.Story.SetStories_2(0, ns, ref names, ref heights, ref master, ref similarTo, ref splice, ref spliceH, ref colour);
        stats.StoryNames.AddRange(names);
        stats.TotalHeightM = total;
        stats.BaseStoryName = names[0];
        stats.RoofStoryName = names[ns - 1];

        // دیافراگم صلب طبقه
        sap.Diaphragm.SetDiaphragm("D1", false);

        // ---- سیستم‌های لرزه‌بر دو راستا ----
        SteelSystemSpec sx = SteelStandard2800.GetSpec(opt.SystemX);
        // sx governs beams that run mostly along X, and sy governs those along Y.
        SteelSystemSpec sy = SteelStandard2800.GetSpec(opt.SystemY);
        // Passed to the brace section picker: true when the column family name contains BOX in any
        // letter case, false for a null family.
        bool brPipe = (opt.ColumnSectionFamily ?? "").ToUpperInvariant().Contains("BOX");
        string slabProp = SteelMaterialsAndSections.PickSlabProp(opt.FloorSystem);

        // Both values are area loads in kN/m², used below on typical floors and on the roof
        // respectively.
        double LL = LiveLoadByOccupancy(opt.Occupancy);
        double Snow = SnowLoadByZone(opt.SnowZone);

        // zPrev is the bottom of the current story; it starts at the base and is advanced at the
        // end of each pass.
        double zPrev = 0;
        for (int ed = 0; ed < ns; ed++)
        {
            double tHeight = heights[ed];
            double zTop = zPrev + tHeight;
            bool roof = (ed == ns - 1);
            SteelStructSheet sheet = mapped[ed];

            // Column and brace sections are chosen per story index, so they can change with
            // height.
            string colSec = SteelMaterialsAndSections.PickColumnSection(opt.ColumnSectionFamily, ed, ns);
            string braceSec = SteelMaterialsAndSections.PickBraceSection(ed, ns, brPipe);

            // --- ستون‌ها (قائم، از تراز پایین تا بالا) ---
            foreach (PlanColumn col in sheet.Columns)
            {
                string fn = "";
                // Each column runs vertically between the two levels at the column centre; a
                // nonzero return means ETABS did not create the frame, and it is then not counted.
                int ret = sap.FrameObj.AddByCoord(col.Center.X, col.Center.Y, zPrev, col.Center.X, col.Center.Y, zTop, ref fn, colSec, "", "Global");
                if (ret == 0)
                {
                    stats.ColumnsCreated++;
                    // Rotations of 1 degree or less are ignored and the default local axes are
                    // kept.
                    if (Math.Abs(col.AngleDeg) > 1.0) sap.FrameObj.SetLocalAxes(fn, col.AngleDeg, eItemType.Objects);
                }
            }

            // --- تیر اصلی: طول دهانه → مقطع از جدول؛ صلب یا مفصلی ---
            bool anyBracedSystem = (IsEbfMode(opt.BraceConfig) || sx.IsEbf || sy.IsEbf);
            // anyBracedSystem is true only when eccentric bracing is selected, either by the brace
            // configuration keyword or by either direction's system spec. A beam over a concentric
            // brace bay therefore follows the moment-resisting rule alone.
            foreach (PlanBeam bm in sheet.Beams)
            {
                double L = bm.A.Dist(bm.B);
                // Beams shorter than 0.25 m are skipped.
                if (L < 0.25) continue;
                // Direction comes from the larger coordinate change; a 45-degree beam counts as X
                // because of the >= comparison.
                bool isX = Math.Abs(bm.B.X - bm.A.X) >= Math.Abs(bm.B.Y - bm.A.Y);
                // تیر صلب اگر سیستم لرزه‌ای همان راستا قاب خمشی باشد یا دهانه مهاربندی واگرا باشد
                bool stiff = (isX ? sx.IsMomentResisting : sy.IsMomentResisting);
                // A beam counts as lying along a brace bay when both of its ends match the bay's
                // ends within 0.35 m, in either order.
                bool braceAlongCandidate = sheet.BraceBays.Any(br => IsSameSegment(bm.A, bm.B, br.A, br.B, 0.35));
                string secName = SteelMaterialsAndSections.PickMainBeamSection(L, stiff);
                string fn = "";
                int ret = sap.FrameObj.AddByCoord(bm.A.X, bm.A.Y, zTop, bm.B.X, bm.B.Y, zTop, ref fn, secName, "", "Global");
                if (ret == 0)
                {
                    stats.MainBeamsCreated++;
                    // The beam stays continuous when its direction is moment-resisting, or when it
                    // spans a brace bay under eccentric bracing; every other main beam gets moment
                    // releases at both ends.
                    if (!(stiff || (braceAlongCandidate && anyBracedSystem)))
                    {
                        // تیر ثقلی: دو انتها مفصلی
                        SetPinnedEnds(sap, fn);
                        stats.PinnedMainBeamsCount++;
                    }
                    else
                    {
                        stats.MomentBeamsCount++;
                    }

                    // بار نمای پیرامونی
                    if (bm.Kind == "ext" && opt.CladdingLoad > 0)
                    {
                        // On the roof the line load is the option value times 1.1; elsewhere it is
                        // the option value times the story height. For example, 2.0 on a 3.2 m
                        // story gives 6.4.
                        double q = roof ? opt.CladdingLoad * 1.1 : opt.CladdingLoad * tHeight;
                        // Load type 1 is force and direction 10 is gravity. The load is applied
                        // uniformly over the relative length 0 to 1 in the CLAD pattern and
                        // replaces any earlier CLAD load on the frame.
                        sap.FrameObj.SetLoadDistributed(fn, "CLAD", 1, 10, 0.0, 1.0, q, q, "Global", true, false, eItemType.Objects);
                    }
                }
            }

            // --- مهاربندها ---
            foreach (PlanBraceBay bc in sheet.BraceBays)
            {
                // Adds the number of brace frames actually created in the bay, from zero to two.
                int c = AddBraceBay(sap, bc.A, bc.B, zPrev, zTop, braceSec, opt.BraceConfig, opt.EbfLinkLengthM);
                stats.BracesCreated += c;
            }

            // --- دیوار برشی ---
            if (sheet.ShearWalls.Count > 0)
            {
                // The same wall property, a 0.25 m thin shell of material C25, is redefined for
                // every story that has walls.
                sap.PropArea.SetWall("W25", eWallPropType.Specified, eShellType.ShellThin, "C25", 0.25, -1, "", "");
                foreach (PlanWall wa in sheet.ShearWalls)
                {
                    // The corners go A and B at the bottom, then B and A at the top, so the four
                    // points trace the wall outline without crossing.
                    double[] px = new double[] { wa.A.X, wa.B.X, wa.B.X, wa.A.X };
                    double[] py = new double[] { wa.A.Y, wa.B.Y, wa.B.Y, wa.A.Y };
                    double[] pz = new double[] { zPrev, zPrev, zTop, zTop };
                    string fn = "";
                    if (sap.AreaObj.AddByCoord(4, ref px, ref py, ref pz, ref fn, "W25", "", "Global") == 0) stats.WallsCreated++;
                }
            }

            // --- دال سقف (+ تیرهای فرعی) + بارهای ثقلی ---
            foreach (PlanSlab sl in sheet.Slabs)
            {
                // Polygons with fewer than three vertices are skipped entirely, including their
                // secondary beams.
                if (sl.Poly.Count >= 3)
                {
                    int nv = sl.Poly.Count;
                    double[] px = new double[nv], py = new double[nv], pz = new double[nv];
                    for (int v = 0; v < nv; v++) { px[v] = sl.Poly[v].X; py[v] = sl.Poly[v].Y; pz[v] = zTop; }
                    string fn = "";
                    // Slabs lie flat at the top of the story; only a slab that was created
                    // successfully gets the diaphragm and the loads.
                    if (sap.AreaObj.AddByCoord(nv, ref px, ref py, ref pz, ref fn, slabProp, "", "Global") == 0)
                    {
                        stats.SlabsCreated++;
                        // Ties the slab to the rigid diaphragm D1 defined before the story loop.
                        sap.AreaObj.SetDiaphragm(fn, "D1");
                        // بارگذاری
                        if (roof)
                        {
                            // The roof gets its own dead load, a fixed 1.5 roof live load, and
                            // snow only when the zone gives a positive value.
                            if (opt.RoofDeadLoad > 0) sap.AreaObj.SetLoadUniform(fn, "SDEAD", opt.RoofDeadLoad, 10, false, "Global", eItemType.Objects);
                            sap.AreaObj.SetLoadUniform(fn, "LROOF", 1.5, 10, false, "Global", eItemType.Objects);
                            if (Snow > 0) sap.AreaObj.SetLoadUniform(fn, "SNOW", Snow, 10, false, "Global", eItemType.Objects);
                        }
                        else
                        {
                            // Negative inputs are clamped to zero before summing, so dead 2.0 and
                            // partition -1.0 give 2.0; a total of zero assigns nothing.
                            double dead = Math.Max(0, opt.DeadFloorLoad) + Math.Max(0, opt.PartitionLoad);
                            if (dead > 0) sap.AreaObj.SetLoadUniform(fn, "SDEAD", dead, 10, false, "Global", eItemType.Objects);
                            sap.AreaObj.SetLoadUniform(fn, "LIVE", LL, 10, false, "Global", eItemType.Objects);
                        }
                    }
                    // تیر فرعی خودکار (دو انتها مفصلی)
                    var jointsXY = AddSecondaryBeams(sap, sl.Poly, sheet.Voids, zTop, opt.SecondaryBeamSpacing, opt.SecondaryBeamDirection);
                    // Secondary beams are generated for every slab polygon with three or more
                    // vertices, whether or not the slab area itself was created, and are cut
                    // around this sheet's voids.
                    stats.SecondaryBeamsCreated += jointsXY;
                }
            }

            // --- بازشو ---
            foreach (List<P> vd in sheet.Voids)
            {
                // Each void becomes its own area object at slab level with the slab property and
                // is then flagged as an opening.
                if (vd.Count >= 3)
                {
                    int nv = vd.Count;
                    double[] px = new double[nv], py = new double[nv], pz = new double[nv];
                    for (int v = 0; v < nv; v++) { px[v] = vd[v].X; py[v] = vd[v].Y; pz[v] = zTop; }
                    string fn = "";
                    if (sap.AreaObj.AddByCoord(nv, ref px, ref py, ref pz, ref fn, slabProp, "", "Global") == 0)
                    {
                        sap.AreaObj.SetOpening(fn, true, eItemType.Objects);
                        stats.VoidsCreated++;
                    }
                }
            }

            // Moves up one level so the next story's columns, walls and braces start from this
            // story's top.
            zPrev = zTop;
        }

        // --- تکیه‌گاه گیردار در تراز پایه ---
        FixBaseJoints(sap);

        // By this point every joint at the base has been fixed. A warning is then added if a
        // system that needs bracing got no braces from the S-BRACE layer.
        if (sx.HasBracing || sy.HasBracing)
        {
            if (stats.BracesCreated == 0)
                stats.Warnings.Add("⚠ سیستم لرزه‌بر انتخاب‌شده دارای مهاربند است ولی در نقشه لایه S-BRACE یافت نشد؛ دهانه‌های مهاربند را روی لایه S-BRACE ترسیم کنید.");
        }

        // Invariant culture keeps the decimal point in the total height regardless of machine
        // settings.
        log(string.Format(CultureInfo.InvariantCulture, "هندسه فولادی ساخته شد: {0} طبقه (H={1:0.00}m)، {2} ستون، {3} تیر اصلی ({4} صلب / {5} مفصلی)، {6} تیر فرعی، {7} مهاربند، {8} دال.",
            stats.StoryCount, stats.TotalHeightM, stats.ColumnsCreated, stats.MainBeamsCreated,
            stats.MomentBeamsCount, stats.PinnedMainBeamsCount, stats.SecondaryBeamsCreated, stats.BracesCreated, stats.SlabsCreated));
        return stats;
    }

    // ------------------------------------------------------------------
    // تیر فرعی: خطوط موازی با فاصله یکنواخت روی دال، بریده‌شده با بازشوها؛
    // مقطع هر قطعه از روی طولش انتخاب می‌شود
    // ------------------------------------------------------------------
    private static int AddSecondaryBeams(cSapModel sap, List<P> slabPoly, List<List<P>> voids, double zTop, double spacing, string dirPref)
    {
        // Returns the count of secondary frames created. Spacings of 0.3 m or less fall back to
        // 1.80 m.
        if (spacing <= 0.3) spacing = 1.80;
        double minx, miny, maxx, maxy;
        GeoUtil.BoundingBox(slabPoly, out minx, out miny, out maxx, out maxy);
        double wx = maxx - minx, wy = maxy - miny;
        // Slabs narrower than 0.8 m in either direction get no secondary beams.
        if (wx < 0.8 || wy < 0.8) return 0;

        // جهت تیرهای فرعی: پیش‌فرض بر اساس ابعاد دال
        bool horizontal; // خطوط افقی (Y ثابت): تیرهای افقی
        // "X" forces lines of constant Y, and "Y" forces lines of constant X. Any other value lays
        // the beams across the smaller dimension, so a 6 m by 9 m slab gets lines of constant Y
        // spanning the 6 m width.
        if (dirPref == "X") horizontal = true;
        else if (dirPref == "Y") horizontal = false;
        else horizontal = (wx <= wy);

        int count = 0;
        if (horizontal)
        {
            int k = Math.Max(1, (int)Math.Round(wy / spacing));
            double step = wy / k;
            for (int s = 1; s < k; s++)
            {
                double y = miny + s * step;
                // Lines within 0.35 m of the bounding box edges are skipped.
                if (y <= miny + 0.35 || y >= maxy - 0.35) continue;
                List<double> xs = GeoUtil.IntersectHorizontal(slabPoly, y);
                // Crossings of the slab outline are taken in consecutive pairs as inside spans, so
                // a concave slab can yield several spans on one line.
                for (int m = 0; m + 1 < xs.Count; m += 2)
                {
                    double x1 = xs[m], x2 = xs[m + 1];
                    // Spans shorter than 0.6 m are skipped, and so are the pieces below 0.6 m that
                    // remain after cutting out voids.
                    if (x2 - x1 < 0.6) continue;
                    foreach (var seg in ClipSegmentByVoidsHorizontal(x1, x2, y, voids))
                    {
                        double len = seg.Item2 - seg.Item1;
                        if (len < 0.6) continue;
                        string sec = SteelMaterialsAndSections.PickSecondaryBeamSection(len);
                        string fn = "";
                        // Each piece becomes a frame with moment releases at both ends; a frame
                        // that ETABS does not create is not counted.
                        if (sap.FrameObj.AddByCoord(seg.Item1, y, zTop, seg.Item2, y, zTop, ref fn, sec, "", "Global") == 0)
                        {
                            SetPinnedEnds(sap, fn);
                            count++;
                        }
                    }
                }
            }
        }
        else
        {
            // Same scheme as the horizontal branch, with X and Y swapped.
            int k = Math.Max(1, (int)Math.Round(wx / spacing));
            double step = wx / k;
            for (int s = 1; s < k; s++)
            {
                double x = minx + s * step;
                if (x <= minx + 0.35 || x >= maxx - 0.35) continue;
                List<double> ys = GeoUtil.IntersectVertical(slabPoly, x);
                for (int m = 0; m + 1 < ys.Count; m += 2)
                {
                    double y1 = ys[m], y2 = ys[m + 1];
                    if (y2 - y1 < 0.6) continue;
                    foreach (var seg in ClipSegmentByVoidsVertical(y1, y2, x, voids))
                    {
                        double len = seg.Item2 - seg.Item1;
                        if (len < 0.6) continue;
                        string sec = SteelMaterialsAndSections.PickSecondaryBeamSection(len);
                        string fn = "";
                        if (sap.FrameObj.AddByCoord(x, seg.Item1, zTop, x, seg.Item2, zTop, ref fn, sec, "", "Global") == 0)
                        {
                            SetPinnedEnds(sap, fn);
                            count++;
                        }
                    }
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Starts from the whole span and removes every inside interval where the line at y crosses
    /// each void, leaving the pieces of the beam that remain.
    /// </summary>
    private static List<Tuple<double,double>> ClipSegmentByVoidsHorizontal(double x1, double x2, double y, List<List<P>> voids)
    {
        var res = new List<Tuple<double, double>> { Tuple.Create(x1, x2) };
        if (voids == null || voids.Count == 0) return res;
        foreach (var vd in voids)
        {
            List<double> xs = GeoUtil.IntersectHorizontal(vd, y);
            for (int m = 0; m + 1 < xs.Count; m += 2)
                res = SubtractInterval(res, xs[m], xs[m + 1]);
        }
        return res;
    }

    /// <summary>
    /// Vertical counterpart of ClipSegmentByVoidsHorizontal, cutting the span at a fixed x.
    /// </summary>
    private static List<Tuple<double,double>> ClipSegmentByVoidsVertical(double y1, double y2, double x, List<List<P>> voids)
    {
        var res = new List<Tuple<double, double>> { Tuple.Create(y1, y2) };
        if (voids == null || voids.Count == 0) return res;
        foreach (var vd in voids)
        {
            List<double> ys = GeoUtil.IntersectVertical(vd, x);
            for (int m = 0; m + 1 < ys.Count; m += 2)
                res = SubtractInterval(res, ys[m], ys[m + 1]);
        }
        return res;
    }

    /// <summary>
    /// Intervals that do not overlap the cut are kept unchanged. An overlapped interval keeps only
    /// the remainders left and right of the cut, and each only if it is longer than 0.05 m. For
    /// example, (0, 6) cut by (2, 3) gives (0, 2) and (3, 6), while a cut by (0.03, 3) gives only
    /// (3, 6).
    /// </summary>
    private static List<Tuple<double,double>> SubtractInterval(List<Tuple<double,double>> src, double cutA, double cutB)
    {
        var o = new List<Tuple<double, double>>();
        foreach (var it in src)
        {
            if (cutB <= it.Item1 || cutA >= it.Item2) { o.Add(it); continue; }
            if (cutA > it.Item1 + 0.05) o.Add(Tuple.Create(it.Item1, cutA));
            if (cutB < it.Item2 - 0.05) o.Add(Tuple.Create(cutB, it.Item2));
        }
        return o;
    }

    // ------------------------------------------------------------------
    // مهاربند: ضربدری، تک قطری، هفت و واگرا
    // ------------------------------------------------------------------
    private static int AddBraceBay(cSapModel sap, P a, P b, double zBot, double zTop, string sec, string config, double ebfLinkM)
    {
        // Returns how many brace frames were created; bays shorter than 0.5 m get none.
        int c = 0;
        double len = a.Dist(b);
        if (len < 0.5) return 0;
        string cfg = (config ?? "").ToLowerInvariant();

        // Keywords are checked in the order eccentric, chevron, single, so a text matching several
        // picks the first. Anything unmatched, including null, gives crossed (X) bracing.
        if (cfg.Contains("واگرا") || cfg.Contains("ebf"))
        {
            // الگوی واگرا: دو قطر با پیوند میانی
            double link = Math.Max(0.30, Math.Min(ebfLinkM, len * 0.45));
            // The link is the requested length capped at 45% of the bay and raised to at least
            // 0.30 m, and ua and ub centre it on the bay. For example, a 6 m bay with 1.0 m
            // requested gives ua ≈ 0.417 and ub ≈ 0.583, so the braces meet the top beam at 2.5 m
            // and 3.5 m from A.
            double ua = 0.5 - (link / (2.0 * len));
            double ub = 0.5 + (link / (2.0 * len));
            P pa = a + (b - a) * ua;
            P pb = a + (b - a) * ub;
            if (AddPinnedBrace(sap, a.X, a.Y, zBot, pa.X, pa.Y, zTop, sec)) c++;
            if (AddPinnedBrace(sap, b.X, b.Y, zBot, pb.X, pb.Y, zTop, sec)) c++;
        }
        else if (cfg.Contains("هفت") || cfg.Contains("chevron"))
        {
            // Chevron braces rise from both bottom corners to the midpoint of the top beam.
            P m = new P(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y));
            if (AddPinnedBrace(sap, a.X, a.Y, zBot, m.X, m.Y, zTop, sec)) c++;
            if (AddPinnedBrace(sap, b.X, b.Y, zBot, m.X, m.Y, zTop, sec)) c++;
        }
        else if (cfg.Contains("تک") || cfg.Contains("single"))
        {
            // A single diagonal runs from A at the bottom to B at the top.
            if (AddPinnedBrace(sap, a.X, a.Y, zBot, b.X, b.Y, zTop, sec)) c++;
        }
        else
        {
            // ضربدری
            if (AddPinnedBrace(sap, a.X, a.Y, zBot, b.X, b.Y, zTop, sec)) c++;
            // The second diagonal mirrors the first, running from B at the bottom to A at the top.
            if (AddPinnedBrace(sap, b.X, b.Y, zBot, a.X, a.Y, zTop, sec)) c++;
        }
        return c;
    }

    /// <summary>
    /// Adds one brace frame between the two 3D points and releases its end moments; returns whether
    /// ETABS created it.
    /// </summary>
    private static bool AddPinnedBrace(cSapModel sap, double x1, double y1, double z1, double x2, double y2, double z2, string sec)
    {
        string fn = "";
        int ret = sap.FrameObj.AddByCoord(x1, y1, z1, x2, y2, z2, ref fn, sec, "", "Global");
        if (ret == 0) { SetPinnedEnds(sap, fn); return true; }
        return false;
    }

    public static void SetPinnedEnds(cSapModel sap, string frameName)
    {
        bool[] rel = new bool[] { false, false, false, false, true, true };
        bool[] both = new bool[] { false, false, false, false, true, true };
        double[] s6 = new double[] { 0, 0, 0, 0, 0, 0 };
        double[] e6 = new double[] { 0, 0, 0, 0, 0, 0 };
        sap.FrameObj.SetReleases(frameName, ref rel, ref both, ref s6, ref e6, eItemType.Objects);
    }

    /// <summary>
    /// Scans every point in the model and fully restrains those within 0.05 m of z = 0. It must run
    /// after all objects are added, and it does nothing if the point list cannot be read.
    /// </summary>
    private static void FixBaseJoints(cSapModel sap)
    {
        int n = 0;
        string[] names = null;
        if (sap.PointObj.GetNameList(ref n, ref names) != 0 || names == null) return;
        bool[] rst = new bool[] { true, true, true, true, true, true };
        for (int i = 0; i < n; i++)
        {
            double x = 0, y = 0, z = 0;
            if (sap.PointObj.GetCoordCartesian(names[i], ref x, ref y, ref z, "Global") != 0) continue;
            if (Math.Abs(z) < 0.05) sap.PointObj.SetRestraint(names[i], ref rst, eItemType.Objects);
        }
    }

    /// <summary>
    /// DEAD alone carries self-weight, with multiplier 1.0; the other patterns use 0, so
    /// self-weight is counted once. All these patterns must exist before Build assigns loads to
    /// them.
    /// </summary>
    private static void EnsureGravityPatterns(cSapModel sap)
    {
        sap.LoadPatterns.Add("DEAD", eLoadPatternType.Dead, 1.0, true);
        sap.LoadPatterns.Add("SDEAD", eLoadPatternType.SuperDead, 0.0, true);
        sap.LoadPatterns.Add("CLAD", eLoadPatternType.SuperDead, 0.0, true);
        sap.LoadPatterns.Add("LIVE", eLoadPatternType.Live, 0.0, true);
        sap.LoadPatterns.Add("LROOF", eLoadPatternType.Rooflive, 0.0, true);
        sap.LoadPatterns.Add("SNOW", eLoadPatternType.Snow, 0.0, true);
    }

    // نگاشت شیت‌های نقشه به طبقات (شیت بام تنها برای طبقه آخر؛ شیت خرپشته کنار گذاشته می‌شود)
    private static List<SteelStructSheet> MapSheetsToStories(List<SteelStructSheet> sheets, int ns)
    {
        // Returns one sheet per story, with index 0 for the first story. For example, with a
        // typical sheet covering 1 to 3, another covering 4 to 9 and a roof sheet, a 10-story
        // model uses the roof sheet only for story 10. A story outside every range uses the
        // typical sheet with the largest From.
        var res = new List<SteelStructSheet>();
        var roof = sheets.FirstOrDefault(s => s.IsRoof);
        // Penthouse sheets are dropped. If no typical sheet remains, all sheets, roof and
        // penthouse included, become candidates, so at least one sheet must be supplied.
        var typical = sheets.Where(s => !s.IsRoof && !s.IsPenthouse).OrderBy(s => s.From).ToList();
        if (typical.Count == 0) typical = sheets.ToList();
        for (int i = 1; i <= ns; i++)
        {
            if (i == ns && roof != null) { res.Add(roof); continue; }
            var sh = typical.FirstOrDefault(s => i >= s.From && i <= s.To)
                     ?? typical.Last();
            res.Add(sh);
        }
        return res;
    }

    private static bool IsSameSegment(P a1, P b1, P a2, P b2, double tol)
    {
        // Endpoints may match in either order, each within tol.
        return (a1.Dist(a2) <= tol && b1.Dist(b2) <= tol) || (a1.Dist(b2) <= tol && b1.Dist(a2) <= tol);
    }

    private static bool IsEbfMode(string cfg)
    {
        // Uses the same keywords as the eccentric branch of AddBraceBay, so beams kept continuous
        // under eccentric bracing correspond to bays laid out with links.
        string c = (cfg ?? "").ToLowerInvariant();
        return c.Contains("واگرا") || c.Contains("ebf");
    }

    public static double LiveLoadByOccupancy(string occ)
    {
        // Returns kN/m² by substring, checked in the order office 2.5, medical 3.0, commercial
        // 3.5, with 2.0 for anything else, including null.
        string o = (occ ?? "").Trim();
        if (o.Contains("اداری")) return 2.5;
        if (o.Contains("درمانی")) return 3.0;
        if (o.Contains("تجاری")) return 3.5;
        return 2.0;
    }

    public static double SnowLoadByZone(int zone)
    {
        // Zones 1 to 5 map to base values from 0.25 to 2.00, and any other zone maps to 3.00. The
        // result is 0.7 times that base value, rounded to three decimals, so zone 1 gives 0.175
        // and zone 0 gives 2.1.
        double s;
        switch (zone)
        {
            case 1: s = 0.25; break;
            case 2: s = 0.50; break;
            case 3: s = 1.00; break;
            case 4: s = 1.50; break;
            case 5: s = 2.00; break;
            default: s = 3.00; break;
        }
        return Math.Round(0.7 * s, 3);
    }
}
