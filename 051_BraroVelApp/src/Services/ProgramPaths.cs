/*
 * Keeps the user-chosen program paths, a server address and a hide-window flag in a JSON file, and
 * pushes them into static settings of the referenced libraries. Load reads the file and the Save
 * overloads normalize and write the values; both end in Apply. Apply clears cached detection,
 * resolves the executables, and exports their paths as environment variables, which
 * PropertyLibraryStore later reads through BRAROVEL_ETABS_EXE.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ETABS.Desktop.Platform;
using ETABS.Core.Services;

namespace BraroVel.App.Services
{
    // مسیر برنامه‌هایی که کاربر خودش انتخاب می‌کند (ایتبس، سف و DELTA) و نهان‌سازی پنجرهٔ ETABS.
    public static class ProgramPaths
    {
        static string FilePath
        {
            get
            {
                // The folder is chosen on every access: AppPaths.Data under the Canada code
                // profile, AppPaths.SharedData otherwise. Changing CodeProfile.Current therefore
                // changes which file is read and written.
                return Path.Combine(CodeProfile.Current.IsCanada ? AppPaths.Data : AppPaths.SharedData, "program-paths.json");
            }
        }

        public static string Etabs { get; private set; }
        public static string Safe { get; private set; }
        public static string Delta { get; private set; }
        // آدرس سرور DELTA
        public static string DeltaServer { get; private set; }
        public static bool HideEtabs { get; private set; }

        public static void Load()
        {
            // Set before reading the file, so it holds even when the file is missing or broken.
            ETABS.Core.Services.CsiInstall.IgnoreEnv = true;
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    // A file containing only "null" deserializes to null and falls back to an
                    // empty Data. On a missing file or a parse error the properties keep their
                    // previous values, and Apply still runs.
                    var d = JsonConvert.DeserializeObject<Data>(File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new Data();
                    Etabs = d.EtabsPath;
                    Safe = d.SafePath;
                    Delta = d.DeltaPath;
                    DeltaServer = d.DeltaServer;
                    HideEtabs = d.HideEtabs;
                }
            }
            catch (Exception ex) { AppLog.Write("program-paths: " + ex.Message); }

            Apply();
        }

        /// <summary>
        /// The shorter overloads pass the current Delta and DeltaServer through, so saving only
        /// program paths does not clear them.
        /// </summary>
        public static void Save(string etabs, string safe)
            { Save(etabs, safe, Delta, DeltaServer); }
        public static void Save(string etabs, string safe, string delta)
            { Save(etabs, safe, delta, DeltaServer); }
        // نهان‌سازی پنجرهٔ ETABS تنظیم جداست (سربرگ تنظیمات) و نباید با ذخیرهٔ مسیرها پاک شود
        public static void SaveHideEtabs(bool hide) { HideEtabs = hide; Save(Etabs, Safe, Delta, DeltaServer); }
        public static void Save(string etabs, string safe, string delta, string deltaServer)
        {
            // Blank inputs become null and other values are trimmed. The server address also loses
            // every trailing slash, so a value ending in "//" loses both.
            Etabs = string.IsNullOrWhiteSpace(etabs) ? null : etabs.Trim();
            Safe = string.IsNullOrWhiteSpace(safe) ? null : safe.Trim();
            Delta = string.IsNullOrWhiteSpace(delta) ? null : delta.Trim();
            DeltaServer = string.IsNullOrWhiteSpace(deltaServer) ? null : deltaServer.Trim().TrimEnd('/');

            try
            {
                // HideEtabs is written from the current property value, which SaveHideEtabs sets
                // before calling here.
                var d = new Data { EtabsPath = Etabs, SafePath = Safe, DeltaPath = Delta, DeltaServer = DeltaServer, HideEtabs = HideEtabs };
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(d, Formatting.Indented), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { AppLog.Write("program-paths save: " + ex.Message); }

            Apply();
        }

        public static void Apply()
        {
            ETABS.Core.Services.CsiInstall.EtabsUserPath = Etabs;
            ETABS.Core.Services.CsiInstall.SafeUserPath = Safe;
            PluginRunner.HideEtabsByDefault = HideEtabs;
            ETABS.Core.Services.EtabsPath.Override = Etabs;
            ETABS.Core.Services.EtabsPath.Forget();   // تشخیص دوباره در درخواست بعدی
            var e = ETABS.Core.Services.CsiInstall.ResolveEtabs();
            var s = ETABS.Core.Services.CsiInstall.ResolveSafe();
            // The resolved paths, which may differ from the user's choice, are exported for this
            // process and any child process it starts. A null path removes the variable.
            Environment.SetEnvironmentVariable("BRAROVEL_ETABS_EXE", e.Path);
            Environment.SetEnvironmentVariable("BRAROVEL_SAFE_EXE", s.Path);
            DeltaConnector.Forget();   // تشخیص دوباره DELTA در درخواست بعدی
            AppLog.Write("ETABS: " + e.Status + " | SAFE: " + s.Status + " | DELTA: " + (DeltaConnector.Installed ? DeltaConnector.DesignExe : "not found"));
        }

        /// <summary>
        /// This is the JSON shape of program-paths.json. Its property names are the file's keys, so
        /// renaming them stops existing files from loading into them.
        /// </summary>
        private class Data
        {
            public string EtabsPath { get; set; }
            public string SafePath { get; set; }
            public string DeltaPath { get; set; }
            public string DeltaServer { get; set; }
            public bool HideEtabs { get; set; }
        }
    }
}
