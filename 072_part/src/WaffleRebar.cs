/*
 * Design first checks every distinct section used by a waffle panel. It then walks each strip of
 * positive width and its own spans, but only when the model carries a slab design. For each span
 * it finds the panel under the span midpoint and counts the ribs the strip covers in that panel's
 * rib direction. It compares the designed steel with what the rib bars and topping mesh already
 * give, and turns any excess into WBar entries of ExtraBar diameter. All bars, warnings and checks
 * collect in one WaffleRebarResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Waffle rebar: the topping mesh, one bottom bar in every rib, and bars added where the slab
/// design of the model's strips asks more than these give (bottom over the span, top over the
/// supports, reaching 0.3 of the span into it). Checks the rib and topping sizes (9-11-7-2) and
/// the topping mesh (9-19-4) of each waffle section.
/// </summary>
public static class WaffleRebar
{
    /// <summary>
    /// Area of a round bar from its diameter, in the square of the diameter's unit; a 12 bar gives
    /// 113.1.
    /// </summary>
    public static double Area(double d) { return Math.PI * d * d / 4.0; }

    public static WaffleRebarResult Design(WaffleModel m, WaffleRebarOptions o)
    {
        var r = new WaffleRebarResult { TopBar = o.TopBar, TopSpacing = o.TopSpacing, BottomBar = o.BottomBar, ExtraBar = o.ExtraBar };
        var panels = m.WafflePanels.ToList();
        // Checks reads r.TopBar and r.TopSpacing, so r must be filled from the options before this
        // loop; a section shared by several panels is checked once, as far as Distinct counts them
        // equal.
        foreach (WSection sec in panels.Select(p => m.SectionOf(p)).Distinct()) Checks(sec, r);
        if (!m.HasDesign)
        {
            r.Warnings.Add("No slab design in the " + m.Source + " model: waffle ribs get their base bottom bar only - run the slab design");
            return r;
        }
        foreach (WStrip st in m.Strips.Where(q => q.Width > 0))
        {
            var spans = st.OwnSpans(m.Spans).ToList();
            if (spans.Count == 0) { r.Warnings.Add("Strip " + st.Name + " has no design spans"); continue; }
            foreach (WSpan sp in spans)
            {
                double[] mid = { (sp.X1 + sp.X2) / 2, (sp.Y1 + sp.Y2) / 2 };
                WPanel pan = panels.FirstOrDefault(q => Geo.Inside(mid, q.Poly));
                // A span whose midpoint lies in no waffle panel is solid; without SkipSolids it is
                // still designed, but sec stays null, so no rib bars are credited and all its
                // bottom demand becomes extra bars.
                if (pan == null && o.SkipSolids) continue;
                WSection sec = pan != null ? m.SectionOf(pan) : null;
                // the ribs of the strip's direction: spacing 1 along local axis 1
                double a = (pan != null ? pan.Angle : 0) * Math.PI / 180;
                // True when the strip runs along the panel's axis 1: at 0 degrees a strip along X
                // uses Spacing1, at 90 degrees Spacing2; exactly 45 degrees counts as nearer X.
                bool along1 = (Math.Abs(Math.Cos(a)) >= Math.Abs(Math.Sin(a))) == st.AlongX;
                double s = sec == null ? 0 : along1 ? sec.Spacing1 : sec.Spacing2;
                // Ribs under the strip, rounded and at least one: a width of 1500 at spacing 700
                // gives 2.14, so 2 ribs.
                int ribs = s > 0 ? Math.Max(1, (int)Math.Round(st.Width / s)) : 0;
                // Top mesh across the strip: T8 at 200 over 1500 gives 50.27 × 7.5 = 377. The
                // sp.Bot and sp.Top demands must be in the same area units as these.
                double baseBot = ribs * Area(o.BottomBar), mesh = Area(o.TopBar) * st.Width / Math.Max(1, o.TopSpacing);
                // The largest bottom demand governs the whole span: 600 needed against two 14 ribs
                // (307.9) leaves 292.1, which Count turns into two 16 bars.
                double bot = Math.Max(sp.BotStart, Math.Max(sp.BotMiddle, sp.BotEnd));
                if (bot > baseBot + 1e-6)
                    r.Bars.Add(new WBar { Strip = st.Name, Where = "SPAN", AlongX = st.AlongX, Count = Count(bot - baseBot, o.ExtraBar),
                        Diameter = o.ExtraBar, X1 = sp.X1, Y1 = sp.Y1, X2 = sp.X2, Y2 = sp.Y2 });
                // Each end gets its own top bars, running from the support toward the other end: a
                // span from x 0 to 6 gets bars 0 to 1.8 at its start and 6 to 4.2 at its end.
                foreach (var end in new[] { new { A = sp.TopStart, X = sp.X1, Y = sp.Y1, Tx = sp.X2, Ty = sp.Y2 },
                                            new { A = sp.TopEnd, X = sp.X2, Y = sp.Y2, Tx = sp.X1, Ty = sp.Y1 } })
                    if (end.A > mesh + 1e-6)
                        r.Bars.Add(new WBar { Strip = st.Name, Where = "SUPPORT", Top = true, AlongX = st.AlongX, Count = Count(end.A - mesh, o.ExtraBar),
                            Diameter = o.ExtraBar, X1 = end.X, Y1 = end.Y, X2 = end.X + 0.3 * (end.Tx - end.X), Y2 = end.Y + 0.3 * (end.Ty - end.Y) });
                // Any non-empty status other than OK, in any letter case, becomes a failed check;
                // an empty status adds nothing.
                if (!string.IsNullOrEmpty(sp.Status) && !string.Equals(sp.Status, "OK", StringComparison.OrdinalIgnoreCase))
                    r.Checks.Add(new WCheck { Where = "strip " + st.Name + " span " + sp.SpanId, Clause = "9-10-7-1-1", Item = "Strip design status",
                        Limit = "OK", Value = sp.Status, Ok = false });
            }
        }
        return r;
    }

    /// <summary>
    /// Bars needed for an area, rounded up; the small subtraction keeps exactly two bars' area,
    /// with floating noise, from counting as three.
    /// </summary>
    static int Count(double area, double dia) { return (int)Math.Ceiling(area / Area(dia) - 1e-9); }

    static void Checks(WSection sec, WaffleRebarResult r)
    {
        Func<double, string> f = v => v.ToString("0", CultureInfo.InvariantCulture);
        // Rib width is the smaller of the top and bottom widths when both are set, else whichever
        // is set; both zero gives 0, which fails the 100 mm check.
        double bw = sec.RibTop > 0 && sec.RibBottom > 0 ? Math.Min(sec.RibTop, sec.RibBottom) : Math.Max(sec.RibTop, sec.RibBottom);
        double ribTop = sec.RibTop > 0 ? sec.RibTop : bw;
        // Spacings 800 and 700 with a 150 top give a clear spacing of 650, so the topping needs
        // max(54.2, 50), shown as 55.
        double clear = Math.Max(sec.Spacing1, sec.Spacing2) - ribTop, t = sec.Thickness;
        Action<string, string, string, string, bool> add = (cl, item, lim, val, ok) =>
            r.Checks.Add(new WCheck { Where = sec.Name, Clause = cl, Item = item, Limit = lim, Value = val, Ok = ok });
        add("9-11-7-2-1", "Rib width", ">= 100 mm", f(bw) + " mm", bw >= 100 - 1e-6);
        add("9-11-7-2-1", "Depth / min rib width", "<= 3.5", (sec.Depth / Math.Max(1, bw)).ToString("0.00", CultureInfo.InvariantCulture), sec.Depth <= 3.5 * bw + 1e-6);
        add("9-11-7-2-1", "Clear rib spacing", "<= 750 mm", f(clear) + " mm", clear <= 750 + 1e-6);
        double tMin = Math.Max(clear / 12, 50);
        add("9-11-7-2-7", "Topping (moulds)", ">= max(clear/12, 50) = " + f(Math.Ceiling(tMin)) + " mm", f(t) + " mm", t >= tMin - 1e-6);
        // T8 at 200 gives 251.3 per metre against 0.0018 × 60 × 1000 = 108 for a 60 topping, with
        // a spacing limit of min(300, 350) = 300.
        double mesh = Area(r.TopBar) * 1000 / Math.Max(1, r.TopSpacing), meshMin = 0.0018 * t * 1000, sMax = Math.Min(5 * t, 350);
        // The provided area is shown rounded down and the required area rounded up, so the shown
        // figures never look better than the test itself.
        add("9-19-4-3", "Topping mesh As/m", ">= 0.0018 t = " + f(Math.Ceiling(meshMin)) + " mm2", f(Math.Floor(mesh)) + " mm2 (T" + f(r.TopBar) + "@" + f(r.TopSpacing) + ")", mesh >= meshMin - 1e-6);
        add("9-19-4-5", "Topping mesh spacing", "<= min(5t, 350) = " + f(sMax) + " mm", f(r.TopSpacing) + " mm", r.TopSpacing <= sMax + 1e-6);
    }
}
