/*
 * Runs the analysis, reads the Story Drifts table, and builds separate static and dynamic reports
 * of the largest drift for each story, output case and direction. Each drift is compared with a
 * limit that depends on the floor count. Stories listed in IgnoreStory and those below
 * BaseStoryName are left out. AnalysisType chooses the reports: 1 skips static, 2 skips dynamic,
 * and any other value builds both. A tab-separated text report goes to the output folder or the
 * system temp folder, and an analysis failure or a missing table returns through Fail with Success
 * false.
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
    /// کنترل دریفت طبقات (۲۸۰۰ ویرایش ۴ بند ۳-۵-۲): بیشینهٔ دریفت هر طبقه در هر حالت بار دریفت از جدول
    /// «Story Drifts»، با حد 0.025 تا ۵ طبقه و 0.02 برای بیشتر. حالت‌های استاتیکی LinStatic و
    /// دینامیکی LinRespSpec‌اند؛ اگر حالتی با «DRIFT» در نام باشد فقط همان‌ها سنجیده می‌شوند.
    /// </summary>
    public class DriftAnalysisService
    {
        const string DriftTable = "Story Drifts";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;

        public DriftAnalysisService(cSapModel sapModel, ILogger logger)
        {
            _sapModel = sapModel;
            _logger = logger;
        }

        public DriftAnalysisResult Execute(DriftAnalysisParameters parameters)
        {
            // An empty OutputFolder falls back to the temp path, so the report always has a
            // directory to go to.
            string workDir = !string.IsNullOrEmpty(parameters.OutputFolder) ? parameters.OutputFolder : Path.GetTempPath();
            Directory.CreateDirectory(workDir);
            var result = new DriftAnalysisResult { WorkingDirectory = workDir };

            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, _logger);
            if (_sapModel.Analyze.RunAnalysis() != 0)
                return Fail(result, "خطا در اجرای تحلیل");
            var rows = EtabsTables.Read(_sapModel, DriftTable);
            if (rows == null || rows.Count == 0)
                return Fail(result, "جدول «" + DriftTable + "» در نتایج مدل نیست");

            var skipped = SkippedStories(parameters);
            // A non-positive FloorCount is replaced in the caller's own parameters by the number
            // of defined stories, so the caller sees the count that was used.
            if (parameters.FloorCount <= 0) parameters.FloorCount = StoryElevations().Count;
            int floors = parameters.FloorCount;
            double allowable = AllowableRatio(floors);
            _logger.LogInfo("حد مجاز دریفت: " + allowable + " (" + floors + " طبقه)");

            // A report stays null when no row has that case type, and every later loop filters out
            // null reports.
            if (parameters.AnalysisType != 1) result.StaticReport = Check(rows, "LinStatic", allowable, skipped);
            if (parameters.AnalysisType != 2) result.DynamicReport = Check(rows, "LinRespSpec", allowable, skipped);
            // AutoUpgrade only adds a note to each existing report; no section or model data
            // changes.
            if (parameters.AutoUpgrade)
                foreach (var report in new[] { result.StaticReport, result.DynamicReport }.Where(r => r != null))
                    report.UpgradeLog.Add("ارتقای خودکار ستون‌ها در این سرویس انجام نمی‌شود؛ طبقات دارای مشکل در فهرست پیشنهاد آمده‌اند.");

            result.ReportFilePath = WriteText(workDir, result, allowable);
            result.Success = true;
            // Problem stories are counted per report, so a story that fails in both static and
            // dynamic counts twice.
            int problems = new[] { result.StaticReport, result.DynamicReport }.Where(r => r != null).Sum(r => r.ProblematicStories.Count);
            result.Message = problems == 0 ? "دریفت همهٔ طبقات مجاز است" : "دریفت " + problems + " طبقه از حد مجاز بیشتر است";
            return result;
        }

        /// <summary>حد دریفت نسبی: تا ۵ طبقه 0.025، بیشتر 0.02.</summary>
        public static double AllowableRatio(int floorCount)
        {
            // The boundary is inclusive of 5: five floors give 0.025 and six give 0.02.
            return floorCount > 5 ? 0.02 : 0.025;
        }

        DriftAnalysisResult Fail(DriftAnalysisResult result, string message)
        {
            _logger.LogError(message);
            result.Success = false;
            result.Message = message;
            return result;
        }

        static DriftReport Check(List<Dictionary<string, string>> rows, string caseType, double allowable, HashSet<string> skipped)
        {
            // Case type is matched ignoring case against the trimmed "Case Type" text.
            var ofType = rows.Where(r => string.Equals(EtabsTables.Text(r, "Case Type"), caseType, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ofType.Count == 0) return null;
            var driftCases = ofType.Where(r => EtabsTables.Text(r, "Output Case").IndexOf("DRIFT", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // If any case of this type has DRIFT in its name, all other cases of that type are
            // dropped; otherwise every case of the type is checked.
            if (driftCases.Count > 0) ofType = driftCases;

            var report = new DriftReport();
            foreach (var g in ofType.Where(r => !skipped.Contains(EtabsTables.Text(r, "Story")))
                .GroupBy(r => EtabsTables.Text(r, "Story") + "|" + EtabsTables.Text(r, "Output Case") + "|" + EtabsTables.Text(r, "Direction")))
            {
                var first = g.First();
                // The maximum is taken over the group's rows, and a missing or unparsable drift
                // reads as 0. Example: drift 0.022 with limit 0.02 gives ratio 1.1 and HasProblem
                // true; a drift equal to the limit passes.
                double drift = g.Max(r => EtabsTables.Num(r, "Drift"));
                var data = new StoryDriftData
                {
                    StoryName = EtabsTables.Text(first, "Story"),
                    LoadCase = EtabsTables.Text(first, "Output Case"),
                    Direction = EtabsTables.Text(first, "Direction"),
                    MaxDrift = drift,
                    DriftRatio = drift / allowable,
                    HasProblem = drift > allowable
                };
                report.StoryDrifts.Add(data);
                // Each failing story is listed once, even when several cases or directions fail.
                // StoriesNeedingSuggestions receives exactly the same names.
                if (data.HasProblem && !report.ProblematicStories.Contains(data.StoryName))
                {
                    report.ProblematicStories.Add(data.StoryName);
                    report.StoriesNeedingSuggestions.Add(data.StoryName);
                }
            }
            return report;
        }

        /// <summary>طبقات فهرست IgnoreStory و طبقات زیر BaseStoryName.</summary>
        HashSet<string> SkippedStories(DriftAnalysisParameters p)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Comma, Arabic comma and semicolon all separate names, and each name is trimmed; the
            // set ignores case.
            foreach (var s in (p.IgnoreStory ?? "").Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries))
                set.Add(s.Trim());
            var elevations = StoryElevations();
            double baseElevation;
            // A base story name that matches no story adds nothing. Stories strictly lower than
            // the base are skipped, but the base itself is kept.
            if (!string.IsNullOrWhiteSpace(p.BaseStoryName) && elevations.TryGetValue(p.BaseStoryName.Trim(), out baseElevation))
                foreach (var kv in elevations.Where(kv => kv.Value < baseElevation)) set.Add(kv.Key);
            return set;
        }

        Dictionary<string, double> StoryElevations()
        {
            double baseElevation = 0;
            int n = 0;
            string[] names = null, similar = null;
            double[] elevations = null, heights = null, spliceHeight = null;
            bool[] master = null, splice = null;
            int[] color = null;
            _sapModel.Story.GetStories_2(ref baseElevation, ref n, ref names, ref elevations, ref heights, ref master, ref similar, ref splice, ref spliceHeight, ref color);
            var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Keys ignore case, so a user-typed story name matches regardless of capitals; only
            // names and elevations are kept from GetStories_2.
            for (int i = 0; i < n; i++) map[names[i]] = elevations[i];
            return map;
        }

        static string WriteText(string dir, DriftAnalysisResult r, double allowable)
        {
            var sb = new StringBuilder();
            sb.AppendLine("کنترل دریفت — حد مجاز " + allowable);
            foreach (var report in new[] { r.StaticReport, r.DynamicReport }.Where(x => x != null))
                foreach (var d in report.StoryDrifts)
                    sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3:F5}\t{4:F3}\t{5}", d.StoryName, d.LoadCase, d.Direction, d.MaxDrift, d.DriftRatio, d.HasProblem ? "NG" : "OK"));
            string path = Path.Combine(dir, "Drift_Report.txt");
            // Any earlier Drift_Report.txt in the same folder is overwritten.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }
    }
}
