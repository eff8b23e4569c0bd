/*
 * Runs a two-phase check of the wall share in a dual system. Phase 1 reduces wall stiffness,
 * scales the seismic load patterns by the wall share, saves the reduced model under a new name and
 * analyzes it. Phase 2 is meant to run later on the open model. It re-runs analysis, groups the
 * pier design table by story and pier, compares each pier's largest D/C with the limit and
 * collects design error messages. It then writes a CSV into the outputFolder/jobId folder that
 * phase 1 created.
 */
using System;
using System.IO;
using System.Linq;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// کنترل سهم دیوار در سیستم دوگانه. فاز ۱: سختی دیوارها (ترک‌خورده 0.35، وگرنه 0.7)، بار زلزله ضرب در
    /// Wall50Percent، تحلیل و ذخیرهٔ نسخهٔ کاهش‌یافته. فاز ۲: D/C هر پایه از جدول طراحی دیوار در برابر
    /// Wall50Percent و خطاهای طراحی. فایل‌ها در outputFolder/jobId نوشته می‌شوند (پوشه‌ای که Worker فشرده می‌کند).
    /// </summary>
    public class ShearWall50Service
    {
        const string PierTable = "Shear Wall Pier Design Summary - ACI 318-14";

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        private readonly ShearWall50Settings _settings;
        private readonly LoadCaseSettings _loadSettings;
        private readonly string _outputFolder;

        public ShearWall50Service(cSapModel sapModel, ILogger logger, ShearWall50Settings settings, LoadCaseSettings loadSettings, string outputFolder)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new ShearWall50Settings();
            _loadSettings = loadSettings ?? new LoadCaseSettings();
            _outputFolder = outputFolder;
        }

        public ShearWall50Phase1Response ExecutePhase1(string jobId, string filePath)
        {
            var response = new ShearWall50Phase1Response();
            // The model is unlocked first, because the stiffness and load changes below cannot be
            // made on a locked model.
            _sapModel.SetModelIsLocked(false);
            var walls = WallModel.Walls(_sapModel);
            // With no walls the response is returned without Success being set.
            if (walls.Count == 0)
            {
                response.Message = "مدل دیوار برشی ندارد";
                return response;
            }
            response.IsWallCracked = _settings.CalculateCrack;
            response.WallColumnsCount = WallModel.WallColumns(_sapModel, walls).Count;
            // The factor passed is 0.35 when CalculateCrack is on, otherwise 0.7.
            WallModel.SetWallStiffness(_sapModel, walls, response.IsWallCracked ? 0.35 : 0.7);
            // A non-positive share falls back to 0.5 here and is not written back to the settings.
            double share = _settings.Wall50Percent > 0 ? _settings.Wall50Percent : 0.5;
            int scaled = WallModel.ScaleSeismic(_sapModel, share);
            _logger.LogInfo(walls.Count + " دیوار، " + response.WallColumnsCount + " ستون متصل، " + scaled + " الگوی زلزله × " + share);

            // CreateDirectory returns the directory's info, so FullName gives the absolute folder
            // path even when it already existed.
            string folder = Directory.CreateDirectory(Path.Combine(_outputFolder, jobId)).FullName;
            response.SavedFilePath = Path.Combine(folder, Path.GetFileNameWithoutExtension(filePath) + "_Wall50.EDB");
            // The save happens before analysis, so the open model is now the renamed copy; if the
            // save fails, the || short-circuit skips analysis.
            if (_sapModel.File.Save(response.SavedFilePath) != 0 || !JobSteps.AnalyzeAndDesign(_sapModel, _logger))
            {
                response.Message = "ذخیره یا تحلیل مدل کاهش‌یافته ناموفق بود";
                return response;
            }
            response.Success = true;
            response.Message = "فاز ۱ انجام شد؛ دیوارها را در مدل ذخیره‌شده طراحی و فاز ۲ را اجرا کنید";
            return response;
        }

        public ShearWall50Phase2Response ExecutePhase2(string jobId)
        {
            var response = new ShearWall50Phase2Response();
            OutputSelectionHelper.SelectAllCasesAndCombosForOutput(_sapModel, _logger);
            // A non-zero RunAnalysis result gives null rows, so a failed analysis reports the same
            // missing-table message.
            var rows = _sapModel.Analyze.RunAnalysis() == 0 ? EtabsTables.Read(_sapModel, PierTable) : null;
            if (rows == null)
            {
                response.Message = "جدول «" + PierTable + "» در نتایج مدل نیست";
                return response;
            }
            // In this phase a non-positive Wall50Percent becomes 1.0 and is written back to the
            // settings.
            double limit = _settings.Wall50Percent = _settings.Wall50Percent > 0 ? _settings.Wall50Percent : 1.0;
            // Rows are grouped by a Story|Pier key such as "Story3|P1", so each pier on each story
            // gives one result.
            foreach (var g in rows.GroupBy(r => EtabsTables.Text(r, "Story") + "|" + EtabsTables.Text(r, "Pier")))
            {
                var first = g.First();
                // The group's largest D/C is used, so one failing row makes the whole pier fail
                // the check.
                double dc = g.Max(r => EtabsTables.Num(r, "D/C Ratio"));
                response.DCRatioResults.Add(new WallDCRatio { Story = EtabsTables.Text(first, "Story"), PierLabel = EtabsTables.Text(first, "Pier"), DCRatio = dc, IsOK = dc <= limit });
                // Only non-empty messages other than "No Message" count as design errors.
                foreach (var r in g.Where(r => EtabsTables.Text(r, "ErrMsg").Length > 0 && EtabsTables.Text(r, "ErrMsg") != "No Message"))
                    response.DesignErrors.Add(new WallDesignError { Story = EtabsTables.Text(r, "Story"), PierLabel = EtabsTables.Text(r, "Pier"), ErrorMessage = EtabsTables.Text(r, "ErrMsg") });
            }
            // Walls pass only when every pier is within the limit and no design error was found.
            response.AllWallsOK = response.DCRatioResults.All(d => d.IsOK) && response.DesignErrors.Count == 0;
            response.ReportUrl = CsvOut.Write(Path.Combine(_outputFolder, jobId), "Wall50_DC.csv", "Story,Pier,DC,OK",
                response.DCRatioResults.Select(d => d.Story + "," + d.PierLabel + "," + EtabsTables.Fmt(d.DCRatio) + "," + (d.IsOK ? "OK" : "NG")));
            response.Success = true;
            response.Message = response.AllWallsOK ? "همهٔ دیوارها کافی‌اند" : response.DCRatioResults.Count(d => !d.IsOK) + " پایه D/C بیش از حد دارد";
            return response;
        }
    }
}
