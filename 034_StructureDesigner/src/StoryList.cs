/*
 * Keeps a static cache of story elevations and the base level, filled by Load. It answers story
 * questions from that cache: whether a story is below the base, which story lies directly above or
 * below, and its elevation. The sorting helpers order names by cached elevation and fall back to a
 * number taken from the name for stories not in the cache, so Load must run first for elevation
 * ordering. All, AllSorted and NameFromElevation query the model directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using System.Text.RegularExpressions;
using Etabs.Sdk;

public static class StoryList
{
    // ترازِ هر طبقه و ترازِ پایه، یک بار از مدل خوانده می‌شود.
    static Dictionary<string, double> _elev = new Dictionary<string, double>(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Negative infinity means no base level is known, so no story counts as below base.
    /// </summary>
    static double _baseElev = double.NegativeInfinity;

    // ترازها خوانده می‌شوند و طبقه‌های زیرِ ترازِ پایه کنار می‌روند.
    public static void Load(ControlContext ctx, cSapModel sap, string baseStoryName)
    {
        // Both values are reset before reading, so a failed read leaves no elevations rather than
        // stale ones, and ordering then falls back to names.
        _elev = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        _baseElev = double.NegativeInfinity;

        try
        {
            int    n  = 0;
            string[] names = null;
            double[] elevations = null, heights = null, spliceHeights = null;
            bool[] isMaster = null, spliceAbove = null;
            string[] similarTo = null;
            sap.Story.GetStories(ref n, ref names, ref elevations, ref heights, ref isMaster, ref similarTo, ref spliceAbove, ref spliceHeights);

            // Uses the shorter of the two arrays so neither is indexed past its end; a duplicate
            // name keeps the last elevation.
            int m = Math.Min(names == null ? 0 : names.Length, elevations == null ? 0 : elevations.Length);
            double z;
            for (int i = 0; i < m; i++) _elev[names[i]] = elevations[i];

            // An empty or unknown base story leaves the base at negative infinity.
            if (!string.IsNullOrEmpty(baseStoryName) && _elev.TryGetValue(baseStoryName, out z))
                _baseElev = z;

            // The 1e-6 tolerance keeps the base story itself, and any story at the same level, out
            // of the below list.
            var below = _elev.Where(kv => kv.Value < _baseElev - 1e-6)
                             .Select(kv => kv.Key).ToList();
            if (below.Count > 0)
                ctx.Log("طبقه‌های زیرِ ترازِ پایه از دریفت و طبقهٔ نرم کنار رفتند: "
                    + string.Join("، ", below));
        }
        catch (Exception ex)
        {
            ctx.Log("ترازِ طبقه‌ها خوانده نشد، ترتیب از نامِ طبقه: " + ex.Message);
        }
    }

    public static bool BelowBase(string storyName)
    {
        double z;
        // False for a null name or a story missing from the cache.
        return storyName != null
            && _elev.TryGetValue(storyName, out z)
            && z < _baseElev - 1e-6;
    }

    // نزدیک‌ترین طبقهٔ بالاتر از روی تراز.
    public static string Above(string storyName)
    {
        double z;
        if (storyName == null || !_elev.TryGetValue(storyName, out z))
            return null;
        // Example: with elevations 0, 3.2 and 6.4, Above of the 3.2 story gives the 6.4 story, and
        // Above of the top story gives null.
        return _elev.Where(kv => kv.Value > z + 1e-6)
                    .OrderBy(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
    }

    public static string Below(string storyName)
    {
        double z;
        if (storyName == null || !_elev.TryGetValue(storyName, out z))
            return null;
        // Mirror of Above: the highest story strictly lower, or null for the lowest.
        return _elev.Where(kv => kv.Value < z - 1e-6)
                    .OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
    }

    public static double Elevation(string storyName)
    {
        double z;
        // NaN rather than zero marks an unknown story, so it cannot be read as ground level.
        if (storyName == null || !_elev.TryGetValue(storyName, out z))
            return double.NaN;
        return z;
    }

    // کلیدِ ترتیب: تراز اگر هست، وگرنه از نامِ طبقه.
    static double OrderKey(string s, Func<string, int> byName)
    {
        double z;
        // Cached stories sort by elevation and the rest by a name-derived number, with both
        // compared on one numeric scale; a null name is looked up as empty.
        return _elev.TryGetValue(s ?? "", out z) ? z : byName(s);
    }

    public static List<string> All(ControlContext ctx, cSapModel sap)
    {
        var names = new List<string>();
        try
        {
            int n = 0;
            string[] storyNames = null;
            sap.Story.GetNameList(ref n, ref storyNames);

            if (storyNames != null)
                names.AddRange(storyNames);
            else
                ctx.Log("هیچ طبقه‌ای در مدل یافت نشد!");
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در دریافت لیست طبقات: " + ex.Message);
        }
        // Errors and an empty model are logged and give an empty list, never null.
        return names;
    }

    public static List<string> AllSorted(ControlContext ctx, cSapModel sap, string ignoreStory)
    {
        var all = All(ctx, sap);
        if (all == null || all.Count == 0)
        {
            ctx.Log("هیچ طبقه‌ای برای تحلیل وجود ندارد!");
            return new List<string>();
        }

        // Below-base stories are removed first. Name ranking applies only to stories without a
        // cached elevation: PEN gives 1000, ROOF gives 900, and otherwise the first digit run is
        // used, so "Story12" gives 12 and "Base" gives 0.
        return all
            .Where(s => !BelowBase(s))
            .OrderBy(s => OrderKey(s, x =>
            {
                if (x.ToUpper().Contains("PEN")) return 1000;

                if (x.ToUpper().Contains("ROOF")) return 900;

                var m = System.Text.RegularExpressions.Regex.Match(x, @"\d+");
                return m.Success ? int.Parse(m.Value) : 0;
            }))
            .ToList();
    }

    /// <summary>استخراج عدد از نام طبقه برای مرتب‌سازی</summary>
    /// <param name="storyName">نام طبقه</param>
    /// <returns>عدد طبقه، 99 برای Roof، 100 برای Pen و 0 اگر عددی در نام نباشد</returns>
    public static int Number(string storyName)
    {
        try
        {
            if (string.IsNullOrEmpty(storyName)) return 0;
            // ROOF is tested before PEN, so a name containing both gives 99; any exception, such
            // as a digit run too large for int, gives 0.
            if (storyName.ToUpper().Contains("ROOF")) return 99;

            if (storyName.ToUpper().Contains("PEN"))
                return 100;
            else
            {
                Match match = Regex.Match(storyName, @"\d+");
                return match.Success ? int.Parse(match.Value) : 0;
            }
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sorts story names by their elevation, or by the number in the name (bottom to top)
    /// </summary>
    /// <param name="storyNames">لیست نام طبقات</param>
    /// <returns>لیست مرتب شده</returns>
    public static List<string> BottomToTop(List<string> storyNames)
    {
        // Unlike AllSorted, names without a cached elevation rank only by their first digit run
        // with no ROOF or PEN case, and below-base stories are kept.
        return storyNames.OrderBy(s => OrderKey(s, x =>
        {
            Match match = Regex.Match(x, @"\d+");
            // طبقه بدون عدد در نام (B-Floor, Basement) در ابتداست
            return match.Success ? int.Parse(match.Value) : 0;
        })).ToList();
    }

    // نامِ طبقه‌ای که ترازش به ارتفاعِ داده‌شده نزدیک‌تر است.
    public static string NameFromElevation(cSapModel sap, double elevation)
    {
        try
        {
            int    n = 0;
            string[] names = null;
            double[] elevations = null, heights = null, spliceHeights = null;
            bool[] isMaster = null, spliceAbove = null;
            string[] similarTo = null;
            sap.Story.GetStories(ref n, ref names, ref elevations, ref heights, ref isMaster, ref similarTo, ref spliceAbove, ref spliceHeights);

            // Reads stories from the model, not the cache. The strict test keeps the first story
            // on equal distances, and "Story1" is returned when nothing is read or the call
            // throws.
            double best = double.MaxValue;
            string bestName = "Story1";
            int count = Math.Min(names == null ? 0 : names.Length, elevations == null ? 0 : elevations.Length);
            for (int i = 0; i < count; i++)
            {
                double d = Math.Abs(elevations[i] - elevation);
                if (d < best) { best = d; bestName = names[i]; }
            }
            return bestName;
        }
        catch { return "Story1"; }
    }
}
