/*
 * Describes one audio frame: 320 samples at 16,000 Hz is 20 ms, and ByteCount is 640 at two bytes
 * per sample.
 */
namespace TaldeRen.Core;

/// <param name="Pcm">不含协议头的 16-bit little-endian PCM 内容。</param>
public sealed record AudioFrame(byte[] Pcm, long Sequence, DateTimeOffset Timestamp)
{
    public const int SampleRate = 16_000;
    public const int Samples = 320;
    public const int ByteCount = Samples * 2;
    /// <summary>进入本地处理队列时的单调时钟刻度，不随系统挂钟跳变而改变。</summary>
    public long ReadyTimestamp { get; init; } = System.Diagnostics.Stopwatch.GetTimestamp();
}
