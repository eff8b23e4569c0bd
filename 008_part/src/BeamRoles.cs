/*
 * Classifies every beam frame by geometry alone. Detect first reads the frames, keeping each
 * beam's end coordinates and section and collecting column end points. It then reads wall areas as
 * a plan segment plus a height range. Finally it marks beams that lie along a wall, beams on the
 * edge of their level's bounding rectangle, and perimeter beams that carry another beam's end
 * mid-span where there is no column. The static helpers interpret form text, and the instance
 * methods turn the flags into label lists, name lists and a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// نقشِ تیرها از هندسهٔ مدل: داخلِ دیوار، علامت‌خورده (مقطعِ NONE/B1)، پیرامونی (لبهٔ پلانِ طبقه)
/// و نامزدِ پیچشِ تعادلی (تیرِ پیرامونی‌ای که تیرِ دیگری در میانهٔ دهانه‌اش، دور از ستون، به آن تکیه دارد).
/// </summary>
public class BeamRoles
{
    public class Beam
    {
        /// <summary>
        /// Name is the frame's unique name, and Label and Story come from the model's label lookup.
        /// </summary>
        public string Name, Label, Story;
        /// <summary>
        /// Z is the mid-height of the two ends; it groups beams into levels and is tested against
        /// wall height ranges.
        /// </summary>
        public double Z;
        public bool InWall, Marked, Perimeter;
        /// <summary>دلیلِ نامزدیِ پیچشِ تعادلی؛ null یعنی نامزد نیست.</summary>
        public string Equilibrium;
        /// <summary>
        /// These are the plan coordinates of the two ends, and only Detect sets them.
        /// </summary>
        internal double X1, Y1, X2, Y2;
    }

    public List<Beam> Beams = new List<Beam>();
    public List<string> Notes = new List<string>();

    /// <summary>خالی یا «خودکار» یعنی فهرست از مدل خوانده شود.</summary>
    public static bool IsAuto(string text)
    {
        string t = (text ?? "").Trim();
        // True for empty text, the Persian word for automatic, or "auto" in any case.
        return t.Length == 0 || t == "خودکار" || t.Equals("auto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>«هیچ» / none / - یعنی فهرستِ خالی.</summary>
    public static bool IsNone(string text)
    {
        string t = (text ?? "").Trim();
        return t == "هیچ" || t == "-" || t.Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>پیش‌فرضِ قدیمیِ فرم: «L*, B1».</summary>
    public static bool IsLegacyExcluded(string text)
    {
        // Spaces are removed before the comparison, so "L*, B1" and "l*,b1" both match.
        return (text ?? "").Replace(" ", "").Equals("L*,B1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>متنِ فرم؛ خودکار ← auto()، «هیچ» ← خالی.</summary>
    public static string Fill(ControlContext ctx, string title, string text, Func<string> auto)
    {
        // auto is called only when the text asks for it, and a null result becomes empty; the
        // chosen value is logged, with empty logged as the Persian word for none.
        string v = IsAuto(text) ? (auto() ?? "") : IsNone(text) ? "" : text.Trim();
        ctx.Log("   " + title + ": " + (v.Length == 0 ? "هیچ" : v));
        return v;
    }

    public string PerimeterLabels() { return Labels(b => b.Perimeter); }
    /// <summary>
    /// Labels are de-duplicated without regard to case, so the same label used on several stories
    /// appears once.
    /// </summary>
    public string IgnoredLabels() { return Labels(b => b.InWall || b.Marked); }
    public IEnumerable<Beam> IgnoredNames() { return Beams.Where(b => b.InWall || b.Marked); }
    public string EquilibriumNames() { return string.Join(",", Beams.Where(b => b.Equilibrium != null).Select(b => b.Name).ToArray()); }
    public IEnumerable<string> EquilibriumLines()
    {
        return Beams.Where(b => b.Equilibrium != null).Select(b => b.Label + " (" + b.Name + ") / " + b.Story + ": " + b.Equilibrium);
    }

    public ResultTable Table()
    {
        var t = new ResultTable("نقشِ تیرها (خودکار)", new[] { "طبقه", "Label", "Unique Name", "نقش" });
        // Only beams with at least one role get a row, and their roles are joined with a Persian
        // comma.
        foreach (var b in Beams.Where(x => x.InWall || x.Marked || x.Perimeter || x.Equilibrium != null))
            t.AddRow(b.Story, b.Label, b.Name, string.Join("، ", new[] {
                b.InWall ? "داخلِ دیوار" : null, b.Marked ? "NONE/B1" : null,
                b.Perimeter ? "پیرامونی" : null, b.Equilibrium != null ? "پیچشِ تعادلی" : null }.Where(s => s != null).ToArray()));
        return t;
    }

    private string Labels(Func<Beam, bool> f)
    {
        return string.Join(",", Beams.Where(f).Select(b => b.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    public static BeamRoles Detect(cSapModel sap, Action<string> log)
    {
        var roles = new BeamRoles();
        var colPoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ends = new Dictionary<Beam, string[]>();
        int n = 0; string[] names = null;
        // When the frame name list fails, the result is empty roles and no note.
        if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return roles;
        foreach (string f in names)
        {
            string i = "", j = "";
            // A frame whose end points cannot be read is skipped, so it counts as neither a column
            // nor a beam.
            if (sap.FrameObj.GetPoints(f, ref i, ref j) != 0) continue;
            var o = eFrameDesignOrientation.Null;
            sap.FrameObj.GetDesignOrientation(f, ref o);
            // Column end points are collected so that a beam end sitting on a column is later
            // treated as supported.
            if (o == eFrameDesignOrientation.Column) { colPoints.Add(i); colPoints.Add(j); continue; }
            if (o != eFrameDesignOrientation.Beam) continue;
            double x1 = 0, y1 = 0, z1 = 0, x2 = 0, y2 = 0, z2 = 0;
            if (sap.PointObj.GetCoordCartesian(i, ref x1, ref y1, ref z1) != 0 || sap.PointObj.GetCoordCartesian(j, ref x2, ref y2, ref z2) != 0) continue;
            string label = "", story = "", sec = "", auto = "";
            sap.FrameObj.GetLabelFromName(f, ref label, ref story);
            sap.FrameObj.GetSection(f, ref sec, ref auto);
            string s = (sec ?? "").Trim().ToUpperInvariant();
            // A beam is Marked when its section name, trimmed and upper-cased, is NONE or B1.
            var b = new Beam { Name = f, Label = label, Story = story, Z = (z1 + z2) / 2, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Marked = s == "NONE" || s == "B1" };
            roles.Beams.Add(b);
            // ends keeps the point names i and j in that order, matching k = 0 and k = 1 in the
            // equilibrium loop.
            ends[b] = new[] { i, j };
        }

        // دیوارها: پاره‌خطِ پلان (دو گوشهٔ دورتر) و بازهٔ ارتفاع
        var walls = new List<double[]>();
        n = 0; names = null;
        if (sap.AreaObj.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string a in names)
            {
                var o = eAreaDesignOrientation.Null;
                int np = 0; string[] pts = null;
                if (sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall
                    || sap.AreaObj.GetPoints(a, ref np, ref pts) != 0 || pts == null) continue;
                // The coordinate calls here are not checked, so a failed call leaves the point at
                // (0,0,0).
                var xyz = pts.Select(p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z); return new[] { x, y, z }; }).ToList();
                double[] w = null; double best = -1;
                // The wall's plan line joins the two corners that are farthest apart in plan; for
                // a wall with corners (0,0) and (6,0) at z = 0 and z = 3, w becomes {0,0,6,0}, and
                // the next line adds z from 0 to 3.
                foreach (var p in xyz) foreach (var q in xyz)
                    { double d = Math.Pow(p[0] - q[0], 2) + Math.Pow(p[1] - q[1], 2); if (d > best) { best = d; w = new[] { p[0], p[1], q[0], q[1], 0, 0 }; } }
                // A wall whose corners share one plan point has no plan line and is skipped.
                if (w == null || best <= 0) continue;
                w[4] = xyz.Min(p => p[2]); w[5] = xyz.Max(p => p[2]);
                walls.Add(w);
            }

        foreach (var b in roles.Beams)
            b.InWall = walls.Any(w =>
            {
                // The tolerance is 1% of the wall's plan length (0.06 m for a 6 m wall), and it
                // applies both to the height range and to each end's distance from the wall line.
                double tol = 0.01 * Math.Sqrt(Math.Pow(w[2] - w[0], 2) + Math.Pow(w[3] - w[1], 2));
                return b.Z >= w[4] - tol && b.Z <= w[5] + tol
                    && Dist(b.X1, b.Y1, w) <= tol && Dist(b.X2, b.Y2, w) <= tol;
            });

        // پیرامونی: هر دو سر روی یک لبهٔ مستطیلِ پلانِ همان تراز
        foreach (var g in roles.Beams.GroupBy(b => Math.Round(b.Z, 3)))
        {
            double x0 = g.Min(b => Math.Min(b.X1, b.X2)), x1 = g.Max(b => Math.Max(b.X1, b.X2));
            double y0 = g.Min(b => Math.Min(b.Y1, b.Y2)), y1 = g.Max(b => Math.Max(b.Y1, b.Y2));
            // The tolerance is 0.1% of the larger side of the level's extent; for a 30 m × 20 m
            // level it is 0.03 m.
            double tol = 1e-3 * Math.Max(x1 - x0, y1 - y0);
            Func<double, double, bool> eq = (a, c) => Math.Abs(a - c) <= tol;
            foreach (var b in g)
                b.Perimeter = (eq(b.X1, x0) && eq(b.X2, x0)) || (eq(b.X1, x1) && eq(b.X2, x1))
                           || (eq(b.Y1, y0) && eq(b.Y2, y0)) || (eq(b.Y1, y1) && eq(b.Y2, y1));
            // پیچشِ تعادلی: سرِ تیرِ دیگری، بی‌ستون، در میانهٔ تیرِ پیرامونی
            foreach (var p in g.Where(b => b.Perimeter && !b.InWall))
                foreach (var o in g.Where(b => b != p))
                    for (int k = 0; k < 2; k++)
                    {
                        double x = k == 0 ? o.X1 : o.X2, y = k == 0 ? o.Y1 : o.Y2;
                        // A bearing end that sits on a column point does not count.
                        if (colPoints.Contains(ends[o][k])) continue;
                        double[] seg = { p.X1, p.Y1, p.X2, p.Y2 };
                        // atEnd uses the Manhattan distance to either end of p, so a joint at p's
                        // own ends is not mid-span.
                        bool atEnd = Math.Abs(x - p.X1) + Math.Abs(y - p.Y1) <= tol || Math.Abs(x - p.X2) + Math.Abs(y - p.Y2) <= tol;
                        // Only the first reason found is kept.
                        if (!atEnd && Dist(x, y, seg) <= tol && p.Equilibrium == null)
                            p.Equilibrium = "تیرِ " + o.Label + " بی‌ستون در میانهٔ دهانه به آن تکیه دارد";
                    }
        }
        string msg = "نقشِ تیرها: " + roles.Beams.Count + " تیر؛ داخلِ دیوار " + roles.Beams.Count(b => b.InWall)
                   + "، NONE/B1 " + roles.Beams.Count(b => b.Marked) + "، پیرامونی " + roles.Beams.Count(b => b.Perimeter);
        if (log != null) log(msg);
        // A note is added only when the model has no wall areas at all.
        if (walls.Count == 0) roles.Notes.Add("ℹ سطحِ دیواری در مدل نبود؛ تیرِ داخلِ دیوار شناخته نشد.");
        return roles;
    }

    // فاصلهٔ نقطه از پاره‌خطِ (w0,w1)-(w2,w3)
    private static double Dist(double x, double y, double[] w)
    {
        double dx = w[2] - w[0], dy = w[3] - w[1], l2 = dx * dx + dy * dy;
        // Clamping t to [0,1] measures to the nearest point of the segment, and a zero-length
        // segment measures to its first point.
        double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - w[0]) * dx + (y - w[1]) * dy) / l2));
        double px = w[0] + t * dx - x, py = w[1] + t * dy - y;
        return Math.Sqrt(px * px + py * py);
    }
}
