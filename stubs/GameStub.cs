// Stand-in for the game's metadata, libraries, assets, client jars, the mod loaders' metadata, mavens and installers, the mirror, and the Java download API.
// Every answer is built once from seed/game.json; hashes and sizes are those of the bytes served.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aurora.Stubs;

public static class GameStub
{
    private const string Mirror = "bmclapi2.bangbang93.com";

    private static readonly string[] Hosts =
    {
        "piston-meta.mojang.com", "piston-data.mojang.com", "launchermeta.mojang.com", "launcher.mojang.com",
        "libraries.minecraft.net", "resources.download.minecraft.net", "meta.fabricmc.net", "maven.fabricmc.net",
        "meta.quiltmc.org", "maven.quiltmc.org", "maven.minecraftforge.net", "maven.neoforged.net",
        "api.adoptium.net", "github.com", Mirror,
    };

    // The mirror's path prefixes and the official address prefixes each one stands for.
    private static readonly (string Prefix, string[] Official)[] MirrorPaths =
    {
        ("maven/", new[] { "libraries.minecraft.net/", "maven.fabricmc.net/", "maven.quiltmc.org/repository/release/",
            "maven.minecraftforge.net/", "maven.neoforged.net/releases/" }),
        ("assets/", new[] { "resources.download.minecraft.net/" }),
        ("fabric-meta/", new[] { "meta.fabricmc.net/" }),
        ("quilt-meta/", new[] { "meta.quiltmc.org/" }),
        ("", new[] { Mirror + "/", "piston-meta.mojang.com/", "piston-data.mojang.com/", "launchermeta.mojang.com/", "launcher.mojang.com/" }),
    };

    // "host/path" → body, built on the first request (the Java stand-ins are compiled then).
    private static readonly Lazy<Dictionary<string, byte[]>> Files = new(Build);

    public static void Map(WebApplication app)
    {
        foreach (var host in Hosts)
            app.MapGet($"/{host}/{{**path}}", (string path) => Serve(host, path));
    }

    private static IResult Serve(string host, string path)
    {
        var keys = host == Mirror
            ? MirrorPaths.Where(m => path.StartsWith(m.Prefix, StringComparison.Ordinal))
                .SelectMany(m => m.Official.Select(o => o + path[m.Prefix.Length..]))
            : new[] { host + "/" + path };
        foreach (var key in keys)
        {
            if (!Files.Value.TryGetValue(key, out var body))
                continue;
            var type = key.EndsWith(".xml") ? "application/xml"
                : body.Length > 0 && body[0] is (byte)'{' or (byte)'[' ? "application/json" : "application/octet-stream";
            return Results.Bytes(body, type);
        }
        return Results.NotFound();
    }

    private static Dictionary<string, byte[]> Build()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed", "game.json")))!;
        var files = new Dictionary<string, byte[]>();
        string Put(string key, byte[] bytes) { files[key] = bytes; return "https://" + key; }
        JsonObject Download(string key, byte[] bytes) =>
            new() { ["sha1"] = Sha1(bytes), ["size"] = bytes.Length, ["url"] = Put(key.Replace("{sha1}", Sha1(bytes)), bytes) };
        JsonObject Artifact(string repo, string name, byte[] jar)
        {
            var path = MavenPath(name);
            var artifact = Download($"{repo}/{path}", jar);
            artifact.Insert(0, "path", path);
            return artifact;
        }
        // A library as the loaders' metadata lists it: name and repository, hash and size of the jar served there.
        JsonObject MavenLibrary(string repo, string name, byte[] jar)
        {
            Put($"{repo}/{MavenPath(name)}", jar);
            return new() { ["name"] = name, ["url"] = $"https://{repo}/", ["sha1"] = Sha1(jar), ["size"] = jar.Length };
        }

        // Asset indexes and their objects.
        var indexes = new Dictionary<string, JsonObject>();
        foreach (var (indexId, names) in seed["assetIndexes"]!.AsObject())
        {
            var objects = new JsonObject();
            long total = 0;
            foreach (var name in names!.AsArray().Select(n => (string)n!))
            {
                // Each asset object's bytes are generated from its name, so the hash and size in
                // the index are those of that short text and not of the game's own asset files.
                var bytes = Encoding.UTF8.GetBytes($"stand-in asset {name}\n");
                var hash = Sha1(bytes);
                Put($"resources.download.minecraft.net/{hash[..2]}/{hash}", bytes);
                objects[name] = new JsonObject { ["hash"] = hash, ["size"] = bytes.Length };
                total += bytes.Length;
            }
            var index = Download($"piston-meta.mojang.com/v1/packages/{{sha1}}/{indexId}.json", Json(new JsonObject { ["objects"] = objects }));
            index.Insert(0, "id", indexId);
            index["totalSize"] = total;
            indexes[indexId] = index;
        }

        // Version jsons, client jars, libraries and the manifest.
        var entries = new JsonArray();
        foreach (var v in seed["versions"]!.AsArray().Select(n => n!.AsObject()))
        {
            var id = (string)v["id"]!;
            var profile = seed["profiles"]![(string)v["profile"]!]!;
            var libraries = new JsonArray();
            foreach (var library in profile["libraries"]!.AsArray().Select(n => (JsonObject)n!.DeepClone()))
            {
                var name = (string)library["name"]!;
                var downloads = new JsonObject();
                if (library["natives"] is JsonObject natives)
                {
                    var classifiers = new JsonObject();
                    foreach (var classifier in natives.Select(p => (string)p.Value!))
                        classifiers[classifier] = Artifact("libraries.minecraft.net", $"{name}:{classifier}", LibraryJar($"{name}:{classifier}"));
                    downloads["classifiers"] = classifiers;
                }
                else
                    downloads["artifact"] = Artifact("libraries.minecraft.net", name, LibraryJar(name));
                library.Insert(1, "downloads", downloads);
                libraries.Add(library);
            }

            var client = JavaStandIns.GameJar(id);
            // Every version without Java 8 is given the component java-runtime-gamma, whereas the
            // game's own metadata names different components for different Java majors. The time
            // field also repeats releaseTime, whereas the game's own metadata gives the two fields
            // different values.
            var json = new JsonObject
            {
                ["id"] = id, ["type"] = (string)v["type"]!, ["time"] = (string)v["releaseTime"]!, ["releaseTime"] = (string)v["releaseTime"]!,
                ["mainClass"] = JavaStandIns.GameMain, ["assets"] = (string)v["assets"]!,
                ["assetIndex"] = indexes[(string)v["assets"]!].DeepClone(),
                ["downloads"] = new JsonObject { ["client"] = Download("piston-data.mojang.com/v1/objects/{sha1}/client.jar", client) },
                ["javaVersion"] = new JsonObject { ["component"] = (int)v["java"]! == 8 ? "jre-legacy" : "java-runtime-gamma", ["majorVersion"] = (int)v["java"]! },
                ["libraries"] = libraries,
            };
            foreach (var key in new[] { "arguments", "minecraftArguments" })
                if ((v[key] ?? profile[key]) is { } value)
                    json[key] = value.DeepClone();

            var bytes = Json(json);
            var entry = Download($"piston-meta.mojang.com/v1/packages/{{sha1}}/{id}.json", bytes);
            files[$"{Mirror}/version/{id}/json"] = bytes;
            files[$"{Mirror}/version/{id}/client"] = client;
            entries.Add(new JsonObject
            {
                ["id"] = id, ["type"] = json["type"]!.DeepClone(), ["url"] = entry["url"]!.DeepClone(), ["time"] = json["time"]!.DeepClone(),
                ["releaseTime"] = json["releaseTime"]!.DeepClone(), ["sha1"] = entry["sha1"]!.DeepClone(), ["complianceLevel"] = json["arguments"] is null ? 0 : 1,
            });
        }
        Put("piston-meta.mojang.com/mc/game/version_manifest_v2.json",
            Json(new JsonObject { ["latest"] = seed["latest"]!.DeepClone(), ["versions"] = entries }));
        var gameIds = entries.Select(e => (string)e!["id"]!).ToList();

        // Fabric and Quilt: loader lists per game version, profile jsons, loader and intermediary jars.
        void Loader(string kind, string meta, string idPrefix, string mainClass, string loaderName, string repo)
        {
            var loaders = seed[kind]!["loaders"]!.AsArray().Select(n => (string)n!).ToList();
            var games = seed[kind]!["games"]!.AsArray().Select(n => (string)n!).ToList();
            foreach (var game in gameIds)
            {
                var list = new JsonArray();
                foreach (var loader in games.Contains(game) ? loaders : new())
                {
                    var intermediary = $"net.fabricmc:intermediary:{game}";
                    list.Add(new JsonObject
                    {
                        ["loader"] = new JsonObject { ["separator"] = ".", ["build"] = int.Parse(loader.Split('.')[^1]), ["maven"] = $"{loaderName}:{loader}", ["version"] = loader, ["stable"] = true },
                        ["intermediary"] = new JsonObject { ["maven"] = intermediary, ["version"] = game, ["stable"] = true },
                    });
                    Put($"{meta}/versions/loader/{game}/{loader}/profile/json", Json(new JsonObject
                    {
                        ["id"] = $"{idPrefix}-{loader}-{game}", ["inheritsFrom"] = game, ["releaseTime"] = "2024-01-01T00:00:00+00:00",
                        ["time"] = "2024-01-01T00:00:00+00:00", ["type"] = "release", ["mainClass"] = mainClass,
                        ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray("-DFabricMcEmu= net.minecraft.client.main.Main ") },
                        ["libraries"] = new JsonArray(
                            MavenLibrary("maven.fabricmc.net", intermediary, LibraryJar(intermediary)),
                            MavenLibrary(repo, $"{loaderName}:{loader}", JavaStandIns.LoaderJar(mainClass))),
                    }));
                }
                Put($"{meta}/versions/loader/{game}", Json(list));
            }
        }
        Loader("fabric", "meta.fabricmc.net/v2", "fabric-loader", JavaStandIns.FabricMain, "net.fabricmc:fabric-loader", "maven.fabricmc.net");
        Loader("quilt", "meta.quiltmc.org/v3", "quilt-loader", JavaStandIns.QuiltMain, "org.quiltmc:quilt-loader", "maven.quiltmc.org/repository/release");

        // Forge and NeoForge: maven-metadata.xml and installers that carry the loader's version json and libraries.
        void Installers(string repo, string group, string artifactId, Func<string, (string Game, string Id, string VersionArg)> describe)
        {
            var versions = seed[artifactId]!.AsArray().Select(n => (string)n!).ToList();
            var groupPath = $"{repo}/{group.Replace('.', '/')}/{artifactId}";
            Put($"{groupPath}/maven-metadata.xml", Encoding.UTF8.GetBytes(
                $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metadata>\n  <groupId>{group}</groupId>\n  <artifactId>{artifactId}</artifactId>\n" +
                $"  <versioning>\n    <latest>{versions[^1]}</latest>\n    <release>{versions[^1]}</release>\n    <versions>\n" +
                string.Concat(versions.Select(x => $"      <version>{x}</version>\n")) + "    </versions>\n  </versioning>\n</metadata>\n"));
            foreach (var version in versions)
            {
                var (game, id, versionArg) = describe(version);
                var jars = new[]
                {
                    ("cpw.mods:bootstraplauncher:1.1.2", JavaStandIns.LoaderJar(JavaStandIns.ForgeMain)),
                    ($"{group}:{artifactId}:{version}:universal", LibraryJar($"{group}:{artifactId}:{version}:universal")),
                };
                var json = Json(new JsonObject
                {
                    ["id"] = id, ["inheritsFrom"] = game, ["releaseTime"] = "2024-01-01T00:00:00+00:00", ["time"] = "2024-01-01T00:00:00+00:00",
                    ["type"] = "release", ["mainClass"] = JavaStandIns.ForgeMain,
                    ["arguments"] = new JsonObject
                    {
                        ["game"] = new JsonArray("--launchTarget", "forgeclient", versionArg, version.Split('-')[^1], "--fml.mcVersion", game),
                        ["jvm"] = new JsonArray("-DlibraryDirectory=${library_directory}"),
                    },
                    ["libraries"] = new JsonArray(jars.Select(j => (JsonNode)new JsonObject
                        { ["name"] = j.Item1, ["downloads"] = new JsonObject { ["artifact"] = Artifact(repo, j.Item1, j.Item2) } }).ToArray()),
                });
                Put($"{groupPath}/{version}/{artifactId}-{version}-installer.jar",
                    JavaStandIns.InstallerJar(id, json, jars.Select(j => (MavenPath(j.Item1), j.Item2))));
            }
        }
        Installers("maven.minecraftforge.net", "net.minecraftforge", "forge", v =>
        {
            var game = v.Split('-')[0];
            return (game, $"{game}-forge-{v[(game.Length + 1)..]}", "--fml.forgeVersion");
        });
        // NeoForge A.B.x belongs to game 1.A.B (1.A when B is 0).
        Installers("maven.neoforged.net/releases", "net.neoforged", "neoforge", v =>
        {
            var parts = v.Split('.');
            return ("1." + parts[0] + (parts[1] == "0" ? "" : "." + parts[1]), "neoforge-" + v, "--fml.neoForgeVersion");
        });

        // Java: Adoptium's latest-asset answer per major, the mirror's list, and the JRE zips they link.
        var javaList = new JsonArray();
        foreach (var (major, node) in seed["java"]!.AsObject())
        {
            var version = (string)node!;
            var release = major == "8" ? "jdk" + version : "jdk-" + version;
            var file = $"OpenJDK{major}U-jre_x64_windows_hotspot_{version.Replace("-", "").Replace('+', '_')}.zip";
            var zip = JavaStandIns.JreZip(release + "-jre");
            var link = Put($"github.com/adoptium/temurin{major}-binaries/releases/download/{release}/{file}", zip)
                .Replace("+", "%2B");
            files[$"{Mirror}/java/{file}"] = zip;
            javaList.Add(new JsonObject { ["name"] = file, ["url"] = "java/" + file });
            // Each major gets one Windows x64 JRE entry, and because the route ignores the query
            // string, os, architecture and image_type filters make no difference, whereas the
            // Adoptium API filters on them and can list several binaries.
            Put($"api.adoptium.net/v3/assets/latest/{major}/hotspot", Json(new JsonArray(new JsonObject
            {
                ["binary"] = new JsonObject
                {
                    ["architecture"] = "x64", ["image_type"] = "jre", ["jvm_impl"] = "hotspot", ["os"] = "windows",
                    ["package"] = new JsonObject
                    {
                        ["checksum"] = Convert.ToHexStringLower(SHA256.HashData(zip)), ["link"] = link, ["name"] = file, ["size"] = zip.Length,
                    },
                },
                ["release_name"] = release, ["vendor"] = "eclipse",
                ["version"] = new JsonObject { ["major"] = int.Parse(major), ["semver"] = version },
            })));
        }
        Put($"{Mirror}/java/list", Json(javaList));
        return files;
    }

    /// <summary>A small library jar; a natives classifier gets a native file (and META-INF, which extract.exclude drops).</summary>
    private static byte[] LibraryJar(string name)
    {
        var parts = name.Split(':');
        var file = parts.Length > 3 && parts[3].StartsWith("natives") ? parts[1] + "64.dll" : parts[1] + ".txt";
        return JavaStandIns.Jar(new[] { (file, Encoding.UTF8.GetBytes("stand-in library " + name + "\n")) });
    }

    private static string MavenPath(string name)
    {
        var p = name.Split(':');
        return $"{p[0].Replace('.', '/')}/{p[1]}/{p[2]}/{p[1]}-{p[2]}{(p.Length > 3 ? "-" + p[3] : "")}.jar";
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString(JsonOptions));

    private static string Sha1(byte[] bytes) => Convert.ToHexStringLower(SHA1.HashData(bytes));
}
