using System.Collections.Generic;
using System.Linq;

/// <summary>One beam span inside a frame line, ready for the elevation drawing.</summary>
public class FrameSpan
{
    public PlanBeam Beam { get; set; }
    public BeamDesign Design { get; set; }
    public FrameClass Class { get; set; }
    public double Ve { get; set; }
    public double VeSeismic { get; set; }
    public bool LapHoops { get; set; }

    /// <summary>Centre-line distance of this span from the start of the frame line.</summary>
    public double Offset { get; set; }
    public double Length
    {
        get { return Beam != null ? Beam.Length : 0; }
    }
    public double EffectiveDepth { get; set; }
    public BeamBarFit Fit { get; set; }
    public bool IsSkew { get; set; }
    public double SkewAngle { get; set; }

    // Required bars per face (from the design envelope).
    public double RequiredTopLeft { get; set; }
    public double RequiredTopRight { get; set; }
    public double RequiredBottomMid { get; set; }
    public double RequiredBottomLeft { get; set; }
    public double RequiredBottomRight { get; set; }
    public double RequiredContinuousTop { get; set; }
    public double RequiredContinuousBottom { get; set; }

    public FaceRebar TopLeft { get; set; }
    public FaceRebar TopRight { get; set; }
    public FaceRebar BottomMid { get; set; }
    public FaceRebar BottomLeft { get; set; }
    public FaceRebar BottomRight { get; set; }

    public double CriticalLength { get; set; }
    public double CriticalSpacing { get; set; }
    public double NormalSpacing { get; set; }
    /// <summary>Stirrups in one critical end region (the right end uses the same count).</summary>
    public int CriticalStirrupCount { get; set; }
    /// <summary>Stirrups across the middle zone, including the anchors at its two ends.</summary>
    public int MiddleStirrupCount { get; set; }
    /// <summary>Length of the middle zone between the two critical regions.</summary>
    public double MiddleLength { get; set; }

    /// <summary>Total stirrups across both ends and the middle.</summary>
    public int TotalStirrups { get { return 2 * CriticalStirrupCount + MiddleStirrupCount; } }

    public double StirrupDiameter { get; set; }
    public int Crossties { get; set; }
    public bool ShearFromDemand { get; set; }
    /// <summary>How much this end's hooks grew to reach development (mm).</summary>
    public double TopAddedLength { get; set; }
    public double BottomAddedLength { get; set; }

    /// <summary>Extra development from a short lap splice at a face support (mm).</summary>
    public double BottomSupportAddedLength { get; set; }

    public int LabelIndex { get; set; }
    public string[] Warnings { get; set; }

    public FrameSpan()
    {
        TopLeft = new FaceRebar();
        TopRight = new FaceRebar();
        BottomMid = new FaceRebar();
        BottomLeft = new FaceRebar();
        BottomRight = new FaceRebar();
        Warnings = new string[0];
        Fit = new BeamBarFit();
    }
}

/// <summary>A connected run of beams drawn as one elevation page.</summary>
public class BeamFrameLine
{
    public string Story { get; set; }
    public string Direction { get; set; }
    /// <summary>Constant X (X direction) or Y (Y direction) of the line, in model units.</summary>
    public double Ordinate { get; set; }
    public double AxisStart { get; set; }
    public double AxisEnd { get; set; }

    public List<FrameSpan> Spans { get; set; }
    public BarRun ContinuousTop { get; set; }
    public BarRun ContinuousBottom { get; set; }
    public double AddedDiameter { get; set; }
    public string TypeName { get; set; }
    /// <summary>Top-and-bottom reinforcement name of the line.</summary>
    public string ProfileName { get; set; }
    public double DevelopmentLength { get; set; }
    public double DevelopmentLengthTop { get; set; }
    public double DevelopmentLengthBottom { get; set; }
    public double LapLength { get; set; }
    public double LapLengthTop { get; set; }
    public double LapLengthBottom { get; set; }

    /// <summary>The spliced top and bottom continuous bars of the line.</summary>
    public SplicedBar TopBar { get; set; }
    public SplicedBar BottomBar { get; set; }

    public List<string> Warnings { get; set; }

    public BeamFrameLine()
    {
        Spans = new List<FrameSpan>();
        ContinuousTop = new BarRun();
        ContinuousBottom = new BarRun();
        Warnings = new List<string>();
    }

    public string Name
    {
        get { return Story + " - " + Direction + " @ " + (int)System.Math.Round(Ordinate); }
    }
    public double TotalLength
    {
        get
        {
            if (Spans.Count == 0) return 0;
            var last = Spans[Spans.Count - 1];
            return last.Offset + last.Length;
        }
    }
}

/// <summary>
/// Walks a story's beams by direction and connectivity, so each page is one continuous beam
/// line (drawn left to right) instead of one figure per beam.
/// </summary>
public static class BeamFrames
{
    const double LineTolerance = 100;   // beams on the same grid line
    const double GapTolerance = 3000;   // a jump longer than this starts a new frame

    /// <summary>How far a diagonal beam's end may be from the grid line a frame runs along and
    /// still be taken as part of it.</summary>
    const double SkewAttachTolerance = 300;

    /// <summary>A diagonal beam is joined to a frame only when its direction is close to that
    /// frame's.</summary>
    const double SkewAttachMaxAngle = 45;

    /// <summary>How much the direction may change between two diagonal beams before the
    /// chain is split at the corner.</summary>
    const double SkewChainMaxTurn = 15;

    /// <summary>How close two diagonal beams' ends must be to count as one chain.</summary>
    const double SkewChainJoinTolerance = 200;

    /// <param name="ctx">Carries the log of how the frames were built.</param>
    public static List<BeamFrameLine> Build(
        Etabs.Sdk.ControlContext ctx,
        IList<PlanBeam> beams,
        Dictionary<string, BeamDesign> designs,
        BeamRebarSettings settings)
    {
        var lines = new List<BeamFrameLine>();

        // Only X and Y beams start lines here. D beams are placed by AttachSkewBeams once every
        // orthogonal line exists, because they attach to those lines.
        foreach (var group in beams
            .Where(b => b.Direction == "X" || b.Direction == "Y")
            .GroupBy(b => b.Story + "|" + b.Direction, System.StringComparer.OrdinalIgnoreCase))
        {
            var sample = group.First();
            // Sorting by the cross-coordinate midpoint lets a single pass cut the group into lines
            // wherever the ordinate jumps.
            var orderedClusters = group.OrderBy(b => sample.Direction == "X"
                ? Middle(b.Y1, b.Y2)
                : Middle(b.X1, b.X2)).ToList();

            // Group by ordinate first.
            var current = new List<PlanBeam>();
            double currentOrdinate = 0;
            foreach (var b in orderedClusters)
            {
                double ord = sample.Direction == "X" ? Middle(b.Y1, b.Y2) : Middle(b.X1, b.X2);
                // The tolerance is measured from the first beam of the cluster, not the last, so
                // small drifts cannot chain. For example, ordinates 0, 80 and 160 give a line at 0
                // holding the first two, and 160 starts a new line.
                if (current.Count == 0 || System.Math.Abs(ord - currentOrdinate) <= LineTolerance)
                {
                    if (current.Count == 0) currentOrdinate = ord;
                    current.Add(b);
                    continue;
                }

                // Each finished cluster is then cut along its length into separate frames by
                // Split.
                lines.AddRange(Split(current, currentOrdinate, sample.Direction, designs, settings));
                current = new List<PlanBeam> { b };
                currentOrdinate = ord;
            }
            if (current.Count > 0)
                lines.AddRange(Split(current, currentOrdinate, sample.Direction, designs, settings));
        }

        // This runs before the counts, so diagonal spans and any lines made for them are logged
        // and sorted with the rest.
        int skewed = AttachSkewBeams(ctx, lines, beams, designs, settings);

        int designed = lines.Sum(f => f.Spans.Count(s => s.Design != null));
        int total = lines.Sum(f => f.Spans.Count);
        ctx.Log(
            "قاب\u200Cهای ساخته\u200Cشده: " + lines.Count + " — دهانه\u200Cها: " + total +
            " (دارای نتیجهٔ طراحی: " + designed + "، تیرِ زاویه\u200Cدارِ دوخته\u200Cشده: " + skewed + ")");

        // Lines created for diagonal chains are sorted in among the orthogonal ones by story,
        // direction and ordinate.
        return lines
            .OrderBy(f => f.Story, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Direction, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Ordinate)
            .ToList();
    }

    /// <summary>
    /// Attaches the diagonal (D-direction) beams to the frame lines that run along them.
    ///
    /// The diagonal beams of each story are first joined into chains. A chain joins a frame
    /// when one of its ends lies within <see cref="SkewAttachTolerance"/> of that frame's axis
    /// and its direction is within <see cref="SkewAttachMaxAngle"/> degrees of the frame's; its
    /// spans are then put ahead of the frame's first span or after its last one.
    ///
    /// A chain that follows no frame gets a frame line of its own, along X or Y, whichever it
    /// runs more along. Each such span is marked IsSkew with its SkewAngle.
    /// </summary>
    static int AttachSkewBeams(
        Etabs.Sdk.ControlContext context,
        List<BeamFrameLine> frames,
        IList<PlanBeam> beams,
        Dictionary<string, BeamDesign> designs,
        BeamRebarSettings settings)
    {
        // Only D beams are handled here, because X and Y beams already sit in frames.
        var diagonal = beams.Where(b => b.Direction == "D").ToList();
        if (diagonal.Count == 0) return 0;

        int attached = 0;
        int chainCount = 0;
        int leftover = 0;

        foreach (var storyGroup in diagonal.GroupBy(b => b.Story, System.StringComparer.OrdinalIgnoreCase))
        {
            foreach (var chain in SkewChains(storyGroup.ToList()))
            {
                var ends = ChainPoint(chain, true);
                var far = ChainPoint(chain, false);
                // This is the angle from the chain's first loose end to its last, between -180 and
                // 180 degrees. SkewOf folds it, so the direction of travel does not matter.
                double angle = System.Math.Atan2(far[1] - ends[1], far[0] - ends[0]) * 180 / System.Math.PI;

                // The orthogonal frame whose grid line the chain runs along.
                BeamFrameLine hostFrame = null;
                double bestMisalignment = double.MaxValue;
                bool hostAtStart = true;
                bool hostAtStartSameSide = true;
                foreach (var f in frames)
                {
                    if (!string.Equals(f.Story, storyGroup.Key, System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (SkewOf(angle, f.Direction) > SkewAttachMaxAngle) continue;
                    for (int e = 0; e < 2; e++)
                    {
                        var end = e == 0 ? ends : far;
                        // The end's off-axis distance, plus how far along the axis it stops
                        // short of the frame's nearer end.
                        double offAxis = System.Math.Abs((f.Direction == "X" ? end[1] : end[0]) - f.Ordinate);
                        if (offAxis > SkewAttachTolerance) continue;
                        double along = f.Direction == "X" ? end[0] : end[1];
                        double gapToStart = System.Math.Abs(along - f.AxisStart);
                        double gapToEnd = System.Math.Abs(along - f.AxisEnd);
                        // The end may lie inside the frame's extent or beyond it. Only its
                        // distance to the nearer frame end counts.
                        double protrusion = System.Math.Min(gapToStart, gapToEnd);
                        if (protrusion > SkewAttachTolerance) continue;
                        // Both distances must be within 300, and their sum picks the closest frame
                        // and chain end. For example, 120 off the axis and 90 past the end gives
                        // 210. On a tie the first one found is kept.
                        double misalignment = offAxis + protrusion;
                        if (misalignment >= bestMisalignment) continue;
                        bestMisalignment = misalignment;
                        hostFrame = f;
                        // Which end of the frame the chain meets, and which end of the chain
                        // meets it.
                        hostAtStart = gapToStart <= gapToEnd;
                        hostAtStartSameSide = e == 0;
                    }
                }

                if (hostFrame != null)
                {
                    // Orient the chain so the end that meets the frame is next to it.
                    if (hostAtStart == hostAtStartSameSide) chain.Reverse();
                    var skewSpans = chain.Select(b => SkewSpan(b, designs, settings, hostFrame.Direction)).ToList();
                    if (hostAtStart)
                    {
                        // It runs ahead of the host's first span.
                        double shift = skewSpans.Sum(s => s.Length);
                        foreach (var s in hostFrame.Spans) s.Offset += shift;
                        double o = 0;
                        foreach (var s in skewSpans) { s.Offset = o; o += s.Length; }
                        hostFrame.Spans.InsertRange(0, skewSpans);
                    }
                    else
                    {
                        // TotalLength is read again on each pass, so each appended span starts
                        // where the previous one ends.
                        foreach (var s in skewSpans) { s.Offset = hostFrame.TotalLength; hostFrame.Spans.Add(s); }
                    }
                    attached += chain.Count;
                    chainCount++;
                    continue;
                }

                // A diagonal chain that follows no frame keeps its own frame line, along the
                // axis it runs more along.
                bool alongX = System.Math.Abs(far[0] - ends[0]) >= System.Math.Abs(far[1] - ends[1]);
                double length = (alongX ? far[0] - ends[0] : far[1] - ends[1]);
                // Reversing makes the line run towards increasing coordinate, so AxisStart is
                // below AxisEnd and offsets grow left to right.
                if (length < 0)
                {
                    chain.Reverse();
                    var swap = ends; ends = far; far = swap;
                }

                var own = new BeamFrameLine
                {
                    Story = storyGroup.Key,
                    Direction = alongX ? "X" : "Y",
                    Ordinate = alongX ? (ends[1] + far[1]) / 2 : (ends[0] + far[0]) / 2,
                    AxisStart = alongX ? ends[0] : ends[1],
                    AxisEnd = alongX ? far[0] : far[1],
                };
                double o2 = 0;
                foreach (var b in chain)
                {
                    var span = SkewSpan(b, designs, settings, own.Direction);
                    span.Offset = o2;
                    o2 += span.Length;
                    own.Spans.Add(span);
                }
                frames.Add(own);
                leftover++;

                // Spans in lines of their own are counted too, so the returned value is every
                // diagonal span placed.
                attached += chain.Count;
            }
        }

        context.Log(
            "تیرِ زاویه\u200Cدار: " + attached + " دهانه — " + chainCount + " زنجیره در امتدادِ قابِ هم\u200Cراستا (تا " +
            SkewAttachMaxAngle + " درجه) دوخته شد، " + leftover + " قابِ مورب جدا.");
        return attached;
    }

    /// <summary>
    /// One diagonal beam as a span of a frame, marked with how far it stands off the frame's
    /// direction.
    /// </summary>
    static FrameSpan SkewSpan(
        PlanBeam beam,
        Dictionary<string, BeamDesign> designs,
        BeamRebarSettings settings,
        string direction)
    {
        BeamDesign design;
        // A beam without design results still gets a span, and its required areas stay 0.
        designs.TryGetValue(beam.UniqueName, out design);
        // The offset of 0 is replaced by the caller.
        var span = BuildSpan(beam, design, 0, settings);
        span.IsSkew = true;
        // This is measured against the frame's direction and lies between 0 and 90 degrees.
        span.SkewAngle = SkewOf(beam.AngleDeg, direction);
        return span;
    }

    /// <summary>
    /// The diagonal beams of one story, joined end to end where an end of one lies near the end
    /// of another, at about the same level, and their directions agree.
    ///
    /// A turn above <see cref="SkewChainMaxTurn"/> degrees is taken as the end of one chain and
    /// the start of another.
    /// </summary>
    static List<List<PlanBeam>> SkewChains(List<PlanBeam> beams)
    {
        var chains = new List<List<PlanBeam>>();
        // Chains are seeded from the remaining beam with the lowest X, then the lowest Y. Each
        // beam is removed once used, so it lands in exactly one chain, alone if nothing joins it.
        var remaining = beams.OrderBy(b => System.Math.Min(b.X1, b.X2)).ThenBy(b => System.Math.Min(b.Y1, b.Y2)).ToList();

        while (remaining.Count > 0)
        {
            var chain = new List<PlanBeam> { remaining[0] };
            remaining.RemoveAt(0);

            // The chain grows from its last beam first, then from its first beam.
            foreach (bool forward in new[] { true, false })
            {
                while (true)
                {
                    var tip = ChainPoint(chain, !forward);
                    var edge = forward ? chain[chain.Count - 1] : chain[0];
                    // Walk outward from the tip through the attached beam.
                    var spare = Dist(tip, edge.X1, edge.Y1) < Dist(tip, edge.X2, edge.Y2)
                        ? new[] { edge.X2, edge.Y2 } : new[] { edge.X1, edge.Y1 };
                    // (ux, uy) points from the edge beam's inner end out through the tip.
                    double ux = tip[0] - spare[0], uy = tip[1] - spare[1];

                    // A candidate must be within 50 in elevation and have its nearer end within
                    // 200 of the tip. Its other end must lie ahead along (ux, uy), giving a
                    // positive dot product. Its line must also turn at most 15 degrees. The
                    // nearest such candidate wins.
                    var next = remaining
                        .Where(b => System.Math.Abs(b.Z - edge.Z) <= 50)
                        .Select(b =>
                        {
                            // The nearer end of the candidate; the other is its outward end.
                            bool aIsNear = Dist(tip, b.X1, b.Y1) <= Dist(tip, b.X2, b.Y2);
                            double ox = aIsNear ? b.X2 : b.X1, oy = aIsNear ? b.Y2 : b.Y1;
                            return new { b, d = System.Math.Min(Dist(tip, b.X1, b.Y1), Dist(tip, b.X2, b.Y2)),
                                outward = (ox - tip[0]) * ux + (oy - tip[1]) * uy };
                        })
                        // Joined at the tip, leaving outward (never doubling back), on the same
                        // line rather than at a corner.
                        .Where(c => c.d <= SkewChainJoinTolerance && c.outward > 0
                                    && Turn(edge.AngleDeg, c.b.AngleDeg) <= SkewChainMaxTurn)
                        .OrderBy(c => c.d)
                        .FirstOrDefault();

                    // When no candidate is found, growth in this direction ends.
                    if (next == null) break;
                    remaining.Remove(next.b);
                    if (forward) chain.Add(next.b); else chain.Insert(0, next.b);
                }
            }

            chains.Add(chain);
        }
        return chains;
    }

    /// <summary>The loose end point of the chain's first or last beam.</summary>
    static double[] ChainPoint(List<PlanBeam> chain, bool first)
    {
        // Of the end beam's two points, the one further from its neighbour is the chain's end.
        var b = first ? chain[0] : chain[chain.Count - 1];
        // A single beam has no neighbour, so its first end is point 1 and its last is point 2. A
        // lone beam therefore keeps its drawing order.
        if (chain.Count == 1) return first ? new[] { b.X1, b.Y1 } : new[] { b.X2, b.Y2 };
        var rest = first ? chain[1] : chain[chain.Count - 2];
        double d1 = System.Math.Min(Dist(new[] { b.X1, b.Y1 }, rest.X1, rest.Y1), Dist(new[] { b.X1, b.Y1 }, rest.X2, rest.Y2));
        double d2 = System.Math.Min(Dist(new[] { b.X2, b.Y2 }, rest.X1, rest.Y1), Dist(new[] { b.X2, b.Y2 }, rest.X2, rest.Y2));
        // On a tie, point 1 is taken.
        return d1 >= d2 ? new[] { b.X1, b.Y1 } : new[] { b.X2, b.Y2 };
    }

    static double Dist(double[] p, double x, double y)
    {
        return System.Math.Sqrt((p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y));
    }

    /// <summary>Smallest angle between two beam directions, reading a beam and its reverse as the
    /// same line.</summary>
    static double Turn(double a, double b)
    {
        // For example, 10 and 185 degrees give 175, which folds to 5, since a beam and its reverse
        // differ by 180.
        double d = System.Math.Abs(a - b) % 180;
        return d > 90 ? 180 - d : d;
    }

    /// <summary>How far a beam direction stands off the X or Y plan axis, in degrees.</summary>
    static double SkewOf(double angleDeg, string direction)
    {
        // The result lies between 0 and 90. For example, -30 degrees is 30 off X and 60 off Y, and
        // 170 degrees is 10 off X.
        double a = System.Math.Abs(angleDeg) % 180;
        if (a > 90) a = 180 - a;
        return direction == "X" ? a : System.Math.Abs(90 - a);
    }

    /// <summary>
    /// Splits a clump of beams on one ordinate into connected frames by chainage with a gap
    /// tolerance.
    /// </summary>
    static List<BeamFrameLine> Split(
        List<PlanBeam> cluster,
        double ordinate,
        string direction,
        Dictionary<string, BeamDesign> designs,
        BeamRebarSettings settings)
    {
        var frames = new List<BeamFrameLine>();
        // Sorting on the lower end makes the beam's drawing direction irrelevant.
        var ordered = cluster.OrderBy(b => direction == "X" ? System.Math.Min(b.X1, b.X2) : System.Math.Min(b.Y1, b.Y2)).ToList();

        BeamFrameLine current = null;
        double currentEnd = 0;
        double offset = 0;
        foreach (var b in ordered)
        {
            double start = direction == "X" ? System.Math.Min(b.X1, b.X2) : System.Math.Min(b.Y1, b.Y2);
            double end = direction == "X" ? System.Math.Max(b.X1, b.X2) : System.Math.Max(b.Y1, b.Y2);

            // The gap is measured from the last placed beam's end. A beam starting 4000 beyond it
            // opens a new frame, while overlaps and gaps up to 3000 stay in the current frame.
            if (current == null || start - currentEnd > GapTolerance)
            {
                current = new BeamFrameLine
                {
                    Story = b.Story,
                    Direction = direction,
                    Ordinate = ordinate,
                    AxisStart = start
                };
                frames.Add(current);
                // Offsets are chainage from the frame start, so a bridged gap remains a gap
                // between spans rather than being closed.
                offset = start;
            }

            BeamDesign design;
            designs.TryGetValue(b.UniqueName, out design);
            var span = BuildSpan(b, design, start - offset, settings);
            current.Spans.Add(span);
            // AxisEnd follows the last beam in start order, which is the frame's far end unless an
            // earlier beam reaches further.
            current.AxisEnd = end;
            currentEnd = end;
        }
        return frames;
    }

    static FrameSpan BuildSpan(PlanBeam beam, BeamDesign design, double offset, BeamRebarSettings settings)
    {
        // Without seismic settings every span is Intermediate. Otherwise the class comes from the
        // beam's plan vector.
        var frameClass = settings.Seismic == null
            ? FrameClass.Intermediate
            : settings.Seismic.Beam(beam.X2 - beam.X1, beam.Y2 - beam.Y1);
        var span = new FrameSpan
        {
            Beam = beam,
            Design = design,
            Offset = offset,
            Class = frameClass,
        };

        double width = beam.T2;
        double height = beam.T3;
        // A stirrup size of 0 or less falls back to 8, and the class minimum can then raise it.
        double dia = settings.StirrupDiameter > 0 ? settings.StirrupDiameter : 8;
        dia = System.Math.Max(dia, Mabhas9Beam.MinStirrupDiameterFor(span.Class));
        span.StirrupDiameter = dia;
        span.Fit = new BeamBarFit
        {
            Width = width,
            Cover = settings.Cover,
            StirrupDiameter = dia,
            AggregateSize = settings.AggregateSize,
            Fy = settings.Fy
        };
        span.EffectiveDepth = Mabhas9Beam.EffectiveDepth(height, settings.Cover, dia, 20);
        span.CriticalLength = Mabhas9Beam.CriticalLength(height);

        // Without design stations, all required areas stay 0.
        if (design != null && design.Stations.Count > 0)
        {
            double length = beam.Length;
            // The bottom demand at each end is read over the end fifth of the span, outside
            // the middle 0.6L around the midspan.
            double midHalf = 0.6 * length / 2;

            System.Func<System.Func<BeamStation, bool>, System.Func<BeamStation, double>, double> area = (where, val) =>
                design.Stations.Where(where).Select(val).DefaultIfEmpty(0).Max();

            var left = new BeamStation
            {
                AsTop = area(s => s.Position <= length / 2, s => s.AsTop),
                AsBot = area(s => s.Position <= length / 2 - midHalf, s => s.AsBot),
            };
            var right = new BeamStation
            {
                AsTop = area(s => s.Position >= length / 2, s => s.AsTop),
                AsBot = area(s => s.Position >= length / 2 + midHalf, s => s.AsBot),
            };

            span.RequiredTopLeft = left.AsTop;
            span.RequiredTopRight = right.AsTop;
            span.RequiredBottomMid = design.MaxAsBot;

            double peakTop = System.Math.Max(left.AsTop, right.AsTop);
            var continuous = Mabhas9Beam.ContinuousMinimums(span.Class, design.MaxAsBot, peakTop);
            // The bottom at each face is at least the minimum tied to the top area at that same
            // end.
            span.RequiredBottomLeft = System.Math.Max(left.AsBot, Mabhas9Beam.PositiveAtFaceMinimum(span.Class, left.AsTop));
            span.RequiredBottomRight = System.Math.Max(right.AsBot, Mabhas9Beam.PositiveAtFaceMinimum(span.Class, right.AsTop));
            // ContinuousMinimums returns the bottom value first, then the top.
            span.RequiredContinuousBottom = continuous[0];
            span.RequiredContinuousTop = continuous[1];
        }

        return span;
    }

    static double Middle(double a, double b)
    {
        return (a + b) / 2;
    }
}
