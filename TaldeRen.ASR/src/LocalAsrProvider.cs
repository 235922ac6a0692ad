/*
 * Adapts the offline helper to the app's recognition and translation interfaces. The recognizer
 * sends each audio frame as base64 PCM and raises the transcript events that the helper returns.
 * Translation and speech synthesis go through a separate worker. Both types hand disposal to their
 * worker, which kills its process.
 */
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class LocalAsrProvider : IStreamingAsrProvider, IAsyncDisposable
{
    private readonly LocalRuntimeOptions options;
    private readonly LocalWorker worker;
    private readonly PlaybackGate? gate;
    private bool muted;

    public LocalAsrProvider(LocalRuntimeOptions options, PlaybackGate? gate = null)
    {
        this.options = options;
        this.gate = gate;
        worker = new LocalWorker(options, "asr");
    }

    public event EventHandler<Transcript>? Partial;
    public event EventHandler<Transcript>? Final;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await worker.RequestAsync(new { op = "ready", language = options.InputLanguage }, cancellationToken);
    }

    public async Task SendAsync(AudioFrame frame, bool isSpeech, CancellationToken cancellationToken)
    {
        // While the gate suppresses frames, the helper gets one reset on entering the suppressed
        // stretch and no audio. The first unsuppressed frame sends another reset before audio
        // resumes.
        if (gate?.ShouldSuppress(frame.Timestamp) is true)
        {
            if (!muted)
            {
                await worker.RequestAsync(new { op = "reset" }, cancellationToken);
            }
            muted = true;
            return;
        }
        if (muted)
        {
            await worker.RequestAsync(new { op = "reset" }, cancellationToken);
            muted = false;
        }
        var response = await worker.RequestAsync(new { op = "audio", pcm = Convert.ToBase64String(frame.Pcm) }, cancellationToken);
        // Events are raised in reply order on the calling thread before SendAsync completes. A
        // reply without an events array throws KeyNotFoundException.
        foreach (var item in response.GetProperty("events").EnumerateArray())
        {
            var transcript = new Transcript(item.GetProperty("text").GetString() ?? "", item.GetProperty("isFinal").GetBoolean());
            if (transcript.IsFinal)
            {
                Final?.Invoke(this, transcript);
            }
            else
            {
                Partial?.Invoke(this, transcript);
            }
        }
    }

    public ValueTask DisposeAsync() => worker.DisposeAsync();
}

public sealed class LocalTranslationEngine : ITranslationEngine, IAsyncDisposable
{
    private readonly LocalWorker worker;
    public LocalTranslationEngine(LocalRuntimeOptions options)
    {
        // Role "text" gives this engine its own worker, so translation runs in a different helper
        // process from recognition.
        worker = new LocalWorker(options, "text");
    }

    public async Task ValidateAsync(string source, string target, bool tts, CancellationToken token)
    {
        await worker.RequestAsync(new { op = "ready", source, target, tts }, token);
    }

    public async Task<string> TranslateAsync(string text, string source, string target, CancellationToken token)
    {
        var result = await worker.RequestAsync(new { op = "translate", text, source, target }, token);
        return result.GetProperty("text").GetString() ?? "";
    }

    public async Task<SynthesizedAudio> SynthesizeAsync(string text, string language, int speaker, CancellationToken token)
    {
        var result = await worker.RequestAsync(new { op = "tts", text, language, speaker }, token);
        return ReadAudio(result, "TTS 音频格式或长度无效");
    }

    /// <summary>Decodes a worker's speech reply; the offline Qwen client reads its replies here too.</summary>
    internal static SynthesizedAudio ReadAudio(JsonElement result, string invalid)
    {
        var sampleRate = result.GetProperty("sampleRate").GetInt32();
        var pcm = Convert.FromBase64String(result.GetProperty("pcm").GetString() ?? "");
        // Accepts 8000–96000 Hz, an even byte count for 16-bit samples, and at most sampleRate × 2
        // × 60 bytes. For example, the cap at 24000 Hz is 2,880,000 bytes.
        if (sampleRate is < 8000 or > 96000 || pcm.Length % 2 != 0 || pcm.Length > sampleRate * 2 * 60)
        {
            throw new IOException(invalid);
        }

        return new SynthesizedAudio(pcm, sampleRate);
    }

    public ValueTask DisposeAsync() => worker.DisposeAsync();
}
