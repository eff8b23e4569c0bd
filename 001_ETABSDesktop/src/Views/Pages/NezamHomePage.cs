/*
 * Shows one card for every registered control, with no host filter, in the order
 * PluginRunner.CompareForFreshness gives. A pick raises ControlChosen with the manifest Id.
 */
using System;
using System.Linq;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>One card per control, for the review of a finished model.</summary>
    public class NezamHomePage : CardPage
    {
        public event EventHandler<string> ControlChosen;

        public NezamHomePage() : base(Lang.T("nezam.title"), null)
        {
            var all = ControlRegistry.All.ToList();
            // Unlike the designer page, packs are not moved to the front here.
            all.Sort(PluginRunner.CompareForFreshness);
            SetCards(all.Select(m => new Card { Code = m.Id, Title = (m.Icon + " " + (m.Title ?? m.Key)).Trim(), Subtitle = m.Subtitle }));
        }

        protected override void Open(string code)
        {
            var h = ControlChosen;
            if (h != null) h(this, code);
        }
    }
}
