/*
 * Wraps the account broker's auth endpoints. Login or registration posts credentials and returns a
 * validated token record, a separate call requests an emailed verification code before
 * registering, and logout revokes the bearer token held by the options. Every request goes through
 * one shared HttpClient, and non-success statuses become ServiceAccessException with a user-facing
 * message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TaldeRen.Core;

namespace TaldeRen.ASR;

public sealed record UserAccountIdentity(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

public sealed class UserAccountLogin
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = "";
    [JsonPropertyName("user")]
    public UserAccountIdentity User { get; init; }
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }
    [JsonPropertyName("usage")]
    public SonioxUsage Usage { get; init; }
}

public sealed class UserAccountClient(SonioxOptions options, HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// Redirects are not followed, calls time out after 15 seconds, and a response body over 16 KB
    /// fails rather than being buffered.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = 16 * 1024
    };

    public async Task<UserAccountLogin> LoginAsync(
        string account,
        string password,
        bool register,
        CancellationToken token,
        string? email = null,
        string? code = null)
    {
        // Blank or overlong accounts and passwords outside 6–256 characters are rejected before
        // any request, so a 5-character password throws ArgumentException.
        if (string.IsNullOrWhiteSpace(account) || account.Length > 254 || password.Length < 6 || password.Length > 256)
            throw new ArgumentException("请填写账号和至少6位密码。");
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            options.BrokerEndpoint(register ? "v1/auth/register" : "v1/auth/login"));
        // Registration always sends the email and code fields, as empty strings when they are not
        // given. The account is trimmed in both bodies, but the password is sent as typed.
        request.Content = register
            ? JsonContent.Create(new { account = account.Trim(), password, email = email ?? "", code = code ?? "" })
            : JsonContent.Create(new { account = account.Trim(), password });
        using var response = await http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            // Conflict and Forbidden get their own messages only when registering. During login
            // they fall through to the generic unavailable message.
            var reason = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "账号或密码错误，或账户不可用。",
                HttpStatusCode.Conflict when register => "账号已存在，请直接登录。",
                HttpStatusCode.Forbidden when register => "暂未开放注册，请联系管理员。",
                HttpStatusCode.BadRequest => register
                    ? "请检查账号、邮箱和验证码；验证码10分钟有效，密码至少6位。"
                    : "请检查账号格式，密码至少6位。",
                HttpStatusCode.TooManyRequests => "操作过于频繁，请稍后再试。",
                _ => "账户服务暂不可用，请稍后重试。"
            };
            throw new ServiceAccessException(reason);
        }
        var result = await response.Content.ReadFromJsonAsync<UserAccountLogin>(token)
            ?? throw new System.IO.IOException("登录响应为空。");
        // A token shorter than 20 characters or an expiry already in the past counts as a bad
        // response, so callers only receive unexpired logins.
        if (result.AccessToken.Length < 20 || result.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new System.IO.IOException("登录响应无效，请重试。");
        return result;
    }

    public async Task SendEmailCodeAsync(string email, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/auth/email-code"));
        request.Content = JsonContent.Create(new
        {
            email,
            language = System.Globalization.CultureInfo.CurrentUICulture.Name
        });
        using var response = await http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
            throw new ServiceAccessException(
                response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "验证码发送过于频繁，请稍后再试。"
                    : "验证码邮件发送失败，请检查邮箱或稍后重试。");
    }

    // Revokes the bearer token on the service. 退出时吊销服务端 token。
    public async Task LogoutAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/auth/logout"));
        // Revocation authenticates with the token stored in the options rather than one passed in.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.GetAccessToken());
        request.Content = JsonContent.Create(new { });
        // The status code is not inspected, so only transport errors, timeouts or cancellation
        // make logout throw.
        using var response = await http.SendAsync(request, token);
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one the caller supplied.
    /// </summary>
    public void Dispose() => http.Dispose();
}
