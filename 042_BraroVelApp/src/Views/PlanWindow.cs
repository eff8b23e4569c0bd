/*
 * Shows the current plan, its prices and the way to pay for an upgrade, in one of three layouts
 * chosen from CodeProfile: Canadian English or French, Indian English, or the default Persian
 * form. The radio buttons, text boxes and status labels are fields that are built once and moved
 * into freshly built panels on each Paint, with Detach clearing their old parent first, so choices
 * and typed text survive a redraw. A redraw comes from a plan radio being checked, from
 * PlanGate.Changed through the dispatcher, from RefreshAsync after the window loads or on request,
 * and from Send. Only the Persian layout has a receipt form, and it posts the amount from
 * ShownAmount through PlanGate.RequestPaymentAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BraroVel.App.Services;
using Microsoft.Win32;

namespace BraroVel.App.Views
{
    // پنجرهٔ پلن‌ها: نمایش پلن فعلی، قیمت‌ها و فرم ارسال فیش واریز به سرور.
    public class PlanWindow : Window
    {
        /// <summary>
        /// Opens the window as a modal dialog, and the call blocks until it closes. The owner is
        /// needed because WindowStartupLocation.CenterOwner places the window relative to it.
        /// </summary>
        public static void Open(Window owner) { new PlanWindow { Owner = owner }.ShowDialog(); }

        /// <summary>
        /// The only content of the ScrollViewer. Every PaintBody clears it and refills it from
        /// scratch.
        /// </summary>
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        // گزینه‌ها یک بار ساخته و به نمایش‌های عوض‌شونده منتقل می‌شوند (وگرنه هر تغییر، کنترل
        // باقی‌مانده را ریست می‌کرد و دورهٔ انتخاب‌شده گم می‌شد)
        private readonly RadioButton _planPro = new RadioButton { GroupName = "plan", Margin = new Thickness(0, 4, 0, 4), IsChecked = true };
        /// <summary>
        /// Checked in the constructor when the stored license is a paid Basic plan on this device.
        /// Its IsChecked value drives the Basic property, and so the price labels and the requested
        /// plan.
        /// </summary>
        private readonly RadioButton _planBasic = new RadioButton { GroupName = "plan", Margin = new Thickness(0, 4, 0, 4) };
        /// <summary>
        /// The period radios are never given a Checked handler, so switching period only changes
        /// which amount Send picks and does not redraw. Their Content is rewritten on each paint
        /// with the prices of the selected plan.
        /// </summary>
        private readonly RadioButton _monthly = new RadioButton { GroupName = "period", Margin = new Thickness(0, 4, 0, 4) };
        /// <summary>
        /// Yearly is the default period, and because the control is reused, the user's period
        /// choice survives every repaint.
        /// </summary>
        private readonly RadioButton _yearly = new RadioButton { GroupName = "period", Margin = new Thickness(0, 4, 0, 4), IsChecked = true };
        /// <summary>
        /// Forced left-to-right so that a tracking code typed into the right-to-left Persian window
        /// keeps its character order.
        /// </summary>
        private readonly TextBox _tracking = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        /// <summary>
        /// Filled once by Today() in the constructor. It is reused afterwards, so an edited date is
        /// not overwritten by a repaint.
        /// </summary>
        private readonly TextBox _date = new TextBox();
        /// <summary>
        /// Shows either the "required" hint or a check mark with the chosen file name. PickReceipt
        /// and PaintBody switch its text and colour.
        /// </summary>
        private readonly TextBlock _receiptName = new TextBlock
        {
            Foreground = Theme.B(Theme.Muted), FontSize = 12.5, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Hidden until ShowError runs, and hidden again when Send starts. Because it is reused, an
        /// error set right after a repaint still shows in the new form.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Color.FromRgb(0xB3, 0x26, 0x1E)), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed
        };

        /// <summary>
        /// Holds the Data produced by AssistantPanel.Shrink for the chosen image. Null means no
        /// receipt yet; Send refuses to run with null and clears the field after a successful
        /// request.
        /// </summary>
        private string _receipt;
        /// <summary>
        /// Rebuilt on every Persian paint, so it is null until the first one runs. OnChanged reads
        /// its IsEnabled state to decide whether a repaint is allowed.
        /// </summary>
        private Button _send;
        /// <summary>
        /// True only while PaintBody runs. Checked handlers read it to ignore events that the
        /// painting code itself raises.
        /// </summary>
        private bool _painting;

        // اطلاعات پرداخت/تماس هند (مقدار ثابت)
        private const string IndiaPayUrl = "https://pay.example/link/plans";
        /// <summary>
        /// Fixed payment and contact values for the Indian layout. The URL and email are opened
        /// through OpenUrl, and the handle is only shown on a button label.
        /// </summary>
        private const string IndiaTelegramHandle = "@plans_support";
        private const string IndiaTelegramUrl = "https://t.me/plans_support";
        private const string IndiaEmail = "india@plans-support.example";

        // اطلاعات پرداخت/تماس کانادا (مقدار ثابت)
        private const string CaPayUrl = "https://pay.example/link/plans";
        /// <summary>
        /// Used only by PaintCanadianPlans, where the handle and email are copied to the clipboard
        /// instead of being opened.
        /// </summary>
        private const string CaTelegram = "@plans_support";
        private const string CaEmail = "canada@plans-support.example";

        /// <summary>
        /// Sets up the window, paints it once, then hooks the live-update event and schedules a
        /// server refresh for when the window loads.
        /// </summary>
        public PlanWindow()
        {
            // Canada picks French or English text, India uses English, and every other profile
            // uses the Persian title.
            Title = CodeProfile.Current.IsCanada ? (CodeProfile.Current.IsFrench ? "Forfaits — brarovel Canada" : "Plans — brarovel Canada")
                : CodeProfile.Current.IsIndia ? "Plans — brarovel India" : "پلن‌ها — brarovel";
            // The Indian layout is the widest because it sets three price cards side by side.
            Width = CodeProfile.Current.IsIndia ? 780 : CodeProfile.Current.IsCanada ? 660 : 640;
            // The height follows the content but is capped at the work area minus 40 pixels, so
            // the ScrollViewer scrolls on short screens instead of the window running off them.
            SizeToContent = SizeToContent.Height; MaxHeight = SystemParameters.WorkArea.Height - 40;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // International profiles are laid out left-to-right; the Persian layout runs
            // right-to-left.
            FlowDirection = CodeProfile.Current.IsInternational ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            FontFamily = Theme.Font; FontSize = 14;
            Background = Theme.B(Theme.Win); Foreground = Theme.B(Theme.Ink);
            ResizeMode = ResizeMode.NoResize;
            // Wrapping _body in a ScrollViewer is what makes the MaxHeight cap above scroll the
            // content rather than clip it.
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };

            // Set here and not in PaintBody, so that a repaint keeps any date the user has typed.
            _date.Text = Today();

            // پلن فعلی را پیش‌فرض انتخاب کن (پس از تمدید، کاربر همین مسیر را ادامه می‌دهد)
            var cur = AppServices.CurrentLicense;
            // A license flagged with DeviceMismatch keeps the Pro default, because its paid plan
            // belongs to another machine.
            if (cur != null && cur.IsBasicPaid && !cur.DeviceMismatch) _planBasic.IsChecked = true;

            // رخدادهای رادیوباتن در حین ساخت صفحه هم شلیک می‌کنند؛ _painting از Paint بازگشتی
            // جلوگیری می‌کند.
            _planPro.Checked += (a, b) => { if (!_painting) Paint(); };
            // Only the plan radios trigger a repaint, since the plan changes the shown prices
            // while the period does not.
            _planBasic.Checked += (a, b) => { if (!_painting) Paint(); };
            // The first paint happens before the window is shown. RefreshAsync on Loaded may
            // repaint it again with server data.
            Paint();

            // بازنمایی زنده پس از دریافت قیمت‌های تازه یا تایید/رد درخواست
            PlanGate.Changed += OnChanged;
            // PlanGate.Changed is reached through the type, so it outlives this window. Removing
            // the handler on close stops it from repainting a closed window and keeping it alive.
            Closed += (a, b) => PlanGate.Changed -= OnChanged;

            // Loaded fires once the window is shown, so the server check never delays the window
            // from appearing.
            Loaded += async (a, b) => await RefreshAsync();
        }

        /// <summary>
        /// Repaints only when no send button exists yet or it is enabled. A disabled button, as
        /// during Send or when a request is pending or paying is turned off, blocks the repaint, so
        /// an event raised mid-send cannot rebuild the form under Send.
        /// </summary>
        private void OnChanged()
        {
            // رخداد ممکن است از رشتهٔ پس‌زمینه برسد
            Dispatcher.BeginInvoke(new Action(() => { if (_send == null || _send.IsEnabled) Paint(); }));
        }

        /// <summary>
        /// Builds the default deposit date as year/month/day in the Persian calendar, using
        /// PlanGate.Units for each number.
        /// </summary>
        private static string Today()
        {
            // Shifts UTC by 210 minutes, 3.5 hours, before the calendar parts are read, so the
            // date rolls over at that offset and not at UTC midnight.
            var t = DateTime.UtcNow.AddMinutes(210);
            var pc = new System.Globalization.PersianCalendar();
            // Any '٫' character is stripped from the year. Month and day are padded on the left
            // with '۰' to two characters, so month 3 becomes '۰' followed by Units' text for 3.
            return PlanGate.Units(pc.GetYear(t)).Replace("٫", "") + "/" + PlanGate.Units(pc.GetMonth(t)).PadLeft(2, '۰') +
                   "/" + PlanGate.Units(pc.GetDayOfMonth(t)).PadLeft(2, '۰');
        }

        // وضعیت پلن را از سرور تازه می‌کند؛ اگر اتصال نباشد، وضعیت قبلی می‌ماند.
        private async System.Threading.Tasks.Task RefreshAsync()
        {
            // Without a stored license there is nothing to refresh, and the method returns without
            // repainting.
            var cur = AppServices.CurrentLicense;
            if (cur == null) return;
            try
            {
                // Exceptions from the service call are caught below and only logged, so a network
                // failure leaves the displayed state as it was.
                var r = await AppServices.License.RefreshAsync(cur);
                // Only a successful online answer that carries a license replaces the stored one.
                // An offline or failed result keeps the old state.
                if (r != null && r.Ok && !r.Offline && r.License != null)
                {
                    // Saving first means the new license is persisted before other listeners hear
                    // of it through RaiseChanged.
                    PlanGate.SaveLicense(r.License);
                    AppServices.CurrentLicense = r.License; // نمایش زنده برای همین نمونهٔ پنجره
                    // Notifies every listener, including this window's OnChanged, which queues one
                    // more repaint through the dispatcher.
                    PlanGate.RaiseChanged();
                }
            }
            catch (Exception ex) { AppLog.Write("plan refresh: " + ex.Message); }
            // Runs on every path that has a license, including after an exception, so a manual
            // status check always redraws.
            Paint();
        }

        /// <summary>
        /// A WPF element can have only one parent. The reused fields still sit inside the nested
        /// panels of the previous paint, so they must be removed from those panels before being
        /// added again.
        /// </summary>
        private static void Detach(params FrameworkElement[] items)
        {
            // Only Panel parents are handled. Every reused control is placed directly in a
            // StackPanel, and a control that has no parent yet is skipped.
            foreach (var it in items)
                if (it.Parent is Panel p) p.Children.Remove(it);
        }

        /// <summary>
        /// The flag stays set for the whole of PaintBody, and finally clears it even if painting
        /// throws, so later Checked events are not ignored for good.
        /// </summary>
        private void Paint()
        {
            // PaintBody itself sets IsChecked in some branches, and the Checked handlers would
            // otherwise call Paint again in the middle of the rebuild.
            _painting = true;
            try { PaintBody(); }
            finally { _painting = false; }
        }

        /// <summary>
        /// Rebuilds the whole body. Canada and India have their own layouts; the rest of this
        /// method draws the Persian status card, the last payment note and the receipt form.
        /// </summary>
        private void PaintBody()
        {
            // Clearing removes only the direct children. The reused controls stay attached to the
            // old inner panels until Detach removes them on the next line.
            _body.Children.Clear();
            // Every reused field is listed here, because any of them left attached would make the
            // later Children.Add throw.
            Detach(_monthly, _yearly, _tracking, _date, _receiptName, _error, _planPro, _planBasic);
            // Canada is checked before the license test, because the Canadian layout also works
            // without a license.
            if (CodeProfile.Current.IsCanada) { PaintCanadianPlans(); return; }
            var l = AppServices.CurrentLicense;
            // Without a license the Persian and Indian layouts show only a sign-up prompt.
            if (l == null) { _body.Children.Add(Ui.P("ابتدا ثبت‌نام کنید.")); return; }
            if (CodeProfile.Current.IsIndia) { PaintIndiaBody(l); return; }

            _body.Children.Add(Ui.H1("پلن‌ها"));
            var status = new StackPanel();

            // پلن فعلی دستگاه
            if (l.IsPaid)
            {
                // Any paid license that is not Pro is shown as the Basic plan.
                status.Children.Add(Ui.H2(l.IsPro ? "پلن شما: حرفه‌ای" : "پلن شما: پایه"));
                // With no end date the plan is shown as simply "active", with no date.
                status.Children.Add(Ui.P(l.ProUntilUtc.HasValue ? "فعال تا " + PlanGate.FaDate(l.ProUntilUtc.Value) + "." : "فعال.", 14.5));
                status.Children.Add(Ui.Muted(l.IsPro
                    ? "همهٔ اجراها، «شروع سریع» و بهینه‌سازی هوشمند (دلتا) بدون محدودیت. دستیار هوش مصنوعی با اعتبار جداگانه کار می‌کند (شارژ از بخش دستیار)."
                    : "همهٔ اجراها و «شروع سریع» بدون محدودیت (به‌جز بهینه‌سازی هوشمند دلتا). دستیار هوش مصنوعی با اعتبار جداگانه کار می‌کند.", 13));
                // یادآوری تمدید در روزهای پایانی اشتراک
                var daysLeft = l.ProUntilUtc.HasValue ? (l.ProUntilUtc.Value - PlanGate.ServerNow(l)).TotalDays : 999;
                // The reminder shows when fewer days remain than ProRemindDays, with at least 1.
                // For example, ProRemindDays 7 with 2.3 days left shows 3 days, and a past end
                // date shows 0. Without an end date daysLeft is 999, so no reminder appears.
                if (daysLeft < Math.Max(1, l.ProRemindDays))
                    status.Children.Add(Ui.Note("اشتراک شما " + PlanGate.Units(Math.Max(0, Math.Ceiling(daysLeft))) +
                        " روز دیگر به پایان می‌رسد. برای تمدید، از پایین همین صفحه درخواست دهید.", Theme.Warn, Theme.WarnSoft));
            }
            else if (l.TrialMode)
            {
                // Three trial states follow: the count has not started because there is no start
                // time, the trial has ended, or it is running with its end date.
                status.Children.Add(Ui.H2("پلن شما: رایگان"));
                // The ended flag comes from PlanGate and is used only when a start time exists.
                var ended = PlanGate.TrialEnded(l);
                if (!l.TrialStartUtc.HasValue)
                    status.Children.Add(Ui.P(PlanGate.TrialLine(l) + ". هنوز اجرایی انجام نشده و روزشماری شروع نشده است.", 14.5));
                else if (ended)
                    status.Children.Add(Ui.Note(PlanGate.TrialEndedMessage(l), Theme.Warn, Theme.WarnSoft));
                else
                    status.Children.Add(Ui.P(PlanGate.TrialLine(l) + " (تا " + PlanGate.FaDate(l.TrialEndsUtc.Value) + ").", 14.5));
                // The day count in this text comes from the license's TrialDays and is not fixed.
                status.Children.Add(Ui.Muted("در " + PlanGate.Units(l.TrialDays) + " روز رایگان همه‌چیز باز است: اجرای جامع، پک‌ها، کنترل‌های تکی و «شروع سریع»، بدون سهم و بدون شمارش اجرا. روزشماری از اولین اجرا شروع می‌شود، نه از نصب، و برای هر کاربر و هر دستگاه یک بار است. پس از پایان، پروژه‌ها و نتیجه‌های قبلی همچنان باز می‌شوند. دستیار هوش مصنوعی جدا از پلن‌ها و با اعتبار خودش کار می‌کند.", 12.5));
                // A mismatch note uses the server's DeviceMessage when one is given, and a fixed
                // Persian text otherwise.
                if (l.DeviceMismatch)
                    status.Children.Add(Ui.Note(l.DeviceMessage ?? "پلن پولی شما برای دستگاه دیگری است. با پشتیبانی تماس بگیرید.", Theme.Warn, Theme.WarnSoft));
            }
            else
            {
                // Covers a free license that is not in trial mode, which works on a unit quota.
                status.Children.Add(Ui.H2("پلن شما: رایگان"));
                // The remaining-units line appears only when the quota limit is positive. The
                // per-run costs below always come from the license.
                if (l.QuotaLimit > 0) status.Children.Add(Ui.P(PlanGate.Units(PlanGate.Remaining(l)) + " از " + PlanGate.Units(l.QuotaLimit) + " واحد باقی مانده."));
                status.Children.Add(Ui.Muted("اجرای جامع " + PlanGate.Units(l.CostChain) + " واحد، اجرای هر پک " + PlanGate.Units(l.CostPack) + " واحد و هر کنترل تکی " + PlanGate.Units(l.CostControl) + " واحد؛ «شروع سریع» هم در همین سهم. فقط اجرای موفق حساب می‌شود. پس از اتمام سهم، کنترل‌های تکی همچنان در دسترس می‌مانند. دستیار هوش مصنوعی در همهٔ پلن‌ها با اعتبار جداگانه کار می‌کند.", 12.5));
                if (l.DeviceMismatch)
                    status.Children.Add(Ui.Note(l.DeviceMessage ?? "پلن پولی شما برای دستگاه دیگری است. با پشتیبانی تماس بگیرید.", Theme.Warn, Theme.WarnSoft));
            }
            // The status card is complete here and is added before the payment note and the form.
            _body.Children.Add(Ui.Card(status));

            // آخرین وضعیت پرداخت
            var py = l.Payment; bool pending = py != null && py.Status == "pending";
            // The last payment is shown in one of three ways: pending, approved within 30 days, or
            // rejected. Other status values show nothing.
            if (py != null)
            {
                // The pending note repeats the requested plan, period and amount, and it also
                // disables the send button further down.
                if (pending) _body.Children.Add(Ui.Note("درخواست شما (" + PlanTitle(py.Plan) + "، " + PeriodTitle(py.Period) + "، " + PlanGate.Million(py.AmountMillion) +
                    ") در حال بررسی است. نتیجه همین‌جا و در بالای برنامه نشان داده می‌شود.", Theme.Pri, Theme.PriSoft));
                else if (py.Status == "approved" && (!py.DecidedUtc.HasValue || (DateTime.UtcNow - py.DecidedUtc.Value).TotalDays < 30))
                    _body.Children.Add(Ui.Note("✔ درخواست شما تأیید شد و پلن " + PlanTitle(py.Plan) + (py.ProUntilUtc.HasValue ? " تا " + PlanGate.FaDate(py.ProUntilUtc.Value) : "") + " فعال است.", Theme.Ok, Theme.OkSoft));
                else if (py.Status == "rejected")
                    _body.Children.Add(Ui.Note("درخواست قبلی شما تأیید نشد" + (string.IsNullOrWhiteSpace(py.Reason) ? "." :
                        ": " + py.Reason.TrimEnd('.') + ".") + " می‌توانید دوباره درخواست دهید.", Theme.Warn, Theme.WarnSoft));
            }

            // قیمت‌ها و فرم درخواست
            var pr = l.Prices;
            var form = new StackPanel();
            // مسیر پلن پایه فقط وقتی فعال است که سرور آن را فعال کرده و قیمت پایه داده باشد
            bool basicFlow = l.BasicEnabled && pr != null && pr.BasicMonthly.HasValue &&
                             pr.BasicYearly.HasValue && pr.BasicMonthly.Value > 0;
            // The heading picks one of four texts from whether the user is already paid and
            // whether Basic is offered.
            form.Children.Add(Ui.H2(l.IsPaid ? (basicFlow ? "تمدید یا تغییر پلن" : "تمدید پلن")
                                             : (basicFlow ? "ارتقا به پلن پولی" : "خرید پلن حرفه‌ای")));
            // Without a monthly Pro price the form cannot be built. A warning, the footer and an
            // early return follow, and the radios stay detached for this paint.
            if (pr == null || !pr.Monthly.HasValue)
            {
                form.Children.Add(Ui.Note("قیمت‌ها از سرور دریافت نشد. اتصال اینترنت را بررسی کنید و این پنجره را دوباره باز کنید.", Theme.Warn, Theme.WarnSoft));
                // AddClose is called here too, so the refresh link is still available after a
                // failed price download.
                _body.Children.Add(Ui.Card(form)); AddClose(); return;
            }
            // The content is reset on each paint, because the Canadian layout writes its own texts
            // into the same radios.
            _planPro.Content = PlanChoice("حرفه‌ای", "همهٔ مراحل، «شروع سریع» و بهینه‌سازی هوشمند (دلتا) بدون محدودیت.");
            _planBasic.Content = PlanChoice("پایه", "همهٔ مراحل و «شروع سریع» بدون محدودیت (به‌جز بهینه‌سازی هوشمند دلتا).");
            // The radios are shown only when Basic can be chosen.
            if (basicFlow)
            {
                form.Children.Add(_planPro);
                form.Children.Add(_planBasic);
            }
            else _planPro.IsChecked = true;
            form.Children.Add(Ui.Muted("پلن پولی فقط روی همین دستگاه فعال می‌شود و قابل انتقال به دستگاه دیگر نیست. اعتبار دستیار جداگانه است.", 12.5));
            form.Children.Add(Label("دوره"));
            // Yearly is added before monthly, which matches yearly being the default choice.
            form.Children.Add(_yearly); form.Children.Add(_monthly);
            // Fills both period labels with the prices of the plan selected at this moment.
            ShowPrices();
            // FirstNote returns null when neither period has a discount, and then no note is
            // added.
            var first = FirstNote(pr, Basic); if (first != null) form.Children.Add(first);
            // The payment details come from the server's PayInfo, shown by PayCard.
            form.Children.Add(PayCard.Build(pr.PayInfo));
            // The picker button is new on each paint, while the file-name label beside it is
            // reused.
            var pick = Ui.Outline("انتخاب عکس فیش…", PickReceipt);
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            sp.Children.Add(pick); sp.Children.Add(_receiptName);
            // Only an empty receipt resets the label; a receipt already picked keeps its
            // check-mark name across repaints.
            if (_receipt == null) { _receiptName.Text = "(لازم است)"; _receiptName.Foreground = Theme.B(Theme.Muted); }
            form.Children.Add(sp);
            // Tracking and date boxes are reused, so their text survives repaints. Send trims both
            // before posting.
            form.Children.Add(Label("شمارهٔ پیگیری")); form.Children.Add(_tracking);
            form.Children.Add(Label("تاریخ واریز")); form.Children.Add(_date);
            form.Children.Add(_error);
            // Send is passed as the click action. The margin is set here because Ui.Primary
            // returns a plain button.
            _send = Ui.Primary("ارسال درخواست", Send); _send.Margin = new Thickness(0, 14, 0, 0);
            // Sending is blocked while a request is pending or when the server has turned payments
            // off.
            _send.IsEnabled = !pending && pr.PayEnabled;
            form.Children.Add(_send);
            // Only one explanation is shown, and "payments off" takes precedence over "pending".
            if (!pr.PayEnabled) form.Children.Add(Ui.Muted("ثبت درخواست در حال حاضر امکان‌پذیر نیست. کمی بعد دوباره تلاش کنید.", 12));
            else if (pending) form.Children.Add(Ui.Muted("تا پایان بررسی درخواست قبلی، امکان ارسال درخواست تازه وجود ندارد.", 12));
            _body.Children.Add(Ui.Card(form));

            // The footer with the status-refresh link and the close button ends the Persian
            // layout.
            AddClose();
        }

        // ===== پلن‌ها — نسخه هند (انگلیسی، LTR) =====
        private void PaintIndiaBody(LicenseInfo l)
        {
            // The Indian layout is informational. It has no radios and no receipt form, and
            // payment is made outside the app.
            _body.Children.Add(Ui.H1("Plans — India Edition"));

            var status = new StackPanel();
            // Any unpaid license is labelled as the 14-day trial, whatever its trial state.
            var planLabel = l.IsPro ? "Pro Plan" : l.IsPaid ? "Basic Plan" : "Free Trial (14 days)";
            status.Children.Add(Ui.H2("Your plan: " + planLabel));
            // Paid users get the Pro or Basic feature text; everyone else gets the trial pitch.
            if (l.IsPaid)
            {
                status.Children.Add(Ui.Muted(l.IsPro
                    ? "All IS 456 / IS 1893 / IS 13920 / IS 16700 / IS 2911 runs, GFC & BBS drawings, DBR/IIT reports, Quick Start, and Smart Structural Optimization (Delta) are active."
                    : "All IS 456 / IS 1893 / IS 13920 / IS 16700 / IS 2911 runs, GFC & BBS drawings, DBR/IIT reports, and Quick Start are active (without Delta optimization).", 13));
            }
            else
            {
                status.Children.Add(Ui.Muted("Start with a 14-day full-featured Free Trial (starting from your first run) — includes full chain, step-by-step & single checks, GFC/BBS drawings, DBR/IIT reports, and Smart Optimization (Delta). Then choose the Basic or Pro plan that fits your office workflow.", 13));
            }
            _body.Children.Add(Ui.Card(status));

            // ---- کارت‌های قیمت ----
            var priceGrid = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            // Five columns: three equal star columns for the cards, separated by two fixed
            // 10-pixel gap columns.
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            priceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The trial card passes null for badge and strike price, so BuildIndiaPlanCard leaves
            // both out.
            var trialCard = BuildIndiaPlanCard("Free Trial", "For evaluation & getting started",
                null, null, "Free", "14 days, starting from first run",
                new[] { "✓ Full chain, Step-by-step & Single checks", "✓ Smart Structural Optimization (Delta)", "✓ \"Quick Start\" mode", "✓ Unlimited runs, no quota", "✓ One-time per user & machine" }, false);
            var basicCard = BuildIndiaPlanCard("Basic Plan", "For daily structural office work",
                "First Purchase", "$14", "$10 / mo", "or yearly $80 (standard $120 / yr)",
                new[] { "✓ Unlimited Full, Step-by-step & Single checks", "✓ GFC Drawings (SP 34) & BBS (IS 2502)", "✓ DBR & IIT/NIT Proof-Check Reports", "✗ Without Smart Optimization (Delta)", "✓ Single-machine license (renewal $14/mo)" }, false);
            // The last argument highlights only the Pro card with the thicker accent border.
            var proCard = BuildIndiaPlanCard("Pro Plan", "Complete suite with Smart Optimization",
                "First Purchase", "$35", "$25 / mo", "or yearly $190 (standard $280 / yr)",
                new[] { "✓ Unlimited Full, Step-by-step & Single checks", "✓ Unlimited Smart Optimization (Delta — INR & kg/sq.ft)", "✓ GFC Drawings (SP 34) & BBS (IS 2502)", "✓ DBR & IIT/NIT Proof-Check Reports", "✓ Single-machine license (renewal $35/mo)" }, true);

            // The cards take columns 0, 2 and 4, leaving columns 1 and 3 empty as the gaps.
            Grid.SetColumn(trialCard, 0); Grid.SetColumn(basicCard, 2); Grid.SetColumn(proCard, 4);
            priceGrid.Children.Add(trialCard); priceGrid.Children.Add(basicCard); priceGrid.Children.Add(proCard);
            _body.Children.Add(priceGrid);

            // ---- گام‌ها: پرداخت و فعال‌سازی ----
            var stepsCard = new StackPanel();
            stepsCard.Children.Add(Ui.H2("How to Upgrade & Activate"));
            // These steps spell out the same contact values as the constants below as literal
            // text, so changing a constant does not change this wording.
            stepsCard.Children.Add(Ui.Muted("1) Pay your chosen plan amount (USD) using the secure payment link below.\n" +
                                            "2) Send your payment receipt along with your name & registered mobile number to Telegram (@plans_support) or Email (india@plans-support.example).", 13));

            // لینک قابل خواندن + دکمه‌های عمل
            var payUrlBox = new TextBox
            {
                Text = IndiaPayUrl,
                IsReadOnly = true,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
                FontSize = 12.5,
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 10, 0, 8),
                FlowDirection = FlowDirection.LeftToRight
            };
            // A read-only box lets the user select and copy the link by hand, even if the buttons
            // below fail.
            stepsCard.Children.Add(payUrlBox);

            // A WrapPanel lets the four buttons flow onto a second row when the window is too
            // narrow for them.
            var btnRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
            var openPayBtn = Ui.Primary("Open Payment Link", () => OpenUrl(IndiaPayUrl));
            openPayBtn.Margin = new Thickness(0, 0, 8, 6);
            // Declared before it is assigned, so that the click lambda can refer to the button it
            // belongs to.
            Button copyPayBtn = null;
            copyPayBtn = Ui.Outline("Copy Payment Link", () =>
            {
                try
                {
                    Clipboard.SetText(IndiaPayUrl);
                    // The label changes only after the clipboard write succeeds. If it throws, the
                    // catch swallows it and the label stays as it was.
                    copyPayBtn.Content = "✓ Copied";
                    // Each click starts its own two-second timer, which stops itself on its first
                    // tick and restores the label.
                    var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += (a, b) => { t.Stop(); copyPayBtn.Content = "Copy Payment Link"; };
                    t.Start();
                }
                catch { }
            });
            copyPayBtn.Margin = new Thickness(0, 0, 8, 6);

            // The button shows the handle but opens the separate URL constant.
            var tgBtn = Ui.Outline("Telegram: " + IndiaTelegramHandle, () => OpenUrl(IndiaTelegramUrl));
            tgBtn.Margin = new Thickness(0, 0, 8, 6);
            // Opens a mailto link whose subject is already URL-encoded, with %20 for each space.
            var emailBtn = Ui.Outline("Email: " + IndiaEmail, () => OpenUrl("mailto:" + IndiaEmail + "?subject=brarovel%20India%20Plan%20Receipt"));
            emailBtn.Margin = new Thickness(0, 0, 8, 6);

            btnRow.Children.Add(openPayBtn);
            btnRow.Children.Add(copyPayBtn);
            btnRow.Children.Add(tgBtn);
            btnRow.Children.Add(emailBtn);
            stepsCard.Children.Add(btnRow);

            // Renewal prices are fixed text here, with no values from the server.
            stepsCard.Children.Add(Ui.Muted("First-purchase discount applies once to one option; standard renewal is $14/month or $120/year (Basic) and $35/month or $280/year (Pro).", 11.5));

            _body.Children.Add(Ui.Card(stepsCard));

            // The shared footer is used here, so the Indian layout shows its refresh and close
            // labels in Persian.
            AddClose();
        }

        // کارت قیمت پلن (هند)
        private static Border BuildIndiaPlanCard(string title, string subtitle,
            string badge, string strikePrice, string mainPrice, string subPrice, string[] bullets, bool highlight)
        {
            // Builds the card top to bottom: optional badge, title, subtitle, optional struck
            // price, main price, sub-price, then the bullets.
            var sp = new StackPanel();

            // نشان تخفیف (فقط پلن‌های پولی)
            if (!string.IsNullOrEmpty(badge))
            {
                // A corner radius of 999 rounds the short badge into a pill shape.
                var badgeBorder = new Border
                {
                    Background = Theme.B(Color.FromRgb(0xE0, 0x7B, 0x22)),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(8, 2, 8, 2),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 0, 4),
                    Child = new TextBlock { Text = badge, Foreground = System.Windows.Media.Brushes.White, FontSize = 10.5, FontWeight = FontWeights.Bold }
                };
                sp.Children.Add(badgeBorder);
            }

            sp.Children.Add(new TextBlock
            {
                Text = title, FontSize = 16, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = subtitle, FontSize = 11.5, Foreground = Theme.B(Theme.Muted),
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 8)
            });

            // The struck-through original price appears only when one is given, so the free card
            // shows just its main price.
            if (!string.IsNullOrEmpty(strikePrice))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = strikePrice, FontSize = 13, Foreground = Theme.B(Theme.Muted),
                    TextDecorations = System.Windows.TextDecorations.Strikethrough,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            sp.Children.Add(new TextBlock
            {
                Text = mainPrice, FontSize = 24, FontWeight = FontWeights.Bold,
                Foreground = Theme.B(Theme.Pri), HorizontalAlignment = HorizontalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = subPrice, FontSize = 11.5, Foreground = Theme.B(Theme.Muted),
                HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10)
            });

            foreach (var b in bullets)
            {
                // A bullet starting with "✗" marks a missing feature and is drawn in the same red
                // as the form's error text.
                bool off = b.StartsWith("✗");
                sp.Children.Add(new TextBlock
                {
                    Text = b, FontSize = 11.8, Foreground = Theme.B(off ? Color.FromRgb(0xB3, 0x26, 0x1E) : Theme.Ink),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3)
                });
            }

            // A highlighted card gets a 2-pixel border in the primary colour; others get a 1-pixel
            // line border.
            return new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Theme.B(highlight ? Theme.Pri : Theme.Line),
                BorderThickness = new Thickness(highlight ? 2 : 1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 12, 12, 12),
                Child = sp
            };
        }

        /// <summary>
        /// UseShellExecute hands the URL or mailto link to the system's default handler. Any
        /// failure is swallowed without a message.
        /// </summary>
        private static void OpenUrl(string url)
        { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        // ===================================================================
        // پلن‌ها — نسخه کانادا (English / Français)
        // ===================================================================
        private void PaintCanadianPlans()
        {
            // French is read once, and every text below picks between French and English with it.
            bool fr = CodeProfile.Current.IsFrench;
            // The license may be null here. Every use below checks for that, and a missing license
            // falls back to the trial wording.
            var l = AppServices.CurrentLicense;

            _body.Children.Add(Ui.H1(fr ? "Forfaits" : "Plans"));

            var status = new StackPanel();
            // Paid users see Pro or Basic; anyone else, including users with no license, sees the
            // trial label.
            var planLabel = l != null && l.IsPaid ? (l.IsPro ? (fr ? "Votre forfait : Pro" : "Your plan: Pro") : (fr ? "Votre forfait : Essentiel (Basic)" : "Your plan: Basic")) :
                                                    (fr ? "Votre forfait : Essai gratuit (14 jours)" : "Your plan: Free Trial (14 days)");
            status.Children.Add(Ui.H2(planLabel));
            status.Children.Add(Ui.Muted(fr
                ? "Essai complet de 14 jours dès la première exécution : chaîne complète, étape par étape, 20 contrôles individuels, optimisation intelligente (Delta) et démarrage rapide. Une fois par utilisateur et par ordinateur."
                : "14-day full-featured free trial starting from your first run: full chain, step-by-step, 20 single checks, Smart Structural Optimization (Delta) and Quick Start. One-time per user & machine.", 12.8));
            _body.Children.Add(Ui.Card(status));

            // Forfaits payants
            var sel = new StackPanel();
            sel.Children.Add(Ui.H2(fr ? "Passer au forfait Essentiel ou Pro" : "Upgrade to Basic or Pro Plan"));

            // The shared radios get Canadian content, and checking one still triggers a repaint
            // through the constructor's handlers.
            _planPro.Content = PlanChoice(fr ? "Forfait Pro (Recommandé)" : "Pro Plan (Recommended)",
                fr ? "Exécutions illimitées + Optimisation intelligente (Delta) illimitée + Démarrage rapide + Support complet · Licence 1 poste." : "Unlimited Full, Step-by-step & Single-check runs + Unlimited Smart Optimization (Delta) + Quick Start + Engineering support · Single-machine license.");
            _planBasic.Content = PlanChoice(fr ? "Forfait Essentiel (Basic)" : "Basic Plan",
                fr ? "Exécutions illimitées + Démarrage rapide + Support complet (sans optimisation Delta) · Licence 1 poste." : "Unlimited Full, Step-by-step & Single-check runs + Quick Start + Engineering support (without Smart Optimization / Delta) · Single-machine license.");
            // Both plans are always offered here, with no check against server settings.
            sel.Children.Add(_planPro);
            sel.Children.Add(_planBasic);

            // Période de facturation
            sel.Children.Add(Label(fr ? "Période de facturation" : "Billing period"));
            // Read at paint time. Choosing the other plan repaints through its Checked handler,
            // which swaps these amounts.
            bool basic = _planBasic.IsChecked == true;
            // Amounts are fixed in USD: Basic 120 regular and 80 first-purchase a year, 14 and 10
            // a month; Pro 280 and 190 a year, 35 and 25 a month.
            _yearly.Content = CaPriceLine(fr ? "Annuel" : "Yearly", basic ? 120 : 280, basic ? 80 : 190, fr);
            _monthly.Content = CaPriceLine(fr ? "Mensuel" : "Monthly", basic ? 14 : 35, basic ? 10 : 25, fr);
            sel.Children.Add(_yearly);
            sel.Children.Add(_monthly);
            sel.Children.Add(Ui.Muted(fr
                ? "La réduction de premier achat s'applique une seule fois à l'une des options ; le renouvellement standard est de 14 $/mois ou 120 $/an (Essentiel) et 35 $/mois ou 280 $/an (Pro)."
                : "First-purchase discount applies once to one option; standard renewal is $14/month or $120/year (Basic) and $35/month or $280/year (Pro).", 12));

            // ---- Paiement et reçu (section intégrée) ----
            var payCard = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = fr ? "Paiement et activation" : "Payment & Activation", FontWeight = FontWeights.Bold, FontSize = 14.5, Foreground = Theme.B(Theme.Pri), Margin = new Thickness(0, 0, 0, 6) },
                    Ui.Muted(fr ? "1. Effectuez le paiement du montant sélectionné via le lien sécurisé ci-dessous :" : "1. Pay the selected plan amount using the secure payment link below:", 12.8)
                }
            };

            var payUrlBox = new TextBox
            {
                Text = CaPayUrl, IsReadOnly = true, FontSize = 12, Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 6, 0, 8), FlowDirection = FlowDirection.LeftToRight
            };
            payCard.Children.Add(payUrlBox);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var openPayBtn = Ui.Primary(fr ? "Ouvrir le lien de paiement" : "Open Payment Link", () =>
            {
                // Unlike OpenUrl, a failure here is reported to the user through Ui.Say.
                try { Process.Start(new ProcessStartInfo(CaPayUrl) { UseShellExecute = true }); } catch (Exception ex) { Ui.Say(this, ex.Message); }
            });
            // Both the link and the contacts below are copied rather than opened. CopyText
            // confirms the copy with a message.
            var copyPayBtn = Ui.Outline(fr ? "Copier le lien" : "Copy Link", () => CopyText(CaPayUrl));
            copyPayBtn.Margin = new Thickness(8, 0, 0, 0);
            btnRow.Children.Add(openPayBtn);
            btnRow.Children.Add(copyPayBtn);
            payCard.Children.Add(btnRow);

            payCard.Children.Add(Ui.Muted(fr ? "2. Envoyez votre reçu de paiement (avec votre nom et numéro enregistré) à l'une des adresses suivantes pour activation :" : "2. Send your payment receipt (with your name & registered phone) to either address below for activation:", 12.8));
            var contactRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 2) };
            var tgBtn = Ui.Outline("Telegram: " + CaTelegram, () => CopyText(CaTelegram));
            var emailBtn = Ui.Outline("Email: " + CaEmail, () => CopyText(CaEmail));
            emailBtn.Margin = new Thickness(8, 0, 0, 0);
            contactRow.Children.Add(tgBtn);
            contactRow.Children.Add(emailBtn);
            payCard.Children.Add(contactRow);

            // The payment section is nested as a tinted card inside the selection card.
            var payBorder = Ui.Card(payCard, Theme.PriSoft, Theme.Pri);
            payBorder.Margin = new Thickness(0, 12, 0, 0);
            sel.Children.Add(payBorder);

            _body.Children.Add(Ui.Card(sel));

            // Actions du pied de page
            var bottom = Ui.Footer(
                Ui.Link(fr ? "Vérifier le statut" : "Check status again", async () => await RefreshAsync()),
                Ui.Outline(fr ? "Fermer" : "Close", Close));
            // The Canadian layout builds its own footer with French or English labels instead of
            // calling AddClose.
            _body.Children.Add(bottom);
        }

        /// <summary>
        /// Writes the period, then the first-purchase price in bold, then the regular price struck
        /// through. For example, the yearly Basic line reads "$80 USD", then "(First Purchase;
        /// instead of $120 USD)".
        /// </summary>
        private static UIElement CaPriceLine(string period, int regularUsd, int firstUsd, bool fr)
        {
            return new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Inlines =
                {
                    new Run(period + ": ") { FontWeight = FontWeights.SemiBold },
                    new Run("$" + firstUsd + " USD") { FontWeight = FontWeights.Bold, Foreground = Theme.B(Theme.Ok) },
                    new Run(fr ? "  (1er achat ; au lieu de " : "  (First Purchase; instead of ") { Foreground = Theme.B(Theme.Muted) },
                    new Run("$" + regularUsd + " USD") { Foreground = Theme.B(Theme.Muted), TextDecorations = System.Windows.TextDecorations.Strikethrough },
                    new Run(")") { Foreground = Theme.B(Theme.Muted) }
                }
            };
        }

        /// <summary>
        /// The confirmation is shown only after a successful copy; a clipboard failure is ignored
        /// without a message.
        /// </summary>
        private void CopyText(string value)
        {
            try { Clipboard.SetText(value); var fr = CodeProfile.Current.IsFrench; Ui.Say(this, (fr ? "Copié dans le presse-papiers : " : "Copied to clipboard: ") + value); }
            catch { }
        }

        /// <summary>
        /// Shared footer for the Persian and Indian layouts. Its refresh link runs RefreshAsync,
        /// which always repaints when a license exists.
        /// </summary>
        private void AddClose()
        {
            var refresh = Ui.Link("بررسی دوبارهٔ وضعیت", async () => await RefreshAsync());
            _body.Children.Add(Ui.Footer(refresh, Ui.Outline("بستن", Close)));
        }

        /// <summary>
        /// Only an explicit true counts, so a null IsChecked means Pro.
        /// </summary>
        private bool Basic { get { return _planBasic.IsChecked == true; } }

        // قیمت‌های هر گزینه + برچسب قیمت هر دوره (با تخفیف اولین خرید)
        private void ShowPrices()
        {
            // Without a license or prices the period labels keep their previous content.
            var l = AppServices.CurrentLicense; var pr = l == null ? null : l.Prices;
            if (pr == null) return;
            // Basic picks the Basic price fields; otherwise the Pro fields are used. Each label
            // gets its regular price, its first-purchase price and the eligibility flag.
            if (Basic)
            {
                _monthly.Content = PriceLine("ماهانه", pr.BasicMonthly, pr.BasicMonthlyFirst, pr.FirstEligible);
                _yearly.Content = PriceLine("سالانه", pr.BasicYearly, pr.BasicYearlyFirst, pr.FirstEligible);
            }
            else
            {
                _monthly.Content = PriceLine("ماهانه", pr.Monthly, pr.MonthlyFirst, pr.FirstEligible);
                _yearly.Content = PriceLine("سالانه", pr.Yearly, pr.YearlyFirst, pr.FirstEligible);
            }
        }

        /// <summary>
        /// Draws the plan name in bold followed by a muted description, as one wrapping line of
        /// radio content.
        /// </summary>
        private static UIElement PlanChoice(string title, string text)
        {
            return new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Inlines = { new Run(title) { FontWeight = FontWeights.Bold }, new Run(" — " + text) { Foreground = Theme.B(Theme.Muted) } }
            };
        }

        /// <summary>
        /// Any value other than "basic" is treated as Pro.
        /// </summary>
        private static string PlanTitle(string plan) { return plan == "basic" ? "پایه" : "حرفه‌ای"; }

        /// <summary>
        /// A discount exists only when both prices are present, the first price is above zero, and
        /// it is strictly lower. For example, price 10 with first 8 is true, while first 0 or first
        /// 12 is false.
        /// </summary>
        private static bool HasDiscount(double? price, double? first)
        { return first.HasValue && first.Value > 0 && price.HasValue && first.Value < price.Value; }

        /// <summary>
        /// Draws one period's price label in one of three ways, depending on whether a discount
        /// exists and whether this user may still use it.
        /// </summary>
        private static UIElement PriceLine(string title, double? price, double? first, bool eligible)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
            tb.Inlines.Add(new Run(title + ": ") { FontWeight = FontWeights.SemiBold });
            // With no real discount, only the regular price is shown, formatted by
            // PlanGate.Million.
            if (!HasDiscount(price, first)) tb.Inlines.Add(new Run(PlanGate.Million(price)));
            else if (eligible)
            {
                // واجد تخفیف اولین خرید
                tb.Inlines.Add(new Run(PlanGate.Million(first)) { FontWeight = FontWeights.Bold, Foreground = Theme.B(Theme.Ok) });
                tb.Inlines.Add(new Run("  (اولین خرید؛ به‌جای ") { Foreground = Theme.B(Theme.Muted) });
                tb.Inlines.Add(new Run(PlanGate.Million(price)) { Foreground = Theme.B(Theme.Muted), TextDecorations = System.Windows.TextDecorations.Strikethrough });
                tb.Inlines.Add(new Run(")") { Foreground = Theme.B(Theme.Muted) });
            }
            else
            {
                // تخفیف برای این شخص قبلاً استفاده شده
                tb.Inlines.Add(new Run(PlanGate.Million(price)) { FontWeight = FontWeights.Bold });
                // When a discount exists but the user is not eligible, the regular price is bold
                // and the discounted price is shown struck through as first-purchase only.
                tb.Inlines.Add(new Run("  (") { Foreground = Theme.B(Theme.Muted) });
                tb.Inlines.Add(new Run(PlanGate.Million(first)) { Foreground = Theme.B(Theme.Muted), TextDecorations = System.Windows.TextDecorations.Strikethrough });
                tb.Inlines.Add(new Run(" فقط برای اولین خرید)") { Foreground = Theme.B(Theme.Muted) });
            }
            return tb;
        }

        // توضیح تخفیف اولین خرید و وضعیت تخفیف همین کاربر
        private static UIElement FirstNote(PlanPrices pr, bool basic)
        {
            // The four prices are taken from the Basic or Pro fields according to the plan passed
            // in.
            double? monthly = basic ? pr.BasicMonthly : pr.Monthly;
            double? yearly = basic ? pr.BasicYearly : pr.Yearly;
            double? fm = basic ? pr.BasicMonthlyFirst : pr.MonthlyFirst;
            double? fy = basic ? pr.BasicYearlyFirst : pr.YearlyFirst;
            // With no discount on either period there is nothing to explain, so the form gets no
            // note.
            if (!HasDiscount(monthly, fm) && !HasDiscount(yearly, fy)) return null;
            // This shared sentence states the regular monthly and yearly prices after the
            // discount.
            var both = "قیمت ماهانه " + PlanGate.Million(monthly) + " و سالانه " + PlanGate.Million(yearly) + " است.";
            // Eligible users are told the discount applies once and to one period only.
            if (pr.FirstEligible)
                return Ui.Note("تخفیف اولین خرید فقط یک بار و فقط برای یکی از گزینه‌ها (ماهانه یا سالانه) اعمال می‌شود. پس از آن، " + both,
                    Theme.Pri, Theme.PriSoft);
            // FirstUsedOwn is a nullable bool, so only an explicit true selects the "you already
            // used it" note.
            if (pr.FirstUsedOwn == true)
            {
                // The period and date are added only when the server sent them. A missing date
                // drops the whole parenthesis; a missing period drops just that part.
                var when = pr.FirstUsedUtc.HasValue
                    ? " (" + (string.IsNullOrEmpty(pr.FirstUsedPeriod) ? "" : PeriodTitle(pr.FirstUsedPeriod) + "، ") + PlanGate.FaDate(pr.FirstUsedUtc.Value) + ")"
                    : "";
                return Ui.Note("تخفیف اولین خرید را در خرید قبلی خود" + when + " استفاده کرده‌اید. این تخفیف فقط یک بار اعمال می‌شود؛ اکنون " + both,
                    Theme.Ink, Theme.Side);
            }
            // Any other case is treated as not eligible by purchase history, and the note points
            // the user to support.
            return Ui.Note("تخفیف اولین خرید فقط یک بار برای هر شخص اعمال می‌شود و طبق سابقهٔ خریدها برای شما فعال نیست؛ اکنون " + both +
                " اگر تاکنون پلن پولی نخریده‌اید، با پشتیبانی تماس بگیرید تا موضوع بررسی و تخفیف برای شما فعال شود.", Theme.Ink, Theme.Side);
        }

        // مبلغی که همین لحظه نمایش داده می‌شود؛ سرور فقط همین مبلغ را می‌پذیرد
        private static double ShownAmount(PlanPrices pr, bool yearly, bool basic)
        {
            // Picks the regular price from plan and period. For example, Basic with yearly gives
            // BasicYearly.
            double? price = basic ? yearly ? pr.BasicYearly : pr.BasicMonthly
                                  : yearly ? pr.Yearly : pr.Monthly;
            double? first = basic ? yearly ? pr.BasicYearlyFirst : pr.BasicMonthlyFirst
                                  : yearly ? pr.YearlyFirst : pr.MonthlyFirst;
            // The first-purchase price is sent only when the user is eligible and it is a real
            // discount; otherwise the regular price is sent, or 0 if it is missing. For example,
            // Yearly 12 with YearlyFirst 9 gives 9 for an eligible user and 12 for one who is not.
            return pr.FirstEligible && HasDiscount(price, first) ? first.Value : (price ?? 0);
        }

        /// <summary>
        /// Any value other than "yearly" is shown as monthly.
        /// </summary>
        private static string PeriodTitle(string p) { return p == "yearly" ? "سالانه" : "ماهانه"; }

        /// <summary>
        /// Muted caption placed above a group of inputs in the forms.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 10, 0, 4) };
        }

        private void PickReceipt()
        {
            // The first filter lists image types. The second, "*.*", lets the user pick any file,
            // which Shrink then has to read.
            var dlg = new OpenFileDialog { Filter = "عکس (jpg، png)|*.jpg;*.jpeg;*.png;*.bmp|همه|*.*", Title = ("عکس فیش واریز") };
            // Cancelling leaves any earlier receipt and its label unchanged.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The shrunk image data is what Send posts. If Shrink throws, the catch clears
                // _receipt, so Send will ask for a new image.
                _receipt = AssistantPanel.Shrink(dlg.FileName).Data;
                _receiptName.Text = "✔ " + Path.GetFileName(dlg.FileName);
                _receiptName.Foreground = Theme.B(Theme.Ok);
            }
            catch (Exception ex) { _receipt = null; ShowError("این عکس خوانده نشد: " + ex.Message); }
        }

        /// <summary>
        /// Async void because it runs as a button action. Every exception is caught inside, so none
        /// escapes to the dispatcher.
        /// </summary>
        private async void Send()
        {
            // Checked before the button is disabled, so a missing receipt leaves the form ready to
            // use.
            if (_receipt == null) { ShowError("عکس فیش واریز را انتخاب کنید."); return; }
            _error.Visibility = Visibility.Collapsed;
            // The "sending" text is also the marker that finally checks to decide whether to
            // restore the button.
            _send.IsEnabled = false; _send.Content = ("در حال ارسال…");
            try
            {
                var l = AppServices.CurrentLicense;
                // The period and plan are read once, and the same values are used for the amount,
                // the request and the price check after a failure.
                bool yearly = _yearly.IsChecked == true;
                bool basic = Basic;
                // A missing license or missing prices sends 0 as the shown amount.
                double shown = l == null || l.Prices == null ? 0 : ShownAmount(l.Prices, yearly, basic);
                // The result is a pair: Item1 for success and Item2 for the message shown to the
                // user either way.
                var r = await PlanGate.RequestPaymentAsync(yearly ? "yearly" : "monthly", shown, _receipt,
                    (_tracking.Text ?? "").Trim(), (_date.Text ?? "").Trim(), basic ? "basic" : "pro");
                if (!r.Item1)
                {
                    // اگر قیمت درحین انتخاب تخفیف مصرف شده باشد، نما به مبلغ تازه برمی‌گردد
                    var now = AppServices.CurrentLicense;
                    // If the server-side amount changed while the user was choosing, for example
                    // because the discount was used up, the form is repainted so it shows the new
                    // amount. The 0.0001 tolerance avoids false mismatches when comparing doubles.
                    if (now != null && now.Prices != null &&
                        Math.Abs(ShownAmount(now.Prices, yearly, basic) - shown) > 0.0001)
                    { _send.Content = "ارسال درخواست"; Paint(); }
                    // The receipt is kept after a failure, so the user can resend without picking
                    // the image again.
                    ShowError(r.Item2); return;
                }
                // Cleared only after success, so the next paint shows the "required" hint again.
                _receipt = null;
                // Paint replaces _send with a new button whose enabled state follows the refreshed
                // pending status.
                _send.Content = "ارسال درخواست"; Paint();
                Ui.Say(this, r.Item2);
            }
            catch (Exception ex)
            {
                // کاربر در صورت بروز مشکل، درخواست خود را دوباره ارسال می‌کند
                AppLog.Write("pay request: " + ex);
                ShowError("درخواست ارسال نشد. کمی بعد دوباره تلاش کنید.");
            }
            finally
            {
                // Restores the button only if it still shows "sending": after an exception or a
                // failure without repaint. A repaint has already put a new button in its place.
                if (_send != null && (_send.Content as string) == "در حال ارسال…") { _send.Content = "ارسال درخواست"; _send.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Leaves the error visible until the next Send starts and hides it.
        /// </summary>
        private void ShowError(string text) { _error.Text = text; _error.Visibility = Visibility.Visible; }
    }
}
