/*
 * Maps add-on slugs or project ids to localized display names and combines such a name with the
 * English title for display. The map is loaded from a JSON object on the first read of Dictionary.
 * A file beside the executable is preferred over an embedded resource, and a failed load leaves
 * the map empty so lookups return null. Display checks the map first and falls back to a supplied
 * localized title only when that title contains CJK ideographs.
 */
using System.IO;
using System.Text.Json;

namespace Aurora.App.Services;

public static class ModNames
{
    /// <summary>
    /// Null until the first read of Dictionary builds it through Load.
    /// </summary>
    private static Dictionary<string, string>? _dictionary;

    public static IReadOnlyDictionary<string, string> Dictionary => _dictionary ??= Load();

    /// <summary>
    /// Tries the slug first, then the project id. Each is trimmed and lowercased the same way Parse
    /// stores keys. Returns null when both are blank or neither matches.
    /// </summary>
    public static string? Lookup(string? slug, string? projectId)
    {
        var map = Dictionary;
        if (!string.IsNullOrWhiteSpace(slug) && map.TryGetValue(slug.Trim().ToLowerInvariant(), out var zh))
        {
            return zh;
        }
        if (!string.IsNullOrWhiteSpace(projectId) && map.TryGetValue(projectId.Trim().ToLowerInvariant(), out zh))
        {
            return zh;
        }
        return null;
    }

    /// <summary>
    /// Picks a localized name, then joins it with the English title. With localized "甲" and English
    /// "Create" the result is "甲 · Create". If the localized text already contains the English
    /// title in any case, it is returned alone. A blank English title yields the localized name,
    /// and no localized name yields the trimmed English title.
    /// </summary>
    public static string Display(string englishTitle, string? localizedTitle, string? slug, string? projectId)
    {
        var en = (englishTitle ?? "").Trim();
        var zh = Lookup(slug, projectId);
        if (string.IsNullOrWhiteSpace(zh) && !string.IsNullOrWhiteSpace(localizedTitle))
        {
            var supplied = localizedTitle!.Trim();
            // The supplied title is accepted only if it holds at least one character in
            // U+4E00–U+9FFF and is not just the English title again, so an untranslated copy is
            // not shown twice.
            if (supplied.Any(c => c >= 0x4E00 && c <= 0x9FFF) &&
                !string.Equals(supplied, en, StringComparison.OrdinalIgnoreCase))
            {
                zh = supplied;
            }
        }
        if (string.IsNullOrWhiteSpace(zh))
        {
            return en;
        }
        if (string.IsNullOrWhiteSpace(en))
        {
            return zh;
        }
        return zh.Contains(en, StringComparison.OrdinalIgnoreCase) ? zh : $"{zh} · {en}";
    }

    /// <summary>
    /// Returns as soon as the external file is parsed, so the embedded resource is only a fallback.
    /// Any exception, including malformed JSON in the external file, is swallowed and the map is
    /// returned as it stands without trying the resource.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var external = Path.Combine(AppContext.BaseDirectory, "Assets", "mod-names-zh.json");
            if (File.Exists(external))
            {
                Parse(File.ReadAllText(external), dict);
                return dict;
            }
            var asm = typeof(ModNames).Assembly;
            // Matches by suffix because manifest resource names carry a namespace prefix.
            var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("mod-names-zh.json", StringComparison.OrdinalIgnoreCase));
            if (name is null) return dict;
            using var stream = asm.GetManifestResourceStream(name);
            if (stream is null) return dict;
            using var reader = new StreamReader(stream);
            Parse(reader.ReadToEnd(), dict);
        }
        catch { }
        return dict;
    }

    /// <summary>
    /// Reads only top-level string properties. Keys starting with an underscore are skipped and
    /// blank values are ignored. A key repeated after trimming and lowercasing overwrites the
    /// earlier one.
    /// </summary>
    private static void Parse(string json, Dictionary<string, string> dict)
    {
        using var doc = JsonDocument.Parse(json);
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name.StartsWith('_')) continue;
            if (prop.Value.ValueKind != JsonValueKind.String) continue;
            var zh = prop.Value.GetString();
            if (string.IsNullOrWhiteSpace(zh)) continue;
            dict[prop.Name.Trim().ToLowerInvariant()] = zh.Trim();
        }
    }
}
