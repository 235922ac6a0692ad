/*
 * Turns speech-service replies into caption drafts and finished captions. Final tokens accumulate
 * in original and translated across messages, while non-final tokens live only for the current
 * message. An end or fin marker, or a finished reply, flushes the buffered pair as one final
 * Transcript. Every message that leaves original text also yields a draft of buffered plus partial
 * text, so the draft shows the whole unfinished sentence.
 */
using System.Text;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

/// <summary>
/// 双语请求会把翻译放在同一序列的 translation token 中。
/// 若同一轮翻译尚未到达，final 块暂不输出，原文继续保留在缓冲中。
/// </summary>
public sealed class SonioxTranscriptParser(string targetLanguage, string? fallbackLanguage = null)
{
    private string targetLanguage = targetLanguage;
    private string? fallbackLanguage = fallbackLanguage;
    private readonly StringBuilder original = new(), translated = new();
    /// <summary>
    /// Taken from the first final token after each emitted caption and reset when the next caption
    /// is emitted.
    /// </summary>
    private string? language;

    public IReadOnlyList<Transcript> Parse(JsonElement message)
    {
        SonioxProtocol.CheckError(message);
        var output = new List<Transcript>();
        var originalPartial = new StringBuilder();
        var translatedPartial = new StringBuilder();
        if (message.TryGetProperty("tokens", out var tokens))
            foreach (var token in tokens.EnumerateArray())
            {
                var text = token.GetProperty("text").GetString() ?? "";
                var final = token.TryGetProperty("is_final", out var isFinal) && isFinal.GetBoolean();
                // Only a final marker flushes. A non-final marker is dropped, like the other
                // bracketed markers.
                if (text is "<end>" or "<fin>")
                {
                    if (final) Flush();
                    continue;
                }
                if (text.StartsWith('<') && text.EndsWith('>')) continue;
                var isTranslation = (token.TryGetProperty("translation_status", out var status)
                    ? status.GetString() : null) == "translation";
                // Final text goes to the buffers shared across messages, and non-final text to
                // this message's builders. The 2 000-character check applies to whichever builder
                // receives the text.
                var builder = final ? isTranslation ? translated : original
                    : isTranslation ? translatedPartial : originalPartial;
                if (builder.Length + text.Length > 2_000) throw new IOException("Soniox 字幕片段超过 2000 字符上限。");
                builder.Append(text);
                if (final)
                {
                    // For a translation token the source_language field is read, so both token
                    // kinds report the language of the spoken text.
                    var tokenLanguage = token.TryGetProperty(isTranslation ? "source_language" : "language", out var value)
                        ? value.GetString() : null;
                    language ??= DeepgramTranscriptParser.NormalizeLanguage(tokenLanguage);
                }
            }
        if (message.TryGetProperty("finished", out var done) && done.GetBoolean()) Flush();
        if (original.Length > 0 || originalPartial.Length > 0)
        {
            // Buffered final text comes first, then the partial text. Neither is trimmed here,
            // unlike in Flush.
            var pendingOriginal = (original + originalPartial.ToString());
            var pendingTranslated = (translated + translatedPartial.ToString());
            if (pendingOriginal.Length > 2_000 || pendingTranslated.Length > 2_000) throw new IOException("Soniox 字幕缓冲超出上限。");
            output.Add(new Transcript(pendingOriginal, false)
            {
                SourceLanguage = language ?? fallbackLanguage,
                Translation = pendingTranslated,
                TargetLanguage = targetLanguage
            });
        }
        return output;

        void Flush()
        {
            // A translation without any original text is dropped.
            if (original.Length == 0) { translated.Clear(); return; }
            var sourceLanguage = language ?? fallbackLanguage ?? "unknown";
            // Without a translation the text stays buffered for a later flush, unless source and
            // target match. For example, with source and target both zh, the original is emitted
            // as its own translation.
            if (translated.Length == 0 && sourceLanguage != targetLanguage) return;
            output.Add(new Transcript(original.ToString().Trim(), true) { SourceLanguage = sourceLanguage, TargetLanguage = targetLanguage,
                Translation = translated.Length > 0 ? translated.ToString().Trim() : original.ToString().Trim() });
            original.Clear(); translated.Clear(); language = null;
        }
    }
}
