// Stand-in for the ETABS API: cFrameObj. Frames live in "Column/Beam/Brace Object Connectivity" (UniqueName, Story,
// ColumnBay/BeamBay/BraceBay = label, UniquePtI, UniquePtJ, Length) with points in "Point Object Connectivity";
// their assignments in the "Frame Assignments - ..." tables, loads in "Frame Loads - ...". Present units in, present units out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cFrameObj
    {
        readonly cSapModel _sap;
        internal cFrameObj(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal sealed class Frame
        {
            public string Name, Label, Story, PtI, PtJ, Kind;   // Kind: Column, Beam, Brace
            public TableData Table; public List<string> Row;
        }

        static readonly string[][] Kinds =
        {
            new[] { Schema.Columns, "ColumnBay", "Column", "C" },
            new[] { Schema.Beams, "BeamBay", "Beam", "B" },
            new[] { Schema.Braces, "BraceBay", "Brace", "D" },
        };

        internal IEnumerable<Frame> All()
        {
            foreach (var k in Kinds)
            {
                var t = M.Table(k[0]);
                if (t == null) continue;
                foreach (var r in t.Rows)
                {
                    string n = t.Get(r, "UniqueName", "Unique Name");
                    if (n == "") continue;
                    yield return new Frame
                    {
                        Name = n, Label = t.Get(r, k[1], "Label"), Story = t.Get(r, "Story"),
                        PtI = t.Get(r, "UniquePtI"), PtJ = t.Get(r, "UniquePtJ"), Kind = k[2], Table = t, Row = r
                    };
                }
            }
        }

        internal Frame Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return All().FirstOrDefault(f => string.Equals(f.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Frames an item-type call applies to: the named frame (Objects); groups and selections hold no frames here.</summary>
        List<Frame> Targets(string name, eItemType itemType)
        {
            var list = new List<Frame>();
            if (itemType == eItemType.Objects) { var f = Get(name); if (f != null) list.Add(f); }
            return list;
        }

        /// <summary>Writes one field of each target frame's row in an assignment table. Nonzero when no frame matched.</summary>
        int AssignEach(string name, eItemType itemType, string table, Action<TableData, List<string>, Frame> write)
        {
            var fs = Targets(name, itemType);
            // With Group or SelectedObjects the target list is always empty, so the call returns 0
            // having written nothing; ETABS assigns to every frame in the group or selection.
            if (fs.Count == 0) return itemType == eItemType.Objects ? 1 : 0;
            foreach (var f in fs)
            {
                var r = M.Assign(table, f.Name, f.Story, f.Label);
                write(M.Table(table), r, f);
            }
            M.Touch();
            return 0;
        }

        string SectionOf(Frame f)
        {
            var t = M.Table(Schema.FrameSections);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            if (r != null && t.Has(r, "Section Property", "Analysis Section", "Design Section")) return t.Get(r, "Section Property", "Analysis Section", "Design Section");
            t = M.Table(Schema.FrameSummary);
            r = t == null ? null : t.Find("UniqueName", f.Name);
            return r == null ? "" : t.Get(r, "Analysis Section", "AnalysisSect", "Design Section", "DesignSect");
        }

        double Len(Frame f)
        {
            double x1, y1, z1, x2, y2, z2;
            if (!_sap.PointObj.Coord(f.PtI, out x1, out y1, out z1) || !_sap.PointObj.Coord(f.PtJ, out x2, out y2, out z2)) return 0;
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1) + (z2 - z1) * (z2 - z1));
        }

        // ================================================================ geometry

        /// <summary>Adds a frame between two points (present units): vertical = column, level = beam, else brace. Story = the level of its upper end.</summary>
        public int AddByCoord(double XI, double YI, double ZI, double XJ, double YJ, double ZJ, ref string Name, string PropName = "Default", string UserName = "", string CSys = "Global")
        {
            // CSys is never read here, so the coordinates are always taken as global; ETABS reads
            // them in the named coordinate system.
            double xi = M.In(XI, 1), yi = M.In(YI, 1), zi = M.In(ZI, 1), xj = M.In(XJ, 1), yj = M.In(YJ, 1), zj = M.In(ZJ, 1);
            double len = Math.Sqrt((xj - xi) * (xj - xi) + (yj - yi) * (yj - yi) + (zj - zi) * (zj - zi));
            double tol = 0.001 * UnitsInfo.Factor(eUnits.N_m_C, M.Units, 1, 0, 0);
            if (len <= tol) return 1;
            if (!string.IsNullOrEmpty(UserName) && Get(UserName) != null) return 1;
            double plan = Math.Sqrt((xj - xi) * (xj - xi) + (yj - yi) * (yj - yi));
            int kind = plan <= tol ? 0 : (Math.Abs(zj - zi) <= tol ? 1 : 2);
            // ETABS draws columns and braces from bottom to top
            if (kind != 1 && zi > zj) { double t0; t0 = xi; xi = xj; xj = t0; t0 = yi; yi = yj; yj = t0; t0 = zi; zi = zj; zj = t0; }
            string pi = _sap.PointObj.Ensure(xi, yi, zi), pj = _sap.PointObj.Ensure(xj, yj, zj);
            string story = _sap.Story.StoryAt(Math.Max(zi, zj));
            string name = !string.IsNullOrEmpty(UserName) ? UserName : M.NextName("UniqueName", Schema.Columns, Schema.Beams, Schema.Braces);

            // the label is shared by the frames of one kind at one plan position (on every story), as ETABS labels C1, B1, D1
            var k = Kinds[kind];
            string label = null;
            var pts = _sap.PointObj.CoordMap();
            foreach (var f in All().Where(f => f.Kind == k[2]))
            {
                double[] p1, p2;
                if (!pts.TryGetValue(f.PtI, out p1) || !pts.TryGetValue(f.PtJ, out p2)) continue;
                double a1 = p1[0], b1 = p1[1], c1 = p1[2], a2 = p2[0], b2 = p2[1], c2 = p2[2];
                bool same = (Near(a1, xi, tol) && Near(b1, yi, tol) && Near(a2, xj, tol) && Near(b2, yj, tol))
                         || (Near(a1, xj, tol) && Near(b1, yj, tol) && Near(a2, xi, tol) && Near(b2, yi, tol));
                if (same && (kind != 2 || Near(c2 - c1, zj - zi, tol))) { label = f.Label; break; }
            }
            if (label == null)
            {
                long max = 0;
                foreach (var f in All().Where(f => f.Kind == k[2]))
                {
                    long v;
                    if (f.Label.StartsWith(k[3], StringComparison.OrdinalIgnoreCase) && long.TryParse(f.Label.Substring(k[3].Length), out v) && v > max) max = v;
                }
                label = k[3] + (max + 1).ToString(ModelStore.CI);
            }

            var t = M.Table(k[0], true);
            var r = t.Upsert("UniqueName", name);
            t.Set(r, "Story", story); t.Set(r, k[1], label); t.Set(r, "UniquePtI", pi); t.Set(r, "UniquePtJ", pj); t.Set(r, "Length", len);
            string prop = PropName ?? "Default";
            var sa = M.Assign(Schema.FrameSections, name, story, label);
            var st = M.Table(Schema.FrameSections);
            st.Set(sa, "Shape", _sap.PropFrame.ShapeOf(prop));
            st.Set(sa, "Auto Select List", "N.A.");
            st.Set(sa, "Section Property", prop);
            var su = M.Assign(Schema.FrameSummary, name, story, label);
            var sm = M.Table(Schema.FrameSummary);
            sm.Set(su, "Design Type", k[2]); sm.Set(su, "Length", len);
            sm.Set(su, "Analysis Section", prop); sm.Set(su, "Design Section", prop); sm.Set(su, "AxisAngle", "0");
            M.Touch();
            Name = name;
            return 0;
        }

        static bool Near(double a, double b, double tol) { return Math.Abs(a - b) <= tol; }

        /// <summary>All frames (ordered by unique name) with section, story, end points and coordinates (present units).</summary>
        public int GetAllFrames(ref int NumberNames, ref string[] MyName, ref string[] PropName, ref string[] StoryName, ref string[] PointName1,
            ref string[] PointName2, ref double[] Point1X, ref double[] Point1Y, ref double[] Point1Z, ref double[] Point2X, ref double[] Point2Y,
            ref double[] Point2Z, ref double[] Angle, ref double[] Offset1X, ref double[] Offset2X, ref double[] Offset1Y, ref double[] Offset2Y,
            ref double[] Offset1Z, ref double[] Offset2Z, ref int[] CardinalPoint, string csys = "Global")
        {
            // The csys argument is ignored here, so the point coordinates always come out global;
            // ETABS reports them in the named coordinate system.
            var fs = All().OrderBy(f => { long v; return long.TryParse(f.Name, out v) ? v : long.MaxValue; }).ThenBy(f => f.Name, StringComparer.Ordinal).ToList();
            int n = fs.Count;
            NumberNames = n;
            MyName = new string[n]; PropName = new string[n]; StoryName = new string[n]; PointName1 = new string[n]; PointName2 = new string[n];
            Point1X = new double[n]; Point1Y = new double[n]; Point1Z = new double[n]; Point2X = new double[n]; Point2Y = new double[n]; Point2Z = new double[n];
            Angle = new double[n]; Offset1X = new double[n]; Offset2X = new double[n]; Offset1Y = new double[n]; Offset2Y = new double[n];
            Offset1Z = new double[n]; Offset2Z = new double[n]; CardinalPoint = new int[n];
            var ax = M.Table(Schema.FrameLocalAxes);
            var pts = _sap.PointObj.CoordMap();
            var secs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var angs = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var sm = M.Table(Schema.FrameSummary);
            if (sm != null) foreach (var r in sm.Rows) { string v = sm.Get(r, "Analysis Section", "AnalysisSect", "Design Section", "DesignSect"); if (v != "") secs[sm.Get(r, "UniqueName")] = v; }
            var sa = M.Table(Schema.FrameSections);
            if (sa != null) foreach (var r in sa.Rows) { string v = sa.Get(r, "Section Property", "Analysis Section", "Design Section"); if (v != "") secs[sa.Get(r, "UniqueName")] = v; }
            if (ax != null) foreach (var r in ax.Rows) angs[ax.Get(r, "UniqueName")] = ax.Num(r, "Angle");
            for (int i = 0; i < n; i++)
            {
                var f = fs[i];
                string sec; double ang;
                MyName[i] = f.Name; PropName[i] = secs.TryGetValue(f.Name, out sec) ? sec : ""; StoryName[i] = f.Story; PointName1[i] = f.PtI; PointName2[i] = f.PtJ;
                double[] p;
                if (pts.TryGetValue(f.PtI, out p)) { Point1X[i] = M.Out(p[0], 1); Point1Y[i] = M.Out(p[1], 1); Point1Z[i] = M.Out(p[2], 1); }
                if (pts.TryGetValue(f.PtJ, out p)) { Point2X[i] = M.Out(p[0], 1); Point2Y[i] = M.Out(p[1], 1); Point2Z[i] = M.Out(p[2], 1); }
                Angle[i] = angs.TryGetValue(f.Name, out ang) ? ang : 0;
                // Every frame gets cardinal point 10 and zero offsets here, even one whose row in
                // "Frame Assignments - Insertion Point" GetInsertionPoint would read otherwise;
                // ETABS reports the assigned insertion point and end offsets.
                CardinalPoint[i] = 10;
            }
            return 0;
        }

        /// <summary>Removes the frame with its assignments and loads (its points stay).</summary>
        public int Delete(string Name, eItemType ItemType = eItemType.Objects)
        {
            var fs = Targets(Name, ItemType);
            if (fs.Count == 0) return 1;
            foreach (var f in fs)
            {
                f.Table.Rows.Remove(f.Row);
                foreach (var t in M.TablesStartingWith("Frame Assignments - ").Concat(M.TablesStartingWith("Frame Loads - ")).ToList())
                    t.RemoveWhere(new[] { "UniqueName" }, new[] { f.Name });
            }
            M.Touch();
            return 0;
        }

        /// <summary>Cardinal point (1-11) and end offsets (present units) in "Frame Assignments - Insertion Point".</summary>
        public int SetInsertionPoint(string Name, int CardinalPoint, bool Mirror2, bool StiffTransform, ref double[] Offset1, ref double[] Offset2,
            string CSys = "Local", eItemType ItemType = eItemType.Objects)
        {
            if (CardinalPoint < 1 || CardinalPoint > 11 || Offset1 == null || Offset2 == null || Offset1.Length < 3 || Offset2.Length < 3) return 1;
            double[] o1 = Offset1, o2 = Offset2;
            return AssignEach(Name, ItemType, "Frame Assignments - Insertion Point", (t, r, f) =>
            {
                t.Set(r, "Cardinal Point", CardinalPoint.ToString(ModelStore.CI)); t.Set(r, "Mirror2", Mirror2 ? "Yes" : "No");
                t.Set(r, "StiffTransform", StiffTransform ? "Yes" : "No"); t.Set(r, "CoordSys", CSys ?? "Local");
                string[] ax = { "X", "Y", "Z" };
                for (int i = 0; i < 3; i++) { t.Set(r, "Offset" + ax[i] + "I", M.In(o1[i], 1)); t.Set(r, "Offset" + ax[i] + "J", M.In(o2[i], 1)); }
            });
        }

        /// <summary>Reads "Frame Assignments - Insertion Point"; a frame without a row sits at its centroid (10) with no offsets.</summary>
        public int GetInsertionPoint(string Name, ref int CardinalPoint, ref bool Mirror2, ref bool StiffTransform, ref double[] Offset1, ref double[] Offset2,
            ref string CSys)
        {
            var f = Get(Name);
            if (f == null) return 1;
            var t = M.Table("Frame Assignments - Insertion Point");
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            CardinalPoint = r == null || t.Get(r, "Cardinal Point") == "" ? 10 : (int)t.Num(r, "Cardinal Point");
            Mirror2 = r != null && ModelStore.IsYes(t.Get(r, "Mirror2"));
            StiffTransform = r != null && ModelStore.IsYes(t.Get(r, "StiffTransform"));
            CSys = r == null || t.Get(r, "CoordSys") == "" ? "Local" : t.Get(r, "CoordSys");
            Offset1 = new double[3]; Offset2 = new double[3];
            string[] ax = { "X", "Y", "Z" };
            for (int i = 0; i < 3 && r != null; i++) { Offset1[i] = M.Out(t.Num(r, "Offset" + ax[i] + "I"), 1); Offset2[i] = M.Out(t.Num(r, "Offset" + ax[i] + "J"), 1); }
            return 0;
        }

        /// <summary>
        /// Local to global direction cosines, row by row (global = M × local): axis 1 from I to J; axis 2 upward
        /// in the vertical plane of axis 1 (global X for a vertical frame); axis 3 = 1 × 2; 2 and 3 turned by the local axis angle.
        /// </summary>
        public int GetTransformationMatrix(string Name, ref double[] Value, bool IsGlobal = true)
        {
            // IsGlobal is ignored here, so the matrix is always local to global; in ETABS, false
            // gives the matrix for the present coordinate system instead.
            var f = Get(Name);
            double x1, y1, z1, x2, y2, z2;
            if (f == null || !_sap.PointObj.Coord(f.PtI, out x1, out y1, out z1) || !_sap.PointObj.Coord(f.PtJ, out x2, out y2, out z2)) return 1;
            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1) + (z2 - z1) * (z2 - z1));
            if (len <= 0) return 1;
            double[] a1 = { (x2 - x1) / len, (y2 - y1) / len, (z2 - z1) / len }, a2;
            double plan = Math.Sqrt(a1[0] * a1[0] + a1[1] * a1[1]);
            if (plan < 1e-3) a2 = new[] { 1.0, 0, 0 };
            else a2 = new[] { -a1[0] * a1[2] / plan, -a1[1] * a1[2] / plan, plan };
            double[] a3 = { a1[1] * a2[2] - a1[2] * a2[1], a1[2] * a2[0] - a1[0] * a2[2], a1[0] * a2[1] - a1[1] * a2[0] };
            double ang = 0; bool adv = false;
            GetLocalAxes(Name, ref ang, ref adv);
            double c = Math.Cos(ang * Math.PI / 180), s = Math.Sin(ang * Math.PI / 180);
            var b2 = new double[3]; var b3 = new double[3];
            for (int i = 0; i < 3; i++) { b2[i] = c * a2[i] + s * a3[i]; b3[i] = -s * a2[i] + c * a3[i]; }
            Value = new[] { a1[0], b2[0], b3[0], a1[1], b2[1], b3[1], a1[2], b2[2], b3[2] };
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = All().Select(f => f.Name).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetLabelFromName(string Name, ref string Label, ref string Story)
        {
            var f = Get(Name);
            if (f == null) return 1;
            Label = f.Label; Story = f.Story;
            return 0;
        }

        public int GetNameFromLabel(string Label, string Story, ref string Name)
        {
            var f = All().FirstOrDefault(x => string.Equals(x.Label, Label, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Story, Story, StringComparison.OrdinalIgnoreCase));
            if (f == null) return 1;
            Name = f.Name;
            return 0;
        }

        public int GetPoints(string Name, ref string Point1, ref string Point2)
        {
            var f = Get(Name);
            if (f == null) return 1;
            Point1 = f.PtI; Point2 = f.PtJ;
            return 0;
        }

        public int GetSection(string Name, ref string PropName, ref string SAuto)
        {
            var f = Get(Name);
            if (f == null) return 1;
            PropName = SectionOf(f);
            var t = M.Table(Schema.FrameSections);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            string a = r == null ? "" : t.Get(r, "Auto Select List");
            SAuto = a == "N.A." ? "" : a;
            return 0;
        }

        /// <summary>Assigns a section: the frame's row in "Frame Assignments - Section Properties" (and the summary's analysis/design section).</summary>
        public int SetSection(string Name, string PropName, eItemType ItemType = eItemType.Objects, double SVarRelStartLoc = 0, double SVarTotalLength = 0)
        {
            // "None" is ETABS's null section (a frame that carries nothing)
            if (!_sap.PropFrame.Exists(PropName) && !string.Equals(PropName, "None", StringComparison.OrdinalIgnoreCase)) return 1;
            // SVarRelStartLoc and SVarTotalLength are never read here; ETABS uses them to place
            // nonprismatic sections along the frame.
            int ret = AssignEach(Name, ItemType, Schema.FrameSections, (t, r, f) =>
            {
                t.Set(r, "Shape", _sap.PropFrame.ShapeOf(PropName));
                if (t.Get(r, "Auto Select List") == "") t.Set(r, "Auto Select List", "N.A.");
                t.Set(r, "Section Property", PropName);
            });
            if (ret != 0) return ret;
            foreach (var f in Targets(Name, ItemType))
            {
                var sm = M.Table(Schema.FrameSummary, true);
                var r = M.Assign(Schema.FrameSummary, f.Name, f.Story, f.Label);
                if (sm.Get(r, "Design Type") == "") sm.Set(r, "Design Type", f.Kind);
                sm.Set(r, "Analysis Section", PropName); sm.Set(r, "Design Section", PropName);
            }
            return 0;
        }

        // ================================================================ assignments

        static readonly string[] RelI = { "PI", "V2I", "V3I", "TI", "M2I", "M3I" };
        static readonly string[] RelJ = { "PJ", "V2J", "V3J", "TJ", "M2J", "M3J" };

        /// <summary>End releases P, V2, V3, T, M2, M3 at I and J, with partial-fixity springs ("Frame Assignments - Releases and Partial Fixity").</summary>
        public int SetReleases(string Name, ref bool[] II, ref bool[] JJ, ref double[] StartValue, ref double[] EndValue, eItemType ItemType = eItemType.Objects)
        {
            if (II == null || JJ == null || II.Length < 6 || JJ.Length < 6) return 1;
            bool[] ii = II, jj = JJ; double[] sv = StartValue, ev = EndValue;
            return AssignEach(Name, ItemType, Schema.FrameReleases, (t, r, f) =>
            {
                for (int i = 0; i < 6; i++)
                {
                    t.Set(r, RelI[i], ModelStore.YesNo(ii[i]));
                    t.Set(r, RelJ[i], ModelStore.YesNo(jj[i]));
                    double a = sv != null && i < sv.Length ? sv[i] : 0, b = ev != null && i < ev.Length ? ev[i] : 0;
                    int l = i < 3 ? -1 : 0;   // springs: force/length (P, V) and moment/rad (T, M)
                    if (a != 0 || t.Col(RelI[i] + "Spring") >= 0) t.Set(r, RelI[i] + "Spring", M.In(a, l, 1));
                    if (b != 0 || t.Col(RelJ[i] + "Spring") >= 0) t.Set(r, RelJ[i] + "Spring", M.In(b, l, 1));
                }
            });
        }

        public int GetReleases(string Name, ref bool[] II, ref bool[] JJ, ref double[] StartValue, ref double[] EndValue)
        {
            var f = Get(Name);
            if (f == null) return 1;
            II = new bool[6]; JJ = new bool[6]; StartValue = new double[6]; EndValue = new double[6];
            var t = M.Table(Schema.FrameReleases);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            if (r != null)
                for (int i = 0; i < 6; i++)
                {
                    int l = i < 3 ? -1 : 0;
                    II[i] = ModelStore.IsYes(t.Get(r, RelI[i])); JJ[i] = ModelStore.IsYes(t.Get(r, RelJ[i]));
                    StartValue[i] = M.Out(t.Num(r, RelI[i] + "Spring"), l, 1); EndValue[i] = M.Out(t.Num(r, RelJ[i] + "Spring"), l, 1);
                }
            return 0;
        }

        /// <summary>End length offsets: automatic (from connectivity) or the given lengths, and the rigid-zone factor.</summary>
        public int SetEndLengthOffset(string Name, bool AutoOffset, double Length1, double Length2, double RZ, eItemType ItemType = eItemType.Objects)
        {
            if (RZ < 0 || RZ > 1) return 1;
            return AssignEach(Name, ItemType, Schema.FrameOffsets, (t, r, f) =>
            {
                t.Set(r, "OffsetOption", AutoOffset ? "Auto" : "User");
                t.Set(r, "OffsetI", AutoOffset ? 0 : M.In(Length1, 1));
                t.Set(r, "OffsetJ", AutoOffset ? 0 : M.In(Length2, 1));
                t.Set(r, "Rigid Factor", RZ);
            });
        }

        public int GetEndLengthOffset(string Name, ref bool AutoOffset, ref double Length1, ref double Length2, ref double RZ)
        {
            var f = Get(Name);
            if (f == null) return 1;
            var t = M.Table(Schema.FrameOffsets);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            AutoOffset = r == null || !string.Equals(t.Get(r, "OffsetOption"), "User", StringComparison.OrdinalIgnoreCase);
            Length1 = r == null ? 0 : M.Out(t.Num(r, "OffsetI"), 1);
            Length2 = r == null ? 0 : M.Out(t.Num(r, "OffsetJ"), 1);
            RZ = r == null ? 0 : t.Num(r, "Rigid Factor");
            return 0;
        }

        public int SetLocalAxes(string Name, double Ang, eItemType ItemType = eItemType.Objects)
        {
            int ret = AssignEach(Name, ItemType, Schema.FrameLocalAxes, (t, r, f) => t.Set(r, "Angle", Ang));
            if (ret != 0) return ret;
            var sm = M.Table(Schema.FrameSummary);
            if (sm != null) foreach (var f in Targets(Name, ItemType)) { var r = sm.Find("UniqueName", f.Name); if (r != null) sm.Set(r, "AxisAngle", Ang); }
            return 0;
        }

        public int GetLocalAxes(string Name, ref double Ang, ref bool Advanced)
        {
            var f = Get(Name);
            if (f == null) return 1;
            var t = M.Table(Schema.FrameLocalAxes);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            Ang = r == null ? 0 : t.Num(r, "Angle");
            // Advanced is always false here; ETABS returns true for a frame that has advanced
            // local axes assigned.
            Advanced = false;
            return 0;
        }

        /// <summary>Selects the frame(s); nothing in the stand-in reads the selection, so only the name is checked.</summary>
        public int SetSelected(string Name, bool Selected, eItemType ItemType = eItemType.Objects)
        {
            return Targets(Name, ItemType).Count > 0 ? 0 : 1;
        }

        static readonly string[] Mods = { "AMod", "A2Mod", "A3Mod", "JMod", "I2Mod", "I3Mod", "MMod", "WMod" };

        /// <summary>Property modifiers: area, As2, As3, torsion, I22, I33, mass, weight.</summary>
        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            if (Value == null || Value.Length < 8) return 1;
            double[] v = Value;
            return AssignEach(Name, ItemType, Schema.FrameModifiers, (t, r, f) => { for (int i = 0; i < 8; i++) t.Set(r, Mods[i], v[i]); });
        }

        public int GetModifiers(string Name, ref double[] Value)
        {
            var f = Get(Name);
            if (f == null) return 1;
            var t = M.Table(Schema.FrameModifiers);
            var r = t == null ? null : t.Find("UniqueName", f.Name);
            Value = new double[8];
            for (int i = 0; i < 8; i++) Value[i] = r == null || !t.Has(r, Mods[i]) ? 1.0 : t.Num(r, Mods[i]);
            return 0;
        }

        public int SetPier(string Name, string PierName, eItemType ItemType = eItemType.Objects)
        {
            if (!string.Equals(PierName, "None", StringComparison.OrdinalIgnoreCase))
            {
                var p = M.Table(Schema.PierLabels);
                if (p == null || p.Find("Name", PierName) == null) return 1;
            }
            return AssignEach(Name, ItemType, Schema.FramePiers, (t, r, f) => t.Set(r, "Pier Name", PierName));
        }

        public int SetSpandrel(string Name, string SpandrelName, eItemType ItemType = eItemType.Objects)
        {
            if (!string.Equals(SpandrelName, "None", StringComparison.OrdinalIgnoreCase))
            {
                var p = M.Table(Schema.SpandrelLabels);
                if (p == null || p.Find("Name", SpandrelName) == null) return 1;
            }
            return AssignEach(Name, ItemType, Schema.FrameSpandrels, (t, r, f) => t.Set(r, "Spandrel Name", SpandrelName));
        }

        // ================================================================ loads

        internal static string DirText(int dir)
        {
            switch (dir)
            {
                case 1: return "Local-1"; case 2: return "Local-2"; case 3: return "Local-3";
                case 4: return "X"; case 5: return "Y"; case 6: return "Z";
                case 7: return "X Projected"; case 8: return "Y Projected"; case 9: return "Z Projected";
                case 10: return "Gravity"; case 11: return "Gravity Projected";
                default: return dir.ToString(ModelStore.CI);
            }
        }

        bool PatternExists(string p)
        {
            var lp = M.Table(Schema.LoadPatterns);
            return lp != null && lp.Find("Name", p) != null;
        }

        /// <summary>Distributed load (MyType 1 force/length, 2 moment/length) between two distances (relative or absolute, present units).</summary>
        public int SetLoadDistributed(string Name, string LoadPat, int MyType, int Dir, double Dist1, double Dist2, double Val1, double Val2,
            string CSys = "Global", bool RelDist = true, bool Replace = true, eItemType ItemType = eItemType.Objects)
        {
            var fs = Targets(Name, ItemType);
            if (fs.Count == 0 || !PatternExists(LoadPat) || (MyType != 1 && MyType != 2) || Dir < 1 || Dir > 11) return 1;
            var t = M.Table(Schema.FrameLoadsDist, true);
            foreach (var f in fs)
            {
                if (Replace) t.RemoveWhere(new[] { "UniqueName", "LoadPattern" }, new[] { f.Name, LoadPat });
                double L = Len(f);
                double a = RelDist ? Dist1 * L : M.In(Dist1, 1), b = RelDist ? Dist2 * L : M.In(Dist2, 1);
                var r = t.NewRow();
                t.Set(r, "Story", f.Story); t.Set(r, "Label", f.Label); t.Set(r, "UniqueName", f.Name);
                t.Set(r, "LoadPattern", LoadPat); t.Set(r, "LoadType", MyType == 1 ? "Force" : "Moment"); t.Set(r, "Dir", DirText(Dir));
                t.Set(r, "DistType", RelDist ? "Relative" : "Absolute");
                t.Set(r, "RelDistA", L > 0 ? a / L : 0); t.Set(r, "RelDistB", L > 0 ? b / L : 0); t.Set(r, "AbsDistA", a); t.Set(r, "AbsDistB", b);
                int l = MyType == 1 ? -1 : 0;
                t.Set(r, "FOverLA", M.In(Val1, l, 1)); t.Set(r, "FOverLB", M.In(Val2, l, 1));
                t.Set(r, "CoordSys", CSys ?? "Global");
            }
            M.Touch();
            return 0;
        }

        /// <summary>Point load (MyType 1 force, 2 moment) at a distance (relative or absolute, present units).</summary>
        public int SetLoadPoint(string Name, string LoadPat, int MyType, int Dir, double Dist, double Val, string CSys = "Global",
            bool RelDist = true, bool Replace = true, eItemType ItemType = eItemType.Objects)
        {
            var fs = Targets(Name, ItemType);
            if (fs.Count == 0 || !PatternExists(LoadPat) || (MyType != 1 && MyType != 2) || Dir < 1 || Dir > 11) return 1;
            var t = M.Table(Schema.FrameLoadsPoint, true);
            foreach (var f in fs)
            {
                if (Replace) t.RemoveWhere(new[] { "UniqueName", "LoadPattern" }, new[] { f.Name, LoadPat });
                double L = Len(f);
                double a = RelDist ? Dist * L : M.In(Dist, 1);
                var r = t.NewRow();
                t.Set(r, "Story", f.Story); t.Set(r, "Label", f.Label); t.Set(r, "UniqueName", f.Name);
                t.Set(r, "LoadPattern", LoadPat); t.Set(r, "LoadType", MyType == 1 ? "Force" : "Moment"); t.Set(r, "Dir", DirText(Dir));
                t.Set(r, "DistType", RelDist ? "Relative" : "Absolute");
                t.Set(r, "RelDist", L > 0 ? a / L : 0); t.Set(r, "AbsDist", a);
                t.Set(r, "Force", M.In(Val, MyType == 1 ? 0 : 1, 1));
                t.Set(r, "CoordSys", CSys ?? "Global");
            }
            M.Touch();
            return 0;
        }

        /// <summary>Column, Beam or Brace by the connectivity table the frame stands in.</summary>
        public int GetDesignOrientation(string Name, ref eFrameDesignOrientation DesignOrientation)
        {
            var f = Get(Name);
            if (f == null) return 1;
            DesignOrientation = f.Kind == "Column" ? eFrameDesignOrientation.Column : f.Kind == "Beam" ? eFrameDesignOrientation.Beam : eFrameDesignOrientation.Brace;
            return 0;
        }

        /// <summary>By the section's material: 1 steel frame design, 2 concrete frame design, 7 no design.</summary>
        public int GetDesignProcedure(string Name, ref int MyType)
        {
            var f = Get(Name);
            if (f == null) return 1;
            string mat = ""; eMatType type = eMatType.NoDesign; int color = 0; string notes = "", guid = "";
            if (_sap.PropFrame.GetMaterial(SectionOf(f), ref mat) != 0 || _sap.PropMaterial.GetMaterial(mat, ref type, ref color, ref notes, ref guid) != 0) type = eMatType.NoDesign;
            // Only 1, 2 and 7 come out here; ETABS also returns other procedure codes, such as
            // composite beam design, for frames that use them.
            MyType = type == eMatType.Steel ? 1 : type == eMatType.Concrete ? 2 : 7;
            return 0;
        }
    }
}
