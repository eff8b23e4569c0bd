/*
 * A drop-down menu: a header button toggles a popup whose rows are rebuilt on every opening. The
 * fill callback adds rows through Add, Separator and Item. Each Item row closes the popup before
 * it runs its action. The owning window has to pass keys to HandleKey while the menu is open, so
 * Escape and the arrow keys act on the menu and not on the page behind it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BraroVel.App.Views
{
    /// <summary>
    /// A header button that drops a menu down. The menu is filled anew each time it opens, so its rows
    /// follow the current state (licence, project, running).
    /// </summary>
    public class HeaderMenu
    {
        /// <summary>
        /// Called on every opening with this menu, after the old rows are cleared, so state read
        /// inside it is current each time.
        /// </summary>
        private readonly Action<HeaderMenu> _fill;
        private readonly StackPanel _items = new StackPanel();
        private readonly Popup _popup;

        public Button Button { get; }

        public HeaderMenu(UIElement label, Action<HeaderMenu> fill, double width)
        {
            _fill = fill;
            Button = new Button { Content = label, Style = (Style)Application.Current.FindResource("LinkButtonStyle"), VerticalAlignment = VerticalAlignment.Center };
            // With StaysOpen false, a click outside closes the popup. AllowsTransparency lets the
            // rounded border show without a square backdrop.
            _popup = new Popup
            {
                PlacementTarget = Button, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
                Child = new Border
                {
                    Width = width, Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(6), Child = _items,
                },
            };
            Button.Click += (s, e) => { if (_popup.IsOpen) Close(); else Open(); };
        }

        private void Open()
        {
            // Clearing before the fill keeps rows from piling up across openings.
            _items.Children.Clear();
            _fill(this);
            // Opened only after filling, so the popup is measured with its final rows.
            _popup.IsOpen = true;
        }

        public void Close() { _popup.IsOpen = false; }

        public void Add(UIElement e) { _items.Children.Add(e); }

        public void Separator()
        {
            _items.Children.Add(new Border { Height = 1, Background = Theme.B(Theme.Line), Margin = new Thickness(6, 4, 6, 4) });
        }

        /// <summary>A row: icon, text with a hint under it, and the shortcut; a click closes the menu first.</summary>
        public Button Item(string icon, string text, Action action, string shortcut, string hint, bool enabled)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = icon ?? "", VerticalAlignment = VerticalAlignment.Center });
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(hint)) words.Children.Add(new TextBlock { Text = hint, FontSize = 11.5, Foreground = Theme.B(Theme.Muted), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(words, 1);
            grid.Children.Add(words);
            if (!string.IsNullOrWhiteSpace(shortcut))
            {
                var keys = new TextBlock { Text = shortcut, FontSize = 11.5, Foreground = Theme.B(Theme.Muted), FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(keys, 2);
                grid.Children.Add(keys);
            }
            var row = new Button
            {
                Content = grid, IsEnabled = enabled, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 6, 8, 6), Cursor = Cursors.Hand,
            };
            // The menu closes before the action runs, so it is already gone if the action opens a
            // dialog or changes state. A null action makes the row only close the menu.
            row.Click += (s, e) => { Close(); if (action != null) action(); };
            _items.Children.Add(row);
            return row;
        }

        /// <summary>While open the menu takes the keys: Escape closes it, the arrows move between its rows.</summary>
        public bool HandleKey(Key key)
        {
            // A closed menu returns false so the caller can pass the key on to others.
            if (!_popup.IsOpen) return false;
            if (key == Key.Escape) { Close(); return true; }
            if (key != Key.Down && key != Key.Up) return false;
            // Only enabled Buttons are stepped through. Separators and any non-button element
            // added with Add are skipped.
            var rows = _items.Children.OfType<Button>().Where(b => b.IsEnabled).ToList();
            // With no enabled rows, the arrow key is still consumed.
            if (rows.Count == 0) return true;
            int at = rows.FindIndex(b => b.IsKeyboardFocused);
            // With 4 rows, Down from index 1 gives (1+1)%4 = 2, and Up from 0 gives (0+3)%4 = 3,
            // wrapping to the last row. When nothing has focus (at = -1), Down gives 0, the first
            // row, and Up gives (-1+3+1)%4 = 3, the last. Without the extra 1, Up would land on
            // index 2.
            rows[(at + (key == Key.Down ? 1 : rows.Count - 1) + (at < 0 && key == Key.Up ? 1 : 0)) % rows.Count].Focus();
            return true;
        }
    }
}
