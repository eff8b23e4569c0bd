/*
 * Holds one beam section's dimensions, face reinforcement, stirrup spacing, cover and the names of
 * members sharing it, and builds a size label.
 */
using System;
using System.Collections.Generic;

public class BeamSectionType
{
    public string Section { get; set; }
    public double Width { get; set; }
    public double Depth { get; set; }
    public FaceRebar SupportTop { get; set; }
    public FaceRebar SupportBottom { get; set; }
    public FaceRebar MidBottom { get; set; }
    public FaceRebar MidTop { get; set; }
    public double StirrupDiameter { get; set; }
    public double CriticalSpacing { get; set; }
    public double NormalSpacing { get; set; }
    public double Cover { get; set; }
    public string FrameType { get; set; }
    public double EffectiveDepth { get; set; }
    public int Crossties { get; set; }
    public BeamBarFit Fit { get; set; }

    public List<string> Members { get; set; }

    public string SizeLabel
    {
        // Divides each dimension by ten and rounds with midpoint-to-even, so 300 by 600 gives
        // "30x60" and 245 gives 24.
        get { return Math.Round(Width / 10.0) + "x" + Math.Round(Depth / 10.0); }
    }

    public BeamSectionType()
    {
        // Starts empty so members can be added without a null check.
        Members = new List<string>();
    }
}
