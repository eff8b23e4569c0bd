// Stand-in for the ETABS API: cAreaObj. Areas live in "Floor Object Connectivity" / "Wall Object Connectivity" (UniqueName,
// Story, FloorBay/WallBay = label, NumOfPts, UniquePt1..n) with points in "Point Object Connectivity"; their assignments
// in the "Area Assignments - ..." tables, uniform loads in "Area Load Assignments - Uniform" (force/length²).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cAreaObj
    {
        readonly cSapModel _sap;
        internal cAreaObj(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal sealed class Area { public string Name, Label, Story; public bool Wall; public List<string> Points = new List<string>(); }

        internal IEnumerable<Area> All()
        {
            foreach (var k in new[] { Schema.Floors, Schema.Walls })
            {
                var t = M.Table(k);
                if (t == null) continue;
                bool wall = k == Schema.Walls;
                foreach (var r in t.Rows)
                {
                    string n = t.Get(r, "UniqueName", "Unique Name");
                    if (n == "") continue;
                    var a = new Area { Name = n, Label = t.Get(r, wall ? "WallBay" : "FloorBay", "Label"), Story = t.Get(r, "Story"), Wall = wall };
                    int np = (int)t.Num(r, "NumOfPts");
                    for (int i = 1; np <= 0 ? t.Col("UniquePt" + i) >= 0 : i <= np; i++)
                    {
                        string p = t.Get(r, "UniquePt" + i);
                        if (p != "") a.Points.Add(p);
                        if (np <= 0 && i > 64) break;
                    }
                    yield return a;
                }
            }
        }

        internal Area Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return All().FirstOrDefault(a => string.Equals(a.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        int AssignEach(string name, eItemType itemType, string table, Action<TableData, List<string>> write)
        {
            // Any item type other than Objects returns success without changing anything, while
            // ETABS applies the assignment to the named group or the selected objects.
            if (itemType != eItemType.Objects) return 0;
            var a = Get(name);
            if (a == null) return 1;
            var r = M.Assign(table, a.Name, a.Story, a.Label);
            write(M.Table(table), r);
            M.Touch();
            return 0;
        }

        /// <summary>Adds an area through its corner points (present units): vertical = wall, else floor. Story = the level of its top.</summary>
        public int AddByCoord(int NumberPoints, ref double[] X, ref double[] Y, ref double[] Z, ref string Name, string PropName = "Default", string UserName = "", string CSys = "Global")
        {
            // CSys is ignored, and the coordinates are always read as global ones, unlike ETABS,
            // which takes them in the named coordinate system.
            if (NumberPoints < 3 || X == null || Y == null || Z == null || X.Length < NumberPoints || Y.Length < NumberPoints || Z.Length < NumberPoints) return 1;
            if (!string.IsNullOrEmpty(UserName) && Get(UserName) != null) return 1;
            var xs = X.Take(NumberPoints).Select(v => M.In(v, 1)).ToArray();
            var ys = Y.Take(NumberPoints).Select(v => M.In(v, 1)).ToArray();
            var zs = Z.Take(NumberPoints).Select(v => M.In(v, 1)).ToArray();
            double tol = 0.001 * UnitsInfo.Factor(eUnits.N_m_C, M.Units, 1, 0, 0);
            // a wall's outline has no plan area (all points on one plan line)
            double planArea = 0;
            for (int i = 0; i < NumberPoints; i++) { int j = (i + 1) % NumberPoints; planArea += xs[i] * ys[j] - xs[j] * ys[i]; }
            bool wall = Math.Abs(planArea) / 2 <= tol * tol * 100 && zs.Max() - zs.Min() > tol;
            var pts = new List<string>();
            for (int i = 0; i < NumberPoints; i++) pts.Add(_sap.PointObj.Ensure(xs[i], ys[i], zs[i]));
            string story = _sap.Story.StoryAt(zs.Max());
            string name = !string.IsNullOrEmpty(UserName) ? UserName : M.NextName("UniqueName", Schema.Floors, Schema.Walls);
            string prefix = wall ? "W" : "F";
            long max = 0;
            foreach (var a in All().Where(a => a.Wall == wall))
            {
                long v;
                if (a.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && long.TryParse(a.Label.Substring(1), out v) && v > max) max = v;
            }
            string label = prefix + (max + 1).ToString(ModelStore.CI);
            var t = M.Table(wall ? Schema.Walls : Schema.Floors, true);
            var r = t.Upsert("UniqueName", name);
            t.Set(r, "Story", story); t.Set(r, wall ? "WallBay" : "FloorBay", label); t.Set(r, "NumOfPts", NumberPoints.ToString(ModelStore.CI));
            for (int i = 0; i < pts.Count; i++) t.Set(r, "UniquePt" + (i + 1), pts[i]);
            string prop = PropName ?? "Default";
            var sr = M.Assign(Schema.AreaSections, name, story, label);
            var st = M.Table(Schema.AreaSections);
            st.Set(sr, "Section Property", prop);
            st.Set(sr, "Property Type", _sap.PropArea.KindOf(prop) ?? (wall ? "Wall" : "Slab"));
            M.Touch();
            Name = name;
            return 0;
        }

        /// <summary>Removes the area with its assignments and loads (its points stay).</summary>
        public int Delete(string Name, eItemType ItemType = eItemType.Objects)
        {
            // Any item type other than Objects fails here, while ETABS deletes the areas of the
            // named group or of the selection.
            var a = ItemType == eItemType.Objects ? Get(Name) : null;
            if (a == null) return 1;
            var t0 = M.Table(a.Wall ? Schema.Walls : Schema.Floors);
            t0.RemoveWhere(new[] { "UniqueName" }, new[] { a.Name });
            foreach (var t in M.TablesStartingWith("Area Assignments - ").Concat(M.TablesStartingWith("Area Load Assignments - ")).ToList())
                t.RemoveWhere(new[] { "UniqueName" }, new[] { a.Name });
            M.Touch();
            return 0;
        }

        public int GetDiaphragm(string Name, ref string DiaphragmName)
        {
            var a = Get(Name);
            if (a == null) return 1;
            var t = M.Table(Schema.AreaDiaphragms);
            var r = t == null ? null : t.Find("UniqueName", a.Name);
            DiaphragmName = r == null || t.Get(r, "Diaphragm") == "" ? "None" : t.Get(r, "Diaphragm");
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = All().Select(a => a.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetPoints(string Name, ref int NumberPoints, ref string[] Point)
        {
            var a = Get(Name);
            if (a == null) return 1;
            Point = a.Points.ToArray(); NumberPoints = Point.Length;
            return 0;
        }

        /// <summary>The analysis elements of an area: the stand-in does not mesh, so once analysed the one element is the object itself; none before.</summary>
        public int GetElm(string Name, ref int nelm, ref string[] Elm)
        {
            var a = Get(Name);
            if (a == null) return 1;
            Elm = M.Analyzed ? new[] { a.Name } : new string[0]; nelm = Elm.Length;
            return 0;
        }

        public int GetLabelFromName(string Name, ref string Label, ref string Story)
        {
            var a = Get(Name);
            if (a == null) return 1;
            Label = a.Label; Story = a.Story;
            return 0;
        }

        /// <summary>Wall objects are walls, floor objects floors.</summary>
        public int GetDesignOrientation(string Name, ref eAreaDesignOrientation DesignOrientation)
        {
            var a = Get(Name);
            if (a == null) return 1;
            DesignOrientation = a.Wall ? eAreaDesignOrientation.Wall : eAreaDesignOrientation.Floor;
            return 0;
        }

        public int GetProperty(string Name, ref string PropName)
        {
            var a = Get(Name);
            if (a == null) return 1;
            var t = M.Table(Schema.AreaSections);
            var r = t == null ? null : t.Find("UniqueName", a.Name);
            PropName = r == null ? "" : t.Get(r, "Section Property");
            return 0;
        }

        public int SetProperty(string Name, string PropName, eItemType ItemType = eItemType.Objects)
        {
            string kind = _sap.PropArea.KindOf(PropName);
            if (kind == null) return 1;
            return AssignEach(Name, ItemType, Schema.AreaSections, (t, r) => { t.Set(r, "Section Property", PropName); t.Set(r, "Property Type", kind); });
        }

        public int SetDiaphragm(string Name, string DiaphragmName)
        {
            if (!string.Equals(DiaphragmName, "None", StringComparison.OrdinalIgnoreCase))
            {
                var d = M.Table(Schema.Diaphragms);
                if (d == null || d.Find("Name", DiaphragmName) == null) return 1;
            }
            return AssignEach(Name, eItemType.Objects, Schema.AreaDiaphragms, (t, r) => t.Set(r, "Diaphragm", DiaphragmName));
        }

        /// <summary>Uniform load (force/length², present units) in direction Dir (1-3 local, 4-6 X Y Z, 10 gravity); added to what is there unless Replace.</summary>
        public int SetLoadUniform(string Name, string LoadPat, double Value, int Dir, bool Replace = true, string CSys = "Global", eItemType ItemType = eItemType.Objects)
        {
            var a = ItemType == eItemType.Objects ? Get(Name) : null;
            var lp = M.Table(Schema.LoadPatterns);
            if (a == null || lp == null || lp.Find("Name", LoadPat) == null || Dir < 1 || Dir > 11) return 1;
            var t = M.Table(Schema.AreaLoadsUniform, true);
            string dir = cFrameObj.DirText(Dir);
            double v = M.In(Value, -2, 1);
            var r = t.Where(new[] { "UniqueName", "Load Pattern", "Direction" }, new[] { a.Name, LoadPat, dir }).FirstOrDefault();
            if (Replace) { t.RemoveWhere(new[] { "UniqueName", "Load Pattern" }, new[] { a.Name, LoadPat }); r = null; }
            if (r == null)
            {
                r = t.NewRow();
                t.Set(r, "Story", a.Story); t.Set(r, "Label", a.Label); t.Set(r, "UniqueName", a.Name);
                t.Set(r, "Load Pattern", LoadPat); t.Set(r, "Direction", dir); t.Set(r, "Load", v); t.Set(r, "CoordSys", CSys ?? "Global");
            }
            else t.Set(r, "Load", t.Num(r, "Load") + v);
            M.Touch();
            return 0;
        }

        public int SetLocalAxes(string Name, double Ang, eItemType ItemType = eItemType.Objects)
        {
            return AssignEach(Name, ItemType, Schema.AreaLocalAxes, (t, r) => t.Set(r, "Angle", Ang));
        }

        static readonly string[] Mods = { "f11Mod", "f22Mod", "f12Mod", "m11Mod", "m22Mod", "m12Mod", "v13Mod", "v23Mod", "MMod", "WMod" };

        /// <summary>Stiffness modifiers f11, f22, f12, m11, m22, m12, v13, v23, mass, weight.</summary>
        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            if (Value == null || Value.Length < 10) return 1;
            double[] v = Value;
            return AssignEach(Name, ItemType, Schema.AreaModifiers, (t, r) => { for (int i = 0; i < 10; i++) t.Set(r, Mods[i], v[i]); });
        }

        public int GetModifiers(string Name, ref double[] Value)
        {
            var a = Get(Name);
            if (a == null) return 1;
            var t = M.Table(Schema.AreaModifiers);
            var r = t == null ? null : t.Find("UniqueName", a.Name);
            Value = new double[10];
            for (int i = 0; i < 10; i++) Value[i] = r == null || !t.Has(r, Mods[i]) ? 1.0 : t.Num(r, Mods[i]);
            return 0;
        }

        public int SetOpening(string Name, bool IsOpening, eItemType ItemType = eItemType.Objects)
        {
            // As in AssignEach, any item type other than Objects returns success without changing
            // anything, unlike ETABS, which applies it to a group or selection.
            if (ItemType != eItemType.Objects) return 0;
            var a = Get(Name);
            if (a == null) return 1;
            if (IsOpening) { var t = M.Table(Schema.AreaOpenings, true); t.Set(M.Assign(Schema.AreaOpenings, a.Name, a.Story, a.Label), "Opening", "Yes"); }
            else { var t = M.Table(Schema.AreaOpenings); if (t != null) t.RemoveWhere(new[] { "UniqueName" }, new[] { a.Name }); }
            M.Touch();
            return 0;
        }

        public int SetPier(string Name, string PierName, eItemType ItemType = eItemType.Objects)
        {
            if (!string.Equals(PierName, "None", StringComparison.OrdinalIgnoreCase))
            {
                var p = M.Table(Schema.PierLabels);
                if (p == null || p.Find("Name", PierName) == null) return 1;
            }
            return AssignEach(Name, ItemType, Schema.AreaPiers, (t, r) => t.Set(r, "Pier Name", PierName));
        }

        public int SetSpandrel(string Name, string SpandrelName, eItemType ItemType = eItemType.Objects)
        {
            if (!string.Equals(SpandrelName, "None", StringComparison.OrdinalIgnoreCase))
            {
                var p = M.Table(Schema.SpandrelLabels);
                if (p == null || p.Find("Name", SpandrelName) == null) return 1;
            }
            return AssignEach(Name, ItemType, Schema.AreaSpandrels, (t, r) => t.Set(r, "Spandrel Name", SpandrelName));
        }

        public int GetOpening(string Name, ref bool IsOpening)
        {
            var a = Get(Name);
            if (a == null) return 1;
            var t = M.Table(Schema.AreaOpenings);
            var r = t == null ? null : t.Find("UniqueName", a.Name);
            IsOpening = r != null && ModelStore.IsYes(t.Get(r, "Opening"));
            return 0;
        }

        /// <summary>The pier label of an area ("None" when it has none).</summary>
        public int GetPier(string Name, ref string PierName)
        {
            var a = Get(Name);
            if (a == null) return 1;
            var t = M.Table(Schema.AreaPiers);
            var r = t == null ? null : t.Find("UniqueName", a.Name);
            PierName = r == null || t.Get(r, "Pier Name") == "" ? "None" : t.Get(r, "Pier Name");
            return 0;
        }
    
        /// <summary>Uniform loads (present units) of one area, or of all areas for a group/selection.</summary>
        public int GetLoadUniform(string Name, ref int NumberItems, ref string[] AreaName, ref string[] LoadPat, ref string[] CSys, ref int[] Dir, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            var t = M.Table(Schema.AreaLoadsUniform);
            // A group name is not resolved here, so for any item type other than Objects every
            // uniform load row comes back, whereas ETABS lists only the loads of the group's or
            // selected areas.
            var rows = t == null ? new List<List<string>>() : t.Rows.Where(r => ItemType != eItemType.Objects || string.Equals(t.Get(r, "UniqueName"), Name, StringComparison.OrdinalIgnoreCase)).ToList();
            AreaName = rows.Select(r => t.Get(r, "UniqueName")).ToArray();
            LoadPat = rows.Select(r => t.Get(r, "Load Pattern")).ToArray();
            CSys = rows.Select(r => t.Get(r, "CoordSys")).ToArray();
            Dir = rows.Select(r => Enumerable.Range(1, 11).FirstOrDefault(d => cFrameObj.DirText(d) == t.Get(r, "Direction"))).ToArray();
            Value = rows.Select(r => M.Out(t.Num(r, "Load"), -2, 1)).ToArray();
            NumberItems = rows.Count;
            return 0;
        }
}
}
