/*
 * Reads the concrete frame sections, wall, slab and deck properties, load patterns and diaphragm
 * names out of an open ETABS model, then answers "which of these fits?" for each column, beam,
 * wall, slab and load role. Read must run first: it fills Frames, Areas, Patterns and Diaphragms
 * and stores the model in Sap. The Pick methods then choose from those lists and add a
 * human-readable note to the caller's list whenever they fall back to something other than an
 * exact match. PickRound and PickSlab can create a missing section in the model and append it to
 * Frames or Areas, so later calls reuse it instead of creating it again. Pattern maps a role code
 * to a pattern name, trying Sem roles first and then lookup by type or name, which may add a new
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETABSv1;

/// <summary>
/// محتوای قالبِ ایتبس را می\u200Cخواند و مقطع/سقف/الگوی بارِ «موجود در فایل» را معرفی می\u200Cکند.
///
/// به\u200Cجایِ نامِ از پیش تعیین شده، **مقطع از روی ابعادِ خودش** انتخاب می\u200Cشود: ستون با کوچک\u200Cترین سطحِ
/// مقطعِ لازم که در فایل هست، تیر با عمق/قدمِ عرضِ موجود.
/// </summary>
public class Template
{
    /// <summary>
    /// Holds only concrete rectangular sections, plus circular ones rebar-tagged as columns; filled
    /// by Read and extended by PickRound.
    /// </summary>
    public List<FrameSec> Frames = new List<FrameSec>();
    /// <summary>
    /// Walls, slabs and decks from Read, plus any slab section PickSlab creates; Kind is "wall",
    /// "slab" or "deck".
    /// </summary>
    public List<AreaProp> Areas = new List<AreaProp>();
    /// <summary>نام ← نوعِ الگو (مقایسهٔ نام بی\u200Cتوجه به حروفِ کوچک و بزرگ).</summary>
    public Dictionary<string, eLoadPatternType> Patterns = new Dictionary<string, eLoadPatternType>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Diaphragm names are collected here but none of the methods below read them.
    /// </summary>
    public List<string> Diaphragms = new List<string>();
    /// <summary>
    /// Read does not set this; while it is null, Pattern goes straight to lookup by type.
    /// </summary>
    public TemplateSemantics Sem;
    /// <summary>
    /// Set by Read; PickRound and PickSlab need it to create sections and return null or skip
    /// creation when it is null.
    /// </summary>
    public cSapModel Sap;

    public IEnumerable<FrameSec> ColumnCandidates
    {
        get
        {
            // Rebar-tagged columns win; untagged sections are used only when no frame is tagged as
            // a column. Round sections are always excluded, so PickRound's additions never show up
            // here.
            var std = Frames.Where(f => f.Kind == "column" && !f.Round).ToList();
            return std.Count > 0 ? std : Frames.Where(f => f.Kind == "none" && !f.Round);
        }
    }
    public IEnumerable<FrameSec> BeamCandidates
    {
        get
        {
            // Same fallback as ColumnCandidates: untagged sections are offered as beams only when
            // no section carries beam rebar.
            var tagged = Frames.Where(f => f.Kind == "beam" && !f.Round).ToList();
            return tagged.Count > 0 ? tagged : Frames.Where(f => f.Kind == "none" && !f.Round);
        }
    }

    /// <summary>
    /// Builds a Template from the model's current contents. Each property is read with its own
    /// getter, and any non-zero return code just skips that item, so a single unreadable property
    /// never aborts the read.
    /// </summary>
    public static Template Read(cSapModel sap, Action<string> log)
    {
        var t = new Template { Sap = sap };
        int n = 0;
        string[] names = null;
        sap.PropFrame.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            eFramePropType type = eFramePropType.I;
            // Only circular and rectangular frame properties survive; every other shape type is
            // skipped here or in the rectangle branch below.
            if (sap.PropFrame.GetTypeOAPI(names[i], ref type) != 0) continue;
            string fileName = "", mat = "", notes = "", guid = "";
            double depth = 0, width = 0;
            int color = 0;
            bool round = type == eFramePropType.Circle;
            if (round)
            {
                // For a circle the getter's depth is the diameter, so width is set to the same
                // value and area-based sorting treats it as a square.
                if (sap.PropFrame.GetCircle(names[i], ref fileName, ref mat, ref depth, ref color, ref notes, ref guid) != 0) continue;
                width = depth;
            }
            else if (type != eFramePropType.Rectangular || sap.PropFrame.GetRectangle(names[i], ref fileName, ref mat, ref depth, ref width, ref color, ref notes, ref guid) != 0) continue;

            // فقط مقطعِ بتنی — نه پروفیلِ فولادی.
            eMatType mt = eMatType.Concrete; int ci = 0; string ms = "", mg = "";
            // If the material lookup itself fails, mt keeps its Concrete default and the section
            // is kept; only a material reported as non-concrete is dropped.
            if (sap.PropMaterial.GetMaterial(mat, ref mt, ref ci, ref ms, ref mg) == 0 && mt != eMatType.Concrete) continue;
            // Sections with either dimension at or below 0.01 are skipped as degenerate.
            if (depth <= 0.01 || width <= 0.01) continue;

            var f = new FrameSec { Name = names[i], Material = mat, Depth = depth, Width = width, Kind = "none", Round = round };
            int dt = 0;
            // The rebar type code 1 marks column reinforcement and 2 beam reinforcement; any other
            // code, or a failed call, leaves Kind as "none".
            if (sap.PropFrame.GetTypeRebar(names[i], ref dt) == 0)
            {
                f.Kind = dt == 1 ? "column" : dt == 2 ? "beam" : "none";
            }
            if (round && f.Kind != "column") continue;  // دالِ گرد فقط برای ستون
            if (f.Kind == "column")
            {
                string d2 = "", cov = "", core = "", l3 = "";
                int shape = 0, nb = 0, nr = 0, ntb = 0, nl = 0;
                int ag = 0, ac = 0;
                double cc = 0, bs = 0;
                bool prog = false;
                // The variables are filled in the getter's parameter order, so their short names
                // do not match what each one holds; only the pattern, bar counts and
                // to-be-designed flag are used here.
                if (sap.PropFrame.GetRebarColumn(names[i], ref cov, ref core, ref shape, ref nb, ref cc, ref nr, ref ntb, ref nl, ref d2, ref l3, ref bs,
                                                 ref ag, ref ac, ref prog) == 0)
                {
                    f.Designed = prog;
                    // Pattern 2 is circular, where nr is the total bar count. Otherwise the bars
                    // on the two pairs of faces are summed and the four corners, counted twice,
                    // are removed: 4 and 4 bars per face give 2·4 + 2·4 − 4 = 12.
                    f.Bars = shape == 2 ? nr : 2 * ntb + 2 * nl - 4;
                }
            }
            t.Frames.Add(f);
        }
        // Reports columns (and how many are in design mode), beams and untyped sections so the
        // user can see what the pick methods have to choose from.
        log($"مقطع\u200Cها از محتوا: {t.Frames.Count(f => f.Kind == "column")} ستون ({t.Frames.Count(f => f.Kind == "column" && f.Designed)} در حالتِ طراحی)، {t.Frames.Count(f => f.Kind == "beam")} تیر، {t.Frames.Count(f => f.Kind == "none")} بی\u200Cنوع.");

        // دیوار و سقف
        n = 0; names = null;
        sap.PropArea.GetNameList(ref n, ref names, 0);
        for (int i = 0; i < n; i++)
        {
            eWallPropType wt = eWallPropType.Specified; eShellType sh = eShellType.ShellThin;
            string f1 = "", mat = "", f2 = ""; double thk = 0; int col = 0;
            // The getters are tried in order wall, slab, deck; the first one that succeeds decides
            // Kind, and a wall must also report a positive thickness to count.
            if (sap.PropArea.GetWall(names[i], ref wt, ref sh, ref mat, ref thk, ref col, ref f1, ref f2) == 0 && thk > 0)
            {
                t.Areas.Add(new AreaProp { Name = names[i], Kind = "wall", Thickness = thk });
                continue;
            }
            eSlabType st = eSlabType.Slab;
            if (sap.PropArea.GetSlab(names[i], ref st, ref sh, ref mat, ref thk, ref col, ref f1, ref f2) == 0)
            {
                double wh = 0, ws = 0, rw = 0, rwb = 0, rsp = 0, rsp2 = 0; int dir = 0;
                // در دالِ وافل، ضخامتِ کلِ سقف از GetSlabWaffle می\u200Cآید.
                if (st == eSlabType.Waffle && sap.PropArea.GetSlabWaffle(names[i], ref wh, ref ws, ref rw, ref rwb, ref rsp, ref rsp2) == 0 && wh > 0) thk = wh;
                // Membrane slabs are recorded but PickSlab later excludes them from automatic
                // choice.
                var slab = new AreaProp { Name = names[i], Kind = "slab", SubType = st.ToString(), Membrane = sh == eShellType.Membrane };
                // دالِ یک\u200Cطرفهٔ ریب\u200Cدار — ارتفاعِ کل و ابعادِ جان.
                if (st == eSlabType.Ribbed && sap.PropArea.GetSlabRibbed(names[i], ref wh, ref ws, ref rw, ref rwb, ref rsp, ref dir) == 0 && wh > 0)
                {
                    thk = wh;
                    slab.RibWidth = rw;
                    slab.RibWidthBot = rwb;
                    // RibDepth is the overall depth minus the topping thickness, e.g. 0.30 overall
                    // with 0.05 topping gives 0.25.
                    slab.RibDepth = wh - ws;
                    slab.RibSpacing = rsp;
                }
                slab.Thickness = thk;
                t.Areas.Add(slab);
                continue;
            }
            eDeckType dt = eDeckType.Filled;
            if (sap.PropArea.GetDeck(names[i], ref dt, ref sh, ref mat, ref thk, ref col, ref f1, ref f2) == 0)
            {
                double df = 0, dd = 0, dr = 0, drb = 0, dsp = 0, dsh = 0, duw = 0, sdia = 0, sht = 0, sfu = 0;
                // در عرشهٔ پرشده، ضخامتِ کل = ضخامتِ دال + عمقِ عرشه.
                if (dt == eDeckType.Filled &&
                    sap.PropArea.GetDeckFilled(names[i], ref df, ref dd, ref dr, ref drb, ref dsp, ref dsh, ref duw, ref sdia, ref sht, ref sfu) == 0 && (df + dd) > 0)
                    thk = df + dd;
                // For decks the rib fields reuse AreaProp's slab slots: RibDepth holds the deck
                // depth and RibSpacing the deck rib spacing.
                t.Areas.Add(new AreaProp { Name = names[i], Kind = "deck", Thickness = thk, SubType = dt.ToString(), RibWidth = dr, RibWidthBot = drb, RibDepth = dd, RibSpacing = dsp });
            }
        }

        // الگوهای بار
        n = 0; names = null;
        sap.LoadPatterns.GetNameList(ref n, ref names);
        for (int i = 0; i < n; i++)
        {
            eLoadPatternType p = eLoadPatternType.Dead;
            // Patterns compares names case-insensitively, so a later name differing only in case
            // overwrites the earlier entry.
            if (sap.LoadPatterns.GetLoadType(names[i], ref p) == 0) t.Patterns[names[i]] = p;
        }

        n = 0; names = null;
        // Take(n) keeps only the count the call reported, in case the returned array is longer.
        if (sap.Diaphragm.GetNameList(ref n, ref names) == 0 && names != null) t.Diaphragms.AddRange(names.Take(n));
        // The "slab" count here includes decks, since it counts every non-wall area property.
        log($"قالبِ ایتبس: {t.Frames.Count} مقطعِ مستطیلیِ بتنی، {t.Areas.Count(a => a.Kind == "wall")} دیوار، {t.Areas.Count(a => a.Kind != "wall")} سقف، {t.Patterns.Count} الگوی بار.");
        return t;
    }

    /// <summary>
    /// ستونِ مقطعِ تعیین\u200Cشده: مقطعی که ابعادش (با یا بی چرخش) با ستون برابر باشد؛ و در صورتِ نبودن، کوچک\u200Cترین مقطعی
    /// که از ستون کوچک\u200Cتر نیست و اگر آن هم نبود، بزرگ\u200Cترین مقطعِ موجود — با هشدار.
    /// ستونِ گرد جداگانه انتخاب یا ساخته می\u200Cشود. ستونی که با نقطه کشیده شده، مقطعِ پیش\u200Cفرض را با همان نام می\u200Cگیرد.
    /// </summary>
    public FrameSec PickColumn(Column c, string defaultName, List<string> notes)
    {
        // Circular columns never use the rectangular candidates; their search and creation are
        // separate.
        if (c.Round) return PickRound(c, notes);
        var cands = ColumnCandidates.ToList();
        var designed = cands.Where(f => f.Designed).ToList();
        // Sections in design mode are preferred; when none are, all column candidates are used,
        // and null is returned only if there are no candidates at all.
        if (designed.Count == 0) designed = cands;   // فایلِ فقط-بازرسی هم اجازه می\u200Cدهد
        if (designed.Count == 0) return null;
        // An unsized column takes the section named defaultName if it exists, otherwise the
        // smallest-area section, and a note is added only in that fallback case.
        if (!c.Sized)
        {
            var pre = designed.FirstOrDefault(f => string.Equals(f.Name, defaultName, StringComparison.OrdinalIgnoreCase))
                      ?? designed.OrderBy(f => f.Depth * f.Width).First();
            if (!designed.Any(f => string.Equals(f.Name, defaultName, StringComparison.OrdinalIgnoreCase)))
                notes.Add(c.Label + ": ستون با نقطه کشیده شده و «مقطع پیش\u200Cفرض» در فایل نبود — کوچک\u200Cترین مقطع («" + pre.Name + "») گذاشته شد.");
            return pre;
        }
        // Matches in either orientation within 0.011, so a 0.40×0.50 column matches a 0.50×0.40
        // section. Values are in metres, as the notes print them ×100 as centimetres.
        bool sameShape(FrameSec f) => (Math.Abs(f.Width - c.B) <= 0.011 && Math.Abs(f.Depth - c.H) <= 0.011)
                                   || (Math.Abs(f.Width - c.H) <= 0.011 && Math.Abs(f.Depth - c.B) <= 0.011);
        // ترجیحاً ستونِ طراحی\u200Cشده (با میلگرد).
        var exact = designed.FirstOrDefault(sameShape) ?? cands.FirstOrDefault(sameShape);
        if (exact != null) return exact;
        // Smallest designed section whose short and long sides both cover the column's. For a
        // 0.40×0.50 column, 0.40×0.40 fails (0.40 < 0.50), while 0.50×0.50 (area 0.25) beats
        // 0.45×0.60 (area 0.27).
        var fit = designed.Where(f => Math.Min(f.Width, f.Depth) >= Math.Min(c.B, c.H) - 0.011
                                   && Math.Max(f.Width, f.Depth) >= Math.Max(c.B, c.H) - 0.011)
                          .OrderBy(f => f.Width * f.Depth).FirstOrDefault();
        // When nothing is large enough, the largest designed section is used; every non-exact
        // result adds a note.
        fit = fit ?? designed.OrderByDescending(f => f.Width * f.Depth).First();
        notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: مقطعِ {1:0}×{2:0} سانت در فایل نبود — «{3}» گذاشته شد.", c.Label, c.B * 100, c.H * 100, fit.Name));
        return fit;
    }

    /// <summary>ستونِ دایره\u200Cای: مقطعِ گردِ هم\u200Cقطر را در فایل می\u200Cجوید؛ در نبودن آن را با مصالح، پوشش و میلگردِ
    /// ستونِ طراحی\u200Cشدهٔ هم\u200Cسطحِ فایل می\u200Cسازد و آرماتورش را به طراحیِ ایتبس می\u200Cسپارد.</summary>
    FrameSec PickRound(Column c, List<string> notes)
    {
        bool same(FrameSec f) => f.Round && Math.Abs(f.Width - c.B) <= 0.011;
        // Same diameter within 0.011; a designed circle is preferred over one that is not in
        // design mode.
        var found = Frames.Where(f => same(f) && f.Designed).FirstOrDefault()
                    ?? Frames.Where(same).FirstOrDefault();
        if (found != null) return found;
        // خود ساختن
        var donor = ColumnCandidates.Where(f => f.Designed)
                        .OrderBy(f => Math.Abs(f.Width * f.Depth - Math.PI * c.B * c.B / 4)).FirstOrDefault()
                    ?? ColumnCandidates.FirstOrDefault();
        if (Sap == null || donor == null) return null;
        // The new section is named from the diameter in centimetres, e.g. "CD60" for 0.60; a later
        // call with the same diameter finds it in Frames.
        string name = "CD" + (c.B * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        if (Sap.PropFrame.SetCircle(name, donor.Material, c.B, -1, "", "") != 0)
        {
            notes.Add($"⚠ {c.Label}: مقطعِ دایره\u200Cایِ «{name}» در ایتبس ساخته نشد — این ستون ساخته نشد.");
            return null;
        }
        string d2 = "", cov = "", core = "", l3 = "";
        int shape = 0, nb = 0, nr = 0, ntb = 0, nl = 0, ag = 0, ac = 0; double cc = 0.04, bs = 0.15;
        bool prog = true;
        // Copies the donor's reinforcement settings. If this call fails, cover and tie spacing
        // keep the 0.04 and 0.15 defaults set above and the string settings stay empty.
        Sap.PropFrame.GetRebarColumn(donor.Name, ref cov, ref core, ref shape, ref nb, ref cc, ref nr, ref ntb, ref nl, ref d2, ref l3, ref bs, ref ag, ref ac, ref prog);
        // Worked case: diameter 0.60 and cover 0.04 give 0.60 − 0.08 − 0.03 = 0.49, then
        // ⌈π·0.49/0.15⌉ = ⌈10.26⌉ = 11 bars, above the floor of 6.
        double rr = Math.Max(0.1, c.B - 2 * cc - 0.030);   // قطرِ میلگردِ پیشنهادی ۳۰ میلیمتر
        int bars = Math.Max(6, (int)Math.Ceiling(Math.PI * rr / 0.15));   // فاصلهٔ میلگردها حدوداً ۱۵ سانت
        // Pattern 2 makes the layout circular, to match how Read counts bars. The final true flag
        // sets the section to be designed, so the bar count only sets the layout.
        Sap.PropFrame.SetRebarColumn(name, cov, core, 2, nb > 0 ? nb : 1, cc, bars, 0, 0, d2, l3, bs, 0, 0, true);
        var f = new FrameSec { Name = name, Material = donor.Material, Depth = c.B, Width = c.B, Kind = "column", Designed = true, Bars = bars, Round = true };
        Frames.Add(f);
        notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "ستونِ دایره\u200Cای Ø{0:0} سانت: مقطعِ «{1}» در فایلِ نمونه نبود و ساخته شد — مصالحِ «{2}»، پوشش و میلگردِ «{3}»، {4} میلگردِ دورتادور، آرماتور را ایتبس طراحی می\u200Cکند.", c.B * 100, name, donor.Material, donor.Name, bars));
        return f;
    }

    /// <summary>
    /// تیر: مقطعی با عرضِ ≤ عرضِ ستون و عمقِ ≥ ارتفاعِ توصیهٔ تیر (که از دهانه می\u200Cآید). اگر نبود، کوچک\u200Cترین مقطعِ با عمقِ کافی
    /// و در غیرِ این صورت عمیق\u200Cترین مقطع — با هشدار.
    /// </summary>
    public FrameSec PickBeam(Beam b, double minDepth, double maxWidth, List<string> notes)
    {
        // Returns null only when there are no beam candidates; past that point some section is
        // always returned.
        var cands = BeamCandidates.ToList();
        if (cands.Count == 0) return null;
        // A maxWidth of zero or less switches the width limit off. Example: minDepth 0.50 and
        // maxWidth 0.40 take the smallest-area section that is at least 0.50 deep and at most 0.40
        // wide.
        var ok = cands.Where(f => f.Depth >= minDepth - 1e-6 && (maxWidth <= 0 || f.Width <= maxWidth + 1e-6))
                      .OrderBy(f => f.Width * f.Depth).FirstOrDefault();  // کوچک\u200Cترین سطحِ مقطعِ مجاز
        if (ok != null) return ok;
        // بدونِ قیدِ عرض
        ok = cands.Where(f => f.Depth >= minDepth - 1e-6).OrderBy(f => f.Width * f.Depth).FirstOrDefault();
        if (ok != null) { notes.Add(b.Label + ": مقطعی با عرضِ ≤ عرضِ ستون و ارتفاعِ کافی نبود — «" + ok.Name + "» پهن\u200Cتر از ستون است."); return ok; }
        // The last resort ignores minDepth and takes the deepest section, noting the required
        // depth in centimetres.
        var deep = cands.OrderByDescending(f => f.Depth).First();
        notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: ارتفاعِ لازم {1:0} سانت (مبحث ۹ جدول ۹-۱۱-۱ و بند ۹-۱۱-۲-۶-۲) — عمیق\u200Cترین مقطعِ فایل «{2}» است.", b.Label, minDepth * 100, deep.Name));
        return deep;
    }

    /// <summary>دیوار: کوچک\u200Cترین دیوارِ موجود با ضخامتِ ≥ مقدار؛ و در نبودن، ضخیم\u200Cترین.</summary>
    public AreaProp PickWall(double t)
    {
        // Returns null when the model has no wall property, so the caller must handle that case.
        var w = Areas.Where(a => a.Kind == "wall").ToList();
        if (w.Count == 0) return null;
        // The 0.011 tolerance lets a 0.24 wall satisfy a request for 0.25. Thicknesses 0.20, 0.30
        // and 0.35 give 0.30 for a request of 0.25; with only 0.20 present, 0.20 is returned as
        // the thickest.
        return w.Where(a => a.Thickness >= t - 0.011).OrderBy(a => a.Thickness).FirstOrDefault()
               ?? w.OrderByDescending(a => a.Thickness).First();
    }

    /// <summary>
    /// سقف با در نظر گرفتنِ «ارتفاعِ کلِ» سقف (دال + قطعاتِ یک\u200Cطرفه + کلاهک) در مقابل فاصلهٔ تیرها.
    /// سیستم‌ها: <c>ribbed</c> = رایج\u200Cترین (بلوک + رویه، ≈ span/18.5)، <c>solid</c> = دالِ بتنیِ پُر (span/24)،
    /// <c>waffle</c>/<c>waffle1Way</c> = وافل (span/18.5) و <c>joistDouble</c>/<c>joistSingle</c> = تیرچهٔ بتنی (span/18.5).
    /// </summary>
    public AreaProp PickSlab(string wanted, string system, double span, List<string> notes)
    {
        // ۱) نامِ صریحِ کاربر
        if (!string.IsNullOrWhiteSpace(wanted))
        {
            // An explicit name bypasses the system and span checks entirely, including the
            // membrane exclusion, as long as it is not a wall.
            var byName = Areas.FirstOrDefault(a => a.Kind != "wall" && string.Equals(a.Name, wanted.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byName != null) return byName;
        }
        // سقفِ غشایی کنار گذاشته می\u200Cشود.
        var pool = Areas.Where(a => a.Kind != "wall" && !a.Membrane).ToList();
        List<AreaProp> fam;
        double need;
        switch (system)
        {
            case "waffle":                  // دوطرفه: ایتبس SlabType.Waffle
                fam = pool.Where(a => a.SubType == "Waffle").ToList();
                need = span / 18.5;
                break;
            case "waffle1Way":              // وافل با ریبِ یک\u200Cطرفه: SlabType.Ribbed
                fam = pool.Where(a => a.Kind == "slab" && a.SubType == "Ribbed").ToList();
                need = span / 18.5;
                // در قالب چنین مقطعی نبود → یکی ساخته می\u200Cشود.
                if (fam.Count == 0 && Sap != null)
                {
                    // Rounds the required depth up to the next 0.05 and clamps it to 0.25–0.40. A
                    // span of 6 gives need ≈ 0.324, then ⌈6.49⌉/20 = 0.35, and the section is
                    // named "Waffle1W35".
                    double wrh = Math.Max(0.25, Math.Min(0.40, Math.Ceiling(need * 20) / 20));
                    string wn = "Waffle1W" + (wrh * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    // The material comes from the first column candidate or any frame, and the
                    // fixed name "C25" is used only when neither supplies one.
                    var donor = ColumnCandidates.FirstOrDefault() ?? Frames.FirstOrDefault();
                    string wmat = donor != null && !string.IsNullOrEmpty(donor.Material) ? donor.Material : "C25";
                    if (Sap.PropArea.SetSlab(wn, eSlabType.Ribbed, eShellType.ShellThin, wmat, 0.07, -1, "", "") == 0)
                    {
                        Sap.PropArea.SetSlabRibbed(wn, wrh, 0.07, 0.14, 0.10, 0.60, 1);
                        // Of the ten area modifiers, only the fourth to sixth are reduced to 0.25;
                        // the rest stay at 1.
                        double[] sm = { 1, 1, 1, .25, .25, .25, 1, 1, 1, 1 };
                        Sap.PropArea.SetModifiers(wn, ref sm);
                        // RibWidth 0.12 matches no value passed to SetSlabRibbed above. The new
                        // section is added to Areas, so a later waffle1Way request finds it and
                        // nothing is created twice.
                        var wa = new AreaProp { Name = wn, Kind = "slab", SubType = "Ribbed", Thickness = wrh, RibWidth = 0.12 };
                        Areas.Add(wa); fam.Add(wa);
                        notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "وافل یک\u200Cطرفه: مقطع «{0}» (Ribbed، ارتفاع {1:0} سانت، دال رویه ۷ سانت، فاصله ریب ۶۰ سانت) در قالب نبود و خودکار در ایتبس ساخته شد.", wn, wrh * 100));
                    }
                }
                break;
            case "solid":                   // دالِ دوطرفهٔ پُر
                fam = pool.Where(a => a.Kind == "slab" && a.SubType == "Slab").ToList();
                need = span / 24.0;
                break;
            default:                        // عرشه یا دالِ ریب\u200Cدار
                // Decks and ribbed slabs form one group, split by RibWidth at 0.15. If the
                // requested side of the split is empty, the whole group is used.
                var deck = pool.Where(a => a.Kind == "deck" || a.SubType == "Ribbed").ToList();
                // «دالِ یک\u200Cطرفه»: تیرچهٔ بتنی (RibWidth ≥ ۱۵) — وگرنه ریبِ وافل هم در این گروه می\u200Cافتاد.
                fam = system == "joistDouble" ? deck.Where(a => a.RibWidth >= 0.15).ToList()
                    : deck.Where(a => a.RibWidth < 0.15).ToList();
                if (fam.Count == 0) fam = deck;
                need = span / 18.5;
                break;
        }
        // With no matching family, the first non-membrane floor is returned, which is null if the
        // pool is empty.
        if (fam.Count == 0)
        {
            notes.Add($"در قالب سقفی از نوعِ «{system}» نبود — اولین سقفِ موجود گذاشته شد.");
            return pool.FirstOrDefault();
        }
        // Thinnest member that reaches the required depth within 0.005. For a ribbed 6 m span,
        // need is 0.324, so 0.32 passes and 0.35 is chosen only if nothing between them exists.
        var ok = fam.Where(a => a.Thickness >= need - 0.005).OrderBy(a => a.Thickness).FirstOrDefault();
        if (ok == null)
        {
            ok = fam.OrderByDescending(a => a.Thickness).First();
            notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "سقف: دهانهٔ {0:0.0} متر ارتفاعِ ≥ {1:0} سانت می\u200Cخواهد؛ بلندترینِ قالب «{2}» ({3:0} سانت) گذاشته شد.", span, need * 100, ok.Name, ok.Thickness * 100));
        }
        else notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "سقف: «{0}» (ارتفاعِ کل {1:0} سانت) برای دهانهٔ {2:0.0} متر (حداقل {3:0} سانت).", ok.Name, ok.Thickness * 100, span, need * 100));
        return ok;
    }

    /// <summary>
    /// الگوِ بار برای هر نقشِ معنایی — کشفِ معنایی اولویت را دارد و کشف از روی نوع فقط پشتیبان است.
    /// اگر الگو اصلاً نباشد ساخته می\u200Cشود و در ترکیب\u200Cها و منبعِ جرم نمی\u200Cآید — پس این موضوع را در هشدار بی\u200Cپرده می\u200Cگوییم.
    /// </summary>
    public string Pattern(cSapModel sap, string role, double value, List<string> notes)
    {
        // Sem roles are tried in the listed order and the first role with any pattern wins; an
        // unknown role code leaves baton null.
        if (Sem != null)
        {
            string Hit(params string[] rs)
                => rs.Select(r => Sem.WithRole(r).Select(p => p.Name).FirstOrDefault()).FirstOrDefault(x => x != null);
            string baton = null;
            switch (role)
            {
                case "SD": case "D":
                    baton = Hit("superDead", "dead"); break;
                case "PART":
                    baton = Hit("partition", "liveHalf", "liveFull"); break;
                case "LR": case "L":
                    // Role values below 5 prefer the half live-load role and larger ones the full
                    // role; both lists fall back to the other live roles.
                    baton = value < 4.999999 ? Hit("liveHalf", "liveFull", "liveNonReducible") : Hit("liveFull", "liveNonReducible", "liveHalf"); break;
                case "LP":
                    baton = Hit("liveNonReducible", "liveFull"); break;
                case "LROOF": baton = Hit("roofLive"); break;
                case "S": baton = Hit("snow"); break;
                case "MASS": baton = Hit("mass"); break;
                case "H": baton = Hit("earthPressure"); break;
            }
            if (baton != null) return baton;
        }
        return PatternByType(sap, role, notes);
    }

    /// <summary>الگوی بار را از روی نوع (و گاهی نام) در فایل می\u200Cجوید؛ اگر نبود، آن را می\u200Cسازد و با هشدار خبر می\u200Cدهد.</summary>
    string PatternByType(cSapModel sap, string role, List<string> notes)
    {
        // Returns the first pattern of the given type; when a hint is passed, the name must also
        // contain it.
        string Find(eLoadPatternType type, string hint = null)
            => Patterns.Where(p => p.Value == type && (hint == null || p.Key.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)).Select(p => p.Key).FirstOrDefault();
        string name = null; eLoadPatternType want = eLoadPatternType.Dead; string create = role;
        switch (role)
        {
            case "SD":
                name = Find(eLoadPatternType.SuperDead) ?? Find(eLoadPatternType.Dead);
                want = eLoadPatternType.SuperDead; create = "SDEAD";
                break;
            case "D":
                // "D" resolves exactly like "SD": a super-dead pattern is tried before a plain
                // dead one, and SDEAD is created if neither exists.
                name = Find(eLoadPatternType.SuperDead) ?? Find(eLoadPatternType.Dead);
                want = eLoadPatternType.SuperDead; create = "SDEAD";
                break;
            case "PART":
                name = Patterns.Keys.FirstOrDefault(k => k.IndexOf("PART", StringComparison.OrdinalIgnoreCase) >= 0);
                want = eLoadPatternType.Live; create = "PART";
                break;
            case "LR":
                name = Find(eLoadPatternType.ReduceLive) ?? Find(eLoadPatternType.Live);
                want = eLoadPatternType.ReduceLive; create = "LRED";
                break;
            case "L":
                // Plain live patterns exclude any name containing "PART", so a partition pattern
                // is not picked as the main live load.
                name = Patterns.Where(p => p.Value == eLoadPatternType.Live && p.Key.IndexOf("PART", StringComparison.OrdinalIgnoreCase) < 0).Select(p => p.Key).FirstOrDefault();
                want = eLoadPatternType.Live; create = "LIVE";
                break;
            case "LROOF":
                name = Find(eLoadPatternType.Rooflive);
                want = eLoadPatternType.Rooflive; create = "LROOF";
                break;
            case "S":
                name = Find(eLoadPatternType.Snow);
                want = eLoadPatternType.Snow; create = "SNOW";
                break;
            case "MASS":
                name = Patterns.Keys.FirstOrDefault(k => k.IndexOf("MASS", StringComparison.OrdinalIgnoreCase) >= 0);
                want = eLoadPatternType.Other; create = "MASS";
                break;
            case "H":
                // An exact "H" name wins over any pattern typed as horizontal earth pressure.
                name = Patterns.Keys.FirstOrDefault(k => string.Equals(k, "H", StringComparison.OrdinalIgnoreCase)) ?? Find(eLoadPatternType.HorizontalEarthPressure);
                want = eLoadPatternType.Other; create = "H";
                break;
        }
        if (name != null)
        {
            notes.Add($"الگوی بار برای نقشِ «{role}» از محتوا شناخته نشد؛ «{name}» از روی نوع{(role == "PART" || role == "MASS" ? " و نام" : "")} انتخاب شد.");
            return name;
        }
        // Added with a self-weight multiplier of zero. Patterns is updated only when the add
        // succeeds, so later calls for the same role find it by type or name.
        if (sap.LoadPatterns.Add(create, want, 0, true) == 0)
        {
            Patterns[create] = want;
            notes.Add($"الگوی بارِ «{create}» در فایل نبود و ساخته شد — در ترکیب\u200Cها و منبعِ جرمِ قالب نیست؛ آن\u200Cها را کامل کنید" + (role == "MASS" ? " (این الگو فقط جرم است، نه طراحی)." : "."));
        }
        // The created name is returned whether or not Add reported success.
        return create;
    }
}
