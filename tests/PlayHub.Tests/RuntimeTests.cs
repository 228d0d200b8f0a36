/*
 * Exercises the build-version check, game.json loading and validation, and the hash-checked asset
 * cache, all through an in-process HTTP stub rather than the network. Each test creates its own
 * TempFolder and disposes it, so a committed build record or cached file written by one test never
 * reaches another. Config is the shared base, and variants come from it with `with`.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Play_Runtime;

namespace PlayHub.Tests;

public class RuntimeTests
{
    /// <summary>
    /// Only VersionUrl is set here. The other settings keep GameConfig's defaults.
    /// </summary>
    static readonly GameConfig Config = new() { VersionUrl = "https://torlavia.example/dnd/version.txt" };

    /// <summary>
    /// Every request through this client gets the same status and body, so a test decides exactly
    /// what the version endpoint returns.
    /// </summary>
    static HttpClient Answer(HttpStatusCode status, string body) =>
        StubHandler.Client(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });

    [Fact]
    public async Task VersionCheckAsksForResetUntilTheSameBuildIsCommitted()
    {
        using var temp = new TempFolder();
        var versions = new BuildVersionManager(Config, temp["loaded-build.json"]);
        // The surrounding space and newline are expected to be trimmed to "v1". With no committed
        // record yet, the check asks for a cache reset.
        var first = await versions.CheckAsync(Answer(HttpStatusCode.OK, " v1\n"));
        Assert.Equal(("v1", true, "first-version-check"), (first.Version, first.RequiresCacheReset, first.Reason));

        // The reset keeps being requested until the check is committed. After that, the same text
        // is "unchanged", while "v2" reports the committed "v1" as its previous version.
        await versions.CommitAsync(first);
        var same = await versions.CheckAsync(Answer(HttpStatusCode.OK, "v1"));
        Assert.Equal((false, "unchanged"), (same.RequiresCacheReset, same.Reason));
        var newer = await versions.CheckAsync(Answer(HttpStatusCode.OK, "v2"));
        Assert.Equal(("v1", true), (newer.PreviousVersion, newer.RequiresCacheReset));
        // This reads the same record file but uses another StartUrl, and it still demands a reset.
        // So the committed build is tied to the configuration, not only to the version text.
        var moved = new BuildVersionManager(Config with { StartUrl = "https://torlavia.example/dnd2/" }, temp["loaded-build.json"]);
        Assert.True((await moved.CheckAsync(Answer(HttpStatusCode.OK, "v1"))).RequiresCacheReset);
    }

    /// <summary>
    /// The three rejected answers are an oversized body, a non-success status, and a body with
    /// inner whitespace.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, null, typeof(InvalidDataException))]
    [InlineData(HttpStatusCode.NotFound, "v1", typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.OK, "v1 v2", typeof(InvalidDataException))]
    public async Task VersionCheckRejectsBadAnswers(HttpStatusCode status, string? body, Type error)
    {
        using var temp = new TempFolder();
        var versions = new BuildVersionManager(Config, temp["loaded-build.json"]);
        // No body stands for one of 257 bytes, one over the limit.
        await Assert.ThrowsAsync(error, () => versions.CheckAsync(Answer(status, body ?? new string('v', 257))));
    }

    [Fact]
    public void LoadsGameJson()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp["game.json"], """
            { "id": "chess", "title": "Chess", "startUrl": "https://chess.example/play",
              "allowedOrigins": ["https://chess.example"], "startFullscreen": false }
            """);
        var config = GameConfig.Load(temp["game.json"]);
        Assert.Equal(("chess", "https://chess.example/play", false), (config.Id, config.StartUrl, config.StartFullscreen));
    }

    /// <summary>
    /// The first entry switches both URLs to plain http. The last two probe either side of the
    /// allowed sample interval.
    /// </summary>
    public static TheoryData<GameConfig> InvalidConfigs => new()
    {
        Config with { AllowedOrigins = ["http://torlavia.example"], StartUrl = "http://torlavia.example/dnd/" },
        Config with { StartUrl = "https://other.example/dnd/" },
        Config with { VersionUrl = "https://torlavia.example/dnd/version.txt#v" },
        Config with { SampleIntervalSeconds = 1 },
        Config with { SampleIntervalSeconds = 61 },
    };

    [Theory]
    [MemberData(nameof(InvalidConfigs))]
    public void RejectsInvalidConfigs(GameConfig config) => Assert.Throws<InvalidDataException>(config.Validate);

    [Fact]
    public async Task AssetCacheDownloadsVerifiesAndRejects()
    {
        using var temp = new TempFolder();
        var bytes = Encoding.UTF8.GetBytes("asset bytes");
        var served = bytes;
        var cache = new VerifiedAssetCache(temp["cache"], Config, StubHandler.Client(_ =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }));
        // The expected digest is uppercase hex of SHA-256, and the size is in bytes.
        var asset = new CacheAsset("https://torlavia.example/dnd/a.bin", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
        var manifest = new AssetManifest("v1", [asset]);
        Assert.Equal("downloaded-and-verified", await cache.PrepareAsync(manifest, asset));
        Assert.Equal("verified-cache-hit", await cache.PrepareAsync(manifest, asset));

        // The stub now serves bytes that differ from the forged entry's digest and length.
        // Preparing it must throw and leave only a.bin's file under the v1 folder.
        served = Encoding.UTF8.GetBytes("other bytes");
        var expected = Encoding.UTF8.GetBytes("level bytes");
        var forged = new CacheAsset("https://torlavia.example/dnd/b.bin", Convert.ToHexString(SHA256.HashData(expected)), expected.Length);
        var second = new AssetManifest("v1", [asset, forged]);
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.PrepareAsync(second, forged));
        Assert.Equal([cache.AssetPath(manifest, asset)], Directory.GetFiles(temp["cache/v1"]));

        // Validate alone rejects an asset hosted elsewhere, even with a matching hash.
        var foreign = new CacheAsset("https://other.example/a.bin", asset.Sha256, asset.SizeBytes);
        Assert.Throws<InvalidDataException>(() => cache.Validate(new AssetManifest("v1", [foreign])));
    }
}
