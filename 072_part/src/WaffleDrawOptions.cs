/// <summary>
/// Settings for one sheet; no field starts out null.
/// </summary>
public class WaffleDrawOptions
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
}
