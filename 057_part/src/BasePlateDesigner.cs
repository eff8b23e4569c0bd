using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// طراحی دقیق کف ستون (Base Plate)
///
/// مراجع علمی و تحلیلی:
/// 1. آبین‌نامه فولاد ملی ایران (INBD Chapter 10-4-7):
///    - بند ۱۰-۴-۷-۱: تنش زیربار بتن با لحاظ ضریب تقویت ناشی از تمرکز بار (Confinement Factor √(A2/A1) ≤ 2.0)
///    - بند ۱۰-۴-۸-۳: طراحی انکربولت‌های کششی و برشی
///    - بند ۱۰-۴-۹: طراحی لچکی‌های تقویتی (Stiffeners)
/// 2. آنالیز تنش الاستیک زیر ورق:
///    - f = P/(B·N) + M3/(B·N²/6) + M2/(N·B²/6) ≤ 0.95·φ·fp
/// 3. کتاب Steel Designer's Manual (7th Edition) - Base Plate Design:
///    - Section 6: Concrete Bearing Stress with Confinement Factor
/// </summary>
public static class BasePlateDesigner
{
    /// <summary>
    /// طراحی همه کف‌ستون‌ها
    /// الگوریتم تشخیص Base Joint: ستون‌هایی که بالادست آن‌ها ستون دیگری وجود ندارد
    /// </summary>
    public static List<BasePlateResult> DesignAll(
        List<SteelFrameInfo> members,
        Dictionary<string, SteelSectionInfo> sections,
        ConnectionSettings settings)
    {
        var results = new List<BasePlateResult>();

        // جدا کردن ستون‌ها
        var columns = members.Where(m => m.IsColumn).ToList();
        if (columns.Count == 0) return results;

        // شناسایی Base Joints (ستون‌هایی که بالادست آنها ستون وجود ندارد)
        var upperTops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every column's top end goes into the set, and a column is a base column only when its
        // bottom end is no column's top. When Z1 equals Z2, end 1 is taken as the bottom, here and
        // in DesignSingle.
        foreach (var c in columns)
        {
            bool z1Low = c.Z1 <= c.Z2;
            double ux = z1Low ? c.X2 : c.X1;
            double uy = z1Low ? c.Y2 : c.Y1;
            double uz = z1Low ? c.Z2 : c.Z1;
            upperTops.Add(ModelReader.MakeJointKey(ux, uy, uz));
        }

        var baseColumns = new List<SteelFrameInfo>();
        foreach (var c in columns)
        {
            bool z1Low = c.Z1 <= c.Z2;
            double lx = z1Low ? c.X1 : c.X2;
            double ly = z1Low ? c.Y1 : c.Y2;
            double lz = z1Low ? c.Z1 : c.Z2;

            string key = ModelReader.MakeJointKey(lx, ly, lz);
            if (!upperTops.Contains(key))
            {
                // ستون پایه یافت شد
                baseColumns.Add(c);
            }
        }

        // مرتب‌سازی ستون‌های پایه بر اساس مختصات X و سپس Y
        baseColumns = baseColumns.OrderBy(c => Math.Round((c.Z1 <= c.Z2 ? c.X1 : c.X2) / 100.0))
                                 .ThenBy(c => Math.Round((c.Z1 <= c.Z2 ? c.Y1 : c.Y2) / 100.0)).ToList();

        // دیکشنری برای نگهداشت برچسب هر تیپ ورق پایه
        var plateTypeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int bpCounter = 0;

        // Columns are visited in X then Y order, grouped into 100-unit bands by rounding, so tag
        // numbers follow plan position.
        for (int i = 0; i < baseColumns.Count; i++)
        {
            var col = baseColumns[i];
            // A column whose section is missing gets no result but still uses a sequence number,
            // so Id values can skip.
            if (!sections.TryGetValue(col.SectionName, out var cSec)) continue;

            var res = DesignSingle(i + 1, col, cSec, settings);

            // Plates with the same B, N, t and anchors to whole millimetres share one tag. Tags
            // are numbered by first appearance, so the third distinct layout met becomes BP3.
            string cacheKey = $"{res.PlateWidthBMm:F0}x{res.PlateLengthNMm:F0}x{res.PlateThicknessMm:F0}_{res.AnchorCount}d{res.AnchorDiaMm:F0}";
            if (!plateTypeMap.TryGetValue(cacheKey, out var tag))
            {
                bpCounter++;
                tag = "BP" + bpCounter.ToString();
                plateTypeMap[cacheKey] = tag;
            }

            // This replaces the per-sequence tag DesignSingle sets.
            res.Tag = tag;
            results.Add(res);
        }

        return results;
    }

    /// <summary>
    /// طراحی تحلیل الاستیک دقیق یک کف‌ستون متقارن و تأیید انکربولت‌ها
    /// </summary>
    private static BasePlateResult DesignSingle(
        int seq,
        SteelFrameInfo col,
        SteelSectionInfo cSec,
        ConnectionSettings s)
    {
        bool z1Low = col.Z1 <= col.Z2;
        string jointId = z1Low ? col.Point1 : col.Point2;
        double x = z1Low ? col.X1 : col.X2;
        double y = z1Low ? col.Y1 : col.Y2;
        double z = z1Low ? col.Z1 : col.Z2;

        double hc = Math.Max(cSec.Depth, 160.0);
        double bc = Math.Max(cSec.Width, 160.0);

        bool isBox = cSec.Family == "BOX";

        // نیروهای طراحی نهایی ترکیبی
        double puc_N = Math.Max(col.BasePuCompN, 50000.0); // بار فشاری ثقلی
        // puc_N above is floored at 50 kN, so bearing stress is never zero and the eccentricities
        // stay finite. put_N has no floor.
        double put_N = col.BasePuTensN;                    // بار کششی لرزه‌ای
        double mu3_Nmm = col.BaseMu3Nmm;                   // لنگر خمشی M3
        double mu2_Nmm = col.BaseMu2Nmm;                   // لنگر خمشی M2
        double vu_N = col.BaseVuN;                         // نیروی برشی پایه

        const double phi_c = 0.65;

        // بار متمرکز موثر A2/A1
        double a2Ratio = Math.Max(1.0, Math.Min(4.0, s.BasePlateA2OverA1));
        // A2/A1 is clamped to 1..4, so the factor runs from 1.0 to 2.0. At f'c = 25 MPa and the
        // cap, fp_max = 0.65·0.85·25·2 ≈ 27.6 MPa.
        double sqrtA2 = Math.Min(Math.Sqrt(a2Ratio), 2.0); // ضریب تقویت محدود به 2.0
        double fp_max = phi_c * 0.85 * s.ConcreteFcMPa * sqrtA2;

        // تشکیل اولیه ورق پایه
        double N = ConnectionSettings.RoundUpTo(hc + 160.0, 50.0);
        double B = ConnectionSettings.RoundUpTo(bc + 160.0, 50.0);

        if (isBox)
        {
            // Box columns get a square plate on the larger side.
            B = N = Math.Max(N, B);
        }

        double finalCheck = 0.0;
        double requiredPump = put_N; // نیروی کششی طراحی انکربولت‌ها
        bool isHighMomentOrEccentric = false;
        // Each pass checks axial stress plus both moment stresses at the worst corner against 95%
        // of fp_max, and a failing pass grows both sides by 50 mm. After 15 failing passes the
        // sides still grow once more, so finalCheck and BearingStressMPa describe a plate 50 mm
        // smaller than the returned B and N.
        for (int iter = 0; iter < 15; iter++)
        {
            double A1 = B * N;
            double Sy = (B * N * N) / 6.0; // مقاومت مقطعی حول محور X برای خمش M3
            double Sx = (N * B * B) / 6.0; // مقاومت مقطعی حول محور Y برای خمش M2

            // تنش فشاری واقعی بتن در گوشه‌های تحت فشار
            double fc_c = puc_N / A1;

            // تنش ناشی از خمش در گوشه‌های کشیده
            double f_bc = (mu3_Nmm / Sy) + (mu2_Nmm / Sx);

            finalCheck = fc_c + f_bc;

            // تعیین وضعیت خروج از مرکزیت شدید (Large Eccentricity) در برابر انکربولت‌ها
            double ex_mm = mu3_Nmm / Math.Max(puc_N, 1.0);
            double ey_mm = mu2_Nmm / Math.Max(puc_N, 1.0);
            // An eccentricity beyond N/6 or B/6 lies outside the kern, where elastic bearing alone
            // implies uplift. Any tension above 1 kN also forces stiffeners and eight anchors.
            isHighMomentOrEccentric = ex_mm > (N / 6.0) || ey_mm > (B / 6.0) || put_N > 1000.0;

            if (finalCheck <= fp_max * 0.95) break;

            // افزایش ابعاد در صورت عدم تأمین نسبت باربری بتن زیرین
            N += 50.0; B += 50.0;
        }

        // ابعاد مؤثر ورق برای برآورد کشش انکربولت‌ها
        double finalN = Math.Max(N - 120.0, hc);
        double finalB = Math.Max(B - 120.0, bc);

        // بازنگری حداقل فشار موثر برای کنترل کشش در انکربولت‌ها
        double A_final = B * N;
        double fc_final = puc_N / A_final;
        double Sx_f = (N * B * B) / 6.0;
        double Sy_f = (B * N * N) / 6.0;
        double f_bc_f = (mu3_Nmm / Sy_f) + (mu2_Nmm / Sx_f);
        double check_f = fc_final - f_bc_f;
        // A negative value means a corner lifts under the final size. The anchors then take the
        // moment couple, on lever arms 120 mm shorter than the plate but not below the column
        // depth or width, less half the minimum compression. requiredPump can only rise above
        // put_N here.
        if (check_f < 0)
        {
            double minCompNeeded = Math.Max(0, (mu3_Nmm / (0.85 * finalN)) + (mu2_Nmm / (0.85 * finalB)) - 0.5 * col.BaseMinCompN);
            requiredPump = Math.Max(put_N, minCompNeeded);
        }

        // فاصله لبه ورق تا وجه ستون (طول طره)
        double cOffsetN = isBox ? (N - 0.95 * hc) / 2.0 : (N - 0.95 * hc) / 2.0;
        double cOffsetB = isBox ? (B - 0.95 * bc) / 2.0 : (B - 0.80 * bc) / 2.0;
        double cOffset = Math.Max(cOffsetN, cOffsetB);
        if (cOffset < 40.0) cOffset = 40.0;

        // محاسبه ضخامت لازم ورق
        double reqMomPlz = cOffset * Math.Sqrt((2.0 * Math.Max(finalCheck, 1.0)) / (0.9 * s.PlateFyMPa));
        int stiffCount = 0;
        double stiffThick = 0.0;
        double stiffHeight = 0.0;
        double controlledPlzPlateThick;

        // کنترل و طراحی اتصالات لچکی تقویتی
        if (reqMomPlz > 30.0 || isHighMomentOrEccentric)
        {
            // There are 8 stiffeners for a box and 4 otherwise. The stiffened plate uses 1.1 in
            // place of 2.0, about 74% of the unstiffened thickness. Stiffeners start from half the
            // plate (not below 10 mm), with a height of 1.5 times the cantilever and at least 150
            // mm.
            stiffCount = isBox ? 8 : 4;
            double stiffReqMomPlz = cOffset * Math.Sqrt((1.1 * Math.Max(finalCheck, 1.0)) / (0.9 * s.PlateFyMPa));
            controlledPlzPlateThick = ConnectionSettings.PickStandardPlate(stiffReqMomPlz, 20.0);
            stiffThick = ConnectionSettings.PickStandardPlate(Math.Max(0.5 * controlledPlzPlateThick, 10.0), 10.0);
            stiffHeight = ConnectionSettings.RoundUpTo(Math.Max(1.5 * cOffset, 150.0), 10.0);
        }
        else
        {
            controlledPlzPlateThick = ConnectionSettings.PickStandardPlate(reqMomPlz, 15.0);
        }

        // تعیین نیاز به کلید برشی (Shear Key)
        double vfri = 0.30 * col.BaseMinCompN;
        bool needsShearKey = false;
        string shearKeySec = "";
        double shearKeyDepth = 0.0;

        // Eight anchors are used when the case is eccentric, the demand is over 150 kN or N is at
        // least 550 mm. Only half the anchors take tension, so 200 kN on 8 anchors gives 50 kN per
        // bolt.
        int anchorCount = (isHighMomentOrEccentric || requiredPump > 150000.0 || N >= 550.0) ? 8 : 4;
        int rowsTotal = anchorCount / 2;
        double tensionPerRow = requiredPump / Math.Max(rowsTotal, 1);
        double vRemainder = Math.Max(0.0, vu_N - vfri);
        double vPerBolt = vRemainder / anchorCount;

        // طراحی Anchor Bolts
        double anchorDia = 20.0;
        // These starting values survive only if the diameter table is empty.
        double anchorDCR = 9.9;

        double fut = 0.75 * s.AnchorFuMPa;
        double Acoup = 0.45 * s.AnchorFuMPa;

        // The loop keeps the first standard diameter whose tension, shear and concrete pull-out
        // ratios all stay at or below 0.95. If none passes, the last diameter and its ratio
        // remain.
        for (int k = 0; k < ConnectionSettings.StandardAnchorDiametersMm.Length; k++)
        {
            double d_mm = ConnectionSettings.StandardAnchorDiametersMm[k];
            double Ab = (Math.PI * d_mm * d_mm) / 4.0;

            double fnt_base = ConnectionSettings.GetModifiedFntMPa(fut, Acoup, vPerBolt / Ab);
            double phiRnTension = 0.75 * fnt_base * Ab;
            double phiRnShear = 0.75 * Acoup * Ab;

            double dcrT = tensionPerRow / Math.Max(phiRnTension, 1.0);
            double dcrV = vPerBolt / Math.Max(phiRnShear, 1.0);
            double cur_dcr = Math.Max(dcrT, dcrV);

            // تعیین ظرفیت بیرون‌کشیدگی از بتن
            double phiPn = s.IsHeadedAnchor ? (5.6 * (2.2 * Ab)) * s.ConcreteFcMPa : (0.63 * s.ConcreteFcMPa * (4.0 * d_mm) * d_mm);
            double concreteDCR = tensionPerRow / Math.Max(phiPn, 1.0);
            cur_dcr = Math.Max(cur_dcr, concreteDCR);

            anchorDia = d_mm;
            anchorDCR = cur_dcr;

            if (cur_dcr <= 0.95) break;
        }

        // انتخاب کلید برشی در صورت کافی نبودن مقاومت اصطکاکی
        if (vRemainder > 120000.0 || anchorDCR > 1.0)
        {
            // A shear key is added when over 120 kN of shear passes friction, or when the anchors
            // still exceed 1.0. Its depth carries the residual shear at 0.5525·f'c (0.65·0.85)
            // over 70% of the column width, capped at 200 mm, plus 40 mm and at least 120 mm. The
            // anchor ratio is then recomputed for tension only, since the key takes the shear.
            needsShearKey = true;
            double concDepthNRequired = Math.Min(bc * 0.7, 200.0);
            shearKeyDepth = ConnectionSettings.RoundUpTo(Math.Max((vRemainder / Math.Max(0.5525 * s.ConcreteFcMPa * concDepthNRequired, 1.0)) + 40.0, 120.0), 20.0);
            shearKeySec = "IPE180 / PL15 (برشگیر کف‌ستون)";

            double normArea = Math.PI * anchorDia * anchorDia / 4.0;
            double phiRnTensionAct = 0.75 * fut * normArea;
            double tensionCheck = tensionPerRow / Math.Max(phiRnTensionAct, 1.0);
            double concCheck = s.IsHeadedAnchor ? (5.6 * (2.2 * normArea)) * s.ConcreteFcMPa : (0.63 * s.ConcreteFcMPa * (4.0 * anchorDia) * anchorDia);
            double tensionConcCheck = tensionPerRow / Math.Max(concCheck, 1.0);
            anchorDCR = Math.Max(tensionCheck, tensionConcCheck);
        }

        // محاسبه طول مهاری انکربولت
        double embedFactor = s.IsHeadedAnchor ? 12.0 : 15.0;
        // Embedment is the largest of 12d (headed) or 15d (hooked), the pull-out length and 350
        // mm, capped at 900 mm. A 30 mm headed bolt gives 360 mm before rounding.
        double fc7 = s.IsHeadedAnchor ? 10.0 : 8.5;
        double baseDev = Math.Pow(Math.Max(tensionPerRow, 20000.0) / Math.Max(0.7 * fc7 * Math.Sqrt(s.ConcreteFcMPa), 1.0), 2.0 / 3.0);
        double embedLength = ConnectionSettings.RoundUpTo(Math.Max(Math.Max(embedFactor * anchorDia, baseDev), 350.0), 50.0);
        if (embedLength > 900.0) embedLength = 900.0;

        string anchorBoltTypeName = s.IsHeadedAnchor ? "Headed" : "Hooked";
        string anchorBoltNameFa = s.IsHeadedAnchor ? "صفحه‌دار (Headed)" : "عصایی (Hooked)";

        // The reported ratio covers bearing and anchors only. Plate and stiffeners are sized, not
        // checked. Passed allows up to 1.02.
        double dcrMax = Math.Max(finalCheck / Math.Max(fp_max, 1.0), anchorDCR);
        string spec = "BP " + ((int)B) + "x" + ((int)N) + "x" + ((int)controlledPlzPlateThick) + " - " + anchorCount + "Φ" + ((int)anchorDia) + (s.IsHeadedAnchor ? " (H)" : " (J)");

        return new BasePlateResult
        {
            Id = "BP-" + seq,
            Tag = "BP" + seq,
            JointId = jointId,
            X = x,
            Y = y,
            Z = z,
            ColumnUniqueName = col.UniqueName,
            ColumnSection = col.SectionName,
            ColumnFamily = cSec.Family,
            PuCompKn = puc_N / 1000.0,
            PuTensKn = put_N / 1000.0,
            Mu3KnM = mu3_Nmm / 1e6,
            Mu2KnM = mu2_Nmm / 1e6,
            VuKn = vu_N / 1000.0,
            PlateWidthBMm = B,
            PlateLengthNMm = N,
            PlateThicknessMm = controlledPlzPlateThick,
            BearingStressMPa = Math.Round(finalCheck, 2),
            PhiFpMaxMPa = Math.Round(fp_max, 2),
            AnchorCount = anchorCount,
            AnchorDiaMm = anchorDia,
            AnchorGrade = s.AnchorGradeShort,
            AnchorBoltType = anchorBoltTypeName,
            AnchorEmbedMm = embedLength,
            AnchorTensionPerBoltKn = Math.Round(tensionPerRow / 1000.0, 1),
            A2OverA1Used = Math.Round(a2Ratio, 2),
            StiffenerCount = stiffCount,
            StiffenerThicknessMm = stiffThick,
            StiffenerHeightMm = stiffHeight,
            NeedsShearKey = needsShearKey,
            ShearKeySection = shearKeySec,
            ShearKeyDepthMm = shearKeyDepth,
            DCR = Math.Round(dcrMax, 3),
            Passed = dcrMax <= 1.02,
            Label = spec,
            Note = (needsShearKey ? "کف‌ستون با لچکی و کلید برشی (Shear Key)" : (stiffCount > 0 ? "کف‌ستون با لچکی تقویتی" : "کف‌ستون بدون نیاز به لچکی و کلید برشی")) + " | انکربولت " + anchorBoltNameFa + " | √(A2/A1)=" + sqrtA2.ToString("F2")
        };
    }
}
