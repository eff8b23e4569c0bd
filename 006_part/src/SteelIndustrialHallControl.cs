/*
 * Builds a complete steel industrial hall in ETABS from user inputs, then analyses it, resizes it
 * and documents it. Run reads and clamps the dimensions and starts a blank kN-m model. It then
 * defines the material, sections and load patterns, and creates every frame through AddMem, which
 * adds the ETABS object and also records its geometry in a shared member list. Loads are attached
 * as members are created. Base restraints and combinations follow once all points exist. The saved
 * model then goes through up to four analyse-and-design rounds, which enlarge sections by
 * redefining them under the same names. Connection design, DXF sheets, a CSV steel list and result
 * tables are produced last from the final sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// قابلیت طراحی تمام‌خودکار سوله و خرپای فولادی صنعتی (Portal Frame / Truss / Single-Slope) در ETABS.
///   گام  1: تعیین ابعاد مدل سوله (دهانه، طول، تعداد و فاصله قاب‌ها، ارتفاع پاشنه، شیب سقف دوطرفه یا یک‌طرفه)
///   گام  2: ترسیم قاب خمشی ورق‌تیر با مقاطع متغیر (Non-Prismatic) یا خرپای مسطح/قوسی/یک‌طرفه
///   گام  3: تعریف الگوهای بار DEAD, LIVE_ROOF, SNOW_SYM/SNOW_UNBAL, WIND_X/WIND_UPLIFT و در صورت وجود جرثقیل CRANE_V/CRANE_H
///   گام  4: اعمال تکیه‌گاه گیردار (Fixed) یا مفصلی (Pinned) به پای ستون‌های سوله
///   گام  5: لاپه‌ها، اعضای طولی و مهاربندی دهانه‌های انتهایی
///   گام  6: تعریف ترکیبات LRFD و بهره‌برداری، تحلیل و طراحی فولاد
///   گام  7: حلقه بهینه‌سازی مقاطع تا رسیدن به Max D/C مطلوب و کنترل تغییرمکان جانبی و خیز
///   گام  8: طراحی اتصالات، نقشه‌های DXF (فونداسیون، مهاربندی سقف، قاب عرضی، اتصالات)
///            و مدل سه‌بعدی DXF به همراه لیست فولادها (CSV)
/// </summary>
public class SteelIndustrialHallControl : IControl
{
    /// <summary>
    /// Runs the whole workflow in one pass and returns a result holding tables and key values. Any
    /// exception thrown along the way is caught at the end and turned into a failed result.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        try
        {
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;

            // A null or blank project name falls back to the default, because the name becomes the
            // .EDB file name.
            string projectName = (ctx.GetText("ProjectName", "Industrial_Hall") ?? "Industrial_Hall").Trim();
            if (string.IsNullOrEmpty(projectName)) projectName = "Industrial_Hall";
            string hallType = ctx.GetText("HallType", "سوله ورق‌تیر شیبدار (Portal Frame PEB)") ?? "";
            // Each numeric input is clamped to a lower bound, so zero or negative entries still
            // give a buildable model. For example, a span of 4 becomes 6 m.
            double span = Math.Max(6.0, ctx.GetNumber("SpanM", 20.0));
            double length = Math.Max(6.0, ctx.GetNumber("LengthM", 36.0));
            double bay = Math.Max(3.0, ctx.GetNumber("BaySpacingM", 6.0));
            double eaveH = Math.Max(3.0, ctx.GetNumber("EaveHeightM", 6.5));
            double slopePct = Math.Max(5.0, ctx.GetNumber("RoofSlopePct", 15.0));
            int trussPanels = Math.Max(4, (int)Math.Round(ctx.GetNumber("TrussPanels", 10.0)));
            double trussDepth = Math.Max(0.5, ctx.GetNumber("TrussDepthM", 1.2));
            // The base is fixed only when the BaseSupport text contains the marker word. Any other
            // text, including an empty one, gives pinned bases.
            bool fixedBase = (ctx.GetText("BaseSupport", "") ?? "").Contains("گیردار");
            double windSpeedKmh = Math.Max(60.0, ctx.GetNumber("WindSpeedKmh", 100.0));
            // cpWall below is 0.55 when the EnclosureType text contains the marker, otherwise
            // 0.18.
            bool isEnclosed = (ctx.GetText("EnclosureType", "") ?? "").Contains("نیمه‌باز");
            double snowLoad = Math.Max(0.0, ctx.GetNumber("SnowLoadKgM2", 150.0));
            double roofDeadKgM2 = Math.Max(15.0, ctx.GetNumber("RoofDeadKgM2", 35.0));
            double craneTons = Math.Max(0.0, ctx.GetNumber("CraneCapacityTon", 0.0));
            bool doAnalysis = ctx.GetBool("RunAnalysisAndDesign", true);

            // The hall type is recognised by a Persian or an English substring. Portal and
            // single-slope can both be true. When neither the portal nor the arched marker is
            // present, the non-portal branch builds a pitched truss.
            bool isPortal = hallType.Contains("ورق‌تیر") || hallType.Contains("Portal");
            bool isSingleSlope = hallType.Contains("یک‌طرفه") || hallType.Contains("Single");
            bool isArched = hallType.Contains("قوسی") || hallType.Contains("Arched");

            // Pitched and arched trusses need an even panel count, so that a node sits at mid-span
            // and the diagonals can mirror about it. For example, 9 panels become 10.
            if (!isSingleSlope && (trussPanels % 2) != 0) trussPanels++;
            // The bay count is rounded from length/bay, and the real spacing dBay is then
            // recomputed to fit the length exactly. For example, 36 m with 7 m bays gives
            // round(5.14) = 5 bays of 7.2 m.
            int bays = Math.Max(1, (int)Math.Round(length / bay));
            double dBay = length / bays;
            // For a single slope the rise covers the full span, otherwise half of it. With a 20 m
            // span at 15 %, the gable rise is 10 × 0.15 = 1.5 m and the single-slope rise is 3.0
            // m.
            double riseCenter = isSingleSlope ? span * (slopePct / 100.0) : (span / 2.0) * (slopePct / 100.0);

            ctx.Log(string.Format(CultureInfo.InvariantCulture, "🏭 شروع طراحی تمام‌خودکار سوله و خرپا: {0}", hallType));
            ctx.Log(string.Format(CultureInfo.InvariantCulture,
                "📐 ابعاد: دهانه={0:0.##}m | طول={1:0.##}m ({2} دهانهٔ {3:0.##}m) | ارتفاع پاشنه={4:0.##}m | شیب={5:0.#}%",
                span, length, bays, dBay, eaveH, slopePct));

            // All coordinates and loads from here on are in kN and m. DefineOrUpdateSections
            // switches to N-mm only briefly and restores kN-m before returning.
            sap.InitializeNewModel(eUnits.kN_m_C);
            sap.File.NewBlank();
            sap.SetPresentUnits(eUnits.kN_m_C);

            // Initial depths in metres scale with the span, with extra depth when a crane exists.
            // A 20 m span without a crane gives a base depth of 0.32, an eave depth of 0.56 and a
            // ridge depth of 0.34.
            double colHBase = Math.Max(0.32, span * 0.016 + (craneTons > 0.0 ? 0.08 : 0.0));
            double colHEave = Math.Max(0.50, span * 0.028 + (craneTons > 0.0 ? 0.12 : 0.0));
            double rafHEave = colHEave;
            double rafHRidge = Math.Max(0.30, span * 0.017);
            double flW = span >= 24.0 ? 0.25 : 0.20;
            double flT = 0.014;
            double webT = 0.008;
            double chordSz = Math.Max(0.14, span * 0.0075);
            // The outside diameter of the truss web pipe is in millimetres, unlike the metre-based
            // sizes above it.
            double webPipeOd = 114.0;

            DefineSteelMaterial(sap);
            DefineOrUpdateSections(sap, colHBase, colHEave, rafHEave, rafHRidge, flW, flT, webT, chordSz, webPipeOd, isPortal);
            DefineIndustrialLoadPatterns(sap, craneTons > 0.0);

            double basicPressure = (windSpeedKmh / 3.6);
            // Wind pressure in kN/m² from speed in m/s. For 100 km/h: 27.78 m/s, squared 771.6, ×
            // 0.000613 × 0.85 ≈ 0.402 kN/m².
            double qWind = 0.000613 * basicPressure * basicPressure * 0.85;
            double cpWall = isEnclosed ? 0.55 : 0.18;
            // The pressure is turned into a line load per frame by multiplying by dBay. For
            // example, 0.402 × (0.8 + 0.55) × 6 ≈ 3.26 kN/m on the windward column.
            double windWallInKn = qWind * (0.8 + cpWall) * dBay;
            double windWallOutKn = qWind * (0.7 + cpWall) * dBay;
            // kg/m² is converted to kN/m over the tributary bay width. For example, 35 × 9.81 /
            // 1000 × 6 ≈ 2.06 kN/m.
            double roofDeadKnM = (roofDeadKgM2 * 9.81 / 1000.0) * dBay;
            double roofLiveKnM = 0.50 * dBay;
            // Snow is reduced by 1 % per slope percent above 10 %, with a floor of 0.65. At 15 %
            // the factor is 0.95, and from 45 % upward it stays at 0.65.
            double roofSlopeFac = slopePct <= 10.0 ? 1.0 : Math.Max(0.65, 1.0 - (slopePct - 10.0) * 0.01);
            // For example, 0.7 × 1.4715 × 0.95 × 6 ≈ 5.87 kN/m symmetric snow. The unbalanced case
            // is 1.25 times that, ≈ 7.34 kN/m.
            double snowSymKnM = 0.70 * (snowLoad * 9.81 / 1000.0) * roofSlopeFac * dBay;
            double snowUnbalKnM = 1.25 * snowSymKnM;

            List<IndustrialMember3D> members = new List<IndustrialMember3D>();

            // ==========================================
            // 5) خلق تمام اعضاء سازه‌ای سوله و خرپا
            // ==========================================
            string colSec = isPortal ? "PG-COL-TAP" : "PG-COL";
            // One transverse frame is created at each of the bays + 1 grid lines along Y, from 0
            // to the full length.
            for (int k = 0; k <= bays; k++)
            {
                double yg = k * dBay;
                // End frames carry half a bay of tributary area, so every load applied to them is
                // halved.
                double w_fac = (k == 0 || k == bays) ? 0.5 : 1.0;
                // On a single-slope hall the right column reaches the high side of the roof.
                double eaveOuter = isSingleSlope ? eaveH + riseCenter : eaveH;

                string colL = AddMem(sap, members, "COL", colSec, 0.0, yg, 0.0, 0.0, yg, eaveH, colHBase * 1000.0, colHEave * 1000.0, flW * 1000.0, 75.0);
                string colR = AddMem(sap, members, "COL", colSec, span, yg, 0.0, span, yg, eaveOuter, colHBase * 1000.0, colHEave * 1000.0, flW * 1000.0, 75.0);

                // Direction 4 is global X. Only the left column receives the WIND_X wall load, so
                // wind always acts from the left side.
                sap.FrameObj.SetLoadDistributed(colL, "WIND_X", 1, 4, 0.0, 1.0, windWallInKn * w_fac, windWallInKn * w_fac, "Global", true, true, eItemType.Objects);

                if (craneTons > 0.0)
                {
                    // The crane load point is given as a relative distance along the column. It
                    // sits about 1.5 m below the eave, but not lower than 3 m, and not above 0.85
                    // of the height. At 6.5 m eave this gives 5 / 6.5 ≈ 0.77; at a 3 m eave the
                    // 0.85 cap applies.
                    double yCrane = Math.Min(0.85, Math.Max(3.0, eaveH - 1.5) / eaveH);
                    // For 10 t the vertical load is 10 × 9.81 × 1.25 × 0.65 ≈ 79.7 kN on the left
                    // column and 40 % of that, ≈ 31.9 kN, on the right. The horizontal load is ≈
                    // 9.8 kN in global X on the left only.
                    double vCraneKn = craneTons * 9.81 * 1.25 * 0.65;
                    double hCraneKn = craneTons * 9.81 * 0.10;
                    sap.FrameObj.SetLoadPoint(colL, "CRANE_V", 1, 10, yCrane, vCraneKn, "Global", true, true, eItemType.Objects);
                    sap.FrameObj.SetLoadPoint(colR, "CRANE_V", 1, 10, yCrane, vCraneKn * 0.40, "Global", true, true, eItemType.Objects);
                    sap.FrameObj.SetLoadPoint(colL, "CRANE_H", 1, 4, yCrane, hCraneKn, "Global", true, true, eItemType.Objects);
                }

                if (isPortal)
                {
                    double crown = span / 2.0;
                    // Both rafters meet at mid-span. For a single slope the crown is at half the
                    // rise, so the two rafters form one straight line from eaveH to eaveH + rise.
                    double crownY = eaveH + (isSingleSlope ? riseCenter * 0.5 : riseCenter);
                    string rafL = AddMem(sap, members, "RAFTER", "PG-RAF-TAP", 0.0, yg, eaveH, crown, yg, crownY, rafHEave * 1000.0, rafHRidge * 1000.0, flW * 1000.0, 65.0);
                    string rafR = AddMem(sap, members, "RAFTER", "PG-RAF-TAP", span, yg, eaveOuter, crown, yg, crownY, rafHEave * 1000.0, rafHRidge * 1000.0, flW * 1000.0, 65.0);

                    // Unbalanced snow puts half the symmetric value on the left rafter and 1.25
                    // times that value on the right. The outward wall wind value is reused as roof
                    // uplift.
                    ApplyRoofLoads(sap, rafL, roofDeadKnM * w_fac, roofLiveKnM * w_fac, snowSymKnM * w_fac, snowSymKnM * 0.5 * w_fac, windWallOutKn * w_fac);
                    ApplyRoofLoads(sap, rafR, roofDeadKnM * w_fac, roofLiveKnM * w_fac, snowSymKnM * w_fac, snowUnbalKnM * w_fac, windWallOutKn * w_fac);
                }
                else
                {
                    List<double[]> topPts = new List<double[]>();
                    List<double[]> botPts = new List<double[]>();
                    for (int p = 0; p <= trussPanels; p++)
                    {
                        // Node elevations for each chord shape. Single slope rises linearly.
                        // Arched uses a parabola 4·rise·f(1−f), which peaks at rise when f = 0.5.
                        // Pitched uses a triangle for the top chord, and a bottom chord rising
                        // only a quarter as much.
                        double f = (double)p / (double)trussPanels;
                        double x = f * span;
                        double yTop, yBot;
                        if (isSingleSlope)
                        {
                            yBot = eaveH + (f * riseCenter);
                            yTop = yBot + trussDepth;
                        }
                        else if (isArched)
                        {
                            yBot = eaveH + (4.0 * riseCenter * f * (1.0 - f));
                            yTop = yBot + trussDepth;
                        }
                        else
                        {
                            double tri = 1.0 - Math.Abs(2.0 * f - 1.0);
                            yTop = eaveH + trussDepth + tri * riseCenter;
                            yBot = eaveH + tri * riseCenter * 0.25;
                        }
                        topPts.Add(new double[] { x, yg, yTop });
                        botPts.Add(new double[] { x, yg, yBot });
                    }

                    // The truss branch has already added full-height columns from the base to the
                    // eave. These extra COL members extend each column from eaveH up to the end
                    // node of the top chord.
                    AddMem(sap, members, "COL", colSec, 0.0, yg, eaveH, topPts[0][0], yg, topPts[0][2], colHEave * 1000.0, colHEave * 1000.0, flW * 1000.0, 75.0);
                    AddMem(sap, members, "COL", colSec, span, yg, eaveOuter, topPts[trussPanels][0], yg, topPts[trussPanels][2], colHEave * 1000.0, colHEave * 1000.0, flW * 1000.0, 75.0);

                    // Index 5 is the major-axis moment (M3). Releasing it at both ends makes each
                    // web member pin-connected in the plane of the truss.
                    bool[] releasesI = new bool[] { false, false, false, false, false, true };
                    bool[] releasesJ = new bool[] { false, false, false, false, false, true };
                    double[] zeroVec = new double[6];

                    for (int p = 0; p < trussPanels; p++)
                    {
                        string topMem = AddMem(sap, members, "CHORD", "TRUSS-CHORD", topPts[p][0], yg, topPts[p][2], topPts[p + 1][0], yg, topPts[p + 1][2], chordSz * 1000.0, chordSz * 1000.0, chordSz * 1000.0, 38.0);
                        AddMem(sap, members, "CHORD", "TRUSS-CHORD", botPts[p][0], yg, botPts[p][2], botPts[p + 1][0], yg, botPts[p + 1][2], chordSz * 1000.0, chordSz * 1000.0, chordSz * 1000.0, 34.0);

                        // Top chord panels in the second half take the full unbalanced snow, and
                        // those in the first half take half of the symmetric value.
                        bool inUpperHalf = p >= (trussPanels / 2);
                        ApplyRoofLoads(sap, topMem, roofDeadKnM * w_fac, roofLiveKnM * w_fac, snowSymKnM * w_fac, (inUpperHalf ? snowUnbalKnM : snowSymKnM * 0.5) * w_fac, windWallOutKn * w_fac);

                        // Verticals are created only at interior nodes (p = 1 … n−1), because the
                        // end nodes already connect to the extension columns.
                        if (p > 0)
                        {
                            string webV = AddMem(sap, members, "WEB", "TRUSS-WEB", botPts[p][0], yg, botPts[p][2], topPts[p][0], yg, topPts[p][2], 100.0, 100.0, 100.0, 16.0);
                            sap.FrameObj.SetReleases(webV, ref releasesI, ref releasesJ, ref zeroVec, ref zeroVec, eItemType.Objects);
                        }

                        // Diagonals run bottom-to-top-right in the left half and
                        // top-to-bottom-right in the right half, so the web pattern is mirrored
                        // about mid-span.
                        string webD = (p < trussPanels / 2)
                            ? AddMem(sap, members, "WEB", "TRUSS-WEB", botPts[p][0], yg, botPts[p][2], topPts[p + 1][0], yg, topPts[p + 1][2], 100.0, 100.0, 100.0, 16.0)
                            : AddMem(sap, members, "WEB", "TRUSS-WEB", topPts[p][0], yg, topPts[p][2], botPts[p + 1][0], yg, botPts[p + 1][2], 100.0, 100.0, 100.0, 16.0);
                        sap.FrameObj.SetReleases(webD, ref releasesI, ref releasesJ, ref zeroVec, ref zeroVec, eItemType.Objects);
                    }
                }
            }

            // اعضای عرضی طولی نگهدارنده لاپه‌ها و مهاربندهای سقف
            int nLat = isPortal ? Math.Max(6, (int)Math.Round(span / 2.0)) : trussPanels;
            for (int k = 0; k < bays; k++)
            {
                double yA = k * dBay;
                double yB = (k + 1) * dBay;
                double eaveRight = isSingleSlope ? eaveH + riseCenter : eaveH;

                // Eave struts at column tops join neighbouring frames along Y, with one member per
                // bay on each side.
                AddMem(sap, members, "STRUT", "STRUT-PIPE", 0.0, yA, eaveH, 0.0, yB, eaveH, 114.0, 114.0, 114.0, 13.5);
                AddMem(sap, members, "STRUT", "STRUT-PIPE", span, yA, eaveRight, span, yB, eaveRight, 114.0, 114.0, 114.0, 13.5);

                if (!isPortal)
                {
                    // Trusses also get struts at the top chord end nodes and at the bottom chord
                    // mid-span node. The mid-span elevation ym repeats the bottom chord formula
                    // used for the frame nodes, so the strut lands on those nodes.
                    double elevL = RoofElev(0.0, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    double elevR = RoofElev(span, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    AddMem(sap, members, "STRUT", "STRUT-PIPE", 0.0, yA, elevL, 0.0, yB, elevL, 114.0, 114.0, 114.0, 13.5);
                    AddMem(sap, members, "STRUT", "STRUT-PIPE", span, yA, elevR, span, yB, elevR, 114.0, 114.0, 114.0, 13.5);

                    int midP = trussPanels / 2;
                    double fm = (double)midP / (double)trussPanels;
                    double xm = fm * span;
                    double ym = isSingleSlope ? eaveH + fm * riseCenter
                                : (isArched ? eaveH + 4.0 * riseCenter * fm * (1.0 - fm)
                                : eaveH + (1.0 - Math.Abs(2.0 * fm - 1.0)) * riseCenter * 0.25);
                    AddMem(sap, members, "STRUT", "STRUT-PIPE", xm, yA, ym, xm, yB, ym, 114.0, 114.0, 114.0, 13.5);
                }

                for (int w = 1; w < nLat; w++)
                {
                    double xp = span * w / (double)nLat;
                    // RoofElev places each purlin on the rafter or top chord line at xp. For
                    // pitched and arched trusses, xp falls on the panel nodes.
                    double yp = RoofElev(xp, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    AddMem(sap, members, "PURLIN", "PURLIN-Z180", xp, yA, yp, xp, yB, yp, 180.0, 180.0, 75.0, 11.5);
                }

                // Only the first and last bays receive bracing, which is crossed both in the walls
                // and in the roof. With a single bay both conditions hit the same bay, but the
                // bracing is added once.
                if (k == 0 || k == bays - 1)
                {
                    AddMem(sap, members, "BRACE", "BRACE-2L", 0.0, yA, 0.0, 0.0, yB, eaveH, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", 0.0, yB, 0.0, 0.0, yA, eaveH, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", span, yA, 0.0, span, yB, eaveRight, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", span, yB, 0.0, span, yA, eaveRight, 80.0, 80.0, 80.0, 11.0);

                    // The roof X-braces cross between the eave line and the ridge at mid-span, in
                    // each half of the span, using the roof elevations at 0, span/2 and span.
                    double xm = span / 2.0;
                    double ym0 = RoofElev(0.0, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    double ym1 = RoofElev(xm, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    double ym2 = RoofElev(span, span, eaveH, riseCenter, trussDepth, isPortal, isSingleSlope, isArched);
                    AddMem(sap, members, "BRACE", "BRACE-2L", 0.0, yA, ym0, xm, yB, ym1, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", xm, yA, ym1, 0.0, yB, ym0, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", xm, yA, ym1, span, yB, ym2, 80.0, 80.0, 80.0, 11.0);
                    AddMem(sap, members, "BRACE", "BRACE-2L", span, yA, ym2, xm, yB, ym1, 80.0, 80.0, 80.0, 11.0);
                }
            }

            // This must run after every member is created, because it restrains all points that
            // exist at that moment with |z| < 0.05 m, which is the column feet.
            ApplyBaseRestraints(sap, fixedBase);
            DefineIndustrialCombos(sap, craneTons > 0.0);

            // Strength design uses the LRFD combinations, and the deflection check uses the two
            // service combinations whose results are later read back by ReadDesignAndDispl.
            foreach (string combo in new string[] { "LRFD_1_DEAD_SNOW", "LRFD_2_DEAD_UNBAL_SNOW", "LRFD_3_UPLIFT_WIND", "LRFD_4_CRANE", "LRFD_5_DEAD_ROOF_LIVE" })
                sap.DesignSteel.SetComboStrength(combo, true);
            foreach (string combo in new string[] { "SERV_DEFL", "SERV_WIND" })
                sap.DesignSteel.SetComboDeflection(combo, true);

            string outDir = ctx.OutputFolder;
            if (string.IsNullOrWhiteSpace(outDir))
                outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ETABS-Tools",
                    "IndustrialHall_" + DateTime.Now.ToString("yyyyMMdd_HHmm"));
            Directory.CreateDirectory(outDir);

            string modelPath = Path.Combine(outDir, projectName + ".EDB");
            // The model is saved to a file before the first analysis, and saved again after every
            // resize.
            sap.File.Save(modelPath);

            double maxDc = 0.0, maxDriftMm = 0.0, maxDeflMm = 0.0;
            // The drift limit is height/240 with a crane and height/60 without one; the deflection
            // limit is span/240. A 6.5 m eave gives 27.1 mm or 108.3 mm, and a 20 m span gives
            // 83.3 mm.
            double driftLimitMm = (craneTons > 0.0) ? (eaveH * 1000.0 / 240.0) : (eaveH * 1000.0 / 60.0);
            double deflLimitMm = span * 1000.0 / 240.0;
            int iters = 0;
            bool analysed = false;

            if (doAnalysis)
            {
                // At most four analyse-and-design rounds run. The loop stops when analysis returns
                // non-zero, when D/C ≤ 0.95 and both displacement limits pass, or after round 4.
                // Later rounds grow sizes up to caps; for example, the eave depth goes 0.56 → 0.64
                // → 0.72 → 0.80 m. Flange width and web thickness stay the same.
                for (int it = 1; it <= 4; it++)
                {
                    iters = it;
                    int runRes = sap.Analyze.RunAnalysis();
                    if (runRes != 0) break;

                    sap.DesignSteel.StartDesign();
                    ReadDesignAndDispl(sap, out maxDc, out maxDriftMm, out maxDeflMm);
                    analysed = true;

                    ctx.Log(string.Format(CultureInfo.InvariantCulture,
                        "🔄 دور طراحی {0}: Max D/C = {1:0.00} | Drift = {2:0.0}mm (حد {3:0.0}) | Defl = {4:0.0}mm (حد {5:0.0})",
                        it, maxDc, maxDriftMm, driftLimitMm, maxDeflMm, deflLimitMm));

                    if ((maxDc <= 0.95 && maxDriftMm <= driftLimitMm && maxDeflMm <= deflLimitMm) || it == 4) break;

                    // The model must be unlocked before its sections can change. Redefining the
                    // sections under the same names updates every frame that already uses them.
                    sap.SetModelIsLocked(false);
                    colHEave = Math.Min(1.20, colHEave + 0.08);
                    colHBase = Math.Min(0.75, colHBase + 0.05);
                    rafHEave = colHEave;
                    rafHRidge = Math.Min(0.80, rafHRidge + 0.05);
                    flT = Math.Min(0.025, flT + 0.003);
                    chordSz = Math.Min(0.32, chordSz + 0.04);
                    webPipeOd = Math.Min(193.0, webPipeOd + 26.0);
                    DefineOrUpdateSections(sap, colHBase, colHEave, rafHEave, rafHRidge, flW, flT, webT, chordSz, webPipeOd, isPortal);
                    sap.File.Save(modelPath);
                }
            }

            // ==========================================
            // 6) طراحی خودکار اتصالات مهندسی و لیست فولادها
            // ==========================================
            IndustrialConnResults conn = IndustrialConnections.Design(sap, span, dBay, eaveH, slopePct,
                (isPortal ? colHBase : colHEave) * 1000.0, flW * 1000.0, rafHEave * 1000.0, flW * 1000.0,
                (isPortal ? rafHRidge : chordSz) * 1000.0, roofDeadKgM2, snowLoad, windWallOutKn,
                fixedBase, isPortal, craneTons);

            ctx.Log(string.Format(CultureInfo.InvariantCulture, "🔩 نیروهای طراحی اتصالات: Pu={0:0.0}kN | Uplift={1:0.0}kN | Vbase={2:0.0}kN | M_haunch={3:0.0}kN.m",
                conn.MaxCompKn, conn.MaxUpliftKn, conn.MaxBaseShearKn, conn.MaxHaunchMomentKnM));

            // The weight per metre of a tapered member uses the average web depth plus two
            // flanges, at 7850 kg/m³. For example, ((0.32 + 0.56) / 2 × 0.008 + 2 × 0.2 × 0.014) ×
            // 7850 ≈ 71.6 kg/m.
            double colWtKgM = ((colHBase + colHEave) * 0.5 * webT + 2.0 * flW * flT) * 7850.0;
            double rafWtKgM = ((rafHEave + rafHRidge) * 0.5 * webT + 2.0 * flW * flT) * 7850.0;
            // Only COL and RAFTER entries are updated from the final sizes. Truss chords, webs,
            // purlins, struts and braces keep the values recorded by AddMem.
            foreach (var m in members)
            {
                if (m.Role == "COL")
                {
                    m.DepthStartMm = (isPortal ? colHBase : colHEave) * 1000.0; m.DepthEndMm = colHEave * 1000.0; m.WidthMm = flW * 1000.0;
                    m.UnitWeightKgM = isPortal ? colWtKgM : (colHEave * webT + 2.0 * flW * flT) * 7850.0;
                }
                else if (m.Role == "RAFTER")
                {
                    m.DepthStartMm = rafHEave * 1000.0; m.DepthEndMm = rafHRidge * 1000.0; m.WidthMm = flW * 1000.0;
                    m.UnitWeightKgM = rafWtKgM;
                }
            }

            string mainCol = isPortal
                ? string.Format(CultureInfo.InvariantCulture, "PG-COL ({0:0}->{1:0}x{2:0})", colHBase * 1000.0, colHEave * 1000.0, flW * 1000.0)
                : string.Format(CultureInfo.InvariantCulture, "PG-COL ({0:0}x{1:0})", colHEave * 1000.0, flW * 1000.0);
            string mainRaf = isPortal
                ? string.Format(CultureInfo.InvariantCulture, "PG-RAF ({0:0}->{1:0}x{2:0})", rafHEave * 1000.0, rafHRidge * 1000.0, flW * 1000.0)
                : string.Format(CultureInfo.InvariantCulture, "BOX {0:0}x{0:0}x8", chordSz * 1000.0);

            string dxfFound = Path.Combine(outDir, "01_Industrial_Foundation_Anchor_Plan.dxf");
            string dxfRoof = Path.Combine(outDir, "02_Industrial_Roof_Bracing_Plan.dxf");
            string dxfElev = Path.Combine(outDir, "03_Industrial_Main_Frame_Elevation.dxf");
            string dxfConn = Path.Combine(outDir, "04_Industrial_Connection_Plates_Details.dxf");
            string dxf3D = Path.Combine(outDir, "05_Industrial_3D_Model.dxf");
            string bomCsv = Path.Combine(outDir, "Industrial_BOM_Schedule.csv");

            // The list is written first because its total tonnage feeds the connection sheet and
            // the summary.
            double totalSteel = IndustrialDrawings.WriteBomCsv(bomCsv, members, conn);

            IndustrialDrawings.WriteSheet1FoundationPlan(dxfFound, span, length, bays, conn, projectName);
            IndustrialDrawings.WriteSheet2RoofBracingPlan(dxfRoof, members, span, length, eaveH, bays, conn, projectName);
            IndustrialDrawings.WriteSheet3FrameElevation(dxfElev, members, span, eaveH, riseCenter, slopePct, isPortal, hallType, mainCol, mainRaf);
            IndustrialDrawings.WriteSheet4ConnectionPlates(dxfConn, conn, totalSteel, span, length, projectName);
            IndustrialDrawings.WriteSheet5Model3D(dxf3D, members, conn, span, length, bays);

            ctx.Log("✅ ۴ شیت نقشه اجرایی سوله + مدل سه‌بعدی + لیستوفر صادر شد. وزن کل = " + totalSteel.ToString("0.00", CultureInfo.InvariantCulture) + " تن.");

            ControlResult res = ControlResult.Ok(string.Format(CultureInfo.InvariantCulture,
                "سوله/خرپا در {0} دور طراحی و بهینه‌سازی شد (Max D/C={1:0.00} | وزن کل={2:0.00} تن | ۴ شیت نقشه اجرایی + مدل ۳بعدی صادر شد).",
                iters, maxDc, totalSteel));

            ResultTable t1 = new ResultTable("خلاصه مهندسی، کنترل‌ها و صفحه پلیت‌های سوله", "بخش", "مشخصات طراحی‌شده", "وضعیت");
            t1.AddRow("سیستم و مقاطع نهایی", mainCol + " | " + mainRaf, iters > 0 ? ("Max D/C = " + maxDc.ToString("0.00", CultureInfo.InvariantCulture)) : "مدل ساخته شد");
            t1.AddRow("تغییرمکان جانبی و خیز", string.Format(CultureInfo.InvariantCulture, "Drift={0:0.0}mm (حد {1:0.0}) | Defl={2:0.0}mm (حد {3:0.0})",
                maxDriftMm, driftLimitMm, maxDeflMm, deflLimitMm), (analysed && maxDriftMm <= driftLimitMm && maxDeflMm <= deflLimitMm) ? "PASS" : "بررسی شود");
            t1.AddRow("بیس‌پلیت و انکربولت (Uplift)", conn.BasePlateNote, "طراحی شد");
            t1.AddRow("اتصال پاشنه (Haunch Plate)", string.Format(CultureInfo.InvariantCulture,
                "PL {0:0}x{1:0}x{2:0} + {3}xM{4} A325 + Stiff PL={5:0}mm",
                conn.HaunchPlateWMm, conn.HaunchPlateHMm, conn.HaunchPlateTMm, conn.HaunchBoltCount, conn.HaunchBoltDiaMm, conn.StiffenerTMm), "طراحی شد");
            t1.AddRow("اتصال تاج (Ridge Splice)", string.Format(CultureInfo.InvariantCulture,
                "PL {0:0}x{1:0}x{2:0} + {3}xM{4} A325",
                conn.RidgePlateWMm, conn.RidgePlateHMm, conn.RidgePlateTMm, conn.RidgeBoltCount, conn.RidgeBoltDiaMm), "طراحی شد");
            t1.AddRow("ورق گره خرپا و لاپه", string.Format(CultureInfo.InvariantCulture,
                "Gusset t={0:0}mm ({1}xM{2}) | لاپه {3} ({4} ردیف سگراد)",
                conn.GussetTMm, conn.GussetBoltsPerMember, conn.GussetBoltDiaMm, conn.PurlinSection, conn.SagrodRows), conn.PurlinPass ? "PASS" : "CHECK");
            // Steel per plan area, from tonnes. For example, 30 t over 20 × 36 = 720 m² gives 41.7
            // kg/m².
            t1.AddRow("وزن کل فولاد و پلیت‌ها", totalSteel.ToString("0.00", CultureInfo.InvariantCulture) + " تن (" +
                (totalSteel * 1000.0 / (span * length)).ToString("0.0", CultureInfo.InvariantCulture) + " kg/m²)", "لیستوفر صادر شد");
            res.AddTable(t1);

            ResultTable t2 = new ResultTable("فایل‌های خروجی اجرایی سوله و خرپا", "شیت", "نام فایل");
            t2.AddRow("ETABS", Path.GetFileName(modelPath));
            t2.AddRow("S-01", Path.GetFileName(dxfFound));
            t2.AddRow("S-02", Path.GetFileName(dxfRoof));
            t2.AddRow("S-03", Path.GetFileName(dxfElev));
            t2.AddRow("S-04", Path.GetFileName(dxfConn));
            t2.AddRow("3D", Path.GetFileName(dxf3D));
            t2.AddRow("BOM", Path.GetFileName(bomCsv));
            res.AddTable(t2);

            res.Set("OutputFolder", outDir);
            res.Set("ModelPath", modelPath);
            res.Set("TotalSteelTon", Math.Round(totalSteel, 2));
            res.Set("MaxDC", Math.Round(maxDc, 3));
            return res;
        }
        catch (Exception ex)
        {
            ctx.Log("❌ خطا در طراحی سوله و خرپا: " + ex.Message);
            return ControlResult.Failed("خطا در طراحی سوله و خرپا: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the top-of-roof elevation at position x, matching the rafter line for portals and
    /// the top chord formulas for trusses. For a pitched truss at x = span/2, this is eaveH + depth
    /// + rise.
    /// </summary>
    private static double RoofElev(double x, double span, double eaveH, double rise, double trussD, bool isPortal, bool isSingleSlope, bool isArched)
    {
        double f = x / span;
        if (isPortal) return eaveH + (isSingleSlope ? f : 1.0 - Math.Abs(2.0 * f - 1.0)) * rise;
        if (isSingleSlope) return eaveH + f * rise + trussD;
        if (isArched) return eaveH + (4.0 * rise * f * (1.0 - f)) + trussD;
        return eaveH + trussD + (1.0 - Math.Abs(2.0 * f - 1.0)) * rise;
    }

    private static void DefineSteelMaterial(cSapModel sap)
    {
        // ST37 is defined in kN-m units: E = 200 GPa, ν = 0.3, unit weight 77 kN/m³, Fy = 240 MPa
        // and Fu = 370 MPa.
        sap.PropMaterial.SetMaterial("ST37", eMatType.Steel, -1, "", "");
        sap.PropMaterial.SetMPIsotropic("ST37", 200000000.0, 0.30, 0.0000117, 0.0);
        sap.PropMaterial.SetWeightAndMass("ST37", 1, 77.0, 0.0);
        sap.PropMaterial.SetOSteel_1("ST37", 240000.0, 370000.0, 276000.0, 425500.0, 1, 0, 0.015, 0.11, 0.17, -0.10, 0.0);
    }

    /// <summary>
    /// Called once at setup and again on every resize round. Each call rewrites the same section
    /// names, so the assigned frames follow the new sizes.
    /// </summary>
    private static void DefineOrUpdateSections(cSapModel sap, double colHBase, double colHEave, double rafHEave, double rafHRidge, double flW, double flT, double webT, double chordSz, double webPipeOd, bool isPortal)
    {
        sap.PropFrame.SetISection("PG-COL-BASE", "ST37", colHBase, flW, flT, webT, flW, flT, -1, "", "");
        sap.PropFrame.SetISection("PG-COL-EAVE", "ST37", colHEave, flW, flT, webT, flW, flT, -1, "", "");
        sap.PropFrame.SetISection("PG-COL", "ST37", colHEave, flW, flT, webT, flW, flT, -1, "", "");
        sap.PropFrame.SetISection("PG-RAF-EAVE", "ST37", rafHEave, flW, flT, webT, flW, flT, -1, "", "");
        sap.PropFrame.SetISection("PG-RAF-RIDGE", "ST37", rafHRidge, flW, flT, webT, flW, flT, -1, "", "");

        // The tapered sections vary from a base-depth end section to an eave-depth end section,
        // over a single segment that spans the whole member. The end sections must exist first,
        // which is why they are set above.
        if (isPortal)
        {
            string[] endI = new string[] { "PG-COL-BASE" };
            string[] endJ = new string[] { "PG-COL-EAVE" };
            double[] startLenR = new double[] { 1.0 };
            int[] varType = new int[] { 1 };
            int[] symType = new int[] { 3 };
            int[] nSeg = new int[] { 2 };
            sap.PropFrame.SetNonPrismatic("PG-COL-TAP", 1, ref endI, ref endJ, ref startLenR, ref varType, ref symType, ref nSeg, -1, "", "");

            string[] endRI = new string[] { "PG-RAF-EAVE" };
            string[] endRJ = new string[] { "PG-RAF-RIDGE" };
            double[] startLenRR = new double[] { 1.0 };
            int[] varTypeR = new int[] { 1 };
            int[] symTypeR = new int[] { 3 };
            int[] nSegR = new int[] { 2 };
            sap.PropFrame.SetNonPrismatic("PG-RAF-TAP", 1, ref endRI, ref endRJ, ref startLenRR, ref varTypeR, ref symTypeR, ref nSegR, -1, "", "");
        }

        // The sections below are given in millimetres, so the units are switched to N-mm. They
        // must be switched back to kN-m, because the caller continues in metres.
        sap.SetPresentUnits(eUnits.N_mm_C);
        double cMm = chordSz * 1000.0;
        // The chord flange thickness is 6 % of the size, held between 10 and 18 mm. A 150 mm chord
        // gets 10 mm flanges and an 8 mm web.
        double cWt = Math.Min(18.0, Math.Max(10.0, cMm * 0.06));
        sap.PropFrame.SetISection("TRUSS-CHORD", "ST37", cMm, cMm, cWt, Math.Max(8.0, cWt * 0.65), cMm, cWt, -1, "", "");
        sap.PropFrame.SetPipe("TRUSS-WEB", "ST37", webPipeOd, Math.Max(6.0, webPipeOd * 0.05), -1, "", "");
        sap.PropFrame.SetISection("PURLIN-Z180", "ST37", 180.0, 75.0, 4.0, 3.0, 75.0, 4.0, -1, "", "");
        sap.PropFrame.SetPipe("STRUT-PIPE", "ST37", 114.0, 5.0, -1, "", "");
        sap.PropFrame.SetPipe("BRACE-2L", "ST37", 89.0, 5.0, -1, "", "");
        sap.SetPresentUnits(eUnits.kN_m_C);
    }

    private static void DefineIndustrialLoadPatterns(cSapModel sap, bool hasCrane)
    {
        // Only DEAD has a self-weight multiplier of 1, so member weight is counted once. The roof
        // and environmental patterns carry only the loads assigned to frames.
        sap.LoadPatterns.Add("DEAD", eLoadPatternType.Dead, 1.0, true);
        sap.LoadPatterns.Add("LIVE_ROOF", eLoadPatternType.Rooflive, 0.0, true);
        sap.LoadPatterns.Add("SNOW_SYM", eLoadPatternType.Snow, 0.0, true);
        sap.LoadPatterns.Add("SNOW_UNBAL", eLoadPatternType.Snow, 0.0, true);
        sap.LoadPatterns.Add("WIND_X", eLoadPatternType.Wind, 0.0, true);
        sap.LoadPatterns.Add("WIND_UPLIFT", eLoadPatternType.Wind, 0.0, true);
        if (hasCrane)
        {
            sap.LoadPatterns.Add("CRANE_V", eLoadPatternType.Live, 0.0, true);
            sap.LoadPatterns.Add("CRANE_H", eLoadPatternType.Live, 0.0, true);
        }
    }

    private static void DefineIndustrialCombos(cSapModel sap, bool hasCrane)
    {
        // Each combination is a linear sum of load patterns with the factor given beside each
        // pattern. The crane combinations exist only when crane patterns were created.
        AddCombo(sap, "LRFD_1_DEAD_SNOW", Tuple.Create("DEAD", 1.20), Tuple.Create("SNOW_SYM", 1.60));
        AddCombo(sap, "LRFD_2_DEAD_UNBAL_SNOW", Tuple.Create("DEAD", 1.20), Tuple.Create("SNOW_UNBAL", 1.60));
        AddCombo(sap, "LRFD_3_UPLIFT_WIND", Tuple.Create("DEAD", 0.90), Tuple.Create("WIND_UPLIFT", 1.00), Tuple.Create("WIND_X", 1.00));
        AddCombo(sap, "SERV_DEFL", Tuple.Create("DEAD", 1.00), Tuple.Create("SNOW_SYM", 1.00));
        AddCombo(sap, "SERV_WIND", Tuple.Create("DEAD", 1.00), Tuple.Create("WIND_X", 0.70));
        AddCombo(sap, "LRFD_5_DEAD_ROOF_LIVE", Tuple.Create("DEAD", 1.20), Tuple.Create("LIVE_ROOF", 1.60));
        if (hasCrane)
        {
            AddCombo(sap, "LRFD_4_CRANE", Tuple.Create("DEAD", 1.20), Tuple.Create("CRANE_V", 1.60), Tuple.Create("CRANE_H", 1.60), Tuple.Create("SNOW_SYM", 0.50));
            AddCombo(sap, "SERV_CRANE", Tuple.Create("DEAD", 1.00), Tuple.Create("CRANE_V", 1.00), Tuple.Create("CRANE_H", 1.00));
        }
    }

    private static void AddCombo(cSapModel sap, string name, params Tuple<string, double>[] items)
    {
        // Type 0 creates a linear additive combination. Each item then adds one pattern with its
        // scale factor.
        sap.RespCombo.Add(name, 0);
        foreach (var item in items)
        {
            eCNameType cType = eCNameType.LoadCase;
            sap.RespCombo.SetCaseList(name, ref cType, item.Item1, item.Item2);
        }
    }

    /// <summary>
    /// DEAD, roof live and snow act in the gravity direction (10). Snow cases are skipped when they
    /// are zero. Uplift uses direction 6, global Z, so a positive value pushes the roof upward.
    /// </summary>
    private static void ApplyRoofLoads(cSapModel sap, string frameName, double dead, double liveR, double snowS, double snowU, double uplift)
    {
        sap.FrameObj.SetLoadDistributed(frameName, "DEAD", 1, 10, 0.0, 1.0, dead, dead, "Global", true, true, eItemType.Objects);
        sap.FrameObj.SetLoadDistributed(frameName, "LIVE_ROOF", 1, 10, 0.0, 1.0, liveR, liveR, "Global", true, true, eItemType.Objects);
        if (snowS > 0.0) sap.FrameObj.SetLoadDistributed(frameName, "SNOW_SYM", 1, 10, 0.0, 1.0, snowS, snowS, "Global", true, true, eItemType.Objects);
        if (snowU > 0.0) sap.FrameObj.SetLoadDistributed(frameName, "SNOW_UNBAL", 1, 10, 0.0, 1.0, snowU, snowU, "Global", true, true, eItemType.Objects);
        sap.FrameObj.SetLoadDistributed(frameName, "WIND_UPLIFT", 1, 6, 0.0, 1.0, uplift, uplift, "Global", true, true, eItemType.Objects);
    }

    private static void ApplyBaseRestraints(cSapModel sap, bool fixedBase)
    {
        int nPoints = 0;
        string[] names = null;
        sap.PointObj.GetNameList(ref nPoints, ref names);
        // Restraints are applied to every point at ground level. Fixed restrains all six degrees
        // of freedom, while pinned restrains only the three translations.
        if (names == null) return;
        bool[] restraint = fixedBase
            ? new bool[] { true, true, true, true, true, true }
            : new bool[] { true, true, true, false, false, false };
        foreach (var n in names)
        {
            double x = 0.0, y = 0.0, z = 0.0;
            sap.PointObj.GetCoordCartesian(n, ref x, ref y, ref z, "Global");
            if (Math.Abs(z) < 0.05) sap.PointObj.SetRestraint(n, ref restraint, eItemType.Objects);
        }
    }

    private static void ReadDesignAndDispl(cSapModel sap, out double maxDc, out double maxDriftMm, out double maxDeflMm)
    {
        maxDc = 0.0; maxDriftMm = 0.0; maxDeflMm = 0.0;
        // Any failure while reading results is passed on to the caller.
        try
        {
            int nDes = 0;
            string[] frameNames = null, comboNames = null, errors = null, warnings = null;
            double[] ratio = null;
            int[] ratioType = null;
            double[] location = null;
            // Takes the largest steel D/C ratio over the All group. Ratios of 100 or more are
            // ignored, so they do not set the maximum.
            sap.DesignSteel.GetSummaryResults("All", ref nDes, ref frameNames, ref ratio, ref ratioType, ref location, ref comboNames, ref errors, ref warnings, eItemType.Group);
            if (ratio != null)
            {
                for (int i = 0; i < nDes; i++) if (ratio[i] > maxDc && ratio[i] < 100.0) maxDc = ratio[i];
            }
        }
        catch { throw; }
        try
        {
            // Only the two service combinations are selected, so the joint displacement table
            // holds just their rows.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            sap.Results.Setup.SetComboSelectedForOutput("SERV_WIND", true);
            sap.Results.Setup.SetComboSelectedForOutput("SERV_DEFL", true);
            int nDtl = 0;
            string[] obj = null, elm = null, combo = null, stepType = null;
            double[] stepNum = null, u1 = null, u2 = null, u3 = null, r1 = null, r2 = null, r3 = null;
            sap.Results.JointDispl("All", eItemTypeElm.GroupElm, ref nDtl, ref obj, ref elm, ref combo, ref stepType, ref stepNum, ref u1, ref u2, ref u3, ref r1, ref r2, ref r3);
            for (int i = 0; i < nDtl; i++)
            {
                if (combo != null)
                {
                    // Results come back in metres and are converted to mm. Drift is the largest
                    // |U1| of any joint under SERV_WIND, and deflection is the largest |U3| under
                    // SERV_DEFL; both are absolute joint movements.
                    if (combo[i] == "SERV_WIND") maxDriftMm = Math.Max(maxDriftMm, Math.Abs(u1[i]) * 1000.0);
                    if (combo[i] == "SERV_DEFL") maxDeflMm = Math.Max(maxDeflMm, Math.Abs(u3[i]) * 1000.0);
                }
            }
        }
        catch { throw; }
    }

    private static string AddMem(cSapModel sap, List<IndustrialMember3D> list, string role, string sec, double x1, double y1, double z1, double x2, double y2, double z2, double dStartMm, double dEndMm, double wMm, double wtKgM)
    {
        // The empty name lets ETABS assign one. That assigned name is returned, so loads and
        // releases can be attached to the member. The same entry stores the geometry and nominal
        // sizes in the shared list that feeds the drawings and the steel list.
        string nm = "";
        sap.FrameObj.AddByCoord(x1, y1, z1, x2, y2, z2, ref nm, sec, "", "Global");
        list.Add(new IndustrialMember3D 
        { 
            Name = nm, Role = role, Section = sec, 
            X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2, 
            DepthStartMm = dStartMm, DepthEndMm = dEndMm, WidthMm = wMm, UnitWeightKgM = wtKgM 
        });
        return nm;
    }
}
