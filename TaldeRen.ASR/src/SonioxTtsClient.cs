/*
 * Synthesizes text by draining StreamAsync and appending each chunk's PCM bytes, in arrival order,
 * to one buffer that is returned as SynthesizedAudio with 24000.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed partial class SonioxTtsClient(SonioxOptions options)
{
    // Complete one-shot call; use when the full audio is needed. 一次性完整接口。
    public async Task<SynthesizedAudio> SynthesizeAsync(string text, string language, CancellationToken token)
    {
        using var output = new MemoryStream();
        // If the stream throws or is cancelled, the partial audio is discarded and nothing is
        // returned.
        await foreach (var chunk in StreamAsync(text, language, token))
            output.Write(chunk.Pcm);
        return new SynthesizedAudio(output.ToArray(), 24000);
    }
}
