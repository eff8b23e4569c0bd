/*
 * Finds the model's concrete columns and their candidate sections by looking up each frame's
 * assigned section in state.Sections and keeping those whose detail reports IsColumn.
 * GroupedByStory runs IsColumn and then Create for every frame. It keys each result by the story
 * the model gives for the frame, falling back to the underscore suffix of the frame name.
 * AvailableColumnSections lists every frame property that is a column section, smallest area
 * first. All section data passes through ToSectionInfo, which flattens a DetailedSectionInfo into
 * the lighter SectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

//
// فهرستِ ستون‌های مدل و مقاطعِ موجودِ ستون.
//
public class ColumnInfo
{
    public string Name { get; set; }
    public SectionInfo Section { get; set; }
    /// <summary>
    /// Create sets this from the name suffix. GroupedByStory then overwrites it with the model's
    /// story whenever the model gives one.
    /// </summary>
    public string Story { get; set; }
}

public static class ColumnInventory
{
    public static Dictionary<string, List<ColumnInfo>> GroupedByStory(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state)
    {
        var result = new Dictionary<string, List<ColumnInfo>>();
        int frameCount = 0;
        string[] frameNames = null;
        sap.FrameObj.GetNameList(ref frameCount, ref frameNames);

        // Membership is decided by the section data; the story key comes from the model's frame
        // label, and from the frame name only when the model gives no story.
        for (int i = 0; i < frameCount; i++)
        {
            // A frame must pass IsColumn and also yield a non-null record from Create. Both read
            // the section again, so a frame whose section lookup fails in either is left out.
            if (!IsColumn(ctx, sap, state, frameNames[i])) continue;
            var info = Create(ctx, sap, state, frameNames[i]);
            if (info == null) continue;
            string label = "", story = "";
            // A nonzero return or an empty story falls back to StoryOf. A frame name without an
            // underscore therefore lands in the "Story1" group.
            if (sap.FrameObj.GetLabelFromName(frameNames[i], ref label, ref story) != 0 || string.IsNullOrEmpty(story)) story = StoryOf(frameNames[i]);
            info.Story = story;
            // Story keys use the dictionary's default, case-sensitive comparison, so "Story2" and
            // "STORY2" form separate groups.
            if (!result.ContainsKey(story)) result[story] = new List<ColumnInfo>();
            result[story].Add(info);
        }
        return result;
    }

    public static ColumnInfo Create(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state, string frameName)
    {
        try
        {
            string section = "", matProp = "";
            if (sap.FrameObj.GetSection(frameName, ref section, ref matProp) != 0) return null;
            var detailed = state.Sections.GetSectionInfo(section);
            // Returns null rather than a partial record when the section is unknown or is not a
            // column, so callers must check for null.
            if (detailed == null || !detailed.IsColumn) return null;
            var basicInfo = ToSectionInfo(detailed);
            return new ColumnInfo { Name = frameName, Section = basicInfo, Story = StoryOf(frameName) };
        }
        catch (Exception ex) { ctx.Log("خطا در ایجاد اطلاعات ستون " + frameName + ": " + ex.Message); return null; }
    }

    public static bool IsColumn(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state, string frameName)
    {
        try
        {
            string section = "", matProp = "";
            if (sap.FrameObj.GetSection(frameName, ref section, ref matProp) != 0) return false;
            var detailed = state.Sections.GetSectionInfo(section);
            // A section missing from state.Sections counts as not a column. Only an exception
            // switches to the name checks in the catch.
            return detailed != null && detailed.IsColumn;
        }
        catch
        {
            // واگیره: در خطای خواندنِ مقطع، نام ملاک می‌شود
            return frameName.Contains("COL") || frameName.Contains("C-") || frameName.StartsWith("C") || frameName.Contains("ST") || frameName.Contains("PILLAR");
        }
    }

    public static string StoryOf(string frameName)
    {
        // "C3_Story4" splits into two parts and yields "Story4". "C12" has one part and yields
        // "Story1".
        string[] parts = frameName.Split('_');
        if (parts.Length <= 1) return "Story1";
        return parts[parts.Length - 1];
    }

    public static List<SectionInfo> AvailableColumnSections(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, DriftState state)
    {
        var list = new List<SectionInfo>();
        try
        {
            int count = 0;
            string[] names = null;
            sap.PropFrame.GetNameList(ref count, ref names);
            // If GetNameList leaves names null, the loop throws. The catch then logs the error and
            // returns the empty list.
            foreach (var name in names)
            {
                var detailed = state.Sections.GetSectionInfo(name);
                if (detailed != null && detailed.IsColumn) list.Add(ToSectionInfo(detailed));
            }
            ctx.Log("✅ " + list.Count + " سکشن ستون یافت شد");
            // Sorted ascending by Area, so callers can walk from the smallest section upward.
            return list.OrderBy(s => s.Area).ToList();
        }
        catch (Exception ex) { ctx.Log("خطا در دریافت لیست سکشن\u200Cهای ستون: " + ex.Message); return list; }
    }

    public static SectionInfo CurrentSection(ETABSv1.cSapModel sap, DriftState state, string columnName)
    {
        try
        {
            string section = "", matProp = "";
            if (sap.FrameObj.GetSection(columnName, ref section, ref matProp) != 0) return null;
            var detailed = state.Sections.GetSectionInfo(section);
            // Unlike Create, this does not require IsColumn, so a beam's section is also returned.
            if (detailed == null) return null;
            return ToSectionInfo(detailed);
        }
        catch { return null; }
    }

    private static SectionInfo ToSectionInfo(DetailedSectionInfo detailedInfo)
    {
        // Type is always the fixed string "RECTANGULAR_RC" whatever the section's shape. The rebar
        // fields are 0 when the detail has no ReinforcementInfo.
        return new SectionInfo
        {
            Name = detailedInfo.Name,
            Type = "RECTANGULAR_RC",
            Width = detailedInfo.Width,
            Height = detailedInfo.Height,
            Area = detailedInfo.Area,
            RebarCount = detailedInfo.ReinforcementInfo == null ? 0 : detailedInfo.ReinforcementInfo.TotalBars,
            RebarSize = detailedInfo.ReinforcementInfo == null ? 0 : detailedInfo.ReinforcementInfo.GetBarSizeNumber()
        };
    }
}
