// Stand-in for the ETABS 2016 API: frame and area objects. Objects are rows of the summary tables
// (UniqueName, Story, Label, Design Type); their assignments are rows keyed by UniqueName.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABS2016
{
    internal static class ObjTables
    {
        public static int LabelNameList(ModelStore m, string table, ref int n, ref string[] names, ref string[] labels, ref string[] stories)
        {
            var rows = m.Rows(table);
            names = rows.Select(r => ModelStore.Get(r, "UniqueName")).ToArray();
            labels = rows.Select(r => ModelStore.Get(r, "Label")).ToArray();
            stories = rows.Select(r => ModelStore.Get(r, "Story")).ToArray();
            n = names.Length;
            return 0;
        }

        public static int NameFromLabel(ModelStore m, string table, string label, string story, ref string name)
        {
            var r = m.Rows(table).FirstOrDefault(x => ModelStore.Is(x, "Label", label) && ModelStore.Is(x, "Story", story));
            if (r == null) return 1;
            name = ModelStore.Get(r, "UniqueName");
            return 0;
        }

        public static int SetModifiers(ModelStore m, string objTable, string table, string[] fields, string name, double[] value)
        {
            if (m.Locked || m.Find(objTable, "UniqueName", name) == null || value == null || value.Length < fields.Length) return 1;
            var r = m.Upsert(table, "UniqueName", name);
            for (int i = 0; i < fields.Length; i++) r[fields[i]] = ModelStore.Fmt(value[i]);
            return 0;
        }
    }

    public class cFrameObj
    {
        readonly cSapModel _sap;
        internal cFrameObj(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }
        bool Exists(string name) { return M.Find(Schema.Frames, "UniqueName", name) != null; }

        public int GetLabelNameList(ref int NumberNames, ref string[] MyName, ref string[] MyLabel, ref string[] MyStory)
        {
            return ObjTables.LabelNameList(M, Schema.Frames, ref NumberNames, ref MyName, ref MyLabel, ref MyStory);
        }

        public int GetNameFromLabel(string Label, string Story, ref string Name)
        {
            return ObjTables.NameFromLabel(M, Schema.Frames, Label, Story, ref Name);
        }

        public int GetDesignOrientation(string Name, ref eFrameDesignOrientation DesignOrientation)
        {
            var r = M.Find(Schema.Frames, "UniqueName", Name);
            if (r == null) return 1;
            eFrameDesignOrientation o;
            DesignOrientation = Enum.TryParse(ModelStore.Get(r, "Design Type"), true, out o) ? o : eFrameDesignOrientation.Null;
            return 0;
        }

        public int GetSection(string Name, ref string PropName, ref string SAuto)
        {
            if (!Exists(Name)) return 1;
            PropName = ModelStore.Get(M.Find(Schema.FrameSections, "UniqueName", Name), "Section Property");
            // The auto-select list is always blank in this stub, even for a frame whose section
            // ETABS would report as an auto-select list.
            SAuto = "";
            return 0;
        }

        /// <summary>
        /// ItemType is ignored in this stub, so Name is always taken as one frame object, while
        /// ETABS applies a Group or SelectedObjects item type to every frame in the group or
        /// selection.
        /// </summary>
        public int SetSection(string Name, string PropName, eItemType ItemType = eItemType.Objects)
        {
            if (M.Locked || !Exists(Name) || !_sap.PropFrame.Exists(PropName)) return 1;
            M.Upsert(Schema.FrameSections, "UniqueName", Name)["Section Property"] = PropName;
            return 0;
        }

        public int GetModifiers(string Name, ref double[] Value)
        {
            if (!Exists(Name)) return 1;
            var r = M.Find(Schema.FrameModifiers, "UniqueName", Name);
            Value = Schema.FrameMods.Select(f => ModelStore.Num(r, f, 1)).ToArray();
            return 0;
        }

        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            return ObjTables.SetModifiers(M, Schema.Frames, Schema.FrameModifiers, Schema.FrameMods, Name, Value);
        }

        /// <summary>MyType 1 is force per length, 2 moment per length; with Replace the frame's loads of that pattern go first.</summary>
        public int SetLoadDistributed(string Name, string LoadPat, int MyType, int Dir, double Dist1, double Dist2, double Val1, double Val2, string CSys = "Global", bool RelDist = true, bool Replace = true, eItemType ItemType = eItemType.Objects)
        {
            if (M.Locked || !Exists(Name) || M.Find(Schema.Patterns, "Name", LoadPat) == null || (MyType != 1 && MyType != 2)) return 1;
            if (RelDist && (Dist1 < 0 || Dist2 > 1 || Dist1 > Dist2)) return 1;
            var rows = M.Rows(Schema.FrameLoads);
            if (Replace) rows.RemoveAll(r => ModelStore.Is(r, "UniqueName", Name) && ModelStore.Is(r, "Load Pattern", LoadPat));
            // Val1 and Val2 are stored exactly as given, with no conversion from the present
            // units, unlike ETABS, whose API works in the present units.
            rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "UniqueName", Name }, { "Load Pattern", LoadPat }, { "Load Type", MyType == 1 ? "Force" : "Moment" },
                { "Direction", Dir.ToString(ModelStore.CI) }, { "CoordSys", CSys ?? "Global" }, { "Relative", RelDist ? "Yes" : "No" },
                { "DistA", ModelStore.Fmt(Dist1) }, { "DistB", ModelStore.Fmt(Dist2) }, { "ValueA", ModelStore.Fmt(Val1) }, { "ValueB", ModelStore.Fmt(Val2) }
            });
            return 0;
        }
    }

    public class cAreaObj
    {
        readonly cSapModel _sap;
        internal cAreaObj(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }
        bool Exists(string name) { return M.Find(Schema.Areas, "UniqueName", name) != null; }

        public int GetLabelNameList(ref int NumberNames, ref string[] MyName, ref string[] MyLabel, ref string[] MyStory)
        {
            return ObjTables.LabelNameList(M, Schema.Areas, ref NumberNames, ref MyName, ref MyLabel, ref MyStory);
        }

        public int GetNameFromLabel(string Label, string Story, ref string Name)
        {
            return ObjTables.NameFromLabel(M, Schema.Areas, Label, Story, ref Name);
        }

        public int GetDesignOrientation(string Name, ref eAreaDesignOrientation DesignOrientation)
        {
            var r = M.Find(Schema.Areas, "UniqueName", Name);
            if (r == null) return 1;
            eAreaDesignOrientation o;
            DesignOrientation = Enum.TryParse(ModelStore.Get(r, "Design Type"), true, out o) ? o : eAreaDesignOrientation.Null;
            return 0;
        }

        public int GetProperty(string Name, ref string PropName)
        {
            if (!Exists(Name)) return 1;
            PropName = ModelStore.Get(M.Find(Schema.AreaSections, "UniqueName", Name), "Section Property");
            return 0;
        }

        public int SetProperty(string Name, string PropName, eItemType ItemType = eItemType.Objects)
        {
            if (M.Locked || !Exists(Name) || !_sap.PropArea.Exists(PropName)) return 1;
            M.Upsert(Schema.AreaSections, "UniqueName", Name)["Section Property"] = PropName;
            return 0;
        }

        public int SetModifiers(string Name, ref double[] Value, eItemType ItemType = eItemType.Objects)
        {
            return ObjTables.SetModifiers(M, Schema.Areas, Schema.AreaModifiers, Schema.AreaMods, Name, Value);
        }

        public int SetLoadUniform(string Name, string LoadPat, double Value, int Dir, bool Replace = true, string CSys = "Global", eItemType ItemType = eItemType.Objects)
        {
            if (M.Locked || !Exists(Name) || M.Find(Schema.Patterns, "Name", LoadPat) == null) return 1;
            var rows = M.Rows(Schema.AreaLoads);
            if (Replace) rows.RemoveAll(r => ModelStore.Is(r, "UniqueName", Name) && ModelStore.Is(r, "Load Pattern", LoadPat));
            rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "UniqueName", Name }, { "Load Pattern", LoadPat }, { "Direction", Dir.ToString(ModelStore.CI) },
                { "CoordSys", CSys ?? "Global" }, { "Load", ModelStore.Fmt(Value) }
            });
            return 0;
        }
    }
}
