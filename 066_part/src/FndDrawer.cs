/*
 * Draws eight foundation sheets and a column of side tables through an ICad wrapper, from a
 * FoundationModel, its types, the grid and the options. Draw is the only entry point. It sets the
 * drawing variables, builds the shared static data (panel union edges, crossties, column edge
 * checks, section letters), then frames each sheet and draws the plan background, bars, strip
 * bands, crossties and punching remedies before the tables. Most plan labels are not written at
 * once but queued as jobs; Flush places them at the cheapest candidate, avoiding boxes and lines
 * gathered since the last Obstacles call. All state is static, so one Draw must finish before
 * another starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Etabs.Sdk;

/// <summary>
/// نقشه‌های فونداسیون از طراحی مدل SAFE: پلان با محورها و اندازه‌ها، میلگردهای حداقل و اضافی
/// پایین/بالا، خاموت‌های متقاطع، مقاطع تیپ‌ها و جدول‌های فهرست میلگرد، خلاصه، نوارها،
/// کنترل ضوابط و پانچ.
/// </summary>
public static class FndDrawer {
    /// <summary>
    /// Each entry is {x0, y0, x1, y1} in sheet coordinates. Obstacles, StripBands and every label
    /// placed by Flush add to it. Cost charges a label for overlapping any of them, and Obstacles
    /// clears the list at the start of each plan sheet.
    /// </summary>
    static List<double[]> _boxes = new List<double[]>();            // کادرهای اشغال‌شده
    /// <summary>
    /// Segments {x0, y0, x1, y1} from bar lines and distribution marks. LineHits counts how many of
    /// them cross a candidate label box.
    /// </summary>
    static List<double[]> _lines = new List<double[]>();            // خطوط اشغال‌شده
    /// <summary>
    /// Labels waiting for placement. BarLine and CrossTies append to it; Flush places every entry
    /// and then empties it.
    /// </summary>
    static List<Job> _jobs = new List<Job>();
    /// <summary>
    /// Replaced by CheckColumns on each Draw. It holds columns that overhang the foundation or sit
    /// less than 50 from its edge, and it is public, so it can be read after Draw returns.
    /// </summary>
    public static List<ColumnEdge> ColumnEdges = new List<ColumnEdge>();

    /// <summary>
    /// Out is the overhang depth found by stepping inward 10 at a time. Edge is the smallest
    /// measured distance to the foundation edge, and it is 0 when the column overhangs.
    /// </summary>
    public class ColumnEdge { public string Name; public double X, Y, Out, Edge; }   // ستون بیرون از فونداسیون یا نزدیک لبه
    public static List<FndTie> Ties = new List<FndTie>();           // خاموت‌های متقاطع از طراحی برشی نوارهای SAFE
    /// <summary>
    /// A0..A1 are positions along the strip axis and C0..C1 offsets across it, both measured from
    /// the strip start (X1, Y1); Angle is the strip direction in radians. Count is legs times the
    /// number of tie rows in the zone, and Length includes both hook extensions.
    /// </summary>
    public class FndTie { public string Strip; public bool AlongX; public double A0, A1, C0, C1, Dia, Spacing, Length, Angle; public int Legs, Count; }
    /// <summary>
    /// A tie stores only its strip name. CrossTies needs the strip's start point to turn the A/C
    /// offsets back into plan coordinates, and it skips any tie that has no entry here.
    /// </summary>
    static Dictionary<FndTie, WStrip> _tieStrip = new Dictionary<FndTie, WStrip>(); // خاموت -> نوار مالک
    /// <summary>
    /// Keyed by the type object. Several types get the same letter when their keys in TypeLetters
    /// are equal.
    /// </summary>
    static Dictionary<FoundationType, string> _letter = new Dictionary<FoundationType, string>(); // حرف مقطع هر تیپ
    /// <summary>
    /// Holds the first type seen for each letter, in letter order. SectionMarks and Sections
    /// iterate it, so each letter is marked and drawn once.
    /// </summary>
    static List<FoundationType> _reps = new List<FoundationType>();                  // نمایندهٔ هر مقطع
    /// <summary>
    /// Each Cands row is {x, y, angle in degrees, side}, with side +1 for text above the point and
    /// -1 for text below. Allowed is a box; Cost charges one unit per unit of label area outside
    /// it.
    /// </summary>
    class Job { public string Text, Sub; public List<double[]> Cands; public double[] Allowed; public string Layer, SubLayer; public int Colour, SubColour; }
    const double Th = 250;   // ارتفاع متن اصلی
    const double Ts = 180;   // ارتفاع متن اندازه‌ها و جدول‌ها
    const double Tt = 500;   // ارتفاع عنوان برگ
    /// <summary>
    /// Width factor: a string of n characters at height h is estimated as n·h wide in Fit, Wrap,
    /// DimLine and Grid cells.
    /// </summary>
    const double CharW = 1;  // عرض متوسط هر نویسه نسبت به ارتفاع
    const double Gap = 3000;     // فاصلهٔ بین برگ‌ها
    const double HeadH = 2400;   // کادر سربرگ
    const double FootH = 1300;   // کادر پانویس
    const double Edge = 500;     // حاشیهٔ داخلی
    const double TitleZone = 2600; // فضای عنوان در ارتفاع برگ
    /// <summary>
    /// Stays null when the plan is drawn panel by panel instead of as one merged outline;
    /// BuildUnion decides which.
    /// </summary>
    static List<double[]> _unionEdges;                 // یال‌های بیرونی اجتماع پنل‌ها
    static List<List<double[]>> _unionPolys;           // چندضلعی‌های اجتماع
    public static string Version = "";
    public static string PunchSource = "SAFE";
    public static ControlContext Ctx;
    static string _project, _designer, _date;
    /// <summary>
    /// Taken from panels and outlines only, before the grid lines widen the plan extents. The
    /// dimension chains and the overall mat sizes use it.
    /// </summary>
    static double[] _fe;                                  // چهارگوش بیرونی فونداسیون

    /// <summary>
    /// Returns 8, the sheet count, or 0 when there are no panel corners and no outline points; in
    /// that case only the drawing variables have been set. Model units are mm, since Cm divides by
    /// 10 for cm labels. The order of steps matters. Metric runs before any drawing, and the
    /// Build/Check/TypeLetters steps run before the sheets that read their results. Sheets 2 and 3
    /// must precede Tables because StripBands fills StripsOnPlan, and sheet 8 must precede it
    /// because PunchRemedies sets the tags.
    /// </summary>
    public static int Draw(ControlContext ctx, FoundationModel m, IList<FoundationType> types,
                           List<GridLine> grid, FoundationOptions o, string project, string designer, string date) {
        CmCad cad = new CmCad(ctx.Cad);
        Ctx = ctx;
        _project = project; _designer = designer; _date = date;
        // Reset on each run: StripBands adds names to it and the strip table in Tables counts
        // them.
        StripsOnPlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Metric(cad);

        // محدودهٔ فونداسیون + محورها
        var pts = m.Panels.SelectMany(p => p.Corners).Concat(m.Outlines.SelectMany(q => q)).ToList();
        if (pts.Count == 0) return 0;
        double minX = pts.Min(q => q[0]), maxX = pts.Max(q => q[0]), minY = pts.Min(q => q[1]), maxY = pts.Max(q => q[1]);
        double minX0 = minX, maxX0 = maxX, minY0 = minY, maxY0 = maxY;
        // Grid lines may lie outside the footing, so the plan extents grow to take in every grid
        // ordinate. AlongX lines carry an X ordinate and widen only the X range.
        foreach (GridLine g in grid) {
            if (g.AlongX) { minX = Math.Min(minX, g.Ordinate); maxX = Math.Max(maxX, g.Ordinate); }
            else { minY = Math.Min(minY, g.Ordinate); maxY = Math.Max(maxY, g.Ordinate); }
        }
        _fe = new[] { minX0, minY0, maxX0, maxY0 };
        // These three fill shared static data used later: union edges for Background, Ties for
        // CrossTies and the tables, and ColumnEdges for callers.
        BuildUnion(m);
        BuildTies(m, types, o);
        CheckColumns(m);

        // ابعاد برگ
        double panelW = (maxX - minX) + 4500 + 2500;
        double panelH = (maxY - minY) + 4500 + 2000;
        double w3 = Math.Max(panelW + 2 * Edge + 2000, 30000);     // حداقل ۳۰ متر
        double h3 = panelH + HeadH + FootH + TitleZone + 1000 + 1000;
        if (w3 < h3 * 1.35) w3 = h3 * 1.35;                        // نسبت عرض به ارتفاع برگ 1.35
        else h3 = Math.Max(h3, w3 / 1.35);
        // py0..py1 is the vertical band between the title area at the bottom and the header. The
        // plan is centred in it both ways, and off is the shift added to model coordinates on
        // every plan sheet.
        double py0 = 4400, py1 = h3 - HeadH - 500;
        double[] off = { (w3 - panelW) / 2 + 4500 - minX,
                         py0 + (py1 - py0 - panelH) / 2 + 2000 - minY };
        _plan = new[] { minX, minY, maxX, maxY };

        TypeLetters(m, types);                                         // حرف هر مقطع

        // برگ‌های ۱ تا ۴ در ردیف بالا، ۵ تا ۸ در ردیف پایین
        Action<int> frameAt = delegate(int no) {
            // Moves the CAD origin to the sheet's cell. Sheet 3 gives idx 2, OX = 2(w3+Gap) and OY
            // = h3+Gap, which is the top row. Sheet 7 gives idx 6, the same OX and OY = 0. Later
            // drawing is relative to this origin, which is why frames are drawn at (0, 0).
            int idx = no - 1; cad.OX = (idx % 4) * (w3 + Gap); cad.OY = idx < 4 ? h3 + Gap : 0;
        };

        // ---------- Sheet 1: Plan ----------
        frameAt(1);
        Frame(cad, 0, 0, w3, h3, "GENERAL DETAILS OF FOUNDATION", "DIMENSION DETAILS OF FOUNDATION PLAN",
              "SAFE MODEL: " + m.Panels.Count(p => !p.Hidden) + " FOOTINGS IN " + types.Count + " TYPES, "
              + m.Columns.Count + " COLUMNS", 1);
        Background(cad, m, grid, off[0], off[1], 0);
        Dimensions(cad, m, grid, off[0], off[1]);
        SectionMarks(cad, m, types, off[0], off[1]);

        // ---------- Sheets 2,3 (additional), 5,6 (typical) ----------
        foreach (var lay in new[] { new { No = 2, Top = false, Add = true }, new { No = 3, Top = true, Add = true },
                                    new { No = 5, Top = false, Add = false }, new { No = 6, Top = true, Add = false } }) {
            // Sheets 2 and 3 show additional bottom and top bars with the strip bands; sheets 5
            // and 6 show the continuous typical mesh. Each sheet resets obstacles before queuing
            // labels and flushes them at the end, so one sheet's labels never see another sheet's
            // obstacles.
            bool top = lay.Top, add = lay.Add;
            frameAt(lay.No);
            string ch = top ? "TOP" : "BOTTOM";
            string head = ch + (add ? " ADDITIONAL" : " TYPICAL") + " REBARS DETAILS PLAN";
            Frame(cad, 0, 0, w3, h3, ch + (add ? " ADDITIONAL" : " TYPICAL") + " REBARS DETAILS", head,
                  add ? ch + " ADDITIONAL BARS FROM SAFE STRIP DESIGN (REQUIRED STEEL MINUS TYPICAL MESH); COVER "
                            + Cm(top ? o.CoverTop : o.CoverBottom) + " cm"
                      : ch + " TYPICAL MESH: CODE MINIMUM 0.0018bh EACH FACE (9-15, 9-9-6-1-1); COVER "
                            + Cm(top ? o.CoverTop : o.CoverBottom) + " cm", lay.No);
            Background(cad, m, grid, off[0], off[1], 1);
            Obstacles(m, off);                 // متن‌ها از ستون‌ها و زنجیرهٔ محورها دور بمانند
            if (add) StripBands(cad, m, off[0], off[1], top);      // نوارهای طراحی SAFE
            // Additional sheets take bars with Cont false and typical sheets bars with Cont true,
            // on this sheet's face. Transverse bars are left out when their panel's long side is
            // under 2000.
            var items = FndRebar.Bars.Where(q => q.Top == top && q.Cont == !add && (!q.Transverse || q.Panel.LongSide >= 2000)).ToList();
            foreach (FndBar b in items) BarLine(cad, b, off[0], off[1], grid);
            // Must come after every BarLine of the sheet, so that each label is scored against all
            // of its bar lines.
            Flush(cad);
            // The message goes 900 below the lower plan extent, centred on the plan.
            if (items.Count == 0) { Layer(cad, "FORG_TEXT", 7); Tx(cad, add ? "NO " + ch + " ADDITIONAL BARS REQUIRED: SAFE REQUIRED STEEL <= TYPICAL MESH IN ALL STRIPS" : "NO " + ch + " TYPICAL BARS", (minX + maxX) / 2 + off[0], minY - 900 + off[1], Th, 10, 0); }
        }

        // ---------- Sheet 7: مقاطع همهٔ تیپ‌ها با مقیاس یکسان
        frameAt(7);
        // Sections draws its own frame at x0 = 0 under the sheet 7 origin.
        Sections(cad, m, types, o, 0, w3, h3);

        // ---------- Sheets 4,8 : خاموت‌های متقاطع
        foreach (var jj in new[] { new { No = 4, A = false }, new { No = 8, A = true } }) {
            // Sheet 4 shows ties on strips running mostly along Y, and sheet 8 ties along X. Only
            // sheet 8 adds the punching and one-way shear remedies, and their count joins the tie
            // count for the empty-sheet message.
            frameAt(jj.No);
            string dir = jj.A ? "A" : "B";
            Frame(cad, 0, 0, w3, h3, "SHEAR CROSSTIES DETAILS IN DIRECTION " + dir, "SHEAR CROSSTIES DETAILS IN DIRECTION " + dir,
                  "CROSSTIES FROM SAFE STRIP SHEAR DESIGN (VArea) OF STRIPS ALONG " + (jj.A ? "X (LAYER A)" : "Y (LAYER B)")
                  + (jj.A ? "; PUNCHING / ONE-WAY SHEAR REMEDIES FROM FOUNDATION DESIGN" : ""), jj.No);
            Background(cad, m, grid, off[0], off[1], 1);
            Obstacles(m, off);
            int count = CrossTies(cad, off[0], off[1], jj.A);
            // Passes the footing-only extents, not the grid-widened ones, so stirrup zones are
            // clipped to the foundation.
            if (jj.A) count += PunchRemedies(cad, m, off[0], off[1], minX0, maxX0, minY0, maxY0);   // چارهٔ پانچ و برش یک‌طرفه روی برگ A
            Flush(cad);
            if (count == 0) { Layer(cad, "FORG_TEXT", 7); Tx(cad, "NO SHEAR CROSSTIES REQUIRED IN DIRECTION " + dir + " (SAFE VArea = 0 IN ALL " + (jj.A ? "X" : "Y") + " STRIPS)", (minX + maxX) / 2 + off[0], minY - 900 + off[1], Th, 10, 0); }
        }

        // ---------- Tables: کنار برگ‌ها ----------
        cad.OX = 4 * (w3 + Gap); cad.OY = 0;
        // Tables start right of the fourth sheet column, with their top at the top of the upper
        // sheet row (2·h3 + Gap). The value returned is the width of the table columns.
        double totalH = Tables(cad, m, types, o, 2 * h3 + Gap);

        // ---------- Units check + page border ----------
        { string u0 = SetVar(cad, "INSUNITS", (short)5, 10); if (u0 != "5") ctx.Log("⚠ واحدِ نقشه سانتی‌متر نشد (INSUNITS = " + u0 + ")."); }
        cad.OX = 0; cad.OY = 0;
        // totalH actually holds the width returned by Tables, so the border spans all four sheet
        // columns plus all table columns.
        double totalW = 4 * (w3 + Gap) + totalH;
        double pageH = h3 * 2 + Gap, pageGap = Gap;
        Layer(cad, "FORG_SHEET", 7);
        // The outer page border leaves 5000 below and 6000 above for the credit lines and logo
        // text. The two lines that follow mark the edges of the sheet band.
        Pl(cad, new double[] { -pageGap, -pageGap - 5000, totalW + pageGap, -pageGap - 5000,
                               totalW + pageGap, pageH + pageGap + 6000, -pageGap, pageH + pageGap + 6000 }, true, 40);
        cad.Line(-pageGap, pageH + pageGap, totalW + pageGap, pageH + pageGap);
        cad.Line(-pageGap, -pageGap, totalW + pageGap, -pageGap);
        Layer(cad, "FORG_SHEET_TEXT", 7);
        Tx(cad, TitleBlock.Logo + "  foundationplan v" + Version, -pageGap + TabGap, pageH + pageGap + 3200, HeadH, 0, 0, "FORG_LOGO");
        Tx(cad, "FOUNDATION DRAWINGS - " + Blank(!string.IsNullOrEmpty(project) ? project : TitleBlock.ProjectOf(ctx)), -pageGap + TabGap, pageH + pageGap + 800, TabGap, 0, 0, "FORG_LOGO");
        Tx(cad, "These drawings were generated from the SAFE model design by " + TitleBlock.Brand + " foundationplan v" + Version + ". ALL DIMENSIONS IN cm, BAR DIAMETERS IN mm.",
           -pageGap + TabGap, -pageGap - 2200, 900, 0, 0, "FORG_TITEL");
        Tx(cad, "SHEETS: " + string.Join("  ", Enumerable.Range(1, 8).Select(i => TitleBlock.Code(Ctx, "F-", i)))
               + "  + TABLES (LISTOFER, CROSSTIES, SUMMARY, PEN TABLE).", -pageGap + TabGap, -pageGap - 3800, 900, 0, 0, "FORG_TITEL");
        return 8;
    }

    // ======================================================================
    // Obstacles: ستون‌ها و نوارهای اندازه‌گذاری محورها پیش از جاگذاری متن‌ها اشغال‌شده‌اند.
    // ======================================================================
    static void Obstacles(FoundationModel m, double[] d) {
        // Called at the start of each plan sheet that places labels. Each column gets a square box
        // of half its larger side plus 60 around its centre. Two more boxes reserve the top and
        // left dimension-chain bands, from 1200 to 4500 outside the plan, so labels keep off them.
        _boxes.Clear(); _lines.Clear(); _jobs.Clear();
        foreach (BaseColumn c in m.Columns) { double h = Math.Max(c.T2, c.T3) / 2 + 60; _boxes.Add(new[] { c.X - h + d[0], c.Y - h + d[1], c.X + h + d[0], c.Y + h + d[1] }); }
        _boxes.Add(new[] { _plan[0] - TabGap + d[0], _plan[3] + 1200 + d[1], _plan[2] + TabGap + d[0], _plan[3] + 4500 + d[1] });              // زنجیرهٔ بالا
        _boxes.Add(new[] { _plan[0] - 4500 + d[0], _plan[1] - TabGap + d[1], _plan[0] - 1200 + d[0], _plan[3] + TabGap + d[1] });             // زنجیرهٔ چپ
    }

    static double[] _plan;                // محدودهٔ پلان {minX, minY, maxX, maxY}

    /// <summary>
    /// Merges visible panels so that shared boundaries are not drawn. Each panel is first put in
    /// counter-clockwise order (non-negative signed area), which makes (dy, -dx)/len its outward
    /// normal. Every edge is cut where other panels' edges cross it, or where their endpoints lie
    /// on it when the edges are collinear; pieces shorter than 1 are dropped. A piece is kept
    /// unless a point 5 outward from its midpoint lies inside another panel. The union stays null
    /// when there are fewer than two panels or any outline exists.
    /// </summary>
    static void BuildUnion(FoundationModel m) {
        // اجتماع پنل‌ها: لبه‌های مشترک کشیده نمی‌شوند
        _unionEdges = null; _unionPolys = null;
        var polys = m.Panels.Where(p => !p.Hidden && p.Corners.Count >= 3)
                     .Select(p => Area(p.Corners) >= 0 ? p.Corners : p.Corners.AsEnumerable().Reverse().ToList()).ToList();
        if (polys.Count < 2 || m.Outlines.Count > 0) return;
        var edges = new List<double[]>();
        for (int pi = 0; pi < polys.Count; pi++) {
            var p = polys[pi];
            for (int i = 0; i < p.Count; i++) {
                double[] a = p[i], b = p[(i + 1) % p.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1], len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                var cuts = new List<double> { 0, 1 };
                for (int qi = 0; qi < polys.Count; qi++) if (qi != pi)
                    for (int j = 0; j < polys[qi].Count; j++) {
                        double[] c0 = polys[qi][j], c1 = polys[qi][(j + 1) % polys[qi].Count];
                        double ex = c1[0] - c0[0], ey = c1[1] - c0[1], den = dx * ey - dy * ex;
                        if (Math.Abs(den) < 1e-9 * len * Math.Max(1, Math.Sqrt(ex * ex + ey * ey))) {
                            // Collinear case: uq is where the other edge's endpoint projects onto
                            // this edge. It becomes a cut only when that point is within 1 of the
                            // edge line and strictly between its ends.
                            foreach (double[] q in new[] { c0, c1 }) { double uq = ((q[0] - a[0]) * dx + (q[1] - a[1]) * dy) / (len * len);                      // یال هم‌خط: سر یال دیگر روی این یال
                                if (Math.Abs((q[0] - a[0]) * dy - (q[1] - a[1]) * dx) / len < 1 && uq > 0 && uq < 1) cuts.Add(uq); }
                            continue;
                        }
                        // t is the position along this edge and u along the other. Only crossings
                        // strictly inside this edge become cuts, while u may touch the other
                        // edge's ends within 1e-9.
                        double t = ((c0[0] - a[0]) * ey - (c0[1] - a[1]) * ex) / den, u = ((c0[0] - a[0]) * dy - (c0[1] - a[1]) * dx) / den;
                        if (t > 1e-9 && t < 1 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9) cuts.Add(t);
                    }
                cuts.Sort(); double nx = dy / len, ny = -dx / len;
                for (int k = 0; k + 1 < cuts.Count; k++) {
                    if ((cuts[k + 1] - cuts[k]) * len < 1) continue;
                    double mid = (cuts[k] + cuts[k + 1]) / 2, mx = a[0] + dx * mid, my = a[1] + dy * mid;
                    const double D = 5;
                    bool inner = false;
                    for (int q = 0; q < polys.Count && !inner; q++) if (q != pi) if (SafeFoundation.InPoly(mx + nx * D, my + ny * D, polys[q]) || SafeFoundation.InPoly(mx - nx * D, my - ny * D, polys[q]) && SafeFoundation.InPoly(mx + nx * D, my + ny * D, polys[q])) inner = true;
                    if (!inner) edges.Add(new[] { a[0] + dx * cuts[k], a[1] + dy * cuts[k], a[0] + dx * cuts[k + 1], a[1] + dy * cuts[k + 1] });
                }
            }
        }
        _unionEdges = edges; _unionPolys = polys;
    }

    // هاشور مورب فضاهای بسته میان پنل‌های اجتماع (حفره‌ها)
    static void HatchHoles(ICad cad, double dx, double dy, double step) {
        // Hatches holes enclosed by the union with lines y = x + b. b steps by step over minY -
        // maxX to maxY - minX, the range that covers the bounding box. For each line, the crossing
        // intervals with every polygon are merged when they overlap or lie within 1 of each other.
        // A gap between merged intervals is hatched only if its midpoint is enclosed in all four
        // axis directions, so open space around the union stays blank.
        if (_unionPolys == null) return;
        var all = _unionPolys.SelectMany(q => q).ToList();
        double minX=all.Min(q=>q[0]),maxX=all.Max(q=>q[0]),minY=all.Min(q=>q[1]),maxY=all.Max(q=>q[1]);
        for (double y=Math.Ceiling((minY-maxX)/step)*step;y<maxY-minX;y+=step) {          // y=x+b
            var segs=new List<double[]>();
            foreach (var pl in _unionPolys){var xs=new List<double>();
                // da and db are y - x at the two edge ends. The edge crosses line b when they lie
                // on opposite sides of b, and the crossing x comes from linear interpolation.
                // Edges parallel to the line are skipped.
                for(int k=0;k<pl.Count;k++){double[] a=pl[k],b=pl[(k+1)%pl.Count];double da=a[1]-a[0],db=b[1]-b[0];
                if((da-y)*(db-y)>0||Math.Abs(db-da)<1e-9)continue;xs.Add(a[0]+(b[0]-a[0])*(y-da)/(db-da));}
                xs.Sort();for(int k=0;k+1<xs.Count;k+=2)segs.Add(new[]{xs[k],xs[k+1]});}
            // With fewer than two intervals there is no gap to test on this line.
            if(segs.Count<2)continue;
            segs=segs.OrderBy(q=>q[0]).ToList();var m=new List<double[]>{new[]{segs[0][0],segs[0][1]}};
            foreach(var s in segs.Skip(1)){double[] p=m.Last();if(s[0]<=p[1]+1)p[1]=Math.Max(p[1],s[1]);else m.Add(new[]{s[0],s[1]});}
            for(int k=0;k+1<m.Count;k++){double x0=m[k][1],x1=m[k+1][0],mid=(x0+x1)/2;
                if(Enclosed(mid,y+mid,minX,maxX,minY,maxY))cad.Line(x0+dx,y+x0+dy,x1+dx,y+x1+dy);}
        }
    }
    /// <summary>
    /// A point counts as enclosed when rays along +x, -x, +y and -y all hit at least one union
    /// edge. Each ray is longer than the bounding box spans plus 1000, and the first ray with no
    /// hit returns false.
    /// </summary>
    static bool Enclosed(double x,double y,double x0,double x1,double y0,double y1) {
        foreach(double[] d in new[]{new[]{1.0,0},new[]{-1.0,0},new[]{0,1.0},new[]{0,-1.0}}){
            double L=x1-x0+(y1-y0)+1000,tx=x+d[0]*L,ty=y+d[1]*L,wall=0;
            foreach(var pl in _unionPolys){for(int k=0;k<pl.Count;k++){double[] a=pl[k],b=pl[(k+1)%pl.Count];
                if(SegHit(x,y,tx,ty,a[0],a[1],b[0],b[1])){wall++;break;}}if(wall>0)break;}
            if(wall==0)return false;}
        return true;
    }
    /// <summary>
    /// Intersects segment AB with segment CD by solving for both parameters. t &gt; 0 excludes a
    /// hit exactly at A, and near-parallel segments (denominator under 1e-12) count as no hit.
    /// </summary>
    static bool SegHit(double ax,double ay,double bx,double by,double cx,double cy,double dx,double dy) {
        double r=bx-ax,s=by-ay,w=dx-cx,v=dy-cy,den=r*v-s*w;if(Math.Abs(den)<1e-12)return false;
        double t=((cx-ax)*v-(cy-ay)*w)/den,u=((cx-ax)*s-(cy-ay)*r)/den;return t>0&&t<=1&&u>=0&&u<=1;}

    // موقعیت هر ستون نسبت به فونداسیون
    static void CheckColumns(FoundationModel m) {
        // Tests eight points around each column: four edge midpoints and four corners of its box
        // in the local axes (Axis2 and Axis3, defaulting to the global axes). Round columns use
        // T2/2 both ways. A point whose neighbour 2 inward lies outside every panel and outline
        // counts as overhanging, and its depth is found by stepping inward 10 at a time. Otherwise
        // the distance to the edge is found by stepping outward up to 500. Example: steps at 10
        // and 20 inside and 30 outside give 20.
        ColumnEdges = new List<ColumnEdge>();
        var polys = m.Panels.Select(p => p.Corners).Concat(m.Outlines).Where(q => q.Count >= 3).ToList();
        if (polys.Count == 0) return;
        Func<double, double, bool> inF = (x, y) => polys.Any(q => SafeFoundation.InPoly(x, y, q));
        foreach (BaseColumn c in m.Columns) {
            double[] bx = c.Axis2 ?? new[] { 1.0, 0.0 }, by = c.Axis3 ?? new[] { 0.0, 1.0 };
            double hu = c.Round ? c.T2 / 2 : c.T3 / 2, hv = c.T2 / 2;
            double worstOut = 0, bestEdge = double.MaxValue;
            foreach (double[] s in new[] { new double[]{1,0}, new double[]{-1,0}, new double[]{0,1}, new double[]{0,-1}, new double[]{1,1}, new double[]{-1,1}, new double[]{1,-1}, new double[]{-1,-1} }) {
                double dx = s[0] * hu * bx[0] + s[1] * hv * by[0], dy = s[0] * hu * bx[1] + s[1] * hv * by[1];
                double px = c.X + dx, py = c.Y + dy, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) continue;
                if (!inF(px - dx / len * 2, py - dy / len * 2)) {               // گوشهٔ ستون بیرون از فونداسیون
                    double lo = 0;
                    for (double u = 10; u < len; u += 10) if (!inF(px - dx / len * u, py - dy / len * u)) lo = u; else break;
                    // lo + 10 rounds the overhang up to the first inside step. bestEdge = 0 marks
                    // the column as reaching the edge.
                    worstOut = Math.Max(worstOut, lo + 10); bestEdge = 0;
                } else {                                                        // گوشه داخل: فاصله تا لبه
                    double di = 0;
                    for (double u = 10; u <= 500; u += 10) if (inF(px + dx / len * u, py + dy / len * u)) di = u; else break;
                    // If the point just 2 outward is already outside, the sample sits on the edge
                    // and its distance is 0.
                    if (!inF(px + dx / len * 2, py + dy / len * 2)) di = 0;
                    bestEdge = Math.Min(bestEdge, di);
                }
            }
            // A column is recorded when any sample overhangs or the closest interior distance is
            // under 50. The name falls back to UniqueName when Label is null.
            if (worstOut > 0 || bestEdge < 50) ColumnEdges.Add(new ColumnEdge { Name = c.Label ?? c.UniqueName, X = c.X, Y = c.Y, Out = worstOut, Edge = worstOut > 0 ? 0 : bestEdge });
        }
    }

    // ======================================================================
    // خاموت‌های متقاطع از برش نوارهای SAFE (VArea) در سه ناحیهٔ هر دهانه
    // ======================================================================
    static void BuildTies(FoundationModel m, IList<FoundationType> types, FoundationOptions o) {
        // Ties are rebuilt from scratch on each call. For each strip, every span at least 100 long
        // is projected onto the strip axis and split into three zones: 0–30%, 30–70% and 70–100%
        // of its length. The zones use VStart, VMiddle and VEnd as the required shear area. Zones
        // with an area up to 0.0001, or on strips narrower than 100 overall, get no ties. Covers
        // default to 50 top and 75 bottom when the options give none.
        Ties = new List<FndTie>(); _tieStrip.Clear();
        if (m.Safe == null) return;
        double cover = o.CoverTop > 0 ? o.CoverTop : 50;
        double bot = o.CoverBottom > 0 ? o.CoverBottom : 75;
        foreach (WStrip st in m.Safe.Strips) {
            double ux = st.X2 - st.X1, uy = st.Y2 - st.Y1, ul = Math.Sqrt(ux * ux + uy * uy);
            if (ul < 1) continue; ux /= ul; uy /= ul;
            foreach (WSpan sp in m.Safe.Spans.Where(q => string.Equals(q.Strip, st.Name, StringComparison.OrdinalIgnoreCase))) {
              if (Math.Sqrt((sp.X2 - sp.X1) * (sp.X2 - sp.X1) + (sp.Y2 - sp.Y1) * (sp.Y2 - sp.Y1)) < 100) continue;   // دهانهٔ بسیار کوتاه
              // Span ends become positions along the strip from its start. The swap keeps d0n ≤
              // d1n whichever way the span was stored.
              double d0n = (sp.X1 - st.X1) * ux + (sp.Y1 - st.Y1) * uy, d1n = (sp.X2 - st.X1) * ux + (sp.Y2 - st.Y1) * uy;
              if (d1n < d0n) { double t = d0n; d0n = d1n; d1n = t; }
              foreach (var z in new[] { new { F0 = 0.0, F1 = 0.3, V = sp.VStart }, new { F0 = 0.3, F1 = 0.7, V = sp.VMiddle }, new { F0 = 0.7, F1 = 1.0, V = sp.VEnd } }) {
                if (z.V <= 0.0001) continue;
                double tw = st.WidthLeft + st.WidthRight;                         // عرض نوار
                if (tw < 100) continue;
                double n0 = d0n + (d1n - d0n) * z.F0, n1 = d0n + (d1n - d0n) * z.F1;
                double mx = st.X1 + ux * (n0 + n1) / 2, my = st.Y1 + uy * (n0 + n1) / 2;   // وسط این ناحیه
                var pan = m.Panels.FirstOrDefault(p => SafeFoundation.InPoly(mx, my, p.Corners));
                // Tie height uses the thickness of the panel that contains the zone midpoint, else
                // the first type's thickness, else 600.
                double H = pan != null && pan.Thickness > 0 ? pan.Thickness : (types.Count > 0 ? types[0].Thickness : 600);
                // کوچک‌ترین قطر و بیشترین فاصله‌ای که با فاصلهٔ پاها دست‌کم 100 جواب دهد
                double d = 10, s = 200; int legs = 0;
                // Tries diameters 10 then 12, each at spacings 200, 150 and 100. Each try sets
                // legs = max(2, ceil(V·spacing / bar area)). The first combination whose legs are
                // at least 100 apart across the strip width is kept; if none passes, the last one
                // tried (12 at 100) stays. Example: a 1000-wide strip needing 12 legs gives 83 <
                // 100, so the next spacing is tried.
                foreach (double cand in new[] { 10.0, 12d }) { foreach (double sc in new[] { 200.0, 150, 100 }) { legs = Math.Max(2, (int)Math.Ceiling(z.V * sc / FndRebar.Area(cand))); d = cand; s = sc; if (tw / legs >= 100) break; } if (tw / legs >= 100) break; }
                // Hook extension at each end: six diameters, but at least 75. Shape in the tables
                // subtracts the same amount, max(0.6·dia, 7.5) cm.
                double La = Math.Max(6 * d, 75);
                // Length example: H = 600, covers 50 and 70, d = 10 give max(100, 480) + 2·75 =
                // 630. Count example: a zone 1200 long at spacing 200 has floor(6)+1 = 7 rows;
                // with 4 legs that is 28 ties.
                Ties.Add(new FndTie { Strip = st.Name, AlongX = Math.Abs(ux) >= Math.Abs(uy), A0 = n0, A1 = n1,
                                      C0 = -st.WidthRight, C1 = st.WidthLeft, Dia = d, Spacing = s, Legs = legs,
                                      Count = legs * ((int)Math.Floor((n1 - n0) / s) + 1), Length = Math.Max(100, H - cover - bot) + 2 * La,
                                      Angle = Math.Atan2(uy, ux) });
                Ties[Ties.Count - 1].Strip = st.Name; _tieStrip[Ties[Ties.Count - 1]] = st;
              }
            }
        }
    }

    // خاموت‌ها روی پلان: کادر خط‌چین ناحیه، پاهای خاموت و برچسب
    static int CrossTies(ICad cad, double dx, double dy, bool alongX) {
        // Draws only ties whose AlongX matches the sheet and returns how many it drew. P maps
        // (along, across) offsets from the strip start to sheet coordinates, using the tie angle
        // and its left normal. The zone outline is dashed by hand, 60 drawn and 60 skipped. Each
        // leg row is a short thick mark starting half a spacing into the zone. The label is queued
        // for Flush rather than written.
        int n = 0;
        foreach (FndTie t in Ties.Where(q => q.AlongX == alongX)) {
            WStrip st; if (!_tieStrip.TryGetValue(t, out st)) continue;
            double ux = Math.Cos(t.Angle), uy = Math.Sin(t.Angle), nx = -uy, ny = ux;
            Func<double, double, double[]> P = (a, c) => new[] { st.X1 + ux * a + nx * c + dx, st.Y1 + uy * a + ny * c + dy };
            Layer(cad, "FORG_TIE", 8);
            var bot = P(t.A0, t.C0); var top = P(t.A1, t.C0); var tp = P(t.A1, t.C1); var bt = P(t.A0, t.C1);
            for (int e = 0; e < 4; e++) { var s0 = new[] { bot, top, tp, bt }[e]; var e1 = new[] { top, tp, bt, bot }[e];
                double L = Math.Sqrt((e1[0] - s0[0]) * (e1[0] - s0[0]) + (e1[1] - s0[1]) * (e1[1] - s0[1]));
                for (double v = 0; v < L; v += 120) { double w = Math.Min(L, v + 60); cad.Line(s0[0] + (e1[0] - s0[0]) * v / L, s0[1] + (e1[1] - s0[1]) * v / L, s0[0] + (e1[0] - s0[0]) * w / L, s0[1] + (e1[1] - s0[1]) * w / L); } }
            double width = t.C1 - t.C0;
            for (int i = 0; i < t.Legs; i++) {                                    // پاهای خاموت
                double off = t.C0 + width * (i + 0.5) / t.Legs;
                for (double a = t.A0 + t.Spacing / 2; a < t.A1; a += t.Spacing) { var pp = P(a, off); Pl(cad, new[] { pp[0] - 20, pp[1], pp[0] + 20, pp[1] }, false, 40); }
            }
            // Angles beyond ±90° are turned by 180° so the text never reads upside down; DimLine
            // and StripBands use the same rule.
            double ang = t.Angle * 180 / Math.PI; if (ang > 90.01) ang -= 180; else if (ang <= -89.99) ang += 180;   // همهٔ متن‌ها در یک جهت خوانا
            var cands = new List<double[]>();
            // Six label spots: at 50%, 30% and 70% of the zone length, each 60 outside either long
            // edge.
            foreach (double f in new[] { 0.5, 0.3, 0.7 }) foreach (int sd in new[] { 1, -1 }) { var p60 = P(t.A0 + (t.A1 - t.A0) * f, sd > 0 ? t.C1 + 60 : t.C0 - 60); cands.Add(new[] { p60[0], p60[1], ang, sd }); }
            // The text reads like "4%%c10@20" with the sub-line "L=63cm". The Allowed box spans
            // two opposite zone corners, widened by TabGap.
            _jobs.Add(new Job { Text = t.Legs + Phi(t.Dia) + "@" + Math.Round(t.Spacing / 10), Sub = "L=" + Math.Round(t.Length / 10) + "cm", Cands = cands, Layer = "FORG_TIE", Colour = 8, SubLayer = "FORG_TIE", SubColour = 8, Allowed = new[] { Math.Min(bot[0], tp[0]) - TabGap, Math.Min(bot[1], tp[1]) - TabGap, Math.Max(bot[0], tp[0]) + TabGap, Math.Max(bot[1], tp[1]) + TabGap } });
            n++;
        }
        return n;
    }

    // حرف هر مقطع یکتا (نوع، دوطرفه، مقطع، ضخامت و ابعاد)
    static void TypeLetters(FoundationModel m, IList<FoundationType> types) {
        // Gives one letter per distinct section key. The key is made of kind, two-way flag,
        // section, thickness and short side in cm, plus the long side for mats and two-way types.
        // Types with equal keys share a letter. Letters run A..Z and then A1, A2 and so on, so the
        // 27th key (i = 26) gets "A1".
        _letter.Clear(); _reps.Clear();
        var scheme = new Dictionary<string, string>();
        foreach (FoundationType t in types) {
            string key = t.Kind + "|" + t.TwoWay + "|" + t.Section + "|" + Math.Round(t.Thickness/10) + "|" + (t.Kind == FoundationKind.Mat || t.TwoWay ? (Math.Round(t.LongSide/10) + "x") : "") + Math.Round(t.ShortSide/10);
            string let; if (!scheme.TryGetValue(key, out let)) { int i = scheme.Count; let = i < 26 ? ((char)('A' + i)).ToString() : "A" + (i - 25); scheme[key] = let; _reps.Add(t); }
            _letter[t] = let;
        }
    }
    /// <summary>
    /// Matches a panel to a type by section, kind and both sides within 1. It falls back to the
    /// first type with the same section and kind, and returns null when neither matches.
    /// </summary>
    static FoundationType TypeOf(FoundationPanel p, IList<FoundationType> types) {
        return types.FirstOrDefault(q => q.Section == p.Section && Math.Abs(q.LongSide - p.LongSide) < 1 && Math.Abs(q.ShortSide - p.ShortSide) < 1 && q.Kind == p.Kind)
            ?? types.FirstOrDefault(q => q.Section == p.Section && q.Kind == p.Kind);
    }

    // ======================================================================
    // تنظیم واحد نقشه (INSUNITS=5)، متغیرهای اندازه‌گذاری، نوع خط و سبک‌های متن
    // ======================================================================
    static void Metric(ICad cad) {
        // Each drawing variable gets up to three tries. A try sets it, reads it back and stops as
        // soon as the value matches or cannot be read; a failed try sleeps 300 ms first.
        // Exceptions are swallowed throughout, so a missing variable, linetype or text style never
        // stops the drawing.
        try { cad.Layer("0"); } catch {}
        foreach (object[] f in new object[][] { new object[]{"INSUNITS",(short)5}, new object[]{"DIMLUNIT",(short)2}, new object[]{"DIMDEC",(short)0},
            new object[]{"DIMSCALE",100.0}, new object[]{"MEASUREMENT",(short)1}, new object[]{"LUNITS",(short)2}, new object[]{"LUPREC",(short)0},
            new object[]{"AUNITS",(short)0}, new object[]{"LTSCALE",5.0}, new object[]{"DIMTXT",0.25}, new object[]{"DIMASZ",0.2}, new object[]{"PSLTSCALE",(short)0} }) {
            for (int tries = 0; tries < 3; tries++) { try { cad.Call(null, "SetVariable", f[0], f[1]); object g = cad.Call(null, "GetVariable", f[0]); if (g == null || Math.Abs(Convert.ToDouble(g) - Convert.ToDouble(f[1])) < 1e-9) break; } catch {} Thread.Sleep(300); }
        }
        // بارگذاری نوع خط محورها
        try { object d = cad.Document; if (d != null) { object lts = cad.Get(d, "Linetypes");
                foreach (string want in new[] {"DASHDOT","DASHED"}) { try { cad.Call(lts, "Load", want, "acadiso.lin"); } catch { } } } } catch { }
        Layer(cad, "FORG_GRID", 8); LineType(cad, "FORG_GRID", "DASHDOT");
        try { cad.TextStyle("FORG_TEXT", "romans.shx"); cad.TextStyle("FORG_TITEL", "romanc.shx"); cad.TextStyle("FORG_LOGO", "romand.shx"); } catch { }
    }
    // ست متغیر با چند تلاش؛ مقدار خوانده‌شده برمی‌گردد («?» یعنی خوانده نشد)
    static string SetVar(ICad cad, string name, object value, int tries) {
        // Returns the last value read as invariant text, or "?" if nothing could be read. It stops
        // early on a match and otherwise sleeps 500 ms after each try.
        string got = "?";
        for (int i = 0; i < tries; i++) { try { cad.Call(null, "SetVariable", name, value); object g = cad.Call(null, "GetVariable", name); got = g == null ? "?" : Convert.ToString(g, CultureInfo.InvariantCulture);
                if (g != null && Math.Abs(Convert.ToDouble(g) - Convert.ToDouble(value)) < 1e-9) return got; } catch {} Thread.Sleep(500); }
        return got;
    }
    /// <summary>
    /// Sets the linetype of a named layer through the document's Layers collection; any failure is
    /// ignored.
    /// </summary>
    static void LineType(ICad cad, string layer, string lt) { try { object d = cad.Document; if (d == null) return; object l = cad.Call(cad.Get(d, "Layers"), "Item", layer); cad.Set(l, "Linetype", lt); } catch { } }

    // ======================================================================
    // کادر برگ: سربرگ، عنوان، زیرعنوان و پانویس
    // ======================================================================
    static void Frame(ICad cad, double x0, double y0, double w, double h, string head, string title, string sub, int no) {
        // Draws the outer and inner borders, the header band (HeadH) and footer band (FootH)
        // inside the Edge margin. The header holds the logo, heading, sheet code and "SHEET n OF
        // 8", and the title block sits above the footer. The three decorative lines after the
        // title appear only if at least 2000 remains after the estimated title width. Footer
        // fields use the values passed to Draw, fall back to the TitleBlock stamp, and print "-"
        // when both are empty.
        string code = TitleBlock.Code(Ctx, "F-", no);
        Layer(cad, "FORG_SHEET", 7);
        Pl(cad, new[] { x0, y0, x0 + w, y0, x0 + w, y0 + h, x0, y0 + h }, true);
        double l = x0 + Edge, r = x0 + w - Edge, b = y0 + Edge, t = y0 + h - Edge;   // کادر داخلی
        Pl(cad, new[] { l, b, r, b, r, t, l, t }, true, 25);
        cad.Line(l, t - HeadH, r, t - HeadH);
        cad.Line(l, b + FootH, r, b + FootH);
        // سربرگ
        Layer(cad, "FORG_SHEET_TEXT", 7);
        Tx(cad, TitleBlock.Logo, l + 400, t - 1150, 900, 0, 0, "FORG_LOGO");
        Tx(cad, head, l + 400, t - 1750, 300, 0, 0, "FORG_TITEL");
        Tx(cad, code, r - 400, t - 1150, 700, 2, 0, "FORG_TITEL");
        Tx(cad, "SHEET " + no + " OF 8", r - 400, t - 1750, Th, 2, 0, "FORG_TITEL");
        // عنوان برگ بالای پانویس
        double t0 = l + 2500, t1 = r - 2500, ty = b + FootH + TabGap;
        Layer(cad, "FORG_BEAM", 2);
        Pl(cad, new[] { t0, ty + 230, t0 + 460, ty + 230 }, false, 460);
        // The title height shrinks so the title fits 55% of the title band width.
        double th = Fit(title, Tt, (t1 - t0) * 0.55);
        Tx(cad, title, t0 + 700, ty, th, 0, 0, "FORG_TITEL");
        Pl(cad, new[] { t0, ty - 200, t1, ty - 200 }, false, 60);
        Pl(cad, new[] { t0, ty - 330, t1, ty - 330 }, false, 20);
        double hx = t0 + 700 + title.Length * th * 0.9 + 600;
        if (hx < t1 - 2000) for (int j = 0; j < 3; j++) cad.Line(hx, ty + 100 + j * 170, t1, ty + 100 + j * 170);
        Layer(cad, "FORG_SHEET_TEXT", 7);
        Tx(cad, "FOUNDATION DRAWINGS", t0, ty - 700, 300, 0, 0, "FORG_TITEL");
        if (!string.IsNullOrEmpty(sub)) Tx(cad, sub, t0, ty - 1100, Fit(sub, 200, t1 - t0), 0, 0, "FORG_TITEL");
        // پانویس
        Layer(cad, "FORG_SHEET_TEXT", 7);
        SheetStamp stamp = TitleBlock.From(Ctx, title, code, "1:100", "foundationplan", Version);
        string project = !string.IsNullOrEmpty(_project) ? _project : stamp.Project;
        string designer = !string.IsNullOrEmpty(_designer) ? _designer : stamp.Designer;
        string date = !string.IsNullOrEmpty(_date) ? _date : stamp.Date;
        string foot = "PROJECT: " + Blank(project) + "    DESIGNER: " + Blank(designer) + "    DATE: " + Blank(date) + "    SHEET: " + code + "    SCALE: 1:100    ALL DIMENSIONS IN cm";
        string credit = "This drawing generated by " + TitleBlock.Brand + " foundationplan v" + Version + " from the SAFE model design.";
        Tx(cad, foot, l + 400, b + 780, Fit(foot, 220, r - l - 800), 0, 0, "FORG_TITEL");
        Tx(cad, credit, l + 400, b + 300, Fit(credit, 200, r - l - 800), 0, 0, "FORG_TITEL");
    }
    static string Blank(string s) { return !string.IsNullOrEmpty(s) ? s : "-"; }

    // پس‌زمینه: محورها با حباب، پلان فونداسیون، تیرهای مهاری و ستون‌ها (تکرار در هر برگ)
    static void Background(ICad cad, FoundationModel m, List<GridLine> grid, double dx, double dy, int mode) {
        // Called on every sheet. Mode 0 (sheet 1) uses denser hatching (150) and filled columns.
        // Mode 1 adds the grid dimension chain, uses 300 hatching and hatches the columns. Grid
        // lines run past the plan to a bubble, and the stagger from Levels keeps close bubbles
        // apart.
        double minX = _plan[0], minY = _plan[1], maxX = _plan[2], maxY = _plan[3];
        var level = Levels(grid);
        foreach (GridLine g in grid) {
            // Levels 0, 1 and 2 give 3300, 4200 and 5100.
            int up = 3300 + 900 * level[g];                    // طول محور تا حباب، بسته به سطح
            Layer(cad, "FORG_GRID", 8);
            if (g.AlongX)
                cad.Line(g.Ordinate + dx, minY - 900 + dy, g.Ordinate + dx, maxY + up - 400 + dy);
            else
                cad.Line(minX - up + 400 + dx, g.Ordinate + dy, maxX + 900 + dx, g.Ordinate + dy);
            if (!string.IsNullOrEmpty(g.Id)) { Layer(cad, "FORG_GRID_BULB", 1);
                double hx = g.AlongX ? g.Ordinate + dx : minX - up + dx, hy = g.AlongX ? maxY + up + dy : g.Ordinate + dy;
                cad.Circle(hx, hy, 400); Tx(cad, g.Id, hx, hy, 320, 10, 0, "FORG_TITEL"); }
        }
        if (mode == 1) GridChain(cad, grid, dx, dy);
        // پلان: لبه‌های اجتماع + هاشور حفره‌ها، یا پنل‌ها
        Layer(cad, "FORG_FOUNDATION", 5);
        // Draws the union outline when BuildUnion made one, otherwise each visible panel as a
        // closed polyline. Outlines are drawn in both cases.
        if (_unionEdges != null) {
            foreach (double[] e in _unionEdges) cad.Line(e[0] + dx, e[1] + dy, e[2] + dx, e[3] + dy);   // لبهٔ بیرونی اجتماع پنل‌ها
            Layer(cad, "FORG_HATCH", 8); HatchHoles(cad, dx, dy, mode == 0 ? 150 : 300);   // برگ ۱ فشرده‌تر
            Layer(cad, "FORG_FOUNDATION", 5);
        } else {
            foreach (FoundationPanel p in m.Panels.Where(q => !q.Hidden))
                Pl(cad, p.Corners.SelectMany(c => new[] { c[0] + dx, c[1] + dy }).ToArray(), true);
        }
        foreach (List<double[]> q in m.Outlines) Pl(cad, q.SelectMany(c => new[] { c[0] + dx, c[1] + dy }).ToArray(), true);
        // هاشور حفره‌های داخل محیط بیرونی
        if (m.Outlines.Count > 1) {
            // With more than one outline, the one with the largest absolute area is taken as the
            // outer boundary, and every other outline is hatched as a hole.
            var outer = m.Outlines.OrderByDescending(q => Math.Abs(Area(q))).First();
            Layer(cad, "FORG_HATCH", 8);
            foreach (List<double[]> q in m.Outlines.Where(q => !ReferenceEquals(q, outer)))
                Hatch(cad, q.Select(c => new[] { c[0] + dx, c[1] + dy }).ToList(), mode == 0 ? 150 : 300);
        }
        // تیر مهاری
        Layer(cad, "FORG_BEAM", 2);
        foreach (GradeBeam gb in m.GradeBeams) {
            double ddx = gb.X2 - gb.X1, ddy = gb.Y2 - gb.Y1, len = Math.Sqrt(ddx * ddx + ddy * ddy);
            if (len < 1) continue;
            // Half-width offset along the beam's left normal; the two parallel lines are the beam
            // edges.
            double px = -ddy / len * gb.Width / 2, py = ddx / len * gb.Width / 2;
            cad.Line(gb.X1 + px + dx, gb.Y1 + py + dy, gb.X2 + px + dx, gb.Y2 + py + dy);
            cad.Line(gb.X1 - px + dx, gb.Y1 - py + dy, gb.X2 - px + dx, gb.Y2 - py + dy);
        }
        // ستون‌ها: در برگ ۱ توپر، در برگ‌های دیگر هاشورخورده
        Layer(cad, "FORG_COLUMN", 2);
        foreach (BaseColumn c in m.Columns) {
            if (c.Round) {
                cad.Circle(c.X + dx, c.Y + dy, c.T2 / 2.0);
                // On sheet 1 a round column is filled with a closed two-point polyline of width
                // T2/2. A bulge of 1 on both segments makes each one a half circle.
                if (mode == 0) { object pp = Pl(cad, new[] { c.X - c.T2 / 4 + dx, c.Y + dy, c.X + c.T2 / 4 + dx, c.Y + dy }, true, c.T2 / 2.0); try { cad.Call(pp, "SetBulge", 0, 1.0); cad.Call(pp, "SetBulge", 1, 1.0); } catch {} }
            } else {
                double[] bx = c.Axis2 ?? new[] { 1.0, 0.0 }, by = c.Axis3 ?? new[] { 0.0, 1.0 };
                double hu = c.T3 / 2, hv = c.T2 / 2;
                var pts = new List<double[]>();
                foreach (int[] s in new[] { new[]{-1,-1}, new[]{1,-1}, new[]{1,1}, new[]{-1,1} })
                    pts.Add(new[] { c.X + s[0] * hu * bx[0] + s[1] * hv * by[0] + dx, c.Y + s[0] * hu * bx[1] + s[1] * hv * by[1] + dy });   // در امتداد محورهای محلی ستون
                Pl(cad, pts.SelectMany(q => q).ToArray(), true);
                // On sheet 1 a rectangular column is filled by one polyline along its local 2-axis
                // with width 2·hv.
                if (mode == 0) Pl(cad, new[] { c.X - hu * bx[0] + dx, c.Y - hu * bx[1] + dy, c.X + hu * bx[0] + dx, c.Y + hu * bx[1] + dy }, false, 2 * hv);   // پر کردن با پهنای خط
                else { Layer(cad, "FORG_HATCH", 8); Hatch(cad, pts, Math.Max(60, Math.Min(hu, hv) / 3)); Layer(cad, "FORG_COLUMN", 2); }
            }
        }
    }

    // ======================================================================
    // Grid chain + bubbles
    // ======================================================================
    // سطح حباب: محورهای موازی نزدیک‌تر از 900 پلکانی در سه سطح
    static Dictionary<GridLine, int> Levels(List<GridLine> grid) {
        // In each direction, sorted ordinates closer than 900 to the previous one step up one
        // level, modulo 3; a wider gap resets the level to 0. Example: 0, 500, 800, 5000 give 0,
        // 1, 2, 0. The first line always gets 0 because its distance from double.MinValue is huge.
        var lvl = new Dictionary<GridLine, int>();
        foreach (bool dir in new[] { true, false }) { double prev = double.MinValue; int lv = 0;
            foreach (GridLine g in grid.Where(q => q.AlongX == dir).OrderBy(q => q.Ordinate)) { lv = g.Ordinate - prev < 900 ? (lv + 1) % 3 : 0; lvl[g] = lv; prev = g.Ordinate; } }
        return lvl;
    }
    // زنجیرهٔ اندازهٔ محورها و لبه‌های فونداسیون + ابعاد پنل‌ها
    static void Dimensions(ICad cad, FoundationModel m, List<GridLine> grid, double dx, double dy) {
        // Each direction gets two chains: grid lines only, 2300 outside the plan, and grid lines
        // plus foundation edges, 1300 outside. Marks within 5 of each other are merged by Dedupe,
        // and a chain needs at least two marks. With no grid lines, the overall footing size is
        // dimensioned instead. Panels then get width dimensions, and two-way panels also their
        // length, in each panel's rotated local frame.
        double minX = _plan[0], maxY = _plan[3];
        Layer(cad, "FORG_DIM", 1);
        foreach (bool alongX in new[] { true, false }) {
            var coords = grid.Where(g => g.AlongX == alongX).Select(g => g.Ordinate).OrderBy(v => v).ToList();
            double b0 = alongX ? _fe[0] : _fe[1], b1 = alongX ? _fe[2] : _fe[3];
            var brk = coords.Concat(new[] { b0, b1 }).OrderBy(v => v).ToList();
            // زنجیر ۰: فقط محورها؛ زنجیر ۱: محورها + لبه‌های فونداسیون
            for (int chain = 0; chain < 2; chain++) {
                var marks = Dedupe(chain == 0 ? coords : brk);
                if (marks.Count < 2) continue;
                double band = alongX ? maxY + (chain == 0 ? 2300 : 1300) : minX - (chain == 0 ? 2300 : 1300);
                for (int i = 0; i + 1 < marks.Count; i++) {
                    if (alongX) DimLine(cad, marks[i] + dx, band + dy, marks[i + 1] + dx, band + dy, Cm(marks[i + 1] - marks[i]), Ts);
                    else DimLine(cad, band + dx, marks[i] + dy, band + dx, marks[i + 1] + dy, Cm(marks[i + 1] - marks[i]), Ts);
                }
                foreach (double t in marks) {
                    if (alongX) cad.Line(t + dx, band - Th + dy, t + dx, band + Th + dy);
                    else cad.Line(band - Th + dx, t + dy, band + Th + dx, t + dy);
                }
            }
            // بدون محور: فقط بعد کلی فونداسیون
            double far = alongX ? maxY + Gap - 300 : minX - Gap + 300;
            if (coords.Count == 0) {
                if (alongX) DimLine(cad, b0 + dx, far + dy, b1 + dx, far + dy, Cm(b1 - b0), Ts);
                else DimLine(cad, far + dx, b0 + dy, far + dx, b1 + dy, Cm(b1 - b0), Ts);
            }
        }
        // -------- ابعاد پنل‌ها: عرض، و برای دوطرفه طول؛ پنل‌های مشابه نزدیک یک بار ----------
        var done = new List<double[]>();
        foreach (var p in m.Panels.Where(q => !q.Hidden || !q.IsTwoWay)) {
            double[] B = p.LocalBounds;                       // محدودهٔ محلی پنل
            double lw = B[2] - B[0], lh = B[3] - B[1];
            // A single mat with no outlines gets its overall extents (_fe) dimensioned below and
            // to the right instead of per-panel dimensions.
            if (p.Kind == FoundationKind.Mat && m.Panels.Count(q => q.Kind == FoundationKind.Mat) == 1 && m.Outlines.Count == 0) {
                DimLine(cad, _fe[0] + dx, _fe[1] - 600 + dy, _fe[2] + dx, _fe[1] - 600 + dy, Cm(_fe[2] - _fe[0]), Ts);       // ابعاد کلی رادیه
                DimLine(cad, _fe[2] + 600 + dx, _fe[1] + dy, _fe[2] + 600 + dx, _fe[3] + dy, Cm(_fe[3] - _fe[1]), Ts);
                continue;
            }
            bool alongLong = lw >= lh;
            double ang = p.Angle, ca2 = Math.Cos(ang), sa2 = Math.Sin(ang);
            Func<double, double, double[]> L = (x, y) => new[] { x * ca2 - y * sa2 + dx, x * sa2 + y * ca2 + dy };
            double cx = (B[0] + B[2]) / 2, cy = (B[1] + B[3]) / 2;
            var c = L(cx, cy);
            // A panel is skipped when its centre is within 2500 in x and y of an already
            // dimensioned panel with the same short side (±1), so repeated footings are
            // dimensioned only once.
            if (done.Any(q => Math.Abs(q[0] - c[0]) < 2500 && Math.Abs(q[1] - c[1]) < 2500 && Math.Abs(q[2] - Math.Min(lw, lh)) < 1)) continue;
            done.Add(new[] { c[0], c[1], Math.Min(lw, lh) });
            // عرض پنل، کمی دور از وسط
            double[] e0, e1;
            // The width dimension sits off the centre by a quarter of the length, capped at
            // TabGap, away from the middle of the panel.
            if (alongLong) { e0 = L(cx + Math.Min(lw * 0.25, TabGap), B[1]); e1 = L(cx + Math.Min(lw * 0.25, TabGap), B[3]); }
            else { e0 = L(B[0], cy + Math.Min(lh * 0.25, TabGap)); e1 = L(B[2], cy + Math.Min(lh * 0.25, TabGap)); }
            DimLine(cad, e0[0], e0[1], e1[0], e1[1], Cm(Math.Min(lw, lh)), Ts);
            if (p.IsTwoWay) { double[] f0, f1;
                if (alongLong) { f0 = L(B[0], cy + lh * 0.25); f1 = L(B[2], cy + lh * 0.25); } else { f0 = L(cx + lw * 0.25, B[1]); f1 = L(cx + lw * 0.25, B[3]); }
                DimLine(cad, f0[0], f0[1], f1[0], f1[1], Cm(Math.Max(lw, lh)), Ts); }
        }
    }

    /// <summary>
    /// Grid-only chain at 2300 outside the plan, like chain 0 in Dimensions; Background draws it on
    /// every sheet except sheet 1.
    /// </summary>
    static void GridChain(ICad cad, List<GridLine> grid, double dx, double dy) {
        Layer(cad, "FORG_DIM", 1);
        foreach (bool alongX in new[] { true, false }) {
            var ordinates = Dedupe(grid.Where(g => g.AlongX == alongX).Select(g => g.Ordinate).ToList());
            double bandCoord = alongX ? _plan[3] + 2300 : _plan[0] - 2300;
            for (int i = 0; i + 1 < ordinates.Count; i++) {
                if (alongX) DimLine(cad, ordinates[i] + dx, bandCoord + dy, ordinates[i + 1] + dx, bandCoord + dy, Cm(ordinates[i + 1] - ordinates[i]), Ts);
                else DimLine(cad, bandCoord + dx, ordinates[i] + dy, bandCoord + dx, ordinates[i + 1] + dy, Cm(ordinates[i + 1] - ordinates[i]), Ts);
            }
        }
    }

    /// <summary>
    /// Sorts the values and keeps each one more than 5 above the last kept value: 0, 3, 4, 10 gives
    /// 0, 10.
    /// </summary>
    static List<double> Dedupe(List<double> v) {
        var o = new List<double>(); foreach (double c in v.OrderBy(q => q)) if (o.Count == 0 || c - o[o.Count - 1] > 5) o.Add(c); return o;
    }

    /// <summary>
    /// Converts mm to cm text with at most one decimal, and whole numbers without one: 2350 gives
    /// "235", 2355 gives "235.5", 2304 gives "230.4".
    /// </summary>
    static string Cm(double mm) { double v = Math.Round(mm / 10.0, 1); return v.ToString(Math.Abs(v - Math.Round(v)) < 0.05 ? "0" : "0.#", CultureInfo.InvariantCulture); }

    // ======================================================================
    // Hand-built dimension: dimension line + 45° tick marks at both ends + text above the line.
    // ======================================================================
    static void DimLine(ICad cad, double x1, double y1, double x2, double y2, string text, double h) {
        // Lines shorter than 1 draw nothing. End ticks are 240 long at 45° to the line. The text
        // height shrinks until the estimated text length fits 90% of the line, but never below 80%
        // of h. The text sits 70 to the left of the line and is rotated to read upright.
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1) return;
        dx /= len; dy /= len;
        cad.Line(x1, y1, x2, y2);
        // علامت مایل 45° در دو سر
        double cxn = (dx - dy) * 0.7071 * 120, cyn = (dy + dx) * 0.7071 * 120;
        cad.Line(x1 - cxn, y1 - cyn, x1 + cxn, y1 + cyn);
        cad.Line(x2 - cxn, y2 - cyn, x2 + cxn, y2 + cyn);
        double ang = Math.Atan2(dy, dx) * 180 / Math.PI;
        if (ang > 90.01) ang -= 180; else if (ang <= -89.99) ang += 180;   // متن خوانا
        double rad = ang * Math.PI / 180, nx = -Math.Sin(rad), ny = Math.Cos(rad);     // عمود چپ بعد
        double ht = Math.Min(h, len / Math.Max(1, text.Length * CharW) * 0.9);
        ht = Math.Max(h * 0.8, ht);
        Tx(cad, text, (x1 + x2) / 2 + nx * 70, (y1 + y2) / 2 + ny * 70, ht, 13, ang, "FORG_TITEL");
    }

    // ======================================================================
    // Section letters A, B, C, ... (one per distinct section)
    // ======================================================================
    static void SectionMarks(ICad cad, FoundationModel m, IList<FoundationType> types, double dx, double dy) {
        // For each letter, one host panel is chosen among the panels of that letter: visible
        // panels first, then the longest. The cut runs across the panel at the first fraction of
        // its length (0.62, 0.38, 0.5, 0.75, 0.25) whose centre has no column within 900; if every
        // fraction fails, 0.25 is used. The cut extends 500 past both faces, with the letter at
        // each end.
        foreach (FoundationType t in _reps) {
            string L = _letter[t];
            FoundationPanel host = m.Panels.Where(p => TypeOf(p, types) != null && _letter.ContainsKey(TypeOf(p, types)) && _letter[TypeOf(p, types)] == L)
                .OrderByDescending(p => p.Hidden ? 0 : 1).ThenByDescending(p => p.LongSide).FirstOrDefault();
            if (host == null) continue;
            double[] B = host.LocalBounds;
            double lw = B[2]-B[0], lh = B[3]-B[1];
            bool longX = lw >= lh;
            double ang = host.Angle, cao=Math.Cos(ang), sao=Math.Sin(ang);  // خط برش عمود بر امتداد طولی پنل
            Func<double, double, double[]> W = (x, y) => new[] { x * cao - y * sao + dx, x * sao + y * cao + dy };
            // جایی در طول پنل که روی ستون نیفتد
            double cx = 0;
            foreach (double cf in new[] { 0.62,0.38,0.5,0.75,0.25 })
            { cx = longX ? B[0] + lw * cf : B[1] + lh * cf;
              double[] at = longX ? W(cx, (B[1]+B[3])/2) : W((B[0]+B[2])/2, cx);
              if (!m.Columns.Any(c => Math.Abs(c.X + dx - at[0]) < 900 && Math.Abs(c.Y + dy - at[1]) < 900)) break; }
            double[] p0 = longX ? W(cx, B[1] - 500) : W(B[0] - 500, cx), p1 = longX ? W(cx, B[3] + 500) : W(B[2] + 500, cx);
            Layer(cad, "FORG_DIM", 1);
            Pl(cad, new[] { p0[0], p0[1], p1[0], p1[1] }, false, 30);
            foreach (double[] e in new[] { p0, p1 }) Tx(cad, L, e[0], e[1] + (longX ? 0 : 350), 380, 10, 0, "FORG_TITEL");
            // برچسب مقطع در وسط خط برش
            double lx = (p0[0]+p1[0])/2, ly = (p0[1]+p1[1])/2;
            Tx(cad, "SEC." + L, lx + (longX ? 300 : 0), ly + (longX ? 0 : -350), 220, longX ? 9 : 10, longX ? 90 : 0, "FORG_TEXT");
        }
    }

    // نوارهای طراحی SAFE روی پلان: دو لبهٔ خط‌چین + برچسب وضعیت
    static void StripBands(ICad cad, FoundationModel m, double dx, double dy, bool top) {
        // Draws both edges of each strip dashed, 600 drawn and 300 skipped. The layer depends on
        // the strip's fate in FndRebar.Fate, which defaults to OffFooting when the name is absent.
        // Only the first segment (Segment ≤ 1) gets a label. The label is written at once, its box
        // is added to _boxes so later labels avoid it, and the name goes into StripsOnPlan.
        if (m.Safe == null || m.Safe.Strips.Count == 0) return;
        foreach (WStrip st in m.Safe.Strips) {
            double ux = st.X2 - st.X1, uy = st.Y2 - st.Y1, len = Math.Sqrt(ux * ux + uy * uy);
            if (len < 1) continue;
            ux /= len; uy /= len;
            double nx = -uy, ny = ux;                         // عمود بر امتداد نوار
            StripFate fate;
            if(!FndRebar.Fate.TryGetValue(st.Name,out fate))fate=StripFate.OffFooting;
            // Fates with numeric value up to 3 use the plain strip layer in colour 8; higher
            // values use the warning layer in colour 1.
            bool notOn=(int)fate<=3;
            Layer(cad, notOn?"FORG_STRIP":"FORG_STRIP_WARNING", notOn?8:1);
            foreach (double off in new[] { st.WidthLeft, -st.WidthRight })
                for (double u = 0; u < len; u += 900) {
                    double u2 = Math.Min(len, u + 600);
                    cad.Line(st.X1 + ux * u + nx * off + dx, st.Y1 + uy * u + ny * off + dy, st.X1 + ux * u2 + nx * off + dx, st.Y1 + uy * u2 + ny * off + dy);
                }
            // برچسب فقط روی قطعهٔ اول نوار
            if (st.Segment <= 1) {
                double rot = Math.Atan2(uy, ux) * 180 / Math.PI;
                if (rot > 90.01) rot -= 180; else if (rot <= -89.99) rot += 180;
                bool added = FndRebar.Bars.Any(b => !b.Cont && b.Top == top && string.Equals(b.Strip, st.Name, StringComparison.OrdinalIgnoreCase));
                // For the fate with value 0, the label notes a missing addition on this face when
                // the strip has no additional bars here. Other fates append their FateEn text.
                string lab = st.Name + ((int)fate == 0 ? (added ? "" : " - NO " + (top ? "TOP" : "BOTTOM") + " ADD")
                                       : " - " + FndRebar.FateEn(fate));
                double h = Fit(lab, Ts, Math.Max(TabGap, len * 0.45));
                double t = len * 0.12;
                // The label sits 1.2 label heights inside the left edge, or one height off the
                // axis when the strip has no left width.
                double aoff = st.WidthLeft > 0 ? st.WidthLeft - h * 1.2 : h;   // داخل لبهٔ چپ نوار
                Tx(cad, lab, st.X1 + ux * t + nx * aoff + dx, st.Y1 + uy * t + ny * aoff + dy, h, 0, rot, "FORG_TEXT");
                _boxes.Add(Box(lab, st.X1 + ux * (t + lab.Length * h / 2) + nx * aoff + dx, st.Y1 + uy * (t + lab.Length * h / 2) + ny * aoff + dy, h, 1, rot));
                StripsOnPlan.Add(st.Name);
            }
        }
    }

    // چاره‌های پانچ (SC کلاهک، PS خاموت) و برش یک‌طرفه (VS) روی پلان؛ AS فقط برچسب جدول می‌گیرد
    static int PunchRemedies(ICad cad, FoundationModel m, double dx,double dy, double minX,double maxX,double minY,double maxY) {
        // Caps ("Cap" with a Cap rectangle) and stirrup zones are handled in Y-then-X order and
        // numbered SC1.. and PS1... A stirrup zone is the column size plus StirZone on each side,
        // clipped to the footing extents. Each tag is stored on its punch result for the punching
        // table. One-way shear fixes get AS or VS tags, but only VS zones are drawn. Returns caps
        // + stirrup zones + VS zones; AS tags are not counted.
        if (m.Safe == null) return 0;
        int sc = 0, ps = 0;
        foreach (WPunch w in m.Safe.Punching.Where(q => q.Remedy == "Cap" || q.Remedy == "Stirrups").OrderBy(q => q.Y).ThenBy(q => q.X)) {
            double x0, y0, x1, y1; string tag;
            if (w.Remedy == "Cap" && w.Cap != null) { x0 = w.Cap[0]; y0 = w.Cap[1]; x1 = w.Cap[2]; y1 = w.Cap[3];
                tag = "SC" + (++sc); }
            else if (w.Remedy == "Stirrups" && w.Cx > 0 && w.Cy > 0) {
                x0 = Math.Max(minX, w.X - w.Cx / 2 - w.StirZone); x1 = Math.Min(maxX, w.X + w.Cx / 2 + w.StirZone);
                y0 = Math.Max(minY, w.Y - w.Cy / 2 - w.StirZone); y1 = Math.Min(maxY, w.Y + w.Cy / 2 + w.StirZone);
                tag = "PS" + (++ps);
            } else continue;
            w.Tag = tag;
            Layer(cad, "FORG_TIE", 6);
            Pl(cad, new[] { x0+dx, y0+dy, x1+dx, y0+dy, x1+dx, y1+dy, x0+dx, y1+dy }, true);
            for (double yy = y0 + 150; yy < y1; yy += 200) for (double xx = x0 + 150; xx < x1; xx += 200)
                if (Math.Abs(xx - w.X) > w.Cx / 2 || Math.Abs(yy - w.Y) > w.Cy / 2) cad.Circle(xx + dx, yy + dy, 20);
            // The tag goes at the zone corner that faces the footing centre, 150 beyond it,
            // aligned away from the zone.
            double ex = w.X < (minX + maxX)/2 ? x1 : x0, ey = w.Y < (minY + maxY)/2 ? y1 : y0;   // گوشهٔ رو به وسط فونداسیون
            Tx(cad, tag, ex + dx + (ex == x1 ? 150 : -150), ey + dy + (ey == y1 ? 150 : -150), 200, ex == x1 ? (ey == y1 ? 12 : 6) : (ey == y1 ? 14 : 8), 0);
        }
        int hp=0,vp=0;
        foreach (WShearFix s in m.Safe.ShearFix.OrderBy(q => q.Strip)) {
            if (s.Remedy=="As") s.Tag="AS"+(++hp);
            else if (s.Remedy=="Stirrups") { double a = Math.Min(s.A0,s.A1), b=Math.Max(s.A0,s.A1), lo=s.Coord-s.Width/2, hi=s.Coord+s.Width/2;
                // A zone shorter than 200 grows by 100 at each end, so 120..250 becomes 20..350.
                if (b - a < 200) { a -= 100; b += 100; }   // ناحیهٔ خیلی کوتاه: کمی بزرگ‌تر تا دیده شود
                double ax=s.AlongX?a:lo, ay=s.AlongX?lo:a, bx=s.AlongX?b:hi, by=s.AlongX?hi:b;
                ax=Math.Max(minX,ax); bx=Math.Min(maxX,bx); ay=Math.Max(minY,ay); by=Math.Min(maxY,by);
                s.Tag="VS"+(++vp); Layer(cad,"FORG_TIE",4);
                Pl(cad,new[]{ax+dx,ay+dy,bx+dx,ay+dy,bx+dx,by+dy,ax+dx,by+dy},true);cad.Line(ax+dx,ay+dy,bx+dx,by+dy);
              Tx(cad,s.Tag+" "+s.Text.Replace(";",","),(ax+bx)/2+dx,by+dy+150,175,13,0);}
        }
        return sc + ps + vp;
    }

    /// <summary>
    /// "%%c" is the CAD text code for the diameter sign; Len counts it as one character.
    /// </summary>
    static string Phi(double d) { return "%%c" + (int)d; }

    // ======================================================================
    // رسم یک میلگرد با قلاب، نشانهٔ محدودهٔ پخش، اندازه‌ها و برچسب با جای انتخابی
    // ======================================================================
    static void BarLine(ICad cad, FndBar b, double dx, double dy, List<GridLine> grid = null) {
        // Works in a local frame: along = A, across = At (the bar's row). P swaps the two for Y
        // bars and rotates by the bar angle. Hooks are legs of length Th at either end, pointing
        // toward the negative local side for top bars and the positive side for bottom bars. Every
        // bar segment and distribution mark goes into _lines so labels avoid crossing them.
        // Additional bars also get a distribution-width dimension and distances to the grid lines.
        bool top = b.Top;
        Layer(cad, top ? "FORG_BAR_TOP_LINE" : "FORG_BAR_BOT_LINE", top ? 4 : 3);
        double ca = Math.Cos(b.Angle), sa = Math.Sin(b.Angle);
        Func<double, double, double[]> P = (a, s) => { double al = b.AlongX ? a : s, as_ = b.AlongX ? s : a; return new[] { al * ca - as_ * sa + dx, al * sa + as_ * ca + dy }; };
        double[] a0 = P(b.A0, b.At), a1 = P(b.A1, b.At);
        var pts = new List<double>();
        double hk = Th;
        if (b.HookA) { var h = P(b.A0, b.At + (top ? -hk : hk)); pts.Add(h[0]); pts.Add(h[1]); }
        pts.Add(a0[0]); pts.Add(a0[1]); pts.Add(a1[0]); pts.Add(a1[1]);
        if (b.HookB) { var h = P(b.A1, b.At + (top ? -hk : hk)); pts.Add(h[0]); pts.Add(h[1]); }
        Pl(cad, pts.ToArray(), false, b.Cont ? 25 : 40);                      // میلگرد اضافی پهن‌تر
        _lines.Add(new[] { a0[0], a0[1], a1[0], a1[1] });
        // خط محدودهٔ پخش میلگرد با نشانه در دو سر
        double mi = b.A0 + (b.A1 - b.A0) * 0.5;
        var m0 = P(mi, b.D0); var m1 = P(mi, b.D1);
        Layer(cad, top ? "FORG_BAR_TOP_TEXT" : "FORG_BAR_BOT_TEXT", top ? 4 : 3);
        cad.Line(m0[0], m0[1], m1[0], m1[1]);
        // Short wide ticks mark both ends of the distribution line. Each adds a 90-long diagonal
        // segment to _lines, so the tick area counts as occupied.
        foreach (var mk in new[] { m0, m1 }) { Pl(cad, new[] { mk[0] - 35, mk[1], mk[0] + 35, mk[1] }, false, 70); _lines.Add(new[] { mk[0] - 90, mk[1] - 90, mk[0] + 90, mk[1] + 90 }); }
        _lines.Add(new[] { m0[0], m0[1], m1[0], m1[1] });
        if (!b.Cont) {
            Layer(cad, "FORG_DIM", 1);
            if (b.D1 - b.D0 >= 100) DimLine(cad, m0[0], m0[1], m1[0], m1[1], Cm(b.D1 - b.D0), Ts * 0.72);
            // فاصلهٔ سرهای میلگرد اضافی از محورها
            if (grid != null && Math.Abs(b.Angle) < 0.01) {
                // Only for unrotated bars. Grid lines of the other direction lying more than 80
                // inside both bar ends split the bar into a dimension chain. If there are none,
                // the start's distance to the nearest grid line is dimensioned when it is between
                // 50 and 6000.
                var spine = grid.Where(gd => gd.AlongX != b.AlongX).Select(gd => gd.Ordinate).OrderBy(v => v).ToList();
                if (spine.Count > 0) {
                    double at = b.At + (top ? -220 : 220);
                    var nearAll = spine.Where(v => v > b.A0 + 80 && v < b.A1 - 80).ToList();   // محورهای میان دو سر میلگرد
                    if (nearAll.Count > 0) { double p = b.A0; foreach (double s in nearAll) { double[] pa=P(p,at), pb=P(s,at); DimLine(cad,pa[0],pa[1],pb[0],pb[1],Cm(s-p),Ts*0.7); p = s; }
                                       double[] pr = P(p,at), pe = P(b.A1,at); DimLine(cad,pr[0],pr[1],pe[0],pe[1],Cm(b.A1-p),Ts*0.7); }
                    else { double near = spine.OrderBy(v => Math.Abs(v - b.A0)).First();
                        if (Math.Abs(b.A0-near)>=50 && Math.Abs(b.A0-near)<=6000){double[] pa = P(near,at), pb = P(b.A0,at);
                                       DimLine(cad, pa[0],pa[1],pb[0],pb[1], Cm(Math.Abs(b.A0-near)),Ts*0.68); } }
                }
            }
        }
        // گزینه‌های جای برچسب در دو طرف میلگرد و در فاصله‌های مختلف
        double rot = (b.AlongX ? 0.0 : 90.0) + b.Angle * 180 / Math.PI;
        var cands = new List<double[]>();
        // 54 candidates: offsets 80, 350 and 650 on both sides, at nine fractions along the bar
        // ordered from 0.3/0.7 outward.
        foreach (double off in new[] { 80.0, 350, 650 }) foreach (double f in new[] { 0.3, 0.7, 0.5, 0.4, 0.6, 0.2, 0.8, 0.1, 0.9 }) foreach (int sd in new[] { 1, -1 }) {
            double ai = b.A0 + (b.A1 - b.A0) * f, side = b.At + (b.AlongX ? off * sd : -off * sd);
            var w = P(ai, side); cands.Add(new[] { w[0], w[1], rot, sd });
        }
        // When the bar is shorter than 1.15 times the estimated label length, four more candidates
        // are added beyond the bar ends.
        double len = Math.Max((Main(b)).Length - 2, (Sub(b)).Length) * Ts;   // میلگرد کوتاه: گزینه‌های بیرون از دو سر
        if (b.A1 - b.A0 < len * 1.15) foreach (double side in new[] { b.A1 + len / 2 + 120, b.A0 - len / 2 - 120 })
            foreach (int ds in new[] { 1, -1 }) { var wp = P(side, b.At + (b.AlongX ? 80 * ds : -80 * ds)); cands.Add(new[] { wp[0], wp[1], rot, ds }); }
        var pan = b.Panel.Bounds;
        _jobs.Add(new Job { Text = Main(b), Sub = Sub(b), Cands = cands, Layer = top ? "FORG_BAR_TOP_TEXT" : "FORG_BAR_BOT_TEXT", Colour = top ? 4 : 3, SubLayer = "FORG_HATCH", SubColour = 8,
            Allowed = new[] { pan[0] + dx - 80, pan[1] + dy - 80, pan[2] + dx + 80, pan[3] + dy + 80 } });
    }

    /// <summary>
    /// 12 bars of 16 at 200 give "12%%c16@20"; a bar without spacing drops the "@" part.
    /// </summary>
    static string Main(FndBar b) { return b.Count + Phi(b.Dia) + (b.Spacing > 0 ? "@" + Math.Round(b.Spacing / 10.0) : ""); }
    static string Sub(FndBar b) { return "L=" + Math.Round(b.Length / 10.0) + "cm"; }
    static int Len(string s) { return s.Replace("%%c", "#").Length; }

    // ======================================================================
    // جاگذاری برچسب‌ها: کم‌هزینه‌ترین گزینه (هم‌پوشانی، بیرون‌زدگی، برخورد با خطوط)
    // ======================================================================
    static void Flush(ICad cad) {
        // Each queued label tries every candidate at heights Ts, 0.9·Ts and 0.8·Ts; the smaller
        // heights cost an extra 1.5e5 and 3e5. Cost adds overlap with occupied boxes and area
        // outside Allowed. Each line crossing the shrunken box adds 1.5e6 and each line crossing
        // the slightly enlarged box adds 5e5. A best cost under 1 ends the search. The chosen box
        // goes into _boxes so later labels avoid it, and the queue is emptied.
        foreach (Job j in _jobs) {
            double best = double.MaxValue; double[] pick = null; double ph = Ts;
            // The longer of main text and sub-text sets the box width, with the diameter code
            // counted as one character.
            string probe = Len(j.Text) >= Len(j.Sub) ? j.Text.Replace("%%c", "#") : j.Sub;
            foreach (double sc in new[] { 1.0, 0.9, 0.8 }) {
                double hh = Ts * sc;
                foreach (double[] c in j.Cands) {
                    double cost = Cost(Box2(probe, c[0], c[1], hh, (int)c[3], c[2]), j.Allowed) + (1 - sc) * 1.5e6
                        + LineHits(probe, c[0], c[1], hh, (int)c[3], c[2], 0.15, 2.5) * 1500000
                        + LineHits(probe, c[0], c[1], hh, (int)c[3], c[2], -0.1, 2.5) * 500000;
                    if (cost < best) { best = cost; pick = c; ph = hh; }
                }
                if (best < 1) break;
            }
            if (pick == null) continue;
            int side = (int)pick[3];
            double r = pick[2] * Math.PI / 180, nx = -Math.Sin(r), ny = Math.Cos(r);
            // On the upper side the main text sits 1.75h out and the sub-text 0.15h out. On the
            // lower side they sit at -0.95h and -2.55h, so both rows stay on the chosen side.
            double o1 = side > 0 ? 1.75 * ph : -0.95 * ph, o2 = side > 0 ? 0.15 * ph : -2.55 * ph;
            Layer(cad, j.Layer, j.Colour);
            Tx(cad, j.Text, pick[0] + nx * o1, pick[1] + ny * o1, ph, 1, pick[2], "FORG_TITEL");
            Layer(cad, j.SubLayer, j.SubColour);
            Tx(cad, j.Sub, pick[0] + nx * o2, pick[1] + ny * o2, ph, 1, pick[2], "FORG_TITEL");
            _boxes.Add(Box2(probe, pick[0], pick[1], ph, side, pick[2]));
        }
        _jobs.Clear();
    }

    // هزینه: هم‌پوشانی با کادرهای اشغال‌شده + بخشی که بیرون از محدودهٔ مجاز است
    static double Cost(double[] b, double[] allowed) {
        // Overlap counts only beyond 30 in both axes and is weighted 100 per unit area; area
        // outside the allowed box adds 1 per unit. Example: a 100 by 50 overlap costs 70·20·100 =
        // 140000.
        double c=0;
        foreach (double[] q in _boxes) { double w=Math.Min(b[2],q[2])-Math.Max(b[0],q[0])-30, h=Math.Min(b[3],q[3])-Math.Max(b[1],q[1])-30;
            if (w>0&&h>0) c+=w*h*100; }
        double area=(b[2]-b[0])*(b[3]-b[1]); double w2=Math.Min(b[2],allowed[2])-Math.Max(b[0],allowed[0]), h2=Math.Min(b[3],allowed[3])-Math.Max(b[1],allowed[1]);
        c+=(area-(w2>0&&h2>0?w2*h2:0))*1;
        return c;
    }
    // تعداد خطوط اشغال‌شده‌ای که از کادر چرخیدهٔ متن می‌گذرند
    static int LineHits(string s,double x,double y,double h,int side,double ang,double inset,double rows) {
        // Rotates each segment into the label frame and clips it against the box slab by slab. The
        // flag inside is set when the segment misses the box, and only segments without it are
        // counted. A positive inset shrinks the box by inset·h on each side and a negative one
        // enlarges it; rows sets the box height in text heights.
        double wd=s.Length*h*1;
        double y0=side>0?0:(side<0?-(h)*rows:-(h)*rows/2);
        double y1=y0+h*rows;
        double ct=Math.Cos(ang*Math.PI/180), st=Math.Sin(ang*Math.PI/180);
        double inX=Math.Max(0,inset*h),inY=inset*h;
        double[] bmin={-wd/2+inX,y0+inY}, bmax={wd/2-inX,y1-inY};
        int hits=0;
        foreach(double[] seg in _lines) {
            double p1x=(seg[0]-x)*ct+(seg[1]-y)*st, p1y=-(seg[0]-x)*st+(seg[1]-y)*ct;
            double p2x=(seg[2]-x)*ct+(seg[3]-y)*st, p2y=-(seg[2]-x)*st+(seg[3]-y)*ct;
            double[] d={p1x,p1y}, df={p2x-p1x,p2y-p1y};
            double u0=0, u1=1; bool inside=false;
            for(int axis=0;axis<2 && !inside;axis++) {
                if(Math.Abs(df[axis])<1e-9){if(d[axis]<bmin[axis]||d[axis]>bmax[axis])inside=true;continue;}
                double t1=(bmin[axis]-d[axis])/df[axis],t2=(bmax[axis]-d[axis])/df[axis];
                if(t1>t2){double tmp=t1;t1=t2;t2=tmp;}
                u0=Math.Max(u0,t1);u1=Math.Min(u1,t2);if(u0>u1)inside=true;
            }
            if(!inside)hits++;
        }
        return hits;
    }
    /// <summary>
    /// The box is 2.5h tall, from the baseline upward for side &gt; 0 and downward otherwise; its
    /// width is the character count times h.
    /// </summary>
    static double[] Box2(string s, double x, double y, double h, int side, double ang) {        // کادر دو سطری برچسب
        double w=s.Length*h*1, y0=side>0?0:-2.5*h, y1=y0+2.5*h;
        return RotBox(x,y,w,y0,y1,ang);
    }
    /// <summary>
    /// One row tall; side 0 centres it on the point.
    /// </summary>
    static double[] Box(string s, double x, double y, double h, int side, double ang) {
        double w = s.Length * h * 1;
        double y0 = side > 0 ? 0 : side < 0 ? -h : -h / 2, y1 = y0 + h;
        return RotBox(x, y, w, y0, y1, ang);
    }
    /// <summary>
    /// Axis-aligned bounds of the rectangle [-w/2, w/2] × [y0, y1] rotated by ang degrees about (x,
    /// y).
    /// </summary>
    static double[] RotBox(double x,double y,double w,double y0,double y1,double ang) {
        double c = Math.Cos(ang * Math.PI / 180), s = Math.Sin(ang * Math.PI / 180);
        double minx=double.MaxValue,miny=double.MaxValue,maxx=double.MinValue,maxy=double.MinValue;
        foreach (double cx in new[] { -w / 2, w / 2 }) foreach (double cy in new[] { y0, y1 }) {
            double qx = x + cx * c - cy * s, qy = y + cx * s + cy * c;
            minx = Math.Min(minx, qx); miny = Math.Min(miny, qy); maxx = Math.Max(maxx, qx); maxy = Math.Max(maxy, qy);
        }
        return new[] { minx, miny, maxx, maxy };
    }

    // مقاطع فونداسیون: همه در یک برگ با مقیاس یکسان، به‌همراه جدول طول وصله
    static void Sections(ICad cad, FoundationModel m, IList<FoundationType> types, FoundationOptions o, double x0, double w, double h) {
        // Draws the lap table first at the lower right, then lays out one section per letter in up
        // to three columns and as many rows as needed above the table reserve. One scale serves
        // all sections: the first of 1:20, 1:25 … 1:100 (k = 100/c) at which every section fits.
        // Fitting means within half a column width, and within 80% of a row height after adding
        // 4200 for labels and the column. If no scale fits, k stays at 1, the 1:100 entry. Shown
        // widths are capped at Gap for mats and 4000 for others.
        Frame(cad, x0, 0, w, h, "FOUNDATION SECTIONS DETAILS", "FOUNDATION SECTIONS DETAILS",
              "SECTION LETTERS AS MARKED ON SHEET " + TitleBlock.Code(Ctx, "F-", 1) + "; ALL DIMENSIONS IN cm" , 7);
        double left = x0 + Edge + TabGap, right = x0 + w - Edge - TabGap, hullB = h - HeadH - Edge - 800;
        double topReserve = 7600;                                     // فضای پایین برگ برای جدول وصله
        double listW = 15500; Overlap(cad, o, right - listW, 4700);
        var ts = _reps.ToList();      // یک مقطع برای هر حرف
        int ntp = ts.Count;
        if (ntp == 0) return;
        int cols = Math.Min(3, ntp), rows = (int)Math.Ceiling((double)ntp / cols);
        double colW = (right - left) / cols, rowH = (hullB - topReserve) / rows;
        Func<FoundationType, double> bOf = t => t.Kind == FoundationKind.Mat ? Math.Min(t.ShortSide, Gap) : Math.Min(t.ShortSide, 4000);     // عرض نمایش‌داده‌شده
        Func<FoundationType, double> hOf = t => t.Thickness > 0 ? t.Thickness : 600;     // ضخامت
        double k = 1; foreach (int c in new[] { 20, 25, 30, 40, 50, 75, 100 }) { k = 100.0 / c;
            if (ts.All(t => bOf(t) * k <= colW * 0.5 && hOf(t) * k + 4200 <= rowH * 0.8)) break; }   // بزرگ‌ترین مقیاسی که همه جا شوند
        for (int i = 0; i < ntp; i++) {
            FoundationType t = ts[i];
            int r = i / cols, c = i % cols;
            double cx = left + c * colW + colW * 0.35, y = hullB - r * rowH - rowH * 0.5;
            // Takes the first panel design whose panel maps to this very type object; it may be
            // null.
            FndPanelDesign pd = FndRebar.Panels.FirstOrDefault(q => (object)TypeOf(q.Panel, types) == (object)t);
            Section(cad, m, t, pd, o, cx, y, k, bOf(t), hOf(t));
        }
    }
    // یک مقطع: بتن، بتن مگر، شبکهٔ میلگرد، ستون و آرماتور انتظار، برچسب‌ها و اندازه‌ها
    static void Section(ICad cad, FoundationModel m, FoundationType t, FndPanelDesign pd, FoundationOptions o, double cx, double y, double k, double B, double Hfo) {
        // Widths, thickness and covers are multiplied by k. Mats are drawn as a part, with break
        // lines at both sides and no end hooks; other footings are closed rectangles with hooked
        // transverse bars. Strip footings pick longitudinal and transverse bars, others X and Y
        // bars. Labels are leaders to the right, and dimensions give width, thickness, covers and
        // lean concrete (default 100).
        double bw = B * k, h = Hfo * k, cov = o.CoverBottom * k, cvT = o.CoverTop * k, lc = (o.LeanConcrete > 0 ? o.LeanConcrete : 100) * k;
        double left = cx - bw / 2;bool mat=t.Kind==FoundationKind.Mat;bool strip=!mat&&!t.TwoWay && pd!=null && !pd.Panel.IsTwoWay;
        Layer(cad, "FORG_FOUNDATION", 5);
        if (mat) {                                                                // رادیه: بخشی از عرض با خط شکست در دو لبه
            Pl(cad, new[] { left, y, left + bw, y }, false);
            Pl(cad, new[] { left, y + h, left + bw, y + h }, false);
            foreach (double ex in new[] { left, left + bw })
                Pl(cad, new[] { ex, y, ex, y + h * 0.4, ex - 150, y + h * 0.45, ex + 150, y + h * 0.55, ex, y + h * 0.6, ex, y + h }, false);
        }
        else Pl(cad, new[] { left, y, left + bw, y, left + bw, y + h, left, y + h }, true);
        Layer(cad, "FORG_HATCH", 8);                                              // بتن مگر و زمین
        var earth = new List<double[]>{new[]{left-100*k,y-lc},new[]{left+bw+100*k,y-lc},new[]{left+bw+100*k,y},new[]{left-100*k,y}};
        Pl(cad, earth.SelectMany(q => q).ToArray(), true);
        Hatch(cad, earth, Math.Max(60, lc / 3));
        cad.Line(left - 300 * k, y - lc, left + bw + 300 * k, y - lc);
        for (double x = left - Th * k; x < left + bw + Th * k; x += 120 * k)
            cad.Line(x, y - lc, x - 80 * k, y - lc - 100 * k);                            // علامت خاک
        var reb = pd == null ? new List<FndBar>() : FndRebar.Bars.Where(q => q.Panel == pd.Panel && q.Cont).ToList();   // شبکهٔ حداقل همین پنل
        FndBar LB = null,UB=null,LT=null,UT=null; if(strip){LB=reb.FirstOrDefault(q=>q.Top&&!q.Transverse);UB=reb.FirstOrDefault(q=>!q.Top&&!q.Transverse);LT=reb.FirstOrDefault(q=>q.Top&&q.Transverse);UT=reb.FirstOrDefault(q=>!q.Top&&q.Transverse);}else{LB=reb.FirstOrDefault(q=>q.Top&&q.AlongX);UB=reb.FirstOrDefault(q=>!q.Top&&q.AlongX);LT=reb.FirstOrDefault(q=>q.Top&&!q.AlongX);UT=reb.FirstOrDefault(q=>!q.Top&&!q.AlongX);}   // LB/UB: طولی بالا/پایین، LT/UT: عرضی بالا/پایین
        double db1 = (UT != null ? UT.Dia : 16) * k, dv = (LT != null ? LT.Dia : 16) * k;
        // The hook length is capped by the clear height between the two covers.
        double ext = Math.Min(h - cov - cvT, 192 * k);                    // طول قلاب لبه‌ها
        // میلگرد عرضی پایین و بالا با قلاب (رادیه بدون قلاب)
        Layer(cad, "FORG_BAR_BOT_LINE", 3);
        Pl(cad, new[] { left + cov, y + cov + (mat ? 0 : ext), left + cov, y + cov, left + bw - cov, y + cov, left + bw - cov, y + cov + (mat ? 0 : ext) }, false, Math.Max(20, db1));
        Layer(cad, "FORG_BAR_TOP_LINE", 4);
        Pl(cad, new[] { left + cov, y + h - cvT - (mat ? 0 : ext), left + cov, y + h - cvT, left + bw - cov, y + h - cvT, left + bw - cov, y + h - cvT - (mat ? 0 : ext) }, false, Math.Max(20, dv));
        // مقطع میلگردهای طولی پایین و بالا
        foreach (var z in new[] { new { B = UB, Y = y + cov + db1 + 0.6*(UB==null?16:UB.Dia)*k, Lay = "FORG_BAR_BOT_LINE", C = 3 }, new { B = LB, Y = y + h - cvT - dv - 0.6*(LB==null?16:LB.Dia)*k, Lay = "FORG_BAR_TOP_LINE", C = 4 } }) {
            if (z.B == null) continue;
            Layer(cad, z.Lay, z.C);
            // Strips show their actual bar count; others derive a count from the spacing, clamped
            // to 2..60. Example: bw - 2·cov = 1800 at spacing 200 with k = 1 gives 10 bars.
            int n = strip?z.B.Count : (int)Math.Floor((bw - 2 * cov) / (z.B.Spacing * k)) + 1;
            n = Math.Max(2, Math.Min(n, 60));
            double dvd = Math.Max(15, z.B.Dia * k / 2);
            for (int i = 0; i < n; i++) { double xb = left + cov + db1 + (bw - 2 * cov - 2 * db1) * i / (n - 1); Pl(cad, new[] { xb - dvd / 2, z.Y, xb + dvd / 2, z.Y }, false, dvd); }
        }
        // ستون با آرماتور انتظار
        var above = m.Columns.FirstOrDefault(c => pd != null && SafeFoundation.InPoly(c.X, c.Y, pd.Panel.Corners));
        // Uses the first column inside the design's panel. Its smaller side sets the drawn width,
        // defaulting to 500 and capped at half the section width.
        double cw = Math.Min((above != null ? Math.Min(above.T2, above.T3) : 500) * k, bw * 0.5);
        Layer(cad, "FORG_COLUMN", 2);
        double ct = y + h + 1800;
        Pl(cad, new[] { cx - cw/2, y + h, cx - cw/2, ct }, false);
        Pl(cad, new[] { cx + cw/2, y + h, cx + cw/2, ct }, false);
        Pl(cad, new[] { cx - cw/2 - 150, ct, cx - cw/2 + 100, ct - 120, cx - cw/2 + 200, ct + 120, cx + cw/2 + 150, ct }, false);   // خط شکست بالای ستون
        Layer(cad, "FORG_BAR_VER", 4);
        foreach (int s in new[] { -1, 1 }) {                                      // آرماتور انتظار با قلاب روی شبکهٔ پایین
            double col=cx + s * (cw / 2 - 50 * k);
            Pl(cad, new[] { col, ct - 200, col, y + cov + db1 + 40 * k, col - s * 12 * 20 * k * 0.5, y + cov + db1 + 40 * k }, false, 20);
        }
        // برچسب‌های میلگرد
        Layer(cad, "FORG_TEXT", 7);
        double tx = left + bw + 700;
        // Strip labels show count and diameter. Other labels show diameter, spacing in cm and
        // face, with "BOTH WAYS" for mats.
        Func<FndBar, bool, string> f = (b, tp) => b!=null?(!strip?Phi(b.Dia)+"@"+Math.Round(b.Spacing/10.0)+"cm"+(tp?" TOP":" BOT")+(mat?" BOTH WAYS":" (X)"):b.Count+Phi(b.Dia)+(tp?" TOP":" BOT")):"-";
        Func<FndBar, string> fy = b => b!=null?Phi(b.Dia)+"@"+Math.Round(b.Spacing/10.0)+"cm"+(strip?" TRANSVERSE":" (Y)"):"-";
        Leader(cad, left + bw - cov, y + h - cvT, tx, y + h - cvT + Th, f(LB, true), "+ ADD, SHEET " + TitleBlock.Code(Ctx, "F-", 3));
        // The top transverse bar is added to the label only when it differs from the bottom one in
        // diameter or spacing.
        Leader(cad, left + bw - cov, y + h/2, tx, y + h/2, fy(UT) + ((LT!=null&&UT!=null && (LT.Dia!=UT.Dia||LT.Spacing!=UT.Spacing)) ? ", TOP " + fy(LT) : ""), null);
        Leader(cad, left + bw - cov, y + cov, tx, y + cov - Th, f(UB, false), "+ ADD, SHEET " + TitleBlock.Code(Ctx, "F-", 2));
        Leader(cad, cx + cw/2, ct - 600, tx, ct - 400, "COLUMN DOWELS = COLUMN BARS", "90 DEG HOOK ON BOTTOM MESH");
        // اندازه‌ها
        Layer(cad, "FORG_DIM", 1);
        DimLine(cad, left, y + h + 400, left + bw, y + h + 400, mat ? Cm(B) + " (PART)" : Cm(B), Ts);
        DimLine(cad, left - 500, y, left - 500, y + h, Cm(Hfo), Ts);
        DimLine(cad, left - Th, y, left - Th, y + cov, Cm(o.CoverBottom), Ts*0.6);
        DimLine(cad, left - Th, y + h - cvT, left - Th, y + h, Cm(o.CoverTop), Ts*0.6);
        DimLine(cad, left - 500, y - lc, left - 500, y, Cm(lc / k), Ts*0.6);
        // عنوان مقطع
        string L = _letter.ContainsKey(t) ? _letter[t] : t.Tag;
        double bx = y - lc - 1200, bx_x = left - 600;
        Layer(cad, "FORG_BEAM", 2);
        Pl(cad, new[] { bx_x, bx + 130, bx_x + 260, bx + 130 }, false, 260);
        string sub = "FOUNDATION SECTION " + L;
        Tx(cad, sub, bx_x + 400, bx, 300, 0, 0, "FORG_TITEL");
        double en = Math.Max(left + bw + 600, bx_x + 400 + sub.Length * 300 + 2500);
        Pl(cad, new[] { bx_x, bx - 140, en, bx - 140 }, false, 40);
        cad.Line(bx_x, bx - 230, en, bx - 230);
        for (int j = 0; j < 3; j++) cad.Line(bx_x + 400 + sub.Length * 300 + 300, bx + 60 + j * 100, en, bx + 60 + j * 100);
        Layer(cad, "FORG_TEXT", 7);
        var tips = _letter.Where(q => q.Value == L).Select(q => q.Key).ToList();   // تیپ‌های همین حرف
        // Lists every type sharing this letter, their total panel count and the scale; k = 2
        // prints "1:50".
        Tx(cad, string.Join(",", tips.Select(q => q.Tag)) + " - " + t.KindLabel
              + "  B=" + Cm(t.ShortSide) + (mat?" x " + Cm(t.LongSide):"") + "  h=" + Cm(Hfo)
              + "  (" + tips.Sum(q => q.PanelCount) + " No.)  1:" + Math.Round(100.0 / k), bx_x, bx - 550, Ts, 0, 0, "FORG_TEXT");
    }
    // خط راهنما با متن و زیرمتن
    static void Leader(ICad cad, double x0, double y0, double x1, double y1, string text, string sub) {
        Layer(cad, "FORG_TEXT", 7);
        cad.Line(x0, y0, x1 - 200, y1); cad.Line(x1 - 200, y1, x1, y1);
        Tx(cad, text, x1 + 100, y1, Ts*1.2, 9, 0, "FORG_TITEL");
        if (!string.IsNullOrEmpty(sub)) Tx(cad, sub, x1 + 100, y1 - Ts*1.6, Ts*0.8, 9, 0, "FORG_TEXT");
    }

    // ======================================================================
    // جدول طول وصلهٔ کششی ردهٔ B برای میلگردهای بالا و پایین فونداسیون (cm)
    // ======================================================================
    static void Overlap(ICad cad, FoundationOptions o, double x, double y) {
        // Tabulates class B tension lap lengths for ten diameters, one row for top bars and one
        // for bottom bars. fc defaults to 25 and fy to 400 when the options give none. Cover is
        // the face cover (default 50 top, 75 bottom) plus half a bar, capped at 75. The lap in mm
        // is shown in cm, rounded up to a multiple of 5: 812 becomes ceil(16.24)·5 = 85.
        int[] dia = { 10, 12, 14, 16, 18, 20, 22, 25, 28, 32 };
        double fc = o.Fc > 0 ? o.Fc : 25, fyv = o.Fy > 0 ? o.Fy : 400;
        double c1 = 3200, cw = 1230, rh = 520, w = c1 + cw * dia.Length;
        Layer(cad, "FORG_LISTOFER", 8);
        Pl(cad, new[] { x-60, y-60, x+w+60, y-60, x+w+60, y+5*rh+60, x-60, y+5*rh+60 }, true);   // خط بیرونی دوبل
        Pl(cad, new[] { x, y, x + w, y, x + w, y + 5 * rh, x, y + 5 * rh }, true);
        for (int i = 1; i <= 3; i++) cad.Line(x, y + i*rh, x + w, y + i*rh);
        for (int k = 0; k < dia.Length; k++) cad.Line(x + c1 + k*cw, y, x + c1 + k*cw, y + 3*rh);
        Layer(cad, "FORG_LISTOFER_TEXT", 7);
        Tx(cad, "OVERLAP LENGTH TABLE FOR FOUNDATION REBARS IN cm", x+200, y+4.45*rh, 280, 9, 0);
        Tx(cad, "CLASS B TENSION LAP 1.3 ld (9-21-4-2-1), ld PER 9-21-1, fc=" + (int)fc + " MPa, fy=" + (int)fyv + " MPa", x+200, y+3.5*rh, 160, 9, 0);
        string[] hdr = { "REBAR SIZE", "FOUNDATION TOP", "FOUNDATION BOT" };
        for (int r = 0; r < 3; r++) Tx(cad, hdr[r], x + 150, y + (2.5-r)*rh, 190, 9, 0);
        for (int k = 0; k < dia.Length; k++) {
            double d = dia[k], cxx = x + c1 + (k + 0.5)*cw;
            Tx(cad, Phi(d), cxx, y + 2.5*rh, 190, 10, 0, "FORG_TITEL");
            for (int row = 0; row < 2; row++) {     // ردیف ۱ = بالا، ردیف ۲ = پایین
                bool isTop = row == 0;
                double cover = Math.Min((isTop ? (o.CoverTop>0?o.CoverTop:50) : (o.CoverBottom>0?o.CoverBottom:75)) + d/2, 75);
                double ld = Mabhas9Splice.DevelopmentLength(d, fc, fyv, cover, 0, Mabhas9Splice.PsiT(isTop), Mabhas9Splice.PsiE(false,false), Mabhas9Splice.PsiS(d), Mabhas9Splice.PsiG(fyv), 1);
                double lap = Mabhas9Splice.TensionLapSplice(ld, Mabhas9Splice.LapClass.B);
                Tx(cad, (Math.Ceiling(lap/50)*5).ToString("0", System.Globalization.CultureInfo.InvariantCulture), cxx, y + (1.5-row)*rh, 190, 10, 0);
            }
        }
    }

    // ======================================================================
    // جدول‌ها در ستون‌های عمودی کنار برگ‌ها
    const double TabW = 16000, TabGap = 1500, Rh = 420;                 // عرض جدول، فاصله، ارتفاع ردیف
    static double _tx, _ty, _tTop, _tWidth;
    // جای جدول بعدی: زیر قبلی، و اگر جا نشد ستون بعدی
    static double[] Slot(double hgt) {
        // Tables stack downward from _tTop. When a table does not fit above y = 0 and the column
        // already holds a table, a new column starts TabW + TabGap to the right. A table taller
        // than an empty column stays there and runs below 0. Each slot leaves 1200 below its
        // table, and _tWidth tracks the right edge of the rightmost column.
        if (_ty - hgt < 0 && _ty < _tTop - 1) { _tx += TabW + TabGap; _ty = _tTop; }
        _tWidth = Math.Max(_tWidth, _tx + TabW);
        double[] r = { _tx, _ty };
        _ty -= hgt + 1200;
        return r;
    }
    // کادر دوبل جدول با نوار عنوان؛ بالای بدنه را برمی‌گرداند
    static double Boxed(ICad cad, double x, double y, double hgt, string title) {
        Layer(cad, "FORG_LISTOFER", 8);
        Pl(cad, new[] { x-150, y+150, x+TabW+150, y+150, x+TabW+150, y-hgt-150, x-150, y-hgt-150 }, true);
        Pl(cad, new[] { x, y, x + TabW, y, x + TabW, y - hgt, x, y - hgt }, true);
        cad.Line(x, y - 588, x + TabW, y - 588);
        Layer(cad, "FORG_LISTOFER_TEXT", 7);
        Tx(cad, title, x + 200, y - 294, Fit(title, 260, TabW-400), 9, 0, "FORG_TITEL");
        // The body starts 588 below the top of the box, under the title band.
        return y - 588;
    }

    // همهٔ جدول‌ها؛ پهنای کل ستون‌های جدول را برمی‌گرداند
    static double Tables(ICad cad, FoundationModel m, IList<FoundationType> types, FoundationOptions o, double H) {
        // Builds the tables in this order: bar list in packs, crosstie list, weight summary, pen
        // table, strip table (only when m.Safe exists), notes, code checks and punching table.
        // Positions and TiePositions are left as public results. Returns the width taken by the
        // table columns.
        Positions = BuildPositions();
        _tx = 0; _ty = H; _tTop = H; _tWidth = TabW;
        double[] cols = {0,TabGap,5900,7600,9500,11400,13500,TabW};
        string[] heads={"POSITION","REBAR SHAPE","DIA.(mm)","LENGTH(cm)","WEIGHT(kg)","NUMBER(pcs)","TOTAL(kg)"};
        // فهرست میلگرد در چند بسته، هر بسته به اندازهٔ ارتفاع ستون جدول‌ها
        int cap=Math.Max(5,(int)((H-1680)/Rh)-3);
        // The pass condition forces one pass even with no positions, producing a table with only a
        // SUM row; the break below ends that case.
        for (int si=0, pass=0; si < Positions.Count || pass==0 && Positions.Count==0; pass++) {
            var rows=new List<string[]>(); int startPos=si;
            for (int n=0;n<cap&&si<Positions.Count;n++,si++) { var p=Positions[si];
                rows.Add(new[]{p.Name,"",((int)p.Dia).ToString(),F(p.Length/10,"0"),F(p.Length/1000*BarSchedule.UnitWeight(p.Dia),"0.0"),p.Count.ToString(),F(p.Weight,"0.0")}); }
            // Only the last pack gets a SUM row. Titles are numbered (1), (2)… whenever there is
            // more than one pack.
            bool last=si>=Positions.Count; if (last) rows.Add(new[]{"SUM","","","","",Positions.Sum(q=>q.Count).ToString(),F(Positions.Sum(q=>q.Weight),"0")+" kg"});
            double hgt=588+(rows.Count+1)*Rh; var s=Slot(hgt);
            double y=Boxed(cad,s[0],s[1],hgt,TitleBlock.Brand.ToUpperInvariant()+" >> FOUNDATION REBARS LISTOFER"+(pass>0||!last?" ("+(pass+1)+")":""));
            Grid(cad,s[0],y,cols,heads,rows,Rh);
            Layer(cad,"FORG_LISTOFER",8);
            // Row r maps to Positions[startPos + r] because each pack lists positions in order;
            // the SUM row has no shape.
            for(int r=0;r<rows.Count;r++) if (rows[r][0]!="SUM") Shape(cad,Positions[startPos+r],s[0]+cols[1]+300,s[0]+cols[2]-300,y-(r+1.5)*Rh,false);
            if (Positions.Count==0) break;
        }
        // فهرست خاموت‌های متقاطع: هم‌قطر و هم‌طول یک ردیف
        var tpos = Ties.GroupBy(t => new { t.Dia, L = Math.Round(t.Length / 10) }).Select((g, i) => new FndPos {
            Name = "T" + (i + 1) + "f", Dia = g.Key.Dia, Length = g.Key.L * 10, HookA = true, HookB = true, Count = g.Sum(t => t.Count) }).ToList();
        // Ties of equal diameter and length rounded to cm share a row named T1f, T2f…, with the
        // summed tie count.
        var trows = tpos.Select(p => new[] { p.Name, "", ((int)p.Dia).ToString(), F(p.Length / 10, "0"), F(p.Length / 1000 * BarSchedule.UnitWeight(p.Dia), "0.00"), p.Count.ToString(), F(p.Weight, "0.0") }).ToList();
        trows.Add(new[] { "SUM", "", "", "", "", tpos.Sum(q => q.Count).ToString(), F(tpos.Sum(q => q.Weight), "0") + " kg" });
        if (tpos.Count == 0) trows.Insert(0, new[] { "-", "", "", "", "", "0", "NO CROSSTIES" });
        double thgt = 588 + (trows.Count + 1) * Rh; var sT = Slot(thgt);
        double yT = Boxed(cad, sT[0], sT[1], thgt, TitleBlock.Brand.ToUpperInvariant() + " >> HOOPS AND CROSSTIES LISTOFER");
        Grid(cad, sT[0], yT, cols, new[] { "POSITION", "TIE SHAPE", "DIA.(mm)", "LENGTH(cm)", "WEIGHT(kg)", "NUMBER(pcs)", "TOTAL(kg)" }, trows, Rh);
        Layer(cad, "FORG_LISTOFER", 8);
        for (int i = 0; i < tpos.Count; i++) Shape(cad, tpos[i], sT[0] + cols[1] + 300, sT[0] + cols[2] - 300, yT - (i + 1.5) * Rh, tie: true);
        TiePositions = tpos;
        // خلاصهٔ وزن هر قطر
        var all = Positions.Concat(TiePositions).ToList();
        var sumr = all.GroupBy(p => p.Dia).OrderBy(g => g.Key).Select(g => {
            // Length in m is count × length / 1000, and the number of 12 m bars is rounded up: 250
            // m gives 21.
            double ln = g.Sum(p => p.Count * p.Length) / 1000.0; return new[] { Phi(g.Key), ((int)g.Key).ToString(), F(ln, "0.0"), ((int)Math.Ceiling(ln / 12)).ToString(), F(g.Sum(p => p.Weight), "0") }; }).ToList();
        double tw = all.Sum(p => p.Weight);
        sumr.Add(new[] { "TOTAL", "", "", "", F(tw, "0") + " kg (" + F(tw / 1000, "0.00") + " t)" });
        double sgh = 588 + (sumr.Count + 1) * Rh; var ss = Slot(sgh);
        double ysq = Boxed(cad, ss[0], ss[1], sgh, TitleBlock.Brand.ToUpperInvariant()+" >> FOUNDATION REBARS SUMMARY REPORT");
        Grid(cad, ss[0], ysq, new double[] { 0, 2500, 5500, 9000, 12000, TabW }, new[] { "REBAR SIZE", "DIAMETER(mm)", "LENGTH(m)", "12m BAR NUMBER", "WEIGHT(kg)" }, sumr, Rh);
        // جدول قلم چاپ برای رنگ‌های به‌کاررفته
        var penr = new List<string[]> { new[] { "2", "YELLOW", "0.09" }, new[] { "7", "WHITE", "0.09" }, new[] { "255", "BLACK", "0.09" },
            new[] { "1", "RED", "0.05" }, new[] { "3", "GREEN", "0.05" }, new[] { "4", "CYAN", "0.05" }, new[] { "6", "MAGENTA", "0.05" }, new[] { "8", "8 (GRAY)", "0.05" }, new[] { "OTHER", "OTHER COLOR", "0.05" } };
        // The extra 840 leaves room for the note under the pen grid.
        double penh = 588 + (penr.Count + 1) * Rh + 840; var sp = Slot(penh);          // جای یادداشت زیر جدول
        double ypen = Boxed(cad, sp[0], sp[1], penh, "PLOT PEN ASSIGNMENT TABLE");
        Grid(cad, sp[0], ypen, new double[] { 0, Gap, 10000, TabW }, new[] { "INDEX", "COLOR NAME", "LINEWEIGHT" }, penr, Rh);
        Tx(cad, "NOTE: USE MONOCHROME PLOT STYLE WITH ABOVE SETTINGS FOR PRINTING TOTAL OF THE DRAWINGS.", sp[0] + 200, ypen-(penr.Count+1.8) * Rh, Fit("NOTE: USE MONOCHROME PLOT STYLE WITH ABOVE SETTINGS FOR PRINTING TOTAL OF THE DRAWINGS.", Ts, TabW-400), 0, 0, "FORG_TEXT");
        // نوارهای طراحی SAFE: لایه، روی پلان یا نه، تعداد میلگرد اضافی و خاموت، وضعیت
        if (m.Safe != null){int onPlan=m.Safe.StripNames.Count(n=>StripsOnPlan.Contains(n));int addN=m.Safe.StripNames.Count(n=>FateOf(n)==StripFate.Add);
            // Each row gives the strip name, layer, whether it was labelled on a plan sheet,
            // additional bottom/top bar counts with the tie count, and status. Names missing from
            // FndRebar.Fate count as NotRead here, whereas StripBands uses OffFooting for them.
            var sr = new List<string[]>();foreach(string n in m.Safe.StripNames){StripFate f2=FateOf(n);var st=m.Safe.Strips.FirstOrDefault(q=>string.Equals(q.Name,n,StringComparison.OrdinalIgnoreCase));
                string stat=FndRebar.FateEn(f2)+(FndRebar.Skewed.Contains(n)?" (SKEWED)":"")+(m.Safe.StripIssues.ContainsKey(n)&&f2!=StripFate.NotRead?" (PART NOT READ)":"");
                var mine=FndRebar.Bars.Where(b=>!b.Cont&&string.Equals(b.Strip,n,StringComparison.OrdinalIgnoreCase)).ToList();
                int nties=Ties.Count(t=>string.Equals(t.Strip,n,StringComparison.OrdinalIgnoreCase));
                sr.Add(new[]{n,st!=null?st.Layer:"-",StripsOnPlan.Contains(n)?"YES":"NO",mine.Count(b=>!b.Top)+" / "+mine.Count(b=>b.Top)+" / "+nties,stat});}
            double sgh2=588+(sr.Count+1)*Rh;var s2=Slot(sgh2);
            double y2 = Boxed(cad, s2[0], s2[1], sgh2, "SAFE DESIGN STRIPS: "+m.Safe.StripNames.Count+" IN MODEL, "+onPlan+" DRAWN ON SHEETS "+TitleBlock.Code(Ctx,"F-",2)+"/"+TitleBlock.Code(Ctx,"F-",3)+", "+addN+" WITH ADD BARS");
            Grid(cad,s2[0],y2,new double[]{0,2000,3600,5300,8300,TabW},new[]{"STRIP","LAYER","ON PLAN","ADD B/T / TIES","STATUS"},sr,Rh);}
        // یادداشت‌های عمومی
        bool mat = m.Panels.Any(p => p.Kind != FoundationKind.Mat && p.IsTwoWay);
        var notes = new List<string> {
            "ALL DIMENSIONS IN cm, BAR DIAMETERS IN mm. FOUNDATION FROM THE SAFE MODEL.",
            "TYPICAL MESH = CODE MINIMUM 0.0018bh EACH FACE; ADDITIONAL = SAFE STRIP DESIGN MINUS TYPICAL MESH." + (mat ? " ISOLATED: FULL-WIDTH BARS FROM MAX(0.0018bh, SAFE DESIGN)." : ""),
            "CONCRETE fc = " + (int)Math.Round(o.Fc) + " MPa, REINFORCEMENT fy = " + (int)Math.Round(o.Fy) + " MPa (FROM THE SAFE MODEL MATERIALS).",
            "CONCRETE COVER " + Cm(o.CoverBottom) + " cm AGAINST EARTH (TABLE 9-4-6), " + Cm(o.CoverTop) + " cm TOP.",
            "LEAN CONCRETE " + Cm(o.LeanConcrete) + " cm UNDER ALL FOOTINGS.",
            "MIN FOOTING THICKNESS 30 cm (9-15-3-1-2); DEVELOPMENT PER 9-21-3 (9-15-2-7-1); LAPS PER OVERLAP TABLE, SHEET " + TitleBlock.Code(Ctx, "F-", 7) + ".",
            "BARS END WITH 90 DEG HOOKS AT FREE EDGES; ADD BARS ANCHORED BEYOND ZONE END BY DEVELOPMENT LENGTH.",
            "CROSSTIES FROM SAFE SHEAR DESIGN (VArea), 135 DEG HOOKS 6d >= 7.5 cm (9-21-7), ENGAGING TOP AND BOTTOM BARS.",
            "COLUMN DOWELS: SAME SIZE AND NUMBER AS COLUMN BARS, HOOKED ON BOTTOM MESH."
        };
        if (mat) notes.Add("RECTANGULAR ISOLATED FOOTINGS: SHORT DIRECTION BARS IN CENTRAL BAND PER 9-15-3-3-3 (gamma_s).");
        notes.AddRange(FoundationSeismic.Notes(mat,false));
        var notes2 = new List<string>(); int nn = 1;
        // Notes are numbered and wrapped to TabW - 400; continuation lines are indented.
        foreach (string nt in notes) notes2.AddRange(Wrap(nn++ + ". " + nt, Ts, TabW-400));
        double nh = 588 + notes2.Count * Ts * 1.8 + Rh; var sn = Slot(nh);
        double yn = Boxed(cad, sn[0], sn[1], nh, "GENERAL NOTES")-Rh;
        foreach (string tx2 in notes2) { Tx(cad, tx2, sn[0] + 200, yn, Ts, 0, 0); yn -= Ts * 1.8; }
        // ==================================================================
        // کنترل ضوابط: حداقل ضخامت هر تیپ
        var seis = new List<string[]>();
        // Passes when the thickness is at least 300 mm; the value is printed in cm.
        foreach (FoundationType t in types) seis.Add(new[] { t.Tag + " THICKNESS", "9-15-3-1-2", ">= 30 cm: h = " + Cm(t.Thickness), t.Thickness >= 300 ? "OK" : "NOT OK" });
        double seh = 588 + (seis.Count + 1) * Rh; var ssh = Slot(seh);
        double yse = Boxed(cad, ssh[0], ssh[1], seh, "CODE CHECKS");
        Grid(cad, ssh[0], yse, new double[] { 0, 4000, 7500, 13000, TabW },
             new[] { "ITEM", "CLAUSE", "LIMIT / VALUE", "STATUS" }, seis, Rh);
        // نتایج پانچ به ترتیب نسبت
        if (m.Safe != null) {
            var pr = new List<string[]>();
            // Sorted by ratio, highest first. The remedy column prints the tag stored by
            // PunchRemedies, so it depends on sheet 8 being drawn before this table.
            foreach (WPunch w in m.Safe.Punching.OrderByDescending(q => q.Ratio))
                pr.Add(new[] { w.Point, F(w.X / 1000, "0.00") + " , " + F(w.Y / 1000, "0.00"), w.Location, F(w.Ratio, "0.00"), w.Status,
                    string.IsNullOrEmpty(w.RemedyText) || w.Remedy == "None" ? "-" : w.Tag + " " + w.RemedyText.Replace(";", ",") + (w.Remedy == "Cap" ? " (9-10-6-6-5)" : w.Remedy == "Stirrups" ? " (9-8-5-4-1)" : "") });
            // An empty punching list still yields one explanatory row.
            if (m.Safe.Punching.Count == 0) pr.Add(new[] { "-", "NO PUNCHING RESULTS IN THE SAFE MODEL - NOT CHECKED (9-15-2-6-2)", "", "", "", "" });
            int notCalc = m.Safe.Punching.Count(q => !WaffleData.IsCalculated(q));
            if (notCalc > 0) pr.Add(new[] { "!", "NOT CALCULATED BY SAFE: " + notCalc + " POINTS - CHECK 9-15-2-6-2", "", "", "", "" });
            double phh = 588 + (pr.Count + 1) * Rh; var sq = Slot(phh);
            double yp = Boxed(cad, sq[0], sq[1], phh, "PUNCHING SHEAR (" + PunchSource + ")");
            Grid(cad, sq[0], yp, new double[] { 0, 1600, 4600, 6600, 8100, 9600, TabW },
                 new[] { "POINT", "X , Y (m)", "LOCATION", "RATIO", "STATUS", "REMEDY" }, pr, Rh);
        }
        return _tWidth;
    }
    // شکل میلگرد یا خاموت در خانهٔ جدول با طول مستقیم
    static void Shape(ICad cad, FndPos p, double xa, double xb, double yy, bool tie) {
        // Ties get angled ends of length Th; bars get 220-high hook legs only at hooked ends. The
        // printed number is the straight length in cm. Bars subtract 1.2·dia per hook, which is 12
        // diameters expressed in cm; ties subtract max(0.6·dia, 7.5) per end. Example: a 3000 bar
        // of 16 hooked at both ends prints 300 - 38.4, shown as "262".
        Layer(cad, "FORG_LISTOFER", 8);
        var pts=new List<double>();
        if(tie){pts.AddRange(new[]{xa + Th, yy+60, xa, yy-80});}
        else if(p.HookA){pts.Add(xa);pts.Add(yy+140);}
        pts.Add(xa);pts.Add(yy-80);pts.Add(xb);pts.Add(yy-80);
        if(tie){pts.AddRange(new[]{xb - Th, yy+60});}
        else if(p.HookB){pts.Add(xb);pts.Add(yy+140);}
        Pl(cad,pts.ToArray(),false,25);
        Layer(cad,"FORG_LISTOFER_TEXT",7);
        double len = tie ? p.Length / 10.0 - 2 * Math.Max(0.6 * p.Dia, 7.5) : p.Length / 10.0 - (p.HookA ? 1.2 * p.Dia : 0) - (p.HookB ? 1.2 * p.Dia : 0);
        Tx(cad, F(len, "0"), (xa + xb) / 2, yy, 120, 13, 0);
    }
    // فهرست میلگردها: هم‌قطر، هم‌طول و با قلاب یکسان یک ردیف
    public static List<FndPos> Positions = new List<FndPos>();
    public static List<FndPos> TiePositions = new List<FndPos>();
    /// <summary>
    /// Weight is count × length in m × unit weight for the diameter.
    /// </summary>
    public class FndPos { public string Name; public double Dia, Length; public bool HookA, HookB; public int Count; public double Weight { get { return Count * Length / 1000.0 * BarSchedule.UnitWeight(Dia); } } }
    /// <summary>
    /// Groups bars by diameter, length rounded to 10, and hook count. Rows are named 1f, 2f… in
    /// order of first appearance. The sort puts additional before continuous, bottom before top,
    /// and longitudinal before transverse. Bars with zero or negative count are skipped, and a
    /// one-hook row sets only HookA.
    /// </summary>
    static List<FndPos> BuildPositions() {
        var list = new List<FndPos>();
        foreach (FndBar b in FndRebar.Bars.OrderBy(q => q.Cont ? 1 : 0).ThenBy(q => q.Top ? 1 : 0).ThenBy(q => q.Transverse ? 1 : 0)) {
            if (b.Count <= 0) continue;
            double len = Math.Round(b.Length / 10.0) * 10, hooks = (b.HookA ? 1 : 0) + (b.HookB ? 1 : 0);
            var p = list.FirstOrDefault(q => q.Dia == b.Dia && Math.Abs(q.Length - len) < 1 && ((q.HookA?1:0) + (q.HookB?1:0)) == hooks);
            if (p == null) { p = new FndPos { Name = (list.Count + 1) + "f", Dia = b.Dia, Length = len, HookA = hooks >= 1, HookB = hooks >= 2 }; list.Add(p); }
            p.Count += b.Count;
        }
        return list;
    }
    // ======================================================================
    // Plot pen assignment table
    // ======================================================================
    static void PenTable(ICad cad, double x, double y, double rh) {
        // Writes the same pen rows as Tables at a given point, with its own column widths.
        Layer(cad, "FORG_LISTOFER_TEXT", 7);
        Tx(cad, "PLOT PEN ASSIGNMENT TABLE", x, y, 260, 0, 0);
        y -= rh * 1.3;
        var rows = new List<string[]> { new[] { "2", "YELLOW", "0.09" }, new[] { "7", "WHITE", "0.09" }, new[] { "255", "BLACK", "0.09" },
            new[] { "1", "RED", "0.05" }, new[] { "3", "GREEN", "0.05" }, new[] { "4", "CYAN", "0.05" }, new[] { "6", "MAGENTA", "0.05" }, new[] { "8", "8 (GRAY)", "0.05" }, new[] { "OTHER", "OTHER COLOR", "0.05" } };
        Grid(cad, x, y, new double[] { 0, 2500, 7500, 11000 }, new[] { "INDEX", "COLOR NAME", "LINEWEIGHT" }, rows, rh);
    }

    /// <summary>
    /// Height at which the string fits maxW, never above h or below h/2. Example: 10 characters, h
    /// = 250 and maxW = 2000 give 200.
    /// </summary>
    static double Fit(string s, double h, double maxW) { return Math.Max(h * 0.5, Math.Min(h, maxW / Math.Max(1, Len(s) * CharW))); }

    // جدول با خط‌کشی؛ متن هر خانه به عرض خانه کوچک یا کوتاه می‌شود
    static void Grid(ICad cad, double x, double y, double[] cols, string[] heads, List<string[]> rows, double rh) {
        // Column edges are offsets from x, and cells past the last column are ignored. Text height
        // is fitted to the cell (0.9·Ts for the header, Ts for rows, at least 0.55·Ts). Text that
        // is still too long is cut and ends with "..".
        double W = cols[cols.Length - 1];
        int rowsN = rows.Count + 1;
        Layer(cad, "FORG_LISTOFER", 8);
        Pl(cad, new[] { x, y, x + W, y, x + W, y - rowsN * rh, x, y - rowsN * rh }, true);
        for (int r = 1; r < rowsN; r++) cad.Line(x, y - r * rh, x + W, y - r * rh);
        for (int c = 1; c + 1 < cols.Length; c++) cad.Line(x + cols[c], y, x + cols[c], y - rowsN * rh);
        Layer(cad, "FORG_LISTOFER_TEXT", 7);
        for (int r = 0; r < rowsN; r++) {
            string[] cells = r == 0 ? heads : rows[r - 1];
            for (int c = 0; c < cells.Length && c + 1 < cols.Length; c++) {
                string tx2 = cells[c] ?? "";
                if (tx2.Length == 0) continue;
                double wColW = cols[c + 1] - cols[c] - 120, h = Math.Max(Ts * 0.55, Math.Min(Ts*(r == 0 ? 0.9 : 1.0), wColW / (Len(tx2) * CharW)));
                int fit = (int)Math.Floor(wColW / (h * CharW));
                // Texts containing a "%%" code are never cut, and neither is text when 3 or fewer
                // characters would fit.
                if (Len(tx2) > fit && fit > 3 && !tx2.Contains("%%")) tx2 = tx2.Substring(0, fit - 2) + "..";
                Tx(cad, tx2, x + (cols[c] + cols[c + 1]) / 2.0, y - (r + 0.5) * rh, h, 10, 0, r == 0 ? "FORG_TITEL" : "FORG_TEXT");
            }
        }
    }

    // ======================================================================
    // Utility
    // ======================================================================
    // هاشور مورب (y = x + b) داخل چندضلعی
    static void Hatch(ICad cad,List<double[]> poly,double step){
        // Draws hatch lines y = x + a at the given step. Crossings of each line with the polygon
        // edges are sorted and paired inside to outside, and pieces of 1 or less are skipped.
        if(poly.Count<3||step<=0)return;
        double[] ys=poly.Select(q=>q[1]-q[0]).ToArray();
        for(double a=Math.Ceiling(ys.Min()/step+1e-9)*step;a<ys.Max();a+=step){var hits=new List<double>();
          for(int i=0;i<poly.Count;i++){double y0=ys[i],y1=ys[(i+1)%poly.Count];double d0=y0-a,d1=y1-a;
            if(d0*d1>0||Math.Abs(y1-y0)<1e-9)continue;hits.Add(poly[i][0]+(poly[(i+1)%poly.Count][0]-poly[i][0])*(-d0/(y1-y0)));}
          hits.Sort();
          for(int i=0;i+1<hits.Count;i+=2)if(hits[i+1]-hits[i]>1)cad.Line(hits[i],a+hits[i],hits[i+1],a+hits[i+1]);}
    }
    /// <summary>
    /// Signed area by the shoelace sum: positive for counter-clockwise order.
    /// </summary>
    static double Area(List<double[]> poly){double a=0;for(int i=0;i<poly.Count;i++){double[] p=poly[i],q=poly[(i+1)%poly.Count];a+=p[0]*q[1]-q[0]*p[1];}return a/2;}
    /// <summary>
    /// Lines hold at least 20 characters, and a word longer than a line is kept whole. Continuation
    /// lines start with three spaces.
    /// </summary>
    static List<string> Wrap(string s, double h, double maxW) {     // شکستن متن به سطرها
        int cells = Math.Max(20, (int)(maxW / (h * CharW)));
        var lines = new List<string>(); string cur = "";
        foreach (string w in s.Split(' ')) {
            if (cur.Length > 0 && cur.Length + 1 + w.Length > cells) { lines.Add(cur); cur = "   " + w; }
            else cur = cur.Length == 0 ? w : cur + " " + w;
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }
    static void Layer(ICad cad, string name, int colour) { cad.Layer(name, colour); }
    public static HashSet<string> StripsOnPlan=new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // نوارهایی که روی پلان برچسب خورده‌اند
    static StripFate FateOf(string strip) { StripFate f; return FndRebar.Fate.TryGetValue(strip, out f) ? f : StripFate.NotRead; }
    /// <summary>
    /// Creates the text, then sets its style, the alignment with its alignment point (only for
    /// non-zero align) and the rotation in radians. Any property failure is ignored, and null is
    /// returned when the wrapper makes no text.
    /// </summary>
    static object Tx(ICad cad, string text, double x, double y, double h, int align, double rotation, string style = "FORG_TEXT") {
        object t = cad.Text(text, x, y, h);
        if (t == null) return null;
        try { cad.Set(t, "StyleName", style); } catch {}
        if (align != 0) { try { cad.Set(t, "Alignment", align); cad.Set(t, "TextAlignmentPoint", new[] { x, y, 0.0 }); } catch {} }
        if (Math.Abs(rotation) > 1e-9) { try { cad.Set(t, "Rotation", rotation * Math.PI / 180.0); } catch {} }
        return t;
    }
    /// <summary>
    /// The width is applied only when positive and the polyline exists.
    /// </summary>
    static object Pl(ICad cad, double[] xy, bool closed, double width = 0) {
        object p = cad.Polyline(xy, closed);
        if (p != null && width > 0) { try { cad.Set(p, "ConstantWidth", width); } catch {} }
        return p;
    }
    /// <summary>
    /// Invariant culture, so the decimal point is "." under any locale.
    /// </summary>
    static string F(double v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }
}
