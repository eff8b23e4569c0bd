using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One lap splice: along-frame start and length, plus whether it fell inside the
/// preferred zone (9-11-6-6-5) or not.
/// </summary>
public class BarSplice
{
    /// <summary>Along-frame position where the splice starts.</summary>
    public double Start { get; set; }
    /// <summary>Length of the lap.</summary>
    public double Length { get; set; }
    /// <summary>Along-frame position where the splice ends.</summary>
    public double End { get { return Start + Length; } }
    /// <summary>True only for a preferred position (9-11-6-6-5); false when stock length forced it elsewhere.</summary>
    public bool AtPreferredPlace { get; set; }
}

/// <summary>
/// One run of main rebar along a frame, pieced and spliced to fit the
/// available stock length - or flagged as a Problem when it cannot be done.
/// </summary>
public class SplicedBar
{
    /// <summary>True for a top bar, false for a bottom bar.</summary>
    public bool IsTop { get; set; }
    /// <summary>Bar diameter.</summary>
    public double Diameter { get; set; }
    /// <summary>How many parallel bars this run represents.</summary>
    public int Count { get; set; }
    /// <summary>The pieces to order, in cut-order along the frame.</summary>
    public List<double> Pieces { get; set; }
    /// <summary>The lap splices joining the <see cref="Pieces"/> end to end.</summary>
    public List<BarSplice> Splices { get; set; }
    /// <summary>The hook tail already included in the cut pieces.</summary>
    public double HookTail { get; set; }
    /// <summary>How the plan failed, or null when it succeeded.</summary>
    public string Problem { get; set; }
    /// <summary>
    /// Offsets along the frame where the bottom run is broken by a depth change.
    /// </summary>
    public List<double> Breaks { get; set; }
    /// <summary>
    /// Each entry is { from, to, startFlag, endFlag }. A flag is 1.0 where that piece end is a
    /// range end, and 0.0 where it ends at a lap.
    /// </summary>
    public List<double[]> Ranges { get; set; }
    public SplicedBar()
    {
        Pieces = new List<double>();
        Splices = new List<BarSplice>();
        Breaks = new List<double>();
        Ranges = new List<double[]>();
    }
}

/// <summary>
/// Pieces out a bar run so that bars cut from the available stock length still
/// cover the whole frame, placing every lap in a preferred zone where it can and
/// never inside a joint region.
/// </summary>
public static class BeamSplicePlanner
{
    /// <summary>
    /// One sixth of the span on either side of a zone centre, so a 6000 span gives zones 2000 wide.
    /// </summary>
    public const double NeighbourhoodSpanRatio = 1d / 6d;
    public const double MaxCrank = 75d;
    public static SplicedBar Plan(BeamFrameLine frame, BarRun run, bool isTop,
        double lapLength, double stockLength, double hookTail, double breakExtension = 0)
    {
        var bar = new SplicedBar { IsTop = isTop, Diameter = run.Diameter, Count = run.Count, HookTail = hookTail };
        double total = frame.TotalLength;
        // With a zero-length frame or an empty run, no pieces are planned and no Problem is set.
        if (total <= 0 || !run.Any) return bar;

        // A depth change between adjacent spans larger than the crank limit breaks the
        // bottom run; each part is planned on its own, extended past the break.
        if (!isTop) for (int i = 1; i < frame.Spans.Count; i++)
            if (Math.Abs(frame.Spans[i].Beam.T3 - frame.Spans[i - 1].Beam.T3) > 75.000001)
                bar.Breaks.Add(frame.Spans[i].Offset);
        // A depth step of exactly 75 does not break the run; the small excess absorbs rounding.
        double start = 0;
        for (int r = 0; r <= bar.Breaks.Count; r++)
        {
            // Ranges overlap across a break by breakExtension each way. A break at 6000 with
            // extension 500 gives 0-6500 and then 5500 onward.
            double end = r < bar.Breaks.Count ? bar.Breaks[r] + breakExtension : total;
            PlanRange(bar, frame, isTop, lapLength, stockLength, hookTail, start, end);
            if (r < bar.Breaks.Count) start = bar.Breaks[r] - breakExtension;
        }

        int compromised = bar.Splices.Count(s => !s.AtPreferredPlace);
        // A Problem already set by a range, such as stock too short, is kept in place of this
        // count.
        if (compromised > 0 && bar.Problem == null)
            bar.Problem = compromised + " LAP(S) NOT AT THE ZONE OF 9-11-6-6-5 - STOCK LENGTH GOVERNS, CHECK";
        return bar;
    }

    // A bar longer than stock length is lapped. Each lap goes at the furthest preferred
    // position the current piece can reach; failing that, at the furthest reach, moved
    // back out of any joint region.
    private static void PlanRange(SplicedBar bar, BeamFrameLine frame, bool isTop,
        double lapLength, double stockLength, double hookTail, double a, double b)
    {
        // Cut length of the range with the hook tail at both ends.
        double need = (b - a) + 2 * hookTail;
        // A non-positive stock length means unlimited stock, so the range is cut as one piece.
        if (stockLength <= 0 || need <= stockLength)
        {
            bar.Pieces.Add(DrawingUnits.RoundCut(need));
            bar.Ranges.Add(new[] { a, b, 1.0, 1.0 });
            return;
        }
        if (lapLength <= 0) lapLength = 300;
        // Stock must exceed 1.5 laps, or a piece would be mostly lap. In that case the range stays
        // one uncut piece and is flagged.
        if (stockLength <= lapLength * 1.5)
        {
            bar.Pieces.Add(DrawingUnits.RoundCut(need));
            bar.Ranges.Add(new[] { a, b, 1.0, 1.0 });
            bar.Problem = "STOCK LENGTH TOO SHORT FOR LAP " + (int)lapLength + " - SPLICES NOT PLANNED";
            return;
        }

        // The first piece starts at a - hookTail because its hook tail sits before the range
        // start. Preferred laps must lie wholly inside the range.
        var preferred = PreferredPositions(frame, isTop, lapLength).Where(p => p > a && p + lapLength < b).ToList(); var starts = new List<double>(); double reached = a - hookTail; int guard = 0;
        while (reached + stockLength < b + hookTail && guard++ < 50)
        {
            // This is the latest lap start that still ends within the current piece. With reached
            // = -200, stock 12000 and lap 800, it is 11000.
            double furthest = reached + stockLength - lapLength;
            // Positions are sorted ascending, so the last match is the furthest reachable one.
            double? inZone = preferred.Where(p => p > reached && p <= furthest).Select(p => (double?)p).LastOrDefault();
            double startNext; bool atPreferred = inZone.HasValue;
            if (inZone.HasValue) startNext = inZone.Value;
            else
            {
                startNext = furthest;
                int fuse = 0;
                // The lap steps back by half a lap until it clears every joint region, but never
                // to or behind the current piece start.
                while (InJoint(frame, startNext, lapLength) && startNext > reached && fuse++ < 40)
                    startNext -= lapLength * 0.5;
            }
            // When no forward step is possible, planning stops, the last piece takes the whole
            // remainder and the range is flagged.
            if (startNext <= reached || startNext <= a)
            {
                bar.Problem = "NO LAP POSITION CLEAR OF JOINT REGIONS - PIECE LONGER THAN STOCK LENGTH, CHECK";
                break;
            }
            starts.Add(startNext);
            bar.Splices.Add(new BarSplice { Start = startNext, Length = lapLength, AtPreferredPlace = atPreferred });
            reached = startNext;
        }

        double cutAt = a - hookTail, prevEnd = a;
        for (int i = 0; i < starts.Count; i++)
        {
            double s = starts[i];
            // The piece runs from the previous cut to the end of this lap. Continuing the example
            // above: 11000 + 800 - (-200) = 12000.
            bar.Pieces.Add(DrawingUnits.RoundCut(s + lapLength - cutAt));
            bar.Ranges.Add(new[] { prevEnd, s + lapLength, i == 0 ? 1.0 : 0.0, 0.0 });
            cutAt = s; prevEnd = s;
        }
        bar.Pieces.Add(DrawingUnits.RoundCut(b + hookTail - cutAt));
        bar.Ranges.Add(new[] { prevEnd, b, starts.Count == 0 ? 1.0 : 0.0, 1.0 });
    }

    // 9-11-6-6-5: top laps are centred at midspan, bottom laps at the third points of
    // each span; positions that would overlap a joint region are dropped.
    private static List<double> PreferredPositions(BeamFrameLine frame, bool isTop, double lapLength)
    {
        var pos = new List<double>();
        foreach (FrameSpan s in frame.Spans)
        {
            // The lap is centred on midspan. For span 6000 and lap 800, it starts at Offset +
            // 2600.
            if (isTop) pos.Add(s.Offset + s.Length / 2 - lapLength / 2);
            else
            {
                pos.Add(s.Offset + s.Length / 3 - lapLength / 2);
                pos.Add(s.Offset + s.Length * 2 / 3 - lapLength / 2);
            }
        }
        // The ascending order is what PlanRange relies on to pick the furthest reachable position.
        return pos.Where(p => p > 0 && !InJoint(frame, p, lapLength)).OrderBy(p => p).ToList();
    }

    // A lap may not overlap the end region of any span: the larger of the span's
    // critical length and its depth, measured from either end.
    public static bool InJoint(BeamFrameLine frame, double start, double lapLength)
    {
        double end = start + lapLength;
        foreach (FrameSpan s in frame.Spans)
        {
            // The end region is the larger of the span's critical length and its depth T3.
            double h = Math.Max(s.CriticalLength, s.Beam.T3);
            double jRight = s.Offset + h, jLeft = s.Offset + s.Length - h;
            // The comparisons are strict, so a lap that only touches the edge of an end region is
            // allowed.
            if (end > s.Offset && start < jRight) return true;            // left joint of this span
            if (end > jLeft && start < s.Offset + s.Length) return true;  // its right joint
        }
        return false;
    }

    /// <summary>
    /// Allowed zones for a lap (9-11-6-6-5): top = midspan ± L/6 of each span;
    /// bottom = ± L/6 around each third point of each span.
    /// </summary>
    public static List<double[]> AllowedZones(BeamFrameLine frame, bool isTop)
    {
        var zones = new List<double[]>();
        foreach (FrameSpan s in frame.Spans)
        {
            double nb = s.Length * NeighbourhoodSpanRatio;
            if (!isTop)
            {
                zones.Add(new[] { s.Offset + s.Length / 3 - nb, s.Offset + s.Length / 3 + nb });
                zones.Add(new[] { s.Offset + s.Length * 2 / 3 - nb, s.Offset + s.Length * 2 / 3 + nb });
            }
            else
            {
                double mid = s.Offset + s.Length / 2;
                zones.Add(new[] { mid - nb, mid + nb });
            }
        }
        return zones;
    }
}
