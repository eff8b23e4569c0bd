/*
 * Builds the drawing options from the plugin form through ControlContext, giving every value a
 * default so a missing control still yields a usable settings object.
 */
using System;
using System.IO;
using Etabs.Sdk;

/// <summary>
/// تنظیمات رسم‌ فنی (نقشه‌کشی) سازه‌های فولادی تهیه شده از نرم‌افزار ایتبز (ETABS).
/// </summary>
public class SteelDrawingSettings
{
    /// <summary>
    /// FromForm never leaves this empty.
    /// </summary>
    public string ProjectTitle { get; set; }
    public string ConnectionsJsonPath { get; set; }

    // 📄 شیت‌های نقشه و اتصالات
    public bool GenerateColumnPlan { get; set; }
    public bool GenerateFramingPlans { get; set; }
    public bool GenerateColumnSchedule { get; set; }
    public bool GenerateConnectionDetails { get; set; }
    public bool GenerateBOM { get; set; }

    // 🌐 ایزومتریک سه بعدی سازه
    public bool Generate3DModel { get; set; }
    public bool AutoCopeBeams { get; set; }
    public bool IncludeStudsAndUnp { get; set; }
    public string Floor3DType { get; set; }
    public string Foundation3DType { get; set; }

    // ⚖️ چگالی فولاد
    public double SteelDensityKgPerM3 { get; set; }

    /// <summary>خواندن تنظیمات از فرم افزونه.</summary>
    public static SteelDrawingSettings FromForm(ControlContext ctx)
    {
        SteelDrawingSettings settings = new SteelDrawingSettings();
        settings.ProjectTitle = (ctx.GetText("ProjectTitle", "") ?? "").Trim();
        // An empty title falls back to the ETABS model's file name without extension. Any
        // exception while reading the path is ignored, and a fixed title is used if the name is
        // still empty.
        if (string.IsNullOrEmpty(settings.ProjectTitle))
        {
            try
            {
                string modelPath = ctx.Etabs != null ? ctx.Etabs.ModelPath : "";
                if (!string.IsNullOrWhiteSpace(modelPath))
                {
                    settings.ProjectTitle = Path.GetFileNameWithoutExtension(modelPath);
                }
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(settings.ProjectTitle))
            {
                settings.ProjectTitle = "STEEL STRUCTURE PROJECT";
            }
        }

        // A missing text control becomes an empty string after trimming, never null.
        settings.ConnectionsJsonPath = (ctx.GetText("ConnectionsJsonPath", "") ?? "").Trim();
        settings.GenerateColumnPlan = ctx.GetBool("GenerateColumnPlan", true);
        settings.GenerateFramingPlans = ctx.GetBool("GenerateFramingPlans", true);
        settings.GenerateColumnSchedule = ctx.GetBool("GenerateColumnSchedule", true);
        settings.GenerateConnectionDetails = ctx.GetBool("GenerateConnectionDetails", true);
        settings.GenerateBOM = ctx.GetBool("GenerateBOM", true);
        settings.Generate3DModel = ctx.GetBool("Generate3DModel", true);
        settings.AutoCopeBeams = ctx.GetBool("AutoCopeBeams", true);
        settings.IncludeStudsAndUnp = ctx.GetBool("IncludeStudsAndUnp", true);
        // The floor and foundation defaults apply both when the control is missing and when
        // GetText returns null.
        settings.Floor3DType = ctx.GetText("Floor3DType", "عرشه فولادی (گل\u200Cمیخ)") ?? "عرشه فولادی (گل\u200Cمیخ)";
        settings.Foundation3DType = ctx.GetText("Foundation3DType", "پی گسترده / نواری") ?? "پی گسترده / نواری";
        settings.SteelDensityKgPerM3 = ctx.GetNumber("SteelDensityKgPerM3", 7850.0);
        // Densities outside 7000 to 8500 kg/m3 are reset to 7850, with both ends counted as valid;
        // 9000 becomes 7850.
        if (settings.SteelDensityKgPerM3 < 7000.0 || settings.SteelDensityKgPerM3 > 8500.0)
        {
            settings.SteelDensityKgPerM3 = 7850.0;
        }
        return settings;
    }
}
