// Stand-in for the ETABS API: cCombo (SapModel.RespCombo), on "Load Combination Definitions" (Name, Type, Is Auto, Load Name, SF; one row per term).
using System;
using System.Linq;

namespace ETABSv1
{
    public class cCombo
    {
        readonly cSapModel _sap;
        internal cCombo(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        static readonly string[] Types = { "Linear Add", "Envelope", "Absolute Add", "SRSS", "Range Add" };

        /// <summary>Adds a combination: 0 Linear Add, 1 Envelope, 2 Absolute Add, 3 SRSS, 4 Range Add. Nonzero when it exists.</summary>
        public int Add(string Name, int ComboType)
        {
            if (string.IsNullOrWhiteSpace(Name) || ComboType < 0 || ComboType >= Types.Length) return 1;
            var t = M.Table(Schema.Combos, true);
            if (t.Find("Name", Name) != null) return 1;
            var r = t.Upsert("Name", Name);
            t.Set(r, "Type", Types[ComboType]);
            t.Set(r, "Is Auto", "No");
            M.Touch();
            return 0;
        }

        /// <summary>Adds or updates the term CName (a case or a combination) with scale factor SF.</summary>
        public int SetCaseList_1(string Name, ref eCNameType CNameType, string CName, int ModeNumber, double SF)
        {
            // CNameType is neither read nor set here, whereas ETABS takes it to tell whether CName
            // is a load case or a combination; GetCaseList_1 instead infers the type by checking
            // whether CName is also a combination name.
            var t = M.Table(Schema.Combos);
            var first = t == null ? null : t.Find("Name", Name);
            if (first == null || string.IsNullOrWhiteSpace(CName)) return 1;
            var rows = t.Where(new[] { "Name" }, new[] { Name }).ToList();
            var r = rows.FirstOrDefault(x => string.Equals(t.Get(x, "Load Name"), CName, StringComparison.OrdinalIgnoreCase))
                ?? rows.FirstOrDefault(x => t.Get(x, "Load Name") == "");
            if (r == null)
            {
                r = t.Fields.Select(f => "").ToList();
                t.Rows.Insert(t.Rows.IndexOf(rows.Last()) + 1, r);
                t.Set(r, "Name", Name);
            }
            t.Set(r, "Load Name", CName);
            t.Set(r, "SF", SF);
            if (ModeNumber > 0) t.Set(r, "Mode", ModeNumber.ToString(ModelStore.CI));
            M.Touch();
            return 0;
        }

        /// <summary>Removes a combination (all its term rows); nonzero when it does not exist.</summary>
        public int Delete(string Name)
        {
            var t = M.Table(Schema.Combos);
            if (t == null || string.IsNullOrWhiteSpace(Name) || t.RemoveWhere(new[] { "Name" }, new[] { Name }) == 0) return 1;
            M.Touch();
            return 0;
        }

        public int SetCaseList(string Name, ref eCNameType CNameType, string CName, double SF)
        {
            return SetCaseList_1(Name, ref CNameType, CName, 0, SF);
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Schema.Combos);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetCaseList(string Name, ref int NumberItems, ref eCNameType[] CNameType, ref string[] CName, ref double[] SF)
        {
            int[] modes = null;
            return GetCaseList_1(Name, ref NumberItems, ref CNameType, ref CName, ref modes, ref SF);
        }

        public int GetCaseList_1(string Name, ref int NumberItems, ref eCNameType[] CNameType, ref string[] CName, ref int[] ModeNumber, ref double[] SF)
        {
            var t = M.Table(Schema.Combos);
            if (t == null || t.Find("Name", Name) == null) return 1;
            var combos = t.Rows.Select(r => t.Get(r, "Name")).ToList();
            var rows = t.Where(new[] { "Name" }, new[] { Name }).Where(r => t.Get(r, "Load Name") != "").ToList();
            NumberItems = rows.Count;
            CName = rows.Select(r => t.Get(r, "Load Name")).ToArray();
            CNameType = CName.Select(c => combos.Contains(c, StringComparer.OrdinalIgnoreCase) ? eCNameType.LoadCombo : eCNameType.LoadCase).ToArray();
            ModeNumber = rows.Select(r => (int)t.Num(r, "Mode")).ToArray();
            SF = rows.Select(r => t.Num(r, "SF")).ToArray();
            return 0;
        }

        public int GetTypeOAPI(string Name, ref int ComboType)
        {
            var t = M.Table(Schema.Combos);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            int i = Array.FindIndex(Types, x => TableData.Norm(x) == TableData.Norm(t.Get(r, "Type")));
            ComboType = i < 0 ? 0 : i;
            return 0;
        }
    }
}
