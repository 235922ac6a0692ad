/*
 * Opens a WASAPI microphone or loopback endpoint, queues each recorded buffer, and passes it to
 * AudioProcessor, which downmixes to mono and resamples to 16 kHz, 16-bit frames of 320 samples.
 * RunAsync repeats CaptureOnce and waits one second before each reopen, whether the last session
 * failed or the default device changed. CaptureOnce polls its packet queue and adds 20 ms silence
 * ticks when data stops. It also watches for recording stops and default-endpoint changes. Each
 * session builds its own AudioProcessor, because that processor's buffer is tied to the device's
 * format.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading.Channels;
using TaldeRen.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TaldeRen.Audio;

public sealed class AudioCaptureService(ILog log, DeveloperMetrics? metrics = null,
    int lookaheadMilliseconds = 100, Action<AudioFrame>? frameObserved = null)
{
    public static AudioDevice DefaultDevice(CaptureKind kind)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(Flow(kind), Role.Multimedia);
        return new(device.ID, device.FriendlyName);
    }

    public static IReadOnlyList<AudioDevice> Enumerate(CaptureKind kind)
    {
        using var enumerator = new MMDeviceEnumerator();
        // This null-Id entry means "follow the system default"; CaptureOnce treats a null id that
        // way.
        var devices = new List<AudioDevice> { new(null, "系统默认设备（自动跟随）") };
        foreach (var device in enumerator.EnumerateAudioEndPoints(Flow(kind), DeviceState.Active))
            using (device) devices.Add(new(device.ID, device.FriendlyName));
        return devices;
    }

    static DataFlow Flow(CaptureKind kind) => kind == CaptureKind.SystemOutput ? DataFlow.Render : DataFlow.Capture;

    public async Task RunAsync(CaptureKind kind, string? deviceId, ChannelWriter<AudioFrame> output, CancellationToken token)
    {
        // The finally completes the output channel on every exit path, so readers see the stream
        // end.
        try
        {
            while (!token.IsCancellationRequested)
            {
                try { await CaptureOnce(kind, deviceId, output, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception ex) { log.Write("Audio device failed; reopening in 1 second", ex); }
                // This delay also follows a normal return after a default-device switch. If
                // cancellation hits the delay, the outer catch ends the loop.
                await Task.Delay(1000, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { output.TryComplete(); }
    }

    async Task CaptureOnce(CaptureKind kind, string? id, ChannelWriter<AudioFrame> output, CancellationToken token)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = id is null
            ? enumerator.GetDefaultAudioEndpoint(Flow(kind), Role.Multimedia)
            : enumerator.GetDevice(id);
        using var capture = kind == CaptureKind.SystemOutput ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
        var raw = AudioQueue.Create<CapturePacket>(32);
        var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Copies the recorded bytes into a new array so each packet owns its data after the
        // callback; empty callbacks are skipped.
        capture.DataAvailable += (_, e) => { if (e.BytesRecorded > 0) raw.Writer.TryWrite(new(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray())); };
        capture.RecordingStopped += (_, e) => stopped.TrySetResult(e.Exception);
        var processor = new AudioProcessor(capture.WaveFormat, metrics, lookaheadMilliseconds);
        capture.StartRecording();
        log.Write($"Capturing {kind}: {device.FriendlyName}, {capture.WaveFormat}");
        var idle = Stopwatch.StartNew();
        // Zeroed bytes are silence in the device format; e.g. 48 kHz stereo float gives 384000 /
        // 50 = 7680 bytes.
        byte[] tick = new byte[capture.WaveFormat.AverageBytesPerSecond / 50];   // 20 ms 实时节奏

        try
        {
            while (!token.IsCancellationRequested)
            {
                if (raw.Reader.TryRead(out var packet))
                {
                    metrics?.Observe("capture_callback_to_processor", Stopwatch.GetElapsedTime(packet.CapturedAt).TotalMilliseconds);
                    idle.Restart();
                    foreach (var frame in processor.Push(packet.Pcm)) { frameObserved?.Invoke(frame); output.TryWrite(frame); }
                    continue;   // 有数据就空转读尽，保持端到端延迟最小
                }

                // After 100 ms with no packet, each pass pushes one silence tick, and the 20 ms
                // delay below paces these ticks in real time.
                var silent = idle.ElapsedMilliseconds >= 100;
                if (silent) foreach (var frame in processor.Push(tick)) { frameObserved?.Invoke(frame); output.TryWrite(frame); }

                // A stop without an exception becomes an IOException; either way RunAsync logs the
                // error and reopens the device.
                if (stopped.Task.IsCompleted) throw await stopped.Task ?? new IOException("Capture stopped");
                if (id is null)
                {
                    using var current = enumerator.GetDefaultAudioEndpoint(Flow(kind), Role.Multimedia);
                    if (current.ID != device.ID) { log.Write("Default device changed; switching"); break; }   // 跟系统设置，不等旧设备"失败"
                }
                await Task.Delay(silent ? 20 : 10, token);
            }
        }
        finally
        {
            // Waits up to three seconds for RecordingStopped before closing the packet queue. The
            // using declarations then dispose capture, device and enumerator.
            capture.StopRecording();
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(3));
            raw.Writer.TryComplete();
        }
    }
}

/// <summary>
/// The buffer feeds float conversion, then Downmix, then a resample to 48 kHz only when needed,
/// then a final resample to 16 kHz.
/// </summary>
public sealed class AudioProcessor
{
    readonly BufferedWaveProvider buffer;
    readonly ISampleProvider output;
    readonly int lookaheadMilliseconds;
    readonly float[] samples = new float[AudioFrame.Samples];
    long sequence;
    readonly DeveloperMetrics? metrics;

    public AudioProcessor(WaveFormat format, DeveloperMetrics? metrics = null, int lookaheadMilliseconds = 100)
    {
        this.metrics = metrics;
        // Keeps the lookahead between 40 and 100 ms; e.g. 200 becomes 100.
        this.lookaheadMilliseconds = Math.Clamp(lookaheadMilliseconds, 40, 100);
        // Overflow past two seconds is discarded. ReadFully = false lets reads come back short,
        // and Push throws when that happens.
        buffer = new(format) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true, ReadFully = false };
        ISampleProvider provider = buffer.ToSampleProvider();
        provider = new Downmix(provider);
        if (provider.WaveFormat.SampleRate != 48000)
            provider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, 48000);
        output = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, AudioFrame.SampleRate);
    }

    /// <summary>
    /// Because Push is an iterator, AddSamples runs only when the result is enumerated.
    /// </summary>
    public IEnumerable<AudioFrame> Push(byte[] bytes)
    {
        buffer.AddSamples(bytes, 0, bytes.Length);
        // Reads frames while at least the lookahead is buffered, measured in source bytes; e.g.
        // 100 ms at 384000 bytes/s is 38400 bytes. Each frame takes about 20 ms, so roughly the
        // lookahead stays queued.
        while (buffer.BufferedBytes >= buffer.WaveFormat.AverageBytesPerSecond * lookaheadMilliseconds / 1000)
        {
            var started = Stopwatch.GetTimestamp();
            int read = output.Read(samples, 0, samples.Length);
            if (read != samples.Length) throw new InvalidOperationException("Unexpected short audio frame");
            byte[] pcm = new byte[AudioFrame.ByteCount];
            for (int i = 0; i < read; i++)
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)Math.Clamp((int)(samples[i] * 32767), short.MinValue, short.MaxValue));
            metrics?.Observe("downmix_resample_pcm_frame", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            // Numbers every frame from this instance, silence ticks included, starting at 0.
            yield return new(pcm, sequence++, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Averages the channels of each frame; e.g. 0.5 and -0.1 give 0.2. Integer division drops any
    /// partial trailing frame.
    /// </summary>
    sealed class Downmix(ISampleProvider source) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

        public int Read(float[] target, int offset, int count)
        {
            int channels = source.WaveFormat.Channels;
            var sourceSamples = new float[count * channels];
            int frames = source.Read(sourceSamples, 0, sourceSamples.Length) / channels;

            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                for (int channel = 0; channel < channels; channel++) sum += sourceSamples[frame * channels + channel];
                target[offset + frame] = sum / channels;
            }
            return frames;
        }
    }
}
