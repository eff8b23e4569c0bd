using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Etabs.Sdk;

/// <summary>
/// مدلِ SAFE ِ «طراحیِ فونداسیون» (‎&lt;مدل&gt;-FND.FDB‎) و فایل‌های کنارش (‎-punching.csv‎، ‎-shear.csv‎)
/// که آن کنترل برای نقشه می‌نویسد؛ طول‌های آن فایل‌ها متر است و اینجا میلی‌متر می‌شوند.
/// </summary>
public static class SafeHandOff
{
    public static string PunchingCsv = "", ShearCsv = "";
    /// <summary>FDB فقط با نامِ فایلِ مدل در اجراهای پیشین پیدا شد.</summary>
    public static bool ByName;
    /// <summary>مدلِ ایتبس بعد از FDB ذخیره شده است.</summary>
    public static bool Stale;

    /// <summary>
    /// FDB به ترتیب: فایلِ فرم (SafeModelPath)، خروجیِ گامِ «طراحیِ فونداسیون» (ورودیِ SafeModelPath یا
    /// FoundationRunFolder)، کنارِ مدل، و سرانجام با نامِ مدل در اجراهای پیشین (APP_RUNS_ROOT). null وقتی نیست.
    /// </summary>
    public static string Find(ControlContext ctx, out string label)
    {
        ByName = false;
        Stale = false;
        label = "";
        string model = (ctx.Etabs != null ? ctx.Etabs.ModelPath : null) ?? ctx.ModelPath ?? "";
        string name = Path.GetFileNameWithoutExtension(model) + "-FND.FDB";
        string found = null;

        string form = (ctx.GetText("SafeModelPath", "") ?? "").Trim().Trim('"');
        string input = (ctx.InputText("SafeModelPath", "") ?? "").Trim();
        string runFolder = ctx.InputText("FoundationRunFolder", "") ?? "";
        if (form.Length > 0 && File.Exists(form)) { found = form; label = "فایلِ فرم"; }
        else if (input.Length > 0 && File.Exists(input)) { found = input; label = "گامِ «طراحیِ فونداسیون»"; }
        else if (runFolder.Length > 0 && Directory.Exists(runFolder)
                 && (found = Newest(Directory.GetFiles(runFolder, "*-FND.FDB"))) != null) label = "پوشهٔ «طراحیِ فونداسیون»";
        else if (model.Length > 0 && File.Exists(Path.Combine(Path.GetDirectoryName(model) ?? "", name)))
        { found = Path.Combine(Path.GetDirectoryName(model) ?? "", name); label = "کنارِ مدل"; }
        else
        {
            string runs = Environment.GetEnvironmentVariable("APP_RUNS_ROOT") ?? "";
            try
            {
                if (model.Length > 0 && runs.Length > 0 && Directory.Exists(runs)
                    && (found = Newest(Directory.GetFiles(runs, name, SearchOption.AllDirectories))) != null)
                { ByName = true; label = "اجرای پیشین، با نامِ مدل"; }
            }
            catch (Exception ex) { ctx.Log("جست‌وجوی اجراهای پیشین نشد: " + ex.Message); }
        }

        // The host saves the model copy right after the foundation step, so a few minutes later is still the same model.
        if (found != null && File.Exists(model))
            Stale = File.GetLastWriteTimeUtc(model) > File.GetLastWriteTimeUtc(found).AddMinutes(5);
        return found;
    }

    static string Newest(IEnumerable<string> files)
    {
        return files.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// <summary>پانچِ هر ستون از تعادل (کنترلِ «طراحیِ فونداسیون»)؛ فایلِ خراب فهرستِ خالی می‌دهد.</summary>
    public static List<WPunch> ReadPunching(string path, Action<string> log)
    {
        var list = new List<WPunch>();
        foreach (Dictionary<string, string> r in Rows(path, log))
        {
            var p = new WPunch
            {
                Point = Cell(r, "Point"), Location = Cell(r, "Location"), Status = Cell(r, "Status"),
                X = Num(r, "X") * 1000, Y = Num(r, "Y") * 1000, Ratio = Num(r, "Ratio"),
                PlainRatio = r.ContainsKey("PlainRatio") && Cell(r, "PlainRatio").Length > 0 ? Num(r, "PlainRatio") : double.NaN,
                Remedy = Cell(r, "Remedy"), RemedyText = Cell(r, "RemedyText"),
                Cx = Num(r, "Cx") * 1000, Cy = Num(r, "Cy") * 1000, StirZone = Num(r, "StirZone") * 1000,
            };
            if (p.Remedy == "Cap")
                p.Cap = new[] { Num(r, "CapX0") * 1000, Num(r, "CapY0") * 1000, Num(r, "CapX1") * 1000, Num(r, "CapY1") * 1000 };
            list.Add(p);
        }
        log("پانچ از " + Path.GetFileName(path) + ": " + list.Count + " ستون.");
        return list;
    }

    /// <summary>راهِ حلِ برشِ یک‌طرفه در هر ناحیهٔ نوار (As ِ طولیِ بیشتر یا خاموت).</summary>
    public static List<WShearFix> ReadShear(string path, Action<string> log)
    {
        var list = Rows(path, log).Select(r => new WShearFix
        {
            Strip = Cell(r, "Strip"), AlongX = Cell(r, "AlongX") == "1", Remedy = Cell(r, "Remedy"),
            Top = string.Equals(Cell(r, "Face"), "Top", StringComparison.OrdinalIgnoreCase),
            A0 = Num(r, "A0") * 1000, A1 = Num(r, "A1") * 1000, Coord = Num(r, "Coord") * 1000, Width = Num(r, "Width") * 1000,
            AsReq = Num(r, "AsReq"), Text = Cell(r, "Text"),
        }).ToList();
        log("برشِ یک‌طرفه از " + Path.GetFileName(path) + ": " + list.Count + " ناحیه.");
        return list;
    }

    /// <summary>ردیف‌های CSV با نامِ ستون‌های سطرِ اول (متنِ آزاد در آن کاما ندارد).</summary>
    static List<Dictionary<string, string>> Rows(string path, Action<string> log)
    {
        var rows = new List<Dictionary<string, string>>();
        try
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0) return rows;
            string[] head = lines[0].Split(',');
            foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0))
            {
                string[] cells = line.Split(',');
                var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < head.Length && i < cells.Length; i++) r[head[i].Trim()] = cells[i].Trim();
                rows.Add(r);
            }
        }
        catch (Exception ex) { log(Path.GetFileName(path) + " خوانده نشد: " + ex.Message); }
        return rows;
    }

    static string Cell(Dictionary<string, string> r, string key)
    {
        string v;
        return r.TryGetValue(key, out v) ? v : "";
    }

    static double Num(Dictionary<string, string> r, string key)
    {
        double d;
        return double.TryParse(Cell(r, key), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
    }
}
