using System.Windows;
using System.Windows.Controls;

namespace BraroVel.App.Views
{
    /// <summary>The program's message box, in its own look and direction.</summary>
    public static class MessageWindow
    {
        public static void Say(Window owner, string text) { Choose.Ask(owner, text, new[] { "باشه" }); }

        public static bool Ask(Window owner, string text) { return Choose.Ask(owner, text, new[] { "بله", "خیر" }) == 0; }

        /// <summary>A message with an action: true when the first button is chosen.</summary>
        public static bool Offer(Window owner, string text, string yes, string no) { return Choose.Ask(owner, text, new[] { yes, no }) == 0; }
    }

    /// <summary>A question with several answers: the index of the chosen one, -1 when the window is closed.</summary>
    public static class Choose
    {
        public static int Ask(Window owner, string text, string[] answers)
        {
            int chosen = -1;
            var w = new Window
            {
                Title = "brarovel", SizeToContent = SizeToContent.Height, Width = 460, ResizeMode = ResizeMode.NoResize,
                FlowDirection = Services.CodeProfile.Current.Flow, FontFamily = Theme.Font, Background = Theme.B(Theme.Win),
                WindowStartupLocation = owner != null && owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            if (owner != null && owner.IsVisible) w.Owner = owner;
            var col = new StackPanel { Margin = new Thickness(22, 18, 22, 14) };
            col.Children.Add(Ui.P(text ?? ""));
            var buttons = new UIElement[answers.Length];
            for (int i = 0; i < answers.Length; i++)
            {
                int at = i;
                buttons[i] = i == 0 ? Ui.Primary(answers[i], () => { chosen = at; w.Close(); }) : Ui.Outline(answers[i], () => { chosen = at; w.Close(); });
            }
            col.Children.Add(Ui.Buttons(buttons));
            w.Content = col;
            w.ShowDialog();
            return chosen;
        }
    }
}
