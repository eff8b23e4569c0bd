/// <summary>مقطعِ ستون به شکلِ ساده (نام، نوع، ابعاد، میلگرد).</summary>
public class SectionInfo
{
    public string Name { get; set; }
    public string Type { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Area { get; set; }
    public int RebarCount { get; set; }
    public int RebarSize { get; set; }
}

/// <summary>تیرِ یک طبقه با مقطعِ خوانده‌شده و امتدادش (X/Y).</summary>
public class BeamMember
{
    public string Name { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Direction { get; set; }
    public DetailedSectionInfo Section { get; set; }
}
