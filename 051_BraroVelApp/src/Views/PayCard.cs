/*
 * Turns the server's payment text into a UI element. Empty text becomes a muted notice; otherwise
 * a titled, read-only text box sits in a tinted card.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraroVel.App.Views
{
    /// <summary>The card with the payment details the server sends (account, card number, holder), ready to copy.</summary>
    public static class PayCard
    {
        public static UIElement Build(string payInfo)
        {
            if (string.IsNullOrWhiteSpace(payInfo))
                return Ui.Muted("اطلاعات واریز هنوز از سرور نرسیده است.", 12.5);
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = "واریز به", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            // A read-only TextBox is used instead of a TextBlock so the user can select and copy
            // the details. No border and a null background make it look like plain text.
            col.Children.Add(new TextBox { Text = payInfo.Trim(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = null });
            var card = Ui.Card(col, Theme.PriSoft, Theme.Line);
            card.Margin = new Thickness(0, 10, 0, 0);
            return card;
        }
    }
}
