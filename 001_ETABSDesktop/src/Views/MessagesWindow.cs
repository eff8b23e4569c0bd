/*
 * Builds a fixed inbox window that shows its title and the "no messages" hint text.
 */
using System.Windows;
using System.Windows.Controls;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>The inbox of messages from the market server.</summary>
    public class MessagesWindow : Window
    {
        public MessagesWindow()
        {
            Title = Lang.T("shell.messages");
            Width = 480;
            Height = 360;
            FlowDirection = Lang.Flow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Ui.Title(this, Lang.T("shell.messages")));
            // The hint is the only content; no messages are loaded here.
            stack.Children.Add(Ui.Hint(this, Lang.T("messages.none")));
            Content = stack;
        }
    }
}
