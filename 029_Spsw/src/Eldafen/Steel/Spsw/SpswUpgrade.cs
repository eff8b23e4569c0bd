/*
 * Upgrades, by one step each, the members that failed the latest SPSW check snapshot in the ETABS
 * model. Failing web plates are done first, then failing boundary beams, then boundary columns
 * flagged by their own checks or by a failed SCWB ratio. Each upgrade takes the smallest larger
 * catalog entry of the same kind. When there is none and the parameters allow it, a new section or
 * wall property is created and stored in the shared dictionaries. Each successful assignment is
 * logged with its iteration. If any column changed, a final pass copies sections down stacked
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

namespace Eldafen.Steel.Spsw
{
    /// <summary>
    /// اعضاء ناسازگار را تشخیص می‌دهد و مقطعشان تنها برای همان عضو یک پله ارتقا می‌یابد.
    /// پس از ارتقای ستون‌های مرزی، ستون‌های هم‌محور برای رعایت سلسله‌مراتب ستون هم‌مقطع می‌شوند.
    /// </summary>
    public static class SpswUpgrade
    {
        /// <summary>
        /// Returns how many assignments succeeded across all four steps, cascade included. It
        /// mutates the model, the `sections` and `plateProps` caches, the snapshot's column section
        /// names and `log`.
        /// </summary>
        public static int UpgradeFailingMembers(
            ControlContext ctx,
            cSapModel sap,
            SpswEvaluationSnapshot snap,
            Dictionary<string, SteelSectionInfo> sections,
            Dictionary<string, SteelPlatePropInfo> plateProps,
            SpswParameters parameters,
            int iteration,
            List<UpgradedMemberRecord> log)
        {
            // Counts only assignments whose API call returned 0, so a candidate that could not be
            // assigned adds nothing.
            int changed = 0;
            // Keyed case-insensitively so that names differing only in case count as the same
            // object. Step 3 also adds column names to this set.
            var hbeUpgraded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plateUpgraded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var assignedSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Seeded with every column's current section so the cascade can compare upgraded and
            // untouched columns alike.
            foreach (var c in snap.AllColumns)
                assignedSection[c.UniqueName] = c.SectionName;

            // The model is unlocked before any property or section is assigned below.
            sap.SetModelIsLocked(false);

            // 1) پنل‌های دارای شکست برش
            foreach (var pc in snap.PanelChecks.Where(p => !p.ShearPassed))
            {
                // Stops a panel that appears in several failing checks from being stepped up more
                // than once in one call.
                if (plateUpgraded.Contains(pc.Panel.UniqueName)) continue;
                // Passes the panel's current property, so the step is measured from what the panel
                // has now.
                var newProp = PickNextPlateProp(sap, pc.Panel.PlateProp, plateProps, parameters);
                if (string.IsNullOrEmpty(newProp)) continue;

                // ETABS API calls return 0 on success. Any other value leaves the panel unchanged
                // and unlogged.
                if (sap.AreaObj.SetProperty(pc.Panel.UniqueName, newProp, eItemType.Objects) == 0)
                {
                    plateUpgraded.Add(pc.Panel.UniqueName);
                    changed++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = pc.Panel.UniqueName,
                        Label = pc.Panel.Label,
                        Story = pc.Panel.Story,
                        RolePersian = "ورق جان SPSW",
                        OldSection = pc.Panel.PropertyName,
                        NewSection = newProp,
                        Reason = string.Format(CultureInfo.InvariantCulture, "برش ورق DCR={0:F2}>1.0", pc.ShearDCR),
                        Iteration = iteration,
                        IsCascade = false,
                    });
                }
            }

            // 2) تیرهای مرزی (HBE) ناسازگار
            foreach (var h in snap.HbeChecks.Where(h => !h.Passed))
            {
                if (hbeUpgraded.Contains(h.Beam.UniqueName)) continue;
                // The compactness flag only matters if a new section has to be created. Catalog
                // candidates are chosen by strength alone.
                var next = PickNextFrameSection(sap, h.Section, sections, parameters, isColumn: false, needBetterCompactness: !h.CompactnessPassed);
                if (string.IsNullOrEmpty(next)) continue;

                // The two 0.0 offsets keep the section assigned over the whole member.
                if (sap.FrameObj.SetSection(h.Beam.UniqueName, next, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    hbeUpgraded.Add(h.Beam.UniqueName);
                    changed++;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = h.Beam.UniqueName,
                        Label = h.Beam.Label,
                        Story = h.Beam.Story,
                        RolePersian = "تیر مرزی (HBE)",
                        OldSection = h.Beam.SectionName,
                        NewSection = next,
                        Reason = h.FailureReason,
                        Iteration = iteration,
                        IsCascade = false,
                    });
                }
            }

            // 3) ستون‌های مرزی (VBE) ناسازگار یا مرتبط با تخلف SCWB
            var vbeColUpgradeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Failures from a column's own check are entered first, so their reason wins.
            foreach (var v in snap.VbeChecks.Where(v => !v.Passed))
                vbeColUpgradeMap[v.Column.UniqueName] = v.FailureReason;
            // SCWB failures only add columns not already listed, each with the ratio as the
            // reason.
            foreach (var scwb in snap.ScwbChecks.Where(s => !s.Passed))
                foreach (var c in scwb.VbeMembers)
                    if (!vbeColUpgradeMap.ContainsKey(c.UniqueName))
                        vbeColUpgradeMap[c.UniqueName] = string.Format(CultureInfo.InvariantCulture, "نسبت SCWB={0:F2}<1.0", scwb.Ratio);

            bool anyVbeUpgraded = false;
            foreach (var kv in vbeColUpgradeMap)
            {
                // Skips any column whose name is already in `hbeUpgraded`.
                if (hbeUpgraded.Contains(kv.Key)) continue;
                var col = snap.AllColumns.FirstOrDefault(c => string.Equals(c.UniqueName, kv.Key, StringComparison.OrdinalIgnoreCase));
                // A column missing from the snapshot, or whose section is not in the cache, is
                // left alone.
                if (col == null || !sections.TryGetValue(col.SectionName, out var curSec)) continue;

                // Only a failed compactness result in the column's own check asks for thicker
                // plates. Columns listed only through SCWB get false.
                bool vbeCompactness = snap.VbeChecks.Any(v =>
                    string.Equals(v.Column.UniqueName, kv.Key, StringComparison.OrdinalIgnoreCase) && !v.CompactnessPassed);

                var next = PickNextFrameSection(sap, curSec, sections, parameters, isColumn: true, needBetterCompactness: vbeCompactness);
                if (string.IsNullOrEmpty(next)) continue;

                if (sap.FrameObj.SetSection(col.UniqueName, next, eItemType.Objects, 0.0, 0.0) == 0)
                {
                    hbeUpgraded.Add(col.UniqueName);
                    // Both the name map and the snapshot member are updated, so the cascade and
                    // later iterations see the new section.
                    assignedSection[col.UniqueName] = next;
                    col.SectionName = next;

                    changed++;
                    anyVbeUpgraded = true;
                    log.Add(new UpgradedMemberRecord
                    {
                        UniqueName = col.UniqueName,
                        Label = col.Label,
                        Story = col.Story,
                        RolePersian = "ستون مرزی (VBE)",
                        OldSection = curSec.Name,
                        NewSection = next,
                        Reason = kv.Value,
                        Iteration = iteration,
                        IsCascade = false,
                    });
                }
            }

            // 4) سلسله‌مراتب ستون: ستون زیرین هر محور باید قوی‌تر (یا برابر) ستون بالایی باشد.
            if (anyVbeUpgraded)
            {
                // The cascade runs only after a column changed. Beam or plate changes alone never
                // trigger it.
                changed += ApplyColumnHierarchyCascade(ctx, sap, snap.AllColumns, sections, assignedSection, iteration, log);
            }

            return changed;
        }

        /// <summary>
        /// Groups columns by plan position and walks each group pair by pair. Each member later in
        /// the order takes the previous member's section whenever it is weaker. It returns the
        /// number of reassignments.
        /// </summary>
        private static int ApplyColumnHierarchyCascade(
            ControlContext ctx,
            cSapModel sap,
            List<FrameMember> columns,
            Dictionary<string, SteelSectionInfo> sections,
            Dictionary<string, string> assignedSection,
            int iteration,
            List<UpgradedMemberRecord> log)
        {
            // With fewer than two columns there is no pair to compare.
            if (columns.Count < 2) return 0;
            int changed = 0;

            var vbeGroups = new List<List<FrameMember>>();
            // A column joins the first group whose first member lies within 150 in both X and Y;
            // otherwise it starts a new group. Distance is measured only to that first member, not
            // to every member.
            foreach (var c in columns)
            {
                List<FrameMember> target = null;
                foreach (var g in vbeGroups)
                    if (Math.Abs(g[0].MidX - c.MidX) <= 150 && Math.Abs(g[0].MidY - c.MidY) <= 150)
                    { target = g; break; }
                if (target == null) { target = new List<FrameMember>(); vbeGroups.Add(target); }
                target.Add(c);
            }

            foreach (var group in vbeGroups)
            {
                // Sorts by MidZ in descending order, so `lower` is the member with the larger MidZ
                // and `upper` the next one down. For columns at MidZ 9000, 6000 and 3000, the
                // pairs are (9000, 6000) and then (6000, 3000).
                group.Sort((a, b) => b.MidZ.CompareTo(a.MidZ));
                for (int i = 0; i < group.Count - 1; i++)
                {
                    var lower = group[i];
                    var upper = group[i + 1];

                    // Reads names from `assignedSection`, not from the members, so a section
                    // copied in one pair is compared again in the next. A larger section at MidZ
                    // 9000 therefore carries on down to 3000.
                    if (!assignedSection.TryGetValue(lower.UniqueName, out var lowerSecName)) continue;
                    if (!assignedSection.TryGetValue(upper.UniqueName, out var upperSecName)) continue;

                    // A pair whose section is not cached is skipped, but the walk continues with
                    // the next pair.
                    if (!sections.TryGetValue(lowerSecName, out var lowerSec)) continue;
                    if (!sections.TryGetValue(upperSecName, out var upperSec)) continue;

                    // Any single property smaller by more than 0.001 triggers the copy. For
                    // example, equal Area but smaller I33 still replaces `upper` with the whole
                    // `lower` section.
                    if (upperSec.Area < lowerSec.Area - 0.001 || upperSec.I33 < lowerSec.I33 - 0.001 || upperSec.Depth < lowerSec.Depth - 0.001)
                    {
                        if (sap.FrameObj.SetSection(upper.UniqueName, lowerSec.Name, eItemType.Objects, 0.0, 0.0) == 0)
                        {
                            assignedSection[upper.UniqueName] = lowerSec.Name;
                            upper.SectionName = lowerSec.Name;

                            changed++;
                            log.Add(new UpgradedMemberRecord
                            {
                                UniqueName = upper.UniqueName,
                                Label = upper.Label,
                                Story = upper.Story,
                                RolePersian = "ستون (سلسله\u200Cمراتب)",
                                OldSection = upperSec.Name,
                                NewSection = lowerSec.Name,
                                Reason = "رعایت سلسله\u200Cمراتب ستون (تبعیت از طبقه " + lower.Story + ")",
                                Iteration = iteration,
                                IsCascade = true,
                            });
                            ctx.Log("   ⬇\uFE0F سلسله\u200Cمراتب ستون " + upper.Label + "/" + upper.Story + ": " + upperSec.Name + " ← " + lowerSec.Name);
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Picks the thinnest property of the same wall/non-wall kind that is more than 0.4
        /// thicker. For a 6 thickness with 6.3, 8 and 10 available, 6.3 is excluded and 8 is
        /// returned.
        /// </summary>
        private static string PickNextPlateProp(
            cSapModel sap,
            SteelPlatePropInfo cur,
            Dictionary<string, SteelPlatePropInfo> plateProps,
            SpswParameters parameters)
        {
            var candidates = plateProps.Values
                .Where(p => p.IsWallProp == cur.IsWallProp && p.ThicknessMm > cur.ThicknessMm + 0.4)
                .OrderBy(p => p.ThicknessMm)
                .ToList();
            if (candidates.Count > 0) return candidates[0].Name;
            // Returns null when nothing is thicker and creating new properties is not allowed. The
            // caller then skips the panel.
            if (!parameters.AllowNewSections) return null;

            // Rounds up to an even value, adds 2, and never goes below 4. A thickness of 5 gives
            // 6+2=8, named SPSW_t8.
            double target = Math.Ceiling(cur.ThicknessMm / 2.0) * 2.0 + 2.0;
            if (target < 4) target = 4;
            string newName = string.Format(CultureInfo.InvariantCulture, "SPSW_t{0:0}", target);

            if (!plateProps.ContainsKey(newName))
            {
                // The new wall reuses the current shell type and material.
                int ret = sap.PropArea.SetWall(newName, eWallPropType.Specified, cur.ShellType, cur.Material, target, -1, "", "");
                if (ret == 0)
                {
                    var info = SpswEngine.ReadSinglePlateProp(sap, newName);
                    // If the new property cannot be read back, its name is still returned but it
                    // is not cached.
                    if (info != null) plateProps[newName] = info;
                    return newName;
                }
                return null;
            }
            // An existing property with the generated name is reused without being created again.
            return newName;
        }

        /// <summary>
        /// Columns need I33 above 1.08 times the current value, beams need Z33 above 1.05 times,
        /// and the smallest qualifying section of the same PropType wins. For a current I33 of 100
        /// with 105, 110 and 150 available, the result is 110.
        /// </summary>
        private static string PickNextFrameSection(
            cSapModel sap,
            SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections,
            SpswParameters parameters,
            bool isColumn,
            bool needBetterCompactness)
        {
            var candidates = sections.Values
                .Where(s => s.PropType == cur.PropType
                    && (isColumn ? s.I33 > cur.I33 * 1.08 : s.Z33 > cur.Z33 * 1.05))
                .OrderBy(s => isColumn ? s.I33 : s.Z33)
                .ToList();
            if (candidates.Count > 0) return candidates[0].Name;
            if (!parameters.AllowNewSections) return null;
            return CreateLargerFrameSection(sap, cur, sections, needBetterCompactness);
        }

        /// <summary>
        /// در صورت نبود گزینه کاتالوگی بزرگ‌تر برای مقاطع BOX/PG، یک مقطع هندسی بزرگ‌تر ایجاد می‌کند.
        /// </summary>
        private static string CreateLargerFrameSection(
            cSapModel sap,
            SteelSectionInfo cur,
            Dictionary<string, SteelSectionInfo> sections,
            bool needBetterCompactness)
        {
            if (cur.PropType == eFramePropType.Box)
            {
                // Depth and width grow by 40 and round up to a multiple of 20, with a floor of
                // 160. A thickness that grows by 2, or by 4 for compactness, rounds up to even
                // with a floor of 8.
                double newD = Math.Max(160, Math.Ceiling((cur.Depth + 40) / 20.0) * 20);
                double newB = Math.Max(160, Math.Ceiling((cur.Width + 40) / 20.0) * 20);
                double newT = Math.Max(8, Math.Ceiling((cur.Tw + (needBetterCompactness ? 4 : 2)) / 2.0) * 2);

                // Keeps the thickness at least depth/16, rounded up to even. For D=B=200, Tw=10
                // without compactness: newD=newB=240, newT=12, 240/16=15 raises newT to 16, giving
                // BOX240X240X16.
                double ddOverT = newD / 16.0;
                if (newT < ddOverT) newT = Math.Ceiling(ddOverT / 2.0) * 2;

                string name = string.Format(CultureInfo.InvariantCulture, "BOX{0:0}X{1:0}X{2:0}", newD, newB, newT);
                if (!sections.ContainsKey(name))
                {
                    // The same thickness is passed for both flange and web of the tube.
                    int ret = sap.PropFrame.SetTube(name, cur.Material, newD, newB, newT, newT, -1, "", "");
                    if (ret == 0)
                    {
                        var info = SpswEngine.ReadSingleSection(sap, name);
                        if (info != null) sections[name] = info;
                        return name;
                    }
                }
                else return name;
            }
            else if (cur.PropType == eFramePropType.I)
            {
                // For D=300, B=150, Tf=10, Tw=6 without compactness: newD=340, newB=170,
                // newTf=max(12,12)=12, newTw=max(10,7.5)=10, giving PG340X170X12X10.
                double newD = Math.Max(240, Math.Ceiling((cur.Depth + 40) / 20.0) * 20);
                double newB = Math.Max(160, Math.Ceiling((cur.Width + 20) / 10.0) * 10);
                double newTf = Math.Max(12, cur.Tf + (needBetterCompactness ? 4 : 2));
                double newTw = Math.Max(10, cur.Tw + (needBetterCompactness ? 3 : 1.5));

                // The name rounds each dimension to a whole number, and an already cached section
                // with that name is returned as is.
                string name = string.Format(CultureInfo.InvariantCulture, "PG{0:0}X{1:0}X{2:0}X{3:0}", newD, newB, newTf, newTw);
                if (!sections.ContainsKey(name))
                {
                    // Top and bottom flanges get the same width and thickness.
                    int ret = sap.PropFrame.SetISection(name, cur.Material, newD, newB, newTf, newTw, newB, newTf, -1, "", "");
                    if (ret == 0)
                    {
                        var info = SpswEngine.ReadSingleSection(sap, name);
                        if (info != null) sections[name] = info;
                        return name;
                    }
                }
                else return name;
            }
            return null;
        }
    }
}
