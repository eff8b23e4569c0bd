/*
 * Reads the model's stories and keeps their names in the order ETABS returns them. TopStory is the
 * name with the highest elevation.
 */
using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>طبقه‌های مدل به ترتیبِ تراز و بالاترین طبقه</summary>
public class StoryList
{
    public List<string> Names { get; } = new List<string>();
    public string TopStory { get; private set; } = "";

    public static StoryList Load(ControlContext ctx, cSapModel sap)
    {
        var list = new StoryList();
        int n = 0; string[] names = null, similarTo = null;
        double[] elev = null, heights = null, spliceHeights = null; bool[] isMaster = null, spliceAbove = null;
        sap.Story.GetStories(ref n, ref names, ref elev, ref heights, ref isMaster, ref similarTo, ref spliceAbove, ref spliceHeights);
        double top = double.NegativeInfinity;
        // The loop runs to the shorter of the name and elevation arrays. If either is null, no
        // story is added and TopStory stays "".
        for (int i = 0; i < Math.Min(names?.Length ?? 0, elev?.Length ?? 0); i++)
        {
            list.Names.Add(names[i]);
            // The comparison is strict, so when elevations tie the earlier story keeps the title.
            // Elevations 0, 3000, 3000 give the second story.
            if (elev[i] > top) { top = elev[i]; list.TopStory = names[i]; }
        }
        ctx.Log($"🏢 {list.Names.Count} طبقه — بالاترین: {list.TopStory}");
        return list;
    }
}
