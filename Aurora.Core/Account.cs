/*
 * Holds one launcher account's identity, tokens and expiry, and judges expiry with a two-minute
 * safety margin.
 */
namespace Aurora.Core;

/// <summary>启动器里的一个账户。</summary>
public sealed class Account
{
    /// <summary>
    /// Defaults to a fresh GUID in the "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AccountKind Kind { get; set; }
    public string Name { get; set; } = "Steve";            // 显示名 / 玩家名
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    /// <summary>
    /// When this is null, IsExpired is always false; an expiry one minute from now already counts
    /// as expired.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? AuthServer { get; set; }                // 第三方 Yggdrasil 的 apiRoot
    public string? SkinModel { get; set; }                 // slim / default
    public string? Xuid { get; set; }

    /// <summary>距离过期还剩 2 分钟以内，就当它过期。</summary>
    public bool IsExpired => ExpiresAt is { } t && t < DateTimeOffset.Now.AddMinutes(2);
}
