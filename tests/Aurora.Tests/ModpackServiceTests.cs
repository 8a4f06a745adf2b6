/*
 * Tests exporting an instance folder as a .mrpack. Files worth sharing go under overrides/, and a
 * modrinth.index.json is built from the instance metadata or the version JSON. The downloader and
 * installer are NoServer proxies, so any call to them fails the test, which proves export works
 * offline. Covered: field defaults and loader keys, which files are skipped, overwriting an older
 * output, a missing instance, and a plain version folder with no metadata file.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Aurora.Core;

namespace Aurora.Tests;

public sealed class ModpackServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-pack-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Metadata cases. displayName is preferred over name, and loaderKind over loader. Fabric maps
    /// to the key "fabric-loader". An empty versionId becomes "1.0.0". A null loaderVersion omits
    /// the loader key. With no metadata file, the name is the folder name MyPack and dependencies
    /// are empty. A missing summary becomes "".
    /// </summary>
    [Theory]
    [InlineData("""{"name":"MyPack","displayName":"My Pack","versionId":"2.1","loader":"Forge","loaderKind":"Fabric","loaderVersion":"0.15.11","mcVersion":"1.20.1","summary":"s"}""",
        "My Pack", "2.1", "s", """{"minecraft":"1.20.1","fabric-loader":"0.15.11"}""")]
    [InlineData("""{"name":"Zip","versionId":"","loader":"neoforge","loaderVersion":"20.4.237","mcVersion":"1.20.4"}""",
        "Zip", "1.0.0", "", """{"minecraft":"1.20.4","neoforge":"20.4.237"}""")]
    [InlineData("""{"loaderKind":"Quilt","loaderVersion":null,"mcVersion":"1.20.1"}""", "MyPack", "1.0.0", "", """{"minecraft":"1.20.1"}""")]
    [InlineData(null, "MyPack", "1.0.0", "", "{}")]
    public async Task ExportWritesTheIndexAndTheInstanceFilesAsOverrides(string? metadata, string name, string versionId, string summary, string dependencies)
    {
        var instance = Path.Combine(_root, "versions", "MyPack");
        // Only the five paths listed in expected below may be exported. The metadata file, the
        // version JSON, the disabled mod jar, logs, saves, screenshots and usercache.json must all
        // be left out. notes.disabled is kept, so only disabled jars are dropped.
        var files = new[]
        {
            "aurora-instance.json", "MyPack.json", "mods/a.jar", "mods/b.jar.disabled", "mods/sub/c.jar", "config/x.toml",
            "options.txt", "notes.disabled", "logs/latest.log", "saves/World/level.dat", "screenshots/s.png", "usercache.json",
        };
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(instance, file))!);
            File.WriteAllText(Path.Combine(instance, file), "content of " + file);
        }

        if (metadata is null) File.Delete(Path.Combine(instance, "aurora-instance.json"));
        else File.WriteAllText(Path.Combine(instance, "aurora-instance.json"), metadata);
        var output = Path.Combine(_root, "out", "pack.mrpack");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // A file already exists at the output path, and export must replace it.
        File.WriteAllText(output, "an older export");
        // The NoServer proxies throw on any call, so the test fails if export touches the
        // downloader or the installer.
        var service = new ModpackService(NoServer.Create<IDownloader>(), NoServer.Create<IInstallService>(), Path.Combine(_root, "cache"));
        var reporter = new ProgressReporter();

        // A trailing "/" on the instance path must still work, and the output path is returned.
        Assert.Equal(output, await service.ExportMrpackAsync(instance + "/", output, reporter));

        using var zip = ZipFile.OpenRead(output);
        var expected = new[] { "mods/a.jar", "mods/sub/c.jar", "config/x.toml", "options.txt", "notes.disabled" };
        Assert.Equal(expected.Select(f => "overrides/" + f).Append("modrinth.index.json").Order(),
            zip.Entries.Select(e => e.FullName).Order());
        // The reporter counts one finished file per override written.
        Assert.Equal(expected.Length, reporter.Current.FilesDone);
        using (var reader = new StreamReader(zip.GetEntry("overrides/mods/sub/c.jar")!.Open()))
            Assert.Equal("content of mods/sub/c.jar", reader.ReadToEnd());

        var index = JsonNode.Parse(zip.GetEntry("modrinth.index.json")!.Open())!;
        Assert.Equal((1, "minecraft", versionId, name, summary),
            (index["formatVersion"]!.GetValue<int>(), index["game"]!.GetValue<string>(), index["versionId"]!.GetValue<string>(),
             index["name"]!.GetValue<string>(), index["summary"]!.GetValue<string>()));
        // Every file goes in as an override, so the index lists no downloadable files.
        Assert.Empty(index["files"]!.AsArray());
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(dependencies), index["dependencies"]), index["dependencies"]!.ToJsonString());
    }

    [Fact]
    public async Task ExportOfAMissingInstanceFails()
    {
        var service = new ModpackService(NoServer.Create<IDownloader>(), NoServer.Create<IInstallService>(), _root);
        // Exporting a folder that does not exist throws LauncherException.
        await Assert.ThrowsAsync<LauncherException>(() => service.ExportMrpackAsync(Path.Combine(_root, "nope"), Path.Combine(_root, "x.mrpack")));
    }

    [Fact]
    public async Task ExportOfAPlainVersionTakesTheGameAndLoaderFromItsJsonAndLeavesItsJar()
    {
        var id = "1.20.1-forge-47.2.0";
        var dir = Path.Combine(_root, "versions", id);
        Directory.CreateDirectory(Path.Combine(dir, "mods"));
        // There is no aurora-instance.json here. The game version comes from inheritsFrom, and the
        // Forge entry is expected to come from the "-forge-47.2.0" part of the id.
        File.WriteAllText(Path.Combine(dir, id + ".json"), $$"""{"id":"{{id}}","inheritsFrom":"1.20.1"}""");
        File.WriteAllText(Path.Combine(dir, id + ".jar"), "");
        File.WriteAllText(Path.Combine(dir, "mods", "a.jar"), "");
        var output = Path.Combine(_root, "pack.mrpack");
        var service = new ModpackService(NoServer.Create<IDownloader>(), NoServer.Create<IInstallService>(), _root);

        await service.ExportMrpackAsync(dir, output);
        using var zip = ZipFile.OpenRead(output);
        // The version's own <id>.json and <id>.jar are not exported, but its mods are.
        Assert.Equal(new[] { "modrinth.index.json", "overrides/mods/a.jar" }, zip.Entries.Select(e => e.FullName).Order());
        var dependencies = JsonNode.Parse(zip.GetEntry("modrinth.index.json")!.Open())!["dependencies"];
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"minecraft":"1.20.1","forge":"47.2.0"}"""), dependencies), dependencies!.ToJsonString());
    }
}
