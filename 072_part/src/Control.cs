/*
 * Draws the floor-slab shop drawings (waffle, joist or U-mould, and solid slabs) for one model and
 * reports on them. It first decides whether the model object comes from SAFE or ETABS, switches
 * units to N-mm and reads the seismic ductility. It then chooses the target stories and reads the
 * first one as a probe, which is used to reject foundation models and to start analysis and slab
 * design when results are missing. Each story is read again, its f'c and fy are resolved, waffle
 * moulds, rebar and deflection checks and joist and solid-slab designs are produced, sheets are
 * drawn and offset below the previous story, and rows are added to five result tables. Failed
 * checks and failed interfaces are counted into `problems`, which decides `Passed` and the warning
 * status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

// ============================================================================
//  نقشهٔ کارگاهی سقف — وافل | تیرچه | دالِ توپر
//  فونداسیون با پلاگینِ دیگری نقشه می‌شود؛ این یکی رویِ دالِ طبقه تمرکز دارد.
//
//   • منبعِ میلگردِ دال‌های توپر در خودِ نقشه و جدول نوشته می‌شود.
//   • شکل‌پذیریِ سازه از مدل خوانده می‌شود: زیاد یا متوسط ⇒ سقف دیافراگمِ ۹-۲۰-۸ است.
// ============================================================================

public class Control : IControl
{
    /// <summary>
    /// Copied into WaffleDrawer.Version and into every story's FloorDrawOptions.
    /// </summary>
    public const string Version = "1.3.10";

    public ControlResult Run(ControlContext ctx)
    {
        // Run writes these static members before anything is drawn, because every drawing call
        // below shares them.
        TitleBlock.Drawn.Clear();
        WaffleDrawer.Ctx = ctx;
        WaffleDrawer.Version = Version;
        // Running sheet count: before each story it becomes WaffleDrawer.SheetBase, then grows by
        // that story's sheet count. For example, stories that draw 3 and then 2 sheets get bases 0
        // and 3.
        int sheet = 0;

        object raw = ctx.Etabs.SapModel;
        // The source is chosen by the runtime type name of the SapModel object: a name starting
        // "SAFEv1" gives "SAFE", and any other name or a null object gives "ETABS".
        string source = raw != null && raw.GetType().FullName.StartsWith("SAFEv1", StringComparison.Ordinal) ? "SAFE" : "ETABS";
        // فایلِ فونداسیون (*.fdb) را به‌عنوان SAFE بشناس، حتّی وقتی نسخهٔ آن دیده
        // نشود؛ وگرنه خواندن در واحدِ مدلِ ETABS انجام می‌شود و کلمپ عددها را از بین می‌برد.
        if (ctx.Etabs.ModelPath != null && ctx.Etabs.ModelPath.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase))
        {
            source = "SAFE";
        }

        // ابعاد با واحدِ N-mm خوانده می‌شوند؛ اگر واحد عوض نشود، نقشه نباید کشیده شود.
        if (!CsiApi.SetUnitsNmm(raw, source, ctx.Log))
        {
            // The run returns before any model read, so a failed unit switch produces no drawing
            // at all.
            return ControlResult.Failed("واحدِ مدل روی N-mm تنظیم نشد، پس ابعاد قابلِ اعتماد نیست و نقشه کشیده نشد. (" + source + ")");
        }
        ctx.Log("مدل از " + source + " خوانده می‌شود — واحد N-mm.");
        // Both caches are cleared after the unit switch, so this run's reads begin empty.
        WaffleData.ResetCache();
        JoistData.ResetCache();

        // seismic.Ductile later adds one diaphragm summary row per story and chooses the closing
        // message.
        SeismicSystem seismic = SeismicSystem.Read(ctx);
        ctx.Log(seismic.Describe() + (seismic.Ductile ? " — سقف دیافراگمِ سازهٔ شکل‌پذیر (۹-۲۰-۸-۷-۱)" : " — سازهٔ کم‌شکل‌پذیر"));

        // طبقه‌های هدف: آنچه در فرم آمده، وگرنه همهٔ طبقه‌هایی که واقعاً سقف دارند.
        List<string> stories = new List<string>();
        // The form field can list several stories separated by a comma, an Arabic comma or a
        // semicolon. For example, "1F, 2F;3F" gives three trimmed names. The field is only used
        // for the ETABS source.
        string story = ctx.GetText("Story", "").Trim();
        if (source == "ETABS")
        {
            if (story.Length > 0)
            {
                stories.AddRange(story.Split(new char[] { ',', '،', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
            }
            else
            {
                // Waffle stories come first, then joist stories, and a duplicate name is added
                // only once, so first-seen order is kept.
                foreach (string s in WaffleData.WaffleStories(ctx).Concat(JoistData.Stories(ctx, true)))
                {
                    if (!stories.Contains(s)) stories.Add(s);
                }
            }
        }
        // For SAFE, or when no story was found, a single empty name stands for the whole model;
        // the label then falls back to the source name.
        if (stories.Count == 0) stories.Add("");

        // A negative clearance is clamped to 0, and the default is 200 mm.
        double clearance = Math.Max(0, ctx.GetNumber("ClearanceMm", 200));

        // آرماتورِ وافل: از فرم، با پیشفرض‌ها.
        WaffleRebarOptions rebar = new WaffleRebarOptions
        {
            TopBar = ctx.GetNumber("WaffleMeshBar", 10),
            TopSpacing = ctx.GetNumber("WaffleMeshSpacing", 300),
            BottomBar = ctx.GetNumber("WaffleRibBar", 12),
            ExtraBar = ctx.GetNumber("WaffleExtraBar", 12),
            Fy = ctx.GetNumber("Fy", 400),
            Fc = ctx.GetNumber("Fc", 0) > 0 ? ctx.GetNumber("Fc", 0) : 25,
            SkipSolids = true
        };

        // تیرچه/قالبِ U
        JoistOptions jopt = new JoistOptions
        {
            Fy = ctx.GetNumber("Fy", 400),
            MeshBar = ctx.GetNumber("JoistMeshBar", 8),
            MeshSpacing = ctx.GetNumber("JoistMeshSpacing", 250),
            TopBar = ctx.GetNumber("JoistTopBar", 10),
            HeelThickness = ctx.GetNumber("HeelThickness", 50),
            WebBar = ctx.GetNumber("WebBar", 6),
            WebPitch = ctx.GetNumber("WebPitch", 200),
            SlabBar = ctx.GetNumber("SlabBar", 10),
            DeadOverride = ctx.GetNumber("DeadKpa", 0) / 1000.0,
            LiveOverride = ctx.GetNumber("LiveKpa", 0) / 1000.0,
            PartitionMonths = Math.Max(3, ctx.GetNumber("PartitionMonths", 3)),
            SustainedLive = Math.Max(0, Math.Min(100, ctx.GetNumber("SustainedLivePct", 0))) / 100.0,
            JoistDepth = ctx.GetNumber("JoistDepth", 0),
            JoistTopping = ctx.GetNumber("JoistTopping", 50),
            JoistWidth = ctx.GetNumber("JoistWidth", 100),
            JoistSpacing = ctx.GetNumber("JoistSpacing", 500)
        };

        // اگر مدلِ SAFE مقطعِ Footing / Mat یا خاک دارد، فونداسیون است و کارِ این پلاگین نیست.
        WaffleModel probe = WaffleData.Read(ctx, source, stories[0]);
        // The probe is the first target story, read only for the foundation test and for the
        // analysis and design decision. Each story is read again inside the loop.
        if (source == "SAFE")
        {
            // A section whose type equals "Footing" or "Mat", ignoring case, marks the model as a
            // foundation.
            bool pure = probe.Sections.Any(q => IsFoundationType(q.Type));
            if (pure || HasSoil(ctx))
            {
                return ControlResult.Failed("این مدلِ SAFE فونداسیون است (دال روی خاک: فنرِ خاک یا مقطعِ Footing / Mat). پلاگینِ سقف برای دالِ طبقه است — برای این فایل «نقشهٔ فونداسیون» را اجرا کنید؛ آن پیِ نواری، تکی و گسترده، بازشوها و میلگردِ تقویتیِ SAFE را می‌کشد.");
            }
        }

        // اگر نتیجهٔ تحلیل یا طراحیِ دال در مدل نیست، تحلیل و طراحی اجرا می‌شود.
        bool notAnalyzed = false;
        // For ETABS waffle floors, the analysis elements of the first waffle panel are requested.
        // A nonzero return or zero elements means the model has not been analysed. Any exception,
        // including a failed cast, leaves notAnalyzed false.
        if (source == "ETABS" && probe.WafflePanels.Any())
        {
            try
            {
                int nOut = 0; string[] names = null;
                notAnalyzed = ((ETABSv1.cSapModel)raw).AreaObj.GetElm(probe.WafflePanels.First().Name, ref nOut, ref names) != 0 || nOut == 0;
            }
            catch (Exception) { }
        }
        // Design runs only when the probe has design strips and the RunDesign option is on (on by
        // default). Either missing design results or a missing analysis triggers it.
        if ((!probe.HasDesign || notAnalyzed) && probe.Strips.Count > 0 && ctx.GetBool("RunDesign", true))
        {
            ctx.Log(notAnalyzed
                ? "مدل نتیجهٔ تحلیل ندارد (خیزِ وافل آن را لازم دارد) — تحلیل و طراحیِ دال اجرا می‌شود."
                : "نتیجهٔ طراحیِ دال در مدل نیست — تحلیل و طراحیِ دال اجرا می‌شود.");
            // Analysis comes before the slab design, which works from the analysis results.
            ctx.Etabs.RunAnalysis();
            try
            {
                // A failure to start the design is only logged, and drawing continues with
                // whatever the model holds.
                ctx.Log("طراحیِ دال اجرا شد (کد " + CsiApi.StartSlabDesign(raw, source) + ").");
            }
            catch (Exception ex)
            {
                ctx.Log("اجرای طراحیِ دال نشد: " + ex.Message);
            }
            // Called once the design has run, before any story is read again in the loop.
            WaffleData.ForgetDesign();
        }
        else if (notAnalyzed)
        {
            // This branch runs when only the analysis is missing, for example when design results
            // exist, or when RunDesign is off, or when there are no strips.
            ctx.Log("مدل نتیجهٔ تحلیل ندارد (خیزِ وافل آن را لازم دارد) — تحلیل اجرا می‌شود.");
            ctx.Etabs.RunAnalysis();
        }

        // The five tables are filled story by story and attached to the result at the end in a
        // fixed order.
        ResultTable systemTable = new ResultTable("سیستم\u200cهای سقف",
            new string[] { "طبقه", "وافل", "قالبِ U", "تیرچه", "دالِ توپر", "بازشو", "مرز" });
        ResultTable checkTable = new ResultTable("کنترل\u200cهای مبحث نهم (۱۴۰۲) و نشریهٔ ۵۴۳",
            new string[] { "طبقه", "کجا", "بند", "مورد", "حد", "مقدار", "وضعیت" });
        ResultTable typeTable = new ResultTable("تیپِ تیرچه\u200cها",
            new string[] { "طبقه", "تیپ", "مقطع", "Ln (m)", "تعداد", "پایین", "بالا (پیوسته)", "بالا (انتها)", "کلاف", "توپر (cm)" });
        ResultTable solidTable = new ResultTable("دال\u200cهای توپر",
            new string[] { "طبقه", "تیپ", "پانل", "h (cm)", "پایین X", "پایین Y", "منبعِ میلگرد" });
        ResultTable interfaceTable = new ResultTable("مرزِ سیستم\u200cها",
            new string[] { "طبقه", "علامت", "پانل A", "پانل B", "طول (m)", "روی تیر", "توضیح" });

        // `found` collects user messages, which are de-duplicated at the end. `problems` counts
        // failed waffle checks, failed joist checks, failed diaphragm rows and failed interfaces.
        List<string> found = new List<string>();
        int drawn = 0, problems = 0, mouldTotal = 0, joists = 0;
        double yOffset = 0; // برگِ بعدی زیرِ برگِ قبلی قرار بگیرد (نقشه این‌طوری روی یک صفحه می‌رود)
        int drawnRows = 0;  // چند طبقه در این اجرا کشیده شده؛ اولی بدونِ جدایی
        foreach (string storyName in stories)
        {
            // Each story is read after any analysis or design run above, so its data reflects
            // those results.
            WaffleModel model = WaffleData.Read(ctx, source, storyName);
            JoistModel joistModel = JoistData.Read(ctx, model);
            string label = string.IsNullOrEmpty(storyName) ? source : storyName;

            // بتنِ دال: در مدل بماند، نگهش دار؛ وگرنه همان عددِ فرم یا پیشفرض.
            double fcSlab = joistModel.Fc;
            // A positive f'c from the joist model is kept. Otherwise, for ETABS only, the material
            // of the panel sections is tried, and an exception leaves 0 so that Resolve falls back
            // to the form Fc and then to 25.
            if (fcSlab <= 0 && source == "ETABS")
            {
                try { fcSlab = ModelMaterial.AreaFc((ETABSv1.cSapModel)raw, model.Panels.Select(q => q.Section), ctx.Log); }
                catch (Exception) { }
            }
            double fc = ModelMaterial.Resolve(fcSlab, ctx.GetNumber("Fc", 0), 25, "f'c سقفِ " + label, ctx.Log);
            // This per-story f'c replaces the value that was put into rebar.Fc and jopt.Fc during
            // setup.
            jopt.Fc = fc; joistModel.Fc = fc; rebar.Fc = fc;

            // فولادِ تیر و کلاف: از مقطعِ تیرهای طبقه؛ وگرنه عددِ فرم یا پیشفرض.
            double fyFrame = 0;
            if (source == "ETABS")
            {
                // Beams are limited to this story, or all beams are used when the story name is
                // empty. Distinct sections are queried once each.
                try { fyFrame = ModelMaterial.FrameFy((ETABSv1.cSapModel)raw, model.Beams.Where(b => b.Story == storyName || string.IsNullOrEmpty(storyName)).Select(b => b.Section).Distinct(), ctx.Log); }
                catch (Exception) { }
            }
            // Same fallback chain as f'c: model value, then the form Fy, then 400.
            double fy = ModelMaterial.Resolve(fyFrame, ctx.GetNumber("Fy", 0), 400, "fy ِ سقفِ " + label, ctx.Log);
            jopt.Fy = fy; rebar.Fy = fy;
            bool anyWaffle = model.WafflePanels.Any();
            bool anyJoist = joistModel.Joists.Any();
            bool anySolid = joistModel.Solids.Any();
            // A skipped story adds to neither drawn nor drawnRows, so the sheet offsets stay
            // packed.
            if (!anyWaffle && !anyJoist && !anySolid)
            {
                ctx.Log("طبقهٔ " + label + ": سقفِ شناخته‌شده ندارد — رد شد.");
                continue;
            }

            // اگر ابعاد هنوز میلی‌متر نیست، نقشه کشیده نشود
            WSection anySection = model.WafflePanels.Select(q => model.SectionOf(q)).FirstOrDefault();
            // A waffle depth between 0 and 50 means the dimensions are not in millimetres; for
            // example, a 300 mm rib read as 0.3 or 30 is caught. This failure ends the whole run,
            // even if earlier stories were already drawn.
            if (anySection != null && anySection.Depth > 0 && anySection.Depth < 50)
            {
                return ControlResult.Failed("ابعادِ مقطعِ وافل (" + anySection.Name + ": " + anySection.Depth + ") میلی‌متر نیست — واحدِ مدل عوض نشد. نقشه کشیده نشد.");
            }

            List<WPanelGap> closures = new List<WPanelGap>();
            // Place fills closures only for waffle floors; otherwise both lists stay empty.
            List<WMould> moulds = anyWaffle ? WaffleLayout.Place(model, clearance, out closures) : new List<WMould>();
            WaffleRebarResult wr = anyWaffle ? WaffleRebar.Design(model, rebar) : new WaffleRebarResult();
            // Deflection is checked only for ETABS waffle floors. Its results join wr.Checks, so
            // they are tabulated and counted with the other waffle checks. A failure is logged and
            // the story is still drawn.
            if (anyWaffle && source == "ETABS")
            {
                try
                {
                    List<WCheck> defl = WaffleDeflection.Check((ETABSv1.cSapModel)raw, model, storyName, wr, fc,
                        jopt.PartitionMonths, jopt.SustainedLive, ctx.Log);
                    if (defl != null) wr.Checks.AddRange(defl);
                }
                catch (Exception ex) { ctx.Log("خیزِ وافل " + label + " حساب نشد: " + ex.Message); }
            }
            // Joist design runs for every drawn story, even one with no joists. Its solids feed
            // the solid-slab table and the PLUGIN message.
            JoistResult jr = JoistDesign.Design(joistModel, jopt);
            JoistDesign.ApplyStripDesign(model, jr, jopt);
            // Panel names of the solids whose rebar source is "PLUGIN" are joined for a single
            // message per story.
            string derivedStrips = string.Join("، ", jr.Solids.Where(s => s.Source == "PLUGIN").Select(s => s.X.Panel.Name).ToArray());
            if (jr.Solids.Any(s => s.Source == "PLUGIN"))
                found.Add(label + ": " + derivedStrips +
                    " — نوارِ طراحی (Design Strip) از رویِ این دال‌ها نگذشته؛ میلگردشان با روشِ نواریِ پلاگین طبقِ مبحث نهم محاسبه شد و روی نقشه «PLUGIN» خورده است. برای عددِ مدل، نوارِ طراحی بگذارید و طراحی را اجرا کنید.");
            // Ramps are only reported here; they add nothing to the checks or to the problems
            // count.
            if (model.Ramps.Count > 0)
                found.Add(label + ": " + model.Ramps.Count + " تکهٔ رمپِ شیب‌دار (" + string.Join("، ", model.Ramps.Select(q => q.Name).ToArray()) + ") با مسیر، فلشِ «UP» و شیب روی پلان آمد و دالِ طبقه حساب نشد. میلگردِ رمپ در این نقشه طراحی نمی‌شود — روی نقشه «SEE RAMP DESIGN» خورده است.");

            List<FInterface> interfaces = FloorDesign.Interfaces(model, joistModel);
            ctx.Log("— " + label + ": وافل " + model.WafflePanels.Count() + " پانل (" + moulds.Count + " قالب)، تیرچه/قالبِ U " + joistModel.Joists.Count() + " پانل (" + jr.Types.Sum(t => t.Joists) + " تیرچه در " + jr.Types.Count + " تیپ)، دالِ توپر " + jr.Solids.Count + "، بازشو " + model.Holes.Count + "، مرز " + interfaces.Count + " — fc = " + fc.ToString("0.#", CultureInfo.InvariantCulture) + " MPa");
            foreach (JPanel p in joistModel.Joists)
            {
                // The direction is X when |Ux| exceeds |Uy|; a tie goes to Y.
                ctx.Log("   " + p.Name + ": " + p.Sec.Name +
                    (p.Sec.Moulded ? " (قالبِ U)" :
                    (p.Sec.Assumed ? (" (دالِ " + (p.Sec.ShortSpan ? "نام‌دار" : "یک‌طرفه") + " — ابعاد از فرم)") : "")) +
                    " — جهت " + (Math.Abs(p.Ux) > Math.Abs(p.Uy) ? "X" : "Y") +
                    (p.Sec.ShortSpan ? " (دهانهٔ کوتاه — جهت در مدل نیست)" : " (زاویهٔ محورِ محلی " + p.Angle + ")"));
            }
            // The warning needs joists to be present, no loads found in the model, and no positive
            // dead or live override from the form.
            if (anyJoist && !joistModel.LoadsFound && jopt.DeadOverride <= 0 && jopt.LiveOverride <= 0)
            {
                found.Add(label + ": بارِ سطحی روی پانل‌های تیرچه در مدل نیست و در فرم هم داده نشده — فقط وزنِ خود حساب شد. بخشِ «بار» را در فرم باز کنید.");
            }
            FloorDrawOptions opt = new FloorDrawOptions
            {
                ProjectName = TitleBlock.ProjectOf(ctx),
                Designer = TitleBlock.DesignerOf(ctx),
                SheetDate = ctx.GetText("SheetDate", ""),
                Story = storyName,
                Version = Version,
                Source = source,
                Clearance = clearance,
                HeelThickness = jopt.HeelThickness
            };
            // The first drawn story sits at offset 0. Each later story adds its own row height
            // plus a 3000 mm gap; for example, if the second story's row height is 20000, it is
            // drawn at 23000.
            if (drawnRows++ > 0) yOffset += FloorDrawer.RowHeight(model, joistModel) + 3000.0;
            WaffleDrawer.SheetBase = sheet;
            // Draw returns the number of sheets it made, and that number advances the sheet base
            // for the next story.
            int n = FloorDrawer.Draw(ctx.Cad, model, joistModel, moulds, closures, wr, jr, interfaces, opt, yOffset);
            sheet += n;
            drawn++;
            ctx.Log("   " + n + " برگ کشیده شد.");

            // Joist counts are split between moulded types and other types, and the second count
            // is tagged when any type is doubled.
            systemTable.AddRow(new object[] { label, anyWaffle ? moulds.Count + " قالب" : "-",
                jr.Types.Where(t => t.Sec.Moulded).Sum(t => t.Joists).ToString(), (jr.Types.Where(t => !t.Sec.Moulded).Sum(t => t.Joists)) + (jr.Types.Any(t => t.Double) ? " (با دوبل)" : ""), jr.Solids.Count.ToString(), model.Holes.Count.ToString(), interfaces.Count.ToString() });
            foreach (WCheck c in wr.Checks)
            {
                checkTable.AddRow(new object[] { label, c.Where, c.Clause, c.Item, c.Limit, c.Value, c.Ok ? "قبول" : "مردود" });
                // Each failed waffle check adds both to problems and to a message. A failed joist
                // check (below) only adds to the count.
                if (!c.Ok)
                {
                    problems++;
                    found.Add(label + " — " + c.Where + ": بندِ " + c.Clause + " (" + c.Item + " = " + c.Value + "، حد " + c.Limit + ") در خودِ مدل برقرار نیست.");
                }
            }

            foreach (JCheck c in jr.Checks.Concat(jr.Types.SelectMany(t => t.Checks)))
            {
                checkTable.AddRow(new object[] { label, c.Where, c.Clause, c.Item, c.Limit, c.Value, c.Ok ? "قبول" : "مردود" });
                if (!c.Ok) problems++;
            }

            if (seismic.Ductile)
            {
                // Gathers the pass flags of every waffle check and every top-level joist check
                // whose clause starts with "9-19-4". Checks inside joist types are not included.
                // The summary row counts as one problem if any of them fails.
                List<bool> d = wr.Checks.Where(c => c.Clause.StartsWith("9-19-4")).Select(c => c.Ok).Concat(jr.Checks.Where(c => c.Clause.StartsWith("9-19-4")).Select(c => c.Ok)).ToList();
                if (d.Count > 0)
                {
                    bool allDOk = d.All(v => v);
                    checkTable.AddRow(new object[] { label, "دیافراگم", "9-20-8-7-1", "Diaphragm mesh rho (9-19-4) and spacing", "<= 350 mm each way", allDOk ? "9-19-4 OK" : "9-19-4 NOT OK", allDOk ? "قبول" : "مردود" });
                    if (!allDOk) problems++;
                }
            }

            foreach (JType t in jr.Types)
            {
                // Lengths are in mm: Ln is shown in metres and the solid band in cm. Top bars are
                // written as count, "T" and diameter, for example 2T12.
                typeTable.AddRow(new object[] { label, t.Name, t.Sec.Name + (t.Double ? " (دوبل)" : "") + (t.Sec.Moulded ? " (قالبِ U)" : ""),
                (t.Ln / 1000.0).ToString("0.00", CultureInfo.InvariantCulture), t.Joists.ToString(), t.BottomLabel,
                t.TopContN > 0 ? t.TopContN + "T" + t.TopContDia : "-",
                t.TopEdgeN > 0 ? t.TopEdgeN + "T" + t.TopEdgeDia : "-",
                t.Ties > 0 ? t.Ties + " عدد" : "-",
                t.SolidBand > 0 ? (t.SolidBand / 10.0).ToString(CultureInfo.InvariantCulture) : "-" });
            }
            foreach (JSolid sol in jr.Solids)
            {
                // The thickness and spacings are shown in cm, for example a spacing of 200 mm
                // becomes T10@20. Any source other than MODEL or PLUGIN is labelled as model plus
                // plugin.
                solidTable.AddRow(new object[] { label, sol.Name, sol.X.Panel.Name, (sol.H / 10.0).ToString(CultureInfo.InvariantCulture),
                "T" + sol.BotXDia + "@" + (sol.BotXS / 10.0), "T" + sol.BotYDia + "@" + (sol.BotYS / 10.0),
                sol.Source == "MODEL" ? "طراحیِ مدل" : sol.Source == "PLUGIN" ? "محاسبهٔ پلاگین" : "مدل + پلاگین" });
            }
            // Interface marks restart at I1 for every story.
            int ni = 1;
            foreach (FInterface f in interfaces)
            {
                interfaceTable.AddRow(new object[] { label, "I" + (ni++), f.SysA + " " + f.A, f.SysB + " " + f.B,
                (f.Length / 1000.0).ToString("0.00", CultureInfo.InvariantCulture), f.OnBeam ? "بله" : "خیر", f.Note });
                // A failed interface adds to problems and gives a message built from its note.
                if (!f.Ok)
                {
                    problems++;
                    found.Add(label + " — مرزِ " + f.A + "/" + f.B + ": " + f.Note);
                }
            }
            // Warnings are only logged; they do not change problems or Passed.
            foreach (string w in wr.Warnings.Concat(jr.Warnings))
            {
                ctx.Log("   ⚠ " + w);
            }
            // Strip issues are reported only while the first drawn story is processed, so they are
            // added once per run.
            if (drawnRows == 1)
            {
                foreach (KeyValuePair<string, string> kv in model.StripIssues)
                {
                    found.Add("⚠ نوارِ طراحیِ " + kv.Key + (model.Strips.Any(q => q.Name == kv.Key) ? " کامل خوانده نشد" : " خوانده و کشیده نشد")
                        + " چون " + kv.Value + " — میلگردِ آن نوار در نقشه نیست یا ناقص است.");
                }
            }

            mouldTotal += moulds.Count;
            joists += jr.Types.Sum(t => t.Joists);
        }

        // No story was drawn, either because none had a known floor system or because the story
        // list gave nothing.
        if (drawn == 0)
        {
            // بهترین توضیح ممکن: اگر پانل روی فنر است، این مدل فونداسیون است نه سقف
            int onSprings = 0;
            try
            {
                // A missing table or a failed read leaves onSprings at 0, and the generic message
                // follows.
                Table sp = ctx.Etabs.GetTable("Area Assignments - Area Springs");
                if (sp != null) onSprings = sp.RowCount;
            }
            catch (Exception) { }
            if (onSprings > 0)
            {
                return ControlResult.Failed("این مدل فونداسیون است، نه سقف: " + onSprings + " پانل روی فنرِ خاک (Area Spring) نشسته‌اند. پلاگینِ نقشهٔ سقف دالِ طبقه را می‌کشد؛ برای رادیه از پلاگینِ فونداسیون استفاده کنید.");
            }
            return ControlResult.Failed("هیچ سقفِ شناخته‌شده‌ای (وافل، تیرچه، قالبِ U یا دالِ توپر) در مدل پیدا نشد.");
        }
        // Zoom runs once, after every story is on the drawing.
        ctx.Cad.ZoomExtents();
        // Finish returns the document path, which goes into the message and into DrawingPath.
        string docPath = TitleBlock.Finish(ctx, true);
        ControlResult res = ControlResult.Ok("نقشهٔ سقف کشیده شد — " + drawn + " طبقه، " + mouldTotal + " قالبِ وافل، " + joists + " تیرچه. " + (problems > 0 ? "⚠ هشدار: " + problems + " کنترل برقرار نیست (جزئیات پایین و در برگ‌ها به رنگِ قرمز). " : "همهٔ کنترل‌ها برقرار است. ") + "نقشه: " + docPath);
        res.Set("DrawingPath", docPath);
        // Distinct removes repeated messages, for example the same failure reported for several
        // stories.
        foreach (string f in found.Distinct())
        {
            res.AddMessage(f);
        }
        res.AddMessage(seismic.Ductile
            ? "سازه شکل‌پذیریِ متوسط یا زیاد دارد، پس سقف‌ها دیافراگمِ ۹-۲۰-۸ اند: آرماتورِ رویه حداقلِ ۹-۱۹-۴ و فاصلهٔ ≤ ۳۵۰ در هر جهت (۹-۲۰-۸-۷-۱) — در جدولِ کنترل‌ها ردیفِ «9-20-8-7-1». اجزای جمع‌کننده و تیرهای لبه (۹-۲۰-۸-۷-۲ تا ۴) در این نقشه طراحی نمی‌شوند. " + seismic.Describe() + "."
            : "سازه کم‌شکل‌پذیر است؛ ضابطهٔ دیافراگمِ ۹-۲۰-۸ لازم نیست (جدولِ ۹-۲۰-۱). " + seismic.Describe() + ".");
        res.AddTable(systemTable);
        res.AddTable(typeTable);
        res.AddTable(solidTable);
        res.AddTable(interfaceTable);
        res.AddTable(checkTable);
        res.Set("Moulds", mouldTotal);
        res.Set("Joists", joists);
        // Passed is true only when problems is zero; logged warnings do not count.
        res.Passed = problems == 0;
        if (problems > 0) res.Set("Status", "warning");
        return res;
    }

    /// <summary>
    /// Only an exact "Footing" or "Mat", ignoring case, matches; a null type or any other name
    /// gives false.
    /// </summary>
    private static bool IsFoundationType(string t)
    {
        return string.Equals(t, "Footing", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(t, "Mat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// آیا مدل دال روی خاک دارد؟ (فنرِ سطحی یا تکیه‌گاهِ خاک)
    /// </summary>
    private static bool HasSoil(ControlContext ctx)
    {
        // The model counts as resting on soil if any one of these three tables has rows. A table
        // that throws on read is skipped, so a model with none of them gives false.
        foreach (string tn in new string[] { "Area Assignments - Area Springs", "Area Assignments - Soil Supports", "Soil Property Assignments" })
        {
            try
            {
                Table t = ctx.Etabs.GetTable(tn);
                if (t != null && t.RowCount > 0) return true;
            }
            catch (Exception) { }
        }
        return false;
    }
}
