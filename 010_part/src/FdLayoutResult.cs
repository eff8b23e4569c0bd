using System;
using System.Collections.Generic;

// A footing line: a strip of footprint along X (Y fixed) or along Y (X fixed).
public class FdLine
{
    public bool AlongX;
    public double Coord;          // the fixed axis value
    public double A0;             // extent along the varying axis
    public double A1;
    public double B;              // base width
    public double Lo;             // lowest support coordinate on this line
    public double Hi;
    public List<FdSupport> Pts = new List<FdSupport>();
    public string Name;

    /// <summary>
    /// Midpoint of the supports Lo..Hi, not of the extent A0..A1.
    /// </summary>
    public double Mid { get { return (Lo + Hi) / 2.0; } }
}

// An explicit tie / grade beam strip between two column centers.
public class FdLink
{
    public bool AlongX;
    public double B;              // strip width
    public double Shift;          // perpendicular offset from the design line
    public double X0, Y0, X1, Y1; // span carried by the strip: the two column centers
    public List<FdSupport> Pts = new List<FdSupport>();
    public string Name;
    public string Key;

    /// <summary>
    /// Below 1e-9 length the direction falls back to +X (1,0), so Corners and Contains stay finite
    /// for a zero-length link.
    /// </summary>
    public double Ux { get { double l=Length; return l>1e-9?(X1-X0)/l:1.0; } }
    public double Uy { get { double l=Length; return l>1e-9?(Y1-Y0)/l:0.0; } }
    public double Length { get { return Math.Sqrt((X1-X0)*(X1-X0)+(Y1-Y0)*(Y1-Y0)); } }
    // How skewed the link is, 0-45 deg: 0 = axis-parallel, 45 = an exact diagonal.
    public double SkewDeg { get {
        // Direction (0.6,0.8) gives atan2(0.6,0.8) = 36.87 deg; swapped or negated components give
        // the same.
        double ax=Math.Abs(Ux), ay=Math.Abs(Uy);
        return Math.Atan2(Math.Min(ax,ay),Math.Max(ax,ay)) * 180.0 / Math.PI;
    } }
    // Footprint rectangle (4 corners).
    public double[][] Corners { get {
        double nx=-Uy, ny=Ux;  // perpendicular unit
        double h=B/2.0;
        // Corners run in order around the rectangle, offset h either side of the center line.
        return new double[][]{
            new double[]{X0-nx*h, Y0-ny*h}, new double[]{X1-nx*h, Y1-ny*h},
            new double[]{X1+nx*h, Y1+ny*h}, new double[]{X0+nx*h, Y0+ny*h}};
    } }
    /// <summary>
    /// tol widens every edge, so boundary points count as inside.
    /// </summary>
    public bool Contains(double x, double y, double tol=0.001)
    {
        // Measured axially - along and across, in the link's own rectangle - not radially.
        // Along: between the two column centers; across: within half the strip width.
        double dx=x-X0, dy=y-Y0;
        // along is the projection onto the link; across is the signed perpendicular distance,
        // positive left of X0->X1.
        double along=dx*Ux+dy*Uy;
        double across=-dx*Uy+dy*Ux;
        return along>=-tol && along<=Length+tol && Math.Abs(across)<=B/2.0+tol;
    }
}

// A per-spot spread footing for a single column.
public class FdPad
{
    public FdSupport S;
    public double Bx, By;          // footing dims
    public double X0, X1, Y0, Y1;  // footprint extent
}

public class FdLayoutResult
{
    public List<FdLine> Lines = new List<FdLine>();
    public List<FdPad> Pads = new List<FdPad>();
    public List<FdLink> Links = new List<FdLink>();   // explicit ties/beams
    public bool Mat;               // true = continuous mat slab
    public double H;               // slab thickness
    public double Overhang;        // footprint area added by overhang
    // Mat footing outline
    public double MatX0, MatY0, MatX1, MatY1;
    // Mat spread check
    public double Areq;             // required spread area
    public double Afoot;            // actual footprint
    public List<string> Notes = new List<string>();
    public string Why = "";

    // The building plan limit. A strip may stretch but must never leave it: footings stay
    // inside the lot lines. -inf/+inf = unbounded, no limits.
    public double PX0 = double.NegativeInfinity, PX1 = double.PositiveInfinity;
    public double PY0 = double.NegativeInfinity, PY1 = double.PositiveInfinity;
    /// <summary>
    /// Any single finite limit makes the layout bounded.
    /// </summary>
    public bool Bounded { get { return !double.IsInfinity(PX0) || !double.IsInfinity(PX1)
                                    || !double.IsInfinity(PY0) || !double.IsInfinity(PY1); } }

    // Fit a strip's extent [a,b] along X (alongX) or Y into the limits. Returns the extent
    // unchanged when unbounded. keepWidth=true: slide the whole strip in, keeping its length
    // while that fits and clamping it when it does not. false: clamp only.
    public void Fit(bool alongX, ref double a, ref double b, bool keepWidth)
    {
        double lo = alongX ? PX0 : PY0, hi = alongX ? PX1 : PY1;
        // Length is taken before any change so both shifts keep it.
        double Le = b - a;
        if (keepWidth) {
            // Slides right at full length, e.g. lo=0 turns [-2,5] into [0,7]. An infinite limit
            // never triggers either shift.
            if (a < lo) { a = lo; b = a + Le; }
            // A strip longer than hi-lo ends up exactly [lo,hi]: with lo=0, hi=10, a=-1, b=11 the
            // first step gives [0,12], then this gives b=10, a=max(0,-2)=0.
            if (b > hi) { b = hi; a = Math.Max(lo, b - Le); }
        } else {
            a = Math.Max(a, lo); b = Math.Min(b, hi);
        }
    }
}
