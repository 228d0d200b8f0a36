/*
 * Hosts a game page in a locked-down WebView2 control inside a WPF window, with a per-game browser
 * profile, session log and build-version file. On load it creates the browser environment, turns
 * off most browser features, and attaches handlers that cancel navigation outside the configured
 * origins and block popups, downloads, permissions, external protocols, certificate errors and
 * authentication prompts, logging each one. LoadGameAsync can check the build version and reset
 * cached files before it navigates. The checked version is committed only when a later navigation
 * completes successfully. The closing flag and the lifetime token let async continuations that
 * finish after the window starts closing stop early.
 */
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace Play_Runtime;

public partial class MainWindow : Window
{
    private readonly GameConfig config;
    /// <summary>
    /// Cancelled in WindowClosing so that version checks, cache resets and commits still in
    /// progress are abandoned.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly SessionLog log;
    private readonly string profilePath;
    private CoreWebView2Environment? environment;
    /// <summary>
    /// Set only after every browser handler is attached; RetryClick refuses to act before then.
    /// </summary>
    private bool ready;
    private bool closing;
    private bool fullscreen;
    /// <summary>
    /// Set when the browser process itself exits, after which this control's core cannot be reused,
    /// so retry is refused.
    /// </summary>
    private bool browserDead;
    private WindowState savedState;
    private Rect savedBounds;
    private readonly BuildVersionManager buildVersions;
    /// <summary>
    /// Build-check result waiting for the next successful NavigationCompleted to commit it; cleared
    /// whenever a load starts.
    /// </summary>
    private BuildUpdate? pendingUpdate;
    /// <summary>
    /// True while the cache reset runs, so that navigation events raised during it neither commit a
    /// version nor show the failure panel.
    /// </summary>
    private bool preparingBuild;
    /// <summary>
    /// Prevents overlapping loads when a retry click arrives while a load started by WindowLoaded
    /// or an earlier retry is still awaiting.
    /// </summary>
    private bool startingGame;

    public MainWindow(GameConfig config)
    {
        InitializeComponent();
        this.config = config;
        Title = config.Title;
        // Every file for a game lives under one folder keyed by config.Id, so separate games keep
        // separate profiles, logs and version state.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorlaVia", "Runtime", "Games", config.Id);
        profilePath = Path.Combine(root, "Browser");
        log = new SessionLog(Path.Combine(root, "Sessions"));
		buildVersions = new BuildVersionManager(config,
			Path.Combine(root, "loaded-build.json"));
		PreviewKeyDown += (_, e) =>
		{
			// Alt combinations arrive as Key.System and are passed through untouched.
			if (e.Key == Key.System)
			{
				return;
			}
			if (e.Key == Key.F11)
			{
				SetFullscreen(!fullscreen);
				e.Handled = true;
			}
		};
        log.Write("session-start", new { config, profilePath, logFile = log.FilePath,
            os = Environment.OSVersion.ToString(), runtime = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() });
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        SetFullscreen(config.StartFullscreen);
        try
        {
			// Uses profilePath as the user data folder, so cookies and cache persist per game
			// between sessions.
			environment = await CoreWebView2Environment.CreateAsync(null, profilePath, HostBrowserOptions.Create());
			// The window may close while the environment is being created; the checks after each
			// await stop setup against a disposed control.
			if (closing) return;
            await Browser.EnsureCoreWebView2Async(environment);
			if (closing) return;
            var core = Browser.CoreWebView2;
            var settings = core.Settings;
            // With host objects and web messages off, the page has no channel to the host; the
            // remaining settings remove browser chrome, shortcuts, zoom and autofill.
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            core.NavigationStarting += (_, args) => {
                if (!config.Allows(args.Uri)) { args.Cancel = true;
                    log.Write("navigation-blocked", new { args.Uri });
                    SetStatus("Blocked navigation outside approved game origins.");
                } else { SetStatus("Loading game…"); log.Write("navigation-start", new { args.Uri }); }
            };
            // Top-level navigation checks do not cover iframes, so frame navigations are filtered
            // against the same origin rule.
            core.FrameNavigationStarting += (_, args) => { if (!config.Allows(args.Uri)) { args.Cancel = true; log.Write("frame-navigation-blocked", new { args.Uri }); } };
            // Marking the request handled without supplying a new window suppresses the popup.
            core.NewWindowRequested += (_, args) => { args.Handled = true; log.Write("popup-blocked", new { args.Uri }); SetStatus("Blocked a game popup."); };
            core.DownloadStarting += (_, args) => { args.Cancel = true; args.Handled = true; log.Write("download-blocked", new { uri = args.DownloadOperation.Uri }); SetStatus("Blocked a download."); };
            core.PermissionRequested += (_, args) => {
                args.State = CoreWebView2PermissionState.Deny;
                args.Handled = true;
                args.SavesInProfile = false;
                log.Write("permission-denied", new { args.Uri, kind = args.PermissionKind.ToString() });
            };
            core.LaunchingExternalUriScheme += (_, args) => { args.Cancel = true; log.Write("external-protocol-blocked", new { args.Uri }); };
            // The Cancel action fails the request instead of continuing past the certificate
            // error.
            core.ServerCertificateErrorDetected += (_, args) => { args.Action = CoreWebView2ServerCertificateErrorAction.Cancel; log.Write("certificate-error", new { uri = args.RequestUri, error = args.ErrorStatus.ToString() }); };
            core.BasicAuthenticationRequested += (_, args) => { args.Cancel = true; log.Write("authentication-blocked", new { args.Uri }); };
            core.ProcessFailed += (_, args) => {
                log.Write("process-failed", new {
                    kind = args.ProcessFailedKind.ToString(),
					reason = args.Reason.ToString(),
                    exitCode = args.ExitCode, details = args.ProcessDescription });
                if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) {
                    browserDead = true;
                    ShowFailure("The browser process exited. Close and reopen this application. Details are in the session log.");
                } else if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.FrameRenderProcessExited) {
                    ShowFailure("A game renderer exited. Retry to restart the game; unsaved progress may be lost.");
                } else SetStatus($"Browser process issue: {args.ProcessFailedKind}. See the session log.");
            };
            core.ContainsFullScreenElementChanged += (_, _) => SetFullscreen(core.ContainsFullScreenElement);
            core.NavigationCompleted += async (_, args) => {
                if (closing || preparingBuild) return;
                log.Write("navigation-complete", new { args.IsSuccess, args.HttpStatusCode, error = args.WebErrorStatus.ToString() });
                if (!args.IsSuccess || args.HttpStatusCode >= 400) {
                    // A cancelled navigation, such as one blocked by NavigationStarting or
                    // replaced by a newer one, is not shown as a failure.
                    if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                    ShowFailure($"Game loading failed: {args.WebErrorStatus} (HTTP {args.HttpStatusCode}). Check your connection, then retry.");
                    return;
                }
				// Copied to a local because a retry can replace the field while the commit is
				// being awaited.
				var update = pendingUpdate;
                if (update != null) {
					try
                    {
						// Committing only after a successful load keeps the stored version equal
						// to the build that actually loaded. If the commit fails, the update stays
						// pending until the next load clears it.
						await buildVersions.CommitAsync(update, lifetime.Token);
						if (closing) return;
						// Cleared so that later navigations in the same session do not commit it
						// again.
						pendingUpdate = null;
						log.Write("build-version-loaded", new { update.Version });
					} catch (Exception ex)
					{
						if (closing) return;
						log.Write("version-state-error", new { details = ex.ToString() });
						ShowFailure("Could not save the loaded build version. Retry the game.\n\n" + ex.Message);
						return;
					}
				}
				FailurePanel.Visibility = Visibility.Collapsed;
                Browser.Visibility = Visibility.Visible;
                SetStatus("Game ready.");
                Browser.Focus();
            };
            ready = true;
            log.Write("runtime", new { environment.BrowserVersionString, core.BrowserProcessId, profilePath });
            await LoadGameAsync();
        } catch (Exception exception) {
			if (closing) return;
			log.Write("startup-error", new { details = exception.ToString() });
            ShowFailure($"Could not start WebView2. Install the Microsoft Edge WebView2 Evergreen Runtime if it is missing.\n\n{exception.Message}");
        }
    }

	private async Task LoadGameAsync()
    {
		// When a load is already running, or the window is closing, the call returns without doing
		// anything.
		if (startingGame || closing) return;
		startingGame = true;
		// Drops any update left uncommitted by an earlier attempt, so a stale check is never
		// committed after this load.
		pendingUpdate = null;
		try
        {
			// Without a version URL, the game is navigated to directly and nothing is committed
			// afterwards.
			if (config.VersionUrl != null)
			{
				SetStatus("Checking game version…");
				using var client = BuildVersionManager.CreateClient();
				var update = await buildVersions.CheckAsync(client, lifetime.Token);
				if (closing) return;
				
				log.Write("build-version-check", update);
				if (update.RequiresCacheReset)
				{
					SetStatus("Updating cached game files…");
					preparingBuild = true;
					try {
						await BuildCacheResetter.ResetAsync(
							Browser.CoreWebView2!,
							environment!,
							config.StartUrl,
							lifetime.Token);
					} finally {
						preparingBuild = false;
					}
					if (closing) return;
					log.Write("build-cache-reset", new { update.Version, update.Reason });
				}
				// Stored even when no reset was needed; NavigationCompleted commits it once the
				// page loads.
				pendingUpdate = update;
			}
            
			FailurePanel.Visibility = Visibility.Collapsed;
			Browser.Visibility = Visibility.Visible;
			Browser.CoreWebView2!.Navigate(config.StartUrl);
			Browser.Focus();
		} catch (Exception exception)
		{
			if (closing) return;
			log.Write("build-preparation-error", new { details = exception.ToString() });
			ShowFailure("Could not check or prepare the current game build. Check your connection and retry.\n\n" + exception.Message);
		} finally { startingGame = false; }
	}

	private void SetFullscreen(bool value) {
        // Returns early when the state is unchanged, so a repeated request cannot overwrite the
        // saved bounds with fullscreen bounds.
        if (fullscreen == value) return;
        fullscreen = value;
        // Switches to Normal first so that the Maximized set afterwards is a fresh state change,
        // applied with the borderless style.
        if (value) { savedState = WindowState; savedBounds = RestoreBounds; WindowState = WindowState.Normal; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; WindowState = WindowState.Maximized; }
        else { WindowState = WindowState.Normal; WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize;
            // Skipped when RestoreBounds returned an empty rect, leaving the current size and
            // position as they are.
            if (!savedBounds.IsEmpty) { Left = savedBounds.Left; Top = savedBounds.Top; Width = savedBounds.Width; Height = savedBounds.Height; }
            WindowState = savedState; }
        log.Write("fullscreen", new { fullscreen });
    }

    private void ShowFailure(string message) { Browser.Visibility = Visibility.Collapsed; FailureText.Text = message + "\n\nSession log: " + log.FilePath; FailurePanel.Visibility = Visibility.Visible; SetStatus("Game interrupted. See details below."); }
    /// <summary>
    /// Status text is written only to the session log; the window shows only the failure panel.
    /// </summary>
    private void SetStatus(string message) => log.Write("status", new { message });
    private async void RetryClick(object sender, RoutedEventArgs e)
    {
        if (!ready || browserDead) { MessageBox.Show("Close and reopen the application to restart the browser.", Title); return; }
        await LoadGameAsync();
    }

    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing can be raised more than once; the flag makes teardown run a single time.
        if (closing) return;
        closing = true;
        // Cancelled before the disposals below, so pending awaits see the cancellation and the
        // closing flag rather than a disposed browser.
        lifetime.Cancel();
        log.Write("session-end", new { });
        Browser.Dispose(); log.Dispose();
    }
}
