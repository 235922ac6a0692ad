/*
 * A borderless, topmost caption window to lay over a game or a call. It shows the lane or lanes
 * that OverlayPreferences.Source picks (0 listen, 1 speak, 2 both): partials in place while a
 * phrase is spoken, then the final translation large with the original line above it when
 * ShowOriginal is on. Size, place, font size, background opacity, original line, click-through and
 * lane come from OverlayPreferences and are saved on every change from the right-click menu, after
 * a drag and when the window closes. Click-through adds WS_EX_TRANSPARENT so the mouse reaches the
 * window below; the menu is then out of reach, so the hotkey, tray or desktop menu turns it off.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TaldeRen.Core;

namespace TaldeRen.App;

public sealed class SubtitleOverlay : Window
{
    private OverlayPreferences preferences = OverlayPreferences.Load();
    private readonly TextBlock original = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(214, 222, 235)), Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock translated = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
    private readonly Border frame = new() { CornerRadius = new CornerRadius(14), Padding = new Thickness(22, 14, 22, 14) };

    public SubtitleOverlay(Window main)
    {
        Title = "Translavo 字幕";
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.CanResizeWithGrip;
        Width = preferences.Width; Height = preferences.Height;
        var area = SystemParameters.WorkArea;
        Left = preferences.Left ?? area.Left + (area.Width - Width) / 2;
        Top = preferences.Top ?? area.Bottom - Height - 60;
        frame.Child = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { original, translated } };
        Content = frame;
        translated.Text = "字幕将显示在这里 · 拖动移动，右键设置";
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); Remember(); } };
        ContextMenu = BuildMenu();
        SourceInitialized += (_, _) => Apply();
        Closed += (_, _) => Remember();
        // Closes with the main window, which would otherwise leave the program running for it.
        EventHandler close = (_, _) => Close();
        main.Closed += close;
        Closed += (_, _) => main.Closed -= close;
        Apply();
    }

    public bool ClickThrough
    {
        get => preferences.ClickThrough;
        set => Update(preferences with { ClickThrough = value });
    }

    /// <summary>The overlay has one line for a partial: the caller passes the translation when there is one.</summary>
    public void PublishPartial(string text, bool isSpeak)
    {
        if (!Shows(isSpeak)) return;
        original.Text = "";
        translated.Text = text;
        translated.Opacity = 0.75;
    }

    public void Publish(TranslationResult result, bool isSpeak)
    {
        if (!Shows(isSpeak)) return;
        original.Text = SpeakerLabels.Prefix(result.SpeakerId) + result.Original;
        translated.Text = result.Translated;
        translated.Opacity = 1;
    }

    private bool Shows(bool isSpeak) => preferences.Source == 2 || (preferences.Source == 1) == isSpeak;

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        void Add(string text, Func<OverlayPreferences, OverlayPreferences> change)
        {
            var item = new MenuItem { Header = UiLanguage.T(text) };
            item.Click += (_, _) => Update(change(preferences));
            menu.Items.Add(item);
        }
        Add("字号加大", p => p with { FontSize = p.FontSize + 4 });
        Add("字号减小", p => p with { FontSize = p.FontSize - 4 });
        Add("背景加深", p => p with { BackgroundOpacity = p.BackgroundOpacity + .15 });
        Add("背景变浅", p => p with { BackgroundOpacity = p.BackgroundOpacity - .15 });
        Add("显示 / 隐藏原文", p => p with { ShowOriginal = !p.ShowOriginal });
        Add("鼠标穿透", p => p with { ClickThrough = true });
        menu.Items.Add(new Separator());
        Add("显示听译", p => p with { Source = 0 });
        Add("显示说话", p => p with { Source = 1 });
        Add("显示两者", p => p with { Source = 2 });
        menu.Items.Add(new Separator());
        var close = new MenuItem { Header = UiLanguage.T("关闭字幕") };
        close.Click += (_, _) => Close();
        menu.Items.Add(close);
        return menu;
    }

    /// <summary>Keeps the size and place the user gave the window.</summary>
    private void Remember() => Update(preferences with { Width = ActualWidth > 0 ? ActualWidth : Width, Height = ActualHeight > 0 ? ActualHeight : Height, Left = Left, Top = Top });

    private void Update(OverlayPreferences value)
    {
        preferences = value.Normalize();
        Apply();
        try { preferences.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void Apply()
    {
        frame.Background = new SolidColorBrush(Color.FromArgb((byte)(preferences.BackgroundOpacity * 255), 12, 16, 26));
        translated.FontSize = preferences.FontSize;
        original.FontSize = Math.Max(12, preferences.FontSize * .6);
        original.Visibility = preferences.ShowOriginal ? Visibility.Visible : Visibility.Collapsed;
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        const int extendedStyle = -20, transparent = 0x20, layered = 0x80000;
        var style = GetWindowLong(handle, extendedStyle) | layered;
        SetWindowLong(handle, extendedStyle, preferences.ClickThrough ? style | transparent : style & ~transparent);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr handle, int index, int value);
}
