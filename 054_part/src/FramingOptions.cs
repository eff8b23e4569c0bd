/// <summary>
/// How a framing layout is drawn - the scale, the caption size, and the gaps
/// between the parts.
/// </summary>
public class FramingOptions
{
    /// <summary>The drawing scale (1 : value).</summary>
    public double Scale { get; set; }

    /// <summary>
    /// The caption height on the sheet, in millimetres;
    /// <see cref="TextHeight"/> is this figure carried back to the model.
    /// </summary>
    public double TextHeightPaperMm { get; set; }

    /// <summary>
    /// The space between one plan and the next, on the sheet, in millimetres.
    /// </summary>
    public double PlanGapMm { get; set; }

    /// <summary>Whether the grid is drawn.</summary>
    public bool DrawGrid { get; set; }

    /// <summary>
    /// The shortest span, in metres, that gets its size written on the plan.
    /// </summary>
    public double MinimumLabelledSpan { get; set; }

    /// <summary>
    /// The caption height in the drawing: the sheet height times the scale.
    /// </summary>
    public double TextHeight
    {
        // A caption 2.5 mm high on the sheet at scale 50 is 125 in the drawing.
        get { return TextHeightPaperMm * Scale; }
    }
}
