/*
 * The journal's single drain task. It reads the queue in order, appends each entry as one JSON line
 * to <id>.jsonl in the journal folder, and on a session's null end marker marks it inactive and
 * raises SessionEnded. A failed item raises Failed and the drain goes on with the next one; it ends
 * when DisposeAsync completes the queue.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TaldeRen.App;

public sealed partial class TranscriptJournal
{
    private async Task WriteAsync()
    {
        await foreach (var (id, entry) in queue.Reader.ReadAllAsync())
        {
            try
            {
                if (entry is null)
                {
                    active.TryRemove(id, out _);
                    SessionEnded?.Invoke(id);
                    continue;
                }
                Directory.CreateDirectory(directory);
                // Opened per line with read and delete sharing, so ReadAsync and Delete work while a
                // session is being written.
                await using var stream = new FileStream(Path.Combine(directory, id + ".jsonl"),
                    FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry) + "\n"));
            }
            catch (Exception exception)
            {
                Failed?.Invoke("转录日志写入失败，本条未保存：" + exception.Message);
            }
        }
    }
}
