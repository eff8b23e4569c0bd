/// <summary>
/// Settings for one sheet; no field starts out null.
/// </summary>
public class FloorDrawOptions
{
    public string ProjectName = "";
    public string Designer = "";
    public string SheetDate = "";
    public string Story = "";
    public string Version = "";
    /// <summary>
    /// Not range-checked here.
    /// </summary>
    public double Clearance = 200.0;
    /// <summary>"ETABS" or "SAFE".</summary>
    public string Source = "";
    /// <summary>Joist heel (precast bottom) thickness, mm.</summary>
    public double HeelThickness = 50;
}
