// Stand-in for the ETABS API: cAnalyze. It solves nothing. Results rule: the tables under the model file's "Results"
// are served only while the model is analysed — after RunAnalysis (or Design*.StartDesign), or from the start when
// the file says "Analyzed": true; any edit of the model (or unlocking it) makes them unreadable again until the next run.
using System;
using System.Collections.Generic;

namespace ETABSv1
{
    public class cAnalyze
    {
        readonly cSapModel _sap;
        internal cAnalyze(cSapModel sap) { _sap = sap; }
        ModelStore M { get { return _sap.Store; } }

        readonly Dictionary<string, bool> _runFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"Runs" the analysis: the model must have a file name (as in ETABS); its result tables become readable and the model locks.</summary>
        public int RunAnalysis()
        {
            _sap.Alive();
            if (!M.IsOpen || string.IsNullOrEmpty(M.FilePath)) return 1;
            M.Analyzed = true;
            M.Locked = true;
            return 0;
        }

        public int CreateAnalysisModel() { return M.IsOpen ? 0 : 1; }

        /// <summary>Solver options (kept with the open model, not saved); only the stiffness case means anything here.</summary>
        public int GetSolverOption_3(ref int SolverType, ref int SolverProcessType, ref int NumberParallelRuns, ref int ResponseFileSizeMaxMB,
            ref int NumberAnalysisThreads, ref string StiffCase)
        {
            object v;
            int[] o = M.Options.TryGetValue("SolverOption", out v) ? (int[])v : new int[5];
            SolverType = o[0]; SolverProcessType = o[1]; NumberParallelRuns = o[2]; ResponseFileSizeMaxMB = o[3]; NumberAnalysisThreads = o[4];
            StiffCase = M.Options.TryGetValue("StiffCase", out v) ? (string)v : "";
            return 0;
        }

        public int SetSolverOption_3(int SolverType, int SolverProcessType, int NumberParallelRuns, int ResponseFileSizeMaxMB,
            int NumberAnalysisThreads, string StiffCase = "")
        {
            M.Options["SolverOption"] = new[] { SolverType, SolverProcessType, NumberParallelRuns, ResponseFileSizeMaxMB, NumberAnalysisThreads };
            M.Options["StiffCase"] = StiffCase ?? "";
            return 0;
        }

        public int DeleteResults(string Name, bool All = false) { M.Analyzed = false; M.Locked = false; return 0; }

        public int SetRunCaseFlag(string Name, bool Run, bool All = false)
        {
            if (All) { _runFlags.Clear(); _runFlags["*"] = Run; }
            else _runFlags[Name ?? ""] = Run;
            return 0;
        }

        public int GetRunCaseFlag(ref int NumberItems, ref string[] CaseName, ref bool[] Run)
        {
            int n = 0; string[] names = null;
            _sap.LoadCases.GetNameList(ref n, ref names);
            names = names ?? new string[0];
            bool all;
            if (!_runFlags.TryGetValue("*", out all)) all = true;
            var run = new bool[names.Length];
            for (int i = 0; i < names.Length; i++) { bool r; run[i] = _runFlags.TryGetValue(names[i], out r) ? r : all; }
            NumberItems = names.Length; CaseName = names; Run = run;
            return 0;
        }

        /// <summary>Status per case: 4 = finished (model analysed), 1 = not run.</summary>
        public int GetCaseStatus(ref int NumberItems, ref string[] CaseName, ref int[] Status)
        {
            int n = 0; string[] names = null;
            _sap.LoadCases.GetNameList(ref n, ref names);
            CaseName = names ?? new string[0];
            NumberItems = CaseName.Length;
            Status = new int[CaseName.Length];
            for (int i = 0; i < Status.Length; i++) Status[i] = M.Analyzed ? 4 : 1;
            return 0;
        }
    }
}
