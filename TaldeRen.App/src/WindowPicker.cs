/*
 * Lets the user pick the application to translate by clicking one of its windows. A nearly
 * transparent topmost window covers the whole virtual screen with a hint; a left click hides it,
 * takes the top-level window under the cursor and its process, and closes. Escape or a right click
 * cancels. Selection holds the process and the window title; Error says why a click gave nothing
 * usable; both stay null when the user cancels.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TaldeRen.Audio;

namespace TaldeRen.App;

public sealed record WindowSelection(ProcessChoice Process, string Title);

public sealed class WindowPicker : Window
{
    public WindowPicker(Window owner)
    {
        Owner = owner;
        Title = "选择应用窗口";
        WindowStyle = WindowStyle.None; AllowsTransparency = true; ResizeMode = ResizeMode.NoResize;
        // Alpha 1 is invisible yet still takes the mouse, which a fully transparent window would not.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true; ShowInTaskbar = false; Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft; Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth; Height = SystemParameters.VirtualScreenHeight;
        Content = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 48, 0, 0),
            Padding = new Thickness(18, 10, 18, 10), CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(220, 20, 31, 48)),
            Child = new TextBlock { Text = UiLanguage.T("点击要翻译的应用窗口 · Esc 取消"), Foreground = Brushes.White, FontSize = 15 }
        };
        MouseLeftButtonUp += (_, _) => Pick();
        MouseRightButtonUp += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) => Activate();
    }

    public WindowSelection? Selection { get; private set; }
    public string? Error { get; private set; }

    private void Pick()
    {
        GetCursorPos(out var point);
        // Hidden first, so the hit test finds the window underneath instead of this one.
        Hide();
        var window = GetAncestor(WindowFromPoint(point), 2);
        GetWindowThreadProcessId(window, out var id);
        if (window == IntPtr.Zero || id == 0) Error = "未找到窗口，请重试";
        else if (id == Environment.ProcessId) Error = "请选择其他应用的窗口";
        else
        {
            try
            {
                using var process = Process.GetProcessById((int)id);
                var title = new StringBuilder(512);
                GetWindowText(window, title, title.Capacity);
                Selection = new WindowSelection(new ProcessChoice(process.Id, process.ProcessName), title.Length > 0 ? title.ToString() : process.ProcessName);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { Error = "该应用已退出，请重试"; }
        }
        Close();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(NativePoint point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
}
