// Stand-in for the SAFE API: cDesignConcreteSlab. Strip-based flexural design of the analysed model: at every
// station the largest bottom- and top-tension M3 of the design cases ("Concrete Slab Design Load Combination Data",
// or every case when absent) gives As of a rectangular section (strip width × thickness of the slab at the strip's
// middle; d = thickness − cover − bar/2; φ = 0.9, Whitney block, ACI 318). One span per strip; the Start, Middle and
// End thirds keep their largest As. Outputs SAFE's two summary tables (areas in the model's units).
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace SAFEv1
{
    public class cDesignConcreteSlab
    {
        readonly Model.cSapModel _sap;
        internal cDesignConcreteSlab(Model.cSapModel sap) { _sap = sap; }

        /// <summary>Designs the strips; 1 when the model has no analysis results.</summary>
        public int StartSlabDesign()
        {
            _sap.Alive();
            var m = _sap.Store;
            var forces = m.Analyzed ? m.ResultTable("Strip Forces") : null;
            if (forces == null) return 1;
            var s = new SlabModel(m);
            var pref = m.TablesStartingWith("Concrete Slab Design Preferences").Select(t => new { t, r = t.Rows.FirstOrDefault() }).FirstOrDefault(x => x.r != null);
            double coverTop = pref != null ? pref.t.Num(pref.r, "CoverTop") : 0, coverBot = pref != null ? pref.t.Num(pref.r, "CoverBot") : 0, bar = pref != null ? pref.t.Num(pref.r, "BarSize") : 0;
            var combos = m.Table("Concrete Slab Design Load Combination Data");
            var design = combos == null ? null : new HashSet<string>(combos.Rows.Select(r => combos.Get(r, "Combo Name")), StringComparer.OrdinalIgnoreCase);
            var conc = m.Table("Material Properties - Concrete Data");
            var rebar = m.Table("Material Properties - Rebar Data");
            double fy = rebar != null && rebar.Rows.Count > 0 ? rebar.Num(rebar.Rows[0], "Fy") : 0;

            var span = new TableData("Concrete Slab Design Summary - Span Definition Data", new[] { "StripObject", "SpanID", "SpanLength", "GlobalX1", "GlobalY1", "GlobalX2", "GlobalY2" });
            var flex = new TableData("Concrete Slab Design Summary - Flexure and Shear Data", new[] { "StripObject", "SpanID", "Location", "FTopArea", "FBotArea", "FTopAMin", "FBotAMin", "Status", "VArea" });
            foreach (var st in s.Strips)
            {
                double len = Math.Sqrt((st.X2 - st.X1) * (st.X2 - st.X1) + (st.Y2 - st.Y1) * (st.Y2 - st.Y1));
                int c = s.CellAt((st.X1 + st.X2) / 2, (st.Y1 + st.Y2) / 2);
                if (c < 0 || len < 1e-9) continue;
                var area = s.Areas[s.Owner[c]];
                var sec = m.Table("Area Assignments - Section Properties");
                double fc = 0;
                var prop = m.Table("Slab Property Definitions");
                string mat = "";
                var sr = sec == null ? null : sec.Find("UniqueName", area.Name);
                var pr = sr == null || prop == null ? null : prop.Find("Name", sec.Get(sr, "Section Property"));
                if (pr != null) mat = prop.Get(pr, "Material");
                var cr = conc == null ? null : conc.Find("Material", mat);
                if (cr != null) fc = conc.Num(cr, "Fc");
                double b = st.WLeft + st.WRight;
                var sp = span.NewRow();
                span.Set(sp, "StripObject", st.Name); span.Set(sp, "SpanID", "1"); span.Set(sp, "SpanLength", len);
                span.Set(sp, "GlobalX1", st.X1); span.Set(sp, "GlobalY1", st.Y1); span.Set(sp, "GlobalX2", st.X2); span.Set(sp, "GlobalY2", st.Y2);
                // [third] → top As, bottom As, status
                var top = new double[3]; var bot = new double[3]; var ok = new[] { true, true, true };
                foreach (var r in forces.Rows.Where(r => string.Equals(forces.Get(r, "Strip"), st.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (design != null && !design.Contains(forces.Get(r, "Output Case"))) continue;
                    int third = Math.Min(2, (int)(3 * forces.Num(r, "Station") / len));
                    double m3 = forces.Num(r, "M3");
                    double need = As(Math.Abs(m3), b, area.T - (m3 >= 0 ? coverBot : coverTop) - bar / 2, fc, fy, ref ok[third]);
                    if (m3 >= 0) bot[third] = Math.Max(bot[third], need); else top[third] = Math.Max(top[third], need);
                }
                string[] where = { "Start", "Middle", "End" };
                for (int i = 0; i < 3; i++)
                {
                    var fr = flex.NewRow();
                    flex.Set(fr, "StripObject", st.Name); flex.Set(fr, "SpanID", "1"); flex.Set(fr, "Location", where[i]);
                    flex.Set(fr, "FTopArea", top[i]); flex.Set(fr, "FBotArea", bot[i]);
                    flex.Set(fr, "FTopAMin", 0.0018 * b * area.T); flex.Set(fr, "FBotAMin", 0.0018 * b * area.T);
                    flex.Set(fr, "Status", ok[i] ? "OK" : "O/S"); flex.Set(fr, "VArea", 0);
                }
            }
            m.PutResult(span);
            m.PutResult(flex);
            return 0;
        }

        /// <summary>As for Mu on a b × d section; an overstressed section (or no material) keeps the tension-controlled limit.</summary>
        static double As(double mu, double b, double d, double fc, double fy, ref bool ok)
        {
            if (mu <= 0) return 0;
            if (fc <= 0 || fy <= 0 || d <= 0) { ok = false; return 0; }
            double r = 2 * mu / (0.9 * 0.85 * fc * b * d * d);
            if (r > 1) { ok = false; return 0.85 * fc * b * d / fy * 0.375 * 0.85; }
            return 0.85 * fc * b * d / fy * (1 - Math.Sqrt(1 - r));
        }
    }
}
