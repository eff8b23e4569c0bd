/*
 * Reads the foundation layout from the open model's tables: point coordinates, floor and frame
 * connectivity, section assignments and local-axis angles. The base level is the lowest column
 * foot. Mat and footing floor objects become panels, columns whose lower end lies at the base
 * become base columns, and, on request, beams with both ends at the base become grade beams.
 * Two-way footings with at most one column inside are reclassified as isolated. Types groups
 * panels of equal kind, section and size, and TypeOf finds a panel's group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// شالوده از مدلِ ایتبس (واحد N-mm): سطح‌هایی که مقطعشان Mat یا Footing است، ستون‌هایی که
/// پایشان در پایین‌ترین تراز است، و تیرهای همان تراز (شناژ). هندسه از جدول‌ها، ابعادِ مقطع از API.
/// </summary>
public static class FoundationLayout
{
    const double Level = 50;   // mm — نقطه‌ای که تا این فاصله از ترازِ پایه است، در تراز است

    public static FoundationModel Read(ControlContext ctx, cSapModel sap, bool gradeBeams)
    {
        var m = new FoundationModel();
        // Point coordinates are keyed by unique name without regard to case; every later table
        // looks up its corner and end points here.
        var pts = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        Table t = Get(ctx, "Point Object Connectivity");
        for (int r = 0; t != null && r < t.RowCount; r++)
            pts[Cell(t, r, "UniqueName", "Unique Name")] = new[] { Num(t, r, "X"), Num(t, r, "Y"), Num(t, r, "Z") };

        // ترازِ پایه: پایین‌ترین پای ستون، وگرنه پایین‌ترین نقطه
        var cols = Frames(ctx, "Column Object Connectivity", pts);
        // BaseZ falls back to the lowest point when there are no columns, and to 0 for an empty
        // model.
        m.BaseZ = cols.Count > 0 ? cols.Min(c => Math.Min(c.I[2], c.J[2])) : pts.Count > 0 ? pts.Values.Min(p => p[2]) : 0;
        // With Level = 50, a point at BaseZ + 30 mm counts as at the base, and one at BaseZ + 60
        // mm does not.
        Func<double[], bool> atBase = p => Math.Abs(p[2] - m.BaseZ) <= Level;

        var secOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        t = Get(ctx, "Area Assignments - Section Properties");
        for (int r = 0; t != null && r < t.RowCount; r++)
            secOf[Cell(t, r, "UniqueName", "Unique Name")] = Cell(t, r, "Section Property", "Section");

        t = Get(ctx, "Floor Object Connectivity");
        for (int r = 0; t != null && r < t.RowCount; r++)
        {
            var corners = new List<double[]>();
            double[] p;
            // Corner columns UniquePt1, UniquePt2 and so on are read until the next one is
            // missing; corners with unknown points are dropped.
            for (int k = 1; t.Has("UniquePt" + k); k++)
                if (pts.TryGetValue(Cell(t, r, "UniquePt" + k), out p)) corners.Add(p);
            // Panels left with fewer than three known corners cannot form an outline and are
            // skipped.
            if (corners.Count < 3) continue;
            string name = Cell(t, r, "UniqueName", "Unique Name"), sec;
            secOf.TryGetValue(name, out sec);
            eSlabType type = eSlabType.Slab; eShellType shell = 0;
            string mat = "", notes = "", guid = ""; double th = 0; int color = 0;
            // A missing section, or a failed GetSlab call, counts as an ordinary slab, so the
            // object is not treated as a foundation.
            if (string.IsNullOrEmpty(sec) || sap.PropArea.GetSlab(sec, ref type, ref shell, ref mat, ref th, ref color, ref notes, ref guid) != 0)
                type = eSlabType.Slab;
            if (type != eSlabType.Mat && type != eSlabType.Footing)
            {
                // Ordinary slabs lying wholly at the base level are counted but not kept.
                if (corners.All(atBase)) m.SlabPanelsSkipped++;
                continue;
            }
            m.Panels.Add(new FoundationPanel
            {
                UniqueName = name, Story = Cell(t, r, "Story"), Section = sec, Thickness = th,
                Kind = type == eSlabType.Mat ? FoundationKind.Mat : FoundationKind.Footing,
                Corners = corners.Select(q => new[] { q[0], q[1] }).ToList(),
                Z = corners.Average(q => q[2]),
            });
        }

        var angle = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        t = Get(ctx, "Frame Assignments - Local Axes");
        // Local-axis angles are kept in degrees per frame; a frame with no row keeps angle 0.
        for (int r = 0; t != null && r < t.RowCount; r++) angle[Cell(t, r, "UniqueName", "Unique Name")] = Num(t, r, "Angle");
        foreach (Frame c in cols)
        {
            // The foot is whichever end is lower, so columns drawn top-down are handled the same
            // way.
            double[] foot = c.I[2] <= c.J[2] ? c.I : c.J;
            // A column is skipped when its foot is off the base level, or when its name was
            // already added.
            if (!atBase(foot) || m.Columns.Any(q => q.UniqueName == c.Name)) continue;
            double t3, t2; bool round;
            Size(sap, c.Section, out t3, out t2, out round);
            double a; angle.TryGetValue(c.Name, out a);
            // The angle goes to radians; at 90 degrees Axis2 becomes (0, 1) and Axis3 becomes (-1,
            // 0), always perpendicular.
            a *= Math.PI / 180;
            m.Columns.Add(new BaseColumn
            {
                UniqueName = c.Name, Label = c.Label, Section = c.Section, X = foot[0], Y = foot[1], BaseZ = foot[2],
                T3 = t3, T2 = t2, Round = round,
                Axis2 = new[] { Math.Cos(a), Math.Sin(a) }, Axis3 = new[] { -Math.Sin(a), Math.Cos(a) },
            });
        }

        if (gradeBeams)
            foreach (Frame b in Frames(ctx, "Beam Object Connectivity", pts).Where(q => atBase(q.I) && atBase(q.J)))
            {
                double depth, width; bool round;
                // Size returns t3 then t2, so a beam's depth is t3 and its width is t2.
                Size(sap, b.Section, out depth, out width, out round);
                m.GradeBeams.Add(new GradeBeam
                {
                    UniqueName = b.Name, Label = b.Label, Section = b.Section, X1 = b.I[0], Y1 = b.I[1], X2 = b.J[0], Y2 = b.J[1],
                    Width = width, Depth = depth, Z = (b.I[2] + b.J[2]) / 2,
                });
            }

        // پیِ دوطرفه‌ای که یک ستون یا هیچ ستونی رویش است، منفرد است
        foreach (FoundationPanel p in m.Panels.Where(q => q.Kind == FoundationKind.Footing && q.IsTwoWay
                 && m.Columns.Count(c => SafeFoundation.InPoly(c.X, c.Y, q.Corners)) <= 1))
            p.Kind = FoundationKind.Isolated;
        ctx.Log("ترازِ پایه " + Math.Round(m.BaseZ) + " mm: " + m.Panels.Count + " شالوده، " + m.Columns.Count + " ستون، " + m.GradeBeams.Count + " شناژ.");
        return m;
    }

    /// <summary>تیپ‌ها: شالوده‌های هم‌نوع، هم‌مقطع و هم‌اندازه (تا ۱ mm)، به ترتیبِ نوع و اندازه.</summary>
    public static List<FoundationType> Types(IList<FoundationPanel> panels)
    {
        var types = new List<FoundationType>();
        // Sorting by kind and size means types come out in that order, and the first panel of each
        // group sets its stored dimensions.
        foreach (FoundationPanel p in panels.OrderBy(q => q.Kind).ThenBy(q => q.ShortSide).ThenBy(q => q.LongSide).ThenBy(q => q.Thickness))
        {
            FoundationType t = TypeOf(types, p);
            if (t == null)
                types.Add(t = new FoundationType { Section = p.Section, Kind = p.Kind, TwoWay = p.IsTwoWay,
                    LongSide = p.LongSide, ShortSide = p.ShortSide, Thickness = p.Thickness });
            t.PanelCount++;
        }
        return types;
    }

    /// <summary>تیپِ یک شالوده؛ null وقتی در فهرست نیست.</summary>
    public static FoundationType TypeOf(IList<FoundationType> types, FoundationPanel p)
    {
        // Kind, section and two-way flag must match exactly; long side, short side and thickness
        // may differ by less than 1 mm.
        return types.FirstOrDefault(q => q.Kind == p.Kind && q.Section == p.Section && q.TwoWay == p.IsTwoWay
            && Math.Abs(q.LongSide - p.LongSide) < 1 && Math.Abs(q.ShortSide - p.ShortSide) < 1 && Math.Abs(q.Thickness - p.Thickness) < 1);
    }

    class Frame { public string Name, Label, Section; public double[] I, J; }

    static List<Frame> Frames(ControlContext ctx, string table, Dictionary<string, double[]> pts)
    {
        var sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Table s = Get(ctx, "Frame Assignments - Section Properties");
        for (int r = 0; s != null && r < s.RowCount; r++)
            sec[Cell(s, r, "UniqueName", "Unique Name")] = Cell(s, r, "Section Property", "Analysis Section", "Design Section");
        var list = new List<Frame>();
        Table t = Get(ctx, table);
        for (int r = 0; t != null && r < t.RowCount; r++)
        {
            double[] i, j;
            // Frames whose end points are missing from the point table are left out.
            if (!pts.TryGetValue(Cell(t, r, "UniquePtI"), out i) || !pts.TryGetValue(Cell(t, r, "UniquePtJ"), out j)) continue;
            var f = new Frame { Name = Cell(t, r, "UniqueName", "Unique Name"), I = i, J = j };
            f.Label = Cell(t, r, "Label", "ColumnBay", "BeamBay");
            // An empty label falls back to the unique name, so every frame has some label.
            if (f.Label.Length == 0) f.Label = f.Name;
            sec.TryGetValue(f.Name, out f.Section);
            list.Add(f);
        }
        return list;
    }

    /// <summary>t3 و t2 ِ مقطعِ مستطیلی یا دایره‌ای؛ مقطعِ ناشناس ۴۰۰×۴۰۰.</summary>
    static void Size(cSapModel sap, string section, out double t3, out double t2, out bool round)
    {
        string file = "", mat = "", notes = "", guid = ""; int color = 0;
        t3 = t2 = 0; round = false;
        // A rectangle is tried first; only when that fails and the circle call succeeds is the
        // diameter used for both sizes and round set.
        if (!string.IsNullOrEmpty(section) && sap.PropFrame.GetRectangle(section, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0
            && sap.PropFrame.GetCircle(section, ref file, ref mat, ref t3, ref color, ref notes, ref guid) == 0)
        { t2 = t3; round = true; }
        // A zero or negative size from a missing or other section becomes 400 mm.
        if (t3 <= 0) t3 = 400;
        if (t2 <= 0) t2 = 400;
    }

    static Table Get(ControlContext ctx, string name)
    {
        // Any failure to read a table gives null, and every caller's loop checks for null before
        // reading rows.
        try { return ctx.Etabs.GetTable(name); } catch (Exception) { return null; }
    }

    static string Cell(Table t, int r, params string[] cols)
    {
        // Returns the first listed column that exists and is not empty, trimmed; this covers
        // tables that name the same column differently.
        foreach (string c in cols)
            if (t.Has(c) && !string.IsNullOrEmpty(t.Get(r, c))) return t.Get(r, c).Trim();
        return "";
    }

    static double Num(Table t, int r, string col)
    {
        double d;
        // Parsing uses the invariant culture; an empty or non-numeric cell reads as 0.
        return double.TryParse(Cell(t, r, col), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
    }
}
