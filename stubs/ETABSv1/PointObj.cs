// Stand-in for the ETABS API: cPointObj, on "Point Object Connectivity" (UniqueName, Story, PointBay, X, Y, Z) and the
// "Joint Assignments - ..." / "Joint Loads ..." tables. Coordinates are stored in model units, given and returned in present units.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Unlike ETABS, every CSys argument is ignored, so coordinates and joint loads are always
    /// taken and given in the global system. ItemType arguments are also ignored, so a call acts
    /// only on the named point and never on a group or on the selected objects.
    /// </summary>
    public class cPointObj
    {
        readonly cSapModel _sap;
        internal cPointObj(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        TableData T { get { return M.Table(Schema.Points); } }

        internal List<string> Row(string name)
        {
            var t = T;
            return t == null || string.IsNullOrWhiteSpace(name) ? null : t.Find("UniqueName", name);
        }

        /// <summary>Coordinates of a point in model units; false when there is no such point.</summary>
        internal bool Coord(string name, out double x, out double y, out double z)
        {
            x = y = z = 0;
            var r = Row(name);
            if (r == null) return false;
            var t = T;
            x = t.Num(r, "X"); y = t.Num(r, "Y"); z = t.Num(r, "Z");
            return true;
        }

        /// <summary>All point coordinates (model units) by unique name, for callers that look up many points.</summary>
        internal Dictionary<string, double[]> CoordMap()
        {
            var map = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var t = T;
            if (t == null) return map;
            foreach (var r in t.Rows) { string n = t.Get(r, "UniqueName"); if (n != "") map[n] = new[] { t.Num(r, "X"), t.Num(r, "Y"), t.Num(r, "Z") }; }
            return map;
        }

        /// <summary>The point at (x, y, z) in model units (merging within 1 mm), added when absent. Returns its unique name.</summary>
        internal string Ensure(double x, double y, double z, string userName = "")
        {
            var t = M.Table(Schema.Points, true);
            double tol = 0.001 * UnitsInfo.Factor(eUnits.N_m_C, M.Units, 1, 0, 0);
            if (string.IsNullOrEmpty(userName))
                foreach (var r in t.Rows)
                    if (Math.Abs(t.Num(r, "X") - x) <= tol && Math.Abs(t.Num(r, "Y") - y) <= tol && Math.Abs(t.Num(r, "Z") - z) <= tol)
                        return t.Get(r, "UniqueName");
            string name = !string.IsNullOrEmpty(userName) && t.Find("UniqueName", userName) == null ? userName : M.NextName("UniqueName", Schema.Points);
            // the label is shared by all points at one plan position (ETABS's point bay)
            string label = null;
            foreach (var r in t.Rows)
                if (Math.Abs(t.Num(r, "X") - x) <= tol && Math.Abs(t.Num(r, "Y") - y) <= tol) { label = t.Get(r, "PointBay"); if (label != "") break; }
            if (string.IsNullOrEmpty(label))
            {
                long max = 0;
                foreach (var r in t.Rows) { long v; if (long.TryParse(t.Get(r, "PointBay"), out v) && v > max) max = v; }
                label = (max + 1).ToString(ModelStore.CI);
            }
            var row = t.Upsert("UniqueName", name);
            t.Set(row, "Story", _sap.Story.StoryAt(z));
            t.Set(row, "PointBay", label);
            t.Set(row, "IsAuto", "No");
            t.Set(row, "X", x); t.Set(row, "Y", y); t.Set(row, "Z", z);
            M.Touch();
            return name;
        }

        internal string StoryOf(string name) { var r = Row(name); return r == null ? "" : T.Get(r, "Story"); }

        internal string LabelOf(string name) { var r = Row(name); return r == null ? "" : T.Get(r, "PointBay", "Label"); }

        /// <summary>Adds a point (or returns the one already there unless MergeOff).</summary>
        public int AddCartesian(double X, double Y, double Z, ref string Name, string UserName = "", string CSys = "Global", bool MergeOff = false, int MergeNumber = 0)
        {
            Name = Ensure(M.In(X, 1), M.In(Y, 1), M.In(Z, 1), UserName ?? "");
            return 0;
        }

        public int GetCoordCartesian(string Name, ref double X, ref double Y, ref double Z, string CSys = "Global")
        {
            double x, y, z;
            if (!Coord(Name, out x, out y, out z)) return 1;
            X = M.Out(x, 1); Y = M.Out(y, 1); Z = M.Out(z, 1);
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = T;
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "UniqueName")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetLabelFromName(string Name, ref string Label, ref string Story)
        {
            var r = Row(Name);
            if (r == null) return 1;
            Label = T.Get(r, "PointBay", "Label"); Story = T.Get(r, "Story");
            return 0;
        }

        public int GetNameFromLabel(string Label, string Story, ref string Name)
        {
            var t = T;
            var r = t == null ? null : t.Where(new[] { "PointBay", "Story" }, new[] { Label, Story }).FirstOrDefault();
            if (r == null) return 1;
            Name = t.Get(r, "UniqueName");
            return 0;
        }

        /// <summary>Restraints UX, UY, UZ, RX, RY, RZ ("Joint Assignments - Restraints"; an all-free point has no row).</summary>
        public int SetRestraint(string Name, ref bool[] Value, eItemType ItemType = eItemType.Objects)
        {
            if (Row(Name) == null || Value == null || Value.Length < 6) return 1;
            string[] dof = { "UX", "UY", "UZ", "RX", "RY", "RZ" };
            if (!Value.Take(6).Any(v => v)) M.Table(Schema.JointRestraints, true).RemoveWhere(new[] { "UniqueName" }, new[] { Name });
            else
            {
                var r = M.Assign(Schema.JointRestraints, Name, StoryOf(Name), LabelOf(Name));
                var t = M.Table(Schema.JointRestraints);
                for (int i = 0; i < 6; i++) t.Set(r, dof[i], ModelStore.YesNo(Value[i]));
            }
            M.Touch();
            return 0;
        }

        /// <summary>Uncoupled point spring (U1..R3, present units) from "Joint Assignments - Springs" (UniqueName, Spring Property) and
        /// "Spring Property Definitions - Point Springs" (Name, UX..RZ); all zero for a point without a spring.</summary>
        public int GetSpring(string Name, ref double[] k)
        {
            if (Row(Name) == null) return 1;
            k = new double[6];
            var a = M.Table("Joint Assignments - Springs");
            var r = a == null ? null : a.Find("UniqueName", Name);
            var p = M.Table("Spring Property Definitions - Point Springs");
            var pr = r == null || p == null ? null : p.Find("Name", a.Get(r, "Spring Property", "SpringProp"));
            string[] dof = { "UX", "UY", "UZ", "RX", "RY", "RZ" };
            if (pr != null) for (int i = 0; i < 6; i++) k[i] = M.Out(p.Num(pr, dof[i]), i < 3 ? -1 : 1, 1);
            return 0;
        }

        /// <summary>The stand-in keeps uncoupled springs only.</summary>
        public int IsSpringCoupled(string Name, ref bool IsCoupled)
        {
            if (Row(Name) == null) return 1;
            IsCoupled = false;
            return 0;
        }

        /// <summary>The 21-term upper triangle of the spring matrix: the uncoupled values on its diagonal.</summary>
        public int GetSpringCoupled(string Name, ref double[] k)
        {
            double[] u = null;
            if (GetSpring(Name, ref u) != 0) return 1;
            k = new double[21];
            int[] diag = { 0, 6, 11, 15, 18, 20 };
            for (int i = 0; i < 6; i++) k[diag[i]] = u[i];
            return 0;
        }

        public int GetRestraint(string Name, ref bool[] Value)
        {
            if (Row(Name) == null) return 1;
            Value = new bool[6];
            var t = M.Table(Schema.JointRestraints);
            var r = t == null ? null : t.Find("UniqueName", Name);
            if (r != null) { string[] dof = { "UX", "UY", "UZ", "RX", "RY", "RZ" }; for (int i = 0; i < 6; i++) Value[i] = ModelStore.IsYes(t.Get(r, dof[i])); }
            return 0;
        }

        public int SetDiaphragm(string Name, eDiaphragmOption DiaphragmOption, string DiaphragmName = "")
        {
            if (Row(Name) == null) return 1;
            if (DiaphragmOption == eDiaphragmOption.DefinedDiaphragm)
            {
                var d = M.Table(Schema.Diaphragms);
                if (d == null || d.Find("Name", DiaphragmName) == null) return 1;
            }
            var t = M.Table(Schema.JointDiaphragms, true);
            var r = M.Assign(Schema.JointDiaphragms, Name, StoryOf(Name), LabelOf(Name));
            t.Set(r, "Diaphragm Option", DiaphragmOption.ToString());
            t.Set(r, "Diaphragm", DiaphragmOption == eDiaphragmOption.DefinedDiaphragm ? DiaphragmName : (DiaphragmOption == eDiaphragmOption.Disconnect ? "Disconnect" : "From Area"));
            M.Touch();
            return 0;
        }

        /// <summary>Joint force load F1..M3 (forces, and moments force·length) for a load pattern; added to what is there unless Replace.</summary>
        public int SetLoadForce(string Name, string LoadPat, ref double[] Value, bool Replace = false, string CSys = "Global", eItemType ItemType = eItemType.Objects)
        {
            if (Row(Name) == null || Value == null || Value.Length < 6) return 1;
            var lp = M.Table(Schema.LoadPatterns);
            if (lp == null || lp.Find("Name", LoadPat) == null) return 1;
            var t = M.Table(Schema.JointLoadsForce, true);
            var r = t.Where(new[] { "UniqueName", "Load Pattern" }, new[] { Name, LoadPat }).FirstOrDefault();
            if (r == null)
            {
                r = t.NewRow();
                t.Set(r, "Story", StoryOf(Name)); t.Set(r, "Label", LabelOf(Name)); t.Set(r, "UniqueName", Name); t.Set(r, "Load Pattern", LoadPat);
                Replace = true;
            }
            string[] f = { "FX", "FY", "FZ", "MX", "MY", "MZ" };
            for (int i = 0; i < 6; i++)
            {
                double v = M.In(Value[i], i < 3 ? 0 : 1, 1);
                t.Set(r, f[i], Replace ? v : t.Num(r, f[i]) + v);
            }
            M.Touch();
            return 0;
        }
    
        /// <summary>Objects meeting at a point: 2 frame, 5 area; PointNumber is the object's point index (1-based).</summary>
        public int GetConnectivity(string Name, ref int NumberItems, ref int[] ObjectType, ref string[] ObjectName, ref int[] PointNumber)
        {
            if (Row(Name) == null) return 1;
            var types = new List<int>(); var names = new List<string>(); var nums = new List<int>();
            int n = 0; string[] fr = null;
            _sap.FrameObj.GetNameList(ref n, ref fr);
            foreach (var f in fr ?? new string[0])
            {
                string p1 = "", p2 = "";
                if (_sap.FrameObj.GetPoints(f, ref p1, ref p2) != 0) continue;
                if (string.Equals(p1, Name, StringComparison.OrdinalIgnoreCase)) { types.Add(2); names.Add(f); nums.Add(1); }
                if (string.Equals(p2, Name, StringComparison.OrdinalIgnoreCase)) { types.Add(2); names.Add(f); nums.Add(2); }
            }
            string[] ar = null;
            _sap.AreaObj.GetNameList(ref n, ref ar);
            foreach (var a in ar ?? new string[0])
            {
                int np = 0; string[] pts = null;
                if (_sap.AreaObj.GetPoints(a, ref np, ref pts) != 0 || pts == null) continue;
                for (int i = 0; i < pts.Length; i++)
                    if (string.Equals(pts[i], Name, StringComparison.OrdinalIgnoreCase)) { types.Add(5); names.Add(a); nums.Add(i + 1); }
            }
            ObjectType = types.ToArray(); ObjectName = names.ToArray(); PointNumber = nums.ToArray();
            NumberItems = ObjectType.Length;
            return 0;
        }

        public int GetNameListOnStory(string StoryName, ref int NumberNames, ref string[] MyName)
        {
            var t = T;
            MyName = t == null ? new string[0] : t.Rows.Where(r => string.Equals(t.Get(r, "Story"), StoryName, StringComparison.OrdinalIgnoreCase))
                .Select(r => t.Get(r, "UniqueName")).Where(n => n != "").ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
}
}
