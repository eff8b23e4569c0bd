/*
 * Mutable data holder with two flags, a growable list of double arrays, and two NaN-defaulted
 * values.
 */
using System.Collections.Generic;
using ETABSv1;

public class SizingDemand
{
    public bool Failed;
    public bool ShearError;
    public List<double[]> Rows = new List<double[]>();
    /// <summary>
    /// NaN default lets an unassigned value be told apart from a real zero.
    /// </summary>
    public double EtabsRatio = double.NaN;
    public double EtabsRho = double.NaN;
}
