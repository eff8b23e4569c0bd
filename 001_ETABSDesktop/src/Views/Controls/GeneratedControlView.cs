/*
 * Builds a WPF control that presents one tool described by a ControlManifest: a header, a
 * model-file picker, a generated form, a run button, progress and result cards, a row of tool
 * buttons and a log. The constructor builds the whole visual tree once, restores saved form values
 * and copies the session's current model path into the picker, then repeats that copy on every
 * Loaded. OnRun checks the form, may ask to confirm a price, stores the values, may convert the
 * chosen model into a cached copy, and awaits PluginRunner.RunAsync with a callback that moves log
 * lines onto the UI thread. After a successful run it prepares a clean output folder and a PDF
 * report, and moves the project session on to the run's output model. Fields such as _lastResult,
 * _lastModelPath, _cleanOutputFolder and _autoPdfPath carry the finished run to the result-card
 * buttons, and the static Light flag switches styling and features throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ETABS.Core.Services;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;

namespace ETABS.Desktop.Views.Controls
{
    // Renders a ControlManifest: header, dynamic form, Run, Save, and a readable result log.
    // The only work-specific piece is the toolbar file picker (HideFilePicker) which remote tools
    // fed from their cached model instead; the form, run, log and save are identical for all.
    public class GeneratedControlView : UserControl
    {
        /// <summary>
        /// Never null after construction: a null argument is replaced by an empty ControlManifest,
        /// so later members read its properties without null checks on the manifest itself.
        /// </summary>
        readonly ControlManifest _manifest;
        /// <summary>
        /// PluginForm builds the input controls from the manifest's field list. Its Root is placed
        /// inside the card, and GetValues, SetValues, Validate, MissingRequired and Fill are the
        /// calls the rest of this view makes on it.
        /// </summary>
        readonly PluginForm _form;
        /// <summary>
        /// A single log box shared by every action. Runs, report builds and copy actions append to
        /// it, while validation errors, Save and Reset replace its whole Text.
        /// </summary>
        readonly TextBox _output;
        Button _runButton;
        /// <summary>
        /// Starts collapsed and each new run collapses it again; ShowResult makes it visible only
        /// for a failed result that carries errors.
        /// </summary>
        Button _copyErrorsButton;
        /// <summary>
        /// The most recent run's result. It is cleared to null when a run starts and stays null
        /// when the run throws. The output-folder, report, export and copy-errors handlers all read
        /// it at click time.
        /// </summary>
        PluginRunResult _lastResult;
        Button _reportButton;
        /// <summary>
        /// The model path the last run actually used. This can be the converted cached copy rather
        /// than the path that was in _fileBox when Run was pressed.
        /// </summary>
        string _lastModelPath;
        /// <summary>
        /// OnOpenOutputFolder opens this folder in preference to the result's own OutputFolder, as
        /// long as it still exists on disk.
        /// </summary>
        string _cleanOutputFolder;   // a clean result folder built after a successful run
        /// <summary>
        /// OnMakeReport opens this file directly instead of generating a new report, as long as the
        /// file still exists.
        /// </summary>
        string _autoPdfPath;         // the PDF report built after a successful run
        /// <summary>
        /// Read-only for the user. Only AdoptCurrentModel, OnBrowse and a successful run change its
        /// text, and CurrentFilePath reads it back as the model to run.
        /// </summary>
        TextBox _fileBox;
        /// <summary>
        /// Kept as a field so HideFilePicker can collapse the label, the box and the Browse button
        /// together after construction.
        /// </summary>
        StackPanel _fileSection;
        /// <summary>
        /// Disabled and re-enabled together with the run button and the form by SetBusy.
        /// </summary>
        Button _browseButton;
        /// <summary>
        /// OnBrowse and a successful run also set this field, so the next Loaded sees the same path
        /// and does not overwrite the box.
        /// </summary>
        string _adoptedFrom;   // the current project path already written into _fileBox — re-adopt only when it changes

        // Progress & result card
        Border _progressCard;
        /// <summary>
        /// Starts with the busy message. While the progress card is visible, AppendLog replaces
        /// this text with each non-blank line it writes, so the card always shows the latest step.
        /// </summary>
        TextBlock _progressText;
        /// <summary>
        /// Stays collapsed until the first outcome. ShowResultCard then resets its colours, icon,
        /// title, message and buttons on every call.
        /// </summary>
        Border _resultCard;
        TextBlock _resultIcon;
        TextBlock _resultTitle;
        TextBlock _resultMessage;
        /// <summary>
        /// Holds the output-folder, report and export buttons. It is shown for completed runs and
        /// collapsed for failures and thrown errors.
        /// </summary>
        StackPanel _resultButtons;
        /// <summary>
        /// Collapsed until ShowLog makes it visible.
        /// </summary>
        StackPanel _logSection;

        // The rounding of the Run button comes from a shared template, built once and reused
        // rather than re-parsed per button.
        static ControlTemplate _primaryTemplate;

        /// <summary>
        /// Construction order matters. _output must exist before BuildLayout because
        /// BuildLogSection wraps it. The layout must exist before LoadSavedValues and
        /// AdoptCurrentModel, which write into the form and into _fileBox.
        /// </summary>
        public GeneratedControlView(ControlManifest manifest)
        {
            _manifest = manifest ?? new ControlManifest();
            _form = new PluginForm(_manifest.Form, _manifest.FormColumns, _manifest.SourceFolder);
            _output = BuildOutputBox();
            // Lang.Flow sets the text direction for the whole control. The file box overrides it
            // with LeftToRight so that paths read normally.
            FlowDirection = Lang.Flow;

            Content = BuildLayout();
            // Saved values are applied before the model path is adopted. A missing or unreadable
            // settings file leaves the form at its defaults.
            LoadSavedValues();
            AdoptCurrentModel();
            // The Loaded handler lets a view that is unloaded and shown again pick up a model the
            // session moved to meanwhile. The _adoptedFrom check turns repeat calls into no-ops
            // when the path has not changed.
            Loaded += (s, e) => AdoptCurrentModel();
        }

        /// <summary>
        /// Stacks the sections in a fixed top-to-bottom order inside a scroll viewer. Horizontal
        /// scrolling is disabled so that wrapping text follows the available width, and a vertical
        /// bar appears only when the content is taller than the view.
        /// </summary>
        FrameworkElement BuildLayout()
        {
            var content = new StackPanel();
            content.Children.Add(BuildHeader());
            content.Children.Add(BuildNeonCard());
            content.Children.Add(BuildProgressCard());
            content.Children.Add(BuildResultCard());
            content.Children.Add(BuildToolsRow());
            content.Children.Add(BuildLogSection());
            if (!Light) content.Children.Add(BuildNotice());   // the built-in tools' etiquette note

            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(30, 22, 30, 26),
                Content = content
            };
        }

        /// <summary>
        /// Builds the icon and title row, then an optional subtitle and an optional meta line.
        /// </summary>
        FrameworkElement BuildHeader()
        {
            var panel = new StackPanel();

            var iconRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
            // The icon text block is added only when the manifest icon is non-blank. Otherwise the
            // title starts the row with no gap.
            if (!string.IsNullOrWhiteSpace(_manifest.Icon))
            {
                iconRow.Children.Add(new TextBlock
                {
                    Text = _manifest.Icon,
                    FontSize = 28,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                });
            }
            // Title falls back to Key only when Title is null; an empty Title string is shown as
            // it is.
            var title = new TextBlock
            {
                Text = _manifest.Title ?? _manifest.Key,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // SetBrush applies the PrimaryColor resource only when it exists as a Brush. Without
            // it the title keeps the default foreground.
            SetBrush(title, TextBlock.ForegroundProperty, "PrimaryColor");
            iconRow.Children.Add(title);
            panel.Children.Add(iconRow);

            string meta = MetaText();
            // The meta line is used only when MetaText returned something and the theme is not
            // Light. This flag also sets the subtitle's bottom margin: 6 when the meta line
            // follows, 25 otherwise, so the gap before the card is the same either way.
            bool hasMeta = meta.Length > 0 && !Light;
            if (!string.IsNullOrWhiteSpace(_manifest.Subtitle))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = _manifest.Subtitle,
                    FontSize = 13,
                    Foreground = Hex("#9A9AA6"),
                    Margin = new Thickness(0, 0, 0, hasMeta ? 6 : 25),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            if (hasMeta)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = meta,
                    FontSize = 11,
                    Opacity = 0.55,
                    Foreground = Hex("#9A9AA6"),
                    Margin = new Thickness(0, 0, 0, 25),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            return panel;
        }
        /// <summary>Remote tools decide the model from their cached list; hide the toolbar picker.</summary>
        public void HideFilePicker()
        {
            // Collapsing only hides the picker. _fileBox still exists, so CurrentFilePath,
            // AdoptCurrentModel and run updates keep writing and reading it behind the scenes.
            if (_fileSection != null) _fileSection.Visibility = Visibility.Collapsed;
        }

        /// <summary>"Author: … · v1.0" — shown under the subtitle so each tool carries its
        /// own name. Empty when the manifest carries none, so the header keeps its built-in look.</summary>
        string MetaText()
        {
            // Example: Author "A", Version "1.0" on an imported tool gives three parts joined with
            // spaced middle dots. A built-in tool with neither gives "", which makes hasMeta false
            // in BuildHeader.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(_manifest.Author)) parts.Add(Lang.T("run.author") + _manifest.Author);
            if (!string.IsNullOrWhiteSpace(_manifest.Version)) parts.Add(Lang.T("run.version") + _manifest.Version);
            if (!_manifest.IsBuiltIn) parts.Add(Lang.T("run.userplugin"));   // marks imported ones
            return parts.Count == 0 ? "" : string.Join("   ·   ", parts);
        }

        /// <summary>
        /// Builds the main card: model picker, parameters header, form box and run button. In Light
        /// mode the glow effect is removed, the border thins and the border brushes come from theme
        /// resources.
        /// </summary>
        FrameworkElement BuildNeonCard()
        {
            var inner = new StackPanel();

            // Model file (hidden by remote tools, which obtain the model themselves)
            _fileSection = new StackPanel();
            // Uses the manifest's FileLabel when set. Otherwise a localized label is formatted
            // with the host's model display name from HostModel.ModelDisplayOf.
            _fileSection.Children.Add(SectionHeader(
                string.IsNullOrWhiteSpace(_manifest.FileLabel) ? Lang.T("run.file", HostModel.ModelDisplayOf(_manifest.Host)) : _manifest.FileLabel));

            // Two columns: the path box takes the remaining width (star) and the Browse button
            // takes only the width it needs (Auto).
            var fileRow = new Grid { Margin = new Thickness(0, 0, 0, 25) };
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _fileBox = new TextBox
            {
                IsReadOnly = true,
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 12,
                FlowDirection = FlowDirection.LeftToRight,
                BorderBrush = Hex("#26FFFFFF"),
                BorderThickness = new Thickness(1),
                Background = Hex("#12FFFFFF"),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Only the border brush follows the theme here; the fixed background and padding stay
            // the same in both themes.
            if (Light) SetBrush(_fileBox, Control.BorderBrushProperty, "BorderColor");
            Grid.SetColumn(_fileBox, 0);
            fileRow.Children.Add(_fileBox);
            _browseButton = SecondaryButton(Lang.T("run.browse"));
            _browseButton.Margin = new Thickness(10, 0, 0, 0);
            _browseButton.Click += OnBrowse;
            Grid.SetColumn(_browseButton, 1);
            fileRow.Children.Add(_browseButton);
            _fileSection.Children.Add(fileRow);
            inner.Children.Add(_fileSection);

            // When the form opens with its own header field, the card's section header is dropped:
            // a second one stacked directly under it reads as noise.
            if (!FormStartsWithHeader) inner.Children.Add(SectionHeader(Lang.T("run.params")));

            // The generated form sits in its own rounded, bordered box inside the card.
            var formBox = new Border
            {
                Background = Hex("#0AFFFFFF"),
                BorderBrush = Hex("#22FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 15, 20, 15),
                Margin = new Thickness(0, 0, 0, 25),
                Child = _form.Root
            };
            if (Light) SetBrush(formBox, Border.BorderBrushProperty, "BorderColor");
            inner.Children.Add(formBox);

            // RunText fills the label from the form's values at this moment, which is before
            // LoadSavedValues runs in the constructor.
            _runButton = PrimaryButton(RunText());
            _runButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            _runButton.Margin = new Thickness(0, 0, 0, 20);
            _runButton.Click += OnRun;
            inner.Children.Add(_runButton);

            // The run button's label is recomputed on form changes only when it carries a
            // placeholder filled from the form's values.
            if (HasRunPlaceholder) _form.Changed = () => _runButton.Content = RunText();
            // A drop shadow with zero depth spreads evenly on every side, which draws a glow
            // around the card rather than an offset shadow.
            var neonCard = new Border
            {
                BorderBrush = Hex("#6E76F5"),
                BorderThickness = new Thickness(1.3),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 0, 0, 16),
                Child = inner,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 0,
                    Opacity = 0.42,
                    Color = ColorOf("#6E76F5")
                }
            };
            if (Light)
            {
                neonCard.Effect = null;          // no neon in the light theme
                neonCard.BorderThickness = new Thickness(1);
                SetBrush(neonCard, Border.BorderBrushProperty, "BorderColor");
            }
            return neonCard;
        }

        /// <summary>
        /// Built collapsed. OnRun shows it at the start of a run, and its finally block hides it
        /// again whatever the outcome.
        /// </summary>
        FrameworkElement BuildProgressCard()
        {
            _progressText = new TextBlock
            {
                Text = Lang.T("run.busy"),
                FontSize = 13,
                Foreground = Hex("#9AA2FF"),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            // Indeterminate, because the run reports only text lines and never a fraction done.
            var bar = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 8,
                Background = Hex("#146E76F5"),
                BorderThickness = new Thickness(0)
            };
            // The bar fill takes AccentColor when that resource exists; the track keeps its fixed
            // background.
            SetBrush(bar, Control.ForegroundProperty, "AccentColor");
            var panel = new StackPanel();
            panel.Children.Add(_progressText);
            panel.Children.Add(bar);
            _progressCard = new Border
            {
                Background = Hex("#146E76F5"),
                BorderBrush = Hex("#6E76F5"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 20),
                Visibility = Visibility.Collapsed,
                Child = panel
            };
            return _progressCard;
        }

        /// <summary>
        /// Built once; ShowResultCard refills it after every run. The three buttons are wired here,
        /// and their handlers read the run fields only when clicked, so they always act on
        /// whichever run finished last.
        /// </summary>
        FrameworkElement BuildResultCard()
        {
            _resultIcon = new TextBlock
            {
                FontSize = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            _resultTitle = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            header.Children.Add(_resultIcon);
            header.Children.Add(_resultTitle);

            _resultMessage = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };

            _resultButtons = new StackPanel { Orientation = Orientation.Horizontal };
            // Opens the clean result folder when one was built, otherwise the result's own output
            // folder.
            var folderBtn = SecondaryButton(Lang.T("run.outfolder"));
            folderBtn.Margin = new Thickness(0, 0, 10, 0);
            folderBtn.Click += OnOpenOutputFolder;
            _resultButtons.Children.Add(folderBtn);
            _reportButton = SecondaryButton(Lang.T("run.report"));
            _reportButton.Margin = new Thickness(0, 0, 10, 0);
            _reportButton.Click += OnMakeReport;
            _resultButtons.Children.Add(_reportButton);
            // This label is a fixed string and is not passed through Lang.T, so it does not change
            // with the interface language.
            var etabs16 = SecondaryButton("دریافت ورژن 2016");
            etabs16.Click += OnExportEtabs16;
            _resultButtons.Children.Add(etabs16);

            var panel = new StackPanel();
            panel.Children.Add(header);
            panel.Children.Add(_resultMessage);
            panel.Children.Add(_resultButtons);

            _resultCard = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 20),
                Visibility = Visibility.Collapsed,
                Child = panel
            };
            return _resultCard;
        }

        /// <summary>
        /// Save and Reset are always added, and copy-guide only outside Light. Copy-errors is
        /// created hidden and shown by ShowResult.
        /// </summary>
        FrameworkElement BuildToolsRow()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 14)
            };
            panel.Children.Add(MakeButton(Lang.T("run.save"), OnSave));
            panel.Children.Add(MakeButton(Lang.T("run.reset"), OnReset));
            // This copies the tool's guide for developers adapting a tool —
            // it is not something the plugin's own users need.
            if (!Light) panel.Children.Add(MakeButton(Lang.T("run.copyguide"), OnCopyGuide));
            _copyErrorsButton = MakeButton(Lang.T("run.copyerr"), OnCopyErrors);
            _copyErrorsButton.Visibility = Visibility.Collapsed;
            panel.Children.Add(_copyErrorsButton);
            return panel;
        }

        /// <summary>
        /// Applies the application's GhostButton style when that resource exists; otherwise the
        /// button keeps the default style with the local padding and margin set here.
        /// </summary>
        Button MakeButton(string text, RoutedEventHandler onClick)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(14, 6, 14, 6), FontSize = 12 };
            if (TryFind("GhostButton") is Style ghost) button.Style = ghost;
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Foreground and border both take PrimaryColor when it exists, while the background stays
        /// fixed. Used for Browse and the result-card buttons.
        /// </summary>
        Button SecondaryButton(string text)
        {
            var button = new Button
            {
                Content = text,
                Background = Hex("#12FFFFFF"),
                FontSize = 13,
                Padding = new Thickness(12, 6, 12, 6),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            SetBrush(button, Control.ForegroundProperty, "PrimaryColor");
            SetBrush(button, Control.BorderBrushProperty, "PrimaryColor");
            return button;
        }

        /// <summary>
        /// The background comes from AccentColor. The template's border binds Background through
        /// TemplateBinding, so that colour shows through, and its hover and disabled triggers
        /// replace it with fixed colours.
        /// </summary>
        Button PrimaryButton(string text)
        {
            var button = new Button
            {
                Content = text,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(20, 10, 20, 10),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            SetBrush(button, Control.BackgroundProperty, "AccentColor");
            // The rounded shape and the hover colour come from a template rather than plain
            // brushes. Built once and shared.
            var template = PrimaryTemplate();
            if (template != null) button.Template = template;
            return button;
        }

        /// <summary>
        /// Parsed on first use and cached in a static field shared by every instance. A failed
        /// parse stores null, so the null check here makes the next call try to parse again instead
        /// of caching the failure.
        /// </summary>
        static ControlTemplate PrimaryTemplate()
        {
            if (_primaryTemplate != null) return _primaryTemplate;
            try
            {
                const string xaml = "<ControlTemplate TargetType='Button' " +
                    "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                    "  <Border x:Name='border' Background='{TemplateBinding Background}'" +
                    "          CornerRadius='10' Padding='{TemplateBinding Padding}'>" +
                    "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "  </Border>" +
                    "  <ControlTemplate.Triggers>" +
                    "    <Trigger Property='IsMouseOver' Value='True'>" +
                    "      <Setter TargetName='border' Property='Background' Value='#9AA2FF'/>" +
                    "    </Trigger>" +
                    "    <Trigger Property='IsEnabled' Value='False'>" +
                    "      <Setter TargetName='border' Property='Background' Value='#6E6E79'/>" +
                    "    </Trigger>" +
                    "  </ControlTemplate.Triggers>" +
                    "</ControlTemplate>";
                // The as-cast gives null when the parsed root is not a ControlTemplate, and
                // PrimaryButton then keeps the default template.
                _primaryTemplate = System.Windows.Markup.XamlReader.Parse(xaml) as ControlTemplate;
            }
            catch { _primaryTemplate = null; }   // no template → the button still works, just squarer
            return _primaryTemplate;
        }

        // The tool's own button label, with its placeholders filled from the form's current values.
        string RunText()
        {
            // A blank RunLabel uses the localized default and skips Fill. Any other label has its
            // placeholders filled by the form. Either way the result starts with a play symbol
            // followed by an emoji variation selector.
            string label = _manifest.RunLabel;
            label = string.IsNullOrWhiteSpace(label) ? Lang.T("run.start") : _form.Fill(label);
            return "▶\uFE0F " + label;
        }

        /// <summary>True when the run button carries a placeholder that has to be recomputed
        /// as the form changes. Without one the label is static and nothing is wired.</summary>
        bool HasRunPlaceholder
        {
            get
            {
                string label = _manifest.RunLabel;
                // Only the presence of an opening brace counts. A label like "Run {x" still gets
                // live updates, while a label with no brace is computed once in BuildNeonCard.
                return !string.IsNullOrWhiteSpace(label) && label.IndexOf('{') >= 0;
            }
        }

        /// <summary>True when the tool's own form already opens with its own header field.</summary>
        bool FormStartsWithHeader
        {
            get
            {
                // A null or empty form field list counts as having no header, so the card keeps
                // its own parameters header.
                if (_manifest.Form == null || _manifest.Form.Count == 0) return false;
                var first = _manifest.Form[0];
                // Only the first field is checked, and its type goes through
                // ControlFormField.NormalizeType before being compared with "header".
                return first != null && ControlFormField.NormalizeType(first.Type) == "header";
            }
        }

        /// <summary>
        /// Builds a bold heading. It is used for the file section and for the parameters section.
        /// </summary>
        TextBlock SectionHeader(string text)
        {
            var block = new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            SetBrush(block, TextBlock.ForegroundProperty, "PrimaryColor");
            return block;
        }

        /// <summary>The etiquette notice shown below the log, with the important lines highlighted.</summary>
        FrameworkElement BuildNotice()
        {
            // The first line mixes three runs: two plain ones and a bold, highlighted one between
            // them.
            var first = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 20, Foreground = Hex("#EDEDF2") };
            first.Inlines.Add(new System.Windows.Documents.Run(Lang.T("run.notice.a1")));
            first.Inlines.Add(new System.Windows.Documents.Run(Lang.T("run.notice.a2"))
            {
                FontWeight = FontWeights.Bold,
                Foreground = Hex("#9AA2FF")
            });
            first.Inlines.Add(new System.Windows.Documents.Run(Lang.T("run.notice.a3")));

            var panel = new StackPanel();
            panel.Children.Add(first);
            panel.Children.Add(new TextBlock
            {
                Text = Lang.T("run.notice.b"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                LineHeight = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hex("#FF5C7A"),
                Margin = new Thickness(0, 4, 0, 0)
            });
            var second = new TextBlock { Text = Lang.T("run.notice.c"), TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 20, Foreground = Hex("#EDEDF2"), Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(second);

            // On the light theme the dark-panel colours are replaced by the theme's own:
            // plain text takes the text colour and the bold fragments the primary colour.
            if (Light)
            {
                SetBrush(first, TextBlock.ForegroundProperty, "TextColor");
                SetBrush(second, TextBlock.ForegroundProperty, "TextColor");
                foreach (System.Windows.Documents.Inline span in first.Inlines)
                    if (span.FontWeight == FontWeights.Bold)
                        SetBrush(span, System.Windows.Documents.TextElement.ForegroundProperty, "PrimaryColor");
            }

            // The border has width on one edge only, which draws a single stripe beside the notice
            // instead of a full frame.
            return new Border
            {
                Background = Hex("#14FFC53D"),
                BorderBrush = Hex("#FFC53D"),
                BorderThickness = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 12),
                Child = panel
            };
        }

        /// <summary>
        /// Built before the layout, because BuildLogSection wraps this box. It starts with the hint
        /// text, which the first run or action replaces. Once content passes MaxHeight it scrolls
        /// instead of growing.
        /// </summary>
        TextBox BuildOutputBox()
        {
            var box = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                // Standalone lines wrap; the built-in tools keep the no-wrap reading.
                TextWrapping = Light ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 140,
                MaxHeight = 260,
                FlowDirection = Lang.Flow,
                TextAlignment = TextAlignment.Right,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Vazirmatn, Segoe UI"),
                FontSize = 12,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Text = Lang.T("run.hint")
            };
            return box;
        }

        /// <summary>
        /// The heading takes the SectionLabel style when that resource exists, and the box goes
        /// inside a card with no outer margin.
        /// </summary>
        FrameworkElement BuildLogSection()
        {
            _logSection = new StackPanel { Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed };
            // The log stays hidden until a run or an action produces text.
            var heading = new TextBlock { Text = Lang.T("run.log"), FontSize = 11, Opacity = 0.6, Margin = new Thickness(2, 0, 0, 6) };
            if (TryFind("SectionLabel") is Style sl) heading.Style = sl;
            _logSection.Children.Add(heading);
            _logSection.Children.Add(WrapInCard(_output, new Thickness(0)));
            return _logSection;
        }

        /// <summary>
        /// When CardStyle exists it supplies the look. Margin, corner radius and padding were set
        /// locally first, and they stay in force because local values outrank style setters.
        /// Without the style, glass brushes and a one-pixel border are used.
        /// </summary>
        Border WrapInCard(FrameworkElement child, Thickness margin)
        {
            var card = new Border { Child = child, Margin = margin, CornerRadius = new CornerRadius(10), Padding = new Thickness(12) };
            if (TryFind("CardStyle") is Style cs)
            {
                card.Style = cs;
            }
            else
            {
                SetBrush(card, Border.BackgroundProperty, "GlassFill");
                SetBrush(card, Border.BorderBrushProperty, "GlassLine");
                card.BorderThickness = new Thickness(1);
            }
            return card;
        }

        // ------------------------------------------------------------------
        // Model file
        // ------------------------------------------------------------------

        /// <summary>
        /// Pulls the shared model from the project into the picker. Runs when the tool is created and
        /// again each time it is loaded, but only when the path actually CHANGED, so a file Browse
        /// had just chosen is not overwritten.
        /// </summary>
        void AdoptCurrentModel()
        {
            // _fileBox is null only before BuildNeonCard has run.
            if (_fileBox == null) return;
            // Mid-run the box names the model being worked on; it is not replaced.
            if (_runButton != null && !_runButton.IsEnabled) return;
            string path = null;
            // Any failure reading the session is treated the same as having no path.
            try { path = ProjectSession.CurrentModelPath; } catch { }
            // A blank session path leaves whatever the box currently shows.
            if (string.IsNullOrWhiteSpace(path)) return;
            // The comparison ignores case, so the same file spelled with different letter case is
            // not adopted again.
            if (string.Equals(_adoptedFrom, path, StringComparison.OrdinalIgnoreCase)) return;
            _adoptedFrom = path;
            _fileBox.Text = path;
        }

        void OnBrowse(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog is given the host's key from HostModel.KeyOf. A cancelled dialog
                // returns an empty path, and nothing changes.
                string path = new FileDialogService().SelectModelFile(HostModel.KeyOf(_manifest.Host));
                if (string.IsNullOrEmpty(path)) return;

                // Recording the chosen path in _adoptedFrom makes a later AdoptCurrentModel with
                // this same path a no-op.
                _adoptedFrom = path;
                _fileBox.Text = path;
                // The chosen file is also given to the project session as its original model.
                ProjectSession.SetOriginalModel(path);
            }
            catch (Exception ex)
            {
                // Dialog or session failures are written to the log. No run state is changed.
                AppendLog(Lang.T("run.error") + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Run
        // ------------------------------------------------------------------

        /// <summary>Raised just before a run begins.</summary>
        public event Action RunStarted;
        /// <summary>Raised when a run ends; carries the result (null on failure).</summary>
        public event Action<PluginRunResult> RunFinished;

        /// <summary>Fills this tool's fields from shared values, matched by field key (only
        /// fields the host actually has, scalars only). Returns the number applied.</summary>
        public int Prefill(System.Collections.Generic.IDictionary<string, object> values)
        {
            // Returns 0 at once when no values are passed or the manifest has no form.
            if (values == null || _manifest.Form == null) return 0;
            var subset = new System.Collections.Generic.Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var hostKeys = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Field keys are collected case-insensitively, and fields with blank keys are skipped,
            // so only keys this form really has can match.
            foreach (var f in _manifest.Form) if (f != null && !string.IsNullOrWhiteSpace(f.Key)) hostKeys.Add(f.Key);
            foreach (var kv in values)
            {
                if (kv.Value == null || !hostKeys.Contains(kv.Key)) continue;
                // Example: with form keys Story and Levels, the values {"story": "3", "Levels": a
                // list, "Other": 1} apply only story, because the list is an ICollection and Other
                // is not a form key, so 1 is returned. Strings are not ICollection and pass
                // through.
                if (kv.Value is System.Collections.ICollection) continue;   // scalars only
                subset[kv.Key] = kv.Value;
            }
            // SetValues is called only when at least one value matched.
            if (subset.Count > 0) _form.SetValues(subset);
            return subset.Count;
        }

        /// <summary>
        /// Runs the steps in this order: seismic reminder, validation, required fields, price
        /// confirmation, storing values, busy UI, optional model conversion, the run, report
        /// preparation, result display and session advance. The finally block always restores the
        /// UI and raises RunFinished. Being async void, it handles its own exceptions.
        /// </summary>
        async void OnRun(object sender, RoutedEventArgs e)
        {
            // Standalone: the seismic reminder may stop the run before anything starts.
            if (Light && SeismicReminder.Stop(Window.GetWindow(this), _form.ZeroSeismic(), _form.FocusField))
                return;

            // Validate returns null when every input is valid. Otherwise its message replaces the
            // log, and the run never starts.
            string inputError = _form.Validate();
            if (inputError != null)
            {
                ShowLog();
                _output.Text = Lang.T("run.badinput") + Environment.NewLine + Environment.NewLine + inputError;
                return;
            }
            // Names are joined with a newline and bullet. Example: ["A", "B"] gives "A\n• B" after
            // the prefix, so the first item's bullet has to come from the run.required text
            // itself.
            IList<string> missing = _form.MissingRequired();
            // Light hosts get a right-to-left MessageBox, and the others get NiceDialog.Warn with
            // the same text.
            if (missing.Count > 0)
            {
                // A standalone host has no themed Dialog, so build a message box that is explicitly RIGHT-TO-LEFT
                // (RightAlign + RtlReading) for the Persian text and bullets, warning icon; the built-ins keep the NiceDialog.
                if (Light)
                    MessageBox.Show(Window.GetWindow(this), Lang.T("run.required") + string.Join("\n• ", missing),
                        Lang.T("run.incomplete"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK,
                        MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                else
                    NiceDialog.Warn(Window.GetWindow(this), Lang.T("run.incomplete"),
                        Lang.T("run.required") + string.Join("\n• ", missing));
                return;
            }
            // Confirmation is asked only when the price is positive and the host is not Light. The
            // body is formatted with the price, the balance and their difference, for example
            // price 5 and balance 20 give 5, 20 and 15. Declining returns before any state
            // changes.
            double price = PluginRunner.PriceFor(_manifest);
            if (price > 0 && !Light)   // no wallet on a standalone machine
            {
                double balance = Wallet.Balance;
                if (!NiceDialog.Confirm(Window.GetWindow(this), Lang.T("run.paid"),
                    string.Format(Lang.T("run.paid.body"), price, balance, balance - price)))
                    return;
            }
            // A failure to store the form values does not block the run.
            try { Remember(); } catch { }

            // Cleared before anything can throw, so an exception later leaves RunFinished
            // receiving null rather than the previous run's result.
            _lastResult = null;
            _copyErrorsButton.Visibility = Visibility.Collapsed;
            _resultCard.Visibility = Visibility.Collapsed;
            _progressCard.Visibility = Visibility.Visible;
            _progressText.Text = Lang.T("run.busy");
            // Disabling the run button also makes AdoptCurrentModel leave the box alone for the
            // duration of the run.
            SetBusy(true);
            ShowLog();
            // The log is cleared, and its first line names the tool, using Key when Title is null.
            _output.Text = "";
            AppendLog(Lang.T("run.started") + (_manifest.Title ?? _manifest.Key));
            // The handler is copied to a local before the null check, and subscriber exceptions
            // are swallowed so they cannot stop the run.
            var started = RunStarted;
            if (started != null) { try { started(); } catch { } }

            try
            {
                // Taken from the box if it is non-blank, else from the session, else "". This path
                // can be replaced below by the converted copy.
                _lastModelPath = CurrentFilePath();

                // A model that needs rebuilding for ETABS 21 is converted silently into a local cache
                // and the run continues on the converted copy. .fdb and .f2k inputs are passed on as
                // they are; a text model that cannot be converted is reported and never run.
                {
                    // The extension is lower-cased, and an empty path gives "". Missing files and
                    // .fdb or .f2k inputs skip inspection entirely.
                    string srcExt = (Path.GetExtension(_lastModelPath ?? "") ?? "").ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(_lastModelPath) && File.Exists(_lastModelPath) && srcExt != ".fdb" && srcExt != ".f2k")
                    {
                        var vinfo = EtabsModelVersion.Inspect(_lastModelPath);
                        if (vinfo.NeedsRebuild)
                        {
                            string srcPath = _lastModelPath;
                            string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "brarovel", "converted21");
                            // Conversion runs on the thread pool. Each of its log lines is
                            // marshalled through Dispatcher.Invoke, which blocks the worker until
                            // the UI thread has appended the line.
                            var conv = await System.Threading.Tasks.Task.Run(() =>
                                Etabs21ModelConverter.EnsureCleanEtabs21(srcPath, cacheDir,
                                    line => Dispatcher.Invoke(() => AppendLog(line))));
                            // The converted copy is used only when the conversion reports Ok with
                            // an existing file. Otherwise a model that is not text continues on
                            // its original path.
                            if (conv != null && conv.Ok && !string.IsNullOrWhiteSpace(conv.ModelPath) && File.Exists(conv.ModelPath))
                            {
                                _lastModelPath = conv.ModelPath;                 // run on the converted ETABS 21 copy
                                ProjectSession.SetOriginalModel(_lastModelPath); // the session picks up the same converted source
                            }
                            else if (vinfo.IsTextModel)
                            {
                                ShowResultCard(false, "❌", Lang.T("run.fail"), "تبدیل فایل متنی به مدل ETABS 21 ناموفق بود: " + (conv != null ? conv.Message : ""), false);
                                // Returning from inside the try still runs finally, so the
                                // progress card hides, the controls re-enable and RunFinished
                                // fires with null.
                                return;     // an unconverted text model is never run
                            }
                        }
                    }
                }

                // The form's values are read once here. The form is disabled while busy, so they
                // cannot change while the run is under way.
                var result = await PluginRunner.RunAsync(_manifest, _form.GetValues(), _lastModelPath,
                    line => Dispatcher.Invoke(() => AppendLog(line)));

                _cleanOutputFolder = null;   // a clean result folder this run built, when one is
                _autoPdfPath = null;         // the run's PDF report
                _lastResult = result;
                // A successful run gets a clean result folder and its PDF report.
                if (result != null && result.Ok)
                {
                    // Report preparation is attempted only for Ok results; a failed or null result
                    // skips straight to ShowResult.
                    AppendLog("در حال آماده\u200Cسازی گزارش PDF و خروجی نهایی…");
                    string builtPdf = null;
                    // The worker lambda writes builtPdf as an out argument, and it is read only
                    // after the await, once the task has finished.
                    string __clean = await System.Threading.Tasks.Task.Run(() =>
                        PluginReport.PrepareCleanOutputFolder(_manifest, result, _lastModelPath,
                            line => Dispatcher.Invoke(() => AppendLog(line)), out builtPdf));
                    // The folder and the PDF are kept only if they actually exist on disk;
                    // otherwise the fields stay null from the reset above.
                    if (!string.IsNullOrWhiteSpace(__clean) && Directory.Exists(__clean))
                        _cleanOutputFolder = __clean;
                    if (!string.IsNullOrWhiteSpace(builtPdf) && File.Exists(builtPdf))
                    { _autoPdfPath = builtPdf; AppendLog("✔ گزارش PDF آماده شد: " + Path.GetFileName(builtPdf)); }
                }
                // Called after report preparation, so the result card and its buttons appear only
                // once the folder and PDF are settled.
                ShowResult(result);
                // A successful run records its output as the current model, so the chain continues from it.
                if (PluginRunner.IsSuccess(result) && !string.IsNullOrWhiteSpace(result.ModelPath))
                {
                    // The success check here is PluginRunner.IsSuccess rather than result.Ok. The
                    // step name is the tool's Title or Key, and updating _adoptedFrom with the box
                    // stops the next Loaded from treating the new model as a change.
                    ProjectSession.AdvanceModel(_manifest.Title ?? _manifest.Key, result.ModelPath);
                    _adoptedFrom = result.ModelPath;
                    _fileBox.Text = result.ModelPath;
                }
            }
            catch (Exception ex)
            {
                // Conversion, run and report-preparation exceptions all land here; the card shows
                // the message without its action buttons.
                AppendLog(Lang.T("run.error") + ex.Message);
                ShowResultCard(false, "❌", Lang.T("run.fail"), ex.Message, false);
            }
            finally
            {
                // The finally block also runs after the early return for an unconverted text
                // model, so every path leaves the progress card hidden and the controls enabled.
                _progressCard.Visibility = Visibility.Collapsed;
                SetBusy(false);
                var finishedAction = RunFinished;
                // RunFinished receives _lastResult, which is null when the run threw or never
                // reached PluginRunner.
                if (finishedAction != null) { try { finishedAction(_lastResult); } catch { } }
            }
        }

        /// <summary>
        /// The run button, Browse and the whole form root switch together. The form root is skipped
        /// when it is null.
        /// </summary>
        void SetBusy(bool busy)
        {
            _runButton.IsEnabled = !busy;
            _browseButton.IsEnabled = !busy;
            if (_form.Root != null) _form.Root.IsEnabled = !busy;
        }

        void ShowLog()
        {
            if (_logSection != null) _logSection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Priority: non-blank box text, then the session path, then "". For example, an empty box
        /// with a null session path gives "".
        /// </summary>
        string CurrentFilePath()
        {
            string shown = _fileBox == null ? null : _fileBox.Text;
            if (!string.IsNullOrWhiteSpace(shown)) return shown;
            try { return ProjectSession.CurrentModelPath ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Writes the outcome to the log and picks the card. A null result fails, a result that is
        /// not Ok fails with its errors, and anything else is judged as not applicable, pass,
        /// warning or fail.
        /// </summary>
        void ShowResult(PluginRunResult result)
        {
            // A line of 44 dashes separates the run's progress output from its outcome.
            AppendLog(new string('-', 44));
            if (result == null)
            {
                AppendLog(Lang.T("run.noresult"));
                ShowResultCard(false, "❌", Lang.T("run.fail"), Lang.T("run.noresult"), false);
                return;
            }

            if (!result.Ok)
            {
                AppendLog(result.Summary);
                // The error text, the copy hint and the copy-errors button appear only when the
                // failed result carries at least one error.
                if (result.Errors != null && result.Errors.Count > 0)
                {
                    AppendLog("");
                    AppendLog(result.ErrorsAsText());
                    AppendLog("");
                    AppendLog(Lang.T("run.copyhint"));
                    _copyErrorsButton.Visibility = Visibility.Visible;
                }
                ShowResultCard(false, "❌", Lang.T("run.fail"), result.Summary, false);
                return;
            }

            // Precedence: not applicable wins, then Passed, then warning, else fail. Example:
            // Passed false with Values["Status"] = "Warning" gives the warning verdict and an
            // amber card with the warning icon.
            bool warning = !result.Passed && IsWarning(result);
            bool neutral = PluginRunResult.IsNotApplicable(result);
            string verdict = neutral ? Lang.T("run.verdict.na") : (result.Passed ? Lang.T("run.pass") : (warning ? Lang.T("run.warn") : Lang.T("run.fail")));
            AppendLog(verdict);
            if (!string.IsNullOrWhiteSpace(result.Summary)) AppendLog(result.Summary);
            // Each message is logged on its own line with a leading dash.
            if (result.Messages != null)
                foreach (string m in result.Messages) AppendLog("- " + m);
            if (result.Tables != null)
                foreach (PluginTable table in result.Tables)
                {
                    AppendLog("");
                    if (!string.IsNullOrWhiteSpace(table.Title)) AppendLog("[ " + table.Title + " ]");
                    // Each table is logged as an optional bracketed title, a header row and one
                    // line per row, with cells joined by a spaced vertical bar.
                    if (table.Columns != null && table.Columns.Count > 0)
                        AppendLog(string.Join("  |  ", table.Columns));
                    if (table.Rows != null)
                        foreach (var row in table.Rows)
                            AppendLog(string.Join("  |  ", row));
                }
            // No verdict — a reading that is simply not applicable — is neither a pass nor a failure:
            // green here would answer a question the run never asked.
            ShowResultCard(result.Passed && !neutral, neutral ? "ℹ\uFE0F" : (result.Passed ? "✅" : "⚠\uFE0F"), verdict, result.Summary, true, warning, neutral);
        }

        /// <summary>
        /// A missing Values dictionary or Status key gives false. Convert.ToString lets a status
        /// that is not a string still compare by its text, ignoring case.
        /// </summary>
        static bool IsWarning(PluginRunResult result)
        {
            object status;
            return result.Values != null && result.Values.TryGetValue("Status", out status)
                && string.Equals(Convert.ToString(status), "warning", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Colour choice follows the same precedence as the verdict: neutral, success, warning,
        /// then failure. A blank message is hidden, and the buttons show only when withButtons is
        /// true.
        /// </summary>
        void ShowResultCard(bool success, string icon, string title, string message, bool withButtons, bool warning = false, bool neutral = false)
        {
            _resultCard.Background = Hex(neutral ? "#14A0A8B8" : (success ? "#143DFFC1" : (warning ? "#14FFC24D" : "#14FF5C7A")));
            _resultCard.BorderBrush = Hex(neutral ? "#A0A8B8" : (success ? "#3DFFC1" : (warning ? "#FFC24D" : "#FF5C7A")));
            _resultIcon.Text = icon;
            _resultTitle.Text = title;
            _resultMessage.Text = message ?? "";
            _resultMessage.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
            _resultButtons.Visibility = withButtons ? Visibility.Visible : Visibility.Collapsed;
            _resultCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Besides appending, it mirrors each non-blank line into the progress text while the
        /// progress card is visible.
        /// </summary>
        void AppendLog(string line)
        {
            // The log box doesn't wrap, so a Persian line (right-to-left) would be clipped from its left side
            // and its characters joined. Prefix an explicit direction mark: RTL for Persian/Arabic
            // lines (WPF's own bidi then shows it fully), LTR for Latin/number lines.
            _output.AppendText(WithDirectionMark(line) + Environment.NewLine);
            // Keeps the newest line in view after every append.
            _output.ScrollToEnd();
            if (_progressCard != null && _progressCard.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(line))
                _progressText.Text = line;
        }

        /// <summary>
        /// Null or empty input gives "". A line containing any character from U+0600 to U+06FF gets
        /// a leading right-to-left mark (U+200F). Any other line is wrapped in a left-to-right
        /// embedding (U+202A) and a pop (U+202C). For example, "Done 100%" is wrapped, while a line
        /// mixing Latin and Arabic letters gets the RTL mark.
        /// </summary>
        static string WithDirectionMark(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            foreach (char c in line)
            {
                // Persian/Arabic: RTL mark
                if (c >= 0x0600 && c <= 0x06FF) return "\u200F" + line;
            }
            return "\u202A" + line + "\u202C"; // LTR embedding + pop (so it is not joined/clipped either)
        }

        /// <summary>
        /// Falls back to the result's OutputFolder. OpenFolder itself ignores a null or missing
        /// folder.
        /// </summary>
        void OnOpenOutputFolder(object sender, RoutedEventArgs e)
        {
            // The clean result folder built after the run is preferred.
            if (!string.IsNullOrWhiteSpace(_cleanOutputFolder) && Directory.Exists(_cleanOutputFolder))
            { OpenFolder(_cleanOutputFolder); return; }
            if (_lastResult == null) return;
            OpenFolder(_lastResult.OutputFolder);
        }

        /// <summary>
        /// Searches for .EDB first, then .$et, then .e2k, moving on only when the previous pattern
        /// found nothing, and picks the newest file by UTC write time. Example: two .EDB files mean
        /// the later one is chosen and .e2k files are never looked at.
        /// </summary>
        void OnExportEtabs16(object sender, RoutedEventArgs e)
        {
            // Offer the newest native model in the result folder (.EDB, else .$et, else .e2k);
            // without one the export window gets none.
            string workModel = null;
            if (_lastResult != null && !string.IsNullOrWhiteSpace(_lastResult.OutputFolder) && Directory.Exists(_lastResult.OutputFolder))
            {
                var natives = Directory.GetFiles(_lastResult.OutputFolder, "*.EDB");
                if (natives.Length == 0) natives = Directory.GetFiles(_lastResult.OutputFolder, "*.$et");
                if (natives.Length == 0) natives = Directory.GetFiles(_lastResult.OutputFolder, "*.e2k");
                DateTime best = DateTime.MinValue;
                foreach (string p in natives)
                {
                    DateTime w = File.GetLastWriteTimeUtc(p);
                    if (w > best) { best = w; workModel = p; }
                }
            }

            // The session's original model path is passed as well. The window opens modally, owned
            // by this control's window when one is found.
            string original = ProjectSession.OriginalModelPath;

            var win = new Etabs16ExportWindow(workModel, original);
            var owner = Window.GetWindow(this);
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }

        /// <summary>
        /// Opens the PDF report built after the run, or builds the report for the finished result
        /// now, on demand, and opens its folder.
        /// </summary>
        async void OnMakeReport(object sender, RoutedEventArgs e)
        {
            // Fast path: an existing PDF is opened through the shell. If that throws, the code
            // falls through to building a report instead.
            if (!string.IsNullOrWhiteSpace(_autoPdfPath) && File.Exists(_autoPdfPath))
            {
                try { Process.Start(new ProcessStartInfo { FileName = _autoPdfPath, UseShellExecute = true }); return; } catch { /* no PDF handler — fall back to the rebuild */ }
            }

            // A report needs a finished result that is Ok; otherwise only a hint is logged.
            if (_lastResult == null || !_lastResult.Ok)
            {
                ShowLog();
                AppendLog(Lang.T("run.first"));
                return;
            }

            // Only the report button is disabled while generating, and finally re-enables it on
            // every path.
            _reportButton.IsEnabled = false;
            ShowLog();
            AppendLog("");
            AppendLog(Lang.T("run.report.busy"));

            // The fields are copied into locals, so the worker uses the run as it was at the
            // click, not values a later run writes into the fields.
            var manifest = _manifest;
            var result = _lastResult;
            var modelPath = _lastModelPath;
            // The worker adds messages from a pool thread, and the UI thread drains them after the
            // await, so the queue must be a concurrent one.
            var messages = new System.Collections.Concurrent.ConcurrentQueue<string>();
            try
            {
                var paths = await System.Threading.Tasks.Task.Run(() =>
                    PluginReport.Generate(manifest, result, modelPath,
                        m => messages.Enqueue(m)));

                // Drain what the worker reported — the UI thread is touched exactly once, here,
                // rather than once per line while the worker was still running.
                string line;
                while (messages.TryDequeue(out line)) AppendLog(line);

                // Success is judged by a non-empty WordPath; the folder containing the Word file
                // is logged and opened.
                if (!string.IsNullOrEmpty(paths.WordPath))
                {
                    AppendLog("");
                    AppendLog(Lang.T("run.report.ok"));
                    AppendLog(Lang.T("run.path") + Path.GetDirectoryName(paths.WordPath));
                    OpenFolder(Path.GetDirectoryName(paths.WordPath));
                }
                else
                {
                    // Reports WordError, or a localized unknown-error text when that is null.
                    AppendLog(Lang.T("run.report.no") + (paths.WordError ?? Lang.T("run.unknown")));
                }
            }
            catch (Exception ex)
            {
                AppendLog(Lang.T("run.report.failed") + ex.Message);
            }
            finally
            {
                _reportButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The folder is quoted so that a path with spaces reaches Explorer as one argument. A
        /// null, empty or missing folder does nothing.
        /// </summary>
        void OpenFolder(string folder)
        {
            try
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch { /* opening the folder is a convenience, not required */ }
        }

        void OnCopyErrors(object sender, RoutedEventArgs e)
        {
            if (_lastResult == null) return;
            try
            {
                // The clipboard receives a localized prefix, a blank line, and the errors as text.
                // Any clipboard failure is written to the log.
                Clipboard.SetText(Lang.T("run.fixprefix") + Environment.NewLine + Environment.NewLine + _lastResult.ErrorsAsText());
                AppendLog(Lang.T("run.copied"));
            }
            catch (Exception ex)
            {
                AppendLog(Lang.T("run.copyfail") + ex.Message);
            }
        }

        void OnCopyGuide(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the text PluginGuide.Build makes from this manifest.
                Clipboard.SetText(PluginGuide.Build(_manifest));
                ShowLog();
                AppendLog(Lang.T("run.guidecopied"));
            }
            catch (Exception ex)
            {
                AppendLog(Lang.T("run.copyfail") + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the log rather than appending. The message shows the SettingsPath location, and
        /// the values are stored through Remember.
        /// </summary>
        void OnSave(object sender, RoutedEventArgs e)
        {
            ShowLog();
            try
            {
                string path = SettingsPath();
                Remember();
                _output.Text = Lang.T("run.settingssaved") + Environment.NewLine + path;
            }
            catch (Exception ex)
            {
                _output.Text = Lang.T("run.savefail") + ex.Message;
            }
        }

        void OnReset(object sender, RoutedEventArgs e)
        {
            // The form returns to its defaults, and the log is replaced with a confirmation.
            _form.Reset();
            ShowLog();
            _output.Text = Lang.T("run.wasreset");
        }

        // ------------------------------------------------------------------
        // Saving / restoring the last values typed
        // ------------------------------------------------------------------

        string SettingsPath()
        {
            // Name order: Id, then Key, then "unknown". Every character other than a letter, a
            // digit, underscore, dash or dot becomes an underscore. Example: "My Tool/v2" becomes
            // My_Tool_v2.json under LocalApplicationData, the app's data folder and
            // PluginSettings.
            string name = _manifest.Id;
            if (string.IsNullOrWhiteSpace(name)) name = _manifest.Key;
            if (string.IsNullOrWhiteSpace(name)) name = "unknown";
            var safe = new StringBuilder();
            foreach (char c in name)
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_');

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppBrand.DataFolderName,
                "PluginSettings",
                safe + ".json");
        }

        /// <summary>
        /// The store key is Id ?? Key, so only a null Id falls back to Key. A failure reading the
        /// path leaves modelPath null, and a missing ArchDrawing value leaves govSystem null.
        /// </summary>
        void Remember()
        {
            var values = _form.GetValues();
            // Values are remembered per model, keyed by the model file and the form's "ArchDrawing" value.
            object gstObj;
            string govSystem = values.TryGetValue("ArchDrawing", out gstObj) ? Convert.ToString(gstObj) : null;
            string modelPath = null;
            try { modelPath = CurrentFilePath(); } catch { }
            ControlSettingsStore.Merge(_manifest.Id ?? _manifest.Key, values,
                ControlSettingsStore.ModelKey(modelPath, govSystem));
        }

        void LoadSavedValues()
        {
            try
            {
                string path = SettingsPath();
                if (!File.Exists(path)) return;
                // Json.NET gives plain values for scalars but its own token objects for nested
                // objects and arrays, and SetValues receives them as they come.
                var saved = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                if (saved != null) _form.SetValues(saved);
            }
            catch { /* a damaged settings file must never stop a tool from running */ }
        }

        /// <summary>
        /// Read from AppBrand.Standalone on every access. It switches theme colours, wrapping, the
        /// notice, the guide button, the seismic reminder, the price prompt and the message-box
        /// style.
        /// </summary>
        static bool Light { get { return AppBrand.Standalone; } }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        object TryFind(string key)
        {
            // Returns null when there is no Application or the lookup throws, and callers then
            // keep their defaults.
            try { return Application.Current == null ? null : Application.Current.TryFindResource(key); }
            catch { return null; }
        }

        void SetBrush(DependencyObject target, DependencyProperty property, string resourceKey)
        {
            // Applies the resource only when it exists and is a Brush; resources of any other type
            // are ignored.
            if (TryFind(resourceKey) is Brush brush) target.SetValue(property, brush);
        }

        /// <summary>
        /// A new frozen brush per call: frozen brushes are immutable, so no control holding one
        /// can change the colour for another.
        /// </summary>
        static Brush Hex(string hex)
        {
            // Example: an unparseable string gives a frozen transparent brush, because ColorOf
            // returns Transparent.
            var solid = new SolidColorBrush(ColorOf(hex));
            solid.Freeze();
            return solid;
        }

        // Unparseable input gives Transparent.
        static Color ColorOf(string hex)
        {
            // Accepts any string ColorConverter understands, such as #RRGGBB, #AARRGGBB or a named
            // colour. A parse failure gives Transparent rather than an exception.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Colors.Transparent; }
        }
    }
}
