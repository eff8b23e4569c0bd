/*
 * Packs a project's inputs, control settings and, optionally, its drawing, model and user template
 * into a ZIP package with a JSON manifest. It also unpacks such a package into a new project
 * folder. Save reads site data and field values from SettingsModel and control values from
 * ControlSettingsStore, with pending edits laid over them. It splits model-specific control values
 * into their own block, tied to the packed drawing or model, and writes through a temporary file.
 * Open checks the format, version and code profile, extracts files under name, extension and size
 * limits, and filters every value through Portable and Loadable before writing it back. Canon,
 * Plain, Prop and Str turn JSON tokens into plain values so that saving and loading compare them
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ETABS.Desktop.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroVel.App.Services
{
    /// <summary>قالب فایل تبادل پروژه (<c>.epp</c>).</summary>
    /// <remarks>یک بستهٔ ZIP، شامل:
    /// <list type="bullet">
    /// <item><description><c>project.json</c> — نام پروژه، ورودی‌های صفحه مشخصات و تنظیم‌های کنترل‌ها.</description></item>
    /// <item><description><c>drawing/</c>، <c>model/</c> و <c>template/</c> — نقشه، مدل و قالب کاربر، با نام لاتین.</description></item>
    /// </list>
    /// باز کردن یک فایل، پروژهٔ تازه‌ای در پوشهٔ جداگانه می‌سازد.
    /// </remarks>
    public static class ProjectFile
    {
        /// <summary>
        /// Suffix added to default file names and snapshot names.
        /// </summary>
        public const string Extension = ".epp";
        /// <summary>
        /// Written as "format" and compared exactly by ReadJson; any other value makes the file
        /// count as corrupt.
        /// </summary>
        public const string FormatName = "brarovel-project";
        /// <summary>
        /// CheckVersion rejects files whose version is higher than this, and versions below 1; a
        /// missing version counts as 0.
        /// </summary>
        public const int FormatVersion = 1;

        const string JsonEntry = "project.json";
        /// <summary>
        /// Limit on the uncompressed size of project.json (8 MiB), checked before parsing.
        /// </summary>
        const long MaxJsonBytes = 8L * 1024 * 1024;
        /// <summary>سقف حجم نقشه یا مدل در بستهٔ <c>.epp</c>؛ فایل‌های حجیم‌تر باز نمی‌شوند.</summary>
        const long MaxFileBytes = 8589934592L; // 8 GB
        /// <summary>
        /// Extract lowercases an entry's extension before comparing it with these lists.
        /// </summary>
        static readonly string[] DrawingExt = { ".dwg", ".dxf" };
        /// <summary>
        /// The text companion ".$et" is listed here so it passes the same filter as the model when
        /// extracted from model/ or template/.
        /// </summary>
        static readonly string[] ModelExt = { ".edb", ".$et" };
        static readonly string[] ProjectKeys = { "_City", "_Province", "_Locality", "BasementCount",
                                                 "StoryHeights", "BasementHeights" };
        /// <summary>
        /// Matches a drive letter followed by a slash or backslash, or a UNC prefix, at the start
        /// of the text or after whitespace, a quote, '=', ';' or ','. For example "C:\a" and
        /// "path=D:/a" match, but "ab:\" does not, because 'b' is not preceded by a delimiter.
        /// </summary>
        static readonly Regex AbsolutePath = new Regex(@"(^|[\s""'=;,])([A-Za-z]:[\\/]|\\\\[^\\])", RegexOptions.Compiled);

        /// <summary>خطای قابل نمایش به کاربر (پیغام فارسی).</summary>
        public class Problem : Exception { public Problem(string message) : base(message) { } }

        /// <summary>
        /// Returned by Open. It carries the new project, the count of applied values, and the keys
        /// that were skipped, so the caller can report them.
        /// </summary>
        public class OpenResult
        {
            /// <summary>
            /// The newly created project, which has its own folder.
            /// </summary>
            public ProjectState Project;
            /// <summary>تعداد مقادیر اعمال‌شده از فایل.</summary>
            public int Applied;
            /// <summary>مسیر پشتیبان پروژهٔ قبلی.</summary>
            public string Snapshot;
            /// <summary>نام پروژهٔ قبلی.</summary>
            public string PreviousName;
            /// <summary>کلیدهای ناشناخته که کنار گذاشته شدند.</summary>
            public List<string> Unknown = new List<string>();
            /// <summary>مقادیر ناسالم یا خارج از گزینه‌ها که کنار گذاشته شدند.</summary>
            public List<string> Rejected = new List<string>();
        }

        /// <summary>مدل پروژه: مدل خود پروژه، وگرنه مدل آخرین مرحلهٔ انجام‌شده، وگرنه مدل همراه فایل.</summary>
        public static string ModelOf(ProjectState p)
        {
            // A null project has no model.
            if (p == null) return null;
            // Each candidate must still exist on disk. A null path becomes "" so that File.Exists
            // returns false.
            if (File.Exists(p.OwnModel ?? "")) return p.OwnModel;
            // Among completed steps whose model file still exists, the one with the highest Index
            // wins. If a later step's model was deleted, an earlier step's model is used.
            var done = p.Done
                .Where(d => File.Exists(d.Model ?? ""))
                .OrderByDescending(d => d.Index).FirstOrDefault();
            if (done != null) return done.Model;
            return File.Exists(p.PackagedModel ?? "") ? p.PackagedModel : null;
        }

        /// <summary>فایل متنی <c>.$et</c> کنار مدل، اگر وجود داشته باشد.</summary>
        public static string ModelTextOf(string model)
        {
            // Blank input gives null, so callers can pass ModelOf's null result straight in.
            if (string.IsNullOrWhiteSpace(model)) return null;
            // Only the extension is swapped. For example ".../B.EDB" becomes ".../B.$et" in the
            // same folder.
            string path = Path.ChangeExtension(model, ".$et");
            return File.Exists(path) ? path : null;
        }

        /// <summary>جمع حجم فایل‌های مدل پروژه، به مگابایت (مدل + فایل متنی).</summary>
        public static double ModelMegabytes(string model)
        {
            // Any error while reading sizes, such as a file removed between the existence check
            // and the read, gives 0 instead of an exception.
            try
            {
                long bytes = 0;
                if (File.Exists(model ?? "")) bytes += new FileInfo(model).Length;
                string text = ModelTextOf(model);
                if (text != null) bytes += new FileInfo(text).Length;
                // Example: a 3 MiB model and a 1 MiB text file give 4194304 / 1048576 = 4.0.
                return bytes / 1048576.0;
            }
            catch { return 0; }
        }

        /// <summary>نام پیشنهادی فایل: نام لاتین پروژه، یا نام نقشه اگر از نام پروژه نام لاتینی به دست نیاید.</summary>
        public static string DefaultFileName(ProjectState p)
        {
            // Sample projects always use the fixed name "Sample".
            string name = p == null ? null : p.IsSample ? "Sample" : p.Name;
            // When LatinName gives "project", the drawing's file name is tried instead. That name
            // also goes through LatinName, so the result can still be "project".
            if (p != null && ProjectState.LatinName(name) == "project" && !string.IsNullOrWhiteSpace(p.Drawing))
                name = Path.GetFileNameWithoutExtension(p.Drawing);
            return ProjectState.LatinName(name) + Extension;
        }

        // ------------------------------------------------------------------ ذخیره

        /// <summary>پروژه را در یک فایل <c>.epp</c> ذخیره می‌کند؛ نقشه و مدل به انتخاب همراه می‌شوند.</summary>
        public static void Save(string target, SettingsModel m, ProjectState p,
            IDictionary<string, Dictionary<string, object>> pending, bool withDrawing, bool withModel,
            string registeredName)
        {
            // The project's site is loaded and ApplySynthetic is run before any value is read.
            // This way m.Stories, m.Text and m.Values below describe this project.
            if (p != null) m.LoadSite(p);
            m.ApplySynthetic();
            // The drawing is packed only when requested and when its file exists; otherwise no
            // drawing entry is written.
            string drawing = withDrawing && p != null && File.Exists(p.Drawing ?? "") ? p.Drawing : null;
            string model = withModel ? ModelOf(p) : null;
            // ModelTextOf(null) returns null, so no text file is packed when the model is not
            // packed.
            string modelText = ModelTextOf(model);
            var files = new JObject();
            string drawingEntry = null, modelEntry = null, modelTextEntry = null;
            // The entry name uses the Latin name and a lowercase extension. For example "Plan.DWG"
            // becomes "drawing/" + LatinName("Plan") + ".dwg".
            if (drawing != null) files["drawing"] = drawingEntry = "drawing/" + LatinFile(drawing);
            if (model != null)
            {
                var latin = ProjectState.LatinName(Path.GetFileNameWithoutExtension(model));
                // The model entry is always given ".EDB" whatever the source extension. Extract
                // lowercases the extension before checking it, so the entry still passes ModelExt.
                files["model"] = modelEntry = "model/" + latin + ".EDB"; // مسیر نسبی و نام لاتین
                if (modelText != null) files["modelText"] = modelTextEntry = "model/" + latin + ".$et";
            }
            // A template is packed only when the project says it has one and the file exists.
            string userTemplate = p != null && p.HasUserTemplate && File.Exists(p.UserTemplate) ? p.UserTemplate : null;
            string userTemplateText = ModelTextOf(userTemplate);
            string tmplEntry = null, tmplTextEntry = null;
            if (userTemplate != null)
            {
                var latin = ProjectState.LatinName(Path.GetFileNameWithoutExtension(userTemplate));
                files["template"] = tmplEntry = "template/" + latin + ".EDB";
                if (userTemplateText != null) files["templateText"] = tmplTextEntry = "template/" + latin + ".$et";
            }
            // The key under which this project's model-specific control values are stored. It is
            // derived from the project's own model and drawing.
            string metricKey = p == null ? null : ControlSettingsStore.ModelKey(p.OwnModel, p.Drawing);
            string metricKind = null;
            // metricKind records what the model-specific values are tied to. It is "drawing" only
            // when the drawing is packed, and "model" only when the packed model is the project's
            // own model (compared case-insensitively). Otherwise it stays null and no
            // model-specific values are exported, because the receiver would have no file to bind
            // them to.
            if (metricKey != null && metricKey.StartsWith("dwg:") && drawing != null)
                metricKind = "drawing";
            else if (metricKey != null && metricKey.StartsWith("model:")
                     && model != null && string.Equals(model, p.OwnModel, StringComparison.OrdinalIgnoreCase))
                metricKind = "model";

            // Without a project, the name is taken from the target file name.
            var proj = new JObject
            {
                ["name"] = p == null ? Path.GetFileNameWithoutExtension(target) : p.Name,
                ["stories"] = m.Stories,
                ["systemX"] = m.Text("LateralSystemX"), ["systemY"] = m.Text("LateralSystemY"),
            };
            // Only the "map" source is written. Open sets the source only when it reads "map", so
            // leaving the key out keeps the default.
            if (p != null && p.SsSource == "map") proj["ssSource"] = "map";
            if (p != null && p.SnowSource == "map") proj["snowSource"] = "map";
            if (metricKind != null) proj["modelKeyKind"] = metricKind;
            if (userTemplate != null && !string.IsNullOrWhiteSpace(p.UserTemplateName))
                proj["templateName"] = Path.GetFileName(p.UserTemplateName);

            // Holds the form field values. Keys are sorted case-insensitively, so repeated saves
            // write the same order.
            var settings = new JObject();
            foreach (var kv in m.Fields.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var f = kv.Value;
                object v;
                // Skipped: hidden fields, file fields, missing or null values, and values that
                // contain an absolute path from this machine.
                if (SettingsModel.Hidden.Contains(kv.Key) || IsFileField(f)
                    || !m.Values.TryGetValue(kv.Key, out v) || v == null || !Portable(v)) continue;
                // The engineer name is left out when it matches the registered name after
                // normalisation. SameName never matches an empty name, so an empty value is still
                // written.
                if (kv.Key == "_EngineerName" && SameName(Convert.ToString(v), registeredName)) continue;
                settings[kv.Key] = JToken.FromObject(v);
            }

            // controls holds non-default ordinary values for each control; modelControls holds the
            // model-specific values.
            var controls = new JObject();
            var modelControls = new JObject();
            foreach (var cm in Controls(m))
            {
                // Stored values are looked up by Id, or by Key when Id is null. Pending unsaved
                // edits then overwrite them key by key.
                var saved = ControlSettingsStore.Load(cm.Id ?? cm.Key);
                Dictionary<string, object> batch = null;
                if (pending != null && pending.TryGetValue(cm.Id ?? cm.Key, out batch) && batch != null)
                    foreach (var kv in batch) saved[kv.Key] = kv.Value;
                // Pending edits count as belonging to the current model. Otherwise the stored
                // _ModelKey must equal metricKey, so that values saved for a different model are
                // not exported.
                bool sameModel = (batch != null)
                    || (saved.TryGetValue("_ModelKey", out object kf) && string.Equals(Convert.ToString(kf), metricKey,
                        StringComparison.OrdinalIgnoreCase));
                var own = new JObject();
                var shared = new JObject();
                foreach (var f in cm.Form)
                {
                    object v;
                    if (!Settable(f) || !saved.TryGetValue(f.Key, out v) || v == null || !Portable(v)) continue;
                    if (ControlSettingsStore.IsModelSpecific(f))
                    {
                        // Model-specific values are written only when they belong to this model
                        // and are non-empty after Canon.
                        if (metricKind != null && sameModel && Canon(v).Length > 0) shared[f.Key] = JToken.FromObject(v);
                        continue;
                    }
                    // Ordinary values are written only when they differ from the default after
                    // Canon. For example a stored "3.0" against a default of 3 gives "3" both
                    // times, so nothing is written.
                    if (Canon(v) != Canon(f.Default)) own[f.Key] = JToken.FromObject(v);
                }
                // Controls with nothing to write are left out of the JSON.
                if (own.Count > 0) controls[cm.Id ?? cm.Key] = own;
                if (shared.Count > 0) modelControls[cm.Id ?? cm.Key] = shared;
            }

            // The manifest's top level. ReadJson checks "format", CheckVersion checks
            // "formatVersion", and Open reads project, settings, controls, modelControls and
            // files.
            var root = new JObject
            {
                ["format"] = FormatName,
                ["formatVersion"] = FormatVersion,
                ["appVersion"] = "5.9.2.13",
                ["savedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["project"] = proj,
                ["settings"] = settings,
                ["controls"] = controls,
                ["modelControls"] = modelControls,
                ["files"] = files,
            };
            // "code" is written only for profiles other than Iran. On open, a missing code is read
            // as Iran.
            if (CodeProfile.Current != CodeProfile.Iran) root["code"] = CodeProfile.Current.Id;

            // GetFullPath gives a relative target a directory, so the folder can be created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            // The package is built in a temporary file first. A failure part-way through leaves an
            // existing target untouched.
            string temp = target + ".tmp";
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // project.json is written first, as UTF-8 without a byte-order mark.
                    var entry = zip.CreateEntry(JsonEntry, CompressionLevel.Optimal);
                    using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
                        w.Write(root.ToString(Formatting.Indented));
                    // Each file is stored under the entry name already recorded in the "files"
                    // map, so Open can find it.
                    if (drawingEntry != null) AddFile(zip, drawingEntry, drawing);
                    if (modelEntry != null) AddFile(zip, modelEntry, model);
                    if (modelTextEntry != null) AddFile(zip, modelTextEntry, modelText);
                    if (tmplEntry != null) AddFile(zip, tmplEntry, userTemplate);
                    if (tmplTextEntry != null) AddFile(zip, tmplTextEntry, userTemplateText);
                }
                // On .NET Framework, File.Move throws when the destination exists, so an existing
                // target is swapped with File.Replace instead.
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            }
            finally
            {
                // Removes the temporary file if it is still there. Errors from the delete are
                // ignored so they cannot hide an exception from the try block.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        /// <summary>یک فایل را در بسته می‌نویسد؛ فایلی که برنامهٔ دیگری باز نگه داشته هم خوانده می‌شود.</summary>
        static void AddFile(ZipArchive zip, string entryName, string source)
        {
            // Each call adds a new entry. The caller passes a distinct name for every file.
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            // FileShare.ReadWrite | FileShare.Delete lets the copy go ahead while another program
            // holds the file open for writing.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var output = entry.Open())
                input.CopyTo(output);
        }

        /// <summary>پروژهٔ جاری را با نقشه و بدون مدل، در پوشهٔ خود پروژه ذخیره می‌کند و مسیر آن را برمی‌گرداند.</summary>
        public static string SaveSnapshot(SettingsModel m, ProjectState p,
            IDictionary<string, Dictionary<string, object>> pending, string registeredName)
        {
            // The folder is created in case the project has not written to it yet.
            Directory.CreateDirectory(p.Folder);
            // The name has the form "<latin>-before-yyyyMMdd-HHmmss.epp" in local time. Two
            // snapshots in the same second share a name, and Save replaces the earlier one.
            string path = Path.Combine(p.Folder, ProjectState.LatinName(p.IsSample ? "Sample" : p.Name)
                + "-before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + Extension);
            // The drawing is included and the model is left out.
            Save(path, m, p, pending, true, false, registeredName);
            return path;
        }

        // ------------------------------------------------------------------ باز کردن

        public static OpenResult Open(string path, SettingsModel m)
        {
            // The archive is disposed once Open returns or throws.
            using (var zip = OpenZip(path)) return Open(path, zip, m);
        }

        /// <summary>فقط اعتبارسنجی قالب: نسخهٔ جدیدتر یا ساختار خراب پیش از هر عملی خطا می‌دهد.</summary>
        public static void Check(string path)
        {
            // Reads and checks only project.json; it creates no folder and changes no settings.
            using (var zip = OpenZip(path))
                CheckVersion(ReadJson(zip));
        }

        static void CheckVersion(JObject json)
        {
            int version;
            // A formatVersion that is not an integer makes Value<int?> throw, which is reported as
            // corrupt. A missing version becomes 0 and fails the check below.
            try { version = json.Value<int?>("formatVersion") ?? 0; } catch { throw Corrupt(); }
            if (version > FormatVersion)
                throw new Problem("این فایل با نسخهٔ جدیدتر برنامه ساخته شده است. برای باز کردن آن، برنامه را به\u200Cروز کنید.");
            if (version < 1) throw Corrupt();
        }

        static ZipArchive OpenZip(string path)
        {
            // Missing files, locked files (detected by IsLocked) and every other failure, such as
            // data that is not a ZIP, each get their own message. The IOException filter sits
            // before the general catch, so locked files are not reported as corrupt.
            try { return ZipFile.OpenRead(path); }
            catch (FileNotFoundException) { throw new Problem("فایل پروژه پیدا نشد:\n" + path); }
            catch (DirectoryNotFoundException) { throw new Problem("فایل پروژه پیدا نشد:\n" + path); }
            catch (IOException ex) when (IsLocked(ex))
            { throw new Problem("فایل پروژه در برنامهٔ دیگری باز است. آن را ببندید و دوباره تلاش کنید."); }
            catch (Exception) { throw Corrupt(); }
        }

        static OpenResult Open(string path, ZipArchive zip, SettingsModel m)
        {
            // Format and version are checked before any folder is created.
            var json = ReadJson(zip);
            CheckVersion(json);
            string fileCode = Str(json["code"]);
            // A missing code means Iran. A code that the current profile does not match is refused
            // before anything is extracted.
            CodeProfile fileProfile = string.IsNullOrWhiteSpace(fileCode) ? CodeProfile.Iran : CodeProfile.Find(fileCode);
            if (fileProfile != CodeProfile.Current)
                throw new Problem(OtherCodeMessage(fileCode));
            // Missing sections become empty objects, so later lookups return null instead of
            // throwing.
            var proj = json["project"] as JObject ?? new JObject();
            var files = json["files"] as JObject ?? new JObject();

            string name = Str(proj["name"]);
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(path);
            var p = ProjectState.Create(name, null, false);
            string baseId = p.Id;
            // The Id gets "-2", "-3" and so on until Folder names a directory that does not exist,
            // so opening never writes into an existing project.
            for (int n = 2; Directory.Exists(p.Folder); n++) p.Id = baseId + "-" + n;
            Directory.CreateDirectory(p.Folder);

            try
            {
                // Extract returns null for an entry that is missing or fails a check. A package
                // without a drawing therefore just leaves Drawing null.
                p.Drawing = Extract(zip, Str(files["drawing"]), "drawing/", DrawingExt, p.Folder);
                p.PackagedModel = Extract(zip, Str(files["model"]), "model/", ModelExt, p.Folder);
                // The text file is extracted beside the model only when the model itself was
                // extracted. Its path is not stored.
                if (p.PackagedModel != null) Extract(zip, Str(files["modelText"]), "model/", ModelExt, p.Folder);
                string tmplDir = Path.Combine(p.Folder, "template");
                // The template folder is created before extraction and removed again when no
                // template is extracted.
                Directory.CreateDirectory(tmplDir);
                p.UserTemplate = Extract(zip, Str(files["template"]), "template/", ModelExt, tmplDir);
                if (p.UserTemplate != null)
                {
                    Extract(zip, Str(files["templateText"]), "template/", ModelExt, tmplDir);
                    string tname = Str(proj["templateName"]);
                    p.UserTemplateName = string.IsNullOrWhiteSpace(tname) || !Portable(tname)
                        ? Path.GetFileName(p.UserTemplate) : Path.GetFileName(tname);
                }
                else TryDelete(tmplDir);
            }
            catch (Problem) { TryDelete(p.Folder); throw; }
            catch (Exception ex)
            {
                TryDelete(p.Folder);
                AppLog.Write("epp extract: " + ex);
                throw new Problem(IsDiskFull(ex) ? "فضای خالی دیسک برای باز کردن نقشه و مدل همراه این فایل کافی نیست."
                    : "نقشه یا مدل همراه این فایل باز نشد. فایل ممکن است ناقص باشد؛ از فرستنده بخواهید دوباره بفرستد.");
            }

            var result = new OpenResult { Project = p };

            // Site data is reset and loaded for the new project before any value from the file is
            // applied.
            m.SiteFor = null;
            m.LoadSite(p);
            m.PrefilledFromModel = 0;

            var settings = json["settings"] as JObject;
            var appliedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (settings != null)
                foreach (var prop in settings.Properties())
                {
                    ControlFormField f;
                    // Keys that the model lacks, hidden keys and file fields are reported as
                    // unknown, not applied.
                    if (!m.Fields.TryGetValue(prop.Name, out f) || SettingsModel.Hidden.Contains(prop.Name) || IsFileField(f))
                    { result.Unknown.Add(prop.Name); continue; }
                    // Plain turns arrays into lists of strings. JSON objects stay as JObject,
                    // which Loadable rejects.
                    object v = Plain(prop.Value);
                    if (!Portable(v) || !Loadable(f, v))
                    { result.Rejected.Add(PackControlSettings.Label(f)); continue; }
                    // Each accepted value is counted, and its key is remembered for the steps
                    // below.
                    m.Values[f.Key] = v; appliedKeys.Add(f.Key); result.Applied++;
                }
            // When the file set a lateral system but not _DifferentY, the flag is derived: it is
            // true when the X and Y texts differ ordinally. For example X="A" and Y="B" give true.
            if (!appliedKeys.Contains("_DifferentY")
                && (appliedKeys.Contains("LateralSystemX") || appliedKeys.Contains("LateralSystemY")))
                m.Values["_DifferentY"] = !string.Equals(m.Text("LateralSystemX"), m.Text("LateralSystemY"),
                    StringComparison.Ordinal);

            p.City = m.Text("_City"); p.Province = m.Text("_Province"); p.Locality = m.Text("_Locality");
            // The basement count is rounded with Math.Round's default banker's rounding: 2.6 gives
            // 3, and 2.5 gives 2.
            if (appliedKeys.Contains("BasementCount")) p.Basements = (int)System.Math.Round(m.Number("BasementCount"));
            if (appliedKeys.Contains("StoryHeights")) p.StoryHeights = m.Text("StoryHeights");
            if (appliedKeys.Contains("BasementHeights")) p.BasementHeights = m.Text("BasementHeights");
            p.Stories = m.Stories;
            p.SystemX = m.Text("LateralSystemX");
            // When _DifferentY is false, SystemY copies SystemX.
            p.SystemY = m.Bool("_DifferentY") ? m.Text("LateralSystemY") : p.SystemX;
            if (Str(proj["ssSource"]) == "map") p.SsSource = "map";
            if (Str(proj["snowSource"]) == "map") p.SnowSource = "map";

            string metricKind = Str(proj["modelKeyKind"]);
            // The key is rebuilt from the paths just extracted, so model-specific values are tied
            // to the copies in the new folder. When the kind is missing or its file was not
            // packed, the key is null and modelControls is ignored.
            string targetMetricKey = metricKind == "drawing" && p.Drawing != null
                ? ControlSettingsStore.ModelKey(null, p.Drawing)
                : metricKind == "model" && p.PackagedModel != null
                    ? ControlSettingsStore.ModelKey(p.PackagedModel, null)
                    : null;
            var ctrl = json["controls"] as JObject ?? new JObject();
            var modelCtrl = targetMetricKey == null ? new JObject() : json["modelControls"] as JObject ?? new JObject();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var batches = new List<KeyValuePair<string, Dictionary<string, object>>>();
            // Each control gets a full batch: every settable field holds either the file's value
            // or its default. Values already stored for that control are therefore overwritten.
            foreach (var cm in Controls(m))
            {
                string key = cm.Id ?? cm.Key;
                known.Add(key);
                JObject saved = Prop(ctrl, key) as JObject, savedModel = Prop(modelCtrl, key) as JObject;
                var batch = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in cm.Form)
                {
                    if (!Settable(f)) continue;
                    declared.Add(f.Key);
                    bool isModelValue = ControlSettingsStore.IsModelSpecific(f);
                    // Model-specific fields are read from modelControls, all other fields from
                    // controls.
                    var token = Prop(isModelValue ? savedModel : saved, f.Key);
                    if (token != null)
                    {
                        object v = Plain(token);
                        if (Portable(v) && Loadable(f, v)) { batch[f.Key] = v; result.Applied++; continue; }
                        // A rejected value is reported and falls through to the default below.
                        result.Rejected.Add((cm.Title ?? key) + ": " + PackControlSettings.Label(f));
                    }
                    // A null default becomes "" for model-specific fields.
                    batch[f.Key] = isModelValue ? (object)(f.Default ?? "") : f.Default;
                }
                // Keys in controls that no field declares are reported as "control.key". Keys in
                // modelControls are not checked here.
                if (saved != null)
                    foreach (var prop in saved.Properties())
                        if (!declared.Contains(prop.Name)) result.Unknown.Add(key + "." + prop.Name);
                batches.Add(new KeyValuePair<string, Dictionary<string, object>>(key, batch));
            }
            // Top-level control ids that match no current control are reported as unknown.
            foreach (var prop in ctrl.Properties().Concat(modelCtrl.Properties()))
                if (!known.Contains(prop.Name)) result.Unknown.Add(prop.Name);

            // Nothing is merged until every control has been processed, so a control that fails to
            // load leaves no partial merge behind.
            foreach (var b in batches)
                ControlSettingsStore.Merge(b.Key, b.Value, targetMetricKey);

            // The settings are saved first, then the project state.
            m.Save();
            p.Save();
            return result;
        }

        static JObject ReadJson(ZipArchive zip)
        {
            var entry = zip.GetEntry(JsonEntry);
            // Length is the uncompressed size. An entry that is missing, empty or over the limit
            // counts as corrupt.
            if (entry == null || entry.Length <= 0 || entry.Length > MaxJsonBytes) throw Corrupt();
            try
            {
                using (var r = new StreamReader(entry.Open(), Encoding.UTF8))
                {
                    var o = JObject.Parse(r.ReadToEnd());
                    // The Problem thrown here passes through the first catch unchanged. Bad JSON
                    // and read errors become Corrupt.
                    if (Str(o["format"]) != FormatName) throw Corrupt();
                    return o;
                }
            }
            catch (Problem) { throw; }
            catch { throw Corrupt(); }
        }

        /// <summary>یک فایل بسته را با نام لاتین در پوشه باز می‌کند؛ نام ناامن، پسوند دیگر یا حجم بیش از سقف نادیده گرفته می‌شود.</summary>
        static string Extract(ZipArchive zip, string entryName, string prefix, string[] allowed, string folder)
        {
            // The entry must sit directly under the expected prefix. For example "model/x.EDB"
            // passes with the prefix "model/".
            if (string.IsNullOrWhiteSpace(entryName) || !entryName.StartsWith(prefix, StringComparison.Ordinal)) return null;
            string inner = entryName.Substring(prefix.Length);
            // The remainder must be a bare file name. "model/../x.EDB" and "model/sub/x.EDB" both
            // return null.
            if (inner.Length == 0 || inner.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || inner.Contains("..")) return null;
            string ext = (Path.GetExtension(inner) ?? "").ToLowerInvariant();
            if (!allowed.Contains(ext)) return null;
            var e = zip.GetEntry(entryName);
            // The uncompressed size is checked against the limit before extracting.
            if (e == null || e.Length > MaxFileBytes) return null;
            // The destination uses the Latin form of the name and keeps the entry's original
            // extension, including its case.
            string dest = Path.GetFullPath(Path.Combine(folder, ProjectState.LatinName(Path.GetFileNameWithoutExtension(inner)) + Path.GetExtension(inner)));
            // The resolved path must lie directly inside the folder. Any existing file with that
            // name is overwritten.
            if (!dest.StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            e.ExtractToFile(dest, true);
            return dest;
        }

        /// <summary>کنترل‌های فرم‌دار همهٔ بسته‌ها، بدون تکرار.</summary>
        static List<ControlManifest> Controls(SettingsModel m)
        {
            // Walks the steps of every pack. A step is skipped when its ControlId is blank or
            // already seen, when it fails to load, or when it has no form.
            var all = new List<ControlManifest>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pack in m.Packs)
            {
                if (pack.Pack == null || pack.Pack.Steps == null) continue;
                foreach (var step in pack.Pack.Steps)
                {
                    if (step == null || string.IsNullOrWhiteSpace(step.ControlId) || seen.Contains(step.ControlId)) continue;
                    ControlManifest cm;
                    try { cm = PackStore.LoadStep(pack, step); } catch { cm = null; }
                    if (cm == null || cm.Form == null) continue;
                    // Both the step's ControlId and the manifest's own id are recorded, so a later
                    // step that uses either one is skipped.
                    seen.Add(step.ControlId); seen.Add(cm.Id ?? cm.Key ?? step.ControlId);
                    all.Add(cm);
                }
            }
            return all;
        }

        /// <summary>آیا مقدار خوانده‌شده از فایل برای این فیلد پذیرفتنی است.</summary>
        public static bool Loadable(ControlFormField f, object value)
        {
            // Null values and nested JSON objects are never accepted.
            if (f == null || value == null || value is JObject) return false;
            string type = ControlFormField.NormalizeType(f.Type);
            // Lists are accepted for "list" fields, and for multi-select combos only when every
            // item is one of the options.
            if (value is System.Collections.IEnumerable ie && !(value is string))
            {
                var items = ie.Cast<object>().Select(x => Convert.ToString(x is JValue jv ? jv.Value : x, CultureInfo.InvariantCulture) ?? "").ToList();
                if (type == "list") return true;
                return type == "combo" && f.Multi && f.Options != null && items.All(f.Options.Contains);
            }
            string raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // A single-value field with options must equal one of them exactly. Multi-select
            // combos are excluded from this rule.
            if (f.Options != null && f.Options.Count > 0 && !(type == "combo" && f.Multi)) return f.Options.Contains(raw);
            switch (type)
            {
                case "number": case "slider":
                    // Digits are normalised and '٫' becomes '.', so "2٫5" parses as 2.5. An empty
                    // text is allowed.
                    string text = PluginForm.NormalizeDigits(raw).Replace('٫', '.').Trim();
                    return text.Length == 0 || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                case "switch":
                {
                    string s = raw.Trim().ToLowerInvariant();
                    // Accepts true, false, 1 or 0 in any letter case, ignoring surrounding spaces.
                    return s == "true" || s == "false" || s == "1" || s == "0";
                }
                case "storyheights":
                    var rows = StoryHeightsInput.Parse(raw);
                    // Blank text is allowed. Otherwise every parsed row must carry "all", at least
                    // one name, or a height.
                    return raw.Trim().Length == 0 || (rows.Count > 0 && rows.All(r => r.All || r.Names.Count > 0 || r.Height.HasValue));
                // Any other type accepts any scalar value.
                default: return true;
            }
        }

        static bool Settable(ControlFormField f)
        {
            // Internal keys, notes, headers and file fields are never saved or loaded.
            if (f == null || string.IsNullOrWhiteSpace(f.Key) || ControlSettingsStore.IsInternal(f.Key)) return false;
            string t = ControlFormField.NormalizeType(f.Type);
            return t != "note" && t != "header" && t != "file";
        }

        static bool IsFileField(ControlFormField f)
            => f != null && ControlFormField.NormalizeType(f.Type) == "file";

        /// <summary>مقداری که مسیر مطلقی از این دستگاه در خود ندارد.</summary>
        static bool Portable(object v)
        {
            if (v == null) return false;
            // Lists are checked item by item; null items are allowed.
            if (v is System.Collections.IEnumerable ie && !(v is string))
                return ie.Cast<object>().All(x => x == null || Portable(x));
            return !AbsolutePath.IsMatch(Convert.ToString(v is JValue jv ? jv.Value : v, CultureInfo.InvariantCulture) ?? "");
        }

        /// <summary>مقایسهٔ دو نام با یکسان‌سازی «ی» و «ک» و حذف فاصله‌ها و نیم‌فاصله‌ها.</summary>
        static bool SameName(string a, string b)
        {
            // Maps Arabic yeh and kaf to their Persian forms and removes zero-width non-joiners
            // and all whitespace before comparing.
            Func<string, string> key = s => Regex.Replace((s ?? "").Replace('ي', 'ی').Replace('ك', 'ک').Replace("\u200C", ""), @"\s+", "");
            // An empty name never matches, even another empty name.
            return key(a).Length > 0 && key(a) == key(b);
        }

        /// <summary>
        /// Produces a comparable text. Numbers use round-trip format, so "3.50" gives "3.5".
        /// Booleans and "True" give lowercase words, and lists are joined with newlines.
        /// </summary>
        static string Canon(object v)
        {
            if (v == null) return "";
            if (v is JValue jv) v = jv.Value;
            if (v == null) return "";
            if (v is System.Collections.IEnumerable ie && !(v is string)) return string.Join("\n", ie.Cast<object>().Select(Canon));
            if (v is bool b) return b ? "true" : "false";
            string raw = (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
            double number;
            if (double.TryParse(PluginForm.NormalizeDigits(raw).Replace('٫', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number.ToString("R", CultureInfo.InvariantCulture);
            if (raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw.Equals("false", StringComparison.OrdinalIgnoreCase))
                return raw.ToLowerInvariant();
            return raw;
        }

        /// <summary>مقدار JSON به نوع ساده؛ آرایه به فهرست رشته‌ها.</summary>
        static object Plain(JToken t)
        {
            // Scalars lose their JValue wrapper, arrays become lists of strings, and objects are
            // returned as they are.
            if (t is JValue jv) return jv.Value;
            if (t is JArray ja) return ja.Select(x => Convert.ToString(x is JValue v ? v.Value : x, CultureInfo.InvariantCulture)).ToList();
            return t;
        }

        /// <summary>مقدار خاصیت با نام، بدون حساسیت به حروف کوچک و بزرگ.</summary>
        static JToken Prop(JObject o, string key)
        {
            if (o == null) return null;
            // Returns the first property whose name matches case-insensitively, or null.
            return o.Properties().FirstOrDefault(x => string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        static string Str(JToken t)
        {
            // Only non-null scalars give text; null, objects and arrays give null.
            if (t is JValue jv && jv.Value != null) return Convert.ToString(jv.Value, CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>نام لاتین فایل با پسوند کوچک.</summary>
        static string LatinFile(string path)
        {
            // Example: "a/Plan.DWG" gives LatinName("Plan") + ".dwg".
            return ProjectState.LatinName(Path.GetFileNameWithoutExtension(path)) + (Path.GetExtension(path) ?? "").ToLowerInvariant();
        }

        static string OtherCodeMessage(string code)
        {
            // When Find gives null, the message says the code is unknown to this version.
            var profile = string.IsNullOrWhiteSpace(code) ? CodeProfile.Iran : CodeProfile.Find(code);
            if (profile != null)
                return "این فایل برای حالت «" + profile.Label + "» ساخته شده است. آن را از دکمهٔ «زبان و آیین\u200Cنامه» بالای صفحه، در همان حالت باز کنید.";
            return "این فایل برای آیین\u200Cنامه\u200Cای ساخته شده که این نسخهٔ برنامه آن را نمی\u200Cشناسد. "
                 + "برای باز کردن آن، برنامه را به\u200Cروز کنید.";
        }

        static Problem Corrupt()
            => new Problem("این فایل باز نشد؛ ممکن است ناقص یا آسیب\u200Cدیده باشد، یا فایل پروژهٔ brarovel نباشد. از فرستنده بخواهید دوباره بفرستد.");

        static bool IsLocked(IOException ex)
        {
            // The low 16 bits of the HRESULT hold the Win32 error code.
            int code = Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 32 || code == 33; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
        }

        static bool IsDiskFull(Exception ex)
        {
            int code = Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 39 || code == 112; // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL
        }

        static void TryDelete(string folder)
        {
            // Deletes the folder recursively; errors are ignored so that cleanup never replaces
            // the original error.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
        }
    }
}
