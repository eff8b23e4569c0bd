/*
 * Builds a WaffleModel for one story from ETABS database tables. Tables are read through a static,
 * name-keyed cache that every call shares, so results persist between calls until ResetCache or
 * ForgetDesign clears them. Read first loads point coordinates into a lookup keyed by story and
 * unique name, and uses it to place panels, beams, columns, walls and strips, so points must be
 * loaded before any of those. After the geometry, Read runs ReadStrips, FindHoles and ReadDesign
 * in that order, then the design cover preferences. A missing table does not throw: Try adds a
 * note to the model and that section is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Reads a waffle slab model from the ETABS database tables: sections, panels, ribs,
/// frames, walls, grids, strips and the slab design results. Tables are cached by name;
/// a table that was not found is remembered and not asked for again.
/// </summary>
public static class WaffleData {
    /// <summary>
    /// Static, so a table read for one model is reused by every later call in the process; keys
    /// compare case-insensitively.
    /// </summary>
    static readonly Dictionary<string, Table> Cache = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names for which GetTable returned null or threw; Try skips these without asking ETABS again
    /// until ResetCache or ForgetDesign removes them.
    /// </summary>
    static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Drops every cached table and every remembered missing table.</summary>
    public static void ResetCache() { Cache.Clear(); Missing.Clear(); }

    /// <summary>Forgets only the cached slab design tables so that the next read fetches
    /// fresh design results; the model geometry stays cached.</summary>
    public static void ForgetDesign() {
        // The ToList snapshot is required because removing entries while enumerating the
        // dictionary's Keys would throw. The prefix covers the summary, punching and preferences
        // tables, all of which begin with "Concrete Slab Design".
        foreach (var k in Cache.Keys.Where(k => k.StartsWith("Concrete Slab Design", StringComparison.OrdinalIgnoreCase)).ToList()) Cache.Remove(k);
        // Clearing these names too means a design table that was absent earlier, for example
        // before a design run, is requested again.
        foreach (var k in Missing.Where(k => k.StartsWith("Concrete Slab Design", StringComparison.OrdinalIgnoreCase)).ToList()) Missing.Remove(k);
    }

    /// <summary>Returns the first of the given tables that can be read, from the cache
    /// when possible. Adds a note to the model when none is found.</summary>
    static Table Try(ControlContext ctx, WaffleModel m, params string[] names) {
        // Names are tried in the order given. A cached or newly read table is stored under its own
        // name, so an alias found once is found again directly from the cache.
        foreach (var nm in names) {
            Table t;
            if (Cache.TryGetValue(nm, out t)) return t;
            if (Missing.Contains(nm)) continue;
            try {
                // An exception from GetTable is handled the same way as a null result: the name
                // falls through to Missing.
                t = ctx.Etabs.GetTable(nm);
                if (t != null) { Cache[nm] = t; return t; }
            } catch (Exception) { }
            Missing.Add(nm);
        }
        // The note names only the first alias, even when several were tried.
        m.Notes.Add("table not found: " + names[0]); return null;
    }

    /// <summary>Stories that carry at least one area assigned a waffle slab section.</summary>
    public static List<string> WaffleStories(ControlContext ctx) {
        // This model exists only to collect Try's notes, which are then discarded.
        var m = new WaffleModel();
        var secs = Try(ctx, m, "Slab Property Definitions", "Area Section Property Definitions - Slab");
        var asg = Try(ctx, m, "Area Assignments - Section Properties");
        var stories = new List<string>();
        // Without a Story column the assignments cannot be grouped by story, so an empty list is
        // returned.
        if (secs == null || asg == null || !asg.Has("Story")) return stories;

        var waffle = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects the names of sections whose type reads "Waffle", ignoring case; the type column
        // is looked up under three possible names.
        for (int i = 0; i < secs.RowCount; i++)
            if (string.Equals(S(secs, i, "Property Type", "SlabType", "Slab Type"), "Waffle", StringComparison.OrdinalIgnoreCase))
                waffle.Add(S(secs, i, "Name"));
        for (int i = 0; i < asg.RowCount; i++) {
            var st = S(asg, i, "Story");
            // Each story is added once, in the order of its first qualifying assignment row.
            // List.Contains here uses the default case-sensitive comparison.
            if (waffle.Contains(S(asg, i, "Section Property", "Section")) && !stories.Contains(st)) stories.Add(st);
        }
        return stories;
    }

    // first non-empty cell among the given column names, trimmed; "" when none
    static string S(Table t, int r, params string[] cols) {
        // A column that exists but is blank falls through to the next alias. A whitespace-only
        // cell is not empty, so it is returned trimmed as "" without trying later aliases.
        foreach (var c in cols) if (t.Has(c)) { var v = t.Get(r, c); if (!string.IsNullOrEmpty(v)) return v.Trim(); }
        return "";
    }
    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Any, so "1,234.5" becomes 1234.5. A
    /// blank or unparseable cell gives 0, which is why callers treat values of 0 or less as "not
    /// given".
    /// </summary>
    static double N(Table t, int r, params string[] cols) {
        double d;
        return double.TryParse(S(t, r, cols), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    /// <param name="story">
    /// Story to read. Empty = the first story that carries a waffle panel; rows without
    /// a story are always taken.
    /// </param>
    public static WaffleModel Read(ControlContext ctx, string source, string story) {
        var m = new WaffleModel { Source = source };

        // Sections are not tied to a story, so every row is kept.
        var secs = Try(ctx, m, "Slab Property Definitions", "Area Section Property Definitions - Slab");
        if (secs != null)
            for (int i = 0; i < secs.RowCount; i++)
                m.Sections.Add(new WSection {
                    Name = S(secs, i, "Name"),
                    // the type column is named differently between versions
                    Type = S(secs, i, "Property Type", "SlabType", "Slab Type"),
                    Depth = N(secs, i, "Overall Depth"),
                    Thickness = N(secs, i, "Slab Thickness", "Thickness"),
                    RibTop = N(secs, i, "Rib Width at Top", "Rib Width Top"),
                    RibBottom = N(secs, i, "Rib Width at Bottom", "Rib Width Bottom"),
                    Spacing1 = N(secs, i, "Rib Spacing 1", "Rib Spacing Dir 1"),
                    Spacing2 = N(secs, i, "Rib Spacing 2", "Rib Spacing Dir 2"),
                    Material = S(secs, i, "Material")
                });

        // Keys are "story|name" and "|name", compared case-insensitively; each value holds X, Y
        // and Z.
        var pts = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var points = Try(ctx, m, "Point Object Connectivity");
        if (points != null)
            for (int i = 0; i < points.RowCount; i++) {
                var nm = S(points, i, "UniqueName", "Unique Name");
                var xyz = new[] { N(points, i, "X"), N(points, i, "Y"), N(points, i, "Z") };
                // Per story first, and by name alone as a fallback.
                pts[Key(S(points, i, "Story"), nm)] = xyz;
                // When one point name appears on several stories, the last row read owns the
                // bare-name key.
                pts[Key("", nm)] = xyz;
            }

        var asg = Try(ctx, m, "Area Assignments - Section Properties");
        // Maps "story|name" to {section, property type}. Walls later use the same map to find
        // their section.
        var panel = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        if (asg != null)
            for (int i = 0; i < asg.RowCount; i++)
                panel[Key(S(asg, i, "Story"), S(asg, i, "UniqueName", "Unique Name"))]
                    = new[] { S(asg, i, "Section Property", "Section"), S(asg, i, "Property Type") };

        // No story given: take the story that actually carries a waffle panel.
        if (string.IsNullOrEmpty(story) && asg != null && asg.Has("Story")) {
            // Takes the first assignment row, in table order, whose section is a waffle. If there
            // is none, story stays empty and onStory accepts every row.
            var wnames = new HashSet<string>(m.Sections.Where(s => s.IsWaffle).Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < asg.RowCount; i++)
                if (wnames.Contains(S(asg, i, "Section Property", "Section"))) { story = S(asg, i, "Story"); break; }
        }

        // Rows are kept when no story is chosen, when the row has no story, or when the row's
        // story matches the chosen one, ignoring case.
        Func<string, bool> onStory = st => string.IsNullOrEmpty(story) || string.IsNullOrEmpty(st) || string.Equals(st, story, StringComparison.OrdinalIgnoreCase);

        var fl = Try(ctx, m, "Floor Object Connectivity");
        if (fl != null) {
            // Holds the panel being built across rows, because one panel's vertices can span
            // several rows.
            WPanel current = null;
            for (int i = 0; i < fl.RowCount; i++) {
                var nm = S(fl, i, "Unique Name", "UniqueName");
                var st = S(fl, i, "Story");
                // A row with the same name as the current panel and an Order above 1 (or no
                // GUID) continues that panel's point list instead of starting a new panel.
                bool continuation = current != null
                    && string.Equals(nm, current.Name, StringComparison.OrdinalIgnoreCase)
                    && (N(fl, i, "Order") > 1 || string.IsNullOrEmpty(S(fl, i, "GUID")));

                // A row with a blank name is never a new panel, so it adds its points to current.
                // When a panel is off-story, current becomes null, and its following rows are
                // dropped at the null check below.
                if (!string.IsNullOrEmpty(nm) && !continuation) {
                    current = null;
                    if (!onStory(st)) continue;
                    current = new WPanel { Name = nm, Story = st };
                    string[] pa;
                    // A panel with no section assignment keeps Section and PropertyType at their
                    // defaults.
                    if (panel.TryGetValue(Key(st, nm), out pa)) { current.Section = pa[0]; current.PropertyType = pa[1]; }
                    m.Panels.Add(current);
                }
                if (current == null) continue;

                // the vertices are the columns UniquePt1, UniquePt2, ...
                for (int k = 1; k <= 60; k++) {
                    // Reads at most 60 vertex columns and stops at the first that does not exist.
                    // Blank cells, and ids not found in pts, are skipped without a note, and only
                    // X and Y are kept.
                    var col = "UniquePt" + k;
                    if (!fl.Has(col)) break;
                    var id = S(fl, i, col);
                    if (string.IsNullOrEmpty(id)) continue;
                    double[] p;
                    // The panel's own story is tried first, then the bare-name fallback.
                    if (pts.TryGetValue(Key(current.Story, id), out p) || pts.TryGetValue(Key("", id), out p))
                        current.Poly.Add(new[] { p[0], p[1] });
                }
            }
        }

        // rib origin of each panel
        var rl = Try(ctx, m, "Area Assignments - Slab Rib Locations");
        // Applies each row to every panel with that name. A row without a story applies to that
        // name on all stories.
        if (rl != null)
            for (int i = 0; i < rl.RowCount; i++) {
                var nm = S(rl, i, "UniqueName", "Unique Name");
                var st = S(rl, i, "Story");
                // The name and story tests here use ==, which is case-sensitive, unlike the
                // dictionaries above.
                foreach (var pn in m.Panels.Where(x => x.Name == nm && (string.IsNullOrEmpty(st) || x.Story == st))) {
                    pn.RibX = N(rl, i, "X");
                    pn.RibY = N(rl, i, "Y");
                    pn.HasRibOrigin = true;
                }
            }

        // local axis angle of each panel
        var la = Try(ctx, m, "Area Assignments - Local Axes");
        if (la != null)
            for (int i = 0; i < la.RowCount; i++) {
                // "Area" is a third alias for the object name. When several rows match the same
                // panel, the last one sets Angle.
                var nm = S(la, i, "UniqueName", "Unique Name", "Area");
                var st = S(la, i, "Story");
                foreach (var pn in m.Panels.Where(x => x.Name == nm && (string.IsNullOrEmpty(st) || x.Story == st)))
                    pn.Angle = N(la, i, "Angle");
            }

        var fsa = Try(ctx, m, "Frame Assignments - Section Properties");
        var sect = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (fsa != null)
            for (int i = 0; i < fsa.RowCount; i++)
                sect[Key(S(fsa, i, "Story"), S(fsa, i, "UniqueName", "Unique Name"))] = S(fsa, i, "Section Property", "Analysis Section", "Design Section");

        // Maps a section name to {width, depth}, or to {d, d, 1} for a circle; the third entry is
        // what sets Round on columns.
        var fsd = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        var rc = Try(ctx, m, "Frame Section Property Definitions - Concrete Rectangular");
        // Width and depth fall back to the t2 and t3 columns, and become 0 when neither parses.
        if (rc != null)
            for (int i = 0; i < rc.RowCount; i++) fsd[S(rc, i, "Name")] = new[] { N(rc, i, "Width", "t2"), N(rc, i, "Depth", "t3") };
        // Circular sections: width = depth = diameter, and a third entry marks them round.
        // This table is optional, so it is read directly and not noted when absent.
        Table rd = null;
        try {
            // Because this bypasses Try, the circle table is neither cached nor remembered as
            // missing, and it is requested on every Read.
            rd = ctx.Etabs.GetTable("Frame Section Property Definitions - Concrete Circle");
        } catch (Exception) { }
        // Diameters of 0 or less are skipped. A circle entry with the same name as a rectangular
        // one replaces it, because it is read later.
        if (rd != null)
            for (int i = 0; i < rd.RowCount; i++) { var dia = N(rd, i, "Diameter", "t3"); if (dia > 0) fsd[S(rd, i, "Name")] = new[] { dia, dia, 1 }; }

        var rot = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var fla = Try(ctx, m, "Frame Assignments - Local Axes");
        if (fla != null)
            for (int i = 0; i < fla.RowCount; i++) rot[Key(S(fla, i, "Story"), S(fla, i, "UniqueName", "Unique Name"))] = N(fla, i, "Angle");

        var bm = Try(ctx, m, "Beam Object Connectivity");
        if (bm != null)
            for (int i = 0; i < bm.RowCount; i++) {
                var st = S(bm, i, "Story");
                if (!onStory(st)) continue;
                var nm = S(bm, i, "Unique Name", "UniqueName");
                double[] i_, j_;
                // A beam missing either end point is dropped without a note.
                if (!Pt(pts, st, S(bm, i, "UniquePtI"), out i_) || !Pt(pts, st, S(bm, i, "UniquePtJ"), out j_)) continue;
                var b = new WBeam { Name = nm, Story = st, X1 = i_[0], Y1 = i_[1], X2 = j_[0], Y2 = j_[1] };
                string sec;
                if (sect.TryGetValue(Key(st, nm), out sec)) {
                    b.Section = sec;
                    double[] d;
                    // Width and depth stay at their defaults when the section has no dimension
                    // entry. FindHoles uses Width/2 as the beam's clearance.
                    if (fsd.TryGetValue(sec, out d)) { b.Width = d[0]; b.Depth = d[1]; }
                }
                m.Beams.Add(b);
            }

        var co = Try(ctx, m, "Column Object Connectivity");
        if (co != null)
            for (int i = 0; i < co.RowCount; i++) {
                var st = S(co, i, "Story");
                if (!onStory(st)) continue;
                var nm = S(co, i, "Unique Name", "UniqueName");
                double[] j_;
                // Only the J-end point gives the column's plan position, and a column without it
                // is skipped.
                if (!Pt(pts, st, S(co, i, "UniquePtJ"), out j_)) continue;
                var c = new WColumn { Name = nm, Story = st, X = j_[0], Y = j_[1] };
                string sec;
                if (sect.TryGetValue(Key(st, nm), out sec)) {
                    c.Section = sec;
                    double[] d;
                    // Round is true only for entries built from the circle table, which are the
                    // only ones with a third element.
                    if (fsd.TryGetValue(sec, out d)) { c.Width = d[0]; c.Depth = d[1]; c.Round = d.Length > 2; }
                }
                double ang;
                if (rot.TryGetValue(Key(st, nm), out ang)) c.Angle = ang;
                m.Columns.Add(c);
            }

        var wl = Try(ctx, m, "Wall Object Connectivity");
        if (wl != null)
            for (int i = 0; i < wl.RowCount; i++) {
                var st = S(wl, i, "Story");
                if (!onStory(st)) continue;
                // The wall's plan line is taken from its top points; if fewer than two sit at
                // the top, the first two points are used.
                var plan = new List<double[]>();
                // Up to four corner points, each kept with its Z so the top edge can be found.
                for (int k = 1; k <= 4; k++) { double[] p; if (Pt(pts, st, S(wl, i, "UniquePt" + k), out p)) plan.Add(p); }
                if (plan.Count < 2) continue;
                var zTop = plan.Max(p => p[2]);
                // Points within 1 length unit of the highest Z count as the top. For Z values
                // 3000, 3000, 0 and 0, the two points at 3000 form the plan line; if three sit at
                // the top, the first two are used.
                var top = plan.Where(p => Math.Abs(p[2] - zTop) < 1).ToList();
                // This covers sloped or irregular walls where only one point reaches the highest
                // Z.
                if (top.Count < 2) top = plan.Take(2).ToList();
                m.Walls.Add(new WWall { Name = S(wl, i, "UniqueName", "Unique Name"), Story = st, X1 = top[0][0], Y1 = top[0][1], X2 = top[1][0], Y2 = top[1][1] });
            }

        // Wall thickness from the wall's section; when it isn't there, the default stays.
        var wd = Try(ctx, m, "Wall Property Definitions - Specified");
        // Each wall's section comes from the area assignments map by story and name. A wall with
        // no assignment or a non-positive thickness keeps its default.
        if (wd != null && wd.RowCount > 0) {
            var th = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // A later row with the same section name overwrites the earlier thickness.
            for (int i = 0; i < wd.RowCount; i++) th[S(wd, i, "Name")] = N(wd, i, "Thickness");
            foreach (var w in m.Walls) {
                string[] a;
                double t;
                if (panel.TryGetValue(Key(w.Story, w.Name), out a) && th.TryGetValue(a[0], out t) && t > 0) w.Thickness = t;
            }
        }

        var gridT = Try(ctx, m, "Grid Definitions - Grid Lines");
        if (gridT != null)
            for (int i = 0; i < gridT.RowCount; i++) {
                var lt = S(gridT, i, "Grid Line Type", "LineType");
                // The direction is taken from the first letter of the line type; any other type is
                // skipped.
                var dir = lt.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? 'X'
                        : lt.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? 'Y'
                        : '?';
                if (dir == '?') continue;
                m.Grids.Add(new WGrid { Label = S(gridT, i, "ID", "GridID"), Dir = dir, Ordinate = N(gridT, i, "Ordinate") });
            }

        // Try may return null here; ReadStrips records that as StripTableFound = false.
        ReadStrips(Try(ctx, m, "Strip Object Connectivity"), pts, m);
        // This must follow the panel, beam, wall and column reads above, because FindHoles
        // measures coverage against all of them.
        FindHoles(m);
        // ReadDesign clears its own lists first. It can also be called alone after ForgetDesign to
        // refresh the results without reading the geometry again.
        ReadDesign(ctx, m);

        // The first of these preference tables that exists is used; the others are not consulted.
        var pref = Try(ctx, m, "Concrete Slab Design Preferences - ACI 318-14",
                               "Concrete Slab Design Preferences - ACI 318-19",
                               "Concrete Slab Design Preferences - ACI 318-11");
        // Only the first row is read. Covers of 0 or less keep the model's defaults, but
        // DesignBarSize is always assigned and becomes 0 when the column is blank.
        if (pref != null && pref.RowCount > 0) {
            if (N(pref, 0, "CoverTop") > 0) m.CoverTop = N(pref, 0, "CoverTop");
            if (N(pref, 0, "CoverBot") > 0) m.CoverBottom = N(pref, 0, "CoverBot");
            m.DesignBarSize = N(pref, 0, "BarSize");
        }
        return m;
    }

    // Each strip is a chain of segments; a row without a name continues the previous strip.
    static void ReadStrips(Table so, Dictionary<string, double[]> pts, WaffleModel m) {
        // Lets callers tell a missing strip table apart from a table that yielded no strips.
        m.StripTableFound = so != null;
        if (so == null) return;
        // State carried between rows: the current strip's name and layer, the previous segment's
        // end point and end widths, and its segment counter.
        string name = null;
        string layer = "";
        double[] prevEnd = null;
        double pxl = 0, pxr = 0;
        int seg = 0;
        var expected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < so.RowCount; i++) {
            var nm = S(so, i, "Name");
            // A row is a continuation when its name is blank or equals the current strip's name,
            // ignoring case. A blank name before any named row leaves nm null and is skipped.
            var continuing = string.IsNullOrEmpty(nm) || string.Equals(nm, name, StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(nm)) nm = name;
            if (string.IsNullOrEmpty(nm)) continue;

            // A strip name that reappears after a different strip starts again from segment 1, but
            // it is not added to StripNames a second time.
            if (!continuing) {
                name = nm; layer = S(so, i, "Layer"); prevEnd = null; seg = 0;
                if (!m.StripNames.Contains(nm, StringComparer.OrdinalIgnoreCase)) m.StripNames.Add(nm);
                // The declared count is truncated to an int and kept only when positive.
                var nseg = (int)N(so, i, "Number Segments", "NumSegments");
                if (nseg > 0) expected[nm] = nseg;
            }
            // The counter increases on every row, including failed ones, so the segment numbers in
            // messages match the row order within the strip.
            seg++;

            var a = S(so, i, "Strip Start Point");
            var b = S(so, i, "Segment End Point");
            double[] p1 = null;
            // a segment without a start point starts where the previous one ended
            if (!string.IsNullOrEmpty(a)) Pt(pts, "", a, out p1);
            else if (continuing) p1 = prevEnd;
            // Strip points are looked up by bare name only, because the story passed to Pt is "".
            double[] p2;
            // When a point cannot be resolved, a message naming the missing start or end point is
            // added to the strip's issues. prevEnd is cleared so a following segment without its
            // own start point also fails.
            if (p1 == null || !Pt(pts, "", b, out p2)) {
                var why = p1 == null ? (string.IsNullOrEmpty(a) ? "نقطهٔ آغاز ندارد" : "نقطهٔ آغاز (" + a + ") در جدولِ نقطه\u200Cها نیست")
                                     : "نقطهٔ پایان (" + (string.IsNullOrEmpty(b) ? "خالی" : b) + ") در جدولِ نقطه\u200Cها نیست";
                Issue(m, nm, "تکهٔ " + seg + ": " + why);
                prevEnd = null; continue;
            }

            var wl = N(so, i, "Start Width Left"); var wr = N(so, i, "Start Width Right");
            // Both start widths at 0 or less on a continuing row means the previous segment's end
            // widths are used.
            if (wl <= 0 && wr <= 0 && continuing) { wl = pxl; wr = pxr; }   // start width left blank
            var wel = N(so, i, "End Width Left"); var wer = N(so, i, "End Width Right");
            if (wel <= 0 && wer <= 0) { wel = wl; wer = wr; }   // end widths optional
            // prevEnd and the carried widths are updated before the zero-length test, so a
            // degenerate segment still passes its end on to the next one. Zero length means the
            // summed X and Y difference is under 1 unit.
            prevEnd = p2; pxl = wel; pxr = wer;
            if (Math.Abs(p1[0] - p2[0]) + Math.Abs(p1[1] - p2[1]) < 1) { Issue(m, nm, "تکهٔ " + seg + " طولِ صفر دارد"); continue; }

            // Each stored width is the mean of start and end; for example, a start-left width of
            // 500 and an end-left width of 700 give WidthLeft 600.
            m.Strips.Add(new WStrip {
                Name = nm,
                // a row without a layer keeps the strip's layer
                Layer = string.IsNullOrEmpty(S(so, i, "Layer")) ? layer : S(so, i, "Layer"),
                Segment = seg,
                X1 = p1[0], Y1 = p1[1], X2 = p2[0], Y2 = p2[1],
                WidthLeft = (wl + wel) / 2, WidthRight = (wr + wer) / 2
            });
        }

        // segments read versus the strip's declared "Number Segments"
        foreach (var nm in m.StripNames) {
            // Counts only the segments actually stored, so failed and zero-length rows are
            // excluded, and writes that count onto every segment of the strip.
            var made = m.Strips.Count(s => string.Equals(s.Name, nm, StringComparison.OrdinalIgnoreCase));
            foreach (var s in m.Strips.Where(s => string.Equals(s.Name, nm, StringComparison.OrdinalIgnoreCase))) s.Segments = made;
            int e;
            // The shortfall message is added only when at least one segment was made and fewer
            // than the declared number were read.
            if (expected.TryGetValue(nm, out e) && e > made && made > 0)
                Issue(m, nm, "از " + e + " تکه فقط " + made + " تکه خوانده شد");
        }
    }

    static void Issue(WaffleModel m, string strip, string why) {
        string prev;
        // Several messages for one strip are joined into a single string, in the order they were
        // found.
        m.StripIssues[strip] = m.StripIssues.TryGetValue(strip, out prev) ? prev + "؛ " + why : why;
    }

    /// <summary>
    /// Reads ETABS's own slab design results: the design spans of each strip with the
    /// required top, bottom and shear reinforcement at Start, Middle and End, and the
    /// punching shear checks.
    /// </summary>
    public static void ReadDesign(ControlContext ctx, WaffleModel m) {
        // Clearing first means repeated calls replace the results rather than appending to them.
        m.Spans.Clear();
        m.Punching.Clear();

        var span = Try(ctx, m, "Concrete Slab Design Summary - Span Definition Data");
        var flex = Try(ctx, m, "Concrete Slab Design Summary - Flexure and Shear Data");
        // When either summary table is absent, the method returns before the punching table is
        // read, so Punching stays empty.
        if (span == null || flex == null) return;

        var byKey = new Dictionary<string, WSpan>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < span.RowCount; i++) {
            var s = new WSpan {
                Strip   = S(span, i, "StripObject"), SpanId  = S(span, i, "SpanID"),
                Length  = N(span, i, "SpanLength"),
                X1      = N(span, i, "GlobalX1"), Y1 = N(span, i, "GlobalY1"),
                X2      = N(span, i, "GlobalX2"), Y2 = N(span, i, "GlobalY2"),
            };
            // The key is strip|span, compared case-insensitively. Flexure rows find their span
            // through this key.
            byKey[s.Strip + "|" + s.SpanId] = s;
            m.Spans.Add(s);
        }

        for (int i = 0; i < flex.RowCount; i++) {
            WSpan s;
            // Flexure rows for spans not present in the definition table are ignored.
            if (!byKey.TryGetValue(S(flex, i, "StripObject") + "|" + S(flex, i, "SpanID"), out s)) continue;
            var where = S(flex, i, "Location");
            var top = N(flex, i, "FTopArea");
            var bot = N(flex, i, "FBotArea");
            // The minimum areas keep the largest value found across all of the span's rows.
            s.TopMin = Math.Max(s.TopMin, N(flex, i, "FTopAMin"));
            s.BotMin = Math.Max(s.BotMin, N(flex, i, "FBotAMin"));

            // any status other than OK is kept on the span
            var flexStatus = S(flex, i, "Status");
            // The last non-OK status wins, and a later blank or OK row does not clear it.
            if (!string.IsNullOrEmpty(flexStatus) && !string.Equals(flexStatus, "OK", StringComparison.OrdinalIgnoreCase))
                s.Status = flexStatus;

            var vA = N(flex, i, "VArea");
            // The location is matched by its "Start" or "End" prefix; anything else, including a
            // blank, fills the middle values. When several rows share a location, the last one
            // wins.
            if (where.StartsWith("Start", StringComparison.OrdinalIgnoreCase))  { s.TopStart = top; s.BotStart = bot; s.VStart = vA; }
            else if (where.StartsWith("End", StringComparison.OrdinalIgnoreCase)) { s.TopEnd = top; s.BotEnd = bot; s.VEnd = vA; }
            else { s.TopMiddle = top; s.BotMiddle = bot; s.VMiddle = vA; }
        }

        // The punching table can list the same location several times. Keep one row per
        // location: a calculated one first, then the highest ratio.
        var pd = Try(ctx, m, "Concrete Slab Design - Punching Shear Data");
        if (pd != null)
            for (int i = 0; i < pd.RowCount; i++) m.Punching.Add(new WPunch {
                Point = S(pd, i, "Point"), X = N(pd, i, "GlobalX"), Y = N(pd, i, "GlobalY"),
                Status = S(pd, i, "Status"), Ratio = N(pd, i, "Ratio"), Location = S(pd, i, "Location")
            });

        // Rows are grouped by X and Y rounded to whole units, as text. For example, (1000.4,
        // 2000.2) "Not Calculated" ratio 0 and (1000.1, 1999.8) "OK" ratio 0.8 both key to
        // "1000,2000", and the OK row is kept.
        var one = m.Punching
            .GroupBy(q => Math.Round(q.X) + "," + Math.Round(q.Y))
            .Select(g => g.OrderBy(q => IsCalculated(q) ? 0 : 1).ThenByDescending(q => q.Ratio).First())
            .ToList();
        // The list is replaced in place, so any other reference to m.Punching sees the reduced
        // set.
        m.Punching.Clear(); m.Punching.AddRange(one);
    }

    /// <summary>
    /// A blank status counts as not calculated.
    /// </summary>
    public static bool IsCalculated(WPunch p) {
        // a punching row counts as calculated when it has a status that is not "not calc..."
        return !string.IsNullOrEmpty(p.Status) && p.Status.IndexOf("not calc", StringComparison.OrdinalIgnoreCase) < 0;
    }

    // openings: an area not covered by panels, at least 0.8 m² and enclosed on all four sides
    static void FindHoles(WaffleModel m) {
        // Only polygons with at least three vertices and a property type other than "Wall" count
        // as slab coverage.
        var polys = m.Panels.Where(p => p.Poly.Count >= 3 && !string.Equals(p.PropertyType, "Wall", StringComparison.OrdinalIgnoreCase)).Select(p => p.Poly).ToList();
        if (polys.Count == 0) return;
        double x0 = polys.SelectMany(q => q).Min(q => q[0]), x1 = polys.SelectMany(q => q).Max(q => q[0]);
        double y0 = polys.SelectMany(q => q).Min(q => q[1]), y1 = polys.SelectMany(q => q).Max(q => q[1]);
        // The sample grid spacing in model length units; 60 below is the clearance added around
        // beams, walls and columns.
        const double g = 200;
        int nx = (int)((x1 - x0) / g), ny = (int)((y1 - y0) / g);
        // Truncation means an extent under 600 units in either direction gives no holes. For a
        // 12000 by 8000 extent, nx = 60 and ny = 40, well under the 400000 limit.
        if (nx < 3 || ny < 3 || (long)nx * ny > 400000) return;

        Func<double, double, bool> inside = (x, y) => polys.Any(pl => InPoly(x, y, pl));
        var k = new bool[nx + 1, ny + 1];
        // Marks the grid nodes that fall inside any panel, using the even-odd rule.
        for (int a = 0; a <= nx; a++) for (int b = 0; b <= ny; b++) k[a, b] = inside(x0 + a * g, y0 + b * g);

        // A beam blocks nodes within half its width plus 60 of its axis, so a beam with no width
        // still blocks 60. A column blocks a square whose half-size is half its larger dimension
        // plus 60.
        Func<double, double, bool> blocked = (x, y) => m.Beams.Any(b => SegD(x, y, b.X1, b.Y1, b.X2, b.Y2) < b.Width / 2 + 60)
            || m.Walls.Any(w => SegD(x, y, w.X1, w.Y1, w.X2, w.Y2) < w.Thickness / 2 + 60)
            || m.Columns.Any(c => Math.Abs(c.X - x) < Math.Max(c.Width, c.Depth) / 2 + 60 && Math.Abs(c.Y - y) < Math.Max(c.Width, c.Depth) / 2 + 60);

        // covered: on a panel or next to a beam, wall or column
        var hole = new bool[nx + 1, ny + 1];
        // Despite its name, hole[a,b] being true means the node is covered, not open.
        for (int a = 0; a <= nx; a++) for (int b = 0; b <= ny; b++) hole[a, b] = k[a, b] || blocked(x0 + a * g, y0 + b * g);

        var seen = new bool[nx + 1, ny + 1];
        // Boundary nodes are never candidates, because every candidate needs covered nodes on all
        // four sides.
        for (int a = 1; a < nx; a++) for (int b = 1; b < ny; b++) {
            if (hole[a, b]) continue;
            // must be enclosed on all four sides
            bool l = false, rr = false, lo = false, up = false;
            // Each ray walks outward until it meets a covered node or leaves the grid; all four
            // rays must meet one.
            for (int i = a - 1; i >= 0 && !l; i--) l = hole[i, b];
            for (int i = a + 1; i <= nx && !rr; i++) rr = hole[i, b];
            for (int i = b - 1; i >= 0 && !lo; i--) lo = hole[a, i];
            for (int i = b + 1; i <= ny && !up; i++) up = hole[a, i];
            if (l && rr && lo && up) seen[a, b] = true;
        }
        // A breadth-first fill over 4-connected candidate nodes, tracking each region's node count
        // and bounding box.
        var vis = new bool[nx + 1, ny + 1];
        for (int a = 0; a <= nx; a++) for (int b = 0; b <= ny; b++) {
            if (!seen[a, b] || vis[a, b]) continue;
            int mna = a, mxa = a, mnb = b, mxb = b, cells = 0;
            var q = new Queue<int[]>(); q.Enqueue(new[] { a, b }); vis[a, b] = true;
            while (q.Count > 0) {
                var c = q.Dequeue(); cells++;
                mna = Math.Min(mna, c[0]); mxa = Math.Max(mxa, c[0]);
                mnb = Math.Min(mnb, c[1]); mxb = Math.Max(mxb, c[1]);
                foreach (var d in new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } }) {
                    int i = c[0] + d[0], j = c[1] + d[1];
                    if (i >= 0 && j >= 0 && i <= nx && j <= ny && !vis[i, j] && seen[i, j]) { vis[i, j] = true; q.Enqueue(new[] { i, j }); }
                }
            }
            // The region's size in length units is its span in nodes times g. A 5 by 5 node region
            // measures 1000 by 1000, which passes if it has at least 15 nodes, while a 4 by 4
            // region (640000) is rejected.
            double w_ = (mxa - mna + 1) * g, d_ = (mxb - mnb + 1) * g;
            // The 60% fill test rejects thin or diagonal regions whose bounding box is mostly
            // covered slab. The stored rectangle {xmin, ymin, xmax, ymax} extends half a cell
            // beyond the outer nodes.
            if (w_ * d_ >= 0.8 * 1000000 && cells >= 0.6 * (mxa - mna + 1) * (mxb - mnb + 1))
                m.Holes.Add(new[] { x0 + mna * g - g / 2, y0 + mnb * g - g / 2, x0 + mxa * g + g / 2, y0 + mxb * g + g / 2 });
        }
    }

    static bool InPoly(double x, double y, List<double[]> poly) {
        bool inside = false;
        // Even-odd ray cast toward +x; j starts at the last vertex, so the closing edge is tested
        // too.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
            double xi = poly[i][0], yi = poly[i][1], xj = poly[j][0], yj = poly[j][1];
            // The division is only reached when yi and yj lie on opposite sides of y, so yj - yi
            // is never zero there.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    static double SegD(double x, double y, double ax, double ay, double bx, double by) {
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        // The projection onto the segment is clamped to [0,1], giving the distance to the nearer
        // endpoint beyond the ends. A zero-length segment gives the distance to its start.
        double tt = len2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len2));
        double ex = ax + tt * dx - x, ey = ay + tt * dy - y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// With an empty story this yields "|name", the bare-name fallback key stored for points.
    /// </summary>
    static string Key(string story, string name) { return story + "|" + name; }
    static bool Pt(Dictionary<string, double[]> pts, string story, string id, out double[] p) {
        if (string.IsNullOrEmpty(id)) { p = null; return false; }
        // The story-specific key is tried first, then the bare name. With story "" both lookups
        // use the same key.
        return pts.TryGetValue(Key(story, id), out p) || pts.TryGetValue(Key("", id), out p);
    }
}
