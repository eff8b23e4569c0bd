/*
 * Runs the column shear check on the model open in ETABS and turns the outcome into a
 * ControlResult. Run reads ColumnShearSettings from the form and selects load cases for output. It
 * then unlocks the model and saves a working copy, restores the column framing type and φ, and
 * optionally adjusts the beam reinforcing table. After that it writes Omega0, runs the analysis
 * and starts concrete design before handing the shear check to ColumnShearCheck.Run. That call
 * fills shearRows and the tie and dimension counters. A single ColumnShearResponse carries state
 * across these steps, and the result tables and values are built from it and from shearRows
 * whether the sequence succeeded or stopped on an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// کنترل برش ستون‌های بتنی در قاب خمشی متوسط (استانداردِ ۲۸۰۰ ایران).
/// </summary>
public class ColumnShearControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        // Settings are read before the try block, so an exception from FromForm leaves Run instead
        // of becoming a failed result.
        var settings = ColumnShearSettings.FromForm(ctx);
        var response = new ColumnShearResponse();
        // startTime feeds DurationMinutes on both the success path and the catch path.
        var startTime = DateTime.Now;

        // The counters and rows live outside the try so the result section can report them after a
        // failure; they keep 0 and an empty list unless ColumnShearCheck.Run returned.
        int shearTies = 0;
        int dimensionUp = 0;
        int remaining = 0;
        var shearRows = new List<ShearRow>();

        try
        {
            ctx.Log("کنترل برش ستون - قاب خمشی متوسط");
            ctx.Log("🏛️ سیستم مقاوم لرزه‌ای: " + settings.LateralSystemName);
            ctx.Log("⚙️ Omega0: " + settings.Omega0 + "  ← " + settings.Omega0Source());
            // The warning appears only for a manual Omega0 that differs from the table value, for
            // example a manual 2.5 against a table 3.0 logs the table value as "3.0".
            if (settings.Omega0IsManual
                && settings.Omega0Manual != settings.Omega0FromTable)
            {
                ctx.Log("⚠️ عددِ دستیِ Ω₀ با جدول ۳-۱ نمی‌خواند — جدول برای این سیستم "
                        + settings.Omega0FromTable.ToString("F1") + " می‌دهد");
            }

            // The SapModel exposed by the context is cast to the ETABS API interface that every
            // later step uses.
            cSapModel sap = (cSapModel)ctx.Etabs.SapModel;

            // حالت‌های بار را برای خروجی انتخاب کن.
            LoadCaseSelection.SelectAllForOutput(ctx, sap);

            // The model is unlocked before the working copy is saved and before any overwrite,
            // table edit or preference change is written to it.
            ModelPreparation.Unlock(ctx, sap);
            ModelPreparation.SaveWorkingCopy(ctx, sap, response);

            // برگرداندنِ نوعِ قاب، φ و جدولِ تیرها.
            FramingRestore.Apply(ctx, sap, settings);
            PhiRestore.Apply(ctx, sap);
            // With ModifyBeamReinforcing off, the beam table is left unchanged and
            // BeamsWereModified is recorded as false so later steps and the report can tell.
            if (settings.ModifyBeamReinforcing)
            {
                ctx.Log("📊 مرحله 3: تنظیم موقت جدول Concrete Beam Reinforcing (روی نسخهٔ کاری)...");
                BeamReinforcingTable.Modify(ctx, sap, response);
                response.BeamsWereModified = true;
            }
            else
            {
                ctx.Log("⏭️ مرحله 3: تنظیم جدول تیرها غیرفعال است — فقط کنترل انجام می‌شود");
                response.BeamsWereModified = false;
            }

            // Omega0 ← تحلیل ← طراحی.
            DesignRun.SetOmega0(ctx, sap, settings, response);
            // Omega0 is written before analysis and design so the design uses it; both DesignRun
            // calls only log a non-zero return code, so a failed analysis or design does not stop
            // Run.
            DesignRun.RunAnalysis(ctx, sap);
            DesignRun.StartDesign(ctx, sap);

            // آیا یکی از دو جهت قاب خمشی ویژه است؟
            string yText = ctx.GetText("LateralSystemY", "");
            // The form text is tried first and the raw input second, the same lookup
            // FramingRestore.Apply uses for the Y system.
            if (string.IsNullOrWhiteSpace(yText)) { yText = ctx.InputText("LateralSystemY", ""); }
            // abf is true when either direction maps to framing type 1 or when the raw form text
            // contains one of the special moment frame names. For example, an intermediate X
            // system with Y text "قاب خمشی بتنی ویژه" resolves through ByName to
            // ConcreteSpecialMomentFrame, FramingOf gives 1, and abf becomes true. An unmatched Y
            // name falls back to the X system.
            bool abf = (FramingRestore.FramingOf(settings.LateralSystem) == 1)
                       || (!string.IsNullOrWhiteSpace(yText)
                           && FramingRestore.FramingOf(
                                  LateralSystemCatalog.ByName(yText, settings.LateralSystem)) == 1)
                       || ((ctx.GetText("LateralSystemX", "") ?? "")
                           .Contains("قاب خمشی ویژه"))
                       || ((ctx.GetText("LateralSystemX", "") ?? "")
                           .Contains("قاب خمشی بتنی ویژه"))
                       || ((ctx.GetText("LateralSystemY", "") ?? "")
                           .Contains("قاب خمشی ویژه"));

            // سقفِ ابعادِ هر ستون (ستونی:سانتی‌متر×سانتی‌متر).
            string capsText = ctx.GetText("ColumnDimensionCaps", "");
            // When the text field is empty, the raw input object is converted to a string so caps
            // supplied another way are still parsed.
            if (string.IsNullOrWhiteSpace(capsText)
                && ctx.Input("ColumnDimensionCaps") != null)
            {
                capsText = Convert.ToString(ctx.Input("ColumnDimensionCaps"));
            }
            // Parse returns an empty set for blank or unparseable text, so a Count of 0 means no
            // column is capped and nothing is logged.
            var dimensionCaps = DimensionCaps.Parse(capsText);
            if (dimensionCaps.Count > 0)
            {
                ctx.Log("📏 سقفِ ابعادیِ کاربر برای "
                        + dimensionCaps.Count + " ستون");
            }
            // The return value is used below as the number of columns still failing in shear, and
            // the two out values count tie changes and dimension increases.
            remaining = ColumnShearCheck.Run(
                ctx, sap, abf, 3,
                dimensionCaps, shearRows, out shearTies, out dimensionUp);

            // The final save comes after the shear check so the saved model holds its changes.
            ModelPreparation.SaveFinal(ctx, sap, response);

            // Duration is measured before the report is written so the report can include it.
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
            response.ReportFilePath = TextReport.Save(
                ctx, settings, response, shearRows, shearTies, dimensionUp, remaining);

            response.Success = true;
            response.Message = "کنترل برش ستون با موفقیت انجام شد";

            ctx.Log("✅ کنترل با موفقیت انجام شد");
            ctx.Log("⏱️ مدت زمان: " + response.DurationMinutes.ToString("F2") + " دقیقه");
            ctx.Log("📊 تیرها: " + response.ModifiedBeams + "/" + response.TotalBeams);
            ctx.Log("⚙️ Omega0: " + settings.Omega0);
        }
        catch (Exception ex)
        {
            // The message is also added to Errors so it reaches the result messages below.
            ctx.Log("❌ خطا در کنترل برش ستون: " + ex.Message);

            response.Success = false;
            response.Message = ex.Message;
            response.Errors.Add(ex.Message);
            response.DurationMinutes = (DateTime.Now - startTime).TotalMinutes;
        }

        // Every entry in Errors is copied into the result, including non-fatal ones such as an
        // Omega0 failure from SetOmega0, even when Success is true.
        ControlResult result = response.Success
            ? ControlResult.Ok(response.Message)
            : ControlResult.Failed(response.Message);

        foreach (string error in response.Errors)
        {
            result.AddMessage(error);
        }

        // Rows come from response.ModifiedBeamNames and are numbered from 1; a null name is shown
        // as empty.
        var beamTable = new ResultTable(
            "ستون‌های اصلاح‌شده",
            new string[] { "ردیف", "نام ستون" });
        int rowIndex = 1;
        foreach (string beamName in response.ModifiedBeamNames)
        {
            beamTable.AddRow(new object[] { rowIndex.ToString(), beamName ?? "" });
            rowIndex++;
        }
        result.AddTable(beamTable);

        result.Set("Omega0", settings.Omega0);
        result.Set("Omega0FromTable", settings.Omega0FromTable);
        result.Set("LateralSystem", settings.LateralSystemName);
        result.Set("TotalBeams", response.TotalBeams);
        result.Set("ModifiedBeams", response.ModifiedBeams);
        // WorkingModelPath is added only when a working copy path was recorded.
        if (!string.IsNullOrEmpty(response.WorkingModelPath))
        {
            result.Set("WorkingModelPath", response.WorkingModelPath);
        }

        var shearTable = new ResultTable(
            "برشِ ستون‌ها — Av/s لازم و موجود (mm²/mm)",
            new string[] { "ستون", "طبقه", "مقطع", "لازم عمده", "موجود عمده",
                           "لازم فرعی", "موجود فرعی", "اقدام" });
        // Only rows that need attention are listed. A row with ReqMaj 0.50 and ProvMaj 0.45 and no
        // action is included, while a row with no action, no error, and provided values at or
        // above both required values is left out.
        foreach (var row in shearRows.Where(
            r => r.Action != null || r.Error || r.ProvMaj < r.ReqMaj || r.ProvMin < r.ReqMin))
        {
            // The action column shows the row's action, or the ETABS shear error text when Error
            // is set, or nothing.
            shearTable.AddRow(new object[]
            {
                row.Label, row.Story, row.Section,
                row.ReqMaj.ToString("0.00"), row.ProvMaj.ToString("0.00"),
                row.ReqMin.ToString("0.00"), row.ProvMin.ToString("0.00"),
                row.Action ?? (row.Error ? "خطای برشِ ایتبس" : "")
            });
        }
        result.AddTable(shearTable);
        result.Set("ShearTiesChanged", shearTies);
        result.Set("ShearDimsChanged", dimensionUp);
        result.Set("ShearRemaining", remaining);
        // Analyses is a static counter that DesignRun.RunAnalysis increments, and it is not reset
        // in this method.
        result.Set("AnalysesRun", ColumnShearCheck.Analyses);
        // On failure, Summary and Passed are left to ControlResult.Failed. On success, for example
        // 0 remaining, 12 rows, 2 tie changes and 1 dimension change, the summary reports all 12
        // covered with the two counts appended.
        if (response.Success)
        {
            // شکست فقط وقتی که دور کاملِ تحلیل/طراحی زده شده باشد.
            result.Summary = remaining > 0
                ? remaining + " ستون هنوز برشِ بیش از ظرفیت دارد"
                : "برشِ همهٔ " + shearRows.Count + " ستون پوشیده است"
                  + (shearTies + dimensionUp > 0
                        ? " (خاموتِ تازه " + shearTies + "، ابعادِ تازه " + dimensionUp + ")"
                        : "");
            if (remaining > 0)
            {
                result.Passed = false;
                result.Set("Status", "fail");
            }
        }
        // The report is built last so it sees every table and value set above.
        ColumnShearReport.Build(result, settings, response);
        return result;
    }
}
