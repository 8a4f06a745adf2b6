/*
 * Holds immutable sign-in records: a login server's metadata with a derived API address, and a
 * device code whose expiry is computed from its creation time.
 */

namespace Aurora.Core;

/// <summary>
/// A Yggdrasil/Authlib-injector server's public metadata.
/// </summary>
public sealed record AuthlibServerInfo(
    string ApiRoot,
    string? ServerName,
    IReadOnlyList<string> SkinDomains,
    string? SignaturePublicKey)
{
    public string YggdrasilApi => ApiRoot.TrimEnd('/') + "/api/yggdrasil";
}

/// <summary>
/// A short-lived code returned by the Microsoft device-code endpoint.
/// </summary>
public sealed record MicrosoftDeviceCode(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    int Interval,
    int ExpiresIn,
    string Message)
{
    /// <summary>
    /// Stamped with local time at construction unless an initializer overrides it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Lifetime is floored at 60 seconds: ExpiresIn 0 gives CreatedAt plus 60s, while 900 gives
    /// plus 900s.
    /// </summary>
    public DateTimeOffset ExpiresAt => CreatedAt.AddSeconds(Math.Max(60, ExpiresIn));
}
