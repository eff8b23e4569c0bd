/*
 * A single support window shows the account's request threads from SupportHub. Open creates it on
 * first use and selects a request. Paint rebuilds the request list, the chosen thread and its
 * filled form values, and it runs again on every SupportHub.Changed. Send posts the typed text to
 * the selected request, or starts a new one when the id is 0. An applied filled value can be taken
 * back through SupportHub.Undo.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The support desk: the account's request threads, their messages and the form values an agent
    /// filled in (each can be taken back); a new request is general, or detailed with the open form.
    /// </summary>
    public class SupportWindow : Window
    {
        /// <summary>
        /// Holds the one open instance. It is cleared when the window closes, so the next Open
        /// builds a fresh one.
        /// </summary>
        private static SupportWindow _open;
        /// <summary>
        /// Zero means new-request mode: no thread is shown and the kind chooser is visible.
        /// </summary>
        private int _requestId;
        private readonly StackPanel _list = new StackPanel();
        private readonly StackPanel _thread = new StackPanel();
        private readonly TextBox _input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Padding = new Thickness(6) };
        private readonly ComboBox _kind = new ComboBox { ItemsSource = new[] { "پشتیبانی جزئی (همراه فرم)", "پشتیبانی کلی" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Theme.B(Theme.Warn) };

        /// <summary>Shows the desk on a request (0: the newest, or a new one).</summary>
        public static void Open(Window owner, int requestId)
        {
            if (_open == null)
            {
                _open = new SupportWindow { Owner = owner != null && owner.IsVisible ? owner : null };
                // Runs at closing time, while _open still points to this window. The Paint handler
                // added in the constructor is removed first, then the reference is cleared.
                _open.Closed += (s, e) => { SupportHub.Changed -= _open.Paint; _open = null; };
            }
            // When 0 is passed, the largest Id is taken as the newest request. With no requests,
            // DefaultIfEmpty gives 0, which shows the new-request form.
            _open._requestId = requestId != 0 ? requestId : SupportHub.Requests.Select(r => r.Id).DefaultIfEmpty(0).Max();
            _open.Paint();
            _open.Show();
            _open.Activate();
        }

        /// <summary>Brings the desk up on the request whose filled values just arrived.</summary>
        public static void Reveal(Window owner, int requestId) { Open(owner, requestId); }

        /// <summary>A button that opens an address in the browser.</summary>
        public static Button LinkButton(string text, string url)
        {
            // Failures to start the browser are logged and not thrown. UseShellExecute lets the
            // system open the address with its default handler.
            var b = Ui.Outline(text, () => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { AppLog.Write("link: " + ex.Message); } });
            b.ToolTip = url;
            return b;
        }

        private SupportWindow()
        {
            Title = "پشتیبانی — brarovel";
            Width = 760; Height = 560;
            FlowDirection = CodeProfile.Current.Flow;
            FontFamily = Theme.Font;
            Background = Theme.B(Theme.Bg);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var grid = new Grid { Margin = new Thickness(14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel();
            // Switches to new-request mode and repaints, which shows the empty form and the kind
            // chooser.
            left.Children.Add(Ui.Primary("درخواست تازه", () => { _requestId = 0; Paint(); }));
            left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 440 });
            grid.Children.Add(left);
            var right = new DockPanel { Margin = new Thickness(14, 0, 0, 0) };
            var bottom = new StackPanel();
            bottom.Children.Add(_kind);
            bottom.Children.Add(_input);
            bottom.Children.Add(Ui.Buttons(Ui.Primary("ارسال", Send)));
            bottom.Children.Add(_error);
            DockPanel.SetDock(bottom, Dock.Bottom);
            right.Children.Add(bottom);
            right.Children.Add(new ScrollViewer { Content = _thread, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            Content = grid;
            // Paired with the removal in the Closed handler that Open attaches.
            SupportHub.Changed += Paint;
        }

        private void Paint()
        {
            _list.Children.Clear();
            // Newest first. Each row captures its own id for its click handler.
            foreach (var r in SupportHub.Requests.OrderByDescending(x => x.Id))
            {
                var id = r.Id;
                // A dot marks unread messages. The title falls back to KindTitle, and closed
                // requests get a suffix.
                var row = Ui.Link((r.Unread > 0 ? "● " : "") + (r.Title ?? r.KindTitle) + (r.IsOpen ? "" : " (بسته)"), () => { _requestId = id; Paint(); });
                row.FontWeight = id == _requestId ? FontWeights.Bold : FontWeights.Normal;
                _list.Children.Add(row);
            }
            _thread.Children.Clear();
            var req = SupportHub.Requests.FirstOrDefault(x => x.Id == _requestId);
            // The kind is chosen only for a new request. An existing request keeps its own kind
            // when sending.
            _kind.Visibility = req == null ? Visibility.Visible : Visibility.Collapsed;
            if (req == null)
            {
                _thread.Children.Add(Ui.Muted("پرسش یا مشکل خود را بنویسید. در پشتیبانی جزئی، فرم تنظیمات همین پروژه هم فرستاده می\u200Cشود و پشتیبان می\u200Cتواند آن را برایتان پر کند.", 13));
                return;
            }
            _thread.Children.Add(Ui.H2(req.Title ?? req.KindTitle));
            foreach (var m in req.Messages)
            {
                var who = m.From == "user" ? "شما" : string.IsNullOrWhiteSpace(m.AgentName) ? "پشتیبان" : m.AgentName;
                var card = Ui.Card(Ui.P(who + ": " + m.Text, 13.5), m.From == "user" ? Theme.Win : Theme.PriSoft, Theme.Line);
                card.Padding = new Thickness(10, 6, 10, 2);
                card.Margin = new Thickness(0, 0, 0, 6);
                _thread.Children.Add(card);
            }
            foreach (var f in SupportHub.Fills.Where(x => x.RequestId == req.Id))
            {
                var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
                // Statuses other than applied, waiting and undone are all shown as not accepted.
                var state = f.Status == "applied" ? "پر شد" : f.Status == "waiting" ? "در انتظار صفحهٔ تنظیمات" : f.Status == "undone" ? "برگردانده شد" : "پذیرفته نشد";
                row.Children.Add(Ui.Muted((f.Label ?? f.Key) + " = " + f.Value + " (" + state + ")", 12.5));
                var fill = f;
                // Only applied values offer undo. A false result from Undo leaves a hint to open
                // the settings page.
                if (f.Status == "applied") row.Children.Add(Ui.Link("برگرداندن", () => { if (!SupportHub.Undo(fill)) _error.Text = "برگردانده نشد؛ صفحهٔ تنظیمات را باز کنید."; }));
                _thread.Children.Add(row);
            }
            // The request is marked read only after the list has been drawn, so its unread dot
            // appears in this paint.
            SupportHub.MarkRead(req);
        }

        /// <summary>
        /// This is async void because it is a button handler; the window stays usable while the
        /// send is awaited.
        /// </summary>
        private async void Send()
        {
            var text = (_input.Text ?? "").Trim();
            // Blank input is ignored silently, and any earlier error stays on screen.
            if (text.Length == 0) return;
            _error.Text = "";
            var req = SupportHub.Requests.FirstOrDefault(x => x.Id == _requestId);
            var kind = req != null ? req.Kind : _kind.SelectedIndex == 1 ? "general" : "detailed";
            var r = await SupportHub.SendAsync(_requestId, kind, text);
            // Item1 reports success and Item2 holds the error text. On failure the typed text is
            // kept.
            if (!r.Item1) { _error.Text = r.Item2; return; }
            _input.Text = "";
            // After the first message of a new request, the view moves to the largest Id, which is
            // taken as the request just created.
            if (_requestId == 0) _requestId = SupportHub.Requests.Select(x => x.Id).DefaultIfEmpty(0).Max();
            Paint();
        }
    }
}
