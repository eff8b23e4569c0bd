// Stand-in for the ETABS API: cDesignConcrete. The code in force is the one whose "Concrete Frame Design Preferences - <code>" table the model holds
// (one such table, as ETABS shows only the current code's preferences). StartDesign designs nothing: it makes results readable (see Analyze.cs).
using System;
using System.Linq;

namespace ETABSv1
{
    public class cDesignConcrete
    {
        internal const string Prefix = "Concrete Frame Design Preferences - ";
        readonly cSapModel _sap;
        internal cDesignConcrete(cSapModel sap) { _sap = sap; ACI318_14 = new cDCoACI318(sap, "ACI 318-14"); ACI318_19 = new cDCoACI318(sap, "ACI 318-19"); }
        public cDCoACI318 ACI318_14 { get; }
        public cDCoACI318 ACI318_19 { get; }
        ModelStore M { get { return _sap.Store; } }

        /// <summary>Sets the design code: the model keeps one "Concrete Frame Design Preferences - <code>" table (a fresh one, with default preferences, when the code changes).</summary>
        public int SetCode(string CodeName)
        {
            return M.SetCodeTable(Prefix, CodeName, new[] { "Multi-Response Case Design", "Step-by-Step - All", "Seismic Design Category", "D", "Design System Omega0", "2.5", "Design System Rho", "1", "Design System Sds", "0.5" });
        }

        public int GetCode(ref string CodeName)
        {
            return M.CodeTable(Prefix, ref CodeName);
        }

        /// <summary>Nothing is designed: like Analyze.RunAnalysis, the result tables the model file carries become readable.</summary>
        public int StartDesign()
        {
            return _sap.Analyze.RunAnalysis();
        }
    }
}
