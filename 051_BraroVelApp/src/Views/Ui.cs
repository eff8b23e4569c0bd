/*
 * Factory helpers that build the app's common controls, plus small shell and text utilities. The
 * text, card, pill and note builders set sizes, margins and fresh frozen brushes from Theme. The
 * button builders attach the optional click action; outline and link buttons take their styles
 * from application resources installed by Theme.Install. Open and Reveal hand paths to the Windows
 * shell and swallow failures, Say and Ask forward to MessageWindow, and Minutes formats a duration
 * in Persian.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraroVel.App.Services;
using Orientation = System.Windows.Controls.Orientation;
using WindowStartupLocation = System.Windows.WindowStartupLocation;

namespace BraroVel.App.Views;

public static class Ui
{
    public static TextBlock H1(string text) => new()
    {
        Text = text,
        FontSize = 22,
        FontWeight = FontWeights.ExtraBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };

    public static TextBlock H2(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
    };

    /// <summary>
    /// Line height is 1.7 times the font size; for example, 14.5 gives 24.65.
    /// </summary>
    public static TextBlock P(string text, double size = 14.5) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = size * 1.7,
        Margin = new Thickness(0, 0, 0, 8),
    };

    public static TextBlock Muted(string text, double size = 13) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Theme.B(Theme.Muted),
        LineHeight = size * 1.7,
    };

    public static Border Card(UIElement child, Color? background = null, Color? border = null) => new()
    {
        Child = child,
        Background = Theme.B(background ?? Theme.Win),
        BorderBrush = Theme.B(border ?? Theme.Line),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(18, 14, 18, 14),
        Margin = new Thickness(0, 0, 0, 14),
    };

    public static Button Primary(string text, Action? click)
    {
        var b = new Button { Content = text, MinWidth = 120 };
        if (click is not null)
        {
            b.Click += (_, _) => click();
        }

        return b;
    }

    public static Button Outline(string text, Action? click)
    {
        // FindResource throws when OutlineButtonStyle is missing from application resources, so
        // Theme.Install must already have run.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("OutlineButtonStyle") };
        if (click is not null)
        {
            b.Click += (_, _) => click();
        }

        return b;
    }

    public static Button Link(string text, Action? click)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("LinkButtonStyle"), Margin = new Thickness(0, 4, 0, 4) };
        if (click is not null)
        {
            b.Click += (_, _) => click();
        }

        return b;
    }

    public static Border Pill(string text, Color fg, Color bg) => new()
    {
        Background = Theme.B(bg),
        CornerRadius = new CornerRadius(20),
        Padding = new Thickness(12, 3, 12, 4),
        Margin = new Thickness(0, 0, 8, 6),
        Child = new TextBlock { Text = text, FontSize = 12.5, Foreground = Theme.B(fg) },
    };

    /// <summary>
    /// Every FrameworkElement gets a fixed right and bottom margin, replacing any margin it already
    /// had.
    /// </summary>
    public static WrapPanel Buttons(params UIElement[] items)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var item in items)
        {
            if (item is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 0, 10, 6);
            }

            panel.Children.Add(item);
        }

        return panel;
    }

    /// <summary>
    /// Both controls share the grid's single cell and are separated only by alignment: next to the
    /// left, back to the right. A non-null argument that is not a FrameworkElement makes the cast
    /// throw.
    /// </summary>
    public static Grid Footer(UIElement? back, UIElement? next)
    {
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        if (next is not null)
        {
            ((FrameworkElement)next).HorizontalAlignment = HorizontalAlignment.Left;
        }

        if (back is not null)
        {
            ((FrameworkElement)back).HorizontalAlignment = HorizontalAlignment.Right;
        }

        if (next is not null)
        {
            grid.Children.Add(next);
        }

        if (back is not null)
        {
            grid.Children.Add(back);
        }

        return grid;
    }

    public static Border Note(string text, Color fg, Color bg) => new()
    {
        Background = Theme.B(bg),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 6, 0, 10),
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = Theme.B(fg), LineHeight = 23 },
    };

    /// <summary>
    /// Width is capped at 20 less than the work area width. For example, asking for 900 on an
    /// 800-wide area gives 780.
    /// </summary>
    public static void FitToScreen(Window w, double width)
    {
        var area = SystemParameters.WorkArea;
        w.Width = Math.Min(width, area.Width - 20);
        w.MaxHeight = area.Height - 10;
        w.MaxWidth = area.Width;
    }

    /// <summary>
    /// Returns false for a blank path, a path that is neither an existing file nor folder, or when
    /// the shell launch throws. True only means the launch was started.
    /// </summary>
    public static bool Open(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return false;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Reveal(string file)
    {
        if (File.Exists(file))
        {
            try
            {
                // Opens Explorer with the file selected. The path is quoted so spaces survive, and
                // launch errors are ignored.
                Process.Start("explorer.exe", "/select,\"" + file + "\"");
            }
            catch
            {
            }
        }
        else
        {
            // For a path that is not a file, Open still opens it if it is an existing folder and
            // otherwise does nothing.
            Open(file);
        }
    }

    /// <summary>
    /// Wraps the text in left-to-right marks so it keeps its direction inside right-to-left text.
    /// </summary>
    public static string Ltr(string text) => "\u200E" + text + "\u200E";

    public static string AtHandle(string handle) => CodeProfile.Current.IsCanada ? "@" + handle : handle + "@";

    public static void Say(Window? owner, string text)
    {
        MessageWindow.Say(owner, text);
    }

    public static bool Ask(Window? owner, string text)
    {
        return MessageWindow.Ask(owner, text);
    }

    public static string Minutes(double minutes)
    {
        // Rounds to whole minutes with a floor of 1; Math.Round rounds halves to even, so 2.5
        // gives 2. From an hour up, the leftover minutes are rounded down to a multiple of 5 and
        // dropped when under 5. For example, 62 gives 1 hour and 137 gives 2 hours and 15 minutes.
        var m = (int)Math.Max(1, Math.Round(minutes));
        if (m < 60)
        {
            return ChainRunner.Num(m) + " دقیقه";
        }

        var h = m / 60;
        var rest = m % 60;
        return rest < 5
            ? ChainRunner.Num(h) + " ساعت"
            : ChainRunner.Num(h) + " ساعت و " + ChainRunner.Num(rest - (rest % 5)) + " دقیقه";
    }
}
