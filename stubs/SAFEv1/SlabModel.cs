// Stand-in for SAFE: the slab model as its analysis and design read it from the model's tables (numbers as stored),
// laid on a grid of small cells. A cell takes the properties and loads of the last slab object that holds its centre
// (the later object wins where slabs overlap); cells that touch form one footing. A cell or point that n slab objects
// hold is shared: each of their strips takes 1/n of it.
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

namespace SAFEv1
{
    internal sealed class SlabArea
    {
        public string Name;
        public readonly List<double[]> Poly = new List<double[]>();
        public double T, Gamma, Ks;
        public readonly Dictionary<string, double> Load = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class SlabStrip { public string Name; public double X1, Y1, X2, Y2, WLeft, WRight; }

    internal sealed class PointLoad { public double X, Y, Fz, Mx, My; }

    internal sealed class SlabModel
    {
        public readonly List<SlabArea> Areas = new List<SlabArea>();
        public readonly List<SlabStrip> Strips = new List<SlabStrip>();
        /// <summary>Load patterns (each is also its own load case) and their self-weight multipliers.</summary>
        public readonly Dictionary<string, double> SelfWeight = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<PointLoad>> PointLoads = new Dictionary<string, List<PointLoad>>(StringComparer.OrdinalIgnoreCase);

        // cells that lie in a slab: centre, owning area, footing (group); all of one size
        public readonly List<double> X = new List<double>(), Y = new List<double>();
        public readonly List<int> Owner = new List<int>(), Group = new List<int>();
        public readonly List<double> Share = new List<double>();
        public double CellArea;
        public int Groups, Stride = 1;
        public readonly List<int[]> GridIndex = new List<int[]>();
        int _nx, _ny;
        int[] _at;
        double _x0, _y0, _hx, _hy;

        public SlabModel(ModelStore m)
        {
            var pts = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            Each(m, "Point Object Connectivity", (t, r) => pts[t.Get(r, "UniqueName", "Unique Name")] = new[] { t.Num(r, "X"), t.Num(r, "Y") });
            var thick = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);   // section → thickness, unit weight
            var gamma = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Each(m, "Material Properties - Basic Mechanical Properties", (t, r) => gamma[t.Get(r, "Material")] = t.Num(r, "UnitWeight"));
            Each(m, "Slab Property Definitions", (t, r) =>
            {
                double g; gamma.TryGetValue(t.Get(r, "Material"), out g);
                thick[t.Get(r, "Name")] = new[] { t.Num(r, "Slab Thickness", "Thickness"), g };
            });
            var ks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Each(m, "Soil Property Definitions", (t, r) => ks[t.Get(r, "Name")] = t.Num(r, "Subgrade Modulus"));
            var byName = new Dictionary<string, SlabArea>(StringComparer.OrdinalIgnoreCase);
            Each(m, "Floor Object Connectivity", (t, r) =>
            {
                var a = new SlabArea { Name = t.Get(r, "UniqueName", "Unique Name") };
                for (int k = 1; t.Col("UniquePt" + k) >= 0; k++)
                {
                    double[] p;
                    if (pts.TryGetValue(t.Get(r, "UniquePt" + k), out p)) a.Poly.Add(p);
                }
                if (a.Poly.Count >= 3) { Areas.Add(a); byName[a.Name] = a; }
            });
            SlabArea sa;
            Each(m, "Area Assignments - Section Properties", (t, r) =>
            {
                double[] tk;
                if (byName.TryGetValue(t.Get(r, "UniqueName"), out sa) && thick.TryGetValue(t.Get(r, "Section Property"), out tk)) { sa.T = tk[0]; sa.Gamma = tk[1]; }
            });
            Each(m, "Area Assignments - Soil Supports", (t, r) =>
            {
                double k;
                if (byName.TryGetValue(t.Get(r, "UniqueName"), out sa) && ks.TryGetValue(t.Get(r, "Soil Property"), out k)) sa.Ks = k;
            });
            Each(m, "Load Pattern Definitions", (t, r) => SelfWeight[t.Get(r, "Name")] = t.Num(r, "Self Weight Multiplier"));
            Each(m, "Area Load Assignments - Uniform", (t, r) =>
            {
                if (!byName.TryGetValue(t.Get(r, "UniqueName"), out sa)) return;
                string p = t.Get(r, "Load Pattern");
                double o; sa.Load.TryGetValue(p, out o);
                sa.Load[p] = o + t.Num(r, "Load");
            });
            Each(m, "Load Assignments - Point Loads", (t, r) =>
            {
                double[] p;
                if (!pts.TryGetValue(t.Get(r, "UniqueName"), out p)) return;
                List<PointLoad> l;
                string pat = t.Get(r, "Load Pattern");
                if (!PointLoads.TryGetValue(pat, out l)) PointLoads[pat] = l = new List<PointLoad>();
                l.Add(new PointLoad { X = p[0], Y = p[1], Fz = t.Num(r, "FZ"), Mx = t.Num(r, "MX"), My = t.Num(r, "MY") });
            });
            Each(m, "Strip Object Connectivity", (t, r) =>
            {
                double[] a, b;
                if (!pts.TryGetValue(t.Get(r, "Strip Start Point"), out a) || !pts.TryGetValue(t.Get(r, "Segment End Point"), out b)) return;
                // Only the start widths are read, so in this stub each strip keeps one width along
                // its whole length; SAFE instead varies a strip segment's width from its start
                // widths to its end widths.
                Strips.Add(new SlabStrip { Name = t.Get(r, "Name"), X1 = a[0], Y1 = a[1], X2 = b[0], Y2 = b[1],
                    WLeft = t.Num(r, "Start Width Left"), WRight = t.Num(r, "Start Width Right") });
            });
            MakeCells();
        }

        static void Each(ModelStore m, string table, Action<TableData, List<string>> f)
        {
            var t = m.Table(table);
            if (t != null) foreach (var r in t.Rows) f(t, r);
        }

        /// <summary>Cells of about 1/200 of the plan's side (at least 50 mm) that tile the plan's box exactly.</summary>
        void MakeCells()
        {
            if (Areas.Count == 0) return;
            var all = Areas.SelectMany(a => a.Poly).ToList();
            _x0 = all.Min(p => p[0]); _y0 = all.Min(p => p[1]);
            double w = all.Max(p => p[0]) - _x0, h = all.Max(p => p[1]) - _y0;
            double size = Math.Max(0.05, Math.Sqrt(w * h / 40000));
            _nx = Math.Max(1, (int)Math.Ceiling(w / size - 1e-9)); _ny = Math.Max(1, (int)Math.Ceiling(h / size - 1e-9));
            _hx = w / _nx; _hy = h / _ny; CellArea = _hx * _hy;
            _at = new int[_nx * _ny];
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    double x = _x0 + (i + 0.5) * _hx, y = _y0 + (j + 0.5) * _hy;
                    int owner = -1, n = 0;
                    for (int a = 0; a < Areas.Count; a++) if (Inside(Areas[a].Poly, x, y)) { owner = a; n++; }
                    _at[j * _nx + i] = owner < 0 ? -1 : X.Count;
                    if (owner < 0) continue;
                    X.Add(x); Y.Add(y); Owner.Add(owner); Group.Add(-1); GridIndex.Add(new[] { i, j }); Share.Add(1.0 / n);
                }
            // footings: cells joined side to side
            for (int c = 0; c < X.Count; c++)
            {
                if (Group[c] >= 0) continue;
                var q = new Queue<int>(); q.Enqueue(c); Group[c] = Groups;
                while (q.Count > 0)
                {
                    int[] g = GridIndex[q.Dequeue()];
                    foreach (var d in new[] { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, 1 }, new[] { 0, -1 } })
                    {
                        int i = g[0] + d[0], j = g[1] + d[1];
                        if (i < 0 || j < 0 || i >= _nx || j >= _ny) continue;
                        int n = _at[j * _nx + i];
                        if (n >= 0 && Group[n] < 0) { Group[n] = Groups; q.Enqueue(n); }
                    }
                }
                Groups++;
            }
            // the soil pressure table keeps about 2500 points
            Stride = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(X.Count / 2500.0)));
        }

        /// <summary>The cell at (x, y), or the nearest cell when no slab is there.</summary>
        public int CellAt(double x, double y)
        {
            int i = (int)Math.Floor((x - _x0) / _hx), j = (int)Math.Floor((y - _y0) / _hy);
            if (i >= 0 && j >= 0 && i < _nx && j < _ny && _at[j * _nx + i] >= 0) return _at[j * _nx + i];
            int best = -1; double bd = double.MaxValue;
            for (int c = 0; c < X.Count; c++)
            {
                double dd = (X[c] - x) * (X[c] - x) + (Y[c] - y) * (Y[c] - y);
                if (dd < bd) { bd = dd; best = c; }
            }
            return best;
        }

        /// <summary>1/n for a point that n slab objects hold (1 outside every slab).</summary>
        public double ShareAt(double x, double y)
        {
            return 1.0 / Math.Max(1, Areas.Count(a => Inside(a.Poly, x, y)));
        }

        public static bool Inside(List<double[]> poly, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i][0], yi = poly[i][1], xj = poly[j][0], yj = poly[j][1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }
    }
}
