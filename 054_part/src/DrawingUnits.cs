using System;
using System.Globalization;

/// <summary>
/// The units the sheet is written in, and two roundings for the figures as
/// written: a beam's cut length goes UP to 50 mm, and a stirrup spacing goes
/// DOWN to 25 mm - never up.
/// </summary>
public class DrawingUnits
{
    /// <summary>Beam lengths in the tags: rounded UP to a multiple of this (mm).</summary>
    public const double CutIncrement = 50;

    /// <summary>Stirrup spacings printed on the sheet: rounded DOWN to a multiple of this (mm).</summary>
    public const double SpacingIncrement = 25;

    /// <summary>mm, cm or m - what millimetres are divided by when they are printed.</summary>
    public LengthUnit Unit { get; set; }

    public DrawingUnits() { Unit = LengthUnit.Centimeter; }

    /// <summary>
    /// The form's wording back to a unit (default centimetres).
    /// </summary>
    public static DrawingUnits Parse(string text)
    {
        var d = new DrawingUnits();
        if (string.IsNullOrEmpty(text)) return d;
        // Millimetres and centimetres are tested before metres because their Persian words contain
        // "متر", and "mm" and "cm" contain "m". Unrecognised text stays centimetres.
        if (text.IndexOf("میلی", StringComparison.Ordinal) >= 0 || text.IndexOf("mm", StringComparison.OrdinalIgnoreCase) >= 0)
            d.Unit = LengthUnit.Millimeter;
        else if (text.IndexOf("سانتی", StringComparison.Ordinal) >= 0 || text.IndexOf("cm", StringComparison.OrdinalIgnoreCase) >= 0)
            d.Unit = LengthUnit.Centimeter;
        else if (text.IndexOf("متر", StringComparison.Ordinal) >= 0 || text.Equals("m", StringComparison.OrdinalIgnoreCase))
            d.Unit = LengthUnit.Meter;
        return d;
    }

    public string Suffix
    {
        get
        {
            switch (Unit)
            {
                case LengthUnit.Millimeter: return "mm";
                case LengthUnit.Meter: return "m";
                default: return "cm";
            }
        }
    }

    /// <summary>A cut length, rounded UP to the next 50 mm, ready to print.</summary>
    public static double RoundCut(double millimetres)
    {
        if (millimetres <= 0) return 0;
        // 3020 mm becomes 3050 mm, and 3000 mm stays 3000 mm.
        return Math.Ceiling(millimetres / CutIncrement) * CutIncrement;
    }

    /// <summary>
    /// A stirrup spacing, rounded DOWN to the next 25 mm - never up; a spacing
    /// under 25 mm is returned as it is.
    /// </summary>
    public static double RoundSpacing(double millimetres)
    {
        if (millimetres <= 0) return 0;
        double s = Math.Floor(millimetres / SpacingIncrement) * SpacingIncrement;
        // 240 mm becomes 225 mm. A spacing of 20 mm would round to 0, so it is kept as 20.
        return s >= SpacingIncrement ? s : millimetres;
    }

    /// <summary>
    /// A span for a beam tag, always in centimetres whatever the drawing's units.
    /// </summary>
    public static string Span(double millimetres)
    {
        // Halves round away from zero: 2345 mm gives 234.5, printed as "235cm".
        return Math.Round(millimetres / 10.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "cm";
    }

    /// <summary>A zone written out, in centimetres whatever the drawing's units.</summary>
    public static string Zone(double millimetres)
    {
        return Math.Round(millimetres / 10.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "cm";
    }

    /// <summary>
    /// A spacing for the stirrup tags, always in centimetres whatever the
    /// drawing's units, with one decimal when the centimetres are not whole.
    /// </summary>
    public static string Spacing(double millimetres)
    {
        double cm = millimetres / 10.0;
        // The 0.01 cm tolerance absorbs floating-point noise, so 149.999 mm prints as "15".
        if (Math.Abs(cm - Math.Round(cm)) < 0.01)
            return Math.Round(cm).ToString("0", CultureInfo.InvariantCulture);
        // One decimal at most: 125 mm prints as "12.5", and 126.7 mm as "12.7".
        return cm.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A section written as width x depth in the drawing's units, without a unit.
    /// </summary>
    public string Section(double widthMm, double depthMm) { return Short(widthMm) + "x" + Short(depthMm); }

    /// <summary>A cut length: rounded UP to 50 mm, then written in the drawing's units.</summary>
    public string Cut(double millimetres) { return Short(RoundCut(millimetres)); }

    /// <summary>A number for the sheet in the drawing's units (no suffix), for places that add their own.</summary>
    public string Short(double millimetres)
    {
        switch (Unit)
        {
            case LengthUnit.Millimeter: return Math.Round(millimetres, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
            // Metres always carry two decimals: 3050 mm prints as "3.05".
            case LengthUnit.Meter: return (millimetres / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);
            default: return Math.Round(millimetres / 10.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A number for the sheet in the drawing's units, with its unit suffix.</summary>
    public string ShortWithUnit(double millimetres) { return Short(millimetres) + Suffix; }

    /// <summary>A bare number in the drawing's units, without a suffix.</summary>
    public string Number(double millimetres) { return Short(millimetres); }
}
