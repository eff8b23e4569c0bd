/*
 * Holds the app's colour palette and font and installs them into application resources at startup.
 * Install writes brushes under resource keys, then parses an inline XAML dictionary of default
 * control styles and merges it. It must run before any Ui.Outline or Ui.Link button is built,
 * since those look up OutlineButtonStyle and LinkButtonStyle from application resources. It then
 * replaces the implicit CheckBox style with one derived from the parsed style. On load, that style
 * turns the tick of right-to-left check boxes back to left-to-right.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using BraroVel.App.Services;

namespace BraroVel.App.Views;

public static class Theme
{
    /// <summary>
    /// Palette colours parsed from hex strings when the type is initialised. The XAML styles below
    /// repeat several of these values as literals, so changing a colour here does not change the
    /// styled controls.
    /// </summary>
    public static readonly Color Bg = Hex("#EEF2F1");
    public static readonly Color Win = Hex("#FFFFFF");
    public static readonly Color Side = Hex("#F6F8F7");
    public static readonly Color Ink = Hex("#1B2B2E");
    public static readonly Color Muted = Hex("#5F7175");
    public static readonly Color Line = Hex("#DCE3E2");
    public static readonly Color Pri = Hex("#17707A");
    public static readonly Color PriSoft = Hex("#E1F0EF");
    public static readonly Color Ai = Hex("#B8681E");
    public static readonly Color AiSoft = Hex("#FBEEDF");
    public static readonly Color Ok = Hex("#2E7D4F");
    public static readonly Color OkSoft = Hex("#E3F3E8");
    public static readonly Color Warn = Hex("#9A6A00");
    public static readonly Color WarnSoft = Hex("#FFF4D6");

    /// <summary>
    /// Evaluated on every access, so it follows CodeProfile.Current. Install copies it into AppFont
    /// once, so that resource keeps the value from that moment.
    /// </summary>
    public static FontFamily Font => CodeProfile.Current.IsCanada ? Latin : Persian;

    /// <summary>
    /// Vazirmatn comes from the Fonts folder in the ETABS.Desktop assembly resources, with Tahoma
    /// and then Segoe UI as fallbacks.
    /// </summary>
    private static readonly FontFamily Persian =
        new FontFamily(new Uri("pack://application:,,,/ETABS.Desktop;component/"), "./Fonts/#Vazirmatn, Tahoma, Segoe UI");

    private static readonly FontFamily Latin = new FontFamily("Segoe UI");

    /// <summary>
    /// Each call makes a new brush. Freezing makes it read-only, and a frozen brush can be shared
    /// across threads.
    /// </summary>
    public static Brush B(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// ColorConverter accepts strings such as #RRGGBB and throws on a malformed string.
    /// </summary>
    public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static void Install(Application app)
    {
        // Several keys map to the same colour, for example BackgroundColor, SurfaceBrush and
        // CardBrush all use Win. Each key still gets its own brush instance.
        var r = app.Resources;
        r["CanvasBrush"] = B(Bg);
        r["BackgroundColor"] = B(Win);
        r["SurfaceBrush"] = B(Win);
        r["CardBrush"] = B(Win);
        r["CardColor"] = B(Side);
        r["HeaderColor"] = B(Side);
        r["PrimaryColor"] = B(Pri);
        r["TextColor"] = B(Ink);
        r["TextSecondaryColor"] = B(Muted);
        r["BorderColor"] = B(Line);
        r["BorderBrush"] = B(Line);
        r["GlassLine"] = B(Line);
        r["ErrorColor"] = B(Hex("#B3261E"));
        r["AccentColor"] = B(Pri);
        r["SecondaryColor"] = B(Side);
        r["AppFont"] = Font;

        // A StaticResource inside this dictionary resolves only to keys defined above it, so the
        // brushes must stay ahead of the styles that use them. OutlineButtonStyle is based on the
        // implicit Button style, so it inherits that template, size and padding and overrides only
        // colours, border and weight. LinkButtonStyle replaces the template with a bare
        // ContentPresenter, so it draws no border or background.
        const string StylesXaml = """
            <ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
              <SolidColorBrush x:Key='Pri' Color='#17707A'/>
              <SolidColorBrush x:Key='PriHover' Color='#125C64'/>
              <SolidColorBrush x:Key='PriSoft' Color='#E1F0EF'/>
              <SolidColorBrush x:Key='Ink' Color='#1B2B2E'/>
              <SolidColorBrush x:Key='MutedInk' Color='#5F7175'/>
              <SolidColorBrush x:Key='Line' Color='#DCE3E2'/>
              <SolidColorBrush x:Key='Win' Color='#FFFFFF'/>

              <Style TargetType='Button'>
                <Setter Property='Foreground' Value='#FFFFFF'/>
                <Setter Property='Background' Value='{StaticResource Pri}'/>
                <Setter Property='FontSize' Value='14'/>
                <Setter Property='FontWeight' Value='SemiBold'/>
                <Setter Property='Padding' Value='20,9'/>
                <Setter Property='Cursor' Value='Hand'/>
                <Setter Property='Template'>
                  <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                      <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                              BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='9' Padding='{TemplateBinding Padding}'>
                        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                      </Border>
                      <ControlTemplate.Triggers>
                        <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.88'/></Trigger>
                        <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.45'/></Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate>
                  </Setter.Value>
                </Setter>
              </Style>

              <Style x:Key='OutlineButtonStyle' TargetType='Button' BasedOn='{StaticResource {x:Type Button}}'>
                <Setter Property='Foreground' Value='{StaticResource Ink}'/>
                <Setter Property='Background' Value='{StaticResource Win}'/>
                <Setter Property='BorderBrush' Value='{StaticResource Line}'/>
                <Setter Property='BorderThickness' Value='1'/>
                <Setter Property='FontWeight' Value='Normal'/>
              </Style>

              <Style x:Key='LinkButtonStyle' TargetType='Button'>
                <Setter Property='Foreground' Value='{StaticResource Pri}'/>
                <Setter Property='Background' Value='Transparent'/>
                <Setter Property='Cursor' Value='Hand'/>
                <Setter Property='FontSize' Value='13'/>
                <Setter Property='Template'>
                  <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                      <ContentPresenter/>
                    </ControlTemplate>
                  </Setter.Value>
                </Setter>
              </Style>

              <Style TargetType='TextBox'>
                <Setter Property='Padding' Value='8,6'/>
                <Setter Property='BorderBrush' Value='{StaticResource Line}'/>
                <Setter Property='Background' Value='{StaticResource Win}'/>
                <Setter Property='Foreground' Value='{StaticResource Ink}'/>
                <Setter Property='FontSize' Value='14'/>
              </Style>
              <Style x:Key='PlaceholderTextBoxStyle' TargetType='TextBox' BasedOn='{StaticResource {x:Type TextBox}}'/>

              <Style TargetType='ComboBox'>
                <Setter Property='Padding' Value='8,6'/>
                <Setter Property='FontSize' Value='14'/>
              </Style>

              <Style TargetType='CheckBox'>
                <Setter Property='Foreground' Value='{StaticResource Ink}'/>
                <Setter Property='FontSize' Value='13.5'/>
                <Setter Property='VerticalContentAlignment' Value='Center'/>
              </Style>
              <Style TargetType='RadioButton'>
                <Setter Property='Foreground' Value='{StaticResource Ink}'/>
                <Setter Property='FontSize' Value='13.5'/>
                <Setter Property='Margin' Value='0,2'/>
              </Style>
              <Style TargetType='Expander'>
                <Setter Property='Foreground' Value='{StaticResource Ink}'/>
              </Style>
              <Style TargetType='ToolTip'>
                <Setter Property='FlowDirection' Value='RightToLeft'/>
              </Style>
            </ResourceDictionary>
            """;

        // XamlReader.Parse throws on invalid XAML. Nothing here catches that, so it would stop
        // Install and the startup that calls it.
        var dict = (ResourceDictionary)XamlReader.Parse(StylesXaml);
        r.MergedDictionaries.Add(dict);

        // Based on the parsed CheckBox style so its setters still apply. A key placed directly in
        // the application dictionary takes precedence over the same key in a merged dictionary, so
        // this style wins.
        var checkStyle = new Style(typeof(CheckBox), dict[typeof(CheckBox)] as Style);
        checkStyle.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(UnmirrorTick)));
        r[typeof(CheckBox)] = checkStyle;
    }

    /// <summary>
    /// Only right-to-left check boxes are changed. It looks for the first element in the template
    /// that holds the tick, either a BulletDecorator's bullet or an element named checkBoxBorder,
    /// and sets it left-to-right so the mark is not mirrored. It stops after the first match.
    /// </summary>
    private static void UnmirrorTick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.FlowDirection != FlowDirection.RightToLeft)
        {
            return;
        }

        // Makes sure the template's visuals exist before the tree is searched.
        box.ApplyTemplate();
        foreach (var child in Visuals(box))
        {
            if (child is BulletDecorator bd && bd.Bullet is FrameworkElement tick)
            {
                tick.FlowDirection = FlowDirection.LeftToRight;
                return;
            }

            if (child is FrameworkElement element && element.Name == "checkBoxBorder")
            {
                element.FlowDirection = FlowDirection.LeftToRight;
                return;
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk that yields every descendant. It is lazy, so UnmirrorTick's
    /// early return also ends the walk.
    /// </summary>
    private static IEnumerable<DependencyObject> Visuals(DependencyObject root)
    {
        var n = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var deeper in Visuals(child))
            {
                yield return deeper;
            }
        }
    }
}
