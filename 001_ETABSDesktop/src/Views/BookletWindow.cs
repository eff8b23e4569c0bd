/*
 * Lists project output folders that hold a saved _results/pack.json, lets the user add another
 * folder, shows which project folders a booklet would gather, and rebuilds the booklet with
 * BookletAction.RunAsync. Fill runs on Loaded and scans two levels below the output root.
 * Selecting an item triggers ShowRelated, and the Build button or a double-click triggers Build.
 * While _running is set, a second Build is ignored and closing the window is refused. Write
 * appends to the log on the UI thread from any thread, which lets it serve as RunAsync's progress
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ETABS.Desktop.Views
{
    /// <summary>
    /// Builds the booklet again from the results already on disk.
    /// The run that produced a booklet has long finished by then — ETABS has been
    /// closed for good — so rebuilding has to start from where the numbers come to
    /// rest: each project's <code>_results</code> folder.
    ///
    /// The list is every pack.json found under the output root, plus any other
    /// folder added by hand. Selecting one shows everything that will go into the
    /// booklet — every project sharing that output folder — so nobody has to guess
    /// what a one-click pressing will gather up.
    /// </summary>
    public class BookletWindow : Window
    {
        /// <summary>
        /// Holds Item objects. The ListBox shows each one through Item.ToString.
        /// </summary>
        private readonly ListBox _list = new ListBox { MinHeight = 200 };
        private readonly TextBlock _engineer = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                                                               TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _related = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                                              Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBox _log = new TextBox();
        private readonly Button _build = new Button();
        private readonly Button _close = new Button();
        /// <summary>
        /// True from the start to the end of Build. Build and the Closing handler both check it.
        /// </summary>
        private bool _running;

        public BookletWindow()
        {
            Title             = Lang.T("booklet.title");
            Width             = 760;
            Height            = 680;
            MinWidth          = 560;
            MinHeight         = 480;
            FlowDirection     = Lang.Flow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var canvas = Ui.Res(this, "CanvasBrush") as Brush;
            if (canvas != null) Background = canvas;

            var grid = new Grid { Margin = new Thickness(20) };
            // Six rows: header, engineer line, list (the only row that stretches), folder picker
            // with the related text, a log fixed at 150 px, and buttons.
            for (int i = 0; i < 6; i++)
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = i == 2 ? new GridLength(1, GridUnitType.Star)
                           : i == 4 ? new GridLength(150)
                           : GridLength.Auto
                });

            var header = new StackPanel();
            header.Children.Add(Ui.Title(this, Lang.T("booklet.title")));
            header.Children.Add(Ui.Hint(this, Lang.T("booklet.hint")));
            grid.Children.Add(header);

            var who = new DockPanel { Margin = new Thickness(0, 10, 0, 8), LastChildFill = true };
            var edit = new Button { Content = Lang.T("booklet.settings"),
                                    Padding = new Thickness(12, 5, 12, 5), FontSize = 12,
                                    Margin = new Thickness(10, 0, 0, 0) };
            var ghost = Ui.Res(this, "GhostButton") as Style;
            if (ghost != null) edit.Style = ghost;
            // The line is repainted whether the dialog was saved or cancelled, so it always shows
            // what is stored now.
            edit.Click += (_, __) =>
            {
                new AppSettingsWindow { Owner = this }.ShowDialog();
                PaintEngineer();
            };
            DockPanel.SetDock(edit, Dock.Right);
            who.Children.Add(edit);
            who.Children.Add(_engineer);
            Grid.SetRow(who, 1);
            grid.Children.Add(who);
            // Painted once here so the engineer line is already filled when the window appears.
            PaintEngineer();

            _list.SelectionChanged   += (_, __) => ShowRelated();
            // A double-click builds at once. Build ignores it during a run or when nothing is
            // selected.
            _list.MouseDoubleClick   += (_, __) => Build();
            Grid.SetRow(_list, 2);
            grid.Children.Add(_list);

            var other = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            var pick = new Button { Content = Lang.T("booklet.other"), Padding = new Thickness(14, 6, 14, 6),
                                    FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Left };
            if (ghost != null) pick.Style = ghost;
            pick.Click += (_, __) => PickOther();
            other.Children.Add(pick);
            var hint2 = Ui.Res(this, "TextSecondaryColor") as Brush;
            if (hint2 != null) _related.Foreground = hint2;
            other.Children.Add(_related);
            Grid.SetRow(other, 3);
            grid.Children.Add(other);

            _log.IsReadOnly = true; _log.AcceptsReturn = true; _log.TextWrapping = TextWrapping.NoWrap;
            _log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _log.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            _log.FontFamily = new FontFamily("Consolas"); _log.FontSize = 11.5;
            // The log is forced left-to-right so paths and messages are not mirrored in a
            // right-to-left layout.
            _log.FlowDirection = FlowDirection.LeftToRight;
            Grid.SetRow(_log, 4);
            grid.Children.Add(_log);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            _build.Content   = Lang.T("booklet.build");
            _build.Padding   = new Thickness(22, 8, 22, 8);
            _build.FontSize  = 13;
            _build.FontWeight = FontWeights.SemiBold;
            _build.Click += (_, __) => Build();
            _close.Content   = Lang.T("common.close");
            _close.Padding   = new Thickness(16, 8, 16, 8);
            _close.FontSize  = 12.5;
            _close.Margin    = new Thickness(10, 0, 0, 0);
            var outline = Ui.Res(this, "OutlineButtonStyle") as Style;
            if (outline != null) _close.Style = outline;
            _close.Click += (_, __) => Close();
            row.Children.Add(_build);
            row.Children.Add(_close);
            Grid.SetRow(row, 5);
            grid.Children.Add(row);

            Content = grid;
            // Stops the window closing through the title bar or Alt+F4 during a build. The Close
            // button is disabled during that time too.
            Closing += (s, e) => { if (_running) e.Cancel = true; };
            Loaded  += (_, __) => Fill();
        }

        // ------------------------------------------------------------- listing
        private void PaintEngineer()
        {
            // A non-empty name is appended to the label. An empty one shows a separate message
            // instead.
            var e = AppSettings.EngineerName;
            _engineer.Text = e.Length > 0 ? Lang.T("booklet.engineer") + e : Lang.T("booklet.engineer.none");
        }

        private void Fill()
        {
            _list.Items.Clear();
            // The expected layout is root\company\project\_results\pack.json. Only those two
            // folder levels are scanned.
            var root  = new OutputPathService().GetBaseOutputPath();
            var found = new List<Tuple<DateTime, Item>>();
            try
            {
                if (Directory.Exists(root))
                    foreach (var company in Directory.GetDirectories(root))
                        foreach (var project in Directory.GetDirectories(company))
                        {
                            var pack = Path.Combine(project, "_results", "pack.json");
                            if (File.Exists(pack))
                                found.Add(Tuple.Create(Directory.GetLastWriteTime(project), Describe(project, pack)));
                        }
            }
            catch { }

            // Projects are sorted newest first by the project folder's write time and capped at
            // 60. With 75 projects, the 15 oldest are left out but can still be added through
            // PickOther.
            foreach (var item in found.OrderByDescending(x => x.Item1).Take(60))
                _list.Items.Add(item.Item2);

            // Selecting the first item raises SelectionChanged, which fills the related text. With
            // no items, that text names the root that was searched.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            else _related.Text = Lang.T("booklet.none", root);
        }

        private static Item Describe(string dir, string packFile)
        {
            // The starting label is the parent folder's name, the company folder in the scanned
            // layout. PackTitle replaces it when present.
            var label = Path.GetFileName(Path.GetDirectoryName(dir));
            string project = null;
            var    state   = "";
            try
            {
                var j        = JObject.Parse(File.ReadAllText(packFile, System.Text.Encoding.UTF8));
                var building = (string)j["PackTitle"] ?? label;
                label        = building;
                var values   = j["Values"] as JObject;
                project      = values == null ? null : (string)values["ProjectName"];
                // The nullable cast compared with true makes a missing or null flag count as
                // false.
                bool ok      = (bool?)j["Ok"]      == true;
                bool stopped = (bool?)j["Stopped"] == true;
                // Stopped wins over Ok. If neither is true, the state shows the error text.
                state = stopped ? Lang.T("booklet.state.stopped") : ok ? "  ✓" : Lang.T("booklet.state.error");
            }
            catch { }

            // Example: folder "P1" with PackTitle "Tower", ProjectName "X" and Ok true gives "P1
            // Tower", then the project label and "X", then "  ✓". If the pack can't be read, only
            // the folder names show.
            return new Item { Folder = dir,
                Text = Path.GetFileName(dir) + "   " + label
                       + (string.IsNullOrWhiteSpace(project) ? "" : Lang.T("booklet.project") + project)
                       + state };
        }

        private void PickOther()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description            = Lang.T("booklet.pick");
                dlg.ShowNewFolderButton    = false;
                // The dialog starts at the selected item's folder, or at the output root when
                // nothing is selected.
                dlg.SelectedPath           = (_list.SelectedItem as Item) != null
                    ? ((Item)_list.SelectedItem).Folder
                    : new OutputPathService().GetBaseOutputPath();
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK ||
                    string.IsNullOrWhiteSpace(dlg.SelectedPath)) return;

                // The trailing backslash is trimmed so GetFileName returns the last folder name
                // instead of an empty string.
                var dir = dlg.SelectedPath.TrimEnd('\\');
                var leaf = Path.GetFileName(dir);
                // Somebody who picked the `_results` folder means the project above it
                if (leaf.Equals("_results", StringComparison.OrdinalIgnoreCase) ||
                    leaf.Equals("Drawings", StringComparison.OrdinalIgnoreCase) ||
                    leaf == "دفترچه" || leaf.Equals("Booklet", StringComparison.OrdinalIgnoreCase))
                    dir = Path.GetDirectoryName(dir);

                // Paths are compared case-insensitively, so picking a folder that is already
                // listed selects it instead of adding it twice.
                var existing = _list.Items.OfType<Item>()
                                    .FirstOrDefault(i => string.Equals(i.Folder, dir, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    var pack = Path.Combine(dir, "_results", "pack.json");
                    // A folder without pack.json is still added, with its path as the text. Build
                    // only needs the folder to exist.
                    existing = File.Exists(pack) ? Describe(dir, pack) : new Item { Folder = dir, Text = dir };
                    _list.Items.Insert(0, existing);
                }
                _list.SelectedItem = existing;
            }
        }

        private void ShowRelated()
        {
            var item = _list.SelectedItem as Item;
            if (item == null) { _related.Text = ""; return; }
            // If ProjectFolders throws, its message is shown in place of the list.
            try
            {
                var all = BookletAction.ProjectFolders(item.Folder);
                var sb  = new System.Text.StringBuilder();
                sb.Append(all.Count > 1 ? Lang.T("booklet.related") : Lang.T("booklet.related.one"));
                // Entries are listed only when there is more than one, each as "parent \ folder".
                if (all.Count > 1)
                    foreach (var f in all)
                        sb.Append("\n   • ").Append(Path.GetFileName(Path.GetDirectoryName(f))).Append(" \\ ")
                          .Append(Path.GetFileName(f));
                _related.Text = sb.ToString();
            }
            catch (Exception ex) { _related.Text = ex.Message; }
        }

        // --------------------------------------------------------------- build
        private async void Build()
        {
            var item = _list.SelectedItem as Item;
            // Returns at once during a run, with nothing selected, or when the folder has
            // disappeared since it was listed.
            if (_running || item == null || !Directory.Exists(item.Folder)) return;
            _running         = true;
            _build.IsEnabled = false;
            _close.IsEnabled = false;
            _log.Clear();
            Write(Lang.T("booklet.log.start"));
            try
            {
                // Write serves as the progress callback, so RunAsync's messages appear in the log
                // as they arrive.
                var result = await BookletAction.RunAsync(item.Folder, Write);
                // The PDF is opened when there is one; otherwise the Word file is opened and the
                // log shows the PDF error.
                var shown  = result.PdfPath ?? result.WordPath;
                Write(result.PdfPath != null ? Lang.T("booklet.log.ready")
                                             : Lang.T("booklet.log.nopdf") + result.PdfError);
                if (shown != null) Process.Start(shown);
            }
            catch (Exception ex)
            {
                Write(Lang.T("booklet.log.failed") + ex.Message);
            }
            // Reached after success and after a caught failure, including a failure of
            // Process.Start, so the buttons always come back.
            _running         = false;
            _build.IsEnabled = true;
            _close.IsEnabled = true;
        }

        private void Write(string line)
        {
            // Invoke waits until the UI thread has appended the line, so lines keep their order.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(new Action<string>(Write), line); return; }
            _log.AppendText(line + Environment.NewLine);
            _log.ScrollToEnd();
        }

        /// <summary>
        /// Folder is the path handed to BookletAction. Text is what the list displays.
        /// </summary>
        private class Item
        {
            public string Folder;
            public string Text;
            public override string ToString() { return Text; }
        }
    }

    /// <summary>
    /// The few lines of theming this window shares with AppSettingsWindow.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Looks up the key on the element first and then in the application's resources. Returns
        /// null when neither has it, and callers then keep their defaults.
        /// </summary>
        public static object Res(FrameworkElement owner, string key)
        {
            var v = owner.TryFindResource(key);
            if (v == null && Application.Current != null)
                v = Application.Current.TryFindResource(key);
            return v;
        }

        /// <summary>
        /// Uses the PrimaryColor brush when the theme has one.
        /// </summary>
        public static TextBlock Title(FrameworkElement owner, string text)
        {
            var t = new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.Bold };
            var c = Res(owner, "PrimaryColor") as Brush;
            if (c != null) t.Foreground = c;
            return t;
        }

        public static TextBlock Hint(FrameworkElement owner, string text)
        {
            var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 6) };
            var c = Res(owner, "TextSecondaryColor") as Brush;
            if (c != null) t.Foreground = c;
            return t;
        }

        /// <summary>
        /// Takes no owner because it looks up no theme resources.
        /// </summary>
        public static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
                                   Margin = new Thickness(0, 12, 0, 4) };
        }
    }
}
