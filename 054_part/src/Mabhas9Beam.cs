using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Beam detailing rules of Mabhas 9 (Iranian concrete code), in N, mm and MPa:
/// bar spacing, effective depth, stirrup spacing per frame class, minimum continuous
/// bars and the probable moment for capacity shear.
/// </summary>
public static class Mabhas9Beam
{
    /// <summary>Clear spacing between two layers of bars, mm (9-21-2-1-2).</summary>
    public const double LayerClearSpacing = 25;

    /// <summary>
    /// Largest centre-to-centre bar spacing (9-19-3-1-1): min(380(280/fs) - 2.5cc, 300(280/fs))
    /// with fs = 2/3 fy. fy 400 and cc 50 give min(274, 315) = 274.
    /// </summary>
    public static double MaxBarSpacing(double fy, double clearCover)
    {
        if (fy <= 0) return 0;
        double ratio = 280.0 / (2.0 / 3.0 * fy);
        return Math.Min(380.0 * ratio - 2.5 * clearCover, 300.0 * ratio);
    }

    /// <summary>Smallest clear spacing in a row (9-21-2-1-1): max(25, db, 1.33 aggregate).</summary>
    public static double MinClearSpacing(double barDiameter, double aggregateSize)
    {
        return Math.Max(25.0, Math.Max(barDiameter, 4.0 / 3.0 * aggregateSize));
    }

    /// <summary>Smallest stirrup: 10 mm where special detailing applies, 8 mm elsewhere.</summary>
    public static double MinStirrupDiameterFor(FrameClass c)
    {
        return SeismicSystem.SpecialDetailing(c) ? 10 : 8;
    }

    /// <summary>d with one row of bars: h - cover - stirrup - db/2.</summary>
    public static double EffectiveDepth(double height, double cover, double stirrupDiameter, double barDiameter)
    {
        return height - cover - stirrupDiameter - barDiameter / 2.0;
    }

    /// <summary>
    /// d measured to the centroid of two rows: n1 bars of d1 in the first row and n2 of d2 in
    /// the second, 25 mm clear above it. With no second row this is <see cref="EffectiveDepth"/>.
    /// </summary>
    public static double EffectiveDepthTwoRows(double height, double cover, double stirrupDiameter,
        int n1, double d1, int n2, double d2)
    {
        double y1 = cover + stirrupDiameter + d1 / 2.0;
        double a1 = n1 * d1 * d1, a2 = n2 * d2 * d2;
        if (n2 <= 0 || d2 <= 0 || a1 + a2 <= 0) return height - y1;
        double y2 = cover + stirrupDiameter + d1 + LayerClearSpacing + d2 / 2.0;
        return height - (a1 * y1 + a2 * y2) / (a1 + a2);
    }

    /// <summary>Length of the end zone with closer stirrups: 2h from the support face.</summary>
    public static double CriticalLength(double height)
    {
        return 2.0 * height;
    }

    /// <summary>The classes from Intermediate up have an end zone (FrameClass order).</summary>
    public static bool HasCriticalZone(FrameClass c)
    {
        return c >= FrameClass.Intermediate;
    }

    /// <summary>
    /// Stirrup spacing in the end zone. Special: min(d/4, 6db (5db above fy 420), 150)
    /// (9-20-6-2-3-2); intermediate: min(d/4, 8db, 24ds, 300) (9-20-5-2-3); beams not in the
    /// seismic system and the other classes: d/2.
    /// </summary>
    public static double CriticalStirrupSpacing(FrameClass c, double effectiveDepth, double barDiameter,
        double stirrupDiameter, double fy)
    {
        switch (c)
        {
            case FrameClass.Special:
                return Math.Min(Math.Min(effectiveDepth / 4.0, (fy <= 420 ? 6.0 : 5.0) * barDiameter), 150.0);
            case FrameClass.Intermediate:
                return Math.Min(Math.Min(effectiveDepth / 4.0, 8.0 * barDiameter),
                                Math.Min(24.0 * stirrupDiameter, 300.0));
            default:
                return NormalStirrupSpacing(effectiveDepth);
        }
    }

    /// <summary>Stirrup spacing outside the end zones: min(d/2, 600) (9-11-5, 9-20-6-2-3-5).</summary>
    public static double NormalStirrupSpacing(double effectiveDepth)
    {
        return Math.Min(effectiveDepth / 2.0, 600.0);
    }

    /// <summary>Hoop spacing along a lap splice of a special beam: min(d/4, 100) (9-20-6-2-2-4).</summary>
    public static double LapHoopSpacing(double effectiveDepth)
    {
        return Math.Min(effectiveDepth / 4.0, 100.0);
    }

    /// <summary>
    /// Spacing that gives the required Av/s with the given legs: legs × π ds²/4 / (Av/s);
    /// 0 when nothing is required. Two legs of 10 at 1.0 mm²/mm give 157.
    /// </summary>
    public static double RequiredStirrupSpacing(double avOverS, double stirrupDiameter, int legs)
    {
        if (avOverS <= 0 || stirrupDiameter <= 0 || legs <= 0) return 0;
        return legs * Math.PI * stirrupDiameter * stirrupDiameter / 4.0 / avOverS;
    }

    /// <summary>
    /// Crossties for one row of bars (9-21-6-2-4): the hoop holds the corner bars, every other
    /// bar is held, and where the clear gap exceeds 150 mm every bar is held.
    /// </summary>
    public static int CrosstiesInRow(int bars, double clearSpacing)
    {
        if (bars < 3) return 0;
        return clearSpacing > 150.0 ? bars - 2 : (bars - 2) / 2;
    }

    /// <summary>Largest tension steel ratio: 0.025 (0.020 above fy 420) where special detailing applies, otherwise none (0).</summary>
    public static double MaxTensionRho(FrameClass c, double fy)
    {
        if (!SeismicSystem.SpecialDetailing(c)) return 0;
        return fy <= 420 ? 0.025 : 0.020;
    }

    /// <summary>
    /// Continuous bar areas { bottom, top } the class asks for. Special: a quarter of the largest
    /// face steel at the joints (9-20-6-2-2-3); intermediate: a fifth (9-20-5-2-2-2); ordinary and
    /// gravity beams: a quarter of the largest bottom steel at the bottom (9-20-3-1, 9-11-6-6).
    /// </summary>
    public static double[] ContinuousMinimums(FrameClass c, double maxBottom, double maxTop)
    {
        double peak = Math.Max(maxBottom, maxTop);
        switch (c)
        {
            case FrameClass.Special: return new[] { peak / 4.0, peak / 4.0 };
            case FrameClass.Intermediate: return new[] { peak / 5.0, peak / 5.0 };
            case FrameClass.Gravity10: return new[] { 0.0, 0.0 };
            default: return new[] { maxBottom / 4.0, 0.0 };
        }
    }

    /// <summary>
    /// Bottom steel at a joint face from the top steel there: half in special beams
    /// (9-20-6-2-2-2), a third in intermediate ones (9-20-5-2-2-2), none elsewhere.
    /// </summary>
    public static double PositiveAtFaceMinimum(FrameClass c, double topAtFace)
    {
        if (c == FrameClass.Special) return topAtFace / 2.0;
        if (c == FrameClass.Intermediate) return topAtFace / 3.0;
        return 0;
    }

    /// <summary>
    /// Extension of negative bars past the inflection point: max(d, 12db, Ln/16) (9-11-6-3-4).
    /// </summary>
    public static double ExtensionBeyondInflection(double effectiveDepth, double barDiameter, double clearSpan)
    {
        return Math.Max(effectiveDepth, Math.Max(12.0 * barDiameter, clearSpan / 16.0));
    }

    /// <summary>
    /// Probable moment with 1.25 fy (9-20-6-2-4-1), N·mm: As 1.25fy (d - a/2) with
    /// a = As 1.25fy / (0.85 fc b).
    /// </summary>
    public static double ProbableMoment(double area, double fy, double fc, double width, double effectiveDepth)
    {
        if (area <= 0 || fc <= 0 || width <= 0) return 0;
        double force = area * 1.25 * fy;
        double a = force / (0.85 * fc * width);
        return force * (effectiveDepth - a / 2.0);
    }

    /// <summary>
    /// Shape checks of the span. Special beams: clear span at least 4d (9-20-6-2-1-1), width at
    /// least 0.3h and 250 mm (9-20-6-2-1-2); every class: the smallest stirrup.
    /// </summary>
    public static List<string> Warnings(FrameClass c, double width, double height, double effectiveDepth,
        double length, double stirrupDiameter)
    {
        var list = new List<string>();
        if (c == FrameClass.Special)
        {
            if (length < 4.0 * effectiveDepth)
                list.Add("SPAN " + F(length) + " < 4d = " + F(4.0 * effectiveDepth) + " - 9-20-6-2-1-1");
            double minWidth = Math.Max(0.3 * height, 250.0);
            if (width < minWidth)
                list.Add("WIDTH " + F(width) + " < MAX(0.3h, 250) = " + F(minWidth) + " - 9-20-6-2-1-2");
        }
        if (stirrupDiameter < MinStirrupDiameterFor(c))
            list.Add("STIRRUP %%c" + F(stirrupDiameter) + " < %%c" + F(MinStirrupDiameterFor(c)));
        return list;
    }

    static string F(double v) { return Math.Round(v).ToString("0", CultureInfo.InvariantCulture); }
}
