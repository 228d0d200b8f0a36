/*
 * Downloads a game package, checks it against catalog size and SHA-256, unpacks it into a private
 * staging folder and publishes it by renaming that folder. Install validates ids, holds an
 * exclusive lock file in the target directory, streams the download into a delete-on-close temp
 * file while hashing, calls Extract, and writes an ownership marker before the move. Extract
 * checks every entry's name, duplicates, link attributes and summed size before writing anything,
 * then recounts real bytes while copying. ValidateInstalled later compares that marker with a
 * stored record, and RejectReparseAncestors guards both paths against links.
 */
namespace PlayHub;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/*
 * Staged, size/hash verified installer.
 
*/
public static class NativeInstaller
{
    public static async Task<InstalledGameInfo> Install(
        ServerGameInfo game, LaunchTarget target, string parent,
        IProgress<(string Stage, double Fraction)> progress,
        CancellationToken token, HttpClient? downloadClient = null)
    {
        CatalogPolicy.Identifier(game.Id);
        CatalogPolicy.Identifier(target.Id);
        target.ValidateNative();
        // One fresh id names the staging folder, the final folder and the temp zip, so concurrent
        // or retried installs do not collide.
        var installationId = Guid.NewGuid().ToString("N");
        var targetDirectory = Path.GetFullPath(Path.Combine(parent, game.Id, target.Id));
        Directory.CreateDirectory(targetDirectory);
        RejectReparseAncestors(targetDirectory);
        // FileShare.None makes a second install of the same game and target fail to open this file
        // until this method returns.
        using var gameLock = new FileStream(Path.Combine(targetDirectory, ".install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var staging = CatalogPolicy.ContainedPath(targetDirectory, ".staging-" + installationId);
        // The final folder name is the first 16 characters of the expected hash, then the run id,
        // so builds sit side by side.
        var installDir = CatalogPolicy.ContainedPath(targetDirectory, target.Sha256[..16] + "-" + installationId);
        Directory.CreateDirectory(staging);
        try
        {
            var packagePath = Path.Combine(
                Path.GetTempPath(),
                "playhub-" + installationId + ".zip");
            // DeleteOnClose removes the downloaded zip when the stream is disposed, whether the
            // install succeeds or throws.
            await using var package = new FileStream(
                packagePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                128 * 1024,
                FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            // A client is created and disposed here only when the caller passes none; redirects
            // are off and the HttpClient timeout is disabled because the linked token below limits
            // time.
            using var ownedClient = downloadClient is null
                ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan }
                : null;
            var client = downloadClient ?? ownedClient!;
            using var networkLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            networkLifetime.CancelAfter(TimeSpan.FromSeconds(60));
            using var response = await client.GetAsync(
                target.PackageUrl, HttpCompletionOption.ResponseHeadersRead, networkLifetime.Token);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is allowed; the loop below still enforces the exact size.
            if (response.Content.Headers.ContentLength is { } contentLength
                && contentLength != target.DownloadSizeBytes)
            {
                throw new InvalidDataException("Package download size does not match the catalog.");
            }
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long downloaded = 0;
            var buffer = new byte[128 * 1024];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, networkLifetime.Token);
                if (read == 0)
                {
                    break;
                }
                // The 60-second deadline is pushed back after each chunk, so only a stalled
                // transfer is cancelled, not a long one.
                networkLifetime.CancelAfter(TimeSpan.FromSeconds(60));
                downloaded = checked(downloaded + read);
                // Stops as soon as the body runs past the catalog size, before the extra bytes are
                // written.
                if (downloaded > target.DownloadSizeBytes)
                {
                    throw new InvalidDataException("Package exceeds catalog size.");
                }
                hash.AppendData(buffer, 0, read);
                await package.WriteAsync(buffer.AsMemory(0, read), token);
                // Example: 30 MB of a 120 MB package reports 0.25.
                progress.Report(("Downloading", (double)downloaded / target.DownloadSizeBytes));
            }
            if (downloaded != target.DownloadSizeBytes
                || !Convert.ToHexString(hash.GetHashAndReset())
                .Equals(target.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Package failed size or SHA-256 verification.");
            }
            package.Position = 0;
            await Extract(package, staging, target.InstallSizeBytes, progress, token);
            if (!File.Exists(
                CatalogPolicy.ContainedPath(staging, target.EntryPoint)))
            {
                throw new InvalidDataException("Package entry point is missing.");
            }
            var record = new InstalledGameInfo
            {
                Id = game.Id,
                TargetId = target.Id,
                EntryPoint = target.EntryPoint,
                InstallPath = installDir,
                LocalVersion = target.BuildId,
                InstallationId = installationId
            };
            // The marker records the final path and installation id while still in staging, so the
            // same move publishes it with the files.
            File.WriteAllText(
                Path.Combine(staging, ".playhub-install.json"),
                JsonSerializer.Serialize(record));
            // Publishing is a single directory rename; until this line nothing sits under
            // installDir.
            Directory.Move(staging, installDir);
            return record;
        }
        finally
        {
            // Published directories remain; only unpublished work is removed.
            if (Directory.Exists(staging))
            {
                // Runs on failure and cancellation; after a successful move staging no longer
                // exists, so nothing is deleted.
                Directory.Delete(staging, true);
            }
        }
    }

    /// <summary>
    /// The first pass validates all entries and totals their declared sizes without writing; the
    /// second copies them and counts real bytes against those declarations.
    /// </summary>
    public static async Task Extract(
        Stream package, string root, long expectedSize,
        IProgress<(string Stage, double Fraction)> progress,
        CancellationToken token)
    {
        using var zip = new ZipArchive(package, ZipArchiveMode.Read,
            leaveOpen: true);
        if (zip.Entries.Count > 100_000)
        {
            throw new InvalidDataException(
                "Package has too many entries.");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var entry in zip.Entries)
        {
            var relative = entry.FullName.TrimEnd('/');
            CatalogPolicy.RelativePath(relative);
            // Names compare case-insensitively with backslashes turned into slashes, so "A/b" and
            // "a\B" count as duplicates.
            if (!names.Add(relative.Replace('\\', '/')))
            {
                throw new InvalidDataException("Duplicate package entry.");
            }
            // The high 16 bits hold Unix mode, where 0xA000 marks a symlink; the low bits hold the
            // Windows attributes, where ReparsePoint marks a link.
            var unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (unixMode == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Package links are prohibited.");
            }
            // Example: entries of 10 and 5 bytes total 15, which must equal expectedSize exactly;
            // checked turns an overflowing sum into an exception.
            totalBytes = checked(totalBytes + entry.Length);
        }
        if (totalBytes != expectedSize)
        {
            throw new InvalidDataException(
                "Unpacked size does not match the catalog.");
        }
        long extracted = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var destinationPath = CatalogPolicy.ContainedPath(
                root, entry.FullName.TrimEnd('/'));
            // A trailing slash marks a directory entry, which only creates the folder.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await using var input = entry.Open();
            // CreateNew throws if the file already exists, so no entry writes over another file in
            // staging.
            await using var output = new FileStream(
                destinationPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None,
                128 * 1024, useAsync: true);
            var buffer = new byte[128 * 1024];
            long entryBytes = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                entryBytes = checked(entryBytes + read);
                extracted = checked(extracted + read);
                // Declared lengths are not relied on alone; actual bytes are counted per entry and
                // in total while copying.
                if (entryBytes > entry.Length || extracted > expectedSize)
                {
                    throw new InvalidDataException(
                        "Package expanded beyond declared size.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress.Report(("Installing",
                    (double)extracted / expectedSize));
            }
            // A short stream is rejected too, so each file ends with exactly its declared length.
            if (entryBytes != entry.Length)
            {
                throw new InvalidDataException("Truncated package entry.");
            }
        }
    }

    public static void RejectReparseAncestors(string path)
    {
        // The path itself is checked, then every parent up to the root.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Game installation paths cannot contain links or junctions.");
            }
        }
    }

    /*
     * Exact owner validation prevents a stale local inventory entry from
     * launching a same-named executable in an unrelated directory.
     
    */
    public static void ValidateInstalled(InstalledGameInfo record)
    {
        RejectReparseAncestors(record.InstallPath);
        // A JSON null marker becomes an InvalidDataException.
        var marker = JsonSerializer.Deserialize<InstalledGameInfo>(File.ReadAllText(
            Path.Combine(record.InstallPath, ".playhub-install.json"))) ?? throw new InvalidDataException("Missing installation ownership marker.");
        // Id, target, installation id, full install path (case-insensitive) and entry point must
        // all equal the record.
        if (marker.Id != record.Id || marker.TargetId != record.TargetId
            || marker.InstallationId != record.InstallationId
            || !Path.GetFullPath(marker.InstallPath).Equals(
                Path.GetFullPath(record.InstallPath),
                StringComparison.OrdinalIgnoreCase)
            || marker.EntryPoint != record.EntryPoint)
        {
            throw new InvalidDataException("Installation ownership marker does not match.");
        }
        // ContainedPath keeps the entry point inside the install folder.
        if (!File.Exists(CatalogPolicy.ContainedPath(
            record.InstallPath, record.EntryPoint)))
        {
            throw new FileNotFoundException("Game executable is missing.");
        }
    }
}
