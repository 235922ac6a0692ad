/*
 * Stand-in for the speech synthesis services: Soniox TTS over WebSocket (/tts-websocket, the
 * protocol SonioxTtsClient and SonioxTtsParser speak), Deepgram Flux streaming TTS (/v2/speak,
 * FluxStreamingTtsClient's Connected / Speak / Flush / SpeechStarted / binary PCM /
 * SpeechMetadata) and Deepgram online speak over REST (POST /v1/speak, DeepgramTtsClient). Each
 * checks the key its client sends and returns 24 kHz PCM16 with one tone per character of the text.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TaldeRen.Stubs;

public static class SpeechSynthesis
{
    const int ChunkBytes = 9600; // 200 ms at 24 kHz PCM16

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<AccountStore>();
        var deepgramKey = () => app.Configuration["Deepgram:ApiKey"];

        app.Map("/tts-websocket", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await SonioxAsync(socket, store, StubServer.Credential(context, "Bearer"), context.RequestAborted);
            await StubServer.CloseAsync(socket);
        });

        app.Map("/v2/speak", async context =>
        {
            if (!StubServer.KeyMatches(deepgramKey(), StubServer.Credential(context, "Token"))) { context.Response.StatusCode = 401; return; }
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var query = context.Request.Query;
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var token = context.RequestAborted;
            if (!query["model"].ToString().StartsWith("flux-", StringComparison.Ordinal) || query["encoding"] != "linear16" || query["sample_rate"] != "24000")
                await StubServer.SendJsonAsync(socket, new { type = "Error", description = "model must be flux-*, linear16 at 24000 Hz" }, token);
            else await FluxAsync(socket, query["model"].ToString(), token);
            await StubServer.CloseAsync(socket);
        });

        app.MapPost("/v1/speak", async (HttpContext context) =>
        {
            if (!StubServer.KeyMatches(deepgramKey(), StubServer.Credential(context, "Token"))) return Results.Unauthorized();
            var query = context.Request.Query;
            var model = query["model"].ToString();
            if (!model.StartsWith("aura-", StringComparison.Ordinal) || query["encoding"] != "linear16" || query["sample_rate"] != "24000")
                return Results.BadRequest(new { err_msg = "model must be aura-*, linear16 at 24000 Hz" });
            JsonDocument body;
            try { body = await JsonDocument.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted); }
            catch (JsonException) { return Results.BadRequest(); }
            using (body)
            {
                var text = body.RootElement.ValueKind == JsonValueKind.Object && body.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
                if (string.IsNullOrWhiteSpace(text) || text.Length > 2000) return Results.BadRequest(new { err_msg = "text must hold 1–2000 characters" });
                // Deepgram uses the aura model name to choose the voice that speaks the text, but
                // this stub only uses the name's characters to shift the pitch of its tones.
                return Results.Bytes(ToneSynthesizer.Synthesize(text, model), "application/octet-stream");
            }
        });
    }

    static async Task FluxAsync(WebSocket socket, string model, CancellationToken token)
    {
        await StubServer.SendJsonAsync(socket, new { type = "Connected", request_id = Guid.NewGuid().ToString() }, token);
        var text = new StringBuilder();
        while (await StubServer.ReceiveAsync(socket, 64 * 1024, token) is { } message)
        {
            if (message.Type != WebSocketMessageType.Text) continue;
            using var document = JsonDocument.Parse(message.Data);
            var root = document.RootElement;
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "Speak":
                    text.Append(root.TryGetProperty("text", out var part) ? part.GetString() : "");
                    break;
                case "Flush":
                    if (text.ToString().Trim().Length == 0) break;
                    var speechId = Guid.NewGuid().ToString("N");
                    await StubServer.SendJsonAsync(socket, new { type = "SpeechStarted", speech_id = speechId }, token);
                    // On Deepgram, the model chooses the Flux voice that speaks the text, but this
                    // stub only uses the name's characters to shift the pitch of its tones.
                    var pcm = ToneSynthesizer.Synthesize(text.ToString(), model);
                    for (var offset = 0; offset < pcm.Length; offset += ChunkBytes)
                        await socket.SendAsync(pcm.AsMemory(offset, Math.Min(ChunkBytes, pcm.Length - offset)), WebSocketMessageType.Binary, true, token);
                    await StubServer.SendJsonAsync(socket, new { type = "SpeechMetadata", speech_id = speechId, audio_duration_ms = pcm.Length / 48 }, token);
                    text.Clear();
                    break;
                case "Clear":
                    text.Clear();
                    break;
                case "Close":
                    return;
                default:
                    await StubServer.SendJsonAsync(socket, new { type = "Error", description = "unknown message type" }, token);
                    return;
            }
        }
    }

    static Task Error(WebSocket socket, int code, string type, string message, CancellationToken token) =>
        StubServer.SendJsonAsync(socket, new { error_code = code, error_type = type, error_message = message }, token);

    static async Task SonioxAsync(WebSocket socket, AccountStore store, string? key, CancellationToken token)
    {
        if (await StubServer.ReceiveAsync(socket, 64 * 1024, token) is not { Type: WebSocketMessageType.Text } first) return;
        using var start = JsonDocument.Parse(first.Data);
        var config = start.RootElement;
        string? Field(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        key ??= Field(config, "api_key");
        var streamId = Field(config, "stream_id");
        if (Field(config, "model") is not { Length: > 0 } || Field(config, "audio_format") != "pcm_s16le"
            || !config.TryGetProperty("sample_rate", out var rate) || !rate.TryGetInt32(out var hz) || hz != 24000)
        {
            await Error(socket, 400, "invalid_request", "start message must name a model and pcm_s16le at 24000 Hz", token);
            return;
        }
        if (store.Connect(key, DateTimeOffset.UtcNow) is not { } lease)
        {
            await Error(socket, 401, "unauthenticated", "temporary API key is unknown, used or expired", token);
            return;
        }
        long audioMs = 0;
        try
        {
            var text = new StringBuilder();
            while (await StubServer.ReceiveAsync(socket, 64 * 1024, token) is { Type: WebSocketMessageType.Text } message)
            {
                using var document = JsonDocument.Parse(message.Data);
                var root = document.RootElement;
                if (Field(root, "stream_id") is { } id && id != streamId)
                {
                    await Error(socket, 400, "invalid_request", "unknown stream_id", token);
                    return;
                }
                text.Append(Field(root, "text"));
                if (!root.TryGetProperty("text_end", out var end) || end.ValueKind != JsonValueKind.True) continue;
                var pcm = ToneSynthesizer.Synthesize(text.ToString(), Field(config, "voice"));
                audioMs = pcm.Length / 48;
                store.Charge(null, lease.Id, audioMs, false);
                if (audioMs > Interlocked.Read(ref lease.ChargedMs))
                {
                    await Error(socket, 408, "temp_api_key_session_expired", "the lease's session time is spent", token);
                    return;
                }
                if (pcm.Length == 0)
                {
                    await Error(socket, 400, "invalid_request", "no text to speak", token);
                    return;
                }
                for (var offset = 0; offset < pcm.Length; offset += ChunkBytes)
                    await StubServer.SendJsonAsync(socket, new { stream_id = streamId, audio = Convert.ToBase64String(pcm, offset, Math.Min(ChunkBytes, pcm.Length - offset)) }, token);
                await StubServer.SendJsonAsync(socket, new { stream_id = streamId, audio_end = true }, token);
                await StubServer.SendJsonAsync(socket, new { stream_id = streamId, terminated = true }, token);
                // The session ends with the stream, so the next synthesis may take a key at once;
                // the client closes once it has read the end.
                store.Charge(null, lease.Id, audioMs, false, sessionEnded: true);
                while (await StubServer.ReceiveAsync(socket, 64 * 1024, token) is not null) { }
                return;
            }
        }
        finally { store.Charge(null, lease.Id, audioMs, false, sessionEnded: true); }
    }
}
