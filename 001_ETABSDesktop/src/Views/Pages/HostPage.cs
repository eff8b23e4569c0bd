/*
 * Shows one card per host program: "etabs" always comes first, followed by each other host key
 * named by a registered control. A pick raises HostChosen with that key.
 */
using System;
using System.Linq;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>The program the controls work in (ETABS first), among the hosts the country's controls name.</summary>
    public class HostPage : CardPage
    {
        public event EventHandler<string> HostChosen;

        public HostPage(string countryCode, string countryTitle) : base(Lang.T("host.title"), countryTitle)
        {
            // Distinct keeps the first occurrence, ignoring case, so "etabs" stays first even when
            // manifests also name it.
            var hosts = new[] { "etabs" }.Concat(ControlRegistry.All.Select(m => HostModel.KeyOf(m.Host)))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            SetCards(hosts.Select(h => new Card { Code = h, Title = HostModel.ModelDisplayOf(h) }));
        }

        protected override void Open(string code)
        {
            var h = HostChosen;
            if (h != null) h(this, code);
        }
    }
}
