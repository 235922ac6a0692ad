/*
 * Estimates prepaid seconds left by subtracting audio that live sessions in this process counted
 * but have not yet reported. Leases register a counter reader under a scope hashed from the broker
 * address and access token, and only leases with a matching scope are summed.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TaldeRen.ASR;

public static class SonioxLiveUsage
{
    static readonly ConcurrentDictionary<string, Entry> entries = new();
    static long order;
    public static string Scope(SonioxOptions options) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(options.BrokerEndpoint("").AbsoluteUri + "\n" + options.GetAccessToken())));
    internal static void Register(string id, string scope, Func<long> value)
    {
        entries[id] = new(scope, value, Interlocked.Increment(ref order));
        // Caps the table at 256 entries, dropping the earliest registered ids first.
        if (entries.Count > 256)
            foreach (var pair in entries.OrderBy(p => p.Value.Order).Take(entries.Count - 256))
                entries.TryRemove(pair.Key, out _);
    }
    public static int Remaining(SonioxUsage usage, SonioxOptions options)
    {
        if (!usage.IsEstimate || usage.EstimatedRemainingSeconds is null) return usage.RemainingSeconds;
        var scope = Scope(options);
        long milliseconds = 0;
        foreach (var lease in usage.LiveLeases)
            if (entries.TryGetValue(lease.Id, out var entry) && entry.Scope == scope)
                milliseconds += Math.Max(0, entry.Millis() - lease.ReportedAudioMs);
        // Example: 120 estimated seconds with 35,000 ms counted against 20,000 reported gives 120
        // minus 15, so 105; the result never drops below zero.
        return Math.Max(0, usage.EstimatedRemainingSeconds.Value - (int)Math.Min(int.MaxValue, milliseconds / 1000));
    }
    sealed record Entry(string Scope, Func<long> Millis, long Order);
}
