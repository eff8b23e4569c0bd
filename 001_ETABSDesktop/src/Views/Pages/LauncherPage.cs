/*
 * Shows the two starting cards, Designer and Nezam, and raises the matching event when one is
 * picked.
 */
using System;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>Designer (the control picker) or Nezam (the review cards).</summary>
    public class LauncherPage : CardPage
    {
        public event EventHandler DesignerChosen;
        public event EventHandler NezamChosen;

        public LauncherPage() : base(Lang.T("launcher.title"), null)
        {
            SetCards(new[]
            {
                new Card { Code = "designer", Title = Lang.T("launcher.designer") },
                new Card { Code = "nezam", Title = Lang.T("launcher.nezam") },
            });
        }

        protected override void Open(string code)
        {
            // Any code other than "nezam" raises DesignerChosen.
            var h = code == "nezam" ? NezamChosen : DesignerChosen;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
