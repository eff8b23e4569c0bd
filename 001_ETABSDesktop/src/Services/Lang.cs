/*
 * Looks up the interface's texts for the chosen language from a JSON key-to-text file beside the
 * program. Load picks the saved code at startup. Set switches the language, saves the choice and
 * raises Changed so open views can refresh. T resolves keys and fills format arguments, falling
 * back to the key itself when no text exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Newtonsoft.Json;

namespace ETABS.Desktop.Services
{
    /// <summary>
    /// The program's texts by key, from Lang/&lt;code&gt;.json beside the program. A key without a text
    /// is shown as it is.
    /// </summary>
    public static class Lang
    {
        static readonly string[] _codes = { "fa", "en" };
        static Dictionary<string, string> _texts = new Dictionary<string, string>();

        public static event Action Changed;
        public static IList<string> Codes { get { return _codes; } }
        /// <summary>
        /// Until Load or Set runs, the current language is "fa", so IsRtl is true and texts come
        /// from an empty table.
        /// </summary>
        public static string Current { get; private set; } = "fa";
        public static string CurrentName { get { return NameOf(Current); } }
        public static bool IsRtl { get { return Current == "fa"; } }
        public static FlowDirection Flow { get { return IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight; } }

        /// <summary>
        /// Any code other than "en" gets the Persian name.
        /// </summary>
        public static string NameOf(string code) { return code == "en" ? "English" : "فارسی"; }

        /// <summary>Reads the language the user chose last time.</summary>
        public static void Load()
        {
            var saved = AppSettings.Read("Language");
            // An unknown or missing saved code keeps the current one, which is "fa" on first
            // start. Load does not raise Changed.
            Use(Array.IndexOf(_codes, saved) >= 0 ? saved : Current);
        }

        public static void Set(string code)
        {
            // Unknown codes are ignored. A known code is reloaded and Changed is raised even when
            // it is already current.
            if (Array.IndexOf(_codes, code) < 0) return;
            Use(code);
            AppSettings.Write("Language", code);
            // The handler is copied first so an unsubscribe during the check cannot leave a null
            // delegate to call.
            var h = Changed;
            if (h != null) h();
        }

        static void Use(string code)
        {
            Current = code;
            var texts = new Dictionary<string, string>();
            try
            {
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", code + ".json");
                if (File.Exists(file))
                    texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file, Encoding.UTF8)) ?? texts;
            }
            catch { }
            // The table is built aside and swapped in one assignment, so T never sees a
            // half-filled table. A missing or broken file leaves every key showing as itself.
            _texts = texts;
        }

        /// <summary>The text of key, with {0}, {1} … filled from args when given.</summary>
        public static string T(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string text;
            // A null text is treated the same as a missing key.
            if (!_texts.TryGetValue(key, out text) || text == null) text = key;
            if (args == null || args.Length == 0) return text;
            // When a text has braces that do not match the arguments, the text comes back unfilled
            // instead of throwing.
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }
    }
}
