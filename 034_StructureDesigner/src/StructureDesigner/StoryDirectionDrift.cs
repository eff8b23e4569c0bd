/*
 * Asks whether one story still fails its drift limit in any of the given directions, by rebuilding
 * the verdict from FinalStoryDrifts.csv.
 */
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

namespace StructureDesigner
{
    /// <summary>
    /// بررسیِ دوبارهٔ دریفتِ یک طبقه در جهت‌های داده‌شده.
    /// </summary>
    public static class StoryDirectionDrift
    {
        public static bool StillProblematic(ControlContext ctx, cSapModel sap,
                                            DriftState state, string story,
                                            HashSet<string> dirs, int floorCount)
        {
            return DriftVerdict.Take(ctx, sap, state, floorCount, "FinalStoryDrifts.csv", true)
                               .IsFailing(story, dirs);
        }
    }
}
