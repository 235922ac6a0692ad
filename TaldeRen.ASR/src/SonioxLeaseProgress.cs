/*
 * Reports a lease's accumulated audio milliseconds to the broker every five seconds, and once
 * more, marked closed, after disposal. Callers feed the counter through Add. The same counter is
 * registered with SonioxLiveUsage so remaining-time estimates include audio not yet reported.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TaldeRen.ASR;

public sealed class SonioxLeaseProgress : IAsyncDisposable
{
    readonly SonioxLease lease;
    readonly SonioxOptions options;
    readonly string token;
    readonly CancellationTokenSource lifetime = new();
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 16_384 };
    readonly Counter counter = new();
    /// <summary>
    /// A class so that Add and the registered reader delegate share one field; Interlocked keeps
    /// the 64-bit read whole.
    /// </summary>
    sealed class Counter { public long Milliseconds; public long Read() => Interlocked.Read(in Milliseconds); }
    int completed; readonly Task loop;
    public SonioxLeaseProgress(SonioxOptions options, SonioxLease lease)
    {
        this.options = options; this.lease = lease; token = options.GetAccessToken();
        if (lease.Id.Length > 0) SonioxLiveUsage.Register(lease.Id, SonioxLiveUsage.Scope(options), counter.Read);
        loop = Task.Run(RunAsync);
    }
    public void Add(long value) { if (value > 0) Interlocked.Add(ref counter.Milliseconds, value); }
    async Task ReportAsync(bool closed, CancellationToken cancellation)
    {
        if (lease.Id.Length == 0) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, options.BrokerEndpoint("v1/soniox/lease-progress"));
        request.Headers.Authorization = new("Bearer", token);
        // Reported audio is capped at the lease duration, so 90 s counted on a 60 s lease sends
        // 60,000.
        request.Content = JsonContent.Create(new { lease_id = lease.Id, audio_ms = Math.Min(counter.Read(), lease.DurationSeconds * 1000L), closed });
        using var response = await http.SendAsync(request, cancellation);
    }
    async Task RunAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(lifetime.Token))
                try { await ReportAsync(false, lifetime.Token); }
                catch (Exception) when (!lifetime.IsCancellationRequested) { }
        }
        catch (OperationCanceledException) { }
    }
    public ValueTask DisposeAsync()
    {
        // Only the first dispose cancels and starts the final report, and it returns without
        // waiting for that report.
        if (Interlocked.Exchange(ref completed, 1) == 0)
        {
            lifetime.Cancel();
            _ = FinishAsync();
        }
        return default;
    }
    async Task FinishAsync()
    {
        try
        {
            // The loop is awaited first so the closed report is never sent alongside a periodic
            // one.
            await loop;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await ReportAsync(true, timeout.Token);
        }
        catch (Exception) { }
        finally { http.Dispose(); lifetime.Dispose(); }
    }
}
