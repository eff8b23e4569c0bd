/*
 * Builds the lists of candidate beam and column sections and finds a column's current section in
 * the ETABS model. Frame property names from the model become SectionInfo records, through the
 * state's section catalog when it has entries or by parsing naming patterns otherwise. If nothing
 * resolves, a built-in default name list is parsed instead. Beam lists end sorted by area, and
 * column lists by width, height, bar count and bar size, giving an order from small to large.
 * StoryLevels separately maps story names to integer levels, using story elevations first and name
 * rules as a fallback.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Holds a rectangular section's dimensions and bar layout as read from a section name or catalog,
/// in whatever units the name encodes.
/// </summary>
public class SectionInfo
{
    public string Name { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int RebarCount { get; set; }
    public int RebarSize { get; set; }
    
    public double Area => Width * Height;
    
    /// <summary>
    /// Equality and the hash use only Name, Width and Height. Two entries that differ only in bar
    /// count or size are therefore equal and collapse into one in a hash set or dictionary.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is SectionInfo other)
            return Name == other.Name && Width == other.Width && Height == other.Height;
        return false;
    }
    
    public override int GetHashCode()
    {
        return ((17 * 23 + (Name?.GetHashCode() ?? 0)) * 23 + Width.GetHashCode()) * 23 + Height.GetHashCode();
    }
    
    public override string ToString()
    {
        return $"{Name} ({Width}×{Height}) - {RebarCount}#{RebarSize}";
    }
    
    /// <summary>
    /// Returns true when this section is a step up from the current one. That means at least as
    /// large in both dimensions and larger in one, or the same size with more bars, or the same
    /// size and bar count with larger bars. Example: 40×40 beats 40×35, and 40×40 with 12 bars
    /// beats 40×40 with 8. However, 50×30 does not beat 40×40, because its height is smaller.
    /// </summary>
    public bool IsBetterThan(SectionInfo current)
    {
        if (Width >= current.Width && Height >= current.Height && 
            (Width > current.Width || Height > current.Height))
            return true;
        if (Width == current.Width && Height == current.Height && RebarCount > current.RebarCount)
            return true;
        if (Width == current.Width && Height == current.Height && RebarCount == current.RebarCount && RebarSize > current.RebarSize)
            return true;
        return false;
    }
}

public static class SectionNameParser
{
    /// <summary>
    /// Matches three name forms in order against the trimmed, upper-cased name, but keeps the
    /// original string as Name. Returns null when no form matches.
    /// </summary>
    public static SectionInfo ParseBeam(string sectionName)
    {
        if (string.IsNullOrEmpty(sectionName)) return null;
        
        var name = sectionName.ToUpper().Trim();
        var info = new SectionInfo { Name = sectionName };
        
        // Pattern 1: B30 format (square)
        var m = System.Text.RegularExpressions.Regex.Match(name, @"^B(?!\d{4}$)(\d+)$");
        // The negative lookahead keeps exactly four digits out of this square form. So B3050 falls
        // through to the combined form, while B30 and B100 are read as square sections.
        if (m.Success)
        {
            var size = double.Parse(m.Groups[1].Value);
            info.Width = size;
            info.Height = size;
            return info;
        }
        
        // Pattern 2: B3050 format (combined)
        m = System.Text.RegularExpressions.Regex.Match(name, @"^B(\d{2})(\d{2})$");
        if (m.Success)
        {
            // Example: B3050 gives Width 30 and Height 50.
            info.Width = double.Parse(m.Groups[1].Value);
            info.Height = double.Parse(m.Groups[2].Value);
            return info;
        }
        
        // Pattern 3: B30X50 format
        m = System.Text.RegularExpressions.Regex.Match(name, @"^B(\d+)[Xx](\d+)$");
        if (m.Success)
        {
            info.Width = double.Parse(m.Groups[1].Value);
            info.Height = double.Parse(m.Groups[2].Value);
            return info;
        }
        
        return null;
    }
    
    /// <summary>
    /// Matches four column name forms in order. The forms without bar data default to 8 bars of
    /// size 16. Returns null when no form matches.
    /// </summary>
    public static SectionInfo ParseColumn(string sectionName)
    {
        if (string.IsNullOrEmpty(sectionName)) return null;
        
        var name = sectionName.ToUpper().Trim();
        var info = new SectionInfo { Name = sectionName };
        
        // Pattern 1: 40401216 format (4040 = dimensions, 12 = rebars count, 16 = rebar size)
        var m = System.Text.RegularExpressions.Regex.Match(name, @"^(\d{2})(\d{2})(\d{2})(\d{2})$");
        // An eight-digit name splits into two-digit fields, so 40401216 is 40 by 40 with 12 bars
        // of size 16.
        if (m.Success)
        {
            info.Width = double.Parse(m.Groups[1].Value);
            info.Height = double.Parse(m.Groups[2].Value);
            info.RebarCount = int.Parse(m.Groups[3].Value);
            info.RebarSize = int.Parse(m.Groups[4].Value);
            return info;
        }
        
        // Pattern 2: C40 format (square)
        m = System.Text.RegularExpressions.Regex.Match(name, @"^C(\d+)$");
        if (m.Success)
        {
            var size = double.Parse(m.Groups[1].Value);
            info.Width = size;
            info.Height = size;
            info.RebarCount = 8;
            info.RebarSize = 16;
            return info;
        }
        
        // Pattern 3: C40X40-8#16 format
        m = System.Text.RegularExpressions.Regex.Match(name, @"^C(\d+)[Xx](\d+)-(\d+)#(\d+)$");
        if (m.Success)
        {
            // In both X forms the first number is stored as Height and the second as Width, the
            // reverse of the eight-digit form.
            info.Height = double.Parse(m.Groups[1].Value);
            info.Width = double.Parse(m.Groups[2].Value);
            info.RebarCount = int.Parse(m.Groups[3].Value);
            info.RebarSize = int.Parse(m.Groups[4].Value);
            return info;
        }
        
        // Pattern 4: C40X40 format (no rebar info)
        m = System.Text.RegularExpressions.Regex.Match(name, @"^C(\d+)[Xx](\d+)$");
        if (m.Success)
        {
            info.Height = double.Parse(m.Groups[1].Value);
            info.Width = double.Parse(m.Groups[2].Value);
            info.RebarCount = 8;
            info.RebarSize = 16;
            return info;
        }
        
        return null;
    }
    
    /// <summary>
    /// Appends parsed defaults to the caller's list without clearing it, and names that fail to
    /// parse are dropped.
    /// </summary>
    public static void LoadDefaultBeams(List<SectionInfo> availableBeamSections)
    {
        foreach (var name in DefaultBeamSections)
        {
            var section = ParseBeam(name);
            if (section != null) availableBeamSections.Add(section);
        }
    }
    
    public static void LoadDefaultColumns(List<SectionInfo> availableColumnSections)
    {
        foreach (var name in DefaultColumnSections)
        {
            var section = ParseColumn(name);
            if (section != null) availableColumnSections.Add(section);
        }
    }

    /// <summary>
    /// Every default column name matches the square or eight-digit column form, and every default
    /// beam name matches the square beam form, so each list yields one section per entry.
    /// </summary>
    public static readonly string[] DefaultColumnSections = {
        "C30", "C35", "C40", "C45", "C50", "C55", "C60", "C65", "C70", "C75", "C80",
        "40401216", "50501620", "60602025"
    };
    
    public static readonly string[] DefaultBeamSections = {
        "B30", "B35", "B40", "B45", "B50", "B55", "B60", "B65", "B70", "B75", "B80"
    };
}

public class StoryLevels
{
    private readonly Dictionary<string, double> _elevations;

    private StoryLevels(Dictionary<string, double> elevations)
    {
        _elevations = elevations;
    }

    /// <summary>
    /// Reads all stories through GetStories_2 into a name-to-elevation map that ignores case. A
    /// nonzero return, zero stories or an exception leaves the map empty. A StoryLevels object is
    /// returned in every case, so later lookups fall back to name rules.
    /// </summary>
    public static StoryLevels Load(ControlContext ctx, cSapModel sap)
    {
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            double baseElev = 0;
            int nStories = 0;
            string[] names = null;
            double[] elevs = null;
            double[] heights = null;
            bool[] isMaster = null;
            string[] similarTo = null;
            bool[] spliceAbove = null;
            double[] spliceHeights = null;
            int[] colours = null;

            int ret = sap.Story.GetStories_2(
                ref baseElev, ref nStories, ref names,
                ref elevs, ref heights, ref isMaster,
                ref similarTo, ref spliceAbove, ref spliceHeights,
                ref colours);

            if (ret == 0 && nStories > 0 && names != null && elevs != null)
            {
                for (int i = 0; i < nStories; i++)
                {
                    // Empty names are skipped, and a name that repeats ignoring case keeps the
                    // last elevation.
                    if (!string.IsNullOrEmpty(names[i]))
                        map[names[i]] = elevs[i];
                }
                ctx.Log("ارتفاع " + nStories + " طبقه خوانده شد");
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در خواندن ارتفاع طبقات: " + ex.Message);
        }
        return new StoryLevels(map);
    }

    /// <summary>
    /// A known story returns its elevation times 1000 truncated to int, so 3.2 gives 3200.
    /// Otherwise, a name containing a roof-like word in Latin or Persian returns a fixed constant.
    /// Any other name returns its first run of digits, so Story12 gives 12, and a name without
    /// digits gives 0. A null or empty name also gives 0.
    /// </summary>
    public int LevelOf(string storyName)
    {
        if (string.IsNullOrEmpty(storyName)) return 0;
        if (_elevations != null && _elevations.Count > 0
            && _elevations.TryGetValue(storyName, out double elev))
        {
            return (int)(elev * 1000);
        }

        var up = storyName.ToUpperInvariant();
        if (up.Contains("ROOF") || up.Contains("BAM") || up.Contains("PENT") || up.Contains("بام") || up.Contains("روف"))
            return 1073741823;

        var match = System.Text.RegularExpressions.Regex.Match(storyName, @"\d+");
        return match.Success ? int.Parse(match.Value) : 0;
    }

    /// <summary>
    /// Orders names by their first run of digits, with names that have no digits keyed as 0.
    /// OrderBy is stable, so equal keys keep their input order. Story elevations are not used here.
    /// </summary>
    public static System.Collections.Generic.List<string> SortBottomToTop(System.Collections.Generic.List<string> storyNames)
    {
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(storyNames,
            s =>
            {
                var m = System.Text.RegularExpressions.Regex.Match(s, @"\d+");
                return m.Success ? int.Parse(m.Value) : 0;
            }));
    }
}

public static class SectionCatalog
{
    /// <summary>
    /// Appends to the caller's list every frame property that resolves as a beam. It uses the
    /// state's catalog when that lists beam names and the name parser otherwise, then sorts by
    /// ascending Area. Failures are rethrown wrapped, with the original as the inner exception.
    /// </summary>
    public static void LoadBeams(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, List<SectionInfo> availableBeamSections)
    {
        try
        {
            int count = 0;
            string[] allSections = null;
            int ret = sap.PropFrame.GetNameList(ref count, ref allSections);
            bool useCatalog = state.Sections != null && state.Sections.BeamSectionNames.Count > 0;

            if (ret == 0 && count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var name = allSections[i].Trim();
                    SectionInfo section = null;
                    if (useCatalog) section = state.Sections.GetBeamSection(name);
                    else section = SectionNameParser.ParseBeam(name);
                    if (section != null) availableBeamSections.Add(section);
                }
            }
            // The defaults are loaded only when the list is still empty, for example when the
            // model call failed and the list was passed in empty.
            if (availableBeamSections.Count == 0) SectionNameParser.LoadDefaultBeams(availableBeamSections);
            // List.Sort is not stable, so sections of equal area, such as 30×50 and 50×30, may end
            // in either order.
            availableBeamSections.Sort((x, y) => x.Area.CompareTo(y.Area));
            state.Report.Line("تعداد مقاطع تیر: " + availableBeamSections.Count);
            ctx.Log(availableBeamSections.Count + " مقطع تیر بارگذاری شد");
        }
        catch (Exception ex) { throw new Exception("خطا در بارگذاری مقاطع تیر: " + ex.Message, ex); }
    }

    /// <summary>
    /// Follows the same flow as LoadBeams, except that the catalog is used when it holds column
    /// reinforcement entries.
    /// </summary>
    public static void LoadColumns(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, List<SectionInfo> availableColumnSections)
    {
        try
        {
            int count = 0;
            string[] allSections = null;
            int ret = sap.PropFrame.GetNameList(ref count, ref allSections);
            bool useCatalog = state.Sections != null && state.Sections.ColumnReinforcement.Count > 0;

            if (ret == 0 && count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var name = allSections[i].Trim();
                    SectionInfo section = null;
                    if (useCatalog) section = state.Sections.GetColumnSection(name);
                    else section = SectionNameParser.ParseColumn(name);
                    if (section != null) availableColumnSections.Add(section);
                }
            }
            if (availableColumnSections.Count == 0) SectionNameParser.LoadDefaultColumns(availableColumnSections);
            // Sorts by width, then height, bar count and bar size, so 40×40 with 8 bars comes
            // before 40×40 with 12, which comes before 45×45. Clearing and refilling the list
            // keeps the caller's list instance while applying the new order.
            var sorted = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(availableColumnSections, s => s.Width), s => s.Height), s => s.RebarCount), s => s.RebarSize));
            availableColumnSections.Clear();
            availableColumnSections.AddRange(sorted);
            state.Report.Line("تعداد مقاطع ستون: " + availableColumnSections.Count);
            ctx.Log(availableColumnSections.Count + " مقطع ستون بارگذاری شد");
        }
        catch (Exception ex) { throw new Exception("خطا در بارگذاری مقاطع ستون: " + ex.Message, ex); }
    }

    /// <summary>
    /// Reads the column's assigned section name from the model and resolves it through the catalog
    /// first, then the name parser. When GetSection succeeds but the name matches neither, this
    /// path returns null.
    /// </summary>
    public static SectionInfo ForColumn(ControlContext ctx, cSapModel sap, BorosheCheshmeState state, string columnUniqueName)
    {
        try
        {
            string name = "", autoSection = "";
            if (sap.FrameObj.GetSection(columnUniqueName, ref name, ref autoSection) == 0)
            {
                if (state.Sections != null) { SectionInfo info = state.Sections.GetColumnSection(name); if (info != null) return info; }
                return SectionNameParser.ParseColumn(name);
            }
        }
        catch (Exception ex) { ctx.Log("خطا در دریافت سکشن ستون " + columnUniqueName + ": " + ex.Message); }
        // Reached when GetSection returns nonzero or throws, and returns a section named UNKNOWN,
        // 30 by 30 with 8 bars of size 16.
        return new SectionInfo { Name = "UNKNOWN", Width = 30, Height = 30, RebarCount = 8, RebarSize = 16 };
    }
}
