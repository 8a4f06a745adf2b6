/*
 * Describes the version catalogue, scanned installed versions, install requests, launch settings,
 * detected Java runtimes, the assembled launch command and a running game. Most types are plain
 * mutable holders with defaults, so a new instance never has null strings or lists unless a
 * property is marked nullable. GameSession alone has behaviour: the assembly that owns it raises
 * OutputLine once per output line and Exited once at the end, and code outside that assembly
 * can only read its running state and subscribe to its events.
 */

namespace Aurora.Core;

// ---------------------------------------------------------------------------
// 版本清单 / 已安装版本
// ---------------------------------------------------------------------------

/// <summary>piston-meta 的 version_manifest_v2.json 里 versions[] 的一条。</summary>
public sealed class VersionManifestEntry
{
    /// <summary>
    /// Being required, Id, Type and Url must be set in the object initializer, so an entry cannot
    /// be created without them.
    /// </summary>
    public required string Id { get; init; }
    public required string Type { get; init; }   // release, snapshot, old_beta, old_alpha
    public required string Url { get; init; }     // 指向该版本的 .json
    public string? Sha1 { get; init; }
    /// <summary>
    /// Not required, so it stays at the default DateTimeOffset value when it is not set.
    /// </summary>
    public DateTimeOffset ReleaseTime { get; init; }

    /// <summary>
    /// An exact, case-sensitive match, so only "release" is true; snapshot, old_beta and old_alpha
    /// are all false.
    /// </summary>
    public bool IsRelease => Type == "release";
}

public sealed class VersionManifest
{
    public string LatestRelease { get; set; } = "";
    public string LatestSnapshot { get; set; } = "";
    public List<VersionManifestEntry> Versions { get; set; } = new();
}

/// <summary>.minecraft/versions/ 下扫出来的一个条目。</summary>
public sealed class InstalledVersion
{
    public string Id { get; set; } = "";             // 版本文件夹名
    public string BaseVersion { get; set; } = "";    // 继承的原版（原版就是它自己）
    public string Loader { get; set; } = "原版";      // 原版 / Fabric / Forge / NeoForge / Quilt / OptiFine
    public string LoaderVersion { get; set; } = "";
    public string JsonPath { get; set; } = "";
    /// <summary>
    /// Stays 0 until it is set.
    /// </summary>
    public long LastPlayedUnix { get; set; }
    public int PlayCount { get; set; }
    public bool IsIsolated { get; set; }
}

/// <summary>安装请求：要装哪个原版 + 要不要装加载器。</summary>
public sealed class VersionInstallRequest
{
    public string VersionId { get; set; } = "";      // 例如 "1.21.4"
    public InstallKind Kind { get; set; }
    public string? LoaderVersion { get; set; }
    public string GameDirectory { get; set; } = "";
    public string? JavaPath { get; set; }
    public DownloadSource Source { get; set; }
    public string? DisplayName { get; set; }
}

// ---------------------------------------------------------------------------
// 启动参数
// ---------------------------------------------------------------------------

public sealed class LaunchOptions
{
    /// <summary>
    /// In megabytes; the default 4096 is 4 GB.
    /// </summary>
    public int MemoryMb { get; set; } = 4096;
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 800;
    public bool Fullscreen { get; set; }
    public string ExtraJvmArgs { get; set; } = "";
    public string ExtraGameArgs { get; set; } = "";
    public string GameDirectory { get; set; } = "";
    public bool IsolateGameDirectory { get; set; }
    public string? JavaPath { get; set; }
    public string? ServerAddress { get; set; }       // 直连服务器
    public int? ServerPort { get; set; }
}

// ---------------------------------------------------------------------------
// Java
// ---------------------------------------------------------------------------

public sealed class JavaRuntime
{
    public string Path { get; set; } = "";
    public string Version { get; set; } = "";        // 1.8.0_412 / 21.0.3
    /// <summary>
    /// Kept apart from Version because the version strings come in different styles, as in
    /// 1.8.0_412 and 21.0.3.
    /// </summary>
    public int Major { get; set; }
    public string Vendor { get; set; } = "";
    public bool IsJre { get; set; }
    public string Home { get; set; } = "";
    public string Source { get; set; } = "";
}

// ---------------------------------------------------------------------------
// 启动产物
// ---------------------------------------------------------------------------

/// <summary>一次启动的完整命令。</summary>
public sealed class LaunchCommand
{
    public string JavaPath { get; set; } = "";
    /// <summary>
    /// Holds one argument per element, separate from JavaPath.
    /// </summary>
    public List<string> Arguments { get; set; } = new();
    public string WorkingDirectory { get; set; } = "";
    public string VersionId { get; set; } = "";
    public string MainClass { get; set; } = "";
    public int RequiredJavaMajor { get; set; }
}

/// <summary>正在运行的游戏。</summary>
public sealed class GameSession
{
    public string VersionId { get; init; } = "";
    public int ProcessId { get; init; }
    public string LogPath { get; init; } = "";
    /// <summary>
    /// Defaults to the local time when the object is created, unless the initializer sets it.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Starts true, and only EmitExited sets it to false; the internal setter keeps outside code
    /// read-only.
    /// </summary>
    public bool IsRunning { get; internal set; } = true;
    public int? ExitCode { get; internal set; }

    public event Action<string>? OutputLine;
    public event Action<int>? Exited;

    /// <summary>
    /// With no subscribers, the null-conditional call drops the line silently.
    /// </summary>
    internal void EmitLine(string line) => OutputLine?.Invoke(line);
    internal void EmitExited(int code)
    {
        // The state is updated before Exited runs, so a handler that reads IsRunning or ExitCode
        // sees the final values.
        IsRunning = false;
        ExitCode = code;
        Exited?.Invoke(code);
    }
}
