/*
 * Sizes base plates, anchors, pedestals, footings, haunch and ridge end plates, truss gusset bolts
 * and a cold-formed purlin for a warehouse frame. Design first copies peak reactions and frame
 * forces from the ETABS model into a results object. It then replaces any peak below a small
 * threshold with an estimate from tributary roof loads, so every later sizing step has a nonzero
 * demand. The base plate feeds the anchors, pedestal and footing, and the haunch plate feeds the
 * stiffener and ridge plate. IndustrialMember3D separately holds one member's endpoints and
 * section depths for drawing.
 */
using System;
using System.Linq;

/// <summary>
/// Reaction-driven connection sizing and anchor-bolt plan for industrial warehouse frames.
/// </summary>
public class IndustrialConnResults
{
    /// <summary>
    /// Peak demands in kN and kN·m, filled by ReadReactionsAndForces and then raised by the
    /// fallback estimates in Design when too small.
    /// </summary>
    public double MaxCompKn, MaxUpliftKn, MaxBaseShearKn, MaxBaseMomentKnM;
    public double MaxHaunchMomentKnM, MaxHaunchShearKn, MaxRidgeMomentKnM, MaxTrussAxialKn;

    // Base plate / anchors / footing
    public double BpWidthMm, BpLengthMm, BpThickMm;
    public int AnchorCount;
    public int AnchorDiaMm;
    public double AnchorEmbedMm;
    public double PedestalWMm, PedestalLMm;
    public double FootingBMm, FootingLMm, FootingHMm;
    public string BasePlateNote;

    // Frame connections
    public double HaunchPlateWMm, HaunchPlateHMm, HaunchPlateTMm;
    public int HaunchBoltCount, HaunchBoltDiaMm;
    public double StiffenerTMm;
    public double RidgePlateWMm, RidgePlateHMm, RidgePlateTMm;
    public int RidgeBoltCount, RidgeBoltDiaMm;

    // Truss gusset
    public double GussetTMm;
    public int GussetBoltsPerMember;
    public int GussetBoltDiaMm;
    public double GussetBlockShearRatio;

    // Secondary framing
    public string PurlinSection;
    public int SagrodRows;
    public double PurlinMomentKnM;
    public double PurlinRatio;
    public bool PurlinPass;
}

public static class IndustrialConnections
{
    public static IndustrialConnResults Design(
        ETABSv1.cSapModel sap,
        double spanM,
        double bayM,
        double eaveHM,
        double slopePct,
        double colDepthMm,
        double colWidthMm,
        double rafDepthMm,
        double rafWidthMm,
        double rafRidgeDepthMm,
        double roofDeadKgM2,
        double pgSnowKgM2,
        double windUpliftKnM,
        bool fixedBase,
        bool isPortal,
        double craneTon)
    {
        var r = new IndustrialConnResults();

        // This must run before the threshold checks below, since each check tests the value read
        // here.
        ReadReactionsAndForces(sap, r);

        // Factored gravity (fallback) — tributary area × (roof DL + 0.7·Ps)
        double tribArea = (spanM / 2.0) * bayM;
        double wDeadKnM2 = roofDeadKgM2 * 9.81 / 1000.0; // kg/m² → kN/m²
        double wSnowKnM2 = 0.7 * pgSnowKgM2 * 9.81 / 1000.0;
        double deadRoofKn = tribArea * (wDeadKnM2 + 0.45); // + purlin/sheeting estimate
        double snowKn = tribArea * wSnowKnM2;

        // With no usable reactions, compression becomes factored roof load plus crane weight times
        // 1.25, e.g. a 5 t crane adds 61.3 kN.
        if (r.MaxCompKn < 15) r.MaxCompKn = 1.2 * deadRoofKn + 1.6 * snowKn + craneTon * 9.81 * 1.25;
        // Net uplift is wind on half the span less 0.9 of roof dead load, never below 10 kN.
        if (r.MaxUpliftKn < 5) r.MaxUpliftKn = Math.Max(10, windUpliftKnM * (spanM / 2.0) - 0.9 * deadRoofKn);
        if (r.MaxBaseShearKn < 8) r.MaxBaseShearKn = Math.Max(18.0, 0.15 * r.MaxCompKn);
        if (fixedBase && r.MaxBaseMomentKnM < 15) r.MaxBaseMomentKnM = r.MaxBaseShearKn * eaveHM * 0.45;
        if (r.MaxHaunchMomentKnM < 20) r.MaxHaunchMomentKnM = r.MaxCompKn * spanM / 14.0;
        if (r.MaxHaunchShearKn < 15) r.MaxHaunchShearKn = r.MaxCompKn * 0.85;
        if (r.MaxRidgeMomentKnM < 10) r.MaxRidgeMomentKnM = r.MaxHaunchMomentKnM * 0.45;
        if (r.MaxTrussAxialKn < 20) r.MaxTrussAxialKn = Math.Max(40.0, r.MaxHaunchMomentKnM / 1.2);

        // ---- Base plate & anchors ----
        r.BpWidthMm = RoundUp50(Math.Max(350.0, colWidthMm + 180.0));
        r.BpLengthMm = RoundUp50(Math.Max(450.0, colDepthMm + (fixedBase ? 260 : 180)));
        // Plate cantilever is the larger projection beyond 0.95 of column depth or 0.8 of column
        // width.
        double cantilever = Math.Max((r.BpLengthMm - 0.95 * colDepthMm) / 2.0, (r.BpWidthMm - 0.8 * colWidthMm) / 2.0);
        // kN×1000 over mm² gives MPa, e.g. 200 kN on 350×450 mm is 1.27 MPa.
        double pKnMpa = r.MaxCompKn * 1000.0 / (r.BpWidthMm * r.BpLengthMm);
        double bendMpa = fixedBase
            ? 6.0 * r.MaxBaseMomentKnM * 1e6 / (r.BpWidthMm * r.BpLengthMm * r.BpLengthMm)
            : 0.0;
        double sigma = pKnMpa + bendMpa;
        // Thickness from cantilever bending under uniform bearing, with 216 MPa as the plate
        // design stress used throughout this file.
        double tReq = cantilever * Math.Sqrt(Math.Max(0.0, 2.0 * sigma / 216.0));
        double tAnchor = Math.Sqrt(Math.Max(1.0, r.MaxUpliftKn * 1000.0 * 110.0 / (216.0 * r.BpWidthMm)));
        r.BpThickMm = RoundUpPlate(Math.Max(16.0, Math.Max(tReq, tAnchor)));

        // Row tension adds the base moment divided by a lever arm of plate length less 120 mm, at
        // least 0.3 m.
        double tensionPerRow = r.MaxUpliftKn + (fixedBase ? r.MaxBaseMomentKnM / Math.Max(0.3, (r.BpLengthMm - 120.0) / 1000.0) : 0.0);
        r.AnchorCount = fixedBase ? (tensionPerRow > 250 ? 8 : 6) : (tensionPerRow > 140 ? 6 : 4);
        // Half the anchors sit in the tension row, at least two. Example: fixed base, 180 kN gives
        // 6 anchors, 3 per row, 60 kN each, so M20.
        double tensionPerBolt = tensionPerRow / Math.Max(2, r.AnchorCount / 2);
        r.AnchorDiaMm = tensionPerBolt <= 65 ? 20 : (tensionPerBolt <= 95 ? 24 : (tensionPerBolt <= 125 ? 27 : 30));
        // Embedment is 20 bar diameters with a 450 mm floor, e.g. M24 gives 480, rounded to 500
        // mm.
        r.AnchorEmbedMm = RoundUp50(Math.Max(450, r.AnchorDiaMm * 20));
        r.PedestalWMm = RoundUp50(r.BpWidthMm + 160);
        r.PedestalLMm = RoundUp50(r.BpLengthMm + 160);

        // Required area in m² from 140 kN/m² bearing. The 2.25 m² floor below sets a 1500 mm
        // minimum side, e.g. 300 kN needs only 1.59 m².
        double areaNeed = r.MaxCompKn / 1.35 / 140.0 + (fixedBase ? r.MaxBaseMomentKnM / 180.0 : 0.0);
        double fBase = RoundUp100(Math.Sqrt(Math.Max(2.25, areaNeed)) * 1000.0);
        r.FootingBMm = fBase;
        r.FootingLMm = fixedBase ? RoundUp100(fBase * 1.2) : fBase;
        r.FootingHMm = fBase <= 1800 ? 500 : (fBase <= 2400 ? 600 : 700);

        // Invariant culture keeps the number formatting in the note the same whatever the
        // machine's locale.
        r.BasePlateNote = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "PL {0:0}x{1:0}x{2:0} + {3}xM{4} (L={5:0}mm) | Footing {6:0}x{7:0}x{8:0}",
            r.BpWidthMm, r.BpLengthMm, r.BpThickMm,
            r.AnchorCount, r.AnchorDiaMm, r.AnchorEmbedMm,
            r.FootingBMm, r.FootingLMm, r.FootingHMm);

        // ---- Haunch / eave moment connection ----
        r.HaunchPlateWMm = RoundUp10(Math.Max(220.0, rafWidthMm + 40.0));
        r.HaunchPlateHMm = RoundUp50(Math.Max(450.0, rafDepthMm + 150.0));
        // Outer rows carry equal-and-opposite tension/compression from moment; inner row handles shear.
        double leverArm = Math.Max(0.35, (r.HaunchPlateHMm - 120.0) / 1000.0);
        double boltForce = r.MaxHaunchMomentKnM / leverArm;
        r.HaunchBoltDiaMm = boltForce <= 280 ? 20 : (boltForce <= 450 ? 24 : 27);
        double shearPerBolt = r.HaunchBoltDiaMm == 20 ? 115.0 : (r.HaunchBoltDiaMm == 24 ? 165.0 : 210.0);
        int outerNeed = Math.Max(4, (int)(Math.Ceiling(boltForce / shearPerBolt) * 2.0));
        if (outerNeed % 2 != 0) outerNeed++;
        // Two inner shear bolts are added, and the total is capped at 16.
        r.HaunchBoltCount = Math.Min(16, outerNeed + 2);
        r.HaunchPlateTMm = RoundUpPlate(Math.Max(16.0, Math.Sqrt(boltForce * 1000.0 * 45.0 / (216.0 * r.HaunchPlateWMm))));
        r.StiffenerTMm = RoundUpPlate(Math.Max(10.0, r.HaunchPlateTMm * 0.6));

        // Ridge
        r.RidgePlateWMm = r.HaunchPlateWMm;
        r.RidgePlateHMm = RoundUp50(Math.Max(350.0, rafRidgeDepthMm + 120.0));
        r.RidgeBoltDiaMm = 20;
        r.RidgeBoltCount = r.MaxRidgeMomentKnM > 140 ? 8 : 6;
        // The ridge plate is 4 mm thinner than the haunch plate before snapping, but at least 14
        // mm.
        r.RidgePlateTMm = RoundUpPlate(Math.Max(14.0, r.HaunchPlateTMm - 4.0));

        // ---- Truss gusset ----
        r.GussetBoltDiaMm = r.MaxTrussAxialKn > 180 ? 20 : 16;
        double bearing = r.GussetBoltDiaMm == 20 ? 78.0 : 50.0;
        // Example: 120 kN gives M16 and 2.4, so 3 bolts, kept between 2 and 6.
        r.GussetBoltsPerMember = Math.Max(2, Math.Min(6, (int)Math.Ceiling(r.MaxTrussAxialKn / bearing)));
        r.GussetTMm = RoundUpPlate(Math.Max(10.0, r.MaxTrussAxialKn / 22.0));
        double pitch = 60.0;
        double netP = r.GussetBoltsPerMember * pitch;
        // Block shear on a path of bolt count times 60 mm pitch. Example: 3 bolts, 10 mm plate
        // give 180 mm and 299.7 kN, so a ratio of 0.40 for 120 kN.
        double blockShear = 0.75 * (222.0 * netP * r.GussetTMm / 1000.0);
        r.GussetBlockShearRatio = Math.Round(r.MaxTrussAxialKn / Math.Max(1.0, blockShear), 2);

        // ---- Purlin strip (tributary-based) ----
        double slopeF = slopePct <= 10 ? 1.0 : Math.Max(0.65, 1.0 - (slopePct - 10) * 0.01);
        // Aims at about 1.5 m spacing with at least six spaces, clamped to 1.1–1.8 m. Example: a
        // 20 m span gives 13 spaces at 1.54 m.
        double purlinSpacing = Math.Min(1.8, Math.Max(1.1, spanM / Math.Max(6.0, Math.Round(spanM / 1.5))));
        double wPurlin = (1.2 * wDeadKnM2 + 1.6 * (wSnowKnM2 * slopeF)) * purlinSpacing;
        double wUplift = Math.Max(0.0, windUpliftKnM / bayM * purlinSpacing
            - 0.9 * wDeadKnM2 * purlinSpacing);
        // Uplift gets an extra 1.15 factor before the larger load case is chosen.
        double wDesign = Math.Max(wPurlin, wUplift * 1.15);
        // Simple span over one bay.
        r.PurlinMomentKnM = wDesign * bayM * bayM / 8.0;
        r.SagrodRows = bayM <= 6.0 ? 1 : 2;
        double fyPurlin = 216.0;
        // kN·m over MPa times 1000 gives cm³, plus a 15% margin.
        double zReqCm3 = (r.PurlinMomentKnM / fyPurlin) * 1000.0 * 1.15;
        var purlinTable = new[] {
            Tuple.Create("Z160x2.0", 72.0), Tuple.Create("Z180x2.0", 92.0), Tuple.Create("Z180x2.5", 118.0),
            Tuple.Create("Z200x2.5", 148.0), Tuple.Create("Z220x2.5", 178.0), Tuple.Create("Z240x3.0", 245.0)
        };
        // The table is in ascending modulus. If no section suffices the largest is taken, its
        // ratio exceeds 1, and PurlinPass is false.
        var pick = purlinTable.FirstOrDefault(p => p.Item2 >= zReqCm3) ?? purlinTable.Last();
        r.PurlinSection = pick.Item1;
        r.PurlinRatio = Math.Round(zReqCm3 / pick.Item2, 2);
        r.PurlinPass = r.PurlinRatio <= 1.0;

        return r;
    }

    /// <summary>
    /// Selects four named combinations, reads joint reactions and frame forces for the group "All",
    /// and keeps maxima in r. Any exception is swallowed, leaving whatever was read so far for
    /// Design's fallbacks.
    /// </summary>
    private static void ReadReactionsAndForces(ETABSv1.cSapModel sap, IndustrialConnResults r)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            sap.Results.Setup.SetComboSelectedForOutput("LRFD_1_DEAD_SNOW", true);
            sap.Results.Setup.SetComboSelectedForOutput("LRFD_2_DEAD_UNBAL_SNOW", true);
            sap.Results.Setup.SetComboSelectedForOutput("LRFD_3_UPLIFT_WIND", true);
            sap.Results.Setup.SetComboSelectedForOutput("LRFD_4_CRANE", true);

            int n = 0;
            string[] jn = null, el = null, lc = null, st = null;
            double[] step = null, sx = null, sy = null, sz = null, rx = null, ry = null, rz = null;
            sap.Results.JointReact("All", ETABSv1.eItemTypeElm.GroupElm, ref n,
                ref jn, ref el, ref lc, ref st, ref step,
                ref sx, ref sy, ref sz, ref rx, ref ry, ref rz);
            for (int i = 0; i < n; i++)
            {
                // Positive vertical reaction is counted as compression and negative as uplift, so
                // one joint row feeds only one of them.
                if (sz[i] > 0) r.MaxCompKn = Math.Max(r.MaxCompKn, sz[i]);
                if (sz[i] < 0) r.MaxUpliftKn = Math.Max(r.MaxUpliftKn, -sz[i]);
                r.MaxBaseShearKn = Math.Max(r.MaxBaseShearKn, Math.Sqrt(sx[i] * sx[i] + sy[i] * sy[i]));
                r.MaxBaseMomentKnM = Math.Max(r.MaxBaseMomentKnM, Math.Max(Math.Abs(rx[i]), Math.Abs(ry[i])));
            }

            int nf = 0;
            string[] objF = null, elm = null, oc = null, stF = null;
            double[] objSta = null, elmSta = null, stepF = null;
            double[] P = null, V2 = null, V3 = null, T = null, M2 = null, M3 = null;
            sap.Results.FrameForce("All", ETABSv1.eItemTypeElm.GroupElm, ref nf,
                ref objF, ref objSta, ref elm, ref elmSta, ref oc, ref stF, ref stepF,
                ref P, ref V2, ref V3, ref T, ref M2, ref M3);
            for (int i = 0; i < nf; i++)
            {
                // Maxima cover every frame station in the group, so haunch moment, shear and truss
                // axial are all-member peaks.
                r.MaxHaunchMomentKnM = Math.Max(r.MaxHaunchMomentKnM, Math.Abs(M3[i]));
                r.MaxHaunchShearKn = Math.Max(r.MaxHaunchShearKn, Math.Abs(V2[i]));
                r.MaxTrussAxialKn = Math.Max(r.MaxTrussAxialKn, Math.Abs(P[i]));
            }
            // Ridge moment is set to 45% of the peak moment and is not read separately.
            r.MaxRidgeMomentKnM = r.MaxHaunchMomentKnM * 0.45;
        }
        catch
        {
            /* fall back to conservative estimates */
        }
    }

    /// <summary>
    /// Returns the smallest standard plate at or above t, e.g. 23 gives 25. Anything over 40
    /// returns 45.
    /// </summary>
    private static double RoundUpPlate(double t)
    {
        double[] std = { 8, 10, 12, 14, 16, 18, 20, 22, 25, 28, 30, 35, 40 };
        foreach (double s in std) if (s >= t) return s;
        return 45;
    }
    /// <summary>
    /// Ceiling rounding leaves exact multiples unchanged, e.g. 450 stays 450 and 451 becomes 500 in
    /// RoundUp50.
    /// </summary>
    private static double RoundUp10(double v) { return Math.Ceiling(v / 10.0) * 10.0; }
    private static double RoundUp50(double v) { return Math.Ceiling(v / 50.0) * 50.0; }
    private static double RoundUp100(double v) { return Math.Ceiling(v / 100.0) * 100.0; }
}

/// <summary>3D member line for industrial model rendering (varying haunch depth).</summary>
public class IndustrialMember3D
{
    public string Name;
    public string Role;
    public string Section;
    public double X1, Y1, Z1, X2, Y2, Z2;
    /// <summary>
    /// Separate start and end depths let a tapered haunch be drawn.
    /// </summary>
    public double DepthStartMm, DepthEndMm, WidthMm;
    public double UnitWeightKgM;
    /// <summary>
    /// Straight-line distance between the endpoints, in the coordinates' units.
    /// </summary>
    public double LengthM
    {
        get
        {
            double dx = X2 - X1, dy = Y2 - Y1, dz = Z2 - Z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
