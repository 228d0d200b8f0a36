/*
 * A WPF user control that shows a carousel of downloaded images. LoadSlides reads a "links.txt"
 * list under a base URL and turns its JPEG entries into clickable slides. LoadImages builds slides
 * from explicit image URLs with no click target. Either load clears the old slides, downloads the
 * first image, shows the control and starts a five-second timer. Each tick, or the previous and
 * next buttons, runs ShowNextAsync, which downloads the neighbouring image and slides both images
 * sideways before swapping them. _loadGeneration lets each awaited continuation detect that a
 * newer load has taken over, and _isAnimating keeps transitions from overlapping.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PlayHub;

public partial class WebSlideshowControl : UserControl
{
    /// <summary>
    /// One client is shared by every instance and every download.
    /// </summary>
    private static readonly HttpClient _http = new();
    private readonly List<SlideItem> _slides = new();
    /// <summary>
    /// -1 means no slide is shown. UpdateCursor and the click handler check this range before
    /// indexing.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// After NormalizeBaseUrl this is either empty or ends with "/". LoadImages leaves it
    /// unchanged.
    /// </summary>
    private string _currentLauncherUrl = "";
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set for the whole of ShowNextAsync, including the download. Ticks and button clicks that
    /// arrive meanwhile are dropped, not queued.
    /// </summary>
    private bool _isAnimating;
    // Incremented by every LoadSlides/LoadImages call; only the most recently
    // started load is allowed to mutate state once its awaits resume.
    private int _loadGeneration;

    /// <summary>
    /// When something is subscribed, clicked slide links go to the handler instead of being opened
    /// through the shell.
    /// </summary>
    public event Action<string>? LinkRequested;

    /// <summary>
    /// Read only where the timer would start. Setting it to false lets a running timer fire at most
    /// once more, because ShowNextAsync stops the timer and its finally block does not restart it.
    /// </summary>
    public bool AutoAdvance { get; set; } = true;

    public static readonly DependencyProperty ImageStretchProperty =
        DependencyProperty.Register("ImageStretch", typeof(Stretch), typeof(WebSlideshowControl), new PropertyMetadata(Stretch.UniformToFill));

    public Stretch ImageStretch
    {
        get => (Stretch)GetValue(ImageStretchProperty);
        set => SetValue(ImageStretchProperty, value);
    }

    public WebSlideshowControl()
    {
        InitializeComponent();
        // Each tick advances one slide, so with slides loaded a new image starts sliding in about
        // every five seconds plus the download time.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += Timer_Tick;

        // Stop carousel when control is hidden, resume when visible
        IsVisibleChanged += (_, _) =>
        {
            // A single slide never needs the timer, so it is not restarted for one slide.
            if (!IsVisible)
                _timer.Stop();
            else if (_slides.Count > 1 && AutoAdvance)
                _timer.Start();
        };

        Loaded += (_, _) => UpdateClip();
    }

    public async Task LoadSlides(string launcherUrl)
    {
        // The generation is taken before the first await, so a load started later always has a
        // larger number.
        var generation = ++_loadGeneration;
        // The control stays hidden until the first image has arrived. After a failure, or when no
        // slide is found, it stays hidden.
        Visibility = Visibility.Hidden;
        _timer.Stop();
        _slides.Clear();
        _currentIndex = -1;
        _currentLauncherUrl = NormalizeBaseUrl(launcherUrl);
        CurrentImage.Source = null;
        NextImage.Source = null;
        NextImage.Visibility = Visibility.Hidden;

        try
        {
            var linksUrl = _currentLauncherUrl + "links.txt";
            var text = await _http.GetStringAsync(linksUrl);
            // The text is dropped if a newer load began while it was downloading.
            if (generation != _loadGeneration) return;
            var items = ParseLinks(text, _currentLauncherUrl);
            _slides.AddRange(items);

            // With no usable entry the method ends here, with the control hidden and no tooltip.
            if (_slides.Count > 0)
            {
                // Unlike LoadImages, the index is set before the first image downloads, so it is 0
                // even when that download fails.
                _currentIndex = 0;
                var bmp = await LoadBitmapAsync(_slides[0].ImageUrl);
                if (generation != _loadGeneration) return;
                CurrentImage.Source = bmp;

                Visibility = Visibility.Visible;
                UpdateCursor();

                // The timer starts only when there is somewhere to move to.
                if (_slides.Count > 1 && AutoAdvance) _timer.Start();
            }
        }
        catch (Exception ex)
        {
            if (generation != _loadGeneration) return;
            ToolTip = $"Slides are unavailable: {ex.Message}";
        }
    }

    /// <summary>
    /// Blank input gives an empty string. Any other input is trimmed and gets exactly one trailing
    /// "/" added when it does not already end with one.
    /// </summary>
    private static string NormalizeBaseUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        url = url.Trim();
        if (!url.EndsWith("/")) url += "/";
        return url;
    }

    // Load slides from explicit full image URLs.
    public async Task LoadImages(IEnumerable<string> urls)
    {
        // Slides built here have an empty ClickUrl, so the cursor stays an arrow and clicks do
        // nothing. The loop runs outside the try block, so an exception from AppConfig.Resolve
        // reaches the caller.
        var generation = ++_loadGeneration;
        _timer.Stop();
        _slides.Clear();
        _currentIndex = -1;
        CurrentImage.Source = null;
        NextImage.Source = null;
        NextImage.Visibility = Visibility.Hidden;
        Visibility = Visibility.Hidden;

        foreach (var u in urls)
        {
            var uri = AppConfig.Resolve(u);
            _slides.Add(new SlideItem
            {
                ImageUrl = uri.AbsoluteUri,
                ClickUrl = "",
                FileName = Path.GetFileName(uri.AbsolutePath)
            });
        }

        // With no URLs the control stays hidden and the timer stays stopped.
        if (_slides.Count == 0) return;

        try
        {
            var bmp = await LoadBitmapAsync(_slides[0].ImageUrl);
            if (generation != _loadGeneration) return;
            // The index is set only once the first image has arrived.
            _currentIndex = 0;
            CurrentImage.Source = bmp;
            Visibility = Visibility.Visible;
            UpdateCursor();
            if (_slides.Count > 1 && AutoAdvance) _timer.Start();
        }
        catch (Exception ex)
        {
            // As in LoadSlides, a stale failure must not overwrite a newer load's state.
            if (generation != _loadGeneration) return;
            ToolTip = $"Screenshots could not be loaded: {ex.Message}";
        }
    }

    private static List<SlideItem> ParseLinks(string text, string baseUrl)
    {
        var items = new List<SlideItem>();
        using var sr = new StringReader(text);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            line = line.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;
            var idx = line.IndexOf(',');
            if (idx > 0 && idx < line.Length - 1)
            {
                var filename = line[..idx].Trim();
                var url = line[(idx + 1)..].Trim();
                var ext = Path.GetExtension(filename).ToLowerInvariant();
                if (ext is ".jpg" or ".jpeg")
                    items.Add(new SlideItem
                    {
                        FileName = filename,
                        ClickUrl = url,
                        ImageUrl = baseUrl + Uri.EscapeDataString(filename)
                    });
            }
        }
        return items;
    }

    /// <summary>
    /// OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed on
    /// return. Freeze makes the bitmap read-only so it can be assigned from any continuation.
    /// </summary>
    private async Task<BitmapImage> LoadBitmapAsync(string imageUrl)
    {
        var bytes = await _http.GetByteArrayAsync(imageUrl);
        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// ShowNextAsync catches its own exceptions, so this async void handler does not throw into the
    /// dispatcher.
    /// </summary>
    private async void Timer_Tick(object? sender, EventArgs e) =>
        await ShowNextAsync(1);

    /// <summary>
    /// A direction of 1 moves forward and -1 moves back. The sign also picks the side the new image
    /// enters from.
    /// </summary>
    private async Task ShowNextAsync(int direction)
    {
        if (_slides.Count <= 1 || _isAnimating) return;
        _isAnimating = true;
        // A load started during the download or animation owns the images and index from then on.
        var generation = _loadGeneration;
        // The timer is stopped so that no tick fires during the download and animation.
        _timer.Stop();

        try
        {
            // Wraps at both ends. With 3 slides, index 2 plus 1 gives 3, which becomes 0. Index 0
            // minus 1 gives -1, which becomes 2.
            var nextIndex = _currentIndex + direction;
            if (nextIndex >= _slides.Count) nextIndex = 0;
            else if (nextIndex < 0) nextIndex = _slides.Count - 1;

            var nextSlide = _slides[nextIndex];
            var nextBmp = await LoadBitmapAsync(nextSlide.ImageUrl);
            if (generation != _loadGeneration) return;

            var vw = SlideViewport.ActualWidth;
            // Falls back from the viewport width to the control width, then to 300, so the offset
            // is never zero before layout.
            if (vw <= 0) vw = ActualWidth > 0 ? ActualWidth : 300;

            NextImage.Source = nextBmp;
            NextImage.Visibility = Visibility.Visible;
            CurrentTransform.X = 0;
            // Going forward, the next image starts one width to the right and moves to 0 while the
            // current image moves to -vw. Going back, the directions are mirrored.
            NextTransform.X = direction > 0 ? vw : -vw;

            var duration = TimeSpan.FromMilliseconds(350);

            var currentAnim = new DoubleAnimation
            {
                To = direction > 0 ? -vw : vw,
                Duration = duration,
                EasingFunction = new QuadraticEase()
            };
            var nextAnim = new DoubleAnimation
            {
                To = 0,
                Duration = duration,
                EasingFunction = new QuadraticEase()
            };

            // Only the next image's animation is awaited. Both animations share one duration, so
            // the current image has also arrived.
            var tcs = new TaskCompletionSource<bool>();
            nextAnim.Completed += (_, _) => tcs.TrySetResult(true);

            CurrentTransform.BeginAnimation(TranslateTransform.XProperty, currentAnim);
            NextTransform.BeginAnimation(TranslateTransform.XProperty, nextAnim);

            await tcs.Task;

            // Clearing the animations lets the local X values take effect again. Both offsets
            // return to 0 so the swapped image appears in place.
            CurrentTransform.BeginAnimation(TranslateTransform.XProperty, null);
            NextTransform.BeginAnimation(TranslateTransform.XProperty, null);
            CurrentTransform.X = 0;
            NextTransform.X = 0;
            if (generation != _loadGeneration) return;

            // The current image takes over the new source before the next image is hidden, so the
            // view does not flicker.
            CurrentImage.Source = NextImage.Source;
            UpdateCursor();
            NextImage.Source = null;
            NextImage.Visibility = Visibility.Hidden;

            // The index changes only after a completed transition. A failed download leaves the
            // old index and image.
            _currentIndex = nextIndex;
        }
        catch (Exception)
        {
            // Navigation failed — keep current image
        }
        finally
        {
            _isAnimating = false;
            // Restarts the timer even after failure, so a broken slide is retried on the next
            // tick; after a newer load, that load starts the timer itself.
            if (generation == _loadGeneration && _slides.Count > 1 && AutoAdvance)
                _timer.Start();
        }
    }

    /// <summary>
    /// Shows a hand cursor only when the displayed slide has a non-blank ClickUrl.
    /// </summary>
    private void UpdateCursor()
    {
        var hasLink = _currentIndex >= 0 && _currentIndex < _slides.Count &&
                      !string.IsNullOrWhiteSpace(_slides[_currentIndex].ClickUrl);
        var cursor = hasLink ? Cursors.Hand : Cursors.Arrow;
        CurrentImage.Cursor = cursor;
        NextImage.Cursor = cursor;
    }

    private void CurrentImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_currentIndex < 0 || _currentIndex >= _slides.Count) return;
        var url = _slides[_currentIndex].ClickUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (LinkRequested is not null) LinkRequested(url);
        else
        {
            try
            {
                // The link is resolved to an absolute URI and opened by the shell. Any failure to
                // start it is ignored.
                Process.Start(new ProcessStartInfo { FileName = AppConfig.Resolve(url).AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception) { }
        }
    }

    private async void PrevButton_Click(object sender, RoutedEventArgs e) =>
        await ShowNextAsync(-1);

    private async void NextButton_Click(object sender, RoutedEventArgs e) =>
        await ShowNextAsync(1);

    private void Root_MouseEnter(object sender, MouseEventArgs e) => FadeButtons(true);
    private void Root_MouseLeave(object sender, MouseEventArgs e) => FadeButtons(false);

    /// <summary>
    /// The buttons are made visible first so a fade-in can be seen. On fade-out they are collapsed
    /// only after the animation completes. Both buttons share the same animation.
    /// </summary>
    private void FadeButtons(bool show)
    {
        PrevButton.Visibility = Visibility.Visible;
        NextButton.Visibility = Visibility.Visible;

        var anim = new DoubleAnimation
        {
            To = show ? 1.0 : 0.0,
            Duration = TimeSpan.FromMilliseconds(180)
        };
        if (!show)
        {
            anim.Completed += (_, _) =>
            {
                PrevButton.Visibility = Visibility.Collapsed;
                NextButton.Visibility = Visibility.Collapsed;
            };
        }
        PrevButton.BeginAnimation(UIElement.OpacityProperty, anim);
        NextButton.BeginAnimation(UIElement.OpacityProperty, anim);
    }

    private void SlideViewport_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateClip();

    private void UpdateClip()
    {
    }
}

/// <summary>
/// One carousel entry. An empty ClickUrl makes the entry not clickable.
/// </summary>
public class SlideItem
{
    public string ImageUrl { get; set; } = "";
    public string ClickUrl { get; set; } = "";
    public string FileName { get; set; } = "";
}
