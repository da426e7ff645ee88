/*
 * Lets Velopack handle install and update hooks, then starts the WPF application. On first run and
 * after an update, it re-registers the startup entry, but only if one is already enabled.
 */
using Velopack;
using JalsaLor.Desktop.Services;

namespace JalsaLor.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build()
            .OnFirstRun(_ => RefreshStartupTarget())
            .OnAfterUpdateFastCallback(_ => RefreshStartupTarget())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    private static void RefreshStartupTarget()
    {
        // A verification run, with the variable set to "1", leaves the startup registration
        // untouched.
        if (Environment.GetEnvironmentVariable("JALSALOR_UPDATE_VERIFY") == "1") return;
        var startup = new WindowsStartupService();
        if (startup.IsEnabled()) startup.SetEnabled(true);
    }
}
