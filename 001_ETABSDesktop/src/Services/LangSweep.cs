using System.Windows;

namespace ETABS.Desktop.Services
{
    /// <summary>Turns a screen to the current language's reading direction.</summary>
    public static class LangSweep
    {
        public static void Apply(DependencyObject root)
        {
            var element = root as FrameworkElement;
            if (element != null) element.FlowDirection = Lang.Flow;
        }
    }
}
