/*
 * Produces foundation drawings in the CAD context and returns a ControlResult holding tables,
 * messages and named values. Run stores the seismic system in FoundationSeismic.System and then
 * chooses where the foundation comes from: a separate SAFE file located by SafeHandOff.Find, a
 * SAFE file the host opened directly, or the ETABS model itself. Before calling RunCore it records
 * the paths of any side CSVs for punching and one-way shear in SafeHandOff's static fields. When a
 * separate SAFE file is found, ctx.Etabs is replaced by a SafeSession for the whole RunCore call
 * and restored afterwards. RunCore reads units, geometry and materials and tags foundation types.
 * A SAFE-sourced model then goes to DrawSafe; otherwise plan, sections, details, bar schedule,
 * grid plan and sheet are stacked downward. Static state on TitleBlock, SafeHandOff, FndRebar and
 * FndDrawer passes between these steps, so the order of calls matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// The host calls Run. Every other method here is private and is reached only through Run.
/// </summary>
public class Control : IControl
{
    /// <summary>
    /// Stamped on the drawing through sheetInfo.Version on the ETABS path and through
    /// FndDrawer.Version on the SAFE path.
    /// </summary>
    public const string Version = "1.12.1";

    public ControlResult Run (ControlContext ctx)
    {
        // TitleBlock.Drawn is static, so it is emptied at the start of every run; otherwise
        // entries from an earlier run in the same process would stay in it.
        TitleBlock.Drawn.Clear();

        // Must be set before RunCore, because FoundationSeismic.Notes and AddSeismicMessage both
        // read this static field later in the run.
        FoundationSeismic.System = SeismicSystem.Read(ctx);
        // Logs the system description and the column type, and states whether the 9-20-9 ductile
        // rules apply, based on Ductile.
        ctx.Log(FoundationSeismic.System.Describe() + " — ستون‌ها: " + SeismicSystem.Fa(FoundationSeismic.System.Column) + (FoundationSeismic.System.Ductile ? "؛ ضوابطِ ۹-۲۰-۹ لازم است" : "؛ سازهٔ کم‌شکل‌پذیر — ۹-۲۰-۹ لازم نیست"));

        // نقشهٔ فونداسیون از مدل SAFE — وقتی فونداسیون را در خودِ SAFE ساخته‌اند.
        string modelPathTop = ctx.Etabs.ModelPath ?? "";
        // A path ending in .fdb or .f2k, in any letter case, means the open model is already SAFE.
        // In that case no separate SAFE file is searched for and RunCore reads the open model
        // directly.
        bool fdbInput = modelPathTop.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase)
            || modelPathTop.EndsWith(".f2k", StringComparison.OrdinalIgnoreCase);

        string label = "";
        // Find is skipped entirely for SAFE input, so found stays null. label is filled through
        // the out parameter and is used only in log and result messages.
        string found = fdbInput ? null : SafeHandOff.Find(ctx, out label);
        // Both CSV paths are reset before either branch, so a path left from a previous run is
        // never reused. RunCore treats an empty string as "no file" by testing Length > 0.
        SafeHandOff.PunchingCsv = "";
        SafeHandOff.ShearCsv = "";
        if (found == null)
        {
            // With SAFE input the side files are looked for beside the model, named after its base
            // name. For example, model X.fdb looks for X-punching.csv and X-shear.csv in the same
            // folder, and each path is kept only if that file exists.
            if (fdbInput)
            {
                string p = Path.Combine(Path.GetDirectoryName(modelPathTop) ?? "",
                    Path.GetFileNameWithoutExtension(modelPathTop) + "-punching.csv");
                if (File.Exists(p)) SafeHandOff.PunchingCsv = p;
                string s = Path.Combine(Path.GetDirectoryName(modelPathTop) ?? "",
                    Path.GetFileNameWithoutExtension(modelPathTop) + "-shear.csv");
                if (File.Exists(s)) SafeHandOff.ShearCsv = s;
            }
            // No separate SAFE file is involved here, so RunCore works on ctx.Etabs exactly as the
            // host supplied it, and no session needs restoring.
            return RunCore(ctx);
        }

        // The same naming rule as above, applied to the found SAFE file: F-FND.fdb leads to
        // F-FND-punching.csv and F-FND-shear.csv in its folder.
        string fnd = Path.Combine(Path.GetDirectoryName(found) ?? "",
            Path.GetFileNameWithoutExtension(found) + "-punching.csv");
        if (File.Exists(fnd)) SafeHandOff.PunchingCsv = fnd;
        string sh = Path.Combine(Path.GetDirectoryName(found) ?? "",
            Path.GetFileNameWithoutExtension(found) + "-shear.csv");
        if (File.Exists(sh)) SafeHandOff.ShearCsv = sh;

        ctx.Log("مدلِ SAFE ِ طراحی‌شدهٔ فونداسیون پیدا شد (" + label + "): " + found);

        // The session is visible only when showEtabs is true (default) and hideEtabs is false.
        // keepEtabsOpen defaults to false.
        var session = new SafeSession(found, ctx.OutputFolder, ctx.Log)
        {
            Visible = ctx.GetBool("showEtabs", true) && !ctx.GetBool("hideEtabs", false),
            KeepOpen = ctx.GetBool("keepEtabsOpen", false)
        };

        // The original interface is kept so the finally block can put it back even if RunCore
        // throws. The session is disposed in the same block.
        IEtabs previous = ctx.Etabs;
        try
        {
            // After the swap, RunCore and everything it calls read the found SAFE file through
            // ctx.Etabs, as if the host had opened it.
            ctx.Etabs = session;
            ControlResult r = RunCore(ctx);
            // A null result skips all the SAFE provenance messages and warnings and is returned
            // unchanged.
            if (r != null)
            {
                r.AddMessage("شالوده از مدلِ SAFE ِ «طراحیِ فونداسیون» کشیده شد (" + label + "): "
                    + Path.GetFileName(found) + " — نه از مدلِ ایتبس، که شالوده ندارد.");
                r.Set("SafeModelPath", found);

                // FDB باید هم‌ارزِ همان مدلی باشد که تحلیل کرده — اگر مدلِ ایتبس بعد از طراحیِ
                // فونداسیون ذخیره شده، پی همان نیست که دارد تحلیل می‌شود، و نقشه دروغ است.
                string modelPath = modelPathTop;
                // A prefix test on base names. ETABS model "Tower" with SAFE file "Tower-FND"
                // passes; "Other-FND" adds the mismatch warning. An empty base name skips the
                // test. This warning sets Status but leaves Passed unchanged.
                string modelBase = Path.GetFileNameWithoutExtension(modelPath);
                if (modelBase.Length > 0 && !Path.GetFileNameWithoutExtension(found)
                    .StartsWith(modelBase, StringComparison.OrdinalIgnoreCase))
                {
                    r.AddMessage("⚠ **نامِ فایلِ SAFE (" + Path.GetFileName(found) + ") با مدلِ ایتبس ("
                        + Path.GetFileName(modelPath) + ") یکی نیست.** اگر این فایل را خودتان برای همین پروژه انتخاب کرده‌اید درست است؛ وگرنه انتخابِ فایل را در فرم خالی کنید تا خروجیِ پکِ «پی و دیوارِ حائل» ِ همین مدل خودکار پیدا شود.");
                    r.Set("Status", "warning");
                }

                // ByName is read from SafeHandOff after the run and only produces a warning;
                // Passed is not touched.
                if (SafeHandOff.ByName)
                {
                    r.AddMessage("⚠ **مدلِ SAFE ِ پی فقط با نامِ فایلِ مدل پیدا شد**، نه از پیِ همین پروژه (نقشه بیرون از مرحله‌های پروژه اجرا شده): "
                        + found + ". اگر پروژهٔ دیگری مدلی با همین نام دارد، ممکن است پیِ آن باشد — این مسیر را ببینید، یا فایلِ SAFE را در فرم انتخاب کنید.");
                    r.Set("Status", "warning");
                }

                // Unlike the two warnings above, a stale SAFE file also sets Passed to false. The
                // message shows the last-write times of both files side by side.
                if (SafeHandOff.Stale)
                {
                    r.AddMessage("⚠ **مدلِ ایتبس بعد از طراحیِ پی ذخیره شده است** ("
                        + File.GetLastWriteTime(modelPath).ToString("yyyy-MM-dd HH:mm") + " در برابرِ FDB ِ "
                        + File.GetLastWriteTime(found).ToString("yyyy-MM-dd HH:mm") + "). اگر فقط طراحیِ دیوار یا تیر زده‌اید، این نقشه درست است؛ اگر ابعاد، مقطع یا بار عوض شده، پکِ «پی و دیوارِ حائل» را دوباره اجرا کنید.");
                    r.Passed = false;
                    r.Set("Status", "warning");
                }
            }
            return r;
        }
        finally
        {
            // Restoring before Dispose means ctx never keeps pointing at a disposed session once
            // Run returns.
            ctx.Etabs = previous;
            session.Dispose();
        }
    }

    /// <summary>
    /// Returns Failed early in two cases: the SAFE units cannot be set to N-mm, or the model is
    /// empty. Otherwise it either returns DrawSafe's result or builds the ETABS-path result itself.
    /// </summary>
    private ControlResult RunCore (ControlContext ctx)
    {
        // Fc and Fy in these options are only form values or defaults at this point. Both are
        // overwritten below from the model's materials in either branch.
        FoundationOptions options = ReadOptions(ctx);
        string modelPath = ctx.Etabs.ModelPath ?? "";
        // Decided from the current ctx.Etabs, so under the session swapped in by Run this reflects
        // the session's ModelPath rather than the host model's path.
        bool fromFdb = modelPath.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase)
            || modelPath.EndsWith(".f2k", StringComparison.OrdinalIgnoreCase);
        List<string> safeNotes = new List<string>();
        FoundationModel model;

        if (fromFdb)
        {
            // Units are set before any geometry is read. If this fails, nothing else is read and
            // the run fails with a message.
            if (!CsiApi.SetUnitsNmm (ctx.Etabs.SapModel, "SAFE", ctx.Log))
                return ControlResult.Failed ("واحدِ مدلِ SAFE روی N-mm گذاشته نشد — بدونِ آن همهٔ طول‌ها غلط خوانده می‌شوند.");
            ctx.Log ("مدل از SAFE خوانده می‌شود — واحد N-mm.");

            // اسلب‌های شالوده و نوارها از خودِ مدلِ SAFE خوانده می‌شوند
            WaffleData.ResetCache();
            // Reads slabs, strips, sections and any existing design and punching results of the
            // SAFE model into sf. Later steps modify sf.Punching and sf.ShearFix in place.
            WaffleModel sf = WaffleData.Read(ctx, "SAFE", "");

            // اگر نتیجهٔ طراحی یا پانچ در مدل نیست، طراحیِ SAFE اجرا می‌شود
            bool noPunching = sf.HasDesign && sf.Punching.Count == 0;
            // Design is rerun only if all of these hold: design results are missing (or design
            // exists but has no punching rows), the model has strips, RunDesign is on (default
            // true), and SapModel is not null. Example: HasDesign true, Punching 0, Strips 4 gives
            // a rerun; a model with no strips is never rerun.
            if ((!sf.HasDesign || noPunching) && sf.Strips.Count > 0 && ctx.GetBool("RunDesign", true) && ctx.Etabs.SapModel != null)
            {
                ctx.Log(noPunching
                    ? "نتیجهٔ برشِ پانچ در مدل نیست — طراحیِ SAFE دوباره اجرا می‌شود..."
                    : "نتیجهٔ طراحیِ نواری در مدل نیست — تحلیل و طراحیِ SAFE روی کپیِ مدل اجرا می‌شود...");
                // Analysis runs before slab design. The design return code is only logged (0 is
                // reported as done), and the results are then read back into the same sf.
                ctx.Etabs.RunAnalysis();
                int dr = CsiApi.StartSlabDesign(ctx.Etabs.SapModel, "SAFE");
                ctx.Log("طراحیِ دال در SAFE: " + (dr == 0 ? "انجام شد" : "کد " + dr));
                WaffleData.ForgetDesign();
                WaffleData.ReadDesign(ctx, sf);
            }

            // Turns sf into the FoundationModel drawn below. safeNotes is passed in so the reader
            // can add its own notes to the list.
            model = SafeFoundation.Read(ctx, sf, safeNotes);

            // ملاکِ برشِ پانچ کنترلِ خودِ «طراحیِ فونداسیون» است (از تعادل) — پانچِ SAFE
            // لبه و گوشه را اصلاً حساب نمی‌کند و «Not Calculated» می‌دهد
            FndDrawer.PunchSource = "SAFE";
            // The CSV replaces SAFE's punching rows only if it yields at least one row. In that
            // case PunchSource changes away from "SAFE", which FromFoundationDesign, PunchTable
            // and PunchMessages read later. An empty or unreadable CSV leaves SAFE's rows and the
            // "SAFE" source in place.
            if (SafeHandOff.PunchingCsv.Length > 0)
            {
                List<WPunch> fnd = SafeHandOff.ReadPunching(SafeHandOff.PunchingCsv, ctx.Log);
                if (fnd.Count > 0)
                {
                    safeNotes.Add("برشِ پانچ از کنترلِ خودِ «طراحیِ فونداسیون» (از تعادل، " + fnd.Count + " ستون): "
                        + Path.GetFileName(SafeHandOff.PunchingCsv) + " — به‌جای جدولِ SAFE که برای ستون‌های لبه «Not Calculated» می‌دهد.");
                    sf.Punching.Clear();
                    sf.Punching.AddRange(fnd);
                    FndDrawer.PunchSource = "FOUNDATIONDESIGN, EQUILIBRIUM";
                }
            }

            // برشِ یک‌طرفهٔ گسترده از «طراحیِ فونداسیون»
            sf.ShearFix.Clear();
            // ShearFix was cleared just above, so without a CSV it stays empty. The note counts
            // only the remedies "As" and "Stirrups"; any other remedy value is left out of the
            // note's counts.
            if (SafeHandOff.ShearCsv.Length > 0)
            {
                sf.ShearFix.AddRange(SafeHandOff.ReadShear(SafeHandOff.ShearCsv, ctx.Log));
                if (sf.ShearFix.Count > 0)
                    safeNotes.Add("برشِ یک‌طرفهٔ گسترده از «طراحیِ فونداسیون» ("
                        + Path.GetFileName(SafeHandOff.ShearCsv) + "): "
                        + sf.ShearFix.Count(q => q.Remedy == "As") + " ناحیهٔ آرماتورِ طولیِ اضافه (به ADD ِ همان نوار، با طولِ مهاری ۹-۲۱-۱ از دو سو) و "
                        + sf.ShearFix.Count(q => q.Remedy == "Stirrups") + " ناحیهٔ خاموت (۹-۹-۶-۲-۱) روی نقشه.");
            }

            // The same notes are logged now and added again as result messages later, on the SAFE
            // drawing path.
            foreach (string n in safeNotes)
                ctx.Log(n);

            // مصالحِ مدلِ SAFE — اگر فرم خالی است، پیش‌فرضِ ثابت می‌دانستیم و جداولِ فرم-ورک و پی
            // از مصالحِ فرضی اجرا می‌شد و با مصالحِ مدل بر نمی‌آمد.
            double safeFc = 0, safeFy = 0;
            // Any exception while reading the material tables is logged. safeFc and safeFy keep
            // whatever was found before the exception, and 0 means nothing was found.
            try
            {
                // Only materials of sections used by at least one panel count, matched
                // case-insensitively. For f'c the smallest positive value is taken: used materials
                // at 25 and 30 give safeFc = 25.
                var used = new HashSet<string>(model.Panels.Select(p => p.Section).Where(q => !string.IsNullOrEmpty(q)), StringComparer.OrdinalIgnoreCase);
                var sec = new HashSet<string>(sf.Sections.Where(q => used.Contains(q.Name) && !string.IsNullOrEmpty(q.Material)).Select(q => q.Material), StringComparer.OrdinalIgnoreCase);
                Table t = ctx.Etabs.GetTable("Material Properties - Concrete Data");
                for (int i = 0; i < t.RowCount; i++)
                    if (sec.Contains(t.Get(i, "Material") ?? "")
                        && double.TryParse(t.Get(i, "Fc"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
                        safeFc = safeFc <= 0 ? v : Math.Min(safeFc, v);
                // If the rebar table has exactly one row, its Fy is used whatever its name.
                // Otherwise only rows named REBAR qualify, and the last qualifying row wins.
                Table r = ctx.Etabs.GetTable("Material Properties - Rebar Data");
                for (int i = 0; i < r.RowCount; i++)
                    if (double.TryParse(r.Get(i, "Fy"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0
                        && (r.RowCount == 1 || string.Equals(r.Get(i, "Material"), "REBAR", StringComparison.OrdinalIgnoreCase)))
                        safeFy = v;
            }
            catch (Exception ex) { ctx.Log("مصالحِ مدلِ SAFE خوانده نشد: " + ex.Message); }

            // Resolve receives the model value, the form value and a fixed fallback (25 for f'c,
            // 400 for fy), plus a label for logging. A model value of 0 means nothing was read
            // from SAFE.
            options.Fc = ModelMaterial.Resolve (safeFc, ctx.GetNumber ("Fc", 0), 25
                , "f'c شالوده (SAFE)"
                , ctx.Log);
            options.Fy = ModelMaterial.Resolve (safeFy, ctx.GetNumber ("Fy", 0), 400
                , "fy (SAFE)"
                , ctx.Log);
        }
        else
        {
            // ETABS path: SapModel is cast directly to the ETABS API type, and units are set to N,
            // mm, °C so every length that is read is in millimetres.
            ETABSv1.cSapModel sapModel = (ETABSv1.cSapModel)ctx.Etabs.SapModel;

            sapModel.SetPresentUnits (ETABSv1.eUnits.N_mm_C);
            ctx.Log("واحد مدل روی N-mm گذاشته شد — همهٔ طول‌ها میلی‌متر.");

            // DrawGradeBeams is passed to the reader, so grade beams are read only when they are
            // also to be drawn.
            model = FoundationLayout.Read (ctx, sapModel, options.DrawGradeBeams);
            model.Source = "ETABS";
            // f'c fallback chain: panel area sections first, then grade-beam frame sections, then
            // column sections. The first positive value wins and the chain stops there.
            double planFc = ModelMaterial.AreaFc(sapModel, model.Panels.Select(p => p.Section), ctx.Log);
            if (planFc <= 0) planFc = ModelMaterial.FrameFc(sapModel, model.GradeBeams.Select(b => b.Section), ctx.Log);
            if (planFc <= 0) planFc = ModelMaterial.FrameFc(sapModel, model.Columns.Select(c => c.Section), ctx.Log);
            options.Fc = ModelMaterial.Resolve (planFc, ctx.GetNumber ("Fc", 0), 25, "f'c شالوده", ctx.Log);
            // fy comes only from the column frame sections. Any non-positive result is left to
            // Resolve's form value or its 400 fallback.
            options.Fy = ModelMaterial.Resolve (ModelMaterial.FrameFy (sapModel, model.Columns.Select(c => c.Section), ctx.Log), ctx.GetNumber ("Fy", 0), 400, "fy (میلگردِ ستونِ پایه)", ctx.Log);
        }

        // IsEmpty stops the run before any drawing starts. The message explains the slab section
        // types (Mat or Footing) that count as foundations.
        if (model.IsEmpty)
            return ControlResult.Failed ("نه شالوده‌ای در مدل پیدا شد، نه ستونی، نه شناژی. اگر فونداسیون را در SAFE ساخته‌ای، این مدل چیزی برای کشیدن ندارد. اگر در ایتبس ساخته‌ای، مقطعِ عضوهای سطحیِ شالوده باید در Define > Section Properties > Slab از نوع **Mat** یا **Footing** باشد — نوعِ Slab سقف حساب می‌شود و کارِ پلاگین «نقشهٔ سقف» است.");

        // Tags follow the list order returned by Types: the first type is F1, the second F2, and
        // so on. These tags appear in the type table and on the drawings.
        List<FoundationType> types = FoundationLayout.Types (model.Panels);
        for (int i = 0; i < types.Count; i++)
            types[i].Tag = "F" + (i + 1);

        // Without DrawGrid the grid stays an empty list. AddMessages reports a missing grid only
        // when DrawGrid was requested.
        List<GridLine> grid = options.DrawGrid ? GridData.Read (ctx) : new List<GridLine>();

        // فونداسیونِ خودِ SAFE
        if (model.Safe != null)
            return DrawSafe(ctx, model, types, grid, options, safeNotes);

        // Everything below is stacked downward from the plan. Each drawer returns a bottom Y, and
        // the next one starts at that Y minus GapMm. With PlanGapM = 5, GapMm is 5000 mm.
        double nextY = FoundationPlanDrawer.Draw (ctx, model, types, grid, options).Bottom - options.GapMm;

        // Defaults to zero drawn sections with the bottom at nextY, so the summary message still
        // works when sections are switched off or there are no types.
        FoundationExtent extent = new FoundationExtent { Drawn = 0, Bottom = nextY };
        if (ctx.GetBool ("DrawSections", true) && types.Count > 0)
        {
            extent = FoundationSectionDrawer.Draw (ctx, types, nextY, options);
            nextY = extent.Bottom - options.GapMm;
        }

        int details = 0;
        if (ctx.GetBool ("DrawDetails", true))
        {
            // Space below is reserved only if at least one detail was drawn: 40 text heights at
            // the detail scale plus the gap.
            details = FoundationDetailDrawer.Draw (ctx, types, model, nextY, options);
            if (details > 0)
                nextY -= options.TextAt (options.DetailScale) * 40 + options.GapMm;
        }

        BarSchedule listofer = null;
        if (ctx.GetBool ("DrawListofer", true))
        {
            listofer = FoundationListofer.Build (model, types, options);
            ListoferDrawer.Draw (ctx, listofer, 0, nextY, options.PlanScale, options.TextHeightPaperMm);
            ctx.Log ("لیستوفر: " + listofer.Rows().Count + " ردیف، " + listofer.TotalWeight.ToString("0") + " کیلوگرم فولادِ حداقل");
            // Reserves 2.2 text heights per schedule row, plus 20 more, plus the gap. For example,
            // 10 rows at text height T take 42T + GapMm.
            nextY -= listofer.Rows().Count * options.TextAt (options.PlanScale) * 2.2 + options.TextAt (options.PlanScale) * 20 + options.GapMm;
        }

        // The grid plan is drawn only when grid lines were read; its returned Y minus the gap
        // becomes the new bottom.
        if (ctx.GetBool ("DrawGridPlan", true) && grid.Count > 0)
            nextY = GridPlanDrawer.Draw (ctx, grid, 0, nextY, options.PlanScale, options.TextHeightPaperMm) - options.GapMm;

        // Zooming before the sheet step lets the drawn content be seen in full even when DrawSheet
        // is off.
        ctx.Cad.ZoomExtents();

        SheetResult sheet = null;
        if (ctx.GetBool ("DrawSheet", true))
        {
            // The sheet carries the foundation plugin name, the version and an F- prefix.
            // Materials and notes are added before Draw lays out the frame.
            SheetInfo sheetInfo = SheetLayout.FromForm (ctx, "FOUNDATION DRAWINGS", options.PlanScale);
            sheetInfo.Plugin = "foundationplan";
            sheetInfo.Version = Version;
            sheetInfo.Prefix = "F-";

            SheetLayout.AddCommonMaterials (sheetInfo, options.Fc, options.Fy, options.CoverBottom);
            sheetInfo.Material ("COVER TOP", ((int)options.CoverTop) + " mm");
            sheetInfo.Material ("MIN THICKNESS", "300 mm - 9-15-3-1-2");
            sheetInfo.Material ("LEAN CONCRETE", ((int)options.LeanConcrete) + " mm");
            sheetInfo.Note ("COVER 75 AGAINST EARTH - TABLE 9-4-6");
            sheetInfo.Note ("QUANTITIES ARE CODE MINIMUM - ETABS DOES NOT DESIGN FOOTINGS");
            sheetInfo.Note ("PUNCHING AND ONE-WAY SHEAR NOT CHECKED HERE");
            // یادداشت‌های لرزه‌ای ۹-۲۰-۹
            foreach (string n in FoundationSeismic.Notes(model.Panels.Count > 0, model.GradeBeams.Count > 0))
                sheetInfo.Note (n);

            // The sheet extents start from a box spanning x 0 to 20000 and y nextY to 0, so the
            // frame covers everything stacked above nextY.
            double[] extents = SheetLayout.Extents (ctx, new double[] { 0, nextY, 20000, 0 });
            sheet = SheetLayout.Draw (ctx, sheetInfo, extents);

            ctx.Cad.ZoomExtents();
        }

        // The returned path is shown in the summary message and also stored as DrawingPath.
        string drawingPath = TitleBlock.Finish (ctx, true);

        ControlResult result = ControlResult.Ok (
            "نقشهٔ فونداسیون کشیده شد — "
            + model.Panels.Count + " شالوده در " + types.Count + " تیپ، "
            + model.Columns.Count + " ستون پایه، "
            + model.GradeBeams.Count + " شناژ، "
            + extent.Drawn + " مقطع، " + details + " دیتیل. نقشه: " + drawingPath);

        // The type table is added on every path that reaches this point.
        result.AddTable (TypeTable (types, options));
        // The rebar list comes from FndRebar.Bars after Build, the same data that goes onto the
        // drawing.
        if (model.Safe != null)
        {
            // نقشهٔ میلگرد — از همان مسیر که در صفحه می‌رود
            FndRebar.Build (model, options);
            var bt = new ResultTable("میلگردِ شالوده (CONT سراسری + ADD تقویتی از طراحیِ SAFE)",
                new string[] { "پانل", "رو", "جهت", "میلگرد", "نوار" });
            foreach (var b in FndRebar.Bars)
                bt.AddRow(b.Panel.UniqueName, b.Top ? "بالا" : "پایین", b.AlongX ? "X" : "Y", b.Text, b.Strip);
            result.AddTable(bt);
            if (model.Safe.Spans.Count > 0)
            {
                var st = new ResultTable("طراحیِ نواری SAFE (فولادِ لازم در عرضِ نوار، mm²)",
                    new string[] { "نوار", "دهانه", "بالا ابتدا/وسط/انتها", "پایین ابتدا/وسط/انتها", "وضعیت" });
                foreach (WSpan s in model.Safe.Spans)
                    st.AddRow(s.Strip, s.SpanId,
                        ((int)s.TopStart) + " / " + ((int)s.TopMiddle) + " / " + ((int)s.TopEnd),
                        ((int)s.BotStart) + " / " + ((int)s.BotMiddle) + " / " + ((int)s.BotEnd),
                        string.IsNullOrEmpty(s.Status) ? "OK" : s.Status);
                result.AddTable(st);
            }
            if (model.Safe.Punching.Count > 0)
                result.AddTable(PunchTable(model));
            foreach (string n in safeNotes) result.AddMessage(n);
            PunchMessages(result, model);
        }
        // The grade-beam table is added only when at least one grade beam was read.
        if (model.GradeBeams.Count > 0)
            result.AddTable (GradeBeamTable (model));
        // Any is checked before adding the tables and the weight, so an empty schedule adds
        // neither tables nor SteelWeightKg.
        if (listofer != null && listofer.Any)
        {
            result.AddTable (listofer.ToTable());
            result.AddTable (listofer.ToSummaryTable());
            result.Set ("SteelWeightKg", System.Math.Round (listofer.TotalWeight, 1));
        }
        // The fixed messages about minimum steel, shear, cover and references are added on this
        // ETABS path only; DrawSafe does not call AddMessages.
        AddMessages (result, grid, options, model, types);
        if (listofer != null && listofer.Any)
        {
            // This warning and the Unknowns list are shown only when a non-empty schedule was
            // added above.
            result.AddMessage ("⚠⚠ **لیستوفر، کفِ مصرف است و نه مصرف واقعی.** ایتبس شالودهٔ سطحی را طراحی نمی‌کند، پس آرماتور خمشیِ محاسبه‌شده‌ای وجود ندارد که شمرده شود. آنچه در جدول است شبکهٔ حداقلِ بندهای ۹-۹-۶-۱-۱ و ۹-۱۰-۷-۱-۲ و ۹-۱۹-۴-۳ است. برای وزنِ واقعی، خروجی طراحیِ SAFE لازم است.");
            foreach (string u in listofer.Unknowns)
                result.AddMessage ("⚠ در لیستوفر نیامده: " + u);
        }
        // Only the ETABS path draws a sheet, so only this path can report paper size and fit.
        AddSheetMessage (result, sheet, options.PlanScale);

        result.Set ("DrawingPath", drawingPath);
        result.Set ("FoundationPanelCount", model.Panels.Count);
        result.Set ("FoundationTypeCount", types.Count);
        result.Set ("BaseLevelMm", model.BaseZ);
        // Last message of the result; it is skipped when no seismic system was read.
        AddSeismicMessage(result);
        return result;
    }

    // ---------------- نوارهای طراحیِ SAFE — همه دیده می‌شوند ----------------

    /// <summary>
    /// سرنوشتِ هر نوارِ SAFE روی نقشه — تا هیچ نوار بی‌خبر نماند.
    /// </summary>
    private static void StripCheck(ControlResult result, WaffleModel safe)
    {
        // جدولِ نوارها خوانده نشد — ساکت گزارش نکن که «هیچ نواری طراحی نشده»
        if (!safe.StripTableFound)
        {
            // Without the strip table, the method warns, fails the result and returns before any
            // strip counts or the fate table are produced.
            result.AddMessage("⚠ **جدولِ نوارهای SAFE («Strip Object Connectivity») در این مدل خوانده نشد** — هیچ نوارِ طراحی‌ای در نقشه نیست. اگر در SAFE نوار گذاشته‌اید، این نسخهٔ SAFE جدول را با نامِ دیگری می‌دهد؛ فایل را برای پشتیبانی بفرستید.");
            result.Passed = false;
            result.Set("Status", "warning");
            return;
        }

        // A single strip name can have several pieces in safe.Strips; the table shows one row per
        // name with its piece count.
        var sNames = safe.StripNames;
        var tbl = new ResultTable("نوارهای طراحیِ SAFE — سرنوشتِ هر نوار در نقشه",
                                  new string[] { "نوار", "لایه", "تکه", "در نقشه", "توضیح" });
        var missed = new List<string>();
        foreach (string name in sNames)
        {
            StripFate fate;
            // Names missing from FndRebar.Fate count as NotRead. This is why FndRebar.Build has to
            // run before StripCheck, as it does in DrawSafe.
            if (!FndRebar.Fate.TryGetValue(name, out fate)) fate = StripFate.NotRead;
            // همهٔ تکه‌های نوار
            var strips = safe.Strips.Where(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            string why;
            safe.StripIssues.TryGetValue(name, out why);
            string note = FndRebar.FateFa(fate);
            if (FndRebar.Skewed.Contains(name)) note += "؛ نوار مورب است و میلگردش موازیِ محورِ نزدیک‌تر کشیده شد";
            if (!string.IsNullOrEmpty(why)) note += "؛ ⚠ " + why;
            tbl.AddRow(name, strips.Count > 0 ? strips[0].Layer : "—",
                       strips.Count, fate == StripFate.Add ? "ADD" : fate <= StripFate.Cont ? "فقط CONT" : "کشیده نشد", note);
            // A strip counts as missed if its fate is past Cont or if StripIssues has a reason for
            // it, even when it was drawn.
            if (fate > StripFate.Cont || !string.IsNullOrEmpty(why)) missed.Add(name);
        }
        result.AddTable(tbl);

        // Counts names whose fate is exactly Add; names absent from Fate are not counted.
        int withAdd = sNames.Count(n => FndRebar.Fate.TryGetValue(n, out StripFate f) && f == StripFate.Add);
        result.Set("SafeStripCount", sNames.Count);
        result.Set("SafeStripsWithAdd", withAdd);
        result.Set("SafeStripsUnaccounted", 0);

        // خودِ برگه هم باید چک شود — FDB درست خوانده شود ولی نقشه
        // سراسری باشد، کنترلی که فقط فایل را می‌خواند عیبش را
        // نگرفت. هر نوار روی برگه‌های تقویتیِ F-02 و F-03 با نامش نوشته
        // می‌شود؛ آنچه نامش نیست نرفته
        int drawnCount = sNames.Count(n => FndDrawer.StripsOnPlan.Contains(n));
        result.Set("SafeStripsDrawn", drawnCount);
        var unDrawn = sNames.Where(n => !FndDrawer.StripsOnPlan.Contains(n)).ToList();
        if (unDrawn.Count > 0)
        {
            // Lists at most 10 names and adds an ellipsis when there are more; the full list is in
            // the table.
            result.AddMessage("⚠ **" + unDrawn.Count + " از " + sNames.Count
                + " نوارِ SAFE روی برگه‌های تقویتی کشیده نشد** ("
                + string.Join("، ", unDrawn.Take(10)) + (unDrawn.Count > 10 ? "، ..." : "")
                + ") — علتِ هر کدام در جدولِ «نوارهای طراحیِ SAFE» و جدولِ نوارهای ستونِ جدول‌ها.");
            // Undrawn names join missed without creating duplicates, so each name is reported once
            // below.
            foreach (string n in unDrawn)
                if (!missed.Contains(n)) missed.Add(n);
        }
        else if (sNames.Count > 0)
            result.AddMessage("کنترلِ خودکار: هر " + sNames.Count
                + " نوارِ SAFE با نامش روی برگه‌های تقویتیِ F-02 و F-03 کشیده شد.");

        // With zero strips, unDrawn is empty and the success branch above is skipped. Only this
        // note is added, and Passed is left as it was.
        if (sNames.Count == 0)
        {
            result.AddMessage("مدلِ SAFE نوارِ طراحی (Design Strip) ندارد — فقط شبکهٔ سراسری کشیده شد.");
            return;
        }
        // The "mesh is enough" count is total minus ADD minus missed. Example: 12 strips, 5 with
        // ADD and 2 missed gives 5.
        result.AddMessage("**نوارهای SAFE: " + sNames.Count + " نوار در مدل** — "
            + withAdd + " نوار میلگردِ تقویتی (ADD) گرفت، "
            + (sNames.Count - withAdd - missed.Count) + " نوار با شبکهٔ سراسری بس است (روی برگه‌های تقویتیِ F-02/F-03 با نام و علت آمده)"
            + (missed.Count > 0 ? "، و **" + missed.Count + " نوار کشیده نشد یا کامل خوانده نشد**" : "")
            + ". فهرستِ کامل در جدولِ «نوارهای طراحیِ SAFE» و جدولِ نوارهای ستونِ جدول‌ها.");
        if (missed.Count > 0)
        {
            foreach (string n in missed)
            {
                FndRebar.Fate.TryGetValue(n, out StripFate f);
                string why;
                safe.StripIssues.TryGetValue(n, out why);
                // A strip whose fate is up to Cont is reported as not fully drawn. The reason is
                // the StripIssues text if present, otherwise the fate text.
                result.AddMessage("⚠ **نوارِ " + n + " کشیده نشد" + (f <= StripFate.Cont ? " کامل" : "")
                    + "** چون " + (string.IsNullOrEmpty(why) ? FndRebar.FateFa(f) : why) + ".");
            }
            // Any missed strip fails the result, overriding the Passed = true set earlier in
            // DrawSafe.
            result.Passed = false;
            result.Set("Status", "warning");
        }
    }

    /// <summary>True وقتی برشِ پانچِ نشان‌داده‌شده کنترلِ خودِ «طراحیِ فونداسیون» است.</summary>
    private static bool FromFoundationDesign => FndDrawer.PunchSource != "SAFE";

    /// <summary>
    /// The title depends on the punching source. Rows are sorted by Ratio, highest first. A NaN
    /// PlainRatio and an empty RemedyText both show as a dash.
    /// </summary>
    private static ResultTable PunchTable (FoundationModel model)
    {
        var t = new ResultTable ((FromFoundationDesign ? "برشِ پانچ — کنترلِ «طراحیِ فونداسیون» (از تعادل؛ مرجع، چون SAFE لبه و گوشه را حساب نمی‌کند)" : "برشِ پانچ SAFE"),
              new string[] { "نقطه", "X (mm)", "Y (mm)", "موقعیت", "نسبت", "وضعیت",
                             "نسبتِ بتنِ تنها", "راهِ حل" });
        foreach (var p in model.Safe.Punching.OrderByDescending(q => q.Ratio))
            t.AddRow (p.Point, (int)p.X, (int)p.Y, p.Location,
                      p.Ratio.ToString ("0.00"), p.Status,
                      double.IsNaN (p.PlainRatio) ? "—" : p.PlainRatio.ToString ("0.00"),
                      string.IsNullOrEmpty (p.RemedyText) ? "—" : p.RemedyText);
        return t;
    }

    /// <summary>پیغام‌های برشِ پانچ برای گزارش.</summary>
    private static void PunchMessages (ControlResult result, FoundationModel model)
    {
        // A failure needs both Ratio > 1 and a status other than OK, compared case-insensitively.
        // Ratio 1.05 with status "OK" is not counted.
        int failed = model.Safe.Punching.Count(q => q.Ratio > 1 && !string.Equals(q.Status, "OK", StringComparison.OrdinalIgnoreCase));
        // For foundation-design punching, the remedies are reported first. Failures then warn and
        // return; otherwise an all-pass message is added. With SAFE punching, only failures
        // produce a message.
        if (FromFoundationDesign)
        {
            int stirrups = model.Safe.Punching.Count(q => q.Remedy == "Stirrups");
            int caps = model.Safe.Punching.Count(q => q.Remedy == "Cap");
            if (stirrups + caps > 0)
                result.AddMessage("برشِ پانچِ " + (stirrups + caps) + " ستون با "
                    + (stirrups > 0 ? stirrups + " خاموتِ برشی (۹-۸-۵-۴-۱، جدولِ ۹-۱۰-۴)" : "")
                    + (stirrups > 0 && caps > 0 ? " و " : "")
                    + (caps > 0 ? caps + " کتیبهٔ برشی زیرِ پی (۹-۱۰-۶-۶-۵)" : "")
                    + " قبول شده که «طراحیِ فونداسیون» تعیین کرده؛ روی برگهٔ سنجاقیِ F-08 و جدولِ پانچ آمده است.");
            if (failed > 0)
            {
                result.AddMessage("⚠ **برشِ پانچ در " + failed + " ستون قبول نیست** (کنترلِ «طراحیِ فونداسیون»، نسبت > ۱) — پکِ «پی و دیوارِ حائل» را با دورهای بیشتر دوباره اجرا کنید.");
                return;
            }
            result.AddMessage("برشِ پانچِ همهٔ " + model.Safe.Punching.Count + " ستون طبقِ کنترلِ «طراحیِ فونداسیون» قبول است (ملاک همین است، نه جدولِ پانچِ SAFE که لبه و گوشه را حساب نمی‌کند).");
            return;
        }
        if (failed > 0)
            result.AddMessage("⚠ **برشِ پانچ در " + failed + " ستون در SAFE قبول نیست** (نسبت > ۱) — ضخامتِ شالوده یا ابعادِ ستون را بازبینی کنید. جدولِ پانچ روی جدولِ نوارهای ستونِ جدول‌ها هم آمده.");
    }

    /// <summary>خطِ کنترلِ لرزه‌ای ۹-۲۰-۹ برای گزارش.</summary>
    private static void AddSeismicMessage (ControlResult result)
    {
        // Reads the static system set in Run; with none set, no message is added.
        var s = FoundationSeismic.System;
        if (s == null) return;
        result.AddMessage ("**ضوابطِ لرزه‌ایِ شالوده (۹-۲۰-۹)** از سیستمِ لرزه‌برِ پکِ ۱ — " + s.Describe()
            + ". " + (s.Ductile
                ? "سازه شکل‌پذیریِ متوسط یا زیاد دارد، پس یادداشت‌های ۹-۲۰-۹-۲ (مهارِ fy، قلابِ ۹۰ درجه رو به مرکز، "
                  + (FoundationSeismic.DowelClause != null ? "محصورشدگیِ ۳۰۰ میلی‌متری " + FoundationSeismic.DowelClause + "، " : "")
                  + "آرماتورِ بالا در برکنش) و کلافِ لرزه‌ای (۹-۲۰-۹-۴) روی برگه آمد."
                : "سازه کم‌شکل‌پذیر است و ۹-۲۰-۹ لازم نیست (۹-۲۰-۹-۲-۱)."));
    }

    /// <summary>
    /// نقشهٔ فونداسیون از روی خودِ فایل SAFE — وقتی «طراحیِ فونداسیون» را پکِ فونداسیون حساب کرده.
    /// </summary>
    private static ControlResult DrawSafe (ControlContext ctx, FoundationModel model, System.Collections.Generic.IList<FoundationType> types,
        System.Collections.Generic.List<GridLine> grid, FoundationOptions options, System.Collections.Generic.List<string> safeNotes)
    {
        // Build fills FndRebar.Bars, Panels and Fate. Draw, the tables below and StripCheck all
        // read these, so Build must come first.
        FndRebar.Build (model, options);
        FndDrawer.Version = Version;
        // کادرِ مشخصاتِ پروژهٔ هر برگه از فرمِ TitleBlock
        int sheetCount = FndDrawer.Draw (ctx, model, types, grid, options,
            TitleBlock.ProjectOf (ctx), TitleBlock.DesignerOf (ctx), ctx.GetText ("SheetDate", ""));
        // Zooming after all sheets are drawn and before Finish.
        ctx.Cad.ZoomExtents();

        string dwg = TitleBlock.Finish (ctx, true);

        // Bars that are not Cont are counted as reinforcement groups that come from the SAFE
        // design.
        int dowels = FndRebar.Bars.Count (b => !b.Cont);
        ControlResult result = ControlResult.Ok ("نقشهٔ فونداسیون از SAFE کشیده شد — "
            + model.Panels.Count + " شالوده در " + types.Count + " تیپ، "
            + model.Columns.Count + " ستون، " + sheetCount + " برگه به چیدمانِ الگو (ابعاد، تقویتی و تیپِ پایین و بالا، سنجاقیِ A و B، مقطع‌ها) + ستونِ جدول‌ها، "
            + dowels + " دستهٔ میلگردِ تقویتی از طراحیِ SAFE. نقشه: " + dwg);

        result.AddTable (TypeTable (types, options));

        var bt = new ResultTable("میلگردِ شالوده (CONT سراسری + ADD تقویتی از طراحیِ SAFE)",
             new string[] { "پانل", "رو", "جهت", "میلگرد", "نوار SAFE" });
        foreach (var b in FndRebar.Bars)
            bt.AddRow(b.Panel.UniqueName, b.Top ? "بالا" : "پایین", b.AlongX ? "X" : "Y", b.Text, b.Strip);
        result.AddTable(bt);

        // The punching table needs at least one row; with no rows, a separate warning is added
        // further down instead.
        if (model.Safe.Punching.Count > 0)
            result.AddTable (PunchTable (model));
        foreach (string n in safeNotes) result.AddMessage (n);
        // یادداشت‌های ۹-۲۰-۹ در حالتِ SAFE
        AddSeismicMessage (result);
        if (!model.Safe.HasDesign)
            result.AddMessage ("⚠ **مدلِ SAFE نتیجهٔ طراحیِ نواری نداشت** — فقط شبکهٔ سراسریِ حداقل کشیده شد. در SAFE نوارِ طراحی (Design Strip) بگذارید و طراحی را اجرا کنید، یا گزینهٔ «اجرای طراحی» را روشن بگذارید.");
        PunchMessages (result, model);
        // A bar is dense if it is not Cont, has a positive spacing, and that spacing is smaller
        // than its panel's MeshSpacing. Mesh 200 with ADD at 150 counts. The example shown is the
        // dense bar with the largest diameter.
        var dense = FndRebar.Bars.Where(b => !b.Cont && b.Spacing > 0 && FndRebar.Panels.Any(q => q.Panel == b.Panel && b.Spacing < q.MeshSpacing)).ToList();
        if (dense.Count > 0)
            result.AddMessage("⚠ **میلگردِ تقویتی در " + dense.Count + " ناحیه از شبکه متراکم‌تر است** (مثلاً " + dense.OrderByDescending(b => b.Dia).First().Text + ") — فولادِ لازمِ SAFE خیلی بالاست؛ ضخامتِ شالوده را بازبینی کنید و فاصلهٔ آزادِ میلگردها را کنترل کنید.");
        if (model.Safe.Punching.Count == 0)
            result.AddMessage("⚠ **مدلِ SAFE نتیجهٔ برشِ پانچ ندارد** — پانچ کنترل نشده. طراحیِ دال (Run Slab Design) را در SAFE اجرا کنید یا گزینهٔ «اجرای طراحی» را روشن بگذارید؛ وگرنه برشِ دوطرفه را طبقِ ۹-۱۵-۲-۶-۲ دستی کنترل کنید.");
        // Uncalculated SAFE punching rows are counted only when SAFE is the punching source; the
        // foundation-design CSV replaces them otherwise.
        int uncontrolled = FromFoundationDesign ? 0 : model.Safe.Punching.Count(q => !WaffleData.IsCalculated(q));
        if (uncontrolled > 0)
            result.AddMessage("⚠ **SAFE برشِ پانچ را در " + uncontrolled + " ستون حساب نکرد** (Not Calculated). SAFE جایی که شناژ به ستون می‌رسد پانچ را کنترل نمی‌کند؛ این یعنی «کنترل‌نشده»، نه «قبول». اگر این FDB از پکِ «پی و دیوارِ حائل» (foundationdesign) است، کنترلِ پانچِ خودِ آن (از تعادل، برای ستون‌های لبه و گوشه هم) ملاک است — نتیجه‌اش را در خروجیِ همان پک ببینید؛ وگرنه برشِ دوطرفه را طبقِ ۹-۱۵-۲-۶-۲ دستی کنترل کنید.");

        // Passed is set true here, after the earlier warnings. Only StripCheck, column overhang
        // and a missing foundation can turn it false after this point.
        result.Passed = true;

        // سرنوشتِ نوارهای طراحی
        StripCheck(result, model.Safe);

        // کنترلِ خودکار: ستون درونِ شالوده است و به لبه نزدیک نیست
        var edges = FndDrawer.ColumnEdges;
        // Out > 0 means the column sticks out of the footing. Every other entry, Out <= 0, is
        // counted as tight and listed with its Edge distance.
        int overhang = edges.Count(q => q.Out > 0);
        int tight    = edges.Count(q => q.Out <= 0);
        result.Set("ColumnsOutsideFooting", overhang);
        result.Set("ColumnsAtFootingEdge", tight);
        if (edges.Count > 0)
        {
            var et = new ResultTable("ستون و لبهٔ پی (کنترلِ خودکار)",
                new string[] { "ستون", "X (mm)", "Y (mm)", "بیرون‌زدگی (mm)", "فاصلهٔ بَر تا لبهٔ پی (mm)" });
            foreach (var q in edges)
                et.AddRow(q.Name, (int)q.X, (int)q.Y, (int)q.Out, (int)q.Edge);
            result.AddTable(et);
        }
        // Any overhang fails the result and lists up to eight columns with their overhang in
        // millimetres.
        if (overhang > 0)
        {
            result.AddMessage("⚠ **" + overhang + " ستون از پی بیرون زده** ("
                + string.Join("، ", edges.Where(q => q.Out > 0).Take(8)
                    .Select(q => q.Name + ": " + (int)q.Out + " mm")) + ") — جای ستون یا ابعادِ پی را در مدلِ SAFE بازبینی کنید.");
            result.Passed = false;
            result.Set("Status", "warning");
        }
        else
            result.AddMessage("کنترلِ خودکار: هر " + model.Columns.Count + " ستون درونِ پی است"
                + (tight > 0 ? "؛ بَرِ " + tight + " ستون روی لبهٔ پی یا کمتر از ۵ سانت تا آن است ("
                    + string.Join("، ", edges.Take(8).Select(q => q.Name + ": " + (int)q.Edge + " mm")) + ") — همان‌طور که در مدلِ SAFE است." : "."));

        // Zero panels fails the result even though the sheets were drawn.
        if (model.Panels.Count == 0)
        {
            result.AddMessage("⚠ **هیچ شالوده‌ای کشیده نشد**: مدلِ ایتبس پی ندارد و فایلِ SAFE ِ «طراحیِ فونداسیون» (‎<مدل>-FND.FDB‎) هم پیدا نشد. پکِ «پی و دیوارِ حائل» را روی همین مدل اجرا کنید و بعد این نقشه را دوباره بزنید.");
            result.Passed = false;
            result.Set("Status", "warning");
        }
        result.Set ("DrawingPath", dwg);
        result.Set ("FoundationPanelCount", model.Panels.Count);
        result.Set ("FoundationTypeCount", types.Count);
        return result;
    }

    private static void AddSheetMessage (ControlResult result, SheetResult sheet, double scale)
    {
        // A null sheet means DrawSheet was off, so neither PaperSize nor a message is added.
        if (sheet == null)
            return;

        result.Set ("PaperSize", sheet.Label);
        // When the content does not fit, the suggested scale is rounded up: SuggestedScale 73.2
        // suggests 1:74.
        result.AddMessage (sheet.Fits
            ? "کادر روی **" + sheet.Label + "** در مقیاس ۱:" + ((int)scale) + " کشیده شد. جدول مشخصات مصالح و مفروضاتِ همین اجرا هم رویش رفت."
            : "⚠ **محتوا در " + sheet.Label + " جا نشد.** کادر کشیده شد ولی نقشه از آن بیرون می‌زند. یا مقیاس را روی ۱:" + ((int) System.Math.Ceiling (sheet.SuggestedScale)) + " بگذار، یا کاغذ بزرگ‌تر انتخاب کن، یا کار را در چند اجرا بشکن.");
    }

    private static void AddMessages (ControlResult result, System.Collections.Generic.List<GridLine> grid, FoundationOptions options, FoundationModel model, System.Collections.Generic.IList<FoundationType> types)
    {
        // Reported only when the grid was requested but came back empty.
        if (grid.Count == 0 && options.DrawGrid)
            result.AddMessage ("محورها کشیده نشدند چون جدول محورهای مدل خوانده نشد.");

        // The skipped-slab count is appended only when it is positive.
        if (model.Panels.Count == 0)
            result.AddMessage ("⚠ **هیچ شالودهٔ سطحی در مدل نبود** — فقط ستون‌های پایه و شناژ کشیده شدند. برای اینکه شالوده هم بیاید، مقطعِ عضوهای سطحی باید در ایتبس از نوع **Mat** (رادیه) یا **Footing** (منفرد و نواری) باشد. " + (model.SlabPanelsSkipped > 0 ? model.SlabPanelsSkipped + " عضو سطحیِ دیگر در مدل هست که نوعشان شالوده نیست و رد شدند." : ""));
        if (model.Columns.Count == 0)
            result.AddMessage ("ستونِ قائمی در ترازِ پایه پیدا نشد، پس دیتیل انتظار و کرسی کشیده نشد.");
        if (options.DrawGradeBeams && model.GradeBeams.Count == 0)
            result.AddMessage ("شناژی در ترازِ پایه پیدا نشد. شناژ باید در ایتبس به‌صورت عضو خطیِ افقی در همان ترازِ پای ستون‌ها مدل شده باشد.");

        result.AddMessage ("⚠ **این پلاگین تحلیل و طراحی نمی‌گیرد.** ایتبس شالودهٔ سطحی را طراحی نمی‌کند — آن کارِ SAFE است. پس **آرماتور خمشیِ محاسبه‌شده روی نقشه نمی‌رود**؛ هرچه می‌رود حداقلِ آیین‌نامه‌ای است و روی خودِ نقشه `MIN` علامت خورده تا مجری بداند کفِ ضابطه را می‌بیند و نه نتیجهٔ طراحی.");
        result.AddMessage ("⚠ **برشِ پانچ و برشِ یک‌طرفه محاسبه نمی‌شوند.** هر دو به نیروی ضریب‌دارِ ستون نیاز دارند. محلِ مقطع بحرانی طبق جدول ۹-۱۵-۱ و بند ۹-۱۵-۲-۶-۲ روی نقشه علامت خورده، ولی خودِ کنترل انجام نشده.");
        result.AddMessage ("**کاورِ ۷۵ روی وجه خاکی از جدول ۹-۴-۶ است** (سطر «بتن در تماس دائم با خاک»). کاورِ ۲۰ یا ۴۰ که برای دال و تیر درست است، اینجا غلط است — و غلط بودنش روی نقشه دیده نمی‌شود.");

        // شالودهٔ منفردِ مستطیلی با توزیعِ نواری
        int pierced = types.Count(t => t.Kind == FoundationKind.Isolated && t.TwoWay
            && Mabhas9Foundation.NeedsBandDistribution(t.LongSide, t.ShortSide));
        // Counts isolated two-way types whose side lengths need band distribution; each such type
        // received the band detail.
        if (pierced > 0)
            result.AddMessage ("**" + pierced + " تیپ شالودهٔ منفردِ مستطیلی دیتیل توزیع نواری گرفت** — بند ۹-۱۵-۳-۳-۳-ب. در جهت کوتاه، سهمِ `γs = 2/(β+1)` در نواری به عرضِ ضلع کوتاه با مرکزیتِ ستون می‌رود و بقیه بیرونش. نقشه‌ای که این را نکشد، مجری یکنواخت می‌بندد و وسطِ شالوده کم‌آرماتور می‌ماند.");

        // مراجع
        result.AddMessage ("ضوابط عددی از فصل ۹-۱۵ است، و برای آرماتور از بندهایی که ۹-۱۵ به آنها ارجاع می‌دهد: ۹-۹-۶-۱-۱ و ۹-۱۰-۷-۱-۲ (حداقل خمشی `0.0018Ag`)، ۹-۱۹-۴ (حرارتی و جمع‌شدگی)، فصل ۹-۲۱ (طول گیرایی)، و جدول ۹-۴-۶ (پوشش).");
        result.AddMessage ("⚠ **شالودهٔ عمیق (شمع) کشیده نمی‌شود.** فصل ۹-۱۵ آن را دارد ولی این پلاگین فقط شالودهٔ سطحی را می‌کشد.");
    }

    private static FoundationOptions ReadOptions (ControlContext ctx)
    {
        // A non-positive text height falls back to 2.0 mm on paper.
        double th = ctx.GetNumber("TextHeightMm", 2.0);
        if (th <= 0) th = 2.0;
        // Scales, covers and bar sizes fall back through Positive when they are zero or negative.
        // LeanConcrete is clamped at 0 so a zero lean layer is kept. Fc and Fy default to 25 and
        // 400 until RunCore overwrites them.
        return new FoundationOptions
        {
            PlanScale = Positive (ctx.GetNumber ("Scale", 50), 50),
            SectionScale = Positive (ctx.GetNumber ("SectionScale", 25), 25),
            DetailScale = Positive (ctx.GetNumber ("DetailScale", 25), 25),
            TextHeightPaperMm = th,
            GapMm = ctx.GetNumber ("PlanGapM", 5) * 1000,
            DrawGrid = ctx.GetBool ("DrawGrid", true),
            DrawColumns = ctx.GetBool ("DrawColumns", true),
            DrawGradeBeams = ctx.GetBool ("DrawGradeBeams", true),
            CoverBottom = Positive (ctx.GetNumber ("CoverBottomMm", 75), 75),
            CoverTop = Positive (ctx.GetNumber ("CoverTopMm", 50), 50),
            BarDiameter = Positive (ctx.GetNumber ("BarDiameterMm", 16), 16),
            BarSpacing = Positive (ctx.GetNumber ("BarSpacingMm", 150), 150),
            StirrupDiameter = Positive (ctx.GetNumber ("StirrupDiameterMm", 10), 10),
            DowelDiameter = Positive (ctx.GetNumber ("DowelDiameterMm", 20), 20),
            LeanConcrete = System.Math.Max (ctx.GetNumber ("LeanConcreteMm", 100), 0),
            Fc = Positive (ctx.GetNumber ("Fc", 0), 25),
            Fy = Positive (ctx.GetNumber ("Fy", 0), 400)
        };
    }

    private static double Positive (double value, double fallback)
    {
        // Positive(0, 50) gives 50 and Positive(-3, 75) gives 75. NaN also gives the fallback,
        // because NaN > 0 is false.
        return value > 0 ? value : fallback;
    }

    private static ResultTable TypeTable (System.Collections.Generic.IList<FoundationType> types, FoundationOptions options)
    {
        var table = new ResultTable (
            "تیپ‌های شالوده",
            new string[] { "تگ", "مقطع", "نوع", "طول (mm)", "عرض (mm)", "ضخامت (mm)", "تعداد",
                           "As,min (mm²/m)", "سقف فاصله", "γs", "ایراد" });

        foreach (FoundationType type in types)
        {
            // ضخامتِ واقعی در ردیفِ خودِ تیپ — هر تیپ ضابطهٔ خودش.
            double h = type.Thickness > 0 ? type.Thickness : 300;
            // Warnings receives the raw thickness, while As,min and the spacing limit use h, which
            // is 300 when the thickness is zero or less. The thickness column still shows the raw
            // value.
            string[] w = Mabhas9Foundation.Warnings(type.Thickness, options.BarSpacing, type.TwoWay);
            // γs is shown only for isolated two-way types that need band distribution; all other
            // types show a dash.
            bool band = type.Kind == FoundationKind.Isolated && type.TwoWay
                     && Mabhas9Foundation.NeedsBandDistribution(type.LongSide, type.ShortSide);
            table.AddRow (type.Tag,
                type.Section,
                type.KindLabel,
                (int)System.Math.Round (type.LongSide),
                (int)System.Math.Round (type.ShortSide),
                (int)System.Math.Round (type.Thickness),
                type.PanelCount,
                (int)System.Math.Round (Mabhas9Foundation.MinFlexuralAreaPerMetre(h)),
                (int)Mabhas9Foundation.MaxFlexuralSpacing(h, type.TwoWay, true),
                band ? Mabhas9Foundation.GammaS(type.LongSide, type.ShortSide).ToString("0.000") : "—",
                w.Length == 0 ? "—" : string.Join(" · ", w));
        }

        return table;
    }

    private static ResultTable GradeBeamTable (FoundationModel model)
    {
        var table = new ResultTable (
            "شناژهای ترازِ پایه",
            new string[] { "برچسب", "مقطع", "عرض (mm)", "عمق (mm)", "طول (m)" });

        // Sorted by label, case-insensitively. Length is converted from mm to m with two decimals:
        // 4250 becomes "4.25".
        foreach (GradeBeam beam in model.GradeBeams.OrderBy (b => b.Label, System.StringComparer.OrdinalIgnoreCase))
            table.AddRow (beam.Label, beam.Section, (int)System.Math.Round (beam.Width),
                (int)System.Math.Round (beam.Depth), (beam.Length / 1000).ToString ("0.00"));

        return table;
    }
}
