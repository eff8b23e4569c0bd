// Stand-in for SAFE: the units of the database tables. SAFE stores the numbers in the model's units (the file's
// "Units") and serves and takes them in the present units. Only the fields the foundation controls write and read
// (010, 066) carry a dimension here; every other field passes as it is.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

namespace SAFEv1
{
    internal static class TableUnits
    {
        // table (its name or the start of it), then "dimension: fields"; L length, A area, F force, M moment,
        // P force/area, K force/volume
        static readonly string[][] Spec =
        {
            new[] { "Point Object Connectivity", "L: X, Y, Z" },
            new[] { "Material Properties - Basic Mechanical Properties", "K: UnitWeight", "P: E1" },
            new[] { "Material Properties - Concrete Data", "P: Fc" },
            new[] { "Material Properties - Rebar Data", "P: Fy" },
            new[] { "Slab Property Definitions", "L: Slab Thickness, Thickness, Overall Depth, Rib Width at Top, Rib Width at Bottom, Rib Spacing 1, Rib Spacing 2" },
            new[] { "Soil Property Definitions", "K: Subgrade Modulus" },
            new[] { "Area Load Assignments - Uniform", "P: Load" },
            new[] { "Load Assignments - Point Loads", "F: FZ", "M: MX, MY", "L: XDim, YDim" },
            new[] { "Frame Section Property Definitions - Concrete", "L: Depth, Width, Diameter" },
            new[] { "Wall Property Definitions - Specified", "L: Thickness" },
            new[] { "Grid Definitions - Grid Lines", "L: Ordinate" },
            new[] { "Area Assignments - Slab Rib Locations", "L: X, Y" },
            new[] { "Strip Object Connectivity", "L: Start Width Left, Start Width Right, End Width Left, End Width Right" },
            new[] { "Concrete Slab Design Preferences", "L: CoverTop, CoverBot, BarSize" },
            new[] { "Soil Pressures", "L: GlobalX, GlobalY", "P: Soil Pressure" },
            new[] { "Base Reactions", "F: FZ", "M: MX, MY" },
            new[] { "Strip Forces", "L: Station, GlobalX, GlobalY", "F: V2", "M: M3" },
            new[] { "Concrete Slab Design Summary - Span Definition Data", "L: SpanLength, GlobalX1, GlobalY1, GlobalX2, GlobalY2" },
            new[] { "Concrete Slab Design Summary - Flexure and Shear Data", "A: FTopArea, FBotArea, FTopAMin, FBotAMin", "L: VArea" },
            new[] { "Concrete Slab Design - Punching Shear Data", "L: GlobalX, GlobalY" },
        };

        // powers of length and force of each dimension letter
        static readonly Dictionary<char, int[]> Powers = new Dictionary<char, int[]>
        {
            { 'L', new[] { 1, 0 } }, { 'A', new[] { 2, 0 } }, { 'F', new[] { 0, 1 } },
            { 'M', new[] { 1, 1 } }, { 'P', new[] { -2, 1 } }, { 'K', new[] { -3, 1 } },
        };

        /// <summary>The table in the present units (toPresent) or in the model's units: a converted copy, or the table itself.</summary>
        public static TableData Convert(ModelStore m, TableData t, bool toPresent)
        {
            var spec = Spec.FirstOrDefault(s => t.Name.StartsWith(s[0], StringComparison.OrdinalIgnoreCase));
            if (spec == null || m.Units == m.Present) return t;
            var c = t.Clone();
            foreach (var group in spec.Skip(1))
            {
                int[] p = Powers[group[0]];
                double k = toPresent ? UnitsInfo.Factor(m.Units, m.Present, p[0], p[1], 0) : UnitsInfo.Factor(m.Present, m.Units, p[0], p[1], 0);
                foreach (string f in group.Substring(2).Split(','))
                {
                    int i = c.Fields.FindIndex(x => string.Equals(x, f.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (i < 0) continue;
                    foreach (var r in c.Rows)
                    {
                        double v;
                        if (i < r.Count && double.TryParse(r[i], NumberStyles.Float, ModelStore.CI, out v)) r[i] = ModelStore.Fmt(v * k);
                    }
                }
            }
            return c;
        }
    }
}
