/*
 * Turns streamed transcription tokens into speaker-grouped transcripts, each paired with its
 * translation. Tokens are sorted into final or draft lists for original and translated text, and
 * consecutive text from one speaker merges into a run. Final runs persist across messages until an
 * end marker or a finished message flushes them as final transcripts. Draft runs live for one
 * message and only feed a provisional transcript of the latest run.
 */
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class SonioxSpeakerParser
{
    public SonioxSpeakerParser(string target, string? fallback = null)
    {
        this.target = target;
        this.fallback = fallback;
        originals = [];
        translations = [];
    }
    string target;
    string? fallback;
    readonly List<Run> originals;
    readonly List<Run> translations;
    sealed record Run(string Speaker, string Text, string? Language);
    /// <summary>
    /// Accepts a speaker id of one to three ASCII digits given as a string or a number; anything
    /// else becomes "unknown".
    /// </summary>
    static string Speaker(JsonElement item)
    {
        if (item.TryGetProperty("speaker", out var value)
            && (value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null) is { } raw
            && raw.Length is > 0 and <= 3 && raw.All(char.IsAsciiDigit))
            return raw;
        return "unknown";
    }
    static void Append(List<Run> runs, Run run)
    {
        if (run.Text.Length == 0) return;
        if (runs.Count > 0 && runs[^1].Speaker == run.Speaker)
            runs[^1] = runs[^1] with { Text = runs[^1].Text + run.Text, Language = runs[^1].Language ?? run.Language };
        else runs.Add(run);
    }
    static List<Run> Combine(List<Run> stable, List<Run> draft)
    {
        var result = stable.ToList();
        foreach (var item in draft) Append(result, item);
        return result;
    }
    Transcript Make(Run run, string? translation, bool final) => new(run.Text.Trim(), final)
    { SpeakerId = run.Speaker, SourceLanguage = run.Language ?? fallback ?? "unknown", TargetLanguage = target, Translation = translation?.Trim() };
    List<Transcript> Render(List<Run> source, List<Run> translated, bool final, bool force = false)
    {
        if (source.Count == 0) return [];
        var ids = source.Select(r => r.Speaker).Distinct().ToArray();
        // Pairing needs each speaker to have as many translated runs as source runs, and every
        // translated speaker to appear in the source. Example: source runs for speakers 1, 2, 1
        // with translations for 1 and 2 give speaker 1 two runs against one, so everything
        // collapses into a single unknown-speaker transcript.
        if (translated.Any(r => r.Speaker == "unknown")
            && (ids.Length != 1 || ids[0] == "unknown")
            || translated.Any(r => r.Speaker != "unknown" && !ids.Contains(r.Speaker))
            || ids.Any(id => translated.Count(r => r.Speaker == id) > 0
                && source.Count(r => r.Speaker == id) != translated.Count(r => r.Speaker == id)))
        {
            var segmented = string.Join(" ", source.Select(r => SpeakerLabels.Prefix(r.Speaker) + r.Text.Trim()));
            var translatedSegmented = string.Concat(translated.Select(r => r.Text));
            // Unless forced, a final render with no translation yet and a source not already in
            // the target language returns nothing, so the buffers are kept for later tokens.
            if (final && !force && translatedSegmented.Length == 0 && (source[0].Language ?? fallback) != target)
                return [];
            return [Make(new("unknown", segmented, source[0].Language), translatedSegmented, final)];
        }
        // An unknown-speaker translation is credited to the sole source speaker when there is
        // exactly one.
        var queues = translated.GroupBy(r => r.Speaker == "unknown" && ids.Length == 1 ? ids[0] : r.Speaker)
            .ToDictionary(g => g.Key, g => new Queue<Run>(g));
        var output = new List<Transcript>();
        foreach (var run in source)
        {
            var translation = queues.TryGetValue(run.Speaker, out var q) && q.Count > 0 ? q.Dequeue().Text : null;
            // Text already in the target language serves as its own translation.
            if (translation is null && (run.Language ?? fallback) == target) translation = run.Text;
            if (final && translation is null && !force) return [];
            output.Add(Make(run, translation ?? "", final));
        }
        // Non-final renders show only the newest run as provisional text.
        return final ? output : [output[^1]];
    }
    public IReadOnlyList<Transcript> Parse(JsonElement message)
    {
        SonioxProtocol.CheckError(message);
        var output = new List<Transcript>();
        var draft = new List<Run>();
        var translatedDraft = new List<Run>();
        if (message.TryGetProperty("tokens", out var tokens))
            foreach (var token in tokens.EnumerateArray())
            {
                var text = token.GetProperty("text").GetString() ?? "";
                var final = token.TryGetProperty("is_final", out var isFinal) && isFinal.GetBoolean();
                if (text is "<end>" or "<fin>") { if (final) Flush(); continue; }
                if (text.StartsWith('<') && text.EndsWith('>')) continue;
                var translated = token.TryGetProperty("translation_status", out var status) && status.GetString() == "translation";
                var language = token.TryGetProperty(translated ? "source_language" : "language", out var languageCode)
                    ? DeepgramTranscriptParser.NormalizeLanguage(languageCode.GetString()) : fallback;
                Append(final ? translated ? translations : originals : translated ? translatedDraft : draft,
                    new(Speaker(token), text, language));
                // Exceeding 2000 characters on either side or 128 runs in total throws, bounding
                // the text buffered between flushes.
                if (originals.Sum(r => r.Text.Length) + draft.Sum(r => r.Text.Length) > 2000
                    || translations.Sum(r => r.Text.Length) + translatedDraft.Sum(r => r.Text.Length) > 2000
                    || originals.Count + translations.Count + draft.Count + translatedDraft.Count > 128)
                    throw new IOException("说话人字幕缓冲超过上限。");
            }
        // A finished message forces out whatever final text remains, even without translations.
        if (message.TryGetProperty("finished", out var finished) && finished.GetBoolean()) Flush(true);
        output.AddRange(Render(Combine(originals, draft), Combine(translations, translatedDraft), false));
        return output;
        void Flush(bool force = false)
        {
            var rendered = Render(originals, translations, true, force);
            if (rendered.Count == 0) return;
            output.AddRange(rendered);
            // Drafts are cleared too, so the provisional render at the end covers only tokens that
            // follow the flush.
            originals.Clear(); translations.Clear(); draft.Clear(); translatedDraft.Clear();
        }
    }
}
