/*
 * A plain holder of public, mutable input fields with preset defaults; it has no methods, so
 * nothing in it checks or combines the values.
 */
using System.Collections.Generic;

public class PrepInputs
{
    /// <summary>
    /// SnowZone starts at 3 and the four combination flags start true, so a new instance has them
    /// set without assignment.
    /// </summary>
    public int SnowZone = 3;
    public bool SpectralCombos = true;
    public bool Orthogonal = true;
    public bool AsdCombos = true;
    public bool ServiceCombos = true;

    public double Ct = 1.0;
    public double ParapetH = 1.1;
    /// <summary>
    /// B has no initializer, so it stays null until assigned.
    /// </summary>
    public BuildingParameters B;
    public double WindKmh;
    public bool IncludeWind;
    public bool IncludeRain;

    public bool HasSoil;
    public bool SoilQuake;
    public bool DenseTerrain;
    public double RainDs;
    public double RainDh;
    public bool WallsCracked;

    public bool RhoOne;
    public bool ForceTallWind;
    public bool SsS1Defaulted;

    /// <summary>
    /// Both lists start empty rather than null, so callers can add to them at once.
    /// </summary>
    public List<string> Defaulted = new List<string>();
    public string BaseStory;
    public string RoofStory;
    public List<string> PenthouseStories = new List<string>();
    public bool KeepTemplateSettings;
}
