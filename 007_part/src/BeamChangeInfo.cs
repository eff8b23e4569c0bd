/// <summary>
/// Holds the data for one beam's change: its names, support type, governing case, old and new
/// sections and heights, length and allowable deflection.
/// </summary>
public class BeamChangeInfo
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string SupportType { get; set; }
    public string Governing { get; set; }
    public string OldSection { get; set; }
    public string NewSection { get; set; }
    public double BeamLength { get; set; }
    public double AllowableDeflection { get; set; }
    public int OldHeight { get; set; }
    public int NewHeight { get; set; }
}
