/*
 * The developer statistics window's fields and its refresh. DeveloperClick builds the window into
 * table, summary, text, replay and timer; RefreshDeveloperStatistics fills them from collector's
 * report each tick, after a clear, and once on opening, and keeps the report in reportJson for the
 * export button and the report sent when the window closes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    DataGrid table = null!;
    TextBlock summary = null!;
    System.Windows.Controls.TextBox text = null!;
    System.Windows.Controls.Button replay = null!;
    DispatcherTimer timer = null!;
    string reportJson = "";

    /// <summary>
    /// The lane the developer window shows: the speak lane's metrics while only that lane runs, or
    /// when it is the only lane tried so far; otherwise the listen lane's.
    /// </summary>
    DeveloperMetrics collector => speaking is not null && listening is null || speakAttempted && !listenAttempted ? speakMetrics : listenMetrics;

    private void RefreshDeveloperStatistics()
    {
        var previous = reportJson;
        reportJson = collector.Report();
        using var document = JsonDocument.Parse(reportJson);
        var root = document.RootElement;
        table.ItemsSource = root.GetProperty("stages").EnumerateObject().Select(stage => new
        {
            Stage = StageLabel(stage.Name),
            Count = stage.Value.GetProperty("count").GetInt32(),
            Mean = stage.Value.GetProperty("meanMs").GetDouble().ToString("F1"),
            P50 = stage.Value.GetProperty("p50Ms").GetDouble().ToString("F1"),
            P95 = stage.Value.GetProperty("p95Ms").GetDouble().ToString("F1"),
            Max = stage.Value.GetProperty("maxMs").GetDouble().ToString("F1")
        }).ToArray();
        var analysis = root.GetProperty("analysis").EnumerateArray().Select(item => item.GetString()).ToArray();
        summary.Text = analysis.Length == 0 ? "暂无超出预算的阶段。" : string.Join("\n", analysis);
        // The raw JSON tab is left alone once the VAD comparison has written something else there.
        if (text.Text.Length == 0 || text.Text == previous) text.Text = reportJson;
    }
}
