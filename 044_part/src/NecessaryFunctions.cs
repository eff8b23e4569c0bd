/*
 * Plain holders for a point's coordinates and a frame's two end-point names.
 */
using Etabs.Sdk;
using ETABSv1;

public class PointCoordinate
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

public class EndPoints
{
    public string PtI { get; set; }
    public string PtJ { get; set; }
}
