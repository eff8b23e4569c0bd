using System;
using Etabs.Sdk;
using ETABSv1;

public static class BuildingHeightReader
{
    /// <summary>
    /// Height in meters, used only when neither the user nor the model gives a positive value.
    /// </summary>
    public const double Fallback = 30.0;

    /// <summary>
    /// ارتفاع ساختمان — فقط تا تراز بام:
    /// ۱) اگر کاربر وارد کرده باشد از همان استفاده می‌شود — زیرزمین که روی خاک است جزوِ ارتفاع نیست، پس عدد را خودکار کم و زیاد نمی‌کنیم و وارسی با عدد دست‌کاریِ کاربر است؛
    /// ۲) وگرنه خودکار از ترازِ پایه تا ترازِ بام؛
    /// ۳) وگرنه از کفِ تا بالاترین ترازِ مدلِ ETABS.
    /// </summary>
    public static double Resolve(ControlContext ctx, cSapModel sap, PeriodControlParameters parameters)
    {
        var outcome = RoofStories.Get(ctx, sap, ctx.GetText("BaseStoryName", ""));

        // A user value takes precedence only when it is positive; zero or a negative value means
        // it was not entered.
        if (parameters != null && parameters.BuildingHeightMeters > 0)
        {
            ctx.Log("ارتفاع ساختمان برای ۲۸۰۰ (تا بام): " + parameters.BuildingHeightMeters.ToString("F2") + " متر");
            return parameters.BuildingHeightMeters;
        }

        ctx.Log("ارتفاع ساختمان توسط کاربر وارد نشده — تلاش برای خواندن از مدل ETABS");

        if (outcome.Read && outcome.Height > 0)
        {
            ctx.Log("ارتفاع ساختمان طبقِ تعریفِ ۲۸۰۰ (ترازِ پایه تا " + outcome.HeightTop + "): " + outcome.Height.ToString("F2") + " متر");
            return outcome.Height;
        }

        // FromModel returns 0 on any failure, so only a positive result is accepted.
        double read = FromModel(ctx, sap);
        if (read > 0) return read;

        ctx.Log("نمی\u200Cتوان ارتفاع را خواند — استفاده از مقدار پیش\u200Cفرض ۳۰ متر");
        return Fallback;
    }

    public static double FromModel(ControlContext ctx, cSapModel sap)
    {
        try
        {
            double baseElev = 0.0; int n = 0;
            string[] names = null; double[] elevs = null; double[] heights = null;
            bool[] masters = null; string[] similar = null; bool[] splice = null;
            double[] spliceHeights = null; int[] colors = null;

            int ret = sap.Story.GetStories_2(
                ref baseElev, ref n, ref names, ref elevs, ref heights,
                ref masters, ref similar, ref splice, ref spliceHeights, ref colors);

            if (ret == 0 && n > 0 && elevs != null)
            {
                double maxElev = elevs[0];
                // Including the model base elevation measures height from it when it is below
                // every story.
                double minElev = Math.Min(elevs[0], baseElev);
                for (int i = 1; i < n; i++)
                {
                    if (elevs[i] > maxElev) maxElev = elevs[i];
                    if (elevs[i] < minElev) minElev = elevs[i];
                }
                // For example, base 0 with stories from 3 to 15 gives 15 − 0 = 15 m.
                return maxElev - minElev;
            }
        }
        catch (Exception ex) { ctx.Log("خطا در خواندن ارتفاع از ETABS: " + ex.Message); }

        return 0.0;
    }
}
