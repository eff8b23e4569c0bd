using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    // One window, two Codes: the Iranian rules, or the Canadian NBC / CSA ones.
    // Everything that differs between them is read from here.
    //
    // The Canada rules are not built yet. Turning the mode on before then shows
    // NotReadyMessage instead of starting an ETABS job that would do nothing.
    public sealed class CodeProfile
    {
        /// <summary>
        /// Serves as both the data root and the product name. A Code with a Subfolder keeps its
        /// data one level below it.
        /// </summary>
        public const string SharedFolderName = "brarovel";

        // Off until the first Canadian check and its library exist.
        public const bool CanadaPublic = false;

        // How a restart names the Code it starts under.
        const string ArgPrefix = "--code=";
        const string RestartArg = "--restart";

        /// <summary>
        /// Iran has no Subfolder, so its data stays directly under SharedFolderName.
        /// </summary>
        public static readonly CodeProfile Iran = new CodeProfile
        {
            Id = "IR", Country = "ir", Language = "fa", Flow = FlowDirection.RightToLeft,
            Label = "فارسی · ایران", Subfolder = null,
            PluginsFolderName = "Plugins", TemplateFileName = "brarovel-template.EDB", EtabsMajor = 21,
            PluginHostName = "ETABS.PluginHost.exe" };

        public static readonly CodeProfile Canada = new CodeProfile
        {
            Id = "CA", Country = "ca", Language = "en", Flow = FlowDirection.LeftToRight,
            Label = "English · Canada", Subfolder = "ca",
            PluginsFolderName = "Plugins.CA",
            TemplateFileName = "ca-template.EDB", EtabsMajor = 22,
            PluginHostName = "ETABS.PluginHost.CA.exe" };

        public static readonly CodeProfile[] All = new[] { Iran, Canada };

        /// <summary>
        /// Starts as Iran, so Current and Tr.Active can be used before Activate runs.
        /// </summary>
        static CodeProfile _current = Iran;

        // The Codes that can be chosen today.
        public static CodeProfile[] Available
        {
            // Only Iran is offered. IsAvailable relies on this, so Choose passes over a Canadian
            // project file or saved choice. A --code= argument is not checked against this list.
            get { return new[] { Iran }; }
        }

        // The placards in the picker are gated here, not by magic strings at the
        // call site, so turning Canada on later is a change in one place.
        public static bool IsAvailable(CodeProfile p)
            => p != null && Available.Contains(p);

        public string Id { get; private set; }
        public string Country { get; private set; }
        public string Language { get; private set; }
        public FlowDirection Flow { get; private set; }
        public string Label { get; private set; }

        // Folder under the shared data root. Iran keeps the original layout so
        // the projects, settings and runs it already has are not left behind by
        // an update.
        public string Subfolder { get; private set; }

        public string PluginsFolderName { get; private set; }
        public string TemplateFileName { get; private set; }
        public int EtabsMajor { get; private set; }

        // The EXE this programme hands its ETABS work to.
        public string PluginHostName { get; private set; }

        /// <summary>
        /// Compared by Id, not by reference.
        /// </summary>
        public bool IsCanada { get { return Id == Canada.Id; } }

        // The Code actually in use now.
        public static CodeProfile Current { get { return _current; }}

        public static CodeProfile Find(string id)
        {
            // Blank input and unknown ids give null. The match trims and ignores case, so " ca\n"
            // finds Canada.
            if (string.IsNullOrWhiteSpace(id)) return null;
            return All.FirstOrDefault(p => string.Equals(p.Id, id.Trim(),
                StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() { return Id; }

        // Call once, as early as possible.
        public static void Activate(string id)
        {
            // A missing or unknown id starts under Iran rather than failing.
            _current = Find(id) ?? Iran;
            // Iran gives "brarovel"; Canada gives "brarovel\ca" through Path.Combine.
            AppBrand.DataFolderName = _current.Subfolder == null
                ? SharedFolderName
                : Path.Combine(SharedFolderName, _current.Subfolder);
            AppBrand.PluginsFolderOverride = AppPaths.Plugins;
            AppBrand.Standalone = true;
            AppBrand.ProductName = SharedFolderName;
            AppBrand.ProductLogo = "BRAROVEL";
            AppBrand.Country = _current.Country;
            AppBrand.RunsSubfolder = _current.Subfolder;
            AppBrand.PluginHostName = _current.PluginHostName;
            // Each Code attaches to the ETABS version that belongs to it.
            CsiInstall.EtabsMajor = _current.EtabsMajor;
        }

        static string PreferenceFile { get { return Path.Combine(AppPaths.SharedData, "code-profile.txt"); }}

        // Where a fresh instance starts. The command wins, then the open project,
        // then what was used last, then the Iranian one.
        public static string Choose(string[] args, string projectFile)
        {
            // The first --code= argument naming a known Code wins, even one not in Available.
            // Unknown values are skipped.
            if (args != null)
                foreach (var a in args)
                    if (a != null && a.StartsWith(ArgPrefix, StringComparison.OrdinalIgnoreCase) &&
                        Find(a.Substring(ArgPrefix.Length)) != null)
                        return Find(a.Substring(ArgPrefix.Length)).Id;

            // A project under a Code that cannot be chosen, or one that cannot be read, falls
            // through to the saved choice.
            if (projectFile != null)
            {
                var fromFile = OfProjectFile(projectFile);
                if (IsAvailable(fromFile)) return fromFile.Id;
            }

            try
            {
                if (File.Exists(PreferenceFile))
                {
                    // Find trims, so a trailing newline in the file does no harm.
                    var saved = Find(File.ReadAllText(PreferenceFile, Encoding.UTF8));
                    if (IsAvailable(saved)) return saved.Id;
                }
            }
            catch { }
            // Also reached when the preference file cannot be read.
            return Iran.Id;
        }

        // The Code a project was made under. A file with no record of one — any
        // project written before this existed — is the Iranian one.
        public static CodeProfile OfProjectFile(string path)
        {
            // A file that is missing, is not a zip, or holds invalid JSON gives null.
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var entry = zip.GetEntry("project.json");
                    // A missing, empty or oversized project.json gives null, not Iran, so Choose
                    // moves on. The limit is 8 × 1024 × 1024 = 8,388,608 bytes, uncompressed.
                    if (entry == null || entry.Length <= 0 || entry.Length > 8L * 1024 * 1024) return null;
                    using (var sr = new StreamReader(entry.Open(), Encoding.UTF8))
                    {
                        var code = JObject.Parse(sr.ReadToEnd()).Value<string>("code");
                        // A blank or absent "code" means Iran; an unknown one gives null.
                        return string.IsNullOrWhiteSpace(code) ? Iran : Find(code);
                    }
                }
            }
            catch { return null; }
        }

        // A switch of Code is a restart carrying the Code in the command line.
        public static bool IsRestart(string[] args)
        {
            // Only an exact "--restart" counts, in any letter case.
            return args != null &&
                args.Any(a => string.Equals(a, RestartArg, StringComparison.OrdinalIgnoreCase));
        }

        // Remember the choice for the next start.
        public static void Remember(CodeProfile p)
        {
            try { Directory.CreateDirectory(AppPaths.SharedData);
                  // The file holds nothing but the Id.
                  File.WriteAllText(PreferenceFile, p.Id, new UTF8Encoding(false)); }
            catch (Exception e) { AppLog.Write("code-profile: " + e.Message); }
        }

        // Starts this programme again under the other Code, handing it the open
        // file if there is one, and shuts the current instance down.
        public static bool Restart(CodeProfile p, string projectFile)
        {
            try
            {
                // Saved before the launch, so the choice is kept even if the new process fails to
                // start.
                Remember(p);
                var self = Assembly.GetEntryAssembly().Location;
                // The project path is quoted so that spaces in it stay one argument. With no file
                // the line is just "--code=IR --restart".
                var cmd = ArgPrefix + p.Id + " --restart"
                    + (projectFile == null ? "" : " \"" + projectFile + "\"");
                var psi = new System.Diagnostics.ProcessStartInfo(self, cmd)
                    { UseShellExecute = false, WorkingDirectory = AppPaths.InstallDir };
                System.Diagnostics.Process.Start(psi);
                AppLog.Write("code profile → " + p.Id +
                    (projectFile == null ? "" : " with " + projectFile));
                // Reached only after the new process has started. On any exception this instance
                // keeps running and false is returned.
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception e)
            {
                AppLog.Write("code-profile restart: " + e);
                return false;
            }
        }

        // True once the registry holds a control that is neither built in nor
        // hidden.
        public static bool ControlsReady
        {
            get
            {
                // A registry that throws reads as not ready.
                try { return ControlRegistry.All.Any(m => m != null && !m.IsBuiltIn && !m.Hidden); }
                catch { return false; }
            }
        }

        public const string NotReadyMessage =
            "Canadian checks are not ready yet.\n\n" +
            "This mode (English · Canada) keeps its settings, projects and runs " +
            "separate from the Iranian mode. The NBC / CSA checks will appear here " +
            "as soon as they are installed.\n\n" +
            "To work with the Iranian codes, choose “فارسی · ایران” from the language button at the top of the window.";
    }
}
