/*
 * Downloads a background video over HTTPS into a cache under local application data and returns
 * the local file path. Each URL gets a JSON metadata file named by the SHA-256 of the URL,
 * recording the content hash, length, ETag and Last-Modified. Video files are named by the SHA-256
 * of their bytes, so identical content from different URLs shares one file. A valid earlier entry
 * turns the request into a conditional GET, and a 304 answer reuses the cached file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PlayHub;

internal static class BackgroundVideoCache
{
    public static async Task<string> Fetch(Uri url, CancellationToken token)
    {
        // The linked source adds a two-minute overall limit on top of the caller's token; it also
        // bounds the body download, which HttpClient.Timeout does not cover once headers are read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        token = timeout.Token;
        CatalogPolicy.AbsoluteHttps(url.AbsoluteUri);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorlaVia", "PlayHub", "Backgrounds");
        Directory.CreateDirectory(root);
        // Uppercase hex digest of the URL, 64 characters, keys the metadata file.
        var urlHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url.AbsoluteUri)));
        var metadataPath = Path.Combine(root, urlHash + ".json");
        CacheEntry? previous = null;
        if (File.Exists(metadataPath))
        {
            try { previous = JsonSerializer.Deserialize<CacheEntry>(await File.ReadAllTextAsync(metadataPath, token)); }
            catch (JsonException) { /* Treat a corrupt metadata file as a cache miss. */ }
        }
        if (previous is not null)
        {
            string previousPath(string h) => Path.Combine(root, h + ".mp4");
            // The earlier entry is dropped unless its hash is exactly 64 uppercase hex characters,
            // so the stored value only forms a file name inside root, and the video file exists
            // with the recorded length.
            if (!Regex.IsMatch(previous.Hash, "^[A-F0-9]{64}$") || !File.Exists(previousPath(previous.Hash))
                || new FileInfo(previousPath(previous.Hash)).Length != previous.Length)
                previous = null;
        }
        // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode below.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseDefaultCredentials = false }) { Timeout = TimeSpan.FromMinutes(2) };
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache asks caches along the way to revalidate, while the validators added next let
        // the server answer 304.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (previous is not null)
        {
            if (EntityTagHeaderValue.TryParse(previous.ETag, out var tag)) request.Headers.IfNoneMatch.Add(tag);
            request.Headers.IfModifiedSince = previous.LastModified;
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A 304 without a usable earlier entry falls through to EnsureSuccessStatusCode and
        // throws.
        if (response.StatusCode == HttpStatusCode.NotModified && previous is not null) return Path.Combine(root, previous.Hash + ".mp4");
        response.EnsureSuccessStatusCode();
        // Declared lengths over 256 MiB are refused early; the loop enforces the same cap when the
        // header is missing or wrong.
        if (response.Content.Headers.ContentLength is > 256L * 1024 * 1024) throw new InvalidDataException("Background video exceeds 256 MiB.");

        // Random names keep concurrent downloads of the same URL from sharing a partial file, and
        // CreateNew throws rather than overwrite one.
        var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".partial");
        var temporaryIndex = metadataPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long size = 0;
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            {
                var buffer = new byte[128 * 1024];
                int count;
                while ((count = await input.ReadAsync(buffer, token)) != 0) {
                    size += count;
                    if (size > 256L * 1024 * 1024) throw new InvalidDataException("Background video exceeds 256 MiB.");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                }
            }
            // Empty bodies and bodies whose size differs from Content-Length are rejected; for
            // example 1000 bytes read against a header of 1200 throws.
            if (size == 0 || (response.Content.Headers.ContentLength is { } expected && size != expected))
                throw new InvalidDataException("Incomplete background video.");
            var digest = Convert.ToHexString(hash.GetHashAndReset());
            string path(string h) => Path.Combine(root, h + ".mp4");
            var destination = path(digest);
            // If identical content is already stored, Move fails; when that file has the same size
            // it is kept and the partial deleted, otherwise the IOException propagates.
            try { File.Move(temporary, destination); }
            catch (IOException) when (File.Exists(destination) && new FileInfo(destination).Length == size) { File.Delete(temporary); }
            var entry = new CacheEntry(digest, size, response.Headers.ETag?.ToString(), response.Content.Headers.LastModified);
            // Metadata is written only after the video is in place and is swapped in by rename, so
            // an interrupted run leaves the previous index file as it was.
            await File.WriteAllTextAsync(temporaryIndex, JsonSerializer.Serialize(entry), token);
            File.Move(temporaryIndex, metadataPath, true);
            return destination;
        } finally {
            // Removes leftovers after any failure; after a successful move the partial file no
            // longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (File.Exists(temporaryIndex)) File.Delete(temporaryIndex);
        }
    }
    sealed record CacheEntry(string Hash, long Length, string? ETag, DateTimeOffset? LastModified);
}
