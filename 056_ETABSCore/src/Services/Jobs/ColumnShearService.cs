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
    /// در جدول آرماتور تیر 1 m² (تا ظرفیت خمشی تیرها مبنای برش ستون شود)، سپس تحلیل و طراحی، و در پایان
    /// کنترل طراحی برشی ستون‌ها: TotalBeams ستون‌های کنترل‌شده و ModifiedBeams/ModifiedBeamNames ستون‌هایی که اصلاح لازم دارند.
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
                    foreach (var f in AreaFields) row[f] = "1";
                if (EtabsTables.Write(_sapModel, BeamRebarTable, fields, rows) == 0) response.BeamsWereModified = rows.Count > 0;
                else response.Errors.Add("جدول آرماتور تیرها نوشته نشد");
            }

            if (!JobSteps.AnalyzeAndDesign(_sapModel, _logger)) response.Errors.Add("خطا در تحلیل یا طراحی");
            else CheckColumnShear(response);
            if (!string.IsNullOrEmpty(_outputFolder))
            {
                Directory.CreateDirectory(_outputFolder);
                _sapModel.File.Save(Path.Combine(_outputFolder, "ColumnShear_" + jobId + ".EDB"));
            }
            response.DurationMinutes = (DateTime.Now - start).TotalMinutes;
            response.Success = response.Omega0Applied && response.Errors.Count == 0;
            response.Message = response.Success
                ? "Ω₀ = " + _settings.Omega0 + " اعمال شد؛ برش " + response.TotalBeams + " ستون کنترل شد و " + response.ModifiedBeams + " ستون اصلاح لازم دارد"
                : string.Join("؛ ", response.Errors);
            _logger.LogInfo(response.Message);
            return response;
        }

        /// <summary>
        /// نیاز خاموت از «Concrete Column Design Summary» (بیشینهٔ VMajRebar/VMinRebar هر ستون، mm²/mm) در برابر
        /// خاموت موجود مقطع ستون؛ ستونی که کم دارد یا خطای برش گرفته اصلاح لازم دارد. مقطع غیرمستطیلی کنترل نمی‌شود.
        /// </summary>
        void CheckColumnShear(ColumnShearResponse response)
        {
            string code = "";
            _sapModel.DesignConcrete.GetCode(ref code);
            if (string.IsNullOrEmpty(code)) code = "ACI 318-14";
            string table = "Concrete Column Design Summary - " + code;
            _sapModel.SetPresentUnits(eUnits.N_mm_C);
            var rows = EtabsTables.Read(_sapModel, table);
            if (rows == null || rows.Count == 0 || !rows[0].ContainsKey("VMajRebar") || !rows[0].ContainsKey("VMinRebar"))
            {
                response.Errors.Add("جدول «" + table + "» خوانده نشد یا VMajRebar/VMinRebar ندارد — برش ستون‌ها کنترل نشد");
                return;
            }
            foreach (var column in rows.GroupBy(r => EtabsTables.Text(r, "UniqueName")))
            {
                var provided = ProvidedTies(JobSteps.SectionOf(_sapModel, column.Key));
                if (provided == null) continue;
                response.TotalBeams++;
                // پیام خطای برش در ErrMsg یا Status (جز «No Message»)
                bool error = column.Any(r =>
                {
                    string m = EtabsTables.Text(r, "ErrMsg") + " " + EtabsTables.Text(r, "Status");
                    return m.IndexOf("shear", StringComparison.OrdinalIgnoreCase) >= 0 && m.IndexOf("No Message", StringComparison.OrdinalIgnoreCase) < 0;
                });
                if (error || provided[0] < column.Max(r => EtabsTables.Num(r, "VMajRebar")) - 1e-6
                          || provided[1] < column.Max(r => EtabsTables.Num(r, "VMinRebar")) - 1e-6)
                {
                    response.ModifiedBeams++;
                    response.ModifiedBeamNames.Add(column.Key);
                }
            }
        }

        /// <summary>Av/s خاموت موجود مقطع مستطیلی ستون: {عمده، فرعی} = تعداد ساق × سطح خاموت / گام؛ null برای مقطع دیگر.</summary>
        double[] ProvidedTies(string section)
        {
            string file = "", mat = "", notes = "", guid = "", matL = "", matT = "", bar = "", tie = "";
            double t3 = 0, t2 = 0, cover = 0, spacing = 0, area = 0, dia = 0;
            int color = 0, pattern = 0, confine = 0, nc = 0, n3 = 0, n2 = 0, legs2 = 0, legs3 = 0;
            bool designed = false;
            if (_sapModel.PropFrame.GetRectangle(section, ref file, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) != 0
                || _sapModel.PropFrame.GetRebarColumn(section, ref matL, ref matT, ref pattern, ref confine, ref cover, ref nc, ref n3, ref n2,
                       ref bar, ref tie, ref spacing, ref legs2, ref legs3, ref designed) != 0)
                return null;
            // گام یا خاموت نامعلوم یعنی ظرفیت صفر
            if (spacing <= 0 || _sapModel.PropRebar.GetRebarProps(tie, ref area, ref dia) != 0 || area <= 0) return new double[2];
            return new[] { legs2 * area / spacing, legs3 * area / spacing };
        }
    }
}
