/*
 * Holds the game's settings, which are read case-insensitively from JSON, with any missing
 * property keeping its default, and checks them before use. Validate requires every approved
 * origin to be a bare HTTPS origin, and requires the start and version URLs to fall under one of
 * them.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Play_Runtime;

public sealed record GameConfig
{
    public string Id { get; init; } = "dnd";
    public string Title { get; init; } = "TorlaVia";
    public string StartUrl { get; init; } = "https://torlavia.example/dnd/";
    public string[] AllowedOrigins { get; init; } = ["https://torlavia.example"];
    public bool StartFullscreen { get; init; } = true;
    public bool DiagnosticsEnabled { get; init; } = true;
    public int SampleIntervalSeconds { get; init; } = 5;
    public string? VersionUrl { get; init; }

    public static GameConfig Load(string path)
    {
        GameConfig? config = JsonSerializer.Deserialize<GameConfig>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON literal null deserializes to null rather than throwing, so it is rejected here.
        if (config is null) throw new InvalidDataException("game.json must contain a game configuration.");
        config.Validate(); return config;
    }

    public void Validate()
    {
        if (!Regex.IsMatch(Id, @"^[a-z0-9][a-z0-9_-]{0,63}$")) throw new InvalidDataException("Game id must use 1–64 lowercase letters, numbers, underscores or hyphens.");
        if (string.IsNullOrWhiteSpace(Title) || AllowedOrigins is not { Length: > 0 }) throw new InvalidDataException("A title and explicit approved origins are required.");
        foreach (string origin in AllowedOrigins)
            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 ||
                uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new InvalidDataException("Not an HTTPS origin: " + origin);
        if (!Allows(StartUrl)) throw new InvalidDataException("Start URL must belong to an approved HTTPS origin.");
        // A null VersionUrl turns version checking off, and CheckAsync and CommitAsync then throw.
        if (VersionUrl is not null && (!Allows(VersionUrl) || new Uri(VersionUrl).Fragment.Length != 0))
            throw new InvalidDataException("Version URL must be an approved HTTPS URL without a fragment, or null to disable checking.");
        if (SampleIntervalSeconds is < 2 or > 60) throw new InvalidDataException("Sample interval must be 2–60 seconds.");
    }

    public bool Allows(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 &&
        AllowedOrigins.Any(origin => Uri.Compare(new Uri(origin), uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
}
