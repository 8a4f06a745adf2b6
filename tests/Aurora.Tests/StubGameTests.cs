using Aurora.Core;

namespace Aurora.Tests;

/// <summary>The version list and the Java download, through the library, against the stand-in.</summary>
[Collection("Stubs")]
public class StubGameTests
{
    public StubGameTests(StubFixture _) { }

    [Fact]
    public async Task VersionRepositoryReadsManifestAndVersionJson()
    {
        var repo = new VersionRepository(new HttpDownloader(), Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N")));
        var manifest = await repo.GetManifestAsync(forceRefresh: true);
        Assert.Equal("1.20.4", manifest.LatestRelease);
        Assert.Equal(new[] { "snapshot", "release", "release", "release", "old_beta" }, manifest.Versions.Select(v => v.Type));
        Assert.Equal(8, VersionRepository.RequiredJavaMajor(await repo.GetVersionJsonAsync("1.12.2")));
    }

    [Fact]
    public async Task JavaServiceInstallsARuntimeThatRuns()
    {
        var root = Path.Combine(Path.GetTempPath(), "aurora-test-" + Guid.NewGuid().ToString("N"));
        var runtime = await new JavaService().EnsureAsync(17, root);
        Assert.StartsWith(root, runtime.Path);
        Assert.Equal(17, JavaService.Probe(runtime.Path)?.Major);
        Directory.Delete(root, true);
    }

    /// <summary>Only what VersionRepository uses: text over the redirect handler.</summary>
    private sealed class HttpDownloader : IDownloader
    {
        private readonly HttpClient _http = StubFixture.CreateClient();
        public DownloadSource Source { get; set; }
        public Task<string> GetStringAsync(string url, CancellationToken ct = default) => _http.GetStringAsync(url, ct);
        public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> DownloadAsync(string url, string destination, string? sha1 = null, long? size = null,
            IProgress<long>? progress = null, CancellationToken ct = default) => throw new NotSupportedException();
        public string MirrorUrl(string url) => url;
    }
}
