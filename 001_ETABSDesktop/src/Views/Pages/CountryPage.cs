/*
 * Shows one card per country from CountryCatalog, ordered by Order and titled through
 * CountryCatalog.Display. A pick raises CountryChosen with the country code.
 */
using System;
using System.Linq;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>The start: the country whose codes the controls follow.</summary>
    public class CountryPage : CardPage
    {
        public event EventHandler<string> CountryChosen;

        public CountryPage() : base(Lang.T("country.title"), Lang.T("country.hint"))
        {
            SetCards(CountryCatalog.All.OrderBy(c => c.Order)
                .Select(c => new Card { Code = c.Code, Title = CountryCatalog.Display(c.Code, c.Title) }));
        }

        protected override void Open(string code)
        {
            var h = CountryChosen;
            // With no subscriber the pick is simply dropped.
            if (h != null) h(this, code);
        }
    }
}
