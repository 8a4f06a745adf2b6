/*
 * Tests VersionRepository's static JSON helpers on inline documents: rule evaluation, library and
 * argument collection, Java version inference, loader detection and asset listing. ResolveAsync
 * and ScanInstalled are tested on version files written into a per-instance temporary directory
 * that Dispose deletes. xUnit creates a new instance for each test case, so cases never see each
 * other's files. Features turns a comma list into the feature map used by the rule and argument
 * tests.
 */
using System.Text.Json.Nodes;
using Aurora.Core;

namespace Aurora.Tests;

public sealed class VersionRepositoryTests : IDisposable
{
    /// <summary>
    /// Each test case gets its own uniquely named directory, because a new instance is created per
    /// case.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-versions-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// "a,b" becomes {a: true, b: true}; an empty string gives an empty map because of
    /// RemoveEmptyEntries, and a repeated name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, bool> Features(string names)
        => names.Split(',', StringSplitOptions.RemoveEmptyEntries).ToDictionary(n => n, _ => true);

    // The rule evaluator answers as Windows on a 64-bit system, whatever it runs on.
    [Theory]
    [InlineData("[]", "", true)]
    [InlineData("""[{"action":"allow"}]""", "", true)]
    [InlineData("""[{"action":"allow","os":{"name":"osx"}}]""", "", false)]
    [InlineData("""[{"action":"allow"},{"action":"disallow","os":{"name":"osx"}}]""", "", true)]
    [InlineData("""[{"action":"allow"},{"action":"disallow","os":{"name":"windows"}}]""", "", false)]
    [InlineData("""[{"action":"disallow","os":{"name":"linux"}}]""", "", true)]
    [InlineData("""[{"action":"allow","os":{"name":"windows","arch":"x86"}}]""", "", false)]
    [InlineData("""[{"action":"allow","os":{"version":"["}}]""", "", false)]
    [InlineData("""[{"action":"allow","features":{"has_custom_resolution":true}}]""", "has_custom_resolution", true)]
    [InlineData("""[{"action":"allow","features":{"has_custom_resolution":true}}]""", "is_demo_user", false)]
    [InlineData("""[{"action":"allow","features":{"is_demo_user":false}}]""", "", true)]
    public void RulesAllow(string rules, string features, bool allowed)
        => Assert.Equal(allowed, VersionRepository.RulesAllow(JsonNode.Parse(rules), Features(features)));

    [Fact]
    public void CollectLibrariesFiltersRulesBuildsPathsAndAddsWindowsNatives()
    {
        // Entries cover: a complete artifact; an empty artifact with a custom repository url; no
        // downloads at all; an osx-only rule; a Windows native with ${arch}; a native with no
        // downloads; a linux-only native; and a duplicate path that differs only in case and
        // separators.
        var json = JsonNode.Parse("""
            {"libraries":[
              {"name":"com.mojang:brigadier:1.1.8","downloads":{"artifact":{"path":"com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar",
                "url":"https://libraries.minecraft.net/com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar","sha1":"5244ce","size":77392}}},
              {"name":"net.fabricmc:intermediary:1.20.1","url":"https://maven.fabricmc.net","downloads":{"artifact":{}}},
              {"name":"org.ow2.asm:asm:9.6"},
              {"name":"ca.weblite:java-objc-bridge:1.1","rules":[{"action":"allow","os":{"name":"osx"}}]},
              {"name":"org.lwjgl.lwjgl:lwjgl-platform:2.9.4","natives":{"windows":"natives-windows-${arch}","linux":"natives-linux"},
                "extract":{"exclude":["META-INF/"," ",3,"x.txt"]},
                "downloads":{"classifiers":{"natives-windows-64":{"path":"org/lwjgl/lwjgl-platform-2.9.4-natives-windows-64.jar","sha1":"b84d5","size":1}}}},
              {"name":"org.lwjgl:jinput-platform:2.0.5","natives":{"windows":"natives-windows"}},
              {"name":"org.lwjgl:lwjgl-linux:3.3.1","natives":{"linux":"natives-linux"},"downloads":{"artifact":{"path":"org/lwjgl/lwjgl-linux.jar"}}},
              {"name":"com.mojang:brigadier-dup:1","downloads":{"artifact":{"path":"COM\\mojang\\brigadier\\1.1.8\\brigadier-1.1.8.jar"}}}
            ]}
            """);

        var all = VersionRepository.CollectLibraries(json, includeNatives: true);

        // Traced: intermediary's path is built from its coordinates and appended to its own url;
        // lwjgl-platform's ${arch} becomes 64, selecting the natives-windows-64 classifier, and
        // the non-string and blank excludes are dropped; jinput yields both a jar and a
        // natives-windows jar; the objc bridge and the backslashed duplicate are absent.
        Assert.Equal(new[]
        {
            new LibraryArtifact("com.mojang:brigadier:1.1.8", "com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar",
                "https://libraries.minecraft.net/com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar", "5244ce", 77392, false),
            new LibraryArtifact("net.fabricmc:intermediary:1.20.1", "net/fabricmc/intermediary/1.20.1/intermediary-1.20.1.jar",
                "https://maven.fabricmc.net/net/fabricmc/intermediary/1.20.1/intermediary-1.20.1.jar", null, null, false),
            new LibraryArtifact("org.ow2.asm:asm:9.6", "org/ow2/asm/asm/9.6/asm-9.6.jar",
                "https://libraries.minecraft.net/org/ow2/asm/asm/9.6/asm-9.6.jar", null, null, false),
            new LibraryArtifact("org.lwjgl.lwjgl:lwjgl-platform:2.9.4", "org/lwjgl/lwjgl-platform-2.9.4-natives-windows-64.jar",
                "https://libraries.minecraft.net/org/lwjgl/lwjgl-platform-2.9.4-natives-windows-64.jar", "b84d5", 1, true, "META-INF/,x.txt"),
            new LibraryArtifact("org.lwjgl:jinput-platform:2.0.5", "org/lwjgl/jinput-platform/2.0.5/jinput-platform-2.0.5.jar",
                "https://libraries.minecraft.net/org/lwjgl/jinput-platform/2.0.5/jinput-platform-2.0.5.jar", null, null, false),
            new LibraryArtifact("org.lwjgl:jinput-platform:2.0.5", "org/lwjgl/jinput-platform/2.0.5/jinput-platform-2.0.5-natives-windows.jar",
                "https://libraries.minecraft.net/org/lwjgl/jinput-platform/2.0.5/jinput-platform-2.0.5-natives-windows.jar", null, null, true),
            new LibraryArtifact("org.lwjgl:lwjgl-linux:3.3.1", "org/lwjgl/lwjgl-linux.jar",
                "https://libraries.minecraft.net/org/lwjgl/lwjgl-linux.jar", null, null, false),
        }, all);
        // With natives turned off, the result is the same list in the same order with every native
        // entry removed.
        Assert.Equal(all.Where(a => !a.IsNative), VersionRepository.CollectLibraries(json, includeNatives: false));
    }

    /// <summary>
    /// Holds both a legacy minecraftArguments and modern arguments; the expected results below show
    /// that the modern form wins and the legacy string is ignored when both are present.
    /// </summary>
    private const string ModernArguments = """
        {"minecraftArguments":"--legacy",
         "arguments":{
           "game":["--username","${auth_player_name}",
             {"rules":[{"action":"allow","features":{"is_demo_user":true}}],"value":"--demo"},
             {"rules":[{"action":"allow","features":{"has_custom_resolution":true}}],"value":["--width","${resolution_width}",7]},
             12],
           "jvm":[{"rules":[{"action":"allow","os":{"name":"osx"}}],"value":["-XstartOnFirstThread"]},
             {"rules":[{"action":"allow","os":{"name":"windows"}}],"value":"-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump"},
             "-cp","${classpath}"]}}
        """;

    /// <summary>
    /// Rule-gated values appear only when their feature is set, the osx JVM entry is dropped while
    /// the Windows one is kept, and the bare numbers 7 and 12 are skipped.
    /// </summary>
    [Theory]
    [InlineData(ModernArguments, "game", "", "--username ${auth_player_name}")]
    [InlineData(ModernArguments, "game", "has_custom_resolution", "--username ${auth_player_name} --width ${resolution_width}")]
    [InlineData(ModernArguments, "jvm", "", "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump -cp ${classpath}")]
    [InlineData("""{"minecraftArguments":"--username ${auth_player_name}  --title \"A B\" --demo"}""", "game", "", "--username|${auth_player_name}|--title|A B|--demo")]
    [InlineData("""{"minecraftArguments":"--username x"}""", "jvm", "", "")]
    public void CollectArgumentsReadsModernArgumentsOrLegacyMinecraftArguments(string json, string side, string features, string expected)
    {
        var args = VersionRepository.CollectArguments(JsonNode.Parse(json), side, Features(features));
        // Expected strings with '|' are joined on '|' so that a legacy token with a space ("A B"
        // from the quoted title) can be checked; the double space in the legacy string gives no
        // empty token.
        Assert.Equal(expected, string.Join(expected.Contains('|') ? "|" : " ", args));
    }

    /// <summary>
    /// Explicit majorVersion wins unless it is 0, which falls back to the id. The inferred cases
    /// show below 1.17 → 8, 1.17.x → 16, 1.18 to 1.20.4 → 17, and 1.20.5 or later → 21. A snapshot
    /// id gives 8, and _baseVersion is used before inheritsFrom.
    /// </summary>
    [Theory]
    [InlineData("""{"javaVersion":{"majorVersion":17},"id":"1.12.2"}""", 17)]
    [InlineData("""{"javaVersion":{"majorVersion":0},"id":"1.20.4"}""", 17)]
    [InlineData("""{"id":"1.12.2"}""", 8)]
    [InlineData("""{"id":"1.17.1"}""", 16)]
    [InlineData("""{"id":"1.18.2"}""", 17)]
    [InlineData("""{"id":"1.20.5"}""", 21)]
    [InlineData("""{"id":"1.21"}""", 21)]
    [InlineData("""{"id":"26.1"}""", 21)]
    [InlineData("""{"id":"23w51b"}""", 8)]
    [InlineData("""{"id":"fabric-loader-0.15.11-1.20.1","inheritsFrom":"1.16.5"}""", 8)]
    [InlineData("""{"id":"x","inheritsFrom":"1.12.2","_baseVersion":"1.20.1"}""", 17)]
    public void RequiredJavaMajorIsExplicitOrInferredFromTheGameVersion(string json, int major)
        => Assert.Equal(major, VersionRepository.RequiredJavaMajor(JsonNode.Parse(json)));

    /// <summary>
    /// Forge and NeoForge share a main class and are told apart by the id. Quilt is detected by its
    /// id prefix. "My Pack" is detected from the Knot main class alone, so its loader version is
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("fabric-loader-0.15.11-1.20.1", "net.fabricmc.loader.impl.launch.knot.KnotClient", "fabric", "0.15.11")]
    [InlineData("quilt-loader-0.26.0-1.20.1", "org.quiltmc.loader.impl.launch.knot.KnotClient", "quilt", "0.26.0")]
    [InlineData("1.20.1-forge-47.2.0", "cpw.mods.bootstraplauncher.BootstrapLauncher", "forge", "47.2.0")]
    [InlineData("neoforge-20.4.237", "cpw.mods.bootstraplauncher.BootstrapLauncher", "neoforge", "20.4.237")]
    [InlineData("My Pack", "net.fabricmc.loader.impl.launch.knot.KnotClient", "fabric", "")]
    [InlineData("1.20.4", "net.minecraft.client.main.Main", "原版", "")]
    public void DetectLoaderAndItsVersion(string id, string mainClass, string loader, string loaderVersion)
    {
        var detected = VersionRepository.DetectLoader(id, new JsonObject { ["mainClass"] = mainClass });
        // DetectLoaderVersion is given the detected loader so it knows which marker in the id
        // precedes the version.
        Assert.Equal((loader, loaderVersion), (detected, VersionRepository.DetectLoaderVersion(id, detected)));
    }

    [Fact]
    public void CollectAssetObjectsSkipsEntriesWithoutAHash()
    {
        var index = JsonNode.Parse("""
            {"objects":{"icons/icon_16x16.png":{"hash":"bdf48ef6b5d0d23bbb02e17d04865216179f510a","size":3665},
              "minecraft/sounds.json":{"hash":"a9c16b4a7f1d4e5b8c3a2f0e6d7c8b9a0f1e2d3c"},"broken":{"size":1},"odd":5}}
            """);
        // "broken" has no hash and "odd" is not an object, so both are dropped; sounds.json lacks
        // a size and gets 0.
        Assert.Equal(new[]
        {
            new AssetObject("icons/icon_16x16.png", "bdf48ef6b5d0d23bbb02e17d04865216179f510a", 3665),
            new AssetObject("minecraft/sounds.json", "a9c16b4a7f1d4e5b8c3a2f0e6d7c8b9a0f1e2d3c", 0),
        }, VersionRepository.CollectAssetObjects(index));
    }

    /// <summary>
    /// Uses the repository's own path scheme so the files land where ResolveAsync and ScanInstalled
    /// look for them.
    /// </summary>
    private string WriteVersion(string game, string id, string json)
    {
        var path = VersionRepository.GetVersionJsonPath(game, id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public async Task ResolveMergesTheInheritsFromChainParentFirst()
    {
        var game = Path.Combine(_root, "game");
        WriteVersion(game, "1.20.1", """
            {"id":"1.20.1","type":"release","mainClass":"net.minecraft.client.main.Main","javaVersion":{"majorVersion":17},
             "libraries":[{"name":"org.ow2.asm:asm:9.3"},{"name":"com.mojang:brigadier:1.1.8"},
                          {"name":"org.lwjgl:lwjgl:3.3.1:natives-windows"},{"name":"org.lwjgl:lwjgl:3.3.1:natives-linux"}],
             "arguments":{"game":["--username","${auth_player_name}"],"jvm":["-cp","${classpath}"]}}
            """);
        // The client jar exists only in the base version's folder; _clientJar is asserted to point
        // there.
        File.WriteAllText(Path.Combine(game, "versions", "1.20.1", "1.20.1.jar"), "jar");
        // The child overrides asm 9.3 with 9.6, adds fabric-loader, and appends one JVM argument.
        WriteVersion(game, "fabric-loader-0.15.11-1.20.1", """
            {"id":"fabric-loader-0.15.11-1.20.1","inheritsFrom":"1.20.1","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient",
             "libraries":[{"name":"org.ow2.asm:asm:9.6"},{"name":"net.fabricmc:fabric-loader:0.15.11"}],
             "arguments":{"jvm":["-DFabricMcEmu= net.minecraft.client.main.Main "]}}
            """);
        WriteVersion(game, "Pack", """
            {"id":"Pack","inheritsFrom":"fabric-loader-0.15.11-1.20.1","arguments":{"game":["--quickPlayPath","x"]}}
            """);
        var repo = new VersionRepository(NoServer.Create<IDownloader>(), Path.Combine(_root, "cache"));

        var merged = await repo.ResolveAsync("Pack", game);

        // _loader is fabric even though Pack's id has no loader marker, because the mainClass
        // inherited from the fabric version is used.
        Assert.Equal(("Pack", "Pack", "fabric"), (merged["id"]!.GetValue<string>(), merged["_id"]!.GetValue<string>(), merged["_loader"]!.GetValue<string>()));
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", merged["mainClass"]!.GetValue<string>());
        // Parent libraries come first; asm 9.6 replaces 9.3 in the first slot, the two lwjgl
        // entries stay separate because their classifiers differ, and new libraries are appended.
        Assert.Equal(new[] { "org.ow2.asm:asm:9.6", "com.mojang:brigadier:1.1.8", "org.lwjgl:lwjgl:3.3.1:natives-windows",
                "org.lwjgl:lwjgl:3.3.1:natives-linux", "net.fabricmc:fabric-loader:0.15.11" },
            merged["libraries"]!.AsArray().Select(l => l!["name"]!.GetValue<string>()));
        // Argument lists are concatenated from the root of the chain down to Pack.
        Assert.Equal(new[] { "--username", "${auth_player_name}", "--quickPlayPath", "x" }, VersionRepository.CollectArguments(merged, "game", null));
        Assert.Equal(new[] { "-cp", "${classpath}", "-DFabricMcEmu= net.minecraft.client.main.Main " }, VersionRepository.CollectArguments(merged, "jvm", null));
        // javaVersion is declared only in 1.20.1 and reaches the merged result through
        // inheritance.
        Assert.Equal(17, VersionRepository.RequiredJavaMajor(merged));
        Assert.Equal(Path.Combine(game, "versions", "1.20.1", "1.20.1.jar"), merged["_clientJar"]!.GetValue<string>());

        // ScanInstalled reports the loader in capitalised form ("Fabric"), unlike the lowercase
        // _loader in the merged JSON.
        var fabric = Assert.Single(repo.ScanInstalled(game), v => v.Loader == "Fabric");
        Assert.Equal(("1.20.1", "0.15.11"), (fabric.BaseVersion, fabric.LoaderVersion));
    }

    [Theory]
    [InlineData("a", "循环")]          // a → b → A (ids compare ignoring case)
    [InlineData("c", "“missing”")]     // c → missing, whose json is absent
    [InlineData("absent", "“absent”")]
    [InlineData("v0", "超过 8 层")]     // v0 → v1 → … → v8, nine files
    [InlineData("../v0", "非法")]
    public async Task ResolveFailsOnACycleOrAMissingVersion(string id, string message)
    {
        var game = Path.Combine(_root, "game");
        // Writes v0 through v8, each inheriting from the next, with v8 empty; resolving v0
        // therefore walks nine files.
        for (var i = 0; i <= 8; i++)
            WriteVersion(game, "v" + i, i < 8 ? $$"""{"inheritsFrom":"v{{i + 1}}"}""" : "{}");
        WriteVersion(game, "a", """{"id":"a","inheritsFrom":"b"}""");
        WriteVersion(game, "b", """{"id":"b","inheritsFrom":"A"}""");
        WriteVersion(game, "c", """{"id":"c","inheritsFrom":"missing"}""");
        var repo = new VersionRepository(NoServer.Create<IDownloader>(), Path.Combine(_root, "cache"));

        // Each failure case surfaces as a LauncherException whose message carries the fragment for
        // that case.
        var ex = await Assert.ThrowsAsync<LauncherException>(() => repo.ResolveAsync(id, game));
        Assert.Contains(message, ex.Message);
    }
}
