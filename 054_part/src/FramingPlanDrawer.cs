/*
 * Draws beam framing sheets for a list of stories, three sheets per story laid out in rows: beam
 * outlines with type and size labels, added top and bottom bar labels, and tie spacing with
 * critical-zone marks. Draw walks the stories once per row, has PlanWalls.StorySheet frame each
 * sheet, and calls back into DrawBeam, BeamLines, Added or Ties with that sheet's offset. Added
 * and Ties place their text through AlongRows, which stacks labels into rows and hands each one to
 * Along to orient it. The static Members, Frames and branding fields are read by Draw, which
 * resets and refills WallsDrawn and ColumnsDrawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// کشیدن نقشهٔ قاب‌بندی تیرها با داده‌های خود
/// </summary>
public static class FramingPlanDrawer {
    /// <summary>
    /// Ratios of the text height used by DrawGrid: the radius of the bulb circle and how far grid
    /// lines run past the beam extents.
    /// </summary>
    private const double BulbRadiusRatio = 1.4;
    private const double GridOverhangRatio = 6.0;
    /// <summary>
    /// Passed unchanged to every StorySheet call as the sheet's branding and two footer lines.
    /// </summary>
    public static string Brand = "";
    public static string Footer1 = "";
    public static string Footer2 = "";
    /// <summary>
    /// مدل کاملِ به دست آمده از مدل — دیوار، ستون، محور — برای این که قاب‌بندی
    /// همیشه با همان نقشه هماهنگ باشد.
    /// </summary>
    public static PlanModelData Members;
    /// <summary>
    /// شمار دیوارها و ستون‌های طبقه‌هایی که پلان تیرشان کشیده شد.
    /// </summary>
    public static int WallsDrawn;
    /// <summary>
    /// Reset to zero at the start of each Draw and summed only while the first row of sheets is
    /// drawn.
    /// </summary>
    public static int ColumnsDrawn;
    /// <summary>
    /// Supplies the spans for the added-bar and tie rows; when null, those rows show beam edges
    /// only.
    /// </summary>
    public static List<BeamFrameLine> Frames;

    /// <summary>
    /// هر طبقهٔ دارای تیر را در سه برگه (نوع و مقطع تیر، آرماتور افزوده، جزئیات خاموت) می‌کشد؛
    /// برگه‌های هر گروه در یک ردیف کنار هم قرار می‌گیرند.
    /// </summary>
    public static PlanExtent Draw(ControlContext ctx, IList<string> stories, Dictionary<string, List<PlanBeam>> byStory, List<GridLine> grid, FramingOptions options) {
        WallsDrawn = ColumnsDrawn = 0;
        ICad cad = ctx.Cad;
        // Without Members an empty model is used. Grid lines are copied in only when it has no
        // Grids; when Members is set, they are added to that shared object.
        var members = Members ?? new PlanModelData();
        if (members.Grids.Count == 0 && grid != null)
            foreach (var item in grid)
                members.Grids.Add(new PlanGrid { Id = item.Id, AlongX = item.AlongX, Ordinate = item.Ordinate });
        // Spans without a beam are dropped because the per-story filter below reads s.Beam.Story.
        var spans = Frames == null
            ? new List<FrameSpan>()
            : Frames.SelectMany(f => f.Spans).Where(s => s.Beam != null).ToList();

        // یک گروه برگه برای هر نگاه به سازه — نوع و مقطع تیر، آرماتور افزودهٔ تیر، خاموت تیر — و هر پلانی در طبقهٔ خودش.
        var sets = new[] { "BEAM TYPE AND BEAM SECTION PLAN", "BEAM ADDITIONAL REINFORCEMENT PLAN", "BEAM TIE DETAILS PLAN" };
        // The first row labels beams with these options rather than the caller's: scale 1, a 120
        // paper text height and no grid, with the gap and minimum labelled span taken from the
        // caller.
        FramingOptions labelled = new FramingOptions {
            Scale = 1.0, TextHeightPaperMm = 120, PlanGapMm = options.PlanGapMm,
            DrawGrid = false, MinimumLabelledSpan = options.MinimumLabelledSpan
        };
        double columnY = 0;
        double maxBottom = 0;
        int drawn = 0;
        // Each pass draws one row: x moves right sheet by sheet, and bottom tracks the lowest
        // sheet edge so the next row starts beneath it.
        for (int set = 0; set < sets.Length; set++) {
            double x = 0, bottom = columnY;
            foreach (string story in stories) {
                // Stories without beams are skipped in every row but logged only once.
                if (!byStory.TryGetValue(story, out var beams) || beams.Count == 0) {
                    if (set == 0) ctx.Log("طبقهٔ «" + story + "» تیری نداشت، رد شد.");
                    continue;
                }
                PlanStory info = members.Stories.FirstOrDefault(q => q.Name.Equals(story, StringComparison.OrdinalIgnoreCase));
                // A story missing from the model data gets a record whose bottom and top are both
                // the first beam's Z.
                if (info == null)
                    info = new PlanStory { Name = story, Bottom = beams[0].Z, Top = beams[0].Z };
                // Both end points of every beam, passed to StorySheet.
                var line = beams.SelectMany(b => new[] { new[] { b.X1, b.Y1 }, new[] { b.X2, b.Y2 } }).ToList();
                var mine = spans.Where(s => s.Beam.Story.Equals(story, StringComparison.OrdinalIgnoreCase)).ToList();
                // The callback captures set2 rather than set, so it holds this row's value and not
                // the single loop variable that later iterations change.
                var set2 = set;
                double[] box = PlanWalls.StorySheet(cad, members, info, story.ToUpperInvariant(), x, columnY,
                    10, Brand, Footer1, Footer2, sets[set2], false, true, (k, dx, dy) => {
                        if (set2 == 0) foreach (var b in beams) DrawBeam(ctx, b, dx, dy, labelled);
                        else {
                            foreach (var b in beams) BeamLines(cad, b, dx, dy);
                            foreach (var s in mine) {
                                if (set2 == 1) Added(cad, s, dx, dy); else Ties(cad, s, dx, dy);
                            }
                        }
                    }, line);
                // شمارش و گزارش برای هر طبقه فقط یک بار، در گروه نخست.
                if (set == 0) {
                    WallsDrawn += members.WallsOf(story).Count;
                    ColumnsDrawn += members.ColumnsOf(story).Count;
                    drawn++;
                    ctx.Log("پلان\u200Cهای تیرِ " + story + " — " + beams.Count + " تیر، سه برگه");
                }
                // The next sheet starts 2840 right of this sheet's right edge, box[2], while
                // box[1] is read as its bottom. Example: a sheet ending at x = 15000 puts the next
                // one at 17840.
                x = box[2] + 2840;
                bottom = Math.Min(bottom, box[1]);
            }
            // ردیف بعدی زیر پایین‌ترین برگهٔ این ردیف آغاز می‌شود.
            maxBottom = Math.Max(maxBottom, x - 2840);
            columnY = bottom - 2840;
        }
        // Adding 2840 back turns the next row's start into the lowest sheet bottom reached.
        return new PlanExtent { Drawn = drawn, Width = Math.Max(0, maxBottom), Bottom = columnY + 2840 };
    }

    /// <summary>
    /// دو لبهٔ تیر را در پلان می‌کشد.
    /// </summary>
    private static void BeamLines(ICad cad, PlanBeam beam, double dx, double dy) {
        double length = beam.Length;
        // Zero-length beams are skipped because the unit normal divides by the length.
        if (length <= 0) return;
        // Unit normal, the beam direction turned 90° counterclockwise. Example: a beam from (0,0)
        // to (1000,0) with plan width 300 gives normal (0,1) and edges at y = 150 and y = -150.
        double nx = -(beam.Y2 - beam.Y1) / length;
        double ny = (beam.X2 - beam.X1) / length;
        double half = beam.PlanWidth / 2.0;
        cad.Layer("FORG_BEAM", 2);

        cad.Line(beam.X1 + dx + nx * half, beam.Y1 + dy + ny * half, beam.X2 + dx + nx * half, beam.Y2 + dy + ny * half);
        cad.Line(beam.X1 + dx - nx * half, beam.Y1 + dy - ny * half, beam.X2 + dx - nx * half, beam.Y2 + dy - ny * half);
    }

    /// <summary>
    /// نوشته‌ای را موازی راستای تیر، در کسر f از طول و فاصلهٔ off از محور آن، می‌نویسد؛
    /// نوشته هرگز وارونه نمی‌شود.
    /// </summary>
    private static void Along(ICad cad, PlanBeam b, double f, double off, string text, double h, double dx, double dy) {
        double length = b.Length;
        if (length <= 0 || string.IsNullOrEmpty(text)) return;
        double ux = (b.X2 - b.X1) / length, uy = (b.Y2 - b.Y1) / length;
        double angle = Math.Atan2(uy, ux) * 180.0 / Math.PI, x = b.X1, y = b.Y1;
        // Directions pointing left, and straight down, are reversed so text reads left to right or
        // bottom to top. Starting from the other end with f replaced by 1 - f keeps the same point
        // on the beam. Example: a beam from (1000,0) to (0,0) with f = 0.18 anchors at x = 820
        // either way.
        if (angle > 90.0001 || angle < -89.9999) {
            angle += angle > 0 ? -180 : 180;
            ux = -ux; uy = -uy;
            x = b.X2; y = b.Y2; f = 1.0 - f;
        }
        // A positive off lies left of the reading direction, which puts it above the text.
        double nx = -uy, ny = ux;
        double cx = x + ux * length * f + nx * off;
        double cy = y + uy * length * f + ny * off;
        // Width is estimated at 0.75 text heights per character so the anchor can move back half a
        // width and centre the text on the point.
        double width = text.Length * h * 0.75;
        object label = cad.Text(text, cx - ux * width / 2 + dx, cy - uy * width / 2 + dy, h);
        if (label != null && Math.Abs(angle) > 0.01) {
            // If setting the rotation fails, the error is ignored and the text stays horizontal.
            try { cad.Set(label, "Rotation", angle * Math.PI / 180.0); } catch { }
        }
    }

    /// <summary>
    /// برچسب آرماتورهای افزودهٔ بالا و پایین تیر را می‌نویسد.
    /// </summary>
    private static void Added(ICad cad, FrameSpan s, double dx, double dy) {
        PlanBeam b = s.Beam;
        // Top-bar labels sit 120 beyond the positive-normal edge. Bottom-bar labels go on the
        // other side, one text height further out, so the text's top rather than its base is at
        // that distance.
        double h = 160, off = b.PlanWidth / 2 + 120;
        // The length note is a quarter of the span for end bars and 0.6 of it for the mid-span
        // bottom bar, divided by ten and rounded. Example: a 6000 span gives (L=150) and (L=360).
        string reach = " (L=" + Math.Round(s.Length * 0.25 / 10.0) + ")", chain = " (L=" + Math.Round(s.Length * 0.6 / 10.0) + ")";
        cad.Layer("FORG_BAR_TOP_TEXT", 4);
        var top = new List<KeyValuePair<double, string>>();
        // End bars go at 0.18 and 0.82 of the length and the middle bottom bar at 0.5. A position
        // is added only when its Added group exists and reports Any.
        if (s.TopLeft != null && s.TopLeft.Added != null && s.TopLeft.Added.Any) top.Add(new KeyValuePair<double, string>(0.18, s.TopLeft.Added.Label + " TOP" + reach));
        if (s.TopRight != null && s.TopRight.Added != null && s.TopRight.Added.Any) top.Add(new KeyValuePair<double, string>(0.82, s.TopRight.Added.Label + " TOP" + reach));
        AlongRows(cad, b, top, off, 1, h, dx, dy);

        cad.Layer("FORG_BAR_BOT_TEXT", 3);
        var bottom = new List<KeyValuePair<double, string>>();
        if (s.BottomLeft != null && s.BottomLeft.Added != null && s.BottomLeft.Added.Any) bottom.Add(new KeyValuePair<double, string>(0.18, s.BottomLeft.Added.Label + " BOT" + reach));
        if (s.BottomMid != null && s.BottomMid.Added != null && s.BottomMid.Added.Any) bottom.Add(new KeyValuePair<double, string>(0.5, s.BottomMid.Added.Label + " BOT" + chain));
        if (s.BottomRight != null && s.BottomRight.Added != null && s.BottomRight.Added.Any) bottom.Add(new KeyValuePair<double, string>(0.82, s.BottomRight.Added.Label + " BOT" + reach));
        // sign -1 makes extra rows step away from the beam on the bottom side.
        AlongRows(cad, b, bottom, -off - h, -1, h, dx, dy);
    }
    /// <summary>
    /// نوشته‌های موازی تیر را در ردیف‌هایی می‌چیند تا روی هم نیفتند.
    /// </summary>
    private static void AlongRows(ICad cad, PlanBeam b, List<KeyValuePair<double, string>> items, double off, double sign, double h, double dx, double dy) {
        double length = b.Length;
        if (length <= 0) return;
        var used = new List<double>();
        // Labels are placed in order along the beam, so each row only needs the end of its last
        // label.
        foreach (var p in items.OrderBy(q => q.Key)) {
            // Width is estimated at 0.85 text heights per character, and the label is centred on
            // its fraction of the length.
            double width = p.Value.Length * h * 0.85, start = p.Key * length - width / 2;
            // نخستین ردیفی که تا آغاز این نوشته آزاد است.
            int rank = 0;
            while (rank < used.Count && used[rank] + h * 0.6 > start) rank++;
            if (rank == used.Count) used.Add(0);
            used[rank] = start + width;
            Along(cad, b, p.Key, off + sign * rank * h * 1.65, p.Value, h, dx, dy);
        }
    }

    /// <summary>
    /// مرز ناحیهٔ بحرانی و برچسب فاصلهٔ خاموت‌ها را می‌کشد.
    /// </summary>
    private static void Ties(ICad cad, FrameSpan s, double dx, double dy) {
        PlanBeam b = s.Beam;
        double length = b.Length;
        // Spans with no stirrup diameter get no tie marks.
        if (length <= 0 || s.StirrupDiameter <= 0) return;
        double h = 120, off = b.PlanWidth / 2 + 50;
        cad.Layer("FORG_TIE", 8);
        double ux = (b.X2 - b.X1) / length, uy = (b.Y2 - b.Y1) / length;
        double nx = -uy, ny = ux, reach = b.PlanWidth / 2 + 80;
        // Cross lines mark the end of each critical zone, measured from both beam ends and
        // reaching 80 past each edge. They are drawn only when the two zones do not overlap.
        if (s.CriticalLength > 0 && s.CriticalLength * 2 < length)
            foreach (double t in new[] { s.CriticalLength, length - s.CriticalLength })
                cad.Line(b.X1 + ux * t + nx * reach + dx, b.Y1 + uy * t + ny * reach + dy,
                    b.X1 + ux * t - nx * reach + dx, b.Y1 + uy * t - ny * reach + dy);
        // %%c نماد قطر در متن CAD است.
        string mark = "%%c" + ((int)Math.Round(s.StirrupDiameter)).ToString(CultureInfo.InvariantCulture);
        var items = new List<KeyValuePair<double, string>>();
        if (s.CriticalSpacing > 0) {
            // Each critical label sits 0.02 past the middle of its zone, no further than 0.20 from
            // its end. Example: length 6000 and critical length 1000 give about 0.103 and 0.897.
            items.Add(new KeyValuePair<double, string>(Math.Min(0.20, s.CriticalLength / length / 2 + 0.02), mark + "@" + DrawingUnits.Spacing(s.CriticalSpacing)));
            items.Add(new KeyValuePair<double, string>(Math.Max(0.80, 1 - s.CriticalLength / length / 2 - 0.02), mark + "@" + DrawingUnits.Spacing(s.CriticalSpacing)));
        }
        if (s.NormalSpacing > 0)
            items.Add(new KeyValuePair<double, string>(0.50, mark + "@" + DrawingUnits.Spacing(s.NormalSpacing)));
        AlongRows(cad, b, items, off, 1, h, dx, dy);
    }
    private static void DrawBeam(ControlContext ctx, PlanBeam beam, double dx, double dy, FramingOptions options) {
        ICad cad = ctx.Cad;
        double x1 = beam.X1 + dx, y1 = beam.Y1 + dy, x2 = beam.X2 + dx, y2 = beam.Y2 + dy;
        double length = beam.Length;
        if (length <= 0) return;
        // عمود بر راستای تیر — تیر مورب را در لایهٔ دیگر می‌کشد.
        double nx = -(y2 - y1) / length, ny = (x2 - x1) / length;
        double half = beam.PlanWidth / 2;
        // Beams with direction D go on the warning layer; all others go on the beam layer.
        if (beam.Direction == "D") cad.Layer("FORG_WARNING", 1);
        else cad.Layer("FORG_BEAM", 2);
        cad.Line(x1 + nx * half, y1 + ny * half, x2 + nx * half, y2 + ny * half);
        cad.Line(x1 - nx * half, y1 - ny * half, x2 - nx * half, y2 - ny * half);
        // Beams shorter than the minimum labelled span get edges but no label.
        if (length < options.MinimumLabelledSpan) return;
        double height = options.TextHeight;
        double mx = (x1 + x2) / 2, my = (y1 + y2) / 2;
        string label = beam.Label + " " + beam.SizeLabel;
        // Width is estimated at 0.62 text heights per character.
        double width = label.Length * height * 0.62;
        double ux = (x2 - x1) / length, uy = (y2 - y1) / length;
        // برچسب وارونه نوشته نمی‌شود.
        double angle = beam.AngleDeg;
        // The angle comes from beam.AngleDeg. Past ±90 it is turned by 180, and direction and
        // normal reverse with it. Example: -135 becomes 45, and 135 becomes 315, the same
        // orientation as -45.
        if (angle > 90 || angle < -90) {
            angle += 180;
            ux = -ux; uy = -uy;
            nx = -nx; ny = -ny;
        }
        // The normal follows the reading direction, so the label always lies above the beam as
        // read, 0.4 text heights clear of the edge.
        double tx = mx - ux * width / 2 + nx * (half + height * 0.4);
        double ty = my - uy * width / 2 + ny * (half + height * 0.4);
        cad.Layer("FORG_ELEMENT_CAP", 6);
        object text = cad.Text(label, tx, ty, height);
        if (Math.Abs(angle) > 0.01) cad.Set(text, "Rotation", angle * Math.PI / 180.0);
    }

    private static void DrawGrid(ICad cad, List<GridLine> grid, double[] box, double dx, double dy, FramingOptions options) {
        // Grid lines extend six text heights past the offset box, and bulbs have a radius of 1.4
        // text heights.
        double overhang = options.TextHeight * GridOverhangRatio, bulbR = options.TextHeight * BulbRadiusRatio;
        double left = box[0] + dx - overhang, right = box[2] + dx + overhang;
        double bottom = box[1] + dy - overhang, top = box[3] + dy + overhang;
        foreach (GridLine g in grid) {
            cad.Layer("FORG_GRID", 8);
            double cx, cy;
            if (g.AlongX) {
                double xx = g.Ordinate + dx;
                // Lines falling outside the extended box are left out.
                if (xx < left || xx > right) continue;
                cad.Line(xx, bottom, xx, top);
                // Vertical lines get their bulb above the top end; horizontal lines get theirs
                // left of the left end.
                cx = xx; cy = top + bulbR;
            } else {
                double yy = g.Ordinate + dy;
                if (yy < bottom || yy > top) continue;
                cad.Line(left, yy, right, yy);
                cx = left - bulbR; cy = yy;
            }
            // Grids without an Id get a line but no bulb.
            if (!string.IsNullOrWhiteSpace(g.Id)) {
                cad.Layer("FORG_GRID_BULB", 1);
                cad.Circle(cx, cy, bulbR);
                cad.Text(g.Id, cx - options.TextHeight * 0.3, cy - options.TextHeight * 0.5, options.TextHeight);
            }
        }
    }
    /// <summary>
    /// عنوان پلان و شمار تیرها در هر جهت.
    /// </summary>
    private static double DrawTitle(ICad cad, string story, IList<PlanBeam> beams, double[] box, double dx, double dy, FramingOptions options) {
        cad.Layer("FORG_TEXT", 7);
        // The title, 1.6 text heights tall, sits below the box by six text heights plus 2.5 title
        // heights.
        double titleHeight = options.TextHeight * 1.6, y = box[1] + dy - options.TextHeight * 6 - titleHeight * 2.5;
        cad.Text("FRAMING PLAN " + story + "   Scale 1:" + (int)options.Scale, box[0] + dx, y, titleHeight);
        // Beams are counted by Direction X, Y and D; the diagonal count appears only when it is
        // nonzero.
        int x = beams.Count(b => b.Direction == "X"), yCount = beams.Count(b => b.Direction == "Y"), diag = beams.Count(b => b.Direction == "D");
        string summary = "X: " + x + "   Y: " + yCount + (diag > 0 ? "   DIAGONAL: " + diag : "");
        double sy = y - options.TextHeight * 2;
        cad.Text(summary, box[0] + dx, sy, options.TextHeight);
        // Returns the summary line's y, so a caller can place more text below it.
        return sy;
    }
    private static double[] Bounds(List<PlanBeam> beams) {
        // Extents start inverted, so an empty list returns MaxValue/MinValue corners; each beam
        // end widens them by half its plan width.
        double x1 = double.MaxValue, y1 = double.MaxValue, x2 = double.MinValue, y2 = double.MinValue;
        foreach (PlanBeam b in beams) {
            double hw = b.PlanWidth / 2;
            x1 = Math.Min(x1, Math.Min(b.X1, b.X2) - hw); y1 = Math.Min(y1, Math.Min(b.Y1, b.Y2) - hw);
            x2 = Math.Max(x2, Math.Max(b.X1, b.X2) + hw); y2 = Math.Max(y2, Math.Max(b.Y1, b.Y2) + hw);
        }
        return new[] { x1, y1, x2, y2 };
    }
}
