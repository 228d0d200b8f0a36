using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace PlayHub;

public sealed class CommunitySession
{
    public bool Authenticated { get; set; }
    public int? UserId { get; set; }
    public string? Username { get; set; }
    public string Csrf { get; set; } = "";
}

public sealed class CommunityResources
{
    public string? NewsUrl { get; set; }
    public string? CommunityUrl { get; set; }
    public string? GuideUrl { get; set; }
    public string? DiaryUrl { get; set; }
    public string? ScreenshotsUrl { get; set; }
    public string? SlidesUrl { get; set; }
    public List<string> ScreenshotUrls { get; set; } = new();
}

public sealed class CommunityActivity
{
    public int SchemaVersion { get; set; }
    public long Cursor { get; set; }
    public int UnreadCount { get; set; }
    public bool HasNew { get; set; }
}

/// <summary>Launcher-authenticated calls to first-party TorlaVia services.</summary>
internal sealed class CommunityClient
{
    private readonly CoreWebView2 core;
    private readonly SemaphoreSlim requests;
    /// <summary>
    /// The single slot lets only one request copy and write back the browser cookies at a time.
    /// </summary>
    public CommunityClient(CoreWebView2 core) { this.core = core; requests = new SemaphoreSlim(1, 1); }

    public async Task<T> Send<T>(string action, CancellationToken token,
        Dictionary<string, string>? body = null, string? csrf = null)
    {
        await requests.WaitAsync(token);
        try { return await SendCore<T>(action, token, body, csrf); }
        finally { requests.Release(); }
    }

    private async Task<T> SendCore<T>(string action, CancellationToken token,
        Dictionary<string, string>? body, string? csrf)
    {
        var url = new Uri("https://portal.example/hub/launcher/" + action);
        // The action is concatenated into the URL, so a value like "../x" or "@host" could resolve
        // elsewhere; the path prefix and host are checked again after parsing.
        if (!url.AbsolutePath.StartsWith("/hub/launcher/", StringComparison.Ordinal) ||
            url.Host != "portal.example")
            throw new ArgumentException("Invalid launcher service route.");
        // The browser session cookies are copied into a private jar, so the HTTP call carries the
        // same login as the WebView.
        var original = await core.CookieManager.GetCookiesAsync(url.AbsoluteUri);
        var jar = new CookieContainer();
        foreach (var cookie in original)
        {
            var item = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain) {
                Secure = cookie.IsSecure, HttpOnly = cookie.IsHttpOnly
            };
            if (!cookie.IsSession) item.Expires = cookie.Expires;
            jar.Add(item);
        }
        using var handler = new HttpClientHandler { CookieContainer = jar, AllowAutoRedirect = false,
            UseDefaultCredentials = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 1024 * 1024 };
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url) {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
        };
        if (body != null)
        {
            // State-changing POSTs need a CSRF token and an Origin header; GETs send neither.
            if (string.IsNullOrWhiteSpace(csrf)) throw new InvalidOperationException("A forum CSRF token is required.");
            request.Content = new FormUrlEncodedContent(body);
            request.Headers.Add("X-CSRF-Token", csrf);
            request.Headers.Add("Origin", "https://portal.example");
        }
        using var response = await http.SendAsync(request, token);
        // If the browser's cookies changed while the request was running, writing back the jar
        // would overwrite newer session state, so the call is abandoned instead.
        var before = Signature(original);
        var changed = await core.CookieManager.GetCookiesAsync(url.AbsoluteUri);
        if (before != Signature(changed))
            throw new InvalidOperationException("The forum session changed during the request; the next check will retry.");
        var returned = jar.GetAllCookies().Cast<Cookie>().ToArray();
        // A cookie the server removed is missing from the jar, so it is deleted from the browser
        // as well. Domains are compared without a leading dot because Cookie and WebView2
        // represent them differently.
        foreach (var item in original)
            if (!returned.Any(c => c.Name == item.Name && c.Path == item.Path &&
                c.Domain.TrimStart('.').Equals(item.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
                core.CookieManager.DeleteCookie(item);
        foreach (var cookie in returned)
        {
            var saved = core.CookieManager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
            saved.IsSecure = cookie.Secure; saved.IsHttpOnly = cookie.HttpOnly;
            saved.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            // DateTime.MinValue marks a session cookie, which is left without an expiry.
            if (cookie.Expires != DateTime.MinValue) saved.Expires = cookie.Expires.ToUniversalTime();
            core.CookieManager.AddOrUpdateCookie(saved);
        }
        // A 404 is reported as a temporary outage rather than a generic HTTP failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new HttpRequestException("Community services are temporarily unavailable.", null, response.StatusCode);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(token),
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException("Empty community service response.");
    }

    /// <summary>
    /// Signature is order-independent and ignores expiry and flags, so only a change in name,
    /// value, domain or path counts as a change.
    /// </summary>
    internal static string Signature(IEnumerable<CoreWebView2Cookie> cookies) =>
        string.Join("\n", cookies.Select(c => $"{c.Domain.TrimStart('.')}|{c.Path}|{c.Name}|{c.Value}")
            .Order(StringComparer.Ordinal));
}
