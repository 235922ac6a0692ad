/*
 * The lane's translation engine. Transcripts that arrive without a translation for the lane's
 * target are translated by the local engine. Speech comes from the TTS picked in TtsEngineBox, in
 * the order GeneratePreviewAsync checks them: Soniox (streaming), Deepgram (Flux streaming when the
 * voice is a flux- voice, else online), Qwen custom voice or clone, and the local presets with the
 * speaker id. Streaming is reported only for Soniox and Flux; outputs that play whole clips get
 * them from SynthesizeAsync (DeepgramTtsClient drains Flux for that). Clients are made on first
 * use and kept for the lane, so a caption-only lane never starts the local worker. No WPF types:
 * the tests compile this file too.
 */
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.App;

public sealed class SpeechTranslationEngine : ITranslationEngine, IStreamingTranslationEngine
{
    private readonly LocalRuntimeOptions local;
    private readonly QwenOptions? qwen;
    private readonly DeepgramOptions? deepgram;
    private readonly SonioxOptions? soniox;
    private LocalTranslationEngine? localEngine;
    private QwenTtsClient? qwenClient;
    private DeepgramTtsClient? deepgramClient;
    private FluxStreamingTtsClient? fluxClient;

    /// <summary>speech false marks a caption-only lane, whose latency label names no TTS.</summary>
    public SpeechTranslationEngine(LocalRuntimeOptions local, QwenOptions? qwen = null, DeepgramOptions? deepgram = null,
        SonioxOptions? soniox = null, bool speech = true)
    {
        this.local = local; this.qwen = qwen; this.deepgram = deepgram; this.soniox = soniox;
        SpeechDevice = !speech ? "仅字幕" : soniox != null ? "Soniox 在线" : Flux ? "Deepgram Flux 流式"
            : deepgram != null ? "Deepgram 在线" : qwen != null ? "Qwen" : "cpu";
    }

    /// <summary>What produced the lane's speech; Qwen reports its device after the first clip.</summary>
    public string SpeechDevice { get; private set; }
    private bool Flux => soniox is null && deepgram?.Voice.StartsWith("flux-", StringComparison.Ordinal) == true;
    public bool SupportsStreaming => soniox != null || Flux;
    private LocalTranslationEngine Local => localEngine ??= new LocalTranslationEngine(local);

    public Task<string> TranslateAsync(string text, string source, string target, CancellationToken token) =>
        Local.TranslateAsync(text, source, target, token);

    public async Task<SynthesizedAudio> SynthesizeAsync(string text, string language, int speaker, CancellationToken token)
    {
        if (soniox != null) return await new SonioxTtsClient(soniox).SynthesizeAsync(text, language, token);
        if (deepgram != null) return await (deepgramClient ??= new DeepgramTtsClient(deepgram, null)).SynthesizeAsync(text, language, token);
        if (qwen != null)
        {
            var client = qwenClient ??= new QwenTtsClient(qwen);
            var audio = await Task.Run(() => client.SynthesizeAsync(text, language, token), token);
            SpeechDevice = client.Device ?? "unknown";
            return audio;
        }
        return await Task.Run(() => Local.SynthesizeAsync(text, language, speaker, token), token);
    }

    public IAsyncEnumerable<SynthesizedAudio> StreamSynthesizeAsync(string text, string language, CancellationToken token) =>
        soniox != null ? new SonioxTtsClient(soniox).StreamAsync(text, language, token)
            : (fluxClient ??= new FluxStreamingTtsClient(deepgram!)).SynthesizeAsync(text, language, token);

    public async ValueTask DisposeAsync()
    {
        deepgramClient?.Dispose();
        if (fluxClient != null) await fluxClient.DisposeAsync();
        if (qwenClient != null) await qwenClient.DisposeAsync();
        if (localEngine != null) await localEngine.DisposeAsync();
    }
}
