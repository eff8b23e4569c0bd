namespace ETABS.Desktop.Views
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;
    using System.Windows.Input;

    using ETABS.Core.Services;
    using ETABS.Desktop.Services;
    using ETABS.Desktop.Platform;
    using ETABS.Desktop.Views.Pages;
    using System.Windows.Interop;

    public partial class MainWindow : Window
    {
        private DispatcherTimer _licenseRefreshTimer;
        private DispatcherTimer _messageTimer;
        private int _lastUnread = -1;

        private enum ShellPage { Launcher, Country, Host, DesignerHome, NezamHome, Control, Plugins }
        private ShellPage _currentPage = ShellPage.Country;
        private string _countryCode = "";
        private string _countryTitle = "";
        private string _hostCode = "etabs";

        public MainWindow()
        {
            Lang.Load();
            InitializeComponent();
            WindowAcrylic.Attach(this);
            ApplyLanguage();
            Lang.Changed += LanguageChanged;
            ETABS.Core.Services.Wallet.Changed += WalletChanged;
            Theme.Changed += ThemeChanged;
            LoadControls();
            CheckLicense();
            ApplyNezamMode();
            ShowCountryPage(true);
            ProjectSession.Changed += RefreshHeaderModel;
            RefreshHeaderModel();

            // The licence is re-checked hourly, the inbox every half minute.
            _licenseRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _licenseRefreshTimer.Tick += (s, e) => CheckLicense();
            _licenseRefreshTimer.Start();
            _messageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _messageTimer.Tick += (a, b) => RefreshMessages();
            _messageTimer.Start();
        }

        public void ShowLauncherPage(bool forward)
        {
            _currentPage = ShellPage.Launcher;
            // Leaving the Nezam context — forget any saved model so a fresh
            // chain can start (the Restore itself is behind a y/n prompt).
            ETABS.Desktop.Nezam.NezamContext.Clear();
            btnBackToNezam.Visibility = Visibility.Collapsed;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            var page = new ETABS.Desktop.Views.Pages.LauncherPage();
            page.DesignerChosen += (s2, e2) => ShowDesignerHome(true);
            page.NezamChosen += (s2, e2) => ShowNezamHome(true);
            SwapContent(page, forward);
        }

        public void ShowCountryPage(bool forward)
        {
            _currentPage = ShellPage.Country;
            // Nothing is open yet — the header starts out empty.
            btnBackToNezam.Visibility = Visibility.Collapsed;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            ShowModelBadge(false);
            SetBrandSub(null);
            var page = new ETABS.Desktop.Views.Pages.CountryPage();
            page.CountryChosen += (s2, code) =>
            {
                _countryCode = code;
                _countryTitle = TitleOfCountry(code);
                ETABS.Desktop.Services.ProjectSession.SetCountry(code);
                ShowHostPage(true);
            };
            SwapContent(page, forward);
        }

        public void ShowHostPage(bool forward)
        {
            _currentPage = ShellPage.Host;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Arrow(Lang.T("shell.back.countries"));
            ShowModelBadge(false);
            SetBrandSub(null);
            var page = new ETABS.Desktop.Views.Pages.HostPage(_countryCode, _countryTitle);
            page.HostChosen += (s2, code) =>
            {
                _hostCode = string.IsNullOrWhiteSpace(code) ? "etabs" : code;
                ShowDesignerHome(true);
            };
            SwapContent(page, forward);
        }

        private static string TitleOfCountry(string code)
        {
            foreach (var c in ETABS.Desktop.Platform.CountryCatalog.All)
                if (c.Code == code) return ETABS.Desktop.Platform.CountryCatalog.Display(c.Code, c.Title);
            return code;
        }

        public void ShowDesignerHome(bool forward)
        {
            _currentPage = ShellPage.DesignerHome;
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Arrow(Lang.T("shell.back.hosts"));
            btnPluginsPage.Visibility = Visibility.Collapsed;
            ShowModelBadge(true);
            SetBrandSub(_hostCode);
            var page = new ETABS.Desktop.Views.Pages.DesignerHomePage(_countryCode, _countryTitle, _hostCode);
            page.ControlChosen += (s2, key) => ShowControl(key);
            page.PluginsRequested += (s2, e2) => ShowPluginsPage(true);
            SwapContent(page, forward);
        }

        public void ShowNezamHome(bool forward)
        {
            _currentPage = ShellPage.NezamHome;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Lang.T("شروع");
            var page = new ETABS.Desktop.Views.Pages.NezamHomePage();
            page.ControlChosen += (s2, key) => ShowControl(key);
            SwapContent(page, forward);
        }

        private UIElement _pickerReturnContent;

        /// <summary>Show a picker page and remember the current page to swap
        /// back to after.</summary>
        public void ShowPickerPage(UserControl picker)
        {
            _pickerReturnContent = contentArea.Children.Count > 0 ? contentArea.Children[0] : null;
            btnBackToNezam.Visibility = Visibility.Collapsed;
            SwapContent(picker, true);
        }
        public void ClosePickerPage()
        {
            btnBackToNezam.Visibility = Visibility.Visible;
            if (_pickerReturnContent != null)
            {
                SwapContent(_pickerReturnContent, false);
                _pickerReturnContent = null;
            }
        }

        private void AppSettings_Click(object sender, RoutedEventArgs e)
        {
            new AppSettingsWindow { Owner = this }.ShowDialog();
        }

        private void Booklet_Click(object sender, RoutedEventArgs e)
        {
            new BookletWindow { Owner = this }.ShowDialog();
        }

        private void Etabs16Export_Click(object sender, RoutedEventArgs e)
        {
            new Etabs16ExportWindow(null, ETABS.Desktop.Services.ProjectSession.OriginalModelPath) { Owner = this }.ShowDialog();
        }

        private void ShowControl(string key)
        {
            _currentPage = ShellPage.Control;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Arrow(Lang.T("shell.back.controls"));
            NavigateToControl(key);
        }

        private void ApplyNezamMode()
        {
            // No left bar any more: the working pages get the whole window and
            // a control picker appears only when one is clicked.
            colSidebar.Width = new GridLength(0);
            sidebarBorder.Visibility = Visibility.Collapsed;
            btnBackToNezam.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Headers show whichever model is loaded in this PC session, with the
        /// control chain it has been through. Called on every model change.
        /// </summary>
        private void RefreshHeaderModel()
        {
            if (txtHeaderModel == null) return;
            if (ProjectSession.HasModel)
            {
                txtHeaderModel.Text = ProjectSession.CurrentModelName;
                var hist = ProjectSession.History;
                if (hist != null && hist.Count > 0)
                    txtHeaderChain.Text = Lang.T("r5fded554d") + hist[hist.Count - 1].ControlName;
                else txtHeaderChain.Text = "";
            }
            else
            {
                txtHeaderModel.Text = Lang.T("shell.model.none");
                txtHeaderChain.Text = "";
            }
        }

        private void ModelBadge_Down(object sender, MouseButtonEventArgs e) { e.Handled = true; }

        private void ModelBadge_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var hist = ProjectSession.History;
                int n = hist == null ? 0 : hist.Count;
                if (n > 0 && !NiceDialog.Confirm(this,
                        Lang.T("model.reset.title"),
                        Lang.T("model.reset.body", n.ToString())))
                    return;
                string path = new ETABS.Desktop.Services.FileDialogService().SelectModelFile(_hostCode);
                if (string.IsNullOrEmpty(path)) return;      // cancelled — keep
                ProjectSession.SetOriginalModel(path);
            }
            catch { }
        }

        private void ModelBadge_Enter(object sender, MouseEventArgs e)
        {
            if (modelBadge != null) modelBadge.Background = TryBrush("RowHover", modelBadge.Background);
        }
        private void ModelBadge_Leave(object sender, MouseEventArgs e)
        {
            if (modelBadge != null) modelBadge.Background = TryBrush("SecondaryColor", null);
        }
        private Brush TryBrush(string key, Brush fallback)
        {
            return TryFindResource(key) as Brush ?? fallback;
        }

        private void ShowModelBadge(bool visible)
        {
            if (modelBadge == null) return;
            modelBadge.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Label naming the active host in capitals; hidden while no
        /// host is chosen.</summary>
        private void SetBrandSub(string hostCode)
        {
            if (txtBrandSub == null) return;
            if (string.IsNullOrWhiteSpace(hostCode))
            {
                txtBrandSub.Text = "";
                txtBrandSub.Visibility = Visibility.Collapsed;
                return;
            }
            txtBrandSub.Text = hostCode.Trim().ToUpperInvariant();
            txtBrandSub.Visibility = Visibility.Visible;
        }

        /// <summary>Prefix a label with a direction-aware arrow.</summary>
        private static string Arrow(string text)
        {
            return Lang.IsRtl ? "→ " + text : "← " + text;
        }
        private void ThemeBadge_Click(object sender, MouseButtonEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = themeBadge, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, FlowDirection = FlowDirection };
            foreach (var code in Theme.Codes)
            {
                var c = code;
                var item = new MenuItem { Header = Theme.NameOf(c), IsCheckable = true, IsChecked = c == Theme.Current };
                item.Click += (a, b) => Theme.Set(c);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void ThemeChanged()
        {
            // A ResourceDictionary swap doesn't redraw hardcoded XAML in a window
            // that is already open, so rebuild the main window with the same
            // size, position and state, then retire this one.
            try
            {
                var fresh = new MainWindow
                {
                    Width = Width, Height = Height, Left = Left, Top = Top,
                    WindowState = WindowState, WindowStartupLocation = WindowStartupLocation.Manual,
                };
                System.Windows.Application.Current.MainWindow = fresh;
                fresh.Show();
                Detach();
                Close();
                return;
            }
            catch { }
        }
        private void Detach()
        {
            Lang.Changed -= LanguageChanged;
            Theme.Changed -= ThemeChanged;
            ETABS.Core.Services.Wallet.Changed -= WalletChanged;
        }

        private void LangBadge_Click(object sender, MouseButtonEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = langBadge, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, FlowDirection = FlowDirection };
            foreach (var code in Lang.Codes)
            {
                var c = code;
                var item = new MenuItem { Header = Lang.NameOf(c), IsCheckable = true, IsChecked = c == Lang.Current };
                item.Click += (a, b) => Lang.Set(c);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void RabetBadge_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the referral panel in the browser; if that fails the status
            // bar shows the address instead.
            try { Process.Start("https://referrals.example/"); }
            catch { if (txtStatus != null) txtStatus.Text = "باز نشد — https://referrals.example/"; }
        }

        /// <summary>
        /// One box for the whole invite flow — the user's link, the two rates
        /// and their running totals — instead of making them open a page to
        /// copy a link. Fetched live so the numbers are never baked in, and if
        /// the panel can't be reached the click says so rather than flashing an
        /// empty box.
        /// </summary>
        private async void InviteBadge_Click(object sender, MouseButtonEventArgs e)
        {
            if (txtStatus != null) txtStatus.Text = Lang.T("invite.loading");
            ETABS.Desktop.Platform.InviteState state = null;
            try { state = await ETABS.Desktop.Platform.MarketClient.InviteStateAsync(); } catch { }
            if (txtStatus != null) txtStatus.Text = "";
            if (state == null || !state.Ok || string.IsNullOrWhiteSpace(state.Link))
            {
                NiceDialog.Warn(this, Lang.T("invite.title"), Lang.T("invite.offline"));
                return;
            }
            ShowInviteDialog(state);
        }

        /// <summary>The invite receipt itself — link, copy button, both rates
        /// and what the referrals have brought in so far.</summary>
        private void ShowInviteDialog(ETABS.Desktop.Platform.InviteState state)
        {
            var body = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };
            body.Children.Add(new TextBlock
            {
                Text = Lang.T("invite.title"), FontSize = 19, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("PrimaryColor"), Margin = new Thickness(0, 0, 0, 10),
            });
            body.Children.Add(new TextBlock
            {
                Text = string.Format(Lang.T("invite.body"), Num(state.RunPercent), Num(state.TopUpPercent)),
                FontSize = 13, LineHeight = 24, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextColor"), Margin = new Thickness(0, 0, 0, 16),
            });

            var link = new TextBox
            {
                Text = state.Link, IsReadOnly = true, FontSize = 13,
                FlowDirection = FlowDirection.LeftToRight,   // a URL — never mirrored
                TextAlignment = TextAlignment.Center,
                Padding = new Thickness(10, 9, 10, 9),
            };
            body.Children.Add(link);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 12, 0, 16),
            };
            var copy = new Button
            {
                Content = Lang.T("invite.copy"), Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 0, 10, 0), FontWeight = FontWeights.Bold, Cursor = Cursors.Hand,
            };
            var outline = TryFindResource("OutlineButtonStyle") as Style; if (outline != null) copy.Style = outline;
            var done = new TextBlock { Text = "", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("NeonTeal") };
            string linkText = state.Link;
            copy.Click += (a, b) =>
            {
                try { Clipboard.SetText(linkText); done.Text = Lang.T("invite.copied"); }
                catch { done.Text = Lang.T("invite.copyfail"); }
            };
            actions.Children.Add(copy);
            actions.Children.Add(done);
            body.Children.Add(actions);

            // Running totals — refreshed every time the box opens.
            body.Children.Add(new Border
            {
                Background = (Brush)FindResource("GlassFill"), BorderBrush = (Brush)FindResource("GlassLine"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 11),
                Child = new TextBlock
                {
                    Text = string.Format(Lang.T("invite.stats"), state.Invited.ToString("#,0"), state.Earnings.ToString("#,0.##")),
                    FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 24,
                },
            });

            var ok = new Button
            {
                Content = Lang.T("nd.ok"), Padding = new Thickness(26, 9, 26, 9),
                Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand, IsDefault = true,
            };
            body.Children.Add(ok);

            var w = new Window
            {
                Title = Lang.T("invite.title"), Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight, MinWidth = 520, ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow, FlowDirection = Lang.Flow,
                Background = (Brush)FindResource("BackgroundColor"), Content = body,
            };
            ok.Click += (a, b) => w.Close();
            w.ShowDialog();
        }

        /// <summary>Percent / money without a trailing .0 — 3% stays "3%".</summary>
        private static string Num(double value)
        {
            return value.ToString("#,0.##");
        }
        private void LanguageChanged()
        {
            ApplyLanguage();
            ShowCountryPage(true);
        }

        private void ApplyLanguage()
        {
            FlowDirection = Lang.Flow;
            if (txtLang != null) txtLang.Text = Lang.CurrentName;
            if (txtTheme != null) txtTheme.Text = Theme.CurrentName;
            if (txtHeaderModelLabel != null) txtHeaderModelLabel.Text = Lang.T("shell.model.label");
            if (modelBadge != null) modelBadge.ToolTip = Lang.T("model.pick.tip");
            if (btnPluginsPage != null) btnPluginsPage.Content = Lang.T("shell.plugins");
            if (txtHintMove != null) txtHintMove.Text = Lang.T("shell.hint.move");
            if (txtHintOpen != null) txtHintOpen.Text = Lang.T("shell.hint.open");
            if (txtHintBack != null) txtHintBack.Text = Lang.T("shell.hint.back");
            if (txtMessages != null) txtMessages.Text = Lang.T("shell.messages");
            if (txtStatus != null) txtStatus.Text = Lang.T("shell.ready");
            if (txtVersion != null) txtVersion.Text = Lang.T("shell.version") + " 5.6.29";
            RefreshHeaderModel();

            // The shell chrome is direction-aware: nav buttons, chips and
            // hints all mirror together when switching to or from a
            // right-to-left language.
            var dir = Lang.Flow;
            if (navButtons != null) navButtons.FlowDirection = dir;
            if (modelBadge != null) modelBadge.FlowDirection = dir;
            if (accountBadge != null) accountBadge.FlowDirection = dir;

            // The account chip's label, colour and glow depend on it.
            try { PaintAccount(); } catch { }
            try { RefreshCredit(); } catch { }
            try { RefreshMessages(); } catch { }
            try { LangSweep.Apply(this); } catch { }
        }

        /// <summary>
        /// Keeps the credit label in step with the wallet. Hooked on
        /// Wallet.Changed and marshalled to the UI thread because Wallet.Set
        /// may be called from a background sync task.
        /// </summary>
        private void WalletChanged()
        {
            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { txtCredit.Text = CreditText(); } catch { }
                }));
            }
            catch { }
        }

        public async void RefreshCredit()
        {
            try
            {
                txtCredit.Text = CreditText();
                await ETABS.Desktop.Platform.MarketClient.SyncWalletAsync();
                txtCredit.Text = CreditText();
                PaintAccount();
                // If the sync reported adjusted runs, say what happened.
                var s = ETABS.Desktop.Platform.MarketClient.LastSync;
                if (s != null)
                {
                    ETABS.Desktop.Platform.MarketClient.LastSync = null;
                    var msg = new System.Collections.Generic.List<string>();
                    if (s.Mismatch > 0) msg.Add(s.Mismatch + " اجرا با قیمتی غیر از قیمت برنامه حساب شد");
                    if (s.Unknown > 0) msg.Add(s.Unknown + " اجرا را سرور نشناخت");
                    if (s.Refused > 0) msg.Add(s.Refused + " اجرا رد شد");
                    System.Windows.MessageBox.Show(string.Join("\n", msg.ToArray()) + "\n\nمبنا همیشه موجودی سرور است، پس اعتبار شما همانی است که الان می\u200Cبینید.",
                        "گزارش اجراها", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch { }
        }

        /// <summary>
        /// Paints the account chip for the current state: its label, tooltip,
        /// cursor and colours. Green only while actually signed in; red while
        /// the account is banned; otherwise the idle colour.
        /// </summary>
        private void PaintAccount()
        {
            try
            {
                bool banned = ETABS.Core.Services.Wallet.IsBanned;
                bool reg = Registered();

                txtLicenseStatus.Text = Lang.T(banned ? "shell.license.banned"
                                                 : (reg ? "shell.license.active" : "shell.license.none"));
                accountBadge.Cursor = (reg && !banned) ? Cursors.Arrow : Cursors.Hand;
                accountBadge.ToolTip = Lang.T(reg ? "shell.license.tip.on" : "shell.license.tip.off");

                // Red = banned, green = signed in, amber = not signed in.
                var c = TryBrush(banned ? "ErrorColor" : (reg ? "SuccessColor" : "WarningColor"), null) as SolidColorBrush;
                if (c == null && !reg && !banned) c = TryBrush("AccentColor", null) as SolidColorBrush;   // idle: keep the familiar teal
                var col = c != null ? c.Color : Color.FromRgb(0x3D, 0xFF, 0xC1);
                accountDot.Fill = new SolidColorBrush(col);
                var glow = accountDot.Effect as DropShadowEffect;
                if (glow != null) glow.Color = col;

                // Match the chip's own frame to the dot, so it reads as one unit.
                accountBadge.Background = TryBrush("SecondaryColor", accountBadge.Background);
                accountBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(136, col.R, col.G, col.B));
            }
            catch { }
        }

        private static bool Registered()
        {
            try
            {
                if (Identity.IsTestAccount) return false;      // a test account never counts as registered
                var s = LicenseState.Load();
                return s != null && !string.IsNullOrWhiteSpace(s.LicenseKey);
            }
            catch { return false; }
        }

        private void AccountBadge_Down(object sender, MouseButtonEventArgs e) { e.Handled = true; }

        private void AccountBadge_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (Registered() && !ETABS.Core.Services.Wallet.IsBanned) return;    // already signed in
                new LicenseGateWindow { Owner = this }.ShowDialog();    // register / sign-in box
                PaintAccount();
                RefreshCredit();
            }
            catch (Exception ex) { NiceDialog.Error(this, Lang.T("err.failed"), ex.Message); }
        }

        private static string CreditText()
        {
            string s = Lang.T("shell.credit") + " " + ETABS.Core.Services.Wallet.Balance;
            string money = ETABS.Core.Services.Wallet.MoneyText;
            if (money.Length > 0) s += "  (" + money + ")";
            if (ETABS.Core.Services.Wallet.IsBanned) s += Lang.T("shell.banned.note");
            if (ETABS.Core.Services.Identity.IsTestAccount)
                s += Lang.T("r528607413") + ETABS.Core.Services.Identity.TestLabel;   // even while banned
            return s;
        }

        public async void RefreshMessages()
        {
            try
            {
                int unread = await ETABS.Desktop.Platform.MarketClient.UnreadCountAsync();
                txtMessages.Text = unread > 0 ? Lang.T("shell.messages.count", unread.ToString()) : Lang.T("shell.messages");
                // unread messages get a brighter, more visible chip
                messagesBadge.Background = new SolidColorBrush(Color.FromArgb((byte)(unread > 0 ? 51 : 20), 110, 118, 245));
                messagesBadge.ToolTip = unread > 0 ? Lang.T("r5839f3533") : Lang.T("xw.e6cdce24");
                messagesDot.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;

                // NEW message arrived while the app was open → pulse to draw the eye.
                if (_lastUnread >= 0 && unread > _lastUnread)
                    PulseMessages();
                _lastUnread = unread;
            }
            catch { }
        }

        private void PulseMessages()
        {
            try
            {
                var pulse = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1.0, To = 0.35, Duration = new System.Windows.Duration(TimeSpan.FromMilliseconds(420)),
                    AutoReverse = true, RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3),
                };
                messagesBadge.BeginAnimation(OpacityProperty, pulse);
            }
            catch { }
        }

        private void MessagesBadge_Click(object sender, MouseButtonEventArgs e)
        {
            var w = new MessagesWindow();
            if (IsLoaded) w.Owner = this; else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowDialog();
            RefreshMessages();   // refresh the unread count after reading
        }

        private void CreditBadge_Click(object sender, MouseButtonEventArgs e)
        {
            var w = new TopUpWindow();
            if (IsLoaded) w.Owner = this; else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.ShowDialog();
            RefreshCredit();   // refresh balance after any transaction
        }

        private void PluginsPage_Click(object sender, RoutedEventArgs e)
        {
            ShowPluginsPage(true);
        }

        public void ShowPluginsPage(bool forward)
        {
            _currentPage = ShellPage.Plugins;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Arrow(Lang.T("shell.back.controls"));
            var page = new ETABS.Desktop.Views.Pages.PluginsPage(_countryCode, _countryTitle, _hostCode);
            page.BackRequested += (a, b) => ShowDesignerHome(false);
            SwapContent(page, forward);
        }

        /// <summary>
        /// Steps back one screen: the designer home may consume the key
        /// itself; a control or the plugins go back to the designer home,
        /// that goes back to the hosts, and the hosts go back to the countries.
        /// </summary>
        private void BackToNezam_Click(object sender, RoutedEventArgs e)
        {
            if (contentArea != null && contentArea.Children.Count > 0 &&
                contentArea.Children[0] is ETABS.Desktop.Views.Pages.DesignerHomePage dh &&
                dh.EscapeHandled())
                return;
            // Leaving a page closes any cached host session so it does not keep
            // holding the model for the rest of the run.
            try { ETABS.Core.Services.EtabsSessionCache.CloseCurrent(); } catch { }
            if (_currentPage == ShellPage.Control || _currentPage == ShellPage.Plugins)
            {
                ShowDesignerHome(false);
                return;
            }
            if (_currentPage == ShellPage.DesignerHome)
            {
                ShowHostPage(false);
                return;
            }
            if (_currentPage == ShellPage.Host)
            {
                ShowCountryPage(false);
            }
        }

        /// <summary>
        /// Opens the shell and, once it has loaded, goes straight to the given
        /// control.
        /// </summary>
        public MainWindow(string startControlKey)
            : this()
        {
            if (!string.IsNullOrEmpty(startControlKey))
            {
                // Defer startControlKey application until Loaded so XAML
                // tree is fully constructed first.
                this.Loaded += (s, e) => NavigateToControl(startControlKey);
            }
        }

        private void LoadControls()
        {
            // One menu entry per registered control, discovered from the
            // registry — never a hard-coded button list that could drift out
            // of step with it. Entries are sorted by name.
            var items = new List<ControlItem>();
            foreach (var c in ControlRegistry.All)
                items.Add(new ControlItem { Key = c.Id, Icon = c.Icon, Name = c.Title ?? c.Key });
            items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            controlsList.ItemsSource = items;
        }

        private void CheckLicense()
        {
            try
            {
                var st = new ETABS.Core.Services.LicenseService().GetCurrentStatus();
                if (!st.IsAuthorized)
                {
                    txtLicenseStatus.Text = Lang.T("r5662aa565") + (string.IsNullOrEmpty(st.Reason) ? Lang.T("") : st.Reason);
                }
                else PaintAccount();
            }
            catch { }
        }

        private void ControlButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            var key = btn.Tag.ToString();
            NavigateToControl(key);
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.Tag == null) return;
            var key = btn.Tag.ToString();
            NavigateToControl(key);
        }

        public void NavigateToControl(string controlId)
        {
            _currentPage = ShellPage.Control;
            btnPluginsPage.Visibility = Visibility.Collapsed;
            // The in-app way out of a tool is the Controls, like every other
            // screen — closing the window is still there, it just is not the
            // only exit any more.
            btnBackToNezam.Visibility = Visibility.Visible;
            btnBackToNezam.Content = Arrow(Lang.T("shell.back.controls"));
            contentArea.Children.Clear();

            // Single dispatch through the registry: a registered id gets its
            // UserControl, anything else shows the honest placeholder.
            ControlManifest manifest;
            if (!ControlRegistry.TryGet(controlId, out manifest))
            {
                ShowPlaceholder(controlId, Lang.T("r5dabdc4c2") + Lang.T(""));
                return;
            }
            string reason;
            var view = ControlRegistry.CreateView(manifest, out reason);
            if (view == null)
            {
                ShowPlaceholder(manifest.Title ?? controlId, reason ?? Lang.T(""));
                return;
            }
            ControlRegistry.HookNavigation(view, NavigateToControl);
            SwapContent(view, forward: true);
            txtStatus.Text = Lang.T("shell.showing", manifest.Title ?? manifest.Key);
        }

        // Switch page with a smooth slide + fade (shared by nav, back, and launcher).
        private void SwapContent(UIElement page, bool forward)
        {
            // The hint row only shows the arrow and Enter hints on pages that
            // really move with them.
            UpdateHints();
            // Credit and messages are picked at startup and never follow the
            // account after that — refresh every page the user reaches.
            RefreshCredit();
            RefreshMessages();
            contentArea.Children.Clear();
            contentArea.Children.Add(page);
            var fe = page as FrameworkElement;
            if (fe == null) return;

            var slide = new TranslateTransform(forward ? 34 : -34, 0);
            var pulse = new ScaleTransform(0.985, 0.985);
            var group = new TransformGroup();
            group.Children.Add(pulse);
            group.Children.Add(slide);
            fe.RenderTransformOrigin = new Point(0.5, 0.5);
            fe.RenderTransform = group;
            fe.Opacity = 0;

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var d = TimeSpan.FromMilliseconds(260);
            var xAnim = new DoubleAnimation(forward ? 34 : -34, 0, d) { EasingFunction = ease };
            var fade = new DoubleAnimation(0, 1, d) { EasingFunction = ease };
            var sAnim = new DoubleAnimation(0.985, 1, d) { EasingFunction = ease };
            slide.BeginAnimation(TranslateTransform.XProperty, xAnim);
            pulse.BeginAnimation(ScaleTransform.ScaleXProperty, sAnim);
            pulse.BeginAnimation(ScaleTransform.ScaleYProperty, sAnim);
            fe.BeginAnimation(OpacityProperty, fade);
        }

        private void UpdateHints()
        {
            if (hintArrows == null) return;
            bool onPicker = _currentPage == ShellPage.DesignerHome
                         || _currentPage == ShellPage.NezamHome;
            bool deeper = _currentPage != ShellPage.Launcher;
            hintArrows.Visibility = onPicker ? Visibility.Visible : Visibility.Collapsed;
            hintEnter.Visibility = onPicker ? Visibility.Visible : Visibility.Collapsed;
            hintEsc.Visibility = deeper ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----- Keyboard navigation (arrows / Enter / Esc) -----

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // A picker must go back to its own Controls — closing the
                // whole window from inside one lost all of that path.
                if (_pickerReturnContent != null) { ClosePickerPage(); e.Handled = true; return; }
                if (_currentPage != ShellPage.Country) { BackToNezam_Click(this, null); e.Handled = true; }
                return;
            }
            if (IsTyping()) return;            // never steal arrows from a text box
            if (PageNav(e.Key)) e.Handled = true;
        }

        private static bool IsTyping()
        {
            var f = System.Windows.Input.Keyboard.FocusedElement;
            return f is TextBox || f is PasswordBox;
        }

        /// <summary>Arrow keys move the selection · Enter opens it — on
        /// whichever picker page is showing.</summary>
        private bool PageNav(Key key)
        {
            int dx;
            switch (key)
            {
                case Key.Right: case Key.Down: dx = 1; break;
                case Key.Left: case Key.Up:    dx = -1; break;
                case Key.Next:  dx = 6; break;
                case Key.Prior: dx = -6; break;
                case Key.Home:  dx = int.MinValue; break;
                case Key.End:   dx = int.MaxValue; break;
                case Key.Return: dx = 0; break;          // 0 = Enter (open)
                default: return false;
            }
            if (contentArea == null || contentArea.Children.Count == 0) return false;

            var host = contentArea.Children[0] as ETABS.Desktop.Views.Pages.CountryPage;
            if (host != null) { return dx == 0 ? host.OpenSelected() : host.Move(dx); }
            var designer = contentArea.Children[0] as ETABS.Desktop.Views.Pages.HostPage;
            if (designer != null) { return dx == 0 ? designer.OpenSelected() : designer.Move(dx); }
            return false;
        }

        private void ShowPlaceholder(string controlName, string reason)
        {
            contentArea.Children.Clear();
            var title = new TextBlock
            {
                Text = Lang.T("r53fbabf77") + controlName,
                FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("PrimaryColor"),
                Margin = new Thickness(0, 0, 0, 20)
            };
            var body = new TextBlock
            {
                Text = reason ?? Lang.T("r562fadb2e"),
                TextWrapping = TextWrapping.Wrap, FontSize = 14,
                Foreground = (Brush)FindResource("TextColor"),
                Margin = new Thickness(0, 0, 0, 20)
            };
            contentArea.Children.Add(title);
            contentArea.Children.Add(body);
            txtStatus.Text = Lang.T("") + controlName;
        }

        // ----- Custom window chrome (drag / max / min / close) -----
        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) { Win_Max(sender, null); return; }
            try { DragMove(); } catch { }
        }
        private void Win_Min(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void Win_Max(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        private void Win_Close(object sender, RoutedEventArgs e) { Close(); }
    }

    public class ControlItem
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
    }
}
