/*
 * Builds and runs the speech pipeline for one lane and several supporting windows and menus. A
 * capture delegate writes frames into a bounded channel, a recognition worker reads that channel
 * and raises partial, final and status events, and a translation worker turns finals into
 * captions. Everything that touches controls from those background tasks goes through
 * Dispatcher.InvokeAsync and is dropped once the lane's cancellation source is cancelled. The rest
 * runs an external install script and polls for the virtual cable endpoints, rebuilds tray and
 * desktop menus, binds glossary pickers to language choices with saved selections, and shows a
 * live metrics window for both lanes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.Wave;
using TaldeRen.Core;
using TaldeRen.ASR;
using TaldeRen.Audio;
using SwinMessageBox = System.Windows.MessageBox;
using SwinApplication = System.Windows.Application;
using SwinComboBox = System.Windows.Controls.ComboBox;
using SwinBrush = System.Windows.Media.Brush;
using SwinMedia = System.Windows.Media;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts three thread-pool tasks that share linked.Token: capture fills the queue, recognition
    /// drains it, and translations renders finals. The caller owns linked and must cancel it to
    /// stop all three. The returned runtime holds the tasks so the caller can await them. The
    /// history, partial, status and latency controls are per lane, while the overlay is shared
    /// by both lanes. Every final result goes through AppendToJournal into the lane's journal session.
    /// </summary>
    private SpeechLaneRuntime StartSpeechLane(
        string source,
        string target,
        AsrOptions options,
        Func<ChannelWriter<AudioFrame>, CancellationToken, Task> capture,
        SpeechTranslationEngine engine,
        CancellationTokenSource linked,
        ListBox history,
        TextBlock partial,
        TextBlock status,
        TextBlock phraseLatency,
        TextBlock frameLatency,
        bool isListeningLane,
        DeveloperMetrics metrics,
        string sessionId,
        IAudioOutput? output = null,
        bool revealFirstCaption = false,
        PlaybackGate? gate = null,
        int speaker = 0)
    {
        // If frames arrive at the 250 Hz noted below, 192 frames is about 768 ms of audio. With
        // FullMode.Wait the capture writer awaits when the queue is full, so a slow recognizer
        // holds back capture instead of frames being dropped here.
        const int maxQueuedFrames = 192;
        // SingleReader and SingleWriter match the one capture task and the one recognition task.
        // Disabling synchronous continuations keeps the reader's continuation off the writer's
        // thread.
        var queue = Channel.CreateBounded<AudioFrame>(new BoundedChannelOptions(maxQueuedFrames)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        // Stopwatch timestamp of the last frame-latency label update. Starting at 0 makes the
        // first observation pass the 250 ms throttle.
        long lastLatencyUi = 0;
        // Queues the action without waiting for it. Cancellation is checked when the action
        // actually runs, so updates queued just before a stop are discarded rather than writing
        // into a finished lane.
        void Dispatch(Action action) => Dispatcher.InvokeAsync(() =>
        {
            if (!linked.IsCancellationRequested) action();
        });
        // Records each phrase's timings under keys of the form "<stage>.<metric>"; for example a
        // stage named X yields "X.translation". Optional timings such as TTS or the endpoint are
        // recorded only when the engine supplied them. The label is updated for every phrase
        // without throttling because this runs once per phrase, not once per frame.
        void ObserveTiming(object? _, TranslationLatency timing)
        {
            var stage = timing.Stage.ToString();
            metrics.Observe(stage + ".phrase_queue", timing.PhraseQueue.TotalMilliseconds);
            metrics.Observe(stage + ".translation", timing.Translation.TotalMilliseconds);
            metrics.Observe(stage + ".since_final", timing.SinceFinal.TotalMilliseconds);
            if (timing.Synthesis is { } synthesis) metrics.Observe(stage + ".tts", synthesis.TotalMilliseconds);
            if (timing.TtsFirstPacket is { } firstPacket) metrics.Observe(stage + ".tts_first_packet", firstPacket.TotalMilliseconds);
            if (timing.FirstPacketToPlayback is { } packetToOutput) metrics.Observe(stage + ".packet_to_playback_submit", packetToOutput.TotalMilliseconds);
            if (timing.RecognitionEndpoint is { } endpoint) metrics.Observe(stage + ".activity_to_final", endpoint.TotalMilliseconds);
            Dispatch(() => phraseLatency.Text = engine.SpeechDevice + " · " + FormatLatency(timing));
        }
        // Runs once per recognized frame, on the recognition side rather than the UI thread.
        void ObserveRecognitionTiming(object? _, RecognitionLatency timing)
        {
            metrics.Observe("frame_queue", timing.FrameQueue.TotalMilliseconds);
            metrics.Observe("frame_processing", timing.FrameProcessing.TotalMilliseconds);
            // 250 Hz audio callbacks must not create 250 dispatcher operations.
            // Keep diagnostics queryable while rate-limiting only visual updates.
            var now = Stopwatch.GetTimestamp();
            if (Stopwatch.GetElapsedTime(lastLatencyUi, now) < TimeSpan.FromMilliseconds(250)) return;
            lastLatencyUi = now;
            Dispatch(() => frameLatency.Text = $"帧排队 {timing.FrameQueue.TotalMilliseconds:F0} ms · ASR 单帧 {timing.FrameProcessing.TotalMilliseconds:F0} ms");
        }
        // Runs off the UI thread for every final result, so the journal keeps what the UI drops.
        void AppendToJournal(TranslationResult result) => transcriptJournal.Append(sessionId, new TranscriptEntry(DateTimeOffset.Now,
            isListeningLane ? "listen" : "speak", result.Original, result.Translated, result.Source, result.Target, result.SpeakerId));
        var translations = new TranslationWorker(engine, source, target, log, output, gate, speaker);
        // Subscribed before any worker starts, so timing from the first phrase is not missed.
        translations.Latency += ObserveTiming;
        translations.Status += (_, message) => Dispatch(() => status.Text = message);
        translations.Translated += (_, result) => AppendToJournal(result);
        // The result callback runs on the translation worker's thread, so every control update
        // inside it is marshalled through Dispatch.
        translations.Translated += (_, result) => Dispatch(() =>
            {
                AddCaption(history, result);
                UpdateLiveCaption(result, !isListeningLane);
                PublishOverlay(result, !isListeningLane);
                // The final caption replaces the in-progress text, so this lane's partial box is
                // cleared.
                partial.Text = "";
                status.Text = output == null ? "正在翻译字幕" : "译音已生成 · 正在输出至所选设备";
                // revealFirstCaption is a captured parameter that is only read and written on the
                // UI thread, so setting it false makes RevealLiveCaptions run only for this lane's
                // first result.
                if (revealFirstCaption)
                {
                    revealFirstCaption = false;
                    RevealLiveCaptions();
                }
            });
        // The energy-based VAD is enabled only for the "Local" provider; other providers get
        // false.
        var recognition = new RecognitionWorker(new ConfiguredProviderFactory(options, gate), new EnergyVad(options.Provider == "Local" ? 0.008 : double.PositiveInfinity), log, metrics);
        recognition.Latency += ObserveRecognitionTiming;
        // The timestamp is taken on the recognition thread so partial_dispatch_to_ui measures the
        // wait in the dispatcher queue.
        recognition.Partial += (_, transcript) =>
        {
            (isListeningLane ? listenActivity : speakActivity).MarkText();
            var received = Stopwatch.GetTimestamp();
            Dispatch(() =>
            {
                metrics.Observe("partial_dispatch_to_ui", Stopwatch.GetElapsedTime(received).TotalMilliseconds);
                // Composed as speaker prefix, then "[language] " only when the source is "auto",
                // then the recognized text, then the translation on a new line when present.
                partial.Text = SpeakerLabels.Prefix(transcript.SpeakerId) + (source == "auto" ? $"[{LanguageName(transcript.SourceLanguage)}] " : "") + transcript.Text +
                    (string.IsNullOrWhiteSpace(transcript.Translation) ? "" : "\n" + transcript.Translation);
                // The overlay gets a single line: the translation if there is one, otherwise the
                // original text.
                subtitleOverlay?.PublishPartial(SpeakerLabels.Prefix(transcript.SpeakerId) + (string.IsNullOrWhiteSpace(transcript.Translation) ? transcript.Text : transcript.Translation), !isListeningLane);
            });
        };
        recognition.Final += (_, transcript) =>
        {
            (isListeningLane ? listenActivity : speakActivity).MarkText();
            // The "Mock" provider skips the translation worker entirely. Its placeholder result
            // still goes through AppendToJournal, but it updates only the history list, not the live
            // caption or the overlay.
            if (options.Provider == "Mock")
            {
                var result = new TranslationResult(transcript.Text, "[Mock] 此模式不执行翻译", source, target);
                AppendToJournal(result);
                Dispatch(() => AddCaption(history, result));
            }
            else translations.Enqueue(transcript);
        };
        recognition.Status += (_, message) =>
        {
            metrics.Count("recognition_status_events", 1);
            Dispatch(() => status.Text = message);
        };
        // All three tasks start as soon as the runtime is built. Start order does not matter,
        // because the channel buffers frames until the recognition task reads them.
        return new SpeechLaneRuntime
        {
            Queue = queue,
            Recognizer = recognition,
            Cancellation = linked,
            IsListeningLane = isListeningLane,
            Capture = Task.Run(() => capture(queue.Writer, linked.Token)),
            Recognition = Task.Run(() => recognition.RunAsync(queue.Reader, linked.Token)),
            Render = Task.Run(() => translations.RunAsync(linked.Token)),
        };
    }

    /// <summary>
    /// Returns at once while an install is running, when the cable is already present, or while
    /// either lane is active. Being async void, it relies on the catch below to keep failures from
    /// escaping to the dispatcher.
    /// </summary>
    private async void InstallVbCable(object sender, RoutedEventArgs e)
    {
        if (installing || cableReady || listening != null || speaking != null) return;
        installing = true;
        SetControls();
        SpeakStatus.Text = "正在下载并校验官方组件，随后请确认 Windows 管理员授权…";
        try
        {
            var scriptPath = Path.Combine(LocalRuntimeOptions.FindRoot(), "tools", "prepare-vbcable.ps1");
            // Falls back to the tools folder next to the executable when the folder beside the
            // located root has no script.
            if (!File.Exists(scriptPath)) scriptPath = Path.Combine(AppContext.BaseDirectory, "tools", "prepare-vbcable.ps1");
            if (!File.Exists(scriptPath)) throw new FileNotFoundException("安装组件缺失，请重新解压完整的 Translavo 客户端。");
            // PowerShell is started by its full path under the System folder rather than being
            // looked up on PATH.
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(scriptPath),
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // ArgumentList quotes each argument separately, so a script path containing spaces
            // reaches PowerShell as one argument.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath, "-LaunchInstaller", "-Automatic" }) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo) ?? throw new IOException("无法启动设备安装组件");
            // Both output pipes are drained before the exit is awaited. Otherwise a full pipe
            // buffer could block the script and the wait would never end.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var output = await outputTask;
            var error = await errorTask;
            // A non-zero exit throws, and the catch shows its message in SpeakStatus.
            if (process.ExitCode != 0) throw new IOException("设备安装未完成。请确认网络、管理员授权和官方驱动签名后重试。");
            // The trusted kernel driver can take a few seconds to appear after
            // its user-mode installer exits. Keep the UI responsive while we
            // wait for CABLE-In and CABLE Output to appear.
            for (var attempt = 0; attempt < 15; attempt++)
            {
                // Device enumeration runs on a worker thread so the UI stays responsive. The
                // endpoints count as ready only when both the playback and the recording device
                // are found; with 15 attempts and 1 s delays the wait is about 15 s.
                var ready = await Task.Run(() => VbCable.FindPlayback(WasapiAudioOutput.Enumerate()) != null && VbCable.FindRecording(AudioCaptureService.Enumerate(CaptureKind.Microphone)) != null);
                if (ready)
                {
                    Refresh();
                    SpeakStatus.Text = "VB-CABLE 已检测到。请按官方要求重启；游戏麦克风选择 CABLE Output。";
                    return;
                }
                await Task.Delay(1000);
            }
            // Looks for the script's "VB_CABLE_INSTALL_EXIT=" line. For a line such as
            // "VB_CABLE_INSTALL_EXIT=5\r", the text after the last '=' is taken and Trim removes
            // the '\r' left by splitting on '\n', giving "5". Without that line the message shows
            // an unknown-code placeholder.
            var exit = output.Split('\n').FirstOrDefault(line => line.StartsWith("VB_CABLE_INSTALL_EXIT=", StringComparison.Ordinal));
            SpeakStatus.Text = "安装程序已退出（" + (exit?.Split('=').Last().Trim() ?? "未知返回码") + "），端点尚未就绪。请重启后刷新；若仍不可用，请检查官方安装器。";
        }
        catch (Exception ex)
        {
            log.Write("VB-CABLE installation failed", ex);
            SpeakStatus.Text = ex.Message;
        }
        finally { installing = false; SetControls(); }
    }

    private void CreateTrayIcon()
    {
        // The menu is rebuilt on every Opening so the start/stop labels reflect whether listening
        // or speaking is active at that moment.
        var trayMenu = new System.Windows.Forms.ContextMenuStrip { Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(new FlatToolStripColorTable()) };
        // Labels are passed through UiLanguage.T, so the items show the current UI language.
        void Add(string label, Action action) => trayMenu.Items.Add(UiLanguage.T(label)).Click += (_, _) => action();
        trayMenu.Opening += (_, opening) =>
        {
            // A strip that was empty when asked to open arrives cancelled; it is filled here.
            opening.Cancel = false;
            trayMenu.Items.Clear();
            Add(listening == null ? "开始听译" : "停止听译", ToggleListenCommand);
            Add("一键全局听译", GlobalListenCommand);
            Add(speaking == null ? "开始语音翻译" : "停止语音翻译", ToggleSpeakCommand);
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            Add("显示 / 隐藏字幕", ToggleOverlay);
            Add("显示主窗口", ShowMainWindow);
            Add("转录日志", ShowTranscriptLogs);
            Add("快捷与全局设置", OpenInteractionSettings);
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            Add("退出 Translavo", ExitApplication);
        };
        // The shared brand image resource is cloned and the copy frozen, so rendering the icon
        // does not modify the application-wide resource.
        var applicationMark = ((System.Windows.Media.DrawingImage)System.Windows.Application.Current.FindResource("BrandMarkImage")).Clone();
        applicationMark.Freeze();
        // Falls back to the system application icon when rendering returns null.
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = NativeFluentIcon.RenderApplicationIcon(applicationMark) ?? System.Drawing.SystemIcons.Application,
            Text = UiLanguage.T("Translavo"),
            Visible = true,
            ContextMenuStrip = trayMenu
        };
        tray.DoubleClick += (_, _) => ShowMainWindow();
    }

    /// <summary>
    /// Each item shows a localized header but passes the untranslated label to
    /// ExecuteDesktopCommand, which uses it as the command key.
    /// </summary>
    private System.Windows.Controls.ContextMenu CreateDesktopMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        void Add(string text, Action action, string? shortcut = null)
        {
            var item = new MenuItem { Header = UiLanguage.T(text), InputGestureText = shortcut ?? "", Padding = new Thickness(13, 8, 13, 8) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add("听译开关", () => ExecuteDesktopCommand("听译开关"));
        Add("全局听译", () => ExecuteDesktopCommand("全局听译"));
        Add("语音翻译开关", () => ExecuteDesktopCommand("语音翻译开关"));
        Add("字幕穿透", () => ExecuteDesktopCommand("字幕穿透"));
        Add("转录日志", () => TranscriptLogsClick(this, new RoutedEventArgs()));
        return menu;
    }

    /// <summary>
    /// Refills the glossary box whenever either language changes. The selection is remembered per
    /// lane and direction under the key "lane:source:target"; for example lane "L" with "en" to
    /// "ja" gives "L:en:ja".
    /// </summary>
    private void BindGlossaryPicker(string lane, SwinComboBox from, SwinComboBox to, SwinComboBox box, TextBlock hint)
    {
        // updating suppresses the box's SelectionChanged handler while ItemsSource is replaced, so
        // refreshing the list does not overwrite the saved choice.
        var updating = false;
        var key = "";
        void RefreshGlossaries()
        {
            updating = true;
            var source = LanguageCode(from);
            var target = LanguageCode(to);
            key = lane + ":" + source + ":" + target;
            var definitions = Glossaries.BuiltIn.Concat(customGlossaries).Where(g => g.Matches(source, target)).ToArray();
            // The first entry, GlossaryChoice(null), stands for no glossary and is saved as an
            // empty id.
            box.ItemsSource = new[] { new GlossaryChoice(null) }.Concat(definitions.Select(g => new GlossaryChoice(g))).ToArray();
            // When the saved id is missing or no longer matches, item 0 is used. A saved "" also
            // lands on item 0, because the null entry's Definition?.Id is null, not "".
            box.SelectedItem = box.Items.OfType<GlossaryChoice>().FirstOrDefault(c => c.Definition?.Id == glossarySelections.GetValueOrDefault(key, "")) ?? box.Items[0];
            hint.Text = UiLanguage.T(source == "auto" ? "先选择源语言，再筛选术语表。" : definitions.Length == 0 ? "此语言方向暂无术语表，可导入 JSON。" : "仅展示匹配方向的术语表；下次开始翻译时生效。");
            updating = false;
        }
        from.SelectionChanged += (_, _) => RefreshGlossaries();
        to.SelectionChanged += (_, _) => RefreshGlossaries();
        GlossariesChanged += RefreshGlossaries;
        box.SelectionChanged += (_, _) =>
        {
            if (updating) return;
            // The whole selection dictionary is rewritten on each change. IO and permission
            // failures are only logged, so the in-memory choice still applies for this session.
            glossarySelections[key] = (box.SelectedItem as GlossaryChoice)?.Definition?.Id ?? "";
            try
            {
                Directory.CreateDirectory(glossaryFolder);
                File.WriteAllText(Path.Combine(glossaryFolder, "selection.json"), JsonSerializer.Serialize(glossarySelections));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                log.Write("Glossary selection could not be saved", ex);
            }
        };
        // Fills the box once at bind time, before any language change event fires.
        RefreshGlossaries();
    }

    /// <summary>
    /// Builds the whole window in code, positioning controls by Grid margins, and shows it modally
    /// while a timer keeps the figures live.
    /// </summary>
    private void DiagnosticsLogsClick(object sender, RoutedEventArgs e)
    {
        var window = new Window { Title = "听译性能诊断日志", Owner = this, Width = 920, Height = 506,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = App.Resource<SwinBrush>("Backdrop"), Foreground = App.Resource<SwinBrush>("Text") };
        var text = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, Margin = new Thickness(16, 16, 16, 62),
            FontFamily = new SwinMedia.FontFamily("Consolas"), FontSize = 12
        };
        var summary = new TextBlock { Margin = new Thickness(16, 402, 16, 62), TextWrapping = TextWrapping.Wrap, Foreground = App.Resource<SwinBrush>("Muted") };
        var table = new DataGrid { Margin = new Thickness(16, 198, 16, 174), AutoGenerateColumns = false, Height = 204, IsReadOnly = true };
        table.Columns.Add(new DataGridTextColumn { Header = "阶段", Width = 180, Binding = new System.Windows.Data.Binding("Stage") });
        table.Columns.Add(new DataGridTextColumn { Header = "样本", Width = 68, Binding = new System.Windows.Data.Binding("Count") });
        table.Columns.Add(new DataGridTextColumn { Header = "均值 ms", Width = 78, Binding = new System.Windows.Data.Binding("Mean") });
        table.Columns.Add(new DataGridTextColumn { Header = "P50 ms", Width = 78, Binding = new System.Windows.Data.Binding("P50") });
        table.Columns.Add(new DataGridTextColumn { Header = "P95 ms", Width = 78, Binding = new System.Windows.Data.Binding("P95") });
        table.Columns.Add(new DataGridTextColumn { Header = "最大", Width = 78, Binding = new System.Windows.Data.Binding("Max") });
        string LaneReport() => "听译\n" + listenMetrics.Report() + "\n\n说话\n" + speakMetrics.Report();
        void RefreshMetrics()
        {
            text.Text = LaneReport();
            var rows = new List<object>();
            var analysis = new List<string>();
            // Each lane's Report() is parsed as JSON with "stages", "analysis" and "counters"
            // objects. The text box shows the raw reports, and the grid and summary are built from
            // the parsed values.
            foreach (var lane in new[] { (Name: "听译", Metrics: listenMetrics), (Name: "说话", Metrics: speakMetrics) })
            {
                using var document = JsonDocument.Parse(lane.Metrics.Report());
                var root = document.RootElement;
                foreach (var stage in root.GetProperty("stages").EnumerateObject())
                {
                    var value = stage.Value;
                    rows.Add(new
                    {
                        Stage = lane.Name + " · " + StageLabel(stage.Name),
                        Count = value.GetProperty("count").GetInt32(),
                        Mean = value.GetProperty("meanMs").GetDouble().ToString("F1"),
                        P50 = value.GetProperty("p50Ms").GetDouble().ToString("F1"),
                        P95 = value.GetProperty("p95Ms").GetDouble().ToString("F1"),
                        Max = value.GetProperty("maxMs").GetDouble().ToString("F1")
                    });
                }
                foreach (var message in root.GetProperty("analysis").EnumerateArray()) analysis.Add(lane.Name + "：" + message.GetString());
                var counters = root.GetProperty("counters");
                // Missing counters read as 0, so a lane that never recorded reconnects still
                // prints a line.
                double Counter(string name) => counters.TryGetProperty(name, out var value) ? value.GetDouble() : 0;
                // Counters are in milliseconds and are shown in seconds; for example
                // captured_audio_ms 12500 prints "12.50s".
                analysis.Add($"{lane.Name}：采集{Counter("captured_audio_ms") / 1000:F2}s / 发送{Counter("sent_audio_ms") / 1000:F2}s / 过滤{Counter("filtered_audio_ms") / 1000:F2}s；重连{Counter("reconnects"):F0}次，帧队列丢帧{Counter("frame_queue_dropped"):F0}。");
            }
            table.ItemsSource = rows;
            // Only the first nine analysis lines are shown, so later entries are cut.
            summary.Text = string.Join("\n", analysis.Take(9));
        }
        // Writes both lanes' current reports as one JSON object with "listening" and "speaking"
        // properties. Any failure is shown in a message box instead of closing the window.
        void Export(object? _, RoutedEventArgs ev)
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "talderen-diagnostics.json" };
                if (dialog.ShowDialog(window) != true) return;
                using var listen = JsonDocument.Parse(listenMetrics.Report());
                using var speak = JsonDocument.Parse(speakMetrics.Report());
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(new { listening = listen.RootElement, speaking = speak.RootElement }));
            }
            catch (Exception ex) { SwinMessageBox.Show(window, "导出失败：" + ex.Message); }
        }
        // Refreshes once per second. It is stopped when the window closes, so it does not keep
        // ticking afterwards.
        var liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        liveTimer.Tick += (_, _) => RefreshMetrics();
        // Toggles the window's silenceFiltering field directly; the check box does not save the
        // value.
        var silenceFilter = new CheckBox { Content = "过滤静音", IsChecked = silenceFiltering, Margin = new Thickness(16, 0, 0, 22), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        silenceFilter.Checked += (_, _) => silenceFiltering = true;
        silenceFilter.Unchecked += (_, _) => silenceFiltering = false;
        var replay = new Button { Content = "离线测试文件…", Height = 32, Width = 118, Margin = new Thickness(0, 0, 150, 100), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The offline VAD run happens on a worker thread, and the button stays disabled until it
        // finishes or fails.
        async void StartDiagnosticTest(object? _, RoutedEventArgs ev)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "音频文件|*.wav;*.mp3;*.flac;*.aiff", Title = "选择自己的语音测试文件（最长5分钟，不上传）" };
            if (dialog.ShowDialog(window) != true) return;
            replay.IsEnabled = false;
            try
            {
                var result = await Task.Run(() => LocalVadTest.Run(dialog.FileName));
                SwinMessageBox.Show(window, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "离线 VAD 测试结果");
                var save = new Microsoft.Win32.SaveFileDialog { Filter = "WAV|*.wav", FileName = "vad-filtered.wav", Title = "保存过滤后音频用于试听对照" };
                if (save.ShowDialog(window) != true) return;
                // FilteredPcm is written as 16 kHz, 16-bit mono, so the result's bytes must
                // already be in that format to play back correctly.
                using (var writer = new WaveFileWriter(save.FileName, new WaveFormat(AudioFrame.SampleRate, 16, 1))) writer.Write(result.FilteredPcm, 0, result.FilteredPcm.Length);
                // The same result is also saved as JSON next to the WAV, using its file name plus
                // ".json".
                File.WriteAllText(save.FileName + ".json", JsonSerializer.Serialize(result));
            }
            catch (Exception ex) { SwinMessageBox.Show(window, "本地测试失败：" + ex.Message); }
            finally { replay.IsEnabled = true; }
        }
        replay.Click += StartDiagnosticTest;
        // Resets both lanes' statistics and redraws immediately instead of waiting for the next
        // tick.
        void ClearMetrics(object? _, RoutedEventArgs ev)
        {
            listenMetrics.Reset();
            speakMetrics.Reset();
            RefreshMetrics();
        }
        var clearButton = new Button { Content = "清空统计", Height = 32, Width = 118, Margin = new Thickness(0, 0, 16, 58), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        clearButton.Click += ClearMetrics;
        var exportButton = new Button { Content = "导出 JSON", Height = 32, Width = 118, Margin = new Thickness(0, 0, 16, 16), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        exportButton.Click += Export;
        window.Closed += (_, _) => liveTimer.Stop();
        window.Content = new Grid { Children =
        {
            new TextBlock { Text="只有听译/说话写入采集、ASR、翻译、TTS 与滤音事件；仅开启应用设置时让应用播放，不含游戏、系统或 Claude 音频。P95 含少量非官方网络抖动。", Margin=new Thickness(16,16,16,104), TextWrapping=TextWrapping.Wrap, Foreground=App.Resource<SwinBrush>("Muted") },
            text, table, summary, silenceFilter, replay, clearButton, exportButton
        } };
        replay.Tag = window;
        ApplyWindowEffects(window, Background);
        // The timer is started before ShowDialog, which blocks until the window closes.
        // RefreshMetrics is not called beforehand, so the panes stay empty until the first tick,
        // about one second after opening.
        liveTimer.Start(); window.ShowDialog();
    }
}
