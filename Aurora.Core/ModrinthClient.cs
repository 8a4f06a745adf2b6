/*
 * Wraps the catalogue's v2 HTTP API. SearchAsync and GetProjectAsync turn JSON into
 * ModProjectSummary objects, and GetCompatibleFilesAsync lists filtered version files newest
 * first. InstallAsync first walks the project and its required dependencies through
 * ResolveProjectAsync, which fills a shared visited set and item list; only after that does it
 * download each item in order. Every request goes through GetJsonAsync, which maps HTTP, timeout
 * and JSON failures to LauncherException, and every version object goes through ParseVersion.
 * Downloads use the injected IDownloader when one is given, and otherwise DownloadDirectAsync.
 * The file InstallAsync would pick heads GetCompatibleFilesAsync's list.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aurora.Core;

/// <summary>Modrinth v2 API 客户端：搜索项目、获取文件信息，并解析 / 安装必需依赖（递归去重）。</summary>
public sealed class ModrinthClient : IModrinthClient
{
    public const string ApiBase = "https://api.modrinth.com/v2";
    /// <summary>
    /// Sent as the User-Agent header on every API request and every direct download.
    /// </summary>
    public const string UserAgent = "spaceCL/2.0";

    /// <summary>API 默认共享 HttpClient（30s 超时）。</summary>
    private static readonly HttpClient SharedHttp = CreateHttpClient();
    /// <summary>下载用共享 HttpClient：30 分钟超时，不设 30s 上限。</summary>
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Category names that ParseProject copies into Loaders. The match ignores case, so "Fabric"
    /// and "fabric" both count.
    /// </summary>
    private static readonly HashSet<string> KnownLoaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "fabric", "quilt", "forge", "neoforge", "liteloader", "rift",
    };

    /// <summary>
    /// Used for JSON API calls only. GetJsonAsync reads whole responses through it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only by DownloadDirectAsync for file bodies. An injected HttpClient replaces both this
    /// and _http, so its own timeout then applies to downloads as well.
    /// </summary>
    private readonly HttpClient _downloadHttp;
    /// <summary>
    /// When this is null, InstallAsync falls back to DownloadDirectAsync.
    /// </summary>
    private readonly IDownloader? _downloader;

    public ModrinthClient(IDownloader? downloader = null, HttpClient? httpClient = null)
    {
        _downloader = downloader;
        _http = httpClient ?? SharedHttp;
        _downloadHttp = httpClient ?? DownloadHttp;
    }

    private static HttpClient CreateHttpClient() => new() { Timeout = TimeSpan.FromSeconds(30) };

    // ------------------------------------------------------------------
    // 搜索
    // ------------------------------------------------------------------

    /// <summary>
    /// 搜索 Modrinth 项目。<paramref name="projectType"/> 取 mod / shader / resourcepack / datapack / modpack / plugin。
    /// </summary>
    public async Task<ModSearchResult> SearchAsync(
        string query,
        string projectType = "mod",
        string? gameVersion = null,
        string? loader = null,
        int offset = 0,
        int limit = 20,
        string? sort = null,
        CancellationToken ct = default)
    {
        // Out-of-range paging values are corrected rather than rejected. For example, offset -5
        // becomes 0, limit 0 becomes 1 and limit 500 becomes 100.
        offset = Math.Max(0, offset);
        limit = Math.Clamp(limit, 1, 100);

        // Each filter goes into its own single-element array. For version 1.20.1 and loader "
        // Fabric ", the serialized value is
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]].
        var facets = new JsonArray(MakeFacet("project_type:" + MapProjectType(projectType)));
        if (!string.IsNullOrWhiteSpace(gameVersion))
            facets.Add(MakeFacet("versions:" + gameVersion!.Trim()));
        if (!string.IsNullOrWhiteSpace(loader))
            facets.Add(MakeFacet("categories:" + loader!.Trim().ToLowerInvariant()));

        // The query, the facets JSON and the sort index are all escaped with EscapeDataString. The
        // numbers use the invariant culture, so no locale can insert separators into them.
        var url = new StringBuilder(ApiBase)
            .Append("/search?query=").Append(Uri.EscapeDataString(query ?? ""))
            .Append("&facets=").Append(Uri.EscapeDataString(facets.ToJsonString()))
            .Append("&index=").Append(Uri.EscapeDataString(MapSort(sort)))
            .Append("&offset=").Append(offset.ToString(CultureInfo.InvariantCulture))
            .Append("&limit=").Append(limit.ToString(CultureInfo.InvariantCulture))
            .ToString();

        // allowNotFound is false, so a 404 here throws inside GetJsonAsync. A null result can only
        // mean an empty body, and that is reported as an error.
        var node = await GetJsonAsync(url, ct, allowNotFound: false).ConfigureAwait(false)
            ?? throw new LauncherException("Modrinth 搜索返回了空响应。");
        // The response's own offset and limit are read when present, and the clamped request
        // values are passed as the second argument.
        var result = new ModSearchResult
        {
            TotalHits = node.Int("total_hits"),
            Offset = node.Int("offset", offset),
            Limit = node.Int("limit", limit),
        };
        if (node["hits"] is JsonArray hits)
        {
            foreach (var hit in hits)
            {
                // Null array entries are skipped, so one bad hit does not drop the whole page.
                if (hit is not null)
                    result.Hits.Add(ParseProject(hit));
            }
        }
        return result;
    }

    /// <summary>按 slug 或 ID 获取项目信息；未找到时返回 null。</summary>
    public async Task<ModProjectSummary?> GetProjectAsync(string idOrSlug, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(idOrSlug))
            throw new LauncherException("Modrinth 项目 ID 不能为空。");
        // The slug or ID is trimmed before escaping, so "  sodium " and "sodium" request the same
        // path.
        var url = ApiBase + "/project/" + Uri.EscapeDataString(idOrSlug.Trim());
        // allowNotFound is true, so an unknown project comes back as null here instead of
        // throwing.
        var node = await GetJsonAsync(url, ct, allowNotFound: true).ConfigureAwait(false);
        return node is null ? null : ParseProject(node);
    }

    // ------------------------------------------------------------------
    // 版本 / 安装
    // ------------------------------------------------------------------

    /// <summary>拉取项目版本，按 MC 版本 + loader 过滤，返回从新到旧的 <see cref="ModFile"/>（安装时选中的那个排在最前）。</summary>
    public async Task<List<ModFile>> GetCompatibleFilesAsync(
        string projectId,
        string projectType,
        string? gameVersion,
        string? loader,
        CancellationToken ct = default)
    {
        // The filtering happens on the server through query parameters. Only the ordering is
        // applied here, and versions without a usable primary file are already left out.
        var versions = await FetchVersionsAsync(projectId, gameVersion, loader, ct).ConfigureAwait(false);
        // Published falls back to MinValue when the date can't be parsed, so such versions sort to
        // the end. The file InstallAsync would install (PickInstallVersion) leads the list.
        var pick = PickInstallVersion(versions);
        return versions.OrderByDescending(v => v.File == pick).ThenByDescending(v => v.Published).Select(v => v.File).ToList();
    }

    /// <summary>拉取项目版本，解析兼容版本中的主文件 / 依赖。</summary>
    private async Task<List<VersionEntry>> FetchVersionsAsync(
        string projectId,
        string? gameVersion,
        string? loader,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(projectId))
            throw new LauncherException("Modrinth 项目 ID 不能为空。");

        // Collects the optional query parameters. Each filter is a JSON array of one string. For
        // example, " 1.20.1 " becomes game_versions=%5B%221.20.1%22%5D.
        var queryParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(gameVersion))
        {
            var json = JsonSerializer.Serialize(new[] { gameVersion!.Trim() });
            queryParts.Add("game_versions=" + Uri.EscapeDataString(json));
        }
        if (!string.IsNullOrWhiteSpace(loader))
        {
            var json = JsonSerializer.Serialize(new[] { loader!.Trim().ToLowerInvariant() });
            queryParts.Add("loaders=" + Uri.EscapeDataString(json));
        }

        var url = ApiBase + "/project/" + Uri.EscapeDataString(projectId.Trim()) + "/version";
        if (queryParts.Count > 0)
            url += "?" + string.Join("&", queryParts);

        // A null body (an empty response) and a body that is not a JSON array both end up in the
        // same format error.
        var node = await GetJsonAsync(url, ct, allowNotFound: false).ConfigureAwait(false) as JsonArray
            ?? throw new LauncherException("Modrinth 返回的版本列表格式不正确（项目：" + projectId + "）。");
        var versions = new List<VersionEntry>();
        foreach (var item in node)
        {
            // Entries that are not objects are ignored, and ParseVersion returns null for versions
            // it can't use. The list can therefore be shorter than the server's array, or empty.
            if (item is not JsonObject obj)
                continue;
            var version = ParseVersion(obj);
            if (version != null)
                versions.Add(version);
        }
        return versions;
    }

    /// <summary>解析单个 <c>version</c> 对象。</summary>
    private VersionEntry? ParseVersion(JsonNode version)
    {
        // A version with no files gives null, and callers drop it.
        if (version["files"] is not JsonArray jsonFiles || jsonFiles.Count == 0)
            return null;
        // 取 primary 文件，否则取第一个
        JsonObject? primary = null;
        // Picks the file marked primary, or else the first object in the list. For [A, B(primary)]
        // this gives B; when neither file is marked, it gives A.
        foreach (var f in jsonFiles)
        {
            if (f is not JsonObject fo) continue;
            primary ??= fo;  // 保底第一个
            if (fo.Bool("primary")) { primary = fo; break; }
        }
        if (primary is null)
            return null;
        var url = primary.Str("url");
        // An entry without a download URL cannot be installed, so the whole version is skipped.
        if (url.Length == 0)
            return null;
        // hashes may be missing, and then both checksums become null. A blank checksum also
        // becomes null, which turns off the SHA1 check in DownloadDirectAsync.
        var hashes = primary.Obj("hashes");
        var file = new ModFile
        {
            Url = url,
            FileName = SanitizeFileName(primary.Str("filename")),
            Sha1 = NullIfEmpty(hashes?.Str("sha1")),
            Sha512 = NullIfEmpty(hashes?.Str("sha512")),
            Size = primary.Long("size"),
            VersionId = version.Str("id"),
            VersionName = version.Str("version_number", version.Str("name")),
        };
        // Every dependency is recorded, whatever its type. ResolveProjectAsync later keeps only
        // those marked required.
        if (version["dependencies"] is JsonArray deps)
        {
            foreach (var d in deps)
            {
                if (d is not JsonObject dep) continue;
                file.Dependencies.Add(new ModDependency
                {
                    ProjectId = dep.Str("project_id"),
                    VersionId = NullIfEmpty(dep.Str("version_id")),
                    DependencyType = dep.Str("dependency_type"),
                });
            }
        }
        // Two keys are tried for the date, and a missing or bad value becomes MinValue through
        // ParseDate. The version type is given "release" as its second argument.
        var published = ParseDate(version.Str("date_published", version.Str("published")));
        var versionType = version.Str("version_type", "release");
        return new VersionEntry(file, versionType, published);
    }

    /// <summary>安装项目文件（含必需依赖，递归解析，最大深度 2），返回安装的文件名列表。</summary>
    public async Task<List<string>> InstallAsync(
        string projectId,
        string? projectType,
        string targetDirectory,
        string? gameVersion,
        string? loader,
        IProgressReporter? reporter = null,
        CancellationToken ct = default)
    {
        // Both arguments are checked before any network call.
        if (string.IsNullOrWhiteSpace(targetDirectory))
            throw new LauncherException("安装目标目录不能为空。");
        if (string.IsNullOrWhiteSpace(projectId))
            throw new LauncherException("Modrinth 项目 ID 不能为空。");

        // projectType decides only the root item's folder. Dependencies always go to "mods", as
        // set in ResolveProjectAsync.
        var type = NormalizeProjectType(projectType);
        var subdirectory = GetSubdirectory(type);

        // A total of 0 is passed here because the number of files is not known until resolution
        // has finished.
        reporter?.Begin(ProgressStage.Mods, "解析 Modrinth 依赖…", 0, 0);
        reporter?.SetDetail($"正在解析 {projectId} 的兼容版本与必需依赖");
        var items = new List<InstallItem>();
        // The comparer ignores case, so the same project ID in different case is resolved only
        // once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await ResolveProjectAsync(projectId.Trim(), type, gameVersion, loader, 0, subdirectory, visited, items, ct).ConfigureAwait(false);
        if (items.Count == 0)
        {
            var parts = string.IsNullOrWhiteSpace(gameVersion) ? "" : $"（Minecraft {gameVersion}";
            if (!string.IsNullOrWhiteSpace(loader))
                parts += parts.Length > 0 ? $"，{loader}）" : $"（{loader}）";
            else if (parts.Length > 0)
                parts += "）";
            throw new LauncherException($"在 Modrinth 上未找到项目 {projectId} 的兼容文件{parts}。");
        }

        // Sizes are summed to give the progress total, and negative sizes count as 0. For two
        // files of 100 and -1 bytes the total is 100.
        var total = items.Sum(i => Math.Max(0, i.File.Size));
        reporter?.Begin(ProgressStage.Mods, "安装 " + type, total, items.Count);
        var results = new List<string>();
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var directory = Path.Combine(targetDirectory, item.Subdirectory);
            Directory.CreateDirectory(directory);
            var destination = Path.Combine(directory, item.File.FileName);
            // A file is skipped only when the server gave a positive size and the local length
            // matches it exactly. A size of 0 always leads to a new download. The skipped file is
            // not hashed.
            if (File.Exists(destination) && item.File.Size > 0 && new FileInfo(destination).Length == item.File.Size)
            {
                // The same file name can appear twice in items, but the returned list names it
                // only once.
                if (!results.Contains(item.File.FileName))
                    results.Add(item.File.FileName);
                reporter?.SetDetail("已存在，跳过：" + item.File.FileName);
                // A skipped file still advances progress by its size, so the bar reaches the total
                // announced at the start.
                reporter?.Add(item.File.Size);
                reporter?.FileDone();
                continue;
            }
            reporter?.SetDetail("下载：" + item.File.FileName);
            try
            {
                if (_downloader is not null)
                {
                    // The expected SHA1 and size are passed along, so the injected downloader can
                    // do its own checking.
                    await _downloader.DownloadAsync(item.File.Url, destination, item.File.Sha1, item.File.Size, null, ct).ConfigureAwait(false);
                }
                else
                {
                    await DownloadDirectAsync(item.File, destination, ct).ConfigureAwait(false);
                }
            }
            catch (LauncherException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                throw new LauncherException("下载 " + item.File.FileName + " 失败：" + ex.Message, ex);
            }
            if (!results.Contains(item.File.FileName))
                results.Add(item.File.FileName);
            reporter?.Add(item.File.Size);
            reporter?.FileDone();
        }
        reporter?.SetDetail($"完成，共 {results.Count} 个文件");
        return results;
    }

    // ------------------------------------------------------------------
    // 依赖解析
    // ------------------------------------------------------------------

    private async Task ResolveProjectAsync(
        string projectId,
        string projectType,
        string? gameVersion,
        string? loader,
        int depth,
        string subdirectory,
        HashSet<string> visited,
        List<InstallItem> items,
        CancellationToken ct)
    {
        // visited.Add returns false for a project that has already been seen, which stops repeats
        // and cycles. Empty IDs are ignored.
        if (string.IsNullOrWhiteSpace(projectId) || !visited.Add(projectId))
            return;
        var versions = await FetchVersionsAsync(projectId, gameVersion, loader, ct).ConfigureAwait(false);
        // Picks one version per project using PickInstallVersion's release-first rule.
        var file = PickInstallVersion(versions);
        if (file is null)
        {
            // Only the project the user asked for is an error when nothing matches. A dependency
            // with no compatible file is left out without a message.
            if (depth == 0)
                throw new LauncherException(BuildNoFileMessage(projectId, gameVersion, loader));
            return;
        }
        // The item is added before its dependencies, so a project is downloaded before the things
        // it needs.
        items.Add(new InstallItem(file, subdirectory));
        // The root is depth 0, its dependencies are depth 1, and their dependencies are depth 2.
        // Depth-2 items are installed, but their own dependencies are not followed.
        if (depth >= 2)
            return;
        foreach (var dep in file.Dependencies)
        {
            if (!string.Equals(dep.DependencyType, "required", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.IsNullOrWhiteSpace(dep.ProjectId))
                continue;
            // A dependency pinned to a version ID is fetched directly, without the version and
            // loader filters. Its project is added to visited, so no other version of it is
            // installed beside it, and its own dependencies are not followed.
            if (!string.IsNullOrWhiteSpace(dep.VersionId))
            {
                if (!visited.Add(dep.ProjectId))
                    continue;
                var dependencyFile = await GetVersionFileAsync(dep.VersionId!, ct).ConfigureAwait(false);
                // A missing version (404) or one with an empty file name is dropped without an
                // error.
                if (dependencyFile is not null && dependencyFile.FileName.Length > 0)
                    items.Add(new InstallItem(dependencyFile, "mods"));
                continue;
            }
            // Unpinned dependencies are resolved as mods with the same game version and loader as
            // the root.
            await ResolveProjectAsync(dep.ProjectId, "mod", gameVersion, loader, depth + 1, "mods", visited, items, ct).ConfigureAwait(false);
        }
    }

    /// <summary>按版本 ID 获取文件，404 返回 null。</summary>
    private async Task<ModFile?> GetVersionFileAsync(string versionId, CancellationToken ct)
    {
        var node = await GetJsonAsync(ApiBase + "/version/" + Uri.EscapeDataString(versionId), ct, allowNotFound: true).ConfigureAwait(false);
        // A 404 yields null, and so does a version that ParseVersion rejects.
        return node is null ? null : ParseVersion(node)?.File;
    }

    /// <summary>由 <see cref="FetchVersionsAsync"/> 返回的版本条目。</summary>
    private sealed record VersionEntry(ModFile File, string VersionType, DateTimeOffset Published);
    /// <summary>
    /// Pairs a chosen file with the folder, relative to the install target, that it goes into.
    /// </summary>
    private sealed record InstallItem(ModFile File, string Subdirectory);

    private static ModFile? PickInstallVersion(List<VersionEntry> versions)
    {
        // Prefers the newest version whose type is release. If there are none, the newest of any
        // type is used. For example, an older release and a newer beta give the release.
        if (versions.Count == 0) return null;
        // 优先 release，否则取最新
        var release = versions.Where(v => string.Equals(v.VersionType, "release", StringComparison.OrdinalIgnoreCase)).OrderByDescending(v => v.Published).FirstOrDefault();
        return (release ?? versions.OrderByDescending(v => v.Published).First()).File;
    }

    private static string BuildNoFileMessage(string projectId, string? gameVersion, string? loader)
    {
        // Builds the bracketed suffix from whichever filters were given, joined with " / ". It is
        // empty when neither was given.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(gameVersion))
            parts.Add("Minecraft " + gameVersion);
        if (!string.IsNullOrWhiteSpace(loader))
            parts.Add(loader!);
        var suffix = parts.Count > 0 ? "（" + string.Join(" / ", parts) + "）" : "";
        return $"未找到项目 {projectId} 的兼容文件{suffix}。";
    }

    // ------------------------------------------------------------------
    // 下载 / 校验
    // ------------------------------------------------------------------

    /// <summary>使用托管 HttpClient 下载文件并校验 SHA1，先写入 .part 再替换目标。</summary>
    private async Task DownloadDirectAsync(ModFile file, string destination, CancellationToken ct)
    {
        // The download is written to a ".part" file beside the target, so the target is replaced
        // only once the whole body has arrived and passed the check.
        var temp = destination + ".part";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            // ResponseHeadersRead lets the body be streamed to disk without buffering it in memory
            // first.
            using var response = await _downloadHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new LauncherException($"下载失败（HTTP {(int)response.StatusCode}）：{file.Url}");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
            }
            // The hash is checked only when one is known. Without one, any body that downloads
            // successfully is accepted.
            if (!string.IsNullOrWhiteSpace(file.Sha1))
            {
                var actual = await ComputeSha1Async(temp, ct).ConfigureAwait(false);
                if (!string.Equals(actual, file.Sha1, StringComparison.OrdinalIgnoreCase))
                {
                    // A file with the wrong hash is deleted here, because LauncherException is
                    // rethrown below without any cleanup.
                    TryDelete(temp);
                    throw new LauncherException("SHA1 校验失败：" + file.FileName);
                }
            }
            // The overwrite flag lets a partial or wrong-sized file left from earlier be replaced.
            File.Move(temp, destination, true);
        }
        catch (LauncherException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException ex)
        {
            // Network failures remove the partial file and are wrapped with the file name.
            TryDelete(temp);
            throw new LauncherException("下载 " + file.FileName + " 失败：" + ex.Message, ex);
        }
        catch
        {
            // Any other unexpected error also removes the partial file, and the original exception
            // is rethrown.
            TryDelete(temp);
            throw;
        }
    }

    // ------------------------------------------------------------------
    // HTTP / 解析
    // ------------------------------------------------------------------

    /// <summary>执行 GET 请求。<paramref name="allowNotFound"/> 为 true 时 404 返回 null。</summary>
    private async Task<JsonNode?> GetJsonAsync(string url, CancellationToken ct, bool allowNotFound)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(UserAgent);
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            // The 404 check comes before the body is read, so a not-found response with
            // allowNotFound set never reaches the error path.
            if (response.StatusCode == HttpStatusCode.NotFound && allowNotFound)
                return null;
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Error bodies are made shorter and readable by TryReadError before they go into
                // the message.
                var detail = TryReadError(text);
                throw new LauncherException($"Modrinth 请求失败（HTTP {(int)response.StatusCode}）：{detail}");
            }
            // An empty successful body gives null, and each caller decides whether that is an
            // error.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException ex)
            {
                throw new LauncherException("Modrinth 返回了无法解析的 JSON 数据。", ex);
            }
        }
        catch (LauncherException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new LauncherException("连接 Modrinth 超时（30 秒），请检查网络或代理设置。");
        }
        catch (HttpRequestException ex)
        {
            throw new LauncherException("连接 Modrinth 失败：" + ex.Message + "。请检查网络或代理设置。", ex);
        }
    }

    /// <summary>从 Modrinth 返回的 JSON 中提取可读错误信息，解析失败则回退为原始响应前 200 字符。</summary>
    private static string TryReadError(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "无响应内容";
        try
        {
            // Tries description, then error, then message. Each one is passed as the second
            // argument of the key before it.
            var node = JsonNode.Parse(text);
            var description = node.Str("description", node.Str("error", node.Str("message")));
            if (description.Length > 0)
                return description;
        }
        catch (JsonException) { }
        // A body that is not JSON, or JSON without any of those keys, is cut to its first 200
        // characters.
        return text.Length > 200 ? text[..200] : text;
    }

    /// <summary>解析搜索结果中单条项目。</summary>
    private static ModProjectSummary ParseProject(JsonNode node)
    {
        // Missing or non-array fields give empty lists, never null.
        var categories = ReadStringArray(node["categories"]);
        var versions = ReadStringArray(node["versions"]);
        // Loaders are a subset of the categories. For ["fabric", "optimization"], Loaders is
        // ["fabric"].
        var loaders = categories.Where(c => KnownLoaders.Contains(c)).ToList();
        var projectType = NormalizeProjectType(node.Str("project_type", "mod"));
        return new ModProjectSummary
        {
            Id = node.Str("project_id", node.Str("id")),
            Slug = node.Str("slug"),
            Title = node.Str("title"),
            Description = node.Str("description"),
            IconUrl = node.Str("icon_url"),
            ProjectType = projectType,
            Downloads = node.Long("downloads"),
            Followers = node.Int("followers", node.Int("follows")),
            Author = node.Str("author"),
            Categories = categories,
            GameVersions = versions,
            Loaders = loaders,
        };
    }

    private static List<string> ReadStringArray(JsonNode? node)
    {
        var list = new List<string>();
        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                if (item is null)
                    continue;
                try
                {
                    // GetValue<string> throws for numbers, objects and other non-string values.
                    // Those elements, and blank strings, are skipped.
                    var value = item.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(value))
                        list.Add(value);
                }
                catch (InvalidOperationException) { }
                catch (FormatException) { }
            }
        }
        return list;
    }

    /// <summary>
    /// Wraps one string in its own JSON array, which gives a single facet group.
    /// </summary>
    private static JsonArray MakeFacet(string value)
    {
        return new JsonArray(JsonValue.Create(value));
    }

    private static string MapProjectType(string? projectType)
    {
        // The value is normalized first, so aliases like "shaders" reach the API as "shader".
        return NormalizeProjectType(projectType) switch
        {
            "modpack" => "modpack",
            "resourcepack" => "resourcepack",
            "shader" => "shader",
            "datapack" => "datapack",
            "plugin" => "plugin",
            _ => "mod",
        };
    }

    /// <summary>将各种输入值（英文复数、中文别名等）归一化为 Modrinth 标准项目类型。</summary>
    private static string NormalizeProjectType(string? projectType)
    {
        // Trims the input and ignores case, so " Shaders " becomes "shader". Null and unknown
        // values fall back to "mod". The Chinese aliases listed are accepted as well.
        return (projectType ?? "mod").Trim().ToLowerInvariant() switch
        {
            "modpack" or "modpacks" or "整合包" => "modpack",
            "resourcepack" or "resourcepacks" or "材质包" => "resourcepack",
            "shader" or "shaders" or "shaderpack" or "光影" => "shader",
            "datapack" or "datapacks" => "datapack",
            "plugin" or "plugins" => "plugin",
            _ => "mod",
        };
    }

    /// <summary>
    /// Maps a project type to a folder under the install target. For example, a shader goes to
    /// "shaderpacks", and anything not listed goes to "mods".
    /// </summary>
    public static string GetSubdirectory(string? projectType)
    {
        return NormalizeProjectType(projectType) switch
        {
            "resourcepack" => "resourcepacks",
            "shader" => "shaderpacks",
            "modpack" => "modpacks",
            "datapack" => "datapacks",
            "plugin" => "plugins",
            _ => "mods",
        };
    }

    /// <summary>
    /// Accepts several spellings for each sort order. For example, "popularity" becomes "downloads"
    /// and "new" becomes "newest". Null or unknown values give "relevance".
    /// </summary>
    private static string MapSort(string? sort)
    {
        return (sort ?? "").Trim().ToLowerInvariant() switch
        {
            "downloads" or "popularity" => "downloads",
            "followers" or "follows" => "follows",
            "newest" or "new" => "newest",
            "updated" => "updated",
            _ => "relevance",
        };
    }

    private static DateTimeOffset ParseDate(string? text)
    {
        // AssumeUniversal treats text without an offset as UTC. MinValue on failure makes such a
        // version the oldest when sorting.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var result)
            ? result
            : DateTimeOffset.MinValue;
    }

    private static string SanitizeFileName(string? name)
    {
        // Backslashes become slashes before GetFileName, so "a/b\\c.jar" becomes "c.jar" on every
        // platform.
        var safe = Path.GetFileName((name ?? "").Replace('\\', '/'));
        // Any characters that are invalid on the current platform are replaced with underscores.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            safe = safe.Replace(invalid, '_');
        return safe.Trim();
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static async Task<string> ComputeSha1Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // The hex output is lowercased. The comparison in DownloadDirectAsync also ignores case.
        return Convert.ToHexString(await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    /// <summary>
    /// Cleanup failures are swallowed so they never replace the exception that is already being
    /// thrown. A null path is a no-op because File.Exists returns false for it.
    /// </summary>
    private static void TryDelete(string? path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
