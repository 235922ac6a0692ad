/*
 * Holds one recognized text segment and whether it is final, with optional init-only speaker,
 * language, translation and timestamp details.
 */
namespace TaldeRen.Core;

public sealed record Transcript(string Text, bool IsFinal)
{
    public string? SpeakerId { get; init; }
    public string? SourceLanguage { get; init; }
    public string? Translation { get; init; }
    public string? TargetLanguage { get; init; }
    public long? FinalizedTimestamp { get; init; }
    public long? LastVoiceTimestamp { get; init; }
}
