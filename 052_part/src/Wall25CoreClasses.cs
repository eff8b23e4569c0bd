/*
 * Holds per-member design results and the edition-4 dual rule. DesignData turns the column PMM and
 * beam summary CSV files written by CsvReader into ColumnData and BeamData lists. It locates
 * columns by header name and looks up each member's current section in ETABS, and IsProblematic
 * decides which beam messages count as failures. DualRule carries what DualSystem4.Resolve found
 * and derives the frame share, wall share and eligibility text from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Etabs.Sdk;
using ETABSv1;

public class ColumnData
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public double PMMRatio { get; set; }
    /// <summary>
    /// Null when the ETABS section lookup returned a nonzero code.
    /// </summary>
    public string Section { get; set; }
}

public class BeamData
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string ErrMsg { get; set; }
    public string Section { get; set; }
}

public static class DesignData
{
    /// <summary>
    /// The readers below match the header names UniqueName, Label, Story, PMM Ratio or Rebar % and
    /// ErrMsg in the files exported from these tables.
    /// </summary>
    public const string ColumnPmmTable = "Concrete Column PMM Envelope - ACI 318-14";
    public const string BeamDesignTable = "Concrete Beam Design Summary - ACI 318-14";
    public static List<ColumnData> ReadColumns(ControlContext ctx, cSapModel sap, string filePath)
    {
        List<ColumnData> list = new List<ColumnData>();
        try
        {
            List<string[]> lines = CsvReader.Read(filePath);
            if (lines.Count == 0)
            {
                return list;
            }
            // The first parsed row is taken as the header; headers are trimmed and matched without
            // regard to case, and a repeated name keeps its last position.
            string[] headers = lines[0];
            int uniqueIndex = -1;
            int labelIndex = -1;
            int storyIndex = -1;
            int pmmIndex = -1;
            for (int i = 0; i < headers.Length; i++)
            {
                string h = headers[i].Trim();
                if (h.Equals("UniqueName", StringComparison.OrdinalIgnoreCase))
                {
                    uniqueIndex = i;
                }
                else if (h.Equals("Label", StringComparison.OrdinalIgnoreCase))
                {
                    labelIndex = i;
                }
                else if (h.Equals("Story", StringComparison.OrdinalIgnoreCase))
                {
                    storyIndex = i;
                }
                else if (h.Equals("PMM Ratio or Rebar %", StringComparison.OrdinalIgnoreCase))
                {
                    pmmIndex = i;
                }
            }
            // Without UniqueName or the PMM column the file yields an empty list; Label and Story
            // are optional and read as empty strings when absent.
            if (uniqueIndex == -1 || pmmIndex == -1)
            {
                return list;
            }
            for (int i = 1; i < lines.Count; i++)
            {
                string[] parts = lines[i];
                // A row is kept only if it has at least two cells, a non-empty first cell without
                // TABLE:, and enough cells for the highest index used. An absent optional column
                // stays at -1 and so never raises that bound; for example, UniqueName at 2 and PMM
                // at 7 need at least 8 cells.
                if (parts.Length >= 2 && !parts[0].Contains("TABLE:") && !string.IsNullOrEmpty(parts[0].Trim())
                    && parts.Length > Math.Max(Math.Max(uniqueIndex, pmmIndex), Math.Max(labelIndex, storyIndex)))
                {
                    ColumnData data = new ColumnData();
                    data.UniqueName = parts[uniqueIndex].Trim();
                    data.Label = labelIndex != -1 ? parts[labelIndex].Trim() : "";
                    data.Story = storyIndex != -1 ? parts[storyIndex].Trim() : "";
                    data.PMMRatio = 0;
                    double pmm;
                    // An unparsable ratio stays 0; parsing uses the invariant culture, so 0.853
                    // reads as a decimal regardless of the system locale.
                    if (double.TryParse(parts[pmmIndex].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pmm))
                    {
                        data.PMMRatio = pmm;
                    }
                    // Each kept row costs one ETABS section lookup.
                    data.Section = SectionOf(sap, data.UniqueName);
                    list.Add(data);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and the rows parsed before it are returned.
            ctx.Log("خطا در خواندن فایل ستون‌ها: " + ex.Message);
        }
        return list;
    }

    public static List<BeamData> ReadBeams(ControlContext ctx, cSapModel sap, string filePath)
    {
        List<BeamData> list = new List<BeamData>();
        try
        {
            List<string[]> lines = CsvReader.Read(filePath);
            if (lines.Count == 0)
            {
                return list;
            }
            string[] headers = lines[0];
            int uniqueIndex = -1;
            int labelIndex = -1;
            int storyIndex = -1;
            int errIndex = -1;
            for (int i = 0; i < headers.Length; i++)
            {
                string h = headers[i].Trim();
                if (h.Equals("UniqueName", StringComparison.OrdinalIgnoreCase))
                {
                    uniqueIndex = i;
                }
                else if (h.Equals("Label", StringComparison.OrdinalIgnoreCase))
                {
                    labelIndex = i;
                }
                else if (h.Equals("Story", StringComparison.OrdinalIgnoreCase))
                {
                    storyIndex = i;
                }
                else if (h.Equals("ErrMsg", StringComparison.OrdinalIgnoreCase))
                {
                    errIndex = i;
                }
            }
            // Beams need UniqueName and ErrMsg; the row filter and the optional columns work as
            // they do for columns.
            if (uniqueIndex == -1 || errIndex == -1)
            {
                return list;
            }
            for (int i = 1; i < lines.Count; i++)
            {
                string[] parts = lines[i];
                if (parts.Length >= 2 && !parts[0].Contains("TABLE:") && !string.IsNullOrEmpty(parts[0].Trim())
                    && parts.Length > Math.Max(Math.Max(uniqueIndex, errIndex), Math.Max(labelIndex, storyIndex)))
                {
                    BeamData data = new BeamData();
                    data.UniqueName = parts[uniqueIndex].Trim();
                    data.Label = labelIndex != -1 ? parts[labelIndex].Trim() : "";
                    data.Story = storyIndex != -1 ? parts[storyIndex].Trim() : "";
                    // ErrMsg is kept as trimmed text and interpreted later by IsProblematic.
                    data.ErrMsg = parts[errIndex].Trim();
                    data.Section = SectionOf(sap, data.UniqueName);
                    list.Add(data);
                }
            }
        }
        catch (Exception ex)
        {
            ctx.Log("خطا در خواندن فایل تیرها: " + ex.Message);
        }
        return list;
    }

    public static bool IsProblematic(BeamData beam)
    {
        // Empty text, No Message and OK, compared without case, mean no problem; any other text
        // marks the beam as failing.
        return !string.IsNullOrEmpty(beam.ErrMsg) 
            && !beam.ErrMsg.Equals("No Message", StringComparison.OrdinalIgnoreCase) 
            && !beam.ErrMsg.Equals("OK", StringComparison.OrdinalIgnoreCase);
    }

    private static string SectionOf(cSapModel sap, string uniqueName)
    {
        string section = "";
        string autoSelect = "";
        int ret = sap.FrameObj.GetSection(uniqueName, ref section, ref autoSelect);
        // Returns null on a nonzero return code, so callers can tell a failed lookup apart from a
        // found section.
        return ret == 0 ? section : null;
    }
}

public class DualRule
{
    /// <summary>
    /// Defaults to edition 5, so a rule that Resolve returns early has IsEdition4 false.
    /// </summary>
    public int Edition = 5;
    public bool SimplifiedAsked;
    public bool StoriesRead;
    public int Stories;
    public string TopStory = "";
    public double Height;
    /// <summary>
    /// Set only after the stories were read; otherwise it stays false and a simplified request is
    /// refused.
    /// </summary>
    public bool Eligible;
    public bool Simplified;
    public List<string> Notes = new List<string>();

    public bool IsEdition4
    {
        get
        {
            return Edition == 4;
        }
    }

    /// <summary>
    /// سهم قاب: توزیع با سختی ۲۵٪ و راه ساده ۳۰٪.
    /// </summary>
    public double FrameShare
    {
        get
        {
            return Simplified ? 0.30 : 0.25;
        }
    }

    /// <summary>
    /// سهم دیوار: توزیع با سختی ۵۰٪ و راه ساده ۱۰۰٪.
    /// </summary>
    public double WallShare
    {
        get
        {
            return Simplified ? 1.00 : 0.50;
        }
    }

    public string EligibilityText
    {
        get
        {
            if (!StoriesRead)
            {
                return "تعدادِ طبقه و ارتفاع خوانده نشد؛ شرطِ تبصرهٔ ۱ سنجیده نشد.";
            }
            // For example, 6 stories with a height of 21.5 gives H = 21.50 m with the met text;
            // the height is always shown with two decimals in invariant format.
            return string.Format(CultureInfo.InvariantCulture,
                "{0} طبقه از ترازِ پایه تا {1}، H = {2:0.00} m ← {3}",
                Stories, TopStory, Height,
                Eligible
                    ? "شرطِ تبصرهٔ ۱ ِ بند ۱-۸-۴ برقرار است (کمتر از ۸ طبقه یا کمتر از ۳۰ m)"
                    : "شرطِ تبصرهٔ ۱ ِ بند ۱-۸-۴ برقرار نیست (۸ طبقه یا بیشتر و ۳۰ m یا بیشتر)");
        }
    }
}
