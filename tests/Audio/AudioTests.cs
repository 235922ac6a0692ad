using System.Buffers.Binary;
using NAudio.Wave;
using TaldeRen.Audio;
using TaldeRen.Core;

namespace TaldeRen.Tests.Audio;

/// <summary>Writes 16 kHz mono 16-bit WAV files from a sample function, deleted with the test.</summary>
sealed class TempWav : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"taldeRen-{Guid.NewGuid():N}.wav");

    public TempWav(double seconds, Func<double, double> sample)
    {
        using var writer = new WaveFileWriter(Path, new WaveFormat(16000, 16, 1));
        for (var i = 0; i < (int)(seconds * 16000); i++) writer.WriteSample((float)sample(i / 16000.0));
    }

    public void Dispose() => File.Delete(Path);
}

public class AudioProcessorTests
{
    [Fact]
    public void StereoFloatBecomesNumberedMonoFramesWithChannelsAveraged()
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        var processor = new AudioProcessor(format);
        // 300 ms of left 0.5 and right -0.1, which average to 0.2.
        var bytes = new byte[48000 * 3 / 10 * 8];
        for (var i = 0; i < bytes.Length; i += 8)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i), 0.5f);
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i + 4), -0.1f);
        }
        var frames = processor.Push(bytes).ToList();

        Assert.InRange(frames.Count, 8, 11);
        Assert.Equal(Enumerable.Range(0, frames.Count).Select(i => (long)i), frames.Select(f => f.Sequence));
        Assert.All(frames, f => Assert.Equal(640, f.Pcm.Length));
        // Past the resampler's start-up, the level settles on the average: 0.2 * 32767.
        var settled = BinaryPrimitives.ReadInt16LittleEndian(frames[^1].Pcm.AsSpan(320));
        Assert.InRange(settled, 6400, 6700);
        // Later pushes continue the numbering of the same instance.
        Assert.Equal(frames.Count, processor.Push(bytes).First().Sequence);
    }
}

public class LocalVadTestTests
{
    [Fact]
    public void ToneBurstsKeepTheirEnergyWhileFaintNoiseOutsidePreRollIsRemoved()
    {
        // 1 s faint hum (±3, below SilenceFilter's floor), 0.5 s tone, 1 s silence, 0.5 s tone, 1 s silence.
        using var wav = new TempWav(4, t =>
            t < 1 ? (Math.Floor(t * 16000) % 2 == 0 ? 3 : -3) / 32768.0 :
            t is >= 1 and < 1.5 or >= 2.5 and < 3 ? 0.3 * Math.Sin(2 * Math.PI * 440 * t) : 0);

        var result = LocalVadTest.Run(wav.Path);

        // 100 padding frames before, 200 of audio and 150 padding frames after.
        Assert.Equal(9.0, result.InputSeconds, 3);
        // Sent: 25 pre-roll + 25 tone + 50 hangover + 25 tone + 50 hangover = 175 frames.
        Assert.Equal(3.5, result.SentSeconds, 3);
        Assert.Equal(175 * 640, result.FilteredPcm.Length);
        // The first 25 hum frames fall out of the pre-roll; the last 25 are sent ahead of the tone.
        Assert.Equal(25, result.NonzeroFramesRemoved);
        Assert.True(result.RetainedEnergyPercent is > 99.9 and < 100);
    }

    [Fact]
    public void FilesOverFiveMinutesAreRefused()
    {
        using var wav = new TempWav(301, _ => 0);
        Assert.Throws<ArgumentException>(() => LocalVadTest.Run(wav.Path));
    }
}

public class VadReplayTests
{
    [Theory]
    // The fixed threshold hears the steady hum as speech throughout.
    [InlineData(false, false, 1, 200, 4.0)]
    // The adaptive floor learns the hum; the 300 ms hangover leaves the 500 ms gap open.
    [InlineData(true, false, 2, 80, 1.0)]
    // The 800 ms hangover bridges the gap and runs on past the second burst.
    [InlineData(true, true, 1, 115, 1.0)]
    public void AdaptiveFollowsTheNoiseFloorAndExtendedBridgesShortGaps(bool adaptive, bool extended, int segments, int kept, double speech)
    {
        // A 100 Hz hum of RMS 0.012 throughout, with loud tone bursts at 1.0-1.5 s and 2.0-2.5 s.
        using var wav = new TempWav(4, t => 0.017 * Math.Sin(2 * Math.PI * 100 * t) +
            (t is >= 1 and < 1.5 or >= 2 and < 2.5 ? 0.3 * Math.Sin(2 * Math.PI * 440 * t) : 0));

        var result = VadReplay.Analyze(wav.Path, adaptive, extended);

        Assert.Equal((segments, kept, 200), (result.Segments, result.FramesKept, result.TotalFrames));
        Assert.Equal(speech, result.SpeechSeconds, 3);
        Assert.Contains($"{segments} 段", result.Summary());
    }
}

public class DeviceBindingTests
{
    static readonly AudioDevice Default = new(null, "系统默认设备（自动跟随）"), CableRecording = new("cable-rec", "CABLE Output (VB-Audio Virtual Cable)"),
        Voicemeeter = new("vm", "VoiceMeeter Output (VB-Audio VoiceMeeter VAIO)"), Realtek = new("mic1", "麦克风 (Realtek Audio)"),
        Usb = new("mic2", "USB Microphone"), Speakers = new("spk", "扬声器 (Realtek Audio)"), CablePlayback = new("cable-play", "CABLE Input (VB-Audio Virtual Cable)");
    static readonly AudioDevice[] Inputs = [Default, CableRecording, Voicemeeter, Realtek, Usb], Outputs = [Speakers, CablePlayback];

    [Fact]
    public void AutomaticIgnoresSavedChoicesAndPrefersSystemMicrophoneAndCable()
    {
        var binding = DeviceBindingPolicy.Resolve(Inputs, Outputs, "mic2", automatic: true, "vm", "spk");
        Assert.Equal(new DeviceBinding(Usb, CablePlayback, false, false), binding);
        // Without a system microphone among the physical ones, the first physical one is taken.
        Assert.Equal(Realtek, DeviceBindingPolicy.Resolve(Inputs, Outputs, "vm", true, null, null).Microphone);
    }

    [Fact]
    public void ManualKeepsSavedChoicesEvenAVirtualMicrophone()
    {
        var binding = DeviceBindingPolicy.Resolve(Inputs, Outputs, "mic2", automatic: false, "vm", "spk");
        Assert.Equal(new DeviceBinding(Voicemeeter, Speakers, false, false), binding);
    }

    [Fact]
    public void ManualFallsBackWhenSavedDevicesAreGoneAndNeverPicksTheCableRecordingEnd()
    {
        // A saved CABLE Output microphone is never used; a physical one replaces it and is reported.
        var binding = DeviceBindingPolicy.Resolve(Inputs, Outputs, null, automatic: false, "cable-rec", "gone");
        Assert.Equal(new DeviceBinding(Realtek, CablePlayback, true, true), binding);
        // An unplugged saved microphone falls back to the system one and says so.
        binding = DeviceBindingPolicy.Resolve(Inputs, Outputs, "mic2", automatic: false, "gone", "spk");
        Assert.Equal(new DeviceBinding(Usb, Speakers, true, false), binding);
        // With only virtual inputs and no cable playback end, nothing is bound and both fall back.
        binding = DeviceBindingPolicy.Resolve([CableRecording, Voicemeeter], [Speakers], null, false, "gone", "gone");
        Assert.Equal(new DeviceBinding(null, null, true, true), binding);
        Assert.True(DeviceBindingPolicy.IsVirtualMicrophone(CableRecording));
    }
}

public class DeviceProbeTests
{
    static byte[] Tone(double frequency, double amplitude, int samples = 320)
    {
        var pcm = new byte[samples * 2];
        for (var i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / 16000.0)));
        return pcm;
    }

    [Fact]
    public void RmsMeasuresFullScaleAndRejectsEmptyOrOddInput()
    {
        var square = new byte[640];
        for (var i = 0; i < 320; i++) BinaryPrimitives.WriteInt16LittleEndian(square.AsSpan(i * 2), (short)(i % 2 == 0 ? 16384 : -16384));
        Assert.Equal(0.5, DeviceProbe.Rms(square), 6);
        Assert.Equal(0, DeviceProbe.Rms([]));
        Assert.Equal(0, DeviceProbe.Rms(square.AsSpan(0, 3)));
    }

    [Fact]
    public void TonePowerPicksOutTheTestToneOnly()
    {
        // The cable test's tone, amplitude 2200, gives about A²/4 and passes its 2e-4 threshold.
        var expected = Math.Pow(2200 / 32768.0, 2) / 4;
        Assert.Equal(expected, DeviceProbe.TonePower(Tone(731, 2200)), 4);
        Assert.True(DeviceProbe.TonePower(Tone(1000, 2200)) < 2e-5);
        Assert.Equal(0, DeviceProbe.TonePower([]));
    }
}

public class ProcessChoiceTests
{
    [Fact]
    public void EnumerateLeavesOutThisProcessAndSortsByName()
    {
        var choices = ProcessChoice.Enumerate();
        Assert.DoesNotContain(choices, c => c.Id == Environment.ProcessId);
        Assert.Equal(choices.OrderBy(c => c.Name).ThenBy(c => c.Id), choices);
    }
}
