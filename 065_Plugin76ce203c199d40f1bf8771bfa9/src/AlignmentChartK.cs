/*
 * Checks the steel columns of an ETABS model by the alignment-chart effective length method and
 * returns one row for each column that has a catalogued section and usable geometry. Evaluate
 * first switches to N-mm units, reads frame geometry, indexes every frame by its end joints,
 * copies beam M3 release flags onto the shared FrameGeom objects and narrows output to strength
 * combos. Only after these steps does ComputeJointG read the geometry and flags to find G at each
 * column end. The G values feed the bisection solvers for K, K feeds KL/r and the capacity curve,
 * and the axial demand read from the analysis results gives the ratio. Restraint and material
 * lookups are cached for the call, and the output selection is reset at the end when it was
 * narrowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Per-column detailed row for the Alignment Chart (effective length K) method.
/// K is derived from the frame geometry and stiffness at both column ends.
/// </summary>
public class AlignmentChartColumnRow
{
    public string UniqueName { get; set; }
    public string Label { get; set; }
    public string Story { get; set; }
    public string Section { get; set; }

    /// <summary>
    /// G at the bottom (A) and top (B) joints and the K solved from them. The X set comes from
    /// I33-based column stiffness and uses R33 for KL/r; the Y set comes from I22-based stiffness
    /// and uses R22.
    /// </summary>
    public double GAx { get; set; }
    public double GBx { get; set; }
    public double Kx { get; set; }
    public double GAy { get; set; }
    public double GBy { get; set; }
    public double Ky { get; set; }
    /// <summary>
    /// Largest of the two K values; Evaluate uses it as the last sort key.
    /// </summary>
    public double MaxK { get { return System.Math.Max(Kx, Ky); } }

    public double KLrX { get; set; }
    public double KLrY { get; set; }
    public double MaxKLr { get { return System.Math.Max(KLrX, KLrY); } }

    /// <summary>
    /// Demand and capacity in kN, each divided by 1000 from the N values computed in Evaluate.
    /// </summary>
    public double PuKn { get; set; }
    public double PhiPnKn { get; set; }
    /// <summary>
    /// Demand over capacity. Passed needs this within the limit and KL/r no more than 200.
    /// </summary>
    public double Ratio { get; set; }
    public bool Passed { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// Alignment Chart K-factor column evaluation. Uses column and girder I/L at each
/// column end together with joint restraints; safe fallbacks when the model lacks them.
/// Ratio convention: demand / capacity (lower is better).
/// </summary>
public static class AlignmentChartK
{
    /// <summary>
    /// Geometry of one frame in global coordinates and mm. The M3 release flags start false and are
    /// set only for beams whose releases could be read.
    /// </summary>
    private class FrameGeom
    {
        public string UniqueName;
        public string Point1;
        public string Point2;
        public double X1, Y1, Z1, X2, Y2, Z2;
        public double AngleDeg;
        public double LengthMm;
        public bool RelM3Start;
        public bool RelM3End;
    }

    /// <summary>
    /// Evaluate every Column frame with the Alignment Chart K method.
    /// G factors come from the I/L of the members meeting at each column end;
    /// K is solved from the alignment-chart equations.
    /// </summary>
    public static List<AlignmentChartColumnRow> Evaluate(
        Etabs.Sdk.ControlContext ctx,
        ETABSv1.cSapModel sap,
        Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog,
        bool isSway,
        double baseSupportG,
        double dcLimit)
    {
        var rows = new List<AlignmentChartColumnRow>();
        if (sap == null || frames == null || frames.Count == 0)
            return rows;

        var columns = frames.Values.Where(f => f.Role == SteelMemberRole.Column).ToList();
        if (columns.Count == 0)
            return rows;

        // Switch to the N-mm-C unit system.
        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

        // Geometry must be read after the unit switch so coordinates and lengths are in mm,
        // matching the 50 mm base tolerance and the 1 mm length cutoffs used below.
        var geom = ReadFrameGeometries(sap, frames);
        if (geom.Count == 0)
            return rows;

        // Maps a joint name to every frame of any role that ends there. Each column is listed at
        // its own joints, so its own I/L counts in its own G. minModelZ is the lowest column end
        // and marks the base level.
        var jointMembers = new Dictionary<string, List<SteelFrameInfo>>(StringComparer.OrdinalIgnoreCase);
        double minModelZ = double.MaxValue;
        foreach (var f in frames.Values)
        {
            FrameGeom g;
            if (!geom.TryGetValue(f.UniqueName, out g))
                continue;
            if (f.Role == SteelMemberRole.Column)
            {
                double minZ = Math.Min(g.Z1, g.Z2);
                if (minZ < minModelZ)
                    minModelZ = minZ;
            }
            AddToJoint(jointMembers, g.Point1, f);
            AddToJoint(jointMembers, g.Point2, f);
        }

        // Shared by every column and by far-end girder checks; a point whose restraint can't be
        // read is cached as null.
        var restraintCache = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);

        // Capture effective beam end-release flags from ETABS frame objects.
        foreach (var f in frames.Values)
        {
            FrameGeom g;
            if (f.Role != SteelMemberRole.Beam || !geom.TryGetValue(f.UniqueName, out g))
                continue;
            try
            {
                bool[] releasesI = null, releasesJ = null;
                double[] startValue = null, endValue = null;
                // Index 5 of each release array is taken as the M3 flag; arrays shorter than six
                // entries leave the flag false.
                if (sap.FrameObj.GetReleases(f.UniqueName, ref releasesI, ref releasesJ, ref startValue, ref endValue) == 0)
                {
                    if (releasesI != null && releasesI.Length > 5)
                        g.RelM3Start = releasesI[5];
                    if (releasesJ != null && releasesJ.Length > 5)
                        g.RelM3End = releasesJ[5];
                }
            }
            catch
            {
                // Releases are optional; ignore failures.
            }
        }

        // Restrict results to strength combos when any can be identified.
        var strengthCombos = GetStrengthCombos(sap);
        bool restrictedToStrength = strengthCombos.Count > 0;
        if (restrictedToStrength)
        {
            // Deselecting first means only strength combos feed the force read. When none are
            // found, the existing selection is used unchanged.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (var combo in strengthCombos)
                sap.Results.Setup.SetComboSelectedForOutput(combo, true);
        }

        var fyCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var eCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        foreach (var col in columns)
        {
            SteelSection section;
            // A column without a catalog entry, with non-positive area, missing geometry or a
            // length of 1 mm or less gets no row at all.
            if (!catalog.TryGetValue(col.Section, out section) || section.Area <= 0)
                continue;
            FrameGeom elem;
            if (!geom.TryGetValue(col.UniqueName, out elem) || elem.LengthMm <= 1.0)
                continue;

            // The lower end is joint A and the upper end joint B; when both Z values are equal,
            // Point1 is taken as A.
            string bottomJoint = elem.Z1 <= elem.Z2 ? elem.Point1 : elem.Point2;
            string topJoint = elem.Z1 <= elem.Z2 ? elem.Point2 : elem.Point1;
            double bottomZ = Math.Min(elem.Z1, elem.Z2);
            double topZ = Math.Max(elem.Z1, elem.Z2);

            double gaX, gaY, gbX, gbY;
            ComputeJointG(sap, bottomJoint, bottomZ, minModelZ, col, elem, frames, catalog, geom,
                jointMembers, restraintCache, isSway, baseSupportG, out gaX, out gaY);
            ComputeJointG(sap, topJoint, topZ, minModelZ, col, elem, frames, catalog, geom,
                jointMembers, restraintCache, isSway, baseSupportG, out gbX, out gbY);

            // Both directions use the same sway flag; sway K lies in 1 to 10, non-sway K in 0.5 to
            // 1.
            double kx = isSway ? SolveKSway(gaX, gbX) : SolveKNonSway(gaX, gbX);
            double ky = isSway ? SolveKSway(gaY, gbY) : SolveKNonSway(gaY, gbY);

            // klrX divides by R33 and klrY by R22, each falling back to RMin when not positive; a
            // zero radius gives KL/r of 0.
            double rMinor = section.R33 > 0 ? section.R33 : section.RMin;
            double rMajor = section.R22 > 0 ? section.R22 : section.RMin;
            double klrX = rMinor > 0 ? kx * elem.LengthMm / rMinor : 0.0;
            double klrY = rMajor > 0 ? ky * elem.LengthMm / rMajor : 0.0;
            double klr = Math.Max(klrX, klrY);

            double fy, eMod;
            GetSteelMatProps(sap, section.Material, fyCache, eCache, out fy, out eMod);

            double phiPn = ComputeMabhas10CompressionCapacity(section.Area, klr, fy, eMod);
            double puN = ReadMaxCompressionForceN(sap, col.UniqueName);

            // With no capacity, any compression gives 9.99 and a failure; no compression gives 0.
            double ratio = phiPn > 0 ? puN / phiPn : (puN > 0 ? 9.99 : 0.0);
            bool slenOver = klr > (200.0 + 1E-6); // compression slenderness capped at 200
            // The small tolerance lets a ratio exactly at the limit pass.
            bool passed = ratio <= dcLimit + 1E-6 && !slenOver;

            // The slenderness note takes precedence; the capacity note is written only when KL/r
            // is within 200.
            string note = "";
            if (slenOver)
                note = "لاغری KL/r > 200";
            else if (ratio > dcLimit + 1E-6)
                note = "تجاوز از ظرفیت فشاری با K نمودار هم\u200Cخطی";

            rows.Add(new AlignmentChartColumnRow
            {
                UniqueName = col.UniqueName,
                Label = col.Label,
                Story = col.Story,
                Section = col.Section,
                GAx = gaX,
                GBx = gbX,
                Kx = kx,
                GAy = gaY,
                GBy = gbY,
                Ky = ky,
                KLrX = klrX,
                KLrY = klrY,
                PuKn = puN / 1000.0,
                PhiPnKn = phiPn / 1000.0,
                Ratio = ratio,
                Passed = passed,
                Note = note
            });
        }

        // Restore full output selection.
        if (restrictedToStrength)
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

        // Failing rows come first (a failure maps to 1 and sorts descending), then the highest
        // ratio, then the highest MaxK.
        return rows.OrderByDescending(r => r.Passed ? 0 : 1)
                   .ThenByDescending(r => r.Ratio)
                   .ThenByDescending(r => r.MaxK)
                   .ToList();
    }

    /// <summary>
    /// Finds G at one end of the target column in both local directions as column I/L summed over
    /// the weighted girder I/L at that joint. Supported and base joints return baseSupportG, and a
    /// joint with no indexed members returns 10.
    /// </summary>
    private static void ComputeJointG(
        ETABSv1.cSapModel sap,
        string jointName,
        double jointZ,
        double minModelZ,
        SteelFrameInfo targetCol,
        FrameGeom targetGeom,
        Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog,
        Dictionary<string, FrameGeom> geomMap,
        Dictionary<string, List<SteelFrameInfo>> jointMembers,
        Dictionary<string, bool[]> restraintCache,
        bool isSway,
        double baseSupportG,
        out double gx,
        out double gy)
    {
        bool[] restraint = GetRestraint(sap, jointName, restraintCache);
        // Restraint index 2 alone is enough to count as a support. A joint with no beams lying
        // within 50 mm of the lowest column end is also treated as a base.
        bool fullyFixed = restraint != null && restraint.Length >= 3 && restraint[2];
        bool connectsBeam = false;
        List<SteelFrameInfo> members;
        if (jointMembers.TryGetValue(jointName, out members))
            connectsBeam = members.Any(m => m.Role == SteelMemberRole.Beam);

        // Base support: use the supplied base stiffness.
        if (fullyFixed || (!connectsBeam && Math.Abs(jointZ - minModelZ) < 50.0))
        {
            gx = baseSupportG;
            gy = baseSupportG;
            return;
        }

        if (members == null || members.Count == 0)
        {
            gx = 10.0;
            gy = 10.0;
            return;
        }

        // (cx, sx) is the plan direction at the column's angle and (bx, by) is that direction
        // turned 90°; each beam is projected onto both.
        double theta = (targetGeom.AngleDeg * Math.PI) / 180.0;
        double cx = Math.Cos(theta);
        double sx = Math.Sin(theta);
        double bx = -Math.Sin(theta);
        double by = Math.Cos(theta);

        double stiffCx = 0.0, stiffCy = 0.0, stiffGx = 0.0, stiffGy = 0.0;
        foreach (var member in members)
        {
            SteelSection section;
            FrameGeom geom;
            if (!catalog.TryGetValue(member.Section, out section) || !geomMap.TryGetValue(member.UniqueName, out geom))
                continue;
            if (geom.LengthMm <= 1.0)
                continue;

            if (member.Role == SteelMemberRole.Column)
            {
                // Another column's I33 and I22 are mixed by cos² and sin² of its angle offset from
                // the target; at a 90° offset its I22 goes into stiffCx and its I33 into stiffCy.
                double dTheta = ((geom.AngleDeg - targetGeom.AngleDeg) * Math.PI) / 180.0;
                double dC = Math.Cos(dTheta);
                double dS = Math.Sin(dTheta);
                double iLocalWeak = section.I33 * dC * dC + section.I22 * dS * dS;
                double iLocalStrong = section.I22 * dC * dC + section.I33 * dS * dS;
                stiffCx += iLocalWeak / geom.LengthMm;
                stiffCy += iLocalStrong / geom.LengthMm;
                continue;
            }

            if (member.Role != SteelMemberRole.Beam)
                continue;

            // Which end of the beam meets this joint decides which release flag applies; a beam
            // released in M3 here adds no stiffness.
            bool thisIsI = string.Equals(geom.Point1, jointName, StringComparison.OrdinalIgnoreCase);
            bool relM3 = thisIsI ? geom.RelM3Start : geom.RelM3End;
            if (relM3)
                continue;

            string farJoint = thisIsI ? geom.Point2 : geom.Point1;
            bool farRelM3 = thisIsI ? geom.RelM3End : geom.RelM3Start;
            // Scales the girder stiffness by how its far end is held; see GetGirderFarEndFactor.
            double farSupportFactor = GetGirderFarEndFactor(sap, farJoint, farRelM3, jointMembers, restraintCache, isSway);


            double dX = geom.X2 - geom.X1;
            double dY = geom.Y2 - geom.Y1;
            // Plan length of the beam; members shorter than 1 mm in plan are skipped.
            double length2d = Math.Sqrt(dX * dX + dY * dY);
            if (length2d < 1.0)
                continue;

            double ux = dX / length2d;
            double uy = dY / length2d;

            double dotStrong = ux * cx + uy * sx;
            double dotWeak = ux * bx + uy * by;

            // Only the beam's I33 is used, over its 3D length. A beam along (cx, sx) adds all of
            // it to stiffGx and none to stiffGy; a beam at 45° adds half to each.
            double beamStiff = farSupportFactor * section.I33 / geom.LengthMm;
            stiffGx += beamStiff * (dotStrong * dotStrong);
            stiffGy += beamStiff * (dotWeak * dotWeak);
        }

        // Example: two columns with I/L of 1000 each and one unreleased beam along (cx, sx) with
        // I/L of 1000 and factor 1 give gx = 2000 / 1000 = 2. With no girder stiffness, G is 10.
        gx = stiffGx > 1.0E-9 ? ClampG(stiffCx / stiffGx) : 10.0;
        gy = stiffGy > 1.0E-9 ? ClampG(stiffCy / stiffGy) : 10.0;
    }

    /// <summary>
    /// Returns the multiplier for a girder's stiffness from its far end. A released far end,
    /// translation-only restraint, or a far joint with no column gives 0.5 sway or 1.5 non-sway.
    /// Rotation restraint gives 0.67 or 2.0, and any other case gives 1.0.
    /// </summary>
    private static double GetGirderFarEndFactor(
        ETABSv1.cSapModel sap,
        string farJoint,
        bool farM3Released,
        Dictionary<string, List<SteelFrameInfo>> jointMembers,
        Dictionary<string, bool[]> restraintCache,
        bool isSway)
    {
        if (farM3Released)
            return isSway ? (1.0 / 2.0) : 1.5;

        bool[] restraint = GetRestraint(sap, farJoint, restraintCache);
        // The restraint test is skipped for arrays shorter than six entries; indices 3 and 4 are
        // read as rotations and 0 to 2 as translations.
        if (restraint != null && restraint.Length >= 6)
        {
            bool hasRotationRestraint = restraint[3] || restraint[4];
            bool hasTranslationRestraint = restraint[0] || restraint[1] || restraint[2];

            if (hasRotationRestraint)
                return isSway ? 0.67 : 2.0;

            if (hasTranslationRestraint && !hasRotationRestraint)
                return isSway ? (1.0 / 2.0) : 1.5;
        }

        List<SteelFrameInfo> members;
        if (!jointMembers.TryGetValue(farJoint, out members) || !members.Any(m => m.Role == SteelMemberRole.Column))
            return isSway ? (1.0 / 2.0) : 1.5;
        return 1.0;
    }

    /// <summary>
    /// NaN or infinity becomes 10; other values are limited to 0.05 to 50, so 0 becomes 0.05 and
    /// 120 becomes 50.
    /// </summary>
    private static double ClampG(double g)
    {
        if (double.IsNaN(g) || double.IsInfinity(g)) return 10.0;
        if (g < 0.05) return 0.05;
        if (g > 50.0) return 50.0;
        return g;
    }

    /// <summary>
    /// Bisects the sway residual for x on (0, π) and returns K = π / x, limited to 1 to 10. For G_A
    /// = G_B = 1 the root is near 2.38, giving K about 1.32.
    /// </summary>
    public static double SolveKSway(double ga, double gb)
    {
        ga = ClampG(ga);
        gb = ClampG(gb);

        double low = 1E-6;
        double high = Math.PI - 1E-6;
        double fLow = SwayResidual(low, ga, gb);
        double fHigh = SwayResidual(high, ga, gb);
        // If the residual has the same sign at both ends, no root is bracketed and K defaults to
        // 1.0.
        if (fLow * fHigh > 0.0)
            return 1.0;

        // Up to 64 halvings, stopping when the residual is below 1e-12 or the interval is below
        // 1e-11; the half whose ends differ in sign is kept.
        for (int i = 0; i < 64; ++i)
        {
            double mid = 0.5 * (low + high);
            double fMid = SwayResidual(mid, ga, gb);
            if (Math.Abs(fMid) < 1.0E-12 || (high - low) < 1.0E-11)
            {
                low = high = mid;
                break;
            }
            if ((fLow < 0.0 && fMid < 0.0) || (fLow > 0.0 && fMid > 0.0))
            {
                low = mid;
                fLow = fMid;
            }
            else
            {
                high = mid;
            }
        }

        double root = 0.5 * (low + high);
        double k = Math.PI / root;
        return Math.Max(1.0, Math.Min(k, 10.0));
    }

    /// <summary>
    /// Sway chart equation multiplied out so that no tangent appears; its zero is at x = π / K.
    /// </summary>
    private static double SwayResidual(double x, double ga, double gb)
    {
        return ((ga * gb * x * x) - 36.0) * Math.Sin(x) - 6.0 * (ga + gb) * x * Math.Cos(x);
    }

    /// <summary>
    /// Bisects the non-sway residual for x on (π, 2π), so K = π / x falls between 0.5 and 1, and it
    /// is limited to that range. An unbracketed interval gives 1.0. For G_A = G_B = 1 the root is
    /// near 4.06, giving K about 0.77.
    /// </summary>
    public static double SolveKNonSway(double ga, double gb)
    {
        ga = ClampG(ga);
        gb = ClampG(gb);

        double low = Math.PI + 1E-6;
        double high = 2.0 * Math.PI - 1E-6;
        double fLow = NonSwayResidual(low, ga, gb);
        double fHigh = NonSwayResidual(high, ga, gb);
        if (fLow * fHigh > 0.0)
            return 1.0;

        for (int i = 0; i < 64; ++i)
        {
            double mid = 0.5 * (low + high);
            double fMid = NonSwayResidual(mid, ga, gb);
            if (Math.Abs(fMid) < 1.0E-12 || (high - low) < 1.0E-11)
            {
                low = high = mid;
                break;
            }
            if ((fLow > 0.0 && fMid > 0.0) || (fLow < 0.0 && fMid < 0.0))
            {
                low = mid;
                fLow = fMid;
            }
            else
            {
                high = mid;
            }
        }

        double root = 0.5 * (low + high);
        double k = Math.PI / root;
        return Math.Max(0.5, Math.Min(k, 1.0));
    }

    /// <summary>
    /// Non-sway chart equation multiplied through by x·sin x; the 2(1 − cos x) term is what
    /// 2·tan(x/2)/x becomes, which keeps the function finite across the interval.
    /// </summary>
    private static double NonSwayResidual(double x, double ga, double gb)
    {
        double sinx = Math.Sin(x);
        double cosx = Math.Cos(x);
        return (0.25 * ga * gb * x * x * x * sinx)
            + 0.5 * (ga + gb) * x * (sinx - x * cosx)
            + 2.0 * (1.0 - cosx)
            - x * sinx;
    }

    /// <summary>
    /// Returns the design strength in N when the area is in mm² and the stresses in MPa. Example:
    /// Fy 240, E 200000, KL/r 100 give Fe ≈ 197.4, Fy/Fe ≈ 1.22, Fcr ≈ 0.601 × 240 ≈ 144 MPa, and
    /// φFcr ≈ 130 MPa times the area. A KL/r near 0 gives 0.9·Fy·A.
    /// </summary>
    public static double ComputeMabhas10CompressionCapacity(double areaMm2, double klr, double fyMpa, double eMpa)
    {
        // Column curve: inelastic buckling while Fy/Fe <= 2.25, elastic beyond; phi_c = 0.9.
        if (areaMm2 <= 0.0)
            return 0.0;

        if (klr <= 1E-6)
            return 0.9 * fyMpa * areaMm2;

        double fe = (Math.PI * Math.PI * eMpa) / (klr * klr);
        double fcr = fyMpa / fe <= 2.25
            ? System.Math.Pow(0.658, fyMpa / fe) * fyMpa
            : 0.877 * fe;
        return 0.9 * fcr * areaMm2;
    }

    /// <summary>
    /// Reads every frame once in the global system and keeps only those in frames, with the length
    /// taken as the 3D distance between ends in the present units. A failed call or an empty list
    /// returns an empty map, and Evaluate then produces no rows.
    /// </summary>
    private static Dictionary<string, FrameGeom> ReadFrameGeometries(ETABSv1.cSapModel sap, Dictionary<string, SteelFrameInfo> frames)
    {
        var map = new Dictionary<string, FrameGeom>(StringComparer.OrdinalIgnoreCase);

        int nameCount = 0;
        string[] names = null;
        string[] storyNamesDummy = null;
        string[] sectionNamesDummy = null;
        string[] point1 = null;
        string[] point2 = null;
        double[] x1 = null, y1 = null, z1 = null, x2 = null, y2 = null, z2 = null, angles = null, dummy = null, dummy2 = null;
        double[] dummy3 = null, dummy4 = null, dummy5 = null, dummy6 = null;
        int[] dummy7 = null;

        if (sap.FrameObj.GetAllFrames(
                ref nameCount, ref names, ref sectionNamesDummy, ref storyNamesDummy, ref point1, ref point2,
                ref x1, ref y1, ref z1, ref x2, ref y2, ref z2, ref angles,
                ref dummy, ref dummy2, ref dummy3, ref dummy4,
                ref dummy5, ref dummy6, ref dummy7, "Global") != 0
            || names == null || nameCount <= 0)
        {
            return map;
        }

        for (int i = 0; i < nameCount; ++i)
        {
            string name = names[i];
            if (string.IsNullOrEmpty(name) || !frames.ContainsKey(name))
                continue;

            double dx = (x2[i] - x1[i]);
            double dy = (y2[i] - y1[i]);
            double dz = (z2[i] - z1[i]);
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            map[name] = new FrameGeom
            {
                UniqueName = name,
                Point1 = point1[i],
                Point2 = point2[i],
                X1 = x1[i], Y1 = y1[i], Z1 = z1[i],
                X2 = x2[i], Y2 = y2[i], Z2 = z2[i],
                AngleDeg = angles != null && i < angles.Length ? angles[i] : 0.0,
                LengthMm = length
            };
        }

        return map;
    }

    /// <summary>
    /// Adds a frame under a joint name, creating the list on first use; empty joint names are
    /// ignored.
    /// </summary>
    private static void AddToJoint(Dictionary<string, List<SteelFrameInfo>> map, string pt, SteelFrameInfo f)
    {
        if (string.IsNullOrEmpty(pt))
            return;
        List<SteelFrameInfo> list;
        if (!map.TryGetValue(pt, out list))
        {
            list = new List<SteelFrameInfo>();
            map[pt] = list;
        }
        list.Add(f);
    }

    /// <summary>
    /// Returns the cached restraint array for a point. A non-zero return or an exception caches
    /// null, so a failed point is not queried again.
    /// </summary>
    private static bool[] GetRestraint(ETABSv1.cSapModel sap, string ptName, Dictionary<string, bool[]> cache)
    {
        if (string.IsNullOrEmpty(ptName))
            return null;
        bool[] res;
        if (cache.TryGetValue(ptName, out res))
            return res;
        bool[] restraint = null;
        try
        {
            if (sap.PointObj.GetRestraint(ptName, ref restraint) == 0 && restraint != null)
                res = restraint;
        }
        catch { }
        cache[ptName] = res;
        return res;
    }

    // Collect the steel design strength combos defined in the model.
    // Primary: cSapModel.DesignSteel.GetComboStrength — the model's declared strength combos.
    // Fallback: cSapModel.RespCombo.GetNameList — all response combos in the model.
    private static List<string> GetStrengthCombos(ETABSv1.cSapModel sap)
    {
        var result = new List<string>();
        try
        {
            int numberCombos = 0;
            string[] combos = null;
            if (sap.DesignSteel.GetComboStrength(ref numberCombos, ref combos) == 0 && numberCombos > 0 && combos != null)
            {
                foreach (var c in combos)
                {
                    if (!string.IsNullOrWhiteSpace(c))
                        result.Add(c);
                }
            }
        }
        catch { }

        // The fallback runs only when the primary call gives nothing, and then selects every
        // response combo, strength or not.
        if (result.Count == 0)
        {
            try
            {
                int num = 0;
                string[] names = null;
                if (sap.RespCombo.GetNameList(ref num, ref names) == 0 && num > 0 && names != null)
                {
                    foreach (var n in names)
                    {
                        if (!string.IsNullOrWhiteSpace(n))
                            result.Add(n);
                    }
                }
            }
            catch { }
        }

        return result;
    }

    /// <summary>
    /// Reads frame forces at every station for the selected cases and combos. Negative P is
    /// compression, and the largest compression magnitude is returned in N; the result is 0 if the
    /// call fails or nothing is compressive.
    /// </summary>
    private static double ReadMaxCompressionForceN(ETABSv1.cSapModel sap, string frameName)
    {
        int numberResults = 0;
        string[] obj = null, elm = null, loadCase = null, stepType = null;
        double[] objSta = null, elmSta = null, stepNum = null;
        double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
        int ret = sap.Results.FrameForce(
            frameName, ETABSv1.eItemTypeElm.ObjectElm,
            ref numberResults, ref obj, ref objSta,
            ref elm, ref elmSta, ref loadCase, ref stepType, ref stepNum,
            ref p, ref v2, ref v3, ref t, ref m2, ref m3);

        if (ret != 0 || numberResults <= 0 || p == null)
            return 0.0;

        double maxCompression = 0.0; // return magnitude in N
        for (int i = 0; i < numberResults; ++i)
        {
            double force = p[i]; // N
            if (force < 0)
            {
                double mag = -force;
                if (mag > maxCompression)
                    maxCompression = mag;
            }
        }
        return maxCompression;
    }

    /// <summary>
    /// Starts from Fy 240 MPa and E 200000 MPa. Fy read from the model is used only above 50 and E
    /// only above 10000, otherwise the defaults stand. Both values are cached together, so each
    /// material is read once.
    /// </summary>
    private static void GetSteelMatProps(ETABSv1.cSapModel sap, string matName,
        Dictionary<string, double> fyCache, Dictionary<string, double> eCache, out double fyMpa, out double eMpa)
    {
        fyMpa = 240.0;
        eMpa = 200000.0;
        if (string.IsNullOrEmpty(matName))
            return;
        if (fyCache.TryGetValue(matName, out fyMpa) && eCache.TryGetValue(matName, out eMpa))
            return;

        double fy = 0.0, fu = 0.0, eff = 0.0, efu = 0.0;
        double ssStrain = 0.0, ssHard = 0.0, ssHardPlus = 0.0;
        int shapeIso = 0, shapeKin = 0;
        if (sap.PropMaterial.GetOSteel(matName, ref fy, ref fu, ref eff, ref efu, ref shapeIso, ref shapeKin, ref ssStrain, ref ssHard, ref ssHardPlus, 0.0) == 0 && fy > 50.0)
            fyMpa = fy;
        else
            fyMpa = 240.0;

        double e = 0.0, poisson = 0.0, thermal = 0.0, weightPerVolume = 0.0;
        if (sap.PropMaterial.GetMPIsotropic(matName, ref e, ref poisson, ref thermal, ref weightPerVolume, 0.0) == 0 && e > 10000.0)
            eMpa = e;
        else
            eMpa = 200000.0;

        fyCache[matName] = fyMpa;
        eCache[matName] = eMpa;
    }
}
