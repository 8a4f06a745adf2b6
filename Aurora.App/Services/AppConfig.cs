/*
 * Holds the launcher's saved settings: folders, memory, Java, download source, theme, accounts
 * and play statistics. Load reads the json file (a missing or damaged file gives the defaults) and
 * fills empty folders with ones beside that file; Save writes it back, so the next start sees every
 * change. The file lives under the user's application data folder unless Load is given a path.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Aurora.Core;

namespace Aurora.App.Services;

/// <summary>启动器设置（config.json）。</summary>
public sealed class AppConfig
{
    public static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aurora", "config.json");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    [JsonIgnore] public string FilePath { get; private set; } = DefaultPath;

    public string GameDirectory { get; set; } = "";
    public string LogDirectory { get; set; } = "";
    public string RuntimeDirectory { get; set; } = "";
    public string CacheDirectory { get; set; } = "";
    /// <summary>空字符串表示自动选择。</summary>
    public string JavaPath { get; set; } = "";
    public bool AutoDownloadJava { get; set; } = true;
    public int MemoryMb { get; set; } = 4096;
    public int WindowWidth { get; set; } = 854;
    public int WindowHeight { get; set; } = 480;
    public string ExtraJvmArgs { get; set; } = "";
    public bool IsolateVersions { get; set; }
    public bool CloseOnLaunch { get; set; }
    /// <summary>"auto" / "official" / "mirror"。</summary>
    public string DownloadSource { get; set; } = "auto";
    public string Theme { get; set; } = "light";
    public string Accent { get; set; } = "blue";
    public string? LastVersion { get; set; }

    public List<AccountRecord> Accounts { get; set; } = new();
    public int SelectedAccount { get; set; }
    /// <summary>Null when the list is empty or the index is out of range.</summary>
    [JsonIgnore]
    public AccountRecord? CurrentAccount =>
        SelectedAccount >= 0 && SelectedAccount < Accounts.Count ? Accounts[SelectedAccount] : null;

    /// <summary>按版本 id 记录的启动次数与上次启动时间（Unix 秒）。</summary>
    public Dictionary<string, int> PlayCount { get; set; } = new();
    public Dictionary<string, long> LastPlayed { get; set; } = new();

    [JsonIgnore]
    public DownloadSource Source => DownloadSource switch
    {
        "official" => Aurora.Core.DownloadSource.Official,
        "mirror" => Aurora.Core.DownloadSource.Mirror,
        _ => Aurora.Core.DownloadSource.Auto
    };

    public static AppConfig Load(string? path = null)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        AppConfig? config = null;
        try
        {
            if (File.Exists(path)) config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json);
        }
        catch (JsonException)
        {
            // 配置损坏时按默认值启动，下次保存会覆盖它。
        }
        config ??= new AppConfig();
        config.FilePath = path;
        var root = Path.GetDirectoryName(path)!;
        string Or(string value, string name) => string.IsNullOrWhiteSpace(value) ? Path.Combine(root, name) : value;
        config.GameDirectory = Or(config.GameDirectory, ".minecraft");
        config.LogDirectory = Or(config.LogDirectory, "logs");
        config.RuntimeDirectory = Or(config.RuntimeDirectory, "runtime");
        config.CacheDirectory = Or(config.CacheDirectory, "cache");
        return config;
    }

    public void Save() => FileUtil.WriteAllTextAtomic(FilePath, JsonSerializer.Serialize(this, Json));
}
