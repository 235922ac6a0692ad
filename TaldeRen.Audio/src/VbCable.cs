/*
 * Recognizes the VB-CABLE pair by endpoint name: its playback end is "CABLE Input …", and what is
 * played there comes out of its recording end, "CABLE Output …".
 */
namespace TaldeRen.Audio;

public static class VbCable
{
    public static bool IsRecording(AudioDevice device) => device.Name.Contains("CABLE Output", StringComparison.OrdinalIgnoreCase);
    public static bool IsPlayback(AudioDevice device) => device.Name.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase);
    public static AudioDevice? FindRecording(IEnumerable<AudioDevice> devices) => devices.FirstOrDefault(d => d.Id is not null && IsRecording(d));
    public static AudioDevice? FindPlayback(IEnumerable<AudioDevice> devices) => devices.FirstOrDefault(d => d.Id is not null && IsPlayback(d));
}
