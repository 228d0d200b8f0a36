/*
 * Runs the launcher window. It loads the published catalog into the library list, and the selected
 * game drives everything else: its Windows launch targets, the install state of the chosen target,
 * the slides, the background video and the community links. The commands decide whether they are
 * enabled from the selected target, the `installing` flag and the `installed` record.
 * RefreshInstallState recomputes that record and asks WPF to requery the commands after each
 * change. Fetches tied to one game use the `selection` token, which Select replaces, so late
 * results for an earlier game are dropped. Window-wide calls use `lifetime`, which is cancelled on
 * close.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PlayHub;

/// <summary>
/// The launcher: the game library, the selected game with its launch targets, and the community
/// panels of the selected game.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Parsed start-up request. Window_Loaded reads its Login, GameId, Launch and Uninstall flags,
    /// and Select uses GameId and TargetId to preselect a target.
    /// </summary>
    private readonly LaunchRequest request;
    private readonly InstalledGames installedGames = new();
    /// <summary>
    /// Cancelled in Window_Closed. It is passed to the catalog fetch, to installs and to the
    /// session and activity calls, so none of these outlive the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Games are installed for all users; the launcher runs elevated to write here.
    /// </summary>
    private readonly string gamesRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TorlaVia", "Games");
    /// <summary>
    /// Registry record for the selected game and its native target. It is null for web targets,
    /// when nothing is recorded, or after a read error. Only RefreshInstallState assigns it.
    /// </summary>
    private InstalledGameInfo? installed;
    /// <summary>
    /// True while Install runs. It disables Play, Install and Uninstall through their CanExecute
    /// checks.
    /// </summary>
    private bool installing;
    // Replaced on every selection; cancelling it abandons the older selection's fetches.
    private CancellationTokenSource selection = new();
    private CommunityClient? community;
    private DispatcherTimer? activityTimer;
    /// <summary>
    /// Starts at 0. After each successful activity check it is replaced by the cursor the server
    /// returned, and that value is sent with the next poll.
    /// </summary>
    private long activityCursor;

    public static readonly DependencyProperty SelectedGameProperty =
        DependencyProperty.Register("SelectedGame", typeof(ServerGameInfo), typeof(MainWindow), new PropertyMetadata(null));

    public ServerGameInfo? SelectedGame
    {
        get => (ServerGameInfo?)GetValue(SelectedGameProperty);
        set => SetValue(SelectedGameProperty, value);
    }

    public RelayCommand SelectCommand { get; }
    public RelayCommand PlayCommand { get; }
    public RelayCommand InstallCommand { get; }
    public RelayCommand UninstallCommand { get; }

    /// <summary>
    /// Null when no target is selected or the selected item is not a LaunchTarget, which disables
    /// every target-dependent command.
    /// </summary>
    private LaunchTarget? SelectedTarget => Targets.SelectedItem as LaunchTarget;

    public MainWindow(LaunchRequest request)
    {
        this.request = request;
        SelectCommand = new RelayCommand(game => Select((ServerGameInfo)game!), game => game is ServerGameInfo);
        // A web target can always play, but a native one needs a registry record. For example, a
        // web target with `installed` null is still enabled.
        PlayCommand = new RelayCommand(_ => Play(), _ => SelectedTarget is { } target && !installing &&
            (target.Type == "web" || installed is not null));
        // An install that is already current offers no update.
        InstallCommand = new RelayCommand(_ => Install(), _ => SelectedTarget is { Type: "native" } target && !installing &&
            installed?.LocalVersion != target.BuildId);
        // `installed` is only set for native targets, so a selected web target never enables
        // uninstalling.
        UninstallCommand = new RelayCommand(_ => Uninstall(), _ => installed is not null && !installing);
        InitializeComponent();
        // Links raised by the news, slide and screenshot controls open in the embedded community
        // browser, not in an external one.
        News.LinkRequested += NavigateCommunity;
        Slides.LinkRequested += NavigateCommunity;
        Screenshots.LinkRequested += NavigateCommunity;
    }

    /// <summary>
    /// Protocol registration and account display come first. StartCommunity is not awaited, so the
    /// community browser comes up alongside the catalog load. Every failure path ends with a status
    /// message rather than an exception.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        RegisterProtocol();
        LoadAccount();
        StartCommunity();
        SetStatus("Loading games…");
        // The task is only awaited after the optional login dialog closes. The await sits inside
        // the try, so a fetch failure is reported there.
        var fetch = CatalogClient.Fetch(lifetime.Token);
        // The catalog keeps loading while the login dialog is open.
        if (request.Login) OpenLogin();
        List<ServerGameInfo> games;
        try
        {
            games = (await fetch).Games;
            Library.ItemsSource = games;
            SetStatus(games.Count + " games available.");
        }
        catch (Exception ex)
        {
            SetStatus("The game catalog could not be loaded: " + ex.Message);
            return;
        }
        if (request.GameId is not null)
        {
            var game = games.SingleOrDefault(x => x.Id == request.GameId);
            // A game that is missing from the current catalog stops the request here, so no target
            // is selected and no launch or uninstall runs.
            if (game is null) { SetStatus("The game is no longer published."); return; }
            Select(game);
            // These run after Select, so SelectedTarget is the requested target when it exists.
            // Play and Uninstall read the registry themselves and do not depend on the `installed`
            // field.
            if (request.Launch) Play();
            if (request.Uninstall) Uninstall();
        }
    }

    /// <summary>
    /// Cancelling both tokens makes pending loaders skip their UI updates. Stopping the timer ends
    /// activity polling.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        lifetime.Cancel();
        selection.Cancel();
        activityTimer?.Stop();
        CommunityBrowser.Dispose();
    }

    private void Select(ServerGameInfo game)
    {
        // The old token is cancelled before the new one is created, so loaders still running for
        // the previous game see cancellation when they resume.
        selection.Cancel();
        selection = new CancellationTokenSource();
        SelectedGame = game;
        // Only targets that support Windows are listed. If none do, SelectedItem becomes null and
        // every target command stays disabled.
        var targets = game.LaunchTargets.Where(x => x.SupportsWindows).ToList();
        Targets.ItemsSource = targets;
        // The request's target is preselected only for the game the request names.
        Targets.SelectedItem = targets.FirstOrDefault(x => game.Id == request.GameId && x.Id == request.TargetId)
            ?? targets.FirstOrDefault();
        News.SetNews(game.Community.NewsTag);
        LoadSlides(game);
        LoadBackground(game, selection.Token);
        LoadResources(game, selection.Token);
    }

    private void Targets_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshInstallState();

    /// <summary>
    /// Recomputes `installed` for the current game and target, then updates the button label and
    /// the command states to match.
    /// </summary>
    private void RefreshInstallState()
    {
        var game = SelectedGame;
        var target = SelectedTarget;
        try
        {
            installed = game is not null && target is { Type: "native" } ? installedGames.Get(game.Id, target.Id) : null;
        }
        catch (Exception ex)
        {
            // A registry that cannot be read is treated as nothing installed, so Install stays
            // available and Uninstall is disabled.
            installed = null;
            SetStatus("The installed games could not be read: " + ex.Message);
        }
        // For example, LocalVersion "6" against BuildId "7" shows "Update". An equal version shows
        // "Install", and InstallCommand is then disabled.
        InstallButton.Content = installed is not null && installed.LocalVersion != target?.BuildId ? "Update" : "Install";
        // CanExecute depends on plain fields that WPF does not observe, so the commands must be
        // asked to re-evaluate explicitly.
        CommandManager.InvalidateRequerySuggested();
    }

    private void Play()
    {
        if (SelectedGame is not { } game || SelectedTarget is not { } target) return;
        try
        {
            // The service window is checked against the current UTC time before either target type
            // starts. CatalogTests show the start is inclusive and the end exclusive. An empty
            // service message falls back to a generic text.
            if (!game.Service.CanPlay(DateTimeOffset.UtcNow))
            {
                SetStatus(string.IsNullOrWhiteSpace(game.Service.Message)
                    ? "The game is currently unavailable." : game.Service.Message);
                return;
            }
            if (target.Type == "web")
            {
                // The second process fetches the catalog again and hosts the game in its own
                // window (App.OnStartup).
                var start = new ProcessStartInfo(Environment.ProcessPath!);
                // ArgumentList passes each item as its own argument, so the ids reach the second
                // process unchanged, whatever characters they contain.
                foreach (var argument in new[] { "--game", game.Id, "--target", target.Id, "--play-web" })
                    start.ArgumentList.Add(argument);
                // Disposing only releases this process's handle; the started process keeps
                // running.
                Process.Start(start)?.Dispose();
            }
            else
            {
                // The record is re-read here instead of using `installed`, because Play can also
                // be reached from the start-up request path.
                var record = installedGames.Get(game.Id, target.Id);
                if (record is null) { SetStatus(game.Title + " is not installed."); return; }
                // Throws when the record does not match what is on disk. The catch below reports
                // it and nothing is started.
                NativeInstaller.ValidateInstalled(record);
                var executable = CatalogPolicy.ContainedPath(record.InstallPath, record.EntryPoint);
                // The working directory is set to the executable's own folder, so files the game
                // opens by relative path resolve beside it.
                Process.Start(new ProcessStartInfo(executable)
                    { WorkingDirectory = Path.GetDirectoryName(executable)! })?.Dispose();
            }
            SetStatus("Starting " + game.Title + "…");
        }
        catch (Exception ex)
        {
            SetStatus("The game could not start: " + ex.Message);
        }
    }

    private async void Install()
    {
        if (SelectedGame is not { } game || SelectedTarget is not { } target) return;
        // The flag is set and the commands requeried before the first await, so the buttons are
        // disabled for the whole download and unpack.
        installing = true;
        InstallProgress.Value = 0;
        InstallProgress.Visibility = Visibility.Visible;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Read before installing, so the folder of the replaced install is still known after
            // the new record overwrites it.
            var previous = installedGames.Get(game.Id, target.Id);
            // Created on the UI thread, so reports are posted back to it and can touch the
            // controls directly. A fraction of 0.42 shows as 42 percent.
            var progress = new Progress<(string Stage, double Fraction)>(report =>
            {
                InstallProgress.Value = report.Fraction;
                SetStatus($"{report.Stage} {game.Title}… {report.Fraction:P0}");
            });
            // Uses the window lifetime rather than the selection token, so selecting another game
            // does not stop a running install; closing the window does.
            var record = await NativeInstaller.Install(game, target, gamesRoot, progress, lifetime.Token);
            installedGames.AddOrUpdate(record);
            SetStatus(game.Title + " is installed.");
            // Each install has its own folder, so the replaced one is removed only after the new
            // one is registered.
            if (previous is not null && !Path.GetFullPath(previous.InstallPath).Equals(
                    Path.GetFullPath(record.InstallPath), StringComparison.OrdinalIgnoreCase))
            {
                // Validation guards the recursive delete. If the old folder no longer matches its
                // record, it is kept and the status says so, while the new install stays
                // registered.
                try
                {
                    NativeInstaller.ValidateInstalled(previous);
                    Directory.Delete(previous.InstallPath, true);
                }
                catch (Exception ex)
                {
                    SetStatus(game.Title + " is installed; the earlier install was not removed: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus("Install failed: " + ex.Message);
        }
        finally
        {
            // Always runs, even on failure. RefreshInstallState then reads the registry for
            // whichever target is selected now, which may differ from the one just installed.
            installing = false;
            InstallProgress.Visibility = Visibility.Collapsed;
            RefreshInstallState();
        }
    }

    private void Uninstall()
    {
        // Uninstall can also be reached from the start-up request path, so the record is looked up
        // here instead of trusting `installed`.
        if (SelectedGame is not { } game || SelectedTarget is not { } target) return;
        try
        {
            var record = installedGames.Get(game.Id, target.Id);
            if (record is null) { SetStatus(game.Title + " is not installed."); return; }
            if (MessageBox.Show(this, $"Uninstall {game.Title} ({target.DisplayName})?", "Uninstall",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The folder is checked against its record before the entry is removed and the
            // directory is deleted recursively.
            NativeInstaller.ValidateInstalled(record);
            installedGames.Remove(game.Id, target.Id);
            Directory.Delete(record.InstallPath, true);
            SetStatus(game.Title + " was uninstalled.");
        }
        catch (Exception ex)
        {
            SetStatus("Uninstall failed: " + ex.Message);
        }
        finally
        {
            RefreshInstallState();
        }
    }

    private void LoadSlides(ServerGameInfo game)
    {
        try
        {
            // Resolve can throw for a bad address. The catch below turns that into a tooltip on
            // the slides control.
            var url = game.Community.SlidesUrl;
            // An empty address is passed on as it is, and the control hides itself.
            _ = Slides.LoadSlides(string.IsNullOrEmpty(url) ? url : AppConfig.Resolve(url).AbsoluteUri);
        }
        catch (Exception ex)
        {
            Slides.ToolTip = "Slides are unavailable: " + ex.Message;
        }
    }

    private async void LoadBackground(ServerGameInfo game, CancellationToken token)
    {
        // The previous game's video is stopped and cleared first, so it never keeps playing while
        // the new one downloads or when the new game has none.
        BackgroundVideo.Stop();
        BackgroundVideo.Source = null;
        if (string.IsNullOrEmpty(game.Branding.Background)) return;
        try
        {
            var file = await BackgroundVideoCache.Fetch(AppConfig.Resolve(game.Branding.Background), token);
            // A newer selection may have started while the file was fetched. That call now owns
            // the media element, so this one leaves it alone.
            if (token.IsCancellationRequested) return;
            BackgroundVideo.Source = new Uri(file);
            BackgroundVideo.Play();
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested) SetStatus("The background video is unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Restarting from zero at the end makes the background video loop.
    /// </summary>
    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        BackgroundVideo.Position = TimeSpan.Zero;
        BackgroundVideo.Play();
    }

    /// <summary>
    /// Shares the login window's browser profile, so the community pages see the same login
    /// cookies.
    /// </summary>
    private async void StartCommunity()
    {
        try
        {
            // If opening the profile fails, `community` stays null, and RefreshSession,
            // CheckActivity and LoadResources all return early.
            community = new CommunityClient(await LoginWindow.OpenProfile(CommunityBrowser));
        }
        catch (Exception ex)
        {
            CommunityUser.Text = "The community is unavailable.";
            CommunityUser.ToolTip = ex.Message;
            return;
        }
        RefreshSession();
        CheckActivity();
        // The timer is created only after the client exists and ticks on the UI thread, so
        // CheckActivity can update the badge directly.
        activityTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        activityTimer.Tick += (_, _) => CheckActivity();
        activityTimer.Start();
        // A game selected before the browser was ready gets its resources now.
        if (SelectedGame is { } game) LoadResources(game, selection.Token);
    }

    /// <summary>
    /// Runs once at community start-up and again after each successful login, because both share
    /// the same browser profile.
    /// </summary>
    private async void RefreshSession()
    {
        if (community is null) return;
        try
        {
            var session = await community.Send<CommunitySession>("session", lifetime.Token);
            CommunityUser.Text = session.Authenticated
                ? "Community: " + session.Username : "You are not signed in to the community.";
            CommunityUser.ToolTip = null;
        }
        catch (Exception ex)
        {
            CommunityUser.ToolTip = "The community session could not be checked: " + ex.Message;
        }
    }

    private async void LoadResources(ServerGameInfo game, CancellationToken token)
    {
        if (community is null) return;
        // All five links are hidden before the request, so links of the previously selected game
        // are never shown for this one.
        foreach (var link in new[] { NewsLink, CommunityLink, GuideLink, DiaryLink, ScreenshotsLink })
            link.Visibility = Visibility.Collapsed;
        try
        {
            var resources = await community.Send<CommunityResources>(
                "resources?game=" + Uri.EscapeDataString(game.Id), token);
            // Results that arrive after the selection changed are dropped, leaving the links
            // hidden until the newer request fills them.
            if (token.IsCancellationRequested) return;
            SetLink(NewsLink, resources.NewsUrl);
            SetLink(CommunityLink, resources.CommunityUrl);
            SetLink(GuideLink, resources.GuideUrl);
            SetLink(DiaryLink, resources.DiaryUrl);
            SetLink(ScreenshotsLink, resources.ScreenshotsUrl);
            await Screenshots.LoadImages(resources.ScreenshotUrls);
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested) SetStatus("Community links are unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Tag holds the address that CommunityLink_Click reads back. Only a null address hides the
    /// button; an empty string still shows it.
    /// </summary>
    private static void SetLink(Button link, string? url)
    {
        link.Tag = url;
        link.Visibility = url is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CommunityLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url }) NavigateCommunity(url);
    }

    private async void CheckActivity()
    {
        if (community is null) return;
        try
        {
            // On failure the previous count, badge and cursor are kept, and only the tooltip
            // reports the error.
            var activity = await community.Send<CommunityActivity>("activity?cursor=" + activityCursor, lifetime.Token);
            ActivityCount.Text = activity.UnreadCount.ToString();
            ActivityBadge.Visibility = activity.HasNew ? Visibility.Visible : Visibility.Collapsed;
            ActivityBadge.ToolTip = null;
            activityCursor = activity.Cursor;
        }
        catch (Exception ex)
        {
            ActivityBadge.ToolTip = "Community activity could not be checked: " + ex.Message;
        }
    }

    private void NavigateCommunity(string url)
    {
        try
        {
            // Before the browser core has initialised, CoreWebView2 is null and the navigation is
            // silently skipped.
            CommunityBrowser.CoreWebView2?.Navigate(AppConfig.Resolve(url).AbsoluteUri);
        }
        catch (Exception ex)
        {
            SetStatus("The link could not be opened: " + ex.Message);
        }
    }

    private void LoadAccount()
    {
        LauncherAccountInfo? account = null;
        try
        {
            account = AccountStore.Load();
        }
        catch (Exception ex)
        {
            SetStatus("The saved account could not be loaded: " + ex.Message);
        }
        // Only an account marked as logged in shows a name. A load failure falls back to the
        // logged-out view.
        ShowAccount(account is { IsLoggedIn: true } ? account.Username : null);
    }

    /// <summary>
    /// A null username shows the login button and hides the logout button; any other value does the
    /// opposite.
    /// </summary>
    private void ShowAccount(string? username)
    {
        AccountName.Text = username ?? "";
        LoginButton.Visibility = username is null ? Visibility.Visible : Visibility.Collapsed;
        LogoutButton.Visibility = username is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e) => OpenLogin();

    private void OpenLogin()
    {
        var login = new LoginWindow { Owner = this };
        login.OnLoginSuccess += username =>
        {
            ShowAccount(username);
            RefreshSession();
        };
        // The dialog is modal. The success handler runs while it is open and updates both the
        // account label and the community session.
        login.ShowDialog();
    }

    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The store is cleared before the display changes, so if clearing throws, the account
            // still appears logged in.
            AccountStore.Clear();
            ShowAccount(null);
        }
        catch (Exception ex)
        {
            SetStatus("Log out failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Makes a playhub: link opened in a browser start this launcher with the link as its one
    /// argument.
    /// </summary>
    private void RegisterProtocol()
    {
        try
        {
            // Uses the current user's classes key, which needs no elevation. It is rewritten on
            // every start, so the command always points at this executable's present location.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\playhub");
            key.SetValue("", "URL:PlayHub");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler for
            // Windows.
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            SetStatus("playhub: links could not be registered: " + ex.Message);
        }
    }

    private void SetStatus(string message) => StatusText.Text = message;
}
