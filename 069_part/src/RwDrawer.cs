/*
 * Builds a retaining-wall drawing set through the ICad wrapper: one key plan, one section sheet
 * per wall type and one notes sheet. Draw sets text styles and millimetre drawing variables, then
 * places the sheets left to right, with each sheet method returning its width so the next sheet
 * starts after it plus Gap. Plan and section geometry comes from RwStack and RwResult values,
 * taken in metres on the plan and in millimetres on the section, where it is multiplied by K.
 * Small shared helpers draw polylines, text, tables, dimensions and bars. ToCm must run last,
 * because it rescales everything already in model space by 0.1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// ترسیم دیوارهای حائل در AutoCAD: صفحهٔ پلان (محل دیوارها روی محورها) +
/// صفحهٔ مقطع هر تیپ (مقطع، آرماتورها، فشار خاک، پوش لنگر، جدول مشخصات) +
/// صفحهٔ یادداشت‌ها، جدول آرماتور و کنترل‌های آیین‌نامه.
/// </summary>
public static class RwDrawer {
    /// <summary>
    /// Text heights in drawing units: T is the body text height used almost everywhere, and Tsec
    /// and Twall are the title heights passed to TitleBlock for the section and plan sheets.
    /// </summary>
    private const double T = 280, Tsec = 660, Twall = 860;
    /// <summary>
    /// Assumed width of one character relative to text height, used by Row and Wrap to estimate how
    /// many characters fit in a width.
    /// </summary>
    private const double CharW = 1.0; // نسبت عرض نویسه به ارتفاع متن
    /// <summary>
    /// Horizontal space left between consecutive sheets; NotesSheet also uses the same value as the
    /// start of the WALLS column.
    /// </summary>
    private const double Gap = 4000;
    /// <summary>
    /// Section scale: the section is drawn at K drawing units per millimetre of wall, so a 300 mm
    /// wall is 1500 units wide while the plan stays at one unit per millimetre.
    /// </summary>
    private const double K = 5; // میلی‌متر → واحد نقشه

    // اگر نام/برند دیگری با متغیر محیطی تنظیم شده باشد، برچسب‌ها از آن استفاده
    // می‌کنند؛ وگرنه نام اصلی Eldafen می‌ماند.
    private static string AppName { get {
        // Label text printed in the footer; an environment variable can replace it.
        return BrandEnv("APP_BRAND_NAME", "Eldafen"); } }
    private static string AppLogo { get {
        // Text printed at the top left of every sheet frame.
        return BrandEnv("APP_BRAND_LOGO", "ELDAFEN"); } }
    private static bool Standalone { get { return AppName != "Eldafen"; } }
    /// <summary>
    /// Returns the trimmed variable, or the fallback when the variable is unset, blank or cannot be
    /// read.
    /// </summary>
    private static string BrandEnv(string name, string fallback) {
        try {
            string v = System.Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        } catch { return fallback; }
    }

    /// <summary>
    /// Returns the number of sheets drawn, which is types.Count + 2; for example, two wall types
    /// give plan, two sections and notes, so 4.
    /// </summary>
    public static int Draw(ControlContext ctx, List<RwType> types, List<GridLine> grid,
        RwSheetOptions o, List<RwResult> all) {
        // The style setup and every variable setting are wrapped separately, so one refused
        // setting does not stop the drawing.
        ICad cad = ctx.Cad;
        // سبک‌های متن: عنوان و متن عمومی
        try { cad.TextStyle("FORG_TITLE", "romanc.shx"); } catch { }
        try { cad.TextStyle("FORG_FONT", "romans.shx"); } catch { }
        // واحد = میلی‌متر
        foreach (object[] v in new object[][]{
            new object[]{"INSUNITS", (short)4}, new object[]{"LUNITS", (short)2},
            new object[]{"LUPREC", (short)0}, new object[]{"MEASUREMENT", (short)1},
            new object[]{"MSLTSCALE", (short)0}, new object[]{"INSUNITSDEFSOURCE", (short)4},
            new object[]{"INSUNITSDEFTARGET", (short)4}}) {
            // Each pair is a drawing variable name and a short value, matching the millimetre
            // setup stated above.
            try { cad.Call(cad.Document, "SetVariable", v[0], v[1]); } catch { }
        }
        // sx is the left edge of the next sheet and grows by each sheet's returned width plus Gap.
        double sx = 0;
        int sheets = 0;
        // The sheet counter is pre-incremented, so the plan is sheet 1, types take 2..n+1, and
        // notes come last.
        sx += PlanSheet(cad, types, grid, sx, ++sheets, o) + Gap;
        foreach (RwType ty in types) sx += TypeSheet(cad, ty, sx, ++sheets, o) + Gap;
        NotesSheet(cad, types, sx, ++sheets, o);
        // Scaling happens after every sheet exists, because the 0.1 scale applies to all of model
        // space at once.
        ToCm(ctx);
        return sheets;
    }

    /// <summary>
    /// تحویل به سانتی‌متر: کل نقشه که در میلی‌متر ساخته شده، یک‌جا و به نسبت ۰٫۱
    /// حول مبدأ تغییر مقیاس داده می‌شود؛ جدول‌ها و متن‌ها همراه هندسه مقیاس می‌گیرند.
    /// </summary>
    private static void ToCm(ControlContext ctx) {
        // اختیاری: اگر گزینهٔ DrawingInCm خاموش باشد، نقشه به میلی‌متر می‌ماند.
        if (!ctx.GetBool("DrawingInCm", true)) return;
        // A guard point at 10000,10000 on DEFPOINTS shows whether the asynchronous SCALE command
        // has finished: a 0.1 scale about the origin moves its X to 1000.
        ICad cad = ctx.Cad;
        // نقطهٔ نگهبان: وقتی مختصاتش به ۱۰۰۰ رسید، SCALE اجرا شده است.
        object guard = null;
        try {
            cad.Layer("DEFPOINTS", 7);
            guard = cad.Point(10000, 10000);
        } catch { }
        // Any failure reading the guard's coordinates counts as not yet scaled.
        Func<bool> scaled = () => { try { return Math.Abs(((double[])cad.Get(guard, "Coordinates"))[0] - 1000) < 1e-3; } catch { return false; } };
        bool done = false;
        // انتظار تا اجرای دستور (حداکثر ۳۰۰ ثانیه)
        try {
            // Selects everything, ends the selection with the empty entry, uses base point 0,0 and
            // factor 0.1.
            cad.Command("_.SCALE _ALL  0,0 0.1");
            // Polls every 100 ms up to 3000 times, about 300 s; if the guard point was not
            // created, done stays false, so the loop runs to its limit.
            for (int i = 0; i < 3000 && !done; i++) {
                System.Threading.Thread.Sleep(100);
                done = guard != null && scaled();
            }
        }
        catch (Exception ex) { ctx.Log("SCALE ِ دستوری نشد: " + ex.Message); }
        // If the command could not be confirmed, each model-space item is scaled on its own about
        // the origin with the same factor.
        if (!done) {
            // مسیر جایگزین: تغییر مقیاس تک‌تک اشیای فضای مدل حول مبدأ
        try {
            object ms = cad.ModelSpace;
            int count = Convert.ToInt32(cad.Get(ms, "Count"));
            for (int i = 0; i < count; i++) {
                // A failure on one entity is skipped so the rest are still scaled.
                try { cad.Call(cad.Call(ms, "Item", i), "ScaleEntity",
                    new double[]{0, 0, 0}, 0.1); } catch { }
            }
        }
        catch (Exception ex) { ctx.Log("⚠ تبدیل به سانتی‌متر نشد: " + ex.Message); }
        }
        // The guard point has been scaled along with everything else and is removed here.
        if (guard != null) { try { cad.Call(guard, "Delete"); } catch { } }
        // بعد از تغییر مقیاس، واحد نقشه سانتی‌متر می‌شود
        foreach (object[] v in new object[][]{
            new object[]{"INSUNITS", (short)5}, new object[]{"INSUNITSDEFSOURCE", (short)5},
            new object[]{"INSUNITSDEFTARGET", (short)5}})
            try { cad.Call(cad.Document, "SetVariable", v[0], v[1]); } catch { }
        // After scaling, the drawing variables switch the insert units to centimetres.
        try { cad.ZoomExtents(); } catch { }
        ctx.Log("نقشهٔ دیوارِ حائل به سانتی‌متر برده شد (×۰٫۱).");
    }

    // ---------------- صفحهٔ پلان ---------------------------------- //

    private static double PlanSheet(ICad cad, List<RwType> types, List<GridLine> grid,
        double sx, int no, RwSheetOptions o) {
        // Flattens every type's walls into (type, wall) pairs, so a wall appears once for each
        // type that lists it.
        var items = types.SelectMany(t => t.Walls.Select(w => new { t, w })).ToList();
        // Wall end points in millimetres; the Min and Max calls below need at least one wall,
        // because they throw on an empty sequence.
        var segs = items.SelectMany(q => Ends(q.w.Stack)).ToList();
        // AlongX grid lines carry an X ordinate and are drawn vertical. With no lines in one
        // direction, DefaultIfEmpty gives 0, so that extent still takes in the origin.
        double gx0 = grid.Where(g => g.AlongX).Select(g => g.Ordinate).DefaultIfEmpty(0).Min();
        double gx1 = grid.Where(g => g.AlongX).Select(g => g.Ordinate).DefaultIfEmpty(0).Max();
        double gy0 = grid.Where(g => !g.AlongX).Select(g => g.Ordinate).DefaultIfEmpty(0).Min();
        double gy1 = grid.Where(g => !g.AlongX).Select(g => g.Ordinate).DefaultIfEmpty(0).Max();
        double wx = Math.Min(segs.Min(e => e[0]), gx0), wx1 = Math.Max(segs.Max(e => e[0]), gx1);
        double wy = Math.Min(segs.Min(e => e[1]), gy0), wy1 = Math.Max(segs.Max(e => e[1]), gy1);
        // The sheet is at least 42000 by 29700 and otherwise fits the walls and grid with margins
        // of 16000 across and 19000 up.
        double W = Math.Max(42000, (wx1 - wx) + 16000);
        double H = Math.Max(29700, (wy1 - wy) + 19000);
        Frame(cad, sx, 0, W, H, "RETAINING WALLS - KEY PLAN", no, o);
        // Offsets that put the lowest X extent 6000 inside the sheet's left edge and the lowest Y
        // extent at 7000.
        double ax = sx + 6000 - wx, ay = 7000 - wy;
        L(cad, "FORG_GRID", 8);
        foreach (GridLine g in grid) {
            if (g.AlongX) {
                // Grid lines run 1500 past the wall and grid extent, and the bubble of radius 600
                // sits 2100 beyond the end, with its Id centred in it.
                cad.Line(ax + g.Ordinate, ay + wy - 1500, ax + g.Ordinate, ay + wy1 + 1500);
                cad.Circle(ax + g.Ordinate, ay + wy1 + 2100, 600);
                Tx(cad, g.Id, ax + g.Ordinate, ay + wy1 + 2100, 500, 10, 0);
            } else {
                cad.Line(ax + wx - 1500, ay + g.Ordinate, ax + wx1 + 1500, ay + g.Ordinate);
                cad.Circle(ax + wx - 2100, ay + g.Ordinate, 600);
                Tx(cad, g.Id, ax + wx - 2100, ay + g.Ordinate, 500, 10, 0);
            }
        }
        // اتصال گوشه‌ها: انتهای دیواری که روی دیوار غیرموازی دیگری بنشیند، به اندازهٔ
        // نصف ضخامت آن دیوار جابه‌جا می‌شود
        var ext = new Dictionary<object, double[][]>();
        // For each end of each wall, finds the first non-parallel wall whose axis passes through
        // that end, and moves the end along the wall's own axis by half of that other wall's
        // thickness.
        foreach (var q in items) {
            RwStack s = q.w.Stack;
            // Working copy of the two ends; every test below uses the original Ends, so adjusting
            // one wall never affects another wall's test.
            var end = Ends(s).Select(p => new double[] { p[0], p[1] }).ToArray();
            double ang = s.Angle * Math.PI / 180, uX = Math.Cos(ang), uY = Math.Sin(ang);
            for (int k = 0; k < 2; k++) {
                foreach (var z in items) {
                    if (ReferenceEquals(z.w, q.w)) continue;
                    RwStack o2 = z.w.Stack;
                    List<double[]> oe = Ends(o2);
                    double ao = o2.Angle * Math.PI / 180, vX = Math.Cos(ao), vY = Math.Sin(ao);
                    // The cross product of unit directions is the sine of the angle between walls;
                    // below 0.2, about 11.5 degrees, the walls count as parallel and are skipped.
                    if (Math.Abs(uX * vY - uY * vX) < 0.2) continue;   // موازی
                    double[] p = Ends(s)[k];
                    double len = Math.Sqrt(Math.Pow(oe[1][0] - oe[0][0], 2) + Math.Pow(oe[1][1] - oe[0][1], 2));
                    // u is the distance of this end along the other wall's axis from its first
                    // end, and nrm is the perpendicular distance from that axis.
                    double u = (p[0] - oe[0][0]) * vX + (p[1] - oe[0][1]) * vY;
                    double nrm = -(p[0] - oe[0][0]) * vY + (p[1] - oe[0][1]) * vX;
                    // The end lies on the other wall when it is within 1 mm of its axis and within
                    // its length plus 1 mm at either side.
                    if (Math.Abs(nrm) <= 1 && u >= -1 && u <= len + 1) {
                        bool atEnd = u < 1 || u > len - 1;
                        bool horizontalX = Math.Abs(uX) > Math.Abs(uY);
                        // A positive gap pulls the end back toward the wall's far end, and a
                        // negative gap pushes it outward. Example: another wall 0.3 m thick gives
                        // 150 mm, so at an L corner a mostly X-running wall grows 150 mm past the
                        // axis crossing while the other wall stops 150 mm short, at the face.
                        double gap = (atEnd && horizontalX ? -1 : 1) * o2.T * 500;  // نصف ضخامت دیوار دیگر
                        double[] other = Ends(s)[1 - k];
                        double ox = other[0] - p[0], oy = other[1] - p[1];
                        double lq = Math.Sqrt(ox * ox + oy * oy);
                        // A wall shorter than 1 mm has no direction to move along, so its end is
                        // left as it is.
                        if (lq < 1) break;
                        end[k][0] = p[0] + ox / lq * gap;
                        end[k][1] = p[1] + oy / lq * gap;
                        // Only the first matching wall adjusts this end.
                        break;
                    }
                }
            }
            // Adjusted ends keyed by the wall object, for the drawing loop below.
            ext[q.w] = end;
        }
        foreach (var q in items) {
            RwStack s = q.w.Stack;
            double[][] end = ext[q.w];     // انتهای اصلاح‌شده در گوشه‌ها
            double ang = s.Angle * Math.PI / 180;
            double ux = Math.Cos(ang), uy = Math.Sin(ang), nx = -uy, ny = ux;
            // Thickness T is in metres, so T*500 is half the thickness in millimetres.
            double half = s.T * 500;
            L(cad, "FORG_SOLID", 8);
            // بدنهٔ توپر دیوار به ضخامت واقعی
            object pw = cad.Polyline(new double[] { ax + end[0][0], ay + end[0][1],
                ax + end[1][0], ay + end[1][1] }, false);
            // A two-point polyline with constant width equal to the full thickness shows as a
            // filled band along the wall axis.
            if (pw != null) { try { cad.Set(pw, "ConstantWidth", half * 2); } catch { } }
            L(cad, "FORG_WALL", 2);
            // Outline rectangle, made by offsetting both ends by half the thickness along the
            // normal (nx, ny).
            Pl(cad, new double[]{ax + end[0][0] + nx * half, ay + end[0][1] + ny * half,
                ax + end[1][0] + nx * half, ay + end[1][1] + ny * half,
                ax + end[1][0] - nx * half, ay + end[1][1] - ny * half,
                ax + end[0][0] - nx * half, ay + end[0][1] - ny * half}, true);
            L(cad, "FORG_SOIL", 8);
            // هاشور خاک در سمت خاک دیوار
            double wl = s.Width * 1000, dx = s.Sx, dy = s.Sy;
            for (double u = 300; u < wl - 100; u += 600) {
                double px = ax + end[0][0] + ux * u + dx * (half + 100), py = ay + end[0][1] + uy * u + dy * (half + 100);
                cad.Line(px, py, px + dx * 350 + ux * 250, py + dy * 350 + uy * 250);
            }
            L(cad, "FORG_TEXT", 6);
            // تیپ و نام ایتبس (داخل پرانتز): ارجاع مشترک به مقطع و طراحی ایتبس
            double tx = ax + s.X * 1000 - s.Sx * (half + 700), ty = ay + s.Y * 1000 - s.Sy * (half + 700);
            // True only when the wall angle is about ±90 degrees; that label is turned 90 degrees
            // to run along the wall.
            bool horiz = Math.Abs(Math.Abs(s.Angle) - 90) < 1;
            // Height shrinks so the label takes about 80% of the wall length at 0.75 of a
            // character per unit height, capped at T. Example: a 6 m wall with an 8-character
            // label gives 6000*0.8/6 = 800, capped to 280.
            double txh = Math.Min(T, s.Width * 1000 * 0.8 / Math.Max(1, (q.t.Tag + " (" + s.Name + ")").Length * 0.75));
            Tx(cad, q.t.Tag + " (" + s.Name + ")", tx, ty, txh, 10, horiz ? 90 : 0);
        }
        TitleBlock(cad, sx + 1500, 3300, Math.Min(W - 3000, 30000), "RETAINING WALLS - KEY PLAN", Twall,
            new[] { "SOIL SIDE HATCHED. TAG = WALL TYPE (SEE SECTIONS); NAME IN BRACKETS = ETABS PIER." }, T, false);
        return W;
    }

    /// <summary>
    /// Converts the centre (X, Y), Width and Angle in degrees to start and end points in
    /// millimetres. Example: X=2, Y=0, Width=4, Angle=0 gives (0,0) and (4000,0).
    /// </summary>
    private static List<double[]> Ends(RwStack s) {
        double ang = s.Angle * Math.PI / 180, ux = Math.Cos(ang), uy = Math.Sin(ang);
        double half = s.Width * 500;
        return new List<double[]> {
            new[]{ s.X*1000 - ux*half, s.Y*1000 - uy*half },
            new[]{ s.X*1000 + ux*half, s.Y*1000 + uy*half } };
    }

    // ---------------- صفحهٔ مقطع هر تیپ ------------------------------ //

    private static double TypeSheet(ICad cad, RwType ty, double sx, int no, RwSheetOptions o) {
        // The sheet is drawn from the type's representative result only; the other walls of the
        // type appear only by name in the table.
        RwResult r = ty.Rep;
        RwStack s = r.Stack;
        double t = r.T, H = r.H, D = o.FoundDepth, slab = o.SlabT;
        // The sheet is 60000 wide, and its height grows with the scaled wall height plus
        // foundation depth, at least 29700.
        double Wop = 60000, Hop = Math.Max(29700, (H + D) * 5 + 19000);
        Frame(cad, sx, 0, Wop, Hop, "RETAINING WALL " + ty.Tag + " - SECTION AND REINFORCEMENT", no, o);
        double baseY = 4870;
        const double k = K;
        double tx0 = sx + 16000, tx1 = tx0 + t * k;
        // by is the sheet Y of the wall foot, leaving room below for the title block, the lean
        // concrete and the foundation depth; SY turns a height in millimetres above the foot into
        // sheet Y at scale K.
        double by = baseY + 3500 + D * k;            // تراز پای دیوار (روی پایه)
        Func<double, double> SY = z => by + z * k;
        // دیوار
        L(cad, "FORG_WALL", 2);
        Pl(cad, new double[] { tx0, SY(0), tx1, SY(0), tx1, SY(H), tx0, SY(H) }, true);
        // پایه (نمادین)
        double bl = 3000;
        // The foundation block reaches bl to the soil side and 1.5*bl to the inner side, with a
        // break mark at its cut end.
        Pl(cad, new double[] { tx0 - bl, SY(0), tx1 + bl * 1.5, SY(0), tx1 + bl * 1.5, SY(-D), tx0 - bl, SY(-D) }, true);
        Break(cad, tx1 + bl * 1.5, SY(-D), SY(0));
        // دال‌ها
        var lev = s.Levels.Select(z => (z - s.Z0) * 1000).ToList();   // تراز طبقات نسبت به پای دیوار
        foreach (double zl in lev.Skip(1)) {
            L(cad, "FORG_WALL", 2);
            // Each slab is drawn as a 9000-long strip hanging down from the level by the slab
            // thickness, ending in a break mark.
            Pl(cad, new double[] { tx1, SY(zl), tx1 + 9000, SY(zl),
                tx1 + 9000, SY(zl - slab), tx1, SY(zl - slab) }, false);
            Break(cad, tx1 + 9000, SY(zl - slab), SY(zl));
        }
        // بتن مگر و خاک
        L(cad, "FORG_SOLID", 8);
        Pl(cad, new double[] { tx0 - bl, SY(-D) - 500, tx1 + bl * 1.5, SY(-D) - 500 }, false);
        Tx(cad, "LEAN CONCRETE", tx0 - bl + 200, SY(-D) - 500 - 120, T, 6, 0);
        L(cad, "FORG_SOIL", 8);
        // Soil hatch ticks every 300 mm of wall height, slanting away from the soil face.
        for (double z = 150; z < H - 100; z += 300)
            cad.Line(tx0 - 60, SY(z), tx0 - 60 - 520, SY(z) - 520);
        // فشار خاک (بار H مدل) در سمت چپ مقطع
        var strips = s.Strips;
        // Uses each strip's "H" load, with a missing key read as 0; with no positive pressure the
        // whole diagram is skipped.
        double qMax = strips.Select(q => Get(q.Q, "H")).DefaultIfEmpty(0).Max();
        if (qMax > 0) {
            // Pressures are scaled so the largest is 4500 units long. Example: qMax 30 kN/m2 gives
            // kq 150, so a 20 kN/m2 strip extends 3000 to the left.
            double kq = 4500 / qMax;               // بیشینهٔ فشار = 4500 واحد نقشه
            double xa = tx0 - 1750, xs = xa;
            L(cad, "FORG_LOAD", 30);
            // Builds a closed stepped outline, from the top of the baseline through each strip's
            // top and bottom at its offset, ordered from the highest strip down, and back to the
            // baseline at the foot.
            Pl(cad, new double[] { xa, SY(H) }.Concat(strips.OrderByDescending(q => q.Z1).SelectMany(q => {
                double a = (q.Z1 - s.Z0) * 1000, b = (q.Z0 - s.Z0) * 1000, v = Get(q.Q, "H");
                return new[] { xs - v * kq, SY(a), xs - v * kq, SY(b) };
            })).Concat(new double[] { xa, SY(0) }).ToArray(), true);
            // Both lookups are safe here because a positive qMax means there is at least one
            // strip.
            var top = strips.OrderByDescending(q => q.Z1).First();
            var bot = strips.OrderBy(q => q.Z0).First();
            Tx(cad, F(Get(top.Q, "H"), "0.0") + " kN/m2", xs - Get(top.Q, "H") * kq - 150,
                SY(((top.Z1 + top.Z0) / 2) * 1000 - s.Z0 * 1000), T, 9);
            Tx(cad, F(Get(bot.Q, "H"), "0.0") + " kN/m2", xs - Get(bot.Q, "H") * kq - 150,
                SY(((bot.Z1 + bot.Z0) / 2) * 1000 - s.Z0 * 1000), T, 9);
            Tx(cad, "AT-REST PRESSURE H (2800 6-6-4-1-1)", xs - 4500 - 2000, SY(-D) - 1300, T, 6);
            // Collects the distinct load keys starting with HE in any case; the value shown is the
            // largest total of those keys over all strips.
            var he = strips.SelectMany(q => q.Q.Keys).Where(x => x.StartsWith("HE", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
            if (he.Count > 0) Tx(cad, "+ SEISMIC INCREMENT " + string.Join(",", he.ToArray()) +
                " (2800 6-6-4-2), max " + F(strips.Max(q => he.Sum(key => Get(q.Q, key))), "0.0") + " kN/m2",
                xs - 4500 - 2000, SY(-D) - 1700, T, 6);
            Tx(cad, "SOIL", xs - 2250, SY(H) + 400, 448, 10);
        }
        // آرماتورها (V1 سمت خاک، V2 سمت داخل، H1 هر دو وجه)
        double cSoil = o.CoverSoil;
        double cIn = r.CoverIn;
        L(cad, "FORG_BAR_VER", 4);
        if (r.VSoil != null) {
            // Vertical bar centre line: cover plus half the bar diameter, measured from the soil
            // face.
            double xs = tx0 + (cSoil + r.VSoil.Dia / 2) * k;
            double hook = 12 * r.VSoil.Dia * k;
            // The soil-face bar starts with a 12-diameter foot turned away from the wall, 105 mm
            // above the foundation bottom, rises to 40 mm below the top, and then runs across the
            // wall and 3000 units into the slab, with bends of radius 4 bar diameters.
            Fillet(cad, new List<double[]> { new[]{ xs - hook, SY(-D + 75 + 30) }, new[]{ xs, SY(-D + 75 + 30) },
                new[]{ xs, SY(H - 40) }, new[]{ xs + (t - cSoil - cIn) * k + 3000, SY(H - 40) } }, 4*r.VSoil.Dia*k, r.VSoil.Dia * k / 2);
        }
        if (r.VIn != null) {
            double xs = tx1 - (cIn + r.VIn.Dia / 2) * k;
            double hook = 12 * r.VIn.Dia * k;
            // The inner-face bar has its foot turned toward the inside and stops 60 mm above the
            // underside of the top slab, turning 2750 units inward.
            Fillet(cad, new List<double[]> { new[]{ xs + hook, SY(-D + 75 + 30) }, new[]{ xs, SY(-D + 75 + 30) },
                new[]{ xs, SY(H - slab + 60) }, new[]{ xs + 2750, SY(H - slab + 60) } }, 4*r.VIn.Dia*k, r.VIn.Dia * k / 2);
        }
        if (r.HIn != null) {
            L(cad, "FORG_BAR_HOR", 3);
            // Horizontal bars sit inside the vertical bars, so their offset adds the vertical bar
            // diameter, taken as 12 when that bar is absent.
            double sEx = r.VSoil != null ? r.VSoil.Dia : 12, sIn = r.VIn != null ? r.VIn.Dia : 12;
            double xs = tx0 + (cSoil + sEx + r.HIn.Dia / 2) * k;
            double xn = tx1 - (cIn + sIn + r.HIn.Dia / 2) * k;
            // Horizontal bar dots on both faces from 50 mm above the foot, at the bar spacing S,
            // up to 30 mm below the top.
            for (double z = 50; z < H - 30; z += r.HIn.S) {
                Donut(cad, xs, SY(z), r.HIn.Dia * k);
                Donut(cad, xn, SY(z), r.HIn.Dia * k);
            }
        }
        // خطوط ارجاع
        L(cad, "FORG_TEXT", 6);
        // The leaders are set at 30%, 55% and 42% of the height so the three labels do not
        // overlap.
        if (r.VSoil != null) Leader(cad, tx0 + (cSoil + r.VSoil.Dia / 2) * k, SY(H * 0.3),
            tx0 - 5750, "V1  " + r.VSoil.Text + "  (SOIL FACE, VERT.)");
        if (r.VIn != null) Leader(cad, tx1 - (cIn + r.VIn.Dia / 2) * k, SY(H * 0.55),
            tx1 + 10500, "V2  " + r.VIn.Text + "  (INNER FACE, VERT.)");
        if (r.HIn != null) Leader(cad, tx1 - (cIn + (r.VIn != null ? r.VIn.Dia : 12) + r.HIn.Dia / 2) * k, SY(H * 0.42),
            tx1 + 10500, "H1  " + r.HIn.Text + "  (EACH FACE, HOR.)");
        // ترازهای طبقات و ابعاد
        L(cad, "FORG_DIM", 1);
        // A column 13000 right of the inner face holds the level marks and the storey-height
        // dimensions.
        double xe = tx1 + 13000;                       // ستون ترازها و ابعاد
        foreach (double zl in lev) {
            // Absolute level in millimetres, shown in centimetres by LvCm.
            double el = s.Z0 * 1000 + zl;
            cad.Line(tx1 + 9250, SY(zl), xe + 600, SY(zl));
            // A two-point polyline that tapers in width from 420 to 0 draws a filled triangle
            // marker standing on the level line.
            PlW(cad, new double[] { xe, SY(zl) + 420, xe, SY(zl) },
                new[] { new[]{ 420.0, 0.0 } });
            TxS(cad, "Elev. " + LvCm(el), xe + 300, SY(zl) + 120, T, 6, 0, "FORG_TITLE", null, 7);
        }
        // ارتفاع طبقات (سانتی‌متر)
        for (int i = 0; i + 1 < lev.Count; i++) {
            // Storey heights are written in centimetres, the millimetre difference divided by 10,
            // turned along the dimension.
            DimPoly(cad, false, SY(lev[i]), SY(lev[i + 1]), xe + 2600, -1);
            Tx(cad, F((lev[i + 1] - lev[i]) / 10, "0"), xe + 2750, (SY(lev[i]) + SY(lev[i + 1])) / 2, T, 7, 90);
        }
        // Thickness dimension above the wall top and foundation depth dimension on the soil side;
        // toward -1 and 1 set which way the extension lines run.
        DimPoly(cad, true, tx0, tx1, SY(H) + 700, -1);
        Tx(cad, F(t / 10, "0"), (tx0 + tx1) / 2, SY(H) + 820, T, 7);
        DimPoly(cad, false, SY(-D), SY(0), tx0 - bl - 500, 1);
        Tx(cad, F(D / 10, "0"), tx0 - bl - 650, SY(-D / 2), T, 13, 90);
        Tx(cad, "FOUNDATION: SEE FOUNDATION DRAWINGS", tx0 - bl, SY(-D) - 500 - 600, T, 6);
        Tx(cad, "SLAB", tx1 + 5000, SY(lev.Last()) + 200, T, 7);
        // پوش لنگر
        double mx = sx + 46000;
        double maxM = Math.Max(r.Mpos, r.Mneg);
        // Needs a positive moment and at least two stations; Z, MEnvPos and MEnvNeg are read by
        // the same index, so they must be the same length.
        if (maxM > 0 && r.Z.Length > 1) {
            // The larger moment is drawn 3500 units long. Example: Mpos 70 gives km 50, so a 40
            // kN.m/m station plots 2000 to the right.
            double km = 3500 / maxM;
            L(cad, "FORG_DIM", 1);
            cad.Line(mx, SY(0), mx, SY(H));
            L(cad, "FORG_LOAD", 30);
            var envP = new List<double>(); var envN = new List<double>();
            for (int i = 0; i < r.Z.Length; i++) {
                double y = (r.Z[i] - s.Z0) * 1000;
                envP.Add(mx + r.MEnvPos[i] * km); envP.Add(SY(y));
                envN.Add(mx - r.MEnvNeg[i] * km); envN.Add(SY(y));
            }
            Pl(cad, envP.ToArray(), false);
            Pl(cad, envN.ToArray(), false);
            L(cad, "FORG_TEXT", 6);
            Tx(cad, "Mu ENVELOPE (kN.m/m)", mx, SY(H) + 900, T, 10);
            // Each label goes at the height of the station where its envelope is largest, the
            // first such station if there are ties.
            int ip = Array.IndexOf(r.MEnvPos, r.MEnvPos.Max()), in_ = Array.IndexOf(r.MEnvNeg, r.MEnvNeg.Max());
            Tx(cad, "+" + F(r.Mpos, "0.0") + " (INNER FACE)", mx + r.Mpos * km + 200, SY((r.Z[ip] - s.Z0) * 1000), T, 6);
            Tx(cad, "-" + F(r.Mneg, "0.0") + " (SOIL FACE)", mx - r.Mneg * km - 200, SY((r.Z[in_] - s.Z0) * 1000) + 300, T, 9);
        }
        // جدول مشخصات
        var tol = new List<string> {
            "WALLS: " + string.Join(", ", ty.Walls.Select(w => w.Stack.Name).ToArray()) ,
            "t = " + F(t / 10, "0") + " cm, fc = " + F(r.Fc, "0") + " MPa, fy = " + F(o.Fy, "0") + " MPa, " +
                "COVER: SOIL " + F(o.CoverSoil / 10, "0.#") + " cm (TABLE 9-4-6), INNER " + F(cIn / 10, "0.#") + " cm (TABLE 9-P1-6)",
            "V1 SOIL FACE " + (r.VSoil == null ? "-" : r.VSoil.Text) + "   V2 INNER FACE " + (r.VIn == null ? "-" : r.VIn.Text) +
                "   H1 EACH FACE " + (r.HIn == null ? "-" : r.HIn.Text),
            "Mu+ " + F(r.Mpos, "0.0") + "  Mu- " + F(r.Mneg, "0.0") + " kN.m/m;  Vu(d) " + F(r.VuAtD, "0.0") +
                " <= phiVc " + F(r.PhiVc, "0.0") + " kN/m" + (r.Ok ? "" : "   ** SEE CODE CHECKS - NOT OK **") };
        // The table lines go under the section title and turn into warnings when the result is not
        // OK.
        TitleBlock(cad, sx + 1500, baseY, 40000, "RETAINING WALL " + ty.Tag + ": SECTION", Tsec,
            tol.ToArray(), T, !r.Ok);
        return Wop;
    }

    /// <summary>
    /// Draws a small X over the bar at (px, py), a 400-unit dog-leg rising 500, and a horizontal
    /// run to tx, with the text aligned away from the bar on whichever side tx lies.
    /// </summary>
    private static void Leader(ICad cad, double px, double py, double tx, string text) {
        L(cad, "FORG_DIM", 1);
        Pl(cad, new double[]{px - 93, py + 93, px + 93, py - 93}, false);
        Pl(cad, new double[]{px - 93, py - 93, px + 93, py + 93}, false);
        bool right = tx > px;
        double ly = py + 500;
        Pl(cad, new double[]{px, py, px + (right ? 400 : -400), ly, tx, ly}, false);
        TxS(cad, text, right ? tx + 100 : tx - 100, ly + 60, T, right ? 7 : 9, 0, "FORG_TITLE", "FORG_TEXT", 6);
    }

    /// <summary>
    /// Zigzag break symbol at the middle of the span, at most 200 high or a quarter of the span,
    /// with its stem running 100 past both ends.
    /// </summary>
    private static void Break(ICad cad, double x, double y0, double y1) {
        L(cad, "FORG_DIM", 1);
        double ym = (y0 + y1) / 2, h = Math.Min(200, (y1 - y0) / 4);
        Pl(cad, new double[]{x, y0 - 100, x, ym - h, x - h, ym - h / 2, x + h, ym + h / 2, x, ym + h, x, y1 + 100}, false);
    }

    // ---------------- صفحهٔ یادداشت‌ها ------------------------------- //

    private static void NotesSheet(ICad cad, List<RwType> types, double sx, int no, RwSheetOptions o) {
        // General notes are fixed text except the cover values: the soil cover from the options,
        // and the distinct inner covers of the representative results joined by "/".
        var notes = new List<string>();
        notes.Add("RETAINING WALLS = ETABS PIERS 'RW...'. EACH WALL IS DESIGNED AS A 1 m VERTICAL STRIP, " +
            "CONTINUOUS FROM THE FOUNDATION TO THE TOP BASEMENT SLAB, SUPPORTED BY EVERY FLOOR (DIAPHRAGM). " +
            "BASE BOTH FIXED AND PINNED - ENVELOPE (FIXED GOVERNS THE SOIL FACE, PINNED THE SPAN).");
        notes.Add("SOIL PRESSURE FROM THE MODEL LOADS: AT-REST H (2800 6-6-4-1-1) AND, WHEN THE WALL IS ABOVE " +
            "THE BASE LEVEL, THE SEISMIC INCREMENT HEXP/HEXN/HEYP/HEYN (2800 6-6-4-2). FACTORS FROM THE MODEL'S " +
            "DESIGN COMBINATIONS (H 1.6 OR 0.9, 9-7-3-4-2).");
        notes.Add("FLEXURE 9-8-2 WITH phi FROM STRAIN (TABLE 9-7-2, 9-7-10); OUT-OF-PLANE SHEAR 9-8-4, " +
            "EQ. 9-8-13 (NO SHEAR REINFORCEMENT), CRITICAL SECTION AT d FROM THE SUPPORT.");
        notes.Add("MIN. VERTICAL rho_l 0.0012 (db<=16, fy>=420) OR 0.0015 (9-13-6-2-1); MIN. HORIZONTAL rho_t 0.0020 " +
            "OR 0.0025 (9-13-6-2-2); HALF ON EACH FACE. SPACING <= min(3t, 350) (9-13-7-2-1, 9-13-7-3-1) AND CRACK " +
            "CONTROL s <= 380(280/fs)-2.5cc, 300(280/fs), fs = 2fy/3 (9-19-3-1, 9-19-3-2).");
        notes.Add("COVER: SOIL FACE " + F(o.CoverSoil, "0") + " mm (TABLE 9-4-6, PERMANENT CONTACT WITH SOIL), " +
            "INNER FACE " + string.Join("/", types.Select(t => F(t.Rep.CoverIn, "0")).Distinct().ToArray()) +
            " mm (TABLE 9-P1-6, XCA1: 25 mm FOR C25 AND ABOVE, 30 mm FOR C20). " +
            "WATER-TIGHT OR AGGRESSIVE CONDITIONS: SPECIAL RULES (9-19-3-6) - NOT COVERED.");
        notes.Add("VERTICAL BARS: STARTER BARS HOOKED ON THE FOUNDATION BOTTOM MESH; LAP SPLICE CLASS B = 1.3 ld " +
            "(9-21-4-2-1) ABOVE THE FOUNDATION; TOP ENDS HOOKED INTO THE SLAB. HORIZONTAL BARS CONTINUOUS AROUND " +
            "CORNERS (CORNER BARS = SAME SIZE).");
        notes.Add("DRAINAGE AND WATERPROOFING BEHIND THE WALL PER ARCHITECTURAL / GEOTECHNICAL DOCUMENTS. " +
            "FOUNDATION ON THE SECTIONS IS SYMBOLIC - SEE FOUNDATION DRAWINGS.");
        // Adds every note of every wall, prefixed by the wall's name.
        foreach (RwType t in types)
            foreach (RwResult w in t.Walls) foreach (string n in w.Notes) notes.Add(w.Stack.Name + ": " + n);
        var wrapped = new List<string>();
        int idx = 1;
        // Numbers each note from 1 and wraps it to 30000 units at height T.
        foreach (string n in notes) wrapped.AddRange(Wrap(idx++ + ". " + n, T, 30000));
        // جدول کنترل‌های آیین‌نامه
        var checks = types.SelectMany(t => t.Walls.SelectMany(w => w.Checks.Select(c =>
            new[] { t.Tag + " " + w.Stack.Name, c.Clause, c.Item, c.Value, c.Status }))).ToList();
        const double Wn = 76000;
        // The height fits the taller of the two columns: the left one, from the wrapped notes plus
        // an allowance of rows per type, and the right one, from the code-check rows; the sheet is
        // never less than 40000.
        double Hn = Math.Max(40000, 7000 +
            Math.Max(wrapped.Count * T * 1.7 + (types.Count * 4 + 8) * T * 1.8 + 6000, (checks.Count + 2) * T * 1.6));
        Frame(cad, sx, 0, Wn, Hn, "RETAINING WALLS - NOTES, TYPES AND CODE CHECKS", no, o);
        const double Th = 528;
        // Left column: notes, then the type table, then the bar schedule, each moving y down by
        // the row pitch.
        double x = sx + 1500, y = Hn - 3600;
        TxS(cad, "GENERAL NOTES", x, y, Th, 6, 0, "FORG_TITLE", null, 7);
        y -= Th * 2;
        L(cad, "FORG_NOTE", 7);
        foreach (string n in wrapped) { Tx(cad, n, x, y, T, 6); y -= T * 1.7; }
        y -= T * 2;
        TxS(cad, "WALL TYPES", x, y, Th, 6, 0, "FORG_TITLE", null, 7);
        y -= Th * 2;
        double[] cols = { 0, 2200, Gap, 13000, 17500, 22000 };
        L(cad, "FORG_NOTE", 7);
        Row(cad, x, y, cols, new[] { "TYPE", "t (cm)", "WALLS", "V1 SOIL", "V2 INNER", "H1 EACH FACE" });
        y -= T * 1.8;
        foreach (RwType t in types) {
            RwResult r = t.Rep;
            Row(cad, x, y, cols, new[] { t.Tag, F(r.T / 10, "0"), string.Join(",", t.Walls.Select(q => q.Stack.Name).ToArray()),
                r.VSoil == null ? "-" : r.VSoil.Text, r.VIn == null ? "-" : r.VIn.Text, r.HIn == null ? "-" : r.HIn.Text });
            y -= T * 1.6;
        }
        // جدول آرماتور
        var bars = RwSchedule.Build(types, o);
        y -= T * 2;
        TxS(cad, "BAR SCHEDULE (LAP SPLICES INCLUDED: CLASS B = 1.3 ld, 9-21-4-2-1; 12 m STOCK BARS)", x, y, Th, 6, 0, "FORG_TITLE", null, 7);
        y -= Th * 2;
        double[] colsB = { 0, 2200, 3700, 8200, 10200, 12400, 14800, 17800, 21000, 25000 };
        L(cad, "FORG_NOTE", 7);
        Row(cad, x, y, colsB, new[] { "TYPE", "MARK", "FACE", "%%c (mm)", "@ (cm)", "No.", "L (m)", "LAPS x mm", "TOTAL (m)", "WEIGHT (kg)" }, 4000);
        y -= T * 1.8;
        foreach (RwBarRow b in bars) {
            Row(cad, x, y, colsB, new[] { b.Type, b.Mark, b.Where, F(b.Dia, "0"), F(b.Spacing / 10, "0.#"), F(b.Count, "0"),
                F(b.Length, "0.00"), b.Laps + " x " + F(b.Lap, "0"), F(b.Total, "0"), F(b.Weight, "0") }, 4000);
            y -= T * 1.6;
        }
        // Row skips empty cells, so only the TOTAL label and the summed weight are written.
        Row(cad, x, y, colsB, new[] { "", "", "TOTAL", "", "", "", "", "", "", F(bars.Sum(b => b.Weight), "0") }, 4000);
        // جدول کنترل‌ها
        double xk = sx + 37000, yk = Hn - 3600;
        TxS(cad, "CODE CHECKS (MABHAS 9, 1402)", xk, yk, Th, 6, 0, "FORG_TITLE", null, 7);
        yk -= Th * 2;
        double[] cols2 = { 0, 5000, 10000, 24000, 34000 };
        L(cad, "FORG_NOTE", 7);
        Row(cad, xk, yk, cols2, new[] { "WALL", "CLAUSE", "ITEM", "VALUE", "STATUS" }, 3000);
        yk -= T * 1.8;
        foreach (var c in checks) {
            // Only a status exactly equal to "OK" keeps the normal layer; any other status is
            // drawn on the warning layer.
            bool ok = c[4] == "OK";
            L(cad, ok ? "FORG_NOTE" : "FORG_WARNING", ok ? 7 : 1);
            Row(cad, xk, yk, cols2, c, 3000);
            yk -= T * 1.6;
        }
    }

    // ---------------- اجزای مشترک ------------------------------------ //

    private static void Frame(ICad cad, double x0, double y0, double w, double h, string sub, int no, RwSheetOptions o) {
        // Outer border, 250 inner border, a header rule 2400 below the top and a footer rule 1300
        // above the bottom.
        L(cad, "FORG_FRAME", 6);
        Pl(cad, new double[]{x0, y0, x0 + w, y0, x0 + w, y0 + h, x0, y0 + h}, true);
        Pl(cad, new double[]{x0 + 250, y0 + 250, x0 + w - 250, y0 + 250, x0 + w - 250, y0 + h - 250, x0 + 250, y0 + h - 250}, true);
        Pl(cad, new double[]{x0 + 250, y0 + h - 2400, x0 + w - 250, y0 + h - 2400}, false);
        Pl(cad, new double[]{x0 + 250, y0 + 1300, x0 + w - 250, y0 + 1300}, false);
        TxS(cad, AppLogo, x0 + 750, y0 + h - 550, 480, 6, 0, "FORG_TITLE", "FORG_TITLE", 2);
        TxS(cad, sub, x0 + 750, y0 + h - 1250, 300, 6, 0, "FORG_TITLE", "FORG_TITLE", 2);
        TxS(cad, "All Dimensions Are In Unit Of Centi Meter - Mabhas 9 (1402)",
            x0 + 750, y0 + h - 1750, 300, 6, 0, "FORG_TITLE", "FORG_TITLE", 2);
        // Project and designer are added only when set; without a date option, today's date is
        // written in invariant ISO form.
        string info = (string.IsNullOrEmpty(o.Project) ? "" : o.Project + "   ") +
            (string.IsNullOrEmpty(o.Designer) ? "" : "Design: " + o.Designer + "   ") +
            (string.IsNullOrEmpty(o.Date) ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : o.Date);
        TxS(cad, "Drawing generated by " + AppName + " retainingwall v" + Version +
            "   " + info, x0 + 750, y0 + 780, 235, 9, 0, "FORG_TITLE", "FORG_TEXT", 6);
        // Sheet number with two digits, for example R-03.
        TxS(cad, "SHEET R-" + no.ToString("00"), x0 + w - 750, y0 + 780, 392, 11, 0, "FORG_TITLE", "FORG_TITLE", 2);
    }

    /// <summary>بلاک عنوان: عنوان، خطوط کنار آن، خط زیرین و زیرنویس‌ها</summary>
    private static void TitleBlock(ICad cad, double x, double ym, double width, string title, double th,
        string[] subs, double sh, bool redSubs) {
        // Estimated title length, used to start the decorative rules after the title.
        double titleLen = Len(title) * th * 0.95;
        L(cad, "FORG_TITLE", 2);
        // A short polyline of length th and width about th draws a filled square in front of the
        // title.
        Pl(cad, new[]{ x, ym, x + th, ym }, false, th * 1.03);
        TxS(cad, title, x + th * 1.33, ym, th, 9, 0, "FORG_TITLE", null, 7);
        // The three parallel rules start after the title or at 68% of the width, whichever is
        // further right, and are drawn only when more than two text heights remain.
        double lx0 = Math.Max(x + th * 1.33 + titleLen + th, x + width * 0.68), rx = x + width;
        L(cad, "FORG_DIM", 1);
        if (rx - lx0 > th * 2) foreach (double off in new[]{ th * .5, 0.0, -th * .5 })
            Pl(cad, new[]{ lx0, ym + off, rx, ym + off }, false);
        double ys = ym - th * .95;
        L(cad, "FORG_TITLE", 2);
        Pl(cad, new[]{ x, ys, x + width, ys }, false, th * 0.21);
        // Subtitle lines start below the thick underline and step down 1.5 times their height.
        double yt = ys - th * .4 - sh * 0.6;
        foreach (string sub in subs) {
            TxS(cad, sub, x, yt, sh, 6, 0, "FORG_TITLE",
                redSubs ? "FORG_WARNING" : "FORG_TEXT", redSubs ? 1 : 6);
            yt -= sh * 1.5;
        }
    }

    /// <summary>
    /// Each cell's width is the gap to the next column minus 200 padding; the last column uses
    /// lastWidth.
    /// </summary>
    private static void Row(ICad cad, double x, double y, double[] cols, string[] cells, double lastWidth = 5000) {
        for (int c = 0; c < cells.Length && c < cols.Length; c++) {
            string s = cells[c] ?? "";
            if (s.Length == 0) continue;
            double w = (c + 1 < cols.Length ? cols[c + 1] - cols[c] : lastWidth) - 200;
            // Text shrinks to fit the width but not below 168 or above T.
            double h = Math.Max(168, Math.Min(T, w / (Len(s) * CharW)));
            // برش در صورت نیاز: ردیف جدول نباید از ستون بیرون بزند
            int allow = (int)Math.Floor(w / (h * CharW));
            // At the 168 floor a long cell is cut to allow-2 characters plus "..". Example: width
            // 2000 with 20 characters gives h 168, allow 11, so 9 characters and "..".
            if (Len(s) > allow && allow > 3) s = s.Substring(0, Math.Min(s.Length, allow - 2)) + "..";
            Tx(cad, s, x + cols[c], y, h, 6);
        }
    }

    private static List<string> Wrap(string s, double h, double maxW) {
        // Line capacity in characters, at least 20; 30000 at height 280 gives 107.
        int allow = Math.Max(20, (int)(maxW / (h * CharW)));
        var lines = new List<string>();
        string cur = "";
        foreach (string tok in s.Split(' ')) {
            // Breaks only at spaces and indents continuation lines by three spaces; a single word
            // longer than the limit stays whole on its line.
            if (cur.Length > 0 && cur.Length + 1 + tok.Length > allow) { lines.Add(cur); cur = "   " + tok; }
            else cur = cur.Length == 0 ? tok : cur + " " + tok;
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>
    /// بعد خطی: خطوط امتداد در دو سر و فلش توپر در هر دو انتها. ax=true یعنی بعد
    /// در امتداد X؛ toward سمت امتداد خطوط کمکی را تعیین می‌کند.
    /// </summary>
    private static void DimPoly(ICad cad, bool ax, double a0, double a1, double r, double toward) {
        // Spans under 1 unit, or reversed spans, draw nothing.
        if (a1 - a0 < 1) return;
        double arr = Math.Min(250, (a1 - a0) / 3);
        double head = arr / 2;
        // For a vertical dimension the coordinates are swapped, so a runs along Y and r is the X
        // of the dimension line.
        Func<double, double, double[]> pt = (a, b) => ax ? new[]{a, b} : new[]{b, a};
        var pts = new List<double[]>{ pt(a0, r + toward * 350), pt(a0, r - toward * 150), pt(a0, r), pt(a0 + arr, r),
            pt(a1 - arr, r), pt(a1, r), pt(a1, r - toward * 150), pt(a1, r + toward * 350) };
        // Segment widths: the third segment tapers from 0 to head and the fifth from head to 0,
        // giving filled arrowheads pointing to each end; the other segments are the plain
        // extension and dimension lines.
        PlW(cad, pts.SelectMany(p => p).ToArray(), new[]{null, null,
            new[]{0.0, head}, null, new[]{head, 0.0}});
    }

    // ---------------- ابزار ------------------------------------------ //

    // طول نمایشی متن (کدهای %%c و %%p یک نویسه حساب می‌شوند)
    private static int Len(string s) {
        // The text control codes for diameter and plus-minus show as one character, so each counts
        // as one.
        return (s ?? "").Replace("%%c", "x").Replace("%%C", "x").Replace("%%p", "x").Replace("%%P", "x").Length;
    }

    private static string LvCm(double z) {
        // Millimetres to whole centimetres with an explicit plus sign. Example: 3200 gives "+320",
        // -1500 gives "-150", and anything within 1 mm of zero gives ±0.00.
        return Math.Abs(z) < 1 ? "%%p0.00" : // %%p = ±
            (z > 0 ? "+" : "") + F(z / 10, "0");
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as "." whatever the machine's locale.
    /// </summary>
    private static string F(double v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }

    /// <summary>
    /// A missing load key reads as zero.
    /// </summary>
    private static double Get(Dictionary<string, double> d, string k) { double v; return d.TryGetValue(k, out v) ? v : 0; }

    private static void L(ICad cad, string name, int colour) { cad.Layer(name, colour); }

    private static object Tx(ICad cad, string text, double x, double y, double h, int align, double rotation = 0) {
        // Body text uses the FORG_FONT style and leaves the current layer as it is.
        return TxS(cad, text, x, y, h, align, rotation, "FORG_FONT", null);
    }

    private static object TxS(ICad cad, string text, double x, double y, double h, int align, double rotation,
        string style, string layer = null, int colour = 7) {
        // The layer is switched only when one is given.
        if (layer != null) L(cad, layer, colour);
        object t = cad.Text(text, x, y, h);
        if (t == null) return null;
        try { cad.Set(t, "StyleName", style); } catch { }
        // A non-zero alignment also needs the alignment point set to the insertion point, or the
        // text would not stay at (x, y).
        if (align != 0) { try { cad.Set(t, "Alignment", align); cad.Set(t, "TextAlignmentPoint", new double[]{x, y, 0}); } catch { } }
        // Rotation is given in degrees and stored in radians.
        if (Math.Abs(rotation) > 1e-9) { try { cad.Set(t, "Rotation", rotation * Math.PI / 180); } catch { } }
        return t;
    }

    /// <summary>مقطع میلگرد: دایرهٔ توپر با پلی‌لاین دوکمانی؛ در صورت شکست، دایرهٔ ساده</summary>
    private static void Donut(ICad cad, double x, double y, double d) {
        // Two points d/2 apart with both bulges 1 make a circle of diameter d/2 on the centre
        // line; a width of d/2 fills it to a solid disc of outer diameter d.
        object p = cad.Polyline(new[] { x - d / 4, y, x + d / 4, y }, true);
        if (p == null) { cad.Circle(x, y, d / 2); return; }
        try { cad.Call(p, "SetBulge", 0, 1.0); cad.Call(p, "SetBulge", 1, 1.0); cad.Set(p, "ConstantWidth", d / 2); } catch { }
    }

    /// <summary>
    /// پلی‌لاین با کمان؛ در صورت نیاز با عرض ثابت.
    /// </summary>
    /// <param name="v">{x, y, bulge} — bulge = tan(زاویهٔ مرکزی/۴) و صفر در رأس خطی</param>
    private static object PlB(ICad cad, List<double[]> v, bool closed, double width = 0) {
        // The vertices are passed as X,Y only; bulges are then set on the vertices that have a
        // non-zero third value.
        object p = cad.Polyline(v.SelectMany(q => new[] { q[0], q[1] }).ToArray(), closed);
        if (p == null) return null;
        try {
            for (int i = 0; i < v.Count; i++) if (v[i].Length > 2 && Math.Abs(v[i][2]) > 1e-12)
                cad.Call(p, "SetBulge", i, v[i][2]);
            if (width > 0) cad.Set(p, "ConstantWidth", width);
        } catch { }
        return p;
    }

    /// <summary>پلی‌لاین با گوشه‌های گردشده به شعاع r</summary>
    private static object Fillet(ICad cad, List<double[]> pts, double r, double width = 0,
        bool closed = false) {
        var v = new List<double[]>();
        int n = pts.Count;
        for (int k = 0; k < n; k++) {
            double[] q = pts[k];
            // End points of an open polyline, and any vertex when r is not positive, are kept as
            // sharp corners.
            if (!(closed || (k > 0 && k < n - 1)) || r <= 0) { v.Add(new[] { q[0], q[1], 0.0 }); continue; }
            double[] a = pts[(k - 1 + n) % n], b = pts[(k + 1) % n];
            double ax = q[0] - a[0], ay = q[1] - a[1], bx = b[0] - q[0], by = b[1] - q[1];
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            if (la < 1e-9 || lb < 1e-9) { v.Add(new[] { q[0], q[1], 0.0 }); continue; }
            ax /= la; ay /= la; bx /= lb; by /= lb;
            double crs = ax * by - ay * bx;
            double ang = Math.Acos(Math.Max(-1, Math.Min(1, ax * bx + ay * by)));
            // Segments of near-zero length and straight-through vertices keep the plain vertex.
            if (ang < 1e-6) { v.Add(new[] { q[0], q[1], 0.0 }); continue; }
            // The tangent distance r*tan(angle/2) is capped at 49% of the shorter neighbouring
            // segment so two fillets cannot overlap. Example: a 90 degree bend with r 240 gives t
            // 240 and bulge tan(22.5 degrees), about 0.414.
            double t = Math.Min(r * Math.Tan(ang / 2), 0.49 * Math.Min(la, lb));
            // The bulge sign follows the turn direction from the cross product; the second tangent
            // point starts a straight segment.
            v.Add(new[] { q[0] - ax * t, q[1] - ay * t, Math.Sign(crs) * Math.Tan(ang / 4) });
            v.Add(new[] { q[0] + bx * t, q[1] + by * t, 0.0 });
        }
        return PlB(cad, v, closed, width);
    }

    private static object PlW(ICad cad, double[] xy, double[][] w) {
        object p = cad.Polyline(xy, false);
        if (p == null) return null;
        // Width pairs give the start and end width of segment i; null entries leave that segment
        // at its default width.
        try { for (int i = 0; i < w.Length; i++) if (w[i] != null) cad.Call(p, "SetWidth", i, w[i][0], w[i][1]); } catch { }
        return p;
    }

    private static object Pl(ICad cad, double[] xy, bool closed, double width = 0) {
        object p = cad.Polyline(xy, closed);
        // Constant width is applied only when asked for and the polyline exists.
        if (p != null && width > 0) { try { cad.Set(p, "ConstantWidth", width); } catch { } }
        return p;
    }

    /// <summary>
    /// Written into every sheet footer after "v".
    /// </summary>
    public static string Version = "";
}
