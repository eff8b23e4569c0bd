/*
 * Raises the sections of concrete beams whose longitudinal rebar ratio exceeds the configured
 * limit. Iterative handles one beam at a time, and Batch handles every violating beam in each
 * round. Both paths pick a larger frame section from the model's list and assign it through
 * SetSection. They then rerun design and reload design results, design sections and rebar
 * percentages, so the next check sees fresh values. A candidate must have a larger Width×Height
 * product, stay within the connection-derived width limit and the height cap from
 * MaxAllowedHeight, and is ranked same width first, then wider, each by smallest area.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// روال‌های «ارتقای مقطع تیر برای کاهش درصد میل (ρ)» و «بازطراحی جمعیِ تیرها».
/// </summary>
public static class BeamUpgrade
{
    /// <summary>رواداری عرض برای شناسایی «هم‌عرض».</summary>
    public const double WidthTolerance = 1.0;

    /// <summary>حلقهٔ اصلی: تا رفع تجاوز یا پر شدن تعداد دور.</summary>
    public static void Iterative(
        Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, string workingDirectory,
        BeamRebarPercentageSettings settings, SectionInfoExtractor sections,
        BeamColumnConnections connections, Dictionary<string, BeamRebarInfo> beams,
        BeamRebarInfo beam, BeamRebarPercentageResponse response)
    {
        // initial and originalPercentage are captured once, so the recorded upgrade reports the
        // section and ratio from before the first round. currentSection instead advances each
        // round, so the next search starts above the section last assigned.
        string initial = beam.DesignSection;
        string currentSection = beam.DesignSection;
        double originalPercentage = beam.RebarPercentage;
        bool resolved = false;

        for (int iter = 1; iter <= settings.MaxIterations; iter++)
        {
            ctx.Log("   🔁 تکرار " + iter + "/" + settings.MaxIterations + "...");
            // The search uses currentSection rather than beam.DesignSection, so an unresolved
            // round still moves up from the section just assigned.
            string upgradeSection = FindLargerBeamSection(ctx, sap, workingDirectory, settings, sections, connections, currentSection, beam);
            if (string.IsNullOrEmpty(upgradeSection))
            {
                ctx.Log("   ❌ سکشن بزرگتری یافت نشد");
                break;
            }

            // The model is unlocked before each assignment. A nonzero return from SetSection ends
            // the loop without recording anything.
            sap.SetModelIsLocked(false);
            int ret = sap.FrameObj.SetSection(beam.UniqueName, MaterialGuard.Frame(sap, beam.UniqueName, upgradeSection));
            if (ret != 0)
            {
                ctx.Log("   ❌ خطا در SetSection - کد: " + ret);
                break;
            }
            ctx.Log("   ✅ ارتقا: " + currentSection + " → " + upgradeSection);

            // Design runs first, then the summary, design sections and percentages are reloaded in
            // that order, so the ratio check below reads values from the new design.
            DesignRun.Run(ctx, sap);
            BeamDesignSummary.Load(ctx, sap, workingDirectory, beams);
            ModelTables.LoadDesignSections(ctx, sap, workingDirectory, beams);
            RebarPercentage.ComputeAll(ctx, beams, settings, sections);

            // The beam is looked up again by UniqueName in the shared dictionary to read its
            // recomputed ratio. The comparison is inclusive, so a ratio equal to the limit counts
            // as resolved.
            var updated = beams[beam.UniqueName];
            if (updated.RebarPercentage <= settings.MaxRebarPercentage)
            {
                ctx.Log("   ✅✅ تیر جوابگو شد! درصد جدید: " + updated.RebarPercentage.ToString("P"));
                resolved = true;
                response.UpgradedBeams++;
                response.Upgrades.Add(new BeamRebarUpgradeInfo
                {
                    UniqueName = beam.UniqueName,
                    Label = beam.Label,
                    Story = beam.Story,
                    OldSection = initial,
                    NewSection = upgradeSection,
                    OldPercentage = originalPercentage,
                    NewPercentage = updated.RebarPercentage,
                    Iteration = iter
                });
                break;
            }

            ctx.Log("   ⚠️ هنوز مشکل دارد: " + updated.RebarPercentage.ToString("P"));
            currentSection = upgradeSection;
        }
        // Also logged when the loop stopped early because no larger section was found or
        // SetSection failed, since resolved stays false in those cases.
        if (!resolved) ctx.Log("   ❌ پس از " + settings.MaxIterations + " تکرار جوابگو نشد");
    }

    /// <summary>
    /// بازطراحیِ جمعیِ تیرهای متجاوز — «پله‌پله».
    /// در هر دور، برای هر تیرِ متجاوز، کوچک‌ترین سکشنِ بزرگ‌ترِ مجاز به کار می‌رود:
    /// ۱) هم‌عرض؛ ۲) وگرنه پهن‌تر؛ ۳) وگرنه کم‌ترین مساحت.
    /// پس از هر دور خطوطِ تیرهای تغییرکرده یکسان، طراحی دوباره اجرا و درصدها به‌روز می‌شوند.</summary>
    public static void Batch(
        Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, string workingDirectory,
        BeamRebarPercentageSettings settings, SectionInfoExtractor sections,
        BeamColumnConnections connections, Dictionary<string, BeamRebarInfo> beams,
        BeamRebarPercentageResponse response)
    {
        // With zero or negative MaxIterations, nothing is checked or logged.
        if (settings.MaxIterations <= 0) return;

        for (int iter = 1; iter <= settings.MaxIterations; iter++)
        {
            // Violating beams are collected afresh each round from the recomputed Violates flags,
            // so beams fixed earlier drop out, and an empty list ends the method.
            var pending = new List<BeamRebarInfo>();
            foreach (BeamRebarInfo b in beams.Values) if (b.Violates) pending.Add(b);
            if (pending.Count == 0) { ctx.Log("✅ همهٔ تیرها در حدِ مجاز"); return; }
            ctx.Log("🔁 دورِ " + iter + " — " + pending.Count + " تیرِ متجاوز (پله\u200Cپله)");

            // One unlock covers every assignment in the round.
            sap.SetModelIsLocked(false);
            int applied = 0;
            foreach (BeamRebarInfo beam in pending)
            {
                // A beam whose section the extractor does not know, or that has no candidate, is
                // skipped for this round but stays pending and is tried again next round.
                DetailedSectionInfo cur = sections.GetSectionInfo(beam.DesignSection);
                if (cur == null) continue;
                var cand = Candidates(sap, workingDirectory, settings, sections, connections, beam, cur);
                if (cand.Count == 0)
                {
                    ctx.Log("   ❌ " + beam.Label + "/" + beam.Story + ": سکشن بزرگ\u200Cتری نیست");
                    continue;
                }
                // ابتدا هم‌عرض، سپس پهن‌تر؛ در هر گروه کم‌ترین مساحت
                var sym = cand.Where(s => Math.Abs(s.Width - cur.Width) <= WidthTolerance).OrderBy(s => s.Area).ToList();
                // Candidates already drops sections narrower than cur.Width minus the tolerance,
                // so each candidate falls either within the tolerance (sym) or above it (big).
                // pick[0] is therefore the smallest-area same-width section if one exists,
                // otherwise the smallest-area wider one.
                var big = cand.Where(s => s.Width > cur.Width + WidthTolerance).OrderBy(s => s.Area).ToList();
                var pick = sym.Concat(big).ToList();
                if (pick.Count == 0) pick = cand.OrderBy(s => s.Area).ToList(); // وگرنه کم‌ترین مساحت
                // roughest estimates the new ratio by scaling the current one by width times
                // squared (height − 60), with each term floored at 1. Example: ρ = 3% at 300×500
                // gives ht = 440; for 300×600, sh = 540, so 0.03 × 300·440² / (300·540²) = 0.03 ×
                // 0.664 ≈ 1.99%.
                double ht = Math.Max(1.0, cur.Height - 60.0);
                Func<SectionCandidate, double> roughest = s => {
                    double sh = Math.Max(1.0, s.Height - 60.0);
                    return beam.RebarPercentage * (cur.Width * ht * ht) / (s.Width * sh * sh);
                };
                var best = pick[0];
                int set = sap.FrameObj.SetSection(beam.UniqueName, MaterialGuard.Frame(sap, beam.UniqueName, best.Name));
                if (set != 0) { ctx.Log("   ❌ SetSection " + beam.UniqueName); continue; }
                ctx.Log("   ↗ پله: " + beam.Label + "/" + beam.Story + " " + cur.Name + " → " + best.Name
                    + " (ρ " + beam.RebarPercentage.ToString("P2") + " ← ≈ " + roughest(best).ToString("P2") + ")");
                // NewPercentage stores this estimate, not a value from the redesign, and the
                // record is not updated after the recomputation below.
                response.Upgrades.Add(new BeamRebarUpgradeInfo
                {
                    UniqueName = beam.UniqueName, Label = beam.Label, Story = beam.Story,
                    OldSection = cur.Name, NewSection = best.Name,
                    OldPercentage = beam.RebarPercentage, NewPercentage = roughest(best), Iteration = iter
                });
                applied++;
            }
            // If no beam changed this round, another design run would give the same violations, so
            // the method stops instead of repeating.
            if (applied == 0) return;

            // UpgradedBeams grows by the number of assignments, so a beam upgraded in two rounds
            // counts twice. Unify receives only upgrades whose Iteration equals this round.
            response.UpgradedBeams += applied;
            // خطوطِ تیرهای تغییرکردهٔ این دور یکسان می‌شوند.
            BeamLines.Unify(ctx, sap, response.Upgrades
                .Where(u => u.Iteration == iter).Select(u => u.UniqueName), null);
            // طراحی دوباره اجرا و درصدها به‌روز می‌شوند؛ تیرهای هنوز متجاوز در دور بعد بررسی می‌شوند.
            DesignRun.Run(ctx, sap);
            // Reloading after the design run refreshes the beam dictionary that the next round's
            // Violates scan reads.
            BeamDesignSummary.Load(ctx, sap, workingDirectory, beams);
            ModelTables.LoadDesignSections(ctx, sap, workingDirectory, beams);
            RebarPercentage.ComputeAll(ctx, beams, settings, sections);
        }
    }

    /// <summary>
    /// سکشن‌های تیرِ بزرگ‌تر از مقطع فعلی که عرض و ارتفاعشان کم نمی‌شود و در حدِ عرض و ارتفاعِ مجاز می‌مانند.
    /// </summary>
    private static List<SectionCandidate> Candidates(
        ETABSv1.cSapModel sap, string workingDirectory,
        BeamRebarPercentageSettings settings, SectionInfoExtractor sections,
        BeamColumnConnections connections, BeamRebarInfo beam, DetailedSectionInfo cur)
    {
        // The connection limit is raised to at least the current width, so a beam already wider
        // than that limit can still take same-width sections.
        double maxAllowedWidth = Math.Max(connections.MaxAllowedWidth(beam, sections, workingDirectory), cur.Width);
        double maxAllowedHeight = MaxAllowedHeight(settings, beam);

        int num = 0;
        string[] allSections = null;
        sap.PropFrame.GetNameList(ref num, ref allSections);

        var candidates = new List<SectionCandidate>();
        // Area here is the rectangle Width×Height, and the comparison is strict, so a section
        // equal in area to the current one is never a candidate.
        double currentArea = cur.Width * cur.Height;
        foreach (string sec in allSections ?? new string[0])
        {
            DetailedSectionInfo info = sections.GetSectionInfo(sec);
            if (info == null || info.IsColumn || info.DesignType == FrameDesignType.Brace) continue;
            double area = info.Width * info.Height;
            if (area <= currentArea) continue;
            // A section is rejected only if its width drops by more than WidthTolerance or its
            // height by more than 0.5.
            if (info.Width < cur.Width - WidthTolerance) continue;
            if (info.Height < cur.Height - 0.5) continue;
            // A double.MaxValue height cap from MaxAllowedHeight lets any height through.
            if (info.Width > maxAllowedWidth || info.Height > maxAllowedHeight) continue;
            candidates.Add(new SectionCandidate { Name = sec, Width = info.Width, Height = info.Height, Area = area });
        }
        return candidates;
    }

    /// <summary>
    /// سکشنِ بزرگ‌ترِ مجازِ بعدی برای تیر: هم‌عرض، وگرنه پهن‌تر، وگرنه کم‌ترین مساحت.
    /// </summary>
    public static string FindLargerBeamSection(
        Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, string workingDirectory,
        BeamRebarPercentageSettings settings, SectionInfoExtractor sections,
        BeamColumnConnections connections, string currentSection, BeamRebarInfo beam)
    {
        // Returns null when the current section is unknown, which Iterative treats the same as
        // finding no larger section.
        DetailedSectionInfo current = sections.GetSectionInfo(currentSection);
        if (current == null) return null;

        double currentArea = current.Width * current.Height;
        double maxAllowedWidth = connections.MaxAllowedWidth(beam, sections, workingDirectory);
        double maxAllowedHeight = MaxAllowedHeight(settings, beam);

        // As in Candidates, the width limit never falls below the current width.
        if (maxAllowedWidth < current.Width) maxAllowedWidth = current.Width;

        ctx.Log("     📐 مقطع فعلی " + currentSection + ": عرض=" + current.Width + " ارتفاع=" + current.Height +
                " مساحت=" + currentArea.ToString("F0") + " | حدِ عرض≤" + maxAllowedWidth +
                " حدِ ارتفاع≤" + (maxAllowedHeight >= double.MaxValue ? "∞" : maxAllowedHeight.ToString()));

        int num = 0;
        string[] allSections = null;
        sap.PropFrame.GetNameList(ref num, ref allSections);

        var candidates = new List<SectionCandidate>();
        foreach (string sec in allSections)
        {
            DetailedSectionInfo info = sections.GetSectionInfo(sec);
            if (info == null) continue;
            double area = info.Width * info.Height;
            // Unlike Candidates, this loop does not reject narrower or shallower sections, so only
            // the area test, the type checks and the caps limit the list. Because the area test
            // comes first, only larger sections are logged as rejected.
            if (area <= currentArea) continue;
            if (info.IsColumn) { ctx.Log("       ✗ " + sec + ": ستون است"); continue; }
            if (info.DesignType == FrameDesignType.Brace) { ctx.Log("       ✗ " + sec + ": مهاربند است"); continue; }
            if (info.Width > maxAllowedWidth) { ctx.Log("       ✗ " + sec + ": عرض " + info.Width + " > حد مجاز " + maxAllowedWidth); continue; }
            if (info.Height > maxAllowedHeight) { ctx.Log("       ✗ " + sec + ": ارتفاع " + info.Height + " > سقف " + maxAllowedHeight); continue; }
            ctx.Log("       ✓ " + sec + ": کاندید (W:" + info.Width + ", H:" + info.Height + ", A:" + area.ToString("F0") + ")");
            candidates.Add(new SectionCandidate { Name = sec, Width = info.Width, Height = info.Height, Area = area });
        }
        ctx.Log("     🔎 سکشن\u200Cهای کاندید برای ارتقا: " + candidates.Count);

        // «هم‌عرض»؛ در غیر این‌صورت «پهن‌تر»؛ وگرنه کم‌ترین مساحت
        SectionCandidate best = Smallest(candidates, current.Width, true);
        // Three tiers: within WidthTolerance of the current width, then strictly wider, then any
        // candidate. An empty list yields null.
        if (best == null) best = Smallest(candidates, current.Width, false);
        if (best == null) best = Smallest(candidates, -1, false);
        if (best != null)
            ctx.Log("     → " + best.Name + " (W:" + best.Width + ", H:" + best.Height + ", A:" + best.Area.ToString("F0") + ")");
        return best != null ? best.Name : null;
    }


    /// <summary>کوچک‌ترین مساحت از نامزدها با همان عرض (<paramref name="sameWidth"/>) یا عرضِ بزرگ‌تر؛ <paramref name="currentWidth"/>=-۱ یعنی همه.</summary>
    private static SectionCandidate Smallest(List<SectionCandidate> candidates, double currentWidth, bool sameWidth)
    {
        // Scans once, keeping the smallest Area. On equal areas, the earlier candidate in the list
        // stays.
        SectionCandidate best = null;
        foreach (SectionCandidate c in candidates)
        {
            // A negative currentWidth disables the width filter entirely.
            if (currentWidth >= 0)
            {
                // A candidate within the tolerance counts only as same width, never as wider, so
                // the two tiers do not overlap.
                if (sameWidth) { if (Math.Abs(c.Width - currentWidth) > WidthTolerance) continue; }
                else if (c.Width <= currentWidth + WidthTolerance) continue;
            }
            if (best == null || c.Area < best.Area) best = c;
        }
        return best;
    }

    /// <summary>سقف ارتفاعِ تیر: سقفِ همان تیر، وگرنه سقفِ کلی؛ وگرنه نامحدود.</summary>
    public static double MaxAllowedHeight(BeamRebarPercentageSettings settings, BeamRebarInfo beam)
    {
        // A per-beam cap needs a non-empty UniqueName present in BeamHeightCaps with a positive
        // value. Otherwise a positive MaxBeamHeight applies, and failing that, double.MaxValue
        // means unlimited. Example: caps {B12: 600} with global 700 gives B12 600 and every other
        // beam 700.
        double h;
        if (settings.BeamHeightCaps != null && settings.BeamHeightCaps.Count > 0
            && !string.IsNullOrEmpty(beam.UniqueName)
            && settings.BeamHeightCaps.TryGetValue(beam.UniqueName, out h) && h > 0)
            return h;
        if (settings.MaxBeamHeight > 0) return settings.MaxBeamHeight;
        return double.MaxValue;
    }

    /// <summary>
    /// Holds one section's name, width, height and their product as Area, used to rank and select
    /// candidates.
    /// </summary>
    private class SectionCandidate
    {
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Area { get; set; }
    }
}
