/*
 * Turns SAFE strip design results into plan rebar. Build resets the shared static lists, then
 * gives each foundation panel a continuous top and bottom mesh (CONT) in both directions, plus ADD
 * bars wherever a strip zone needs more steel than the mesh supplies. A rotated panel is handled
 * by rotating its corners, strips and spans by minus its angle, building bars in that local frame,
 * then tagging them with the original panel and the angle. Chord clips every length and spread to
 * the outline, Mark keeps each strip's fate, and IsolatedMesh resizes the mesh of two-way non-mat
 * panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class FndBar
{
    public FoundationPanel Panel;
    public bool Top;
    public bool AlongX;          // راستای میله: محور X; در غیر این صورت محور Y
    public bool Cont;            // فولاد حداقلِ شبکهٔ سراسری
    public bool Transverse;      // میلهٔ عرضیِ پیِ یک‌طرفه (عمود بر راستای بلند)
    public double A0, A1;        // انتهای هر میله روی راستای میله (mm)
    public double At;            // مختصاتِ محور روی راستای دیگر (mm)
    public double D0, D1;        // بازهٔ گسترش روی راستای شبکه (mm)
    public int Count;
    public double Dia;
    public double Spacing;
    public double Angle;         // چرخشِ طراحی پی (rad)
    public bool HookA, HookB;
    public string Strip = "";    // نام نوارِ SAFE — برای میلگردهای افزودهٔ ر٨
    /// <summary>
    /// Adds 12 bar diameters for each hooked end: A0 = 0, A1 = 3000 and Dia = 16 with both hooks
    /// gives 3384.
    /// </summary>
    public double Length { get { return A1 - A0 + (HookA ? 12 * Dia : 0) + (HookB ? 12 * Dia : 0); } }
    public string Text
    {
        get
        {
            // Spacing and length are shown in centimetres, e.g. "CONT 10T16@30 L=338 HOOK" for
            // spacing 300 and length 3384.
            return (Cont ? "CONT " : "ADD ") + Count + "T" + (int)Dia
                + (Spacing > 0 ? "@" + Math.Round(Spacing / 10.0) : "")
                + " L=" + Math.Round(Length / 10.0) + ((HookA || HookB) ? " HOOK" : "");
        }
    }
}

public class FndPanelDesign
{
    public FoundationPanel Panel;
    public double MeshDia, MeshSpacing, MeshAsPerM;
    /// <summary>
    /// Each of these holds the largest value found over all strips crossing the panel in that face
    /// and direction.
    /// </summary>
    public double ReqBotX, ReqBotY, ReqTopX, ReqTopY;   // mm2/m نیازِ دیزاینِ SAFE
    /// <summary>
    /// Set to true once any strip with surviving spans reaches the run-building step for this
    /// panel.
    /// </summary>
    public bool FromModel;       // آیا مقدار از خودِ مدل خوانده شد یا بازسازی؟
}

public static class FndRebar
{
    /// <summary>
    /// These static collections hold only the result of the latest Build, which replaces all of
    /// them.
    /// </summary>
    public static List<FndBar> Bars = new List<FndBar>();
    public static List<FndPanelDesign> Panels = new List<FndPanelDesign>();
    /// <summary>سرنوشتِ هر نوار — جدولِ ر٨.</summary>
    public static Dictionary<string, StripFate> Fate = new Dictionary<string, StripFate>(StringComparer.OrdinalIgnoreCase);
    /// <summary>نام نوارهایی که محورشان از عمود/افق منحرف است.</summary>
    public static HashSet<string> Skewed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the fate with the lower underlying enum value, so a strip crossing several panels ends
    /// with its lowest-valued outcome.
    /// </summary>
    static void Mark(string strip, StripFate f)
    {
        StripFate old;
        if (!Fate.TryGetValue(strip, out old) || (int)f < (int)old) Fate[strip] = f;
    }

    /// <summary>
    /// Any value without its own case, including NotRead, falls to the default text.
    /// </summary>
    public static string FateFa(StripFate f)
    {
        switch (f)
        {
            case StripFate.Add: return "کشیده شد (ADD ِ تقویتی)";
            case StripFate.Mesh: return "فولادِ لازمِ SAFE از شبکهٔ سراسری (CONT) کمتر است — تقویتی لازم ندارد؛ نوار روی پلان با «CONT ONLY» آمده";
            case StripFate.Isolated: return "روی شالودهٔ تکی است — فولادِ لازمش در شبکهٔ خودِ پی (فاصلهٔ CONT) آمده";
            case StripFate.Transverse: return "نوارِ عرضیِ پیِ نواری است — میلگردِ عرضی در مقطعِ تیپ آمده";
            case StripFate.Clipped: return "ناحیهٔ تقویتی پس از بریدن با لبهٔ پی کوتاه‌تر از ۳۰ سانت یا باریک‌تر از ۱۰ سانت شد — کشیده نشد";
            case StripFate.OffFooting: return "محورش از رویِ هیچ شالوده‌ای نمی‌گذرد (بیرون از محدودهٔ پی، یا روی پانلی که شالوده شناخته نشد)";
            case StripFate.Narrow: return "پهنای نوار صفر یا کمتر از ۱۰ سانت است";
            case StripFate.NoDesign: return "نتیجهٔ طراحی ندارد (Design = No در SAFE، یا طراحی اجرا نشده)";
            default: return "از جدولِ SAFE خوانده نشد";
        }
    }
    public static string FateEn(StripFate f)
    {
        switch (f)
        {
            case StripFate.Add: return "ADD BARS";
            case StripFate.Mesh: return "REQ. <= CONT MESH - NO ADD";
            case StripFate.Isolated: return "ISOLATED FOOTING - IN MESH";
            case StripFate.Transverse: return "TRANSVERSE - SEE TYPE SECTION";
            case StripFate.Clipped: return "ADD ZONE < 300 mm AFTER CLIPPING - NOT DRAWN";
            case StripFate.OffFooting: return "NOT OVER ANY FOOTING - NOT DRAWN";
            case StripFate.Narrow: return "ZERO WIDTH - NOT DRAWN";
            case StripFate.NoDesign: return "NO SAFE DESIGN RESULT - NOT DRAWN";
            default: return "NOT READ FROM SAFE - NOT DRAWN";
        }
    }

    /// <summary>میلگردگذاری: نتایج طراحی نوارهای SAFE → میلگردهای ADD/CONT روی پلان.
    /// هر شالوده در دستگاهِ چرخیدهٔ خودش طراحی می‌شود.</summary>
    public static void Build(FoundationModel m, FoundationOptions o)
    {
        // Fresh collections are assigned rather than cleared, so lists taken from an earlier call
        // keep their old contents.
        Bars = new List<FndBar>();
        Panels = new List<FndPanelDesign>();
        Fate = new Dictionary<string, StripFate>(StringComparer.OrdinalIgnoreCase);
        Skewed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names reported as problems but absent from the strip list get NotRead directly,
        // bypassing Mark.
        if (m.Safe != null)
            foreach (var k in m.Safe.StripIssues.Keys.Where(k => !m.Safe.Strips.Any(s => string.Equals(s.Name, k, StringComparison.OrdinalIgnoreCase))))
                Fate[k] = StripFate.NotRead;
        // Every strip starts with NoDesign (no spans), Narrow (width under 100 mm) or OffFooting,
        // and keeps it unless a later Mark gives a lower value.
        if (m.Safe != null)
            foreach (var st in m.Safe.Strips)
                if (!m.Safe.Spans.Any(q => string.Equals(q.Strip, st.Name, StringComparison.OrdinalIgnoreCase))) Mark(st.Name, StripFate.NoDesign);
                else if (st.Width < 100) Mark(st.Name, StripFate.Narrow);
                else Mark(st.Name, StripFate.OffFooting);
        // Bar diameter defaults to 16 mm when the option is zero or negative.
        double dia = o.BarDiameter > 0 ? o.BarDiameter : 16;

        foreach (var o0 in m.Panels)
        {
            // ---- چرخشِ طراحی: پانل، نوارها و دهانه‌ها به دستگاهِ خودِ شالوده برده می‌شوند
            double th = o0.Angle;
            // Local copies the panel with its corners rotated by minus the angle, so the panel's
            // sides can lie on the X and Y axes.
            FoundationPanel p = th == 0 ? o0 : Local(o0, th);
            var strips = m.Safe == null ? new List<WStrip>()
                : th == 0 ? m.Safe.Strips : m.Safe.Strips.Select(q => Rot(q, -th)).ToList();
            var spans = m.Safe == null ? new List<WSpan>()
                : th == 0 ? m.Safe.Spans : m.Safe.Spans.Select(q => Rot(q, -th)).ToList();
            // These indices mark where this panel's bars and designs begin, so the finally block
            // re-tags only those. It runs even when the loop continues out of the try.
            int mark0 = Bars.Count, mp0 = Panels.Count;
            try
            {
            double h = p.Thickness > 0 ? p.Thickness : 300;
            double astMin = Mabhas9Foundation.MinFlexuralAreaPerMetre(h);
            // Both limits come from the thickness, which defaults to 300 mm.
            double sCap = Mabhas9Foundation.MaxFlexuralSpacing(h, p.IsTwoWay, true);   // فاصلهٔ حداکثر

            // ---- میلگرد شبکه (CONT) — قطری که حتی در بیشینهٔ فاصله هم فولاد حداقل را بدهد
            double meshDia = dia, meshSpacing = 0;
            // Takes the first candidate at least as large as the option diameter whose rounded
            // spacing reaches 150 mm, falling back to the largest candidate. If the option exceeds
            // 25, only that diameter is tried.
            foreach (double dd in new double[] { dia, 18, 20, 22, 25 }.Where(q => q >= dia).Distinct())
            {
                meshDia = dd;
                // Worked example: with astMin = 540 mm²/m and sCap = 300, a 16 mm bar gives 201.06
                // × 1000 / 540 ≈ 372. That is capped at 300 and floored to 300, so 16 is kept.
                double sp = Math.Floor(Math.Min(sCap, Area(dd) * 1000 / astMin) / 50.0) * 50.0;
                if (sp >= 150) break;
            }
            // The spacing is recomputed for the chosen diameter and never goes below 100 mm. The
            // example above gives 300, so MeshAsPerM ≈ 670 mm²/m.
            meshSpacing = Math.Max(100, Math.Floor(Math.Min(sCap, Area(meshDia) * 1000 / astMin) / 50.0) * 50.0);

            var pd = new FndPanelDesign { Panel = p, MeshDia = meshDia, MeshSpacing = meshSpacing,
                MeshAsPerM = Area(meshDia) * 1000 / meshSpacing };
            Panels.Add(pd);

            var b = p.Bounds;
            double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
            double cB = o.CoverBottom > 0 ? o.CoverBottom : 75, cT = o.CoverTop > 0 ? o.CoverTop : 50;

            // ---- شبکهٔ سراسریِ دوطرفه (CONT) در بالا و پایین
            foreach (bool top in new bool[] { false, true })
                foreach (bool ax in new bool[] { true, false })      // میله‌ها در راستای X یا Y
                {
                    double at = ax ? cy + (top ? 0.2 : -0.2) * (b[3] - b[1])
                                   : cx + (top ? -0.2 : 0.2) * (b[2] - b[0]);
                    double lo, hi;
                    // The first chord gives the bar length along the bar direction. The second,
                    // taken across at the midpoint of that length, gives the width over which bars
                    // are spread; cover is trimmed at both ends of each.
                    if (!Chord(p.Corners, ax, at, out lo, out hi)) continue;
                    double cover = top ? cT : cB;
                    double mid = (lo + hi) / 2;
                    double glo, ghi;
                    if (!Chord(p.Corners, !ax, mid, out glo, out ghi)) continue;
                    var bar = new FndBar { Panel = p, Top = top, AlongX = ax, Cont = true,
                        A0 = lo + cover, A1 = hi - cover, At = at, D0 = glo + cover,
                        D1 = ghi - cover, Dia = meshDia, Spacing = meshSpacing,
                        HookA = true, HookB = true };
                    // Counts bars over the spread: 2850 mm at a 300 mm spacing gives floor(9.5) +
                    // 1 = 10.
                    bar.Count = (int)Math.Floor((bar.D1 - bar.D0) / meshSpacing) + 1;
                    bool majorAlongX = b[2] - b[0] >= b[3] - b[1];
                    // Flags bars that run across the long side of a one-way non-mat footing.
                    bar.Transverse = p.Kind != FoundationKind.Mat && !p.IsTwoWay && ax != majorAlongX;
                    Bars.Add(bar);
                }
            // Without SAFE results the panel gets only the mesh; the finally block still runs.
            if (m.Safe == null) continue;                 // نتیجهٔ طراحی نیست — شبکهٔ سراسری کافی است

            // ---- نوار-به-نوار: ناحیه‌های افزودنی
            bool unidir = p.Kind != FoundationKind.Mat && !p.IsTwoWay;
            bool majorX = b[2] - b[0] >= b[3] - b[1];      // محور بلند در راستای X
            bool areaBiDir = p.Kind != FoundationKind.Mat && p.IsTwoWay;
            foreach (var st in strips)
            {
                bool nx = st.AlongX;
                var spans2 = spans.Where(q => q.Strip == st.Name).ToList();
                if (spans2.Count == 0) continue;
                // Builds a unit direction for the strip; strips shorter than 1 mm are skipped.
                double taX = st.X2 - st.X1, taY = st.Y2 - st.Y1, taL = Math.Sqrt(taX * taX + taY * taY);
                if (taL < 1) continue;
                taX /= taL; taY /= taL;
                // دهانه‌هایی که بیرون از طول نوار یا دور از محورش هستند کنار گذاشته می‌شوند
                if (st.Segments > 1)
                    spans2 = spans2.Where(q =>
                    {
                        // For multi-segment strips, keeps spans whose midpoint projects from 50 mm
                        // before the start to 50 mm past the end. The midpoint must also lie
                        // within max(500, Width) of the axis.
                        double dx = (q.X1 + q.X2) / 2 - st.X1, dy = (q.Y1 + q.Y2) / 2 - st.Y1;
                        double along = dx * taX + dy * taY;
                        double dev = Math.Abs(-dx * taY + dy * taX);
                        return along >= -50 && along <= taL + 50 && dev <= Math.Max(500, st.Width);
                    }).ToList();
                if (spans2.Count == 0) continue;
                // A smaller direction component above 0.035 means the strip axis is off X or Y by
                // roughly 2 degrees or more.
                if (Math.Min(Math.Abs(taX), Math.Abs(taY)) > 0.035) Skewed.Add(st.Name);
                if (unidir && nx != majorX)
                {
                    double ax = (st.X1 + st.X2) / 2, ay = (st.Y1 + st.Y2) / 2;
                    // A transverse strip is marked only if its midpoint lies inside the outline or
                    // its axis falls within the box ± 1 mm; otherwise it is skipped with its fate
                    // unchanged.
                    if (!SafeFoundation.InPoly(ax, ay, p.Corners) &&
                        !(nx ? st.Y1 >= b[1] - 1 && st.Y1 <= b[3] + 1 : st.X1 >= b[0] - 1 && st.X1 <= b[2] + 1))
                        continue;
                    Mark(st.Name, StripFate.Transverse);
                    continue;                            // نوارِ عرضیِ پیِ یک‌طرفه → مقطع تیپ
                }

                double mx = -taY, my = taX;              // نرمالِ نوار
                double axis = nx ? st.Y1 : st.X1;
                // Converts the left and right widths into offsets across the axis. For a strip
                // running toward +X, my = 1, giving g0 = axis − WidthRight and g1 = axis +
                // WidthLeft. For one running toward −X, the sides swap.
                double d0 = nx ? (my > 0 ? st.WidthLeft : -st.WidthLeft) : (mx > 0 ? st.WidthLeft : -st.WidthLeft);
                double d1 = nx ? (my > 0 ? -st.WidthRight : st.WidthRight) : (mx > 0 ? -st.WidthRight : st.WidthRight);
                double g0 = axis + Math.Min(d0, d1), g1 = axis + Math.Max(d0, d1);
                double width = g1 - g0;
                if (width < 100) continue;
                // rlo..rhi bounds the axis coordinate across the strip; mlo..mhi bounds span
                // positions along it.
                double rlo = nx ? b[1] : b[0], rhi = nx ? b[3] : b[2];
                double mlo = nx ? b[0] : b[1], mhi = nx ? b[2] : b[3];
                if (axis < rlo - 1 || axis > rhi + 1) continue;          // خارج از محدودهٔ شالوده
                // گسترش روی طولِ ≥ ۰٫۱ متر همپوشان کافی است
                var runs = new List<double[]>();
                foreach (var q in spans2)
                {
                    // rev makes zone fractions count from the span's first point. For X1 = 6000
                    // and X2 = 0, the start zone clip(0, .3) becomes 4200..6000.
                    bool rev = nx ? q.X1 > q.X2 : q.Y1 > q.Y2;
                    double s0 = nx ? Math.Min(q.X1, q.X2) : Math.Min(q.Y1, q.Y2);
                    double s1 = nx ? Math.Max(q.X1, q.X2) : Math.Max(q.Y1, q.Y2);
                    double L = s1 - s0;
                    if (L < 100 || s1 < mlo + 1 || s0 > mhi - 1) continue;
                    Func<double, double, double[]> clip = (f0, f1) => rev
                        ? new double[] { s1 - f1 * L, s1 - f0 * L } : new double[] { s0 + f0 * L, s0 + f1 * L };
                    // Each span yields six runs, one per face for its start (0–0.3), middle
                    // (0.2–0.8) and end (0.7–1) fractions. Each run is stored as [top flag, from,
                    // to, required area].
                    var reps = new[] { Tuple.Create(true, clip(0, .3), q.TopStart), Tuple.Create(true, clip(.2, .8), q.TopMiddle),
                        Tuple.Create(true, clip(.7, 1), q.TopEnd), Tuple.Create(false, clip(0, .3), q.BotStart),
                        Tuple.Create(false, clip(.2, .8), q.BotMiddle), Tuple.Create(false, clip(.7, 1), q.BotEnd) };
                    foreach (var r in reps)
                        runs.Add(new[] { r.Item1 ? 1.0 : 0, r.Item2[0], r.Item2[1], r.Item3 });
                }
                if (m.Safe != null)
                    foreach (var fx in m.Safe.ShearFix.Where(q => q.Remedy == "As" && q.Strip == st.Name && q.AsReq > 0))
                    {   // ناحیهٔ فولادِ برشی با طولِ مهاری در دو طرف
                        double fc = o.Fc > 0 ? o.Fc : 25, fy = o.Fy > 0 ? o.Fy : 400;
                        double ld = Mabhas9Splice.DevelopmentLength(32, fc, fy, 50, 0,
                            Mabhas9Splice.PsiT(fx.Top), Mabhas9Splice.PsiE(false, false),
                            Mabhas9Splice.PsiS(32), Mabhas9Splice.PsiG(fy), 1);
                        runs.Add(new[] { fx.Top ? 1.0 : 0, Math.Min(fx.A0, fx.A1) - ld, Math.Max(fx.A0, fx.A1) + ld, fx.AsReq });
                    }
                pd.FromModel = true;
                if (runs.Count == 0) continue;
                int mark = Bars.Count;
                var clip30 = false;
                foreach (bool top in new[] { false, true })
                {
                    var band = runs.Where(z => (z[0] > 0.5) == top).ToList();
                    // Divides the largest required area by the strip width to get mm²/m; a width
                    // of 1000 mm leaves the value unchanged.
                    double maxArea = band.Count > 0 ? band.Max(z => z[3]) / width * 1000 : 0;  // بحرانی‌ترین دهانه
                    if (top) { if (nx) pd.ReqTopX = Math.Max(pd.ReqTopX, maxArea); else pd.ReqTopY = Math.Max(pd.ReqTopY, maxArea); }
                    else { if (nx) pd.ReqBotX = Math.Max(pd.ReqBotX, maxArea); else pd.ReqBotY = Math.Max(pd.ReqBotY, maxArea); }
                    // Two-way non-mat panels only record requirements here; IsolatedMesh sizes
                    // their mesh after all strips.
                    if (areaBiDir) continue;             // شالودهٔ تکی: فولاد در شبکهٔ خودِ پی (IsolatedMesh)
                    // ناحیه‌های پیوسته یا نزدیک به هم (تا ۵۰ میلی‌متر) یکی می‌شوند
                    var seq = band.Where(z => z[3] > pd.MeshAsPerM * width / 1000 * 1.02)
                        .OrderBy(z => z[1]).ToList();
                    if (seq.Count > 0) clip30 = true;
                    var prof = new List<double[]>();
                    foreach (var z in seq)
                    {
                        var last = prof.LastOrDefault();
                        // The test reduces to start ≤ previous end + 50 mm. [0, 1800, area 900]
                        // followed by [1200, 4800, area 700] merges to 0..4800 with area 900.
                        // Copies are stored, so the runs list is not changed.
                        if (last != null && z[1] <= last[1] + 1e-6 + (last[2] - last[1]) + 50)
                        { last[2] = Math.Max(last[2], z[2]); last[3] = Math.Max(last[3], z[3]); }
                        else prof.Add(new[] { z[0], z[1], z[2], z[3] });
                    }
                    foreach (var rl in prof)
                    {
                        // بریدن با لبهٔ پی
                        double dlo, dhi;
                        double amid = (g0 + g1) / 2;
                        if (!Chord(p.Corners, nx, amid, out dlo, out dhi)) continue;
                        // Trims the zone to the outline minus cover, measured along the centre of
                        // the band.
                        double ordLo = Math.Max(rl[1], dlo + (top ? cT : cB)), ordHi = Math.Min(rl[2], dhi - (top ? cT : cB));
                        if (ordHi - ordLo < 300) continue;       // کوتاه‌تر از ۳۰ سانت کشیده نمی‌شود
                        double glo2, ghi2;
                        if (!Chord(p.Corners, !nx, (ordLo + ordHi) / 2, out glo2, out ghi2)) continue;
                        // Trims the band width at the zone midpoint using bottom cover on both
                        // faces.
                        double lo = Math.Max(g0, glo2 + cB), hi = Math.Min(g1, ghi2 - cB);
                        if (hi - lo < 100) continue;                             // بریده بعد از همباب‌سازی
                        // Only the excess over the mesh share is provided by added bars.
                        double need = rl[3] - pd.MeshAsPerM * width / 1000;
                        double dd = dia;
                        int count = 0;
                        foreach (double d in new[] { dia, 20, 25, 28, 32 }.Where(q => q >= dia).Distinct())
                        {
                            dd = d;
                            count = (int)Math.Ceiling(need / Area(d));
                            // Keeps the first diameter whose bars are at least min(MeshSpacing,
                            // 100) apart. A need of 230 mm² with 16 mm bars gives 2 bars; over
                            // 1000 mm that is 500 mm apart, so 16 is kept.
                            if (count > 0 && (hi - lo) / count >= Math.Min(pd.MeshSpacing, 100)) break;
                        }
                        if (count == 0) continue;
                        double sp = (hi - lo) / count;
                        // فاصله به مضربی از فاصلهٔ شبکه یا به ضریبِ ۵۰ گرد می‌شود
                        sp = sp >= pd.MeshSpacing ? pd.MeshSpacing * Math.Min(2, Math.Floor(sp / pd.MeshSpacing))
                            : Math.Max(100, Math.Floor(sp / 50) * 50);
                        // فاصلهٔ بیشینه
                        sp = Math.Min(sp, Math.Max(pd.MeshSpacing, Math.Floor(sCap / 50.0) * 50));
                        // The count is recomputed so bars fill the band at the final spacing: 1000
                        // / 300 gives 4.
                        count = Math.Max(count, (int)Math.Floor((hi - lo) / sp) + 1);
                        // Added bars are drawn 150 mm off the band centre, top above and bottom
                        // below. An end is hooked when it reaches the trimmed outline within 1 mm.
                        Bars.Add(new FndBar { Panel = p, Top = top, AlongX = nx, Cont = false, Strip = st.Name,
                            A0 = ordLo, A1 = ordHi, At = (lo + hi) / 2 + (top ? 150 : -150), D0 = lo, D1 = hi,
                            Count = count, Dia = dd, Spacing = sp,
                            HookA = ordLo <= dlo + (top ? cT : cB) + 1, HookB = ordHi >= dhi - (top ? cT : cB) - 1 });
                    }
                }
                // Clipped is chosen when some run exceeded the mesh but no bar survived the
                // trimming; Mesh is chosen when no run exceeded it.
                Mark(st.Name, areaBiDir ? StripFate.Isolated : Bars.Count > mark ? StripFate.Add : clip30 ? StripFate.Clipped : StripFate.Mesh);
            }
            if (areaBiDir)
                IsolatedMesh(pd, dia, sCap, astMin);
            }
            finally
            {
                // میلگردها در دستگاهِ خودِ شالوده ساخته شده‌اند؛ پانلِ اصلی و زاویهٔ چرخش به آن‌ها داده می‌شود
                if (th != 0)
                {
                    // Bars built in the local frame get back the original panel and the angle
                    // needed to draw them.
                    for (int i = mark0; i < Bars.Count; i++) { Bars[i].Panel = o0; Bars[i].Angle = th; }
                    for (int i = mp0; i < Panels.Count; i++) Panels[i].Panel = o0;
                }
            }
        }
    }

    static double[] RotP(double x, double y, double a)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        // Rotates counter-clockwise by a radians about the origin.
        return new[] { x * c - y * s, x * s + y * c };
    }
    /// <summary>شالوده/نوار در دستگاهِ خودِ شالوده — ر٦.</summary>
    static FoundationPanel Local(FoundationPanel p, double th)
    {
        // Only the listed fields are copied; the copy's angle is zero because its corners are
        // already rotated.
        return new FoundationPanel
        {
            UniqueName = p.UniqueName, Story = p.Story, Section = p.Section, Kind = p.Kind,
            Thickness = p.Thickness, Z = p.Z, ForceStrip = p.ForceStrip, Hidden = p.Hidden,
            Angle = 0, Corners = p.Corners.Select(q => RotP(q[0], q[1], -th)).ToList()
        };
    }
    static WStrip Rot(WStrip s, double a)
    {
        // Both end points are rotated and the listed fields are copied into a new strip.
        double[] p = RotP(s.X1, s.Y1, a), q = RotP(s.X2, s.Y2, a);
        return new WStrip { Name = s.Name, Layer = s.Layer, X1 = p[0], Y1 = p[1], X2 = q[0], Y2 = q[1],
            WidthLeft = s.WidthLeft, WidthRight = s.WidthRight, Segment = s.Segment, Segments = s.Segments };
    }
    static WSpan Rot(WSpan s, double a)
    {
        // Both end points are rotated and the listed fields are copied into a new span.
        double[] p = RotP(s.X1, s.Y1, a), q = RotP(s.X2, s.Y2, a);
        return new WSpan { Strip = s.Strip, SpanId = s.SpanId, Length = s.Length, X1 = p[0], Y1 = p[1], X2 = q[0], Y2 = q[1],
            TopStart = s.TopStart, TopMiddle = s.TopMiddle, TopEnd = s.TopEnd, BotStart = s.BotStart,
            BotMiddle = s.BotMiddle, BotEnd = s.BotEnd, TopMin = s.TopMin, BotMin = s.BotMin,
            Status = s.Status, VStart = s.VStart, VMiddle = s.VMiddle, VEnd = s.VEnd };
    }

    static void IsolatedMesh(FndPanelDesign pd, double dia, double sMax, double asMin)
    {
        var b = pd.Panel.Bounds;
        double lx = b[2] - b[0], ly = b[3] - b[1];
        double major = Math.Max(lx, ly), minor = Math.Min(lx, ly);
        // Worked example: for a 3000 × 2000 box, β = 1.5 and the transfer factor is 2 / 2.5 = 0.8.
        // Requirements for the short-direction bars are therefore multiplied by 0.8 × 1.5 = 1.2.
        bool majorX = lx >= ly;
        // ضریبِ انتقال برای راستای کوتاه: ۲/(β+۱)
        double xfer = 2.0 / (major / minor + 1);
        // Picks this panel's mesh bars by reference while they still point at the local panel,
        // before the finally block swaps it.
        foreach (var g in Bars.Where(q => q.Panel == pd.Panel && q.Cont))
        {
            double as0 = g.Top ? (g.AlongX ? pd.ReqTopX : pd.ReqTopY)
                               : (g.AlongX ? pd.ReqBotX : pd.ReqBotY);
            if (g.AlongX != majorX) as0 *= Math.Max(1, xfer * major / minor);
            // Each layer gets at least the code minimum area per metre.
            double need = Math.Max(asMin, as0);
            var dias = new[] { dia, 18, 20, 22, 25, 28 }.Where(q => q >= dia).Distinct().ToList();
            Func<double, double> sp = dd => Math.Min(sMax, Math.Floor(Area(dd) * 1000 / need / 50.0) * 50.0);
            // FirstOrDefault returns 0 when nothing qualifies, hence the fallbacks: 150 mm
            // spacing, then 100 mm, then the largest diameter. A need of 900 with 16 mm bars gives
            // 200 mm spacing.
            double best = dias.FirstOrDefault(dd => sp(dd) >= 150);
            if (best == 0) best = dias.FirstOrDefault(dd => sp(dd) >= 100);
            if (best == 0) best = dias.Last();
            double s = Math.Max(100, sp(best));
            // Only diameter, spacing and count change; length and spread stay as the mesh pass
            // left them.
            g.Dia = best; g.Spacing = s; g.Count = (int)Math.Floor((g.D1 - g.D0) / s) + 1;
        }
    }
    /// <summary>
    /// Bar cross-section area in mm²: Area(16) ≈ 201.06.
    /// </summary>
    public static double Area(double d) { return Math.PI * d * d / 4; }

    /// <summary>وترِ چندضلعی روی خطِ at در راستای alongX: کمینه و بیشینهٔ برخورد با لبه‌ها.</summary>
    public static bool Chord(List<double[]> poly, bool alongX, double at, out double a, out double b)
    {
        // With alongX, the line is y = at and the x range is returned; otherwise the line is x =
        // at and the y range is returned.
        var xs = new List<double>();
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i]; var q = poly[(i + 1) % poly.Count];
            double pa = alongX ? p[1] : p[0], qa = alongX ? q[1] : q[0];
            double ps = alongX ? p[0] : p[1], qs = alongX ? q[0] : q[1];
            // Skips edges wholly on one side of the line and edges parallel to it. A vertex lying
            // on the line may be counted twice, which does not change the minimum or maximum.
            if ((pa - at) * (qa - at) > 0 || Math.Abs(qa - pa) < 1e-9) continue;
            xs.Add(ps + (qs - ps) * (at - pa) / (qa - pa));
        }
        a = b = 0;
        // A unit square scaled to 1000 mm cut at 500 gives crossings 1000 and 0, so a = 0 and b =
        // 1000. Chords of 50 mm or less report false.
        if (xs.Count < 2) return false;
        a = xs.Min(); b = xs.Max();
        return b - a > 50;
    }
}
