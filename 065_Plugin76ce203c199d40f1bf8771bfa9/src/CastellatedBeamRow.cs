/*
 * Holds one castellated beam's result row: identity fields, expanded depth and opening height in
 * mm, ratios for several checks, a deflection magnification factor, and the governing ratio, mode
 * and pass flag.
 */
using Etabs.Sdk;

public class CastellatedBeamRow
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public double ExpandedDepthMm { get; set; }
    public double OpeningHeightMm { get; set; }
    public double VierendeelRatio { get; set; }
    public double WebPostShearRatio { get; set; }
    public double WebPostBucklingRatio { get; set; }
    public double NetFlexureRatio { get; set; }
    public double DeflectionMagFactor { get; set; }
    public double GoverningRatio { get; set; }
    public string GoverningMode { get; set; }
    public bool Passed { get; set; }
}
