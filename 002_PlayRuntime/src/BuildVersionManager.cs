/*
 * Decides whether the hosted build has changed since the last run by fetching a short version
 * token and comparing it with a JSON state file. CheckAsync only reads the state and returns a
 * BuildUpdate. CommitAsync is the separate step that records the version, so a caller can act on a
 * required reset before committing. The stored state ties the version to both the version endpoint
 * and the start URL, so changing either of them also counts as a change.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Play_Runtime;

public sealed class BuildVersionManager
{
    private readonly GameConfig config;
    private readonly string statePath;

    public BuildVersionManager(GameConfig config, string statePath) { this.config = config; this.statePath = statePath; }

    /// <summary>
    /// Redirects are refused, so a 3xx response reaches the status check below and fails instead of
    /// being followed.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false
    }) { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<BuildUpdate> CheckAsync(HttpClient client, CancellationToken token = default)
    {
        config.Validate();
        string endpoint = config.VersionUrl ?? throw new InvalidOperationException("Version checking is not configured.");
        UriBuilder checkUri = new(endpoint);
        // Appends a unique query parameter to defeat caches while keeping any existing query:
        // "?ch=beta" becomes "ch=beta&__runtimeVersionCheck=<guid>".
        checkUri.Query = checkUri.Query.TrimStart('?') + (checkUri.Query.Length > 1 ? "&" : "") +
                         "__runtimeVersionCheck=" + Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(HttpMethod.Get, checkUri.Uri);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"Version endpoint must return HTTP 200 without redirection; got {(int)response.StatusCode}.");
        if (response.Content.Headers.ContentLength > 256)
            throw new InvalidDataException("Version response exceeds 256 bytes.");

        await using var input = await response.Content.ReadAsStreamAsync(token);
        // One byte past the limit is read so that an oversized body without a Content-Length
        // header is still caught: a 300-byte body stops at 257 bytes and throws.
        byte[] bytes = new byte[257];
        int total = 0, count;
        while (total < bytes.Length && (count = await input.ReadAsync(bytes.AsMemory(total), token)) > 0) total += count;
        if (total > 256) throw new InvalidDataException("Version response exceeds 256 bytes.");

        string version = Encoding.UTF8.GetString(bytes, 0, total).Trim().TrimStart('\uFEFF').Trim();
        if (!Regex.IsMatch(version, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$"))
            throw new InvalidDataException("Version must be a single 1–128 character token (letters, numbers, dots, underscores, hyphens).");

        LoadedBuild? previous = null;
        string reason = "first-version-check";
        if (File.Exists(statePath))
        {
            // A missing file gives first-version-check and an unparsable one gives
            // invalid-local-version-state, while I/O errors still propagate.
            try { previous = JsonSerializer.Deserialize<LoadedBuild>(await File.ReadAllTextAsync(statePath, token)); reason = "version-or-endpoint-changed"; }
            catch (JsonException) { reason = "invalid-local-version-state"; }
        }
        bool unchanged = previous is not null && previous.Endpoint == endpoint && previous.StartUrl == config.StartUrl &&
                         previous.Version == version;
        return new BuildUpdate(version, previous?.Version, !unchanged, unchanged ? "unchanged" : reason);
    }

    public async Task CommitAsync(BuildUpdate update, CancellationToken token = default)
    {
        string endpoint = config.VersionUrl ?? throw new InvalidOperationException("Version checking is not configured.");
        string fullPath = Path.GetFullPath(statePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Writing to a unique temporary file and then moving it over the target means the state
        // file is only ever replaced whole. The finally block removes the temporary file if the
        // move never happened.
        string temporary = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary,
                JsonSerializer.Serialize(new LoadedBuild(endpoint, config.StartUrl, update.Version)), token);
            File.Move(temporary, fullPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed record LoadedBuild(string Endpoint, string StartUrl, string Version);
}
