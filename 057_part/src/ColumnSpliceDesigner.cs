using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// طراحی تفصیلی و دقیق وصله ستون (Column Splice)
///
/// مراجع علمی و تحلیلی:
/// 1. آبین‌نامه فولاد ملی ایران (INBD Chapter 10-3-2-5):
///    - بند ۱۰-۳-۲-۵-۲/ب: نیروهای اتصال ستون برابر با حداقل ۵۰٪ ظرفیت خمشی پلاستیک ستون
/// 2. ستون‌های باکس: جوش شیاری CJP یا PJP با ورق پشت‌بند داخلی، یا ورق‌های وصله جوشی بیرونی
/// 3. ستون‌های H و I: ورق‌های وصله بال و جان جوشی
/// </summary>
public static class ColumnSpliceDesigner
{
    /// <summary>
    /// طراحی همه وصله‌های ستون در پروژه
    /// </summary>
    public static List<ColumnSpliceResult> DesignAll(
        List<SteelFrameInfo> members,
        Dictionary<string, SteelSectionInfo> sections,
        ConnectionSettings settings)
    {
        var results = new List<ColumnSpliceResult>();

        // جدا کردن ستون‌ها
        var columns = members.Where(m => m.IsColumn).ToList();
        if (columns.Count == 0) return results;

        // دیکشنری ستون‌ها بر اساس مختصات انتهای بالایی (Y) و انتهای پایینی (J)
        var byJointY = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);
        var byJointJ = new Dictionary<string, SteelFrameInfo>(StringComparer.OrdinalIgnoreCase);
        // Each column is indexed by its top end (byJointY) and its bottom end (byJointJ). A later
        // column with the same key replaces an earlier one, so duplicates at a joint yield one
        // splice.
        foreach (var c in columns)
        {
            bool z1Low = c.Z1 <= c.Z2;
            double yX = z1Low ? c.X2 : c.X1;
            double yY = z1Low ? c.Y2 : c.Y1;
            double yZ = z1Low ? c.Z2 : c.Z1;
            byJointY[ModelReader.MakeJointKey(yX, yY, yZ)] = c;

            double jX = z1Low ? c.X1 : c.X2;
            double jY = z1Low ? c.Y1 : c.Y2;
            double jZ = z1Low ? c.Z1 : c.Z2;
            byJointJ[ModelReader.MakeJointKey(jX, jY, jZ)] = c;
        }

        // جستجوی تطابق‌های ستون بالایی و پایینی
        int splCounter = 0;
        foreach (var kvp in byJointY)
        {
            var upper = kvp.Value;
            // A splice exists only where one column ends and another starts. The member found by
            // its top end (upper here) lies below the joint, and the one found by its bottom end
            // lies above it.
            if (byJointJ.TryGetValue(kvp.Key, out var lower))
            {
                bool sizeChange = !string.Equals(upper.SectionName, lower.SectionName, StringComparison.OrdinalIgnoreCase);

                // Continuations with the same section and sections missing from the table are
                // skipped, so SectionChanged is always true in results.
                if (sizeChange && sections.TryGetValue(upper.SectionName, out var upSec) && sections.TryGetValue(lower.SectionName, out var lowSec))
                {
                    // محاسبه موقعیت فضایی اتصال مشترک
                    bool zLower = upper.Z1 <= upper.Z2;
                    string jointId = zLower ? upper.Point2 : upper.Point1;
                    double jx = zLower ? upper.X2 : upper.X1;
                    double jy = zLower ? upper.Y2 : upper.Y1;
                    double jz = zLower ? upper.Z2 : upper.Z1;

                    splCounter++;
                    // The member ending at the joint goes into DesignSingle's lower slot, and the
                    // one starting there into upper.
                    results.Add(DesignSingle(
                        splCounter,
                        upper,
                        upSec,
                        lower,
                        lowSec,
                        jointId,
                        jx, jy, jz,
                        sizeChange,
                        settings));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// طراحی تفصیلی یک وصله ستون تکی با رعایت ضوابط
    /// </summary>
    private static ColumnSpliceResult DesignSingle(
        int seq,
        SteelFrameInfo lower,
        SteelSectionInfo lowSec,
        SteelFrameInfo upper,
        SteelSectionInfo upSec,
        string jointId,
        double x, double y, double z,
        bool sectionChanged,
        ConnectionSettings s)
    {
        // ۱. محاسبه ابعاد هندسی گره
        double hb_low_mm = Math.Max(lowSec.Depth, 160.0);
        // The floors keep lever arms and plate sizes positive for missing or tiny section data.
        double hb_up_mm = Math.Max(upSec.Depth, 140.0);
        double bf_up_mm = Math.Max(upSec.Width, 140.0);
        double tf_up_mm = Math.Max(upSec.Tf, 8.0);
        double tw_up_mm = Math.Max(upSec.Tw, 6.0);

        bool isBox = upSec.Family == "BOX" || lowSec.Family == "BOX";

        // ۲. محاسبه نیروهای طراحی پایه
        // نیروی برشی ستون بالادست
        double vu_N = Math.Max(Math.Max(upper.MaxV2N, upper.MaxV3N),
            s.IsSpecialSeismic ? 1.5 * (upSec.Fy * Math.Max(upSec.Z33, bf_up_mm * tf_up_mm * (hb_up_mm - tf_up_mm))) / Math.Max(upper.Length, 2500) : 0.0);

        // ۳. محاسبه نیروهای اتصال بال‌ها (HBeam Flange Forces)
        // ستون‌های بادبندی همگرا تحت نیروی کششی بادبند افزایش یافته
        double tu_omega_N = Math.Max(upper.MaxAxialTensN, lower.MaxAxialTensN) * s.Omega0;

        // نیروهای ثانویه ناشی از لنگر خمشی براساس آیین‌نامه
        double bf_up_Ag = bf_up_mm * tf_up_mm;
        // For special seismic frames, shear also covers 1.5·Mp over the column length (floored at
        // 2500 mm), and flange tension is 50% of Ry·Fy on both flanges, against 25% of Fy
        // otherwise. Analysis tension is amplified by Omega0.
        double hc_flange_tension = s.IsSpecialSeismic
            ? 0.50 * upSec.Ry * upSec.Fy * bf_up_Ag * 2.0 // 50% ظرفیت خمشی طراحی
            : 0.25 * upSec.Fy * bf_up_Ag * 2.0;           // 25% ظرفیت خمشی طراحی در حالت دیگر
        double vft_N = Math.Max(tu_omega_N, hc_flange_tension);

        // ۴. محاسبه ممان خمشی اتصال (Mu)
        double mp_up_N = upSec.Fy * Math.Max(upSec.Z33, bf_up_mm * tf_up_mm * (hb_up_mm - tf_up_mm));
        // Mp uses the flange couple bf·tf·(h − tf) when that exceeds Z33. The transfer moment
        // governs only when analysis moments are smaller.
        double mu_transfer_N = s.IsSpecialSeismic ? (0.50 * mp_up_N) : (0.25 * mp_up_N);
        double vvc_N = Math.Max(Math.Max(upper.MaxM3Nmm, lower.MaxM3Nmm), mu_transfer_N);

        // محاسبه ضریب انتقال خمش (Bending Transfer Factor)
        double d_lever = Math.Max(hb_up_mm - tf_up_mm, 120.0);
        // The flange force is half the tension plus moment over the flange lever arm. For example,
        // 400 kN and 200 kN·m on a 300 mm arm give 200 + 666.7 = 866.7 kN.
        double ff_combined_N = 0.5 * vft_N + (vvc_N / d_lever);

        // ================================================
        // طراحی ورق‌های وصله
        // ================================================

        // ارتفاع مقطع میانی (شم) بال باکس تحتانی (Gap Distance)
        double column_gap_mm = Math.Max(0.0, (hb_low_mm - hb_up_mm) / 2.0);
        // The gap is half the depth difference. Below 2 mm no filler is used, and a deeper upper
        // section gives zero.
        double gapWidthMm = column_gap_mm < 2.0 ? 0.0 : ConnectionSettings.RoundUpTo(column_gap_mm, 2.0);

        // محاسبه ورق بال و ورق جان استاندارد
        double flPlateWidthN_mm = ConnectionSettings.RoundUpTo(Math.Max(bf_up_mm - 20.0, 100.0), 10.0);
        // The weld size stays 2 mm under the plate thickness and not above the flange thickness,
        // taken as at least 8 mm.
        double flPlateThickFL_mm = ConnectionSettings.PickStandardPlate(ff_combined_N / Math.Max(0.9 * s.PlateFyMPa * flPlateWidthN_mm, 1.0), Math.Max(tf_up_mm, 10.0));
        double weldSizeTg_mm = ConnectionSettings.PickStandardWeld(Math.Min(flPlateThickFL_mm - 2.0, Math.Max(tf_up_mm, 8.0)), ConnectionSettings.MinFilletWeldForThickness(Math.Min(flPlateThickFL_mm, tf_up_mm)));

        // طول موثر جوش ورق بال
        double flPlateLength_mm = ConnectionSettings.RoundUpTo(Math.Max(ff_combined_N / Math.Max(2.0 * 0.45 * s.WeldFexxMPa * 0.707 * weldSizeTg_mm, 1.0) + 30.0, 180.0), 20.0);
        // The weld length is the flange force over two fillet lines at 0.45·Fexx on a 0.707·a
        // throat, plus 30 mm and at least 180 mm. The reported plate length doubles it.
        double flPlateControlCheck = 2.0 * flPlateLength_mm;

        // محاسبه ورق جان استاندارد
        double wbPlateHeight_mm = ConnectionSettings.RoundUpTo(Math.Max(hb_up_mm - 2.0 * tf_up_mm - 40.0, 120.0), 10.0);
        double wbPlateThick_mm = ConnectionSettings.PickStandardPlate(vu_N / Math.Max(1.2 * s.PlateFyMPa * wbPlateHeight_mm, 1.0), Math.Max(tw_up_mm, 8.0));

        double flPlateWeldCap_N = 0.90 * s.PlateFyMPa * flPlateWidthN_mm * flPlateThickFL_mm;
        // The capacity deducts 20 mm from each weld line.
        double flAnchorWeld_N = 2.0 * (flPlateLength_mm - 20.0) * 0.45 * s.WeldFexxMPa * 0.707 * weldSizeTg_mm;
        double wbPlateCap_N = 1.2 * s.PlateFyMPa * wbPlateHeight_mm * wbPlateThick_mm;

        // جزئیات مصالح اتصال
        double gapPlateThickness_mm = 0.0;
        double dcrFinal = 0.0;
        string grooveWeldType = "";
        string spliceType = "";
        string boxBackingPlateThick = "";

        // ==================================================
        // تقسیم‌بندی براساس نوع ستون (ستون‌های باکس در مقابل ستون‌های آی)
        // ==================================================
        if (isBox && !s.IsExternalBoxSplicePlates)
        {
            // اتصال از طریق جوش شیاری نفوذی تمام (CJP) یا نفوذی نسبی (PJP) و ورق پشت بند
            double flangeWebLength = 2.0 * (bf_up_mm + hb_up_mm - 2.0 * tf_up_mm);
            // The demand compared against this is twice the flange force. In the PJP case it is
            // replaced by the PJP capacity.
            double reqCJP_N = 0.9 * upSec.Fy * (flangeWebLength * tf_up_mm);
            double cjpMaxCapTF = 0.60 * upSec.Fy * (2.0 * hb_up_mm * tw_up_mm);

            bool looseCJP = s.IsSpecialSeismic;
            double designGrooveSize = tf_up_mm;

            // PJP at 0.75·tf (min 6 mm) is tried only outside special seismic frames, and is kept
            // only if twice the flange force is within 95% of its capacity; otherwise CJP is used.
            // Math.Round rounds halves to even, so tf = 14 gives 10.5 → 10 mm.
            if (!looseCJP)
            {
                // استفاده از جوش شیاری نفوذی نسبی E=0.75ts همراه با پشت بند داخلی
                double relaxSize = Math.Max(6.0, Math.Round(0.75 * tf_up_mm));
                double pjpCap = 0.48 * s.WeldFexxMPa * (flangeWebLength * relaxSize);
                if (ff_combined_N * 2.0 <= pjpCap * 0.95)
                {
                    designGrooveSize = relaxSize;
                    reqCJP_N = pjpCap;
                }
                else
                {
                    looseCJP = true; // ارتقاء به جوش نفوذی تمام
                }
            }

            grooveWeldType = looseCJP ? "CJP (جوش شیاری نفوذ کامل دور تا دور باکس)" : "PJP (جوش شیاری نفوذ نسبی E=" + (int)designGrooveSize + "mm)";

            // طراحی ورق پشت بند داخلی بر اساس ضخامت بال باکس
            double backingThickness = ConnectionSettings.PickStandardPlate(Math.Max(8.0, 0.5 * tf_up_mm), 8.0);
            boxBackingPlateThick = "PL" + (int)backingThickness + "×40 (ورق پشت‌بند داخلی دور تا دور)";

            // محاسبه ورق واسط عرضی (Transition Plate) در صورت تفاوت سایز افقی
            if (gapWidthMm > 0.0)
            {
                gapPlateThickness_mm = ConnectionSettings.PickStandardPlate(Math.Max(tf_up_mm + 5.0, 20.0), 20.0);
                // From here the filler value holds the transition plate thickness, so
                // FillerPlateThicknessMm and the note report that plate.
                gapWidthMm = gapPlateThickness_mm;
                spliceType = "ورق واسط افقی (Transition PL" + (int)gapPlateThickness_mm + ") + " + (looseCJP ? "جوش CJP" : "جوش PJP") + " و ورق پشت‌بند";
            }
            else
            {
                spliceType = (looseCJP ? "جوش شیاری CJP" : "جوش شیاری PJP") + " با ورق پشت‌بند داخلی (BOX)";
            }

            // WeldSizeMm reports the groove size for internal box splices.
            weldSizeTg_mm = designGrooveSize;
            dcrFinal = Math.Max(2.0 * ff_combined_N / Math.Max(reqCJP_N, 1.0), vu_N / Math.Max(cjpMaxCapTF, 1.0));
        }
        else if (isBox && s.IsExternalBoxSplicePlates)
        {
            // ورق‌های وصله جوشی در 4 وجه بیرونی مقطع باکس
            grooveWeldType = "Fillet (ورق‌های وصله جوشی بیرونی در ۴ وجه باکس)";
            boxBackingPlateThick = "ندارد (ورق وصله بیرونی)";

            spliceType = gapWidthMm > 0.0 ? ("۴ ورق وصله جوشی بیرونی + ورق پرکننده PL" + (int)gapWidthMm + " (BOX)") : "۴ ورق وصله جوشی بیرونی در چهار وجه ستون باکس";
            // The flange force is checked against the smaller of plate yield and weld capacity,
            // and shear against the web plate.
            dcrFinal = Math.Max(ff_combined_N / Math.Max(Math.Min(flPlateWeldCap_N, flAnchorWeld_N), 1.0), vu_N / Math.Max(wbPlateCap_N, 1.0));
        }
        else
        {
            // ستون‌های آی شکل استاندارد H و I (در نظر گرفتن جوش فیلت یا نفوذی CJP برای بال‌ها)
            bool useFullCJP = s.IsSpecialSeismic;
            grooveWeldType = useFullCJP ? "CJP + Fillet" : "Fillet";
            boxBackingPlateThick = useFullCJP ? "ورق پشت‌بند بال (CJP Backing)" : "ندارد";
            spliceType = useFullCJP ? "جوش نفوذی کامل (CJP) + ورق‌های وصله بال و جان" : "ورق‌های وصله بال و جان جوشی";

            dcrFinal = Math.Max(
                ff_combined_N / Math.Max(Math.Min(flPlateWeldCap_N, flAnchorWeld_N), 1.0),
                vu_N / Math.Max(wbPlateCap_N, 1.0));
        }

        // خلاصه گزارش طراحی
        var detailsStr = (isBox && !s.IsExternalBoxSplicePlates)
            ? $"وصله ستون باکس ({lower.SectionName} → {upper.SectionName}) با {grooveWeldType} و {boxBackingPlateThick}" + (gapWidthMm > 0.0 ? $" + ورق واسط PL{(int)gapWidthMm}" : "") + " طراحی شد."
            : (gapWidthMm > 0.0 ? $"تغییر مقطع ستون ({lower.SectionName} → {upper.SectionName}) با ورق پرکننده/واسط PL{gapWidthMm:F0} طراحی شد." : $"وصله ستون ({lower.SectionName} → {upper.SectionName}) مطابق بند ۱۰-۳-۲-۵ جوابگو است.");

        // TuOmegaKn reports the larger of amplified tension and flange tension. Bolt fields stay
        // zero for these welded splices, and Passed allows up to 1.02.
        return new ColumnSpliceResult
        {
            Id = "CS-" + seq,
            Story = upper.Story,
            JointId = jointId,
            X = x, Y = y, Z = z,
            LowerColumnUniqueName = lower.UniqueName,
            LowerSection = lower.SectionName,
            UpperColumnUniqueName = upper.UniqueName,
            UpperSection = upper.SectionName,
            SectionChanged = sectionChanged,
            TuOmegaKn = Math.Round(vft_N / 1000.0, 1),
            VuKn = Math.Round(vu_N / 1000.0, 1),
            MuKnM = Math.Round(vvc_N / 1e6, 1),
            SpliceType = spliceType,
            FlangePlateWidthMm = flPlateWidthN_mm,
            FlangePlateLengthMm = flPlateControlCheck,
            FlangePlateThicknessMm = flPlateThickFL_mm,
            FillerPlateThicknessMm = gapWidthMm,
            WebPlateHeightMm = wbPlateHeight_mm,
            WebPlateThicknessMm = wbPlateThick_mm,
            WeldSizeMm = weldSizeTg_mm,
            BoltCountPerSide = 0,
            BoltDiaMm = 0.0,
            GrooveWeldType = grooveWeldType,
            BackingBarSpec = boxBackingPlateThick,
            DCR = Math.Round(dcrFinal, 3),
            Passed = dcrFinal <= 1.02,
            Note = detailsStr
        };
    }
}
