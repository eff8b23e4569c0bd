/*
 * Data holders for a roof-story study. RoofStoryRow carries one story's elevation, mass, area and
 * flags, and RoofStoriesOutcome collects those rows with the roof, penthouses, height figures,
 * warnings and changes. The outcome computes only two things itself: whether Edition is 4, and
 * whether a story name appears in CountedStories, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;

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
    /// NaN means no mass-to-roof value has been assigned.
    /// </summary>
    public double MassToRoof = double.NaN;
}
public class RoofStoriesOutcome
{
    public bool Read;
    public string Problem;
    public string Roof;
    public string Source;
    public List<string> Penthouses = new List<string>();
    public string HeightTop;
    public double Height;
    public int StoriesToHeightTop;
    public int StoriesToRoof;
    public string TopLevel;
    public bool TopStoryFixed;
    public string SeismicTopStory;

    /// <summary>
    /// Defaults to 5, so IsEdition4 is true only after Edition is set to 4.
    /// </summary>
    public int Edition = 5;
    public List<RoofStoryRow> Rows = new List<RoofStoryRow>();
    public List<string> LightPenthouses = new List<string>();
    public bool IsEdition4 { get { return Edition == 4; } }
    /// <summary>طبقه‌هایی که در شمارش آمده‌اند.</summary>
    public List<string> CountedStories = new List<string>();
    public int CountedStoryCount { get { return CountedStories.Count; } }
    /// <summary>بودِ طبقه در فهرستِ شمارشی، بدونِ توجه به بزرگی و کوچکی حروف.</summary>
    public bool IsCounted(string story)
    {
        return CountedStories.Any(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Keys ignore case, so story names differing only in case share one entry.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> LowTopStory =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings = new List<string>();
    public List<string> Changes = new List<string>();
}
