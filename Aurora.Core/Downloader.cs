/*
 * Fetches metadata and files from the official servers or from the BMCLAPI mirror. MirrorUrl maps
 * the official hosts the launcher uses onto the mirror's paths; every fetch tries the preferred
 * source first (the mirror only when Source is Mirror) and the other one after a failure.
 * DownloadAsync streams into a temporary file next to the destination, checks size and SHA-1 when
 * given, and only then moves it into place, so a failed, mismatched or cancelled download never
 * leaves part of a file behind.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Aurora.Core;

public sealed class Downloader : IDownloader
{
    public const string MirrorRoot = "https://bmclapi2.bangbang93.com";

    /// <summary>
    /// Official prefixes and their mirror counterparts; a prefix matches only up to a path
    /// boundary, e.g. 'https://libraries.minecraft.net/a/b.jar' becomes
    /// 'https://bmclapi2.bangbang93.com/maven/a/b.jar'.
    /// </summary>
    private static readonly (string Official, string Mirror)[] MirrorMap =
    {
        ("https://piston-meta.mojang.com", MirrorRoot),
        ("https://piston-data.mojang.com", MirrorRoot),
        ("https://launchermeta.mojang.com", MirrorRoot),
        ("https://launcher.mojang.com", MirrorRoot),
        ("https://libraries.minecraft.net", MirrorRoot + "/maven"),
        ("https://resources.download.minecraft.net", MirrorRoot + "/assets"),
        ("https://meta.fabricmc.net", MirrorRoot + "/fabric-meta"),
        ("https://maven.fabricmc.net", MirrorRoot + "/maven"),
        ("https://meta.quiltmc.org", MirrorRoot + "/quilt-meta"),
        ("https://maven.quiltmc.org/repository/release", MirrorRoot + "/maven"),
        ("https://maven.minecraftforge.net", MirrorRoot + "/maven"),
        ("https://maven.neoforged.net/releases", MirrorRoot + "/maven"),
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;

    /// <param name="http">不传时使用带 RedirectHandler 的默认客户端。</param>
    public Downloader(HttpClient? http = null)
    {
        _http = http ?? new HttpClient(new RedirectHandler()) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public DownloadSource Source { get; set; } = DownloadSource.Auto;

    /// <summary>首选镜像时返回镜像地址，否则原样返回。</summary>
    public string MirrorUrl(string url) => Source == DownloadSource.Mirror ? ToMirror(url) : url;

    public async Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default)
    {
        return await TrySourcesAsync(url, async u =>
        {
            using var response = await _http.GetAsync(u, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    public async Task<string> GetStringAsync(string url, CancellationToken ct = default)
    {
        var bytes = await GetBytesAsync(url, ct).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    public async Task<T> GetJsonAsync<T>(string url, CancellationToken ct = default)
    {
        var text = await GetStringAsync(url, ct).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonOptions) ?? throw new LauncherException("返回的 JSON 为空：" + url);
        }
        catch (JsonException ex)
        {
            throw new LauncherException("返回的内容不是有效 JSON：" + url, ex);
        }
    }

    /// <summary>
    /// 下载到文件。已有文件的 SHA-1 一致时保留并返回 false；下载成功返回 true。
    /// progress 收到的是每次写入的字节数（增量）。
    /// </summary>
    public async Task<bool> DownloadAsync(string url, string destination, string? sha1 = null,
        long? size = null, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        destination = Path.GetFullPath(destination);
        if (!string.IsNullOrWhiteSpace(sha1) && File.Exists(destination)
            && (size is not > 0 || new FileInfo(destination).Length == size)
            && await Sha1OfFileAsync(destination, ct).ConfigureAwait(false) == sha1.ToLowerInvariant())
        {
            return false;
        }

        FileUtil.EnsureFileDirectory(destination);
        await TrySourcesAsync(url, async u =>
        {
            // A unique name per attempt, so two downloads of the same file never share a temp file.
            var temp = destination + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            try
            {
                using var response = await _http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                long written = 0;
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1))
                {
                    await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            hash.AppendData(buffer, 0, read);
                            written += read;
                            progress?.Report(read);
                        }
                    }

                    if (size is > 0 && written != size)
                    {
                        throw new LauncherException($"文件大小不符：应为 {size} 字节，实际 {written} 字节。");
                    }

                    var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(sha1) && actual != sha1.ToLowerInvariant())
                    {
                        throw new LauncherException($"SHA-1 校验失败：应为 {sha1}，实际 {actual}。");
                    }
                }

                File.Move(temp, destination, overwrite: true);
                return true;
            }
            finally
            {
                TryDelete(temp);
            }
        }, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Maps an official address onto the mirror whatever Source says; others stay as they are.</summary>
    private static string ToMirror(string url)
    {
        foreach (var (official, mirror) in MirrorMap)
        {
            if (url.StartsWith(official, StringComparison.OrdinalIgnoreCase)
                && (url.Length == official.Length || url[official.Length] is '/' or '?'))
            {
                return mirror + url[official.Length..];
            }
        }

        return url;
    }

    /// <summary>
    /// Runs the attempt on the preferred address, then on the other source's after any failure
    /// other than the caller's cancellation; when both fail, one LauncherException names both.
    /// </summary>
    private async Task<T> TrySourcesAsync<T>(string url, Func<string, Task<T>> attempt, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new LauncherException("下载地址不能为空。");
        }

        var mirror = ToMirror(url);
        var urls = mirror == url ? new[] { url }
            : Source == DownloadSource.Mirror ? new[] { mirror, url } : new[] { url, mirror };
        var errors = new List<string>();
        foreach (var candidate in urls)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return await attempt(candidate).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or LauncherException or IOException or OperationCanceledException)
            {
                // OperationCanceledException here is HttpClient's timeout, not the caller's cancel.
                errors.Add(candidate + "：" + ex.Message);
            }
        }

        throw new LauncherException("下载失败：" + url + "\n" + string.Join("\n", errors));
    }

    private static async Task<string> Sha1OfFileAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return Convert.ToHexString(await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
