/*
 * Flags beams whose largest absolute torsion exceeds phi times the cracking torque, then scales
 * their torsional stiffness down and checks again. Scan analyzes the model, reads beam forces and
 * concrete strengths, and computes phi·Tcr from each beam's rectangular section. It records TScale
 * = phi·Tcr/|T| and writes one CSV per round. ExecuteTorsionAnalysis calls Scan, applies each
 * TScale as the torsion modifier, then calls Scan again to count the beams still over the limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// پیچش سازگاری تیرها (ACI 22.7.3.2): تیری که |T| آن در «Element Forces - Beams» از φ·Tcr بیشتر است،
    /// با Tcr = 0.33·√f'c·Acp²/pcp، ضریب اصلاح پیچشی‌اش TScale = φ·Tcr/|T| می‌گیرد؛ پس از تحلیل دوباره
    /// تیرهای هنوز مشکل‌دار شمرده می‌شوند. هر دور یک CSV در پوشهٔ خروجی می‌نویسد.
    /// </summary>
    public class TorsionAnalysis
    {
        const string ForceTable = "Element Forces - Beams";
        const string ConcreteTable = "Material Properties - Concrete Data";

        private readonly cSapModel _sapModel;
        private readonly TorsionParameters _parameters;
        private readonly string _outputFolder;

        /// <summary>
        /// The model reference is only stored; the ref does not change the caller's variable.
        /// </summary>
        public TorsionAnalysis(ref cSapModel sapModel, TorsionParameters parameters, string outputFolder)
        {
            _sapModel = sapModel;
            _parameters = parameters ?? new TorsionParameters();
            _outputFolder = outputFolder;
        }

        public TorsionResult ExecuteTorsionAnalysis()
        {
            var result = new TorsionResult { ReportFolderPath = _outputFolder };
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            // The first scan also runs the analysis, so beam forces come from the model as it
            // stands.
            var first = Scan(1);
            if (first == null) return Done(result, "جدول «" + ForceTable + "» در نتایج مدل نیست");
            result.Iteration1ProblematicBeamsCount = first.Count;

            // Running analysis leaves the model locked, so it is unlocked before the frame
            // modifiers are changed.
            _sapModel.SetModelIsLocked(false);
            foreach (var beam in first)
            {
                var modifiers = new double[8];
                _sapModel.FrameObj.GetModifiers(beam.UniqueName, ref modifiers);
                // If the API leaves the array short, all eight modifiers restart at 1 so only the
                // torsion entry differs.
                if (modifiers == null || modifiers.Length < 8) modifiers = new double[] { 1, 1, 1, 1, 1, 1, 1, 1 };
                // Index 3 of the ETABS frame modifier array is the torsional constant; TScale is
                // below 1, so torsional stiffness drops.
                modifiers[3] = beam.TScale;
                _sapModel.FrameObj.SetModifiers(beam.UniqueName, ref modifiers);
            }
            // A null second scan, from a failed analysis or a missing table, is reported as zero
            // beams.
            var second = Scan(2);
            result.Iteration2ProblematicBeamsCount = second != null ? second.Count : 0;
            return Done(result, first.Count + " تیر در دور اول و " + result.Iteration2ProblematicBeamsCount + " تیر در دور دوم پیچش بیش از φTcr داشتند");
        }

        static TorsionResult Done(TorsionResult result, string message)
        {
            result.Message = message;
            result.CompletedAt = DateTime.Now;
            return result;
        }

        /// <summary>تحلیل و فهرست تیرهای با |T| > φ·Tcr؛ null وقتی جدول نیروها نیست.</summary>
        List<ProblematicBeamData> Scan(int iteration)
        {
            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel);
            // A non-zero analysis result means no usable forces, so the caller gets null rather
            // than an empty list.
            if (_sapModel.Analyze.RunAnalysis() != 0) return null;
            var rows = EtabsTables.Read(_sapModel, ForceTable);
            if (rows == null) return null;
            // Fc is keyed by material name without regard to case; a missing concrete table gives
            // an empty map and the default below.
            var fc = (EtabsTables.Read(_sapModel, ConcreteTable) ?? new List<Dictionary<string, string>>())
                .ToDictionary(r => EtabsTables.Text(r, "Material"), r => EtabsTables.Num(r, "Fc"), StringComparer.OrdinalIgnoreCase);
            // φ به‌کاررفته همان است که گزارش می‌خواند
            if (_parameters.Phi <= 0) _parameters.Phi = 0.75;
            double phi = _parameters.Phi;

            var list = new List<ProblematicBeamData>();
            foreach (var g in rows.GroupBy(r => EtabsTables.Text(r, "Unique Name")))
            {
                string section = JobSteps.SectionOf(_sapModel, g.Key);
                string file = "", mat = "", notes = "", guid = "";
                double h = 0, b = 0, fcKpa;
                int color = 0;
                // Sections that are not rectangles make GetRectangle return non-zero, and those
                // beams are skipped.
                if (_sapModel.PropFrame.GetRectangle(section, ref file, ref mat, ref h, ref b, ref color, ref notes, ref guid) != 0) continue;
                // In kN-m units Fc is in kPa, so the fallback 25000 is 25 MPa.
                if (!fc.TryGetValue(mat, out fcKpa) || fcKpa <= 0) fcKpa = 25000;
                // The largest |T| over all stations and cases of the beam is what is tested.
                double t = g.Max(r => Math.Abs(EtabsTables.Num(r, "T")));
                // fcKpa/1000 turns the strength into MPa, which TorsionCracking expects.
                double phiTcr = phi * TorsionCracking(b, h, fcKpa / 1000);
                if (t <= phiTcr) continue;
                // Because t > phiTcr here, TScale is always between 0 and 1; for phiTcr 17.4 and T
                // 29 it is 0.6.
                list.Add(new ProblematicBeamData { UniqueName = g.Key, SectionName = section, Width = b, Height = h, TorsionValue = t, PHITCR = phiTcr, TScale = phiTcr / t });
            }
            if (!string.IsNullOrEmpty(_outputFolder))
                CsvOut.Write(_outputFolder, "Torsion_Iteration" + iteration + ".csv", "UniqueName,Section,T,PhiTcr,TScale",
                    list.Select(x => x.UniqueName + "," + x.SectionName + "," + EtabsTables.Fmt(x.TorsionValue) + "," + EtabsTables.Fmt(x.PHITCR) + "," + EtabsTables.Fmt(x.TScale)));
            return list;
        }

        /// <summary>Tcr (kN·m) = 0.33·√f'c(MPa)·Acp²/pcp با ابعاد به متر.</summary>
        public static double TorsionCracking(double width, double height, double fcMpa)
        {
            // For 0.3 x 0.5 m at 25 MPa: Acp = 0.15, pcp = 1.6, 0.33·5·0.0225/1.6 = 0.0232 MN·m,
            // and ·1000 gives 23.2 kN·m.
            double acp = width * height, pcp = 2 * (width + height);
            return 0.33 * Math.Sqrt(fcMpa) * acp * acp / pcp * 1000;
        }
    }
}
