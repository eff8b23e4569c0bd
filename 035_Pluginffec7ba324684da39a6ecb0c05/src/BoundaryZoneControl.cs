/*
 * Computes shear-wall boundary-zone lengths per pier and story and returns them as a control
 * result. It first exits as not applicable when the model has no wall areas, or when a lateral
 * system is given and neither direction names a special shear wall. Next it exports the ETABS wall
 * design table and parses it. If that yields no rows, it computes rows by the stress method
 * instead, and fails only when both sources give nothing. The rows then feed a results table, an
 * optional wall-thickness check at the boundary element that can turn the result to failed, and
 * the final report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;

/// <summary>
/// ناحیهٔ مرزی دیوار برشی — نسخهٔ حرفه‌ای و مهندسی‌محور
/// </summary>
/// <remarks>
/// ناحیهٔ مرزی از جدولِ طراحیِ دیوارِ ایتبس خوانده می‌شود؛ اگر این جدول در مدل نباشد،
/// ناحیهٔ مرزی به روشِ تنش حساب می‌شود. سپس ضخامتِ دیوار در جزءِ مرزی
/// (بند ۹-۲۰-۷-۴-۴) سنجیده می‌شود.
/// </remarks>
public class BoundaryZoneControl : IControl
{
    public ControlResult Run(ControlContext ctx)
    {
        ctx.Log("محاسبه ناحیه مرزی دیوار برشی");

        // دیوارِ برشی در مدل است یا نه
        try
        {
            // Any exception from the wall lookup or the system text is caught below and only
            // logged, so the check then runs as if it applied.
            if (ShearWalls.Areas((cSapModel)ctx.Etabs.SapModel).Count == 0)
            {
                var na = ShearWalls.NotApplicable(ctx,
                    "سازه دیوارِ برشی ندارد؛ ناحیهٔ مرزیِ دیوار موضوعیت ندارد.");
                na.Set("TotalPiers", 0);
                return na;
            }
            // کنترل فقط برای سیستمِ دیوار برشی ویژه
            var lsX = (ctx.GetText("LateralSystemX", "") ?? "").Trim();
            var lsY = (ctx.GetText("LateralSystemY", "") ?? "").Trim();
            // Applicability is skipped only when at least one system text is given. Two empty
            // texts let the check run, and a special shear-wall phrase in either direction is
            // enough. For example, X as a special wall and Y as a frame still runs the check.
            if ((lsX.Length > 0 || lsY.Length > 0) &&
                !lsX.Contains("دیوار برشی ویژه") && !lsY.Contains("دیوار برشی ویژه") &&
                !lsX.Contains("دیوار برشی بتنی ویژه") && !lsY.Contains("دیوار برشی بتنی ویژه"))
            {
                var na = ShearWalls.NotApplicable(ctx,
                    "سیستم دیوار برشی ویژه نیست؛ کنترل المان مرزی ویژه (بند ۹-۲۰-۷-۴) موضوعیت ندارد.");
                na.Set("TotalPiers", 0);
                return na;
            }
        }
        catch (Exception seEx)
        {
            ctx.Log("ℹ وجودِ دیوار سنجیده نشد (" + seEx.Message + ") — کنترل اجرا می‌شود.");
        }

        // واحد طول
        string lengthUnit = ModelTable.LengthUnitName(ctx);

        List<PierBoundary> rows = null;
        string tableErr = null;
        string stressNote = null;

        // ۱) جدولِ طراحیِ دیوار
        try
        {
            // Output selection is set before the export. ExportToCsv also clears and reselects
            // cases and combos itself, so the table export sees the full set either way.
            LoadCaseSelection.SelectAllForOutput(ctx, (cSapModel)ctx.Etabs.SapModel);
            string csv = ModelTable.ExportToCsv(ctx);
            rows = BoundaryZoneRows.FromCsv(ctx, csv, lengthUnit);
        }
        catch (Exception ex)
        {
            tableErr = ex.Message;
        }

        // This covers both a thrown export or parse, recorded in tableErr, and a table that parsed
        // to no rows. stressNote is assigned only on this path, and the summary further down tests
        // it to tell which method produced the rows.
        if (rows == null || rows.Count == 0)
        {
            ctx.Log("جدولِ طراحیِ دیوار در مدل نیست" + (tableErr != null ? " (" + tableErr + ")" : "") +
                    " — ناحیهٔ مرزی به روشِ تنش");

            // ۲) روشِ تنش
            rows = StressMethod.Compute(ctx, (cSapModel)ctx.Etabs.SapModel, lengthUnit, out stressNote);

            if (rows.Count == 0)
            {
                // The failed result still carries both error texts and a report built on an empty
                // list.
                var res = ControlResult.Failed(
                    "ناحیهٔ مرزی حساب نشد: نه طراحیِ دیوارِ ایتبس در مدل بود، نه روشِ تنش نتیجه داد");
                if (tableErr != null) res.AddMessage(tableErr);
                if (!string.IsNullOrEmpty(stressNote)) res.AddMessage(stressNote);
                BoundaryZoneReport.Build(res, new List<PierBoundary>(), lengthUnit);
                return res;
            }

            // Stress-method rows are written back as CSV, since no design table file exists for
            // them.
            BoundaryZoneRows.WriteCsv(ctx, rows, lengthUnit);
        }

        // ۳) نتیجه
        var ok = ControlResult.Ok("تحلیل با موفقیت انجام شد. تعداد Pier: " + rows.Count);
        var wallTable = new ResultTable("ناحیه مرزی Piers",
            new[] { "طبقه", "Pier Label", "ناحیه مرزی چپ (" + lengthUnit + ")", "ناحیه مرزی راست (" + lengthUnit + ")" });
        foreach (var p in rows)
            wallTable.AddRow(new object[] { p.Story, p.PierLabel, p.Left.ToString("F1"), p.Right.ToString("F1") });
        ok.AddTable(wallTable);

        // ۳.۱) ضخامتِ دیوار در جزءِ مرزی — بند ۹-۲۰-۷-۴-۴ (ب) و (پ)
        if (BoundaryWidth.On(ctx))
        {
            try
            {
                bool modelSaved;
                var widthRows = BoundaryWidth.Run(ctx,
                    (cSapModel)ctx.Etabs.SapModel, rows, lengthUnit, out modelSaved);
                var widthFail = widthRows.Where(r => r.Fail).ToList();

                var wt = new ResultTable("ضخامتِ دیوار در جزءِ مرزی (۹-۲۰-۷-۴-۴)",
                    new[] { "طبقه", "Pier", "t (mm)", "hu/16", "c/ℓw", "hw/ℓw", "کمینه (mm)", "نتیجه" });
                foreach (var r in widthRows)
                    wt.AddRow(new object[] { r.Story, r.Pier, r.T.ToString("0"),
                        (r.Hu / 16.0).ToString("0"), (r.C / r.Lw).ToString("0.00"), (r.Hw / r.Lw).ToString("0.0"),
                        r.TMin.ToString("0") + (r.Rule300 ? " (۳۰۰)" : ""),
                        !r.Fail ? "قبول" : (r.Upgraded ? "ارتقا " + r.From + " ← " + r.To
                                         : (r.OverCap ? "رد — بالاتر از سقفِ ضخامت" : "رد")) });
                ok.AddTable(wt);

                ok.Set("WidthFails", widthFail.Count);
                ok.Set("WidthUpgraded", widthRows.Count(r => r.Upgraded));
                if (widthFail.Count > 0)
                {
                    var widthStill = widthFail.Where(r => !r.Upgraded).ToList();
                    // The heading goes in at index 0. It uses ✖ when any failing row was not
                    // upgraded and ⚠ when all were. For example, 5 fails with 3 upgraded reports 3
                    // upgraded and 2 not, with ✖.
                    ok.Messages.Insert(0, (widthStill.Count > 0 ? "✖ " : "⚠ ") +
                        "بند ۹-۲۰-۷-۴-۴ مبحثِ ۹ (ACI 318-14 18.10.6.4 ب، پ): در " +
                        widthFail.Count + " Pier/طبقه ضخامتِ دیوار از کمینهٔ جزءِ مرزی (hu/16؛ ۳۰۰ mm وقتی " +
                        "hw/ℓw ≥ ۲ و c/ℓw ≥ ۳/۸) کمتر بود" +
                        (widthFail.Count - widthStill.Count > 0
                            ? "؛ " + (widthFail.Count - widthStill.Count) + " ارتقا گرفت (دورِ بعدِ پک دوباره می‌سنجد)" : "") +
                        (widthStill.Count > 0 ? "؛ " + widthStill.Count + " ارتقا نگرفت" +
                         (widthStill.Any(r => r.OverCap) ? " (کمینه بالاتر از سقفِ ضخامتِ دیوار — سقف را در فرمِ پک بالا ببرید)" : "") : "") + ".");
                    if (widthStill.Count > 0)
                    {
                        // Only failures without an upgrade mark the whole control as failed. Up to
                        // 20 of them are listed at indexes 1 onward, right under the heading.
                        ok.Passed = false;
                        int wi = 1;
                        foreach (var r in widthStill.Take(20))
                            ok.Messages.Insert(wi++, "   ✖ " + r.Pier + "/" + r.Story + ": t " +
                                r.T.ToString("0") + " < " + r.TMin.ToString("0") + " mm");
                    }
                }
                ctx.Log("ضخامتِ جزءِ مرزی: " + widthRows.Count + " Pier/طبقه با جزءِ مرزی، " +
                        widthFail.Count + " کم‌ضخامت" + (modelSaved ? "، مدل ذخیره شد" : ""));
            }
            catch (Exception wEx)
            {
                // A failure of the thickness check does not fail the control. It only adds a
                // warning to the log and the messages.
                ctx.Log("⚠ ضخامتِ جزءِ مرزی سنجیده نشد: " + wEx.Message);
                ok.Messages.Add("⚠ ضخامتِ دیوار برای جزءِ مرزی سنجیده نشد: " + wEx.Message);
            }
        }
        else
        {
            ctx.Log("ℹ سنجشِ ضخامتِ جزءِ مرزی خاموش (BoundaryWidthCheck / PACK_BZ_WIDTH=0)");
        }

        ok.Set("TotalPiers", rows.Count);
        ok.Set("LengthUnit", lengthUnit);
        ok.Set("AnalysesRun", StressMethod.Analyses);

        if (!string.IsNullOrEmpty(stressNote))
        {
            ok.Summary = "ناحیهٔ مرزی به روشِ تنش — " +
                         rows.Count(p => p.NeedsBoundary) + " از " + rows.Count + " Pier المانِ مرزی می‌خواهد";
            // This is inserted at index 0 after any thickness heading, so the stress-method note
            // ends up first and pushes that heading to second place.
            ok.Messages.Insert(0, "ℹ " + stressNote + ". برای روشِ تغییرمکان، دیوار را در ایتبس طراحی کنید (Design ← Shear Wall Design) و همین کنترل را دوباره اجرا کنید.");
        }

        BoundaryZoneReport.Build(ok, rows, lengthUnit);
        return ok;
    }
}
