/*
 * A WPF window that takes a path to a final version-21 model and an optional original version-16
 * model, and exports the result in one of two ways. The constructor builds the whole layout in
 * code. Each action button reads the path boxes, calls Etabs16ExportService, and hands the result
 * to ShowSuccess or ShowError, which repaint the shared banner and status box. ShowSuccess also
 * records the last output path, which OpenOutputLocation uses to open it in Explorer automatically
 * and again when the footer button is clicked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views
{
    /// <summary>
    /// پنجرهٔ دریافت خروجی ETABS 2016.
    /// دو مسیر نهایی در همین پنجره:
    ///   (A) پل مستقیم با پلاگین ETABS 2016 (سریع)
    ///   (B) تبدیل کامل به فایل .e2k نسخهٔ ۱۶
    /// </summary>
    public class Etabs16ExportWindow : Window
    {
        // ── کنترل‌های داده ──
        private readonly TextBox _txtFinal;     // مسیر مدل نهایی (ETABS 21)
        /// <summary>
        /// Both path boxes are re-read and trimmed on every click, so text the user typed by hand
        /// counts the same as a path picked from the dialog.
        /// </summary>
        private readonly TextBox _txtOrig;       // مسیر مدل اولیه (اختیاری — برای روش سریع)

        // ── نوار خبری بالا (موفقیت/خطا) ──
        private readonly Border _banner;
        /// <summary>
        /// The banner stays collapsed until the first ShowSuccess or ShowError call. Those two
        /// methods also set its colours, so it has no styling of its own before then.
        /// </summary>
        private readonly TextBlock _bannerText;

        // ── محیط وضعیت ──
        private readonly TextBox _txtStatus;
        /// <summary>
        /// This button is visible only after a success whose output folder exists on disk.
        /// </summary>
        private readonly Button _btnOpenFolder;

        // پوشه/فایل آخرین خروجی موفق (برای باز کردن)
        private string _lastOutputFile;
        /// <summary>
        /// Only ShowSuccess writes these two fields, and OpenOutputLocation only reads them. An
        /// error afterwards leaves them pointing at the previous successful output.
        /// </summary>
        private string _lastOutputFolder;

        /// <summary>
        /// Either argument may be null and becomes an empty text box. Nothing is validated here,
        /// because each export handler checks the paths at click time.
        /// </summary>
        public Etabs16ExportWindow(string finalV21ModelPath, string originalV16ModelPath = null)
        {
            Title = "دریافت ورژن ETABS 2016";
            Width = 620; Height = 520;
            MinWidth = 540; MinHeight = 460;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The window is right-to-left for Persian text. The path boxes switch back to
            // left-to-right inside AddFilePickerRow so that file paths read normally.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = new FontFamily("Segoe UI, Tahoma");
            FontSize = 13;
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));

            var root = new Grid { Margin = new Thickness(20) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // file pickers
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // banner
            // Only the status row is star-sized, so it takes all height the other auto rows leave.
            // Resizing the window therefore grows or shrinks the log box alone.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // status
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // footer buttons

            // ── بالا: تیتر ──
            var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            headerPanel.Children.Add(new TextBlock
            {
                Text = "دریافت خروجی سازگار با ETABS 2016",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42))
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "یکی از دو روش زیر را انتخاب کنید تا خروجی آماده برای ETABS 2016 ساخته شود:",
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetRow(headerPanel, 0);
            root.Children.Add(headerPanel);

            // ── مسیرهای فایل ──
            var pickerCard = MakeCard();
            var pickerStack = new StackPanel();
            // AddFilePickerRow appends a label and a box-plus-button row to pickerStack and
            // returns the box, so the call order here fixes the on-screen order of the two
            // pickers.
            _txtFinal = AddFilePickerRow(pickerStack,
                label: "فایل نهایی (ETABS 21):",
                initialValue: finalV21ModelPath ?? "");
            _txtOrig = AddFilePickerRow(pickerStack,
                label: "فایل اولیه ETABS 2016 (اختیاری — برای روش سریع):",
                initialValue: originalV16ModelPath ?? "");
            pickerCard.Child = pickerStack;
            Grid.SetRow(pickerCard, 1);
            root.Children.Add(pickerCard);

            // ── دکمه‌های اصلی ──
            var actions = new Grid { Margin = new Thickness(0, 12, 0, 12) };
            // There are three columns: two equal star columns for the action buttons and a fixed
            // 10-pixel gap between them. That is why the second button goes in column 2.
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Both action buttons pass an empty subtitle, so MakeActionButton adds only the title
            // line.
            var btnBridge = MakeActionButton(
                "⚡ روش سریع (پلاگین ETABS 2016)",
                "",
                Color.FromRgb(15, 118, 110),
                Colors.White,
                OnRunBridgeExport);
            Grid.SetColumn(btnBridge, 0);
            actions.Children.Add(btnBridge);

            var btnE2K = MakeActionButton(
                "📄 تبدیل کامل به فایل .e2k نسخه ۱۶",
                "",
                Color.FromRgb(255, 255, 255),
                Color.FromRgb(15, 23, 42),
                OnRunE2kExport);
            Grid.SetColumn(btnE2K, 2);
            actions.Children.Add(btnE2K);

            Grid.SetRow(actions, 2);
            root.Children.Add(actions);

            // ── نوار خبری (موفقیت / خطا) ──
            _bannerText = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            _banner = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 10),
                Visibility = Visibility.Collapsed,
                Child = _bannerText
            };
            Grid.SetRow(_banner, 3);
            root.Children.Add(_banner);

            // ── محیط وضعیت / لاگ ──
            _txtStatus = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Tahoma"),
                FontSize = 12.5,
                Padding = new Thickness(10),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                Text = "آماده تبدیل — روی یکی از دو دکمه بالا کلیک کنید."
            };
            Grid.SetRow(_txtStatus, 4);
            root.Children.Add(_txtStatus);

            // ── دکمه‌های پایین ──
            var footerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // The open-folder button starts hidden, and ShowSuccess decides its visibility.
            _btnOpenFolder = MakeSmallButton("باز کردن پوشه خروجی", OnOpenFolder);
            _btnOpenFolder.Visibility = Visibility.Collapsed;
            _btnOpenFolder.Margin = new Thickness(0, 0, 8, 0);
            footerPanel.Children.Add(_btnOpenFolder);

            var btnCopy = MakeSmallButton("کپی راهنما", OnCopyStatus);
            btnCopy.Margin = new Thickness(0, 0, 8, 0);
            footerPanel.Children.Add(btnCopy);

            // Close is wired inline because nothing else needs to happen before the window closes.
            var btnClose = MakeSmallButton("بستن", (s, e) => Close());
            footerPanel.Children.Add(btnClose);

            Grid.SetRow(footerPanel, 5);
            root.Children.Add(footerPanel);

            Content = root;
        }

        // ══════════════════════════════════════════════════════
        // منطق اصلی: اجرای دو تبدیل
        // ══════════════════════════════════════════════════════

        /// <summary>روش سریع — پل مستقیم با پلاگین ETABS 2016</summary>
        private void OnRunBridgeExport(object sender, RoutedEventArgs e)
        {
            try
            {
                // The ?? "" guard keeps Trim from throwing if Text is null. An empty or
                // nonexistent path stops here with a status message only, and the banner is left
                // as it was.
                var finalModel = (_txtFinal.Text ?? "").Trim();
                if (string.IsNullOrEmpty(finalModel) || !File.Exists(finalModel))
                {
                    _txtStatus.Text = "لطفاً ابتدا مسیر فایل نهایی ETABS 21 را انتخاب کنید.";
                    return;
                }

                // An original path that is typed but missing on disk is quietly turned into null
                // and passed on, rather than rejected like a bad final path.
                var orig = (_txtOrig.Text ?? "").Trim();
                if (!string.IsNullOrEmpty(orig) && !File.Exists(orig))
                    orig = null;

                // پشتیبانی از مدل‌های چندتایی
                var result = Etabs16ExportService.ExportPackOrSingleForEtabs16(
                    originalEdbOrTextPath: orig,
                    finalV21EdbOrTextPath: finalModel);

                // The banner wording depends on how many packages the service reports. More than
                // one path gives the counted form, and one or zero gives the single form.
                var banner = result.GeneratedPackagePaths.Count > 1
                    ? $"✔ بسته ETABS 2016 برای {result.GeneratedPackagePaths.Count} مدل با موفقیت ساخته شد — پوشه خروجی باز شد."
                    : "✔ بسته ETABS 2016 با موفقیت ساخته شد — پوشه خروجی باز شد.";

                // The service's UserMessage fills the status box, and OutputArtifactPath decides
                // what Explorer opens.
                ShowSuccess(banner, result.UserMessage, result.OutputArtifactPath);
            }
            catch (Exception ex)
            {
                // Any exception from the service or from building the banner ends up here. Only
                // its Message is shown, and the stack trace is not kept.
                ShowError("✖ تبدیل ناموفق بود.", $"خطا در تولید بسته انتقال:\n{ex.Message}");
            }
        }

        /// <summary>
        /// روش کامل — تبدیل به یک فایل .e2k مستقل نسخه ۲۰۱۶.
        /// </summary>
        private void OnRunE2kExport(object sender, RoutedEventArgs e)
        {
            try
            {
                var finalModel = (_txtFinal.Text ?? "").Trim();
                if (string.IsNullOrEmpty(finalModel) || !File.Exists(finalModel))
                {
                    // Unlike the quick path, a missing final file here turns the banner into an
                    // error as well as writing the status text.
                    ShowError("✖ فایل نهایی انتخاب نشده است.", "لطفاً ابتدا مسیر فایل نهایی ETABS 21 را انتخاب کنید.");
                    return;
                }

                // If GetDirectoryName returns null, the fixed folder is used instead, so
                // Path.Combine always gets a directory.
                var dir = Path.GetDirectoryName(finalModel) ?? @"C:\Temp";
                var baseName = Path.GetFileNameWithoutExtension(finalModel);
                // The output sits next to the input with a suffix. For example, D:\m\tower.EDB
                // gives D:\m\tower_v16.e2k, and an existing file of that name is whatever the
                // service does with it.
                var e2kOut = Path.Combine(dir, baseName + "_v16.e2k");

                // No original model is passed on this path, even if the optional box is filled.
                var result = Etabs16ExportService.ExportForEtabs16(
                    null,
                    finalModel,
                    e2kOut,
                    false);

                ShowSuccess(
                    "✔ فایل .e2k نسخه ۲۰۱۶ با موفقیت ساخته شد — پوشه خروجی باز شد.",
                    result.UserMessage,
                    result.OutputArtifactPath);
            }
            catch (Exception ex)
            {
                ShowError("✖ تبدیل به .e2k ناموفق بود.", $"خطا در تبدیل به .e2k نسخه ۱۶:\n{ex.Message}");
            }
        }

        /// <summary>نمایش نوار موفقیت + باز کردن خودکار پوشه خروجی</summary>
        private void ShowSuccess(string bannerMsg, string details, string outputFile)
        {
            // The brushes are rebuilt on every call because ShowError may have replaced them with
            // its own palette in between.
            _banner.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
            _banner.BorderBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            _banner.BorderThickness = new Thickness(1);
            _bannerText.Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61));
            _bannerText.Text = bannerMsg;
            _banner.Visibility = Visibility.Visible;

            _txtStatus.Text = details;

            _lastOutputFile = outputFile;
            // With an empty output path, the folder stays null. The open-folder button then hides,
            // and OpenOutputLocation does nothing.
            _lastOutputFolder = !string.IsNullOrEmpty(outputFile)
                ? Path.GetDirectoryName(outputFile)
                : null;

            // Folder existence is checked here, at success time, and checked again when the folder
            // is opened, since it may be deleted in between.
            _btnOpenFolder.Visibility = !string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // باز کردن خودکار پوشه خروجی
            OpenOutputLocation();
        }

        /// <summary>نمایش نوار خطا</summary>
        private void ShowError(string bannerMsg, string details)
        {
            // This uses the same banner as ShowSuccess with the error palette. The last output
            // fields and the open-folder button are not touched.
            _banner.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
            _banner.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            _banner.BorderThickness = new Thickness(1);
            _bannerText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            _bannerText.Text = bannerMsg;
            _banner.Visibility = Visibility.Visible;

            // The details replace the whole status text, so earlier messages are not kept as a
            // log.
            _txtStatus.Text = details;
        }

        /// <summary>باز کردن خودکار پوشه حاوی آخرین خروجی موفق</summary>
        private void OpenOutputLocation()
        {
            try
            {
                // The file itself is preferred. Explorer's /select switch opens its folder with
                // the file highlighted, and the quotes keep paths containing spaces as one
                // argument.
                if (!string.IsNullOrEmpty(_lastOutputFile) && File.Exists(_lastOutputFile))
                {
                    Process.Start("explorer.exe", $"/select,\"{_lastOutputFile}\"");
                }
                else if (!string.IsNullOrEmpty(_lastOutputFolder) && Directory.Exists(_lastOutputFolder))
                {
                    // If the file is gone but its folder remains, the folder is opened without a
                    // selection.
                    Process.Start("explorer.exe", _lastOutputFolder);
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// This runs the same routine as the automatic open, so it also prefers selecting the file.
        /// </summary>
        private void OnOpenFolder(object sender, RoutedEventArgs e) => OpenOutputLocation();

        private void OnCopyStatus(object sender, RoutedEventArgs e)
        {
            // The box text is copied as one block, and a clipboard failure is ignored without any
            // message.
            try { Clipboard.SetText(_txtStatus.Text ?? ""); } catch { /* ignore */ }
        }

        // ══════════════════════════════════════════════════════
        // کمکیارها — UI
        // ══════════════════════════════════════════════════════

        /// <summary>یک ردیف برای انتخاب فایل همراه با دکمه استاندارد</summary>
        private TextBox AddFilePickerRow(StackPanel parent, string label, string initialValue)
        {
            // The label text is also used as the dialog title, so each picker's dialog names the
            // file it is asking for.
            parent.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Margin = new Thickness(0, 4, 0, 4)
            });

            // The box column is star-sized and the button column is auto, so the browse button
            // keeps its natural width and the path box takes the rest.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tb = new TextBox
            {
                Text = initialValue,
                FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Padding = new Thickness(8, 5, 8, 5),
                FontSize = 12,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(tb, 0);
            grid.Children.Add(tb);

            // The lambda captures both tb and label, so each row's dialog writes back only into
            // its own box.
            var btn = MakeSmallButton("انتخاب…", (s, e) =>
            {
                // The first filter entry covers the three model extensions, and the second allows
                // any file.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = label,
                    Filter = "ETABS Model (*.EDB;*.$et;*.e2k)|*.EDB;*.$et;*.e2k|All Files (*.*)|*.*"
                };
                // The dialog opens in the folder of the current path only when that folder exists.
                // Otherwise it uses its own default.
                if (!string.IsNullOrEmpty(tb.Text))
                {
                    var d = Path.GetDirectoryName(tb.Text);
                    if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) dlg.InitialDirectory = d;
                }
                // ShowDialog returns a nullable bool, and comparing with true treats both cancel
                // and null as no choice, leaving the box unchanged.
                if (dlg.ShowDialog(this) == true) tb.Text = dlg.FileName;
            });
            btn.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);

            parent.Children.Add(grid);
            return tb;
        }

        /// <summary>
        /// A fresh Border is made on each call, because a WPF element can have only one parent.
        /// </summary>
        private static Border MakeCard() => new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8)
        };

        /// <summary>
        /// The title and subtitle are stacked and centred inside the button. The fg colour is
        /// applied to each text block, not to the button.
        /// </summary>
        private static Button MakeActionButton(string title, string sub, Color bg, Color fg, RoutedEventHandler onClick)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.Bold,
                FontSize = 13.5,
                Foreground = new SolidColorBrush(fg),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            // A null, empty or whitespace subtitle adds no second line at all, rather than an
            // empty one.
            if (!string.IsNullOrWhiteSpace(sub))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(fg),
                    Opacity = 0.85,
                    Margin = new Thickness(0, 4, 0, 0),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Stretching the content lets the centred panel wrap its text to the button's width
            // instead of growing the button.
            var b = new Button
            {
                Content = panel,
                Background = new SolidColorBrush(bg),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = Cursors.Hand
            };
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// This is the shared plain style for the footer and browse buttons. The handler is
        /// attached before the button is returned, so callers only set the margin and position.
        /// </summary>
        private static Button MakeSmallButton(string text, RoutedEventHandler onClick)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(12, 5, 12, 5),
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                FontWeight = FontWeights.SemiBold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            b.Click += onClick;
            return b;
        }
    }
}
