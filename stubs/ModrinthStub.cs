// Stand-in for the mod catalogue API (api.modrinth.com/v2: search, project, project versions,
// version) and its CDN (cdn.modrinth.com: version files and icons). Projects and versions come from
// seed/modrinth.json; every file (mod jars, packs, the .mrpack, icons) is built in code, and the
// hashes and sizes the API gives are computed from those bytes.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aurora.Stubs;

public static class ModrinthStub
{
    private const string Api = "/api.modrinth.com/v2", Cdn = "https://cdn.modrinth.com/data/";
    private static readonly Lazy<List<JsonObject>> Projects = new(() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed", "modrinth.json")))!["projects"]!
            .AsArray().Select(p => p!.AsObject()).ToList());
    private static readonly ConcurrentDictionary<string, byte[]> FileCache = new();
    private static readonly string[] Indexes = { "relevance", "downloads", "follows", "newest", "updated" };
    private static readonly string[] FacetKeys = { "project_type", "versions", "categories", "project_id", "author" };

    public static void Map(WebApplication app)
    {
        app.MapGet(Api + "/search", (string? query, string? facets, string? index, int? offset, int? limit) =>
        {
            List<List<string[]>> groups;
            try
            {
                // [["project_type:mod"],["versions:1.20.1","versions:1.20.4"]]: groups are ANDed, the values in a group ORed.
                groups = (JsonNode.Parse(string.IsNullOrEmpty(facets) ? "[]" : facets) as JsonArray ?? throw new JsonException())
                    .Select(g => (g as JsonArray ?? throw new JsonException())
                        .Select(f => (f?.GetValue<string>() ?? throw new JsonException()).Split(':', 2)).ToList()).ToList();
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                return Error(400, "invalid_input", "Error while parsing facets");
            }
            // Only the five facet keys listed above and only ':' equality are accepted here, while
            // Modrinth also takes other keys, such as client_side, server_side and license, and
            // comparison operators such as '>='.
            if (groups.SelectMany(g => g).FirstOrDefault(f => f.Length < 2 || !FacetKeys.Contains(f[0])) is { } bad)
                return Error(400, "invalid_input", "Invalid facet: " + string.Join(':', bad));
            index ??= "relevance";
            if (!Indexes.Contains(index))
                return Error(400, "invalid_input", "Invalid index: " + index);
            var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Every query word must appear as a plain case-insensitive substring of the title,
            // slug, description or author, whereas Modrinth's search is full-text and tolerates
            // typos.
            var found = Projects.Value
                .Where(p => words.All(w => $"{p.Str("title")} {p.Str("slug")} {p.Str("description")} {p.Str("author")}".Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Where(p => groups.All(g => g.Any(f => FacetValues(p, f[0]).Contains(f[1], StringComparer.OrdinalIgnoreCase))));
            found = index switch
            {
                "downloads" => found.OrderByDescending(p => p.Long("downloads")),
                "follows" => found.OrderByDescending(p => p.Long("follows")),
                "newest" => found.OrderByDescending(p => p.Str("published"), StringComparer.Ordinal),
                "updated" => found.OrderByDescending(Updated, StringComparer.Ordinal),
                // 相关度：标题含有整个查询词的排在前面，其余按下载量。
                _ => found.OrderByDescending(p => words.Length > 0 && p.Str("title").Contains(string.Join(' ', words), StringComparison.OrdinalIgnoreCase))
                          .ThenByDescending(p => p.Long("downloads")),
            };
            var all = found.ToList();
            int skip = Math.Max(0, offset ?? 0), take = Math.Clamp(limit ?? 10, 0, 100);
            return Json(new JsonObject
            {
                ["hits"] = new JsonArray(all.Skip(skip).Take(take).Select(Hit).ToArray<JsonNode?>()),
                ["offset"] = skip,
                ["limit"] = take,
                ["total_hits"] = all.Count,
            });
        });

        app.MapGet(Api + "/project/{key}", (string key) => FindProject(key) is { } p ? Json(Project(p)) : NotFound());

        app.MapGet(Api + "/project/{key}/version", (string key, string? game_versions, string? loaders) =>
        {
            if (FindProject(key) is not { } p)
                return NotFound();
            string[]? gameVersions, loaderNames;
            try
            {
                gameVersions = game_versions is null ? null : JsonSerializer.Deserialize<string[]>(game_versions);
                loaderNames = loaders is null ? null : JsonSerializer.Deserialize<string[]>(loaders);
            }
            catch (JsonException)
            {
                return Error(400, "invalid_input", "game_versions and loaders must be JSON arrays of strings");
            }
            var list = Versions(p)
                .Where(v => gameVersions is null || Strings(v["game_versions"]).Intersect(gameVersions).Any())
                .Where(v => loaderNames is null || Strings(v["loaders"]).Intersect(loaderNames, StringComparer.OrdinalIgnoreCase).Any())
                .OrderByDescending(v => v.Str("date_published"), StringComparer.Ordinal)
                .Select(v => (JsonNode?)Version(p, v));
            return Json(new JsonArray(list.ToArray()));
        });

        app.MapGet(Api + "/version/{id}", (string id) => FindVersion(id) is ({ } p, { } v) ? Json(Version(p, v)) : NotFound());

        app.MapGet("/cdn.modrinth.com/data/{projectId}/versions/{versionId}/{file}", (string projectId, string versionId, string file) =>
            FindVersion(versionId) is ({ } p, { } v) && p.Str("id") == projectId && FileName(p, v) == file
                ? Results.Bytes(FileBytes(p, v), file.EndsWith(".jar") ? "application/java-archive" : "application/zip")
                : Results.NotFound());

        app.MapGet("/cdn.modrinth.com/data/{projectId}/icon.png", (string projectId) =>
            Projects.Value.Any(p => p.Str("id") == projectId) ? Results.Bytes(Png(projectId), "image/png") : Results.NotFound());
    }

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
    private static IResult Error(int status, string error, string description) =>
        Json(new JsonObject { ["error"] = error, ["description"] = description }, status);
    private static IResult NotFound() => Error(404, "not_found", "The requested item(s) were not found or no authorization to access them");

    private static string Str(this JsonNode node, string key) => node[key]?.GetValue<string>() ?? "";
    private static long Long(this JsonNode node, string key) => node[key]?.GetValue<long>() ?? 0;
    private static List<string> Strings(JsonNode? node) => node?.AsArray().Select(s => s!.GetValue<string>()).ToList() ?? new();
    private static JsonArray Arr(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)v).ToArray());

    private static JsonObject? FindProject(string key) =>
        Projects.Value.FirstOrDefault(p => p.Str("id") == key || string.Equals(p.Str("slug"), key, StringComparison.OrdinalIgnoreCase));
    private static IEnumerable<JsonObject> Versions(JsonObject p) => p["versions"]!.AsArray().Select(v => v!.AsObject());
    private static (JsonObject? Project, JsonObject? Version) FindVersion(string id) =>
        Projects.Value.SelectMany(p => Versions(p).Select(v => ((JsonObject?)p, (JsonObject?)v))).FirstOrDefault(x => x.Item2!.Str("id") == id);

    private static List<string> GameVersions(JsonObject p) => Versions(p).SelectMany(v => Strings(v["game_versions"])).Distinct().Order().ToList();
    private static List<string> Loaders(JsonObject p) => Versions(p).SelectMany(v => Strings(v["loaders"])).Distinct().ToList();
    private static string Updated(JsonObject p) => Versions(p).Max(v => v.Str("date_published"))!;

    /// <summary>A facet key's values for a project (search hits list the loaders among the categories).</summary>
    private static List<string> FacetValues(JsonObject p, string key) => key switch
    {
        "project_type" => new() { p.Str("project_type") },
        "versions" => GameVersions(p),
        "categories" => Strings(p["categories"]).Concat(Loaders(p)).ToList(),
        "project_id" => new() { p.Str("id") },
        _ => new() { p.Str("author") },
    };

    /// <summary>
    /// license, client_side and server_side are the same for every hit and the gallery is always
    /// empty, whereas Modrinth reports each project's own values.
    /// </summary>
    private static JsonObject Hit(JsonObject p) => new()
    {
        ["project_id"] = p.Str("id"),
        ["project_type"] = p.Str("project_type"),
        ["slug"] = p.Str("slug"),
        ["author"] = p.Str("author"),
        ["title"] = p.Str("title"),
        ["description"] = p.Str("description"),
        ["categories"] = Arr(FacetValues(p, "categories")),
        ["display_categories"] = Arr(FacetValues(p, "categories")),
        ["versions"] = Arr(GameVersions(p)),
        ["downloads"] = p.Long("downloads"),
        ["follows"] = p.Long("follows"),
        ["icon_url"] = Cdn + p.Str("id") + "/icon.png",
        ["date_created"] = p.Str("published"),
        ["date_modified"] = Updated(p),
        ["latest_version"] = Versions(p).MaxBy(v => v.Str("date_published"))!.Str("id"),
        ["license"] = "MIT",
        ["client_side"] = "required",
        ["server_side"] = "optional",
        ["gallery"] = new JsonArray(),
    };

    /// <summary>
    /// body repeats the short description, and status, license and the client and server sides are
    /// fixed, whereas Modrinth returns each project's own long body, status, license and sides.
    /// </summary>
    private static JsonObject Project(JsonObject p) => new()
    {
        ["id"] = p.Str("id"),
        ["slug"] = p.Str("slug"),
        ["project_type"] = p.Str("project_type"),
        ["team"] = "team-" + p.Str("author"),
        ["title"] = p.Str("title"),
        ["description"] = p.Str("description"),
        ["body"] = p.Str("description"),
        ["categories"] = p["categories"]!.DeepClone(),
        ["loaders"] = Arr(Loaders(p)),
        ["game_versions"] = Arr(GameVersions(p)),
        ["versions"] = Arr(Versions(p).Select(v => v.Str("id"))),
        ["downloads"] = p.Long("downloads"),
        ["followers"] = p.Long("follows"),
        ["icon_url"] = Cdn + p.Str("id") + "/icon.png",
        ["published"] = p.Str("published"),
        ["updated"] = Updated(p),
        ["status"] = "approved",
        ["license"] = new JsonObject { ["id"] = "MIT", ["name"] = "MIT License" },
        ["client_side"] = "required",
        ["server_side"] = "optional",
    };

    /// <summary>
    /// Each version has exactly one primary file with no file_type, is always listed and never
    /// featured, whereas Modrinth can list several files per version and reports each version's
    /// real status and featured flag.
    /// </summary>
    private static JsonObject Version(JsonObject p, JsonObject v)
    {
        var o = (JsonObject)v.DeepClone();
        o.Remove("pack");
        var bytes = FileBytes(p, v);
        o["project_id"] = p.Str("id");
        o["name"] = p.Str("title") + " " + v.Str("version_number");
        o["author_id"] = "user-" + p.Str("author");
        o["status"] = "listed";
        o["featured"] = false;
        o["dependencies"] ??= new JsonArray();
        o["files"] = new JsonArray(new JsonObject
        {
            ["hashes"] = new JsonObject
            {
                ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(bytes)),
                ["sha512"] = Convert.ToHexStringLower(SHA512.HashData(bytes)),
            },
            ["url"] = FileUrl(p, v),
            ["filename"] = FileName(p, v),
            ["primary"] = true,
            ["size"] = bytes.Length,
            ["file_type"] = null,
        });
        return o;
    }

    private static string FileUrl(JsonObject p, JsonObject v) => $"{Cdn}{p.Str("id")}/versions/{v.Str("id")}/{FileName(p, v)}";
    private static string FileName(JsonObject p, JsonObject v) => $"{p.Str("slug")}-{v.Str("version_number")}" + p.Str("project_type") switch
    {
        "modpack" => ".mrpack",
        "resourcepack" or "shader" => ".zip",
        _ => ".jar",
    };

    private static byte[] FileBytes(JsonObject p, JsonObject v) => FileCache.GetOrAdd(v.Str("id"), _ =>
    {
        var modId = p.Str("slug").Replace('-', '_');
        var loaders = Strings(v["loaders"]);
        return p.Str("project_type") switch
        {
            "modpack" => Mrpack(p, v),
            "resourcepack" => Zip(("pack.mcmeta", new JsonObject { ["pack"] = new JsonObject { ["pack_format"] = 15, ["description"] = p.Str("title") } }.ToJsonString())),
            "shader" => Zip(("shaders/shaders.properties", $"# {p.Str("title")} {v.Str("version_number")}\n"), ("shaders/composite.fsh", "#version 120\nvoid main() {}\n")),
            // Forge / NeoForge 的模组带 META-INF/mods.toml，其余带 fabric.mod.json（Quilt 也能加载）。
            _ when loaders.Contains("forge") || loaders.Contains("neoforge") => Zip(("META-INF/mods.toml",
                $"modLoader=\"javafml\"\nloaderVersion=\"[1,)\"\nlicense=\"MIT\"\n[[mods]]\nmodId=\"{modId}\"\nversion=\"{v.Str("version_number")}\"\n" +
                $"displayName=\"{p.Str("title")}\"\nauthors=\"{p.Str("author")}\"\ndescription='''{p.Str("description")}'''\n")),
            _ => Zip(("fabric.mod.json", new JsonObject
            {
                ["schemaVersion"] = 1,
                ["id"] = modId,
                ["version"] = v.Str("version_number"),
                ["name"] = p.Str("title"),
                ["description"] = p.Str("description"),
                ["authors"] = new JsonArray(p.Str("author")),
                ["depends"] = new JsonObject { ["minecraft"] = string.Join(" || ", Strings(v["game_versions"])) },
            }.ToJsonString())),
        };
    });

    /// <summary>The modpack's .mrpack: modrinth.index.json listing the seed versions it names, plus its overrides.</summary>
    private static byte[] Mrpack(JsonObject p, JsonObject v)
    {
        var pack = v["pack"]!;
        var files = new JsonArray();
        foreach (var id in Strings(pack["files"]))
        {
            if (FindVersion(id) is not ({ } fp, { } fv))
                throw new InvalidDataException("modrinth.json: unknown version " + id);
            var bytes = FileBytes(fp, fv);
            var folder = fp.Str("project_type") switch { "resourcepack" => "resourcepacks", "shader" => "shaderpacks", _ => "mods" };
            files.Add(new JsonObject
            {
                ["path"] = folder + "/" + FileName(fp, fv),
                ["hashes"] = new JsonObject
                {
                    ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(bytes)),
                    ["sha512"] = Convert.ToHexStringLower(SHA512.HashData(bytes)),
                },
                ["env"] = new JsonObject { ["client"] = "required", ["server"] = "required" },
                ["downloads"] = new JsonArray(FileUrl(fp, fv)),
                ["fileSize"] = bytes.Length,
            });
        }
        var loader = Strings(v["loaders"])[0];
        var index = new JsonObject
        {
            ["formatVersion"] = 1,
            ["game"] = "minecraft",
            ["versionId"] = v.Str("version_number"),
            ["name"] = p.Str("title"),
            ["summary"] = p.Str("description"),
            ["files"] = files,
            ["dependencies"] = new JsonObject
            {
                ["minecraft"] = Strings(v["game_versions"])[0],
                [loader is "fabric" or "quilt" ? loader + "-loader" : loader] = pack.Str("loader_version"),
            },
        };
        var entries = pack["overrides"]!.AsObject().Select(o => ("overrides/" + o.Key, o.Value!.GetValue<string>()));
        return Zip(entries.Prepend(("modrinth.index.json", index.ToJsonString())).ToArray());
    }

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                // 固定时间戳，让同一份种子每次生成的字节（和哈希）都相同。
                entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var s = entry.Open();
                s.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        return ms.ToArray();
    }

    /// <summary>A 16x16 PNG in a colour taken from the project id, with a lighter diagonal.</summary>
    private static byte[] Png(string seed)
    {
        const int n = 16;
        var c = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
        var raw = new byte[n * (1 + n * 3)];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                for (var k = 0; k < 3; k++)
                    raw[y * (1 + n * 3) + 1 + x * 3 + k] = x == y ? (byte)(c[k] / 2 + 128) : c[k];
        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true))
            z.Write(raw);
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, n, 0, 0, 0, n, 8, 2, 0, 0, 0 });
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var crc = ~0u;
        foreach (var b in body)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        s.Write(BigEndian((uint)data.Length));
        s.Write(body);
        s.Write(BigEndian(~crc));
    }

    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}
