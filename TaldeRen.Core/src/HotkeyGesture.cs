/*
 * Parses text such as "Ctrl+Alt+G" into a modifier bit mask and a virtual-key code, returning null
 * for blank input and throwing ArgumentException for anything it cannot accept.
 */
namespace TaldeRen.Core;

public sealed record HotkeyGesture(uint Modifiers, uint VirtualKey)
{
    public static HotkeyGesture? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Parts are trimmed, so "Ctrl + G" works, but a trailing "+" leaves an empty last part
        // that fails the key lookup.
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length < 2) throw new ArgumentException("快捷键需要 Ctrl 或 Alt 组合，例如 Ctrl+Alt+G");
        uint modifiers = 0;
        foreach (var raw in parts[..^1])
        {
            var modifier = raw.ToLowerInvariant() switch { "ctrl" => 2u, "alt" => 1u, "shift" => 4u, _ => throw new ArgumentException("修饰键只支持 Ctrl、Alt、Shift") };
            if ((modifiers & modifier) != 0) throw new ArgumentException("快捷键包含重复修饰键");
            modifiers |= modifier;
        }
        // Ctrl is 2 and Alt is 1, so Shift+G fails here.
        if ((modifiers & 3) == 0) throw new ArgumentException("全局快捷键需要 Ctrl 或 Alt");
        var key = parts[^1].ToUpperInvariant();
        // Letters and digits use their uppercase character code, so "g" becomes 'G' = 71, and F5
        // gives 112 + 5 - 1 = 116.
        var vk = key switch
        {
            "ENTER" => 13u,
            "SPACE" => 32u,
            _ when key.Length == 1 && (key[0] is >= 'A' and <= 'Z' or >= '0' and <= '9') => key[0],
            _ when key.StartsWith('F') && int.TryParse(key[1..], out var function) && function is >= 1 and <= 24 and not 12 => 112u + (uint)function - 1,
            _ => throw new ArgumentException("按键支持字母、数字、Enter、Space、F1–F24（不含 F12）")
        };
        return new HotkeyGesture(modifiers, vk);
    }
}
