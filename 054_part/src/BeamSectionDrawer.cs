using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
public class BeamSectionOptions
{
    public double Scale { get; set; }
    public double TextHeightPaperMm { get; set; }
    public double GapMm { get; set; }
    public double Cover { get; set; }          // mm
    public double StirrupDiameter { get; set; } // mm
    public double Magnify { get; set; }
    public double TextHeightOverride { get; set; } // 0 = automatic
    /// <summary>
    /// For example, 2.5 mm text at scale 50 gives 125 drawing units.
    /// </summary>
    public double TextHeight { get { return TextHeightOverride > 0 ? TextHeightOverride : TextHeightPaperMm * Scale; } }
    public BeamSectionOptions() { Magnify = 1; }
}

public static class BeamSectionDrawer
{
    private const double BarRadiusFactor = 0.9;

    public static List<BeamSectionType> Build(IList<BeamFrameLine> frames)
    {
        var detail = new Dictionary<string, BeamSectionType>(StringComparer.Ordinal);
        foreach (var frame in frames)
        {
            foreach (var span in frame.Spans)
            {
                // The heavier top end stands for both ends.
                var topWell = span.TopLeft.Area >= span.TopRight.Area ? span.TopLeft : span.TopRight;
                // Spans share a type only when all these parts match. Normal spacing, cover and
                // effective depth are not part of the key, so the first span met supplies them for
                // the whole group. The stirrup diameter is truncated and the critical spacing
                // rounded before comparing.
                string signature = span.Beam.SizeLabel + "|" + topWell.Label + "|" + span.BottomMid.Label + "|" +
                    span.BottomLeft.Added.Label + "|" + span.BottomRight.Added.Label + "|" + (int)span.StirrupDiameter + "|" +
                    (int)Math.Round(span.CriticalSpacing);
                BeamSectionType t;
                if (!detail.TryGetValue(signature, out t))
                {
                    t = new BeamSectionType
                    {
                        Section = span.Beam.Section,
                        FrameType = frame.TypeName,
                        Fit = span.Fit,
                        EffectiveDepth = span.EffectiveDepth,
                        Crossties = span.Crossties,
                        Width = span.Beam.T2,
                        Depth = span.Beam.T3,
                        SupportTop = topWell,
                        SupportBottom = BottomAtSupport(span, (topWell == span.TopLeft) ? span.BottomLeft : span.BottomRight),
                        MidBottom = span.BottomMid,
                        MidTop = new FaceRebar { Continuous = topWell.Continuous, Added = new BarRun() },
                        StirrupDiameter = span.StirrupDiameter,
                        CriticalSpacing = span.CriticalSpacing,
                        NormalSpacing = span.NormalSpacing,
                        Cover = span.Fit.Cover > 0 ? span.Fit.Cover : 40
                    };
                    detail[signature] = t;
                }
                string member = frame.Story + "/" + span.Beam.Label;
                if (!t.Members.Contains(member))
                    t.Members.Add(member);
            }
        }
        // The largest section area comes first. Equal areas are ordered by section name, ignoring
        // case.
        return detail.Values.OrderByDescending(t => t.Width * t.Depth).ThenBy(t => t.Section, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public class SectionCut
    {
        public double Station { get; set; }            // location along the frame
        public string Mark { get; set; }               // A, B, ...
        public BeamSectionType Type { get; set; }
    }

    // Sections near a change of reinforcement, taken beside the beam.
    // One section per distinct reinforcement group, at the change of that group.
    public static List<SectionCut> CutsFor(BeamFrameLine frame)
    {
        var cuts = new List<SectionCut>();
        var byGroup = new Dictionary<string, BeamSectionType>(StringComparer.Ordinal);

        // Three zones per span: the supports reading left and right, and the middle.
        foreach (var span in frame.Spans)
        {
            double keepOut = KeepOut(span);
            var stations = new[]
            {
                new { At = span.Offset + LeftStation(span, keepOut), Top = span.TopLeft, Bottom = BottomAtSupport(span, span.BottomLeft) },
                new { At = span.Offset + span.Length / 2, Top = MidTop(span), Bottom = span.BottomMid },
                new { At = span.Offset + span.Length - LeftStation(span, keepOut), Top = span.TopRight, Bottom = BottomAtSupport(span, span.BottomRight) }
            };
            var within = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in stations)
            {
                // Stirrups and spacings are not in this key, so spans of the frame with equal bars
                // but different ties share the first span's type.
                string signature = span.Beam.SizeLabel + "|" + s.Top.Label + "|" + s.Bottom.Label;
                // Within one span a repeated signature is cut only once. Equal left and right
                // supports give only the left station, and a midspan equal to the left support is
                // skipped.
                if (!within.Add(signature))
                    continue;
                BeamSectionType t;
                if (!byGroup.TryGetValue(signature, out t))
                {
                    t = Make(frame, span, s.Top, s.Bottom);
                    byGroup[signature] = t;
                }
                string member = frame.Story + "/" + span.Beam.Label;
                if (!t.Members.Contains(member))
                    t.Members.Add(member);
                cuts.Add(new SectionCut { Station = s.At, Type = t });
            }
        }

        cuts = Thin(cuts, frame);
        var marks = new Dictionary<BeamSectionType, string>();
        foreach (var c in cuts)
        {
            string mark;
            if (!marks.TryGetValue(c.Type, out mark))
            {
                // Marks follow the order in which types first appear along the frame after
                // thinning.
                mark = MarkFor(marks.Count + 1);
                marks[c.Type] = mark;
            }
            c.Mark = mark;
        }
        return cuts;
    }

    // Keep a section only where the reinforcement really changes, so two neighbouring
    // zones of the same type do not draw the same detail twice.
    private static List<SectionCut> Thin(List<SectionCut> cuts, BeamFrameLine frame)
    {
        if (cuts.Count < 2)
            return cuts;
        // OrderBy is stable, so cuts at equal stations keep their order of creation.
        var ordered = cuts.OrderBy(c => c.Station).ToList();
        var kept = new List<SectionCut> { ordered[0] };
        for (int i = 1; i < ordered.Count; i++)
        {
            var last = kept[kept.Count - 1];
            var c = ordered[i];
            // Compares with the last kept cut, so kept neighbours always differ in type. Every
            // type still keeps its first cut along the frame, and therefore every type gets a
            // mark.
            if (last.Type == c.Type) continue;
            kept.Add(c);
        }
        return kept;
    }


    private static double KeepOut(FrameSpan span)
    {
        // 0.6 × depth, at least 300, but never more than a third of the span. For example, depth
        // 500 gives 300 and depth 700 gives 420. A span of 900 caps either of them at 300.
        return Math.Min(Math.Max(span.Beam.T3 * 0.6, 300), span.Length / 3);
    }

    private static double LeftStation(FrameSpan span, double keepOut)
    {
        double v = span.TopAddedLength;
        // With added top bars, the cut goes at 55% of their length but no nearer the support than
        // keepOut. Without them it goes at 1.2 × keepOut. Because keepOut is at most L/3, the
        // range [keepOut, 0.4 L] is never empty. For example, with L 6000, depth 600 and added
        // length 1500, keepOut is 360 and the station is 825.
        double s = v > 0 ? Math.Max(v * 0.55, keepOut) : keepOut * 1.2;
        if (s < keepOut) s = keepOut;
        if (s > span.Length * 0.4) s = span.Length * 0.4;
        return s;
    }

    // Bottom face at a support: the midspan straight bars plus that side's added bars.
    private static FaceRebar BottomAtSupport(FrameSpan span, FaceRebar side)
    {
        // A null side yields no added bars and no first-row split.
        return new FaceRebar
        {
            Continuous = span.BottomMid.Continuous,
            Added = (side != null && side.Added.Any) ? side.Added.Copy() : new BarRun(),
            AddedInSecondRow = side != null && side.AddedInSecondRow,
            AddedFirstRow = side != null ? side.AddedFirstRow : 0
        };
    }

    private static FaceRebar MidTop(FrameSpan span)
    {
        // The tolerance of 1 lets added bars ending at midspan count as reaching it. In that case
        // the heavier end's full top face is shown at midspan.
        if (span.TopAddedLength >= span.Length / 2 - 1)
            return span.TopLeft.Area >= span.TopRight.Area ? span.TopLeft : span.TopRight;
        return new FaceRebar { Continuous = span.TopLeft.Continuous, Added = new BarRun() };
    }

    private static BeamSectionType Make(BeamFrameLine frame, FrameSpan span, FaceRebar top, FaceRebar bottom)
    {
        return new BeamSectionType
        {
            Section = span.Beam.Section,
            FrameType = frame.TypeName,
            Fit = span.Fit,
            EffectiveDepth = span.EffectiveDepth,
            Crossties = span.Crossties,
            Width = span.Beam.T2,
            Depth = span.Beam.T3,
            SupportTop = top,
            SupportBottom = bottom,
            MidTop = top,
            MidBottom = bottom,
            StirrupDiameter = span.StirrupDiameter,
            CriticalSpacing = span.CriticalSpacing,
            NormalSpacing = span.NormalSpacing,
            Cover = span.Fit.Cover > 0 ? span.Fit.Cover : 40
        };
    }

    private static double Mag(BeamSectionOptions options)
    {
        return (options.Magnify > 0) ? options.Magnify : 1.0;
    }

    // Estimated width of a text; the %%c diameter code counts as one character.
    public static double TextWidth(string text, double height)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // For example, "See Beam Profile" has 16 characters, giving (16 × 0.9 + 1.6) × h = 16 h.
        return (text.Replace("%%c", "o").Length * BarRadiusFactor + 1.6) * height;
    }

    // Estimate of how wide a section block will be (for the spacing between blocks).
    public static double BlockWidth(BeamSectionType type, BeamSectionOptions options)
    {
        double text = options.TextHeight;
        double labels = TextWidth("See Beam Profile", text);
        foreach (var line in FaceLines(type.SupportTop)) labels = Math.Max(labels, TextWidth(line, text));
        foreach (var line in FaceLines(type.SupportBottom)) labels = Math.Max(labels, TextWidth(line, text));
        foreach (var line in FaceLines(type.MidBottom)) labels = Math.Max(labels, TextWidth(line, text));
        // Each term mirrors DrawSection: 3.5 text before the outline holds the depth dimension,
        // 5.3 text is the shelf offset (5) plus the text inset (0.3), and 2 text is the right
        // margin. Change both places together.
        return text * 3.5 + type.Width * Mag(options) + text * 5.3 + labels + text * 2.0;
    }

    // Estimate of how tall a section block will be.
    public static double BlockHeight(BeamSectionType type, BeamSectionOptions options, int extraRows)
    {
        // TopPad covers the width dimension, which reaches 3.08 text above the beam. 10.6 text
        // covers the notes, title and scale line below it, and each extra row is one 1.4-text note
        // line.
        return TopPad(options) + type.Depth * Mag(options) + options.TextHeight * (10.6 + 1.4 * extraRows);
    }

    // Room kept above the section for its dimensions.
    public static double TopPad(BeamSectionOptions options)
    {
        return options.TextHeight * 3.4;
    }

    /// <summary>
    /// Types are listed in the order first met, and the marks list stays parallel, so marks[i]
    /// belongs to types[i].
    /// </summary>
    private static List<BeamSectionType> Distinct(IList<SectionCut> cuts, List<string> marks)
    {
        var list = new List<BeamSectionType>();
        foreach (var c in cuts)
        {
            if (!list.Contains(c.Type))
            {
                list.Add(c.Type);
                if (marks != null) marks.Add(c.Mark);
            }
        }
        return list;
    }

    // Extents of the blocks DrawBeside would draw, so the beam plots can be placed clear of
    // them. Marks are not needed for the size, only for the draw itself.
    public static double BesideWidth(IList<SectionCut> cuts, BeamSectionOptions options)
    {
        if (options == null) return 0;
        double width = 0;
        foreach (var type in Distinct(cuts, null))
            width += BlockWidth(type, options);
        return width;
    }

    public static double BesideHeight(IList<SectionCut> cuts, BeamSectionOptions options)
    {
        if (options == null) return 0;
        double height = 0;
        foreach (var type in Distinct(cuts, null))
            height = Math.Max(height, BlockHeight(type, options, 0));
        return height;
    }

    // Draw every cross section of a profile beside its elevation; returns the width used,
    // so the next profile can start clear of it.
    public static double DrawBeside(ControlContext ctx, IList<SectionCut> cuts, string profile,
        double left, double top, BeamSectionOptions options)
    {
        var marks = new List<string>();
        var types = Distinct(cuts, marks);
        if (types.Count == 0) return 0;
        double x = left;
        for (int i = 0; i < types.Count; i++)
        {
            string mark = string.IsNullOrEmpty(profile) ? marks[i] : profile + "-" + marks[i];
            DrawSection(ctx, types[i], x, top, types[i].SupportTop, types[i].SupportBottom,
                "SEC " + mark, true, options, false);
            x += BlockWidth(types[i], options);
        }
        // Blocks are laid with no gap, so this equals BesideWidth for the same cuts.
        return x - left;
    }

    // Line weights, on the drawing's own unit scale.
    private static double LineWidth(BeamSectionOptions options)
    {
        return options.TextHeight * 0.16;
    }

    private static void Wide(ICad cad, object entity, double width)
    {
        if (entity == null || width <= 0) return;
        // A width the CAD interface refuses leaves the entity at its default line width.
        try { cad.Set(entity, "ConstantWidth", width); } catch { }
    }

    // ---------------- public drawing ----------------
    // originY is the top of the blocks; the heading goes above it.
    public static int Draw(ControlContext ctx, IList<BeamSectionType> types, double originY, BeamSectionOptions options)
    {
        return Draw(ctx, types, 0, originY, options);
    }

    public static int Draw(ControlContext ctx, IList<BeamSectionType> types, double originX, double originY, BeamSectionOptions options)
    {
        if (types.Count == 0) return 0;
        var cad = ctx.Cad;
        double text = options.TextHeight;

        cad.Layer("FORG_TEXT", 7);
        DrawingStyle.Use(ctx, true);
        // The scale is truncated to an integer in the heading.
        cad.Text("BEAM SECTIONS   Scale 1:" + (int)options.Scale, originX, originY + text * 2.0, text * 1.6);
        DrawingStyle.Use(ctx, false);

        double rowTop = originY - text * 3.0;
        // y is the horizontal cursor, reset at the start of each row.
        double y = originX;
        int drawn = 0, mainMark = 1;
        // Types per row is about a square root of the count, so 10 types give 4 per row. Each type
        // draws two blocks plus a gap.
        int perRow = (int)Math.Ceiling(Math.Sqrt(types.Count));
        if (perRow < 1) perRow = 1;
        double startY = rowTop, rowHeight = 0;
        int inRow = 0;
        foreach (var type in types)
        {
            if (inRow >= perRow)
            {
                // The next row starts below the tallest block of this row, plus a 4-text gap.
                rowTop -= (rowHeight + text * 4.0);
                y = originX;
                startY = rowTop;
                rowHeight = 0;
                inRow = 0;
            }
            rowHeight = Math.Max(rowHeight, BlockHeight(type, options, 4));
            inRow++;
            // Each type uses two consecutive letters: the first type gets A (support) and B
            // (midspan), the next gets C and D, and so on across rows.
            string mainLetter = MarkFor(mainMark);
            y += DrawSection(ctx, type, y, startY, type.SupportTop, type.SupportBottom,
                "SEC " + mainLetter + "-" + mainLetter + "  SUPPORT", true, options, true);
            string midLetter = MarkFor(mainMark + 1);
            y += DrawSection(ctx, type, y, startY, type.MidTop, type.MidBottom,
                "SEC " + midLetter + "-" + midLetter + "  MIDSPAN", false, options, true);
            y += options.GapMm;
            mainMark += 2;
            drawn++;
        }
        ctx.Log("تیپ\u200Cهای مقطع تیر: " + drawn);
        return drawn;
    }

    private static string[] FaceLines(FaceRebar face)
    {
        if (face == null) return new string[0];
        var lines = new List<string>();
        if (face.Continuous.Any)
            lines.Add(face.Continuous.Label + " TYP");
        if (face.Added.Any)
            lines.Add(face.Added.Count + "d" + (int)face.Added.Diameter + " ADD" + (face.AddedInSecondRow ? " - 2nd ROW" : ""));
        return lines.ToArray();
    }

    // One corner or one end of a polyline bulged, to round its corners.
    private static void Bulge(ICad cad, object poly, int index, double value)
    {
        if (poly == null) return;
        try { cad.Call(poly, "SetBulge", index, value); } catch { }
    }

    private static void Rotate(ICad cad, object entity, double degrees)
    {
        if (entity == null) return;
        try { cad.Set(entity, "Rotation", degrees * Math.PI / 180); } catch { }
    }

    // A rectangle with rounded corners, drawn as one closed polyline.
    // Each curve is a quarter circle (bulge 0.414 = tan 22.5 deg).
    private static object RoundedRect(ICad cad, double x0, double y0, double x1, double y1, double radius)
    {
        // Two corner curves on one side can take at most 60% of it, so the arcs never meet.
        double limit = Math.Min(x1 - x0, y1 - y0) * 0.3;
        if (radius > limit) radius = limit;
        if (radius <= 0)
            return cad.Polyline(new double[] { x0, y0, x1, y0, x1, y1, x0, y1 }, true);
        var coords = new double[] {
            x0, y0 + radius, x0 + radius, y0, x1 - radius, y0, x1, y0 + radius,
            x1, y1 - radius, x1 - radius, y1, x0 + radius, y1, x0, y1 - radius };
        object poly = cad.Polyline(coords, true);
        double b = 0.41421356237309503;               // tan(pi/8)
        // Vertices run counter-clockwise from the bottom left, so the even segments are the four
        // corners and the odd segments are the straight sides.
        Bulge(cad, poly, 0, b); Bulge(cad, poly, 2, b); Bulge(cad, poly, 4, b); Bulge(cad, poly, 6, b);
        return poly;
    }

    // A bar drawn as a wide polyline dot. The two vertices must not coincide, or the filled
    // circle collapses to nothing.
    private static void Dot(ICad cad, double x, double y, double radius)
    {
        object poly = cad.Polyline(new double[] { x - radius, y, x + radius, y }, true);
        if (poly == null) { cad.Circle(x, y, radius); return; }
        Bulge(cad, poly, 0, 1);
        Bulge(cad, poly, 1, 1);
        try { cad.Set(poly, "ConstantWidth", radius * 2); } catch { }
    }

    // Width dimension at the beam top.
    private static void DrawWidthDim(ICad cad, double left, double right, double top, double value, BeamSectionOptions options)
    {
        double text = options.TextHeight;
        double dimY = top + text * 1.83;
        double tick = text * 0.7;
        cad.Layer("FORG_DIM", 1);
        cad.Polyline(new double[] { left, top + text * 0.83, left, top + text * 3.08 }, false);
        cad.Polyline(new double[] { right, top + text * 0.83, right, top + text * 3.08 }, false);
        cad.Polyline(new double[] { left, dimY, right, dimY }, false);
        cad.Line(left, dimY - tick * 0.4, left + tick, dimY + tick * 0.4);
        cad.Line(right, dimY + tick * 0.4, right - tick, dimY - tick * 0.4);
        // The value is divided by 10 and rounded with Math.Round's default to-even rule. For
        // example, 350 gives 35 and 325 gives 32. The padding spaces are counted when the text is
        // centred.
        string value2 = " " + (int)Math.Round(value / 10) + " ";
        cad.Text(value2, (left + right) / 2 - TextWidth(value2, text) / 2, dimY + text * 0.33, text);
    }

    private static void DrawDepthDim(ICad cad, double left, double bottom, double top, double value, BeamSectionOptions options)
    {
        double text = options.TextHeight;
        double dimX = left - text * 1.83;
        double tick = text * 0.7;
        cad.Layer("FORG_DIM", 1);
        cad.Polyline(new double[] { left - text * 3.08, bottom, left - text * 0.83, bottom }, false);
        cad.Polyline(new double[] { left - text * 3.08, top, left - text * 0.83, top }, false);
        cad.Polyline(new double[] { dimX, bottom, dimX, top }, false);
        cad.Line(dimX - tick * 0.4, bottom, dimX + tick * 0.4, bottom + tick);
        cad.Line(dimX + tick * 0.4, top, dimX - tick * 0.4, top - tick);
        string v = " " + (int)Math.Round(value / 10) + " ";
        // Rotated 90 deg, centred on the depth.
        object t = cad.Text(v, dimX - text * 0.25, (top + bottom) / 2 - TextWidth(v, text) / 2, text);
        Rotate(cad, t, 90);
    }

    // Leader from a face's bars to its lines of reinforcement text.
    private static void Leader(ICad cad, string[] lines, double anchorX, double anchorY, double shelfX,
        double direction, BeamSectionOptions options, string layer, int color)
    {
        if (lines == null || lines.Length == 0) return;
        double text = options.TextHeight;
        double height = text * 0.8;
        double shelfY = anchorY + direction * height;

        cad.Layer("FORG_DIM", 1);
        cad.Polyline(new double[] { anchorX, anchorY, anchorX + height, shelfY, shelfX, shelfY }, false);

        cad.Layer(layer, color);
        // The lines are stacked centred on the shelf.
        double lineGap = text * 1.4;
        // The stack is centred about the shelf. For example, two lines put the first baseline 0.35
        // text above the shelf and the second 1.05 text below it.
        double textY = shelfY + (lines.Length - 1) * lineGap / 2 - text * 0.35;
        foreach (var line in lines)
        {
            cad.Text(line, shelfX + text * 0.3, textY, text);
            textY -= lineGap;
        }
    }

    // ---------------- one section ----------------
    // Returns the width used, so the next block can start clear of it.
    private static double DrawSection(ControlContext ctx, BeamSectionType type, double left, double top,
        FaceRebar topFace, FaceRebar bottomFace, string title, bool atSupport, BeamSectionOptions options, bool detailed)
    {
        ICad cad = ctx.Cad;
        double text = options.TextHeight;
        double magnify = Mag(options);
        double width = type.Width * magnify;
        double depth = type.Depth * magnify;

        double x0 = left + text * 3.5;
        double x1 = x0 + width;
        double y0 = top - depth;
        double y1 = top;
        // Beam centre, so the profile note points at the middle of the drawn section.
        double midY = (top + y0) / 2;

        // Concrete outline - simple heavier line (the beam's own colour).
        cad.Layer("FORG_BEAM", 2);
        Wide(cad, cad.Polyline(new double[] { x0, y0, x1, y0, x1, y1, x0, y1 }, true), LineWidth(options) * 0.8);

        // Dimensions of the section, outside the concrete outline.
        DrawWidthDim(cad, x0, x1, y1, type.Width, options);
        DrawDepthDim(cad, x0, y0, y1, type.Depth, options);

        // Tie with rounded corners.
        double cover = type.Cover * magnify;
        cad.Layer("FORG_TIE", 8);
        Wide(cad, RoundedRect(cad, x0 + cover, y0 + cover, x1 - cover, y1 - cover,
            type.StirrupDiameter * 1.3 * magnify), LineWidth(options));

        // Bars sit inside the tie.
        double barInset = cover + type.StirrupDiameter * magnify;
        double topY = y1 - barInset;
        double bottomY = y0 + barInset;

        double[] topX = DrawFace(cad, type, topFace, x0, width, topY, barInset, true, options, magnify);
        double[] botX = DrawFace(cad, type, bottomFace, x0, width, bottomY, barInset, false, options, magnify);

        // The count is the larger of the two faces' counts, drawn on the face with more outer-row
        // bars.
        int ties = Math.Max(CrosstiesIn(type, topFace), CrosstiesIn(type, bottomFace));
        DrawCrossties(cad, type, ties, topX.Length >= botX.Length ? topX : botX, topY, bottomY, options, magnify);

        // Leaders, from the right-hand side of the section.
        double faceX = x1;
        double shelf = x1 + text * 5;

        // Anchors at the rightmost outer bar. With no bars it anchors barInset in from the right
        // face.
        Leader(cad, FaceLines(topFace), topX.Length != 0 ? topX[topX.Length - 1] : faceX - barInset, topY,
            shelf, 1, options, "FORG_BAR_TOP_TEXT", 4);
        Leader(cad, new string[] { "See Beam Profile" }, faceX - barInset * 0.5, midY,
            shelf, 1, options, "FORG_TEXT", 7);
        Leader(cad, FaceLines(bottomFace), botX.Length != 0 ? botX[botX.Length - 1] : faceX - barInset, bottomY,
            shelf, -1, options, "FORG_BAR_BOT_TEXT", 3);

        // Cover dimension, from the bottom left corner of the tie.
        cad.Layer("FORG_DIM", 1);
        cad.Polyline(new double[] { x0 + cover, y0 + cover, x0 + text * 1.6, y0 - text * 2.3, x0 + text * 4.6, y0 - text * 2.3 }, false);
        // Cover is shown in cm, rounded to even. For example, 40 gives 4 and 25 gives 2.
        cad.Text("Cover=" + (int)Math.Round(type.Cover / 10) + "cm", x0 + text * 4.9, y0 - text * 2.6, text);

        // Tie spacing - the closer spacing where the tie runs near the support.
        double spacing = (atSupport ? type.CriticalSpacing : type.NormalSpacing);
        cad.Layer("FORG_TIE", 8);
        cad.Text("STIRRUP %%c" + (int)type.StirrupDiameter + "@" + DrawingUnits.Spacing(spacing) + "cm" +
            (ties > 0 ? "  + " + ties + "%%c" + (int)type.StirrupDiameter + " CROSSTIE" : ""), x0, y0 - text * 4.4, text * 0.85);

        // Title under the section. Two sections are drawn for every type, so the title says
        // which one this is - the support face or the clear span.
        double titleY = y0 - text * 7.6;
        double titleH = text * 1.6;
        cad.Layer("FORG_BEAM", 2);
        // Beam-colour tick before the title.
        double tickLen = titleH * 0.7;
        Wide(cad, cad.Polyline(new double[] { x0, titleY + tickLen * 0.5, x0 + tickLen, titleY + tickLen * 0.5 }, false), tickLen);
        DrawingStyle.Use(ctx, true);
        cad.Text(title, x0 + tickLen * 1.8, titleY, titleH);
        DrawingStyle.Use(ctx, false);
        double titleWidth = Math.Max(TextWidth(title, titleH) + tickLen * 1.8, width);
        Wide(cad, cad.Polyline(new double[] { x0, titleY - text * 0.55, x0 + titleWidth, titleY - text * 0.55 }, false), text * 0.12);
        Wide(cad, cad.Polyline(new double[] { x0, titleY - text * 0.95, x0 + titleWidth, titleY - text * 0.95 }, false), text * 0.05);
        cad.Layer("FORG_TEXT", 7);
        cad.Text("Scale 1:" + (int)options.Scale, x0, titleY - text * 2.4, text);

        // Blocks beside a profile stop here; the detailed blocks add notes.
        if (!detailed) return BlockWidth(type, options);

        // Detailing notes.
        double notesY = titleY - text * 4.0;
        cad.Layer("FORG_TEXT", 7);
        cad.Text(type.SizeLabel + "   FRAME CONT. TYPE " + (type.FrameType ?? "-"), x0, notesY, text * 0.85);
        notesY -= text * 1.4;
        if (type.EffectiveDepth > 0)
        {
            cad.Text("EFFECTIVE DEPTH d = " + (int)Math.Round(type.EffectiveDepth) + " mm", x0, notesY, text * 0.85);
            notesY -= text * 1.4;
        }
        if (type.Fit != null)
        {
            // The face this cross-section shows - the top at the support, the bottom at midspan.
            FaceRebar shownFace = atSupport ? topFace : bottomFace;
            // The support block reports the top face and the midspan block the bottom face.
            int shownCount = shownFace.FirstRowCount;
            double barSpacing = type.Fit.ActualSpacing(shownCount, shownFace.Continuous.Diameter);
            if (barSpacing > 0)
            {
                cad.Text("BAR SPACING " + (int)Math.Round(barSpacing) + " / MAX " + (int)Math.Round(type.Fit.MaxSpacing) + " - 9-19-3-1-1", x0, notesY, text * 0.85);
                notesY -= text * 1.4;
            }
        }

        // As many members as fit on the line, at most four.
        double available = BlockWidth(type, options) + options.GapMm - text;
        double notesWidth = text * 0.85 * 0.99;
        string shown = "";
        int count = 0;
        foreach (string member in type.Members.Take(4))
        {
            string candidate = (count == 0 ? member : shown + ", " + member);
            // Reserve room for the truncation mark.
            string tail = (count + 1 < type.Members.Count) ? " ..." : "";
            // The first member is always shown, however long it is. Room for " ..." is reserved
            // only while more members follow.
            if (count > 0 && (candidate.Length + tail.Length) * notesWidth > available) break;
            shown = candidate;
            count++;
        }
        // The mark is added when more than four members exist or when the width cut the list
        // short.
        if (count < type.Members.Count) shown += " ...";
        cad.Text(shown, x0, notesY, text * 0.85);

        return BlockWidth(type, options);
    }

    // One face: two rows when its added bars sit in a second row.
    // Returns the plane position of each bar in the outer row, left to right.
    private static double[] DrawFace(ICad cad, BeamSectionType type, FaceRebar face, double left, double width,
        double y, double inset, bool isTop, BeamSectionOptions options, double k)
    {
        if (face.Continuous.Count + face.Added.Count == 0) return new double[0];
        cad.Layer(isTop ? "FORG_BAR_TOP_LINE" : "FORG_BAR_BOT_LINE", isTop ? 4 : 3);

        bool second = face.AddedInSecondRow && face.Added.Any;
        var outer = new List<BarRun> { face.Continuous };
        if (face.Added.Any && !second) outer.Add(face.Added);
        // Only AddedFirstRow of the added bars stay in the outer row. The rest go to the inner
        // row, and a count of zero or less draws nothing there.
        if (second && face.AddedFirstRow > 0)
            outer.Add(new BarRun { Count = face.AddedFirstRow, Diameter = face.Added.Diameter });
        double[] xs = PlaceRow(cad, outer, left, width, y, inset, k);

        if (second)
        {
            // Centre-to-centre distance between the two rows is half of each bar plus 25. For
            // example, 20 continuous and 16 added bars give 10 + 25 + 8 = 43, which leaves a clear
            // gap of 25. The inner row moves toward the middle of the section, down from the top
            // face and up from the bottom face.
            double drop = (face.Continuous.Diameter / 2 + 25 + face.Added.Diameter / 2) * k;
            double innerY = isTop ? y - drop : y + drop;
            PlaceRow(cad, new List<BarRun> { new BarRun { Count = face.Added.Count - face.AddedFirstRow, Diameter = face.Added.Diameter } },
                left, width, innerY, inset, k);
        }
        return xs;
    }

    // Crossties in a face's first row.
    private static int CrosstiesIn(BeamSectionType type, FaceRebar face)
    {
        if (type.Fit == null) return 0;
        int firstRow = face.FirstRowCount;
        // Fewer than three bars have no inner bar to tie.
        if (firstRow < 3) return 0;
        double diameter = face.Continuous.Diameter > 0 ? face.Continuous.Diameter : face.Added.Diameter;
        // Centre spacing of the row; the clear spacing decides the count.
        double spacing = type.Fit.ActualSpacing(firstRow, diameter);
        return Mabhas9Beam.CrosstiesInRow(firstRow, spacing - diameter);
    }

    // Crossties on the inner bars of a row, hooked at the top and the bottom.
    private static void DrawCrossties(ICad cad, BeamSectionType type, int count, double[] bars,
        double topY, double bottomY, BeamSectionOptions options, double k)
    {
        if (count <= 0 || bars.Length < 3) return;
        cad.Layer("FORG_TIE", 8);

        // The bars between the outer two.
        var innerBars = new List<double>();
        // The two end bars are held by the tie corners, so only the bars between them can take a
        // crosstie.
        for (int i = 1; i < bars.Length - 1; i++) innerBars.Add(bars[i]);

        // Choose which inner bars carry a crosstie, spread across the row.
        var chosen = new List<double>();
        if (count >= innerBars.Count)
            chosen.AddRange(innerBars);
        else
        {
            // Spreads the ties by a fractional step. For example, 5 inner bars with 3 ties give a
            // step of 1.667 and indices 0, 2 and 3. Because the step exceeds 1, the indices never
            // collide.
            double stepPos = innerBars.Count / (double)count;
            for (int i = 0; i < count; i++)
                chosen.Add(innerBars[(int)Math.Min(Math.Round(i * stepPos), innerBars.Count - 1)]);
        }

        // Both hook arcs are centred on the bar, so the vertical leg runs tangent to their left
        // side at m − h.
        double h = type.StirrupDiameter * 1.6 * k;   // hook radius
        // Per-axis run of a 45-degree tail six stirrup diameters long. For example, a stirrup of
        // 10 gives a hook radius of 16 and a tail of 60.
        double y = type.StirrupDiameter * 6.0 * k * 0.7071;
        foreach (double m in chosen.Distinct())
        {
            double lx = m - h;
            Wide(cad, cad.Polyline(new double[] { lx, bottomY, lx, topY }, false), LineWidth(options) * 0.8);
            cad.Arc(m, topY, h, 45, 180);
            double ax = m + h * 0.7071, ay = topY + h * 0.7071;
            cad.Line(ax, ay, ax + y, ay - y);
            cad.Arc(m, bottomY, h, 180, 315);
            double bx = m + h * 0.7071, by = bottomY - h * 0.7071;
            cad.Line(bx, by, bx + y, by + y);
        }
    }

    // Places a row of bars evenly across the section and returns their positions.
    private static double[] PlaceRow(ICad cad, IList<BarRun> runs, double left, double width, double y, double inset, double k)
    {
        if (runs.Sum(r => r.Count) <= 0) return new double[0];
        var diameters = new List<double>();
        foreach (var run in runs.OrderByDescending(r => r.Diameter))
            for (int i = 0; i < run.Count; i++) diameters.Add(run.Diameter);

        // The two largest bars go to the corners.
        if (diameters.Count > 2)
        {
            var middle = diameters.Skip(2).ToList();
            var corners = diameters.Take(2).ToList();
            diameters = new List<double> { corners[0] };
            diameters.AddRange(middle);
            diameters.Add(corners[1]);
        }

        // Every bar centre is spaced from the largest diameter, so the first and last centres sit
        // half the largest bar inside the inset. The bars are spread evenly centre to centre, not
        // by equal clear gaps.
        double diameter = diameters.Max();
        double first = left + inset + diameter * k / 2;
        double last = left + width - inset - diameter * k / 2;
        if (diameters.Count == 1)
        {
            // The only bar of a face sits in the middle.
            double x0 = (first + last) / 2;
            Dot(cad, x0, y, Radius(diameters[0]) * k);
            return new double[] { x0 };
        }
        var xs = new double[diameters.Count];
        for (int i = 0; i < diameters.Count; i++)
        {
            double fraction = i / (double)(diameters.Count - 1);
            xs[i] = first + (last - first) * fraction;
            Dot(cad, xs[i], y, Radius(diameters[i]) * k);
        }
        return xs;
    }

    // A bar's dot radius on the drawing. A minimum of a millimetre keeps the smallest
    // bar from drawing as a pinprick.
    private static double Radius(double diameter)
    {
        // The drawn radius is 0.45 × diameter. For example, a bar of 20 gives 9. The 1.0 floor is
        // applied before magnification.
        return Math.Max(diameter * BarRadiusFactor / 2, 1.0);
    }

    private static string MarkFor(int index)
    {
        string s = "";
        // Bijective base 26: 1 gives A, 26 gives Z, 27 gives AA and 28 gives AB. Zero or negative
        // input falls through to "A".
        while (index > 0) { int rem = (index - 1) % 26; s = ((char)('A' + rem)) + s; index = (index - 1) / 26; }
        return s.Length == 0 ? "A" : s;
    }
}
