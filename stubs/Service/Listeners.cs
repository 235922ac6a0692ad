/*
 * Stand-in for the streaming recognizers other than Soniox: Deepgram live listen (/v1/listen,
 * the protocol DeepgramAsrProvider and DeepgramTranscriptParser use: Results with is_final and
 * speech_final, KeepAlive, CloseStream) and the generic WebSocket recognizer (/v1/recognize,
 * binary PCM in, {"text","isFinal"} out, as WebSocketAsrProvider reads it). Both check the key
 * their client sends (Deepgram:ApiKey as "Token", Recognizer:ApiKey as "Bearer") and recognize
 * voiced stretches of the audio the way the Soniox stand-in does, without translation.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace TaldeRen.Stubs;

public static class Listeners
{
    public static void Map(WebApplication app)
    {
        app.Map("/v1/listen", async context =>
        {
            if (!StubServer.KeyMatches(app.Configuration["Deepgram:ApiKey"], StubServer.Credential(context, "Token"))) { context.Response.StatusCode = 401; return; }
            var query = context.Request.Query;
            if (!context.WebSockets.IsWebSocketRequest || query["encoding"] != "linear16" || query["sample_rate"] != "16000") { context.Response.StatusCode = 400; return; }
            var language = query["language"].ToString() is { Length: > 0 } named && named != "multi" ? VoicedStretches.Short(named) : "en";
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RecognizeAsync(socket, context.RequestAborted, utterance => new
            {
                type = "Results",
                is_final = utterance.Final,
                speech_final = utterance.Final,
                duration = utterance.Seconds,
                channel = new { alternatives = new[] { new { transcript = VoicedStretches.Describe(utterance, language), confidence = 1.0, languages = new[] { language } } } }
            }, control => control switch { "KeepAlive" => true, "CloseStream" => false, _ => null });
            await StubServer.CloseAsync(socket);
        });

        app.Map("/v1/recognize", async context =>
        {
            if (!StubServer.KeyMatches(app.Configuration["Recognizer:ApiKey"], StubServer.Credential(context, "Bearer"))) { context.Response.StatusCode = 401; return; }
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var language = VoicedStretches.Short(context.Request.Query["language"].ToString());
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RecognizeAsync(socket, context.RequestAborted,
                utterance => new { text = VoicedStretches.Describe(utterance, language), isFinal = utterance.Final }, _ => null);
            await StubServer.CloseAsync(socket);
        });
    }

    /// <summary>
    /// Feeds binary frames to the stretch finder and sends each draft or final as shape gives it.
    /// A text message's "type" goes to control: true to go on, false to finish, null for an unknown
    /// message (which ends the session). The end of the stream or a finish sends the last stretch.
    /// </summary>
    static async Task RecognizeAsync(WebSocket socket, CancellationToken token, Func<Utterance, object> shape, Func<string?, bool?> control)
    {
        var stretches = new VoicedStretches();
        while (await StubServer.ReceiveAsync(socket, 1024 * 1024, token) is { } message)
        {
            if (message.Type == WebSocketMessageType.Binary)
            {
                foreach (var utterance in stretches.Push(message.Data)) await StubServer.SendJsonAsync(socket, shape(utterance), token);
                continue;
            }
            string? type = null;
            try { using var document = JsonDocument.Parse(message.Data); type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null; }
            catch (JsonException) { }
            if (control(type) is not true) break;
        }
        if (stretches.Flush() is { } last && socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await StubServer.SendJsonAsync(socket, shape(last), token);
    }
}
