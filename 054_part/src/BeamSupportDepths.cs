/*
 * Gives the beam depth at the joint two beams share: each beam's joint points come from Points,
 * and the first shared point that has a depth in AtPoint supplies the result, otherwise 0.
 */
using System.Collections.Generic;

/// <summary>Beam depths at the joints, with the joint points of each beam.</summary>
public class BeamSupportDepths
{
    public Dictionary<string, string[]> Points = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> AtPoint = new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);

    public double AtJoint(PlanBeam a, PlanBeam b)
    {
        string[] aPts, bPts;
        if (a == null || b == null || !Points.TryGetValue(a.UniqueName, out aPts) || !Points.TryGetValue(b.UniqueName, out bPts))
            return 0;
        // Points are tried in a's order, so when several shared points carry depths, the first one
        // in a's list wins.
        foreach (var p in aPts)
        {
            if (System.Array.IndexOf(bPts, p) < 0) continue;
            double d;
            if (AtPoint.TryGetValue(p, out d)) return d;
        }
        return 0;
    }
}
