/*
 * The main window runs two translation lanes and the controls around them. The listen lane
 * captures one application's audio through process loopback and shows translated captions. The
 * speak lane captures a microphone and plays synthesized translated speech into a chosen output
 * device. Both start handlers follow the same steps: validate the selections, load options from
 * appsettings.json, create a cancellation source in `listening` or `speaking`, await RunLaneAsync,
 * then reset that state and call SetControls in finally. The `listening`, `speaking`, `preview`
 * and `installing` fields decide which controls SetControls and the handlers leave enabled.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using TaldeRen.ASR;
using TaldeRen.Audio;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// There is one activity tracker per lane, and each start handler stops its own tracker in its
    /// finally block.
    /// </summary>
    readonly AudioActivity listenActivity = new(), speakActivity = new();
    readonly DevicePreferences devicePreferences = DevicePreferences.Load();
    /// <summary>
    /// The interval is four seconds, and the timer only fires after something starts it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer devicePoll = new() { Interval = TimeSpan.FromSeconds(4) };
    readonly DeveloperMetrics listenMetrics = new(), speakMetrics = new();
    bool silenceFiltering = true;
    readonly List<GlossaryDefinition> customGlossaries = [];
    readonly Dictionary<string, string> glossarySelections = new();
    /// <summary>
    /// When TALDEREN_UI_TEST is "1", the glossary folder is placed under
    /// LocalRuntimeOptions.FindRoot(); otherwise it goes under the user's local application data
    /// folder.
    /// </summary>
    readonly string glossaryFolder = Path.Combine(Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") == "1" ? TaldeRen.ASR.LocalRuntimeOptions.FindRoot() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Translavo", "Glossaries");
    readonly InteractionPreferences interaction = InteractionPreferences.Load();
    readonly Dictionary<int, string> registeredCommands = [];
    string globalShortcutStatus = "主窗口显示后注册全局快捷键。";
    readonly CancellationTokenSource serviceAccountLifetime = new();
    readonly TranscriptJournal transcriptJournal = new();
    readonly TranscriptCloud transcriptCloud = new();
    readonly CancellationTokenSource updateLifetime = new();
    readonly FileLog log = new();

    /// <summary>
    /// UiLanguage.Install runs before InitializeComponent. The change handlers check controlsReady,
    /// so selection events raised while the XAML loads are ignored. Setting controlsReady to true
    /// before InitializeLanguages means the selections made there already refresh voices and save
    /// preferences.
    /// </summary>
    public MainWindow()
    {
        UiLanguage.Install();
        InitializeComponent();
        ClientVersionText.Text = $"v{typeof(MainWindow).Assembly.GetName().Version!.ToString(3)}";
        Icon = BrandIcon.LoadWindow();
        SetupWindowFeatures();
        controlsReady = true;
        InitializeLanguages();
        RestoreDeviceLanguagePreferences();
        Refresh();
        RefreshVoices();
        SetControls();
        SetupDeviceExperience();
        SetupDesktopInteraction();
        SetupUiLanguage();
        SetupServiceAccount();
        Closing += OnClosing;
        SetupTranscripts();
        SetupGlossaries();
        SetupAudioHealth();
        SetupClientUpdates();
    }

    void InitializeLanguages()
    {
        // WPF throws if ItemsSource is set while Items still holds entries, so items declared in
        // XAML are cleared first.
        ComboBox[] languageBoxes = [ListenFrom, ListenTo, SpeakFrom, SpeakTo];
        foreach (var box in languageBoxes)
        {
            box.Items.Clear();
            box.ItemsSource = LanguageChoice.All;
        }
        // Only ListenFrom has the extra "auto" entry. Its index 0 is auto-detect, while index 0 in
        // the other boxes is the first entry of LanguageChoice.All.
        ListenFrom.ItemsSource = (new[] { new LanguageChoice("auto", UiLanguage.T("Auto-detect")) }).Concat(LanguageChoice.All).ToArray();
        ListenFrom.SelectedIndex = 0; SpeakTo.SelectedIndex = 1;
        ListenTo.SelectedIndex = SpeakFrom.SelectedIndex = 0;
    }

    void SpeakLanguageChanged(object sender, SelectionChangedEventArgs e)
    { if (controlsReady) RefreshVoices(); }
    void TtsEngineChanged(object sender, SelectionChangedEventArgs e)
    { if (controlsReady) { RefreshVoices(); SetControls(); } }
    void RefreshVoices()
    {
        if (TtsEngineBox == null) return;
        // Engine indexes 3 and 5 are labelled streaming, 4 online, and every other index local
        // synthesis.
        SynthesisModeText.Text = TtsEngineBox.SelectedIndex is 3 or 5 ? "流式合成" : (TtsEngineBox.SelectedIndex == 4 ? "在线合成" : "本地合成");
        ReferencePanel.Visibility = TtsEngineBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Engine 5 takes its voice list from the configured options. Options() reads
        // appsettings.json again on every call.
        if (TtsEngineBox.SelectedIndex == 5)
        {
            // Select((name, id)) uses each name's position as the VoiceChoice id, so the id equals
            // the list index.
            SpeakVoice.ItemsSource = Options().Soniox.Voices.Select((name, id) => new VoiceChoice(id, name)).ToArray();
            SpeakVoice.SelectedIndex = 0; SpeakVoice.IsEnabled = speaking == null && preview == null; return;
        }
        if (TtsEngineBox.SelectedIndex is 3 or 4)
        {
            // Engine 4 passes true to get its own voice list. An empty list leaves no selection
            // (-1) instead of throwing.
            IReadOnlyList<string> voices = DeepgramVoices.ForLanguage(LanguageCode(SpeakTo), TtsEngineBox.SelectedIndex == 4);
            SpeakVoice.ItemsSource = voices.Select((name, id) => new VoiceChoice(id, name)).ToArray();
            SpeakVoice.SelectedIndex = voices.Count > 0 ? 0 : -1; SpeakVoice.IsEnabled = speaking == null && preview == null; return;
        }
        // Engines 0 and 1 share one voice list, and the default voice depends on the target
        // language: zh picks 0, ja 7, ko 8, anything else 5. Only engine 0 enables the box, so
        // engine 1 stays on that language default.
        if (TtsEngineBox.SelectedIndex != 2)
        {
            SpeakVoice.ItemsSource = TaldeRen.ASR.QwenTtsClient.Voices.Select((name, id) => new VoiceChoice(id, name)).ToArray();
            SpeakVoice.SelectedIndex = LanguageCode(SpeakTo) switch { "zh" => 0, "ja" => 7, "ko" => 8, _ => 5 }; SpeakVoice.IsEnabled = TtsEngineBox.SelectedIndex == 0 && speaking == null && preview == null; return;
        }
        // For engine 2, English gets a single voice and every other language gets five presets
        // with ids 0–4, labelled 1–5. This branch leaves IsEnabled unchanged.
        SpeakVoice.ItemsSource = LanguageCode(SpeakTo) == "en"
            ? new[] { new VoiceChoice(0, "Amy · English") }
            : Enumerable.Range(0, 5).Select(id => new VoiceChoice(id, $"中文预设音色 {id + 1}")).ToArray();
        SpeakVoice.SelectedIndex = 0;
    }
    /// <summary>
    /// Returns the Code of a LanguageChoice, or the Tag of a plain ComboBoxItem. With nothing
    /// selected it falls back to "zh".
    /// </summary>
    static string LanguageCode(ComboBox box)
        => box.SelectedItem is LanguageChoice selected ? selected.Code
            : box.SelectedItem is ComboBoxItem item ? (string)item.Tag : "zh";

    void ListenSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // The process controls are only usable in process mode (index 0) while no listen lane is
        // running.
        if (ProcessBox is not null) ProcessBox.IsEnabled = ListenSource.SelectedIndex == 0 && listening == null;
        if (ProcessSelectionRow is not null) ProcessSelectionRow.Visibility = ListenSource.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (PickWindowButton is not null) PickWindowButton.IsEnabled = ListenSource.SelectedIndex == 0 && listening == null && !installing && preview == null;
        if (controlsReady) SaveDevicePreferences();
    }
    /// <summary>
    /// The guard stops a second picker from opening while one is active or a lane, preview or
    /// install is running. RunContinuationsAsynchronously keeps the code after the await from
    /// running inline inside the picker's Closed handler. Assigning windowPicker before SetControls
    /// lets the UI lock other actions while the picker is open.
    /// </summary>
    async void PickWindowClick(object sender, RoutedEventArgs e)
    {
        if (listening is not null || preview is not null || installing || windowPicker is not null) return;
        var picker = new WindowPicker(this);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        picker.Closed += (_, _) => closed.TrySetResult();
        windowPicker = picker;
        SetControls();
        try
        {
            picker.Show();
            await closed.Task;
        }
        catch (Exception ex) { ListenStatus.Text = "无法选择窗口：" + ex.Message; return; }
        finally { windowPicker = null; SetControls(); }
        if (picker.Selection is not { } selection) { ListenStatus.Text = picker.Error ?? "已取消窗口选择"; return; }
        var choices = ProcessChoice.Enumerate().ToList();
        // The picked process is matched by id against a fresh enumeration. If it is missing there,
        // the picker's own process is appended so ProcessBox can still select it.
        var match = choices.FirstOrDefault(p => p.Id == selection.Process.Id) ?? selection.Process;
        if (!choices.Contains(match)) choices.Add(match);
        // Setting SelectedIndex to 0 switches to process mode and raises ListenSourceChanged,
        // which saves the preferences.
        ListenSource.SelectedIndex = 0; ProcessBox.ItemsSource = choices; ProcessBox.SelectedItem = match;
        ListenStatus.Text = $"已选择 {match}：{selection.Title}。点击开始翻译字幕后采集该进程及子进程音频。";
    }
    void RefreshClick(object sender, RoutedEventArgs e)
    { Refresh(); }
    /// <summary>
    /// The process list is only rebuilt when no listen lane is running, so an active capture keeps
    /// its selection. The previous pick is restored by id, and it becomes null if that process has
    /// exited. Enumeration errors are logged and shown in the speak status.
    /// </summary>
    void Refresh()
    {
        try
        {
            if (listening == null)
            {
                var previous = (ProcessBox.SelectedItem as ProcessChoice)?.Id;
                var choices = ProcessChoice.Enumerate(); ProcessBox.ItemsSource = choices;
                ProcessBox.SelectedItem = choices.FirstOrDefault(p => p.Id == previous);
            }
            if (speaking == null) RefreshDeviceBindings(silent: true);
        }
        catch (Exception ex) { log.Write("Device enumeration failed", ex); SpeakStatus.Text = "设备枚举失败：" + ex.Message; }
    }
    /// <summary>
    /// GetProperty throws when the "Asr" section is missing, and a null result falls back to
    /// default options. Provider is always overwritten to "Soniox", whatever the file says.
    /// </summary>
    AsrOptions Options()
    {
        using var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        return (root.RootElement.GetProperty("Asr").Deserialize<AsrOptions>() ?? new AsrOptions()) with
        { Provider = "Soniox" };
    }
    /// <summary>
    /// The manifest address of the "Updates" section; null without it, so ClientUpdates keeps its
    /// own address.
    /// </summary>
    string? UpdateManifest()
    {
        using var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        return root.RootElement.TryGetProperty("Updates", out var updates) && updates.TryGetProperty("ManifestUrl", out var url) ? url.GetString() : null;
    }
    async void ListenStartClick(object sender, RoutedEventArgs e)
    {
        // This prevents a second listen lane and blocks starting during a client update.
        if (listening != null || clientUpdateBusy) return;
        ListenEnabled.IsChecked = true;
        bool processMode = ListenSource.SelectedIndex == 0;
        if (processMode && ProcessBox.SelectedItem is not ProcessChoice) { ListenStatus.Text = "请选择应用进程"; return; }
        if (processMode && !ProcessLoopbackCapture.IsSupported) { ListenStatus.Text = "当前系统不支持进程音频采集"; return; }
        // Whole-system capture is refused while the speak lane plays, because the synthesized
        // output would be captured again.
        if (speaking != null && !processMode) { ListenStatus.Text = "语音输出运行时，请用指定进程采集以避免回采"; return; }
        int pid = processMode ? ((ProcessChoice)ProcessBox.SelectedItem).Id : 0;
        try
        {
            AsrOptions options = Options();
            // The account check runs after Options(), so an unreadable settings file surfaces
            // through the catch block as "无法运行".
            if (!EnsureKeyConfigured()) { ListenStatus.Text = "请先连接账户，再开始听译。"; return; }
            options = options with { Soniox = options.Soniox with { EnableSpeakerDiarization = ListenSpeakers.IsChecked == true } };
            // `listening` is set before SetControls so the UI shows the lane as running.
            // Cancelling its token ends the lane through OperationCanceledException.
            listenAttempted = true; listening = new();
            SetControls(); ListenStatus.Text = "正在准备翻译与在线识别…"; ListenFrameLatency.Text = "延时：等待音频"; ListenPhraseLatency.Text = "等待本轮定稿与翻译耗时…";
            listenTask = RunLaneAsync(options, LanguageCode(ListenFrom), LanguageCode(ListenTo),
                (writer, tok) => new ProcessLoopbackCapture(pid).CaptureAsync(writer, tok),
                ListenHistory, ListenPartial, ListenStatus, ListenFrameLatency, ListenPhraseLatency, null, listening.Token);
            await listenTask; ListenStatus.Text = "已停止";
        }
        catch (OperationCanceledException) { ListenStatus.Text = "已停止"; }
        catch (Exception ex) { ListenStatus.Text = "无法运行：" + ex.Message; log.Write("Listen lane failed", ex); }
        finally { listenActivity.Stop(); listening?.Dispose(); listening = null; listenTask = null; ListenPartial.Text = ""; SetControls(); }
    }
    async void SpeakStartClick(object sender, RoutedEventArgs e)
    {
        if (speaking != null || clientUpdateBusy) return;
        SpeakEnabled.IsChecked = true;
        // This is a non-silent refresh, so a failure reports to the user and stops the start.
        if (!TryRefreshDeviceBindings(false)) return;
        if (listening != null && ListenSource.SelectedIndex != 0) { SpeakStatus.Text = "请先停止系统全局采集，改用指定进程采集以避免回采"; return; }
        var physicalInput = MicrophoneBox.SelectedItem as AudioDevice;
        var virtualOutput = OutputBox.SelectedItem as AudioDevice;
        // When either device is missing, the device wizard opens instead of starting.
        if (physicalInput is null || virtualOutput?.Id is null) { SpeakStatus.Text = "设备尚未连接，先完成快速设置。"; OpenDeviceWizard(forSpeaking: true); return; }
        try
        {
            // An input entry with a null Id stands for the system default, and here it is resolved
            // to a concrete device. The capture lambda below sees this reassigned variable, so it
            // captures by id unless the resolved device also has a null Id.
            physicalInput = physicalInput.Id is null
                ? AudioCaptureService.DefaultDevice(CaptureKind.Microphone)
                : physicalInput;
            // A recording end of the virtual cable used as the microphone would feed the
            // translated output back into recognition.
            if (VbCable.IsRecording(physicalInput)) { SpeakStatus.Text = "系统默认麦克风是 CABLE Output，请改选你的物理麦克风。"; return; }
            // When output goes to the cable's playback end, its matching recording end must exist,
            // or nothing could receive the audio.
            if (VbCable.IsPlayback(virtualOutput) && VbCable.FindRecording(AudioCaptureService.Enumerate(CaptureKind.Microphone)) is null)
            { SpeakStatus.Text = "缺少 CABLE Output 录音端，请完成 VB-CABLE 安装并重启。"; return; }
            AsrOptions options = Options();
            if (!EnsureKeyConfigured()) { SpeakStatus.Text = "请先连接账户，再开始语音翻译。"; return; }
            bool lowLatency = SpeakLowLatency.IsChecked == true;
            // Low latency changes both the speech options and the output setting passed to
            // WasapiAudioOutput, 40 instead of 80.
            if (lowLatency) options = options with { Soniox = options.Soniox.ForLowLatencySpeech() };
            speakAttempted = true; speaking = new();
            SetControls(); SpeakStatus.Text = "正在准备翻译与在线语音服务…"; SpeakFrameLatency.Text = "延时：等待音频"; SpeakPhraseLatency.Text = "等待本轮翻译与合成耗时…";
            speakTask = RunLaneAsync(options, LanguageCode(SpeakFrom), LanguageCode(SpeakTo),
                (writer, tok) => physicalInput.Id is null
                    ? new AudioCaptureService(log, speakMetrics).RunAsync(CaptureKind.Microphone, null, writer, tok)
                    : new AudioCaptureService(log, speakMetrics).RunAsync(CaptureKind.Microphone, physicalInput.Id, writer, tok),
                SpeakHistory, SpeakPartial, SpeakStatus, SpeakFrameLatency, SpeakPhraseLatency,
                new WasapiAudioOutput(virtualOutput.Id, lowLatency ? 40 : 80), speaking.Token,
                (SpeakVoice.SelectedItem as VoiceChoice)?.Id ?? 0, SelectedQwen(), SelectedDeepgram(), SelectedSoniox());
            await speakTask; SpeakStatus.Text = "已停止";
        }
        catch (OperationCanceledException) { SpeakStatus.Text = "已停止"; }
        catch (Exception ex) { SpeakStatus.Text = "无法运行：" + ex.Message; log.Write("Speak lane failed", ex); }
        finally { speakActivity.Stop(); speaking?.Dispose(); speaking = null; speakTask = null; SpeakPartial.Text = ""; SetControls(); }
    }
    /// <summary>
    /// The caption label is the speaker prefix plus "source → target". Adding the 501st caption
    /// removes the oldest, so the list never holds more than 500 before it scrolls to the newest.
    /// </summary>
    static void AddCaption(ListBox list, TranslationResult result)
    {
        list.Items.Add(new CaptionView(result.Original, result.Translated,
            SpeakerLabels.Prefix(result.SpeakerId) + LanguageName(result.Source) + " → " + LanguageName(result.Target)));
        if (list.Items.Count > 500) list.Items.RemoveAt(0);
        list.ScrollIntoView(list.Items[list.Items.Count - 1]);
    }
    /// <summary>
    /// A code that is not in LanguageChoice.All, for example "xx", is shown as the raw code.
    /// </summary>
    static string LanguageName(string? code) => code switch
    {
        null or "unknown" => "语言未确定",
        "auto" => "自动检测",
        _ => LanguageChoice.All.FirstOrDefault(l => l.Code == code)?.Name ?? code
    };
    /// <summary>
    /// The first line shows queueing, translation and any TTS timings. The recognition-endpoint
    /// line comes next, because it is appended to details. Then come the stage line and an optional
    /// since-voice line. Any stage not listed gets the playback-submitted label. F0 rounds to whole
    /// milliseconds, so 340.6 ms shows as "341 ms".
    /// </summary>
    static string FormatLatency(TranslationLatency timing)
    {
        string stage = timing.Stage switch
        {
            TranslationStage.SubtitleReady => "定稿→译文就绪",
            TranslationStage.SpeechReady => "定稿→语音就绪",
            TranslationStage.TtsFirstPacket => "定稿→TTS 首包",
            TranslationStage.StreamingCompleted => "定稿→接收与播放完成（含播放时长）",
            _ => "定稿→播放提交"
        };
        string details = timing.Synthesis is { } synthesis ? $" · TTS {synthesis.TotalMilliseconds:F0} ms" : "";
        if (timing.TtsFirstPacket is { } firstPacket) details += $" · TTS 首包 {firstPacket.TotalMilliseconds:F0} ms";
        if (timing.FirstPacketToPlayback is { } toPlayback) details += $" · 首包→播放提交 {toPlayback.TotalMilliseconds:F0} ms";
        if (timing.RecognitionEndpoint is { } endpoint) details += $"\n语音结束→定稿约 {endpoint.TotalMilliseconds:F0} ms（VAD 估计）";
        string sinceVoice = timing.SinceLastVoice is { } lastVoice ? $"\n末个语音帧→当前阶段约 {lastVoice.TotalMilliseconds:F0} ms（VAD 估计）" : "";
        return $"短句排队 {timing.PhraseQueue.TotalMilliseconds:F0} ms · 翻译 {timing.Translation.TotalMilliseconds:F0} ms{details}\n{stage} {timing.SinceFinal.TotalMilliseconds:F0} ms{sinceVoice}";
    }
}
