/*
 * Applies uniform dead, live, partition and snow loads to near-horizontal area objects on chosen
 * ETABS stories. Run reads the inputs in kgf and metres and resolves the target story set from the
 * scope text. For every nonzero load, EnsurePattern makes sure a load pattern exists. Run then
 * walks every area object, filtering by story and flatness before assigning loads. A per-story
 * count collected during that walk feeds both the log line and the summary table. Any exception is
 * turned into a failed result rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class SteelStoryLoaderControl : Etabs.Sdk.IControl
{
    /// <summary>
    /// Returns Failed when the model has no stories, when no area qualifies, or on any exception;
    /// otherwise it returns Ok with one table row per story that received loads.
    /// </summary>
    public Etabs.Sdk.ControlResult Run(Etabs.Sdk.ControlContext ctx)
    {
        try
        {
            var sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            // The model is unlocked first so that load assignments are accepted.
            sap.SetModelIsLocked(false);
            // Units are fixed to kgf, m, °C so the kg/m² inputs pass straight to SetLoadUniform,
            // and the 0.5 tolerance below is in metres.
            sap.SetPresentUnits(ETABSv1.eUnits.kgf_m_C);

            string scope = ctx.GetText("TargetScope", "همهٔ طبقات (به\u200Cجز بام)") ?? "";
            string storyList = ctx.GetText("StoryList", "") ?? "";
            string mode = ctx.GetText("ApplyMode", "جایگزین کردن بار موجود (Replace)") ?? "";
            // Replace is the default: only mode text containing one of the two add keywords
            // switches to adding onto existing loads, and the same flag goes to every
            // SetLoadUniform call.
            bool replace = !mode.Contains("اضافه") && !mode.Contains("Add");

            // Negative inputs are clamped to zero; a zero value means that load is neither given a
            // pattern nor assigned.
            double dead = Math.Max(0d, ctx.GetNumber("DeadKgM2", 250D));
            double live = Math.Max(0d, ctx.GetNumber("LiveKgM2", 200D));
            double partition = Math.Max(0d, ctx.GetNumber("PartitionKgM2", 100D));
            double snow = Math.Max(0d, ctx.GetNumber("SnowKgM2", 0D));

            // Enumerate stories and determine the roof
            int n = 0;
            string[] names = null; double[] elev = null, height = null;
            bool[] isMaster = null; string[] similar = null; bool[] spliced = null; double[] splice = null;
            sap.Story.GetStories(ref n, ref names, ref elev, ref height, ref isMaster, ref similar, ref spliced, ref splice);
            if (names == null || names.Length == 0)
                return Etabs.Sdk.ControlResult.Failed("هیچ طبقه\u200Cای در مدل ETABS پیدا نشد.");
            // The last name returned by GetStories is taken as the roof.
            string roof = names[names.Length - 1];

            // Resolve target stories
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scope is matched by substring in a fixed order, so the roof-only and selected checks
            // are tried before the all-but-roof check; unrecognised text falls through to all
            // stories.
            if (scope.Contains("فقط بام")) targets.Add(roof);
            else if (scope.Contains("انتخابی"))
            {
                // Names may be separated by commas, Arabic commas, semicolons or spaces; they are
                // not checked against the model, so an unknown name simply matches no area.
                foreach (var p in storyList.Split(new[] { ',', '،', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    targets.Add(p.Trim());
            }
            else if (scope.Contains("به\u200Cجز بام"))
            {
                foreach (var s in names) if (!string.Equals(s, roof, StringComparison.OrdinalIgnoreCase)) targets.Add(s);
            }
            else // همهٔ طبقات
            {
                foreach (var s in names) targets.Add(s);
            }

            // Ensure load patterns
            string dn = dead > 0 ? EnsurePattern(sap, "DEAD", ETABSv1.eLoadPatternType.Dead, 1d) : null;
            string ln = live > 0 ? EnsurePattern(sap, "LIVE", ETABSv1.eLoadPatternType.Live, 0d) : null;
            string pn = partition > 0 ? EnsurePattern(sap, "PARTITION", ETABSv1.eLoadPatternType.SuperDead, 0d) : null;
            string sn = snow > 0 ? EnsurePattern(sap, "SNOW", ETABSv1.eLoadPatternType.Snow, 0d) : null;

            // Iterate all areas and apply to horizontal ones in target stories
            int an = 0; string[] aNames = null;
            sap.AreaObj.GetNameList(ref an, ref aNames);
            int applied = 0;
            var perStory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            if (aNames != null)
            {
                foreach (var aName in aNames)
                {
                    string labelOut = "", storyOut = "";
                    sap.AreaObj.GetLabelFromName(aName, ref labelOut, ref storyOut);
                    // Areas with no story, or a story outside the target set, are skipped.
                    if (string.IsNullOrEmpty(storyOut) || !targets.Contains(storyOut)) continue;

                    int np = 0; string[] pointNames = null;
                    sap.AreaObj.GetPoints(aName, ref np, ref pointNames);
                    // Fewer than three points cannot form a surface.
                    if (np < 3 || pointNames == null) continue;

                    // Tracks the vertical spread of the corner points; corners at z 3.0, 3.0, 3.2,
                    // 3.2 give 0.2 m and are loaded, while a ramp from 3.0 to 4.0 gives 1.0 m and
                    // is skipped.
                    double zMin = double.MaxValue, zMax = double.MinValue;
                    for (int i = 0; i < np; i++)
                    {
                        double x = 0, y = 0, z = 0;
                        sap.PointObj.GetCoordCartesian(pointNames[i], ref x, ref y, ref z, "Global");
                        if (z < zMin) zMin = z;
                        if (z > zMax) zMax = z;
                    }
                    // Horizontal floor/deck surface only
                    if (zMax - zMin > 0.5) continue;

                    // Direction 10 is the gravity direction in the ETABS API.
                    if (dead > 0) sap.AreaObj.SetLoadUniform(aName, dn, dead, 10, replace, "Global", ETABSv1.eItemType.Objects);
                    if (live > 0) sap.AreaObj.SetLoadUniform(aName, ln, live, 10, replace, "Global", ETABSv1.eItemType.Objects);
                    if (partition > 0) sap.AreaObj.SetLoadUniform(aName, pn, partition, 10, replace, "Global", ETABSv1.eItemType.Objects);
                    if (snow > 0) sap.AreaObj.SetLoadUniform(aName, sn, snow, 10, replace, "Global", ETABSv1.eItemType.Objects);

                    // An area is counted once however many patterns it received.
                    applied++;
                    int c;
                    // TryGetValue leaves c at 0 for a new story, so the first area sets its count
                    // to 1.
                    perStory.TryGetValue(storyOut, out c);
                    perStory[storyOut] = c + 1;
                }
            }

            if (applied == 0)
                return Etabs.Sdk.ControlResult.Failed("هیچ دال/سقف افقی در طبقات انتخاب\u200Cشده پیدا نشد.");

            string modeStr = replace ? "جایگزینی (Replace)" : "افزودن به بار موجود (Add)";
            ctx.Log("✅ بارگذاری سریع روی " + applied + " چشمه سقف در " + perStory.Count + " طبقه با حالت " + modeStr + " انجام شد.");

            var result = Etabs.Sdk.ControlResult.Ok("بارگذاری سریع روی " + applied + " چشمه سقف در " + perStory.Count + " طبقه انجام شد (" + modeStr + ").");
            // Every row repeats the same load values because each story receives identical loads.
            var table = new Etabs.Sdk.ResultTable("خلاصه بارگذاری طبقات", new[] { "طبقه", "تعداد چشمه\u200Cهای بارگذاری\u200Cشده", "DEAD (kg/m²)", "LIVE (kg/m²)", "PARTITION (kg/m²)", "SNOW (kg/m²)" });
            foreach (var kv in perStory)
                table.AddRow(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture), dead.ToString("0", CultureInfo.InvariantCulture),
                    live.ToString("0", CultureInfo.InvariantCulture), partition.ToString("0", CultureInfo.InvariantCulture), snow.ToString("0", CultureInfo.InvariantCulture));
            result.AddTable(table);
            return result;
        }
        catch (Exception ex)
        {
            return Etabs.Sdk.ControlResult.Failed("خطا در بارگذاری سریع طبقات: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns an existing pattern's name with its stored casing when it matches
    /// case-insensitively, so a model's "Dead" is reused instead of a second "DEAD" being added; an
    /// existing pattern is reused even if its type differs. Otherwise the pattern is added with the
    /// given type and self-weight multiplier.
    /// </summary>
    private static string EnsurePattern(ETABSv1.cSapModel sap, string preferred, ETABSv1.eLoadPatternType kind, double selfWt)
    {
        int n = 0; string[] names = null;
        sap.LoadPatterns.GetNameList(ref n, ref names);
        if (names != null)
            foreach (var nm in names)
                if (string.Equals(nm, preferred, StringComparison.OrdinalIgnoreCase)) return nm;
        sap.LoadPatterns.Add(preferred, kind, selfWt, true);
        return preferred;
    }
}
