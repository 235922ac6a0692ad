/*
 * Holds the settings for a live speech-to-text session with one-way translation and turns them
 * into the start request sent to the service. It also builds checked token broker addresses and
 * reads the access token. The lease and usage types are plain JSON shapes with no behaviour of
 * their own.
 */
namespace TaldeRen.ASR;

public sealed record SonioxOptions
{
    public string BrokerUrl { get; init; } = "http://127.0.0.1:5088";
    public string RecognitionUrl { get; init; } = "wss://stt-rt.soniox.com/transcribe-websocket";
    public string TtsUrl { get; init; } = "wss://tts-rt.soniox.com/tts-websocket";
    public string AccessTokenEnvironmentVariable { get; init; } = "TALDEREN_ACCESS_TOKEN";
    public string Model { get; init; } = "stt-rt-v6";
    public string Language { get; init; } = "auto";
    public string TargetLanguage { get; init; } = "zh";
    public string TtsModel { get; init; } = "tts-rt-v2";
    public string Voice { get; init; } = "Adrian";
    public IReadOnlyList<string> Voices { get; init; } = ["Adrian", "Daniel"];
    public int EndpointDelayMilliseconds { get; init; } = 1000;
    public int EndpointLatencyAdjustmentLevel { get; init; } = 1;
    public double EndpointSensitivity { get; init; } = 0.0;
    /// <summary>
    /// Returns a new copy through `with`, leaving the original options unchanged; all three values
    /// fall inside the ranges that `StartRequest` clamps to.
    /// </summary>
    public SonioxOptions ForLowLatencySpeech() => this with { EndpointDelayMilliseconds = 500, EndpointLatencyAdjustmentLevel = 2, EndpointSensitivity = 0.3d };
    public bool SilenceFilterEnabled { get; init; } = true;
    public bool EnableSpeakerDiarization { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public TaldeRen.Core.DeveloperMetrics? Metrics { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public TaldeRen.Core.GlossaryDefinition? Glossary { get; init; }
    public string GetAccessToken()
    {
        // The variable is read again on every call, so a token set after startup is picked up. A
        // missing or empty value throws.
        var token = Environment.GetEnvironmentVariable(AccessTokenEnvironmentVariable);
        return string.IsNullOrEmpty(token)
            ? throw new TaldeRen.Core.ServiceAccessException("请先连接 Translavo 账户，填写测试访问令牌。", null)
            : token;
    }
    public Uri BrokerEndpoint(string path)
    {
        if (!Uri.TryCreate(BrokerUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) ||
            !string.IsNullOrEmpty(baseUri.UserInfo) ||
            !string.IsNullOrEmpty(baseUri.Query) ||
            !string.IsNullOrEmpty(baseUri.Fragment) ||
            (baseUri.Scheme != "https" && (baseUri.Scheme != "http" || !baseUri.IsLoopback)))
            throw new TaldeRen.Core.ServiceAccessException("服务地址必须使用 HTTPS；本机调试允许回环 HTTP。", null);
        return new Uri(baseUri, path);
    }
    public object StartRequest()
    {
        // Audio is always declared as 16 kHz mono 16-bit PCM. "auto" sends no language hints.
        // Out-of-range timing values are clamped rather than rejected: 200 ms becomes 500, level 5
        // becomes 3, and a NaN or infinite sensitivity is sent as 0.
        var request = new Dictionary<string, object?>
        {
            ["model"] = Model,
            ["audio_format"] = "pcm_s16le",
            ["sample_rate"] = 16000,
            ["num_channels"] = 1,
            ["language_hints"] = Language == "auto" ? Array.Empty<string>() : new[] { Language },
            ["enable_language_identification"] = true,
            ["enable_endpoint_detection"] = true,
            ["enable_speaker_diarization"] = EnableSpeakerDiarization,
            ["max_endpoint_delay_ms"] = Math.Clamp(EndpointDelayMilliseconds, 500, 3000),
            ["endpoint_latency_adjustment_level"] = Math.Clamp(EndpointLatencyAdjustmentLevel, 0, 3),
            ["endpoint_sensitivity"] = double.IsFinite(EndpointSensitivity) ? Math.Clamp(EndpointSensitivity, -1d, 1d) : 0d,
            ["translation"] = new { type = "one_way", target_language = TargetLanguage },
        };
        // A glossary is sent only while the global switch is on. A glossary whose language pair
        // differs from the current selection throws before any context is added.
        if (TaldeRen.Core.Glossaries.Enabled && Glossary is { } glossary)
        {
            if (!glossary.Matches(Language, TargetLanguage)) throw new ArgumentException("术语表语言方向与当前选择不一致。");
            request["context"] = TaldeRen.Core.Glossaries.Normalize(glossary.Context);
        }
        return request;
    }
}

public sealed class SonioxLease
{
    [System.Text.Json.Serialization.JsonPropertyName("lease_id")] public string Id { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("api_key")] public string ApiKey { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("max_session_duration_seconds")] public int DurationSeconds { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("remaining_seconds")] public int RemainingSeconds { get; init; }
}

/// <summary>
/// The four positional values are required; the other properties default to null, false, an empty
/// list or zero.
/// </summary>
public sealed record SonioxUsage(int LimitSeconds, int ReservedSeconds, int RemainingSeconds, DateTimeOffset ResetsAt)
{
    public int? EstimatedRemainingSeconds { get; init; }
    public bool IsEstimate { get; init; }
    public IReadOnlyList<SonioxLiveLease> LiveLeases { get; init; } = Array.Empty<SonioxLiveLease>();
    public int UsedSeconds { get; init; }
    public int PendingSeconds { get; init; }
}

public sealed record SonioxLiveLease(string Id, long ReportedAudioMs);
