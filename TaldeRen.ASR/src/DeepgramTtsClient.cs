/*
 * One-shot Deepgram synthesis for a whole sentence. Online voices (aura-2-*) go over REST:
 * POST BaseUrl + `v1/speak?model=<Voice>&encoding=linear16&sample_rate=24000&container=none`
 * with header `Authorization: Token <key>` and body `{"text":"…"}`; the reply body is raw 24 kHz
 * mono PCM16. 401/402/403 become ServiceAccessException, other failures IOException. Streaming
 * voices (flux-*) are drained from FluxStreamingTtsClient instead, so both kinds can be previewed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed class DeepgramTtsClient(DeepgramOptions options, HttpMessageHandler? handler = null) : IDisposable
{
    private readonly HttpClient http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(Math.Clamp(options.RequestTimeoutSeconds, 5, 120)),
        MaxResponseContentBufferSize = 60 * 24000 * sizeof(short)
    };

    public async Task<SynthesizedAudio> SynthesizeAsync(string text, string? language, CancellationToken token)
    {
        if (options.Voice.StartsWith("flux-", StringComparison.Ordinal))
        {
            await using var flux = new FluxStreamingTtsClient(options);
            using var output = new MemoryStream();
            await foreach (var chunk in flux.SynthesizeAsync(text, language, token)) output.Write(chunk.Pcm);
            return new SynthesizedAudio(output.ToArray(), 24000);
        }
        DeepgramVoices.Validate(options.Voice, language);
        using var request = new HttpRequestMessage(HttpMethod.Post, DeepgramOptions.Endpoint(options.BaseUrl,
            "v1/speak?model=" + Uri.EscapeDataString(options.Voice) + "&encoding=linear16&sample_rate=24000&container=none"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Token", options.GetApiKey());
        request.Content = JsonContent.Create(new { text });
        using var response = await http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
            throw response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden
                ? new ServiceAccessException($"Deepgram 拒绝请求（{(int)response.StatusCode}），请检查密钥、音色或额度。")
                : new IOException($"Deepgram 暂不可用（HTTP {(int)response.StatusCode}）。");
        var pcm = await response.Content.ReadAsByteArrayAsync(token);
        if (pcm.Length == 0 || pcm.Length % 2 != 0) throw new IOException("Deepgram 音频为空或 PCM16 不完整。");
        return new SynthesizedAudio(pcm, 24000);
    }

    public void Dispose() => http.Dispose();
}
