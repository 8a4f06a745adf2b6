/*
 * Gives the windows one entry point over the core services. Each method reads paths and
 * preferences from the shared AppConfig, forwards to the matching core service, and raises
 * StatusChanged around long steps. The version manifest is cached for ten minutes as a shared
 * task. Launching takes two calls: PrepareLaunchAsync checks the account, chooses or downloads a
 * Java runtime within the loader's cap and builds the command. StartGame then runs it, records
 * play statistics and reports the exit through GameExited. Mod and modpack operations pick their
 * target directory from the version-isolation setting.
 */
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Aurora.Core;

namespace Aurora.App.Services;

/// <summary>窗口使用的统一门面：转发 Aurora.Core 并把模组加载器/整合包接上。</summary>
public sealed class LauncherFacade
{
    public AppServices Services { get; }
    public AppConfig Config => Services.Config;

    public event Action<string>? StatusChanged;
    public event Action<GameSession>? GameStarted;
    public event Action<GameSession, int>? GameExited;

    public LauncherFacade(AppServices services)
    {
        Services = services;
    }

    public void SetStatus(string text) => StatusChanged?.Invoke(text);

    // ===== 版本 =====

    private Task<VersionManifest>? _manifestTask;
    /// <summary>
    /// Marks when _manifestTask was started; the ten-minute window is measured from the request
    /// start, not its completion.
    /// </summary>
    private DateTime _manifestAt;

    /// <summary>清单请求有短时缓存，浏览兼容性/安装时不会反复打网。</summary>
    public async Task<VersionManifest> GetManifestAsync(bool force = false, CancellationToken ct = default)
    {
        // Callers inside the window await the same task, so concurrent requests share one
        // download, and a request that is still in flight is reused rather than repeated.
        if (!force && _manifestTask != null && DateTime.UtcNow - _manifestAt < TimeSpan.FromMinutes(10))
            return await _manifestTask;
        _manifestTask = Services.Repository.GetManifestAsync(force, ct);
        _manifestAt = DateTime.UtcNow;
        // A failed request clears the cache, so the next call retries instead of rethrowing the
        // stored failure for ten minutes.
        try { return await _manifestTask; }
        catch { _manifestTask = null; throw; }
    }

    public Task<JsonObject> ResolveAsync(string versionId, CancellationToken ct = default) =>
        Services.Repository.ResolveAsync(versionId, Config.GameDirectory, ct);

    public List<InstalledVersion> ScanInstalled()
    {
        var list = Services.Repository.ScanInstalled(Config.GameDirectory).ToList();
        // Play statistics live in the config, keyed by version id; isolation and an instance's
        // loader in the instance's own metadata.
        foreach (var v in list)
        {
            v.PlayCount = Config.PlayCount.GetValueOrDefault(v.Id);
            v.LastPlayedUnix = Config.LastPlayed.GetValueOrDefault(v.Id);
            v.IsIsolated = Services.IsIsolated(v.Id);
            // A Forge or NeoForge instance's id and main class name no loader: its metadata does.
            if (FileUtil.ReadJsonNode(Path.Combine(Config.GameDirectory, "versions", v.Id, ModpackService.MetadataFileName), null) is JsonObject meta
                && Enum.TryParse<InstallKind>(meta.Str("loaderKind"), out var kind))
            {
                v.Loader = LoaderName(kind);
                v.LoaderVersion = meta.Str("loaderVersion");
            }
        }
        return list;
    }

    public bool IsInstalled(string versionId) =>
        Services.Repository.IsInstalled(Config.GameDirectory, versionId);

    public async Task<int> RequiredJavaAsync(string versionId, CancellationToken ct = default) =>
        await Services.LaunchService.GetRequiredJavaMajorAsync(Config.GameDirectory, versionId, ct);

    public async Task<string> InstallVanillaAsync(string versionId, IProgressReporter reporter, CancellationToken ct = default)
    {
        StatusChanged?.Invoke("正在安装 Minecraft " + versionId);
        var id = await Services.InstallService.InstallVanillaAsync(Config.GameDirectory, versionId, reporter, ct);
        StatusChanged?.Invoke("Minecraft " + id + " 安装完成");
        return id;
    }

    public async Task<string> InstallLoaderAsync(string mcVersion, InstallKind kind, string? loaderVersion,
        IProgressReporter reporter, CancellationToken ct = default)
    {
        var name = LoaderName(kind);
        StatusChanged?.Invoke($"正在安装 {name}（{mcVersion}）");
        var request = new VersionInstallRequest
        {
            GameDirectory = Config.GameDirectory,
            VersionId = mcVersion,
            Kind = kind,
            LoaderVersion = string.IsNullOrWhiteSpace(loaderVersion) ? null : loaderVersion,
            Source = Config.Source,
            JavaPath = string.IsNullOrEmpty(Config.JavaPath) ? null : Config.JavaPath
        };
        var id = await Services.InstallService.InstallWithLoaderAsync(request, reporter, ct);
        StatusChanged?.Invoke(name + " 安装完成");
        return id;
    }

    /// <summary>
    /// The pages' name of a loader, for status messages and instance metadata; any kind outside the
    /// four loaders shows the vanilla label.
    /// </summary>
    private static string LoaderName(InstallKind kind) => kind switch { InstallKind.Fabric => "Fabric", InstallKind.Quilt => "Quilt",
        InstallKind.Forge => "Forge", InstallKind.NeoForge => "NeoForge", _ => "原版" };

    public Task<List<string>> GetLoaderVersionsAsync(InstallKind kind, string mcVersion, CancellationToken ct = default) =>
        Services.InstallService.GetLoaderVersionsAsync(kind, mcVersion, ct);

    // ===== Java =====

    /// <summary>The runtimes downloaded under RuntimeDirectory are always found, and the chosen Java too, once each.</summary>
    public IReadOnlyList<JavaRuntime> DetectJava(string? extra = null)
    {
        var found = Services.Java.Detect(extra ?? Config.RuntimeDirectory);
        return extra != null || string.IsNullOrEmpty(Config.JavaPath)
               || found.Any(r => string.Equals(r.Path, Config.JavaPath, StringComparison.OrdinalIgnoreCase))
            ? found
            : found.Concat(Services.Java.Detect(Config.JavaPath)).DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<JavaRuntime> EnsureJavaAsync(int major, IProgressReporter reporter, CancellationToken ct = default)
    {
        StatusChanged?.Invoke($"正在准备 Java {major}");
        long reported = 0;
        var runtime = await Services.Java.EnsureAsync(major, Config.RuntimeDirectory,
            new Progress<(string label, long done, long total)>(p =>
            {
                // The service reports the bytes done so far while Add takes increments: the stage
                // opens once and each report adds what came since the one before.
                var before = p.total > 0 ? Interlocked.Exchange(ref reported, p.done) : -1;
                if (before == 0) reporter.Begin(ProgressStage.Java, $"下载 Java {major}", p.total);
                reporter.SetDetail(p.label);
                if (before >= 0) reporter.Add(p.done - before);
            }), ct);
        StatusChanged?.Invoke($"Java {major} 就绪（{runtime.Vendor} {runtime.Version}）");
        return runtime;
    }

    // ===== 启动 =====

    public async Task<(LaunchCommand command, JavaRuntime java)> PrepareLaunchAsync(
        string versionId, IProgressReporter reporter, CancellationToken ct = default)
    {
        // Fails before any Java or command work when no account is selected.
        var account = Services.CurrentAccount ?? throw new LauncherException("没有可用账户，请先在账户管理中添加。");
        var required = await Services.LaunchService.GetRequiredJavaMajorAsync(Config.GameDirectory, versionId, ct);
        var loaderName = DetectLoader(versionId);
        var maxJavaMajor = MaxJavaMajorFor(loaderName, required);
        reporter.Begin(ProgressStage.Java, $"检查 Java {required}", 0);
        var installed = DetectJava();
        var runtime = Services.Java.Pick(installed, required, Config.JavaPath, maxJavaMajor);
        // The major-version check runs even when Pick returns a runtime, so one below the
        // requirement still leads to a download.
        if (runtime == null || runtime.Major < required)
        {
            if (!Config.AutoDownloadJava)
                throw new LauncherException($"该版本需要 Java {required}，本机未找到匹配的运行时。请在设置中指定 Java 路径，或开启自动下载。");
            // Downloads the required major: the cap is never below it, so a Fabric version needing
            // Java 17 gives min(17, 21) = 17.
            runtime = await EnsureJavaAsync(Math.Min(required, maxJavaMajor ?? required), reporter, ct);
        }
        reporter.Begin(ProgressStage.Launching, "拼装启动参数", 0);
        var options = new LaunchOptions
        {
            MemoryMb = Config.MemoryMb,
            WindowWidth = Config.WindowWidth,
            WindowHeight = Config.WindowHeight,
            IsolateGameDirectory = Config.IsolateVersions,
            ExtraJvmArgs = Config.ExtraJvmArgs,
            JavaPath = runtime.Path,
            GameDirectory = Config.GameDirectory
        };
        var command = await Services.LaunchService.BuildCommandAsync(Config.GameDirectory, versionId,
            Services.ToCoreAccount(account), options, ct);
        return (command, runtime);
    }

    /// <summary>
    /// NeoForge must be tested before Forge, because "neoforge" contains "forge"; an id such as
    /// "1.20.1-NeoForge-47" yields NeoForge, not Forge. Any id without a loader name yields the
    /// vanilla label.
    /// </summary>
    public static string DetectLoader(string versionId)
    {
        var id = versionId.ToLowerInvariant();
        if (id.Contains("neoforge")) return "NeoForge";
        if (id.Contains("forge")) return "Forge";
        if (id.Contains("quilt")) return "Quilt";
        if (id.Contains("fabric")) return "Fabric";
        return "原版";
    }

    /// <summary>加载器的上限主版本：Fabric/Quilt 最高用到 Java 21（版本本身要求更高时取其要求），其余加载器不设上限。</summary>
    public static int? MaxJavaMajorFor(string loader, int required) => loader switch
    {
        "Fabric" or "Quilt" => Math.Max(required, 21),
        _ => null
    };

    public GameSession StartGame(LaunchCommand command)
    {
        var session = Services.LaunchService.Launch(command, Config.LogDirectory);
        // The Exited handler treats only code 0 as a normal exit; any other code is reported
        // together with its value. It is attached first, so a game that fails at once is still
        // reported.
        session.Exited += code =>
        {
            StatusChanged?.Invoke(code == 0 ? "游戏已退出" : $"游戏异常退出（代码 {code}）");
            GameExited?.Invoke(session, code);
        };
        // Play time is stored as Unix seconds keyed by version id, and the play count starts from
        // 0 for a version that has never been played.
        Config.LastPlayed[command.VersionId] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Config.PlayCount[command.VersionId] = Config.PlayCount.GetValueOrDefault(command.VersionId) + 1;
        // Statistics are saved as soon as the process starts, not on exit, so they persist even if
        // the launcher closes while the game runs.
        Config.Save();
        GameStarted?.Invoke(session);
        StatusChanged?.Invoke("游戏运行中：" + command.VersionId);
        return session;
    }

    // ===== 模组与整合包 =====

    public Task<ModSearchResult> SearchModsAsync(string query, string projectType, string gameVersion,
        string loader, int offset, int limit = 20, CancellationToken ct = default) =>
        Services.Modrinth.SearchAsync(query, projectType, gameVersion, loader, offset, limit, null, ct);

    public Task<List<ModFile>> GetModFilesAsync(string projectId, string projectType, string gameVersion,
        string loader, CancellationToken ct = default) =>
        Services.Modrinth.GetCompatibleFilesAsync(projectId, projectType, gameVersion, loader, ct);

    public async Task<List<string>> InstallModAsync(string projectId, string projectType, string versionId,
        string gameVersion, string loader, IProgressReporter reporter, CancellationToken ct = default)
    {
        // With isolation on, or for an isolated instance, mods go under versions/<versionId>
        // instead of the shared game directory.
        var dir = Path.GetDirectoryName(ModsDirectory(versionId))!;
        return await Services.Modrinth.InstallAsync(projectId, projectType, dir, gameVersion, loader, reporter, ct);
    }

    /// <summary>
    /// Modpacks are always installed as isolated instances, regardless of the isolation setting.
    /// </summary>
    public Task<string> InstallModpackAsync(string archivePath, string instanceName,
        IProgressReporter reporter, CancellationToken ct = default) =>
        Services.Modpacks.InstallMrpackAsync(archivePath, new ModpackInstallOptions
        {
            GameDirectory = Config.GameDirectory,
            InstanceName = instanceName,
            Isolate = true
        }, reporter, ct);

    /// <summary>把已安装的实例导出为 .mrpack 整合包（依赖 Core.Modpacks 的 ExportMrpackAsync）。</summary>
    public async Task ExportModpackAsync(string instanceName, string outputPath,
        IProgressReporter reporter, CancellationToken ct = default)
    {
        var instanceDir = Path.Combine(Config.GameDirectory, "versions", instanceName);
        // Looks up ExportMrpackAsync by reflection and invokes it with (instance directory, output
        // path, reporter, token); a missing method becomes a LauncherException.
        var method = Services.Modpacks.GetType().GetMethod("ExportMrpackAsync");
        if (method == null)
            throw new LauncherException("当前整合包服务不支持导出（缺少 ExportMrpackAsync）。");
        var outcome = method.Invoke(Services.Modpacks, BindingFlags.DoNotWrapExceptions, null, new object?[] { instanceDir, outputPath, reporter, ct }, null);
        // The result is awaited only if the invoked method returns a Task; otherwise the call
        // completes synchronously.
        if (outcome is Task t) await t;
    }

    public List<ModEntry> ScanMods(string versionId)
    {
        return Services.Mods.Scan(ModsDirectory(versionId));
    }

    public string ModsDirectory(string versionId) => Services.ModsDirectory(versionId, Config.IsolateVersions);

    public string? LatestLog(string versionId)
    {
        try
        {
            // Matches files named launch-<versionId>-*.log and returns the newest by last write
            // time, or null when none match; the time part must follow the id, so "1.20.1" does not
            // take the log of "1.20.1-forge-47.2.0".
            return Directory.GetFiles(Config.LogDirectory, "launch-" + versionId + "-*.log")
                .Where(f => Regex.IsMatch(Path.GetFileName(f), "^launch-" + Regex.Escape(versionId) + @"-\d{8}-\d{6}-\d{3}\.log$"))
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }
}
