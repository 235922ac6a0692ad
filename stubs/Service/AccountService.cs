/*
 * Stand-in for the program's own account and key service (SonioxOptions.BrokerUrl): sign-in with
 * emailed codes, usage of the monthly free time, temporary speech keys and their lease progress,
 * client error events, performance reports and cloud transcripts. The routes, JSON names and
 * status codes are the ones UserAccountClient, SonioxKeyBroker, SonioxLeaseProgress,
 * TranscriptCloud and the App's performance report use.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaldeRen.Stubs;

/// <summary>
/// Sends each route to the shared AccountStore from the app's services. Every route except those
/// under /v1/auth and logout first looks up the caller by its Bearer credential at the current UTC
/// time, and answers 401 when no live session matches. A request field that is missing or not a
/// string reads as empty, so the length and format checks then answer 400. A transcript upload is
/// read 16 KB at a time and refused with 413 once it passes 2 MiB, whether by its declared length
/// or by the bytes actually read.
/// </summary>
public static class AccountService
{
    const int TranscriptLimit = 2 * 1024 * 1024;

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<AccountStore>();
        var now = () => DateTimeOffset.UtcNow;
        AccountStore.User? Caller(HttpContext context) => store.Authenticate(StubServer.Credential(context, "Bearer"), now());

        app.MapPost("/v1/auth/email-code", (JsonElement body) =>
        {
            var email = Text(body, "email").Trim();
            if (email.Length is < 3 or > 254 || !email.Contains('@')) return Results.BadRequest();
            var code = store.IssueCode(email, now());
            if (code is null) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            Console.WriteLine($"[stand-in mail] verification code for {email} ({Text(body, "language")}): {code}");
            return Results.NoContent();
        });

        app.MapPost("/v1/auth/register", (JsonElement body) =>
        {
            var (account, password) = (Text(body, "account").Trim(), Text(body, "password"));
            if (!Valid(account, password)) return Results.BadRequest();
            return store.Register(account, password, Text(body, "email").Trim(), Text(body, "code").Trim(), now()) switch
            {
                AccountStore.RegisterResult.Exists => Results.Conflict(),
                AccountStore.RegisterResult.BadCode => Results.BadRequest(),
                _ => Login(account, password)
            };
        });

        app.MapPost("/v1/auth/login", (JsonElement body) =>
        {
            var (account, password) = (Text(body, "account").Trim(), Text(body, "password"));
            return Valid(account, password) ? Login(account, password) : Results.BadRequest();
        });

        IResult Login(string account, string password)
        {
            if (store.Login(account, password, now()) is not { } login) return Results.Unauthorized();
            var (token, user, expires) = login;
            return Results.Json(new { access_token = token, user = new { id = user.Id, name = user.Name }, expires_at = expires, usage = store.Usage(user, now()) });
        }

        app.MapPost("/v1/auth/logout", (HttpContext context) =>
        {
            store.Logout(StubServer.Credential(context, "Bearer"));
            return Results.NoContent();
        });

        app.MapGet("/v1/usage", (HttpContext context) =>
            Caller(context) is { } user ? Results.Json(store.Usage(user, now())) : Results.Unauthorized());

        app.MapPost("/v1/soniox/temporary-key", (HttpContext context, JsonElement body) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            var usageType = Text(body, "usage_type");
            if (usageType.Length is 0 or > 64) return Results.BadRequest();
            var (result, lease, retryAfter) = store.IssueLease(user, usageType, now());
            if (result == AccountStore.LeaseResult.Spent) return Results.StatusCode(StatusCodes.Status402PaymentRequired);
            if (result == AccountStore.LeaseResult.Busy)
            {
                context.Response.Headers.RetryAfter = retryAfter.ToString();
                return Results.Conflict();
            }
            return Results.Json(new
            {
                lease_id = lease!.Id, api_key = lease.Key, expires_at = lease.KeyExpiresAt,
                max_session_duration_seconds = lease.Seconds, remaining_seconds = lease.Seconds
            });
        });

        app.MapPost("/v1/soniox/lease-progress", (HttpContext context, JsonElement body) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            var closed = body.TryGetProperty("closed", out var flag) && flag.ValueKind == JsonValueKind.True;
            var audio = body.TryGetProperty("audio_ms", out var ms) && ms.TryGetInt64(out var value) ? value : -1;
            if (audio < 0) return Results.BadRequest();
            return store.Charge(user, Text(body, "lease_id"), audio, closed) ? Results.NoContent() : Results.NotFound();
        });

        app.MapPost("/v1/client-events", (HttpContext context, JsonElement body) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            var type = Text(body, "error_type");
            if (type.Length is 0 or > 128) return Results.BadRequest();
            store.Record(user, type, body.TryGetProperty("stage", out var stage) ? stage.GetString() : null, now());
            return Results.NoContent();
        });

        // The developer window's performance report (DeveloperMetrics.Report JSON), kept as an event.
        app.MapPost("/v1/performance-reports", (HttpContext context, JsonElement body) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("stages", out var stages) || stages.ValueKind != JsonValueKind.Object) return Results.BadRequest();
            store.Record(user, "performance_report", $"{stages.EnumerateObject().Count()} stages", now());
            return Results.NoContent();
        });

        app.MapGet("/v1/transcripts", (HttpContext context) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            // A summary is the stored document without its entries, plus how many there are.
            var items = store.Transcripts(user).Select(document =>
            {
                var summary = new JsonObject();
                foreach (var (name, value) in document)
                    if (name != "entries") summary[name] = value?.DeepClone();
                summary["entryCount"] = document["entries"] is JsonArray entries ? entries.Count : 0;
                return summary;
            }).ToList();
            return Results.Json(new { items });
        });

        app.MapPost("/v1/transcripts/{id}", async (HttpContext context, string id) =>
        {
            if (Caller(context) is not { } user) return Results.Unauthorized();
            if (context.Request.ContentLength > TranscriptLimit) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            for (int read; (read = await context.Request.Body.ReadAsync(buffer)) > 0;)
            {
                if (body.Length + read > TranscriptLimit) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                body.Write(buffer, 0, read);
            }
            JsonObject? document;
            try { document = JsonNode.Parse(body.ToArray()) as JsonObject; }
            catch (JsonException) { return Results.BadRequest(); }
            if (document is null) return Results.BadRequest();
            store.Store(user, id, document);
            return Results.Json(new { id, bytes = body.Length });
        });

        app.MapGet("/v1/transcripts/{id}", (HttpContext context, string id) =>
            Caller(context) is not { } user ? Results.Unauthorized()
            : store.Transcript(user, id) is { } document ? Results.Json(document) : Results.NotFound());

        app.MapDelete("/v1/transcripts/{id}", (HttpContext context, string id) =>
            Caller(context) is not { } user ? Results.Unauthorized()
            : store.Delete(user, id) ? Results.Json(new { id, deleted = true }) : Results.NotFound());
    }

    static string Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    static bool Valid(string account, string password) => account.Length is > 0 and <= 254 && password.Length is >= 6 and <= 256;
}
