/*
 * Tracks whether a capture session is producing audio and text, and turns frame peaks and
 * timestamps into a display level and a health state. Start resets the session and must come
 * before Observe and MarkText, which do nothing while the session is stopped. Read measures every
 * age against one reading of the same monotonic clock. All state sits behind gate, so capture and
 * UI threads can call these methods at the same time.
 */
namespace TaldeRen.Core;

using System.Buffers.Binary;

public sealed record AudioActivitySnapshot(AudioHealth Health, double Level, TimeSpan? LastSound, TimeSpan? LastText);

/// <summary>采用单调时钟的轻量线程安全活动窗口，不会向下游传播隐私内容。</summary>
public sealed class AudioActivity(TimeProvider? time = null)
{
    private readonly TimeProvider clock = time ?? TimeProvider.System;
    private readonly object gate = new();
    private bool running;
    private bool hasFrame;
    private bool hasSound;
    private bool hasText;
    private long started, frameAt, soundAt, textAt;
    private double peak;

    public void Start()
    {
        lock (gate)
        {
            running = true;
            hasFrame = hasSound = hasText = false;
            peak = 0;
            started = clock.GetTimestamp();
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            running = false;
            peak = 0;
        }
    }

    public void Observe(AudioFrame frame)
    {
        var current = 0.0;
        // Peak absolute sample scaled by 32768, so a full-scale sample reads 1.0; a trailing odd
        // byte is skipped, and the scan runs outside the lock.
        for (var i = 0; i + 1 < frame.Pcm.Length; i += 2) current = Math.Max(current, Math.Abs((double)BinaryPrimitives.ReadInt16LittleEndian(frame.Pcm.AsSpan(i, 2))) / 32768.0);
        lock (gate)
        {
            if (!running) return;
            // The held peak decays by 0.8 per frame: a previous peak of 0.5 followed by a silent
            // frame gives 0.4.
            peak = Math.Max(current, peak * 0.8);
            frameAt = clock.GetTimestamp();
            hasFrame = true;
            if (current >= 0.001) { soundAt = frameAt; hasSound = true; }
        }
    }

    public void MarkText()
    {
        lock (gate) if (running) { hasText = true; textAt = clock.GetTimestamp(); }
    }

    public AudioActivitySnapshot Read()
    {
        lock (gate)
        {
            var now = clock.GetTimestamp();
            TimeSpan Age(long stamp) => clock.GetElapsedTime(stamp, now);
            // Maps the peak from -60..0 dBFS onto 0..100: a peak of 0.1 is -20 dB, giving
            // (40/60)*100 ≈ 66.7. The level is zero if the last frame is over 1s old, and the 1e-6
            // floor keeps Log10 away from zero.
            var level = hasFrame && Age(frameAt) < TimeSpan.FromSeconds(1)
                ? Math.Clamp((20 * Math.Log10(Math.Max(peak, .000001)) + 60) / 60 * 100, 0, 100)
                : 0.0;
            // Order matters: four seconds without frames reports NoCapture even inside the 3s
            // Checking grace. Degraded means sound is recent but no text arrived within 15s of
            // start, or the last text is over 15s old.
            var health = !running ? AudioHealth.Stopped
                : Age(hasFrame ? frameAt : started) > TimeSpan.FromSeconds(4) ? AudioHealth.NoCapture
                : Age(started) < TimeSpan.FromSeconds(3) ? AudioHealth.Checking
                : hasSound && Age(soundAt) <= TimeSpan.FromSeconds(8) ? (hasText || Age(started) <= TimeSpan.FromSeconds(15)) && (!hasText || Age(textAt) <= TimeSpan.FromSeconds(15)) ? AudioHealth.Normal : AudioHealth.Degraded
                : AudioHealth.Silent;
            return new AudioActivitySnapshot(health, running ? level : 0, hasSound ? Age(soundAt) : null, hasText ? Age(textAt) : null);
        }
    }
}
