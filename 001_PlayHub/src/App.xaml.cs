/*
 * Starts the application: installs global exception reporters, parses the command line, ensures
 * elevation, then opens either the hub window or, for a web-play request, a game runtime window. A
 * web launch reloads the catalog and requires that the game and a Windows-capable web target with
 * the requested ids still exist and that its service is open right now. It then holds a named
 * per-game mutex until exit, so the same game cannot start twice while different games can run
 * together.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace PlayHub;

public partial class App : Application
{
    /// <summary>
    /// Held for the process lifetime in web-play mode and released in OnExit.
    /// </summary>
    private Mutex? gameMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            MessageBox.Show("[UnhandledException]\n" + args.ExceptionObject);
        };
        this.DispatcherUnhandledException += (s, args) =>
        {
            MessageBox.Show("[DispatcherUnhandledException]\n" + args.Exception.Message);
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            MessageBox.Show("[UnobservedTaskException]\n" + args.Exception);
            args.SetObserved();
        };

        try {
            var request = LaunchRequest.Parse(e.Args);
            // False means an elevated copy was started or refused; that copy repeats this startup
            // with the same arguments, so this instance just stops here.
            if (!CheckAdmin.RelaunchAsAdminIfNeeded()) return;
            if (request.PlayWeb) {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var catalog = await CatalogClient.Fetch();
                var game = catalog.Games.SingleOrDefault(x => x.Id == request.GameId)
                    ?? throw new InvalidOperationException("The game is no longer published.");
                var target = game.LaunchTargets.SingleOrDefault(x => x.Id == request.TargetId && x.Type == "web" && x.SupportsWindows)
                    ?? throw new InvalidOperationException("The web target is unavailable on this PC.");
                if (!game.Service.CanPlay(DateTimeOffset.UtcNow)) {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(game.Service.Message)
                        ? "The game is currently unavailable." : game.Service.Message);
                }
                // With initiallyOwned true, created comes back false when another process already
                // holds this name; the Local prefix limits the name to the current session.
                gameMutex = new Mutex(true, @"Local\TorlaVia.WebGame." + game.Id, out var created);
                if (!created) throw new InvalidOperationException("This game is already running. Different games can run together.");
                this.MainWindow = new Play_Runtime.MainWindow(target.WebConfig(game, request.Windowed));
            } else {
                this.MainWindow = new PlayHub.MainWindow(request);
            }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            this.MainWindow.Show();
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "PlayHub startup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed startup; later dispatcher exceptions are only shown and
            // marked handled, so the app keeps running after them.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e) {
        gameMutex?.Dispose();
        base.OnExit(e);
    }
}
