// Stand-in for the ETABS API: cPropFrame, on the "Frame Section Property Definitions - <shape>" tables (one row per
// section; a name lives in one of them). Dimensions and section properties are stored in model units; the properties
// (Area, I33, Z33, R22, ...) are computed from the dimensions when a section is set, and when a row lacks them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cPropFrame
    {
        readonly cSapModel _sap;
        internal cPropFrame(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        // table → (property type, shape text shown in "Frame Assignments - Section Properties")
        static readonly Dictionary<string, Tuple<eFramePropType, string>> Shapes = new Dictionary<string, Tuple<eFramePropType, string>>(StringComparer.OrdinalIgnoreCase)
        {
            { Schema.SecI, Tuple.Create(eFramePropType.I, "Steel I/Wide Flange") },
            { Schema.SecTube, Tuple.Create(eFramePropType.Box, "Steel Tube") },
            { Schema.SecPipe, Tuple.Create(eFramePropType.Pipe, "Steel Pipe") },
            { Schema.SecSteelRect, Tuple.Create(eFramePropType.Rectangular, "Steel Rectangular") },
            { Schema.SecSteelCircle, Tuple.Create(eFramePropType.Circle, "Steel Circle") },
            { Schema.SecConcRect, Tuple.Create(eFramePropType.Rectangular, "Concrete Rectangular") },
            { Schema.SecConcCircle, Tuple.Create(eFramePropType.Circle, "Concrete Circle") },
            { Schema.SecGeneral, Tuple.Create(eFramePropType.General, "General") },
            { "Frame Section Property Definitions - Steel Channel", Tuple.Create(eFramePropType.Channel, "Steel Channel") },
            { "Frame Section Property Definitions - Steel Angle", Tuple.Create(eFramePropType.Angle, "Steel Angle") },
            { "Frame Section Property Definitions - Steel Tee", Tuple.Create(eFramePropType.T, "Steel Tee") },
            { "Frame Section Property Definitions - Steel Double Angle", Tuple.Create(eFramePropType.DblAngle, "Steel Double Angle") },
            { "Frame Section Property Definitions - Steel Double Channel", Tuple.Create(eFramePropType.DbChannel, "Steel Double Channel") },
            { "Frame Section Property Definitions - Auto Select List", Tuple.Create(eFramePropType.Auto, "Auto Select List") },
            { "Frame Section Property Definitions - Section Designer", Tuple.Create(eFramePropType.SD, "Section Designer") },
            { "Frame Section Property Definitions - Nonprismatic", Tuple.Create(eFramePropType.Variable, "Nonprismatic") },
        };

        static bool IsSectionTable(string name)
        {
            return name.StartsWith(Schema.FrameSecPrefix, StringComparison.OrdinalIgnoreCase)
                && name.IndexOf("Reinforcing", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Summary", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Modifiers", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>The table and row of a section, or false.</summary>
        internal bool Find(string name, out TableData table, out List<string> row)
        {
            table = null; row = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            foreach (var t in M.TablesStartingWith(Schema.FrameSecPrefix))
            {
                if (!IsSectionTable(t.Name)) continue;
                var r = t.Find("Name", name.Trim());
                if (r != null) { table = t; row = r; return true; }
            }
            return false;
        }

        internal bool Exists(string name) { TableData t; List<string> r; return Find(name, out t, out r); }

        internal string ShapeOf(string name)
        {
            TableData t; List<string> r;
            if (!Find(name, out t, out r)) return "";
            Tuple<eFramePropType, string> s;
            return Shapes.TryGetValue(t.Name, out s) ? s.Item2 : t.Name.Substring(Schema.FrameSecPrefix.Length);
        }

        bool IsConcrete(string mat)
        {
            eMatType mt = eMatType.NoDesign; int c = 0; string n = "", g = "";
            return _sap.PropMaterial.GetMaterial(mat, ref mt, ref c, ref n, ref g) == 0 && mt == eMatType.Concrete;
        }

        /// <summary>The row of a new or redefined section in its table (a name moves out of any other shape's table).</summary>
        List<string> Put(string table, string name, string mat, int color, string notes, string guid)
        {
            foreach (var t0 in M.TablesStartingWith(Schema.FrameSecPrefix).ToList())
                if (IsSectionTable(t0.Name) && !string.Equals(t0.Name, table, StringComparison.OrdinalIgnoreCase))
                    t0.RemoveWhere(new[] { "Name" }, new[] { name });
            var t = M.Table(table, true);
            var r = t.Upsert("Name", name);
            t.Set(r, "Material", mat ?? "");
            if (t.Get(r, "FromFile") == "") t.Set(r, "FromFile", "No");
            // A Color of -1 is written into the row as -1 in this stub, whereas ETABS picks a
            // default display color when it is given -1.
            t.Set(r, "Color", color.ToString(ModelStore.CI));
            if (!string.IsNullOrEmpty(guid) || t.Get(r, "GUID") == "") t.Set(r, "GUID", string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid);
            t.Set(r, "Notes", notes ?? "");
            M.Touch();
            return r;
        }

        static readonly string[] PropFields = { "Area", "As2", "As3", "J", "I22", "I33", "S22", "S33", "Z22", "Z33", "R22", "R33" };
        static readonly int[] PropDims = { 2, 2, 2, 4, 4, 4, 3, 3, 3, 3, 1, 1 };

        /// <summary>Section properties in model units, in the order of PropFields, from the row's stored values or its dimensions.</summary>
        internal double[] Props(TableData t, List<string> r)
        {
            var p = new double[12];
            bool stored = t.Has(r, "Area") && t.Num(r, "Area") > 0 && t.Has(r, "I33");
            if (stored)
            {
                for (int i = 0; i < 12; i++) p[i] = t.Num(r, PropFields[i]);
                if (p[10] <= 0 && p[0] > 0) p[10] = Math.Sqrt(p[4] / p[0]);
                if (p[11] <= 0 && p[0] > 0) p[11] = Math.Sqrt(p[5] / p[0]);
                return p;
            }
            Tuple<eFramePropType, string> s;
            var kind = Shapes.TryGetValue(t.Name, out s) ? s.Item1 : eFramePropType.General;
            double t3 = t.Num(r, "t3", "Depth", "Diameter", "Outer Diameter"), t2 = t.Num(r, "t2", "Width"), tf = t.Num(r, "tf"), tw = t.Num(r, "tw");
            switch (kind)
            {
                case eFramePropType.I:
                    {
                        double t2b = t.Has(r, "t2b") ? t.Num(r, "t2b") : t2, tfb = t.Has(r, "tfb") ? t.Num(r, "tfb") : tf;
                        return SectionCalc.ISection(t3, t2, tf, tw, t2b, tfb);
                    }
                case eFramePropType.Box: return SectionCalc.Tube(t3, t2, tf, tw);
                case eFramePropType.Pipe: return SectionCalc.Pipe(t3, tw);
                case eFramePropType.Circle: return SectionCalc.Circle(t3);
                case eFramePropType.Rectangular: return SectionCalc.Rectangle(t3, t2);
                // Channel, angle, tee, double angle, double channel and concrete tee rows without
                // a stored Area above zero and an I33 come out as all zeros in this stub, while
                // ETABS computes section properties for every defined steel shape of these kinds.
                default: return p;
            }
        }

        void WriteProps(TableData t, List<string> r)
        {
            foreach (var f in PropFields) t.Set(r, f, "");
            var p = Props(t, r);
            for (int i = 0; i < 12; i++) t.Set(r, PropFields[i], p[i]);
        }

        // ================================================================ lists and reads

        /// <summary>Section names, all or of one type (PropType 0 = all).</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eFramePropType PropType = (eFramePropType)0)
        {
            var names = new List<string>();
            foreach (var t in M.TablesStartingWith(Schema.FrameSecPrefix))
            {
                if (!IsSectionTable(t.Name)) continue;
                Tuple<eFramePropType, string> s;
                var kind = Shapes.TryGetValue(t.Name, out s) ? s.Item1 : eFramePropType.General;
                if ((int)PropType != 0 && kind != PropType) continue;
                names.AddRange(t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != ""));
            }
            MyName = names.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetTypeOAPI(string Name, ref eFramePropType PropType)
        {
            TableData t; List<string> r;
            if (!Find(Name, out t, out r)) return 1;
            Tuple<eFramePropType, string> s;
            PropType = Shapes.TryGetValue(t.Name, out s) ? s.Item1 : eFramePropType.General;
            return 0;
        }

        public int GetMaterial(string Name, ref string MatProp)
        {
            TableData t; List<string> r;
            if (!Find(Name, out t, out r)) return 1;
            MatProp = t.Get(r, "Material");
            return 0;
        }

        /// <summary>Area, shear areas, torsion constant, inertias, section and plastic moduli, radii of gyration (present units).</summary>
        public int GetSectProps(string Name, ref double Area, ref double As2, ref double As3, ref double Torsion, ref double I22, ref double I33,
            ref double S22, ref double S33, ref double Z22, ref double Z33, ref double R22, ref double R33)
        {
            TableData t; List<string> r;
            if (!Find(Name, out t, out r)) return 1;
            var p = Props(t, r);
            Func<int, double> o = i => M.Out(p[i], PropDims[i]);
            Area = o(0); As2 = o(1); As3 = o(2); Torsion = o(3); I22 = o(4); I33 = o(5);
            S22 = o(6); S33 = o(7); Z22 = o(8); Z33 = o(9); R22 = o(10); R33 = o(11);
            return 0;
        }

        bool Of(string name, string table, out TableData t, out List<string> r)
        {
            return Find(name, out t, out r) && string.Equals(t.Name, table, StringComparison.OrdinalIgnoreCase);
        }

        void Common(TableData t, List<string> r, ref string fileName, ref string mat, ref int color, ref string notes, ref string guid)
        {
            fileName = ModelStore.IsYes(t.Get(r, "FromFile")) ? t.Get(r, "FileName") : "";
            mat = t.Get(r, "Material"); color = (int)t.Num(r, "Color"); notes = t.Get(r, "Notes"); guid = t.Get(r, "GUID");
        }

        public int GetISection(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double T2b, ref double Tfb, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecI, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "t3"), 1); T2 = M.Out(t.Num(r, "t2"), 1); Tf = M.Out(t.Num(r, "tf"), 1); Tw = M.Out(t.Num(r, "tw"), 1);
            T2b = t.Has(r, "t2b") ? M.Out(t.Num(r, "t2b"), 1) : T2; Tfb = t.Has(r, "tfb") ? M.Out(t.Num(r, "tfb"), 1) : Tf;
            return 0;
        }

        public int GetTube(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecTube, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "t3"), 1); T2 = M.Out(t.Num(r, "t2"), 1); Tf = M.Out(t.Num(r, "tf"), 1); Tw = M.Out(t.Num(r, "tw"), 1);
            return 0;
        }

        public int GetPipe(string Name, ref string FileName, ref string MatProp, ref double T3, ref double Tw, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecPipe, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "t3", "Outer Diameter"), 1); Tw = M.Out(t.Num(r, "tw"), 1);
            return 0;
        }

        public int GetRectangle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecConcRect, out t, out r) && !Of(Name, Schema.SecSteelRect, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "Depth", "t3"), 1); T2 = M.Out(t.Num(r, "Width", "t2"), 1);
            return 0;
        }

        public int GetCircle(string Name, ref string FileName, ref string MatProp, ref double T3, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecConcCircle, out t, out r) && !Of(Name, Schema.SecSteelCircle, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "Diameter", "t3"), 1);
            return 0;
        }

        /// <summary>Concrete tee: depth t3, flange width t2, web width at its narrow and wide end, flange thickness tf.</summary>
        public int GetConcreteTee(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double TwMin, ref double TwMax,
            ref double Tf, ref bool Cast, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, "Frame Section Property Definitions - Concrete Tee", out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "Depth", "t3"), 1); T2 = M.Out(t.Num(r, "Width", "t2"), 1); Tf = M.Out(t.Num(r, "tf"), 1);
            TwMin = M.Out(t.Num(r, "twMin", "tw"), 1); TwMax = M.Out(t.Num(r, "twMax", "tw"), 1);
            Cast = ModelStore.IsYes(t.Get(r, "Cast"));
            return 0;
        }

        // channel, angle, tee and their doubles: depth t3, width t2, flange tf, web tw (and the gap dis of a double)
        int GetShape(string Name, string table, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double Dis, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, table, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "t3"), 1); T2 = M.Out(t.Num(r, "t2"), 1); Tf = M.Out(t.Num(r, "tf"), 1); Tw = M.Out(t.Num(r, "tw"), 1);
            Dis = M.Out(t.Num(r, "dis"), 1);
            return 0;
        }

        public int GetChannel(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref int Color, ref string Notes, ref string GUID)
        {
            double d = 0;
            return GetShape(Name, "Frame Section Property Definitions - Steel Channel", ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref d, ref Color, ref Notes, ref GUID);
        }

        public int GetAngle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref int Color, ref string Notes, ref string GUID)
        {
            double d = 0;
            return GetShape(Name, "Frame Section Property Definitions - Steel Angle", ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref d, ref Color, ref Notes, ref GUID);
        }

        public int GetTee(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref int Color, ref string Notes, ref string GUID)
        {
            double d = 0;
            return GetShape(Name, "Frame Section Property Definitions - Steel Tee", ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref d, ref Color, ref Notes, ref GUID);
        }

        public int GetDblAngle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double Dis, ref int Color, ref string Notes, ref string GUID)
        {
            return GetShape(Name, "Frame Section Property Definitions - Steel Double Angle", ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref Dis, ref Color, ref Notes, ref GUID);
        }

        public int GetDblChannel(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double Dis, ref int Color, ref string Notes, ref string GUID)
        {
            return GetShape(Name, "Frame Section Property Definitions - Steel Double Channel", ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref Dis, ref Color, ref Notes, ref GUID);
        }

        /// <summary>A general section: its overall dimensions and properties (present units).</summary>
        public int GetGeneral(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Area, ref double As2,
            ref double As3, ref double Torsion, ref double I22, ref double I33, ref double S22, ref double S33, ref double Z22, ref double Z33,
            ref double R22, ref double R33, ref int Color, ref string Notes, ref string GUID)
        {
            TableData t; List<string> r;
            if (!Of(Name, Schema.SecGeneral, out t, out r)) return 1;
            Common(t, r, ref FileName, ref MatProp, ref Color, ref Notes, ref GUID);
            T3 = M.Out(t.Num(r, "t3"), 1); T2 = M.Out(t.Num(r, "t2"), 1);
            return GetSectProps(Name, ref Area, ref As2, ref As3, ref Torsion, ref I22, ref I33, ref S22, ref S33, ref Z22, ref Z33, ref R22, ref R33);
        }

        /// <summary>Every section with its type, dimensions (t3, t2, tf, tw, t2b, tfb) and area, present units.</summary>
        public int GetAllFrameProperties_2(ref int NumberNames, ref string[] MyName, ref eFramePropType[] PropType, ref double[] t3, ref double[] t2,
            ref double[] tf, ref double[] tw, ref double[] t2b, ref double[] tfb, ref double[] Area)
        {
            var n = new List<string>(); var k = new List<eFramePropType>(); var d = new List<double[]>();
            foreach (var t in M.TablesStartingWith(Schema.FrameSecPrefix))
            {
                if (!IsSectionTable(t.Name)) continue;
                Tuple<eFramePropType, string> s;
                var kind = Shapes.TryGetValue(t.Name, out s) ? s.Item1 : eFramePropType.General;
                foreach (var r in t.Rows)
                {
                    string nm = t.Get(r, "Name");
                    if (nm == "" || n.Contains(nm, StringComparer.OrdinalIgnoreCase)) continue;
                    double a = t.Num(r, "t3", "Depth", "Diameter", "Outer Diameter"), b = t.Num(r, "t2", "Width"), f = t.Num(r, "tf"), w = t.Num(r, "tw");
                    n.Add(nm); k.Add(kind);
                    d.Add(new[] { M.Out(a, 1), M.Out(b, 1), M.Out(f, 1), M.Out(w, 1), M.Out(t.Has(r, "t2b") ? t.Num(r, "t2b") : b, 1),
                        M.Out(t.Has(r, "tfb") ? t.Num(r, "tfb") : f, 1), M.Out(Props(t, r)[0], 2) });
                }
            }
            NumberNames = n.Count; MyName = n.ToArray(); PropType = k.ToArray();
            t3 = d.Select(x => x[0]).ToArray(); t2 = d.Select(x => x[1]).ToArray(); tf = d.Select(x => x[2]).ToArray(); tw = d.Select(x => x[3]).ToArray();
            t2b = d.Select(x => x[4]).ToArray(); tfb = d.Select(x => x[5]).ToArray(); Area = d.Select(x => x[6]).ToArray();
            return 0;
        }

        public int GetISection_1(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double T2b, ref double Tfb, ref double FilletRadius, ref int Color, ref string Notes, ref string GUID)
        {
            int ret = GetISection(Name, ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref T2b, ref Tfb, ref Color, ref Notes, ref GUID);
            TableData t; List<string> r;
            if (ret == 0 && Find(Name, out t, out r)) FilletRadius = M.Out(t.Num(r, "FilletRadius"), 1);
            return ret;
        }

        public int GetTube_1(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double Radius, ref int Color, ref string Notes, ref string GUID)
        {
            int ret = GetTube(Name, ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref Color, ref Notes, ref GUID);
            TableData t; List<string> r;
            if (ret == 0 && Find(Name, out t, out r)) Radius = M.Out(t.Num(r, "Radius"), 1);
            return ret;
        }

        public int GetChannel_1(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref bool MirrorAbout3, ref int Color, ref string Notes, ref string GUID)
        {
            int ret = GetChannel(Name, ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref Color, ref Notes, ref GUID);
            TableData t; List<string> r;
            if (ret == 0 && Find(Name, out t, out r)) MirrorAbout3 = ModelStore.IsYes(t.Get(r, "Mirror3"));
            return ret;
        }

        public int GetDblChannel_1(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref double Tf, ref double Tw,
            ref double Dis, ref double FilletRadius, ref int Color, ref string Notes, ref string GUID)
        {
            int ret = GetDblChannel(Name, ref FileName, ref MatProp, ref T3, ref T2, ref Tf, ref Tw, ref Dis, ref Color, ref Notes, ref GUID);
            TableData t; List<string> r;
            if (ret == 0 && Find(Name, out t, out r)) FilletRadius = M.Out(t.Num(r, "FilletRadius"), 1);
            return ret;
        }

        // ================================================================ definitions

        /// <summary>Two channels back to back (each T3 × T2, Tf, Tw) at clear distance Dis; properties from the two channels.</summary>
        public int SetDblChannel(string Name, string MatProp, double T3, double T2, double Tf, double Tw, double Dis, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || T2 <= 0 || Tf <= 0 || Tw <= 0 || Dis < 0 || 2 * Tf >= T3) return 1;
            const string table = "Frame Section Property Definitions - Steel Double Channel";
            var r = Put(table, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(table);
            // The gap dis is stored but does not enter the properties set below. The stub treats
            // the pair as two channels touching back to back, so I22 is the same for any Dis. In
            // ETABS, the distance between the two channels changes the minor-axis properties of a
            // double channel.
            t.Set(r, "t3", M.In(T3, 1)); t.Set(r, "t2", M.In(T2, 1)); t.Set(r, "tf", M.In(Tf, 1)); t.Set(r, "tw", M.In(Tw, 1)); t.Set(r, "dis", M.In(Dis, 1));
            // two channels: area and I33 twice those of one channel (an I of flange width 2·T2 with a 2·Tw web)
            var p = SectionCalc.ISection(M.In(T3, 1), 2 * M.In(T2, 1), M.In(Tf, 1), 2 * M.In(Tw, 1), 2 * M.In(T2, 1), M.In(Tf, 1));
            string[] f = { "Area", "As2", "As3", "J", "I22", "I33", "S22", "S33", "Z22", "Z33", "R22", "R33" };
            for (int i = 0; i < 12; i++) t.Set(r, f[i], p[i]);
            return 0;
        }


        public int SetISection(string Name, string MatProp, double T3, double T2, double Tf, double Tw, double T2b, double Tfb,
            int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || T2 <= 0 || Tf <= 0 || Tw <= 0 || T2b <= 0 || Tfb <= 0 || Tf + Tfb >= T3) return 1;
            var r = Put(Schema.SecI, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.SecI);
            t.Set(r, "t3", M.In(T3, 1)); t.Set(r, "t2", M.In(T2, 1)); t.Set(r, "tf", M.In(Tf, 1)); t.Set(r, "tw", M.In(Tw, 1));
            t.Set(r, "t2b", M.In(T2b, 1)); t.Set(r, "tfb", M.In(Tfb, 1));
            WriteProps(t, r);
            return 0;
        }

        public int SetTube(string Name, string MatProp, double T3, double T2, double Tf, double Tw, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || T2 <= 0 || Tf <= 0 || Tw <= 0 || 2 * Tf >= T3 || 2 * Tw >= T2) return 1;
            var r = Put(Schema.SecTube, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.SecTube);
            t.Set(r, "t3", M.In(T3, 1)); t.Set(r, "t2", M.In(T2, 1)); t.Set(r, "tf", M.In(Tf, 1)); t.Set(r, "tw", M.In(Tw, 1));
            WriteProps(t, r);
            return 0;
        }

        public int SetPipe(string Name, string MatProp, double T3, double TW, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || TW <= 0 || 2 * TW > T3) return 1;
            var r = Put(Schema.SecPipe, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.SecPipe);
            t.Set(r, "t3", M.In(T3, 1)); t.Set(r, "tw", M.In(TW, 1));
            WriteProps(t, r);
            return 0;
        }

        /// <summary>A rectangle (depth T3, width T2): a concrete material gives a "Concrete Rectangular" section, others "Steel Rectangular".</summary>
        public int SetRectangle(string Name, string MatProp, double T3, double T2, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || T2 <= 0) return 1;
            bool conc = IsConcrete(MatProp);
            string table = conc ? Schema.SecConcRect : Schema.SecSteelRect;
            var r = Put(table, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(table);
            t.Set(r, conc ? "Depth" : "t3", M.In(T3, 1)); t.Set(r, conc ? "Width" : "t2", M.In(T2, 1));
            WriteProps(t, r);
            return 0;
        }

        public int SetCircle(string Name, string MatProp, double T3, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0) return 1;
            bool conc = IsConcrete(MatProp);
            string table = conc ? Schema.SecConcCircle : Schema.SecSteelCircle;
            var r = Put(table, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(table);
            t.Set(r, conc ? "Diameter" : "t3", M.In(T3, 1));
            WriteProps(t, r);
            return 0;
        }

        public int SetISection_1(string Name, string MatProp, double T3, double T2, double Tf, double Tw, double T2b, double Tfb, double FilletRadius,
            int Color = -1, string Notes = "", string GUID = "")
        {
            int ret = SetISection(Name, MatProp, T3, T2, Tf, Tw, T2b, Tfb, Color, Notes, GUID);
            if (ret == 0) M.Table(Schema.SecI).Set(M.Table(Schema.SecI).Find("Name", Name), "FilletRadius", M.In(FilletRadius, 1));
            return ret;
        }

        public int SetTube_1(string Name, string MatProp, double T3, double T2, double Tf, double Tw, double Radius, int Color = -1, string Notes = "", string GUID = "")
        {
            int ret = SetTube(Name, MatProp, T3, T2, Tf, Tw, Color, Notes, GUID);
            if (ret == 0) M.Table(Schema.SecTube).Set(M.Table(Schema.SecTube).Find("Name", Name), "Radius", M.In(Radius, 1));
            return ret;
        }

        /// <summary>A channel (depth T3, flange T2 × Tf, web Tw): properties from its two flanges and web.</summary>
        public int SetChannel(string Name, string MatProp, double T3, double T2, double Tf, double Tw, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || T3 <= 0 || T2 <= 0 || Tf <= 0 || Tw <= 0 || 2 * Tf >= T3) return 1;
            const string table = "Frame Section Property Definitions - Steel Channel";
            var r = Put(table, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(table);
            double h = M.In(T3, 1), b = M.In(T2, 1), f = M.In(Tf, 1), w = M.In(Tw, 1), hw = h - 2 * f;
            t.Set(r, "t3", h); t.Set(r, "t2", b); t.Set(r, "tf", f); t.Set(r, "tw", w);
            double a = 2 * b * f + hw * w, xc = (2 * b * f * b / 2 + hw * w * w / 2) / a;
            double i33 = (b * Math.Pow(h, 3) - (b - w) * Math.Pow(hw, 3)) / 12;
            double i22 = 2 * f * Math.Pow(b, 3) / 12 + 2 * b * f * Math.Pow(b / 2 - xc, 2) + hw * Math.Pow(w, 3) / 12 + hw * w * Math.Pow(xc - w / 2, 2);
            double[] p = { a, h * w, 5.0 / 6 * 2 * b * f, (2 * b * Math.Pow(f, 3) + hw * Math.Pow(w, 3)) / 3, i22, i33,
                i22 / Math.Max(xc, b - xc), i33 / (h / 2), 1.5 * i22 / Math.Max(xc, b - xc), b * f * (h - f) + w * hw * hw / 4, Math.Sqrt(i22 / a), Math.Sqrt(i33 / a) };
            for (int i = 0; i < 12; i++) t.Set(r, PropFields[i], p[i]);
            return 0;
        }

        /// <summary>A nonprismatic section: one row per segment (start and end section, length, its type, EI33/EI22 variation).</summary>
        public int SetNonPrismatic(string Name, int NumberItems, ref string[] StartSec, ref string[] EndSec, ref double[] MyLength, ref int[] MyType,
            ref int[] EI33, ref int[] EI22, int Color = -1, string Notes = "", string GUID = "")
        {
            const string table = "Frame Section Property Definitions - Nonprismatic";
            if (string.IsNullOrWhiteSpace(Name) || NumberItems < 1 || StartSec == null || EndSec == null || StartSec.Length < NumberItems || EndSec.Length < NumberItems) return 1;
            for (int i = 0; i < NumberItems; i++) if (!Exists(StartSec[i]) || !Exists(EndSec[i])) return 1;
            Put(table, Name, "", Color, Notes, GUID);
            var t = M.Table(table);
            t.RemoveWhere(new[] { "Name" }, new[] { Name });
            for (int i = 0; i < NumberItems; i++)
            {
                var r = t.NewRow();
                t.Set(r, "Name", Name); t.Set(r, "Material", ""); t.Set(r, "FromFile", "No");
                t.Set(r, "Start Section", StartSec[i]); t.Set(r, "End Section", EndSec[i]);
                t.Set(r, "Length", MyLength != null && i < MyLength.Length ? MyLength[i] : 1);
                t.Set(r, "Length Type", MyType != null && i < MyType.Length && MyType[i] == 2 ? "Absolute" : "Variable");
                t.Set(r, "EI33 Variation", (EI33 != null && i < EI33.Length ? EI33[i] : 1).ToString(ModelStore.CI));
                t.Set(r, "EI22 Variation", (EI22 != null && i < EI22.Length ? EI22[i] : 1).ToString(ModelStore.CI));
                t.Set(r, "Color", Color.ToString(ModelStore.CI)); t.Set(r, "Notes", Notes ?? "");
            }
            return 0;
        }

        /// <summary>A general section given by its properties (present units).</summary>
        public int SetGeneral(string Name, string MatProp, double T3, double T2, double Area, double As2, double As3, double Torsion,
            double I22, double I33, double S22, double S33, double Z22, double Z33, double R22, double R33, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || Area <= 0) return 1;
            var r = Put(Schema.SecGeneral, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.SecGeneral);
            t.Set(r, "t3", M.In(T3, 1)); t.Set(r, "t2", M.In(T2, 1));
            double[] v = { Area, As2, As3, Torsion, I22, I33, S22, S33, Z22, Z33, R22, R33 };
            for (int i = 0; i < 12; i++) t.Set(r, PropFields[i], M.In(v[i], PropDims[i]));
            return 0;
        }

        /// <summary>Beam reinforcing of a concrete section ("... - Concrete Beam Reinforcing"); covers in length, areas in length².</summary>
        public int SetRebarBeam(string Name, string MatPropLong, string MatPropConfine, double CoverTop, double CoverBot,
            double TopLeftArea, double TopRightArea, double BotLeftArea, double BotRightArea)
        {
            if (!Exists(Name)) return 1;
            var t = M.Table(Schema.SecBeamRebar, true);
            var r = t.Upsert("Name", Name);
            t.Set(r, "LongRebarMat", MatPropLong); t.Set(r, "ConfRebarMat", MatPropConfine);
            t.Set(r, "CoverTop", M.In(CoverTop, 1)); t.Set(r, "CoverBot", M.In(CoverBot, 1));
            t.Set(r, "AreaTopI", M.In(TopLeftArea, 2)); t.Set(r, "AreaTopJ", M.In(TopRightArea, 2));
            t.Set(r, "AreaBotI", M.In(BotLeftArea, 2)); t.Set(r, "AreaBotJ", M.In(BotRightArea, 2));
            M.Touch();
            return 0;
        }

        /// <summary>Column reinforcing ("... - Concrete Column Reinforcing"): Pattern 1 rectangular / 2 circular, ConfineType 1 ties / 2 spiral.</summary>
        public int SetRebarColumn(string Name, string MatPropLong, string MatPropConfine, int Pattern, int ConfineType, double Cover,
            int NumberCBars, int NumberR3Bars, int NumberR2Bars, string RebarSize, string TieSize, double TieSpacingLongit,
            int Number2DirTieBars, int Number3DirTieBars, bool ToBeDesigned)
        {
            if (!Exists(Name) || (Pattern != 1 && Pattern != 2) || (ConfineType != 1 && ConfineType != 2)) return 1;
            var t = M.Table(Schema.SecColumnRebar, true);
            var r = t.Upsert("Name", Name);
            t.Set(r, "LongRebarMat", MatPropLong); t.Set(r, "ConfRebarMat", MatPropConfine);
            t.Set(r, "ReinfConfig", Pattern == 1 ? "Rectangular" : "Circular"); t.Set(r, "LatReinf", ConfineType == 1 ? "Ties" : "Spiral");
            t.Set(r, "Cover", M.In(Cover, 1));
            t.Set(r, "NumBarsCirc", NumberCBars.ToString(ModelStore.CI)); t.Set(r, "NumBars3Dir", NumberR3Bars.ToString(ModelStore.CI));
            t.Set(r, "NumBars2Dir", NumberR2Bars.ToString(ModelStore.CI));
            t.Set(r, "BarSizeL", RebarSize); t.Set(r, "BarSizeC", TieSize); t.Set(r, "SpacingC", M.In(TieSpacingLongit, 1));
            t.Set(r, "NumCBars2", Number2DirTieBars.ToString(ModelStore.CI)); t.Set(r, "NumCBars3", Number3DirTieBars.ToString(ModelStore.CI));
            t.Set(r, "ToBeDesigned", ModelStore.YesNo(ToBeDesigned));
            M.Touch();
            return 0;
        }

        // section property modifiers, in the section's row: Area, As2, As3, Torsion, I22, I33, Mass, Weight (blank = 1)
        static readonly string[] ModFields = { "AMod", "A2Mod", "A3Mod", "JMod", "I2Mod", "I3Mod", "MMod", "WMod" };

        public int GetModifiers(string Name, ref double[] Value)
        {
            TableData t; List<string> r;
            if (!Find(Name, out t, out r)) return 1;
            Value = ModFields.Select(f => t.Col(f) >= 0 && t.Get(r, f) != "" ? t.Num(r, f) : 1.0).ToArray();
            return 0;
        }

        public int SetModifiers(string Name, ref double[] Value)
        {
            TableData t; List<string> r;
            if (!Find(Name, out t, out r) || Value == null || Value.Length < 8) return 1;
            for (int i = 0; i < 8; i++) t.Set(r, ModFields[i], Value[i]);
            M.Touch();
            return 0;
        }

        // ================================================================ rebar and modifiers (concrete sections)

        /// <summary>0 = no rebar, 1 = column, 2 = beam (the section's row in the Column/Beam Reinforcing table).</summary>
        public int GetTypeRebar(string Name, ref int MyType)
        {
            if (!Exists(Name)) return 1;
            var c = M.Table(Schema.SecColumnRebar); var b = M.Table(Schema.SecBeamRebar);
            MyType = c != null && c.Find("Name", Name.Trim()) != null ? 1 : b != null && b.Find("Name", Name.Trim()) != null ? 2 : 0;
            return 0;
        }

        public int GetRebarColumn(string Name, ref string MatPropLong, ref string MatPropConfine, ref int Pattern, ref int ConfineType, ref double Cover,
            ref int NumberCBars, ref int NumberR3Bars, ref int NumberR2Bars, ref string RebarSize, ref string TieSize, ref double TieSpacingLongit,
            ref int Number2DirTieBars, ref int Number3DirTieBars, ref bool ToBeDesigned)
        {
            var t = M.Table(Schema.SecColumnRebar);
            var r = t == null || !Exists(Name) ? null : t.Find("Name", Name.Trim());
            if (r == null) return 1;
            MatPropLong = t.Get(r, "LongRebarMat"); MatPropConfine = t.Get(r, "ConfRebarMat");
            Pattern = t.Get(r, "ReinfConfig").StartsWith("Circ", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            ConfineType = t.Get(r, "LatReinf").StartsWith("Spiral", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            Cover = M.Out(t.Num(r, "Cover"), 1);
            NumberCBars = (int)t.Num(r, "NumBarsCirc"); NumberR3Bars = (int)t.Num(r, "NumBars3Dir"); NumberR2Bars = (int)t.Num(r, "NumBars2Dir");
            RebarSize = t.Get(r, "BarSizeL"); TieSize = t.Get(r, "BarSizeC"); TieSpacingLongit = M.Out(t.Num(r, "SpacingC"), 1);
            Number2DirTieBars = (int)t.Num(r, "NumCBars2"); Number3DirTieBars = (int)t.Num(r, "NumCBars3");
            ToBeDesigned = ModelStore.IsYes(t.Get(r, "ToBeDesigned"));
            return 0;
        }

        /// <summary>As GetRebarColumn, plus the corner bar size ("CornerBarSize"; "" when the corners take the main bar) and the two extra counts ("NumCBars2Extra", "NumCBars3Extra").</summary>
        public int GetRebarColumn_1(string Name, ref string MatPropLong, ref string MatPropConfine, ref int Pattern, ref int ConfineType, ref double Cover,
            ref int NumberCBars, ref int NumberR3Bars, ref int NumberR2Bars, ref string RebarSize, ref string TieSize, ref double TieSpacingLongit,
            ref int Number2DirTieBars, ref int Number3DirTieBars, ref bool ToBeDesigned, ref string CornerRebarSize, ref double Extra2, ref double Extra3)
        {
            int ret = GetRebarColumn(Name, ref MatPropLong, ref MatPropConfine, ref Pattern, ref ConfineType, ref Cover, ref NumberCBars, ref NumberR3Bars,
                ref NumberR2Bars, ref RebarSize, ref TieSize, ref TieSpacingLongit, ref Number2DirTieBars, ref Number3DirTieBars, ref ToBeDesigned);
            if (ret != 0) return ret;
            var t = M.Table(Schema.SecColumnRebar); var r = t.Find("Name", Name.Trim());
            CornerRebarSize = t.Get(r, "CornerBarSize"); Extra2 = t.Num(r, "NumCBars2Extra"); Extra3 = t.Num(r, "NumCBars3Extra");
            if (double.IsNaN(Extra2)) Extra2 = 0; if (double.IsNaN(Extra3)) Extra3 = 0;
            return 0;
        }

        public int GetRebarBeam(string Name, ref string MatPropLong, ref string MatPropConfine, ref double CoverTop, ref double CoverBot,
            ref double TopLeftArea, ref double TopRightArea, ref double BotLeftArea, ref double BotRightArea)
        {
            var t = M.Table(Schema.SecBeamRebar);
            var r = t == null || !Exists(Name) ? null : t.Find("Name", Name.Trim());
            if (r == null) return 1;
            MatPropLong = t.Get(r, "LongRebarMat"); MatPropConfine = t.Get(r, "ConfRebarMat");
            CoverTop = M.Out(t.Num(r, "CoverTop"), 1); CoverBot = M.Out(t.Num(r, "CoverBot"), 1);
            TopLeftArea = M.Out(t.Num(r, "AreaTopI"), 2); TopRightArea = M.Out(t.Num(r, "AreaTopJ"), 2);
            BotLeftArea = M.Out(t.Num(r, "AreaBotI"), 2); BotRightArea = M.Out(t.Num(r, "AreaBotJ"), 2);
            return 0;
        }

    }

    /// <summary>Section properties from dimensions: {Area, As2, As3, J, I22, I33, S22, S33, Z22, Z33, R22, R33}.</summary>
    internal static class SectionCalc
    {
        static double[] Pack(double a, double as2, double as3, double j, double i22, double i33, double s22, double s33, double z22, double z33)
        {
            return new[] { a, as2, as3, j, i22, i33, s22, s33, z22, z33, a > 0 ? Math.Sqrt(i22 / a) : 0, a > 0 ? Math.Sqrt(i33 / a) : 0 };
        }

        /// <summary>I section: depth t3, top flange t2 × tf, web tw, bottom flange t2b × tfb.</summary>
        public static double[] ISection(double t3, double t2, double tf, double tw, double t2b, double tfb)
        {
            double hw = Math.Max(0, t3 - tf - tfb);
            // rectangles bottom-up: (width, height)
            var rects = new[] { Tuple.Create(t2b, tfb), Tuple.Create(tw, hw), Tuple.Create(t2, tf) };
            double a = 0, ay = 0, y0 = 0;
            var ys = new List<double>();
            foreach (var r in rects) { double ar = r.Item1 * r.Item2; ys.Add(y0 + r.Item2 / 2); a += ar; ay += ar * (y0 + r.Item2 / 2); y0 += r.Item2; }
            double yc = ay / a;
            double i33 = 0; for (int k = 0; k < 3; k++) { var r = rects[k]; i33 += r.Item1 * Math.Pow(r.Item2, 3) / 12 + r.Item1 * r.Item2 * Math.Pow(ys[k] - yc, 2); }
            double i22 = tf * Math.Pow(t2, 3) / 12 + tfb * Math.Pow(t2b, 3) / 12 + hw * Math.Pow(tw, 3) / 12;
            double s33 = i33 / Math.Max(yc, t3 - yc), s22 = i22 / (Math.Max(t2, t2b) / 2);
            // plastic neutral axis: the height below which half the area lies
            double half = a / 2, below = 0, ypna = 0; y0 = 0;
            foreach (var r in rects)
            {
                double ar = r.Item1 * r.Item2;
                if (below + ar >= half) { ypna = y0 + (half - below) / r.Item1; break; }
                below += ar; y0 += r.Item2;
            }
            double z33 = 0; y0 = 0;
            foreach (var r in rects)
            {
                double lo = y0, hi = y0 + r.Item2;
                if (hi <= ypna) z33 += r.Item1 * r.Item2 * (ypna - (lo + hi) / 2);
                else if (lo >= ypna) z33 += r.Item1 * r.Item2 * ((lo + hi) / 2 - ypna);
                else z33 += r.Item1 * (Math.Pow(ypna - lo, 2) + Math.Pow(hi - ypna, 2)) / 2;
                y0 = hi;
            }
            double z22 = tf * t2 * t2 / 4 + tfb * t2b * t2b / 4 + hw * tw * tw / 4;
            double j = (t2 * Math.Pow(tf, 3) + t2b * Math.Pow(tfb, 3) + (t3 - (tf + tfb) / 2) * Math.Pow(tw, 3)) / 3;
            return Pack(a, t3 * tw, 5.0 / 6.0 * (t2 * tf + t2b * tfb), j, i22, i33, s22, s33, z22, z33);
        }

        /// <summary>Box: outside depth t3 and width t2, flanges tf, webs tw.</summary>
        public static double[] Tube(double t3, double t2, double tf, double tw)
        {
            double bi = t2 - 2 * tw, hi = t3 - 2 * tf;
            double a = t3 * t2 - bi * hi;
            double i33 = (t2 * Math.Pow(t3, 3) - bi * Math.Pow(hi, 3)) / 12, i22 = (t3 * Math.Pow(t2, 3) - hi * Math.Pow(bi, 3)) / 12;
            double z33 = t2 * t3 * t3 / 4 - bi * hi * hi / 4, z22 = t3 * t2 * t2 / 4 - hi * bi * bi / 4;
            double j = 2 * tw * tf * Math.Pow(t2 - tw, 2) * Math.Pow(t3 - tf, 2) / (t2 * tw + t3 * tf - tw * tw - tf * tf);
            return Pack(a, 2 * t3 * tw, 2 * t2 * tf, j, i22, i33, i22 / (t2 / 2), i33 / (t3 / 2), z22, z33);
        }

        public static double[] Pipe(double d, double t)
        {
            double di = d - 2 * t;
            double a = Math.PI / 4 * (d * d - di * di), i = Math.PI / 64 * (Math.Pow(d, 4) - Math.Pow(di, 4)), z = (Math.Pow(d, 3) - Math.Pow(di, 3)) / 6;
            return Pack(a, a / 2, a / 2, 2 * i, i, i, i / (d / 2), i / (d / 2), z, z);
        }

        public static double[] Circle(double d)
        {
            double a = Math.PI * d * d / 4, i = Math.PI * Math.Pow(d, 4) / 64, z = Math.Pow(d, 3) / 6;
            return Pack(a, 0.9 * a, 0.9 * a, 2 * i, i, i, i / (d / 2), i / (d / 2), z, z);
        }

        /// <summary>Rectangle: depth t3 (along 2-axis), width t2.</summary>
        public static double[] Rectangle(double t3, double t2)
        {
            double a = t3 * t2, i33 = t2 * Math.Pow(t3, 3) / 12, i22 = t3 * Math.Pow(t2, 3) / 12;
            double lo = Math.Min(t2, t3) / 2, hi = Math.Max(t2, t3) / 2;
            double j = hi * Math.Pow(lo, 3) * (16.0 / 3 - 3.36 * lo / hi * (1 - Math.Pow(lo, 4) / (12 * Math.Pow(hi, 4))));
            return Pack(a, 5.0 / 6 * a, 5.0 / 6 * a, j, i22, i33, t3 * t2 * t2 / 6, t2 * t3 * t3 / 6, t3 * t2 * t2 / 4, t2 * t3 * t3 / 4);
        }
    }
}
