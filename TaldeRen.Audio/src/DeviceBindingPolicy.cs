/*
 * Chooses a microphone and an output device, and uses saved choices only when automatic is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldeRen.Audio;

public sealed record DeviceBinding(AudioDevice? Microphone, AudioDevice? Output, bool MicrophoneFallback, bool OutputFallback);

public static class DeviceBindingPolicy
{
    /// <summary>
    /// Matching ignores case, so any name containing one of these words counts as virtual.
    /// </summary>
    public static bool IsVirtualMicrophone(AudioDevice device) =>
        VbCable.IsRecording(device) ||
        new[] { "virtual", "虚拟", "voicemeeter", "stereo mix", "立体声混音", "what u hear", "obs audio" }
            .Any(word => device.Name.Contains(word, StringComparison.OrdinalIgnoreCase));

    public static DeviceBinding Resolve(
        IEnumerable<AudioDevice> inputs, IEnumerable<AudioDevice> outputs, string? systemMicrophone,
        bool automatic, string? savedMicrophone, string? savedOutput)
    {
        // Drops null-Id entries, such as Enumerate's default placeholder, and any device
        // VbCable.IsRecording accepts.
        var capture = inputs.Where(d => d.Id is not null && !VbCable.IsRecording(d)).ToArray();
        var playback = outputs.Where(d => d.Id is not null).ToArray();
        AudioDevice? microphone = automatic ? null : capture.FirstOrDefault(d => d.Id == savedMicrophone);
        var physical = capture.Where(d => !IsVirtualMicrophone(d)).ToArray();
        // With no saved match, prefers the physical device whose Id equals systemMicrophone, then
        // the first physical one; a saved virtual microphone still wins in manual mode.
        microphone ??= physical.FirstOrDefault(d => d.Id == systemMicrophone) ?? physical.FirstOrDefault();
        AudioDevice? preferredOutput = automatic ? null : playback.FirstOrDefault(d => d.Id == savedOutput);
        var output = preferredOutput ?? VbCable.FindPlayback(playback);

        // Each fallback is true only in manual mode when a saved Id finds no match, even if a
        // physical microphone or VbCable.FindPlayback supplies a device.
        return new(microphone, output, !automatic && savedMicrophone is not null && microphone?.Id != savedMicrophone,
            !automatic && savedOutput is not null && preferredOutput is null);
    }
}
