/*
 * Stand-in for every outside server the launcher talks to. A request for https://HOST/PATH reaches
 * this program as /HOST/PATH (see Aurora.Core.RedirectHandler); each *Stub class maps the hosts it
 * stands in for.
 */
namespace Aurora.Stubs;

public static class StubServer
{
    /// <summary>Builds, maps and starts the stand-in on <paramref name="url"/> (a loopback address).</summary>
    public static WebApplication Start(string url)
    {
        // Compiles the Java stand-ins with this machine's JDK now, not on the first request.
        JavaStandIns.AuthlibAgentJar();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        GameStub.Map(app);
        ModrinthStub.Map(app);
        AuthStub.Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
