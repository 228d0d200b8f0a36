/*
 * Tests catalog parsing on a small catalog with one game that has a web target and a native
 * target. It also checks single-edit changes that must be rejected, package path normalisation and
 * rejection, and the service play window.
 */
using System.Text;

namespace PlayHub.Tests;

public class CatalogTests
{
    /// <summary>
    /// Matches the sha256 in the catalog below, so the parsed native target can be compared against
    /// it.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string Catalog = """
        { "schemaVersion": 2, "games": [ { "id": "dnd", "title": "Dungeons", "launchTargets": [
          { "id": "web", "type": "web", "displayName": "Browser", "platforms": ["windows"], "architecture": "any",
            "url": "https://play.example/dnd/", "allowedOrigins": ["https://play.example"] },
          { "id": "pc", "type": "native", "displayName": "Windows", "platforms": ["windows"], "architecture": "any",
            "buildId": "7", "packageUrl": "https://cdn.example/dnd.zip", "packageFormat": "zip",
            "sha256": "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef",
            "downloadSizeBytes": 10, "installSizeBytes": 20, "entryPoint": "bin/game.exe" } ] } ] }
        """;

    /// <summary>
    /// Parse takes UTF-8 bytes, so the JSON text is encoded first.
    /// </summary>
    static LauncherCatalog Parse(string json) => CatalogClient.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void ReadsWebAndNativeTargets()
    {
        var game = Assert.Single(Parse(Catalog).Games);
        var native = game.LaunchTargets[1];
        Assert.Equal(("pc", Sha, "bin/game.exe"), (native.Id, native.Sha256, native.EntryPoint));
        // Passing windowed: true turns StartFullscreen off. The default, checked further down,
        // starts fullscreen.
        var config = game.LaunchTargets[0].WebConfig(game, windowed: true);
        Assert.Equal(("dnd", "Dungeons", "https://play.example/dnd/", false),
            (config.Id, config.Title, config.StartUrl, config.StartFullscreen));
        Assert.Equal(["https://play.example"], config.AllowedOrigins);
        Assert.True(game.LaunchTargets[0].WebConfig(game).StartFullscreen);
    }

    /// <summary>
    /// Each row replaces one substring to break exactly one rule: schema version 3, a second game
    /// with id "dnd", two targets with id "web", type "mobile", a non-hex hash character, a .bat
    /// entry point, and a web URL on an origin that is not listed as allowed.
    /// </summary>
    [Theory]
    [InlineData("\"schemaVersion\": 2", "\"schemaVersion\": 3")]
    [InlineData("\"games\": [", "\"games\": [ { \"id\": \"dnd\", \"title\": \"Copy\" },")]
    [InlineData("\"id\": \"pc\"", "\"id\": \"web\"")]
    [InlineData("\"type\": \"native\"", "\"type\": \"mobile\"")]
    [InlineData("\"sha256\": \"0123", "\"sha256\": \"x123")]
    [InlineData("bin/game.exe", "bin/game.bat")]
    [InlineData("\"url\": \"https://play.example/dnd/\"", "\"url\": \"https://other.example/dnd/\"")]
    public void RejectsInvalidCatalogs(string from, string to) =>
        Assert.Throws<InvalidDataException>(() => Parse(Catalog.Replace(from, to)));

    [Fact]
    public void PackagePathsUseSlashes() =>
        Assert.Equal("bin/data/game.exe", CatalogPolicy.RelativePath(@"bin\data/game.exe"));

    /// <summary>
    /// Rejected forms: a leading slash or backslash, a ".." segment, a colon, the reserved device
    /// name con, a segment ending in a dot, and a segment ending in a space.
    /// </summary>
    [Theory]
    [InlineData("/a")]
    [InlineData(@"\a")]
    [InlineData("a/../b")]
    [InlineData("a:b")]
    [InlineData("con.txt")]
    [InlineData("a./b")]
    [InlineData("a /b")]
    public void RejectsUnsafePackagePaths(string path) =>
        Assert.Throws<InvalidDataException>(() => CatalogPolicy.RelativePath(path));

    [Fact]
    public void ServiceWindowStartsInclusiveAndEndsExclusive()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The window is exactly one hour long, starting at `start`.
        var service = new GameService { StartsAt = start, EndsAt = start.AddHours(1) };
        // One tick before the start is refused, the start itself plays, and the end is refused. A
        // service with no bounds plays, and State 2 blocks play.
        Assert.False(service.CanPlay(start.AddTicks(-1)));
        Assert.True(service.CanPlay(start));
        Assert.False(service.CanPlay(start.AddHours(1)));
        Assert.True(new GameService().CanPlay(start));
        Assert.False(new GameService { State = 2 }.CanPlay(start));
    }
}
