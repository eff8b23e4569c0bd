/*
 * Run turns a layered DXF into a saved ETABS steel model. It checks the drawing path and its S-
 * layers, then parses the sheets. It reads the 2800 seismic parameters and the model options from
 * the form, falling back to SteelModelOptions defaults. SteelModelBuilder.Build runs first because
 * SteelAnalysisSetup.Configure needs the story names, roof story and height it reports. The model
 * is saved only after the analysis setup, and the result's Values carry the path, base story,
 * height and rho factors to later steps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ساخت مدل فولادی در ایتبس از نقشهٔ لایه‌بندی‌شده (DXF): اسکلت، بارها و آماده‌سازیِ تحلیلِ ۲۸۰۰.
/// </summary>
public class SteelAutoModelControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Surrounding quotes from a pasted path are stripped; an empty or missing path fails
        // before anything touches ETABS.
        string drawing = ctx.GetText("ArchDrawing", "").Trim().Trim('"');
        if (drawing.Length == 0 || !File.Exists(drawing))
            return ControlResult.Failed("نقشهٔ DXF ِ سازه انتخاب نشده یا پیدا نشد: " + drawing);
        var dxf = DxfFile.Read(drawing);
        if (!SteelLayerParser.HasStructuralLayers(dxf))
            return ControlResult.Failed("در نقشه هیچ ستون، تیر، مهاربند یا دالی روی لایه‌های S-* پیدا نشد (S-COL، S-BEAM-…، S-BRACE، S-SLAB).");
        var sheets = SteelLayerParser.Parse(dxf, ctx.Log);
        if (sheets.Count == 0) return ControlResult.Failed("لایه‌های سازه در نقشه هست ولی شیتی با ستون، تیر یا دال خوانده نشد.");

        // Read before the options so SystemX and SystemY can be copied from it.
        var seismic = SteelStandard2800.FromForm(ctx);
        // A default instance supplies each fallback, so a key absent from the form keeps the
        // builder's default; the int casts truncate, so 3.7 stories gives 3.
        var d = new SteelModelOptions();
        var opt = new SteelModelOptions
        {
            StoryCount = (int)ctx.GetNumber("StoryCount", d.StoryCount),
            FloorSystem = ctx.GetText("FloorSystem", d.FloorSystem),
            SecondaryBeamSpacing = ctx.GetNumber("SecondaryBeamSpacing", d.SecondaryBeamSpacing),
            SecondaryBeamDirection = ctx.GetText("SecondaryBeamDirection", d.SecondaryBeamDirection),
            Occupancy = ctx.GetText("Occupancy", d.Occupancy),
            SnowZone = (int)ctx.GetNumber("SnowZone", d.SnowZone),
            DeadFloorLoad = ctx.GetNumber("DeadFloorLoad", d.DeadFloorLoad),
            PartitionLoad = ctx.GetNumber("PartitionLoad", d.PartitionLoad),
            CladdingLoad = ctx.GetNumber("CladdingLoad", d.CladdingLoad),
            RoofDeadLoad = ctx.GetNumber("RoofDeadLoad", d.RoofDeadLoad),
            SystemX = seismic.SystemX, SystemY = seismic.SystemY,
            SteelGradeColumns = ctx.GetText("SteelGradeColumns", d.SteelGradeColumns),
            SteelGradeBeams = ctx.GetText("SteelGradeBeams", d.SteelGradeBeams),
            ColumnSectionFamily = ctx.GetText("ColumnSectionFamily", d.ColumnSectionFamily),
            BraceConfig = ctx.GetText("BraceConfig", d.BraceConfig),
            EbfLinkLengthM = ctx.GetNumber("EbfLinkLengthM", d.EbfLinkLengthM),
        };
        var sap = (cSapModel)ctx.Etabs.SapModel;
        var stats = SteelModelBuilder.Build(sap, sheets, opt, ctx.Log);

        // Builder warnings make the result not pass but do not stop it: the model is still
        // configured, saved and reported, with each warning added as a message.
        var result = new ControlResult { Passed = stats.Warnings.Count == 0 };
        var table = new ResultTable("آماده‌سازیِ تحلیلِ فولادی", "مورد", "مقدار", "مرجع");
        // Story count and roof name come from what was actually built, not from the form;
        // Configure fills table with its rows and returns the rho values stored below.
        var r = SteelAnalysisSetup.Configure(sap, new SteelAnalysisOptions
        {
            Seismic = seismic, StoryCount = stats.StoryNames.Count, TopStoryName = stats.RoofStoryName, SnowZone = opt.SnowZone,
            SpectralCombos = !ctx.GetText("SeismicMethod", "").Contains("استاتیکی"),
            Orthogonal = ctx.GetBool("Orthogonal", true), IncludeOmega0Combos = ctx.GetBool("IncludeOmega0Combos", true),
            ApplyDirectAnalysis = ctx.GetBool("ApplyDirectAnalysis", true),
            AsdCombos = ctx.GetBool("AsdCombos", true), ServiceCombos = ctx.GetBool("ServiceCombos", true)
        }, stats.TotalHeightM, ctx.Log, table);

        // Keeps ASCII letters and digits plus '-' and '_' (&& binds before ||), so "برج A-1"
        // becomes "A-1"; a name left empty falls back to SteelModel.
        string name = new string(ctx.GetText("ProjectName", "").Where(ch => char.IsLetterOrDigit(ch) && ch < 128 || ch == '-' || ch == '_').ToArray());
        string path = Path.Combine(ctx.OutputFolder ?? Path.GetTempPath(), (name.Length > 0 ? name : "SteelModel") + ".EDB");
        // The ETABS API returns 0 on success; on failure the result carries only the message, and
        // the built tables are dropped.
        if (sap.File.Save(path) != 0) return ControlResult.Failed("ذخیرهٔ مدلِ فولادی نشد: " + path);

        var built = new ResultTable("مدلِ فولادی", "طبقه", "ستون", "تیرِ اصلی (صلب/مفصلی)", "تیرِ فرعی", "مهاربند", "دیوارِ برشی", "دال", "بازشو");
        // The main-beam cell reads like "12 (8/4)": total, then moment over pinned.
        built.AddRow(stats.StoryNames.Count, stats.ColumnsCreated, stats.MainBeamsCreated + " (" + stats.MomentBeamsCount + "/" + stats.PinnedMainBeamsCount + ")",
            stats.SecondaryBeamsCreated, stats.BracesCreated, stats.WallsCreated, stats.SlabsCreated, stats.VoidsCreated);
        result.AddTable(built);
        result.AddTable(table);
        foreach (var w in stats.Warnings) result.AddMessage(w);
        result.Summary = string.Format(CultureInfo.InvariantCulture, "مدلِ فولادی ساخته شد — {0} طبقه (H = {1:0.00} m)، {2} ستون، {3} تیر، {4} مهاربند: {5}",
            stats.StoryNames.Count, stats.TotalHeightM, stats.ColumnsCreated, stats.MainBeamsCreated + stats.SecondaryBeamsCreated, stats.BracesCreated, path);
        // Later steps read these keys, so renaming one breaks them; the height is rounded to two
        // decimals.
        result.Set("ModelPath", path);
        result.Set("BaseStoryName", stats.BaseStoryName);
        result.Set("BuildingHeightMeters", Math.Round(stats.TotalHeightM, 2));
        result.Set("RhoX", r.RhoX);
        result.Set("RhoY", r.RhoY);
        return result;
    }
}
