/*
 * Joins the two start handlers to StartSpeechLane. RunLaneAsync sets up one lane: its recognition
 * options (languages, silence filter, metrics, glossary), its engine, a playback gate for the speak
 * lane, a linked cancellation source, the lane's AudioActivity fed with every captured frame and a
 * transcript journal session; it then awaits the lane's tasks and closes the session. The rest
 * shows results: the latest-caption texts, the subtitle overlay and its toggles, and each running
 * lane's audio health on its badge.
 */
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TaldeRen.ASR;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow
{
    /// <summary>Shared by both lanes; null while the overlay is closed.</summary>
    private SubtitleOverlay? subtitleOverlay;

    /// <summary>
    /// Runs until token is cancelled or one of the lane's tasks ends; the others are then cancelled
    /// and a failure is rethrown for the handler's status. The listen lane passes ListenHistory
    /// and no output; the speak lane passes its output and the TTS choice.
    /// </summary>
    private async Task RunLaneAsync(AsrOptions options, string from, string to,
        Func<ChannelWriter<AudioFrame>, CancellationToken, Task> capture,
        ListBox history, TextBlock partial, TextBlock status, TextBlock frameLatency, TextBlock phraseLatency,
        IAudioOutput? output, CancellationToken token,
        int speaker = 0, QwenOptions? qwen = null, DeepgramOptions? deepgram = null, SonioxOptions? soniox = null)
    {
        var listen = history == ListenHistory;
        var metrics = listen ? listenMetrics : speakMetrics;
        var activity = listen ? listenActivity : speakActivity;
        var glossary = ((listen ? ListenGlossary : SpeakGlossary).SelectedItem as GlossaryChoice)?.Definition;
        options = options with { Soniox = options.Soniox with { Language = from, TargetLanguage = to, SilenceFilterEnabled = silenceFiltering, Metrics = metrics, Glossary = glossary } };
        // The gate mutes the microphone while the translation plays, so the lane does not hear itself.
        var gate = output is null ? null : new PlaybackGate();
        await using var engine = new SpeechTranslationEngine(options.Local, qwen, deepgram, soniox is null ? null : soniox with { Metrics = metrics }, output is not null);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var sessionId = transcriptJournal.Begin();
        transcriptCloud.Track(sessionId);
        activity.Start();
        try
        {
            var lane = StartSpeechLane(from, to, options, (writer, tok) => capture(new ObservedFrameWriter(writer, activity.Observe), tok),
                engine, linked, history, partial, status, phraseLatency, frameLatency, listen, metrics, sessionId, output, true, gate, speaker);
            Task[] tasks = [lane.Capture, lane.Recognition, lane.Render];
            await Task.WhenAny(tasks);
            linked.Cancel();
            await Task.WhenAll(tasks);
        }
        finally
        {
            linked.Cancel();
            await transcriptJournal.EndAsync(sessionId);
            if (output is IAsyncDisposable asyncOutput) await asyncOutput.DisposeAsync();
            else if (output is IDisposable disposable) disposable.Dispose();
        }
    }

    /// <summary>
    /// The listen lane fills the latest-caption panel, the speak lane its own input and output
    /// lines.
    /// </summary>
    private void UpdateLiveCaption(TranslationResult result, bool isSpeak)
    {
        if (isSpeak)
        {
            SpeakInput.Text = SpeakerLabels.Prefix(result.SpeakerId) + result.Original;
            SpeakOutput.Text = result.Translated;
            return;
        }
        LatestSourceTag.Text = LanguageName(result.Source);
        LatestDirection.Text = "→";
        LatestTargetTag.Text = LanguageName(result.Target);
        LatestOriginal.Text = SpeakerLabels.Prefix(result.SpeakerId) + result.Original;
        LatestTranslated.Text = result.Translated;
    }

    private void PublishOverlay(TranslationResult result, bool isSpeak) => subtitleOverlay?.Publish(result, isSpeak);

    /// <summary>
    /// A lane's first caption brings the captions into view: the live page while the window is
    /// shown, the overlay while the window is minimized or in the tray.
    /// </summary>
    private void RevealLiveCaptions()
    {
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            if (subtitleOverlay is null) ToggleOverlay();
            return;
        }
        // Checking the live page's radio button navigates through NavigatePage.
        foreach (var radio in Descendants(this).OfType<RadioButton>().Where(r => r.Tag as string == "live")) radio.IsChecked = true;
        static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                yield return child;
                foreach (var inner in Descendants(child)) yield return inner;
            }
        }
    }

    /// <summary>Tray, desktop menu and hotkey: shows the overlay, or closes it.</summary>
    private void ToggleOverlay()
    {
        if (subtitleOverlay is not null) { subtitleOverlay.Close(); return; }
        subtitleOverlay = new SubtitleOverlay(this);
        subtitleOverlay.Closed += (_, _) => subtitleOverlay = null;
        subtitleOverlay.Show();
    }

    /// <summary>Desktop menu and hotkey: lets mouse input pass through the overlay or not; opens it first when closed.</summary>
    private void ToggleOverlayClickThrough()
    {
        if (subtitleOverlay is null) ToggleOverlay();
        subtitleOverlay!.ClickThrough = !subtitleOverlay.ClickThrough;
    }

    /// <summary>
    /// Twice a second a running lane's badge shows its AudioActivity: the health as color and tooltip,
    /// the level as brightness. SetControls puts the idle badge back when the lane stops.
    /// </summary>
    private void SetupAudioHealth()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            if (listening != null) ShowAudioHealth(ListenBadge, listenActivity.Read()); else ListenBadge.Opacity = 1;
            if (speaking != null) ShowAudioHealth(SpeakBadge, speakActivity.Read()); else SpeakBadge.Opacity = 1;
        };
        timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private static void ShowAudioHealth(TextBlock badge, AudioActivitySnapshot snapshot)
    {
        var (text, color) = snapshot.Health switch
        {
            AudioHealth.Normal => ("音频正常", Color.FromRgb(26, 132, 79)),
            AudioHealth.Checking => ("正在检测音频…", Color.FromRgb(101, 79, 195)),
            AudioHealth.Degraded => ("有声音但暂无字幕，请检查语言或网络", Color.FromRgb(214, 138, 24)),
            AudioHealth.Silent => ("没有声音，请检查来源是否在播放或麦克风是否静音", Color.FromRgb(214, 138, 24)),
            AudioHealth.NoCapture => ("未收到音频，请检查设备或应用", Color.FromRgb(200, 55, 55)),
            _ => ("未运行", Color.FromRgb(119, 113, 129))
        };
        badge.ToolTip = $"{text} · 电平 {snapshot.Level:F0}%";
        badge.Foreground = new SolidColorBrush(color);
        badge.Opacity = 0.4 + snapshot.Level / 100 * 0.6;
    }
}
