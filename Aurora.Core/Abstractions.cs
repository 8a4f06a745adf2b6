/*
 * Declares the shared vocabulary and service contracts that the launcher's parts use to talk to
 * each other. The enums cover download source, account kind, progress stage and loader kind. The
 * interfaces cover downloading, installing, Java handling, launching, modpacks, Modrinth search
 * and progress reporting. Install, modpack and Modrinth calls take an optional IProgressReporter,
 * so one reporter can carry updates from any service to a UI that subscribes to Changed. Launching
 * is split in two: BuildCommandAsync produces a LaunchCommand without starting anything, and
 * Launch takes that command.
 */
namespace Aurora.Core;

/// <summary>下载源偏好：自动/官方/镜像优先。</summary>
public enum DownloadSource { Auto, Official, Mirror }

/// <summary>账号类型。</summary>
public enum AccountKind { Offline, Microsoft, AuthlibInjector }

/// <summary>一次启动/安装的阶段，驱动进度 UI。</summary>
public enum ProgressStage
{
    Idle,
    Metadata,
    Libraries,
    Client,
    Assets,
    Java,
    Loader,
    Modpack,
    Mods,
    Launching,
    Done
}

/// <summary>加载器种类。</summary>
public enum InstallKind { Vanilla, Fabric, Quilt, Forge, NeoForge }

public interface IDownloader
{
    /// <summary>当前首选的下载源（官方还是镜像）。</summary>
    DownloadSource Source { get; set; }

    /// <summary>
    /// Three shapes of the same fetch (raw bytes, text, or JSON deserialized into T), each
    /// cancellable through ct.
    /// </summary>
    Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default);
    Task<string> GetStringAsync(string url, CancellationToken ct = default);
    Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default);

    /// <summary>下载到文件（可选 SHA1 校验）。</summary>
    Task<bool> DownloadAsync(string url, string destination, string? sha1 = null,
        long? size = null, IProgress<long>? progress = null, CancellationToken ct = default);

    /// <summary>把官方 URL 替换成当前首选源的 URL。</summary>
    string MirrorUrl(string url);
}

public interface IInstallService
{
    /// <summary>安装原版（返回 versionId）。</summary>
    Task<string> InstallVanillaAsync(string gameDirectory, string versionId,
        IProgressReporter? reporter = null, CancellationToken ct = default);

    /// <summary>安装原版 + 可选加载器，返回最终可启动的 versionId。</summary>
    Task<string> InstallWithLoaderAsync(VersionInstallRequest request,
        IProgressReporter? reporter = null, CancellationToken ct = default);

    /// <summary>
    /// Lists the available versions of the given loader kind for one Minecraft version, for example
    /// to fill a loader picker.
    /// </summary>
    Task<List<string>> GetLoaderVersionsAsync(InstallKind kind, string mcVersion, CancellationToken ct = default);
}

public interface IJavaService
{
    /// <summary>探测本机/给定路径下所有 Java 运行时。</summary>
    IReadOnlyList<JavaRuntime> Detect(string? extraPath = null);

    /// <summary>按 MC 所需大版本挑最匹配且最新的一个。</summary>
    JavaRuntime? Pick(IEnumerable<JavaRuntime> runtimes, int requiredMajor,
        string? preferredPath = null, int? maxMajor = null);

    /// <summary>确保对应大版本的 Java 可用（必要时下载到 installRoot）。</summary>
    Task<JavaRuntime> EnsureAsync(int major, string installRoot,
        IProgress<(string Stage, long Done, long Total)>? progress = null,
        CancellationToken ct = default);
}

public interface ILaunchService
{
    /// <summary>组装并返回可执行的命令与环境（不实际启动，便于展示/调试）。</summary>
    Task<LaunchCommand> BuildCommandAsync(string gameDirectory, string versionId, Account account,
        LaunchOptions options, CancellationToken ct = default);

    /// <summary>
    /// Unlike the other members this is synchronous; it starts the game from a prepared
    /// LaunchCommand and returns a GameSession, with logs placed under logDirectory.
    /// </summary>
    GameSession Launch(LaunchCommand command, string logDirectory);

    /// <summary>读取版本所需的 Java 大版本。</summary>
    Task<int> GetRequiredJavaMajorAsync(string gameDirectory, string versionId, CancellationToken ct = default);

    /// <summary>崩溃日志初筛，返回疑似原因列表。</summary>
    List<string> AnalyzeCrash(string logText);
}

public interface IModpackService
{
    Task<string> InstallMrpackAsync(string archivePath, ModpackInstallOptions options,
        IProgressReporter? reporter = null, CancellationToken ct = default);
}

public interface IModrinthClient
{
    /// <summary>
    /// Results are paged by offset and limit, so the defaults return the first 20 hits; projectType
    /// defaults to "mod", and null gameVersion or loader leave that filter unset.
    /// </summary>
    Task<ModSearchResult> SearchAsync(string query, string projectType = "mod",
        string? gameVersion = null, string? loader = null,
        int offset = 0, int limit = 20, string? sort = null,
        CancellationToken ct = default);

    Task<ModProjectSummary> GetProjectAsync(string idOrSlug, CancellationToken ct = default);

    /// <summary>安装项目（解析并下载支持所选 MC 版本+加载器的文件），返回已安装的文件名列表。</summary>
    Task<List<string>> InstallAsync(string projectId, string projectType, string targetDirectory,
        string gameVersion, string loader, IProgressReporter? reporter = null, CancellationToken ct = default);

    /// <summary>列出某个项目在给定 MC 版本（可选限定加载器）下可用的文件。</summary>
    Task<List<ModFile>> GetCompatibleFilesAsync(string projectId, string projectType,
        string? gameVersion, string? loader, CancellationToken ct = default);
}

/// <summary>
/// 进度上报契约。UI 订阅 Changed，拿到当前进度快照。
/// 服务只依赖这个接口，不依赖任何进度条控件。
/// </summary>
public interface IProgressReporter
{
    /// <summary>
    /// The latest snapshot, the same type that Changed delivers, so a late subscriber can read
    /// state without waiting for an event.
    /// </summary>
    ProgressSnapshot Current { get; }
    /// <summary>
    /// Opens a stage; total (bytes) and files default to 0 for stages without known sizes, and
    /// later Add and FileDone calls count toward them.
    /// </summary>
    void Begin(ProgressStage stage, string stageText, long total = 0, int files = 0);
    void Add(long bytes);           // 累加已完成字节
    void FileDone();                // 一个文件完成
    void SetDetail(string detail);  // 细节文字（当前文件名等）
    event Action<ProgressSnapshot> Changed;
}
