/*
 * Gets short-lived keys for the speech service, reads usage and reports client errors through the
 * company key service. Each call sends the bearer access token from options to a path built by
 * BrokerEndpoint. IssueAsync sorts failures into three kinds: AsrRetryException with a wait for
 * 409 and 429, ServiceAccessException for account problems, and IOException for everything else.
 * It then checks the returned lease before handing it back. ReportErrorAsync swallows every
 * failure of its send.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TaldeRen.Core;

namespace TaldeRen.ASR;

/// <summary>
/// 只通过本机 HttpClient 请求临时 Key。永久 Soniox Key 不进入本方法，也不进入日志或异常。
/// </summary>
public sealed class SonioxKeyBroker(SonioxOptions options, HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply is not a success and ends in the generic
    /// IOException branch of IssueAsync. A handler passed in is owned here and is disposed along
    /// with the client.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
    {
        // Response bodies are buffered up to 16 KB, so a larger reply fails the request instead of
        // being read.
        Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 16 * 1024
    };

    public async Task<SonioxLease> IssueAsync(string usageType, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/soniox/temporary-key"));
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", options.GetAccessToken());
        request.Content = JsonContent.Create(new { usage_type = usageType, live_usage = true });
        using var response = await http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            // 409 通常表示远端仍在等待上一会话释放 Soniox 单连接额度。
            // 这是可恢复的短暂占用，因此不要求用户刷新令牌，而是清晰等待后自动重试。
            if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests)
            {
                // A missing Retry-After, or one given as a date, falls back to 5 s. The clamp
                // keeps the wait between 1 and 600 s: 0.4 s truncates to 0 and becomes 1, and 3600
                // s becomes 600.
                var retryAfter = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 5;
                var seconds = Math.Clamp((int)retryAfter, 1, 600);
                throw new AsrRetryException(response.StatusCode == HttpStatusCode.Conflict
                    ? $"正在等待上一连接释放，{seconds} 秒后自动重试；可随时停止。"
                    : $"授权申请过于频繁，{seconds} 秒后重试；可随时停止。",
                    TimeSpan.FromSeconds(seconds));
            }
            // 401 and 403 ask the user to reconnect, and 402 means the monthly quota is spent. Any
            // other status, including redirects and 5xx, is reported as a passing outage.
            Exception denied = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new ServiceAccessException("访问令牌无效或用户已停用，请重新连接账户。"),
                HttpStatusCode.PaymentRequired => new ServiceAccessException("本月免费 30 分钟额度已用完，请等待下月重置或联系管理员。"),
                _ => new IOException($"临时授权服务暂不可用（HTTP {(int)response.StatusCode}）。")
            };
            throw denied;
        }
        var lease = await response.Content.ReadFromJsonAsync<SonioxLease>(token)
            ?? throw new IOException("临时授权响应为空。");
        // The lease is accepted only with the temporary-key prefix, a duration of 1 to 18 000 s
        // and an expiry still in the future. Anything else is reported like a broken response.
        if (!lease.ApiKey.StartsWith("snx_temp_", StringComparison.Ordinal)
            || lease.DurationSeconds is < 1 or > 18_000
            || lease.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new IOException("临时授权响应无效或已过期。");
        return lease;
    }

    public async Task<SonioxUsage> GetUsageAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, options.BrokerEndpoint("v1/usage"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.GetAccessToken());
        using var response = await http.SendAsync(request, token);
        // Unlike IssueAsync, every failed status here maps to the same access error.
        if (!response.IsSuccessStatusCode)
            throw new ServiceAccessException("无法读取额度，请检查服务地址与访问令牌。");
        return await response.Content.ReadFromJsonAsync<SonioxUsage>(token)
            ?? throw new IOException("额度响应为空。");
    }

    /// <summary>仅向服务端标准化、已脱敏的错误标识发送；失败不影响正在运行的字幕。</summary>
    public async Task ReportErrorAsync(string errorCode, string stage, CancellationToken token)
    {
        // The report gets at most 2 s and also stops on the caller's cancellation. Any failure,
        // including that timeout, is swallowed so captions keep running.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/client-events"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.GetAccessToken());
            request.Content = JsonContent.Create(new { error_type = errorCode, stage });
            using var response = await http.SendAsync(request, timeout.Token);
        }
        catch (Exception)
        {
            // 诊断上报不能成为主流程失败原因。
        }
    }
    public void Dispose() => http.Dispose();
}
