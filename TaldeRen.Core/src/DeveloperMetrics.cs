/*
 * Collects per-stage latency samples and named counters under one lock and renders them as
 * indented JSON. Observe keeps a rolling window for each stage, and Count adds to running totals.
 * Report derives count, mean, percentiles and max per stage, then adds advice for each stage whose
 * P95 exceeds a budget chosen from the stage name. Reset clears both collections.
 */
using System.Text.Json;
using System.Text.Encodings.Web;

namespace TaldeRen.Core;
public sealed class DeveloperMetrics
{
    private readonly object sync = new();
    private readonly Dictionary<string, Queue<double>> samples = [];
    private readonly Dictionary<string, long> counters = [];
    public void Reset() { lock (sync) { samples.Clear(); counters.Clear(); } }
    public void Observe(string stage, double milliseconds)
    {
        // NaN, infinite and negative durations are dropped without notice.
        if (!double.IsFinite(milliseconds) || milliseconds < 0) return;
        lock (sync)
        {
            if (!samples.TryGetValue(stage, out var queue)) samples[stage] = queue = new Queue<double>();
            queue.Enqueue(milliseconds);
            // The 2001st sample evicts the oldest, so each window holds at most 2000.
            if (queue.Count > 2000) queue.Dequeue();
        }
    }
    public void Count(string name, long value = 1) { lock (sync) counters[name] = counters.GetValueOrDefault(name) + value; }
    public string Report()
    {
        lock (sync)
        {
            var stageSummary = samples.ToDictionary(p => p.Key, p =>
            {
                var ordered = p.Value.Order().ToArray();
                // Nearest-rank percentiles: with 10 samples, p50 is index ceil(5)-1 = 4 and p95 is
                // index ceil(9.5)-1 = 9, the max. A queue exists only after its first sample, so
                // it is never empty here.
                return new { count = ordered.Length, meanMs = ordered.Average(), p50Ms = ordered[(int)Math.Ceiling(ordered.Length * .50) - 1], p95Ms = ordered[(int)Math.Ceiling(ordered.Length * .95) - 1], maxMs = ordered[^1] };
            });
            var advisories = new List<string>();
            // Budgets are 100 ms for names containing "queue" or "socket", 5 ms for exactly "vad",
            // and 1500 ms otherwise.
            foreach (var stage in stageSummary) if (stage.Value.p95Ms > (stage.Key.Contains("queue") ? 100 : stage.Key == "vad" ? 5 : stage.Key.Contains("socket") ? 100 : 1500)) advisories.Add($"{stage.Key}: P95={stage.Value.p95Ms:F1}ms，建议检查该阶段；跨网络指标包含网络与服务处理，不能独立归因。");
            var captured = counters.GetValueOrDefault("captured_audio_ms");
            var sent = counters.GetValueOrDefault("sent_audio_ms");
            if (captured > 0) advisories.Add($"采集{captured/1000.0:F2}s，发送{sent/1000.0:F2}s；过滤比例以累计计数为准，待发送前缓冲不等于已过滤。音频上传量不代表服务商账单减少。");
            return JsonSerializer.Serialize(new { counters, stages = stageSummary, analysis = advisories, window = "latest 2000 samples per stage", note = "Send completion is local socket acceptance, not server receipt. Hardware capture, provider internal latency and physical speaker latency are not observable." }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
    }
}
