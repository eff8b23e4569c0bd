/*
 * Plain data holders for the frame-only model: one row per case with its shears, target and scale
 * factor, plus DualX, DualY, notes and WallsSoftened.
 */
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

public class Frame25Row
{
    public string Case;
    public string Direction;
    public string Kind;
    public double DualShear;
    public double FrameShearBefore;
    public double Target;
    public double Factor;
}

public class Frame25Outcome
{
    /// <summary>
    /// سهمِ قاب.
    /// </summary>
    public double Share = 0.25;
    public double DualX;
    public double DualY;
    public List<Frame25Row> Rows = new List<Frame25Row>();

    public List<string> Notes = new List<string>();

    public int WallsSoftened;
}
