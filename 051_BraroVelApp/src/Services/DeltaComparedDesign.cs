/*
 * Holds the outcome of one design as a plain record with public fields and no logic: display
 * strings, a step number, cost and measured figures, a feasibility flag and two file paths. The
 * only constructor takes no arguments, so callers set each field directly.
 */
namespace BraroVel.App.Services
{
            /// <summary>result of one design</summary>
    public class DeltaComparedDesign
    {
        public string Key;
        public string Title;
        public string Badge;
        public string ColorHex;

        public int StepNumber;
        public double CostM;
        public double SuperCostM;
        public double FndCostM;
        public double Steel;
        public double Conc;
        public double Pmm;
        public double Drift;
        public double Scwb;
        public double Js;
        public double Rho;
        public double Tir;
        public double Compact;
        public double Defl;
        public double KgPerM2;

        public bool Feasible;
        /// <summary>
        /// Both paths are plain strings, and nothing in this class checks that the files exist.
        /// </summary>
        public string ChangesCsvPath;
        public string DetailReportPath;

        public DeltaComparedDesign() { }
    }
} // namespace 
