using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// نوشتنِ هندسه در ایتبس (kN-m): طبقه‌ها، تیر و ستون، دیوار و سقف، بارِ سطحی و خطی و تکیه‌گاهِ پایه.
/// آخرین خطای ایتبس در LastError می‌ماند.
/// </summary>
public static class EtabsBuilder
{
    public static string LastError;
    /// <summary>How many slab outlines had to be redrawn in another form, by form.</summary>
    public static Dictionary<string, int> AreaVariants = new Dictionary<string, int>();

    /// <summary>Stories from the base (elevation 0) up, each with its own height.</summary>
    public static void SetStories(cSapModel sap, List<StoryDef> defs)
    {
        int n = defs.Count;
        string[] names = defs.Select(d => d.Name).ToArray(), similar = defs.Select(d => "").ToArray();
        double[] heights = defs.Select(d => d.Height).ToArray(), splice = new double[n];
        bool[] master = defs.Select(d => true).ToArray(), spliceAbove = new bool[n];
        int[] color = new int[n];
        int ret = sap.Story.SetStories_2(0, n, ref names, ref heights, ref master, ref similar, ref spliceAbove, ref splice, ref color);
        if (ret != 0) LastError = "SetStories_2: " + ret;
    }

    /// <summary>Removes every frame and area object of the model (the template's own sections and loads stay).</summary>
    public static void ClearGeometry(cSapModel sap, Action<string> log)
    {
        LastError = null; AreaVariants.Clear();
        sap.SetModelIsLocked(false);
        int n = 0; string[] names = null;
        sap.FrameObj.GetNameList(ref n, ref names);
        int frames = 0, areas = 0;
        for (int i = 0; i < n; i++) if (sap.FrameObj.Delete(names[i]) == 0) frames++;
        n = 0; names = null;
        sap.AreaObj.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++) if (sap.AreaObj.Delete(names[i]) == 0) areas++;
        if (frames + areas > 0) log("هندسهٔ فایلِ نمونه پاک شد: " + frames + " قاب و " + areas + " سطح.");
    }

    public static string Frame(cSapModel sap, P a, double za, P b, double zb, string section)
    {
        string name = "";
        int ret = sap.FrameObj.AddByCoord(a.X, a.Y, za, b.X, b.Y, zb, ref name, section, "", "Global");
        if (ret != 0) { LastError = "FrameObj.AddByCoord (" + section + "): " + ret; return null; }
        return name;
    }

    /// <summary>A wall from a to b between z0 and z1, cut into divL × divH shells; the names of the shells made.</summary>
    public static List<string> VerticalWalls(cSapModel sap, P a, P b, double z0, double z1, string prop, int divL, int divH)
    {
        var made = new List<string>();
        for (int i = 0; i < divL; i++)
            for (int j = 0; j < divH; j++)
            {
                P p = a + (b - a) * ((double)i / divL), q = a + (b - a) * ((double)(i + 1) / divL);
                double lo = z0 + (z1 - z0) * j / divH, hi = z0 + (z1 - z0) * (j + 1) / divH;
                double[] xs = { p.X, q.X, q.X, p.X }, ys = { p.Y, q.Y, q.Y, p.Y }, zs = { lo, lo, hi, hi };
                string name = "";
                int ret = sap.AreaObj.AddByCoord(4, ref xs, ref ys, ref zs, ref name, prop, "", "Global");
                if (ret == 0) made.Add(name); else LastError = "AreaObj.AddByCoord (" + prop + "): " + ret;
            }
        return made;
    }

    /// <summary>A level area at z; an outline that ETABS refuses is tried again simplified.</summary>
    public static string Area(cSapModel sap, List<P> poly, double z, string prop)
    {
        foreach (var v in new[] { Tuple.Create("", poly), Tuple.Create("ساده‌شده", Geo.MakeSimple(Geo.Simplify(poly, 0.05), 0.03)) })
        {
            if (v.Item2.Count < 3) continue;
            double[] xs = v.Item2.Select(p => p.X).ToArray(), ys = v.Item2.Select(p => p.Y).ToArray(), zs = v.Item2.Select(p => z).ToArray();
            string name = "";
            int ret = sap.AreaObj.AddByCoord(xs.Length, ref xs, ref ys, ref zs, ref name, prop, "", "Global");
            if (ret == 0)
            {
                if (v.Item1.Length > 0) { int c; AreaVariants.TryGetValue(v.Item1, out c); AreaVariants[v.Item1] = c + 1; }
                return name;
            }
            LastError = "AreaObj.AddByCoord (" + prop + "): " + ret;
        }
        return null;
    }

    /// <summary>A uniform gravity load (kN/m²) added to what the area already carries.</summary>
    public static void AreaLoad(cSapModel sap, string area, string pattern, double value)
    {
        int ret = sap.AreaObj.SetLoadUniform(area, pattern, value, 10, false, "Global");
        if (ret != 0) LastError = "AreaObj.SetLoadUniform (" + pattern + "): " + ret;
    }

    /// <summary>A uniform gravity line load (kN/m) over the relative span relA..relB.</summary>
    public static void LineLoad(cSapModel sap, string frame, string pattern, double value, double relA, double relB)
    {
        int ret = sap.FrameObj.SetLoadDistributed(frame, pattern, 1, 10, relA, relB, value, value, "Global", true, false);
        if (ret != 0) LastError = "FrameObj.SetLoadDistributed (" + pattern + "): " + ret;
    }

    /// <summary>Fixes every point at the lowest level of the model.</summary>
    public static void FixBase(cSapModel sap)
    {
        int n = 0; string[] names = null;
        sap.PointObj.GetNameList(ref n, ref names);
        var z = new double[n];
        for (int i = 0; i < n; i++) { double x = 0, y = 0; sap.PointObj.GetCoordCartesian(names[i], ref x, ref y, ref z[i], "Global"); }
        if (n == 0) return;
        double low = z.Min();
        for (int i = 0; i < n; i++)
            if (z[i] < low + 0.01)
            {
                bool[] fix = { true, true, true, true, true, true };
                if (sap.PointObj.SetRestraint(names[i], ref fix) != 0) LastError = "PointObj.SetRestraint: " + names[i];
            }
    }
}
