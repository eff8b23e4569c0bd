using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Platform
{
    /// <summary>A control's form, built from its manifest's fields: text, number, bool, select and header rows.</summary>
    public class PluginForm
    {
        /// <summary>A field's own check: (field type, value of a form key, the field's key) → a note or null.</summary>
        public static Func<string, Func<string, string>, string, string> FieldCheck;

        /// <summary>The seismic inputs a run must not be left with at zero.</summary>
        public static readonly string[] SeismicKeys = { "A", "Ss", "S1", "SDS", "SD1" };

        class Row
        {
            public ControlFormField Field;
            public FrameworkElement Panel, Input;
            public TextBlock Note;
        }

        readonly List<Row> _rows = new List<Row>();
        readonly string _folder;

        /// <summary>Raised after any field changes.</summary>
        public Action Changed;
        // Kept as object: the static helpers (NormalizeDigits) then load where WPF is absent.
        readonly object _root;
        public FrameworkElement Root { get { return (FrameworkElement)_root; } }

        public PluginForm(List<ControlFormField> fields, int columns, string folder)
        {
            _folder = folder;
            var stack = new StackPanel();
            System.Windows.Controls.Primitives.UniformGrid grid = null;
            foreach (var f in fields ?? new List<ControlFormField>())
            {
                if (f == null) continue;
                var row = Build(f);
                _rows.Add(row);
                if (f.Type == "header") { stack.Children.Add(row.Panel); grid = null; continue; }
                if (grid == null) stack.Children.Add(grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Max(1, columns) });
                grid.Children.Add(row.Panel);
            }
            _root = stack;
            Reset();
        }

        Row Build(ControlFormField f)
        {
            var row = new Row { Field = f };
            var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 12) };
            row.Panel = panel;
            if (f.Type == "header")
            {
                panel.Children.Add(new TextBlock { Text = f.Title ?? "", FontSize = 14, FontWeight = FontWeights.Bold });
                return row;
            }
            if (f.Type != "bool")
                panel.Children.Add(new TextBlock { Text = (f.Title ?? f.Key) + (string.IsNullOrWhiteSpace(f.Unit) ? "" : " (" + f.Unit + ")"), Margin = new Thickness(0, 0, 0, 4) });
            if (f.Type == "bool")
                row.Input = new CheckBox { Content = f.Title ?? f.Key };
            else if (f.Type == "select" || (f.Options != null && f.Options.Count > 0))
                row.Input = new ComboBox { ItemsSource = f.Options ?? new List<string>(), IsEditable = f.Multi };
            else
                row.Input = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
            var pick = PickOf == null || MapPicker == null || !(row.Input is TextBox) ? null : PickOf(f);
            if (pick != null)
            {
                // The map button hands the field's text to the picker and takes back what is picked.
                var input = (TextBox)row.Input;
                var map = new Button { Content = "🗺", Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                map.Click += (s, e) => MapPicker(map, pick, input.Text, v => input.Text = v ?? "");
                panel.Children.Add(input);
                panel.Children.Add(map);
            }
            else panel.Children.Add(row.Input);
            if (!string.IsNullOrWhiteSpace(f.Hint))
                panel.Children.Add(new TextBlock { Text = f.Hint, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            var image = string.IsNullOrWhiteSpace(f.Image) || string.IsNullOrWhiteSpace(_folder) ? null : Path.Combine(_folder, f.Image);
            if (image != null && File.Exists(image))
                panel.Children.Add(new Image { Source = new BitmapImage(new Uri(image)), MaxHeight = 160, ToolTip = f.ImageTitle });
            row.Note = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            panel.Children.Add(row.Note);

            if (row.Input is TextBox tb) tb.TextChanged += (s, e) => OnChanged();
            else if (row.Input is CheckBox cb) { cb.Checked += (s, e) => OnChanged(); cb.Unchecked += (s, e) => OnChanged(); }
            else if (row.Input is ComboBox combo) combo.SelectionChanged += (s, e) => OnChanged();
            return row;
        }

        void OnChanged()
        {
            foreach (var r in _rows)
            {
                if (r.Field.Type == "header" && string.IsNullOrWhiteSpace(r.Field.ShowIf)) continue;
                r.Panel.Visibility = Shown(r.Field) ? Visibility.Visible : Visibility.Collapsed;
                if (r.Note == null) continue;
                var note = FieldCheck == null ? null : FieldCheck(r.Field.Type, Text, r.Field.Key);
                r.Note.Text = note ?? "";
                r.Note.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
            }
            var h = Changed;
            if (h != null) h();
        }

        /// <summary>A field with ShowIf "Key=Value" shows only while that field holds that value.</summary>
        bool Shown(ControlFormField f)
        {
            if (string.IsNullOrWhiteSpace(f.ShowIf)) return true;
            var parts = f.ShowIf.Split(new[] { '=' }, 2);
            var current = (Text(parts[0].Trim()) ?? (OuterValue == null ? null : OuterValue(parts[0].Trim())) ?? "").Trim();
            return parts.Length < 2 ? current.Length > 0 && current != "false" : string.Equals(current, parts[1].Trim(), StringComparison.OrdinalIgnoreCase);
        }

        Row Find(string key)
        {
            return _rows.FirstOrDefault(r => r.Input != null && string.Equals(r.Field.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The text a field shows now (bool as true/false), or null for no such field.</summary>
        public string Text(string key)
        {
            var r = Find(key);
            if (r == null) return null;
            if (r.Input is CheckBox cb) return cb.IsChecked == true ? "true" : "false";
            if (r.Input is ComboBox combo) return combo.IsEditable ? combo.Text : Convert.ToString(combo.SelectedItem);
            return ((TextBox)r.Input).Text;
        }

        void Put(Row r, object value)
        {
            var text = value is IFormattable n ? n.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value) ?? "";
            if (r.Input is CheckBox cb) cb.IsChecked = string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
            else if (r.Input is ComboBox combo)
            {
                if (combo.IsEditable) combo.Text = text;
                else combo.SelectedItem = (r.Field.Options ?? new List<string>()).FirstOrDefault(o => o == text);
            }
            else ((TextBox)r.Input).Text = text;
        }

        public Dictionary<string, object> GetValues()
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in _rows.Where(r => r.Input != null && !string.IsNullOrWhiteSpace(r.Field.Key)))
            {
                var text = Text(r.Field.Key);
                double number;
                if (r.Field.Type == "bool") values[r.Field.Key] = text == "true";
                else if (r.Field.Type == "number" && TryNumber(text, out number)) values[r.Field.Key] = number;
                else values[r.Field.Key] = text ?? "";
            }
            return values;
        }

        /// <summary>Puts saved or shared values into the fields that have them.</summary>
        public void SetValues(IDictionary<string, object> values)
        {
            if (values == null) return;
            foreach (var kv in values)
            {
                var r = Find(kv.Key);
                if (r != null && kv.Value != null) Put(r, kv.Value);
            }
            OnChanged();
        }

        public void Reset()
        {
            foreach (var r in _rows.Where(r => r.Input != null)) Put(r, r.Field.Default ?? "");
            OnChanged();
        }

        /// <summary>Null when every shown number field holds a number within its bounds, else what is wrong.</summary>
        public string Validate()
        {
            var problems = new List<string>();
            foreach (var r in _rows.Where(r => r.Input != null && r.Field.Type == "number" && Shown(r.Field)))
            {
                var text = (Text(r.Field.Key) ?? "").Trim();
                double value;
                if (text.Length == 0) continue;
                if (!TryNumber(text, out value)) problems.Add(Lang.T("form.err.number", r.Field.Title ?? r.Field.Key));
                else if (r.Field.Min.HasValue && value < r.Field.Min.Value) problems.Add(Lang.T("form.err.min", r.Field.Title ?? r.Field.Key, r.Field.Min.Value));
                else if (r.Field.Max.HasValue && value > r.Field.Max.Value) problems.Add(Lang.T("form.err.max", r.Field.Title ?? r.Field.Key, r.Field.Max.Value));
            }
            return problems.Count == 0 ? null : string.Join(Environment.NewLine, problems);
        }

        /// <summary>The titles of the shown required fields left empty.</summary>
        public IList<string> MissingRequired()
        {
            return _rows.Where(r => r.Input != null && r.Field.Required && Shown(r.Field) && string.IsNullOrWhiteSpace(Text(r.Field.Key)))
                .Select(r => r.Field.Title ?? r.Field.Key).ToList();
        }

        /// <summary>The seismic fields of this form left at zero or empty.</summary>
        public IList<string> ZeroSeismic()
        {
            var zero = new List<string>();
            foreach (var key in SeismicKeys)
            {
                var text = Text(key);
                double value;
                if (text != null && (!TryNumber(text, out value) || value == 0)) zero.Add(key);
            }
            return zero;
        }

        public bool FocusField(string key)
        {
            var r = Find(key);
            return r != null && r.Input.Focus();
        }

        /// <summary>The label with each {Key} replaced by that field's value.</summary>
        public string Fill(string label)
        {
            var result = label ?? "";
            foreach (var r in _rows.Where(r => r.Input != null && !string.IsNullOrWhiteSpace(r.Field.Key)))
                result = result.Replace("{" + r.Field.Key + "}", Text(r.Field.Key));
            return result;
        }

        static bool TryNumber(string text, out double value)
        {
            return double.TryParse(NormalizeDigits(text ?? "").Replace('٫', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Persian and Arabic-Indic digits as ASCII digits.</summary>
        public static string NormalizeDigits(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var sb = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c >= '۰' && c <= '۹') sb.Append((char)('0' + (c - '۰')));
                else if (c >= '٠' && c <= '٩') sb.Append((char)('0' + (c - '٠')));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The value of a field that stands in another form; ShowIf reads it when this form lacks the key.</summary>
        public Func<string, string> OuterValue;

        /// <summary>Opens a picker for a field: (source, pick, existing value, what to do with the picked value).</summary>
        public delegate void Picker(FrameworkElement source, string pick, string existing, Action<string> picked);

        /// <summary>Kept as a named delegate: a generic one over a WPF type would stop the class from loading where WPF is absent.</summary>
        public static Picker MapPicker;

        /// <summary>What a field picks on the map, or null for a field without a map button.</summary>
        public static Func<ControlFormField, string> PickOf;

        /// <summary>The row (label, input, note) that shows a field, or null.</summary>
        public FrameworkElement RowOf(string key)
        {
            var r = Find(key);
            return r == null ? null : r.Panel;
        }

        /// <summary>Applies the ShowIf rules and notes again, as after a change.</summary>
        public void Reevaluate() { OnChanged(); }

        /// <summary>True for no value, a blank text or a number that is zero.</summary>
        public static bool IsZeroOrEmpty(object value)
        {
            double number;
            var text = value is IFormattable n ? n.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
            return string.IsNullOrWhiteSpace(text) || (TryNumber(text, out number) && number == 0);
        }

        /// <summary>The digits made ASCII and the rest of the text left as it is.</summary>
        public static string NormalizeDigitsOnly(string text) { return NormalizeDigits(text); }

        /// <summary>A field's options come from its manifest alone: there is no other source to install.</summary>
        public static void InstallDefaultSourceProvider() { }
    }
}
