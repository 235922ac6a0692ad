/*
 * Stand-in for Soniox real-time recognition (the WebSocket SonioxAsrProvider connects to, path
 * /transcribe-websocket). It takes only an unexpired temporary key this service issued, reads the
 * start request, and turns the 20 ms PCM frames into tokens computed from the audio: each voiced
 * stretch becomes an utterance stating its number, length and level, with its language, a speaker
 * when diarization is on and a translation into the requested target. Drafts come as non-final
 * tokens, the end of a stretch as final tokens and <end>, a finalize as <fin>, and the empty
 * closing message as {"finished": true}. A bad start request or a spent lease gets an error message.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace TaldeRen.Stubs;

public static class SonioxRealtime
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<AccountStore>();
        app.Map("/transcribe-websocket", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunAsync(socket, store, StubServer.Credential(context, "Bearer"), context.RequestAborted);
            await StubServer.CloseAsync(socket);
        });
    }

    static Task Error(WebSocket socket, int code, string type, string message, CancellationToken token) =>
        StubServer.SendJsonAsync(socket, new { error_code = code, error_type = type, error_message = message, tokens = Array.Empty<object>() }, token);

    static async Task RunAsync(WebSocket socket, AccountStore store, string? key, CancellationToken token)
    {
        var first = await StubServer.ReceiveAsync(socket, 64 * 1024, token);
        if (first is not { Type: WebSocketMessageType.Text } start) return;
        string source, target; bool diarization;
        using (var request = Parse(start.Data))
        {
            var root = request?.RootElement;
            // The key may also come in the start request, as the service's own clients send it.
            key ??= root is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("api_key", out var k) ? k.GetString() : null;
            if (root is not { ValueKind: JsonValueKind.Object } body || !Valid(body, out source, out target, out diarization))
            {
                await Error(socket, 400, "invalid_request", "start request must name a model, pcm_s16le at 16000 Hz mono and a one-way translation target", token);
                return;
            }
        }
        if (store.Connect(key, DateTimeOffset.UtcNow) is not { } lease)
        {
            await Error(socket, 401, "unauthenticated", "temporary API key is unknown, used or expired", token);
            return;
        }
        var stretches = new VoicedStretches();
        var speakers = new SpeakerTable();
        try
        {
            while (await StubServer.ReceiveAsync(socket, 1024 * 1024, token) is { } message)
            {
                var tokens = new List<object>();
                if (message.Type == WebSocketMessageType.Binary)
                {
                    foreach (var utterance in stretches.Push(message.Data)) Add(tokens, utterance);
                    store.Charge(null, lease.Id, stretches.AudioMs, false);
                    // Audio past what could be charged (the lease or the month is spent) ends the session.
                    if (stretches.AudioMs > Interlocked.Read(ref lease.ChargedMs))
                    {
                        await Error(socket, 408, "temp_api_key_session_expired", "the lease's session time is spent", token);
                        return;
                    }
                }
                else if (message.Data.Length == 0)
                {
                    if (stretches.Flush() is { } last) Add(tokens, last);
                    await StubServer.SendJsonAsync(socket, Reply(tokens, stretches, true), token);
                    return;
                }
                else
                {
                    using var control = Parse(message.Data);
                    var type = control?.RootElement is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty("type", out var t) ? t.GetString() : null;
                    if (type == "finalize")
                    {
                        if (stretches.Flush() is { } pending) Add(tokens, pending);
                        tokens.Add(new { text = "<fin>", is_final = true });
                    }
                    else if (type != "keepalive")
                    {
                        await Error(socket, 400, "invalid_request", "unknown control message", token);
                        return;
                    }
                }
                if (tokens.Count > 0) await StubServer.SendJsonAsync(socket, Reply(tokens, stretches, false), token);
            }
        }
        finally { store.Charge(null, lease.Id, stretches.AudioMs, false, sessionEnded: true); }

        void Add(List<object> tokens, Utterance utterance)
        {
            var speaker = diarization ? speakers.Identify(utterance.PitchHz) : null;
            tokens.Add(Token(VoicedStretches.Describe(utterance, source), utterance.Final, source, null, speaker));
            tokens.Add(Token(VoicedStretches.Describe(utterance, target), utterance.Final, target, source, speaker));
            if (utterance.Final) tokens.Add(new { text = "<end>", is_final = true });
        }
    }

    static Dictionary<string, object?> Token(string text, bool final, string language, string? sourceLanguage, string? speaker)
    {
        var token = new Dictionary<string, object?>
        {
            ["text"] = text, ["is_final"] = final, ["confidence"] = 1.0,
            ["translation_status"] = sourceLanguage is null ? "original" : "translation",
            ["language"] = language
        };
        if (sourceLanguage is not null) token["source_language"] = sourceLanguage;
        if (speaker is not null) token["speaker"] = speaker;
        return token;
    }

    static object Reply(List<object> tokens, VoicedStretches stretches, bool finished) => finished
        ? new { tokens, final_audio_proc_ms = stretches.AudioMs, total_audio_proc_ms = stretches.AudioMs, finished = true }
        : new { tokens, final_audio_proc_ms = stretches.AudioMs, total_audio_proc_ms = stretches.AudioMs, finished = false };

    /// <summary>
    /// Checks the start request; the spoken language is the first hint, or English when none is
    /// given (this stand-in cannot identify languages).
    /// </summary>
    static bool Valid(JsonElement body, out string source, out string target, out bool diarization)
    {
        source = body.TryGetProperty("language_hints", out var hints) && hints.ValueKind == JsonValueKind.Array && hints.GetArrayLength() > 0
            ? VoicedStretches.Short(hints[0].GetString()) : "en";
        target = body.TryGetProperty("translation", out var translation) && translation.ValueKind == JsonValueKind.Object &&
            translation.TryGetProperty("target_language", out var to) && to.ValueKind == JsonValueKind.String
            ? VoicedStretches.Short(to.GetString()) : "";
        diarization = body.TryGetProperty("enable_speaker_diarization", out var speakers) && speakers.ValueKind == JsonValueKind.True;
        return body.TryGetProperty("model", out var model) && model.GetString() is { Length: > 0 }
            && body.TryGetProperty("audio_format", out var format) && format.GetString() == "pcm_s16le"
            && body.TryGetProperty("sample_rate", out var rate) && rate.TryGetInt32(out var hz) && hz == 16000
            && body.TryGetProperty("num_channels", out var channels) && channels.TryGetInt32(out var count) && count == 1
            && target.Length > 0;
    }

    static JsonDocument? Parse(byte[] data)
    {
        try { return JsonDocument.Parse(data); } catch (JsonException) { return null; }
    }
}
