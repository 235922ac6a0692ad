/*
 * Helpers for the main window: a JSON reader that falls back to zero, shortcut handlers that pass
 * fixed command names to the desktop command dispatcher, and small display types whose ToString
 * gives the text shown in choice lists.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Drawing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using TaldeRen.ASR;
using TaldeRen.Audio;
using TaldeRen.Core;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A missing property gives 0, so callers can't tell an absent value from a real zero.
    /// </summary>
    private static long ReadInt64(string name, ref JsonElement element) => element.TryGetProperty(name, out var value) ? value.GetInt64() : 0L;

    private void ToggleListenCommand() => ExecuteDesktopCommand("听译开关");
    private void GlobalListenCommand() => ExecuteDesktopCommand("全局听译");
    private void ToggleSpeakCommand() => ExecuteDesktopCommand("语音翻译开关");
    private void ShowTranscriptLogs()
    {
        // The window is shown first so the transcript logs open from a visible window.
        ShowMainWindow();
        TranscriptLogsClick(this, new RoutedEventArgs());
    }

    private sealed class GlossaryChoice
    {
        public GlossaryChoice(GlossaryDefinition definition) => Definition = definition;

        public GlossaryDefinition Definition { get; }

        public override string ToString()
        {
            if (Definition is null) return UiLanguage.T("", null);
            // Only ids with the "cs2-" prefix are localized through UiLanguage.T; other names are
            // shown as stored.
            return Definition.Id.StartsWith("cs2-", StringComparison.Ordinal) ? UiLanguage.T(Definition.Name, null) : Definition.Name;
        }
    }

    /// <summary>
    /// For "flux-" labels the prefix and the last dash segment are dropped and the first letter is
    /// capitalized: "flux-alpha-2" gives "Alpha", "flux-beta" gives "Beta", and "flux-" alone stays
    /// unchanged.
    /// </summary>
    private sealed record VoiceChoice(int Id, string Label) { public override string ToString() { if (Label.StartsWith("flux-", StringComparison.Ordinal)) { var end = Label.LastIndexOf('-'); var core = Label[5..(end > 4 ? end : Label.Length)]; return core.Length is 0 ? Label : char.ToUpperInvariant(core[0]) + core[1..]; } return Label; } }
    private sealed record CaptionView(string Original, string Translated, string Direction);
}
