/*
 * Downloads assets listed in a manifest into a folder per version, named by SHA-256, and publishes
 * a file only after its length and hash match. Validate checks the game config and the manifest
 * before VerifyAsync or PrepareAsync uses them. PrepareAsync returns early when the stored file
 * already verifies. Otherwise it streams the download into a uniquely named partial file, hashing
 * as it writes, and renames the file into place. The partial file is deleted whether the download
 * succeeds or fails.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Play_Runtime;

public sealed record AssetManifest(string Version, CacheAsset[] Assets)
{
    public static AssetManifest Load(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<AssetManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Cache manifest is empty.");
    }
}
public sealed record CacheAsset(string Url, string Sha256, long SizeBytes);

public sealed class VerifiedAssetCache(string root, GameConfig config, HttpClient client)
{
    public void Validate(AssetManifest manifest)
    {
        config.Validate();
        // The version becomes a path segment, so it must start with a letter or digit and use only
        // letters, digits, '_' or '-', which excludes separators and "..".
        if (manifest.Version == null || !Regex.IsMatch(manifest.Version, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,63}$"))
            throw new InvalidDataException("Cache version must be a safe directory name (1–64 characters).");
        if (manifest.Assets is not { Length: > 0 }) throw new InvalidDataException("Manifest must list at least one immutable asset.");
        var urls = new HashSet<string>(StringComparer.Ordinal);
        // Each asset must be non-null, allowed by the config, free of a fragment, carry 64 hex
        // digits, have a size from 1 to 4294967296 bytes, and have a URL that no other asset uses.
        foreach (var asset in manifest.Assets)
            if (asset == null || !config.Allows(asset.Url) || new Uri(asset.Url).Fragment.Length != 0 ||
                asset.Sha256 == null || !Regex.IsMatch(asset.Sha256, "^[a-fA-F0-9]{64}$") ||
                asset.SizeBytes is < 1 or > 4294967296 || !urls.Add(asset.Url))
                throw new InvalidDataException("Manifest assets require unique approved HTTPS URLs, SHA-256 and exact size (up to 4 GiB).");
    }
    /// <summary>
    /// Lowercasing the hash means "AB…" and "ab…" map to the same file, for example
    /// root/v1/ab….bin.
    /// </summary>
    public string AssetPath(AssetManifest manifest, CacheAsset asset) => Path.Combine(Path.GetFullPath(root), manifest.Version, asset.Sha256.ToLowerInvariant() + ".bin");
    public async Task<bool> VerifyAsync(AssetManifest manifest, CacheAsset asset, CancellationToken token = default)
    {
        // Contains uses record value equality, so the asset must match a manifest entry in URL,
        // hash and size.
        Validate(manifest); if (!manifest.Assets.Contains(asset)) throw new InvalidDataException("Asset is not part of this manifest.");
        var path = AssetPath(manifest, asset);
        if (!File.Exists(path)) return false;
        await using var stream = File.OpenRead(path);
        // The length is compared first, so a file with the wrong size is rejected without being
        // hashed.
        return stream.Length == asset.SizeBytes && Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public async Task<string> PrepareAsync(AssetManifest manifest, CacheAsset asset, CancellationToken token = default)
    {
        Validate(manifest); if (await VerifyAsync(manifest, asset, token)) return "verified-cache-hit";
        var path = AssetPath(manifest, asset); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using var response = await client.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, token);
            // HttpClient updates RequestMessage.RequestUri when it follows a redirect, so any
            // redirect makes this comparison fail.
            if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri?.AbsoluteUri != new Uri(asset.Url).AbsoluteUri)
                throw new InvalidDataException("Asset fetch must return HTTP 200 without redirection: " + asset.Url);
            // A declared length is checked only when the server sends one; the byte count below
            // covers responses without it.
            if (response.Content.Headers.ContentLength is { } declared && declared != asset.SizeBytes)
                throw new InvalidDataException("Asset Content-Length differs from the manifest.");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    // Stops as soon as the stream passes the expected size, instead of writing an
                    // oversized body to disk.
                    total += read; if (total > asset.SizeBytes) throw new InvalidDataException("Asset exceeds manifest size.");
                    hash.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), token);
                }
                if (total != asset.SizeBytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Asset failed SHA-256 or length verification; cache entry was not published.");
                await output.FlushAsync(token);
            }
            // The rename happens only after verification, so a file at the final path always
            // finished a matching download.
            File.Move(temporary, path, overwrite: true);
            return "downloaded-and-verified";
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
