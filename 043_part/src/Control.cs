/*
 * Produces a shear wall drawing and an annotated result from an ETABS model through the IControl
 * entry point. Run sets model units to N-mm and fixes the seismic class. It reads the model and
 * then picks one of four outcomes: a no-walls result, a plan-only warning, a failure, or the full
 * sheet set. On the full path it resolves materials, draws through WallSheets, and fills tables
 * and messages from the returned schedule, checks and per-pier designs. Shared static state
 * (TitleBlock.Drawn, WallData.Seismic, WallSheets.Version and WallSheets.Members) is reset or
 * assigned before any drawing call, so values from a previous run are not reused.
 */
using System;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// Entry point for the wall drawing. Run either returns early with a plan-only or no-walls result,
/// or carries on through the full drawing and reporting sequence.
/// </summary>
public class Control : IControl
{
    /// <summary>
    /// Copied into WallSheets.Version on both the full path and the plan-only path before drawing,
    /// so both kinds of sheet carry the same version string.
    /// </summary>
    public const string Version = "1.14.0";

    /// <summary>
    /// Each early return comes before grids and materials are read, so a model that cannot produce
    /// detail sheets costs only the model read and, at most, a plan drawing.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // ترسیم‌های قبلی (اگر این افزونه در همین ران اجرا شده) حذف و ثبت‌شدن دوباره
        TitleBlock.Drawn.Clear();
        // واحد مدل روی N-mm ثابت می‌شود: طول‌های دیوار و جدول خاموت بر مبنای N و mm و MPa است
        var unitsModel = ctx.Etabs.SapModel as cSapModel;
        if (unitsModel != null)
        {
            unitsModel.SetPresentUnits(eUnits.N_mm_C);
            ctx.Log("واحد مدل روی N-mm گذاشته شد — همهٔ طول‌ها میلی‌متر.");
        }
        // ردهٔ لرزه‌ای از مدل (قانون، نه گزینهٔ فرم) و قرار دادنش پیش از هر محاسبه
        var seismic = SeismicSystem.Read(ctx);
        // Assigned before WallData.Read and drawing, because the static field outlives a single
        // run and would otherwise keep the previous run's class.
        WallData.Seismic = seismic;
        ctx.Log(seismic.Describe() + " — دیوارهای X: " + SeismicSystem.Fa(seismic.WallX)
            + "، Y: " + SeismicSystem.Fa(seismic.WallY));

        // دادهٔ مدل در حافظه ریخته می‌شود (Database Tables برای طبقه‌ها و الویسنِ دیوارها، Pier Section برای مقطع)
        var model = WallData.Read(ctx);
        ctx.Log("طبقه‌ها: " + model.Stories.Count + " — Pier ها: " + model.Piers.Count +
                " — مقطع‌های Section Designer: " + model.Sections.Count);
        // سازه‌ای بی دیوارِ برشی (مثلاً فقط دیوارِ حائل) در مجموعه: پیامِ خطا لازم نیست
        if (model.Piers.Count == 0 && TitleBlock.InSet(ctx))
        {
            // Inside a drawing set, a model with no piers counts as a pass: only retaining walls,
            // if any, are named, and they are listed with the Persian comma as separator.
            ControlResult noWalls = ControlResult.Ok("مدل دیوارِ برشی ندارد — برگهٔ دیوارِ برشی ساخته نشد"
                + (model.Retaining.Count > 0
                    ? " (دیوارهای حائلِ " + string.Join("، ", model.Retaining.ToArray()) + " نقشهٔ جدای خودشان را دارند)."
                    : "."));
            noWalls.Passed = true;
            return noWalls;
        }
        // هیچ دیواری مقطعِ Section Designer ندارد: در مجموعه فقط پلانِ جانمایی کشیده می‌شود
        if (model.Piers.Count > 0
            && model.Piers.All(p => p.Stories.Count == 0
                || p.Stories.All(s => !model.Sections.ContainsKey(s.Section ?? "")))
            && TitleBlock.InSet(ctx))
        {
            // Separates the two reasons for having no sections: a story whose SectionType starts
            // with "Program" (any case) means ETABS wall design has not been run yet, otherwise
            // reinforcement was never defined.
            bool needsDesign = model.Piers.Any(p => p.Stories.Any(
                s => (s.SectionType ?? "").StartsWith("Program", StringComparison.OrdinalIgnoreCase)));
            string pierLabels = string.Join("، ", model.Piers.Select(p => p.Label).ToArray());
            ControlResult omit = ControlResult.Ok(needsDesign
                ? "برگهٔ دیوارِ برشی ساخته نشد: دیوارِ برشی (" + pierLabels
                  + ") هنوز در ایتبس طراحی نشده — میلگردش از طراحیِ دیوارِ ایتبس می‌آید. بقیهٔ نقشه‌ها کامل است. در ایتبس Design > Shear Wall Design > Start Design/Check بزنید، فایل را Save کنید (نه Save As) و «نقشهٔ دیوار برشی» را جدا اجرا کنید (یا پکِ نقشه‌ها را دوباره)."
                : "برگهٔ دیوارِ برشی ساخته نشد: " + model.Piers.Count + " دیوارِ برشی (" + pierLabels
                  + ") در مدل هست ولی میلگردشان تعریف نشده (مقطعِ Section Designer یا Uniform). بقیهٔ نقشه‌ها کامل است. میلگردِ دیوار را در ایتبس (Pier Overwrites) تعریف کنید و «نقشهٔ دیوار برشی» را جدا اجرا کنید.");
            // The layout plan is still drawn, and the path that DrawPlanOnly returns is added as a
            // second message.
            omit.AddMessage("پلانِ جانمایی ِ دیوارها کشیده شد: " + DrawPlanOnly(ctx, model));
            // نشان: این یک ناتمامِ شناخته‌شده است، نه خطا
            omit.Passed = false;
            omit.Set("Status", "warning");
            return omit;
        }
        // Outside a drawing set, zero piers is a real failure, unlike the pass returned above for
        // the in-set case.
        if (model.Piers.Count == 0)
        {
            return ControlResult.Failed("هیچ دیوارِ برشی‌ای در مدل پیدا نشد. دیوارها باید در ایتبس برچسبِ Pier داشته باشند (Assign > Shell > Pier Label). دیوارِ بی‌Pier (مثلاً دیوارِ حائلِ زیرزمین) کشیده نمی‌شود.");
        }
        // Collects piers with no stories or with at least one story whose section name, with null
        // read as "", is not a key of model.Sections. These piers drive the per-pier warnings and
        // the final pass flag further down.
        var withDesign = model.Piers.Where(p => p.Stories.Count == 0
            || p.Stories.Any(s => !model.Sections.ContainsKey(s.Section ?? ""))).ToList();
        // This fires only when no pier has a Section Designer section in any story. In that case
        // only the layout plan is drawn.
        if (withDesign.Count == model.Piers.Count
            && model.Piers.All(p => p.Stories.All(s => !model.Sections.ContainsKey(s.Section ?? ""))))
        {
            // Only reached outside a drawing set, since the in-set case of the same condition
            // already returned above. The plan path is returned both in the message and as
            // DrawingPath.
            string planOnly = DrawPlanOnly(ctx, model);
            // دیوار در مدل هست ولی آرماتورشان تعریف/طراحی نشده: این ناتمامِ شناخته‌شده است، خطا نیست
            ControlResult pendingDesign = ControlResult.Ok("فقط پلانِ جانمایی ِ دیوارها کشیده شد (" + planOnly
                + "). برگهٔ جزئیاتِ دیوار ساخته نشد: آرماتورِ دیوارها در مدل تعریف نشده — هیچ Pier ی مقطعِ Section Designer ندارد. در ایتبس برای هر Pier در Design > Shear Wall Design > View/Revise Pier Overwrites نوعِ مقطع را «General Reinforcing Section» بگذارید و مقطعِ Section Designer با میلگردِ مرزی و جان تعریف کنید، یا طراحیِ دیوار را اجرا و فایل را با Save (نه Save As) ذخیره کنید.");
            pendingDesign.Passed = false; pendingDesign.Set("Status", "warning");
            pendingDesign.Set("DrawingPath", planOnly);
            return pendingDesign;
        }
        var grids = GridData.Read(ctx);
        // مصالح از مدل
        model.Fc = ModelMaterial.Resolve(model.Fc, ctx.GetNumber("Fc", 0d), 25d, "f'c دیوارها", ctx.Log);
        // Takes the smallest positive Fy over every shape of every section. For example, shapes
        // with 420, 0 and 300 give 300. With no positive value, DefaultIfEmpty yields 0, which
        // triggers the column-frame lookup below.
        double wallFy = model.Sections.Values.SelectMany(q => q.Shapes).Select(q => q.Fy).Where(v => v > 0).DefaultIfEmpty(0).Min();
        if (wallFy <= 0)
        {
            try
            {
                // Falls back to the Fy of the column frame sections. Any exception is swallowed
                // and leaves 0, so Resolve then chooses between the form value and 400 MPa.
                wallFy = ModelMaterial.FrameFy((cSapModel)ctx.Etabs.SapModel, model.Columns.Select(c => c.Section), ctx.Log);
            }
            catch (Exception) { }
        }
        model.Fy = ModelMaterial.Resolve(wallFy, ctx.GetNumber("Fy", 0d), 400d, "fy دیوارها", ctx.Log);

        // Only these fields are set here. Ie, CdX and CdY are filled in after the occupancy group
        // is known, and they must be in place before WallSheets.Draw.
        var opt = new WallSheetOptions
        {
            // پوششِ دیوار: از عددِ فرم اگر وارد شده، وگرنه از جدولِ ۹-پ۱-۶
            Cover = WallData.FormOrCodeCover(ctx, model),
            Fc = model.Fc, Fy = model.Fy,
            Project = TitleBlock.ProjectOf(ctx), Designer = TitleBlock.DesignerOf(ctx),
            Date = ctx.GetText("SheetDate", ""),
            SpecialMode = Mode(ctx.GetText("SpecialBoundary", "")),
            FoundDepth = Positive(ctx.GetNumber("FoundationDepthMm", 1000), 1000)
        };
        // The log says the cover came from the form only when CoverMm is above zero; otherwise it
        // cites f'c and the cover table.
        ctx.Log("پوششِ دیوار (جایی که مدل ندارد): " + opt.Cover.ToString("0", CultureInfo.InvariantCulture) + " mm — " +
                (ctx.GetNumber("CoverMm", 0) > 0 ? "عددِ فرم" :
                 "از f'c " + model.Fc.ToString("0", CultureInfo.InvariantCulture) + " MPa، جدولِ ۹-پ۱-۶ (XCA1: C25 به بالا ۲۵، C20 ۳۰)"));
        // ردهٔ سیستم از مدل (نه فرم)
        string dirX = seismic.X, dirY = seismic.Y;
        // Total wall height in mm is the highest story top minus the lowest story bottom. For
        // example, bottoms from 0 and tops up to 30000 give 30000. With no stories it is 0.
        double wallH = model.Stories.Count > 0
            ? model.Stories.Max(s => s.Top) - model.Stories.Min(s => s.Bottom) : 0;
        // The group number also indexes WallSeismic.GroupIe. The out parameter ieBasis is later
        // quoted in the displacement-method message.
        int occupGroup = WallSeismic.Group(ctx.GetText("Occupancy", ""), wallH, model.Stories.Count,
            out string occName, out string ieBasis);
        opt.Ie = WallSeismic.GroupIe[occupGroup];
        opt.CdX = seismic.CdX; opt.CdY = seismic.CdY;
        // Static inputs to WallSheets are set right before Draw, and plan members are read fresh
        // from the model on each run.
        WallSheets.Version = Version;
        WallSheets.Members = PlanWalls.Read(ctx);
        var sheets = WallSheets.Draw(ctx, model, grids, opt);
        // Zoom failures are ignored so that the CAD view state never stops the run. The zoom runs
        // again after the cm conversion because the extents change.
        try { ctx.Cad.ZoomExtents(); } catch { }
        if (ctx.GetBool("DrawingInCm", true))
        {
            PlanWalls.ToCm(ctx.Cad, ctx.Log);
            try { ctx.Cad.ZoomExtents(); } catch { }
        }
        // ذخیرهٔ اختیاری (پیش‌فرض خاموش)
        string drawing = TitleBlock.Finish(ctx, ctx.GetBool("SaveDrawing", false));
        bool inSet = TitleBlock.InSet(ctx) || ctx.GetBool("SaveDrawing", false);
        ControlResult r = ControlResult.Ok("نقشهٔ دیوار برشی کشیده شد — " + model.Piers.Count + " Pier، " + sheets.Elevations +
                     " نمای قائم، " + sheets.Sections + " مقطع، " + sheets.Sheets + " برگه (پلان، نما، مقطع، جدول). نقشه: " + drawing +
                     (inSet ? "" : " — ⚠ ذخیره نشده؛ در اتوکد Save بزنید (تا Save نزنید فایلِ روی دیسک خالی است)."));
        if (model.Retaining.Count > 0)
        {
            r.AddMessage("دیوارهای حائلِ زیرزمین (" + string.Join("، ", model.Retaining.ToArray())
                + ") دیوارِ برشی نیستند و در این نقشه نیامدند — نقشه‌شان را «دیوارِ حائل»"
                + (TitleBlock.Brand == "Eldafen" ? " (eldafen.retainingwall)" : "") + " می‌کشد.");
        }
        var table = new ResultTable("مقطعِ هر گروهِ طبقه",
            new[] { "Pier", "طبقه‌ها", "مقطع", "مرزی", "جان (هر ساق)", "خاموت / افقی" });
        // Each schedule and check row is a string array, cast to object[] for AddRow.
        foreach (var row in sheets.Schedule) { table.AddRow(row.Cast<object>().ToArray()); }
        r.AddTable(table);
        var chk = new ResultTable("کنترل‌های مبحث ۹", new[] { "مقطع", "بند", "کنترل", "وضعیت" });
        foreach (var row in sheets.Checks) { chk.AddRow(row.Cast<object>().ToArray()); }
        r.AddTable(chk);
        // Pier هایی که در بعضی طبقه‌ها مقطع ندارند گزارش می‌شوند تا آرماتور کم نماند
        foreach (var pm in withDesign.Where(q => q.Stories.Count > 0))
        {
            r.AddMessage("⚠ **Pier " + pm.Label + "** در بعضی طبقه‌ها مقطعِ Section Designer ندارد (" +
                         string.Join("، ", pm.Stories.Where(s => !model.Sections.ContainsKey(s.Section ?? "")).Select(s => s.Story.Name).ToArray()) +
                         ") — میلگردِ آن طبقه‌ها کشیده نشد.");
        }
        var uniformPiers = model.Piers.Where(p => p.Stories.Any(s => s.Uniform))
            .Select(p => p.Label).ToList();
        if (uniformPiers.Count > 0)
        {
            r.AddMessage("⚠ **Pier های " + string.Join("، ", uniformPiers.ToArray())
                + " «Uniform Reinforcing» هستند**: در مدل فقط قطر و فاصلهٔ میلگرد تعریف شده و مقدارِ لازم و المانِ مرزی را طراحیِ دیوارِ ایتبس می‌دهد. چیدمانِ مدل کشیده شد؛ پیش از استفاده نسبتِ D/C و نیاز به المانِ مرزی را در ایتبس (Shear Wall Design) کنترل کنید. برای نقشهٔ دقیق، مقطعِ Section Designer تعریف کنید.");
        }
        var zones = new ResultTable("جزءِ مرزی و ناحیهٔ بحرانی",
            new[] { "Pier", "ناحیهٔ بحرانی (۹-۲۰-۷-۴-۲-ب)", "طبقه‌های جزءِ مرزیِ ویژه", "بیشینهٔ σ / fc", "روشِ تغییرمکان: c / حد", "مبنا" });
        foreach (var d in sheets.Designs.Where(q => q.Pier.Stories.Count > 0))
        {
            // Pairs d.Special with Pier.Stories by index, so both lists are expected in the same
            // order and length. For example, if stories S1 to S5 have indices 0 to 2 special, the
            // cell shows "S1 تا S3". If all are special it shows "همه", and if none it shows "لازم
            // نیست".
            var specList = d.Pier.Stories.Where((s, i) => d.Special[i]).Select(s => s.Story.Name).ToList();
            // Critical height is stored in mm and shown in m (4500 gives "4.50 m"). The stress
            // ratio is the largest σ over f'c (6 MPa at f'c 25 gives "0.24"), or "-" when no σ is
            // positive. Displacement values are cut to whole mm by the int cast.
            zones.AddRow(new object[] {
                d.Pier.Label,
                (d.CritHeight / 1000.0).ToString("0.00") + " m (" + (d.CritSource == "lw" ? "lw" : "Mu/4Vu") + ")",
                specList.Count == 0 ? "لازم نیست"
                    : (specList.Count == d.Pier.Stories.Count ? "همه" : specList.First() + (specList.Count > 1 ? " تا " + specList.Last() : "")),
                d.Sigma.Any(v => v > 0) ? (d.Sigma.Max() / opt.Fc).ToString("0.00") : "-",
                d.DispUsed ? (int)d.DispC + " / " + (int)d.DispCLim + " mm (δu = " + (int)d.DeltaU + " mm)" : "-",
                d.DispUsed ? "روشِ تغییرمکان (۹-۲۰-۷-۴-۲)"
                    : (d.SpecialSource.Contains("STRESS") && opt.SpecialMode == "disp"
                        ? "روشِ تنش — تغییرمکان به کار نرفت: " + DispWhy(d.DispNote)
                        : d.SpecialSource.Contains("STRESS") ? "روشِ تنش از نیروهای ذخیره‌شده"
                        : d.SpecialSource.Contains("NO SAVED") ? "نیرو ذخیره نشده — محافظه‌کارانه"
                        : "گزینهٔ فرم")
            });
        }
        r.AddTable(zones);
        if (opt.SpecialMode == "disp")
        {
            // The long explanation of δu, Cd and Ie is written only when disp mode is chosen and
            // at least one pier actually used it.
            if (sheets.Designs.Any(d => d.DispUsed))
            {
                r.AddMessage("روشِ تغییرمکان (۹-۲۰-۷-۴-۲): δu = Cd·δe/Ie (۲۸۰۰، رابطهٔ ۳-۱۹). " + ieBasis + "، پس Ie = " + opt.Ie.ToString("0.0")
                             + " (جدولِ ۳-۱-۱). سیستمِ امتدادِ X «" + dirX + "» Cd = " + opt.CdX.ToString("0.##") + " و امتدادِ Y «" + dirY + "» Cd = " + opt.CdY.ToString("0.##") + " (جدولِ ۳-۱). δe تغییرمکانِ ارتجاعیِ بالای هر Pier نسبت به پایش در امتدادِ ساق‌هاست، بیشینه در حالت‌های زلزلهٔ " + string.Join("، ", model.DispCases.ToArray()) + " (جدولِ Diaphragm Center Of Mass Displacements، با اثرِ پیچش در سرِ ساق‌ها). c از تعادلِ مقطعِ پای دیوار زیرِ بیشترین Pu و مقاومتِ اسمی است. اگر 1.5δu/hwcs ≥ lw/(600c) باشد، جزءِ مرزیِ ویژه در ناحیهٔ بحرانی (max(lw, Mu/4Vu)) کشیده می‌شود.");
            }
        }
        // نیاز به جزءِ مرزیِ ویژه هست ولی مقطع چیزی در مرزها ندارد → خروجیِ نقشه نابسنده است
        var missing = sheets.Checks.Where(c => (c[1] == "9-20-7-4-3" || c[1] == "9-20-7-4-2") && c[3] != "OK")
            .Select(c => c[0]).Distinct().ToList();
        if (missing.Count > 0)
        {
            r.AddMessage("⛔ **جزءِ مرزیِ ویژه لازم است ولی در مدل نیست**: در مقطع‌های " + string.Join("، ", missing.ToArray())
                + " جزءِ مرزیِ ویژه لازم است (۹-۲۰-۷-۴-۲ یا ۹-۲۰-۷-۴-۳) ولی مقطع هیچ ناحیهٔ مرزیِ خاموت‌داری ندارد، پس نقشه خاموتِ مرزی نمی‌کشد. طولِ جزءِ مرزی را از طراحیِ دیوارِ ایتبس بگیرید و در Section Designer (General Reinforcing) تعریف کنید، سپس دوباره اجرا کنید.");
        }
        if (sheets.Designs.Any(d => d.Pier.Stories.Count > 0 && !d.HasForces))
        {
            // The conservative-assumption warning appears only in auto or disp mode, because in
            // the "none" and "all" modes the form decides the special boundary and not the stress
            // check.
            if (opt.SpecialMode == "auto" || opt.SpecialMode == "disp")
            {
                r.AddMessage("⚠ نیروی Pier ها در فایل نیست (تحلیل ذخیره نشده)، پس نیاز به **جزءِ مرزیِ ویژه** با روشِ تنش (۹-۲۰-۷-۴-۳) سنجیده نشد و هر طبقه‌ای که مقطعش مرزیِ خاموت‌دار دارد ویژه فرض شد (محافظه‌کارانه)، و ناحیهٔ بحرانی فقط lw است نه max(lw, Mu/4Vu). اگر تحلیل را اجرا و Save کنید، تشخیص از تنشِ واقعی می‌آید؛ یا در فرم «جزءِ مرزیِ ویژه» را دستی بگذارید.");
            }
        }
        // Finds sections where the boundary length check reports extending into the web.
        var stretched = sheets.Checks.Where(c => c[1] == "9-20-7-4-4-A" && c[2].Contains("into web"))
            .Select(c => c[0]).Distinct().ToList();
        if (stretched.Count > 0)
        {
            r.AddMessage("طولِ ناحیهٔ مرزیِ ویژه از عمقِ تارِ خنثی (c) حساب شد: max(c−0.1lw, c/2) (۹-۲۰-۷-۴-۴-الف). در مقطع‌های " + string.Join("، ", stretched.ToArray()) + " ناحیهٔ مرزیِ مدل کوتاه‌تر بود و داخلِ جان ادامه یافت — با خاموت‌های هم‌پوشان و سنجاقی (بند ج)، مثلِ «1Tie62x24+3Tie42x24» در نقشه و جدولِ خاموت. c با بیشترین Pu ِ ترکیب‌های طراحی و مقاومتِ اسمیِ مقطع است.");
        }
        if (sheets.Designs.Any(d => d.Pier.Stories.Count > 0 && !d.HasForces))
        {
            r.AddMessage("نیروی Pier ذخیره نشده، پس c و طولِ لازمِ ناحیهٔ مرزی (۹-۲۰-۷-۴-۴-الف) حساب نشد و طولِ ناحیهٔ مرزی همانِ مقطعِ مدل است. تحلیل را اجرا و Save کنید تا کنترل شود.");
        }
        if (sheets.Checks.Any(c => c[3] != "OK"))
        {
            r.AddMessage("⚠ بعضی کنترل‌های مبحث ۹ قبول نیستند — جدولِ کنترل‌ها روی برگهٔ W-04 هم قرمز آمده.");
        }
        var ordinaryPiers = sheets.Designs.Where(d => d.Pier.Stories.Count > 0 && d.Ordinary).Select(d => d.Pier.Label).ToList();
        var specialPiers = sheets.Designs.Where(d => d.Pier.Stories.Count > 0 && !d.Ordinary).Select(d => d.Pier.Label).ToList();
        r.AddMessage("**ردهٔ دیوارها** از سیستمِ لرزه‌برِ امتدادِ ساق‌ها (قانون، نه گزینهٔ فرم) — " + seismic.Describe() + ". "
                     + (specialPiers.Count > 0 ? "دیوارِ ویژه (۹-۲۰-۷): " + string.Join("، ", specialPiers.ToArray()) + ". " : "")
                     + (ordinaryPiers.Count > 0 ? "دیوارِ معمولی (۹-۲۰-۴-۱، فقط فصلِ ۹-۱۳ — بی جزءِ مرزیِ ویژه): " + string.Join("، ", ordinaryPiers.ToArray()) + "." : ""));
        r.AddMessage("میلگردِ قائم و المانِ مرزی از مقطع‌های Section Designer یا طراحیِ دیوارِ خودِ مدل است. میلگردِ افقیِ جان: بیشینهٔ Av/s ِ ایتبس و ρt ≥ ۰٫۰۰۲۵ (دیوارِ ویژه ۹-۲۰-۷-۳-۱؛ دیوارِ معمولی ۹-۱۳-۶-۲-۲ / ۹-۱۳-۶-۳-ب که کمینه‌اش ۰٫۰۰۲۰ یا ۰٫۰۰۲۵ است — ۰٫۰۰۲۵ به سمتِ اطمینان کشیده می‌شود).");
        if (grids.Count == 0) r.AddMessage("محورها کشیده نشدند چون جدول محورهای مدل خوانده نشد.");
        // خودارزیابیِ نقشه
        bool validBad = DrawingCheck.Safe(ctx, r, () => DrawingCheck.Walls(ctx, model));
        bool needsDesignWall = missing.Count > 0
            || sheets.Checks.Any(c => c[3] != "OK")
            || withDesign.Any(q => q.Stories.Count > 0);
        r.Passed = !(validBad || needsDesignWall);
        if (!r.Passed) r.Set("Status", "warning");
        r.Set("DrawingPath", drawing);
        r.Set("PierCount", model.Piers.Count);
        return r;
    }

    /// <summary>
    /// Checks the keywords in a fixed order and the first match wins; an unrecognized note is
    /// returned unchanged as the explanation.
    /// </summary>
    private static string DispWhy(string note)
    {
        if (note.Contains("DISPLACEMENT")) return "تغییرمکانِ زلزله در فایل نیست (تحلیل ذخیره نشده)";
        if (note.Contains("FORCES")) return "نیروی Pier ذخیره نشده";
        if (note.Contains("hwcs")) return "hwcs/lw < 2 — بند فقط برای دیوارِ لاغر است";
        if (note.Contains("SECTION")) return "مقطعِ پای دیوار نیست";
        return note;
    }

    /// <summary>
    /// Turns the form text into one of four mode keys. Null or blank gives "auto". "disp", "none"
    /// and "all" match in any case, and the Persian labels are also accepted. The displacement test
    /// runs first and uses Contains, so any text containing that word gives "disp".
    /// </summary>
    private static string Mode(string v)
    {
        v = (v ?? "").Trim();
        if (v.Contains("تغییرمکان") || v.Equals("disp", StringComparison.OrdinalIgnoreCase)) return "disp";
        if (v.StartsWith("لازم") || v.Equals("none", StringComparison.OrdinalIgnoreCase)) return "none";
        if (v.StartsWith("ویژه") || v.Equals("all", StringComparison.OrdinalIgnoreCase)) return "all";
        return "auto";
    }

    /// <summary>
    /// Any value that is not above zero, including NaN (NaN &gt; 0 is false), is replaced. For
    /// example, a foundation depth of 0 becomes 1000.
    /// </summary>
    private static double Positive(double value, double fallback)
    {
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Draws only the wall layout plan, with options holding just project, designer and date, since
    /// no materials or seismic values are needed. It follows the same zoom, cm conversion and
    /// finish steps as the full path and returns the path from TitleBlock.Finish.
    /// </summary>
    private static string DrawPlanOnly(ControlContext ctx, WallModel m)
    {
        // Sets the same WallSheets statics as the full path, because this method is called from
        // early returns that skip that setup.
        WallSheets.Members = PlanWalls.Read(ctx);
        WallSheets.Version = Control.Version;
        var opt = new WallSheetOptions
        {
            Project = TitleBlock.ProjectOf(ctx), Designer = TitleBlock.DesignerOf(ctx),
            Date = ctx.GetText("SheetDate", "")
        };
        WallSheets.PlanOnly(ctx, m, GridData.Read(ctx), opt);
        try { ctx.Cad.ZoomExtents(); } catch { }
        if (ctx.GetBool("DrawingInCm", true))
        {
            PlanWalls.ToCm(ctx.Cad, ctx.Log);
            try { ctx.Cad.ZoomExtents(); } catch { }
        }
        return TitleBlock.Finish(ctx, ctx.GetBool("SaveDrawing", false));
    }
}
