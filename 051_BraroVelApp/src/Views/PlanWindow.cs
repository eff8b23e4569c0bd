/*
 * A modal WPF window that shows the signed-in user's plan status, the paid-plan price list and a
 * manual payment form, and sends the payment request to the server. Each repaint clears the body
 * and rebuilds it from AppServices.CurrentLicense. The plan and period radios, text boxes and
 * labels are long-lived fields that are detached from their old parents and re-added on each pass.
 * RefreshAsync re-reads the license on load and on demand, then repaints. PlanGate.Changed also
 * triggers a repaint, and Send submits the chosen plan, period, shown amount, receipt image,
 * tracking text and date through PlanGate.RequestPaymentAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BraroVel.App.Services;
using Microsoft.Win32;

namespace BraroVel.App.Views
{
    /// <summary>
    /// Subscription management: current plan, pro/basic price list and the manual payment
    /// request, sent in-app.
    /// </summary>
    public class PlanWindow : Window
    {
        /// <summary>
        /// Root panel inside the scroll viewer; PaintBody empties and refills it on each pass.
        /// </summary>
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(26, 20, 26, 20) };
        // Built once: rebuilding inside Paint() left stale detached instances that kept their
        // Checked handlers alive, so every repaint added another handler.
        private readonly RadioButton _planPro = new RadioButton { GroupName = "plan", Margin = new Thickness(0, 4, 0, 4), IsChecked = true };
        private readonly RadioButton _planBasic = new RadioButton { GroupName = "plan", Margin = new Thickness(0, 4, 0, 4) };
        private readonly RadioButton _monthly = new RadioButton { GroupName = "period", Margin = new Thickness(0, 4, 0, 4) };
        private readonly RadioButton _yearly = new RadioButton { GroupName = "period", Margin = new Thickness(0, 4, 0, 4), IsChecked = true };
        private readonly TextBox _tracking = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        private readonly TextBox _date = new TextBox();
        private readonly TextBlock _receiptName = new TextBlock
        {
            Foreground = Theme.B(Theme.Muted),
            FontSize = 12.5,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Hidden until ShowError sets its text; Send collapses it again before each attempt.
        /// </summary>
        private readonly TextBlock _error = new TextBlock
        {
            Foreground = Theme.B(Theme.Hex("#B3261E")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        /// <summary>
        /// Replaced by a fresh button on each full paint. OnChanged and Send's finally block read
        /// whichever instance is current.
        /// </summary>
        private Button _send;
        /// <summary>
        /// Receipt image data from AssistantPanel.Shrink. Null means no receipt is chosen, and Send
        /// refuses to go on without one. It survives repaints and is cleared only after a
        /// successful send or a failed read.
        /// </summary>
        private string _receipt;
        // True while Paint() is wiring controls: loading a saved "basic" preference must not
        // fire PaintBody from inside itself, or the outer pass adds its children afterwards
        // and the price card / pay assist end up duplicated.
        private bool _painting;

        /// <summary>
        /// Blocks until the dialog closes, with the given window as owner so CenterOwner has a
        /// reference.
        /// </summary>
        public static void Open(Window owner)
        {
            new PlanWindow { Owner = owner }.ShowDialog();
        }

        public PlanWindow()
        {
            Title = "پلن‌ها — brarovel";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            // The payment section ends with the send button and pushed it off-screen: keep the
            // height inside the work area and scroll instead.
            MaxHeight = SystemParameters.WorkArea.Height - 40;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            FontSize = 14;
            Background = Theme.B(Theme.Win);
            Foreground = Theme.B(Theme.Ink);
            ResizeMode = ResizeMode.NoResize;
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };
            // Prefilled with today's Persian-calendar date; the user can edit it before sending.
            _date.Text = Today();
            var lic = AppServices.CurrentLicense;
            // Preselects the basic tier for a paid-basic license on this device. This runs before
            // the Checked handlers are attached, so it does not repaint.
            if (lic != null && lic.IsBasicPaid && !lic.DeviceMismatch) _planBasic.IsChecked = true;
            // Switching tier repaints so the price labels, first-purchase note and headings follow
            // the new tier. The _painting guard stops PaintBody's own IsChecked changes from
            // re-entering.
            _planPro.Checked += (a, b) => { if (!_painting) Paint(); };
            _planBasic.Checked += (a, b) => { if (!_painting) Paint(); };
            Paint();
            // The static event is unsubscribed on Closed so a closed window stops repainting.
            PlanGate.Changed += OnChanged;
            Closed += (a, b) => PlanGate.Changed -= OnChanged;
            // Refreshes the license once the window is shown. The first Paint above uses whatever
            // license is cached.
            Loaded += async (a, b) => await RefreshAsync();
        }

        private void OnChanged()
        {
            // Queues the repaint on the window's dispatcher. It skips the repaint while the send
            // button exists and is disabled, which covers an in-flight send, a pending request and
            // payments switched off. This keeps the form from being rebuilt under the user in
            // those states.
            Dispatcher.BeginInvoke((Action)(() => { if (_send == null || _send.IsEnabled) Paint(); }));
        }

        private static string Today()
        {
            // Shifts UtcNow by a fixed 210 minutes, then reads year, month and day from
            // PersianCalendar.
            var jn = DateTime.UtcNow.AddMinutes(210);
            var pc = new PersianCalendar();
            // Removes "٫" from the year text and left-pads month and day to two characters with
            // '۰'.
            return PlanGate.Units(pc.GetYear(jn)).Replace("٫", "") + "/" + PlanGate.Units(pc.GetMonth(jn)).PadLeft(2, '۰') + "/"
                   + PlanGate.Units(pc.GetDayOfMonth(jn)).PadLeft(2, '۰');
        }

        /// <summary>Re-reads the account so the page shows the latest price / activation / trial state.</summary>
        private async Task RefreshAsync()
        {
            // Without a license there is nothing to refresh, and the page keeps its current
            // content.
            var old = AppServices.CurrentLicense;
            if (old == null) return;
            try
            {
                var r = await AppServices.License.RefreshAsync(old);
                // Only an online, successful reply that carries a license replaces the saved and
                // current license. Offline or failed replies leave both untouched, but the page is
                // still repainted below.
                if (r != null && r.Ok && !r.Offline && r.License != null)
                {
                    PlanGate.SaveLicense(r.License);
                    AppServices.CurrentLicense = r.License;
                    // Raising Changed also reaches this window's OnChanged, which may queue a
                    // second repaint after the direct one below.
                    PlanGate.RaiseChanged();
                }
            }
            catch (Exception ex) { AppLog.Write("plan refresh: " + ex.Message); }
            // Runs even after a logged exception, so the page reflects whatever license is
            // current.
            Paint();
        }

        /// <summary>
        /// A WPF element can have only one parent. The long-lived controls may still sit in the
        /// previous pass's card panels, which are no longer in _body, so they must be removed
        /// before they can be added again.
        /// </summary>
        private static void Detach(params FrameworkElement[] items)
        {
            foreach (var it in items)
            {
                var p = it.Parent as Panel;
                if (p != null) p.Children.Remove(it);
            }
        }

        /// <summary>Wrapper: painting while a previous pass is still wiring used to dupe the price card.</summary>
        private void Paint()
        {
            // Reset in finally so an exception in PaintBody cannot leave the tier radios ignoring
            // clicks.
            _painting = true;
            try { PaintBody(); }
            finally { _painting = false; }
        }

        private void PaintBody()
        {
            _body.Children.Clear();
            // Clearing _body does not free these controls from the inner StackPanels they were
            // added to last time.
            Detach(_monthly, _yearly, _tracking, _date, _receiptName, _error, _planPro, _planBasic);
            var lic = AppServices.CurrentLicense;
            // With no license, only a sign-up prompt is shown and the rest of the page is skipped.
            if (lic == null) { _body.Children.Add(Ui.P("ابتدا ثبت‌نام کنید.", 14.5)); return; }
            _body.Children.Add(Ui.H1("پلن‌ها"));

            var pay = lic.Payment;
            // A pending request disables sending further down and adds the in-review note.
            bool pending = pay != null && pay.Status == "pending";

            var status = new StackPanel();
            // Status card: paid, then trial, then quota-based free. Only the first matching branch
            // runs.
            if (lic.IsPaid)
            {
                status.Children.Add(Ui.H2(lic.IsPro ? "پلن شما: حرفه‌ای" : "پلن شما: پایه"));
                status.Children.Add(Ui.P(lic.ProUntilUtc.HasValue
                    ? "فعال تا " + PlanGate.FaDate(lic.ProUntilUtc.Value) + "."
                    : "فعال.", 14.5));
                status.Children.Add(Ui.Muted(lic.IsPro
                    ? "همهٔ اجراها، «شروع سریع» و بهینه‌سازی هوشمند (دلتا) بدون محدودیت. دستیار هوش مصنوعی با اعتبار جداگانه کار می‌کند (شارژ از بخش دستیار)."
                    : "همهٔ اجراها و «شروع سریع» بدون محدودیت (به‌جز بهینه‌سازی هوشمند دلتا). دستیار هوش مصنوعی با اعتبار جداگانه کار می‌کند.", 13));
                // Days until the paid period ends on the server's clock. With no end date it uses
                // 999, which keeps the reminder hidden unless ProRemindDays is above 999.
                var left = lic.ProUntilUtc.HasValue ? (lic.ProUntilUtc.Value - PlanGate.ServerNow(lic)).TotalDays : 999;
                // The threshold is at least one day. Example: 2.3 days left with ProRemindDays 7
                // shows ceil(2.3) = 3 days. An already expired period is clamped to 0.
                if (left < Math.Max(1, lic.ProRemindDays))
                    status.Children.Add(Ui.Note("اشتراک شما " + PlanGate.Units(Math.Max(0, Math.Ceiling(left))) + " روز دیگر به پایان می‌رسد. برای تمدید، از پایین همین صفحه درخواست دهید.", Theme.Warn, Theme.WarnSoft));
            }
            else if (lic.TrialMode)
            {
                status.Children.Add(Ui.H2("پلن شما: رایگان"));
                // Text and label must tell the same story: a running trial shows its end date,
                // an unstarted one says the clock has not begun at all.
                bool ended = PlanGate.TrialEnded(lic);
                // An unstarted trial has no start time, so no end date is shown. Only the started,
                // unended case reads TrialEndsUtc.Value.
                if (!lic.TrialStartUtc.HasValue)
                    status.Children.Add(Ui.P(PlanGate.TrialLine(lic) + ". هنوز اجرایی انجام نشده و روزشماری شروع نشده است.", 14.5));
                else if (ended)
                    status.Children.Add(Ui.Note(PlanGate.TrialEndedMessage(lic), Theme.Warn, Theme.WarnSoft));
                else
                    status.Children.Add(Ui.P(PlanGate.TrialLine(lic) + " (تا " + PlanGate.FaDate(lic.TrialEndsUtc.Value) + ").", 14.5));
                status.Children.Add(Ui.Muted("در " + PlanGate.Units(lic.TrialDays) + " روز رایگان همه‌چیز باز است: اجرای جامع، پک‌ها، کنترل‌های تکی و «شروع سریع»، بدون سهم و بدون شمارش اجرا. روزشماری از اولین اجرا شروع می‌شود، نه از نصب، و برای هر کاربر و هر دستگاه یک بار است. پس از پایان، پروژه‌ها و نتیجه‌های قبلی همچنان باز می‌شوند. دستیار هوش مصنوعی جدا از پلن‌ها و با اعتبار خودش کار می‌کند.", 12.5));
                if (lic.DeviceMismatch)
                    status.Children.Add(Ui.Note(lic.DeviceMessage ?? "پلن پولی شما برای دستگاه دیگری است. با پشتیبانی تماس بگیرید.", Theme.Warn, Theme.WarnSoft));
            }
            else
            {
                status.Children.Add(Ui.H2("پلن شما: رایگان"));
                // A zero or negative QuotaLimit hides the remaining-units line; the cost
                // explanation is still shown.
                if (lic.QuotaLimit > 0)
                    status.Children.Add(Ui.P(PlanGate.Units(PlanGate.Remaining(lic)) + " از " + PlanGate.Units(lic.QuotaLimit) + " واحد باقی مانده.", 14.5));
                status.Children.Add(Ui.Muted("اجرای جامع " + PlanGate.Units(lic.CostChain) + " واحد، اجرای هر پک " + PlanGate.Units(lic.CostPack) + " واحد و هر کنترل تکی " + PlanGate.Units(lic.CostControl) + " واحد؛ «شروع سریع» هم در همین سهم. فقط اجرای موفق حساب می‌شود. پس از اتمام سهم، کنترل‌های تکی همچنان در دسترس می‌مانند. دستیار هوش مصنوعی در همهٔ پلن‌ها با اعتبار جداگانه کار می‌کند.", 12.5));
                if (lic.DeviceMismatch)
                    status.Children.Add(Ui.Note(lic.DeviceMessage ?? "پلن پولی شما برای دستگاه دیگری است. با پشتیبانی تماس بگیرید.", Theme.Warn, Theme.WarnSoft));
            }
            _body.Children.Add(Ui.Card(status));

            // At most one payment note appears, chosen by status. Statuses other than pending,
            // approved or rejected add nothing.
            if (pay != null)
            {
                if (pending)
                    _body.Children.Add(Ui.Note("درخواست شما ("
                        + PlanTitle(pay.Plan) + "، " + PeriodTitle(pay.Period) + "، " + PlanGate.Million(pay.AmountMillion)
                        + ") در حال بررسی است. نتیجه همین‌جا و در بالای برنامه نشان داده می‌شود.", Theme.Pri, Theme.PriSoft));
                else if (pay.Status == "approved" && (!pay.DecidedUtc.HasValue || (DateTime.UtcNow - pay.DecidedUtc.Value).TotalDays < 30))
                    _body.Children.Add(Ui.Note("✔ درخواست شما تأیید شد و پلن " + PlanTitle(pay.Plan)
                        + (pay.ProUntilUtc.HasValue ? " تا " + PlanGate.FaDate(pay.ProUntilUtc.Value) : "") + " فعال است.", Theme.Ok, Theme.OkSoft));
                else if (pay.Status == "rejected")
                    _body.Children.Add(Ui.Note("درخواست قبلی شما تأیید نشد"
                        + (string.IsNullOrWhiteSpace(pay.Reason) ? "." : ": " + pay.Reason.TrimEnd('.') + ".")
                        + " می‌توانید دوباره درخواست دهید.", Theme.Warn, Theme.WarnSoft));
            }

            var pr = lic.Prices;
            var buy = new StackPanel();
            // Basic is offered only when the server enables it and sends both basic prices with a
            // positive monthly one. Otherwise the tier radios are not shown.
            bool hasBasic = lic.BasicEnabled && pr != null && pr.BasicMonthly.HasValue && pr.BasicYearly.HasValue && pr.BasicMonthly.Value > 0;
            buy.Children.Add(Ui.H2(lic.IsPaid ? (hasBasic ? "تمدید یا تغییر پلن" : "تمدید پلن") : (hasBasic ? "ارتقا به پلن پولی" : "خرید پلن حرفه‌ای")));
            // Without a pro monthly price the buy card holds only a warning and the footer. The
            // period choice, payment details and send form are all skipped.
            if (pr == null || !pr.Monthly.HasValue)
            {
                buy.Children.Add(Ui.Note("قیمت‌ها از سرور دریافت نشد. اتصال اینترنت را بررسی کنید و این پنجره را دوباره باز کنید.", Theme.Warn, Theme.WarnSoft));
                _body.Children.Add(Ui.Card(buy));
                AddClose();
                return;
            }

            _planPro.Content = PlanChoice("حرفه‌ای", "همهٔ مراحل، «شروع سریع» و بهینه‌سازی هوشمند (دلتا) بدون محدودیت.");
            _planBasic.Content = PlanChoice("پایه", "همهٔ مراحل و «شروع سریع» بدون محدودیت (به‌جز بهینه‌سازی هوشمند دلتا).");
            if (hasBasic)
            {
                buy.Children.Add(_planPro);
                buy.Children.Add(_planBasic);
            }
            else _planPro.IsChecked = true;
            buy.Children.Add(Ui.Muted("پلن پولی فقط روی همین دستگاه فعال می‌شود و قابل انتقال به دستگاه دیگر نیست. اعتبار دستیار جداگانه است.", 12.5));
            buy.Children.Add(Label("دوره"));
            buy.Children.Add(_yearly);
            buy.Children.Add(_monthly);
            // Must run after the tier is final, since it reads Basic to pick which price pair to
            // label.
            ShowPrices();

            // May be null when the selected tier has no first-purchase discount, and then nothing
            // is added.
            var note = FirstNote(pr, Basic);
            if (note != null) buy.Children.Add(note);
            // Amount comes from the server response on every paint — never hardcoded.
            buy.Children.Add(PayCard.Build(pr.PayInfo));

            var pick = Ui.Outline("انتخاب عکس فیش…", PickReceipt);
            var rowR = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            rowR.Children.Add(pick); rowR.Children.Add(_receiptName);
            // Resets the marker only when no receipt is held. A picked file's name and green
            // colour survive repaints.
            if (_receipt == null) { _receiptName.Text = "(لازم است)"; _receiptName.Foreground = Theme.B(Theme.Muted); }
            buy.Children.Add(rowR);
            buy.Children.Add(Label("شمارهٔ پیگیری"));
            buy.Children.Add(_tracking);
            buy.Children.Add(Label("تاریخ واریز"));
            buy.Children.Add(_date);
            buy.Children.Add(_error);
            // A new button on each paint. Its enabled state is recomputed here, which also
            // re-enables it after a send that repainted.
            _send = Ui.Primary("ارسال درخواست", Send);
            _send.Margin = new Thickness(0, 14, 0, 0);
            // Disabled while a request is pending or while the server has payments switched off.
            _send.IsEnabled = !pending && pr.PayEnabled;
            buy.Children.Add(_send);
            if (!pr.PayEnabled) buy.Children.Add(Ui.Muted("ثبت درخواست در حال حاضر امکان‌پذیر نیست. کمی بعد دوباره تلاش کنید.", 12));
            else if (pending) buy.Children.Add(Ui.Muted("تا پایان بررسی درخواست قبلی، امکان ارسال درخواست تازه وجود ندارد.", 12));
            _body.Children.Add(Ui.Card(buy));
            AddClose();
        }

        private void AddClose()
        {
            // Same refresh as on load; the footer is added after the buy card or after the price
            // warning.
            var refresh = Ui.Link("بررسی دوبارهٔ وضعیت", async () => await RefreshAsync());
            _body.Children.Add(Ui.Footer(refresh, Ui.Outline("بستن", Close)));
        }

        /// <summary>
        /// Reads the radio directly, so it reports pro while the basic radio is not shown, because
        /// pro is then forced on.
        /// </summary>
        private bool Basic { get { return _planBasic.IsChecked == true; } }

        // Radio texts switch between the paid tiers; the period list below repaints too.
        private void ShowPrices()
        {
            var lic = AppServices.CurrentLicense;
            var pr = lic == null ? null : lic.Prices;
            if (pr == null) return;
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

        /// One plan radio label: bold title plus a muted description.
        private static UIElement PlanChoice(string title, string text)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
            tb.Inlines.Add(new Run(title) { FontWeight = FontWeights.Bold });
            tb.Inlines.Add(new Run(" — " + text) { Foreground = Theme.B(Theme.Muted) });
            return tb;
        }

        private static string PlanTitle(string plan) { return plan == "basic" ? "پایه" : "حرفه‌ای"; }

        /// <summary>
        /// A first-purchase price counts only when it is set, positive and below a known normal
        /// price. Example: price 10 with first 7 gives true; first 0 or first 12 gives false.
        /// </summary>
        private static bool HasDiscount(double? price, double? first)
        {
            return first.HasValue && first.Value > 0 && price.HasValue && first.Value < price.Value;
        }

        /// A radio label: "نام: price", or the first-purchase line when that price is live.
        private static UIElement PriceLine(string title, double? price, double? first, bool eligible)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
            tb.Inlines.Add(new Run(title + ": ") { FontWeight = FontWeights.SemiBold });
            if (!HasDiscount(price, first))
                tb.Inlines.Add(new Run(PlanGate.Million(price)));
            else if (eligible)
            {
                tb.Inlines.Add(new Run(PlanGate.Million(first)) { FontWeight = FontWeights.Bold, Foreground = Theme.B(Theme.Ok) });
                tb.Inlines.Add(new Run("  (اولین خرید؛ به‌جای ") { Foreground = Theme.B(Theme.Muted) });
                tb.Inlines.Add(new Run(PlanGate.Million(price)) { Foreground = Theme.B(Theme.Muted), TextDecorations = TextDecorations.Strikethrough });
                tb.Inlines.Add(new Run(")") { Foreground = Theme.B(Theme.Muted) });
            }
            else
            {
                tb.Inlines.Add(new Run(PlanGate.Million(price)) { FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new Run("  (") { Foreground = Theme.B(Theme.Muted) });
                tb.Inlines.Add(new Run(PlanGate.Million(first)) { Foreground = Theme.B(Theme.Muted), TextDecorations = TextDecorations.Strikethrough });
                tb.Inlines.Add(new Run(" فقط برای اولین خرید)") { Foreground = Theme.B(Theme.Muted) });
            }
            return tb;
        }

        // Shown under the period list whenever a discount exists anywhere on offer — the user
        // must never wonder why no discount appears.
        private static UIElement FirstNote(PlanPrices pr, bool basic)
        {
            double? monthly = basic ? pr.BasicMonthly : pr.Monthly;
            double? yearly = basic ? pr.BasicYearly : pr.Yearly;
            double? monthlyFirst = basic ? pr.BasicMonthlyFirst : pr.MonthlyFirst;
            double? yearlyFirst = basic ? pr.BasicYearlyFirst : pr.YearlyFirst;
            bool any = HasDiscount(monthly, monthlyFirst) || HasDiscount(yearly, yearlyFirst);
            if (!any) return null;
            // States the normal monthly and yearly prices, which apply after or instead of the
            // discount.
            string line = "قیمت ماهانه " + PlanGate.Million(monthly) + " و سالانه " + PlanGate.Million(yearly) + " است.";
            if (pr.FirstEligible)
                return Ui.Note("تخفیف اولین خرید فقط یک بار و فقط برای یکی از گزینه‌ها (ماهانه یا سالانه) اعمال می‌شود. پس از آن، " + line, Theme.Pri, Theme.PriSoft);
            if (pr.FirstUsedOwn == true)
            {
                string when = "";
                if (pr.FirstUsedUtc.HasValue) when = " (" + (string.IsNullOrEmpty(pr.FirstUsedPeriod) ? "" : PeriodTitle(pr.FirstUsedPeriod) + "، ") + PlanGate.FaDate(pr.FirstUsedUtc.Value) + ")";
                return Ui.Note("تخفیف اولین خرید را در خرید قبلی خود" + when + " استفاده کرده‌اید. این تخفیف فقط یک بار اعمال می‌شود؛ اکنون " + line, Theme.Ink, Theme.Side);
            }
            return Ui.Note("تخفیف اولین خرید فقط یک بار برای هر شخص اعمال می‌شود و طبق سابقهٔ خریدها برای شما فعال نیست؛ اکنون " + line + " اگر تاکنون پلن پولی نخریده‌اید، با پشتیبانی تماس بگیرید تا موضوع بررسی و تخفیف برای شما فعال شود.", Theme.Ink, Theme.Side);
        }

        /// The amount that is currently selected and shown — sent as a receipt check, never trusted alone.
        private static double ShownAmount(PlanPrices pr, bool yearly, bool basic)
        {
            // Picks the price by tier and period. Example: pro yearly with Yearly 12, YearlyFirst
            // 9 and FirstEligible true gives 9. Without eligibility it gives 12, and a missing
            // price gives 0.
            double? price = basic ? (yearly ? pr.BasicYearly : pr.BasicMonthly) : (yearly ? pr.Yearly : pr.Monthly);
            double? first = basic ? (yearly ? pr.BasicYearlyFirst : pr.BasicMonthlyFirst) : (yearly ? pr.YearlyFirst : pr.MonthlyFirst);
            return pr.FirstEligible && HasDiscount(price, first) ? first.Value : (price ?? 0);
        }

        private static string PeriodTitle(string p) { return p == "yearly" ? "سالانه" : "ماهانه"; }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, Foreground = Theme.B(Theme.Muted), Margin = new Thickness(0, 10, 0, 4) };
        }

        /// <summary>
        /// Only the shrunk image data is kept, not the path. A read failure clears any earlier
        /// receipt and shows the exception message.
        /// </summary>
        private void PickReceipt()
        {
            var dlg = new OpenFileDialog { Filter = "عکس (jpg، png)|*.jpg;*.jpeg;*.png;*.bmp|همه|*.*", Title = "عکس فیش واریز" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                _receipt = AssistantPanel.Shrink(dlg.FileName).Data;
                _receiptName.Text = "✔ " + Path.GetFileName(dlg.FileName);
                _receiptName.Foreground = Theme.B(Theme.Ok);
            }
            catch (Exception ex) { _receipt = null; ShowError("این عکس خوانده نشد: " + ex.Message); }
        }

        private async void Send()
        {
            // Checked before the button is disabled, so a missing receipt leaves the form usable.
            if (_receipt == null) { ShowError("عکس فیش واریز را انتخاب کنید."); return; }
            _error.Visibility = Visibility.Collapsed;
            _send.IsEnabled = false;
            // This caption also marks an in-flight send. The finally block restores the button
            // only while it still shows this text.
            _send.Content = "در حال ارسال…";
            try
            {
                var lic = AppServices.CurrentLicense;
                bool yearly = _yearly.IsChecked == true;
                bool basic = Basic;
                // Sends the amount the page currently shows, computed the same way as the labels.
                // With no license or price list it sends 0.
                double shown = lic == null || lic.Prices == null ? 0 : ShownAmount(lic.Prices, yearly, basic);
                // Tracking and date are trimmed, with null treated as empty. Plan and period are
                // sent as the fixed strings "basic"/"pro" and "yearly"/"monthly".
                var r = await PlanGate.RequestPaymentAsync(yearly ? "yearly" : "monthly", shown, _receipt, (_tracking.Text ?? "").Trim(), (_date.Text ?? "").Trim(), basic ? "basic" : "pro");
                if (!r.Item1)
                {
                    // The server moved the price since the page loaded: refresh the labels
                    // before saying no, so the comparison is against what is on screen now.
                    var now = AppServices.CurrentLicense;
                    // Compares the amount for the same tier and period under the license as it is
                    // now, with a small tolerance for doubles. A change repaints the labels before
                    // the error is shown.
                    if (now != null && now.Prices != null && Math.Abs(ShownAmount(now.Prices, yearly, basic) - shown) > 0.0001)
                    {
                        _send.Content = "ارسال درخواست";
                        Paint();
                    }
                    ShowError(r.Item2);
                    return;
                }
                // Cleared before repainting so the form returns to its no-receipt state. The
                // repaint rebuilds the send button, presumably now disabled by the pending
                // request.
                _receipt = null;
                _send.Content = "ارسال درخواست";
                Paint();
                Ui.Say(this, r.Item2);
            }
            catch (Exception ex)
            {
                // Logs the full exception, while the user only sees a generic retry message.
                AppLog.Write("pay request: " + ex);
                ShowError("درخواست ارسال نشد. کمی بعد دوباره تلاش کنید.");
            }
            finally
            {
                // After a repaint, _send is a new button with its normal caption, so it is left
                // with the enabled state that PaintBody gave it. Only a button still showing the
                // in-progress caption is restored and re-enabled.
                if (_send != null && _send.Content as string == "در حال ارسال…")
                {
                    _send.Content = "ارسال درخواست";
                    _send.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Reuses the single error line; a later message replaces the earlier one.
        /// </summary>
        private void ShowError(string text)
        {
            _error.Text = text;
            _error.Visibility = Visibility.Visible;
        }
    }
}
