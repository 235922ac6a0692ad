/*
 * Signs in at start with the saved account whose automatic sign-in is on, reads the account's quota
 * for the key status line, and sends the developer window's performance report to the account
 * service when it closes. accountSigningIn keeps the account button disabled while the sign-in
 * runs; serviceAccountLifetime ends the account calls when the window closes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows;
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    private async void SetupServiceAccount()
    {
        Closed += (_, _) => serviceAccountLifetime.Cancel();
        try
        {
            var options = Options().Soniox;
            if (new SavedAccountStore(options.BrokerUrl).Load() is { AutoLogin: true } saved)
            {
                accountSigningIn = true;
                SetControls();
                try
                {
                    using var accounts = new UserAccountClient(options);
                    var login = await accounts.LoginAsync(saved.Account, saved.Password, false, serviceAccountLifetime.Token);
                    Environment.SetEnvironmentVariable(options.AccessTokenEnvironmentVariable, login.AccessToken);
                    SetTranscriptAccount(options, login.AccessToken, login.User?.Id);
                }
                finally
                {
                    accountSigningIn = false;
                    if (!serviceAccountLifetime.IsCancellationRequested) SetControls();
                }
            }
            // A token set outside the program (or just now) has its quota read the same way.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.AccessTokenEnvironmentVariable))) return;
            using var broker = new SonioxKeyBroker(options);
            var usage = await broker.GetUsageAsync(serviceAccountLifetime.Token);
            usageSummary = UsageTime.Format(SonioxLiveUsage.Remaining(usage, options), usage.LimitSeconds)
                + (usage.IsEstimate ? " · 实时估算" : "");
            SetControls();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            log.Write("Automatic sign-in or quota check failed", exception);
            if (!serviceAccountLifetime.IsCancellationRequested)
                SpeakStatus.Text = exception is ServiceAccessException ? exception.Message : "自动登录失败，请点击登录账户重试。";
        }
    }

    /// <summary>
    /// Posts the developer window's reportJson (stage statistics and counters only: no audio,
    /// captions or credentials) to the account service; without a signed-in account it does nothing.
    /// A failed report only goes to the log.
    /// </summary>
    private async void SendPerformanceReportIfAuthenticated()
    {
        try
        {
            var options = Options().Soniox;
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.AccessTokenEnvironmentVariable)) ||
                string.IsNullOrEmpty(reportJson)) return;
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
            using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/performance-reports"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.GetAccessToken());
            request.Content = new StringContent(reportJson, Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request, serviceAccountLifetime.Token);
            if (!response.IsSuccessStatusCode) log.Write($"Performance report refused (HTTP {(int)response.StatusCode})");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { log.Write("Performance report failed", exception); }
    }
}
