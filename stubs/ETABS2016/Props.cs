// Stand-in for the ETABS 2016 API: frame and area section properties, and load combinations.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABS2016
{
    public class cPropFrame
    {
        readonly cSapModel _sap;
        internal cPropFrame(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal bool Exists(string name) { return M.Find(Schema.SecRect, "Name", name) != null; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = M.Rows(Schema.SecRect).Select(r => ModelStore.Get(r, "Name")).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetRectangle(string Name, ref string FileName, ref string MatProp, ref double T3, ref double T2, ref int Color, ref string Notes, ref string GUID)
        {
            var r = M.Find(Schema.SecRect, "Name", Name);
            if (r == null) return 1;
            FileName = "";
            MatProp = ModelStore.Get(r, "Material");
            // Depth and width come back exactly as stored, with no conversion to the present units
            // set through SetPresentUnits, unlike ETABS, whose API returns lengths in the present
            // units.
            T3 = ModelStore.Num(r, "Depth", 0);
            T2 = ModelStore.Num(r, "Width", 0);
            Color = (int)ModelStore.Num(r, "Color", -1);
            Notes = ModelStore.Get(r, "Notes");
            GUID = ModelStore.Get(r, "GUID");
            return 0;
        }

        public int SetRectangle(string Name, string MatProp, double T3, double T2, int Color = -1, string Notes = "", string GUID = "")
        {
            if (M.Locked || string.IsNullOrWhiteSpace(Name) || M.Find(Schema.Materials, "Material", MatProp) == null || T3 <= 0 || T2 <= 0) return 1;
            var r = M.Upsert(Schema.SecRect, "Name", Name);
            r["Material"] = MatProp;
            r["Depth"] = ModelStore.Fmt(T3);
            r["Width"] = ModelStore.Fmt(T2);
            r["Color"] = Color.ToString(ModelStore.CI);
            r["Notes"] = Notes ?? "";
            r["GUID"] = string.IsNullOrEmpty(GUID) ? Guid.NewGuid().ToString() : GUID;
            M.Rows(Schema.ColumnRebar).RemoveAll(x => ModelStore.Is(x, "Name", Name));
            M.Rows(Schema.BeamRebar).RemoveAll(x => ModelStore.Is(x, "Name", Name));
            return 0;
        }

        int RebarRow(string table, string name, string longMat, string confineMat, out Dictionary<string, string> row)
        {
            row = null;
            if (M.Locked || !Exists(name) || M.Find(Schema.Materials, "Material", longMat) == null || M.Find(Schema.Materials, "Material", confineMat) == null) return 1;
            M.Rows(table == Schema.BeamRebar ? Schema.ColumnRebar : Schema.BeamRebar).RemoveAll(x => ModelStore.Is(x, "Name", name));
            row = M.Upsert(table, "Name", name);
            row["Long Bar Material"] = longMat;
            row["Tie Bar Material"] = confineMat;
            return 0;
        }

        public int SetRebarBeam(string Name, string MatPropLong, string MatPropConfine, double CoverTop, double CoverBot, double TopLeftArea, double TopRightArea, double BotLeftArea, double BotRightArea)
        {
            Dictionary<string, string> r;
            if (RebarRow(Schema.BeamRebar, Name, MatPropLong, MatPropConfine, out r) != 0) return 1;
            r["Cover Top"] = ModelStore.Fmt(CoverTop);
            r["Cover Bottom"] = ModelStore.Fmt(CoverBot);
            r["Area Top Left"] = ModelStore.Fmt(TopLeftArea);
            r["Area Top Right"] = ModelStore.Fmt(TopRightArea);
            r["Area Bottom Left"] = ModelStore.Fmt(BotLeftArea);
            r["Area Bottom Right"] = ModelStore.Fmt(BotRightArea);
            return 0;
        }

        public int SetRebarColumn(string Name, string MatPropLong, string MatPropConfine, int Pattern, int ConfineType, double Cover, int NumberCBars, int NumberR3Bars, int NumberR2Bars, string RebarSize, string TieSize, double TieSpacingLongit, int Number2DirTieBars, int Number3DirTieBars, bool ToBeDesigned)
        {
            Dictionary<string, string> r;
            if (RebarRow(Schema.ColumnRebar, Name, MatPropLong, MatPropConfine, out r) != 0) return 1;
            r["Pattern"] = Pattern.ToString(ModelStore.CI);
            r["Confine Type"] = ConfineType.ToString(ModelStore.CI);
            r["Cover"] = ModelStore.Fmt(Cover);
            r["Number Circular Bars"] = NumberCBars.ToString(ModelStore.CI);
            r["Number R3 Bars"] = NumberR3Bars.ToString(ModelStore.CI);
            r["Number R2 Bars"] = NumberR2Bars.ToString(ModelStore.CI);
            r["Rebar Size"] = RebarSize ?? "";
            r["Tie Size"] = TieSize ?? "";
            r["Tie Spacing"] = ModelStore.Fmt(TieSpacingLongit);
            r["Number 2Dir Tie Bars"] = Number2DirTieBars.ToString(ModelStore.CI);
            r["Number 3Dir Tie Bars"] = Number3DirTieBars.ToString(ModelStore.CI);
            r["Design"] = ToBeDesigned ? "Yes" : "No";
            return 0;
        }
    }

    public class cPropArea
    {
        readonly cSapModel _sap;
        internal cPropArea(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal bool Exists(string name) { return M.Find(Schema.Walls, "Name", name) != null || M.Find(Schema.Slabs, "Name", name) != null; }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = M.Rows(Schema.Walls).Concat(M.Rows(Schema.Slabs)).Select(r => ModelStore.Get(r, "Name")).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        int Shell(string table, string other, string name, string type, eShellType shellType, string matProp, double thickness)
        {
            if (M.Locked || string.IsNullOrWhiteSpace(name) || M.Find(Schema.Materials, "Material", matProp) == null || thickness <= 0) return 1;
            M.Rows(other).RemoveAll(x => ModelStore.Is(x, "Name", name));
            var r = M.Upsert(table, "Name", name);
            r["Type"] = type;
            r["Modeling Type"] = shellType.ToString();
            r["Material"] = matProp;
            r["Thickness"] = ModelStore.Fmt(thickness);
            return 0;
        }

        public int SetWall(string Name, eWallPropType WallPropType, eShellType ShellType, string MatProp, double Thickness, int color = -1, string notes = "", string GUID = "")
        {
            // The color, notes and GUID arguments are ignored in this stub and never stored,
            // unlike ETABS, which keeps them with the wall property; SetSlab below does the same.
            return Shell(Schema.Walls, Schema.Slabs, Name, WallPropType.ToString(), ShellType, MatProp, Thickness);
        }

        public int SetSlab(string Name, eSlabType SlabType, eShellType ShellType, string MatProp, double Thickness, int color = -1, string notes = "", string GUID = "")
        {
            return Shell(Schema.Slabs, Schema.Walls, Name, SlabType.ToString(), ShellType, MatProp, Thickness);
        }
    }

    /// <summary>One row per combo item (Name, Type, Load Name, Is Combo, SF); a combo without items has one row with no Load Name.</summary>
    public class cCombo
    {
        readonly cSapModel _sap;
        internal cCombo(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            MyName = M.Rows(Schema.Combos).Select(r => ModelStore.Get(r, "Name")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int Add(string Name, int ComboType)
        {
            if (M.Locked || string.IsNullOrWhiteSpace(Name) || M.Find(Schema.Combos, "Name", Name) != null) return 1;
            M.Rows(Schema.Combos).Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Name", Name }, { "Type", ComboType.ToString(ModelStore.CI) } });
            return 0;
        }

        public int Delete(string Name)
        {
            if (M.Locked) return 1;
            return M.Rows(Schema.Combos).RemoveAll(r => ModelStore.Is(r, "Name", Name)) > 0 ? 0 : 1;
        }

        public int SetCaseList(string Name, ref eCNameType CNameType, string CName, double SF)
        {
            var head = M.Find(Schema.Combos, "Name", Name);
            bool isCombo = CNameType == eCNameType.LoadCombo;
            if (M.Locked || head == null || string.Equals(Name, CName, StringComparison.OrdinalIgnoreCase)) return 1;
            if (isCombo ? M.Find(Schema.Combos, "Name", CName) == null : M.Find(Schema.Cases, "Name", CName) == null) return 1;

            var rows = M.Rows(Schema.Combos);
            var r = rows.FirstOrDefault(x => ModelStore.Is(x, "Name", Name) && ModelStore.Is(x, "Load Name", CName))
                 ?? rows.FirstOrDefault(x => ModelStore.Is(x, "Name", Name) && ModelStore.Get(x, "Load Name").Length == 0);
            if (r == null)
            {
                r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Name", Name }, { "Type", ModelStore.Get(head, "Type") } };
                rows.Insert(rows.LastIndexOf(rows.Last(x => ModelStore.Is(x, "Name", Name))) + 1, r);
            }
            r["Load Name"] = CName;
            r["Is Combo"] = isCombo ? "Yes" : "No";
            r["SF"] = ModelStore.Fmt(SF);
            return 0;
        }
    }
}
