/*
 * Plain data holders. RhoSteelMember carries one frame's identity, classification and
 * per-direction capacity from ReadLateralMembers, and DirectionRhoOutcome carries one direction's
 * rho decision and diagnostics from EvaluateDirection.
 */
using System; using System.Collections.Generic;
public class RhoSteelMember
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }
    public bool IsBrace { get; set; }
    public bool IsBeam { get; set; }
    public bool IsMomentReleased { get; set; }
    public double DirCosX { get; set; }
    public double DirCosY { get; set; }
    /// <summary>
    /// Zero means the member gives no capacity in that direction and is ignored for it.
    /// </summary>
    public double ShearCapX { get; set; }
    public double ShearCapY { get; set; }
}
public class DirectionRhoOutcome
{
    public string Direction { get; set; }
    public double Rho { get; set; }
    public bool PassedStrength { get; set; }
    public bool PassedTorsion { get; set; }
    public double MaxStrengthLoss { get; set; }
    public string WorstStrengthMember { get; set; }
    public double MaxTirAfterRemoval { get; set; }
    public string WorstTorsionMember { get; set; }
    /// <summary>
    /// Notes is initialized here, so callers can add to it and concatenate it without a null check.
    /// </summary>
    public List<string> Notes = new List<string>();
}
