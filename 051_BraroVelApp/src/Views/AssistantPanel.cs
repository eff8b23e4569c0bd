/*
 * Builds the assistant column beside the settings page. The user types text or attaches images.
 * Send posts the whole conversation, the page's current fields and any pending images through
 * AppServices.Assistant. It then shows the reply text, and each proposed value as a row with an
 * apply link. Applying calls back into SettingsPage and records the outcome on the proposal
 * object, which the stored conversation shares. The credit line starts from CreditApi.Last and
 * changes when a reply brings new credit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using BraroVel.App.Services;

namespace BraroVel.App.Views
{
    /// <summary>
    /// The assistant column beside the settings: a conversation about the building; the values it
    /// proposes are written into the form with one click.
    /// </summary>
    public class AssistantPanel : Border
    {
        private readonly SettingsPage _page;
        /// <summary>
        /// The full history, both roles, sent again with every request. Chat bubbles shown only on
        /// screen, such as image names and errors, are not added here.
        /// </summary>
        private readonly List<AssistantMessage> _messages = new List<AssistantMessage>();
        /// <summary>
        /// Images waiting for the next send. They are cleared only after a reply comes back.
        /// </summary>
        private readonly List<AssistantImage> _images = new List<AssistantImage>();
        private readonly StackPanel _talk = new StackPanel();
        private readonly TextBox _input = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54, Padding = new Thickness(6) };
        private readonly TextBlock _credit = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Disabled while a request is in flight so that sends cannot overlap.
        /// </summary>
        private readonly Button _send;

        /// <summary>
        /// Order matters in the DockPanel. The header and the bottom block are docked first, and
        /// the scroll viewer is added last so that it fills the space between them.
        /// </summary>
        public AssistantPanel(SettingsPage page, Action close)
        {
            _page = page;
            Background = Theme.B(Theme.AiSoft);
            BorderBrush = Theme.B(Theme.Line);
            BorderThickness = new Thickness(1, 0, 0, 0);
            Padding = new Thickness(12);
            _credit.Foreground = Theme.B(Theme.Muted);
            var dock = new DockPanel();
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var shut = Ui.Link("✕", close);
            DockPanel.SetDock(shut, Dock.Right);
            head.Children.Add(shut);
            head.Children.Add(new TextBlock { Text = "🤖 دستیار", FontWeight = FontWeights.Bold, FontSize = 15 });
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            var bottom = new StackPanel();
            bottom.Children.Add(_input);
            _send = Ui.Primary("ارسال", Send);
            bottom.Children.Add(Ui.Buttons(_send, Ui.Outline("عکس…", AddImage)));
            bottom.Children.Add(_credit);
            DockPanel.SetDock(bottom, Dock.Bottom);
            dock.Children.Add(bottom);
            dock.Children.Add(new ScrollViewer { Content = _talk, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Child = dock;
            // Shows the cached credit straight away; it is blank if no credit has arrived yet.
            ShowCredit(CreditApi.Last);
        }

        private void ShowCredit(AssistantCredit c) { _credit.Text = c == null ? "" : c.Line(); }

        private void AddImage()
        {
            var dlg = new OpenFileDialog { Filter = "عکس (jpg، png)|*.jpg;*.jpeg;*.png;*.bmp" };
            if (dlg.ShowDialog() != true) return;
            // If the image cannot be read, nothing is added to _images and the error appears only
            // as a bubble.
            try { _images.Add(Shrink(dlg.FileName)); Say("user", "🖼 " + Path.GetFileName(dlg.FileName)); }
            catch (Exception ex) { Say("assistant", "این عکس خوانده نشد: " + ex.Message); }
        }

        /// <summary>
        /// This is async void, so every failure is caught inside, and the finally block always
        /// re-enables the send button.
        /// </summary>
        private async void Send()
        {
            var text = (_input.Text ?? "").Trim();
            // Sending with images and no text is allowed; the user message then has empty text.
            if (text.Length == 0 && _images.Count == 0) return;
            _messages.Add(new AssistantMessage { Role = "user", Text = text });
            Say("user", text);
            _input.Text = "";
            _send.IsEnabled = false;
            try
            {
                // Server errors come back as a reply with an error code, not as an exception, and
                // their text is shown like a normal answer. _images.ToList() takes a snapshot, so
                // the Clear below cannot change what was sent.
                var reply = await AppServices.Assistant.AskAsync(_page.ProjectTitle, null, _page.FieldsForAssistant(), _messages, _images.ToList());
                // Cleared only after a reply arrives. If the call throws, the images stay and go
                // out with the next send.
                _images.Clear();
                if (reply.Credit != null) ShowCredit(reply.Credit);
                // Stores the same Proposals list that the rows below edit. Statuses set by the
                // apply links therefore travel with later requests.
                _messages.Add(new AssistantMessage { Role = "assistant", Text = reply.Text, Proposals = reply.Proposals });
                Say("assistant", reply.Text ?? "");
                foreach (var p in reply.Proposals) Propose(p);
            }
            catch (Exception ex) { AppLog.Write("assistant: " + ex); Say("assistant", "پاسخی نرسید. کمی بعد دوباره تلاش کنید."); }
            finally { _send.IsEnabled = true; }
        }

        /// <summary>
        /// apply is declared first, as null, so the click handler can capture it and change its own
        /// button. After one click it is disabled, whether the proposal was applied or rejected.
        /// </summary>
        private void Propose(AssistantProposal p)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
            // The label falls back to the key, a null value prints as empty text, and the reason
            // shows as a tooltip.
            row.Children.Add(new TextBlock { Text = (p.Label ?? p.Key) + ": " + Convert.ToString(p.Value), TextWrapping = TextWrapping.Wrap, ToolTip = p.Reason });
            Button apply = null;
            apply = Ui.Link("اعمال", () =>
            {
                p.Status = _page.ApplyProposal(p.Key, p.Value) ? "applied" : "rejected";
                apply.Content = p.Status == "applied" ? "✔ اعمال شد" : "پذیرفته نشد";
                apply.IsEnabled = false;
            });
            apply.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(apply);
            _talk.Children.Add(row);
        }

        private void Say(string role, string text)
        {
            var b = Ui.Card(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, role == "user" ? Theme.Win : Theme.PriSoft, Theme.Line);
            b.Padding = new Thickness(10, 6, 10, 6);
            // User bubbles leave an 18-pixel gap on the right and assistant bubbles on the left,
            // which sets the two sides apart.
            b.Margin = new Thickness(role == "user" ? 0 : 18, 0, role == "user" ? 18 : 0, 6);
            _talk.Children.Add(b);
        }

        /// <summary>An image made small enough to send: at most 1600 px on its longer side, as JPEG in base64.</summary>
        public static AssistantImage Shrink(string path)
        {
            var source = BitmapDecoder.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            double scale = Math.Min(1.0, 1600.0 / Math.Max(source.PixelWidth, source.PixelHeight));
            BitmapSource image = scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : (BitmapSource)source;
            var jpeg = new JpegBitmapEncoder { QualityLevel = 85 };
            jpeg.Frames.Add(BitmapFrame.Create(image));
            using (var ms = new MemoryStream())
            {
                jpeg.Save(ms);
                return new AssistantImage { MediaType = "image/jpeg", Data = Convert.ToBase64String(ms.ToArray()) };
            }
        }
    }
}
