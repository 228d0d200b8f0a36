/*
 * Clears cached build data for the start URL's origin inside an existing WebView. It bypasses
 * service workers, navigates to a throwaway URL on that origin that is answered in-process with a
 * tiny static page, and waits up to 20 seconds for that navigation. It then clears the profile's
 * service workers, disk cache and cache storage, the DevTools browser cache and one IndexedDB
 * database for the origin. The finally block unhooks both handlers, drops the request filter and
 * turns service worker bypass back off, whether the steps succeeded, timed out or were cancelled.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Play_Runtime;

public static class BuildCacheResetter
{
    public static async Task ResetAsync(CoreWebView2 core,
        CoreWebView2Environment environment, string startUrl, CancellationToken token = default)
    {
        string origin = new Uri(startUrl).GetLeftPart(UriPartial.Authority);
        // The random suffix keeps this path from colliding with a real page or with an earlier
        // reset's URL.
        string maintenanceUrl = origin + "/__torlavia_runtime_cache_reset_" + Guid.NewGuid().ToString("N");
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using MemoryStream html = new(System.Text.Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Preparing game</title>"));
        core.AddWebResourceRequestedFilter(maintenanceUrl, CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += ServeMaintenanceDocument;
        core.NavigationCompleted += CaptureMaintenanceNavigation;
        try
        {
            // This is set before navigating so that an installed service worker cannot answer the
            // maintenance request instead of the handler.
            await core.CallDevToolsProtocolMethodAsync("Network.setBypassServiceWorker", @"{""bypass"":true}");
            core.Navigate(maintenanceUrl);
            // WaitAsync throws TimeoutException after 20 seconds, or OperationCanceledException if
            // the token fires.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20), token);
            token.ThrowIfCancellationRequested();
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.ServiceWorkers |
                CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);
            await core.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
            await core.CallDevToolsProtocolMethodAsync("IndexedDB.deleteDatabase",
                JsonSerializer.Serialize(new { securityOrigin = origin, databaseName = "UnityCache" }));
        }
        finally
        {
            core.WebResourceRequested -= ServeMaintenanceDocument;
            core.NavigationCompleted -= CaptureMaintenanceNavigation;
            core.RemoveWebResourceRequestedFilter(maintenanceUrl, CoreWebView2WebResourceContext.Document);
            await core.CallDevToolsProtocolMethodAsync("Network.setBypassServiceWorker", @"{""bypass"":false}");
        }

        void ServeMaintenanceDocument(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            if (args.Request.Uri == maintenanceUrl)
                args.Response = environment.CreateWebResourceResponse(html, 200, "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'");
        }

        void CaptureMaintenanceNavigation(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Completions for any other page are ignored, and the TrySet calls make repeated
            // events harmless.
            if (core.Source != maintenanceUrl)
                return;
            if (args.IsSuccess)
                loaded.TrySetResult();
            else
                loaded.TrySetException(new IOException("Could not prepare cache maintenance document: " + args.WebErrorStatus));
        }
    }
}
