using System.Collections.Generic;

/// <summary>
/// How the frame elevations are drawn: lengths at the horizontal scale, depths
/// stretched to the vertical scale.
/// </summary>
public class BeamElevationOptions
{
    public double HorizontalScale { get; set; }
    public double VerticalScale { get; set; }
    public double TextHeightPaperMm { get; set; }
    public double GapMm { get; set; }
    public double Cover { get; set; }             // mm
    public DrawingUnits Units { get; set; }

    /// <summary>Sections drawn beside each frame; null draws none.</summary>
    public BeamSectionOptions BesideSections { get; set; }

    /// <summary>The bar schedule the position marks are looked up in; null writes none.</summary>
    public BarSchedule Schedule { get; set; }

    /// <summary>Every beam of each story, for the key plans.</summary>
    public Dictionary<string, List<PlanBeam>> StoryBeams { get; set; }

    /// <summary>Text height in the drawing, at the horizontal scale: 2 mm at 1:100 gives 200.</summary>
    public double TextHeight { get { return TextHeightPaperMm * HorizontalScale; } }

    /// <summary>How much depths are stretched: 1:100 along, 1:25 across gives 4.</summary>
    public double DepthStretch { get { return HorizontalScale / VerticalScale; } }

    public BeamElevationOptions() { Units = new DrawingUnits(); }
}
