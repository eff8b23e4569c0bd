/*
 * Enlarges failing members in the analysis model after an evaluation pass. UpgradeFailingMembers
 * unlocks the model, then walks the failing link checks followed by the failing capacity checks.
 * For each member not yet changed in this call, it assigns the section chosen by PickNextSection
 * and logs every successful assignment with the caller's iteration number. PickNextSection first
 * searches the shared sections dictionary for an existing larger section of the same type. If none
 * qualifies, CreateLargerSection defines a new I, box or pipe section and adds it to that
 * dictionary, so later members and calls can find it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

namespace Eldafen.Steel.Ebf
{
    public static class EbfUpgrade
    {
        /// <summary>
        /// Assigns a larger section of the same type to each failing member:
        ///  - link beams: next section with a larger plastic modulus.
        ///  - out-of-link members: beams by plastic modulus, braces and columns by area.
        /// Returns the number of upgrade actions taken.
        /// </summary>
        public static int UpgradeFailingMembers(ControlContext ctx, cSapModel sap,
            EbfEvaluationSnapshot snap, Dictionary<string, SteelSectionInfo> sections,
            int iteration, List<UpgradedMemberRecord> log)
        {
            int upgrades = 0;
            // The set is case-insensitive, so a member that fails both as a link and in a capacity
            // check changes only once per call; because links are handled first, the link upgrade
            // wins.
            var upgradedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Section assignment needs an unlocked model, so this call comes before both loops.
            sap.SetModelIsLocked(false);

            // 1) Link beams: next larger section by plastic modulus.
            foreach (var link in snap.LinkChecks.Where(l => !l.Passed))
            {
                var name = link.Detected.LinkBeam.UniqueName;
                if (upgradedNames.Contains(name)) continue;

                // Links always grow by plastic modulus, whichever of their checks failed.
                string bigger = PickNextSection(sap, link.Section, sections, byFlexure: true);
                // A member counts as upgraded only when a section name was found and SetSection
                // returns 0; otherwise it is left unchanged and not logged.
                if (!string.IsNullOrEmpty(bigger) &&
                    sap.FrameObj.SetSection(name, bigger, eItemType.Objects, 0, 0) == 0)
                {
                    upgradedNames.Add(name);
                    upgrades++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = name,
                        Label = link.Detected.LinkBeam.Label,
                        Story = link.Detected.LinkBeam.Story,
                        RolePersian = "تیر پیوند",
                        OldSection = link.Detected.LinkBeam.SectionName,
                        NewSection = bigger,
                        Reason = link.FailureReason,
                        Iteration = iteration
                    });
                }
            }

            // 2) Out-of-link members: beams by plastic modulus, others by area.
            foreach (var cc in snap.CapacityChecks.Where(c => !c.Passed))
            {
                var name = cc.Member.UniqueName;
                if (upgradedNames.Contains(name)) continue;

                // Only beams grow by plastic modulus; braces, columns and members with Unknown
                // role grow by area.
                bool byFlexure = cc.Member.Role == EbfFrameRole.Beam;
                string bigger = PickNextSection(sap, cc.Section, sections, byFlexure);
                if (!string.IsNullOrEmpty(bigger) &&
                    sap.FrameObj.SetSection(name, bigger, eItemType.Objects, 0, 0) == 0)
                {
                    upgradedNames.Add(name);
                    upgrades++;
                    // The logged reason shows the interaction ratio to two decimals; for example,
                    // 1.234 appears as 1.23.
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = name,
                        Label = cc.Member.Label,
                        Story = cc.Member.Story,
                        RolePersian = cc.MemberRolePersian,
                        OldSection = cc.Member.SectionName,
                        NewSection = bigger,
                        Reason = string.Format(CultureInfo.InvariantCulture,
                            "نسبت ظرفیتی={0:F2}", cc.InteractionRatio),
                        Iteration = iteration
                    });
                }
            }

            // Counts only successful assignments, so zero means no member's section changed in
            // this call.
            return upgrades;
        }

        /// <summary>
        /// Picks the smallest section of the same prop type whose plastic modulus (byFlexure)
        /// or area exceeds the current one by more than 5%.
        /// Prefers a section already defined in the model; otherwise constructs one.
        /// </summary>
        private static string PickNextSection(cSapModel sap, SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections, bool byFlexure)
        {
            // A candidate must match PropType and exceed the current value by more than 5%: with a
            // current Z33 of 1000, it needs a Z33 above 1050. The ascending order then puts the
            // smallest qualifying candidate first. Material is not compared.
            var candidates = sections.Values
                .Where(s => s.PropType == cur.PropType &&
                    (byFlexure ? s.Z33 > cur.Z33 * 1.05 : s.Area > cur.Area * 1.05))
                .OrderBy(s => byFlexure ? s.Z33 : s.Area)
                .ToList();

            if (candidates.Count > 0)
                return candidates[0].Name; // smallest size that still “grows” the member

            // A section is built only when no existing candidate qualifies; the result may be
            // null.
            return CreateLargerSection(sap, cur, sections);
        }

        private static string CreateLargerSection(cSapModel sap, SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections)
        {
            if (cur.PropType == eFramePropType.I)
            {
                double d   = Math.Max(200, Math.Ceiling((cur.Depth + 40) / 20) * 20);
                double bf  = Math.Max(120, Math.Ceiling((cur.Width + 20) / 10) * 10);
                double tf  = Math.Max(12, cur.Tf + 2);
                double tw  = Math.Max(8,  cur.Tw + 2);
                string name = string.Format(CultureInfo.InvariantCulture,
                    "EBF_PG{0:0}X{1:0}X{2:0}X{3:0}", d, bf, tf, tw);
                // A section with this generated name that is already known is reused without being
                // defined again.
                if (sections.ContainsKey(name))
                    return name;
                // Flange width and thickness are passed twice so the top and bottom flanges are
                // equal; -1 and the empty strings fill the remaining optional arguments.
                if (sap.PropFrame.SetISection(name, cur.Material,
                        d, bf, tf, tw, bf, tf, -1, "", "") == 0)
                {
                    // The section is read back so its computed Z33 and Area are available to later
                    // PickNextSection calls; if the read returns null, the name is still returned
                    // but not cached.
                    var created = EbfEngine.ReadSingleSection(sap, name);
                    if (created != null) sections[name] = created;
                    return name;
                }
                // A null result makes UpgradeFailingMembers skip this member.
                return null;
            }
            if (cur.PropType == eFramePropType.Box)
            {
                // Worked example for a box: Depth 200 gives 220, Width 200 gives 220, and Tw 10
                // gives ceil(12/2)*2 = 12, producing EBF_BOX220X220X12.
                double d  = Math.Max(120, Math.Ceiling((cur.Depth + 20) / 20) * 20);
                double br = Math.Max(120, Math.Ceiling((cur.Width + 20) / 20) * 20);
                double t  = Math.Max(8,   Math.Ceiling((cur.Tw + 2) / 2) * 2);
                string name = string.Format(CultureInfo.InvariantCulture,
                    "EBF_BOX{0:0}X{1:0}X{2:0}", d, br, t);
                if (sections.ContainsKey(name))
                    return name;
                // The same thickness t is used for both pairs of walls.
                if (sap.PropFrame.SetTube(name, cur.Material, d, br, t, t, -1, "", "") == 0)
                {
                    var created = EbfEngine.ReadSingleSection(sap, name);
                    if (created != null) sections[name] = created;
                    return name;
                }
                return null;
            }
            if (cur.PropType == eFramePropType.Pipe)
            {
                // Depth is used as the outside diameter. For example, Depth 168 gives
                // ceil(188/10)*10 = 190 and Tw 5 gives 7, producing EBF_PIPE190X7.
                double diam = Math.Max(114, Math.Ceiling((cur.Depth + 20) / 10) * 10);
                double t    = Math.Max(6, cur.Tw + 2);
                string name = string.Format(CultureInfo.InvariantCulture,
                    "EBF_PIPE{0:0}X{1:0}", diam, t);
                if (sections.ContainsKey(name))
                    return name;
                if (sap.PropFrame.SetPipe(name, cur.Material, diam, t, -1, "", "") == 0)
                {
                    var created = EbfEngine.ReadSingleSection(sap, name);
                    if (created != null) sections[name] = created;
                    return name;
                }
                return null;
            }
            // Other section types cannot be generated, so such a member is upgraded only when a
            // larger existing section of its type is available.
            return null;
        }
    }
}
