/*
 * Synthesizes one sentence at a time over a single reused WebSocket and exposes the audio as an
 * async stream. SynthesizeAsync takes a semaphore, makes sure a connection exists and sends Speak
 * then Flush. A background receive loop reads frames, attaches PCM data to the active turn's
 * bounded channel, and completes that channel when the matching metadata message arrives. Any
 * failure, timeout or early exit by the caller tears the connection down through ResetAsync, so
 * the next call reconnects from scratch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TaldeRen.Core;

namespace TaldeRen.ASR;

/// <summary>Deepgram Flux 流式 TTS：复用同一连接，每次合成发送一句文字并依靠 Flush 生成音频。</summary>
public sealed class FluxStreamingTtsClient : IAsyncDisposable
{
    private DeepgramOptions _options;
    private Func<CancellationToken, Task<WebSocket>>? _connect;
    /// <summary>
    /// Allows only one warm-up or sentence at a time. The receive loop runs outside this semaphore
    /// and shares _active with the holder.
    /// </summary>
    private readonly SemaphoreSlim _turns = new(1);
    private WebSocket? _socket;
    private CancellationTokenSource? _connection;
    private Task? _receiver;
    private Turn? _active;
    private TaskCompletionSource? _connected;
    private bool _disposed;
    /// <summary>
    /// When connect is null, EnsureConnectedAsync builds its own ClientWebSocket with the API key
    /// header.
    /// </summary>
    public FluxStreamingTtsClient(DeepgramOptions options, Func<CancellationToken, Task<WebSocket>>? connect = null) { _options = options; _connect = connect; }
    public async Task WarmUpAsync(CancellationToken token)
    {
        await _turns.WaitAsync(token);
        try { await EnsureConnectedAsync(token); } finally { _turns.Release(); }
    }
    private async Task EnsureConnectedAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An open socket is reused only while its receive loop is still running. A finished loop
        // means the connection has failed even if the socket still reports Open.
        if (_socket?.State == WebSocketState.Open && _receiver is { IsCompleted: false })
        {
            return;
        }
        await ResetAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The clamped limit of 5–120 seconds covers both the socket handshake and the wait for the
        // server's Connected message.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 5, 120)));
        if (!_options.Voice.StartsWith("flux-", StringComparison.Ordinal))
        {
            throw new ArgumentException("流式 Flux 必须使用 flux-* 音色");
        }
        try
        {
            if (_connect is not null)
            {
                _socket = await _connect(timeout.Token);
            }
            else
            {
                var ws = new ClientWebSocket();
                _socket = ws;
                ws.Options.SetRequestHeader("Authorization", "Token " + _options.GetApiKey());
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);
                await ws.ConnectAsync(DeepgramOptions.Endpoint(_options.StreamingUrl, "v2/speak?model=" + Uri.EscapeDataString(_options.Voice) + "&encoding=linear16&sample_rate=24000"), timeout.Token);
            }
            _connection = new CancellationTokenSource();
            _connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _receiver = ReceiveAsync(_connection.Token);
            // Connecting is done only after the receive loop has seen the "Connected" message. If
            // the loop fails first, the exception it set on _connected surfaces here.
            await _connected.Task.WaitAsync(timeout.Token);
        }
        catch
        {
            await ResetAsync(); throw;
        }
    }
    /// <summary>
    /// Each message is sent as a single complete JSON text frame. This requires a connected
    /// _socket.
    /// </summary>
    private async Task SendAsync(object message, CancellationToken token) =>
        await _socket!.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, token);
    private async Task ReceiveAsync(CancellationToken token)
    {
        try
        {
            var buffer = new byte[64 * 1024];
            while (!token.IsCancellationRequested)
            {
                var length = 0; ValueWebSocketReceiveResult result;
                do
                {
                    // A message that fills the whole 64 KiB buffer without ending is rejected
                    // rather than grown. A message of exactly 64 KiB that ends in that read is
                    // accepted.
                    if (length == buffer.Length) throw new IOException("Flux 消息超过 64KiB");
                    result = await _socket!.ReceiveAsync(buffer.AsMemory(length), token);
                    if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Flux 连接已关闭");
                    length += result.Count;
                } while (!result.EndOfMessage);
                // _active is written by SynthesizeAsync on another thread, hence the volatile
                // read.
                var turn = Volatile.Read(ref _active);
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // Audio is accepted only after SpeechStarted has given the turn an id.
                    if (turn?.Id is null) throw new IOException("Flux 在 SpeechStarted 之前返回音频");
                    if (length > 0) turn.FirstPacketAt ??= Stopwatch.GetTimestamp();
                    // The limit is 60 s × 24,000 samples × 2 bytes = 2,880,000 bytes per sentence.
                    if (turn.Bytes + length > 60 * 24000 * sizeof(short)) throw new IOException("Flux 单句音频超过 60 秒");
                    turn.Bytes += length;
                    var pcm = new byte[length + (turn.PendingByte is null ? 0 : 1)]; var offset = 0;
                    if (turn.PendingByte is byte pending) { pcm[0] = pending; offset = 1; }
                    buffer.AsSpan(0, length).CopyTo(pcm.AsSpan(offset));
                    // Frames may split a 16-bit sample. An odd trailing byte is held back and
                    // placed in front of the next frame. For example, 5 bytes yield 4 aligned
                    // bytes plus one pending byte. A following 3-byte frame then becomes 4 aligned
                    // bytes with nothing pending.
                    var aligned = pcm.Length & ~1;
                    turn.PendingByte = aligned == pcm.Length ? null : pcm[^1];
                    // Audio is split into chunks of 3,840 bytes (80 ms at 48,000 bytes per
                    // second). The bounded channel makes this loop wait while the reader is slow.
                    for (var start = 0; start < aligned; start += 3840) await turn.Audio.Writer.WriteAsync(new SynthesizedAudio(pcm.AsSpan(start, Math.Min(3840, aligned - start)).ToArray(), 24000) { ReceivedTimestamp = turn.FirstPacketAt }, token);
                    continue;
                }
                if (result.MessageType != WebSocketMessageType.Text) throw new IOException("Flux 消息格式异常");
                using var document = JsonDocument.Parse(buffer.AsMemory(0, length));
                var root = document.RootElement;
                switch (root.GetProperty("type").GetString())
                {
                    case "Connected":
                        _connected?.TrySetResult(); break;
                    case "SpeechStarted":
                        if (turn is null || turn.Id is not null) throw new IOException("Flux 返回了意外的语音轮次");
                        turn.Id = root.GetProperty("speech_id").GetString() ?? throw new IOException("Flux speech_id 缺失");
                        break;
                    case "SpeechMetadata":
                        // A sentence ends only when the speech_id matches and no odd byte is left
                        // over. Completing the channel ends the caller's await foreach.
                        if (turn?.Id is null || turn.Id != root.GetProperty("speech_id").GetString() || turn.PendingByte is not null) throw new IOException("Flux 轮次或 PCM16 边界异常");
                        Volatile.Write(ref _active, null); turn.Audio.Writer.TryComplete(); break;
                    // The server reporting an error or an interruption breaks the whole
                    // connection, not just the current sentence.
                    case "Error" or "SpeechInterrupted":
                        throw new IOException("Flux 合成失败或被中断，请检查账户权限、模型及额度。");
                }
            }
        }
        catch (Exception exception)
        {
            // Cancellation passes through unchanged, and other errors are reported to waiters as a
            // generic IOException. The receiver task itself still faults with the original
            // exception.
            var fault = exception is OperationCanceledException ? exception : new IOException("Flux 流式连接中断或协议异常。");
            _connected?.TrySetException(fault); Volatile.Read(ref _active)?.Audio.Writer.TryComplete(fault); throw;
        }
    }
    private async Task ResetAsync()
    {
        // Aborting the socket unblocks a pending ReceiveAsync, so awaiting the receiver cannot
        // hang. Its exception is ignored because it has already been reported to waiters.
        _connection?.Cancel();
        _socket?.Abort();
        if (_receiver is not null) { try { await _receiver; } catch (Exception) { } }
        Volatile.Read(ref _active)?.Audio.Writer.TryComplete(new IOException("Flux 会话已结束"));
        Volatile.Write(ref _active, null);
        _socket?.Dispose();
        _connection?.Dispose();
        _socket = null;
        _connection = null;
        _receiver = null;
        _connected = null;
    }
    public async ValueTask DisposeAsync()
    {
        // Setting the flag first makes any later EnsureConnectedAsync throw
        // ObjectDisposedException.
        _disposed = true;
        await ResetAsync();
        _turns.Dispose();
    }
    /// <summary>
    /// Holds the state of one sentence: its audio channel (at most 8 chunks buffered), the server's
    /// speech id, the odd byte carried between frames, the byte total and the timestamp of the
    /// first audio.
    /// </summary>
    private sealed class Turn
    {
        public readonly Channel<SynthesizedAudio> Audio = Channel.CreateBounded<SynthesizedAudio>(new BoundedChannelOptions(8)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait
        });
        public string? Id;
        public byte? PendingByte;
        public int Bytes;
        public long? FirstPacketAt;
    }
    public async IAsyncEnumerable<SynthesizedAudio> SynthesizeAsync(string text, string? language, [EnumeratorCancellation] CancellationToken token)
    {
        DeepgramVoices.Validate(_options.Voice, language);
        // Text must contain non-whitespace and be at most 2,000 characters.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 2000) throw new ArgumentException("Flux 合成文字须为 1–2000 字符");
        await _turns.WaitAsync(token); var completed = false;
        try
        {
            await EnsureConnectedAsync(token);
            using var turnTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The clamped 10–180 s limit covers sending plus reading the whole sentence, including
            // time spent waiting on a slow consumer.
            turnTimeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(_options.StreamingTurnTimeoutSeconds, 10, 180)));
            var turn = new Turn();
            Volatile.Write(ref _active, turn);
            await SendAsync(new { type = "Speak", text }, turnTimeout.Token);
            await SendAsync(new { type = "Flush" }, turnTimeout.Token);
            await foreach (var item in turn.Audio.Reader.ReadAllAsync(turnTimeout.Token)) yield return item;
            // A turn that completes normally with no audio bytes still counts as a failure, so the
            // connection is reset.
            if (turn.Bytes == 0) throw new IOException("Flux 未返回音频");
            completed = true;
        }
        finally
        {
            // Any exit before the stream is fully read, including an early break by the caller,
            // resets the connection so the next sentence starts on a fresh socket.
            if (!completed)
            {
                await ResetAsync();
            }
            _turns.Release();
        }
    }
}
