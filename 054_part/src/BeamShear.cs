using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Probable moment, shear amplification and gravity-case shear for beams.
///  A) GRAVITY SHEAR Vg: the largest factored shear of each beam over the load
///     combinations that hold no seismic load case.
///  B) DESIGN SHEAR Ve: the sway shear from the probable moments at both beam ends,
///     plus the gravity shear (negative gravity shear is not added).
/// </summary>
public static class BeamShear
{
    /// <summary>
    /// Vg for each beam = max over GRAVITY combinations only of the absolute V2 shear
    /// read from that combination. A combination counts as gravity when no load case
    /// it uses is seismic (a response-spectrum case or a case of quake design type) -
    /// judged transitively so a combo that factors in a seismic combo is correctly
    /// excluded. Returns null when nothing could be read.
    /// </summary>
    public static Dictionary<string, double> GravityShear(ControlContext ctx, cSapModel sap, IEnumerable<PlanBeam> beams)
    {
        try
        {
            int comboCount = 0; string[] combos = null;
            // A failed call and a model with no combinations both end here with null, the same
            // result as any later failure.
            if (sap.RespCombo.GetNameList(ref comboCount, ref combos) != 0 || comboCount == 0)
            { ctx.Log("Vg: ترکیبِ بار در مدل نیست."); return null; }

            var seismicCases = SeismicCases(sap);
            // Depth starts at 0, so a nested combination can go eight levels deep before it is
            // treated as seismic.
            var gravity = combos.Take(comboCount).Where(c => !HasSeismic(sap, c, seismicCases, 0)).ToList();
            if (gravity.Count == 0) { ctx.Log("Vg: ترکیبِ ثقلیِ بی‌زلزله پیدا نشد."); return null; }
            // Clearing every case and combination first means the force query returns rows only
            // for the gravity combinations chosen here.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            foreach (string c in gravity) sap.Results.Setup.SetComboSelectedForOutput(c, true);

            var vg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var beam in beams)
            {
                int n = 0; string[] obj = null, elm = null, loadCase = null, stepType = null;
                double[] objSta = null, elmSta = null, stepNum = null;
                double[] p = null, v2 = null, v3 = null, t = null, m2 = null, m3 = null;
                // Rows come back for every output station and every selected combination, n in
                // all.
                int err = sap.Results.FrameForce(beam.UniqueName, eItemTypeElm.ObjectElm, ref n,
                    ref obj, ref objSta, ref elm, ref elmSta, ref loadCase, ref stepType, ref stepNum,
                    ref p, ref v2, ref v3, ref t, ref m2, ref m3);
                // A beam whose query fails or returns no rows is left out of the dictionary, not
                // set to zero.
                if (err == 0 && n != 0)
                    vg[beam.UniqueName] = Enumerable.Take(v2, n).Select(Math.Abs).Max();
            }
            ctx.Log("Vg ِ تیرها (برشِ ثقلیِ ضریب‌دار، " + gravity.Count + " ترکیبِ بی‌زلزله): " + vg.Count + " تیر.");
            // An empty result is returned as null, just like a failure.
            return vg.Count > 0 ? vg : null;
        }
        catch (Exception ex) { ctx.Log("Vg ِ تیرها خوانده نشد: " + ex.Message); return null; }
    }

    private static HashSet<string> SeismicCases(cSapModel sap)
    {
        var cases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int n = 0; string[] names = null;
        sap.LoadCases.GetNameList(ref n, ref names, 0);
        for (int i = 0; i < n; i++)
        {
            eLoadCaseType ct = eLoadCaseType.LinearStatic; int st = 0, sst = 0, auto = 0;
            eLoadPatternType pt = eLoadPatternType.Dead;
            // A case whose type cannot be read is not counted as seismic.
            if (sap.LoadCases.GetTypeOAPI_1(names[i], ref ct, ref st, ref pt, ref sst, ref auto) != 0) continue;
            if (ct == eLoadCaseType.ResponseSpectrum || pt == eLoadPatternType.Quake) cases.Add(names[i]);
        }
        return cases;
    }

    // Transitive: a combination containing another combination is judged through that
    // one.
    private static bool HasSeismic(cSapModel sap, string combo, HashSet<string> seismic, int depth)
    {
        if (depth > 8) return true; // unverifiable nesting errs toward excluding its shear
        int n = 0; eCNameType[] type = null; string[] names = null; double[] factors = null;
        // A combination whose case list cannot be read is treated as seismic, so its shear is
        // excluded.
        if (sap.RespCombo.GetCaseList(combo, ref n, ref type, ref names, ref factors) != 0) return true;
        for (int i = 0; i < n; i++)
        {
            if (type[i] == eCNameType.LoadCombo) { if (HasSeismic(sap, names[i], seismic, depth + 1)) return true; }
            else if (seismic.Contains(names[i])) return true;
        }
        return false;
    }

    // Ve is from the probable moments at the beam ends: the larger of the two sway
    // directions over the clear span, with the gravity shear added to the first value.
    // Returns { sway + gravity, sway }.
    public static double[] Ve(FrameSpan span, double fy, double fc, double ln, double vg)
    {
        if (ln <= 0) return new double[2];
        double b = span.Beam.T2, d = span.EffectiveDepth;
        double mprL = Mabhas9Beam.ProbableMoment(span.TopLeft.Area, fy, fc, b, d);
        double mprR = Mabhas9Beam.ProbableMoment(span.TopRight.Area, fy, fc, b, d);
        double mplL = Mabhas9Beam.ProbableMoment(span.BottomLeft.Area, fy, fc, b, d);
        double mplR = Mabhas9Beam.ProbableMoment(span.BottomRight.Area, fy, fc, b, d);
        // Each sway direction pairs the top moment at one end with the bottom moment at the other.
        // For example, 200 + 120 and 100 + 180 over ln = 4 give 320 / 4 = 80.
        double vsway = Math.Max(mprL + mplR, mplL + mprR) / ln;
        // Negative gravity shear is clamped to 0, so the first value is never below the sway
        // value.
        return new double[] { vsway + Math.Max(0, vg), vsway };
    }
}
