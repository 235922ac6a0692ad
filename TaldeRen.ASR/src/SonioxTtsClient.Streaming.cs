/*
 * Streams one synthesis from the speech service's TTS WebSocket. A temporary key comes from
 * SonioxKeyBroker (usage type "tts_websocket"); the socket opens at SonioxOptions.TtsUrl with
 * header `Authorization: Bearer <key>`. Two text messages follow: the start message
 * `{"model":<TtsModel>,"voice":<Voice>,"language":<language>,"audio_format":"pcm_s16le",
 * "sample_rate":24000,"num_channels":1,"stream_id":<id>}` and then
 * `{"stream_id":<id>,"text":<text>,"text_end":true}`. Replies are text JSON read by
 * SonioxTtsParser(id): `{"stream_id":<id>,"audio":"<base64 PCM16>"}` chunks, then `"audio_end":true`
 * and `"terminated":true`, or an `error_code`/`error_type` error. The stream ends when the parser
 * reports Completed, and the client then closes the socket normally.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed partial class SonioxTtsClient
{
    public async IAsyncEnumerable<SynthesizedAudio> StreamAsync(string text, string language, [EnumeratorCancellation] CancellationToken token)
    {
        var started = Stopwatch.GetTimestamp();
        SonioxLease lease;
        using (var broker = new SonioxKeyBroker(options)) lease = await broker.IssueAsync("tts_websocket", token);
        options.Metrics?.Observe("tts_authorization", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        started = Stopwatch.GetTimestamp();
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + lease.ApiKey);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try { await socket.ConnectAsync(new Uri(options.TtsUrl), timeout.Token); }
            catch (WebSocketException) { throw new IOException("Soniox 语音合成连接失败，请检查网络与临时授权服务。"); }
        }
        options.Metrics?.Observe("tts_websocket_connect", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        var streamId = Guid.NewGuid().ToString("N");
        var parser = new SonioxTtsParser(streamId);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new
        {
            model = options.TtsModel, voice = options.Voice, language, audio_format = "pcm_s16le",
            sample_rate = 24000, num_channels = 1, stream_id = streamId
        }), WebSocketMessageType.Text, true, token);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { stream_id = streamId, text, text_end = true }), WebSocketMessageType.Text, true, token);
        var sent = Stopwatch.GetTimestamp(); var measured = false;
        while (!parser.Completed)
        {
            IReadOnlyList<SynthesizedAudio> chunks;
            using (var message = await SonioxProtocol.ReceiveAsync(socket, 1024 * 1024, token))
            {
                // Errors that carry a code are reported to the broker, as the recognizer does.
                try { chunks = parser.Parse(message.RootElement); }
                catch (ServiceAccessException denied) when (denied.ErrorCode is not null)
                {
                    using var broker = new SonioxKeyBroker(options);
                    await broker.ReportErrorAsync(denied.ErrorCode, "tts", token);
                    throw;
                }
            }
            foreach (var chunk in chunks)
            {
                if (!measured) { options.Metrics?.Observe("tts_text_sent_to_first_audio", Stopwatch.GetElapsedTime(sent).TotalMilliseconds); measured = true; }
                yield return chunk;
            }
        }
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token); }
        catch (WebSocketException) { }
    }
}
