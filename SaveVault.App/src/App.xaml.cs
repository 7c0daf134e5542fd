using System.Windows;
using SaveVault.Core;

namespace SaveVault.App;

/// <summary>
/// The tray app: no window, only the tray icon. Startup makes the vault, the settings, analytics,
/// the local HTTP server and the tray; exit disposes the tray and the server.
/// </summary>
public partial class App : System.Windows.Application
{
    private HttpServer? server;
    private TrayIconController? tray;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var fileManager = new SaveFileManager();
        fileManager.EnsureDefaultKnowledgeBase();
        var prefs = new Preferences();
        var analytics = new Analytics(prefs, Program.AppVersion);
        analytics.TrackLaunch();
        server = new HttpServer(fileManager, Program.AppVersion);
        server.Start();
        tray = new TrayIconController(fileManager, prefs, analytics, Shutdown);
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        tray?.Dispose();
        server?.Dispose();
    }
}
