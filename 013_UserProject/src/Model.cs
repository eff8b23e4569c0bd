/// <summary>تعریفِ یک مقطعِ قاب.</summary>
public class FrameSec
{
    public string Name;
    public string Material;
    public string Kind;
    public double Depth;
    public double Width;
    public bool Designed;
    public int Bars;
    public bool Round;               // مقطع دایره‌ای
}

/// <summary>
/// Holds an area section's name, kind, thickness, subtype, membrane flag and four rib dimensions.
/// The class has no logic of its own.
/// </summary>
public class AreaProp
{
    public string Name;
    public string Kind;
    public double Thickness;
    public string SubType;
    public bool Membrane;
    public double RibWidth, RibWidthBot, RibDepth, RibSpacing;
}
