/*
 * Finds Java runtimes on a Windows machine, picks one for a required major version, and downloads
 * a managed runtime when none is installed. Detect gathers candidate executables from several
 * places and runs each one through Probe, which starts the executable and turns its settings and
 * version output into a JavaRuntime. Pick chooses among those results. EnsureAsync first reuses a
 * runtime already under installRoot\<major>, and otherwise tries Adoptium and then the BMCLAPI
 * mirror. Both download paths end in DownloadAndExtractAsync, which unzips the package into the
 * same per-major folder and probes it. The HttpClient and the compiled regex are static and shared
 * by all instances.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Aurora.Core;

public sealed class JavaService : IJavaService
{
    // Adoptium (Eclipse Temurin) official API
    private const string AdoptiumApiTemplate =
        "https://api.adoptium.net/v3/assets/latest/{0}/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";

    // BMCLAPI Java mirror (root array or an object holding the array)
    private const string BmclApiListUrl = "https://bmclapi2.bangbang93.com/java/list";

    /// <summary>
    /// Probe gives the child process this many milliseconds to exit before killing it and treating
    /// the candidate as invalid.
    /// </summary>
    private const int ProbeTimeoutMs = 10000;
    /// <summary>
    /// The breadth-first scan goes this many directory levels below its root, and stops after
    /// visiting MaxScanDirectories directories in one call.
    /// </summary>
    private const int MaxScanDepth = 4;
    private const int MaxScanDirectories = 3000;

    /// <summary>
    /// One client is shared by every download and API call for the life of the process.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    // "java version \"21.0.5\"" or "openjdk version \"17.0.2\""
    private static readonly Regex VersionBannerRegex = new(
        @"version\s+""([^""]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Collects and validates Java candidates. Probe: path + version + major check.
    /// </summary>
    public IReadOnlyList<JavaRuntime> Detect(string? extraPath = null)
    {
        // Candidates are kept in discovery order and may repeat, because the user-supplied file is
        // added without the directory check; the Distinct call before probing removes repeats.
        var candidates = new List<string>();
        // Tracks bin directories already examined, case-insensitively, so a folder reached through
        // PATH, JAVA_HOME and a scan is checked only once.
        var visitedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Adds at most one executable per directory, and takes java.exe over javaw.exe when both
        // exist.
        void AddFromBinDirectory(string? binDir)
        {
            if (string.IsNullOrWhiteSpace(binDir) || !visitedDirs.Add(binDir))
                return;
            var java = Path.Combine(binDir, "java.exe");
            var javaw = Path.Combine(binDir, "javaw.exe");
            if (File.Exists(java))
                candidates.Add(java);
            else if (File.Exists(javaw))
                candidates.Add(javaw);
        }

        // 1. PATH
        foreach (var dir in SplitPath(Environment.GetEnvironmentVariable("PATH")))
        {
            AddFromBinDirectory(dir);
            // PATH entries may name a Java home rather than its bin folder, so the bin subfolder
            // of each entry is tried as well.
            var maybe = Path.Combine(dir, "bin");
            if (Directory.Exists(maybe))
                AddFromBinDirectory(maybe);
        }

        // 2. JAVA_HOME
        var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(javaHome))
        {
            // Surrounding whitespace and quotes are stripped so that a value like "C:\jdk 17"
            // resolves to a real directory.
            var trimmed = javaHome.Trim().Trim('"');
            if (Directory.Exists(trimmed))
                AddFromBinDirectory(Path.Combine(trimmed, "bin"));
        }

        // 3. Windows registry (JavaSoft + WOW6432Node)
        foreach (var home in EnumerateRegistryJavaHomes())
            AddFromBinDirectory(Path.Combine(home, "bin"));

        // 4. Common install roots (Program Files, AppData)
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var root in new[]
                 {
                     CombineIfAny(programFiles, "Java"),
                     CombineIfAny(programFiles, "Eclipse Adoptium"),
                     CombineIfAny(programFiles, "Eclipse Foundation"),
                     CombineIfAny(programFiles, "AdoptOpenJDK"),
                     CombineIfAny(programFiles, "Microsoft"),
                     CombineIfAny(programFilesX86, "Java"),
                     CombineIfAny(programFilesX86, "Eclipse Adoptium"),
                     CombineIfAny(programFilesX86, "AdoptOpenJDK"),
                     CombineIfAny(localAppData, @"Programs\Eclipse Adoptium"),
                     CombineIfAny(localAppData, @"Programs\AdoptOpenJDK"),
                     Path.Combine(AppContext.BaseDirectory, "runtime"),
                 })
        {
            // CombineIfAny yields null when a special folder is unavailable, so missing roots are
            // skipped here along with roots that do not exist.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                continue;

            AddFromBinDirectory(Path.Combine(root, "bin"));

            // Each executable found by the scan adds its parent folder, and AddFromBinDirectory
            // then applies the same java-over-javaw preference to that folder.
            foreach (var java in EnumerateJavaExes(root, MaxScanDepth))
            {
                var binDir = Path.GetDirectoryName(java);
                if (binDir is not null)
                    AddFromBinDirectory(binDir);
            }
        }

        // 5. User-supplied path (java.exe, javaw.exe, or sdk root containing bin)
        if (!string.IsNullOrWhiteSpace(extraPath))
        {
            var trimmed = extraPath.Trim().Trim('"');
            // A path to an existing file is taken as the executable itself, with no check of its
            // name.
            if (File.Exists(trimmed))
            {
                candidates.Add(trimmed);
            }
            else if (Directory.Exists(trimmed))
            {
                AddFromBinDirectory(trimmed);
                AddFromBinDirectory(Path.Combine(trimmed, "bin"));
                foreach (var java in EnumerateJavaExes(trimmed, MaxScanDepth))
                {
                    var binDir = Path.GetDirectoryName(java);
                    if (binDir is not null)
                        AddFromBinDirectory(binDir);
                }
            }
        }

        // Each distinct path is probed once, and only runtimes whose major version parsed to a
        // positive number are kept.
        var results = new List<JavaRuntime>();
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var rt = Probe(path);
            if (rt is not null && rt.Major > 0)
                results.Add(rt);
        }

        // Dedup by home, prefer higher version
        var deduped = new List<JavaRuntime>();
        var seenHomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Highest major first, then highest version under JavaVersionComparer, so the first
        // runtime kept for each home is the newest one. For example, a PATH java.exe and a
        // JAVA_HOME java.exe that resolve to the same home reduce to a single entry.
        foreach (var rt in results.OrderByDescending(r => r.Major).ThenByDescending(r => r.Version, JavaVersionComparer.Instance))
        {
            // A runtime with no home is keyed by its executable path instead.
            var key = string.IsNullOrWhiteSpace(rt.Home) ? rt.Path : rt.Home;
            if (!seenHomes.Add(key))
                continue;
            deduped.Add(rt);
        }

        return deduped;
    }

    /// <summary>
    /// Choose best Java for the requested major version.
    /// </summary>
    public JavaRuntime? Pick(
        IEnumerable<JavaRuntime> runtimes,
        int requiredMajor,
        string? preferredPath = null,
        int? maxMajor = null)
    {
        ArgumentNullException.ThrowIfNull(runtimes);
        // Null entries and entries without a path are dropped; when nothing remains the result is
        // null.
        var list = runtimes.Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Path)).ToList();
        if (list.Count == 0)
            return null;

        if (!string.IsNullOrWhiteSpace(preferredPath))
        {
            var wanted = preferredPath.Trim().Trim('"');
            // An explicit path wins whether it matches the executable or the home, and it is
            // returned even if its major is below requiredMajor.
            var exactByPath = list.FirstOrDefault(r =>
                PathEquals(r.Path, wanted) || (!string.IsNullOrWhiteSpace(r.Home) && PathEquals(r.Home, wanted)));
            if (exactByPath is not null)
                return exactByPath;
        }

        // Filter ≥ required major
        var compatible = list.Where(r => r.Major >= requiredMajor).ToList();

        // Optional upper bound
        if (maxMajor.HasValue && maxMajor.Value >= requiredMajor)
        {
            // A maxMajor below requiredMajor is ignored. Example: with required 17, max 17 and
            // runtimes 8, 17 and 21, the compatible set is 17 and 21 and the bounded set is 17.
            var upperBound = maxMajor.Value;
            var bounded = compatible.Where(r => r.Major <= upperBound).ToList();
            // When nothing fits the bound, the unbounded set is kept; with runtimes 8 and 21 and
            // bound 17, the result is 21. The lowest compatible major then comes first, and within
            // that major the highest version, so the result is null only when no runtime reaches
            // requiredMajor.
            if (bounded.Count > 0)
                compatible = bounded;
        }

        // Sort: exact match first, then closest higher version
        return compatible
            .OrderBy(r => r.Major)
            .ThenByDescending(r => r.Version, JavaVersionComparer.Instance)
            .ToList()
            .FirstOrDefault();
    }

    /// <summary>
    /// Ensure a managed runtime exists in <paramref name="installRoot"/> (each major in a subfolder).
    /// </summary>
    public async Task<JavaRuntime> EnsureAsync(
        int major,
        string installRoot,
        IProgress<(string Stage, long Done, long Total)>? progress = null,
        CancellationToken ct = default)
    {
        // The message strings here are user-facing text; a non-positive major or an empty root is
        // rejected before any file or network work.
        if (major <= 0)
            throw new LauncherException("Java 主版本号无效，无法安装内置运行时。");

        if (string.IsNullOrWhiteSpace(installRoot))
            throw new LauncherException("未配置 Java 安装目录，无法安装内置运行时。");

        installRoot = Path.GetFullPath(installRoot.Trim());
        // Each major gets its own folder, for example installRoot\17, so different majors never
        // overwrite each other.
        var targetDir = Path.Combine(installRoot, major.ToString(CultureInfo.InvariantCulture));

        // A runtime left by an earlier install is reused only if it probes successfully; otherwise
        // the code falls through and downloads again.
        var javaExe = FindJavaExecutable(targetDir);
        if (javaExe is not null)
        {
            var rt = Probe(javaExe);
            if (rt is not null && rt.Major > 0)
            {
                if (string.IsNullOrEmpty(rt.Source))
                    rt.Source = "Existing";
                progress?.Report(($"已找到 Java {rt.Major} 运行时：{rt.Home}", 1, 1));
                return rt;
            }
        }

        // Only the root is created here; DownloadAndExtractAsync clears and recreates the
        // per-major folder.
        FileUtil.EnsureDirectory(installRoot);

        // Try fallback sources in order: Adoptium (official) → BMCLAPI mirror
        var errors = new List<string>();

        try
        {
            return await InstallFromAdoptiumAsync(major, targetDir, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller stops the sequence. Other failures,
            // including an HttpClient timeout that surfaces as a cancellation without ct being
            // set, are recorded, and the next source is tried.
            throw;
        }
        catch (Exception ex)
        {
            errors.Add($"Adoptium 官方源：{ex.Message}");
        }

        try
        {
            return await InstallFromBmclApiAsync(major, targetDir, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            errors.Add($"BMCLAPI 镜像：{ex.Message}");
        }

        // Reached only when both sources failed; the message lists each source's error on its own
        // line.
        throw new LauncherException(
            $"自动安装 Java {major} 失败，请检查网络连接后重试，或手动安装并在此指定 Java 路径。{Environment.NewLine}" +
            string.Join(Environment.NewLine, errors));
    }

    private static async Task<JavaRuntime> InstallFromAdoptiumAsync(
        int major,
        string targetDir,
        IProgress<(string Stage, long Done, long Total)>? progress,
        CancellationToken ct)
    {
        // The major is inserted into the API path with invariant formatting, so it always appears
        // as plain ASCII digits.
        var apiUrl = string.Format(CultureInfo.InvariantCulture, AdoptiumApiTemplate, major);

        progress?.Report(($"正在获取 Java {major} 运行时信息…", 0, 0));
        var json = await Http.GetStringAsync(apiUrl, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);

        // A non-array or empty response counts as a failure, and EnsureAsync then falls back to
        // the mirror.
        if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            throw new InvalidDataException("Adoptium 接口未返回可用的 Java 运行时信息。");

        // Only the first asset of the response is used.
        var pkg = doc.RootElement[0];

        // The download link is read from binary.package.link; if any level is missing or the link
        // is blank, an exception is thrown and the mirror is tried next.
        if (!pkg.TryGetProperty("binary", out var binary) ||
            !binary.TryGetProperty("package", out var packageInfo) ||
            !packageInfo.TryGetProperty("link", out var linkEl) ||
            string.IsNullOrWhiteSpace(linkEl.GetString()))
        {
            throw new InvalidDataException("Adoptium 返回的数据中缺少下载地址。");
        }

        var url = linkEl.GetString()!;

        var versionText = "";
        // release.version is taken first and release.semver is used when that is empty; an empty
        // result leaves DownloadAndExtractAsync to use the major number as the fallback version.
        if (pkg.TryGetProperty("release", out var release))
        {
            if (release.TryGetProperty("version", out var v))
                versionText = v.GetString() ?? "";
            if (string.IsNullOrEmpty(versionText) && release.TryGetProperty("semver", out var semver))
                versionText = semver.GetString() ?? "";
        }

        // The package name is only used in progress labels; without one, the last segment of the
        // download URL's path is used.
        var fileName = packageInfo.TryGetProperty("name", out var fn) && !string.IsNullOrWhiteSpace(fn.GetString())
            ? fn.GetString()!
            : Path.GetFileName(new Uri(url).LocalPath);

        return await DownloadAndExtractAsync(url, fileName, major, targetDir, versionText, "Adoptium", progress, ct).ConfigureAwait(false);
    }

    private static async Task<JavaRuntime> InstallFromBmclApiAsync(
        int major,
        string targetDir,
        IProgress<(string Stage, long Done, long Total)>? progress,
        CancellationToken ct)
    {
        progress?.Report(($"正在从镜像获取 Java {major} 运行时列表…", 0, 0));
        var listJson = await Http.GetStringAsync(BmclApiListUrl, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(listJson);

        // Accepts either a bare array or an object that wraps one; an unusable shape yields an
        // empty list and an exception.
        var items = ExtractBmclJavaItems(doc.RootElement);
        if (items.Count == 0)
            throw new InvalidDataException("镜像未返回 Java 运行时列表。");

        // Keeps entries whose names mention windows and a 64-bit architecture and whose first
        // number parses to the requested major, then orders them descending with
        // JavaVersionComparer so matched[0] is the top entry. A name with no digit matches
        // nothing, because ParseMajor returns 0 for an empty string.
        var matched = items
            .Where(i => i.Name.Contains("windows", StringComparison.OrdinalIgnoreCase))
            .Where(i => IsX64(i.Name))
            // The major is the name's first number ("OpenJDK8U-…", "jdk1.8.0_…", "jdk-21…"), so Java 8
            // does not match "OpenJDK18U" or "x86_64"
            .Where(i => ParseMajor(Regex.Match(i.Name, @"\d.*").Value) == major)
            .OrderByDescending(i => i.Name, JavaVersionComparer.Instance)
            .ToList();

        if (matched.Count == 0)
            throw new InvalidDataException($"镜像中没有 Windows x64 的 Java {major} 运行时。");

        var pick = matched[0];
        // Relative mirror URLs are joined to the mirror host after their leading slashes are
        // trimmed.
        var url = pick.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? pick.Url
            : "https://bmclapi2.bangbang93.com/" + pick.Url.TrimStart('/');

        return await DownloadAndExtractAsync(url, pick.Name, major, targetDir, "", "BMCLAPI", progress, ct).ConfigureAwait(false);
    }

    private static List<BmclJavaItem> ExtractBmclJavaItems(JsonElement root)
    {
        var list = new List<BmclJavaItem>();
        JsonElement arr = default;
        var found = false;

        // The array can be the root itself, or the first of list, data, items and files that holds
        // an array.
        if (root.ValueKind == JsonValueKind.Array)
        {
            arr = root;
            found = true;
        }
        else if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "list", "data", "items", "files" })
            {
                if (root.TryGetProperty(key, out var maybe) && maybe.ValueKind == JsonValueKind.Array)
                {
                    arr = maybe;
                    found = true;
                    break;
                }
            }
        }

        if (!found)
            return list;

        foreach (var element in arr.EnumerateArray())
        {
            // Non-object entries and entries without both a string name and a string url are
            // skipped silently.
            if (element.ValueKind != JsonValueKind.Object)
                continue;
            var name = GetStringOrNull(element, "name");
            var url = GetStringOrNull(element, "url");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
                continue;
            list.Add(new BmclJavaItem(name, url));
        }

        return list;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on the whole file name.
    /// </summary>
    private static bool IsX64(string name)
    {
        return name.Contains("x64", StringComparison.OrdinalIgnoreCase)
               || name.Contains("x86_64", StringComparison.OrdinalIgnoreCase)
               || name.Contains("amd64", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<JavaRuntime> DownloadAndExtractAsync(
        string url,
        string fileName,
        int major,
        string targetDir,
        string releaseVersion,
        string source,
        IProgress<(string Stage, long Done, long Total)>? progress,
        CancellationToken ct)
    {
        var displayName = string.IsNullOrWhiteSpace(fileName) ? $"Java {major}" : fileName;
        // A GUID in the temp name keeps concurrent or repeated downloads of the same major from
        // colliding.
        var tempZip = Path.Combine(Path.GetTempPath(), $"aurora-java-{major}-{Guid.NewGuid():N}.zip");

        try
        {
            await DownloadToFileAsync(url, tempZip, $"正在下载 {displayName}…", progress, ct)
                .ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            progress?.Report(($"正在解压 {displayName}…", 0, 0));

            // Old contents are removed before extraction. An IOException, such as a locked file,
            // is ignored, and the extraction overwrites whatever remains.
            if (Directory.Exists(targetDir))
            {
                try
                {
                    Directory.Delete(targetDir, recursive: true);
                }
                catch (IOException)
                {
                    // Keep going
                }
            }

            FileUtil.EnsureDirectory(targetDir);

            // The download is always treated as a zip archive, whatever name the source reported.
            ZipFile.ExtractToDirectory(tempZip, targetDir, overwriteFiles: true);
        }
        finally
        {
            // The temp archive is deleted whether the download or the extraction succeeded or
            // threw.
            TryDelete(tempZip);
        }

        // Cancellation is checked again after cleanup, so a cancelled install does not go on to
        // start the extracted executable.
        ct.ThrowIfCancellationRequested();

        // The executable is searched for because archives usually nest the runtime in a versioned
        // top folder, for example targetDir\jdk-21.0.5+11-jre\bin\java.exe.
        var javaExe = FindJavaExecutable(targetDir)
                      ?? throw new InvalidDataException($"解压完成，但安装包中未找到 bin\\javaw.exe。");

        var runtime = Probe(javaExe);
        if (runtime is not null && runtime.Major > 0)
        {
            runtime.Source = source;
            progress?.Report(($"Java {runtime.Major} 运行时已就绪", 1, 1));
            return runtime;
        }

        // When probing fails, a runtime is built from known facts. Home is the parent of the bin
        // folder: for ...\21\jdk-21\bin\java.exe it is ...\21\jdk-21.
        var fallback = new JavaRuntime
        {
            Path = javaExe,
            Home = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(javaExe))!, ".")),
            Major = major,
        };
        fallback.Version = string.IsNullOrEmpty(releaseVersion) ? major.ToString(CultureInfo.InvariantCulture) : releaseVersion;
        fallback.Vendor = source == "Adoptium" ? "Eclipse Adoptium" : "BMCLAPI";
        // The runtime is marked as a JRE when no javac.exe sits beside the executable.
        fallback.IsJre = !File.Exists(Path.Combine(Path.GetDirectoryName(javaExe)!, "javac.exe"));
        fallback.Source = source;

        progress?.Report(($"Java {major} 运行时已就绪", 1, 1));
        return fallback;
    }

    private static async Task DownloadToFileAsync(
        string url,
        string destination,
        string label,
        IProgress<(string Stage, long Done, long Total)>? progress,
        CancellationToken ct)
    {
        // Only the headers are awaited, so the body can be streamed to disk instead of being
        // buffered in memory; error status codes throw before any file is created.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length makes total 0, so listeners receive a byte count with no known
        // size.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var target = new FileStream(
            destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

        var buffer = new byte[81920];
        long done = 0;
        var lastReport = 0L;
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
            if (read <= 0) break;
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            // Progress reports are throttled to one every 200 ms or more, measured by the
            // stopwatch, whatever the chunk rate.
            if (sw.ElapsedMilliseconds - lastReport >= 200)
            {
                lastReport = sw.ElapsedMilliseconds;
                progress?.Report((label, done, total));
            }
        }

        // The final report always carries the full byte count, even when the last throttled report
        // was earlier.
        await target.FlushAsync(ct).ConfigureAwait(false);
        progress?.Report((label, done, total));
    }

    /// <summary>
    /// Returns null for a missing folder, and otherwise the first java.exe found in breadth-first
    /// order, or the first javaw.exe if none turns up.
    /// </summary>
    private static string? FindJavaExecutable(string root)
    {
        if (!Directory.Exists(root))
            return null;

        string? best = null;
        var checkedCount = 0;
        foreach (var candidate in EnumerateJavaExes(root, MaxScanDepth))
        {
            // At most 32 executables are examined, and because the scan is lazy, stopping here
            // also stops the directory walk.
            if (++checkedCount > 32)
                break;

            // Prefer java.exe over javaw.exe for capturing -showSettings output
            if (Path.GetFileName(candidate).Equals("java.exe", StringComparison.OrdinalIgnoreCase))
                return candidate;
            // Keeps the first javaw.exe as the fallback while the search continues for java.exe.
            best ??= candidate;
        }

        return best;
    }

    /// <summary>
    /// A lazy breadth-first walk, so shallower matches are yielded first. The root is depth 0;
    /// files are read in every visited directory, but children are queued only while depth is below
    /// maxDepth.
    /// </summary>
    private static IEnumerable<string> EnumerateJavaExes(string root, int maxDepth)
    {
        // BFS with a safe max depth and node budget
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));
        var dirCount = 0;

        // The directory budget counts dequeued directories for this call only, so the walk ends at
        // 3000 even if the queue still holds entries.
        while (queue.Count > 0 && dirCount < MaxScanDirectories)
        {
            var (dir, depth) = queue.Dequeue();
            dirCount++;

            string[] files;
            try
            {
                // Unreadable directories contribute no files and are not fatal.
                files = Directory.GetFiles(dir, "*.exe");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                files = Array.Empty<string>();
            }

            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (name.Equals("java.exe", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("javaw.exe", StringComparison.OrdinalIgnoreCase))
                {
                    yield return file;
                }
            }

            // At the depth limit the directory's own files were already yielded; only its children
            // are skipped.
            if (depth >= maxDepth)
                continue;

            string[] children;
            try
            {
                children = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // An unlistable directory is skipped, and the rest of the queue is still
                // processed.
                continue;
            }

            // Avoid JDK internal noise
            foreach (var child in children)
            {
                var childName = Path.GetFileName(child);
                // These folder names are skipped at every depth.
                if (childName.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                if (childName.Equals(".git", StringComparison.OrdinalIgnoreCase)) continue;
                if (childName.Equals("jmods", StringComparison.OrdinalIgnoreCase)) continue;
                if (childName.Equals("legal", StringComparison.OrdinalIgnoreCase)) continue;
                queue.Enqueue((child, depth + 1));
            }
        }
    }

    private static IEnumerable<string> SplitPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            yield break;
        // Entries are split on the platform separator, unquoted and trimmed; blank entries and
        // entries that are not existing directories are dropped.
        foreach (var raw in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = raw.Trim().Trim('"');
            if (trimmed.Length == 0) continue;
            if (Directory.Exists(trimmed))
                yield return trimmed;
        }
    }

    private static string? CombineIfAny(string? root, string relative)
    {
        // Environment.GetFolderPath returns an empty string when a folder is unavailable, which
        // becomes null here.
        if (string.IsNullOrWhiteSpace(root)) return null;
        return Path.Combine(root, relative);
    }

    private static IEnumerable<string> EnumerateRegistryJavaHomes()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        // Both the native and the 32-bit view of HKLM are read, for JDK and JRE keys under their
        // short and long names.
        string[] roots =
        {
            @"SOFTWARE\JavaSoft\JDK",
            @"SOFTWARE\JavaSoft\JRE",
            @"SOFTWARE\JavaSoft\Java Development Kit",
            @"SOFTWARE\JavaSoft\Java Runtime Environment",
            @"SOFTWARE\WOW6432Node\JavaSoft\JDK",
            @"SOFTWARE\WOW6432Node\JavaSoft\JRE",
            @"SOFTWARE\WOW6432Node\JavaSoft\Java Development Kit",
            @"SOFTWARE\WOW6432Node\JavaSoft\Java Runtime Environment",
        };

        // Homes are collected fully before the first yield, so every registry key is disposed
        // before the caller sees any result.
        var homes = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(root);
                if (key is null)
                    continue;

                foreach (var sub in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(sub);
                    // Each version subkey may hold a JavaHome value; trailing backslashes are
                    // removed so that later Path.Combine calls produce clean paths.
                    var home = subKey?.GetValue("JavaHome") as string;
                    if (!string.IsNullOrWhiteSpace(home))
                        homes.Add(home.Trim().TrimEnd('\\'));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }

        foreach (var s in homes)
            yield return s;
    }

    /// <summary>Probes java.exe once and parses the properties + version banner.</summary>
    internal static JavaRuntime? Probe(string exePath)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // The working directory is the executable's own folder, or the current directory when
            // the path has no folder part.
            psi.WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory;
            // With these two flags the executable prints its system properties and its version
            // banner, then exits without running a program.
            psi.ArgumentList.Add("-XshowSettings:properties");
            psi.ArgumentList.Add("-version");

            using var proc = Process.Start(psi);
            if (proc is null) return null;

            // Both streams are drained at the same time before waiting, so a child that fills one
            // pipe cannot block and run into the timeout.
            var outTask = proc.StandardOutput.ReadToEndAsync();
            var errTask = proc.StandardError.ReadToEndAsync();

            // On timeout the whole process tree is killed, any error during the kill is ignored,
            // and the candidate is rejected.
            if (!proc.WaitForExit(ProbeTimeoutMs))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return null;
            }

            // A second, five-second wait covers output that is still buffered after the process
            // has exited.
            if (!Task.WaitAll(new[] { outTask, errTask }, 5000))
                return null;

            // Output and error text are joined because the properties and the banner may appear on
            // either stream.
            var combined = (outTask.Result ?? "") + "\n" + (errTask.Result ?? "");
            return ParseProbeOutput(exePath, combined);
        }
        catch (Exception)
        {
            // Any failure to start the process, read its output or parse it makes the candidate
            // count as not a runtime.
            return null;
        }
    }

    /// <summary>Parses combined java -XshowSettings + -version output.</summary>
    internal static JavaRuntime? ParseProbeOutput(string exePath, string? combined)
    {
        if (string.IsNullOrWhiteSpace(combined))
            return null;

        // Properties are read from lines of the form "key = value"; lines without " = " after the
        // first character, or with an empty key or value, are ignored.
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in combined.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var eq = line.IndexOf(" = ", StringComparison.Ordinal);
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 3)..].Trim();
            if (key.Length == 0 || value.Length == 0) continue;
            // TryAdd keeps the first occurrence of a key, so later duplicates cannot replace it.
            properties.TryAdd(key, value);
        }

        // 1. Version
        var version = properties.TryGetValue("java.version", out var v) ? v : "";
        if (string.IsNullOrWhiteSpace(version))
        {
            // When java.version is missing, the quoted version in a banner line such as openjdk
            // version "17.0.2" is used.
            var match = VersionBannerRegex.Match(combined);
            if (match.Success)
                version = match.Groups[1].Value;
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            foreach (var rawLine in combined.Split('\n'))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith("java version", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("openjdk version", StringComparison.OrdinalIgnoreCase))
                    continue;
                var match = VersionBannerRegex.Match(line);
                if (!match.Success) continue;
                version = match.Groups[1].Value;
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(version))
            return null;

        // 2. Major
        var specVersion = properties.TryGetValue("java.specification.version", out var spec) ? spec : "";
        // The major comes from the version string and falls back to java.specification.version; a
        // non-positive major rejects the candidate.
        var major = ParseMajor(version);
        if (major <= 0)
            major = ParseMajor(specVersion);
        if (major <= 0)
            return null;

        // 3. Home + java.exe from user selection path
        var home = properties.TryGetValue("java.home", out var h) && !string.IsNullOrWhiteSpace(h)
            ? Path.GetFullPath(h.Trim().TrimEnd('\\'))
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exePath)!, ".."));

        // A reported java.home that does not exist is replaced by the parent of the executable's
        // folder, for example C:\jdk\bin\java.exe gives C:\jdk.
        if (!Directory.Exists(home))
            home = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exePath)!, ".."));

        var vendor = properties.TryGetValue("java.vendor", out var vendorValue) ? vendorValue : "";
        var runtimeName = properties.TryGetValue("java.runtime.name", out var runtimeNameValue) ? runtimeNameValue : "";

        // JRE detection checks for javac.exe under the resolved home, not next to the probed
        // executable.
        var isJre = !File.Exists(Path.Combine(home, "bin", "javac.exe"));

        // Prefer java.exe next to the user-selected launcher
        var javaExeSibling = Path.Combine(Path.GetDirectoryName(exePath)!, "java.exe");
        // A selected javaw.exe is reported as the java.exe in the same folder when one exists
        // there, so the stored path is the console launcher.
        var resolvedPath = Path.GetFullPath(File.Exists(javaExeSibling) ? javaExeSibling : exePath);

        return new JavaRuntime
        {
            Path = resolvedPath,
            Home = home,
            Major = major,
            Version = version,
            Vendor = string.IsNullOrWhiteSpace(vendor) ? runtimeName : vendor,
            IsJre = isJre,
            Source = "Detected",
        };
    }

    internal static int ParseMajor(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return 0;

        // Handles "1.8.0_401", "17.0.2", "21-ea"
        var match = Regex.Match(version, @"^\s*(\d+)(?:\.(\d+))?");
        if (!match.Success)
            return 0;

        // A missing or non-numeric start returns 0 rather than throwing. Examples: "17.0.2" gives
        // 17 and "21-ea" gives 21.
        var major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // Old-style versions carry the major in the second field: "1.8.0_401" matches 1 and 8 and
        // returns 8, while a bare "1" returns 1.
        if (major == 1 && match.Groups[2].Success)
        {
            // 1.8 → 8
            return int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        return major;
    }

    private static bool PathEquals(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            // Paths are normalised and compared case-insensitively; when normalisation throws, the
            // raw strings are compared the same way instead.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static HttpClient CreateHttpClient()
    {
        // Requests share a ten-minute timeout and fixed User-Agent header, and every request goes
        // through the RedirectHandler.
        var client = new HttpClient(new RedirectHandler())
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "spaceCL/2.0 (+https://launcher.example)");
        return client;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A failed delete is ignored, so cleanup never replaces the exception that is already
            // propagating.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A mirror list entry with its file name and its download URL, which may be absolute or
    /// relative.
    /// </summary>
    private readonly record struct BmclJavaItem(string Name, string Url);
    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    internal static string? GetStringOrNull(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
