/*
 * Starts the WPF application. It reads the launch file from the arguments and activates a code
 * profile. If another instance is already primary, it may hand the file over and exit. Startup
 * hooks and the server connection each run in their own try block, so a failure is only logged and
 * startup continues. The shell window gets the launch file and listens for paths sent by later
 * launches, passing them to its dispatcher. Unhandled UI exceptions are logged, marked handled and
 * shown to the user.
 */
using System;
using System.Configuration;
using System.Windows;
using ETABS.Desktop.Services;
using BraroVel.App.Services;
using BraroVel.App.Views;

namespace BraroVel.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var file = AppInstance.FileArgument(args);
        CodeProfile.Activate(CodeProfile.Choose(args, file));
        ProgramPaths.Load();
        // When the arguments mark a restart, TryBecomePrimary is given 20000 instead of 0.
        var wait = CodeProfile.IsRestart(args) ? 20000 : 0;
        // Exits only when this process is not primary, has a file, and sending that file succeeds.
        // In every other case this process goes on and opens its own window, even without becoming
        // primary.
        if (!AppInstance.TryBecomePrimary(wait) && file is not null && AppInstance.SendToPrimary(file))
        {
            return 0;
        }

        FileAssociation.EnsureRegistered();

        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        Views.Theme.Install(application);
        Tr.Install(application);
        application.DispatcherUnhandledException += OnUiError;

        try
        {
            ETABS.Desktop.Services.Lang.Set(CodeProfile.Current.Language);
            ETABS.Desktop.Platform.PluginForm.InstallDefaultSourceProvider();
            ETABS.Desktop.Platform.FormChecks2800.Install();
            ETABS.Desktop.Views.MapPickerHelper.InstallForPlugins();
            ETABS.Desktop.Platform.PluginRunner.UserPause = r => string.Equals(r.Kind, "rho", StringComparison.OrdinalIgnoreCase)
                ? RhoPauseWindow.Ask(r)
                : WallDesignPauseWindow.Ask(r);
        }
        catch (Exception ex)
        {
            AppLog.Write("startup hooks: " + ex);
        }

        try
        {
            AppServices.Connect(ConfigurationManager.AppSettings["BraroVelServerUrl"]);
        }
        catch (Exception ex)
        {
            AppLog.Write("server config: " + ex.Message);
        }

        AppServices.Usage.TrackInstallOnce();

        var shell = new ShellWindow();
        application.MainWindow = shell;
        shell.PendingProjectFile = file;
        // Paths from other launches arrive off the UI thread, so they are posted to the shell's
        // dispatcher before the shell opens them.
        AppInstance.Listen(path => shell.Dispatcher.BeginInvoke(() => shell.OpenFromOutside(path)));
        PlanPickWindow.Install(shell);
        shell.Show();
        return application.Run();
    }

    private static void OnUiError(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Write("ui: " + e.Exception);
        // Marking the exception handled stops the dispatcher from ending the application.
        e.Handled = true;
        var line = "مشکلی پیش آمد و این کار انجام نشد. برنامه باز می‌ماند و کارهای قبلی‌تان سرِ جایش است.\n\n" + e.Exception.Message;
        try
        {
            Ui.Say(Application.Current?.MainWindow, line);
        }
        catch
        {
            // If the themed message window itself throws, a standard message box is shown instead.
            // It reads right-to-left unless the profile is Canada.
            System.Windows.MessageBox.Show(Tr.T(line), "brarovel",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.OK,
                CodeProfile.Current.IsCanada ? System.Windows.MessageBoxOptions.None : System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
        }
    }
}
