/*
 * Catalog data model deserialized from the server, plus the rule that resolves relative paths
 * against the fixed server root. LauncherCatalog.Validate checks the schema version, identifier
 * format and uniqueness, and each launch target's configuration. GameService decides whether a
 * game may be played at a given moment.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PlayHub;

public static class AppConfig
{
    public const string ServerRoot = "https://torlavia.com/";
    public static Uri Resolve(string path)
    {
        // Relative paths join the root, so "media/a.png" becomes that file under ServerRoot; an
        // absolute path replaces the root, leaving only the HTTPS and empty user-info check to
        // constrain it.
        var uri = new Uri(new Uri(ServerRoot), path);
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            throw new InvalidDataException("An HTTPS URL is required.");
        return uri;
    }
}
public sealed class LauncherCatalog
{
    public int SchemaVersion { get; set; } = 0;
    public string Revision { get; set; } = "";
    public List<ServerGameInfo> Games { get; set; } = new();
    public void Validate()
    {
        // Only schema 2 is accepted; the default of 0 makes a document that lacks the field fail.
        if (SchemaVersion != 2) throw new InvalidDataException("This launcher requires catalog schema 2.");
        // Ordinal comparison makes ids case-sensitive, so "a" and "A" count as different games.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var game in Games)
        {
            CatalogPolicy.Identifier(game.Id);
            if (!ids.Add(game.Id) || string.IsNullOrWhiteSpace(game.Title)) throw new InvalidDataException("Invalid or duplicate game.");
            // Target ids only need to be unique within one game.
            var targetIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in game.LaunchTargets) {
                CatalogPolicy.Identifier(target.Id);
                if (!targetIds.Add(target.Id)) throw new InvalidDataException("Duplicate launch target.");
                // Native targets are checked only when they support Windows; any type other than
                // web or native rejects the whole catalog.
                if (target.Type == "web") target.WebConfig(game).Validate();
                else if (target.Type == "native") { if (target.SupportsWindows) target.ValidateNative(); }
                else throw new InvalidDataException("Unknown launch target type.");
            }
        }
    }
}
public sealed class ServerGameInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public GameBranding Branding { get; set; } = new();
    public GameCommunity Community { get; set; } = new();
    public GameService Service { get; set; } = new();
    public List<LaunchTarget> LaunchTargets { get; set; } = new();
    public string Name => Title;
    public string Banner => Branding.Banner;
    public override string ToString() => Title;
}
public sealed class GameBranding
{
    public string Banner { get; set; } = "";
    public string Background { get; set; } = "";
    public string Logo { get; set; } = "";
    public string Color { get; set; } = "#93c3ee";
}
public sealed class GameCommunity
{
    public string NewsTag { get; set; } = "";
    public string SocialUrl { get; set; } = "";
    public string SlidesUrl { get; set; } = "";
}
public sealed class GameService
{
    /// <summary>
    /// Defaults to 1, so a service block without State, or a missing block, counts as playable.
    /// </summary>
    public int State { get; set; } = 1;
    public string Message { get; set; } = "";
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    /// <summary>
    /// Playable only with State 1 and now inside a window where the start is inclusive, the end
    /// exclusive and missing bounds are open; with EndsAt at 12:00, 11:59 passes and 12:00 fails.
    /// </summary>
    public bool CanPlay(DateTimeOffset now) => State == 1
        && (StartsAt is null || now >= StartsAt) && (EndsAt is null || now < EndsAt);
}
