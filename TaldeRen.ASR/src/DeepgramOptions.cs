/*
 * Holds the settings of the Deepgram clients and the voices they offer. The key is read from the
 * environment variable the options name, on every call, the way SonioxOptions reads its access
 * token. BaseUrl serves the REST speak call and StreamingUrl the live listen and Flux WebSockets;
 * the App's settings point both at this machine. Voices come in two forms built from one name
 * table: streaming Flux voices `flux-<name>-<language>` and online REST voices
 * `aura-2-<name>-<language>`.
 */
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed record DeepgramOptions
{
    public string ApiKeyEnvironmentVariable { get; init; } = "DEEPGRAM_API_KEY";
    public string BaseUrl { get; init; } = "https://api.deepgram.com";
    public string StreamingUrl { get; init; } = "wss://api.deepgram.com";
    /// <summary>Recognition model and language of the live listen socket; "multi" lets the service detect it.</summary>
    public string Model { get; init; } = "nova-3";
    public string Language { get; init; } = "multi";
    public string Voice { get; init; } = "flux-thalia-en";
    public int RequestTimeoutSeconds { get; init; } = 30;
    public int StreamingTurnTimeoutSeconds { get; init; } = 60;

    public string GetApiKey()
    {
        var key = Environment.GetEnvironmentVariable(ApiKeyEnvironmentVariable);
        return string.IsNullOrEmpty(key)
            ? throw new ServiceAccessException($"请先设置 Deepgram 密钥环境变量 {ApiKeyEnvironmentVariable}。")
            : key;
    }

    /// <summary>Joins a base address from these options with a path and query, e.g. StreamingUrl + "v1/listen?…".</summary>
    public static Uri Endpoint(string baseUrl, string pathAndQuery) => new(baseUrl.TrimEnd('/') + "/" + pathAndQuery);
}

public static class DeepgramVoices
{
    static readonly Dictionary<string, string[]> names = new()
    {
        ["en"] = ["thalia", "andromeda", "helena", "apollo", "arcas", "aries", "luna", "orion"],
        ["es"] = ["celeste", "estrella", "nestor", "sirio"],
        ["de"] = ["julius", "viktoria"],
        ["fr"] = ["agathe", "hector"],
        ["it"] = ["livia", "dionisio"],
        ["nl"] = ["rhea", "sander"],
        ["ja"] = ["fujin", "izanami"],
    };

    /// <summary>Streaming Flux voices when online is false, online REST voices when true; an unoffered language gets none.</summary>
    public static IReadOnlyList<string> ForLanguage(string? language, bool online) =>
        DeepgramTranscriptParser.NormalizeLanguage(language) is { } code && names.TryGetValue(code, out var list)
            ? list.Select(name => (online ? "aura-2-" : "flux-") + name + "-" + code).ToArray()
            : [];

    /// <summary>A null language accepts a voice offered for any language.</summary>
    public static void Validate(string voice, string? language)
    {
        var offered = language is null
            ? names.Keys.SelectMany(code => ForLanguage(code, false).Concat(ForLanguage(code, true)))
            : ForLanguage(language, false).Concat(ForLanguage(language, true));
        if (!offered.Contains(voice, StringComparer.Ordinal))
            throw new ArgumentException($"Deepgram 音色 {voice} 不支持该语言（{language}）。");
    }
}
