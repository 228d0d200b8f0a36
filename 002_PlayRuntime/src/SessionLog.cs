/*
 * Appends one JSON object per line to a new file for each session, holding a UTC timestamp, an
 * event kind and a payload.
 */
using System.IO;
using System.Text.Json;

namespace Play_Runtime;

public sealed class SessionLog : IDisposable
{
    private readonly StreamWriter writer;
    public string FilePath { get; }

    public SessionLog(string directory)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(directory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        writer = new StreamWriter(FilePath) { AutoFlush = true };
    }

    public void Write(string kind, object data)
    {
        var json = JsonSerializer.Serialize(new { whenUtc = DateTime.UtcNow, kind, data });
        // The lock serialises callers on different threads so that lines never interleave.
        lock (writer) writer.WriteLine(json);
    }

    public void Dispose() => writer.Dispose();
}
