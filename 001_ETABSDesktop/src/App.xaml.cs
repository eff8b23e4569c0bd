using System.Windows;
using ETABS.Desktop.Platform;
using ETABS.Desktop.Services;
using ETABS.Desktop.Views;

namespace ETABS.Desktop
{
    /// <summary>The program's start: ETABS.Desktop.exe [control id] opens the shell, or straight into one control.</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Theme.Load();
            FormChecks2800.Install();
            var window = new MainWindow(e.Args.Length > 0 ? e.Args[0] : null);
            MainWindow = window;
            window.Show();
        }
    }
}
