/*
 * The main window's shared state and its desktop side: the custom frame, showing it again or
 * hiding it to the tray, leaving the program, the tray icon and the desktop menu, and the global
 * hotkeys registered with the system. Hotkeys, the tray and the desktop menu all end in
 * ExecuteDesktopCommand, keyed by the command names of InteractionPreferences.Defaults.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow
{
    CancellationTokenSource? listening, speaking, preview;
    Task? listenTask, speakTask, previewTask, deviceProbeTask;
    bool installing, closing, exitRequested, controlsReady, clientUpdateBusy, checkingClientUpdate, accountSigningIn,
        reconnectingListen, reconnectingSpeak, listenAttempted, speakAttempted, transcriptsClosed;
    ClientRelease? availableRelease;
    string? usageSummary, previewFile;
    Window? interactionWindow, deviceWizard;
    TranscriptWindow? transcriptWindow;
    WindowPicker? windowPicker;
    System.Windows.Forms.NotifyIcon? tray;
    /// <summary>Ids handed to RegisterHotKey start here; registeredCommands maps them back to commands.</summary>
    const int HotkeyBase = 0x5100;

    /// <summary>The language pickers' entries; zh comes first and en second, as the defaults assume.</summary>
    private sealed record LanguageChoice(string Code, string Name)
    {
        public static readonly LanguageChoice[] All =
        [
            new("zh", "中文"), new("en", "英语"), new("ja", "日语"), new("ko", "韩语"), new("es", "西班牙语"),
            new("fr", "法语"), new("de", "德语"), new("it", "意大利语"), new("pt", "葡萄牙语"), new("ru", "俄语")
        ];
        public override string ToString() => Name;
    }

    /// <summary>
    /// The 40-pixel title row of the view is the drag area; its two buttons stay clickable.
    /// </summary>
    void SetupWindowFeatures()
    {
        WindowAppearance.Apply(this, 40);
        WindowChrome.SetIsHitTestVisibleInChrome(CloseWindowButton, true);
        WindowChrome.SetIsHitTestVisibleInChrome(UiLanguageButton, true);
        CloseWindowButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// Gives a code-built window the given backdrop brush and, on Windows 11, the system's rounded
    /// corners, as WindowAppearance.Apply gives the main window.
    /// </summary>
    static void ApplyWindowEffects(Window window, Brush brush)
    {
        window.Background = brush;
        window.SourceInitialized += (_, _) =>
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
            var round = 2;
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 33, ref round, sizeof(int));
        };
    }

    void ShowMainWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The first time only, a balloon tells that translation goes on in the tray.
    /// </summary>
    void HideToTray()
    {
        Hide();
        if (interaction.TrayHintShown || tray is null) return;
        tray.ShowBalloonTip(4000, Title, UiLanguage.T("已收起到托盘，翻译继续运行；从托盘菜单退出。"), System.Windows.Forms.ToolTipIcon.Info);
        interaction.TrayHintShown = true;
        SaveInteraction();
    }

    void ExitApplication()
    {
        exitRequested = true;
        Close();
    }

    /// <summary>
    /// Hotkeys need the window handle, so they are registered once it exists; everything is
    /// unregistered, the tray icon removed and the system microphone restored when the window
    /// really closes, whichever way the program is left.
    /// </summary>
    void SetupDesktopInteraction()
    {
        CreateTrayIcon();
        ContextMenu = CreateDesktopMenu();
        SourceInitialized += (_, _) =>
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(HotkeyMessage);
            ApplyHotkeys(interaction.Hotkeys, out _);
        };
        Closed += (_, _) =>
        {
            UnregisterHotkeys();
            tray?.Dispose();
            tray = null;
            RestoreMicrophoneOnExit();
        };
    }

    nint HotkeyMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // WM_HOTKEY carries the id given to RegisterHotKey.
        if (message != 0x0312 || !registeredCommands.TryGetValue((int)wParam, out var command)) return 0;
        handled = true;
        ExecuteDesktopCommand(command);
        return 0;
    }

    void UnregisterHotkeys()
    {
        var handle = new WindowInteropHelper(this).Handle;
        foreach (var id in registeredCommands.Keys) UnregisterHotKey(handle, id);
        registeredCommands.Clear();
    }

    /// <summary>
    /// An invalid set changes nothing and reports why. Otherwise the previous keys are released,
    /// each non-empty one is registered (without auto-repeat), the set is saved, and a key taken
    /// by another program is named in the status.
    /// </summary>
    void ApplyHotkeys(Dictionary<string, string> values, out string status)
    {
        try { InteractionPreferences.Validate(values); }
        catch (ArgumentException exception) { status = exception.Message; return; }
        UnregisterHotkeys();
        var handle = new WindowInteropHelper(this).EnsureHandle();
        var taken = new List<string>();
        var id = HotkeyBase;
        foreach (var (command, text) in values)
        {
            if (HotkeyGesture.Parse(text) is not { } gesture) continue;
            if (RegisterHotKey(handle, ++id, gesture.Modifiers | 0x4000, gesture.VirtualKey)) registeredCommands[id] = command;
            else taken.Add($"{command}（{text}）");
        }
        interaction.Hotkeys = new Dictionary<string, string>(values);
        SaveInteraction();
        status = globalShortcutStatus = taken.Count == 0
            ? $"已注册 {registeredCommands.Count} 个全局快捷键。"
            : "以下快捷键已被其他程序占用：" + string.Join("、", taken);
    }

    /// <summary>
    /// WPF's Alt, Control and Shift flags have the same values as the system's hotkey modifiers.
    /// </summary>
    bool IsConfiguredGlobalKey(Key key, ModifierKeys modifiers)
    {
        var pressed = new HotkeyGesture((uint)(modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)), (uint)KeyInterop.VirtualKeyFromKey(key));
        return registeredCommands.Values.Any(command => HotkeyGesture.Parse(interaction.Hotkeys.GetValueOrDefault(command)) == pressed);
    }

    void ExecuteDesktopCommand(string name)
    {
        switch (name)
        {
            case "听译开关":
                if (listening is not null) ListenStopClick(this, new RoutedEventArgs());
                else if (ListenStart.IsEnabled) ListenStartClick(this, new RoutedEventArgs());
                break;
            case "全局听译":
                // Index 1 of the listen source is the whole system.
                if (listening is not null || !ListenStart.IsEnabled) break;
                ListenSource.SelectedIndex = 1;
                ListenStartClick(this, new RoutedEventArgs());
                break;
            case "语音翻译开关":
                if (speaking is not null || preview is not null) SpeakStopClick(this, new RoutedEventArgs());
                else if (SpeakStart.IsEnabled) SpeakStartClick(this, new RoutedEventArgs());
                break;
            case "字幕开关": ToggleOverlay(); break;
            case "字幕穿透": ToggleOverlayClickThrough(); break;
            case "显示主窗口": ShowMainWindow(); break;
        }
    }

    void SaveInteraction()
    {
        try { interaction.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { log.Write("Interaction settings could not be saved", exception); }
    }

    void OpenInteractionSettings() => BuildInteractionSettings(true);

    /// <summary>
    /// The tray tip shows which lanes run; the desktop menu is rebuilt so its headers follow the
    /// interface language.
    /// </summary>
    void RefreshDesktopControls()
    {
        if (tray is not null)
            tray.Text = Title + (listening is null ? "" : " · " + UiLanguage.T("听译中")) + (speaking is null ? "" : " · " + UiLanguage.T("语音翻译中"));
        if (ContextMenu is { IsOpen: false }) ContextMenu = CreateDesktopMenu();
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
