/*
 * Translates Persian interface text into English or French while an international profile is
 * active, using string maps embedded as JSON resources keyed by the Persian source text. Load
 * builds an exact-match dictionary for one language and a single regex of all keys, longest first,
 * for translating fragments inside longer text. Translate tries the whole string, then the trimmed
 * string, then fragment replacement, and always passes the result through Latin to convert Persian
 * digits and punctuation. Install hooks every element's size changes and starts a recurring sweep
 * of all windows. Apply then flips locally set right-to-left flow and replaces locally set Persian
 * text, tooltips, titles, headers and content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BraroVel.App.Services
{
    /// <summary>
    /// فارسی برای ایران، انگلیسی/فرانسوی برای نسخه‌های بین‌المللی؛ رشته‌ها از منابع جاسازی‌شده خوانده می‌شوند.
    /// </summary>
    public static class Tr
    {
        public static bool Active => CodeProfile.Current.IsInternational;

        /// <summary>
        /// India maps to "en-in" and French to "fr"; everything else, including Iran, maps to "en",
        /// though T never translates in Iran mode.
        /// </summary>
        static string CurrentLangKey
        {
            get
            {
                if (CodeProfile.Current.IsIndia) return "en-in";
                return CodeProfile.Current.IsFrench ? "fr" : "en";
            }
        }

        /// <summary>رشتهٔ ترجمه شدهٔ فارسی؛ در حالت ایران همان ورودی برمی‌گردد.</summary>
        public static string T(string fa)
        {
            // In Iran mode the input comes back unchanged, including null.
            return Active && fa != null ? Translate(fa, CurrentLangKey) : fa;
        }

        /// <summary>
        /// Any single character in the Arabic block U+0600–U+06FF is enough to count the whole
        /// string as Persian.
        /// </summary>
        public static bool HasPersian(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s)
                if (ch >= '\u0600' && ch <= '\u06FF') return true;
            return false;
        }

        /// <summary>ترجمه به زبانِ کدِ جاری.</summary>
        public static string English(string s)
        {
            // Unlike T, this does not check Active, so it translates even when the Iran profile is
            // current.
            return Translate(s, CurrentLangKey);
        }

        public static string Translate(string s, string lang)
        {
            // Text without Persian characters, including null and empty strings, returns untouched
            // before any table loads. Only one language table is kept, so switching the language
            // key rebuilds it.
            if (!HasPersian(s)) return s;
            Load(lang == "fr" ? "fr" : lang == "en-in" ? "en-in" : "en");
            string hit;
            if (_exact.TryGetValue(s, out hit)) return Latin(hit);
            string probe = s.Trim();
            // Handles padded text: when the trimmed string is a key, the trimmed part is replaced
            // in place, so the surrounding whitespace survives.
            if (probe.Length != s.Length && _exact.TryGetValue(probe, out hit))
                return Latin(s.Replace(probe, hit));
            // Fallback: every key found inside the text is replaced by its translation, and
            // untranslated Persian stays as it is.
            return Latin(_fragments == null ? s : _fragments.Replace(s, m => _exact.TryGetValue(m.Value, out string t) ? t : m.Value));
        }

        static Dictionary<string, string> _exact;
        static Regex _fragments;
        static string _loadedLang;
        /// <summary>
        /// Lookarounds that stop a key from matching inside a longer Persian word: a key that
        /// begins or ends with a letter may not touch another Arabic-block character or a
        /// zero-width non-joiner on that side.
        /// </summary>
        const string Before = @"(?<![\u0600-\u06FF\u200C])", After = @"(?![\u0600-\u06FF\u200C])";

        // ارقام و نشانه‌های فارسی در ترجمه به لاتین برمی‌گردند.
        static string Latin(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch >= '٠' && ch <= '٩') sb.Append((char)('0' + (ch - '٠')));
                else if (ch >= '۰' && ch <= '۹') sb.Append((char)('0' + (ch - '۰')));
                else if (ch == '٫') sb.Append('.');
                else if (ch == '٬' || ch == '،') sb.Append(',');
                else if (ch == '؛') sb.Append(';');
                else if (ch == '؟') sb.Append('?');
                else if (ch == '«') sb.Append('“');
                else if (ch == '»') sb.Append('”');
                else if (ch == '\u200F') { }
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        static bool IsLetter(char c)
        {
            // The zero-width non-joiner counts as a letter, so keys that start or end with it also
            // get word-boundary lookarounds.
            return (c >= '\u0620' && c <= '\u064A') || (c >= '\u066E' && c <= '\u06D3') || c == '\u200C';
        }

        static readonly object Gate = new object();

        static void Load(string lang)
        {
            // Double-checked under Gate: the quick test skips the lock once the wanted language is
            // loaded, and the test inside the lock stops two threads from building the same table.
            if (_exact != null && lang == _loadedLang) return;
            lock (Gate)
            {
                if (_exact != null && lang == _loadedLang) return;
                var exact = new Dictionary<string, string>(StringComparer.Ordinal);
                string suffix = lang == "fr" ? "fr-strings.json" : "en-strings.json";
                try
                {
                    var asm = typeof(Tr).Assembly;
                    // French starts from the English map and then overwrites entries from the
                    // French file, so strings missing in French fall back to English.
                    if (lang == "fr") LoadResource(asm, "en-strings.json", exact); // نخست EN، سپس اصلاح FR
                    LoadResource(asm, suffix, exact);
                    // "en-in" uses the English file, then replaces three entries with wording that
                    // names the Indian codes.
                    if (lang == "en-in")
                    {
                        exact["مدل\u200Cسازی، ۲۳ کنترل مبحث ۹ و ۲۸۰۰، دیوار برشی، بهینه\u200Cسازی دلتا، پی و نقشه\u200Cهای بتنی."] =
                            "Modeling, IS 456 / IS 1893 / IS 13920 checks, shear walls, Delta optimization, foundations and concrete drawings.";
                        exact["🏢 سازه بتنی (مبحث ۹ و ۲۸۰۰)"] = "🏢 Concrete structure (IS 456 & IS 1893)";
                        exact["🧱 سازه بتنی (مبحث ۹)"] = "🧱 Concrete structure (IS 456)";
                    }
                }
                catch (Exception e) { AppLog.Write(suffix + ": " + e.Message); }
                // Only Persian keys longer than one character after trimming become patterns.
                // Regex alternation takes the first branch that matches, so ordering by length
                // lets a longer key win over a shorter key that is its prefix.
                var keys = exact.Keys.Where(k => HasPersian(k) && k.Trim().Length > 1)
                    .OrderByDescending(k => k.Length)
                    .Select(k => (IsLetter(k[0]) ? Before : "")
                        + Regex.Escape(k)
                        + (IsLetter(k[k.Length - 1]) ? After : "")).ToList();
                // When there are no keys the regex is null, and Translate skips the fragment step.
                _fragments = keys.Count > 0 ? new Regex(string.Join("|", keys), RegexOptions.CultureInvariant) : null;
                // After a load error the partial or empty table is still stored under this
                // language and is not retried until the language changes.
                _exact = exact; _loadedLang = lang;
            }
        }

        static void LoadResource(Assembly asm, string suffix, Dictionary<string, string> map)
        {
            // Takes the first manifest resource whose name ends with the suffix, ignoring case; if
            // there is none, the map is left unchanged. Entries with an empty key or value are
            // skipped, and later files overwrite earlier keys.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (name == null) return;
            using (var s = asm.GetManifestResourceStream(name))
            using (var reader = new StreamReader(s, Encoding.UTF8))
            {
                var d = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                if (d != null) foreach (var kv in d)
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value)) map[kv.Key] = kv.Value;
            }
        }

        public static void Install(Application app)
        {
            // Does nothing in Iran mode, so Persian screens keep their right-to-left layout.
            if (!Active) return;
            // هر عنصری که اندازه می‌گیرد، ترجمه و چپ‌به‌راست می‌شود.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler(OnSize), true);
            // راهنماهای شناور نیز چپ‌به‌راست نمایش داده می‌شوند.
            var tipStyle = new Style(typeof(ToolTip), app.TryFindResource(typeof(ToolTip)) as Style);
            tipStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            app.Resources[typeof(ToolTip)] = tipStyle;
            // Every 450 ms at background priority, all open windows are swept again. This catches
            // text that changes without any size change.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            timer.Tick += (_, __) => { foreach (Window w in app.Windows) Sweep(w); };
            timer.Start();
        }

        static void OnSize(object sender, SizeChangedEventArgs e)
        {
            // SizeChanged bubbles, so this check reacts only to the element that actually resized,
            // not to its children's resizes passing through.
            if (!ReferenceEquals(sender, e.OriginalSource)) return;
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            if (fe is Window) Sweep(fe);
            else Apply(fe);
        }

        /// <summary>پنجرهٔ جدید ساخته‌شده در کد (دیالوگ، ناظر، لیست) بعد از بارگذاری اعمال می‌شود.</summary>
        public static void Sweep(DependencyObject root)
        {
            if (root == null) return;
            var fe = root as FrameworkElement;
            if (fe != null) Apply(fe);
            int n;
            // Elements that are not visuals make GetChildrenCount throw, which ends the walk on
            // that branch.
            try { n = VisualTreeHelper.GetChildrenCount(root); } catch { return; }
            for (int i = 0; i < n; i++) Sweep(VisualTreeHelper.GetChild(root, i));
        }

        static bool IsLocal(DependencyObject d, System.Windows.DependencyProperty p)
        {
            // Only a plain local value counts; bound, styled or templated values are left alone,
            // so translation never overwrites a binding.
            var src = DependencyPropertyHelper.GetValueSource(d, p);
            return src.BaseValueSource == BaseValueSource.Local && !src.IsExpression;
        }

        static void Apply(FrameworkElement fe)
        {
            try
            {
                // Only a locally set RightToLeft is flipped; inherited or styled flow direction is
                // not touched.
                var fd = fe.ReadLocalValue(FrameworkElement.FlowDirectionProperty);
                if (fd is FlowDirection && (FlowDirection)fd == FlowDirection.RightToLeft)
                    fe.FlowDirection = FlowDirection.LeftToRight;

                var tip = fe.ToolTip as string;
                if (HasPersian(tip)) fe.ToolTip = English(tip);

                var tb = fe as TextBlock;
                // TextBlocks take their own path and return here, so the header and content steps
                // below never run for them.
                if (tb != null) { Apply(tb); return; }                 // محتوای Inline لازم است
                if (fe is Window w && HasPersian(w.Title)) w.Title = English(w.Title);
                // متنِ این کنترل‌ها از جای دیگری ترجمه می‌شود؛ ترجمهٔ دوباره لازم نیست.
                if (fe is ComboBoxItem || fe is ListBoxItem || fe is TextBox) return;
                var hc = fe as HeaderedContentControl;
                if (hc != null && HasPersian(hc.Header as string) && IsLocal(hc, HeaderedContentControl.HeaderProperty))
                    hc.Header = English((string)hc.Header);
                var cc = fe as ContentControl;
                if (cc != null && !(cc is Window) && HasPersian(cc.Content as string)
                    && IsLocal(cc, ContentControl.ContentProperty))
                    cc.Content = English((string)cc.Content);
            }
            catch (Exception ex) { AppLog.Write("tr: " + ex.Message); }
        }

        static void Apply(TextBlock tb)
        {
            var src = DependencyPropertyHelper.GetValueSource(tb, TextBlock.TextProperty);
            // A locally set Text is translated whole and written back only if the translation
            // differs. If Text is unset because the block is built from inlines, each inline is
            // handled instead.
            if (src.BaseValueSource == BaseValueSource.Local && !src.IsExpression)
            {
                var t = tb.Text;
                if (!HasPersian(t)) return;
                var en = English(t);
                if (!string.Equals(en, t, StringComparison.Ordinal)) tb.Text = en;
            }
            else if (!src.IsExpression && src.BaseValueSource == BaseValueSource.Default && HasPersian(tb.Text))
                foreach (var il in tb.Inlines.ToList()) Apply(il);
        }

        static void Apply(Inline inline)
        {
            var run = inline as Run;
            // A Run is translated only when its own text is local and Persian. Spans, including
            // the Bold, Italic and Hyperlink types derived from Span, are walked recursively, and
            // other inline kinds are ignored.
            if (run != null) { if (HasPersian(run.Text) && IsLocal(run, Run.TextProperty)) run.Text = English(run.Text); return; }
            var sp = inline as Span;
            if (sp != null) foreach (var il in sp.Inlines.ToList()) Apply(il);
        }
    }
}
