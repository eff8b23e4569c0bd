using System;
using System.Linq;
using System.Collections.Generic;
using Etabs.Sdk;
using ETABSv1;

/// <summary>
/// مفصلی کردنِ عضوهای ناسازه به جای حذف
/// حذف سازه را ناپایدار می‌کند؛ مفصل همان رفتارِ حذف را (بی‌لنگر در دو سرِ عضو)
/// بدونِ ناپایداری می‌دهد.
///
/// تیرِ داخلِ دیوار (یا علامت‌خورده) هرگز مفصل نمی‌شود.
/// </summary>
public static class BeamReleases
{
    // شمارِ تیرهایی که عمداً مفصل نشدند (داخلِ دیوار / علامت‌خورده)،
    // تا گزارش بتواند «مفصل + نادیده = همه‌ی اعضای ناسازه» را بسنجد.
    public static int Ignored = 0;
    /// <summary>
    /// هر عضوی که نامِ مقطعش حاویِ NOUN نباشد مفصلی می‌شود.
    /// </summary>
    public static int ReleaseNonNoun(ControlContext ctx, cSapModel sap)
    {
        try
        {
            int n = 0; string[] names = null;
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || n <= 0 || names == null)
            { ctx.Log("⚠ فهرست قاب‌ها گرفته نشد — هیچ عضوی مفصلی نشد."); return 0; }

            var wallBeams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var b in BeamRoles.Detect(sap, s => ctx.Log(s)).Beams
                         .Where(b => b.InWall || b.Marked))
                    wallBeams.Add(b.Name);
            }
            catch (Exception ex) { ctx.Log("ℹ تیرهای داخلِ دیوار خودکار شناخته نشد: " + ex.Message); }

            int done = 0, skippedNoun = 0, skippedIgnore = 0;
            // Fix50: ستون و تیرِ امتدادِ غیرِدوگانه مفصل نشوند
            bool f50c = Fix50.Columns(ctx);
            var dual = Fix50.DualOnly(ctx) ? Fix50.Dual(ctx) : null;
            int f50Col = 0, f50Beam = 0;
            for (int i = 0; i < n; i++)
            {
                string nm = names[i];
                string sec = "", mat = "";
                sap.FrameObj.GetSection(nm, ref sec, ref mat);
                if (sec != null && sec.ToUpper().Contains("NOUN")) { skippedNoun++; continue; }
                if (wallBeams.Contains(nm)) { skippedIgnore++; continue; }   // داخل دیوار → نگه‌داشته
                if (f50c || dual != null)
                {
                    bool isCol = Fix50.IsColumn(sap, nm);
                    if (isCol && f50c) { f50Col++; continue; }      // ستون: نه مفصل نه حذف
                    if (!isCol && dual != null)
                    {
                        int adir = Fix50.BeamDir(sap, nm);
                        if (adir >= 0 && !dual[adir]) { f50Beam++; continue; } // تیرِ ناموازیِ یکطرفه: مفصل نشود
                    }
                }
                // دورانِ هر دو سر آزاد، انتقال‌ها بسته
                var ii   = new bool[] { false, false, false, false, true, true };
                var jj   = new bool[] { false, false, false, true,  true, true };
                var ii11 = new double[6];
                var jj11 = new double[6];
                if (sap.FrameObj.SetReleases(nm, ref ii, ref jj, ref ii11, ref jj11, eItemType.Objects) == 0) done++;
            }
            ctx.Log($"اعضای مفصلی‌شده: {done}  ·  دست‌نخورده (NOUN): {skippedNoun}  ·  تیرِ نادیده (داخلِ دیوار / NONE / B1): {skippedIgnore}");
            Ignored = skippedIgnore;
            if (f50c || dual != null) ctx.Log($"Fix50: ستونِ مفصل‌نشده {f50Col}  ·  تیرِ امتدادِ غیرِدوگانه (مفصل نشد) {f50Beam}");
            return done;
        }
        catch (Exception ex) { ctx.Log("⚠ خطا در مفصلی کردن اعضا: " + ex.Message); return 0; }
    }
}
