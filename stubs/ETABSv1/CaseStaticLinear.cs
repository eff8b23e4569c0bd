// Stand-in for the ETABS API: cCaseStaticLinear, on "Load Case Definitions - Linear Static" (one row per applied load).
using System;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Keeps linear static cases in a table with one row per applied load; SetLoads stores the type
    /// "Load" as "Load Pattern" and GetLoads maps it back.
    /// </summary>
    public class cCaseStaticLinear
    {
        readonly cSapModel _sap;
        internal cCaseStaticLinear(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        /// <summary>Defines (or resets) a linear static case with no loads.</summary>
        public int SetCase(string Name)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            _sap.LoadCases.Declare(Name, eLoadCaseType.LinearStatic);
            var t = M.Table(Schema.CasesStatic, true);
            // An existing case keeps its loads here, unlike ETABS, which resets an existing case
            // to its defaults.
            if (t.Find("Name", Name) == null) t.Set(t.Upsert("Name", Name), "Mass Source", "Previous");
            return 0;
        }

        /// <summary>Replaces the loads of the case: LoadType "Load" (a load pattern) or "Accel", LoadName, scale factor.</summary>
        public int SetLoads(string Name, int NumberLoads, ref string[] LoadType, ref string[] LoadName, ref double[] SF)
        {
            var t = M.Table(Schema.CasesStatic);
            if (t == null || t.Find("Name", Name) == null) return 1;
            var rows = t.ReplaceRows("Name", Name, Math.Max(1, NumberLoads));
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (i < NumberLoads)
                {
                    string lt = LoadType != null && i < LoadType.Length ? LoadType[i] : "Load";
                    t.Set(r, "Load Type", string.Equals(lt, "Load", StringComparison.OrdinalIgnoreCase) ? "Load Pattern" : lt);
                    t.Set(r, "Load Name", LoadName != null && i < LoadName.Length ? LoadName[i] : "");
                    t.Set(r, "Load SF", SF != null && i < SF.Length ? SF[i] : 1.0);
                }
            }
            M.Touch();
            return 0;
        }

        public int GetLoads(string Name, ref int NumberLoads, ref string[] LoadType, ref string[] LoadName, ref double[] SF)
        {
            var t = M.Table(Schema.CasesStatic);
            if (t == null || t.Find("Name", Name) == null) return 1;
            var rows = t.Where(new[] { "Name" }, new[] { Name }).Where(r => t.Get(r, "Load Name", "LoadName") != "").ToList();
            NumberLoads = rows.Count;
            LoadType = rows.Select(r => t.Get(r, "Load Type", "LoadType").StartsWith("Load", StringComparison.OrdinalIgnoreCase) ? "Load" : t.Get(r, "Load Type", "LoadType")).ToArray();
            LoadName = rows.Select(r => t.Get(r, "Load Name", "LoadName")).ToArray();
            SF = rows.Select(r => t.Num(r, "Load SF", "LoadSF")).ToArray();
            return 0;
        }
    }
}
