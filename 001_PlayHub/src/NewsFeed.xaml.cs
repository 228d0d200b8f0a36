using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace PlayHub;

/*
 * Native headline rail. Link activation is injected by the host rather than
 * grafted onto embedded site navigation.
 
*/
public partial class NewsFeed : UserControl
{
    public event Action<string>? LinkRequested;
    private int generation;

    public ObservableCollection<NewsItem> Headlines { get; } = new();

    public NewsFeed()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Populate the rail without blocking Library rendering. A game
    /// with no official post intentionally remains collapsed and incurs
    /// no additional startup work.
    /// </summary>
    public async void SetNews(string gameTagSlug)
    {
        // Each call takes a new generation; an earlier load still in flight discards its result
        // when it finishes.
        var current = ++generation;
        Headlines.Clear();
        Visibility = Visibility.Collapsed;
        ToolTip = null;
        // An empty tag leaves the rail collapsed with no network request.
        if (string.IsNullOrWhiteSpace(gameTagSlug))
        {
            return;
        }
        try
        {
            var items = await OfficialNewsClient.Load(gameTagSlug);
            if (current != generation)
            {
                return;
            }
            foreach (var item in items)
            {
                Headlines.Add(item);
            }
            Visibility = Headlines.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            // Errors from a superseded request are ignored so they cannot mark newer news as
            // unavailable.
            if (current == generation)
            {
                ToolTip = "News is unavailable: " + exception.Message;
            }
        }
    }

    private void Headline_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string url })
        {
            return;
        }
        // A host handler takes precedence; the system browser is used only when none is attached.
        if (LinkRequested is not null)
        {
            LinkRequested(url);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(
                AppConfig.Resolve(url).AbsoluteUri)
            {
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Could not open news");
        }
    }
}
