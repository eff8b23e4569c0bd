/*
 * Shows a blocking dialog that reports the computed ρx and ρy and asks which ρ the user's initial
 * load combinations were written with. Ask runs the dialog on the UI thread and returns the choice
 * as a string: "1.0", "1.2" or "1.3", "skip" to leave the combinations unchanged, or "stop" to end
 * the whole run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    /// <summary>
    /// ضریب نامعینی: وقتی برنامه ρ اولیهٔ ترکیب‌های بار را با اطمینان از فایل شما تشخیص ندهد،
    /// آن را در همین جا از شما می‌پرسد.
    /// </summary>
    public class RhoPauseWindow : Window
    {
        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the dialog closes, so a background run can
        /// wait for the answer; without a WPF application it returns "none" and shows nothing.
        /// </summary>
        public static string Ask(PauseRequest req)
        {
            var app = Application.Current; if (app == null) return "none";
            string answer = "skip";
            app.Dispatcher.Invoke(() => { var w = new RhoPauseWindow(req); w.ShowDialog(); answer = w._answer; });
            return answer;
        }
        /// <summary>
        /// Stays "skip" unless a button changes it, so closing the window from its title bar counts
        /// as skip.
        /// </summary>
        private string _answer = "skip";

        private RhoPauseWindow(PauseRequest req)
        {
            // Invariant culture keeps '.' as the decimal mark in both the shown ρ and the returned
            // answer, whatever the system locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Title = "ضریب نامعینی ρ — brarovel";
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            Background = Theme.B(Theme.Win);
            Ui.FitToScreen(this, 520);
            SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            Topmost = true; ShowInTaskbar = true;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var shell = Application.Current.MainWindow;
            // Owner is set only when the main window is visible and is not this dialog.
            if (shell != null && shell.IsVisible && !ReferenceEquals(shell, this)) Owner = shell;

            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            panel.Children.Add(Ui.H2("ضریب نامعینی (ρ) در ترکیب‌های بار شما"));
            panel.Children.Add(Ui.P("برنامه ضریب نامعینی را برای این ساختمان محاسبه کرد:", 14.5));
            // The "0.0#" format shows one or two decimals, e.g. 1 gives "1.0", 1.25 gives "1.25"
            // and 1.333 gives "1.33".
            panel.Children.Add(new TextBlock
            {
                Text = "ρx = " + req.RhoX.ToString("0.0#", inv) + "      ρy = " + req.RhoY.ToString("0.0#", inv),
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeights.Bold, FontSize = 16, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(Ui.P("برای اعمال آن در ترکیب‌های بار قالب شما، باید بدانیم ضریب زلزله را در ترکیب‌های اولیه با چه ρ ای نوشته‌اید. برنامه نتوانست این را با اطمینان از فایل شما تشخیص دهد.", 14.5));
            if (!string.IsNullOrWhiteSpace(req.Seen))
            {
                panel.Children.Add(Ui.Muted("ضریب زلزله در ترکیب‌های فایل شما:", 12.5));
                panel.Children.Add(new TextBlock
                {
                    Text = req.Seen, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
                    FontSize = 12.5, Foreground = Theme.B(Theme.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
                });
            }
            panel.Children.Add(Ui.P("ρ ای که در ترکیب‌های اولیهٔ خود به کار برده‌اید:", 14.5));
            // Each button returns its value with one decimal, so choosing 1 comes back as "1.0"
            // and matches its caption.
            Func<double, Button> mk = v => Ui.Primary(v.ToString("0.0", inv), () => { _answer = v.ToString("0.0", inv); Close(); });
            panel.Children.Add(Ui.Buttons(mk(1.0), mk(1.2), mk(1.3)));
            panel.Children.Add(Ui.Muted("برنامه فقط ضریب جمله‌های زلزلهٔ طراحی را به نسبت «ρ محاسبه‌شده ÷ ρ اولیه» اصلاح می‌کند؛ نام ترکیب‌ها، بارهای دیگر، ترکیب‌های دریفت و ترکیب‌های Ω0 تغییر نمی‌کنند.", 12.5));
            var manual = Ui.Link("ترکیب‌ها را تغییر نده (خودم اصلاح می‌کنم)", () => { _answer = "skip"; Close(); });
            manual.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(manual);
            // If the user declines the confirmation, the dialog stays open and the answer is
            // unchanged.
            var stop = Ui.Link("توقف کل اجرا", () =>
            {
                if (!Ui.Ask(this, "اجرا متوقف شود؟\n\nمراحل انجام‌شده حفظ می‌شوند و بعداً می‌توانید از ابتدای همین مرحله ادامه دهید.")) return;
                _answer = "stop"; Close();
            });
            stop.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(stop);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Errors from playing the sound are swallowed, so they cannot stop the dialog from
            // showing.
            Loaded += (_, __) => { Activate(); try { System.Media.SystemSounds.Exclamation.Play(); } catch { } };
        }
    }
}
