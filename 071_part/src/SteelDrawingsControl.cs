/*
 * Runs the steel drawing export against an open ETABS model. It reads settings from the form,
 * reads the steel members in N-mm units, gets connection data from a JSON file or synthesizes it,
 * and computes the bill of materials once up front. It then writes each DXF sheet that its setting
 * turns on into one output folder, plus a brace schedule CSV when braces exist and the BOM files
 * when enabled, recording every output in a list. Finally it returns a result with a file table, a
 * weight table and summary values, or a failed result carrying the message of any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// 📐/🏭 کنترل اصلی تولید نقشه‌های اجرایی سازه فولادی (AutoCAD DXF) و لیستوفر:
///  ۱) شیت پلان ستون‌گذاری و کف ستون‌ها
///  ۲) شیت پلان تیرریزی طبقات و بام
///  ۳) شیت تیپ‌بندی ستون‌ها در ارتفاع + نمای قاب‌های مهاربندی
///  ۴) شیت جزئیات اتصالات + لیستوفر و گزارش BOM
///  ۵) مدل سه‌بعدی اجرایی سازه فولادی
/// اطلاعات اتصالات از فایل JSON خوانده می‌شود و در صورت نبود آن به‌صورت خودکار تخمین زده می‌شود.
/// </summary>
public class SteelDrawingsControl : IControl
{
    /// <summary>
    /// Order matters here. Units are set before reading so member geometry comes back in
    /// millimetres and newtons. The BOM is computed before any sheet because sheet 4, the closing
    /// message, tables and totals all use it, even when the BOM setting is off.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        try
        {
            var cfg = SteelDrawingSettings.FromForm(ctx);
            ctx.Log("📐 شروع تولید نقشه‌های اجرایی سازه فولادی (AutoCAD DXF) و لیستوفر...");
            ctx.Log("📋 پروژه: " + cfg.ProjectTitle + " | وزن مخصوص فولاد: " + cfg.SteelDensityKgPerM3.ToString("0", CultureInfo.InvariantCulture) + " kg/m³");

            var model = (ETABSv1.cSapModel)ctx.Etabs.SapModel;
            model.SetPresentUnits(ETABSv1.eUnits.N_mm_C);

            var steel = ModelReader.Read(ctx, model, cfg.SteelDensityKgPerM3);
            // When AllFrames is empty the run fails here, before any folder or file is made.
            if (steel.AllFrames.Count == 0)
                return ControlResult.Failed("هیچ عضو فولادی (ستون، تیر یا مهاربند) در مدل ETABS یافت نشد.");

            ctx.Log("🏗 مدل فولادی خوانده شد: ستون=" + steel.Columns.Count + " (" + steel.ColumnStacks.Count + " ستون در پلان / " + steel.ColumnTypes.Count + " تیپ) | تیر=" +
                steel.Beams.Count + " | مهاربند=" + steel.Braces.Count + " | طبقات=" + steel.Stories.Count);

            // The connection data feeds sheet 1, sheet 4, the 3D model and the BOM. Its
            // LoadedFromJson flag is reported at the end as ConnectionsJsonUsed.
            var conn = ConnectionsJsonReader.LoadOrSynthesize(ctx, steel, cfg);
            var bom = Sheet4DetailsAndBOM.ComputeBOM(steel, conn);

            // پوشه خروجی
            string outDir = ctx.OutputFolder;
            // With no folder given, output goes to a SteelDrawings subfolder beside the model
            // file. When the model path is missing or blank, the subfolder goes under the current
            // directory instead; for example, a model in folder P writes to P\SteelDrawings.
            if (string.IsNullOrWhiteSpace(outDir))
            {
                string model_path = ctx.Etabs != null ? ctx.Etabs.ModelPath : "";
                string baseDir = !string.IsNullOrWhiteSpace(model_path) ? Path.GetDirectoryName(model_path) : Environment.CurrentDirectory;
                outDir = Path.Combine(baseDir, "SteelDrawings");
            }
            if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

            var generated = new List<string[]>();
            // sheetCount counts only the DXF outputs, the 3D model included. The generated list
            // also records the CSV and text files for the result table, each entry holding a sheet
            // code, a title and a file name.
            int sheetCount = 0;

            // --- شیت 1: پلان ستون‌گذاری و کف ستون ---
            if (cfg.GenerateColumnPlan)
            {
                string path1 = Path.Combine(outDir, "01_Steel_Column_BasePlate_Plan.dxf");
                Sheet1ColumnPlan.Generate(path1, steel, conn, cfg);
                sheetCount++;
                generated.Add(new string[] { "S-01", "پلان ستون‌گذاری، آکس‌بندی و کف‌ستون", Path.GetFileName(path1) });
                ctx.Log("✅ شیت ۱ ساخته شد: " + Path.GetFileName(path1));
            }

            // --- شیت 2: پلان تیرریزی طبقات و بام ---
            if (cfg.GenerateFramingPlans)
            {
                string path2 = Path.Combine(outDir, "02_Steel_Framing_Plans.dxf");
                Sheet2FramingPlans.Generate(path2, steel, cfg);
                sheetCount++;
                generated.Add(new string[] { "S-02", "پلان تیرریزی طبقات و بام", Path.GetFileName(path2) });
                ctx.Log("✅ شیت ۲ ساخته شد: " + Path.GetFileName(path2));
            }

            // --- شیت 3: تیپ‌بندی ستون‌ها + نمای مهاربندها ---
            if (cfg.GenerateColumnSchedule)
            {
                string path3 = Path.Combine(outDir, "03_Steel_Column_Schedule_Braces.dxf");
                Sheet3ColumnScheduleBraces.Generate(path3, steel, cfg);
                sheetCount++;
                generated.Add(new string[] { "S-03", "تیپ‌بندی ستون‌ها در ارتفاع و نمای قاب‌های مهاربندی", Path.GetFileName(path3) });
                ctx.Log("✅ شیت ۳ ساخته شد: " + Path.GetFileName(path3));
            }

            // --- شیت 4: جزئیات اتصالات + BOM ---
            if (cfg.GenerateConnectionDetails || cfg.GenerateBOM)
            {
                // Sheet 4 is written when either connection details or the BOM is enabled, and it
                // receives the full BOM in both cases.
                string path4 = Path.Combine(outDir, "04_Steel_Connection_Details_BOM.dxf");
                Sheet4DetailsAndBOM.Generate(path4, steel, conn, bom, cfg);
                sheetCount++;
                generated.Add(new string[] { "S-04", "جزئیات اتصالات فولادی و لیستوفر (BOM)", Path.GetFileName(path4) });
                ctx.Log("✅ شیت ۴ ساخته شد: " + Path.GetFileName(path4));
            }

            // --- شیت 5: مدل سه‌بعدی اجرایی سازه فولادی ---
            if (cfg.Generate3DModel)
            {
                string path5 = Path.Combine(outDir, "05_Steel_3D_Model.dxf");
                // The count returned here is used only in the log line.
                int cutsCount = Sheet5Model3D.Generate(path5, steel, conn, cfg);
                sheetCount++;
                generated.Add(new string[] { "3D", "مدل سه‌بعدی اجرایی سازه (Auto-Coping + گل‌میخ + فونداسیون)", Path.GetFileName(path5) });
                ctx.Log("✅ مدل سه‌بعدی اجرایی ساخته شد: " + Path.GetFileName(path5) + " (تعداد تیرهای برش‌خورده Auto-Cope: " + cutsCount + ")");
            }

            // --- فایل اکسل / CSV مهاربندها ---
            if (steel.Braces.Count > 0)
            {
                // The brace CSV depends only on whether braces exist, not on any setting, and it
                // is not counted as a sheet.
                string pathBraceCsv = Path.Combine(outDir, "Steel_Braces_Schedule.csv");
                Sheet5Model3D.WriteBraceScheduleCsv(pathBraceCsv, steel);
                generated.Add(new string[] { "BR", "فایل اکسل اطلاعات و جدول مهاربندها", Path.GetFileName(pathBraceCsv) });
                ctx.Log("📊 جدول اکسل مهاربندها صادر شد: " + Path.GetFileName(pathBraceCsv));
            }

            // --- فایل‌های BOM ---
            string bomCsv = "";
            // bomCsv stays empty when the BOM is off, so BomCsvPath is reported as an empty
            // string. When the BOM is on, the CSV path and both listed file names are composed
            // here rather than returned by WriteBomFiles, so they must match the names it writes.
            if (cfg.GenerateBOM)
            {
                Sheet4DetailsAndBOM.WriteBomFiles(outDir, bom, steel, cfg);
                bomCsv = Path.Combine(outDir, "Steel_BOM.csv");
                generated.Add(new string[] { "BOM", "فایل اکسل لیستوفر و متره فولاد", "Steel_BOM.csv" });
                generated.Add(new string[] { "BOM", "گزارش متنی برآورد وزن فولاد", "Steel_BOM.txt" });
                ctx.Log("📊 لیستوفر فولاد صادر شد: وزن کل = " + bom.GrandTotalTon.ToString("0.00", CultureInfo.InvariantCulture) + " تن (" + bom.GrandTotalKg.ToString("0", CultureInfo.InvariantCulture) + " kg | " + bom.SteelIntensityKgPerM2.ToString("0.0", CultureInfo.InvariantCulture) + " kg/m²)");
            }

            // The summary quotes the BOM totals even when no BOM files were written, since the BOM
            // was computed regardless.
            string msg = sheetCount + " شیت نقشه اجرایی فولادی (DXF) در پوشه خروجی تولید شد. وزن کل فولاد سازه: " + bom.GrandTotalTon.ToString("0.00", CultureInfo.InvariantCulture) + " تن (" + bom.SteelIntensityKgPerM2.ToString("0.0", CultureInfo.InvariantCulture) + " kg/m²).";
            var result = ControlResult.Ok(msg);

            // جدول نتایج
            var t = new ResultTable("فهرست نقشه‌ها و فایل‌های خروجی", new string[] { "شماره برگه", "عنوان", "نام فایل" });
            foreach (var g in generated) t.AddRow(new object[] { g[0], g[1], g[2] });
            result.AddTable(t);

            var tb = new ResultTable("لیستوفر و برآورد وزن فولاد (BOM)", new string[] { "خانواده", "مقطع", "تعداد", "وزن واحد (kg/m)", "طول کل (m)", "وزن کل (kg)", "وزن (تن)" });
            foreach (var br in bom.Rows)
            {
                // Tonnes are derived per row as kilograms divided by 1000; for example, 2345.6 kg
                // shows as 2.346 in the last column.
                tb.AddRow(new object[] {
                    br.Family,
                    br.SectionName,
                    br.Count.ToString(CultureInfo.InvariantCulture),
                    br.UnitWeightKgPerM.ToString("0.00", CultureInfo.InvariantCulture),
                    br.TotalLengthM.ToString("0.00", CultureInfo.InvariantCulture),
                    br.TotalWeightKg.ToString("0.0", CultureInfo.InvariantCulture),
                    (br.TotalWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)
                });
            }
            // Plate weight has no section, count or length, so it gets its own row with dashes in
            // those columns.
            tb.AddRow(new object[] { "PLATES", "ورق‌های کف‌ستون و اتصالات", "—", "—", "—", bom.PlatesWeightKg.ToString("0.0", CultureInfo.InvariantCulture), (bom.PlatesWeightKg / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) });
            // The total row's count is the number of all members, not a sum of row counts. Its
            // length sums the section rows only, since the plate row carries no length.
            tb.AddRow(new object[] { "جمع کل", "کل فولاد سازه", steel.AllFrames.Count.ToString(CultureInfo.InvariantCulture), "—", bom.Rows.Sum(x => x.TotalLengthM).ToString("0.00", CultureInfo.InvariantCulture), bom.GrandTotalKg.ToString("0.0", CultureInfo.InvariantCulture), bom.GrandTotalTon.ToString("0.000", CultureInfo.InvariantCulture) });
            result.AddTable(tb);

            // These numeric results are rounded separately from the table text: kilograms and
            // intensity to one decimal, tonnes to three.
            result.Set("SheetsGenerated", sheetCount);
            result.Set("TotalSteelWeightKg", Math.Round(bom.GrandTotalKg, 1));
            result.Set("TotalSteelWeightTon", Math.Round(bom.GrandTotalTon, 3));
            result.Set("SteelIntensityKgPerM2", Math.Round(bom.SteelIntensityKgPerM2, 1));
            result.Set("ColumnCount", steel.Columns.Count);
            result.Set("BeamCount", steel.Beams.Count);
            result.Set("BraceCount", steel.Braces.Count);
            result.Set("OutputFolder", outDir);
            result.Set("BomCsvPath", bomCsv);
            result.Set("ConnectionsJsonUsed", conn.LoadedFromJson);

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, whether from ETABS, a sheet writer or file access, ends in a failed
            // result with its message. Files written before the failure stay in the folder.
            ctx.Log("❌ خطا در تولید نقشه‌های سازه فولادی: " + ex.Message);
            return ControlResult.Failed("خطا در تولید نقشه‌های سازه فولادی: " + ex.Message);
        }
    }
}
