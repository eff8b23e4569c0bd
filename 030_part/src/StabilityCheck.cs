/*
 * Computes a per-story P-Δ stability coefficient θ in X and Y from an analysed ETABS model, then
 * classifies each story and the whole structure. Run switches the model to kN-m units, reads story
 * heights, and finds dead, live and seismic load cases through DetectCases and PickPreferred. It
 * selects those cases for output and pulls the "Story Forces" and "Story Drifts" tables through
 * GetTable, FindCol, Cell and Num. Forces give each story's gravity load and seismic shear, drifts
 * give its drift ratios, and the merged rows become θ values, statuses and lists of affected
 * stories. The previous units are put back in a finally block however Run exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// One story's inputs and results; Px, Vx, Vy and the drift ratios are filled while scanning the
/// tables, and the other fields in the final pass of Run.
/// </summary>
public class StoryStabilityRow
{
    public string Story { get; set; }
    public double HeightM { get; set; }
    /// <summary>
    /// Sum of absolute axial forces at the story bottom, with dead cases at factor 1.0 plus live
    /// cases at factor 0.5, in kN.
    /// </summary>
    public double Px { get; set; }
    /// <summary>
    /// Largest absolute VX seen for the X seismic case only; it stays 0 when no such row exists,
    /// which makes ThetaX 0.
    /// </summary>
    public double Vx { get; set; }
    public double Vy { get; set; }
    /// <summary>
    /// Largest absolute drift in direction X under the X seismic case, as read from the Story
    /// Drifts table.
    /// </summary>
    public double DriftRatioX { get; set; }
    public double DriftRatioY { get; set; }
    /// <summary>
    /// Cd times drift ratio times height, divided by the importance factor.
    /// </summary>
    public double DeltaDesignX { get; set; }
    public double DeltaDesignY { get; set; }
    public double ThetaX { get; set; }
    public double ThetaY { get; set; }
    public string StatusX { get; set; }
    public string StatusY { get; set; }
    public string OverallStatus { get; set; }
}

/// <summary>
/// Overall result of Run; Checked is true only when at least one story reached the final pass, and
/// Problem carries the reason otherwise.
/// </summary>
public class StabilityCheckOutcome
{
    public bool Checked { get; set; }
    public string Problem { get; set; }
    public string CaseX { get; set; }
    public string CaseY { get; set; }
    public double MaxThetaX { get; set; }
    public double MaxThetaY { get; set; }
    /// <summary>
    /// Limits copied from the parameters at the start of Run; MaxThetaX/Y hold the largest computed
    /// values for comparison with them.
    /// </summary>
    public double ThetaMaxX { get; set; }
    public double ThetaMaxY { get; set; }
    public string StabilityStatus { get; set; }
    public List<StoryStabilityRow> Stories { get; set; }
    /// <summary>
    /// Entries are a story name plus a direction suffix, e.g. "Story3 (X)", so one story may appear
    /// twice.
    /// </summary>
    public List<string> UnstableStories { get; set; }
    public List<string> PDeltaRequiredStories { get; set; }

    public StabilityCheckOutcome()
    {
        Stories = new List<StoryStabilityRow>();
        UnstableStories = new List<string>();
        PDeltaRequiredStories = new List<string>();
        // Lists start empty so callers can read them even after an early return or an exception.
        StabilityStatus = "not_checked";
    }
}

public static class StabilityCheck
{
    /// <summary>
    /// θ at or below this value counts as negligible; above it, and up to the direction's limit,
    /// P-Δ must be considered.
    /// </summary>
    public const double ThetaNegligible = 0.10;

    /// <summary>
    /// Failures end in a returned outcome rather than a thrown exception: missing cases or tables
    /// set Problem and return early, and any exception's message is stored in Problem, leaving
    /// Checked false.
    /// </summary>
    public static StabilityCheckOutcome Run(ControlContext ctx, cSapModel sap, StabilityParameters p)
    {
        var result = new StabilityCheckOutcome { ThetaMaxX = p.ThetaMaxX, ThetaMaxY = p.ThetaMaxY };

        var oldUnits = sap.GetPresentUnits();
        try
        {
            // Table values are parsed as kN and m from here on; the previous units are saved above
            // and restored in the finally block.
            sap.SetPresentUnits(eUnits.kN_m_C);

            var storyHeights = ReadStoryHeights(sap);
            var gravity = DirectAnalysisHelper.GetGravityPatterns(sap);

            var deadCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var liveCases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string exCase, eyCase;
            DetectCases(sap, gravity, deadCases, liveCases, out exCase, out eyCase);
            result.CaseX = exCase;
            result.CaseY = eyCase;

            // Without a dead case Px would be zero for every story, so the check stops here.
            if (deadCases.Count == 0)
            {
                result.Problem = "هیچ حالت بار مرده (Dead) در مدل شناسایی نشد.";
                return result;
            }
            // One seismic direction is enough; the missing direction leaves its shear and drift at
            // zero and its θ at 0.
            if (string.IsNullOrEmpty(exCase) && string.IsNullOrEmpty(eyCase))
            {
                result.Problem = "هیچ حالت بار زلزله در جهت X یا Y شناسایی نشد.";
                return result;
            }

            ctx.Log("   - حالت‌های مرده: " + string.Join("، ", deadCases));
            if (liveCases.Count > 0) ctx.Log("   - حالت‌های زنده: " + string.Join("، ", liveCases));
            ctx.Log("   - حالت زلزله X: " + (string.IsNullOrEmpty(exCase) ? "—" : exCase) + " | جهت Y: " + (string.IsNullOrEmpty(eyCase) ? "—" : eyCase));

            // Nulls for a missing seismic direction are dropped, and duplicates are removed
            // case-insensitively before the cases are selected for output.
            var selectCases = (deadCases.Concat(liveCases).Concat(new[] { exCase, eyCase })).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (var c in selectCases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
            // Limiting the database tables to these cases is best effort; any failure is ignored
            // and the tables are read as they come.
            try
            {
                string[] empty = new string[0];
                sap.DatabaseTables.SetLoadCombinationsSelectedForDisplay(ref empty);
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref selectCases);
            }
            catch { }

            string[] fc, fd, dc, dd;
            int nfc, ndc;

            // A table that fails to load or has no records ends the check, since neither forces
            // nor drifts can be replaced.
            if (!GetTable(sap, "Story Forces", out fc, out nfc, out fd) || nfc == 0)
            {
                result.Problem = "جدول «Story Forces» از مدل خوانده نشد (مدل را تحلیل کنید).";
                return result;
            }
            if (!GetTable(sap, "Story Drifts", out dc, out ndc, out dd) || ndc == 0)
            {
                result.Problem = "جدول «Story Drifts» از مدل خوانده نشد (مدل را تحلیل کنید).";
                return result;
            }

            var map = new Dictionary<string, StoryStabilityRow>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            // Creates a story's row on first sight and records its position, so stories keep the
            // order in which the tables first list them; heights missing from the story
            // definitions or not positive fall back to 3.2.
            Func<string, StoryStabilityRow> rowOf = s =>
            {
                StoryStabilityRow r;
                if (!map.TryGetValue(s, out r))
                {
                    double h;
                    storyHeights.TryGetValue(s, out h);
                    r = new StoryStabilityRow { Story = s, HeightM = (h > 0 ? h : 3.2) };
                    map[s] = r;
                    order.Add(s);
                }
                return r;
            };

            // The data array is flat and row-major, so the column count is the stride used by
            // Cell.
            int nf = fc.Length;
            int iStory = FindCol(fc, "Story"), iCase = FindCol(fc, "OutputCase");
            // Both header spellings are tried; if neither exists, the case cell reads as empty and
            // no row matches any case.
            if (iCase < 0) iCase = FindCol(fc, "Output Case");
            int iLoc = FindCol(fc, "Location");
            int iP = FindCol(fc, "P"), iVX = FindCol(fc, "VX"), iVY = FindCol(fc, "VY");

            for (int i = 0; i < nfc; i++)
            {
                string loc = Cell(fd, i, nf, iLoc);
                // Only bottom-of-story rows are used; rows with no location value are kept too, so
                // a table lacking that column is read whole.
                if (!string.IsNullOrEmpty(loc) && !string.Equals(loc, "Bottom", StringComparison.OrdinalIgnoreCase)) continue;

                string story = Cell(fd, i, nf, iStory);
                string oc = Cell(fd, i, nf, iCase);
                // The base row is skipped, as are rows with no story name.
                if (string.IsNullOrEmpty(story) || string.Equals(story, "Base", StringComparison.OrdinalIgnoreCase)) continue;

                double Pv = Num(fd, i, nf, iP), VXv = Num(fd, i, nf, iVX), VYv = Num(fd, i, nf, iVY);
                // The story row is created even if all three values fail to parse, so it still
                // reaches the final pass with zero θ.
                var row = rowOf(story);

                if (!double.IsNaN(Pv))
                {
                    // Gravity load sums over every dead and live case: for example dead 8000 kN
                    // and live 2000 kN give Px = 8000 + 0.5·2000 = 9000 kN.
                    if (deadCases.Contains(oc)) row.Px += 1.0 * Math.Abs(Pv);
                    else if (liveCases.Contains(oc)) row.Px += 0.5 * Math.Abs(Pv);
                }
                // Shear keeps the largest absolute value among the X-case rows, which covers cases
                // that report more than one row per story.
                if (!double.IsNaN(VXv) && !string.IsNullOrEmpty(exCase) && string.Equals(oc, exCase, StringComparison.OrdinalIgnoreCase))
                    row.Vx = Math.Max(row.Vx, Math.Abs(VXv));
                if (!double.IsNaN(VYv) && !string.IsNullOrEmpty(eyCase) && string.Equals(oc, eyCase, StringComparison.OrdinalIgnoreCase))
                    row.Vy = Math.Max(row.Vy, Math.Abs(VYv));
            }

            int nd = dc.Length;
            int dStory = FindCol(dc, "Story"), dCase = FindCol(dc, "OutputCase");
            if (dCase < 0) dCase = FindCol(dc, "Output Case");
            int dDir = FindCol(dc, "Direction"), dDrift = FindCol(dc, "Drift");

            for (int i = 0; i < ndc; i++)
            {
                string story = Cell(dd, i, nd, dStory);
                string oc = Cell(dd, i, nd, dCase);
                // Cell returns an empty string instead of null, so the upper-casing cannot fail on
                // a missing column; an empty direction matches neither X nor Y.
                string dir = Cell(dd, i, nd, dDir).ToUpperInvariant();
                if (string.IsNullOrEmpty(story) || string.Equals(story, "Base", StringComparison.OrdinalIgnoreCase)) continue;

                // Math.Abs keeps NaN from an unparseable cell, so the next line still catches it.
                double drift = Math.Abs(Num(dd, i, nd, dDrift));
                if (double.IsNaN(drift)) continue;

                // Stories that appear only in the drift table are added here with zero Px and
                // shear, which gives them θ = 0.
                var row = rowOf(story);
                if (!string.IsNullOrEmpty(exCase) && string.Equals(oc, exCase, StringComparison.OrdinalIgnoreCase) && dir == "X")
                {
                    row.DriftRatioX = Math.Max(row.DriftRatioX, drift);
                }
                if (!string.IsNullOrEmpty(eyCase) && string.Equals(oc, eyCase, StringComparison.OrdinalIgnoreCase) && dir == "Y")
                {
                    row.DriftRatioY = Math.Max(row.DriftRatioY, drift);
                }
            }

            foreach (var s in order)
            {
                var r = map[s];
                // Same 3.2 fallback as rowOf.
                double h = (r.HeightM > 0 ? r.HeightM : 3.2);

                // Design displacement is the amplified drift: Cd·(drift ratio)·h/Ie.
                r.DeltaDesignX = p.CdX * r.DriftRatioX * h / p.ImportanceFactor;
                r.DeltaDesignY = p.CdY * r.DriftRatioY * h / p.ImportanceFactor;

                // Substituting the line above, Cd, Ie and h cancel and θ equals Px·driftRatio/V;
                // e.g. Px = 9000 kN, drift 0.004 and Vx = 400 kN give θ = 36/400 = 0.09,
                // negligible. Shear at or below 1e-6 gives θ = 0 instead of a division by zero.
                r.ThetaX = (r.Vx > 1e-6) ? (r.Px * r.DeltaDesignX * p.ImportanceFactor) / (r.Vx * h * p.CdX) : 0.0;
                r.ThetaY = (r.Vy > 1e-6) ? (r.Px * r.DeltaDesignY * p.ImportanceFactor) / (r.Vy * h * p.CdY) : 0.0;

                r.StatusX = Classify(r.ThetaX, result.ThetaMaxX);
                r.StatusY = Classify(r.ThetaY, result.ThetaMaxY);

                // Exceeding the limit in either direction decides the overall status before the
                // 0.10 test, and each exceeding direction is listed separately.
                if (r.ThetaX > result.ThetaMaxX || r.ThetaY > result.ThetaMaxY)
                {
                    r.OverallStatus = "ناپایدار (مردود)";
                    if (r.ThetaX > result.ThetaMaxX) result.UnstableStories.Add(r.Story + " (X)");
                    if (r.ThetaY > result.ThetaMaxY) result.UnstableStories.Add(r.Story + " (Y)");
                }
                else if (r.ThetaX > ThetaNegligible || r.ThetaY > ThetaNegligible)
                {
                    r.OverallStatus = "نیازمند P-Δ";
                    if (r.ThetaX > ThetaNegligible) result.PDeltaRequiredStories.Add(r.Story + " (X)");
                    if (r.ThetaY > ThetaNegligible) result.PDeltaRequiredStories.Add(r.Story + " (Y)");
                }
                else
                {
                    r.OverallStatus = "ایمن";
                }

                // Maxima start at 0, so they stay 0 when every θ is 0.
                result.MaxThetaX = Math.Max(result.MaxThetaX, r.ThetaX);
                result.MaxThetaY = Math.Max(result.MaxThetaY, r.ThetaY);

                result.Stories.Add(r);
            }

            // Status ranks unstable above pdelta_required above stable; not_checked remains when
            // no story rows were built.
            result.Checked = result.Stories.Count > 0;
            if (!result.Checked)
            {
                result.Problem = "هیچ ردیف معتبری برای محاسبهٔ θ در طبقات پیدا نشد.";
                result.StabilityStatus = "not_checked";
            }
            else if (result.UnstableStories.Count > 0)
            {
                result.StabilityStatus = "unstable";
            }
            else if (result.PDeltaRequiredStories.Count > 0)
            {
                result.StabilityStatus = "pdelta_required";
            }
            else
            {
                result.StabilityStatus = "stable";
            }
        }
        catch (Exception ex)
        {
            result.Problem = ex.Message;
        }
        finally
        {
            // Restoring units runs on early returns and after exceptions; a failure here is
            // swallowed so it cannot replace the outcome.
            try { sap.SetPresentUnits(oldUnits); } catch { }
        }

        return result;
    }

    /// <summary>
    /// Per-direction label with the same thresholds as the overall status: with θmax 0.2, θ 0.15
    /// needs P-Δ and θ 0.25 is unstable; a θ exactly at a threshold takes the lower label.
    /// </summary>
    private static string Classify(double theta, double thetaMax)
    {
        if (theta > thetaMax) return "ناپایدار (\u03b8 > \u03b8max)";
        if (theta > ThetaNegligible) return "نیازمند P-Δ (0.10 < \u03b8 ≤ \u03b8max)";
        return "ایمن (\u03b8 ≤ 0.10)";
    }

    /// <summary>
    /// Maps story name to height from the model's story definitions; an API failure or exception
    /// yields an empty or partial map, and Run then uses the 3.2 fallback.
    /// </summary>
    private static Dictionary<string, double> ReadStoryHeights(cSapModel sap)
    {
        var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            double baseElevation = 0.0;
            int num = 0;
            string[] names = null, similarTo = null;
            double[] elevations = null, heights = null, splice = null;
            bool[] masterStory = null, spliceAbove = null;
            int[] color = null;
            // A return code of 0 means the call succeeded; names and heights are read in parallel
            // up to num.
            if (sap.Story.GetStories_2(ref baseElevation, ref num, ref names, ref elevations, ref heights, ref masterStory, ref similarTo, ref spliceAbove, ref splice, ref color) == 0 && names != null)
            {
                for (int i = 0; i < num; i++)
                {
                    if (string.IsNullOrEmpty(names[i])) continue;
                    if (heights != null && i < heights.Length) dict[names[i]] = heights[i];
                }
            }
        }
        catch { }
        return dict;
    }

    /// <summary>
    /// A case becomes dead or live only when every load in it is a gravity pattern of that single
    /// role, so a case mixing dead and live is neither. Other cases holding a Quake pattern, and
    /// cases whose loads cannot be read but whose name looks spectral, become X or Y candidates by
    /// name, and one of each is picked.
    /// </summary>
    private static void DetectCases(cSapModel sap, Dictionary<string, string> gravityPatterns, HashSet<string> deadCases, HashSet<string> liveCases, out string exCase, out string eyCase)
    {
        exCase = null;
        eyCase = null;

        int n = 0;
        string[] all = null;
        // If the case list cannot be read, all outputs stay empty or null, and Run then reports
        // that no dead case was found.
        if (sap.LoadCases.GetNameList(ref n, ref all, default(eLoadCaseType)) != 0 || all == null)
            return;

        var xCandidates = new List<string>();
        var yCandidates = new List<string>();

        foreach (var name in all)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            string up = name.Trim().ToUpperInvariant();

            int nl = 0;
            string[] lt = null, src = null;
            double[] sf = null;
            int ret = sap.LoadCases.StaticLinear.GetLoads(name, ref nl, ref lt, ref src, ref sf);
            if (ret == 0 && nl > 0)
            {
                bool allDead = true;
                bool allLive = true;
                bool hasQuake = false;
                for (int li = 0; li < nl; li++)
                {
                    string role;
                    // gravityPatterns maps pattern names to a role string; only Load entries found
                    // there count toward dead or live.
                    if (lt[li] == "Load" && gravityPatterns.TryGetValue(src[li], out role))
                    {
                        if (role != "Dead") allDead = false;
                        if (role != "Live") allLive = false;
                    }
                    else
                    {
                        allDead = false;
                        allLive = false;
                        eLoadPatternType lpt = eLoadPatternType.Dead;
                        // Non-gravity entries mark a case seismic only when they are load patterns
                        // of Quake type.
                        if (lt[li] == "Load" && sap.LoadPatterns.GetLoadType(src[li], ref lpt) == 0 && lpt == eLoadPatternType.Quake)
                            hasQuake = true;
                    }
                }
                if (allDead) deadCases.Add(name);
                else if (allLive) liveCases.Add(name);
                else if (hasQuake)
                {
                    if (LooksLikeX(up)) xCandidates.Add(name);
                    else if (LooksLikeY(up)) yCandidates.Add(name);
                }
            }
            else
            {
                // Cases without readable static linear loads, such as response spectrum cases, are
                // judged by name alone.
                if (up.Contains("SPEC") || up.StartsWith("SX") || up.StartsWith("SY") || up.StartsWith("RS"))
                {
                    if (LooksLikeX(up)) xCandidates.Add(name);
                    else if (LooksLikeY(up)) yCandidates.Add(name);
                }
            }
        }

        exCase = PickPreferred(xCandidates, new[] { "EXD", "EX", "EQX", "SX", "SPECX" });
        eyCase = PickPreferred(yCandidates, new[] { "EYD", "EY", "EQY", "SY", "SPECY" });
    }

    /// <summary>
    /// X is tested first, so a name matching both, such as EXY, counts as X; the EndsWith tests
    /// also catch names like RSX.
    /// </summary>
    private static bool LooksLikeX(string up) => up.Contains("EX") || up.Contains("EQX") || up.Contains("SPECX") || up.StartsWith("SX") || up.EndsWith("X");
    private static bool LooksLikeY(string up) => up.Contains("EY") || up.Contains("EQY") || up.Contains("SPECY") || up.StartsWith("SY") || up.EndsWith("Y");

    /// <summary>
    /// Returns the first priority name that equals a candidate after trimming, ignoring case, else
    /// the first candidate in load-case list order; e.g. candidates EX+ and EXD give EXD. Null when
    /// there are no candidates.
    /// </summary>
    private static string PickPreferred(List<string> candidates, string[] priorities)
    {
        if (candidates == null || candidates.Count == 0) return null;
        foreach (var pr in priorities)
        {
            var found = candidates.FirstOrDefault(c => string.Equals(c.Trim(), pr, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        return candidates[0];
    }

    /// <summary>
    /// Reads a whole database table with an empty group list and empty field key; true only when
    /// the call returns 0 and both header and data arrays came back, while exceptions give false.
    /// </summary>
    private static bool GetTable(cSapModel sap, string key, out string[] cols, out int nRec, out string[] data)
    {
        cols = null;
        data = null;
        nRec = 0;
        try
        {
            string[] groups = new string[0];
            int num = 0;
            return sap.DatabaseTables.GetTableForDisplayArray(key, ref groups, "", ref num, ref cols, ref nRec, ref data) == 0
                && cols != null && data != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Exact, case-insensitive header match; -1 when absent or when headers is null.
    /// </summary>
    private static int FindCol(string[] headers, string name)
    {
        if (headers == null) return -1;
        for (int i = 0; i < headers.Length; i++)
            if (string.Equals(headers[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Missing columns, out-of-range indexes and null cells all read as an empty string; e.g. with
    /// 10 columns, row 2 column 3 is index 23.
    /// </summary>
    private static string Cell(string[] data, int row, int nf, int col)
    {
        if (col < 0) return "";
        int idx = row * nf + col;
        if (idx < 0 || idx >= data.Length) return "";
        return (data[idx] ?? "").Trim();
    }

    /// <summary>
    /// Parses with the invariant culture so decimal points read the same under any system locale;
    /// empty or non-numeric cells give NaN.
    /// </summary>
    private static double Num(string[] data, int row, int nf, int col)
    {
        double v;
        string s = Cell(data, row, nf, col);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN;
    }
}
