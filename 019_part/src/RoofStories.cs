using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>یک تراز (طبقه) در یافته‌های بخش «بام».</summary>
public class RoofStoryRow
{
    public string Story;
    public double Elevation;
    public double Mass;
    public double Area;
    public bool RoofLoaded;
    public bool InHeight;
    public bool PartOfRoof;
    public string Role = "";
    /// <summary>
    /// NaN means the sum has not been computed for this row, so readers must test with double.IsNaN
    /// rather than ==.
    /// </summary>
    public double MassToRoof = double.NaN;  // جمع جرم تا بام
}

/// <summary>
/// یافتهٔ بخش «بام»: ترازها، بام، ارتفاع، تعداد طبقات، خرپشته‌ها، هشدارها و اصلاحات.
/// </summary>
public class RoofStoriesOutcome
{
    public bool Read;
    public string Problem;

    public string Roof;
    public string Source;
    public string HeightTop;
    public double Height;
    public int StoriesToHeightTop;
    public int StoriesToRoof;

    public string TopLevel;
    public bool TopStoryFixed;

    public string SeismicTopStory;

    /// <summary>
    /// True only for exactly 4. Since Edition defaults to 5, an untouched outcome reads as edition
    /// 5.
    /// </summary>
    public bool IsEdition4
    {
        get { return Edition == 4; }
    }
    public List<RoofStoryRow> Rows = new List<RoofStoryRow>();
    public List<string> Penthouses = new List<string>();

    // هشدارها و اصلاحات
    public List<string> Warnings = new List<string>();
    public List<string> Changes = new List<string>();

    // نام طبقه → نام جایگزین
    public Dictionary<string, string> LowTopStory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // ویرایش آیین‌نامه ۲۸۰۰ (۴ یا ۵)
    public int Edition = 5;

    public List<string> CountedStories = new List<string>();
    /// <summary>
    /// Case-insensitive linear scan over CountedStories.
    /// </summary>
    public bool IsCounted(string story)
    {
        return CountedStories.Any(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
    }
    public int CountedStoryCount
    {
        // Counts list entries as stored, so a story added twice is counted twice.
        get { return CountedStories.Count; }
    }
    public List<string> LightPenthouses = new List<string>();
}
