/*
 * Reframes a dialog by moving its existing content under a 40-pixel custom title bar with a close
 * button, merging a light theme and fixed colors. Apply replaces the system frame with
 * WindowChrome whose caption height matches the bar, and on newer builds makes a DWM attribute
 * call once the window handle exists. After load, near-white label brushes left from dark styling
 * are darkened and UiLanguage registers the dialog's text.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace TaldeRen.App;

/// <summary>
/// 设置窗口共用更轻的透明质感标题栏。
/// </summary>
internal static class WindowAppearance
{
    public static void FrameDialog(Window window, string title)
    {
        // The content must be detached before being reparented into the grid, because an element
        // can have only one logical parent; the cast requires Content to be a UIElement.
        var content = (UIElement)window.Content!;
        window.Content = null;
        window.Resources.MergedDictionaries.Add(
            new ResourceDictionary { Source = new Uri("pack://application:,,,/TaldeRen.App;component/LightTheme.xaml") });
        window.Background = new SolidColorBrush(Color.FromRgb(251, 250, 248));
        window.Foreground = new SolidColorBrush(Color.FromRgb(37, 33, 46));
        window.FontFamily = new FontFamily("Segoe UI");

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bar = new Grid { Background = new SolidColorBrush(Color.FromRgb(246, 244, 249)) };
        bar.Children.Add(new TextBlock
        {
            Text = title,
            Margin = new Thickness(16, 0, 50, 0),
            Foreground = Brushes.LightSlateGray,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        });
        var close = new Button
        {
            Content = "✕",
            Width = 42,
            HorizontalAlignment = HorizontalAlignment.Right,
            Style = (Style)window.FindResource("QuietButton")
        };
        // 自绘 Button 不会自动获得 WindowChrome 子元素的交互豁免；显式声明后它仍位于可拖动标题区内，
        // 但 WM_NCHITTEST 不再把右上角识别为标题栏可移动区域。
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        close.Click += (_, _) => window.Close();
        bar.Children.Add(close);
        root.Children.Add(bar);
        Grid.SetRow(content, 1);
        root.Children.Add(content);
        window.Content = root;
        // The 40 matches the first grid row, so the whole bar acts as the drag area.
        Apply(window, 40);
        // 控件早已进入视觉树；在加载完容器资源后再登记才能翻译内部按钮、标签和复选框。
        window.Loaded += (_, _) => { RecolorLabels(window); UiLanguage.Attach(window); };
    }

    // 普通加载时 UI 线程可能比资源字典短暂快一拍。此后只改已取得的本地画笔，不创建每帧刷子，也不读取外部状态。
    private static void RecolorLabels(DependencyObject element)
    {
        if (element is TextBlock text && text.ReadLocalValue(TextBlock.ForegroundProperty) is SolidColorBrush foreground
            && foreground.Color is { R: > 220, G: > 220, B: > 220 })
            text.Foreground = new SolidColorBrush(Color.FromRgb(55, 48, 67));
        if (element is CheckBox check && check.ReadLocalValue(Control.ForegroundProperty) is SolidColorBrush checkForeground
            && checkForeground.Color is { R: > 220, G: > 220, B: > 220 })
            check.Foreground = new SolidColorBrush(Color.FromRgb(55, 48, 67));

        var childCount = VisualTreeHelper.GetChildrenCount(element);
        for (var i = 0; i < childCount; i++) RecolorLabels(VisualTreeHelper.GetChild(element, i));
    }

    public static void Apply(Window window, double captionHeight = 36)
    {
        window.WindowStyle = WindowStyle.None;
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = captionHeight,
            ResizeBorderThickness = new Thickness(window.ResizeMode == ResizeMode.NoResize ? 0 : 6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(12),
            // 保留系统 Snap Layout，但我们自己插入的控件必须对命中测试不透明。
            UseAeroCaptionButtons = false
        });

        // Win10 忽略；Win11 请求系统圆角。
        window.SourceInitialized += (_, _) =>
        {
            // The handle only exists from SourceInitialized onward; builds below 22000 skip the
            // call.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
            var value = 2;
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(window).Handle, 33, ref value, sizeof(int));
        };
    }

    /// <summary>
    /// With PreserveSig the HRESULT is returned as an int, and the caller above ignores it.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
