namespace ETABS.Models
{
    /// <summary>یک ستون مدل و مقطع و طبقه‌اش (شمارهٔ طبقه از پایین).</summary>
    public class ColumnInfoData
    {
        public string Name { get; set; }
        public string Section { get; set; }
        public string Story { get; set; }
        public int StoryNumber { get; set; }
        public string Label { get; set; }
    }

    /// <summary>مقطع مستطیلی ستون با آرماتور طولی.</summary>
    public class ColumnSectionData
    {
        public string Name { get; set; }
        public double Depth { get; set; }
        public double Width { get; set; }
        public int RebarSize { get; set; }
        public int RebarCount { get; set; }
    }
}
