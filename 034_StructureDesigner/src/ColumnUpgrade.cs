/*
 * Sets the model to N-mm units, builds a sizing catalog and records each frame whose section is in
 * it along with its story, then walks the requested story's columns. For each column it ranks
 * larger candidate sections, takes the first whose chain down to the base has no blocker, assigns
 * it, and cascades the change to the columns below. Failures are logged and collected once each in
 * the optional failed list. Units are restored in finally, and any exception is logged and
 * reported as zero changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Drift-driven column upgrade for one story: each column on the story is moved to the smallest
/// larger catalog section that supports the column above and whose chain down to the base can
/// follow; the change is then cascaded to the columns below.
/// </summary>
public static class ColumnUpgrade
{
    /// <summary>
    /// Returns the story's assignments plus those made by the cascade. A problemDirs naming only X
    /// or only Y steers the ladder toward growing one dimension; both, neither or null gives plain
    /// size order.
    /// </summary>
    public static int UpgradeAll(ControlContext ctx, cSapModel sap, DriftState state, string story,
                                 List<string> failed = null, HashSet<string> problemDirs = null)
    {
        // Saved so finally can put back the caller's units; the fixed limits below (750.5, 900.5,
        // +1) are millimetre values.
        eUnits previousUnits = sap.GetPresentUnits();
        try
        {
            sap.SetModelIsLocked(false);
            sap.SetPresentUnits(eUnits.N_mm_C);

            Dictionary<string, SizingSection> catalog =
                ColumnSizing.Expand(sap, ColumnSizing.Catalog(sap),
                                    ColumnSizing.RhoCap(ctx), ColumnSizing.HxCap(ctx),
                false, null);
            Dictionary<string, string> sections = new Dictionary<string, string>();
            Dictionary<string, string> stories = new Dictionary<string, string>();
            int n = 0;
            string[] names = null;
            sap.FrameObj.GetNameList(ref n, ref names);
            foreach (string frame in names ?? new string[0])
            {
                string sec = "", sAuto = "";
                if (sap.FrameObj.GetSection(frame, ref sec, ref sAuto) != 0) continue;
                // Frames whose section is not in the catalog are left out of sections, so they
                // never enter the lower/upper maps or get upgraded.
                if (!catalog.ContainsKey(sec)) continue;
                string label = "", masterStory = "";
                sap.FrameObj.GetLabelFromName(frame, ref label, ref masterStory);
                sections[frame] = sec;
                stories[frame] = masterStory;
            }
            Dictionary<string, string> lower = ColumnSizing.LowerMap(sap, sections.Keys);
            // Built only from lower; used just to find the section of the column above.
            Dictionary<string, string> upper = ColumnSizing.UpperMap(lower);

            int changed = 0;
            Func<string, SizingSection, bool> capOk = (f, s) => UpgradeCaps.WithinColumnCap(state, f, s.B, s.H);
            bool onlyX = problemDirs != null && problemDirs.Contains("X") && !problemDirs.Contains("Y");
            bool onlyY = problemDirs != null && problemDirs.Contains("Y") && !problemDirs.Contains("X");

            foreach (string col in sections.Keys
                .Where(f => string.Equals(stories[f], story, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                SizingSection cur = catalog[sections[col]];
                SizingSection above = ColumnSizing.Facing(
                    upper.TryGetValue(col, out string up) ? catalog[sections[up]] : null, col);
                // A per-column entry in ColumnDimCapsMm lifts the fixed 750/900 mm limit, though
                // WithinColumnCap still applies.
                bool hasExplicitCap = state.ColumnDimCapsMm != null && state.ColumnDimCapsMm.ContainsKey(col);

                // Example: from 600x600, a 650x800 candidate passes the fixed limit but 800x800
                // fails, its smaller side exceeding 750.5; non-designed sections also may not lose
                // bar count or diameter.
                IEnumerable<SizingSection> candidates = catalog.Values.Where(s =>
                    s.Designed == cur.Designed && s.Ag > cur.Ag + 1 && ColumnSizing.NoShrink(s, cur)
                    && (cur.Designed || (s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01))
                    && ColumnSizing.Supports(s, above)
                    && (hasExplicitCap || (Math.Min(s.B, s.H) <= 750.5 && Math.Max(s.B, s.H) <= 900.5))
                    && UpgradeCaps.WithinColumnCap(state, col, s.B, s.H));

                Comparer<SizingSection> bySize = Comparer<SizingSection>.Create(ColumnSizing.Smaller);
                List<SizingSection> ladder;
                if (onlyX | onlyY)
                {
                    bool turned = ColumnSizing.Turned.Contains(col);
                    // Turned columns swap which local side faces each axis. With onlyX on an
                    // unturned column, sections gaining more than 1 mm in H sort first, then those
                    // keeping B within 1 mm, then by size.
                    bool growH = (onlyX && !turned) || (onlyY && turned);
                    ladder = candidates
                        .OrderBy(s => (growH ? s.H > cur.H + 1 : s.B > cur.B + 1) ? 0 : 1)
                        .ThenBy(s => (growH ? s.B <= cur.B + 1 : s.H <= cur.H + 1) ? 0 : 1)
                        .ThenBy(s => s, bySize)
                        .ToList();
                }
                else
                {
                    ladder = candidates.OrderBy(s => s, bySize).ToList();
                }
                if (ladder.Count == 0) continue;

                // ChainBlocker returns null when every column below can follow this section.
                SizingSection pick = ladder.FirstOrDefault(s =>
                    ColumnSizing.ChainBlocker(col, s, sections, lower, catalog, capOk) == null);
                if (pick == null)
                {
                    // Only ladder[0]'s blocker is reported, and the column keeps its section.
                    Fail(ctx, failed, "ستون " + ColumnSizing.FrameTag(sap, col) + ": "
                        + ColumnSizing.ChainFailure(sap,
                            ColumnSizing.ChainBlocker(col, ladder[0], sections, lower, catalog, capOk), sections)
                        + " — ستون دست نخورد");
                }
                else if (Set(ctx, sap, col, cur, pick, "دریفت"))
                {
                    // Updated before the cascade so CascadeDown sizes the lower columns against
                    // the new section.
                    sections[col] = pick.Name;
                    changed++;
                    changed += ColumnSizing.CascadeDown(sap, col, sections, lower, catalog, capOk,
                        (f, a, b) => ctx.Log("   ✅ ستون " + f + ": " + a + " → " + b + " (سلسله\u200Cمراتب)"),
                        (f, why) => Fail(ctx, failed, why));
                }
            }

            ctx.Log("🔧 ستون\u200Cهای طبقهٔ " + story + ": " + changed + " تغییر (با ستون\u200Cهای زیرین تا پایه)");
            return changed;
        }
        catch (Exception ex)
        {
            ctx.Log($"❌ خطا در ارتقای ستون\u200Cها: {ex.Message}");
            return 0;
        }
        finally
        {
            // Runs after the catch as well, so units come back even when 0 is returned.
            sap.SetPresentUnits(previousUnits);
        }
    }

    static void Fail(ControlContext ctx, List<string> failed, string why)
    {
        ctx.Log($"   ✖ {why}");
        // The stored text carries the prefix, so a repeated reason is logged again but listed
        // once.
        if (failed != null && !failed.Contains("✖ " + why)) failed.Add("✖ " + why);
    }

    static bool Set(ControlContext ctx, cSapModel sap, string frame, SizingSection from, SizingSection to, string why)
    {
        int code = ColumnSizing.Assign(sap, frame, to);
        if (code == 0)
            ctx.Log("   ✅ ستون " + frame + ": " + from.Name + " → " + to.Name + " (" + why + ")");
        else
            ctx.Log("   ✖ ستون " + frame + ": SetSection کد " + code);
        // Only code 0 counts as success, so the caller leaves sections and the count untouched
        // otherwise.
        return code == 0;
    }
}
