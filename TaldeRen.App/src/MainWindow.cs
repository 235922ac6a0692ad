/*
 * The main window's partial class that keeps controls in step with which sessions are running,
 * maps keyboard shortcuts to the same handlers as the buttons, and produces speech previews. The
 * fields listening, speaking and preview are non-null while a listen session, a speak session or a
 * preview is active, and SetControls reads them together with installing, deviceWizard,
 * windowPicker and deviceProbeCancellation to decide what may be pressed. SetControls must be
 * called after any of those fields change. A preview starts in PreviewClick, which builds engine
 * options through the Selected* helpers and awaits GeneratePreviewAsync, which writes a WAV file
 * that OpenPreviewClick later opens. OnClosing cancels running work and waits for its tasks before
 * letting the window close.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using TaldeRen.App.Services;
using TaldeRen.ASR;
using TaldeRen.Audio;
using TaldeRen.Core;
using WinMessageBox = System.Windows.MessageBox;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using TextBox = System.Windows.Controls.TextBox;
using Label = System.Windows.Controls.Label;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using SystemColors = System.Windows.SystemColors;

namespace TaldeRen.App {
    public partial class MainWindow : Window {
        /// <summary>
        /// Recomputes every control's enabled state and badge from the current fields. A control is
        /// usually locked while its own session runs, and starting is also blocked while a preview,
        /// device install, device wizard or window picker is active.
        /// </summary>
        private void SetControls() {
            StartAllButton.Content = listening != null || speaking != null ? "■　停止翻译" : "▶　开始翻译";
            // The button stays enabled while anything runs, so it can always stop. It can start
            // only when no preview, install, wizard or window picker is active.
            StartAllButton.IsEnabled = listening != null || speaking != null
                                       || preview == null && !installing && deviceWizard == null
                                       && windowPicker == null;
            ListenEnabled.IsEnabled = listening == null;
            SpeakEnabled.IsEnabled = speaking == null;
            ListenStart.IsEnabled = listening == null && preview == null && !installing
                                    && windowPicker == null && deviceWizard == null;
            ListenStop.IsEnabled = listening != null;
            SpeakStart.IsEnabled = speaking == null && preview == null && !installing
                                   && deviceWizard == null;
            // A preview counts as speaking output here, so this one button stops either the speak
            // session or a running preview.
            SpeakStop.IsEnabled = speaking != null || preview != null;
            InstallCableButton.IsEnabled = !cableReady && !installing && listening == null && speaking == null
                                           && preview == null;
            SpeakLowLatency.IsEnabled = speaking == null;
            ListenGlossary.IsEnabled = listening == null;
            SpeakGlossary.IsEnabled = speaking == null;
            ListenFrom.IsEnabled=ListenTo.IsEnabled=ListenSource.IsEnabled = listening == null;
            ListenSpeakers.IsEnabled = listening == null;
            // The process box applies only to the first capture source. Changing ListenSource
            // requires calling SetControls again to refresh this.
            ProcessBox.IsEnabled = listening == null && ListenSource.SelectedIndex == 0;
            PickWindowButton.IsEnabled = listening == null && preview == null && !installing &&
                                         windowPicker == null && ListenSource.SelectedIndex == 0;
            SpeakFrom.IsEnabled = SpeakTo.IsEnabled = speaking == null && preview == null;
            // Manual device choice is locked while automatic binding is on, while a device probe
            // runs (deviceProbeCancellation is set), or while the output is in use.
            MicrophoneBox.IsEnabled = OutputBox.IsEnabled = speaking == null && preview == null
                                                                        && deviceProbeCancellation == null
                                                                        && !devicePreferences.Automatic;
            AutoDeviceBinding.IsEnabled = speaking == null && preview == null
                                                          && deviceProbeCancellation == null
                                                          && !installing;
            DeviceSetupButton.IsEnabled = listening == null && speaking == null && preview == null && !installing;
            TtsEngineBox.IsEnabled = speaking == null && preview == null;
            // The voice list is unused for engine index 1, which SelectedQwen maps to Clone mode
            // with reference audio instead of a named voice.
            SpeakVoice.IsEnabled = speaking == null && preview == null && TtsEngineBox.SelectedIndex != 1;
            ReferenceButton.IsEnabled=ReferenceText.IsEnabled=PreviewText.IsEnabled=speaking == null && preview == null;
            PreviewButton.IsEnabled = listening == null && speaking == null && preview == null && !installing
                                                           && deviceWizard == null;
            ConfigureKeyButton.IsEnabled=!accountSigningIn && listening == null && speaking == null && preview == null;
            ListenBadge.Text = listening != null ? "●" : "";
            SpeakBadge.Text = speaking != null || preview != null ? "●" : "";
            ListenBadge.ToolTip = UiLanguage.T("", null);
            SpeakBadge.ToolTip = UiLanguage.T("", null);
            ListenBadge.Foreground = listening != null
                ? new SolidColorBrush(Color.FromRgb(26, 132, 79))
                : new SolidColorBrush(Color.FromRgb(119, 113, 129));
            SpeakBadge.Foreground = speaking != null || preview != null
                ? new SolidColorBrush(Color.FromRgb(101, 79, 195))
                : new SolidColorBrush(Color.FromRgb(119, 113, 129));
            // Account status depends only on whether the environment variable named in the Soniox
            // options holds a non-blank token. Options() can throw on bad configuration, which is
            // why the failure branch resets the status text and button.
            try {
                var hasKey = !string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable(Options().Soniox.AccessTokenEnvironmentVariable));
                KeyStatusText.Text = hasKey ? usageSummary ?? "账户已连接 · 额度待查询" : "请连接账户 · 每月免费 30 分钟";
                ConfigureKeyButton.Content = hasKey ? "账户与额度" : "登录账户";
            } catch (Exception) {
                KeyStatusText.Text = "配置读取失败";
                ConfigureKeyButton.Content = "登录账户";
            }

            UpdateWizardNavigation();
            RefreshDesktopControls();
            // This loop runs after RefreshDesktopControls and the lines above, so during a client
            // update these buttons stay disabled whatever was set earlier.
            if (clientUpdateBusy) {
                foreach (var button in new[] {
                             StartAllButton, ListenStart, SpeakStart, PreviewButton, DeviceSetupButton,
                             InstallCableButton, ConfigureKeyButton, PickWindowButton
                         })
                    button.IsEnabled = false;
            }

            CloseWindowButton.ToolTip = interaction.CloseToTray
                ? "收起到托盘，翻译继续运行；从托盘菜单退出"
                : "退出 Translavo";
        }

        /// <summary>
        /// Window-level shortcuts. Each one calls the same click handler its button would and
        /// respects that button's IsEnabled, so a shortcut never starts something the UI has
        /// locked.
        /// </summary>
        private void MainKeyDown(object sender, KeyEventArgs e) {
            var modifiers = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so this is
            // needed for Alt-based global hotkeys to match.
            var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
            // Keys that match a configured global hotkey are left unhandled here, so the shortcuts
            // below do not act on them as well.
            if (IsConfiguredGlobalKey(pressed, modifiers))
                return;
            // Escape closes the window picker and cancels all three kinds of work. Each Cancel
            // only signals, and cleanup happens in the handlers that own the tasks.
            if (e.Key == Key.Escape) {
                windowPicker?.Close();
                listening?.Cancel();
                speaking?.Cancel();
                preview?.Cancel();
                e.Handled = true;
            } else if (e.Key == Key.Enter && modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) {
                if (speaking != null || preview != null)
                    SpeakStopClick(this, new RoutedEventArgs());
                else if (SpeakStart.IsEnabled)
                    SpeakStartClick(this, new RoutedEventArgs());
                e.Handled = true;
            } else if (e.Key == Key.Enter && modifiers == ModifierKeys.Control) {
                if (listening != null)
                    ListenStopClick(this, new RoutedEventArgs());
                else if (ListenStart.IsEnabled)
                    ListenStartClick(this, new RoutedEventArgs());
                e.Handled = true;
            } else if (e.Key == Key.K && modifiers == ModifierKeys.Control && ConfigureKeyButton.IsEnabled) {
                ConfigureKeyClick(this, new RoutedEventArgs());
                e.Handled = true;
            } else if (e.Key == Key.W && modifiers == (ModifierKeys.Control | ModifierKeys.Shift)
                                      && PickWindowButton.IsEnabled) {
                PickWindowClick(this, new RoutedEventArgs());
                e.Handled = true;
            } else if (e.Key == Key.F5 && windowPicker == null) {
                Refresh();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shared caption buttons say which history they act on through their Tag. Only the exact
        /// tag "listen" selects ListenHistory, and any other tag or no tag selects SpeakHistory.
        /// </summary>
        private ListBox CaptionList(object sender) => (sender as FrameworkElement)?.Tag as string == "listen"
            ? ListenHistory : SpeakHistory;

        private void ClearCaptionsClick(object sender, RoutedEventArgs e) {
            CaptionList(sender).Items.Clear();
        }

        /// <summary>
        /// Each caption becomes three lines (direction, original, translation) joined by newline
        /// characters. Captions are separated by a blank line, and an empty list leaves the
        /// clipboard untouched.
        /// </summary>
        private void CopyCaptionsClick(object sender, RoutedEventArgs e) {
            var list = CaptionList(sender);
            var text = string.Join(Environment.NewLine + Environment.NewLine,
                list.Items.OfType<CaptionView>().Select(c => $"{c.Direction}\n{c.Original}\n{c.Translated}"));
            if (text.Length == 0)
                return;
            try {
                // Clipboard.SetText throws COMException when another process holds the clipboard
                // open, so that case gets a retry message instead of crashing the handler.
                Clipboard.SetText(text);
                if (list == ListenHistory) {
                    ListenStatus.Text = "字幕已复制";
                } else {
                    SpeakStatus.Text = "字幕已复制";
                }
            } catch (COMException) {
                if (list == ListenHistory) {
                    ListenStatus.Text = "剪贴板正被使用，请稍后重试";
                } else {
                    SpeakStatus.Text = "剪贴板正被使用，请稍后重试";
                }
            }
        }

        /// <summary>
        /// Disables Stop at once so repeated clicks don't re-cancel while the session is still
        /// winding down.
        /// </summary>
        private void ListenStopClick(object sender, RoutedEventArgs e) {
            listening?.Cancel();
            ListenStop.IsEnabled = false;
        }

        private void SpeakStopClick(object sender, RoutedEventArgs e) {
            speaking?.Cancel();
            preview?.Cancel();
            SpeakStop.IsEnabled = false;
        }

        /// <summary>
        /// Closing goes through several checks in order. During a device install the close is
        /// refused. If close-to-tray is on and this is not an explicit exit, the window hides
        /// instead. If work is running, the close is cancelled, all work is cancelled and awaited,
        /// and Close() is called again. On that second pass the closing flag makes this handler
        /// return without cancelling, so the window really closes.
        /// </summary>
        private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
            windowPicker?.Close();
            if (installing) {
                e.Cancel = true;
                SpeakStatus.Text = "设备安装进行中，请先完成或取消 Windows 安装提示。";
                return;
            }

            if (!exitRequested && interaction.CloseToTray && tray != null) {
                e.Cancel = true;
                HideToTray();
                return;
            }

            if (closing || listening == null && speaking == null && preview == null && deviceProbeCancellation == null)
                return;
            e.Cancel = true;
            closing = true;
            listening?.Cancel();
            speaking?.Cancel();
            preview?.Cancel();
            deviceProbeCancellation?.Cancel();
            try {
                // Missing tasks are replaced by completed ones so WhenAll can wait on whatever is
                // running. Any failure, including cancellation, is only logged so the final
                // Close() still runs.
                await Task.WhenAll(listenTask ?? Task.CompletedTask, speakTask ?? Task.CompletedTask,
                    previewTask ?? Task.CompletedTask, deviceProbeTask ?? Task.CompletedTask);
            } catch (Exception ex) {
                log.Write("Closing sessions", ex);
            }

            Close();
        }

        /// <summary>
        /// Returns null for engine indices 2 to 5, so Qwen options are produced only for indices 0
        /// (CustomVoice) and 1 (Clone). appsettings.json is re-read on each call, defaults apply
        /// when the Qwen section is absent, and the with-expression produces a new record carrying
        /// the current UI choices. A selected voice is expected, because SelectedItem is cast
        /// directly.
        /// </summary>
        private QwenOptions? SelectedQwen() {
            if (TtsEngineBox.SelectedIndex is >= 2 and <= 5)
                return null;
            using var root = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            var options = root.RootElement.TryGetProperty("Qwen", out var q)
                ? JsonSerializer.Deserialize<QwenOptions>(q) ?? new QwenOptions()
                : new QwenOptions();
            return options with {
                Mode = TtsEngineBox.SelectedIndex == 1 ? "Clone" : "CustomVoice",
                Voice = ((VoiceChoice)SpeakVoice.SelectedItem).Label,
                ReferenceAudio = ReferencePath.Text,
                ReferenceText = ReferenceText.Text
            };
        }

        private void ReferenceClick(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog {
                Title = "选择自己的参考录音（3–30 秒）",
                Filter = "参考录音|*.wav;*.flac",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true)
                ReferencePath.Text = dialog.FileName;
        }

        /// <summary>
        /// Deepgram options exist only for engine indices 3 and 4. The voice label and target
        /// language go through DeepgramVoices.Validate before the options record is built with the
        /// chosen voice.
        /// </summary>
        private DeepgramOptions? SelectedDeepgram() {
            if (TtsEngineBox.SelectedIndex is not (3 or 4))
                return null;
            DeepgramVoices.Validate((SpeakVoice.SelectedItem as VoiceChoice)?.Label ?? "",
                LanguageCode(SpeakTo));
            return Options().Deepgram with {Voice = ((VoiceChoice)SpeakVoice.SelectedItem).Label};
        }

        /// <summary>
        /// Soniox options exist only for engine index 5. When no voice is selected, the configured
        /// Soniox voice is kept.
        /// </summary>
        private SonioxOptions? SelectedSoniox() => TtsEngineBox.SelectedIndex == 5
            ? Options().Soniox with {
                Voice = (SpeakVoice.SelectedItem as VoiceChoice)?.Label ?? Options().Soniox.Voice
            }
            : null;

        private void ConfigureKeyClick(object sender, RoutedEventArgs e) =>
            ConfigureServiceAccount();

        /// <summary>
        /// Returns true only if the token variable is set, either already or after the account
        /// dialog. The window is shown first so the dialog has a visible owner even when the app
        /// sits in the tray.
        /// </summary>
        private bool EnsureKeyConfigured() {
            var name = Options().Soniox.AccessTokenEnvironmentVariable;
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)))
                return true;
            ShowMainWindow();
            ConfigureServiceAccount();
            return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name));
        }

        /// <summary>
        /// Only one preview may run, and none while a session is active. Options are built before
        /// the preview token exists, so a configuration error lands in the failure branch with
        /// preview still null. The finally block always clears the token and task and calls
        /// SetControls so the controls unlock.
        /// </summary>
        private async void PreviewClick(object sender, RoutedEventArgs e) {
            if (preview != null || listening != null || speaking != null)
                return;
            var text = PreviewText.Text.Trim();
            if (text.Length == 0) {
                SpeakStatus.Text = "请输入试听文字";
                return;
            }

            try {
                var options = Options();
                var qwen = SelectedQwen();
                var deepgram = SelectedDeepgram();
                var language = LanguageCode(SpeakTo);
                // The numeric speaker id is used only by the local engine path in
                // GeneratePreviewAsync, and it falls back to 0 with no selection.
                var speaker = (SpeakVoice.SelectedItem as VoiceChoice)?.Id ?? 0;
                preview = new CancellationTokenSource();
                SetControls();
                SpeakStatus.Text = "正在生成试听…";
                previewTask = GeneratePreviewAsync(options.Local, qwen, deepgram, text, language, speaker,
                    preview.Token, SelectedSoniox());
                await previewTask;
                SpeakStatus.Text = "试听已生成，点击打开试听文件；TTS 耗时见延时栏。";
            } catch (OperationCanceledException) {
                SpeakStatus.Text = "试听已取消";
            } catch (Exception ex) {
                SpeakStatus.Text = "试听失败：" + ex.Message;
                log.Write("TTS preview failed", ex);
            } finally {
                preview?.Dispose();
                preview = null;
                previewTask = null;
                SetControls();
            }
        }

        /// <summary>
        /// Picks one engine in priority order: Soniox, then Deepgram, then Qwen, then the local
        /// engine when all three options are null. For example, engine index 2 gets null from all
        /// three helpers and falls through to the local engine. The timer starts before the client
        /// is created, so the reported time includes start-up. It stops before disposal. The Qwen
        /// and local synthesis run through Task.Run to keep that work off the UI thread.
        /// </summary>
        private async Task GeneratePreviewAsync(
            LocalRuntimeOptions local, QwenOptions? qwen, DeepgramOptions? deepgram,
            string text, string language, int speaker, CancellationToken token,
            SonioxOptions? soniox = null) {
            var started = Stopwatch.GetTimestamp();
            SynthesizedAudio audio;
            TimeSpan elapsed;
            string device;
            if (soniox != null) {
                audio = await new SonioxTtsClient(soniox).SynthesizeAsync(text, language, token);
                elapsed = Stopwatch.GetElapsedTime(started);
                device = "Soniox 在线";
            } else if (deepgram != null) {
                using (var client = new DeepgramTtsClient(deepgram, null)) {
                    audio = await client.SynthesizeAsync(text, language, token);
                    elapsed = Stopwatch.GetElapsedTime(started);
                    device = "Deepgram 在线";
                }
            } else if (qwen != null) {
                var client = new QwenTtsClient(qwen);
                try {
                    audio = await Task.Run(() => client.SynthesizeAsync(text, language, token), token);
                    elapsed = Stopwatch.GetElapsedTime(started);
                    device = client.Device ?? "unknown";
                } finally {
                    await client.DisposeAsync();
                }
            } else {
                await using var translator = new LocalTranslationEngine(local);
                audio = await Task.Run(() => translator.SynthesizeAsync(text, language, speaker, token), token);
                elapsed = Stopwatch.GetElapsedTime(started);
                device = "cpu";
            }

            // Preview files go under .runtime/previews at the runtime root. The timestamp plus a
            // GUID keeps each name unique even when two previews are made in the same second.
            var folder = Path.Combine(LocalRuntimeOptions.FindRoot(), ".runtime", "previews");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"voice-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
            // The header is written as 16-bit mono at the engine's sample rate, so Pcm is expected
            // to already be 16-bit mono bytes.
            using (var writer = new WaveFileWriter(file, new WaveFormat(audio.SampleRate, 16, 1)))
                writer.Write(audio.Pcm, 0, audio.Pcm.Length);
            // No ConfigureAwait is used, so this continues on the UI thread, which is what allows
            // the button and latency text to be updated here.
            previewFile = file;
            OpenPreviewButton.IsEnabled = true;
            // Duration is bytes divided by two bytes per sample times the rate. For example, 48000
            // bytes at 24000 Hz gives 1.0 second.
            SpeakPhraseLatency.Text =
                $"{device} · 试听 TTS {elapsed.TotalMilliseconds:F0} ms（含冷启动） · 音频 {audio.Pcm.Length / (double)(audio.SampleRate * 2):F1} 秒";
        }

        /// <summary>
        /// Shell execution opens the WAV in the default associated player. A file deleted since it
        /// was generated is silently ignored.
        /// </summary>
        private void OpenPreviewClick(object sender, RoutedEventArgs e) {
            if (previewFile == null || !File.Exists(previewFile))
                return;
            try {
                Process.Start(new ProcessStartInfo(previewFile) {UseShellExecute = true});
            } catch (Exception ex) {
                SpeakStatus.Text = "无法打开试听文件：" + ex.Message;
            }
        }

        /// <summary>
        /// Opens the licence page in the default browser, and shows the address in the status text
        /// if that fails. Setting Handled stops the hyperlink from also trying to navigate on its
        /// own.
        /// </summary>
        private void LicenseNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            try {
                Process.Start(new ProcessStartInfo("https://vb-audio.com/Services/licensing.htm")
                    {UseShellExecute = true});
            } catch (Exception ex) {
                SpeakStatus.Text = "请访问 https://vb-audio.com/Services/licensing.htm：" + ex.Message;
            }

            e.Handled = true;
        }
    }
}
