/*
 * Signs accounts in. Microsoft accounts use the device-code flow: StartDeviceCodeAsync asks for a
 * code that the user enters in a browser, and PollDeviceCodeAsync polls the token endpoint at the
 * code's interval until it is approved, declined, expired, timed out or cancelled, then trades the
 * token through Xbox Live and XSTS for the game services' token and reads the game profile.
 * Yggdrasil (authlib-injector) accounts read the server's metadata and authenticate with a user
 * name and password. Every failure is a LauncherException with readable text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Aurora.Core;

/// <summary>账户登录服务：微软设备码登录与外置（Yggdrasil）登录。</summary>
public sealed class AccountService
{
    /// <summary>
    /// The two OAuth endpoints use the consumers tenant, and Scope asks for offline_access, which
    /// is what makes the token answer carry the refresh_token that PollDeviceCodeAsync stores on
    /// the account.
    /// </summary>
    private const string DeviceCodeUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode";
    private const string TokenUrl = "https://login.microsoftonline.com/consumers/oauth2/v2.0/token";
    private const string XboxLiveUrl = "https://user.auth.xboxlive.com/user/authenticate";
    private const string XstsUrl = "https://xsts.auth.xboxlive.com/xsts/authorize";
    private const string GameLoginUrl = "https://api.minecraftservices.com/authentication/login_with_xbox";
    private const string GameProfileUrl = "https://api.minecraftservices.com/minecraft/profile";
    private const string Scope = "XboxLive.signin offline_access";
    /// <summary>
    /// GetServerInfoAsync strips this suffix from a typed address, so a site root entered with or
    /// without it normalizes to the same root.
    /// </summary>
    private const string YggdrasilPath = "/api/yggdrasil";

    private readonly HttpClient _http;

    public AccountService(HttpClient? http = null)
    {
        // No Timeout is set here, so HttpClient's default applies; a timeout then reaches
        // SendAsync as a TaskCanceledException and is reported as a network timeout.
        _http = http ?? new HttpClient(new RedirectHandler());
    }

    public async Task<MicrosoftDeviceCode> StartDeviceCodeAsync(string clientId, CancellationToken ct = default)
    {
        // SendAsync never throws on an HTTP error status, so every caller must check the status
        // itself, as EnsureOk does here.
        var (status, json) = await SendAsync(Form(DeviceCodeUrl, ("client_id", clientId), ("scope", Scope)), "请求微软设备码", ct).ConfigureAwait(false);
        EnsureOk(status, json, "请求微软设备码");
        // A missing interval or expires_in falls back to 5 and 900 seconds.
        return new MicrosoftDeviceCode(json.Str("device_code"), json.Str("user_code"), json.Str("verification_uri"),
            json.Int("interval", 5), json.Int("expires_in", 900), json.Str("message"));
    }

    /// <summary>
    /// Waits at least one second between polls; slow_down adds five seconds, as the protocol asks.
    /// </summary>
    public async Task<Account> PollDeviceCodeAsync(MicrosoftDeviceCode code, string clientId, TimeSpan timeout,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The caller's timeout is a separate limit from the code's own expiry, which is checked
        // later in the loop; whichever comes first ends the wait.
        var deadline = DateTimeOffset.Now + timeout;
        // Clamping keeps a zero or negative interval from turning the loop into a busy poll: an
        // interval of 0 becomes 1 second.
        var interval = TimeSpan.FromSeconds(Math.Max(1, code.Interval));
        JsonObject token;
        while (true)
        {
            // Checked once per round, so a cancellation during the wait stops the loop before
            // another request is sent.
            ct.ThrowIfCancellationRequested();
            var (status, json) = await SendAsync(Form(TokenUrl,
                ("grant_type", "urn:ietf:params:oauth:grant-type:device_code"), ("client_id", clientId),
                ("device_code", code.DeviceCode)), "微软登录", ct).ConfigureAwait(false);
            // Only a 200 answer ends the loop; pending and error answers come back with other
            // statuses and are sorted by their error code below.
            if (status == HttpStatusCode.OK)
            {
                token = json;
                break;
            }

            switch (json.Str("error"))
            {
                case "authorization_pending":
                    // Still waiting for the user: the loop goes on to the expiry and timeout
                    // checks and then sleeps.
                    break;
                case "slow_down":
                    // The increase persists for the rest of the wait: 5 seconds becomes 10, then
                    // 15 after a second slow_down.
                    interval += TimeSpan.FromSeconds(5);
                    break;
                case "authorization_declined":
                    throw new LauncherException("你在浏览器中拒绝了登录授权。");
                case "expired_token":
                    throw new LauncherException("设备码已过期，请重新开始微软登录。");
                default:
                    // An unknown error code throws here with the HTTP status and the server's
                    // reason, unless the status is 2xx.
                    EnsureOk(status, json, "微软登录");
                    break;
            }

            // This check runs after every unfinished poll, so the loop stops at the code's expiry
            // even if the server keeps answering pending.
            if (DateTimeOffset.Now >= code.ExpiresAt)
            {
                throw new LauncherException("设备码已过期，请重新开始微软登录。");
            }

            // The loop gives up before sleeping past the deadline: with a 5 second interval and 3
            // seconds left, it throws now rather than waiting.
            if (DateTimeOffset.Now + interval > deadline)
            {
                throw new LauncherException("等待微软登录超时，请重新开始登录。");
            }

            // A cancellation during the delay ends the call with TaskCanceledException, not a
            // LauncherException.
            await Task.Delay(interval, ct).ConfigureAwait(false);
        }

        // The Microsoft access token goes into RpsTicket with a "d=" prefix; PostJsonAsync throws
        // on any non-2xx answer.
        var xbox = await PostJsonAsync(XboxLiveUrl, new JsonObject
        {
            ["Properties"] = new JsonObject
            {
                ["AuthMethod"] = "RPS",
                ["SiteName"] = "user.auth.xboxlive.com",
                ["RpsTicket"] = "d=" + token.Str("access_token")
            },
            ["RelyingParty"] = "http://auth.xboxlive.com",
            ["TokenType"] = "JWT"
        }, "Xbox Live 登录", ct).ConfigureAwait(false);
        // This request uses SendAsync rather than PostJsonAsync so that a 401 answer can be read
        // for its XErr before EnsureOk runs.
        var (xstsStatus, xsts) = await SendAsync(Json(XstsUrl, new JsonObject
        {
            ["Properties"] = new JsonObject { ["SandboxId"] = "RETAIL", ["UserTokens"] = new JsonArray(xbox.Str("Token")) },
            ["RelyingParty"] = "rp://api.minecraftservices.com/",
            ["TokenType"] = "JWT"
        }), "Xbox Live 授权", ct).ConfigureAwait(false);
        if (xstsStatus == HttpStatusCode.Unauthorized)
        {
            // Two XErr values get their own explanation; any other value is shown as a number
            // inside the generic message.
            throw new LauncherException(xsts.Long("XErr") switch
            {
                2148916233 => "该微软账户还没有 Xbox 档案，请先登录 xbox.com 创建后再试。",
                2148916238 => "未成年账户需要先由家长加入家庭组后才能登录。",
                var other => $"Xbox Live 拒绝了授权（XErr {other}）。"
            });
        }

        EnsureOk(xstsStatus, xsts, "Xbox Live 授权");
        // An absent or empty xui list yields an empty object rather than null, so the later reads
        // of uhs and xid need no null check.
        var claims = (xsts.Obj("DisplayClaims")?.Arr("xui") is { Count: > 0 } xui ? xui[0] : null) ?? new JsonObject();
        // The identity token joins the user hash from the XSTS claims and the XSTS token in the
        // form "XBL3.0 x=hash;token".
        var game = await PostJsonAsync(GameLoginUrl, new JsonObject
        {
            ["identityToken"] = $"XBL3.0 x={claims.Str("uhs")};{xsts.Str("Token")}"
        }, "Minecraft 服务登录", ct).ConfigureAwait(false);

        var accessToken = game.Str("access_token");
        var request = new HttpRequestMessage(HttpMethod.Get, GameProfileUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var (profileStatus, profile) = await SendAsync(request, "读取游戏档案", ct).ConfigureAwait(false);
        // A 404 here means the signed-in account has no game profile, so it gets its own message
        // instead of the generic HTTP error.
        if (profileStatus == HttpStatusCode.NotFound)
        {
            throw new LauncherException("该微软账户没有购买 Minecraft Java 版，或还没有创建游戏角色。");
        }

        EnsureOk(profileStatus, profile, "读取游戏档案");
        // Only the first skin counts; "SLIM" in any case maps to slim, and anything else,
        // including a missing skin, maps to default.
        var variant = profile.Arr("skins") is { Count: > 0 } skins ? skins[0]?.Str("variant") ?? "" : "";
        // RefreshToken is the Microsoft refresh token from the device-code step, while AccessToken
        // is the game services token; expiry defaults to 86400 seconds when expires_in is missing.
        return new Account
        {
            Kind = AccountKind.Microsoft,
            Name = profile.Str("name"),
            Uuid = profile.Str("id"),
            AccessToken = accessToken,
            RefreshToken = token.Str("refresh_token"),
            ExpiresAt = DateTimeOffset.Now.AddSeconds(game.Int("expires_in", 86400)),
            Xuid = claims.Str("xid"),
            SkinModel = variant.Equals("slim", StringComparison.OrdinalIgnoreCase) ? "slim" : "default"
        };
    }

    /// <summary>
    /// server may be a bare host, a site address or the API root itself; "skin.example" and
    /// "https://skin.example/api/yggdrasil" reach the same server.
    /// </summary>
    public async Task<Account> LoginYggdrasilAsync(string server, string user, string password, CancellationToken ct = default)
    {
        // The server's metadata is fetched first, so an unusable address fails before any
        // credentials are sent.
        var info = await GetServerInfoAsync(server, ct).ConfigureAwait(false);
        var (status, json) = await SendAsync(Json(info.YggdrasilApi + "/authserver/authenticate", new JsonObject
        {
            ["agent"] = new JsonObject { ["name"] = "Minecraft", ["version"] = 1 },
            ["username"] = user,
            ["password"] = password,
            ["requestUser"] = false
        }), "外置登录", ct).ConfigureAwait(false);
        // A 403 is read as wrong credentials, using the server's errorMessage or a fixed fallback.
        if (status == HttpStatusCode.Forbidden)
        {
            throw new LauncherException("用户名或密码错误：" + json.Str("errorMessage", "服务器拒绝了登录。"));
        }

        EnsureOk(status, json, "外置登录");
        var profile = json.Obj("selectedProfile")
                      ?? throw new LauncherException($"该账户在 {info.ServerName ?? info.ApiRoot} 上没有选定角色，请先在皮肤站创建或选择角色。");
        return new Account
        {
            Kind = AccountKind.AuthlibInjector,
            Name = profile.Str("name"),
            Uuid = profile.Str("id"),
            AccessToken = json.Str("accessToken"),
            RefreshToken = json.Str("clientToken"),
            AuthServer = info.YggdrasilApi
        };
    }

    private async Task<AuthlibServerInfo> GetServerInfoAsync(string server, CancellationToken ct)
    {
        // A null address becomes empty, and both surrounding spaces and trailing slashes are
        // removed. A bare host gets an https scheme, and an address ending in the API path with a
        // trailing slash loses the slash first and then the suffix.
        var text = (server ?? "").Trim().TrimEnd('/');
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        if (text.EndsWith(YggdrasilPath, StringComparison.OrdinalIgnoreCase))
        {
            text = text[..^YggdrasilPath.Length];
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            throw new LauncherException("认证服务器地址无效：" + server);
        }

        // The record starts with empty details, and the with-expression below fills them in once
        // the metadata has been read.
        var info = new AuthlibServerInfo(text, null, Array.Empty<string>(), null);
        var (status, json) = await SendAsync(new HttpRequestMessage(HttpMethod.Get, info.YggdrasilApi), "读取认证服务器信息", ct).ConfigureAwait(false);
        // The server is accepted only when it answers 200 with a meta object.
        if (status != HttpStatusCode.OK || json.Obj("meta") is not { } meta)
        {
            throw new LauncherException($"{info.YggdrasilApi} 不是可用的 Yggdrasil 认证服务器，请检查地址。");
        }

        // Entries that are not strings, or are empty strings, are dropped, and a missing
        // skinDomains list becomes an empty list.
        var domains = json.Arr("skinDomains")?.OfType<JsonValue>().Select(d => d.TryGetValue<string>(out var s) ? s : "").Where(d => d.Length > 0).ToList();
        return info with
        {
            ServerName = meta.Str("serverName"),
            SkinDomains = domains ?? new List<string>(),
            SignaturePublicKey = json.Str("signaturePublickey")
        };
    }

    private static HttpRequestMessage Form(string url, params (string Key, string Value)[] fields) =>
        new(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)))
        };

    private static HttpRequestMessage Json(string url, JsonObject body) =>
        new(HttpMethod.Post, url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private async Task<JsonObject> PostJsonAsync(string url, JsonObject body, string what, CancellationToken ct)
    {
        var (status, json) = await SendAsync(Json(url, body), what, ct).ConfigureAwait(false);
        EnsureOk(status, json, what);
        return json;
    }

    /// <summary>
    /// The body is read whatever the status, since error answers carry their reason as JSON; a
    /// body that is not a JSON object reads as an empty object.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonObject Json)> SendAsync(HttpRequestMessage request, string what, CancellationToken ct)
    {
        try
        {
            // The request and the response are both disposed once the body has been read.
            using (request)
            using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                JsonObject? json = null;
                try
                {
                    // Invalid or empty text throws JsonException, and a valid array or scalar
                    // fails the cast to null; in both cases the result is an empty object.
                    json = JsonNode.Parse(text) as JsonObject;
                }
                catch (System.Text.Json.JsonException)
                {
                }

                return (response.StatusCode, json ?? new JsonObject());
            }
        }
        catch (HttpRequestException ex)
        {
            // Connection failures become LauncherException with the step's name and the underlying
            // message.
            throw new LauncherException($"{what}失败：无法连接服务器（{ex.Message}）。", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Only a cancellation that did not come from the caller's token is treated as a
            // timeout; the caller's own cancellation propagates unchanged.
            throw new LauncherException($"{what}失败：网络连接超时。", ex);
        }
    }

    private static void EnsureOk(HttpStatusCode status, JsonObject json, string what)
    {
        // Any 2xx status passes.
        if ((int)status is >= 200 and < 300)
        {
            return;
        }

        // The reason falls back from error_description (OAuth answers) to errorMessage (Yggdrasil
        // answers) to error.
        var reason = json.Str("error_description", json.Str("errorMessage", json.Str("error")));
        // With a reason the message reads "step失败（HTTP 400）：reason"; without one it ends in "。".
        throw new LauncherException($"{what}失败（HTTP {(int)status}）" + (reason.Length > 0 ? "：" + reason : "。"));
    }
}
