using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ETABS.Core.Services;
using Newtonsoft.Json;

namespace ETABS.Desktop.Platform
{
    /// <summary>
    /// The values last entered in a control's form, kept in PluginSettings\&lt;id&gt;.json under the data
    /// folder together with the model they were entered for (key "_ModelKey").
    /// </summary>
    public static class ControlSettingsStore
    {
        public const string ModelKeyName = "_ModelKey";

        public static string PathFor(string id)
        {
            var safe = new StringBuilder();
            foreach (char c in string.IsNullOrWhiteSpace(id) ? "unknown" : id)
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_');
            return Path.Combine(AppBrand.DataRoot, "PluginSettings", safe + ".json");
        }

        /// <summary>Keys the store and the pack runner keep for themselves, never form values.</summary>
        public static bool IsInternal(string key)
        {
            return key != null && (key == ModelKeyName || key.StartsWith("__", StringComparison.Ordinal));
        }

        /// <summary>Which model a set of values belongs to: "model:" the model file's name (and the second value),
        /// else "dwg:" the drawing's name, or null for neither.</summary>
        public static string ModelKey(string modelPath, string drawing = null)
        {
            var model = string.IsNullOrWhiteSpace(modelPath) ? "" : Path.GetFileNameWithoutExtension(modelPath.Trim());
            var draw = (drawing ?? "").Trim();
            if (model.Length == 0 && draw.Length == 0) return null;
            return (model.Length > 0 ? "model:" + model + (draw.Length > 0 ? "|" + draw : "") : "dwg:" + Path.GetFileName(draw)).ToLowerInvariant();
        }

        /// <summary>A field whose value names parts of one model (member labels, stories), so it belongs to that model only.</summary>
        public static bool IsModelSpecific(ControlFormField field)
        {
            var key = field == null ? null : field.Key;
            if (string.IsNullOrWhiteSpace(key) || field.Type != "text") return false;
            foreach (var end in new[] { "Labels", "Beams", "Columns", "Piers", "Stories" })
                if (key.EndsWith(end, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static Dictionary<string, object> Load(string id)
        {
            try
            {
                var path = PathFor(id);
                if (File.Exists(path))
                {
                    var saved = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                    if (saved != null) return new Dictionary<string, object>(saved, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { }
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Writes the values over the saved ones and records the model they were entered for.</summary>
        public static void Merge(string id, IDictionary<string, object> values, string modelKey)
        {
            var all = Load(id) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
                foreach (var kv in values)
                    if (!IsInternal(kv.Key)) all[kv.Key] = kv.Value;
            if (modelKey != null) all[ModelKeyName] = modelKey;
            var path = PathFor(id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(all, Formatting.Indented), Encoding.UTF8);
        }

        /// <summary>The saved values of a control; with a model key, only when they were entered for that model.</summary>
        public static Dictionary<string, object> Remembered(ControlManifest manifest, string modelKey)
        {
            if (manifest == null) return null;
            var saved = Load(manifest.Id ?? manifest.Key);
            if (saved == null) return null;
            object owner;
            if (modelKey != null && saved.TryGetValue(ModelKeyName, out owner)
                && !string.Equals(Convert.ToString(owner), modelKey, StringComparison.OrdinalIgnoreCase))
                return null;
            saved.Remove(ModelKeyName);
            return saved;
        }
    }
}
