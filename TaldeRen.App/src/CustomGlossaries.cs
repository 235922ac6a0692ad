/*
 * The user's own glossaries and picker choices in the glossary folder. Import parses a chosen JSON
 * file for one language direction through Glossaries.Parse and saves it as custom-<id>.json in the
 * shape of the built-in catalog entries (id, name, sourceLanguage, targetLanguage, context); Load
 * reads those files back through the same Parse, skipping any file that no longer parses.
 * LoadSelections reads selection.json, which the pickers write.
 */
using System.IO;
using System.Text.Json;
using TaldeRen.Core;

namespace TaldeRen.App;

public static class CustomGlossaries
{
    public static GlossaryDefinition Import(string folder, string file, string source, string target)
    {
        var definition = Glossaries.Parse(File.ReadAllText(file), "custom-" + Guid.NewGuid().ToString("N"),
            Path.GetFileNameWithoutExtension(file), source, target);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, definition.Id + ".json"), JsonSerializer.Serialize(new
        {
            id = definition.Id, name = definition.Name, sourceLanguage = definition.SourceLanguage,
            targetLanguage = definition.TargetLanguage, context = definition.Context
        }));
        return definition;
    }

    public static List<GlossaryDefinition> Load(string folder, ILog log)
    {
        var loaded = new List<GlossaryDefinition>();
        if (!Directory.Exists(folder)) return loaded;
        foreach (var file in Directory.GetFiles(folder, "custom-*.json").Order())
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                loaded.Add(Glossaries.Parse(root.GetRawText(), root.GetProperty("id").GetString()!, root.GetProperty("name").GetString()!,
                    root.GetProperty("sourceLanguage").GetString()!, root.GetProperty("targetLanguage").GetString()!));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
                or ArgumentException or KeyNotFoundException or InvalidOperationException)
            {
                log.Write("Custom glossary skipped", exception);
            }
        }
        return loaded;
    }

    public static Dictionary<string, string> LoadSelections(string folder, ILog log)
    {
        try
        {
            var file = Path.Combine(folder, "selection.json");
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [] : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Write("Glossary selection unavailable", exception);
            return [];
        }
    }
}
