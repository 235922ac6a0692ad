using System.Diagnostics;
using System.Threading.Channels;
using TaldeRen.App;
using TaldeRen.ASR;
using TaldeRen.Core;
using TaldeRen.Tests.EndToEnd;

namespace TaldeRen.Tests.Lanes;

/// <summary>
/// The lane below the window, put together as RunLaneAsync and StartSpeechLane do it (their window
/// parts left out), run against the stand-ins. A capture feeds two voiced stretches and then quiet
/// frames every 20 ms, as a live device does, until the test stops the lane.
/// </summary>
[Collection("stand-ins")]
public class LaneTests(StandIns standIns)
{
    /// <summary>
    /// One snapshot of a lane: the captions so far, the output, the audio activity and the
    /// exception that ended the lane, if any.
    /// </summary>
    sealed record Run(List<TranslationResult> Captions, Recorder Output, AudioActivitySnapshot Activity, Exception? Failure);

    static async Task<Run> RunLaneAsync(SonioxOptions account, string from, string to, Recorder? output, Func<Run, bool> stopWhen,
        QwenOptions? qwen = null, DeepgramOptions? deepgram = null, SonioxOptions? soniox = null)
    {
        // One metrics object is shared by Soniox recognition and, when chosen, Soniox speech.
        var metrics = new DeveloperMetrics();
        var options = new AsrOptions { Provider = "Soniox", Local = StandIns.Local,
            Soniox = account with { Language = from, TargetLanguage = to, SilenceFilterEnabled = true, Metrics = metrics } };
        // Only a speak lane has output, and only then a gate; the listen lane runs with neither.
        var gate = output is null ? null : new PlaybackGate();
        output?.Watch(gate!);
        await using var engine = new SpeechTranslationEngine(options.Local, qwen, deepgram, soniox is null ? null : soniox with { Metrics = metrics }, output is not null);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Cancelled along with stop, and on its own after WhenAny below, so every task watches
        // this one token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var activity = new AudioActivity();
        activity.Start();
        // Holds up to 192 frames; when the queue is full, WriteAsync waits instead of dropping
        // frames.
        var queue = Channel.CreateBounded<AudioFrame>(new BoundedChannelOptions(192) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        var translations = new TranslationWorker(engine, from, to, new NoLog(), output, gate, 0);
        var captions = new List<TranslationResult>();
        translations.Translated += (_, result) => { lock (captions) captions.Add(result); };
        // The provider factory gets the same gate as the translation worker.
        var recognition = new RecognitionWorker(new ConfiguredProviderFactory(options, gate), new EnergyVad(double.PositiveInfinity), new NoLog(), metrics);
        recognition.Final += (_, text) => translations.Enqueue(text);
        // Every frame written passes through activity.Observe, so Run.Activity can report the last
        // sound.
        ChannelWriter<AudioFrame> writer = new ObservedFrameWriter(queue.Writer, activity.Observe);
        Task[] tasks =
        [
            Task.Run(async () =>
            {
                try
                {
                    // The first stretch is 0.2 s quiet, 0.6 s at amplitude 0.3 and 1.5 s quiet,
                    // all at the default 220 Hz.
                    foreach (var frame in StandIns.Frames((0.2, 0), (0.6, 0.3), (1.5, 0))) await writer.WriteAsync(frame, linked.Token);
                    // The speaker waits until the first translation has been spoken and the gate's tail
                    // has passed, as the gate would otherwise (rightly) drop the second stretch.
                    while (output is not null && (output.Clips < 1 || gate!.IsPlaying)) await Task.Delay(20, linked.Token);
                    if (output is not null) await Task.Delay(400, linked.Token);
                    foreach (var frame in StandIns.Frames((0.8, 0.05), (1.5, 0))) await writer.WriteAsync(frame, linked.Token);
                    // After that, one 20 ms quiet frame goes out every 20 ms; TryWrite drops the
                    // frame rather than block when the queue is full.
                    while (true) { await Task.Delay(20, linked.Token); writer.TryWrite(StandIns.Frames((0.02, 0))[0]); }
                }
                catch (OperationCanceledException) { }
            }),
            Task.Run(() => recognition.RunAsync(queue.Reader, linked.Token)),
            Task.Run(() => translations.RunAsync(linked.Token)),
        ];
        // Copies the captions under the same lock the handler takes; a listen lane reports an
        // empty Recorder.
        Run Snapshot(Exception? failure = null) { lock (captions) return new([.. captions], output ?? new Recorder(), activity.Read(), failure); }
        // The user presses stop once the lane has done what the test waits for.
        _ = Task.Run(async () => { while (!stop.IsCancellationRequested && !stopWhen(Snapshot())) await Task.Delay(50); stop.Cancel(); });
        // Whichever task ends first, by stop or by failure, ends the run, and the others are
        // cancelled next.
        await Task.WhenAny(tasks);
        linked.Cancel();
        // The first exception from any task becomes Run.Failure.
        try { await Task.WhenAll(tasks); }
        catch (Exception exception) { return Snapshot(exception); }
        return Snapshot();
    }

    [Fact]
    public async Task ListenLaneGivesTwoTranslatedCaptions()
    {
        var run = await RunLaneAsync(await standIns.SignInAsync(), "en", "zh", null, r => r.Captions.Count >= 2);
        Assert.Null(run.Failure);
        // The first 24 characters hold the utterance number and length.
        Assert.Equal(["Utterance 1, 0.6 seconds", "Utterance 2, 0.8 seconds"], run.Captions.Select(c => c.Original[..24]));
        Assert.Equal(["第1句，长0.6秒", "第2句，长0.8秒"], run.Captions.Select(c => c.Translated[..9]));
        Assert.All(run.Captions, c => Assert.Equal(("en", "zh"), (c.Source, c.Target)));
        Assert.NotNull(run.Activity.LastSound);
    }

    /// <summary>Each TTS choice of the speak lane; Soniox and Flux stream, the others play whole clips.</summary>
    [Theory]
    [InlineData("soniox", true)]
    [InlineData("flux", true)]
    [InlineData("online", false)]
    [InlineData("qwen", false)]
    [InlineData("local", false)]
    public async Task SpeakLaneSpeaksEachCaptionWithTheGateClosed(string tts, bool streams)
    {
        var account = await standIns.SignInAsync();
        var output = new Recorder();
        // Stops after two clips; only the chosen speech option gets settings, so local passes none
        // of them.
        var run = await RunLaneAsync(account, "zh", "en", output, r => r.Output.Clips >= 2,
            qwen: tts == "qwen" ? new QwenOptions { PythonPath = StandIns.Python, WorkerScript = StandIns.Local.WorkerScript, ConfigPath = StandIns.Local.ConfigPath } : null,
            deepgram: tts switch { "flux" => standIns.Deepgram(), "online" => standIns.Deepgram(DeepgramVoices.ForLanguage("en", true)[0]), _ => null },
            soniox: tts == "soniox" ? account : null);
        Assert.Null(run.Failure);
        // Going from zh to en, the English utterance text shows up as the translation.
        Assert.Equal(["Utterance 1, 0.6 seconds", "Utterance 2, 0.8 seconds"], run.Captions.Select(c => c.Translated[..24]));
        Assert.Equal(2, output.Clips);
        // Only the streaming outputs reach PlayStreamAsync, which is what sets Streamed.
        Assert.Equal(streams, output.Streamed);
        Assert.True(output.Bytes > 0);
        Assert.True(output.GateClosedWhilePlaying);
    }

    [Fact]
    public async Task RefusedSpeechEndsTheSpeakLaneAfterItsCaption()
    {
        // The key variable named here is never set, so the online speech call is refused.
        var deepgram = standIns.Deepgram(DeepgramVoices.ForLanguage("en", true)[0]) with { ApiKeyEnvironmentVariable = "TALDEREN_E2E_NO_KEY" };
        // stopWhen never asks to stop, so the lane ends when a task fails or at the 60 s limit.
        var run = await RunLaneAsync(await standIns.SignInAsync(), "zh", "en", new Recorder(), _ => false, deepgram: deepgram);
        Assert.IsType<ServiceAccessException>(run.Failure);
        // The caption for the first utterance is raised before its speech fails, and nothing is
        // played.
        Assert.Single(run.Captions);
        Assert.Equal(0, run.Output.Clips);
    }

    /// <summary>
    /// The lane's output in place of the sound card: it keeps what it is given and whether the
    /// playback gate was closed at each chunk, and reports playback like WasapiAudioOutput.
    /// </summary>
    sealed class Recorder : ITimedAudioOutput, IStreamingAudioOutput
    {
        PlaybackGate? gate;
        public int Clips, Bytes;
        public bool Streamed, GateClosedWhilePlaying = true;
        public void Watch(PlaybackGate watched) => gate = watched;
        /// <summary>
        /// A missing gate counts as open, so GateClosedWhilePlaying stays true only if IsPlaying
        /// was true for every chunk.
        /// </summary>
        void Take(SynthesizedAudio audio) { Bytes += audio.Pcm.Length; GateClosedWhilePlaying &= gate?.IsPlaying == true; }
        public Task PlayAsync(SynthesizedAudio audio, CancellationToken token) => PlayAsync(audio, token, () => { });
        public Task PlayAsync(SynthesizedAudio audio, CancellationToken token, Action playbackSubmitted)
        {
            // The submission callback runs before the clip is recorded, so the gate is read after
            // the caller has reacted to submission.
            playbackSubmitted(); Take(audio); Clips++;
            return Task.CompletedTask;
        }
        public async Task PlayStreamAsync(IAsyncEnumerable<SynthesizedAudio> chunks, CancellationToken token, Action<long> firstPacket, Action playbackSubmitted)
        {
            var first = true;
            await foreach (var chunk in chunks.WithCancellation(token))
            {
                // Only the first chunk reports the first packet, using its receive time, or the
                // current time if it has none.
                if (first) { firstPacket(chunk.ReceivedTimestamp ?? Stopwatch.GetTimestamp()); playbackSubmitted(); first = false; }
                Take(chunk);
            }
            // A whole stream counts as one clip.
            Streamed = true; Clips++;
        }
    }
}
