/*
 * Holds the main window's logic for the interaction settings dialog, switching the system default
 * microphone, the interface language, page switching and a combined start or stop of both
 * channels. The settings dialog is built once, kept in interactionWindow, and reused until it
 * closes. A pending microphone restore record in interaction drives the whole microphone flow: a
 * switch is refused while a record exists, and a restore replaces the record with whatever
 * SystemMicrophone.Restore returns. Language changes reach this window through the static
 * UiLanguage.Changed event, which rebuilds the language-dependent labels. StartAllClick checks the
 * channel options in a fixed order before delegating to each channel's own start handler.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TaldeRen.ASR;
using System.Text.Json;
using TaldeRen.Audio;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow
{
    /// <summary>
    /// With show false this only builds the dialog and keeps it hidden. With show true it also
    /// brings the main window forward and shows the dialog, or activates it if it already exists.
    /// </summary>
    private void BuildInteractionSettings(bool show)
    {
        if (show)
            ShowMainWindow();
        // A dialog that already exists is reused as it is, so its check boxes keep the values they
        // had when it was built.
        if (interactionWindow is not null)
        {
            if (show) interactionWindow.Activate();
            return;
        }
        var panel = new StackPanel { Width = 460, Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "快捷与全局设置", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,16) });
        var message = new TextBlock { Foreground = Brushes.LightSlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,10) };
        var close = new CheckBox { Content = "点击关闭时收起到托盘，翻译继续运行", IsChecked = interaction.CloseToTray, Foreground = Brushes.White, Margin = new Thickness(0,0,0,12) };
        // The choice is saved at once, and SetControls is called so the main window's controls
        // pick it up without waiting for the dialog to close.
        close.Click += (_, _) => { interaction.CloseToTray = close.IsChecked == true; SaveInteraction(); SetControls(); };
        panel.Children.Add(close);
        panel.Children.Add(new TextBlock { Text = "系统默认麦克风", Foreground = Brushes.LightSlateGray, Margin = new Thickness(0,0,0,8) });
        panel.Children.Add(new TextBlock { Text = "切换为 CABLE Output 会影响使用系统默认麦克风的软件。Translavo 仍采集你的实体麦克风；停止语音翻译后请恢复，目标软件可能需要重启音频。", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightSlateGray, Margin = new Thickness(0,0,0,12) });
        // Both microphone buttons report their outcome in this one text block, starting from a
        // message that depends on whether a restore record is pending.
        var micMessage = new TextBlock { Text = interaction.MicrophoneRestore is null ? "尚未通过 Translavo 切换系统麦克风。" : "有待恢复记录，可点击下方按钮恢复。", Foreground = Brushes.LightSlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) };
        var switchMic = new Button { Content = "设为系统麦克风（CABLE Output）", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0,0,0,8) };
        switchMic.Click += (_, _) => SwitchSystemMicrophone(micMessage);
        panel.Children.Add(switchMic);
        var restore = new Button { Content = "恢复原来的系统麦克风", Style = (Style)FindResource(typeof(Button)), Margin = new Thickness(0,0,0,10) };
        restore.Click += (_, _) => RestoreSystemMicrophone(micMessage);
        panel.Children.Add(restore);
        panel.Children.Add(micMessage);
        var openSoundSettings = new Button { Content = "打开 Windows 声音设置", Style = (Style)FindResource("QuietButton"), Margin = new Thickness(0,0,0,10) };
        // The ms-settings URI is opened through the shell, so UseShellExecute is required; any
        // failure is shown in the microphone message instead of being thrown.
        openSoundSettings.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }); } catch { micMessage.Text = "无法打开系统设置，请从 Windows 设置进入声音页面。"; } };
        panel.Children.Add(openSoundSettings);
        var autoRestore = new CheckBox { Content = "退出时恢复（不覆盖之后手动修改的默认设备）", IsChecked = interaction.RestoreMicrophoneOnExit, Foreground = Brushes.White, Margin = new Thickness(0,0,0,16) };
        autoRestore.Click += (_, _) => { interaction.RestoreMicrophoneOnExit = autoRestore.IsChecked == true; SaveInteraction(); };
        panel.Children.Add(autoRestore);
        panel.Children.Add(new TextBlock { Text = "全局快捷键（留空禁用）", Foreground = Brushes.LightSlateGray, Margin = new Thickness(0,0,0,10) });
        // Maps each hotkey name to its text box; the Apply and Defaults handlers both read or
        // write the boxes through these names.
        var fields = new Dictionary<string, TextBox>();
        foreach (var (name, accelerator) in interaction.Hotkeys)
        {
            var row = new DockPanel { Margin = new Thickness(0,0,0,8) };
            row.Children.Add(new TextBlock { Text = name, Width = 150, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Text = accelerator, Style = (Style)FindResource(typeof(TextBox)), MaxLength = 32 };
            fields[name] = box;
            row.Children.Add(box);
            panel.Children.Add(row);
        }
        var apply = new Button { Content = "应用快捷键", Style = (Style)FindResource("PrimaryButton") };
        // Trimmed texts are passed on, and an empty text means that shortcut is disabled, as the
        // heading says. ApplyHotkeys returns its status through the out parameter, which is shown
        // below the button.
        apply.Click += (_, _) => { ApplyHotkeys(fields.ToDictionary(p => p.Key, p => p.Value.Text.Trim()), out var state); message.Text = state; };
        panel.Children.Add(apply);
        panel.Children.Add(message);
        var defaults = new Button { Content = "填入默认快捷键（点击应用后生效）", Style = (Style)FindResource("QuietButton"), Margin = new Thickness(0,6,0,6) };
        // This only fills the boxes; nothing is registered until Apply is clicked.
        defaults.Click += (_, _) => { foreach (var (name, accelerator) in InteractionPreferences.Defaults()) fields[name].Text = accelerator; };
        panel.Children.Add(defaults);
        // The shortcut status is read once, when the dialog is built.
        panel.Children.Add(new TextBlock { Text = globalShortcutStatus, Foreground = Brushes.LightSlateGray, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
        // The scroll height is capped at the work area minus 120 but never below 360: a 1040 work
        // area gives 920, and a 400 one gives 360.
        var dialog = new Window { Title = "快捷与全局设置", Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight, Background = new SolidColorBrush(Color.FromRgb(20, 31, 48)), Foreground = Brushes.White, FontFamily = FontFamily, Content = new ScrollViewer { Content = panel, MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 120), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, ShowInTaskbar = false };
        interactionWindow = dialog;
        WindowAppearance.FrameDialog(interactionWindow, "Translavo · 快捷与全局设置");
        // Clearing the field on close makes the next call build a fresh dialog.
        interactionWindow.Closed += (_, _) => interactionWindow = null;
        if (show) interactionWindow.Show();
    }
    /// <summary>
    /// Every change to the restore record is written straight away through interaction.Save.
    /// </summary>
    private void PersistMicrophoneState(MicrophoneRestoreState state)
    {
        interaction.MicrophoneRestore = state;
        interaction.Save();
    }
    private void SwitchSystemMicrophone(TextBlock message)
    {
        // Only one switch may be pending, so the existing record is kept rather than replaced by a
        // second switch.
        if (interaction.MicrophoneRestore is not null)
        {
            message.Text = "已有切换记录，请先恢复原麦克风。";
            return;
        }
        try
        {
            // Looks for the cable's recording endpoint among the microphone devices; if none is
            // found, the throw sends control to the catch below.
            var target = VbCable.FindRecording(AudioCaptureService.Enumerate(CaptureKind.Microphone))
                ?? throw new InvalidOperationException("请先完成 VB-CABLE 安装与快速设置。");
            // Passes the cable id, the device picked in MicrophoneBox (null when nothing is
            // picked) and PersistMicrophoneState, so Switch can store the record itself.
            SystemMicrophone.Switch(new WindowsMicrophonePolicy(), target.Id, (MicrophoneBox.SelectedItem as AudioDevice)?.Id, PersistMicrophoneState);
            message.Text = "系统默认麦克风已切换为 CABLE Output。请开启语音翻译，目标软件可能需重新选择设备。";
            // Device bindings are refreshed because the system default has just changed.
            TryRefreshDeviceBindings(false);
        }
        catch (Exception ex)
        {
            log.Write("System microphone switch failed", ex);
            message.Text = "切换失败，已尝试回滚；可使用恢复按钮或 Windows 声音设置检查。";
        }
    }
    /// <summary>
    /// message may be null so the exit path can restore without any UI.
    /// </summary>
    private void RestoreSystemMicrophone(TextBlock? message)
    {
        var state = interaction.MicrophoneRestore;
        if (state is null) { if (message is not null) message.Text = "没有待恢复记录。"; return; }
        try
        {
            // The returned state becomes the new record: null clears it, and a non-null state
            // stays pending so a later retry can finish the restore.
            PersistMicrophoneState(SystemMicrophone.Restore(new WindowsMicrophonePolicy(), state));
            if (message is not null)
                message.Text = interaction.MicrophoneRestore is null ? "已完成恢复检查；之后手动修改的设备保持不变。" : "部分原设备未连接或恢复失败，记录已保留，可稍后重试。";
            TryRefreshDeviceBindings(false);
        }
        catch (Exception ex)
        {
            log.Write("System microphone restore failed", ex);
            if (message is not null) message.Text = "恢复未完成，请在 Windows 声音设置中检查。";
        }
    }
    /// <summary>
    /// Acts only when the exit option is on and a record is pending.
    /// </summary>
    private void RestoreMicrophoneOnExit()
    {
        if (interaction.RestoreMicrophoneOnExit && interaction.MicrophoneRestore is not null)
            RestoreSystemMicrophone(null);
    }

    /// <summary>
    /// The handler is removed on Closed because a static event would otherwise keep this window
    /// referenced.
    /// </summary>
    private void SetupUiLanguage()
    {
        UiLanguage.Changed += UpdateLanguageButton;
        Closed += (_, _) => UiLanguage.Changed -= UpdateLanguageButton;
        UpdateLanguageButton();
        Loaded += (_, _) =>
        {
            UiLanguage.Attach(this);
            // Setting TALDEREN_UI_TEST to "1" skips the modal suggestion, so automated UI runs are
            // not blocked by it.
            if (Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") == "1" || !UiLanguage.ShouldSuggest) return;
            var content = new StackPanel { Margin = new Thickness(28), Width = 420 };
            // The suggestion content is excluded through SetIgnore, and its button texts are
            // translated into the detected language rather than the current one.
            UiLanguage.SetIgnore(content, true);
            content.Children.Add(new TextBlock { Text = UiLanguage.Suggestion, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,24) });
            var choices = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var keep = new Button { Content = UiLanguage.T("Keep current", UiLanguage.Detected), Margin = new Thickness(0,0,10,0) };
            var switchLanguage = new Button { Content = UiLanguage.T("Switch", UiLanguage.Detected), Style = (Style)FindResource("PrimaryButton"), IsDefault = true };
            choices.Children.Add(keep); choices.Children.Add(switchLanguage); content.Children.Add(choices);
            var dialog = new Window { Owner = this, Content = content, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            WindowAppearance.FrameDialog(dialog, "Translavo · Language");
            keep.Click += (_, _) => dialog.Close();
            switchLanguage.Click += (_, _) => { UiLanguage.Select(UiLanguage.Detected, UiLanguage.FollowSystem); dialog.Close(); };
            // DismissSuggestion is tied to Closed, so Keep, Switch and closing the window all
            // record the dismissal.
            dialog.Closed += (_, _) => UiLanguage.DismissSuggestion();
            // ShowDialog is modal, so the Loaded handler waits here until the suggestion is
            // answered.
            dialog.ShowDialog();
        };
    }
    /// <summary>
    /// Runs at setup and again on every language change.
    /// </summary>
    private void UpdateLanguageButton()
    {
        Title = "Translavo · " + UiLanguage.T("Live translation");
        // The choices are rebuilt so the auto entry gets its translated label. The old code is
        // read first and matched again by code, because the new objects are different instances;
        // if no code matches, nothing is selected.
        if (ListenFrom.ItemsSource is not null)
        {
            var code = LanguageCode(ListenFrom);
            ListenFrom.ItemsSource = new[] { new LanguageChoice("auto", UiLanguage.T("Auto-detect")) }.Concat(LanguageChoice.All).ToArray();
            ListenFrom.SelectedItem = ListenFrom.Items.Cast<LanguageChoice>().FirstOrDefault(x => x.Code == code);
        }
        var label = new StackPanel { Orientation = Orientation.Horizontal };
        label.Children.Add(new TextBlock { Text = "\uE774", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        label.Children.Add(new TextBlock { Text = UiLanguage.Name, Margin = new Thickness(8,0,10,0), FontSize = 12 });
        label.Children.Add(new TextBlock { Text = "⌄", Foreground = Brushes.SlateGray });
        // The language name is marked with SetIgnore so it is always shown in its own form.
        UiLanguage.SetIgnore(label, true);
        UiLanguageButton.Content = label;
        UiLanguageButton.ToolTip = UiLanguage.T("Interface language");
        RefreshDesktopControls();
        AutomationProperties.SetName(UiLanguageButton, UiLanguage.T("Interface language") + ": " + UiLanguage.Name);
    }
    /// <summary>
    /// Each click builds a new popup; StaysOpen false closes it when the user clicks elsewhere.
    /// </summary>
    private void UiLanguageClick(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(7) };
        var popup = new Popup { PlacementTarget = UiLanguageButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 8, Child = new Border { Background = new SolidColorBrush(Color.FromRgb(255, 253, 251)), BorderBrush = new SolidColorBrush(Color.FromRgb(225, 219, 236)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(15), Child = panel, MinWidth = 232 } };
        foreach (var language in UiLanguage.Languages)
        {
            // Each entry is a pair of locale code and display name; the current locale gets a
            // check mark and a tinted background.
            var checkmark = new TextBlock { Text = UiLanguage.Locale == language[0] ? "✓" : "", Foreground = new SolidColorBrush(Color.FromRgb(81,64,223)), Margin = new Thickness(20,0,0,0) };
            var content = new Grid(); content.ColumnDefinitions.Add(new ColumnDefinition()); content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(new TextBlock { Text = language[1], FontSize = 14 }); Grid.SetColumn(checkmark, 1); content.Children.Add(checkmark);
            var button = new Button { Content = content, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Padding = new Thickness(12,9,12,9), BorderThickness = new Thickness(0), Background = UiLanguage.Locale == language[0] ? new SolidColorBrush(Color.FromRgb(240,235,255)) : Brushes.Transparent, Margin = new Thickness(0,1,0,1) };
            button.Click += (_, _) => { UiLanguage.Select(language[0]); popup.IsOpen = false; UiLanguageButton.Focus(); }; panel.Children.Add(button);
        }
        panel.Children.Add(new Separator { Margin = new Thickness(8,7,8,5) });
        var system = new Button { Content = (UiLanguage.FollowSystem ? "✓  " : "◎  ") + UiLanguage.T("Follow system"), BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
        // Unlike the entries above, this selects the detected language with the follow-system flag
        // set.
        system.Click += (_, _) => { UiLanguage.Select(UiLanguage.Detected, true); popup.IsOpen = false; }; panel.Children.Add(system);
        popup.IsOpen = true;
    }

    private void NavigatePage(object sender, RoutedEventArgs e)
    {
        // Returns early while any of the named page elements is still null.
        if (LivePage is null || DevicesPage is null || SettingsPage is null) return;
        // A sender that is not a radio button, or a missing Tag, falls back to the live page.
        var page = (sender as RadioButton)?.Tag as string ?? "live";
        LivePage.Visibility = page == "live" ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = page == "devices" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        PageHeading.Text = page == "devices" ? "音频设备" : page == "settings" ? "设置" : "实时翻译";
        PageDescription.Text = page == "devices" ? "连接声音，让沟通自然发生。" : page == "settings" ? "按你的习惯，轻松使用。" : "听懂每一句，也让世界听懂你。";
        // The combined start button appears only on the live page.
        StartAllButton.Visibility = page == "live" ? Visibility.Visible : Visibility.Collapsed;
    }
    private void StartAllClick(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: if either channel is running, both are cancelled and nothing is
        // started.
        if (listening is not null || speaking is not null) { listening?.Cancel(); speaking?.Cancel(); return; }
        if (ListenEnabled.IsChecked != true && SpeakEnabled.IsChecked != true) { ListenStatus.Text = "请先启用听译或说话通道。"; return; }
        // With both channels on, the listen source must be a specific application (index 0), so
        // the spoken translation is not captured back into listening.
        if (ListenEnabled.IsChecked == true && SpeakEnabled.IsChecked == true && ListenSource.SelectedIndex != 0) { ListenStatus.Text = "同时启用听译与说话时，请选择指定应用，避免译音回采。"; return; }
        // The specific-application source also needs a ProcessChoice selected.
        if (ListenEnabled.IsChecked == true && ListenSource.SelectedIndex == 0 && ProcessBox.SelectedItem is not ProcessChoice) { ListenStatus.Text = "请先选择需要翻译的应用窗口。"; return; }
        // Each channel starts only if it is enabled and its own start button is enabled; otherwise
        // it is skipped without a message.
        if (ListenEnabled.IsChecked == true && ListenStart.IsEnabled) ListenStartClick(sender, e);
        if (SpeakEnabled.IsChecked == true && SpeakStart.IsEnabled) SpeakStartClick(sender, e);
    }
}
