/*
 * Reads the panel zone options from the form through ControlContext, using a default for each one.
 * Out-of-range numbers are reset or clamped so that later checks always get usable values.
 */
using System;
using Etabs.Sdk;

/// <summary>
/// Settings container mapping the form inputs for Panel Zone Checks.
/// </summary>
public class PanelZoneSettings
{
    public string FrameType { get; set; }
    public bool IsSMF { get; set; }
    public double RyFactor { get; set; }
    public double PhiPanelZone { get; set; }
    public bool AutoUpgradeColumnIfNoDoubler { get; set; }
    public int MaxIterations { get; set; }
    public bool AllowNewSections { get; set; }

    public static PanelZoneSettings FromForm(ControlContext ctx)
    {
        var s = new PanelZoneSettings();
        s.FrameType = ctx.GetText("FrameType", "ویژه (SMF)");
        // IsSMF is true unless the frame type text contains either the intermediate-frame marker
        // or "IMF", ignoring case; the default text gives true.
        s.IsSMF = s.FrameType.IndexOf("متوسط", StringComparison.OrdinalIgnoreCase) < 0 && s.FrameType.IndexOf("IMF", StringComparison.OrdinalIgnoreCase) < 0;

        s.RyFactor = ctx.GetNumber("RyFactor", 1.2);
        // Values below 1.0 are reset to the 1.2 default rather than raised to 1.0, so 0.9 becomes
        // 1.2.
        if (s.RyFactor < 1.0) s.RyFactor = 1.2;
        
        s.PhiPanelZone = ctx.GetNumber("PhiPanelZone", 1.0);
        // Any value outside 0.7 to 1.0 falls back to 1.0.
        if (s.PhiPanelZone < 0.7 || s.PhiPanelZone > 1.0) s.PhiPanelZone = 1.0;

        s.AutoUpgradeColumnIfNoDoubler = ctx.GetBool("AutoUpgradeColumnIfNoDoubler", false);
        
        // The value is rounded first and then clamped to 1 through 10, so 12.4 becomes 12 and then
        // 10, and 0.4 becomes 0 and then 1.
        s.MaxIterations = (int)Math.Round(ctx.GetNumber("MaxIterations", 3));
        if (s.MaxIterations < 1) s.MaxIterations = 1;
        if (s.MaxIterations > 10) s.MaxIterations = 10;

        s.AllowNewSections = ctx.GetBool("AllowNewSections", true);
        return s;
    }
}
