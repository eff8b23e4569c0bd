/*
 * Builds a whole-project design booklet by gathering the selected run folder and the newest
 * matching run of each other pack, then passing the ordered list to BookletRouter.Generate on a
 * background task. ProjectFolders climbs from the run folder to its pack folder and to the
 * projects root. It scans that root and the app's runs roots for pack folders and folds their
 * names to canonical ids. It keeps only packs on the same concrete or steel chain, picks one run
 * per pack by shared model or project name, completeness and age, and sorts the picks by chain
 * position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ETABS.Desktop.Services;
using ETABS.Reporting.Booklet;
namespace ETABS.Desktop.Platform
{
    /// <summary>The whole-project design booklet as a control ACTION — the SAME generator a
    /// record controls' own BOOKLET block calls.</summary>
    public static class BookletAction
    {
        /// <summary>
        /// The first list entry is the selected folder itself, and the booklet is written to a
        /// Booklet subfolder inside it; log may be null.
        /// </summary>
        public static System.Threading.Tasks.Task<BookletRouter.Output> RunAsync(string folder, Action<string> log)
                    {
                        // The engineer name is read on the calling thread, before the work moves
                        // to the thread pool.
                        string engineer = AppSettings.EngineerName;
                        return Task.Run(delegate
                        {
                            var r = ProjectFolders(folder);
                            if (log != null) foreach (string f in r) log("  ← " + f);
                            return BookletRouter.Generate(r, Path.Combine(folder, "Booklet"), engineer, true, log);
                        });
                    }
        /// <summary>
        /// Blank or missing folders are dropped, and trailing separators are trimmed before a
        /// case-insensitive de-duplication. At least one existing folder must remain, because the
        /// destination is the Booklet subfolder of the first survivor.
        /// </summary>
        public static Task<BookletRouter.Output> RunAsync(IList<string> folders, Action<string> log)
                    {
                        string engineer = AppSettings.EngineerName;
                        return Task.Run(delegate
                        {
                            var distinct = folders.Where(f => !string.IsNullOrWhiteSpace(f) && Directory.Exists(f))
                                .Select(f => f.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                            if (log != null) foreach (string f in distinct) log("  ← " + f);
                            var dest = Path.Combine(distinct[0], "Booklet");
                            return BookletRouter.Generate(distinct, dest, engineer, true, log);
                        });
                    }
        public static List<string> ProjectFolders(string folder) { return ProjectFolders(folder, false); }
        /// <summary>
        /// The result always starts with the trimmed folder. When modelOnly is true the project
        /// name is not used, so only shared model file names link runs.
        /// </summary>
        public static List<string> ProjectFolders(string folder, bool modelOnly)
                    {
                        folder = folder.TrimEnd('\\', '/');
                        var ordered = new List<string> { folder };
                        var models = ModelNames(folder);
                        string project = modelOnly ? null : ProjectName(folder);
                        // With neither model names nor a project name there is nothing to match
                        // other runs against.
                        if (models.Count == 0 && project == null) return ordered;
                        string parent, projects;
                        // The layout assumed is projects\pack\run, so Runs\3-Design\<run> gives
                        // parent 3-Design and projects Runs. A folder too near the drive root
                        // makes GetParent return null, and the catch then returns only the folder.
                        try { parent = Directory.GetParent(folder).FullName; projects = Directory.GetParent(parent).FullName; }
                        catch { return ordered; }
                        // The position of the selected pack in its chain, or -1 for an unknown
                        // pack; 3-Design folds to designcheck and gives 2.
                        int selected = OrderOf(Path.GetFileName(parent));
                        // Never include attempts from the future. A user can open an older completed
                        // Model result later and run Analysis/Design/etc. from it. Without this cut-off,
                        // merely opening an old result and clicking Booklet would sweep in every newer
                        // case that merely shares the same model name.
                        var mainTime = RunTime(folder);
                        // The runs roots are added unless they equal the projects root, ignoring
                        // case and a trailing backslash, so no root is scanned twice.
                        var roots = new List<string> { projects };
                        foreach (var alias in new[] { ETABS.Core.Services.AppBrand.RunsRoot, ETABS.Core.Services.AppBrand.LegacyRunsRoot })
                            if (!roots.Any(r => string.Equals(r.TrimEnd('\\'), alias.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                                roots.Add(alias);
                        string self = Canonical(Path.GetFileName(parent));
                        bool selfIsSteel = IsSteelOnlyPack(self);
                        bool selfIsRc = IsConcreteOnlyPack(self);
                        var candidates = new List<Tuple<int, string>>();
                        // Grouping by canonical id merges the shipped, live and branded folder
                        // names of one pack, so each pack contributes at most one run.
                        foreach (var pack in roots.SelectMany(SafeDirs).GroupBy(t => Canonical(Path.GetFileName(t)), StringComparer.OrdinalIgnoreCase))
                        {
                            // The selected pack is already first in the list, and packs whose id
                            // ends in test are never included.
                            if (string.Equals(pack.Key, self, StringComparison.OrdinalIgnoreCase)) continue;
                            if (pack.Key.EndsWith("test", StringComparison.OrdinalIgnoreCase)) continue;
                            // A concrete-model booklet may only include Foundation + concrete results,
                            // a steel-model booklet only Foundation + steel results. The two chains only
                            // meet at the Foundation column.
                            if (selfIsSteel && IsConcreteOnlyPack(pack.Key)) continue;
                            if (selfIsRc && IsSteelOnlyPack(pack.Key)) continue;
                            int order = OrderOfCanonical(pack.Key);
                            // Only a pack earlier in the chain counts as upstream, and only
                            // upstream runs are limited by the time cut-off. With Design selected
                            // (2), a Model run (0) must not be newer, but a Drawings run (4) may
                            // be.
                            bool upstream = selected >= 0 && order >= 0 && order < selected;
                            // A complete run beats any incomplete one, and ties go to the most
                            // recently written folder.
                            var newest = pack.SelectMany(SafeDirs)
                                .Where(d => Belongs(d, models, project))
                                .Where(d => !upstream || RunTime(d) <= mainTime)
                                .OrderByDescending(d => Complete(d))
                                .ThenByDescending(d => Directory.GetLastWriteTime(d))
                                .FirstOrDefault();
                            // Packs outside both chains sort after every chain pack at 100.
                            // OrderBy is stable, so equal positions keep their scan order.
                            if (newest != null) candidates.Add(Tuple.Create(order >= 0 ? order : 100, newest));
                        }
                        foreach (var item in candidates.OrderBy(x => x.Item1)) ordered.Add(item.Item2);
                        return ordered;
                    }
        /// <summary>A pack folder's canonical id. <c>Eldafen.pack.foundation</c> and the live
        ///                 <c>Foundation</c> are the same pack — fold them before sorting, comparing or grouping.</summary>
        private static string Canonical(string folderName)
                    {
                        // A name matches a known pack by canonical id, by shipped folder name or
                        // by its branded run-folder name, so 4-Foundation yields
                        // eldafen.pack.foundation.
                        foreach (var m in KnownPackFolders)
                            if (string.Equals(folderName, m[0], StringComparison.OrdinalIgnoreCase)
                                || string.Equals(folderName, m[1], StringComparison.OrdinalIgnoreCase)
                                || string.Equals(folderName, ETABS.Core.Services.AppBrand.RunFolderName(m[0]), StringComparison.OrdinalIgnoreCase))
                                return m[0];
                        // Unknown names are lowercased and lose a bare "eldafen." prefix.
                        // "Eldafen.Wind" becomes "wind", while "Eldafen.Pack.Wind" stays
                        // "eldafen.pack.wind". A null name becomes "".
                        var n = (folderName ?? "").ToLowerInvariant();
                        return n.StartsWith("eldafen.") && !n.StartsWith("eldafen.pack.") ? n.Substring("eldafen.".Length) : n;
                    }

        private static int OrderOf(string folderName) { return OrderOfCanonical(Canonical(folderName)); }

        /// <summary>
        /// The concrete chain is checked first. Foundation sits at index 3 in both chains, so it
        /// gets the same position either way, and steeldesign gets 2 from the steel chain.
        /// </summary>
        private static int OrderOfCanonical(string canonicalId)
                    { return Array.IndexOf(ConcreteChainOrder, canonicalId) is int c && c >= 0 ? c : Array.IndexOf(SteelChainOrder, canonicalId); }

        /// <summary>
        /// Foundation is excluded here and in IsConcreteOnlyPack, so both chains can include it.
        /// </summary>
        private static bool IsSteelOnlyPack(string canonicalId)
                    { return !string.Equals(canonicalId, "eldafen.pack.foundation", StringComparison.OrdinalIgnoreCase)
                                && Array.IndexOf(SteelChainOrder, canonicalId) >= 0; }

        private static bool IsConcreteOnlyPack(string canonicalId)
                    { return !string.Equals(canonicalId, "eldafen.pack.foundation", StringComparison.OrdinalIgnoreCase)
                                && Array.IndexOf(ConcreteChainOrder, canonicalId) >= 0; }

        /// <summary>
        /// A run folder named in the yyyy-MM-dd_HH-mm-ss pattern is timed by its name, and
        /// otherwise by its creation time.
        /// </summary>
        private static DateTime RunTime(string dir)
        {
            DateTime parsed;
            if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyy-MM-dd_HH-mm-ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsed)) return parsed;
            // If the creation time cannot be read, MaxValue is used, which fails the upstream test
            // against any earlier selected run.
            try { return Directory.GetCreationTime(dir); }
            catch { return DateTime.MaxValue; }
        }

        private static bool Belongs(string dir, HashSet<string> models, string project)
        {
            // A shared model name is enough, and the project name is compared only as a fallback,
            // ignoring case.
            if (models.Count > 0 && ModelNames(dir).Overlaps(models)) return true;
            return project != null && string.Equals(ProjectName(dir), project, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Complete(string dir)
        {
            try
            {
                var f = Path.Combine(dir, "_results", "pack.json");
                if (!File.Exists(f)) return false;
                var o = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(f, System.Text.Encoding.UTF8));
                // A run is complete only when pack.json has Ok true and Stopped is not true; a
                // missing or unreadable file counts as incomplete.
                return (bool?)o["Ok"] == true && (bool?)o["Stopped"] != true;
            }
            catch { return false; }
        }
        private static string ProjectName(string dir)
        {
            // The results file is tried before the values file. A parse error or a blank name in
            // the first falls through to the second.
            foreach (var f in new[] { Path.Combine(dir, "_results", "pack.json"), Path.Combine(dir, "_pack_values.json") })
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    var o = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(f, System.Text.Encoding.UTF8));
                    // Values may be nested under a Values object or sit at the root.
                    var values = o["Values"] as Newtonsoft.Json.Linq.JObject ?? o;
                    var name = (string)values["ProjectName"];
                    if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
                }
                catch { }
            }
            return null;
        }
        private static HashSet<string> ModelNames(string folder)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Both ETABS .EDB and SAFE .FDB files name the model; an unreadable folder yields
                // an empty set.
                foreach (var f in Directory.GetFiles(folder, "*.EDB").Concat(Directory.GetFiles(folder, "*.FDB")))
                {
                    var n = Path.GetFileNameWithoutExtension(f);
                    if (BookletProject.IsTemplate(n) || BookletProject.IsWorkingCopy(n)) continue; // Template / live copy of the model
                    // Tower-FND becomes Tower, so the foundation model links to the same workflow
                    // as the building model.
                    if (n.EndsWith("-FND", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4); // SAFE companion shares the workflow
                    s.Add(n);
                }
            }
            catch { }
            return s;
        }
        /// <summary>
        /// A missing or unreadable directory yields no children instead of stopping the scan.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string path)
                    { try { return Directory.GetDirectories(path); } catch { return new string[0]; } }

        /// <summary>The concrete-model chain in upstream→downstream order. The two chains only
        ///         ever meet at the Foundation column.</summary>
        private static readonly string[] ConcreteChainOrder =
(new[]
{
    "eldafen.pack.modelcheck", "eldafen.pack.analysischeck", "eldafen.pack.designcheck",
    "eldafen.pack.foundation", "eldafen.pack.drawings",
});

        /// <summary>The steel-model chain in upstream→downstream order.</summary>
        private static readonly string[] SteelChainOrder =
(new[]
{
    "eldafen.pack.steelmodel", "eldafen.pack.steelanalysis", "eldafen.pack.steeldesign",
    "eldafen.pack.foundation", "eldafen.pack.steeldrawings",
});

        /// <summary>Canonical id → the folder it shipped under. Used to fold the different folder
        ///         names of the same pack — see <see cref="Canonical"/>.</summary>
        private static readonly string[][] KnownPackFolders =
(new[]
{
    new[] { "eldafen.pack.modelcheck", "1-Model" }, new[] { "eldafen.pack.analysischeck", "2-Analysis" },
    new[] { "eldafen.pack.designcheck", "3-Design" }, new[] { "eldafen.pack.foundation", "4-Foundation" },
    new[] { "eldafen.pack.drawings", "5-Drawings" },
    new[] { "eldafen.pack.steelmodel", "1-SteelModel" }, new[] { "eldafen.pack.steelanalysis", "2-SteelAnalysis" },
    new[] { "eldafen.pack.steeldesign", "3-SteelDesign" }, new[] { "eldafen.pack.steeldrawings", "5-SteelDrawings" },
});

    }
}
