/*
 * Replays a WAV file offline through an energy voice detector, to compare the fixed threshold with
 * the adaptive one. The audio becomes mono 16 kHz frames of 20 ms, each measured by its RMS. The
 * fixed mode calls a frame speech at EnergyVad's 0.008; the adaptive mode at three times a noise
 * floor that falls quickly, rises slowly and barely moves during speech, never below 0.004.
 * Speech frames are kept together with a hangover of 300 ms, or 800 ms when extended.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TaldeRen.Audio;

public sealed record VadReplayResult(double InputSeconds, double SpeechSeconds, int Segments, int FramesKept, int TotalFrames)
{
    public string Summary() =>
        $"音频 {InputSeconds:0.0} 秒，检出语音 {SpeechSeconds:0.0} 秒，{Segments} 段；保留 {FramesKept}/{TotalFrames} 帧（{(TotalFrames == 0 ? 0 : FramesKept * 100.0 / TotalFrames):0.0}%）";
}

public static class VadReplay
{
    public static VadReplayResult Analyze(string path, bool adaptive, bool extended)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider provider = reader;
        if (provider.WaveFormat.Channels == 2) provider = new StereoToMonoSampleProvider(provider);
        if (provider.WaveFormat.Channels != 1) throw new ArgumentException("请选择单声道或双声道音频");
        if (provider.WaveFormat.SampleRate != 16000) provider = new WdlResamplingSampleProvider(provider, 16000);
        int hangover = extended ? 40 : 15, tail = 0, total = 0, voicedFrames = 0, kept = 0, segments = 0;
        double noise = -1;
        bool inSegment = false;
        var buffer = new float[320];
        int n;
        while ((n = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            double sum = 0;
            for (var i = 0; i < n; i++) { var v = Math.Clamp(buffer[i], -1f, 1f); sum += v * v; }
            var rms = Math.Sqrt(sum / n);
            if (noise < 0) noise = rms;
            var voiced = rms >= (adaptive ? Math.Max(0.004, noise * 3) : 0.008);
            // The floor follows quiet frames fast and louder ones slowly, so steady noise is learned
            // while a long utterance hardly lifts it.
            if (adaptive) noise += (rms - noise) * (rms < noise ? 0.1 : voiced ? 0.0005 : 0.02);
            total++;
            var keep = voiced;
            if (voiced) { voicedFrames++; tail = hangover; }
            else if (tail > 0) { tail--; keep = true; }
            if (keep) { kept++; if (!inSegment) segments++; }
            inSegment = keep;
        }
        return new(total * .02, voicedFrames * .02, segments, kept, total);
    }
}
