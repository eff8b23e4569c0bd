using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// The designer: one list of beams in, finished rebar out.
///
/// Per beam it works out what must be continuous, what must be added at each end,
/// what each stirrup zone needs, and how long bars have to be. Per story it then goes
/// back and settles everything that must meet across beams and across supports, and
/// hands the story a bounded number of section types.
/// </summary>
public static class BeamRebarDesign
{
    /// <summary>
    /// Prefix for messages that report bars not fitting in the section or joint.
    /// </summary>
    public const string NoRoom = "NO ROOM: ";

    public class StoryTypeReport
    {
        public string Story { get; set; }
        /// <summary>Distinct continuous-bar arrangements used in the story.</summary>
        public int Arrangements { get; set; }
        /// <summary>Distinct span reinforcement types in the story.</summary>
        public int Types { get; set; }
        /// <summary>Distinct section sizes used in the story.</summary>
        public int Sections { get; set; }
        /// <summary>
        /// The per-story type cap from the settings; zero or less means no cap.
        /// </summary>
        public int Requested { get; set; }
        /// <summary>
        /// Sum over merges of the smaller group's frame count.
        /// </summary>
        public int FramesMerged { get; set; }
    }

    public static List<StoryTypeReport> Apply(ControlContext ctx,
        IList<BeamFrameLine> frames, BeamRebarSettings settings)
    {
        var reports = new List<StoryTypeReport>();
        if (frames.Count == 0)
            return reports;

        // Continuous-bar arrangements per story, merged down to the allowed type count.
        var clusters = new Dictionary<string, List<TypeCluster>>(StringComparer.OrdinalIgnoreCase);
        foreach (var story in frames.GroupBy(f => f.Story, StringComparer.OrdinalIgnoreCase))
        {
            var arrangements = InitialClusters(story.ToList(), settings);
            var merged = Merge(arrangements, settings);
            // Merge has already reduced this list in place, so the stored and reported counts are
            // after merging.
            clusters[story.Key ?? ""] = arrangements;

            reports.Add(new StoryTypeReport
            {
                Story = story.Key,
                Arrangements = arrangements.Count,
                Requested = settings.MaxTypesPerStory,
                FramesMerged = merged
            });
        }

        // Put the continuous bars on the frames. If the group's bars won't lap in two
        // rows, raise to the next stock size and put THOSE on; only if a span still
        // can't take them is it reported.
        foreach (var entry in clusters)
        {
            foreach (var cluster in entry.Value)
            {
                AssignCluster(cluster, settings);
                if (ClusterFits(cluster))
                    continue;

                // Snapshot of the stock-limited choice. The runs are copied so that it can be put
                // back unchanged if no larger diameter makes every span fit.
                var stockLimited = new
                {
                    Top = cluster.Top.Copy(),
                    Bottom = cluster.Bottom.Copy(),
                    Problem = cluster.Problem,
                    Note = cluster.Note
                };

                double current = Math.Max(cluster.Top.Diameter, cluster.Bottom.Diameter);

                bool raised = false;
                // Each larger available diameter in turn, top and bottom alike.
                foreach (var compDiameter in BeamRebarChoice.Diameters.Where(d => d > current + 0.5))
                {
                    // A one-size list forces ChooseContinuous to the diameter being tried, at top
                    // and bottom alike.
                    var only = new[] { compDiameter };

                    var topChoice = BeamRebarChoice.ChooseContinuous(
                        cluster.TopArea, cluster.Fits, compDiameter, only);
                    var bottomChoice = BeamRebarChoice.ChooseContinuous(
                        cluster.BottomArea, cluster.Fits, compDiameter, only);

                    if (topChoice.Problem != null || bottomChoice.Problem != null
                        || !topChoice.Run.Any || !bottomChoice.Run.Any)
                        continue;

                    // The old group problem and note come off the frames before new bars go on,
                    // because AssignCluster only adds messages and would otherwise leave the stale
                    // text behind.
                    Unassign(cluster);
                    cluster.Top = topChoice.Run;
                    cluster.Bottom = bottomChoice.Run;
                    cluster.Problem = null;
                    cluster.Note = "CONTINUOUS RAISED TO %%c" + (int)compDiameter + " SO THE ADDED BARS FIT IN 2 ROWS";
                    AssignCluster(cluster, settings);

                    if (ClusterFits(cluster))
                    {
                        raised = true;
                        break;
                    }
                }

                if (!raised)
                {
                    // No larger size worked, so the original choice and its messages are restored
                    // and reassigned. Any span that still does not fit is reported later by the
                    // per-span checks.
                    Unassign(cluster);
                    cluster.Top = stockLimited.Top;
                    cluster.Bottom = stockLimited.Bottom;
                    cluster.Problem = stockLimited.Problem;
                    cluster.Note = stockLimited.Note;
                    AssignCluster(cluster, settings);
                }
            }
        }

        // This runs only after the continuous bars are final, because span types are grouped by
        // their continuous-bar labels.
        foreach (var report in reports)
            LimitSpanTypes(frames.Where(f =>
                string.Equals(f.Story, report.Story, StringComparison.OrdinalIgnoreCase)).ToList(),
                settings);

        // Only now that each span has its own cap and bottom bars are known.
        foreach (var frame in frames)
            MergeAddedAtSupports(frame);

        // Stirrups, code checks and anchorage, per span.
        foreach (var frame in frames)
            foreach (var span in frame.Spans)
            {
                // Stirrups must come first. They set the stirrup diameter, re-place the rows and
                // recompute the effective depth that the checks below use.
                Stirrups(span, frame.AddedDiameter, settings);

                var spanProblems = span.Warnings.ToList();
                spanProblems.AddRange(Mabhas9Beam.Warnings(
                    span.Class, span.Beam.T2, span.Beam.T3, span.EffectiveDepth, span.Length,
                    span.StirrupDiameter));

                // Maximum tension steel ratio: the largest face is taken as the tension steel.
                double maxRho = Mabhas9Beam.MaxTensionRho(span.Class, settings.Fy);
                if (maxRho > 0 && span.EffectiveDepth > 0 && span.Beam.T2 > 0)
                {
                    double bd = span.Beam.T2 * span.EffectiveDepth;
                    // The face with the most steel is credited as the tension steel.
                    double credited = Faces(span).Max(f => f.Area);
                    double rho = credited / bd;
                    if (rho > maxRho + 1e-6)
                        spanProblems.Add("RHO " + (rho * 100.0).ToString("0.00", CultureInfo.InvariantCulture) + "% > "
                            + (maxRho * 100.0).ToString("0.0", CultureInfo.InvariantCulture) + "% - 9-20-6-2-2-1");
                    // At least two continuous bars of 12 mm or more at top and bottom.
                    foreach (var f in new[] { span.TopLeft, span.BottomMid })
                        if (f.Continuous.Count < 2 || f.Continuous.Diameter < 12)
                            spanProblems.Add("CONTINUOUS " + f.Continuous.Label.Replace("%%c", "D") + " < 2D12 - 9-20-6-2-2-1");
                }

                foreach (var face in Faces(span))
                {
                    var stock = face.Continuous;
                    if (stock.Any && span.Fit.MaxBarsPerRow(stock.Diameter) < stock.Count)
                        spanProblems.Add(NoRoom + stock.Count + "%%c" + (int)stock.Diameter
                            + " CONTINUOUS IN ONE ROW OF " + (int)span.Beam.T2 + " mm - 9-21-2-1-1");

                    var extra = face.Added;
                    if (extra.Any && !span.Fit.FitsTwoRows(stock.Count, stock.Diameter, extra.Count, extra.Diameter))
                        spanProblems.Add(NoRoom + stock.Label.Replace("%%c", "D") + " + "
                            + extra.Label.Replace("%%c", "D") + " IN 2 ROWS OF "
                            + (int)span.Beam.T2 + " mm - 9-21-2-1-1");
                }

                Anchorage(frame, span, settings, spanProblems);
                // Duplicate messages from the earlier passes are dropped here.
                span.Warnings = spanProblems.Distinct(StringComparer.Ordinal).ToArray();
            }

        // Splice length, staggering and place, per beam - then hoops over laps.
        foreach (var frame in frames)
            SpliceAndLengths(frame, settings);
        foreach (var frame in frames)
            LapHoops(frame, settings);

        foreach (var report in reports)
        {
            var spans = frames
                .Where(f => string.Equals(f.Story, report.Story, StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => f.Spans).ToList();

            report.Types = spans.Select(SpanTypeKey).Distinct(StringComparer.Ordinal).Count();
            report.Sections = spans.Select(s => s.Beam.SizeLabel).Distinct(StringComparer.Ordinal).Count();

            ctx.Log("طبقهٔ " + report.Story
                + " — آرایش سراسری: " + report.Arrangements
                + "، تیپ تیر: " + report.Types
                + "، ابعاد مقطع: " + report.Sections
                + (report.Requested > 0 ? "، سقف خواسته\u200Cشده: " + report.Requested : ""));
        }
        return reports;
    }

    /// <summary>
    /// An added bar hooked into a joint needs its hook development length inside the support.
    /// The room for that is the depth of the column at this joint, less cover and tie.
    /// Where no column is in the model, the anchorage is reported for checking.
    /// </summary>
    static void Anchorage(BeamFrameLine frame, FrameSpan span, BeamRebarSettings settings, List<string> problems)
    {
        int index = frame.Spans.IndexOf(span);
        var faces = new[]
        {
            new { Face = span.TopLeft, Other = index > 0 ? frame.Spans[index - 1] : null },
            new { Face = span.BottomLeft, Other = index > 0 ? frame.Spans[index - 1] : null },
            new { Face = span.TopRight, Other = index + 1 < frame.Spans.Count ? frame.Spans[index + 1] : null },
            new { Face = span.BottomRight, Other = index + 1 < frame.Spans.Count ? frame.Spans[index + 1] : null }
        };
        foreach (var f in faces)
        {
            // Only faces with added bars hooked into a joint that has a neighbouring span are
            // checked. The outer ends of a beam line never are.
            if (!f.Face.HookedInJoint || !f.Face.Added.Any || f.Other == null)
                continue;

            double d = f.Face.Added.Diameter;
            double ldh = Mabhas9Hook.DevelopmentLength(
                span.Class == FrameClass.Special, d, settings.Fy, settings.Fc);

            // Without a support-depth source the depth is zero, and the anchorage is reported for
            // checking rather than tested.
            double columnDepth = settings.SupportDepth != null
                ? settings.SupportDepth.AtJoint(span.Beam, f.Other.Beam)
                : 0.0;
            f.Face.HookReach = Math.Max(0.0,
                columnDepth / 2.0 - settings.Cover - Mabhas9Beam.MinStirrupDiameterFor(FrameClass.Special));
            if (columnDepth <= 0)
            {
                problems.Add("HOOKED %%c" + (int)d + " AT JOINT WITH "
                    + f.Other.Beam.Label + ": NO COLUMN IN MODEL - VERIFY ANCHORAGE Ldh=" + (int)Math.Ceiling(ldh));
                continue;
            }

            double free = columnDepth - settings.Cover - Mabhas9Beam.MinStirrupDiameterFor(FrameClass.Special);
            if (ldh <= free + 0.5)   // 1 mm of leniency for millimetre rounding
                continue;

            problems.Add("NO ROOM: HOOK %%c" + (int)d + " Ldh=" + (int)Math.Ceiling(ldh)
                + " > COLUMN CORE " + (int)Math.Floor(free) + " mm (COLUMN " + (int)columnDepth + ")"
                + " AT JOINT WITH " + f.Other.Beam.Label + (span.Class == FrameClass.Special ? " - 9-20-6-5-5-1" : " - 9-21-3-3-1"));
        }
    }

    static void AssignCluster(TypeCluster cluster, BeamRebarSettings settings)
    {
        foreach (var frame in cluster.Frames)
        {
            frame.ContinuousTop = cluster.Top.Copy();
            frame.ContinuousBottom = cluster.Bottom.Copy();
            frame.TypeName = cluster.Name;

            // Record the group's problem and note once per frame.
            if (cluster.Problem != null && !frame.Warnings.Contains(cluster.Problem))
                frame.Warnings.Add(cluster.Problem);
            if (cluster.Note != null && !frame.Warnings.Contains(cluster.Note))
                frame.Warnings.Add(cluster.Note);

            AssignBars(frame, settings);
            MergeAddedAtSupports(frame);
        }
    }

    static void Unassign(TypeCluster cluster)
    {
        foreach (var frame in cluster.Frames)
        {
            if (cluster.Problem != null) frame.Warnings.Remove(cluster.Problem);
            if (cluster.Note != null) frame.Warnings.Remove(cluster.Note);
        }
    }

    static bool ClusterFits(TypeCluster cluster)
    {
        if (cluster.Problem != null) return false;
        foreach (var frame in cluster.Frames)
            foreach (var span in frame.Spans)
            {
                // This relies on the added-bar chooser putting "DOES NOT FIT" in its span
                // problems. Changing that text silently makes every group look as if it fits.
                if (span.Warnings.Any(w => w.Contains("DOES NOT FIT"))) return false;
                foreach (var face in Faces(span))
                {
                    var stock = face.Continuous;
                    if (stock.Any && span.Fit.MaxBarsPerRow(stock.Diameter) < stock.Count) return false;
                    if (face.Added.Any && !span.Fit.FitsTwoRows(stock.Count, stock.Diameter, face.Added.Count, face.Added.Diameter))
                        return false;
                }
            }
        return true;
    }

    class TypeCluster
    {
        // Top and bottom can need fewer bars - or a smaller diameter - than its
        // companion, so these are kept apart.
        public double TopArea, BottomArea;
        public BarRun Top = new BarRun(), Bottom = new BarRun();
        public string Problem, Note, Name;
        public double Steel { get { return Top.Area + Bottom.Area; } }

        // Every span a type covers, because "does it fit" is checked span by span,
        // not against one demand number for the whole type.
        public List<BeamFrameLine> Frames = new List<BeamFrameLine>();
        public List<BeamBarFit> Fits = new List<BeamBarFit>();
    }

    /// <summary>Which reinforcement arrangement a span uses - not just its size.</summary>
    public static string SpanTypeKey(FrameSpan span)
    {
        // Continuous bars enter once each, through TopLeft and BottomMid, because they are the
        // same on every face of a frame.
        return span.Beam.SizeLabel + "|" + span.TopLeft.Continuous.Label + "|" + span.BottomMid.Continuous.Label
            + "|" + span.TopLeft.Added.Label + "|" + span.TopRight.Added.Label
            + "|" + span.BottomMid.Added.Label + "|" + span.BottomLeft.Added.Label + "|" + span.BottomRight.Added.Label;
    }

    /// <summary>
    /// Callers pair faces of two spans by index, so this order must stay the same everywhere.
    /// </summary>
    static FaceRebar[] Faces(FrameSpan s)
    {
        return new[] { s.TopLeft, s.TopRight, s.BottomMid, s.BottomLeft, s.BottomRight };
    }

    // ------------------------------------------------------------------ clusters

    /// <summary>
    /// One group per beam first, then beams with identical continuous bars at top and
    /// bottom are joined into one group, no matter how far apart they are.
    /// </summary>
    static List<TypeCluster> InitialClusters(List<BeamFrameLine> storyFrames, BeamRebarSettings settings)
    {
        // Every beam contributes what it needs; when beams join, the larger
        // required areas are kept - nothing needed is removed.
        var clusters = new List<TypeCluster>();
        foreach (var frame in storyFrames)
        {
            var cluster = new TypeCluster();
            cluster.Frames.Add(frame);
            cluster.Fits.AddRange(frame.Spans.Select(s => s.Fit));
            // A frame with no spans needs no continuous area.
            cluster.TopArea = frame.Spans.Count == 0 ? 0.0 : frame.Spans.Max(s => s.RequiredContinuousTop);
            cluster.BottomArea = frame.Spans.Count == 0 ? 0.0 : frame.Spans.Max(s => s.RequiredContinuousBottom);
            Solve(cluster, settings);
            clusters.Add(cluster);
        }

        var grouped = new List<TypeCluster>();
        foreach (var cluster in clusters)
        {
            // Groups join on equal signatures only. The first group with a given signature absorbs
            // later ones, keeping the larger required areas and all their spans.
            var existing = grouped.FirstOrDefault(c => Signature(c) == Signature(cluster));
            if (existing != null)
            {
                existing.Frames.AddRange(cluster.Frames);
                existing.Fits.AddRange(cluster.Fits);
                existing.TopArea = Math.Max(existing.TopArea, cluster.TopArea);
                existing.BottomArea = Math.Max(existing.BottomArea, cluster.BottomArea);
                continue;
            }
            grouped.Add(cluster);
        }

        Name(grouped);
        return grouped;
    }

    /// <summary>Same specification = same bars at top and bottom (diameter + count).</summary>
    static string Signature(TypeCluster cluster)
    {
        // The diameter is truncated to whole millimetres, so runs that differ only in fractions
        // share a signature.
        return cluster.Top.Count + "%" + (int)cluster.Top.Diameter + "|"
            + cluster.Bottom.Count + "%" + (int)cluster.Bottom.Diameter;
    }

    static int Merge(List<TypeCluster> clusters, BeamRebarSettings settings)
    {
        int maxTypes = settings.MaxTypesPerStory;
        // A cap of zero or less means no limit: nothing is merged and zero frames are reported.
        if (maxTypes <= 0)
            return 0;

        int merged = 0;
        // This stops either at the cap or when no pair can be combined without creating a new
        // problem. In the second case the story is left above the cap.
        while (clusters.Count > maxTypes)
        {
            // The pair whose combined spec costs the least EXTRA steel.
            TypeCluster bestA = null, bestB = null, best = null;
            double bestExtra = double.MaxValue;
            for (int i = 0; i < clusters.Count; i++)
                for (int j = i + 1; j < clusters.Count; j++)
                {
                    var combined = Combine(clusters[i], clusters[j], settings);
                    if (combined == null)
                        continue;
                    // The cost of a merge is the steel beyond the heavier of the two groups.
                    // Example: groups of 1200 and 1500 mm² that combine to 1600 mm² cost 100 mm².
                    double extra = combined.Steel - Math.Max(clusters[i].Steel, clusters[j].Steel);
                    if (extra < bestExtra)
                    {
                        bestExtra = extra;
                        bestA = clusters[i];
                        bestB = clusters[j];
                        best = combined;
                    }
                }

            if (best == null)
                break;

            // The smaller group is what is actually being changed.
            merged += Math.Min(bestA.Frames.Count, bestB.Frames.Count);
            clusters.Remove(bestA);
            clusters.Remove(bestB);
            clusters.Add(best);
        }

        Name(clusters);
        return merged;
    }

    static TypeCluster Combine(TypeCluster a, TypeCluster b, BeamRebarSettings settings)
    {
        var merged = new TypeCluster
        {
            TopArea = Math.Max(a.TopArea, b.TopArea),
            BottomArea = Math.Max(a.BottomArea, b.BottomArea)
        };
        merged.Frames.AddRange(a.Frames);
        merged.Frames.AddRange(b.Frames);
        merged.Fits.AddRange(a.Fits);
        merged.Fits.AddRange(b.Fits);

        Solve(merged, settings);
        // A merge is refused only when it creates a problem that neither group had. If either
        // group already had a problem, the merged group is still allowed.
        if (merged.Problem != null && a.Problem == null && b.Problem == null)
            return null;   // they cannot share a type

        return merged;
    }

    /// <summary>
    /// Continuous bars for the group at top and bottom, chosen against every span the
    /// group covers. Sets the group's problem and note from the final choice, so merging
    /// cannot carry a stale message forward when the resulting bars are fine.
    /// </summary>
    static void Solve(TypeCluster cluster, BeamRebarSettings settings)
    {
        var fits = cluster.Fits;
        // With no spans to check, both runs are emptied. Problem and Note are left as they were.
        if (fits.Count == 0)
        {
            cluster.Top = new BarRun();
            cluster.Bottom = new BarRun();
            return;
        }
        // Aim for one diameter at top and bottom: raise the minimum to the larger
        // choice until both agree or nothing higher is picked.
        double minDiameter = settings.MinContinuousBar;
        BarChoice top = null;
        BarChoice bottom = null;
        // Each pass raises the minimum diameter, so the loop never runs more passes than there are
        // stock diameters.
        for (int iteration = 0; iteration < BeamRebarChoice.Diameters.Length; iteration++)
        {
            top = BeamRebarChoice.ChooseContinuous(
                cluster.TopArea, fits, minDiameter, settings.ContinuousSizes);
            bottom = BeamRebarChoice.ChooseContinuous(
                cluster.BottomArea, fits, minDiameter, settings.ContinuousSizes);

            double needed = Math.Max(top.Run.Diameter, bottom.Run.Diameter);
            // This stops when both faces agree, or when the larger pick did not rise above the
            // current minimum, so raising again would change nothing.
            if (Math.Abs(top.Run.Diameter - bottom.Run.Diameter) < 0.5
                || needed <= minDiameter)
                break;   // matches, or there is nothing higher left to try

            minDiameter = needed;
        }

        // The faces can still differ after the loop. Only the smaller face is re-picked at the
        // larger diameter, and its old pick is kept if the re-pick has a problem or no bars.
        if (Math.Abs(top.Run.Diameter - bottom.Run.Diameter) > 0.5)
        {
            // Common diameter: the larger of the two choices.
            double one = Math.Max(top.Run.Diameter, bottom.Run.Diameter);
            var levels = new[] { one };

            // Re-pick the smaller face at the common diameter; keep the earlier
            // choice if that does not work out.
            if (top.Run.Diameter < one)
            {
                var topAtOne = BeamRebarChoice.ChooseContinuous(
                    cluster.TopArea, fits, one, levels);
                if (topAtOne.Problem == null && topAtOne.Run.Any)
                    top = topAtOne;
            }
            else
            {
                var bottomAtOne = BeamRebarChoice.ChooseContinuous(
                    cluster.BottomArea, fits, one, levels);
                if (bottomAtOne.Problem == null && bottomAtOne.Run.Any)
                    bottom = bottomAtOne;
            }
        }

        cluster.Top = top.Run;
        cluster.Bottom = bottom.Run;
        // When both faces have a problem or a note, only the top face's message is kept.
        cluster.Problem = top.Problem ?? bottom.Problem;
        cluster.Note = top.Note ?? bottom.Note;
    }

    static void Name(List<TypeCluster> clusters)
    {
        // Names go by steel, largest first, so T1 is always the heaviest group in the story.
        var ordered = clusters.OrderByDescending(c => c.Steel).ToList();
        for (int i = 0; i < ordered.Count; i++)
            ordered[i].Name = "T" + (i + 1);
    }

    static void AssignBars(BeamFrameLine frame, BeamRebarSettings settings)
    {
        if (frame.Spans.Count == 0)
            return;

        var top = frame.ContinuousTop;
        var bottom = frame.ContinuousBottom;

        // Starting at zero means spans that the continuous bars already cover never lower the
        // shortfall below zero.
        double required = 0;
        foreach (var s in frame.Spans)
        {
            // What the continuous bars leave uncovered at each face.
            required = Math.Max(required, s.RequiredTopLeft - top.Area);
            required = Math.Max(required, s.RequiredTopRight - top.Area);
            required = Math.Max(required, s.RequiredBottomMid - bottom.Area);
            required = Math.Max(required, s.RequiredBottomLeft - bottom.Area);
            required = Math.Max(required, s.RequiredBottomRight - bottom.Area);
        }

        // One diameter for every added bar in the beam.
        // The largest shortfall sets the size; others follow.
        var fits = frame.Spans.Select(s => s.Fit).ToList();
        frame.AddedDiameter = BeamRebarChoice.ChooseAddedDiameter(
            required, top, fits, settings.MinAddedBar, settings.AddedSizes, settings.MaxBarsPerFace);

        // Each span may take fewer added bars where it needs less, but never a different diameter.
        foreach (var s in frame.Spans)
        {
            s.TopLeft.Continuous = top.Copy();
            s.TopRight.Continuous = top.Copy();
            s.BottomMid.Continuous = bottom.Copy();
            s.BottomLeft.Continuous = bottom.Copy();
            s.BottomRight.Continuous = bottom.Copy();

            var spanProblems = new List<string>();
            // Spans without design results get no added-bar choice and raise no problems from it.
            if (s.Design != null)
            {
                Apply(s.TopLeft, s.RequiredTopLeft, top,
                    frame.AddedDiameter, s.Fit, settings, spanProblems);
                Apply(s.TopRight, s.RequiredTopRight, top,
                    frame.AddedDiameter, s.Fit, settings, spanProblems);
                Apply(s.BottomMid, s.RequiredBottomMid, bottom,
                    frame.AddedDiameter, s.Fit, settings, spanProblems);
                Apply(s.BottomLeft, s.RequiredBottomLeft, bottom,
                    frame.AddedDiameter, s.Fit, settings, spanProblems);
                Apply(s.BottomRight, s.RequiredBottomRight, bottom,
                    frame.AddedDiameter, s.Fit, settings, spanProblems);
            }

            // This is provisional. Stirrups recomputes the depth from the rows actually placed.
            s.EffectiveDepth = Mabhas9Beam.EffectiveDepth(
                s.Beam.T3, settings.Cover, s.StirrupDiameter, top.Diameter);
            s.Warnings = spanProblems.Distinct(StringComparer.Ordinal).ToArray();
        }
    }

    static void Apply(FaceRebar face, double required, BarRun continuous,
        double addedDiameter, BeamBarFit fit, BeamRebarSettings settings, List<string> problems)
    {
        var chosen = BeamRebarChoice.ChooseAddedForFace(
            required, continuous, addedDiameter, settings.AddedSizes, fit, settings.MaxBarsPerFace);
        face.Added = chosen.Run;
        face.PlaceRows(fit);
        if (chosen.Problem != null)
            problems.Add(chosen.Problem);
    }

    // ------------------------------------------------------------------ splices, devlength, 9-21 lengths

    /// <summary>
    /// Development and lap lengths of the continuous bars, the splice plan of the top
    /// and bottom bars, and the lengths of the added bars in each span.
    /// </summary>
    static void SpliceAndLengths(BeamFrameLine frame, BeamRebarSettings settings)
    {
        if (frame.Spans.Count == 0)
            return;

        // The top diameter is preferred. When neither face has bars, no splice plan or added-bar
        // lengths are made for the frame.
        double db = frame.ContinuousTop.Diameter > 0
            ? frame.ContinuousTop.Diameter
            : frame.ContinuousBottom.Diameter;
        if (db <= 0)
            return;

        // The deepest span governs.
        var governing = frame.Spans.OrderByDescending(s => s.Beam.T3).First();
        var fit = governing.Fit;
        double hoopDb = governing.StirrupDiameter;

        // Example: cover 40, a %%c10 hoop and a %%c20 bar give cb = 60 mm. cbMax also limits it to
        // half the actual bar spacing.
        double cb = settings.Cover + hoopDb + db / 2.0;
        double spacing = fit.ActualSpacing(frame.ContinuousTop.Count, db);
        double cbMax = spacing > 0 ? Math.Min(cb, spacing / 2.0) : cb;
        // Two hoop legs provide the transverse area. The bar count is never passed as zero.
        double ktr = Mabhas9Splice.Ktr(2.0 * Math.PI * hoopDb * hoopDb / 4.0, governing.NormalSpacing,
            Math.Max(frame.ContinuousTop.Count, 1));

        // Top-bar factor where more than 300 mm of concrete is cast below the top bars.
        double psiTTop = Mabhas9Splice.PsiT(governing.Beam.T3 > 300.0 + settings.Cover);
        double psiTBot = Mabhas9Splice.PsiT(false);
        // Uncoated bars.
        double psiE = Mabhas9Splice.PsiE(false, false);
        double psiS = Mabhas9Splice.PsiS(db);
        double psiG = Mabhas9Splice.PsiG(settings.Fy);
        double ld = Mabhas9Splice.DevelopmentLength(db, settings.Fc, settings.Fy, cbMax, ktr,
            psiTTop, psiE, psiS, psiG, 1.0);
        double ldBot = Mabhas9Splice.DevelopmentLength(db, settings.Fc, settings.Fy, cbMax, ktr,
            psiTBot, psiE, psiS, psiG, 1.0);

        // Class B tension lap splices, top and bottom measured separately.
        frame.DevelopmentLengthTop = DrawingUnits.RoundCut(ld);
        frame.DevelopmentLengthBottom = DrawingUnits.RoundCut(ldBot);
        frame.DevelopmentLength = frame.DevelopmentLengthTop;                 // kept for callers
        frame.LapLengthTop = DrawingUnits.RoundCut(Mabhas9Splice.TensionLapSplice(ld, Mabhas9Splice.LapClass.B));
        frame.LapLengthBottom = DrawingUnits.RoundCut(Mabhas9Splice.TensionLapSplice(ldBot, Mabhas9Splice.LapClass.B));
        frame.LapLength = frame.LapLengthTop;
        // Example: 12 × 20 = 240 mm for a %%c20 bar.
        double hStub = 12.0 * db;

        frame.TopBar = BeamSplicePlanner.Plan(frame, frame.ContinuousTop, true,
            frame.LapLengthTop, settings.StockBarLength, hStub, 0.0);
        frame.BottomBar = BeamSplicePlanner.Plan(frame, frame.ContinuousBottom, false,
            frame.LapLengthBottom, settings.StockBarLength, hStub,
            Math.Max(0.0, settings.SupportWidth / 2.0 - 50.0));

        foreach (var problem in new[] { frame.TopBar.Problem, frame.BottomBar.Problem })
            if (problem != null && !frame.Warnings.Contains(problem))
                frame.Warnings.Add(problem);

        foreach (var span in frame.Spans)
            AddedLengths(span, frame, ld, ldBot, settings);
    }

    // ------------------------------------------------------------------ added bars: reach

    /// <summary>
    /// How far an added bar must reach from its end of the span.
    ///
    /// The bar goes at least a development length past the station of largest need
    /// within the limit. Where stations within the limit need more than the continuous
    /// bars have, it runs on to the next station beyond them that the continuous bars
    /// cover (or to the span end), plus the extension.
    /// </summary>
    static double Reach(FrameSpan span, Func<BeamStation, double> need, double have,
        double ext, double ld, double limit, bool fromRight)
    {
        if (span.Design == null || span.Design.Stations.Count == 0)
            return 0.0;

        double length = span.Length;
        var shear = span.Design.Stations
            .Select(s => new { X = fromRight ? length - s.Position : s.Position, Need = need(s) })
            .OrderBy(p => p.X)
            .ToList();

        // Only stations within the limit from the chosen end count toward the peak. The 1e-6 keeps
        // a station sitting exactly on the limit.
        var reaching = shear.Where(p => p.X <= limit + 1e-6).ToList();
        if (reaching.Count == 0)
            return 0.0;

        var peak = reaching.OrderByDescending(p => p.Need).First();
        // With no demand at the peak, the development length alone does not set a reach.
        double reach = peak.Need > 0 ? peak.X + ld : 0.0;

        // Then carry it out until the continuous bars take over again.
        var wanting = reaching.Where(p => p.Need > have).ToList();
        if (wanting.Count > 0)
        {
            double last = wanting.Max(p => p.X);
            // This is the first station past the last short one where the continuous bars are
            // enough again. If there is none, the bar runs to the span end.
            var resolved = shear.FirstOrDefault(p => p.X > last + 1e-6 && p.Need <= have);
            double end = resolved != null ? resolved.X : length;
            reach = Math.Max(reach, end + ext);
        }
        return reach;
    }

    // ------------------------------------------------------------------ added bars: lengths

    static void AddedLengths(FrameSpan span, BeamFrameLine frame, double ld, double ldBottom,
        BeamRebarSettings settings)
    {
        double length = span.Length;
        if (length <= 0)
            return;

        double barDb = frame.AddedDiameter > 0 ? frame.AddedDiameter : frame.ContinuousTop.Diameter;
        double infl = Mabhas9Beam.ExtensionBeyondInflection(span.EffectiveDepth, barDb, length);

        // ---- top added bars at the supports
        double middleTop = length * 0.25 + infl;
        if (middleTop < settings.MinAddedBarLength)
            middleTop = settings.MinAddedBarLength;
        if (middleTop < ld)
            middleTop = ld;
        // The result is capped at half the span before the station check. Reach may still push it
        // past half, and the bar is capped at the full span further down.
        if (middleTop > length * 0.5) middleTop = length * 0.5;

        double topArea = span.TopLeft.Continuous.Area;
        if (span.TopLeft.Added.Any)
            middleTop = Math.Max(middleTop,
                Reach(span, s => s.AsTop, topArea, infl, ld, length / 2.0, false));
        if (span.TopRight.Added.Any)
            middleTop = Math.Max(middleTop,
                Reach(span, s => s.AsTop, topArea, infl, ld, length / 2.0, true));
        if (middleTop > length) middleTop = length;
        span.TopAddedLength = DrawingUnits.RoundCut(middleTop);
        // The cap is applied again in case rounding lands past the span.
        if (span.TopAddedLength > length) span.TopAddedLength = length;

        // ---- bottom added bars at mid-span
        double middleBottom = Math.Max(length * 0.6, ld);
        if (middleBottom < settings.MinAddedBarLength) middleBottom = settings.MinAddedBarLength;
        if (middleBottom > length) middleBottom = length;
        span.BottomAddedLength = DrawingUnits.RoundCut(middleBottom);
        if (span.BottomAddedLength > length) span.BottomAddedLength = length;

        // ---- bottom added bars at the supports, both ends measured individually
        span.BottomSupportAddedLength = 0;
        if (span.BottomLeft.Added.Any || span.BottomRight.Added.Any)
        {
            double barBot = Math.Max(span.BottomLeft.Added.Diameter, span.BottomRight.Added.Diameter);
            double supportInfl = Math.Max(span.EffectiveDepth, 12.0 * barBot);
            // Support bottom bars search only the end portion not covered by the mid-span bars.
            // Example: (6000 − 3600) / 2 = 1200 at each end.
            double halfForSupport = (length - span.BottomAddedLength) / 2.0;
            double bArea = span.BottomLeft.Continuous.Area; // continuous is uniform per frame
            double reachBot = Math.Max(settings.MinAddedBarLength, ldBottom);
            if (span.BottomLeft.Added.Any)
                reachBot = Math.Max(reachBot, Reach(span, s => s.AsBot, bArea,
                    supportInfl, ldBottom, halfForSupport, false));
            if (span.BottomRight.Added.Any)
                reachBot = Math.Max(reachBot, Reach(span, s => s.AsBot, bArea,
                    supportInfl, ldBottom, halfForSupport, true));
            // never longer than the span
            span.BottomSupportAddedLength = Math.Min(DrawingUnits.RoundCut(reachBot), length);
        }
    }

    // ------------------------------------------------------------------ supports

    /// <summary>
    /// The added bars on either side of a support are made the same where they fit, so
    /// they run through the joint. Where the depths of the two spans differ by more than
    /// 75 mm, the bottom bars keep their own and are hooked into the joint.
    /// </summary>
    static void MergeAddedAtSupports(BeamFrameLine frame)
    {
        for (int s = 1; s < frame.Spans.Count; s++)
        {
            var left = frame.Spans[s - 1];
            var right = frame.Spans[s];
            MergePair(left, right, sp => sp.TopRight, sp => sp.TopLeft);
            // The tiny excess over 75 means a depth difference of exactly 75 mm still counts as
            // level.
            bool step = Math.Abs(right.Beam.T3 - left.Beam.T3) > 75.000001;
            MergePair(left, right, sp => sp.BottomRight, sp => sp.BottomLeft, step);
        }
    }

    static void MergePair(FrameSpan left, FrameSpan right,
        Func<FrameSpan, FaceRebar> leftFace, Func<FrameSpan, FaceRebar> rightFace,
        bool levelStep = false)
    {
        var l = leftFace(left).Added;
        var r = rightFace(right).Added;
        // With no added bars on either side, any earlier hook flag is cleared, because this runs
        // again after bars change.
        if (!l.Any && !r.Any)
        {
            leftFace(left).HookedInJoint = false;
            rightFace(right).HookedInJoint = false;
            return;
        }

        // Stepped soffit: each span keeps its own added bars, hooked into the joint.
        if (levelStep)
        {
            leftFace(left).HookedInJoint = l.Any;
            rightFace(right).HookedInJoint = r.Any;
            return;
        }

        double diameter = Math.Max(l.Diameter, r.Diameter);
        int count = Math.Max(l.Count, r.Count);

        // Different diameters: the larger area in the larger diameter.
        if (Math.Abs(l.Diameter - r.Diameter) > 0.5)
        {
            double area = Math.Max(l.Area, r.Area);
            double perBar = Math.PI * diameter * diameter / 4.0;
            // When the diameters differ, the larger area is carried in the larger diameter.
            // Example: 4%%c16 (804 mm²) against 2%%c20 (628 mm²) gives ceil(804 / 314.2) = 3%%c20.
            count = perBar > 0 ? (int)Math.Ceiling(area / perBar) : count;
        }

        var unified = new BarRun { Count = count, Diameter = diameter };
        var leftFace_ = leftFace(left);
        var rightFace_ = rightFace(right);
        bool fitsLeft = left.Fit.FitsTwoRows(leftFace_.Continuous.Count, leftFace_.Continuous.Diameter, count, diameter);
        bool fitsRight = right.Fit.FitsTwoRows(rightFace_.Continuous.Count, rightFace_.Continuous.Diameter, count, diameter);
        // The common run must fit in two rows on both sides. Otherwise each side keeps its own
        // bars and hooks them into the joint.
        if (!fitsLeft || !fitsRight)
        {
            // Does not fit on both sides - keep the per-span bars, hooked in the joint.
            leftFace_.HookedInJoint = l.Any;
            rightFace_.HookedInJoint = r.Any;
            return;
        }

        leftFace_.HookedInJoint = false;
        rightFace_.HookedInJoint = false;
        leftFace_.Added = unified.Copy();
        rightFace_.Added = unified.Copy();
        leftFace_.PlaceRows(left.Fit);
        rightFace_.PlaceRows(right.Fit);
    }

    // ------------------------------------------------------------------ per-story type cap

    /// <summary>
    /// If a story still has more span types than MaxTypesPerStory, raise the weaker
    /// spans' added bars to a stronger type's - only when the stronger arrangement
    /// covers the weaker one face by face (same diameter, at least as many bars) and
    /// the raised bars fit. Repeats until within the cap.
    /// </summary>
    static void LimitSpanTypes(List<BeamFrameLine> storyFrames, BeamRebarSettings settings)
    {
        int maxTypes = settings.MaxTypesPerStory;
        if (maxTypes <= 0)
            return;

        var spans = storyFrames.SelectMany(f => f.Spans).ToList();
        if (spans.Count == 0)
            return;

        // Only spans of the same size and continuous bars can share a type.
        var groups = spans.GroupBy(s => s.Beam.SizeLabel + "|" + s.TopLeft.Continuous.Label
            + "|" + s.BottomMid.Continuous.Label, StringComparer.Ordinal).ToList();

        int guard = 0;
        // The guard caps the loop at 500 merges even if the type count keeps falling.
        while (Distinct(spans) > maxTypes && guard++ < 500)
        {
            // Prefer reducing the group with the most distinct arrangements.
            var ordered = groups
                .Select(g => g.ToList())
                .Where(g => Distinct(g) > 1)
                .OrderByDescending(g => Distinct(g))
                .ToList();
            if (ordered.Count == 0)
                break;

            bool merged = false;
            foreach (var group in ordered)
            {
                if (MergeClosest(group))
                {
                    merged = true;
                    break;
                }
            }

            if (!merged)
                break;
        }
    }

    static int Distinct(IList<FrameSpan> spans)
    {
        return spans.Select(SpanTypeKey).Distinct(StringComparer.Ordinal).Count();
    }

    static bool MergeClosest(List<FrameSpan> group)
    {
        var types = group.GroupBy(SpanTypeKey, StringComparer.Ordinal).Select(g => g.ToList()).ToList();
        if (types.Count < 2)
            return false;

        // Raise a weaker type ONTO a stronger one at the least added steel.
        List<FrameSpan> bestWeak = null;
        List<FrameSpan> bestStrong = null;
        double bestCost = double.MaxValue;

        foreach (var weak in types)
        {
            foreach (var strong in types)
            {
                // All spans of one type share the same key, so the first span stands for the whole
                // type.
                if (ReferenceEquals(weak, strong) || !(Dominates(strong[0], weak[0])))
                    continue;

                // The cost is scaled by the number of weak spans, since every one of them is
                // raised.
                double added = RaiseCost(weak[0], strong[0]) * weak.Count;
                if (added >= bestCost)
                    continue;

                // Every weak span must physically fit once raised.
                if (!CanRaise(weak, strong[0]))
                    continue;

                bestCost = added;
                bestWeak = weak;
                bestStrong = strong;
            }
        }

        if (bestWeak == null || bestStrong == null)
            return false;

        foreach (var span in bestWeak)
            Raise(span, bestStrong[0]);

        return true;
    }

    static bool Dominates(FrameSpan strong, FrameSpan weak)
    {
        var sf = Faces(strong);
        var wf = Faces(weak);
        for (int i = 0; i < sf.Length; i++)
            if (!Covers(sf[i].Added, wf[i].Added))
                return false;
        return true;
    }

    static bool Covers(BarRun strong, BarRun weak)
    {
        // No weak bars are always covered. A weak run against an empty strong run never is, and
        // diameters must match within 0.5 mm.
        if (weak.Count == 0)
            return true;
        if (strong.Count == 0)
            return false;
        if (Math.Abs(strong.Diameter - weak.Diameter) > 0.5)
            return false;
        return strong.Count >= weak.Count;
    }

    static double RaiseCost(FrameSpan weak, FrameSpan strong)
    {
        double extra = 0;
        var sf = Faces(strong);
        var wf = Faces(weak);
        for (int i = 0; i < sf.Length; i++)
            extra += Extra(wf[i].Added, sf[i].Added);
        return extra;
    }

    static double Extra(BarRun weak, BarRun strong)
    {
        // Example: raising 2%%c16 to 3%%c16 costs 1 × 201.1 = 201.1 mm².
        return (Math.Max(weak.Count, strong.Count) - weak.Count)
            * Math.PI * Math.Max(weak.Diameter, strong.Diameter) * Math.Max(weak.Diameter, strong.Diameter) / 4;
    }

    static bool CanRaise(List<FrameSpan> weak, FrameSpan strong)
    {
        foreach (var s in weak)
        {
            var faces = Faces(s);
            var target = Faces(strong);
            for (int i = 0; i < faces.Length; i++)
                if (!Fits(s, faces[i], target[i].Added))
                    return false;
        }
        return true;
    }

    static bool Fits(FrameSpan span, FaceRebar face, BarRun target)
    {
        int count = Math.Max(face.Added.Count, target.Count);
        if (count <= 0)
            return true;
        // The larger count is checked, so the test holds whether or not the face is raised.
        double db = target.Diameter > 0 ? target.Diameter : face.Added.Diameter;
        if (db <= 0)
            return true;
        return span.Fit.FitsTwoRows(face.Continuous.Count, face.Continuous.Diameter, count, db);
    }

    static void Raise(FrameSpan span, FrameSpan strong)
    {
        var faces = Faces(span);
        var target = Faces(strong);
        for (int i = 0; i < faces.Length; i++)
            RaiseFace(faces[i], target[i].Added, span.Fit);
    }

    static void RaiseFace(FaceRebar face, BarRun target, BeamBarFit fit)
    {
        // Raising never reduces a face. A target with no more bars leaves the face as it is.
        if (target.Count <= face.Added.Count)
            return;

        double db = target.Diameter > 0 ? target.Diameter : face.Added.Diameter;
        face.Added = new BarRun { Count = target.Count, Diameter = db };
        face.PlaceRows(fit);
    }

    // ------------------------------------------------------------------ stirrups

    static void Stirrups(FrameSpan span, double addedDiameter, BeamRebarSettings settings)
    {
        // Largest shear steel demand Av/s over the span's stations.
        double avMinOverS = span.Design != null && span.Design.Stations.Count > 0
            ? span.Design.Stations.Max(s => s.AvOverS) : 0.0;
        if (avMinOverS > 0)
        {
            // Raise the stirrup diameter until two legs give a spacing of at least 50 mm.
            bool ok = false;
            foreach (var diameter in new[] { 10.0, 12.0, 14.0, 16.0 })
            {
                // The stirrup diameter is only ever raised here, never reduced.
                if (diameter < span.StirrupDiameter) continue;
                // Two legs per hoop. Example: a %%c10 gives 157.1 mm²; at Av/s = 2.0 that is 78.5
                // mm, which passes the 50 mm floor.
                double area = 2.0 * Math.PI * diameter * diameter / 4.0;
                if (area / avMinOverS >= 50.0)
                {
                    if (diameter > span.StirrupDiameter)
                    {
                        span.StirrupDiameter = diameter;
                        // The fit object's stirrup diameter is kept in step because it enters
                        // every row and spacing check.
                        span.Fit.StirrupDiameter = diameter;
                    }
                    ok = true;
                    break;
                }
            }
            if (!ok)
            {
                span.Warnings = span.Warnings.Concat(new[] { NoRoom
                    + "STIRRUPS Av/s+2At/s = " + avMinOverS.ToString("0.00", CultureInfo.InvariantCulture)
                    + " mm2/mm NEEDS < " + 50 + " mm EVEN WITH 2 LEGS %%c16" }).ToArray();
            }
        }

        // Re-place the rows now that the stirrup diameter is final.
        foreach (var face in Faces(span))
            face.PlaceRows(span.Fit);

        // d comes from the rows that actually exist; the smallest face governs.
        span.EffectiveDepth = Faces(span).Select(f => Mabhas9Beam.EffectiveDepthTwoRows(
            span.Beam.T3, settings.Cover, span.StirrupDiameter,
            f.Continuous.Count + (f.AddedInSecondRow ? f.AddedFirstRow : 0), f.Continuous.Diameter,
            f.AddedInSecondRow ? f.Added.Count - f.AddedFirstRow : 0,
            f.AddedInSecondRow ? f.Added.Diameter : 0)).Min();

        // Smallest longitudinal bar in the span (20 if there is none).
        double criticalDiameter = new[] { span.TopLeft.Continuous.Diameter, span.BottomMid.Continuous.Diameter }
            .Concat(Faces(span).Where(f => f.Added.Any).Select(f => f.Added.Diameter))
            .Where(v => v > 0).DefaultIfEmpty(20.0).Min();

        double critical = Mabhas9Beam.CriticalStirrupSpacing(
            span.Class, span.EffectiveDepth, criticalDiameter, span.StirrupDiameter, settings.Fy);
        double normal = Mabhas9Beam.NormalStirrupSpacing(span.EffectiveDepth);

        // Spacing the design's shear demand asks for, per zone.
        double criticalReinf = DemandSpacing(span, span.StirrupDiameter, true);
        double normalReinf = DemandSpacing(span, span.StirrupDiameter, false);
        span.ShearFromDemand = criticalReinf > 0 || normalReinf > 0;
        if (criticalReinf > 0)
            critical = Math.Min(critical, criticalReinf);
        if (normalReinf > 0)
            normal = Math.Min(normal, normalReinf);

        // Capacity-design shear Ve; where the seismic part is at least half of it,
        // Vc is taken as zero in the end zones.
        if (SeismicSystem.SpecialDetailing(span.Class))
        {
            double gravity = 0;
            // The gravity shear is looked up by the beam's unique name.
            bool  hasV = settings.GravityShear != null
                && settings.GravityShear.TryGetValue(span.Beam.UniqueName, out gravity);
            // Without a gravity shear for this beam, Ve is stored as zero, but the seismic part is
            // still recorded.
            if (!hasV) gravity = 0.0;
            // The clear span is taken as the span less one support width, but never less than half
            // the span.
            double vWin = Math.Max(span.Length - settings.SupportWidth, 0.5 * span.Length);
            var ve = BeamShear.Ve(span, settings.Fy, settings.Fc, vWin, gravity);
            span.Ve = hasV ? ve[0] : 0.0;
            span.VeSeismic = ve[1];
            if (hasV && ve[0] > 0 && span.EffectiveDepth > 0)
            {
                double bw = span.Beam.T2;
                double d = span.EffectiveDepth;
                double half = 0.17 * Math.Sqrt(settings.Fc) * bw * d;   // 0.17 sqrt fc bw d
                bool np = ve[1] >= 0.5 * ve[0];
                // Dividing by 0.75 gives the nominal shear. Subtracting Vc (the 0.17 term) and
                // dividing by fy·d gives Av/s. In the end zones Vc is dropped when the seismic
                // part is at least half of Ve.
                double uZone = Math.Max(0.0, ve[0] / 0.75 - (np ? 0.0 : half)) / (settings.Fy * d);
                double uMid = Math.Max(0.0, ve[0] / 0.75 - half) / (settings.Fy * d);
                double sZone = uZone > 0 ? Mabhas9Beam.RequiredStirrupSpacing(uZone, span.StirrupDiameter, 2) : 0.0;
                double sMid = uMid > 0 ? Mabhas9Beam.RequiredStirrupSpacing(uMid, span.StirrupDiameter, 2) : 0.0;
                if (sZone > 0) { critical = Math.Min(critical, sZone); span.ShearFromDemand = true; }
                if (sMid > 0) { normal = Math.Min(normal, sMid); span.ShearFromDemand = true; }
            }
        }

        // Where the class has no critical zone, the end spacing is never coarser than the middle
        // spacing.
        if (!Mabhas9Beam.HasCriticalZone(span.Class) && critical > normal)
            critical = normal;
        // Always round down to the spacing step.
        span.CriticalSpacing = RoundDown(critical, settings.SpacingRounding);
        span.NormalSpacing = RoundDown(normal, settings.SpacingRounding);

        double crossties = 0;
        foreach (var z in new[] { span.TopLeft, span.TopRight })
            crossties = Math.Max(crossties, CrosstiesFor(span, z));
        crossties = Math.Max(crossties, Math.Max(
            CrosstiesFor(span, span.BottomMid, span.BottomMid),
            CrosstiesFor(span, span.BottomLeft, span.BottomRight)));
        span.Crossties = (int)crossties;

        double length = span.Length;
        // The critical length is capped at half the span and never negative, so the middle length
        // is never negative either.
        double crit = Math.Min(span.CriticalLength, length / 2.0);
        if (crit < 0) crit = 0;
        span.CriticalLength = crit;
        span.MiddleLength = Math.Max(0.0, length - 2.0 * crit);

        // The first hoop sits 50 mm from the support face.
        double endMargin = 50.0;
        // Example: a 600 mm zone at 100 mm spacing gives floor(550 / 100) + 1 = 6 hoops.
        span.CriticalStirrupCount = span.CriticalSpacing > 0 && crit > endMargin
            ? (int)Math.Floor((crit - endMargin) / span.CriticalSpacing) + 1
            : (crit > 0 ? 1 : 0);
        // Ceiling minus one leaves out a hoop at either end of the middle zone. Example: 1500 /
        // 150 gives 9.
        span.MiddleStirrupCount = span.NormalSpacing > 0 && span.MiddleLength > 0
            ? Math.Max(0, (int)Math.Ceiling(span.MiddleLength / span.NormalSpacing) - 1)
            : 0;
    }

    /// <summary>
    /// In special frames, spans crossed by a lap splice get the lap hoop spacing in the
    /// middle zone where that is finer. A lap within 2h of a support face is reported.
    /// </summary>
    static void LapHoops(BeamFrameLine frame, BeamRebarSettings settings)
    {
        var splices = new List<BarSplice>();
        foreach (var bar in new[] { frame.TopBar, frame.BottomBar })
            if (bar != null && bar.Splices != null)
                splices.AddRange(bar.Splices);

        if (splices.Count == 0)
            return;

        foreach (var span in frame.Spans)
        {
            if (span.Class != FrameClass.Special)
                continue;

            double s0 = span.Offset;
            double s1 = span.Offset + span.Length;
            // Only splices that overlap the span interval count. Touching ends do not.
            if (!splices.Any(l => l.Start < s1 && l.Start + l.Length > s0))
                continue;

            double reach = 2.0 * span.Beam.T3;
            // A lap starting within 2h of either support face is flagged.
            if (splices.Any(l => (l.Start < s0 + reach && l.Start + l.Length > s0)
                || (l.Start < s1 && l.Start + l.Length > s1 - reach)))
            {
                string warning = "LAP INSIDE 2h FROM SUPPORT FACE - 9-20-6-2-2-5 (USE MECHANICAL/WELDED SPLICE OR MOVE)";
                if (!frame.Warnings.Contains(warning))
                    frame.Warnings.Add(warning);
            }

            double hoopSpacing = RoundDown(Mabhas9Beam.LapHoopSpacing(span.EffectiveDepth), settings.SpacingRounding);
            // Lap hoops only ever tighten the middle spacing, never loosen it.
            if (hoopSpacing <= 0 || span.NormalSpacing <= hoopSpacing)
                continue;

            span.NormalSpacing = hoopSpacing;
            span.MiddleStirrupCount = span.MiddleLength > 0
                ? Math.Max(0, (int)Math.Ceiling(span.MiddleLength / hoopSpacing) - 1)
                : 0;
            span.LapHoops = true;
        }
    }

    static int CrosstiesFor(FrameSpan span, FaceRebar a, FaceRebar b)
    {
        // Each face judged by its own bar geometry.
        return Math.Max(CrosstiesFor(span, a), CrosstiesFor(span, b));
    }

    static int CrosstiesFor(FrameSpan span, FaceRebar face)
    {
        int count = face.FirstRowCount;
        // Rows with fewer than three bars get no crossties.
        if (count < 3)
            return 0;

        double diameter = face.Continuous.Diameter > 0 ? face.Continuous.Diameter : face.Added.Diameter;
        double clear = span.Fit.ActualSpacing(count, diameter) - diameter;
        return Mabhas9Beam.CrosstiesInRow(count, clear);
    }

    /// <summary>Required spacing from the largest Av/s of the stations in the zone.</summary>
    static double DemandSpacing(FrameSpan span, double stirrupDiameter, bool criticalZone)
    {
        if (span.Design == null || span.Design.Stations.Count == 0)
            return 0.0;

        double length = span.Length;
        // Without a set critical length, the zone is twice the depth but at most half the span.
        double critical = span.CriticalLength > 0
            ? span.CriticalLength : Math.Min(2.0 * span.Beam.T3, length / 2.0);
        double avOverS = 0;
        foreach (var s in span.Design.Stations)
        {
            if (s.AvOverS <= 0) continue;
            bool inCritical = s.Position <= critical || s.Position >= length - critical;
            if (inCritical != criticalZone) continue;
            if (s.AvOverS > avOverS) avOverS = s.AvOverS;
        }
        // A middle zone with no demand of its own falls back to the largest Av/s of any station.
        // If that is zero too, zero is passed on.
        if (avOverS <= 0 && !criticalZone)
            avOverS = span.Design.Stations.Max(s => s.AvOverS);

        return Mabhas9Beam.RequiredStirrupSpacing(avOverS, stirrupDiameter, 2);
    }

    /// <summary>
    /// Rounds a spacing DOWN to the step. A value below one step is kept as it is;
    /// zero or less gives zero, and a step of zero or less leaves the value unchanged.
    /// </summary>
    public static double RoundDown(double value, double step)
    {
        if (value <= 0) return 0.0;
        if (step <= 0) return value;
        double rounded = Math.Floor(value / step) * step;
        // Example: 137 with a 25 mm step gives 125; 20 gives 20, since it is under one step.
        return rounded >= step ? rounded : value;
    }
}
