/*
 * Plain data carriers for roof detection. Each RoofStoryRow holds one story's elevation, mass and
 * area, plus flags for its role. RoofStoriesOutcome gathers those rows with the chosen roof,
 * penthouse lists, height figures, warnings and changes. CountedStoryCount and IsCounted read
 * CountedStories live, so changes to that list show up in both at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ردیفِ یک طبقه در تشخیص پشت‌بام: مشخصات مدل (تراز، جرم، سطح) و نقشِ طبقه.
/// </summary>
public class RoofStoryRow
{
    public string Story;
    public string Role = "";
    public double Elevation;
    public double Mass;
    public double Area;
    /// <summary>
    /// Starts as NaN, so a ratio that was never computed can be told apart from a real zero.
    /// </summary>
    public double MassToRoof = double.NaN;
    public bool RoofLoaded;
    public bool InHeight;
    public bool PartOfRoof;
}
public class RoofStoriesOutcome
{
    public bool Read;                              // آیا جدول خوانده شد؟
    public string Problem;                         // دلیلِ عدم خواندن (فقط وقتی !Read)
    public string Roof;
    public string Source;
    public List<RoofStoryRow> Rows = new List<RoofStoryRow>();
    public List<string> Penthouses = new List<string>();
    public int CountedStoryCount { get { return CountedStories.Count; } }
    /// <summary>
    /// Matching ignores case, the same as LowTopStory's comparer. For example, if CountedStories
    /// holds "Story5", IsCounted("STORY5") returns true.
    /// </summary>
    public bool IsCounted(string story) { return CountedStories.Any(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase)); }
    public string TopLevel;
    public string HeightTop;
    public double Height;
    public int StoriesToHeightTop;
    public int StoriesToRoof;
    public bool TopStoryFixed;
    public string SeismicTopStory;
    public int Edition = 5;
    public bool IsEdition4 { get { return Edition == 4; } }
    public List<string> LightPenthouses = new List<string>();
    public Dictionary<string, string> LowTopStory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings = new List<string>();
    public List<string> Changes = new List<string>();
    public List<string> CountedStories = new List<string>();
}
