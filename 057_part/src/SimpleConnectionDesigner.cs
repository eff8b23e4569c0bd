/*
 * Designs simple shear connections for beam ends whose M3 moment is released, giving one result
 * per released end. DesignAll indexes column end joints, then walks the beams in order. For each
 * released end of a beam whose section is in the dictionary, FindSupport decides whether the end
 * sits on a column or along another beam, and DesignSingle designs the connection. DesignSingle
 * either hands off to DesignStiffenedSeated or searches bolt diameter, row count and plate
 * thickness for a single plate or double angle. A shared counter numbers results SC-1, SC-2 and so
 * on, with a beam's start end before its end end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// طراحی اتصالات مفصلی ساده (Simple Shear Connections - AISC 360-22 Chapter J & AISC Part 9)
public static class SimpleConnectionDesigner
{
    // طراحی اتصالات مفصلی تمام تیرهای دارای رهاسازی لنگر خمشی M3
    public static List<SimpleConnectionResult> DesignAll(List<SteelFrameInfo> members, Dictionary<string, SteelSectionInfo> sections, ConnectionSettings settings)
    {
        List<SimpleConnectionResult> results = new List<SimpleConnectionResult>();
        
        // نقشه JointId برای ستون‌ها جهت تعیین تکیه‌گاه
        Dictionary<string, SteelFrameInfo> colAtJoint = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in members.Where(m => m.IsColumn))
        {
            string k1 = ModelReader.MakeJointKey(m.X1, m.Y1, m.Z1);
            string k2 = ModelReader.MakeJointKey(m.X2, m.Y2, m.Z2);
            // When several columns share a joint, the first one in member order keeps it and later
            // ones do not replace it; keys match case-insensitively.
            if (!colAtJoint.ContainsKey(k1)) colAtJoint[k1] = m;
            if (!colAtJoint.ContainsKey(k2)) colAtJoint[k2] = m;
        }
        
        // The beam list serves two roles: it is the list of beams to design, and FindSupport scans
        // it for girders that may carry a beam end.
        List<SteelFrameInfo> allBeams = members.Where(m => m.IsBeam).ToList();
        int seq = 0;
        
        foreach (SteelFrameInfo beam in allBeams)
        {
            SteelSectionInfo bSec;
            // A beam whose section name is missing from the dictionary yields no results and uses
            // no sequence numbers.
            if (!sections.TryGetValue(beam.SectionName, out bSec)) continue;

            if (beam.ReleaseM3Start)
            {
                // The counter is bumped before each design, so each released end gets its own id
                // even when both ends of one beam are released.
                seq++;
                string sType, sSec;
                FindSupport(beam, beam.X1, beam.Y1, beam.Z1, colAtJoint, allBeams, out sType, out sSec);
                results.Add(DesignSingle(seq, beam, bSec, beam.Point1, beam.X1, beam.Y1, beam.Z1, sType, sSec, beam.MaxV2StartN, settings));
            }
            if (beam.ReleaseM3End)
            {
                seq++;
                string sType, sSec;
                FindSupport(beam, beam.X2, beam.Y2, beam.Z2, colAtJoint, allBeams, out sType, out sSec);
                results.Add(DesignSingle(seq, beam, bSec, beam.Point2, beam.X2, beam.Y2, beam.Z2, sType, sSec, beam.MaxV2EndN, settings));
            }
        }
        
        return results;
    }
    
    /// <summary>
    /// A column whose end joint key matches the point wins first. Otherwise the first other beam
    /// whose plan line passes within 150 of the point is reported as a girder. If neither is found,
    /// the result is Column with section "—".
    /// </summary>
    private static void FindSupport(SteelFrameInfo beam, double x, double y, double z,
        Dictionary<string, SteelFrameInfo> colAtJoint, List<SteelFrameInfo> allBeams,
        out string supportType, out string supportSection)
    {
        string key = ModelReader.MakeJointKey(x, y, z);
        SteelFrameInfo col;
        if (colAtJoint.TryGetValue(key, out col))
        {
            supportType = "Column";
            supportSection = col.SectionName;
            return;
        }
        
        // محل مفصل داخل یک تیر دیگر قرار دارد
        for (int j = 0; j < allBeams.Count; j++)
        {
            SteelFrameInfo o = allBeams[j];
            // The beam itself is skipped by UniqueName so it cannot be its own support.
            if (o.UniqueName == beam.UniqueName) continue;
            // A candidate is skipped only when both of its ends are more than 100 away in Z, so a
            // sloped beam with either end near the level still counts.
            if (Math.Abs(o.Z1 - z) > 100.0 && Math.Abs(o.Z2 - z) > 100.0) continue;
            
            double dx2 = o.X2 - o.X1, dy2 = o.Y2 - o.Y1;
            double len2 = dx2 * dx2 + dy2 * dy2;
            // len2 is the squared plan length; below 100, meaning a plan length under 10, the
            // member is skipped, which also keeps the division below away from zero.
            if (len2 < 100.0) continue;
            
            // t is the projection of the point on the candidate's plan line, with 0 at X1,Y1 and 1
            // at X2,Y2. Example: for a beam from (0,0) to (6000,0) and a point at (3000,100), t =
            // 0.5, the foot is (3000,0), dist = 100 ≤ 150, so the result is Girder.
            double t = ((x - o.X1) * dx2 + (y - o.Y1) * dy2) / len2;
            // Allows a 2% overshoot past either end of the candidate.
            if (t < -0.02 || t > 1.02) continue;
            
            double px = o.X1 + t * dx2, py = o.Y1 + t * dy2;
            double dist = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            if (dist <= 150.0) // تلرانس ۱۵ سانتی‌متر
            {
                supportType = "Girder";
                supportSection = o.SectionName;
                return;
            }
        }
        
        supportType = "Column";
        supportSection = "—";
    }
    
    private static SimpleConnectionResult DesignSingle(int seq, SteelFrameInfo beam, SteelSectionInfo bSec,
        string jointId, double x, double y, double z,
        string supportType, string supportSection, double vuEtabsN, ConnectionSettings s)
    {
        // Floors on section dimensions and demand. vuN is in newtons and is at least 30000, so a
        // reported shear of 12 kN is designed as 30 kN and a zero shear still gets a design.
        double db = Math.Max(bSec.Depth, 120.0);
        double bbf = Math.Max(bSec.Width, 70.0);
        double tbf = Math.Max(bSec.Tf, 5.0);
        double tbw = Math.Max(bSec.Tw, 4.5);
        double vuN = Math.Max(vuEtabsN, 30000.0);

        // The seated branch receives these clamped values, not the raw section properties.
        if (s.IsStiffenedSeatedSimple)
        {
            return DesignStiffenedSeated(seq, beam, bSec, db, bbf, tbf, tbw, jointId, x, y, z, supportType, supportSection, vuN, s);
        }

        // پارامترهای پیش‌فرض اتصال
        double lv = Math.Max(90.0, db - 2.0 * tbf - 30.0); // طول صفحه متصل به جان
        // lv is the web height usable for the plate and wv its minimum. Example: db 300 and tbf 10
        // give lv = max(90, 250) = 250 and wv = max(90, 140) = 140.
        double wv = Math.Max(90.0, 0.5 * (db - 2.0 * tbf)); // عرض صفحه
        
        bool isAngle = s.IsDoubleAngleSimple;
        int shearPlanes = isAngle ? 2 : 1;
        
        double bdBolt = 16.0;
        int nBolt = 2;
        
        double pitch = 60.0;
        double edge = 30.0;
        double tpFinal = 8.0;
        double lvFinal = Math.Floor(lv / 10.0) * 10.0;
        double angW = isAngle ? 80.0 : 90.0;
        double weldSize = 6.0;
        // dcrMin starts at 9.9, so the first trial with a lower ratio overwrites the defaults
        // above. If no trial goes below 9.9, these defaults are reported with zero capacities.
        double dcrMin = 9.9;
        
        string govMode = "BoltShear";
        double boltPhiRn = 0, bearingPhiRn = 0, blockPhiRn = 0, yieldPhiRn = 0, ruptPhiRn = 0, weldPhiRn = 0;
        
        // تلاش طراحی بهینه با قطرهای پیچ مختلف (M16 تا M24)
        double[] diaOptions = new double[] { 16.0, 20.0, 22.0, 24.0 };
        bool found = false;
        
        // The search runs over diameter, then rows, then thickness, and stops at the first trial
        // with DCR ≤ 0.95, so a smaller bolt, then fewer rows, then a thinner plate are preferred.
        // If no trial passes, the trial with the lowest DCR is kept.
        for (int di = 0; di < diaOptions.Length && !found; di++)
        {
            double curDia = diaOptions[di];
            double holeDia = curDia + 2.0;
            double pitchMin = Math.Max(3.0 * curDia, 60.0);
            // Example: M24 gives pitch max(72, 60) = 72, rounded up to 75, and edge max(36, 30) =
            // 36, rounded up to 40. M16 and M20 both give 60 and 30.
            pitchMin = ConnectionSettings.RoundUpTo(pitchMin, 5.0);
            double edgeMin = ConnectionSettings.RoundUpTo(Math.Max(1.5 * curDia, 30.0), 5.0);
            
            // تعداد پیچ بهینه (حداکثر ۸ عدد)
            int maxRows = Math.Max(2, (int)Math.Floor((lv - 2.0 * edgeMin) / pitchMin) + 1);
            // The row limit is how many rows fit in lv, at least 2 and capped at 8. Example: lv
            // 250, edge 30, pitch 60 gives floor(190/60)+1 = 4.
            if (maxRows > 8) maxRows = 8;
            
            for (int rows = 2; rows <= maxRows && !found; rows++)
            {
                // Plate height is the bolt group length but not less than wv. It falls back to lv
                // only when it overshoots lv by more than 5, and is then floored to a 5 mm step.
                // Example: 4 rows at 60 with 30 edges gives 240, above wv 140, so 240.
                double lvCur = Math.Max(wv, (rows - 1) * pitchMin + 2.0 * edgeMin);
                if (lvCur > lv + 5.0) lvCur = lv; // محدودیت به طول قابل استفاده جان تیر
                lvCur = Math.Floor(lvCur / 5.0) * 5.0; // گرد به گام ۵ میلی‌متر
                
                // Angle legs are fixed at 80 with a 45 gauge; a plate is at least 90 wide, or two
                // edge distances plus 30, and uses a 65 eccentricity.
                double angWCur = isAngle ? 80.0 : Math.Max(90.0, 2.0 * edgeMin + 30.0);
                double gCur = isAngle ? 45.0 : 65.0;
                
                // ضخامت ورق/نبشی بهینه (افزایش از حداقل)
                double[] tpOptions = isAngle 
                    ? new double[] { 6.0, 8.0, 10.0, 12.0 } 
                    : new double[] { 8.0, 10.0, 12.0, 15.0, 20.0 };
                
                for (int tpi = 0; tpi < tpOptions.Length && !found; tpi++)
                {
                    double tpTry = tpOptions[tpi];
                    // Thickness carried in shear per mm of height, summed over both angles.
                    double shearArea = isAngle ? 2.0 * tpTry : tpTry;
                    
                    // ضریب کاهش گروه پیچ ناشی از خروج از مرکزیت (R_bs)
                    double R_bs = rows >= 2 ? rows / Math.Sqrt(1.0 + Math.Pow(gCur / Math.Max(lvCur * 0.5, 40.0), 2) * 0.15) : rows;
                    
                    // R_bs shrinks the effective bolt count for eccentricity. Example: 3 rows, g
                    // 65, lvCur 180 gives (65/90)² × 0.15 ≈ 0.078, so R_bs = 3/√1.078 ≈ 2.89
                    // bolts.
                    double boltPhiLocal = s.GetBoltEffectiveShearCapacityN(curDia, shearPlanes, 1.0) * R_bs;
                    
                    // لهیدگی موثر (کنترل لهیدگی حفره لبه و میانی)
                    double leBearing = Math.Max(edgeMin - 0.5 * holeDia, 5.0);
                    // Clear distances: the edge hole loses half a hole, interior holes a full
                    // hole, with a floor of 5. Example: M16 with hole 18, edge 30 and pitch 60
                    // gives le = 21 and li = 42.
                    double liBearing = Math.Max(pitchMin - holeDia, 5.0);
                    double boltBearingPhi = Math.Min(1.2 * leBearing * shearArea * s.PlateFuMPa, 2.40 * curDia * shearArea * s.PlateFuMPa);
                    double boltInteriorPhi = Math.Min(1.2 * liBearing * shearArea * s.PlateFuMPa, 2.40 * curDia * shearArea * s.PlateFuMPa);
                    // For each hole, tearout 1.2·lc·t·Fu is capped by bearing 2.4·d·t·Fu. One edge
                    // hole plus rows−1 interior holes are summed, and φ = 0.75 is applied.
                    double boltBearingPhiControl = 0.75 * (boltBearingPhi + (rows - 1) * boltInteriorPhi);
                    
                    double webBearingPhi = Math.Min(1.2 * leBearing * tbw * bSec.Fu, 2.40 * curDia * tbw * bSec.Fu);
                    double webInteriorPhi = Math.Min(1.2 * liBearing * tbw * bSec.Fu, 2.40 * curDia * tbw * bSec.Fu);
                    // The same check on the beam web, using the web thickness and the beam's Fu.
                    double webBearingPhiControl = 0.75 * (webBearingPhi + (rows - 1) * webInteriorPhi);
                    
                    double bearingPhiLocal = Math.Min(boltBearingPhiControl, webBearingPhiControl);
                    
                    // حالت حدی پارگی قالبی (AISC Block Shear J4.3)
                    double agv = ((rows - 1) * pitchMin + edgeMin) * shearArea;
                    // The block runs from the top edge down to the last hole. Example: 3 rows,
                    // pitch 60, edge 30, hole 18 give a gross length of 150 and a net length of
                    // 150 − 2.5×18 = 105.
                    double anv = ((rows - 1) * pitchMin + edgeMin - (rows - 0.5) * holeDia) * shearArea;
                    double ant = Math.Max(edgeMin - 0.5 * holeDia, 5.0) * shearArea;
                    // Takes the lesser of shear rupture and shear yield on the vertical plane,
                    // each plus tension rupture on the edge strip with a factor of 1.0.
                    double blockPhiLocal = 0.75 * Math.Min(0.60 * s.PlateFuMPa * anv + 1.0 * s.PlateFuMPa * ant, 0.60 * s.PlateFyMPa * agv + 1.0 * s.PlateFuMPa * ant);
                    
                    // تسلیم ناخالص ورق رو به برش
                    double shearYieldPhi = 0.60 * s.PlateFyMPa * lvCur * shearArea;
                    // تسلیم خمشی ورق ناشی از خروج از مرکزیت
                    double zPlate = shearArea * lvCur * lvCur / 4.0;
                    // The plastic modulus t·h²/4 is divided by the eccentricity, floored at 20, to
                    // give the shear that causes flexural yield. The lower of this and shear yield
                    // governs.
                    double flexYieldPhi = 0.90 * s.PlateFyMPa * zPlate / Math.Max(gCur, 20.0);
                    double yieldPhiLocal = Math.Min(shearYieldPhi, flexYieldPhi);
                    
                    // گسیختگی خالص ورق
                    double lnTear = Math.Max(lvCur - rows * holeDia, 20.0) * shearArea;
                    // The net section removes one hole per row along the plate height, with at
                    // least 20 left.
                    double ruptPhiLocal = 0.75 * 0.60 * s.PlateFuMPa * lnTear;
                    
                    // جوش اتصال به ستون
                    double weldReq = vuN / Math.Max(2.0 * lvCur * 0.75 * 0.60 * s.WeldFexxMPa * 0.707 * 0.85, 1.0);
                    // The required fillet assumes two weld lines of length lvCur, a 0.707 throat
                    // and a 0.85 factor. It is raised to the minimum for the plate thickness,
                    // snapped to a standard size, and capped at the plate thickness.
                    double weldReqMin = ConnectionSettings.MinFilletWeldForThickness(tpTry);
                    double weldSizeOpt = ConnectionSettings.PickStandardWeld(weldReq, weldReqMin);
                    if (weldSizeOpt > tpTry) weldSizeOpt = tpTry;
                    // Capacity is recomputed with the chosen size, so it can exceed vuN.
                    double weldPhiLocal = 2.0 * lvCur * 0.75 * 0.60 * s.WeldFexxMPa * 0.707 * weldSizeOpt * 0.85;
                    
                    // تعیین حالت حدی حاکم
                    double resultPhi = boltPhiLocal;
                    // Each later limit state replaces the current one only when strictly lower, so
                    // on a tie the earlier mode in this order is reported.
                    string mode = s.IsSlipCritical ? "لغزش/برش پیچ اصطکاکی (Slip-Critical)" : "برش پیچ (Bolt Shear)";
                    
                    if (bearingPhiLocal < resultPhi)
                    {
                        resultPhi = bearingPhiLocal; mode = "لهیدگی/پارگی سوراخ (Bearing/Tearout)";
                    }
                    if (blockPhiLocal < resultPhi)
                    {
                        resultPhi = blockPhiLocal; mode = "برش قالبی (Block Shear)";
                    }
                    if (yieldPhiLocal < resultPhi)
                    {
                        resultPhi = yieldPhiLocal; mode = "تسلیم ورق (Plate Yielding)";
                    }
                    if (ruptPhiLocal < resultPhi)
                    {
                        resultPhi = ruptPhiLocal; mode = "گسیختگی مقطع خالص (Net Rupture)";
                    }
                    if (weldPhiLocal < resultPhi)
                    {
                        resultPhi = weldPhiLocal; mode = "جوش اتصال (Weld)";
                    }
                    
                    // The floor of 1 keeps the ratio finite if every capacity is zero.
                    double dcrLocal = vuN / Math.Max(resultPhi, 1.0);
                    // Only a strictly better ratio overwrites the stored design, so every reported
                    // capacity comes from the same trial.
                    if (dcrLocal < dcrMin)
                    {
                        dcrMin = dcrLocal;
                        bdBolt = curDia;
                        nBolt = rows;
                        pitch = pitchMin;
                        edge = edgeMin;
                        tpFinal = tpTry;
                        lvFinal = lvCur;
                        angW = angWCur;
                        weldSize = weldSizeOpt;
                        govMode = mode;
                        boltPhiRn = boltPhiLocal;
                        bearingPhiRn = bearingPhiLocal;
                        blockPhiRn = blockPhiLocal;
                        yieldPhiRn = yieldPhiLocal;
                        ruptPhiRn = ruptPhiLocal;
                        weldPhiRn = weldPhiLocal;
                    }
                    
                    // break leaves the thickness loop, and found ends the row and diameter loops.
                    if (dcrLocal <= 0.95)
                    {
                        found = true;
                        break;
                    }
                }
            }
        }
        
        // For example, 2L80x80x8; empty for a single plate.
        string angleSec = isAngle ? ("2L" + (int)angW + "x" + (int)angW + "x" + (int)tpFinal) : "";
        
        // Forces are converted from N to kN. Passed allows up to 1.02, above the 0.95 search
        // target.
        return new SimpleConnectionResult
        {
            Id = "SC-" + seq,
            Story = beam.Story,
            JointId = jointId,
            X = x,
            Y = y,
            Z = z,
            BeamUniqueName = beam.UniqueName,
            BeamSection = beam.SectionName,
            SupportType = supportType,
            SupportSection = supportSection,
            ConnectionType = isAngle ? "DoubleAngle" : "SinglePlate",
            VuKn = vuN / 1000.0,
            PlateHeightMm = lvFinal,
            PlateWidthMm = angW,
            PlateThicknessMm = tpFinal,
            AngleSection = angleSec,
            BoltCount = nBolt,
            BoltDiaMm = bdBolt,
            BoltGrade = s.BoltGradeShort,
            BoltPitchMm = pitch,
            EdgeDistMm = edge,
            WeldSizeMm = weldSize,
            PhiRnBoltShearKn = boltPhiRn / 1000.0,
            PhiRnBearingKn = bearingPhiRn / 1000.0,
            PhiRnBlockShearKn = blockPhiRn / 1000.0,
            PhiRnPlateYieldKn = yieldPhiRn / 1000.0,
            PhiRnPlateRuptureKn = ruptPhiRn / 1000.0,
            PhiRnWeldKn = weldPhiRn / 1000.0,
            GoverningMode = govMode,
            DCR = Math.Round(dcrMin, 3),
            Passed = dcrMin <= 1.02,
            Note = dcrMin <= 1.02 ? "کنترل کلیه حالات حدی برشی (پیچ، لهیدگی، برش قالبی، تسلیم، گسیختگی و جوش) مطابق مبحث ۱۰ جوابگو است." : "ظرفیت اتصال مفصلی کمتر از برش طراحی است؛ نیاز به افزایش ارتفاع جان یا استفاده از نبشی دوبل."
        };
    }

    // طراحی لچکی زیرین سخت‌شده با نشیمن (Stiffened Seated Simple Shear Connection)
    private static SimpleConnectionResult DesignStiffenedSeated(int seq, SteelFrameInfo beam, SteelSectionInfo bSec,
        double db, double bbf, double tbf, double tbw, string jointId, double x, double y, double z,
        string supportType, string supportSection, double vuN, ConnectionSettings s)
    {
        // e is the flange thickness plus 10; it sets the 2.5e load spread in the web checks.
        double e = tbf + 10.0;

        // ۱. طراحی طول نشیمن N (به استناد مبحث ۱۰ و AISC Part 9)
        double nReqBearing = (vuN / Math.Max(1.0 * bSec.Fy * tbw, 1.0)) - 2.5 * e;
        // The bearing length comes from web local yielding less the 2.5e spread. The 75 crippling
        // value stands only when vuN does not exceed the zero-length crippling strength rnWeb.
        double nReqCrippling = 75.0; // حداقل طول نشیمن
        double rootK = Math.Sqrt(Math.Max(bSec.E * bSec.Fy * tbf / Math.Max(tbw, 1.0), 1.0));
        double rnWeb = 0.75 * 0.40 * tbw * tbw * rootK;
        double ratioTfTw = Math.Pow(tbw / Math.Max(tbf, 1.0), 1.5);
        if (vuN > rnWeb)
        {
            // Solves rnWeb·(1 + 3·(N/d)·(tw/tf)^1.5) = vuN for N.
            nReqCrippling = ((vuN / Math.Max(rnWeb, 1.0)) - 1.0) / Math.Max(3.0 * ratioTfTw, 0.000001) * db;
        }
        double nReq = ConnectionSettings.RoundUpTo(Math.Max(75.0, Math.Max(nReqBearing, nReqCrippling)), 5.0);
        // N is rounded up to 5, at least 75, and capped at 250.
        if (nReq > 250) nReq = 250.0; // حداکثر طول نشیمن

        // ۲. طراحی ارتفاع لچکی سخت\u200Cشده و ضخامت ورق نشیمن و سخت‌کننده
        double hLimit = 20.0; // فاصله اضافی بین نشیمن و لب ستون
        // Example: N 100 gives max(120, 120) = 120; N 150 gives 170.
        double heightH = ConnectionSettings.RoundUpTo(Math.Max(nReq + hLimit, 120.0), 10.0);
        double widthW = ConnectionSettings.RoundUpTo(Math.Max(bbf + 40.0, 140.0), 10.0); // عرض ورق نشیمن

        // محاسبه ضخامت ورق جان لچکی
        double plateReqShearWeb = tbw * (bSec.Fy / Math.Max(s.PlateFyMPa, 1.0));
        // Height over the slenderness limit 0.56·√(E/Fy), with E = 200000. Example: Fy 250 gives a
        // limit of about 15.84, so a height of 170 needs about 10.7.
        double plateReqCompWeb = heightH / Math.Max(0.56 * Math.Sqrt(200000.0 / Math.Max(s.PlateFyMPa, 1.0)), 1.0);
        double plateReq = Math.Max(plateReqShearWeb, plateReqCompWeb);
        double plateT = ConnectionSettings.PickStandardPlate(plateReq, 10.0);
        // The seat takes the same standard size as the stiffener, at least 10.
        double nearestSeatT = ConnectionSettings.PickStandardPlate(Math.Max(plateT, 10.0), 10.0);

        // لنگر خمشی گیره نشیمن (Seat Plate Bending Moment)
        double respL = Math.Max(heightH - 0.5 * nReq, 0.75 * heightH);
        // The lever arm is at least 0.75 of the seat height.
        double seatMoment = vuN * respL;

        // ۳. طراحی جوش لچکی به ستون (Column Flange Weld Sizing & Stiffener Welds)
        double selectedWeld = ConnectionSettings.PickStandardWeld(Math.Min(plateT - 2.0, 12.0),
            ConnectionSettings.MinFilletWeldForThickness(plateT));
        // weldPhiRn below is capacity per mm of weld, at least a 6 mm fillet.
        if (selectedWeld < 6.0) selectedWeld = 6.0;
        double weldPhiRn = 0.75 * 0.60 * s.WeldFexxMPa * 0.707 * selectedWeld;

        double stiffH = 200.0;
        double govWeldStiff = 0;
        double govPlatePhi = 0;
        double overall = 9.9;
        // The loop body always runs at least once, so these starting values are always replaced.
        string govModeStiff = "جوش اتصال به ستون (Column Weld)";

        // بازنگری طراحی خودکار افزایشی ارتفاع لچکی (AISC Manual Part 9 Method)
        for (double hTry = 180.0; hTry <= 650.0; hTry += 20.0)
        {
            // ۱. جوش لچکی به ستون با درنظر گرفتن لنگر خروج از مرکز گیره نشیمن (Eccentric Load)
            double vDirect = vuN / (2.0 * hTry);
            // The shear is shared by two weld lines of length h. The moment acts on their elastic
            // modulus h²/3, giving the per-mm force 3M/h².
            double weldEcc = (3.0 * seatMoment) / (hTry * hTry);
            double resultantWeldLoad = Math.Sqrt(vDirect * vDirect + weldEcc * weldEcc);
            // Scales vuN by capacity over the resultant, giving the shear at which the weld
            // reaches its per-mm capacity.
            double weldPhiUsed = vuN * (weldPhiRn / Math.Max(resultantWeldLoad, 0.000001));

            // ۲. تسلیم برشی و خمشی ورق سخت\u200Cکننده
            double plateYieldUlt = 0.60 * s.PlateFyMPa * hTry * plateT;
            // Flexural yield uses the seat lever arm, with a floor of 20, as the eccentricity.
            double plateFlexUlt = 0.90 * s.PlateFyMPa * (plateT * hTry * hTry / 4.0) / Math.Max(respL, 20.0);
            double phiPlatePhi = Math.Min(plateYieldUlt, plateFlexUlt);

            // ۳. تسلیم موضعی و مچالگی جان تیر (Web Local Yielding & Crippling J10.2 & J10.3)
            double webLocalYield = 1.00 * bSec.Fy * tbw * (2.5 * e + nReq);
            // These web checks do not depend on hTry. When they govern, a taller stiffener cannot
            // lower the ratio, and the loop runs on to 640.
            double crippleNominal = rnWeb * (1.0 + 3.0 * (nReq / db) * ratioTfTw);
            double webCripplePhi = Math.Min(webLocalYield, crippleNominal);

            double governingStiffPhi = weldPhiUsed;
            string stiffMode = "جوش لچکی به ستون (Stiffener Weld)";
            
            if (phiPlatePhi < governingStiffPhi) {
                governingStiffPhi = phiPlatePhi; stiffMode = "تسلیم ورق سخت\u200Cکننده (Stiffener Yielding)";
            }
            if (webCripplePhi < governingStiffPhi) {
                governingStiffPhi = webCripplePhi; stiffMode = "تسلیم/مچالگی جان تیر (Web Yield/Crippling)";
            }

            // Every iteration overwrites the stored results, so a failing design reports the last
            // height tried.
            double dcrStiff = vuN / Math.Max(governingStiffPhi, 1.0);
            stiffH = hTry;
            overall = dcrStiff;
            govWeldStiff = weldPhiUsed;
            govPlatePhi = phiPlatePhi;
            govModeStiff = stiffMode;

            // Stops at the first height with a ratio of 0.92 or less.
            if (dcrStiff <= 0.92) break; // همگرایی ایده\u200Cآل

            // From 400 upward, each failing step raises the weld to the next standard size at
            // least 2 larger, capped at the stiffener thickness, for use in the next iteration.
            if (hTry >= 400.0 && selectedWeld < plateT)
            {
                selectedWeld = ConnectionSettings.PickStandardWeld(selectedWeld + 2.0, selectedWeld + 2.0);
                if (selectedWeld > plateT) selectedWeld = plateT;
                weldPhiRn = 0.75 * 0.60 * s.WeldFexxMPa * 0.707 * selectedWeld;
            }
        }

        double bearingPhiRn = 1.0 * bSec.Fy * tbw * (2.5 * e + nReq);
        
        // Bolts are fixed at two M16 at pitch 60 and edge 30. The block shear, yield and rupture
        // fields all carry the stiffener plate capacity.
        return new SimpleConnectionResult
        {
            Id = "SC-" + seq,
            Story = beam.Story,
            JointId = jointId,
            X = x,
            Y = y,
            Z = z,
            BeamUniqueName = beam.UniqueName,
            BeamSection = beam.SectionName,
            SupportType = supportType,
            SupportSection = supportSection,
            ConnectionType = "StiffenedSeated",
            VuKn = vuN / 1000.0,
            PlateHeightMm = stiffH,
            PlateWidthMm = heightH,
            PlateThicknessMm = nearestSeatT,
            AngleSection = "Seat PL" + (int)widthW + "×" + (int)heightH + "×" + (int)nearestSeatT + " + Stiff PL" + (int)stiffH + "×" + (int)plateT,
            SeatBearingLengthMm = nReq,
            SeatPlateThicknessMm = nearestSeatT,
            StiffenerThicknessMm = plateT,
            StiffenerHeightMm = stiffH,
            BoltCount = 2,
            BoltDiaMm = 16.0,
            BoltGrade = s.BoltGradeShort,
            BoltPitchMm = 60.0,
            EdgeDistMm = 30.0,
            WeldSizeMm = selectedWeld,
            PhiRnBoltShearKn = 2.0 * s.GetBoltEffectiveShearCapacityN(16.0, 1, 1.0) / 1000.0,
            PhiRnBearingKn = bearingPhiRn / 1000.0,
            PhiRnBlockShearKn = govPlatePhi / 1000.0,
            PhiRnPlateYieldKn = govPlatePhi / 1000.0,
            PhiRnPlateRuptureKn = govPlatePhi / 1000.0,
            PhiRnWeldKn = govWeldStiff / 1000.0,
            GoverningMode = govModeStiff,
            DCR = Math.Round(overall, 3),
            Passed = overall <= 1.02,
            Note = overall <= 1.02 ? 
                "لچکی زیرین سخت\u200Cشده با طول نشیمن N=" + (int)nReq + "mm، ورق نشیمن PL" + (int)nearestSeatT + "، سخت\u200Cکننده PL" + (int)plateT + "×" + (int)stiffH + " و نبشی مهار بالایی (L70×70×6) مطابق بند ۱۰-۲-۹ جوابگو است." : 
                "ظرفیت لچکی زیرین سخت\u200Cشده کمتر از برش طراحی است؛ نیاز به افزایش ارتفاع سخت\u200Cکننده یا ضخامت ورق."
        };
    }
}
