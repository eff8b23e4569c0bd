/*
 * Writes the two phase summaries of the 50% shear wall check as UTF-8 text files in the context's
 * output folder, with a fixed name for each phase, so every run overwrites the previous files.
 * Phase 1 records the crack state, the wall share, the released members, the columns attached to
 * walls, the reduced loads, the saved model and each wall upgrade. Phase 2 records each design
 * ratio with its pass or fail mark, and each design error.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Etabs.Sdk;

/// <summary>گزارشِ متنیِ دو مرحلهٔ کنترلِ ۵۰٪ ِ دیوار در پوشهٔ خروجی.</summary>
public static class TextReport
{
    public static void SavePhase1(ControlContext ctx, ShearWall50Settings settings, bool cracked, int released,
        List<string> wallColumns, int reduced, string savedModel, WallUpgradeOutcome upgrade)
    {
        var sb = new StringBuilder();
        sb.AppendLine("کنترل ۵۰٪ دیوار برشی — مرحلهٔ ۱");
        sb.AppendLine("وضعیت دیوار: " + (cracked ? "ترک‌خورده" : "سالم") + " (" + settings.CrackModeText + ")");
        // Wall50Percent is a fraction, so 0.5 prints as "50٪".
        sb.AppendLine("سهم دیوار: " + (settings.Wall50Percent * 100).ToString("F0") + "٪");
        sb.AppendLine("اعضای مفصلی‌شده: " + released);
        // wallColumns must not be null; its count and the comma-joined names are both written.
        sb.AppendLine("ستون‌های متصل به دیوار: " + wallColumns.Count + " — " + string.Join(", ", wallColumns));
        sb.AppendLine("بارهای زلزلهٔ کاهش‌یافته: " + reduced);
        sb.AppendLine("فایل ساخته‌شده: " + savedModel);
        foreach (WallUpgradeRow r in upgrade.Rows)
            sb.AppendLine("ارتقا: " + r.Story + " / " + r.Pier + ": " + r.OldSection + " ← " + r.NewText + " (" + r.Reason + ")");
        Write(ctx, "ShearWall50_Phase1.txt", sb);
    }

    public static void SavePhase2(ControlContext ctx, WallDesignOutcome outcome)
    {
        var sb = new StringBuilder();
        sb.AppendLine("کنترل ۵۰٪ دیوار برشی — مرحلهٔ ۲");
        sb.AppendLine("نتیجهٔ طراحی خوانده شد: " + (outcome.Read ? "بله" : "خیر"));
        foreach (WallRatio r in outcome.Ratios)
            sb.AppendLine(r.Story + " / " + r.Pier + ": D/C = " + r.Ratio.ToString("F3") + (r.Ok ? " قبول" : " مردود"));
        foreach (WallDesignError e in outcome.Errors)
            sb.AppendLine("خطا: " + e.Story + " / " + e.Pier + ": " + e.Message);
        Write(ctx, "ShearWall50_Phase2.txt", sb);
    }

    private static void Write(ControlContext ctx, string name, StringBuilder sb)
    {
        // Only IOException is caught and logged; any other exception reaches the caller.
        try { File.WriteAllText(Path.Combine(ctx.OutputFolder, name), sb.ToString(), Encoding.UTF8); }
        catch (IOException ex) { ctx.Log("⚠ گزارشِ متنی نوشته نشد: " + ex.Message); }
    }
}
