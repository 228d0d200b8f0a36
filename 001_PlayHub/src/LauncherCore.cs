using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PlayHub;

public sealed class LaunchTarget
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string[] Platforms { get; set; } = Array.Empty<string>();
    public string Architecture { get; set; } = "";
    public string Url { get; set; } = "";
    public string[] AllowedOrigins { get; set; } = Array.Empty<string>();
    public string? VersionUrl { get; set; }
    public long DownloadSizeBytes { get; set; }
    public long InstallSizeBytes { get; set; }
    public string BuildId { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    public string PackageFormat { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string? UpdateManifestUrl { get; set; }

    /// <summary>
    /// A native build for x86 is also accepted on a 64-bit OS, since it can run there under
    /// emulation; web targets need an exact or "any" architecture.
    /// </summary>
    public bool SupportsWindows =>
        Platforms.Contains("windows", StringComparer.Ordinal) &&
        (Architecture is "any" ||
         Architecture == RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() ||
         Type == "native" && Architecture == "x86" &&
         RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64);

    public Play_Runtime.GameConfig WebConfig(ServerGameInfo game, bool windowed = false) => new() {
        Id = game.Id, Title = game.Title, StartUrl = Url, VersionUrl = VersionUrl,
        AllowedOrigins = AllowedOrigins, StartFullscreen = !windowed
    };

    public void ValidateNative()
    {
        // Any missing field rejects the whole package: the hash must be exactly 64 hex digits, and
        // both sizes must be positive.
        if (string.IsNullOrWhiteSpace(BuildId) || PackageFormat != "zip" || DownloadSizeBytes <= 0 ||
            InstallSizeBytes <= 0 || !Regex.IsMatch(Sha256, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Incomplete native package metadata.");
        CatalogPolicy.AbsoluteHttps(PackageUrl);
        CatalogPolicy.RelativePath(EntryPoint);
        // The check runs after RelativePath, so the path is already known to be relative and free
        // of unsafe segments.
        if (!EntryPoint.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Native entry point must be an exe.");
        if (UpdateManifestUrl != null) CatalogPolicy.AbsoluteHttps(UpdateManifestUrl);
    }

    public override string ToString() =>
        DisplayName + " (" + (Type == "web" ? "Web" : "PC build") + ")";
}

/// <summary>Validates server strings before they are displayed or used.</summary>
public static class CatalogPolicy
{
    public static void Identifier(string value)
    {
        // Lowercase only, starting with a letter or digit and at most 64 characters; for example
        // "my_game-2" passes and "_x" fails.
        if (!Regex.IsMatch(value, "^[a-z0-9][a-z0-9_-]{0,63}$"))
            throw new InvalidDataException("Invalid catalog identifier.");
    }

    public static void AbsoluteHttps(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            uri.UserInfo.Length != 0)
            throw new InvalidDataException("Expected an absolute HTTPS URL.");
    }

    public static string RelativePath(string value)
    {
        // Backslashes become slashes so that both separators are split and checked the same way.
        var normalized = value.Replace('\\', '/');
        // A colon anywhere is rejected, which blocks drive letters and alternate data streams;
        // segments ending in a space or dot are rejected because Windows trims them. Reserved
        // device names fail even with an extension, as in "con.txt".
        if (string.IsNullOrWhiteSpace(value) || normalized.StartsWith('/') || value.Contains(':') ||
            normalized.Split('/').Any(part => part is "" or "." or ".." || part.EndsWith(' ') ||
                part.EndsWith('.') || part.IndexOfAny(new[] { '<','>','"','|','?','*','\0' }) >= 0 ||
                part.Any(char.IsControl) ||
                Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)))
            throw new InvalidDataException("Unsafe package path: " + value);
        return normalized;
    }

    public static string ContainedPath(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, RelativePath(relative)));
        // The separator is appended before the prefix check so that a sibling such as "C:\games2"
        // does not match the root "C:\games".
        if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Path escapes game directory.");
        return path;
    }
}

public sealed class CatalogClient
{
    public static async Task<LauncherCatalog> Fetch(CancellationToken token = default)
    {
        // Redirects are turned off, so only a response from the fixed catalog host is parsed.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://portal.example/api/playhub.php") {
            Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
        };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var block = new byte[16 * 1024]; int read;
        while ((read = await stream.ReadAsync(block, token)) > 0)
        {
            // This counts bytes as they stream in and stops at 4 MiB, even when the server sends
            // no Content-Length or an untrue one.
            if (buffer.Length + read > 4 * 1024 * 1024)
                throw new InvalidDataException("Catalog is too large.");
            buffer.Write(block, 0, read);
        }
        return Parse(buffer.ToArray());
    }

    public static LauncherCatalog Parse(byte[] bytes)
    {
        var catalog = JsonSerializer.Deserialize<LauncherCatalog>(bytes,
                          new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new InvalidDataException("Empty catalog.");
        // Validation runs before the catalog is returned, so callers never see unchecked data.
        catalog.Validate();
        return catalog;
    }
}
