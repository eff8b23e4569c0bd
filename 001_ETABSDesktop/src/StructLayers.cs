using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Reads a layered structural DXF drawing — one drawing that holds the whole project: several
/// buildings, several stories each — into ready sheets. Problems that do not stop the read
/// are collected in LastWarnings.
/// </summary>
public static class StructLayers
{
    /// <summary>The product brand comes from APP_BRAND_NAME / APP_BRAND_LOGO; when they are
    /// unset it is Eldafen.</summary>
    static string AppName { get { return BrandEnv("APP_BRAND_NAME", "Eldafen"); } }
    static string AppLogo { get { return BrandEnv("APP_BRAND_LOGO", "ELDAFEN"); } }
    /// <summary>
    /// True when APP_BRAND_NAME sets a brand other than the default.
    /// </summary>
    internal static bool Standalone { get { return AppName != "Eldafen"; } }
    static string BrandEnv(string name, string fallback)
    {
        // The catch keeps the default when the environment cannot be read.
        try { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }
        catch { return fallback; }
    }

    /// <summary>True when the file carries any of the standard S-* layers — i.e. it's a
    /// layered architectural drawing rather than an ETABS geometry export.</summary>
    public static bool Present(DxfFile dxf)
    {
        return dxf.Entities.Any(e =>
        {
            var l = (e.Layer ?? "").Trim().ToUpperInvariant();
            // Any S-BEAM* name counts, but only the exact column and shear-wall names do.
            return l == "S-COLUMN" || l.StartsWith("S-BEAM") || l == "S-SHEARWALL";
        });
    }

    /// <summary>
    /// S-SLAB* and S-ZONE-* layers are recognised by prefix, not listed here.
    /// </summary>
    static readonly string[] KnownLayers = {
        "S-ORIGIN", "S-STORY", "S-COLUMN", "S-SHEARWALL", "S-BEAM", "S-BEAM-INT", "S-BEAM-EXT",
        "S-BEAM-WALL", "S-BEAM-NONE", "S-JOIST-DIR", "S-OPENING", "S-STAIR", "S-ELEVATOR",
        "S-ASANSOR", "S-RAMP", "S-DIVAR-ROYE-DAL", "S-WALL-ONSLAB", "S-WALL-BASEMENT",
        "S-LOAD", "S-SECTION", "S-GRID" };
    /// <summary>
    /// COL and COLS match only as whole tokens, so names like COLOR do not count.
    /// </summary>
    static readonly Regex ColumnWord = new Regex(@"COLUMN|(^|[^A-Z])COLS?($|[^A-Z])|SOTOO?N|SOTUN|ستون", RegexOptions.IgnoreCase);
    static readonly Regex BeamWord = new Regex(@"BEAM|(^|[^A-Z])TIRS?($|[^A-Z])|تیر(?!چه)", RegexOptions.IgnoreCase);
    static readonly Regex WallWord = new Regex(@"SHEAR|برشی", RegexOptions.IgnoreCase);
    static readonly Regex ArchWord = new Regex(@"FURN|MOBL|DOOR|WIN|GLAZ|PENJ|(^|[^A-Z])DAR($|[^A-Z])|SANIT|KITCH|BATH|(^|[^A-Z])WC|TILE|HATCH|DIM|TEXT|TREE|PLANT|CAR|PARK|ELEV|ASANS|STAIR|PELE|LEGEND|TITLE|BORDER|DEFPOINTS|ANNO|SYMB|EQUIP|FIXT|LIGHT|FLOOR|CEIL|GRID|AXIS|AKS|BULB|BAR|REBAR|MILGERD|SOLID|WALL|DIVAR|TIE",
        RegexOptions.IgnoreCase);

    /// <summary>Geometry problems that did NOT abort the read — the model was built anyway.
    /// Callers surface these (write a report file / show them in the UI) so nothing is lost.</summary>
    public static List<string> LastWarnings = new List<string>();

    /// <summary>All sheets of one layered architectural drawing, clustered by where each
    /// building sits in the plan. Each sheet's levels are numbered from the drawing itself.
    /// Identified by the origin the sheet was placed at.</summary>
    public static List<StructSheet> Read(DxfFile dxf, double defaultWallT, Action<string> log)
    {
        var ents = Flatten(dxf);
        double k = UnitScale(ents, dxf, log);
        // Every later distance rule (the 2 m cluster gap, 3 m box widening, 10 m label reach, 2 m
        // grid label reach) assumes meters, so scaling has to happen here, before anything is
        // measured. Arc is a separate list from Pts, so both are scaled.
        if (Math.Abs(k - 1) > 1e-9) foreach (var e in ents)
        {
            for (int i = 0; i < e.Pts.Count; i++) e.Pts[i] *= k;
            if (e.Arc != null) for (int i = 0; i < e.Arc.Count; i++) e.Arc[i] *= k;
        }

        Func<Ent, string> L = e => (e.Layer ?? "").Trim().ToUpperInvariant();
        // The list is replaced on each Read, so it only holds the last drawing's warnings.
        LastWarnings = new List<string>();
        // Drawings made with the old layer names are still read; say so once, with the
        // mapping to the new names.
        var renamed = new Dictionary<string, string>
        {
            { "S-SLAB-BALCONY", "S-ZONE-BALKON (ناحیه روی چشمه) + چشمه روی S-SLAB-TIRCHE/DAL/…" },
            { "S-SLAB-CORRIDOR", "S-ZONE-RAHRO" },
            { "S-SLAB-PARKING", "S-ZONE-PARKING" },
            { "S-SLAB-GARDEN", "S-ZONE-BAMBAGH" },
            { "S-SLAB-ROOF", "S-SLAB-TIRCHE/DAL/… — بام از برچسبِ ROOF ِ شیت است" },
            { "S-SLAB-MECH", "S-ZONE-MOTORKHANEH" },
            { "S-SLAB-SYS", "لایهٔ جدا برای هر سیستم: S-SLAB-TIRCHE، -TIRCHE-DOBL، -WAFFLE، -DAL" },
            { "S-WALL-ONSLAB", "S-DIVAR-ROYE-DAL" },
        };
        // Each old layer name is reported once, however many entities use it.
        var oldPresent = ents.Select(L).Distinct().Where(renamed.ContainsKey).ToList();
        if (oldPresent.Count > 0)
        {
            string msg = "ℹ نقشه با نام\u200Cهای قدیمیِ لایه\u200Cها کشیده شده و همه درست خوانده شد (کاربریِ بالکن، راهرو و … هم). برای نقشه\u200Cهای بعدی الگوی تازه "
                + (Standalone ? "در صفحهٔ «نقشه» ِ برنامه («باز کردنِ قالبِ لایه\u200Cها»)" : "در Documents\\ETABS-Tools\\eldafen.automodel\\template")
                + " هست (" + string.Join("؛ ", oldPresent.Select(o => o + " ← " + renamed[o])) + ").";
            LastWarnings.Add(msg); log(msg);
        }
        // k = 1 because ents were already converted to meters above; scaling again would shrink
        // every size.
        foreach (var fp in ForeignParts(ents, 1))   // ents are already scaled
        {
            LastWarnings.Add(fp);
            log(fp);
        }

        // ── Origins: where each building's sheet was placed ──
        var origins = Origins(ents.Where(e => L(e) == "S-ORIGIN").ToList());
        // A label needs text and a position to be matched to a sheet.
        var storyEnts = ents.Where(e => L(e) == "S-STORY" && e.Text.Trim().Length > 0 && e.Pts.Count > 0).ToList();

        // Everything structural that lives in a story sheet (i.e. not the S-ORIGIN marks
        // or the S-STORY labels) is clustered by proximity; each cluster then joins its nearest origin.
        var sheetEnts = ents.Where(e => L(e).StartsWith("S-") && L(e) != "S-ORIGIN" && L(e) != "S-STORY" && e.Pts.Count > 0).ToList();
        if (origins.Count == 0) log("⚠ نشانِ S-ORIGIN در نقشه نیست — مبدأ گوشهٔ پایین-چپِ اجزای سازه گرفته شد. برای پلان\u200Cهای متفاوت حتماً S-ORIGIN بگذارید.");
        if (origins.Count == 0)
            origins.Add(new P(sheetEnts.Min(e => e.X0), sheetEnts.Min(e => e.Y0)));

        // The clusters are connected components of entity boxes; see Cluster for the exact join
        // rule.
        var clusters = Cluster(sheetEnts, 2); // 2 m apart = a different building sheet
        var byOrigin = new Dictionary<int, List<Ent>>();
        foreach (var cluster in clusters)
        {
            // The nearest origin, measured to this cluster's box widened by 3 m.
            double minX = cluster.Min(e => e.X0) - 3, maxX = cluster.Max(e => e.X1) + 3;
            double minY = cluster.Min(e => e.Y0) - 3, maxY = cluster.Max(e => e.Y1) + 3;
            int best = -1; double bestDist = double.MaxValue;
            for (int i = 0; i < origins.Count; i++)
            {
                var o = origins[i];
                double dx = Math.Max(0, Math.Max(minX - o.X, o.X - maxX));
                double dy = Math.Max(0, Math.Max(minY - o.Y, o.Y - maxY));
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            List<Ent> g;
            if (!byOrigin.TryGetValue(best, out g)) byOrigin[best] = g = new List<Ent>();
            g.AddRange(cluster);
        }

        // Sheets left to right, then top to bottom: sort by X, then by Y descending.
        var sheets = new List<StructSheet>();
        foreach (var kv in byOrigin.OrderBy(kv => origins[kv.Key].X).ThenByDescending(kv => origins[kv.Key].Y))
        {
            var org = origins[kv.Key];
            var cluster = kv.Value;
            var sh = new StructSheet { Origin = org };
            // A rectangular column needs at least 4 points, and a CIRCLE column has 8, so both
            // count. A cluster with neither columns nor slabs is dropped along with its origin.
            bool hasSubstance = cluster.Any(e => (L(e) == "S-COLUMN" && e.Pts.Count >= 4) || (L(e).StartsWith("S-SLAB") && e.Pts.Count >= 3));
            if (!hasSubstance)
            {
                log("ℹ اجزای S-* ِ بی ستون و بی دال (مثلاً راهنمای لایه\u200Cها در گوشهٔ نقشه، نزدیکِ " + F(cluster.Min(e => e.X0)) + "، " + F(cluster.Min(e => e.Y0)) + ") جزو ساختمان نیستند و کنار ماندند.");
                continue;
            }

            // This sheet's own extent (what an S-STORY label may touch).
            double x0 = Math.Min(org.X, cluster.Min(e => e.X0));
            double x1 = Math.Max(org.X, cluster.Max(e => e.X1));
            double y0 = Math.Min(org.Y, cluster.Min(e => e.Y0));
            double y1 = Math.Max(org.Y, cluster.Max(e => e.Y1));

            // storyEnts is never consumed, so one label can be picked by more than one sheet when
            // it is the nearest to both.
            var label = storyEnts.OrderBy(t => BoxDist(t.Pts[0], x0, y0, x1, y1)).FirstOrDefault();
            if (label != null && BoxDist(label.Pts[0], x0, y0, x1, y1) < 10)
                ParseLabel(label.Text, sh);
            else log("⚠ شیتی بی\u200Cبرچسبِ S-STORY پیدا شد (مبدأ " + F(org.X) + "، " + F(org.Y) + ") — طبقهٔ ۱ فرض شد.");
            // An unnumbered basement also lands here and becomes From = To = 1 with Basement set.
            // A roof keeps 0.
            if (sh.From == 0 && !sh.Roof && !sh.Penthouse) sh.From = sh.To = 1;

            // All geometry stored on the sheet is relative to its origin.
            Func<P, P> R = p => new P(p.X - org.X, p.Y - org.Y);
            int ci = 0, wi = 0, ei = 0;
            var mapNotes = new List<Tuple<P, int>>();
            var zones = new List<Tuple<List<P>, string>>();

            foreach (var e in cluster)
            {
                var L2 = L(e);
                var poly = e.Pts.Select(R).ToList();
                // Area-like layers use the bulge outline; beams and walls keep the drawn vertices,
                // so a bulged beam becomes straight chords.
                var arc = (e.Arc ?? e.Pts).Select(R).ToList();   // true outline of a bulged polyline
                if (L2.StartsWith("S-SLAB") || L2.StartsWith("S-ZONE-") || L2 == "S-OPENING" || L2 == "S-STAIR" || L2 == "S-ELEVATOR" || L2 == "S-ASANSOR" || L2 == "S-RAMP")
                    poly = arc;

                if (L2 == "S-COLUMN")
                {
                    // The circle test runs on raw coordinates, so its centre still needs R; Rect
                    // works on poly, which is already relative.
                    if (Circle(e, out var cc, out var cd))
                        sh.Columns.Add(new Column { Id = ++ci, C = R(cc), B = cd, H = cd, Round = true, Sized = true });
                    else if (poly.Count >= 4 && IsRect(poly) && Rect(poly, out var rc, out var rb, out var rh, out var ra))
                        sh.Columns.Add(new Column { Id = ++ci, C = rc, B = rb, H = rh, Ang = ra, Sized = true });
                    // A closed shape that isn't a rectangle or a circle is never a column —
                    // note it, with its corner count and where it is.
                    else if (e.Closed || poly.Count >= 4 && Geo.Dist(poly[0], poly[poly.Count - 1]) < 0.001)
                        mapNotes.Add(Tuple.Create(
                            new P(poly.Average(q => q.X), poly.Average(q => q.Y)),
                            Corners(Open(poly)).Count));
                    else ei++;   // an OPEN line/arc on S-COLUMN
                }
                else if (L2 == "S-SHEARWALL")
                {
                    // Rect alone is used here, without IsRect, so corners are not checked for
                    // squareness. Length and thickness come from its first three corners.
                    if (poly.Count >= 4 && Rect(poly, out var wc, out var wl, out var wt, out var wa))
                    {
                        double len = Math.Max(wl, wt), thick = Math.Min(wl, wt);
                        // The wall runs along the longer side. A 0.25 × 4 rect at wa gives length
                        // 4 along wa + 90°, ends ±2 m from the centre, thickness 0.25.
                        double ang = wl >= wt ? wa : wa + Math.PI / 2;
                        var half = new P(Math.Cos(ang), Math.Sin(ang)) * (len / 2);
                        sh.Walls.Add(new ShearWall { Id = ++wi, A = wc - half, B = wc + half, T = thick });
                    }
                    else if (poly.Count >= 2) sh.Walls.Add(new ShearWall { Id = ++wi, A = poly[0], B = poly[poly.Count - 1], T = defaultWallT });
                }
                else if (L2.StartsWith("S-BEAM"))
                {
                    // Plain S-BEAM, S-BEAM-INT and any other S-BEAM* name are all "int".
                    string kind = L2 == "S-BEAM-EXT" ? "ext" : L2 == "S-BEAM-WALL" ? "wall" : L2 == "S-BEAM-NONE" ? "none" : "int";
                    foreach (var s in Segs(poly, e.Closed)) sh.Beams.Add(new LayerBeam { A = s.A, B = s.B, Kind = kind });
                    continue;
                }
                else if (L2.StartsWith("S-SLAB") && poly.Count >= 3)
                {
                    // null means no system was named by the layer, for plain S-SLAB and the old
                    // names alike.
                    string sys = L2 == "S-SLAB-TIRCHE-DOBL" ? "joistDouble" :
                        L2 == "S-SLAB-TIRCHE" ? "joist" :
                        (L2 == "S-SLAB-WAFFLE-1WAY" || L2 == "S-SLAB-WAFFLE1" || L2 == "S-SLAB-RIBBED") ? "waffle1Way" :
                        L2 == "S-SLAB-WAFFLE" ? "waffle" :
                        L2 == "S-SLAB-DAL" ? "solid" : null;
                    // Use may be replaced below when the slab lies in an S-ZONE-* area.
                    sh.Slabs.Add(new LayerSlab { Poly = Open(poly), Use = OldSlabUse(L2) ?? "floor", System = sys });
                }
                else if (L2.StartsWith("S-ZONE-") && poly.Count >= 3)
                {
                    string zuse = ZoneUse(L2);
                    if (zuse != null) zones.Add(Tuple.Create(Open(poly), zuse));
                }
                else if (L2 == "S-RAMP" && poly.Count >= 3 && (e.Closed || Geo.Dist(poly[0], poly[poly.Count - 1]) < 1e-2)) sh.Ramps.Add(Open(poly));
                else if (L2 == "S-RAMP" && poly.Count >= 2)
                {
                    // An OPEN line on S-RAMP gives the ramp's direction.
                    sh.RampDirs.Add(poly);
                }
                else if (L2 == "S-OPENING" && poly.Count >= 3) sh.Openings.Add(Open(poly));
                else if (L2 == "S-STAIR" && poly.Count >= 3) sh.Stairs.Add(Open(poly));
                else if ((L2 == "S-ELEVATOR" || L2 == "S-ASANSOR") && poly.Count >= 3) sh.Elevators.Add(Open(poly));
                else if (L2 == "S-DIVAR-ROYE-DAL" || L2 == "S-WALL-ONSLAB") sh.WallsOnSlab.AddRange(Segs(poly, e.Closed));
                else if (L2 == "S-WALL-BASEMENT") sh.BasementWalls.AddRange(Segs(poly, e.Closed));
                else if (L2 == "S-LOAD" && e.Type == "TEXT") sh.LoadTexts.Add(Tuple.Create(poly[0], e.Text));
                else if (L2 == "S-SECTION" && e.Type == "TEXT") sh.SectionTexts.Add(Tuple.Create(poly[0], e.Text.Trim()));
            }

            // ── Grid: label = the text nearest the line's END, promoted only if within 2 m ──
            var texts = cluster.Where(x => L(x) == "S-GRID" && x.Type == "TEXT").Select(x => Tuple.Create(R(x.Pts[0]), x.Text.Trim())).ToList();
            foreach (var ge in cluster.Where(x => L(x) == "S-GRID" && x.Type != "TEXT" && x.Pts.Count >= 2))
            {
                var a = R(ge.Pts[0]); var b = R(ge.Pts[ge.Pts.Count - 1]);
                // Either end of the grid line counts; one text can label several grid lines.
                var pos = texts.OrderBy(t => Math.Min(Geo.Dist(t.Item1, a), Geo.Dist(t.Item1, b))).FirstOrDefault();
                string lab = pos != null && Math.Min(Geo.Dist(pos.Item1, a), Geo.Dist(pos.Item1, b)) < 2 ? pos.Item2 : "";
                sh.Grids.Add(Tuple.Create(new Seg(a, b), lab));
            }
            // A slab whose centroid lies inside a use zone takes that zone's use.
            foreach (var sb in sh.Slabs)
            {
                // This is the vertex average, not the area centroid. The step runs after the loop
                // because zones and slabs can come in any order; the first zone containing the
                // point wins.
                var c = new P(sb.Poly.Average(p => p.X), sb.Poly.Average(p => p.Y));
                var z = zones.FirstOrDefault(q => Geo.InPolygon(q.Item1, c));
                if (z != null) sb.Use = z.Item2;
            }

            // ── Joist direction: a short line on S-JOIST-DIR inside a joist slab sets it ──
            foreach (var je in cluster.Where(x => L(x) == "S-JOIST-DIR" && x.Pts.Count >= 2))
            {
                var a = R(je.Pts[0]); var b = R(je.Pts[je.Pts.Count - 1]);
                var mid = new P((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                var slab = sh.Slabs.FirstOrDefault(s => Geo.InPolygon(s.Poly, mid));
                // The angle is in degrees, in (-180, 180], from the first to the last point. Any
                // slab qualifies, and a later line in the same slab overwrites an earlier one.
                if (slab != null) slab.JoistDeg = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            }

            foreach (var mn in mapNotes)
                LastWarnings.Add("⚠ «\u202A" + sh.Label + "\u202C»" +
                    "\u200F: روی S-COLUMN شکلی با " + mn.Item2 + " گوشه هست (نزدیکِ \u202Ax=" + F(mn.Item1.X) + ", y=" + F(mn.Item1.Y) + "\u202C) — فقط مستطیل یا دایره ستون خوانده می\u200Cشود؛ این شکل ستون نشد. اگر ستون است، مستطیل یا دایره بکشید.");
            if (ei > 0) LastWarnings.Add("⚠ «\u202A" + sh.Label + "\u202C»" +
                "\u200F: " + ei + " خط یا چندخطیِ باز روی S-COLUMN هست که ستون خوانده نشد — ستون باید یک مستطیل یا دایرهٔ بسته باشد (ستونِ Explode\u200Cشده را دوباره با یک چندخطیِ بسته بکشید).");

            sheets.Add(sh);
            log("نقشهٔ لایه\u200Cبندی\u200Cشده — " + sh.Describe() + ".");
        }
        return sheets;
    }

    static string OldSlabUse(string layer)
    {
        switch (layer)
        {
            case "S-SLAB-BALCONY": return "balcony";
            case "S-SLAB-CORRIDOR": return "corridor";
            case "S-SLAB-PARKING": return "parking";
            case "S-SLAB-GARDEN": return "garden";
            case "S-SLAB-MECH": return "mech";
            default: return null;   // S-SLAB-ROOF takes its use from the sheet's ROOF label
        }
    }
    static string ZoneUse(string layer)
    {
        switch (layer)
        {
            case "S-ZONE-BALKON": return "balcony";
            case "S-ZONE-PARKING": return "parking";
            case "S-ZONE-RAHRO": return "corridor";
            case "S-ZONE-MOTORKHANEH": return "mech";
            case "S-ZONE-ASANSOR": return "lift";
            case "S-ZONE-TASISAT": return "plant";
            case "S-ZONE-BAMBAGH": return "garden";
            default: return null;
        }
    }

    /// <summary>Levels from a sheet label: Basement, XX-00, XX-01–XX-04, Roof, Penthouse-1.
    /// An explicit height in the label — e.g. "ARCH●EXT-03 (H=3.00)" — is the local story height.</summary>
    public static void ParseLabel(string text, StructSheet sh)
    {
        // Persian digits have to reach the number logic as ASCII.
        var u = Digits(text).ToUpperInvariant();
        // The label keeps the original digits and case; only the working copy u is normalised.
        sh.Label = text.Trim();
        // The height can be written ENGLISH ("H=3.00", "H:2.9") or PERSIAN ("ارتفاع=3.2").
        // The decimal separator may be a point, a comma, the Arabic decimal sign or a
        // slash (Persian writes e.g. 3/2). Values of 100 and more are read as cm, 1000 and more as mm.
        var hm = Regex.Match(u, @"(?:\bH|ارتفاع)\s*[=:]?\s*(\d+(?:[.,٫/]\d+)?)");
        if (hm.Success)
        {
            double hv;
            if (double.TryParse(hm.Groups[1].Value.Replace('٫', '.').Replace(',', '.').Replace('/', '.'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hv) && hv > 0)
                sh.Height = hv >= 1000 ? hv / 1000 : (hv >= 100 ? hv / 100 : hv);   // mm / cm / m
            // Without the removal, "XX-02 (H=3.00)" would read 3 as a storey number.
            u = u.Remove(hm.Index, hm.Length);   // never let a height (H=2.90, H/3.00) pollute the number logic
        }
        // Penthouse is its own thing, NOT an alias of roof, so it is checked first; its
        // number is the penthouse level.
        if (u.Contains("PENTHOUSE") || u.Contains("خرپشته"))
        {
            sh.Penthouse = true;
            var pm = Regex.Match(u, @"\d+");
            // The first digit run is the level; 0 becomes 1.
            sh.From = sh.To = pm.Success ? Math.Max(1, int.Parse(pm.Value)) : 1;
            return;
        }
        // A roof returns with From and To untouched.
        if (u.Contains("ROOF") || u.Contains("بام")) { sh.Roof = true; return; }
        // A basement keeps going, so its number is parsed too.
        if (u.Contains("BASEMENT") || u.Contains("زیرزمین")) sh.Basement = true;
        var m = Regex.Match(u, @"(\d+)\s*(?:-|–|—|TO|تا)\s*(?:[A-Z]+\s*-?\s*)?(\d+)");
        // Example: "3 TO 5" gives From 3, To 5; "5-3" is swapped below to 3–5.
        if (m.Success) { sh.From = int.Parse(m.Groups[1].Value); sh.To = int.Parse(m.Groups[2].Value); }
        else { m = Regex.Match(u, @"\d+"); if (m.Success) sh.From = sh.To = int.Parse(m.Value); }
        if (sh.To < sh.From) { int t = sh.From; sh.From = sh.To; sh.To = t; }
    }

    /// <summary>Arabic-Indic and extended digits -> ASCII. Every other character is
    /// left alone.</summary>
    static string Digits(string s)
    {
        var a = s.ToCharArray();
        for (int i = 0; i < a.Length; i++)
            if (char.IsDigit(a[i]) && (a[i] < '0' || a[i] > '9')) a[i] = (char)('0' + (int)char.GetNumericValue(a[i]));
        return new string(a);
    }

    // ── Polygon classification ──
    static bool Rect(List<P> pts, out P c, out double b, out double h, out double ang)
    {
        // The centre is the corner average and is set even when the result is false.
        var ps = Corners(Open(pts));
        c = new P(ps.Average(q => q.X), ps.Average(q => q.Y));
        b = h = ang = 0;
        if (ps.Count < 4) return false;
        b = Geo.Dist(ps[0], ps[1]); h = Geo.Dist(ps[1], ps[2]);
        ang = Math.Atan2(ps[1].Y - ps[0].Y, ps[1].X - ps[0].X);
        // The angle is brought into (-45°, 45°], swapping b and h at each quarter turn so b stays
        // the side along ang. Example: a first side at 60° becomes -30° with b and h swapped.
        while (ang > Math.PI / 4) { ang -= Math.PI / 2; double t = b; b = h; h = t; }
        while (ang <= -Math.PI / 4) { ang += Math.PI / 2; double t = b; b = h; h = t; }
        if (Math.Abs(ang) < 1e-4) ang = 0;
        return b > 1e-3 && h > 1e-3;
    }
    /// <summary>A perfect circle: closed polyline or CIRCLE entity, 6+ vertices equidistant
    /// (within 3%) from their centroid. Returns its centre and outer DIAMETER.</summary>
    static bool Circle(Ent e, out P c, out double d)
    {
        c = new P(0, 0); d = 0;
        // Closed polylines are tested through Arc, which is only set when bulges expanded the
        // outline. A plain closed polyline is therefore never a circle, however many vertices it
        // has. A CIRCLE entity carries 8 points, enough for the 6-point minimum.
        var pts = e.Type == "CIRCLE" ? e.Pts : (e.Closed ? e.Arc : null);
        if (pts == null || pts.Count < 6) return false;
        var open = Open(pts);
        var ctr = new P(open.Average(q => q.X), open.Average(q => q.Y));
        var rs = open.Select(q => Geo.Dist(q, ctr)).ToList();
        double avg = rs.Average();
        if (avg < 1e-6 || rs.Any(x => Math.Abs(x - avg) > 0.03 * avg)) return false;
        c = ctr; d = 2 * avg;   // outer diameter
        return true;
    }
    /// <summary>Distinct polygon corners — consecutive duplicates and collinear midpoints
    /// removed, so a rectangle drawn with 8 vertices still reads as 4.</summary>
    static List<P> Corners(List<P> poly)
    {
        var pr = new List<P>();
        // Consecutive points within 0.1 mm merge, and a closing duplicate is dropped.
        foreach (var q in poly) if (pr.Count == 0 || Geo.Dist(pr[pr.Count - 1], q) > 1e-4) pr.Add(q);
        if (pr.Count > 2 && Geo.Dist(pr[0], pr[pr.Count - 1]) <= 1e-4) pr.RemoveAt(pr.Count - 1);
        var changed = true;
        while (changed && pr.Count > 3)
        {
            changed = false;
            for (int i = 0; i < pr.Count && pr.Count > 3; i++)
            {
                var a = pr[(i - 1 + pr.Count) % pr.Count]; var b = pr[i]; var c = pr[(i + 1) % pr.Count];
                double cr = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // A corner goes when the sine of its turn is at most 0.001 (about 0.06°). The
                // outer loop repeats until nothing changes and never goes below 3 points.
                if (Math.Abs(cr) <= 1e-3 * Geo.Dist(a, b) * Geo.Dist(b, c)) { pr.RemoveAt(i); changed = true; i--; }
            }
        }
        return pr;
    }
    static bool IsRect(List<P> pts)
    {
        var c = Corners(Open(pts));
        if (c.Count != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            var a = c[(i + 3) % 4]; var b = c[i]; var d = c[(i + 1) % 4];
            double ax = b.X - a.X, ay = b.Y - a.Y, bx = d.X - b.X, by = d.Y - b.Y;
            // Each corner must be square: the cosine between its sides at most 0.05.
            if (Math.Abs(ax * bx + ay * by) > 0.05 * Math.Sqrt(ax * ax + ay * ay) * Math.Sqrt(bx * bx + by * by)) return false;
        }
        return true;
    }
    static List<P> Open(List<P> pts)
    {
        var r = pts.ToList();
        // The closing point is only dropped when more than 2 points remain, so a 2-point line
        // stays whole.
        if (r.Count > 2 && Geo.Dist(r[0], r[r.Count - 1]) < 1e-6) r.RemoveAt(r.Count - 1);
        return r;
    }
    static IEnumerable<Seg> Segs(List<P> pts, bool closed)
    {
        // Zero-length segments are skipped, and the closing segment is added only when the ends
        // differ.
        for (int i = 0; i + 1 < pts.Count; i++) if (Geo.Dist(pts[i], pts[i + 1]) > 1e-6) yield return new Seg(pts[i], pts[i + 1]);
        if (closed && pts.Count > 2 && Geo.Dist(pts[0], pts[pts.Count - 1]) > 1e-6) yield return new Seg(pts[pts.Count - 1], pts[0]);
    }

    /// <summary>Distance from a point to an axis box — 0 when the point is inside it.</summary>
    static double BoxDist(P p, double x0, double y0, double x1, double y1)
    {
        double dx = Math.Max(0, Math.Max(x0 - p.X, p.X - x1));
        double dy = Math.Max(0, Math.Max(y0 - p.Y, p.Y - y1));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Connected-component grouping: entities within "gap" of each other join.</summary>
    static List<List<Ent>> Cluster(List<Ent> es, double gap)
    {
        int n = es.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        Func<int, int> find = null;
        // Path compression: each lookup repoints visited nodes at their root.
        find = i => parent[i] == i ? i : parent[i] = find(parent[i]);
        // Sweep-and-prune on expanded x-extents: only boxes overlapping in BOTH axes join.
        var box = es.Select(e => new[] { e.X0 - gap, e.Y0 - gap, e.X1 + gap, e.Y1 + gap }).ToArray();
        var order = Enumerable.Range(0, n).OrderBy(i => box[i][0]).ToArray();
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n && box[order[b]][0] <= box[order[a]][2]; b++)
            {
                int i = order[a], j = order[b];
                if (box[i][1] > box[j][3] || box[j][1] > box[i][3]) continue;
                int ri = find(i), rj = find(j);
                if (ri != rj) parent[ri] = rj;
            }
        return Enumerable.Range(0, n).GroupBy(find).Select(g => g.Select(i => es[i]).ToList()).ToList();
    }

    /// <summary>Sheet origins: each CLUSTER of S-ORIGIN marks is one building's reference point
    /// — a POINT or INSERT's own position, the intersection of a drawn cross's lines, or a
    /// lone mark's own centroid.</summary>
    static List<P> Origins(List<Ent> es)
    {
        var list = new List<P>();
        foreach (var cluster in Cluster(es, 0.5))
        {
            // An INSERT on S-ORIGIN is flattened to its insertion point only, so it counts here
            // like a POINT.
            var pt = cluster.FirstOrDefault(e => e.Type == "POINT" || e.Type == "INSERT");
            if (pt != null) { list.Add(pt.Pts[0]); continue; }
            var lines = cluster.Where(e => e.Type == "LINE" && e.Pts.Count == 2).ToList();
            P? cross = null;
            // The first non-parallel pair wins, and the intersection is of the infinite lines, so
            // it may lie beyond both segments.
            for (int i = 0; i < lines.Count && cross == null; i++)
                for (int j = i + 1; j < lines.Count && cross == null; j++)
                    cross = Intersect(lines[i].Pts[0], lines[i].Pts[1], lines[j].Pts[0], lines[j].Pts[1]);
            if (cross != null) { list.Add(cross.Value); continue; }
            // For a CIRCLE, the average of its 8 points is its centre.
            var shape = cluster.FirstOrDefault(e => e.Type == "CIRCLE" || e.Closed) ?? cluster.First();
            list.Add(new P(shape.Pts.Average(p => p.X), shape.Pts.Average(p => p.Y)));
        }
        return list;
    }

    static P? Intersect(P a, P b, P c, P d)
    {
        double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
        if (Math.Abs(den) < 1e-9) return null;
        // t is the position along a→b: 0 at a, 1 at b.
        double t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
        return new P(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
    }

    /// <summary>The factor that turns the drawing into meters: from the median drawn width of
    /// the S-COLUMN columns, or, without columns, from the drawing's $INSUNITS header.</summary>
    static double UnitScale(List<Ent> ents, DxfFile dxf, Action<string> log)
    {
        // Measured on unscaled entities; the result is the factor applied to all of them.
        var sides = ColumnSides(ents.Where(x => (x.Layer ?? "").Trim().ToUpperInvariant() == "S-COLUMN"));
        double k = 1;
        if (sides.Count > 0)
        {
            k = ScaleOf(sides);   // the median drawn side IS the tell
        }
        else if (dxf.Header.TryGetValue("$INSUNITS", out string u) && int.TryParse(u, out int units))
        {
            // No columns to measure: fall back to the drawing's own INSUNITS header.
            k = units == 4 ? 1e-3 : units == 5 ? 1e-2 : 1.0;
        }
        if (Math.Abs(k - 1) > 1e-9)
            log("واحدِ نقشهٔ سازه " + (k == 1e-3 ? "میلی\u200Cمتر" : k == 1e-2 ? "سانتی\u200Cمتر" : "دسی\u200Cمتر") + " تشخیص داده شد (از ابعادِ ستون\u200Cها).");
        return k;
    }

    /// <summary>The drawn width of every round or rectangular column: the diameter, or the
    /// smaller side.</summary>
    static List<double> ColumnSides(IEnumerable<Ent> es)
    {
        var sides = new List<double>();
        foreach (var e in es)
        {
            if (Circle(e, out _, out double d)) { sides.Add(d); continue; }   // round column
            if (e.Pts.Count < 4 || !IsRect(e.Pts) || !Rect(e.Pts, out _, out double b, out double h, out _)) continue;
            sides.Add(Math.Min(b, h));   // smaller side = column width
        }
        return sides;
    }

    /// <summary>1 / 0.1 / 0.01 / 0.001 from the MEDIAN drawn column width.</summary>
    static double ScaleOf(List<double> sides)
    {
        sides.Sort();
        // For an even count this takes the upper middle value. Example: [300, 400, 400, 500] gives
        // 400, hence millimeters.
        double m = sides[sides.Count / 2];
        if (m >= 200) return 1e-3;        // a 50–120 cm column would be 50–120 mm: never plausible
        if (m >= 20) return 0.01;         // 18–25 cm columns are normal on a centimeter plan
        if (m >= 2) return 0.1;           // decimeters
        return 1.0;
    }

    /// <summary>Column- and wall-like shapes on layers this reader does not import, judged at
    /// the unit under which most columns fall in the 0.2–1.5 m band.</summary>
    public static List<string> ForeignParts(DxfFile dxf)
    {
        try
        {
            var ents = Flatten(dxf);
            var sides = ColumnSides(ents.Where(e => !ArchWord.IsMatch(e.Layer ?? "")));
            // The factor that puts the most sides in 0.2–1.5 m wins. On a tie, or with no sides at
            // all, the earlier factor in the list wins, so meters come first.
            double baseK = new[] { 1.0, 0.01, 0.001 }.OrderByDescending(f =>
                sides.Count(s => s * f >= 0.2 && s * f <= 1.5)).First();
            return ForeignParts(ents, baseK);
        }
        catch { return new List<string>(); }
    }

    /// <summary>The same check over entities scaled by k.</summary>
    static List<string> ForeignParts(List<Ent> ents, double k)
    {
        // A drawing with no real S-COLUMN shape: only there is a nameless layer full of
        // column-size rectangles flagged.
        bool noColumnFile = !ents.Any(e => (e.Layer ?? "").Trim().ToUpperInvariant() == "S-COLUMN" && e.Pts.Count >= 4);
        var unrec = new List<string>();
        // The key is trimmed but keeps its case, so "Col" and "COL" are separate groups and
        // separate warnings.
        foreach (var g in ents.GroupBy(e => (e.Layer ?? "").Trim()).OrderBy(g => g.Key))
        {
            string L = g.Key.ToUpperInvariant();
            // Known S- layers and every S-SLAB* and S-ZONE-* layer are skipped. Unknown S- names
            // and all other layers are examined.
            if (L.StartsWith("S-") && (KnownLayers.Contains(L) || L.StartsWith("S-SLAB") || L.StartsWith("S-ZONE-"))) continue;
            int cols = 0, circs = 0, walls = 0;
            var colSides = new List<string>();
            foreach (var e in g)
            {
                if (Circle(e, out _, out double d))
                {
                    d *= k;
                    if (d >= 0.2 && d <= 1.5) { circs++; colSides.Add("Ø" + (d * 100).ToString("0")); }
                }
                else if (e.Pts.Count >= 4 && IsRect(e.Pts) && Rect(e.Pts, out _, out double b, out double h, out _))
                {
                    double s0 = Math.Min(b, h) * k, s1 = Math.Max(b, h) * k;
                    // The short side must be 0.2–1.5 m and the long side at most min(2 m, 3 ×
                    // short). Example: 0.3 × 0.9 passes; 0.3 × 1.0 fails.
                    if (s0 >= 0.2 && s0 <= 1.5 && s1 <= Math.Min(2, 3 * s0)) { cols++; colSides.Add((s0 * 100).ToString("0") + "×" + (s1 * 100).ToString("0")); }
                }
                else if (e.Type != "TEXT")
                    for (int i = 0; i + 1 < e.Pts.Count; i++)
                        if (Geo.Dist(e.Pts[i], e.Pts[i + 1]) * k > 2) { walls++; break; }
            }
            string obj = cols > 0 && circs > 0 ? cols + " مستطیلِ بسته و " + circs + " دایره"
                : cols > 0 ? cols + " مستطیلِ بسته"
                : circs + " دایره";
            string note = " ولی این لایه جزوِ لایه\u200Cهای " + AppName + " نیست";
            // Only the first matching rule reports, in this order: column name, wall name, beam
            // name, then an unnamed layer of rectangles. A layer whose shapes fit no rule gives no
            // message.
            if (ColumnWord.IsMatch(g.Key) && cols + circs > 0) unrec.Add("⚠ روی لایهٔ «\u202A" + g.Key + "\u202C»\u200F " + obj + " هست" + note + " — اگر ستون\u200Cاند، به S-COLUMN ببرید.");
            else if (WallWord.IsMatch(g.Key) && cols + walls > 0) unrec.Add("⚠ روی لایهٔ «\u202A" + g.Key + "\u202C»\u200F " + (cols + walls) + " شکل هست" + note + " — اگر دیوارِ برشی\u200Cاند، به S-SHEARWALL ببرید.");
            else if (BeamWord.IsMatch(g.Key) && walls > 0) unrec.Add("⚠ روی لایهٔ «\u202A" + g.Key + "\u202C»\u200F " + walls + " خطِ بلند هست" + note + " — اگر تیرند، به S-BEAM-INT (تیرِ نما: S-BEAM-EXT) ببرید.");
            else if (noColumnFile && !ArchWord.IsMatch(g.Key) && !ColumnWord.IsMatch(g.Key) && !BeamWord.IsMatch(g.Key) && cols >= 8)
            {
                // A nameless layer full of column-size rectangles, at least half of them one size.
                var common = colSides.Where(s => !s.StartsWith("Ø")).GroupBy(s => s).OrderByDescending(x => x.Count()).First();
                if (common.Count() >= 0.5 * cols)
                    unrec.Add("⚠ روی لایهٔ «\u202A" + g.Key + "\u202C»\u200F " + cols + " مستطیلِ بسته هست (بیشترشان " + common.Key + " سانت)" + note + " — اگر ستون\u200Cاند، به S-COLUMN ببرید.");
            }
        }
        return unrec;
    }

    // ── DXF flattening: lines, polylines, arcs, texts, points, circles and block uses ──
    static List<Ent> Flatten(DxfFile dxf)
    {
        var list = new List<Ent>();
        Ent pline = null;   // an old-style POLYLINE still collecting its VERTEX records
        foreach (var d in dxf.Entities)
        {
            // An old-style POLYLINE owns the VERTEX records that follow it. Any other record ends
            // it, a SEQEND is consumed, and anything else is then handled normally.
            if (pline != null)
            {
                if (d.Type == "VERTEX")
                {
                    double vx = d.Num(10, 0, double.NaN), vy = d.Num(20, 0, double.NaN);
                    // The point and its bulge are skipped together, which keeps Pts and Bulge
                    // aligned.
                    if (double.IsNaN(vx) || double.IsNaN(vy)) continue;
                    pline.Pts.Add(new P(vx, vy));
                    pline.Bulge.Add(d.Num(42, 0, 0));
                    continue;
                }
                if (pline.Pts.Count > 0) { ArcOf(pline); list.Add(pline); }
                pline = null;
                if (d.Type == "SEQEND") continue;
            }
            switch (d.Type)
            {
                case "LINE":
                    list.Add(new Ent { Type = "LINE", Layer = d.Layer, Pts = { new P(d.Num(10, 0, double.NaN), d.Num(20, 0, double.NaN)), new P(d.Num(11, 0, double.NaN), d.Num(21, 0, double.NaN)) } });
                    break;
                case "LWPOLYLINE":
                    {
                        // Arc is kept only when expansion added points, i.e. when the polyline has
                        // bulges.
                        var arc = d.ArcVertices(0.3);
                        var pts = d.Vertices();
                        list.Add(new Ent { Type = "PLINE", Layer = d.Layer, Pts = pts, Closed = d.Closed, Arc = arc.Count > pts.Count ? arc : null });
                    }
                    break;
                case "ARC":
                    {
                        var arc = Arcs.Arc(d.Num(10, 0, double.NaN), d.Num(20, 0, double.NaN), d.Num(40, 0, double.NaN), d.Num(50, 0, double.NaN), d.Num(51, 0, double.NaN), 0.3);
                        // Pts holds only the two end points, so the entity's box and clustering
                        // see only the ends; the curve is in Arc.
                        list.Add(new Ent { Type = "PLINE", Layer = d.Layer, Pts = { arc[0], arc[arc.Count - 1] }, Arc = arc });
                    }
                    break;
                case "POLYLINE":
                    pline = new Ent { Type = "PLINE", Layer = d.Layer, Closed = d.Closed };
                    break;
                case "TEXT":
                case "MTEXT":
                    {
                        string text = d.Txt(1, 0, "");
                        for (int i = 0; i < d.Count(3); i++) text = d.Txt(3, i, "") + text;
                        // A paragraph break \P becomes a space; codes such as \H2.5; and the grouping braces go.
                        text = Regex.Replace(text.Replace("\\P", " "), @"\\[A-Za-z][^;]*;|[{}]", "");   // drop MTEXT formatting codes
                        list.Add(new Ent { Type = "TEXT", Layer = d.Layer, Text = text, Pts = { new P(d.Num(10, 0, double.NaN), d.Num(20, 0, double.NaN)) } });
                    }
                    break;
                case "POINT":
                    list.Add(new Ent { Type = "POINT", Layer = d.Layer, Pts = { new P(d.Num(10, 0, double.NaN), d.Num(20, 0, double.NaN)) } });
                    break;
                case "CIRCLE":
                    {
                        double cx = d.Num(10, 0, double.NaN), cy = d.Num(20, 0, double.NaN), r = d.Num(40, 0, double.NaN);
                        var circle = new Ent { Type = "CIRCLE", Layer = d.Layer, Closed = true };
                        // 8 points at 45° steps, enough for Circle's 6-point minimum; their box
                        // equals the circle's box.
                        for (int i = 0; i < 8; i++)
                            circle.Pts.Add(new P(cx + r * Math.Cos(i * Math.PI / 4), cy + r * Math.Sin(i * Math.PI / 4)));
                        list.Add(circle);
                    }
                    break;
                case "INSERT":
                    list.AddRange(Insert(dxf, d));
                    break;
            }
        }
        if (pline != null && pline.Pts.Count > 0) { ArcOf(pline); list.Add(pline); }
        // Missing coordinates come back as NaN; any entity with one is dropped here, so later code
        // never meets NaN.
        return list.Where(x => x.Pts.All(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y))).ToList();
    }

    // A polyline with bulges gets its true arc outline.
    static void ArcOf(Ent poly)
    {
        // Arc stays null when every bulge is 0, so the polyline's own points serve as its outline.
        if (poly.Bulge.Any(b => Math.Abs(b) > 1e-9))
            poly.Arc = Arcs.Expand(poly.Pts, poly.Bulge, poly.Closed, 0.3);
    }

    static IEnumerable<Ent> Insert(DxfFile dxf, DxfEntity e)
    {
        // A block inserted on S-ORIGIN is an origin mark: only its insertion point counts.
        if ((e.Layer ?? "").Trim().ToUpperInvariant() == "S-ORIGIN")
            yield return new Ent { Type = "INSERT", Layer = e.Layer, Pts = { new P(e.Num(10, 0, double.NaN), e.Num(20, 0, double.NaN)) } };
        else if (dxf.Blocks.TryGetValue(e.Txt(2, 0, ""), out var body))
            // The block's LWPOLYLINEs, scaled, rotated and moved to the insertion point,
            // on the INSERT's own layer.
            {
                // Rotation is given in degrees. Only the block's LWPOLYLINEs are taken, and
                // without their bulges. Each point is scaled, then rotated, then moved.
                double sx = e.Num(41, 0, 1), sy = e.Num(42, 0, 1), rot = e.Num(50, 0, 0) * Math.PI / 180;
                if (double.IsNaN(sx)) sx = 1; if (double.IsNaN(sy)) sy = 1; if (double.IsNaN(rot)) rot = 0;
                P at = new P(e.Num(10, 0, double.NaN), e.Num(20, 0, double.NaN));
                Func<P, P> T = p => at + Geo.Rotate(new P(p.X * sx, p.Y * sy), rot);
                foreach (var ent in body.Where(x => x.Type == "LWPOLYLINE"))
                    yield return new Ent { Type = "PLINE", Layer = e.Layer, Closed = ent.Closed,
                                           Pts = ent.Vertices().Select(T).ToList() };
            }
    }

    static string F(double v)
    {
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    class Ent
    {
        public string Type;
        public string Layer;
        public List<P> Arc;
        public bool Closed;
        /// <summary>
        /// These scan Pts on every call and need at least one point; Read only clusters entities
        /// that have points.
        /// </summary>
        public double X0 { get { return Pts.Min(p => p.X); } }
        public double X1 { get { return Pts.Max(p => p.X); } }
        public double Y0 { get { return Pts.Min(p => p.Y); } }
        public double Y1 { get { return Pts.Max(p => p.Y); } }
        public string Text = "";
        public List<P> Pts = new List<P>();
        public List<double> Bulge = new List<double>();
    }
}   // class StructLayers
