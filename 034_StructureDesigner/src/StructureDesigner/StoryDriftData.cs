/*
 * Holds one story's drift result for a load case and direction: peak drift, drift ratio, allowed
 * ratio, a problem flag and status text.
 */
using Etabs.Sdk;
using ETABSv1;

namespace StructureDesigner
{
    /// <summary>
    /// داده‌های دریفتِ یک طبقه و نتیجهٔ کنترلِ محدودیت
    /// </summary>
    public class StoryDriftData
    {
        public string StoryName { get; set; }
        public string LoadCase { get; set; }
        public string Direction { get; set; }
        public double MaxDrift { get; set; }
        public double DriftRatio { get; set; }
        public double AllowableRatio { get; set; }
        public bool HasProblem { get; set; }
        public string Status { get; set; }
    }
}
