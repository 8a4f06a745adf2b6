/*
 * Runs VersionRepository and JavaService over real HTTP against the stub server that the Stubs
 * collection fixture starts, with requests routed through the redirect handler by a process-wide
 * environment variable. The first two tests use that shared server as it is. The mirror test
 * starts its own server on a free port, points the variable at it for the duration, and restores
 * the previous value in a finally block, since other tests read the same variable. HttpDownloader
 * is a minimal IDownloader that implements only text fetches, with a switch that makes the
 * official manifest URL fail.
 */
using System.Net;
using System.Net.Sockets;
using Aurora.Core;
using Aurora.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Aurora.Tests;

/// <summary>The version list and the Java download, through the library, against the stand-in.</summary>
[Collection("Stubs")]
public class StubGameTests
{
    /// <summary>
    /// Taking the fixture ties this class to the Stubs collection, whose server and environment
    /// setting every test here depends on.
    /// </summary>
    public StubGameTests(StubFixture _) { }

    [Fact]
    public async Task VersionRepositoryReadsManifestAndVersionJson()
    {
        // A fresh GUID-named cache directory means no cached manifest exists, so together with
        // forceRefresh the data must come from the server.
        var repo = new VersionRepository(new HttpDownloader(), Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N")));
        var manifest = await repo.GetManifestAsync(forceRefresh: true);
        Assert.Equal("1.20.4", manifest.LatestRelease);
        // Types are compared in manifest order, so a change in the stub's order or filtering fails
        // this assertion.
        Assert.Equal(new[] { "snapshot", "release", "release", "release", "old_beta" }, manifest.Versions.Select(v => v.Type));
        // The stub's 1.12.2 version JSON must resolve to Java 8, whether it is declared or
        // inferred from the id.
        Assert.Equal(8, VersionRepository.RequiredJavaMajor(await repo.GetVersionJsonAsync("1.12.2")));

        // The official host unreachable and no disk cache: the mirror's manifest is read.
        var offline = new VersionRepository(new HttpDownloader { OfficialDown = true }, Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N")));
        // With only the official URL throwing and an empty cache, a correct LatestRelease can only
        // come from the fallback read.
        Assert.Equal("1.20.4", (await offline.GetManifestAsync(forceRefresh: true)).LatestRelease);
    }

    [Fact]
    public async Task JavaServiceInstallsARuntimeThatRuns()
    {
        var root = Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N"));
        // Installs Java 17 under root; Probe then runs the installed runtime, which checks that it
        // really executes and reports the right major version.
        var runtime = await new JavaService().EnsureAsync(17, root);
        Assert.StartsWith(root, runtime.Path);
        Assert.Equal(17, JavaService.Probe(runtime.Path)?.Major);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task JavaServiceFallsBackToTheMirrorAndTakesTheRequestedMajor()
    {
        // Adoptium answers 404 here; the mirror lists Java 8 beside 18 and an x86_64 Java 21, and serves only Java 8.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS pick a free port; the listener is stopped so that Kestrel can
        // bind the same port just after.
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        // The routes begin with the mirror's host name, matching how requests through the redirect
        // handler reach this server; if the 18 or 21 entry were picked for major 8, its download
        // would 404.
        app.MapGet("/bmclapi2.bangbang93.com/java/list", () => Results.Json(new[]
        {
            new { name = "OpenJDK8U-jre_x64_windows_hotspot_8u412b08.zip", url = "java/8.zip" },
            new { name = "OpenJDK18U-jre_x64_windows_hotspot_18.0.2.1_1.zip", url = "java/18.zip" },
            new { name = "OpenJDK21U-jre_x86_64_windows_hotspot_21.0.3_9.zip", url = "java/21.zip" },
        }));
        app.MapGet("/bmclapi2.bangbang93.com/java/8.zip", () => Results.Bytes(JavaStandIns.JreZip("jdk8u412-b08-jre")));
        await app.StartAsync();
        var stubs = Environment.GetEnvironmentVariable(RedirectHandler.EnvironmentVariable);
        // The old value is saved first because the variable is process-wide and the fixture's
        // server must stay reachable for later tests.
        Environment.SetEnvironmentVariable(RedirectHandler.EnvironmentVariable, url);
        var root = Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var runtime = await new JavaService().EnsureAsync(8, root);
            // The Adoptium route is not mapped here and answers 404, so this source shows that the
            // mirror path produced the runtime.
            Assert.Equal("BMCLAPI", runtime.Source);
            // The runtime is installed into a subdirectory named after its major version.
            Assert.StartsWith(Path.Combine(root, "8"), runtime.Path);
        }
        finally
        {
            Environment.SetEnvironmentVariable(RedirectHandler.EnvironmentVariable, stubs);
            await app.StopAsync();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>Only what VersionRepository uses: text over the redirect handler.</summary>
    private sealed class HttpDownloader : IDownloader
    {
        /// <summary>
        /// Built by the fixture so that every request goes through the redirect handler, like the
        /// program's own clients.
        /// </summary>
        private readonly HttpClient _http = StubFixture.CreateClient();
        public bool OfficialDown { get; init; }
        public DownloadSource Source { get; set; }
        /// <summary>
        /// Only the exact official manifest URL fails, so any fallback URL still reaches the
        /// server.
        /// </summary>
        public Task<string> GetStringAsync(string url, CancellationToken ct = default)
            => OfficialDown && url == VersionRepository.OfficialManifestUrl ? throw new HttpRequestException("unreachable") : _http.GetStringAsync(url, ct);
        /// <summary>
        /// The members VersionRepository is not expected to call throw, so any unexpected use makes
        /// the test fail.
        /// </summary>
        public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> DownloadAsync(string url, string destination, string? sha1 = null, long? size = null,
            IProgress<long>? progress = null, CancellationToken ct = default) => throw new NotSupportedException();
        public string MirrorUrl(string url) => url;
    }
}
