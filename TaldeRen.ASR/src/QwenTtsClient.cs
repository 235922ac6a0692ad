/*
 * Offline Qwen speech synthesis through the helper process. QwenOptions is the `Qwen` section of
 * appsettings.json: the runtime paths (null falls back to LocalWorker's defaults), the request
 * timeout, and the mode, voice and reference recording the App fills in. QwenTtsClient runs its
 * own LocalWorker with role "tts" and sends one JSON line per sentence:
 * `{"op":"tts","text","language","mode","voice","referenceAudio","referenceText"}`; the reply is
 * `{"sampleRate":int,"pcm":"<base64 PCM16 mono>","device":"cuda"|"cpu"|…}`. Disposal kills the
 * process.
 */
namespace TaldeRen.ASR;

public sealed record QwenOptions
{
    public string? PythonPath { get; init; }
    public string? WorkerScript { get; init; }
    public string? ConfigPath { get; init; }
    public int RequestTimeoutSeconds { get; init; } = 300;
    /// <summary>"CustomVoice" speaks with one of QwenTtsClient.Voices; "Clone" imitates ReferenceAudio.</summary>
    public string Mode { get; init; } = "CustomVoice";
    public string Voice { get; init; } = "Vivian";
    public string? ReferenceAudio { get; init; }
    public string? ReferenceText { get; init; }
}

public sealed class QwenTtsClient : IAsyncDisposable
{
    /// <summary>Chinese voices first, English at 5 and 6, Japanese at 7, Korean at 8.</summary>
    public static IReadOnlyList<string> Voices { get; } = ["Vivian", "Serena", "Uncle_Fu", "Dylan", "Eric", "Ryan", "Aiden", "Ono_Anna", "Sohee"];
    private readonly QwenOptions options;
    private readonly LocalWorker worker;

    public QwenTtsClient(QwenOptions options)
    {
        this.options = options;
        worker = new LocalWorker(new LocalRuntimeOptions
        {
            PythonPath = options.PythonPath, WorkerScript = options.WorkerScript,
            ConfigPath = options.ConfigPath, RequestTimeoutSeconds = options.RequestTimeoutSeconds
        }, "tts");
    }

    /// <summary>The device the engine reported with its last reply; null before the first one.</summary>
    public string? Device { get; private set; }

    public async Task<TaldeRen.Core.SynthesizedAudio> SynthesizeAsync(string text, string language, CancellationToken token)
    {
        var result = await worker.RequestAsync(new
        {
            op = "tts", text, language, mode = options.Mode, voice = options.Voice,
            referenceAudio = options.ReferenceAudio, referenceText = options.ReferenceText
        }, token);
        Device = result.TryGetProperty("device", out var device) ? device.GetString() : null;
        return LocalTranslationEngine.ReadAudio(result, "Qwen TTS 音频格式或长度无效");
    }

    public ValueTask DisposeAsync() => worker.DisposeAsync();
}
