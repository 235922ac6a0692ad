/*
 * Writes session transcripts as one JSON file per session, with one entry per line, through a
 * bounded in-memory queue that a single background task drains. Begin creates the session id and
 * marks it active. Append queues entries without waiting, and EndAsync queues a null entry that
 * closes the session. Reads, listings and deletes go straight to the files. Every public path
 * built from an id is first checked to be a 32-hex-digit GUID.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;

namespace TaldeRen.App;

/// <summary>One completed utterance in a bilingual session transcript.</summary>
public sealed record TranscriptEntry(
    DateTimeOffset Time, string Lane, string Original, string Translation,
    string? Source, string Target, string? Speaker);

/// <summary>Durable append-only JSONL journal. The UI never waits for disk I/O.</summary>
public sealed partial class TranscriptJournal : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, bool> active = new();
    /// <summary>
    /// A null Entry is the end marker from EndAsync; FIFO order puts it after that session's
    /// earlier appends.
    /// </summary>
    private readonly Channel<(string Id, TranscriptEntry? Entry)> queue = Channel.CreateBounded<(string, TranscriptEntry?)>(
        new BoundedChannelOptions(1024) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly string directory;
    private readonly Task worker;
    public event Action<string>? Failed;
    public event Action<string>? SessionEnded;

    public TranscriptJournal(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Privovio", "Transcripts");
        // The drain task starts in the constructor and is awaited only by DisposeAsync.
        worker = Task.Run(WriteAsync);
    }

    public bool Append(string id, TranscriptEntry entry)
    {
        ValidateId(id);
        // TryWrite never waits: with 1024 items queued, or after disposal has begun, it fails and
        // the entry is dropped and reported.
        if (queue.Writer.TryWrite((id, entry))) return true;
        Failed?.Invoke("转录日志队列已满，本条未保存。请检查磁盘或导出当前字幕。");
        return false;
    }

    public string Begin()
    {
        // The "N" format gives 32 hex digits with no hyphens, the exact shape ValidateId accepts,
        // so the id names a file directly inside the directory.
        var id = Guid.NewGuid().ToString("N");
        active[id] = true;
        return id;
    }

    public async Task EndAsync(string id)
    {
        // WriteAsync waits for room instead of failing, so the end marker is not lost when the
        // queue is full.
        await queue.Writer.WriteAsync((id, null));
    }

    public bool IsActive(string id) => active.ContainsKey(id);
    public string Label(string id)
    {
        ValidateId(id);
        return File.GetCreationTime(Path.Combine(directory, id + ".jsonl")).ToString("yyyy-MM-dd HH:mm:ss");
    }

    private static void ValidateId(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid transcript ID", nameof(id));
    }

    public string[] Sessions()
    {
        if (!Directory.Exists(directory)) return [];
        // Newest first, by last write time.
        return Directory.GetFiles(directory, "*.jsonl")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .ToArray();
    }

    public async Task<IReadOnlyList<TranscriptEntry>> ReadAsync(string id)
    {
        ValidateId(id);
        var entries = new List<TranscriptEntry>();
        // A session that never got an entry has no file yet and reads as empty.
        if (!File.Exists(Path.Combine(directory, id + ".jsonl"))) return entries;
        // The share flags let the writer keep appending to the file, or let it be deleted, while
        // it is being read.
        await using var stream = new FileStream(Path.Combine(directory, id + ".jsonl"),
            FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream);
        while (await reader.ReadLineAsync() is { } line)
        {
            // Lines that fail to parse are skipped, so a torn final line still leaves the earlier
            // entries readable.
            try { if (JsonSerializer.Deserialize<TranscriptEntry>(line) is { } entry) entries.Add(entry); }
            catch (JsonException) { /* A crashed final record cannot block recovery of older lines */ }
        }
        return entries;
    }

    public void Delete(string id)
    {
        ValidateId(id);
        // An active session cannot be deleted; it must first stop being active.
        if (IsActive(id)) throw new IOException("请先停止这次会话，再删除日志。");
        File.Delete(Path.Combine(directory, id + ".jsonl"));
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer lets the drain task finish the queued items and exit, and awaiting
        // it surfaces any failure.
        queue.Writer.TryComplete();
        await worker;
    }
}
