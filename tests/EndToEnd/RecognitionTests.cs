using System.Threading.Channels;
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.Tests.EndToEnd;

[Collection("stand-ins")]
public class RecognitionTests(StandIns standIns)
{
    /// <summary>
    /// Any other name, such as WebSocket, uses the generic recognizer endpoint with the key
    /// variable the fixture set.
    /// </summary>
    async Task<AsrOptions> Options(string provider) => provider switch
    {
        "Soniox" => new AsrOptions { Provider = provider, Soniox = await standIns.SignInAsync() },
        "Local" => new AsrOptions { Provider = provider, Local = StandIns.Local },
        "Deepgram" => new AsrOptions { Provider = provider, Deepgram = standIns.Deepgram() },
        _ => new AsrOptions { Provider = provider, Endpoint = standIns.Ws + "v1/recognize", ApiKeyEnvironmentVariable = StandIns.RecognizerVariable }
    };

    static async Task<(List<Transcript> Partials, List<Transcript> Finals)> RunAsync(AsrOptions options, List<AudioFrame> audio)
    {
        var worker = new RecognitionWorker(new ConfiguredProviderFactory(options), new EnergyVad(), new NoLog());
        var partials = new List<Transcript>(); var finals = new List<Transcript>();
        var heard = new TaskCompletionSource();
        // Events may arrive on other threads, so both lists are locked.
        worker.Partial += (_, t) => { lock (partials) partials.Add(t); };
        // The second final releases the wait below, since TwoStretches holds exactly two voiced
        // stretches.
        worker.Final += (_, t) => { lock (finals) { finals.Add(t); if (finals.Count == 2) heard.TrySetResult(); } };
        var frames = Channel.CreateUnbounded<AudioFrame>();
        foreach (var frame in audio) frames.Writer.TryWrite(frame);
        // The worker detaches its handlers before closing a session, so the audio (as in a live
        // capture) only ends once the service has answered or the worker has stopped.
        var run = worker.RunAsync(frames.Reader, CancellationToken.None);
        // WhenAny never throws; a worker failure surfaces from the WaitAsync below.
        await Task.WhenAny(run, heard.Task, Task.Delay(TimeSpan.FromSeconds(30)));
        frames.Writer.Complete();
        // Rethrows the worker's exception, or throws TimeoutException after 30 s.
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        return (partials, finals);
    }

    [Theory]
    [InlineData("Soniox")]
    [InlineData("Local")]
    [InlineData("Deepgram")]
    [InlineData("WebSocket")]
    public async Task TwoVoicedStretchesGiveTwoFinalTranscripts(string provider)
    {
        var (partials, finals) = await RunAsync(await Options(provider), StandIns.TwoStretches());
        Assert.NotEmpty(partials);
        Assert.Equal(2, finals.Count);
        Assert.StartsWith("Utterance 1, 0.6 seconds, level -1", finals[0].Text);
        Assert.StartsWith("Utterance 2, 0.8 seconds, level -2", finals[1].Text);
        if (provider == "Soniox")
        {
            // These are the first nine characters of each translation, the part that names the
            // utterance and its length.
            Assert.Equal(["第1句，长0.6秒", "第2句，长0.8秒"], finals.Select(f => f.Translation![..9]));
            Assert.All(finals, f => Assert.Equal(("en", "zh"), (f.SourceLanguage, f.TargetLanguage)));
        }
        if (provider == "Deepgram") Assert.All(finals, f => Assert.Equal("en", f.SourceLanguage));
    }

    [Fact]
    public async Task SonioxSpeakersFollowThePitchWhenDiarizationIsOn()
    {
        var options = await Options("Soniox");
        options = options with { Soniox = options.Soniox with { EnableSpeakerDiarization = true } };
        // With secondHz at 440, the second stretch is pitched an octave above the first stretch's
        // 220 Hz.
        var (_, finals) = await RunAsync(options, StandIns.TwoStretches(secondHz: 440));
        Assert.Equal(["1", "2"], finals.Select(f => f.SpeakerId));
        Assert.All(finals, f => Assert.StartsWith("第", f.Translation));
    }

    [Fact]
    public async Task SpentMonthStopsTheSonioxRecognitionWorker()
    {
        var options = await Options("Soniox");
        using (var broker = new SonioxKeyBroker(options.Soniox))
        {
            var progress = new SonioxLeaseProgress(options.Soniox, await broker.IssueAsync("transcribe_websocket", default));
            // Charges 1,800,000 on one lease, the whole 1,800 s month, then waits for the charge
            // to land.
            progress.Add(1_800_000);
            await progress.DisposeAsync();
            await AccountTests.Eventually(() => broker.GetUsageAsync(default), u => u.RemainingSeconds == 0);
        }
        // RunAsync rethrows the worker's failure, since Soniox recognition is refused once nothing
        // is left.
        await Assert.ThrowsAsync<ServiceAccessException>(() => RunAsync(options, StandIns.TwoStretches()));
    }

    [Fact]
    public async Task TranslationWorkerTranslatesAndSpeaksThroughTheOfflineEngine()
    {
        await using var engine = new LocalTranslationEngine(StandIns.Local);
        await engine.ValidateAsync("en", "zh", true, default);
        var output = new Captured();
        // An auto source lets each transcript's SourceLanguage decide, and output receives the
        // spoken audio.
        var worker = new TranslationWorker(engine, "auto", "zh", new NoLog(), output, speaker: 1);
        var results = new List<TranslationResult>();
        worker.Translated += (_, r) => results.Add(r);
        worker.Enqueue(new Transcript("Utterance 3, 1.2 seconds, level -14 dB.", true) { SourceLanguage = "en" });
        worker.Enqueue(new Transcript("hello meeting today", true) { SourceLanguage = "en" });
        // Complete lets RunAsync end once both queued transcripts are done.
        worker.Complete();
        await worker.RunAsync(default).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(["第3句，长1.2秒，音量-14分贝。", "你好 会议 今天"], results.Select(r => r.Translated));
        // One 80 ms tone or pause (3,840 bytes at 24 kHz) per character of each translation.
        Assert.Equal(results.Select(r => r.Translated.Length * 3840), output.Audio.Select(a => a.Pcm.Length));
        // Every clip is at 24 kHz, which the 3,840-byte count above assumes: 24,000 × 0.08 s × 2
        // bytes.
        Assert.All(output.Audio, a => Assert.Equal(24000, a.SampleRate));
        // An unknown target language fails validation with IOException.
        await Assert.ThrowsAsync<IOException>(() => engine.ValidateAsync("en", "xx", false, default));
    }

    /// <summary>
    /// Records what the worker would play and completes at once, so no sound device is needed.
    /// </summary>
    sealed class Captured : IAudioOutput
    {
        public readonly List<SynthesizedAudio> Audio = [];
        public Task PlayAsync(SynthesizedAudio audio, CancellationToken token) { Audio.Add(audio); return Task.CompletedTask; }
    }
}
