using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Etabs.Sdk;

/// <summary>
/// What every drawing plug-in writes in its title block - brand, project, designer - and
/// where the finished drawing is saved.
/// </summary>
public static class TitleBlock
{
    /// <summary>Titles of the sheets drawn in this run; the first one names the saved file.</summary>
    public static readonly List<string> Drawn = new List<string>();

    /// <summary>The brand name, from the environment; without it Eldafen.</summary>
    public static string Brand { get { return BrandEnv("APP_BRAND_NAME", "Eldafen"); } }

    /// <summary>The brand as written on the sheet.</summary>
    public static string Logo { get { return BrandEnv("APP_BRAND_LOGO", "ELDAFEN"); } }

    static string BrandEnv(string name, string fallback)
    {
        // If the variable cannot be read, the default brand is used.
        try { string v = Environment.GetEnvironmentVariable(name); return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }
        catch { return fallback; }
    }

    /// <summary>The project name from the form, else the model file's name.</summary>
    public static string ProjectOf(ControlContext ctx)
    {
        string name = (ctx.GetText("ProjectName", "") ?? "").Trim();
        if (name.Length > 0) return name;
        return string.IsNullOrEmpty(ctx.ModelPath) ? "" : Path.GetFileNameWithoutExtension(ctx.ModelPath);
    }

    /// <summary>The designer from the form, else the engineer the program was set up with.</summary>
    public static string DesignerOf(ControlContext ctx)
    {
        string name = (ctx.GetText("Designer", "") ?? "").Trim();
        return name.Length > 0 ? name : (ctx.GetText("EngineerName", "") ?? "").Trim();
    }

    /// <summary>The sheet date from the form, else today.</summary>
    public static string DateOf(ControlContext ctx)
    {
        string date = (ctx.GetText("SheetDate", "") ?? "").Trim();
        return date.Length > 0 ? date : DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The code of sheet no: the prefix and two digits, "F-" and 2 give "F-02".</summary>
    public static string Code(ControlContext ctx, string prefix, int no)
    {
        return (prefix ?? "") + no.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>The stamp of one sheet with the form's project, designer and date; the sheet counts as drawn.</summary>
    public static SheetStamp From(ControlContext ctx, string title, string code, string scale, string plugin, string version)
    {
        if (!Drawn.Contains(title)) Drawn.Add(title);
        return new SheetStamp { Title = title, Code = code, Scale = scale, Plugin = plugin, Version = version,
            Project = ProjectOf(ctx), Designer = DesignerOf(ctx), Date = DateOf(ctx) };
    }

    /// <summary>
    /// Draws a sheet's frame from (x0, y0) to (x1, y1) and its title stamp in the lower right
    /// corner; sizes are paper millimetres times the scale.
    /// </summary>
    public static void Sheet(ICad cad, double x0, double y0, double x1, double y1, double scale, SheetStamp s)
    {
        double m = 10 * scale, h = 2.5 * scale, row = 6 * scale, w = Math.Min(120 * scale, x1 - x0 - 2 * m);
        cad.Layer("FORG_SHEET", 7);
        cad.Polyline(new[] { x0, y0, x1, y0, x1, y1, x0, y1 }, true);
        cad.Polyline(new[] { x0 + m, y0 + m, x1 - m, y0 + m, x1 - m, y1 - m, x0 + m, y1 - m }, true);
        string[] lines = { s.Title, "SCALE: " + s.Scale + "    SHEET: " + s.Code, "DATE: " + s.Date, "DESIGNER: " + s.Designer,
            "PROJECT: " + s.Project, Logo + "  " + s.Plugin + " v" + s.Version };
        double sx = x1 - m - w, sy = y0 + m;
        cad.Polyline(new[] { sx, sy, x1 - m, sy, x1 - m, sy + row * lines.Length, sx, sy + row * lines.Length }, true);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) cad.Line(sx, sy + row * i, x1 - m, sy + row * i);
            cad.Text(lines[i], sx + h, sy + row * i + (row - h) / 2, h);
        }
    }

    /// <summary>The run is a step of a project chain, which keeps its values beside the model.</summary>
    public static bool InSet(ControlContext ctx)
    {
        string model = ctx.ModelPath ?? "";
        return model.Length > 0 && File.Exists(Path.Combine(Path.GetDirectoryName(model) ?? "", "_pack_values.json"));
    }

    /// <summary>
    /// Saves the drawing as Drawings\&lt;model&gt; - &lt;first sheet&gt;.dwg in the output folder, when asked
    /// or in a set, and returns its path; otherwise it returns the path the drawing already has.
    /// </summary>
    public static string Finish(ControlContext ctx, bool save)
    {
        if (!save && !InSet(ctx)) return ctx.Cad.DrawingPath;
        string folder = Path.Combine(ctx.OutputFolder, "Drawings");
        Directory.CreateDirectory(folder);
        string name = ProjectOf(ctx) + " - " + (Drawn.Count > 0 ? Drawn[0] : "DRAWING");
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        string path = Path.Combine(folder, name + ".dwg");
        ctx.Cad.SaveAs(path);
        ctx.Log("نقشه ذخیره شد: " + path);
        return path;
    }
}

/// <summary>The title data of one sheet.</summary>
public class SheetStamp
{
    public string Title = "", Code = "", Scale = "", Plugin = "", Version = "", Project = "", Designer = "", Date = "";
}
