/*
 * Tests the journal that writes each session as one JSON line per entry into a file named after
 * its id. The cases cover the ended event, reading past a torn final line, refusing to delete an
 * active session or a path-like id, and the writer carrying on after one session's write fails.
 * Each test uses its own temporary folder.
 */
using System.Text;
using TaldeRen.App;

namespace TaldeRen.Tests.AppServices;

public sealed class TranscriptJournalTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid().ToString("N"));

    static TranscriptEntry Entry(string text) => new(DateTimeOffset.UtcNow, "listen", text, "译:" + text, "en", "zh", null);

    /// <summary>Completes when the journal reports the session's end marker.</summary>
    static Task<string> Ended(TranscriptJournal journal)
    {
        // Callers subscribe before Begin, so no end event is missed.
        // RunContinuationsAsynchronously keeps awaiting code off the journal's raising thread.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        journal.SessionEnded += id => ended.TrySetResult(id);
        return ended.Task;
    }

    [Fact]
    public async Task A_session_is_written_line_by_line_and_reported_when_it_ends()
    {
        await using var journal = new TranscriptJournal(folder);
        var ended = Ended(journal);
        var id = journal.Begin();
        Assert.True(journal.IsActive(id));
        Assert.True(journal.Append(id, Entry("one")));
        Assert.True(journal.Append(id, Entry("two")));
        await journal.EndAsync(id);

        Assert.Equal(id, await ended.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(journal.IsActive(id));
        // Two appends give exactly two lines in the session's .jsonl file.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, id + ".jsonl")).Length);
        Assert.Equal(["one", "two"], (await journal.ReadAsync(id)).Select(e => e.Original));
        Assert.Equal([id], journal.Sessions());
    }

    [Fact]
    public async Task A_torn_last_line_is_skipped_on_read()
    {
        await using var journal = new TranscriptJournal(folder);
        var ended = Ended(journal);
        var id = journal.Begin();
        journal.Append(id, Entry("kept"));
        await journal.EndAsync(id);
        await ended.WaitAsync(TimeSpan.FromSeconds(10));
        // Appends an unterminated JSON fragment, as a write cut off mid-line would leave it;
        // ReadAsync must still return the earlier entry.
        File.AppendAllText(Path.Combine(folder, id + ".jsonl"), "{\"Time\":\"2026-", Encoding.UTF8);

        Assert.Equal(["kept"], (await journal.ReadAsync(id)).Select(e => e.Original));
    }

    [Fact]
    public async Task An_active_session_cannot_be_deleted_until_it_ends()
    {
        await using var journal = new TranscriptJournal(folder);
        var ended = Ended(journal);
        var id = journal.Begin();
        journal.Append(id, Entry("x"));

        // Deleting an active session throws IOException; after the end event the same call
        // succeeds.
        Assert.Throws<IOException>(() => journal.Delete(id));
        await journal.EndAsync(id);
        await ended.WaitAsync(TimeSpan.FromSeconds(10));
        journal.Delete(id);
        Assert.Empty(journal.Sessions());
        // An id carrying a path step is refused with ArgumentException, not resolved against the
        // folder.
        Assert.Throws<ArgumentException>(() => journal.Delete("../" + id));
    }

    [Fact]
    public async Task A_failed_write_is_reported_and_the_drain_goes_on()
    {
        await using var journal = new TranscriptJournal(folder);
        var failures = new List<string>();
        journal.Failed += failures.Add;
        var ended = Ended(journal);
        var broken = journal.Begin();
        // A folder in the place of the session file makes its append fail.
        Directory.CreateDirectory(Path.Combine(folder, broken + ".jsonl"));
        journal.Append(broken, Entry("lost"));
        var id = journal.Begin();
        journal.Append(id, Entry("saved"));
        await journal.EndAsync(id);

        // The second session's end event arrives after the first session's write failed, so the
        // writer kept going; exactly one failure was reported.
        Assert.Equal(id, await ended.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Single(failures);
        Assert.Equal(["saved"], (await journal.ReadAsync(id)).Select(e => e.Original));
    }

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
