// Stand-in for the ETABS API: cDCoACI318_14 / cDCoACI318_19 (DesignConcrete.ACI318_14/19). Overwrites are rows of
// "Concrete Frame Design Overwrites - <code>" keyed by UniqueName; preferences are fields of the code's
// "Concrete Frame Design Preferences - <code>" table. Only the called members.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cDCoACI318
    {
        readonly cSapModel _sap;
        readonly string _code;
        internal cDCoACI318(cSapModel sap, string code) { _sap = sap; _code = code; }
        ModelStore M { get { return _sap.Store; } }

        static readonly Dictionary<int, string> OverwriteItems = new Dictionary<int, string> { { 1, "Framing Type" } };
        static readonly string[] FramingTypes = { "", "Sway Special", "Sway Intermediate", "Sway Ordinary", "Non-Sway" };
        static readonly Dictionary<int, string> PreferenceItems = new Dictionary<int, string>
        { { 1, "Multi-Response Case Design" }, { 5, "Seismic Design Category" }, { 6, "Design System Omega0" }, { 7, "Design System Rho" }, { 8, "Design System Sds" }, { 15, "Phi (Joint Shear)" } };

        /// <summary>Item 1 = Framing Type (1 Sway Special … 4 Non-Sway); applies to the named frame (Objects).</summary>
        public int SetOverwrite(string Name, int Item, double Value, eItemType ItemType = eItemType.Objects)
        {
            string field;
            if (!OverwriteItems.TryGetValue(Item, out field) || ItemType != eItemType.Objects) return 1;
            var f = _sap.FrameObj.Get(Name);
            if (f == null) return 1;
            string text = Value.ToString(ModelStore.CI);
            if (Item == 1) { int k = (int)Value; if (k < 1 || k > 4) return 1; text = FramingTypes[k]; }
            var t = M.Table("Concrete Frame Design Overwrites - " + _code, true);
            var r = t.Upsert("UniqueName", f.Name);
            t.Set(r, "Story", f.Story); t.Set(r, "Label", f.Label); t.Set(r, field, text);
            M.Touch();
            return 0;
        }

        public int SetPreference(int Item, double Value)
        {
            string field;
            var t = M.Table(cDesignConcrete.Prefix + _code);
            if (t == null || !PreferenceItems.TryGetValue(Item, out field)) return 1;
            // the table is either Item/Value rows or one row of fields
            if (t.Col("Item") >= 0) t.Set(t.Upsert("Item", field), "Value", Value);
            else t.Set(t.Rows.Count == 0 ? t.NewRow() : t.Rows[0], field, Value);
            M.Touch();
            return 0;
        }

        /// <summary>The preference's value in the code's table; 1 when the table or the field has none.</summary>
        public int GetPreference(int Item, ref double Value)
        {
            string field;
            var t = M.Table(cDesignConcrete.Prefix + _code);
            if (t == null || !PreferenceItems.TryGetValue(Item, out field)) return 1;
            string text = t.Col("Item") >= 0 ? t.Rows.Where(r => t.Get(r, "Item") == field).Select(r => t.Get(r, "Value")).FirstOrDefault()
                : t.Rows.Count > 0 ? t.Get(t.Rows[0], field) : null;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, ModelStore.CI, out Value) ? 0 : 1;
        }
    }
}
