using System.Net;
using System.Net.Sockets;
using Aurora.Core;
using Aurora.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Aurora.Tests;

/// <summary>Starts the stand-in servers in the test process and points the launcher at them.</summary>
public sealed class StubFixture : IDisposable
{
    public string Root { get; }
    private readonly WebApplication _app;

    public StubFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Root = $"http://127.0.0.1:{port}";
        _app = StubServer.Start(Root);
        Environment.SetEnvironmentVariable(RedirectHandler.EnvironmentVariable, Root);
    }

    /// <summary>An HttpClient that goes through the redirect handler, as the program's own do.</summary>
    public static HttpClient CreateClient() => new(new RedirectHandler());

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

[CollectionDefinition("Stubs")]
public sealed class StubCollection : ICollectionFixture<StubFixture> { }
