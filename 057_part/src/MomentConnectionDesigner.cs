/*
 * Designs seismic moment connections for every beam end that is rigidly framed into a column in a
 * steel frame model. DesignAll first indexes each column by joint keys built from its top and
 * bottom points. It then walks the beams and calls DesignSingle for each end that has no M3
 * release, whose joint key matches a column, and whose beam and column sections are both in the
 * dictionary. DesignSingle derives the probable moment, design shear and flange force, and sizes
 * the details of the chosen connection type. It also sizes the web connection, column continuity
 * plates and panel-zone doubler, and folds every check into one demand-to-capacity ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// طراحی اتصالات گیردار مقاوم در برابر لرزه مطابق فصل 10 مبحث دهم مقررات ملی ساختمان (ویرایش 1404)
/// </summary>
public static class MomentConnectionDesigner
{
    public static List<MomentConnectionResult> DesignAll(
        List<SteelFrameInfo> members,
        Dictionary<string, SteelSectionInfo> sections,
        ConnectionSettings settings)
    {
        var results = new List<MomentConnectionResult>();

        // Holds the first column seen at each joint, whether that joint is the column's top or its
        // bottom; a later column at the same point does not replace it.
        var colPointMap = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);
        // Holds columns keyed only by their top joint, and a later column with the same top key
        // overwrites an earlier one. Beam ends search here first, so at a floor the column below
        // (whose top is the joint) wins over the column above (whose bottom is the joint).
        var colByUnique = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var c in members.Where(m => m.IsColumn))
        {
            // The end with the larger Z is taken as the top; when Z1 equals Z2 the second point
            // counts as the top.
            bool isZ2Top = c.Z1 <= c.Z2;
            double topX = isZ2Top ? c.X2 : c.X1;
            double topY = isZ2Top ? c.Y2 : c.Y1;
            double topZ = isZ2Top ? c.Z2 : c.Z1;
            double botX = isZ2Top ? c.X1 : c.X2;
            double botY = isZ2Top ? c.Y1 : c.Y2;
            double botZ = isZ2Top ? c.Z1 : c.Z2;

            // Beam ends are keyed with the same MakeJointKey call, so a beam only finds a column
            // when both produce identical keys for the shared point.
            string topKey = ModelReader.MakeJointKey(topX, topY, topZ);
            string botKey = ModelReader.MakeJointKey(botX, botY, botZ);

            colByUnique[topKey] = c;
            if (!colPointMap.ContainsKey(topKey)) colPointMap[topKey] = c;
            if (!colPointMap.ContainsKey(botKey)) colPointMap[botKey] = c;
        }

        // One counter runs across all beams, which keeps result IDs unique within a single
        // DesignAll call.
        int seq = 0;

        foreach (var beam in members.Where(m => m.IsBeam))
        {
            if (!sections.TryGetValue(beam.SectionName, out var bSec)) continue;

            // Direction is X when the beam's plan extent along X is at least its extent along Y,
            // so a beam at exactly 45° reports X.
            string dir = Math.Abs(beam.X2 - beam.X1) >= Math.Abs(beam.Y2 - beam.Y1) ? "X" : "Y";

            if (!beam.ReleaseM3Start)
            {
                string keyI = ModelReader.MakeJointKey(beam.X1, beam.Y1, beam.Z1);
                // Looks up the column by its top joint first and falls back to any column end at
                // that joint; col holds whichever lookup succeeded.
                if (colByUnique.TryGetValue(keyI, out var col) || colPointMap.TryGetValue(keyI, out col))
                {
                    if (sections.TryGetValue(col.SectionName, out var cSec))
                    {
                        seq++;
                        results.Add(DesignSingle(seq, beam, bSec, col, cSec, beam.Point1, beam.X1, beam.Y1, beam.Z1, dir, beam.MaxV2StartN, beam.MaxM3StartNmm, settings));
                    }
                }
            }

            if (!beam.ReleaseM3End)
            {
                string keyJ = ModelReader.MakeJointKey(beam.X2, beam.Y2, beam.Z2);
                if (colByUnique.TryGetValue(keyJ, out var col) || colPointMap.TryGetValue(keyJ, out col))
                {
                    if (sections.TryGetValue(col.SectionName, out var cSec))
                    {
                        seq++;
                        results.Add(DesignSingle(seq, beam, bSec, col, cSec, beam.Point2, beam.X2, beam.Y2, beam.Z2, dir, beam.MaxV2EndN, beam.MaxM3EndNmm, settings));
                    }
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Forces are in N and N·mm, lengths in mm and stresses in MPa, as the /1e6 and /1000
    /// conversions to kN·m and kN show. The steps run in this order: clamp the section sizes,
    /// choose the hinge offset for the connection type, and compute Mpr, shear and flange force. It
    /// then sizes the type details, the web shear connection, the continuity plates and the
    /// doubler. The BFP branch may replace VuBeam and Tf_N before the later steps use them.
    /// </summary>
    private static MomentConnectionResult DesignSingle(
        int seq,
        SteelFrameInfo beam,
        SteelSectionInfo bSec,
        SteelFrameInfo col,
        SteelSectionInfo cSec,
        string jointId,
        double x, double y, double z,
        string dir,
        double vEndEtabsN,
        double mEndEtabsNmm,
        ConnectionSettings s)
    {
        // Beam dimensions are floored to minimums (depth 140, width 70, flange 6, web 5 mm), so
        // zero or missing section data still gives finite values and non-zero divisors below.
        double d = Math.Max(bSec.Depth, 140.0);
        double bf = Math.Max(bSec.Width, 70.0);
        double tf = Math.Max(bSec.Tf, 6.0);
        double tw = Math.Max(bSec.Tw, 5.0);
        // The plastic modulus is the larger of the tabulated Z33 and an I-shape estimate: flanges
        // bf·tf at lever d−tf, plus tw·(d−2tf)²/4. For d=300, bf=150, tf=10, tw=7 this gives
        // 435000 + 137200 = 572200 mm³.
        double Zb = Math.Max(bSec.Z33, bf * tf * (d - tf) + 0.25 * tw * Math.Pow(d - 2 * tf, 2));

        // Column dimensions get their own minimums (depth and width 160, flange 8, web 6 mm).
        double d_c = Math.Max(cSec.Depth, 160.0);
        double bf_c = Math.Max(cSec.Width, 160.0);
        double tf_c = Math.Max(cSec.Tf, 8.0);
        double tw_c = Math.Max(cSec.Tw, 6.0);

        // Cpr=(Fy+Fu)/(2Fy) is capped at 1.2, and any value under 1.1 is replaced by 1.15. For
        // Fy=240 and Fu=370 it gives 610/480=1.27, which is capped to 1.2; for Fy=Fu it gives 1.0,
        // which becomes 1.15.
        double Cpr = Math.Min((bSec.Fy + bSec.Fu) / (2.0 * bSec.Fy), 1.2);
        if (Cpr < 1.1) Cpr = 1.15;

        string conn = s.MomentConnCode;
        // ThroughDiaphragm is kept only for columns whose family is exactly "BOX"; any other
        // column family is designed as WFP.
        if (conn == "ThroughDiaphragm" && cSec.Family != "BOX") conn = "WFP";

        var res = new MomentConnectionResult
        {
            Id = "MC-" + seq,
            Story = beam.Story,
            JointId = jointId,
            X = x, Y = y, Z = z,
            Direction = dir,
            BeamUniqueName = beam.UniqueName,
            BeamSection = beam.SectionName,
            ColumnUniqueName = col.UniqueName,
            ColumnSection = col.SectionName,
            ColumnFamily = cSec.Family,
            ConnectionType = conn,
            Cpr = Cpr
        };

        // Zpb is the modulus used for Mpr and stays Zb unless an RBS reduces it. rbsCut is the
        // column-face-to-hinge distance, which shortens the clear span and carries the hinge
        // moment back to the face.
        double Zpb = Zb;
        double rbsCut = 0.0;

        if (conn == "RBS")
        {
            res.RbsEnabled = true;
            // RBS cut dimensions are a=0.6bf, b=0.75d and c=0.2bf, each rounded up to 5 mm. For
            // bf=150 and d=300 this gives a=90, b=225 and c=30.
            res.RbsAMm = ConnectionSettings.RoundUpTo(0.6 * bf, 5.0);
            res.RbsBMm = ConnectionSettings.RoundUpTo(0.75 * d, 5.0);
            res.RbsCMm = ConnectionSettings.RoundUpTo(0.2 * bf, 5.0);

            // c is capped at 0.25bf rounded down to 5 mm, but only when that cap is at least 10; c
            // is then floored at 10 mm. For bf=150 the cap is 35, so c stays 30.
            double maxC = Math.Floor((0.25 * bf) / 5.0) * 5.0;
            if (res.RbsCMm > maxC && maxC >= 10.0)
                res.RbsCMm = maxC;
            if (res.RbsCMm < 10.0)
                res.RbsCMm = 10.0;

            // The cut radius comes from the chord geometry, R=(4c²+b²)/(8c). With b=225 and c=30:
            // (3600+50625)/240 ≈ 225.9 mm.
            res.RbsRadiusMm = (4.0 * res.RbsCMm * res.RbsCMm + res.RbsBMm * res.RbsBMm) / (8.0 * res.RbsCMm);

            // The reduced modulus removes 2·c·tf·(d−tf) from Zb but is never below 0.55Zb. In the
            // example: 572200 − 174000 = 398200, which is above 314710.
            double Znb = Math.Max(0.55 * Zb, Zb - 2.0 * res.RbsCMm * tf * (d - tf));
            Zpb = Znb;
            // The hinge sits at the middle of the cut, a+b/2, which is 202.5 mm in the example.
            rbsCut = res.RbsAMm + 0.5 * res.RbsBMm;
        }
        else if (conn == "WUFW")
        {
            rbsCut = 0.0;
        }
        else if (conn == "BFP")
        {
            // Hinge offsets for the other types: BFP uses at least 0.75d or 220 mm and WFP at
            // least 0.5d or 150 mm. EndPlate uses at most 0.5d or 150 mm. The final branch, taken
            // by ThroughDiaphragm and by any unrecognised code, uses at most 0.25d or 100 mm.
            rbsCut = Math.Max(0.75 * d, 220.0);
        }
        else if (conn == "WFP")
        {
            rbsCut = Math.Max(0.5 * d, 150.0);
        }
        else if (conn == "EndPlate")
        {
            rbsCut = Math.Min(0.5 * d, 150.0);
        }
        else // ThroughDiaphragm
        {
            rbsCut = Math.Min(0.25 * d, 100.0);
        }

        // 1. MPR وجهي ستون (Fig AA-C10-14)
        double MprAtColFace = Cpr * bSec.Ry * bSec.Fy * Zpb;

        // 2. برش و لنگر طراحی تیر (Fig AA-C10-15A)
        double lh = Math.Max(beam.Length - d_c - 2.0 * rbsCut, 0.5 * beam.Length);
        // The clear span is the length minus the column depth minus two hinge offsets, floored at
        // half the length. Shear is then 2·Mpr/lh, as though equal hinges form at both ends. For
        // L=6000, d_c=300 and rbsCut=202.5, lh=5295.
        double VuTap = 2.0 * MprAtColFace / lh;

        // Shear and face moment each take the larger of the analysis end value and the
        // capacity-derived value. The face moment is Mpr plus that shear times the hinge offset.
        double VuBeam = Math.Max(vEndEtabsN, VuTap);
        double MfTap = Math.Max(mEndEtabsNmm, MprAtColFace + VuBeam * rbsCut);

        // The flange force is the face moment over the flange-centroid spacing d−tf, with the
        // spacing floored at 100 mm.
        double effectiveDepth = Math.Max(d - tf, 100.0);
        double Tf_N = MfTap / effectiveDepth;

        res.MprKnM = MprAtColFace / 1e6;
        res.MfKnM = MfTap / 1e6;
        res.VuKn = VuBeam / 1000.0;
        res.FlangeForceKn = Tf_N / 1000.0;

        // ratio only ever grows by Math.Max, so it ends as the worst of all checks that follow.
        double ratio = 0.0;

        // 3. جزئیات ویژه هر مدل اتصال
        if (conn == "WFP")
        {
            // The WFP top plate is narrower than the flange (bf−20 rounded down to 5 mm, at least
            // 60). The bottom plate is wider (bf+30 rounded up).
            double plW = Math.Max(60.0, Math.Floor((bf - 20.0) / 5.0) * 5.0);
            double plWbot = ConnectionSettings.RoundUpTo(bf + 30.0, 5.0);
            // The required area at 0.9·PlateFy, divided by each plate width, gives a required
            // thickness. PickStandardPlate then picks that thickness with a floor of max(tf, 10).
            double Areq = Tf_N / (0.9 * s.PlateFyMPa);
            double Lreq_top = Areq / plW;
            double Lreq_bot = Areq / plWbot;
            double topT = ConnectionSettings.PickStandardPlate(Lreq_top, Math.Max(tf, 10.0));
            double botT = ConnectionSettings.PickStandardPlate(Lreq_bot, Math.Max(tf, 10.0));

            // The weld target is min(topT−2, max(tf,6)), with the minimum fillet set by the
            // thinner of the plate and the flange. If the chosen size exceeds the plate thickness,
            // it is reselected against topT.
            double weldSize = ConnectionSettings.PickStandardWeld(
                Math.Min(topT - 2.0, Math.Max(tf, 6.0)),
                ConnectionSettings.MinFilletWeldForThickness(Math.Min(topT, tf)));
            if (weldSize > topT) weldSize = ConnectionSettings.PickStandardWeld(topT, 5.0);

            // Fillet capacity per mm is 0.75·0.6·Fexx·0.707·w. The total weld length is Tf/that,
            // and each plate gets half of it plus 30 mm, at least 1.2bf, rounded up to 10. The top
            // and bottom lengths use the same formula and so come out equal.
            double thetaW = 0.75 * 0.6 * s.WeldFexxMPa * 0.707 * weldSize;
            double wTot = Tf_N / thetaW;
            double plateLen = ConnectionSettings.RoundUpTo(Math.Max(wTot / 2.0 + 30.0, 1.2 * bf), 10.0);
            double botPlateLen = ConnectionSettings.RoundUpTo(Math.Max(wTot / 2.0 + 30.0, 1.2 * bf), 10.0);

            res.TopPlateWidthMm = plW;
            res.TopPlateLengthMm = plateLen;
            res.TopPlateThicknessMm = topT;
            res.BotPlateWidthMm = plWbot;
            res.BotPlateLengthMm = botPlateLen;
            res.BotPlateThicknessMm = botT;
            res.FlangeWeldType = "CJP به ستون + گوشه دوطرفه به بال تیر";
            res.FlangeWeldSizeMm = weldSize;

            // Plate yield is checked on the top plate's width and thickness. The weld check counts
            // two fillet lines, each 20 mm shorter than the plate.
            double Rn_yield = 0.9 * s.PlateFyMPa * plW * topT;
            double Rn_weld = thetaW * (2.0 * (plateLen - 20.0));
            double plateDCR = Tf_N / Math.Max(Rn_yield, 1.0);
            double weldDCR = Tf_N / Math.Max(Rn_weld, 1.0);
            ratio = Math.Max(ratio, Math.Max(plateDCR, weldDCR));
        }
        else if (conn == "WUFW")
        {
            res.WufwEnabled = true;

            // The access-hole height is 1.5tf rounded up to 5 and clamped to 20–50 mm. The length
            // is max(3tf, 75) rounded up to 5.
            double accessHeight = Math.Max(20.0, Math.Min(50.0, ConnectionSettings.RoundUpTo(1.5 * tf, 5.0)));
            double accessLength = ConnectionSettings.RoundUpTo(Math.Max(3.0 * tf, 75.0), 5.0);
            // The web passes when at least 60 mm remains between the two holes and flanges.
            // Flanges over 25 mm fail only for special seismic frames. The access result is
            // reported but not added to ratio.
            bool webSpaceOk = accessHeight <= 50.0 && (d - 2.0 * tf - 2.0 * accessHeight) >= 60.0;
            bool flangeOk = tf <= 25.0 || !s.IsSpecialSeismic;
            bool accessOk = webSpaceOk && flangeOk;

            res.WeldAccessHoleHeightMm = accessHeight;
            res.WeldAccessHoleLengthMm = accessLength;
            res.WeldAccessHoleOk = accessOk;

            double MprWufw = bSec.Ry * bSec.Fy * Zb;

            res.FlangeWeldType = "جوش نفوذی کامل (CJP) مستقیم بال تیر به ستون + جان جوشی (WUF-W)";
            res.FlangeWeldSizeMm = Math.Ceiling(tf);

            // The WUFW check compares the face moment with 1.15·Ry·Fy·Zb, using the full beam
            // modulus.
            double limitDCR = MfTap / Math.Max(1.15 * MprWufw, 1.0);
            ratio = Math.Max(ratio, limitDCR);
        }
        else if (conn == "BFP")
        {
            res.BfpEnabled = true;

            // The BFP plate width is max(bf, 120) rounded up to 10 mm and is shared by both flange
            // plates.
            double plWbfp = ConnectionSettings.RoundUpTo(Math.Max(bf, 120.0), 10.0);

            // حلقه‌های تودرتو (Nested Loops) برای انتخاب بهینه قطر و تعداد پیچ
            double bDiaFinal = 20.0;
            // These defaults are reported when no trial records a ratio below the initial 9.9.
            int boltCountFinal = 6;
            double plThkFinal = 12.0;
            double lbrFinal = 260.0;
            double vPitchFinal = 60.0;
            double vEdgeFinal = 30.0;
            double GoverningDCR = 9.9;
            string governingMode = "برش پیچ (Bolt Shear)";

            // The search tries diameters in ascending order, rows 2–8, and up to four thickness
            // steps each. The first trial at 0.96 or less stops the whole search; otherwise the
            // trial with the lowest ratio is kept.
            double[] boltDias = new double[] { 20, 22, 24, 27, 30 };
            bool solutionFound = false;

            foreach (var dia in boltDias)
            {
                if (solutionFound) break;

                double holeDia = dia + 2.0;
                // Diameters above 20 are skipped when the flange is narrower than 6·dia−10 (two
                // 1.5d edges plus a 3d gauge, less 10); 20 mm is always tried. For bf=150, 24 mm
                // needs 134 and is tried, while 27 mm needs 152 and is skipped.
                if (bf < (2.0 * (1.5 * dia) + 3.0 * dia - 10.0) && dia > 20.0)
                    continue;

                double vPitch = ConnectionSettings.RoundUpTo(Math.Max(3.0 * dia, 60.0), 5.0);
                double vEdge = ConnectionSettings.RoundUpTo(Math.Max(1.5 * dia, 30.0), 5.0);

                for (int rows = 2; rows <= 8 && !solutionFound; rows++)
                {
                    // Each row holds two bolts. The plate length is (rows−1)·pitch + 2·edge + 50,
                    // rounded up to 10, which is 170 mm for 20 mm bolts in 2 rows.
                    int count = 2 * rows;
                    double lbr = ConnectionSettings.RoundUpTo((rows - 1) * vPitch + 2.0 * vEdge + 50.0, 10.0);
                    // The hinge moves with the plate length, so span, shear, face moment and
                    // flange force are recomputed for each row count, with lbr in place of rbsCut.
                    double lhCheck = Math.Max(beam.Length - d_c - 2.0 * lbr, 0.5 * beam.Length);
                    double localVuTap = Math.Max(vEndEtabsN, 2.0 * MprAtColFace / lhCheck);
                    double localMfTap = Math.Max(mEndEtabsNmm, MprAtColFace + localVuTap * lbr);
                    double localTfN = localMfTap / Math.Max(d - tf, 100.0);

                    double ecombN = s.GetBoltEffectiveShearCapacityN(dia, 1, 1.0);
                    double boltShearCapN = count * ecombN;

                    // The starting thickness meets plate yield under the local flange force, with
                    // a floor of max(tf, 12).
                    double plateThkTrial = ConnectionSettings.PickStandardPlate(localTfN / Math.Max(0.9 * s.PlateFyMPa * plWbfp, 1.0), Math.Max(tf, 12.0));

                    // حلقه داخلی (Inner Convergence Loop) برای افزایش گام‌به‌گام ضخامت ورق
                    for (int iter = 0; iter < 4; iter++)
                    {
                        double Pn_plate_yield = 0.9 * s.PlateFyMPa * plWbfp * plateThkTrial;
                        // The net sections of both the plate and the beam flange remove two holes
                        // across the width, floored at 20 mm.
                        double netPlateWidth = Math.Max(plWbfp - 2.0 * holeDia, 20.0) * plateThkTrial;
                        double Pn_plate_net = 0.75 * s.PlateFuMPa * netPlateWidth;

                        double netBeamWidth = Math.Max(bf - 2.0 * holeDia, 20.0) * tf;
                        double Pn_beam_net = 0.75 * bSec.Fu * netBeamWidth;

                        // Tearout uses clear distances: edge minus half a hole (ae) and pitch
                        // minus a hole (ai), each at least 5 mm. Each bolt takes the smaller of
                        // tearout and 2.4·d·t·Fu.
                        double ae = Math.Max(vEdge - 0.5 * holeDia, 5.0);
                        double ai = Math.Max(vPitch - holeDia, 5.0);
                        double Sua_perFirst_perBolt = Math.Min(1.2 * ae * plateThkTrial * s.PlateFuMPa, 2.4 * dia * plateThkTrial * s.PlateFuMPa);
                        double Sui_perBolt = Math.Min(1.2 * ai * plateThkTrial * s.PlateFuMPa, 2.4 * dia * plateThkTrial * s.PlateFuMPa);
                        double Pn_bearP_plate = 1.5 * (Sua_perFirst_perBolt + (rows - 1) * Sui_perBolt);

                        double SubF_perFirst_perFlange = Math.Min(1.2 * ae * tf * bSec.Fu, 2.4 * dia * tf * bSec.Fu);
                        double Sui_perFlange = Math.Min(1.2 * ai * tf * bSec.Fu, 2.4 * dia * tf * bSec.Fu);
                        double Pn_bearP_beam = 1.5 * (SubF_perFirst_perFlange + (rows - 1) * Sui_perFlange);

                        double bearP_mini = Math.Min(Pn_bearP_plate, Pn_bearP_beam);

                        // Block shear uses two shear planes along the bolt line plus a tension leg
                        // sized from the edge distance. It takes the smaller of the rupture and
                        // yield forms, times 0.75.
                        double Lgv = 2.0 * ((rows - 1) * vPitch + vEdge) * plateThkTrial;
                        double Lnv = 2.0 * ((rows - 1) * vPitch + vEdge - (rows - 0.5) * holeDia) * plateThkTrial;
                        double ubs = 1.0;
                        double Lgt = Math.Max(vEdge, 30.0);
                        double Lnt = 2.0 * Math.Max(Lgt - 0.5 * holeDia, 5.0) * plateThkTrial;
                        double Pn_blockShear = Math.Min(0.6 * s.PlateFuMPa * Lnv + ubs * s.PlateFuMPa * Lnt,
                                                        0.6 * s.PlateFyMPa * Lgv + ubs * s.PlateFuMPa * Lnt);
                        double phi_bs = 0.75;
                        double blkShearCapN = phi_bs * Pn_blockShear;

                        // The governing capacity starts at bolt shear and is replaced by each
                        // smaller limit state in turn; on a tie the earlier mode is kept.
                        double governingCapN = boltShearCapN;
                        string govMode = s.IsSlipCritical ? "لغزش/برش پیچ اصطکاکی (Slip-Critical)" : "برش پیچ (Bolt Shear)";

                        if (Pn_plate_yield < governingCapN) { governingCapN = Pn_plate_yield; govMode = "تسلیم ورق بال (Plate Yield)"; }
                        if (Pn_plate_net < governingCapN) { governingCapN = Pn_plate_net; govMode = "گسیختگی مقطع خالص ورق (Plate Net Rupture)"; }
                        if (Pn_beam_net < governingCapN) { governingCapN = Pn_beam_net; govMode = "گسیختگی مقطع خالص بال تیر (Beam Net Rupture)"; }
                        if (bearP_mini < governingCapN) { governingCapN = bearP_mini; govMode = "لهیدگی/پارگی سوراخ (Bearing/Tearout)"; }
                        if (blkShearCapN < governingCapN) { governingCapN = blkShearCapN; govMode = "برش قالبی (Block Shear)"; }

                        double checkRatio = localTfN / Math.Max(governingCapN, 1.0);
                        // The best trial so far also overwrites the reported forces and
                        // VuBeam/Tf_N, which feed the web, continuity and panel-zone steps.
                        if (checkRatio < GoverningDCR)
                        {
                            GoverningDCR = checkRatio;
                            bDiaFinal = dia; boltCountFinal = count; plThkFinal = plateThkTrial;
                            lbrFinal = lbr; vPitchFinal = vPitch; vEdgeFinal = vEdge;
                            governingMode = govMode;
                            res.MfKnM = localMfTap / 1e6;
                            res.VuKn = localVuTap / 1000.0;
                            res.FlangeForceKn = localTfN / 1000.0;
                            VuBeam = localVuTap; Tf_N = localTfN;
                        }

                        if (checkRatio <= 0.96) { solutionFound = true; break; }
                        // If the governing capacity is not one that a thicker plate raises, the
                        // thickness loop ends and the next row count is tried.
                        if (governingCapN != Pn_plate_yield && governingCapN != Pn_plate_net && governingCapN != Pn_bearP_plate && governingCapN != blkShearCapN)
                            break; // حالت حاکم با افزایش ضخامت ورق حل نمی شود

                        // Steps to the next standard plate at least 2 mm thicker, up to 45 mm; the
                        // loop stops if no thicker plate is returned.
                        double thicker = ConnectionSettings.PickStandardPlate(plateThkTrial + 2.0, plateThkTrial + 2.0);
                        if (thicker <= 45.0 && thicker > plateThkTrial)
                            plateThkTrial = thicker;
                        else
                            break;
                    }
                }
            }

            // Top and bottom plates share the winning width, length and thickness; the reported
            // weld size is the plate thickness.
            res.TopPlateWidthMm = plWbfp;
            res.TopPlateLengthMm = lbrFinal;
            res.TopPlateThicknessMm = plThkFinal;
            res.BotPlateWidthMm = plWbfp;
            res.BotPlateLengthMm = lbrFinal;
            res.BotPlateThicknessMm = plThkFinal;

            res.BfpBoltCountPerFlange = boltCountFinal;
            res.BfpBoltDiaMm = bDiaFinal;
            res.BfpBoltGrade = s.BoltGradeShort;
            res.BfpBoltPitchMm = vPitchFinal;
            res.BfpBoltEdgeMm = vEdgeFinal;
            res.BfpGoverningMode = governingMode;

            res.FlangeWeldType = "جوش نفوذی کامل (CJP) ورق‌های بال به ستون + پیچ پرمقاومت به بال تیر (BFP)";
            res.FlangeWeldSizeMm = plThkFinal;

            ratio = Math.Max(ratio, GoverningDCR);
        }
        else if (conn == "RBS")
        {
            // The RBS check compares the face moment, built from the reduced modulus, with Ry·Fy
            // times the full Zb.
            double MprCapRBS = bSec.Ry * bSec.Fy * Zb;
            double rbsDCR = MfTap / Math.Max(MprCapRBS, 1.0);

            res.FlangeWeldType = "جوش نفوذی کامل (CJP) بال تیر به بال ستون";
            res.FlangeWeldSizeMm = Math.Ceiling(tf);
            ratio = Math.Max(ratio, rbsDCR);
        }
        else if (conn == "EndPlate")
        {
            res.EndPlateEnabled = true;

            // The end plate is max(bf+40, 180) wide, rounded up to 10 mm, with pg=45 and pf=75
            // fixed. pr is limited to pw−80.
            double pw = ConnectionSettings.RoundUpTo(Math.Max(bf + 40.0, 180.0), 10.0);
            double pg = 45.0;
            double pf = 75.0;
            double pr = Math.Min(pw - 80.0, Math.Max(90.0, bf * 0.55));

            // These are the lever arms of the outer bolt row (d+pg−tf/2) and the inner bolt row
            // (d−tf−pg).
            double y_col = d + pg - 0.5 * tf;
            double y_beam = d - tf - pg;

            // The 8ES layout is chosen outright when the face moment exceeds 260 kN·m.
            bool use8ES = (MfTap / 1e6) > 260.0;
            int rows = use8ES ? 8 : 4;
            int totalBolts = use8ES ? 16 : 8;

            res.EndPlateConfig = use8ES ? "8ES" : "4ES";

            double selDia = 20.0;
            double boltRatio = 9.9;

            // Each diameter of at least 20 mm overwrites selDia and boltRatio. If none reaches
            // 0.98, the last diameter in the array is reported with its ratio.
            for (int d_idx = 0; d_idx < ConnectionSettings.StandardBoltDiametersMm.Length; d_idx++)
            {
                double dia = ConnectionSettings.StandardBoltDiametersMm[d_idx];
                if (dia < 20.0) continue;

                double Ab = Math.PI * dia * dia / 4.0;
                // The shear stress per bolt feeds GetModifiedFntMPa, which gives the tensile
                // strength used for capacity 0.75·fnt·Ab.
                double Vb_single = VuBeam / totalBolts / Ab;
                double fnt = ConnectionSettings.GetModifiedFntMPa(s.BoltFntMPa, s.BoltFnvMPa, Vb_single);
                double boltCap = 0.75 * fnt * Ab;

                double ratioBolt;
                if (!use8ES)
                {
                    // The bolt tension ratio is the moment over two bolts per row times the sum of
                    // the row lever arms.
                    ratioBolt = MfTap / Math.Max(2.0 * boltCap * (y_col + y_beam), 1.0);
                }
                else
                {
                    double yr2 = y_col + pf;
                    // The extra 8ES rows sit at y_col+pf and at y_beam−pf, the latter floored at
                    // 0.3d.
                    double yr1 = Math.Max(y_beam - pf, 0.3 * d);
                    ratioBolt = MfTap / Math.Max(2.0 * boltCap * (y_col + yr2 + y_beam + yr1), 1.0);
                }

                double shearRatio = VuBeam / Math.Max(totalBolts * s.GetBoltEffectiveShearCapacityN(dia, 1, 1.0), 1.0);
                if (s.IsSlipCritical)
                {
                    // The per-bolt tension estimate, moment over rows times effective depth,
                    // reduces slip capacity through Ksc, which is floored at 0.15.
                    double TbSoln = MfTap / (rows * effectiveDepth);
                    double Ksc = s.GetSlipTensionReductionKsc(TbSoln, dia);
                    double RnVbp = totalBolts * s.GetBoltSlipCapacityN(dia, 1, 1.0) * Math.Max(Ksc, 0.15);
                    shearRatio = Math.Max(shearRatio, VuBeam / Math.Max(RnVbp, 1.0));
                }

                double checkRatio = Math.Max(ratioBolt, shearRatio);
                selDia = dia;
                boltRatio = checkRatio;
                if (checkRatio <= 0.98) break;
            }

            // A failing 4ES is redone as 8ES. This pass also applies the slip-critical reduction.
            if (!use8ES && boltRatio > 1.0)
            {
                // The fallback triggers only above 1.0, not at 0.98. The same diameter search then
                // reruns with 16 bolts and four lever arms.
                use8ES = true;
                rows = 8;
                totalBolts = 16;
                res.EndPlateConfig = "8ES";

                for (int d_idx = 0; d_idx < ConnectionSettings.StandardBoltDiametersMm.Length; d_idx++)
                {
                    double dia8 = ConnectionSettings.StandardBoltDiametersMm[d_idx];
                    if (dia8 < 20.0) continue;
                    double Ab8 = Math.PI * dia8 * dia8 / 4.0;
                    double Vb_single8 = VuBeam / totalBolts / Ab8;
                    double fnt8 = ConnectionSettings.GetModifiedFntMPa(s.BoltFntMPa, s.BoltFnvMPa, Vb_single8);
                    double bCap8 = 0.75 * fnt8 * Ab8;
                    double yr2 = y_col + pf;
                    double yr1 = Math.Max(y_beam - pf, 0.3 * d);

                    double ratioBolt8 = MfTap / Math.Max(2.0 * bCap8 * (y_col + yr2 + y_beam + yr1), 1.0);
                    double shearRatio8 = VuBeam / Math.Max(totalBolts * s.GetBoltEffectiveShearCapacityN(dia8, 1, 1.0), 1.0);
                    if (s.IsSlipCritical)
                    {
                        double TbSoln8 = MfTap / (rows * effectiveDepth);
                        double Ksc8 = s.GetSlipTensionReductionKsc(TbSoln8, dia8);
                        double RnVbp8 = totalBolts * s.GetBoltSlipCapacityN(dia8, 1, 1.0) * Math.Max(Ksc8, 0.15);
                        shearRatio8 = Math.Max(shearRatio8, VuBeam / Math.Max(RnVbp8, 1.0));
                    }
                    double check8 = Math.Max(ratioBolt8, shearRatio8);

                    selDia = dia8;
                    boltRatio = check8;
                    if (check8 <= 0.98) break;
                }
            }

            // The end-plate yield-line parameter uses beta=√(pw·pr)/2 and is raised by 35% for
            // 8ES.
            double beta = 0.5 * Math.Sqrt(pw * pr);
            double Yp = pw / 2.0 * (y_beam * (1.0 / pg + 1.0 / beta) + y_col * (1.0 / pg)) + 2.0 / pr * (y_beam * (pg + beta));
            if (use8ES) Yp *= 1.35;

            // The required thickness is √(1.11·Mf/(0.9·Fy·Yp)), picked with a 15 mm floor. Bending
            // capacity scales with t², so the ratio is (tReq/t)².
            double tplReq = Math.Sqrt(1.11 * MfTap / Math.Max(0.9 * s.PlateFyMPa * Yp, 1.0));
            double tpl = ConnectionSettings.PickStandardPlate(tplReq, 15.0);
            // The plate height is the beam depth plus 200 mm for 4ES or plus 320 mm for 8ES,
            // rounded up to 10.
            double ph = ConnectionSettings.RoundUpTo(d + (use8ES ? 320.0 : 200.0), 10.0);

            res.EndPlateWidthMm = pw;
            res.EndPlateHeightMm = ph;
            res.EndPlateThicknessMm = tpl;
            res.EndPlateBoltCount = totalBolts;
            res.EndPlateBoltDiaMm = selDia;
            res.EndPlateBoltGrade = s.BoltGradeShort;

            res.FlangeWeldType = "جوش نفوذی کامل (CJP) بال تیر به ورق انتهایی";
            res.FlangeWeldSizeMm = Math.Ceiling(tf);

            double plateBendingRatio = Math.Pow(tplReq / tpl, 2.0);
            ratio = Math.Max(ratio, Math.Max(boltRatio, plateBendingRatio));
        }
        else // ThroughDiaphragm
        {
            res.ThroughDiaphragmEnabled = true;

            // The diaphragm thickness is the larger of tf+4 and yield demand over a width of
            // max(bf+40, 140), with a 12 mm floor. The extension is max(50, bf/4) rounded up to
            // 10.
            double tDia = ConnectionSettings.PickStandardPlate(Math.Max(tf + 4.0, Tf_N / (0.9 * s.PlateFyMPa * Math.Max(bf + 40.0, 140.0))), 12.0);
            double extD = ConnectionSettings.RoundUpTo(Math.Max(50.0, 0.25 * bf), 10.0);

            res.DiaphragmThicknessMm = tDia;
            res.DiaphragmExtensionMm = extD;

            res.FlangeWeldType = "جوش نفوذی کامل (CJP) دیافراگم عبوری به ستون باکس و بال تیر";
            res.FlangeWeldSizeMm = tDia;

            // The yield check uses width bf+40 without the 140 mm floor used in sizing.
            double yieldCheck = 0.9 * s.PlateFyMPa * (bf + 40.0) * tDia;
            double yieldDCR = Tf_N / Math.Max(yieldCheck, 1.0);
            ratio = Math.Max(ratio, yieldDCR);
        }

        // ────────────────────────────────────── لایه برشی جان (Web)
        double webH = Math.Max(100.0, d - 2.0 * tf - 30.0);
        // The web plate height is d−2tf−30, at least 100. Its thickness resists shear at 0.6·Fy,
        // with a floor of max(tw, 8).
        double webT = ConnectionSettings.PickStandardPlate(VuBeam / (0.6 * s.PlateFyMPa * webH), Math.Max(tw, 8.0));
        // The height rounded down to 10 mm serves as both the plate height and the weld length.
        double vOffset = Math.Floor(webH / 10.0) * 10.0;
        double wbW = 100.0;
        double wbDia = 20.0;
        // The capacity per web bolt is the lesser of bolt shear and bearing 0.75·2.4·d·t·Fu, using
        // the thinner part and the weaker Fu. At least two bolts are used.
        double Fvw = Math.Min(s.GetBoltEffectiveShearCapacityN(wbDia, 1, 1.0), 0.75 * 2.4 * wbDia * Math.Min(webT, tw) * Math.Min(s.PlateFuMPa, bSec.Fu));
        int wbCount = Math.Max(2, (int)Math.Ceiling(VuBeam / Math.Max(Fvw, 1.0)));

        // If bolts at 60 mm pitch plus 60 mm do not fit the plate height, the diameter moves once
        // to 24 mm and the count is redone. The new count is not checked against the height again.
        if (wbCount * 60.0 + 60.0 > vOffset && wbDia < 24.0)
        {
            wbDia = 24.0;
            Fvw = Math.Min(s.GetBoltEffectiveShearCapacityN(wbDia, 1, 1.0), 0.75 * 2.4 * wbDia * Math.Min(webT, tw) * Math.Min(s.PlateFuMPa, bSec.Fu));
            wbCount = Math.Max(2, (int)Math.Ceiling(VuBeam / Math.Max(Fvw, 1.0)));
        }

        // The weld runs as two lines along the plate height.
        double wsReq = VuBeam / (2.0 * vOffset * 0.75 * 0.6 * s.WeldFexxMPa * 0.707);
        double ws = ConnectionSettings.PickStandardWeld(wsReq, ConnectionSettings.MinFilletWeldForThickness(webT));

        res.WebPlateHeightMm = vOffset;
        res.WebPlateWidthMm = wbW;
        res.WebPlateThicknessMm = webT;
        res.WebBoltCount = wbCount;
        res.WebBoltDiaMm = wbDia;
        res.WebBoltGrade = s.BoltGradeShort;
        // For WUFW the web is welded directly, so the weld is tw and the ratio uses web shear
        // yield 0.6·Fy·h·tw instead of bolts.
        res.WebWeldSizeMm = conn == "WUFW" ? Math.Ceiling(tw) : ws;

        double webRatio = conn == "WUFW"
            ? VuBeam / Math.Max(0.6 * bSec.Fy * vOffset * tw, 1.0)
            : VuBeam / Math.Max(wbCount * Fvw, 1.0);
        ratio = Math.Max(ratio, webRatio);

        // ────────────────────────────────────── ورق‌های پیوستگی ستون و دوبلر پنل جان ستون
        bool isBoxCol = cSec.Family == "BOX";
        // A box column's panel counts two webs.
        double ySpread = (isBoxCol ? 2.0 : 1.0) * tw_c;

        if (isBoxCol)
        {
            // For box columns, continuity equals the diaphragm for ThroughDiaphragm and is
            // otherwise max(tf, 10) with a 10 mm floor.
            res.ContinuityPlateMm = conn == "ThroughDiaphragm"
                ? res.DiaphragmThicknessMm
                : ConnectionSettings.PickStandardPlate(Math.Max(tf, 10.0), 10.0);
        }
        else
        {
            // A wide-flange column needs plates when the flange force exceeds flange bending
            // 5.625·Fy·tf_c² or web yield Fy·tw_c·(5k+tf) with k=tf_c+12. Plates are also needed
            // when the special seismic flange-thickness rule fails. Otherwise ContinuityPlateMm is
            // left as initialised.
            double EIf = 5.625 * cSec.Fy * tf_c * tf_c;
            double colTfMod = tf_c + 12.0;
            double t_pane = 1.0 * cSec.Fy * tw_c * (5.0 * colTfMod + tf);
            bool ssdRule = s.IsSpecialSeismic && tf_c < 0.4 * Math.Sqrt(1.8 * bf * tf * (bSec.Fy * bSec.Ry) / (cSec.Fy * cSec.Ry));

            if (Tf_N > EIf || Tf_N > t_pane || ssdRule)
            {
                res.ContinuityPlateMm = ConnectionSettings.PickStandardPlate(Math.Max(tf, 10.0), 10.0);
            }
        }

        // پنل جان ستون
        double ru_panel = Tf_N * 0.85;
        // The panel demand is 0.85 of the flange force, and capacity carries a factor of 1.0 for
        // special seismic frames and 0.9 otherwise.
        double panelFacActor = s.IsSpecialSeismic ? 1.0 : 0.9;
        double colAgT = cSec.Fy * cSec.Area;
        // The axial ratio is P/(Fy·A), and 0 when Fy·A is not positive. Up to 0.75 there is no
        // reduction; above it the factor is 1.9−1.2r, floored at 0.4. For example, r=0.9 gives
        // 0.82.
        double colStressRatio = colAgT > 0.0 ? (col.MaxAxialCompN / colAgT) : 0.0;
        double pcoMult = colStressRatio <= 0.75 ? 1.0 : Math.Max(0.4, 1.9 - 1.2 * colStressRatio);
        double phiRv = panelFacActor * 0.6 * cSec.Fy * d_c * ySpread * (1.0 + 3.0 * bf_c * tf_c * tf_c / Math.Max(d * d_c * ySpread, 1.0)) * pcoMult;

        double dweb = Math.Max(d - 2.0 * tf, 100.0);
        double dcol = Math.Max(d_c - 2.0 * tf_c, 100.0);
        // For special seismic frames, the panel thickness must be at least (beam web depth +
        // column web depth)/90.
        double panelZoneReq = (dweb + dcol) / 90.0;
        double doublerT = 0.0;

        if (ru_panel > phiRv)
        {
            // The panel thickness is scaled up by demand/capacity, and the existing thickness is
            // subtracted to give the doubler.
            double reqCoverPanel = ySpread * (ru_panel / Math.Max(phiRv, 1.0));
            doublerT = Math.Max(doublerT, (reqCoverPanel - ySpread));
        }
        if (s.IsSpecialSeismic && tw_c < panelZoneReq)
        {
            double specialPanelDbl = panelZoneReq - tw_c;
            doublerT = Math.Max(doublerT, specialPanelDbl);
        }

        // Doublers of 0.5 mm or less are ignored; larger ones are picked with an 8 mm floor.
        if (doublerT > 0.5)
        {
            res.DoublerPlateMm = ConnectionSettings.PickStandardPlate(doublerT, 8.0);
        }

        // DCR is rounded to three decimals, but the pass test uses the unrounded ratio against
        // 1.02.
        res.DCR = Math.Round(ratio, 3);
        res.Passed = ratio <= 1.02;
        res.Note = res.Passed
            ? "طراحی اتصال گیردار مطابق مبحث ۱۰ بند ۱۰-۳-۷ جوابگو است."
            : "نیاز به بازبینی مقطع تیر/ستون یا ارتقای جزئیات اتصال (D/C > 1.0).";

        return res;
    }
}
