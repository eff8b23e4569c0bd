/*
 * Gathers the output of one or more result folders into a single in-memory project for building a
 * booklet. Load filters the folders, then reads them from oldest to newest write time, merging
 * each folder's pack.json form fields and step result JSON files, so newer folders win on shared
 * keys. Only after every pack is read does it choose a text model file, because model ranking
 * compares file names with PackProjectName. StepResult wraps one step's JSON and derives content,
 * pass and status flags from it, and FormEntry holds one form field already turned into display
 * text. FindFile and ReadCsv search every folder recursively and use the newest matching file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ETABS.Reporting.Booklet
{
    public class BookletProject
    {
        /// <summary>
        /// Full paths in the order the caller gave them, not in read order; index 0 is treated as
        /// the primary folder when ranking models.
        /// </summary>
        public readonly List<string> Folders = new List<string>();
        public EtabsTextModel Model;
        public string ModelFile;

        /// <summary>
        /// One entry per control id, compared case-insensitively; a later result that is judged
        /// weaker is kept in the existing entry's Followups instead of replacing it.
        /// </summary>
        public readonly Dictionary<string, StepResult> Steps =
            new Dictionary<string, StepResult>(StringComparer.OrdinalIgnoreCase);

        public readonly List<FormEntry> Form = new List<FormEntry>();
        public string ProjectName, Engineer;
        public string PackProjectName;
        /// <summary>
        /// Each array is [pack title, pack version or "", folder name], one per pack.json whose
        /// PackTitle is not blank.
        /// </summary>
        public readonly List<string[]> Packs = new List<string[]>();

        public static BookletProject Load(IEnumerable<string> folders)
        {
            var b = new BookletProject();
            // Blank and nonexistent paths are dropped, and duplicates are removed by comparing the
            // strings as given, before they are turned into full paths.
            foreach (var d in folders.Where(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x))
                                     .Distinct(StringComparer.OrdinalIgnoreCase))
                b.Folders.Add(Path.GetFullPath(d));

            // Oldest folder first, so the form entries and step results of newer folders are read
            // last and override earlier ones.
            foreach (var f in b.Folders.OrderBy(x => Directory.GetLastWriteTime(x)))
            {
                b.ReadPack(f);
                b.ReadResults(f);
            }

            // The model must be read after all packs, because ModelRank uses PackProjectName,
            // which ReadPack sets.
            b.Model = b.ReadModel();
            // The name falls back in turn to the form's ProjectName field, then the pack's
            // Values.ProjectName, then the chosen model file name without its extension.
            if (string.IsNullOrWhiteSpace(b.ProjectName)) b.ProjectName = b.FormText("ProjectName");
            if (string.IsNullOrWhiteSpace(b.ProjectName)) b.ProjectName = b.PackProjectName;
            if (string.IsNullOrWhiteSpace(b.ProjectName) && b.ModelFile != null)
                b.ProjectName = Path.GetFileNameWithoutExtension(b.ModelFile);
            return b;
        }

        private void ReadPack(string folder)
        {
            var p = Path.Combine(folder, "_results", "pack.json");
            if (!File.Exists(p)) return;
            try
            {
                // Any parse error or unexpected shape lands in the empty catch, so a pack can be
                // half applied: for example, its Packs row is added but its Form entries are not.
                var j = JObject.Parse(File.ReadAllText(p, Encoding.UTF8));
                var t = (string)j["PackTitle"];
                if (!string.IsNullOrWhiteSpace(t))
                    Packs.Add(new[] { t, (string)j["PackVersion"] ?? "", Path.GetFileName(folder) });

                var v = j["Values"] as JObject;
                var pn = v == null ? null : (string)v["ProjectName"];
                // When several packs supply a name, the last one read (the newest folder) wins.
                if (!string.IsNullOrWhiteSpace(pn)) PackProjectName = pn.Trim();

                var arr = j["Form"] as JArray;
                if (arr == null) return;
                foreach (var it in arr)
                {
                    var key = (string)it["Key"];
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    // Removing the old entry first means a newer pack replaces the value and the
                    // key moves to the end of the list, so keys stay unique.
                    Form.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                    Form.Add(new FormEntry
                    {
                        Key = key,
                        Title = ((string)it["Title"] ?? key).Trim().TrimEnd(':', '：').Trim(),
                        Unit = (string)it["Unit"],
                        Type = (string)it["Type"],
                        Value = ValueText(it["Value"])
                    });
                }
            }
            catch { }
        }

        private void ReadResults(string folder)
        {
            var files = new List<string>();
            var rd = Path.Combine(folder, "_results");
            if (Directory.Exists(rd))
                files.AddRange(Directory.GetFiles(rd, "*.json")
                    .Where(f => !Path.GetFileName(f).Equals("pack.json", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
            files.AddRange(Directory.GetFiles(folder, "*.result.json").OrderBy(f => File.GetLastWriteTime(f)));

            foreach (var f in files)
            {
                try
                {
                    var root = JObject.Parse(File.ReadAllText(f, Encoding.UTF8));

                    JObject r;
                    string id;
                    string t = null;
                    // A wrapped file carries ControlId and Title next to a Result object. A bare
                    // file takes its id from the name, so "Drift.result.json" gives "Drift", and a
                    // bare file in _results that lacks that suffix gets no id and is skipped.
                    if (root["Result"] is JObject)
                    {
                        r = (JObject)root["Result"];
                        id = (string)root["ControlId"];
                        t = (string)root["Title"];
                    }
                    else
                    {
                        r = root;
                        var fn = Path.GetFileName(f);
                        id = fn.EndsWith(".result.json", StringComparison.OrdinalIgnoreCase)
                            ? fn.Substring(0, fn.Length - ".result.json".Length) : null;
                    }
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    var sr = new StepResult { ControlId = id, Title = t, Result = r, Folder = folder, Time = File.GetLastWriteTime(f) };
                    StepResult prev;
                    // An existing step with content keeps its slot if the new one has no content,
                    // or if the old one has report blocks and the new one does not. Example: old
                    // has Blocks, new has only Tables, so the new one becomes a followup. In every
                    // other case the new result replaces the old one, along with its followups.
                    if (Steps.TryGetValue(id, out prev) && prev.HasContent &&
                        (!sr.HasContent || (prev.HasReport && !sr.HasReport)))
                    {
                        prev.Followups.Add(sr);
                        continue;
                    }
                    Steps[id] = sr;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the result with the latest file time among the given ids, or null if none is
        /// present; on a tie the id listed first wins, because the comparison is strict.
        /// </summary>
        public StepResult Step(params string[] ids)
        {
            StepResult best = null;
            foreach (var id in ids)
            {
                StepResult r;
                if (Steps.TryGetValue(id, out r) && (best == null || r.Time > best.Time)) best = r;
            }
            return best;
        }

        /// <summary>
        /// Candidates are top-level *.$et and *.e2k files whose names do not end in "-build" and
        /// whose text starts with "$".
        /// </summary>
        private EtabsTextModel ReadModel()
        {
            var files = new List<string>();
            foreach (var d in Folders)
                foreach (var f in Directory.GetFiles(d, "*.$et").Concat(Directory.GetFiles(d, "*.e2k")))
                {
                    if (Path.GetFileNameWithoutExtension(f).EndsWith("-build", StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsTextModel(f)) files.Add(f);
                }
            if (files.Count == 0) return null;

            var primary = Folders.Count > 0 ? Folders[0] : null;
            // Order of preference: rank first (3 = name matches the pack's project name, 2 =
            // ordinary, 1 = working copy, 0 = template), then files in the primary folder, then
            // the newest file.
            foreach (var f in files.OrderByDescending(f => ModelRank(Path.GetFileNameWithoutExtension(f)))
                                   .ThenByDescending(f => primary != null && string.Equals(Path.GetDirectoryName(f), primary, StringComparison.OrdinalIgnoreCase))
                                   .ThenByDescending(f => File.GetLastWriteTime(f)))
            {
                try
                {
                    var m = EtabsTextModel.Load(f);
                    // A model that fails to load, or has no non-base story, is passed over and the
                    // next candidate is tried.
                    if (m == null || m.Stories.Count(s => !s.IsBase) == 0) continue;
                    // ModelFile holds only a file name: the sibling .EDB file if one exists,
                    // otherwise the text file itself.
                    var edb = Path.ChangeExtension(f, ".EDB");
                    ModelFile = Path.GetFileName(File.Exists(edb) ? edb : f);
                    return m;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Reads at most the first 64 characters, strips a BOM and leading whitespace, and checks
        /// for a leading "$"; a read error gives false.
        /// </summary>
        private static bool IsTextModel(string path)
        {
            try
            {
                using (var sr = new StreamReader(path, Encoding.UTF8, true))
                {
                    var b = new char[64];
                    int n = sr.Read(b, 0, b.Length);
                    return new string(b, 0, n).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("$");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the name contains either of two fixed substrings, ignoring case; null or empty
        /// gives false.
        /// </summary>
        public static bool IsTemplate(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   (name.IndexOf("Eldafen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("template", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private int ModelRank(string name)
        {
            if (IsTemplate(name)) return 0;
            if (IsWorkingCopy(name)) return 1;
            if (!string.IsNullOrWhiteSpace(PackProjectName) &&
                string.Equals(name, PackProjectName, StringComparison.OrdinalIgnoreCase))
                return 3;
            return 2;
        }

        /// <summary>
        /// A working copy has the "Model_" prefix, contains any listed marker, or ends in a stamp
        /// such as "Tower_12345678_1234" (underscore, 8 digits, underscore, 4 to 6 digits).
        /// </summary>
        public static bool IsWorkingCopy(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.StartsWith("Model_", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var p in new[] { "WorkingCopy", "_work", "PERCENT", "-iteration", "Boroshe_", "_backup", "-build" })
                if (name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return System.Text.RegularExpressions.Regex.IsMatch(name, @"_\d{8}_\d{4,6}$");
        }

        /// <summary>
        /// Searches each folder and its subfolders and keeps the file with the newest write time; a
        /// folder that throws is skipped, and null means no match.
        /// </summary>
        public string FindFile(string pattern)
        {
            string best = null;
            foreach (var d in Folders)
            {
                string[] fs;
                try { fs = Directory.GetFiles(d, pattern, SearchOption.AllDirectories); }
                catch { continue; }
                foreach (var f in fs)
                    if (best == null || File.GetLastWriteTime(f) > File.GetLastWriteTime(best)) best = f;
            }
            return best;
        }

        /// <summary>
        /// Returns an empty list when no file matches; blank lines are skipped, so no row comes
        /// from an empty line.
        /// </summary>
        public List<string[]> ReadCsv(string pattern)
        {
            var f = FindFile(pattern);
            var rows = new List<string[]>();
            if (f == null) return rows;
            foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                if (line.Trim().Length > 0) rows.Add(SplitCsv(line));
            return rows;
        }

        /// <summary>
        /// A quote toggles the in-quote state and is not copied, so a,"b,c",d splits into three
        /// cells: a, b,c and d.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            foreach (var c in line)
            {
                if (c == '"') q = !q;
                else if (c == ',' && !q) { cells.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            cells.Add(sb.ToString());
            return cells.ToArray();
        }

        /// <summary>
        /// Keys are unique after ReadPack, so the first match is the only one; null means the key
        /// is absent.
        /// </summary>
        public string FormText(string key)
        {
            var f = Form.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            return f != null ? f.Value : null;
        }

        /// <summary>
        /// Null becomes "", a boolean becomes the Persian word for yes or no, and an array is
        /// joined recursively with an Arabic comma. A float keeps up to three decimals in invariant
        /// culture, so 1.23456 becomes "1.235" and 2.5000 becomes "2.5".
        /// </summary>
        private static string ValueText(JToken v)
        {
            if (v == null || v.Type == JTokenType.Null) return "";
            if (v.Type == JTokenType.Boolean) return (bool)v ? "بله" : "خیر";
            if (v.Type == JTokenType.Array) return string.Join("، ", v.Select(x => ValueText(x)));
            if (v.Type == JTokenType.Float)
                return ((double)v).ToString("0.###", CultureInfo.InvariantCulture);
            return v.ToString();
        }
    }

    public class StepResult
    {
        public string ControlId;
        public string Title;
        public JObject Result;
        public string Folder;
        public DateTime Time;
        public readonly List<StepResult> Followups = new List<StepResult>();

        /// <summary>
        /// True when the JSON has a non-empty Tables array or a non-empty Report.Blocks array.
        /// </summary>
        public bool HasContent
        {
            get
            {
                if (Result == null) return false;
                var t = Result["Tables"] as JArray;
                var rp = Result["Report"] as JObject;
                var b = rp == null ? null : rp["Blocks"] as JArray;
                return (t != null && t.Count > 0) || (b != null && b.Count > 0);
            }
        }

        public bool HasReport
        {
            get
            {
                var rp = Result == null ? null : Result["Report"] as JObject;
                var b = rp == null ? null : rp["Blocks"] as JArray;
                return b != null && b.Count > 0;
            }
        }

        /// <summary>
        /// Passed needs an explicit true, but Ok is true unless "Ok" is explicitly false, so a
        /// missing flag counts as ok. Both are false when Result is null.
        /// </summary>
        public bool Passed { get { return Result != null && (bool?)Result["Passed"] == true; } }
        public bool Ok { get { return Result != null && (bool?)Result["Ok"] != false; } }
        public string Summary { get { return Result == null ? "" : ((string)Result["Summary"] ?? ""); } }

        /// <summary>
        /// Finds the Values property by name, ignoring case, and formats floats the same way as
        /// ValueText.
        /// </summary>
        public string Value(string key)
        {
            var v = Result == null ? null : Result["Values"] as JObject;
            if (v == null) return null;
            foreach (var p in v.Properties())
                if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
                    return p.Value.Type == JTokenType.Float
                        ? ((double)p.Value).ToString("0.###", CultureInfo.InvariantCulture)
                        : p.Value.ToString();
            return null;
        }

        /// <summary>
        /// Order of checks: not Ok gives fail, then notapplicable (only if passed), then warning
        /// from Values.Status or Report.Status whether passed or not, then info (only if passed),
        /// then pass or fail. Result is non-null after the first check, because Ok is false when it
        /// is null. Example: Passed false with Report.Status "warning" gives "warning".
        /// </summary>
        public string Status
        {
            get
            {
                if (!Ok) return "fail";
                var vs = (Value("Status") ?? "").Trim().ToLowerInvariant();
                var rp = Result["Report"] as JObject;
                var rs = rp == null ? "" : ((string)rp["Status"] ?? "").Trim().ToLowerInvariant();
                if (Passed && vs == "notapplicable") return "notapplicable";
                if (vs == "warning" || rs == "warning") return "warning";
                if (Passed && rs == "info") return "info";
                return Passed ? "pass" : "fail";
            }
        }
    }

    public class FormEntry
    {
        public string Key, Title, Unit, Type, Value;
    }
}
