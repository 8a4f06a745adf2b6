/*
 * Builds the core services once and holds them for the windows: the config, the downloader with
 * the configured source, the version repository, install, launch and sign-in services, Java, the
 * mod catalogue, modpacks, mods and the facade over them. Every HttpClient made here goes through
 * RedirectHandler. Accounts cross between the config's records and Core.Account here, and the mods
 * folder of a version is chosen here: an isolated version or instance keeps its own.
 */
using System.IO;
using System.Net.Http;
using Aurora.Core;

namespace Aurora.App.Services;

/// <summary>程序用到的全部服务，启动时创建一次。</summary>
public sealed class AppServices
{
    public AppConfig Config { get; }
    public IDownloader Downloader { get; }
    public VersionRepository Repository { get; }
    public IInstallService InstallService { get; }
    public ILaunchService LaunchService { get; }
    public IJavaService Java { get; }
    public ModrinthClient Modrinth { get; }
    public ModpackService Modpacks { get; }
    public ModManager Mods { get; }
    public AccountService Accounts { get; }
    public LauncherFacade Launcher { get; }

    public string Version => typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private AppServices(AppConfig config)
    {
        Config = config;
        // The facade only holds these services; the installer below asks it for the known Java.
        Launcher = new LauncherFacade(this);
        var http = new HttpClient(new RedirectHandler());
        Downloader = new Downloader { Source = config.Source };
        Repository = new VersionRepository(Downloader, config.CacheDirectory);
        Java = new JavaService();
        // An installer with no Java named runs on one the launcher knows: downloaded or chosen in settings.
        InstallService = new InstallService(Downloader, Repository, Java, config.CacheDirectory, () => Launcher.DetectJava());
        LaunchService = new LaunchService(Repository, Downloader, config.CacheDirectory);
        Accounts = new AccountService(http);
        Modrinth = new ModrinthClient(Downloader, http);
        Modpacks = new ModpackService(Downloader, InstallService, config.CacheDirectory);
        Mods = new ModManager();
    }

    /// <summary>Loads the config from its usual place unless one is given.</summary>
    public static AppServices Create(AppConfig? config = null) => new(config ?? AppConfig.Load());

    public AccountRecord? CurrentAccount => Config.CurrentAccount;

    public Account ToCoreAccount(AccountRecord record) => new()
    {
        Kind = record.Kind,
        Name = record.Name,
        Uuid = record.Uuid,
        AccessToken = record.AccessToken,
        RefreshToken = record.RefreshToken,
        ExpiresAt = record.ExpiresAt,
        SkinModel = record.SkinModel,
        AuthServer = record.AuthServer,
        Xuid = record.Xuid
    };

    /// <summary>登录得到的账户：同类型同 UUID（外置还要同服务器）的记录被替换，否则追加；随后选中并保存。</summary>
    public void SaveCoreAccount(Account account)
    {
        var record = new AccountRecord
        {
            Kind = account.Kind,
            Name = account.Name,
            Uuid = account.Uuid,
            AccessToken = account.AccessToken,
            RefreshToken = account.RefreshToken,
            ExpiresAt = account.ExpiresAt,
            SkinModel = account.SkinModel,
            AuthServer = account.AuthServer,
            Xuid = account.Xuid
        };
        var index = Config.Accounts.FindIndex(a => a.Kind == record.Kind && a.Uuid == record.Uuid && a.AuthServer == record.AuthServer);
        if (index >= 0) Config.Accounts[index] = record;
        else { Config.Accounts.Add(record); index = Config.Accounts.Count - 1; }
        Config.SelectedAccount = index;
        Config.Save();
    }

    /// <summary>整合包实例在 aurora-instance.json 里标记 "isolated": true。</summary>
    public bool IsIsolated(string versionId) => Aurora.Core.LaunchService.IsIsolatedInstance(Config.GameDirectory, versionId);

    /// <summary>隔离时（设置开启或实例自身标记）用 versions/&lt;id&gt;/mods，否则用游戏目录下的 mods。</summary>
    public string ModsDirectory(string versionId, bool isolate) =>
        Path.Combine(isolate || IsIsolated(versionId) ? Path.Combine(Config.GameDirectory, "versions", versionId) : Config.GameDirectory, "mods");
}
