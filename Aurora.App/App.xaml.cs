/*
 * The program's start. Normally it builds the services, applies the saved theme and accent and
 * opens the main window. With "e2e" as the first argument it runs the end-to-end check instead,
 * writing to the console it was started from, and exits with the check's code.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Aurora.App.Services;

namespace Aurora.App;

public partial class App : Application
{
    public static AppServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && e.Args[0].Equals("e2e", StringComparison.OrdinalIgnoreCase))
        {
            // A WinExe has no console of its own: borrow the parent's so Console.WriteLine shows.
            AttachConsole(-1);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await E2ETest.RunAsync(e.Args));
            return;
        }
        Services = AppServices.Create();
        ThemeService.Apply(Services.Config);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
