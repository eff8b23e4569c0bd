/*
 * Builds a centered registration form with name, mobile and optional email fields. On submit it
 * normalizes and checks the input, then sends a registration request through the license service.
 * A successful reply yields a license. Blank fields in that license are filled in, then it is
 * saved, handed to the shell window, and the shell switches to its drawing view. Any failure,
 * whether a rejected reply or an exception, shows a message under the fields and leaves the user
 * on the form. The submit button is disabled while the request runs and restored afterwards.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BraroVel.App.Services;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;

namespace BraroVel.App.Views
{
    // Free/basic registration: name + phone (+optional email).
    public class RegisterPage : Grid
    {
        private readonly ShellWindow _shell;
        private readonly TextBox _name = new TextBox();
        /// <summary>
        /// The phone box is forced left-to-right so digits show in entry order inside a
        /// right-to-left layout.
        /// </summary>
        private readonly TextBox _phone = new TextBox
        {
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Center,
        };
        private readonly TextBox _email = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Starts collapsed; Show makes it visible, and Go collapses it again once input passes the
        /// checks and the request starts.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Theme.Hex("#B3261E")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        /// <summary>
        /// Assigned in the constructor; Go disables it and changes its caption while a request is
        /// pending.
        /// </summary>
        private readonly Button _go;

        public RegisterPage(ShellWindow shell)
        {
            _shell = shell;
            Background = Theme.B(Theme.Win);

            var card = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            card.Children.Add(new Border
            {
                Width = 58, Height = 58, CornerRadius = new CornerRadius(14),
                Background = Theme.B(Theme.Pri), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock { Text = "EP", Foreground = Brushes.White, FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight },
            });
            var hdr = Ui.H1("خوش آمدید");
            hdr.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(hdr);
            var sub = Ui.Muted("برای شروع با پلن پایه (رایگان)، نام و شمارهٔ موبایلتان را وارد کنید.", 14);
            sub.TextAlignment = TextAlignment.Center;
            sub.Margin = new Thickness(0, 0, 0, 18);
            card.Children.Add(sub);

            card.Children.Add(Label("نام و نام خانوادگی"));
            card.Children.Add(_name);
            card.Children.Add(Label("شمارهٔ موبایل"));
            card.Children.Add(_phone);
            card.Children.Add(Label("ایمیل (اختیاری؛ برای زمانی که دستگاه را تغییر دهید)"));
            card.Children.Add(_email);
            card.Children.Add(_error);

            _go = Ui.Primary("ثبت\u200Cنام و ورود", Go);
            _go.Margin = new Thickness(0, 16, 0, 0);
            _go.Padding = new Thickness(20, 12, 20, 12);
            _go.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.Children.Add(_go);

            // When the license service reports no connection, a note is added below the button;
            // submitting still works the same way.
            if (!AppServices.License.IsConnected)
            {
                var note = Ui.Muted("نسخهٔ آزمایشی: برنامه هنوز به سرور متصل نیست؛ ثبت\u200Cنام فقط روی همین دستگاه انجام می\u200Cشود.", 11.5);
                note.TextAlignment = TextAlignment.Center;
                note.Margin = new Thickness(0, 14, 0, 0);
                card.Children.Add(note);
            }

            Children.Add(card);
            // Focus is set on Loaded because the box cannot take focus before it is in the visual
            // tree.
            Loaded += (s, e) => _name.Focus();
            // Enter in the phone box submits like the button; Enter in the other boxes has no
            // handler here.
            _phone.KeyDown += (s, e) => { if (e.Key == Key.Return) Go(); };
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 10, 0, 4) };
        }

        /// <summary>
        /// async void so it can serve as the button's action; exceptions after the checks are
        /// caught inside rather than left to escape.
        /// </summary>
        private async void Go()
        {
            string name = (_name.Text ?? "").Trim();
            // Digits are normalized first, then spaces and hyphens are removed, so "0912-345 6789"
            // becomes "09123456789".
            string phone = PluginForm.NormalizeDigitsOnly(_phone.Text ?? "").Replace(" ", "").Replace("-", "");
            // Country-code forms are rewritten to a leading zero: "+989123456789" and the
            // 12-character "989123456789" both become "09123456789".
            if (phone.StartsWith("+98")) phone = "0" + phone.Substring(3);
            if (phone.StartsWith("98") && phone.Length == 12) phone = "0" + phone.Substring(2);
            string email = (_email.Text ?? "").Trim();

            if (name.Length < 3) { Show("نام خود را وارد کنید."); return; }
            // After normalization the number must be exactly 11 digits starting with 09.
            if (!Regex.IsMatch(phone, @"^09\d{9}$")) { Show("شمارهٔ موبایل باید ۱۱ رقم باشد و با ۰۹ شروع شود."); return; }
            // Empty email passes; otherwise it needs one @ and a dot in the part after it, with no
            // spaces.
            if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            { Show("ایمیل معتبر نیست. اگر تمایل ندارید، این کادر را خالی بگذارید."); return; }

            _go.IsEnabled = false;
            _go.Content = "در حال ثبت\u200Cنام…";
            _error.Visibility = Visibility.Collapsed;
            try
            {
                var svc = AppServices.License;
                var result = await svc.RegisterAsync(new RegistrationRequest
                {
                    InstallId = AppPaths.InstallId,
                    Hwid = SafeHwid(),
                    DeviceId = await System.Threading.Tasks.Task.Run(() => BraroVel.App.Services.DeviceId.Value),
                    FullName = name,
                    Phone = phone,
                    Email = email,
                    MachineName = Environment.MachineName,
                    OsVersion = Environment.OSVersion.VersionString,
                    AppVersion = "5.9.2.13",
                });

                // A null reply, a not-ok flag and a missing license all count as failure; the
                // reply's message is shown when it has one, otherwise a generic connection
                // message.
                if (result == null || !result.Ok || result.License == null)
                {
                    Show(result != null && !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message
                        : "ثبت\u200Cنام انجام نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.");
                    return;
                }

                // A blank install id and an unset issue time are filled locally before saving, so
                // the stored license has both.
                if (string.IsNullOrWhiteSpace(result.License.InstallId)) result.License.InstallId = AppPaths.InstallId;
                if (result.License.IssuedAtUtc == default(DateTime)) result.License.IssuedAtUtc = DateTime.UtcNow;
                LicenseStore.Save(result.License);
                _shell.SetLicense(result.License);
                _shell.ShowDrawing();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the user sees only the generic message.
                AppLog.Write("register: " + ex);
                Show("ثبت\u200Cنام انجام نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.");
            }
            finally
            {
                // Also runs after the early return for a failed reply, so the button is restored
                // on every path once the request has started.
                _go.IsEnabled = true;
                _go.Content = "ثبت\u200Cنام و ورود";
            }
        }

        private static string SafeHwid()
        {
            // Any exception reading the hardware id yields an empty string, so registration goes
            // ahead without it.
            try { return Identity.Hwid; } catch { return ""; }
        }

        private void Show(string text)
        {
            _error.Text = text;
            _error.Visibility = Visibility.Visible;
        }
    }
}
