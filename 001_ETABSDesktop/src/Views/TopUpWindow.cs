/*
 * Shows a fixed-width dialog that cannot be resized and that grows in height to fit its content.
 * It holds the current wallet balance, with the money text in parentheses only when that text is
 * non-empty, an offline hint, and a close button. The values are read once, when the window is
 * built.
 */
using System.Windows;
using System.Windows.Controls;
using ETABS.Core.Services;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>The credit: balance as the wallet knows it; payment goes through the market server.</summary>
    public class TopUpWindow : Window
    {
        public TopUpWindow()
        {
            Title = Lang.T("topup.title");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = Lang.Flow;
            // CenterOwner centres the window over its owner only when the caller sets Owner before
            // showing it.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Ui.Title(this, Lang.T("topup.title")));
            stack.Children.Add(Ui.Label(Lang.T("shell.credit") + " " + Wallet.Balance + (Wallet.MoneyText.Length > 0 ? "  (" + Wallet.MoneyText + ")" : "")));
            stack.Children.Add(Ui.Hint(this, Lang.T("topup.offline")));
            // Because IsCancel is set, Escape or a click closes a window shown with ShowDialog,
            // with no click handler needed.
            var close = new Button { Content = Lang.T("common.close"), Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 14, 0, 0), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(close);
            Content = stack;
        }
    }
}
