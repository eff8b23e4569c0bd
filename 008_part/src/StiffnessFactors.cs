using System;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>ضرایبِ سختیِ مدلِ ۵۰٪ (جدول ۹-۶-۲-الف مبحث نهم): ستونِ متصل به دیوار و دیوار 0.35/0.7، ستونِ عادی 0.001.</summary>
public static class StiffnessFactors
{
    /// <summary>F11 = F22 ِ دیوار.</summary>
    public static double WallF11F22(bool cracked) { return cracked ? 0.35 : 0.7; }

    public static void Apply(ControlContext ctx, cSapModel sap, bool cracked, List<string> wallColumns)
    {
        double c = cracked ? 0.35 : 0.7;
        var onWall = new HashSet<string>(wallColumns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        int cols = 0, walls = 0;
        int n = 0; string[] names = null;
        if (sap.FrameObj.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string f in names)
            {
                if (!Fix50.IsColumn(sap, f)) continue;
                double m = onWall.Contains(f) ? c : 0.001;
                // A, As2, As3, J, I22, I33, جرم، وزن
                var v = new double[] { 1, 1, 1, 1, m, m, 1, 1 };
                if (sap.FrameObj.SetModifiers(f, ref v) == 0) cols++;
            }
        n = 0; names = null;
        if (sap.AreaObj.GetNameList(ref n, ref names) == 0 && names != null)
            foreach (string a in names)
            {
                var o = eAreaDesignOrientation.Null;
                if (sap.AreaObj.GetDesignOrientation(a, ref o) != 0 || o != eAreaDesignOrientation.Wall) continue;
                double w = WallF11F22(cracked);
                // f11, f22, f12, m11, m22, m12, v13, v23, جرم، وزن
                var v = new double[] { w, w, 1, c, c, c, 1, 1, 1, 1 };
                if (sap.AreaObj.SetModifiers(a, ref v) == 0) walls++;
            }
        ctx.Log("ضرایب سختی: " + cols + " ستون، " + walls + " سطحِ دیوار (" + (cracked ? "ترک‌خورده" : "سالم") + ")");
    }
}
