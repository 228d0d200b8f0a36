/*
 * Runs NativeInstaller.Install against an in-memory zip served by a stub HTTP client. It checks
 * the unpacked files, the install marker, the single install folder and the registry round trip
 * with validation. It also checks that rejected packages leave no install folder behind.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace PlayHub.Tests;

public class NativeInstallTests
{
    static readonly ServerGameInfo Game = new() { Id = "dnd", Title = "Dungeons" };

    /// <summary>
    /// The archive is disposed before ToArray, so its central directory is written into the stream.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// The hash and download size are computed from the real bytes, so a package passes unless a
    /// test changes them; the caller gives the install size.
    /// </summary>
    static LaunchTarget Target(byte[] package, long installSize) => new()
    {
        Id = "pc", Type = "native", Platforms = ["windows"], Architecture = "any", BuildId = "7",
        PackageUrl = "https://cdn.example/dnd.zip", PackageFormat = "zip", EntryPoint = "bin/game.exe",
        Sha256 = Convert.ToHexString(SHA256.HashData(package)), DownloadSizeBytes = package.Length,
        InstallSizeBytes = installSize
    };

    /// <summary>
    /// The stub answers every request with 200 and the given content. `temp["Games"]` serves as the
    /// games root.
    /// </summary>
    static Task<InstalledGameInfo> Install(TempFolder temp, LaunchTarget target, HttpContent content) =>
        NativeInstaller.Install(Game, target, temp["Games"], new Progress<(string, double)>(), default,
            StubHandler.Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = content }));

    [Fact]
    public async Task InstallsRegistersValidatesAndRemoves()
    {
        using var temp = new TempFolder();
        // The entries hold 3 and 5 bytes, so 8 unpacked bytes match the install size passed here.
        var package = Zip(("bin/game.exe", "exe"), ("data.txt", "level"));
        var record = await Install(temp, Target(package, 8), new ByteArrayContent(package));

        Assert.Equal("level", File.ReadAllText(Path.Combine(record.InstallPath, "data.txt")));
        Assert.True(File.Exists(Path.Combine(record.InstallPath, ".playhub-install.json")));
        // Exactly one folder exists under the target, and it is the one the record names.
        Assert.Equal([record.InstallPath], Directory.GetDirectories(temp["Games/dnd/pc"]));

        var registry = new InstalledGames(temp["installations.json"]);
        registry.AddOrUpdate(record);
        var saved = registry.Get("dnd", "pc")!;
        Assert.Equal((record.InstallPath, "7", record.InstallationId), (saved.InstallPath, saved.LocalVersion, saved.InstallationId));
        NativeInstaller.ValidateInstalled(saved);
        // A record whose InstallationId no longer matches fails validation.
        saved.InstallationId = "other";
        Assert.Throws<InvalidDataException>(() => NativeInstaller.ValidateInstalled(saved));
        registry.Remove("dnd", "pc");
        Assert.Null(registry.Get("dnd", "pc"));
    }

    /// <summary>
    /// Each case breaks one check: a hash of 64 'a' characters, a Content-Length one byte over the
    /// real size, an entry named "../x", and a declared size of 9 against 8 unpacked bytes.
    /// </summary>
    [Theory]
    [InlineData("hash")]
    [InlineData("content-length")]
    [InlineData("traversal")]
    [InlineData("unpacked-size")]
    public async Task RejectedPackagesLeaveNothingPublished(string fault)
    {
        using var temp = new TempFolder();
        var package = Zip(("bin/game.exe", "exe"), (fault == "traversal" ? "../x" : "data.txt", "level"));
        var target = Target(package, fault == "unpacked-size" ? 9 : 8);
        var content = new ByteArrayContent(package);
        if (fault == "hash") target.Sha256 = new string('a', 64);
        if (fault == "content-length") content.Headers.ContentLength = package.Length + 1;

        await Assert.ThrowsAsync<InvalidDataException>(() => Install(temp, target, content));
        Assert.Empty(Directory.GetDirectories(temp["Games/dnd/pc"]));
    }
}
