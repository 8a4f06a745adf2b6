using Aurora.Core;

namespace Aurora.Tests;

[Collection("Stubs")]
public class ModrinthSearchTests
{
    public ModrinthSearchTests(StubFixture _) { }

    /// <summary>
    /// The loader " Fabric " must be trimmed and lowercased before matching. An empty expected
    /// string means no hits. A null version or loader leaves that filter off.
    /// </summary>
    [Theory]
    [InlineData("map", "mod", "1.20.1", " Fabric ", "tiny-map")]
    [InlineData("", "mod", "1.20.4", "neoforge", "aurora-lib,crate-storage")]
    [InlineData("render", "mod", "1.20.1", "forge", "")]
    [InlineData("", "shaders", null, null, "glow-shaders")]
    public async Task SearchNarrowsByQueryTypeVersionAndLoader(string query, string type, string? game, string? loader, string expected)
    {
        var result = await new ModrinthClient(null, StubFixture.CreateClient()).SearchAsync(query, type, game, loader);

        Assert.Equal(expected, string.Join(",", result.Hits.Select(h => h.Slug)));
        // Without paging arguments, the hit count equals the reported total.
        Assert.Equal(result.Hits.Count, result.TotalHits);
        Assert.All(result.Hits, h => Assert.True(game is null || h.GameVersions.Contains(game)));
        Assert.All(result.Hits, h => Assert.True(loader is null || h.Loaders.Contains(loader.Trim().ToLowerInvariant())));
    }

    [Fact]
    public async Task SearchPagesThroughTheTotal()
    {
        // With offset 1 and limit 2 over four matching projects, the second and third by
        // popularity are returned.
        var result = await new ModrinthClient(null, StubFixture.CreateClient()).SearchAsync("", "mod", offset: 1, limit: 2, sort: "popularity");

        Assert.Equal((4, 1, 2), (result.TotalHits, result.Offset, result.Limit));
        Assert.Equal(new[] { "tiny-map", "aurora-lib" }, result.Hits.Select(h => h.Slug));
    }

    [Fact]
    public async Task FirstCompatibleFileIsTheOneInstalled()
    {
        var client = new ModrinthClient(null, StubFixture.CreateClient());
        var files = await client.GetCompatibleFilesAsync("swift-render", "mod", "1.20.1", "fabric");
        var installed = await client.InstallAsync("swift-render", "mod", Directory.CreateTempSubdirectory("aurora-mod-").FullName, "1.20.1", "fabric");

        // Compatible files come back in this order, and InstallAsync installs only the first,
        // 0.5.0.
        Assert.Equal(new[] { "swift-render-0.5.0.jar", "swift-render-0.5.1-beta.jar" }, files.Select(f => f.FileName));
        Assert.Equal(files[0].FileName, Assert.Single(installed));
    }

    [Fact]
    public async Task PinnedDependencyIsTheOnlyVersionOfItsProjectInstalled()
    {
        // tiny-map 2.1.0 pins aurora-lib 1.1.0 and needs swift-render, which needs aurora-lib unpinned (newest: 1.2.0).
        var installed = await new ModrinthClient(null, StubFixture.CreateClient())
            .InstallAsync("tiny-map", "mod", Directory.CreateTempSubdirectory("aurora-mod-").FullName, "1.20.4", "fabric");

        // The expected list is in install order: the requested project, then its pinned aurora-lib
        // 1.1.0, then swift-render. No aurora-lib 1.2.0 jar is added.
        Assert.Equal(new[] { "tiny-map-2.1.0.jar", "aurora-lib-1.1.0.jar", "swift-render-0.5.3.jar" }, installed);
    }
}
