/*
 * Stand-in for the speech engines behind the recognition and synthesis services: recognition is
 * computed from the audio itself (each voiced stretch of 16 kHz PCM16, found by frame energy,
 * becomes an utterance stating its number, length and level, in the language asked for), and
 * synthesis turns text into 24 kHz PCM16 with one tone per character, so its length and content
 * follow the text.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace TaldeRen.Stubs;

/// <summary>One voiced stretch: its number in the session, voiced length, RMS level and zero-crossing pitch.</summary>
public sealed record Utterance(int Number, double Seconds, int LevelDb, double PitchHz, bool Final);

/// <summary>
/// Splits a PCM16 16 kHz mono stream into 20 ms blocks; a block at or above the RMS threshold is
/// voiced, and 300 ms of quiet ends a stretch. While a stretch lasts, a draft is given every 200 ms.
/// </summary>
public sealed class VoicedStretches(double threshold = 0.01, int hangoverBlocks = 15, int draftBlocks = 10)
{
    const int BlockBytes = 640;
    readonly byte[] carry = new byte[BlockBytes];
    int carried, number, spanBlocks, sinceVoice, sinceDraft, voicedBlocks;
    bool active;
    double energy; long crossings;
    public long AudioMs { get; private set; }

    public List<Utterance> Push(ReadOnlySpan<byte> pcm)
    {
        var output = new List<Utterance>();
        while (pcm.Length > 0)
        {
            var take = Math.Min(BlockBytes - carried, pcm.Length);
            pcm[..take].CopyTo(carry.AsSpan(carried));
            carried += take; pcm = pcm[take..];
            if (carried < BlockBytes) break;
            carried = 0;
            Block(output);
        }
        return output;
    }

    /// <summary>Ends the current stretch at once (a finalize or the end of the stream).</summary>
    public Utterance? Flush()
    {
        if (!active) return null;
        active = false;
        return Current(true);
    }

    void Block(List<Utterance> output)
    {
        AudioMs += 20;
        double sum = 0; var cross = 0; var previous = BinaryPrimitives.ReadInt16LittleEndian(carry);
        for (var i = 0; i < BlockBytes; i += 2)
        {
            var value = BinaryPrimitives.ReadInt16LittleEndian(carry.AsSpan(i));
            sum += value / 32768.0 * (value / 32768.0);
            if (value >= 0 != previous >= 0) cross++;
            previous = value;
        }
        if (Math.Sqrt(sum / (BlockBytes / 2)) >= threshold)
        {
            if (!active) { active = true; number++; spanBlocks = voicedBlocks = sinceDraft = 0; energy = 0; crossings = 0; sinceVoice = 0; }
            spanBlocks += sinceVoice + 1; sinceVoice = 0; voicedBlocks++;
            energy += sum; crossings += cross;
        }
        else if (active && ++sinceVoice >= hangoverBlocks)
        {
            active = false;
            output.Add(Current(true));
            return;
        }
        if (active && ++sinceDraft >= draftBlocks) { sinceDraft = 0; output.Add(Current(false)); }
    }

    Utterance Current(bool final)
    {
        var rms = Math.Sqrt(energy / Math.Max(1, voicedBlocks * (BlockBytes / 2)));
        return new(number, spanBlocks * 0.02, (int)Math.Round(20 * Math.Log10(Math.Max(rms, 1e-6))),
            crossings / 2.0 / Math.Max(0.02, voicedBlocks * 0.02), final);
    }

    /// <summary>What was heard, said in the given language (English for languages without a phrasing here).</summary>
    public static string Describe(Utterance utterance, string? language)
    {
        var seconds = utterance.Seconds.ToString("0.0", CultureInfo.InvariantCulture);
        return Short(language) switch
        {
            "zh" => $"第{utterance.Number}句，长{seconds}秒，音量{utterance.LevelDb}分贝。",
            "ja" => $"発話{utterance.Number}、長さ{seconds}秒、音量{utterance.LevelDb}デシベル。",
            "ko" => $"발화 {utterance.Number}, 길이 {seconds}초, 음량 {utterance.LevelDb}데시벨.",
            "de" => $"Äußerung {utterance.Number}, {seconds} Sekunden, Pegel {utterance.LevelDb} dB.",
            "fr" => $"Énoncé {utterance.Number}, {seconds} secondes, niveau {utterance.LevelDb} dB.",
            "es" => $"Enunciado {utterance.Number}, {seconds} segundos, nivel {utterance.LevelDb} dB.",
            _ => $"Utterance {utterance.Number}, {seconds} seconds, level {utterance.LevelDb} dB."
        };
    }

    public static string Short(string? language) =>
        string.IsNullOrWhiteSpace(language) ? "en" : language.Split('-', '_')[0].ToLowerInvariant();
}

/// <summary>Gives stretches of a similar pitch (within a fifth) the same speaker number, 1 upward.</summary>
public sealed class SpeakerTable
{
    readonly List<double> pitches = new();
    public string Identify(double pitch)
    {
        for (var i = 0; i < pitches.Count; i++)
            if (pitch > 0 && Math.Abs(Math.Log(pitch / pitches[i])) < Math.Log(1.5)) return (i + 1).ToString(CultureInfo.InvariantCulture);
        pitches.Add(Math.Max(pitch, 1));
        return pitches.Count.ToString(CultureInfo.InvariantCulture);
    }
}

public static class ToneSynthesizer
{
    public const int SampleRate = 24_000;
    /// <summary>
    /// One 80 ms tone per letter or digit (pitch from the character, shifted by the voice), 80 ms
    /// of quiet for spaces and punctuation, capped at 60 s in total by shortening each step.
    /// </summary>
    public static byte[] Synthesize(string text, string? voice)
    {
        var characters = text.Trim();
        if (characters.Length == 0) return [];
        var step = (int)Math.Min(SampleRate * 0.08, SampleRate * 60.0 / characters.Length);
        var shift = 1 + (voice is null ? 0 : voice.Sum(ch => ch) % 7 / 14.0);
        var pcm = new byte[characters.Length * step * 2];
        for (var c = 0; c < characters.Length; c++)
        {
            if (!char.IsLetterOrDigit(characters[c])) continue;
            var frequency = (180 + characters[c] % 48 * 15) * shift;
            for (var i = 0; i < step; i++)
            {
                var envelope = Math.Min(1, Math.Min(i, step - i) / (SampleRate * 0.005));
                var value = (short)(0.3 * envelope * short.MaxValue * Math.Sin(2 * Math.PI * frequency * i / SampleRate));
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((c * step + i) * 2), value);
            }
        }
        return pcm;
    }
}
