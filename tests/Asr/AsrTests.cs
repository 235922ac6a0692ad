/*
 * Unit tests for the speech library. They cover the provider factory and the recognition worker
 * with the mock provider, the translation worker paths that skip the engine, the Soniox message
 * parsers and error mapping, the Deepgram parser, voices and REST call, Soniox option clamping and
 * broker address checks, and the broker client's lease, login and usage figures. No real network
 * is used: ReplyHandler answers and records each request. Keys and tokens reach the code through
 * environment variables whose names are made unique per test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.Tests.Asr;

/// <summary>
/// A lock around the list, because workers may log from other threads.
/// </summary>
sealed class ListLog : ILog
{
    public readonly List<string> Lines = [];
    public void Write(string message, Exception? exception = null) { lock (Lines) Lines.Add(message); }
}

/// <summary>
/// Marks every frame as speech, so the worker passes every frame on to the provider.
/// </summary>
sealed class AlwaysSpeech : IVoiceActivityDetector { public bool IsSpeech(AudioFrame frame) => true; }

/// <summary>Answers every request with one prepared response and keeps what was sent.</summary>
sealed class ReplyHandler(HttpStatusCode status, string body = "{}", Action<HttpResponseMessage>? shape = null) : HttpMessageHandler
{
    /// <summary>
    /// Each request is stored with its body, read inside SendAsync, so tests can inspect both after
    /// the call returns.
    /// </summary>
    public readonly List<(HttpRequestMessage Request, string Body)> Seen = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Seen.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        var response = new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // Lets a test change the response before it is returned, for example to add a Retry-After
        // header.
        shape?.Invoke(response);
        return response;
    }
}

static class Json
{
    /// <summary>
    /// Clone gives an element that does not depend on the JsonDocument, which is never disposed
    /// here.
    /// </summary>
    public static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement.Clone();
}

public class ProviderFactoryTests
{
    [Fact]
    public async Task MockProviderTranscriptsReachTheRecognitionWorker()
    {
        // Default AsrOptions gives the mock provider's output, as the final text asserted below
        // shows.
        var worker = new RecognitionWorker(new ConfiguredProviderFactory(new AsrOptions()), new AlwaysSpeech(), new ListLog());
        var partials = new List<Transcript>(); var finals = new List<Transcript>();
        worker.Partial += (_, t) => partials.Add(t);
        worker.Final += (_, t) => finals.Add(t);
        var frames = Channel.CreateUnbounded<AudioFrame>();
        // 100 silent frames with increasing sequence numbers. The expected four partials and
        // single final depend on the mock provider's own pacing.
        for (var i = 0; i < 100; i++) frames.Writer.TryWrite(new AudioFrame(new byte[AudioFrame.ByteCount], i, DateTimeOffset.UtcNow));
        // Completing the writer lets RunAsync end once the channel drains; WaitAsync limits a hang
        // to 10 s.
        frames.Writer.Complete();
        await worker.RunAsync(frames.Reader, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(4, partials.Count);
        Assert.Contains("2000 ms", partials[^1].Text);
        var final = Assert.Single(finals);
        Assert.Equal("[Mock] 字幕演示 1（非真实识别）", final.Text);
        Assert.NotNull(final.FinalizedTimestamp);
        Assert.NotNull(final.LastVoiceTimestamp);
    }

    /// <summary>
    /// Although the default options produce mock output, a Provider value of "mock" is not accepted
    /// and Create throws.
    /// </summary>
    [Fact]
    public void UnknownProviderNameThrows() =>
        Assert.Throws<InvalidOperationException>(() => new ConfiguredProviderFactory(new AsrOptions { Provider = "mock" }).Create());
}

public class LocalTranslationTests
{
    [Fact]
    public async Task CarriedOrUnneededTranslationsNeverStartTheEngine()
    {
        // A missing interpreter makes any engine call fail, so only the worker's own paths can succeed.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Every engine path points to the same non-existent file, so any real engine start would
        // fail.
        await using var engine = new LocalTranslationEngine(new LocalRuntimeOptions { PythonPath = missing, WorkerScript = missing, ConfigPath = missing });
        var log = new ListLog();
        var worker = new TranslationWorker(engine, "auto", "zh", log);
        var results = new List<TranslationResult>(); var statuses = new List<string>();
        worker.Translated += (_, r) => results.Add(r);
        worker.Status += (_, s) => statuses.Add(s);
        // This transcript already carries its translation, so the worker passes it on as is.
        Assert.True(worker.Enqueue(new Transcript("good morning", true) { SourceLanguage = "en", Translation = "早上好", TargetLanguage = "zh" }));
        // The source is already the target language, so the text comes back as its own
        // translation.
        Assert.True(worker.Enqueue(new Transcript("你好世界", true) { SourceLanguage = "zh" }));
        worker.Complete();
        await worker.RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { ("good morning", "早上好", "en"), ("你好世界", "你好世界", "zh") }, results.Select(r => (r.Original, r.Translated, r.Source)));
        // No status message means the engine was never started.
        Assert.Empty(statuses);
    }
}

public class SonioxParserTests
{
    [Fact]
    public void TranscriptParserBuffersUntilTranslationThenFlushesOnEnd()
    {
        var parser = new SonioxTranscriptParser("zh");
        // A final "Hello" and a non-final " wor" join into a single draft, and "en-US" becomes
        // "en".
        var draft = Assert.Single(parser.Parse(Json.Parse("""
            {"tokens":[{"text":"Hello","is_final":true,"language":"en-US"},{"text":" wor","is_final":false}]}
            """)));
        Assert.False(draft.IsFinal);
        Assert.Equal("Hello wor", draft.Text);
        Assert.Equal("en", draft.SourceLanguage);
        // The end marker without a translation keeps the text buffered.
        Assert.DoesNotContain(parser.Parse(Json.Parse("""{"tokens":[{"text":" world","is_final":true},{"text":"<end>","is_final":true}]}""")), t => t.IsFinal);
        // Tokens marked as translation let the parser emit the buffered original as a final,
        // paired with "你好世界".
        var output = parser.Parse(Json.Parse("""
            {"tokens":[{"text":"你好世界","is_final":true,"translation_status":"translation","source_language":"en"},{"text":"<end>","is_final":true}]}
            """));
        var final = Assert.Single(output, t => t.IsFinal);
        Assert.Equal(("Hello world", "你好世界", "en", "zh"), (final.Text, final.Translation, final.SourceLanguage, final.TargetLanguage));
    }

    [Fact]
    public void TranscriptParserPassesThroughTextAlreadyInTarget()
    {
        // The second argument is zh, the same as the target, so on finished the text is used as
        // its own translation with no translation tokens.
        var final = Assert.Single(new SonioxTranscriptParser("zh", "zh").Parse(Json.Parse("""{"tokens":[{"text":"你好","is_final":true}],"finished":true}""")), t => t.IsFinal);
        Assert.Equal("你好", final.Translation);
    }

    [Fact]
    public void SpeakerParserPairsRunsPerSpeaker()
    {
        // Speaker ids are given both as strings and as the number 2, and the runs still pair, so
        // both forms are read as the same id.
        var output = new SonioxSpeakerParser("zh").Parse(Json.Parse("""
            {"tokens":[
              {"text":"Hi","is_final":true,"speaker":"1","language":"en"},
              {"text":"Yes","is_final":true,"speaker":2,"language":"en"},
              {"text":"嗨","is_final":true,"speaker":"1","translation_status":"translation","source_language":"en"},
              {"text":"是","is_final":true,"speaker":"2","translation_status":"translation","source_language":"en"},
              {"text":"<end>","is_final":true}]}
            """));
        Assert.Equal(new[] { ("1", "Hi", "嗨"), ("2", "Yes", "是") }, output.Where(t => t.IsFinal).Select(t => (t.SpeakerId!, t.Text, t.Translation!)));
    }

    [Fact]
    public void SpeakerParserCollapsesUnpairableRunsIntoUnknownSpeaker()
    {
        // There are three source runs (1, 2, 1) against two translation runs, so they cannot be
        // paired one to one. Everything collapses into one final with speaker "unknown", labelled
        // source text and the translations joined.
        var output = new SonioxSpeakerParser("zh").Parse(Json.Parse("""
            {"tokens":[
              {"text":"A","is_final":true,"speaker":"1","language":"en"},
              {"text":"B","is_final":true,"speaker":"2","language":"en"},
              {"text":"C","is_final":true,"speaker":"1","language":"en"},
              {"text":"甲","is_final":true,"speaker":"1","translation_status":"translation"},
              {"text":"乙","is_final":true,"speaker":"2","translation_status":"translation"},
              {"text":"<end>","is_final":true}]}
            """));
        var final = Assert.Single(output, t => t.IsFinal);
        Assert.Equal("unknown", final.SpeakerId);
        Assert.Equal("[说话人 1] A [说话人 2] B [说话人 1] C", final.Text);
        Assert.Equal("甲乙", final.Translation);
    }

    [Fact]
    public void TtsParserKeepsWholeSamplesAndCompletesAfterAudioEnd()
    {
        var parser = new SonioxTtsParser("s1");
        // Three bytes hold one whole 16-bit sample plus one byte. The first two bytes go out now,
        // and byte 3 is kept to join byte 4 from the next message.
        var first = parser.Parse(Json.Parse($$"""{"stream_id":"s1","audio":"{{Convert.ToBase64String(new byte[] { 1, 2, 3 })}}"}"""));
        Assert.Equal(new byte[] { 1, 2 }, Assert.Single(first).Pcm);
        // This message has no stream_id and is still accepted.
        var second = parser.Parse(Json.Parse($$"""{"audio":"{{Convert.ToBase64String(new byte[] { 4 })}}","audio_end":true}"""));
        Assert.Equal(new byte[] { 3, 4 }, Assert.Single(second).Pcm);
        Assert.Equal(24_000, second[0].SampleRate);
        // A terminated message after audio_end marks the stream completed.
        parser.Parse(Json.Parse("""{"stream_id":"s1","terminated":true}"""));
        Assert.True(parser.Completed);
    }

    [Theory]
    [InlineData("""{"stream_id":"other","audio":"AAA="}""")]
    [InlineData("""{"stream_id":"s1","terminated":true}""")]
    public void TtsParserRejectsForeignStreamsAndTruncation(string message) =>
        Assert.Throws<IOException>(() => new SonioxTtsParser("s1").Parse(Json.Parse(message)));

    /// <summary>
    /// Code 0 means no error. 408 with an expired session and 503 become IOException, while 401
    /// becomes ServiceAccessException with no code. A 402 keeps its budget-exhausted type, and any
    /// other 402 type is reported as provider_quota_exhausted.
    /// </summary>
    [Theory]
    [InlineData("""{"error_code":0}""", null, null)]
    [InlineData("""{"error_code":408,"error_type":"temp_api_key_session_expired"}""", typeof(IOException), null)]
    [InlineData("""{"error_code":402,"error_type":"project_monthly_budget_exhausted"}""", typeof(ServiceAccessException), "project_monthly_budget_exhausted")]
    [InlineData("""{"error_code":402,"error_type":"something_else"}""", typeof(ServiceAccessException), "provider_quota_exhausted")]
    [InlineData("""{"error_code":401}""", typeof(ServiceAccessException), null)]
    [InlineData("""{"error_code":503}""", typeof(IOException), null)]
    public void CheckErrorMapsCodes(string message, Type? expected, string? errorCode)
    {
        // Record.Exception returns null when nothing is thrown, which matches the null type in the
        // first row.
        var error = Record.Exception(() => SonioxProtocol.CheckError(Json.Parse(message)));
        Assert.Equal(expected, error?.GetType());
        Assert.Equal(errorCode, (error as ServiceAccessException)?.ErrorCode);
    }
}

public class DeepgramTests
{
    /// <summary>
    /// A script or region suffix is dropped, and a blank code gives null.
    /// </summary>
    [Theory]
    [InlineData("zh-Hans", "zh")]
    [InlineData(" ", null)]
    public void NormalizeLanguageKeepsShortCode(string? code, string? expected) =>
        Assert.Equal(expected, DeepgramTranscriptParser.NormalizeLanguage(code));

    /// <summary>
    /// With $$$ the single and double braces stay literal JSON, and only triple braces interpolate.
    /// </summary>
    static string Results(string text, bool final, bool speechFinal = false) =>
        $$$"""{"type":"Results","is_final":{{{(final ? "true" : "false")}}},"speech_final":{{{(speechFinal ? "true" : "false")}}},"channel":{"alternatives":[{"transcript":"{{{text}}}","languages":["en-GB"]}]}}""";

    [Fact]
    public void ParserCommitsFinalsAndFlushesOnSpeechFinalOrUtteranceEnd()
    {
        var parser = new DeepgramTranscriptParser();
        // An interim result shows alone, and a final commits "good morning". The next interim is
        // shown after the committed text, and speech_final flushes the whole utterance as one
        // final with the language cut to "en".
        Assert.Equal("good", Assert.Single(parser.Parse(Json.Parse(Results("good", false)))).Text);
        Assert.Equal("good morning", Assert.Single(parser.Parse(Json.Parse(Results("good morning", true)))).Text);
        Assert.Equal("good morning every", Assert.Single(parser.Parse(Json.Parse(Results("every", false)))).Text);
        var final = Assert.Single(parser.Parse(Json.Parse(Results("everyone", true, true))));
        Assert.True(final.IsFinal);
        Assert.Equal(("good morning everyone", "en"), (final.Text, final.SourceLanguage));
        // Nothing is pending after the flush, so UtteranceEnd emits nothing; after a new final it
        // emits that final.
        Assert.Empty(parser.Parse(Json.Parse("""{"type":"UtteranceEnd"}""")));
        parser.Parse(Json.Parse(Results("again", true)));
        Assert.True(Assert.Single(parser.Parse(Json.Parse("""{"type":"UtteranceEnd"}"""))).IsFinal);
        Assert.Throws<IOException>(() => parser.Parse(Json.Parse("""{"type":"Error","description":"bad"}""")));
    }

    [Fact]
    public void VoicesDependOnLanguageAndMode()
    {
        // With the flag false, en-US gives only voices matching flux-*-en; with it true, en gives
        // aura-2 voices; zh with false gives none.
        Assert.All(DeepgramVoices.ForLanguage("en-US", false), v => Assert.Matches("^flux-[a-z]+-en$", v));
        Assert.All(DeepgramVoices.ForLanguage("en", true), v => Assert.StartsWith("aura-2-", v));
        Assert.Empty(DeepgramVoices.ForLanguage("zh", false));
        // Validate accepts a voice for its own language or for a null language, and throws
        // ArgumentException for an English voice paired with es.
        DeepgramVoices.Validate(DeepgramVoices.ForLanguage("en", true)[0], "en");
        DeepgramVoices.Validate(DeepgramVoices.ForLanguage("es", false)[0], null);
        Assert.Throws<ArgumentException>(() => DeepgramVoices.Validate(DeepgramVoices.ForLanguage("en", false)[0], "es"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, typeof(ServiceAccessException))]
    [InlineData(HttpStatusCode.InternalServerError, typeof(IOException))]
    public async Task SpeakRestCallSendsKeyAndMapsFailures(HttpStatusCode status, Type expected)
    {
        // A unique variable name keeps tests running in parallel from overwriting each other's
        // key. The client reads the key from the variable the options name.
        var variable = "TALDEREN_TEST_DG_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(variable, "dg-key");
        var handler = new ReplyHandler(status);
        // Port 9 is never reached, because the handler answers every request.
        using var client = new DeepgramTtsClient(new DeepgramOptions { ApiKeyEnvironmentVariable = variable, BaseUrl = "http://127.0.0.1:9", Voice = "aura-2-thalia-en" }, handler);
        Assert.IsType(expected, await Record.ExceptionAsync(() => client.SynthesizeAsync("hi", "en", CancellationToken.None)));
        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal("Token dg-key", request.Headers.Authorization!.ToString());
        // The query holds the configured model and asks for raw 16-bit PCM at 24 kHz with no
        // container.
        Assert.Equal("/v1/speak?model=aura-2-thalia-en&encoding=linear16&sample_rate=24000&container=none", request.RequestUri!.PathAndQuery);
        Assert.Equal("""{"text":"hi"}""", body);
    }
}

public class SonioxOptionsTests
{
    [Fact]
    public void StartRequestClampsTimingValues()
    {
        // 200 ms is raised to 500, level 5 is lowered to 3, NaN sensitivity becomes 0, and no
        // language gives empty hints.
        var request = (Dictionary<string, object?>)new SonioxOptions { EndpointDelayMilliseconds = 200, EndpointLatencyAdjustmentLevel = 5, EndpointSensitivity = double.NaN }.StartRequest();
        Assert.Equal((500, 3, 0d), ((int)request["max_endpoint_delay_ms"]!, (int)request["endpoint_latency_adjustment_level"]!, (double)request["endpoint_sensitivity"]!));
        Assert.Empty((string[])request["language_hints"]!);
        // 9000 ms is lowered to 3000 and -4 is raised to -1, and Language "ja" becomes the single
        // hint.
        request = (Dictionary<string, object?>)new SonioxOptions { Language = "ja", EndpointDelayMilliseconds = 9000, EndpointSensitivity = -4 }.StartRequest();
        Assert.Equal((3000, -1d), ((int)request["max_endpoint_delay_ms"]!, (double)request["endpoint_sensitivity"]!));
        Assert.Equal(new[] { "ja" }, (string[])request["language_hints"]!);
    }

    /// <summary>
    /// A non-loopback host, a non-http scheme, user info, a query and an unparsable string are each
    /// refused with ServiceAccessException.
    /// </summary>
    [Theory]
    [InlineData("http://broker.example:5088")]
    [InlineData("ftp://127.0.0.1")]
    [InlineData("https://user:pw@127.0.0.1")]
    [InlineData("https://127.0.0.1/?a=1")]
    [InlineData("not an address")]
    public void BrokerEndpointRefusesUnsafeAddresses(string url) =>
        Assert.Throws<ServiceAccessException>(() => new SonioxOptions { BrokerUrl = url }.BrokerEndpoint("v1/usage"));

    /// <summary>
    /// The base path "/api" is kept, and the relative endpoint is appended after it.
    /// </summary>
    [Fact]
    public void BrokerEndpointJoinsLoopbackBase() =>
        Assert.Equal("http://127.0.0.1:5088/api/v1/usage", new SonioxOptions { BrokerUrl = "http://127.0.0.1:5088/api" }.BrokerEndpoint("v1/usage").AbsoluteUri);
}

public class BrokerClientTests
{
    static SonioxOptions Options(string token = "access-token")
    {
        // The access token is passed through its own uniquely named environment variable, as the
        // client reads it from there.
        var variable = "TALDEREN_TEST_TOKEN_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(variable, token);
        return new SonioxOptions { BrokerUrl = "http://127.0.0.1:1", AccessTokenEnvironmentVariable = variable };
    }

    /// <summary>
    /// Builds a lease reply in the broker's snake_case field names, with the key, duration and
    /// expiry set by the caller.
    /// </summary>
    static string Lease(string key, int duration, DateTimeOffset expires) =>
        JsonSerializer.Serialize(new { lease_id = "L", api_key = key, expires_at = expires, max_session_duration_seconds = duration, remaining_seconds = 60 });

    /// <summary>
    /// A Retry-After of 3 s is kept, a 429 without the header waits 5 s, and 3600 s is capped at
    /// 600. 401 and 402 become ServiceAccessException and a redirect becomes IOException;
    /// waitSeconds is unused for those rows.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Conflict, 3, typeof(AsrRetryException), 3)]
    [InlineData(HttpStatusCode.TooManyRequests, null, typeof(AsrRetryException), 5)]
    [InlineData(HttpStatusCode.Conflict, 3600, typeof(AsrRetryException), 600)]
    [InlineData(HttpStatusCode.Unauthorized, null, typeof(ServiceAccessException), 0)]
    [InlineData(HttpStatusCode.PaymentRequired, null, typeof(ServiceAccessException), 0)]
    [InlineData(HttpStatusCode.Redirect, null, typeof(IOException), 0)]
    public async Task IssueMapsFailureStatuses(HttpStatusCode status, int? retryAfter, Type expected, int waitSeconds)
    {
        var handler = new ReplyHandler(status, shape: r => { if (retryAfter is { } s) r.Headers.RetryAfter = new(TimeSpan.FromSeconds(s)); });
        using var broker = new SonioxKeyBroker(Options(), handler);
        var error = await Record.ExceptionAsync(() => broker.IssueAsync("transcribe_websocket", CancellationToken.None));
        Assert.IsType(expected, error);
        if (error is AsrRetryException retry) Assert.Equal(TimeSpan.FromSeconds(waitSeconds), retry.RetryAfter);
        var (request, body) = Assert.Single(handler.Seen);
        // The bearer token comes from the environment variable, and the request goes to the
        // temporary-key path.
        Assert.Equal(("Bearer access-token", "/v1/soniox/temporary-key"), (request.Headers.Authorization!.ToString(), request.RequestUri!.AbsolutePath));
        Assert.Contains("\"usage_type\":\"transcribe_websocket\"", body);
    }

    [Fact]
    public async Task IssueChecksTheLease()
    {
        var future = DateTimeOffset.UtcNow.AddMinutes(5);
        using (var broker = new SonioxKeyBroker(Options(), new ReplyHandler(HttpStatusCode.OK, Lease("snx_temp_abc", 60, future))))
            Assert.Equal("snx_temp_abc", (await broker.IssueAsync("tts_websocket", CancellationToken.None)).ApiKey);
        // A key without the temporary prefix, a zero session duration or an expiry in the past are
        // each refused with IOException.
        foreach (var bad in new[] { Lease("permanent", 60, future), Lease("snx_temp_abc", 0, future), Lease("snx_temp_abc", 60, DateTimeOffset.UtcNow.AddMinutes(-1)) })
        {
            using var broker = new SonioxKeyBroker(Options(), new ReplyHandler(HttpStatusCode.OK, bad));
            await Assert.ThrowsAsync<IOException>(() => broker.IssueAsync("transcribe_websocket", CancellationToken.None));
        }
    }

    /// <summary>
    /// Each status maps to a user message; 409 gives a different message when registering than when
    /// logging in.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, false, "账号或密码错误")]
    [InlineData(HttpStatusCode.Conflict, true, "账号已存在")]
    [InlineData(HttpStatusCode.Conflict, false, "账户服务暂不可用")]
    [InlineData(HttpStatusCode.Forbidden, true, "暂未开放注册")]
    [InlineData(HttpStatusCode.BadRequest, true, "验证码10分钟有效")]
    [InlineData(HttpStatusCode.TooManyRequests, false, "操作过于频繁")]
    public async Task LoginMapsStatuses(HttpStatusCode status, bool register, string message)
    {
        var handler = new ReplyHandler(status);
        using var client = new UserAccountClient(Options(), handler);
        // The account " alice " is sent trimmed, as the body check shows.
        var error = await Assert.ThrowsAsync<ServiceAccessException>(() => client.LoginAsync(" alice ", "secret1", register, CancellationToken.None));
        Assert.Contains(message, error.Message);
        Assert.EndsWith(register ? "/v1/auth/register" : "/v1/auth/login", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        Assert.Contains("\"account\":\"alice\"", handler.Seen[0].Body);
    }

    [Fact]
    public async Task LoginRefusesShortPasswordsAndWeakTokens()
    {
        // A successful reply whose access token is only five characters long.
        var handler = new ReplyHandler(HttpStatusCode.OK, JsonSerializer.Serialize(new { access_token = "short", expires_at = DateTimeOffset.UtcNow.AddDays(1), user = new { id = "1", name = "a" }, usage = new SonioxUsage(1800, 0, 1800, DateTimeOffset.UtcNow) }));
        using var client = new UserAccountClient(Options(), handler);
        // A five-character password is refused before any request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync("alice", "12345", false, CancellationToken.None));
        Assert.Empty(handler.Seen);
        // A six-character password passes the local check, but the short token in the reply is
        // refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => client.LoginAsync("alice", "123456", false, CancellationToken.None));
    }

    [Fact]
    public async Task RemainingSubtractsUnreportedAudioOfThisScopeOnly()
    {
        var options = Options();
        var id = Guid.NewGuid().ToString("N");
        var progress = new SonioxLeaseProgress(options, new SonioxLease { Id = id, DurationSeconds = 600 });
        try
        {
            // 35 000 ms of audio recorded locally for this lease, of which the server has reported
            // 20 000 ms, leaving 15 s unreported.
            progress.Add(35_000);
            var usage = new SonioxUsage(1800, 0, 300, DateTimeOffset.UtcNow) { IsEstimate = true, EstimatedRemainingSeconds = 120, LiveLeases = [new(id, 20_000)] };
            // An estimate of 120 minus the 15 unreported seconds gives 105.
            Assert.Equal(105, SonioxLiveUsage.Remaining(usage, options));
            // Under another token the lease is outside this scope, so the 120 stands.
            Assert.Equal(120, SonioxLiveUsage.Remaining(usage, Options("other-token")));
            // When the figure is not an estimate, the third constructor value, 300, is returned as
            // is.
            Assert.Equal(300, SonioxLiveUsage.Remaining(usage with { IsEstimate = false }, options));
            // 10 minus 15 is clamped to 0.
            Assert.Equal(0, SonioxLiveUsage.Remaining(usage with { EstimatedRemainingSeconds = 10 }, options));
        }
        finally { await progress.DisposeAsync(); }
    }
}
