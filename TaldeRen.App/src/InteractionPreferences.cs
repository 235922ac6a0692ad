/*
 * Keeps tray, microphone-restore and hotkey preferences in a JSON file under the runtime root.
 * Load returns defaults when the file is missing, 32 KB or larger, or unreadable, and otherwise
 * repairs the hotkeys and the restore record in place. Save writes a temporary file, then replaces
 * the target.
 */
using System.IO; using System.Text.Json; using TaldeRen.ASR; using TaldeRen.Audio; using TaldeRen.Core;
namespace TaldeRen.App;
public sealed class InteractionPreferences
{
    public bool CloseToTray { get; set; } = true;
    public bool RestoreMicrophoneOnExit { get; set; } = true;
    public bool TrayHintShown { get; set; }
    public Dictionary<string, string> Hotkeys { get; set; } = Defaults();
    public MicrophoneRestoreState? MicrophoneRestore { get; set; }
    public static Dictionary<string, string> Defaults() => new()
    {
        ["字幕开关"] = "Ctrl+Alt+O",
        ["字幕穿透"] = "Ctrl+Alt+L",
        ["听译开关"] = "Ctrl+Alt+T",
        ["语音翻译开关"] = "Ctrl+Alt+S",
        ["全局听译"] = "Ctrl+Alt+G",
        ["显示主窗口"] = "Ctrl+Alt+V"
    };
    /// <summary>
    /// Keeps exactly the default commands: saved bindings are reused per key, missing ones take
    /// their default, and saved keys that are not in Defaults are dropped.
    /// </summary>
    public static Dictionary<string, string> MigrateHotkeys(Dictionary<string, string>? saved)
        => Defaults().ToDictionary(entry => entry.Key, entry => saved?.GetValueOrDefault(entry.Key) ?? entry.Value);
    public static void Validate(Dictionary<string, string> values)
    {
        // Equal counts plus no extra keys means the keys match the default set exactly.
        if (values.Count != Defaults().Count || values.Keys.Except(Defaults().Keys).Any())
        {
            throw new ArgumentException("快捷键命令配置不完整");
        }
        var used = new HashSet<HotkeyGesture>();
        foreach (var command in Defaults().Keys)
        {
            if (!values.TryGetValue(command, out var shortcut))
            {
                throw new ArgumentException("缺少快捷键配置：" + command);
            }
            var gesture = HotkeyGesture.Parse(shortcut);
            // Shortcuts that parse to null are not tracked, so any number of commands may have
            // one, while parsed duplicates are rejected.
            if (gesture is not null && !used.Add(gesture))
            {
                throw new ArgumentException("快捷键重复：" + command);
            }
        }
    }
    static string PathName => Path.Combine(
        LocalRuntimeOptions.FindRoot(), ".runtime", "interaction-settings.json");
    public static InteractionPreferences Load()
    {
        try
        {
            if (!System.IO.File.Exists(PathName) || new FileInfo(PathName).Length >= 32 * 1024)
            {
                return new InteractionPreferences();
            }
            var value = JsonSerializer.Deserialize<InteractionPreferences>(System.IO.File.ReadAllText(PathName)) ?? new InteractionPreferences();
            value.Hotkeys = MigrateHotkeys(value.Hotkeys);
            // One invalid or duplicate binding resets every hotkey to its default, while the other
            // settings are kept.
            try { Validate(value.Hotkeys); } catch (ArgumentException) { value.Hotkeys = Defaults(); }
            var restore = value.MicrophoneRestore;
            // A restore record with more than three roles, or with a role outside 0 to 2, is
            // discarded rather than failing the load.
            if (restore?.Previous.Count > 3 || restore?.Previous.Keys.Any(role => role is < 0 or > 2) == true)
            {
                value.MicrophoneRestore = null;
            }
            return value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NullReferenceException)
        {
            return new InteractionPreferences();
        }
    }
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        System.IO.File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(this));
        System.IO.File.Move(PathName + ".tmp", PathName, true);
    }
}
