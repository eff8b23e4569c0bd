/// <summary>
/// Carries the user's choices for a steel model: story layout, floor system, secondary beam
/// spacing, loads, lateral systems, steel grades and bracing. StoryHeights, SystemX and SystemY
/// start null. The default floor text maps to the steel deck in PickSlabProp, and the default
/// column family maps to BOX sections in PickColumnSection.
/// </summary>
public class SteelModelOptions
{
    public double[] StoryHeights;
    public int StoryCount = 5;
    public string FloorSystem = "عرشه فولادی (Steel Deck)";
    public double SecondaryBeamSpacing = 1.80;
    public string SecondaryBeamDirection = "auto";

    public string Occupancy = "مسکونی";
    public int SnowZone = 3;

    // Dead loads (kN/m²)
    public double DeadFloorLoad = 1.5;
    public double PartitionLoad = 1.0;
    public double CladdingLoad = 3.5;
    public double RoofDeadLoad = 2.5;

    public SteelLateralSystem SystemX;
    public SteelLateralSystem SystemY;

    public string SteelGradeColumns = "ST37";
    public string SteelGradeBeams = "ST37";
    public string ColumnSectionFamily = "BOX (قوطی)";
    public string BraceConfig = "ضربدری (X)";
    public double EbfLinkLengthM = 0.8;
}
