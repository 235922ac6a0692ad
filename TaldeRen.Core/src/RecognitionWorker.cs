/*
 * Runs recognition sessions in a loop. Each attempt creates a provider, connects, and streams
 * frames from the channel with the detector's speech flag, reporting queue and send latency, while
 * provider transcripts are re-raised as this worker's events. Failures retry with a fresh provider
 * after a backoff or a provider-given wait; ServiceAccessException, a completed channel or
 * cancellation ends the loop. SilenceFilter decides separately which captured frames are sent,
 * keeping pre-roll and hangover around speech.
 */
namespace TaldeRen.Core;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading.Channels;

public sealed class RecognitionWorker
{
    private IAsrProviderFactory factory;
    private IVoiceActivityDetector vad;
    private ILog log;
    private DeveloperMetrics? metrics;
    /// <summary>
    /// Stopwatch timestamp of the latest voiced frame, 0 meaning none; written by the frame loop
    /// and taken by OnFinal, hence the atomic exchanges.
    /// </summary>
    private long lastVoice;
    /// <summary>
    /// Kept across reconnects, so gaps spanning a reconnect are counted too; -1 before the first
    /// frame.
    /// </summary>
    private long lastSequence = -1;
    public RecognitionWorker(IAsrProviderFactory factory, IVoiceActivityDetector vad, ILog log, DeveloperMetrics? metrics = null)
    { this.factory = factory; this.vad = vad; this.log = log; this.metrics = metrics; }
    public event EventHandler<Transcript>? Partial;
    public event EventHandler<Transcript>? Final;
    public event EventHandler<string>? Status;
    public event EventHandler<RecognitionLatency>? Latency;

    public async Task RunAsync(ChannelReader<AudioFrame> frames, CancellationToken token)
    {
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var provider = factory.Create();
                metrics?.Count("connection_attempts");
                // A fresh session starts with no voiced frame, so its first final cannot carry a
                // timestamp from the previous connection.
                Interlocked.Exchange(ref lastVoice, 0);
                provider.Partial += OnPartial;
                provider.Final += OnFinal;
                // Handlers are detached in finally, before the provider is disposed, so a
                // discarded provider can no longer raise transcripts here.
                try
                {
                    await provider.ConnectAsync(token);
                    log.Write("ASR connected");
                    Status?.Invoke(this, "语音识别已连接");
                    await foreach (var frame in frames.ReadAllAsync(token))
                    {
                        // Drops between two queued frames mean the worker fell behind.
                        if (lastSequence >= 0 && frame.Sequence > lastSequence + 1)
                            metrics?.Count("frame_queue_dropped", frame.Sequence - lastSequence - 1);
                        // Example: last 7 and next 10 counts 10 - 7 - 1 = 2 dropped frames.
                        lastSequence = frame.Sequence;
                        var voice = vad.IsSpeech(frame);
                        if (voice) Interlocked.Exchange(ref lastVoice, frame.ReadyTimestamp);
                        var started = Stopwatch.GetTimestamp();
                        // queued is the wait from frame ready to send start; the second latency
                        // value is the send call itself.
                        var queued = Stopwatch.GetElapsedTime(frame.ReadyTimestamp, started);
                        await provider.SendAsync(frame, voice, token);
                        Latency?.Invoke(this, new(queued, Stopwatch.GetElapsedTime(started)));
                        // One successful send resets the backoff to its 250 ms first step.
                        failures = 0;
                    }
                }
                finally { provider.Partial -= OnPartial; provider.Final -= OnFinal; }
                // The channel completed, so the worker stops instead of reconnecting.
                break;
            }
            // Only cancellation of this background task is normal shutdown.
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (ServiceAccessException) { throw; }
            catch (AsrRetryException rate)
            {
                // This wait uses the provider's RetryAfter and leaves failures unchanged, so the
                // backoff does not advance.
                metrics?.Count("authorization_waits");
                log.Write("ASR authorization waiting", rate);
                Status?.Invoke(this, rate.Message);
                try { await Task.Delay(rate.RetryAfter, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            }
            catch (Exception ex)
            {
                metrics?.Count("reconnects");
                log.Write("ASR disconnected; retrying", ex);
                Status?.Invoke(this, "识别暂不可用，正在重试：" + ex.Message);
                try
                {
                    const double initialMs = 250, maximumMs = 10_000, multiplier = 2;
                    // 250 ms times 2^min(failures, 6), capped at 10 s: 250, 500, 1000, 2000, 4000,
                    // 8000, then 10000 (16000 capped); failures++ uses the old value.
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(Math.Min(maximumMs, initialMs * Math.Pow(multiplier, Math.Min(failures++, 6)))),
                        token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            }
        }
    }

    private void OnPartial(object? sender, Transcript e) => Partial?.Invoke(this, e);
    private void OnFinal(object? sender, Transcript e)
    {
        // Taking and clearing lastVoice makes each final report the last voiced frame since the
        // previous final, or null if none.
        var voice = Interlocked.Exchange(ref lastVoice, 0);
        Final?.Invoke(this, e with
        {
            FinalizedTimestamp = Stopwatch.GetTimestamp(),
            LastVoiceTimestamp = voice == 0 ? null : voice,
        });
    }
}

public sealed class SilenceFilter
{
    /// <summary>
    /// Quiet frames held as pre-roll, at most 25, flushed ahead of the next active frame.
    /// </summary>
    private readonly Queue<AudioFrame> pending = new();
    private bool enabled;
    private int tail;

    public SilenceFilter(bool enabled = true) => this.enabled = enabled;

    /// <summary>
    /// Equals SentFrames plus FilteredFrames plus frames still pending.
    /// </summary>
    public long CapturedFrames { get; private set; }
    public long SentFrames { get; private set; }
    public long FilteredFrames { get; private set; }

    public static bool IsActive(ReadOnlySpan<byte> pcm)
    {
        double energy = 0, peak = 0;
        // Samples are 16-bit little-endian scaled to [-1, 1); a trailing odd byte is ignored.
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var value = BinaryPrimitives.ReadInt16LittleEndian(pcm[i..]) / 32768.0;
            energy += value * value;
            peak = Math.Max(peak, Math.Abs(value));
        }

        var total = pcm.Length / 2;
        var rms = total == 0 ? 0 : Math.Sqrt(energy / total);
        // A lone sample of 20 gives peak 20/32768 ≈ 0.00061, so it counts as active; under two
        // bytes never does.
        return pcm.Length > 1 && (rms >= 0.00015 || peak >= 0.0006);
    }

    public IReadOnlyList<AudioFrame> Push(AudioFrame frame, bool suppress = false)
    {
        CapturedFrames++;
        if (suppress)
        {
            // The current frame and pre-roll are discarded and hangover ends, so nothing captured
            // during playback is sent later.
            FilteredFrames += pending.Count + 1;
            pending.Clear();
            tail = 0;
            return [];
        }
        if (!enabled || IsActive(frame.Pcm))
        {
            tail = 50; // Trailing frames preserve consonants and release.
            // Pre-roll comes first, keeping capture order.
            var result = pending.Append(frame).ToArray();
            pending.Clear();
            SentFrames += result.Length;
            return result;
        }
        if (tail > 0)
        {
            tail--;
            SentFrames++;
            return [frame];
        }
        pending.Enqueue(frame);
        // Bound memory even through arbitrarily long quiet periods.
        while (pending.Count > 25) { pending.Dequeue(); FilteredFrames++; }
        return [];
    }
}
