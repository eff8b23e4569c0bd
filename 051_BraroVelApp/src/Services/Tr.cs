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
using Newtonsoft.Json;

namespace BraroVel.App.Services
{
    // The Canadian mode shows English without a second copy of any window:
    // a table from the Persian words on screen to their English ones is
    // applied to the visual tree.
    //
    // Only runs while the mode is Canada — the Iranian window is never
    // translated.
    public static class Tr
    {
        /// <summary>
        /// Null until Load runs. _fragments stays null when the table has no usable phrase.
        /// </summary>
        static Dictionary<string, string> _exact;
        static Regex _fragments;
        static readonly object Gate = new object();

        // Inside a Persian word these letters belong to that word, so a key
        // must not match a piece of a longer word: (?<!…) and (?!…)
        const string Before = @"(?<![\u0600-\u06FF\u200C])";
        /// <summary>
        /// The guards span U+0600–U+06FF and the zero-width non-joiner U+200C, so a key matches
        /// only as a whole word.
        /// </summary>
        const string After = @"(?![\u0600-\u06FF\u200C])";

        /// <summary>
        /// Read on every call, so it follows CodeProfile.Current.
        /// </summary>
        public static bool Active { get { return CodeProfile.Current.IsCanada; }}

        // The UI text every screen asks for.
        public static string T(string fa)
        {
            // Null text, and any text in the Iranian mode, pass through unchanged.
            return Active && fa != null ? English(fa) : fa;
        }

        public static bool HasPersian(string s)
        {
            // Only U+0600–U+06FF counts. Latin text with a U+200C in it is returned untouched.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c >= '\u0600' && c <= '\u06FF') return true;
            return false;
        }

        // Whole-string match first, then the trimmed string, then every known
        // phrase inside it.
        public static string English(string s)
        {
            if (!HasPersian(s)) return s;
            Load();
            string v;
            // Even an exact hit goes through Latin, so digits in the English text come out Latin.
            if (_exact.TryGetValue(s, out v)) return Latin(v);

            var trimmed = s.Trim();
            // Tried only when trimming removed something. Replace keeps the outer spaces, so "  K
            // " becomes "  V ".
            if (trimmed.Length != s.Length && _exact.TryGetValue(trimmed, out v))
                return Latin(s.Replace(trimmed, v));

            // Phrases without an entry stay Persian, and the rest of the string is kept as it is.
            return Latin(_fragments == null ? s : _fragments.Replace(s, m =>
                _exact.TryGetValue(m.Value, out v) ? v : m.Value));
        }

        // One set of figures in the Canadian mode: Latin digits and
        // punctuation in place of the Persian ones.
        static string Latin(string s)
        {
            if (s == null) return null;
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Each digit maps by offset: U+06F5 − 0x06F0 = 5, giving '5'. U+200F is dropped.
                if (c >= '\u0660' && c <= '\u0669') b.Append((char)('0' + (c - 0x0660)));      // arabic-indic
                else if (c >= '\u06F0' && c <= '\u06F9') b.Append((char)('0' + (c - 0x06F0))); // persian
                else if (c == '\u066B') b.Append('.');
                else if (c == '\u066C' || c == '\u060C') b.Append(',');
                else if (c == '\u061B') b.Append(';');
                else if (c == '\u061F') b.Append('?');
                else if (c == '«') b.Append('“');
                else if (c == '»') b.Append('”');
                else if (c != '\u200F') b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// This range is narrower than the Before/After range. A key that starts or ends with a
        /// Persian digit or sign gets no guard on that side.
        /// </summary>
        static bool IsLetter(char c)
        {
            return (c >= '\u0620' && c <= '\u064A') || (c >= '\u066E' && c <= '\u06D3') ||
                c == '\u200C';
        }

        // The table is read once from the en-strings.json resource embedded in
        // this assembly.
        static void Load()
        {
            // Double-checked. _exact is assigned last, so a non-null _exact means _fragments is
            // already final.
            if (_exact != null) return;
            lock (Gate)
            {
                if (_exact != null) return;
                // Ordinal: keys match code unit for code unit, with no culture folding.
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);

                try
                {
                    var asm = typeof(Tr).Assembly;
                    var res = asm.GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("en-strings.json", StringComparison.OrdinalIgnoreCase));
                    if (res != null)
                    {
                        using (var st = asm.GetManifestResourceStream(res))
                        using (var rd = new StreamReader(st, Encoding.UTF8))
                        {
                            var loose = JsonConvert.DeserializeObject<Dictionary<string, string>>(rd.ReadToEnd());
                            if (loose != null)
                                foreach (var kv in loose)
                                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                                        dict[kv.Key] = kv.Value;
                        }
                    }
                }
                catch (Exception e) { AppLog.Write("en-strings: " + e.Message); }

                // Phrases that stand inside a larger string — longest first, so
                // "پایهٔ طره" is answered before "طره".
                var keys = dict.Keys.Where(k => HasPersian(k) && k.Trim().Length > 1)
                    .OrderByDescending(k => k.Length)
                    .Select(k => (IsLetter(k[0]) ? Before : "") + Regex.Escape(k)
                        + (IsLetter(k[k.Length - 1]) ? After : "")).ToList();
                // Keys with no Persian, or only one character long after trimming, are matched
                // whole only. The alternation takes the first alternative that fits at a position,
                // which is why the keys are ordered by length.
                if (keys.Count > 0)
                    _fragments = new Regex(string.Join("|", keys), RegexOptions.CultureInvariant);

                // Set even after a failed read, so an empty table is kept and the resource is
                // never read again.
                _exact = dict;
            }
        }

        // Called once on Application.Startup of the Canadian instance.
        public static void Install(Application app)
        {
            // Nothing is hooked in the Iranian mode.
            if (!Active) return;

            // handledEventsToo is true, so a SizeChanged already marked handled still arrives.
            EventManager.RegisterClassHandler(typeof(FrameworkElement),
                FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSize), true);

            // Tooltips read left to right, on top of the product's own style.
            var tip = new Style(typeof(ToolTip), app.TryFindResource(typeof(ToolTip)) as Style);
            // Built on the existing ToolTip style, so only the direction is overridden.
            tip.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
            app.Resources[typeof(ToolTip)] = tip;

            // The timer catches what is set after a window has been sized.
            var timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(450) };
            // Runs every 450 ms at Background priority and is never stopped. Each tick walks every
            // window's whole visual tree.
            timer.Tick += (s, e) =>
            {
                foreach (Window w in app.Windows) Sweep(w);
            };
            timer.Start();
        }

        // Handled only on the element whose own size changed.
        static void OnSize(object sender, SizeChangedEventArgs e)
        {
            // Ignores calls where the sender is not the element whose size changed.
            if (!ReferenceEquals(sender, e.OriginalSource)) return;
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            // A window's resize retranslates its whole tree.
            if (fe is Window) { Sweep(fe); return; }
            Apply(fe);
        }

        public static void Sweep(DependencyObject root)
        {
            if (root == null) return;
            var fe = root as FrameworkElement;
            if (fe != null) Apply(fe);
            int children;
            // The descent ends at any node VisualTreeHelper cannot walk.
            try { children = VisualTreeHelper.GetChildrenCount(root); }
            catch { return; }
            for (int i = 0; i < children; i++) Sweep(VisualTreeHelper.GetChild(root, i));
        }

        // Only a value assigned on this exact element, not one from a style,
        // a template or a binding.
        static bool IsLocal(DependencyObject d, DependencyProperty p)
        {
            var vs = DependencyPropertyHelper.GetValueSource(d, p);
            // A binding set on the element itself is an expression and does not count.
            return vs.BaseValueSource == BaseValueSource.Local && !vs.IsExpression;
        }

        static void Apply(FrameworkElement fe)
        {
            try
            {
                // A local right-to-left direction only; a style keeps its own.
                var lv = fe.ReadLocalValue(FrameworkElement.FlowDirectionProperty);
                // Left-to-right, inherited and styled directions are left as they are.
                if (lv is FlowDirection && (FlowDirection)lv == FlowDirection.RightToLeft)
                    fe.FlowDirection = FlowDirection.LeftToRight;

                var tip = fe.ToolTip as string;
                if (HasPersian(tip)) fe.ToolTip = English(tip);

                var tb = fe as TextBlock;
                // A TextBlock's text goes to its own overload, after its tooltip above.
                if (tb != null) { Apply(tb); return; }

                var win = fe as Window;
                // A title is translated whether it was set locally or bound.
                if (win != null && HasPersian(win.Title)) win.Title = English(win.Title);

                // List items and text boxes hold the user's data, not the UI's words.
                if (fe is ComboBoxItem || fe is ListBoxItem || fe is TextBox) return;

                var hcc = fe as HeaderedContentControl;
                if (hcc != null && HasPersian(hcc.Header as string) && IsLocal(hcc, HeaderedContentControl.HeaderProperty))
                    hcc.Header = English((string)hcc.Header);

                var cc = fe as ContentControl;
                // A window's content is its tree, which Sweep walks, so it is skipped here.
                if (cc != null && !(cc is Window) && HasPersian(cc.Content as string)
                    && IsLocal(cc, ContentControl.ContentProperty))
                    cc.Content = English((string)cc.Content);
            }
            catch (Exception e)
            {
                // A failure on one element is logged and the sweep goes on.
                AppLog.Write("tr: " + e.Message);
            }
        }

        // A local text is translated as a whole; a bound or styled one is left
        // alone; a text built from inlines is translated run by run.
        static void Apply(TextBlock tb)
        {
            var vs = DependencyPropertyHelper.GetValueSource(tb, TextBlock.TextProperty);
            if (vs.BaseValueSource == BaseValueSource.Local && !vs.IsExpression)
            {
                var s = tb.Text;
                if (!HasPersian(s)) return;
                var r = English(s);
                // Written only when it changed, so a partly translated text is not set again on
                // every tick.
                if (!string.Equals(r, s, StringComparison.Ordinal)) tb.Text = r;
                return;
            }
            // A Default source means the text comes from Inlines. A styled or inherited text is
            // left alone.
            if (vs.IsExpression || vs.BaseValueSource != BaseValueSource.Default) return;
            if (!HasPersian(tb.Text)) return;
            // Iterates over a copy rather than the live collection.
            foreach (var inline in tb.Inlines.ToList()) Apply(inline);
        }

        static void Apply(Inline inline)
        {
            var run = inline as Run;
            if (run != null)
            {
                if (HasPersian(run.Text) && IsLocal(run, Run.TextProperty))
                    run.Text = English(run.Text);
                return;
            }

            var span = inline as Span;
            if (span != null)
                foreach (var inner in span.Inlines.ToList()) Apply(inner);
        }
    }
}
