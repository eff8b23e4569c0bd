/*
 * Builds a WallModel from the model's database tables in one pass through Read, which must run in
 * the order shown. Stories come first so story names resolve to levels, then piers from the wall
 * objects' labels. The design overwrites attach a section to each pier story, and the Section
 * Designer polygons and bars fill those sections in. Forces, ETABS shear reinforcing and seismic
 * displacements are then keyed by pier and story. The static helpers S, N, Try and TryStarting
 * read the tables so that a missing table or column gives null, "" or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Reads the shear walls from the model's tables: stories, piers and the section each pier story
/// gets in the wall-design overwrites (a Section Designer section, or a uniform layout), the
/// pier forces, the seismic displacements and ETABS's own shear reinforcing. Lengths in mm.
/// </summary>
public static class WallData
{
    /// <summary>The seismic system of the run; set before Read.</summary>
    public static SeismicSystem Seismic;

    /// <summary>
    /// Each step fills part of the same WallModel, and later steps read what earlier ones wrote.
    /// ReadOverwrites needs m.Stories and m.Piers, and ReadDesignerSections only loads the sections
    /// that ReadOverwrites named. A missing table leaves its part of the model empty rather than
    /// failing.
    /// </summary>
    public static WallModel Read(ControlContext ctx)
    {
        var m = new WallModel();
        // The plan walls are read before the overwrites because Uniform builds its sections from
        // m.Plan.Walls.
        ReadStories(ctx, m);
        m.Plan = PlanWalls.Read(ctx);
        m.Columns = m.Plan.Columns;

        // Piers from the labels of the wall objects; RW… are retaining walls.
        var pierOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each wall object's UniqueName to its pier label; a later row for the same object
        // overwrites an earlier one.
        var labels = Try(ctx, "Area Assignments - Pier Labels");
        if (labels != null)
            for (int i = 0; i < labels.RowCount; i++) pierOf[S(labels, i, "UniqueName")] = S(labels, i, "Pier Name");
        var walls = Try(ctx, "Wall Object Connectivity");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; walls != null && i < walls.RowCount; i++)
        {
            // Walls with no label, an empty label or "None" belong to no pier.
            if (!pierOf.TryGetValue(S(walls, i, "UniqueName"), out string pier) || pier == "" || pier.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;
            // Each pier is added once, in the order its first wall object appears in the
            // connectivity table.
            if (!seen.Add(pier)) continue;
            if (pier.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) m.Retaining.Add(pier);
            else m.Piers.Add(new WallPier { Label = pier });
        }

        // Maps each rebar material name to its Fy, so a Section Designer shape can take the yield
        // strength of its rebar material.
        var fyOf = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var rebar = Try(ctx, "Material Properties - Rebar Data");
        for (int i = 0; rebar != null && i < rebar.RowCount; i++) fyOf[S(rebar, i, "Material")] = N(rebar, i, "Fy");

        ReadOverwrites(ctx, m);
        ReadDesignerSections(ctx, m, fyOf);
        ReadForces(ctx, m);
        ReadDisplacements(ctx, m);

        var props = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sections = Try(ctx, "Area Assignments - Section Properties");
        for (int i = 0; sections != null && i < sections.RowCount; i++)
            if (pierOf.ContainsKey(S(sections, i, "UniqueName"))) props.Add(S(sections, i, "Section Property"));
        // Fc comes only from the area section properties assigned to labelled pier walls. Any
        // exception here is swallowed, leaving m.Fc as it was.
        try { m.Fc = ModelMaterial.AreaFc((cSapModel)ctx.Etabs.SapModel, props, ctx.Log); } catch (Exception) { }
        return m;
    }

    /// <summary>
    /// Stories are built bottom up, each starting where the one below ended. For example, a base
    /// elevation of 0 with heights 3000 then 3200 gives stories spanning 0 to 3000 and 3000 to
    /// 6200.
    /// </summary>
    static void ReadStories(ControlContext ctx, WallModel m)
    {
        var t = Try(ctx, "Story Definitions");
        var b = Try(ctx, "Tower and Base Story Definitions");
        // The first row's BSElev is the base elevation; with no such table the stack starts at 0.
        double z = b != null && b.RowCount > 0 ? N(b, 0, "BSElev") : 0;
        // ETABS lists the stories top down.
        for (int i = (t == null ? 0 : t.RowCount) - 1; i >= 0; i--)
        {
            // Some table layouts put the story name under "Name" instead of "Story".
            string name = S(t, i, "Story");
            if (name == "") name = S(t, i, "Name");
            double h = N(t, i, "Height");
            m.Stories.Add(new WallStory { Name = name, Bottom = z, Top = z + h });
            z += h;
        }
    }

    /// <summary>The pier stories and their sections from "Shear Wall Pier Design Overwrites - code".</summary>
    static void ReadOverwrites(ControlContext ctx, WallModel m)
    {
        // The table's full name ends with the design code, so it is found by prefix.
        var t = TryStarting(ctx, "Shear Wall Pier Design Overwrites");
        // Logs a warning and returns, so every pier keeps an empty story list.
        if (t == null) { ctx.Log("⚠ جدولِ Overwrites ِ طراحیِ دیوار در مدل نیست."); return; }
        for (int i = 0; i < t.RowCount; i++)
        {
            // Rows for piers not in m.Piers, such as the RW retaining walls or labels with no wall
            // object, are skipped along with rows whose story is unknown.
            WallPier pier = m.Piers.FirstOrDefault(p => p.Label.Equals(S(t, i, "Pier"), StringComparison.OrdinalIgnoreCase));
            WallStory story = m.Story(S(t, i, "Story"));
            if (pier == null || story == null) continue;
            string type = S(t, i, "Pier Section Type");
            // Section starts as the bottom section of the pier story and is replaced below for
            // uniform layouts.
            var ps = new PierStory { Story = story, SectionType = type, Section = S(t, i, "Pier Sec. Bottom") };
            if (type.StartsWith("Uniform", StringComparison.OrdinalIgnoreCase))
            {
                ps.Uniform = true;
                // A uniform layout has no named section, so one is made up from the pier and
                // story, e.g. "P1-Story2 UNIFORM".
                ps.Section = pier.Label + "-" + story.Name + " UNIFORM";
                WallSection u = Uniform(m, pier.Label, story.Name, ps.Section, Dia(S(t, i, "End/Corner Bar Name")),
                    Dia(S(t, i, "Edge Bar Name")), N(t, i, "Edge Bar Spacing"), N(t, i, "Clear Cover"));
                // When Uniform gives null, the pier story still names this section, but the
                // section never reaches m.Sections.
                if (u != null) m.Sections[u.Name] = u;
            }
            pier.Stories.Add(ps);
        }
        // Stories are sorted by level so that index 0 is the pier's base story, which the design
        // code relies on.
        foreach (WallPier p in m.Piers) p.Stories.Sort((a, b) => a.Story.Bottom.CompareTo(b.Story.Bottom));
    }

    /// <summary>A straight pier of the plan's length and thickness with the uniform bars of its overwrites.</summary>
    static WallSection Uniform(WallModel m, string pier, string story, string name, double end, double edge, double spacing, double cover)
    {
        // The plan walls of this pier at this story are its legs. Their lengths add up to the
        // section length, and the thickest leg sets the thickness.
        var legs = m.Plan.Walls.Where(w => w.Pier.Equals(pier, StringComparison.OrdinalIgnoreCase) && w.Story.Equals(story, StringComparison.OrdinalIgnoreCase)).ToList();
        // Returns null without legs or without an edge bar size, so no section is made.
        if (legs.Count == 0 || edge <= 0) return null;
        double lw = legs.Sum(w => w.Length), tw = legs.Max(w => w.T);
        // The rectangle runs counter-clockwise from the origin: edge 0 is the bottom long face,
        // edge 1 the right end, edge 2 the top long face and edge 3 the left end.
        var shape = new WallShape { Name = "WEB", Poly = { new[] { 0.0, 0 }, new[] { lw, 0 }, new[] { lw, tw }, new[] { 0.0, tw } } };
        // End bars go at all four corners. Edge bars at the given spacing go only on the two long
        // faces (edges 0 and 2), and the short ends get none. Counts are all zero, so the spacing
        // rule applies.
        shape.Bars = Place(shape.Poly, Enumerable.Repeat(end, 4).ToArray(), new[] { edge, 0, edge, 0 },
            Enumerable.Repeat(cover, 4).ToArray(), new[] { spacing, 0, spacing, 0 }, new int[4]);
        return new WallSection { Name = name, Shapes = { shape } };
    }

    /// <summary>Section Designer pier sections: the shapes' corners (continuation rows leave names empty) and their bars.</summary>
    static void ReadDesignerSections(ControlContext ctx, WallModel m, Dictionary<string, double> fyOf)
    {
        // Only sections named by non-uniform pier stories are loaded, which skips unused Section
        // Designer sections.
        var wanted = new HashSet<string>(m.Piers.SelectMany(p => p.Stories).Where(s => !s.Uniform).Select(s => s.Section), StringComparer.OrdinalIgnoreCase);
        var poly = Try(ctx, "Section Designer Shapes - Concrete Polygon");
        if (poly == null || wanted.Count == 0) return;
        string section = "", shapeName = "";
        for (int i = 0; i < poly.RowCount; i++)
        {
            // Continuation rows carry empty names, so the last non-empty section and shape names
            // are carried forward to them.
            if (S(poly, i, "Section Name") != "") section = S(poly, i, "Section Name");
            if (S(poly, i, "Shape Name") != "") shapeName = S(poly, i, "Shape Name");
            if (!wanted.Contains(section)) continue;
            // Each polygon row adds one corner to its shape, creating the section and shape on
            // first sight. Corner order follows row order, and the corner and edge IDs below
            // depend on it.
            if (!m.Sections.TryGetValue(section, out WallSection sec)) m.Sections[section] = sec = new WallSection { Name = section };
            WallShape shape = sec.Shapes.FirstOrDefault(s => s.Name == shapeName);
            if (shape == null) sec.Shapes.Add(shape = new WallShape { Name = shapeName });
            shape.Poly.Add(new[] { N(poly, i, "X"), N(poly, i, "Y") });
            if (fyOf.TryGetValue(S(poly, i, "Rebar Material"), out double fy)) shape.Fy = fy;
        }
        var edges = Try(ctx, "Section Designer Shapes - Reinforcing Along Shape Edges");
        var corners = Try(ctx, "Section Designer Shapes - Reinforcing At Shape Corners");
        foreach (WallSection sec in m.Sections.Values.Where(s => wanted.Contains(s.Name)))
            foreach (WallShape shape in sec.Shapes)
            {
                // Corner and edge IDs in the tables are 1-based. Edge k runs from corner k to
                // corner k+1, wrapping round, and IDs outside the polygon are ignored.
                int n = shape.Poly.Count;
                double[] cornerDia = new double[n], edgeDia = new double[n], cover = new double[n], spacing = new double[n];
                int[] count = new int[n];
                for (int i = 0; corners != null && i < corners.RowCount; i++)
                {
                    int k = (int)N(corners, i, "Corner ID") - 1;
                    if (Mine(corners, i, sec, shape) && k >= 0 && k < n) cornerDia[k] = N(corners, i, "Diameter");
                }
                for (int i = 0; edges != null && i < edges.RowCount; i++)
                {
                    int k = (int)N(edges, i, "Edge ID") - 1;
                    if (!Mine(edges, i, sec, shape) || k < 0 || k >= n) continue;
                    edgeDia[k] = N(edges, i, "Diameter");
                    cover[k] = N(edges, i, "Clear Cover to Rebar");
                    // A spacing layout gives a maximum pitch; any other layout gives a fixed
                    // number of bars between the corners.
                    if (S(edges, i, "Bar Layout Type").StartsWith("Spac", StringComparison.OrdinalIgnoreCase)) spacing[k] = N(edges, i, "Maximum Bar Spacing");
                    else count[k] = (int)N(edges, i, "Number of Bars");
                }
                // An edge without a row keeps the shape's cover.
                double common = cover.Max();
                // If no edge has a row at all, common is 0 and every cover stays 0.
                for (int k = 0; k < n; k++) if (cover[k] <= 0) cover[k] = common;
                shape.Bars = Place(shape.Poly, cornerDia, edgeDia, cover, spacing, count);
            }
        // The section is laid along its longer side.
        foreach (WallSection sec in m.Sections.Values.Where(s => wanted.Contains(s.Name) && s.Shapes.Count > 0))
        {
            var all = sec.Shapes.SelectMany(s => s.Poly).ToList();
            // The axis with the larger extent over all the section's corners becomes U, the length
            // along the wall, and V is the thickness. Ties go to X.
            bool alongX = all.Max(p => p[0]) - all.Min(p => p[0]) >= all.Max(p => p[1]) - all.Min(p => p[1]);
            double u0 = all.Min(p => alongX ? p[0] : p[1]), v0 = all.Min(p => alongX ? p[1] : p[0]);
            foreach (WallShape s in sec.Shapes)
            {
                // Corners and bars are shifted so the section's smallest U and V are 0. When the
                // wall runs along Y, the two coordinates are swapped.
                s.Poly = s.Poly.Select(p => alongX ? new[] { p[0] - u0, p[1] - v0 } : new[] { p[1] - u0, p[0] - v0 }).ToList();
                foreach (WallBar b in s.Bars) { double u = alongX ? b.U : b.V, v = alongX ? b.V : b.U; b.U = u - u0; b.V = v - v0; }
            }
        }
    }

    /// <summary>
    /// True when the table row belongs to this section and shape, matching names
    /// case-insensitively.
    /// </summary>
    static bool Mine(Table t, int i, WallSection sec, WallShape shape)
    {
        return S(t, i, "Section Name").Equals(sec.Name, StringComparison.OrdinalIgnoreCase) && S(t, i, "Shape Name").Equals(shape.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bars of a polygon: a corner bar where its diameter is given, set in by each side's cover and
    /// half the bar (the right-angled corners of wall shapes); along each edge a number of bars
    /// or as many as the spacing needs between the corner bars.
    /// </summary>
    static List<WallBar> Place(List<double[]> poly, double[] cornerDia, double[] edgeDia, double[] cover, double[] spacing, int[] count)
    {
        // Returns no bars for a polygon with fewer than three corners.
        int n = poly.Count;
        var bars = new List<WallBar>();
        if (n < 3) return bars;
        double area = 0;
        // The shoelace sum is positive for a counter-clockwise polygon. sign turns the left-hand
        // normal of each edge so that it points inside for either winding.
        for (int k = 0; k < n; k++) area += poly[k][0] * poly[(k + 1) % n][1] - poly[(k + 1) % n][0] * poly[k][1];
        double sign = area >= 0 ? 1 : -1;
        Func<int, double[]> inward = k =>
        {
            double dx = poly[(k + 1) % n][0] - poly[k][0], dy = poly[(k + 1) % n][1] - poly[k][1], len = Math.Sqrt(dx * dx + dy * dy);
            // Unit normal of edge k pointing into the polygon; a zero-length edge gives a zero
            // vector.
            return len <= 0 ? new double[2] : new[] { -dy / len * sign, dx / len * sign };
        };
        Func<int, double, double[]> corner = (k, d) =>
        {
            // Shifts corner k inward from both sides that meet there, by each side's cover plus
            // half the bar. This lands the bar at the right spot only when the corner is square.
            int prev = (k + n - 1) % n;
            double[] a = inward(prev), b = inward(k);
            double oa = cover[prev] + d / 2, ob = cover[k] + d / 2;
            return new[] { poly[k][0] + a[0] * oa + b[0] * ob, poly[k][1] + a[1] * oa + b[1] * ob };
        };
        for (int k = 0; k < n; k++)
            if (cornerDia[k] > 0) { double[] p = corner(k, cornerDia[k]); bars.Add(new WallBar { U = p[0], V = p[1], Dia = cornerDia[k] }); }
        for (int k = 0; k < n; k++)
        {
            double d = edgeDia[k];
            if (d <= 0) continue;
            // Edge bars lie between the two corner positions computed for the edge bar's own
            // diameter. Only the inner bars are added, because the ends are the corner bars.
            double[] a = corner(k, d), b = corner((k + 1) % n, d);
            double len = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
            // With a spacing, the count of gaps is rounded up and the ends are dropped. A length
            // of 1000 at 200 gives ceil(5) − 1 = 4 inner bars at 200; 1050 gives ceil(5.25) − 1 =
            // 5 inner bars at 175. The 1e-9 keeps an exact multiple from gaining a bar.
            int inner = count[k] > 0 ? count[k] : spacing[k] > 0 ? (int)Math.Ceiling(len / spacing[k] - 1e-9) - 1 : 0;
            for (int j = 1; j <= inner; j++)
                bars.Add(new WallBar { U = a[0] + (b[0] - a[0]) * j / (inner + 1), V = a[1] + (b[1] - a[1]) * j / (inner + 1), Dia = d });
        }
        return bars;
    }

    /// <summary>Largest compression, moment and shear at each pier story's bottom, over the combinations.</summary>
    static void ReadForces(ControlContext ctx, WallModel m)
    {
        var t = Try(ctx, "Pier Forces");
        if (t == null) return;
        // If any combination rows exist, only combinations count; otherwise every case counts.
        bool combos = Enumerable.Range(0, t.RowCount).Any(i => S(t, i, "Case Type").StartsWith("Comb", StringComparison.OrdinalIgnoreCase));
        for (int i = 0; i < t.RowCount; i++)
        {
            if (!S(t, i, "Location").StartsWith("Bot", StringComparison.OrdinalIgnoreCase)) continue;
            if (combos && !S(t, i, "Case Type").StartsWith("Comb", StringComparison.OrdinalIgnoreCase)) continue;
            // Forces are keyed "pier|story", the key Design and Horizontal look up.
            string key = S(t, i, "Pier") + "|" + S(t, i, "Story");
            if (!m.Forces.TryGetValue(key, out PierForce f)) m.Forces[key] = f = new PierForce();
            // ETABS gives compression as negative P.
            f.Pu = Math.Max(f.Pu, -N(t, i, "P"));
            // Moment and shear are taken by magnitude, so their sign in the table does not matter.
            f.Mu = Math.Max(f.Mu, Math.Abs(N(t, i, "M3")));
            f.Vu = Math.Max(f.Vu, Math.Abs(N(t, i, "V2")));
        }
        var design = TryStarting(ctx, "Shear Wall Pier Design Summary");
        // The summary is read only if it has a "Shear Rebar" column. Repeated rows for a pier
        // story keep the largest value.
        for (int i = 0; design != null && design.Has("Shear Rebar") && i < design.RowCount; i++)
        {
            string key = S(design, i, "Pier Label") + "|" + S(design, i, "Story");
            m.ShearAvs[key] = Math.Max(m.ShearAvs.TryGetValue(key, out double v) ? v : 0, N(design, i, "Shear Rebar"));
        }
    }

    /// <summary>Seismic cases (patterns of type Seismic) and the stories' largest centre-of-mass displacements in them.</summary>
    static void ReadDisplacements(ControlContext ctx, WallModel m)
    {
        // The seismic cases are the names of the patterns whose Type is "Seismic".
        var patterns = Try(ctx, "Load Pattern Definitions");
        for (int i = 0; patterns != null && i < patterns.RowCount; i++)
            if (S(patterns, i, "Type").Equals("Seismic", StringComparison.OrdinalIgnoreCase)) m.DispCases.Add(S(patterns, i, "Name"));
        var t = Try(ctx, "Diaphragm Center Of Mass Displacements");
        for (int i = 0; t != null && i < t.RowCount; i++)
        {
            // Rows from any other output case are skipped.
            if (!m.DispCases.Contains(S(t, i, "Output Case"), StringComparer.OrdinalIgnoreCase)) continue;
            string story = S(t, i, "Story");
            // Each story keeps the largest absolute UX at index 0 and UY at index 1, over all
            // seismic cases.
            if (!m.StoryDisp.TryGetValue(story, out double[] d)) m.StoryDisp[story] = d = new double[2];
            d[0] = Math.Max(d[0], Math.Abs(N(t, i, "UX")));
            d[1] = Math.Max(d[1], Math.Abs(N(t, i, "UY")));
        }
    }

    /// <summary>
    /// Cover of the wall bars: the form's CoverMm, else table 9-A1-6 for exposure XCA1 (25 mm from
    /// C25 up, 30 below).
    /// </summary>
    public static double FormOrCodeCover(ControlContext ctx, WallModel model)
    {
        // A positive CoverMm on the form wins; 0 or a missing entry falls back to the concrete
        // strength.
        double form = ctx.GetNumber("CoverMm", 0);
        if (form > 0) return form;
        // For example, Fc 30 gives 25 mm and Fc 21 gives 30 mm.
        return model.Fc >= 25 ? 25 : 30;
    }

    static double Dia(string size)
    {
        // The first number in a bar name is taken as its diameter, so "20d" gives 20 and "12.5"
        // gives 12.5. A name with no digits, or null, gives 0.
        Match d = Regex.Match(size ?? "", "[0-9]+(\\.[0-9]+)?");
        return d.Success ? double.Parse(d.Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>A table of the model, or null when it is missing or unreadable.</summary>
    public static Table Try(ControlContext ctx, string name)
    {
        // Any exception from reading the table is turned into null.
        try { return ctx.Etabs.GetTable(name); } catch { return null; }
    }

    /// <summary>The first table whose name starts with the given text (the design code follows it).</summary>
    static Table TryStarting(ControlContext ctx, string prefix)
    {
        IList<string> names = null;
        // If the table names cannot be listed, no table is found.
        try { names = ctx.Etabs.GetTableNames(); } catch { }
        string name = names == null ? null : names.FirstOrDefault(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return name == null ? null : Try(ctx, name);
    }

    /// <summary>A trimmed cell; "" for an absent column.</summary>
    public static string S(Table t, int row, string col)
    {
        // A null table also gives "", which lets the callers loop over optional tables without
        // further checks.
        return t == null || !t.Has(col) ? "" : (t.Get(row, col) ?? "").Trim();
    }

    /// <summary>A number, invariant culture; 0 when empty or unparsable.</summary>
    public static double N(Table t, int row, string col)
    {
        // A missing column and a non-numeric cell both read as 0, so callers cannot tell them
        // apart from a real zero.
        return double.TryParse(S(t, row, col), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
    }
}
