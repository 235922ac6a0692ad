/*
 * Tags a copied capture buffer with its Stopwatch timestamp at creation.
 */
using System.Diagnostics;

namespace TaldeRen.Audio;

internal sealed record CapturePacket(byte[] Pcm)
{
    public long CapturedAt { get; } = Stopwatch.GetTimestamp();
}
