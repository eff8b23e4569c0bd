using System;

/// <summary>Standard 90° hooks of Mabhas 9, in N, mm and MPa.</summary>
public static class Mabhas9Hook
{
    /// <summary>
    /// Development length of a hooked bar in tension, never below 8db or 150 mm. In a special
    /// frame joint fy db / (5.4 √fc) (9-20-6-5-5-1), elsewhere 0.24 fy db / √fc (9-21-3-3-1).
    /// A 20 bar with fy 400 and fc 25 gives 296 in a special joint and 384 elsewhere.
    /// </summary>
    public static double DevelopmentLength(bool specialJoint, double barDiameter, double fy, double fc)
    {
        if (barDiameter <= 0 || fy <= 0 || fc <= 0) return 0;
        double ldh = specialJoint
            ? fy * barDiameter / (5.4 * Math.Sqrt(fc))
            : 0.24 * fy * barDiameter / Math.Sqrt(fc);
        return Math.Max(ldh, Math.Max(8.0 * barDiameter, 150.0));
    }

    /// <summary>Straight tail of a 90° hook: 12db (table 9-21-1).</summary>
    public static double StraightTail(double barDiameter)
    {
        return 12.0 * barDiameter;
    }
}
