/*
 * Builds a small dialog that takes a licence key and asks LicenseService to activate it. When the
 * answer is authorised, the dialog result becomes true. When it is not, the service's reason is
 * shown and the window stays open for another try.
 */
using System.Windows;
using System.Windows.Controls;
using ETABS.Core.Services;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>Register or sign in: the key is asked of the licence service, and only its answer counts.</summary>
    public class LicenseGateWindow : Window
    {
        /// <summary>
        /// The key box stays left-to-right even in right-to-left languages.
        /// </summary>
        readonly TextBox _key = new TextBox { Padding = new Thickness(6, 4, 6, 4), FlowDirection = FlowDirection.LeftToRight };
        readonly TextBlock _answer = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        public LicenseGateWindow()
        {
            Title = Lang.T("license.title");
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            FlowDirection = Lang.Flow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Ui.Title(this, Lang.T("license.title")));
            stack.Children.Add(Ui.Label(Lang.T("license.key")));
            stack.Children.Add(_key);
            var send = new Button { Content = Lang.T("license.send"), Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 14, 0, 0), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };
            send.Click += (s, e) =>
            {
                // Activation runs on the UI thread inside the click handler, so the window waits
                // until the service answers.
                var status = new LicenseService().Activate(_key.Text);
                // When the window was opened with ShowDialog, setting DialogResult closes it and
                // returns true to the caller.
                if (status.IsAuthorized) { DialogResult = true; return; }
                _answer.Text = status.Reason;
            };
            stack.Children.Add(send);
            stack.Children.Add(_answer);
            Content = stack;
        }
    }
}
