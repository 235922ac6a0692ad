/*
 * Turns Deepgram live listen messages into caption drafts and finished captions, and normalises
 * language codes for every parser. A Results message carries channel.alternatives[0].transcript;
 * is_final text is committed to a buffer, interim text lives for one message only, and
 * speech_final or an UtteranceEnd message flushes the buffer as one final Transcript. Every
 * Results message that leaves text yields a draft of committed plus interim text. An Error
 * message throws IOException. Deepgram does not translate, so transcripts carry no translation.
 */
using System.Text;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class DeepgramTranscriptParser(string? fallbackLanguage = null)
{
    private readonly StringBuilder committed = new();
    private string? language;

    /// <summary>"en-US" becomes "en", "zh-Hans" becomes "zh"; a blank code becomes null.</summary>
    public static string? NormalizeLanguage(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim().Split('-', '_')[0].ToLowerInvariant();

    public IReadOnlyList<Transcript> Parse(JsonElement message)
    {
        var output = new List<Transcript>();
        var type = message.TryGetProperty("type", out var kind) ? kind.GetString() : null;
        if (type == "Error")
            throw new IOException("Deepgram 识别出错：" + (message.TryGetProperty("description", out var description) ? description.GetString() : "未知错误"));
        if (type == "UtteranceEnd") { Flush(); return output; }
        if (type != "Results") return output;
        var alternative = message.GetProperty("channel").GetProperty("alternatives")[0];
        var text = (alternative.GetProperty("transcript").GetString() ?? "").Trim();
        if (text.Length > 0 && alternative.TryGetProperty("languages", out var languages) && languages.GetArrayLength() > 0)
            language ??= NormalizeLanguage(languages[0].GetString());
        var final = message.TryGetProperty("is_final", out var isFinal) && isFinal.GetBoolean();
        if (final && text.Length > 0)
        {
            if (committed.Length + text.Length > 2_000) throw new IOException("Deepgram 字幕缓冲超出上限。");
            committed.Append(committed.Length > 0 ? " " : "").Append(text);
        }
        if (message.TryGetProperty("speech_final", out var speechFinal) && speechFinal.GetBoolean()) Flush();
        else if (committed.Length > 0 || (!final && text.Length > 0))
        {
            var draft = final || text.Length == 0 ? committed.ToString() : (committed.Length > 0 ? committed + " " + text : text);
            output.Add(new Transcript(draft, false) { SourceLanguage = language ?? fallbackLanguage });
        }
        return output;

        void Flush()
        {
            if (committed.Length == 0) return;
            output.Add(new Transcript(committed.ToString(), true) { SourceLanguage = language ?? fallbackLanguage ?? "unknown" });
            committed.Clear(); language = null;
        }
    }
}
