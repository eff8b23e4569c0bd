/*
 * Checks that the required CSI programs can be found before a run, and lets the user set their
 * paths when they can't. Ready resolves ETABS and/or SAFE as asked and reports the first one
 * missing. It then offers to set the paths, opens CsiPathsWindow.Edit, and resolves again after
 * every save. Edit builds a modal window of four path rows. Only its Save button writes through
 * ProgramPaths.Save, and its return value tells Ready whether a retry makes sense.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ETABS.Core.Services;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>Before a run: ETABS and SAFE are found, or their paths are asked for.</summary>
    public static class CsiGate
    {
        public static bool Ready(Window owner, bool needsEtabs, bool needsSafe)
        {
            // Each pass resolves from scratch, so newly saved paths are checked again. The loop
            // ends only when nothing is missing or when the user declines either dialog.
            while (true)
            {
                var etabs = needsEtabs ? CsiInstall.ResolveEtabs() : null;
                var safe = needsSafe ? CsiInstall.ResolveSafe() : null;
                // ETABS is tested first, so if both programs are missing only the ETABS problem is
                // shown. A resolver's own Problem text wins over the fallback message, and a
                // program that isn't needed stays null and is skipped.
                var problem = etabs != null && string.IsNullOrWhiteSpace(etabs.Path) ? etabs.Problem ?? "ایتبس پیدا نشد."
                    : safe != null && string.IsNullOrWhiteSpace(safe.Path) ? safe.Problem ?? "SAFE پیدا نشد." : null;
                if (problem == null) return true;
                // Because of short-circuiting, the paths window opens only when the offer is
                // accepted. Returning false means the run should not go ahead.
                if (!MessageWindow.Offer(owner, problem, "تعیین مسیر…", "انصراف") || !CsiPathsWindow.Edit(owner)) return false;
            }
        }
    }

    /// <summary>The paths of ETABS, SAFE and Delta, and the Delta server's address.</summary>
    public static class CsiPathsWindow
    {
        public static bool Edit(Window owner)
        {
            // A hidden owner is not used as Owner. The window then has no owner and centres
            // without one.
            var w = new Window
            {
                Title = "مسیر ایتبس، SAFE و دلتا", Width = 560, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                FlowDirection = CodeProfile.Current.Flow, FontFamily = Theme.Font, Background = Theme.B(Theme.Win),
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner != null && owner.IsVisible ? owner : null,
            };
            var col = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
            TextBox etabs = Row(col, "ETABS.exe", ProgramPaths.Etabs, "ETABS.exe|ETABS.exe|*.exe|*.exe");
            TextBox safe = Row(col, "SAFE.exe", ProgramPaths.Safe, "SAFE.exe|SAFE.exe|*.exe|*.exe");
            TextBox delta = Row(col, "پوشهٔ دلتا (deltaexport.exe)", ProgramPaths.Delta, "deltaexport.exe|deltaexport.exe");
            TextBox server = Row(col, "آدرس سرور دلتا", ProgramPaths.DeltaServer, null);
            // Only the Save button sets this. Cancel or the title-bar close leaves it false, so
            // Ready stops instead of retrying unchanged paths.
            bool saved = false;
            col.Children.Add(Ui.Buttons(
                Ui.Primary("ذخیره", () => { ProgramPaths.Save(etabs.Text, safe.Text, delta.Text, server.Text); saved = true; w.Close(); }),
                Ui.Outline("انصراف", () => w.Close())));
            w.Content = col;
            // ShowDialog blocks until the window closes, so saved holds its final value when it is
            // returned.
            w.ShowDialog();
            return saved;
        }

        /// <summary>
        /// Adds a caption and a text box to the column. A non-null filter also adds a browse button
        /// that writes the chosen file into the box; a null filter, as for the server address,
        /// gives a plain box.
        /// </summary>
        private static TextBox Row(Panel col, string title, string value, string filter)
        {
            col.Children.Add(new TextBlock { Text = title, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 8, 0, 4) });
            var box = new TextBox { Text = value ?? "", FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(6, 4, 6, 4) };
            var dock = new DockPanel();
            if (filter != null)
            {
                var browse = Ui.Outline("…", () =>
                {
                    var dlg = new OpenFileDialog { Filter = filter };
                    if (dlg.ShowDialog() == true) box.Text = dlg.FileName;
                });
                DockPanel.SetDock(browse, Dock.Right);
                dock.Children.Add(browse);
            }
            // The box is added last so the DockPanel's last-child fill stretches it across the
            // width the button leaves.
            dock.Children.Add(box);
            col.Children.Add(dock);
            return box;
        }
    }
}
