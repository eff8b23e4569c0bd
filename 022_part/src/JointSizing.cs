using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// بزرگ‌کردنِ ستون‌هایی که نسبتِ برشِ چشمه (JS) آن‌ها از حد بیشتر است.
/// ستون‌ها از بالاترین تراز به پایین پیمایش می‌شوند؛ برای هر ستون کوچک‌ترین
/// مقطعِ بزرگ‌ترِ کاتالوگ انتخاب می‌شود که مقطعِ طبقهٔ بالا را تحمل کند،
/// سقفِ ابعادیِ اختیاری را رعایت کند و سلسله‌مراتبِ طبقاتِ پایین را نشکند؛
/// سپس طبقاتِ پایین‌تر همراه می‌شوند. هر تغییر و هر شکست به لاگ و گزارش می‌رود.
/// </summary>
public static class JointSizing
{
    /// <summary>
    /// Not changed by Upgrade.
    /// </summary>
    public static int Analyses; // برای گزارش

    /// <summary>
    /// ستون‌های با JS ناکافی را یک پله بزرگ‌تر می‌کند و سلسله‌مراتبِ طبقاتِ
    /// پایین را همراه می‌کند.
    /// </summary>
    public static OptimizationResult Upgrade(
        ControlContext ctx,
        cSapModel sap,
        BorosheCheshmeState state,
        BorosheCheshmeSettings settings,
        List<ColumnInfo> columns)
    {
        var result = new OptimizationResult();
        eUnits prevUnits = sap.GetPresentUnits();
        try
        {
            // قفلِ مدل باز می‌شود تا تعویضِ مقطع ممکن باشد.
            sap.SetModelIsLocked(false);

            // ابعادِ مقاطع و سقف‌های ابعادی به میلی‌متر (N، mm).
            sap.SetPresentUnits(eUnits.N_mm_C);

            // کاتالوگِ گسترش‌یافتهٔ مقاطعِ ستون (با سقفِ درصدِ آرماتور و hx).
            Dictionary<string, SizingSection> catalog = ColumnSizing.Expand(
                sap, ColumnSizing.Catalog(sap),
                ColumnSizing.RhoCap(ctx), ColumnSizing.HxCap(ctx), false, null);

            // وضعیتِ فعلیِ همهٔ ستون‌ها یک‌بار: مقطع و ترازِ بالای هر ستون.
            Dictionary<string, string> secOf = new Dictionary<string, string>();
            Dictionary<string, double> z = new Dictionary<string, double>();
            {
                int n = 0; string[] frames = null;
                sap.FrameObj.GetNameList(ref n, ref frames);
                // Frames whose section is not in the catalog get no entry in secOf. They are never
                // upsized, and the loop below skips them.
                foreach (string fr in frames ?? new string[0])
                {
                    string prop = "", ar = "";
                    if (sap.FrameObj.GetSection(fr, ref prop, ref ar) != 0 ||
                        !catalog.ContainsKey(prop)) continue; // فقط مقاطعِ کاتالوگِ ستون
                    secOf[fr] = prop;
                    string i = "", j = "";
                    double ix = 0, iy = 0, iz = 0, jx = 0, jy = 0, jz = 0;
                    sap.FrameObj.GetPoints(fr, ref i, ref j);
                    // ترازِ ستون = ترازِ بالای آن
                    sap.PointObj.GetCoordCartesian(i, ref ix, ref iy, ref iz, "Global");
                    sap.PointObj.GetCoordCartesian(j, ref jx, ref jy, ref jz, "Global");
                    // Uses the higher end, so the ordering does not depend on the direction in
                    // which the frame was drawn.
                    z[fr] = Math.Max(iz, jz);
                }
            }
            // ستونِ طبقهٔ پایین و طبقهٔ بالای هر ستون
            Dictionary<string, string> lower =
                ColumnSizing.LowerMap(sap, secOf.Keys);
            Dictionary<string, string> upper =
                ColumnSizing.UpperMap(lower);
            Comparer<SizingSection> ultimate =
                Comparer<SizingSection>.Create(ColumnSizing.Smaller);
            // Duplicates keep their first entry. Top-down order matters: the column above is
            // resized first and secOf is updated, so the facing section for the column below
            // reflects the new size.
            foreach (ColumnInfo c0 in columns
                .Where(c => c.UniqueName != null && secOf.ContainsKey(c.UniqueName))
                .GroupBy(c => c.UniqueName)
                .Select(g => g.First()) // هر ستون یک بار
                .OrderByDescending(c => z[c.UniqueName])) // از بالا به پایین
            {
                SizingSection cur = catalog[secOf[c0.UniqueName]];
                string above;
                SizingSection aboveSec = ColumnSizing.Facing(
                    upper.TryGetValue(c0.UniqueName, out above) && secOf.ContainsKey(above)
                        ? catalog[secOf[above]] : null,
                    c0.UniqueName);
                // The worst ratio over its limit, used only for the log. Limits are floored at
                // 1e-6 to avoid dividing by zero. Example: 1.30/1.0 and 0.90/1.0 give 1.30.
                double excess = Math.Max(
                    c0.JsMajorRatio / Math.Max(0.000001, settings.MajorRatioLimit),
                    c0.JsMinorRatio / Math.Max(0.000001, settings.MinorRatioLimit));

                // سقفِ ابعادیِ اختیاری ("ColumnDimensionCaps" در ورودی‌های پلاگین،
                // مثلاً "C17:120x-,C28:50x50": نامِ ستون: عرض x عمق بر حسب
                // سانتی‌متر؛ «-» یعنی بی‌سقف. خالی = بی‌تغییر)
                var dimCaps = ParseDimCaps(ctx);
                Func<string, SizingSection, bool> capOk = (fn, s) =>
                {
                    double[] cap;
                    return dimCaps == null || fn == null ||
                           !dimCaps.TryGetValue(fn, out cap) ||
                           (s.B <= cap[0] + 0.5 && s.H <= cap[1] + 0.5);
                };
                // مقاطعِ بزرگ‌ترِ هم‌نوع که کوچک‌شدنی در هیچ بعد ندارند، طبقهٔ بالا
                // را تحمل می‌کنند و در سقفِ ابعادی‌اند؛ برای مقاطعِ غیرطراحی
                // آرماتور هم نباید کمتر شود.
                List<SizingSection> bigger = catalog.Values
                    .Where(s => s.Designed == cur.Designed && s.Ag > cur.Ag + 1.0 &&
                                ColumnSizing.NoShrink(s, cur) &&
                                ColumnSizing.Supports(s, aboveSec) && // به طبقهٔ بالا تکیه دارد
                                capOk(c0.UniqueName, s) &&
                                (cur.Designed ||
                                 (s.NBars >= cur.NBars && s.BarDia >= cur.BarDia - 0.01)))
                    .OrderBy(s => s, ultimate)
                    .ToList();
                if (bigger.Count == 0)
                {
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + c0.Label + " در " +
                        c0.Story + ": مقطعِ بزرگ‌تری (در سقف ابعادی) نیست");
                    continue;
                }
                // کوچک‌ترین مقطعی که سلسله‌مراتبِ طبقاتِ پایین را نمی‌شکند.
                SizingSection tryCap = bigger.FirstOrDefault(s =>
                    ColumnSizing.ChainBlocker(c0.UniqueName, s,
                        secOf, lower, catalog, capOk) == null);
                if (tryCap == null)
                {
                    // The reason is computed for the smallest candidate only, not for every
                    // candidate that failed.
                    string why = ColumnSizing.ChainFailure(
                        sap, ColumnSizing.ChainBlocker(c0.UniqueName, bigger[0],
                            secOf, lower, catalog, capOk), secOf);
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + c0.Label + " در " + c0.Story + ": " + why);
                    ctx.Log("   ✖ " + c0.Label + "/" + c0.Story + ": " + why + " — ستون دست نخورد");
                    state.Report.Line("    ✖ " + c0.Label + "/" + c0.Story + ": " + why + " — ستون دست نخورد");
                    continue;
                }
                // A non-zero return leaves secOf unchanged and counts the column as failed.
                if (ColumnSizing.Assign(sap, c0.UniqueName, tryCap) != 0)
                {
                    result.FailedColumns++;
                    result.FailedReasons.Add("ستون " + c0.Label + " در " + c0.Story + ": SetSection " + tryCap.Name);
                    continue;
                }
                // Adds the section so that later lookups by name find it, such as the facing
                // section for the column below.
                if (!catalog.ContainsKey(tryCap.Name))
                    catalog[tryCap.Name] = tryCap;
                // Must come before CascadeDown and the next iterations, which read secOf.
                secOf[c0.UniqueName] = tryCap.Name;
                result.UpgradedColumns++;
                // The second ratio assumes JS scales inversely with Ag. Example: a 400x400 to
                // 500x500 step gives 1.30 × 160000 / 250000 ≈ 0.83.
                string step = "↗ پله: " + c0.Label + "/" + c0.Story + " " + cur.Name + " → " + tryCap.Name +
                              " (JS " + excess.ToString("0.00") + " ← ≈ " +
                              (excess * cur.Ag / tryCap.Ag).ToString("0.00") + ")";
                ctx.Log(step);
                state.Report.Line("    " + step);
                // طبقاتِ پایین‌تر همراه می‌شوند تا سلسله‌مراتب حفظ شود.
                ColumnSizing.CascadeDown(sap, c0.UniqueName, secOf, lower, catalog, capOk,
                    (frame, oldSec, newSec) =>
                    {
                        string lab = "", story = "";
                        sap.FrameObj.GetLabelFromName(frame, ref lab, ref story);
                        ctx.Log("   ↓ سلسله‌مراتب: " + lab + "/" + story + " " + oldSec + " → " + newSec);
                        state.Report.Line("      ↓ سلسله‌مراتب: " + lab + "/" + story + " " + oldSec + " → " + newSec);
                    },
                    (frame, reason) =>
                    {
                        // A cascade failure is counted on its own, and the column above keeps its
                        // new section.
                        result.FailedColumns++;
                        result.FailedReasons.Add(reason);
                        ctx.Log("   ✖ سلسله‌مراتب: " + reason);
                        state.Report.Line("      ✖ سلسله‌مراتب: " + reason);
                    });
            }
        }
        catch (Exception ex)
        {
            // An exception stops the loop. Sections already assigned stay in the model and remain
            // counted in result.
            ctx.Log("خطا در ارتقای ستون‌ها: " + ex.Message);
            result.FailedReasons.Add("خطا: " + ex.Message);
        }
        finally
        {
            // Only the units are restored, and the model stays unlocked.
            sap.SetPresentUnits(prevUnits);
        }
        return result;
    }

    // «نام: عرض x عمق» (سانتی‌متر) جدا با , ، ; یا خطِ تازه؛ «-» یعنی بی‌سقف.
    private static Dictionary<string, double[]> ParseDimCaps(ControlContext ctx)
    {
        var caps = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        if (ctx == null) return caps;
        string raw = ctx.GetText("ColumnDimensionCaps", "");
        // Falls back to the raw input value when GetText returns blank.
        if (string.IsNullOrWhiteSpace(raw) && ctx.Input("ColumnDimensionCaps") != null)
            raw = Convert.ToString(ctx.Input("ColumnDimensionCaps"));
        if (string.IsNullOrWhiteSpace(raw)) return caps;
        foreach (string part in raw.Split(new[] { ',', '،', ';', '\n', '\r' },
                                          StringSplitOptions.RemoveEmptyEntries))
        {
            // "C17:" leaves one part after RemoveEmptyEntries and is skipped. So is any entry with
            // more than one separator.
            var kv = part.Split(new[] { ':', '=' }, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length != 2) continue;
            var dims = kv[1].Split(new[] { 'x', 'X', '×', '*' });
            if (dims.Length != 2) continue;
            // Trimming '-' turns "-" into an empty string, which means no cap on that side.
            string bs = dims[0].Trim().Trim('-'), hs = dims[1].Trim().Trim('-');
            double bp = 0, hp = 0;
            // A zero or negative value rejects the whole entry, and an entry with both sides
            // uncapped is dropped.
            bool bOk = bs.Length == 0 || (double.TryParse(bs, NumberStyles.Any,
                CultureInfo.InvariantCulture, out bp) && bp > 0);
            bool hOk = hs.Length == 0 || (double.TryParse(hs, NumberStyles.Any,
                CultureInfo.InvariantCulture, out hp) && hp > 0);
            if (!bOk || !hOk || (bs.Length == 0 && hs.Length == 0)) continue;
            // واحد ورودی سانتی‌متر، مقدارِ داخلی mm — «-» = بی‌سقف (double.MaxValue)
            caps[kv[0].Trim()] = new[] { bs.Length == 0 ? double.MaxValue : bp * 10.0,
                                         hs.Length == 0 ? double.MaxValue : hp * 10.0 };
        }
        return caps;
    }
}
