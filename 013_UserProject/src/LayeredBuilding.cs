/*
 * Turns a set of layered drawing sheets plus form inputs into a Building model. Assemble first
 * reconciles story, basement and penthouse counts between the form and the drawing. It then orders
 * the sheets bottom to top, works out each level's height and elevation, and snaps and sizes beams
 * on every sheet. Finally it walks the levels upward, building a StoryModel per level with slab
 * zone loads, wall, stair, soil, snow and special loads and framing warnings, then adds elevator
 * point loads and joist statistics. The other methods are geometric and parsing helpers it calls
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Holds no state beyond constants. Assemble drives everything; Snap, EndGapNote, UnderWalls,
/// WindowLength, ParseLoads, Add, F, BalconyFreeEdges and OuterEdges are called from it, and
/// ColumnGap and WallGap serve Snap and EndGapNote.
/// </summary>
public static class LayeredBuilding
{
    /// <summary>فاصله‌ای (متر) که سرِ تیر تا آن به ستون یا دیوارِ برشی چسبانده می‌شود.</summary>
    public const double SnapGap = 0.10;

    /// <summary>برآوردِ بارِ مردهٔ پله (kN/m²) وقتی در فرم عددی داده نشده.</summary>
    public const double StairDeadEstimate = 8.1;

    /// <summary>
    /// Reference text appended to the description of every facade, partition and penthouse wall
    /// line load, so each load explains where its unit weight came from.
    /// </summary>
    private const string WallWeightRef = "مبحث ۶ پیوست ۶-۲ (جدول پ۶-۲-۱ و پ۶-۲-۲؛ دیوار بنایی ۷۰٪ واحد + ۳۰٪ ملات)";

    /// <summary>
    /// نقشهٔ لایه‌بندی‌شده ← مدل: طبقه‌ها، زیرزمین، بام و خرپشته را می‌سازد، سرِ تیرها را به تکیه‌گاه
    /// می‌چسباند، مقطع‌ها را از قالب برمی‌دارد و بارهای کف، دیوار، پله، خاک و آسانسور را می‌گذارد.
    /// </summary>
    public static Building Assemble(List<StructSheet> sheets, double h1, double ht, LoadInputs li, Template tpl,
                                    string defaultColumn, double maxSpan, Action<string> log, List<Seg> windowsWorld = null)
    {
        // Lets callers omit windows; later code counts this list without a null check, so it must
        // never stay null.
        windowsWorld = windowsWorld ?? new List<Seg>();
        // Notes gathered on b are the user-facing log of every decision made below, including
        // dropped sheets, reused sheets and overridden heights.
        var b = new Building();
        // Ordinary story sheets exclude roof, penthouse and basement sheets; their From/To numbers
        // say which story range each sheet covers.
        var stories = sheets.Where(s => !s.Roof && !s.Penthouse && !s.Basement).ToList();
        // The story count is the highest To of any story sheet, so a single sheet with From=1,
        // To=4 yields four stories.
        int nStories = stories.Count > 0 ? stories.Max(s => s.To) : 0;
        bool anyRoof = sheets.Any(s => s.Roof);
        var firstStory = stories.OrderBy(s => s.From).FirstOrDefault();

        // تعدادِ طبقه در فرم بر نقشه مقدم است: آخرین شیت تکرار می‌شود یا شیت‌های اضافه کنار می‌روند.
        if (li.StoryCountForm > 0 && stories.Count > 0)
        {
            // The form count includes the roof level when a roof sheet exists. For example, a form
            // value of 5 with a roof gives want = 4 ordinary stories.
            int want = Math.Max(0, li.StoryCountForm - (anyRoof ? 1 : 0));
            if (want > nStories)
            {
                // The sheet reaching highest is stretched upward by raising its To, so the extra
                // stories reuse its plan.
                var template = stories.OrderByDescending(s => s.To).First();
                b.Notes.Add($"تعدادِ طبقه از فرم: {li.StoryCountForm} تراز تا بام ← شیتِ «{template.Label}» برای طبقه‌های {nStories + 1} تا {want} تکرار شد (نقشه فقط تا طبقهٔ {nStories} شیت داشت).");
                template.To = want; nStories = want;
            }
            else if (want < nStories)
            {
                // Sheets that start above the wanted count are removed from both lists. Sheets
                // that straddle the limit are trimmed to end at it.
                var farther = stories.Where(s => s.From > want).ToList();
                foreach (var s in stories.Where(s => s.From <= want && s.To > want)) s.To = want;
                foreach (var s in farther) { sheets.Remove(s); stories.Remove(s); }
                b.Notes.Add($"تعدادِ طبقه از فرم: {li.StoryCountForm} تراز تا بام{(anyRoof ? " (بام هم شمرده شد)" : "")} ← نقشه تا طبقهٔ {nStories} شیت داشت؛ طبقه‌های {want + 1} تا {nStories} ساخته نشدند{(farther.Count > 0 ? " (شیتِ " + string.Join("، ", farther.Select(s => "«" + s.Label + "»")) + " کنار رفت)" : "")}.");
                nStories = want;
            }
        }

        // زیرزمین: تعدادِ فرم (منفی = طبقِ نقشه) بر شیت‌های BASEMENT نقشه مقدم است.
        var baseSheets = sheets.Where(s => s.Basement).ToList();
        // A basement sheet with To below 1 still counts as one basement, which is why Math.Max(1,
        // …) is applied here and in later basement lookups.
        int nBasements = baseSheets.Count > 0 ? baseSheets.Max(s => Math.Max(1, s.To)) : 0;
        // A negative form value means "take the count from the drawing"; zero or a positive value
        // overrides the drawing.
        int bmax = li.BasementCountForm < 0 ? nBasements : li.BasementCountForm;
        if (li.BasementCountForm == 0 && baseSheets.Count > 0)
        {
            // فرم می‌گوید زیرزمین ندارد ← شیت‌های زیرزمین کنار می‌روند.
            foreach (var s in baseSheets) sheets.Remove(s);
            // Basement sheets are removed from sheets but baseSheets is cleared only afterwards,
            // so the note can still list their labels.
            b.Notes.Add($"⚠ نقشه شیتِ زیرزمین دارد ({string.Join("، ", baseSheets.Select(s => "«" + s.Label + "»"))}) ولی در فرم «تعدادِ زیرزمین» ۰ است — زیرزمین و دیوارِ حائل ساخته نشد. اگر پروژه زیرزمین دارد، تعدادش را در فرم بنویسید.");
            baseSheets.Clear();
        }
        else if (bmax > 0 && baseSheets.Count == 0)
        {
            // فرم زیرزمین دارد ولی نقشه شیتِ زیرزمین ندارد ← پلانِ نخستین طبقه (بی بالکن) زیرزمین می‌شود.
            var src = firstStory;
            // Without any story sheet no basement plan can be derived, and bmax is reset to 0 a
            // few lines below.
            if (src != null)
            {
                // The generated basement shares the source sheet's Columns, Walls, Beams and other
                // list objects. Only Slabs is a new list, filtered to drop balconies, so any later
                // change to a shared list shows on both sheets.
                var zero = new StructSheet
                {
                    Label = "BASEMENT (از «" + src.Label + "»)", From = 1, To = bmax, Basement = true, Origin = src.Origin,
                    Columns = src.Columns, Walls = src.Walls, Beams = src.Beams, Grids = src.Grids, SectionTexts = src.SectionTexts,
                    Slabs = src.Slabs.Where(x => x.Use != "balcony").ToList(), Openings = src.Openings, Stairs = src.Stairs, Elevators = src.Elevators,
                };
                // Adding the sheet to sheets gives it its own sheet index, which later becomes
                // StoryDef.Sheet and SheetPlan.Number.
                sheets.Add(zero);
                baseSheets.Add(zero);
                b.Notes.Add($"⚠ در فرم {bmax} زیرزمین آمده ولی نقشه شیتِ BASEMENT ندارد ← پلانِ زیرزمین از شیتِ «{src.Label}» (ستون، دیوار، تیر و سقف، بی بالکن و رمپ) برداشته شد. اگر زیرزمین پلانِ دیگری دارد، شیتِ «BASEMENT 1» را در نقشه بکشید.");
            }
        }
        else if (bmax > 0 && bmax != nBasements)
        {
            // More basements in the form than in the drawing: the deepest-reaching basement sheet
            // has its To raised to bmax.
            if (bmax > nBasements)
            {
                // آخرین شیتِ زیرزمین برای زیرزمین‌های بیشتر تکرار می‌شود.
                var template = baseSheets.OrderByDescending(s => Math.Max(1, s.To)).First();
                b.Notes.Add($"تعدادِ زیرزمین از فرم: {bmax} ← شیتِ «{template.Label}» برای زیرزمین‌های {nBasements + 1} تا {bmax} تکرار شد (نقشه {nBasements} زیرزمین داشت).");
                template.To = bmax;
            }
            else
            {
                // زیرزمین‌های عمیق‌تر از فرم کنار می‌روند.
                var deeper = baseSheets.Where(s => Math.Max(1, s.From) > bmax).ToList();
                foreach (var s in baseSheets.Where(s => Math.Max(1, s.From) <= bmax && s.To > bmax)) s.To = bmax;
                foreach (var s in deeper) { sheets.Remove(s); baseSheets.Remove(s); }
                b.Notes.Add($"تعدادِ زیرزمین از فرم: {bmax} ← نقشه {nBasements} زیرزمین داشت؛ زیرزمین‌های عمیق‌تر از {bmax} ساخته نشدند.");
            }
        }
        // Guarantees that every later bmax > 0 branch has at least one basement sheet to look up.
        if (bmax > 0 && baseSheets.Count == 0) bmax = 0;

        // بام و خرپشته: ترازهای بالای طبقه‌ها؛ خرپشته حداکثر دو تراز.
        var roof = sheets.FirstOrDefault(s => s.Roof);
        // Penthouses are sorted by their number, with missing numbers treated as 1; the sort is
        // stable, so equal numbers keep drawing order.
        var pent = sheets.Where(s => s.Penthouse)
                         .OrderBy(s => Math.Max(1, s.From))
                         .ToList();
        // Only the two lowest-numbered penthouse sheets survive; the rest are removed from sheets
        // so they are not sized or counted.
        if (pent.Count > 2)
        {
            b.Notes.Add($"⚠ نقشه {pent.Count} شیتِ خرپشته دارد ({string.Join("، ", pent.Select(s => "«" + s.Label + "»"))})؛ خرپشته حداکثر دو تراز است — فقط دو شیتِ اول ساخته شد.");
            foreach (var s in pent.Skip(2)) sheets.Remove(s);
            pent = pent.Take(2).ToList();
        }
        // With equal numbers the stable sort keeps drawing order, so the second sheet in the
        // drawing becomes the upper penthouse level.
        if (pent.Count == 2 && Math.Max(1, pent[0].From) == Math.Max(1, pent[1].From))
        {
            var picked = pent;
            b.Notes.Add("⚠ دو شیتِ خرپشته شمارهٔ یکسان دارند (" + string.Join("، ", picked.Select(s => "«" + s.Label + "»")) + ") — دومی ترازِ بالاتر فرض شد؛ برچسب‌ها را «PENTHOUSE 1» و «PENTHOUSE 2» بنویسید.");
        }

        // forStory and names are parallel lists ordered bottom to top: deepest basement, upward
        // through stories, then roof and penthouses. Every later index k relies on this order.
        var forStory = new List<StructSheet>();
        var names = new List<string>();
        if (bmax > 0)
            for (int i = bmax; i >= 1; i--)
            {
                // زیرزمینِ بی‌شیت ← آخرین شیتِ زیرزمین
                var sh = baseSheets.FirstOrDefault(x => i >= Math.Max(1, x.From) && i <= Math.Max(1, x.To));
                if (sh == null) sh = baseSheets.OrderByDescending(x => Math.Max(1, x.To)).First();
                forStory.Add(sh); names.Add("Basement" + i);
            }
        // دیوارِ حائل: ندارد، دورتادورِ لبهٔ بیرونیِ دال، یا طبقِ لایهٔ S-WALL-BASEMENT.
        var retain = new Dictionary<StructSheet, List<Seg>>();
        // Per basement sheet, retaining walls come from one of three sources: none, OuterEdges of
        // its slab outlines, or the sheet's own BasementWalls lines. Any RetainMode other than
        // "none" or "perimeter" uses the drawing lines.
        foreach (var bs in baseSheets)
            retain[bs] = li.RetainMode == "none" ? new List<Seg>()
                       : li.RetainMode == "perimeter" ? OuterEdges(bs.Slabs.Select(x => x.Poly).ToList())
                       : bs.BasementWalls;
        if (bmax > 0)
        {
            if (li.RetainMode == "none")
                b.Notes.Add("⚠ دیوارِ حائل: در فرم «ندارد» — زیرزمین بی دیوارِ حائل ساخته شد و فشارِ خاک بار نشد؛ ترازِ پایه رویِ شالوده می‌رود (۲۸۰۰ بند ۳-۹-۱-۳ الف).");
            else if (li.RetainMode == "perimeter")
                b.Notes.Add("دیوارِ حائل: دورتادورِ زیرزمین (لبهٔ بیرونیِ سقف) — " + string.Join("، ", baseSheets.Select(s => $"«{s.Label}» {retain[s].Count} دیوار")) + ".");
            else if (baseSheets.Any(s => retain[s].Count == 0))
                b.Notes.Add("⚠ دیوارِ حائل «طبقِ نقشه» است ولی شیتِ " + string.Join("، ", baseSheets.Where(s => retain[s].Count == 0).Select(s => $"«{s.Label}»")) + " خطی روی لایهٔ S-WALL-BASEMENT ندارد — آنجا دیوارِ حائل ساخته نشد. یا خط‌ها را بکشید، یا در فرم «دورتادور» را بزنید.");
        }
        // A story with no covering sheet uses the highest sheet ending below it. If the lowest
        // sheet starts above story 1, story 1 gets null and the check after the loop throws.
        for (int i = 1; i <= nStories; i++)
        {
            var sh = stories.FirstOrDefault(x => i >= x.From && i <= x.To);
            if (sh == null) sh = stories.Where(x => x.To < i).OrderByDescending(x => x.To).FirstOrDefault();
            if (sh != null && (i < sh.From || i > sh.To)) b.Notes.Add($"طبقهٔ {i} شیت نداشت — شیتِ «{sh.Label}» به کار رفت.");
            forStory.Add(sh); names.Add("Story" + i);
        }
        // The roof level is always named one above the last story, so with four stories the roof
        // is Story5.
        if (roof != null) { forStory.Add(roof); names.Add("Story" + (nStories + 1)); }
        else b.Notes.Add("⚠ شیتِ ROOF در نقشه نیست — بالاترین طبقه بارِ کف گرفت، نه بام.");
        if (roof != null) b.RoofStoryName = "Story" + (nStories + 1);
        // Penthouse names continue after the roof. With four stories and a roof they become Story6
        // and Story7; without a roof they start at Story5.
        foreach (var pt in pent) { forStory.Add(pt); names.Add("Story" + (nStories + (roof == null ? 0 : 1) + b.PenthouseStoryNames.Count + 1)); b.PenthouseStoryNames.Add(names.Last()); }

        if (forStory.Count == 0 || forStory.Any(x => x == null))
            throw new InvalidOperationException("در نقشهٔ لایه‌بندی‌شده شیتِ طبقه (S-STORY) پیدا نشد.");

        // defs shares its index with forStory and names; Elev is the accumulated top elevation of
        // each level, measured from 0 at the bottom of the deepest level.
        var defs = new List<StoryDef>();
        var source = new List<string>();       // ارتفاع از نقشه (برچسب S-LEVEL) یا از فرم
        var overridden = new List<string>();   // ارتفاعِ فرم که بر برچسبِ نقشه مقدم شد
        double elev = 0;
        for (int i = 0; i < forStory.Count; i++)
        {
            var sh = forStory[i];
            // Basement levels read the basement height rows and all other levels read the story
            // rows.
            string spec = sh.Basement ? li.BasementHeightsSpec : li.StoryHeightsSpec;
            // ترتیب: ارتفاعِ صریحِ فرم، برچسبِ نقشه، ارتفاعِ اصلیِ فرم، عددِ پیش‌فرض؛ خرپشته ارتفاعِ فرم را برنمی‌دارد.
            double? locked = !sh.Penthouse ? FormHeights.Explicit(spec, names[i]) : default(double?);
            double? lockedMain = !sh.Penthouse ? FormHeights.Main(spec, names[i]) : default(double?);
            double h;
            string how;
            // An explicit form height wins over a drawing label, and the difference is recorded
            // when they disagree by more than 1e-6.
            if (locked != null)
            {
                h = (double)locked;
                how = "فرم";
                if (!double.IsNaN(sh.Height) && Math.Abs(sh.Height - h) > 1e-6)
                    overridden.Add(names[i] + " (نقشه " + F(sh.Height) + " ← فرم " + F(h) + ")");
            }
            else if (!double.IsNaN(sh.Height))
            {
                h = sh.Height;
                how = "نقشه";
            }
            else if (lockedMain != null) { h = (double)lockedMain; how = "فرم"; }
            else { h = sh.Penthouse ? li.PenthouseHeight : sh.Basement ? li.BasementHeight : i == bmax ? h1 : ht; how = "فرم"; }
            elev += h;
            // Elev is the top of this level. For example, heights 3.0 and 3.2 give elevations 3.0
            // and 6.2. Sheet is the 1-based position of the sheet in sheets.
            source.Add(how); defs.Add(new StoryDef { Name = names[i], Height = h, Elev = elev, Sheet = sheets.IndexOf(sh) + 1, Roof = sh.Roof || sh.Penthouse });
        }
        // The height summary is only written when some height came from a drawing label or from
        // form rows, not when every level used the defaults.
        if (forStory.Any(l => !double.IsNaN(l.Height)) || FormHeights.HasRows(li.StoryHeightsSpec) || FormHeights.HasRows(li.BasementHeightsSpec))
            b.Notes.Add("ارتفاعِ طبقه‌ها: " + string.Join("، ", defs.Select((d, k) => d.Name + " " + F(d.Height) + (source[k] == "نقشه" ? " (برچسبِ نقشه)" : ""))) + " m.");
        if (overridden.Count > 0)
            b.Notes.Add("ارتفاعی که در فرم برای یک طبقه داده شده بر H ِ برچسبِ نقشه مقدم است: " + string.Join("، ", overridden) + ".");

        // BaseAtBasementTop moves the base to the top basement; otherwise BaseStoryName is left as
        // the Building sets it.
        if (bmax > 0 && li.BaseAtBasementTop) b.BaseStoryName = "Basement1";

        // ترازِ زمین: بالای بالاترین زیرزمین
        double groundZ = bmax > 0 ? defs[bmax - 1].Elev : 0;
        if (li.FloorSD > 0) b.RampSD = li.FloorSD;
        // Soil parameters are stored only when basements exist, and ZGround ties them to the
        // ground elevation just computed.
        if (bmax > 0) b.Soil = new SoilDesign { K0 = li.SoilK0, Gamma = li.SoilGamma, Q = li.Surcharge, PhiDeg = li.SoilPhi, ZGround = groundZ };

        // کادر باید همهٔ دال‌ها و ستون‌ها را در بر بگیرد.
        var xy = sheets.SelectMany(s => s.Slabs.SelectMany(x => x.Poly).Concat(s.Columns.Select(c => c.C))).ToList();
        if (xy.Count == 0) throw new InvalidOperationException("در نقشهٔ لایه‌بندی‌شده دال یا ستونی نیست.");
        b.Grid = new Raster(xy.Min(p => p.X) - 3, xy.Min(p => p.Y) - 3, xy.Max(p => p.X) + 3, xy.Max(p => p.Y) + 3, SnapGap);

        // beamsBySht keeps each sheet's beams, including "none" beams. sheetKinds maps each beam
        // object to its drawing layer kind, which later decides wall and parapet loads.
        var beamsBySht = new Dictionary<StructSheet, List<Beam>>();
        var sheetKinds = new Dictionary<Beam, string>();
        // Beam ids run on across all sheets, so ids are unique in the whole building.
        int nextId = 1;
        foreach (var s in sheets)
        {
            // With no template, Section and Prop stay null. Later code then falls back, for
            // example depth uses 0.5.
            foreach (var c in s.Columns) { var fr = tpl?.PickColumn(c, defaultColumn, b.Notes); c.Section = fr?.Name; }
            foreach (var w in s.Walls) { var pr = tpl?.PickWall(w.T); w.Prop = pr?.Name; }
            // Support points are column centres and both wall ends; they are used only for the
            // end-gap check below.
            var support = s.Columns.Select(c => c.C).Concat(s.Walls.SelectMany(w => new[] { w.A, w.B })).ToList();
            Func<P, P> snap = p => Snap(p, s);
            var mine = new List<Beam>();
            foreach (var lb in s.Beams)
            {
                // Both ends are snapped to this sheet's columns and walls before any length or
                // continuity test. Beams of kind "none" are kept as IsNone markers.
                var bm = new Beam { Id = nextId++, A = snap(lb.A), B = snap(lb.B), IsNone = lb.Kind == "none", NoneReason = lb.Kind == "none" ? "S-BEAM-NONE" : "" };
                // A beam whose snapped ends come within 5 cm of each other is discarded and never
                // appears in sheetKinds.
                if (bm.Span < 0.05) continue;
                mine.Add(bm); sheetKinds[bm] = lb.Kind;
            }
            var real = mine.Where(x => !x.IsNone).ToList();
            // Continuity must be marked before sizing, because ContinuousEnds feeds the
            // minimum-depth rule on the next line.
            Framing.MarkContinuity(real);
            foreach (var bm in real)
            {
                // The value from Codes.BeamMinDepth is the required depth passed to PickBeam.
                // Together with the smaller column dimension it lets the template pick a section.
                double need = Codes.BeamMinDepth(bm.Span, bm.ContinuousEnds, false, li.Fy);
                // Takes the smaller of width and depth over the columns at either beam end, or 0
                // when no column sits at an end.
                double col = s.Columns.Where(c => Geo.Dist(c.C, bm.A) < 0.05 || Geo.Dist(c.C, bm.B) < 0.05).Select(c => Math.Min(c.B, c.H)).DefaultIfEmpty(0).Min();
                var fr = tpl?.PickBeam(bm, need, col, b.Notes);
                bm.Section = fr?.Name;
                // An end is flagged only if it is more than 5 cm from every support point, wall
                // axis and other real beam. EndGapNote then decides whether a nearby target is
                // close enough to report.
                foreach (var p in new[] { bm.A, bm.B })
                {
                    if (support.Any(q => Geo.Dist(q, p) < 0.05)) continue;
                    if (s.Walls.Any(w => Geo.SegDist(p, w.A, w.B) < 0.05)) continue;
                    if (real.Any(o => o != bm && Geo.SegDist(p, o.A, o.B) < 0.05)) continue;
                    string note = EndGapNote(bm, p, s, real);
                    if (note != null) b.Notes.Add(note);
                }
            }
            // متنِ S-SECTION کنارِ ستون یا تیر، مقطعِ آن را تعیین می‌کند.
            foreach (var st in tpl == null ? new List<Tuple<P, string>>() : s.SectionTexts)
            {
                var fr = tpl == null ? null : tpl.Frames.FirstOrDefault(f => string.Equals(f.Name, st.Item2, StringComparison.OrdinalIgnoreCase));
                if (fr == null) { b.Notes.Add("⚠ مقطعِ «" + st.Item2 + "» ِ S-SECTION در فایلِ ایتبس نیست — نادیده گرفته شد."); continue; }
                var host = s.Columns.Where(c => Geo.Dist(c.C, st.Item1) < 0.8).OrderBy(c => Geo.Dist(c.C, st.Item1)).FirstOrDefault();
                if (host != null) { host.Section = fr.Name; b.Notes.Add(host.Label + " (" + s.Label + "): مقطعِ «" + fr.Name + "» از S-SECTION."); continue; }
                var bm = real.Where(x => Geo.SegDist(st.Item1, x.A, x.B) < 0.5).OrderBy(x => Geo.SegDist(st.Item1, x.A, x.B)).FirstOrDefault();
                if (bm != null) { bm.Section = fr.Name; b.Notes.Add(bm.Label + " (" + s.Label + "): مقطعِ «" + fr.Name + "» از S-SECTION."); continue; }
                b.Notes.Add("⚠ متنِ S-SECTION «" + st.Item2 + "» کنارِ هیچ ستون یا تیری نیست.");
            }
            // Stored after the section texts so that overrides are already on the beams.
            beamsBySht[s] = mine;
        }
        // شبکهٔ محور از شیتی که بیشترین محور را دارد
        var gridSh = sheets.OrderByDescending(x => x.Grids.Count).FirstOrDefault();
        if (gridSh != null) b.Grids = gridSh.Grids;
        // Distinct drops repeated entries, such as those from a generated basement that shares its
        // lists with the first story sheet.
        b.Columns = sheets.SelectMany(s => s.Columns).Distinct().ToList();
        b.Walls = sheets.SelectMany(s => s.Walls).Distinct().ToList();
        b.GridBeams = beamsBySht.Values.SelectMany(l => l.Where(x => !x.IsNone)).ToList();

        // Beam depth comes from the template frame with the same section name, or 0.5 when there
        // is no template or no match. It is subtracted from level heights to get wall heights.
        Func<Beam, double> depth = bm => { var fr = tpl == null ? null : tpl.Frames.FirstOrDefault(f => f.Name == bm.Section); return fr == null ? 0.5 : fr.Depth; };
        // Exterior walls include stone facing and its mortar; interior walls use plaster only.
        double wallExt = Codes.WallWeight(li.ExtWallT, li.ExtMaterial, li.PlasterCm, li.StoneCm, li.StoneMortarCm, li.Stone);
        double wallInt = Codes.WallWeight(li.IntWallT, li.IntMaterial, li.PlasterCm, 0, 0, null);
        // The facade opening percentage is clamped to 0–90, so cx lies between 0.1 and 1. For
        // example, 30% gives cx = 0.7.
        double cx = 1 - Math.Max(0, Math.Min(90, li.FacadeOpeningPct)) / 100.0;   // سهمِ دیوارِ توپرِ نما
        // A positive live-load override replaces the occupancy-based value for every default and
        // corridor zone.
        CodeValue code = li.LiveOverride > 0 ? new CodeValue(li.LiveOverride, "ورودی کاربر")
                                             : Codes.LiveFor(li.Occupancy);

        // از پایه به بام؛ هر تراز پلانِ ترازِ زیرین را می‌شناسد.
        var dn = b.Grid.Blank();

        // Levels are processed bottom to top; each iteration reads b.Stories[k - 1] and dn, so the
        // order must not change.
        for (int k = 0; k < forStory.Count; k++)
        {
            var sh = forStory[k];
            var th = defs[k];
            bool top = sh.Roof || sh.Penthouse;
            // Only a roof or penthouse level whose next entry is a penthouse gets a penthouse
            // above it. That penthouse's slab outlines, exterior beams, height and deepest beam
            // are then used for loads on this level.
            var penthouseSh = top && k + 1 < forStory.Count && forStory[k + 1].Penthouse ? forStory[k + 1] : null;
            var penthouseRings = penthouseSh == null ? new List<List<P>>() : penthouseSh.Slabs.Select(s => s.Poly).ToList();
            // دیوارِ نمای خرپشته: تیرهای S-BEAM-EXT ِ شیتِ خرپشته
            var penthouseWalls = penthouseSh == null ? new List<Seg>() : beamsBySht[penthouseSh].Where(x => sheetKinds.TryGetValue(x, out var k0) && k0 == "ext").Select(x => new Seg(x.A, x.B)).ToList();
            double penthouseB = penthouseSh == null ? 0 : defs[k + 1].Height;
            // عمیق‌ترین تیرِ خرپشته: ارتفاعِ دیوارِ خرپشته از زیرِ آن حساب می‌شود
            double penthouseWall = penthouseSh == null ? 0 : beamsBySht[penthouseSh].Where(x => !x.IsNone).Select(depth).DefaultIfEmpty(0).Max();
            // تیرِ زیرِ دیوارِ خرپشته جان‌پناه نمی‌گیرد
            Func<Beam, double> func = pt => UnderWalls(pt, penthouseWalls);
            string roofName = sh.Roof ? "بام" : "سقفِ خرپشتهٔ زیرین";
            var core = b.Grid.Blank();
            // The core raster marks every cell covered by this level's slabs. It becomes dn for
            // the next level and feeds the framing check.
            foreach (var sl in sh.Slabs) core.FillPolygon(sl.Poly, 1);
            var sp = new SheetPlan { Number = sheets.IndexOf(sh) + 1, Core = core };
            // Every slab outline edge, closing edge included, is copied into the sheet plan's
            // segments.
            foreach (var sl in sh.Slabs)
                for (int lp = 0; lp < sl.Poly.Count; lp++) sp.Segs.Add(new Seg(sl.Poly[lp], sl.Poly[(lp + 1) % sl.Poly.Count]));
            var sm = new StoryModel { Def = th, Sheet = sp, Core = core, Below = dn };
            // Column, wall and beam lists are copied so that walls, opening edges and stair
            // helpers added to this level do not change the sheet's own lists.
            sm.Columns = sh.Columns.ToList();
            sm.Walls = sh.Walls.ToList();
            sm.Beams = beamsBySht[sh].ToList();
            foreach (var sl in sh.Slabs)
            {
                // ضلع‌های ریزتر از ۳ سانت ساده می‌شوند.
                SlabZone big = new SlabZone { Poly = Geo.MakeSimple(sl.Poly, 0.03), JoistDeg = sl.JoistDeg, System = sl.System };
                // The test point is the vertex average, not the area centroid, so for strongly
                // concave slabs it may fall outside the slab.
                P cp = new P(sl.Poly.Average(p => p.X), sl.Poly.Average(p => p.Y));
                // زیرِ خرپشته: کف، با بارِ زندهٔ تأسیسات یا راه‌پله
                if (penthouseSh != null && penthouseRings.Any(f => Geo.InPolygon(f, cp)))
                {
                    big.Kind = "floor";
                    big.Loads["SD"] = li.FloorSD;
                    big.Refs.Add($"زیرِ خرپشته — کف‌سازی: {F(li.FloorSD)} kN/m²");
                    if (sl.Use == "mech" || sl.Use == "lift" || sl.Use == "plant")
                    {
                        // These three values follow the table rows quoted in the reference
                        // strings; Codes.Reducible decides whether each goes under LR or L.
                        double u = sl.Use == "mech" ? 8.5 : sl.Use == "lift" ? 3.6 : 5;
                        string row = sl.Use == "mech" ? "ردیف ۱۲-۱۰ (موتورخانه)" : sl.Use == "lift" ? "ردیف ۱۲-۲ (اتاق آسانسور)" : "ردیف ۱۲-۳ (اتاق پمپ و هواساز)";
                        big.Loads[Codes.Reducible(u, false) ? "LR" : "L"] = u;
                        big.Refs.Add($"زیرِ خرپشته {F(u)} kN/m² — مبحث ۶ جدول ۶-۵-۱ {row}");
                    }
                    else { big.Loads["L"] = Codes.LiveStair.Value; big.Refs.Add($"زیرِ خرپشته (راه‌پله) {F(Codes.LiveStair.Value)} — {Codes.LiveStair.Ref}"); }
                    sm.Zones.Add(big); continue;
                }
                string use = sl.Use;
                // کاربریِ دیگر روی بام هم بام است
                if (top && !(use == "balcony" || use == "corridor" || use == "mech" || use == "lift" || use == "plant" || use == "parking" || use == "roof" || use == "garden")) use = "roof";
                switch (use)
                {
                    case "balcony":
                        // Balconies become console zones. Their live load is derived from the
                        // occupancy value by Codes.BalconyLive, and top levels take the roof
                        // superimposed dead load.
                        big.Kind = top ? "roofConsole" : "console";
                        big.Loads["SD"] = top ? li.RoofSD : li.FloorSD;
                        big.Refs.Add("کف‌سازی (S-ZONE-BALKON)");
                        big.Loads["L"] = Codes.BalconyLive(code.Value);
                        big.Refs.Add("زندهٔ بالکن — مبحث ۶ جدول ۶-۵-۱ ردیف ۳-۶ (بالکن: ۱٫۵ برابر اتاق مجاور، حداکثر ۵)");
                        break;
                    case "corridor":
                        big.Kind = "floor";
                        big.Loads["SD"] = li.FloorSD;
                        // Office corridors use a fixed 3.5; other corridors take the same live
                        // load as the occupancy.
                        double cl = li.Occupancy == "office" ? 3.5 : code.Value;
                        big.Loads[Codes.Reducible(cl, false) ? "LR" : "L"] = cl;
                        big.Refs.Add($"راهرو {F(cl)} — مبحث ۶ جدول ۶-۵-۱ {(li.Occupancy == "office" ? "ردیف ۷-۳ (راهروی اداری، سایر طبقات)" : "ردیف ۳-۲ (راهرو: مطابقِ اتاق‌های مجاور)")}");
                        // The minimum partition load is added only when the live load is at most
                        // 4.
                        if (cl <= 4) { big.Loads["PART"] = Codes.PartitionMin.Value; big.Refs.Add($"تیغه {F(Codes.PartitionMin.Value)} — {Codes.PartitionMin.Ref}"); }
                        break;
                    case "mech":
                    case "lift":
                    case "plant":
                        big.Kind = top ? "roof" : "floor";
                        big.Loads["SD"] = top ? li.RoofSD : li.FloorSD;
                        double pu = sl.Use == "mech" ? 8.5 : sl.Use == "lift" ? 3.6 : 5;
                        string pr = sl.Use == "mech" ? "ردیف ۱۲-۱۰ (موتورخانه)" : sl.Use == "lift" ? "ردیف ۱۲-۲ (اتاق آسانسور)" : "ردیف ۱۲-۳ (اتاق پمپ و هواساز)";
                        big.Loads[Codes.Reducible(pu, false) ? "LR" : "L"] = pu;
                        big.Refs.Add($"{F(pu)} kN/m² — مبحث ۶ جدول ۶-۵-۱ {pr}");
                        if (top)
                        {
                            // Snow is added only when Building.RoofSnow returns a positive value,
                            // so sites without snow get no S load.
                            double s0 = Building.RoofSnow(li);
                            if (s0 > 0) { big.Loads["S"] = s0; big.Refs.Add($"برف {F(s0)} — مبحث ۶ رابطهٔ ۶-۷-۱ (Pr = Is·Cn·Ch·Cs·Ps) و بند ۶-۷-۳"); }
                        }
                        break;
                    case "parking":
                        big.Kind = "floor";
                        big.Loads["SD"] = li.FloorSD;
                        big.Loads["LP"] = Codes.LiveParking.Value;
                        big.Refs.Add($"پارکینگ — {Codes.LiveParking.Ref}");
                        break;
                    case "roof":
                    case "garden":
                        big.Kind = "roof";
                        big.Loads["SD"] = li.RoofSD;
                        big.Refs.Add($"بام: {F(li.RoofSD)} kN/m²");
                        // A garden roof gets live load 5 instead of roof live load. Its note warns
                        // that soil weight must be added to the dead load by hand.
                        if (sl.Use == "garden")
                        {
                            big.Loads["L"] = 5.0;
                            big.Refs.Add("بام‌باغ ۵ — مبحث ۶ جدول ۶-۵-۱ ردیف ۱-۳؛ ⚠ وزنِ خاکِ باغچه را خودتان به مرده بیفزایید");
                        }
                        else { big.Loads["LROOF"] = Codes.LiveRoof.Value; big.Refs.Add($"زندهٔ بام — {Codes.LiveRoof.Ref}"); }
                        double s1 = Building.RoofSnow(li);
                        if (s1 > 0) { big.Loads["S"] = s1; big.Refs.Add($"برف {F(s1)} — مبحث ۶ رابطهٔ ۶-۷-۱ (Pr = Is·Cn·Ch·Cs·Ps) و بند ۶-۷-۳"); }
                        break;
                    default:
                        big.Kind = "floor";
                        big.Loads["SD"] = li.FloorSD;
                        big.Refs.Add($"کف‌سازی: {F(li.FloorSD)} kN/m²");
                        // The default branch is the normal occupied floor: superimposed dead load,
                        // occupancy live load under LR or L, and partition load when live ≤ 4.
                        big.Loads[Codes.Reducible(code.Value, false) ? "LR" : "L"] = code.Value;
                        big.Refs.Add($"زنده {F(code.Value)} — {code.Ref}");
                        if (code.Value <= 4) { big.Loads["PART"] = Codes.PartitionMin.Value; big.Refs.Add($"تیغه {F(Codes.PartitionMin.Value)} — {Codes.PartitionMin.Ref}"); }
                        break;
                }
                sm.Zones.Add(big);
            }
            // بازشو: S-OPENING، راه‌پله و آسانسور
            sm.Openings.AddRange(sh.Openings);
            sm.Openings.AddRange(sh.Stairs);
            sm.Openings.AddRange(sh.Elevators);
            // A stair or elevator shaft is tested against every joist zone, using the form's slab
            // system when the zone has none.
            foreach (var osh in sh.Stairs.Concat(sh.Elevators))
                if (osh != null && osh.Count >= 3)
                {
                    double area = Geo.Area(osh);
                    P o = new P(osh.Average(p => p.X), osh.Average(p => p.Y));
                    foreach (var sl in sm.Zones)
                    {
                        string sys = sl.System ?? li.SlabSystem;
                        if (sys != "joist" && sys != "joistDouble") continue;
                        if (!Geo.InPolygon(sl.Poly, o)) continue;
                        // بازشوی داخلیِ چشمهٔ تیرچه ← چشمه دالِ بتنی می‌شود.
                        double a = Geo.Area(sl.Poly);
                        // A zone is converted only when it is larger than 0.5 and the shaft covers
                        // less than 90% of it. A shaft filling almost the whole zone is left as a
                        // plain opening.
                        if (a <= 0.5 || area >= 0.9 * a) continue;
                        sl.System = "solid";
                        sl.Refs.Add("تبدیل خودکار به دال بتنی (بازشوی داخلی پله/آسانسور در سقف تیرچه)");
                        b.Notes.Add(th.Name + ": چشمهٔ حاوی بازشوی پله/آسانسورِ داخلی برای جلوگیری از خطای مش‌بندی و گم‌شدنِ بار در سقف تیرچه به دالِ بتنی (Shell) تبدیل شد.");
                    }
                }
            // رمپ بی خطِ جهت ساخته نمی‌شود؛ با خطِ جهت سوراخِ دال هم هست.
            foreach (var rp in sh.Ramps)
            {
                // A direction line belongs to a ramp when its middle vertex or its midpoint lies
                // inside the ramp outline.
                var dir = sh.RampDirs.FirstOrDefault(g => Geo.InPolygon(rp, g[g.Count / 2]) || Geo.InPolygon(rp, Ramp.Mid(g)));
                // Ramps without a direction line, or with one shorter than 0.5, are skipped
                // entirely and are not cut as openings either.
                if (dir == null || Ramp.Length(dir) < 0.5)
                    b.Notes.Add("⚠ " + th.Name + ": رمپ (S-RAMP) خطِ جهت ندارد — یک خطِ باز روی همان لایه، داخلِ رمپ، از سرِ پایین به سرِ بالا بکشید. این رمپ ساخته نشد.");
                else
                {
                    sm.Ramps.Add(Tuple.Create(rp, dir));
                    sm.Openings.Add(rp);
                }
            }
            // Only openings with at least three points become rings for edge detection.
            var ringsB = sm.Openings.Where(o => o != null && o.Count >= 3).Select(o => new Ring { Points = o }).ToList();
            // لبهٔ بازشوهایی که تیر ندارند، مگر آنکه لبهٔ بی‌تیرِ دیگری همان‌جا باشد
            var realB = sm.Beams.Where(x => x.IsNone).ToList();
            // New opening-edge beams get ids from 7000 plus the current beam count. An edge is
            // added only when no existing IsNone beam lies within SnapGap of its midpoint.
            foreach (var bo in Framing.NoneEdges(ringsB, sm.Beams, sm.Walls, 7000 + sm.Beams.Count, "لبهٔ بازشو"))
            {
                P mid = new P((bo.A.X + bo.B.X) / 2, (bo.A.Y + bo.B.Y) / 2);
                if (!realB.Any(x => Geo.SegDist(mid, x.A, x.B) < SnapGap)) sm.Beams.Add(bo);
            }
            // دیوارِ حائلِ زیرزمین با فشارِ سکونِ خاک (فشارِ میانگینِ عمقِ بالا و پایینِ تراز)
            if (sh.Basement && retain.TryGetValue(sh, out var rw) && rw.Count > 0)
            {
                // zUp is the bottom of this level and zDn its top. The depths below ground are
                // dInt at the top and dOut at the bottom of the level.
                double zUp = k == 0 ? 0 : defs[k - 1].Elev, zDn = th.Elev;
                double dInt = Math.Max(0, groundZ - zDn), dOut = Math.Max(0, groundZ - zUp);
                // At-rest pressure at mid-depth plus surcharge. For example, ground at 6, level
                // from 0 to 3, K0 0.5, γ 18 and surcharge 10 give 0.5 × (18 × 4.5 + 10) = 45.5.
                double pAvg = li.SoilK0 * (li.SoilGamma * (dInt + dOut) / 2 + li.Surcharge);
                // The pressure direction is judged against the average of all slab vertices, or of
                // column centres when the sheet has no slabs.
                P cen = sh.Slabs.Count > 0 ? new P(sh.Slabs.SelectMany(x => x.Poly).Average(q => q.X), sh.Slabs.SelectMany(x => x.Poly).Average(q => q.Y)) : new P(sh.Columns.Average(c => c.C.X), sh.Columns.Average(c => c.C.Y));
                // Retaining wall ids start at 100 on every basement level.
                int id0 = 100;
                var cores = sh.Slabs.Select(x => x.Poly).Where(x => x != null && x.Count >= 3).ToList();
                foreach (var se in rw)
                {
                    ShearWall rwall = new ShearWall { Id = id0++, A = se.A, B = se.B, T = li.RetainT };
                    var rpr = tpl?.PickWall(rwall.T);
                    rwall.Prop = rpr?.Name;
                    sm.Walls.Add(rwall);
                    double ox = se.B.X - se.A.X, oy = se.B.Y - se.A.Y;
                    P mid = new P((se.A.X + se.B.X) / 2, (se.A.Y + se.B.Y) / 2);
                    // The sign of the cross product between the wall direction and the vector to
                    // the centre picks the wall side facing the centre.
                    double normS = (oy * (cen.X - mid.X) - ox * (cen.Y - mid.Y)) >= 0 ? 1 : -1;   // جهتِ فشار: به سمتِ مرکزِ تراز
                    double len = Math.Sqrt(ox * ox + oy * oy);
                    if (len > 1e-6 && cores.Count > 0)   // اگر دال فقط در یک طرفِ دیوار است، فشار به سمتِ همان طرف
                    {
                        // Probes 0.3 m to either side of the wall midpoint. When slabs lie on only
                        // one side, that side overrides the centre-based direction.
                        var n = new P(oy / len * 0.3, -ox / len * 0.3);
                        bool inFront = cores.Any(q => Geo.InPolygon(q, mid + n));
                        bool inBack = cores.Any(q => Geo.InPolygon(q, mid - n));
                        if (inFront != inBack) normS = inFront ? 1 : -1;
                    }
                    // The signed pressure is stored per wall; zero or negative pressure adds no
                    // soil load.
                    if (pAvg > 0) sm.SoilLoads.Add(Tuple.Create(rwall, pAvg * normS));
                }
                // The note reports the linear pressure at the top and bottom depths, while the
                // load itself uses the average.
                if (pAvg > 0)
                    b.Notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}: فشارِ سکونِ خاک روی {1} دیوارِ حائل، خطی از {2:0.0} (عمقِ {3:0.0} m) تا {4:0.0} kN/m² (عمقِ {5:0.0} m) — K0 = {6:0.##}، γ = {7:0.#}، سربار {8:0.#}؛ الگوی H، در نوارهای ≤ ۰٫۷۵ m",
                        th.Name, rw.Count, li.SoilK0 * (li.SoilGamma * dInt + li.Surcharge), dInt, li.SoilK0 * (li.SoilGamma * dOut + li.Surcharge), dOut, li.SoilK0, li.SoilGamma, li.Surcharge));
            }
            // ارتفاعِ ترازِ بالایی برای دیوارهای روی تیر و دال
            double zAbove = k + 1 < forStory.Count && !top ? defs[k + 1].Height : 0;
            foreach (var bm in sm.Beams.ToList())
            {
                // Only beams from the drawing have a kind. Opening edges and stair helpers added
                // above are skipped.
                if (!sheetKinds.TryGetValue(bm, out var kind)) continue;
                // For example, a next-level height of 3.2 and a 0.5 m deep beam give a 2.7 m wall;
                // a deeper beam than the height gives 0.
                double hWall = Math.Max(0, zAbove - depth(bm));   // ارتفاعِ دیوار از زیرِ تیرِ بالایی
                if (kind == "ext")
                {
                    if (top)
                    {
                        // On a top level an exterior beam at least 90% under penthouse walls gets
                        // no parapet. Every exterior beam also gets half the facade wall below the
                        // roof as seismic mass only.
                        bool facade = penthouseSh != null && func(bm) >= 0.9;
                        if (!facade) Add(sm, bm, "D", wallExt * li.ParapetHeight, string.Format(CultureInfo.InvariantCulture, "جان‌پناه {0:0.00}m × {1:0.00}kN/m² (S-BEAM-EXT در بام)", li.ParapetHeight, wallExt), "parapet");
                        double hPenthouse = Math.Max(0, th.Height - depth(bm));
                        Add(sm, bm, "MASS", 0.5 * wallExt * hPenthouse * cx, "نصفِ دیوارِ نمای زیرِ بام (فقط جرمِ لرزه‌ای)", "mass");
                    }
                    else if (hWall > 0)
                    {
                        double windowLen = WindowLength(bm, windowsWorld, sh.Origin);
                        double q = wallExt, frac = cx;
                        string op = cx < 1 ? "×" + F(cx) + " (سهمِ بازشوِ فرم)" : "";
                        if (windowLen > 0)
                        {
                            // پنجرهٔ نقشه سهمِ توپرِ دیوار را کم می‌کند
                            double gone = Math.Min(1, windowLen * li.WindowHeight / (bm.Span * hWall));
                            frac = 1 - gone; op = string.Format(CultureInfo.InvariantCulture, "×(۱−{0:0.00}) پنجرهٔ نقشه {1:0.0} m", gone, windowLen);
                        }
                        // Add drops loads of 1e-6 or less, so a fully glazed wall contributes
                        // nothing.
                        Add(sm, bm, "D", q * hWall * frac, string.Format(CultureInfo.InvariantCulture, "دیوارِ نما {0:0.00}kN/m²×{1:0.00}m{2} (S-BEAM-EXT) — {3}", wallExt, hWall, op, WallWeightRef), "ext");
                    }
                }
                else if (kind == "wall" && !top && hWall > 0)
                    Add(sm, bm, "D", wallInt * hWall, string.Format(CultureInfo.InvariantCulture, "تیغهٔ روی تیر {0:0.00}kN/m²×{1:0.00}m (S-BEAM-WALL) — {2}", wallInt, hWall, WallWeightRef), "int");
            }
            // لبهٔ آزادِ بالکن که تیرِ نما ندارد: جان‌پناه در بام، بارِ لبه در طبقه
            var exts = sm.Beams.Where(x => sheetKinds.TryGetValue(x, out var kx) && kx == "ext").ToList();
            // Each free balcony edge is measured against exterior beams lying within 0.45 m of its
            // line. Only the stretches those beams do not cover get a parapet on top levels, or a
            // balcony edge load elsewhere.
            foreach (var e in BalconyFreeEdges(sh.Slabs))
            {
                double L = Geo.Dist(e.A, e.B); P u = (e.B - e.A) * (1 / L);
                Func<P, double> along = p => (p.X - e.A.X) * u.X + (p.Y - e.A.Y) * u.Y;
                Func<P, double> off = p => Math.Abs(-(p.X - e.A.X) * u.Y + (p.Y - e.A.Y) * u.X);
                var cov = exts.Where(x => off(x.A) < 0.45 && off(x.B) < 0.45).Select(x => new[] { Math.Min(along(x.A), along(x.B)), Math.Max(along(x.A), along(x.B)) }).ToList();
                foreach (var g in Building.Subtract(new[] { 0, L }, cov))
                {
                    // Covered parts are removed with Building.Subtract; leftover stretches shorter
                    // than 0.3 are ignored.
                    if (g[1] - g[0] < 0.3) continue;   // تکه‌های کوتاه‌تر از ۳۰ سانت کنار می‌روند
                    Seg se = new Seg(e.A + u * g[0], e.A + u * g[1]);
                    if (top) Building.Apply(b, sm, se, "D", wallExt * li.ParapetHeight, string.Format(CultureInfo.InvariantCulture, "جان‌پناه {0:0.00}m × {1:0.00}kN/m² (لبهٔ آزادِ بالکنِ بام)", li.ParapetHeight, wallExt), "parapet", true);
                    else Building.BalconyEdge(b, sm, se, li, wallExt);
                }
            }
            // دیوارهای خرپشته روی سقفِ زیرِ آن
            if (penthouseSh != null && penthouseWalls.Count > 0)
            {
                // The penthouse wall height is the penthouse height minus its deepest beam, and
                // the load is reduced by the form opening share cx.
                double plim = Math.Max(0, penthouseB - penthouseWall);
                foreach (var bw in penthouseWalls)
                    Building.Apply(b, sm, bw, "D", wallExt * plim * cx, string.Format(CultureInfo.InvariantCulture, "دیوارِ خرپشته {0:0.00}kN/m²×{1:0.00}m{2} (S-BEAM-EXT ِ شیتِ «{3}») — {4}", wallExt, plim, cx < 1 ? "×" + F(cx) : "", penthouseSh.Label, WallWeightRef), "pentwall", true);
                b.Notes.Add(string.Format(CultureInfo.InvariantCulture, "دیوارهای خرپشتهٔ «{0}» ({1} لبه، {2:0.00} m) روی تیرهای {3} بار شدند؛ جان‌پناه زیرِ آن‌ها برداشته شد.", penthouseSh.Label, penthouseWalls.Count, plim, roofName));
            }
            // دیوارِ روی دال (S-DIVAR-ROYE-DAL)
            if (!top && zAbove > 0)
                foreach (var bw in sh.WallsOnSlab)
                    Building.Apply(b, sm, bw, "D", wallInt * zAbove, string.Format(CultureInfo.InvariantCulture, "دیوارِ روی دال {0:0.00}kN/m²×{1:0.00}m (S-DIVAR-ROYE-DAL)", wallInt, zAbove), "onslab", true);
            // راه‌پله: مرده و زندهٔ پله روی دو لبهٔ کوتاه، یا به‌صورتِ نقطه‌ای در چهار گوشه
            foreach (var st in sh.Stairs)
            {
                double sa = Geo.Area(st);
                // The two shortest outline edges of each stair polygon are treated as its
                // supported ends.
                var walls = Enumerable.Range(0, st.Count).Select(i => new Seg(st[i], st[(i + 1) % st.Count])).OrderBy(e2 => Geo.Dist(e2.A, e2.B)).Take(2).ToList();
                // A positive form value wins; otherwise the StairDeadEstimate constant is used and
                // the note asks for the real value.
                double stairDead = li.StairDead > 0 ? li.StairDead : StairDeadEstimate;
                string stairWhy = li.StairDead > 0 ? "مردهٔ پله (ورودی کاربر)" : $"مردهٔ پله {F(StairDeadEstimate)} — برآورد: دالِ ۱۵ سانتی، پلهٔ ۱۷×۲۸، سنگ و ملات و گچ؛ عددِ دقیق را در «بار مردهٔ پله» بدهید";
                // Point-load mode spreads the stair's total load over its first four vertices,
                // each taking a quarter of area × load.
                if (li.StairPointLoads)
                {
                    foreach (var corner in st.Take(4))
                    {
                        // Each corner goes to the nearest beam within 0.5 m. Otherwise a helper
                        // IsNone beam is created along the polygon edge starting at that corner,
                        // with id 6000 plus the beam count.
                        var host = sm.Beams.Where(x => Geo.SegDist(corner, x.A, x.B) < 0.5).OrderBy(x => Geo.SegDist(corner, x.A, x.B)).FirstOrDefault();
                        if (host == null)
                        {
                            P b2 = st[(st.IndexOf(corner) + 1) % st.Count];
                            host = new Beam { Id = 6000 + sm.Beams.Count, A = corner, B = b2, IsNone = true, NoneReason = "تکیه‌گاهِ گوشهٔ پله" };
                            sm.Beams.Add(host);
                        }
                        // Rel is the corner's position along the host beam, projected and clamped
                        // to 0–1, so a corner beyond an end lands on that end.
                        double rl = host.Span, rel = rl < 1e-6 ? 0 : Math.Max(0, Math.Min(1, ((corner.X - host.A.X) * (host.B.X - host.A.X) + (corner.Y - host.A.Y) * (host.B.Y - host.A.Y)) / (rl * rl)));
                        sm.Points.Add(new PointLoad { Target = host, Rel = rel, Role = "D", Value = stairDead * sa / 4, Why = stairWhy + " × سطح ÷ ۴ گوشه" });
                        sm.Points.Add(new PointLoad { Target = host, Rel = rel, Role = "L", Value = Codes.LiveStair.Value * sa / 4, Why = $"زندهٔ پله × سطح ÷ ۴ گوشه — {Codes.LiveStair.Ref}" });
                    }
                }
                else
                foreach (var e2 in walls)
                {
                    double L = Geo.Dist(e2.A, e2.B); if (L < 0.3) continue;
                    // Half the stair's total load goes to each short edge, spread over its length.
                    // For example, area 10, dead 8.1 and edge 2.5 give 8.1 × 10 / 2 / 2.5 = 16.2
                    // per metre.
                    double d = stairDead * sa / 2 / L, l = Codes.LiveStair.Value * sa / 2 / L;
                    P u = (e2.B - e2.A) * (1 / L);
                    Func<P, double> along = p => (p.X - e2.A.X) * u.X + (p.Y - e2.A.Y) * u.Y;
                    Func<P, double> off = p => Math.Abs(-(p.X - e2.A.X) * u.Y + (p.Y - e2.A.Y) * u.X);
                    // An edge counts as already on a beam when a real beam within 8° of its angle
                    // has both ends within 0.45 m of the edge line and overlaps it by at least
                    // 0.3.
                    if (!sm.Beams.Any(x => !x.IsNone && PlanReader.AngDiff(new Seg(x.A, x.B).Angle, e2.Angle) < 8 * Math.PI / 180 && off(x.A) < 0.45 && off(x.B) < 0.45 && Math.Min(L, Math.Max(along(x.A), along(x.B))) - Math.Max(0, Math.Min(along(x.A), along(x.B))) >= 0.3))
                    {
                        // لبه روی تیری نیست ← بار به نزدیک‌ترین تیرِ موازی تا ۱٫۵ متر منتقل می‌شود.
                        var o = sm.Beams.Where(x => !x.IsNone && PlanReader.AngDiff(new Seg(x.A, x.B).Angle, e2.Angle) < 8 * Math.PI / 180 && off(x.A) < 1.5 && off(x.B) < 1.5 && Math.Min(L, Math.Max(along(x.A), along(x.B))) - Math.Max(0, Math.Min(along(x.A), along(x.B))) >= 0.3)
                                      .OrderBy(x => off(x.A) + off(x.B)).FirstOrDefault();
                        // The load moves to the closest such beam within 1.5 m, over the
                        // overlapping stretch given as 0–1 fractions of that beam. Overlaps under
                        // 0.3 m fall through to a plain edge load.
                        if (o != null)
                        {
                            double oL = o.Span;
                            P oU = (o.B - o.A) * (1 / oL);
                            Func<P, double> oAlong = p => Math.Max(0, Math.Min(1, ((p.X - o.A.X) * oU.X + (p.Y - o.A.Y) * oU.Y) / oL));
                            double qa = Math.Min(oAlong(e2.A), oAlong(e2.B)), qb = Math.Max(oAlong(e2.A), oAlong(e2.B));
                            if ((qb - qa) * oL >= 0.3)
                            {
                                sm.Lines.Add(new LineLoad { Target = o, Role = "D", Value = d, RelA = qa, RelB = qb, Why = stairWhy + " × سطح ÷ ۲ لبه (منتقل‌شده به تیرِ تکیه‌گاه)", Kind = "stair" });
                                sm.Lines.Add(new LineLoad { Target = o, Role = "L", Value = l, RelA = qa, RelB = qb, Why = $"زندهٔ پله — {Codes.LiveStair.Ref} (منتقل‌شده به تیرِ تکیه‌گاه)", Kind = "stair" });
                                b.Notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}: لبهٔ S-STAIR به فاصلهٔ {1:0.00} m از تیرِ {2} بود — بارِ خطیِ پله مستقیم روی تیرِ {2} منتقل شد تا در سقف گم نشود.", th.Name, (off(o.A) + off(o.B)) / 2, o.Label));
                                continue;
                            }
                        }
                    }
                    // Reached when no beam takes the edge; Building.Apply then places the load
                    // along the stair edge itself.
                    Building.Apply(b, sm, e2, "D", d, stairWhy + " × سطح ÷ ۲ لبه", "stair", true);
                    Building.Apply(b, sm, e2, "L", l, $"زندهٔ پله — {Codes.LiveStair.Ref}", "stair", true);
                }
            }
            // بارِ ویژهٔ نوشته‌شده (S-LOAD): روی تیرِ نزدیک یا چشمه‌ای که متن در آن است
            foreach (var lt in sh.LoadTexts)
            {
                // An S-LOAD text goes to the nearest beam within 0.4 m. Otherwise its loads are
                // added to the first zone containing the text point.
                var parts = ParseLoads(lt.Item2);
                if (parts.Count == 0) { b.Notes.Add("⚠ متنِ S-LOAD «" + lt.Item2 + "» خوانده نشد — مثل «D=2.5 L=3»."); continue; }
                var tgt = sm.Beams.Where(x => Geo.SegDist(lt.Item1, x.A, x.B) < 0.4).OrderBy(x => Geo.SegDist(lt.Item1, x.A, x.B)).FirstOrDefault();
                if (tgt != null)
                {
                    // On beams, SD is applied as D; every other key keeps its name.
                    foreach (var kv in parts) Add(sm, tgt, kv.Key == "SD" ? "D" : kv.Key, kv.Value, $"بارِ ویژه (S-LOAD «{lt.Item2}»)", "user");
                    continue;
                }
                var zone = sm.Zones.FirstOrDefault(x => Geo.InPolygon(x.Poly, lt.Item1));
                if (zone == null) { b.Notes.Add("⚠ متنِ S-LOAD «" + lt.Item2 + "» نه کنارِ تیری است نه داخلِ چشمه‌ای."); continue; }
                foreach (var kv in parts)
                {
                    // On zones, D becomes superimposed dead SD, L goes to LR or L through
                    // Codes.Reducible, and values add to what the zone already carries.
                    string rk = kv.Key == "D" ? "SD" : kv.Key == "L" ? (Codes.Reducible(kv.Value, false) ? "LR" : "L") : kv.Key;
                    zone.Loads.TryGetValue(rk, out double cur); zone.Loads[rk] = cur + kv.Value;
                }
                zone.Refs.Add($"بارِ ویژه (S-LOAD «{lt.Item2}»)");
            }
            // On top levels, snow drift is checked along exterior beams, with the penthouse walls,
            // outlines and height when a penthouse sits above.
            if (top)   // توده‌گیریِ برف کنارِ جان‌پناه (مبحث ۶ بند ۶-۷-۳-۶)
                Building.SnowDriftAtParapet(b, sm, sm.Beams.Where(x => sheetKinds.TryGetValue(x, out var kx) && kx == "ext").Select(x => new Seg(x.A, x.B)).ToList(), li, log, penthouseSh == null ? null : penthouseWalls, penthouseSh == null ? null : penthouseRings, penthouseSh == null ? 0 : penthouseB);
            var holes = new List<P>();
            // Samples every fifth row and column of the core. Slab cells outside any opening are
            // passed to the framing check as points needing support.
            for (int r = 0; r < b.Grid.H; r += 5)
                for (int c = 0; c < b.Grid.W; c += 5)
                    if (core.Px[r * b.Grid.W + c] != 0)
                    {
                        P p = b.Grid.World(c, r);
                        if (!sm.Openings.Any(o => Geo.InPolygon(o, p))) holes.Add(p);
                    }
            sm.Warnings.AddRange(Framing.Check(sm.Columns, sm.Walls, sm.Beams, core.Dilate(4), maxSpan, holes));
            // A column with no column of the level below within SnapGap is flagged as resting on a
            // beam or slab.
            if (k > 0) foreach (var c in sm.Columns.Where(c2 => !b.Stories[k - 1].Columns.Any(o => Geo.Dist(o.C, c2.C) < SnapGap))) sm.Warnings.Add(new Warning(c.C, c.Label + ": در ترازِ پایین ستونی زیرش نیست — روی تیر یا دال می‌نشیند (ستونِ معلق)."));
            b.Stories.Add(sm);
            // The current core becomes the plan below for the next level.
            dn = core;
        }
        // آسانسور: بارِ محوری در بالاترین ترازی که S-ELEVATOR دارد (یا اتاقِ ماشینِ بالای آن)
        // روی تیرهای نزدیکِ گوشه‌های چاه پخش می‌شود؛ هیدرولیک به کفِ چاه می‌رود.
        {
            int sw = -1;
            // sw is the last, and therefore highest, level whose sheet has elevator shafts; only
            // that level's shafts carry elevator loads.
            for (int k = 0; k < forStory.Count; k++) if (forStory[k].Elevators != null && forStory[k].Elevators.Count > 0) sw = k;
            if (sw >= 0)
            {
                Codes.ElevatorLoads(li.ElevatorCapacity, li.ElevatorAxialDead, li.ElevatorAxialLive, out double ed, out double el, out string ewhy);
                var wells = forStory[sw].Elevators;
                // Hydraulic elevators add only a note; their loads are reported as going to the
                // pit and no point loads are created.
                if (li.ElevatorType == "hydraulic")
                    b.Notes.Add(string.Format(CultureInfo.InvariantCulture, "آسانسور هیدرولیک ({0} چاه): بار محوری (مرده {1:0.#} kN + زنده با ضربه {2:0.#} kN — {3}) مستقیماً به کف چاه (فونداسیون) منتقل می‌شود و بار نقطه‌ای روی سقف بالا ندارد.", wells.Count, ed, el, ewhy));
                else
                {
                    int hostIdx = sw;
                    // For machine-room elevators the load moves up one level when that level has a
                    // real beam within 2 m of the first corner of the first shaft.
                    if (li.ElevatorType == "mr" && sw + 1 < b.Stories.Count)   // اتاقِ ماشین در ترازِ بالاتر
                    {
                        var up = b.Stories[sw + 1];
                        P c0 = wells[0][0];
                        if (up.Beams.Any(x => !x.IsNone && Geo.SegDist(c0, x.A, x.B) < 2)) hostIdx = sw + 1;
                    }
                    var receive = b.Stories[hostIdx];
                    foreach (var osh in wells)
                    {
                        var corners = osh.Take(4).ToList();
                        if (corners.Count == 0) continue;
                        var ts = new List<Tuple<P, Beam>>();
                        foreach (var corner in corners)
                        {
                            // Each of the first four shaft corners takes the nearest real beam
                            // within 2.5 m, or otherwise the nearest real beam at any distance.
                            // Corners find no host only when the level has no real beams.
                            var host = receive.Beams.Where(x => !x.IsNone && Geo.SegDist(corner, x.A, x.B) < 2.5).OrderBy(x => Geo.SegDist(corner, x.A, x.B)).FirstOrDefault()
                                    ?? receive.Beams.Where(x => !x.IsNone).OrderBy(x => Geo.SegDist(corner, x.A, x.B)).FirstOrDefault();
                            if (host != null) ts.Add(Tuple.Create(corner, host));
                        }
                        if (ts.Count == 0) continue;
                        // The total dead and live loads are split equally over the corners that
                        // found a host beam, so three hosted corners take a third each.
                        double dEach = ed / ts.Count, lEach = el / ts.Count;   // سهمِ برابرِ هر گوشه
                        foreach (var p in ts)
                        {
                            var t = p.Item2;
                            double tl = t.Span, tr = tl < 1e-6 ? 0 : Math.Max(0, Math.Min(1, ((p.Item1.X - t.A.X) * (t.B.X - t.A.X) + (p.Item1.Y - t.A.Y) * (t.B.Y - t.A.Y)) / (tl * tl)));
                            receive.Points.Add(new PointLoad { Target = t, Rel = tr, Role = "D", Value = dEach, Why = ewhy + " — سهمِ گوشه (مرده)" });
                            receive.Points.Add(new PointLoad { Target = t, Rel = tr, Role = "L", Value = lEach, Why = ewhy + " — سهمِ گوشه (زنده با ضربه)" });
                        }
                        b.Notes.Add(string.Format(CultureInfo.InvariantCulture, "{0}: بار محوری آسانسور ({1}) اعمال شد — مرده {2:0.#} kN + زنده با ضربه {3:0.#} kN در {4} نقطه روی تیرهای تکیه‌گاه ({5}).", receive.Def.Name, li.ElevatorType == "mrl" ? "MRL" : "MR", ed, el, ts.Count, ewhy));
                    }
                }
            }
        }
        // زاویهٔ تیرچه: نخستین زاویهٔ تعیین‌شده
        var zones = b.Stories.SelectMany(x => x.Zones).ToList();
        // The building joist angle is the first zone angle that is set, in level order, or 0 when
        // none is set.
        b.JoistAngleDeg = zones.Select(x => x.JoistDeg).Where(x => !double.IsNaN(x)).DefaultIfEmpty(0).First();
        // بزرگ‌ترین دهانهٔ تیرچه: امتدادِ هر چشمه در جهتِ تیرچهٔ خودش
        foreach (var sl in zones)
        {
            double a0 = (double.IsNaN(sl.JoistDeg) ? b.JoistAngleDeg : sl.JoistDeg) * Math.PI / 180;
            double ux = Math.Cos(a0), uy = Math.Sin(a0);
            // Span is the width of the zone outline measured along its joist direction, using the
            // building angle when the zone has none. The largest span and its vertex average are
            // kept.
            double sp = sl.Poly.Max(p => p.X * ux + p.Y * uy) - sl.Poly.Min(p => p.X * ux + p.Y * uy);
            if (sp > b.JoistSpan) { b.JoistSpan = sp; b.JoistSpanAt = new P(sl.Poly.Average(p => p.X), sl.Poly.Average(p => p.Y)); }
        }
        // The ground plan is the bottom level's core, which is the deepest basement when basements
        // exist.
        b.Ground = new SheetPlan { Number = 0, Core = b.Stories[0].Core };
        log(string.Format(CultureInfo.InvariantCulture, "از نقشهٔ لایه‌بندی‌شده: {0} تراز، بزرگ‌ترین دهانهٔ تیرچه {1:0.00} متر.", b.Stories.Count, b.JoistSpan));
        return b;
    }

    /// <summary>فاصلهٔ نقطه تا مرزِ ستون (۰ اگر داخل ستون باشد).</summary>
    public static double ColumnGap(Column c, P p)
    {
        // Round columns measure to a circle of diameter B; unsized columns measure to their
        // centre. Points inside give 0.
        if (!c.Sized || c.Round) return Math.Max(0, Geo.Dist(c.C, p) - (c.Sized ? c.B / 2 : 0));
        // Rectangular columns: the point is turned into the column's rotated axes, and only the
        // parts beyond the half-width and half-depth count, giving the distance to the rectangle's
        // outline.
        double co = Math.Cos(c.Ang), si = Math.Sin(c.Ang);
        double dx = p.X - c.C.X, dy = p.Y - c.C.Y;
        double ex = Math.Abs(dx * co + dy * si) - c.B / 2;
        double ey = Math.Abs(-dx * si + dy * co) - c.H / 2;
        return Math.Sqrt(Math.Max(0, ex) * Math.Max(0, ex) + Math.Max(0, ey) * Math.Max(0, ey));
    }

    /// <summary>فاصلهٔ نقطه تا رویهٔ دیوار.</summary>
    public static double WallGap(ShearWall w, P p) => Math.Max(0, Geo.SegDist(p, w.A, w.B) - w.T / 2);

    /// <summary>
    /// سرِ تیر را به نزدیک‌ترین ستون (مرکزِ آن) یا دیوارِ برشیِ همین شیت می‌چسباند، اگر تا ۱۰ سانت از آن فاصله داشته باشد؛
    /// روی دیوار، نزدیکِ سرِ دیوار به همان سر و در غیر این صورت به نزدیک‌ترین نقطهٔ محورِ دیوار.
    /// </summary>
    public static P Snap(P p, StructSheet s)
    {
        // A column within SnapGap of its outline wins over any wall, and the beam end moves to the
        // column centre. Ties are broken by distance to the centre.
        var col = s.Columns.Select(c => Tuple.Create(c, ColumnGap(c, p))).Where(x => x.Item2 <= SnapGap + 1e-9).OrderBy(x => x.Item2)
                   .ThenBy(x => Geo.Dist(x.Item1.C, p)).Select(x => x.Item1).FirstOrDefault();
        if (col != null) return col.C;
        // Walls of near-zero length are ignored, and the closest wall face within SnapGap is used.
        var w = s.Walls.Where(x => Geo.Dist(x.A, x.B) > 1e-6 && WallGap(x, p) <= SnapGap + 1e-9).OrderBy(x => WallGap(x, p)).FirstOrDefault();
        if (w == null) return p;
        double tol = w.T / 2 + SnapGap;   // هاله به اندازهٔ نیم‌ضخامتِ دیوار
        // Within half the wall thickness plus SnapGap of a wall end, the beam snaps to the nearer
        // end, so beams meet walls at their corners.
        if (Geo.Dist(p, w.A) <= tol || Geo.Dist(p, w.B) <= tol) return Geo.Dist(p, w.A) <= Geo.Dist(p, w.B) ? w.A : w.B;
        double l = Geo.Dist(w.A, w.B);
        // Otherwise the point is projected onto the wall axis and clamped to 0–1, so it never
        // lands past either end.
        double t = ((p.X - w.A.X) * (w.B.X - w.A.X) + (p.Y - w.A.Y) * (w.B.Y - w.A.Y)) / (l * l);
        t = Math.Max(0, Math.Min(1, t));
        return new P(w.A.X + (w.B.X - w.A.X) * t, w.A.Y + (w.B.Y - w.A.Y) * t);
    }

    /// <summary>سهمی از طولِ تیر (۰ تا ۱) که دیوارهای موازی و نزدیک (تا ۴۵ سانت) رویش نشسته‌اند.</summary>
    private static double UnderWalls(Beam bm, List<Seg> walls)
    {
        // Sums the beam length covered by walls within 8° of the beam's direction whose ends both
        // lie within 0.45 m of the beam line. Overlaps add up, so the result is capped at 1.
        double L = bm.Span; if (L < 1e-6 || walls.Count == 0) return 0;
        double ux = (bm.B.X - bm.A.X) / L, uy = (bm.B.Y - bm.A.Y) / L;
        double cov = 0;
        foreach (var w in walls)
        {
            double dl = Geo.Dist(w.A, w.B); if (dl < 1e-6) continue;
            if (Math.Abs(((w.B.X - w.A.X) * ux + (w.B.Y - w.A.Y) * uy) / dl) < Math.Cos(8 * Math.PI / 180)) continue;
            Func<P, double> off = p => Math.Abs(-(p.X - bm.A.X) * uy + (p.Y - bm.A.Y) * ux);
            if (off(w.A) > 0.45 || off(w.B) > 0.45) continue;
            double a1 = (w.A.X - bm.A.X) * ux + (w.A.Y - bm.A.Y) * uy, a2 = (w.B.X - bm.A.X) * ux + (w.B.Y - bm.A.Y) * uy;
            cov += Math.Max(0, Math.Min(L, Math.Max(a1, a2)) - Math.Max(0, Math.Min(a1, a2)));
        }
        return Math.Min(1, cov / L);
    }

    /// <summary>هشدار برای سرِ تیری که به تکیه‌گاه نرسیده، اگر نزدیک‌ترین هدف تا یک متر باشد؛ در غیر این صورت null.</summary>
    public static string EndGapNote(Beam bm, P p, StructSheet s, List<Beam> beams)
    {
        // The other end of the beam is found so that targets already touching it, such as its own
        // column, are left out.
        P o = Geo.Dist(p, bm.A) < 1e-9 ? bm.B : bm.A;   // سرِ دیگرِ تیر
        var gaps = new List<Tuple<string, double>>();
        // Columns and walls within 5 cm of the other end are skipped; real beams are measured by
        // distance to their axis.
        foreach (var c in s.Columns) if (Geo.Dist(c.C, o) > 0.05) gaps.Add(Tuple.Create("ستون", ColumnGap(c, p)));
        foreach (var w in s.Walls) if (Geo.SegDist(o, w.A, w.B) > 0.05) gaps.Add(Tuple.Create("دیوارِ برشی", WallGap(w, p)));
        foreach (var x in beams) if (x != bm && !x.IsNone) gaps.Add(Tuple.Create("تیرِ دیگر", Geo.SegDist(p, x.A, x.B)));
        // No note is made when nothing is within 1 m. The reported distance in centimetres is at
        // least 1.
        var best = gaps.OrderBy(x => x.Item2).FirstOrDefault(); if (best == null || best.Item2 > 1.0) return null;
        // The Unicode direction marks keep the Latin label and coordinates readable inside
        // right-to-left text.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "⚠ «\u202A{0}\u202C»\u200F: سرِ تیر در \u202Ax={1:0.00}, y={2:0.00}\u202C به {3} نرسیده — فاصله {4:0} سانت. برنامه فقط تا {5:0} سانت خودش می‌چسباند؛ سرِ تیر را در نقشه تا {3} بکشید.", s.Label, p.X, p.Y, best.Item1, Math.Max(1, best.Item2 * 100), SnapGap * 100);
    }

    /// <summary>طولِ پنجره‌های نقشه (مختصاتِ جهانی) که موازی و نزدیکِ تیرِ بیرونی‌اند.</summary>
    private static double WindowLength(Beam bm, List<Seg> windowsWorld, P origin)
    {
        // Windows are given in world coordinates. Each one is shifted by the sheet origin, then
        // kept only when at least 0.2 long, within 8° of the beam and within 0.6 m of its line.
        if (windowsWorld.Count == 0) return 0;
        double L = bm.Span; if (L < 1e-6) return 0;
        double ux = (bm.B.X - bm.A.X) / L, uy = (bm.B.Y - bm.A.Y) / L;
        double tot = 0;
        foreach (var raw in windowsWorld)
        {
            var a = new P(raw.A.X - origin.X, raw.A.Y - origin.Y);   // مختصاتِ جهانی ← مختصاتِ شیت
            var b = new P(raw.B.X - origin.X, raw.B.Y - origin.Y);
            double dl = Geo.Dist(a, b); if (dl < 0.2) continue;
            if (Math.Abs(((b.X - a.X) * ux + (b.Y - a.Y) * uy) / dl) < Math.Cos(8 * Math.PI / 180)) continue;   // موازی نیست
            Func<P, double> off = p => Math.Abs(-(p.X - bm.A.X) * uy + (p.Y - bm.A.Y) * ux);
            if (off(a) > 0.6 || off(b) > 0.6) continue;
            double a1 = (a.X - bm.A.X) * ux + (a.Y - bm.A.Y) * uy, a2 = (b.X - bm.A.X) * ux + (b.Y - bm.A.Y) * uy;
            tot += Math.Max(0, Math.Min(L, Math.Max(a1, a2)) - Math.Max(0, Math.Min(a1, a2)));
        }
        // Overlapping windows add up, and the total is capped at the beam span.
        return Math.Min(tot, L);
    }

    /// <summary>متنِ بار مثلِ «D=2.5 L=3» را می‌خواند؛ کلیدهای SD، D، L و S (و معادلِ فارسیِ مرده/زنده/برف).</summary>
    public static Dictionary<string, double> ParseLoads(string text)
    {
        var d = new Dictionary<string, double>();
        // Persian words for dead, live and snow become D, L and S. Both decimal marks become '.',
        // so "D=2,5" reads as 2.5.
        char[] cs = (text ?? "").Replace("مرده", "D").Replace("زنده", "L").Replace("برف", "S").Replace("٫", ".").Replace(",", ".").ToCharArray();
        // رقم‌های فارسی و عربی ← رقمِ لاتین
        for (int i = 0; i < cs.Length; i++) if (char.IsDigit(cs[i])) { if (cs[i] < '0' || cs[i] > '9') cs[i] = (char)('0' + (int)char.GetNumericValue(cs[i])); }
        // Matching is case-insensitive through upper-casing; a repeated key keeps its last value.
        // For example, "D=2.5 L=3" gives D 2.5 and L 3, and text without a match gives an empty
        // dictionary.
        foreach (System.Text.RegularExpressions.Match u in System.Text.RegularExpressions.Regex.Matches(new string(cs).ToUpperInvariant(), @"\b(SD|D|L|S)\s*[=:]\s*([0-9]+(?:\.[0-9]+)?)"))
            d[u.Groups[1].Value] = double.Parse(u.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        return d;
    }

    /// <summary>
    /// Adds a full-length line load to the beam; values of 1e-6 or less, including zero and
    /// negatives, are dropped silently.
    /// </summary>
    private static void Add(StoryModel sm, Beam bm, string role, double q, string why, string kind)
    {
        if (q <= 1e-6) return;
        sm.Lines.Add(new LineLoad { Target = bm, Role = role, Value = q, Why = why, Kind = kind });
    }

    /// <summary>
    /// Formats numbers with at most two decimals and a '.' separator, whatever the current culture.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// لبه‌های آزادِ دال‌های بالکن: لبه‌ای که در یک طرفش دالی نیست.
    /// قطعاتِ کوتاه‌تر از ۳۰ سانت کنار می‌روند.
    /// </summary>
    internal static List<Seg> BalconyFreeEdges(List<LayerSlab> slabs)
    {
        // Slab outlines with fewer than three points are ignored both as balconies and as
        // neighbours.
        var res = new List<Seg>();
        var polys = slabs.Where(x => x.Poly != null && x.Poly.Count >= 3).ToList();
        Func<P, bool> onSlab = q => polys.Any(x => Geo.InPolygon(x.Poly, q));
        foreach (var sb in polys.Where(x => x.Use == "balcony"))
            for (int i = 0; i < sb.Poly.Count; i++)
            {
                P a = sb.Poly[i], b = sb.Poly[(i + 1) % sb.Poly.Count];
                double L = Geo.Dist(a, b);
                if (L < SnapGap) continue;
                P u = (b - a) * (1 / L), n = new P(-u.Y * 0.15, u.X * 0.15);
                // Each balcony edge is split into k equal steps no longer than SnapGap. The middle
                // of each step is probed 0.15 m to either side.
                int k = Math.Max(2, (int)Math.Ceiling(L / SnapGap));
                double start = -1;
                for (int j = 0; j <= k; j++)
                {
                    double tp = Math.Min(L, j * L / k);
                    P p = a + u * tp;
                    // A step is free when exactly one side lies inside the balcony and at least
                    // one side lies on no slab at all, so edges shared with another slab are not
                    // free.
                    bool free = j < k && Geo.InPolygon(sb.Poly, p + u * (L / k / 2) + n) != Geo.InPolygon(sb.Poly, p + u * (L / k / 2) - n)
                                && (!onSlab(p + u * (L / k / 2) + n) || !onSlab(p + u * (L / k / 2) - n));
                    if (free && start < 0) start = tp;
                    // A run ends at the first non-free step; the last index j == k is never free,
                    // so a run reaching the end is always closed. Runs shorter than 0.3 are
                    // dropped.
                    if (!free && start >= 0) { if (tp - start >= 0.3) res.Add(new Seg(a + u * start, a + u * tp)); start = -1; }   // #09 آستانهٔ یکدست
                }
            }
        return res;
    }

    /// <summary>
    /// لبه‌های بیرونیِ مجموعهٔ دال‌ها: قطعه‌هایی که در یک طرفشان دال هست و در طرفِ دیگر نیست.
    /// قطعاتِ کوتاه‌تر از ۳۰ سانت کنار می‌روند.
    /// </summary>
    public static List<Seg> OuterEdges(List<List<P>> polys)
    {
        polys = polys.Where(p => p != null && p.Count >= 3).ToList();
        var res = new List<Seg>();
        Func<P, bool> inside = q => polys.Any(p => Geo.InPolygon(p, q));
        foreach (var poly in polys)
            for (int i = 0; i < poly.Count; i++)
            {
                P a = poly[i], b = poly[(i + 1) % poly.Count];
                double L = Geo.Dist(a, b);
                // Edges shorter than 0.05 are skipped; longer edges are sampled at step midpoints
                // no more than 0.25 apart.
                if (L < 0.05) continue;
                int n = Math.Max(1, (int)Math.Ceiling(L / 0.25));
                P u = (b - a) * (1 / L), nrm = new P(-u.Y, u.X);
                int start = -1;
                for (int j = 0; j <= n; j++)
                {
                    bool edge = false;
                    if (j < n)
                    {
                        P m = a + (b - a) * ((j + 0.5) / n);
                        // A step is outer when exactly one of the points 0.3 to either side lies
                        // inside any polygon, so edges shared by touching slabs are excluded.
                        edge = inside(m + nrm * 0.3) != inside(m - nrm * 0.3);
                    }
                    if (edge && start < 0) start = j;
                    if (!edge && start >= 0)
                    {
                        P pa = a + (b - a) * ((double)start / n), pb = a + (b - a) * ((double)j / n);
                        // As in BalconyFreeEdges, the last step closes any open run, and pieces
                        // shorter than 0.3 are left out.
                        if (Geo.Dist(pa, pb) >= 0.3) res.Add(new Seg(pa, pb));
                        start = -1;
                    }
                }
            }
        return res;
    }
}
