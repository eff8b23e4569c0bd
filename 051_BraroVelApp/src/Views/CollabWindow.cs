/*
 * A small modal dialog that shows a contact handle, two messaging-link buttons built from it, a
 * copy-to-clipboard button and a close button. The constructor is private, so the static Open is
 * the only way in: it builds the window around an owner and blocks in ShowDialog until the user
 * closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraroVel.App.Views
{
    public class CollabWindow : Window
    {
        /// <summary>
        /// The handle is kept in one place: the large label, both link targets and the copied text
        /// are all built from it, so changing it here changes all four.
        /// </summary>
        const string Handle = "zalsatix";

        private CollabWindow(Window owner)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = "همکاری — brarovel";
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Ui.FitToScreen(this, 460);
            // The whole window is right-to-left, but the handle TextBlock below sets its own
            // left-to-right direction so the leading @ stays in front of the handle.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = Theme.Font;
            FontSize = 14;
            Background = Theme.B(Theme.Win);
            Foreground = Theme.B(Theme.Ink);
            ShowInTaskbar = false;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            var p = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };

            p.Children.Add(Ui.H1("همکاری با brarovel"));
            p.Children.Add(Ui.P(
                "در صورت تمایل به همکاری، با آیدی زیر در تلگرام یا ایتا پیام دهید.",
                14));

            p.Children.Add(new TextBlock
            {
                Text = "@" + Handle,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Theme.B(Theme.Pri),
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 4),
            });

            p.Children.Add(Ui.Buttons(
                SupportWindow.LinkButton("تلگرام: " + Ui.AtHandle(Handle), "https://t.me/" + Handle),
                SupportWindow.LinkButton("ایتا: " + Ui.AtHandle(Handle), "https://eitaa.com/" + Handle)
            ));

            // The button is declared as null first so the click lambda can refer to it. The lambda
            // only runs on a click, which comes after the assignment.
            Button copy = null;
            copy = Ui.Outline("کپی آیدی", () =>
            {
                try
                {
                    // If Clipboard.SetText throws, for example while another process holds the
                    // clipboard, the catch replaces the label with a hint to select the handle by
                    // hand.
                    Clipboard.SetText("@" + Handle);
                    copy.Content = "✔ کپی شد";
                    // This timer fires once. On its first tick, two seconds later, it stops itself
                    // and restores the original label.
                    var t = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += delegate { t.Stop(); copy.Content = "کپی آیدی"; };
                    t.Start();
                }
                catch
                {
                    copy.Content = "کپی نشد؛ آیدی را انتخاب کنید";
                }
            });
            var close = Ui.Primary("بستن", Close);
            close.MinWidth = 96;
            // Setting both IsDefault and IsCancel means Enter and Esc each close the dialog.
            close.IsDefault = true;
            close.IsCancel = true;
            var bar = Ui.Buttons(close, copy);
            bar.Margin = new Thickness(0, 18, 0, 0);
            p.Children.Add(bar);

            Content = p;
            // Focus is set on Loaded because the button cannot take focus before the window is
            // shown.
            Loaded += delegate { close.Focus(); };
        }

        public static void Open(Window owner)
        {
            new CollabWindow(owner).ShowDialog();
        }
    }
}
