using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ETABS.Desktop.Platform;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The application window: main panel on the right (RTL), vertical stepper in the sidebar,
    /// top bar with the File menu, the signed-in user, the code/language menu and support.
    /// </summary>
    public class ShellWindow : Window
    {
        public ShellWindow()
        {
            Title = "brarovel";
            // Sized to the screen: never larger than the work area, so the whole tool
            // always fits the monitor the window opens on. Smaller work areas get a
            // maximized window.
            var wa = System.Windows.SystemParameters.WorkArea;
            Width = Math.Min(1180, wa.Width);
            Height = Math.Min(840, wa.Height);
            MinWidth = Math.Min(720, wa.Width);
            MinHeight = Math.Min(460, wa.Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Example: a 1366×728 work area gives a 1180×728 window that opens maximized. At
            // 1920×1040 the window keeps 1180×840, centered.
            if (wa.Width < 1180 || wa.Height < 840)
            {
                WindowState = WindowState.Maximized;
            }
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            FontSize = 14.5;
            Background = Theme.B(Theme.Bg);
            Foreground = Theme.B(Theme.Ink);
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // A missing or unreadable icon leaves the default window icon.
            try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppPaths.InstallDir, "brarovel.ico"))); }
            catch { }

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(BuildHeader());

            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The stepper column narrows below 1000 px so project names stay readable
            // on small screens instead of wrapping word by word.
            var sideColumn = _body.ColumnDefinitions[0];
            SizeChanged += (_, __) => sideColumn.Width = new GridLength(ActualWidth < 1000 ? 180 : 230);

            _side.Background = Theme.B(Theme.Side);
            _side.BorderBrush = Theme.B(Theme.Line);
            _side.BorderThickness = new Thickness(0, 0, 1, 0);
            _side.Padding = new Thickness(14, 18, 14, 18);
            var sidePanel = new StackPanel();
            sidePanel.Children.Add(new TextBlock { Text = "مراحل پروژه", FontSize = 12.5, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(6, 0, 0, 10) });
            sidePanel.Children.Add(_sideList);
            _side.Child = sidePanel;
            _body.Children.Add(_side);
            Grid.SetColumn(_host, 1);
            _body.Children.Add(_host);
            Grid.SetRow(_body, 1);
            root.Children.Add(_body);
            Content = new Border { Background = Theme.B(Theme.Win), Child = root };
            Loaded += async (_, __) => await StartAsync();
            Closing += OnClosing;
            // Changed may be raised off the UI thread. BeginInvoke moves PaintPlan onto the
            // dispatcher, because it touches controls.
            PlanGate.Changed += () => Dispatcher.BeginInvoke(new Action(PaintPlan));
            // Keyboard bindings for the File menu (Ctrl+O / Ctrl+N / Ctrl+S): reachable
            // without going through the header. An open menu claims its own keys
            // first; everything else falls through to the window-wide bindings.
            PreviewKeyDown += OnShortcut;
            // 10-minute periodic tick: plan sync and payment re-check.
            var periodicTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            // DispatcherTimer ticks on the UI thread, so PeriodicAsync can update the header
            // directly.
            periodicTimer.Tick += async (_, __) => await PeriodicAsync();
            periodicTimer.Start();
        }

        /// <summary>Ten-minute periodic tick: plan sync, and a license refresh while a payment is pending.</summary>
        private async Task PeriodicAsync()
        {
            var current = AppServices.CurrentLicense;
            // Without a license there is nothing to sync or refresh.
            if (current == null) return;
            await PlanGate.SyncAsync();
            // Plan sync runs every tick, but the server refresh only while a payment awaits a
            // decision.
            if (current.Payment == null || current.Payment.Status != "pending") return; // nothing to chase
            try
            {
                var result = await AppServices.License.RefreshAsync(current);
                // Only a successful online answer that carries a license replaces the saved one.
                // Offline or failed answers keep the current license.
                if (result != null && result.Ok && !result.Offline && result.License != null)
                {
                    PlanGate.SaveLicense(result.License);
                    SetLicense(result.License); // moves the pill/menu once the admin decides
                }
            }
            catch (Exception ex) { AppLog.Write("periodic refresh: " + ex.Message); }
        }

        /// <summary>Paints the plan pill and the header alert dot from the current license.</summary>
        private void PaintPlan()
        {
            var l = AppServices.CurrentLicense;
            _licensePill.Content = l == null ? null : PlanPill(l); // null until a license is known
            if (_accountMenu != null) _accountMenu.Button.Visibility = l == null ? Visibility.Collapsed : Visibility.Visible;
            // The dot asks for attention; it goes out once the person has seen
            // the notice. It comes back for a new notice (new key).
            var color = Theme.Warn; string key = null;
            var status = l == null ? null : PlanStatus(l, out color, out key);
            // Notices without a key (device mismatch) are never marked seen, so their dot stays on
            // until the condition itself clears.
            if (status != null && Notices.Seen(key)) status = null; // already seen
            _dot.Visibility = status == null ? Visibility.Collapsed : Visibility.Visible;
            if (status != null) _dot.Fill = Theme.B(color);
            if (_accountMenu != null) _accountMenu.Button.ToolTip = status ?? "حساب، پلن\u200Cها و اعتبار دستیار";
        }

        /// <summary>The pill in the header: plan name plus its main number.</summary>
        private static Border PlanPill(LicenseInfo l)
        {
            // A ban overrides every plan state in the pill.
            if (l.Banned) return Ui.Pill("دسترسی بسته شده", Alert, AlertSoft);
            Border pill;
            if (l.IsPaid)
            {
                // Without ProUntilUtc the pill shows the plan name alone, with no end date.
                pill = Ui.Pill((l.IsPro ? "پلن حرفه\u200Cای" : "پلن پایه")
                    + (l.ProUntilUtc.HasValue ? " · تا " + PlanGate.FaDate(l.ProUntilUtc.Value) : ""),
                    Theme.Ok, Theme.OkSoft);
            }
            else if (l.TrialMode)
            {
                var ended = PlanGate.TrialEnded(l);
                // Warning colours once the trial has ended or has 2 days or fewer left.
                var short_ = ended || (l.TrialStartUtc.HasValue && PlanGate.TrialDaysLeft(l) <= 2);
                pill = Ui.Pill((l.TrialStartUtc.HasValue && !ended ? "پلن رایگان · " : "") + PlanGate.TrialLine(l),
                    short_ ? Theme.Warn : Theme.Ok, short_ ? Theme.WarnSoft : Theme.OkSoft);
            }
            else
            {
                // Warning only when a quota exists and is used up. QuotaLimit 0 shows the plain
                // free-plan label with no count.
                var empty = PlanGate.Remaining(l) <= 0 && l.QuotaLimit > 0;
                pill = Ui.Pill("پلن رایگان" + (l.QuotaLimit > 0 ? " · " + PlanGate.Units(PlanGate.Remaining(l)) + " از " + PlanGate.Units(l.QuotaLimit) + " باقی مانده" : ""),
                    empty ? Theme.Warn : Theme.Ok, empty ? Theme.WarnSoft : Theme.OkSoft);
            }
            pill.Margin = new Thickness(0);
            return pill;
        }

        /// <summary>The single most useful thing the person should see right now, or null.</summary>
        private static string PlanStatus(LicenseInfo l, out Color color, out string key)
        {
            // out parameters must be set before the early returns. Warn colour and no key are the
            // defaults.
            color = Theme.Warn; key = null;
            if (l.Banned) return null; // the banned screen says it
            var paid = l.IsPaid;
            // 999 is a sentinel for "not paid or no end date", so the renewal branch below cannot
            // fire. Example: an end 3.4 days ahead of server time gives 3.4.
            var paidLeft = paid && l.ProUntilUtc.HasValue ? (l.ProUntilUtc.Value - PlanGate.ServerNow(l)).TotalDays : 999;
            // Order sets priority: a pending payment hides a rejection, a device mismatch and a
            // renewal reminder. A rejection counts only while the plan is unpaid.
            if (l.Payment != null && l.Payment.Status == "pending")
            {
                // The key holds the receipt id, so a new payment brings the dot back even after an
                // earlier one was seen.
                key = "pay:" + l.Payment.Id + ":pending"; // per receipt
                return "درخواست پرداخت در حال بررسی است";
            }
            if (l.Payment != null && l.Payment.Status == "rejected" && !paid)
            {
                color = Alert;
                key = "pay:" + l.Payment.Id + ":rejected";
                return "درخواست پرداخت تأیید نشد"
                    + (string.IsNullOrWhiteSpace(l.Payment.Reason) ? "" : ": " + l.Payment.Reason.Trim());
            }
            if (l.DeviceMismatch) { color = Alert; return "پلن پولی شما برای این دستگاه نیست"; }
            // Math.Max keeps at least a one-day warning even when ProRemindDays is 0 or negative.
            if (paid && paidLeft < Math.Max(1, l.ProRemindDays))
            {
                // Rounded up and clamped at 0: 3.4 days shows as 4, and an already expired period
                // shows 0 instead of a negative count.
                var left = Math.Max(0, Math.Ceiling(paidLeft));
                // The key holds the end date and the rounded day count. At 4 days left it is
                // "renew:<date>:4", and the next day "renew:<date>:3", so each new day count
                // brings the dot back once.
                key = "renew:" + (l.ProUntilUtc.HasValue ? l.ProUntilUtc.Value.ToString("yyyyMMdd") : "") + ":" + left; // per period, deduped
                return "اشتراک " + PlanGate.Units(left) + " روز دیگر به پایان می\u200Cرسد";
            }
            return null;
        }

        /// <summary>The account menu: identity, plan, plans window, assistant credit.</summary>
        private void FillAccount(HeaderMenu m)
        {
            var l = AppServices.CurrentLicense;
            if (l == null) return;
            var head = new StackPanel { Margin = new Thickness(10, 6, 10, 8) };
            head.Children.Add(new TextBlock { Text = _user.Text, FontWeight = FontWeights.Bold, FontSize = 15, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
            // A new pill is built because the header's pill already has a parent, and a WPF
            // element can sit in only one place in the tree.
            var pill = PlanPill(l); pill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            head.Children.Add(pill);
            m.Add(head);

            // The header stays; the actions are left to the blocked screen.
            if (l.Banned) return; // the banned screen has its own actions
            m.Separator();
            Color dotColor; string key;
            var noticeText = PlanStatus(l, out dotColor, out key);
            if (noticeText != null && !Notices.Seen(key))
            {
                // Shown right here on request. Opening the menu counts as having
                // seen it, so the dot goes out too.
                var tint = dotColor == Alert ? AlertSoft : Theme.WarnSoft;
                var notice = m.Item("●", noticeText, () => PlanWindow.Open(this), null, "جزئیات و پیگیری", true);
                ((Grid)notice.Content).Children[0].SetValue(TextBlock.ForegroundProperty, Theme.B(dotColor));
                notice.Background = Theme.B(tint);
                notice.Margin = new Thickness(0, 0, 0, 4);
                // Marking before PaintPlan lets the header dot go out while the menu is still
                // open.
                Notices.Mark(key);
                PaintPlan();
            }
            var canRenew = l.IsPro && !l.DeviceMismatch;
            m.Item("⭐", canRenew ? "پلن\u200Cها و تمدید اشتراک" : (l.IsPaid ? "پلن\u200Cها، تمدید و ارتقا به حرفه\u200Cای" : "پلن\u200Cها و ارتقا"),
                () => PlanWindow.Open(this), null, canRenew ? null : (l.IsPaid ? "حرفه\u200Cای: به\u200Cهمراه بهینه\u200Cسازی هوشمند (دلتا)" : (l.BasicEnabled ? "پایه یا حرفه\u200Cای: اجرای بی\u200Cمحدودیت" : "حرفه\u200Cای: همه\u200Cچیز، بدون محدودیت زمانی")), true);
            var credit = CreditApi.Last;
            // The window holds everything; the menu line only mirrors the balance.
            m.Item("🤖", "اعتبار دستیار هوش مصنوعی",
                () => CreditWindow.Open(this), null, credit != null ? credit.Line().Replace("اعتبار دستیار: ", "مانده: ") : "شارژ و تاریخچه", true);
        }

        /// <summary>The File menu: project files, output folder, sample downloads, paths, libraries, export and about.</summary>
        private void FillFile(HeaderMenu m)
        {
            // New and Open are disabled during any run. Save stays available.
            var busy = Running || SingleRunning;
            m.Item("📄", "پروژهٔ جدید", () =>
            {
                Project = null;
                ShowDrawing();
            }, "Ctrl+N", busy ? "پس از پایان اجرا" : null, !busy);
            m.Item("📂", "باز کردن پروژه…", () => ProjectFileUi.Pick(this), "Ctrl+O", busy ? "پس از پایان اجرا" : null, !busy);
            m.Item("💾", "ذخیرهٔ پروژه…", () => ProjectFileUi.Save(this), "Ctrl+S", "تنظیمات، و در صورت تمایل نقشه و مدل، در یک فایل", true);
            // Where this project's results live.
            string mainDir = Project != null && !Project.IsSingle ? MainOutputs.Main(Project) : null;
            if (mainDir != null && Directory.Exists(mainDir))
                m.Item("📁", "پوشهٔ خروجی\u200Cها", () =>
                {
                    if (!Ui.Open(mainDir)) Ui.Say(this, "پوشه پیدا نشد.");
                }, null, "مدل\u200Cها، نقشه\u200Cها و دفترچهٔ همین پروژه", true);
            m.Separator();
            m.Item("⬇", "دانلود نمونهٔ اتوکد…", () => SampleDownloads.Drawing(this), null, "نقشهٔ نمونه با لایه\u200Cهای S- (DWG و DXF)", true);
            m.Item("⬇", "دانلود قالب ایتبس…", () => SampleDownloads.Template(this), null, "همان قالبی که برنامه مدل را از آن می\u200Cسازد (ایتبس " + CodeProfile.Current.EtabsMajor + ")", true);
            m.Item("⬇", "دانلود مدل نمونهٔ ایتبس…", () => SampleDownloads.SampleModel(this), null, "مدلِ ساخته\u200Cشده از نقشهٔ نمونه (ایتبس " + CodeProfile.Current.EtabsMajor + ")", true);
            m.Separator();
            m.Item("⚙", "مسیر ایتبس، SAFE و دلتا…", () => CsiPathsWindow.Edit(this), null, null, true);
            m.Item("📚", "کتابخانه مقاطع من (.PRO / .XML)…", () => PropertyLibrariesWindow.Open(this), null, "فایل\u200Cهای مقاطع خارجی (مثل Iranian.pro) برای حذف هشدار ایتبس", true);
            m.Item("🔄", "دریافت ورژن 2016…", ExportForEtabs16Interactive, null, "تبدیل سریع مدل نهایی به ETABS 2016 (Etabs16Bridge یا .e2k)", true);
            m.Separator();
            m.Item("ⓘ", "دربارهٔ برنامه", () => Ui.Say(this, "brarovel — نسخهٔ " + Ui.Ltr("5.9.2.13") + "\n\nمدل\u200Cسازی، طراحی و کنترل، پی، نقشه\u200Cها و دفترچهٔ محاسبات سازه\u200Cهای بتنی با ETABS و SAFE.\n\nبرای هر پرسش یا مشکل، دکمهٔ «پشتیبانی» بالای صفحه را بزنید."), null, "نسخهٔ " + Ui.Ltr("5.9.2.13"), true);
        }

        /// <summary>Opens the ETABS 2016 export dialog for the project's model (or the last own model).</summary>
        private void ExportForEtabs16Interactive()
        {
            // Without a project, the last single-model check's model is offered.
            var ownModel = Project != null ? Project.OwnModel : LastOwnModel;
            var export = new ETABS.Desktop.Views.Etabs16ExportWindow(Project != null ? MainOutputs.EtabsModel(Project) : null, ownModel);
            export.Owner = this;
            export.ShowDialog();
        }

        /// <summary>The language/code menu: one row per available profile; choosing another restarts the program.</summary>
        private void FillCode(HeaderMenu m)
        {
            m.Add(new TextBlock { Text = "زبان و آیین\u200Cنامه", FontWeight = FontWeights.Bold, Margin = new Thickness(10, 4, 10, 6) });
            foreach (var profile in CodeProfile.Available)
            {
                var target = profile;
                // Profiles are compared by identity, so the check mark needs Current to be one of
                // the Available instances.
                var isCurrent = ReferenceEquals(profile, CodeProfile.Current);
                // The current profile's row has no action, since there is nothing to switch to.
                m.Item(isCurrent ? "✔" : "", profile.Label, isCurrent ? null : new Action(() => SwitchCode(target, null)), null,
                    profile.IsCanada ? "رابط انگلیسی؛ کنترل\u200Cها، تنظیمات و پروژه\u200Cهای جدا" : "رابط فارسی؛ آیین\u200Cنامه\u200Cهای ایران", true);
            }
            m.Separator();
            var note = Ui.Muted("عوض کردن، برنامه را با پروژهٔ تازه دوباره باز می\u200Cکند. تنظیمات و پروژه\u200Cهای هر حالت جدا می\u200Cماند.", 12);
            note.Margin = new Thickness(10, 2, 10, 6);
            m.Add(note);
        }

        /// <summary>Switches to another code profile by restarting the program, optionally opening a file afterwards.</summary>
        public void SwitchCode(CodeProfile p, string file)
        {
            if (p == null || ReferenceEquals(p, CodeProfile.Current)) return;
            if (Running || SingleRunning)
            {
                Ui.Say(this, "اجرای فعلی هنوز به پایان نرسیده است و متوقف نمی\u200Cشود.\n\nلطفاً پس از پایان اجرا، زبان و آیین\u200Cنامه را عوض کنید.");
                return;
            }
            var question = file != null
                ? "این فایل برای حالت «" + p.Label + "» ساخته شده است.\n\nبرنامه بسته و در همان حالت دوباره باز می\u200Cشود و فایل «" + Ui.Ltr(Path.GetFileName(file)) + "» را باز می\u200Cکند."
                : "برنامه بسته و در حالت «" + p.Label + "» با پروژهٔ تازه دوباره باز می\u200Cشود.";
            question += "\n\nتنظیمات، پروژه\u200Cها و اجراهای هر حالت جدا نگه داشته می\u200Cشود. پروژهٔ فعلی از بین نمی\u200Cرود و با برگشتن به حالت «" + CodeProfile.Current.Label + "» سر جایش است.\n\nادامه می\u200Cدهید؟";
            if (!Ui.Ask(this, question)) return;
            // When the restart can't be launched, this window stays open and unchanged.
            if (!CodeProfile.Restart(p, file))
                Ui.Say(this, "برنامه دوباره باز نشد. لطفاً برنامه را ببندید و خودتان دوباره باز کنید.");
        }

        // ─── header / shell ───

        private readonly Grid _body = new Grid();
        private readonly Border _side = new Border();
        private readonly ContentControl _host = new ContentControl();
        private readonly StackPanel _sideList = new StackPanel();
        private readonly TextBlock _user = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 0) };
        // The plan pill next to the account name, so the person sees where they stand.
        // Filled once a license is known.
        private readonly ContentControl _licensePill = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Focusable = false, IsTabStop = false };
        /// <summary>The alert dot on the header account button: shown on a new notice, hidden once seen.</summary>
        private readonly System.Windows.Shapes.Ellipse _dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        private HeaderMenu _fileMenu;
        private HeaderMenu _accountMenu, _codeMenu;
        private Button _support;

        /// <summary>The signed-in user's settings (folders, report, code packs).</summary>
        public SettingsModel Settings;

        /// <summary>The current project. Null outside the main chain.</summary>
        public ProjectState Project;

        /// <summary>The single-model checks' last model.</summary>
        public string LastOwnModel;

        /// <summary>Material chosen for a fresh run.</summary>
        public bool SelectedIsSteel;

        /// <summary>True while a chain run is executing — closing the window asks first.</summary>
        public bool Running;

        /// <summary>True while a single-model run is executing — blocks switching projects.</summary>
        public bool SingleRunning;

        /// <summary>A project file to open once the window is ready.</summary>
        public string PendingProjectFile;

        public ProjectFile.OpenResult Opened;
        public const int SideDrawing = 0, SideSettings = 1, SideChain = 2;

        private static readonly Color Alert = Theme.Hex("#B3261E");
        private static readonly Color AlertSoft = Theme.Hex("#FDECEA");

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hWnd); // false while a modal dialog is open

        /// <summary>Notices already seen on this device, one key per line.</summary>
        private static class Notices
        {
            /// <summary>
            /// Loaded on first use and shared by every caller in the process. If the file can't be
            /// read, the set starts empty and earlier notices show again.
            /// </summary>
            private static HashSet<string> _seen;

            private static string FilePath { get { return Path.Combine(AppPaths.SharedData, "seen-notices.txt"); } }

            private static HashSet<string> All()
            {
                if (_seen != null) return _seen;
                // Ordinal: keys match exactly and case-sensitively.
                _seen = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    if (File.Exists(FilePath))
                        foreach (var line in File.ReadAllLines(FilePath))
                            if (line.Trim().Length > 0) _seen.Add(line.Trim());
                }
                catch (Exception ex) { AppLog.Write("seen-notices: " + ex.Message); }
                return _seen;
            }

            public static bool Seen(string key) { return key != null && All().Contains(key); }

            public static void Mark(string key)
            {
                // HashSet.Add returns false for a known key, so a key is appended at most once per
                // process. Memory is updated before the write, so a failed write still hides the
                // notice for this session but it returns on the next start.
                if (key == null || !All().Add(key)) return; // already there or no key
                try { File.AppendAllText(FilePath, key + Environment.NewLine); }
                catch (Exception ex) { AppLog.Write("seen-notices: " + ex.Message); }
            }
        }

        /// <summary>The side list while a single-model check is open (replacing the chain's own rows).</summary>
        public static readonly string[] OwnModelSide = new[] { "مدل آماده", "انتخاب کار", "تنظیمات و اجرا" };
        private string[] _customSide;
        private string _ownModelPath; // the task page can be re-entered from the sidebar

        public object CurrentPage { get { return _host.Content; } }

        /// <summary>Sidebar visibility per page: off on pages without steps.</summary>
        public void Show(UIElement page, int sideIndex, bool sidebar = true, string[] sideNames = null)
        {
            _side.Visibility = sidebar ? Visibility.Visible : Visibility.Collapsed;
            // With the sidebar hidden, the page starts at column 0 and spans both columns, so it
            // fills the full width.
            Grid.SetColumn(_host, sidebar ? 1 : 0);
            Grid.SetColumnSpan(_host, sidebar ? 1 : 2);
            _host.Content = page;
            // _customSide must be set before PaintSide. Passing no names returns the sidebar to
            // the chain's own rows.
            _customSide = sideNames;
            PaintSide(sideIndex);
        }

        /// <summary>Hides or restores the sidebar without switching pages.</summary>
        public void SetSideHidden(bool hidden)
        {
            _side.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(_host, hidden ? 0 : 1);
            Grid.SetColumnSpan(_host, hidden ? 2 : 1);
        }

        public void ShowRegister() { Show(new RegisterPage(this), -1, sidebar: false); }
        public void ShowDrawing()
        {
            // A finished or single own project is cleared on the way back.
            if (Project != null && Project.IsOwn && (Project.IsSingle || Project.Finished)) Project = null;
            Show(new DrawingPage(this), SideDrawing);
            // A project file arrived before the window was ready: open it now,
            // on the first clear screen.
            if (PendingProjectFile != null && AppServices.CurrentLicense != null && !AppServices.CurrentLicense.Banned)
            {
                var queued = PendingProjectFile;
                // Cleared before dispatching, so a second ShowDrawing before the idle callback
                // can't open the same file twice.
                PendingProjectFile = null;
                // ApplicationIdle lets the drawing page lay out and render before the file dialog
                // or load starts.
                Dispatcher.BeginInvoke(new Action(() => OpenProjectFile(queued)),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Asks the running window to open a project file (from a second start or
        /// from "open with"): brought to the screen first, then opened once no
        /// modal dialog of this window is in the way.
        /// </summary>
        public void OpenFromOutside(string file)
        {
            BringToFront();
            // The timer keeps checking every 600 ms with no limit and stops only once the window
            // is enabled again. The file path is captured for that moment.
            if (IsBlockedByDialog())
            {
                // Re-ask every 600 ms until nothing modal is up.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                timer.Tick += (_, __) =>
                {
                    if (IsBlockedByDialog()) return;
                    timer.Stop();
                    OpenProjectFile(file);
                };
                timer.Start();
                return;
            }
            OpenProjectFile(file);
        }

        /// <summary>True while this window is disabled by one of its own modal dialogs.</summary>
        private bool IsBlockedByDialog()
        {
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                // Before the window has a handle there is nothing to be blocked by, so the answer
                // is false.
                return handle != IntPtr.Zero && !IsWindowEnabled(handle);
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens a project file: queued until sign-in is done, ignored while access
        /// is closed, and refused while a run is going.
        /// </summary>
        public void OpenProjectFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file)) return;
            if (AppServices.CurrentLicense == null || CurrentPage is RegisterPage)
            {
                // Only the latest file is kept; ShowDrawing opens it once a usable license is
                // present.
                PendingProjectFile = file;
                Ui.Say(this, "برای باز کردن فایل «" + Ui.Ltr(Path.GetFileName(file)) + "»، ابتدا ثبت\u200Cنام کنید. پس از ثبت\u200Cنام، فایل خودکار باز می\u200Cشود.");
                return;
            }
            if (AppServices.CurrentLicense.Banned) return; // the blocked screen speaks for itself
            if (Running || SingleRunning)
            {
                Ui.Say(this, "اجرای فعلی هنوز به پایان نرسیده است و متوقف نمی\u200Cشود.\n\nلطفاً پس از پایان اجرا، فایل «" + Ui.Ltr(Path.GetFileName(file)) + "» را دوباره باز کنید.");
                return;
            }
            ProjectFileUi.Open(this, file);
        }

        /// <summary>Restores and focuses a minimized or hidden-behind window; the topmost flip brings it forward.</summary>
        private void BringToFront()
        {
            try
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                // base.Show is Window.Show, not this class's Show(page, …) overload.
                base.Show();
                Activate();
                // Switching Topmost on and off lifts the window above others without leaving it
                // pinned.
                Topmost = true;
                Topmost = false;
                Focus();
            }
            catch { /* not shown yet */ }
        }

        public void ShowSettings()
        {
            if (!EnsureSettings()) return;
            Show(new SettingsPage(this), SideSettings);
            // Support fills that were waiting for this screen are tried again.
            SupportHub.RetryWaiting();
        }
        public void ShowRunMode() { Show(new RunModePage(this), SideSettings); }
        /// <summary>The run page from a chain index; SAFE's path is needed only when the foundation step is still ahead.</summary>
        public void ShowRunning(int fromIndex)
        {
            if (!EnsureSettings()) return;
            var packs = Project == null ? ChainStep.ForMaterial(SelectedIsSteel) : Project.Steps;
            var needsCsi = false;
            // Index 3 is the foundation step. SAFE is needed only if that step is at or after
            // fromIndex, so starting from step 4 skips the SAFE path check.
            foreach (var step in packs) if (step.Index >= fromIndex && step.Index == 3) needsCsi = true; // foundation design
            if (!CsiGate.Ready(this, true, needsCsi)) return;
            Show(new RunningPage(this, fromIndex), SideOf(fromIndex));
        }
        public void ShowReview(ChainStep step, StepOutcome outcome)
        { Show(new ReviewPage(this, step, outcome), SideOf(step.Index)); }

        public void ShowResult()
        { Show(new ResultPage(this), 2 + (Project == null ? ChainStep.ForMaterial(SelectedIsSteel).Length : Project.Steps.Length)); }

        /// <summary>The task chooser for an own model.</summary>
        public void ShowTask(string model)
        {
            if (!EnsureSettings()) return;
            _ownModelPath = model;
            Show(new TaskPage(this, model), SideSettings, sidebar: true, sideNames: OwnModelSide);
        }
        /// <summary>Open the control picker — fresh from Home, or going back from a control.</summary>
        public void ShowControlPick(string model, bool fromHome = false)
        {
            if (!EnsureSettings()) return;
            _ownModelPath = model;
            Show(new ControlPickPage(this, model, fromHome), SideSettings, sidebar: true, sideNames: OwnModelSide);
        }

        /// <summary>The optimization screen.</summary>
        public void ShowOptimize(string model)
        {
            if (!EnsureSettings()) return;
            if (Running || SingleRunning)
            {
                Ui.Say(this, "اجرای فعلی هنوز به پایان نرسیده است. پس از پایانِ آن دوباره تلاش کنید.");
                return;
            }
            Show(new OptimizePage(this, model), -1, sidebar: false);
        }
        public async void ShowSingleControl(ControlManifest control, string model)
        {
            // The host decides which programs run on this path — and their
            // folders are checked and, if missing, asked for — before there is
            // anything to fill in. .FDB/.F2K models go to SAFE only.
            var host = (control.Host ?? "etabs").ToLowerInvariant();
            var ext = (Path.GetExtension(model ?? "") ?? "").ToLowerInvariant();
            bool fdbControl = ext == ".fdb" || ext == ".f2k";
            // A .fdb/.f2k model or a control whose id contains "foundationdesign" needs SAFE.
            var needsSafe = fdbControl || (control.Id ?? "").IndexOf("foundationdesign", StringComparison.OrdinalIgnoreCase) >= 0;
            // SAFE-format models never need ETABS. A missing Host is treated as "etabs".
            var needsEtabs = !fdbControl && (host.Contains("etabs") || host.Contains("safe"));
            if (!CsiGate.Ready(this, needsEtabs, needsSafe)) return;
            // The plan gate is checked before anything is filled in.
            var gate = await PlanGate.CheckAsync("control", null, "control", PackSettingsLayout.Short(control.Id), null, null, false, true);
            if (!gate.Allowed)
            {
                // Only an ended trial or quota offers the plans window. Any other refusal just
                // shows the gate's message.
                if (gate.TrialEnded || gate.QuotaEnded)
                { if (MessageWindow.Offer(this, gate.Message, "خرید پلن حرفه\u200Cای", "بستن")) PlanWindow.Open(this); }
                else Ui.Say(this, gate.Message);
                return;
            }
            _ownModelPath = model;
            // Row 2 of OwnModelSide is the settings-and-run step.
            Show(new SingleControlPage(this, control, model), 2, sidebar: true, sideNames: OwnModelSide);
        }

        /// <summary>Sidebar index for a chain stage: 0 drawing, 1 settings, 2+ chain steps.</summary>
        public int SideOf(int chainIndex) { return 2 + (Project == null ? chainIndex : Math.Max(0, chainIndex - Project.FirstIndex)); }

        /// <summary>Loads the settings for the material of the project (or the chosen one).</summary>
        public bool EnsureSettings()
        {
            var steel = Project != null ? Project.IsSteel : SelectedIsSteel;
            // Reloads only when nothing is loaded, no packs are present, or the material differs.
            // Moving from a concrete project to a steel one reloads.
            if (Settings != null && Settings.Packs.Count > 0 && Settings.IsSteel == steel) return true;
            try { Settings = SettingsModel.Load(steel); }
            catch (Exception ex) { AppLog.Write("settings: " + ex); Settings = null; }
            // Any missing part refuses the screen. Canada mode explains that its checks aren't
            // installed, and every other mode asks for a reinstall.
            if (Settings == null || Settings.Missing.Count > 0)
            {
                // A mode whose checks are not installed yet says so plainly.
                if (CodeProfile.Current.IsCanada)
                {
                    Ui.Say(this, "Canadian checks are not ready yet.\n\nThis mode (English · Canada) keeps its settings, projects and runs separate from the Iranian mode. The NBC / CSA checks will appear here as soon as they are installed.\n\nTo work with the Iranian codes, choose “فارسی · ایران” from the language button at the top of the window.");
                    return false;
                }
                Ui.Say(this, "بخشی از برنامه پیدا نشد (" + (Settings == null ? "" : string.Join("، ", Settings.Missing)) + "). لطفاً برنامه را دوباره نصب کنید.");
                return false;
            }
            return true;
        }

        public void PaintSide(int current)
        {
            _sideList.Children.Clear();
            List<string> names;
            if (_customSide != null) names = new List<string>(_customSide);
            else
            {
                var ownProject = Project != null && Project.IsOwn;
                names = new List<string> { ownProject ? "مدل آماده" : "نقشه", "تنظیمات" };
                foreach (var step in Project == null ? ChainStep.ForMaterial(SelectedIsSteel) : Project.Steps) names.Add(step.Short);
            }
            for (int i = 0; i < names.Count; i++)
            {
                // Custom sidebars have no records, so every row before the current one counts as
                // done.
                bool done = _customSide != null ? i < current : IsDone(i, current), now = i == current;
                var row = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 4),
                    Background = now ? Theme.B(Theme.PriSoft) : Brushes.Transparent,
                };
                var dock = new DockPanel { LastChildFill = true };
                var badge = new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = Theme.B(done ? Theme.Ok : (now ? Theme.Pri : Theme.Line)),
                    Background = done ? Theme.B(Theme.Ok) : Brushes.Transparent,
                    Child = new TextBlock
                    {
                        Text = done ? "✔" : ChainRunner.Num(i + 1),
                        FontSize = 11.5,
                        Foreground = done ? Brushes.White : Theme.B(now ? Theme.Pri : Theme.Muted),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                dock.Children.Add(badge);
                dock.Children.Add(new TextBlock
                {
                    Text = names[i], Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = now ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = Theme.B(now || done ? Theme.Ink : Theme.Muted),
                });
                row.Child = dock;
                // A finished stage can be opened again. The current one and
                // anything not reached are not links.
                var nav = SideNavAction(i, done, now);
                if (nav != null)
                {
                    row.Cursor = Cursors.Hand;
                    row.ToolTip = "کلیک برای بازگشت به «" + names[i] + "»";
                    // Running is read when the event fires, not when the row is painted, so rows
                    // drawn before a run starts stop reacting once it starts.
                    row.MouseEnter += (_, __) => { if (!Running && !SingleRunning) row.Background = Theme.B(Theme.Hex("#E8F0FE")); };
                    row.MouseLeave += (_, __) => row.Background = Brushes.Transparent;
                    row.MouseLeftButtonUp += (_, __) => { if (!Running && !SingleRunning) nav(); };
                }
                _sideList.Children.Add(row);
            }
        }
        /// <summary>What clicking a finished sidebar step does; null when it isn't reachable.</summary>
        private Action SideNavAction(int sideIndex, bool done, bool now)
        {
            if (!done || now) return null;
            // Compared by reference: only callers that pass the OwnModelSide array itself get
            // own-model navigation. A copy with the same names falls through and returns null.
            if (_customSide == OwnModelSide)
            {
                // Model ready: back to the start screen.
                if (sideIndex == 0)
                    return () => ShowDrawing();
                // Choosing the task again for the same model.
                if (sideIndex == 1 && !string.IsNullOrWhiteSpace(_ownModelPath))
                {
                    var model = _ownModelPath;
                    // From a control's page the sidebar goes back to choosing
                    // the control; otherwise to the plain task chooser.
                    if (_host.Content is SingleControlPage)
                        return () => ShowControlPick(model);
                    return () => ShowTask(model);
                }
                return null;
            }
            if (_customSide == null)
            {
                if (sideIndex == 0) // back to the drawing step
                {
                    // An own project opens straight back on its model.
                    if (Project != null && Project.IsOwn && !string.IsNullOrWhiteSpace(Project.OwnModel))
                    {
                        var m = Project.OwnModel;
                        return () => ShowTask(m);
                    }
                    return () => ShowDrawing();
                }
                if (sideIndex == 1)
                    return () => ShowSettings();
            }
            return null;
        }

        private bool IsDone(int sideIndex, int current)
        {
            // Drawing and settings rows are done when they lie before the current row, or as soon
            // as the project has any finished step.
            if (sideIndex < 2) return sideIndex < current || (Project != null && Project.Done.Count > 0);
            if (Project == null) return false;
            // Row to chain index: with FirstIndex 1, row 3 is chain step 2. A step counts as done
            // once it has a record.
            int i = Project.FirstIndex + sideIndex - 2;
            return Project.Record(i) != null;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Only chain runs ask before closing. A single-model run closes without a question.
            if (!Running) return;
            if (!Ui.Ask(this, "اجرا هنوز به پایان نرسیده است.\n\nبا بستن برنامه، این مرحله متوقف می\u200Cشود و در اجرای بعدی از ابتدای همین مرحله ادامه می\u200Cیابد (مراحل انجام\u200Cشده حفظ می\u200Cشوند).\n\nبرنامه بسته شود؟")) { e.Cancel = true; return; }
            // Cancelled only after the person agrees. A declined close sets Cancel and returns
            // before this.
            PluginRunner.CancelActive();
        }

        /// <summary>Keyboard bindings of the File menu. A menu that is open gets the
        /// key first; only what no open menu claims — Ctrl+O / Ctrl+N / Ctrl+S — is
        /// used as the bindings shown on the menu items.</summary>
        private void OnShortcut(object sender, KeyEventArgs e)
        {
            // An open menu takes every key first: its letters are its shortcuts.
            if ((_fileMenu != null && _fileMenu.HandleKey(e.Key))
                || (_accountMenu != null && _accountMenu.HandleKey(e.Key))
                || (_codeMenu != null && _codeMenu.HandleKey(e.Key)))
            { e.Handled = true; return; }
            // Exactly Ctrl: Ctrl+Shift+S and similar combinations are left alone.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            if (e.Key != Key.S && e.Key != Key.O && e.Key != Key.N) return;
            var l = AppServices.CurrentLicense;
            // No file shortcuts before sign-in, on the register page, or while access is closed.
            if (l == null || l.Banned || CurrentPage is RegisterPage) return;
            e.Handled = true;
            // Closes the File menu so it doesn't stay open over the page the shortcut brings up.
            if (_fileMenu != null) _fileMenu.Close();
            if (e.Key == Key.S) { ProjectFileUi.Save(this); return; }
            if (e.Key == Key.N)
            {
                // Ctrl+N is silently ignored during a run, while Ctrl+O below explains why.
                if (!Running && !SingleRunning)
                {
                    Project = null;
                    ShowDrawing();
                }
                return;
            }
            if (Running || SingleRunning)
                Ui.Say(this, "اجرای فعلی هنوز به پایان نرسیده است و متوقف نمی\u200Cشود.\n\nلطفاً پس از پایان اجرا، پروژه را باز کنید.");
            else ProjectFileUi.Pick(this);
        }

        public void ShowBanned(string message)
        {
            var box = new StackPanel { Width = 480, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            box.Children.Add(Ui.H1("دسترسی بسته شده است"));
            box.Children.Add(Ui.P(string.IsNullOrWhiteSpace(message) ? "دسترسی شما به brarovel بسته شده است. برای پیگیری با پشتیبانی تماس بگیرید." : message, 14.5));
            box.Children.Add(Ui.Buttons(Ui.Outline("بررسی دوباره", async () => await RecheckBanAsync())));
            Show(new Grid { Background = Theme.B(Theme.Win), Children = { box } }, -1, sidebar: false);
        }

        /// <summary>"Check again" on the blocked screen: asks the server once more; if the access
        /// is back, the fresh license is stored and the normal start screen follows.</summary>
        private async Task RecheckBanAsync()
        {
            // Falls back to the stored license when none is in memory. With neither, the only way
            // on is registering again.
            var license = AppServices.CurrentLicense ?? LicenseStore.Load();
            if (license == null) { ShowRegister(); return; }
            var result = await AppServices.License.RefreshAsync(license);
            // The ban answer is checked before success. Anything else that isn't a successful
            // online answer is treated as a connection failure.
            if (result != null && result.Banned)
            {
                Ui.Say(this, result.Message ?? "دسترسی هنوز بسته است.");
                return;
            }
            if (result != null && result.Ok && !result.Offline && result.License != null)
            {
                // The ban flag is cleared before saving, so the next start opens the normal screen
                // instead of the blocked one.
                result.License.Banned = false;
                PlanGate.SaveLicense(result.License);
                SetLicense(result.License);
                ShowDrawing();
                return;
            }
            Ui.Say(this, "اتصال به سرور برقرار نشد؛ احتمالاً اینترنت قطع است یا سرور موقتاً در دسترس نیست. کمی بعد دوباره تلاش کنید.");
        }

        private UIElement BuildHeader()
        {
            var bar = new Border { Background = Theme.B(Theme.Win), BorderBrush = Theme.B(Theme.Line), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 10, 18, 10) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            brand.Children.Add(new Border
            {
                Background = Theme.B(Theme.Pri), CornerRadius = new CornerRadius(7), Width = 30, Height = 30,
                Child = new TextBlock
                {
                    Text = "EP", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            });
            brand.Children.Add(new TextBlock { Text = "brarovel", FontWeight = FontWeights.Bold, FontSize = 16, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(brand);
            // The leading glyph keeps the button distinct from the section headings.
            var fileLabel = new TextBlock { Text = "☰  پرونده", FontSize = 14.5, FontWeight = FontWeights.SemiBold };
            _fileMenu = new HeaderMenu(fileLabel, FillFile, 270);
            _fileMenu.Button.Margin = new Thickness(18, 0, 0, 0);
            _fileMenu.Button.ToolTip = "باز کردن و ذخیرهٔ پروژه، مسیر ایتبس و SAFE";
            Grid.SetColumn(_fileMenu.Button, 1);
            grid.Children.Add(_fileMenu.Button);

            // The remaining header actions sit together in the third column.
            var actions = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            Grid.SetColumn(actions, 2);
            // Alert dot first, then the account: «[●] user  [plan pill]  ▾».
            var accountContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            accountContent.Children.Add(_dot);
            accountContent.Children.Add(_user);
            _licensePill.Margin = new Thickness(10, 0, 0, 0);
            accountContent.Children.Add(_licensePill);
            accountContent.Children.Add(new TextBlock { Text = "▾", FontSize = 12, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            _accountMenu = new HeaderMenu(accountContent, FillAccount, 300);
            actions.Children.Add(_accountMenu.Button);
            var collab = Ui.Link("🤝 همکاری", () => CollabWindow.Open(this));
            collab.Margin = new Thickness(16, 0, 0, 0);
            collab.Foreground = Theme.B(Theme.Muted);
            collab.VerticalAlignment = VerticalAlignment.Center;
            collab.ToolTip = "آیدی تلگرام و ایتا برای همکاری";
            actions.Children.Add(collab);
            // Language and code standard share one menu; it shows only when
            // there is something to choose.
            var codeButton = new TextBlock { Text = "🌐 " + CodeProfile.Current.Label, FontSize = 13, Foreground = Theme.B(Theme.Muted) };
            _codeMenu = new HeaderMenu(codeButton, FillCode, 300);
            _codeMenu.Button.Margin = new Thickness(10, 0, 0, 0);
            _codeMenu.Button.ToolTip = "زبان و آیین\u200Cنامه";
            // The menu shows when there is a choice, or when the current profile is not among
            // those available, so a person in such a mode can still switch out.
            if (CodeProfile.Available.Length > 1 || !CodeProfile.IsAvailable(CodeProfile.Current)) actions.Children.Add(_codeMenu.Button);
            _support = Ui.Primary("🛟 پشتیبانی", () =>
            {
                // When a filled-in form is waiting, the settings page is shown
                // first (unless a run is going), then the support window opens.
                if (!Running && SupportHub.Fills.Any(f => f.Status == "waiting")
                    && !(CurrentPage is SettingsPage))
                    ShowSettings();
                SupportWindow.Open(this, 0);
            });
            _support.Margin = new Thickness(16, 0, 0, 0);
            // Same slim form as the other header buttons.
            _support.MinWidth = 0;
            _support.Padding = new Thickness(14, 5, 14, 6);
            _support.Background = Theme.B(Theme.Ai);
            _support.VerticalAlignment = VerticalAlignment.Center;
            _support.ToolTip = "پشتیبانی جزئی (پر کردن فرم) و پشتیبانی کلی (تلگرام/ایتا)";
            actions.Children.Add(_support);
            grid.Children.Add(actions);

            bar.Child = grid;
            // Called after _accountMenu exists, so the button's visibility is set. With no license
            // the account button stays collapsed and the pill empty.
            PaintPlan();
            return bar;
        }

        // ─── flow ───

        // Start-up: the saved license picks the first screen at once; the server check follows.
        private async Task StartAsync()
        {
            // The device id is computed on a worker thread while the saved license paints the
            // first screen. It is awaited before the server refresh.
            var deviceReady = Task.Run(() => DeviceId.Value);
            var license = LicenseStore.Load();
            if (license == null) { ShowRegister(); AppServices.UsageReporter.Flush(); return; }

            SetLicense(license);
            // A license stored as banned goes straight to the blocked screen.
            if (license.Banned) ShowBanned(license.BanMessage); else ShowDrawing();

            try
            {
                await deviceReady;
                var result = await AppServices.License.RefreshAsync(license);
                // An unauthorized answer drops the saved license. The screen is replaced only when
                // no chain run is going, so a run is never interrupted.
                if (result != null && result.Unauthorized) { LicenseStore.Clear(); AppServices.CurrentLicense = null; if (!Running) ShowRegister(); }
                else if (result != null && result.Banned)
                {
                    license.Banned = true; license.BanMessage = result.Message;
                    PlanGate.SaveLicense(license); SetLicense(license);
                    // A ban stored here is what sends the next start straight to the blocked
                    // screen.
                    if (!Running) ShowBanned(result.Message);
                }
                else
                {
                    if (result != null && result.Ok && result.License != null && !result.Offline)
                    {
                        // The stored license was banned but the server no longer says so, so
                        // access returns to the start screen.
                        var wasBlocked = license.Banned;
                        PlanGate.SaveLicense(result.License);
                        SetLicense(result.License);
                        if (wasBlocked && !Running) ShowDrawing();
                        // Plan sync runs only after a successful online refresh. Offline, the
                        // saved license stays in use and no sync is tried.
                        await PlanGate.SyncAsync();
                        return;
                    }
                    if (result != null && result.Offline) AppLog.Write("license check offline — working with the saved license");
                }
            }
            catch (Exception ex) { AppLog.Write("license refresh: " + ex.Message); }
        }

        public void SetLicense(LicenseInfo license)
        {
            AppServices.CurrentLicense = license;
            // Trim drops the trailing space when FullName is empty or null.
            _user.Text = license == null ? "" : ("مهندس " + license.FullName).Trim();
            PaintPlan();
            if (license != null)
            {
                AppServices.UsageReporter.Flush();
                SiteReporter.Flush();
                // StartSupport guards itself, so the startup, periodic and recheck calls to
                // SetLicense start the support poll only once.
                StartSupport(); // the support channel belongs to the signed-in account
            }
        }

        #region Support

        private bool _supportStarted;

        /// <summary>Begins the support poll and wires it to the current settings screen.
        /// Must run on the UI thread (called from SetLicense).</summary>
        private void StartSupport()
        {
            // The flag is set before wiring and is never reset, so the handlers are installed once
            // for the window's lifetime.
            if (_supportStarted) return;
            _supportStarted = true;
            // Writing into the open settings form, like a normal edit.
            // Declined while a run is going; the old text comes back for undo.
            SupportHub.ApplyFill = (key, value) =>
            {
                var page = CurrentPage as SettingsPage;
                // A null result means the fill was declined: during a run, or when the settings
                // page isn't the current page.
                if (Running || page == null) return null;
                // The old text is read before applying, so UndoFill can put it back.
                var old = page.CurrentText(key);
                return Tuple.Create(page.ApplySupport(key, value, null), old);
            };
            SupportHub.UndoFill = (key, old) =>
            {
                var page = CurrentPage as SettingsPage;
                return !Running && page != null && page.UndoSupport(key, old);
            };
            SupportHub.CurrentForm = () =>
            {
                // Inside the settings screen the page's own fields are sent;
                // otherwise the loaded settings stand in for them.
                var page = CurrentPage as SettingsPage;
                if (page != null) return Tuple.Create<string, IList<AssistantField>>(page.ProjectTitle, page.FieldsForAssistant());
                if (Settings == null) return null;
                return Tuple.Create<string, IList<AssistantField>>(Project == null ? "" : Project.Name, SettingsPage.FieldsFromModel(Settings));
            };
            SupportHub.Changed += PaintSupport;
            SupportHub.FillsArrived += fills => SupportWindow.Reveal(this, fills[0].RequestId);
            SupportHub.Start();
            PaintSupport();
        }

        /// <summary>Header support button: red and labelled when messages or a filled form are waiting.</summary>
        private void PaintSupport()
        {
            var unread = SupportHub.UnreadTotal;
            var waiting = SupportHub.Fills.Count(f => f.Status == "waiting");
            // A waiting form takes precedence over the unread-message count.
            _support.Content = waiting > 0 ? "🛟 پشتیبان فرم را پر کرد — باز کردن تنظیمات"
                : unread > 0 ? "🛟 پشتیبانی (" + ChainRunner.Num(unread) + " پیام تازه)" : "🛟 پشتیبانی";
            // Red whenever messages or fills are waiting. The same colour as Alert, written out
            // here.
            _support.Background = Theme.B(unread > 0 || waiting > 0 ? Theme.Hex("#B3261E") : Theme.Ai);
        }

        #endregion
    }
}
