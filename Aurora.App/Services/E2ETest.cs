/*
 * Runs an end-to-end check driven by command-line arguments. It builds the app services against a
 * scratch game directory and installs one version, either vanilla or through a loader. It then
 * checks the installed files and the resolved client jar, picks or downloads Java, builds a launch
 * command and, when asked, starts the game and watches its output. Every step goes through the
 * local Log function, which echoes to the console and rewrites the report file. Any exception
 * marks the run as failed, and the return value is the process exit code: 0 on pass, 1 on failure.
 */
using System.IO;
using System.Text;
using Aurora.Core;

namespace Aurora.App.Services;

public static class E2ETest
{
    public static async Task<int> RunAsync(string[] args)
    {
        // args[0] is never read here; the version comes from args[1] unless that is a flag, so
        // "e2e --out=D:\x" still installs 1.20.1.
        var version = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : "1.20.1";
        var loader = args.Length > 2 ? args[2].ToLowerInvariant() : "vanilla";
        // The word "launch" anywhere in the arguments, in any case, turns on the start-and-watch
        // phase.
        var doLaunch = args.Any(a => a.Equals("launch", StringComparison.OrdinalIgnoreCase));
        // The output root is chosen in order: the text after "--out=", then the last rooted path
        // among the arguments, then an "e2e" folder beside the executable.
        var outArg = args.LastOrDefault(a => a.StartsWith("--out="))?[6..];
        var root = outArg ?? args.LastOrDefault(a => Path.IsPathRooted(a))
            ?? Path.Combine(AppContext.BaseDirectory, "e2e");
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        var gameDir = Path.Combine(root, "minecraft");
        Directory.CreateDirectory(gameDir);
        var report = new StringBuilder();
        var logPath = Path.Combine(root, "e2e-report.txt");
        // Rewrites the whole report file on every call, so the file on disk stays complete up to
        // the last logged step even if the process dies midway.
        void Log(string text)
        {
            Console.WriteLine(text);
            report.AppendLine($"[{DateTime.Now:HH:mm:ss}] " + text);
            File.WriteAllText(logPath, report.ToString());
        }
        var ok = true;
        var started = DateTime.Now;
        try
        {
            var services = AppServices.Create();
            services.Config.GameDirectory = gameDir;
            services.Downloader.Source = DownloadSource.Auto;

            Log($"== spaceCL端到端测试 {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==");
            Log($"版本={version} 加载器={loader} 启动验证={doLaunch} 目录={gameDir}");
            var javas = services.Java.Detect();
            Log("Java 探测：" + string.Join("；", javas.Select(j => $"Java {j.Major} {j.Vendor}")));

            var manifest = await services.Repository.GetManifestAsync(true);
            Log($"清单：{manifest.Versions.Count} 个版本，最新 {manifest.LatestRelease}");

            var reporter = new ProgressReporter();
            reporter.Changed += p =>
            {
                // Logs only when FilesDone is a multiple of 50, which includes 0, so each stage's
                // start is logged and a 2000-file download adds about 40 lines instead of 2000.
                if (p.Stage != ProgressStage.Idle && p.FilesDone % 50 == 0)
                    Log($"  [{p.Stage}] {p.StageText} {p.Fraction * 100:0}% {p.FilesDone}/{p.FilesTotal} {p.Detail}");
            };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Any loader name other than the four known ones still goes through
            // InstallWithLoaderAsync, with Kind set to Vanilla.
            var installed = loader == "vanilla"
                ? await services.InstallService.InstallVanillaAsync(gameDir, version, reporter)
                : await services.InstallService.InstallWithLoaderAsync(new VersionInstallRequest
                {
                    GameDirectory = gameDir, VersionId = version,
                    Kind = loader switch { "fabric" => InstallKind.Fabric, "quilt" => InstallKind.Quilt,
                        "forge" => InstallKind.Forge, "neoforge" => InstallKind.NeoForge, _ => InstallKind.Vanilla },
                    Source = DownloadSource.Auto
                }, reporter);
            sw.Stop();
            Log($"安装完成：{installed}，用时 {sw.Elapsed.TotalSeconds:0.0}s");

            var versionsDir = Path.Combine(gameDir, "versions");
            var files = Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories);
            var totalBytes = files.Sum(f => new FileInfo(f).Length);
            Log($"落盘文件 {files.Length} 个，共 {Ui.FormatBytes(totalBytes)}");
            Log("版本目录：" + string.Join("、", Directory.GetDirectories(versionsDir).Select(Path.GetFileName)));

            var installedList = services.Repository.ScanInstalled(gameDir);
            Log($"扫描到已安装版本 {installedList.Count} 个：" + string.Join("；", installedList.Select(v => $"{v.Id}({v.Loader})")));
            // Throwing here, or from any missing directory below, lands in the catch block and
            // turns the result into a failure.
            if (!services.Repository.IsInstalled(gameDir, installed))
                throw new Exception("安装后未扫描到目标版本");

            var resolved = await services.Repository.ResolveAsync(installed, gameDir);
            var clientJar = resolved.Str("_clientJar");
            // The existence check runs only when the resolved document carries a client jar path;
            // an empty value skips it.
            if (!string.IsNullOrEmpty(clientJar) && !File.Exists(clientJar))
                throw new Exception("客户端 jar 缺失：" + clientJar);
            var objects = Directory.GetFiles(Path.Combine(gameDir, "assets", "objects"), "*", SearchOption.AllDirectories).Length;
            var libs = Directory.GetFiles(Path.Combine(gameDir, "libraries"), "*.jar", SearchOption.AllDirectories).Length;
            Log($"客户端 jar={Path.GetFileName(clientJar)}，依赖库 {libs} 个，资源对象 {objects} 个");

            var required = await services.LaunchService.GetRequiredJavaMajorAsync(gameDir, installed);
            var javaList = services.Java.Detect();
            // Prefers an installed runtime within the loader's Java cap and falls back to
            // downloading the required major into root/runtime.
            var java = services.Java.Pick(javaList, required, null, LauncherFacade.MaxJavaMajorFor(LauncherFacade.DetectLoader(installed), required))
                       ?? await services.Java.EnsureAsync(required, Path.Combine(root, "runtime"));
            Log($"需要 Java {required}，选用 {java.Vendor} {java.Version}（{java.Path}）");

            // Uses the configured account if one exists, otherwise an offline account, so the
            // command can be built without signing in.
            var account = services.Config.CurrentAccount ?? AccountRecord.CreateOffline("Steve");
            var options = new LaunchOptions
            {
                GameDirectory = gameDir, MemoryMb = 4096, JavaPath = java.Path,
                WindowWidth = 854, WindowHeight = 480
            };
            var command = await services.LaunchService.BuildCommandAsync(gameDir, installed, services.ToCoreAccount(account), options);
            // The classpath size is the entry count of the first argument containing ';'; with no
            // such argument it logs 0.
            Log($"启动命令：{command.MainClass}，{command.Arguments.Count} 个参数，classpath 长度 {command.Arguments.FirstOrDefault(a => a.Contains(';'))?.Split(';').Length ?? 0} 项");

            if (doLaunch)
            {
                Log("正在启动游戏进程（最多等待 90 秒，检测到初始化完成即判定成功）…");
                var session = services.LaunchService.Launch(command, Path.Combine(root, "logs"));
                var markers = new[] { "Setting user", "LWJGL", "Sound engine started", "Created:", "OpenAL initialized", "Backend library" };
                var success = false;
                var output = new StringBuilder();
                // A single output line containing any marker, ignoring case, counts as proof that
                // the game initialised.
                session.OutputLine += line =>
                {
                    // Lines arrive on the process's reader thread while the tail below may be read.
                    lock (output) output.AppendLine(line);
                    if (markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase))) success = true;
                };
                var deadline = DateTime.UtcNow.AddSeconds(90);
                // Polls every 500 ms and stops at 90 seconds, when the process exits, or once a
                // marker is seen; a process that exits after 10 seconds without a marker ends the
                // wait early as a failure.
                while (DateTime.UtcNow < deadline && session.IsRunning)
                {
                    await Task.Delay(500);
                    if (success) break;
                }
                Log(success ? "游戏进程已输出初始化日志：启动成功" : "未检测到初始化日志");
                Log("日志尾部：");
                string text;
                lock (output) text = output.ToString();
                foreach (var line in text.Split('\n').TakeLast(12))
                    Log("  | " + line.TrimEnd());
                // Kills the whole process tree; errors are swallowed because the process may
                // already have exited between the check and the kill.
                try { if (session.IsRunning) System.Diagnostics.Process.GetProcessById(session.ProcessId).Kill(true); }
                catch { }
                if (!success) ok = false;
                Log("游戏日志：" + session.LogPath);
            }
            Log(ok ? "==== 结果：通过 ====" : "==== 结果：失败 ====");
        }
        catch (Exception ex)
        {
            ok = false;
            Log("异常：" + ex);
            Log("==== 结果：失败 ====");
        }
        // Runs after both the success and the exception paths, so the report always ends with the
        // total duration.
        Log($"总用时 {(DateTime.Now - started).TotalMinutes:0.0} 分钟，报告：{logPath}");
        return ok ? 0 : 1;
    }
}
