/*
 * Runs a single-consumer pipeline: callers push transcripts through Enqueue into a channel, and
 * RunAsync reads them in order. For each one it translates, raises Translated for subtitles, then
 * optionally synthesizes and plays speech. Stopwatch timestamps taken at enqueue and finalization
 * flow through the Mark helper, which raises Latency and logs each stage. An optional PlaybackGate
 * is held only while audio is actually playing. RunAsync finishes only after Complete is called or
 * the token is cancelled.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace TaldeRen.Core;

public sealed class TranslationWorker(
    ITranslationEngine engine,
    string source,
    string target,
    ILog log,
    IAudioOutput? output = null,
    PlaybackGate? gate = null,
    int speaker = 0,
    int queueCapacity = 4)
{
    public event EventHandler<TranslationResult>? Translated;
    public event EventHandler<string>? Status;
    public event EventHandler<TranslationLatency>? Latency;
    /// <summary>
    /// Capacity is clamped to 4..100, so 2 becomes 4 and 500 becomes 100.
    /// </summary>
    private readonly Channel<Phrase> phrases =
        AudioQueue.Create<Phrase>(Math.Clamp(queueCapacity, 4, 100));
    public bool Enqueue(string text) => Enqueue(new Transcript(text, true));
    public bool Enqueue(Transcript transcript)
    {
        // Taken before the write so the queue wait measured in RunAsync starts here; it also
        // stands in for the finalization time when the transcript has none.
        var t = Stopwatch.GetTimestamp();
        // Blank text returns false without queuing, and text is cut to 2000 characters. A
        // translation carried by the transcript is kept only when its target equals this worker's
        // target; otherwise RunAsync translates again. False also comes back when the writer
        // refuses the item.
        return string.IsNullOrWhiteSpace(transcript.Text) ? false : phrases.Writer.TryWrite(new Phrase(
            transcript.Text[..Math.Min(transcript.Text.Length, 2000)], t,
            transcript.FinalizedTimestamp ?? t, transcript.LastVoiceTimestamp,
            transcript.SourceLanguage,
            transcript.TargetLanguage == target ? transcript.Translation : null,
            transcript.SpeakerId));
    }
    /// <summary>
    /// Lets RunAsync finish once the phrases already queued are drained; a second call just returns
    /// false.
    /// </summary>
    public void Complete() => phrases.Writer.TryComplete();
    public async Task RunAsync(CancellationToken token)
    {
        // Cancelling the token ends RunAsync quietly rather than with an exception, but
        // ServiceAccessException still escapes.
        try
        {
            await foreach (var phrase in phrases.Reader.ReadAllAsync(token))
            {
                try
                {
                    var text = phrase.Text; var started = Stopwatch.GetTimestamp();
                    var queued = Stopwatch.GetElapsedTime(phrase.Enqueued, started);
                    // A phrase that waited over 3 s is skipped with no result, so a backlog cannot
                    // push speech further behind: one queued 3.2 s is dropped, one queued 2.9 s is
                    // processed.
                    if (queued > TimeSpan.FromSeconds(3))
                    {
                        log.Write("Stale translation phrase dropped");
                        Status?.Invoke(this, "已跳过等待超过 3 秒的积压短句");
                        continue;
                    }
                    // With source "auto" the transcript's own language is used; a blank one yields
                    // a placeholder result tagged unknown instead of a translation.
                    var detected = source == "auto" ? phrase.Language : source;
                    if (string.IsNullOrWhiteSpace(detected))
                    {
                        Translated?.Invoke(this, new TranslationResult(text,
                            "语言未确定，请手动选择源语言。", "unknown", target)
                        { SpeakerId = phrase.SpeakerId });
                        Status?.Invoke(this, "未获得语言标签，已保留原文；可手动选择源语言"); continue;
                    }
                    // Order is the supplied translation, then passthrough when source equals
                    // target, then the engine; only the last makes a call, and translationTime
                    // covers whichever applied.
                    var translation = phrase.Translation ?? (detected == target ? text :
                        await engine.TranslateAsync(text, detected, target, token));
                    var translationTime = Stopwatch.GetElapsedTime(started);
                    // Assigned later by the streaming callbacks and captured by Mark, so stages
                    // marked afterwards report them while earlier stages report null.
                    TimeSpan? firstPacket = null, packetToPlayback = null;
                    void Mark(TranslationStage stage, TimeSpan? synthesis = null)
                    {
                        // SinceFinal and the time since last voice are measured at the moment of
                        // marking. The last argument is the fixed gap from last voice to
                        // finalization: voice at t=0 and final at t=400 ms gives 400 ms.
                        var latency = new TranslationLatency(stage, queued, translationTime,
                            synthesis, Stopwatch.GetElapsedTime(phrase.Finalized),
                            phrase.LastVoice is { } v ? Stopwatch.GetElapsedTime(v) : null,
                            firstPacket, packetToPlayback,
                            phrase.LastVoice is { } stop
                                ? Stopwatch.GetElapsedTime(stop, phrase.Finalized) : null);
                        Latency?.Invoke(this, latency);
                        log.Write(FormattableString.Invariant(
                            $"Latency stage={stage} queue_ms={queued.TotalMilliseconds:F1} translate_ms={translationTime.TotalMilliseconds:F1} tts_ms={synthesis?.TotalMilliseconds:F1} first_packet_ms={firstPacket?.TotalMilliseconds:F1} packet_to_play_ms={packetToPlayback?.TotalMilliseconds:F1} since_final_ms={latency.SinceFinal.TotalMilliseconds:F1}"));
                    }
                    // The subtitle is raised before any speech work, so text appears even when
                    // synthesis later fails.
                    Translated?.Invoke(this, new TranslationResult(text, translation,
                        detected, target) { SpeakerId = phrase.SpeakerId });
                    Mark(TranslationStage.SubtitleReady);
                    // With no output device or an empty translation, the phrase ends after the
                    // subtitle.
                    if (output is null || string.IsNullOrWhiteSpace(translation)) continue;
                    var synthesisStarted = Stopwatch.GetTimestamp();
                    // Streaming requires the engine to implement the streaming interface and
                    // report support, and the output to accept streams; otherwise the whole-clip
                    // path below runs.
                    if (engine is IStreamingTranslationEngine streaming
                        && streaming.SupportsStreaming
                        && output is IStreamingAudioOutput streamingOutput)
                    {
                        // playing records whether the gate was entered, so finally exits it only
                        // in that case and Enter/Exit stay paired.
                        long packetAt = 0; bool playing = false;
                        try
                        {
                            await streamingOutput.PlayStreamAsync(
                                streaming.StreamSynthesizeAsync(translation, target, token), token,
                                receivedAt => { packetAt = receivedAt;
                                // Measures from synthesis start to the receipt timestamp reported
                                // by the output, which is also kept as the starting point for
                                // packetToPlayback.
                                firstPacket = Stopwatch.GetElapsedTime(synthesisStarted, packetAt);
                                Mark(TranslationStage.TtsFirstPacket); },
                                () => { gate?.Enter(); playing = true;
                                packetToPlayback = Stopwatch.GetElapsedTime(packetAt);
                                Mark(TranslationStage.PlaybackSubmitted); });
                            Mark(TranslationStage.StreamingCompleted);
                            // On success the whole-clip path is skipped; a failure here goes to
                            // the handlers below, not to that path.
                            continue;
                        }
                        finally { if (playing) gate?.Exit(); }
                    }
                    // Synthesis completes before the gate is taken, so the gate covers playback
                    // only.
                    var audio = await engine.SynthesizeAsync(translation, target, speaker, token);
                    var synthesis = Stopwatch.GetElapsedTime(synthesisStarted);
                    Mark(TranslationStage.SpeechReady, synthesis);
                    gate?.Enter();
                    // Outputs that report submission get a PlaybackSubmitted mark; plain outputs
                    // produce no such stage.
                    try { if (output is ITimedAudioOutput timed)
                          await timed.PlayAsync(audio, token,
                              () => Mark(TranslationStage.PlaybackSubmitted, synthesis));
                          else await output.PlayAsync(audio, token); } finally { gate?.Exit(); }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                    { throw; }
                catch (ServiceAccessException) { throw; }
                catch (Exception ex) { log.Write("Translation/TTS failed", ex);
                    // Other failures end only this phrase. In auto mode without a supplied
                    // translation, a fallback result is raised, and a status message with the
                    // exception text is always sent. Cancellation of the run token and
                    // ServiceAccessException instead escape and end the run.
                    if (source == "auto" && phrase.Translation is null)
                        Translated?.Invoke(this, new TranslationResult(phrase.Text,
                            "无法翻译此语言，请检查翻译服务或语言包。",
                            phrase.Language ?? "unknown", target));
                    Status?.Invoke(this, "翻译或语音输出失败：" + ex.Message); }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Enqueued, Finalized and LastVoice are Stopwatch timestamps, not times of day; Translation is
    /// non-null only when it was supplied for this worker's target.
    /// </summary>
    private sealed record Phrase(string Text, long Enqueued, long Finalized,
        long? LastVoice, string? Language, string? Translation, string? SpeakerId);
}
