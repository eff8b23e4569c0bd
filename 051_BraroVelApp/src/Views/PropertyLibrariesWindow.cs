/*
 * Modal dialog that lists the external section library files (.PRO/.XML) kept by
 * PropertyLibraryStore and lets the user add or remove them. The constructor builds a
 * right-to-left layout and fills the list. Adding runs a multi-select file dialog and passes each
 * path to the store; removing goes by file name. After every add or remove, RefreshList rebuilds
 * all rows from the store, so the shown list always comes from the store and never from local
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BraroVel.App.Services;
using ETABS.Desktop.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using FlowDirection = System.Windows.FlowDirection;
using Orientation = System.Windows.Controls.Orientation;

namespace BraroVel.App.Views;

public class PropertyLibrariesWindow : Window
{
    /// <summary>
    /// Holds one card per stored library. It is cleared and refilled on every refresh.
    /// </summary>
    private readonly StackPanel _listHost = new();
    private readonly TextBlock _status = new()
    {
        FontSize = 12.5,
        Foreground = Theme.B(Theme.Muted),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };

    private PropertyLibrariesWindow()
    {
        Title = "کتابخانه مقاطع من (.PRO / .XML) — brarovel";
        Width = 580;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = Theme.Font;
        Background = Theme.B(Theme.Bg);

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(Ui.H2("📚 کتابخانه مقاطع خارجی من (.PRO / .XML)"));
        panel.Children.Add(Ui.Muted("اگر مدل‌های ETABS شما از فایل‌های مقاطع خارجی (مثل Iranian.pro یا کتابخانه مقاطع دوبل/مرکب) استفاده می‌کنند، یک‌بار اینجا اضافه کنید تا برنامه در تمام اجراهای ETABS و دلتا خودکار آن‌ها را کنار مدل قرار دهد و خطای گم شدن مقاطع نمایش داده نشود.", 12.5));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 10) };
        var add = Ui.Primary("+ افزودن فایل .PRO یا .XML…", AddFiles);
        var openFolder = Ui.Outline("باز کردن پوشه کتابخانه‌ها", () => Ui.Open(PropertyLibraryStore.Folder));
        openFolder.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(add);
        actions.Children.Add(openFolder);
        panel.Children.Add(actions);

        var scroller = new ScrollViewer { Content = _listHost, MaxHeight = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(scroller);
        panel.Children.Add(_status);

        var close = Ui.Outline("بستن", Close);
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(close);

        Content = panel;
        // Fills the list once at construction so libraries already in the store show straight
        // away.
        RefreshList();
    }

    public static void Open(Window owner)
    {
        // Blocks until the dialog closes. The owner is needed for CenterOwner placement.
        new PropertyLibrariesWindow { Owner = owner }.ShowDialog();
    }

    private void AddFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "انتخاب فایل کتابخانه مقاطع ETABS (.PRO / .XML)",
            Filter = "فایل‌های کتابخانه مقاطع (*.pro;*.xml)|*.pro;*.xml|همه فایل‌ها (*.*)|*.*",
            Multiselect = true,
        };
        // ShowDialog returns null or false when the user cancels; only an explicit true carries
        // on.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var added = 0;
        string? error = null;
        foreach (var path in dialog.FileNames)
        {
            // Add returns null on success and a message on failure. A failed file does not stop
            // the loop, so the remaining files are still added.
            var problem = PropertyLibraryStore.Add(path);
            if (problem is null)
            {
                added++;
            }
            else
            {
                error = problem;
            }
        }

        // Only the last error is kept. If any file failed, the success count is not shown at all,
        // even when other files were added.
        _status.Text = error is null
            ? "✔ " + added + " فایل کتابخانه مقاطع ذخیره شد و در اجراهای بعدی ETABS و دلتا خودکار اعمال می‌شود."
            : "⚠ " + error;
        RefreshList();
    }

    private void RefreshList()
    {
        _listHost.Children.Clear();
        var entries = PropertyLibraryStore.List();
        if (entries.Count == 0)
        {
            _listHost.Children.Add(Ui.Note("هنوز هیچ فایل کتابخانه مقاطع (.PRO یا .XML) اضافه نشده است.", Theme.Muted, Theme.Win));
            return;
        }

        foreach (var entry in entries)
        {
            var row = new Grid();
            // The star column gives the remaining width to the text; the auto column fits the
            // remove button.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            // The file name is set left-to-right so Latin names and extensions read in order
            // inside the right-to-left window, while still aligned to the right.
            info.Children.Add(new TextBlock
            {
                Text = entry.FileName,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            // Size is whole kilobytes rounded down, with a floor of 1. For example, 500 bytes
            // shows 1 KB and 3000 bytes shows 2 KB.
            info.Children.Add(Ui.Muted(entry.Format + "  ·  " + System.Math.Max(1L, entry.SizeBytes / 1024L) + " KB  ·  " + entry.Detail, 11.8));
            row.Children.Add(info);

            var name = entry.FileName;
            // Removes by file name and then rebuilds the whole list, which drops this row.
            var remove = Ui.Outline("حذف", () =>
            {
                PropertyLibraryStore.Remove(name);
                RefreshList();
            });
            remove.VerticalAlignment = VerticalAlignment.Center;
            remove.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);

            var card = Ui.Card(row);
            card.Margin = new Thickness(0, 0, 0, 6);
            _listHost.Children.Add(card);
        }
    }
}
