// Stand-in for the ETABS API: cLoadPatterns, on "Load Pattern Definitions" (Name, Is Auto Load, Type, Self Weight Multiplier, Auto Load).
using System;
using System.Linq;

namespace ETABSv1
{
    /// <summary>
    /// Unlike ETABS, no program is involved: patterns are only rows of an in-memory table, and Add
    /// with AddAnalysisCase makes its linear static case of the same name, scaling that pattern by
    /// 1, through this stub's own load case classes.
    /// </summary>
    public class cLoadPatterns
    {
        readonly cSapModel _sap;
        internal cLoadPatterns(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        internal static string TypeText(eLoadPatternType t)
        {
            switch (t)
            {
                case eLoadPatternType.Dead: return "Dead";
                case eLoadPatternType.SuperDead: return "Super Dead";
                case eLoadPatternType.Live: return "Live";
                case eLoadPatternType.ReduceLive: return "Reducible Live";
                case eLoadPatternType.Quake: return "Seismic";
                case eLoadPatternType.Wind: return "Wind";
                case eLoadPatternType.Snow: return "Snow";
                case eLoadPatternType.Rooflive: return "Roof Live";
                case eLoadPatternType.Notional: return "Notional";
                case eLoadPatternType.PatternLive: return "Pattern Live";
                case eLoadPatternType.Construction: return "Construction";
                case eLoadPatternType.Temperature: return "Temperature";
                case eLoadPatternType.QuakeDrift: return "Seismic (Drift)";
                case eLoadPatternType.WindDrift: return "Wind (Drift)";
                case eLoadPatternType.HorizontalEarthPressure: return "Horizontal Earth Pressure";
                case eLoadPatternType.Other: return "Other";
                default: return t.ToString();
            }
        }

        internal static eLoadPatternType ParseType(string s)
        {
            string k = TableData.Norm(s);
            foreach (eLoadPatternType t in Enum.GetValues(typeof(eLoadPatternType)))
                if (TableData.Norm(TypeText(t)) == k || TableData.Norm(t.ToString()) == k) return t;
            if (k == "quake") return eLoadPatternType.Quake;
            return eLoadPatternType.Other;
        }

        /// <summary>Adds a load pattern; with AddAnalysisCase also a linear static case of the same name. Nonzero when the name exists.</summary>
        public int Add(string Name, eLoadPatternType MyType, double SelfWTMultiplier = 0, bool AddAnalysisCase = true)
        {
            if (string.IsNullOrWhiteSpace(Name)) return 1;
            var t = M.Table(Schema.LoadPatterns, true);
            if (t.Find("Name", Name) != null) return 1;
            var r = t.Upsert("Name", Name);
            t.Set(r, "Is Auto Load", "No");
            t.Set(r, "Type", TypeText(MyType));
            t.Set(r, "Self Weight Multiplier", SelfWTMultiplier);
            if (AddAnalysisCase)
            {
                var sl = _sap.LoadCases.StaticLinear;
                sl.SetCase(Name);
                string[] lt = { "Load" }, ln = { Name }; double[] sf = { 1 };
                sl.SetLoads(Name, 1, ref lt, ref ln, ref sf);
            }
            M.Touch();
            return 0;
        }

        public int GetNameList(ref int NumberNames, ref string[] MyName)
        {
            var t = M.Table(Schema.LoadPatterns);
            MyName = t == null ? new string[0] : t.Rows.Select(r => t.Get(r, "Name")).Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetLoadType(string Name, ref eLoadPatternType MyType)
        {
            var t = M.Table(Schema.LoadPatterns);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            MyType = ParseType(t.Get(r, "Type"));
            return 0;
        }

        public int GetSelfWTMultiplier(string Name, ref double SelfWTMultiplier)
        {
            var t = M.Table(Schema.LoadPatterns);
            var r = t == null ? null : t.Find("Name", Name);
            if (r == null) return 1;
            SelfWTMultiplier = t.Num(r, "Self Weight Multiplier", "SelfWtMult");
            return 0;
        }
    
        /// <summary>Removes a pattern (and its auto-seismic rows); nonzero when there is no such pattern.</summary>
        public int Delete(string Name)
        {
            var t = M.Table(Schema.LoadPatterns);
            if (t == null || t.RemoveWhere(new[] { "Name" }, new[] { Name }) == 0) return 1;
            foreach (var a in M.TablesStartingWith("Load Pattern Definitions - Auto").ToList()) a.RemoveWhere(new[] { "Name" }, new[] { Name });
            M.Touch();
            return 0;
        }
}
}
