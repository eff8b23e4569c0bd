/*
 * Computes each beam's tension-rebar ratio and flags beams above the configured limit. ComputeAll
 * first lets BeamRebarSelector pick bar counts and sizes, using section widths looked up by name.
 * If that step fails it is only logged, and the ratio pass runs anyway. Flags and the ratio are
 * written back onto the shared BeamRebarInfo objects that the report later reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ETABSv1;
using Etabs.Sdk;

public static class RebarPercentage
{
    /// <summary>
    /// Bar diameter used for the effective depth whenever a beam has no positive BarSize.
    /// </summary>
    public const int AssumedBarDiameter = 20;

    public static void ComputeAll(
        ControlContext ctx,
        Dictionary<string, BeamRebarInfo> beams,
        BeamRebarPercentageSettings settings,
        SectionInfoExtractor sections)
    {
        try
        {
            BeamRebarSelector.SelectAndCount(beams.Values, settings, secName =>
            {
                var info = sections.GetSectionInfo(secName);
                return info != null ? info.Width : 0;
            });
        }
        catch (Exception ex)
        {
            ctx.Log($"⚠️ محاسبه‌ی تعداد/قطر میلگرد ناموفق بود: {ex.Message}");
        }

        Calculate(ctx, beams, settings, sections);
    }

    /// <summary>
    /// Reduces effective depth when bars cannot fit in one row. With b=300, cover 40, tie 10 and db
    /// 20, clearSpacing is 26.6 and perRow is floor(226.6/46.6)=4, so 5 bars give a shift of
    /// (20+25)/2=22.5 while 4 bars give 0.
    /// </summary>
    private static double SecondRowShift(int count, int db, double b, BeamRebarPercentageSettings settings)
    {
        if (count <= 1 || db <= 0) return 0;
        double clearSpacing = Math.Max(db, Math.Max(25.0, 26.6));
        int perRow = (int)Math.Floor((b - 2.0 * (settings.Cover + settings.TieDiameter) + clearSpacing) / (db + clearSpacing));
        // A width that fits fewer than two bars per row also gives no shift.
        if (perRow < 2 || count <= perRow) return 0;
        return (db + 25.0) / 2.0;
    }

    private static void Calculate(
        ControlContext ctx,
        Dictionary<string, BeamRebarInfo> beams,
        BeamRebarPercentageSettings settings,
        SectionInfoExtractor sections)
    {
        try
        {
            int violatingCount = 0;

            foreach (var kvp in beams)
            {
                var beam = kvp.Value;
                // Flags are reset on every run so earlier results do not carry over.
                beam.Violates = false;
                beam.NotChecked = false;

                // An ETABS design error marks the beam violating and counts it, but the ratio is
                // still computed below when section data allows.
                if (beam.DesignError != null)
                {
                    beam.Violates = true;
                    violatingCount++;
                    ctx.Log($"  🔴 {beam.Label}/{beam.Story} ({beam.UniqueName}): طراحیِ ایتبس رد — {beam.DesignError}");
                }

                // Skipped beams are marked NotChecked, yet a violation set from a design error
                // above is kept.
                if (string.IsNullOrEmpty(beam.DesignSection))
                {
                    beam.NotChecked = true;
                    ctx.Log($"⚠️ {beam.UniqueName}: Design Section یافت نشد — ρ کنترل نشد");
                    continue;
                }

                var secInfo = sections.GetSectionInfo(beam.DesignSection);
                if (secInfo == null || !secInfo.IsBeam)
                {
                    beam.NotChecked = true;
                    ctx.Log($"⚠️ {beam.UniqueName}: اطلاعات سکشن یافت نشد — ρ کنترل نشد");
                    continue;
                }

                double sectionWidth = secInfo.Width;
                double sectionHeight = secInfo.Height;
                beam.SectionArea = sectionWidth * sectionHeight;

                int barDiameter = beam.BarSize > 0 ? beam.BarSize : AssumedBarDiameter;
                // d = h − cover − tie − db/2; for h=500, cover 40, tie 10 and db 20 this gives
                // 440. A non-positive result falls back to the full height.
                double effectiveDepth = sectionHeight - settings.Cover - settings.TieDiameter - barDiameter / 2.0;
                if (effectiveDepth <= 0)
                {
                    effectiveDepth = sectionHeight;
                }

                double divisor = sectionWidth * effectiveDepth;
                if (divisor <= 0) continue;

                // Top and bottom faces each get their own depth, reduced when their own bar count
                // needs a second row.
                double effTop = effectiveDepth - SecondRowShift(beam.NumTop, barDiameter, sectionWidth, settings);
                double effBou = effectiveDepth - SecondRowShift(beam.NumBot, barDiameter, sectionWidth, settings);

                // If the shifted depth is not positive, the unshifted b·d is used instead. For
                // example, AsBot=1500, b=300 and d=440 give 1500/132000 ≈ 0.0114.
                double rhoTop = effTop > 0 ? beam.AsTop / (sectionWidth * effTop) : beam.AsTop / divisor;
                double rhoBot = effBou > 0 ? beam.AsBot / (sectionWidth * effBou) : beam.AsBot / divisor;

                // The governing ratio is the larger face; only a value strictly above the limit
                // counts as a violation.
                beam.RebarPercentage = Math.Max(rhoTop, rhoBot);

                if (beam.RebarPercentage > settings.MaxRebarPercentage)
                {
                    // Prevents counting a beam twice when it was already flagged for a design
                    // error.
                    if (!beam.Violates)
                        violatingCount++;

                    beam.Violates = true;
                    ctx.Log($"  🔴 {beam.UniqueName}: ρ={beam.RebarPercentage.ToString("P")} (بالا={rhoTop.ToString("P")}, پایین={rhoBot.ToString("P")}, d={effectiveDepth.ToString("F0")}) حد: {settings.MaxRebarPercentage.ToString("P")}");
                }
            }

            ctx.Log($"✅ محاسبات تکمیل شد - {violatingCount} تیر مشکل‌دار");
        }
        catch (Exception ex)
        {
            ctx.Log($"خطا در CalculateRebarPercentages: {ex.Message}");
            throw;
        }
    }
}
