using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// یک ردیف از جدول طبقات بام و خرپشته.
/// </summary>
public class RoofStoryRow
{
    public string Story;        // نام طبقه به زبان مدل (Pent1، Story8 …)
    public double Elevation;    // تراز طبقه، واحدِ مدل
    public double Mass;         // جرم طبقه
    public double Area;         // مساحت طبقه
    public bool RoofLoaded;
    public bool InHeight;
    public bool PartOfRoof;
    public string Role = "";
    /// <summary>
    /// NaN means the mass ratio to the roof was not computed for this row.
    /// </summary>
    public double MassToRoof = double.NaN;
}

/// <summary>
/// Result of reading the roof and penthouse stories. When Read is false, Problem holds the reason.
/// </summary>
public class RoofStoriesOutcome
{
    public bool Read;
    public string Problem;          // اگر خوانده نشد
    public string Roof;             // نام بام به زبان مدل
    public string Source;           // روش پی‌بردن به بام
    public string HeightTop;
    public double Height;           // واحدِ مدل
    public int StoriesToHeightTop;
    public int StoriesToRoof;
    public string TopLevel;
    public bool TopStoryFixed;
    public string SeismicTopStory;
    public bool IsEdition4
    {
        // Edition defaults to 5, so this is false unless Edition is set to 4.
        get { return Edition == 4; }
    }
    public int CountedStoryCount
    {
        // This is derived from CountedStories and has no separate storage.
        get { return CountedStories.Count; }
    }
    /// <summary>
    /// آیا این طبقه در شمار طبقات ساختمان است؟
    /// </summary>
    public bool IsCounted(string story)
    {
        // Story names match ignoring case, the same as the LowTopStory keys.
        return CountedStories.Any(s =>
            string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
    }
    public List<string> Penthouses = new List<string>();
    public List<RoofStoryRow> Rows = new List<RoofStoryRow>();
    public List<string> Warnings = new List<string>();
    public List<string> Changes = new List<string>();

    public Dictionary<string, string> LowTopStory =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public int Edition = 5;

    // خرپشته‌های سبک که بخشی از بام شمرده می‌شوند
    public List<string> LightPenthouses = new List<string>();

    // طبقاتی که شمرده می‌شوند
    public List<string> CountedStories = new List<string>();
}
