/*
 * Treats a frame as speech when its RMS amplitude, scaled so that full scale is 1.0, reaches the
 * threshold (default 0.008).
 */
using System.Buffers.Binary;

namespace TaldeRen.Core;

/// <summary>默认的本地能量门限；没有发声时不会向服务端发送 PCM。</summary>
public sealed class EnergyVad(double threshold = 0.008) : IVoiceActivityDetector
{
    private double threshold = threshold;
    public bool IsSpeech(AudioFrame frame)
    {
        var sum = 0.0;
        for (var i = 0; i < frame.Pcm.Length; i += 2)
        {
            var v = BinaryPrimitives.ReadInt16LittleEndian(frame.Pcm.AsSpan(i)) / 32768.0;
            sum += v * v;
        }
        // The length check runs first, so an empty frame returns false without evaluating 0/0.
        return frame.Pcm.Length != 0 && Math.Sqrt(sum / (frame.Pcm.Length / 2)) >= threshold;
    }
}
