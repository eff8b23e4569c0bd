/*
 * Checks a hand-drawn DXF by reading its S-* layers and assembling a proposed Building, without
 * building an analysis model. It returns report lines. The first line is either a summary of
 * element counts or a ✖ error. Any further lines are deduplicated ⚠ warnings from sheet reading,
 * frame assembly and the stories. Each stage that fails returns early with what it gathered so
 * far. Any unexpected exception replaces the whole report with a single read-failure line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>نقشهٔ عامِ دستیِ فرُگ (نه «راهنمای قالب») را بدون ساختن مدل وارسی می‌کند:
/// لایه‌های S-* خوانده شود و مدلِ پیشنهادی (طبقه‌ها و بار) ساخته شود تا هشدارهای مدل‌سازی
/// و شمارِ عناصر دیده شود.</summary>
public static class DrawingCheck
{
    /// <summary>پیامِ نقشهٔ بدونِ لایهٔ سازه.</summary>
    public const string NoLayersMessage =
        "در نقشه هیچ ستون، تیر یا دیوارِ برشی روی لایه‌های سازه (S-COLUMN، S-BEAM-…، S-SHEARWALL) پیدا " +
        "نشد. نقشه را روی لایه‌های قالب بکشید (صفحهٔ «نقشه» ← «باز کردن قالب لایه‌ها» و «راهنمای لایه‌ها») " +
        "و نامِ لایه‌ها را وارسی کنید؛ مثلاً S_COLUMN با خطِ زیر خوانده نمی‌شود.";

    /// <summary>سطرهای گزارش را برمی‌گرداند (خطِ نخست خلاصه، بقیه هشدار).</summary>
    public static string[] Run(string dxfPath)
    {
        var lines = new List<string>();
        try
        {
            // A missing file returns a single line before any parsing.
            if (!File.Exists(dxfPath)) return new[] { "✖ فایل پیدا نشد." };
            var dxf = DxfFile.Read(dxfPath);
            if (!StructLayers.Present(dxf))
            {
                lines.Add("✖ " + NoLayersMessage);
                // After the no-layers message, the report lists whatever StructLayers.ForeignParts
                // finds in the drawing.
                lines.AddRange(StructLayers.ForeignParts(dxf));
                return lines.ToArray();
            }
            var sheets = StructLayers.Read(dxf, 0.25, _ => { });
            // Only lines starting with ⚠ are kept from StructLayers.LastWarnings, taken right
            // after Read.
            var sheetWarns = new List<string>(StructLayers.LastWarnings.Where(IsWarning));
            if (sheets.Count == 0)
            {   // لایه هست ولی شیتی نیست: S-ORIGIN یا برچسبِ S-STORY گم‌اند
                lines.Add("✖ لایه‌های سازه (S-*) در نقشه هست ولی شیتی خوانده نشد — نشانِ S-ORIGIN و برچسبِ S-STORY را وارسی کنید.");
                lines.AddRange(sheetWarns);
                return lines.ToArray();
            }
            // The load inputs are fixed for the check, because only counts and warnings are
            // reported, not loads.
            var i = new LoadInputs
            {
                ExtMaterial = "آجر سفال (سوراخ‌دار رسی)", IntMaterial = "آجر سفال (سوراخ‌دار رسی)", Stone = "تراورتن",
                StoryCountForm = 0, BasementCountForm = -1
            };
            Building b;
            try
            {
                // Only InvalidOperationException is turned into a ✖ line with the sheet warnings;
                // any other exception reaches the outer catch and clears the report.
                b = LayeredBuilding.Assemble(sheets, 3.2, 3.2, i, null, "",
                                             Codes.MaxSpan("joist"), _ => { }, null);
            }
            catch (InvalidOperationException ex)
            {
                lines.Add("✖ " + ex.Message);
                lines.AddRange(sheetWarns);
                return lines.ToArray();
            }
            lines.Add(Summary(b));
            // هشدارهای قاب را هم بده
            sheetWarns.AddRange(b.Notes.Where(IsWarning));
            sheetWarns.AddRange(b.Stories.SelectMany(s => s.Warnings.Select(w => "⚠ " + w.Text)));
            // Frame notes are filtered to ⚠ lines and story warnings get a ⚠ prefix. Distinct
            // drops repeats and keeps first-seen order.
            lines.AddRange(sheetWarns.Distinct());
        }
        catch (Exception ex) { lines.Clear(); lines.Add("✖ نقشه خوانده نشد: " + ex.Message); }
        return lines.ToArray();
    }

    /// <summary>آیا خط با نمادِ هشدار آغاز می‌شود؟</summary>
    static bool IsWarning(string s) => s != null && s.TrimStart().StartsWith("⚠");

    static string Summary(Building b)
    {
        // Counts go by name prefix. Roof and penthouse stories are removed from the "Story" count,
        // so Story1–Story4 with Story4 as roof count as 3 stories plus "بام". One penthouse adds a
        // word and more than one adds a count.
        int bas = b.Stories.Count(s => s.Def.Name.StartsWith("Basement"));
        int stories = b.Stories.Count(s => s.Def.Name.StartsWith("Story") &&
                                           s.Def.Name != b.RoofStoryName && !b.PenthouseStoryNames.Contains(s.Def.Name));
        var parts = new List<string> { stories + " طبقه" };
        if (b.RoofStoryName != null) parts.Add("بام");
        if (b.PenthouseStoryNames.Count == 1) parts.Add("خرپشته");
        else if (b.PenthouseStoryNames.Count > 1) parts.Add(b.PenthouseStoryNames.Count + " ترازِ خرپشته");
        if (bas > 0) parts.Add(bas + " زیرزمین");
        int rounds = b.Columns.Count(c => c.Round);
        return string.Join(" + ", parts) + "، " + b.Columns.Count + " ستون" +
               (rounds > 0 ? " (" + rounds + " دایره‌ای)" : "") + "، " + b.GridBeams.Count + " تیر، " +
               b.Walls.Count + " دیوارِ برشی";
    }
}
