using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

public static class BeamElevationDrawer
{
    /// <summary>Added top bar length as a share of its span.</summary>
    public const double AddedBarSpanRatio = 0.25;

    /// <summary>Added bottom midspan bar length as a share of its span.</summary>
    public const double MidAddedSpanRatio = 0.6;

    /// <summary>Sheet width over sheet height.</summary>
    public const double SheetAspect = 2.24;

    /// <summary>Key-plan width and height over text height.</summary>
    private const double KeyPlanWidthRatio = 33.3;
    private const double KeyPlanHeightRatio = 16.0;

    /// <summary>Bulge of an AutoCAD polyline arc spanning a quarter circle.</summary>
    private const double QuarterBulge = 0.41421356237309503;
    // One frame drawn as an elevation:
    //   beams of the frame laid end to end from left to right,
    //   continuous bars bottom and top, added bars with their cut lengths,
    //   stirrup zones, columns, section marks,
    //   and the frame header (name, continuous bars, added bar diameters).

    public static double LeftBlockWidth(BeamElevationOptions options)
    {
        return options.TextHeight * 40;
    }

    public static int Draw(
        ControlContext ctx,
        IList<BeamFrameLine> frames,
        double originY,
        BeamElevationOptions options)
    {
        // With no frames, nothing is written, not even the title.
        if (frames.Count == 0) return 0;

        ICad cad = ctx.Cad;
        double h = options.TextHeight;

        cad.Layer("FORG_TEXT", 7);
        cad.Text(
            "BEAM ELEVATIONS   Hor. Scale 1:" + (int)options.HorizontalScale +
            ",  Ver. Scale 1:" + (int)options.VerticalScale,
            0, originY + h * 2, h * 1.6);

        double top = originY - h * 15;
        int drawn = 0;
        double left = 0;
        List<List<BeamFrameLine>> columns = Columns(frames, options);

        // Every row takes the height of its tallest frame. Rows step down by that height plus the gap.
        int rows = columns.Count == 0 ? 0 : columns.Max(s => s.Count);
        double[] rowHeight = new double[rows];
        for (int t = 0; t < rows; t++)
        {
            foreach (List<BeamFrameLine> col in columns)
            {
                if (t >= col.Count) continue;
                double fh = FrameHeight(col[t], options);
                if (fh > rowHeight[t]) rowHeight[t] = fh;
            }
        }

        // Profile names number all frames in one series.
        int balloon = 0;
        // Names are assigned before any frame is drawn because DrawFrame, the key plan and the
        // beside sections read ProfileName. They run column by column, top to bottom.
        foreach (List<BeamFrameLine> col in columns)
            foreach (BeamFrameLine f in col)
                f.ProfileName = "BP" + (++balloon);

        foreach (List<BeamFrameLine> col in columns)
        {
            double yc = top;
            double width = 0;
            for (int t = 0; t < col.Count; t++)
            {
                DrawFrame(ctx, col[t], left, yc, options);
                double w = FrameWidth(col[t], options);
                if (w > width) width = w;
                // Each column steps by the row height, not by the frame's own height, so row t
                // starts at the same y in every column.
                yc -= rowHeight[t] + options.GapMm;
                drawn++;
            }

            // Must step exactly as BlockWidth does, or the block measured beforehand will not
            // match what is drawn.
            left += width + options.GapMm * 2;
        }

        ctx.Log("نماهای تیر کشیده‌شده: " + drawn + " در " + columns.Count + " ستونِ طبقه");
        return drawn;
    }

    /// <summary>
    /// Full vertical extent of one frame drawing, including section marks, zone notes,
    /// warnings, the span schedule and the sections drawn beside it.
    /// </summary>
    public static double FrameHeight(BeamFrameLine frame, BeamElevationOptions options)
    {
        if (frame.Spans.Count == 0) return 0;
        double h = options.TextHeight;
        int warnings = frame.Warnings.Count + frame.Spans.Sum(s => s.Warnings.Length);
        FrameLayout layout = Plan(frame, options);
        // Bottom is negative, measured down from the top edge. The added 6.4h holds the two rule
        // notes, and each warning line takes 1.4h, matching the text DrawFrame writes below
        // layout.Bottom.
        double height = -layout.Bottom + h * (6.4 + 1.4 * warnings);

        // Header row plus one row per span, each 1.9h high, plus 5h for the title and margins.
        // This matches the row count and row height in DrawSpanTable.
        double table = h * (1.9 * (frame.Spans.Count + 1) + 5);
        if (table > height) height = table;

        if (options.BesideSections != null)
        {
            var cuts = BeamSectionDrawer.CutsFor(frame);
            double beside = BeamSectionDrawer.BesideHeight(cuts, options.BesideSections)
                            - BeamSectionDrawer.TopPad(options.BesideSections);
            if (beside > height) height = beside;
        }

        // Covers the key plan. It starts 3h above HeaderY and falls 2.8 + 2.4 + 0.7 + 1.3 + 16 =
        // 23.2h, so it reaches 20.2h - HeaderY below the top edge. 24.5h - HeaderY leaves 4.3h
        // spare.
        double schedule = h * 24.5 - layout.HeaderY;
        if (schedule > height) height = schedule;
        // Above is the extent over the top edge, so the total runs from the header down to the
        // lowest item.
        return layout.Above + height;
    }

    /// <summary>Vertical plan of a frame: every height measured from the top edge.</summary>
    private static FrameLayout Plan(BeamFrameLine frame, BeamElevationOptions options)
    {
        double h = options.TextHeight;
        double stretch = options.DepthStretch;
        // All heights here are offsets from the top edge: positive above it, negative below.
        // BodyBottom follows the deepest span of the frame.
        var layout = new FrameLayout
        {
            Top = 0,
            BodyBottom = -frame.Spans.Max(s => s.Beam.T3) * stretch
        };
        BuildRuns(frame, layout.Runs);
        BuildZones(frame, layout.Zones, stretch);
        double middle = frame.TotalLength / 2;

        // ---- section marks, one per mark name, stacked so they never touch ----
        var marks = new HashSet<string>(StringComparer.Ordinal);
        var cutRows = new LabelRows(h * 1.4);
        foreach (BeamSectionDrawer.SectionCut cut in BeamSectionDrawer.CutsFor(frame).OrderBy(c => c.Station))
        {
            // Only the first station of each mark name is kept. Cuts and CutRows are filled
            // together, so their indices stay paired for DrawSectionCuts.
            if (!marks.Add(cut.Mark)) continue;
            layout.Cuts.Add(cut);
            layout.CutRows.Add(cutRows.Place(cut.Station - h * 0.3, BeamSectionDrawer.TextWidth(cut.Mark, h * 1.1)));
        }

        // ---- above the beam: marks, top added bar notes, anchorage note, header ----
        layout.MarkTopY = layout.Top + h * 0.7;
        // At least one mark row is always reserved, even when the frame has no section marks.
        layout.AddedTopY = layout.Top + h * (2.2 + 1.4 * Math.Max(cutRows.Count, 1));
        var topRows = new LabelRows(h * 3);
        // Placing in station order keeps the first-fit rows the same from one run to the next.
        foreach (AddedRun run in layout.Runs.Where(r => r.IsTop).OrderBy(r => r.From))
            run.Row = topRows.Place(LabelLeft(run, options, middle), LabelWidth(run, options));
        layout.AnchorageY = layout.AddedTopY + h * (3 * topRows.Count + 0.8);
        layout.HeaderY = layout.AnchorageY + h * 1.6;
        layout.Above = layout.HeaderY + h * 4.4;

        // ---- below the beam: marks, bottom added bar notes, zone lane, tie notes, balloons ----
        layout.MarkBotY = layout.BodyBottom - h * 1.8;
        layout.AddedBotY = layout.BodyBottom - h * (2 + 1.4 * Math.Max(cutRows.Count, 1));
        var bottomRows = new LabelRows(h * 3);
        foreach (AddedRun run in layout.Runs.Where(r => !r.IsTop).OrderBy(r => r.From))
            run.Row = bottomRows.Place(LabelLeft(run, options, middle), LabelWidth(run, options));
        layout.DimY = layout.AddedBotY - h * (3 * bottomRows.Count + 1.2);
        layout.ZoneY = layout.DimY - h * 1.6;

        var lengthRows = new LabelRows(h * 1.4);
        var tieRows = new LabelRows(h * 4.2);
        foreach (StirrupZone zone in layout.Zones)
        {
            double lengthWidth = BeamSectionDrawer.TextWidth(DrawingUnits.Zone(zone.To - zone.From), h * 0.9);
            zone.LengthRow = lengthRows.Place(zone.Centre - lengthWidth / 2, lengthWidth);
            double tieWidth = zone.Lines(TiePosition(options, zone)).Max(l => BeamSectionDrawer.TextWidth(l, h * 0.9));
            zone.TieRow = tieRows.Place(zone.Centre - tieWidth / 2, tieWidth);
        }

        layout.TieY = layout.ZoneY - h * (1.4 * lengthRows.Count + 1.2);
        layout.BalloonY = layout.TieY - h * (4.2 * tieRows.Count + 2);
        layout.Bottom = layout.BalloonY - h * 2.6;
        return layout;
    }

    /// <summary>Stacks labels so adjacent ones never share a row.</summary>
    private sealed class LabelRows
    {
        private readonly double _step;
        private readonly List<List<double[]>> _rows = new List<List<double[]>>();

        public LabelRows(double step)
        {
            _step = step;
        }

        public int Count
        {
            get { return _rows.Count; }
        }

        /// <summary>
        /// First-fit: a label goes into the lowest row where it overlaps nothing, and the call
        /// returns that row's offset (row index × step). For example, with step 3h, [0,10] takes
        /// row 0 and returns 0, while [5,15] overlaps it and takes row 1, returning 3h.
        /// </summary>
        public double Place(double left, double width)
        {
            // Each label is widened by 6% so neighbouring labels keep a small margin. The overlap
            // test is strict, so labels that only touch can share a row.
            double right = left + width * 1.06;
            for (int i = 0; i < _rows.Count; i++)
            {
                bool free = true;
                foreach (double[] existing in _rows[i])
                {
                    if (right > existing[0] && left < existing[1])
                    {
                        free = false;
                        break;
                    }
                }

                if (free)
                {
                    _rows[i].Add(new[] { left, right });
                    return _step * i;
                }
            }

            _rows.Add(new List<double[]> { new[] { left, right } });
            return _step * (_rows.Count - 1);
        }
    }

    /// <summary>One stirrup zone drawing with its tie text lines.</summary>
    private sealed class StirrupZone
    {
        public double From, To, Depth;
        public int Count;
        public double Diameter, Spacing;
        public string Note;
        public string Member;
        public string Story;
        public double LengthRow;
        public double TieRow;

        public double Centre
        {
            get { return (From + To) / 2; }
        }

        public string[] Lines(string position)
        {
            // Always three entries, so index 2 is the position line. DrawStirrupZones relies on
            // that index to pick the text layer, and empty entries are not drawn.
            if (Count <= 0 || Spacing <= 0)
                return new[] { "%%c" + (int)Diameter, string.Empty, string.Empty };
            return new[] { Count + "-Tie", "%%c" + (int)Diameter + "@" + DrawingUnits.Spacing(Spacing), string.IsNullOrEmpty(position) ? string.Empty : "pos." + position };
        }
    }

    /// <summary>Vertical plan of a frame: every height measured from the top edge.</summary>
    private sealed class FrameLayout
    {
        public readonly List<AddedRun> Runs = new List<AddedRun>();
        public readonly List<StirrupZone> Zones = new List<StirrupZone>();
        public readonly List<BeamSectionDrawer.SectionCut> Cuts = new List<BeamSectionDrawer.SectionCut>();
        public readonly List<double> CutRows = new List<double>();
        public double Top;
        public double BodyBottom;
        public double MarkTopY, AddedTopY, AnchorageY, HeaderY, Above;
        public double MarkBotY, AddedBotY, DimY, ZoneY, TieY, BalloonY;
        public double Bottom;
    }

    /// <summary>An added bar drawing: the run it lies in and the row its text takes.</summary>
    public class AddedRun
    {
        public double From, To;
        public BarRun Bars;
        public bool IsTop;
        public bool AtSupport;
        public bool HookStart, HookEnd;
        public double Row;

        /// <summary>Number of hooked ends.</summary>
        public int Hooks
        {
            get { return (HookStart ? 1 : 0) + (HookEnd ? 1 : 0); }
        }

        public double Length
        {
            get { return To - From; }
        }

        public double Centre
        {
            get { return (From + To) / 2; }
        }

        public string Note
        {
            get
            {
                string note = IsTop ? "TOP ADDED AT SUPPORT"
                    : AtSupport ? "BOTTOM ADDED AT SUPPORT"
                    : "BOTTOM ADDED AT MIDSPAN";
                return Hooks > 0 ? note + ", 90 DEG HOOK IN COLUMN CORE" : note;
            }
        }
    }

    private static double LabelWidth(AddedRun run, BeamElevationOptions options)
    {
        return BeamSectionDrawer.TextWidth(run.Bars.Label + "(L=" + options.Units.Cut(run.Length) + ")", options.TextHeight * 0.9);
    }

    /// <summary>Left end of a label: right of its bar in the left half, left of it in the right half.</summary>
    private static double LabelLeft(AddedRun run, BeamElevationOptions options, double middle)
    {
        // Must mirror Leader's text placement: the leader run plus 0.4 × the 0.9h text height.
        // Otherwise the planned rows would not match where the text lands.
        double run2 = LeaderRun(options) + options.TextHeight * 0.9 * 0.4;
        double w = LabelWidth(run, options);
        return run.Centre <= middle ? run.Centre + run2 : run.Centre - run2 - w;
    }

    private static double LeaderRun(BeamElevationOptions options)
    {
        return options.TextHeight * 1.8;
    }

    /// <summary>Draws one frame and returns its height.</summary>
    private static double DrawFrame(ControlContext ctx, BeamFrameLine frame, double originX, double top, BeamElevationOptions options)
    {
        ICad cad = ctx.Cad;
        double h = options.TextHeight;
        double stretch = options.DepthStretch;
        double leftOrigin = originX;
        // The left block reserved for the key plan is 40h wide, and the key plan uses 33.3h of it.
        originX += LeftBlockWidth(options);

        double maxBeamHeight = frame.Spans.Max(s => s.Beam.T3) * stretch;
        double bodyBottom = top - maxBeamHeight;
        FrameLayout layout = Plan(frame, options);

        // LabelIndex is reset to the span's position on every draw.
        for (int i = 0; i < frame.Spans.Count; i++) frame.Spans[i].LabelIndex = i;

        // ---- beam outlines ----
        cad.Layer("FORG_BEAM", 2);
        foreach (FrameSpan span in frame.Spans)
        {
            double x = originX + span.Offset;
            double beamHeight = span.Beam.T3 * stretch;
            cad.Rectangle(x, top - beamHeight, x + span.Length, top);
        }

        // ---- continuous bars, top then bottom, over the full length of the frame ----
        DrawContinuousBars(cad, frame, originX, top, options);

        // ---- splice laps along the continuous bars ----
        DrawSplices(cad, frame, originX, top, options);

        // ---- development length note at the start of the continuous top bar ----
        DrawAnchorage(cad, frame, originX, top, options, layout);

        // ---- section cut marks, top then bottom of the elevation ----
        DrawSectionCuts(cad, frame, originX, top, bodyBottom, options, layout);

        // ---- added bars with their cut lengths ----
        DrawAddedBars(cad, frame, originX, top, options, layout);

        // ---- stirrup zones with their tie texts ----
        DrawStirrupZones(cad, frame, originX, top, options, layout);

        // ---- columns ----
        DrawColumns(cad, frame, originX, top, bodyBottom, options);

        // ---- span names ----
        DrawSpanNames(cad, frame, originX, top, options);

        // ---- the span number of each span in a circle ----
        DrawSpanBalloons(cad, frame, originX, top, options, layout);
        // The table starts 6h right of the beam end, and the beside sections add their width plus
        // 4h. FrameWidth adds the same amounts.
        double tableLeft = originX + frame.TotalLength + h * 6;

        // ---- sections drawn beside the elevation ----
        if (options.BesideSections != null)
        {
            double besideWidth = BeamSectionDrawer.DrawBeside(
                ctx, BeamSectionDrawer.CutsFor(frame), frame.ProfileName, tableLeft, top, options.BesideSections);
            tableLeft += besideWidth + h * 4;
        }

        DrawSpanTable(cad, frame, tableLeft, top, options);

        // ---- frame header ----
        DrawHeader(ctx, cad, frame, originX, top, options, layout);

        // ---- key plan: the story's beams in plan with this frame's beams drawn thick ----
        DrawKeyPlan(ctx, frame, leftOrigin, top, options, layout);

        // ---- warnings ----
        double warnY = top + layout.Bottom - h * 1.4;
        cad.Layer("FORG_WARNING", 1);
        foreach (string w in frame.Warnings)
        {
            cad.Text("! " + w, originX, warnY, h * 0.9);
            warnY -= h * 1.4;
        }

        foreach (FrameSpan span in frame.Spans)
        {
            foreach (string w in span.Warnings)
            {
                cad.Text("! " + span.Beam.Label + "  " + w, originX, warnY, h * 0.85);
                warnY -= h * 1.4;
            }
        }

        // ---- the bar rules notes ----
        cad.Layer("FORG_TEXT", 7);
        // The rule notes follow the warnings, 1.4h apart, within the 6.4h that FrameHeight allows.
        cad.Text("ADDED BAR CUT-OFF = MAX(0.25L + MAX(d, 12db, Ln/16) PER 9-11-6-3-4, LAST ETABS STATION NEEDING IT + EXTENSION PER 9-11-6-2-3)", originX, warnY, h * 0.85);
        warnY -= h * 1.4;
        if (frame.LapLength > 0)
            cad.Text("LAP " + options.Units.ShortWithUnit(frame.LapLength) + " = 1.3Ld (CLASS B, 9-21-4-2-1)   /   LAPS: TOP AT MIDSPAN, BOTTOM AT L/3 AND 2L/3 - NONE INSIDE THE JOINT OR THE 2h END ZONE - CLASS B PER 9-11-6-6-5 AND 9-11-6-6-6", originX, warnY, h * 0.85);

        // The height is measured again instead of from what was drawn, so it always equals what
        // Draw reserved for the row.
        return FrameHeight(frame, options);
    }

    /// <summary>
    /// The key plan above the frame: story label, profile name, scales, then the story's
    /// beams in plan with a column stub at every node and this frame's beams drawn thick.
    /// </summary>
    private static void DrawKeyPlan(ControlContext ctx, BeamFrameLine frame, double left, double top, BeamElevationOptions options, FrameLayout layout)
    {
        ICad cad = ctx.Cad;
        double h = options.TextHeight;
        double width = h * KeyPlanWidthRatio;
        double y = top + layout.HeaderY + h * 3;

        // ---- story name and level ----
        cad.Layer("FORG_DIM", 1);
        cad.Text(StoryLabel(frame), left, y, h * 1.6);
        y -= h * 2.8;

        cad.Layer("FORG_BEAM", 2);
        DrawingStyle.Use(ctx, true);
        cad.Text("Beam Profile " + (frame.ProfileName ?? "-"), left, y, h * 2);
        DrawingStyle.Use(ctx, false);
        y -= h * 2.4;

        cad.Layer("FORG_TEXT", 7);
        cad.Text("Hor. Scale 1:" + (int)options.HorizontalScale + ",  Ver. Scale 1:" + (int)options.VerticalScale, left, y, h);

        // ---- the plan of the story's beams ----
        cad.Layer("FORG_DIM", 1);
        double baseline = y - h * 0.7;
        Bar(cad, new[] { left, baseline, left + width, baseline }, h * 0.08);

        List<PlanBeam> all = StoryBeamsOf(frame, options);
        // The title and baseline are already drawn when the story has no beams.
        if (all.Count == 0) return;

        double minX = all.Min(b => Math.Min(b.X1, b.X2));
        double maxX = all.Max(b => Math.Max(b.X1, b.X2));
        double minY = all.Min(b => Math.Min(b.Y1, b.Y2));
        double maxY = all.Max(b => Math.Max(b.Y1, b.Y2));
        // The extents are at least 1, so a story whose beams lie on one line still gives a finite
        // scale.
        double span = Math.Max(maxX - minX, 1);
        double spany = Math.Max(maxY - minY, 1);
        double zone = h * KeyPlanHeightRatio;
        // One scale for both axes keeps the plan undistorted, and the offsets below centre it in
        // the width × zone box.
        double scale = Math.Min(width / span, zone / spany);
        double ay = baseline - h * 1.3;
        double x0 = left + (width - span * scale) / 2;
        double y0 = ay - zone + (zone - spany * scale) / 2;

        cad.Layer("FORG_DIM", 1);
        foreach (PlanBeam b in all)
            cad.Line(x0 + (b.X1 - minX) * scale, y0 + (b.Y1 - minY) * scale, x0 + (b.X2 - minX) * scale, y0 + (b.Y2 - minY) * scale);

        cad.Layer("FORG_SOLID", 8);
        double stub = h * 0.5;
        var drawn = new HashSet<string>(StringComparer.Ordinal);
        foreach (PlanBeam b in all)
            foreach (double[] end in new[] { new[] { b.X1, b.Y1 }, new[] { b.X2, b.Y2 } })
            {
                // Ends are keyed to the nearest 100 units, so nearly coincident nodes get one
                // stub. For example, 4960 and 5040 both key to 50.
                string key = (int)Math.Round(end[0] / 100.0) + "," + (int)Math.Round(end[1] / 100.0);
                if (!drawn.Add(key)) continue;
                double cx = x0 + (end[0] - minX) * scale;
                double cy = y0 + (end[1] - minY) * scale;
                Bar(cad, new[] { cx - stub / 2, cy, cx + stub / 2, cy }, stub);
            }

        // This frame's beams are drawn last and thicker, so they show over the other beams and the
        // stubs.
        cad.Layer("FORG_BEAM", 2);
        foreach (FrameSpan s in frame.Spans)
            Bar(cad, new[] { x0 + (s.Beam.X1 - minX) * scale, y0 + (s.Beam.Y1 - minY) * scale, x0 + (s.Beam.X2 - minX) * scale, y0 + (s.Beam.Y2 - minY) * scale }, h * 0.35);
    }

    /// <summary>Story name and level of the first beam of the frame.</summary>
    private static string StoryLabel(BeamFrameLine frame)
    {
        string name = (frame.Story ?? string.Empty).ToUpperInvariant();
        if (frame.Spans.Count == 0) return name;
        double z = frame.Spans[0].Beam.Z;
        // Z is divided by 10 and shown in cm, so 3200 reads "+320cm".
        return name + ", EL:" + (z < 0 ? "-" : "+") + Math.Abs(Math.Round(z / 10.0)) + "cm";
    }

    /// <summary>
    /// Every beam of the story when the options carry them, otherwise the beams of this frame.
    /// </summary>
    private static List<PlanBeam> StoryBeamsOf(BeamFrameLine frame, BeamElevationOptions options)
    {
        List<PlanBeam> rows;
        // The frame's own beams are used when the options have no beams for the story or the list
        // is empty.
        if (options.StoryBeams != null && frame.Story != null
            && options.StoryBeams.TryGetValue(frame.Story, out rows) && rows != null && rows.Count > 0)
            return rows;
        return frame.Spans.Select(s => s.Beam).ToList();
    }

    /// <summary>Columns at each node of the frame with hatching and a dashed centre line.</summary>
    private static void DrawColumns(ICad cad, BeamFrameLine frame, double originX, double top, double bodyBottom, BeamElevationOptions options)
    {
        double h = options.TextHeight;
        double above = h * 2.6;
        double below = h * 1.6;

        // Column half width = max(half the beam depth, 200) / 2.
        var columns = new List<double[]>();
        foreach (FrameSpan s in frame.Spans)
            columns.Add(new[] { s.Offset, Math.Max(s.Beam.T3 * 0.5, 200) / 2 });
        // The last span's end adds the closing column, giving spans + 1 columns. Every frame drawn
        // has at least one span.
        FrameSpan last = frame.Spans[frame.Spans.Count - 1];
        columns.Add(new[] { last.Offset + last.Length, Math.Max(last.Beam.T3 * 0.5, 200) / 2 });

        foreach (double[] c in columns)
        {
            double x = originX + c[0];
            double half = c[1];
            cad.Layer("FORG_COLUMN", 2);
            Bar(cad, new[] { x - half, bodyBottom - below, x - half, top + above, x + half, top + above, x + half, bodyBottom - below, x - half, bodyBottom - below }, BarWidth(options) * 0.5);

            // diagonal hatch inside the column
            cad.Layer("FORG_HATCH", 8);
            double yb = bodyBottom - below;
            double yt = top + above;
            double step = h * 3.5;
            int lines = 0;
            // Each hatch line rises by the column width at 45°, capped at the column top. There
            // are at most 8 lines, 3.5h apart.
            for (double y = yb; y < yt && lines < 8; lines++)
            {
                double ye = Math.Min(y + half * 2, yt);
                cad.Line(x - half, y, x - half + (ye - y), ye);
                y += step;
            }
        }

        // A dashed centre line of every column.
        cad.Layer("FORG_GRID", 8);
        foreach (double[] c in columns)
        {
            double x = originX + c[0];
            Dashed(cad, x, top + above + h * 0.6, x, bodyBottom - below - h * 0.6, h * 0.7);
        }
    }

    /// <summary>Span name (beam label and section) centred in its span where it fits.</summary>
    private static void DrawSpanNames(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options)
    {
        double h = options.TextHeight;
        double ratio = options.DepthStretch;
        double nameHeight = h * 0.9;

        cad.Layer("FORG_BEAM", 2);
        foreach (FrameSpan span in frame.Spans)
        {
            string name = span.Beam.Label + ":" + options.Units.Section(span.Beam.T2, span.Beam.T3);
            double w = BeamSectionDrawer.TextWidth(name, nameHeight);
            // A name wider than 90% of its span is left out instead of running into the next span.
            if (w > span.Length * 0.9) continue;

            double x = originX + span.Offset + (span.Length - w) / 2;
            double y = top - span.Beam.T3 * ratio / 2 - nameHeight * 0.4;
            cad.Text(name, x, y, nameHeight);
        }
    }

    private static void DrawSpanBalloons(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options, FrameLayout layout)
    {
        // A circle with the span number at the middle of each span, below the elevation.
        double h = options.TextHeight;
        double r = h * 1.1;
        double y = top + layout.BalloonY;
        for (int i = 0; i < frame.Spans.Count; i++)
        {
            FrameSpan span = frame.Spans[i];
            double x = originX + span.Offset + span.Length / 2;
            cad.Layer("FORG_ELEMENT_CAP", 6);
            cad.Circle(x, y, r);
            string num = (i + 1).ToString();
            cad.Text(num, x - num.Length * h * 0.31, y - h * 0.42, h);
        }
    }

    /// <summary>
    /// The span schedule rows: section, span, added bars, stirrups and the skew note.
    /// </summary>
    private static List<string[]> SpanTableRows(BeamFrameLine frame, BeamElevationOptions options)
    {
        var rows = new List<string[]>();
        // The header row comes first, so rows[0].Length gives the column count used for the widths
        // and grid.
        rows.Add(new[] { "NO", "BEAM", "SECTION", "SPAN", "TOP ADD", "BOT ADD", "STIRRUPS", "NOTE" });
        for (int i = 0; i < frame.Spans.Count; i++)
        {
            FrameSpan s = frame.Spans[i];
            rows.Add(new[] {
                (i + 1).ToString(),
                s.Beam.Label,
                options.Units.Section(s.Beam.T2, s.Beam.T3),
                DrawingUnits.Span(s.Length),
                Added(s.TopLeft.Added, s.TopRight.Added, options),
                (s.BottomMid.Added.Any ? s.BottomMid.Added.Label + " L=" + options.Units.Cut(s.BottomAddedLength) : "-")
                    + ((s.BottomLeft.Added.Any || s.BottomRight.Added.Any)
                        ? " + SUP " + Added(s.BottomLeft.Added, s.BottomRight.Added, options) : ""),
                s.TotalStirrups + "%%c" + (int)s.StirrupDiameter,
                s.IsSkew ? "SKEW " + s.SkewAngle.ToString("0") : ""
            });
        }

        return rows;
    }

    private static double[] SpanTableColumns(List<string[]> rows, BeamElevationOptions options)
    {
        double h = options.TextHeight * 0.9;
        int n = rows[0].Length;
        var widths = new double[n];
        foreach (string[] row in rows)
            for (int c = 0; c < n; c++)
                widths[c] = Math.Max(widths[c], BeamSectionDrawer.TextWidth(row[c], h));
        return widths;
    }

    private static double SpanTableWidth(List<string[]> rows, BeamElevationOptions options)
    {
        double h = options.TextHeight * 0.9;
        // Each column adds 1.4 × 0.9h of padding. DrawSpanTable's pad * 1.4 uses the same figure,
        // so the grid matches this width.
        return SpanTableColumns(rows, options).Sum() + rows[0].Length * h * 1.4;
    }

    // ---------------- horizontal placement of frame drawings ---------------

    /// <summary>Total width of all frame drawings stacked in columns with gap between columns.</summary>
    public static double BlockWidth(IList<BeamFrameLine> frames, BeamElevationOptions options)
    {
        double total = 0;
        foreach (List<BeamFrameLine> col in Columns(frames, options))
            total += col.Max(f => FrameWidth(f, options)) + options.GapMm * 2;
        return total;
    }

    /// <summary>
    /// Total height of all frame drawings: each row takes the height of its tallest frame plus the gap.
    /// </summary>
    public static double BlockHeight(IList<BeamFrameLine> frames, BeamElevationOptions options)
    {
        List<List<BeamFrameLine>> columns = Columns(frames, options);
        if (columns.Count == 0) return 0;
        int rows = columns.Max(c => c.Count);
        double height = 0;
        for (int t = 0; t < rows; t++)
        {
            double tallest = 0;
            foreach (List<BeamFrameLine> col in columns)
                if (t < col.Count) tallest = Math.Max(tallest, FrameHeight(col[t], options));
            // The gap is also added after the last row, as in Draw.
            height += tallest + options.GapMm;
        }

        return height;
    }

    /// <summary>
    /// The sheet layout: frames group by story, each story fills columns of a fixed count
    /// chosen so the whole block comes near the sheet aspect, and a long story wraps into a
    /// new column beside it. Columns keep their story order.
    /// </summary>
    public static List<List<BeamFrameLine>> Columns(IList<BeamFrameLine> frames, BeamElevationOptions options)
    {
        // Frames with no spans are dropped here, so every frame drawn later has at least one span.
        // A null story groups with an empty one, and story names are compared ignoring case.
        var stories = frames.Where(f => f.Spans.Count > 0)
            .GroupBy(f => f.Story ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.ToList())
            .ToList();
        List<BeamFrameLine> sorted = stories.SelectMany(g => g).ToList();
        if (sorted.Count == 0) return new List<List<BeamFrameLine>>();

        int perColumn = sorted.Count;
        if (sorted.Count > 1)
        {
            double w = sorted.Average(f => FrameWidth(f, options) + options.GapMm * 2);
            double h = sorted.Average(f => FrameHeight(f, options) + options.GapMm);
            // Aim for a block near SheetAspect. With r frames per column and about n / r columns,
            // the block is about (n / r)·w wide and r·h high. Setting that ratio to SheetAspect
            // gives r = sqrt(n·w / (SheetAspect·h)). For example, 12 frames with w = 30000 and h =
            // 5000 give sqrt(360000 / 11200) ≈ 5.67, so 6 per column.
            if (h > 0 && w > 0)
                perColumn = (int)Math.Round(Math.Sqrt(sorted.Count * w / (SheetAspect * h)));
            if (perColumn < 1) perColumn = 1;
            if (perColumn > sorted.Count) perColumn = sorted.Count;
        }

        var columns = new List<List<BeamFrameLine>>();
        // Every story starts a new column, so a story shorter than perColumn leaves a short
        // column. A story longer than perColumn wraps into further columns beside it.
        foreach (List<BeamFrameLine> story in stories)
            for (int i = 0; i < story.Count; i += perColumn)
                columns.Add(story.Skip(i).Take(perColumn).ToList());
        return columns;
    }

    /// <summary>Outer width of a frame drawing laid on one line, the same measure BlockWidth uses.</summary>
    public static double FrameWidth(BeamFrameLine frame, BeamElevationOptions options)
    {
        if (frame.Spans.Count == 0) return 0;
        List<string[]> rows = SpanTableRows(frame, options);
        double beside = options.BesideSections == null
            ? 0
            : BeamSectionDrawer.BesideWidth(BeamSectionDrawer.CutsFor(frame), options.BesideSections) + options.TextHeight * 4;
        return LeftBlockWidth(options) + frame.TotalLength + options.TextHeight * 6 + beside + SpanTableWidth(rows, options);
    }

    private static void DrawSpanTable(ICad cad, BeamFrameLine frame, double left, double top, BeamElevationOptions options)
    {
        double h = options.TextHeight;
        double pad = h * 0.9;
        double row = h * 1.9;
        List<string[]> rows = SpanTableRows(frame, options);
        int cols = rows[0].Length;
        double[] widths = SpanTableColumns(rows, options);
        double width = SpanTableWidth(rows, options);

        cad.Layer("FORG_LISTOFER", 8);
        double y = top;
        // rows + 1 horizontal lines and cols + 1 vertical lines close the grid.
        for (int r = 0; r <= rows.Count; r++)
            cad.Line(left, y - row * r, left + width, y - row * r);
        double x = left;
        for (int c = 0; c <= cols; c++)
        {
            cad.Line(x, y, x, y - row * rows.Count);
            if (c < cols) x += widths[c] + pad * 1.4;
        }

        cad.Layer("FORG_ELEMENT_CAP", 6);
        cad.Text("FRAME " + frame.Name + " - SPAN SCHEDULE", left, y + h * 0.8, h);

        for (int r = 0; r < rows.Count; r++)
        {
            cad.Layer(r == 0 ? "FORG_LISTOFER" : "FORG_LISTOFER_TEXT",
                r == 0 ? 8 : 7);
            x = left;
            for (int c = 0; c < cols; c++)
            {
                string text = rows[r][c] ?? string.Empty;
                double cell = widths[c] + pad * 1.4;
                if (text.Length > 0)
                    cad.Text(text, x + (cell - BeamSectionDrawer.TextWidth(text, pad)) / 2, y - row * r - row * 0.7, pad);
                x += cell;
            }
        }
    }

    private static string Added(BarRun left, BarRun right, BeamElevationOptions options)
    {
        if (!left.Any && !right.Any) return "-";
        // Equal labels on both faces print once. Otherwise a face without an added bar shows "-".
        if (left.Label == right.Label) return left.Label;
        return (left.Any ? left.Label : "-") + " / " + (right.Any ? right.Label : "-");
    }

    // ---------------- header ----------------

    private static void DrawHeader(ControlContext ctx, ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options, FrameLayout layout)
    {
        double h = options.TextHeight;

        int skew = frame.Spans.Count(s => s.IsSkew);
        string name = "FRAME " + frame.Name + "   CONT. TYPE " + (frame.TypeName ?? "-")
                      + "   " + frame.Spans.Count + " SPANS" + (skew > 0 ? "   (" + skew + " SKEW)" : "");

        double y = top + layout.HeaderY;

        // The distinct added bar diameters of the frame, truncated to whole numbers and listed in
        // ascending order.
        int[] added = frame.Spans
            .SelectMany(s => new[] { s.TopLeft.Added, s.TopRight.Added, s.BottomMid.Added, s.BottomLeft.Added, s.BottomRight.Added })
            .Where(b => b.Any)
            .Select(b => (int)b.Diameter)
            .Distinct()
            .OrderBy(d => d)
            .ToArray();
        string diameters = added.Length == 0 ? "NONE" : string.Join(" / ", added.Select(d => "%%c" + d).ToArray());

        cad.Layer("FORG_BAR_BOT_TEXT", 3);
        cad.Text("BOT CONTINUOUS " + frame.ContinuousBottom.Label + "  -  FULL LENGTH OF FRAME   /   ADDED BARS " + diameters, originX, y, h);
        cad.Layer("FORG_BAR_TOP_TEXT", 4);
        cad.Text("TOP CONTINUOUS " + frame.ContinuousTop.Label + "  -  FULL LENGTH OF FRAME", originX, y + h * 1.5, h);

        cad.Layer("FORG_ELEMENT_CAP", 6);
        DrawingStyle.Use(ctx, true);
        cad.Text(name, originX, y + h * 3, h * 1.3);
        DrawingStyle.Use(ctx, false);
    }

    // ---------------- bar drawing ----------------

    /// <summary>Constant width of a bar polyline.</summary>
    private static double BarWidth(BeamElevationOptions options)
    {
        return options.TextHeight * AddedBarSpanRatio;
    }

    /// <summary>Length of the rounded corner at a hooked bar end.</summary>
    private static double Chamfer(BeamElevationOptions options)
    {
        return options.TextHeight * 0.83;
    }

    /// <summary>Offset of a lapped bar from the bar it laps.</summary>
    private static double LapOffset(BeamElevationOptions options)
    {
        return options.TextHeight * 0.42;
    }

    private static void Bar(ICad cad, double[] xy, double width)
    {
        Bar(cad, xy, width, null, 0);
    }

    // xy are straight-line vertices, constant width, one bulge per quarter-circle corner.
    // Top bars and hook legs run negative y, bulge < 0 there, positive on bottom bars.
    private static void Bar(ICad cad, double[] xy, double width, IList<int> arcs, double bulge)
    {
        object path = cad.Polyline(xy, false);
        if (path == null) return;
        // A failed bulge or width call is ignored, so the polyline stays drawn with straight
        // segments or the default width.
        if (arcs != null && bulge != 0)
            foreach (int v in arcs)
                try { cad.Call(path, "SetBulge", v, bulge); } catch { }
        if (width <= 0) return;
        try { cad.Set(path, "ConstantWidth", width); } catch { }
    }

    /// <summary>Index of the vertex just added in a flat x,y point list.</summary>
    private static int Vertex(List<double> points, double x, double y)
    {
        points.Add(x); points.Add(y);
        // Two numbers per point, so after the third point Count is 6 and the index is 2.
        return points.Count / 2 - 1;
    }

    private static void DrawContinuousBars(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options)
    {
        DrawRow(cad, frame, frame.TopBar, frame.ContinuousTop, originX, top, true, options);
        DrawRow(cad, frame, frame.BottomBar, frame.ContinuousBottom, originX, top, false, options);
    }

    private static void DrawRow(ICad cad, BeamFrameLine frame, SplicedBar bar, BarRun run, double originX, double top, bool isTop, BeamElevationOptions options)
    {
        if (run == null || !run.Any) return;

        cad.Layer(isTop ? "FORG_BAR_TOP_LINE" : "FORG_BAR_BOT_LINE",
            isTop ? 4 : 3);
        double width = BarWidth(options);
        double chamfer = Chamfer(options);
        double d = LapOffset(options);
        double offset = isTop ? -d : d; // every second range is shifted towards the beam core

        // One polyline per bar range, with a hook leg at each end that is marked as hooked.
        double f = frame.TotalLength;
        // The hook leg is 12 bar diameters, scaled like the depth, but never shorter than 1.5 text
        // heights so it stays visible.
        double hook = 12 * run.Diameter * options.DepthStretch;
        if (hook < options.TextHeight * 1.5) hook = options.TextHeight * 1.5;
        // Each range is [from, to, start flag, end flag], where a flag above 0.5 means a hook leg
        // at that end. With no ranges, one range covers the whole frame with both ends hooked.
        List<double[]> ranges = bar != null && bar.Ranges.Count > 0
            ? bar.Ranges
            : new List<double[]> { new[] { 0.0, f, 1.0, 1.0 } };
        double inset = options.TextHeight * 0.35;
        for (int index = 0; index < ranges.Count; index++)
        {
            double lo = ranges[index][0];
            double hi = ranges[index][1];
            bool lapStart = ranges[index][2] > 0.5;
            bool lapEnd = ranges[index][3] > 0.5;
            if (hi <= lo) continue;
            // Every second range is shifted toward the core so lapping bars are drawn side by side
            // instead of on top of each other.
            double drop = index % 2 == 1 ? offset : 0;
            var points = new List<double>();
            List<double[]> path = BarPath(frame, lo, hi, top, isTop, options, bar != null ? bar.Breaks : null);
            for (int k = 0; k < path.Count; k++) path[k][1] += drop;

            // A flagged end is pulled in by 0.35h only when it lies more than 1 unit from the
            // frame end. Flagged ends at the frame ends stay on the end lines.
            double x0 = originX + lo + (lapStart && lo > 1.0 ? inset : 0);
            double x1 = originX + hi - (lapEnd && hi < f - 1.0 ? inset : 0);
            double levelStart = path[0][1];
            double levelEnd = path[path.Count - 1][1];
            double sign = isTop ? -1 : 1;
            var arcs = new List<int>();
            // Start hook: the leg tip, then the vertex where the rounded corner begins, whose
            // index goes to arcs, then the corner's end on the bar level. sign is -1 for top bars,
            // so the leg turns down into the beam.
            if (lapStart)
            {
                Vertex(points, x0, levelStart + sign * hook);
                arcs.Add(Vertex(points, x0, levelStart + sign * chamfer));
                Vertex(points, x0 + chamfer, levelStart);
            }
            else
                Vertex(points, x0, levelStart);
            // The end points are replaced by x0 and x1 with the sampled end levels. Only the inner
            // step vertices of the path are kept.
            for (int i = 1; i < path.Count - 1; i++)
                Vertex(points, originX + path[i][0], path[i][1]);
            if (lapEnd)
            {
                arcs.Add(Vertex(points, x1 - chamfer, levelEnd));
                Vertex(points, x1, levelEnd + sign * chamfer);
                Vertex(points, x1, levelEnd + sign * hook);
            }
            else
                Vertex(points, x1, levelEnd);
            // The bulge applies to the segment that starts at each recorded vertex. A bulge of
            // tan(22.5°) makes that segment a quarter circle.
            Bar(cad, points.ToArray(), width, arcs, sign * QuarterBulge);
        }
    }

    /// <summary>
    /// The path of one continuous bar between two stations. Where the beam depth changes at
    /// a support the bar steps with a short slope; levels at the range ends are taken beside
    /// a break that lies near that end.
    /// </summary>
    private static List<double[]> BarPath(
        BeamFrameLine frame, double from, double to, double top, bool isTop,
        BeamElevationOptions options, List<double> breaks = null)
    {
        double? cutBefore = null, cutAfter = null;
        if (breaks != null)
            foreach (double b in breaks)
            {
                // cutBefore takes the last break in the first half of the range and cutAfter the
                // last break in the second half. The end levels are then sampled 1 unit past those
                // breaks, on the far side from the range end.
                if (b > from + 1e-6 && b < to - 1e-6 && (b - from) < (to - from) / 2) cutBefore = b;
                if (b > from + 1e-6 && b < to - 1e-6 && (to - b) < (to - from) / 2) cutAfter = b;
            }

        var path = new List<double[]>();
        path.Add(new[] { from, BarLevel(frame, cutBefore.HasValue ? cutBefore.Value + 1 : from + 1e-6, top, isTop, options) });
        for (int i = 1; i < frame.Spans.Count; i++)
        {
            double station = frame.Spans[i].Offset;
            if (station <= from + 1e-6 || station >= to - 1e-6) continue;
            // The step at a break used for an end level is not drawn again as a slope.
            if (cutBefore.HasValue && Math.Abs(station - cutBefore.Value) < 1e-6) continue;
            if (cutAfter.HasValue && Math.Abs(station - cutAfter.Value) < 1e-6) continue;
            double before = BarLevel(frame, station - 1, top, isTop, options);
            double after = BarLevel(frame, station + 1, top, isTop, options);
            if (Math.Abs(after - before) < 1e-6) continue;
            // The slope length along the beam is the height change divided by the depth stretch.
            double stripe = 3 * Math.Abs(after - before) / Math.Max(options.DepthStretch, 1e-9);
            // Capping each half at 45% of the distance to the nearer range end keeps the slope
            // points inside the range and in order.
            double guard = Math.Min(station - from, to - station) * 0.45;
            double half = Math.Min(stripe, guard);
            path.Add(new[] { station - half, before });
            path.Add(new[] { station + half, after });
        }

        path.Add(new[] { to, BarLevel(frame, cutAfter.HasValue ? cutAfter.Value - 1 : to - 1e-6, top, isTop, options) });
        return path;
    }

    /// <summary>
    /// Height of one continuous reinforcement line at a station: the cover plus the stirrup
    /// diameter off the surface it lies against, down from the top edge for a top bar, up
    /// from the bottom surface for a bottom bar.
    /// </summary>
    private static double BarLevel(BeamFrameLine frame, double at, double top, bool isTop, BeamElevationOptions options)
    {
        // A station exactly on a support resolves to the earlier span, so callers sample at
        // station ± 1 to get each side.
        FrameSpan span = SpanAt(frame, at) ?? frame.Spans[0];
        double stretch = options.DepthStretch;
        double follow = (options.Cover + span.StirrupDiameter) * stretch;
        if (isTop) return top - follow;
        return top - span.Beam.T3 * stretch + follow;
    }

    public static string MemberOf(BeamFrameLine frame, AddedRun run)
    {
        FrameSpan span = SpanAt(frame, run.Centre);
        return span != null ? span.Beam.Section : string.Empty;
    }

    private static string TiePosition(BeamElevationOptions options, StirrupZone zone)
    {
        if (options.Schedule == null || string.IsNullOrEmpty(zone.Note)) return string.Empty;
        return options.Schedule.PositionOfTie(zone.Story, zone.Member, zone.Diameter, zone.Note);
    }

    private static string PositionOf(BeamElevationOptions options, BeamFrameLine frame, AddedRun run)
    {
        if (options.Schedule == null) return string.Empty;
        return options.Schedule.PositionOf(frame.Story, MemberOf(frame, run),
            run.Hooks > 0 ? BarShape.UserDefined : BarShape.Straight,
            run.Bars.Diameter, run.Length + run.Hooks * Mabhas9Hook.StraightTail(run.Bars.Diameter), run.Note);
    }

    /// <summary>
    /// Every added bar run of a frame: top and bottom bars over each support, then the
    /// bottom midspan bars.
    /// </summary>
    public static void BuildRuns(BeamFrameLine frame, List<AddedRun> runs)
    {
        // A support bar reaches into the spans on both sides of its support.
        foreach (bool isTop in new[] { true, false })
        {
            // gap runs from 0 to Count, one for each support, including both frame ends. At gap 0
            // there is no left span, and at gap Count there is no right span.
            for (int gap = 0; gap <= frame.Spans.Count; gap++)
            {
                FrameSpan left = gap > 0 ? frame.Spans[gap - 1] : null;
                FrameSpan right = gap < frame.Spans.Count ? frame.Spans[gap] : null;
                FaceRebar leftFaceBar = left == null ? null : isTop ? left.TopRight : left.BottomRight;
                FaceRebar rightFaceBar = right == null ? null : isTop ? right.TopLeft : right.BottomLeft;
                // At an inner support, the right span's offset equals the left span's end.
                double sup = right != null ? right.Offset : left.Offset + left.Length;
                double leftRun, rightRun;
                if (isTop)
                {
                    leftRun = left != null ? AddedTop(left) : 0;
                    rightRun = right != null ? AddedTop(right) : 0;
                }
                else
                {
                    // A bottom support bar reaches into a span only on a face that carries an
                    // added bar, capped at the span length.
                    leftRun = leftFaceBar != null && leftFaceBar.Added.Any
                        ? Math.Min(left.BottomSupportAddedLength, left.Length) : 0;
                    rightRun = rightFaceBar != null && rightFaceBar.Added.Any
                        ? Math.Min(right.BottomSupportAddedLength, right.Length) : 0;
                }

                // A hooked face on either side splits the support into two bars. Each bar ends
                // HookReach past the support line, and the hooked end is flagged for drawing and
                // for the tail added to its scheduled length.
                if (leftFaceBar != null && leftFaceBar.HookedInJoint
                    || rightFaceBar != null && rightFaceBar.HookedInJoint)
                {
                    // A bar hooked in the joint does not pass the support: each side gets its
                    // own bar ending in a hook past the support.
                    if (leftFaceBar != null && leftFaceBar.Added.Any)
                        runs.Add(new AddedRun { From = sup - leftRun, To = sup + leftFaceBar.HookReach, Bars = leftFaceBar.Added, IsTop = isTop, AtSupport = !isTop, HookEnd = true });
                    // AtSupport is set only for bottom bars, so top bars never take the raised
                    // level or the support-bottom note.
                    if (rightFaceBar != null && rightFaceBar.Added.Any)
                        runs.Add(new AddedRun { From = sup - rightFaceBar.HookReach, To = sup + rightRun, Bars = rightFaceBar.Added, IsTop = isTop, AtSupport = !isTop, HookStart = true });
                }
                else
                {
                    // One bar passes the support. It uses the right face's bars when they exist,
                    // otherwise the left face's, and runs leftRun before and rightRun after the
                    // support.
                    BarRun span = rightFaceBar != null && rightFaceBar.Added.Any ? rightFaceBar.Added
                        : leftFaceBar != null ? leftFaceBar.Added : null;
                    if (span != null && span.Any)
                        runs.Add(new AddedRun { From = sup - leftRun, To = sup + rightRun, Bars = span, IsTop = isTop, AtSupport = !isTop });
                }
            }
        }
        foreach (FrameSpan span in frame.Spans)
        {
            if (!span.BottomMid.Added.Any) continue;
            // Midspan bars default to 0.6L and are centred in the span. For example, L = 6000
            // gives 3600 before RoundCut, starting 1200 in from the span start.
            double cut = span.BottomAddedLength > 0
                ? span.BottomAddedLength
                : DrawingUnits.RoundCut(span.Length * MidAddedSpanRatio);
            if (cut > span.Length) cut = span.Length;
            double from = span.Offset + (span.Length - cut) / 2;
            runs.Add(new AddedRun { From = from, To = from + cut, Bars = span.BottomMid.Added, IsTop = false });
        }
    }

    /// <summary>Stirrup zones of every span: a critical zone at each end and the middle zone.</summary>
    private static void BuildZones(BeamFrameLine frame, List<StirrupZone> zones, double stretch)
    {
        foreach (FrameSpan span in frame.Spans)
        {
            double start = span.Offset;
            double end = start + span.Length;
            double critical = span.CriticalLength;
            double depth = span.Beam.T3 * stretch;
            // For example, L = 5000 with a critical length of 1000 gives zones [0,1000],
            // [1000,4000] and [4000,5000]. The far critical zone is added only when the two end
            // zones do not meet.
            if (critical > 0)
                zones.Add(new StirrupZone { From = start, To = start + critical, Depth = depth, Count = span.CriticalStirrupCount, Diameter = span.StirrupDiameter, Spacing = span.CriticalSpacing, Note = "STIRRUP IN SPECIAL ZONE, BOTH ENDS", Member = span.Beam.Section, Story = frame.Story });
            if (span.MiddleLength > 0)
                zones.Add(new StirrupZone { From = start + critical, To = end - critical, Depth = depth, Count = span.MiddleStirrupCount, Diameter = span.StirrupDiameter, Spacing = span.NormalSpacing, Note = "STIRRUP IN MIDDLE ZONE", Member = span.Beam.Section, Story = frame.Story });
            if (critical > 0 && end - critical > start + critical)
                zones.Add(new StirrupZone { From = end - critical, To = end, Depth = depth, Count = span.CriticalStirrupCount, Diameter = span.StirrupDiameter, Spacing = span.CriticalSpacing, Note = "STIRRUP IN SPECIAL ZONE, BOTH ENDS", Member = span.Beam.Section, Story = frame.Story });
        }
    }

    private static void DrawAddedBars(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options, FrameLayout layout)
    {
        DrawingUnits units = options.Units;
        foreach (AddedRun r in layout.Runs)
        {
            cad.Layer(r.IsTop ? "FORG_BAR_TOP_LINE" : "FORG_BAR_BOT_LINE",
                r.IsTop ? 4 : 3);

            var points = new List<double>();
            // A hooked run keeps the level of the span at its centre along its whole length, so it
            // stays straight up to the hook.
            FrameSpan hooked = r.Hooks > 0 ? SpanAt(frame, r.Centre) : null;
            foreach (FrameSpan span in frame.Spans)
            {
                double a = Math.Max(r.From, span.Offset);
                double b = Math.Min(r.To, span.Offset + span.Length);
                if (b <= a) continue;
                // Support bottom bars sit a further 0.6 text height inside the added bar level.
                double ySegment = BarY(hooked ?? span, top, r.IsTop, options)
                    + (r.AtSupport ? options.TextHeight * MidAddedSpanRatio : 0);
                if (points.Count == 0)
                {
                    points.Add(originX + a);
                    points.Add(ySegment);
                }
                else if (Math.Abs(points[points.Count - 1] - ySegment) > 1e-6)
                {
                    // The slope length along the beam is the height change divided by the depth stretch.
                    double levelBefore = points[points.Count - 1];
                    double stripe = 3 * Math.Abs(ySegment - levelBefore) / Math.Max(options.DepthStretch, 1e-9);
                    double half = Math.Min(stripe, Math.Min(a - r.From, r.To - a) * 0.45);
                    // Pulls the previous segment's end back by half the slope, so the step is a
                    // slope centred on the span boundary.
                    points[points.Count - 2] = originX + a - half;
                    points.Add(originX + a + half);
                    points.Add(ySegment);
                }
                points.Add(originX + b);
                points.Add(ySegment);
            }

            // A hooked end gets a straight tail turned into the beam.
            if (points.Count >= 4 && r.Hooks > 0)
            {
                // The tail turns down for a top bar and up for a bottom bar. It is only drawn once
                // the polyline has at least two points.
                double turned = Mabhas9Hook.StraightTail(r.Bars.Diameter) * options.DepthStretch * (r.IsTop ? -1 : 1);
                if (r.HookStart) points.InsertRange(0, new[] { points[0], points[1] + turned });
                if (r.HookEnd) points.AddRange(new[] { points[points.Count - 2], points[points.Count - 1] + turned });
            }

            if (points.Count >= 4)
                Bar(cad, points.ToArray(), BarWidth(options));
        }

        // A leader for every added bar in its planned row: text right of the bar in the left
        // half of the frame, left of it in the right half.
        double middle = frame.TotalLength / 2;
        foreach (AddedRun r in layout.Runs)
        {
            bool toRight = r.Centre <= middle;
            string dim = r.Bars.Label;
            string cut = "(L=" + units.Cut(r.Length) + ")";
            // In the right half, the cut length comes first, so it sits next to the leader and the
            // bar label ends the text. The characters are the same, so LabelWidth holds in both
            // halves.
            string text = toRight ? dim + cut : cut + dim;

            FrameSpan span = SpanAt(frame, r.Centre) ?? frame.Spans[0];
            double textY = r.IsTop ? top + layout.AddedTopY + r.Row : top + layout.AddedBotY - r.Row;
            Leader(cad, text, originX + r.Centre, BarY(span, top, r.IsTop, options)
                + (r.AtSupport ? options.TextHeight * MidAddedSpanRatio : 0), textY, toRight,
                r.IsTop ? "FORG_BAR_TOP_TEXT" : "FORG_BAR_BOT_TEXT",
                r.IsTop ? 4 : 3, options, PositionOf(options, frame, r));
        }
    }

    /// <summary>Length of the added top run laid into a span, by default 25% of the span.</summary>
    private static double AddedTop(FrameSpan span)
    {
        if (!span.TopLeft.Added.Any && !span.TopRight.Added.Any) return 0;
        // The default is 0.25L, rounded by RoundCut and never longer than the span. A span with no
        // added top bar on either face gives 0.
        return Math.Min(span.TopAddedLength > 0 ? span.TopAddedLength : DrawingUnits.RoundCut(span.Length * AddedBarSpanRatio), span.Length);
    }

    /// <summary>Height of an added bar of this span: one text height inside the continuous bar.</summary>
    private static double BarY(FrameSpan span, double top, bool isTop, BeamElevationOptions options)
    {
        double h = options.DepthStretch;
        double follow = (options.Cover + span.StirrupDiameter) * h;
        double text = options.TextHeight;
        // One text height inside the continuous bar level that BarLevel gives, toward the core.
        if (!isTop)
            return top - span.Beam.T3 * h + follow + text;
        return top - follow - text;
    }

    /// <summary>A dashed leader from the bar to its note.</summary>
    private static void Leader(ICad cad, string text, double anchorX, double anchorY, double textY, bool toRight, string layer, int colour, BeamElevationOptions options)
    {
        Leader(cad, text, anchorX, anchorY, textY, toRight, layer, colour, options, null);
    }

    private static void Leader(ICad cad, string text, double anchorX, double anchorY, double textY, bool toRight, string layer, int colour, BeamElevationOptions options, string position)
    {
        double h = options.TextHeight * 0.9;
        double width = BeamSectionDrawer.TextWidth(text, h);
        double run = LeaderRun(options);
        double roof = toRight ? anchorX + run : anchorX - run;
        // Same offsets as LabelLeft, which reserves this space when it stacks the rows.
        double textX = toRight ? roof + h * 0.4 : roof - width - h * 0.4;

        cad.Layer("FORG_DIM", 1);
        Dashed(cad, anchorX, anchorY, roof, textY, h * 0.8);
        cad.Line(roof, textY, toRight ? roof + h * 0.3 : roof - h * 0.3, textY);
        // The arrow points from the text back toward the bar at the anchor.
        Arrow(cad, anchorX, anchorY, (anchorX - roof), (anchorY - textY), h * 0.9);

        cad.Layer(layer, colour);
        cad.Text(text, textX, textY - h * 0.35, h);

        // "pos.<n>" under the bar note.
        if (string.IsNullOrEmpty(position)) return;
        cad.Layer("FORG_TEXT", 7);
        cad.Text("pos." + position, textX, textY - h * 1.95, h * 0.85);
    }

    /// <summary>Dashes from one point to another.</summary>
    private static void Dashed(ICad cad, double x1, double y1, double x2, double y2, double dash)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0 || dash <= 0) return;
        // Only whole dash-plus-gap cycles are drawn, so the dashes can stop up to two dash lengths
        // short of the end point. For example, a length of 10h with 0.8h dashes gives 6 dashes.
        int cycles = (int)Math.Floor(length / (dash * 2));
        if (cycles <= 0 || cycles > 40)
        {
            cad.Line(x1, y1, x2, y2); // too short or too many dashes: a plain line
            return;
        }
        double ux = dx / length, uy = dy / length;
        for (int i = 0; i < cycles; i++)
        {
            double a = i * dash * 2;
            double b = a + dash;
            cad.Line(x1 + ux * a, y1 + uy * a, x1 + ux * b, y1 + uy * b);
        }
    }

    /// <summary>Section marks: a line across the elevation with the mark at its top and bottom.</summary>
    private static void DrawSectionCuts(ICad cad, BeamFrameLine frame, double originX, double top, double bodyBottom, BeamElevationOptions options, FrameLayout layout)
    {
        if (layout.Cuts.Count == 0) return;

        double h = options.TextHeight;

        cad.Layer("FORG_DIM", 1);
        for (int i = 0; i < layout.Cuts.Count; i++)
        {
            BeamSectionDrawer.SectionCut cut = layout.Cuts[i];
            // CutRows[i] was placed for Cuts[i] in Plan. The same offset moves the bottom mark
            // down and the top mark up.
            double yMark = layout.CutRows[i];
            double x = originX + cut.Station;
            cad.Line(x, top + h * 0.5, x, bodyBottom - h * 0.5);
            cad.Text(cut.Mark, x - h * 0.3, top + layout.MarkBotY - yMark, h * 1.1);
            cad.Text(cut.Mark, x - h * 0.3, top + layout.MarkTopY + yMark, h * 1.1);
        }
    }

    /// <summary>
    /// The development length note: a leader from the start of the continuous top bar,
    /// one 12db hook below it, giving Ld and the hook tail length.
    /// </summary>
    private static void DrawAnchorage(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options, FrameLayout layout)
    {
        if (frame.DevelopmentLength <= 0) return;

        double r = options.DepthStretch;
        DrawingUnits u = options.Units;
        FrameSpan first = frame.Spans[0];

        double x = originX + first.Offset;

        double hook = 12 * frame.ContinuousTop.Diameter * r;
        string text = "ANCHORAGE Ld=" + u.ShortWithUnit(frame.DevelopmentLength)
                      + " + 12db HOOK TAIL " + u.ShortWithUnit(12 * frame.ContinuousTop.Diameter)
            + " - 9-21-3 / TABLE 9-21-1";

        // The leader anchors at the tip of a 12db hook below the top bar level at the frame start.
        double levelStart = BarLevel(frame, first.Offset, top, true, options) - hook;
        Leader(cad, text, x, levelStart, top + layout.AnchorageY, true, "FORG_TEXT", 7, options);
    }

    /// <summary>Lap dimensions of the continuous top and bottom bars.</summary>
    private static void DrawSplices(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options)
    {
        DrawSpliceRow(cad, frame.TopBar, frame, originX, top, true, options);
        DrawSpliceRow(cad, frame.BottomBar, frame, originX, top, false, options);
    }

    private static void DrawSpliceRow(ICad cad, SplicedBar bar, BeamFrameLine frame, double originX, double top, bool isTop, BeamElevationOptions options)
    {
        if (bar == null || bar.Splices.Count == 0) return;
        double h = options.TextHeight;
        double stretch = options.DepthStretch;
        DrawingUnits u = options.Units;

        // Each lap: a dimension line with an arrow and a tick at each end and its length.
        double laps = h * 0.42;
        foreach (BarSplice s in bar.Splices)
        {
            double mid = s.Start + s.Length / 2;
            FrameSpan span = SpanAt(frame, mid);
            if (span == null) continue;

            double follow = (options.Cover + span.StirrupDiameter) * stretch;
            double ySegment = isTop ? top - follow : top - span.Beam.T3 * stretch + follow;
            double xStart = originX + s.Start;
            double xEnd = xStart + s.Length;
            // The dimension sits inside the beam, below a top bar and above a bottom bar.
            double yLine = isTop ? ySegment - laps : ySegment + laps;
            double yText = isTop ? yLine - h * 1.1 : yLine + h * 1.1;
            // Laps away from their preferred place go on the warning layer.
            cad.Layer(s.AtPreferredPlace ? "FORG_DIM" : "FORG_WARNING", 1);
            cad.Line(xStart, yText, xEnd, yText);
            Arrow(cad, xStart, yText, -1, 0, h * 0.55);
            Arrow(cad, xEnd, yText, 1, 0, h * 0.55);
            cad.Line(xStart, yText - h * 0.4, xStart, yText + h * 0.4);
            cad.Line(xEnd, yText - h * 0.4, xEnd, yText + h * 0.4);

            string text = "LAP " + u.ShortWithUnit(s.Length);
            cad.Text(text, (xStart + xEnd) / 2 - text.Length * h * 0.24, isTop ? yText - h * 1.2 : yText + h * 0.45, h * 0.8);
        }
    }

    private static FrameSpan SpanAt(BeamFrameLine frame, double offset)
    {
        // Intervals are closed, so a shared support station belongs to the earlier span. A station
        // past the end returns the last span, and only a frame with no spans returns null.
        foreach (FrameSpan span in frame.Spans)
            if (offset >= span.Offset && offset <= span.Offset + span.Length) return span;
        return frame.Spans.Count > 0 ? frame.Spans[frame.Spans.Count - 1] : null;
    }

    /// <summary>
    /// Stirrup zones: one tie drawn in each zone, a dimension lane below the beam with a
    /// tick at every zone end, a dashed leader up to the beam, the zone length and the tie text.
    /// </summary>
    private static void DrawStirrupZones(ICad cad, BeamFrameLine frame, double originX, double top, BeamElevationOptions options, FrameLayout layout)
    {
        double h = options.TextHeight;
        double stretch = options.DepthStretch;
        List<StirrupZone> zones = layout.Zones;
        if (zones.Count == 0) return;

        // One tie at the middle of each zone, between the bar levels.
        cad.Layer("FORG_TIE", 8);
        foreach (StirrupZone z in zones)
        {
            FrameSpan span = SpanAt(frame, z.Centre);
            if (span == null) continue;
            double follow = (options.Cover + span.StirrupDiameter) * stretch;
            double x = originX + z.Centre;
            Bar(cad, new[] { x, top - span.Beam.T3 * stretch + follow, x, top - follow }, BarWidth(options) * MidAddedSpanRatio);
        }

        // Dimension lane below the beam, one tick per zone end
        double lane = top + layout.DimY;
        // The lane runs from the first zone to the last. BuildZones appends zones span by span, so
        // this order follows the span order.
        double laneLeft = originX + zones[0].From;
        double laneRight = originX + zones[zones.Count - 1].To;
        cad.Layer("FORG_DIM", 1);
        cad.Line(laneLeft, lane, laneRight, lane);
        var stationsAt = new List<double> { zones[0].From };
        foreach (StirrupZone z in zones) stationsAt.Add(z.To);
        // Adjacent zones share an end station, so duplicates are dropped to draw one tick each.
        foreach (double station in stationsAt.Distinct())
            cad.Line(originX + station, lane - h * 0.5, originX + station, lane + h * 0.5);

        foreach (StirrupZone z in zones)
        {
            double x = originX + z.Centre;
            cad.Layer("FORG_DIM", 1);
            Dashed(cad, x, lane + h * 0.5, x, top - z.Depth, h * MidAddedSpanRatio);
            Arrow(cad, x, top - z.Depth, 0, 1, h * 0.7);

            string up = DrawingUnits.Zone(z.To - z.From);
            double upWidth = BeamSectionDrawer.TextWidth(up, h * 0.9);
            cad.Text(up, x - upWidth / 2, top + layout.ZoneY - z.LengthRow, h * 0.9);

            string[] lines = z.Lines(TiePosition(options, z));
            double textHeight = h * 0.9;
            double rowTop = top + layout.TieY - z.TieRow;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                // Index 2 is the position line from StirrupZone.Lines.
                cad.Layer(i == 2 ? "FORG_TEXT" : "FORG_TIE", i == 2 ? 7 : 8);
                double w = BeamSectionDrawer.TextWidth(lines[i], textHeight);
                cad.Text(lines[i], x - w / 2, rowTop - textHeight * 1.35 * i, textHeight);
            }
        }
    }

    /// <summary>Open arrowhead at a tip, pointing along direction (ux, uy, any magnitude).</summary>
    private static void Arrow(ICad cad, double x, double y, double ux, double uy, double size)
    {
        double m = Math.Sqrt(ux * ux + uy * uy);
        // A zero direction draws nothing. The two barbs spread 0.35 × size to each side of the
        // shaft.
        if (m <= 0) return;
        ux /= m; uy /= m;
        double bx = x - ux * size, by = y - uy * size;
        double px = -uy * size * 0.35, py = ux * size * 0.35;
        cad.Line(x, y, bx + px, by + py);
        cad.Line(x, y, bx - px, by - py);
    }
}
