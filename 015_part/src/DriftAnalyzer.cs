/*
 * Reads story, load-case and result-table data from an ETABS model and turns it into drift,
 * torsion and soft-story checks. GetStories gives the stories sorted bottom to top in millimetres,
 * and DetectSeismicCases sorts load-case names into static and response-spectrum lists per
 * direction. EvaluateDrifts, ReadMaxTir and EvaluateSoftStory read ETABS tables and filter them by
 * that story list and those case lists. EvaluateSoftStory also takes the drift rows from
 * EvaluateDrifts, so drifts must be evaluated first. SelectAllCasesForOutput marks every case and
 * combination for output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// کشف و محاسبهٔ نیازهای طراحی به دسترس ETABS: حلقهٔ طبقات، بازهٔ زلزله،
/// عملکرد تغییر مکان و بررسی پیچش.
/// </summary>
public static class DriftAnalyzer
{
    /// <summary>
    /// Clears the output selection, then selects every load case and every combination. Any
    /// exception is swallowed, so a failure partway leaves only the cases reached so far selected.
    /// </summary>
    public static void SelectAllCasesForOutput(cSapModel sap)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int nc = 0; string[] cases = null;
            if (sap.LoadCases.GetNameList(ref nc, ref cases) == 0 && cases != null)
                foreach (string c in cases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);

            int nco = 0; string[] combos = null;
            if (sap.RespCombo.GetNameList(ref nco, ref combos) == 0 && combos != null)
                foreach (string c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
        }
        catch { }
    }

    public static List<StoryInfo> GetStories(cSapModel sap, string baseStory, string ignoreStory)
    {
        // Sets the model's present units to N-mm, so the elevations and heights read below are
        // millimetres. The change stays in effect for later calls on the same model.
        sap.SetPresentUnits(eUnits.N_mm_C);
        int n = 0;
        string[] names = null;
        double[] elev = null;
        double[] heights = null;
        double[] masses = null;
        bool[] sim = null, master = null;
        string[] similar = null;
        int[] splice = null;
        double bottom = 0;
        int ret = sap.Story.GetStories_2(ref bottom, ref n, ref names, ref elev, ref heights, ref sim, ref similar, ref master, ref masses, ref splice);
        var stories = new List<StoryInfo>();
        // If GetStories_2 fails or returns nothing, the older GetStories call is tried. If that
        // also fails, an empty list is returned.
        if (ret != 0 || names == null || n == 0)
        {
            if (sap.Story.GetStories(ref n, ref names, ref elev, ref heights, ref sim, ref similar, ref master, ref masses) != 0 || names == null)
                return stories;
        }

        // Stories more than 1 mm below the base story's elevation are dropped, so the base story
        // itself is kept. If no name matches, the cutoff stays at negative infinity and nothing is
        // dropped. If several names match, the last match sets the cutoff.
        double cutoffElev = double.NegativeInfinity;
        if (!string.IsNullOrWhiteSpace(baseStory))
        {
            for (int i = 0; i < n; i++)
            {
                if (string.Equals(names[i], baseStory.Trim(), StringComparison.OrdinalIgnoreCase))
                    cutoffElev = elev[i];
            }
        }

        for (int i = 0; i < n; i++)
        {
            string nm = names[i] ?? "";
            // The ignore text is matched as a case-insensitive substring, so "ROOF" also drops
            // "ROOF2".
            if (!string.IsNullOrWhiteSpace(ignoreStory) && nm.IndexOf(ignoreStory.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            if (elev[i] < cutoffElev - 1.0)
                continue;
            stories.Add(new StoryInfo { Name = nm, ElevationMm = elev[i], HeightMm = heights[i] });
        }

        // Ascending elevation is the order that EvaluateDrifts and EvaluateSoftStory rely on,
        // where index i+1 is the story above i.
        return stories.OrderBy(s => s.ElevationMm).ToList();
    }

    public static SeismicCaseSet DetectSeismicCases(cSapModel sap)
    {
        var res = new SeismicCaseSet();
        int nc = 0; string[] cases = null;
        if (sap.LoadCases.GetNameList(ref nc, ref cases) != 0 || cases == null) return res;

        foreach (string c in cases)
        {
            eLoadCaseType ct = eLoadCaseType.LinearStatic;
            int sub = 0, mod = 0; eLoadPatternType lpt = eLoadPatternType.Other;
            // If the type lookup throws, ct keeps its LinearStatic default, and only the
            // name-prefix tests decide the group.
            try { sap.LoadCases.GetTypeOAPI_1(c, ref ct, ref sub, ref lpt, ref mod, ref mod); } catch { }

            string u = c.Trim().ToUpperInvariant();
            // The dynamic test comes first, so a case that passes it never reaches the static
            // lists. A name beginning with "SP" is treated as dynamic whatever its type.
            bool isDynamic = ct == eLoadCaseType.ResponseSpectrum ||
                             u.StartsWith("SP") || u.StartsWith("SPEC") || u.Contains("RSX") || u.Contains("RSY");
            bool isStatic = ct == eLoadCaseType.LinearStatic &&
                            (u.StartsWith("EX") || u.StartsWith("EY") ||
                             u.StartsWith("EQX") || u.StartsWith("EQY") ||
                             u.StartsWith("QX") || u.StartsWith("QY") ||
                             u.Contains("DRIFT"));

            if (isDynamic)
            {
                // Direction comes from the upper-cased name alone: X without Y, or Y without X. A
                // name with both letters, such as "EXY", or with neither is left out of every
                // list.
                if (u.Contains("X") && !u.Contains("Y")) res.DynamicX.Add(c);
                else if (u.Contains("Y") && !u.Contains("X")) res.DynamicY.Add(c);
            }
            else if (isStatic)
            {
                if (u.Contains("X") && !u.Contains("Y")) res.StaticX.Add(c);
                else if (u.Contains("Y") && !u.Contains("X")) res.StaticY.Add(c);
            }
        }
        return res;
    }

    /// <summary>
    /// Returns, for each story and direction, the row with the largest inelastic drift over the
    /// accepted cases. maxRoofDispMm receives an estimated elastic roof displacement.
    /// </summary>
    public static List<StoryDriftRow> EvaluateDrifts(Etabs.Sdk.ControlContext ctx, List<StoryInfo> stories,
        SeismicCaseSet cases, bool useDynamic, double cdX, double cdY, double ie, int edition,
        double allowX, double allowY, out double maxRoofDispMm)
    {
        maxRoofDispMm = 0;
        var rows = new List<StoryDriftRow>();
        var tbl = ctx.Etabs.GetTable("Story Drifts");
        if (tbl == null || tbl.RowCount == 0) return rows;

        var storySet = new HashSet<string>(stories.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        // Dynamic cases are used only when requested and present in that direction; otherwise
        // static cases are used. The next two lines fall back to the union of both lists when the
        // chosen list is empty.
        var filterX = new HashSet<string>(useDynamic && cases.DynamicX.Count > 0 ? cases.DynamicX : cases.StaticX, StringComparer.OrdinalIgnoreCase);
        var filterY = new HashSet<string>(useDynamic && cases.DynamicY.Count > 0 ? cases.DynamicY : cases.StaticY, StringComparer.OrdinalIgnoreCase);
        if (filterX.Count == 0) foreach (var c in cases.StaticX.Concat(cases.DynamicX)) filterX.Add(c);
        if (filterY.Count == 0) foreach (var c in cases.StaticY.Concat(cases.DynamicY)) filterY.Add(c);

        var bestByDir = new Dictionary<string, StoryDriftRow>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tbl.RowCount; i++)
        {
            string story = tbl.Get(i, "Story").Trim();
            // An empty story set means no story filtering at all.
            if (storySet.Count > 0 && !storySet.Contains(story)) continue;
            string lc = tbl.Get(i, "OutputCase");
            // Older table layouts name the case column differently, so the second column name is
            // tried.
            if (string.IsNullOrEmpty(lc)) lc = tbl.Get(i, "Load Case/Combo");
            lc = lc.Trim();

            string dir = tbl.Get(i, "Direction").Trim().ToUpperInvariant();
            double elastic = Math.Abs(tbl.GetNumber(i, "Drift", 0));
            // Zero drifts are skipped, so a story with only zero results gets no row.
            if (elastic <= 0) continue;

            // If the case filter is still empty, every case is accepted for that direction. X is
            // tested first, so isX decides dn.
            bool isX = dir.StartsWith("X") && (filterX.Count == 0 || filterX.Contains(lc));
            bool isY = dir.StartsWith("Y") && (filterY.Count == 0 || filterY.Contains(lc));
            if (!isX && !isY) continue;
            string dn = isX ? "X" : "Y";
            string key = story + "|" + dn;
            double cd = isX ? cdX : cdY;
            double allow = isX ? allowX : allowY;
            double inelastic = Standard2800Steel.InelasticDrift(elastic, cd, ie, edition);

            StoryDriftRow prev;
            // Only the largest inelastic drift per "story|direction" key is kept, together with
            // the case that produced it.
            if (!bestByDir.TryGetValue(key, out prev) || inelastic > prev.InelasticDrift)
            {
                bestByDir[key] = new StoryDriftRow
                {
                    Story = story, Direction = dn, LoadCase = lc,
                    ElasticDrift = elastic, InelasticDrift = inelastic, AllowableDrift = allow
                };
            }
        }

        // Rows are emitted in story order with X before Y. The roof estimate sums elastic drift
        // ratio times story height per direction. For example, 0.002·3000 + 0.003·3200 = 15.6 mm,
        // and the larger direction is returned.
        double roofX = 0, roofY = 0;
        foreach (var st in stories)
        {
            StoryDriftRow rx, ry;
            if (bestByDir.TryGetValue(st.Name + "|X", out rx)) { rows.Add(rx); roofX += rx.ElasticDrift * st.HeightMm; }
            if (bestByDir.TryGetValue(st.Name + "|Y", out ry)) { rows.Add(ry); roofY += ry.ElasticDrift * st.HeightMm; }
        }
        maxRoofDispMm = Math.Max(roofX, roofY);
        return rows;
    }

    public static double ReadMaxTir(Etabs.Sdk.ControlContext ctx, SeismicCaseSet cases)
    {
        // Starts at 1.0, so the result is never below 1.0, and 1.0 is returned when the table is
        // missing, empty or throws.
        double tir = 1.0;
        try
        {
            var tbl = ctx.Etabs.GetTable("Diaphragm Max Over Avg Drifts");
            if (tbl == null || tbl.RowCount == 0) return tir;
            var filter = new HashSet<string>(
                cases.StaticX.Concat(cases.StaticY).Concat(cases.DynamicX).Concat(cases.DynamicY),
                StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tbl.RowCount; i++)
            {
                string lc = tbl.Get(i, "OutputCase");
                if (string.IsNullOrEmpty(lc)) lc = tbl.Get(i, "Load Case/Combo");
                // Every detected seismic case, static or dynamic, in either direction is accepted.
                // An empty filter accepts all rows.
                if (filter.Count > 0 && !filter.Contains(lc.Trim())) continue;
                double r = tbl.GetNumber(i, "Ratio", 0);
                if (r > tir) tir = r;
            }
        }
        catch { }
        return tir;
    }

    /// <summary>
    /// نسبت سختی طبقه (Vx/δx یا Vy/δy) و کنترل نرمی نسبی.
    /// </summary>
    public static List<SoftStoryRow> EvaluateSoftStory(
        Etabs.Sdk.ControlContext ctx,
        List<StoryInfo> stories,
        List<StoryDriftRow> drifts,
        SeismicCaseSet cases)
    {
        var rows = new List<SoftStoryRow>();
        var tblF = ctx.Etabs.GetTable("Story Forces");
        // At least two stories are needed, because each row compares a story with the ones above
        // it.
        if (tblF == null || tblF.RowCount == 0 || stories.Count < 2) return rows;

        var filterX = new HashSet<string>(cases.StaticX.Concat(cases.DynamicX), StringComparer.OrdinalIgnoreCase);
        var filterY = new HashSet<string>(cases.StaticY.Concat(cases.DynamicY), StringComparer.OrdinalIgnoreCase);

        var shearX = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var shearY = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tblF.RowCount; i++)
        {
            string story = tblF.Get(i, "Story").Trim();
            string lc = tblF.Get(i, "OutputCase");
            if (string.IsNullOrEmpty(lc)) lc = tblF.Get(i, "Load Case/Combo");
            lc = lc.Trim();
            double vx = Math.Abs(tblF.GetNumber(i, "VX", 0));
            double vy = Math.Abs(tblF.GetNumber(i, "VY", 0));
            // Keeps the largest absolute shear per story over the direction's cases.
            if (filterX.Contains(lc) && (!shearX.ContainsKey(story) || vx > shearX[story]))
                shearX[story] = vx;
            if (filterY.Contains(lc) && (!shearY.ContainsKey(story) || vy > shearY[story]))
                shearY[story] = vy;
        }

        // One unit for the whole table: if any story shear is above 100000, all are taken as newtons
        // and divided by 1000; otherwise all are used as kN. For example, 250000 becomes 250.
        double shDiv = shearX.Values.Concat(shearY.Values).Any(v => v > 100000) ? 1000.0 : 1.0;

        foreach (var dir in new[] { "X", "Y" })
        {
            var kArr = new List<double>();
            var shArr = new List<double>();
            var deltaArr = new List<double>();
            foreach (var st in stories)
            {
                double sh = 0;
                if (dir == "X") shearX.TryGetValue(st.Name, out sh);
                else shearY.TryGetValue(st.Name, out sh);
                double shKn = sh / shDiv;

                var drift = drifts.FirstOrDefault(d => string.Equals(d.Story, st.Name, StringComparison.OrdinalIgnoreCase) && d.Direction == dir);
                // Story displacement is the elastic drift ratio times the story height, floored at
                // 1e-6 mm. A story with no drift row gets 0, which makes k = 0 and skips that
                // story below.
                double deltaMm = drift != null ? Math.Max(drift.ElasticDrift * st.HeightMm, 1e-6) : 0;
                double k = deltaMm > 0 ? shKn / deltaMm : 0;
                kArr.Add(k);
                shArr.Add(shKn);
                deltaArr.Add(deltaMm);
            }

            // The top story gets no row because it has no story above it.
            for (int i = 0; i < stories.Count - 1; i++)
            {
                double kA = kArr[i];
                double kAbove = kArr[i + 1];
                if (kA <= 0 || kAbove <= 0) continue;
                double ratioAbove = kA / kAbove;
                double avg3 = 0;
                int n3 = 0;
                // Averages the positive stiffnesses of up to three stories above. If none are
                // positive, ratioAvg3 defaults to 1.0.
                for (int j = i + 1; j <= Math.Min(stories.Count - 1, i + 3); j++)
                {
                    if (kArr[j] > 0) { avg3 += kArr[j]; n3++; }
                }
                double ratioAvg3 = n3 > 0 ? kA / (avg3 / n3) : 1.0;

                string status = "عادی";
                // For example, kA = 50 with kAbove = 80 gives 0.625, which is "soft". If the
                // stories above are 80, 90 and 100, the average is 90 and the ratio is 0.556 <
                // 0.7, which is "very soft". The average test applies only when at least two
                // stories were averaged.
                if (ratioAbove < 0.6 || (n3 >= 2 && ratioAvg3 < 0.7)) status = "خیلی نرم";
                else if (ratioAbove < 0.7 || (n3 >= 2 && ratioAvg3 < 0.8)) status = "نرم";

                rows.Add(new SoftStoryRow
                {
                    Story = stories[i].Name,
                    Direction = dir,
                    ShearKN = shArr[i],
                    DeltaMm = deltaArr[i],
                    StiffnessKNPerMm = kA,
                    RatioToAbove = ratioAbove,
                    RatioToAvg3 = ratioAvg3,
                    Status = status
                });
            }
        }
        return rows;
    }
}
