/*
 * Checks that each speech synthesis client returns 24 kHz PCM16 whose length grows with the text
 * and whose bytes repeat for the same characters. It also checks Qwen's clone mode with a
 * reference recording. Client wraps each kind of client behind one text-to-audio function, joining
 * streamed chunks into one clip, and also returns the object the test must dispose afterwards, or
 * null.
 */
using System.Buffers.Binary;
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.Tests.EndToEnd;

[Collection("stand-ins")]
public class SynthesisTests(StandIns standIns)
{
    // One 80 ms tone or pause per character: 3,840 bytes of 24 kHz PCM16.
    const int BytesPerCharacter = 3840;

    async Task<(Func<string, Task<SynthesizedAudio>> Synthesize, object? Owner)> Client(string name)
    {
        switch (name)
        {
            case "SonioxSync":
            {
                var client = new SonioxTtsClient(await standIns.SignInAsync());
                // The Soniox client is not handed back as an owner, so the test never disposes it.
                return (text => client.SynthesizeAsync(text, "en", default), null);
            }
            case "SonioxStream":
            {
                var client = new SonioxTtsClient(await standIns.SignInAsync());
                return (async text =>
                {
                    var pcm = new List<byte>();
                    // Chunks are joined in arrival order into one buffer tagged 24 kHz, so
                    // streamed and whole clips compare alike.
                    await foreach (var chunk in client.StreamAsync(text, "en", default)) pcm.AddRange(chunk.Pcm);
                    return new SynthesizedAudio(pcm.ToArray(), 24000);
                }, null);
            }
            case "Flux":
            {
                var client = new FluxStreamingTtsClient(standIns.Deepgram());
                return (async text =>
                {
                    var pcm = new List<byte>();
                    await foreach (var chunk in client.SynthesizeAsync(text, "en", default)) pcm.AddRange(chunk.Pcm);
                    return new SynthesizedAudio(pcm.ToArray(), 24000);
                }, client);
            }
            case "DeepgramOnline":
            {
                var client = new DeepgramTtsClient(standIns.Deepgram("aura-2-thalia-en"));
                return (text => client.SynthesizeAsync(text, "en", default), client);
            }
            default:
            {
                var client = new QwenTtsClient(Qwen() with { Voice = QwenTtsClient.Voices[5] });
                return (async text =>
                {
                    var audio = await client.SynthesizeAsync(text, "en", default);
                    // Each synthesis is also expected to have run on the CPU.
                    Assert.Equal("cpu", client.Device);
                    return audio;
                }, client);
            }
        }
    }

    static QwenOptions Qwen() => new()
    {
        PythonPath = StandIns.Python, WorkerScript = StandIns.Local.WorkerScript, ConfigPath = StandIns.Local.ConfigPath
    };

    [Theory]
    [InlineData("SonioxSync")]
    [InlineData("SonioxStream")]
    [InlineData("Flux")]
    [InlineData("DeepgramOnline")]
    [InlineData("Qwen")]
    public async Task AudioLengthFollowsTheText(string name)
    {
        var (synthesize, owner) = await Client(name);
        try
        {
            var shortAudio = await synthesize("Hello");
            var longAudio = await synthesize("Hello again, all of you");
            Assert.Equal(24000, shortAudio.SampleRate);
            // Hello is 5 characters, so 5 × 3,840 = 19,200 bytes; the 23-character sentence gives
            // 88,320.
            Assert.Equal(5 * BytesPerCharacter, shortAudio.Pcm.Length);
            Assert.Equal(23 * BytesPerCharacter, longAudio.Pcm.Length);
            // The same characters in the same voice sound the same.
            Assert.Equal(shortAudio.Pcm, longAudio.Pcm[..shortAudio.Pcm.Length]);
        }
        finally { if (owner is IAsyncDisposable disposable) await disposable.DisposeAsync(); else (owner as IDisposable)?.Dispose(); }
    }

    [Fact]
    public async Task QwenCloneFollowsTheReferenceRecordingAndRefusesAMissingOne()
    {
        // A uniquely named file in the temp folder, deleted in the finally block.
        var reference = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        await File.WriteAllBytesAsync(reference, Wave(seconds: 4));
        try
        {
            await using var clone = new QwenTtsClient(Qwen() with { Mode = "Clone", ReferenceAudio = reference, ReferenceText = "hello" });
            Assert.Equal(3 * BytesPerCharacter, (await clone.SynthesizeAsync("abc", "en", default)).Pcm.Length);
            // Appending .none names a file that does not exist.
            await using var missing = new QwenTtsClient(Qwen() with { Mode = "Clone", ReferenceAudio = reference + ".none" });
            await Assert.ThrowsAsync<IOException>(() => missing.SynthesizeAsync("abc", "en", default));
        }
        finally { File.Delete(reference); }
    }

    /// <summary>A 16 kHz mono PCM16 WAV file of a 200 Hz tone.</summary>
    static byte[] Wave(int seconds)
    {
        // 4 s × 16,000 samples × 2 bytes gives 128,000 data bytes after a 44-byte header.
        var data = seconds * 16000 * 2;
        var bytes = new byte[44 + data];
        "RIFF"u8.CopyTo(bytes); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 36 + data);
        "WAVEfmt "u8.CopyTo(bytes.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), 16);
        // Audio format 1 (PCM) and one channel.
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(22), 1);
        // The byte rate is 16,000 × 2 = 32,000.
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), 16000); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(28), 32000);
        // Block align is 2 bytes, at 16 bits per sample.
        BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(34), 16);
        "data"u8.CopyTo(bytes.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(40), data);
        // An amplitude of 8000 stays well inside the 16-bit range.
        for (var i = 0; i < data / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(44 + i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 200 * i / 16000)));
        return bytes;
    }
}
