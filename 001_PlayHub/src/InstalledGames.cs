using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PlayHub;

public sealed class InstalledGameInfo
{
    public string Id { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string LocalVersion { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string? InstallationId { get; set; } = "";
}

public sealed class InstalledGames
{
    private readonly string path;

    public InstalledGames(string? filePath = null)
    {
        path = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorlaVia", "PlayHub", "installations-v2.json");
    }

    private T WithLock<T>(Func<T> operation)
    {
        // A named mutex per registry file serializes access across processes.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(path).ToUpperInvariant())));
        using var mutex = new Mutex(false, @"Local\TorlaVia.Installations." + key);
        // An abandoned mutex still gives this thread ownership, so work continues. The file is
        // left in its last fully moved state because of the atomic replace in Save.
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { }
        try { return operation(); }
        finally { mutex.ReleaseMutex(); }
    }

    private List<InstalledGameInfo> Load()
    {
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<List<InstalledGameInfo>>(File.ReadAllText(path))
               ?? throw new InvalidDataException("Invalid installation registry.");
    }

    public InstalledGameInfo? Get(string game, string target) =>
        WithLock(() => Load().SingleOrDefault(x => x.Id == game && x.TargetId == target));

    public void AddOrUpdate(InstalledGameInfo game)
    {
        WithLock(() => {
            var entries = Load();
            // There is at most one entry per (Id, TargetId) pair; Get relies on this through
            // SingleOrDefault, which throws if duplicates exist.
            entries.RemoveAll(x => x.Id == game.Id && x.TargetId == game.TargetId);
            entries.Add(game);
            Save(entries);
            return true;
        });
    }

    public void Remove(string game, string target)
    {
        WithLock(() => {
            Save(Load().Where(x => x.Id != game || x.TargetId != target).ToList());
            return true;
        });
    }

    private void Save(List<InstalledGameInfo> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temporary file and then replacing the registry means a reader never
        // sees a half-written file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(entries, new JsonSerializerOptions {
            WriteIndented = true }));
        File.Move(temporary, path, overwrite: true);
    }
}
