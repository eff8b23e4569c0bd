/*
 * Finds the largest yield strength among the longitudinal rebar materials of beam sections,
 * reading in N-mm units so the value is in MPa. Factor turns it into 0.4 + fy/700; for example,
 * 420 gives 1.0, 300 gives about 0.829, and 0 or less gives 1.0.
 */
using System;
using System.Collections.Generic;
using ETABSv1;
using Etabs.Sdk;

// تنش تسلیمِ میلگردِ تیرهای مدل — در یک جا، برای روال‌های کنترل.
public static class RebarFy
{
    /// <summary>بزرگ‌ترین fy (MPa) بین مصالحِ میلگردِ طولیِ مقاطعِ تیرهای مدل؛
    /// اگر چیزی خوانده نشود 0 → ضریب ۱.</summary>
    public static double MaxBeamFy(ControlContext ctx, cSapModel sap)
    {
        double fy = 0;
        eUnits oldUnits = eUnits.N_mm_C;
        try
        {
            oldUnits = sap.GetPresentUnits();
            // The previous units are restored in finally, whatever happens here.
            sap.SetPresentUnits(eUnits.N_mm_C);   // شدتِ تسلیم به MPa
            // Collects, case-insensitively, the sections of frame objects whose design orientation
            // is Beam.
            var beamSec = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            string[] oNames = null;
            if (sap.FrameObj.GetNameList(ref n, ref oNames) == 0 && oNames != null)
                foreach (var o in oNames)
                {
                    eFrameDesignOrientation dir = eFrameDesignOrientation.Null;
                    if (sap.FrameObj.GetDesignOrientation(o, ref dir) != 0 ||
                        dir != eFrameDesignOrientation.Beam) continue;
                    string sec = "", aut = "";
                    if (sap.FrameObj.GetSection(o, ref sec, ref aut) == 0) beamSec.Add(sec);
                }
            int m = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref m, ref names) == 0 && names != null)
                foreach (var nm in names)
                {
                    // When no beam section was found, the filter is skipped and every frame
                    // section is examined.
                    if (beamSec.Count > 0 && !beamSec.Contains(nm)) continue;
                    string mat = "", tag = "";
                    double cT = 0, cB = 0, tL = 0, tR = 0, bL = 0, bR = 0;
                    // Only sections that have beam rebar data and a non-empty longitudinal
                    // material take part.
                    if (sap.PropFrame.GetRebarBeam(nm, ref mat, ref tag,
                            ref cT, ref cB, ref tL, ref tR, ref bL, ref bR) != 0 ||
                        string.IsNullOrEmpty(mat)) continue;
                    double f = 0, mod = 0, eps = 0, und = 0, ov = 0, app = 0;
                    int type = 0, shape = 0;
                    bool g = false;
                    if (sap.PropMaterial.GetORebar(mat, ref f, ref mod, ref eps, ref und,
                            ref type, ref shape, ref ov, ref app, ref g, 0) == 0)
                        fy = Math.Max(fy, f);
                }
        }
        catch (Exception ex)
        {
            // On an exception, the largest fy found so far (possibly 0) is still returned.
            ctx.Log("⚠️ fy میلگرد تیرها خوانده نشد: " + ex.Message);
        }
        finally { try { sap.SetPresentUnits(oldUnits); } catch { } }
        return fy;
    }

    // ضریب fy: ۰.۴ + fy/۷۰۰ (مبحث نهم ۹-۱۱-۲-۶-۲)
    public static double Factor(double fy) => fy <= 0 ? 1.0 : 0.4 + fy / 700.0;
}
