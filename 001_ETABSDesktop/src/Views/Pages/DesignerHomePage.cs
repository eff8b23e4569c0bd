/*
 * Lists the controls and packs whose host key matches the chosen host, filtered by a search box,
 * with a button that raises PluginsRequested. Every keystroke rebuilds the cards, which resets the
 * selection to the first card. Picking a card raises ControlChosen with the manifest Id.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>The controls and packs of one host, with a search box and the way to the plug-ins page.</summary>
    public class DesignerHomePage : CardPage
    {
        readonly string _host;
        readonly TextBox _search = new TextBox { Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 8, 0, 0) };

        public event EventHandler<string> ControlChosen;
        public event EventHandler PluginsRequested;

        public DesignerHomePage(string countryCode, string countryTitle, string hostCode)
            : base(Lang.T("designer.title"), countryTitle)
        {
            // The host is stored as its normalised key so it compares with each manifest's KeyOf
            // result.
            _host = HostModel.KeyOf(hostCode);
            var plugins = new Button { Content = Lang.T("shell.plugins"), Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
            plugins.Click += (s, e) => { var h = PluginsRequested; if (h != null) h(this, EventArgs.Empty); };
            Top.Children.Add(plugins);
            Top.Children.Add(_search);
            _search.TextChanged += (s, e) => List();
            List();
        }

        void List()
        {
            var q = (_search.Text ?? "").Trim();
            // An empty query shows every control for the host. Otherwise the query matches the
            // title ignoring case by current culture, or the Id ignoring case ordinally.
            var shown = ControlRegistry.All.Where(m => HostModel.KeyOf(m.Host) == _host)
                .Where(m => q.Length == 0 || (m.Title ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                         || (m.Id ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // Packs sort before single controls, and within each group the order is what
            // PluginRunner.CompareForFreshness gives.
            shown.Sort((a, b) => a.IsPack != b.IsPack ? (a.IsPack ? -1 : 1) : PluginRunner.CompareForFreshness(a, b));
            // The icon and title are joined and trimmed, so a missing icon leaves no leading
            // space. A null title falls back to the key.
            SetCards(shown.Select(m => new Card { Code = m.Id, Title = (m.Icon + " " + (m.Title ?? m.Key)).Trim(), Subtitle = m.Subtitle }));
        }

        /// <summary>Esc first clears the search; true when it did.</summary>
        public bool EscapeHandled()
        {
            // An empty search returns false so the caller can use Esc for its own purpose;
            // otherwise clearing the text also refreshes the list.
            if (string.IsNullOrEmpty(_search.Text)) return false;
            _search.Text = "";
            return true;
        }

        protected override void Open(string code)
        {
            var h = ControlChosen;
            if (h != null) h(this, code);
        }
    }
}
