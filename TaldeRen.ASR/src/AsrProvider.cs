/*
 * Chooses the recognition back end from configuration by exact, case-sensitive name and supplies a
 * demo recognizer that needs no engine. Each Create call builds a new provider. The playback gate
 * reaches the local provider and two others, but not the WebSocket or demo ones.
 */
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed record AsrOptions
{
    public string Provider { get; init; } = "Mock";
    public string? Endpoint { get; init; }
    public string ApiKeyEnvironmentVariable { get; init; } = "TALDEREN_ASR_API_KEY";
    public LocalRuntimeOptions Local { get; init; } = new();
    public DeepgramOptions Deepgram { get; init; } = new();
    public SonioxOptions Soniox { get; init; } = new();
}

public sealed class ConfiguredProviderFactory : IAsrProviderFactory
{
    private readonly AsrOptions options;
    private readonly PlaybackGate? gate;
    public ConfiguredProviderFactory(AsrOptions options, PlaybackGate? gate = null) { this.options = options; this.gate = gate; }

    public IStreamingAsrProvider Create() => options.Provider switch
    {
        "Mock" => new MockAsrProvider(),
        "Local" => new LocalAsrProvider(options.Local, gate),
        "Deepgram" => new DeepgramAsrProvider(options.Deepgram, gate),
        "Soniox" => new SonioxAsrProvider(options.Soniox, gate),
        "WebSocket" => new WebSocketAsrProvider(options),
        _ => throw new InvalidOperationException($"Unknown ASR provider: {options.Provider}")
    };
}

public sealed class MockAsrProvider : IStreamingAsrProvider, IAsyncDisposable
{
    private int frames;
    public event EventHandler<Transcript>? Partial;
    public event EventHandler<Transcript>? Final;

    public Task ConnectAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    public Task SendAsync(AudioFrame frame, bool isSpeech, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The frame count drives both cadences. A partial comes every 25 frames and reports frames
        // × 20 ms, so frame 25 shows 500 ms. A final comes every 100 frames, so at frame 100 the
        // 2000 ms partial fires just before final 1.
        frames++;
        if (frames % 25 == 0)
        {
            Partial?.Invoke(this, new Transcript($"[Mock] 已接收 {frames * 20} ms 音频，VAD: {isSpeech}", false));
        }
        if (frames % 100 == 0)
        {
            Final?.Invoke(this, new Transcript($"[Mock] 字幕演示 {frames / 100}（非真实识别）", true));
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
