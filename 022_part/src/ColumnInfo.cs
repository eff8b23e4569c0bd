/// <summary>
/// اطلاعاتِ یک ستون — با نسبت‌های برشِ چشمه اتصال
/// </summary>
public class ColumnInfo
{
    public string UniqueName { get; set; }
    public string Story { get; set; }
    public string Label { get; set; }
    public double JsMajorRatio { get; set; }
    public double JsMinorRatio { get; set; }
    public SectionInfo Section { get; set; }

    public override string ToString()
    {
        // Ratios are printed with two decimals, so 0.876 shows as "0.88".
        return $"{Story}-{Label} (JS Major: {JsMajorRatio:F2}, Minor: {JsMinorRatio:F2})";
    }
}
