using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// <para><b>کنترل تیرهای لانه‌زنبوری (پیوست ۵ مبحث دهم)</b></para>
///
/// <para>تیرها از روی پیشوند نام مقطع یا الگوی ابعادی شناسایی می‌شوند و با نیروهای ترکیب‌بارهای مقاومتی ETABS،
/// نسبت‌های ویرندیل مقطع T، برش افقی پایهٔ جان، کمانش پایهٔ جان و خمش مقطع خالص محاسبه و با حد مجاز D/C مقایسه می‌شوند.</para>
/// </summary>
public static class CastellatedBeamCheck
{
    const double PhiFlexure = 0.9;
    const double PhiCompression = 0.9;
    const double PhiShear = 0.9;

    /// <summary>
    /// تیرهای لانه‌زنبوری را با تشخیص پیشوند نام مقطع (پیش‌فرض CPE/CAST/LB) یا الگوی ابعادی می‌یابد، نیروها را از
    /// خروجی تحلیل ETABS با ترکیبات مقاومتی طراحی فولادی می‌خواند، نسبت‌های ویرندیل، برش افقی و کمانش پایهٔ جان و
    /// خمش مقطع خالص را محاسبه و نسبت حاکم را در برابر حد مجاز D/C گزارش می‌کند.
    /// </summary>
    public static List<CastellatedBeamRow> Evaluate(
        ControlContext ctx,
        cSapModel sap,
        Dictionary<string, SteelFrameInfo> frames,
        Dictionary<string, SteelSection> catalog,
        string prefixText, double dcLimit)
    {
        var rows = new List<CastellatedBeamRow>();
        if (sap == null || frames == null || frames.Count == 0) return rows;

        var prefixes = ParsePrefixes(prefixText ?? "CPE,CAST,LB");
        var candidates = new List<SteelFrameInfo>();
        foreach (var f in frames.Values)
        {
            SteelSection sec;
            if (f.Role != SteelMemberRole.Beam) continue;
            if (!catalog.TryGetValue(f.Section, out sec)) continue;
            if (!IsCastellatedBeam(f.Section, sec, prefixes)) continue;
            candidates.Add(f);
        }
        if (candidates.Count == 0) return rows;

        // Forces come back in N and N·mm to match the mm and MPa section data, so the ratios are
        // dimensionless. The units are not reset afterwards.
        sap.SetPresentUnits(eUnits.N_mm_C);

        // ----------------------------------------------------------------------
        // فقط ترکیب‌بارهای مقاومتی برای خروجی نیروها انتخاب می‌شوند.
        // ----------------------------------------------------------------------
        var strengthCombos = GetStrengthCombos(sap);
        // When no strength combos are found, the current output selection is left as it is and is
        // not restored.
        bool restoreCombos = strengthCombos.Count > 0;
        if (restoreCombos)
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (var cn in strengthCombos) sap.Results.Setup.SetComboSelectedForOutput(cn, true);
        }

        var steelMatFy = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var steelMatE = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        foreach (var b in candidates)
        {
            SteelSection sec;
            if (!catalog.TryGetValue(b.Section, out sec)) continue;
            // This is the same size guard as the dimensional pattern. Sections matched by prefix
            // but too small to size a tee are skipped.
            if (sec.Depth <= 10 || sec.Width <= 10 || sec.Tf <= 0.5 || sec.Tw <= 0.5) continue;

            double fy, es;
            GetSteelMatProps(sap, sec.Material, steelMatFy, steelMatE, out fy, out es);
            var row = CheckSingleBeam(sap, b, sec, fy, es, dcLimit);
            if (row != null) rows.Add(row);
        }

        // Restoring selects all cases and combos. It does not bring back the selection that was
        // active before.
        if (restoreCombos) LoadCaseSelection.SelectAllForOutput(ctx, sap);

        // Failed rows come first, then higher governing ratios, then story and label.
        return rows.OrderByDescending(r => r.Passed ? 0 : 1).ThenByDescending(r => r.GoverningRatio)
            .ThenBy(r => r.Story).ThenBy(r => r.Label).ToList();
    }

    /// <summary>
    /// تشخیص تیر لانه‌زنبوری: تطبیق پیشوند نام مقطع یا الگوی ابعادی (نسبت بزرگ عمق به عرض بال و به ضخامت جان)
    /// </summary>
    public static bool IsCastellatedBeam(string sectionName, SteelSection sec, List<string> prefixes)
    {
        var nm = (sectionName ?? "").Trim();
        if (!string.IsNullOrEmpty(nm) && prefixes != null)
        {
            foreach (var p in prefixes)
            {
                if (nm.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        // الگوی ابعادی: عضو تیر با عمق نسبتاً بزرگ نسبت به عرض بال و ضخامت جان که جزو مقاطع ورق‌ساخته/قوطی/لوله/دوبل نیست.
        if (sec != null && sec.Family != SteelFamily.PG && sec.Family != SteelFamily.BOX && sec.Family != SteelFamily.Pipe
            && sec.Family != SteelFamily.DblUNP && sec.Family != SteelFamily.DblAngle
            && sec.Width > 10 && sec.Depth > 10 && sec.Tf > 0.5 && sec.Tw > 0.5)
        {
            var hwRatio = sec.Depth / sec.Tw;
            var princip = sec.Depth / sec.Width;
            // Example of the dimensional pattern: D = 450, bf = 150 and tw = 9.4 give 3.0 ≥ 2.85
            // and 47.9 ≥ 38.
            if (princip >= 2.85 && hwRatio >= 38.0) return true;
        }
        return false;
    }

    // ============================================================
    // کنترل یک تیر لانه‌زنبوری طبق پیوست ۵ مبحث دهم
    // ============================================================
    static CastellatedBeamRow CheckSingleBeam(
        cSapModel sap, SteelFrameInfo beam, SteelSection sec,
        double fy, double es, double dcLimit)
    {
        double D = sec.Depth, bf = sec.Width, tf = sec.Tf, tw = sec.Tw;

        // The opening geometry is derived from the expanded depth alone. For example, D = 450
        // gives L = 300, Dh = 300 and tee depth dt = 75. With tf = 10, dh = max(20, 67.5) = 67.5,
        // so dt is kept. Then D0 = 75, Dv ≈ 86.6 and Sp ≈ 323.2 mm.
        double L = D / 1.5;
        double Dh = L;                          // hole height
        double dt = 0.5 * (D - Dh);             // tee depth
        double dh = Math.Max(2 * tf, 0.15 * D);
        // When the tee would be shallower than the minimum, the tee is deepened and the opening
        // shrinks to fit. The 10 mm floor on Dh keeps Dv and the post buckling length positive.
        if (dt < dh) { dt = dh; Dh = Math.Max(10, D - 2 * dt); }
        double D0 = 0.25 * L;
        double Dv = Dh / (2 * Math.Sqrt(3));
        double Sp = 2 * D0 + 2 * Dv;            // post spacing

        // T-section above/below the opening:
        double webNet = Math.Max(0, dt - tf);
        double Aw = bf * tf;
        double Atop = webNet * tw;
        double Abot = Aw + Atop;
        if (Abot <= 1e-6) return null;
        double ybot = (Aw * (0.5 * tf) + Atop * (tf + 0.5 * webNet)) / Abot;
        // Dgof is the distance between the centroids of the two tees, with ybot measured from the
        // outer flange face. The 1 mm floor matters because Dgof divides Mu and Vu·Sp in the force
        // loop.
        double Dgof = Math.Max(1, D - 2 * ybot);
        double I0 = bf * tf * tf * tf / 12.0
                  + Aw * Math.Pow(ybot - 0.5 * tf, 2)
                  + tw * webNet * webNet * webNet / 12.0
                  + Atop * Math.Pow(tf + 0.5 * webNet - ybot, 2);
        double cDist = Math.Max(ybot, dt - ybot);
        // If cDist is near zero, Sb is 0. That makes Mn_vier 0, and the moment ratio then becomes
        // 9.99.
        double Sb = cDist > 1e-6 ? I0 / cDist : 0;
        double Zx = ComputeTeePlasticModulus(bf, tf, webNet, tw);

        // ضریب کاهش کمانش موضعی ساقهٔ مقطع T (Qs)
        double hw_over_tw = tw > 0 ? dt / tw : 0;
        // These are stem slenderness limits for Qs. For example, E = 200000 and Fy = 240 give
        // 0.75·√(E/Fy) ≈ 21.7 and 1.03·√(E/Fy) ≈ 29.7. At or below the first limit, Qs stays 1.
        double plateSlCls = 0.75 * Math.Sqrt(es / fy);
        double Qs = 1.0;
        if (hw_over_tw > plateSlCls)
        {
            double yPure = 1.03 * Math.Sqrt(es / fy);
            if (hw_over_tw <= yPure)
                Qs = Math.Max(0.25, 1.908 - 1.22 * hw_over_tw * Math.Sqrt(fy / es));
            else
                Qs = Math.Max(0.2, 0.69 * es / (fy * hw_over_tw * hw_over_tw));
        }

        // مقاومت محوری و خمشی مقطع T
        double Mn_Vier = 0.90 * Qs * fy * Abot;
        double Mn_vier = 0.90 * fy * Math.Min(Zx, 1.6 * Sb) * Math.Min(1.0, Qs + 0.15);

        // مقاومت برش افقی پایهٔ جان
        double Aj = 0.54 * fy * (D0 * tw);

        // کمانش پایهٔ جان
        double rmin = tw / Math.Sqrt(12.0);
        double K = 0.70;
        double gamma = rmin > 1e-6 ? K * Dh / rmin : 100;
        double Fe = Math.PI * Math.PI * es / (gamma * gamma);
        // Below Fy/Fe = 2.25 the inelastic curve applies; above it, 0.877·Fe applies. Near the
        // limit the two give close values.
        double Fcr = (fy / Fe <= 2.25) ? Math.Pow(0.658, fy / Fe) * fy : 0.877 * Fe;
        double fmin = D0 + 2 * Dv;
        double Zmin = tw * fmin * fmin / 6.0;
        double Mn_coop = 0.90 * Fcr * Zmin;

        // مقطع خالص در محل حفره
        double Inet = 2 * I0 + 2 * Abot * Math.Pow(0.5 * Dgof, 2);
        double Znet = Abot * Dgof;
        double Mn_net = 0.90 * fy * Znet;

        // ضریب بزرگ‌نمایی خیز
        double Ix = sec.I33 > 0 ? sec.I33 : (bf * Math.Pow(D, 3) - (bf - tw) * Math.Pow(Math.Max(0, D - 2 * tf), 3)) / 12.0;
        double ib = es / 2.6;
        double pl = Math.Max(1, tw * (D - Dh));
        // A length of 10 mm or less falls back to 0.1. The added term is capped at 0.35, and wc is
        // never below 1.
        double lextra = beam.LengthMm > 10 ? 24 * es * Inet / (beam.LengthMm * beam.LengthMm * ib * pl) : 0.1;
        double wc = Inet > 1e-6 ? Ix / (0.9 * Inet) * (1 + Math.Min(lextra, 0.35)) : 1.25;
        if (wc < 1.0) wc = 1.0;

        // نیروهای تحلیل
        int nRes = 0;
        string[] objs = null, elms = null, loadCases = null, stepTypes = null;
        double[] objSta = null, elmSta = null, stepNums = null;
        double[] axial = null, v2 = null, v3 = null, torsion = null, m2 = null, m3 = null;
        int ret = sap.Results.FrameForce(beam.UniqueName, eItemTypeElm.ObjectElm,
            ref nRes, ref objs, ref objSta, ref elms, ref elmSta, ref loadCases, ref stepTypes, ref stepNums,
            ref axial, ref v2, ref v3, ref torsion, ref m2, ref m3);

        double Dgr = Dgof;
        double maxVier = 0;
        double maxWebShear = 0;
        double maxWebBuckling = 0;
        double maxNetFlex = 0;

        // If FrameForce fails or returns no rows, every ratio stays 0. The row then reports a
        // governing ratio of 0 and does not pass.
        bool forcesRead = ret == 0 && nRes > 0 && m3 != null && v2 != null;
        if (forcesRead)
        {
            for (int i = 0; i < nRes; i++)
            {
                double Mu = Math.Abs(m3[i]);
                double Vu = Math.Abs(v2[i]);
                double Pu = axial != null ? Math.Abs(axial[i]) : 0.0;

                // ویرندیل: نیروی محوری و لنگر ثانویهٔ مقطع T
                double Pt = Mu / Dgr + 0.5 * Pu;
                // Mt is half the shear on each tee acting over half the post spacing D0, so Mt =
                // Vu/2 · D0/2.
                double Mt = 0.25 * Vu * D0;
                double ratioP = Mn_Vier > 0 ? Pt / Mn_Vier : 9.99;
                double ratioM = Mn_vier > 0 ? Mt / Mn_vier : 9.99;
                // This is the two-branch P–M interaction with its switch at 0.2. A ratio of 9.99
                // from a zero capacity always lands on the first branch.
                double ratioDC = (ratioP >= 0.2) ? ratioP + (8.0 / 9.0) * ratioM : 0.5 * ratioP + ratioM;
                if (ratioDC > maxVier) maxVier = ratioDC;

                // برش افقی پایهٔ جان
                double Vh = Vu * Sp / Dgr;
                double ratioShear = Aj > 0 ? Vh / Aj : 9.99;
                if (ratioShear > maxWebShear) maxWebShear = ratioShear;

                // کمانش پایهٔ جان
                double Mpost = Vh * (0.5 * Dh);
                double ratioBuck = Mn_coop > 0 ? Mpost / Mn_coop : 9.99;
                if (ratioBuck > maxWebBuckling) maxWebBuckling = ratioBuck;

                // خمش مقطع خالص
                double ratioNet = Mn_net > 0 ? Mu / Mn_net : 9.99;
                if (ratioNet > maxNetFlex) maxNetFlex = ratioNet;
            }
        }

        double governing = Math.Max(Math.Max(maxVier, maxWebShear), Math.Max(maxWebBuckling, maxNetFlex));
        string gov = "ویرندیل مقطع T";
        // Ties are resolved in this order: web-post shear, then web-post buckling, then net
        // flexure, then Vierendeel. When every ratio is 0, the mode reads as web-post shear.
        if (maxWebShear >= maxVier && maxWebShear >= maxWebBuckling && maxWebShear >= maxNetFlex) gov = "برش افقی پایهٔ جان";
        else if (maxWebBuckling >= maxVier && maxWebBuckling >= maxWebShear && maxWebBuckling >= maxNetFlex) gov = "کمانش پایهٔ جان";
        else if (maxNetFlex >= maxVier && maxNetFlex >= maxWebShear && maxNetFlex >= maxWebBuckling) gov = "خمش مقطع خالص";

        return new CastellatedBeamRow
        {
            UniqueName = beam.UniqueName,
            Label = beam.Label,
            Story = beam.Story,
            Section = beam.Section,
            ExpandedDepthMm = D,
            OpeningHeightMm = Dh,
            VierendeelRatio = maxVier,
            WebPostShearRatio = maxWebShear,
            WebPostBucklingRatio = maxWebBuckling,
            NetFlexureRatio = maxNetFlex,
            DeflectionMagFactor = wc,
            GoverningRatio = governing,
            GoverningMode = gov,
            Passed = forcesRead && governing <= dcLimit + 1e-6,
        };
    }

    // ==========================================================
    // اساس پلاستیک مقطع T
    // ==========================================================
    static double ComputeTeePlasticModulus(double bf, double tf, double hStem, double tw)
    {
        // Atot is half the tee area, because the plastic neutral axis splits the area equally. If
        // the flange alone holds at least half, the axis lies inside the flange at x = Atot / bf.
        double Atop = bf * tf, Astem = hStem * tw, Atot = 0.5 * (Atop + Astem);
        if (Atop >= Atot)
        {
            double x = Atot / bf;
            double Mtop = bf * x * (0.5 * x);
            double y = tf - x;
            double Mstem = bf * y * (0.5 * y);
            double Mbot = Astem * (y + 0.5 * hStem);
            return Mtop + Mstem + Mbot;
        }
        double y2 = tw > 1e-6 ? (Atot - Atop) / tw : 0;
        double Mtop2 = Atop * (y2 + 0.5 * tf);
        double Mstem2 = tw * y2 * (0.5 * y2);
        double remaining = Math.Max(0, hStem - y2);
        double Mbot2 = tw * remaining * (0.5 * remaining);
        return Mtop2 + Mstem2 + Mbot2;
    }

    /// <summary>Split prefix list (comma, semicolon, space).</summary>
    static List<string> ParsePrefixes(string text)
    {
        var list = new List<string>();
        // Whitespace-only text falls back to the defaults. Evaluate replaces only null.
        if (string.IsNullOrWhiteSpace(text)) { text = "CPE,CAST,LB"; }
        // The separators include the Arabic comma, so prefixes typed with Persian punctuation
        // still split.
        var parts = text.Split(new[] { ',', ';', '،', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var p = part.Trim();
            if (p.Length > 0) list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// ترکیب بارهای «حدّ طراحی» برای استحصال ردود لنگر-برش طراحی:
    /// نخست ترکیبات فولاد (<c>DesignSteel</c>) و در صورت خالی‌بودن، همهٔ ترکیبات پاسخ (<c>RespCombo</c>) برگردانده می‌شود.
    /// </summary>
    static List<string> GetStrengthCombos(cSapModel sap)
    {
        var result = new List<string>();
        try
        {
            int n = 0; string[] names = null;
            // Steel design strength combos are tried first. The fallback returns every response
            // combo, service combos included. API exceptions are swallowed, so an empty list means
            // neither source was usable.
            if (sap.DesignSteel.GetComboStrength(ref n, ref names) == 0 && n > 0 && names != null)
            {
                foreach (var nm in names) if (!string.IsNullOrWhiteSpace(nm)) result.Add(nm);
            }
        }
        catch { }
        if (result.Count == 0)
        {
            try
            {
                int n = 0; string[] names = null;
                if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && n > 0 && names != null)
                {
                    foreach (var nm in names) if (!string.IsNullOrWhiteSpace(nm)) result.Add(nm);
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>Read steel material Fy (MPa) and E (MPa) from ETABS, with per-model cache by material name.</summary>
    static void GetSteelMatProps(cSapModel sap, string matName,
        Dictionary<string, double> fyCache, Dictionary<string, double> eCache,
        out double fyMpa, out double eMpa)
    {
        // The defaults apply when the name is empty or the ETABS read fails. They also apply when
        // Fy is 50 or less or E is 10000 or less. Defaults are cached like read values, so each
        // material is queried once per Evaluate call.
        fyMpa = 240; eMpa = 200000;
        if (string.IsNullOrEmpty(matName)) return;
        // Both caches are always written together, so either both lookups hit or the material is
        // read afresh.
        if (fyCache.TryGetValue(matName, out fyMpa) && eCache.TryGetValue(matName, out eMpa)) return;

        double fy = 0, fu = 0, effFy = 0, effFu = 0, strainAtHardening = 0, strainAtMaxStress = 0, strainAtRupture = 0;
        int shapeType = 0, hysType = 0;
        if (sap.PropMaterial.GetOSteel(matName, ref fy, ref fu, ref effFy, ref effFu, ref shapeType, ref hysType,
            ref strainAtHardening, ref strainAtMaxStress, ref strainAtRupture, 0) == 0 && fy > 50)
        {
            fyMpa = fy;
        }
        else fyMpa = 240;

        double Ew = 0;
        double poisson = 0, thermalCoef = 0, shearMod = 0;
        if (sap.PropMaterial.GetMPIsotropic(matName, ref Ew, ref poisson, ref thermalCoef, ref shearMod, 0) == 0 && Ew > 10000)
        {
            eMpa = Ew;
        }
        else eMpa = 200000;

        fyCache[matName] = fyMpa;
        eCache[matName] = eMpa;
    }
}
