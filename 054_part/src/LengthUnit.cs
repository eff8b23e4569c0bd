/// <summary>The unit the lengths on the sheet are written in.</summary>
public enum LengthUnit
{
    Millimeter,
    Centimeter,
    Meter
}
