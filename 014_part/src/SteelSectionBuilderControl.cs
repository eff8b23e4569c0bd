/*
 * Builds one built-up steel frame section in an open ETABS model from user inputs and defines it
 * directly, without drawing it. Run reads the settings from the context, unlocks the model, and
 * switches units to N-mm so that every millimetre value passed later keeps its meaning. It then
 * calls EnsureSteelMaterial for an ST37 or ST52 material. If the configuration text contains
 * "BOX", it defines a tube. Otherwise it looks up a catalog profile, combines one or two profiles
 * with optional twin cover plates, and defines the result as a general section through SetGeneral,
 * whose return code is checked before the weight and property table are reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ساخت مستقیم مقاطع مرکب فولادی در ETABS با استفاده از فرمولگذاری هندسی بدون نیاز به Section Designer.
/// پشتیبانی از تک و دوبل پروفیل IPE/IPB/UNP/CPE با ورق تقویتی و همچنین مقاطع مجوف مرکب (BOX).
/// </summary>
public class SteelSectionBuilderControl : IControl
{
    /// <summary>
    /// Catalog dimensions in mm, keyed case-insensitively. The profile name is also upper-cased
    /// before lookup, so "ipe240" and "IPE240" both resolve.
    /// </summary>
    private static readonly Dictionary<string, ProfDim> Catalog = new Dictionary<string, ProfDim>(StringComparer.OrdinalIgnoreCase)
    {
        // گروه IPE
        { "IPE140", new ProfDim(140, 73, 4.7, 6.9) },
        { "IPE160", new ProfDim(160, 82, 5.0, 7.4) },
        { "IPE180", new ProfDim(180, 91, 5.3, 8.0) },
        { "IPE200", new ProfDim(200, 100, 5.6, 8.5) },
        { "IPE220", new ProfDim(220, 110, 5.9, 9.2) },
        { "IPE240", new ProfDim(240, 120, 6.2, 9.8) },
        { "IPE270", new ProfDim(270, 135, 6.6, 10.2) },
        { "IPE300", new ProfDim(300, 150, 7.1, 10.7) },
        { "IPE330", new ProfDim(330, 160, 7.5, 11.5) },
        { "IPE360", new ProfDim(360, 170, 8.0, 12.7) },

        // گروه IPB
        { "IPB160", new ProfDim(160, 160, 8.0, 13.0) },
        { "IPB180", new ProfDim(180, 180, 8.5, 14.0) },
        { "IPB200", new ProfDim(200, 200, 9.0, 15.0) },
        { "IPB220", new ProfDim(220, 220, 9.5, 16.0) },
        { "IPB240", new ProfDim(240, 240, 10.0, 17.0) },
        { "IPB260", new ProfDim(260, 260, 10.0, 17.5) },
        { "IPB280", new ProfDim(280, 280, 10.5, 18.0) },
        { "IPB300", new ProfDim(300, 300, 11.0, 19.0) },

        // گروه UNP (ناودانی استاندارد)
        { "UNP140", new ProfDim(140, 60, 7.0, 10.0) },
        { "UNP160", new ProfDim(160, 65, 7.5, 10.5) },
        { "UNP180", new ProfDim(180, 70, 8.0, 11.0) },
        { "UNP200", new ProfDim(200, 75, 8.5, 11.5) },
        { "UNP220", new ProfDim(220, 80, 9.0, 12.5) },
        { "UNP240", new ProfDim(240, 85, 9.5, 13.0) },

        // گروه CPE
        { "CPE270", new ProfDim(270, 91, 5.3, 8.0) },
        { "CPE300", new ProfDim(300, 100, 5.6, 8.5) },
        { "CPE330", new ProfDim(330, 110, 5.9, 9.2) },
        { "CPE360", new ProfDim(360, 120, 6.2, 9.8) },
        { "CPE400", new ProfDim(400, 135, 6.6, 10.2) },
        { "CPE450", new ProfDim(450, 150, 7.1, 10.7) }
    };

    /// <summary>
    /// Dimensions of a single rolled profile, in mm, as the formulas use them: overall depth H,
    /// flange width B, web thickness Tw and flange thickness Tf, so the clear web height is H -
    /// 2Tf.
    /// </summary>
    private struct ProfDim
    {
        public double H;
        public double B;
        public double Tw;
        public double Tf;

        public ProfDim(double h, double b, double tw, double tf)
        {
            H = h;
            B = b;
            Tw = tw;
            Tf = tf;
        }
    }

    /// <summary>
    /// Any exception, including a failing ETABS call, is caught at the end and returned as a failed
    /// result rather than thrown.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        try
        {
            var sap = (cSapModel)ctx.Etabs.SapModel;

            // باز کردن خودکار مدل از حالت قفل شده و تنظیم واحدهای نیوتن-میلی‌متر
            sap.SetModelIsLocked(false);
            // The units must be set before any section is defined, because every dimension below
            // is in mm and the areas and inertias are in mm² and mm⁴.
            sap.SetPresentUnits(eUnits.N_mm_C);

            string cfg = ctx.GetText("ConfigType", "تک پروفیل + ورق تقویتی (IPE/IPB + PL)") ?? "";
            string baseProf = (ctx.GetText("BaseProfile", "IPE240") ?? "IPE240").Trim().ToUpperInvariant();
            // Inputs are clamped rather than rejected. Gap and cover sizes cannot go below zero,
            // and a zero cover width or thickness removes the plates entirely. Box sides are at
            // least 100 mm and the box wall at least 6 mm.
            double gap = Math.Max(0.0, ctx.GetNumber("DoubleGapMm", 0.0));
            double coverW = Math.Max(0.0, ctx.GetNumber("CoverPlateWidthMm", 200.0));
            double coverT = Math.Max(0.0, ctx.GetNumber("CoverPlateThickMm", 12.0));
            double boxBase = Math.Max(100.0, ctx.GetNumber("BoxDepthMm", 300.0));
            double boxW = Math.Max(100.0, ctx.GetNumber("BoxWidthMm", 300.0));
            double boxT = Math.Max(6.0, ctx.GetNumber("BoxThickMm", 15.0));
            // The grade is chosen by substring: any text containing "52" selects ST52, and
            // anything else, including null, falls back to ST37.
            bool isSt52 = (ctx.GetText("SteelGrade", "ST37 (Fy = 240 MPa)") ?? "ST37")
                          .IndexOf("52", StringComparison.OrdinalIgnoreCase) >= 0;

            // آماده‌سازی مصالح فولادی در ETABS
            string mat = EnsureSteelMaterial(sap, isSt52);

            string sectionName = (ctx.GetText("SectionName", "") ?? "").Trim();

            double A, I33, I22, S33, S22, Z33, Z22, r33, r22, D33, D22, J, As2, As3;
            int ret;

            // This test is case-sensitive, and the default configuration text does not contain
            // "BOX", so by default the I-shape branch runs.
            if (cfg.Contains("BOX"))
            {
                // ساخت مستقیم مقطع مجوف قوطی مرکب
                if (string.IsNullOrEmpty(sectionName))
                {
                    sectionName = string.Format(CultureInfo.InvariantCulture,
                        "BOX{0:0}x{1:0}x{2:0}", boxBase, boxW, boxT);
                }

                // ETABS builds the tube from its own geometry. The properties computed below are
                // used only for the weight and the report. For 300 x 300 x 15 with no name given,
                // the section is named BOX300x300x15.
                ret = sap.PropFrame.SetTube(sectionName, mat, boxBase, boxW, boxT, boxT, -1, "", "");
                D33 = boxBase;
                D22 = boxW;

                double innerW = boxBase - 2.0 * boxT;
                double innerH = boxW - 2.0 * boxT;
                // Example with 300, 300, 15: the inner void is 270 x 270, so A = 90000 - 72900 =
                // 17100 mm².
                A = (boxBase * boxW) - (innerW * innerH);
                I33 = (boxW * Math.Pow(boxBase, 3) - innerH * Math.Pow(innerW, 3)) / 12.0;
                I22 = (boxBase * Math.Pow(boxW, 3) - innerW * Math.Pow(innerH, 3)) / 12.0;
                S33 = I33 / (boxBase / 2.0);
                S22 = I22 / (boxW / 2.0);

                // Plastic moduli are the outer rectangle's bd²/4 minus the void's bd²/4.
                Z33 = (boxW * boxBase * boxBase - innerH * innerW * innerW) / 4.0;
                Z22 = (boxBase * boxW * boxW - innerW * innerH * innerH) / 4.0;
                J = (2.0 * boxT * Math.Pow((boxBase - boxT) * (boxW - boxT), 2)) /
                    ((boxBase - boxT) + (boxW - boxT)); // تقریب بسته جدار نازک

                As2 = 2.0 * boxBase * boxT;
                As3 = 2.0 * boxW * boxT;

                r33 = Math.Sqrt(I33 / A);
                r22 = Math.Sqrt(I22 / A);
            }
            else
            {
                // محاسبه خصوصیات هندسی مقاطع مرکب I-Shape
                if (!Catalog.TryGetValue(baseProf, out ProfDim prof))
                    return ControlResult.Failed($"پروفیل «{baseProf}» در کاتالوگ موجود نیست.");

                // Two profiles are assumed when the configuration text contains any of three
                // marker substrings. A CPE base name also turns on the CPE reduction factors
                // applied to the web terms.
                bool isTwoProfile = cfg.Contains("دوبل") || cfg.Contains("2IPE") || cfg.Contains("2UNP");
                bool isCpe = cfg.Contains("CPE") || baseProf.StartsWith("CPE");

                int count = isTwoProfile ? 2 : 1;
                // Example for IPE240: webH = 240 - 19.6 = 220.4, web area = 1366.5, flange area =
                // 2352, so singleA is about 3718.5 mm².
                double webH = prof.H - 2.0 * prof.Tf;
                double webArea = (isCpe ? 0.55 : 1.0) * webH * prof.Tw;
                double flangeArea = 2.0 * prof.B * prof.Tf;
                double singleA = webArea + flangeArea;

                double singleI33 = (isCpe ? 0.88 : 1.0) * (prof.Tw * Math.Pow(webH, 3) / 12.0) +
                                   2.0 * (prof.B * Math.Pow(prof.Tf, 3) / 12.0 + prof.B * prof.Tf *
                                   Math.Pow((prof.H - prof.Tf) / 2.0, 2));
                double singleI22 = 2.0 * (prof.Tf * Math.Pow(prof.B, 3) / 12.0) +
                                   webH * Math.Pow(prof.Tw, 3) / 12.0;

                // مشخصات دوبل پروفیل جفتی (بدون تماس مستقیم جان)
                double offset = isTwoProfile ? (prof.B + gap) / 2.0 : 0.0;
                double combinedA = count * singleA;
                double combinedI33 = count * singleI33;
                // Each profile's centroid is offset (B + gap)/2 from the weak axis. For IPE240
                // with gap 0, each adds singleA × 60² to I22, while I33 simply doubles.
                double combinedI22 = count * (singleI22 + singleA * Math.Pow(offset, 2));

                // خصوصیات هندسی ورق پوششی جفتی
                double coverA = coverW > 0.0 && coverT > 0.0 ? (2.0 * coverW * coverT) : 0.0;
                // Each plate's centroid sits half a plate thickness beyond the profile face. For H
                // = 240 and a 12 mm plate, that is 126 mm from the strong axis, and coverA = 2 ×
                // 200 × 12 = 4800 mm².
                double coverOffset = prof.H / 2.0 + coverT / 2.0;
                double coverI33 = coverW > 0.0 && coverT > 0.0 ? (2.0 * (coverW * Math.Pow(coverT, 3) / 12.0 + coverW * coverT * Math.Pow(coverOffset, 2))) : 0.0;
                double coverI22 = coverW > 0.0 && coverT > 0.0 ? (2.0 * (coverT * Math.Pow(coverW, 3) / 12.0)) : 0.0;

                A = combinedA + coverA;
                I33 = combinedI33 + coverI33;
                I22 = combinedI22 + coverI22;
                D33 = prof.H + (coverT > 0.0 && coverW > 0.0 ? (2.0 * coverT) : 0.0);
                // Overall width is the wider of the profiles and the plate. For two IPE240 at zero
                // gap with a 200 mm plate, D22 = max(240, 200) = 240.
                D22 = Math.Max(isTwoProfile ? (2.0 * prof.B + gap) : prof.B, coverW);

                S33 = I33 / (D33 / 2.0);
                S22 = I22 / (D22 / 2.0);

                // مدول مقطع پلاستیک تقریبی
                Z33 = 1.12 * S33;
                Z22 = 1.18 * S22;

                // سطوح برشی مؤثر
                As2 = count * webH * prof.Tw * (isCpe ? 0.65 : 1.0);
                As3 = count * 2.0 * prof.B * prof.Tf * 0.83 + coverA * 0.83;

                // ثابت پیچش: مقطع بسته برای دوبل پروفیل با ورق، در غیر این صورت مجموع اجزای جدار نازک باز
                J = isTwoProfile && coverA > 0.0
                    ? 2.0 * coverT * Math.Pow((D33 - coverT) * (D22 - prof.Tw), 2) / Math.Max(1.0, (D33 - coverT) + (D22 - prof.Tw))
                    : count * (2.0 * prof.B * Math.Pow(prof.Tf, 3) + webH * Math.Pow(prof.Tw, 3)) / 3.0
                      + (coverA > 0.0 ? 2.0 * coverW * Math.Pow(coverT, 3) / 3.0 : 0.0);

                r33 = Math.Sqrt(I33 / A);
                r22 = Math.Sqrt(I22 / A);

                if (string.IsNullOrEmpty(sectionName))
                {
                    string basePart = isTwoProfile ? ("2" + baseProf) : baseProf;
                    // Example name: two IPE240 with 200 x 12 plates gives "2IPE240+2PL200x12".
                    // Without plates, it is just "2IPE240".
                    sectionName = coverW > 0.0 && coverT > 0.0
                        ? string.Format(CultureInfo.InvariantCulture, "{0}+2PL{1:0}x{2:0}", basePart, coverW, coverT)
                        : basePart;
                }

                // تعریف مقطع ساخته شده به عنوان یک مقطع عمومی در ETABS
                ret = sap.PropFrame.SetGeneral(sectionName, mat, D33, D22, A, As2, As3, J, I22, I33, S22, S33, Z22, Z33, r22, r33, -1, "", "");
            }

            // Both branches leave their ETABS return code in ret. Any non-zero code is reported as
            // a failure with that code.
            if (ret != 0)
                return ControlResult.Failed($"خطا در تعریف مقطع «{sectionName}» در ETABS (کد {ret}).");

            // A in mm² is converted to m² and multiplied by 7850 kg/m³. For A = 17100 mm², that
            // gives about 134.2 kg/m.
            double mass = (A / 1_000_000.0) * 7850.0; // وزن واحد طول بر حسب کیلوگرم بر متر (kg/m)

            ctx.Log($"✅ مقطع مرکب «{sectionName}» بدون نیاز به Section Designer مستقیماً در ETABS ساخته شد.");

            var result = ControlResult.Ok("مقطع «" + sectionName + "» (" + mass.ToString("0.0", CultureInfo.InvariantCulture) + " kg/m) با موفقیت در مدل ETABS تعریف شد.");
            var table = new ResultTable("مشخصات هندسی و مقاومتی مقطع ساخته\u200Cشده", new[] { "پارامتر", "مقدار", "واحد" });
            table.AddRow("نام مقطع", sectionName, "—");
            table.AddRow("ابعاد کل (H × B)", D33.ToString("0.#", CultureInfo.InvariantCulture) + " × " + D22.ToString("0.#", CultureInfo.InvariantCulture), "mm");
            // Report values are converted from mm units: area ÷100 to cm², inertia ÷10⁴ to cm⁴,
            // modulus ÷10³ to cm³, and radius ÷10 to cm.
            table.AddRow("مساحت مقطع (A)", (A / 100.0).ToString("0.00", CultureInfo.InvariantCulture), "cm²");
            table.AddRow("وزن واحد طول", mass.ToString("0.00", CultureInfo.InvariantCulture), "kg/m");
            table.AddRow("ممان اینرسی قوی (I33)", (I33 / 10000.0).ToString("0.0", CultureInfo.InvariantCulture), "cm⁴");
            table.AddRow("ممان اینرسی ضعیف (I22)", (I22 / 10000.0).ToString("0.0", CultureInfo.InvariantCulture), "cm⁴");
            table.AddRow("مدول مقطع پلاستیک (Z33 / Z22)", (Z33 / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " / " + (Z22 / 1000.0).ToString("0.0", CultureInfo.InvariantCulture), "cm³");
            table.AddRow("شعاع ژیراسیون (r33 / r22)", (r33 / 10.0).ToString("0.00", CultureInfo.InvariantCulture) + " / " + (r22 / 10.0).ToString("0.00", CultureInfo.InvariantCulture), "cm");
            result.AddTable(table);

            return result;
        }
        catch (Exception ex)
        {
            return ControlResult.Failed("خطا در ساخت مقطع مرکب: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the name of an existing material matching ST37 or ST52 case-insensitively, spelled
    /// as the model stores it. If none matches, it creates and configures the material and returns
    /// the new name.
    /// </summary>
    private static string EnsureSteelMaterial(cSapModel sap, bool isSt52)
    {
        string steelName = isSt52 ? "ST52" : "ST37";
        int n = 0;
        string[] names = null;
        // The name list is read each time, so a material defined in an earlier run is reused
        // instead of being redefined.
        sap.PropMaterial.GetNameList(ref n, ref names);

        if (names != null)
        {
            foreach (string name in names)
            {
                if (string.Equals(name, steelName, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }

        // تعریف مصالح جدید استاندارد
        sap.PropMaterial.SetMaterial(steelName, eMatType.Steel, -1, "", "");
        // Isotropic properties in N-mm units: an elastic modulus of 200000 MPa, a Poisson ratio of
        // 0.30, and a thermal coefficient.
        sap.PropMaterial.SetMPIsotropic(steelName, 200000.0, 0.30, 0.0000117);
        sap.PropMaterial.SetWeightAndMass(steelName, 1, 7.7e-05); // وزن مخصوص فولاد [N/mm3]

        double yieldStrength = isSt52 ? 360.0 : 240.0; // MPa
        double ultStrength = isSt52 ? 520.0 : 370.0;   // MPa

        // Sets the minimum yield and tensile strengths, with the expected strengths taken as 1.15
        // times each.
        sap.PropMaterial.SetOSteel_1(
            steelName,
            yieldStrength, ultStrength, yieldStrength * 1.15, ultStrength * 1.15,
            1, 0, 0.015, 0.11, 0.17, -0.10);

        return steelName;
    }
}
