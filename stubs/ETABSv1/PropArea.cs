// Stand-in for the ETABS API: cPropArea, on "Area Section Property Definitions - Slab", "... - Deck" and
// "Wall Property Definitions - Specified". Thicknesses and depths in length; deck unit weight force/length², stud Fu force/length².
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// A Color of -1 is stored as -1 in this stub, whereas ETABS assigns a display color
    /// automatically when it is given -1.
    /// </summary>
    public class cPropArea
    {
        readonly cSapModel _sap;
        internal cPropArea(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        static readonly string[] Tables = { Schema.SlabProps, Schema.DeckProps, Schema.WallProps };

        /// <summary>Which table holds the property ("Slab", "Deck", "Wall"), or null.</summary>
        internal string KindOf(string name)
        {
            foreach (var tn in Tables)
            {
                var t = M.Table(tn);
                if (t != null && t.Find("Name", name) != null) return tn == Schema.SlabProps ? "Slab" : tn == Schema.DeckProps ? "Deck" : "Wall";
            }
            return null;
        }

        List<string> Put(string table, string name, string mat, int color, string notes, string guid)
        {
            foreach (var tn in Tables) if (tn != table) { var o = M.Table(tn); if (o != null) o.RemoveWhere(new[] { "Name" }, new[] { name }); }
            var t = M.Table(table, true);
            var r = t.Upsert("Name", name);
            t.Set(r, "Material", mat ?? "");
            t.Set(r, "Color", color.ToString(ModelStore.CI));
            if (!string.IsNullOrEmpty(guid) || t.Get(r, "GUID") == "") t.Set(r, "GUID", string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid);
            t.Set(r, "Notes", notes ?? "");
            M.Touch();
            return r;
        }

        List<string> Row(string table, string name)
        {
            var t = M.Table(table);
            return t == null ? null : t.Find("Name", name);
        }

        public int SetSlab(string Name, eSlabType SlabType, eShellType ShellType, string MatProp, double Thickness, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || Thickness <= 0) return 1;
            var r = Put(Schema.SlabProps, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.SlabProps);
            t.Set(r, "ModelingType", ShellType.ToString()); t.Set(r, "SlabType", SlabType.ToString()); t.Set(r, "Thickness", M.In(Thickness, 1));
            return 0;
        }

        public int GetSlab(string Name, ref eSlabType SlabType, ref eShellType ShellType, ref string MatProp, ref double Thickness, ref int Color, ref string Notes, ref string GUID)
        {
            var r = Row(Schema.SlabProps, Name);
            if (r == null) return 1;
            var t = M.Table(Schema.SlabProps);
            eSlabType st; eShellType sh;
            SlabType = Enum.TryParse(t.Get(r, "SlabType"), true, out st) ? st : eSlabType.Slab;
            ShellType = Enum.TryParse(t.Get(r, "ModelingType").Replace(" ", ""), true, out sh) ? sh : eShellType.ShellThin;
            MatProp = t.Get(r, "Material"); Thickness = M.Out(t.Num(r, "Thickness"), 1);
            Color = (int)t.Num(r, "Color"); Notes = t.Get(r, "Notes"); GUID = t.Get(r, "GUID");
            return 0;
        }

        public int SetSlabRibbed(string Name, double OverallDepth, double SlabThickness, double StemWidthTop, double StemWidthBot, double RibSpacing, int RibsParallelTo)
        {
            var r = Row(Schema.SlabProps, Name);
            if (r == null || OverallDepth <= SlabThickness) return 1;
            var t = M.Table(Schema.SlabProps);
            t.Set(r, "SlabType", eSlabType.Ribbed.ToString());
            t.Set(r, "OverallDepth", M.In(OverallDepth, 1)); t.Set(r, "Thickness", M.In(SlabThickness, 1));
            t.Set(r, "StemWidthTop", M.In(StemWidthTop, 1)); t.Set(r, "StemWidthBot", M.In(StemWidthBot, 1));
            t.Set(r, "RibSpacing", M.In(RibSpacing, 1)); t.Set(r, "RibsParallelTo", RibsParallelTo == 2 ? "Local 2" : "Local 1");
            M.Touch();
            return 0;
        }

        public int SetSlabWaffle(string Name, double OverallDepth, double SlabThickness, double StemWidthTop, double StemWidthBot, double RibSpacingDir1, double RibSpacingDir2)
        {
            var r = Row(Schema.SlabProps, Name);
            if (r == null || OverallDepth <= SlabThickness) return 1;
            var t = M.Table(Schema.SlabProps);
            t.Set(r, "SlabType", eSlabType.Waffle.ToString());
            t.Set(r, "OverallDepth", M.In(OverallDepth, 1)); t.Set(r, "Thickness", M.In(SlabThickness, 1));
            t.Set(r, "StemWidthTop", M.In(StemWidthTop, 1)); t.Set(r, "StemWidthBot", M.In(StemWidthBot, 1));
            t.Set(r, "RibSpacing", M.In(RibSpacingDir1, 1)); t.Set(r, "RibSpacing2", M.In(RibSpacingDir2, 1));
            M.Touch();
            return 0;
        }

        public int GetSlabRibbed(string Name, ref double OverallDepth, ref double SlabThickness, ref double StemWidthTop, ref double StemWidthBot, ref double RibSpacing, ref int RibsParallelTo)
        {
            var r = Row(Schema.SlabProps, Name);
            var t = M.Table(Schema.SlabProps);
            if (r == null || t.Get(r, "SlabType") != eSlabType.Ribbed.ToString()) return 1;
            OverallDepth = M.Out(t.Num(r, "OverallDepth"), 1); SlabThickness = M.Out(t.Num(r, "Thickness"), 1);
            StemWidthTop = M.Out(t.Num(r, "StemWidthTop"), 1); StemWidthBot = M.Out(t.Num(r, "StemWidthBot"), 1);
            RibSpacing = M.Out(t.Num(r, "RibSpacing"), 1); RibsParallelTo = t.Get(r, "RibsParallelTo") == "Local 2" ? 2 : 1;
            return 0;
        }

        public int GetSlabWaffle(string Name, ref double OverallDepth, ref double SlabThickness, ref double StemWidthTop, ref double StemWidthBot, ref double RibSpacingDir1, ref double RibSpacingDir2)
        {
            var r = Row(Schema.SlabProps, Name);
            var t = M.Table(Schema.SlabProps);
            if (r == null || t.Get(r, "SlabType") != eSlabType.Waffle.ToString()) return 1;
            OverallDepth = M.Out(t.Num(r, "OverallDepth"), 1); SlabThickness = M.Out(t.Num(r, "Thickness"), 1);
            StemWidthTop = M.Out(t.Num(r, "StemWidthTop"), 1); StemWidthBot = M.Out(t.Num(r, "StemWidthBot"), 1);
            RibSpacingDir1 = M.Out(t.Num(r, "RibSpacing"), 1); RibSpacingDir2 = M.Out(t.Num(r, "RibSpacing2"), 1);
            return 0;
        }

        public int GetDeck(string Name, ref eDeckType DeckType, ref eShellType ShellType, ref string DeckMatProp, ref double Thickness, ref int Color, ref string Notes, ref string GUID)
        {
            var r = Row(Schema.DeckProps, Name);
            if (r == null) return 1;
            var t = M.Table(Schema.DeckProps);
            eDeckType dt; eShellType sh;
            DeckType = Enum.TryParse(t.Get(r, "DeckType"), true, out dt) ? dt : eDeckType.Filled;
            ShellType = Enum.TryParse(t.Get(r, "ModelingType").Replace(" ", ""), true, out sh) ? sh : eShellType.ShellThin;
            DeckMatProp = t.Get(r, "Material"); Thickness = M.Out(t.Num(r, "Thickness"), 1);
            Color = (int)t.Num(r, "Color"); Notes = t.Get(r, "Notes"); GUID = t.Get(r, "GUID");
            return 0;
        }

        public int GetDeckFilled(string Name, ref double SlabDepth, ref double RibDepth, ref double RibWidthTop, ref double RibWidthBot, ref double RibSpacing,
            ref double ShearThickness, ref double UnitWeight, ref double ShearStudDia, ref double ShearStudHt, ref double ShearStudFu)
        {
            var r = Row(Schema.DeckProps, Name);
            var t = M.Table(Schema.DeckProps);
            if (r == null || t.Get(r, "DeckType") != eDeckType.Filled.ToString()) return 1;
            SlabDepth = M.Out(t.Num(r, "SlabDepth"), 1); RibDepth = M.Out(t.Num(r, "RibDepth"), 1);
            RibWidthTop = M.Out(t.Num(r, "RibWidthTop"), 1); RibWidthBot = M.Out(t.Num(r, "RibWidthBot"), 1); RibSpacing = M.Out(t.Num(r, "RibSpacing"), 1);
            ShearThickness = M.Out(t.Num(r, "ShearThickness"), 1); UnitWeight = M.Out(t.Num(r, "UnitWeight"), -2, 1);
            ShearStudDia = M.Out(t.Num(r, "StudDia"), 1); ShearStudHt = M.Out(t.Num(r, "StudHeight"), 1); ShearStudFu = M.Out(t.Num(r, "StudFu"), -2, 1);
            return 0;
        }

        public int SetDeck(string Name, eDeckType DeckType, eShellType ShellType, string DeckMatProp, double Thickness, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || Thickness <= 0) return 1;
            var r = Put(Schema.DeckProps, Name, DeckMatProp, Color, Notes, GUID);
            var t = M.Table(Schema.DeckProps);
            t.Set(r, "DeckType", DeckType.ToString()); t.Set(r, "ModelingType", ShellType.ToString()); t.Set(r, "Thickness", M.In(Thickness, 1));
            return 0;
        }

        public int SetDeckFilled(string Name, double SlabDepth, double RibDepth, double RibWidthTop, double RibWidthBot, double RibSpacing,
            double ShearThickness, double UnitWeight, double ShearStudDia, double ShearStudHt, double ShearStudFu)
        {
            var r = Row(Schema.DeckProps, Name);
            if (r == null) return 1;
            var t = M.Table(Schema.DeckProps);
            t.Set(r, "DeckType", eDeckType.Filled.ToString());
            t.Set(r, "SlabDepth", M.In(SlabDepth, 1)); t.Set(r, "RibDepth", M.In(RibDepth, 1));
            t.Set(r, "RibWidthTop", M.In(RibWidthTop, 1)); t.Set(r, "RibWidthBot", M.In(RibWidthBot, 1)); t.Set(r, "RibSpacing", M.In(RibSpacing, 1));
            t.Set(r, "ShearThickness", M.In(ShearThickness, 1)); t.Set(r, "UnitWeight", M.In(UnitWeight, -2, 1));
            t.Set(r, "StudDia", M.In(ShearStudDia, 1)); t.Set(r, "StudHeight", M.In(ShearStudHt, 1)); t.Set(r, "StudFu", M.In(ShearStudFu, -2, 1));
            M.Touch();
            return 0;
        }

        /// <summary>
        /// WallPropType is ignored here, and GetWall always reports Specified. ETABS also keeps
        /// auto-select-list walls.
        /// </summary>
        public int SetWall(string Name, eWallPropType WallPropType, eShellType ShellType, string MatProp, double Thickness, int Color = -1, string Notes = "", string GUID = "")
        {
            if (string.IsNullOrWhiteSpace(Name) || Thickness <= 0) return 1;
            var r = Put(Schema.WallProps, Name, MatProp, Color, Notes, GUID);
            var t = M.Table(Schema.WallProps);
            t.Set(r, "Modeling Type", ShellType.ToString()); t.Set(r, "Wall Thickness", M.In(Thickness, 1));
            return 0;
        }

        public int GetWall(string Name, ref eWallPropType WallPropType, ref eShellType ShellType, ref string MatProp, ref double Thickness, ref int Color, ref string Notes, ref string GUID)
        {
            var r = Row(Schema.WallProps, Name);
            if (r == null) return 1;
            var t = M.Table(Schema.WallProps);
            eShellType sh;
            WallPropType = eWallPropType.Specified;
            ShellType = Enum.TryParse(t.Get(r, "Modeling Type").Replace(" ", ""), true, out sh) ? sh : eShellType.ShellThin;
            MatProp = t.Get(r, "Material"); Thickness = M.Out(t.Num(r, "Wall Thickness", "Thickness"), 1);
            Color = (int)t.Num(r, "Color"); Notes = t.Get(r, "Notes"); GUID = t.Get(r, "GUID");
            return 0;
        }

        static readonly string[] ModFields = { "f11Mod", "f22Mod", "f12Mod", "m11Mod", "m22Mod", "m12Mod", "v13Mod", "v23Mod", "MMod", "WMod" };

        /// <summary>Property modifiers (f11 … weight) from the property's row; 1 where the row gives none.</summary>
        public int GetModifiers(string Name, ref double[] Value)
        {
            string kind = KindOf(Name);
            if (kind == null) return 1;
            var t = M.Table(kind == "Slab" ? Schema.SlabProps : kind == "Deck" ? Schema.DeckProps : Schema.WallProps);
            var r = t.Find("Name", Name);
            Value = ModFields.Select(f => t.Col(f) >= 0 && t.Get(r, f) != "" ? t.Num(r, f) : 1.0).ToArray();
            return 0;
        }

        public int SetModifiers(string Name, ref double[] Value)
        {
            string kind = KindOf(Name);
            if (kind == null || Value == null || Value.Length < 10) return 1;
            var t = M.Table(kind == "Slab" ? Schema.SlabProps : kind == "Deck" ? Schema.DeckProps : Schema.WallProps);
            var r = t.Find("Name", Name);
            for (int i = 0; i < 10; i++) t.Set(r, ModFields[i], Value[i]);
            M.Touch();
            return 0;
        }


        /// <summary>
        /// PropType is ignored, so every slab, deck and wall name is returned whichever property
        /// type is requested, unlike ETABS, which filters by it.
        /// </summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, int PropType = 0)
        {
            var names = new List<string>();
            foreach (var tn in Tables)
            {
                var t = M.Table(tn);
                if (t != null) names.AddRange(t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != ""));
            }
            MyName = names.ToArray();
            NumberNames = MyName.Length;
            return 0;
        }
    }
}
