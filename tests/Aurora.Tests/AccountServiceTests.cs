/*
 * Exercises AccountService sign-in against the stub servers that the xUnit "Stubs" collection
 * shares. The device-code tests start a code, poll it, and play the user's part by calling
 * ApproveAsync, which opens the verification address with the user code and can add a decline
 * flag. The Yggdrasil test signs in with a server host, an email and a password. Every failure is
 * expected as a LauncherException, and its message must contain a fixed keyword.
 */
using Aurora.Core;

namespace Aurora.Tests;

/// <summary>
/// Being in the Stubs collection means this class shares one StubFixture with the other stub-backed
/// classes, and xUnit does not run it in parallel with them.
/// </summary>
[Collection("Stubs")]
public sealed class AccountServiceTests
{
    private readonly AccountService _accounts = new();

    /// <summary>
    /// Taking the fixture as a parameter makes xUnit create the stubs before any test here runs.
    /// </summary>
    public AccountServiceTests(StubFixture stubs) { }

    /// <summary>What a person does in the browser: opens the verification address with the code.</summary>
    private static async Task ApproveAsync(MicrosoftDeviceCode code, string extra = "")
    {
        using var browser = StubFixture.CreateClient();
        (await browser.GetAsync($"{code.VerificationUri}?otc={code.UserCode}{extra}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task DeviceCodeSignInWaitsUntilApproved()
    {
        var code = await _accounts.StartDeviceCodeAsync("client-1");
        // Polling starts without an await, so the test can check that it is still pending before
        // anyone approves the code.
        var poll = _accounts.PollDeviceCodeAsync(code, "client-1", TimeSpan.FromSeconds(30));
        // After 1.5 seconds with no approval, the poll must still be waiting; it has neither
        // failed nor returned.
        await Task.Delay(1500);
        Assert.False(poll.IsCompleted);

        await ApproveAsync(code);
        var account = await poll;

        Assert.Equal(AccountKind.Microsoft, account.Kind);
        Assert.All(new[] { account.Name, account.Uuid, account.AccessToken, account.RefreshToken, account.Xuid, account.SkinModel },
            Assert.NotEmpty);
        // The returned token must still be valid for more than five minutes.
        Assert.True(account.ExpiresAt > DateTimeOffset.Now.AddMinutes(5));
    }

    /// <summary>
    /// The three cases are declined, plain timeout, and server-side expiry. Their messages must
    /// contain the words for "declined", "timed out" and "expired".
    /// </summary>
    [Theory]
    [InlineData("client-1", true, "拒绝")]
    [InlineData("client-1", false, "超时")]
    [InlineData("aurora-short-lived", false, "过期")]
    public async Task DeviceCodeSignInFailsWhenDeclinedTimedOutOrExpired(string clientId, bool decline, string message)
    {
        var code = await _accounts.StartDeviceCodeAsync(clientId);
        if (decline)
            await ApproveAsync(code, "&decline=1");

        // The ordinary client gets 2 seconds, so an unapproved code runs into the poll's own
        // limit. The short-lived client gets 30 seconds, so its expiry has to be reported before
        // that limit.
        var timeout = TimeSpan.FromSeconds(clientId == "client-1" ? 2 : 30);
        var ex = await Assert.ThrowsAsync<LauncherException>(() => _accounts.PollDeviceCodeAsync(code, clientId, timeout));
        Assert.Contains(message, ex.Message);
    }

    [Theory]
    [InlineData("alice-pass", null)]
    [InlineData("wrong-pass", "密码错误")]
    public async Task YggdrasilLoginTakesTheSelectedProfile(string password, string? error)
    {
        // The login task is kept without an await, so one task can be checked either for its
        // exception or for its result.
        var login = _accounts.LoginYggdrasilAsync("skin.aurora.test", "alice@aurora.test", password);
        if (error != null)
        {
            Assert.Contains(error, (await Assert.ThrowsAsync<LauncherException>(() => login)).Message);
            return;
        }

        var account = await login;
        Assert.Equal((AccountKind.AuthlibInjector, "Alice", "https://skin.aurora.test/api/yggdrasil"),
            (account.Kind, account.Name, account.AuthServer));
        Assert.NotEmpty(account.AccessToken);
        Assert.NotEmpty(account.Uuid);
    }
}
