/*
 * Tests the AppServices facade over a config file that NewServices places in a new temp folder for
 * each test, so no state crosses tests. The first class needs no network: it covers config saving,
 * account conversion and replacement, and the details that version scanning reports. WriteVersion
 * fakes an installed version by writing its JSON straight under versions/ID. The second class
 * joins the Stubs collection and reuses both helpers to run install, Java download, launch, mod,
 * log and modpack flows through the facade.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Aurora.App.Services;
using Aurora.Core;

namespace Aurora.Tests;

public class AppServicesTests
{
    /// <summary>
    /// Each call gets a unique root from a GUID in "N" form, and config.json sits inside it.
    /// Nothing is written until Save is called.
    /// </summary>
    internal static AppServices NewServices()
    {
        var root = Path.Combine(Path.GetTempPath(), "aurora-app-" + Guid.NewGuid().ToString("N"));
        return AppServices.Create(AppConfig.Load(Path.Combine(root, "config.json")));
    }

    /// <summary>
    /// Writes versions/ID/ID.json with "id" set to ID, overriding any id the caller put in the
    /// JsonObject. The optional aurora-instance.json marker is what the isolation checks in the
    /// later tests depend on.
    /// </summary>
    internal static void WriteVersion(string gameDir, string id, JsonObject json, bool isolatedInstance = false)
    {
        var dir = Path.Combine(gameDir, "versions", id);
        Directory.CreateDirectory(dir);
        json["id"] = id;
        File.WriteAllText(Path.Combine(dir, id + ".json"), json.ToJsonString());
        if (isolatedInstance) File.WriteAllText(Path.Combine(dir, "aurora-instance.json"), """{"isolated": true}""");
    }

    [Fact]
    public void ConfigIsSavedAndLoadedByTheNextStart()
    {
        var config = NewServices().Config;
        // By default the game directory is a .minecraft folder next to the config file.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(config.FilePath)!, ".minecraft"), config.GameDirectory);
        config.MemoryMb = 6144;
        config.DownloadSource = "mirror";
        config.Theme = "dark";
        config.Accounts.Add(AccountRecord.CreateOffline("Alex"));
        config.PlayCount["1.20.1"] = 2;
        config.Save();

        // Loading from the same path must return the saved values, and CurrentAccount resolves to
        // the one account that was added.
        var loaded = AppConfig.Load(config.FilePath);
        Assert.Equal((6144, "dark", "Alex", 2), (loaded.MemoryMb, loaded.Theme, loaded.CurrentAccount?.Name, loaded.PlayCount["1.20.1"]));
        // The saved "mirror" text becomes DownloadSource.Mirror on the downloader that AppServices
        // builds.
        Assert.Equal(DownloadSource.Mirror, AppServices.Create(loaded).Downloader.Source);

        // When the JSON is damaged, loading falls back to defaults instead of throwing; 4096 is
        // the default memory in MB.
        File.WriteAllText(config.FilePath, "{ damaged");
        Assert.Equal(4096, AppConfig.Load(config.FilePath).MemoryMb);
    }

    [Fact]
    public void OfflineAccountHasTheNameBasedUuid()
    {
        var record = AccountRecord.CreateOffline("Notch");
        var account = NewServices().ToCoreAccount(record);
        // The offline UUID is expected to be this fixed value for the name "Notch", so the same
        // name always gives the same UUID.
        Assert.Equal((AccountKind.Offline, "Notch", "b50ad385829d3141a2167e7d7539ba7f"), (account.Kind, account.Name, account.Uuid));
    }

    [Fact]
    public void SaveCoreAccountReplacesTheSameAccountAndSelectsIt()
    {
        var services = NewServices();
        // Steve is at index 0, and the first Microsoft save adds u1 after him. Then the selection
        // is moved back to Steve.
        services.Config.Accounts.Add(AccountRecord.CreateOffline("Steve"));
        services.SaveCoreAccount(new Account { Kind = AccountKind.Microsoft, Uuid = "u1", Name = "Old", AccessToken = "t1" });
        services.Config.SelectedAccount = 0;
        var expires = DateTimeOffset.Now.AddHours(1);
        // The second save uses the same kind and UUID. It must replace the u1 entry rather than
        // add a third one, and it must move the selection back to that entry.
        services.SaveCoreAccount(new Account { Kind = AccountKind.Microsoft, Uuid = "u1", Name = "New", AccessToken = "t2",
            RefreshToken = "r2", ExpiresAt = expires, SkinModel = "slim", Xuid = "x2" });

        // Reading the file again proves that SaveCoreAccount also wrote the config to disk.
        var loaded = AppConfig.Load(services.Config.FilePath);
        Assert.Equal(2, loaded.Accounts.Count);
        // KindText for a Microsoft account is the text for "Microsoft account".
        Assert.Equal(("New", "t2", "微软账户"), (loaded.CurrentAccount!.Name, loaded.CurrentAccount.AccessToken, loaded.CurrentAccount.KindText));
        var account = services.ToCoreAccount(loaded.CurrentAccount);
        // The refresh token, expiry, skin model and XUID must survive the round trip through
        // AccountRecord and the file.
        Assert.Equal(("r2", expires, "slim", "x2"), (account.RefreshToken, account.ExpiresAt, account.SkinModel, account.Xuid));
    }

    [Fact]
    public async Task PrepareLaunchWithoutAccountFails()
    {
        var ex = await Assert.ThrowsAsync<LauncherException>(() =>
            NewServices().Launcher.PrepareLaunchAsync("1.20.1", new ProgressReporter()));
        // Nothing is installed in this fresh folder, yet the error must be about having no usable
        // account.
        Assert.Contains("没有可用账户", ex.Message);
    }

    [Fact]
    public void ScanInstalledCarriesLoaderNamesPlayStatisticsAndIsolation()
    {
        var services = NewServices();
        var game = services.Config.GameDirectory;
        WriteVersion(game, "1.20.1", new JsonObject { ["mainClass"] = "net.minecraft.client.main.Main" });
        // The Fabric id follows the fabric-loader-LOADER-MC pattern, and its loader version is
        // read from that pattern.
        WriteVersion(game, "fabric-loader-0.15.11-1.20.1", new JsonObject { ["inheritsFrom"] = "1.20.1", ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient" });
        // Pack names its loader only through "type": "neoforge", and it carries the isolation
        // marker.
        WriteVersion(game, "Pack", new JsonObject { ["inheritsFrom"] = "1.20.4", ["type"] = "neoforge" }, isolatedInstance: true);
        services.Config.PlayCount["fabric-loader-0.15.11-1.20.1"] = 3;
        services.Config.LastPlayed["fabric-loader-0.15.11-1.20.1"] = 1_700_000_000;

        var byId = services.Launcher.ScanInstalled().ToDictionary(v => v.Id);
        var fabric = byId["fabric-loader-0.15.11-1.20.1"];
        // Play count and last-played time come from the config dictionaries, which are keyed by
        // version id. Without a marker the version is not isolated.
        Assert.Equal(("Fabric", "0.15.11", 3, 1_700_000_000L, false), (fabric.Loader, fabric.LoaderVersion, fabric.PlayCount, fabric.LastPlayedUnix, fabric.IsIsolated));
        // A plain version is labelled with the text for "vanilla", and it has zero plays when it
        // has no entry.
        Assert.Equal(("原版", 0), (byId["1.20.1"].Loader, byId["1.20.1"].PlayCount));
        Assert.Equal(("NeoForge", true), (byId["Pack"].Loader, byId["Pack"].IsIsolated));
    }
}

/// <summary>
/// These tests need the stub servers to download versions, Java and mods, so the class joins the
/// shared Stubs collection.
/// </summary>
[Collection("Stubs")]
public class AppServicesStubTests
{
    public AppServicesStubTests(StubFixture _) { }

    [Fact]
    public async Task PrepareLaunchWithAccountBuildsTheCommand()
    {
        var services = AppServicesTests.NewServices();
        services.Config.Accounts.Add(AccountRecord.CreateOffline("Alex"));
        var id = await services.Launcher.InstallVanillaAsync("1.20.1", new ProgressReporter());

        // PrepareLaunchAsync returns both the command and the Java runtime it chose. For 1.20.1
        // the test requires major version 17 or newer.
        var (command, java) = await services.Launcher.PrepareLaunchAsync(id, new ProgressReporter());
        Assert.True(java.Major >= 17);
        Assert.Equal((id, java.Path), (command.VersionId, command.JavaPath));
        Assert.Contains("Alex", command.Arguments);
        // CreateOffline gives the same UUID for the same name, so this is the UUID of the account
        // added above.
        Assert.Contains(AccountRecord.CreateOffline("Alex").Uuid, command.Arguments);
    }

    [Fact]
    public async Task DownloadedJavaIsFoundByTheNextDetectionBesideTheChosenOne()
    {
        var services = AppServicesTests.NewServices();
        // Java 17 is downloaded first and set as the chosen path. Java 21 is then downloaded into
        // RuntimeDirectory.
        services.Config.JavaPath = (await services.Launcher.EnsureJavaAsync(17, new ProgressReporter())).Path;
        var runtime = await services.Launcher.EnsureJavaAsync(21, new ProgressReporter());
        Assert.StartsWith(services.Config.RuntimeDirectory, runtime.Path);
        var paths = services.Launcher.DetectJava().Select(r => r.Path).ToList();
        // Assert.Single with a value requires exactly one match, so detection must list each
        // runtime once, with no duplicates.
        Assert.Single(paths, runtime.Path);
        Assert.Single(paths, services.Config.JavaPath);
    }

    [Fact]
    public async Task ForgeInstallRunsOnTheDownloadedJava()
    {
        var services = AppServicesTests.NewServices();
        // Java 17 is downloaded first so that the Forge install has a runtime to run on.
        await services.Launcher.EnsureJavaAsync(17, new ProgressReporter());
        var id = await services.Launcher.InstallLoaderAsync("1.20.1", InstallKind.Forge, "47.1.0", new ProgressReporter());
        Assert.Contains(services.Launcher.ScanInstalled(), v => v.Id == id && v.Loader == "Forge");
    }

    [Fact]
    public async Task ForgeZipPackInstallsOnTheDownloadedJavaAndIsListedAsForge()
    {
        var services = AppServicesTests.NewServices();
        await services.Launcher.EnsureJavaAsync(17, new ProgressReporter());
        var pack = Path.Combine(Path.GetDirectoryName(services.Config.FilePath)!, "forge.zip");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            w.Write("""{"minecraft": {"version": "1.20.1", "modLoaders": [{"id": "forge-47.2.0"}]}}""");

        var id = await services.Launcher.InstallModpackAsync(pack, "Forge Pack", new ProgressReporter());
        var instance = services.Launcher.ScanInstalled().Single(v => v.Id == id);
        // The loader version is taken from the "forge-" id, and a modpack instance is reported as
        // isolated.
        Assert.Equal(("Forge", "47.2.0", true), (instance.Loader, instance.LoaderVersion, instance.IsIsolated));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public async Task InstallModGoesToTheModsDirectory(bool isolateSetting, bool isolatedInstance, bool own)
    {
        var services = AppServicesTests.NewServices();
        var game = services.Config.GameDirectory;
        services.Config.IsolateVersions = isolateSetting;
        AppServicesTests.WriteVersion(game, "Pack", new JsonObject { ["inheritsFrom"] = "1.20.1" }, isolatedInstance);

        // The install is asked for project "tiny-map" for Pack on 1.20.1 with the fabric loader.
        // The test then expects two files.
        var names = await services.Launcher.InstallModAsync("tiny-map", "mod", "Pack", "1.20.1", "fabric", new ProgressReporter());
        var dir = services.Launcher.ModsDirectory("Pack");
        Assert.Equal(own ? Path.Combine(game, "versions", "Pack", "mods") : Path.Combine(game, "mods"), dir);
        // Both sides are sorted, so ScanMods must list exactly the returned file names in any
        // order.
        Assert.Equal(names.Order(), services.Launcher.ScanMods("Pack").Select(m => m.FileName).Order());
        Assert.Equal(2, names.Count);
    }

    [Fact]
    public async Task StartGameReportsExitsSavesStatisticsAndFindsItsLog()
    {
        var services = AppServicesTests.NewServices();
        services.Config.Accounts.Add(AccountRecord.CreateOffline("Alex"));
        var id = await services.Launcher.InstallVanillaAsync("1.20.1", new ProgressReporter());
        var (command, _) = await services.Launcher.PrepareLaunchAsync(id, new ProgressReporter());
        var exits = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        // Exit codes are keyed by VersionId in a concurrent dictionary, because the handler may
        // run on a thread other than the test's.
        services.Launcher.GameExited += (session, code) => exits[session.VersionId] = code;

        var game = services.Launcher.StartGame(command);
        // Stopping a running game, as the home page does: kill its process; the exit is reported.
        var running = services.Launcher.StartGame(new LaunchCommand { JavaPath = "sleep", Arguments = { "60" }, WorkingDirectory = services.Config.GameDirectory, VersionId = "stop" });
        System.Diagnostics.Process.GetProcessById(running.ProcessId).Kill(entireProcessTree: true);
        // Waits up to 300 × 100 ms, which is 30 seconds, for both exits to be reported.
        for (var i = 0; i < 300 && exits.Count < 2; i++) await Task.Delay(100);

        Assert.Equal(0, exits[id]);
        // A killed process must report a non-zero exit code.
        Assert.NotEqual(0, exits["stop"]);
        // Adds an empty log whose name begins like this version's logs but belongs to a Forge
        // version. LatestLog(id) must still return the log that this session wrote.
        File.WriteAllText(Path.Combine(services.Config.LogDirectory, "launch-1.20.1-forge-47.2.0-20991231-000000-000.log"), "");
        Assert.Equal(game.LogPath, services.Launcher.LatestLog(id));
        var loaded = AppConfig.Load(services.Config.FilePath);
        // The finished run is saved to the config file as one play, with a last-played time within
        // the last 60 seconds.
        Assert.Equal(1, loaded.PlayCount[id]);
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - loaded.LastPlayed[id], 0, 60);
    }

    [Fact]
    public async Task ModpackImportRunsIsolatedAndExportsThroughTheFacade()
    {
        var services = AppServicesTests.NewServices();
        services.Config.Accounts.Add(AccountRecord.CreateOffline("Alex"));
        var root = Path.GetDirectoryName(services.Config.FilePath)!;
        var pack = Path.Combine(root, "pack.zip");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        {
            // The manifest names no loader. The file under overrides/ should end up in the
            // instance folder.
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open())) w.Write("""{"minecraft": {"version": "1.20.1"}}""");
            using (var w = new StreamWriter(zip.CreateEntry("overrides/config/a.txt").Open())) w.Write("a");
        }

        var id = await services.Launcher.InstallModpackAsync(pack, "Pack", new ProgressReporter());
        var (command, _) = await services.Launcher.PrepareLaunchAsync(id, new ProgressReporter());
        var dir = Path.Combine(services.Config.GameDirectory, "versions", id);
        // An imported modpack runs isolated, so its working directory is versions/ID and not the
        // shared game directory.
        Assert.Equal(dir, command.WorkingDirectory);
        Assert.True(File.Exists(Path.Combine(dir, "config", "a.txt")));

        // The natives folder already exists after PrepareLaunchAsync, so this write succeeds. The
        // export must leave this file out.
        File.WriteAllText(Path.Combine(dir, "natives", "x.dll"), "");
        var output = Path.Combine(root, "out.mrpack");
        await services.Launcher.ExportModpackAsync(id, output, new ProgressReporter());
        using (var exported = ZipFile.OpenRead(output))
            Assert.Equal(new[] { "modrinth.index.json", "overrides/config/a.txt" }, exported.Entries.Select(e => e.FullName).Order());
        // An unknown version id fails with a LauncherException.
        await Assert.ThrowsAsync<LauncherException>(() => services.Launcher.ExportModpackAsync("missing", output, new ProgressReporter()));
    }
}
