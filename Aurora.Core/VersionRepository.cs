/*
 * Resolves launcher version metadata. The remote version list and each version's JSON come from an
 * official URL, then from a mirror or the on-disk cache when that fails. Both are held in memory
 * caches, and callers only ever receive deep clones. Installed versions are read from the game
 * directory's versions folder, where ResolveAsync follows inheritsFrom links up to the root and
 * merges each child's JSON over its parent. The merged object then feeds the static helpers, which
 * filter libraries and arguments through the Windows rule evaluator, pick the Java major version
 * and list asset objects.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Aurora.Core;

public sealed class VersionRepository
{
    public const string OfficialManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    public const string MirrorManifestUrl = "https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// One freshness window shared by the in-memory manifest and the disk copy, whose age is taken
    /// from the file's last write time.
    /// </summary>
    public static readonly TimeSpan ManifestCacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Counts every JSON in the chain including the requested one, so eight files is the longest
    /// inheritance path ResolveAsync reads before giving up.
    /// </summary>
    private const int MaxInheritDepth = 8;
    /// <summary>
    /// Finds dotted numbers with two or three parts inside a version id; DeriveBaseVersion scans
    /// every match, e.g. '1.20.1' and '47.1.0' in '1.20.1-forge-47.1.0'.
    /// </summary>
    private static readonly Regex VersionNumberRegex = new(@"\d+\.\d+(?:\.\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the minor and optional patch of an old-style '1.x' number when it starts the string
    /// or follows a non-digit, so '1.20.4' gives 20 and 4, while the '1' inside '21.1' is not
    /// taken.
    /// </summary>
    private static readonly Regex LegacyGameVersionRegex = new(@"(?:^|[^\d])1\.(\d+)(?:\.(\d+))?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Bounds the regexes built at call time, including OS-version patterns that come straight from
    /// version JSON.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
    private const string DefaultLibrariesBaseUrl = "https://libraries.minecraft.net/";

    private readonly IDownloader _downloader;
    private readonly string _cacheDirectory;
    private readonly string _manifestCachePath;
    /// <summary>
    /// Serializes GetManifestAsync so writes to _manifest and the disk cache never interleave; a
    /// caller that waits behind a fetch normally gets its result from memory.
    /// </summary>
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private readonly object _jsonCacheGate = new();
    /// <summary>
    /// Keyed by version id ignoring case; values are private copies that are cloned again on every
    /// read, so callers cannot alter them.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _versionJsonCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read and written only while _manifestGate is held; the MinValue timestamp makes the first
    /// TTL check fail.
    /// </summary>
    private VersionManifest? _manifest;
    private DateTimeOffset _manifestFetchedAt = DateTimeOffset.MinValue;

    public VersionRepository(IDownloader downloader, string cacheDirectory)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        if (string.IsNullOrWhiteSpace(cacheDirectory))
        {
            throw new ArgumentException("缓存目录不能为空。", nameof(cacheDirectory));
        }

        // The directory is created eagerly; the manifest write path ensures it again in case it
        // was removed meanwhile.
        _cacheDirectory = FileUtil.NormalizePath(cacheDirectory);
        _manifestCachePath = Path.Combine(_cacheDirectory, "version_manifest_v2.json");
        FileUtil.EnsureDirectory(_cacheDirectory);
    }

    public string CacheDirectory => _cacheDirectory;

    /// <summary>
    /// Optional sink; every message goes through LogMessage, which adds a class prefix, and nothing
    /// is logged when it is null.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Tries, in order, the in-memory manifest, the disk copy if younger than the TTL, then a
    /// download from the official address and then the mirror. forceRefresh skips both fresh
    /// checks but still loads the disk copy so it can serve as a fallback. Example with the
    /// 5-minute TTL: a disk file written 3 minutes ago is returned without a request, while one
    /// written 10 minutes ago is kept only as staleCache.
    /// </summary>
    public async Task<VersionManifest> GetManifestAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        await _manifestGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.Now;
            VersionManifest? staleCache;
            if (!forceRefresh)
            {
                if (_manifest != null && now - _manifestFetchedAt < ManifestCacheTtl)
                {
                    return _manifest;
                }

                staleCache = TryLoadManifestCache(out var cachedAt);
                if (staleCache != null && now - cachedAt < ManifestCacheTtl)
                {
                    _manifest = staleCache;
                    // Stamping with now rather than cachedAt restarts the in-memory window, so a
                    // disk copy close to expiry is reused for a full TTL more.
                    _manifestFetchedAt = now;
                    return staleCache;
                }
            }
            else
            {
                staleCache = TryLoadManifestCache(out _);
            }

            try
            {
                string json;
                try
                {
                    json = await _downloader.GetStringAsync(OfficialManifestUrl, ct).ConfigureAwait(false);
                }
                catch (Exception officialError) when (officialError is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // 官方失败，尝试镜像；镜像也失败时由下面的 catch 回退到本地缓存。
                    LogMessage("从官方获取版本清单失败，尝试镜像：" + officialError.Message);
                    json = await _downloader.GetStringAsync(MirrorManifestUrl, ct).ConfigureAwait(false);
                }

                var parsed = ParseManifest(json);
                // Thrown here so it falls into the catch below, letting a stale copy win over an
                // empty list.
                if (parsed.Versions.Count == 0)
                {
                    throw new LauncherException("官方返回的版本清单为空。");
                }

                FileUtil.EnsureDirectory(_cacheDirectory);
                // The raw downloaded text is stored, not the parsed model, so TryLoadManifestCache
                // reparses it the same way on a later run.
                FileUtil.WriteAllTextAtomic(_manifestCachePath, json);
                _manifest = parsed;
                _manifestFetchedAt = now;
                return parsed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (staleCache != null)
                {
                    LogMessage("获取版本清单失败，回退本地缓存（可能已过期）：" + ex.Message);
                    _manifest = staleCache;
                    // The fallback is stamped as fresh, so for the next TTL period callers get it
                    // without a new download attempt.
                    _manifestFetchedAt = now;
                    return staleCache;
                }

                throw new LauncherException("获取 Minecraft 版本清单失败，且本地没有可用缓存。请检查网络连接或切换下载源后重试。", ex);
            }
        }
        finally
        {
            _manifestGate.Release();
        }
    }

    /// <summary>
    /// Looks the id up in the manifest ignoring case and returns the first match; ids that exist
    /// only locally always throw here.
    /// </summary>
    public async Task<VersionManifestEntry> GetEntryAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new LauncherException("版本 ID 不能为空。");
        }

        var manifest = await GetManifestAsync(ct: ct).ConfigureAwait(false);
        var entry = manifest.Versions.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            throw new LauncherException($"官方版本清单中找不到版本“{id}”。如果它是自定义版本或整合包实例，请直接从本地 versions 目录读取，而不是查询官方元数据。");
        }

        return entry;
    }

    /// <summary>
    /// Order is memory cache, then the manifest entry's URL, then the mirror, then the on-disk
    /// copy; every path returns a deep clone. Because the manifest entry is looked up first, an id
    /// missing from the manifest throws before any disk copy is consulted.
    /// </summary>
    public async Task<JsonObject> GetVersionJsonAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new LauncherException("版本 ID 不能为空。");
        }

        // The lock covers only the dictionary lookup and cannot span the awaits below, so two
        // callers missing the cache at once may both download, and the later SaveVersionCache
        // overwrites the earlier entry.
        lock (_jsonCacheGate)
        {
            if (_versionJsonCache.TryGetValue(id, out var cached))
            {
                return (JsonObject)cached.DeepClone();
            }
        }

        var entry = await GetEntryAsync(id, ct).ConfigureAwait(false);
        // Disk copy shared by the official and mirror paths; SaveVersionCache writes it, and it is
        // read only when both downloads fail.
        var cachePath = Path.Combine(_cacheDirectory, "versions", id + ".json");

        // 先从官方拉取。
        try
        {
            var json = await _downloader.GetStringAsync(entry.Url, ct).ConfigureAwait(false);
            var node = JsonUtil.ParseObject(json) ?? throw new LauncherException($"版本 {id} 的 JSON 内容为空。");
            // Saving before returning means a later failure of both sources can still be answered
            // from disk.
            SaveVersionCache(id, cachePath, node);
            return (JsonObject)node.DeepClone();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception officialError)
        {
            LogMessage($"从官方获取版本 {id} 的 JSON 失败：{officialError.Message}");

            // 官方失败，尝试镜像。
            try
            {
                // The id is escaped because it becomes a path segment of the mirror URL.
                var mirrorUrl = "https://bmclapi2.bangbang93.com/version/"
                                + Uri.EscapeDataString(id)
                                + "/json";
                var json = await _downloader.GetStringAsync(mirrorUrl, ct).ConfigureAwait(false);
                var node = JsonUtil.ParseObject(json) ?? throw new LauncherException($"镜像返回版本 {id} 的 JSON 内容为空。");
                SaveVersionCache(id, cachePath, node);
                return (JsonObject)node.DeepClone();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception mirrorError)
            {
                LogMessage($"从镜像获取版本 {id} 的 JSON 失败：{mirrorError.Message}");

                // 官方和镜像都失败，回退到本地缓存。
                var cached = FileUtil.ReadJsonNode(cachePath, null) as JsonObject;
                if (cached != null)
                {
                    LogMessage($"版本 {id} 的 JSON 使用本地缓存（可能已过期）。");
                    lock (_jsonCacheGate)
                    {
                        // Stored without cloning because this instance is local to this call and
                        // only clones leave the method.
                        _versionJsonCache[id] = cached;
                    }

                    return (JsonObject)cached.DeepClone();
                }

                // Both messages go into the text and both exceptions into an AggregateException,
                // so neither cause is lost.
                throw new LauncherException($"获取版本“{id}”的元数据失败：官方与镜像均不可用。\n官方：{officialError.Message}\n镜像：{mirrorError.Message}", new AggregateException(officialError, mirrorError));
            }
        }
    }

    /// <summary>
    /// Walks inheritsFrom from the requested id upward, reading each local JSON, then folds the
    /// chain from the root down so nearer versions override farther ones. Example: a loader id
    /// inheriting '1.20.1' gives chain [loader, 1.20.1]; merged starts as a clone of 1.20.1's JSON,
    /// and the loader's JSON is merged on top. Underscore-prefixed keys are added afterwards for
    /// the other helpers.
    /// </summary>
    public async Task<JsonObject> ResolveAsync(string versionId, string gameDir, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(versionId))
        {
            throw new LauncherException("版本 ID 不能为空。");
        }

        var gameRoot = FileUtil.NormalizePath(gameDir);
        var chain = new List<(string Id, JsonObject Json)>();
        string? currentId = versionId;
        while (currentId != null)
        {
            // Checked before reading, so a ninth file is never opened; a chain of nine distinct
            // ids is reported as too deep.
            if (chain.Count >= MaxInheritDepth)
            {
                throw new LauncherException($"版本“{versionId}”的 inheritsFrom 继承层数超过 {MaxInheritDepth} 层，已停止解析（可能是循环引用或配置损坏）。");
            }

            ct.ThrowIfCancellationRequested();
            var path = GetVersionJsonPath(gameRoot, currentId);
            if (!File.Exists(path))
            {
                throw new LauncherException(
                    chain.Count == 0
                        ? $"找不到版本“{versionId}”的配置文件：{path}。请先在启动器中安装该版本。"
                        : $"版本“{versionId}”继承的父版本“{currentId}”缺少配置文件：{path}。请重新安装该加载器版本。");
            }

            string json;
            try
            {
                json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new LauncherException("读取版本配置文件失败：" + path + "\n" + ex.Message, ex);
            }

            var node = JsonUtil.ParseObject(json) ?? throw new LauncherException("版本配置文件内容为空：" + path);
            chain.Add((currentId, node));
            var inherits = JsonUtil.GetStr(node, "inheritsFrom", "");
            // An empty or missing inheritsFrom ends the walk at the root.
            currentId = inherits.Length == 0 ? null : inherits;
            // Ids compare ignoring case, so 'A' inheriting 'a' counts as a cycle. Example: chain
            // [x, y] with y inheriting 'X' reports 'x -> y -> X'.
            if (currentId != null && chain.Any(entry => string.Equals(entry.Id, currentId, StringComparison.OrdinalIgnoreCase)))
            {
                var cycle = string.Join(" -> ", chain.Select(entry => entry.Id));
                throw new LauncherException("版本继承关系出现循环：" + cycle + " -> " + currentId);
            }
        }

        // chain[^1] is the root with no parent; walking index down to 0 applies each child over
        // the accumulated result.
        var merged = (JsonObject)chain[^1].Json.DeepClone();
        for (var index = chain.Count - 2; index >= 0; index--)
        {
            merged = MergeVersionJson(merged, chain[index].Json);
        }

        // Because child keys overwrite parent keys in MergeVersionJson, this is the requested
        // version's own inheritsFrom, its direct parent, not necessarily the chain's root.
        var baseVersion = JsonUtil.GetStr(merged, "inheritsFrom", "");
        if (baseVersion.Length == 0)
        {
            baseVersion = JsonUtil.GetStr(chain[0].Json, "inheritsFrom", "");
        }

        if (baseVersion.Length == 0)
        {
            // Only a version with no parent reaches this, so the id itself is scanned, e.g.
            // '1.20.1-custom' gives '1.20.1'.
            baseVersion = DeriveBaseVersion(versionId);
        }

        merged["_id"] = versionId;
        // Falls back to the id when no number could be derived, so _baseVersion is never empty.
        merged["_baseVersion"] = baseVersion.Length > 0 ? baseVersion : versionId;
        merged["_loader"] = DetectLoader(versionId, merged);
        // Empty string, not null, when no jar exists anywhere in the chain.
        merged["_clientJar"] = FindClientJar(gameRoot, chain) ?? "";
        return merged;
    }

    /// <summary>
    /// Treats each subdirectory of versions as one version and returns them newest first by their
    /// JSON's last write time; directories without a usable JSON are skipped rather than failing
    /// the scan.
    /// </summary>
    public List<InstalledVersion> ScanInstalled(string gameDir)
    {
        var list = new List<(InstalledVersion Version, DateTime Modified)>();
        if (string.IsNullOrWhiteSpace(gameDir))
        {
            return new List<InstalledVersion>();
        }

        var versionsRoot = Path.Combine(FileUtil.NormalizePath(gameDir), "versions");
        if (!Directory.Exists(versionsRoot))
        {
            return new List<InstalledVersion>();
        }

        foreach (var dir in Directory.EnumerateDirectories(versionsRoot))
        {
            // The directory name is the id even when the JSON found below has another name.
            var id = Path.GetFileName(dir);
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            var jsonPath = Path.Combine(dir, id + ".json");
            if (!File.Exists(jsonPath))
            {
                // 某些版本目录里的主 JSON 可能并不是“目录名.json”。如果目录里只有一个顶层 JSON，就把它当作版本配置。
                var jsonFiles = Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly);
                // Zero or several candidates are ambiguous, so the directory is ignored.
                if (jsonFiles.Length != 1)
                {
                    continue;
                }

                jsonPath = jsonFiles[0];
            }

            if (FileUtil.ReadJsonNode(jsonPath, null) is not JsonObject node)
            {
                LogMessage("跳过损坏的版本配置：" + jsonPath);
                continue;
            }

            var baseVersion = JsonUtil.GetStr(node, "inheritsFrom", "");
            if (baseVersion.Length == 0)
            {
                // Example: 'fabric-loader-0.15.0-1.20.1' without inheritsFrom yields '1.20.1', the
                // last number starting with '1.'.
                baseVersion = DeriveBaseVersion(id);
            }

            var loader = DetectLoader(id, node);
            list.Add((new InstalledVersion
            {
                Id = id,
                BaseVersion = baseVersion.Length > 0 ? baseVersion : id,
                Loader = loader switch { "fabric" => "Fabric", "quilt" => "Quilt", "forge" => "Forge", "neoforge" => "NeoForge", _ => loader },
                LoaderVersion = DetectLoaderVersion(id, loader),
                JsonPath = jsonPath
            }, File.GetLastWriteTimeUtc(jsonPath)));
        }

        // Ties keep directory enumeration order because OrderByDescending is a stable sort.
        return list.OrderByDescending(item => item.Modified).Select(item => item.Version).ToList();
    }

    /// <summary>
    /// Blank inputs return false, but an id that GetVersionJsonPath rejects, such as one containing
    /// a slash, throws instead.
    /// </summary>
    public bool IsInstalled(string gameDir, string id)
    {
        if (string.IsNullOrWhiteSpace(gameDir) || string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        return File.Exists(GetVersionJsonPath(gameDir, id));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the token is checked once, before writing.
    /// </summary>
    public Task SaveLocalVersionAsync(string gameDir, string id, JsonNode json, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(json);
        ct.ThrowIfCancellationRequested();
        var path = GetVersionJsonPath(gameDir, id);
        FileUtil.EnsureFileDirectory(path);
        FileUtil.WriteJsonNode(path, json);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rejecting separators and '..' keeps the result one directory level under versions, e.g.
    /// gameDir/versions/1.20.1/1.20.1.json.
    /// </summary>
    public static string GetVersionJsonPath(string gameDir, string id)
    {
        if (string.IsNullOrWhiteSpace(gameDir))
        {
            throw new LauncherException("游戏目录不能为空。");
        }

        if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(new[] { '/', '\\' }) >= 0 || id.Contains("..", StringComparison.Ordinal))
        {
            throw new LauncherException("版本 ID 非法：" + id);
        }

        return Path.Combine(FileUtil.NormalizePath(gameDir), "versions", id, id + ".json");
    }

    /// <summary>
    /// The last matching rule wins. The starting value depends on whether any allow rule exists:
    /// with one, the default is disallow and an allow must match; with only disallow rules, the
    /// default is allow. Example: [allow, disallow with os name 'osx'] on Windows: the
    /// unconditional allow matches and the disallow's os does not, so the result is true.
    /// </summary>
    public static bool RulesAllow(JsonNode? rules, IReadOnlyDictionary<string, bool>? features = null)
    {
        // A missing, non-array or empty rules value imposes no restriction.
        if (rules is not JsonArray array || array.Count == 0)
        {
            return true;
        }

        var hasAllow = false;
        foreach (var item in array)
        {
            if (item is JsonObject rule
                && string.Equals(JsonUtil.GetStr(rule, "action", ""), "allow", StringComparison.OrdinalIgnoreCase))
            {
                hasAllow = true;
                break;
            }
        }

        var allowed = !hasAllow;
        foreach (var item in array)
        {
            if (item is not JsonObject rule)
            {
                continue;
            }

            var action = JsonUtil.GetStr(rule, "action", "").ToLowerInvariant();
            // Unknown actions and rules whose conditions fail leave the current result unchanged.
            if ((action != "allow" && action != "disallow") || !RuleMatches(rule, features))
            {
                continue;
            }

            allowed = action == "allow";
        }

        return allowed;
    }

    /// <summary>
    /// Produces one artifact per main jar and, with includeNatives, one per Windows native
    /// classifier, after filtering each library through RulesAllow. Paths come from downloads when
    /// present, otherwise from the Maven coordinate. Duplicates by path, ignoring case, keep the
    /// first occurrence.
    /// </summary>
    public static List<LibraryArtifact> CollectLibraries(
        JsonNode? merged,
        bool includeNatives,
        IReadOnlyDictionary<string, bool>? features = null)
    {
        var result = new List<LibraryArtifact>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var libraries = merged?["libraries"] as JsonArray;
        if (libraries == null)
        {
            return result;
        }

        foreach (var item in libraries)
        {
            if (item is not JsonObject library || !RulesAllow(library["rules"], features))
            {
                continue;
            }

            var name = JsonUtil.GetStr(library, "name", "");
            var downloads = JsonUtil.GetObj(library, "downloads");
            var artifact = JsonUtil.GetObj(downloads, "artifact");
            if (artifact != null)
            {
                var path = JsonUtil.GetStr(artifact, "path", "");
                // An artifact block without a path falls back to the path computed from name.
                if (path.Length == 0 && name.Length > 0)
                {
                    path = MavenPath(name);
                }

                if (path.Length > 0)
                {
                    var url = JsonUtil.GetStr(artifact, "url", "");
                    // A missing url is built from the library's own url field, or the default
                    // base, plus the path.
                    if (url.Length == 0 && name.Length > 0)
                    {
                        url = LibraryBaseUrl(library) + path;
                    }

                    AddLibrary(result, seenPaths, new LibraryArtifact(
                        name,
                        NormalizeMavenPath(path),
                        NullIfEmpty(url),
                        NullIfEmpty(JsonUtil.GetStr(artifact, "sha1", "")),
                        NullableSize(JsonUtil.GetLong(artifact, "size", 0)),
                        false));
                }
            }
            else if (downloads == null && name.Length > 0)
            {
                // Libraries with no downloads block at all are described only by name, so hash and
                // size are null.
                var path = MavenPath(name);
                AddLibrary(result, seenPaths, new LibraryArtifact(name, path, LibraryBaseUrl(library) + path, null, null, false));
            }

            // A library with downloads but no artifact adds nothing above and may still add a
            // native below.
            if (!includeNatives)
            {
                continue;
            }

            var natives = JsonUtil.GetObj(library, "natives");
            if (natives == null)
            {
                continue;
            }

            // Only the windows key of natives is read, matching the Windows-only checks in
            // RuleMatches.
            var classifierKey = JsonUtil.GetStr(natives, "windows", "");
            if (classifierKey.Length == 0)
            {
                continue;
            }

            // Example: 'natives-windows-${arch}' becomes 'natives-windows-64'; the architecture is
            // fixed at 64 whatever the running system.
            classifierKey = classifierKey.Replace("${arch}", "64", StringComparison.OrdinalIgnoreCase);
            string? nativePath = null;
            string? nativeUrl = null;
            string? nativeSha1 = null;
            long? nativeSize = null;

            var classifiers = JsonUtil.GetObj(downloads, "classifiers");
            var classifier = JsonUtil.GetObj(classifiers, classifierKey);
            if (classifier != null)
            {
                nativePath = JsonUtil.GetStr(classifier, "path", "");
                nativeUrl = JsonUtil.GetStr(classifier, "url", "");
                nativeSha1 = JsonUtil.GetStr(classifier, "sha1", "");
                nativeSize = NullableSize(JsonUtil.GetLong(classifier, "size", 0));
            }
            else if (downloads == null && name.Length > 0)
            {
                // Without a downloads block, the classifier is appended to the coordinate, e.g.
                // 'g:a:1.0' with 'natives-windows' gives 'g/a/1.0/a-1.0-natives-windows.jar'.
                nativePath = MavenPath(name, classifierKey);
                nativeUrl = LibraryBaseUrl(library) + nativePath;
            }

            // When downloads is present but lacks this classifier, no native entry is added.
            if (string.IsNullOrEmpty(nativePath))
            {
                continue;
            }

            // A classifier with a path but no url gets one built from the base URL, as for the
            // main jar.
            if (string.IsNullOrEmpty(nativeUrl) && name.Length > 0)
            {
                nativeUrl = LibraryBaseUrl(library) + nativePath;
            }

            string? excludeCsv = null;
            var extract = JsonUtil.GetObj(library, "extract");
            // Only non-blank string entries of extract.exclude are kept and joined with commas,
            // e.g. ['META-INF/', 'x'] becomes 'META-INF/,x'.
            if (extract != null && extract.TryGetPropertyValue("exclude", out var exclude) && exclude is JsonArray excludes)
            {
                var names = excludes
                    .Select(item => item is JsonValue value && value.TryGetValue<string>(out var text) ? text : null)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .ToList();
                if (names.Count > 0)
                {
                    excludeCsv = string.Join(",", names);
                }
            }

            // Natives share seenPaths with main jars, so a native whose path equals an earlier
            // artifact's path is dropped.
            AddLibrary(result, seenPaths, new LibraryArtifact(
                name,
                NormalizeMavenPath(nativePath),
                NullIfEmpty(nativeUrl),
                NullIfEmpty(nativeSha1),
                nativeSize,
                true,
                excludeCsv));
        }

        return result;
    }

    /// <summary>
    /// Reads arguments[side] in order, keeping plain strings and the string values of rule objects
    /// that RulesAllow accepts; non-string values are skipped. Only when side 'game' has no array
    /// does it fall back to the single minecraftArguments string, split like a command line.
    /// </summary>
    public static List<string> CollectArguments(JsonNode? merged, string side, IReadOnlyDictionary<string, bool>? features)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(side))
        {
            return result;
        }

        var arguments = JsonUtil.GetObj(merged, "arguments");
        var array = JsonUtil.GetArr(arguments, side);
        if (array != null)
        {
            foreach (var item in array)
            {
                switch (item)
                {
                    case JsonValue plain:
                        if (plain.TryGetValue<string>(out var plainText))
                        {
                            result.Add(plainText);
                        }

                        break;
                    case JsonObject rule:
                        if (!RulesAllow(rule["rules"], features))
                        {
                            break;
                        }

                        if (rule["value"] is JsonValue value && value.TryGetValue<string>(out var text))
                        {
                            result.Add(text);
                        }
                        else if (rule["value"] is JsonArray values)
                        {
                            foreach (var valueItem in values)
                            {
                                if (valueItem is JsonValue typed && typed.TryGetValue<string>(out var typedText))
                                {
                                    result.Add(typedText);
                                }
                            }
                        }

                        break;
                }
            }
        }

        // A present but empty game array still blocks the legacy fallback, since the check is for
        // null.
        if (array == null && string.Equals(side, "game", StringComparison.OrdinalIgnoreCase))
        {
            var legacy = JsonUtil.GetStr(merged, "minecraftArguments", "");
            if (legacy.Length > 0)
            {
                // Example: '--username ${auth_player_name} --demo' splits into three tokens.
                result.AddRange(SplitCommandLine(legacy));
            }
        }

        return result;
    }

    /// <summary>
    /// An explicit javaVersion.majorVersion above zero wins. Otherwise the version is inferred from
    /// _baseVersion set by ResolveAsync, then inheritsFrom, then id, so unresolved JSON works too.
    /// </summary>
    public static int RequiredJavaMajor(JsonNode? merged)
    {
        var major = JsonUtil.GetInt(JsonUtil.GetObj(merged, "javaVersion"), "majorVersion");
        if (major > 0)
        {
            return major;
        }

        var baseVersion = JsonUtil.GetStr(merged, "_baseVersion", "");
        if (baseVersion.Length == 0)
        {
            baseVersion = JsonUtil.GetStr(merged, "inheritsFrom", "");
        }

        if (baseVersion.Length == 0)
        {
            baseVersion = JsonUtil.GetStr(merged, "id", "");
        }

        return InferJavaMajor(baseVersion);
    }

    /// <summary>
    /// Each objects entry becomes (name, hash, size); entries without a hash are skipped, and a
    /// missing size becomes 0.
    /// </summary>
    public static List<AssetObject> CollectAssetObjects(JsonNode? index)
    {
        var result = new List<AssetObject>();
        var objects = JsonUtil.GetObj(index, "objects");
        if (objects == null)
        {
            return result;
        }

        foreach (var pair in objects)
        {
            if (pair.Value is not JsonObject obj)
            {
                continue;
            }

            var hash = JsonUtil.GetStr(obj, "hash", "");
            if (hash.Length == 0)
            {
                continue;
            }

            result.Add(new AssetObject(pair.Key, hash, JsonUtil.GetLong(obj, "size", 0)));
        }

        return result;
    }

    /// <summary>
    /// Maps a coordinate to its repository-relative path, e.g. 'com.example:lib:1.0' gives
    /// 'com/example/lib/1.0/lib-1.0.jar'; invalid coordinates throw from ParseMaven.
    /// </summary>
    public static string MavenPath(string name)
    {
        return BuildMavenPath(ParseMaven(name), null);
    }

    /// <summary>
    /// Matches substrings of the lowercased id, mainClass and type joined together; the first hit
    /// wins. Order matters: 'neoforge' contains 'forge', so it is checked first, and a signature
    /// containing both 'quilt' and 'fabric' counts as quilt. Anything unmatched gets the fixed
    /// default label.
    /// </summary>
    public static string DetectLoader(string id, JsonNode? json = null)
    {
        var mainClass = JsonUtil.GetStr(json, "mainClass", "");
        var signature = $"{id}|{mainClass}|{JsonUtil.GetStr(json, "type", "")}".ToLowerInvariant();
        if (signature.Contains("neoforge", StringComparison.Ordinal) || mainClass.Contains("neoforged", StringComparison.OrdinalIgnoreCase))
        {
            return "neoforge";
        }

        if (signature.Contains("quilt", StringComparison.Ordinal))
        {
            return "quilt";
        }

        if (signature.Contains("fabric", StringComparison.Ordinal))
        {
            return "fabric";
        }

        if (signature.Contains("forge", StringComparison.Ordinal))
        {
            return "forge";
        }

        return "原版";
    }

    /// <summary>
    /// Extracts the loader's own version from the id with one pattern per loader. Example:
    /// 'fabric-loader-0.15.0-1.20.1' captures '0.15.0' because the lazy group stops at the first
    /// '-N.N'; '1.20.1-forge-47.1.0' captures '47.1.0'. Unknown loaders and non-matching ids give
    /// an empty string.
    /// </summary>
    public static string DetectLoaderVersion(string id, string loader)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "";
        }

        var pattern = loader switch
        {
            "fabric" => @"fabric-loader-([0-9][0-9A-Za-z.\-]*?)-\d+\.\d+",
            "quilt" => @"quilt-loader-([0-9][0-9A-Za-z.\-]*?)-\d+\.\d+",
            "forge" => @"(?:^|[-_])forge-([0-9][0-9A-Za-z.\-]*)",
            "neoforge" => @"neoforge-([0-9][0-9A-Za-z.\-]*)",
            _ => ""
        };
        if (pattern.Length == 0)
        {
            return "";
        }

        var match = Regex.Match(id, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
        // Trimming drops a trailing separator that the greedy patterns can pick up, e.g. '47.1.0-'
        // becomes '47.1.0'.
        return match.Success ? match.Groups[1].Value.Trim('-', '.') : "";
    }

    /// <summary>
    /// Prefers the last number starting with '1.', else the first number found, else empty.
    /// Example: '0.15.0-1.20.1' gives '1.20.1'; '24w10a' has no dotted number and gives ''.
    /// </summary>
    public static string DeriveBaseVersion(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return "";
        }

        string? firstVersionLike = null;
        string? vanillaCandidate = null;
        foreach (Match match in VersionNumberRegex.Matches(id))
        {
            firstVersionLike ??= match.Value;
            if (match.Value.StartsWith("1.", StringComparison.Ordinal))
            {
                vanillaCandidate = match.Value;
            }
        }

        return vanillaCandidate ?? firstVersionLike ?? "";
    }

    /// <summary>
    /// Entries lacking id or url are dropped, a missing type defaults to 'release', a blank sha1
    /// becomes null, and an unparseable releaseTime becomes MinValue; a missing versions array
    /// leaves the list empty.
    /// </summary>
    private static VersionManifest ParseManifest(string json)
    {
        var node = JsonUtil.ParseObject(json) ?? throw new LauncherException("版本清单 JSON 内容为空。");
        var latest = JsonUtil.GetObj(node, "latest");
        var manifest = new VersionManifest
        {
            LatestRelease = JsonUtil.GetStr(latest, "release", ""),
            LatestSnapshot = JsonUtil.GetStr(latest, "snapshot", "")
        };

        var versions = JsonUtil.GetArr(node, "versions");
        if (versions != null)
        {
            foreach (var item in versions)
            {
                if (item is not JsonObject version)
                {
                    continue;
                }

                var id = JsonUtil.GetStr(version, "id", "");
                var url = JsonUtil.GetStr(version, "url", "");
                if (id.Length == 0 || url.Length == 0)
                {
                    continue;
                }

                var sha1 = JsonUtil.GetStr(version, "sha1", "");
                manifest.Versions.Add(new VersionManifestEntry
                {
                    Id = id,
                    Type = JsonUtil.GetStr(version, "type", "release"),
                    Url = url,
                    Sha1 = sha1.Length > 0 ? sha1 : null,
                    ReleaseTime = ParseReleaseTime(JsonUtil.GetStr(version, "releaseTime", ""))
                });
            }
        }

        return manifest;
    }

    /// <summary>
    /// Strings without an offset are read as UTC, and all results are shifted to UTC.
    /// </summary>
    private static DateTimeOffset ParseReleaseTime(string text)
    {
        return DateTimeOffset.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Returns null for a missing file, a read or parse failure, or an empty list; cachedAt is set
    /// whenever the file exists, even if parsing then fails.
    /// </summary>
    private VersionManifest? TryLoadManifestCache(out DateTimeOffset cachedAt)
    {
        cachedAt = DateTimeOffset.MinValue;
        if (!File.Exists(_manifestCachePath))
        {
            return null;
        }

        cachedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(_manifestCachePath), TimeSpan.Zero);
        try
        {
            var parsed = ParseManifest(File.ReadAllText(_manifestCachePath));
            return parsed.Versions.Count > 0 ? parsed : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherException)
        {
            LogMessage("读取版本清单缓存失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A failed disk write is logged but does not stop the memory cache update, so the current
    /// process still benefits.
    /// </summary>
    private void SaveVersionCache(string id, string cachePath, JsonObject json)
    {
        try
        {
            FileUtil.EnsureFileDirectory(cachePath);
            FileUtil.WriteJsonNode(cachePath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogMessage($"写入版本 {id} 的 JSON 缓存失败：{ex.Message}");
        }

        lock (_jsonCacheGate)
        {
            _versionJsonCache[id] = (JsonObject)json.DeepClone();
        }
    }

    /// <summary>
    /// Starts from a clone of parent and applies every child key. Libraries and arguments are
    /// combined; any other key, including inheritsFrom, mainClass and id, simply replaces the
    /// parent's value. Neither input is modified.
    /// </summary>
    private static JsonObject MergeVersionJson(JsonObject parent, JsonObject child)
    {
        var result = (JsonObject)parent.DeepClone();
        foreach (var pair in child)
        {
            switch (pair.Key)
            {
                case "libraries":
                    result["libraries"] = MergeLibraries(result["libraries"] as JsonArray, pair.Value as JsonArray);
                    break;
                case "arguments":
                    result["arguments"] = MergeArguments(result["arguments"] as JsonObject, pair.Value as JsonObject);
                    break;
                default:
                    result[pair.Key] = pair.Value?.DeepClone();
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Keys libraries by group:artifact and keeps first-seen order. Parent duplicates keep the
    /// first; a child entry with the same key replaces the parent's in its original position, and
    /// new child keys are appended. Example: parent [g:a:1, g:b:1] with child [g:a:2, g:c:1] gives
    /// [g:a:2, g:b:1, g:c:1].
    /// </summary>
    private static JsonArray MergeLibraries(JsonArray? parent, JsonArray? child)
    {
        var order = new List<string>();
        var map = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        var anonymous = 0;

        void Insert(JsonNode node, bool replace)
        {
            if (node is not JsonObject obj)
            {
                // Non-object items and nameless objects get unique keys from one shared counter,
                // so they are never merged away; a null item lands here too and is dropped at
                // output because its value is null.
                var raw = "__raw_" + anonymous++;
                order.Add(raw);
                map[raw] = node;
                return;
            }

            var name = JsonUtil.GetStr(obj, "name", "");
            var key = name.Length == 0 ? "__anonymous_" + anonymous++ : LibraryKey(name);
            if (map.TryGetValue(key, out _))
            {
                if (replace)
                {
                    map[key] = node;
                }
            }
            else
            {
                order.Add(key);
                map[key] = node;
            }
        }

        if (parent != null)
        {
            foreach (var item in parent)
            {
                Insert(item!, replace: false);
            }
        }

        if (child != null)
        {
            foreach (var item in child)
            {
                Insert(item!, replace: true);
            }
        }

        var merged = new JsonArray();
        foreach (var key in order)
        {
            // Values are cloned because the nodes still belong to the input arrays, and a JsonNode
            // can have only one parent.
            if (map.TryGetValue(key, out var value) && value != null)
            {
                merged.Add(value.DeepClone());
            }
        }

        return merged;
    }

    /// <summary>
    /// For each key, two arrays are concatenated parent first, so child arguments follow the
    /// parent's; any other combination lets the child value replace the parent's.
    /// </summary>
    private static JsonObject MergeArguments(JsonObject? parent, JsonObject? child)
    {
        var result = parent == null ? new JsonObject() : (JsonObject)parent.DeepClone();
        if (child == null)
        {
            return result;
        }

        foreach (var pair in child)
        {
            if (result[pair.Key] is JsonArray parentArray && pair.Value is JsonArray childArray)
            {
                var merged = new JsonArray();
                foreach (var item in parentArray)
                {
                    merged.Add(item?.DeepClone());
                }

                foreach (var item in childArray)
                {
                    merged.Add(item?.DeepClone());
                }

                result[pair.Key] = merged;
            }
            else
            {
                result[pair.Key] = pair.Value?.DeepClone();
            }
        }

        return result;
    }

    private static string LibraryKey(string name)
    {
        var parts = name.Split(':');
        if (parts.Length < 2)
        {
            return name;
        }

        var artifact = parts[1];
        var typeSplit = artifact.IndexOf('@');
        if (typeSplit >= 0)
        {
            artifact = artifact[..typeSplit];
        }

        // The classifier stays in the key, so natives-windows and natives-linux of one artifact
        // are two libraries.
        return parts.Length > 3 ? parts[0] + ":" + artifact + ":" + parts[3] : parts[0] + ":" + artifact;
    }

    /// <summary>
    /// Blank paths are ignored, and the first artifact for a path wins because HashSet.Add returns
    /// false for repeats.
    /// </summary>
    private static void AddLibrary(List<LibraryArtifact> result, HashSet<string> seenPaths, LibraryArtifact artifact)
    {
        if (string.IsNullOrWhiteSpace(artifact.Path))
        {
            return;
        }

        if (seenPaths.Add(artifact.Path))
        {
            result.Add(artifact);
        }
    }

    /// <summary>
    /// Searches from the requested version toward the root, so a version's own jar is preferred
    /// over an ancestor's.
    /// </summary>
    private static string? FindClientJar(string gameDir, List<(string Id, JsonObject Json)> chain)
    {
        foreach (var entry in chain)
        {
            var candidate = Path.Combine(gameDir, "versions", entry.Id, entry.Id + ".jar");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// All conditions must hold. os.name matches only 'windows'; os.arch accepts 64-bit names on a
    /// 64-bit OS and 32-bit names otherwise, and any other arch fails; os.version is treated as a
    /// regex. Each listed feature must equal the caller's flag, where a missing flag or a
    /// non-boolean value counts as false, e.g. {is_demo_user: true} fails when features is null.
    /// </summary>
    private static bool RuleMatches(JsonObject rule, IReadOnlyDictionary<string, bool>? features)
    {
        var os = JsonUtil.GetObj(rule, "os");
        if (os != null)
        {
            var osName = JsonUtil.GetStr(os, "name", "");
            if (osName.Length > 0 && !osName.Equals("windows", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var osArch = JsonUtil.GetStr(os, "arch", "");
            if (osArch.Length > 0)
            {
                var is64Bit = Environment.Is64BitOperatingSystem;
                var archMatch = osArch.ToLowerInvariant() switch
                {
                    "x86_64" or "amd64" or "x64" => is64Bit,
                    "x86" or "i386" or "i686" => !is64Bit,
                    _ => false
                };
                if (!archMatch)
                {
                    return false;
                }
            }

            var osVersion = JsonUtil.GetStr(os, "version", "");
            if (osVersion.Length > 0 && !MatchesOsVersion(osVersion))
            {
                return false;
            }
        }

        var ruleFeatures = JsonUtil.GetObj(rule, "features");
        if (ruleFeatures != null)
        {
            foreach (var pair in ruleFeatures)
            {
                var expected = pair.Value is JsonValue value && value.TryGetValue<bool>(out var typed) && typed;
                var actual = features != null && features.TryGetValue(pair.Key, out var enabled) && enabled;
                if (expected != actual)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Patterns come from version JSON, so an invalid pattern or a timeout counts as no match
    /// instead of throwing.
    /// </summary>
    private static bool SafeRegexMatch(string pattern, string input)
    {
        try
        {
            return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries the full OS description first, then the bare numeric version string, so a pattern
    /// written for either form can match.
    /// </summary>
    private static bool MatchesOsVersion(string pattern)
    {
        if (SafeRegexMatch(pattern, Environment.OSVersion.VersionString))
        {
            return true;
        }

        return SafeRegexMatch(pattern, Environment.OSVersion.Version.ToString());
    }

    /// <summary>
    /// Splits on whitespace outside double quotes; quotes toggle grouping and are removed, with no
    /// escape handling. Example: 'a "b c" d' yields a, 'b c' and d, while an empty pair of quotes
    /// produces no token.
    /// </summary>
    private static IEnumerable<string> SplitCommandLine(string text)
    {
        var buffer = new StringBuilder();
        var inQuotes = false;
        foreach (var ch in text)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (buffer.Length > 0)
                {
                    yield return buffer.ToString();
                    buffer.Clear();
                }

                continue;
            }

            buffer.Append(ch);
        }

        if (buffer.Length > 0)
        {
            yield return buffer.ToString();
        }
    }

    /// <summary>
    /// Empty input, or input matching neither form, gives 8. Examples: '1.12.2' gives 8, '1.17.1' 16,
    /// '1.18.2' 17, '1.20.4' 17 and '1.20.5' 21. A number-first form like '26.1' has no '1.x' match
    /// and reaches the second rule, which gives 21 since 26 &gt;= 26, while '25.1' gives 8.
    /// </summary>
    private static int InferJavaMajor(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return 8;
        }

        // 旧式 1.x 正式版号，例如 1.12.2。这里必须优先于新式 Major.Minor 规则。
        var match = LegacyGameVersionRegex.Match(version);
        if (!match.Success)
        {
            var modern = Regex.Match(version, @"^(\d+)\.\d+", RegexOptions.CultureInvariant);
            if (modern.Success
                && int.TryParse(modern.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year)
                && year >= 26)
            {
                return 21;
            }

            return 8;
        }

        var minor = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var patch = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;

        if (minor >= 21)
        {
            return 21;
        }

        if (minor == 20)
        {
            // 1.20.5 起使用 Java 21；较低的 1.20.x 使用 Java 17。
            return patch >= 5 ? 21 : 17;
        }

        if (minor is 18 or 19)
        {
            return 17;
        }

        if (minor == 17)
        {
            return 16;
        }

        // 低于 1.17 的版本默认使用 Java 8。
        return 8;
    }

    /// <summary>
    /// Uses the library's own repository url when set, adding a trailing slash so the relative path
    /// can be appended directly; otherwise uses the default library host.
    /// </summary>
    private static string LibraryBaseUrl(JsonObject library)
    {
        var url = JsonUtil.GetStr(library, "url", "");
        if (string.IsNullOrWhiteSpace(url))
        {
            return DefaultLibrariesBaseUrl;
        }

        return url.EndsWith('/') ? url : url + "/";
    }

    /// <summary>
    /// Backslashes are converted so seenPaths compares paths in one forward-slash form.
    /// </summary>
    private static string NormalizeMavenPath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Whitespace-only values also become null.
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// Zero or negative sizes mean unknown and become null.
    /// </summary>
    private static long? NullableSize(long size) => size > 0 ? size : null;

    private static (string Group, string Artifact, string Version, string Classifier, string Type) ParseMaven(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new LauncherException("Maven 坐标为空。");
        }

        var type = "jar";
        var at = name.LastIndexOf('@');
        if (at > 0 && at < name.Length - 1)
        {
            type = name[(at + 1)..];
            name = name[..at];
        }

        var parts = name.Split(':');
        if (parts.Length < 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
        {
            throw new LauncherException("无法解析 Maven 坐标“" + name + "”：需要 group:artifact:version 三段。");
        }

        var classifier = parts.Length >= 4 ? parts[3] : "";
        return (parts[0], parts[1], parts[2], classifier, type);
    }

    /// <summary>
    /// Same as the public overload, but lets natives replace the coordinate's classifier; null
    /// keeps the coordinate's own.
    /// </summary>
    private static string MavenPath(string name, string? classifierOverride)
    {
        return BuildMavenPath(ParseMaven(name), classifierOverride);
    }

    /// <summary>
    /// Group dots become folders, and a classifier adds '-classifier' before the extension, e.g.
    /// ('com.example', 'lib', '1.0', 'natives', 'jar') gives
    /// 'com/example/lib/1.0/lib-1.0-natives.jar'.
    /// </summary>
    private static string BuildMavenPath(
        (string Group, string Artifact, string Version, string Classifier, string Type) coordinates,
        string? classifierOverride)
    {
        var classifier = classifierOverride ?? coordinates.Classifier;
        var groupPath = coordinates.Group.Replace('.', '/');
        var builder = new StringBuilder();
        builder.Append(groupPath).Append('/').Append(coordinates.Artifact).Append('/').Append(coordinates.Version)
            .Append('/').Append(coordinates.Artifact).Append('-').Append(coordinates.Version);
        if (classifier.Length > 0)
        {
            builder.Append('-').Append(classifier);
        }

        builder.Append('.').Append(coordinates.Type);
        return builder.ToString();
    }

    private void LogMessage(string message) => Log?.Invoke("[VersionRepository] " + message);
}
