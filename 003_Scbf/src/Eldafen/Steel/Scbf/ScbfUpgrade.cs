/*
 * Resizes members that failed the last evaluation snapshot and records each change in the caller's
 * log. UpgradeFailingMembers unlocks the model and works through failing braces, then chevron
 * beams, then chevron columns. For each member it asks a picker for a replacement section name.
 * The pickers search the shared sections dictionary for the smallest adequate larger section of
 * the same property type. If none exists and parameters allow it, CreateLargerSection defines a
 * new box, pipe or I-shape in the model and adds it to that same dictionary, so later members in
 * the same pass can reuse it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

namespace Eldafen.Steel.Scbf
{
    /// <summary>
    /// Upgrades failing members: braces get a stiffer section (more area / larger r),
    /// chevron beams and columns get a larger shape in the same material.
    /// Typical in-plane sections: HSS / box / pipe / plate-girder.
    /// </summary>
    public static class ScbfUpgrade
    {
        /// <summary>
        /// Replaces failing members with the next larger section of the same type from the database
        /// (or, if nothing significantly larger exists and new sections are allowed, creates a new box/pipe/plate-girder).
        /// Returns the number of replaced members.
        /// </summary>
        public static int UpgradeFailingMembers(ControlContext ctx, ETABSv1.cSapModel sap,
            ScbfEvaluationSnapshot snap,
            Dictionary<string, SteelSectionInfo> sections,
            ScbfParameters parameters, int iteration,
            List<UpgradedMemberRecord> log)
        {
            int count = 0;
            // Case-insensitive set of members already resized in this call, so a member listed in
            // more than one failing check set is changed only once, by the first group that
            // reaches it.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Section assignments need an unlocked model; unlocking in ETABS drops analysis
            // results, so the snapshot describes the model as it was before these changes.
            sap.SetModelIsLocked(false);

            // 1) Failing braces
            foreach (var br in snap.BraceChecks.Where(b => !b.Passed))
            {
                if (done.Contains(br.Member.UniqueName)) continue;
                var ns = PickNextBraceSection(sap, br, sections, parameters);
                if (string.IsNullOrEmpty(ns)) continue;
                // ETABS returns 0 on success. A failed assignment is skipped silently: it is not
                // counted, not logged and not marked done.
                if (sap.FrameObj.SetSection(br.Member.UniqueName, ns) == 0)
                {
                    done.Add(br.Member.UniqueName); count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = br.Member.UniqueName, Label = br.Member.Label, Story = br.Member.Story,
                        RolePersian = "مهاربند", OldSection = br.Member.SectionName, NewSection = ns,
                        Reason = br.FailureReason, Iteration = iteration
                    });
                }
            }
            // 2) Failing chevron beams
            foreach (var b in snap.ChevronBeamChecks.Where(b => !b.Passed))
            {
                if (done.Contains(b.Beam.UniqueName)) continue;
                var ns = PickNextBeamOrColumnSection(sap, b.BeamSection, sections, parameters, isBeam: true);
                if (string.IsNullOrEmpty(ns)) continue;
                if (sap.FrameObj.SetSection(b.Beam.UniqueName, ns) == 0)
                {
                    done.Add(b.Beam.UniqueName); count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = b.Beam.UniqueName, Label = b.Beam.Label, Story = b.Beam.Story,
                        RolePersian = "تیر شورون", OldSection = b.Beam.SectionName, NewSection = ns,
                        Reason = string.Format(CultureInfo.InvariantCulture, "اندرکنش={0:F2}، برش={1:F2}", b.InteractionRatio, b.ShearRatio),
                        Iteration = iteration
                    });
                }
            }
            // 3) Failing chevron columns
            foreach (var c in snap.ChevronColumnChecks.Where(c => !c.Passed))
            {
                if (done.Contains(c.Column.UniqueName)) continue;
                var ns = PickNextBeamOrColumnSection(sap, c.ColumnSection, sections, parameters, isBeam: false);
                if (string.IsNullOrEmpty(ns)) continue;
                if (sap.FrameObj.SetSection(c.Column.UniqueName, ns) == 0)
                {
                    done.Add(c.Column.UniqueName); count++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = c.Column.UniqueName, Label = c.Column.Label, Story = c.Column.Story,
                        RolePersian = "ستون شورون", OldSection = c.Column.SectionName, NewSection = ns,
                        Reason = string.Format(CultureInfo.InvariantCulture, "ظرفیت محوری={0:F2}", c.AxialRatio),
                        Iteration = iteration
                    });
                }
            }
            // Counts only successful reassignments; members with no available section contribute
            // nothing.
            return count;
        }

        // ----------------------------------------------------------------- brace picking
        private static string PickNextBraceSection(ETABSv1.cSapModel sap, BraceCheckResult br,
            Dictionary<string, SteelSectionInfo> sections, ScbfParameters parameters)
        {
            var cur = br.Section;
            // Try all sections of the same prop type with larger area, ordered by Area
            var cands = sections.Values
                .Where(s => s.PropType == cur.PropType && s.Area > cur.Area * 1.02)
                .OrderBy(s => s.Area)
                .ToList();
            foreach (var s in cands)
            {
                // first (smallest) candidate that meets the KL/r and compactness limits
                if (br.KFactor * br.Member.Length / Math.Max(s.RMin, 1) <= br.KLOverRLimit &&
                    s.FlangeWidthRatio <= br.CompactnessLimit * 1.05)
                {
                    return s.Name;
                }
            }
            // When no larger candidate meets both limits, the smallest larger one is still
            // returned, so the brace grows and is rechecked in a later iteration.
            if (cands.Count > 0) return cands[0].Name;

            // No larger candidate: create a new section one step larger
            if (!parameters.AllowNewSections) return null;
            // Only reached when the database has nothing larger of this type. The new section is
            // thickened more when the brace failed compactness.
            return CreateLargerSection(sap, cur, sections, needBetterCompactness: !br.CompactnessPassed);
        }

        // ----------------------------------------------------------------- chevron beam / column picking
        private static string PickNextBeamOrColumnSection(ETABSv1.cSapModel sap, SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections, ScbfParameters parameters, bool isBeam)
        {
            // Material must also match here, unlike for braces. Beams are ranked by plastic
            // modulus Z33 and columns by area, each needing at least 5% more than the current
            // value, and the smallest qualifying one is chosen.
            var cands = sections.Values
                .Where(s => s.PropType == cur.PropType && s.Material == cur.Material &&
                       (isBeam ? s.Z33 > cur.Z33 * 1.05 : s.Area > cur.Area * 1.05))
                .OrderBy(s => isBeam ? s.Z33 : s.Area)
                .ToList();
            if (cands.Count > 0) return cands[0].Name;
            if (!parameters.AllowNewSections) return null;
            return CreateLargerSection(sap, cur, sections, needBetterCompactness: false);
        }

        // ----------------------------------------------------------------- creation
        private static string CreateLargerSection(ETABSv1.cSapModel sap, SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections, bool needBetterCompactness)
        {
            // Each branch grows the current dimensions, rounds them up to a fabrication step,
            // applies a minimum, and builds a name from the sizes. An existing name is reused
            // instead of redefined. If the model rejects a new definition and the name is not
            // known, control falls through to null, as it does for any other property type.
            if (cur.PropType == ETABSv1.eFramePropType.Box)
            {
                // Depth grows by 20 and rounds up to a multiple of 20, with a minimum of 100. For
                // example, 150 becomes ceil(170/20) × 20 = 180.
                double newD = Math.Max(100, Math.Ceiling((cur.Depth + 20) / 20) * 20);
                double newB = Math.Max(100, Math.Ceiling((cur.Width + 20) / 20) * 20);
                // Wall thickness is the web thickness plus 2 (1 if compactness already passed),
                // rounded up to an even value, with a minimum of 6.
                double newTf = Math.Max(6, Math.Ceiling((cur.Tw + (needBetterCompactness ? 2 : 1)) / 2) * 2);
                double snew = newD / 16.0;
                // Enforces a wall of at least depth/16, rounded up to even. For depth 180, 180/16
                // = 11.25 becomes 12, giving BOX180X180X12 for a 150 × 150 start.
                if (newTf < snew) newTf = Math.Ceiling(snew / 2) * 2;
                string name = string.Format(CultureInfo.InvariantCulture, "BOX{0:0}X{1:0}X{2:0}", newD, newB, newTf);
                if (!sections.ContainsKey(name) && sap.PropFrame.SetTube(name, cur.Material, newD, newB, newTf, newTf) == 0)
                {
                    var si = ScbfEngine.ReadSingleSection(sap, name);
                    // If the properties cannot be read back, the name is still returned but the
                    // dictionary is not updated.
                    if (si != null) sections[name] = si;
                    return name;
                }
                else if (sections.ContainsKey(name)) return name;
            }
            else if (cur.PropType == ETABSv1.eFramePropType.Pipe)
            {
                // Outer diameter grows by 20 and rounds up to a multiple of 10, with a minimum of
                // 114. For example, 168.3 becomes ceil(188.3/10) × 10 = 190. Wall thickness is Tw
                // + 2 rounded up to a whole number, with a minimum of 6.
                double newOd = Math.Max(114, Math.Ceiling((cur.Depth + 20) / 10) * 10);
                double newT = Math.Max(6, Math.Ceiling((cur.Tw + 2) / 1));
                string name = string.Format(CultureInfo.InvariantCulture, "PIPE{0:0}X{1:0}", newOd, newT);
                if (!sections.ContainsKey(name) && sap.PropFrame.SetPipe(name, cur.Material, newOd, newT) == 0)
                {
                    var si = ScbfEngine.ReadSingleSection(sap, name);
                    if (si != null) sections[name] = si;
                    return name;
                }
                else if (sections.ContainsKey(name)) return name;
            }
            else if (cur.PropType == ETABSv1.eFramePropType.I)
            {
                // Pseudo plate-girder
                double newT3 = Math.Max(200, Math.Ceiling((cur.Depth + 40) / 20) * 20);
                // Both flanges use the same width and thickness. The name formats each size to a
                // whole number, so a fractional web such as 9.5 appears rounded in the name.
                double newT2 = Math.Max(120, Math.Ceiling((cur.Width + 20) / 10) * 10);
                double newTf = Math.Max(10, cur.Tf + 2);
                double newTw = Math.Max(8, cur.Tw + 1.5);
                string name = string.Format(CultureInfo.InvariantCulture, "PG{0:0}X{1:0}X{2:0}X{3:0}", newT3, newT2, newTf, newTw);
                if (!sections.ContainsKey(name) && sap.PropFrame.SetISection(name, cur.Material, newT3, newT2, newTf, newTw, newT2, newTf) == 0)
                {
                    var si = ScbfEngine.ReadSingleSection(sap, name);
                    if (si != null) sections[name] = si;
                    return name;
                }
                else if (sections.ContainsKey(name)) return name;
            }
            // Reached for property types other than box, pipe and I, or when creation failed.
            return null;
        }
    }
}
