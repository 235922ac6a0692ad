/*
 * Loads the saved custom glossaries and picker choices, binds the listen and speak glossary pickers,
 * and offers the JSON import their hint mentions. Each picker gets a hint line and an import button
 * placed after it. An imported file is parsed for that lane's current direction, saved in the
 * glossary folder, added to customGlossaries, and GlossariesChanged refills both pickers.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TaldeRen.Core;

namespace TaldeRen.App;

public partial class MainWindow : Window
{
    private void SetupGlossaries()
    {
        customGlossaries.AddRange(CustomGlossaries.Load(glossaryFolder, log));
        foreach (var (key, id) in CustomGlossaries.LoadSelections(glossaryFolder, log)) glossarySelections[key] = id;
        foreach (var (lane, from, to, box, status) in new[] {
                     ("L", ListenFrom, ListenTo, ListenGlossary, ListenStatus),
                     ("S", SpeakFrom, SpeakTo, SpeakGlossary, SpeakStatus) })
        {
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 4) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            var import = new System.Windows.Controls.Button { Content = "导入 JSON 术语表…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            import.SetResourceReference(StyleProperty, "QuietButton");
            import.Click += (_, _) => ImportGlossary(from, to, status);
            // The hint and the button go right after the picker in its panel.
            if (box.Parent is Panel panel)
            {
                var index = panel.Children.IndexOf(box);
                panel.Children.Insert(index + 1, hint);
                panel.Children.Insert(index + 2, import);
            }
            BindGlossaryPicker(lane, from, to, box, hint);
        }
    }

    private void ImportGlossary(System.Windows.Controls.ComboBox from, System.Windows.Controls.ComboBox to, TextBlock status)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "导入术语表（JSON）", Filter = "术语表|*.json", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var definition = CustomGlossaries.Import(glossaryFolder, dialog.FileName, LanguageCode(from), LanguageCode(to));
            customGlossaries.Add(definition);
            GlossariesChanged?.Invoke();
            status.Text = "已导入术语表：" + definition.Name;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or IOException or UnauthorizedAccessException)
        {
            status.Text = "术语表导入失败：" + exception.Message;
        }
    }
}
