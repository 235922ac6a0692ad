/*
 * Validates glossary JSON for one language pair and turns it into a GlossaryDefinition whose
 * Context is a normalized, size-checked element. Parse checks the file size, language direction
 * and name, then hands the context object to Normalize, which checks every string through Text.
 * Built-in glossaries come from an embedded JSON array that is loaded once, on first BuiltIn
 * access, through the same Parse path, so one bad entry makes that access throw.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TaldeRen.Core;

public sealed record GlossaryDefinition(string Id, string Name, string SourceLanguage, string TargetLanguage, JsonElement Context)
{
    public bool Matches(string source, string target) => SourceLanguage == source && TargetLanguage == target;
    public override string ToString() => Name;
}

public static class Glossaries
{
    public static bool Enabled => false;
    public static IReadOnlyList<GlossaryDefinition> BuiltIn => Catalog.Value;

    private static IReadOnlyList<GlossaryDefinition> LoadBuiltIn()
    {
        using var stream = typeof(Glossaries).Assembly.GetManifestResourceStream("TaldeRen.Core.glossaries.json")!;
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.EnumerateArray()
            .Select(e => Parse(e.GetRawText(), e.GetProperty("id").GetString()!, e.GetProperty("name").GetString()!,
                e.GetProperty("sourceLanguage").GetString()!, e.GetProperty("targetLanguage").GetString()!))
            .ToArray();
    }

    public static GlossaryDefinition Parse(string text, string id, string name, string source, string target)
    {
        // The 256 KB cap counts UTF-8 bytes and runs before any parsing, so oversized input never
        // builds a document.
        if (Encoding.UTF8.GetByteCount(text) > 256 * 1024) throw new ArgumentException("术语表文件超过 256 KB 上限。");
        // The pair is checked before the file itself, so a glossary is never parsed for an unset
        // or identical pair.
        if (source is "auto" or "" || target is "none" or "" || source == target)
            throw new ArgumentException("请先选择不同的源语言和目标语言。");
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        // Direction fields in the file are optional, but when present each must equal the chosen
        // code exactly.
        if (root.TryGetProperty("sourceLanguage", out var s) && s.GetString() != source ||
            root.TryGetProperty("targetLanguage", out var t) && t.GetString() != target)
            throw new ArgumentException("术语表语言方向与当前选择不一致。");
        // A "context" property is used as the glossary body when present; otherwise the whole root
        // object is.
        var context = Normalize(root.TryGetProperty("context", out var scoped) ? scoped : root);
        if (root.TryGetProperty("name", out var explicitName) && explicitName.ValueKind == JsonValueKind.String)
            name = explicitName.GetString()!;
        // The 80-character limit applies before trimming, so surrounding spaces count toward it.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.Any(char.IsControl))
            throw new ArgumentException("术语表名称须为 1–80 个字符。");
        return new GlossaryDefinition(id, name.Trim(), source, target, context);
    }

    public static JsonElement Normalize(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) throw new ArgumentException("术语表 context 格式无效。");
        // Only terms, translation_terms, general and text are copied, and any other property is
        // dropped.
        var result = new Dictionary<string, object>();
        foreach (var key in new[] { "terms", "translation_terms", "general" })
        {
            if (!input.TryGetProperty(key, out var value)) continue;
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 1000) throw new ArgumentException("术语表列表格式错误或超过 1000 条。");
            // Terms are trimmed before Distinct, so " a" and "a" merge silently here instead of
            // being refused as duplicate pairs are.
            if (key == "terms") result[key] = value.EnumerateArray().Select(e => Text(e, 256)).Distinct().ToArray();
            else
            {
                // General pairs use key/value and allow values up to 2000 characters, while
                // translation_terms use source/target capped at 256.
                var keyField = key == "general" ? "key" : "source";
                var valueField = key == "general" ? "value" : "target";
                List<Dictionary<string, string>> pairs = [];
                HashSet<string> seen = [];
                foreach (var e in value.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(keyField, out var a) || !e.TryGetProperty(valueField, out var b))
                        throw new ArgumentException("术语表词对格式无效。");
                    var keyText = Text(a, 256); var valueText = Text(b, key == "general" ? 2000 : 256);
                    // Duplicates are found on the trimmed first field with a case-sensitive
                    // comparison, so "Go" and "go" both pass.
                    if (!seen.Add(keyText)) throw new ArgumentException("术语表包含重复词条，请合并后导入。");
                    pairs.Add(new Dictionary<string, string> { [keyField] = keyText, [valueField] = valueText });
                }
                result[key] = pairs;
            }
        }
        if (input.TryGetProperty("text", out var text)) result["text"] = Text(text, 8000);
        var serialized = JsonSerializer.Serialize(result, JsonOptions);
        // A lone text entry is a string, not a collection, so it counts as usable, while {"terms":
        // []} alone throws.
        if (result.Count == 0 || result.All(p => p.Value is Array a && a.Length == 0 || p.Value is ICollection c && c.Count == 0))
            throw new ArgumentException("术语表没有可用词条。");
        // Relaxed escaping keeps non-ASCII literal, so the 10,000 limit counts characters and the
        // 30,000 limit counts their UTF-8 bytes.
        if (serialized.Length > 10_000 || Encoding.UTF8.GetByteCount(serialized) > 30_000) throw new ArgumentException("术语表上下文过大，请拆分为多个词库。");
        return JsonSerializer.SerializeToElement(result, JsonOptions);
    }

    internal static string Text(JsonElement e, int max)
    {
        // Whitespace-only strings fail, and max is checked on the untrimmed length even though the
        // trimmed text is returned.
        if (e.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(e.GetString()) || e.GetString()!.Length > max) throw new ArgumentException("术语表包含空值或过长文本。");
        return e.GetString()!.Trim();
    }
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Lazy<IReadOnlyList<GlossaryDefinition>> Catalog = new(LoadBuiltIn);
}
