/*
 * Fixed code profiles (Iran, Canada, French Canada, India) bundle the country, language, label,
 * data subfolder, plugins folder, model template, analysis major version and plugin host
 * executable for one edition. Marker files in the install folder decide which profiles a build
 * offers. At startup Choose picks an id from the command line, the project file, the saved
 * preference or the edition default. Activate then fixes Current and pushes that profile's folders
 * and brand into the core AppBrand and CsiInstall settings, which must happen before any code
 * reads those paths. Restart saves a new choice, launches a fresh process carrying it and shuts
 * this one down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace BraroVel.App.Services
{
    public sealed class CodeProfile
    {
        public const string SharedFolderName = "brarovel";
        public const bool CanadaPublic = false;
        private const string ArgPrefix = "--code=";
        private const string RestartArg = "--restart";
        /// <summary>
        /// Text shown when no installable checks are present; CurrentNotReadyMessage returns it for
        /// every profile except India.
        /// </summary>
        public const string NotReadyMessage =
            "Canadian checks are not ready yet.\n\n" +
            "This mode (English · Canada) keeps its settings, projects and runs "
            + "separate from the Iranian mode. The NBC / CSA checks will appear here "
            + "as soon as they are installed.\n\n"
            + "To work with the Iranian codes, choose “فارسی · ایران” from the "
            + "language button at the top of the window.";
        public const string IndiaNotReadyMessage =
            "Indian checks (IS 456 / IS 1893 / IS 13920) are not installed yet.\n\n"
            + "This mode (English · India) keeps its settings, projects and runs "
            + "separate from other editions. The IS checks will appear here "
            + "as soon as the Plugins.IN pack is installed.";

        // صندوق کد ایران — همان ریشهٔ فعلی؛ هیچ پوشه‌ای اضافه نمی‌شود.
        public static readonly CodeProfile Iran = new CodeProfile
        {
            Id = "IR", Country = "ir", Language = "fa",
            Label = "فارسی · ایران",
            Subfolder = null,
            PluginsFolderName = "Plugins",
            TemplateFileName = "brarovel-template.EDB",
            EtabsMajor = 21,
            PluginHostName = "ETABS.PluginHost.exe"
        };
        public static readonly CodeProfile Canada = new CodeProfile
        {
            Id = "CA", Country = "ca", Language = "en",
            Label = "English · Canada",
            Subfolder = "ca",
            PluginsFolderName = "Plugins.CA",
            TemplateFileName = "ca-template.EDB",
            EtabsMajor = 22,
            PluginHostName = "ETABS.PluginHost.CA.exe"
        };
        /// <summary>
        /// Differs from Canada only in Id, Language and Label, so IsFrench is the only property
        /// that tells the two apart; folders, template and host are identical.
        /// </summary>
        public static readonly CodeProfile CanadaFr = new CodeProfile
        {
            Id = "CA-FR", Country = "ca", Language = "fr",
            Label = "Français · Canada",
            Subfolder = "ca",                         // پروژه/اجرا/تنظیمات کاملاً مشترک
            PluginsFolderName = "Plugins.CA",         // موتور CSA مشترک — فقط واژ‌نگاشت UI فرق دارد
            TemplateFileName = "ca-template.EDB",     // واحدها و کد طراحی CSA از EDB به مدل می‌رسند
            EtabsMajor = 22,
            PluginHostName = "ETABS.PluginHost.CA.exe"
        };
        public static readonly CodeProfile India = new CodeProfile
        {
            Id = "IN", Country = "in", Language = "en",
            Label = "English · India",
            Subfolder = "in",
            PluginsFolderName = "Plugins.IN",
            TemplateFileName = "in-template.EDB",
            EtabsMajor = 21,
            PluginHostName = "ETABS.PluginHost.exe"
        };
        /// <summary>
        /// These arrays hold the same static instances as the fields above. IsAvailable and
        /// Contains compare by reference, which works because Find also returns these instances.
        /// </summary>
        public static readonly CodeProfile[] CanadaProfiles = new[] { Canada, CanadaFr };
        public static readonly CodeProfile[] IndiaProfiles = new[] { India };
        public static readonly CodeProfile[] All = new[] { Iran, Canada, CanadaFr, India };

        /// <summary>
        /// True only when the marker file exists in the install folder; any exception during the
        /// check, including one from building the path, yields false.
        /// </summary>
        public static bool IsCanadaOnlyBuild
        {
            get
            {
                try { return File.Exists(Path.Combine(AppPaths.InstallDir, "ca-edition.flag")); }
                catch { return false; }
            }
        }
        public static bool IsIndiaOnlyBuild
        {
            get
            {
                try { return File.Exists(Path.Combine(AppPaths.InstallDir, "in-edition.flag")); }
                catch { return false; }
            }
        }
        /// <summary>
        /// The India marker is tested first, so a folder holding both markers offers only the India
        /// profile. With no marker, only Iran is offered.
        /// </summary>
        public static CodeProfile[] Available
        {
            get
            {
                if (IsIndiaOnlyBuild) return IndiaProfiles;
                if (IsCanadaOnlyBuild) return CanadaProfiles;
                return new[] { Iran };
            }
        }
        /// <summary>
        /// Unlike Available, this also looks at Current, so a session already running a Canada
        /// profile lists both Canada profiles even when the Canada marker is missing.
        /// </summary>
        public static CodeProfile[] MenuChoices
        {
            get
            {
                if (Current.IsIndia || IsIndiaOnlyBuild) return IndiaProfiles;
                if (Current.IsCanada || IsCanadaOnlyBuild) return CanadaProfiles;
                return Available;
            }
        }
        /// <summary>
        /// Null gives false; otherwise the profile must be one of those the installed edition
        /// offers.
        /// </summary>
        public static bool IsAvailable(CodeProfile p) => p != null && Available.Contains(p);

        /// <summary>
        /// Starts as Iran, so Current is never null, even before Activate runs.
        /// </summary>
        private static CodeProfile _current = Iran;
        /// <summary>کد فعالِ همین اجرا — پس از Activate در App.OnStartup تغییر ناپذیر است.</summary>
        public static CodeProfile Current => _current;

        public string Id { get; private set; }
        public string Country { get; private set; }
        public string Language { get; private set; }
        /// <summary>Right to left for Iran only; computed, so the profile loads where WPF is absent.</summary>
        public FlowDirection Flow => IsInternational ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        public string Label { get; private set; }
        /// <summary>زیرپوشهٔ زیر ریشهٔ brarovel؛ null یعنی خودِ ریشه (صندوق ایران).</summary>
        public string Subfolder { get; private set; }
        public string PluginsFolderName { get; private set; }
        public string TemplateFileName { get; private set; }
        public int EtabsMajor { get; private set; }
        public string PluginHostName { get; private set; }

        public bool IsCanada => string.Equals(Country, "ca", StringComparison.OrdinalIgnoreCase);
        public bool IsIndia => string.Equals(Country, "in", StringComparison.OrdinalIgnoreCase);
        public bool IsInternational => IsCanada || IsIndia;
        public bool IsFrench => string.Equals(Language, "fr", StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Id;

        /// <summary>
        /// Matching is case-insensitive after trimming: " ca-fr " returns CanadaFr. Null, blank or
        /// unknown ids return null, and callers decide the fallback.
        /// </summary>
        public static CodeProfile Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            return All.FirstOrDefault(p => string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unknown or blank ids fall back to Iran. Only reads made after this call see the new
        /// brand and paths: Iran gives the data folder "brarovel", Canada and CanadaFr give
        /// "brarovel\ca", India gives "brarovel\in".
        /// </summary>
        public static void Activate(string id)
        {
            // The later assignments read _current, so it must be set first. Unknown ids land on
            // Iran here, unlike Find, which returns null.
            _current = Find(id) ?? Iran;
            ETABS.Core.Services.AppBrand.DataFolderName = _current.Subfolder == null
                ? SharedFolderName
                : Path.Combine(SharedFolderName, _current.Subfolder);
            ETABS.Core.Services.AppBrand.PluginsFolderOverride = AppPaths.Plugins;
            ETABS.Core.Services.AppBrand.Standalone = true;
            // نمایش و برند فقط «brarovel» است؛ پوشه‌های داده و پلاگین بدون تغییر می‌مانند.
            ETABS.Core.Services.AppBrand.ProductName = SharedFolderName;
            ETABS.Core.Services.AppBrand.ProductLogo = "BRAROVEL";
            ETABS.Core.Services.AppBrand.Country = _current.Country;
            ETABS.Core.Services.AppBrand.RunsSubfolder = _current.Subfolder;
            ETABS.Core.Services.AppBrand.PluginHostName = _current.PluginHostName;
            // The version chosen here follows the profile: 22 for both Canada profiles and 21 for
            // Iran and India.
            ETABS.Core.Services.CsiInstall.EtabsMajor = _current.EtabsMajor;
        }

        // ── انتخاب کد برای اجرای جدید ──
        private static string PreferenceFile => Path.Combine(AppPaths.SharedData, "code-profile.txt");

        /// <summary>اولویت: آرگومان خودِ خودراه‌اندازی ← کدِ خودِ پروژهٔ بازشده ← آخرین انتخاب.</summary>
        public static string Choose(string[] args, string projectFile)
        {
            // The first argument of the form --code=<id> naming a known profile wins; an unknown
            // id is skipped and the scan continues. This step does not check IsAvailable, so
            // "--code=CA-FR" selects CanadaFr on any build.
            if (args != null)
                foreach (var a in args)
                    if (a != null && a.StartsWith(ArgPrefix, StringComparison.OrdinalIgnoreCase) &&
                        Find(a.Substring(ArgPrefix.Length))?.Id is string f) return f;

            // A project's own code counts only if this build offers it. A Canada project opened on
            // an Iran-only build falls through to the preference file.
            if (projectFile != null)
            {
                var p = OfProjectFile(projectFile);
                if (IsAvailable(p)) return p.Id;
            }
            // The saved preference passes through the same availability filter. Read errors are
            // swallowed, and the choice falls to the edition default.
            try
            {
                if (File.Exists(PreferenceFile))
                {
                    var s = Find(File.ReadAllText(PreferenceFile, Encoding.UTF8));
                    if (IsAvailable(s)) return s.Id;
                }
            }
            catch { }
            // With no usable argument, project code or preference, the marker files decide, with
            // India taking priority over Canada.
            if (IsIndiaOnlyBuild) return India.Id;
            return IsCanadaOnlyBuild ? Canada.Id : Iran.Id;
        }

        /// <summary>کدی که پروژه با آن ذخیره شده — json.code؛ نبودِ آن یعنی ایران.</summary>
        public static CodeProfile OfProjectFile(string path)
        {
            // Opens the project as a zip archive and reads its "project.json" entry. A missing
            // entry, an empty one or one over 8 × 1024 × 1024 = 8,388,608 bytes gives null. A
            // missing or blank "code" means Iran, an unrecognised code gives null through Find,
            // and any exception, such as a non-zip file, also gives null.
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var je = zip.GetEntry("project.json");
                    if (je == null || je.Length <= 0 || je.Length > 8 * 1024 * 1024) return null;
                    using (var r = new StreamReader(je.Open(), Encoding.UTF8))
                    {
                        var c = Newtonsoft.Json.Linq.JObject.Parse(r.ReadToEnd()).Value<string>("code");
                        return string.IsNullOrWhiteSpace(c) ? Iran : Find(c);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Needs an exact, case-insensitive "--restart" argument; a partial or prefixed match does
        /// not count.
        /// </summary>
        public static bool IsRestart(string[] args) =>
            args != null && args.Any(a => string.Equals(a, RestartArg, StringComparison.OrdinalIgnoreCase));

        /// <summary>آخرین کد انتخاب‌شده را برای اجرای بعدی ذخیره می‌کند.</summary>
        public static void Remember(CodeProfile p)
        {
            // Writes only the Id, in UTF-8 without a byte-order mark, into the shared data folder
            // common to all profiles, and creates that folder first. Failures are logged and
            // otherwise ignored.
            try { Directory.CreateDirectory(AppPaths.SharedData); File.WriteAllText(PreferenceFile, p.Id, new UTF8Encoding(false)); }
            catch (Exception e) { AppLog.Write("code-profile: " + e.Message); }
        }

        /// <summary>برنامه را با کد داده‌شده (و در صورت وجود، همان پروژه) از نو اجرا می‌کند.</summary>
        public static bool Restart(CodeProfile p, string projectFile)
        {
            // Remember runs before the launch, so the preference is saved even if starting the new
            // process fails.
            try
            {
                Remember(p);
                var exe = Assembly.GetEntryAssembly().Location;
                // For Canada and a project file P the arguments become --code=CA --restart "P".
                // Choose in the new process sees the --code= argument before anything else.
                string a = ArgPrefix + p.Id + " --restart" + (projectFile == null ? "" : " \"" + projectFile + "\"");
                Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = false, WorkingDirectory = AppPaths.InstallDir });
                AppLog.Write("code profile → " + p.Id + (projectFile == null ? "" : " with " + projectFile));
                // Shutdown is reached only after Process.Start returns; if launching throws, the
                // catch logs, returns false and this instance keeps running.
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception e) { AppLog.Write("code-profile restart: " + e); return false; }
        }

        /// <summary>
        /// True when the control registry holds at least one entry that is non-null, not built in
        /// and not hidden. Any exception from the registry counts as not ready.
        /// </summary>
        public static bool ControlsReady
        {
            get
            {
                try { return ETABS.Desktop.Platform.ControlRegistry.All.Any(m => m != null && !m.IsBuiltIn && !m.Hidden); }
                catch { return false; }
            }
        }

        public static string CurrentNotReadyMessage => Current.IsIndia ? IndiaNotReadyMessage : NotReadyMessage;
    }
}
