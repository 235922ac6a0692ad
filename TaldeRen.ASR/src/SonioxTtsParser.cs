/*
 * Decodes streamed base64 audio for one synthesis stream into chunks for playback and checks that
 * the stream ends cleanly. Audio is kept in whole two-byte samples: an odd trailing byte is held
 * in pending and placed before the next message's bytes.
 */
using System.Diagnostics;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class SonioxTtsParser(string streamId)
{
    string streamId = streamId;
    int bytes;
    byte? pending;
    bool audioEnded;
    public bool Completed { get; private set; }
    public IReadOnlyList<SynthesizedAudio> Parse(JsonElement message)
    {
        SonioxProtocol.CheckError(message);
        // Rejects messages tagged with another stream id; messages without an id are accepted.
        if (message.TryGetProperty("stream_id", out var id) && id.GetString() != streamId) throw new IOException("Soniox 合成轮次不匹配。");
        var output = new List<SynthesizedAudio>();
        if (message.TryGetProperty("audio", out var audio) && audio.ValueKind == JsonValueKind.String && audio.GetString() is { Length: > 0 } encoded)
        {
            if (audioEnded || Completed) throw new IOException("Soniox 在音频结束后继续返回数据。");
            var chunk = Convert.FromBase64String(encoded);
            bytes += chunk.Length;
            if (bytes > 2_880_000) throw new IOException("Soniox 合成超过 60 秒缓冲上限。");
            long timestamp = Stopwatch.GetTimestamp();
            var pcm = new byte[chunk.Length + (pending is null ? 0 : 1)];
            int start = 0;
            if (pending is { } previous) { pcm[0] = previous; start = 1; }
            chunk.CopyTo(pcm, start);
            // Example: a pending byte plus a 7-byte chunk makes 8 bytes, all complete; a 7-byte
            // chunk alone sends 6 and keeps the last byte.
            int complete = pcm.Length & ~1;
            pending = complete != pcm.Length ? pcm[^1] : null;
            for (int offset = 0; offset < complete; offset += 3840)
                output.Add(new(pcm.AsSpan(offset, Math.Min(3840, complete - offset)).ToArray(), 24_000){ ReceivedTimestamp = timestamp });
        }
        if (message.TryGetProperty("audio_end", out var ended) && ended.GetBoolean()) audioEnded = true;
        if (message.TryGetProperty("terminated", out var terminated) && terminated.GetBoolean())
        {
            // Termination counts as complete only after audio_end, with no odd byte left and some
            // audio received.
            if (!audioEnded || pending is not null || bytes == 0)
                throw new IOException("Soniox 合成被截断或 PCM16 不完整。");
            Completed = true;
        }
        return output;
    }
}
