/*
 * Builds a round WPF icon for a card. If a PNG named after the control key exists in the
 * application's Assets/Icons folder, it loads that image and shows it inside a 78-unit circle
 * outlined in the given colour. If the file is missing or fails to load, it draws a circle filled
 * with that colour, with the fallback emoji centred inside it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ETABS.Desktop.Nezam
{
    /// <summary>Builds a circle icon from a rendered technical PNG, with an emoji fallback.</summary>
    public static class CardIconFactory
    {
        /// <summary>
        /// Convenience overload that only fixes the fallback diameter at 66 units; the PNG branch
        /// is unaffected.
        /// </summary>
        public static UIElement Create(string controlKey, string fallbackEmoji, Color circleColor)
            => Create(controlKey, fallbackEmoji, circleColor, 66);

        public static UIElement Create(string controlKey, string fallbackEmoji, Color circleColor, double size)
        {
            // Resolved against the application base directory, not the current working directory,
            // so the lookup works wherever the process was started from.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Icons", controlKey + ".png");
            if (File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so read or decode errors are
                    // raised inside this try block and no file handle is left open; Freeze then
                    // makes the bitmap immutable and usable from any thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    // 156 is twice the 78-unit circle width, which gives a sharper image on
                    // high-DPI displays without decoding the full-size PNG.
                    image.DecodePixelWidth = 156;
                    image.EndInit();
                    image.Freeze();
                    var circle = new Border
                    {
                        Width = 78, Height = 78,
                        CornerRadius = new CornerRadius(39),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        BorderBrush = new SolidColorBrush(circleColor),
                        BorderThickness = new Thickness(2),
                        Background = new ImageBrush
                        {
                            ImageSource = image,
                            Stretch = Stretch.UniformToFill
                        }
                    };
                    return circle;
                }
                catch { }
            }

            // Fallback diameter is the requested size, and the emoji font is 45 % of it; for the
            // default 66 this gives a 33 corner radius and a 29.7 font size.
            var fallback = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(size / 2),
                Background = new SolidColorBrush(circleColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text = fallbackEmoji,
                    FontSize = size * 0.45,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return fallback;
        }
    }
}
