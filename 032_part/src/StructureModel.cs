/*
 * Reads the model's stories, frames and wall areas into plain lists and point-keyed lookups for
 * the story-mechanism and seismic-table code. StructureModel.Read lists stories top-down and sorts
 * every frame by geometry into a column, beam or brace. It indexes columns by their top and bottom
 * points and records each restrained column base as a support. It then groups wall-oriented areas
 * into piers by pier label and story. AxisExt reduces plan vectors to their X or Y component, so
 * beams, panels and piers can be measured per direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>امتدادهای اصلی ساختمان.</summary>
public enum Axis { X, Y }

public static class AxisExt
{
    /// <summary>
    /// SeismicTables.Tir matches diaphragm items ending in " X" or " Y" against this text.
    /// </summary>
    public static string Name(this Axis a) { return a == Axis.X ? "X" : "Y"; }

    /// <summary>مؤلفهٔ یک بردار پلان در امتداد محور.</summary>
    public static double Along(this Axis a, double dx, double dy) { return a == Axis.X ? dx : dy; }

    /// <summary>مؤلفهٔ عمود بر محور: فاصلهٔ خطِ عضو از خطِ مرکز جرم.</summary>
    public static double Across(this Axis a, double dx, double dy) { return a == Axis.X ? dy : dx; }
}

/// <summary>طبقه: تراز و ارتفاع از مدل، مرکز جرم از جدول «Centers Of Mass And Rigidity».</summary>
public class StoryInfo
{
    public string Name;
    /// <summary>
    /// Copied from GetStories_2; StoryMechanism returns zero strength for a story whose Height is
    /// zero or less.
    /// </summary>
    public double Elevation, Height;
    public double XCM, YCM;
    /// <summary>
    /// Stays false until SeismicTables.Read finds numeric XCM and YCM for this story name.
    /// </summary>
    public bool HasCM;
}

/// <summary>ستون با بار محوری 1.0D + 0.5L و ظرفیت خمشی اسمی دو سر در هر امتداد (N، mm).</summary>
public class ColumnInfo
{
    /// <summary>
    /// BotPt is the end with the lower z, whichever way the member was drawn.
    /// </summary>
    public string Name, Story, Prop, BotPt, TopPt;
    public double Angle;
    public double PTop, PBot;
    /// <summary>
    /// StoryMechanism takes the X or Y pair by axis and uses each as the cap on that column end's
    /// moment.
    /// </summary>
    public double MnTopX, MnBotX, MnTopY, MnBotY;
    /// <summary>پیام طراحی بتن (O/S)؛ خالی یعنی بی‌مشکل.</summary>
    public string Note = "";
    /// <summary>دلیلی که روش مکانیزم برای این عضو ظرفیت ندارد؛ خالی یعنی ظرفیت دارد.</summary>
    public string Issue = "";
}

/// <summary>تیر با ظرفیت خمشی منفی/مثبت در دو سر (N·mm).</summary>
public class BeamInfo
{
    public string Name, Story, Prop, Pt1, Pt2;
    public double X1, Y1, X2, Y2;
    /// <summary>
    /// True when index 5 of the end's release array is released; StoryMechanism ignores a released
    /// end when summing joint moments.
    /// </summary>
    public bool RelI, RelJ;
    /// <summary>
    /// At a joint, Joint uses the positive value at an end whose beam runs away from the joint in
    /// the sway direction, and the negative value otherwise.
    /// </summary>
    public double MnNegI, MnPosI, MnNegJ, MnPosJ;
    public string Issue = "";

    public double MidX { get { return (X1 + X2) / 2; } }
    public double MidY { get { return (Y1 + Y2) / 2; } }
    public double Length { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }

    /// <summary>کسینوس زاویهٔ تیر با محور.</summary>
    public double Cos(Axis axis) { return Length <= 0 ? 0 : Math.Abs(axis.Along(X2 - X1, Y2 - Y1)) / Length; }
}

/// <summary>یک قطعهٔ دیوار (شیء سطحی) با مقاومت برشی اسمی Vn (N).</summary>
public class WallPanel
{
    public string Name, Prop;
    public double X1, Y1, X2, Y2;
    public double Vn;
    public string Issue = "";

    public double Length { get { return Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1)); } }
    /// <summary>
    /// A panel counts for an axis within 45 degrees of it; an exact 45-degree panel counts for both
    /// axes and a zero-length panel for neither.
    /// </summary>
    public bool Along(Axis axis) { return Length > 0 && Math.Abs(axis.Along(X2 - X1, Y2 - Y1)) / Length >= 0.7071; }
}

/// <summary>پایهٔ دیوار در یک طبقه: قطعه‌های هم‌برچسب.</summary>
public class PierInfo
{
    public string Label, Story;
    public List<WallPanel> Panels = new List<WallPanel>();

    public double MidX { get { return Mid(p => (p.X1 + p.X2) / 2); } }
    public double MidY { get { return Mid(p => (p.Y1 + p.Y2) / 2); } }

    /// <summary>طول قطعه‌های هم‌امتداد با محور.</summary>
    public double LengthAlong(Axis axis) { return Panels.Where(p => p.Along(axis)).Sum(p => p.Length); }

    /// <summary>مقاومت برشی قطعه‌های هم‌امتداد با محور.</summary>
    public double V(Axis axis) { return Panels.Where(p => p.Along(axis)).Sum(p => p.Vn); }

    /// <summary>
    /// Length-weighted mean of panel midpoints: lengths 2 and 6 with midpoints 1 and 5 give (2·1 +
    /// 6·5) / 8 = 4; it is 0 if all panels have zero length.
    /// </summary>
    private double Mid(Func<WallPanel, double> at)
    {
        double l = Panels.Sum(p => p.Length);
        return l <= 0 ? 0 : Panels.Sum(p => at(p) * p.Length) / l;
    }
}

/// <summary>
/// اعضای سیستم مقاوم جانبی از مدل (در واحدِ جاری، N و mm): طبقه‌ها، ستون‌ها، تیرها، مهاربندها و پایه‌های دیوار.
/// </summary>
public class StructureModel
{
    public List<StoryInfo> Stories = new List<StoryInfo>();
    public List<ColumnInfo> Columns = new List<ColumnInfo>();
    public List<BeamInfo> Beams = new List<BeamInfo>();
    public List<PierInfo> Piers = new List<PierInfo>();
    /// <summary>
    /// BraceNames, BraceStories and BraceCosX are parallel lists that share one index per brace.
    /// </summary>
    public List<string> BraceNames = new List<string>();
    public List<string> BraceStories = new List<string>();
    public List<double> BraceCosX = new List<double>();
    /// <summary>
    /// A point found in both maps is a joint where the column continues; StoryMechanism then halves
    /// the beam moment available to each column end there.
    /// </summary>
    public Dictionary<string, List<ColumnInfo>> ColumnsByTopPt = new Dictionary<string, List<ColumnInfo>>();
    public Dictionary<string, List<ColumnInfo>> ColumnsByBotPt = new Dictionary<string, List<ColumnInfo>>();
    /// <summary>تکیه‌گاه‌ها: نقطه → گیردار (true) یا مفصلی (false).</summary>
    public Dictionary<string, bool> Supports = new Dictionary<string, bool>();

    /// <summary>
    /// Returns the first story with this exact name, or null; StoryMechanism treats null as zero
    /// strength.
    /// </summary>
    public StoryInfo Story(string name) { return Stories.FirstOrDefault(s => s.Name == name); }

    public bool IsColumnJoint(string pt) { return ColumnsByTopPt.ContainsKey(pt) || ColumnsByBotPt.ContainsKey(pt); }

    public static StructureModel Read(ControlContext ctx, cSapModel sap)
    {
        var m = new StructureModel();
        double baseElev = 0; int ns = 0; string[] names = null; double[] elev = null, heights = null;
        bool[] master = null, splice = null; string[] similar = null; double[] spliceH = null; int[] color = null;
        // A failed call or zero stories aborts the read, since every member is later keyed by
        // story name.
        if (sap.Story.GetStories_2(ref baseElev, ref ns, ref names, ref elev, ref heights, ref master, ref similar, ref splice, ref spliceH, ref color) != 0 || ns == 0)
            throw new Exception("طبقه‌های مدل خوانده نشد");
        // از بالا به پایین، مانند جدول‌های ایتبس
        for (int i = ns - 1; i >= 0; i--)
            m.Stories.Add(new StoryInfo { Name = names[i], Elevation = elev[i], Height = heights[i] });

        int n = 0; string[] fn = null, prop = null, story = null, p1 = null, p2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null, ang = null, o1 = null, o2 = null, o3 = null, o4 = null, o5 = null, o6 = null;
        int[] card = null;
        sap.FrameObj.GetAllFrames(ref n, ref fn, ref prop, ref story, ref p1, ref p2, ref x1, ref y1, ref z1, ref x2, ref y2, ref z2,
            ref ang, ref o1, ref o2, ref o3, ref o4, ref o5, ref o6, ref card);
        // In model length units: a plan length up to 1 makes a column, a z change up to 1 on a
        // longer member makes a beam, and any other member becomes a brace.
        const double tol = 1.0;
        for (int i = 0; i < n; i++)
        {
            double plan = Math.Sqrt((x2[i] - x1[i]) * (x2[i] - x1[i]) + (y2[i] - y1[i]) * (y2[i] - y1[i]));
            if (plan <= tol)
            {
                // Orders the ends by z so the top and bottom indexes stay consistent for columns
                // drawn downward.
                bool up = z2[i] >= z1[i];
                var c = new ColumnInfo { Name = fn[i], Story = story[i], Prop = prop[i], Angle = ang[i], BotPt = up ? p1[i] : p2[i], TopPt = up ? p2[i] : p1[i] };
                m.Columns.Add(c);
                Add(m.ColumnsByTopPt, c.TopPt, c);
                Add(m.ColumnsByBotPt, c.BotPt, c);
            }
            else if (Math.Abs(z2[i] - z1[i]) <= tol)
            {
                bool[] ii = null, jj = null; double[] sv = null, ev = null;
                // A null array leaves that end unreleased, because RelI and RelJ check for null
                // first.
                sap.FrameObj.GetReleases(fn[i], ref ii, ref jj, ref sv, ref ev);
                m.Beams.Add(new BeamInfo
                {
                    Name = fn[i], Story = story[i], Prop = prop[i], Pt1 = p1[i], Pt2 = p2[i], X1 = x1[i], Y1 = y1[i], X2 = x2[i], Y2 = y2[i],
                    RelI = ii != null && ii[5], RelJ = jj != null && jj[5]
                });
            }
            else
            {
                m.BraceNames.Add(fn[i]);
                m.BraceStories.Add(story[i]);
                // Here plan is greater than tol, so the division is defined; only |dx| is kept,
                // not the sign.
                m.BraceCosX.Add(Math.Abs(x2[i] - x1[i]) / plan);
            }
        }

        // پای ستونی که ستونی زیرش نیست: تکیه‌گاه اگر مقید است
        foreach (var c in m.Columns.Where(c => !m.ColumnsByTopPt.ContainsKey(c.BotPt)))
        {
            bool[] r = null;
            // A support needs all three translations restrained; it is fixed only if both R1 and
            // R2 are restrained as well. Points that fail the call stay ordinary joints.
            if (sap.PointObj.GetRestraint(c.BotPt, ref r) == 0 && r != null && r[0] && r[1] && r[2])
                m.Supports[c.BotPt] = r[3] && r[4];
        }

        ReadWalls(sap, m);
        ctx.Log("   " + m.Stories.Count + " طبقه، " + m.Columns.Count + " ستون، " + m.Beams.Count + " تیر، "
                + m.BraceNames.Count + " مهاربند، " + m.Piers.Count + " پایهٔ دیوار");
        return m;
    }

    private static void ReadWalls(cSapModel sap, StructureModel m)
    {
        int n = 0; string[] areas = null;
        sap.AreaObj.GetNameList(ref n, ref areas);
        // A null name list means there are no areas, so the loop does nothing.
        foreach (var a in areas ?? new string[0])
        {
            eAreaDesignOrientation o = eAreaDesignOrientation.Null;
            // Only areas whose design orientation is Wall become panels; floors and other areas
            // are skipped.
            if (sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
            string label = "", story = "", pier = "", prop = "";
            sap.AreaObj.GetLabelFromName(a, ref label, ref story);
            sap.AreaObj.GetPier(a, ref pier);
            sap.AreaObj.GetProperty(a, ref prop);
            // دیوارِ بی‌برچسب پایهٔ خودش است
            if (string.IsNullOrEmpty(pier) || pier == "None") pier = a;
            int np = 0; string[] pts = null;
            sap.AreaObj.GetPoints(a, ref np, ref pts);
            var xyz = (pts ?? new string[0]).Select(p => { double x = 0, y = 0, z = 0; sap.PointObj.GetCoordCartesian(p, ref x, ref y, ref z); return new[] { x, y, z }; }).ToList();
            // Fewer than two corner points cannot define a plan line.
            if (xyz.Count < 2) continue;
            // دو سرِ لبهٔ پایینی دیوار
            double zb = xyz.Min(p => p[2]);
            // Points within 1 of the lowest z form the bottom edge. Sorting by x, then y, picks
            // its extreme ends. Corners (0,0,0), (5000,0,0), (5000,0,3000), (0,0,3000) give ends
            // (0,0) and (5000,0). A single bottom point gives a zero-length panel.
            var bottom = xyz.Where(p => p[2] <= zb + 1.0).ToList();
            var s = bottom.OrderBy(p => p[0]).ThenBy(p => p[1]).ToList();
            var panel = new WallPanel { Name = a, Prop = prop, X1 = s[0][0], Y1 = s[0][1], X2 = s[s.Count - 1][0], Y2 = s[s.Count - 1][1] };
            // Piers are keyed by label plus story, so one label in two stories makes two piers.
            var pi = m.Piers.FirstOrDefault(p => p.Label == pier && p.Story == story);
            if (pi == null) m.Piers.Add(pi = new PierInfo { Label = pier, Story = story });
            pi.Panels.Add(panel);
        }
    }

    private static void Add(Dictionary<string, List<ColumnInfo>> map, string pt, ColumnInfo c)
    {
        List<ColumnInfo> list;
        // Creates the list on first use, so a point can collect several columns.
        if (!map.TryGetValue(pt, out list)) map[pt] = list = new List<ColumnInfo>();
        list.Add(c);
    }
}
