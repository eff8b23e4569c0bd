/*
 * Reads concrete f'c or rebar fy from the ETABS model for a set of frame or area property names
 * and returns the smallest positive value found, in MPa, or 0 if none was read. Each public reader
 * gives Pick two functions: one maps a property to a material name, and the other reads a strength
 * from that material. Pick switches the model to N_mm_C units while it reads and then restores the
 * user's units. Resolve then chooses between that model value, a form value and a fallback, and
 * logs which one it used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// خواندنِ مشخصاتِ مصالحِ مدل برای بازطرحِ بتنِ یک ترازِ موجود (فاز‌۴).
/// مقادیر را از مدل می‌خوانیم تا بازطراحی مصالحِ پروژه را مبنا بگیرد و اعدادِ نوعِ فرم
/// را به‌کار نبَرَد؛ دربارهٔ واحدها هم هشیار است.
/// </summary>
public static class ModelMaterial
{
    /// <summary>
    /// کمینهٔ f′c مصالحِ اعضایی که به‌کار رفته‌اند (بر حسب MPa؛ ۰ اگر خوانده نشد).
    /// سمتِ کاربر یک مقدارِ برای هر نوعِ عضو داریم، پس کمینه را مبنا می‌گیریم.
    /// </summary>
    public static double FrameFc(cSapModel sap, IEnumerable<string> props, Action<string> log) =>
        Pick(sap, props, FrameMat, Fc, "f'c", log);

    /// <summary>
    /// Same as FrameFc, but the material comes from the section's rebar definition and the value
    /// read is the yield stress.
    /// </summary>
    public static double FrameFy(cSapModel sap, IEnumerable<string> props, Action<string> log) =>
        Pick(sap, props, FrameRebarMat, Fy, "fy", log);

    /// <summary>
    /// Area properties get their material from a wall definition or, failing that, a slab
    /// definition.
    /// </summary>
    public static double AreaFc(cSapModel sap, IEnumerable<string> props, Action<string> log) =>
        Pick(sap, props, AreaMat, Fc, "f'c", log);

    /// <summary>
    /// مبنا را معلوم می‌کند: مقدارِ خوانده‌شده از مدل، یا، اگر نباشد، مقدارِ فرم، یا پیش‌فرض.
    /// </summary>
    public static double Resolve(double model, double form, double fallback, string what,
                                 Action<string> log)
    {
        // A zero from the readers means nothing was found, so any positive model value wins.
        // Example: model 0, form 30, fallback 25 gives 30, and with form 0 it gives 25.
        if (model > 0) { log?.Invoke(what + " از مصالحِ مدل: " + model.ToString("0.#") + " MPa"); return model; }
        double v = form > 0 ? form : fallback;
        log?.Invoke(what + " در مدل پیدا نشد؛ از فرم: " + v.ToString("0.#") + " MPa");
        return v;
    }

    private static double Pick(cSapModel sap, IEnumerable<string> props,
                               Func<cSapModel, string, string> matOf,
                               Func<cSapModel, string, double> valueOf,
                               string what, Action<string> log)
    {
        if (sap == null || props == null) return 0;
        // The current units are saved so the finally block can put them back.
        eUnits old = sap.GetPresentUnits();
        var vals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // In N_mm_C, stresses come out in N/mm², which equals MPa, whatever units the user had
            // set.
            sap.SetPresentUnits(eUnits.N_mm_C);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string prop in props)
            {
                // Empty names and repeated names are skipped, compared without regard to case.
                if (string.IsNullOrEmpty(prop) || !seen.Add(prop)) continue;
                string mat = null;
                // If a lookup throws, only that property is skipped and the scan continues.
                try { mat = matOf(sap, prop); } catch { continue; }
                // A material shared by many properties is read only once.
                if (string.IsNullOrEmpty(mat) || vals.ContainsKey(mat)) continue;
                double v = 0;
                try { v = valueOf(sap, mat); } catch { continue; }
                // Non-positive strengths are treated as unread and left out.
                if (v > 0) vals[mat] = v;
            }
        }
        finally
        {
            // Runs even if the loop throws, so the model never stays in N_mm_C.
            sap.SetPresentUnits(old);
        }

        if (vals.Count == 0) return 0;
        // Example: C25=25 and C30=30 returns 25 and logs both values.
        double min = vals.Values.Min();
        if (vals.Count > 1)
            log?.Invoke(what + " ِ مصالحِ مدل یکسان نیست (" +
                        string.Join("، ", vals.Select(kv => kv.Key + "=" + kv.Value.ToString("0.#")).ToArray()) +
                        ")؛ کمینه به کار رفت: " + min.ToString("0.#") + " MPa");
        return min;
    }

    private static string FrameMat(cSapModel sap, string prop)
    {
        string m = "";
        // A nonzero API return code yields null, which Pick skips.
        return sap.PropFrame.GetMaterial(prop, ref m) == 0 ? m : null;
    }

    private static string FrameRebarMat(cSapModel sap, string prop)
    {
        // ابتدا میلگردِ ستون و سپس میلگردِ تیر را می‌آزماییم
        string m = "", c = "", rm = "";
        double cov = 0, area = 0, x1 = 0, x2 = 0, y1 = 0, y2 = 0, a1 = 0, a2 = 0;
        int nb = 0, nc = 0, nd = 0, sh = 0, db = 0, dc = 0, ds = 0;
        bool tied = false;
        // The column rebar material is tried first. Beam rebar is used only if the column call
        // fails or gives an empty name.
        if (sap.PropFrame.GetRebarColumn(prop, ref m, ref c, ref nb, ref nc, ref cov,
                                         ref sh, ref db, ref dc, ref rm, ref c,
                                         ref area, ref nd, ref ds, ref tied) == 0
            && !string.IsNullOrEmpty(m)) return m;
        string m2 = "", rm2 = "";
        if (sap.PropFrame.GetRebarBeam(prop, ref m2, ref rm2,
                                       ref x1, ref x2, ref y1, ref y2, ref a1, ref a2) == 0
            && !string.IsNullOrEmpty(m2)) return m2;
        return null;
    }

    private static string AreaMat(cSapModel sap, string prop)
    {
        string m = "";
        string s1 = "", s2 = "";
        double th = 0;
        int col = 0;
        eWallPropType type = eWallPropType.Specified;
        eShellType shell = eShellType.ShellThin;
        // The wall definition is tried before the slab definition.
        if (sap.PropArea.GetWall(prop, ref type, ref shell, ref m, ref th, ref col, ref s1, ref s2) == 0
            && !string.IsNullOrEmpty(m)) return m;
        // Clears m so the slab lookup does not carry over a value from the failed wall call.
        m = "";
        eSlabType st = eSlabType.Slab;
        if (sap.PropArea.GetSlab(prop, ref st, ref shell, ref m, ref th, ref col, ref s1, ref s2) == 0
            && !string.IsNullOrEmpty(m)) return m;
        return null;
    }

    private static double Fc(cSapModel sap, string mat)
    {
        double f = 0, fcs = 0, e0 = 0, eu = 0, slope = 0, fric = 0, dil = 0;
        bool light = false;
        int ct = 0, m0 = 0;
        // A failed call returns 0, which Pick treats as not found.
        return sap.PropMaterial.GetOConcrete_1(mat, ref f, ref light, ref fcs, ref ct, ref m0,
                                               ref e0, ref eu, ref slope, ref fric, ref dil, 0) == 0 ? f : 0;
    }

    private static double Fy(cSapModel sap, string mat)
    {
        double fy = 0, fu = 0, efy = 0, efu = 0, eh = 0, eu = 0, slope = 0;
        int type = 0, grade = 0;
        bool pre = false;
        // Returns yield stress only on success, otherwise 0.
        return sap.PropMaterial.GetORebar_1(mat, ref fy, ref fu, ref efy, ref efu, ref type, ref grade,
                                            ref eh, ref eu, ref slope, ref pre, 0) == 0 ? fy : 0;
    }
}
