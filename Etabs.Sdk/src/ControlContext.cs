/*
 * ControlContext holds what a control sees while running: form values in Settings and values set
 * by earlier steps in Inputs, both keyed case-insensitively. Typed getters parse either store with
 * invariant culture and return the caller's default when a key is missing, null or unparsable. The
 * log delegate is never null, so Log can always be called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>آنچه کنترل هنگامِ اجرا دارد: فرم (Settings)، مقادیرِ گام‌های پیشین (Inputs)، ایتبس، اتوکد و لاگ.</summary>
    public class ControlContext
    {
        Action<string> _log;

        public ControlContext(Action<string> log)
        {
            // A null log becomes a no-op, so Log never throws for lack of a logger; the Logger
            // setter keeps the same rule.
            _log = log ?? delegate(string s) { };
            Settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Inputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>زمینه‌ای که لاگش با Logger داده می‌شود (deltaexport).</summary>
        public ControlContext() : this(null) { }

        public Action<string> Logger { get { return _log; } set { _log = value ?? delegate(string s) { }; } }

        public string ModelPath { get; set; }
        public string OutputFolder { get; set; }
        public IEtabs Etabs { get; set; }
        public ICad Cad { get; set; }

        /// <summary>مقادیرِ فرم.</summary>
        public Dictionary<string, object> Settings { get; set; }
        /// <summary>مقادیری که گام‌های پیشینِ بسته Set کرده‌اند.</summary>
        public Dictionary<string, object> Inputs { get; set; }

        /// <summary>ویرایشِ استاندارد ۲۸۰۰؛ پیش‌فرض ۴.</summary>
        public int Code2800Edition { get; set; }
        /// <summary>
        /// Code2800Edition is 0 until the host assigns it, so this is false unless it is set to 4.
        /// </summary>
        public bool Is2800Edition4 { get { return Code2800Edition == 4; } }

        public void Log(string line) { _log(line); }

        static string Text(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Booleans count as 1 or 0. Any other value is parsed as invariant text, so "1e3" gives
        /// 1000 while "2,5" fails and the caller gets its default.
        /// </summary>
        static bool TryNumber(object v, out double d)
        {
            d = 0;
            if (v == null) return false;
            if (v is bool) { d = (bool)v ? 1 : 0; return true; }
            return double.TryParse(Text(v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Accepts true/1/yes and false/0/no in any case; anything else, such as "on" or 2, fails
        /// so the caller's default is used.
        /// </summary>
        static bool TryBool(object v, out bool b)
        {
            b = false;
            if (v == null) return false;
            if (v is bool) { b = (bool)v; return true; }
            string s = Text(v).Trim().ToLowerInvariant();
            if (s == "true" || s == "1" || s == "yes") { b = true; return true; }
            if (s == "false" || s == "0" || s == "no") return true;
            return false;
        }

        /// <summary>
        /// Null when Settings has been set to null, the key is null or absent, so every getter
        /// falls back to its default.
        /// </summary>
        object Setting(string key)
        {
            object v;
            return Settings != null && key != null && Settings.TryGetValue(key, out v) ? v : null;
        }

        public string GetText(string key, string def)
        {
            object v = Setting(key);
            // Non-string values come back as invariant text, so a stored true reads as "True".
            return v == null ? def : Text(v);
        }

        public double GetNumber(string key, double def)
        {
            double d;
            return TryNumber(Setting(key), out d) ? d : def;
        }

        public bool GetBool(string key, bool def)
        {
            bool b;
            return TryBool(Setting(key), out b) ? b : def;
        }

        public bool HasInput(string key)
        {
            // A key holding null counts as absent, so Input, InputText and InputNumber treat it
            // like a missing key.
            return Inputs != null && key != null && Inputs.ContainsKey(key) && Inputs[key] != null;
        }

        public object Input(string key)
        {
            return HasInput(key) ? Inputs[key] : null;
        }

        public string InputText(string key, string def)
        {
            object v = Input(key);
            return v == null ? def : Text(v);
        }

        public double InputNumber(string key, double def)
        {
            double d;
            return TryNumber(Input(key), out d) ? d : def;
        }
    }
}
