/*
 * Sizes the connection plates of braced frames from a flat list of frame members, producing one
 * result per designed brace end and one per X-brace crossing. DesignAll finds the braces, the
 * column end points and the beams, then maps each joint key to the brace ends that meet there. For
 * each brace end it picks one of four cases: a crossing splice, a beam connection (chevron, EBF or
 * corner), or a corner gusset at a column or free end. An optional second pass finds braces that
 * cross mid-length and adds splices there. DesignEnd and DesignMidSpanXBraceSplice do the sizing.
 * The sequence counter and the set of spliced keys are shared by both passes, so Ids run without
 * gaps and no crossing is spliced twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Gusset plate and lateral-support force model for concentrically braced frames (informative, OCBF/SCBF).
/// </summary>
public static class GussetPlateDesigner
{
    /// <summary>
    /// Returns an empty list when there are no braces. Otherwise results are appended in the order
    /// they are found, and each gets Id "GP-" plus the running counter.
    /// </summary>
    public static List<GussetPlateResult> DesignAll(
        List<SteelFrameInfo> members,
        Dictionary<string, SteelSectionInfo> sections,
        ConnectionSettings settings)
    {
        var gussets = new List<GussetPlateResult>();
        var braces = members.Where(m => m.IsBrace).ToList();

        if (braces.Count == 0)
        return gussets;

        // A brace end whose key string matches a column end is treated as a column connection, and
        // no beam search is done for it. Matching depends only on identical key strings from
        // MakeJointKey.
        var columnJoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in members.Where(m => m.IsColumn))
        {
            columnJoints.Add(ModelReader.MakeJointKey(c.X1, c.Y1, c.Z1));
            columnJoints.Add(ModelReader.MakeJointKey(c.X2, c.Y2, c.Z2));
        }

        var beams = members.Where(m => m.IsBeam).ToList();

//نگاشت مکان بریس ها در گره ها را بدست می آورد
        var jointMap = new Dictionary<string, List<SteelFrameInfo>>(StringComparer.OrdinalIgnoreCase);
        // Both end keys of every brace are added here, before the section check below. A brace
        // with an unknown section still counts toward braceCount at its neighbours' joints.
        foreach (var br in braces)
        {
            string k1 = ModelReader.MakeJointKey(br.X1, br.Y1, br.Z1);
            string k2 = ModelReader.MakeJointKey(br.X2, br.Y2, br.Z2);
            AddToMap(jointMap, k1, br);
            AddToMap(jointMap, k2, br);
        }

        // The counter is shared with the second pass and increases only when a result is added.
        int seq = 0;
        // Shared by both passes. A crossing key spliced here blocks a second splice at the same
        // key in the X-brace pass, and the reverse also holds.
        var splicedJoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var br in braces)
        {

            SteelSectionInfo secInfo;
            // A brace whose section name is not in the dictionary gets no result at either end.
            if (!sections.TryGetValue(br.SectionName, out secInfo))
                continue;

            double dX = br.X2 - br.X1;
            double dY = br.Y2 - br.Y1;
            double dZ = br.Z2 - br.Z1;
//زاویه بریس نسبت به افق
            double planLen = Math.Sqrt(dX * dX + dY * dY);
            // Angle from horizontal in degrees. Plan length is floored at 1, so a vertical brace
            // gives about 90. Example: dX=3000, dY=0, dZ=4000 gives atan2(4000, 3000), about
            // 53.1°.
            double angleDeg = Math.Atan2(Math.Abs(dZ), Math.Max(planLen, 1.0)) * 180.0 / Math.PI;

            //هر بریس در دو طرف جفت می شود
            for (int end = 0; end < 2; end++)
            {
                string jointId = end == 0 ? br.Point1 : br.Point2;
                double x = end == 0 ? br.X1 : br.X2;
                double y = end == 0 ? br.Y1 : br.Y2;
                double z = end == 0 ? br.Z1 : br.Z2;
                string jointKey = ModelReader.MakeJointKey(x, y, z);

                // اگر مهاربند به ستون گره زده باشد
                bool onColumn = columnJoints.Contains(jointKey);
                SteelFrameInfo hostBeam = onColumn
                    ? null
                    : FindHostBeam(x, y, z, beams);

                List<SteelFrameInfo> joined;
                // The key is always in the map because every brace end was added above, so the
                // count is at least 1 and includes this brace.
                int braceCount = jointMap.TryGetValue(jointKey, out joined) ? joined.Count : 1;

                // Two or more brace ends at one coordinate key, with neither a column nor a beam
                // there, form a crossing node. It is spliced once per key.
                if (!onColumn && hostBeam == null && braceCount >= 2)//بریس وسط تا ستون نیست و به تیر هم گره ندارد بلکه در نقطه تقاطع با همدیگر وصله شده اند
                {//وصله میانه X

                    // When splicing is off, or the key was already spliced, this end gets no
                    // result at all, and the loop moves on to the next end.
                    if (!settings.DesignMidBraceSplice || splicedJoints.Contains(jointKey))
                        continue;

                    splicedJoints.Add(jointKey);
                    seq += 1;
                    gussets.Add(DesignMidSpanXBraceSplice(seq, br, secInfo,
                        jointId, x, y, z, angleDeg, settings));
                }
                else if (!onColumn && hostBeam != null)
                {
                    // 3) اتصال مهاربند به تیر
                    SteelSectionInfo hbSec;
                    // hbSec stays null if the beam's section is missing. DesignEnd then uses an 8
                    // mm default web for the EBF stiffener.
                    sections.TryGetValue(hostBeam.SectionName, out hbSec);

                    // Two or more brace ends on one beam point are checked first, so they become a
                    // chevron connection even when the EBF setting is on.
                    if (braceCount >= 2)//این شرط اعمال گوشه دو بریس ساده و شرط قرار گیری بریس 7 و 8  
                    {
                        // 3a) بریس 7/8 شِورون (Chevron / V / Inverted-V)
                        seq += 1;
                        gussets.Add(DesignEnd(seq, br, secInfo,
                            jointId, x, y, z, angleDeg,
                            "ChevronBeamGusset", "اتصال مهاربند ۷ و ۸ به تیر (Chevron)",
                            hostBeam, hbSec, settings));
                    }
                    else if (settings.DesignEbfBraceConnections)
                    {
                        // 3b) مهاربند EBF به تیر پیوند
                        seq += 1;
                        gussets.Add(DesignEnd(seq, br, secInfo,
                            jointId, x, y, z, angleDeg,
                            "EbfBraceConnection", "اتصال مهاربند واگرا EBF به تیر پیوند",
                            hostBeam, hbSec, settings));
                    }
                    else
                    {
                        // 3c) مهاربند OCBF/SCBF به تیر (مطابق مبحث دهم)
                        seq += 1;
                        gussets.Add(DesignEnd(seq, br, secInfo,
                            jointId, x, y, z, angleDeg,
                            "CornerGusset", "اتصال کنج مهاربند (Corner Gusset)",
                            hostBeam, hbSec, settings));
                    }
                }
                else
                {
                    // اتصال به ستون
                    seq += 1;
                    // Also reached when an end has no column, no host beam and only one brace.
                    // Such an end is still designed as a corner gusset with no host beam.
                    gussets.Add(DesignEnd(seq, br, secInfo,
                        jointId, x, y, z, angleDeg,
                        "CornerGusset", "اتصال کنج مهاربند (Corner Gusset)",
                        null, null, settings));
                }
            }
        }

        // مهاربند ضربدری (X-Brace): بریس تکی ممتد + بریس قطع شده با وصله میانه
        #region X
        if (settings.DesignMidBraceSplice)
        {
            // Each unordered pair of braces is tested once.
            for (int i = 0; i < braces.Count; i++)
                for (int j = i + 1; j < braces.Count; j++)
                {
                    double ix, iy, iz;
                    if (!TryFindInteriorCrossing(braces[i], braces[j], out ix, out iy, out iz))
                        continue;

                    string splKey = ModelReader.MakeJointKey(ix, iy, iz);
                    if (splicedJoints.Contains(splKey))
                        continue;

                    // The key is recorded before the section lookup. If braces[i] has no section,
                    // the crossing is skipped and never retried through another pair.
                    splicedJoints.Add(splKey);

                    // braces[i] supplies the section, angle, story and name used for the whole
                    // splice.
                    SteelFrameInfo rep = braces[i];
                    SteelSectionInfo repSec;
                    if (!sections.TryGetValue(rep.SectionName, out repSec))
                        continue;

                    double dxr = rep.X2 - rep.X1, dyr = rep.Y2 - rep.Y1, dzr = rep.Z2 - rep.Z1;
                    double planLen = Math.Sqrt(dxr * dxr + dyr * dyr);
                    double angleDeg = Math.Atan2(Math.Abs(dzr), Math.Max(planLen, 1.0))
                                      * 180.0 / Math.PI;
                    seq += 1;
                    gussets.Add(DesignMidSpanXBraceSplice(seq, rep, repSec,
                        "X-" + rep.UniqueName + "/" + braces[j].UniqueName,
                        ix, iy, iz, angleDeg, settings));
                }
        }
        #endregion

        return gussets;
    }

    /// <summary>
    /// Creates the list the first time a key is seen, so later brace ends at the same key share one
    /// list.
    /// </summary>
    private static void AddToMap(Dictionary<string, List<SteelFrameInfo>> map, string key, SteelFrameInfo br)
    {
        List<SteelFrameInfo> list;
        if (!map.TryGetValue(key, out list))
        {
            list = new List<SteelFrameInfo>();
            map[key] = list;
        }
        list.Add(br);
    }

    /// <summary>نزدیک\u200Cترین تیر افقی به نقطه اتصال (اگر وجود داشته باشد)</summary>
    private static SteelFrameInfo FindHostBeam(double x, double y, double z, List<SteelFrameInfo> beams)
    {
        // Returns the first beam in list order that passes every test, not the closest one.
        for (int i = 0; i < beams.Count; i++)
        {
            SteelFrameInfo b = beams[i];
            // At least one beam end must lie within 150 of the point's elevation.
            if (Math.Abs(b.Z1 - z) > 150 && Math.Abs(b.Z2 - z) > 150)
                continue;

            double dx = b.X2 - b.X1;
            double dy = b.Y2 - b.Y1;
            double len2 = dx * dx + dy * dy;
            // Skips beams shorter than about 14.1 in plan, such as near-vertical members. This
            // also keeps the division by len2 below away from zero.
            if (len2 < 200)
                continue;

            // t is the plan projection of the point onto the beam, where 0 is the first end and 1
            // the second. Example: for a beam (0,0)–(6000,0) and a point (3000,100), t=0.5 and
            // d=100, so the beam is the host. For a point (200,0), t is about 0.033, so the beam
            // is rejected and points near beam ends are left to the column case.
            double t = ((x - b.X1) * dx + (y - b.Y1) * dy) / len2;
            if (t < 0.05 || t > 0.95)
                continue;

            double px = b.X1 + t * dx;
            double py = b.Y1 + t * dy;
            double d = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            if (d <= 180)
                return beams[i];
        }
        return null;
    }

    /// <summary>تقاطع داخلی بین دو بریس (نه در گره پایانی) + هم\u200Cزمانی ارتفاع</summary>
    private static bool TryFindInteriorCrossing(SteelFrameInfo a, SteelFrameInfo b, out double ix, out double iy, out double iz)
    {
        // The outputs are zero whenever false is returned.
        ix = iy = iz = 0;

        double aZmin = Math.Min(a.Z1, a.Z2), aZmax = Math.Max(a.Z1, a.Z2);
        double bZmin = Math.Min(b.Z1, b.Z2), bZmax = Math.Max(b.Z1, b.Z2);
        // The elevation ranges of the two braces must overlap, allowing 100 of slack.
        if (aZmax < bZmin - 100 || bZmax < aZmin - 100)
            return false;

        double dx1 = a.X2 - a.X1, dy1 = a.Y2 - a.Y1, dz1 = a.Z2 - a.Z1;
        double dx2 = b.X2 - b.X1, dy2 = b.Y2 - b.Y1, dz2 = b.Z2 - b.Z1;
        double ox = a.X1 - b.X1, oy = a.Y1 - b.Y1, oz = a.Z1 - b.Z1;

        // These terms set up the closest points between the two infinite lines through the braces.
        // A denominator near zero means the lines are parallel, and the method rejects them.
        double A = dx1 * dx1 + dy1 * dy1 + dz1 * dz1;
        double B = dx2 * dx2 + dy2 * dy2 + dz2 * dz2;
        double C = dx1 * dx2 + dy1 * dy2 + dz1 * dz2;
        double D = dx1 * ox + dy1 * oy + dz1 * oz;
        double E = dx2 * ox + dy2 * oy + dz2 * oz;
        double denom = A * B - C * C;
        if (Math.Abs(denom) < 1e-3)
            return false;

        // t1 and t2 are the parameters of the closest points along a and b.
        double t1 = (C * E - B * D) / denom;
        double t2 = (A * E - C * D) / denom;

        // Only crossings within the middle 60% of both braces count, so shared end joints never
        // qualify.
        if (t1 < 0.2 || t1 > 0.8 || t2 < 0.2 || t2 > 0.8)
            return false;

        double p1x = a.X1 + t1 * dx1, p1y = a.Y1 + t1 * dy1, p1z = a.Z1 + t1 * dz1;
        double p2x = b.X1 + t2 * dx2, p2y = b.Y1 + t2 * dy2, p2z = b.Z1 + t2 * dz2;

        double gap = Math.Sqrt((p1x - p2x) * (p1x - p2x) +
                               (p1y - p2y) * (p1y - p2y) +
                               (p1z - p2z) * (p1z - p2z));
        // The lines must pass within 120 of each other. The crossing point is reported as the
        // midpoint of the two closest points.
        if (gap > 120)
            return false;

        ix = 0.5 * (p1x + p2x);
        iy = 0.5 * (p1y + p2y);
        iz = 0.5 * (p1z + p2z);
        return true;
    }
    private static GussetPlateResult DesignEnd(
        int seq, SteelFrameInfo br, SteelSectionInfo bSec,
        string jointId, double x, double y, double z, double angleDeg,
        string category, string categoryFa,
        SteelFrameInfo hostBeam, SteelSectionInfo hostBeamSec, ConnectionSettings s)
    {
        // Floors: area 1500, a non-positive radius becomes 30, and a minimum radius below 15
        // becomes 25.
        double area = Math.Max(bSec.Area, 1500.0);
        double rMin = Math.Min(bSec.R22 > 0 ? bSec.R22 : 30.0, bSec.R33 > 0 ? bSec.R33 : 30.0);
        if (rMin < 15) rMin = 25.0;
        // Expected tensile yield Ry·Fy·Ag, in N when inputs are in mm and MPa.
        double texp = bSec.Ry * bSec.Fy * area;
        double lEff = br.Length;
        // K=1 over the full member length. Fcr follows the column curve with a threshold of 2.25
        // on Ry·Fy/Fe, and pcrExp scales it by 1.14·Ag.
        double kl = 1.0 * lEff / rMin;
        double Fe = Math.PI * Math.PI * bSec.E / (kl * kl);
        double lambdaY = bSec.Ry * bSec.Fy / Fe;
        double Fcr = lambdaY <= 2.25
            ? Math.Pow(0.658, lambdaY) * bSec.Ry * bSec.Fy
            : 0.877 * Fe;
        double pcrExp = 1.14 * Fcr * area;

        double puD = Math.Max(br.MaxAxialCompN, br.MaxAxialTensN);//نیرو های محوری در پلان

        // OCBF: مقاومت مورد انتظار عضو مهاربند ضربدری
        // SCBF/EBF: مقاومت اتصال
           double puFinal;
        // EBF demand is the greater of puD, 1.25·Ry·puD and 0.75·texp, capped at 1.1·texp, and the
        // cap also applies to puD. Example: texp=1000 kN, puD=400 kN, Ry=1.15 gives max(575,
        // 750)=750 kN.
        if (category == "EbfBraceConnection")
        {
           double puFromRy = puD * 1.25 * bSec.Ry;
           double high = Math.Max(puFromRy, 0.75 * texp);
           puFinal = Math.Min(Math.Max(puD, high), 1.1 * texp);
        }
        else
        {
            // Example for the non-special branch: texp=1000 and puD=300 give min(1000, max(375,
            // 500))=500, then max(300, 500)=500.
            puFinal = s.IsSpecialSeismic
            ? Math.Max(puD, texp)
            : Math.Max(puD, Math.Min(texp, Math.Max(puD * 1.25, 0.5 * texp)));
        }
        double wBr = Math.Max(Math.Max(bSec.Width, bSec.Depth), 100.0);
        // Uses the thinner of flange and web, floored at 6.
        double tFlange = Math.Max(Math.Min(bSec.Tf, bSec.Tw), 6.0);

        double wWeld = ConnectionSettings.PickStandardWeld(//standardization of parameter
            Math.Max(6.0, Math.Min(tFlange, 12.0)),
            ConnectionSettings.MinFilletWeldForThickness(tFlange));
        // Design strength per unit length of one fillet line: φ0.75 × 0.6·Fexx × 0.707 × leg.
        double unitStrength = 0.75 * 0.6 * s.WeldFexxMPa * 0.707 * wWeld;
        // The weld length assumes four weld lines sharing puFinal and is never less than 1.2 times
        // the brace width.
        double ldw = ConnectionSettings.RoundUpTo(Math.Max(puFinal / Math.Max(4.0 * unitStrength, 1.0), 1.2 * wBr), 10.0);

        // Whitmore width spreads at 30° on each side over the weld length. Example: wBr=200 and
        // ldw=300 give 200 + 600·0.577, about 546.4.
        double wit = wBr + 2.0 * ldw * Math.Tan(30.0 * Math.PI / 180.0);

        // If no table thickness is at least 10, these defaults stay: ratio 9.9 fails and phiPn is
        // 0.
        double tP = 10.0, ratio = 9.9, phiPn = 0;
        for (int i = 0; i < ConnectionSettings.StandardPlateThicknessesMm.Length; i++)
        {
            double t = ConnectionSettings.StandardPlateThicknessesMm[i];
            if (t < 10.0)//پیش فرض ۱۰ میلی متر برای ورق گاست 
                continue;

            double rn = 0.9 * s.PlateFyMPa * wit * t;
            // The SCBF 2t clearance lengthens the unbraced plate length. Non-special frames and
            // EBF connections use 0.35·wBr, with 150 as a minimum.
            double t2 = (s.IsSpecialSeismic && category != "EbfBraceConnection") ? 2.0 * t : 0.0;
            double llong = Math.Max(150.0, t2 + 0.35 * wBr);
            double rr = t / Math.Sqrt(12.0);
            double kll = 0.65 * llong / rr;
            // The constant divided by kll² gives the elastic buckling stress used in the same
            // 2.25-threshold curve as the brace.
            double ph = 1.9739208802178716E+06 /*پای دو */ / (kll * kll); //محاسبات کمانش
            double fcrg = s.PlateFyMPa / ph <= 2.25
                ? Math.Pow(0.658, s.PlateFyMPa / ph) * s.PlateFyMPa
                : 0.877 * ph;
            double pn = 0.9 * fcrg * wit * t;

            double ratio1 = puFinal / Math.Max(rn, 1.0);
            double ratio2 = pcrExp / Math.Max(pn, 1.0);
            // The governing ratio is the larger of demand over Whitmore yield and expected brace
            // compression over plate buckling.
            double r = Math.Max(ratio1, ratio2);

            // Values are stored on every pass. The first thickness with r ≤ 0.95 stops the loop,
            // and otherwise the last table entry is reported with its ratio.
            tP = t;
            ratio = r;
            phiPn = pn;

            if (r <= 0.95) break;
        }

        double clear2t = (s.IsSpecialSeismic && category != "EbfBraceConnection") ? 2.0 * tP : 0.0;

        double thetaRad = angleDeg * Math.PI / 180.0;
        // Floors of 0.35 keep both plate dimensions from collapsing for very flat or very steep
        // braces.
        double cosT = Math.Max(Math.Cos(thetaRad), 0.35);
        double sinT = Math.Max(Math.Sin(thetaRad), 0.35);
        double lLong = ConnectionSettings.RoundUpTo((ldw + clear2t + 60.0) * cosT + 0.6 * wBr * sinT + 80.0, 20.0);
        double lShort = ConnectionSettings.RoundUpTo((ldw + clear2t + 60.0) * sinT + 0.6 * wBr * cosT + 80.0, 20.0);
        if (category == "ChevronBeamGusset")
        {
            // Chevron plates are lengthened by 1.45 times, to at least 500.
            lLong = ConnectionSettings.RoundUpTo(Math.Max(lLong * 1.45, 500.0), 20.0);
        }

        double gp = category == "ChevronBeamGusset" ? lLong : Math.Max(lLong, lShort);

        // The chevron interface force is the vector sum of the horizontal component
        // (texp+0.3·pcrExp)·cosθ and the vertical component (texp−0.3·pcrExp)·sinθ. Other
        // categories use puFinal.
        double rDisp = category == "ChevronBeamGusset"
            ? Math.Sqrt(Math.Pow((texp + 0.3 * pcrExp) * cosT, 2) + Math.Pow((texp - 0.3 * pcrExp) * sinT, 2))
            : puFinal;

        // The required leg is 1.25 times the force over two weld lines of length gp at the same
        // unit strength per mm of leg.
        double interfaceWeld = ConnectionSettings.PickStandardWeld(
            1.25 * rDisp / Math.Max(2.0 * gp * 0.75 * 0.6 * s.WeldFexxMPa * 0.707, 1.0),
            ConnectionSettings.MinFilletWeldForThickness(tP));

        double ebfStiffT = 0.0;
        if (category == "EbfBraceConnection")
        {
            // The stiffener request is the larger of 0.75 times the beam web and 10. A missing
            // beam section uses an 8 mm web.
            double beamTw = hostBeamSec != null ? Math.Max(hostBeamSec.Tw, 6.0) : 8.0;
            ebfStiffT = ConnectionSettings.PickStandardPlate(Math.Max(0.75 * beamTw, 10.0), 10.0);
        }

        string note;
        if (category == "ChevronBeamGusset")
        {
            note = "اتصال مهاربند ۷ و ۸ به تیر (Chevron) با کنترل نیروی نامتعادل قائم (Texp-0.3Pcr)·sinθ، ویتمور، تورنتون و ناحیه آزاد 2t=" + clear2t.ToString("F0") + "mm طراحی شد.";
        }
        else if (category == "EbfBraceConnection")
        {
            note = "اتصال مهاربند واگرا (EBF) به تیر پیوند با ورق سخت\u200Cکننده تمام\u200Cارتفاع انتهای پیوند PL" + ebfStiffT.ToString("F0") + " مطابق مبحث ۱۰ بند ۱۰-۳-۵ طراحی شد.";
        }
        else
        {
            note = s.IsSpecialSeismic
                ? "ورق گاست کنج با عرض مؤثر ویتمور، کمانش تورنتون و ناحیه آزاد 2t=" + clear2t.ToString("F0") + "mm (SCBF) طراحی شد."
                : "ورق گاست کنج با عرض مؤثر ویتمور و کمانش تورنتون (OCBF) طراحی شد.";
        }
        // The plate was sized to 0.95, but it passes up to 1.02. Forces are converted from N to
        // kN.
        return new GussetPlateResult
        {
            Id = "GP-" + seq,
            Story = br.Story,
            JointId = jointId,
            X = x,
            Y = y,
            Z = z,
            BraceUniqueName = br.UniqueName,
            BraceSection = br.SectionName,
            BraceAngleDeg = Math.Round(angleDeg, 1),
            ConnectionCategory = category,
            ConnectionCategoryFa = categoryFa,
            EbfStiffenerThicknessMm = ebfStiffT,
            SplicePlateSummary = "",
            PuDemandKn = puFinal / 1000.0,
            TexpKn = texp / 1000.0,
            PcrExpKn = pcrExp / 1000.0,
            GussetThicknessMm = tP,
            GussetWidthMm = lLong,
            GussetHeightMm = lShort,
            WhitmoreWidthMm = Math.Round(wit, 1),
            ThorntonPhiPnKn = phiPn / 1000.0,
            Clearance2tMm = clear2t,
            BraceWeldLengthMm = ldw,
            BraceWeldSizeMm = wWeld,
            InterfaceWeldSizeMm = interfaceWeld,
            DCR = Math.Round(ratio, 3),
            Passed = ratio <= 1.02,
            Note = note
        };
    }
    // Mid-Span X-Brace Splice — Plate-to-Plate Connection
    private static GussetPlateResult DesignMidSpanXBraceSplice(
        int seq, SteelFrameInfo br, SteelSectionInfo bSec,
        string jointId, double x, double y, double z, double angleDeg,
        ConnectionSettings s)
    {
        // Uses the same area and width floors as DesignEnd.
        double area = Math.Max(bSec.Area, 1500.0);   // mm²
        double wBr = Math.Max(Math.Max(bSec.Width, bSec.Depth), 100.0);
        double tBr = Math.Max(Math.Min(bSec.Tf, bSec.Tw), 6.0);

        // Demand: SCBF: RyAg fy ، OCBF: 0.75RyAg fy
        double tension = bSec.Ry * bSec.Fy * area;
        double puD = Math.Max(br.MaxAxialCompN, br.MaxAxialTensN);
        // Special frames use the full expected tension Ry·Fy·Ag. Otherwise the floor is 0.75 of
        // it.
        double pu = s.IsSpecialSeismic
            ? Math.Max(puD, tension)
            : Math.Max(puD, 0.75 * tension);

        // The plate is 40 wider than the brace, with 140 as a minimum.
        double wPl = ConnectionSettings.RoundUpTo(Math.Max(wBr + 40.0, 140.0), 10.0);

        double aFactor = 1.8;
        // aFactor is used both for sizing here and for capacity below, so the chosen plate's ratio
        // comes only from the thickness step and the weld.
        double tPl = ConnectionSettings.PickStandardPlate(
            pu / Math.Max(aFactor * s.PlateFyMPa * wPl, 1.0), 10.0);

        // The minimum weld follows the thinner of the plate and the brace.
        double wweld = ConnectionSettings.PickStandardWeld(
            Math.Max(6.0, Math.Min(tBr, 12.0)),
            ConnectionSettings.MinFilletWeldForThickness(Math.Min(tPl, tBr)));
        double qw = 0.75 * 0.6 * s.WeldFexxMPa * 0.707 * wweld; // N/mm

        // طول جوش
        double lWeld = ConnectionSettings.RoundUpTo(Math.Max(pu / Math.Max(4.0 * qw, 1.0), 1.2 * wBr), 10.0);

        // طول کلی صفحه: دو طرف جوش + 40 میلی\u200Cمتر هوا + عرض بریس
        double lPl = ConnectionSettings.RoundUpTo(2.0 * lWeld + wBr + 40.0, 20.0);

        // ظرفیت و نسبت تقاضا/ظرفیت
        double phiPnPl = aFactor * s.PlateFyMPa * wPl * tPl;
        double phiPnWeld = 4.0 * lWeld * qw;
        // The lesser of plate and weld capacity governs. Example: pu=500 kN, plate 900 kN, weld
        // 600 kN gives a ratio of 0.833.
        double ratio = pu / Math.Max(Math.Min(phiPnPl, phiPnWeld), 1.0);

        string splice = "2×PL" + (int)wPl + "×" + (int)lPl + "×" + (int)tPl + " (aw=" + (int)wweld + ")";
        string note = "وصله میانه مهاربند ضربدری (یک مهاربند ممتد و مهاربند متقاطع وصله\u200Cشده با " + splice +
                      ") مطابق مبحث ۱۰ بند ۱۰-۳-۴ طراحی شد.";

        // No compression or clearance check is made here, so those fields are 0. The width field
        // carries the plate length along the brace.
        return new GussetPlateResult
        {
            Id = "GP-" + seq,
            Story = br.Story,
            JointId = jointId,
            X = x,
            Y = y,
            Z = z,
            BraceUniqueName = br.UniqueName,
            BraceSection = br.SectionName,
            BraceAngleDeg = Math.Round(angleDeg, 1),
            ConnectionCategory = "MidSpanXBraceSplice",
            ConnectionCategoryFa = "وصله میانه مهاربند ضربدری (Mid-Span X-Splice)",
            EbfStiffenerThicknessMm = 0.0,
            SplicePlateSummary = splice,
            PuDemandKn = pu / 1000.0,
            TexpKn = tension / 1000.0,
            PcrExpKn = 0.0,
            GussetThicknessMm = tPl,
            GussetWidthMm = lPl,     // L_PL (در امتداد بریس)
            GussetHeightMm = wPl,    // w_PL (در امتداد ورق)
            WhitmoreWidthMm = wPl,
            ThorntonPhiPnKn = phiPnPl / 1000.0,
            Clearance2tMm = 0.0,
            BraceWeldLengthMm = lWeld,
            BraceWeldSizeMm = wweld,
            InterfaceWeldSizeMm = wweld,
            DCR = Math.Round(ratio, 3),
            Passed = ratio <= 1.02,
            Note = note
        };
    }
}
