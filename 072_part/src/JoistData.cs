using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// Reads the joist floors and solid slabs of a story from the model: ribbed sections are joists
/// cast in U moulds; a plain slab whose section is named as a joist floor (JOIST / تیرچه) is a
/// joist-and-block floor modelled as an equivalent slab; any other plain slab is a solid slab.
/// Loads come from the uniform area loads of the dead and live patterns. A sloped panel is a ramp.
/// </summary>
public static class JoistData
{
    static readonly Dictionary<string, Table> Cache = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

    public static void ResetCache() { Cache.Clear(); }

    static Table Get(ControlContext ctx, params string[] names)
    {
        foreach (string nm in names)
        {
            Table t;
            if (Cache.TryGetValue(nm, out t)) { if (t != null) return t; continue; }
            try { t = ctx.Etabs.GetTable(nm); } catch (Exception) { t = null; }
            Cache[nm] = t;
            if (t != null) return t;
        }
        return null;
    }

    static string S(Table t, int r, params string[] cols)
    {
        foreach (string c in cols) if (t.Has(c)) { string v = t.Get(r, c); if (!string.IsNullOrEmpty(v)) return v.Trim(); }
        return "";
    }

    static double N(Table t, int r, params string[] cols)
    {
        double d;
        return double.TryParse(S(t, r, cols), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    /// <summary>A section named as a joist floor.</summary>
    public static bool NamedJoist(string section)
    {
        return section.IndexOf("JOIST", StringComparison.OrdinalIgnoreCase) >= 0 || section.Contains("تیرچه");
    }

    /// <summary>"Joist", "Solid" or null (waffle, mat, footing and the rest are not drawn here).</summary>
    static string KindOf(string type, string name)
    {
        if (string.Equals(type, "Ribbed", StringComparison.OrdinalIgnoreCase)) return "Joist";
        if (type == "" || string.Equals(type, "Slab", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "Drop", StringComparison.OrdinalIgnoreCase))
            return NamedJoist(name) ? "Joist" : "Solid";
        return null;
    }

    /// <summary>Stories with joist panels; with solids, also those with solid slabs.</summary>
    public static List<string> Stories(ControlContext ctx, bool solids)
    {
        var stories = new List<string>();
        Table secs = Get(ctx, "Slab Property Definitions", "Area Section Property Definitions - Slab");
        Table asg = Get(ctx, "Area Assignments - Section Properties");
        if (secs == null || asg == null || !asg.Has("Story")) return stories;
        var kind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < secs.RowCount; i++)
        {
            string nm = S(secs, i, "Name");
            kind[nm] = KindOf(S(secs, i, "Property Type", "SlabType", "Slab Type"), nm);
        }
        for (int i = 0; i < asg.RowCount; i++)
        {
            string k, st = S(asg, i, "Story");
            if (!kind.TryGetValue(S(asg, i, "Section Property", "Section"), out k) || k == null) continue;
            if ((k == "Joist" || solids) && !stories.Contains(st)) stories.Add(st);
        }
        return stories;
    }

    public static JoistModel Read(ControlContext ctx, WaffleModel m)
    {
        var jm = new JoistModel { M = m };
        // load patterns: dead (with their self weight multiplier) and live
        var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Table pat = Get(ctx, "Load Pattern Definitions");
        if (pat != null)
        {
            double sw = 0;
            for (int i = 0; i < pat.RowCount; i++)
            {
                string type = S(pat, i, "Type").Replace(" ", "").ToUpperInvariant();
                if (type == "DEAD" || type == "SUPERDEAD") { dead.Add(S(pat, i, "Name")); sw += N(pat, i, "Self Weight Multiplier", "SelfWtMult"); }
                else if (type.Contains("LIVE")) live.Add(S(pat, i, "Name"));
            }
            jm.SelfWeightFactor = sw;
        }
        var loadD = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var loadL = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Table ld = Get(ctx, "Area Load Assignments - Uniform");
        if (ld != null)
            for (int i = 0; i < ld.RowCount; i++)
            {
                string p = S(ld, i, "Load Pattern"), nm = S(ld, i, "UniqueName", "Unique Name");
                var acc = dead.Contains(p) ? loadD : live.Contains(p) ? loadL : null;
                if (acc == null) continue;
                double v;
                acc.TryGetValue(nm, out v);
                // gravity loads are given downward (negative Z) or along Gravity: the size counts
                acc[nm] = v + Math.Abs(N(ld, i, "Load"));
            }
        // panels that carry a local axis in the model: their joists run along local axis 1
        var axes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Table la = Get(ctx, "Area Assignments - Local Axes");
        if (la != null) for (int i = 0; i < la.RowCount; i++) axes.Add(S(la, i, "UniqueName", "Unique Name", "Area"));

        // sloped panels (ramps): their points are not all at one level
        var z = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sloped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Table pts = Get(ctx, "Point Object Connectivity"), fl = Get(ctx, "Floor Object Connectivity");
        if (pts != null) for (int i = 0; i < pts.RowCount; i++) z[S(pts, i, "UniqueName", "Unique Name")] = N(pts, i, "Z");
        if (fl != null)
            for (int i = 0; i < fl.RowCount; i++)
            {
                var zs = new List<double>();
                double v;
                for (int k = 1; fl.Has("UniquePt" + k); k++) if (z.TryGetValue(S(fl, i, "UniquePt" + k), out v)) zs.Add(v);
                if (zs.Count >= 3 && zs.Max() - zs.Min() > 1) sloped.Add(S(fl, i, "Story") + "|" + S(fl, i, "UniqueName", "Unique Name"));
            }

        var secs = new Dictionary<string, JSection>(StringComparer.OrdinalIgnoreCase);
        var materials = new List<string>();
        foreach (WPanel p in m.Panels)
        {
            if (p.Poly.Count < 3 || string.Equals(p.PropertyType, "Opening", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.PropertyType, "Wall", StringComparison.OrdinalIgnoreCase)) continue;
            if (sloped.Contains(p.Story + "|" + p.Name)) { m.Ramps.Add(p); continue; }
            WSection ws = m.SectionOf(p);
            string kind = ws == null ? null : KindOf(ws.Type, ws.Name);
            if (kind == null) continue;
            JSection sec;
            if (!secs.TryGetValue(ws.Name, out sec))
            {
                bool moulded = kind == "Joist" && string.Equals(ws.Type, "Ribbed", StringComparison.OrdinalIgnoreCase);
                sec = new JSection { Name = ws.Name, Kind = kind, Moulded = moulded, Assumed = kind == "Joist" && !moulded, ShortSpan = kind == "Joist" && !moulded,
                    ModelThickness = ws.Thickness > 0 ? ws.Thickness : ws.Depth };
                if (moulded) { sec.Depth = ws.Depth; sec.Topping = ws.Thickness; sec.RibTop = ws.RibTop; sec.RibBottom = ws.RibBottom; sec.Spacing = ws.Spacing1; }
                else if (kind == "Solid") sec.Depth = ws.Thickness > 0 ? ws.Thickness : ws.Depth;
                secs[ws.Name] = sec;
                materials.Add(ws.Material);
            }
            // a named joist floor gets its direction from the model when any of its panels has a local axis
            if (sec.Assumed && axes.Contains(p.Name)) sec.ShortSpan = false;
            double d, l;
            loadD.TryGetValue(p.Name, out d);
            loadL.TryGetValue(p.Name, out l);
            if (kind == "Joist" && d + l > 0) jm.LoadsFound = true;
            jm.Panels.Add(new JPanel { P = p, Sec = sec, Angle = p.Angle, Dead = d, Live = l });
        }
        foreach (JPanel jp in jm.Panels)
        {
            if (jp.Sec.ShortSpan)
            {
                // joists span the short side of the panel
                double w = jp.P.Poly.Max(q => q[0]) - jp.P.Poly.Min(q => q[0]), h = jp.P.Poly.Max(q => q[1]) - jp.P.Poly.Min(q => q[1]);
                jp.Ux = w <= h ? 1 : 0; jp.Uy = w <= h ? 0 : 1;
            }
            else if (jp.Sec.IsJoist)
            {
                jp.Ux = Math.Round(Math.Cos(jp.Angle * Math.PI / 180), 12); jp.Uy = Math.Round(Math.Sin(jp.Angle * Math.PI / 180), 12);
            }
        }
        // concrete of the slab sections
        Table conc = Get(ctx, "Material Properties - Concrete Data");
        if (conc != null)
            for (int i = 0; i < conc.RowCount && jm.Fc <= 0; i++)
                if (materials.Contains(S(conc, i, "Material", "Name"), StringComparer.OrdinalIgnoreCase)) jm.Fc = N(conc, i, "Fc");
        return jm;
    }
}
