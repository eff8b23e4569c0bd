/*
 * Designs the special boundary elements of every pier, then draws four sheets side by side from
 * left to right and fills the schedule and checks tables. Draw first runs Design once per pier.
 * The resulting PierDesign lists feed the elevations, the schedule rows and the checks, and
 * Schedule must run before the W-04 sheet is drawn. Sheet calls each content drawer with an inner
 * top-left corner, frames what it returns and hands back the next sheet's left edge. Members, set
 * by the caller, takes precedence over the model's own plan walls, and WallData.Seismic picks each
 * pier's wall class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;

public class WallSheetOptions
{
    /// <summary>
    /// Cover sets the tie dimensions and the inset of the tie outlines on the sections. FoundDepth
    /// is the drawn footing depth below each pier. Ie, CdX and CdY scale the displacements in the
    /// displacement method.
    /// </summary>
    public double Cover = 25, Fc = 25, Fy = 400, FoundDepth = 1000, Ie = 1, CdX = 4.5, CdY = 4.5;
    public string Project = "", Designer = "", Date = "";
    /// <summary>auto, disp, none or all: how the stories that need special boundary elements are found.</summary>
    public string SpecialMode = "auto";
}

/// <summary>The boundary-element design of one pier; Special and Sigma follow Pier.Stories.</summary>
public class PierDesign
{
    public WallPier Pier;
    /// <summary>
    /// Special and Sigma hold one entry per pier story in the same order as Pier.Stories, so index
    /// i of each refers to the same story.
    /// </summary>
    public List<bool> Special = new List<bool>();
    public List<double> Sigma = new List<double>();
    /// <summary>
    /// C is the neutral-axis depth at the base section, or 0 when the base has no forces or no
    /// section.
    /// </summary>
    public double CritHeight, DispC, DispCLim, DeltaU, Lw, Tw, C;
    public string CritSource = "lw", SpecialSource = "", DispNote = "";
    public bool DispUsed, HasForces, Ordinary, AlongX = true;
}

public class WallSheetResult
{
    public int Elevations, Sections, Sheets;
    /// <summary>Pier, stories, section, boundary bars, web bars (each leg), ties / horizontal.</summary>
    public List<string[]> Schedule = new List<string[]>();
    /// <summary>Section, clause, check, status ("OK" when it holds).</summary>
    public List<string[]> Checks = new List<string[]>();
    public List<PierDesign> Designs = new List<PierDesign>();
}

/// <summary>
/// The shear-wall sheets, in mm: W-01 location plan on the grid, W-02 pier elevations with the
/// special boundary zones and the critical height, W-03 sections, W-04 schedule and the
/// Mabhas 9 checks. Boundary elements follow 9-20-7-4 (stress or displacement method).
/// </summary>
public static class WallSheets
{
    public static string Version = "";
    /// <summary>Walls and columns of the plan, read by the caller.</summary>
    public static PlanModelData Members = new PlanModelData();

    const double H = 250;   // text height (2.5 mm at 1:100)
    static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    public static WallSheetResult Draw(ControlContext ctx, WallModel model, List<GridLine> grids, WallSheetOptions opt)
    {
        var result = new WallSheetResult();
        foreach (WallPier pier in model.Piers.Where(p => p.Stories.Count > 0))
            result.Designs.Add(Design(model, pier, opt));
        TitleBlock.Drawn.Add("SHEAR WALL DRAWINGS");
        ICad cad = ctx.Cad;
        // x is the left edge of the next sheet, advanced past each sheet in turn.
        double x = 0;
        x = Sheet(ctx, model, opt, "W-01", "SHEAR WALL LOCATION PLAN", x, (left, top) => Plan(ctx, model, grids, left, top));
        x = Sheet(ctx, model, opt, "W-02", "SHEAR WALL ELEVATIONS", x, (left, top) => Elevations(cad, model, result, opt, left, top));
        // Only sections that some pier story names and that exist in the model are drawn on W-03.
        var used = model.Piers.SelectMany(p => p.Stories).Select(s => s.Section).Where(model.Sections.ContainsKey)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        x = Sheet(ctx, model, opt, "W-03", "SHEAR WALL SECTIONS", x, (left, top) => Sections(cad, model, used, result, opt, left, top));
        // Fills result.Schedule and result.Checks, which the W-04 content reads when Sheet calls
        // it.
        Schedule(model, result, opt);
        Sheet(ctx, model, opt, "W-04", "SHEAR WALL SCHEDULE AND CHECKS", x, (left, top) => Tables(cad, result, left, top));
        result.Elevations = result.Designs.Count;
        result.Sections = used.Count;
        result.Sheets = 4;
        return result;
    }

    /// <summary>The location plan alone, for piers whose reinforcement the model does not give.</summary>
    public static void PlanOnly(ControlContext ctx, WallModel m, List<GridLine> grids, WallSheetOptions opt)
    {
        TitleBlock.Drawn.Add("SHEAR WALL LOCATION PLAN");
        Sheet(ctx, m, opt, "W-01", "SHEAR WALL LOCATION PLAN", 0, (left, top) => Plan(ctx, m, grids, left, top));
    }

    // ------------------------------------------------------------------ design

    static PierDesign Design(WallModel model, WallPier pier, WallSheetOptions opt)
    {
        var d = new PierDesign { Pier = pier };
        PierStory first = pier.Stories[0];
        // The legs of the pier at its base story come from Members when that has walls, otherwise
        // from the model's plan.
        var legs = (Members.Walls.Count > 0 ? Members : model.Plan).Walls
            .Where(w => w.Pier.Equals(pier.Label, StringComparison.OrdinalIgnoreCase) && w.Story.Equals(first.Story.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        PlanWall longest = legs.OrderByDescending(w => w.Length).FirstOrDefault();
        // The longest leg decides the direction, and with it which seismic wall class and which Cd
        // and displacement component apply.
        if (longest != null) d.AlongX = Math.Abs(longest.X2 - longest.X1) >= Math.Abs(longest.Y2 - longest.Y1);
        // With no seismic system set, every wall is treated as special.
        FrameClass wallClass = WallData.Seismic == null ? FrameClass.Special : d.AlongX ? WallData.Seismic.WallX : WallData.Seismic.WallY;
        // Relies on the FrameClass values being ordered, so anything below Intermediate counts as
        // ordinary.
        d.Ordinary = wallClass < FrameClass.Intermediate;

        WallSection baseSec;
        model.Sections.TryGetValue(first.Section ?? "", out baseSec);
        // The base story's section gives length and thickness when it is known. Otherwise the legs
        // do, with 200 as the thickness when there are no legs.
        d.Lw = baseSec != null ? baseSec.Length : legs.Sum(w => w.Length);
        d.Tw = baseSec != null ? baseSec.Thickness : legs.Select(w => w.T).DefaultIfEmpty(200).Max();
        // hw is the height from the pier's lowest story bottom to its highest story top.
        double bottom = first.Story.Bottom, hw = pier.Stories.Last().Story.Top - bottom;

        PierForce baseForce;
        d.HasForces = model.Forces.TryGetValue(pier.Label + "|" + first.Story.Name, out baseForce);
        d.CritHeight = d.Lw;
        // The critical height is the larger of Lw and Mu/(4Vu) at the base. For example, Mu/(4Vu)
        // coming to 6000 against Lw 4000 gives 6000, marked "Mu/4Vu".
        if (d.HasForces && baseForce.Vu > 0 && baseForce.Mu / (4 * baseForce.Vu) > d.Lw)
        {
            d.CritHeight = baseForce.Mu / (4 * baseForce.Vu);
            d.CritSource = "Mu/4Vu";
        }
        if (d.HasForces && baseSec != null) d.C = NeutralAxis(baseSec, baseForce.Pu, opt.Fc, opt.Fy);

        foreach (PierStory s in pier.Stories)
        {
            PierForce f;
            double sigma = 0;
            // σ = P/A + M·(lw/2)/I with I = tw·lw³/12. For lw 4000 and tw 300, A = 1.2e6 and I =
            // 1.6e12, so Pu 2.4e6 and Mu 1.6e9 give 2 + 2 = 4. A story without forces gets 0.
            if (model.Forces.TryGetValue(pier.Label + "|" + s.Story.Name, out f) && d.Lw > 0 && d.Tw > 0)
                sigma = f.Pu / (d.Lw * d.Tw) + f.Mu * (d.Lw / 2) / (d.Tw * Math.Pow(d.Lw, 3) / 12);
            d.Sigma.Add(sigma);
        }
        // A story counts as tied when its section exists and has at least one boundary shape.
        Func<PierStory, bool> tied = s => model.Sections.TryGetValue(s.Section ?? "", out WallSection sec) && sec.Boundaries.Any();

        string mode = opt.SpecialMode;
        // Ordinary walls never get special elements, whatever the form's mode.
        if (d.Ordinary) { d.SpecialSource = "ORDINARY WALL 9-20-4-1"; foreach (var s in pier.Stories) d.Special.Add(false); return d; }
        if (mode == "none" || mode == "all")
        {
            d.SpecialSource = "FORM: " + mode.ToUpperInvariant();
            // "none" marks every story false; "all" marks only the stories whose section has a
            // tied boundary.
            foreach (var s in pier.Stories) d.Special.Add(mode == "all" && tied(s));
            return d;
        }
        if (mode == "disp")
        {
            double[] top, below = new double[2];
            string topStory = pier.Stories.Last().Story.Name;
            // Model.Stories runs bottom up, so this is the highest story ending at or just below
            // the pier base (1 mm of tolerance). Without one, the base displacement stays 0.
            WallStory under = model.Stories.LastOrDefault(st => st.Top <= bottom + 1);
            // Each unmet condition leaves a note and falls through to the stress method below.
            if (!d.HasForces) d.DispNote = "NO SAVED FORCES";
            else if (baseSec == null) d.DispNote = "NO SECTION AT BASE";
            else if (hw / d.Lw < 2) d.DispNote = "hwcs/lw = " + (hw / d.Lw).ToString("0.00", CI) + " < 2";
            else if (!model.StoryDisp.TryGetValue(topStory, out top) || (under != null && !model.StoryDisp.TryGetValue(under.Name, out below)))
                d.DispNote = "NO DISPLACEMENT OF THE SEISMIC CASES";
            else
            {
                int k = d.AlongX ? 0 : 1;
                // δu is the inter-level drift from the pier base to its top story along the pier's
                // axis, scaled by Cd/Ie.
                d.DeltaU = (d.AlongX ? opt.CdX : opt.CdY) * Math.Abs(top[k] - below[k]) / opt.Ie;
                d.DispC = d.C;
                // The limit is c = lw/(600·1.5·δu/hw). For lw 4000, hw 30000 and δu 150, that is
                // 4000/4.5 ≈ 889, so a c of 900 or more makes the stories special.
                d.DispCLim = d.DeltaU > 0 ? d.Lw / (600 * 1.5 * d.DeltaU / hw) : double.MaxValue;
                d.DispUsed = true;
                d.SpecialSource = "DISPLACEMENT 9-20-7-4-2";
                // Only stories whose bottom lies below the critical height above the pier base are
                // marked special.
                foreach (var s in pier.Stories) d.Special.Add(d.DispC >= d.DispCLim && s.Story.Bottom - bottom < d.CritHeight);
                return d;
            }
        }
        if (d.HasForces)
        {
            // Special where σ > 0.2f'c; once begun it goes on up while σ stays at 0.15f'c or more.
            d.SpecialSource = "STRESS 9-20-7-4-3";
            bool on = false;
            // With f'c 25 the limits are 5 and 3.75. σ values of 6, 4, 3 give special, special,
            // not special; values of 4, 6 give not special, special.
            foreach (double sigma in d.Sigma) { on = sigma > 0.2 * opt.Fc || (on && sigma >= 0.15 * opt.Fc); d.Special.Add(on); }
        }
        else
        {
            // Without forces, the "auto" mode falls back to the model's tied boundaries.
            d.SpecialSource = "NO SAVED FORCES - TIED BOUNDARIES TAKEN AS SPECIAL";
            foreach (var s in pier.Stories) d.Special.Add(tied(s));
        }
        return d;
    }

    /// <summary>
    /// Depth of the neutral axis under Pu at nominal strength, from the compressed end of the
    /// section (the larger of its two ends): stress block 0.85f'c·β1c over the wall thickness,
    /// bars at Es·0.003(c - d)/c within ±fy.
    /// </summary>
    static double NeutralAxis(WallSection sec, double pu, double fc, double fy)
    {
        // Bar depths are measured from the section's smallest U, so the left end is at depth 0 and
        // the right end at lw.
        double lw = sec.Length, tw = sec.Thickness, u0 = sec.Shapes.Min(s => s.MinU);
        // β1 is 0.85 up to f'c 28 and falls 0.05 per 7 above that, stopping at 0.65 (0.80 at 35,
        // 0.65 from 56 on).
        double beta = Math.Max(0.65, Math.Min(0.85, 0.85 - 0.05 * (fc - 28) / 7));
        double best = 0;
        foreach (bool fromLeft in new[] { true, false })
        {
            Func<double, double> net = c =>
            {
                // Compression is positive; the stress block is capped at the full wall length.
                double force = 0.85 * fc * Math.Min(beta * c, lw) * tw;
                foreach (WallBar b in sec.Bars)
                {
                    double depth = fromLeft ? b.U - u0 : lw - (b.U - u0);
                    // Strain 0.003(c − d)/c times Es = 200000, clamped to ±fy: positive for bars
                    // inside the compressed depth, negative beyond it.
                    double fs = Math.Max(-fy, Math.Min(fy, 200000 * 0.003 * (c - depth) / c));
                    force += Math.PI * b.Dia * b.Dia / 4 * fs;
                }
                return force - pu;
            };
            // Bisection between 1 and 3·lw: net grows with c, so a positive value means c is too
            // deep. One hundred halvings narrow the bracket far below a millimetre.
            double lo = 1, hi = 3 * lw;
            for (int i = 0; i < 100; i++) { double mid = (lo + hi) / 2; if (net(mid) > 0) hi = mid; else lo = mid; }
            // Compression is tried from each end, and the deeper of the two neutral axes is kept.
            best = Math.Max(best, (lo + hi) / 2);
        }
        return best;
    }

    static void Schedule(WallModel model, WallSheetResult result, WallSheetOptions opt)
    {
        foreach (PierDesign d in result.Designs)
        {
            var stories = d.Pier.Stories;
            for (int i = 0; i < stories.Count;)
            {
                int j = i;
                while (j + 1 < stories.Count && string.Equals(stories[j + 1].Section, stories[i].Section, StringComparison.OrdinalIgnoreCase) && d.Special[j + 1] == d.Special[i]) j++;
                string range = stories[i].Story.Name + (j > i ? " - " + stories[j].Story.Name : "");
                WallSection sec;
                // A section missing from the model gives a row of dashes and no checks.
                if (!model.Sections.TryGetValue(stories[i].Section ?? "", out sec))
                    result.Schedule.Add(new[] { d.Pier.Label, range, stories[i].Section ?? "", "-", "-", "-" });
                else
                {
                    result.Schedule.Add(new[] { d.Pier.Label, range, sec.Name, BoundaryBars(sec), WebBars(sec),
                        TieText(sec, d.Special[i], opt) + " / " + Horizontal(model, d, stories[i], sec, opt) });
                    // All stories in the group share one special flag, so this is that flag.
                    Check(result, d, sec, d.Special.Skip(i).Take(j - i + 1).Any(v => v), opt);
                }
                i = j + 1;
            }
        }
        // One row per section and check.
        var seen = new HashSet<string>();
        // Piers that share a section give identical checks, and only the first copy is kept.
        result.Checks = result.Checks.Where(c => seen.Add(string.Join("|", c))).ToList();
    }

    static void Check(WallSheetResult result, PierDesign d, WallSection sec, bool special, WallSheetOptions opt)
    {
        // ρ is the total bar area over Lw·t. For example, 20 bars of 16 (4021) in 4000×300 gives
        // 0.00335, which passes 0.0025.
        double rho = sec.Bars.Sum(b => Math.PI * b.Dia * b.Dia / 4) / (sec.Length * sec.Thickness);
        double min = d.Ordinary ? 0.0012 : 0.0025;
        result.Checks.Add(new[] { sec.Name, d.Ordinary ? "9-13-6-2" : "9-20-7-3-1", "RHO L = " + rho.ToString("0.0000", CI) + " >= " + min.ToString("0.0000", CI),
            rho >= min ? "OK" : "NOT OK" });
        if (!special) return;
        string clause = d.DispUsed ? "9-20-7-4-2" : "9-20-7-4-3";
        var boundaries = sec.Boundaries.ToList();
        if (boundaries.Count == 0)
        {
            result.Checks.Add(new[] { sec.Name, clause, "SPECIAL BOUNDARY ELEMENT NEEDED", "NO TIED BOUNDARY IN SECTION" });
            return;
        }
        // Without a neutral-axis depth there is nothing to size the boundary from, so only the
        // missing-boundary case is reported.
        if (d.C <= 0) return;
        // The boundary length needed is max(c − 0.1lw, c/2): c 1200 and lw 4000 give max(800, 600)
        // = 800. It is compared with the shortest boundary shape.
        double need = Math.Max(d.C - 0.1 * d.Lw, d.C / 2), have = boundaries.Min(b => b.MaxU - b.MinU);
        result.Checks.Add(new[] { sec.Name, "9-20-7-4-4-A", "BOUNDARY " + Mm(need) + " (c = " + Mm(d.C) + ") " +
            (have >= need ? "<= MODEL " + Mm(have) : "> MODEL " + Mm(have) + ", CARRIED into web"), "OK" });
    }

    static string BoundaryBars(WallSection sec)
    {
        var b = sec.Boundaries.ToList();
        if (b.Count == 0) return "-";
        // One entry per boundary shape: its bar count and largest bar size, joined with " + ".
        return string.Join(" + ", b.Select(s => s.Bars.Count + "%%c" + Mm(s.Bars.Max(x => x.Dia))).ToArray());
    }

    /// <summary>Vertical web bars of one face: diameter and the pitch of the bars along it.</summary>
    static string WebBars(WallSection sec)
    {
        // Bars with V below half the thickness are one face; they are sorted along the wall.
        var face = sec.Web.Bars.Where(b => b.V < sec.Thickness / 2).OrderBy(b => b.U).ToList();
        if (face.Count < 2) return "-";
        // The average pitch is rounded to 5 mm. For example, 13 bars from U 100 to 3700 give
        // 3600/12 = 300.
        double pitch = (face.Last().U - face.First().U) / (face.Count - 1);
        return "%%c" + Mm(face.Min(b => b.Dia)) + "@" + Mm(Math.Round(pitch / 5) * 5);
    }

    /// <summary>Hoops of the boundary zones: in a special zone s ≤ min(b/3, 6db, 150), else min(8db, 200); 25 down.</summary>
    static string TieText(WallSection sec, bool special, WallSheetOptions opt)
    {
        var b = sec.Boundaries.ToList();
        if (b.Count == 0) return "-";
        // The smallest boundary bar sets both the spacing limit and the tie size: 12 for bars of
        // 25 and up, 10 below.
        double db = b.SelectMany(s => s.Bars).Min(x => x.Dia), dt = db >= 25 ? 12 : 10;
        // With t 300 and db 16, a special zone gives min(100, 96, 150) = 96, which rounds down to
        // 75. Other zones give min(128, 200) = 128, which rounds down to 125.
        double s0 = special ? Math.Min(Math.Min(sec.Thickness / 3, 6 * db), 150) : Math.Min(8 * db, 200);
        s0 = Math.Floor(s0 / 25) * 25;
        WallShape one = b[0];
        // Tie size in cm, taken from the first boundary shape less the cover on each side: 600×300
        // with cover 25 gives 55x25.
        return "Tie" + Mm((one.MaxU - one.MinU - 2 * opt.Cover) / 10) + "x" + Mm((one.MaxV - one.MinV - 2 * opt.Cover) / 10) + " %%c" + Mm(dt) + "@" + Mm(s0);
    }

    /// <summary>Horizontal web bars in two curtains: ρt ≥ 0.0025 and ETABS's Av/s, s ≤ 450 (and 3tw for an ordinary wall); 25 down.</summary>
    static string Horizontal(WallModel model, PierDesign d, PierStory s, WallSection sec, WallSheetOptions opt)
    {
        double dt = 10, ab = Math.PI * dt * dt / 4, tw = sec.Thickness;
        // The need is the larger of 0.0025·tw and ETABS's Av/s for this pier story, or the first
        // alone when the summary gave nothing.
        double need = Math.Max(0.0025 * tw, model.ShearAvs.TryGetValue(d.Pier.Label + "|" + s.Story.Name, out double avs) ? avs : 0);
        double sMax = d.Ordinary ? Math.Min(3 * tw, 450) : 450;
        // Two legs of φ10 give 157.1. With tw 300 the need is 0.75, so 209 rounds down to 200; an
        // Av/s of 1.2 gives 131, which rounds down to 125.
        double spacing = Math.Floor(Math.Min(2 * ab / need, sMax) / 25) * 25;
        return "2x%%c" + Mm(dt) + "@" + Mm(spacing);
    }

    // ------------------------------------------------------------------ drawing

    /// <summary>A sheet: its content, then a frame round it with the title strip. Returns the next sheet's left.</summary>
    static double Sheet(ControlContext ctx, WallModel model, WallSheetOptions opt, string code, string title, double left, Func<double, double, double[]> content)
    {
        ICad cad = ctx.Cad;
        double top = 0;
        // Content starts 2H in from the left and 6H below the top, leaving room for the title
        // line.
        double[] box = content(left + 2 * H, top - 6 * H);   // {right, bottom}
        // The frame is at least 60H wide. It reaches 8H below the content to hold the title strip,
        // which sits below the line at bottom + 6H.
        double right = Math.Max(box[0] + 2 * H, left + 60 * H), bottom = box[1] - 8 * H;
        cad.Layer("FORG_SHEET", 7);
        cad.Rectangle(left, bottom, right, top);
        cad.Line(left, bottom + 6 * H, right, bottom + 6 * H);
        cad.Layer("FORG_TEXT", 7);
        cad.Text(code + "  " + title, left + H, top - 2 * H, H * 1.6);
        cad.Text(TitleBlock.Logo + "   PROJECT: " + opt.Project + "   DESIGNER: " + opt.Designer + "   DATE: " +
            (opt.Date.Length > 0 ? opt.Date : DateTime.Now.ToString("yyyy-MM-dd", CI)), left + H, bottom + 4 * H, H);
        cad.Text("f'c = " + Mm(opt.Fc) + " MPa   fy = " + Mm(opt.Fy) + " MPa   COVER " + Mm(opt.Cover) + " mm   Drawing Generated by " +
            TitleBlock.Brand + " wallplan v" + Version, left + H, bottom + 2 * H, H * 0.8);
        // The next sheet starts 10H (2500) right of this frame.
        return right + 10 * H;
    }

    /// <summary>Grid, walls and columns of the lowest story, laid out as GridPlanDrawer lays out the grid at 1:100.</summary>
    static double[] Plan(ControlContext ctx, WallModel model, List<GridLine> grids, double left, double top)
    {
        ICad cad = ctx.Cad;
        // Members is used when it holds any walls or columns; otherwise the model's own plan is
        // used.
        PlanModelData plan = Members.Walls.Count + Members.Columns.Count > 0 ? Members : model.Plan;
        var xs = grids.Where(g => g.AlongX).Select(g => g.Ordinate).ToList();
        var ys = grids.Where(g => !g.AlongX).Select(g => g.Ordinate).ToList();
        // With no grids in one direction, the other direction's ordinates stand in, and 0 is used
        // when there are no grids at all.
        double x0 = xs.Count > 0 ? xs.Min() : ys.DefaultIfEmpty(0).Min(), y1 = ys.Count > 0 ? ys.Max() : xs.DefaultIfEmpty(0).Max();
        // GridPlanDrawer puts the first grid 8 + 4 text heights (2.5 mm at 1:100) right of left and the top one 8 below top.
        double h = 2.5 * 100, dx = left + 12 * h - x0, dy = top - 8 * h - y1;
        double bottom = GridPlanDrawer.Draw(ctx, grids, left, top, 100, 2.5);
        // The story drawn is the lowest story of any pier. Failing that it is the first plan
        // wall's story, and then "".
        string story = model.Piers.SelectMany(p => p.Stories).Select(s => s.Story).OrderBy(s => s.Bottom).Select(s => s.Name).FirstOrDefault()
            ?? plan.Walls.Select(w => w.Story).FirstOrDefault() ?? "";
        PlanWalls.DrawStory(cad, plan, story, 1, dx, dy, true);
        PlanWalls.DrawLabels(cad, plan, story, 1, dx, dy, H, "Standard");
        double right = left + 30 * H;
        foreach (PlanWall w in plan.WallsOf(story)) { right = Math.Max(right, Math.Max(w.X1, w.X2) + dx); bottom = Math.Min(bottom, Math.Min(w.Y1, w.Y2) + dy - 4 * H); }
        // The sheet reaches past the last X grid by the same 12h margin as on the left.
        right = Math.Max(right, xs.Count > 0 ? xs.Max() + dx + 12 * h : right);
        return new[] { right, Math.Min(bottom, top - 20 * H) };
    }

    static double[] Elevations(ICad cad, WallModel model, WallSheetResult result, WallSheetOptions opt, double left, double top)
    {
        double x = left + 6 * H, right = x, bottom = top;
        // Every pier shares one datum set by the highest story top, so story levels line up across
        // the elevations.
        double zTop = result.Designs.Select(d => d.Pier.Stories.Last().Story.Top).DefaultIfEmpty(0).Max();
        foreach (PierDesign d in result.Designs)
        {
            // Elevations are drawn at full scale in mm, and a pier narrower than 1000 is drawn
            // 1000 wide.
            double lw = Math.Max(d.Lw, 1000), y0 = top - 4 * H - zTop;
            for (int i = 0; i < d.Pier.Stories.Count; i++)
            {
                PierStory s = d.Pier.Stories[i];
                double yb = y0 + s.Story.Bottom, yt = y0 + s.Story.Top;
                cad.Layer("FORG_WALL", 2);
                cad.Rectangle(x, yb, x + lw, yt);
                WallSection sec;
                if (model.Sections.TryGetValue(s.Section ?? "", out sec))
                    foreach (WallShape b in sec.Boundaries)
                    {
                        cad.Layer(d.Special[i] ? "FORG_BOUNDARY_SPECIAL" : "FORG_BOUNDARY", d.Special[i] ? 1 : 3);
                        double bx1 = x + b.MinU, bx2 = x + b.MaxU;
                        cad.Rectangle(bx1, yb, bx2, yt);
                        // Special zones are hatched with a horizontal line every 200 mm.
                        if (d.Special[i]) for (double hy = yb + 200; hy < yt; hy += 200) cad.Line(bx1, hy, bx2, hy);
                    }
                cad.Layer("FORG_TEXT", 7);
                cad.Text(s.Story.Name + "  " + (s.Section ?? "") + (d.Special[i] ? "  SPECIAL B.E." : ""), x + lw + H, (yb + yt) / 2, H * 0.8);
            }
            double baseY = y0 + d.Pier.Stories[0].Story.Bottom;
            cad.Layer("FORG_LEVEL", 8);
            // The critical height is measured up from the pier's base story bottom.
            cad.Line(x - 2 * H, baseY + d.CritHeight, x + lw + 2 * H, baseY + d.CritHeight);
            cad.Layer("FORG_TEXT", 7);
            cad.Text("CRITICAL HEIGHT " + (d.CritHeight / 1000).ToString("0.00", CI) + " m (" + d.CritSource + ")", x, baseY + d.CritHeight + H * 0.4, H * 0.8);
            cad.Layer("FORG_FOOTING", 8);
            cad.Rectangle(x - 4 * H, baseY - opt.FoundDepth, x + lw + 4 * H, baseY);
            cad.Layer("FORG_TEXT", 7);
            cad.Text("PIER " + d.Pier.Label + (d.Ordinary ? " (ORDINARY)" : ""), x, y0 + zTop + H, H * 1.4);
            cad.Text(d.SpecialSource, x, baseY - opt.FoundDepth - 2 * H, H * 0.8);
            right = Math.Max(right, x + lw + 24 * H);
            bottom = Math.Min(bottom, baseY - opt.FoundDepth - 4 * H);
            // Piers are placed side by side with a 30H gap.
            x += lw + 30 * H;
        }
        return new[] { right, bottom };
    }

    static double[] Sections(ICad cad, WallModel model, List<string> used, WallSheetResult result, WallSheetOptions opt, double left, double top)
    {
        double y = top - 2 * H, right = left + 40 * H;
        foreach (string name in used)
        {
            WallSection sec = model.Sections[name];
            // Each section is drawn below the previous one, with yb as its local origin under the
            // title line.
            double t = sec.Thickness, yb = y - t - 2 * H;
            foreach (WallShape s in sec.Shapes)
            {
                cad.Layer("FORG_WALL", 2);
                cad.Polyline(s.Poly.SelectMany(p => new[] { left + p[0], yb + p[1] }).ToArray(), true);
                cad.Layer("FORG_BAR", 1);
                foreach (WallBar b in s.Bars) cad.Circle(left + b.U, yb + b.V, b.Dia / 2);
            }
            cad.Layer("FORG_TIE", 4);
            foreach (WallShape b in sec.Boundaries)
                cad.Rectangle(left + b.MinU + opt.Cover, yb + b.MinV + opt.Cover, left + b.MaxU - opt.Cover, yb + b.MaxV - opt.Cover);
            cad.Layer("FORG_TEXT", 7);
            // Sizes in the label are in cm.
            cad.Text("SECTION " + name + "   " + Mm(sec.Length / 10) + "x" + Mm(t / 10) + " cm   " + sec.Bars.Count() + " BARS", left, y, H);
            right = Math.Max(right, left + sec.Length + 2 * H);
            y = yb - 4 * H;
        }
        return new[] { right, y };
    }

    static double[] Tables(ICad cad, WallSheetResult result, double left, double top)
    {
        // The schedule table comes first, and the checks table starts 3H below where it ends.
        double y = SheetTable.Draw(cad, new[] { "PIER", "STORIES", "SECTION", "BOUNDARY", "WEB (EACH FACE)", "TIES / HORIZONTAL" },
            new[] { 5.0, 12, 16, 12, 10, 24 }, result.Schedule, left, top, H);
        // A check that does not hold is written in red.
        y = SheetTable.Draw(cad, new[] { "SECTION", "CLAUSE", "CHECK", "STATUS" }, new[] { 16.0, 10, 44, 18 }, result.Checks, left, y - 3 * H, H,
            c => c[3] != "OK");
        return new[] { left + 80 * H, y };
    }

    /// <summary>
    /// Rounds to a whole number and writes it in invariant culture; it also writes MPa and cm
    /// values.
    /// </summary>
    static string Mm(double v) { return Math.Round(v).ToString("0", CI); }
}
