/*
 * Pauses a run while the user carries out shear wall design in ETABS, then reports whether to go
 * on. Ask shows the dialog modally on the UI thread and returns "done" or "stop", or "none" when
 * there is no WPF application. The text depends on the request: SaveAndClose asks the user to save
 * and close ETABS themselves, and an Attempt above 1 warns that no design result was seen yet. On
 * load, the window moves to the lower left of the work area, brings the matching ETABS window
 * forward on the first attempt, and flashes itself and its owner through user32 calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ETABS.Desktop.Platform;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// توقف برای طراحی دیوار برشی: کاربر در ایتبس «طراحی دیوار برشی» را اجرا می‌کند و سپس اتمام را می‌زند.
    /// </summary>
    public class WallDesignPauseWindow : Window
    {
        private readonly PauseRequest _req;
        /// <summary>
        /// Read from the WallDesignHelpUrl app setting and trimmed; a missing key or any
        /// configuration error gives an empty string, which makes ShowHelp fall back to its text
        /// guide.
        /// </summary>
        public static string HelpUrl
        {
            get 
            { 
                try { return (System.Configuration.ConfigurationManager.AppSettings["WallDesignHelpUrl"] ?? "").Trim(); } 
                catch { return ""; }
            }
        }
        /// <summary>
        /// Defaults to done, so closing the window from its title bar is reported the same as
        /// clicking the finish button.
        /// </summary>
        private string _answer = "done";

        public static string Ask(PauseRequest req)
        {
            var app = Application.Current; if (app == null) return "none";
            string answer = "done";
            // Invoke blocks until the dialog closes, which lets a background run wait for the
            // answer.
            app.Dispatcher.Invoke(() => { var w = new WallDesignPauseWindow(req); w.ShowDialog(); answer = w._answer; });
            return answer;
        }

        private WallDesignPauseWindow(PauseRequest req)
        {
            _req = req;
            Title = "طراحی دیوار در ایتبس — brarovel";
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            Background = Theme.B(Theme.Win);
            Ui.FitToScreen(this, 520);
            SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            Topmost = true; ShowInTaskbar = true;
            // Manual placement, because the Loaded handler positions the window itself.
            WindowStartupLocation = WindowStartupLocation.Manual;
            var shell = Application.Current.MainWindow;
            if (shell != null && shell.IsVisible && !ReferenceEquals(shell, this)) Owner = shell;
            // A blank model path shows a fixed label in place of a name.
            var modelName = string.IsNullOrWhiteSpace(req.Model) ? "مدل ۵۰٪" : req.Model;
            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            panel.Children.Add(Ui.H2("نوبت شماست: طراحی دیوار برشی"));
            panel.Children.Add(Ui.P(req.SaveAndClose
                ? "برنامه ایتبس را روی همین مدل باز کرده است. در همان پنجرهٔ ایتبس، طراحی دیوار را اجرا کنید:"
                : "لطفاً در ایتبسی که با نام زیر باز شده است، طراحی دیوار را اجرا کنید:", 14.5));
            panel.Children.Add(new TextBlock { Text = modelName,
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeights.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = "Design  →  Shear Wall Design  →  Start Design/Check",
                FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(Ui.P(req.SaveAndClose
                ? "پس از پایانِ طراحی، Ctrl+S بزنید (ذخیره) و ایتبس را ببندید؛ بعد روی «اتمام طراحی دیوار» کلیک کنید. برنامه مدلِ ذخیره‌شده را دوباره می‌خواند و کار را ادامه می‌دهد."
                : "پس از پایان طراحی، روی «اتمام طراحی دیوار» کلیک کنید. برنامه نتیجه را بررسی و مدل را ذخیره می‌کند و کار را ادامه می‌دهد.", 14.5));
            // One of three notes is shown: a repeat attempt gets the warning, and otherwise the
            // save-and-close or keep-open hint. The pier count is included only when Piers is
            // above zero.
            if (req.Attempt > 1)
                panel.Children.Add(Ui.Note("هنوز نتیجهٔ طراحی دیوار در ایتبس دیده نمی‌شود. اگر طراحی هنوز در حال اجراست، صبر کنید تا به پایان برسد؛ در غیر این صورت، طراحی دیوار را در ایتبس اجرا کنید و سپس دوباره روی «اتمام طراحی دیوار» کلیک کنید.",
                    Theme.Warn, Theme.WarnSoft));
            else if (req.SaveAndClose)
                panel.Children.Add(Ui.Muted("تا وقتی «اتمام» را نزنید، برنامه منتظر می‌ماند. "
                    + (req.Piers > 0 ? ChainRunner.Num(req.Piers) + " دیوار برشی (Pier) در این مدل وجود دارد. " : "")
                    + "ذخیره نکردن یعنی نتیجهٔ طراحی دیوار از دست می‌رود و حکمِ دیوارها قابل اتکا نیست.", 12.5));
            else
                panel.Children.Add(Ui.Muted("ایتبس را نبندید و در مدل تغییری ندهید. "
                    + (req.Piers > 0 ? ChainRunner.Num(req.Piers) + " دیوار برشی (Pier) در این مدل وجود دارد. " : "")
                    + "تا این کار انجام نشود، نتایج دیوارها و نقشه‌های آن‌ها قابل اتکا نیست؛ به همین دلیل برنامه منتظر می‌ماند.", 12.5));

            var done = Ui.Primary("اتمام طراحی دیوار", () => { _answer = "done"; Close(); });
            var help = Ui.Outline("راهنما (ویدیو)", ShowHelp);
            // Reads _req.Model when clicked, so the button can find ETABS again at any time during
            // the pause.
            var show = Ui.Outline("نمایش ایتبس", () => BringEtabs(_req.Model));
            panel.Children.Add(Ui.Buttons(done, help, show));
            var stop = Ui.Link("توقف کل اجرا", () =>
            {
                if (!Ui.Ask(this, "اجرا متوقف شود؟\n\nمراحل انجام‌شده حفظ می‌شوند و بعداً می‌توانید از ابتدای همین مرحله ادامه دهید.")) return;
                _answer = "stop"; Close();
            });
            stop.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(stop);
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Loaded += (_, __) =>
            {
                // Left sits 24 units inside the work area, and Top keeps 24 units above its bottom
                // but never above its top. For example, a bottom of 1040 and a 400-high window
                // give a Top of 616. ActualHeight is known only after layout, which is why this
                // runs on Loaded.
                var wa = SystemParameters.WorkArea; Left = wa.Left + 24; Top = Math.Max(wa.Top, wa.Bottom - ActualHeight - 24);
                // Only the first attempt pulls ETABS forward; repeat attempts leave the window
                // order alone.
                if (_req.Attempt <= 1) BringEtabs(_req.Model);
                Activate(); Flash(this);
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                // The owner is flashed too, so the shell's taskbar entry also draws attention.
                if (Owner != null) Flash(Owner);
            };
        }

        /// <summary>
        /// Opens the help URL through the shell when one is set. If it is empty or starting it
        /// fails, the error is logged and a text guide is shown instead, with step three worded for
        /// the SaveAndClose case.
        /// </summary>
        private void ShowHelp()
        {
            var url = HelpUrl;
            if (url.Length > 0)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); return; }
                catch (Exception ex) { AppLog.Write("help url: " + ex.Message); }
            }
            Ui.Say(this, "طراحی دیوار در ایتبس:\n\n۱. در پنجرهٔ ایتبس، منوی Design > Shear Wall Design > Start Design/Check را اجرا کنید.\n"
                + "۲. صبر کنید تا طراحی تمام شود (رنگ دیوارها تغییر می‌کند).\n"
                + (_req.SaveAndClose ? "۳. Ctrl+S بزنید تا مدل ذخیره شود، ایتبس را ببندید و بعد در همین پنجره روی «اتمام طراحی دیوار» کلیک کنید.\n\n"
                                     : "۳. در همین پنجره روی «اتمام طراحی دیوار» کلیک کنید. ذخیرهٔ مدل را برنامه انجام می‌دهد.\n\n")
                + "ویدیوی آموزشی به‌زودی در همین بخش اضافه می‌شود.");
        }
        /// <summary>
        /// Looks for processes whose name starts with ETABS and that have a main window; errors
        /// while reading one process count as no match. The process whose title contains the model
        /// file name without extension is preferred; otherwise a lone candidate is used. With
        /// several unmatched candidates, or none, nothing happens, and a blank model can only use
        /// the lone-candidate case. A minimized target is restored before it is brought to the
        /// front, and every failure is swallowed.
        /// </summary>
        private static void BringEtabs(string model)
        {
            try
            {
                var stem = string.IsNullOrWhiteSpace(model) ? "" : Path.GetFileNameWithoutExtension(model);
                var procs = System.Diagnostics.Process.GetProcesses()
                    .Where(p => { try { return p.ProcessName.StartsWith("ETABS", StringComparison.OrdinalIgnoreCase) && p.MainWindowHandle != IntPtr.Zero; } catch { return false; } })
                    .ToList();
                var target = procs.FirstOrDefault(p => stem.Length > 0 && (p.MainWindowTitle ?? "").IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? (procs.Count == 1 ? procs[0] : null);
                if (target == null) return;
                if (IsIconic(target.MainWindowHandle)) ShowWindow(target.MainWindowHandle, SW_RESTORE);
                SetForegroundWindow(target.MainWindowHandle);
            }
            catch { }
        }
        /// <summary>
        /// Fills FLASHWINFO with its own size, as FlashWindowEx requires, and this window's handle;
        /// any failure is ignored.
        /// </summary>
        private static void Flash(Window w)
        {
            try { var h = new WindowInteropHelper(w).Handle;
                var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = h, dwFlags = 0x0F, uCount = 0, dwTimeout = 0 };
                FlashWindowEx(ref info); } catch { }
        }

        /// <summary>
        /// The ShowWindow command BringEtabs uses to restore a minimized ETABS window.
        /// </summary>
        private const int SW_RESTORE = 9;
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
        /// <summary>
        /// Sequential layout keeps the field order that the native FlashWindowEx call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout; }
    }
}
