// Stand-in for the SAFE API: cAnalyze. It is no finite-element solver: each footing (cells that touch) is taken as
// rigid on linear soil springs (subgrade modulus × cell area), which carry tension too. For every load pattern (its
// own linear case) the three equations of vertical force and of moment about X and Y give the footing's settlement
// and tilts. Outputs: "Soil Pressures" (negative = compression), "Base Reactions" and "Strip Forces" (V2, M3 at
// stations, summing what lies on the start side of the station within the strip's width, a share of what overlapping
// slab objects hold; M3 > 0 = bottom tension).
// Results are readable until the model is edited, as in the ETABS stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace SAFEv1
{
    public class cAnalyze
    {
        readonly Model.cSapModel _sap;
        internal cAnalyze(Model.cSapModel sap) { _sap = sap; }

        /// <summary>Runs the analysis: the model must have a file name (as in SAFE). 0 on success.</summary>
        public int RunAnalysis()
        {
            _sap.Alive();
            var m = _sap.Store;
            if (!m.IsOpen || string.IsNullOrEmpty(m.FilePath)) return 1;
            var s = new SlabModel(m);
            var soil = new TableData("Soil Pressures", new[] { "Point", "GlobalX", "GlobalY", "Output Case", "Soil Pressure" });
            var bases = new TableData("Base Reactions", new[] { "Output Case", "FZ", "MX", "MY" });
            var strips = new TableData("Strip Forces", new[] { "Strip", "Station", "GlobalX", "GlobalY", "Output Case", "V2", "M3" });
            foreach (string pat in s.SelfWeight.Keys)
            {
                // downward load of each cell, and the point loads
                var w = new double[s.X.Count];
                for (int c = 0; c < w.Length; c++)
                {
                    var a = s.Areas[s.Owner[c]];
                    double u; a.Load.TryGetValue(pat, out u);
                    w[c] = (a.Gamma * a.T * s.SelfWeight[pat] + u) * s.CellArea;
                }
                List<PointLoad> pl;
                if (!s.PointLoads.TryGetValue(pat, out pl)) pl = new List<PointLoad>();
                var q = Solve(s, w, pl);
                double fz = 0;
                for (int c = 0; c < q.Length; c++)
                {
                    fz += q[c] * s.CellArea;
                    int[] g = s.GridIndex[c];
                    if (g[0] % s.Stride == 0 && g[1] % s.Stride == 0)
                        Row(soil, "~" + (c + 1), s.X[c], s.Y[c], pat, -q[c]);
                }
                var br = bases.NewRow();
                bases.Set(br, "Output Case", pat); bases.Set(br, "FZ", fz);
                foreach (var st in s.Strips) StripForces(strips, s, st, pat, q, w, pl);
            }
            foreach (var t in new[] { soil, bases, strips }) m.PutResult(t);
            m.Analyzed = true;
            m.Locked = true;
            return 0;
        }

        static void Row(TableData t, string point, double x, double y, string pat, double p)
        {
            var r = t.NewRow();
            t.Set(r, "Point", point); t.Set(r, "GlobalX", x); t.Set(r, "GlobalY", y); t.Set(r, "Output Case", pat); t.Set(r, "Soil Pressure", p);
        }

        /// <summary>Soil pressure (compression positive) of every cell: each footing rigid on its springs.</summary>
        static double[] Solve(SlabModel s, double[] w, List<PointLoad> pl)
        {
            var q = new double[s.X.Count];
            var owner = pl.Select(p => s.CellAt(p.X, p.Y)).ToList();
            for (int g = 0; g < s.Groups; g++)
            {
                var cells = Enumerable.Range(0, q.Length).Where(c => s.Group[c] == g).ToList();
                double xc = cells.Average(c => s.X[c]), yc = cells.Average(c => s.Y[c]);
                // rows: vertical force, moment about X, moment about Y (through the centroid); unknowns: settlement, tilts
                var a = new double[3, 3];
                var b = new double[3];
                Action<double, double, double, double, double> load = (x, y, fzUp, mx, my) =>
                {
                    b[0] -= fzUp; b[1] -= (y - yc) * fzUp + mx; b[2] -= -(x - xc) * fzUp + my;
                };
                foreach (int c in cells)
                {
                    double k = s.Areas[s.Owner[c]].Ks * s.CellArea, dx = s.X[c] - xc, dy = s.Y[c] - yc;
                    double[] f = { 1, dy, -dx }, u = { 1, dx, dy };
                    for (int r = 0; r < 3; r++) for (int col = 0; col < 3; col++) a[r, col] += k * f[r] * u[col];
                    load(s.X[c], s.Y[c], -w[c], 0, 0);
                }
                for (int i = 0; i < pl.Count; i++)
                    if (owner[i] >= 0 && s.Group[owner[i]] == g) load(pl[i].X, pl[i].Y, pl[i].Fz, pl[i].Mx, pl[i].My);
                if (a[0, 0] <= 0) continue;   // no soil under this footing
                double[] d = Solve3(a, b);
                if (d == null) d = new[] { b[0] / a[0, 0], 0, 0 };
                foreach (int c in cells) q[c] = s.Areas[s.Owner[c]].Ks * (d[0] + d[1] * (s.X[c] - xc) + d[2] * (s.Y[c] - yc));
            }
            return q;
        }

        static double[] Solve3(double[,] a, double[] b)
        {
            Func<double[,], double> det = m => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double dA = det(a);
            if (Math.Abs(dA) < 1e-12 * Math.Abs(a[0, 0] * a[1, 1] * a[2, 2]) || dA == 0) return null;
            var x = new double[3];
            for (int k = 0; k < 3; k++)
            {
                var m = (double[,])a.Clone();
                for (int r = 0; r < 3; r++) m[r, k] = b[r];
                x[k] = det(m) / dA;
            }
            return x;
        }

        /// <summary>V2 and M3 at stations every ~1/200 of the strip (at least 50 mm) for one case.</summary>
        static void StripForces(TableData t, SlabModel s, SlabStrip st, string pat, double[] q, double[] w, List<PointLoad> pl)
        {
            double len = Math.Sqrt((st.X2 - st.X1) * (st.X2 - st.X1) + (st.Y2 - st.Y1) * (st.Y2 - st.Y1));
            if (len < 1e-9) return;
            double ux = (st.X2 - st.X1) / len, uy = (st.Y2 - st.Y1) / len;
            // items in the strip's width: (distance along the strip, upward force, couple about the strip's normal)
            var items = new List<double[]>();
            Action<double, double, double, double> add = (x, y, fzUp, couple) =>
            {
                double along = (x - st.X1) * ux + (y - st.Y1) * uy, across = -(x - st.X1) * uy + (y - st.Y1) * ux;
                if (across <= st.WLeft + 1e-9 && across >= -st.WRight - 1e-9) items.Add(new[] { along, fzUp, couple });
            };
            for (int c = 0; c < q.Length; c++) add(s.X[c], s.Y[c], (q[c] * s.CellArea - w[c]) * s.Share[c], 0);
            foreach (var p in pl) { double sh = s.ShareAt(p.X, p.Y); add(p.X, p.Y, p.Fz * sh, (p.My * ux - p.Mx * uy) * sh); }
            items.Sort((a, b) => a[0].CompareTo(b[0]));
            int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(0.05, len / 200) - 1e-9));
            double f = 0, ft = 0, cp = 0;
            int k = 0;
            for (int i = 0; i <= n; i++)
            {
                double sta = len * i / n;
                for (; k < items.Count && items[k][0] < sta; k++) { f += items[k][1]; ft += items[k][1] * items[k][0]; cp += items[k][2]; }
                var r = t.NewRow();
                t.Set(r, "Strip", st.Name); t.Set(r, "Station", sta); t.Set(r, "GlobalX", st.X1 + ux * sta); t.Set(r, "GlobalY", st.Y1 + uy * sta);
                t.Set(r, "Output Case", pat); t.Set(r, "V2", f); t.Set(r, "M3", sta * f - ft + cp);
            }
        }
    }
}
