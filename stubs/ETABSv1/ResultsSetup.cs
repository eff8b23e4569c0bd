// Stand-in for the ETABS API: cAnalysisResultsSetup (SapModel.Results.Setup): which cases and combinations Results.* report.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ETABSv1
{
    public class cAnalysisResultsSetup
    {
        readonly cSapModel _sap;
        internal cAnalysisResultsSetup(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        // cases and combinations selected for output (Results.* report rows of these only)
        internal readonly HashSet<string> Cases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal bool Selected(string caseOrCombo) { return Cases.Contains(caseOrCombo) || Combos.Contains(caseOrCombo); }

        public int DeselectAllCasesAndCombosForOutput() { Cases.Clear(); Combos.Clear(); return 0; }

        public int SetCaseSelectedForOutput(string Name, bool Selected = true)
        {
            int n = 0; string[] names = null;
            _sap.LoadCases.GetNameList(ref n, ref names);
            if (names == null || !names.Contains(Name, StringComparer.OrdinalIgnoreCase)) return 1;
            if (Selected) Cases.Add(Name); else Cases.Remove(Name);
            return 0;
        }

        public int SetComboSelectedForOutput(string Name, bool Selected = true)
        {
            int n = 0; string[] names = null;
            _sap.RespCombo.GetNameList(ref n, ref names);
            if (names == null || !names.Contains(Name, StringComparer.OrdinalIgnoreCase)) return 1;
            if (Selected) Combos.Add(Name); else Combos.Remove(Name);
            return 0;
        }

        public int GetCaseSelectedForOutput(string Name, ref bool Selected) { Selected = Cases.Contains(Name); return 0; }

        public int GetComboSelectedForOutput(string Name, ref bool Selected) { Selected = Combos.Contains(Name); return 0; }
    }
}
