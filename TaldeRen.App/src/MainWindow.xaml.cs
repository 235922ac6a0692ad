/*
 * Drives a three-step audio setup wizard and a developer diagnostics window inside the main
 * window. RenderWizardStep rebuilds the wizard body for the current wizardStep.
 * UpdateWizardNavigation then enables or disables Back, Next, the probe buttons and the install
 * button from shared state: cableReady, wizardHeard, the confirmation checkbox, installing and
 * deviceProbeCancellation. Both probe handlers run through RunDeviceProbeAsync, which owns a
 * time-limited cancellation source; that source being non-null is the busy flag, so only one probe
 * runs at a time. DeveloperClick builds a statistics window that a timer refreshes every second,
 * and StageLabel turns stage names into the labels it shows.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using TaldeRen.Audio;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    private event Action? GlossariesChanged;

    /// <summary>
    /// Rebuilds every control of the wizard body for the current step, then re-evaluates navigation
    /// so the new buttons start in the right enabled state.
    /// </summary>
    private void RenderWizardStep()
    {
        // Returns early if the wizard controls have not been created yet.
        if (wizardBody is null || wizardTitle is null) return;
        wizardBody.Children.Clear();
        // Per-step control references are cleared first, so UpdateWizardNavigation never enables a
        // button from an earlier step; a null wizardGameConfirmed keeps step 2's Next disabled.
        wizardLevel = null;
        wizardProbeButton = wizardInstall = null;
        wizardGameConfirmed = null;
        // The array index means wizardStep must be 0, 1 or 2; any other value throws
        // IndexOutOfRangeException.
        wizardTitle.Text = new[] { "01  连接译音通道", "02  确认你的麦克风", "03  连接游戏或聊天软件" }[wizardStep];
        // A new message block is created on each render, so text left by an earlier probe does not
        // carry over.
        wizardMessage = WizardText("");
        if (wizardStep == 0)
        {
            wizardMessage.Text = cableReady
                ? "已找到 CABLE Input 和 CABLE Output，无需更改 Windows 默认设备。"
                : "尚未找到完整的 VB-CABLE 设备。点击安装，按 Windows 提示授权；如需重启，请重启后继续。";
            wizardBody.Children.Add(wizardMessage);
            wizardInstall = WizardButton("安装 VB-CABLE 语音设备", InstallVbCable);
            wizardBody.Children.Add(wizardInstall);
            wizardBody.Children.Add(WizardButton("重新检查", (_, _) => TryRefreshDeviceBindings(true)));
            wizardBody.Children.Add(WizardText("VB-CABLE 由 VB-Audio 提供（Donationware）。来源与授权可从主窗口底部查看。听译字幕无需安装此设备，可以选择稍后设置。"));
        }
        else if (wizardStep == 1)
        {
            // Falls back to the placeholder text when no microphone is selected.
            wizardBody.Children.Add(WizardText("已自动选择：" + ((MicrophoneBox.SelectedItem as AudioDevice)?.Name ?? "未找到实体麦克风") + "\n点击检测后说一句话，检测仅在本机进行，不保存或上传录音。"));
            // The 0–100 range matches the scaling in TestMicrophoneClick, where the level is
            // multiplied by 800 and capped at 100.
            wizardLevel = new ProgressBar { Minimum = 0, Maximum = 100, Height = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(98, 226, 195)), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 26, 42)), Margin = new System.Windows.Thickness(0, 0, 0, 16) };
            wizardBody.Children.Add(wizardLevel);
            wizardMessage.Text = wizardHeard ? "已检测到麦克风音量，可以继续。" : "等待检测…";
            wizardBody.Children.Add(wizardMessage);
            wizardProbeButton = WizardButton("检测麦克风音量（最多 8 秒）", TestMicrophoneClick);
            wizardBody.Children.Add(wizardProbeButton);
            wizardBody.Children.Add(WizardButton("打开麦克风权限设置", (_, _) => OpenWindowsSettings("ms-settings:privacy-microphone")));
            var skip = WizardButton("暂不检测，继续下一步", (_, _) => { wizardStep = 2; RenderWizardStep(); });
            // Binding to the probe button's IsEnabled makes skip follow the busy state, so the
            // user cannot leave this step while a probe is running.
            skip.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = wizardProbeButton });
            wizardBody.Children.Add(skip);
        }
        else
        {
            // Uses a fixed device name when no cable recording device is bound, so there is always
            // a name to show and copy.
            var cableName = cableRecording?.Name ?? "CABLE Output (VB-Audio Virtual Cable)";
            wizardBody.Children.Add(WizardText("在游戏或聊天软件的「麦克风 / 输入设备」中选择下面的设备。扬声器和 Windows 默认设备保持原样即可。"));
            wizardBody.Children.Add(new TextBox { Text = cableName, IsReadOnly = true, Style = (Style)FindResource(typeof(TextBox)), Margin = new System.Windows.Thickness(0, 0, 0, 12) });
            wizardBody.Children.Add(WizardButton("复制设备名称", (_, _) =>
            {
                // The clipboard can throw COMException while another process holds it open; the
                // user is asked to retry instead of the app failing.
                try { System.Windows.Clipboard.SetText(cableName); }
                catch (System.Runtime.InteropServices.COMException) { wizardMessage.Text = "剪贴板正被使用，请稍后重试。"; }
            }));
            wizardProbeButton = WizardButton("测试译音通道（发送短提示音）", TestRouteClick);
            wizardBody.Children.Add(wizardProbeButton);
            wizardBody.Children.Add(WizardText("测试音会进入虚拟麦克风。通道测试通过只证明 Translavo 能送入 CABLE Output，目标软件是否收到仍需在其音频设置中确认。"));
            wizardMessage.Text = "尚未测试译音通道。";
            wizardBody.Children.Add(wizardMessage);
            wizardGameConfirmed = new CheckBox { Content = "我已在目标软件中选择 CABLE Output", Foreground = System.Windows.Media.Brushes.White, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
            // Next on step 2 depends on this checkbox, so each click re-evaluates navigation.
            wizardGameConfirmed.Click += (_, _) => UpdateWizardNavigation();
            wizardBody.Children.Add(wizardGameConfirmed);
            wizardBody.Children.Add(WizardButton("打开 Windows 声音设置（可选）", (_, _) => OpenWindowsSettings("ms-settings:sound")));
            wizardBody.Children.Add(WizardButton("快捷切换系统麦克风 / 恢复", (_, _) => OpenInteractionSettings()));
            wizardBody.Children.Add(WizardText("如果目标软件仅使用系统默认麦克风，可在声音设置中手动选择 CABLE Output；这会影响其它软件，使用后请恢复原设备。Translavo 不自动修改系统默认设备。"));
        }
        UpdateWizardNavigation();
    }

    /// <summary>
    /// Called after every state change: rendering, probe start and end, and checkbox clicks.
    /// </summary>
    private void UpdateWizardNavigation()
    {
        if (wizardNext is null || wizardBack is null || deviceWizard is null) return;
        // A running probe or an install in progress blocks all navigation and probe buttons.
        var busy = deviceProbeCancellation != null || installing;
        wizardBack.IsEnabled = wizardStep > 0 && !busy;
        wizardNext.Content = wizardStep == 2 ? "完成设置" : "下一步";
        // Step 0 needs the cable, step 1 needs a heard microphone, and step 2 needs the box
        // checked; a null or unchecked box counts as false.
        wizardNext.IsEnabled = !busy && wizardStep switch { 0 => cableReady, 1 => wizardHeard, _ => wizardGameConfirmed?.IsChecked == true };
        if (wizardProbeButton != null) wizardProbeButton.IsEnabled = !busy;
        // Install stays disabled once the cable is found.
        if (wizardInstall != null) wizardInstall.IsEnabled = !busy && !cableReady;
    }

    /// <summary>
    /// Listens to the selected microphone for up to 8 seconds and sets wizardHeard once enough loud
    /// frames arrive.
    /// </summary>
    private async void TestMicrophoneClick(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while another probe is running.
        if (deviceProbeCancellation != null) return;
        var mic = MicrophoneBox.SelectedItem as AudioDevice;
        if (mic?.Id == null) { if (wizardMessage != null) wizardMessage.Text = "未找到实体麦克风，请插入设备，或在高级设置中选择。"; return; }
        await RunDeviceProbeAsync(async token =>
        {
            // These locals are captured by the level callback and persist across its calls for
            // this probe only.
            long lastUi = 0;
            var loudFrames = 0;
            await TaldeRen.Audio.DeviceProbe.MeterAsync(mic!.Id!, level =>
            {
                // The counter is never reset, so ten frames above 0.008 in total, not necessarily
                // in a row, are enough.
                if (level > 0.008) loudFrames++;
                // Cancelling on success ends the probe early instead of waiting out the 8 seconds.
                if (loudFrames >= 10) { wizardHeard = true; deviceProbeCancellation?.Cancel(); }
                var timestamp = Stopwatch.GetTimestamp();
                // Limits UI updates to one every 80 ms; because lastUi starts at 0, the first
                // callback always updates.
                if (Stopwatch.GetElapsedTime(lastUi, timestamp) < TimeSpan.FromMilliseconds(80)) return;
                lastUi = timestamp;
                // Example: level 0.05 gives a bar value of 40, and any level of 0.125 or more
                // fills the bar to 100. The update is posted to the UI thread without awaiting it.
                _ = Dispatcher.InvokeAsync(() => { if (wizardLevel != null) wizardLevel.Value = Math.Min(100, level * 800); });
            }, log, token);
        }, 8);
        // Overwrites the cancellation text set by RunDeviceProbeAsync, which also appears on early
        // success, with the final result.
        if (wizardMessage != null) wizardMessage.Text = wizardHeard ? "已检测到麦克风音量，可以继续。" : "未收到明显声音，请检查静音开关、权限或高级设备选择。";
        UpdateWizardNavigation();
    }

    /// <summary>
    /// Plays a short tone to the selected output and checks that the cable recording side receives
    /// it, with a 6-second limit.
    /// </summary>
    private async void TestRouteClick(object sender, RoutedEventArgs e)
    {
        if (deviceProbeCancellation != null) return;
        // Needs both an output device selection and a bound cable recording device.
        if (OutputBox.SelectedItem is not AudioDevice output || cableRecording == null)
        {
            if (wizardMessage != null) wizardMessage.Text = "译音通道未就绪，请先完成设备安装。";
            return;
        }
        // The lambda uses this snapshot, so a later change to the field does not affect a running
        // test.
        var recording = cableRecording;
        await RunDeviceProbeAsync(async token =>
        {
            var ok = await TaldeRen.Audio.DeviceProbe.TestCableAsync(output, recording, log, token);
            if (wizardMessage != null) wizardMessage.Text = ok
                ? "译音已送入 CABLE Output。请在目标软件中观察输入音量。"
                : "配对录音端未检测到测试音，请检查驱动或重启后重试。";
        }, 6);
    }

    /// <summary>
    /// Runs one probe under a cancellation source that fires after the given number of seconds, and
    /// always restores the idle state afterwards.
    /// </summary>
    private async Task RunDeviceProbeAsync(Func<CancellationToken, Task> probe, int seconds)
    {
        // Setting this field is what marks the wizard as busy for SetControls and
        // UpdateWizardNavigation.
        deviceProbeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        SetControls();
        UpdateWizardNavigation();
        if (wizardMessage != null) wizardMessage.Text = "正在检测…";
        // Cancellation covers both the timeout and the microphone test's early stop after success;
        // other failures are logged and shown.
        try { deviceProbeTask = probe(deviceProbeCancellation.Token); await deviceProbeTask; }
        catch (OperationCanceledException) { if (wizardMessage != null) wizardMessage.Text = "检测已取消或超时，可以重试。"; }
        catch (Exception ex) { log.Write("Device probe failed", ex); if (wizardMessage != null) wizardMessage.Text = "检测失败：" + ex.Message; }
        finally { deviceProbeCancellation.Dispose(); deviceProbeCancellation = null; deviceProbeTask = null; SetControls(); UpdateWizardNavigation(); }
    }

    /// <summary>
    /// UseShellExecute is needed for an ms-settings URI to open through its registered handler;
    /// failures only go to the wizard message, if there is one.
    /// </summary>
    private void OpenWindowsSettings(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { if (wizardMessage != null) wizardMessage.Text = "无法打开系统设置：" + ex.Message; }
    }

    /// <summary>
    /// Creates a modeless statistics window and assigns the table, summary, text, replay and timer
    /// fields that RefreshDeveloperStatistics works with.
    /// </summary>
    private void DeveloperClick(object sender, RoutedEventArgs e)
    {
        var window = new Window { Title = "Translavo 开发者测试", Owner = this, Width = 850, Height = 700, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 23, 38)), Foreground = System.Windows.Media.Brushes.White };
        var panel = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "本地性能诊断 · 最近2000个样本/阶段，单位ms；计数为本次运行累计", TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = "队列、VAD、授权、连接、发送、断句、翻译、TTS首包与提交播放分别统计。网络与服务商内部耗时不能拆分；提交播放不等于声卡实际发声。空白阶段表示尚未采样。报告不含音频、字幕或凭证。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        // Only toggles silenceFiltering; the label says it takes effect from the next start.
        var check = new CheckBox { Content = "启用保守静音过滤（500ms前缓冲 / 1000ms尾音，下一次开始生效）", IsChecked = silenceFiltering, Foreground = System.Windows.Media.Brushes.White };
        check.Checked += (_, _) => silenceFiltering = true;
        check.Unchecked += (_, _) => silenceFiltering = false;
        header.Children.Add(check);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        header.Children.Add(buttons);
        table = new System.Windows.Controls.DataGrid { IsReadOnly = true, AutoGenerateColumns = false, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17,23,38)), Foreground = System.Windows.Media.Brushes.White, RowBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(25,35,51)), AlternatingRowBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20,29,44)), CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        // Each column binds by property name, so these ids must match the properties of the rows
        // the grid shows.
        foreach (var (title, id, width) in new[] { ("阶段", "Stage", 290.0), ("样本", "Count", 60.0), ("平均ms", "Mean", 85.0), ("P50ms", "P50", 85.0), ("P95ms", "P95", 85.0), ("最大ms", "Max", 85.0) })
        {
            table.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(id), Width = new System.Windows.Controls.DataGridLength(width) });
        }
        var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        style.Setters.Add(new Setter(BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 53, 74))));
        style.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(8)));
        table.ColumnHeaderStyle = style;
        summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.LightCyan, Margin = new Thickness(0, 8, 0, 0) };
        var statsPanel = new DockPanel();
        DockPanel.SetDock(summary, Dock.Bottom);
        statsPanel.Children.Add(summary);
        statsPanel.Children.Add(table);
        var tabs = new System.Windows.Controls.TabControl { Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White };
        tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "阶段统计与分析", Content = statsPanel });
        text = new System.Windows.Controls.TextBox { IsReadOnly = true, AcceptsReturn = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.LightCyan };
        tabs.Items.Add(new System.Windows.Controls.TabItem { Header = "原始 JSON", Content = text });
        panel.Children.Add(tabs);
        var clear = new System.Windows.Controls.Button { Content = "清空统计", Margin = new Thickness(0, 0, 8, 0) };
        // Refreshes right after the reset so the cleared state shows without waiting for the next
        // tick.
        clear.Click += (_, _) => { collector.Reset(); RefreshDeveloperStatistics(); };
        buttons.Children.Add(clear);
        var export = new System.Windows.Controls.Button { Content = "导出 JSON" };
        // Writes whatever reportJson holds at click time to a file name stamped with the local
        // time.
        export.Click += (_, _) => { var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON (*.json)|*.json", FileName = $"Translavo_性能诊断_{DateTime.Now:yyyyMMdd_HHmmss}.json" }; if (dialog.ShowDialog() == true) System.IO.File.WriteAllText(dialog.FileName, reportJson); };
        buttons.Children.Add(export);
        replay = new System.Windows.Controls.Button { Content = "本地音频 VAD 对照测试", Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(replay);
        replay.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "WAV (*.wav)|*.wav", Multiselect = false };
            if (dialog.ShowDialog() != true) return;
            try { var path = dialog.FileName;
                // Both analyses run one after another off the UI thread, so large WAV files do not
                // freeze the window.
                var result = await Task.Run(() =>
            {
                // Compares the fixed-threshold mode with the adaptive, extended mode on the same
                // file.
                var normal = TaldeRen.Audio.VadReplay.Analyze(path, adaptive: false, extended: false);
                var enhanced = TaldeRen.Audio.VadReplay.Analyze(path, adaptive: true, extended: true);
                return (normal, enhanced);
            });
                text.Text = $"旧版 WebRTC固定阈值\n{result.normal.Summary()}\n\n当前WebRTC自适应\n{result.enhanced.Summary()}\n\n仅供本人排查VAD误断；脚本不会保存路径或发送音频。";
                // Moves the caret to the start so the text box shows the top of the report.
                text.CaretIndex = 0;
            }
            catch (Exception ex) { text.Text = "无法完成本地VAD测试："+ex.Message; }
        };
        // Runs after all three buttons are added, so the shared button style reaches each of them.
        foreach (var item in buttons.Children.OfType<Button>()) item.Style = (Style)FindResource(typeof(Button));
        var refresh = timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => RefreshDeveloperStatistics();
        // Stops this window's own refresh timer when it closes, then sends the performance report.
        window.Closed += (_, _) => { refresh.Stop(); SendPerformanceReportIfAuthenticated(); };
        window.Content = panel;
        // Fills the window once before the first one-second tick.
        RefreshDeveloperStatistics();
        timer.Start();
        window.Show();
    }

    /// <summary>
    /// Splits the name at dots, keeps the first part as a prefix and translates the last part; for
    /// example "tts.vad" becomes "tts / 本地静音检测". Middle parts are dropped, and an unknown last part
    /// falls back to the whole name, so "x.foo" becomes "x / x.foo".
    /// </summary>
    private static string StageLabel(string name)
    {
        var p=name.Split('.');var last=p[^1];var prefix=p.Length>1?p[0]+" / ":"";return prefix+last switch{"capture_callback_to_processor"=>"采集回调→处理队列","downmix_resample_pcm_frame"=>"混音、重采样、PCM成帧计算","frame_queue"=>"PCM帧→识别队列","frame_processing"=>"单帧处理（含发送）","frame_ready_to_send"=>"PCM就绪→发送（含前缓冲）","tts_authorization"=>"TTS临时授权请求","tts_websocket_connect"=>"TTS WebSocket连接","tts_text_sent_to_first_audio"=>"文字发送→TTS首音频","authorization"=>"临时授权请求","websocket_connect"=>"识别WebSocket连接","vad"=>"本地静音检测","socket_send"=>"Socket发送完成","first_audio_to_first_transcript"=>"首音频→首次字幕返回","partial_dispatch_to_ui"=>"字幕回调→UI赋值","phrase_queue"=>"定稿→翻译队列","translation"=>"翻译阶段","since_final"=>"定稿→当前阶段","tts"=>"语音合成","tts_first_packet"=>"TTS请求→首音频包","packet_to_playback_submit"=>"首包→提交播放","activity_to_final"=>"末次活动帧→识别定稿",_=>name};
    }
}
