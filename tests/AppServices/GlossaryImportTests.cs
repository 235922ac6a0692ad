/*
 * Tests importing a picked glossary JSON for one language direction, reloading saved glossaries,
 * and reading the separate selection file. Source writes under a "picked" subfolder, so the picked
 * file is never among the saved custom-*.json files the tests count.
 */
using TaldeRen.App;
using TaldeRen.Core;

namespace TaldeRen.Tests.AppServices;

public sealed class GlossaryImportTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "glossaries-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects the messages written by Load, which tests count to see skipped files.
    /// </summary>
    readonly List<string> logged = [];

    sealed class ListLog(List<string> lines) : ILog { public void Write(string message, Exception? exception = null) => lines.Add(message); }

    string Source(string name, string json)
    {
        var file = Path.Combine(folder, "picked", name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, json);
        return file;
    }

    [Fact]
    public void An_imported_file_is_saved_for_its_direction_and_loaded_back()
    {
        // The terms carry surrounding spaces, and there is a source/target pair; Name is taken
        // from the file name without its extension.
        var file = Source("game-terms.json", """{"terms":[" Dust II ","Mirage"],"translation_terms":[{"source":"flash","target":"闪光弹"}]}""");

        var imported = CustomGlossaries.Import(folder, file, "en", "zh");
        var loaded = Assert.Single(CustomGlossaries.Load(folder, new ListLog(logged)));

        Assert.Equal("game-terms", imported.Name);
        Assert.StartsWith("custom-", imported.Id);
        Assert.Equal((imported.Id, "game-terms", "en", "zh"), (loaded.Id, loaded.Name, loaded.SourceLanguage, loaded.TargetLanguage));
        Assert.Equal(imported.Context.GetRawText(), loaded.Context.GetRawText());
    }

    [Fact]
    public void A_file_that_does_not_fit_the_lane_is_refused_and_not_saved()
    {
        // The file declares Japanese as its source while the import is for en to zh, so Import
        // throws ArgumentException before anything is saved.
        var file = Source("bad.json", """{"sourceLanguage":"ja","terms":["a"]}""");

        Assert.Throws<ArgumentException>(() => CustomGlossaries.Import(folder, file, "en", "zh"));
        Assert.Empty(Directory.GetFiles(folder, "custom-*.json"));
    }

    [Fact]
    public void Saved_files_that_no_longer_parse_are_skipped_and_logged()
    {
        CustomGlossaries.Import(folder, Source("ok.json", """{"terms":["a"]}"""), "en", "zh");
        File.WriteAllText(Path.Combine(folder, "custom-broken.json"), "{\"id\":");
        // selection.json sits beside the saved glossaries. Load returns one glossary and logs one
        // line, for the broken file only, so this file is not read as a glossary.
        File.WriteAllText(Path.Combine(folder, "selection.json"), """{"L:en:zh":"custom-x"}""");

        Assert.Single(CustomGlossaries.Load(folder, new ListLog(logged)));
        Assert.Single(logged);
        Assert.Equal("custom-x", CustomGlossaries.LoadSelections(folder, new ListLog(logged))["L:en:zh"]);
    }

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
