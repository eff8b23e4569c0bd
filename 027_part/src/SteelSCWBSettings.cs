/*
 * Reads the SCWB controller's form inputs with defaults and forces out-of-range values back to
 * usable ones.
 */
using Etabs.Sdk;
using System;

public class SteelSCWBSettings
{
    public string FrameType { get; set; }
    /// <summary>True unless an intermediate moment frame (IMF) is selected.</summary>
    public bool IsSMF { get; set; }
    public double RyFactor { get; set; }
    public double MinRatio { get; set; }
    public bool AutoUpgrade { get; set; }
    public int MaxIterations { get; set; }
    public bool AllowNewSections { get; set; }

    public static SteelSCWBSettings FromForm(ControlContext ctx)
    {
        var s = new SteelSCWBSettings();
        s.FrameType = ctx.GetText("FrameType", "ویژه (SMF)");
        // IMF is detected when the frame-type text contains either the Persian word for
        // intermediate or "IMF"; any other text counts as SMF.
        s.IsSMF = s.FrameType.IndexOf("متوسط", StringComparison.OrdinalIgnoreCase) < 0 &&
                  s.FrameType.IndexOf("IMF", StringComparison.OrdinalIgnoreCase) < 0;

        s.RyFactor = ctx.GetNumber("RyFactor", 1.2);
        // Values below 1.0 reset to 1.2 rather than to the nearest bound.
        if (s.RyFactor < 1.0) s.RyFactor = 1.2;

        s.MinRatio = ctx.GetNumber("MinRatio", 1.0);
        if (s.MinRatio <= 0) s.MinRatio = 1.0;

        s.AutoUpgrade = ctx.GetBool("AutoUpgrade", true);

        // Rounded then clamped to 1–10; e.g. 12.4 becomes 10, 0.4 rounds to 0 and becomes 1, and
        // 2.5 rounds to 2 under default banker's rounding.
        s.MaxIterations = (int)Math.Round(ctx.GetNumber("MaxIterations", 3.0));
        if (s.MaxIterations < 1) s.MaxIterations = 1;
        if (s.MaxIterations > 10) s.MaxIterations = 10;

        s.AllowNewSections = ctx.GetBool("AllowNewSections", true);
        return s;
    }
}
