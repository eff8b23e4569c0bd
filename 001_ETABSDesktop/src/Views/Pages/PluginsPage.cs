/*
 * Builds a page that lists the plug-ins that are not built in, sorted by title, then every load
 * error the registry holds, then the plug-in folder path, and ends with a back button that raises
 * BackRequested. The content is read from ControlRegistry and Lang only once, when the page is
 * constructed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Pages
{
    /// <summary>The installed plug-ins, those that did not load and why, and the plug-in folder.</summary>
    public class PluginsPage : UserControl
    {
        public event EventHandler BackRequested;

        public PluginsPage(string countryCode, string countryTitle, string hostCode)
        {
            FlowDirection = Lang.Flow;
            var stack = new StackPanel();
            stack.Children.Add(Ui.Title(this, Lang.T("shell.plugins")));
            stack.Children.Add(Ui.Hint(this, ControlRegistry.PluginsFolder));
            // Each line shows Title, or Key when Title is null, followed by Id and a version part
            // only when Version is non-null; for example "• Beams   (beams 1.2)".
            foreach (var m in ControlRegistry.All.Where(x => !x.IsBuiltIn).OrderBy(x => x.Title))
                stack.Children.Add(new TextBlock { Text = "• " + (m.Title ?? m.Key) + "   (" + m.Id + (m.Version == null ? "" : " " + m.Version) + ")", Margin = new Thickness(0, 2, 0, 2) });
            foreach (var e in ControlRegistry.Errors)
                stack.Children.Add(new TextBlock { Text = "✖ " + e, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res(this, "ErrorColor") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.IndianRed });
            var back = new Button { Content = Lang.T("shell.back.controls"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // The handler is copied to a local before the null check, so an unsubscribe that lands
            // between the check and the call cannot trigger a null invocation.
            back.Click += (s, e) => { var h = BackRequested; if (h != null) h(this, EventArgs.Empty); };
            stack.Children.Add(back);
            Content = stack;
        }
    }
}
