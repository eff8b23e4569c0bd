/*
 * StructurePlanPage loads the model's geometry off the UI thread on Loaded and fills the story
 * list, and each story change or resize redraws the plan. Every drawn member toggles its label in
 * one shared chosen set, which SelectedLabels reads back. TextPickPage and its two subclasses edit
 * a free text as a whole. Hosts listen to Confirmed and Cancelled and then read SelectedLabels or
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ETABS.Core.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The model's plan, one story at a time, read from a hidden ETABS session: members are picked by
    /// clicking them (columns, beams or both, as the field asks). SelectedLabels is "B1,B2,…".
    /// </summary>
    public class StructurePlanPage : UserControl
    {
        private readonly string _purpose;
        /// <summary>
        /// Compared case-insensitively, so "b1" and "B1" are one label. Draw never clears it, so
        /// picks on other stories stay chosen while stories are switched.
        /// </summary>
        private readonly HashSet<string> _chosen;
        private readonly Canvas _canvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        private readonly ComboBox _story = new ComboBox { MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) };
        private readonly TextBlock _loading = new TextBlock { Text = "در حال خواندن مدل…", Margin = new Thickness(12) };
        private StructureGeometry _geometry;

        public event EventHandler Confirmed, Cancelled;

        /// <summary>
        /// Sorted ordinally, ignoring case. For example, {"B10","b2","B1"} gives "B1,B10,b2",
        /// because "B1" is a prefix of "B10" and '1' sorts before '2'.
        /// </summary>
        public string SelectedLabels { get { return string.Join(",", _chosen.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)); } }

        public StructurePlanPage(string model, string existing, string purpose)
        {
            _purpose = purpose ?? "all";
            // The existing text is split on commas, semicolons and spaces, empty pieces are
            // dropped and duplicates collapse. For example, "B1; B2,B1" gives {B1, B2}.
            _chosen = new HashSet<string>((existing ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            // Gives the page its own name scope, so the name "loadingText" is registered for this
            // instance alone.
            NameScope.SetNameScope(this, new NameScope());
            RegisterName("loadingText", _loading);
            Background = Theme.B(Theme.Ink);
            var top = new WrapPanel { Margin = new Thickness(12) };
            top.Children.Add(_story);
            top.Children.Add(Ui.Primary("تأیید", () => Raise(Confirmed)));
            top.Children.Add(Ui.Outline("انصراف", () => Raise(Cancelled)));
            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            DockPanel.SetDock(_loading, Dock.Top);
            dock.Children.Add(_loading);
            dock.Children.Add(_canvas);
            Content = dock;
            _story.SelectionChanged += (s, e) => Draw();
            _canvas.SizeChanged += (s, e) => Draw();
            // Loaded can fire again if the page re-enters the visual tree. LoadAsync's guard keeps
            // it from reading the model twice.
            Loaded += async (s, e) => await LoadAsync(model);
        }

        private void Raise(EventHandler h) { if (h != null) h(this, EventArgs.Empty); }

        private async Task LoadAsync(string model)
        {
            if (_geometry != null) return;
            try
            {
                // The read runs on a worker thread to keep the page responsive. Progress text is
                // sent back through the Dispatcher, because the callback runs off the UI thread;
                // its first argument is not used.
                _geometry = await Task.Run(() => EtabsSessionCache.GetGeometry(model, (p, text) => Dispatcher.BeginInvoke(new Action(() => _loading.Text = text))));
                _story.ItemsSource = _geometry.Stories;
                // Selecting the last story raises SelectionChanged, which draws the plan. An empty
                // story list gives index -1, no selection, and Draw leaves the canvas empty.
                _story.SelectedIndex = _geometry.Stories.Count - 1;
                _loading.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { _loading.Text = "مدل خوانده نشد: " + ex.Message; }
        }

        /// <summary>
        /// A frame whose two ends share the same plan X and Y, within 1e-6, is a vertical member
        /// seen as a point, so it is treated as a column.
        /// </summary>
        private static bool IsColumn(FrameGeometry f) { return Math.Abs(f.X1 - f.X2) < 1e-6 && Math.Abs(f.Y1 - f.Y2) < 1e-6; }

        private void Draw()
        {
            _canvas.Children.Clear();
            // A width under 10 means the canvas isn't laid out yet. The SizeChanged handler draws
            // again once it is.
            if (_geometry == null || _story.SelectedItem == null || _canvas.ActualWidth < 10) return;
            // With "all", every frame is kept. With "columns", only columns are kept. Any other
            // purpose keeps only the non-columns, which are the beams.
            var frames = _geometry.Frames.Where(f => f.Story == (string)_story.SelectedItem
                && (_purpose == "all" || (_purpose == "columns") == IsColumn(f))).ToList();
            if (frames.Count == 0) return;
            double minX = frames.Min(f => Math.Min(f.X1, f.X2)), maxX = frames.Max(f => Math.Max(f.X1, f.X2));
            double minY = frames.Min(f => Math.Min(f.Y1, f.Y2)), maxY = frames.Max(f => Math.Max(f.Y1, f.Y2));
            // Leaves a 30-pixel margin on each side and uses one scale for both axes, so the plan
            // isn't distorted. For example, a 660×460 canvas with spans of 20 and 10 gives
            // min(600/20, 400/10) = 30 pixels per unit. The 1e-6 floor avoids dividing by zero
            // when every point shares one X or Y.
            double scale = Math.Min((_canvas.ActualWidth - 60) / Math.Max(1e-6, maxX - minX), (_canvas.ActualHeight - 60) / Math.Max(1e-6, maxY - minY));
            Func<double, double> px = x => 30 + (x - minX) * scale;
            // Y is flipped because canvas Y grows downward while plan Y grows upward.
            Func<double, double> py = y => _canvas.ActualHeight - 30 - (y - minY) * scale;
            foreach (var f in frames)
            {
                var label = f.Label;
                Shape shape = IsColumn(f)
                    ? new Rectangle { Width = 12, Height = 12, Margin = new Thickness(px(f.X1) - 6, py(f.Y1) - 6, 0, 0) }
                    : (Shape)new Line { X1 = px(f.X1), Y1 = py(f.Y1), X2 = px(f.X2), Y2 = py(f.Y2), StrokeThickness = 4 };
                Paint(shape, label);
                shape.Cursor = Cursors.Hand;
                shape.ToolTip = label;
                // Remove returns false when the label isn't chosen, so the label is added instead.
                // Only this shape is repainted, not the whole plan.
                shape.MouseLeftButtonUp += (s, e) => { if (!_chosen.Remove(label)) _chosen.Add(label); Paint(shape, label); };
                _canvas.Children.Add(shape);
            }
        }

        private void Paint(Shape s, string label)
        {
            var brush = _chosen.Contains(label) ? Theme.B(Theme.Ai) : Brushes.LightGray;
            s.Stroke = brush;
            // Only squares are filled; lines show their state through the stroke alone.
            s.Fill = s is Rectangle ? brush : null;
        }
    }

    /// <summary>A text a picker edits as a whole (the plan's drawing notes, the fixes before building), with what it is for above it.</summary>
    public class TextPickPage : UserControl
    {
        private readonly TextBox _text;

        public event EventHandler Confirmed, Cancelled;

        /// <summary>
        /// Returns the text exactly as typed, neither trimmed nor split.
        /// </summary>
        public string Result { get { return _text.Text; } }

        public TextPickPage(string title, string hint, string existing)
        {
            Background = Theme.B(Theme.Bg);
            // Left-to-right, because the text is lines such as "Name=value", whatever the page's
            // flow direction.
            _text = new TextBox { Text = existing ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight, MinHeight = 200, Padding = new Thickness(8) };
            var col = new StackPanel { Margin = new Thickness(24) };
            col.Children.Add(Ui.H2(title));
            if (!string.IsNullOrWhiteSpace(hint)) col.Children.Add(Ui.Muted(hint));
            col.Children.Add(_text);
            col.Children.Add(Ui.Buttons(Ui.Primary("تأیید", () => { if (Confirmed != null) Confirmed(this, EventArgs.Empty); }),
                Ui.Outline("انصراف", () => { if (Cancelled != null) Cancelled(this, EventArgs.Empty); })));
            Content = col;
        }
    }

    /// <summary>What is drawn on the architectural plan before the model is built (state: the drawing it belongs to).</summary>
    public class ArchPlanEditorPage : TextPickPage
    {
        /// <summary>
        /// The drawing's state is shown as the hint only when it isn't blank; otherwise no hint
        /// line appears.
        /// </summary>
        public ArchPlanEditorPage(string state, string existing)
            : base("ترسیم روی پلان", string.IsNullOrWhiteSpace(state) ? null : "نقشه: " + state, existing) { }
    }

    /// <summary>Fixes applied to the read plan before the model is built, one "Name=value" a line, e.g. BeamSnap=0.4.</summary>
    public class StructFixEditorPage : TextPickPage
    {
        /// <summary>
        /// The example hint is always shown, and a non-blank state is appended after a dash.
        /// </summary>
        public StructFixEditorPage(string state, string existing)
            : base("اصلاحات پیش از ساخت مدل", "هر خط یک اصلاح، مثل BeamSnap=0.4" + (string.IsNullOrWhiteSpace(state) ? "" : " — " + state), existing) { }
    }
}
