/*
 * Builds a scrollable page that lists single controls, grouped under chain-step headings, and lets
 * the user pick one to open. Every rebuild goes through one filter closure. It walks each chain
 * step's pack, turns each eligible control into a clickable tile, and records each tile's card so
 * Paint can highlight the current choice. The chosen manifest stays in a field that survives
 * rebuilds. A single click selects a tile, while a double click or the Next button hands the
 * choice and the model path to the shell. Without a choice, Next shows an inline error instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BraroVel.App.Services;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    /// <summary>
    /// جریان «یک کنترل»: انتخاب یک کنترل از فهرست کنترل‌های پک‌ها.
    /// پس از انتخاب، صفحهٔ بعدی فرم همان کنترل را باز می‌کند.
    /// </summary>
    public class ControlPickPage : ScrollViewer
    {
        private readonly ShellWindow _shell;
        private readonly string _model;
        /// <summary>
        /// The selected manifest. It is not cleared when the list is rebuilt, so a choice stays
        /// valid even after the search text hides its tile.
        /// </summary>
        private ControlManifest _choice;
        /// <summary>
        /// Maps each tile's manifest to its card border so Paint can recolor it. It is emptied and
        /// refilled on every filter pass.
        /// </summary>
        private readonly Dictionary<ControlManifest, Border> _cards = new Dictionary<ControlManifest, Border>();
        /// <summary>
        /// Pairs each tile button with the same "title key id" text that the filter matches
        /// against. It is cleared together with the tiles on each pass.
        /// </summary>
        private readonly List<Tuple<string, Button>> _tileButtons = new List<Tuple<string, Button>>();
        /// <summary>
        /// Inline validation message. Next shows it when nothing is selected, and Paint hides it
        /// again on any repaint.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Theme.Hex("#B3261E")),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0)
        };

        /// <summary>
        /// fromHome only decides where the back button goes: the drawing page when true, otherwise
        /// the task page for the same model.
        /// </summary>
        public ControlPickPage(ShellWindow shell, string model, bool fromHome = false)
        {
            _shell = shell;
            _model = model;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            var panel = new StackPanel
            {
                Margin = new Thickness(36, 28, 36, 28),
                MaxWidth = 820,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            panel.Children.Add(Ui.H1("کدام کنترل؟"));
            panel.Children.Add(Ui.Muted("مدل: " + Path.GetFileName(model) +
                ". صفحهٔ بعد فرم همان کنترل است؛ تنظیمی که آنجا انجام دهید برای اجراهای " +
                "بعدی و برای پک\u200Cها نیز حفظ می\u200Cشود.", 13.5));

            // دامنهٔ فهرست: همه / فولادی / بتنی.
            _shell.SelectedIsSteel = false;
            var scope = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
            var scopeAll = new RadioButton
            {
                Content = "همه کنترل\u200cها",
                GroupName = "ctrlmat",
                Margin = new Thickness(0, 0, 14, 0),
                FontWeight = FontWeights.SemiBold
            };
            // Concrete is checked from the start, matching the SelectedIsSteel reset above. The
            // Checked handlers are attached later, so this initial state raises no event.
            var scopeConcrete = new RadioButton
            {
                Content = "🧱 سازه بتنی",
                GroupName = "ctrlmat",
                IsChecked = true,
                Margin = new Thickness(0, 0, 14, 0),
                FontWeight = FontWeights.SemiBold
            };
            var steelLabel = new TextBlock { FontWeight = FontWeights.SemiBold };
            steelLabel.Inlines.Add(new Run("🏗️ سازه فولادی"));
            steelLabel.Inlines.Add(new Run(" (آزمایشی)")
            {
                FontWeight = FontWeights.Normal,
                FontSize = 11.5,
                Foreground = Theme.B(Theme.Warn)
            });
            var scopeSteel = new RadioButton { Content = steelLabel, GroupName = "ctrlmat", IsChecked = false };

            var searchBox = new TextBox
            {
                FontSize = 13.5,
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 6, 0, 6)
            };
            var placeholder = new TextBlock
            {
                Text = "🔎 جستجو بین کنترل\u200Cها (مثلاً: دریفت، PMM، SCWB، پیچش، خیز، برش چشمه، دیوار برشی…)",
                Foreground = Theme.B(Theme.Muted),
                FontSize = 12.5,
                Margin = new Thickness(0, 6, 0, 3)
            };

            var sectionsHost = new StackPanel();
            // Rebuilds the whole list from scratch. It clears the section panel, the tile-button
            // list and the card map, refills them from the packs, and then calls Paint so the
            // still-selected card is highlighted again.
            Action applyFilter = () =>
            {
                var q = (searchBox.Text ?? "").Trim();
                // Both flags are set inside the closure itself, so each pass takes the non-booklet
                // steps from ChainStep.All and leaves the steel-only blocks below unentered,
                // whichever scope button is checked.
                bool wantConcrete = true;
                bool wantSteel = false;
                sectionsHost.Children.Clear();
                _tileButtons.Clear();
                _cards.Clear();

                // Tracks control ids already tiled, ignoring case. If the same id appears in the
                // packs of two steps, it gets a tile only under the first step's heading.
                var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var steps = new List<ChainStep>();
                if (wantSteel) steps.AddRange(ChainStep.SteelAll.Where(s => !s.IsBooklet));
                if (wantConcrete) steps.AddRange(ChainStep.All.Where(s => !s.IsBooklet));

                foreach (var stp in steps)
                {
                    var pack = shell.Settings.Pack(stp.PackId);
                    // Steps whose pack or step list is missing are skipped silently, without a
                    // heading.
                    if (pack == null || pack.Pack == null || pack.Pack.Steps == null) continue;
                    var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var step in pack.Pack.Steps)
                    {
                        if (step == null || string.IsNullOrWhiteSpace(step.ControlId)) continue;
                        // The order of these checks matters. Ids in NotAlone are dropped before
                        // being added to shown, and an id is marked as shown before the registry
                        // lookup, so an id that fails the lookup is not retried under a later
                        // step.
                        if (NotAlone.Contains(step.ControlId)) continue;
                        if (!shown.Add(step.ControlId)) continue;
                        ControlManifest m;
                        if (!ControlRegistry.TryGetById(step.ControlId, out m) || m == null || m.IsPack)
                            continue;
                        // The search matches a case-insensitive substring of title, key and id
                        // joined by spaces. For example, "pmm" keeps any control whose key
                        // contains "PMM", and an empty query keeps everything.
                        var title = m.Title + " " + m.Key + " " + m.Id;
                        if (q.Length > 0 && title.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        grid.Children.Add(Tile(m));
                    }
                    // A step whose controls were all filtered out gets no heading, so empty
                    // sections never appear.
                    if (grid.Children.Count == 0) continue;
                    sectionsHost.Children.Add(new TextBlock
                    {
                        Text = stp.Short,
                        FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Theme.B(Theme.Muted),
                        Margin = new Thickness(0, 14, 0, 6)
                    });
                    sectionsHost.Children.Add(grid);
                }

                if (wantSteel)
                {
                    // A fixed list of extra steel tools. Unlike the pack loop, these tiles also
                    // accept manifests marked IsPack, and they appear under their own heading.
                    var steelIds = new[] { "eldafen.steel.sectionbuilder", "eldafen.steel.storyloader", "eldafen.steel.industrial" };
                    var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var id in steelIds)
                    {
                        if (!shown.Add(id))
                            continue;
                        ControlManifest m;
                        if (!ControlRegistry.TryGetById(id, out m) || m == null)
                            continue;
                        var title = m.Title + " " + m.Key + " " + m.Id;
                        if (q.Length > 0 && title.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        grid.Children.Add(Tile(m));
                    }
                    if (grid.Children.Count > 0)
                    {
                        sectionsHost.Children.Add(new TextBlock
                        {
                            Text = "⚡ ابزارهای سریع فولادی و سوله/خرپا (جدید)",
                            FontSize = 12.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Theme.B(Theme.Pri),
                            Margin = new Thickness(0, 14, 0, 6)
                        });
                        sectionsHost.Children.Add(grid);
                    }
                }
                Paint();
            };
            // The "all" button only re-runs the filter and leaves SelectedIsSteel as it is. The
            // concrete and steel buttons set that shared shell flag before rebuilding.
            scopeAll.Checked += (a, b) => applyFilter();
            scopeConcrete.Checked += (a, b) =>
            {
                _shell.SelectedIsSteel = false;
                applyFilter();
            };
            scopeSteel.Checked += (a, b) =>
            {
                _shell.SelectedIsSteel = true;
                applyFilter();
            };
            // The list is rebuilt on every keystroke.
            searchBox.TextChanged += (a, b) => applyFilter();

            panel.Children.Add(placeholder);
            panel.Children.Add(searchBox);
            panel.Children.Add(sectionsHost);
            // First build. It runs before _error is added to the panel, and that is fine because
            // Paint only changes the error's visibility.
            applyFilter();

            panel.Children.Add(_error);

            panel.Children.Add(Ui.Footer(Ui.Outline("→ بازگشت", () =>
            {
                if (fromHome)
                    _shell.ShowDrawing();
                else
                    _shell.ShowTask(_model);
            }),
                Ui.Primary("بعدی", Next)));
            Content = panel;
        }

        private UIElement Tile(ControlManifest m)
        {
            var title = new TextBlock
            {
                Text = Clean(m.Title ?? m.Key),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5
            };
            var card = Ui.Card(title);
            card.BorderThickness = new Thickness(1.5);
            card.Margin = new Thickness(0);
            card.Padding = new Thickness(12, 10, 12, 10);
            card.MinHeight = 54;
            // Registers the card under its manifest for Paint. Because the map is keyed by
            // manifest, if the same manifest were tiled twice, only the last card would be
            // recolored.
            _cards[m] = card;
            var btn = new Button
            {
                Content = card,
                Style = (Style)Application.Current.FindResource("LinkButtonStyle"),
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // Gives the button the cleaned title as its accessible name, since its content is a
            // card rather than text.
            AutomationProperties.SetName(btn, title.Text);
            btn.Click += (a, b) =>
            {
                _choice = m;
                Paint();
            };
            // A double click also raises Click first, so the tile is selected and painted before
            // Next navigates.
            btn.MouseDoubleClick += (a, b) =>
            {
                _choice = m;
                Next();
            };
            _tileButtons.Add(Tuple.Create(m.Title + " " + m.Key + " " + m.Id, btn));
            return btn;
        }

        private static string Clean(string title)
        {
            var t = (title ?? "").Trim();
            // Drops a leading "کنترل " prefix, which is six characters including the space. For
            // example, "کنترل دریفت" becomes "دریفت", and a null title becomes an empty string.
            if (t.StartsWith("کنترل ", StringComparison.Ordinal)) t = t.Substring(6).Trim();
            return t;
        }

        private void Paint()
        {
            foreach (var kv in _cards)
            {
                // Selection is compared by reference, so a rebuilt card is highlighted only when
                // the registry returns the same manifest object that was stored in _choice.
                bool sel = ReferenceEquals(kv.Key, _choice);
                kv.Value.BorderBrush = Theme.B(sel ? Theme.Pri : Theme.Line);
                kv.Value.Background = Theme.B(sel ? Theme.PriSoft : Theme.Win);
            }
            _error.Visibility = Visibility.Collapsed;
        }

        private void Next()
        {
            // With nothing chosen, Next shows the error and stays on the page. Otherwise it passes
            // the manifest and model path to the shell.
            if (_choice == null)
            {
                _error.Text = "یک کنترل را انتخاب کنید.";
                _error.Visibility = Visibility.Visible;
                return;
            }
            _shell.ShowSingleControl(_choice, _model);
        }

        /// <summary>
        /// کنترل‌هایی که در فهرست تک‌کنترل نمایش داده نمی‌شوند.
        /// </summary>
        private static readonly HashSet<string> NotAlone =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "eldafen.automodel" };
    }
}
