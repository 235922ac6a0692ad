/*
 * Restarts the listen or speak lane, picked by the clicked button's Tag. It cancels the running
 * lane and awaits its task, so that the start handler's finally block can clear its state. It then
 * yields to the dispatcher and checks that the window is still open. Before restarting, it
 * refreshes device bindings and, in process mode, checks that the chosen process still runs. A
 * per-lane reconnecting flag blocks overlapping clicks.
 */
#pragma warning disable CA1416
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using TaldeRen.Audio;
using TaldeRen.ASR;
using TaldeRen.Core;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
namespace TaldeRen.App;
public partial class MainWindow
{
    private async void ManualReconnect(object sender, RoutedEventArgs e)
    {
        // Any other tag, including a missing one, selects the speak lane.
        string tag = (sender as Button)?.Tag as string ?? "";
        bool listen = tag == "listen";
        if (clientUpdateBusy || installing || (listen ? reconnectingListen : reconnectingSpeak)) return;
        if (listen) reconnectingListen = true; else reconnectingSpeak = true;
        TextBlock status = listen ? ListenStatus : SpeakStatus;
        try
        {
            status.Text = UiLanguage.T("正在重新连接…", "Reconnecting…");
            Task? previous = listen ? listenTask : speakTask;
            if (listen) listening?.Cancel(); else speaking?.Cancel();
            // Cancellation is the expected outcome here; any other failure is only logged, so the
            // reconnect still proceeds.
            if (previous is not null)
                try { await previous; } catch (OperationCanceledException) { } catch (Exception exception) { log.Write("Previous lane stopped for reconnect", exception); }
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (!IsLoaded || exitRequested || closing) return;
            // Bindings are refreshed only while the speak lane is idle; a failed refresh abandons
            // the reconnect.
            if (speaking is null && !TryRefreshDeviceBindings()) return;
            if (listen && ListenSource.SelectedIndex == 0 && ProcessBox.SelectedItem is ProcessChoice choice)
            {
                // An unknown id throws ArgumentException, and an exited process is mapped to the
                // same exception, so both cases reset the process list.
                try { using Process process = Process.GetProcessById(choice.Id); if (process.HasExited) throw new ArgumentException(); }
                catch (ArgumentException)
                {
                    status.Text = UiLanguage.T("选中的进程已关闭，请重新选择", "Selected process closed; choose another");
                    ShowMainWindow();
                    ProcessBox.ItemsSource = ProcessChoice.Enumerate(); ProcessBox.SelectedItem = null;
                    return;
                }
            }
            // The start handler runs only if the lane's cancellation source is already null.
            if (listen) { if (listening is null) ListenStartClick(this, new()); }
            else if (speaking is null) SpeakStartClick(this, new());
        }
        catch (Exception exception)
        {
            log.Write("Manual reconnect failed", exception);
            status.Text = UiLanguage.T("重新连接失败，请稍后再试", "Reconnect failed; try again");
        }
        finally
        {
            if (listen) reconnectingListen = false; else reconnectingSpeak = false;
            SetControls();
        }
    }
}
#pragma warning restore CA1416
