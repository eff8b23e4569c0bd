using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Newtonsoft.Json;
using ETABS.Desktop.Services;
using ETABS.Desktop.ViewModels;
using ETABS.Desktop.Views.Controls;
namespace ETABS.Desktop.Platform
{
    /// <summary>The controls the program knows about. Built-in first, then each plugin folder. A control whose key is already taken by another
    /// registered control is skipped and reported, so one bad plugin can never take the whole screen down.</summary>
    public static class ControlRegistry
    {
        /// <summary>
        /// Read and written only under _lock.
        /// </summary>
        private static bool _loaded;

        public static string BuiltInFolder
        {
            // Bundled manifests live beside the executable.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ControlManifests"); }
        }

        public static string PluginsFolder
        {
            get
            {
                // A non-blank override replaces the default plugin folder entirely.
                var o = ETABS.Core.Services.AppBrand.PluginsFolderOverride;
                if (!string.IsNullOrWhiteSpace(o)) return o;
                return Path.Combine(ETABS.Core.Services.AppBrand.DataRoot, "Plugins");
            }
        }

        /// <summary>Load once. Every screen asks for controls; only the first ask should pay for a disk scan.</summary>
        public static void EnsureLoaded()
        {
            lock (_lock)
            {
                // _loaded is set only after LoadCore returns, so a load that throws is retried on
                // the next call.
                if (_loaded) return;
                LoadCore();
                _loaded = true;
            }
        }
        /// <summary>Re-read the manifests and rebuild.</summary>
        public static void Reload()
        {
            // The rebuild runs under the same lock as every reader, so no caller ever sees a
            // half-cleared list.
            lock (_lock) { LoadCore(); _loaded = true; }
        }
        private static void LoadCore()
        {
            // All three lists are cleared so a reload keeps nothing from a file that has since
            // gone.
            _byId.Clear();
            _errors.Clear();
            _otherCountry.Clear();
            // Seeding runs before the scan, and a seeding failure never stops the load.
            try { SampleSeeder.Seed(); } catch { }
            // Built-ins are read first, so a plugin that reuses a built-in id is refused rather
            // than replacing it.
            LoadBuiltIn();
            // Superseding runs before the hidden filter, so a hidden plugin still removes the
            // built-in with the same key.
            LoadPlugins();
            // A plugin copy of a pack wins over the bundled one with the same key; the bundled
            // JSON stays on disk. Without this, the Add menu lists the same pack twice.
            HideSupersededBuiltIns();
            // A manifest marked hidden stays on disk but is kept out of the list.
            foreach (var id in _byId.Where(p => p.Value != null && p.Value.Hidden).Select(p => p.Key).ToList())
                _byId.Remove(id);
        }
        /// <summary>
        /// Keys are compared trimmed and case-insensitively. Entries without a key are never
        /// dropped and never drop another entry.
        /// </summary>
        private static void HideSupersededBuiltIns()
        {
            var pluginKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in _byId.Values)
            {
                if (m == null || m.IsBuiltIn || string.IsNullOrWhiteSpace(m.Key)) continue;
                pluginKeys.Add(m.Key.Trim());
            }
            if (pluginKeys.Count == 0) return;
            // Ids are collected first because removing from a Dictionary while enumerating it
            // throws.
            var drop = new List<string>();
            foreach (var kv in _byId)
            {
                var m = kv.Value;
                if (m == null || !m.IsBuiltIn || string.IsNullOrWhiteSpace(m.Key)) continue;
                if (!pluginKeys.Contains(m.Key.Trim())) continue;
                drop.Add(kv.Key);
            }
            foreach (var id in drop) _byId.Remove(id);
        }
        private static void LoadBuiltIn()
        {
            try
            {
                if (!Directory.Exists(BuiltInFolder)) return;
                // A bad file is reported by ReadManifestFile and the rest still load. When
                // built-ins share an id, the one read last is kept.
                foreach (var file in Directory.GetFiles(BuiltInFolder, "*.json"))
                    ReadManifestFile(file, true);
            }
            catch (Exception ex) { _errors.Add(Lang.T("reg.err.builtin") + ex.Message); }
        }
        private static void LoadPlugins()
        {
            try
            {
                if (!Directory.Exists(PluginsFolder)) return;
                // Each subfolder holds one plugin. A subfolder without manifest.json is skipped
                // without a report.
                foreach (var dir in Directory.GetDirectories(PluginsFolder))
                {
                    var file = Path.Combine(dir, "manifest.json");
                    if (File.Exists(file)) ReadManifestFile(file, false);
                }
            }
            catch (Exception ex) { _errors.Add(Lang.T("reg.err.plugins") + ex.Message); }
        }

        private static void ReadManifestFile(string path, bool isBuiltIn)
        {
            try
            {
                ControlManifest m;
                m = JsonConvert.DeserializeObject<ControlManifest>(File.ReadAllText(path, Encoding.UTF8));
                if (m == null) { _errors.Add(Path.GetFileName(path) + Lang.T("reg.err.emptyfile")); return; }
                // Defaults are applied before the country check and validation, so both see the
                // filled-in manifest.
                m.ApplyDefaults();
                m.SourceFolder = Path.GetDirectoryName(path);
                m.IsBuiltIn = isBuiltIn;
                // A manifest for another registration still gets read, but it never appears in this program's menus. Nothing is deleted or talked to.
                if (!ETABS.Core.Services.AppBrand.SameCountry(m.Country))
                {
                    // A manifest for another country is listed here even if it would fail
                    // validation, and it is never reported as an error. Without an id it is listed
                    // by its folder name.
                    _otherCountry.Add(m.Id ?? Path.GetFileName(Path.GetDirectoryName(path)));
                    return;
                }
                var problem = m.Validate();
                if (problem != null) { _errors.Add(Path.GetFileName(path) + ": " + problem); return; }
                // Ids compare case-insensitively, so ids that differ only in case collide.
                if (_byId.ContainsKey(m.Id))
                {
                    // A built-in manifest replaces an earlier one with the same id; a plugin never takes an id already taken.
                    if (isBuiltIn) { _byId[m.Id] = m; return; }
                    _errors.Add(Path.GetFileName(path) + Lang.T("reg.err.dupid1") + m.Id + Lang.T("reg.err.dupid2"));
                    return;
                }
                _byId[m.Id] = m;
            }
            catch (Exception ex) { _errors.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }

        /// <summary>
        /// Each list is returned as a copy, so callers can enumerate it while Reload rebuilds.
        /// </summary>
        public static IList<ControlManifest> All { get { EnsureLoaded(); lock (_lock) { return _byId.Values.ToList(); } } }
        public static IList<string> Errors { get { EnsureLoaded(); lock (_lock) { return _errors.ToList(); } } }
        /// <summary>Control ids that parsed but whose <see cref="ControlManifest.Country"/> is not this
        /// registration — they stay on disk for the other program and never enter <see cref="All"/>.</summary>
        public static IList<string> OtherCountry { get { EnsureLoaded(); lock (_lock) { return _otherCountry.ToList(); } } }

        public static bool Has(string idOrKey) { ControlManifest _; return TryGet(idOrKey, out _); }
        public static bool TryGetById(string id, out ControlManifest manifest)
        {
            manifest = null;
            // A blank id returns false without triggering a load.
            if (string.IsNullOrWhiteSpace(id)) return false;
            EnsureLoaded();
            lock (_lock) return _byId.TryGetValue(id.Trim(), out manifest);
        }
        public static IList<ControlManifest> ByKey(string key)
        {
            var hits = new List<ControlManifest>();
            if (string.IsNullOrWhiteSpace(key)) return hits;
            EnsureLoaded();
            var want = key.Trim();
            lock (_lock)
                foreach (var m in _byId.Values)
                    if (string.Equals(m.Key, want, StringComparison.OrdinalIgnoreCase)) hits.Add(m);
            // The local list is sorted outside the lock: built-ins first, then by id.
            hits.Sort((a, b) => a.IsBuiltIn == b.IsBuiltIn
                ? string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
                : (a.IsBuiltIn ? -1 : 1));
            return hits;
        }
        public static bool TryGet(string idOrKey, out ControlManifest manifest)
        {
            // An id match wins over a key match. Among key matches, the first in ByKey's order is
            // taken.
            if (TryGetById(idOrKey, out manifest)) return true;
            var m = ByKey(idOrKey);
            if (m.Count > 0) { manifest = m[0]; return true; }
            manifest = null; return false;
        }

        /// <summary>A screen wants the model the user has already picked, not an empty page. <c>AdoptCurrentModel</c> never overrides
        ///         a model the user picked for the screen.</summary>
        private static void AdoptModel(System.Windows.Controls.UserControl view)
        {
            // A failing model hook is swallowed so it never stops a view from opening.
            try { var vm = view.DataContext as ETABS.Desktop.ViewModels.IModelConsumer; if (vm != null) vm.AdoptCurrentModel(); } catch { }
        }

        /// <summary>Create the view for a control. A control with a view type points at a <see cref="UserControl"/> class. A control
        /// without one is built from the manifest itself and needs no C# at all, which is the point: a new control is usually only a JSON file.</summary>
        public static UserControl CreateView(ControlManifest manifest, out string error)
        {
            error = null;
            if (manifest == null) { error = Lang.T("reg.err.nomanifest"); return null; }
            if (string.IsNullOrWhiteSpace(manifest.ViewType))
            {
                // Generated views get none of the language and model wiring below.
                try { return new GeneratedControlView(manifest); }
                catch (Exception ex) { error = Lang.T("reg.err.form") + ex.Message; return null; }
            }
            try
            {
                // Type.GetType needs an assembly-qualified name for types outside mscorlib and the
                // calling assembly. The fallback finds a plain full name in this assembly.
                var type = Type.GetType(manifest.ViewType, false);
                if (type == null) type = System.Reflection.Assembly.GetExecutingAssembly().GetType(manifest.ViewType, false);
                if (type == null) { error = Lang.T("reg.err.class404") + manifest.ViewType; return null; }
                if (!typeof(UserControl).IsAssignableFrom(type)) { error = Lang.T("reg.err.notusercontrol") + manifest.ViewType; return null; }
                // The type needs a public parameterless constructor; otherwise the throw lands in
                // the catch below.
                var view = Activator.CreateInstance(type) as UserControl;
                if (view != null)
                {
                    LangSweep.Apply(view);
                    // Sweep again on load and whenever the language switches; adopt the current
                    // model on load and whenever it changes.
                    view.Loaded += (_, __) => { LangSweep.Apply(view); AdoptModel(view); };
                    Action onLanguage = () => { LangSweep.Apply(view); };
                    // These static events hold the handlers, and through them the view. Unloaded
                    // removes both handlers.
                    Lang.Changed += onLanguage;
                    Action onModel = () => { AdoptModel(view); };
                    ProjectSession.Changed += onModel;
                    view.Unloaded += (_, __) => { ProjectSession.Changed -= onModel; Lang.Changed -= onLanguage; };
                    view.Loaded += (_, __) => { Lang.Changed -= onLanguage; Lang.Changed += onLanguage; ProjectSession.Changed -= onModel; ProjectSession.Changed += onModel; };
                }
                return view;
            }
            catch (Exception ex) { error = Lang.T("reg.err.page") + ex.Message; return null; }
        }

        /// <summary>A control that hands its screen over to another one. Rather than give every view a back reference to the workspace,
        /// the workspace hooks the views it creates: any public event a control declares that is listed here is wired to open the
        /// matching control.</summary>
        public static void HookNavigation(UserControl view, Action<string> navigate)
        {
            if (view == null || navigate == null) return;
            // event name -> the control a press opens. One screen hands over to one other today; another is a line in this table.
            var map = new Dictionary<string, string>
            {
                { "NavigateToLoadCaseSettingsRequested", "LoadCaseSettings" },
            };
            foreach (var m in map)
            {
                try
                {
                    var ev = view.GetType().GetEvent(m.Key);
                    // Only events typed exactly as EventHandler are wired. A missing event or one
                    // of any other type is skipped.
                    if (ev == null || ev.EventHandlerType != typeof(EventHandler)) continue;
                    var target = m.Value;
                    // The handler ignores sender and args and simply opens the mapped control.
                    EventHandler h = (_, __) => navigate(target);
                    ev.AddEventHandler(view, h);
                }
                catch { }
            }
        }

        /// <summary>
        /// Ids are case-insensitive throughout.
        /// </summary>
        private static readonly Dictionary<string, ControlManifest> _byId = new Dictionary<string, ControlManifest>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> _errors = new List<string>();
        private static readonly List<string> _otherCountry = new List<string>();
        /// <summary>
        /// Guards _byId, _errors, _otherCountry and _loaded.
        /// </summary>
        private static readonly object _lock = new object();
    }

    public class InstalledPlugin
    {
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public ControlManifest Manifest { get; set; }      // null when the manifest did not parse
        public string Problem { get; set; }                // why it is not loaded, or null
        public int CodeFileCount { get; set; }
        public int LibraryCount { get; set; }
        /// <summary>
        /// Healthy means the manifest parsed and no problem was recorded.
        /// </summary>
        public bool IsHealthy { get { return Problem == null && Manifest != null; } }
        /// <summary>
        /// Falls back to the folder name when the manifest is missing or has a blank title.
        /// </summary>
        public string Title { get { return Manifest != null && !string.IsNullOrWhiteSpace(Manifest.Title) ? Manifest.Title : FolderName; } }
    }

    public class InstallResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string FolderPath { get; set; }
        public string Title { get; set; }
        public bool NeedsOverwrite { get; set; }
        /// <summary>
        /// Ok is false and NeedsOverwrite stays false. FolderPath and Title are left null.
        /// </summary>
        public static InstallResult Error(string message) { return new InstallResult { Ok = false, Message = message }; }
    }
}
