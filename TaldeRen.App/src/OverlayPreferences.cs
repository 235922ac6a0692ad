/*
 * Holds overlay window settings as an immutable record and stores them as indented JSON in
 * overlay-settings.json under the .runtime folder of the root that LocalRuntimeOptions.FindRoot
 * returns. Values read from disk and values saved both pass through Normalize, so out-of-range or
 * non-finite numbers become bounds or defaults.
 */
using System.IO;
using System.Text.Json;
using TaldeRen.ASR;
namespace TaldeRen.App;
public sealed record OverlayPreferences
{
    public double Width { get; init; } = 900;
    public double Height { get; init; } = 220;
    public double? Left { get; init; }
    public double? Top { get; init; }
    public double FontSize { get; init; } = 30;
    public double BackgroundOpacity { get; init; } = .45;
    public bool ShowOriginal { get; init; } = true;
    public bool ClickThrough { get; init; }
    public int Source { get; init; }

    static string FilePath => Path.Combine(LocalRuntimeOptions.FindRoot(), ".runtime", "overlay-settings.json");
    /// <summary>
    /// Non-finite input such as NaN yields the fallback rather than a bound, so Clamp(NaN, 340,
    /// 2400, 900) gives 900 while Clamp(5000, 340, 2400, 900) gives 2400.
    /// </summary>
    static double Clamp(double value, double min, double max, double fallback) => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    public OverlayPreferences Normalize() => this with
    {
        Width = Clamp(Width, 340, 2400, 900),
        Height = Clamp(Height, 130, 700, 220),
        FontSize = Clamp(FontSize, 16, 64, 30),
        BackgroundOpacity = Clamp(BackgroundOpacity, 0, .9, .45),
        Left = Left is { } left && double.IsFinite(left) ? left : null,
        Top = Top is { } top && double.IsFinite(top) ? top : null,
        Source = Math.Clamp(Source, 0, 2)
    };

    public static OverlayPreferences Load()
    {
        // A JSON null literal deserialises to null and is replaced by defaults; read or parse
        // failures also give defaults.
        try { return File.Exists(FilePath) ? (JsonSerializer.Deserialize<OverlayPreferences>(File.ReadAllText(FilePath)) ?? new()).Normalize() : new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing a .tmp sibling first and then moving it over the target keeps a half-written
        // file from replacing the existing settings.
        string temp = FilePath + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(Normalize(), new JsonSerializerOptions { WriteIndented = true })); File.Move(temp, FilePath, true);
    }
}
