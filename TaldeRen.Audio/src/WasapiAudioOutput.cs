/*
 * Plays 16-bit mono PCM at the audio's own sample rate on one WASAPI render endpoint (null Id: the
 * default one), in shared mode with the given latency in milliseconds. PlayAsync plays one whole
 * buffer; PlayStreamAsync starts playback on the first chunk and keeps adding chunks as they
 * arrive, then waits until the queued audio has drained. Cancellation stops playback at once.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TaldeRen.Core;

namespace TaldeRen.Audio;

public sealed class WasapiAudioOutput(string? deviceId, int latencyMilliseconds = 80) : ITimedAudioOutput, IStreamingAudioOutput
{
    /// <summary>Active playback endpoints; unlike capture there is no default placeholder.</summary>
    public static IReadOnlyList<AudioDevice> Enumerate()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device) devices.Add(new(device.ID, device.FriendlyName));
        return devices;
    }

    public Task PlayAsync(SynthesizedAudio audio, CancellationToken token) => PlayAsync(audio, token, () => { });

    public async Task PlayAsync(SynthesizedAudio audio, CancellationToken token, Action playbackSubmitted)
    {
        if (audio.Pcm.Length == 0) return;
        var source = new RawSourceWaveStream(new MemoryStream(audio.Pcm), new WaveFormat(audio.SampleRate, 16, 1));
        using var session = Open(source);
        session.Output.Play();
        playbackSubmitted();
        // PlaybackStopped fires when the stream ends; cancelling stops the device, which ends it too.
        Exception? error;
        using (token.Register(() => session.Output.Stop())) error = await session.Stopped.Task;
        token.ThrowIfCancellationRequested();
        if (error is not null) throw error;
    }

    public async Task PlayStreamAsync(IAsyncEnumerable<SynthesizedAudio> chunks, CancellationToken token,
        Action<long> firstPacket, Action playbackSubmitted)
    {
        BufferedWaveProvider? buffer = null;
        Session? session = null;
        try
        {
            await foreach (var chunk in chunks.WithCancellation(token))
            {
                if (buffer is null)
                {
                    firstPacket(chunk.ReceivedTimestamp ?? Stopwatch.GetTimestamp());
                    // ReadFully pads underruns with silence, so a late chunk does not end playback.
                    buffer = new(new WaveFormat(chunk.SampleRate, 16, 1)) { BufferDuration = TimeSpan.FromMinutes(5), ReadFully = true };
                    session = Open(buffer);
                    session.Output.Play();
                    playbackSubmitted();
                }
                buffer.AddSamples(chunk.Pcm, 0, chunk.Pcm.Length);
            }
            if (session is null || buffer is null) return;
            // Waits for the queue to drain, then one more latency period for what the device holds.
            while (buffer.BufferedBytes > 0 && !session.Stopped.Task.IsCompleted) await Task.Delay(10, token);
            await Task.Delay(latencyMilliseconds, token);
            if (session.Stopped.Task.IsCompleted && await session.Stopped.Task is { } error) throw error;
        }
        finally
        {
            if (session is not null) { session.Output.Stop(); session.Dispose(); }
        }
    }

    Session Open(IWaveProvider source)
    {
        using var enumerator = new MMDeviceEnumerator();
        var device = deviceId is null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(deviceId);
        try
        {
            var output = new WasapiOut(device, AudioClientShareMode.Shared, true, latencyMilliseconds);
            var session = new Session(device, output);
            output.PlaybackStopped += (_, e) => session.Stopped.TrySetResult(e.Exception);
            output.Init(source);
            return session;
        }
        catch { device.Dispose(); throw; }
    }

    sealed class Session(MMDevice device, WasapiOut output) : IDisposable
    {
        public WasapiOut Output => output;
        public TaskCompletionSource<Exception?> Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Dispose() { output.Dispose(); device.Dispose(); }
    }
}
