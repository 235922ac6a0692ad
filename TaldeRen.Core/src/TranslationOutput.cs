/*
 * Records for TTS audio and translations, and a gate that mutes capture during playback and for
 * 300 ms after it ends.
 */
namespace TaldeRen.Core;
/// <summary>A PCM S16LE mono audio page received from a TTS provider.</summary>
public sealed record SynthesizedAudio(byte[] Pcm, int SampleRate)
{ public long? ReceivedTimestamp { get; init; } }
/// <summary>A translation result for one committed utterance.</summary>
public sealed record TranslationResult(string Original, string Translated, string Source, string Target)
{ public string? SpeakerId { get; init; } }
/// <summary>Prevents the local meeting microphone from absorbing remote playback.</summary>
public sealed class PlaybackGate
{
    private int active;
    private long suppressBeforeUtcTicks;
    public bool IsPlaying => Volatile.Read(ref active) != 0;
    /// <summary>
    /// Frames captured while playing, or at or before the deadline set by Exit, are suppressed.
    /// </summary>
    public bool ShouldSuppress(DateTimeOffset capturedAt) =>
        IsPlaying || capturedAt.UtcTicks <= Volatile.Read(ref suppressBeforeUtcTicks);
    public void Enter() => Interlocked.Exchange(ref active, 1);
    public void Exit()
    {
        // The deadline is written before active is cleared, so a reader that sees playback ended
        // also sees the 300 ms tail.
        Interlocked.Exchange(ref suppressBeforeUtcTicks, DateTimeOffset.UtcNow.AddMilliseconds(300).UtcTicks);
        Interlocked.Exchange(ref active, 0);
    }
}
