// Stand-in for the ETABS 2016 API: the one in-memory model that every API object reads and writes.
// The model file is JSON: {"Program","Version","Units","Locked","Tables":{"<table>":[{"<field>":"<value>",...},...]}}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ETABS2016
{
    internal static class Schema
    {
        public const string Materials = "Material Properties - General";
        public const string SecRect = "Frame Section Property Definitions - Concrete Rectangular";
        public const string BeamRebar = "Frame Section Property Definitions - Concrete Beam Reinforcing";
        public const string ColumnRebar = "Frame Section Property Definitions - Concrete Column Reinforcing";
        public const string Walls = "Wall Property Definitions - Specified";
        public const string Slabs = "Slab Property Definitions - Solid Slabs";
        public const string Frames = "Frame Assignments - Summary";
        public const string FrameSections = "Frame Assignments - Section Properties";
        public const string FrameModifiers = "Frame Assignments - Property Modifiers";
        public const string FrameLoads = "Frame Loads - Distributed";
        public const string Areas = "Area Assignments - Summary";
        public const string AreaSections = "Area Assignments - Section Properties";
        public const string AreaModifiers = "Area Assignments - Stiffness Modifiers";
        public const string AreaLoads = "Area Load Assignments - Uniform";
        public const string Patterns = "Load Pattern Definitions";
        public const string Cases = "Load Case Definitions";
        public const string Combos = "Load Combination Definitions";
        public const string ConcreteDesign = "Concrete Frame Design Preferences";

        public static readonly string[] FrameMods = { "AMod", "A2Mod", "A3Mod", "JMod", "I2Mod", "I3Mod", "MMod", "WMod" };
        public static readonly string[] AreaMods = { "f11Mod", "f22Mod", "f12Mod", "m11Mod", "m22Mod", "m12Mod", "v13Mod", "v23Mod", "MMod", "WMod" };
    }

    internal sealed class ModelStore
    {
        public static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        public string Program = "ETABS";
        public string Version = "16.2.1";
        public eUnits Units = eUnits.kN_m_C;     // units the numbers are stored and spoken in
        public bool Locked;
        public string FilePath = "";
        readonly Dictionary<string, List<Dictionary<string, string>>> _tables = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

        public List<Dictionary<string, string>> Rows(string table)
        {
            List<Dictionary<string, string>> t;
            if (!_tables.TryGetValue(table, out t)) _tables[table] = t = new List<Dictionary<string, string>>();
            return t;
        }

        public IEnumerable<string> TableNames { get { return _tables.Keys; } }

        public static string Get(Dictionary<string, string> row, string field)
        {
            string v;
            return row != null && row.TryGetValue(field, out v) ? (v ?? "") : "";
        }

        public static bool Is(Dictionary<string, string> row, string field, string value)
        {
            return string.Equals(Get(row, field), value ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public Dictionary<string, string> Find(string table, string field, string value)
        {
            return Rows(table).FirstOrDefault(r => Is(r, field, value));
        }

        /// <summary>The row keyed by field = value, added when missing.</summary>
        public Dictionary<string, string> Upsert(string table, string field, string value)
        {
            var r = Find(table, field, value);
            if (r == null)
            {
                r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { field, value } };
                Rows(table).Add(r);
            }
            return r;
        }

        public static double Num(Dictionary<string, string> row, string field, double fallback)
        {
            double v;
            return double.TryParse(Get(row, field), NumberStyles.Float, CI, out v) ? v : fallback;
        }

        public static string Fmt(double v) { return v.ToString("R", CI); }

        /// <summary>
        /// ETABS opens its own model file format, but this reads only the JSON layout described
        /// above, returning 1 for a blank or missing path, 2 when the text does not parse and 3
        /// when there is no Tables object; on 2 or 3 the model already in memory is left unchanged.
        /// </summary>
        public int Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 1;
            Dictionary<string, object> o;
            try { o = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return 2; }
            var tables = o == null || !o.ContainsKey("Tables") ? null : o["Tables"] as Dictionary<string, object>;
            if (tables == null) return 3;

            _tables.Clear();
            Program = o.ContainsKey("Program") ? Convert.ToString(o["Program"], CI) : "ETABS";
            Version = o.ContainsKey("Version") ? Convert.ToString(o["Version"], CI) : "16.2.1";
            eUnits u;
            Units = o.ContainsKey("Units") && Enum.TryParse(Convert.ToString(o["Units"], CI), out u) ? u : eUnits.kN_m_C;
            Locked = o.ContainsKey("Locked") && o["Locked"] is bool && (bool)o["Locked"];
            foreach (var t in tables)
            {
                var rows = Rows(t.Key);
                foreach (var r in (t.Value as IEnumerable) ?? new object[0])
                {
                    var src = r as Dictionary<string, object>;
                    if (src == null) continue;
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in src) row[c.Key] = c.Value is IFormattable ? ((IFormattable)c.Value).ToString(null, CI) : Convert.ToString(c.Value, CI);
                    rows.Add(row);
                }
            }
            FilePath = Path.GetFullPath(path);
            return 0;
        }

        /// <summary>Writes the model to path, or to the current file when path is empty. 0 on success.</summary>
        public int Save(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) path = FilePath;
            if (string.IsNullOrWhiteSpace(path)) return 1;
            try
            {
                var o = new Dictionary<string, object>
                {
                    { "Program", Program }, { "Version", Version }, { "Units", Units.ToString() }, { "Locked", Locked },
                    { "Tables", _tables.ToDictionary(t => t.Key, t => (object)t.Value) }
                };
                string full = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o), new UTF8Encoding(false));
                FilePath = full;
                return 0;
            }
            catch { return 2; }
        }
    }
}
