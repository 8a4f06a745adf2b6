// Stand-in for Microsoft, Xbox Live and the game services' sign-in, a Yggdrasil server and the authlib-injector download.
// Users come from seed/accounts.json; codes and tokens live in this process's memory, and every
// step checks the token the step before issued (an unknown one is 401). The agent jar is
// JavaStandIns.AuthlibAgentJar(), and its sha256 is computed from those bytes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Aurora.Stubs;

public static class AuthStub
{
    private const string Oauth = "/login.microsoftonline.com/consumers/oauth2/v2.0";
    private static readonly Lazy<JsonNode> Seed = new(() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed", "accounts.json")))!);
    /// <summary>
    /// A new 2048-bit key is generated in each process and only its public half is kept, so the
    /// advertised signaturePublickey changes on every run and nothing this stub serves is signed
    /// with it, unlike a real Yggdrasil server, which keeps one key and signs profile textures with
    /// it.
    /// </summary>
    private static readonly Lazy<string> PublicKeyPem = new(() => RSA.Create(2048).ExportSubjectPublicKeyInfoPem());
    private static readonly ConcurrentDictionary<string, DeviceCode> Codes = new();
    // token → seed user, one table per step of the Microsoft chain
    private static readonly ConcurrentDictionary<string, JsonNode> MsTokens = new(), XblTokens = new(), XstsTokens = new(), GameTokens = new();

    private sealed record DeviceCode(string Code, string UserCode, string ClientId, DateTimeOffset Expires)
    {
        public volatile string State = "pending";
        public JsonNode? User;
    }

    public static void Map(WebApplication app)
    {
        var ms = Seed.Value["microsoft"]!;

        app.MapPost(Oauth + "/devicecode", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            if (clientId.Length == 0)
                return OauthError("invalid_request", "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            var life = ms["expires_in_by_client"]?[clientId]?.GetValue<int>() ?? ms["expires_in"]!.GetValue<int>();
            var code = new DeviceCode(Token(), RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ23456789", 8), clientId, DateTimeOffset.UtcNow.AddSeconds(life));
            Codes[code.Code] = code;
            return Json(new JsonObject
            {
                ["device_code"] = code.Code,
                ["user_code"] = code.UserCode,
                ["verification_uri"] = "https://www.microsoft.com/link",
                ["expires_in"] = life,
                ["interval"] = ms["interval"]!.GetValue<int>(),
                ["message"] = $"To sign in, use a web browser to open the page https://www.microsoft.com/link and enter the code {code.UserCode} to authenticate.",
            });
        });

        app.MapPost(Oauth + "/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            // Only the device_code grant is accepted, so redeeming the refresh_token returned
            // below (a random value that is never stored) gives unsupported_grant_type, whereas
            // the Microsoft endpoint also accepts refresh_token grants.
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:device_code")
                return OauthError("unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            if (!Codes.TryGetValue(form["device_code"].ToString(), out var code) || code.ClientId != form["client_id"])
                return OauthError("invalid_grant", "AADSTS70000: The provided device code is not valid.");
            if (DateTimeOffset.UtcNow > code.Expires)
                return OauthError("expired_token", "AADSTS70020: The provided value for the input parameter 'device_code' is not valid. This device code has expired.");
            if (code.State == "declined")
                return OauthError("authorization_declined", "AADSTS70000: The user declined the authorization request.");
            if (code.State != "approved" || !Codes.TryRemove(code.Code, out _))
                return OauthError("authorization_pending", "AADSTS70016: OAuth 2.0 device flow error. Authorization is pending. Continue polling.");
            return Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["scope"] = form["scope"].ToString() is { Length: > 0 } scope ? scope : "XboxLive.signin offline_access",
                ["expires_in"] = 3600,
                ["access_token"] = Issue(MsTokens, code.User!),
                ["refresh_token"] = Token(),
            });
        });

        // 相当于用户在浏览器里输入代码并同意（decline=1 则拒绝）；login 选种子里的账号，缺省为第一个。
        app.MapGet("/www.microsoft.com/link", (string? otc, string? decline, string? login) =>
        {
            var code = Codes.Values.FirstOrDefault(c => string.Equals(c.UserCode, otc, StringComparison.OrdinalIgnoreCase)
                && c.State == "pending" && DateTimeOffset.UtcNow <= c.Expires);
            var users = ms["users"]!.AsArray();
            var user = login is null ? users[0] : users.FirstOrDefault(u => string.Equals(u!["email"]!.GetValue<string>(), login, StringComparison.OrdinalIgnoreCase));
            if (code is null || user is null)
                return Results.Text("That code didn't work. Check the code and try again.", "text/plain", Encoding.UTF8, 404);
            code.User = user;
            code.State = decline == "1" ? "declined" : "approved";
            return Results.Text(code.State == "approved" ? "You have signed in. You can close this window." : "You declined the sign-in.", "text/plain");
        });

        app.MapPost("/user.auth.xboxlive.com/user/authenticate", async (HttpRequest req) =>
        {
            var ticket = (await ReadJson(req))?["Properties"]?["RpsTicket"]?.GetValue<string>() ?? "";
            if (!ticket.StartsWith("d=") || !MsTokens.TryGetValue(ticket[2..], out var user))
                return Results.StatusCode(401);
            return Json(XboxToken(Issue(XblTokens, user), new JsonObject { ["uhs"] = UserHash(user) }));
        });

        app.MapPost("/xsts.auth.xboxlive.com/xsts/authorize", async (HttpRequest req) =>
        {
            var token = (await ReadJson(req))?["Properties"]?["UserTokens"]?[0]?.GetValue<string>() ?? "";
            if (!XblTokens.TryGetValue(token, out var user))
                return Results.StatusCode(401);
            return Json(XboxToken(Issue(XstsTokens, user), new JsonObject
            {
                ["uhs"] = UserHash(user),
                ["xid"] = user["xuid"]!.GetValue<string>(),
                ["gtg"] = user["gamertag"]!.GetValue<string>(),
            }));
        });

        app.MapPost("/api.minecraftservices.com/authentication/login_with_xbox", async (HttpRequest req) =>
        {
            // identityToken = "XBL3.0 x={uhs};{xsts token}"
            var identity = (await ReadJson(req))?["identityToken"]?.GetValue<string>() ?? "";
            var parts = identity.StartsWith("XBL3.0 x=") ? identity[9..].Split(';', 2) : Array.Empty<string>();
            if (parts.Length != 2 || !XstsTokens.TryGetValue(parts[1], out var user) || parts[0] != UserHash(user))
                return Json(new JsonObject { ["path"] = "/authentication/login_with_xbox", ["errorMessage"] = "Invalid app registration or token" }, 401);
            return Json(new JsonObject
            {
                ["username"] = Uuid("xbox:" + user["xuid"]!.GetValue<string>()),
                ["roles"] = new JsonArray(),
                ["access_token"] = Issue(GameTokens, user),
                ["token_type"] = "Bearer",
                ["expires_in"] = 86400,
            });
        });

        app.MapGet("/api.minecraftservices.com/minecraft/profile", (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !GameTokens.TryGetValue(auth[7..], out var user))
                return Json(new JsonObject { ["path"] = "/minecraft/profile", ["errorType"] = "UnauthorizedOperationException", ["error"] = "UnauthorizedOperationException" }, 401);
            var name = user["name"]!.GetValue<string>();
            var skin = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("skin:" + name)));
            return Json(new JsonObject
            {
                ["id"] = Uuid("ms:" + name),
                ["name"] = name,
                ["skins"] = new JsonArray(new JsonObject
                {
                    ["id"] = Uuid("skin:" + name),
                    ["state"] = "ACTIVE",
                    ["url"] = "http://textures.minecraft.net/texture/" + skin,
                    ["textureKey"] = skin,
                    ["variant"] = user["skin"]!.GetValue<string>(),
                }),
                ["capes"] = new JsonArray(),
            });
        });

        // Yggdrasil（authlib-injector 规范）：任何主机的 /api/yggdrasil 都是同一套种子用户。
        var ygg = Seed.Value["yggdrasil"]!;
        app.MapGet("/{host}/api/yggdrasil", (string host) => Json(new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["serverName"] = ygg["serverName"]!.GetValue<string>(),
                ["implementationName"] = "aurora-stubs",
                ["implementationVersion"] = "1.0",
                ["links"] = new JsonObject { ["homepage"] = $"https://{host}/", ["register"] = $"https://{host}/auth/register" },
                ["feature.non_email_login"] = true,
            },
            ["skinDomains"] = new JsonArray(host, "." + host),
            ["signaturePublickey"] = PublicKeyPem.Value,
        }));

        app.MapPost("/{host}/api/yggdrasil/authserver/authenticate", async (string host, HttpRequest req) =>
        {
            var body = await ReadJson(req);
            string login = body?["username"]?.GetValue<string>() ?? "", password = body?["password"]?.GetValue<string>() ?? "";
            // 用邮箱或角色名登录（feature.non_email_login）
            var user = ygg["users"]!.AsArray().FirstOrDefault(u =>
                string.Equals(u!["username"]!.GetValue<string>(), login, StringComparison.OrdinalIgnoreCase)
                || u["profiles"]!.AsArray().Any(p => p!.GetValue<string>() == login));
            if (user is null || user["password"]!.GetValue<string>() != password)
                return Json(new JsonObject { ["error"] = "ForbiddenOperationException", ["errorMessage"] = "Invalid credentials. Invalid username or password." }, 403);
            var profiles = user["profiles"]!.AsArray().Select(p => p!.GetValue<string>())
                .Select(name => new JsonObject { ["id"] = Uuid(host + ":" + name), ["name"] = name }).ToList();
            var selected = profiles.Count == 1 ? profiles[0] : profiles.FirstOrDefault(p => p["name"]!.GetValue<string>() == login);
            // The accessToken is random and kept nowhere, and this stub maps no validate, refresh
            // or session route, so the token cannot be checked or renewed afterwards, unlike a
            // Yggdrasil server, which accepts it at those endpoints.
            var result = new JsonObject
            {
                ["accessToken"] = Token(),
                ["clientToken"] = body?["clientToken"]?.GetValue<string>() ?? Token(),
                ["availableProfiles"] = new JsonArray(profiles.Select(p => (JsonNode?)p.DeepClone()).ToArray()),
            };
            if (selected is not null)
                result["selectedProfile"] = selected.DeepClone();
            if (body?["requestUser"]?.GetValue<bool>() == true)
                result["user"] = new JsonObject { ["id"] = Uuid(host + ":user:" + user["username"]!.GetValue<string>()), ["properties"] = new JsonArray() };
            return Json(result);
        });

        var ali = Seed.Value["authlib_injector"]!;
        string version = ali["version"]!.GetValue<string>(), build = ali["build_number"]!.ToString(), jarName = $"authlib-injector-{version}.jar";
        app.MapGet("/authlib-injector.yushi.moe/artifact/latest.json", () => Json(new JsonObject
        {
            ["build_number"] = ali["build_number"]!.GetValue<int>(),
            ["version"] = version,
            ["release_time"] = "2024-01-01T00:00:00Z",
            ["download_url"] = $"https://authlib-injector.yushi.moe/artifact/{build}/{jarName}",
            ["checksums"] = new JsonObject { ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(JavaStandIns.AuthlibAgentJar())) },
        }));
        app.MapGet("/authlib-injector.yushi.moe/artifact/{b}/{file}", (string b, string file) =>
            b == build && file == jarName ? Results.Bytes(JavaStandIns.AuthlibAgentJar(), "application/java-archive") : Results.NotFound());
    }

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
    private static IResult OauthError(string error, string description) =>
        Json(new JsonObject { ["error"] = error, ["error_description"] = description, ["error_codes"] = new JsonArray() }, 400);

    private static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    private static string Issue(ConcurrentDictionary<string, JsonNode> table, JsonNode user)
    {
        var token = Token();
        table[token] = user;
        return token;
    }

    private static JsonObject XboxToken(string token, JsonObject claims) => new()
    {
        ["IssueInstant"] = DateTimeOffset.UtcNow.ToString("O"),
        ["NotAfter"] = DateTimeOffset.UtcNow.AddHours(16).ToString("O"),
        ["Token"] = token,
        ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(claims) },
    };

    /// <summary>The user hash (uhs) Xbox Live gives a user: digits derived from the xuid.</summary>
    private static string UserHash(JsonNode user) =>
        BitConverter.ToUInt64(SHA1.HashData(Encoding.UTF8.GetBytes(user["xuid"]!.GetValue<string>()))).ToString();

    /// <summary>A name-based UUID (version 3, no dashes), as the game services write profile ids.</summary>
    private static string Uuid(string name)
    {
        var b = MD5.HashData(Encoding.UTF8.GetBytes(name));
        b[6] = (byte)((b[6] & 0x0f) | 0x30);
        b[8] = (byte)((b[8] & 0x3f) | 0x80);
        return Convert.ToHexStringLower(b);
    }
}
