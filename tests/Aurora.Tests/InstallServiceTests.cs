/*
 * Drives Downloader, VersionRepository and InstallService over HTTP against the stubs. Create
 * builds the three over a fresh cache folder inside a per-test temp root, which Dispose removes.
 * It can also take a custom HttpClient, such as one built on Gate, which records every request and
 * answers 503 for the refused ones. The tests cover vanilla and loader installs, loader version
 * lists, mirror URL mapping and fallback between sources, download checks, and cancellation. Most
 * finish by asserting that no *.tmp file is left.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Aurora.Core;

namespace Aurora.Tests;

/// <summary>Downloader and InstallService against the stand-in servers.</summary>
[Collection("Stubs")]
public sealed class InstallServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-install-").FullName;

    public InstallServiceTests(StubFixture _) { }

    public void Dispose()
    {
        // A cleanup IOException is ignored so that it cannot turn a passing test into a failure.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private string Game(string name = "game") => Path.Combine(_root, name);

    private (Downloader Downloader, VersionRepository Repository, InstallService Install) Create(HttpClient? http = null)
    {
        var downloader = new Downloader(http);
        // A new cache per Create call keeps metadata cached by an earlier call in the same test
        // from being reused. The same path goes to both the repository and the install service.
        var cache = Path.Combine(_root, "cache", Guid.NewGuid().ToString("N"));
        var repository = new VersionRepository(downloader, cache);
        return (downloader, repository, new InstallService(downloader, repository, new JavaService(), cache));
    }

    /// <summary>
    /// Passes when the directory does not exist, and otherwise searches every subfolder for *.tmp
    /// files.
    /// </summary>
    private static void AssertNoTempFiles(string dir) =>
        Assert.Empty(Directory.Exists(dir) ? Directory.GetFiles(dir, "*.tmp", SearchOption.AllDirectories) : Array.Empty<string>());

    [Fact]
    public async Task Vanilla_install_leaves_a_version_with_client_libraries_natives_and_assets()
    {
        var (_, repository, install) = Create();
        var reporter = new ProgressReporter();
        var stages = new ConcurrentDictionary<ProgressStage, (int Files, long Total)>();
        // Keeps the last file count and byte total reported for each stage.
        reporter.Changed += s => stages[s.Stage] = (s.FilesTotal, s.Total);

        var id = await install.InstallVanillaAsync(Game(), "1.20.1", reporter);

        Assert.Equal("1.20.1", id);
        Assert.True(repository.IsInstalled(Game(), id));
        Assert.Contains(repository.ScanInstalled(Game()), v => v.Id == id);
        var resolved = await repository.ResolveAsync(id, Game());
        Assert.True(File.Exists(resolved.Str("_clientJar")));
        var libraries = VersionRepository.CollectLibraries(resolved, includeNatives: true);
        // With includeNatives set, the library list must include the natives-windows classifier,
        // and every entry must exist under libraries/.
        Assert.Contains(libraries, l => l.Path.Contains("natives-windows"));
        Assert.All(libraries, l => Assert.True(File.Exists(Path.Combine(Game(), "libraries", l.Path)), l.Path));
        var index = Path.Combine(Game(), "assets", "indexes", resolved.Obj("assetIndex")!.Str("id") + ".json");
        var objects = VersionRepository.CollectAssetObjects(FileUtil.ReadJsonNode(index, null));
        Assert.NotEmpty(objects);
        // Asset objects are stored as assets/objects/ followed by the first two hash characters,
        // then the full hash.
        Assert.All(objects, o => Assert.True(File.Exists(Path.Combine(Game(), "assets", "objects", o.Hash[..2], o.Hash))));
        // The keys are sorted, so this checks which stages were reported, not the order they came
        // in.
        Assert.Equal(new[] { ProgressStage.Metadata, ProgressStage.Libraries, ProgressStage.Client, ProgressStage.Assets },
            stages.Keys.Order());
        // The Assets stage must report the object count and the summed sizes from the index.
        Assert.Equal((objects.Count, objects.Sum(o => o.Size)), stages[ProgressStage.Assets]);
        AssertNoTempFiles(Game());
    }

    [Theory]
    [InlineData(InstallKind.Fabric, "1.20.1", null, "fabric-loader-0.15.11-1.20.1", "Fabric")]
    [InlineData(InstallKind.Quilt, "1.20.1", "0.25.0", "quilt-loader-0.25.0-1.20.1", "Quilt")]
    [InlineData(InstallKind.Forge, "1.20.1", "47.2.0", "1.20.1-forge-47.2.0", "Forge")]
    [InlineData(InstallKind.NeoForge, "1.20.4", null, "neoforge-20.4.237", "NeoForge")]
    public async Task Loader_install_gives_the_loader_version(InstallKind kind, string mc, string? loader, string expected, string label)
    {
        var (_, repository, install) = Create();
        var id = await install.InstallWithLoaderAsync(new VersionInstallRequest
        {
            GameDirectory = Game(), VersionId = mc, Kind = kind, LoaderVersion = loader, JavaPath = "java",
        });

        Assert.Equal(expected, id);
        Assert.Contains(repository.ScanInstalled(Game()), v => v.Id == id && v.Loader == label && v.BaseVersion == mc);
        var resolved = await repository.ResolveAsync(id, Game());
        // A loader install must replace the game's own main class.
        Assert.NotEqual("net.minecraft.client.main.Main", resolved.Str("mainClass"));
        Assert.True(File.Exists(resolved.Str("_clientJar")));
        Assert.All(VersionRepository.CollectLibraries(resolved, includeNatives: true),
            l => Assert.True(File.Exists(Path.Combine(Game(), "libraries", l.Path)), l.Path));
    }

    [Theory]
    [InlineData(InstallKind.Fabric, "1.20.1", "0.15.11,0.15.6")]
    [InlineData(InstallKind.Quilt, "1.20.4", "0.26.0,0.25.0")]
    [InlineData(InstallKind.Forge, "1.20.1", "47.2.0,47.1.0")]
    [InlineData(InstallKind.NeoForge, "1.20.4", "20.4.237,20.4.190")]
    [InlineData(InstallKind.NeoForge, "1.20.1", "")]
    [InlineData(InstallKind.Vanilla, "1.20.1", "")]
    public async Task Loader_versions_are_listed_newest_first(InstallKind kind, string mc, string expected)
    {
        var versions = await Create().Install.GetLoaderVersionsAsync(kind, mc);
        Assert.Equal(expected, string.Join(",", versions));
    }

    [Theory]
    [InlineData("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", "https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json")]
    [InlineData("https://piston-data.mojang.com/v1/objects/ab/client.jar", "https://bmclapi2.bangbang93.com/v1/objects/ab/client.jar")]
    [InlineData("https://launchermeta.mojang.com/v1/x.json", "https://bmclapi2.bangbang93.com/v1/x.json")]
    [InlineData("https://launcher.mojang.com/v1/objects/ab/client.jar", "https://bmclapi2.bangbang93.com/v1/objects/ab/client.jar")]
    [InlineData("https://libraries.minecraft.net/a/b/1/b-1.jar", "https://bmclapi2.bangbang93.com/maven/a/b/1/b-1.jar")]
    [InlineData("https://resources.download.minecraft.net/ab/abcd", "https://bmclapi2.bangbang93.com/assets/ab/abcd")]
    [InlineData("https://meta.fabricmc.net/v2/versions/loader/1.20.1", "https://bmclapi2.bangbang93.com/fabric-meta/v2/versions/loader/1.20.1")]
    [InlineData("https://maven.fabricmc.net/net/fabricmc/x.jar", "https://bmclapi2.bangbang93.com/maven/net/fabricmc/x.jar")]
    [InlineData("https://meta.quiltmc.org/v3/versions/loader/1.20.1", "https://bmclapi2.bangbang93.com/quilt-meta/v3/versions/loader/1.20.1")]
    [InlineData("https://maven.quiltmc.org/repository/release/org/x.jar", "https://bmclapi2.bangbang93.com/maven/org/x.jar")]
    [InlineData("https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml", "https://bmclapi2.bangbang93.com/maven/net/minecraftforge/forge/maven-metadata.xml")]
    [InlineData("https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml", "https://bmclapi2.bangbang93.com/maven/net/neoforged/neoforge/maven-metadata.xml")]
    [InlineData("https://maven.quiltmc.org/repository/snapshot/x.jar", "https://maven.quiltmc.org/repository/snapshot/x.jar")]
    [InlineData("https://libraries.minecraft.net.example.com/x.jar", "https://libraries.minecraft.net.example.com/x.jar")]
    [InlineData("https://cdn.modrinth.com/data/x.jar", "https://cdn.modrinth.com/data/x.jar")]
    public void MirrorUrl_maps_official_hosts_only_when_the_mirror_is_preferred(string official, string mirror)
    {
        var downloader = new Downloader { Source = DownloadSource.Mirror };
        Assert.Equal(mirror, downloader.MirrorUrl(official));
        downloader.Source = DownloadSource.Official;
        // With the Official source, every address comes back unchanged.
        Assert.Equal(official, downloader.MirrorUrl(official));
    }

    [Fact]
    public async Task Mirror_source_fetches_through_the_mirror_and_each_source_backs_up_the_other()
    {
        // Mirror preferred: every request goes to the mirror.
        var mirrorOnly = new Gate(_ => false);
        var (downloader, repository, install) = Create(new HttpClient(mirrorOnly));
        downloader.Source = DownloadSource.Mirror;
        await install.InstallWithLoaderAsync(new VersionInstallRequest { GameDirectory = Game("m"), VersionId = "1.20.1", Kind = InstallKind.Fabric });
        // Every request, including asset and Fabric-metadata requests, must go to the mirror host.
        Assert.All(mirrorOnly.Seen, u => Assert.Equal("bmclapi2.bangbang93.com", u.Host));
        Assert.Contains(mirrorOnly.Seen, u => u.AbsolutePath.StartsWith("/assets/"));
        Assert.Contains(mirrorOnly.Seen, u => u.AbsolutePath.StartsWith("/fabric-meta/"));

        // Official preferred but down: the mirror takes over; and the other way round.
        foreach (var (source, down) in new[] { (DownloadSource.Official, false), (DownloadSource.Mirror, true) })
        {
            // In the first round the official hosts are refused while Official is preferred. In
            // the second the mirror is refused while Mirror is preferred. The install must still
            // finish from the other source each time.
            var gate = new Gate(u => (u.Host == "bmclapi2.bangbang93.com") == down);
            (downloader, repository, install) = Create(new HttpClient(gate));
            downloader.Source = source;
            // Each source installs into its own game folder.
            var dir = Game(source.ToString());
            await install.InstallVanillaAsync(dir, "1.20.4");
            Assert.True(File.Exists((await repository.ResolveAsync("1.20.4", dir)).Str("_clientJar")));
        }
    }

    [Fact]
    public async Task Failures_are_LauncherExceptions_and_leave_no_half_file()
    {
        var (downloader, repository, install) = Create();
        var url = "https://libraries.minecraft.net/com/mojang/logging/1.1.1/logging-1.1.1.jar";
        // The real bytes are fetched first, so the test knows the true SHA-1 and size.
        var bytes = await StubFixture.CreateClient().GetByteArrayAsync(url);
        var sha1 = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        var dest = Path.Combine(_root, "dl", "logging.jar");

        // A hash of forty zeros cannot match, so the error must name SHA-1.
        var error = await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync(url, dest, new string('0', 40)));
        Assert.Contains("SHA-1", error.Message);
        await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync(url, dest, size: bytes.Length + 1));
        // Neither of the rejected downloads may leave a file behind.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dest)!));

        long reported = 0;
        // Returns true when the file was written. SyncProgress reports inline, unlike Progress<T>,
        // so the byte total is complete by the time the await returns.
        Assert.True(await downloader.DownloadAsync(url, dest, sha1, bytes.Length, new SyncProgress(n => reported += n)));
        Assert.Equal(bytes.Length, reported);
        Assert.False(await downloader.DownloadAsync(url, dest, sha1)); // kept, hash matches

        await Assert.ThrowsAsync<LauncherException>(() => downloader.DownloadAsync(url + ".missing", dest + "2"));
        // Unknown game and loader versions both fail, and they leave no installed or listed
        // version.
        await Assert.ThrowsAsync<LauncherException>(() => install.InstallVanillaAsync(Game(), "9.9.9"));
        await Assert.ThrowsAsync<LauncherException>(() => install.InstallWithLoaderAsync(new VersionInstallRequest
        {
            GameDirectory = Game(), VersionId = "1.20.1", Kind = InstallKind.Fabric, LoaderVersion = "9.9.9",
        }));
        Assert.False(repository.IsInstalled(Game(), "9.9.9"));
        Assert.DoesNotContain(repository.ScanInstalled(Game()), v => v.Id.Contains("9.9.9"));
        // Only the one verified download remains in that folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(dest)!));
        AssertNoTempFiles(_root);
    }

    [Fact]
    public async Task Cancelled_install_stops_and_leaves_no_version_or_half_file()
    {
        var (_, repository, install) = Create();
        using var cts = new CancellationTokenSource();
        var reporter = new ProgressReporter();
        // Cancels as soon as the Client stage is reported, so asset download must never begin.
        reporter.Changed += s => { if (s.Stage == ProgressStage.Client) cts.Cancel(); };

        // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install.InstallVanillaAsync(Game(), "1.20.1", reporter, cts.Token));

        Assert.False(repository.IsInstalled(Game(), "1.20.1"));
        Assert.False(Directory.Exists(Path.Combine(Game(), "assets")));
        AssertNoTempFiles(Game());
    }

    /// <summary>Records every address asked for and answers 503 for the ones it is told to refuse.</summary>
    private sealed class Gate(Func<Uri, bool> refuse) : DelegatingHandler(new RedirectHandler())
    {
        public ConcurrentBag<Uri> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            // Refused addresses are recorded too, so Seen shows every request that was attempted.
            Seen.Add(uri);
            return refuse(uri) ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)) : base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Calls the callback on the reporting thread right away, so a running sum needs no waiting.
    /// </summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
