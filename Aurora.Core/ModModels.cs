/*
 * Shapes Modrinth search hits, the files of a project version and their dependencies, plus the
 * options for installing a .mrpack. A ModSearchResult holds one page of hits together with its
 * paging numbers, and each ModFile carries its own dependency list.
 */
namespace Aurora.Core;

/// <summary>Modrinth 搜索结果里的一项。</summary>
public sealed class ModProjectSummary
{
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconUrl { get; set; } = "";
    public long Downloads { get; set; }
    public int Followers { get; set; }
    public string ProjectType { get; set; } = "mod";   // mod / modpack / resourcepack / shader
    public string Author { get; set; } = "";
    public List<string> Categories { get; set; } = new();
    public List<string> GameVersions { get; set; } = new();
    public List<string> Loaders { get; set; } = new();
}

public sealed class ModSearchResult
{
    public List<ModProjectSummary> Hits { get; set; } = new();
    /// <summary>
    /// Kept separate from Hits, so it can be larger than one page; Offset and Limit describe the
    /// page that Hits holds.
    /// </summary>
    public int TotalHits { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>某个版本里的一个文件。</summary>
public sealed class ModFile
{
    public string VersionId { get; set; } = "";
    public string VersionName { get; set; } = "";
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    /// <summary>
    /// Both hashes are nullable, so either one may be absent for a file.
    /// </summary>
    public string? Sha1 { get; set; }
    public string? Sha512 { get; set; }
    public long Size { get; set; }
    public List<ModDependency> Dependencies { get; set; } = new();
}

/// <summary>Modrinth 版本里的一条依赖。</summary>
public sealed class ModDependency
{
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Null when the dependency gives no specific version.
    /// </summary>
    public string? VersionId { get; set; }
    public string DependencyType { get; set; } = "";   // required / optional / incompatible / embedded
}

/// <summary>.mrpack 安装参数。</summary>
public sealed class ModpackInstallOptions
{
    public string GameDirectory { get; set; } = "";
    public string InstanceName { get; set; } = "";
    /// <summary>
    /// Defaults to true, unlike LaunchOptions.IsolateGameDirectory, which defaults to false.
    /// </summary>
    public bool Isolate { get; set; } = true;
}
