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
    /// folder together with the model they were entered for (key "__model").
    /// </summary>
    public static class ControlSettingsStore
    {
        public const string ModelKeyName = "__model";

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
            return key != null && key.StartsWith("__", StringComparison.Ordinal);
        }

        /// <summary>Which model a set of values belongs to: the model file's name and the drawing, or null for neither.</summary>
        public static string ModelKey(string modelPath, string drawing)
        {
            var model = string.IsNullOrWhiteSpace(modelPath) ? "" : Path.GetFileNameWithoutExtension(modelPath.Trim());
            var draw = (drawing ?? "").Trim();
            if (model.Length == 0 && draw.Length == 0) return null;
            return (model + "|" + draw).ToLowerInvariant();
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
            return null;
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
