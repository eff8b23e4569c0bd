/*
 * Plain data holders for a story and roof study: RoofStoryRow describes one story, and
 * RoofStoriesOutcome collects the rows with the roof name, heights, counts, warnings and changes.
 * Their only logic is the edition test, the counted-story count and a case-insensitive membership
 * test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>وضعیت یک طبقه در ردیفِ گزارش.</summary>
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
    /// NaN means the ratio has not been computed.
    /// </summary>
    public double MassToRoof = double.NaN;   // نسبت جرمِ این طبقه به جرمِ روید
}

public class RoofStoriesOutcome
{
    public bool Read;
    public string Problem;
    public string Roof;              // نام طبقهٔ روید
    public string Source;
    public string HeightTop;
    public double Height;
    public int StoriesToHeightTop;
    public int StoriesToRoof;
    public string TopLevel;
    public bool TopStoryFixed;
    public string SeismicTopStory;
    /// <summary>
    /// Edition starts at 5, so this is false until the value is set to 4.
    /// </summary>
    public bool IsEdition4 => Edition == 4;
    public int CountedStoryCount => CountedStories.Count;

    /// <summary>
    /// Scans the whole list with an ordinal, case-insensitive match, so "roof" matches "ROOF". An
    /// empty list gives false.
    /// </summary>
    public bool IsCounted(string story)
    {
        return CountedStories.Any(s => string.Equals(s, story, StringComparison.OrdinalIgnoreCase));
    }
    public List<string> Penthouses = new List<string>();
    public List<RoofStoryRow> Rows = new List<RoofStoryRow>();
    public List<string> Warnings = new List<string>();
    public List<string> Changes = new List<string>();
    /// <summary>
    /// Story keys are matched without regard to case.
    /// </summary>
    public Dictionary<string, string> LowTopStory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public int Edition = 5;
    public List<string> LightPenthouses = new List<string>();
    public List<string> CountedStories = new List<string>();
}
