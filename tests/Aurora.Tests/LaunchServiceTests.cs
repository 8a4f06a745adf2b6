using System.Collections.Concurrent;
using System.IO.Compression;
using Aurora.Core;

namespace Aurora.Tests;

[Collection("Stubs")]
public sealed class LaunchServiceTests : IDisposable
{
    private const string Main = "net.minecraft.client.main.Main";
    /// <summary>
    /// Each test instance gets its own unique folder, so tests in this class never see each other's
    /// files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-launch-").FullName;
    private readonly Downloader _downloader = new();
    private readonly VersionRepository _repository;
    private readonly LaunchService _launch;

    public LaunchServiceTests(StubFixture stubs)
    {
        _repository = new VersionRepository(_downloader, Cache);
        // The launch service is given the same cache path as the repository. The authlib-injector
        // jar is expected at Cache/authlib-injector.jar.
        _launch = new LaunchService(_repository, _downloader, Cache);
    }

    private string Game => Path.Combine(_root, "game");
    private string Cache => Path.Combine(_root, "cache");

    public void Dispose()
    {
        // Deletion can fail while a launched process still holds a file open. That IOException is
        // swallowed, so cleanup never fails a test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each entry's content is its own name, so any extracted file can be identified by reading it.
    /// </summary>
    private static void MakeJar(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
    }

    /// <summary>Writes versions/id/id.json and its client jar; returns the jar's path.</summary>
    private string WriteVersion(string id, string json)
    {
        // The layout is versions/<id>/<id>.json beside <id>.jar, which is where BuildCommandAsync
        // looks for the version and its client jar.
        var dir = Path.Combine(Game, "versions", id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, id + ".json"), json);
        MakeJar(Path.Combine(dir, id + ".jar"), "Main.class");
        return Path.Combine(dir, id + ".jar");
    }

    [Theory]
    [InlineData(AccountKind.Offline, "legacy")]
    [InlineData(AccountKind.Microsoft, "msa")]
    [InlineData(AccountKind.AuthlibInjector, "mojang")]
    public async Task BuildsTheCommandForEachAccountKind(AccountKind kind, string userType)
    {
        // Three kinds of library are covered. A plain one must end up on the classpath. One is
        // allowed only on osx and is expected to be absent from the classpath. One is a natives
        // jar whose META-INF/ is excluded on extraction. Of the two feature-gated game arguments,
        // only the custom-resolution one is expected, because the options give a window size. The
        // --demo argument is not expected.
        var client = WriteVersion("m1", """
        {"id":"m1","type":"release","mainClass":"net.minecraft.client.main.Main","assetIndex":{"id":"12"},"javaVersion":{"majorVersion":17},
         "libraries":[{"name":"org.example:core:1.0"},
           {"name":"org.example:mac:1.0","rules":[{"action":"allow","os":{"name":"osx"}}]},
           {"name":"org.example:native:1.0","natives":{"windows":"natives-windows"},"extract":{"exclude":["META-INF/"]},
            "downloads":{"classifiers":{"natives-windows":{"path":"org/example/native/1.0/native-1.0-natives-windows.jar"}}}}],
         "arguments":{"jvm":["-Djava.library.path=${natives_directory}","-cp","${classpath}"],
           "game":["--username","${auth_player_name}","--uuid","${auth_uuid}","--accessToken","${auth_access_token}","--userType","${user_type}",
             "--xuid","${auth_xuid}","--gameDir","${game_directory}","--assetIndex","${assets_index_name}",
             {"rules":[{"action":"allow","features":{"has_custom_resolution":true}}],"value":["--width","${resolution_width}","--height","${resolution_height}"]},
             {"rules":[{"action":"allow","features":{"is_demo_user":true}}],"value":"--demo"}]}}
        """);
        // Only the core library and the natives jar are created under libraries. The osx-only
        // library needs no file because it is never resolved.
        var core = Path.Combine(Game, "libraries", "org/example/core/1.0/core-1.0.jar");
        MakeJar(core, "Core.class");
        MakeJar(Path.Combine(Game, "libraries", "org/example/native/1.0/native-1.0-natives-windows.jar"), "lwjgl.dll", "META-INF/MANIFEST.MF");
        // Every account field is filled in for every kind. The expected userType comes from the
        // InlineData mapping: Offline gives legacy, Microsoft gives msa, AuthlibInjector gives
        // mojang. AuthServer only surfaces for the injector kind.
        var account = new Account { Kind = kind, Name = "Alice", Uuid = "a1", AccessToken = "tok", Xuid = "x1", AuthServer = "https://skin.aurora.test/api/yggdrasil" };

        var command = await _launch.BuildCommandAsync(Game, "m1", account,
            new LaunchOptions { MemoryMb = 2048, WindowWidth = 854, WindowHeight = 480, ExtraJvmArgs = "-Dx=1", JavaPath = "java" });

        var natives = Path.Combine(Game, "versions", "m1", "natives");
        var agent = Path.Combine(Cache, "authlib-injector.jar");
        // MemoryMb 2048 becomes -Xmx2048m, the first argument.
        var expected = new List<string> { "-Xmx2048m" };
        if (kind == AccountKind.AuthlibInjector)
            expected.Add($"-javaagent:{agent}={account.AuthServer}");
        // Expected order: the user's ExtraJvmArgs, then the version's own jvm arguments with
        // placeholders filled in, then the main class, then the game arguments. The classpath is
        // the libraries followed by the client jar, joined by the platform's path separator.
        expected.AddRange(new[] { "-Dx=1", "-Djava.library.path=" + natives, "-cp", core + Path.PathSeparator + client, Main,
            "--username", "Alice", "--uuid", "a1", "--accessToken", "tok", "--userType", userType, "--xuid", "x1",
            "--gameDir", Game, "--assetIndex", "12", "--width", "854", "--height", "480" });
        // The prefetched-metadata property is left out of the exact comparison. Only its presence
        // is checked below.
        Assert.Equal(expected, command.Arguments.Where(a => !a.StartsWith("-Dauthlibinjector.yggdrasil.prefetched=")));
        // The agent jar must exist in the cache only for injector accounts. The other kinds must
        // not fetch it.
        Assert.Equal(kind == AccountKind.AuthlibInjector, File.Exists(agent));
        Assert.Equal(kind == AccountKind.AuthlibInjector, command.Arguments.Any(a => a.StartsWith("-Dauthlibinjector.yggdrasil.prefetched=")));
        // lwjgl.dll is extracted into versions/m1/natives, and the excluded META-INF folder is not
        // created there.
        Assert.True(File.Exists(Path.Combine(natives, "lwjgl.dll")));
        Assert.False(Directory.Exists(Path.Combine(natives, "META-INF")));
        // Without isolation, the working directory is the shared game directory. The required Java
        // major comes from javaVersion.majorVersion.
        Assert.Equal((Game, 17, Main), (command.WorkingDirectory, command.RequiredJavaMajor, command.MainClass));
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task LegacyVersionRunsIsolatedByOptionOrInstanceMetadata(bool isolateOption, bool instanceIsolated)
    {
        // This version has a single minecraftArguments string, an "assets" id instead of
        // assetIndex, and no javaVersion.
        var client = WriteVersion("old", """
        {"id":"old","mainClass":"net.minecraft.client.main.Main","assets":"1.12","libraries":[],
         "minecraftArguments":"--username ${auth_player_name} --accessToken ${auth_access_token} --gameDir ${game_directory} --assetIndex ${assets_index_name} --userProperties ${user_properties}"}
        """);
        var dir = Path.Combine(Game, "versions", "old");
        // The $$ raw string makes {{...}} the interpolation, so the file holds {"isolated":true}
        // or {"isolated":false}.
        File.WriteAllText(Path.Combine(dir, "aurora-instance.json"), $$"""{"isolated":{{(instanceIsolated ? "true" : "false")}}}""");

        // The access token is empty, and no memory, window size or Java path is set. The expected
        // defaults below come from this.
        var command = await _launch.BuildCommandAsync(Game, "old", new Account { Name = "Steve", AccessToken = "" },
            new LaunchOptions { IsolateGameDirectory = isolateOption, ServerAddress = "mc.aurora.test", ExtraGameArgs = "--demo" });

        // Either the option or the instance file alone is enough to isolate, so gameDir and the
        // natives path sit under versions/old. The empty token becomes "0" and user_properties
        // becomes "{}". Unset memory and window size give 4096 MB and 1280x800. The server address
        // adds --server and --port, with 25565 as the port. ExtraGameArgs are appended last.
        Assert.Equal(new[] { "-Xmx4096m", "-Djava.library.path=" + Path.Combine(dir, "natives"), "-cp", client, Main,
            "--username", "Steve", "--accessToken", "0", "--gameDir", dir, "--assetIndex", "1.12", "--userProperties", "{}",
            "--width", "1280", "--height", "800", "--server", "mc.aurora.test", "--port", "25565", "--demo" }, command.Arguments);
        // With no javaVersion in the JSON, Java 8 is required, and an unset JavaPath comes out as
        // "java".
        Assert.Equal((dir, 8, "java"), (command.WorkingDirectory, command.RequiredJavaMajor, command.JavaPath));
    }

    [Fact]
    public async Task MissingLibraryFailsWithItsName()
    {
        // The library is named in the JSON but no jar is written for it.
        WriteVersion("m2", """{"id":"m2","mainClass":"a.B","libraries":[{"name":"org.example:gone:1.0"}]}""");
        var ex = await Assert.ThrowsAsync<LauncherException>(() => _launch.BuildCommandAsync(Game, "m2", new Account(), new LaunchOptions()));
        // The error message must name the missing library's Maven coordinate.
        Assert.Contains("org.example:gone:1.0", ex.Message);
    }

    [Fact]
    public async Task LaunchesTheStandInGameAndReportsOutputLogAndExit()
    {
        var install = new InstallService(_downloader, _repository, new JavaService(), Cache);
        var id = await install.InstallVanillaAsync(Game, "1.20.1");
        var command = await _launch.BuildCommandAsync(Game, id, new Account { Name = "Alice" }, new LaunchOptions { MemoryMb = 256 });

        // Launch returns right away. Output is raised line by line through OutputLine and also
        // written to a log file under the given folder.
        var session = _launch.Launch(command, Path.Combine(_root, "logs"));
        var lines = new ConcurrentQueue<string>();
        session.OutputLine += lines.Enqueue;
        // Polls every 100 ms for at most 300 rounds, about 30 seconds, then asserts whatever state
        // the process has reached.
        for (var i = 0; i < 300 && session.IsRunning; i++)
            await Task.Delay(100);

        Assert.Equal(0, session.ExitCode);
        Assert.Contains("Setting user: Alice", lines);
        // The log file name starts with launch-<version id>-.
        Assert.StartsWith(Path.Combine(_root, "logs", "launch-1.20.1-"), session.LogPath);
        Assert.Contains("Setting user: Alice", File.ReadAllText(session.LogPath));
    }

    /// <summary>
    /// Each log should yield a cause that starts with the given text. An ordinary log with no error
    /// should yield no causes at all.
    /// </summary>
    [Theory]
    [InlineData("Exception in thread \"main\" java.lang.OutOfMemoryError: Java heap space", "内存不足")]
    [InlineData("java.lang.UnsupportedClassVersionError: has been compiled by a more recent version of the Java Runtime (class file version 65.0)", "Java 版本过低")]
    [InlineData("Mod resolution encountered an incompatible mod set!\n - Mod 'Tiny Map' (tinymap) 2.0.0 requires any version of mod aurora-lib, which is missing!", "缺少前置模组")]
    [InlineData("net.minecraftforge.fml.loading.DuplicateModsFoundException: Found duplicate mods", "模组冲突")]
    [InlineData("[main/INFO]: Setting user: Steve\n[main/INFO]: Stopping!", null)]
    public void AnalyzeCrashNamesTheLikelyCause(string log, string? cause)
    {
        var causes = _launch.AnalyzeCrash(log);
        if (cause == null)
            Assert.Empty(causes);
        else
            Assert.Contains(causes, c => c.StartsWith(cause));
    }
}
