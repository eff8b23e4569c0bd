using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ETABS.Core.Interfaces;
using ETABS.Models;
using ETABSv1;

namespace ETABS.Core.Services
{
    /// <summary>
    /// آماده‌سازی کنترل برش ستون با Ω₀: Omega0 در ترجیحات طراحی بتن (شمارهٔ ۶)، سطح آرماتور تیرها
    /// در جدول آرماتور تیر 1 m² (تا ظرفیت خمشی تیرها مبنای برش ستون شود)، سپس تحلیل و طراحی.
    /// </summary>
    public class ColumnShearService
    {
        public const int Omega0Preference = 6;
        const string BeamRebarTable = "Frame Section Property Definitions - Concrete Beam Reinforcing";
        static readonly string[] AreaFields = { "Top I-End Area", "Top J-End Area", "Bottom I-End Area", "Bottom J-End Area" };

        private readonly cSapModel _sapModel;
        private readonly ILogger _logger;
        private readonly ColumnShearSettings _settings;
        private readonly string _outputFolder;

        public ColumnShearService(cSapModel sapModel, ILogger logger, ColumnShearSettings settings, string outputFolder)
        {
            _sapModel = sapModel;
            _logger = logger;
            _settings = settings ?? new ColumnShearSettings();
            _outputFolder = outputFolder;
        }

        public ColumnShearResponse Execute(string jobId)
        {
            var start = DateTime.Now;
            var response = new ColumnShearResponse();
            _sapModel.SetPresentUnits(eUnits.kN_m_C);
            _sapModel.SetModelIsLocked(false);

            if (_sapModel.DesignConcrete.ACI318_14.SetPreference(Omega0Preference, _settings.Omega0) == 0) response.Omega0Applied = true;
            else response.Errors.Add("Omega0 تنظیم نشد");

            string[] fields;
            var rows = EtabsTables.ReadForEditing(_sapModel, BeamRebarTable, out fields);
            if (rows == null) response.Errors.Add("جدول «" + BeamRebarTable + "» در مدل نیست");
            else
            {
                foreach (var row in rows)
                {
                    foreach (var f in AreaFields) row[f] = "1";
                    response.ModifiedBeamNames.Add(EtabsTables.Text(row, "Name"));
                }
                response.TotalBeams = rows.Count;
                if (EtabsTables.Write(_sapModel, BeamRebarTable, fields, rows) == 0) response.ModifiedBeams = rows.Count;
                else response.Errors.Add("جدول آرماتور تیرها نوشته نشد");
            }
            response.BeamsWereModified = response.ModifiedBeams > 0;

            if (!JobSteps.AnalyzeAndDesign(_sapModel, _logger)) response.Errors.Add("خطا در تحلیل یا طراحی");
            if (!string.IsNullOrEmpty(_outputFolder))
            {
                Directory.CreateDirectory(_outputFolder);
                _sapModel.File.Save(Path.Combine(_outputFolder, "ColumnShear_" + jobId + ".EDB"));
            }
            response.DurationMinutes = (DateTime.Now - start).TotalMinutes;
            response.Success = response.Omega0Applied && response.Errors.Count == 0;
            response.Message = response.Success
                ? "Ω₀ = " + _settings.Omega0 + " اعمال شد و " + response.ModifiedBeams + " تیر تقویت شد"
                : string.Join("؛ ", response.Errors);
            _logger.LogInfo(response.Message);
            return response;
        }
    }
}
