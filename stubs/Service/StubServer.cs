/*
 * Stand-in host: builds the one local service that replaces the account/key service, the speech
 * services and the client update server. Every part keeps its state in memory; nothing is written
 * to disk, and update packages are only read from the folder Updates:Folder names. Keys for the
 * Deepgram and WebSocket-recognizer stand-ins come from the settings Deepgram:ApiKey and
 * Recognizer:ApiKey (command line --Deepgram:ApiKey=… or environment Deepgram__ApiKey=…); with no
 * key set, those services refuse every caller.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TaldeRen.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls("http://127.0.0.1:5088");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<AccountStore>();
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            // A peer that drops its socket or sends what cannot be read ends only its own session.
            try { await next(context); }
            catch (Exception exception) when (context.WebSockets.IsWebSocketRequest &&
                exception is WebSocketException or OperationCanceledException or IOException or InvalidDataException or JsonException) { }
        });
        AccountService.Map(app);
        SonioxRealtime.Map(app);
        SpeechSynthesis.Map(app);
        Listeners.Map(app);
        ClientDownloads.Map(app);
        return app;
    }

    /// <summary>The first address the started server listens on, with the port it was given.</summary>
    public static Uri Address(WebApplication app) =>
        new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

    /// <summary>Reads one whole message of at most limit bytes; null when the peer closed.</summary>
    public static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket socket, int limit, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            try { result = await socket.ReceiveAsync(buffer.AsMemory(), token); }
            catch (WebSocketException) { return null; }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (message.Length + result.Count > limit) throw new InvalidDataException("message too large");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, message.ToArray());
    }

    public static Task SendJsonAsync(WebSocket socket, object value, CancellationToken token) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, token);

    public static async Task CloseAsync(WebSocket socket)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        }
        catch (Exception) { }
    }

    /// <summary>The credential after "Bearer " or "Token " in the Authorization header, else null.</summary>
    public static string? Credential(HttpContext context, string scheme)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase) ? header[(scheme.Length + 1)..].Trim() : null;
    }

    /// <summary>Compares a presented key with the configured one in constant time; no key set refuses all.</summary>
    public static bool KeyMatches(string? configured, string? presented) =>
        !string.IsNullOrEmpty(configured) && presented is not null &&
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(configured), System.Text.Encoding.UTF8.GetBytes(presented));
}
