/*
 * Streams 20 ms audio frames to the speech service over one WebSocket and raises Partial and Final
 * events for the captions it returns. ConnectAsync must run first: it gets a temporary key, opens
 * the socket, sends the start request, then starts a receive loop and a 10 s keep-alive loop, both
 * bound to the lifetime token. SendAsync passes each frame through the silence filter, sends what
 * survives and asks for finalize when speech stops. Errors from either background loop surface on
 * the next SendAsync.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class SonioxAsrProvider : IStreamingAsrProvider, IAsyncDisposable
{
    private SonioxOptions options; private PlaybackGate? playbackGate;
    /// <summary>
    /// ClientWebSocket connects only once, so a new session needs a new provider.
    /// </summary>
    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Audio, finalize, keep-alive and the closing message come from different tasks, and a
    /// WebSocket allows one send at a time. All of them therefore go through SendMessageAsync under
    /// this lock.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1);
    private readonly SonioxTranscriptParser parser;
    private readonly SonioxSpeakerParser speakerParser;
    private readonly SilenceFilter silenceFilter;
    private Task? receiver, keepAlive;
    /// <summary>
    /// Set after any audio frame is sent and cleared after finalize, so a run of filtered silence
    /// triggers finalize only once.
    /// </summary>
    private bool sentSinceFinalize;
    /// <summary>
    /// Stopwatch timestamp of the first sent frame. It is written on the send path and read in the
    /// receive loop, hence the Interlocked calls; zero means no audio has been sent yet.
    /// </summary>
    private long firstAudioAt; private bool measuredFirstTokens;
    private SonioxLeaseProgress? progress;

    public SonioxAsrProvider(SonioxOptions options, PlaybackGate? gate = null)
    {
        this.options = options; playbackGate = gate;
        // A language of auto leaves the fallback null, so only detected languages are used.
        parser = new SonioxTranscriptParser(this.options.TargetLanguage, this.options.Language == "auto" ? null : this.options.Language);
        speakerParser = new SonioxSpeakerParser(this.options.TargetLanguage, this.options.Language == "auto" ? null : this.options.Language);
        silenceFilter = new SilenceFilter(this.options.SilenceFilterEnabled);
    }
    public event EventHandler<Transcript>? Partial;
    public event EventHandler<Transcript>? Final;

    public async Task ConnectAsync(CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        using var broker = new SonioxKeyBroker(options);
        var lease = await broker.IssueAsync("transcribe_websocket", token);
        progress = new SonioxLeaseProgress(options, lease);
        options.Metrics?.Observe("authorization", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        options.Metrics?.Count("connections", 1);
        started = Stopwatch.GetTimestamp();
        // The header must be set before connecting, because ClientWebSocket options cannot change
        // once the socket is open.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + lease.ApiKey);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try { await socket.ConnectAsync(new Uri(options.RecognitionUrl), timeout.Token); }
        catch (WebSocketException) { throw new IOException("Soniox 连接失败，请检查网络与临时授权服务。"); }
        options.Metrics?.Observe("websocket_connect", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        // The start request goes out before either loop starts, so no keep-alive can precede it.
        await SendMessageAsync(JsonSerializer.SerializeToUtf8Bytes(options.StartRequest()), WebSocketMessageType.Text, token);
        receiver = ReceiveAsync(lifetime.Token);
        keepAlive = KeepAliveAsync(lifetime.Token);
    }

    private async Task SendMessageAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, CancellationToken token)
    {
        // Each send is bounded by 10 s, the caller's token and the provider lifetime. Waiting for
        // the lock counts toward the same 10 s.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await sendLock.WaitAsync(timeout.Token);
        try { await socket.SendAsync(data, type, true, timeout.Token); }
        finally { sendLock.Release(); }
    }

    public async Task SendAsync(AudioFrame frame, bool isSpeech, CancellationToken token)
    {
        // 640 bytes is 16 000 samples/s × 0.02 s × 2 bytes for one channel.
        if (frame.Pcm.Length != AudioFrame.ByteCount) throw new ArgumentException("Soniox expects 16kHz mono PCM16 20ms frames");
        // Awaiting a finished loop rethrows its error, such as a quota ServiceAccessException. If
        // the loop ended normally, the IOException reports the closed connection.
        if (receiver is { IsCompleted: true }) { await receiver; throw new IOException("Soniox 识别连接已结束。"); }
        if (keepAlive is { IsCompleted: true }) { await keepAlive; throw new IOException("Soniox 保活连接已结束。"); }
        var framingStarted = Stopwatch.GetTimestamp();
        var filteredBefore = silenceFilter.FilteredFrames;
        // Frames the playback gate marks for suppression are flagged to the filter, which returns
        // a list of frames to send that may be empty.
        var frames = silenceFilter.Push(frame, playbackGate?.ShouldSuppress(frame.Timestamp) == true);
        options.Metrics?.Observe("vad", Stopwatch.GetElapsedTime(framingStarted).TotalMilliseconds);
        options.Metrics?.Count("captured_audio_ms", 20);
        // Each dropped frame counts as 20 ms, so three frames filtered by this push add 60.
        options.Metrics?.Count("filtered_audio_ms", (silenceFilter.FilteredFrames - filteredBefore) * 20);
        if (frames.Count == 0 && sentSinceFinalize)
        {
            // 语音之后的静音被过滤时显式 finalize 一次，让已发送的语音尽快定稿。
            await SendMessageAsync("{\"type\":\"finalize\"}"u8.ToArray(), WebSocketMessageType.Text, token);
            sentSinceFinalize = false;
        }
        foreach (var item in frames)
        {
            var sendStarted = Stopwatch.GetTimestamp();
            // Only the first sent frame sets firstAudioAt, because the exchange writes only while
            // the value is still zero.
            Interlocked.CompareExchange(ref firstAudioAt, sendStarted, 0);
            options.Metrics?.Observe("frame_ready_to_send", Stopwatch.GetElapsedTime(item.ReadyTimestamp).TotalMilliseconds);
            await SendMessageAsync(item.Pcm, WebSocketMessageType.Binary, token);
            progress?.Add(20);
            options.Metrics?.Observe("socket_send", Stopwatch.GetElapsedTime(sendStarted).TotalMilliseconds);
            options.Metrics?.Count("sent_audio_ms", 20); sentSinceFinalize = true;
        }
    }

    private async Task ReceiveAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            using var json = await SonioxProtocol.ReceiveAsync(socket, 64 * 1024, token);
            IReadOnlyList<Transcript> transcripts;
            // Errors that carry a code are reported before the loop ends. The rethrow completes
            // the receiver task, which SendAsync then surfaces.
            try { transcripts = options.EnableSpeakerDiarization ? speakerParser.Parse(json.RootElement) : parser.Parse(json.RootElement); }
            catch (ServiceAccessException denied) when (denied.ErrorCode is not null)
            {
                using var broker = new SonioxKeyBroker(options);
                await broker.ReportErrorAsync(denied.ErrorCode, "asr", token);
                throw;
            }
            foreach (var transcript in transcripts)
            {
                var startedAt = Interlocked.Read(ref firstAudioAt);
                // Latency from the first sent audio to the first emitted transcript is measured
                // once per connection.
                if (!measuredFirstTokens && startedAt != 0)
                {
                    options.Metrics?.Observe("first_audio_to_first_transcript", Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
                    measuredFirstTokens = true;
                }
                if (transcript.IsFinal) Final?.Invoke(this, transcript); else Partial?.Invoke(this, transcript);
            }
            // A finished reply ends the loop normally, which is the state DisposeAsync waits for.
            if (json.RootElement.TryGetProperty("finished", out var finished) && finished.GetBoolean()) break;
        }
    }

    private async Task KeepAliveAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // Cancelling the lifetime token ends this loop by throwing out of WaitForNextTickAsync.
        while (await timer.WaitForNextTickAsync(token))
            await SendMessageAsync("{\"type\":\"keepalive\"}"u8.ToArray(), WebSocketMessageType.Text, token);
    }

    public async ValueTask DisposeAsync()
    {
        // Only an open socket with a running receiver is drained. An empty text message is sent,
        // and the receiver gets up to 5 s to reach the finished reply; failures here are ignored.
        if (socket.State == WebSocketState.Open && receiver is not null && !receiver.IsCompleted)
        {
            using var drain = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await SendMessageAsync(ReadOnlyMemory<byte>.Empty, WebSocketMessageType.Text, drain.Token); await receiver.WaitAsync(drain.Token); }
            catch (Exception) { }
        }
        // Cancelling and aborting stop both loops even if draining timed out. Their errors are
        // then swallowed so disposal carries on.
        lifetime.Cancel(); socket.Abort();
        foreach (var task in new[] { receiver, keepAlive })
        {
            if (task is null) continue;
            try { await task; } catch (Exception) { }
        }
        socket.Dispose(); lifetime.Dispose(); sendLock.Dispose();
        // The lease progress is disposed last, once no more audio can be added to it.
        if (progress is not null) await progress.DisposeAsync();
    }
}
