/*
 * Keeps user-level settings as a flat string-to-string JSON map under the data folder. Every Read
 * and Write reloads the file inside one lock, so each Write is a read-modify-write that keeps keys
 * written by other callers in this process. WithEngineer merges the saved engineer names into a
 * control's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ETABS.Core.Services;
using Newtonsoft.Json;

namespace ETABS.Desktop.Services
{
    /// <summary>Facts that stay from project to project (the engineer, the language, the theme), in settings.json under the data folder.</summary>
    public static class AppSettings
    {
        /// <summary>
        /// A single lock serialises all reads and writes of the settings file within the process.
        /// </summary>
        static readonly object _gate = new object();

        /// <summary>
        /// The path is rebuilt on every access from AppBrand.DataRoot, so it follows any change to
        /// that root.
        /// </summary>
        static string FilePath { get { return Path.Combine(AppBrand.DataRoot, "settings.json"); } }

        public static string EngineerName
        {
            get { return Read("EngineerName") ?? ""; }
            set { Write("EngineerName", (value ?? "").Trim()); }
        }

        public static string EngineerNameLatin
        {
            get { return Read("EngineerNameLatin") ?? ""; }
            set { Write("EngineerNameLatin", (value ?? "").Trim()); }
        }

        /// <summary>A copy of a control's settings with the engineer's name added where the form gave none.</summary>
        public static Dictionary<string, object> WithEngineer(IDictionary<string, object> settings)
        {
            // The copy always ignores key case, even when the given dictionary does not, and the
            // caller's dictionary is never changed.
            var merged = settings == null
                ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(settings, StringComparer.OrdinalIgnoreCase);
            object given;
            // A given EngineerName is replaced when it is missing or blank. EngineerNameLatin is
            // added only when its key is absent, so a blank value from the form is kept as it is.
            if (EngineerName.Length > 0 && (!merged.TryGetValue("EngineerName", out given) || string.IsNullOrWhiteSpace(Convert.ToString(given))))
                merged["EngineerName"] = EngineerName;
            if (EngineerNameLatin.Length > 0 && !merged.ContainsKey("EngineerNameLatin"))
                merged["EngineerNameLatin"] = EngineerNameLatin;
            return merged;
        }

        internal static string Read(string key)
        {
            lock (_gate)
            {
                string v;
                return Load().TryGetValue(key, out v) ? v : null;
            }
        }

        internal static void Write(string key, string value)
        {
            lock (_gate)
            {
                var all = Load();
                all[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The whole map is rewritten each time, with no append and no partial update.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(all, Formatting.Indented), Encoding.UTF8);
            }
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or JSON "null", all give an empty map. After
        /// that, the next Write saves a file holding only what was written from then on.
        /// </summary>
        static Dictionary<string, string> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath, Encoding.UTF8))
                        ?? new Dictionary<string, string>();
            }
            catch { }
            return new Dictionary<string, string>();
        }
    }
}
