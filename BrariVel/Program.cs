/*
 * Builds the app once at start: settings, token store, API client, queue database, sync host and
 * update service, all from the ServerUrl read at that moment. It then creates the tray and the
 * window, starts syncing only when a token is stored, and checks for updates without waiting. Quit
 * tears the parts down in reverse order of use, and the tray icon is hidden after the message loop
 * ends.
 */
using System.Windows;
using BrariVel.Core;
using BrariVel.Core.Api;
using BrariVel.Core.Auth;
using BrariVel.Core.Data;
using BrariVel.Core.Settings;
using BrariVel.Core.Sync;
using BrariVel.Services;
using BrariVel.ViewModels;
using Velopack;
using Forms = System.Windows.Forms;

namespace BrariVel;

public static class Program
{
    /// <summary>Windows refuses a tray tooltip longer than this.</summary>
    private const int MaxTooltip = 127;

    [STAThread]
    public static void Main()
    {
        // Velopack's install and update hooks run, and exit, before anything else starts.
        VelopackApp.Build().Run();
        // The app lives in the tray: closing the window does not end it, Quit does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        var paths = AppPaths.Default;
        var settings = AppSettings.Load(paths.SettingsFile);
        var tokens = new DpapiTokenStore(paths);
        var api = new BelvinexApiClient(settings.ServerUrl, tokens);
        var db = new QueueDb(paths);
        var host = new SyncHost(paths, settings, tokens, api, db);
        var updates = new UpdateService(settings.ServerUrl.TrimEnd('/') + "/helper/releases");
        var vm = new MainViewModel(host, updates, async () =>
        {
            // Stopping the host before applying means the watchers and the engine are stopped
            // before the app restarts.
            await host.StopAsync();
            updates.ApplyAndRestart();
        }, app.Dispatcher);
        var window = new MainWindow { DataContext = vm };
        // The view model goes first, then the host, which stops the watchers and the engine, then
        // the db and api they use, and the application last.
        using var tray = CreateTray(vm, window, () =>
        {
            vm.Shutdown();
            host.Dispose();
            db.Dispose();
            api.Dispose();
            app.Shutdown();
        });

        window.Show();
        // Not awaited; when no token is stored, syncing does not start here.
        if (host.IsSignedIn) _ = host.StartAsync();
        _ = updates.CheckAsync();
        app.Run();
        // Hides the icon once app.Run returns, before the using disposes it.
        tray.Visible = false;
    }

    private static Forms.NotifyIcon CreateTray(MainViewModel vm, Window window, Action quit)
    {
        var pauseAll = new Forms.ToolStripMenuItem("Pause all", null, (_, _) => vm.TogglePauseAll());
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => Open(window));
        menu.Items.Add(pauseAll);
        menu.Items.Add("Quit", null, (_, _) => quit());
        var tray = new Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += (_, _) => Open(window);

        void Show()
        {
            var text = vm.TrayTooltip;
            // A 200-character tooltip is cut to its first 127 characters.
            tray.Text = text.Length > MaxTooltip ? text[..MaxTooltip] : text;
            // The label follows vm.AllPaused and is refreshed each time vm.Refreshed fires.
            pauseAll.Text = vm.AllPaused ? "Resume all" : "Pause all";
        }
        vm.Refreshed += (_, _) => Show();
        Show();
        return tray;
    }

    private static void Open(Window window)
    {
        window.Show();
        // Restores a minimized window before bringing it to the front.
        window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
