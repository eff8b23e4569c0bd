// Stand-in for the ETABS API: the one in-memory model (named tables) that every API object reads and writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ETABSv1
{
    /// <summary>One named table: field names and rows of strings (invariant culture), as ETABS's own tables.</summary>
    internal sealed class TableData
    {
        public readonly string Name;
        public readonly List<string> Fields = new List<string>();
        public readonly List<List<string>> Rows = new List<List<string>>();

        public TableData(string name, IEnumerable<string> fields)
        {
            Name = name;
            if (fields != null) Fields.AddRange(fields);
        }

        /// <summary>Index of a field (exact, then case-insensitive, then ignoring spaces/punctuation); -1 if absent.</summary>
        public int Col(string field)
        {
            int i = Fields.IndexOf(field);
            if (i >= 0) return i;
            for (i = 0; i < Fields.Count; i++) if (string.Equals(Fields[i], field, StringComparison.OrdinalIgnoreCase)) return i;
            string k = Norm(field);
            for (i = 0; i < Fields.Count; i++) if (Norm(Fields[i]) == k) return i;
            return -1;
        }

        /// <summary>First of several candidate field names that exists; -1 if none.</summary>
        public int Col(params string[] candidates)
        {
            foreach (var c in candidates) { int i = Col(c); if (i >= 0) return i; }
            return -1;
        }

        public int EnsureCol(string field)
        {
            int i = Col(field);
            if (i >= 0) return i;
            Fields.Add(field);
            foreach (var r in Rows) while (r.Count < Fields.Count) r.Add("");
            return Fields.Count - 1;
        }

        public static string Norm(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        public string Get(List<string> row, params string[] fields)
        {
            int i = Col(fields);
            return i >= 0 && i < row.Count ? (row[i] ?? "") : "";
        }

        public double Num(List<string> row, params string[] fields)
        {
            return ModelStore.ParseNum(Get(row, fields));
        }

        public bool Has(List<string> row, params string[] fields)
        {
            return Get(row, fields).Trim().Length > 0;
        }

        public void Set(List<string> row, string field, string value)
        {
            int i = EnsureCol(field);
            while (row.Count < Fields.Count) row.Add("");
            row[i] = value ?? "";
        }

        public void Set(List<string> row, string field, double value) { Set(row, field, ModelStore.Fmt(value)); }

        public List<string> NewRow()
        {
            var r = new List<string>();
            for (int i = 0; i < Fields.Count; i++) r.Add("");
            Rows.Add(r);
            return r;
        }

        /// <summary>Rows whose key fields equal the given values (case-insensitive).</summary>
        public IEnumerable<List<string>> Where(string[] keyFields, string[] keys)
        {
            var idx = keyFields.Select(f => Col(f)).ToArray();
            if (idx.Any(i => i < 0)) yield break;
            foreach (var r in Rows)
            {
                bool ok = true;
                for (int k = 0; k < idx.Length && ok; k++)
                    ok = string.Equals((idx[k] < r.Count ? r[idx[k]] : "").Trim(), (keys[k] ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                if (ok) yield return r;
            }
        }

        public List<string> Find(string keyField, string key) { return Where(new[] { keyField }, new[] { key }).FirstOrDefault(); }

        /// <summary>The row with these key values; added (keys filled in) when absent.</summary>
        public List<string> Upsert(string[] keyFields, string[] keys)
        {
            var r = Where(keyFields, keys).FirstOrDefault();
            if (r != null) return r;
            foreach (var f in keyFields) EnsureCol(f);
            r = NewRow();
            for (int k = 0; k < keyFields.Length; k++) Set(r, keyFields[k], keys[k]);
            return r;
        }

        public List<string> Upsert(string keyField, string key) { return Upsert(new[] { keyField }, new[] { key }); }

        /// <summary>Replaces the key's rows by n rows in the same place; the first keeps the old first row's other cells.</summary>
        public List<List<string>> ReplaceRows(string keyField, string key, int n)
        {
            var first = Find(keyField, key);
            int at = Rows.IndexOf(first);
            var keep = new List<string>(first);
            RemoveWhere(new[] { keyField }, new[] { key });
            var made = new List<List<string>>();
            for (int i = 0; i < n; i++)
            {
                var r = Fields.Select(f => "").ToList();
                if (i == 0) for (int c = 0; c < r.Count && c < keep.Count; c++) r[c] = keep[c];
                Rows.Insert(Math.Min(at + i, Rows.Count), r);
                Set(r, keyField, key);
                made.Add(r);
            }
            return made;
        }

        public int RemoveWhere(string[] keyFields, string[] keys)
        {
            var del = Where(keyFields, keys).ToList();
            foreach (var r in del) Rows.Remove(r);
            return del.Count;
        }

        public TableData Clone()
        {
            var t = new TableData(Name, Fields);
            foreach (var r in Rows) t.Rows.Add(new List<string>(r));
            return t;
        }
    }

    /// <summary>
    /// The model: file format (JSON) {"Program":"ETABS","Version":"21.0.0","Units":"kN_m_C","Analyzed":false,
    /// "Tables":{name:{"Fields":[..],"Rows":[[..]]}},"Results":{name:{...}}}. "Tables" are the model's definition
    /// tables; "Results" are analysis/design output tables, served only while the model is analysed (see Analyze.cs).
    /// </summary>
    internal sealed class ModelStore
    {
        public static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public string Program = "ETABS";
        public string Version = "21.0.0";
        public eUnits Units = eUnits.kN_m_C;          // units of the numbers stored in the tables
        public eUnits Present = eUnits.kN_m_C;        // units the object APIs speak
        public bool Analyzed;                         // results readable (RunAnalysis/StartDesign, or "Analyzed":true in the file)
        public bool Locked;                           // ETABS locks a model that has results
        public string FilePath = "";
        public bool IsOpen;                           // a model (blank or from file) is present

        readonly Dictionary<string, TableData> _tables = new Dictionary<string, TableData>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _order = new List<string>();
        readonly Dictionary<string, TableData> _results = new Dictionary<string, TableData>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _resultOrder = new List<string>();

        // ---- display selections (DatabaseTables.Set*SelectedForDisplay); null = everything
        public HashSet<string> PatternsForDisplay, CasesForDisplay, CombosForDisplay;
        public readonly Dictionary<string, object> Options = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // ================================================================ tables

        public IEnumerable<string> TableNames { get { return _order; } }
        public IEnumerable<string> ResultNames { get { return _resultOrder; } }

        /// <summary>A definition table; created (with its known ETABS fields) when create is true.</summary>
        /// <summary>Keeps one "<prefix><code>" table: an existing one stays, another code's is replaced by a fresh one with the defaults (field, value pairs).</summary>
        public int SetCodeTable(string prefix, string code, string[] defaults)
        {
            if (string.IsNullOrWhiteSpace(code)) return 1;
            code = code.Trim();
            if (Table(prefix + code) != null) return 0;
            foreach (var t in TablesStartingWith(prefix).ToList()) RemoveTable(t.Name);
            var p = Table(prefix + code, true);
            var r = p.NewRow();
            for (int i = 0; i + 1 < defaults.Length; i += 2) p.Set(r, defaults[i], defaults[i + 1]);
            Touch();
            return 0;
        }

        /// <summary>The code of the "<prefix><code>" table the model holds; 1 when none.</summary>
        public int CodeTable(string prefix, ref string code)
        {
            var t = TablesStartingWith(prefix).FirstOrDefault();
            code = t == null ? "" : t.Name.Substring(prefix.Length);
            return t == null ? 1 : 0;
        }

        public TableData Table(string name, bool create = false)
        {
            TableData t;
            if (_tables.TryGetValue(name, out t)) return t;
            if (!create) return null;
            t = new TableData(name, Schema.FieldsOf(name));
            _tables[name] = t; _order.Add(name);
            return t;
        }

        public TableData ResultTable(string name)
        {
            TableData t;
            return _results.TryGetValue(name, out t) ? t : null;
        }

        /// <summary>What DatabaseTables serves: a definition table, or a result table while analysed.</summary>
        public TableData Served(string name)
        {
            var t = Table(name);
            if (t != null) return t;
            return Analyzed ? ResultTable(name) : null;
        }

        /// <summary>Puts an output table (served while the model is analysed).</summary>
        public void PutResult(TableData t)
        {
            if (!_results.ContainsKey(t.Name)) _resultOrder.Add(t.Name);
            _results[t.Name] = t;
        }

        public void PutTable(TableData t)
        {
            if (!_tables.ContainsKey(t.Name)) _order.Add(t.Name);
            _tables[t.Name] = t;
        }

        public void RemoveTable(string name)
        {
            if (_tables.Remove(name)) _order.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every row of the first table whose name starts with the prefix (used for families like Frame Section Property Definitions - *).</summary>
        public IEnumerable<TableData> TablesStartingWith(string prefix)
        {
            foreach (var n in _order.ToList())
                if (n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) yield return _tables[n];
        }

        /// <summary>The model changed: like ETABS, an edit unlocks the model and its results are no longer readable.</summary>
        public void Touch()
        {
            Analyzed = false;
            Locked = false;
        }

        public void Clear()
        {
            _tables.Clear(); _order.Clear(); _results.Clear(); _resultOrder.Clear();
            Analyzed = false; Locked = false;
            PatternsForDisplay = CasesForDisplay = CombosForDisplay = null;
            Options.Clear();
        }

        // ================================================================ file

        /// <summary>Loads a model file; 0 on success, nonzero when the file is missing or not the JSON model form.</summary>
        public int Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 1;
            JObject o;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                o = JObject.Parse(text);
            }
            catch { return 2; }
            if (o["Tables"] == null || o["Tables"].Type != JTokenType.Object) return 3;

            Clear();
            Program = (string)o["Program"] ?? "ETABS";
            Version = (string)o["Version"] ?? "21.0.0";
            eUnits u;
            Units = UnitsInfo.TryParse((string)o["Units"], out u) ? u : eUnits.kN_m_C;
            Present = Units;
            var an = o["Analyzed"];
            Analyzed = an != null && an.Type == JTokenType.Boolean && (bool)an;
            Locked = Analyzed;
            try
            {
                ReadTables((JObject)o["Tables"], _tables, _order);
                if (o["Results"] is JObject) ReadTables((JObject)o["Results"], _results, _resultOrder);
            }
            catch { Clear(); return 4; }
            FilePath = Path.GetFullPath(path);
            IsOpen = true;
            return 0;
        }

        static void ReadTables(JObject src, Dictionary<string, TableData> into, List<string> order)
        {
            foreach (var p in src.Properties())
            {
                var to = p.Value as JObject;
                if (to == null) continue;
                var fields = (to["Fields"] as JArray ?? new JArray()).Select(x => (string)x ?? "").ToList();
                var t = new TableData(p.Name, fields);
                var rows = to["Rows"] as JArray;
                if (rows != null)
                    foreach (var r in rows)
                    {
                        var row = new List<string>();
                        if (r is JArray)
                            foreach (var c in (JArray)r) row.Add(CellText(c));
                        else if (r is JObject)   // also accept {"Field":"value",...} rows
                        {
                            foreach (var f in fields) row.Add("");
                            foreach (var cp in ((JObject)r).Properties())
                            {
                                int i = t.EnsureCol(cp.Name);
                                while (row.Count < t.Fields.Count) row.Add("");
                                row[i] = CellText(cp.Value);
                            }
                        }
                        while (row.Count < t.Fields.Count) row.Add("");
                        t.Rows.Add(row);
                    }
                if (!into.ContainsKey(p.Name)) order.Add(p.Name);
                into[p.Name] = t;
            }
        }

        static string CellText(JToken c)
        {
            if (c == null || c.Type == JTokenType.Null) return "";
            if (c.Type == JTokenType.Float) return Fmt((double)c);
            if (c.Type == JTokenType.Integer) return ((long)c).ToString(CI);
            if (c.Type == JTokenType.Boolean) return (bool)c ? "Yes" : "No";
            return (string)c ?? "";
        }

        /// <summary>Writes the model file (keys Program, Version, Units first). 0 on success.</summary>
        public int Save(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) path = FilePath;
            if (string.IsNullOrWhiteSpace(path)) return 1;
            try
            {
                string full = Path.GetFullPath(path);
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                using (var sw = new StringWriter(sb, CI))
                using (var w = new JsonTextWriter(sw) { Formatting = Formatting.None })
                {
                    w.WriteStartObject();
                    w.WritePropertyName("Program"); w.WriteValue(Program);
                    Version = "21.0.0";   // this stand-in is ETABS 21: what it saves is a version-21 model
                    w.WritePropertyName("Version"); w.WriteValue(Version);
                    w.WritePropertyName("Units"); w.WriteValue(Units.ToString());
                    w.WritePropertyName("Analyzed"); w.WriteValue(Analyzed);
                    w.WritePropertyName("Tables"); WriteTables(w, _tables, _order);
                    if (_resultOrder.Count > 0) { w.WritePropertyName("Results"); WriteTables(w, _results, _resultOrder); }
                    w.WriteEndObject();
                }
                File.WriteAllText(full, sb.ToString(), new UTF8Encoding(false));
                FilePath = full;
                IsOpen = true;
                return 0;
            }
            catch { return 2; }
        }

        static void WriteTables(JsonTextWriter w, Dictionary<string, TableData> tables, List<string> order)
        {
            w.WriteStartObject();
            foreach (var n in order)
            {
                var t = tables[n];
                w.WriteWhitespace("\n");
                w.WritePropertyName(t.Name);
                w.WriteStartObject();
                w.WritePropertyName("Fields");
                w.WriteStartArray(); foreach (var f in t.Fields) w.WriteValue(f); w.WriteEndArray();
                w.WritePropertyName("Rows");
                w.WriteStartArray();
                foreach (var r in t.Rows)
                {
                    w.WriteWhitespace("\n");
                    w.WriteStartArray();
                    for (int i = 0; i < t.Fields.Count; i++) w.WriteValue(i < r.Count ? r[i] ?? "" : "");
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        // ================================================================ numbers and units

        public static double ParseNum(string s)
        {
            double d;
            if (string.IsNullOrWhiteSpace(s)) return 0;
            return double.TryParse(s.Trim(), NumberStyles.Float, CI, out d) ? d : 0;
        }

        public static string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            return v.ToString("G15", CI);
        }

        public static bool IsYes(string s)
        {
            var t = (s ?? "").Trim().ToLowerInvariant();
            return t == "yes" || t == "true" || t == "1" || t == "y";
        }

        public static string YesNo(bool b) { return b ? "Yes" : "No"; }

        /// <summary>Present units → model-file units, for a quantity of dimension Length^l · Force^f · Temp^t.</summary>
        public double In(double v, int l, int f = 0, int t = 0) { return v * UnitsInfo.Factor(Present, Units, l, f, t); }

        /// <summary>Model-file units → present units.</summary>
        public double Out(double v, int l, int f = 0, int t = 0) { return v * UnitsInfo.Factor(Units, Present, l, f, t); }

        /// <summary>A table cell (model units) read in present units.</summary>
        public double OutCell(TableData t, List<string> row, int l, int f, params string[] fields) { return Out(t.Num(row, fields), l, f); }

        // ================================================================ object assignments

        /// <summary>The assignment row of an object (by UniqueName) in an "... Assignments - ..." style table, created with Story and Label.</summary>
        public List<string> Assign(string table, string uniqueName, string story, string label)
        {
            var t = Table(table, true);
            var r = t.Upsert("UniqueName", uniqueName);
            if (t.Col("Story") >= 0 || story != null) t.Set(r, "Story", story ?? "");
            if (t.Col("Label") >= 0 || label != null) t.Set(r, "Label", label ?? "");
            return r;
        }

        // ================================================================ names

        /// <summary>Next free numeric unique name across the given tables' key field (ETABS names objects "1", "2", ...).</summary>
        public string NextName(string keyField, params string[] tables)
        {
            long max = 0;
            foreach (var tn in tables)
            {
                var t = Table(tn);
                if (t == null) continue;
                int c = t.Col(keyField);
                if (c < 0) continue;
                foreach (var r in t.Rows)
                {
                    long v;
                    if (c < r.Count && long.TryParse((r[c] ?? "").Trim(), NumberStyles.Integer, CI, out v) && v > max) max = v;
                }
            }
            return (max + 1).ToString(CI);
        }
    }
}
