/*
 * Records stage timings as TimeSpan values, and the nullable ones default to null so callers can
 * leave them out.
 */
namespace TaldeRen.Core;

public sealed record TranslationLatency(TranslationStage Stage, TimeSpan PhraseQueue, TimeSpan Translation, TimeSpan? Synthesis, TimeSpan SinceFinal, TimeSpan? SinceLastVoice, TimeSpan? TtsFirstPacket = null, TimeSpan? FirstPacketToPlayback = null, TimeSpan? RecognitionEndpoint = null)
{
}

public sealed record RecognitionLatency(TimeSpan FrameQueue, TimeSpan FrameProcessing);
