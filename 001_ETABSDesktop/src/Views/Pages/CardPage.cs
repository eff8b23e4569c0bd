/*
 * Builds a base page that lays out a title, an optional hint, a Top panel for the page's own
 * controls, and a wrapping panel of clickable cards. Subclasses supply cards through SetCards and
 * handle a pick in Open. The host drives keyboard use through Move and OpenSelected. One selected
 * index is shared by painting, keyboard moves and Enter, and SetCards resets it to the first card.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>A page of cards to pick one from: click, or the arrows and Enter.</summary>
    public abstract class CardPage : UserControl
    {
        protected class Card
        {
            /// <summary>
            /// Code is what Open receives. Title falls back to Code when null, and View is filled
            /// in by SetCards.
            /// </summary>
            public string Code, Title, Subtitle;
            public Border View;
        }

        readonly WrapPanel _cards = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        readonly List<Card> _items = new List<Card>();
        /// <summary>
        /// This is an index into _items. After SetCards it is 0, even when there are no cards.
        /// </summary>
        int _selected;

        protected CardPage(string title, string hint)
        {
            FlowDirection = Lang.Flow;
            var stack = new StackPanel();
            stack.Children.Add(Ui.Title(this, title));
            if (!string.IsNullOrWhiteSpace(hint)) stack.Children.Add(Ui.Hint(this, hint));
            Top = new StackPanel();
            stack.Children.Add(Top);
            stack.Children.Add(_cards);
            Content = stack;
        }

        /// <summary>Room above the cards for a page's own controls.</summary>
        protected StackPanel Top { get; private set; }

        protected abstract void Open(string code);

        /// <summary>
        /// Earlier cards and views are dropped. Each caller's Card object gets its View set here,
        /// so the same Card instances should not be shared between pages.
        /// </summary>
        protected void SetCards(IEnumerable<Card> cards)
        {
            _items.Clear();
            _cards.Children.Clear();
            foreach (var c in cards)
            {
                var card = c;
                var body = new StackPanel();
                body.Children.Add(new TextBlock { Text = c.Title ?? c.Code, FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrWhiteSpace(c.Subtitle))
                    body.Children.Add(new TextBlock { Text = c.Subtitle, FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
                c.View = new Border
                {
                    Child = body, Width = 230, MinHeight = 70, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(14, 10, 14, 10),
                    CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                };
                // A click opens that card at once, without moving the keyboard selection.
                c.View.MouseLeftButtonUp += (s, e) => Open(card.Code);
                _items.Add(c);
                _cards.Children.Add(c.View);
            }
            _selected = 0;
            Paint();
        }

        void Paint()
        {
            // Brushes come from the theme resources, with fixed fallbacks when a key is missing,
            // and are read on every repaint.
            var line = Ui.Res(this, "GlassLine") as Brush ?? Brushes.Gray;
            var accent = Ui.Res(this, "AccentColor") as Brush ?? Brushes.SteelBlue;
            var fill = Ui.Res(this, "GlassFill") as Brush ?? Brushes.Transparent;
            for (var i = 0; i < _items.Count; i++)
            {
                _items[i].View.BorderBrush = i == _selected ? accent : line;
                _items[i].View.Background = fill;
            }
        }

        /// <summary>Moves the selection; int.MinValue and int.MaxValue go to the first and last card.</summary>
        public bool Move(int dx)
        {
            if (_items.Count == 0) return false;
            // The sum is taken as a long so a very large dx cannot overflow before clamping. For
            // example, with 3 cards, selection 1 and dx -5, next is -4 and is clamped to 0; dx
            // int.MaxValue goes straight to card 2.
            long next = dx == int.MinValue ? 0 : dx == int.MaxValue ? _items.Count - 1 : (long)_selected + dx;
            _selected = (int)Math.Max(0, Math.Min(_items.Count - 1, next));
            Paint();
            return true;
        }

        public bool OpenSelected()
        {
            // False means there is nothing to open, so the caller can treat the key as unhandled.
            if (_items.Count == 0) return false;
            Open(_items[_selected].Code);
            return true;
        }
    }
}
