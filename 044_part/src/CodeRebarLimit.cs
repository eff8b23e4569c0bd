using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// حداکثر درصد میل طولی مجاز برای تیرها بر اساس مبحث نهم.
/// </summary>
public static class CodeRebarLimit
{
    // حدِ درصدِ میلگرد بر حسب fy (بند ۹-۲۰-۶-۲-۲-۱ مبحث نهم).
    public const double LimitFy420 = 0.025;
    /// <summary>
    /// Used for any fy above 420, not only 520.
    /// </summary>
    public const double LimitFy520 = 0.020;

    /// <summary>حداکثر درصد میلِ طراحیِ مجاز برای fy بر حسب مشخصه.</summary>
    public static double ForFy(double fy)
    {
        // The 1e-6 margin keeps 420 plus float noise on the 0.025 side. Example: 420 gives 0.025,
        // and 500 gives 0.020.
        return fy <= 420.0 + 1e-6 ? LimitFy420 : LimitFy520;
    }

    /// <summary>
    /// بیشترین fy میلگردِ طولیِ مقاطعِ تیرِ مدل (MPa)؛ ۰ به معنی نامعلوم.
    /// </summary>
    public static double MaxBeamRebarFy(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap)
    {
        double fy = 0;
        try
        {
            // N and mm units make fy come back in MPa. The model's present units stay changed
            // afterward.
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            // Case-insensitive, so a section used by many frames is read once.
            var sections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = 0; string[] names = null;
            if (sap.FrameObj.GetNameList(ref n, ref names) == 0 && names != null)
                foreach (string fr in names)
                {
                    string sec = "", at = "";
                    // All frames are scanned. Sections without readable beam rebar data are
                    // skipped below.
                    if (sap.FrameObj.GetSection(fr, ref sec, ref at) == 0 && !string.IsNullOrEmpty(sec))
                        sections.Add(sec);
                }
            if (sections.Count == 0) return 0;
            foreach (string sec in sections)
            {
                string matCol = "", pat = "";
                double bot = 0, top = 0, cov = 0, gBot = 0, gTop = 0, cLoc = 0;
                if (sap.PropFrame.GetRebarBeam(sec, ref matCol, ref pat, ref bot, ref top, ref cov, ref cLoc, ref gBot, ref gTop) != 0 || string.IsNullOrEmpty(matCol)) continue;
                double barFy = 0, minF = 0, maxF = 0, barUne = 0, fyTie = 0;
                int fc = 0, con = 0; bool light = false;
                if (sap.PropMaterial.GetORebar(matCol, ref barFy, ref minF, ref maxF, ref barUne, ref fc, ref con, ref fyTie, ref cov, ref light, 0) != 0) continue;
                // The highest fy governs, giving the tightest limit.
                fy = Math.Max(fy, barFy);
            }
        }
        catch (Exception ex) { ctx.Log("⚠️ fy میلگرد تیرها خوانده نشد: " + ex.Message); }
        return fy;
    }

    /// <summary>
    /// حدِ درصد میل را با توجه به fy واقعیِ میلگردِ تیرها تعیین می‌کند؛ فقط در قاب خمشی ویژه
    /// (یا وقتی سیستمِ جانبی مشخص نیست) و فقط اگر از حدِ فرم کمتر باشد، جایگزینِ حدِ فرم می‌شود.
    /// </summary>
    public static void Apply(Etabs.Sdk.ControlContext ctx, ETABSv1.cSapModel sap, BeamRebarPercentageSettings settings)
    {
        double fy = MaxBeamRebarFy(ctx, sap);
        // Without a readable fy, the form limit stays and RebarFy is left unchanged.
        if (fy <= 0)
        {
            ctx.Log("⚠️ fy میلگرد تیرها از مدل خوانده نشد — حد فرم (" + settings.MaxRebarPercentage.ToString("P") + ") به کار رفت. اگر میلگرد S500 است، حد مبحث ۰٫۰۲۰ است.");
            return;
        }
        settings.RebarFy = fy;
        // حدِ مبحث تنها برای «قاب خمشی ویژه» الزامی است؛ در بقیهٔ سیستم‌ها حدِ فرم می‌ماند.
        string lsX = (ctx.GetText("LateralSystemX", "") ?? "").Trim(), lsY = (ctx.GetText("LateralSystemY", "") ?? "").Trim();
        // Both lateral systems blank counts as unknown, and the code limit is then applied.
        if (lsX.Length > 0 || lsY.Length > 0)
        {
            // Either direction being a special moment frame is enough, matched as a substring.
            bool special = lsX.Contains("قاب خمشی ویژه") || lsY.Contains("قاب خمشی ویژه")
                || lsX.Contains("قاب خمشی بتنی ویژه") || lsY.Contains("قاب خمشی بتنی ویژه");
            if (!special)
            {
                ctx.Log("ℹ️ سیستم قاب خمشی ویژه نیست — سقف ۲٫۵٪ بند ۹-۲۰-۶-۲-۲-۱ اجباری نیست؛ حد فرم (" + settings.MaxRebarPercentage.ToString("P1") + ") به کار می‌رود.");
                return;
            }
        }
        double limit = ForFy(fy);
        ctx.Log("📐 fy میلگرد طولی تیرها = " + fy.ToString("F0") + " MPa ← حد مبحث نهم (۹-۲۰-۶-۲-۲-۱): " + limit.ToString("P1"));
        // The code limit only lowers the form limit, never raises it.
        if (limit < settings.MaxRebarPercentage)
        {
            ctx.Log("⚠️ حد فرم (" + settings.MaxRebarPercentage.ToString("P") + ") از حد مبحث بیشتر بود — حد مبحث به کار رفت.");
            settings.MaxRebarPercentage = limit;
        }
    }
}
