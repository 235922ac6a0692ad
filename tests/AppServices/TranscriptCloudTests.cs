/*
 * Tests transcript backup against the shared local account server. Each case signs in a fresh user
 * by email code, makes a TranscriptCloud over a temporary folder, and runs sessions through a
 * TranscriptJournal whose SessionEnded event hands each ended session to CompleteAsync. Together
 * the cases cover the per-account backup switch kept on disk, a single upload followed by list,
 * read and delete, an empty session, dropping pending uploads when backup is turned off, and the
 * size limit.
 */
using TaldeRen.App;
using TaldeRen.ASR;
using TaldeRen.Tests.EndToEnd;

namespace TaldeRen.Tests.AppServices;

/// <summary>TranscriptCloud against the account service stand-in, joined to the journal as SetupTranscripts joins them.</summary>
[Collection("stand-ins")]
public sealed class TranscriptCloudTests(StandIns standIns) : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));

    async Task<(SonioxOptions Options, string Token, string UserId)> SignInAsync()
    {
        // A random user name per sign-in keeps tests that share the server from meeting each
        // other's accounts.
        var user = "u" + Guid.NewGuid().ToString("N")[..12];
        var options = standIns.Soniox(user);
        using var accounts = new UserAccountClient(options);
        await accounts.SendEmailCodeAsync(user + "@mail.test", default);
        // The code is read from the server store after SendEmailCodeAsync has finished, and the
        // true flag registers the new account.
        var login = await accounts.LoginAsync(user, "secret-pass", true, default, user + "@mail.test", standIns.Store.LastCode(user + "@mail.test"));
        return (options, login.AccessToken, login.User.Id);
    }

    /// <summary>A cloud of a newly signed-in user with backup on; its status messages go into statuses.</summary>
    async Task<TranscriptCloud> EnabledCloudAsync(List<string> statuses)
    {
        var (options, token, userId) = await SignInAsync();
        var cloud = new TranscriptCloud(folder);
        cloud.Status += statuses.Add;
        cloud.SetAccount(options, token, userId);
        cloud.SetEnabled(true);
        return cloud;
    }

    /// <summary>Runs one session through the journal; its end hands it to CompleteAsync, whose task is returned.</summary>
    async Task<string> SessionAsync(TranscriptJournal journal, TranscriptCloud cloud, Action<string>? beforeEnd = null)
    {
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // journal's event raise. The result is CompleteAsync's own task, so the test can await the
        // upload itself.
        var completed = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
        journal.SessionEnded += id => completed.TrySetResult(cloud.CompleteAsync(journal, id));
        var session = journal.Begin();
        cloud.Track(session);
        journal.Append(session, new TranscriptEntry(DateTimeOffset.UtcNow, "listen", "hello", "你好", "en", "zh", null));
        journal.Append(session, new TranscriptEntry(DateTimeOffset.UtcNow, "listen", "bye", "再见", "en", "zh", "1"));
        // Runs after both entries are appended but before the session ends. One test uses it to
        // turn backup off at that point.
        beforeEnd?.Invoke(session);
        await journal.EndAsync(session);
        // The outer await waits at most 10 s for the end event; the inner await waits for
        // CompleteAsync to finish.
        await await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return session;
    }

    [Fact]
    public async Task The_backup_switch_is_kept_per_account_across_restarts()
    {
        var (options, token, userId) = await SignInAsync();
        using var cloud = new TranscriptCloud(folder);
        // Enabling before any account is set throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => cloud.SetEnabled(true));
        cloud.SetAccount(options, token, userId);
        // An account seen for the first time starts with backup off.
        Assert.False(cloud.Enabled);
        cloud.SetEnabled(true);

        // A second instance over the same folder sees the switch, while a different user id sees
        // it off. After the first instance turns it off, SetAccount reads off again, so the value
        // is read from the folder on each SetAccount.
        using var restarted = new TranscriptCloud(folder);
        restarted.SetAccount(options, token, userId);
        Assert.True(restarted.Enabled);
        restarted.SetAccount(options, token, userId + "-other");
        Assert.False(restarted.Enabled);
        cloud.SetEnabled(false);
        restarted.SetAccount(options, token, userId);
        Assert.False(restarted.Enabled);
    }

    [Fact]
    public async Task A_tracked_session_is_uploaded_once_then_listed_read_and_deleted()
    {
        var statuses = new List<string>();
        using var cloud = await EnabledCloudAsync(statuses);
        await using var journal = new TranscriptJournal(Path.Combine(folder, "journal"));

        var session = await SessionAsync(journal, cloud);

        // Exactly one status message arrives, the success message.
        Assert.Equal(["云同步完成"], statuses);
        var item = Assert.Single(await cloud.ListAsync());
        // The device name is a fixed value, and the count of 2 matches the two appended entries.
        Assert.Equal((session, "Privovio PC", 2), (item.Id, item.Device, item.EntryCount));
        var copy = await cloud.ReadAsync(session);
        Assert.Equal(["hello", "bye"], copy!.Entries.Select(e => e.Original));
        Assert.Equal("1", copy.Entries[1].Speaker);
        await cloud.DeleteAsync(session);
        Assert.Empty(await cloud.ListAsync());
        // Reading a deleted copy throws IOException rather than returning null.
        await Assert.ThrowsAsync<IOException>(() => cloud.ReadAsync(session));
        // The pending record was used up by the first completion.
        await cloud.CompleteAsync(journal, session);
        Assert.Empty(await cloud.ListAsync());
    }

    [Fact]
    public async Task A_tracked_session_that_got_no_caption_sends_nothing_and_reports_no_failure()
    {
        var statuses = new List<string>();
        using var cloud = await EnabledCloudAsync(statuses);
        await using var journal = new TranscriptJournal(Path.Combine(folder, "journal"));
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        journal.SessionEnded += id => ended.TrySetResult(id);
        var session = journal.Begin();
        cloud.Track(session);
        await journal.EndAsync(session);

        // A tracked session ended with no entries is passed to CompleteAsync directly.
        await cloud.CompleteAsync(journal, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.DoesNotContain("云同步失败，本机日志已保留；请手动重试。", statuses);
        Assert.Empty(await cloud.ListAsync());
    }

    [Fact]
    public async Task Turning_backup_off_drops_pending_uploads_and_a_copy_over_2_MB_is_refused()
    {
        using var cloud = await EnabledCloudAsync([]);
        await using var journal = new TranscriptJournal(Path.Combine(folder, "journal"));

        // Backup is turned off between the appends and the end, so the tracked session's upload is
        // dropped.
        var session = await SessionAsync(journal, cloud, _ => cloud.SetEnabled(false));

        Assert.Empty(await cloud.ListAsync());
        // The original text alone is 2 MiB, so the serialized copy is over the limit whatever the
        // other fields hold.
        var large = new TranscriptEntry(DateTimeOffset.UtcNow, "speak", new string('a', 2 * 1024 * 1024), "", "en", "zh", null);
        await Assert.ThrowsAsync<IOException>(() => cloud.UploadAsync(session, [large]));
        // A direct UploadAsync of the real entries still succeeds after backup was turned off; the
        // switch governs only tracked sessions.
        await cloud.UploadAsync(session, await journal.ReadAsync(session));
        Assert.Single(await cloud.ListAsync());
    }

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
