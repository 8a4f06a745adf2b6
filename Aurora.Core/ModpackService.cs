/*
 * Installs game mod packs into per-instance folders under the game directory's versions folder,
 * and exports an instance back into an index-based pack. Archives with a modrinth.index.json go
 * through the index path: parse the index, install the game and loader, download the listed files
 * with hash checks, extract override folders, then make sure an instance version json exists.
 * Other zips go through the generic path, which reads manifest.json or mmc-pack.json to find the
 * game and loader versions and then extracts the whole archive. Both paths end by writing
 * aurora-instance.json, which later marks the folder as an instance. If anything fails, the new
 * instance folder is deleted.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aurora.Core;

/// <summary>
/// 整合包服务实现：解压并安装 <c>.mrpack</c>（Modrinth 格式）与标准 zip 整合包，
/// 以及将实例目录导出为 <c>.mrpack</c>。
/// </summary>
public sealed class ModpackService : IModpackService
{
    /// <summary>
    /// Name of the index entry. Its presence anywhere in the archive selects the index install path
    /// over the generic zip path.
    /// </summary>
    private const string IndexFileName = "modrinth.index.json";
    /// <summary>
    /// Per-instance metadata file. It is written at the end of an install. Version-json scanning
    /// uses it to tell instance folders apart from plain version folders, and export leaves it out.
    /// </summary>
    public const string MetadataFileName = "aurora-instance.json";
    /// <summary>
    /// Mods whose file names end with this suffix under mods/ are left out of exported packs.
    /// </summary>
    private const string DisabledSuffix = ".disabled";

    /// <summary>
    /// Shared serializer options for every JSON file this service writes, so the metadata, version
    /// json and exported index all use indented output.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };

    /// <summary>
    /// Used both for the pack download by URL and for each file listed in the index.
    /// </summary>
    private readonly IDownloader _downloader;
    private readonly IInstallService _installService;
    /// <summary>
    /// Folder where packs fetched by URL are stored before being installed.
    /// </summary>
    private readonly string _cacheDirectory;

    /// <summary>创建整合包服务。</summary>
    /// <param name="downloader">多源下载器，用于获取整合包索引文件。</param>
    /// <param name="installService">安装服务，用于安装 Minecraft 本体与加载器。</param>
    public ModpackService(IDownloader downloader, IInstallService installService)
        : this(downloader, installService, Path.Combine(Path.GetTempPath(), "spaceCL", "cache"))
    {
    }

    /// <summary>创建整合包服务。</summary>
    /// <param name="downloader">多源下载器，用于获取整合包索引文件。</param>
    /// <param name="installService">安装服务，用于安装 Minecraft 本体与加载器。</param>
    /// <param name="cacheDirectory">下载缓存目录（<c>.mrpack</c> 与加载器安装器下载到这里）。</param>
    public ModpackService(IDownloader downloader, IInstallService installService, string cacheDirectory)
    {
        // Both dependencies are required up front, because every install path calls at least one
        // of them.
        _downloader = downloader ?? throw new LauncherException("整合包服务缺少下载器。");
        _installService = installService ?? throw new LauncherException("整合包服务缺少安装服务。");
        // A blank cache directory falls back to the same temp-folder location that the
        // two-argument constructor uses.
        _cacheDirectory = string.IsNullOrWhiteSpace(cacheDirectory)
            ? Path.Combine(Path.GetTempPath(), "spaceCL", "cache")
            : cacheDirectory;
    }

    #region 安装（Modrinth .mrpack）

    /// <inheritdoc />
    public async Task<string> InstallMrpackAsync(string archivePath, ModpackInstallOptions options, IProgressReporter? reporter = null, CancellationToken ct = default)
    {
        // Argument checks run before any folder is created, so bad input leaves no trace on disk.
        if (options is null)
        {
            throw new LauncherException("整合包安装选项不能为空。");
        }

        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new LauncherException("整合包文件路径不能为空。");
        }

        if (!File.Exists(archivePath))
        {
            throw new LauncherException("整合包文件不存在：" + archivePath);
        }

        if (string.IsNullOrWhiteSpace(options.GameDirectory))
        {
            throw new LauncherException("整合包安装需要指定游戏目录。");
        }

        // The game directory is made absolute so that instance paths and the prefix checks in
        // SafeCombine compare full paths.
        string gameDir = Path.GetFullPath(options.GameDirectory);
        Directory.CreateDirectory(gameDir);

        reporter?.Begin(ProgressStage.Modpack, "解析整合包…", 0, 0);
        reporter?.SetDetail(Path.GetFileName(archivePath));

        // The archive stays open for the whole install because override extraction reads entries
        // from it after the downloads finish.
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(archivePath);
            // FindEntry also matches the index inside a subfolder, so a pack zipped with a
            // wrapping top folder is still detected.
            ZipArchiveEntry? indexEntry = FindEntry(archive, IndexFileName);
            if (indexEntry is not null)
            {
                return await InstallModrinthAsync(archive, indexEntry, archivePath, gameDir, options, reporter, ct).ConfigureAwait(false);
            }

            // 没有 Modrinth 索引 → 按“标准客户端整合包 zip”安装。
            return await InstallGenericZipAsync(archive, archivePath, gameDir, options, reporter, ct).ConfigureAwait(false);
        }
        catch (LauncherException)
        {
            // Errors already phrased for the user, and cancellation, pass through unchanged. Only
            // other failures are wrapped.
            throw;
        }
        catch (InvalidDataException ex)
        {
            // A corrupt or non-zip file surfaces from ZipFile.OpenRead as InvalidDataException and
            // is reported as an invalid zip.
            throw new LauncherException("整合包不是有效的 zip 文件：" + ex.Message, ex);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new LauncherException("安装整合包失败：" + ex.Message, ex);
        }
    }

    /// <inheritdoc />
    public async Task<string> InstallMrpackFromUrlAsync(string url, ModpackInstallOptions options, IProgressReporter? reporter = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new LauncherException("整合包下载地址不能为空。");
        }

        // Only absolute http or https addresses are accepted. Relative, file: and other schemes
        // are rejected before anything is downloaded.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new LauncherException("整合包下载地址格式不正确：" + url);
        }

        Directory.CreateDirectory(_cacheDirectory);
        // The cache key is the first 12 lower-case hex characters of the SHA-1 of the exact URL
        // text. The same URL therefore always maps to the same cache path, while different query
        // strings produce different keys.
        string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant()[..12];
        // The file name comes from the last segment of the URL path, which Uri.LocalPath has
        // already unescaped. For example, ".../files/Pack%20v1.mrpack" gives "Pack v1.mrpack", and
        // the cache path becomes "<key>-Pack v1.mrpack".
        string namePart = SanitizeFileName(Path.GetFileName(uri.LocalPath));
        // Names that end up empty or without the .mrpack extension are replaced, so the cached
        // file always has a predictable extension.
        if (namePart.Length == 0 || !namePart.EndsWith(".mrpack", StringComparison.OrdinalIgnoreCase))
        {
            namePart = "modpack.mrpack";
        }

        string cachePath = Path.Combine(_cacheDirectory, key + "-" + namePart);

        reporter?.Begin(ProgressStage.Modpack, "下载整合包…", 0, 0);
        reporter?.SetDetail(url);

        try
        {
            // The pack itself is downloaded with no expected hash or size, because a bare URL
            // provides neither.
            await _downloader.DownloadAsync(url, cachePath, sha1: null, size: null, progress: null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new LauncherException("下载整合包失败：" + ex.Message, ex);
        }

        // The downloaded file then takes the same path as a local archive, which checks the
        // options and begins progress again.
        return await InstallMrpackAsync(cachePath, options, reporter, ct).ConfigureAwait(false);
    }

    /// <summary>按 Modrinth <c>.mrpack</c> 规范安装整合包。</summary>
    private async Task<string> InstallModrinthAsync(ZipArchive archive, ZipArchiveEntry indexEntry, string archivePath, string gameDir,
        ModpackInstallOptions options, IProgressReporter? reporter, CancellationToken ct)
    {
        // The index is parsed before any folder is created, so an invalid or unsupported index
        // fails without leaving an instance folder behind.
        ParsedIndex index = ParseIndex(indexEntry);

        // The instance name comes from the caller's name first, then the index name. If both are
        // blank it falls back to the archive file name without its extension.
        string desiredName = !string.IsNullOrWhiteSpace(options.InstanceName) ? options.InstanceName! : index.Name;
        if (string.IsNullOrWhiteSpace(desiredName))
        {
            desiredName = Path.GetFileNameWithoutExtension(archivePath);
        }

        (string instanceId, string instanceDir) = CreateInstanceDirectory(gameDir, desiredName);

        // Set only after every step has completed. The finally block uses it to delete the
        // half-built instance folder on any exception, including cancellation.
        bool succeeded = false;
        try
        {
            // 1) 安装 Minecraft 本体 (+ 加载器)
            string installedVersionId = await InstallGameAsync(gameDir, instanceId, index.McVersion, index.LoaderKind, index.LoaderVersion, reporter, ct).ConfigureAwait(false);

            // 2) 下载 files[] 中每个文件到实例目录
            await DownloadIndexFilesAsync(index.Files, instanceDir, reporter, ct).ConfigureAwait(false);

            // 3) 解压 overrides/（含 client-overrides/）
            ExtractOverrides(archive, instanceDir, reporter, ct);

            // 4) 确保实例目录下有版本 json（让游戏能找到加载器版本）
            EnsureVersionJson(gameDir, instanceDir, instanceId, index.McVersion, index.LoaderKind, index.LoaderVersion, installedVersionId);

            // 5) 写入元数据
            WriteMetadata(instanceDir, new JsonObject
            {
                ["name"] = instanceId,
                ["displayName"] = index.Name,
                ["versionId"] = index.VersionId,
                ["loader"] = index.LoaderKind.ToString(),
                ["loaderKind"] = index.LoaderKind.ToString(),
                ["loaderVersion"] = index.LoaderVersion,
                ["mcVersion"] = index.McVersion,
                ["icon"] = FindIcon(instanceDir),
                ["isolated"] = options.Isolate,
                ["source"] = "modrinth",
                ["installedAt"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            });

            // Only the instance folder is removed on failure. The cleanup does not touch anything
            // the game or loader install wrote outside it.
            succeeded = true;
            reporter?.SetDetail($"整合包 {index.Name} 安装完成（实例 {instanceId}）");
            return instanceId;
        }
        finally
        {
            if (!succeeded)
            {
                TryDeleteDirectory(instanceDir);
            }
        }
    }

    /// <summary>解析 <c>modrinth.index.json</c>。</summary>
    private ParsedIndex ParseIndex(ZipArchiveEntry entry)
    {
        // The entry is read fully into a string before parsing, so a JSON error is reported
        // separately from stream errors.
        JsonNode? root;
        using (Stream stream = entry.Open())
        using (StreamReader reader = new(stream, Encoding.UTF8))
        {
            string text = reader.ReadToEnd();
            try
            {
                root = JsonNode.Parse(text);
            }
            catch (JsonException ex)
            {
                throw new LauncherException("整合包中的 modrinth.index.json 不是有效 JSON。", ex);
            }
        }

        if (root is not JsonObject obj)
        {
            throw new LauncherException("整合包中的 modrinth.index.json 格式不正确。");
        }

        // A missing formatVersion counts as 1. Any other value is refused, because the rest of
        // this parser assumes the layout of version 1.
        int formatVersion = obj.Int("formatVersion", 1);
        if (formatVersion != 1)
        {
            throw new LauncherException($"不支持的整合包格式版本：{formatVersion}（当前仅支持 formatVersion 1）。");
        }

        // The game version is the only dependency that must be present. Without it,
        // InstallGameAsync would have no version to install.
        JsonObject deps = obj.Obj("dependencies") ?? new JsonObject();
        string mcVersion = deps.Str("minecraft", "");
        if (string.IsNullOrWhiteSpace(mcVersion))
        {
            throw new LauncherException("整合包未声明 Minecraft 版本（dependencies.minecraft）。");
        }

        // Loader keys are checked in a fixed order: fabric-loader, quilt-loader, neoforge, forge.
        // The first key present wins, so an index listing two loaders installs only the first. A
        // key whose value is JSON null counts as absent.
        InstallKind kind = InstallKind.Vanilla;
        string? loaderVersion = null;
        if (deps["fabric-loader"] is not null)
        {
            kind = InstallKind.Fabric;
            // A loader key with an empty value still selects that loader, but its version becomes
            // null, which is passed to the loader install as is.
            loaderVersion = NullIfEmpty(deps.Str("fabric-loader", ""));
        }
        else if (deps["quilt-loader"] is not null)
        {
            kind = InstallKind.Quilt;
            loaderVersion = NullIfEmpty(deps.Str("quilt-loader", ""));
        }
        else if (deps["neoforge"] is not null)
        {
            kind = InstallKind.NeoForge;
            loaderVersion = NullIfEmpty(deps.Str("neoforge", ""));
        }
        else if (deps["forge"] is not null)
        {
            kind = InstallKind.Forge;
            loaderVersion = NullIfEmpty(deps.Str("forge", ""));
        }

        string name = obj.Str("name", "");
        if (string.IsNullOrWhiteSpace(name))
        {
            // The fallback name is taken from the index entry's own path. For a root-level entry
            // this gives "modrinth.index".
            name = Path.GetFileNameWithoutExtension(entry.FullName);
        }

        string versionId = obj.Str("versionId", "");
        // A missing files array is treated as empty, so an index with only overrides still
        // installs.
        JsonArray files = obj.Arr("files") ?? new JsonArray();
        return new ParsedIndex(name, versionId, mcVersion.Trim(), kind, loaderVersion, files);
    }

    /// <summary>并行下载 <c>files[]</c> 中的全部文件（跳过 client=unsupported；已存在且哈希一致则跳过）。</summary>
    private async Task DownloadIndexFilesAsync(JsonArray files, string instanceDir, IProgressReporter? reporter, CancellationToken ct)
    {
        // The first pass filters the entries and sums the expected byte total for progress.
        // Entries that are not objects, have a blank path, or declare client "unsupported" are
        // dropped.
        List<JsonObject> entries = new();
        long totalBytes = 0;
        foreach (JsonNode? node in files)
        {
            if (node is not JsonObject f)
            {
                continue;
            }

            string? clientEnv = f.Obj("env")?.Str("client", "");
            if (string.Equals(clientEnv, "unsupported", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(f.Str("path", "")))
            {
                continue;
            }

            entries.Add(f);
            // Negative or missing sizes add nothing to the total, so the progress total is the sum
            // of the declared positive sizes.
            totalBytes += Math.Max(0L, f.Long("fileSize", 0L));
        }

        // Begin runs even when no files remain, so the progress stage always moves on from the
        // game install.
        reporter?.Begin(ProgressStage.Modpack, "下载整合包文件…", totalBytes, entries.Count);
        if (entries.Count == 0)
        {
            return;
        }

        // At most four downloads run at once. Because the reporter is shared, progress calls come
        // from several tasks in parallel.
        ParallelOptions options = new() { MaxDegreeOfParallelism = 4, CancellationToken = ct };
        await Parallel.ForEachAsync(entries, options, async (file, token) =>
        {
            await DownloadIndexFileAsync(file, instanceDir, reporter, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>下载单个索引文件（带多候选地址兜底与哈希校验）。</summary>
    private async Task DownloadIndexFileAsync(JsonObject file, string instanceDir, IProgressReporter? reporter, CancellationToken ct)
    {
        // Backslashes are normalised so that the path check and the progress text see the same
        // separators as zip entries.
        string relativePath = file.Str("path", "").Replace('\\', '/');
        // SafeCombine throws for any path that would leave the instance folder. One bad entry
        // therefore fails the whole install.
        string destination = SafeCombine(instanceDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // A size of zero or less means unknown. The size check is then skipped and progress uses
        // the actual file length instead.
        long size = file.Long("fileSize", 0L);
        JsonObject? hashes = file.Obj("hashes");
        string? sha1 = NullIfEmpty(hashes.Str("sha1", ""));
        string? sha512 = NullIfEmpty(hashes.Str("sha512", ""));

        reporter?.SetDetail("下载：" + relativePath);

        // 已存在且大小/哈希一致 → 复用
        if (File.Exists(destination)
            && (size <= 0 || new FileInfo(destination).Length == size)
            && await VerifyHashAsync(destination, sha1, sha512, ct).ConfigureAwait(false))
        {
            reporter?.Add(size > 0 ? size : new FileInfo(destination).Length);
            reporter?.FileDone();
            return;
        }

        List<string> urls = new();
        // Candidate URLs are taken in index order. Null or blank entries are ignored, and
        // non-array downloads values give no candidates.
        if (file["downloads"] is JsonArray downloads)
        {
            foreach (JsonNode? u in downloads)
            {
                if (u is not null)
                {
                    string? url = u.GetValue<string?>();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        urls.Add(url);
                    }
                }
            }
        }

        if (urls.Count == 0)
        {
            throw new LauncherException("整合包文件 " + relativePath + " 没有可用的下载地址。");
        }

        // The URLs are tried in turn. The first download that passes the hash check ends the loop
        // with lastError cleared, and each failure deletes the partial file before the next URL is
        // tried.
        Exception? lastError = null;
        foreach (string url in urls)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The SHA-1 and size are handed to the downloader, but the result is checked again
                // below against both hashes. That second check is the only place SHA-512 is
                // enforced.
                await _downloader.DownloadAsync(url, destination, sha1, size > 0 ? size : null, progress: null, ct).ConfigureAwait(false);
                if (!await VerifyHashAsync(destination, sha1, sha512, ct).ConfigureAwait(false))
                {
                    TryDeleteFile(destination);
                    // A hash mismatch is thrown inside the try, so the general catch below records
                    // it and moves on to the next URL rather than ending the file.
                    throw new LauncherException("文件哈希校验失败：" + relativePath);
                }

                lastError = null;
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation escapes at once instead of being recorded as a URL failure, so no
                // further candidates are tried.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                TryDeleteFile(destination);
            }
        }

        // Reached with an error only when every candidate failed. The last failure's message is
        // the one reported.
        if (lastError is not null)
        {
            throw new LauncherException("下载整合包文件 " + relativePath + " 失败：" + lastError.Message, lastError);
        }

        reporter?.Add(size > 0 ? size : new FileInfo(destination).Length);
        reporter?.FileDone();
    }

    /// <summary>解压整合包中的 <c>overrides/</c> 与 <c>client-overrides/</c> 到实例目录。</summary>
    private void ExtractOverrides(ZipArchive archive, string instanceDir, IProgressReporter? reporter, CancellationToken ct)
    {
        // Entries are collected first so that the progress count is known before any extraction
        // starts.
        List<(ZipArchiveEntry Entry, string RelPath)> items = new();
        // A pack wrapped in a top folder keeps its override folders beside the index, so paths
        // are taken relative to the index's folder.
        string root = FindEntry(archive, IndexFileName)?.FullName.Replace('\\', '/')[..^IndexFileName.Length] ?? "";
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string full = entry.FullName.Replace('\\', '/');
            full = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : full;
            string? rel = null;
            // Both prefixes are matched case-insensitively and stripped the same way. Entries
            // under either one land at the same place relative to the instance folder.
            if (full.StartsWith("overrides/", StringComparison.OrdinalIgnoreCase))
            {
                rel = full["overrides/".Length..];
            }
            else if (full.StartsWith("client-overrides/", StringComparison.OrdinalIgnoreCase))
            {
                rel = full["client-overrides/".Length..];
            }

            // Directory entries (ending in '/') and the bare prefix folders themselves are
            // skipped. Folders are created on demand from file paths instead.
            if (string.IsNullOrWhiteSpace(rel) || rel.EndsWith('/'))
            {
                continue;
            }

            items.Add((entry, rel));
        }

        reporter?.Begin(ProgressStage.Modpack, "解压覆盖文件…", 0, items.Count);
        // Files are extracted in archive order with overwrite on. When both prefixes hold the same
        // relative path, the entry that appears later in the zip wins, and any file downloaded
        // from the index at that path is replaced.
        foreach ((ZipArchiveEntry entry, string rel) in items)
        {
            ct.ThrowIfCancellationRequested();
            string destination = SafeCombine(instanceDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            reporter?.SetDetail("解压：" + rel);
            entry.ExtractToFile(destination, overwrite: true);
            reporter?.FileDone();
        }
    }

    #endregion

    #region 安装（标准 zip 整合包）

    /// <summary>安装标准客户端整合包（无 <c>modrinth.index.json</c>）。</summary>
    private async Task<string> InstallGenericZipAsync(ZipArchive archive, string archivePath, string gameDir,
        ModpackInstallOptions options, IProgressReporter? reporter, CancellationToken ct)
    {
        // 尝试读取 CurseForge / MultiMC 等清单，用于推断 MC 版本与加载器。
        JsonNode? manifest = ReadJsonEntry(archive, "manifest.json");
        // Both manifests are read, but manifest.json takes precedence. mmc-pack.json is consulted
        // only when manifest.json is missing or not valid JSON.
        JsonNode? mmcPack = ReadJsonEntry(archive, "mmc-pack.json");

        // These defaults (no game version, vanilla, no loader version) remain when neither
        // manifest yields anything. The install then only extracts files.
        string mcVersion = "";
        InstallKind loaderKind = InstallKind.Vanilla;
        string? loaderVersion = null;

        if (manifest is not null)
        {
            mcVersion = manifest.Obj("minecraft")?.Str("version", "") ?? "";
            // Only the first entry in modLoaders is looked at. Its id is split at the prefix, so
            // "forge-47.2.0" gives Forge with version "47.2.0". An unknown prefix leaves the
            // loader as vanilla.
            if (manifest.Obj("minecraft")?["modLoaders"] is JsonArray loaders && loaders.Count > 0
                && loaders[0] is JsonObject first)
            {
                string loaderId = first.Str("id", "");
                if (loaderId.StartsWith("forge-", StringComparison.OrdinalIgnoreCase))
                {
                    loaderKind = InstallKind.Forge;
                    loaderVersion = loaderId["forge-".Length..];
                }
                else if (loaderId.StartsWith("fabric-", StringComparison.OrdinalIgnoreCase))
                {
                    loaderKind = InstallKind.Fabric;
                    loaderVersion = loaderId["fabric-".Length..];
                }
                else if (loaderId.StartsWith("quilt-", StringComparison.OrdinalIgnoreCase))
                {
                    loaderKind = InstallKind.Quilt;
                    loaderVersion = loaderId["quilt-".Length..];
                }
                else if (loaderId.StartsWith("neoforge-", StringComparison.OrdinalIgnoreCase))
                {
                    loaderKind = InstallKind.NeoForge;
                    loaderVersion = loaderId["neoforge-".Length..];
                }
            }
        }
        else if (mmcPack is not null && mmcPack["components"] is JsonArray components)
        {
            // Components are read in order. A later loader component replaces an earlier one, and
            // the net.minecraft component sets the game version.
            foreach (JsonNode? c in components)
            {
                if (c is not JsonObject comp)
                {
                    continue;
                }

                string uid = comp.Str("uid", "");
                string? version = comp.Str("version", "");
                if (uid == "net.minecraft")
                {
                    mcVersion = version;
                }
                else if (uid == "net.fabricmc.fabric-loader")
                {
                    loaderKind = InstallKind.Fabric;
                    loaderVersion = version;
                }
                else if (uid == "org.quiltmc.quilt-loader")
                {
                    loaderKind = InstallKind.Quilt;
                    loaderVersion = version;
                }
                else if (uid == "net.minecraftforge")
                {
                    loaderKind = InstallKind.Forge;
                    loaderVersion = version;
                }
                else if (uid == "net.neoforged")
                {
                    loaderKind = InstallKind.NeoForge;
                    loaderVersion = version;
                }
            }
        }

        // The name comes from the caller's name first, then a non-empty name in manifest.json.
        // Otherwise the archive file name without its extension is used.
        string desiredName = !string.IsNullOrWhiteSpace(options.InstanceName)
            ? options.InstanceName!
            : (manifest is not null ? manifest.Str("name", "") : null) is { Length: > 0 } manifestName
                ? manifestName : Path.GetFileNameWithoutExtension(archivePath);

        (string instanceId, string instanceDir) = CreateInstanceDirectory(gameDir, desiredName);

        bool succeeded = false;
        try
        {
            string? installedVersionId = null;
            // Without a known game version the game install is skipped rather than failing, so
            // arbitrary zips can still be unpacked into an instance.
            if (!string.IsNullOrWhiteSpace(mcVersion))
            {
                installedVersionId = await InstallGameAsync(gameDir, instanceId, mcVersion, loaderKind, loaderVersion, reporter, ct).ConfigureAwait(false);
            }
            else
            {
                reporter?.SetDetail("未在整合包中识别到 Minecraft 版本，将仅解压文件。");
            }

            // 解压整合包文件（跳过 manifest.json / modlist.html 等清单文件）。
            ExtractPlainArchive(archive, instanceDir, reporter, ct);

            // The version json is written only when a game version is known. With no version there
            // is nothing for it to inherit from.
            if (!string.IsNullOrWhiteSpace(mcVersion))
            {
                EnsureVersionJson(gameDir, instanceDir, instanceId, mcVersion, loaderKind, loaderVersion, installedVersionId);
            }

            // Metadata is written even for extract-only installs, so the folder is still
            // recognised as an instance.
            WriteMetadata(instanceDir, new JsonObject
            {
                ["name"] = instanceId,
                ["displayName"] = desiredName,
                ["versionId"] = "",
                ["loader"] = loaderKind.ToString(),
                ["loaderKind"] = loaderKind.ToString(),
                ["loaderVersion"] = loaderVersion,
                ["mcVersion"] = mcVersion,
                ["icon"] = FindIcon(instanceDir),
                ["isolated"] = options.Isolate,
                ["source"] = "zip",
                ["installedAt"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            });

            succeeded = true;
            reporter?.SetDetail("整合包安装完成（实例 " + instanceId + "）");
            return instanceId;
        }
        finally
        {
            if (!succeeded)
            {
                TryDeleteDirectory(instanceDir);
            }
        }
    }

    /// <summary>解压标准 zip 整合包内容（忽略清单文件）。</summary>
    private void ExtractPlainArchive(ZipArchive archive, string instanceDir, IProgressReporter? reporter, CancellationToken ct)
    {
        // Entries with an empty Name are directory entries. They are dropped so that only files
        // are extracted, with folders created from file paths.
        List<ZipArchiveEntry> items = archive.Entries.Where(e => !string.IsNullOrWhiteSpace(e.Name) && !e.FullName.Replace('\\', '/').EndsWith('/')).ToList();
        reporter?.Begin(ProgressStage.Modpack, "解压整合包…", 0, items.Count);
        foreach (ZipArchiveEntry entry in items)
        {
            ct.ThrowIfCancellationRequested();
            string rel = entry.FullName.Replace('\\', '/');
            // Only root-level manifest.json and modlist.html are skipped. The same names in
            // subfolders, and mmc-pack.json, are extracted like any other file.
            if (rel.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) || rel.Equals("modlist.html", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // CurseForge packs keep the game's files under overrides/, MultiMC ones under
            // .minecraft/ (or minecraft/); those land in the instance folder itself.
            string? top = new[] { "overrides/", ".minecraft/", "minecraft/" }.FirstOrDefault(p => rel.StartsWith(p, StringComparison.OrdinalIgnoreCase));
            rel = top is null ? rel : rel[top.Length..];

            // Every entry goes through SafeCombine, so a path with '..', a colon or a root fails
            // the whole install instead of being skipped.
            string destination = SafeCombine(instanceDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            reporter?.SetDetail("解压：" + rel);
            entry.ExtractToFile(destination, overwrite: true);
            reporter?.FileDone();
        }
    }

    #endregion

    #region 导出（.mrpack）

    /// <inheritdoc />
    public Task<string> ExportMrpackAsync(string instanceDir, string outputPath, IProgressReporter? reporter = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(instanceDir) || !Directory.Exists(instanceDir))
        {
            throw new LauncherException("实例目录不存在：" + instanceDir);
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new LauncherException("导出路径不能为空。");
        }

        ct.ThrowIfCancellationRequested();

        // 读取实例元数据（mcVersion / loader 信息）。
        JsonObject meta = ReadJsonFile(Path.Combine(instanceDir, MetadataFileName));
        // The display name falls back from displayName to name to the instance folder's own name.
        // Trimming the trailing separators keeps Path.GetFileName from returning an empty string.
        string displayName = meta.Str("displayName", meta.Str("name", Path.GetFileName(instanceDir.TrimEnd('\\', '/'))));
        // A version that is not a modpack instance has no metadata; its own version json then gives
        // the game version and the loader.
        string folder = Path.GetFileName(instanceDir.TrimEnd('\\', '/'));
        JsonObject own = ReadJsonFile(Path.Combine(instanceDir, folder + ".json"));
        string ownLoader = VersionRepository.DetectLoader(folder, own);
        string mcVersion = meta.Str("mcVersion", own.Str("inheritsFrom", own.Str("id", "")));
        string loaderKindText = meta.Str("loaderKind", meta.Str("loader", ownLoader));
        // The loader text is parsed case-insensitively. loaderKind wins over loader, and any
        // unrecognised text exports as a vanilla pack with no loader dependency.
        InstallKind loaderKind = Enum.TryParse(loaderKindText, true, out InstallKind parsedKind) ? parsedKind : InstallKind.Vanilla;
        string loaderVersion = meta.Str("loaderVersion", VersionRepository.DetectLoaderVersion(folder, ownLoader));
        // A missing or blank versionId becomes "1.0.0", so the exported index always carries a
        // version.
        string versionId = meta.Str("versionId", "1.0.0");
        if (versionId.Length == 0)
        {
            versionId = "1.0.0";
        }

        // 构建 Modrinth 索引。
        JsonArray files = new();
        JsonObject dependencies = new();
        if (mcVersion.Length > 0)
        {
            dependencies["minecraft"] = mcVersion;
        }

        string? loaderKey = loaderKind switch
        {
            InstallKind.Fabric => "fabric-loader",
            InstallKind.Quilt => "quilt-loader",
            InstallKind.Forge => "forge",
            InstallKind.NeoForge => "neoforge",
            _ => null,
        };

        // A loader dependency is written only when both the kind and its version are known. A
        // loader without a version exports like vanilla.
        if (loaderKey is not null && loaderVersion.Length > 0)
        {
            dependencies[loaderKey] = loaderVersion;
        }

        JsonObject index = new()
        {
            ["formatVersion"] = 1,
            ["game"] = "minecraft",
            ["versionId"] = versionId,
            ["name"] = displayName,
            ["summary"] = meta.Str("summary", ""),
            ["files"] = files,
            ["dependencies"] = dependencies,
        };

        string output = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Any existing output is deleted first, because ZipArchiveMode.Create expects to create a
        // new file.
        if (File.Exists(output))
        {
            File.Delete(output);
        }

        reporter?.Begin(ProgressStage.Modpack, "导出整合包…", 0, 0);

        using (ZipArchive zip = ZipFile.Open(output, ZipArchiveMode.Create))
        {
            // 1) modrinth.index.json（清单）
            using (Stream stream = zip.CreateEntry(IndexFileName, CompressionLevel.Optimal).Open())
            using (StreamWriter writer = new(stream, new UTF8Encoding(false)))
            {
                writer.Write(index.ToJsonString(IndentedJson));
            }

            // 2) overrides/（实例目录下的其余文件，跳过游戏运行时 / 管理文件）
            AddOverrides(zip, instanceDir, Path.GetFileName(instanceDir.TrimEnd('\\', '/')), reporter, ct);
        }

        reporter?.SetDetail("整合包已导出：" + output);
        return Task.FromResult(output);
    }

    /// <summary>把实例目录下的其余文件加入整合包 <c>overrides/</c> 目录。</summary>
    private static void AddOverrides(ZipArchive zip, string instanceDir, string instanceName, IProgressReporter? reporter, CancellationToken ct)
    {
        // Top-level folders and files excluded from export: logs, saves, screenshots, caches, game
        // libraries and versions, the natives the launch extracts, launcher files, and the instance
        // metadata file. They are matched case-insensitively on the first path segment only.
        HashSet<string> skipTop = new(StringComparer.OrdinalIgnoreCase)
        {
            "logs", "crash-reports", "saves", "screenshots", "libraries", "versions", "natives", ".cache", ".mixin.out", MetadataFileName,
            "usercache.json", "launcher_profiles.json",
        };

        foreach (string file in Directory.EnumerateFiles(instanceDir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string rel = Path.GetRelativePath(instanceDir, file).Replace('\\', '/');
            string topSegment = rel.Split('/')[0];
            if (skipTop.Contains(topSegment))
            {
                continue;
            }

            // 跳过实例版本 json 与客户端 jar（整合包由加载器自行提供）、被禁用的模组。
            if (rel.Equals(instanceName + ".json", StringComparison.OrdinalIgnoreCase) || rel.Equals(instanceName + ".jar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Disabled mods are skipped only directly or indirectly under mods/. A .disabled file
            // elsewhere is still exported.
            if (rel.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) && rel.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Paths use forward slashes under overrides/, which matches what ExtractOverrides
            // strips off on install.
            string entryName = "overrides/" + rel;
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using FileStream src = File.OpenRead(file);
            using Stream dst = entry.Open();
            src.CopyTo(dst);
            reporter?.FileDone();
        }
    }

    #endregion

    #region 公共安装辅助

    /// <summary>安装 Minecraft 本体（含可选加载器）。</summary>
    /// <returns>实际安装完成的版本-id（原版为 <paramref name="mcVersion"/> 本身）。</returns>
    private async Task<string> InstallGameAsync(string gameDir, string instanceId, string mcVersion, InstallKind kind,
        string? loaderVersion, IProgressReporter? reporter, CancellationToken ct)
    {
        // Both install paths check the version before calling here. This guard covers any other
        // caller.
        if (string.IsNullOrWhiteSpace(mcVersion))
        {
            throw new LauncherException("缺少 Minecraft 版本，无法安装整合包。");
        }

        // The vanilla installer is used only for vanilla with no loader version. Any loader kind,
        // or a vanilla kind that carries a loader version, goes through the loader install
        // instead.
        if (kind == InstallKind.Vanilla && string.IsNullOrWhiteSpace(loaderVersion))
        {
            reporter?.Begin(ProgressStage.Metadata, "安装 Minecraft " + mcVersion + "…", 0, 0);
            return await _installService.InstallVanillaAsync(gameDir, mcVersion, reporter, ct).ConfigureAwait(false);
        }

        reporter?.Begin(ProgressStage.Loader, $"安装 {kind} 加载器…", 0, 0);
        // The instance id is passed as the display name, while the version id sent is the game
        // version the loader builds on.
        VersionInstallRequest request = new()
        {
            GameDirectory = gameDir,
            VersionId = mcVersion,
            Kind = kind,
            LoaderVersion = loaderVersion,
            DisplayName = instanceId,
        };

        // Whatever id the installer reports is returned. EnsureVersionJson later tries that id
        // first when looking for a version json to copy.
        return await _installService.InstallWithLoaderAsync(request, reporter, ct).ConfigureAwait(false);
    }

    /// <summary>确保实例目录下存在版本 json（让启动器能按实例 id 找到加载器版本）。</summary>
    private static void EnsureVersionJson(string gameDir, string instanceDir, string instanceId, string mcVersion,
        InstallKind kind, string? loaderVersion, string? installedVersionId)
    {
        // The instance json is named after the instance id. An existing one, for example from
        // overrides, is kept untouched.
        string instancePath = Path.Combine(instanceDir, instanceId + ".json");
        if (File.Exists(instancePath))
        {
            return;
        }

        string versionsRoot = Path.Combine(gameDir, "versions");
        JsonObject? source = null;

        // 1) 如果安装器已经产出一个版本目录，优先复制它（保证库与参数一致）。
        if (!string.IsNullOrWhiteSpace(installedVersionId)
            && !string.Equals(installedVersionId, instanceId, StringComparison.OrdinalIgnoreCase))
        {
            string candidate = Path.Combine(versionsRoot, installedVersionId, installedVersionId + ".json");
            if (File.Exists(candidate))
            {
                source = ReadJsonFile(candidate);
            }
        }

        // 2) 否则按 inheritsFrom(mcVersion) + 加载器版本特征号找未标记为实例目录的版本 json。
        List<(string Path, DateTime Modified)> matches = new();
        if (source is null && Directory.Exists(versionsRoot))
        {
            // Stage 2: scan every json under versions. Files in this instance's folder and in any
            // folder holding instance metadata are skipped, so other instances' copies are never
            // picked up.
            foreach (string candidate in Directory.EnumerateFiles(versionsRoot, "*.json", SearchOption.AllDirectories))
            {
                string? dir = Path.GetDirectoryName(candidate);
                if (dir is null || string.Equals(dir, instanceDir, StringComparison.OrdinalIgnoreCase)
                    || File.Exists(Path.Combine(dir, MetadataFileName)))
                {
                    continue;
                }

                JsonObject data = ReadJsonFile(candidate);
                string inherits = data.Str("inheritsFrom", "");
                if (!string.Equals(inherits, mcVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string id = data.Str("id", Path.GetFileNameWithoutExtension(candidate));
                // For loader kinds, the id must contain the loader key or the loader version.
                // Since "forge" is a substring of "neoforge", a Forge search also accepts NeoForge
                // ids. For vanilla, the id must equal the game version exactly.
                if (kind != InstallKind.Vanilla)
                {
                    string loaderKey = LoaderKey(kind);
                    bool idMatches = loaderKey.Length > 0 && id.Contains(loaderKey, StringComparison.OrdinalIgnoreCase);
                    bool versionMatches = !string.IsNullOrWhiteSpace(loaderVersion) && id.Contains(loaderVersion!, StringComparison.OrdinalIgnoreCase);
                    if (!idMatches && !versionMatches)
                    {
                        continue;
                    }
                }
                else if (!string.Equals(id, mcVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matches.Add((candidate, File.GetLastWriteTimeUtc(candidate)));
            }
        }

        if (source is null)
        {
            (string? path, _) = matches.OrderByDescending(static c => c.Modified).FirstOrDefault();
            if (path is not null)
            {
                source = ReadJsonFile(path);
            }
        }

        // 3) 找不到加载器版本 json → 退回到原版 mcVersion.json（仅作兜底，随后写入实例 id）。
        if (source is null)
        {
            // Stage 3 falls back to the plain game version json. If that is missing too, a bare
            // object is used.
            string fallback = Path.Combine(versionsRoot, mcVersion, mcVersion + ".json");
            if (File.Exists(fallback))
            {
                source = ReadJsonFile(fallback);
            }
        }

        // The source is deep-cloned so the installed version's own data is never changed. Only the
        // copy gets the instance id, plus inheritsFrom and type when those are missing.
        JsonObject copy = source is null ? new JsonObject() : (JsonObject)source.DeepClone();
        copy["id"] = instanceId;
        if (copy["inheritsFrom"] is null)
        {
            copy["inheritsFrom"] = mcVersion;
        }

        if (copy["type"] is null)
        {
            copy["type"] = "release";
        }

        Directory.CreateDirectory(instanceDir);
        File.WriteAllText(instancePath, copy.ToJsonString(IndentedJson), new UTF8Encoding(false));
    }

    /// <summary>
    /// Lower-case fragments matched against version ids in EnsureVersionJson. Vanilla maps to an
    /// empty string, which matches nothing.
    /// </summary>
    private static string LoaderKey(InstallKind kind) => kind switch
    {
        InstallKind.Fabric => "fabric",
        InstallKind.Quilt => "quilt",
        InstallKind.Forge => "forge",
        InstallKind.NeoForge => "neoforge",
        _ => "",
    };

    /// <summary>在 <c>versions/</c> 下分配一个不冲突的实例目录（必要时带后缀）。</summary>
    private static (string InstanceId, string InstanceDir) CreateInstanceDirectory(string gameDir, string desiredName)
    {
        // Instances live in the same versions folder as installed game versions. A name taken by
        // either one triggers a suffix.
        string root = Path.Combine(gameDir, "versions");
        Directory.CreateDirectory(root);

        string baseName = SanitizeInstanceName(desiredName);
        string candidate = baseName;
        int suffix = 2;
        // Suffixes start at 2 and count up. If "Pack" exists, the next install gets "Pack-2", then
        // "Pack-3". The folder is created at once, so the name is reserved before any slow step
        // runs.
        while (Directory.Exists(Path.Combine(root, candidate)))
        {
            candidate = $"{baseName}-{suffix}";
            suffix++;
        }

        string dir = Path.Combine(root, candidate);
        Directory.CreateDirectory(dir);
        return (candidate, dir);
    }

    /// <summary>清理实例名（去除非法字符，截断到 48 字符）。</summary>
    public static string SanitizeInstanceName(string name)
    {
        string trimmed = (name ?? "").Trim();
        StringBuilder sb = new(trimmed.Length);
        foreach (char c in trimmed)
        {
            // Control characters and characters the current OS forbids in file names become '-'.
            // The set of forbidden characters differs between platforms.
            if (char.IsControl(c) || Path.GetInvalidFileNameChars().Contains(c))
            {
                sb.Append('-');
            }
            else
            {
                sb.Append(c);
            }
        }

        // Leading and trailing dots and spaces are trimmed. Runs of dashes are then collapsed, so
        // "a/b//c" becomes "a-b--c" and then "a-b-c".
        string cleaned = sb.ToString().Trim().Trim('.', ' ');
        while (cleaned.Contains("--", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("--", "-");
        }

        // Names longer than 48 characters are cut and trimmed again, so the 48-character limit
        // applies after cleaning.
        if (cleaned.Length > 48)
        {
            cleaned = cleaned[..48].Trim();
        }

        if (cleaned.Length == 0)
        {
            cleaned = "modpack";
        }

        // Reserved device names get a leading underscore, so "con" becomes "_con". The check is
        // case-insensitive and looks only at the whole name.
        if (new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" }
            .Contains(cleaned, StringComparer.OrdinalIgnoreCase))
        {
            cleaned = "_" + cleaned;
        }

        return cleaned;
    }

    private static string SafeCombine(string root, string relative)
    {
        // Leading slashes are stripped first, so "/mods/a.jar" is treated as "mods/a.jar".
        string rel = relative.Replace('\\', '/').TrimStart('/');
        // Any path containing "..", even inside a file name, or containing a colon, or rooted, is
        // refused before it is combined.
        if (rel.Length == 0 || rel.Contains("..", StringComparison.Ordinal) || rel.Contains(':') || Path.IsPathRooted(rel))
        {
            throw new LauncherException("整合包包含非法路径：" + relative);
        }

        // The root gets a trailing separator so that a sibling such as "inst-2" cannot pass a
        // prefix check against "inst".
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string combined = Path.GetFullPath(Path.Combine(rootFull, rel));
        // The check runs on the fully resolved path. Anything that resolves outside the root
        // throws, and the comparison ignores case.
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new LauncherException("整合包包含非法路径（zip-slip）：" + relative);
        }

        return combined;
    }

    /// <summary>
    /// The first entry that equals the name, or ends with "/" plus the name, is returned, compared
    /// case-insensitively. With several matches, archive order decides.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string fileName)
        => archive.Entries.FirstOrDefault(e =>
            string.Equals(e.FullName.Replace('\\', '/'), fileName, StringComparison.OrdinalIgnoreCase)
            || e.FullName.Replace('\\', '/').EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null both when the entry is missing and when it is not valid JSON, so callers treat
    /// an unreadable manifest as absent.
    /// </summary>
    private static JsonNode? ReadJsonEntry(ZipArchive archive, string fileName)
    {
        ZipArchiveEntry? entry = FindEntry(archive, fileName);
        if (entry is null)
        {
            return null;
        }

        using Stream stream = entry.Open();
        using StreamReader reader = new(stream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns an object. A missing file, invalid JSON, a non-object root or an I/O error
    /// all give an empty object, so callers read defaults instead of handling failures.
    /// </summary>
    private static JsonObject ReadJsonFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new JsonObject();
            }

            string text = File.ReadAllText(path);
            return (JsonNode.Parse(text) as JsonObject) ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
        catch (IOException)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Written without a byte-order mark. Creating the folder first lets this run even if
    /// extraction never created it.
    /// </summary>
    private static void WriteMetadata(string instanceDir, JsonObject metadata)
    {
        Directory.CreateDirectory(instanceDir);
        File.WriteAllText(Path.Combine(instanceDir, MetadataFileName), metadata.ToJsonString(IndentedJson), new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns a name relative to the instance folder. It looks only at the root, in the order png,
    /// jpg, jpeg, and runs after extraction so an icon from the pack is found.
    /// </summary>
    private static string? FindIcon(string instanceDir)
    {
        string[] candidates = { "icon.png", "icon.jpg", "icon.jpeg" };
        foreach (string candidate in candidates)
        {
            if (File.Exists(Path.Combine(instanceDir, candidate)))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// SHA-512 is checked first. The stream is then rewound for SHA-1, and hex is compared ignoring
    /// case. With neither hash given, an existing file passes. I/O errors count as a mismatch.
    /// </summary>
    private static async Task<bool> VerifyHashAsync(string path, string? sha1, string? sha512, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // The stream opens with an 80 KiB buffer in asynchronous mode and allows other
            // readers.
            await using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 80, true);
            if (!string.IsNullOrWhiteSpace(sha512))
            {
                byte[] hash = await SHA512.HashDataAsync(fs, ct).ConfigureAwait(false);
                if (!Convert.ToHexString(hash).Equals(sha512, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(sha1))
            {
                fs.Position = 0;
                byte[] hash = await SHA1.HashDataAsync(fs, ct).ConfigureAwait(false);
                if (!Convert.ToHexString(hash).Equals(sha1, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Path.GetFileName drops any directory part after backslashes are turned into slashes.
        // Characters still forbidden are replaced with '_'.
        string filtered = Path.GetFileName((name ?? "").Replace('\\', '/'));
        foreach (char bad in Path.GetInvalidFileNameChars())
        {
            filtered = filtered.Replace(bad, '_');
        }

        return filtered.Trim();
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Access and I/O errors are swallowed, so cleanup after a failed download never replaces the
    /// original error.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Swallowing errors here keeps the finally blocks from hiding the exception that triggered the
    /// cleanup.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    #endregion

    /// <summary>
    /// Holds the index fields needed after parsing. Files stays as raw JSON and is filtered later
    /// in DownloadIndexFilesAsync.
    /// </summary>
    private sealed record ParsedIndex(string Name, string VersionId, string McVersion, InstallKind LoaderKind, string? LoaderVersion, JsonArray Files);
}
