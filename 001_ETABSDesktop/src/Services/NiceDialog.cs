/*
 * Shows standard WPF message boxes that follow the current language. For right-to-left languages
 * it adds right alignment and RTL reading order, and it replaces null titles and bodies with empty
 * text.
 */
using System.Windows;

namespace ETABS.Desktop.Services
{
    /// <summary>The program's message boxes, in the current language's direction.</summary>
    public static class NiceDialog
    {
        /// <summary>
        /// This returns true only for Yes; No or closing the box gives false.
        /// </summary>
        public static bool Confirm(Window owner, string title, string body)
        {
            return Show(owner, title, body, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void Warn(Window owner, string title, string body)
        {
            Show(owner, title, body, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Error(Window owner, string title, string body)
        {
            Show(owner, title, body, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        static MessageBoxResult Show(Window owner, string title, string body, MessageBoxButton buttons, MessageBoxImage image)
        {
            var options = Lang.IsRtl ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None;
            // With no owner the box is shown unowned instead of being tied to a window.
            return owner != null
                ? MessageBox.Show(owner, body ?? "", title ?? "", buttons, image, MessageBoxResult.None, options)
                : MessageBox.Show(body ?? "", title ?? "", buttons, image, MessageBoxResult.None, options);
        }
    }
}
