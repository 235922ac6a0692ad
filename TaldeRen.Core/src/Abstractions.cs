/*
 * Contracts the translation pipeline depends on: logging, audio output with optional streaming or
 * timed variants, speech detection, ASR providers and translation engines. Streaming and timed
 * outputs extend IAudioOutput, while IStreamingTranslationEngine stands apart and is discovered on
 * an engine by a type check.
 */
namespace TaldeRen.Core;

public interface ILog
{
    void Write(string message, Exception? exception = null);
}

public interface IAudioOutput { Task PlayAsync(SynthesizedAudio audio, CancellationToken token); }
public interface IStreamingAudioOutput : IAudioOutput

{
    /// <summary>
    /// firstPacket receives the Stopwatch timestamp of the first chunk, and playbackSubmitted runs
    /// when playback begins; TranslationWorker measures latency from both.
    /// </summary>
    Task PlayStreamAsync(IAsyncEnumerable<SynthesizedAudio> chunks, CancellationToken token,
        Action<long> firstPacket, Action playbackSubmitted);
}
public interface ITimedAudioOutput : IAudioOutput
{
    Task PlayAsync(SynthesizedAudio audio, CancellationToken token, Action playbackSubmitted);
}
public interface IVoiceActivityDetector { bool IsSpeech(AudioFrame frame); }
public enum AudioHealth { Stopped, Checking, NoCapture, Silent, Degraded, Normal }
public interface IAsrProviderFactory { IStreamingAsrProvider Create(); }
public interface ITranslationEngine : IAsyncDisposable
{
    Task<string> TranslateAsync(string text, string source, string target, CancellationToken token);
    Task<SynthesizedAudio> SynthesizeAsync(string text, string language, int speaker, CancellationToken token);
}
public interface IStreamingTranslationEngine
{
    /// <summary>
    /// Must be checked before streaming, since an engine may implement the interface yet report no
    /// support.
    /// </summary>
    bool SupportsStreaming { get; }
    IAsyncEnumerable<SynthesizedAudio> StreamSynthesizeAsync(string text, string language, CancellationToken token);
}
public interface IStreamingAsrProvider : IAsyncDisposable
{
    event EventHandler<Transcript>? Partial;
    event EventHandler<Transcript>? Final;
    Task ConnectAsync(CancellationToken cancellationToken);
    Task SendAsync(AudioFrame frame, bool isSpeech, CancellationToken cancellationToken);
}
public enum TranslationStage { SubtitleReady, SpeechReady, PlaybackSubmitted,
    TtsFirstPacket, StreamingCompleted }
