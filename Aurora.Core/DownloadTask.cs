namespace Aurora.Core;

/// <summary>一个待下载的文件。</summary>
public sealed record DownloadTask(
    string Url,
    string Destination,
    string? Sha1 = null,
    long? Size = null,
    string? Name = null);
