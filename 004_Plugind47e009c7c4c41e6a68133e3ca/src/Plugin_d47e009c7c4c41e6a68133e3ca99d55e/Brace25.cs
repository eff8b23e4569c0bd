/*
 * Checks that, in a steel dual system, the moment frame alone carries a quarter of the base shear.
 * Brace25Model first reads each direction's dual-system base shear from the detected seismic cases
 * and saves a work copy. It then brings brace stiffness near zero without touching the mass and
 * weight modifiers, re-analyzes, and rescales each seismic case so the frame's base shear matches
 * 25% of the dual value. SteelBrace25Control.Run then repeats analysis and steel design of beams
 * and columns, moving failing members to a next catalog section and cascading columns. At the end
 * it reopens the original model, applies the final sections, saves a copy to the output folder and
 * builds the reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ETABSv1;
using Etabs.Sdk;

namespace Plugin_d47e009c7c4c41e6a68133e3ca99d55e
{
/// <summary>
/// Totals gathered by PrepareWorkModel and copied into the control's result values; AnalysesRun
/// ends at 1 or 2, depending on whether the original model was already locked.
/// </summary>
public class Brace25PrepOutcome
    {
        /// <summary>
        /// Largest absolute X base shear among the X static and spectral cases, read before braces
        /// are softened; 25% of it is the X target.
        /// </summary>
        public double DualShearX { get; set; }
        public double DualShearY { get; set; }
        /// <summary>
        /// Counts each brace handled by the softening loop, whatever the set calls return.
        /// </summary>
        public int BracesRemoved { get; set; }
        /// <summary>
        /// Counts cases whose loads were read and written back with a zero return code; other cases
        /// are not counted.
        /// </summary>
        public int ScaledCases { get; set; }
        public int AnalysesRun { get; set; }
    }
/// <summary>
/// One row per checked beam or column: DCRatio is the largest ratio read, Passed combines that
/// ratio with the error text, and Status is the text shown in the results table.
/// </summary>
public class SteelDesignMemberResult
    {
        public string UniqueName { get; set; }
        public string Label { get; set; }
        public string Story { get; set; }
        public string Section { get; set; }
        public SteelRole Role { get; set; }
        public double DCRatio { get; set; }
        public string Status { get; set; }
        public bool Passed { get; set; }
    }
/// <summary>
/// Helpers for the work model and its steel design; PrepareWorkModel has to run before
/// RunSteelDesignAndRead so that the design sees the scaled cases.
/// </summary>
public static class Brace25Model
{
        // ضرایب بند ۳-۴-۲ آیین‌نامه ۲۸۰۰
        public const double TargetShare = 0.25;
        /// <summary>
        /// The same value is also added to the D/C limit as a tolerance when members are judged
        /// pass or fail.
        /// </summary>
        public const double BraceSoftFactor = 0.0001; // مهاربند فولادی تقریباً بدون سختی
        /// <summary>
        /// Used instead of a real ratio when a case's direction is not dual or its current shear is
        /// below 1e-6, so that case shrinks to almost nothing instead of staying at full size.
        /// </summary>
        public const double OffDirFactor = 0.000001; // ضریب ناچیز برای حالت‌های امتداد غیر دوگانه

        /// <summary>
        /// Order matters: dual shears come from the unmodified model, the model is saved under
        /// workPath before any edit, braces are softened, the model is re-analyzed, and only then
        /// are cases scaled. The scaled cases are not analyzed here; the caller's next RunAnalysis
        /// picks them up.
        /// </summary>
        public static Brace25PrepOutcome PrepareWorkModel(ControlContext ctx, cSapModel sap,
            Dictionary<string, SteelFrameMember> frames, bool dualX, bool dualY, string workPath)
        {
            Brace25PrepOutcome outcome = new Brace25PrepOutcome();

            // ۱) برش پایه سیستم دوگانه در هر امتداد از تحلیل مدل اصلی
            List<string> staticX = new List<string>(), staticY = new List<string>();
            List<string> specX = new List<string>(), specY = new List<string>();
            DetectSeismicCases(sap, staticX, staticY, specX, specY);
            // Names are merged without regard to letter case, so a case found in two lists is read
            // only once from the reactions table.
            List<string> allEq = staticX.Concat(staticY).Concat(specX).Concat(specY).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Analysis runs only when the model is unlocked; a locked model is read as already
            // holding results.
            if (!sap.GetModelIsLocked())
            {
                sap.Analyze.RunAnalysis();
                outcome.AnalysesRun++;
            }
            // All cases and combinations are selected for output first, so the reactions table
            // covers every seismic case.
            SelectAllForOutput(sap);
            Dictionary<string, double[]> shear = ReadBaseShears(ctx, allEq);
            // The larger of the static and spectral maxima is used; e.g. EX at 1200 and SPECX at
            // 950 give DualShearX 1200 and an X target of 300.
            outcome.DualShearX = Math.Max(MaxShear(shear, staticX, true), MaxShear(shear, specX, true));
            outcome.DualShearY = Math.Max(MaxShear(shear, staticY, false), MaxShear(shear, specY, false));
            ctx.Log(string.Format(CultureInfo.InvariantCulture,
                "📊 برش پایه سیستم دوگانه: Vx={0:F0} ، Vy={1:F0} ← هدف ۲۵٪: Vx={2:F0} ، Vy={3:F0}",
                outcome.DualShearX, outcome.DualShearY, outcome.DualShearX * TargetShare, outcome.DualShearY * TargetShare));

            // Unlocking lets the model be edited, and saving under workPath before any change
            // sends the edits below to the work copy rather than to the file Run reopens at the
            // end.
            sap.SetModelIsLocked(false);
            sap.File.Save(workPath);
            ctx.Log("💾 نسخه کاری ذخیره شد: " + workPath);

            // ۲) حذف سختی مهاربندها: ضرایب سختی ~0 ولی جرم و وزن حفظ می‌شود
            foreach (SteelFrameMember brace in frames.Values.Where(f => f.Role == SteelRole.Brace).ToList())
            {
                // Only indices 0 to 5 are overwritten below; indices 6 and 7 keep the values just
                // read from the model.
                double[] mods = new double[8];
                sap.FrameObj.GetModifiers(brace.UniqueName, ref mods);
                mods[0] = BraceSoftFactor; // Area → مساحت موثر سختی محوری
                mods[1] = BraceSoftFactor; // As2
                mods[2] = BraceSoftFactor; // As3
                mods[3] = BraceSoftFactor; // Torsion
                mods[4] = BraceSoftFactor; // I22 → سختی خمشی اطراف محور ۲
                mods[5] = BraceSoftFactor; // I33 → سختی خمشی اطراف محور ۳
                sap.FrameObj.SetModifiers(brace.UniqueName, ref mods);

                // آزادسازی لنگر دو انتها (رفتار مفصلی)
                bool[] n1 = { false, false, false, false, true, true };
                bool[] n2 = { false, false, false, false, true, true };
                double[] cv1 = new double[6], cv2 = new double[6];
                // The true flags sit at the last two of the six end actions (M2 and M3 in the API
                // order P, V2, V3, T, M2, M3) at both ends, and the partial-fixity values in cv1
                // and cv2 stay zero.
                sap.FrameObj.SetReleases(brace.UniqueName, ref n1, ref n2, ref cv1, ref cv2);
                outcome.BracesRemoved++;
            }
            ctx.Log($"🔓 سختی {outcome.BracesRemoved} مهاربند فولادی حذف شد (جرم و وزن حفظ شد).");

            // ۳) تحلیل اصلاح‌شده
            sap.Analyze.RunAnalysis();
            outcome.AnalysesRun++;

            // ۴) برش پایه قاب خمشی در مدل اصلاح‌شده و مقیاس‌دهی انفرادی حالت‌ها به ۲۵٪ برش پایه سیستم دوگانه
            SelectAllForOutput(sap);
            // The analysis just run gives the moment-frame shear with near-stiffless braces; a
            // case with no row in this table reads as 0 and so falls to OffDirFactor.
            Dictionary<string, double[]> shearMod = ReadBaseShears(ctx, allEq);
            // Unlocked again because the case edits below need an editable model.
            sap.SetModelIsLocked(false);

            // حالت‌های طیفی: حالت X به هدف X و حالت Y به هدف Y مقیاس می‌شود؛
            // در امتداد غیر دوگانه ضریب ناچیز اعمال می‌شود
            foreach (string name in specX.Concat(specY))
            {
                // A name found in specX is scaled to the X target; every other name in this loop
                // came from specY.
                bool isX = specX.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                double shearNow = GetShear(shearMod, name, isX);
                double target = isX ? (dualX ? outcome.DualShearX * TargetShare : 0) : (dualY ? outcome.DualShearY * TargetShare : 0);
                // Example: target 300 and softened-model shear 800 give factor 0.375, so a linear
                // re-run yields about 300; with dualX false the target is 0 and the factor becomes
                // 1e-6.
                double factor = (target > 0 && shearNow > 0.000001) ? target / shearNow : OffDirFactor;
                if (ScaleResponseSpectrumCase(sap, name, factor)) outcome.ScaledCases++;
            }
            // بارهای استاتیکی معادل
            foreach (string name in staticX.Concat(staticY))
            {
                // Same rule as the spectral loop, applied to the load-pattern factors of the
                // equivalent static cases.
                bool isX = staticX.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                double shearNow = GetShear(shearMod, name, isX);
                double target = isX ? (dualX ? outcome.DualShearX * TargetShare : 0) : (dualY ? outcome.DualShearY * TargetShare : 0);
                double factor = (target > 0 && shearNow > 0.000001) ? target / shearNow : OffDirFactor;
                if (ScaleStaticLinearCase(sap, name, factor)) outcome.ScaledCases++;
            }
            ctx.Log($"⚖ {outcome.ScaledCases} حالت بار زلزله به ۲۵٪ برش پایه سیستم دوگانه مقیاس شد.");
            return outcome;
        }

        // ضرایب الگوهای بار حالت استاتیکی خطی در ضریب مقیاس ضرب می‌شود
private static bool ScaleStaticLinearCase(cSapModel sap, string caseName, double factor)
        {
            try
            {
                // Each pattern factor is multiplied in place, so 1.0 times 0.375 becomes 0.375;
                // returns false when the read fails, the case has no loads, the write fails or the
                // API throws.
                int n = 0; string[] caseNames = null, patNames = null; double[] forces = null;
                if (sap.LoadCases.StaticLinear.GetLoads(caseName, ref n, ref caseNames, ref patNames, ref forces) != 0 || n == 0)
                    return false;
                for (int i = 0; i < n; i++) forces[i] *= factor;
                return sap.LoadCases.StaticLinear.SetLoads(caseName, n, ref caseNames, ref patNames, ref forces) == 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// Same pattern for spectrum cases: only the scale factors are multiplied, and the other
        /// arrays are written back as read.
        /// </summary>
        private static bool ScaleResponseSpectrumCase(cSapModel sap, string caseName, double factor)
        {
            try
            {
                int n = 0; string[] names = null, funcs = null, csys = null;
                double[] sf = null, ecc = null;
                if (sap.LoadCases.ResponseSpectrum.GetLoads(caseName, ref n, ref names, ref funcs, ref sf, ref csys, ref ecc) != 0 || n == 0)
                    return false;
                for (int i = 0; i < n; i++) sf[i] *= factor;
                return sap.LoadCases.ResponseSpectrum.SetLoads(caseName, n, ref names, ref funcs, ref sf, ref csys, ref ecc) == 0;
            }
            catch { return false; }
        }

        // طراحی فولاد مدل مقیاس‌شده و خواندن نتایج اعضا با نقش و D/C بیشینه هر عضو
        public static List<SteelDesignMemberResult> RunSteelDesignAndRead(ControlContext ctx, cSapModel sap,
            Dictionary<string, SteelFrameMember> frames, HashSet<string> ignoredLabels, double dcLimit)
        {
            // A blank code or one without AISC in it is replaced by AISC 360-16 before design; an
            // AISC code already set stays.
            string steelCode = "";
            sap.DesignSteel.GetCode(ref steelCode);
            if (string.IsNullOrWhiteSpace(steelCode) || !steelCode.ToUpperInvariant().Contains("AISC"))
                sap.DesignSteel.SetCode("AISC 360-16");
            // Design uses the current analysis results, so the caller has to analyze first.
            sap.DesignSteel.StartDesign();

            List<SteelDesignMemberResult> results = new List<SteelDesignMemberResult>();
            // Braces and any other role are skipped, as are members whose label is in
            // ignoredLabels.
            foreach (SteelFrameMember m in frames.Values.Where(f => f.Role == SteelRole.Column || f.Role == SteelRole.Beam)
                .Where(f => !ignoredLabels.Contains(f.Label)).ToList())
            {
                int n = 0;
                string[] names = null, combos = null, errors = null, warnings = null;
                double[] ratios = null, locs = null; int[] ratioTypes = null;
                double maxRatio = 0;
                string error = "OK";
                try
                {
                    // Each summary row carries its own ratio; the loop keeps the largest and the
                    // last non-blank error, e.g. rows 0.72 and 0.95 give 0.95.
                    if (sap.DesignSteel.GetSummaryResults(m.UniqueName, ref n, ref names, ref ratios, ref ratioTypes, ref locs, ref combos, ref errors, ref warnings) == 0 && n > 0 && ratios != null)
                        for (int i = 0; i < n; i++)
                        {
                            if (ratios[i] > maxRatio) maxRatio = ratios[i];
                            if (errors != null && i < errors.Length && !string.IsNullOrWhiteSpace(errors[i])) error = errors[i];
                        }
                    else error = "نتایج طراحی عضو در دسترس نیست";
                }
                catch (Exception ex) { error = "خطا در خواندن نتایج طراحی: " + ex.Message; }

                // With dcLimit 1.0 the limit is 1.0001, so 1.00005 passes and 1.0002 fails; any
                // error text fails the member even when its ratio is low.
                bool passed = maxRatio <= dcLimit + BraceSoftFactor && (error == "OK" || string.IsNullOrWhiteSpace(error));
                // A failed member shows the over-limit text when its ratio exceeds the plain
                // limit, and otherwise the error text.
                results.Add(new SteelDesignMemberResult { UniqueName = m.UniqueName, Label = m.Label, Story = m.Story,
                    Section = m.Section, Role = m.Role, DCRatio = maxRatio,
                    Status = passed ? "قبول" : (maxRatio > dcLimit ? "مردود (D/C > حد مجاز)" : error),
                    Passed = passed });
            }

            // The table fallback runs only when every member read zero; a mix of zero and nonzero
            // ratios keeps the API values.
            if (results.Count > 0 && results.All(r => r.DCRatio == 0))
                ReadFromSummaryTableFallback(ctx, results, dcLimit);
            return results;
        }

        /// <summary>
        /// Matches table rows to results by UniqueName, or by the Frame column when that is blank,
        /// and raises each member's ratio to the largest row value; a matched member's pass state
        /// then comes from the ratio alone and replaces any earlier error status.
        /// </summary>
        private static void ReadFromSummaryTableFallback(ControlContext ctx, List<SteelDesignMemberResult> results, double dcLimit)
        {
            try
            {
                // The first table whose name contains this text is used.
                string tableName = ctx.Etabs.GetTableNames().FirstOrDefault(t => t.IndexOf("Steel Design 1 - Summary Data", StringComparison.OrdinalIgnoreCase) >= 0);
                if (string.IsNullOrEmpty(tableName)) return;
                Table table = ctx.Etabs.GetTable(tableName);
                if (table == null || table.RowCount == 0) return;
                Dictionary<string, SteelDesignMemberResult> result = results.ToDictionary(r => r.UniqueName, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < table.RowCount; i++)
                {
                    string uniqueName = table.Get(i, "UniqueName").Trim();
                    if (string.IsNullOrEmpty(uniqueName)) uniqueName = table.Get(i, "Frame").Trim();
                    SteelDesignMemberResult r;
                    if (!result.TryGetValue(uniqueName, out r)) continue;
                    double ratio = table.GetNumber(i, "Ratio", 0);
                    // PMMRatio is read only when Ratio is missing or not positive.
                    if (ratio <= 0) ratio = table.GetNumber(i, "PMMRatio", 0);
                    if (ratio > r.DCRatio) r.DCRatio = ratio;
                    r.Passed = r.DCRatio <= dcLimit + BraceSoftFactor;
                    r.Status = r.Passed ? "قبول" : "مردود (D/C > حد مجاز)";
                }
            }
            catch (Exception ex)
            {
                // A failed read leaves the members it did not reach unchecked, so they fail with
                // the error text, as a failed API read does.
                foreach (SteelDesignMemberResult r in results.Where(x => x.DCRatio == 0))
                {
                    r.Passed = false;
                    r.Status = "خطا در خواندن نتایج طراحی: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Clears the output selection, then selects every load case and combination; errors are
        /// swallowed, leaving whatever selection was reached.
        /// </summary>
        public static void SelectAllForOutput(cSapModel sap)
        {
            try
            {
                sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
                int nc = 0; string[] cases = null;
                if (sap.LoadCases.GetNameList(ref nc, ref cases) == 0 && cases != null)
                    foreach (string c in cases) sap.Results.Setup.SetCaseSelectedForOutput(c, true);
                int nco = 0; string[] combos = null;
                if (sap.RespCombo.GetNameList(ref nco, ref combos) == 0 && combos != null)
                    foreach (string c in combos) sap.Results.Setup.SetComboSelectedForOutput(c, true);
            }
            catch { }
        }

        // ---------- تشخیص حالت‌های زلزله و قرائت برش پایه ----------
        private static void DetectSeismicCases(cSapModel sap, List<string> staticX, List<string> staticY, List<string> specX, List<string> specY)
        {
            // If the name list can't be read, all four lists stay empty and every later shear
            // reads as 0.
            int n = 0; string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names) != 0 || names == null) return;
            foreach (string name in names)
            {
                eLoadCaseType type = eLoadCaseType.LinearStatic;
                int sub = 0, time = 0, mix = 0;
                eLoadPatternType pat = eLoadPatternType.Other;
                // If the type query throws, type stays LinearStatic, so the case can still be
                // sorted by its name prefix.
                try { sap.LoadCases.GetTypeOAPI_1(name, ref type, ref sub, ref pat, ref time, ref mix); } catch { }
                string up = name.Trim().ToUpperInvariant();
                // Drift cases are skipped by name: anything containing DRIFT or ending in D, such
                // as EXD.
                if (up.Contains("DRIFT") || up.EndsWith("D")) continue;
                // A case is spectral by type or by an SP prefix; direction needs X without Y or
                // the reverse, so SPECX goes to specX and a name with both letters or neither is
                // dropped.
                if (type == eLoadCaseType.ResponseSpectrum || up.StartsWith("SP") || up.StartsWith("SPEC"))
                {
                    if (up.Contains("X") && !up.Contains("Y")) specX.Add(name);
                    else if (up.Contains("Y") && !up.Contains("X")) specY.Add(name);
                }
                else if (type == eLoadCaseType.LinearStatic)
                {
                    // Static cases also need one of these prefixes; EQY+ goes to staticY, while
                    // EXY is dropped.
                    if (up.StartsWith("EX") || up.StartsWith("EY") || up.StartsWith("EQX") || up.StartsWith("EQY"))
                    {
                        if (up.Contains("X") && !up.Contains("Y")) staticX.Add(name);
                        else if (up.Contains("Y") && !up.Contains("X")) staticY.Add(name);
                    }
                }
            }
        }

        // برش پایه جهت‌دار هر حالت: name → [Vx, Vy]
        private static Dictionary<string, double[]> ReadBaseShears(ControlContext ctx, List<string> cases)
        {
            // Keys ignore letter case; a case with no row in the table has no entry.
            Dictionary<string, double[]> map = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            Table table = ctx.Etabs.GetTable("Base Reactions");
            if (table == null || table.RowCount == 0) return map;
            HashSet<string> set = new HashSet<string>(cases, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < table.RowCount; i++)
            {
                string name = table.Get(i, "OutputCase");
                // The case name is read from OutputCase, or from Load Case/Combo when that is
                // empty.
                if (string.IsNullOrEmpty(name)) name = table.Get(i, "Load Case/Combo");
                name = name.Trim();
                if (!set.Contains(name)) continue;
                double fx = Math.Abs(table.GetNumber(i, "FX", 0)), fy = Math.Abs(table.GetNumber(i, "FY", 0));
                double[] cur;
                // A case can have several rows, such as max and min steps; the absolute FX and FY
                // maxima are kept apart, so rows (-500, 20) and (480, 60) give [500, 60].
                if (!map.TryGetValue(name, out cur)) map[name] = new double[] { fx, fy };
                else { cur[0] = Math.Max(cur[0], fx); cur[1] = Math.Max(cur[1], fy); }
            }
            return map;
        }

        /// <summary>
        /// Returns 0 for an empty list or when none of the cases has a row.
        /// </summary>
        private static double MaxShear(Dictionary<string, double[]> map, List<string> cases, bool isX)
        {
            double max = 0;
            foreach (string c in cases) max = Math.Max(max, GetShear(map, c, isX));
            return max;
        }

        private static double GetShear(Dictionary<string, double[]> map, string c, bool isX)
        {
            double[] v;
            // Index 0 holds X and 1 holds Y; a missing case reads as 0.
            return map.TryGetValue(c, out v) ? v[isX ? 0 : 1] : 0;
        }
}

/// <summary>
    /// کنترل ۲۵٪ قاب خمشی در سیستم دوگانه فولادی (بند ۳-۴-۲ آیین‌نامه ۲۸۰۰)
    /// قاب خمشی باید حداقل ۲۵٪ برش پایه جانبی را بدون همکاری اعضای مهاربندی تحمل کند.
    /// بادبندها به‌صورت اعضای بدون سختی (سختی ~۰ با حفظ جرم و وزن) مدل می‌شوند و
    /// مقاطع مردود قاب خمشی طی چند دور ارتقا می‌یابند.
    /// </summary>
    public class SteelBrace25Control : IControl
    {
        /// <summary>
        /// Reads options and returns early when no direction is dual or no brace exists. Otherwise
        /// it prepares the work model, then alternates analysis, design and upgrades until nothing
        /// fails, upgrading is off, the pass cap is reached or no member gets a new section.
        /// </summary>
        public ControlResult Run(ControlContext ctx)
        {
            bool autoUpgrade = ctx.GetBool("AutoUpgrade", true);
            // The value is rounded and held at 1 or more; e.g. 2.6 gives 3 and 0 gives 1.
            int maxIterations = Math.Max(1, (int)Math.Round(ctx.GetNumber("MaxIterations", 5)));
            double dcLimit = ctx.GetNumber("DCRatioLimit", 1.0);
            // A zero or negative limit falls back to 1.0.
            if (dcLimit <= 0) dcLimit = 1.0;
            bool allowNew = ctx.GetBool("AllowNewSections", true);

            string sysX = ctx.GetText("LateralSystemX", "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه");
            string sysY = ctx.GetText("LateralSystemY", "دوگانه: قاب خمشی فولادی ویژه + بادبند همگرا ویژه");
            // A direction counts as dual when its system text contains the dual-system word; the
            // default text does so in both directions.
            bool isDualX = sysX.Contains("دوگانه");
            bool isDualY = sysY.Contains("دوگانه");
            // Labels may be split by commas, semicolons or spaces, and matching ignores letter
            // case.
            HashSet<string> ignored = new HashSet<string>(
                ctx.GetText("IgnoredBeamLabels", "").Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);

            // کنترل ۲۵٪ فقط در سیستم دوگانه و فقط برای قاب خمشی فولادی
            if (!isDualX && !isDualY)
            {
                ControlResult skip = ControlResult.Ok("سیستم لرزه‌بر در هیچ امتدادی دوگانه نیست — کنترل ۲۵٪ قاب خمشی فولادی (بند ۳-۴-۲) موضوعیت ندارد.");
                skip.Values["AnalysesRun"] = 0;
                skip.Values["FailedMembers"] = 0;
                skip.Values["UpgradedMembers"] = 0;
                return skip;
            }

            int runs = 0;
            Dictionary<string, string> upgradedSections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> log = new List<string>();
            // Captured before PrepareWorkModel saves under workPath, so it still names the
            // original file.
            string realModelPath = ctx.Etabs.ModelPath;

            try
            {
                cSapModel sap = (cSapModel)ctx.Etabs.SapModel;
                ctx.Log("🏗 شروع کنترل ۲۵٪ قاب خمشی در سیستم دوگانه فولادی (بند ۳-۴-۲)");
                // This catalog and steelCode come from the original model and serve every upgrade
                // on the work copy.
                Dictionary<string, SteelSectionDef> catalog = SteelCatalog25.Load(sap, out string steelCode);
                Dictionary<string, SteelFrameMember> frames = SteelCatalog25.ReadFrames(sap, catalog);
                // With no brace there is nothing to soften, so the check is reported as not
                // applicable with zero counts.
                if (frames.Values.Count(f => f.Role == SteelRole.Brace) == 0)
                {
                    ControlResult skip = ControlResult.Ok("هیچ مهاربند فولادی در مدل شناسایی نشد — کنترل ۲۵٪ قاب خمشی دوگانه موضوعیت ندارد.");
                    skip.Values["AnalysesRun"] = 0;
                    skip.Values["FailedMembers"] = 0;
                    skip.Values["UpgradedMembers"] = 0;
                    return skip;
                }
                // Falls back to the API's full file name when the context has no path.
                if (string.IsNullOrEmpty(realModelPath)) realModelPath = sap.GetModelFilename(true);

                // مدل کاری جداگانه با سختی ~۰ مهاربندها (مدل اصلی دست نمی‌خورد)
                string workPath = Path.Combine(ctx.OutputFolder, "_BRACE25_work.EDB");
                Brace25PrepOutcome prep =
                    Brace25Model.PrepareWorkModel(ctx, sap, frames, isDualX, isDualY, workPath);
                runs += prep.AnalysesRun;

                List<SteelDesignMemberResult> results = new List<SteelDesignMemberResult>();
                // Without auto upgrade exactly one analyze-and-design pass is made.
                int iterations = autoUpgrade ? maxIterations : 1;
                for (int iter = 1; iter <= iterations; iter++)
                {
                    ctx.Log($"▶ دور {iter}/{iterations}: تحلیل و طراحی قاب خمشی تحت ۲۵٪ بار جانبی...");
                    // Each pass re-analyzes, so the first sees the scaled cases and later passes
                    // see the upgraded sections.
                    sap.Analyze.RunAnalysis();
                    runs++;
                    Brace25Model.SelectAllForOutput(sap);
                    results = Brace25Model.RunSteelDesignAndRead(ctx, sap, frames, ignored, dcLimit);

                    List<SteelDesignMemberResult> failed = results.Where(r => !r.Passed).ToList();
                    ctx.Log($"   نتیجه دور {iter}: {failed.Count} عضو مردود از {results.Count} عضو قاب خمشی.");
                    // The last pass never upgrades, so the results always describe the sections
                    // that were analyzed.
                    if (failed.Count == 0 || !autoUpgrade || iter == iterations) break;

                    // ارتقای مقاطع مردود
                    sap.SetModelIsLocked(false);
                    // The model was unlocked just above so the section assignments are accepted.
                    int upgraded = 0;
                    foreach (SteelDesignMemberResult f in failed)
                    {
                        SteelFrameMember m;
                        // A failed member is skipped when it is unknown, its section is not in the
                        // catalog, no next section exists, or that section can't be ensured.
                        if (!frames.TryGetValue(f.UniqueName, out m)) continue;
                        if (!catalog.TryGetValue(m.Section, out SteelSectionDef cur)) continue;
                        SteelSectionDef next = SteelCatalog25.PickNext(cur, m.Role, catalog, allowNew);
                        if (next == null) continue;
                        if (!SteelCatalog25.EnsureSection(sap, next, steelCode, allowNew)) continue;
                        if (sap.FrameObj.SetSection(m.UniqueName, next.Name, eItemType.Objects) == 0)
                        {
                            log.Add(string.Format(CultureInfo.InvariantCulture, "دور {0} | {1} ({2}, D/C={3:F2}): {4} ← {5}",
                                iter, m.Label, m.Story, f.DCRatio, m.Section, next.Name));
                            // The member and the map change only when the assignment returns 0; a
                            // later upgrade of the same member overwrites its entry, so only the
                            // final section is carried over.
                            m.Section = next.Name;
                            upgradedSections[m.UniqueName] = next.Name;
                            upgraded++;
                        }
                    }

                    // The column cascade runs even when no failed member was upgraded, before the
                    // no-upgrade check ends the loop.
                    int cascade = SteelCatalog25.CascadeColumnsDown(sap, frames, catalog, steelCode, allowNew, upgradedSections);
                    if (cascade > 0) ctx.Log($"   ⬇ سلسله‌مراتب ستون‌ها تا پایه اعمال شد ({cascade} ستون).");
                    if (upgraded == 0)
                    {
                        ctx.Log("⚠ مقطع بزرگ‌تری برای اعضای مردود یافت نشد — پایان ارتقا.");
                        break;
                    }
                }

                // بازگشت به مدل اصلی، انتقال مقاطع ارتقایافته و ذخیره در خروجی
                if (!string.IsNullOrEmpty(realModelPath) && File.Exists(realModelPath))
                {
                    // Reopening the original leaves the work copy on disk; if the path is empty or
                    // the file is absent, the work model stays open and nothing is transferred.
                    sap.File.OpenFile(realModelPath);
                    if (upgradedSections.Count > 0)
                    {
                        sap.SetModelIsLocked(false);
                        // The reopened model's catalog is loaded because sections added on the
                        // work copy may not exist there.
                        Dictionary<string, SteelSectionDef> realCatalog = SteelCatalog25.Load(sap, out string realSteelCode);
                        int changed = 0;
                        foreach (KeyValuePair<string, string> kv in upgradedSections)
                        {
                            if (!catalog.TryGetValue(kv.Value, out SteelSectionDef sec)) continue;
                            if (!realCatalog.ContainsKey(sec.Name) || !realCatalog[sec.Name].ExistsInModel)
                            {
                                // The work-copy catalog entry is flagged absent before
                                // EnsureSection gets the reopened model's steel code.
                                sec.ExistsInModel = false;
                                SteelCatalog25.EnsureSection(sap, sec, realSteelCode, allowNew);
                            }
                            if (sap.FrameObj.SetSection(kv.Key, sec.Name, eItemType.Objects) == 0) changed++;
                        }
                        // Saved under a new name in the output folder, so the file at
                        // realModelPath keeps its sections; nothing is saved when no member was
                        // upgraded.
                        string outPath = Path.Combine(ctx.OutputFolder, "Model_SteelBrace25.EDB");
                        sap.File.Save(outPath);
                        ctx.Log($"💾 {changed} مقطع ارتقایافته به مدل اصلی منتقل و ذخیره شد: {outPath}");
                    }
                }

                // Counts come from the last design pass; e.g. 3 failed members out of 120 make
                // passed false.
                int failedCount = results.Count(r => !r.Passed);
                double maxDc = results.Count > 0 ? results.Max(r => r.DCRatio) : 0;
                bool passed = failedCount == 0;
                string summary = string.Format(CultureInfo.InvariantCulture,
                    "کنترل ۲۵٪ قاب خمشی فولادی {0} — {1} عضو مردود از {2} عضو | بیشینه D/C = {3:F2} | ارتقا: {4} عضو",
                    passed ? "قبول" : "مردود", failedCount, results.Count, maxDc, upgradedSections.Count);

                ControlResult result = new ControlResult { Passed = passed, Summary = summary };
                result.Values["AnalysesRun"] = runs;
                result.Values["FailedMembers"] = failedCount;
                result.Values["UpgradedMembers"] = upgradedSections.Count;
                result.Values["MaxDC"] = maxDc;
                result.Values["BracesSoftened"] = prep.BracesRemoved;
                result.Values["DualBaseShearX"] = prep.DualShearX;
                result.Values["DualBaseShearY"] = prep.DualShearY;

                ResultTable table = new ResultTable { Title = "نتایج طراحی اعضای قاب خمشی تحت ۲۵٪ بار جانبی" };
                table.Columns.AddRange(new[] { "اعضا (Label)", "طبقه", "نقش", "مقطع نهایی", "نسبت D/C", "وضعیت" });
                // Only the 100 highest D/C rows go into the table, largest first; the counts above
                // still use all results.
                foreach (SteelDesignMemberResult m in results.OrderByDescending(x => x.DCRatio).Take(100))
                    table.Rows.Add(new List<string> { m.Label, m.Story, m.Role == SteelRole.Column ? "ستون" : "تیر",
                        m.Section, m.DCRatio.ToString("F3", CultureInfo.InvariantCulture), m.Status });
                result.Tables.Add(table);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("=== گزارش کنترل ۲۵٪ قاب خمشی فولادی (۲۸۰۰ بند ۳-۴-۲) ===");
                sb.AppendLine(summary);
                if (log.Count > 0) { sb.AppendLine("\n--- مقاطع ارتقایافته ---"); foreach (string l in log) sb.AppendLine(l); }
                // The text report is written on every completed run, and the upgrade log is added
                // only when some section changed.
                File.WriteAllText(Path.Combine(ctx.OutputFolder, "SteelBrace25_Report.txt"), sb.ToString(), Encoding.UTF8);

                // The D/C indicator compares against the plain limit, without the 0.0001 tolerance
                // used for pass or fail.
                result.BeginReport()
                    .SetSubtitle("کنترل ۲۵٪ قاب خمشی در سیستم دوگانه فولادی — بند ۳-۴-۲ آیین‌نامه ۲۸۰۰")
                    .SetHeadline(summary, passed ? "pass" : "fail")
                    .Indicator("مهاربندهای حذف‌شده (در مدل کاری)", prep.BracesRemoved.ToString(), null)
                    .Indicator("بیشینه D/C قاب خمشی", maxDc.ToString("F3", CultureInfo.InvariantCulture), maxDc <= dcLimit ? "pass" : "fail")
                    .Indicator("اعضای مردود", failedCount.ToString(), failedCount == 0 ? "pass" : "fail")
                    .Indicator("اعضای ارتقایافته", upgradedSections.Count.ToString(), null)
                    .Section("نتایج اعضای قاب خمشی (مرتب‌شده بر اساس D/C)", 1)
                    .Table(table);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from PrepareWorkModel, gives a failed result with
                // no values; the early skips above return Ok instead.
                ctx.Log("❌ خطا در کنترل ۲۵٪ قاب خمشی فولادی: " + ex.Message);
                return new ControlResult { Passed = false, Summary = "خطا در کنترل ۲۵٪ قاب خمشی فولادی: " + ex.Message };
            }
        }
    }
}
