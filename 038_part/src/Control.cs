/*
 * Run makes one column drawing from an open ETABS model. It sets N-mm units, reads the columns,
 * keeps only the requested stories, resolves f'c and fy, reads the seismic class and, when any
 * drawing output is on, builds section types from rebar and axial data. Columns are chained bottom
 * to top, can be tagged with exterior sides for flush-edge reduction, are grouped into elevation
 * types and drawn by ColumnSheet, and then a location plan is drawn beside them. The later steps
 * read static members such as ColumnSheet.FootingMm, Tally and LapOutside after the calls that
 * come before them, so the order of calls inside Run matters.
 */
using ETABSv1;
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

public class Control : IControl
{
    /// <summary>
    /// The version is written into the sheet options and into the "generated by" line on the
    /// location plan.
    /// </summary>
    public const string Version = "0.34.1";

    public ControlResult Run(ControlContext ctx)
    {
        // TitleBlock.Drawn is static, so it is cleared first to keep entries from an earlier run
        // out of this one.
        TitleBlock.Drawn.Clear();
        var sap = (cSapModel)ctx.Etabs.SapModel;

        // مختصاتِ مدل به میلی‌متر است، وگرنه قدت دیوار ۲۵ به جای ۲۵۰ خوانده می‌شود و
        // نقشهٔ کل پروژه ده برابر روزمینی ترسیم می‌شود.
        sap.SetPresentUnits(eUnits.N_mm_C);
        ctx.Log("واحد مدل روی N-mm گذاشته شد — همهٔ طول‌ها میلی‌متر.");

        // If no column is read the run stops here; the failure message points to the log, where
        // unread section names are listed.
        List<PlanColumn> all = ColumnLayout.Read(ctx, sap);
        if (all.Count == 0)
            return ControlResult.Failed(
                "هیچ ستونی در مدل پیدا نشد. اگر مدل ستون دارد، ممکن است مقطع‌ها مستطیلی نباشند — در لاگ بالا نامِ مقطع‌هایی که خوانده نشدند آمده است.");

        // byStory maps each story name to its columns and is used for story selection and for the
        // story table at the end.
        Dictionary<string, List<PlanColumn>> byStory = ColumnLayout.ByStory(all);
        // PickStories returns the stories bottom to top. An empty list means the Stories filter
        // matched no story that has columns, and the message then lists the stories that are
        // available.
        List<string> stories = PickStories(ctx, byStory);
        if (stories.Count == 0)
            return ControlResult.Failed(
                "هیچ‌کدام از طبقه‌های خواسته‌شده در مدل نبود. طبقه‌های موجود: " +
                string.Join("، ", byStory.Keys.ToArray()));

        // The filter ignores case, the same way PickStories does, so "story1" in the form still
        // selects "Story1" columns.
        List<PlanColumn> wantedColumns = all.Where(column =>
            stories.Any(s => string.Equals(s, column.Story, StringComparison.OrdinalIgnoreCase))).ToList();

        // مصالح از خودِ مدل و نه از عددِ فرم.
        List<string> sectionNames = wantedColumns.Select(c => c.Section).ToList();
        // The model value is passed first, the form number (0 when not given) second, then a
        // fallback of 25 for f'c or 400 for fy, and a label for the log. Which source is used is
        // decided inside Resolve.
        double fc = ModelMaterial.Resolve(
            ModelMaterial.FrameFc(sap, sectionNames, ctx.Log),
            ctx.GetNumber("Fc", 0), 25.0, "f'c ستون‌ها", ctx.Log);
        double fy = ModelMaterial.Resolve(
            ModelMaterial.FrameFy(sap, sectionNames, ctx.Log),
            ctx.GetNumber("Fy", 0), 400.0, "fy ستون‌ها", ctx.Log);

        // The four output flags default to true. When all of them are off, the section types and
        // axial loads are never built.
        bool drawSections = ctx.GetBool("DrawSections", true);
        bool drawSchedule = ctx.GetBool("DrawSchedule", true);
        bool drawElevations = ctx.GetBool("DrawElevations", true);
        bool drawJoints = ctx.GetBool("DrawJointDetails", true);

        // رده از فرم گرفته نمی‌شود: رده از سیستمِ لرزه‌ای خوانده می‌شود.
        SeismicSystem system = SeismicSystem.Read(ctx);
        // The column class comes from the seismic system, not from a form field. It drives the rho
        // cap, the critical-zone rules and the notes on the sheet.
        FrameClass columnClass = system.Column;
        ctx.Log(system.Describe() +
                " — ستون‌ها: " + SeismicSystem.Fa(columnClass));
        // The value is clamped to the range 0 to 1. It feeds the nominal rho cap and the note that
        // explains it.
        double splicedFraction = ReadSplicedFraction(ctx);

        // If every output flag is off, types stays empty and axialKnown stays false. The chains
        // are still built, just without types.
        List<ColumnSectionType> types = new List<ColumnSectionType>();
        bool axialKnown = false;
        // اتصال و پلان فقط وقتی چیزی را می‌کشند که همه خاموش نباشند
        if (drawSections || drawSchedule || drawElevations || drawJoints)
        {
            // Rebar is read per section into one dictionary. ReadLegs and ReadCircular then add to
            // that same dictionary, so Read must come first.
            Dictionary<string, ColumnRebarInfo> rebar = ColumnRebar.Read(ctx);
            ColumnRebar.ReadLegs(ctx, sap, rebar);
            // Circular sections are handled only when ColumnLayout has listed some, and that list
            // is read after ColumnLayout.Read.
            if (ColumnLayout.CircularSections.Count > 0)
            {
                ColumnRebar.ReadCircular(ctx, sap, ColumnLayout.CircularSections, rebar);
                ctx.Log("مقطع‌های دایره‌ای: " + string.Join("، ", ColumnLayout.CircularSections.ToArray()));
            }
            // Factored axial load per section is requested only for special classes. For every
            // other class the dictionary is null.
            Dictionary<string, double> puBySection = Mabhas9Column.IsSpecial(columnClass)
                ? ColumnAxial.MaxPuBySection(ctx, sap, wantedColumns, true)
                : null;
            // axialKnown is false when Pu was not requested or when MaxPuBySection returned null.
            axialKnown = puBySection != null;
            types = ColumnTypes.Build(ctx, wantedColumns, rebar, fy,
                ctx.GetNumber("BeamDepthMm", 0), columnClass, splicedFraction, fc,
                ctx.GetBool("TwiceRequiredArea", false), puBySection);
            // The nominal rho cap is logged as a percentage with one decimal. For example, 0.06 is
            // logged as "6.0".
            ctx.Log("تیپ‌های مقطع ستون: " + types.Count +
                    " — رده: " + SeismicSystem.Fa(columnClass) +
                    "، سقف ρ اسمی: " + (Mabhas9Column.MaxNominalRho(columnClass, splicedFraction) * 100).ToString("0.0") + "٪");
        }
        List<ColumnChain> chains = ColumnChains.Build(wantedColumns, types);
        // The beams are read from the static LastBeams left by the layout read. A null value
        // becomes an empty list so the counts below still work.
        List<PlanBeamLine> beams = ColumnLayout.LastBeams ?? new List<PlanBeamLine>();

        // کاهشِ مقطعِ اجرایی در ستونِ مرزی: پنجه‌ها نیم‌عمق بیرون از وجهِ
        // بیرونی. «کناری» یعنی پشت به بیرون، که کاهش دوطرفه است؛ «گوشه» یعنی
        // دو پشت.
        string reductionMode = ctx.GetText("ReductionMode", "");
        // Flush-edge reduction is on when ReductionMode contains any one of three keywords,
        // matched by ordinal comparison. An empty mode gives axis-to-axis reduction.
        bool flushEdges = reductionMode.IndexOf("اجرایی", StringComparison.Ordinal) >= 0
                          || reductionMode.IndexOf("مرزی", StringComparison.Ordinal) >= 0
                          || reductionMode.IndexOf("جزوه", StringComparison.Ordinal) >= 0;
        if (flushEdges)
        {
            // Manual role overrides are parsed from the ColumnRoles text, and Resolve combines
            // them with roles taken from column and beam geometry.
            Dictionary<string, string> overrides = ColumnRoles.ParseOverrides(
                ctx.GetText("ColumnRoles", ""), ctx.Log);
            Dictionary<string, string> roles = ColumnRoles.Resolve(wantedColumns, beams, overrides);
            // Each segment gets its column's role key, or "" when it has no UniqueName or no
            // resolved role. An empty key means no exterior side.
            foreach (ColumnChain chain in chains)
                foreach (ElevationSegment segment in chain.Segments)
                    segment.ExteriorSides = segment.UniqueName != null &&
                        roles.TryGetValue(segment.UniqueName, out string roleKey) ? roleKey : "";
            // A one-character role key counts as an edge column and a key of two or more
            // characters as a corner. Columns with no role are in neither list, so the logged
            // counts can add up to less than the total.
            List<PlanColumn> flat = wantedColumns.Where(c => roles.ContainsKey(c.UniqueName) && roles[c.UniqueName].Length == 1).ToList();
            List<PlanColumn> corners = wantedColumns.Where(c => roles.ContainsKey(c.UniqueName) && roles[c.UniqueName].Length >= 2).ToList();
            ctx.Log("کاهشِ مقطعِ اجرایی (ستونِ مرزی از داخل): " + flat.Count +
                    " ستونِ کناری و " + corners.Count + " ستونِ گوشه (از " +
                    wantedColumns.Count + ")، " + overrides.Count + " اصلاحِ دستی.");
            // Edge columns and then corner columns are logged per story, each with its role key in
            // brackets.
            foreach (var group in flat.Concat(corners).GroupBy(c => c.Story))
                ctx.Log("  " + group.Key + ": " +
                        string.Join("، ", group.Select(c => c.Label + "(" + roles[c.UniqueName] + ")").ToArray()));
        }
        else
        {
            ctx.Log("کاهشِ مقطع محور به محور: هر وجه نصفِ اختلاف.");
        }

        // تیپِ نما هر ستونِ پلان نیست، هر«زنجیر»ی است که از پایین تا بالا
        // یکسان پیش می‌رود — وگرنه ستونِ A و D در موقعیت‌های برابر یکی می‌شدند
        List<ColumnGroup> groups = ColumnSheet.Group(chains, flushEdges);
        ctx.Log("تیپ‌های نمای ستون (ستون‌های عینِ هم از پایین تا بالا): " + groups.Count +
                " — برای " + chains.Count + " ستونِ پلان");
        ctx.Log("تیرهای خوانده‌شده برای پلانِ موقعیت و عمقِ چشمهٔ اتصال: " + beams.Count);

        // A type is kept only if some segment in a grouped chain refers to that same object. This
        // relies on the chains holding the instances that ColumnTypes.Build returned.
        List<ColumnSectionType> typesInUse = types.Where(t =>
            groups.Any(g => g.Chain.Segments.Any(s => ReferenceEquals(s.Type, t)))).ToList();

        // BeamDepthMm defaults to 0 and cover to 40 mm. SheetDate is reused below to stamp the
        // location plan.
        ColumnSheetOptions options = new ColumnSheetOptions
        {
            BeamDepthMm = ctx.GetNumber("BeamDepthMm", 0),
            Version = Version,
            Fc = fc,
            Fy = fy,
            DefaultCoverMm = ctx.GetNumber("DefaultCoverMm", 40),
            Special = Mabhas9Column.IsSpecial(columnClass),
            SeismicNotes = SeismicNotes(columnClass, fy),
            FlushEdges = flushEdges,
            ProjectName = TitleBlock.ProjectOf(ctx),
            Designer = TitleBlock.DesignerOf(ctx),
            SheetDate = ctx.GetText("SheetDate", "")
        };

        // عمقِ شالوده از خودِ مدل. پیش از ترسیمِ نمای ستون، چون طولِ انتظار و
        // قلاب را تغییر می‌دهد.
        string footingSource;
        bool footingByName;
        // footingSource is used in the log and messages. footingByName decides which footing
        // warning the result gets.
        ColumnSheet.FootingMm = FootingDepth.Resolve(ctx, out footingSource, out footingByName);
        ctx.Log("عمقِ شالوده زیرِ ستون‌ها: " + ColumnSheet.FootingMm.ToString("0") +
                " mm (" + footingSource + ")");

        // Draw returns the sheet origin. The location plan is placed at the same x, 600 units
        // lower.
        double[] origin = ColumnSheet.Draw(ctx, groups, typesInUse, beams, options);

        // پلانِ جانمایی کنارِ نما: دقیقاً همان مقیاس و همان گرهٔ مشترکِ ترازها،
        // تا دیوارِ طبقهٔ همکفِ ترسیم شده با تکیه‌گاهش روبروی همان طبقه بیفتد.
        PlanWalls.Metric(ctx.Cad, 5);
        PlanModelData model = PlanWalls.Read(ctx);
        double[] planOrigin = null;
        // The plan is drawn only when its flag is on and the model has at least one column or
        // wall. Otherwise planOrigin stays null, and the checks below depend on that.
        if (ctx.GetBool("DrawLocationPlan", true) && (model.Columns.Count > 0 || model.Walls.Count > 0))
        {
            // When no SheetDate is given, the current local time is stamped in invariant-culture
            // "yyyy-MM-dd HH:mm" form.
            planOrigin = PlanWalls.LocationSheet(ctx.Cad, model, origin[0], origin[1] - 600,
                TitleBlock.Logo,
                "Copyright " + TitleBlock.Brand +
                ". Drawing generated from the ETABS model by the column drawing plugin",
                "Drawing Generated by " + TitleBlock.Brand + " colplan v" + Version +
                " at " + (string.IsNullOrEmpty(options.SheetDate)
                    ? DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    : options.SheetDate));
        }
        // Counts are taken on the lowest story only and are 0 when there is no lowest story.
        PlanStory base0 = PlanWalls.LowestStory(model);
        int planWalls = base0 == null ? 0 : model.WallsOf(base0.Name).Count;
        int planColumns = base0 == null ? 0 : model.ColumnsOf(base0.Name).Count;
        if (planOrigin != null)
            ctx.Log("پلانِ جانمایی (" + base0.Name + "): " + planColumns + " ستون، " + planWalls + " تکه‌دیوار");
        foreach (string note in model.Skipped)
            ctx.Log("⚠ " + note);

        // لیستوفر از خودِ ترسیم شمرده می‌شود — یعنی همان عددی که روی نقشه
        // نوشته شده، نه فقط به آن شبیه.
        BarTally tally = ColumnSheet.Tally;
        // The tally is null-checked because ColumnSheet.Tally is read as a static that may be
        // null.
        if (tally != null)
            ctx.Log("لیستوفر: " + tally.Longs.Count + " ردیفِ طولی، " + tally.Ties.Count +
                    " ردیفِ خاموت، " + tally.TotalKg.ToString("0") + " کیلوگرم فولاد");

        ctx.Cad.ZoomExtents();
        // Finish returns the drawing path, which goes into the success message and the DrawingPath
        // key.
        string path = TitleBlock.Finish(ctx, true);

        ControlResult result = ControlResult.Ok(
            "نقشهٔ ستون کشیده شد — " + groups.Count + " تیپِ نما برای " + chains.Count +
            " ستونِ پلان، " + typesInUse.Count + " مقطعِ تیپ، " + beams.Count +
            " تیر برای پلانِ موقعیت و عمقِ چشمهٔ اتصال. چیدمان عینِ شیتِ ستونِ نمونه. نقشه: " + path);
        // The plan counts are reported as 0 when the plan was not drawn, even if the model has
        // walls or columns.
        result.Set("LocationPlanWalls", planOrigin != null ? planWalls : 0);
        result.Set("LocationPlanColumns", planOrigin != null ? planColumns : 0);
        // کشیده نشدنِ پلانِ جانمایی فقط هشدار است و Passed را پایین نمی‌آورد.
        if (planOrigin == null && (planWalls > 0 || planColumns > 0))
            result.Messages.Add("⚠ پلانِ جانمایی کشیده نشد (DrawLocationPlan خاموش است) — " +
                planWalls + " تکه‌دیوار و " + planColumns +
                " ستونِ طبقهٔ پایین در نقشه نیستند.");
        // Only the first five skipped members are joined into the message. The full list is
        // already in the log.
        if (model.Skipped.Count > 0)
            result.Messages.Add("⚠ پلانِ جانمایی: " + model.Skipped.Count + " عضو هندسهٔ کامل نداشت — " +
                string.Join("؛ ", model.Skipped.Take(5).ToArray()));
        result.Set("FootingDepthMm", ColumnSheet.FootingMm);
        // FootingMm is divided by 10 to give centimetres. For example, 700 mm is shown as "70".
        if (footingByName)
            result.AddMessage("عمقِ شالوده زیرِ ستون‌ها **" +
                (ColumnSheet.FootingMm / 10).ToString("0") + " سانتی‌متر** از " + footingSource +
                " — طولِ انتظار و قلابِ روی کفِ شالوده با همین عمق است.");
        // A depth found only through the model file name sets the status to "warning" but leaves
        // Passed as it is.
        if (footingByName &&
            FootingDepth.ByName)
        {
            result.AddMessage(
                "⚠ **عمقِ شالوده فقط با نامِ فایلِ مدل پیدا شد**، نه از پیِ همین پروژه " +
                "(نقشه بیرون از مرحله‌های پروژه اجرا شده). اگر پروژهٔ دیگری مدلی با همین " +
                "نام دارد، ممکن است پیِ آن باشد — پوشهٔ بالا را ببینید، یا نقشه‌ها را از " +
                "مرحله‌های پروژه بگیرید.");
            result.Set("Status", "warning");
        }
        else if (!footingByName)
            result.AddMessage("⚠ **عمقِ شالوده پیدا نشد** (طراحیِ فونداسیونِ این مدل اجرا نشده " +
                "یا خروجی‌اش نیست) — نما و طولِ انتظار با ۷۰ سانتی‌متر کشیده شد. " +
                "پس از طراحیِ پی، نقشهٔ ستون را دوباره بگیرید.");
        // The story table is always added. The type table is added only when types were built, and
        // the tally table only when it has at least one row.
        result.AddTable(StoryTable(stories, byStory));
        if (types.Count > 0) result.AddTable(TypeTable(types));
        if (tally != null && (tally.Longs.Count > 0 || tally.Ties.Count > 0))
        {
            result.AddTable(TallyTable(tally));
            // Steel weight is rounded to one decimal for the result key.
            result.Set("SteelWeightKg", Math.Round(tally.TotalKg, 1));
            result.AddMessage("**لیستوفر** از خودِ ترسیم شمرده شده: هر میلگرد و خاموتی که روی نما " +
                "کشیده شد، با همان طولی که کنارش نوشته شد. طولِ میلگرد میانی = ارتفاعِ لیفت + وصله؛ " +
                "لیفتِ آخر = ارتفاع منهای کاور + قلاب؛ انتظار = عمقِ شالوده منهای ۵ سانتی‌متر + " +
                "وصله + قلاب. کسرِ خم اعمال نشده.");
        }
        // The message changes with the beam data. It says depth came from the model when any beam
        // has Depth > 0, from the form when BeamDepthMm > 0, and otherwise that it was estimated.
        result.AddMessage(beams.Any(b => b.Depth > 0)
            ? "عمقِ چشمهٔ اتصال در هر تراز از **عمیق‌ترین تیرِ مدل** که از بَرِ ستون می‌گذرد خوانده شد، و طولِ ناحیهٔ بحرانی lo از ارتفاعِ آزادِ همان لیفت (طول منهای همان عمق) — بند ۹-۲۰-۵-۳-۳-۱."
            : "⚠ هیچ تیرِ مستطیلیِ مدل خوانده نشد؛ عمقِ چشمهٔ اتصال " + (ctx.GetNumber("BeamDepthMm", 0) > 0
                ? "از عددِ فرم گرفته شد."
                : "با نسبتِ نمونه (۰٫۱۱۶ طولِ لیفت، بین ۳۰ و ۷۰ سانتی‌متر) تخمین زده شد. عمقِ تیر را در فرم بده تا دقیق شود."));
        // The same cap as in the log is recomputed here so the note can show the per-section cap,
        // the spliced percentage and the nominal result together.
        double noteRho = Mabhas9Column.MaxNominalRho(columnClass, splicedFraction);
        result.AddMessage(
            "سقف آرماتور طولی روی **مقطع وصله** کنترل شد، نه مقطع عادی: بند می‌گوید «محدودیت " +
            "حداکثر باید در محل وصله‌ها نیز رعایت شود». با سقفِ " +
            (Mabhas9Column.MaxRhoAtSection(columnClass) * 100).ToString("0") +
            "٪ در هر مقطع و وصلهٔ " + (splicedFraction * 100).ToString("0") +
            "٪ میلگردها در یک مقطع، سقف ρ اسمی می‌شود " + (noteRho * 100).ToString("0.0") +
            "٪. اگر وصله را پله‌ای می‌کنی، نسبت وصله را در فرم کم کن تا این سقف بالا برود.");
        result.AddMessage("**ردهٔ لرزه‌ایِ ستون‌ها: " + SeismicSystem.Fa(columnClass) + "** — " +
            system.Describe() +
            ". ستون عضوِ قابِ هر دو امتداد است، پس سخت‌گیرانه‌ترِ دو امتداد (X: " +
            SeismicSystem.Fa(system.FrameX) + "، Y: " + SeismicSystem.Fa(system.FrameY) +
            "). این قانون است و در فرم گزینه‌ای ندارد.");
        // Gravity10 gets an extra note on top of the class branch below.
        if (columnClass == FrameClass.Gravity10)
            result.AddMessage("ستون‌ها جزءِ سیستمِ لرزه‌بر نیستند ولی سازه شکل‌پذیر است " +
                "(۹-۲۰-۲-۲-۴). نقشه لنگرِ ناشی از δu را حساب نمی‌کند، پس طبقِ **۹-۲۰-۱۰-۳-۳-پ** ضوابطِ " +
                "۹-۲۰-۶-۳-۲ تا ۹-۲۰-۶-۳-۴ (ρ ۱ تا ۶٪، وصله در نیمهٔ میانی، آرماتورِ عرضیِ ویژه) اعمال شد؛ " +
                "محدودیتِ هندسیِ ۹-۲۰-۶-۳-۱ و تیرِ ضعیف/ستونِ قوی لازم نیست.");

        if (Mabhas9Column.IsSpecial(columnClass))
        {
            // Types with a non-empty Adjusted text had their transverse layout increased, and they
            // are listed in the special-class message.
            List<string> raised = types.Where(t => t.Adjusted.Length > 0)
                .Select(t => t.Name + " (" + t.Adjusted + ")").ToList();
            // The db multiple in the text is 6 when fy ≤ 420 and 5 above that, the same rule
            // SeismicNotes uses.
            result.AddMessage("آرماتورِ عرضیِ ویژهٔ ناحیهٔ lo (۹-۲۰-۶-۳-۳): s ≤ min(b/4، " +
                (fy <= 420 ? "6" : "5") + "db، s0 = 100 + (350 − hx)/3 بین ۱۰۰ و ۱۵۰، Ash)؛ " +
                "Ash/(s·bc) ≥ max(0.3(Ag/Ach − 1)، 0.09)·f'c/fyt در هر دو امتداد؛ hx ≤ ۳۵۰ (۲۰۰ اگر Pu > 0.3Ag·f'c)؛ " +
                "بیرونِ lo s ≤ min(" + (fy <= 420 ? "6" : "5") +
                "db، ۱۵۰). عددِ هر مقطع در جدولِ «تیپ‌های مقطع ستون»." +
                (raised.Count > 0 ? " برای رسیدن به ضابطه، چیدمانِ عرضی بیشتر شد: " +
                    string.Join("؛ ", raised.ToArray()) + "." : ""));
            // A special class without known Pu fails the run with a warning. This also happens
            // when all four output flags were off, because Pu is then never read.
            if (!axialKnown)
            {
                result.AddMessage("⚠ **Pu ِ ستون‌ها خوانده نشد** (مدل نتیجهٔ تحلیل یا ترکیبِ زلزله نداشت). " +
                    "Ash با فرضِ Pu ≤ 0.3Ag·f'c حساب شد؛ اگر ستونی بیش از این بار دارد، hx ≤ ۲۰۰ و " +
                    "رابطهٔ ۹-۲۰-۴ (۹-۲۰-۶-۳-۳-۲-ج و ۴-ب) را جدا کنترل کنید.");
                result.Passed = false;
                result.Set("Status", "warning");
            }
        }
        else if (columnClass == FrameClass.Intermediate)
        {
            result.AddMessage("ردهٔ متوسط (بخش ۹-۲۰-۵): lo، s0 و فاصلهٔ اولین تنگ از ۹-۲۰-۵-۳-۳؛ وصله بیرونِ ناحیهٔ اتصال (۹-۲۰-۵-۳-۲-۲).");
        }
        else
        {
            result.AddMessage("ستون‌ها ناحیهٔ بحرانیِ لرزه‌ای ندارند (" + SeismicSystem.Fa(columnClass) + "): تنگ طبقِ ۹-۲۱-۶-۲-۱ " +
                "(min(16db، 48dt، b))، ρ ۱ تا ۸٪ (۹-۱۲-۵-۱)." +
                (columnClass == FrameClass.Ordinary ? " ⚠ برشِ ستون‌هایی که lu ≤ 5c1 دارند طبقِ ۹-۲۰-۳-۲ " +
                 "(برشِ متناظر با Mn یا Ω0E) در نقشه کنترل نمی‌شود." : ""));
        }
        // Sections whose Extra list has items are joined into one message and mark the run as
        // failed with a warning.
        List<string> issueSections = types.Where(t => t.Extra.Count > 0)
            .Select(t => t.Name + ": " + string.Join(" · ", t.Extra.ToArray())).ToList();
        if (issueSections.Count > 0)
        {
            result.AddMessage("⚠ **ایرادِ آیین‌نامه‌ای در " + issueSections.Count + " مقطع**: " +
                              string.Join("؛ ", issueSections.ToArray()));
            result.Passed = false;
            result.Set("Status", "warning");
        }

        // قفل یا الگو — تشخیصِ ایتبس
        List<string> designed = types.Where(t => t.Rebar != null && t.Rebar.ToBeDesigned)
            .Select(t => t.Name).ToList();
        // A section counts as in Design mode when its Rebar is non-null and ToBeDesigned is true.
        // Its bars are then only a pattern, and the run is not failed for that.
        ctx.Log(designed.Count == 0
            ? "میلگردِ همهٔ مقطع‌های ستون قفل است (حالتِ Check)."
            : "⚠ " + designed.Count + " مقطعِ ستونِ به‌کاررفته در حالتِ Design است — میلگردشان الگوست، نه چیدمانِ قفل‌شده.");
        if (designed.Count > 0)
            result.AddMessage("⚠ **" + designed.Count + " مقطعِ ستون در حالتِ Design ِ ایتبس است** (" +
                string.Join("، ", designed.ToArray()) +
                ") — میلگردِ تعریف‌شده‌شان فقط الگوست و چیدمانِ واقعی قفل نشده. روی نقشه «BAR LAYOUT NOT LOCKED» خورده؛ پکِ «طراحی و کنترل‌ها» (چیدمانِ میلگردِ ستون‌ها) را اجرا کنید.");

        // A null LapOutside becomes an empty list, so LapOutsideMiddle below is always set,
        // possibly to 0.
        List<string> lapOutside = ColumnSheet.LapOutside ?? new List<string>();
        if (lapOutside.Count > 0)
        {
            result.AddMessage("⚠ **وصله در " + lapOutside.Count + " لیفت از نیمهٔ میانیِ ستون بیرون می‌زند** (ردهٔ ویژه، ۹-۲۰-۶-۳-۲-۴: وصله فقط در نیمهٔ میانی): " +
                string.Join("، ", lapOutside.ToArray()) + " — اعداد: طولِ وصله / ارتفاعِ آزاد (mm). روی نما برچسبِ «O.L.» ِ همان وصله قرمز و با «!» آمده. " +
                "راه‌ها: وصلهٔ مکانیکی یا جوشی به‌جای پوششی، یا قطرِ کوچک‌ترِ میلگرد با تعدادِ بیشتر (وصلهٔ کوتاه‌تر).");
            result.Passed = false;
            result.Set("Status", "warning");
        }
        result.Set("LapOutsideMiddle", lapOutside.Count);

        // بازبینیِ نقشهٔ کشیده‌شده در برابرِ مدل
        if (DrawingCheck.Safe(ctx, result, () => DrawingCheck.Columns(ctx, sap, stories, wantedColumns, groups), "Columns"))
        {
            // When DrawingCheck.Safe returns true for the Columns check, the run is marked failed
            // with a "warning" status, as the other checks do.
            result.Passed = false; result.Set("Status", "warning");
        }

        // These keys are set last, after every message and table, so they are set in every path
        // that reaches the return.
        result.Set("DrawingPath", path);
        result.Set("ColumnCount", wantedColumns.Count);
        result.Set("SectionTypeCount", types.Count);
        return result;
    }

    /// <summary>
    /// یادداشت‌های لرزه‌ایِ ستون که بسته به رده روی نقشه می‌آیند، تا ضابطهٔ هر رده
    /// کنارِ خودِ نقشه باشد.
    /// </summary>
    private static List<string> SeismicNotes(FrameClass c, double fy)
    {
        // The spacing limit is 6db when fy ≤ 420 and 5db above that. It is used in both the lo and
        // the outside-lo notes.
        string tie = fy <= 420 ? "6db" : "5db";
        // The first note gives the class code, except for Gravity10, which is marked as not part
        // of the seismic force-resisting system.
        var notes = new List<string>
        {
            "SEISMIC: " + (c == FrameClass.Gravity10 ? "NOT PART OF SFRS - 9-20-10-3-3" : SeismicSystem.Code(c))
        };
        if (Mabhas9Column.IsSpecial(c))
        {
            // Inside the special branch, Gravity10 gets one more line naming the detailing clauses
            // that apply to it.
            if (c == FrameClass.Gravity10)
                notes.Add("COLUMN DETAILING OF 9-20-6-3-2 TO 9-20-6-3-4");
            notes.Add("lo = max(lu/6, h, 450) - 9-20-6-3-3-1");
            notes.Add("TIES IN lo: s <= min(b/4, " + tie + ", s0, Ash) - 9-20-6-3-3-3");
            notes.Add("s0 = 100 + (350 - hx)/3, 100 TO 150 - EQ. 9-20-1");
            notes.Add("Ash/(s.bc) >= EQ. 9-20-2, 9-20-3 - 9-20-6-3-3-4");
            notes.Add("hx <= 350 (200 IF Pu > 0.3Ag.fc) - 9-20-6-3-3-2");
            notes.Add("OUTSIDE lo: s <= min(" + tie + ", 150) - 9-20-6-3-3-6");
            notes.Add("LAP SPLICE IN MIDDLE HALF ONLY - 9-20-6-3-2-4");
            notes.Add("300 mm INTO FOOTING, SPECIAL TIES - 9-20-6-3-3-9");
        }
        else if (c == FrameClass.Intermediate)
        {
            notes.Add("lo = max(lu/6, h, 450) - 9-20-5-3-3-2");
            // For the intermediate class, the s0 limit is min(8db, 200) when fy ≤ 420 and
            // otherwise min(6db, 150), both also capped at b/2.
            notes.Add("TIES IN lo: s0 <= min(" + (fy <= 420 ? "8db, 200" : "6db, 150") + ", b/2) - 9-20-5-3-3-3");
            notes.Add("FIRST TIE <= s0/2 FROM JOINT FACE - 9-20-5-3-3-3");
            notes.Add("SPLICE OUTSIDE JOINT - 9-20-5-3-2-2");
            notes.Add("300 mm INTO FOOTING WITH s0 TIES - 9-20-5-3-3-6");
        }
        else
        {
            // Every other class gets the notes with no critical zone, including the 1–8% rho range
            // that also applies at splices.
            notes.Add("NO SEISMIC CRITICAL ZONE");
            notes.Add("TIES s <= min(16db, 48dt, b) - 9-21-6-2-1");
            notes.Add("RHO 1% TO 8% (ALSO AT SPLICES) - 9-12-5-1");
            notes.Add("LAP SPLICES PER 9-12-6-4 AND 9-21-4");
        }
        return notes;
    }

    /// <summary>
    /// The form value defaults to 1.0 and is clamped to the range 0 to 1. For example, 1.5 gives 1
    /// and −0.2 gives 0. NaN fails both comparisons and is returned unchanged.
    /// </summary>
    private static double ReadSplicedFraction(ControlContext ctx)
    {
        double fraction = ctx.GetNumber("SplicedFraction", 1.0);
        if (fraction < 0) return 0;
        if (fraction > 1) return 1;
        return fraction;
    }

    /// <summary>
    /// طبقه‌های خواسته‌شده از میانِ طبقه‌هایی که ستون دارند. فیلترِ خالی همهٔ طبقه‌ها را می‌گذارد، ولی ترتیبِ مدل را رعایت می‌کند تا از پایین به بالا کشیده شود.
    /// </summary>
    private static List<string> PickStories(ControlContext ctx, Dictionary<string, List<PlanColumn>> byStory)
    {
        List<string> fromModel = new List<string>();
        try
        {
            // Any exception from GetStories is caught and logged. The list then keeps only the
            // dictionary's stories in key order.
            IList<string> fromEtabs = ctx.Etabs.GetStories();
            if (fromEtabs != null) fromModel.AddRange(fromEtabs);
            fromModel.Reverse(); // ایتبس از بالا به پایین می‌دهد
        }
        catch (Exception ex)
        {
            ctx.Log("فهرست طبقات از ایتبس خوانده نشد، ترتیبِ مدل رعایت نمی‌شود: " + ex.Message);
        }
        // Stories that have columns but were not in the ETABS list are added at the end. Contains
        // is case-sensitive here.
        foreach (string s in byStory.Keys)
            if (!fromModel.Contains(s)) fromModel.Add(s);

        // The Stories filter splits on a comma, an Arabic comma or a semicolon and drops blank
        // entries. An empty filter selects every story that has columns.
        List<string> wanted = ctx.GetText("Stories", "")
            .Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        List<string> selected = new List<string>();
        foreach (string story in fromModel)
        {
            // Stories without columns are skipped, so every selected name is a key of byStory.
            if (!byStory.ContainsKey(story)) continue;
            if (wanted.Count > 0 && !wanted.Any(w => string.Equals(w, story, StringComparison.OrdinalIgnoreCase)))
                continue;
            selected.Add(story);
        }
        return selected;
    }

    /// <summary>
    /// لیستوفر را جدول می‌کند از همان شمارشِ روی نقشه.
    /// </summary>
    private static ResultTable TallyTable(BarTally tally)
    {
        // Longitudinal rows are numbered 1c, 2c, and so on, and tie rows restart from 1 as T1c,
        // T2c.
        ResultTable table = new ResultTable("لیستوفر ستون‌ها (همان جدولِ روی نقشه)",
            new[] { "ردیف", "قطر", "طول (cm)", "قلاب (cm)", "تعداد", "وزن (kg)" });
        int n = 0;
        foreach (BarTally.Long row in tally.Longs)
        {
            n++;
            // Weight is kg per metre × length in cm / 100 × count, rounded to one decimal. For
            // example, 1.0 kg/m, 250 cm and 4 bars give 10.0 kg. A zero hook is shown as "—".
            table.AddRow(n + "c", "Φ" + (int)row.Dia, row.TotalCm,
                row.HookCm > 0 ? row.HookCm.ToString() : "—", row.Count,
                Math.Round(BarTally.KgPerMetre(row.Dia) * row.TotalCm / 100.0 * row.Count, 1));
        }
        n = 0;
        foreach (BarTally.Tie row in tally.Ties)
        {
            n++;
            // Each tie row is labelled as a cross-tie or a hoop from Cross, and its weight uses
            // LengthCm the same way.
            table.AddRow("T" + n + "c" + (row.Cross ? " سنجاقی" : " خاموت"), "Φ" + (int)row.Dia, row.LengthCm,
                row.HookCm, row.Count,
                Math.Round(BarTally.KgPerMetre(row.Dia) * row.LengthCm / 100.0 * row.Count, 1));
        }
        return table;
    }

    private static ResultTable StoryTable(IList<string> stories, Dictionary<string, List<PlanColumn>> byStory)
    {
        ResultTable table = new ResultTable("ستون‌های هر طبقه",
            new[] { "طبقه", "تعداد ستون", "مقطع‌ها" });
        foreach (string story in stories)
        {
            // Direct indexing works because PickStories only returns keys that exist in byStory.
            List<PlanColumn> list = byStory[story];
            // Section names are deduplicated and sorted without regard to case, so "C40x40" and
            // "c40x40" appear once.
            string[] sections = list.Select(c => c.Section).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            table.AddRow(story, list.Count, string.Join("، ", sections));
        }
        return table;
    }

    private static ResultTable TypeTable(IList<ColumnSectionType> types)
    {
        ResultTable table = new ResultTable("تیپ‌های مقطع ستون",
            new[] { "مقطع", "ابعاد (cm)", "تعداد", "آرماتور طولی", "ρ اسمی", "ρ در مقطع وصله",
                    "سقف ρ اسمی", "خاموت مدل", "رده", "lo (mm)", "s0 ناحیهٔ بحرانی (mm)",
                    "حاکم بر s0", "hx / سقف (mm)", "Ash/(s·bc)", "Pu (kN)",
                    "اولین خاموت (mm)", "ld (mm)", "نوع وصله", "Lst (mm)", "ایراد" });

        foreach (ColumnSectionType type in types)
        {
            // The issues column joins the code warnings from rho, tie and bar diameter, class and
            // spliced fraction with each type's Extra list.
            string[] issues = Mabhas9Column.Warnings(type.Rho, type.TieDiameter, type.Class,
                type.SplicedFraction, type.BarDiameter).Concat(type.Extra).ToArray();
            // Pu is in N under the N-mm units and is divided by 1000 for kN, with a negative value
            // shown as "—". hx is shown only when its cap is between 0 and 10^6. A LapClass of 0
            // is shown as class A (1.0ld) and anything else as B (1.3ld).
            table.AddRow(type.Name, type.SizeLabel, type.Count,
                type.Rebar.TotalBars + "Φ" + (int)type.BarDiameter,
                (type.Rho * 100).ToString("0.00") + "%",
                (type.RhoAtSplice * 100).ToString("0.00") + "%",
                (type.MaxNominalRho * 100).ToString("0.0") + "%",
                type.TieDiameter > 0 ? "Φ" + (int)type.TieDiameter + "@" + (int)type.NormalTieSpacing : "—",
                SeismicSystem.Fa(type.Class),
                Mabhas9Column.HasCriticalZone(type.Class) ? ((int)Math.Round(type.CriticalLength)).ToString() : "—",
                type.CriticalTieSpacing > 0 ? ((int)Math.Round(type.CriticalTieSpacing)).ToString() : "؟",
                type.Governs,
                type.HxMax > 0 && type.HxMax < 1e6
                    ? ((int)Math.Round(type.Hx)) + " / " + ((int)type.HxMax)
                    : "—",
                type.AshRatio > 0 ? type.AshRatio.ToString("0.0000") : "—",
                type.Pu >= 0 ? (type.Pu / 1000.0).ToString("0") : "—",
                type.FirstTieFromJoint > 0 ? ((int)Math.Round(type.FirstTieFromJoint)).ToString() : "؟",
                ((int)Math.Round(type.DevelopmentLength)),
                (int)type.LapClass == 0 ? "A (1.0ld)" : "B (1.3ld)",
                ((int)Math.Round(type.LapSpliceLength)),
                issues.Length == 0 ? "—" : string.Join(" · ", issues));
        }
        return table;
    }
}
