/*
 * Keeps a per-account switch for cloud backup and uploads each finished journal session once to a
 * broker endpoint over HTTP with a bearer token; it also lists, reads and deletes stored copies.
 * SetAccount derives a scope for the signed-in user and reads that scope's on/off marker file.
 * Track records a session together with the current identity and cancellation token, and
 * CompleteAsync later uploads it under that snapshot. Signing in, switching account or turning
 * backup off cancels the shared lifetime token and clears pending sessions, so work queued under
 * the old state is dropped. All requests pass through SendAsync, which throws IOException on any
 * non-success status.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaldeRen.ASR;

namespace TaldeRen.App;

/// <summary>Optional account-scoped transcript backup. Local JSONL remains complete.</summary>
public sealed class TranscriptCloud : IDisposable
{
    /// <summary>
    /// Null when no account is set, and every account-bound call then throws
    /// InvalidOperationException.
    /// </summary>
    private Identity? identity;
    /// <summary>
    /// Shared by every request and queued upload; it is replaced, never reset, so tokens already
    /// handed out stay cancelled.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Maps a session id to the identity and token captured at Track time, so a later upload cannot
    /// run under a different account.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Identity Owner, CancellationToken Token)> pending = new();
    /// <summary>
    /// Admits one upload at a time; the rest wait on it.
    /// </summary>
    private readonly SemaphoreSlim uploadGate = new(1);
    /// <summary>
    /// Counts uploads that are waiting or running, capped at 8 in CompleteAsync.
    /// </summary>
    private int uploads;
    private readonly HttpClient http;
    private readonly string preferences;
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    public bool Enabled { get; private set; }
    /// <summary>Changes on every login or account switch so stale operations cannot cross scopes.</summary>
    public long AccountRevision { get; private set; }
    public bool Authenticated => identity is not null;
    public event Action<string>? Status;

    public TranscriptCloud(string? preferences = null, HttpMessageHandler? handler = null)
    {
        this.preferences = preferences ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Privovio", "TranscriptSync");
        // With redirects off, a 3xx reply is not followed with the bearer token and instead fails
        // the success check in SendAsync.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 3 * 1024 * 1024
        };
    }

    public void SetAccount(SonioxOptions? options, string? token, string? userId)
    {
        // Incremented on sign-out as well, since it runs before the argument checks.
        AccountRevision++;
        // Cancel before Dispose so holders of the old token see cancellation; replacing the source
        // then gives later calls a live token.
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new();
        pending.Clear();
        identity = null;
        Enabled = false;
        if (options is null || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId)) return;
        // The scope is the uppercase hex SHA-256 of the broker base URI, a newline and the user
        // id, so the same user id on another broker gets a separate marker file.
        var scope = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(options.BrokerEndpoint("").AbsoluteUri + "\n" + userId)));
        identity = new Identity(options, token, scope);
        // Backup stays on across restarts only if this scope's marker file exists.
        Enabled = File.Exists(Path.Combine(preferences, scope + ".enabled"));
    }

    public void SetEnabled(bool enabled)
    {
        var owner = identity ?? throw new InvalidOperationException("请先登录账户");
        Directory.CreateDirectory(preferences);
        var marker = Path.Combine(preferences, owner.Scope + ".enabled");
        // The marker's existence is what SetAccount reads back; its text is never read.
        if (enabled) File.WriteAllText(marker, "enabled"); else File.Delete(marker);
        Enabled = enabled;
        // Only turning backup off cancels queued work; turning it on leaves earlier tokens alone.
        if (!enabled)
        {
            lifetime.Cancel();
            lifetime.Dispose();
            lifetime = new();
            pending.Clear();
        }
    }

    /// Disabling abandons not-yet-started uploads without losing local JSONL.
    public void Track(string id)
    {
        // Does nothing while backup is off or nobody is signed in, so CompleteAsync later finds no
        // entry and returns.
        if (!Enabled || identity is not { } owner) return;
        pending[id] = (owner, lifetime.Token);
    }

    public async Task CompleteAsync(TranscriptJournal journal, string id)
    {
        // TryRemove makes each Track produce at most one upload, and a cleared or cancelled entry
        // is skipped quietly.
        if (!pending.TryRemove(id, out var item) || item.Token.IsCancellationRequested) return;
        // With 8 uploads in flight the ninth raises the count to 9, undoes it at once and reports
        // a full queue instead of waiting.
        if (Interlocked.Increment(ref uploads) > 8)
        {
            Interlocked.Decrement(ref uploads);
            Status?.Invoke("云同步队列已满，本机日志已保留；请手动重试。");
            return;
        }
        try
        {
            // If cancelled while waiting, the gate was never taken, so the inner finally that
            // releases it is not reached.
            await uploadGate.WaitAsync(item.Token);
            try
            {
                var entries = await journal.ReadAsync(id);
                // The cloud copy's start time is the first entry's time, and a session with no
                // entries sends nothing.
                if (entries.Count > 0) await SendAsync(item.Owner, HttpMethod.Post, id,
                    new CloudTranscript(id, "Privovio PC", entries[0].Time, entries), item.Token);
            }
            finally { uploadGate.Release(); }
            Status?.Invoke("云同步完成");
        }
        catch (OperationCanceledException)
        {
            // Disabled before the queue token was observed: the JSONL remains local and complete.
        }
        catch (Exception)
        {
            // Do not place entries, account names, or hostnames in broad telemetry.
            Status?.Invoke("云同步失败，本机日志已保留；请手动重试。");
        }
        finally { Interlocked.Decrement(ref uploads); }
    }

    private async Task<JsonElement> SendAsync(Identity owner, HttpMethod method, string? id, CloudTranscript? document, CancellationToken token)
    {
        // A null id targets the collection (v1/transcripts); otherwise it targets
        // v1/transcripts/{id}.
        using var request = new HttpRequestMessage(method, owner.Options.BrokerEndpoint("v1/transcripts" + (id is null ? "" : "/" + id)));
        request.Headers.Authorization = new("Bearer", owner.Token);
        if (document is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(document, json);
            // The limit is checked on the serialized UTF-8 bytes before sending (2 × 1024 × 1024 =
            // 2,097,152).
            if (bytes.Length > 2 * 1024 * 1024) throw new IOException("单次转录超过云端 2 MB 上限，请导出本机日志。");
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new("application/json");
        }
        using var response = await http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode) throw new IOException($"云同步请求失败（HTTP {(int)response.StatusCode}），本机记录不受影响。");
        return await response.Content.ReadFromJsonAsync<JsonElement>(json, token);
    }

    public async Task UploadAsync(string id, IReadOnlyList<TranscriptEntry> entries)
    {
        // Unlike CompleteAsync, this path does not check Enabled or the pending table.
        if (identity is not { } owner) throw new InvalidOperationException("请先登录账户");
        if (entries.Count == 0) return;
        await SendAsync(owner, HttpMethod.Post, id,
            new CloudTranscript(id, "Privovio PC", entries[0].Time, entries), lifetime.Token);
    }

    public async Task<IReadOnlyList<CloudTranscriptSummary>> ListAsync()
    {
        var data = await SendAsync(identity ?? throw new InvalidOperationException("请先登录账户"), HttpMethod.Get, null, null, lifetime.Token);
        // The list reply must hold an "items" property; GetProperty throws if it is absent.
        return JsonSerializer.Deserialize<CloudTranscriptSummary[]>(data.GetProperty("items"), json) ?? [];
    }

    public async Task<CloudTranscript?> ReadAsync(string id)
    {
        var data = await SendAsync(identity ?? throw new InvalidOperationException("请先登录账户"), HttpMethod.Get, id, null, lifetime.Token);
        return JsonSerializer.Deserialize<CloudTranscript>(data, json);
    }

    public async Task DeleteAsync(string id) =>
        await SendAsync(identity ?? throw new InvalidOperationException("请先登录账户"), HttpMethod.Delete, id, null, lifetime.Token);

    private sealed record Identity(SonioxOptions Options, string Token, string Scope);

    /// <summary>
    /// Cancelling first lets queued uploads stop before the client is disposed.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        http.Dispose();
        lifetime.Dispose();
    }
}
