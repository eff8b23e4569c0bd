/*
 * A modal dialog for the engineer's name, kept in two boxes. It fills both boxes from AppSettings
 * when it opens and writes both back when Save is pressed. Save sets DialogResult to true only
 * after both assignments succeed; if either throws, a message box shows the error and the window
 * stays open. Cancel, by click or Esc, closes without touching AppSettings. Theme resources are
 * optional: when a brush or style is missing, WPF's defaults stay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>
    /// One place to put facts that never change from project to project — for now
    /// the engineer. Set it once; every booklet (and anything else that needs it)
    /// reads it from here, so a project is not asked for it again.
    /// </summary>
    public class AppSettingsWindow : Window
    {
        /// <summary>
        /// Holds the main engineer name. Its text is read only by the Save handler.
        /// </summary>
        private readonly TextBox _fa    = new TextBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
        /// <summary>
        /// Forced left-to-right so Latin text stays in normal order even when Lang.Flow makes the
        /// window right-to-left.
        /// </summary>
        private readonly TextBox _latin = new TextBox { FontSize = 13, Padding = new Thickness(6, 4, 6, 4),
                                                        FlowDirection = FlowDirection.LeftToRight };

        public AppSettingsWindow()
        {
            Title              = Lang.T("xw.b67081a5");
            Width              = 520;
            // The width is fixed and the height follows the content, so each added row makes the
            // window taller.
            SizeToContent      = SizeToContent.Height;
            ResizeMode         = ResizeMode.NoResize;
            FlowDirection      = Lang.Flow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Ui.Res returns null when the key is missing, so the default background stays.
            var canvas = Ui.Res(this, "CanvasBrush") as Brush;
            if (canvas != null) Background = canvas;

            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Ui.Title(this, Lang.T("xw.b67081a5")));
            stack.Children.Add(Ui.Hint (this, Lang.T("appset.hint")));

            stack.Children.Add(Ui.Label(Lang.T("appset.engineer")));
            // The boxes start from the stored values, so pressing Save without editing writes the
            // same values back.
            _fa.Text = AppSettings.EngineerName;
            stack.Children.Add(_fa);
            stack.Children.Add(Ui.Hint(this, Lang.T("appset.engineer.hint")));

            stack.Children.Add(Ui.Label(Lang.T("appset.latin")));
            _latin.Text = AppSettings.EngineerNameLatin;
            stack.Children.Add(_latin);
            stack.Children.Add(Ui.Hint(this, Lang.T("appset.latin.hint")));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
            var save = new Button { Content = Lang.T("common.save"), Padding = new Thickness(22, 8, 22, 8),
                                    FontSize = 13, FontWeight = FontWeights.SemiBold, IsDefault = true };
            save.Click += (_, __) =>
            {
                try
                {
                    // If the second assignment throws, the first one may already be stored.
                    // DialogResult is then never set, so the window stays open.
                    AppSettings.EngineerName      = _fa.Text;
                    AppSettings.EngineerNameLatin = _latin.Text;
                    DialogResult = true;
                }
                catch (Exception ex) { MessageBox.Show(this, Lang.T("appset.failed") + ex.Message, Title); }
            };
            // IsCancel lets Esc close the dialog with a false result.
            var cancel = new Button { Content = Lang.T("common.cancel"), Padding = new Thickness(16, 8, 16, 8),
                                      FontSize = 12.5, Margin = new Thickness(10, 0, 0, 0), IsCancel = true };
            var outline = Ui.Res(this, "OutlineButtonStyle") as Style;
            if (outline != null) cancel.Style = outline;
            row.Children.Add(save);
            row.Children.Add(cancel);
            stack.Children.Add(row);

            Content = stack;
            // Focus is set once the window has loaded, so typing starts in the first box.
            Loaded += (_, __) => _fa.Focus();
        }
    }
}
