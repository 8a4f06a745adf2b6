using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Aurora.Core;

namespace Aurora.Tests;

/// <summary>ModpackService installs through the real InstallService and Downloader, against the stand-in.</summary>
[Collection("Stubs")]
public sealed class ModpackInstallTests : IDisposable
{
    /// <summary>
    /// The "aurora-pack-" prefix makes the temporary root unique per test instance.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-pack-").FullName;
    private string GameDir => Path.Combine(_root, "game");

    public ModpackInstallTests(StubFixture _) { }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every service here shares one Downloader and the same cache folder.
    /// </summary>
    private (VersionRepository Repository, ModpackService Packs) Create()
    {
        var downloader = new Downloader();
        var cache = Path.Combine(_root, "cache");
        var repository = new VersionRepository(downloader, cache);
        return (repository, new ModpackService(downloader, new InstallService(downloader, repository, new JavaService(), cache), cache));
    }

    private string WriteZip(string name, params (string Path, byte[] Bytes)[] entries)
    {
        var path = Path.Combine(_root, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entryPath, bytes) in entries)
        {
            using var stream = zip.CreateEntry(entryPath).Open();
            stream.Write(bytes);
        }

        return path;
    }

    /// <summary>
    /// The instance must appear in ScanInstalled with the loader label. Its resolved JSON must
    /// carry _baseVersion and a _clientJar path that exists on disk. The return value is
    /// versions/&lt;id&gt;, for checking files inside it.
    /// </summary>
    private async Task<string> AssertInstanceAsync(VersionRepository repository, string id, string mc, string loader)
    {
        Assert.Contains(repository.ScanInstalled(GameDir), v => v.Id == id && v.Loader == loader);
        var resolved = await repository.ResolveAsync(id, GameDir);
        Assert.Equal(mc, resolved.Str("_baseVersion"));
        Assert.True(File.Exists(resolved.Str("_clientJar")));
        return Path.Combine(GameDir, "versions", id);
    }

    /// <summary>
    /// The empty prefix puts modrinth.index.json at the zip root. "Test Pack/" nests everything one
    /// folder down, and the installer must still find it.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Test Pack/")]   // a pack zipped with a wrapping top folder
    public async Task Mrpack_installs_loader_files_and_overrides_into_an_instance(string top)
    {
        var (repository, packs) = Create();
        // The jar's bytes are fetched first, so the index can carry its real size, SHA-1 and
        // SHA-512.
        var url = "https://libraries.minecraft.net/com/mojang/logging/1.1.1/logging-1.1.1.jar";
        var jar = await StubFixture.CreateClient().GetByteArrayAsync(url);
        // The pack requests 1.20.1 with Quilt. The second file is marked unsupported on the client
        // and points at a URL with .missing appended. It must be skipped, not downloaded.
        var index = new JsonObject
        {
            ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "2.0", ["name"] = "Test Pack",
            ["dependencies"] = new JsonObject { ["minecraft"] = "1.20.1", ["quilt-loader"] = "0.26.0" },
            ["files"] = new JsonArray(
                new JsonObject
                {
                    ["path"] = "mods/logging.jar", ["downloads"] = new JsonArray(url), ["fileSize"] = jar.Length,
                    ["hashes"] = new JsonObject
                    {
                        ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(jar)), ["sha512"] = Convert.ToHexStringLower(SHA512.HashData(jar)),
                    },
                },
                new JsonObject
                {
                    ["path"] = "mods/server-only.jar", ["downloads"] = new JsonArray(url + ".missing"),
                    ["env"] = new JsonObject { ["client"] = "unsupported" },
                }),
        };
        // Entries under overrides/ are expected to be copied into the instance folder with that
        // prefix removed.
        var pack = WriteZip("test.mrpack", (top + "modrinth.index.json", Encoding.UTF8.GetBytes(index.ToJsonString())),
            (top + "overrides/config/a.txt", "a"u8.ToArray()));

        var id = await packs.InstallMrpackAsync(pack, new ModpackInstallOptions { GameDirectory = GameDir });

        var dir = await AssertInstanceAsync(repository, id, "1.20.1", "Quilt");
        Assert.Equal(jar, File.ReadAllBytes(Path.Combine(dir, "mods", "logging.jar")));
        Assert.False(File.Exists(Path.Combine(dir, "mods", "server-only.jar")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "config", "a.txt")));
    }

    [Fact]
    public async Task Plain_zip_installs_its_game_version_and_unpacks_into_an_instance()
    {
        var (repository, packs) = Create();
        // The zip has no modrinth.index.json. Its manifest gives a name and minecraft.version,
        // which the installer must use.
        var manifest = new JsonObject { ["name"] = "Zip Pack", ["minecraft"] = new JsonObject { ["version"] = "1.20.4" } };
        var pack = WriteZip("pack.zip", ("manifest.json", Encoding.UTF8.GetBytes(manifest.ToJsonString())),
            ("options.txt", "lang:zh_cn\n"u8.ToArray()));

        var id = await packs.InstallMrpackAsync(pack, new ModpackInstallOptions { GameDirectory = GameDir });

        // "原版" is the loader label this test expects for an instance built from the plain zip,
        // with no loader named.
        var dir = await AssertInstanceAsync(repository, id, "1.20.4", "原版");
        // The instance id is taken from the manifest's name.
        Assert.Equal("Zip Pack", id);
        Assert.True(File.Exists(Path.Combine(dir, "options.txt")));
        // Other zip entries are unpacked into the instance, but the manifest itself is not.
        Assert.False(File.Exists(Path.Combine(dir, "manifest.json")));
    }

    [Fact]
    public async Task Mrpack_from_the_catalogue_url_installs_with_its_mods()
    {
        var (repository, packs) = Create();
        var id = await packs.InstallMrpackFromUrlAsync(
            "https://cdn.modrinth.com/data/AurPck07/versions/PckFab01/aurora-starter-1.0.0.mrpack",
            new ModpackInstallOptions { GameDirectory = GameDir });

        var dir = await AssertInstanceAsync(repository, id, "1.20.1", "Fabric");
        Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "mods"), "*.jar").Length);
        Assert.True(File.Exists(Path.Combine(dir, "options.txt")));
    }
}
