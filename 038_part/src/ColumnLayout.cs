using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>One vertical column frame of the model, in mm (present units N-mm).</summary>
public class PlanColumn
{
    public string UniqueName = "", Label = "", Story = "", Section = "";
    public double X, Y, Bottom, Top;
    /// <summary>t2 and t3 of a rectangular section; Diameter of a circular one (0 otherwise).</summary>
    public double Width, Depth, Diameter;
    public double Height { get { return Top - Bottom; } }
}

/// <summary>One level beam of the model with a rectangular section, in mm.</summary>
public class PlanBeamLine
{
    public string UniqueName = "", Story = "", Section = "";
    public double X1, Y1, X2, Y2, Z, Width, Depth;
}

/// <summary>
/// Reads the columns (vertical frames with a rectangular or circular section) and the
/// rectangular beams of the model through the frame API.
/// </summary>
public static class ColumnLayout
{
    /// <summary>Circular sections met by the last Read.</summary>
    public static readonly List<string> CircularSections = new List<string>();
    /// <summary>Rectangular level beams met by the last Read; null before any Read.</summary>
    public static List<PlanBeamLine> LastBeams;

    public static List<PlanColumn> Read(ControlContext ctx, cSapModel sap)
    {
        CircularSections.Clear();
        var columns = new List<PlanColumn>();
        var beams = new List<PlanBeamLine>();
        var unread = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        int inclined = 0;
        int n = 0;
        string[] names = null;
        if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) names = new string[0];
        foreach (string name in names)
        {
            string pI = "", pJ = "";
            if (sap.FrameObj.GetPoints(name, ref pI, ref pJ) != 0) continue;
            double xI = 0, yI = 0, zI = 0, xJ = 0, yJ = 0, zJ = 0;
            sap.PointObj.GetCoordCartesian(pI, ref xI, ref yI, ref zI, "Global");
            sap.PointObj.GetCoordCartesian(pJ, ref xJ, ref yJ, ref zJ, "Global");
            string label = "", story = "", section = "", auto = "";
            sap.FrameObj.GetLabelFromName(name, ref label, ref story);
            sap.FrameObj.GetSection(name, ref section, ref auto);
            if (string.IsNullOrEmpty(section) || section.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;
            double t2, t3, dia = 0;
            bool rect = Rectangle(sap, section, out t3, out t2);
            bool circ = !rect && Circle(sap, section, out dia);

            // The same 50 mm rise that DrawingCheck uses tells columns from beams.
            if (Math.Abs(zJ - zI) < 50)
            {
                if (rect)
                    beams.Add(new PlanBeamLine
                    {
                        UniqueName = name, Story = story, Section = section,
                        X1 = xI, Y1 = yI, X2 = xJ, Y2 = yJ, Z = (zI + zJ) / 2, Width = t2, Depth = t3
                    });
                continue;
            }
            if (Math.Sqrt((xJ - xI) * (xJ - xI) + (yJ - yI) * (yJ - yI)) > 10) { inclined++; continue; }
            if (!rect && !circ) { unread.Add(section); continue; }
            if (circ && !CircularSections.Contains(section, StringComparer.OrdinalIgnoreCase)) CircularSections.Add(section);
            double[] shift = Insertion.PlanShift(sap, name);
            columns.Add(new PlanColumn
            {
                UniqueName = name, Label = label, Story = story, Section = section,
                X = xI + shift[0], Y = yI + shift[1], Bottom = Math.Min(zI, zJ), Top = Math.Max(zI, zJ),
                Width = rect ? t2 : dia, Depth = rect ? t3 : dia, Diameter = dia
            });
        }
        LastBeams = beams;
        ctx.Log("ستون‌های خوانده‌شده: " + columns.Count + "، تیرِ مستطیلی: " + beams.Count +
                (inclined > 0 ? "، ستونِ مایلِ کنارگذاشته: " + inclined : ""));
        if (unread.Count > 0)
            ctx.Log("⚠ مقطع‌هایی که نه مستطیل بودند نه دایره و خوانده نشدند: " + string.Join("، ", unread.ToArray()));
        return columns;
    }

    static bool Rectangle(cSapModel sap, string section, out double t3, out double t2)
    {
        string file = "", mat = "", note = "", guid = ""; int color = 0;
        t3 = 0; t2 = 0;
        return sap.PropFrame.GetRectangle(section, ref file, ref mat, ref t3, ref t2, ref color, ref note, ref guid) == 0 && t2 > 0 && t3 > 0;
    }

    static bool Circle(cSapModel sap, string section, out double dia)
    {
        string file = "", mat = "", note = "", guid = ""; int color = 0;
        dia = 0;
        return sap.PropFrame.GetCircle(section, ref file, ref mat, ref dia, ref color, ref note, ref guid) == 0 && dia > 0;
    }

    /// <summary>Columns of each story, in the order they were read.</summary>
    public static Dictionary<string, List<PlanColumn>> ByStory(List<PlanColumn> all)
    {
        var byStory = new Dictionary<string, List<PlanColumn>>(StringComparer.OrdinalIgnoreCase);
        foreach (PlanColumn c in all)
        {
            if (!byStory.TryGetValue(c.Story, out List<PlanColumn> list)) byStory[c.Story] = list = new List<PlanColumn>();
            list.Add(c);
        }
        return byStory;
    }

    /// <summary>
    /// Depth of the joint at the column's top: the deepest beam at that level whose line passes
    /// the column's face, else the form's depth, else 0.116 of the column height within 300..700.
    /// </summary>
    public static double JointDepth(PlanColumn c, IList<PlanBeamLine> beams, double formDepthMm)
    {
        double reach = Math.Max(c.Width, c.Depth) / 2 + 1;
        double deepest = 0;
        foreach (PlanBeamLine b in beams ?? new List<PlanBeamLine>())
            if (Math.Abs(b.Z - c.Top) < 50 && DistanceToSegment(c.X, c.Y, b) <= reach)
                deepest = Math.Max(deepest, b.Depth);
        if (deepest > 0) return deepest;
        if (formDepthMm > 0) return formDepthMm;
        return Math.Max(300, Math.Min(700, 0.116 * c.Height));
    }

    static double DistanceToSegment(double x, double y, PlanBeamLine b)
    {
        double dx = b.X2 - b.X1, dy = b.Y2 - b.Y1, len2 = dx * dx + dy * dy;
        double t = len2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - b.X1) * dx + (y - b.Y1) * dy) / len2));
        double px = b.X1 + t * dx - x, py = b.Y1 + t * dy - y;
        return Math.Sqrt(px * px + py * py);
    }
}
