// Stand-in: starts the replacement servers on the loopback address given on the command line,
// e.g. `dotnet run --project stubs -- http://127.0.0.1:8765`.
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:8765";
var app = Aurora.Stubs.StubServer.Start(url);
Console.WriteLine($"stand-ins listening on {url}; set AURORA_REDIRECT_ROOT={url}");
await app.WaitForShutdownAsync();
