/*
 * Turns the ETABS model and its concrete beam design into one beam drawing and a result report.
 * Run reads the beams and keeps those on the chosen stories. It resolves materials and form
 * settings, then runs or reads the design. From that it builds the frames, section types and bar
 * schedule that every later step shares. Plans, elevations, sections, details, the bar schedule,
 * an optional grid plan and the sheet are then stacked on one coordinate frame, with each block
 * starting where the previous one ended in y or beside it in x. The private helpers read form
 * options and the column sizes under beam ends, write the tables and messages, and turn any of
 * five failed checks into a warning status.
 */
using Etabs.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// Plugin: beams — framing plans per story, frame elevations, sections, details
// and a bar schedule, drawn from the ETABS model and its beam design.
public class Control : IControl {
    /// <summary>
    /// Written into the footer stamp and onto the sheet, so a printed drawing shows which plugin
    /// release produced it.
    /// </summary>
    public const string Version = "0.25.0";

    /// <summary>
    /// Ends early with a failure when there are no beams, no matching stories, or no design results
    /// while design-dependent blocks are wanted; otherwise it draws everything and returns an OK
    /// result that may be downgraded to a warning at the end.
    /// </summary>
    public ControlResult Run(ControlContext ctx) {
        // Drawn is a static member of TitleBlock, so it is emptied first; otherwise whatever an
        // earlier run left in it would still be there when TitleBlock.Finish is called at the end.
        TitleBlock.Drawn.Clear();
        // The SDK hands the model over as an object; the cast gives access to the ETABS API calls
        // used throughout, and throws if the object is of another type.
        ETABSv1.cSapModel sap = (ETABSv1.cSapModel)ctx.Etabs.SapModel;

        // The model is read in millimetres and the sheet is drawn in millimetres.
        sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
        ctx.Log("واحد مدل روی N-mm گذاشته شد — طول‌ها میلی‌متر، سطح‌ها میلی‌متر مربع.");

        // The present units were set to N, mm just above, before this and every other model query,
        // because later steps depend on them: the 10 mm column test in SupportDepths and the
        // N-to-kN division in AddSeismicMessages both assume these units.
        var beams = BeamLayout.Read(ctx, sap);
        // An empty list ends the run before anything is drawn, and the message points the user to
        // the log, where unreadable section names were written.
        if (beams.Count == 0)
            return ControlResult.Failed("هیچ تیری در مدل پیدا نشد. اگر مدل تیر دارد، ممکن است مقطع‌ها مستطیلی نباشند — در لاگ بالا نامِ مقطع‌هایی که خوانده نشدند آمده است.");

        var byStory = BeamLayout.ByStory(beams);     // story -> beams, bottom first
        // PickStories only returns stories that have beams, so an empty list means no requested
        // name matched; the failure lists the available stories so the user can correct the
        // Stories field.
        var stories = PickStories(ctx, byStory);     // what was asked for, in model order
        if (stories.Count == 0)
            return ControlResult.Failed("هیچ‌کدام از طبقه‌های خواسته‌شده در مدل نبود. طبقه‌های موجود: " + string.Join("، ", byStory.Keys.ToArray()));

        // Everything downstream works on this one list — the plan, the frames,
        // the tables and the counts must all agree on which beams they are about.
        var wanted = beams.Where(b => stories.Any(s => string.Equals(s, b.Story, StringComparison.OrdinalIgnoreCase))).ToList();
        // Only the sections of the selected beams are collected, so the material lookups below see
        // the concrete and steel of the stories being drawn rather than of the whole model.
        var designedSections = wanted.Select(b => b.Section).ToList();

        // fc' and fy are resolved from the model's materials, the form and a default.
        double fc = ModelMaterial.Resolve(ModelMaterial.FrameFc(sap, designedSections, ctx.Log),
                                          ctx.GetNumber("Fc", 0), 25, "f'c تیرها", ctx.Log);
        // Both calls pass 0 as the form default, so a blank Fc or Fy field reaches Resolve as 0,
        // alongside the model value and the fallbacks of 25 and 400 N/mm². The resolved values
        // feed the rebar settings, the detail options and the sheet's material list.
        double fy = ModelMaterial.Resolve(ModelMaterial.FrameFy(sap, designedSections, ctx.Log),
                                          ctx.GetNumber("Fy", 0), 400, "fy تیرها", ctx.Log);

        // Each block can be switched off on its own. The plan needs only the beam layout, while
        // the other three need design results, which the flag below records.
        bool drawPlan = ctx.GetBool("DrawPlan", true);
        bool drawElevations = ctx.GetBool("DrawElevations", true);
        bool drawSections = ctx.GetBool("DrawSections", true);
        bool drawDetails = ctx.GetBool("DrawDetails", true);
        // Elevations, sections and details all need the design results.
        bool design = drawElevations || drawSections || drawDetails;
        // Stays empty when no design-dependent block is wanted, so a plan-only run never reads the
        // design tables.
        var schedules = new Dictionary<string, BeamDesign>();
        bool designRan = false;
        if (design) {
            // With RunDesign on, the design is run before reading. With it off, the results
            // already in the model are read even if they predate later edits; designRan stays
            // false, and AddMessages warns about that.
            if (ctx.GetBool("RunDesign", true)) {
                BeamDesignData.RunDesign(ctx, sap);
                designRan = true;
            } else {
                ctx.Log("اجرای طراحی خاموش است — از نتیجهٔ طراحیِ موجودِ مدل استفاده می‌شود.");
            }
            schedules = BeamDesignData.Read(ctx);
            // An empty design table stops the whole run, including the plan, because elevations,
            // sections and details cannot be built. The message differs depending on whether the
            // design was just run and came back empty, or was skipped.
            if (schedules.Count == 0)
                return ControlResult.Failed("نتیجهٔ طراحی تیر خوانده نشد، پس نما و مقاطع و دیتیل ساخته نمی‌شوند. " +
                    (designRan ? "طراحی اجرا شد ولی جدولش خالی بود — شاید تیرها در سیستم باربر لرزه‌ای نیستند."
                               : "سوئیچ «تحلیل و طراحی را اجرا کن» را روشن کن، یا در ایتبس طراحی بتنی بگیر."));
        }

        // Collects the form values shared by the rebar design and the drawing steps into one
        // object. Lengths are converted to mm where the form asks in other units: a 12 m stock bar
        // becomes 12000 mm and a 100 cm minimum added bar becomes 1000 mm. MaxTypesPerStory and
        // MaxBarsPerFace are truncated to integers, so 4.7 becomes 4. Blank or unrecognised size
        // fields fall back to 16 for continuous bars and to 18, 22 and 25 for added bars.
        var settings = new BeamRebarSettings {
            Cover = ctx.GetNumber("CoverMm", 40),
            StirrupDiameter = ctx.GetNumber("StirrupDiameterMm", 10),
            AggregateSize = ctx.GetNumber("AggregateMm", 20),
            Fy = fy,
            MinContinuousBar = ctx.GetNumber("MinContinuousBarMm", 16),
            MinAddedBar = ctx.GetNumber("MinAddedBarMm", 14),
            SpacingRounding = ctx.GetNumber("StirrupRoundingMm", 25),
            MaxTypesPerStory = (int)ctx.GetNumber("MaxTypesPerStory", 4),
            Fc = fc,
            StockBarLength = ctx.GetNumber("StockBarLengthM", 12) * 1000d,
            // The drawing stays in mm; this is only the unit the numbers are written in.
            Units = DrawingUnits.Parse(ctx.GetText("LengthUnit", "")),
            ContinuousSizes = Sizes(new[] { 16d }, ctx.GetText("ContinuousSize1", ""), ctx.GetText("ContinuousSize2", "")),
            AddedSizes = Sizes(new[] { 18d, 22d, 25d },
                               ctx.GetText("AddedSize1", ""), ctx.GetText("AddedSize2", ""), ctx.GetText("AddedSize3", "")),
            MinAddedBarLength = ctx.GetNumber("MinAddedBarLengthCm", 100) * 10d,   // cm → mm
            MaxBarsPerFace = (int)ctx.GetNumber("MaxBarsPerFace", 8),
            Seismic = SeismicSystem.Read(ctx),
            // 400 mm is the assumed edge column width.
            SupportWidth = ctx.GetNumber("EdgeColumnWidthMm", 400),
        };

        // The detailing class follows the framing system in each beam's direction.
        SeismicSystem seismic = settings.Seismic;
        // The class comes only from the beam's plan vector (X2−X1, Y2−Y1) passed to the seismic
        // system; the story and the section play no part in it.
        Func<PlanBeam, FrameClass> classOf = b => seismic.Beam(b.X2 - b.X1, b.Y2 - b.Y1);
        // The distinct classes among the selected beams, highest enum value first. This list
        // drives the log line, the 12 mm floor, the gravity-shear read and the sheet's seismic
        // notes. Because settings is one shared object, the 12 mm floor applied below when a
        // special class is present raises the continuous-bar minimum for every frame in the run,
        // not only the special ones.
        var frameLines = wanted.Select(classOf).Distinct().OrderByDescending(c => c).ToList();
        ctx.Log(seismic.Describe() + " — تیرها: " + string.Join("، ", frameLines.Select(SeismicSystem.Fa).ToArray()));

        // Special detailing needs continuous bars of at least 12 mm.
        if (frameLines.Any(SeismicSystem.SpecialDetailing) && settings.MinContinuousBar < 12)
            settings.MinContinuousBar = 12;

        // The capacity shear of special beams needs their factored gravity shear.
        if (design && frameLines.Any(SeismicSystem.SpecialDetailing)) {
            // Only beams whose own class needs special detailing are passed. GravityShear is
            // assigned nowhere else, so when design is off or no such class is present it keeps
            // the settings object's initial value, which AddSeismicMessages tests against null.
            settings.GravityShear = BeamShear.GravityShear(ctx, sap,
                wanted.Where(b => SeismicSystem.SpecialDetailing(classOf(b))));
        }

        // The width of the column each beam seats on, read off that column.
        if (design)
            settings.SupportDepth = SupportDepths(ctx, sap, wanted);

        // Without design there are no frames, so the type choice, section types and bar schedule
        // below all work on an empty list, and each later block skips itself on a zero count.
        var frames = design ? BeamFrames.Build(ctx, wanted, schedules, settings) : new List<BeamFrameLine>();

        // After the spans, before anything is drawn: the section of a span is the
        // bars it carries, so the types have to be chosen first.
        var typeReports = BeamRebarDesign.Apply(ctx, frames, settings);
        // Built after Apply, so each section type reflects the bars just chosen. The section grid,
        // the details and the bar-schedule offset all size themselves from this list.
        var sectionTypes = BeamSectionDrawer.Build(frames);

        // The bar schedule counts the bars of the frames.
        BarSchedule schedule = frames.Count > 0 ? BeamListofer.Build(frames, settings) : null;

        // The style and the two named linetypes are set up before any block is drawn, so every
        // entity drawn afterwards can refer to them.
        if (ctx.GetBool("MatchSampleStyle", true)) {
            DrawingStyle.Apply(ctx);
            DrawingStyle.Linetype(ctx, "FORG_GRID", "DASHDOT");
            DrawingStyle.Linetype(ctx, "FORG_BZONE", "DASHED");
        }

        var options = ReadPlanOptions(ctx);
        // The grid is read only when it will be drawn. An empty list means no grid lines, and with
        // DrawGrid on it also triggers a message in AddMessages.
        var grid = options.DrawGrid ? GridData.Read(ctx) : new List<GridLine>();

        // The plan is drawn from y = 0 downward. planBottom marks where the next block starts; it
        // stays 0 when no plan is drawn, so the elevations then begin at the origin.
        double planBottom = 0;
        int planCount = 0;

        PlanWalls.Metric(ctx.Cad, 4);
        // The walls are read once and handed to FramingPlanDrawer through its static members,
        // together with the frames; these must be set before FramingPlanDrawer.Draw runs. The same
        // wall list is used at the end to check how many walls the plan actually drew.
        var memberWalls = PlanWalls.Read(ctx);
        FramingPlanDrawer.Members = memberWalls;
        FramingPlanDrawer.Frames = frames;

        FramingPlanDrawer.Brand = TitleBlock.Logo;
        FramingPlanDrawer.Footer1 = "Copyright " + TitleBlock.Brand + ". Drawing generated from the ETABS model by the beam drawing plugin";
        // The time stamp is formatted with the invariant culture, so it reads the same whatever
        // the machine's regional settings.
        FramingPlanDrawer.Footer2 = "Drawing Generated by " + TitleBlock.Brand + " beamplan v" + Version + " at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        // Remains 0 unless a plan is drawn; the sheet step only clips the frame top to it when it
        // is negative.
        double planExtent = 0;
        if (drawPlan) {
            var planInfo = FramingPlanDrawer.Draw(ctx, stories, byStory, grid, options);
            planCount = planInfo.Drawn;
            // The plan's reported bottom minus one gap. With a plan ending at −30000 and a 5 m gap
            // (5000 mm), the next block starts at −35000.
            planBottom = planInfo.Bottom - options.PlanGapMm;
            planExtent = planBottom;
        }

        int elevationCount = 0;
        double elevationWidth = 0, elevationHeight = 0;
        // Elevations need frames, so a run with design but no frames skips them. The block's width
        // and height are read back to choose the layout of everything after it.
        if (drawElevations && frames.Count > 0) {
            var eo = ReadElevationOptions(ctx, schedule, byStory);
            elevationCount = BeamElevationDrawer.Draw(ctx, frames, planBottom, eo);
            double height = BeamElevationDrawer.BlockHeight(frames, eo);
            elevationWidth = BeamElevationDrawer.BlockWidth(frames, eo);
            elevationHeight = height;
        }

        // When the elevation block is less than 2.24 times as wide as it is deep,
        // the blocks that follow go beside it rather than below it, so the sheet
        // does not become too tall.
        bool sideways = elevationHeight > 0 && elevationWidth / elevationHeight < 2.24;
        // Worked case: an elevation block 60000 wide and 30000 deep has a ratio of 2.0, below
        // 2.24, so the following blocks start at x = 60000 + 5000 = 65000, level with the
        // elevations' top. At 90000 by 30000 the ratio is 3.0, so they start at x = 0 and y =
        // planBottom − 30000 − 5000.
        double blocksX = sideways && elevationWidth > 0
            ? elevationWidth + options.PlanGapMm : 0;
        double blocksTop = sideways ? planBottom : planBottom - elevationHeight - options.PlanGapMm;
        // Kept apart from the blocks' bottom because in the side-by-side layout the elevations may
        // reach further down than the sections and details beside them.
        double elevationsBottom = planBottom - elevationHeight;
        // Starts at the blocks' top and is pushed down by the sections, the details and the bar
        // schedule, so it holds the lowest y those blocks have reached.
        double detailBottom = blocksTop;

        if (elevationHeight > 0) {
            // Logs the block size in whole metres, truncated, and the layout chosen; the enclosing
            // test keeps the ratio from dividing by a zero height.
            ctx.Log("بلوکِ نماها " + (int)(elevationWidth / 1000d) + "×" + (int)(elevationHeight / 1000d) + " متر، نسبت " + (elevationWidth / elevationHeight).ToString("0.00")
                + " — بلوک‌های بعدی " + (sideways ? "کنارِ" : "زیرِ") + " نماها.");
        }

        // Read once and shared by the section drawing, the space reserved under it and the
        // bar-schedule offset, so all three agree on sizes.
        BeamSectionOptions sectionOptions = ReadSectionOptions(ctx);

        // The section strips are laid out in a wrapping grid of roughly square shape.
        int sectionCount = 0;
        double detailAbove = blocksTop;
        if (drawSections && sectionTypes.Count > 0) {
            sectionCount = BeamSectionDrawer.Draw(ctx, sectionTypes, blocksX, detailAbove, sectionOptions);
            // Worked case: 7 section types give ceil(√7) = 3 strips per row and ceil(7/3) = 3
            // rows. The space reserved below is the row count times the tallest strip plus four
            // text heights, plus one gap, so rows of shorter types still clear the next block.
            int stripsPerRow = (int)Math.Ceiling(Math.Sqrt(sectionTypes.Count));
            if (stripsPerRow < 1) stripsPerRow = 1;
            int rows = (int)Math.Ceiling((double)sectionTypes.Count / stripsPerRow);
            double maxH = sectionTypes.Max(t => BeamSectionDrawer.BlockHeight(t, sectionOptions, 4));
            detailAbove -= rows * (maxH + sectionOptions.TextHeight * 4) + options.PlanGapMm;
            detailBottom = detailAbove;
        }

        // The detail drawings go under the sections.
        int detailCount = 0;
        if (drawDetails && sectionTypes.Count > 0) {
            var dOpts = ReadDetailOptions(ctx, sectionTypes, fc, fy);
            // The details start under the section grid when it was drawn, or at the blocks' top
            // when sections are off. Space is reserved only if something was drawn: three times
            // the deepest section, plus sixteen text heights, plus the gap.
            detailCount = BeamDetailDrawer.Draw(ctx, sectionTypes, blocksX, detailAbove, dOpts);
            if (detailCount > 0) {
                double maxH = sectionTypes.Max(t => t.Depth);
                detailAbove -= maxH * 3.0 + sectionOptions.TextHeight * 16 + options.PlanGapMm;
                detailBottom = detailAbove;
            }
        }

        // The bar schedule goes to the right of the section grid.
        double barScheduleX = blocksX;
        // Shifts the schedule past the widest section row, using the same strips-per-row rule as
        // above, with each strip counted as twice the widest section block plus the section gap.
        // With 4 types, 2 strips, a widest block of 800 and a gap of 1200, it moves 2 × (1600 +
        // 1200) + 5000 = 10600 right of blocksX. The shift applies whenever types exist, even with
        // sections switched off.
        if (sectionTypes.Count > 0) {
            int stripsPerRow = (int)Math.Ceiling(Math.Sqrt(sectionTypes.Count));
            if (stripsPerRow < 1) stripsPerRow = 1;
            double maxW = sectionTypes.Max(t => BeamSectionDrawer.BlockWidth(t, sectionOptions));
            barScheduleX += stripsPerRow * (maxW * 2 + sectionOptions.GapMm) + options.PlanGapMm;
        }
        if (ctx.GetBool("DrawListofer", true) && schedule != null) {
            // Drawn at the blocks' top beside the sections; it returns its lowest y, which lowers
            // detailBottom only if it reaches further down than the sections and details.
            double below = ListoferDrawer.Draw(ctx, schedule, barScheduleX, blocksTop,
                options.Scale, options.TextHeightPaperMm);
            ctx.Log("لیستوفر: " + schedule.Rows().Count + " ردیف، " + schedule.TotalWeight.ToString("0") + " کیلوگرم فولاد");
            if (below < detailBottom) detailBottom = below;
        }

        // The lowest point of everything drawn so far, minus one gap; the optional grid plan and
        // the sheet bounds are placed from it.
        double drawingBottom = Math.Min(elevationsBottom, detailBottom) - options.PlanGapMm;

        if (ctx.GetBool("DrawGridPlan", false) && grid.Count > 0) {
            // The grid plan goes at x = 0 below everything else, and its returned bottom minus a
            // gap becomes the new lowest point for the sheet.
            drawingBottom = GridPlanDrawer.Draw(ctx, grid, 0, drawingBottom, options.Scale, options.TextHeightPaperMm) - options.PlanGapMm;
        }

        ctx.Cad.ZoomExtents();

        // The sheet is decided AFTER everything exists, so it fits the drawn
        // extents rather than assuming the plan layout that was planned.
        SheetResult sheet = null;
        if (ctx.GetBool("DrawSheet", true)) {
            // The sheet record starts from the form and is then filled with this run's resolved
            // materials, seismic classes and notes, so the sheet shows the values actually used.
            SheetInfo sheetInfo = SheetLayout.FromForm(ctx, "BEAM DRAWINGS", options.Scale);
            sheetInfo.Plugin = "beamplan";
            sheetInfo.Version = Version;
            // Sheets are numbered B-1, B-2...
            sheetInfo.Prefix = "B-";
            SheetLayout.AddCommonMaterials(sheetInfo, fc, fy, settings.Cover);

            // The 9-20-2-2 class per direction, and the number the code is cited by.
            sheetInfo.Material("SEISMIC X-BEAMS", SeismicSystem.Code(seismic.FrameX));
            sheetInfo.Material("SEISMIC Y-BEAMS", SeismicSystem.Code(seismic.FrameY));
            sheetInfo.Material("STIRRUP", "%%c" + (int)settings.StirrupDiameter);
            sheetInfo.Material("MAX AGGREGATE", (int)settings.AggregateSize + " mm");
            sheetInfo.Material("MIN CLEAR BAR SPACING", "MAX(25, db, 1.33x" + (int)settings.AggregateSize + ") - 9-21-2-1-1");
            // The limit is computed from fy and the cover plus the stirrup diameter (40 + 10 = 50
            // mm with the defaults), then rounded to a whole millimetre.
            sheetInfo.Material("MAX BAR SPACING", (int)Math.Round(Mabhas9Beam.MaxBarSpacing(settings.Fy, settings.Cover + settings.StirrupDiameter))
                                                + " mm - 9-19-3-1-1");
            if (frames.Count > 0)
                sheetInfo.Material("CONTINUOUS BARS", "ONE SIZE PER FRAME, MIN %%c" + (int)settings.MinContinuousBar);
            sheetInfo.Material("DRAWING UNITS", "ALL DIMENSIONS IN " + settings.Units.Suffix + ", BAR DIAMETERS IN mm");
            // Shown in metres with at most one decimal: 12000 mm prints as 12 and 11500 mm as
            // 11.5.
            sheetInfo.Material("STOCK BAR LENGTH", (settings.StockBarLength / 1000d).ToString("0.#") + " m");

            sheetInfo.Note("CONTINUOUS BARS RUN THE FULL FRAME - ADDED BARS VARY BY LOCATION");
            sheetInfo.Note("ADDED BAR CUT-OFF = MAX(0.25L + MAX(d, 12db, Ln/16) - 9-11-6-3-4,"
                         + " LAST ETABS STATION NEEDING IT + EXTENSION - 9-11-6-2-3, PEAK + Ld - 9-11-6-2-2)");
            sheetInfo.Note("BOTTOM ADDED AT SUPPORT: CONTINUOUS THROUGH INTERIOR JOINTS, STANDARD HOOK IN END COLUMN TO DEVELOP fy - 9-11-6-3-2");
            sheetInfo.Note("LAPS: TOP AT MIDSPAN, BOTTOM AT L/3 AND 2L/3 - NONE INSIDE THE JOINT OR THE 2h END ZONE"
                         + " - CLASS B PER 9-11-6-6-5 AND 9-11-6-6-6");
            sheetInfo.Note("LAP SPLICE = 1.3Ld, CLASS B - 9-21-4-2-1 AND 9-11-6-6-6");
            foreach (string s in SeismicNotes(frameLines, settings.Fy)) sheetInfo.Note(s);
            // The 50 mm rounding of cut lengths is a fixed figure here, while the spacing note
            // below takes the form's rounding value.
            sheetInfo.Note("BAR CUT LENGTHS ROUNDED UP TO " + 50 + " mm");
            sheetInfo.Note("STIRRUP SPACINGS ROUNDED DOWN TO " + (int)settings.SpacingRounding + " mm");

            // The proposed rectangle is {0, drawingBottom, 20000, 0} in min-x, min-y, max-x, max-y
            // order, as the next line's use of index 3 as the top shows; Extents returns the
            // bounds the sheet is drawn around.
            double[] bounds = SheetLayout.Extents(ctx, new[] { 0d, drawingBottom, 20000d, 0d });
            // Worked case: plans end at −30000 with a 5000 gap, so planExtent is −35000 and the
            // top edge is held at or below −32500. That is halfway into the gap under the plans,
            // so the frame encloses the blocks under the plans and not the plans themselves.
            if (planCount > 0 && planExtent < 0)
                bounds = new[] { bounds[0], bounds[1], bounds[2], Math.Min(bounds[3], planExtent + options.PlanGapMm * 0.5) };
            // The returned sheet carries the paper label, the scale used and whether the content
            // fitted, which AddSheetMessage and the overflow flag read.
            sheet = SheetLayout.Draw(ctx, sheetInfo, bounds);
            ctx.Cad.ZoomExtents();
        }

        // The drawing is converted to centimetres last, unless that is switched off.
        if (ctx.GetBool("DrawingInCm", true)) {
            // Conversion to centimetres comes after every placement and the sheet, because all
            // offsets above are in mm. A failing zoom afterwards is ignored so it cannot abort a
            // run whose drawing is already complete.
            PlanWalls.ToCm(ctx.Cad, ctx.Log);
            try { ctx.Cad.ZoomExtents(); } catch { }
        }

        // Finish returns the drawing's path, which goes into the summary message and the
        // DrawingPath value.
        string drawingPath = TitleBlock.Finish(ctx, true);

        // The result starts as OK and is downgraded further down if a check fails. The counts are
        // those returned by each drawer, zero for blocks that were skipped.
        var result = ControlResult.Ok(
            "نقشهٔ تیر کشیده شد — " + planCount + " پلان، "
            + elevationCount + " نمای قاب، "
            + sectionCount + " تیپ مقطع، "
            + detailCount + " گروه دیتیل، "
            + wanted.Count + " تیر. نقشه: " + drawingPath);
        result.AddTable(StoryTable(stories, byStory));
        result.AddTable(SectionTable(wanted));
        if (typeReports.Count > 0) result.AddTable(TypeTable(typeReports));
        // The frame and splice tables exist only when design produced frames.
        if (frames.Count > 0) { result.AddTable(FrameTable(frames)); result.AddTable(SpliceTable(frames, settings.Units)); }
        if (schedule != null && schedule.Any) {
            result.AddTable(schedule.ToTable());
            result.AddTable(schedule.ToSummaryTable());
            // The total steel weight, rounded to 0.1 kg.
            result.Set("SteelWeightKg", Math.Round(schedule.TotalWeight, 1));
        }
        // Called in this order so the report lists general notes first, then rebar, splice,
        // schedule, sheet and seismic messages.
        AddMessages(ctx, result, grid, options, wanted, frames, designRan);
        AddRebarMessages(result, frames, typeReports, settings);
        if (frames.Count > 0) AddSpliceMessages(result, frames, settings);
        if (schedule != null && schedule.Any) {
            result.AddMessage("**لیستوفر** دقیقاً همان میلگردهایی را می‌شمارد که در نما کشیده شده‌اند، با همان طول‌ها. طولِ برش روی **محورِ میلگرد** است و **کسرِ خم اعمال نشده** — مبحث نهم برای کسرِ خم حکمی ندارد.");
            foreach (string s in schedule.Unknowns) result.AddMessage("⚠ در لیستوفر نیامده: " + s);
        }
        AddSheetMessage(result, sheet, options.Scale);
        // True when the capacity shear could not be computed or a special-beam rule fails on some
        // span or frame.
        bool seismicBroken = AddSeismicMessages(result, frames, settings, frameLines);
        bool sheetOverflow = sheet != null && !sheet.Fits;

        // The collision check runs through DrawingCheck.Safe under the name "Beams"; the last
        // argument tells it whether elevations were drawn. Its result is one of the five warning
        // flags.
        bool collisions = DrawingCheck.Safe(ctx, result, () =>
            DrawingCheck.Beams(ctx, sap, stories, wanted, frames, drawElevations && frames.Count > 0), "Beams");
        bool noRoom = AddNoRoomMessages(result, frames);

        // Only the walls on stories that got a framing plan are expected in it.
        int modelWalls = drawPlan
            ? memberWalls.Walls.Count(w => stories.Contains(w.Story) && byStory.ContainsKey(w.Story) && byStory[w.Story].Count > 0)
            : 0;
        // The expected count covers only walls on selected stories that have at least one beam,
        // which are the stories that got a framing plan; with the plan off it is 0. Worked case:
        // 40 walls, 30 of them on planned stories, leaves 10 reported as outside.
        int outsideWalls = memberWalls.Walls.Count - modelWalls;
        result.Set("PlanWallsModel", memberWalls.Walls.Count);
        result.Set("PlanWallsDrawn", FramingPlanDrawer.WallsDrawn);
        result.Set("PlanColumnsDrawn", FramingPlanDrawer.ColumnsDrawn);

        // Any mismatch, more walls drawn or fewer, counts as missing walls and downgrades the
        // result.
        bool wallsMissing = drawPlan && FramingPlanDrawer.WallsDrawn != modelWalls;
        if (wallsMissing) {
            result.AddMessage("⚠ دیوارِ مدل در پلانِ تیرریزی جا ماند: " + modelWalls
                + " تکه‌دیوار در طبقه‌های پلان، " + FramingPlanDrawer.WallsDrawn + " کشیده شد.");
        }
        if (drawPlan && outsideWalls > 0) {
            result.AddMessage("دیوارهای " + outsideWalls + " تکهٔ دیگر در طبقه‌هایی‌اند که پلانِ تیرریزی ندارند (بی‌تیر یا انتخاب‌نشده) — در پلانِ جانمایی ِ نقشهٔ ستون می‌آیند.");
        }

        // Walls that PlanWalls.Read set aside are listed as warnings but do not change the status
        // by themselves.
        foreach (string s in memberWalls.Skipped) result.AddMessage("⚠ " + s);

        // Any one of the five flags turns Passed off and sets Status to warning; the tables,
        // messages and drawing are still returned in full.
        if (seismicBroken || sheetOverflow || collisions || noRoom || wallsMissing) {
            result.Passed = false;
            result.Set("Status", "warning");
        }
        result.Set("DrawingPath", drawingPath);
        result.Set("BeamCount", wanted.Count);
        result.Set("FrameCount", frames.Count);
        return result;
    }

    // ----------------------------------------------------------------------

    // Says where the drawing landed and whether its content fitted. Overflowing
    // is the one thing a sheet must never do silently.
    private static void AddSheetMessage(ControlResult result, SheetResult sheet, double scale)
    {
        // With DrawSheet off there is no sheet, so neither PaperSize nor a sheet message is
        // written.
        if (sheet == null) return;
        result.Set("PaperSize", sheet.Label);

        // A non-positive UsedScale falls back to the requested scale. Worked case: a request for
        // 1:50 with the sheet opened at 1:75 fits, and 75 > 50.5, so the message explains the
        // larger scale; the 0.5 margin keeps small differences from counting as a change.
        // Otherwise content that fits gets the plain message, and overflow gets the suggested
        // scale rounded up to a whole number.
        double printed = sheet.UsedScale > 0 ? sheet.UsedScale : scale;
        if (sheet.Fits && printed > scale + 0.5)
            result.AddMessage("کادر روی **" + sheet.Label + "** کشیده شد، ولی نه در مقیاس ۱:" + (int)scale + " که خواسته بودی: نقشه در آن جا نمی‌شد و کادر وسطش می‌افتاد. پس کادر روی **۱:" + (int)printed + "** باز شد تا نقشه را در بر بگیرد — همین عدد در جدول عنوان هم نوشته شده. اگر مقیاس ۱:" + (int)scale + " را لازم داری، نقشه را در چند اجرا بشکن.");
        else
            result.AddMessage(sheet.Fits
                ? "کادر روی **" + sheet.Label + "** در مقیاس ۱:" + (int)printed + " کشیده شد. جدول مشخصات مصالح و مفروضاتِ همین اجرا هم رویش رفت."
                : "⚠ **محتوا در " + sheet.Label + " جا نشد.** کادر کشیده شد ولی نقشه از آن بیرون می‌زند. یا مقیاس را روی ۱:" + (int)Math.Ceiling(sheet.SuggestedScale) + " بگذار، یا کاغذ بزرگ‌تر انتخاب کن، یا کار را در چند اجرا بشکن.");
    }

    // The size of the column at each beam end, read off that column's own
    // section. A frame that is short in plan counts as a column, and its
    // smaller side is the width the beam seats on.
    private static BeamSupportDepths SupportDepths(ControlContext ctx, ETABSv1.cSapModel sap, IList<PlanBeam> beams)
    {
        // Starts empty, so on an early return or an exception the caller still gets a lookup, just
        // without entries.
        var depths = new BeamSupportDepths();
        try {
            int n = 0; string[] names = null;
            // If the model's frame list cannot be read, the empty lookup is returned.
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return depths;

            var byProperty = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var byPoint = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // Every frame object in the model is scanned, because the columns a beam seats on are
            // not among the selected beams.
            foreach (string frameName in names) {
                string pi = "", pj = "";
                if (sap.FrameObj.GetPoints(frameName, ref pi, ref pj) != 0) continue;

                double xi = 0, yi = 0, zi = 0, xj = 0, yj = 0, zj = 0;
                sap.PointObj.GetCoordCartesian(pi, ref xi, ref yi, ref zi, "Global");
                sap.PointObj.GetCoordCartesian(pj, ref xj, ref yj, ref zj, "Global");

                // Column-like: short in plan. A beam seats on the one AT its end.
                double len = Math.Sqrt((xj - xi) * (xj - xi) + (yj - yi) * (yj - yi));
                // Plan length below 10 mm in the N-mm units set at the start marks a vertical
                // member. A column from (0,0,0) to (0,0,3000) has plan length 0 and is kept, while
                // every beam is skipped here.
                if (len >= 10) continue;

                string sect = "", auto = "";
                if (sap.FrameObj.GetSection(frameName, ref sect, ref auto) != 0 || string.IsNullOrEmpty(sect)) continue;

                double thickness;
                // Each section name is looked up once, case-insensitively, and its result is
                // cached, including 0 for a section that reads as neither a rectangle nor a
                // circle.
                if (!byProperty.TryGetValue(sect, out thickness)) {
                    string fileName = "", matProp = "", notes = "", guid = ""; double t3 = 0, t2 = 0;
                    int color = 0;
                    // A rectangle gives its smaller side, so 400 × 600 gives 400. Failing that,
                    // the section is tried as a circle and gives its diameter; if both fail, the
                    // thickness is 0 and the column is skipped below.
                    if (sap.PropFrame.GetRectangle(sect, ref fileName, ref matProp, ref t3, ref t2, ref color, ref notes, ref guid) == 0
                        && t3 > 0 && t2 > 0) {
                        thickness = Math.Min(t2, t3);
                    } else {
                        double dout = 0;
                        thickness = sap.PropFrame.GetCircle(sect, ref fileName, ref matProp, ref dout, ref color, ref notes, ref guid) == 0 ? dout : 0;
                    }
                    byProperty[sect] = thickness;
                }
                if (thickness <= 0) continue;

                // Where several columns meet a point, the narrowest one counts.
                foreach (string pt in new[] { pi, pj })
                    byPoint[pt] = byPoint.TryGetValue(pt, out double prev) ? Math.Min(prev, thickness) : thickness;
            }

            // Both end points of each column are recorded, so a beam end meets either the column's
            // top or its bottom joint. A 500 mm column below and a 400 mm column above the same
            // point leave 400.
            depths.AtPoint = byPoint;

            // The end points of every beam, to look up against the column set.
            foreach (PlanBeam b in beams) {
                string pi = "", pj = "";
                // Beams are looked up by UniqueName; a beam whose end points cannot be read gets
                // no entry in Points.
                if (sap.FrameObj.GetPoints(b.UniqueName, ref pi, ref pj) == 0)
                    depths.Points[b.UniqueName] = new[] { pi, pj };
            }
        }
        catch (Exception e) { ctx.Log("⚠ بُعدِ ستونِ تکیه‌گاه‌ها خوانده نشد: " + e.Message); }
        // After an exception, only what was filled in so far is returned; AtPoint is set only once
        // the column scan has finished.
        return depths;
    }

    // Every span whose required bars do not fit its section, from its own
    // warnings or its frame's, goes into one table.
    private static bool AddNoRoomMessages(ControlResult result, IList<BeamFrameLine> frames)
    {
        // A warning starting with "CONTINUOUS RAISED" never counts, even if it contains one of the
        // other phrases. Otherwise it counts if it starts with "NO ROOM: " or contains one of the
        // three fit phrases, all matched ordinally and case-sensitively.
        Func<string, bool> criticalIssue = w => !w.StartsWith("CONTINUOUS RAISED", StringComparison.Ordinal) &&
            (w.StartsWith("NO ROOM: ", StringComparison.Ordinal) || w.Contains("WIDTH LIMITS IT")
                || w.Contains("SECTION TOO NARROW") || w.Contains("DOES NOT FIT"));

        var table = new ResultTable("مقطع جا ندارد", new[] { "طبقه", "تیر", "مقطع", "شرح" });
        int jams = 0;
        foreach (BeamFrameLine frame in frames)
            foreach (FrameSpan s in frame.Spans) {
                // The span's own warnings come first, then its frame's. A frame-level warning
                // therefore shows on every span row of that frame, and Distinct drops a text
                // present in both lists.
                string[] whys = s.Warnings.Where(criticalIssue).Concat(frame.Warnings.Where(criticalIssue))
                                          .Distinct().ToArray();
                if (whys.Length == 0) continue;
                // Counts spans, not warnings, so a span with three reasons adds one.
                jams++;
                table.AddRow(frame.Story, s.Beam.Label, s.Beam.SizeLabel, string.Join(" · ", whys).Replace("%%c", "Φ"));
            }

        // The table and message are added only when at least one span is jammed; the return value
        // becomes a warning flag in Run.
        if (jams == 0) return false;
        result.AddTable(table);
        result.AddMessage("⛔ **" + jams + " دهانه جا ندارد:** میلگردِ لازمِ ایتبس با هیچ قطرِ بازار (تا Φ32) در دو ردیف و با فاصلهٔ آزادِ بند ۹-۲۱-۲-۱-۱ در عرضِ مقطع جا نمی‌شود. مقطع را بزرگ‌تر کنید (عرض یا ارتفاع) و طراحی را دوباره اجرا کنید — جدولِ «مقطع جا ندارد».");
        return true;
    }

    private static void AddRebarMessages(ControlResult result, IList<BeamFrameLine> frames, IList<BeamRebarDesign.StoryTypeReport> reports,
                                         BeamRebarSettings settings)
    {
        // With no frames there are no bars to describe, so no rebar messages are written.
        if (frames.Count == 0) return;

        result.AddMessage("**میلگرد سراسری در هر قاب یک قطر و یک تعداد دارد** و از بر اول تا بر آخر یک تکه کشیده شده. "
            + "آنچه از مقطعی به مقطع دیگر فرق می‌کند فقط **تقویتی** است — تعداد و طولش، نه قطرش. قطر تقویتی هم در هر قاب یکی است و عمداً با قطر سراسری فرق دارد تا روی نقشه و در کارگاه تشخیص داده شود.");

        result.AddMessage("فاصلهٔ میلگردها از **دو طرف** کنترل شد: کفِ فاصلهٔ آزاد طبق بند ۹-۲۱-۲-۱-۱ برابر بیشترینِ {۲۵mm، قطر بزرگ‌ترین میلگرد، ۱٫۳۳× سنگدانه="
            + (int)settings.AggregateSize + "mm}، و سقفِ فاصلهٔ مرکز تا مرکز طبق بند ۹-۱۹-۳-۱-۱ برابر کمترینِ {۳۸۰(۲۸۰/fs)−۲٫۵cc، ۳۰۰(۲۸۰/fs)} با fs=۲/۳fy. پس نه می‌شود میلگرد را چپاند و نه می‌شود کم گذاشت.");

        result.AddMessage("کف قطر میلگرد سراسری روی **Φ" + (int)settings.MinContinuousBar + "** و تقویتی روی **Φ" + (int)settings.MinAddedBar
            + "** گذاشته شد. ⚠ این دو **رویهٔ اجرایی‌اند و حکم آیین‌نامه نیستند** — مبحث نهم برای قطر سراسریِ تیر کفی نمی‌گذارد. در فرم قابل تغییرند.");

        // Stories with no limit (Requested 0 or less) never count as over it. When no story
        // exceeds its limit, the success message is written only if a positive per-story limit was
        // set.
        var tight = reports.Where(r => r.Requested > 0 && r.Types > r.Requested).ToList();
        if (tight.Count > 0)
            result.AddMessage("⚠ در " + tight.Count + " طبقه، تعداد تیپ تیر از سقفِ خواسته‌شده بیشتر ماند. جدول «تیپ‌بندی تیرها» می‌گوید چرا — معمولاً چون تعداد **ابعاد مقطعِ** متمایز خودش از سقف بیشتر است و تیرهای با ابعاد متفاوت را نمی‌شود یک تیپ کرد.");
        else if (settings.MaxTypesPerStory > 0)
            result.AddMessage("تیپ‌بندی: سقفِ **" + settings.MaxTypesPerStory + " تیپ در هر طبقه** رعایت شد. یکسان‌سازی همیشه به سمت **بیشتر** است — دهانه‌ای که تقویتی کمتری لازم داشت، تقویتیِ تیپش را می‌گیرد. پس نقشه چند کیلو فولاد اضافه دارد و هیچ مقطعی کم‌آرماتور نیست.");

        // Counts the spans marked skew across all frames; the message appears only when there is
        // at least one.
        int skew = frames.Sum(f => f.Spans.Count(s => s.IsSkew));
        if (skew > 0)
            result.AddMessage(skew + " تیرِ **زاویه‌دار** در نما آمد: تیرهای پشت‌سرهمِ هم‌راستا (لبهٔ موربِ ساختمان) یک قاب‌اند؛ "
                + "تیری که تا ۴۵ درجه با قابی زاویه دارد و به سرِ آن می‌رسد در امتدادِ همان قاب دوخته شد و آرماتورِ سراسریِ آن را گرفت؛ بقیه قابِ خودشان را دارند. در نما با برچسب `SKEW` و زاویه‌شان علامت خورده‌اند تا با دهانهٔ هم‌راستا اشتباه نشوند.");

        result.AddMessage("فاصلهٔ خاموت‌ها روی مضربِ **" + (int)settings.SpacingRounding + " میلی‌متر به پایین** گرد شد — همیشه به پایین، چون آیین‌نامه سقف می‌گذارد. "
            + "روی نما برای هر ناحیه سه عدد نوشته شده: طول ناحیه، تعداد خاموت، و فاصله.");

        var allSpans = frames.SelectMany(f => f.Spans).ToList();
        // The number of spans whose stirrup spacing used the design's Av/s decides which of the
        // two messages is written.
        int fromShear = allSpans.Count(s => s.ShearFromDemand);
        if (fromShear > 0) {
            result.AddMessage("**فاصلهٔ خاموت از دو جا می‌آید و کمترینشان برداشته شد:** سقفِ آیین‌نامه (بند ۹-۲۰-۵-۲-۳-۲-ب در ناحیهٔ ویژه، بندهای ۹-۲۰-۵-۲-۳-۳ و ۹-۱۱-۶-۵-۳ در ناحیهٔ میانی)، و **نیازِ برشیِ واقعیِ مدل** از ستون `Av/s` جدول طراحی ایتبس. در " + fromShear + " دهانه از " + allSpans.Count + " دهانه، `Av/s` خوانده شد و در محاسبه آمد. ⚠ پیش از این ستون `Av/s` خوانده می‌شد و **هیچ‌جا به کار نمی‌رفت** — یعنی نقشه همیشه بازترین فاصلهٔ مجاز را می‌داد، حتی جایی که برش آن را رد می‌کرد.");
        } else {
            result.AddMessage("⚠ **`Av/s` از جدول طراحی خوانده نشد**، پس فاصلهٔ خاموت فقط از سقفِ آیین‌نامه آمده و نیازِ برشیِ واقعی در آن نیست. این یعنی فاصله‌ها «مجاز» هستند ولی «کافی بودنشان» کنترل نشده — خودت در ایتبس وارسی کن.");
        }
    }

    // The bars are cut from fixed stock lengths and lapped, so their position
    // and length are reported along with the drawing units.
    private static void AddSpliceMessages(ControlResult result, IList<BeamFrameLine> frames, BeamRebarSettings settings)
    {
        result.AddMessage("**واحد ترسیم میلی‌متر است و عوض نمی‌شود** — مدل با `N_mm_C` باز می‌شود و کاغذ هم در همان مقیاس ضرب می‌شود. آنچه در فرم انتخاب می‌کنی فقط **واحدِ عددهایی است که روی نقشه نوشته می‌شوند**: همان طولی که در مدل ۳۵۵۰ است، به انتخاب تو `3550` یا `355` یا `3.55` نوشته می‌شود. این اجرا روی **" + settings.Units.Suffix + "** بود.");
        result.AddMessage("⚠ `d` از روی نمای تیر برداشته شد و به **مقطع** رفت، با نامِ کاملش `EFFECTIVE DEPTH d`. آن عدد **ارتفاع مؤثر مقطع** است و نه فاصلهٔ خاموت — فاصلهٔ خاموت همان `@...`ی است که در زنجیرهٔ هر ناحیه نوشته شده.");
        result.AddMessage("**طول همهٔ میلگردها روی مضربِ ۵ سانتی‌متر به بالا گرد شد** — به بالا، چون میلگردِ کوتاه‌تر از لازم میلگردِ غلط است. تعدادها عددِ صحیح‌اند و گرد نمی‌شوند.");

        // Counts splices in both continuous bars, skipping a null bar. A frame with 2 top and 1
        // bottom splice adds 3 here and 1 to the frame count below.
        int spliced = frames.Sum(f => (f.TopBar != null ? f.TopBar.Splices.Count : 0)
                                    + (f.BottomBar != null ? f.BottomBar.Splices.Count : 0));
        int splicedFrames = frames.Count(f => (f.TopBar != null && f.TopBar.Splices.Count > 0)
                                           || (f.BottomBar != null && f.BottomBar.Splices.Count > 0));
        if (spliced > 0)
            result.AddMessage("**وصله:** میلگرد در بازار شاخهٔ " + (settings.StockBarLength / 1000d).ToString("0.#") + " متری است، پس "
                + splicedFrames + " قاب که از آن بلندترند تکه شدند — جمعاً **" + spliced + " وصله**. طول هم‌پوشانی `1.3×Ld` است (نوع B، بند ۹-۲۱-۴-۲-۱؛ و بند ۹-۱۱-۶-۶-۶ برای آرماتور سراسری صریحاً نوع B می‌خواهد). محلشان طبق بند **۹-۱۱-۶-۶-۵** چیده شد: **سراسریِ بالا در وسط دهانه و سراسریِ پایین در تکیه‌گاه** — هر میلگرد در ناحیه‌ای وصله می‌شود که کمترین تنش را دارد. وصله‌ها روی نما با طولشان کشیده شده‌اند و در لیستوفر هم شمرده‌اند.");
        else
            result.AddMessage("هیچ قابی از شاخهٔ " + (settings.StockBarLength / 1000d).ToString("0.#") + " متری بلندتر نبود، پس وصله‌ای لازم نشد. طول شاخه در فرم قابل تغییر است.");

        result.AddMessage("**طول مهاری با طول وصله فرق دارد و هر دو اعمال شدند:** طول مهاری (`Ld`، رابطهٔ ۹-۲۱-۱) آنجاست که میلگرد **تمام می‌شود** و باید در بتن گیر کند — انتهای قاب در ستون کناری، که قلاب ۹۰ درجه با دنبالهٔ `12db` می‌خورد (جدول ۹-۲۱-۱) و در طول برشِ لیستوفر آمده. طول وصله (`1.3Ld`) آنجاست که میلگرد به میلگرد **بعدی** می‌رسد.");

        result.AddMessage("**طول میلگرد تقویتی دیگر فرضِ خالص نیست.** بند ۹-۱۱-۶-۳-۴ می‌گوید آرماتور منفی باید پس از نقطهٔ عطف به اندازهٔ بیشترینِ {`d`، `12db`، `Ln/16`} امتداد یابد؛ این امتداد روی همان `0.25L` سوار شد، و کفِ مطلقش `Ld` است. ⚠ محلِ نقطهٔ عطف هنوز از پوش لنگر نمی‌آید و `0.25L` فرض شده — این تنها فرضِ باقی‌ماندهٔ این بخش است.");

        // Splices that could not sit in the preferred zone, summed over both bars of every frame.
        int outside = frames.Sum(f => new[] { f.TopBar, f.BottomBar }.Where(b => b != null).Sum(b => b.Splices.Count(s => !s.AtPreferredPlace)));
        if (outside > 0)
            result.AddMessage("⚠ " + outside + " وصله در ناحیهٔ ترجیحیِ بند ۹-۱۱-۶-۶-۵ ننشست، چون طولِ شاخه اجازه نداد. روی نما با رنگ هشدار کشیده شده‌اند.");
    }

    private static ResultTable SpliceTable(IList<BeamFrameLine> frames, DrawingUnits units)
    {
        // One row per continuous bar that has pieces, with lengths written in the chosen drawing
        // units; a null Problem shows as a dash.
        var t = new ResultTable("وصله و طول میلگرد سراسری", new[] { "قاب", "طول قاب", "Ld", "طول وصله", "میلگرد", "تعداد وصله", "طول تکه‌ها", "ایراد" });
        foreach (BeamFrameLine f in frames)
            foreach (SplicedBar b in new[] { f.TopBar, f.BottomBar }) {
                if (b == null || b.Pieces.Count == 0) continue;
                t.AddRow(f.Name, units.Number(f.TotalLength), units.Number(f.DevelopmentLength), units.Number(f.LapLength),
                         (b.IsTop ? "بالا " : "پایین ") + b.Count + "Φ" + (int)b.Diameter,
                         b.Splices.Count,
                         string.Join(" + ", b.Pieces.Select(p => units.Number(p)).ToArray()),
                         b.Problem ?? "—");
            }
        return t;
    }

    // General messages: missing grids, oblique beams, spans without a design
    // result, and the assumptions this run rests on.
    private static void AddMessages(ControlContext ctx, ControlResult result, List<GridLine> grid, FramingOptions planOptions,
                                    IList<PlanBeam> wanted, IList<BeamFrameLine> frames, bool designRan)
    {
        // The grid message appears only when grid drawing was asked for and nothing was read.
        if (grid.Count == 0 && planOptions.DrawGrid)
            result.AddMessage("محورها کشیده نشدند چون جدول محورهای مدل خوانده نشد. پلان و تیرها سرِ جایشان هستند.");

        // Oblique beams are those with Direction "D"; the skew spans counted in frames are
        // subtracted from them to report how many landed in no frame.
        int oblique = wanted.Count(b => b.Direction == "D");
        int obliqueInFrame = frames.Sum(f => f.Spans.Count(s => s.IsSkew));
        if (oblique > 0) result.AddMessage(oblique + " تیر **مورب** است؛ " + obliqueInFrame + " تای آنها در نما آمدند (در قابِ موربِ خودشان، یا در امتدادِ قابِ هم‌راستا تا ۴۵ درجه)."
            + (oblique > obliqueInFrame ? " " + (oblique - obliqueInFrame) + " تا در هیچ قابی نیفتادند — هیچ سرشان به سرِ هیچ قابی نرسید. در پلان با رنگ هشدار هستند و تصمیمشان با مهندس." : ""));

        // Spans with no design result are still drawn with body and stirrups, but their
        // longitudinal bars are left out and counted here.
        int lost = frames.Sum(f => f.Spans.Count(s => s.Design == null));
        if (lost > 0) result.AddMessage(lost + " دهانه نتیجهٔ طراحی نداشت و آرماتورش کشیده نشد — بدنه و خاموتش هست ولی میلگرد طولی نه. معمولاً تیرِ فرعی یا تیری است که در سیستم باربر لرزه‌ای نیست.");

        result.AddMessage("⚠ **محلِ قطعِ میلگرد تقویتی فرضی است**: یک‌چهارم دهانه از بر تکیه‌گاه. محل دقیقش از پوش لنگر می‌آید که ایتبس نمی‌دهد. این عدد قاعدهٔ رایج اجرایی است و **حکم آیین‌نامه نیست** — روی نقشه هم همین نوشته شده.");
        result.AddMessage("نسبتِ مقاومتِ خمشیِ مثبت به منفی در بَر و در طولِ تیر (۹-۲۰-۵-۲-۲-۲ و ۹-۲۰-۶-۲-۲-۲ و ۳) با نسبتِ سطحِ مقطعِ میلگرد تقریب زده شده و روی سراسریِ پایین و بالا نشسته است.");

        // The beam's axial force is not read, so this clause is reported as not applied.
        result.AddMessage("BEAMS WITH AXIAL > 0.10AgFc NEED COLUMN TIE RULES - 9-20-5-2-3-4 — نیروی محوری تیر خوانده نمی‌شود، پس این بند اعمال نشده.");

        // Warns that the design results may be stale when they were read without running the
        // design.
        if (!designRan)
            result.AddMessage("تحلیل و طراحی اجرا نشد و از نتیجهٔ موجودِ مدل استفاده شد. اگر مدل را بعد از آخرین طراحی عوض کرده‌ای، As کهنه است.");
    }

    // 9-20-6-2-2-5 / 9-20-6-2-4 / 9-20-10-3-3. The sheet notes for every
    // seismic class present among the beams.
    private static List<string> SeismicNotes(IList<FrameClass> classes, double fy)
    {
        var notes = new List<string>();
        // Both the hook multiple and the reinforcement-ratio limit switch at fy = 420: 6db and
        // 0.025 up to 420, and 5db and 0.020 above it.
        string bar = fy <= 420 ? "6db" : "5db";
        // Notes are added only for the classes present, always in the same order; an empty class
        // list gives no notes.
        if (classes.Contains(FrameClass.Special)) {
            notes.Add("SPECIAL BEAMS: HOOPS IN 2h EACH END, s <= min(d/4, " + bar + ", 150), FIRST 50 - 9-20-6-2-3-1/2");
            notes.Add("SPECIAL BEAMS: OUTSIDE 2h s <= d/2 - 9-20-6-2-3-5; HOOPS ALONG LAPS s <= min(d/4, 100) - 9-20-6-2-2-4");
            notes.Add("SPECIAL BEAMS: NO LAPS IN JOINTS OR WITHIN 2h OF SUPPORT FACE - 9-20-6-2-2-5");
            notes.Add("SPECIAL BEAMS: RHO <= " + (fy <= 420 ? "0.025" : "0.020") + ", 2D12 MIN TOP AND BOTTOM, M+ >= M-/2 AT FACE - 9-20-6-2-2");
            notes.Add("SPECIAL BEAMS: SHEAR FROM Ve = (Mpr1 + Mpr2)/ln + Vg, Vc = 0 IN 2h - 9-20-6-2-4");
        }
        if (classes.Contains(FrameClass.Gravity10)) {
            notes.Add("BEAMS NOT IN SFRS (9-20-10-3-3): s <= d/2 FULL LENGTH, RHO <= " + (fy <= 420 ? "0.025" : "0.020") + ", 2D12 TOP AND BOTTOM - 9-20-10-3-2-A");
            notes.Add("BEAMS NOT IN SFRS: SHEAR FROM Ve PER 9-20-6-2-4-1");
        }
        if (classes.Contains(FrameClass.Intermediate))
            notes.Add("INTERMEDIATE BEAMS: 2h EACH END s <= min(d/4, 8db, 24ds, 300), FIRST 50; ELSEWHERE d/2 - 9-20-5-2-3");
        if (classes.Contains(FrameClass.Ordinary))
            notes.Add("ORDINARY FRAME BEAMS: 2 CONTINUOUS BARS EACH FACE, BOTTOM >= 1/4 MAX - 9-20-3-1; STIRRUPS PER 9-11");
        if (classes.Contains(FrameClass.GravityPlain))
            notes.Add("GRAVITY BEAMS: STRUCTURAL INTEGRITY BARS - 9-11-6-6; STIRRUPS PER 9-11");
        return notes;
    }

    // Returns whether a special-frame condition failed its check.
    private static bool AddSeismicMessages(ControlResult result, IList<BeamFrameLine> frames, BeamRebarSettings settings,
                                           IList<FrameClass> classes)
    {
        SeismicSystem seismic = settings.Seismic;
        var spans = frames.SelectMany(f => f.Spans).ToList();
        // This line is always written, even with no frames, because the class of each direction is
        // reported regardless of what was drawn.
        result.AddMessage("**ردهٔ لرزه‌ایِ تیرها** از سیستمِ امتدادِ هر تیر (قانون، نه گزینهٔ فرم) — "
            + seismic.Describe() + ". تیرهای X: " + SeismicSystem.Fa(seismic.FrameX) + "؛ تیرهای Y: " + SeismicSystem.Fa(seismic.FrameY) + ".");

        // Special frames: Ve from the gravity shear plus both ends' probable
        // moments. Where the gravity shear was not read, the hoops stand on
        // Av/s alone and the message says so.
        bool broken = false;
        if (classes.Any(SeismicSystem.SpecialDetailing)) {
            var half = spans.Where(s => SeismicSystem.SpecialDetailing(s.Class)).ToList();
            // Without gravity shear, Ve cannot be formed, so every special span's hoops rest on
            // Av/s alone; this alone makes the result a warning.
            if (settings.GravityShear == null) {
                result.AddMessage("⚠ **برشِ ظرفیتیِ Ve (۹-۲۰-۶-۲-۴-۱) حساب نشد** — برشِ ثقلیِ ضریب‌دار از نتیجهٔ تحلیل خوانده نشد. خاموتِ "
                    + half.Count + " دهانه فقط از Av/s ِ ایتبس است؛ «تحلیل و طراحی» را روشن کنید.");
                broken = true;
            } else {
                // Ve is held in N, so dividing by 1000 gives kN: 245300 N prints as 245. With no
                // special spans, 0 is printed.
                result.AddMessage("Ve = (Mpr چپ + Mpr راست)/ln + Vg برای " + half.Count + " دهانه از میلگردِ کشیده‌شده (1.25fy، ln = L − "
                    + (int)settings.SupportWidth + " mm)؛ Vc = 0 در 2h وقتی سهمِ لرزه‌ای ≥ نصفِ Ve (۹-۲۰-۶-۲-۴-۲). بیشینهٔ Ve: "
                    + (half.Count > 0 ? (half.Max(s => s.Ve) / 1000d).ToString("0") : "0") + " kN.");
            }
            if (classes.Contains(FrameClass.Gravity10))
                result.AddMessage("تیرهای قابِ ثقلیِ سیستمِ دیواری جزءِ سیستمِ لرزه‌بر نیستند ولی سازه شکل‌پذیر است (۹-۲۰-۲-۲-۴): طبقِ ۹-۲۰-۱۰-۳-۳-ب ضوابطِ ۹-۲۰-۱۰-۳-۲-الف (ρ ≤ ۲٫۵٪، دو Ø12 بالا و پایین، خاموت ≤ d/2 در تمامِ طول) و برشِ Ve اعمال شد.");

            int zoned = spans.Count(s => s.LapHoops);
            if (zoned > 0) result.AddMessage(zoned + " دهانهٔ ویژه وصلهٔ پوششی دارد؛ فاصلهٔ ناحیهٔ میانی‌شان تا min(d/4، ۱۰۰) پایین آمد (۹-۲۰-۶-۲-۲-۴).");
        }

        // Spans whose warnings cite a 9-20-6-2 or 9-20-10 clause, and frames whose warnings cite
        // 9-20-6-2-2-5; either kind turns the result into a warning.
        var half2 = spans.Where(s => s.Warnings.Any(
            w => w.Contains("9-20-6-2") || w.Contains("9-20-10"))).ToList();
        int interiorLaps = frames.Count(f => f.Warnings.Any(
            w => w.Contains("9-20-6-2-2-5")));
        if (half2.Count > 0 || interiorLaps > 0) {
            result.AddMessage("⚠ **ضابطهٔ تیرِ ویژه در " + half2.Count + " دهانه" + (interiorLaps > 0 ? " و وصلهٔ داخلِ 2h در " + interiorLaps + " قاب" : "") + " برقرار نیست** — روی نقشه کنارِ همان دهانه نوشته شده.");
            broken = true;
        }
        return broken;
    }

    private static double[] Sizes(double[] fallback, params string[] choices)
    {
        // All the size fields are joined into one string, so a blank form gives the fallback at
        // once.
        string raw = string.Join(",", choices ?? new string[0]);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // Splits on commas (Latin and Persian), semicolons, spaces, slashes, dashes and Ø, so "Ø20
        // - 25" gives 20 and 25. A part that does not parse becomes 0 and faces the same filter:
        // only values within 0.5 mm of a diameter in BeamRebarChoice.Diameters stay. Kept values
        // are left as typed, not snapped to the listed diameter, then de-duplicated and sorted.
        var values = raw.Split(new[] { ',', '،', ';', ' ', '/', '—', '-', 'Ø' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => { double d; return double.TryParse(part.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; })
            .Where(v => BeamRebarChoice.Diameters.Any(d => Math.Abs(d - v) < 0.5))
            .Distinct().OrderBy(v => v).ToArray();
        // If nothing survives the filter, the fallback sizes are used.
        return values.Length > 0 ? values : fallback;
    }

    private static FramingOptions ReadPlanOptions(ControlContext ctx)
    {
        // A scale below 1 becomes 1:50, and a text height of 0 or less becomes 2 mm. The gap and
        // the minimum labelled span are entered in metres and stored in mm, so 5 becomes 5000.
        double scale = ctx.GetNumber("Scale", 50);
        if (scale < 1) scale = 50;
        double text = ctx.GetNumber("TextHeightMm", 2);
        if (text <= 0) text = 2;
        return new FramingOptions {
            Scale = scale,
            TextHeightPaperMm = text,
            PlanGapMm = ctx.GetNumber("PlanGapM", 5) * 1000,
            DrawGrid = ctx.GetBool("DrawGrid", true),
            MinimumLabelledSpan = ctx.GetNumber("MinLabelledSpanM", 1) * 1000,
        };
    }

    private static BeamElevationOptions ReadElevationOptions(ControlContext ctx, BarSchedule schedule,
        Dictionary<string, List<PlanBeam>> byStory)
    {
        // Scales below 1 fall back to 1:100 horizontal and 1:25 vertical.
        double horizontal = ctx.GetNumber("ElevationHorScale", 100);
        if (horizontal < 1) horizontal = 100;
        double vertical = ctx.GetNumber("ElevationVerScale", 25);
        if (vertical < 1) vertical = 25;

        double text = ctx.GetNumber("TextHeightMm", 2);
        if (text <= 0) text = 2;

        // The gap is six paper text heights at the horizontal scale: 2 × 100 × 6 = 1200 mm in the
        // model, or 12 mm on paper at 1:100. The units are parsed from the same field as
        // settings.Units, so both agree, and BesideSections is null when sections beside
        // elevations are switched off.
        return new BeamElevationOptions {
            HorizontalScale = horizontal,
            VerticalScale = vertical,
            TextHeightPaperMm = text,
            GapMm = text * horizontal * 6,
            Cover = ctx.GetNumber("CoverMm", 40),
            Units = DrawingUnits.Parse(ctx.GetText("LengthUnit", "")),
            BesideSections = ctx.GetBool("SectionsBesideElevation", true) ? ReadSectionOptions(ctx) : null,
            Schedule = schedule,
            StoryBeams = byStory,
        };
    }

    private static BeamSectionOptions ReadSectionOptions(ControlContext ctx)
    {
        double scale = ctx.GetNumber("SectionScale", 25);
        if (scale < 1) scale = 25;

        double text = ctx.GetNumber("TextHeightMm", 2);
        if (text <= 0) text = 2;

        // The sections follow the elevation scales: text sized in horizontal
        // units and magnified by the ratio of the two scales.
        double horizontal = Math.Max(1, ctx.GetNumber("ElevationHorScale", 100));
        double vertical = Math.Max(1, ctx.GetNumber("ElevationVerScale", 25));

        // Here a scale below 1 is raised to 1 rather than replaced by a default. With 1:100 and
        // 1:25, Magnify is 4, the text override is 2 × 100 = 200 mm and the gap is 1200 mm,
        // matching the elevation gap.
        return new BeamSectionOptions
        {
            Scale = scale,
            TextHeightPaperMm = text,
            TextHeightOverride = text * horizontal,
            GapMm = text * horizontal * 6,
            Cover = ctx.GetNumber("CoverMm", 40),
            StirrupDiameter = ctx.GetNumber("StirrupDiameterMm", 10),
            Magnify = horizontal / vertical,
        };
    }

    private static BeamDetailOptions ReadDetailOptions(ControlContext ctx, IList<BeamSectionType> types, double fc, double fy)
    {
        double scale = ctx.GetNumber("DetailScale", 20);
        if (scale < 1) scale = 20;

        double text = ctx.GetNumber("TextHeightMm", 2);
        if (text <= 0) text = 2;

        // The deepest section type, or 500 mm when the list is empty.
        double sampleDepth = types.Count > 0 ? types.Max(t => t.Depth) : 500;

        // The gap is sixteen paper text heights at the detail scale: 2 × 20 × 16 = 640 mm. The
        // column width reads the same form field as settings.SupportWidth.
        return new BeamDetailOptions
        {
            Scale = scale,
            TextHeightPaperMm = text,
            GapMm = text * scale * 16,
            Cover = ctx.GetNumber("CoverMm", 40),
            StirrupDiameter = ctx.GetNumber("StirrupDiameterMm", 10),
            Fc = fc,
            Fy = fy,
            SampleDepth = sampleDepth,
            ColumnWidth = ctx.GetNumber("EdgeColumnWidthMm", 400),
        };
    }

    private static List<string> PickStories(ControlContext ctx, Dictionary<string, List<PlanBeam>> byStory)
    {
        var order = new List<string>();
        try {
            // If GetStories throws, order is still empty at that point, and the stories are taken
            // only from byStory's own order below.
            var defined = ctx.Etabs.GetStories();              // top first
            if (defined != null) order.AddRange(defined);
            // Walk it bottom-up.
            order.Reverse();
        } catch (Exception e) {
            ctx.Log("فهرست طبقات از ایتبس خوانده نشد، ترتیبِ مدل رعایت نمی‌شود: " + e.Message);
        }
        // Stories with beams that are missing from the ETABS list are appended after it, so none
        // is lost.
        foreach (string s in byStory.Keys) if (!order.Contains(s)) order.Add(s);

        // The Stories field may be separated by commas, Persian commas or semicolons; a blank
        // field selects every story with beams.
        var wanted = (ctx.GetText("Stories", "") ?? "")
            .Split(new[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        var result = new List<string>();
        // The result follows the model order, not the typed order. Names match case-insensitively,
        // and a typed name that matches no story is ignored.
        foreach (string story in order) {
            if (!byStory.ContainsKey(story)) continue;
            if (wanted.Count == 0 || wanted.Any(w => string.Equals(w, story, StringComparison.OrdinalIgnoreCase)))
                result.Add(story);
        }
        return result;
    }

    // ----------------------------------------------------------------------
    //  Tables

    private static ResultTable StoryTable(IList<string> stories, Dictionary<string, List<PlanBeam>> byStory)
    {
        // One row per selected story, counting its beams in X, Y and oblique ("D") directions,
        // with its section names de-duplicated and sorted case-insensitively.
        var table = new ResultTable("تیرهای هر طبقه", new[] { "طبقه", "تعداد تیر", "راستای X", "راستای Y", "مورب", "مقطع‌ها" });
        foreach (string story in stories) {
            var list = byStory[story];
            var sections = list.Select(b => b.Section).Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            table.AddRow(story, list.Count,
                         list.Count(b => b.Direction == "X"),
                         list.Count(b => b.Direction == "Y"),
                         list.Count(b => b.Direction == "D"),
                         string.Join("، ", sections));
        }
        return table;
    }

    private static ResultTable SectionTable(IList<PlanBeam> beams)
    {
        var table = new ResultTable("مقاطع تیر", new[] { "مقطع", "ابعاد (cm)", "تعداد", "کمترین دهانه (m)", "بیشترین دهانه (m)" });
        // Sections are grouped case-insensitively and ordered by the T2 × T3 area of each group's
        // first beam, largest first, with ties broken by name. The size label also comes from the
        // first beam, and the span lengths are shown in metres: 4250 mm prints as 4.25.
        foreach (var grouping in beams.GroupBy(b => b.Section, StringComparer.OrdinalIgnoreCase)
                                       .OrderByDescending(g => g.First().T2 * g.First().T3)
                                       .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)) {
            PlanBeam first = grouping.First();
            table.AddRow(grouping.Key, first.SizeLabel, grouping.Count(),
                         (grouping.Min(b => b.Length) / 1000d).ToString("0.00"),
                         (grouping.Max(b => b.Length) / 1000d).ToString("0.00"));
        }
        return table;
    }

    // One row per span of every frame.
    private static ResultTable FrameTable(IList<BeamFrameLine> frames)
    {
        var t = new ResultTable("قاب\u200Cهای تیر", new[] { "قاب", "تیپ", "دهانه", "تیر", "ابعاد", "L (m)", "d (mm)",
                                                            "سراسری بالا", "سراسری پایین",
                                                            "تقویتی چپ", "تقویتی راست", "تقویتی وسط", "تقویتیِ پایینِ بَر (چپ/راست)",
                                                            "ناحیهٔ ویژه (mm)", "خاموت ویژه", "خاموت میانی", "ایراد" });
        foreach (BeamFrameLine f in frames)
            for (int i = 0; i < f.Spans.Count; i++) {
                FrameSpan s = f.Spans[i];
                // Spans are numbered from 1 within their frame and marked when skew. The
                // critical-zone stirrup count is written with a ×2 suffix, and spacings and
                // effective depth are rounded to whole millimetres.
                t.AddRow(f.Name, f.TypeName ?? "—", (i + 1) + (s.IsSkew ? " (زاویه‌دار)" : ""), s.Beam.Label, s.Beam.SizeLabel,
                         (s.Length / 1000d).ToString("0.00"), (int)Math.Round(s.EffectiveDepth),
                         Bars(f.ContinuousTop), Bars(f.ContinuousBottom),
                         Bars(s.TopLeft.Added), Bars(s.TopRight.Added), Bars(s.BottomMid.Added),
                         Bars(s.BottomLeft.Added) + " / " + Bars(s.BottomRight.Added),
                         (int)Math.Round(s.CriticalLength),
                         s.CriticalStirrupCount + "×2 Φ" + (int)s.StirrupDiameter + "@" + (int)Math.Round(s.CriticalSpacing),
                         s.MiddleStirrupCount + " Φ" + (int)s.StirrupDiameter + "@" + (int)Math.Round(s.NormalSpacing),
                         s.Warnings.Length == 0 ? "—" : string.Join(" · ", s.Warnings));
            }
        return t;
    }

    // The run's label with the CAD diameter code shown as Φ, or a dash when empty.
    private static string Bars(BarRun run)
    {
        return run != null && run.Any ? run.Label.Replace("%%c", "Φ"): "—";
    }

    private static ResultTable TypeTable(IList<BeamRebarDesign.StoryTypeReport> reports)
    {
        var t = new ResultTable("تیپ‌بندی تیرها در هر طبقه", new[] { "طبقه", "تیپ تیر", "سقف خواسته‌شده", "آرایش سراسری", "ابعاد مقطع متمایز", "وضعیت" });
        foreach (BeamRebarDesign.StoryTypeReport r in reports) {
            // Worked cases: with a limit of 4, 3 types show as met; 6 types with 5 distinct
            // section sizes show that the section count is the floor; 5 types with 3 sizes show
            // that fewer types would break bar spacing. A limit of 0 or less shows as unlimited.
            string status = r.Requested <= 0 ? "بی‌حد" : r.Types <= r.Requested ? "رعایت شد"
                          : r.Sections > r.Requested ? "کفِ ممکن = تعداد ابعاد مقطع"
                          : "کمتر از این نشد بی‌آنکه فاصلهٔ میلگردها رد شود";
            t.AddRow(r.Story, r.Types, r.Requested <= 0 ? "—" : r.Requested.ToString(), r.Arrangements, r.Sections, status);
        }
        return t;
    }
}
