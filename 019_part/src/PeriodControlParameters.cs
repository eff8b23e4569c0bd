/*
 * Input bundle for a period check: a building height in metres plus BuildingParameters, both
 * filled from form values by FromForm.
 */
using Etabs.Sdk;
using ETABSv1;

public class PeriodControlParameters
{
    public double BuildingHeightMeters { get; set; }
    public BuildingParameters BuildingParameters { get; set; }

    public PeriodControlParameters()
    {
        // Keeps BuildingParameters non-null after default construction.
        BuildingParameters = new BuildingParameters();
    }

    public static PeriodControlParameters FromForm(ControlContext ctx)
    {
        return new PeriodControlParameters
        {
            BuildingHeightMeters = ctx.GetNumber("BuildingHeightMeters", 0),
            BuildingParameters = BuildingParameters.FromForm(ctx)
        };
    }
}
