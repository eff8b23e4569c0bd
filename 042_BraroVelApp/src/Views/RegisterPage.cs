/*
 * Builds a registration screen that collects a name, a mobile number and an optional email, then
 * registers the device with the license service. Pressing Enter in the phone box or clicking the
 * button runs Go, which checks the name and normalizes the phone according to CodeProfile.Current:
 * Canadian, Indian, or otherwise an 11-digit number starting with 09. It then checks the email,
 * builds a RegistrationRequest and awaits RegisterAsync. On success the license is saved and
 * handed to the shell, which switches to the drawing view. Errors appear in a single shared
 * message line through Show.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ETABS.Core.Services;
using BraroVel.App.Services;
using ETABS.Desktop.Platform;
using System.Collections.Generic;

namespace BraroVel.App.Views
{
    /// <summary>
    /// Quick registration: نام + شمارهٔ موبایل + دستگاه، ایمیل اختیاری.
    /// </summary>
    public class RegisterPage : Grid
    {
        /// <summary>
        /// Area codes that TryNormalizeCanadianPhone accepts after the NANP shape test; ordinal
        /// comparison is enough because every entry is a three-digit string.
        /// </summary>
        private static readonly HashSet<string> CanadianAreaCodes = new HashSet<string>(StringComparer.Ordinal)
        {
              "226","249","289","343","365","382","416","437","519","548","613","647","683","705","742","753","807","905","942",
              "263","354","367","418","438","450","468","514","579","581","819","873",
              "236","250","604","672","778",
              "368","403","587","780","825",
              "204","431",
              "584",
              "306","474","639","782",
              "902","428","506","709","879",
              "867",
              "600","622","633","644","655","677","688"
        };

        private readonly ShellWindow _shell;
        private readonly Button _go;
        private readonly TextBox _name = new TextBox();
        // LTR island so "+1"/"+91"/"0" digit order survives RTL UI.
        private readonly TextBox _phone = new TextBox { FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Center };
        private readonly TextBox _email = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Shared error line, hidden until Show makes it visible; Go collapses it again before each
        /// registration attempt.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Theme.Hex("#B3261E")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };

        public RegisterPage(ShellWindow shell)
        {
            _shell = shell;
            Background = Theme.B(Theme.Win);

            var card = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            card.Children.Add(new Border
            {
                Width = 58, Height = 58, CornerRadius = new CornerRadius(14),
                Background = Theme.B(Theme.Pri), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock
                {
                    Text = "EP", Foreground = System.Windows.Media.Brushes.White, FontSize = 22, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight
                }
            });
            var registerHeadline = Ui.H1("خوش آمدید");
            registerHeadline.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(registerHeadline);
            var subtitle = Ui.Muted("برای شروع با پلن پایه (رایگان)، نام و شمارهٔ موبایلتان را وارد کنید.", 14);
            subtitle.TextAlignment = TextAlignment.Center;
            subtitle.Margin = new Thickness(0, 0, 0, 18);
            card.Children.Add(subtitle);

            card.Children.Add(Label("نام و نام خانوادگی"));
            card.Children.Add(_name);
            card.Children.Add(Label("شمارهٔ موبایل"));
            card.Children.Add(_phone);
            card.Children.Add(Label("ایمیل (اختیاری؛ برای زمانی که دستگاه را تغییر دهید)"));
            card.Children.Add(_email);
            card.Children.Add(_error);

            _go = Ui.Primary("ثبت‌نام و ورود", Go);
            _go.Margin = new Thickness(0, 16, 0, 0);
            _go.Padding = new Thickness(20, 12, 20, 12);
            _go.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.Children.Add(_go);

            // Checked once at construction, so the local-only notice reflects the connection state
            // when the page was built and is not updated afterwards.
            if (!AppServices.License.IsConnected)
            {
                var localOnly = Ui.Muted("نسخهٔ آزمایشی: برنامه هنوز به سرور متصل نیست؛ ثبت‌نام فقط روی همین دستگاه انجام می‌شود.", 11.5);
                localOnly.TextAlignment = TextAlignment.Center;
                localOnly.Margin = new Thickness(0, 14, 0, 0);
                card.Children.Add(localOnly);
            }

            Children.Add(card);

            // Focus goes to the name box on load, and Enter in the phone box submits the same way
            // the button does.
            Loaded += (s, e) => _name.Focus();
            _phone.KeyDown += (s, e) => { if (e.Key == Key.Return) Go(); };
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 10, 0, 4) };
        }

        /// <summary>
        /// Example: "+1 (416) 555-0199" becomes "14165550199", which has 11 digits with a leading 1
        /// and is trimmed to "4165550199"; it fits the pattern, 416 is in the set, and the result
        /// is "+14165550199". Any failed step returns false with normalized left null.
        /// </summary>
        private static bool TryNormalizeCanadianPhone(string raw, out string normalized)
        {
            normalized = null;
            var s = PluginForm.NormalizeDigitsOnly(raw ?? "");
            // Strips every remaining non-digit, so spaces, dashes, parentheses and the plus sign
            // are dropped before the length checks.
            s = Regex.Replace(s, @"\D", "");

            if (s.Length == 11 && s.StartsWith("1", StringComparison.Ordinal))
                s = s.Substring(1);

            if (s.Length != 10)
                return false;

            // The first digit of the area code and of the exchange must each be 2–9, and the total
            // must be exactly ten digits.
            if (!Regex.IsMatch(s, @"^[2-9]\d{2}[2-9]\d{6}$"))
                return false;

            // The NANP pattern alone doesn't restrict area codes to Canada,
            // so check that the area code is actually assigned to Canada.
            var areaCode = s.Substring(0, 3);
            if (!CanadianAreaCodes.Contains(areaCode))
                return false;

            normalized = "+1" + s;
            return true;
        }

        /// <summary>
        /// Example: "+91 98765 43210" becomes "919876543210", which has 12 digits starting with 91
        /// and is cut to "9876543210"; it starts with 9, so the result is "+919876543210".
        /// Ten-digit input is kept as is; any other length, or 12 digits not starting with 91,
        /// returns false.
        /// </summary>
        private static bool TryNormalizeIndianPhone(string raw, out string normalized)
        {
            normalized = null;
            var s = PluginForm.NormalizeDigitsOnly((raw ?? "").Trim());
            s = Regex.Replace(s, @"\D", "");

            if (s.Length == 12 && s.StartsWith("91", StringComparison.Ordinal))
                s = s.Substring(2);
            else if (s.Length != 10)
                return false;

            // An Indian mobile number here must be ten digits beginning with 6, 7, 8 or 9.
            if (!Regex.IsMatch(s, @"^[6-9]\d{9}$"))
                return false;

            normalized = "+91" + s;
            return true;
        }

        private async void Go()
        {
            string name = (_name.Text ?? "").Trim();
            var email = (_email.Text ?? "").Trim();
            string p;

            // The branch is chosen from the active code profile, with Canada tested before India
            // and every other profile falling through to the 09 format.
            if (CodeProfile.Current.IsCanada)
            {
                if (name.Length < 3) { Show("نام خود را وارد کنید."); return; }
                if (!TryNormalizeCanadianPhone(_phone.Text, out p)) { _error.Visibility = Visibility.Collapsed; return; }
            }
            else if (CodeProfile.Current.IsIndia)
            {
                if (name.Length < 3) { Show("نام خود را وارد کنید."); return; }
                if (!TryNormalizeIndianPhone(_phone.Text, out p)) { _error.Visibility = Visibility.Collapsed; return; }
            }
            else
            {
                // Example: "+98 912-345-6789" loses its spaces and dashes to give "+989123456789",
                // and the +98 is replaced with 0 to give "09123456789"; "989123456789" (12 digits)
                // ends the same way. Only spaces and dashes are removed explicitly here, so other
                // separators make the pattern fail.
                var ph = PluginForm.NormalizeDigitsOnly(_phone.Text ?? "");
                ph = ph.Replace(" ", "").Replace("-", "");
                if (ph.StartsWith("+98"))
                    ph = "0" + ph.Substring(3);
                if (ph.StartsWith("98") && ph.Length == 12)
                    ph = "0" + ph.Substring(2);

                // In this branch the name is checked after the phone cleanup but before the phone
                // test, so the name message is shown when both fields are bad.
                if (name.Length < 3) { Show("نام خود را وارد کنید."); return; }
                if (!Regex.IsMatch(ph, @"^09\d{9}$")) { Show("شمارهٔ موبایل باید ۱۱ رقم باشد و با ۰۹ شروع شود."); return; }
                p = ph;
            }
            // Email stays optional; when filled it needs exactly one @, no whitespace, and a dot
            // somewhere after the @.
            if (email.Length > 0 && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                Show("ایمیل معتبر نیست. اگر تمایل ندارید، این کادر را خالی بگذارید.");
                return;
            }

            // The button is disabled and relabelled while the request is awaited; the finally
            // block restores it on every path, including the failure return inside the try.
            _go.IsEnabled = false;
            _go.Content = "در حال ثبت‌نام…";
            _error.Visibility = Visibility.Collapsed;
            try
            {
                var license = AppServices.License;
                var req = new RegistrationRequest
                {
                    InstallId = AppPaths.InstallId,
                    Hwid = SafeHwid(),
                    DeviceId = await Task.Run(() => DeviceId.Value),
                    FullName = name,
                    Phone = p,
                    Email = email,
                    MachineName = Environment.MachineName,
                    OsVersion = Environment.OSVersion.VersionString,
                    AppVersion = "5.9.2.13"
                };
                var res = await license.RegisterAsync(req);
                // A null response, Ok set to false, or a missing license all count as failure; a
                // non-blank server message is preferred over the generic text.
                if (res == null || !res.Ok || res.License == null)
                {
                    Show(res != null && !string.IsNullOrWhiteSpace(res.Message)
                        ? res.Message
                        : "ثبت‌نام انجام نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.");
                    return;
                }

                // Missing InstallId or issue time are filled in locally so the saved license
                // always carries both; saving happens before the shell receives the license and
                // switches views.
                if (string.IsNullOrWhiteSpace(res.License.InstallId)) res.License.InstallId = AppPaths.InstallId;
                if (res.License.IssuedAtUtc == default(DateTime)) res.License.IssuedAtUtc = DateTime.UtcNow;
                LicenseStore.Save(res.License);
                _shell.SetLicense(res.License);
                _shell.ShowDrawing();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the user sees only the generic retry
                // message.
                AppLog.Write("register: " + ex);
                Show("ثبت‌نام انجام نشد. اتصال اینترنت را بررسی کنید و دوباره تلاش کنید.");
            }
            finally
            {
                _go.IsEnabled = true;
                _go.Content = "ثبت‌نام و ورود";
            }
        }

        /// <summary>
        /// Any exception from Identity.Hwid becomes an empty string, so registration can continue
        /// without a hardware id.
        /// </summary>
        private static string SafeHwid()
        {
            try { return Identity.Hwid; } catch { return ""; }
        }

        /// <summary>
        /// Each message passes through Tr.T before display and makes the error line visible.
        /// </summary>
        private void Show(string text) { _error.Text = Tr.T(text); _error.Visibility = Visibility.Visible; }
    }
}
