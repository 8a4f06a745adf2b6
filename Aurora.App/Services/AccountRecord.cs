/*
 * One saved account as the config keeps it: what the account list shows (name, kind, server) and
 * what a launch needs (UUID, token, Xbox user id), with the sign-in's refresh token, expiry and skin
 * model kept as Core.Account has them. Offline accounts get the UUID that servers in offline mode
 * give the same name: version 3 of MD5("OfflinePlayer:" + name).
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Aurora.Core;

namespace Aurora.App.Services;

/// <summary>配置中保存的一个账户。</summary>
public sealed class AccountRecord
{
    public AccountKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string? SkinModel { get; set; }
    public string? AuthServer { get; set; }
    public string? Xuid { get; set; }

    [JsonIgnore]
    public string KindText => Kind switch
    {
        AccountKind.Microsoft => "微软账户",
        AccountKind.AuthlibInjector => "外置登录",
        _ => "离线账户"
    };

    public static AccountRecord CreateOffline(string name)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);   // version 3
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);   // IETF variant
        var uuid = Convert.ToHexStringLower(hash);
        // Offline play checks no token; the UUID stands in so the argument is never empty.
        return new AccountRecord { Kind = AccountKind.Offline, Name = name, Uuid = uuid, AccessToken = uuid };
    }
}
