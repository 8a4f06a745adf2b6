namespace Aurora.Core;

/// <summary>Downloadable file extracted from version JSON libraries.</summary>
public sealed record LibraryArtifact(
    string Name,
    string Path,
    string Url,
    string? Sha1,
    long? Size,
    bool IsNative,
    string? ExtractExclude = null);

/// <summary>Single Minecraft asset under objects/{hash[0:2]}/{hash}.</summary>
public sealed record AssetObject(string Name, string Hash, long Size);
