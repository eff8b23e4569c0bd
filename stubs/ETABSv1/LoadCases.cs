// Stand-in for the ETABS API: cLoadCases. Every case has a row in "Load Case Definitions - Summary" (Name, Type);
// the per-type tables (Linear Static, Modal Eigen, Response Spectrum) hold their details.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cLoadCases
    {
        readonly cSapModel _sap;
        internal cLoadCases(cSapModel sap)
        {
            _sap = sap;
            StaticLinear = new cCaseStaticLinear(sap);
            ModalEigen = new cCaseModalEigen(sap);
            ResponseSpectrum = new cCaseResponseSpectrum(sap);
        }
        ModelStore M { get { return _sap.Store; } }

        public cCaseStaticLinear StaticLinear { get; private set; }
        public cCaseModalEigen ModalEigen { get; private set; }
        public cCaseResponseSpectrum ResponseSpectrum { get; private set; }

        internal static string TypeText(eLoadCaseType t)
        {
            switch (t)
            {
                case eLoadCaseType.LinearStatic: return "Linear Static";
                case eLoadCaseType.NonlinearStatic: return "Nonlinear Static";
                case eLoadCaseType.Modal: return "Modal - Eigen";
                case eLoadCaseType.ResponseSpectrum: return "Response Spectrum";
                case eLoadCaseType.LinearHistory: return "Linear Modal History";
                case eLoadCaseType.NonlinearHistory: return "Nonlinear Modal History";
                case eLoadCaseType.LinearDynamic: return "Linear Direct Integration History";
                case eLoadCaseType.NonlinearDynamic: return "Nonlinear Direct Integration History";
                case eLoadCaseType.Buckling: return "Buckling";
                case eLoadCaseType.NonlinearStagedConstruction: return "Nonlinear Staged Construction";
                default: return t.ToString();
            }
        }

        internal static eLoadCaseType ParseType(string s)
        {
            string k = TableData.Norm(s);
            if (k.StartsWith("modal")) return eLoadCaseType.Modal;
            foreach (eLoadCaseType t in Enum.GetValues(typeof(eLoadCaseType)))
                if (TableData.Norm(TypeText(t)) == k || TableData.Norm(t.ToString()) == k) return t;
            return eLoadCaseType.LinearStatic;
        }

        /// <summary>Writes the summary row of a case (creating or retyping it).</summary>
        internal void Declare(string name, eLoadCaseType type)
        {
            var t = M.Table(Schema.CasesSummary, true);
            t.Set(t.Upsert("Name", name), "Type", TypeText(type));
            M.Touch();
        }

        /// <summary>All cases with their types: the summary table, plus cases found only in the per-type tables.</summary>
        internal List<KeyValuePair<string, eLoadCaseType>> All()
        {
            var list = new List<KeyValuePair<string, eLoadCaseType>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var s = M.Table(Schema.CasesSummary);
            if (s != null)
                foreach (var r in s.Rows)
                {
                    string n = s.Get(r, "Name");
                    if (n != "" && seen.Add(n)) list.Add(new KeyValuePair<string, eLoadCaseType>(n, ParseType(s.Get(r, "Type"))));
                }
            foreach (var pair in new[] { Tuple.Create(Schema.CasesStatic, eLoadCaseType.LinearStatic), Tuple.Create(Schema.CasesModal, eLoadCaseType.Modal), Tuple.Create(Schema.CasesRS, eLoadCaseType.ResponseSpectrum) })
            {
                var t = M.Table(pair.Item1);
                if (t == null) continue;
                foreach (var r in t.Rows)
                {
                    string n = t.Get(r, "Name");
                    if (n != "" && seen.Add(n)) list.Add(new KeyValuePair<string, eLoadCaseType>(n, pair.Item2));
                }
            }
            return list;
        }

        /// <summary>Case names, all of them or of one type (CaseType 0 = all).</summary>
        public int GetNameList(ref int NumberNames, ref string[] MyName, eLoadCaseType CaseType = (eLoadCaseType)0)
        {
            MyName = All().Where(kv => (int)CaseType == 0 || kv.Value == CaseType).Select(kv => kv.Key).ToArray();
            NumberNames = MyName.Length;
            return 0;
        }

        public int GetTypeOAPI(string Name, ref eLoadCaseType CaseType, ref int SubType)
        {
            // Modal cases always report subtype 1 (Eigen) in this stub, even a Ritz case, which
            // ETABS reports as subtype 2.
            foreach (var kv in All())
                if (string.Equals(kv.Key, Name, StringComparison.OrdinalIgnoreCase)) { CaseType = kv.Value; SubType = kv.Value == eLoadCaseType.Modal ? 1 : 0; return 0; }
            return 1;
        }

        /// <summary>Type, subtype and design type: the load type of the case's first load pattern (static table), else of the pattern of the same name.</summary>
        public int GetTypeOAPI_1(string Name, ref eLoadCaseType CaseType, ref int SubType, ref eLoadPatternType DesignType, ref int DesignTypeOption, ref int Auto)
        {
            if (GetTypeOAPI(Name, ref CaseType, ref SubType) != 0) return 1;
            var st = M.Table(Schema.CasesStatic);
            var r = st == null ? null : st.Find("Name", Name);
            string pat = r != null && st.Has(r, "Load Name") ? st.Get(r, "Load Name") : Name;
            eLoadPatternType t = eLoadPatternType.Other;
            DesignType = _sap.LoadPatterns.GetLoadType(pat, ref t) == 0 ? t : eLoadPatternType.Other;
            DesignTypeOption = 0; Auto = 0;
            return 0;
        }
    
        /// <summary>Removes a case from the summary and the per-type tables; nonzero when there is no such case.</summary>
        public int Delete(string Name)
        {
            int n = 0;
            foreach (var name in new[] { Schema.CasesSummary, Schema.CasesStatic, Schema.CasesModal, Schema.CasesRS })
            {
                var t = M.Table(name);
                if (t != null) n += t.RemoveWhere(new[] { "Name" }, new[] { Name });
            }
            if (n > 0) M.Touch();
            return n > 0 ? 0 : 1;
        }
}
}
