using System;
using System.IO;

namespace ETABS.Core.Services
{
    /// <summary>
    /// نام و پوشه‌های برنامه. برنامه‌ای که با نامِ دیگری اجرا می‌شود (مثلاً brarovel) این مقادیر را هنگامِ شروع می‌گذارد.
    /// </summary>
    public static class AppBrand
    {
        const string DefaultName = "Eldafen";
        const string DefaultLogo = "ELDAFEN";
        const string DefaultCountry = "ir";
        const string IdPrefix = "eldafen.";

        /// <summary>نامِ پوشهٔ داده‌ها زیرِ LocalAppData و Temp.</summary>
        public static string DataFolderName { get; set; } = DefaultName;
        public static string PluginsFolderOverride { get; set; }
        /// <summary>برنامهٔ مستقل: حساب، کیف پول و قیمت ندارد.</summary>
        public static bool Standalone { get; set; }
        public static string ProductName { get; set; } = DefaultName;
        public static string ProductLogo { get; set; } = DefaultLogo;
        public static string Country { get; set; } = DefaultCountry;
        /// <summary>زیرپوشهٔ اجراها برای یک آیین‌نامه (مثلاً "ca")؛ null برای ایران.</summary>
        public static string RunsSubfolder { get; set; }
        public static string PluginHostName { get; set; } = "ETABS.PluginHost.exe";

        public static string DataRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName); }
        }

        /// <summary>پوشهٔ اجراها در Documents: &lt;ProductName&gt;\Runs[\&lt;RunsSubfolder&gt;].</summary>
        public static string RunsRoot
        {
            get
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ProductName, "Runs");
                return string.IsNullOrWhiteSpace(RunsSubfolder) ? root : Path.Combine(root, RunsSubfolder);
            }
        }

        /// <summary>پوشهٔ اجراهای نسخه‌های پیشین.</summary>
        public static string LegacyRunsRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ETABS-Tools"); }
        }

        public static string TempRoot
        {
            get { return Path.Combine(Path.GetTempPath(), DataFolderName); }
        }

        /// <summary>نامِ پوشهٔ اجرای یک کنترل: شناسه بی پیشوندِ "eldafen.".</summary>
        public static string RunFolderName(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return id;
            string s = id.Trim();
            return s.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase) && s.Length > IdPrefix.Length
                ? s.Substring(IdPrefix.Length) : s;
        }

        /// <summary>کشورِ داده‌شده همان کشورِ برنامه است؛ کشورِ خالی یعنی ایران.</summary>
        public static bool SameCountry(string country)
        {
            string a = string.IsNullOrWhiteSpace(country) ? DefaultCountry : country.Trim();
            string b = string.IsNullOrWhiteSpace(Country) ? DefaultCountry : Country.Trim();
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>نامِ پیش‌فرض در متن جای خود را به نامِ این برنامه می‌دهد.</summary>
        public static string Unbrand(string text)
        {
            if (string.IsNullOrEmpty(text) || ProductName == DefaultName) return text;
            return text.Replace(DefaultLogo, ProductLogo ?? "").Replace(DefaultName, ProductName ?? "");
        }
    }
}
