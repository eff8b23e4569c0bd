/*
 * Checks the analytical period in X and Y against 1.25 times the empirical period from building
 * height and lateral system. It then works out the base shear coefficient C and the exponent K
 * from a clamped period and writes them into the user-coefficient seismic patterns. Execute sets
 * kN-m units, fills in a missing height from story elevations, runs the analysis and picks each
 * direction's period from the modal mass table. The model is saved only after the coefficient
 * table is written, and the text report is produced even when that update fails. An analysis
 * failure or a missing modal table ends early through Fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// کنترل دورهٔ تناوب (۲۸۰۰ ویرایش ۴): T تحلیلی از مود غالب هر امتداد، T تجربی از ارتفاع، شرط
    /// T ≥ 1.25·T تجربی، و C = A·B·I/Ru و K با T = max(min(T تحلیلی، 1.25·T تجربی)، T تجربی) که در
    /// الگوهای بار زلزلهٔ «User Coefficient» نوشته می‌شوند.
    /// </summary>
    public class PeriodControlService
    {
        public const double PeriodCap = 1.25;
        const string ModalTable = "Modal Participating Mass Ratios";
        const string CoefficientTable = "Load Pattern Definitions - Auto Seismic - User Coefficient";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;

        public PeriodControlService(cSapModel sapModel, ILogger logger)
        {
            _sapModel = sapModel;
            _logger = logger;
        }

        public PeriodControlResult Execute(PeriodControlParameters parameters)
        {
            var bp = parameters.BuildingParameters ?? new BuildingParameters();
            string workDir = !string.IsNullOrEmpty(parameters.OutputFolder) ? parameters.OutputFolder : Path.GetTempPath();
            Directory.CreateDirectory(workDir);
            var result = new PeriodControlResult { WorkingDirectory = workDir };

            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            // ارتفاع به‌کاررفته در پارامترها می‌ماند تا گزارش همان را نشان دهد
            if (parameters.BuildingHeightMeters <= 0) parameters.BuildingHeightMeters = BuildingHeight();
            // The height used also goes into the result, so the report shows the value the periods
            // were computed from.
            double height = result.BuildingHeight = parameters.BuildingHeightMeters;
            _logger.LogInfo("ارتفاع ساختمان: " + height.ToString("F2") + " m");

            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, _logger);
            if (_sapModel.Analyze.RunAnalysis() != 0)
                return Fail(result, "خطا در اجرای تحلیل");

            var modes = EtabsTables.Read(_sapModel, ModalTable);
            if (modes == null || modes.Count == 0)
                return Fail(result, "جدول «" + ModalTable + "» در نتایج مدل نیست");

            // مود غالب هر امتداد: بیشترین جرم مشارکتی در همان امتداد
            double tx = EtabsTables.Num(modes.OrderByDescending(m => EtabsTables.Num(m, "UX")).First(), "Period");
            double ty = EtabsTables.Num(modes.OrderByDescending(m => EtabsTables.Num(m, "UY")).First(), "Period");
            result.Periods = new PeriodData { Tx = tx, Ty = ty };

            double empX = EmpiricalPeriod(height, bp.LateralSystemX, bp.HasPlanIrregularityX);
            double empY = EmpiricalPeriod(height, bp.LateralSystemY, bp.HasPlanIrregularityY);
            // Example: an empirical 0.8 s gives a 1.0 s limit, and Compare passes only if the
            // analytical period is at least 1.0 s.
            result.LimitPeriods = new PeriodData { Tx = PeriodCap * empX, Ty = PeriodCap * empY };
            result.ComparisonResults["X"] = Compare(tx, result.LimitPeriods.Tx);
            result.ComparisonResults["Y"] = Compare(ty, result.LimitPeriods.Ty);

            // The analytical period is clamped between the empirical value and 1.25 times it. With
            // empX 0.8: tx 1.4 → 1.0, tx 0.9 → 0.9, and tx 0.6 → 0.8.
            double finalX = Math.Max(Math.Min(tx, PeriodCap * empX), empX);
            double finalY = Math.Max(Math.Min(ty, PeriodCap * empY), empY);
            result.RuX = Ru(bp.LateralSystemX);
            result.RuY = Ru(bp.LateralSystemY);
            result.CX = Coefficient(finalX, bp, result.RuX);
            result.CY = Coefficient(finalY, bp, result.RuY);
            result.KX = K(finalX);
            result.KY = K(finalY);
            _logger.LogInfo(string.Format("Tx={0:F3} Ty={1:F3}، T تجربی X={2:F3} Y={3:F3}، CX={4:F4} CY={5:F4}", tx, ty, empX, empY, result.CX, result.CY));

            // && short-circuits, so the model is saved only after a successful table write, and
            // CoefficientsUpdated is true only if both succeed.
            result.CoefficientsUpdated = UpdateCoefficients(result) && _sapModel.File.Save("") == 0;
            result.ReportFilePath = WriteText(workDir, result, empX, empY);
            result.Success = true;
            result.Message = "کنترل دوره تناوب با موفقیت انجام شد";
            return result;
        }

        PeriodControlResult Fail(PeriodControlResult result, string message)
        {
            _logger.LogError(message);
            result.Success = false;
            result.Message = message;
            return result;
        }

        double BuildingHeight()
        {
            double baseElevation = 0;
            int n = 0;
            string[] names = null, similar = null;
            double[] elevations = null, heights = null, spliceHeight = null;
            bool[] master = null, splice = null;
            int[] color = null;
            _sapModel.Story.GetStories_2(ref baseElevation, ref n, ref names, ref elevations, ref heights, ref master, ref similar, ref splice, ref spliceHeight, ref color);
            // Height is the top story elevation minus the base elevation. With no stories it is 0,
            // which then feeds EmpiricalPeriod.
            return n > 0 ? elevations.Max() - baseElevation : 0;
        }

        static ComparisonResult Compare(double actual, double limit)
        {
            return new ComparisonResult
            {
                DifferencePercent = limit > 0 ? (actual - limit) / limit * 100 : 0,
                IsPassed = actual >= limit
            };
        }

        /// <summary>T تجربی (بند ۳-۳-۳-۳): قاب خمشی فولادی 0.08H^0.75، بتنی 0.05H^0.9 (قاب خمشی با میانقاب ×0.8)، واگرا 0.08H^0.75، بقیه 0.05H^0.75.</summary>
        public static double EmpiricalPeriod(double h, LateralSystemType system, bool infill)
        {
            // Example: a concrete moment frame with H = 30 m and no infill gives 0.05·30^0.9 ≈
            // 1.07 s.
            switch (system)
            {
                case LateralSystemType.ConcreteSpecialMomentFrame:
                case LateralSystemType.ConcreteIntermediateMomentFrame:
                case LateralSystemType.ConcreteOrdinaryMomentFrame:
                    return 0.05 * Math.Pow(h, 0.9) * (infill ? 0.8 : 1.0);
                case LateralSystemType.SteelSpecialMomentFrame:
                case LateralSystemType.SteelIntermediateMomentFrame:
                case LateralSystemType.SteelOrdinaryMomentFrame:
                    return 0.08 * Math.Pow(h, 0.75) * (infill ? 0.8 : 1.0);
                case LateralSystemType.SteelEccentricBraced:
                    return 0.08 * Math.Pow(h, 0.75);
                default:
                    // All other systems, including shear walls, concentric braces and dual
                    // systems, use this branch.
                    return 0.05 * Math.Pow(h, 0.75);
            }
        }

        /// <summary>ضریب رفتار Ru هر سیستم.</summary>
        public static double Ru(LateralSystemType system)
        {
            switch (system)
            {
                case LateralSystemType.ConcreteSpecialMomentFrame:
                case LateralSystemType.SteelSpecialMomentFrame:
                case LateralSystemType.SteelEccentricBraced: return 6.5;
                case LateralSystemType.ConcreteIntermediateMomentFrame:
                case LateralSystemType.SteelIntermediateMomentFrame: return 4.5;
                case LateralSystemType.ConcreteOrdinaryMomentFrame: return 3.0;
                case LateralSystemType.SteelOrdinaryMomentFrame:
                case LateralSystemType.SteelConcentricBraced: return 3.5;
                case LateralSystemType.ConcreteSpecialShearWall: return 6.0;
                case LateralSystemType.ConcreteIntermediateShearWall: return 4.5;
                case LateralSystemType.StructuralSteelDual: return 7.0;
                // Any system not listed gets 3.0.
                default: return 3.0;
            }
        }

        /// <summary>C = A·B·I/Ru با B = B1·N (جدول ۲-۴ نوع زمین) و کف 0.12·A·I.</summary>
        public static double Coefficient(double t, BuildingParameters bp, double ru)
        {
            // A و I به‌کاررفته در پارامترها می‌مانند تا گزارش همان را نشان دهد
            double a = bp.DesignAcceleration = bp.DesignAcceleration > 0 ? bp.DesignAcceleration : 0.35;
            double i = bp.ImportanceFactor = bp.ImportanceFactor > 0 ? bp.ImportanceFactor : 1.0;
            double t0, ts, s0, s;
            // Soil types 1, 2 and 4 have their own T0, Ts, S0 and S; any other value, including 3,
            // takes the default row. For type 4, S0 and S also depend on whether A ≥ 0.3.
            switch (bp.SoilType)
            {
                case 1: t0 = 0.1; ts = 0.4; s0 = 1.0; s = 1.5; break;
                case 2: t0 = 0.1; ts = 0.5; s0 = 1.0; s = 1.5; break;
                case 4: t0 = 0.15; ts = 1.0; s0 = a >= 0.3 ? 1.1 : 1.3; s = a >= 0.3 ? 1.75 : 2.25; break;
                default: t0 = 0.15; ts = 0.7; s0 = 1.1; s = 1.75; break;
            }
            // B1 rises linearly from S0 at T = 0 to S+1 at T0, stays at S+1 up to Ts, then falls
            // as Ts/T. Example: soil 2 (S 1.5, Ts 0.5) at T = 1.0 gives 2.5 × 0.5 = 1.25.
            double b1 = t < t0 ? s0 + (s - s0 + 1) * (t / t0) : t > ts ? (s + 1) * (ts / t) : s + 1;
            double n0 = a >= 0.3 ? 0.7 : 0.4;
            // N is 1 up to Ts, rises linearly to 1+n0 at 4 s and stays there. Example: A 0.35 and
            // Ts 0.5 at T = 1.0 gives 0.7/3.5 × 0.5 + 1 = 1.1.
            double n = t < ts ? 1.0 : t > 4 ? 1 + n0 : n0 / (4 - ts) * (t - ts) + 1;
            // Continuing the example with I 1 and Ru 6.5: 0.35 × 1.25 × 1.1 / 6.5 ≈ 0.074, above
            // the 0.12 × 0.35 = 0.042 floor, so C ≈ 0.074.
            return Math.Max(a * b1 * n * i / ru, 0.12 * a * i);
        }

        /// <summary>توان توزیع نیرو: ۱ تا 0.5 ثانیه، ۲ از 2.5 ثانیه، و 0.5T+0.75 میان آن‌ها.</summary>
        public static double K(double t)
        {
            // The formula meets 1 at 0.5 s and 2 at 2.5 s, so K has no jumps; T = 1.0 gives 1.25.
            return t <= 0.5 ? 1.0 : t >= 2.5 ? 2.0 : 0.5 * t + 0.75;
        }

        bool UpdateCoefficients(PeriodControlResult result)
        {
            string[] fields;
            var rows = EtabsTables.ReadForEditing(_sapModel, CoefficientTable, out fields);
            if (rows == null || rows.Count == 0)
            {
                _logger.LogWarning("جدول «" + CoefficientTable + "» در مدل نیست؛ ضرایب نوشته نشد");
                return false;
            }
            foreach (var row in rows)
            {
                // A pattern counts as X when any X flag, eccentric ones included, reads Yes.
                bool x = Yes(row, "X Dir?") || Yes(row, "X Dir Plus Ecc?") || Yes(row, "X Dir Minus Ecc?");
                bool y = Yes(row, "Y Dir?") || Yes(row, "Y Dir Plus Ecc?") || Yes(row, "Y Dir Minus Ecc?");
                // الگوهای دریفت ضریب خود را دارند
                if ((!x && !y) || EtabsTables.Text(row, "Name").IndexOf("DRIFT", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // A pattern flagged in both X and Y receives the X values.
                row["C"] = EtabsTables.Fmt(x ? result.CX : result.CY);
                row["K"] = EtabsTables.Fmt(x ? result.KX : result.KY);
            }
            // Every row goes back, including skipped ones, because Write replaces the whole table.
            return EtabsTables.Write(_sapModel, CoefficientTable, fields, rows) == 0;
        }

        static bool Yes(Dictionary<string, string> row, string field)
        {
            // The flag text is trimmed and compared with "Yes" ignoring case; any other value
            // counts as no.
            return string.Equals(EtabsTables.Text(row, field), "Yes", StringComparison.OrdinalIgnoreCase);
        }

        static string WriteText(string dir, PeriodControlResult r, double empX, double empY)
        {
            var sb = new StringBuilder();
            sb.AppendLine("کنترل دوره تناوب");
            sb.AppendLine(string.Format("H = {0:F2} m", r.BuildingHeight));
            sb.AppendLine(string.Format("T تحلیلی: X = {0:F3}  Y = {1:F3}", r.Periods.Tx, r.Periods.Ty));
            sb.AppendLine(string.Format("T تجربی: X = {0:F3}  Y = {1:F3}", empX, empY));
            sb.AppendLine(string.Format("C: X = {0:F4}  Y = {1:F4}   K: X = {2:F3}  Y = {3:F3}", r.CX, r.CY, r.KX, r.KY));
            string path = Path.Combine(dir, "Period_Report.txt");
            // Any earlier Period_Report.txt in the folder is overwritten.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
