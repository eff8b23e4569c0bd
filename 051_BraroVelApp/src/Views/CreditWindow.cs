/*
 * A modal window that shows the assistant credit and sends top-up requests. It paints
 * CreditApi.Last at once, then repaints when RefreshAsync finishes after loading. Paint rebuilds
 * the body from one AssistantCredit: a header line, a pending top-up notice, the history rows,
 * and, only when paying is enabled, the payment form. Send checks the amount and the receipt
 * chosen by PickReceipt, calls CreditApi.TopUpAsync, and after success repaints from the updated
 * Last.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>The assistant's credit: balance, history and a top-up request with its receipt.</summary>
    public class CreditWindow : Window
    {
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
        /// <summary>
        /// The amount, tracking and note controls live for the whole window and are re-added on
        /// each Paint, so text the user typed survives a repaint.
        /// </summary>
        private readonly TextBox _amount = new TextBox { FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(6, 4, 6, 4) };
        private readonly TextBox _tracking = new TextBox { FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(6, 4, 6, 4) };
        private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// The receipt as base64 JPEG data from AssistantPanel.Shrink. It is null until a receipt
        /// is picked, and it is reset after a read error or a successful request.
        /// </summary>
        private string _receipt;

        public static void Open(Window owner)
        {
            // An owner that is not visible is dropped, so centring on the owner applies only to a
            // visible window.
            var w = new CreditWindow { Owner = owner != null && owner.IsVisible ? owner : null };
            w.ShowDialog();
        }

        private CreditWindow()
        {
            Title = "اعتبار دستیار هوش مصنوعی";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            FlowDirection = CodeProfile.Current.Flow;
            FontFamily = Theme.Font;
            Background = Theme.B(Theme.Win);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
            Paint(CreditApi.Last);
            // RefreshAsync returns the cached value when it fails, so this repaint may show the
            // same data again.
            Loaded += async (s, e) => Paint(await CreditApi.RefreshAsync());
        }

        private void Paint(AssistantCredit c)
        {
            // Clearing detaches the reused controls before they are added again.
            _body.Children.Clear();
            _body.Children.Add(Ui.H2(c == null ? "اعتبار هنوز از سرور نرسیده است." : c.Line()));
            // Without credit, only the header is shown.
            if (c == null) return;
            if (c.TopUp != null && c.TopUp.Status == "pending")
                _body.Children.Add(Ui.Note("درخواست شارژ " + AssistantCredit.Toman(c.TopUp.AmountToman) + " در حال بررسی است.", Theme.Warn, Theme.WarnSoft));
            foreach (var row in c.History ?? new System.Collections.Generic.List<CreditRow>())
                _body.Children.Add(Ui.Muted((row.AtUtc.HasValue ? PlanGate.FaDate(row.AtUtc.Value) + " · " : "") + AssistantCredit.Toman(row.Toman) + (string.IsNullOrWhiteSpace(row.Note) ? "" : " · " + row.Note), 12.5));
            // When paying is disabled, the window ends with a notice and no form.
            if (!c.PayEnabled) { _body.Children.Add(Ui.Muted("شارژ در حال حاضر امکان\u200Cپذیر نیست.", 12.5)); return; }
            _body.Children.Add(PayCard.Build(c.PayInfo));
            _body.Children.Add(new TextBlock { Text = "مبلغ (تومان)" + (c.MinTopUpToman > 0 ? "، دست\u200Cکم " + AssistantCredit.Toman(c.MinTopUpToman) : ""), Margin = new Thickness(0, 10, 0, 4) });
            _body.Children.Add(_amount);
            _body.Children.Add(new TextBlock { Text = "شمارهٔ پیگیری", Margin = new Thickness(0, 10, 0, 4) });
            _body.Children.Add(_tracking);
            // The send handler captures this paint's credit, so the minimum is checked against
            // what is shown.
            _body.Children.Add(Ui.Buttons(Ui.Outline("انتخاب عکس فیش…", PickReceipt), Ui.Primary("ارسال درخواست", () => Send(c))));
            _body.Children.Add(_note);
        }

        private void PickReceipt()
        {
            var dlg = new OpenFileDialog { Filter = "عکس (jpg، png)|*.jpg;*.jpeg;*.png;*.bmp" };
            if (dlg.ShowDialog(this) != true) return;
            try { _receipt = AssistantPanel.Shrink(dlg.FileName).Data; _note.Text = "✔ " + System.IO.Path.GetFileName(dlg.FileName); }
            catch (Exception ex) { _receipt = null; _note.Text = "این عکس خوانده نشد: " + ex.Message; }
        }

        private async void Send(AssistantCredit c)
        {
            double amount;
            // Both the comma and the Arabic thousands separator are removed before invariant
            // parsing, so "1,500,000" parses as 1500000. The amount must be positive and at least
            // MinTopUpToman.
            if (!double.TryParse(ETABS.Desktop.Platform.PluginForm.NormalizeDigits(_amount.Text ?? "").Replace(",", "").Replace("٬", ""),
                NumberStyles.Float, CultureInfo.InvariantCulture, out amount) || amount <= 0 || amount < c.MinTopUpToman)
            { _note.Text = "مبلغ را درست وارد کنید."; return; }
            // A receipt image is required before any request is sent.
            if (_receipt == null) { _note.Text = "عکس فیش واریز را انتخاب کنید."; return; }
            var r = await CreditApi.TopUpAsync(amount, _receipt, (_tracking.Text ?? "").Trim());
            _note.Text = r.Item2;
            // After a failure, the amount, tracking number and receipt are kept so the user can
            // retry.
            if (r.Item1) { _receipt = null; Paint(CreditApi.Last); _note.Text = r.Item2; }
        }
    }
}
