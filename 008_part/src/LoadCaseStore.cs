/*
 * Holds one set of load case names and persists them to a JSON file under the user's local
 * application data folder, so several plug-in controls share the same names. Defaults supplies the
 * fallback names. Load starts from those defaults and overwrites each property whose key is found
 * in the file with a non-blank value. Save writes every property plus a timestamp. Reading uses
 * one regular expression per key instead of a JSON parser, so it handles only flat string values
 * in the shape that Save writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Etabs.Sdk;

/// <summary>
/// ابزار مشترک برای برنامه‌های افزونه: ذخیره و بازیابی نام‌های Load Case.
///
/// نام‌هایی مثل SPX-drift, SPY-drift, EX, EY, EXN, EXP, EYN, EYP, SX, SY در چند
/// برنامهٔ افزونه به کار می‌روند. این ابزار یک فایل JSON مشترک را می‌خواند/می‌نویسد
/// تا همهٔ برنامه‌ها از یک منبع بخوانند.
/// </summary>
public class LoadCaseStore
{
    /// <summary>نام پوشهٔ مشترک داخل پوشهٔ داده‌های محلی کاربر.</summary>
    public const string SharedFolderName = "PluginShared";

    /// <summary>نام فایل تنظیمات مشترک Load Case.</summary>
    public const string FileName = "loadcases.json";

    // ---- نام‌های Load Case (یک مجموعهٔ واحد برای همهٔ برنامه‌ها) ----
    public string SpxDriftName { get; set; }
    public string SpyDriftName { get; set; }
    public string ExName { get; set; }
    public string EyName { get; set; }
    public string SxName { get; set; }
    public string SyName { get; set; }
    public string EynName { get; set; }
    public string EypName { get; set; }
    public string ExnName { get; set; }
    public string ExpName { get; set; }
    public string SpyName { get; set; }
    public string SpxName { get; set; }
    public string EyDriftName { get; set; }
    public string ExDriftName { get; set; }

    /// <summary>زمان آخرین ذخیره (فقط برای نمایش در گزارش).</summary>
    public string UpdatedAt { get; set; }

    /// <summary>آیا مقادیر از فایل خوانده شده‌اند یا این‌ها همان پیش‌فرض‌ها هستند.</summary>
    public bool FromFile { get; set; }

    /// <summary>نام‌های پیش‌فرض.</summary>
    public static LoadCaseStore Defaults()
    {
        return new LoadCaseStore
        {
            SpxDriftName = "SPX-drift",
            SpyDriftName = "SPY-drift",
            ExName = "EX",
            EyName = "EY",
            SxName = "SX",
            SyName = "SY",
            EynName = "EYN",
            EypName = "EYP",
            ExnName = "EXN",
            ExpName = "EXP",
            SpyName = "SPY",
            SpxName = "SPX",
            EyDriftName = "EYdrift",
            ExDriftName = "EXdrift",
            UpdatedAt = "",
            FromFile = false
        };
    }

    /// <summary>مسیر کامل فایل تنظیمات مشترک.</summary>
    public static string FilePath()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The path is LocalApplicationData, then a fixed application folder, then PluginShared,
        // then loadcases.json; Save and Load both go through this method, so they always agree on
        // the location.
        return Path.Combine(Path.Combine(Path.Combine(localAppData, "NezamCheck"), SharedFolderName), FileName);
    }

    /// <summary>
    /// خواندن نام‌های Load Case از فایل مشترک.
    /// اگر فایل وجود نداشته باشد یا خوانده نشود، پیش‌فرض‌ها برگردانده می‌شوند.
    /// </summary>
    public static LoadCaseStore Load(ControlContext ctx)
    {
        // Defaults are filled in first, so a missing file, a missing key or an exception still
        // leaves every name usable.
        LoadCaseStore store = Defaults();
        try
        {
            string path = FilePath();
            if (!File.Exists(path))
            {
                if (ctx != null)
                    ctx.Log("ℹ️ تنظیمات Load Cases ذخیره نشده — از پیش‌فرض‌ها استفاده می‌شود. برای تغییر، کنترل «تنظیمات Load Cases» را یک بار اجرا کنید.");
                return store;
            }

            string json = File.ReadAllText(path, Encoding.UTF8);
            // Each key is looked up independently, so a file written with fewer keys keeps the
            // defaults for the absent ones.
            store.SpxDriftName = Read(json, "SpxDriftName", store.SpxDriftName);
            store.SpyDriftName = Read(json, "SpyDriftName", store.SpyDriftName);
            store.ExName = Read(json, "ExName", store.ExName);
            store.EyName = Read(json, "EyName", store.EyName);
            store.SxName = Read(json, "SxName", store.SxName);
            store.SyName = Read(json, "SyName", store.SyName);
            store.EynName = Read(json, "EynName", store.EynName);
            store.EypName = Read(json, "EypName", store.EypName);
            store.ExnName = Read(json, "ExnName", store.ExnName);
            store.ExpName = Read(json, "ExpName", store.ExpName);
            store.SpyName = Read(json, "SpyName", store.SpyName);
            store.SpxName = Read(json, "SpxName", store.SpxName);
            store.EyDriftName = Read(json, "EyDriftName", store.EyDriftName);
            store.ExDriftName = Read(json, "ExDriftName", store.ExDriftName);
            // UpdatedAt falls back to an empty string, which the log line below treats as "no
            // timestamp".
            store.UpdatedAt = Read(json, "UpdatedAt", "");
            // FromFile is set only after all reads have finished; an exception before this point
            // leaves it false.
            store.FromFile = true;

            if (ctx != null)
                ctx.Log("✅ نام‌های Load Case از تنظیمات مشترک خوانده شد" +
                    (string.IsNullOrEmpty(store.UpdatedAt) ? "" : " (آخرین ذخیره: " + store.UpdatedAt + ")"));
        }
        catch (Exception ex)
        {
            // A read error logs a warning and returns the defaults together with any names already
            // read before the failure.
            if (ctx != null)
                ctx.Log("⚠️ خطا در خواندن تنظیمات Load Cases: " + ex.Message + " — از پیش‌فرض‌ها استفاده می‌شود.");
        }
        return store;
    }

    /// <summary>ذخیرهٔ نام‌های Load Case در فایل مشترک (برای استفادهٔ سایر برنامه‌ها).</summary>
    public string Save(ControlContext ctx)
    {
        // Save has no try block, so directory or write errors reach the caller.
        string path = FilePath();
        string dir = Path.GetDirectoryName(path);
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // The invariant culture keeps "/" and ":" literal, so the stamp reads like "2024/03/05
        // 14:07:09" whatever the machine's locale.
        UpdatedAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine(Line("SpxDriftName", SpxDriftName));
        sb.AppendLine(Line("SpyDriftName", SpyDriftName));
        sb.AppendLine(Line("ExName", ExName));
        sb.AppendLine(Line("EyName", EyName));
        sb.AppendLine(Line("SxName", SxName));
        sb.AppendLine(Line("SyName", SyName));
        sb.AppendLine(Line("EynName", EynName));
        sb.AppendLine(Line("EypName", EypName));
        sb.AppendLine(Line("ExnName", ExnName));
        sb.AppendLine(Line("ExpName", ExpName));
        sb.AppendLine(Line("SpyName", SpyName));
        sb.AppendLine(Line("SpxName", SpxName));
        sb.AppendLine(Line("EyDriftName", EyDriftName));
        sb.AppendLine(Line("ExDriftName", ExDriftName));
        // UpdatedAt is written last and without the trailing comma that Line adds, which keeps the
        // object valid JSON.
        sb.AppendLine("  \"UpdatedAt\": \"" + Escape(UpdatedAt) + "\"");
        sb.AppendLine("}");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        if (ctx != null)
            ctx.Log("💾 تنظیمات ذخیره شد: " + path);
        return path;
    }

    private static string Line(string key, string value)
    {
        return "  \"" + key + "\": \"" + Escape(value) + "\",";
    }

    private static string Escape(string value)
    {
        // A null or empty name is written as "", and Read later turns a blank value back into its
        // fallback, so a name can never be stored as empty.
        if (string.IsNullOrEmpty(value))
            return "";
        // Only backslashes and double quotes are escaped; backslashes are doubled first, so the
        // backslash added in front of a quote is not doubled again.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string Read(string json, string key, string fallback)
    {
        try
        {
            // The pattern matches the quoted key, optional whitespace around the colon, and a
            // quoted value that may contain escaped characters; the key is inserted as-is, and
            // only the first occurrence in the text is used.
            var m = System.Text.RegularExpressions.Regex.Match(
                json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success)
                return fallback;
            string val = m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
            // Whitespace-only values count as missing and return the fallback.
            return string.IsNullOrWhiteSpace(val) ? fallback : val;
        }
        catch
        {
            return fallback;
        }
    }
}
